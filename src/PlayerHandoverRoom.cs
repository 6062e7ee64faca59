/*
 * Places an incoming stack into a vanilla Inventory according to a plan from InventoryRoomRules.
 * Describe turns the inventory into a total cell count plus one RoomStack row per item, in
 * GetAllItems order, and rejects any layout it cannot trust. Capacity, Fits and Place all start
 * from it. Place first tops up existing stacks in row order, then creates new stacks in free
 * cells, moving units out of a clone held in a throwaway transit inventory and checking the result
 * of every move. It returns false at the first mismatch, and moves already made stay in place.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Bounded native placement [1.6t58] into a concrete vanilla `Inventory`: ordered
    /// partial fill of matching stacks first, then only free cells, top rows first
    /// for weapons and tools as the game does.
    /// </summary>
    internal static class PlayerHandoverRoom
    {
        /// <summary>
        /// Fails on a null inventory or invalid incoming item, a zero dimension, more than 256
        /// cells, more items than cells, or any item that is invalid, off the grid or sharing a
        /// cell with another item.
        /// </summary>
        private static bool Describe(
            Inventory inventory,
            ItemDrop.ItemData incoming,
            out int slots,
            out RoomStack[] stacks)
        {
            slots = 0;
            stacks = Array.Empty<RoomStack>();
            if (inventory == null || !NativePickupCapacity.ValidItem(incoming))
            {
                return false;
            }

            var width = inventory.GetWidth();
            var height = inventory.GetHeight();
            // The product is computed in long so the 256-cell cap is checked before any int
            // overflow could occur. For example, 8 by 4 gives 32.
            long cellCount = (long)width * height;
            var items = inventory.GetAllItems();
            if (width < 1 || height < 1 || cellCount > 256L || items.Count > cellCount)
            {
                return false;
            }

            // A second item at the same grid position makes Add return false and rejects the whole
            // inventory.
            var seen = new System.Collections.Generic.HashSet<Vector2i>();
            var rows = new RoomStack[items.Count];
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                if (!NativePickupCapacity.ValidItem(item)
                    || item.m_gridPos.x < 0 || item.m_gridPos.x >= width
                    || item.m_gridPos.y < 0 || item.m_gridPos.y >= height
                    || !seen.Add(item.m_gridPos))
                {
                    return false;
                }

                // A full stack or a non-matching item stays Other. Example: a matching stack at 30
                // of 50 becomes Compatible when its metadata fits, and Metadata when only the
                // native match holds. The same stack at 50 of 50 stays Other.
                var kind = RoomStackKind.Other;
                if (item.m_stack < item.m_shared.m_maxStackSize
                    && NativePickupCapacity.NativeStackMatches(item, incoming))
                {
                    kind = NativePickupCapacity.MetadataCompatible(item, incoming)
                        ? RoomStackKind.Compatible
                        : RoomStackKind.Metadata;
                }

                rows[index] = new RoomStack(
                    item.m_stack, item.m_shared.m_maxStackSize, kind);
            }

            // slots is the total cell count, not the free count; the rows describe which cells are
            // occupied.
            slots = (int)cellCount;
            stacks = rows;
            return true;
        }

        /// <summary>
        /// Returns -1 when Describe fails, so the caller can tell an unreadable inventory from zero
        /// room.
        /// </summary>
        internal static long Capacity(Inventory inventory, ItemDrop.ItemData incoming)
        {
            if (!Describe(inventory, incoming, out var slots, out var rows))
            {
                return -1L;
            }

            return InventoryRoomRules.Capacity(
                slots, incoming.m_shared.m_maxStackSize, rows);
        }

        internal static bool Fits(
            Inventory inventory, ItemDrop.ItemData incoming, int amount)
        {
            // The amount must lie between 1 and the incoming stack size.
            return NativePickupCapacity.ValidItem(incoming)
                && amount >= 1 && amount <= incoming.m_stack
                && Describe(inventory, incoming, out var slots, out var rows)
                && InventoryRoomRules.Fits(
                    slots, incoming.m_shared.m_maxStackSize, rows, amount);
        }

        internal static bool Place(Inventory inventory, ItemDrop.ItemData incoming)
        {
            if (inventory == null || incoming == null)
            {
                return false;
            }

            // The whole incoming stack is planned; there is no partial placement.
            var amount = incoming.m_stack;
            if (!Describe(inventory, incoming, out var slots, out var rows))
            {
                return false;
            }

            // A null plan means the amount does not fit, and nothing is moved.
            RoomPlan? plan = InventoryRoomRules.Plan(
                slots, incoming.m_shared.m_maxStackSize, rows, amount);
            if (plan == null)
            {
                return false;
            }

            var expected = inventory.GetAllItems();
            // The unit total before any move, checked at the end for an increase of exactly
            // amount.
            long units = Units(expected);
            // The copy keeps plan.Fill indices aligned with Describe's rows while moves change the
            // live list.
            var rowSnapshot = expected.ToArray();
            // Units are moved out of this clone, not out of the caller's incoming object, and the
            // clone is marked as not equipped.
            var carry = incoming.Clone();
            carry.m_stack = amount;
            carry.m_equipped = false;
            var transit = new Inventory(true);
            transit.GetAllItems().Add(carry);

            for (var index = 0; index < rowSnapshot.Length; index++)
            {
                var assigned = plan.Fill[index];
                if (assigned < 1)
                {
                    continue;
                }

                var row = rowSnapshot[index];
                var start = row.m_stack;
                // The row must grow by exactly the assigned amount: start 30 plus assigned 20 must
                // read 50.
                if (!inventory.MoveItemToThis(
                        transit, carry, assigned, row.m_gridPos.x, row.m_gridPos.y)
                    || row.m_stack != start + assigned)
                {
                    return false;
                }
            }

            foreach (var assigned in plan.NewStacks)
            {
                // The free cell is searched again each time against the live list, which now
                // includes earlier new stacks, so each new stack gets a different cell.
                if (!FreeCell(
                        expected,
                        inventory.GetWidth(),
                        inventory.GetHeight(),
                        TopFirst(carry),
                        out var cell))
                {
                    return false;
                }

                var occupied = expected.Count;
                // Each new stack must add exactly one item to the inventory.
                if (!inventory.MoveItemToThis(
                        transit, carry, assigned, cell.x, cell.y)
                    || expected.Count != occupied + 1)
                {
                    return false;
                }

                // The new item must hold exactly the assigned count and keep metadata compatible
                // with the incoming item.
                var placed = inventory.GetItemAt(cell.x, cell.y);
                if (placed == null || placed.m_stack != assigned
                    || !NativePickupCapacity.MetadataCompatible(placed, incoming))
                {
                    return false;
                }
            }

            // The clone must be empty and the total must rise by exactly amount. For example, 130
            // units before and 70 incoming must give 200.
            return carry.m_stack == 0 && Units(expected) == units + amount;
        }

        private static long Units(System.Collections.Generic.List<ItemDrop.ItemData> items)
        {
            long total = 0L;
            foreach (var item in items)
            {
                total += item.m_stack;
            }

            return total;
        }

        /// <summary>
        /// Weapons and shield, misc, utility, tool and trinket types go to the top rows; everything
        /// else goes from the bottom.
        /// </summary>
        private static bool TopFirst(ItemDrop.ItemData item)
        {
            if (item.IsWeapon())
            {
                return true;
            }

            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Shield
                || type == ItemDrop.ItemData.ItemType.Misc
                || type == ItemDrop.ItemData.ItemType.Utility
                || type == ItemDrop.ItemData.ItemType.Tool
                || type == ItemDrop.ItemData.ItemType.Trinket;
        }

        private static bool FreeCell(
            System.Collections.Generic.List<ItemDrop.ItemData> items,
            int width,
            int height,
            bool topFirst,
            out Vector2i cell)
        {
            cell = new Vector2i(-1, -1);
            var occupied = new System.Collections.Generic.HashSet<Vector2i>();
            foreach (var item in items)
            {
                occupied.Add(item.m_gridPos);
            }

            // Top-first scans row 0 downward; otherwise the bottom row comes first. Within a row
            // the scan always runs left to right, so in an 8 by 4 grid with bottom-first the first
            // cell tried is (0,3).
            for (var row = 0; row < height; row++)
            {
                var y = topFirst ? row : height - 1 - row;
                for (var x = 0; x < width; x++)
                {
                    var candidate = new Vector2i(x, y);
                    if (!occupied.Contains(candidate))
                    {
                        cell = candidate;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
