// Stand-in for the game: Inventory, a grid of items that adds, removes, counts and saves them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;
    string m_name;
    Sprite m_bkg;
    int m_width = 4;
    int m_height = 4;
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    bool m_temoraryInventory;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }
    public Inventory(bool temporary) { m_name = "Temporary"; m_temoraryInventory = temporary; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public bool IsTeleportable() { foreach (var item in m_inventory) if (!item.m_shared.m_teleportable) return false; return true; }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) { foreach (var i in m_inventory) if (i.m_gridPos.x == x && i.m_gridPos.y == y) return i; return null; }
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var i in m_inventory) if (Named(i, name, isPrefabName) && (quality < 0 || i.m_quality == quality)) return i;
        return null;
    }
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (var i in m_inventory)
            if ((i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                && i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName))) return i;
        return null;
    }
    public float GetTotalWeight() { float w = 0f; foreach (var i in m_inventory) w += i.GetWeight(); return w; }

    static bool Named(ItemDrop.ItemData i, string name, bool isPrefabName) =>
        isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name;

    /// <summary>
    /// The matchWorldLevel argument is ignored here, so items of every world level count. The game
    /// instead counts only items at or above the world's level when it is true. A null name counts
    /// every stack, so stacks of 3 and 5 give 8.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var i in m_inventory) if ((name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;
    public bool ItemCheated(Piece.Requirement[] resources, int qualityLevel = -1, bool matchWorldLevel = true)
    {
        foreach (var r in resources) if (r.m_resItem != null && ItemCheated(r.m_resItem.m_itemData.m_shared.m_name)) return true;
        return false;
    }
    public bool ItemCheated(ItemDrop.ItemData item, int quality = -1, bool matchWorldLevel = true) => item != null && item.m_cheated;
    public bool ItemCheated(string name, int quality = -1, bool matchWorldLevel = true) { foreach (var i in m_inventory) if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && i.m_cheated) return true; return false; }

    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    ItemDrop.ItemData FindFreeStack(string name, int quality, int worldLevel)
    {
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize) return i;
        return null;
    }
    int FreeStackSpace(string name, int quality, int worldLevel)
    {
        int n = 0;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel) n += i.m_shared.m_maxStackSize - i.m_stack;
        return n;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int space = FreeStackSpace(item.m_shared.m_name, item.m_quality, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize;
        return space >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
            for (var free = FindFreeStack(item.m_shared.m_name, item.m_quality, item.m_worldLevel); free != null && left > 0; free = FindFreeStack(item.m_shared.m_name, item.m_quality, item.m_worldLevel))
            {
                int moved = Mathf.Min(left, free.m_shared.m_maxStackSize - free.m_stack);
                free.m_stack += moved;
                left -= moved;
            }
        if (left > 0) { item.m_stack = left; item.m_gridPos = FindEmptySlot(); m_inventory.Add(item); }
        Changed();
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        var at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
            at.m_stack += item.m_stack;
        }
        else { item.m_gridPos = pos; m_inventory.Add(item); }
        Changed();
        return true;
    }
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
        return AddItem(item) ? item : null;
    }
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool cheated = false, bool pickedUp = false)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_pickedUp = pickedUp;
            item.m_cheated = cheated;
            stack -= item.m_stack;
            if (!AddItem(item)) break;
            last = item;
        }
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int n = Mathf.Min(i.m_stack, amount);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0 || !fromInventory.ContainsItem(item) || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        if (at == item) return true;
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality) return false;
            int room = at.m_shared.m_maxStackSize - at.m_stack;
            if (room <= 0) return false;
            amount = Mathf.Min(amount, room);
            at.m_stack += amount;
            fromInventory.RemoveItem(item, amount);
            Changed();
            return true;
        }
        var moved = item.Clone();
        moved.m_stack = amount;
        moved.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(moved);
        fromInventory.RemoveItem(item, amount);
        Changed();
        return true;
    }
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToArray())
            if (CanAddItem(item)) { fromInventory.m_inventory.Remove(item); AddItem(item); }
        fromInventory.Changed();
        Changed();
    }

    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (var item in original.m_inventory) { item.m_equipped = false; m_inventory.Add(item); }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    /// <summary>
    /// Both flags are ignored here, and the method only raises m_onChanged. GetTotalWeight sums the
    /// items afresh on every call. The game instead keeps a running total weight and updates it on
    /// each change.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Changed(bool updateEquipment = true, bool updateCheated = true) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (var item in m_inventory) item.Save(pkg);
    }
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = version >= 108 ? pkg.ReadUShort() : pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var loaded = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            if (loaded.Item2.m_dropPrefab != null) m_inventory.Add(loaded.Item2);
        }
        Changed();
    }
}
