using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One pickable source: what it yields and whether it regrows.</summary>
    public readonly struct GatherPickableRow
    {
        public readonly string Prefab;
        public readonly string Item;
        public readonly int Amount;
        /// <summary>Minutes until the pickable regrows once picked. 0 = never.</summary>
        public readonly float RespawnMinutes;
        public readonly bool UsesSkill;
        public readonly bool HasExtraDrops;

        public GatherPickableRow(string prefab, string item, int amount, float respawnMinutes, bool usesSkill,
            bool hasExtraDrops)
        {
            Prefab = prefab;
            Item = item;
            Amount = amount;
            RespawnMinutes = respawnMinutes;
            UsesSkill = usesSkill;
            HasExtraDrops = hasExtraDrops;
        }

        /// <summary>
        /// Zero or a negative number of minutes means the pickable does not regrow.
        /// </summary>
        public bool Renewable => RespawnMinutes > 0;
    }

    public readonly struct GatherItemRow
    {
        public readonly string Prefab;
        public readonly float Weight;
        public readonly int MaxStack;
        /// <summary>Item type name, e.g. Consumable.</summary>
        public readonly string Type;

        public GatherItemRow(string prefab, float weight, int maxStack, string type)
        {
            Prefab = prefab;
            Weight = weight;
            MaxStack = maxStack;
            Type = type;
        }
    }

    /// <summary>
    /// Lookup tables for Gather/Best, indexed once from <see cref="GatherData"/>. All immutable.
    /// </summary>
    public static class GatherCatalog
    {
        private static Dictionary<string, GatherPickableRow> BuildPickables()
        {
            var index = new Dictionary<string, GatherPickableRow>(StringComparer.Ordinal);
            foreach (var row in GatherData.Pickables)
            {
                // The first row for a prefab wins; later duplicates are ignored rather than
                // throwing.
                if (!index.ContainsKey(row.Prefab)) index.Add(row.Prefab, row);
            }
            return index;
        }

        private static Dictionary<string, GatherItemRow> BuildItems()
        {
            var index = new Dictionary<string, GatherItemRow>(StringComparer.Ordinal);
            foreach (var row in GatherData.Items)
            {
                if (!index.ContainsKey(row.Prefab)) index.Add(row.Prefab, row);
            }
            return index;
        }

        public static int PickableCount => PickableIndex.Count;
        public static int ItemCount => ItemIndex.Count;

        public static bool TryPickable(string prefab, out GatherPickableRow row)
            => PickableIndex.TryGetValue(SourceYieldTable.Normalize(prefab), out row);

        public static bool TryItem(string item, out GatherItemRow row)
            => ItemIndex.TryGetValue(item ?? string.Empty, out row);

        /// <summary>
        /// Per-unit weight; an item the catalog does not know, or one without a valid weight, counts as 1.
        /// </summary>
        public static double WeightOf(string item)
            => TryItem(item, out var row) && row.Weight >= 0 ? row.Weight : 1.0;

        public static int MaxStackOf(string item)
            => TryItem(item, out var row) && row.MaxStack > 0 ? row.MaxStack : 1;

        /// <summary>
        /// Kind is a bounded closed set on purpose: summary and value answer "which bucket", never per-item.
        /// Recognition is a name switch plus forms: "...Ore"/"...Scrap" cover the metal line, "Trophy..." the
        /// trophies, and "Fish" followed by a digit the fish.
        /// </summary>
        public static GatherItemKind KindOf(string item)
        {
            switch (item)
            {
                case "Wood": case "FineWood": case "RoundLog": case "YggdrasilWood":
                case "ElderBark": case "Blackwood": case "Frostwood": case "Resin":
                    return GatherItemKind.Wood;
                case "Grausten": case "Stone": case "BlackMarble": return GatherItemKind.Stone;
                case "Flint": return GatherItemKind.Flint;
                case "Flax": case "Dandelion": case "Barley": case "Thistle": return GatherItemKind.Fiber;
                case "Feathers": case "DeerHide": case "BoarHide": case "WolfPelt": case "LeatherScraps":
                case "TrollHide": case "Chitin": return GatherItemKind.Hide;
                default:
                    // Exact names are matched first, so the suffix and prefix rules below only see
                    // items not listed above.
                    if (string.IsNullOrEmpty(item)) return GatherItemKind.Other;
                    // The ore test comes before the trophy and fish tests, so an item matching
                    // both patterns is counted as ore.
                    if (item.EndsWith("Ore", StringComparison.Ordinal) || item.EndsWith("Scrap", StringComparison.Ordinal))
                        return GatherItemKind.Ore;
                    if (item.StartsWith("Trophy", StringComparison.Ordinal)) return GatherItemKind.Trophy;
                    // "Fish1" matches; "FishingRod" does not, because item[4] is 'i'.
                    if (item.Length > 4 && item.StartsWith("Fish", StringComparison.Ordinal) && char.IsDigit(item[4]))
                        return GatherItemKind.Fish;
                    // Consumables from the item table count as food.
                    if (TryItem(item, out var row) && string.Equals(row.Type, "Consumable", StringComparison.Ordinal))
                        return GatherItemKind.Food;
                    return GatherItemKind.Other;
            }
        }

        /// <summary>
        /// How much one unit of a kind counts against a raw unit of wood.
        /// </summary>
        public static double ValueWeight(GatherItemKind kind)
        {
            // Example: one trophy counts as 6 units of wood. Food, fish and ore count as 1.5, and
            // wood, stone, flint, fibre and other as 1.
            switch (kind)
            {
                case GatherItemKind.Trophy: return 6.0;
                case GatherItemKind.Hide: return 2.0;
                case GatherItemKind.Food: return 1.5;
                case GatherItemKind.Fish: return 1.5;
                case GatherItemKind.Ore: return 1.5;
                default: return 1.0;
            }
        }

        /// <summary>
        /// Built once when the type initialises. Both dictionaries are private and only read
        /// afterwards.
        /// </summary>
        private static readonly Dictionary<string, GatherPickableRow> PickableIndex = BuildPickables();
        private static readonly Dictionary<string, GatherItemRow> ItemIndex = BuildItems();
    }
}
