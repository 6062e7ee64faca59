// Stand-in for the game: Destructible, a thing that breaks after enough damage.
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview?.Register<HitData>("RPC_Damage", RPC_Damage); }
    public DestructibleType GetDestructibleType() => m_destructibleType;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    // A spent thing leaves what it spawns when destroyed and drops its items (DropOnDestroyed).
    void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        hit.ApplyResistance(m_damages);
        float damage = hit.GetTotalDamage();
        if (!hit.CheckToolTier(m_minToolTier) || damage <= 0f) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        m_nview.Destroy();
    }
}
