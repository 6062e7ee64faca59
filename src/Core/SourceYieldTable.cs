/*
 * Looks up fixed yield data for world objects. Rows from SourceYieldData.Rows are indexed once, on
 * first use of SourceYieldTable, under a key made of the prefab name plus the item name. TryGet
 * finds them after stripping the clone suffix from the prefab. For objects with no row, Fallback
 * builds a row with default units and hit points for each class.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct SourceYieldRow
    {
        public readonly string Prefab;
        public readonly string Item;
        public readonly SourceYieldClass Class;
        public readonly double Units;
        public readonly double Hp;
        public readonly int MinTier;
        public readonly NativeToolSkill Skill;

        public SourceYieldRow(string prefab, SourceYieldClass cls, string item, double units, double hp, int minTier, NativeToolSkill skill)
        {
            Prefab = prefab;
            Class = cls;
            Item = item;
            Units = units;
            Hp = hp;
            MinTier = minTier;
            Skill = skill;
        }
    }

    public static class SourceYieldTable
    {
        static Dictionary<string, SourceYieldRow> Build()
        {
            var table = new Dictionary<string, SourceYieldRow>(StringComparer.Ordinal);
            foreach (var row in SourceYieldData.Rows)
            {
                var key = row.Prefab + "\u0001" + row.Item;
                if (!table.ContainsKey(key))
                {
                    // The first row for a (prefab, item) pair wins.
                    table.Add(key, row);
                }
            }
            return table;
        }

        static readonly Dictionary<string, SourceYieldRow> Index = Build();

        public static int Count => Index.Count;

        public static string Normalize(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return "";
            }
            var id = prefab;
            // Everything from the first "(Clone)" onward is dropped and the rest is trimmed, so
            // "Rock (Clone)" looks up as "Rock".
            var clone = id.IndexOf("(Clone)", StringComparison.Ordinal);
            return (clone >= 0 ? id.Substring(0, clone) : id).Trim();
        }

        public static bool TryGet(string prefab, string item, out SourceYieldRow row)
        {
            // Only the prefab is normalised; the item must match the row exactly, case included.
            return Index.TryGetValue(Normalize(prefab) + "\u0001" + item, out row);
        }

        // Unknown object: only the generic hierarchy/name classification knows
        // its skill and tier, so they are passed in rather than guessed.
        public static SourceYieldRow Fallback(string prefab, string item, SourceYieldClass cls, NativeToolSkill skill, int tier)
        {
            switch (cls)
            {
                case SourceYieldClass.Pickable:
                    // A pickable needs no tool, so it gets skill None, tier 0 and no hit points;
                    // the other classes take the caller's skill and tier, with units and hit
                    // points set per class.
                    return new SourceYieldRow(Normalize(prefab), cls, item ?? "", 1, 0, 0, NativeToolSkill.None);
                case SourceYieldClass.StandingTree:
                    return new SourceYieldRow(Normalize(prefab), cls, item ?? "", 20, 220, tier, skill);
                case SourceYieldClass.FelledLog:
                    return new SourceYieldRow(Normalize(prefab), cls, item ?? "", 10, 40, tier, skill);
                case SourceYieldClass.OreVein:
                    return new SourceYieldRow(Normalize(prefab), cls, item ?? "", 3, 30, tier, skill);
                default:
                    return new SourceYieldRow(Normalize(prefab), cls, item ?? "", 4, 40, tier, skill);
            }
        }
    }
}
