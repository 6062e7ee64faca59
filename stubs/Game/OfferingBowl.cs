// Stand-in for the game: OfferingBowl, an altar that summons a boss for an offering.
using UnityEngine;

public class OfferingBowl : MonoBehaviour, Interactable
{
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public bool m_useItemStands;
    public string m_itemStandPrefix = "";
    public float m_itemstandMaxRange = 20f;
    public float m_spawnBossDelay = 5f;
    public float m_spawnBossMaxDistance = 40f;

    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || m_bossPrefab == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) return false;
        if (user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems) return false;
        user.GetInventory().RemoveItem(item.m_shared.m_name, m_bossItems);
        // The boss appears at once, 10 m ahead, in this stub, which ignores m_spawnBossDelay and
        // m_spawnBossMaxDistance; the game uses them to delay the spawn and pick where it happens.
        Instantiate(m_bossPrefab, transform.position + transform.forward * 10f, Quaternion.identity);
        return true;
    }
}
