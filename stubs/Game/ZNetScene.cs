// Stand-in for the game: ZNetScene, the prefab table (by name and hash) and the live networked instances: objects near the player are made from their ZDOs in loaded zones, those out of its area destroyed (their ZDOs kept).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        namedPrefabs.Clear();
        foreach (var prefab in m_prefabs) if (prefab != null) namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (var prefab in m_nonNetViewPrefabs) if (prefab != null) namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    readonly List<ZDO> near = new List<ZDO>(), distant = new List<ZDO>();
    float createDestroyTimer;
    void Update()
    {
        createDestroyTimer += Time.deltaTime;
        if (createDestroyTimer < 1f / 30f || ZNet.instance == null || ZDOMan.instance == null) return;
        createDestroyTimer = 0f;
        near.Clear(); distant.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZNet.instance.GetSyncedSimulationDistance(), near, distant);
        CreateObjects(near, distant);
        RemoveObjects(near, distant);
    }
    public bool HaveInstanceInSector(Vector2s sector)
    {
        foreach (var pair in instances) if (pair.Value != null && !pair.Value.m_distant && pair.Key.GetSector() == sector) return true;
        return false;
    }

    public GameObject GetPrefab(string name) => name == null ? null : GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        if (namedPrefabs.TryGetValue(hash, out var prefab) && prefab != null) return prefab;
        foreach (var p in m_prefabs) if (p != null && p.name.GetStableHashCode() == hash) return p;
        return null;
    }

    public GameObject FindInstance(ZDOID id) { var zdo = ZDOMan.instance?.GetZDO(id); var view = zdo != null ? FindInstance(zdo) : null; return view != null ? view.gameObject : null; }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && instances.TryGetValue(zdo, out var view) && view != null ? view : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => instances.Remove(zdo);

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) { ZDOMan.instance?.DestroyZDO(view.GetZDO()); RemoveInstance(view.GetZDO()); }
        Object.Destroy(go);
    }

    /// <summary>
    /// Always true in this stub, while the game's ZNetScene waits until the zones and objects
    /// around the point are loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector2s zone, Vector3 refPoint) => InActiveArea(zone, ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().m_area : 2;
        return Mathf.Abs(zone.x - refCenterZone.x) <= area && Mathf.Abs(zone.y - refCenterZone.y) <= area;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (var zdo in currentNearObjects) if (ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(zdo.GetSector())) CreateObject(zdo);
        if (currentDistantObjects != null) foreach (var zdo in currentDistantObjects) CreateObject(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        if (currentDistantObjects != null) keep.UnionWith(currentDistantObjects);
        foreach (var pair in new List<KeyValuePair<ZDO, ZNetView>>(instances))
            if (!keep.Contains(pair.Key) && pair.Value != null)
            {
                RemoveInstance(pair.Key); pair.Value.ResetZDO(); Object.Destroy(pair.Value.gameObject);
                if (!pair.Key.Persistent && pair.Key.IsOwner()) ZDOMan.instance?.DestroyZDO(pair.Key);
            }
    }

    GameObject CreateObject(ZDO zdo)
    {
        if (FindInstance(zdo) != null) return null;
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        var go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }
}
