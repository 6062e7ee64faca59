// Stand-in for the game: MineRock, a rock mined in hit areas.
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public float GetHealth() => m_health;
    public DropTable m_dropItems = new DropTable();
    Collider[] m_hitAreas = new Collider[0];
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_hitAreas = GetComponentsInChildren<Collider>();
        m_nview?.Register<HitData, int>("Hit", RPC_Hit);
    }
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public void Damage(HitData hit)
    {
        int index = System.Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (index >= 0 && m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Hit", hit, index);
    }

    // Each area keeps its own health ("Health{i}"); a spent area drops the rock's items and hides; the last one takes the rock.
    void RPC_Hit(long sender, HitData hit, int index)
    {
        if (!m_nview.IsOwner() || index >= m_hitAreas.Length || !m_hitAreas[index].gameObject.activeInHierarchy) return;
        hit.ApplyResistance(m_damageModifiers);
        float damage = hit.GetTotalDamage();
        if (!hit.CheckToolTier(m_minToolTier) || damage <= 0f) return;
        float health = m_nview.GetZDO().GetFloat("Health" + index, m_health) - damage;
        m_nview.GetZDO().Set("Health" + index, health);
        if (health > 0f) return;
        // Unlike the game's rock, no hit or destruction effect plays here. A spent area only drops
        // its items and hides.
        m_dropItems.DropAround(m_hitAreas[index].bounds.center, 0.3f);
        if (m_hitAreas[index].gameObject != gameObject) m_hitAreas[index].gameObject.SetActive(false);
        for (int i = 0; i < m_hitAreas.Length; i++) if (m_nview.GetZDO().GetFloat("Health" + i, m_health) > 0f) return;
        m_nview.Destroy();
    }
}
