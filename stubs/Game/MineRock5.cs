// Stand-in for the game: MineRock5, a large rock mined in parts.
using System.Collections.Generic;
using UnityEngine;

public class MineRock5 : MonoBehaviour, IDestructible
{
    class HitArea { public Collider m_collider; public float m_health; }

    List<HitArea> m_hitAreas = new List<HitArea>();
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    ZNetView m_nview;

    // One area a collider, its health kept in the ZDO ("Health{i}").
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (var c in GetComponentsInChildren<Collider>())
            m_hitAreas.Add(new HitArea { m_collider = c, m_health = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("Health" + m_hitAreas.Count, m_health) : m_health });
        m_nview?.Register<HitData, int>("Damage", RPC_Damage);
    }
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public void Damage(HitData hit)
    {
        int index = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (index >= 0 && m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Damage", hit, index);
    }

    // A spent part drops the rock's items and its collider goes; the rock goes with its last part.
    void RPC_Damage(long sender, HitData hit, int index)
    {
        var area = index < m_hitAreas.Count ? m_hitAreas[index] : null;
        if (!m_nview.IsOwner() || area == null || area.m_health <= 0f) return;
        hit.ApplyResistance(m_damageModifiers);
        float damage = hit.GetTotalDamage();
        if (!hit.CheckToolTier(m_minToolTier) || damage <= 0f) return;
        area.m_health -= damage;
        m_nview.GetZDO().Set("Health" + index, area.m_health);
        if (area.m_health > 0f) return;
        m_dropItems.DropAround(area.m_collider.bounds.center, 0.3f);
        area.m_collider.enabled = false;
        if (m_hitAreas.TrueForAll(a => a.m_health <= 0f)) m_nview.Destroy();
    }
}
