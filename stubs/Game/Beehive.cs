// Stand-in for the game: Beehive, a hive that fills with honey.
using UnityEngine;

public class Beehive : MonoBehaviour, Interactable
{
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public Transform m_spawnPoint;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        // Honey only empties in this stub; in the game the hive also fills over time.
        if (repeat || m_nview == null || m_nview.GetZDO() == null || m_honeyItem == null) return false;
        int level = m_nview.GetZDO().GetInt(ZDOVars.s_level);
        if (level <= 0) return false;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        var at = m_spawnPoint != null ? m_spawnPoint : transform;
        for (int i = 0; i < level; i++) Instantiate(m_honeyItem.gameObject, at.position, at.rotation);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
