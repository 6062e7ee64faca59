// Stand-in for the game: Container, a chest holding an Inventory.
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public GameObject m_rootObjectOverride;
    public Vagon m_wagon;
    Inventory m_inventory;
    ZNetView m_nview;
    bool m_inUse;

    void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = Save;
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + (m_inventory.NrOfItems() == 0 ? " (empty)" : "");
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && CheckAccess(character is Player p ? p.GetPlayerID() : 0L);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Any player may open the chest in this stub, unlike the game, which refuses a private chest
    /// to players other than its owner.
    /// </summary>
    bool CheckAccess(long playerID) => true;

    void Save()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
    }
    void Load()
    {
        var data = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (data == null || data.Length == 0) return;
        var onChanged = m_inventory.m_onChanged;
        m_inventory.m_onChanged = null;
        m_inventory.Load(new ZPackage(data));
        m_inventory.m_onChanged = onChanged;
    }
}
