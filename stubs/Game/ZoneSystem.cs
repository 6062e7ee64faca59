// Stand-in for the game: ZoneSystem, 64 m zones loaded around the player (one a tick, kept while poked, unloaded after their TTL with no object left in them), the ground height, global keys and placed locations.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;
    [Serializable]
    public class ZoneVegetation { public GameObject m_prefab; public bool m_enable = true; }

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    readonly HashSet<string> globalKeys = new HashSet<string>();

    public float m_zoneTTL = 4f;
    readonly Dictionary<Vector2s, float> zones = new Dictionary<Vector2s, float>();
    float updateTimer;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    // The world around the start point is loaded before play begins, as behind the game's loading screen.
    void Start() { if (ZNet.instance != null) while (CreateLocalZones(ZNet.instance.GetReferencePosition())) { } }
    void Update()
    {
        updateTimer += Time.deltaTime;
        if (updateTimer <= 0.1f || ZNet.instance == null) return;
        updateTimer = 0f;
        CreateLocalZones(ZNet.instance.GetReferencePosition());
        UpdateTTL(0.1f);
    }
    void UpdateTTL(float dt)
    {
        foreach (var zone in new List<Vector2s>(zones.Keys)) zones[zone] += dt;
        foreach (var pair in zones)
            if (pair.Value > m_zoneTTL && (ZNetScene.instance == null || !ZNetScene.instance.HaveInstanceInSector(pair.Key))) { zones.Remove(pair.Key); break; }
    }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zoneID) => zones.ContainsKey(zoneID);

    // Pokes the player's zone, then the rings around it out to the active area; true when one was made (at most one a call).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CreateLocalZones(Vector3 refPoint)
    {
        var zone = GetZone(refPoint);
        if (PokeLocalZone(zone)) return true;
        int area = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().m_area : 2;
        for (int i = 1; i <= area; i++)
            for (int x = -i; x <= i; x++)
                for (int y = -i; y <= i; y++)
                    if ((x == -i || x == i || y == -i || y == i) && PokeLocalZone(new Vector2s(zone.x + x, zone.y + y))) return true;
        return false;
    }
    // A loaded zone is kept (its TTL restarts); one not loaded is made: true.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PokeLocalZone(Vector2s zoneID)
    {
        bool made = !zones.ContainsKey(zoneID);
        zones[zoneID] = 0f;
        return made;
    }
    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool checkDistant) => Mathf.Abs(a.x - b.x) <= radius && Mathf.Abs(a.y - b.y) <= radius;

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    /// <summary>
    /// This stub ignores heightMargin and always gives the flat generated ground height with true,
    /// where the game's ZoneSystem casts a ray down onto solid colliders and can return false when
    /// nothing is hit.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = GetGroundHeight(p); return true; }
    public bool FindFloor(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    /// <summary>
    /// Always false in this stub, so no point ever counts as lava, unlike the game's ZoneSystem,
    /// which reports lava from the terrain at the point.
    /// </summary>
    public bool IsLava(Vector3 worldPos, bool defaultTrue = false) => false;
    public static bool IsLavaPreHeightmap(Vector3 position, float lavaValue = 0.6f) => false;

    public bool GetGlobalKey(GlobalKeys key) => globalKeys.Contains(key.ToString().ToLowerInvariant());
    public bool GetGlobalKey(string name) => globalKeys.Contains(name.ToLowerInvariant());
    readonly Dictionary<string, float> globalValues = new Dictionary<string, float>();
    public bool GetGlobalKey(GlobalKeys key, out float value) => globalValues.TryGetValue(key.ToString().ToLowerInvariant(), out value);
    public void SetGlobalKey(GlobalKeys key, float value) => globalValues[key.ToString().ToLowerInvariant()] = value;
    public void SetGlobalKey(string name) => globalKeys.Add(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => new List<string>(globalKeys);

    public List<LocationInstance> GetLocationList() => m_locationInstances;
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (var l in m_locationInstances)
            if (l.m_location != null && l.m_location.m_prefabName == name) { pos = l.m_position; return true; }
        pos = Vector3.zero;
        return false;
    }
}
