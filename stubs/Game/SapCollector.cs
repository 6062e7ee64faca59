// Stand-in for the game: SapCollector, a tap that fills with sap.
using UnityEngine;

/// <summary>
/// Never fills, unlike the game, where the level rises over time from a nearby root, so here only
/// Interact changes the level.
/// </summary>
public class SapCollector : MonoBehaviour, Interactable
{
    public Transform m_spawnPoint;
    public ItemDrop m_spawnItem;
    public int m_maxLevel = 10;
    ZNetView m_nview;
    ResourceRoot m_root;

    void Awake() => m_nview = GetComponent<ZNetView>();
    int GetLevel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || m_nview.GetZDO() == null || m_spawnItem == null) return false;
        int level = m_nview.GetZDO().GetInt(ZDOVars.s_level);
        if (level <= 0) return false;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        var at = m_spawnPoint != null ? m_spawnPoint : transform;
        for (int i = 0; i < level; i++) Instantiate(m_spawnItem.gameObject, at.position, at.rotation);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
