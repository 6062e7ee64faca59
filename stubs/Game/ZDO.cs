// Stand-in for the game: ZDO, a networked object's key-value store (values kept as set, one set a value type as in the game).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps values only in memory, keyed by hash and type, and no Set raises a data revision, so
/// nothing is marked for sync as in the game.
/// </summary>
public class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public ObjectType Type;
    public bool Persistent = true;
    public bool Distant;
    long owner;
    int prefab;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    readonly Dictionary<(int, System.Type), object> values = new Dictionary<(int, System.Type), object>();

    public ZDO() { }
    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; this.position = position; }

    public bool IsValid() => ZDOMan.instance == null || ZDOMan.instance.GetZDO(m_uid) == this;
    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0L;
    public bool IsOwner() => ZDOMan.instance != null && owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => owner = uid;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;
    public Vector2s GetSector() => ZoneSystem.GetZone(position);

    T Get<T>(int hash, T defaultValue) => values.TryGetValue((hash, typeof(T)), out var v) && v is T t ? t : defaultValue;
    void Put<T>(int hash, T value) => values[(hash, typeof(T))] = value;

    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    /// <summary>
    /// Stores the id as one value, while the game splits it into two long values under derived
    /// keys.
    /// </summary>
    public void Set(string name, ZDOID value) => Put(name.GetStableHashCode(), value);
    /// <summary>
    /// okForNotOwner is ignored.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetFloat(int hash, out float value) { bool has = values.TryGetValue((hash, typeof(float)), out var v) && v is float; value = has ? (float)v : 0f; return has; }
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => values.TryGetValue((hash, typeof(int)), out var v) && v is int i ? i != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public bool GetVec3(string name, out Vector3 value) { bool have = values.TryGetValue((name.GetStableHashCode(), typeof(Vector3)), out var v) && v is Vector3; value = have ? (Vector3)v : Vector3.zero; return have; }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => Get(("connection" + (int)type).GetStableHashCode(), ZDOID.None);
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => Put(("connection" + (int)type).GetStableHashCode(), target);
    public bool RemoveString(int hash) => values.Remove((hash, typeof(string)));
    public bool RemoveByteArray(int hash) => values.Remove((hash, typeof(byte[])));
    public bool RemoveByteArray(string name) => RemoveByteArray(name.GetStableHashCode());
}
