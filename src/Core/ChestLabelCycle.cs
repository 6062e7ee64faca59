using System;
using System.Linq;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Which label one press of the label key shows next. Pure, so the rule
    /// can be tested without an Inventory.
    /// </summary>
    public static class ChestLabelCycle
    {
        /// <summary>
        /// Holds None and SortMe, so Step cycles through every label, "no label" included.
        /// </summary>
        public static readonly IReadOnlyList<ChestSortCategory> Order =
            new ChestSortCategory[]
            {
                ChestSortCategory.None,
                ChestSortCategory.Weapon,
                ChestSortCategory.Armor,
                ChestSortCategory.Tool,
                ChestSortCategory.Food,
                ChestSortCategory.Cooking,
                ChestSortCategory.OreMetal,
                ChestSortCategory.WoodStone,
                ChestSortCategory.Hide,
                ChestSortCategory.Seed,
                ChestSortCategory.Potion,
                ChestSortCategory.Other,
                ChestSortCategory.SortMe,
            };

        public static ChestSortCategory Step(ChestSortCategory current, bool backwards)
        {
            int index = -1;
            for (int i = 0; i < Order.Count; i++)
                if (Order[i] == current) { index = i; break; }
            if (index < 0) index = 0;   // an unknown value acts like none
            // Adding Count - 1 steps back without a negative remainder: with 13 labels, None
            // backwards gives index 12, SortMe.
            return Order[(index + (backwards ? Order.Count - 1 : 1)) % Order.Count];
        }

        /// <summary>
        /// From "none": the item category with the most amount in the chest,
        /// ties to the lower value. None if the chest holds nothing sortable.
        /// </summary>
        public static ChestSortCategory FromContents(
            IEnumerable<System.ValueTuple<ChestSortCategory, int>> contents)
        {
            if (contents == null) return ChestSortCategory.None;
            // Sums in long so many large stacks cannot overflow.
            Dictionary<ChestSortCategory, long> count =
                new Dictionary<ChestSortCategory, long>();
            foreach (System.ValueTuple<ChestSortCategory, int> entry in contents)
            {
                // Categories that are not items and non-positive amounts do not count.
                if (!ChestSortCategories.IsItem(entry.Item1) || entry.Item2 <= 0) continue;
                long c;
                count[entry.Item1] = (count.TryGetValue(entry.Item1, out c) ? c : 0L)
                    + entry.Item2;
            }
            if (count.Count > 0)
                return count.OrderByDescending(p => p.Value).ThenBy(p => (byte)p.Key)
                    .First().Key;
            return ChestSortCategory.None;
        }

        /// <summary>
        /// One press, starting at none: the sortable item category with the
        /// most amount. Pressing again keeps Step's rotation through the full Order.
        /// </summary>
        public static ChestSortCategory Press(ChestSortCategory current,
            IEnumerable<System.ValueTuple<ChestSortCategory, int>> contents, bool backwards)
        {
            // Only a press from None looks at the contents; with nothing sortable it falls back to
            // Step, so forward gives Weapon and backwards gives SortMe.
            if (current == ChestSortCategory.None)
            {
                ChestSortCategory fromContents = FromContents(contents);
                if (fromContents != ChestSortCategory.None) return fromContents;
            }
            return Step(current, backwards);
        }
    }
}
