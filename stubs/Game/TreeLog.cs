// Stand-in for the game: TreeLog, a felled log that splits into smaller logs.
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview?.Register<HitData>("RPC_Damage", RPC_Damage); }
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    // A spent log drops its items and splits into its smaller logs at its split points.
    void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        hit.ApplyResistance(m_damages);
        float damage = hit.GetTotalDamage();
        if (!hit.CheckToolTier(m_minToolTier) || damage <= 0f) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        m_dropWhenDestroyed.DropAround(transform.position, 1f);
        if (m_subLogPrefab != null) foreach (var point in m_subLogPoints) Instantiate(m_subLogPrefab, point.position, point.rotation);
        m_nview.Destroy();
    }
}
