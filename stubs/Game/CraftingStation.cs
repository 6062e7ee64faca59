// Stand-in for the game: CraftingStation, a workbench-like station: its name, range, level and use rules.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_useDistance = 2f;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel = 4f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_hasCraftTab;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public Transform m_roofCheckPoint;
    public EffectList m_repairItemDoneEffects = new EffectList();
    public int m_level = 1;
    float m_useTimer = 10f;

    void Awake() { s_allStations.Add(this); if (m_roofCheckPoint == null) m_roofCheckPoint = transform; }
    void OnDestroy() => s_allStations.Remove(this);
    void Update() => m_useTimer += Time.deltaTime;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var s in s_allStations) if (s.m_name == name && Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange()) return s;
        return null;
    }
    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (var s in s_allStations) if (s.m_name == name && Vector3.Distance(s.transform.position, point) < range) stations.Add(s);
    }
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float bestDistance = range;
        foreach (var s in s_allStations)
        {
            float d = Vector3.Distance(s.transform.position, point);
            if (s.m_name == name && d < bestDistance) { best = s; bestDistance = d; }
        }
        return best;
    }
    /// <summary>
    /// The argument is ignored and the fixed m_level is returned, unlike the game, where nearby
    /// station extensions raise the level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
    public float GetStationBuildRange() => m_rangeBuild + (GetLevel() - 1) * m_extraRangePerLevel;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    public void PokeInUse() => m_useTimer = 0f;
    public bool IsInUse() => m_useTimer < 1f;
    /// <summary>
    /// Always true in this stub, unlike the game, which checks the roof and fire requirements and
    /// may show a message.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => true;
}
