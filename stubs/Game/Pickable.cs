// Stand-in for the game: Pickable, a plant or item picked by hand that respawns after a while.
using UnityEngine;

public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public float m_respawnTimeMinutes;
    public float m_aggravateRange;
    public bool m_harvestable;
    public bool m_tarPreventsPicking;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview?.Register<int>("RPC_Pick", RPC_Pick); }
    public bool GetPicked() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool("picked", false);
    public bool GetEnabled() => true;
    public bool CanBePicked() => !GetPicked();
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked() || m_itemPrefab == null || m_nview == null) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // The owner picks once: its items (and extra drops) pop out and come to rest on top of it, the ZDO marks it picked with the time;
    // one that never respawns goes.
    void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || GetPicked() || m_itemPrefab == null) return;
        var body = GetComponentInChildren<Collider>();
        Vector3 at = transform.position + Vector3.up * (body != null && !body.isTrigger ? body.bounds.max.y - transform.position.y : 0.2f);
        for (int i = 0; i < m_amount + bonus; i++) Instantiate(m_itemPrefab, at, Quaternion.identity);
        m_extraDrops.DropAround(transform.position, 0.3f);
        m_nview.GetZDO().Set("picked", true);
        m_nview.GetZDO().Set("picked_time", ZNet.instance.GetTime().Ticks);
        if (m_respawnTimeMinutes <= 0f) m_nview.Destroy();
    }

    // Grows back once its respawn time has passed since the pick.
    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || !GetPicked() || m_respawnTimeMinutes <= 0f) return;
        long picked = m_nview.GetZDO().GetLong("picked_time", 0L);
        if ((ZNet.instance.GetTime() - new System.DateTime(picked)).TotalMinutes > m_respawnTimeMinutes) m_nview.GetZDO().Set("picked", false);
    }
}
