/*
 * Holds one planned carry of some units of an item id from one chest key to another. The public
 * constructor copies the item's fields from a live ChestSortItem, and Create rebuilds a move from
 * ledger fields, returning null when any of them is out of range. Both paths end in the private
 * constructor.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One planned carry: so many units of one item id from one chest to another.</summary>
    public sealed class ChestSortMove
    {
        public string From { get; }
        public string To { get; }
        public string Prefab { get; }
        public string Name { get; }
        public int Quality { get; }
        public string Variant { get; }
        public int Units { get; }
        public int MaxStack { get; }
        public ChestSortCategory Category { get; }

        /// <summary>
        /// Uses the same format as ChestSortItem.Id, so a move matches its stack; prefab "Wood",
        /// quality 1, variant "" gives "Wood|1|".
        /// </summary>
        public string Id => Prefab + "|" + Quality.ToString(CultureInfo.InvariantCulture) + "|" + Variant;

        /// <summary>
        /// Units come in separately from item.Stack, so a move can carry part of a stack.
        /// </summary>
        public ChestSortMove(string from, string to, ChestSortItem item, int units)
            : this(from, to, item.Prefab, item.Name, item.Quality, item.Variant, units, item.MaxStack, item.Category)
        {
        }

        private ChestSortMove(string from, string to, string prefab, string name, int quality, string variant,
            int units, int maxStack, ChestSortCategory category)
        {
            // A null name or variant is stored as "", so readers never see null there.
            From = from; To = to; Prefab = prefab; Name = name ?? ""; Quality = quality; Variant = variant ?? "";
            Units = units; MaxStack = maxStack; Category = category;
        }

        /// <summary>
        /// A move read back from the ledger; null when a key, the prefab, the numbers or the category
        /// cannot be right.
        /// </summary>
        public static ChestSortMove Create(string from, string to, string prefab, int quality, string variant,
            int units, int maxStack, ChestSortCategory category)
        {
            // The variant may be empty, unlike the keys, but it must not hold the ledger
            // separators '|' or ';'.
            if (!ChestSortBudget.Key(from) || !ChestSortBudget.Key(to) || !ChestSortBudget.Key(prefab)
                || variant == null || variant.IndexOf('|') >= 0 || variant.IndexOf(';') >= 0
                || quality < 0 || units < 1 || maxStack < 1 || !Enum.IsDefined(typeof(ChestSortCategory), category))
                return null;
            // The ledger keeps no display name, so a move read back has an empty Name.
            return new ChestSortMove(from, to, prefab, "", quality, variant, units, maxStack, category);
        }
    }
}
