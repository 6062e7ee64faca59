/*
 * Defines which item prefabs each gather-limit key covers, and holds the limit in units for each
 * key, parsed from a config string. GatherLimitItems maps a prefab to the Wood, Stone or Ore
 * tally, or treats any other key as the single prefab it names, and checks how keys are spelled.
 * GatherLimitTable never changes after construction: Parse, Default, Empty and With hand back
 * tables built on their own ordinal sorted dictionaries. Lookups resolve a prefab first by its own
 * entry, then by its category. ToConfigString writes a table back in the same comma-separated
 * key:value form that Parse reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// Which prefabs a category key counts. Wood, stone and ore are tallies of
    /// a whole family of prefabs; any other key is the prefab itself.
    public static class GatherLimitItems
    {
        /// <summary>
        /// These three strings are the category keys; CountsFor, Canonical and ToConfigString
        /// compare against them to tell category keys from per-item keys.
        /// </summary>
        public const string WoodKey = "Wood";
        public const string StoneKey = "Stone";
        public const string OreKey = "Ore";

        /// <summary>
        /// The comparison is ordinal, so prefab names match case-sensitively; "Wood" is itself a
        /// member, which makes CategoryOf("Wood") return Wood.
        /// </summary>
        private static readonly HashSet<string> WoodItems = new HashSet<string>(StringComparer.Ordinal)
        {
            "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Frostwood",
        };

        /// <summary>
        /// The key "Ore" is not a member of this set, so CategoryOf("Ore") is None, and an "Ore"
        /// key counts the literal "Ore" prefab only through the key == prefab clause of CountsFor.
        /// </summary>
        private static readonly HashSet<string> OreItems = new HashSet<string>(StringComparer.Ordinal)
        {
            "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOre",
            "FlametalOreNew", "IronOre",
        };

        public static GatherLimitCategory CategoryOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return GatherLimitCategory.None;
            if (WoodItems.Contains(prefab)) return GatherLimitCategory.Wood;
            // Stone has no family set: only the exact prefab "Stone" falls in the Stone category.
            if (prefab == StoneKey) return GatherLimitCategory.Stone;
            if (OreItems.Contains(prefab)) return GatherLimitCategory.Ore;
            return GatherLimitCategory.None;
        }

        public static string KeyOf(GatherLimitCategory category)
        {
            switch (category)
            {
                case GatherLimitCategory.Wood: return WoodKey;
                case GatherLimitCategory.Stone: return StoneKey;
                case GatherLimitCategory.Ore: return OreKey;
            }
            // None maps to the empty string, which LimitOf and KeyFor read as "no category".
            return "";
        }

        /// A prefab counts toward a key when the tallies agree, or when the key
        /// is the prefab itself. A per-item limit is about that item and nothing
        /// else in its category.
        public static bool CountsFor(string key, string prefab)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(prefab)) return false;
            // Example: CountsFor("Wood", "FineWood") is true through the category, while
            // CountsFor("FineWood", "Wood") is false because a per-item key only matches its own
            // prefab.
            if (key == WoodKey || key == StoneKey || key == OreKey)
                return KeyOf(CategoryOf(prefab)) == key || key == prefab;
            return key == prefab;
        }

        public static bool ValidKey(string key)
        {
            // Accepts 1 to 64 characters: an ASCII letter first, then only ASCII letters, digits
            // and underscores. "Iron_Scrap2" passes; "2Wood", "Fine Wood" and "Wood:" fail.
            if (string.IsNullOrEmpty(key) || key.Length > 64) return false;
            if (!char.IsLetter(key[0]) || key[0] > 127) return false;
            foreach (char c in key)
                if (c >= 128 || (!char.IsLetterOrDigit(c) && c != '_')) return false;
            return true;
        }

        public static IReadOnlyList<string> PrefabsOf(string key)
        {
            // Family keys expand to their sets in ordinal order, so callers get a stable list.
            // Stone and per-item keys expand to themselves, and null or empty expands to nothing.
            if (key == WoodKey) return WoodItems.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            if (key == OreKey) return OreItems.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            return string.IsNullOrEmpty(key) ? (IReadOnlyList<string>)new string[0] : new[] { key };
        }

        /// The item named for a key: wood and stone name themselves, any other
        /// key is returned as it is.
        public static string DefaultItemOf(string key)
        {
            if (key == WoodKey) return WoodKey;
            if (key == StoneKey) return StoneKey;
            return key;
        }
    }

    public sealed class GatherLimitTable
    {
        public const int DefaultCategoryLimit = 500;
        public const int MaximumLimit = 100000;
        public const int MaximumEntries = 64;
        public const int MaximumTextLength = 1024;

        /// <summary>
        /// Keys are canonical category names or valid per-item keys, sorted ordinally; the
        /// dictionary is not modified after construction.
        /// </summary>
        private readonly SortedDictionary<string, int> entries;

        private GatherLimitTable(SortedDictionary<string, int> entries)
        {
            this.entries = entries;
        }

        public int Count => entries.Count;

        /// <summary>
        /// Builds a new copy on each call, so callers cannot alter the table through it.
        /// </summary>
        public IReadOnlyDictionary<string, int> Entries =>
            new Dictionary<string, int>(entries, StringComparer.Ordinal);

        /// Empty config means the documented default table.
        public static GatherLimitTable Default() =>
            new GatherLimitTable(new SortedDictionary<string, int>(StringComparer.Ordinal)
            {
                ["Wood"] = DefaultCategoryLimit,
                ["Stone"] = DefaultCategoryLimit,
                ["Ore"] = DefaultCategoryLimit,
            });

        /// <summary>
        /// With no entries every LimitOf is 0, which GatherLimitRules.Decide treats as unlimited.
        /// </summary>
        public static GatherLimitTable Empty() =>
            new GatherLimitTable(new SortedDictionary<string, int>(StringComparer.Ordinal));

        /// <summary>
        /// Entries are split on commas or semicolons, and each must hold exactly one colon with a
        /// non-empty key before it. Values take digits only (no sign or separators) in the range 0
        /// to 100000. A repeated key keeps its last value. Example: "wood:200;CopperOre:50" gives
        /// Wood 200 and CopperOre 50, with no Stone or Ore entries, because defaults are not merged
        /// in.
        /// </summary>
        public static GatherLimitTable Parse(string text, out IReadOnlyList<string> problems)
        {
            List<string> issues = new List<string>();
            problems = issues;
            // Blank input yields the default table, with no problems reported.
            if (string.IsNullOrWhiteSpace(text)) return Default();
            if (text.Length > MaximumTextLength)
            {
                issues.Add("text too long");
                return Default();
            }
            SortedDictionary<string, int> parsed = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (string raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                int colon = entry.IndexOf(':');
                if (colon <= 0 || colon != entry.LastIndexOf(':')) { issues.Add("bad entry: " + Clip(entry)); continue; }
                string key = Canonical(entry.Substring(0, colon).Trim());
                string value = entry.Substring(colon + 1).Trim();
                if (!GatherLimitItems.ValidKey(key)) { issues.Add("bad key: " + Clip(key)); continue; }
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int limit)
                    || limit < 0 || limit > MaximumLimit)
                { issues.Add("bad value: " + Clip(entry)); continue; }
                // Overwriting an existing key is still allowed once 64 keys are held; only a 65th
                // distinct key ends the loop, which discards the rest of the text.
                if (!parsed.ContainsKey(key) && parsed.Count >= MaximumEntries) { issues.Add("too many entries"); break; }
                parsed[key] = limit;
            }
            // If every entry was rejected, as with "wood:abc", the default table is returned, and
            // the rejections stay listed in problems.
            return parsed.Count > 0 ? new GatherLimitTable(parsed) : Default();
        }

        /// <summary>
        /// Only the three category names are case-insensitive: "wood" becomes "Wood", while
        /// "copperore" stays as written and will not match "CopperOre".
        /// </summary>
        public static string Canonical(string key)
        {
            if (string.Equals(key, GatherLimitItems.WoodKey, StringComparison.OrdinalIgnoreCase)) return GatherLimitItems.WoodKey;
            if (string.Equals(key, GatherLimitItems.StoneKey, StringComparison.OrdinalIgnoreCase)) return GatherLimitItems.StoneKey;
            if (string.Equals(key, GatherLimitItems.OreKey, StringComparison.OrdinalIgnoreCase)) return GatherLimitItems.OreKey;
            return key;
        }

        public GatherLimitTable With(string key, int limit)
        {
            key = Canonical(key ?? "");
            // An invalid key or limit, or a new key once 64 are held, returns this same table with
            // no report.
            if (!GatherLimitItems.ValidKey(key) || limit < 0 || limit > MaximumLimit) return this;
            if (!entries.ContainsKey(key) && entries.Count >= MaximumEntries) return this;
            SortedDictionary<string, int> next = new SortedDictionary<string, int>(entries, StringComparer.Ordinal) { [key] = limit };
            return new GatherLimitTable(next);
        }

        public bool Has(string key) => entries.ContainsKey(Canonical(key ?? ""));

        /// The limit that applies to an exact prefab: its own entry if there is
        /// one, then its category's.
        public int LimitOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return 0;
            // The prefab is looked up exactly, without Canonical. Example: with Wood:200 and
            // FineWood:10, FineWood gets 10 and RoundLog gets 200 from its category; a prefab with
            // no matching entry gets 0.
            if (entries.TryGetValue(prefab, out int own)) return own;
            string category = GatherLimitItems.KeyOf(GatherLimitItems.CategoryOf(prefab));
            return category.Length > 0 && entries.TryGetValue(category, out int cap) ? cap : 0;
        }

        public string KeyFor(string prefab)
        {
            // Checks keys in the same order as LimitOf and returns the key that supplied the
            // limit, or "" when no entry applies.
            if (string.IsNullOrEmpty(prefab)) return "";
            if (entries.ContainsKey(prefab)) return prefab;
            string category = GatherLimitItems.KeyOf(GatherLimitItems.CategoryOf(prefab));
            return category.Length > 0 && entries.ContainsKey(category) ? category : "";
        }

        public string ToConfigString()
        {
            List<string> parts = new List<string>();
            // Category keys come first, in fixed Wood, Stone, Ore order, then per-item keys in
            // ordinal order. An empty table writes "", which Parse reads back as the default
            // table.
            foreach (string key in new[] { "Wood", "Stone", "Ore" })
                if (entries.TryGetValue(key, out int v)) parts.Add(key + ":" + v.ToString(CultureInfo.InvariantCulture));
            foreach (KeyValuePair<string, int> entry in entries)
                if (entry.Key != GatherLimitItems.WoodKey && entry.Key != GatherLimitItems.StoneKey && entry.Key != GatherLimitItems.OreKey)
                    parts.Add(entry.Key + ":" + entry.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(",", parts);
        }

        private static string Clip(string text)
        {
            // Cuts echoed input to 32 characters to bound the length of problem messages.
            return text.Length > 32 ? text.Substring(0, 32) : text;
        }
    }

}
