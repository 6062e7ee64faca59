// Stand-in for the game: TreeBase, a standing tree that drops logs.
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview?.Register<HitData>("RPC_Damage", RPC_Damage); }
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    // A hit too weak for the tree's tool tier does nothing; a spent tree falls into its log and drops its items.
    void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        hit.ApplyResistance(m_damageModifiers);
        float damage = hit.GetTotalDamage();
        if (!hit.CheckToolTier(m_minToolTier) || damage <= 0f) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position, transform.rotation);
        m_dropWhenDestroyed.DropAround(transform.position, 0.5f);
        m_nview.Destroy();
    }
}
