// Stand-in for the game: Plant, a sapling or crop that grows into its grown prefab.
using System;
using UnityEngine;

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NoAttachPiece, TooHot, TooCold }

    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public float m_growRadius = 1f;
    public float m_attachDistance;
    public bool m_needCultivatedGround;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    ZNetView m_nview;
    float m_updateTimer;
    static readonly Collider[] s_colliders = new Collider[30];

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    public Status GetStatus()
    {
        if ((m_biome & Heightmap.FindBiome(transform.position)) == 0) return Status.WrongBiome;
        int n = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, s_colliders, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece"));
        for (int i = 0; i < n; i++)
            if (s_colliders[i] != null && s_colliders[i].GetComponentInParent<Plant>() != this) return Status.NotEnoughSpace;
        return Status.Healthy;
    }
    // Each plant grows in its own time between the least and the most, drawn from its id.
    float GetGrowTime() => Mathf.Lerp(m_growTime, m_growTimeMax, (float)new System.Random(m_nview.GetZDO().m_uid.GetHashCode()).NextDouble());
    double TimeSincePlanted() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;

    // Every 10 s a healthy plant past its grow time turns into one of its grown prefabs.
    void Update()
    {
        if (m_nview == null || m_nview.GetZDO() == null || !m_nview.IsOwner()) return;
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 10f) return;
        m_updateTimer = 0f;
        if (TimeSincePlanted() < GetGrowTime() || GetStatus() != Status.Healthy || m_grownPrefabs.Length == 0) return;
        var grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        Vector3 p = transform.position; Quaternion r = transform.rotation;
        m_nview.Destroy();
        Instantiate(grown, p, r);
    }
}
