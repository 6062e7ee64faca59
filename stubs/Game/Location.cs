// Stand-in for the game: Location, a placed location (dungeon, village...) with its radius.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;

    void Awake() => s_allLocations.Add(this);
    void OnDestroy() => s_allLocations.Remove(this);

    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (var l in s_allLocations) if (l != null && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius) return l;
        return null;
    }
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        var l = GetLocation(point);
        return l != null && l.m_noBuild;
    }
    public static bool IsInsideActiveBossDungeon(Vector3 point) => false;
}
