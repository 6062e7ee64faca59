// Stand-in for the game: Fish, a fish swimming in water that bites a bait and can be hooked.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fish : MonoBehaviour, IMonoUpdater
{
    [Serializable]
    public class BaitSetting { public ItemDrop m_bait; public float m_chance; }

    public static readonly List<Fish> Instances = new List<Fish>();
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public float m_minDepth = 1f;
    public float m_maxDepth = 4f;
    public float m_height = 0.2f;
    public float m_staminaUse = 1f;
    public float m_escapeStaminaUse = 2f;
    ZNetView m_nview;
    FishingFloat m_hooked;
    bool m_escaping;

    void Awake() { Instances.Add(this); m_nview = GetComponent<ZNetView>(); }
    void OnDestroy() => Instances.Remove(this);

    float GetWaterLevel(Vector3 p) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    float GetPointDepth(Vector3 p) => GetWaterLevel(p) - WorldGenerator.instance.GetHeight(p.x, p.z);

    // A free fish swims to a float within 10 m whose bait it takes and nibbles at it; a hooked one is pulled along by the float, out of the water as the line is reeled in.
    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        if (IsHooked()) { transform.position = m_hooked.transform.position; return; }
        foreach (var ff in FindObjectsByType<FishingFloat>(FindObjectsSortMode.None))
        {
            var bait = ff.GetBait();
            if (ff.GetCatch() != null || bait == null || bait.m_dropPrefab == null || !m_baits.Exists(b => b.m_bait != null && b.m_bait.name == bait.m_dropPrefab.name)) continue;
            Vector3 d = ff.transform.position - transform.position; d.y = 0f;
            if (d.magnitude > 10f) continue;
            if (d.magnitude > 0.5f) transform.position += Vector3.ClampMagnitude(d, 2f * Time.deltaTime);
            else ff.Nibble(this);
            return;
        }
    }
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsHooked() => m_hooked != null;
    public bool IsEscaping() => m_escaping && IsHooked();
    public bool IsOutOfWater() => transform.position.y > (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
    public float GetStaminaUse() => IsEscaping() ? m_escapeStaminaUse : m_staminaUse;
    public void OnHooked(FishingFloat ff) { m_hooked = ff; m_escaping = false; }
}
