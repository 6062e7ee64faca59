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

    void Awake() => m_nview = GetComponent<ZNetView>();
    public bool GetPicked() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool("picked", false);
    public bool GetEnabled() => true;
    public bool CanBePicked() => !GetPicked();
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked() || m_itemPrefab == null) return false;
        m_nview?.GetZDO()?.Set("picked", true);
        for (int i = 0; i < m_amount; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        if (m_respawnTimeMinutes <= 0f && m_nview != null) m_nview.Destroy();
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
