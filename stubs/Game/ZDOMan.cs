// Stand-in for the game: ZDOMan, the single-player table of all ZDOs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    static long sessionID = 1L;
    uint nextId = 1u;
    readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionID, nextId++), position);
        zdo.SetOwner(sessionID);
        zdo.SetPrefab(prefabHash);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : objects.TryGetValue(id, out var zdo) ? zdo : null;
    public List<ZDO> GetPortalList()
    {
        var portals = new List<ZDO>();
        foreach (var zdo in objects.Values) if (zdo.GetString(ZDOVars.s_tag, null) != null) portals.Add(zdo);
        return portals;
    }
    public void DestroyZDO(ZDO zdo) { if (zdo != null) objects.Remove(zdo.m_uid); }

    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // Finishes in one call and returns true, while the game scans a few sectors per call and
        // returns false until it is done.
        if (index > 0) return true;
        int hash = prefab.GetStableHashCode();
        foreach (var zdo in objects.Values) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index = 1;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (var zdo in objects.Values)
        {
            var s = zdo.GetSector();
            if (Mathf.Abs(s.x - sector.x) <= distance.m_area && Mathf.Abs(s.y - sector.y) <= distance.m_area) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && zdo.Distant) distantSectorObjects.Add(zdo);
        }
    }

    // Every 2 s the session takes the persistent objects in its active area that have no owner.
    float releaseTimer;
    public void Update(float dt)
    {
        releaseTimer += dt;
        if (releaseTimer <= 2f || ZNet.instance == null) return;
        releaseTimer = 0f;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), sessionID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        var zone = ZoneSystem.GetZone(refPosition);
        var near = new List<ZDO>();
        FindSectorObjects(zone, ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : new SimulationDistance(2, 0, false), near, null);
        // Only takes ownerless objects, while the game also gives up its own objects outside the
        // active area and takes those of absent owners.
        foreach (var zdo in near) if (zdo.Persistent && !zdo.HasOwner() && ZNetScene.InActiveArea(zdo.GetSector(), zone)) zdo.SetOwner(uid);
    }
}
