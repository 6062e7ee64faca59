/*
 * Validates, moves, counts and crafts with items in game inventories, using serialized snapshots
 * so a change can be checked and rolled back. Capture serializes an inventory, and MatchesSnapshot
 * compares a live inventory with such bytes: exactly first, then item by item when the saved
 * format carries a cheat bit. Recover loads bytes into a throwaway inventory before overwriting
 * the live one. Transfer and Craft refuse to add into stacks whose differing metadata could be
 * lost. MemorySnapshot keeps the item objects themselves and puts their stacks and positions back
 * without serialization.
 */
using System.Linq;

namespace Altarex.Valheim.LivingCompanion;

internal static class EconomyInventory
{
    /// <summary>
    /// Items without a drop prefab yield an empty name, so they match no real prefab name.
    /// </summary>
    internal static string Prefab(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : "";
    internal static byte[] Capture(Inventory inventory) { var p = new ZPackage(); inventory.Save(p); return p.GetArray(); }
    /// <summary>
    /// Zeroing durability lets two items be compared on everything else; durability is compared
    /// separately as a float.
    /// </summary>
    private static byte[] WithoutDurability(ItemDrop.ItemData item)
    {
        var clone = item.Clone();
        clone.m_durability = 0f;
        var p = new ZPackage(); clone.Save(p); return p.GetArray();
    }
    internal static bool MatchesSnapshot(Inventory inventory, byte[] bytes)
    {
        // Fast path: byte equality with a fresh capture.
        if (Core.EconomyRules.Same(Capture(inventory), bytes)) return true;
        // Any read or parse failure below counts as a mismatch.
        try
        {
            var p = new ZPackage(bytes);
            var version = p.ReadInt();
            // Only versions flagged by the compatibility rules get the item-by-item check; other
            // versions must match byte for byte.
            if (!Core.GameCompatibility.IsCheatBitInventoryItemVersion(version)) return false;
            var live = inventory.GetAllItems();
            var count = p.ReadUShort();
            // Saved and live items are compared by position, so count and order must both agree.
            if (count != live.Count) return false;
            for (var i = 0; i < count; i++)
            {
                var saved = ItemDrop.ItemData.Load(p, (Version.Item)version);
                var expected = live[i];
                var item = saved.Item2;
                // Item1 is compared against the stable hash of the live prefab name; a zero hash
                // is rejected.
                if (saved.Item1 == 0 || Prefab(expected).GetStableHashCode() != saved.Item1 || expected.m_durability != item.m_durability) return false;
                // The saved item takes the live item's prefab so that field cannot make the
                // reserialized bytes differ.
                item.m_dropPrefab = expected.m_dropPrefab;
                if (!Core.EconomyRules.Same(WithoutDurability(expected), WithoutDurability(item))) return false;
            }
            // Unread trailing bytes mean the snapshot holds more than was checked, which counts as
            // a mismatch.
            return p.GetPos() == p.Size();
        }
        catch { return false; }
    }
    /// <summary>
    /// Saved bytes must equal the expected snapshot or a fresh capture, and the inventory must
    /// still match the expected snapshot.
    /// </summary>
    internal static bool SavedMatchesSnapshot(Inventory inventory, byte[] saved, byte[] expected)
        => saved is not null && (Core.EconomyRules.Same(saved, expected) || Core.EconomyRules.Same(saved, Capture(inventory))) && MatchesSnapshot(inventory, expected);
    internal static Inventory Copy(Inventory inventory)
    {
        // Same grid size with cloned items, so work on the copy leaves the original item objects
        // untouched.
        var staged = new Inventory("Economy transaction", null, inventory.GetWidth(), inventory.GetHeight());
        staged.GetAllItems().AddRange(inventory.GetAllItems().Select(i => i.Clone()));
        return staged;
    }
    /// <summary>
    /// Equipped items, quest items and empty stacks are never counted or moved.
    /// </summary>
    internal static bool Eligible(ItemDrop.ItemData i) => !i.m_equipped && !i.m_shared.m_questItem && i.m_stack > 0;
    internal static int Count(Inventory inventory, string prefab)
        => inventory.GetAllItems().Where(i => Eligible(i) && Prefab(i) == prefab).Sum(i => i.m_stack);
    /// <summary>
    /// Stack, grid position, equipped and picked-up flags are normalized, so two items match only
    /// on their remaining data.
    /// </summary>
    private static byte[] Signature(ItemDrop.ItemData item)
    {
        var clone = item.Clone();
        clone.m_stack = 1; clone.m_gridPos = new Vector2i(0, 0); clone.m_equipped = false; clone.m_pickedUp = false;
        var p = new ZPackage(); clone.Save(p); return p.GetArray();
    }
    /// <summary>
    /// False when the destination holds a non-full stack of the same name, quality and world level
    /// that differs in durability or signature, since adding into it could lose that difference.
    /// </summary>
    private static bool CanPreserveMetadata(Inventory destination, ItemDrop.ItemData item)
    {
        var signature = Signature(item);
        return !destination.GetAllItems().Any(d =>
            d.m_shared.m_name == item.m_shared.m_name && d.m_quality == item.m_quality &&
            d.m_worldLevel == item.m_worldLevel && d.m_stack < d.m_shared.m_maxStackSize &&
            (d.m_durability != item.m_durability || !Core.EconomyRules.Same(Signature(d), signature)));
    }
    internal static int Capacity(Inventory destination, ItemDrop.ItemData item)
    {
        if (!CanPreserveMetadata(destination, item)) return 0;
        // Free cells are total cells minus occupied ones, clamped at zero.
        var empty = System.Math.Max(0, destination.GetWidth() * destination.GetHeight() - destination.GetAllItems().Count);
        var room = destination.GetAllItems().Where(d => d.m_shared.m_name == item.m_shared.m_name && d.m_quality == item.m_quality && d.m_worldLevel == item.m_worldLevel)
            .Sum(d => System.Math.Max(0, d.m_shared.m_maxStackSize - d.m_stack));
        // Example: 3 free cells, max stack 50 and 20 units of room in partial stacks give 170; the
        // result is capped at 1000.
        return System.Math.Max(0, System.Math.Min(1000, empty * item.m_shared.m_maxStackSize + room));
    }
    internal static bool Transfer(Inventory source, Inventory destination, string prefab, int amount, int reserve)
    {
        var item = source.GetAllItems().FirstOrDefault(i => Eligible(i) && Prefab(i) == prefab);
        // The amount must fit in the first matching stack and in what the rules allow above the
        // reserve, taken from all eligible stacks.
        if (item is null || amount < 1 || amount > item.m_stack || Core.EconomyRules.Available(Count(source, prefab), reserve) < amount) return false;
        if (!CanPreserveMetadata(destination, item) || !destination.CanAddItem(item, amount)) return false;
        var moved = item.Clone(); moved.m_stack = amount; moved.m_equipped = false;
        // Short-circuit: AddItem runs only after RemoveItem succeeds.
        return source.RemoveItem(item, amount) && destination.AddItem(moved);
    }
    internal static bool Craft(Inventory inventory, Recipe recipe, long crafter, string name, bool stationCheated = false)
    {
        var cheated = stationCheated || inventory.ItemCheated(recipe.m_resources, -1, true);
        // Only real resource items with a positive quality-1 amount that are not upgrade resources
        // count.
        var requirements = recipe.m_resources.Where(r => r.m_resItem && r.GetAmount(1) > 0 && !r.m_upgraderResource).ToArray();
        if (requirements.Length == 0 || recipe.m_requireOnlyOneIngredient || recipe.m_noCraftOnlyUpgrade || recipe.m_amount < 1 || recipe.m_amount > recipe.m_item.m_itemData.m_shared.m_maxStackSize) return false;
        foreach (var req in requirements)
        {
            var prefab = req.m_resItem.gameObject.name;
            var need = req.GetAmount(1);
            // Stacks below the current world level are skipped; the first quality group holding
            // enough is used. Example: need 5, quality 1 has 3+1 and quality 2 has 6, so quality 2
            // is taken.
            var stack = inventory.GetAllItems().Where(i => Eligible(i) && Prefab(i) == prefab && i.m_worldLevel >= Game.m_worldLevel)
                .GroupBy(i => i.m_quality).FirstOrDefault(g => g.Sum(i => i.m_stack) >= need);
            if (stack is null) return false;
            // The group is copied because RemoveItem changes the underlying list.
            foreach (var item in stack.ToArray())
            {
                var amount = System.Math.Min(need, item.m_stack);
                if (!inventory.RemoveItem(item, amount)) return false;
                need -= amount;
                if (need == 0) break;
            }
        }
        // The result is built fresh at quality 1, with full durability, the crafter stamped and
        // the cheat flag carried over.
        var result = recipe.m_item.m_itemData.Clone();
        result.m_dropPrefab = recipe.m_item.gameObject; result.m_stack = recipe.m_amount; result.m_quality = 1;
        result.m_variant = 0; result.m_worldLevel = Game.m_worldLevel; result.m_equipped = false;
        result.m_crafterID = crafter; result.m_crafterName = name;
        result.m_durability = result.GetMaxDurability();
        result.m_cheated = cheated;
        if (!CanPreserveMetadata(inventory, result) || !inventory.CanAddItem(result, result.m_stack)) return false;
        return inventory.AddItem(result);
    }
    internal static void Recover(Inventory inventory, byte[] bytes)
    {
        // The probe load throws on an unusable snapshot before the live inventory is overwritten.
        var probe = new Inventory("Economy recovery", null, inventory.GetWidth(), inventory.GetHeight());
        probe.Load(new ZPackage(bytes));
        if (!MatchesSnapshot(probe, bytes)) throw new System.InvalidOperationException("Missing prefab or incompatible inventory during recovery");
        inventory.Load(new ZPackage(bytes));
        if (!MatchesSnapshot(inventory, bytes)) throw new System.InvalidOperationException("Live inventory refused validated recovery");
    }

    /// <summary>
    /// Unlike Count, equipped items are included.
    /// </summary>
    internal static int CountHeld(Inventory inventory, string prefab)
    {
        return inventory.GetAllItems().Where(i => !i.m_shared.m_questItem && i.m_stack > 0 && Prefab(i) == prefab).Sum(i => i.m_stack);
    }

    /// <summary>
    /// Holds references to the same item objects; Restore resets only stack and position, so other
    /// changes to those objects remain.
    /// </summary>
    internal sealed class MemorySnapshot
    {
        private readonly Inventory inventory;
        private readonly ItemDrop.ItemData[] items;
        private readonly int[] stacks;
        private readonly Vector2i[] positions;
        internal MemorySnapshot(Inventory inventory)
        {
            this.inventory = inventory; items = inventory.GetAllItems().ToArray();
            stacks = items.Select(i => i.m_stack).ToArray(); positions = items.Select(i => i.m_gridPos).ToArray();
        }
        internal void Restore()
        {
            var live = inventory.GetAllItems(); live.Clear();
            for (var i = 0; i < items.Length; i++) { items[i].m_stack = stacks[i]; items[i].m_gridPos = positions[i]; live.Add(items[i]); }
            // The private Changed method is called through reflection so the inventory runs its
            // change handling after the list is replaced.
            HarmonyLib.AccessTools.Method(typeof(Inventory), "Changed").Invoke(inventory, new object[] { false, false });
        }
    }
}
