/*
 * Predicts whether the player's inventory can take a stack of an item without any of it being left
 * over. CanAccept checks the whole grid, then adds free cells times the item's maximum stack to
 * the spare room of partial stacks that match by name, quality and world level. Each of those
 * partial stacks must also pass MetadataCompatible, which compares drop prefab, durability and a
 * serialized Signature. Every stack is screened by ValidItem first, so one malformed or misplaced
 * stack turns the answer to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

// Predicts whether the player's live native inventory has room for a stack,
// counting free slots plus the remaining room of matching, identical stacks.
internal static class NativePickupCapacity
{
    /// <summary>
    /// Requires a stack of 1 up to the maximum stack size, which itself must be 1 to 65535. Quality
    /// must be at least 1 and no higher than max(1, m_maxQuality), world level 0 to 255, the
    /// variant load-stable, and durability finite and non-negative.
    /// </summary>
    internal static bool ValidItem(ItemDrop.ItemData? item)
    {
        if (item is null || item.m_dropPrefab == null || item.m_shared is null ||
            string.IsNullOrEmpty(item.m_shared.m_name) ||
            item.m_shared.m_maxStackSize <= 0 || item.m_shared.m_maxStackSize > 65535 ||
            item.m_stack <= 0 || item.m_stack > item.m_shared.m_maxStackSize ||
            item.m_quality < 1 || item.m_quality > 65535 ||
            item.m_quality > Math.Max(1, item.m_shared.m_maxQuality) ||
            item.m_worldLevel is < 0 or > 255 ||
            !GameCompatibility.IsLoadStableVariant(item.m_variant,
                item.m_shared.m_variants, item.m_shared.m_icons?.Length ?? 0) ||
            float.IsNaN(item.m_durability) || float.IsInfinity(item.m_durability) ||
            item.m_durability < 0)
        {
            return false;
        }
        // Durability may exceed the item's maximum by 0.01 to absorb float rounding; items that do
        // not use durability skip this bound.
        return !item.m_shared.m_useDurability ||
            item.m_durability <= item.GetMaxDurability() + 0.01f;
    }

    internal static bool NativeStackMatches(ItemDrop.ItemData a,
                                            ItemDrop.ItemData b)
    {
        return string.Equals(a.m_shared.m_name, b.m_shared.m_name, StringComparison.Ordinal) &&
            a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    }

    internal static bool MetadataCompatible(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (!ValidItem(a) || !ValidItem(b) || a.m_dropPrefab == null ||
            b.m_dropPrefab == null || a.m_dropPrefab.name != b.m_dropPrefab.name ||
            a.m_durability != b.m_durability)
        {
            return false;
        }
        try
        {
            return EconomyRules.Same(Signature(a), Signature(b));
        }
        catch
        {
            return false;
        }
    }

    private static byte[] Signature(ItemDrop.ItemData item)
    {
        // Works on a clone with stack count, grid position, equipped and picked-up flags reset.
        // Two stacks that differ only in those fields therefore serialize to the same bytes, and
        // the caller's item is left untouched.
        var copy = item.Clone();
        copy.m_stack = 1;
        copy.m_gridPos = new Vector2i(0, 0);
        copy.m_equipped = false;
        copy.m_pickedUp = false;
        var pkg = new ZPackage();
        copy.Save(pkg);
        return pkg.GetArray();
    }

    internal static bool CanAccept(Inventory? inventory, ItemDrop.ItemData item,
                                   int count)
    {
        if (inventory is null || !ValidItem(item) || count is < 1 or > 65535)
            return false;
        long capacity = (long)inventory.GetWidth() * inventory.GetHeight();
        var items = inventory.GetAllItems();
        if (inventory.GetWidth() < 1 || inventory.GetHeight() < 1 ||
            capacity > 32L || items.Count > capacity)
        {
            return false;
        }
        // Each empty cell takes a full stack. For example, a 4x8 grid holding 30 items with a
        // maximum stack of 50 starts at 2*50 = 100; a matching stack of 45 then adds 5, giving
        // 105.
        long room = (capacity - items.Count) * item.m_shared.m_maxStackSize;
        var occupied = new HashSet<Vector2i>();
        foreach (var stack in items)
        {
            if (!ValidItem(stack) || stack.m_gridPos.x < 0 ||
                stack.m_gridPos.x >= inventory.GetWidth() ||
                stack.m_gridPos.y < 0 || stack.m_gridPos.y >= inventory.GetHeight() ||
                !occupied.Add(stack.m_gridPos))
            {
                return false;
            }
            if (!NativeStackMatches(stack, item) ||
                stack.m_stack >= stack.m_shared.m_maxStackSize)
            {
                continue;
            }
            // A partial stack that matches by name, quality and world level but differs in
            // metadata fails the whole check instead of being skipped.
            if (!MetadataCompatible(stack, item))
                return false;
            room += stack.m_shared.m_maxStackSize - stack.m_stack;
        }
        return room >= count;
    }
}
