/*
 * Maps a spoken or typed item name to at most 16 item prefab names, and maps a prefab name back to
 * its localized display name. Resolve normalizes the input and seeds results from a fixed table of
 * Russian and English word families. It then scans every item prefab in ObjectDB, comparing each
 * localized name with the input. Exact matches are always added, while prefix matches are used
 * only when nothing else matched. Both methods swallow exceptions and fall back to whatever they
 * already have when the game database or localization is not loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class BaseLogisticsNames
    {
        /// <summary>
        /// Keys must already be in the form Normalize produces (trimmed, lower-case, 'е' for 'ё'),
        /// because lookup is ordinal and exact. Several inflected forms of one word point to the
        /// same prefab list.
        /// </summary>
        private static readonly Dictionary<string, string[]> Families =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["дерево"] = new[] { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood" },
                ["дерева"] = new[] { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood" },
                ["древесина"] = new[] { "Wood", "FineWood", "RoundLog" },
                ["древесину"] = new[] { "Wood", "FineWood", "RoundLog" },
                ["wood"] = new[] { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood" },
                ["камень"] = new[] { "Stone" }, ["камни"] = new[] { "Stone" },
                ["камня"] = new[] { "Stone" }, ["stone"] = new[] { "Stone" },
                ["руда"] = new[] { "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOre", "FlametalOreNew" },
                ["руду"] = new[] { "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOre", "FlametalOreNew" },
                ["ore"] = new[] { "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOre", "FlametalOreNew" },
                ["медь"] = new[] { "Copper", "CopperOre" }, ["меди"] = new[] { "Copper", "CopperOre" },
                ["copper"] = new[] { "Copper", "CopperOre" },
                ["железо"] = new[] { "Iron", "IronScrap" }, ["железа"] = new[] { "Iron", "IronScrap" },
                ["iron"] = new[] { "Iron", "IronScrap" },
                ["олово"] = new[] { "Tin", "TinOre" }, ["олова"] = new[] { "Tin", "TinOre" }, ["tin"] = new[] { "Tin", "TinOre" },
                ["бронза"] = new[] { "Bronze" }, ["бронзу"] = new[] { "Bronze" }, ["bronze"] = new[] { "Bronze" },
                ["кремень"] = new[] { "Flint" }, ["кремня"] = new[] { "Flint" }, ["flint"] = new[] { "Flint" },
                ["смола"] = new[] { "Resin" }, ["смолу"] = new[] { "Resin" }, ["resin"] = new[] { "Resin" },
                ["уголь"] = new[] { "Coal" }, ["угля"] = new[] { "Coal" }, ["coal"] = new[] { "Coal" },
                ["кожа"] = new[] { "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt" },
                ["кожу"] = new[] { "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt" },
                ["leather"] = new[] { "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt" },
                ["стрелы"] = new[] { "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron", "ArrowFire", "ArrowPoison", "ArrowSilver", "ArrowObsidian", "ArrowNeedle", "ArrowFrost", "ArrowCarapace" },
                ["стрелу"] = new[] { "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron" },
                ["arrows"] = new[] { "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron", "ArrowFire", "ArrowPoison", "ArrowSilver", "ArrowObsidian", "ArrowNeedle", "ArrowFrost", "ArrowCarapace" },
                ["arrow"] = new[] { "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron" },
                ["топоры"] = new[] { "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal" },
                ["топор"] = new[] { "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal" },
                ["axe"] = new[] { "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal" },
                ["кирки"] = new[] { "PickaxeAntler", "PickaxeBronze", "PickaxeIron", "PickaxeBlackMetal" },
                ["кирку"] = new[] { "PickaxeAntler", "PickaxeBronze", "PickaxeIron", "PickaxeBlackMetal" },
                ["pickaxe"] = new[] { "PickaxeAntler", "PickaxeBronze", "PickaxeIron", "PickaxeBlackMetal" },
                ["еда"] = new[] { "CookedMeat", "CookedDeerMeat", "CookedBoneMass", "QueensJam", "Bread", "FishCooked", "Honey", "Raspberry", "Blueberries", "MeatPlatter", "BoarJerky", "CookedWolfMeat", "CookedLoxMeat", "CookedHareMeat" },
                ["еду"] = new[] { "CookedMeat", "CookedDeerMeat", "CookedBoneMass", "QueensJam", "Bread", "FishCooked", "Honey", "Raspberry", "Blueberries", "MeatPlatter", "BoarJerky", "CookedWolfMeat", "CookedLoxMeat", "CookedHareMeat" },
                ["food"] = new[] { "CookedMeat", "CookedDeerMeat", "CookedBoneMass", "QueensJam", "Bread", "FishCooked", "Honey", "Raspberry", "Blueberries", "MeatPlatter", "BoarJerky", "CookedWolfMeat", "CookedLoxMeat", "CookedHareMeat" }
            };

        /// <summary>
        /// The out parameter receives the normalized input, not a localized item name, so callers
        /// can echo back what was searched for even when the result is empty.
        /// </summary>
        internal static IReadOnlyList<string> Resolve(string spoken, out string display)
        {
            string needle = Normalize(spoken);
            display = needle;
            // Null, blank and one- or two-character inputs return an empty list before any lookup.
            // For example, " ИР " normalizes to "ир" (length 2) and stops here.
            if (needle.Length < 3)
            {
                return Array.Empty<string>();
            }

            // The ordinal SortedSet removes duplicates between the table and the ObjectDB scan. It
            // also fixes the output order as ordinal string order rather than table order, which
            // decides which names survive the 16-item cut at the end.
            SortedSet<string> values = new(StringComparer.Ordinal);
            if (Families.TryGetValue(needle, out string[] known))
            {
                foreach (string prefab in known)
                {
                    values.Add(prefab);
                }
            }

            try
            {
                ObjectDB objects = ObjectDB.instance;
                // When either singleton is missing, only the table results from above are
                // returned.
                if (objects != null && Localization.instance != null)
                {
                    List<string> exact = new();
                    List<string> prefix = new();
                    foreach (GameObject prefab in objects.m_items)
                    {
                        if (prefab == null)
                        {
                            continue;
                        }

                        ItemDrop drop = prefab.GetComponent<ItemDrop>();
                        if (drop == null)
                        {
                            continue;
                        }

                        // The localized name goes through the same Normalize as the input, so the
                        // comparison ignores case, surrounding spaces and the ё/е difference.
                        string localized = Normalize(Localization.instance.Localize(drop.m_itemData.m_shared.m_name));
                        // The second test matches the internal prefab name against the raw trimmed
                        // input, ignoring case. For example, "ironscrap" selects the prefab
                        // IronScrap even though it is not a key in the table.
                        if (localized == needle || string.Equals(prefab.name, spoken?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            exact.Add(prefab.name);
                        }
                        else if (needle.Length >= 4 && localized.StartsWith(needle, StringComparison.Ordinal))
                        {
                            // Prefix matching needs at least four characters. A three-character
                            // needle can still match exactly, but it never matches by prefix,
                            // which keeps very short words from pulling in many items.
                            prefix.Add(prefab.name);
                        }
                    }

                    foreach (string prefab in exact)
                    {
                        values.Add(prefab);
                    }

                    // Prefix hits are a fallback only. If the family table or any exact match
                    // produced a result, prefix candidates are discarded entirely.
                    if (values.Count == 0)
                    {
                        foreach (string prefab in prefix)
                        {
                            values.Add(prefab);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // The set is capped at its first 16 names in ordinal order. For example, a 14-name
            // family plus three exact matches yields 17 entries, and the last one in sort order is
            // dropped.
            return values.Take(16).ToArray();
        }

        private static string Normalize(string text)
        {
            // Null becomes an empty string, so callers never need their own null check before
            // comparing.
            return (text ?? "").Trim().ToLowerInvariant().Replace('ё', 'е');
        }

        /// <summary>
        /// Returns the localized item name when ObjectDB, the prefab, its ItemDrop and Localization
        /// are all available. Otherwise, including when any of these throws, it returns the prefab
        /// name unchanged.
        /// </summary>
        internal static string DisplayName(string prefab)
        {
            try
            {
                ItemDrop drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
                if (drop != null && Localization.instance != null)
                {
                    return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                }
            }
            catch (Exception)
            {
            }

            return prefab;
        }
    }
}
