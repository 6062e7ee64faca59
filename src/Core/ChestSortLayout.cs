using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Arranges an unlocked chest into neat stacks in one deterministic
    /// reading order -- category, name, quality, prefab, variant, then
    /// larger stacks first.
    ///
    /// The sorted stacks are placed row by row, starting at the top-left
    /// cell, so a half-empty chest keeps its free slots at the end.
    ///
    /// Capacity is preserved exactly: stackable lines sharing an id with a
    /// total quantity n and a maximum stack <c>m</c> are rewritten as every
    /// stack at <c>m</c> except one smaller remainder, never more slots than
    /// the original lines used and never a different total. Lines that are
    /// <c>Immovable</c> or already over their own maximum are never resized.
    ///
    /// Width and height must each lie between 1 and 16. The placement uses
    /// the container width it was computed against, so it can never
    /// overflow it.
    /// </summary>
    public static class ChestSortLayout
    {
        public static ChestSortArrangement Arrange(
            IReadOnlyList<ChestSortItem> items, int width, int height)
        {
            var placements = new List<ChestSortPlacement>();
            var removed = new List<int>();
            if (items == null || width < 1 || height < 1 || width > 16 || height > 16
                || items.Count > width * height
                || items.Any(i => i == null || !i.Valid))
            {
                return new ChestSortArrangement(placements, removed, false);
            }

            // Lines with the same id are merged into full stacks. Immovable
            // lines and lines above their own maximum each form a group of
            // their own and keep their stack as it is.
            var entries = new List<Entry>();
            // The "!" plus index key puts each immovable or over-maximum line in a group of its
            // own, compared ordinally.
            foreach (var g in items.Select((item, index) => (item, index))
                .GroupBy(
                    p => p.item.Immovable || p.item.Stack > p.item.MaxStack
                        ? "!" + p.index.ToString(CultureInfo.InvariantCulture)
                        : p.item.Id,
                    StringComparer.Ordinal))
            {
                // Largest stack first, ties by original index, so the lines that stay are those
                // already holding the most and the order is reproducible.
                var group = g.OrderByDescending(p => p.item.Stack)
                    .ThenBy(p => p.index).ToList();
                // A group of such a line has only that member, so it is kept unchanged.
                if (group[0].item.Immovable || group[0].item.Stack > group[0].item.MaxStack)
                {
                    entries.Add(new Entry { Item = group[0].item, Keeper = group[0].index, Stack = group[0].item.Stack });
                    continue;
                }

                // Summed as long so many large stacks cannot overflow int before the split.
                long total = group.Sum(p => (long)p.item.Stack);
                int maxStack = group[0].item.MaxStack;
                int slots = ChestSortBudget.Slots((int)total, maxStack);
                for (int i = 0; i < slots; i++)
                {
                    // Every slot but the last is full; if Slots gives 3 for a total of 120 and
                    // maximum 50, the last gets 120 - 2*50 = 20.
                    entries.Add(new Entry {
                        Item = group[0].item,
                        Keeper = group[i].index,
                        Stack = i < slots - 1 ? maxStack : (int)(total - (long)(slots - 1) * maxStack) });
                }
                // Lines beyond the kept slots give their whole quantity to the keepers and are
                // reported as removed.
                for (int i = slots; i < group.Count; i++)
                {
                    removed.Add(group[i].index);
                }
            }

            // The final Keeper tiebreak makes the order total, since List.Sort is not stable.
            entries.Sort(Compare);

            // Row-major fill: with width 8, entry 10 goes to column 2, row 1.
            for (int i = 0; i < entries.Count; i++)
            {
                placements.Add(new ChestSortPlacement(
                    entries[i].Keeper, entries[i].Stack, i % width, i / width));
            }

            removed.Sort();
            return new ChestSortArrangement(placements, removed, entries.Count <= width * height);
        }

        private sealed class Entry
        {
            internal ChestSortItem Item;
            internal int Keeper;
            internal int Stack;
        }

        private static int Compare(Entry a, Entry b)
        {
            int byCategory = ((byte)a.Item.Category).CompareTo((byte)b.Item.Category);
            if (byCategory != 0)
            {
                return byCategory;
            }

            // An empty display name falls back to the prefab so unnamed items still sort among
            // named ones.
            string nameA = a.Item.Name.Length > 0 ? a.Item.Name : a.Item.Prefab;
            string nameB = b.Item.Name.Length > 0 ? b.Item.Name : b.Item.Prefab;
            int byName = string.Compare(nameA, nameB, StringComparison.OrdinalIgnoreCase);
            if (byName != 0)
            {
                return byName;
            }

            int byQuality = a.Item.Quality.CompareTo(b.Item.Quality);
            if (byQuality != 0)
            {
                return byQuality;
            }

            int byPrefab = string.CompareOrdinal(a.Item.Prefab, b.Item.Prefab);
            if (byPrefab != 0)
            {
                return byPrefab;
            }

            int byVariant = string.CompareOrdinal(a.Item.Variant, b.Item.Variant);
            if (byVariant != 0)
            {
                return byVariant;
            }

            int byStack = b.Stack.CompareTo(a.Stack);
            if (byStack != 0)
            {
                return byStack;
            }

            // False sorts before true, so movable lines come first.
            int byState = a.Item.Immovable.CompareTo(b.Item.Immovable);
            return byState != 0 ? byState : a.Keeper.CompareTo(b.Keeper);
        }

        /// <summary>
        /// True when the chest already reads as the arrangement, so an
        /// adapter can skip the work of writing it.
        /// </summary>
        public static bool IsTidy(
            IReadOnlyList<ChestSortItem> items, int width, int height)
        {
            var arrangement = Arrange(items, width, height);
            // Any removed line means merging would still change the chest.
            if (!arrangement.Fits || arrangement.Removed.Count > 0)
            {
                return false;
            }

            foreach (var placement in arrangement.Placements)
            {
                var item = items[placement.Keeper];
                if (item.Stack != placement.Stack || item.X != placement.X || item.Y != placement.Y)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
