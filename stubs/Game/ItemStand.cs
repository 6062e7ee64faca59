// Stand-in for the game: ItemStand, a stand that holds one item.
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public ZNetView m_netViewOverride;
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    ZNetView m_nview;

    void Awake() => m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>();
    // The attached item is kept in the stand's ZDO as the stable hash of its prefab name (0 = none).
    public int GetAttachedItem() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_item, 0) : 0;
    public bool HaveAttachment() => GetAttachedItem() != 0;
    public static GameObject GetAttachPrefab(GameObject item) => item;
    public bool IsSupported(ItemDrop.ItemData item)
    {
        if (m_supportedItems.Count == 0) return true;
        foreach (var s in m_supportedItems) if (s != null && s.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }
    public bool IsUnsupported(ItemDrop.ItemData item)
    {
        foreach (var s in m_unsupportedItems) if (s != null && s.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }
}
