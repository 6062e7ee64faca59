// Stand-in for the game: StationExtension, a piece placed near a crafting station that raises its level.
using System.Collections.Generic;
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    static readonly List<StationExtension> s_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;

    void Awake() => s_allExtensions.Add(this);
    void OnDestroy() => s_allExtensions.Remove(this);

    public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions)
    {
        foreach (var e in s_allExtensions)
            if (e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == station.m_name && Vector3.Distance(e.transform.position, pos) < e.m_maxStationDistance) extensions.Add(e);
    }
}
