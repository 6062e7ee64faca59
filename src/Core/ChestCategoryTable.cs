using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The parsed chest-sorting category file: which game item sorts into
    /// which category, written by hand. Pure: no file, no UI.
    ///
    /// The file is human-edited, so its failure modes are handled loudly
    /// rather than silently: it is rejected as a WHOLE and Problem says
    /// which line was wrong and why.
    /// </summary>
    public sealed class ChestCategoryTable
    {
        /// <summary>
        /// A category file is a handful of short lines; anything bigger is not
        /// a category file someone edited by hand.
        /// </summary>
        public const int MaximumTextCharacters = 600000;

        /// <summary>
        /// Well above what a human lists (the whole built-in table is a few
        /// hundred), below what would hurt a level load to scan.
        /// </summary>
        public const int MaximumEntries = 20000;

        /// <summary>An item token longer than this is a typo.</summary>
        public const int MaximumTokenCharacters = 64;

        /// <summary>
        /// Why a token can never name an item; empty when it is a usable name
        /// (letters, digits, '_', '-', '.' and the wildcard star).
        /// </summary>
        public static string TokenProblem(string token)
        {
            // A null token throws here; Parse passes split pieces and Render checks for null
            // first.
            if (token.Length == 0 || token.Length > MaximumTokenCharacters)
                return "is not a name of 1.." + MaximumTokenCharacters.ToString(
                    CultureInfo.InvariantCulture) + " characters";
            bool literal = false;
            foreach (char c in token)
            {
                // Only ASCII letters pass, so a name in another alphabet is rejected even though
                // section headers accept one.
                bool letter = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' ||
                    c >= '0' && c <= '9' || c == '_' || c == '-' || c == '.';
                // Stars are not name characters, so "*" or "**" alone is rejected.
                if (c != '*')
                {
                    if (!letter) return "has a character that no item name has";
                    literal = true;
                }
            }
            return literal ? "" : "would match every item";
        }

        public int ExactCount => exact.Count;
        public int WildcardCount => wild.Count;
        public bool IsEmpty => exact.Count == 0 && wild.Count == 0;

        /// <summary>
        /// Case-insensitive keys; a name listed twice keeps the category of its later line.
        /// </summary>
        private readonly Dictionary<string, ChestSortCategory> exact =
            new Dictionary<string, ChestSortCategory>(StringComparer.OrdinalIgnoreCase);

        private sealed class Wild
        {
            internal string Pattern = "", Literal = "";
            internal ChestSortCategory Category;
            internal int Order;
            internal int Fixed;     // the fewer stars, the more specific
        }
        private readonly List<Wild> wild = new List<Wild>();

        /// <summary>False when the file existed but could not be read as a whole.</summary>
        public bool Valid { get; private set; } = true;
        /// <summary>Why the file was rejected; empty while Valid.</summary>
        public string Problem { get; private set; } = "";

        /// <summary>The categorisation before any file: none, identical to no override.</summary>
        public static ChestCategoryTable BuiltIn { get { return new ChestCategoryTable(); } }

        /// <summary>
        /// Which category this text sorts into, can be None. Exact name first;
        /// among wildcards the one with the most fixed letters wins, and a tie
        /// in specificity goes to the later line.
        /// </summary>
        public ChestSortCategory Lookup(string prefab)
        {
            // A name over 64 characters always gets None, even where a wildcard would match it.
            if (string.IsNullOrEmpty(prefab) || prefab.Length > MaximumTokenCharacters
                || exact.Count == 0 && wild.Count == 0) return ChestSortCategory.None;
            ChestSortCategory hit;
            // An exact name beats every wildcard, however specific.
            if (exact.TryGetValue(prefab, out hit)) return hit;
            Wild best = null;
            foreach (Wild w in wild)
            {
                if (!Matches(w.Pattern, prefab)) continue;
                // E.g. "Troll*Hide" (9 fixed) beats "*Hide" (4); equal counts go to the higher
                // Order, the later entry.
                if (best == null || w.Fixed > best.Fixed
                    || w.Fixed == best.Fixed && w.Order > best.Order) best = w;
            }
            return best != null ? best.Category : ChestSortCategory.None;
        }

        /// <summary>The star is "any letters"; everything else must appear in order.</summary>
        public static bool Matches(string pattern, string text)
        {
            // Without a star, a plain case-insensitive comparison.
            if (pattern.IndexOf('*') < 0)
                return string.Equals(pattern, text, StringComparison.OrdinalIgnoreCase);
            // "Sword*" splits to "Sword" and "", "Troll*Hide" to "Troll" and "Hide"; with a star
            // there are always at least two parts, so the loop returns at the last one.
            string[] parts = pattern.Split('*');
            int from = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (i == 0) { if (!text.StartsWith(part, StringComparison.OrdinalIgnoreCase)) return false; from = part.Length; continue; }
                // The suffix must start at or after what the earlier parts used: "ab*ba" does not
                // match "aba", though "aba" ends with "ba".
                if (i == parts.Length - 1)
                    return text.Length - from >= part.Length
                        && text.EndsWith(part, StringComparison.OrdinalIgnoreCase);
                // Empty middle parts come from adjacent stars and require nothing more.
                if (part.Length == 0) continue;
                // Taking the earliest occurrence leaves the most text for the parts after it.
                int at = text.IndexOf(part, from, StringComparison.OrdinalIgnoreCase);
                if (at < 0) return false;
                from = at + part.Length;
            }
            return true;
        }

        // --- reading -------------------------------------------------------

        /// <summary>
        /// Reads the file. Any mistake rejects it as a whole; Problem then
        /// names the line and the reason.
        /// </summary>
        public static ChestCategoryTable Parse(string text)
        {
            ChestCategoryTable table = new ChestCategoryTable();
            // Null or blank text gives an empty valid table, the same as having no file.
            if (string.IsNullOrWhiteSpace(text)) return table;
            if (text.Length > MaximumTextCharacters)
                return table.Reject("the file is longer than " +
                    MaximumTextCharacters.ToString(CultureInfo.InvariantCulture) + " characters");
            ChestSortCategory section = ChestSortCategory.None;
            bool inSection = false;
            int entries = 0, lineNumber = 0;
            // Every '\n' piece counts, blank and comment lines included, so the line numbers in
            // Problem match an editor; a trailing '\r' goes with Trim.
            foreach (string raw in text.Replace("\uFEFF", "").Split('\n'))
            {
                lineNumber++;
                // Comments are removed before Trim, so a header followed by a comment still ends
                // in ']'.
                string line = StripComment(raw).Trim();
                if (line.Length == 0) continue;
                string at = "line " + lineNumber.ToString(CultureInfo.InvariantCulture) + ": ";
                if (line[0] == '[')
                {
                    int close = line.IndexOf(']');
                    // The header must close at the last character: "[Weapon] Sword" is rejected.
                    if (close < 0 || close != line.Length - 1)
                        return table.Reject(at + "a section header must look like [Weapon]");
                    string name = line.Substring(1, close - 1);
                    // Checked before the alias lookup so a SortMe header gets its own message
                    // instead of "unknown category".
                    if (IsSortMeName(name))
                        return table.Reject(at + "SortMe is a chest label, not an item category");
                    section = SectionCategory(name);
                    if (section == ChestSortCategory.None)
                        return table.Reject(at + "unknown category [" + Clip(name) + "]");
                    inSection = true;
                    continue;
                }
                if (!inSection)
                    return table.Reject(at + "an item name stands before any [Category] header");
                // Comma, semicolon, space and tab all separate names; runs of them give no empty
                // tokens.
                foreach (string token in line.Split(new[] { ',', ';', ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    string problem = TokenProblem(token);
                    if (problem.Length > 0)
                        return table.Reject(at + "'" + Clip(token) + "' " + problem);
                    // Every token counts, repeats included; going over the limit rejects the whole
                    // file.
                    if (++entries > MaximumEntries)
                        return table.Reject("more than " +
                            MaximumEntries.ToString(CultureInfo.InvariantCulture) + " item names");
                    // Order is the running token number, which lets a later line win a tie in
                    // specificity.
                    if (token.IndexOf('*') < 0) table.exact[token] = section;
                    else table.wild.Add(new Wild
                    {
                        Pattern = token,
                        Category = section,
                        Order = entries,
                        Fixed = token.Count(c => c != '*')
                    });
                }
            }
            return table;
        }

        /// <summary>
        /// Rejection empties the table so it sorts nothing, and returns the same instance so
        /// callers can return in one line.
        /// </summary>
        private ChestCategoryTable Reject(string problem)
        {
            exact.Clear();
            wild.Clear();
            Valid = false;
            Problem = problem;
            return this;
        }

        /// <summary>
        /// 24 characters keep a quoted bad name from bloating Problem.
        /// </summary>
        private static string Clip(string text) =>
            text.Length > 24 ? text.Substring(0, 24) + "..." : text;

        /// <summary>'#' or '//' starts a comment, whichever comes first.</summary>
        private static string StripComment(string line)
        {
            // Item tokens cannot hold '#' or '/', so cutting at them never loses a usable name.
            int hash = line.IndexOf('#');
            int slashes = line.IndexOf("//", StringComparison.Ordinal);
            int cut = hash < 0 ? slashes : slashes < 0 ? hash : Math.Min(hash, slashes);
            return cut >= 0 ? line.Substring(0, cut) : line;
        }

        // --- names ---------------------------------------------------------

        private static readonly Dictionary<string, ChestSortCategory> Aliases = BuildAliases();

        /// <summary>
        /// The name as the player may write it: letters and digits only,
        /// lower-cased, with 'ё' read as 'е'. Case and punctuation never matter.
        /// </summary>
        private static string Plain(string name)
        {
            StringBuilder sb = new StringBuilder();
            // E.g. "Wood & Stone" becomes "woodstone", the plain form of the WoodStone enum name.
            string low = name.ToLowerInvariant().Replace('ё', 'е');
            foreach (char c in low)
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        private static bool IsSortMeName(string name)
        {
            string plain = Plain(name);
            // Both localised SortMe names count as well as the fixed spellings.
            return plain == "sortme" || plain == "sorting" || plain == "razbor"
                || plain == Plain(ChestSortTexts.CategoryName(ChestSortCategory.SortMe, true))
                || plain == Plain(ChestSortTexts.CategoryName(ChestSortCategory.SortMe, false));
        }

        private static Dictionary<string, ChestSortCategory> BuildAliases()
        {
            // Keys are already plain, so an ordinal comparer is enough.
            Dictionary<string, ChestSortCategory> map =
                new Dictionary<string, ChestSortCategory>(StringComparer.Ordinal);
            void bet(ChestSortCategory category, string[] names)
            {
                foreach (string n in names) map[Plain(n)] = category;
            }
            // Enum names and both localised names go in first; the extra aliases below come later
            // and replace any entry with the same plain key.
            foreach (ChestSortCategory c in Enum.GetValues(typeof(ChestSortCategory)))
            {
                if (!ChestSortCategories.IsItem(c)) continue;
                map[Plain(c.ToString())] = c;
                map[Plain(ChestSortTexts.CategoryName(c, true))] = c;
                map[Plain(ChestSortTexts.CategoryName(c, false))] = c;
            }
            bet(ChestSortCategory.Weapon, new string[] { "weapons", "ammo", "ammunition", "arms" });
            bet(ChestSortCategory.Armor, new string[] { "armour", "armors", "armours", "gear" });
            bet(ChestSortCategory.Tool, new string[] { "tools" });
            bet(ChestSortCategory.Cooking, new string[] { "ingredients", "kitchen", "cookingingredients" });
            bet(ChestSortCategory.OreMetal, new string[] { "ore", "ores", "metal", "metals" });
            bet(ChestSortCategory.WoodStone, new string[] { "wood", "stone", "woodandstone" });
            bet(ChestSortCategory.Hide, new string[] { "hides", "leather", "cloth", "trophies",
                "trophy", "hidesclothandtrophies" });
            bet(ChestSortCategory.Seed, new string[] { "seeds", "plants", "seedsandplants" });
            bet(ChestSortCategory.Potion, new string[] { "potions", "mead", "meads" });
            bet(ChestSortCategory.Other, new string[] { "misc", "miscellaneous", "others" });
            return map;
        }

        /// <summary>"Weapon", "Оружие", "weapons" and the like; None if not a category's name.</summary>
        public static ChestSortCategory SectionCategory(string name)
        {
            ChestSortCategory hit;
            // A null name reads as empty, which matches no alias.
            return Aliases.TryGetValue(Plain(name ?? ""), out hit) ? hit : ChestSortCategory.None;
        }

        /// <summary>The section title written to the file: the category's own name.</summary>
        public static string SectionName(ChestSortCategory category) =>
            category.ToString();

        // --- writing -------------------------------------------------------

        /// <summary>
        /// The file written on the first start: an explanation of the format,
        /// then every built-in item name, sorted, under its category's header.
        /// </summary>
        public static string Render(IEnumerable<KeyValuePair<string, ChestSortCategory>> builtIn)
        {
            Dictionary<ChestSortCategory, SortedSet<string>> byCategory =
                new Dictionary<ChestSortCategory, SortedSet<string>>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, ChestSortCategory> entry in builtIn)
            {
                // Skips non-item categories, null names, names with a star or an unusable token,
                // and later case-insensitive repeats: the first occurrence keeps its category.
                if (!ChestSortCategories.IsItem(entry.Value) || entry.Key == null
                    || entry.Key.IndexOf('*') >= 0 || TokenProblem(entry.Key).Length > 0
                    || !seen.Add(entry.Key)) continue;
                SortedSet<string> names;
                if (!byCategory.TryGetValue(entry.Value, out names))
                    byCategory[entry.Value] = names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                names.Add(entry.Key);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("# Living Companion - chest categories.\n");
            sb.Append("# Written on the first start from the built-in categories of every item this game has (modded items included). The companion sorts chests by these categories.\n");
            sb.Append("#\n");
            sb.Append("# TO MOVE AN ITEM to another category, write its prefab name under that category further down (the later line wins), or cut the line and paste it under the other header.\n");
            sb.Append("# * is a wildcard: Sword* (every sword), *Ore (every ore), Troll*Hide. An exact name beats a wildcard; the wildcard with more fixed letters beats a shorter one; equal ones: the later line wins.\n");
            sb.Append("# Lines may hold several names separated by commas or spaces. # or // starts a comment. An item that is not in this file keeps its built-in category.\n");
            sb.Append("# Sections: ").Append(string.Join(", ",
                Enum.GetValues(typeof(ChestSortCategory)).Cast<ChestSortCategory>()
                    .Where(c => ChestSortCategories.IsItem(c))
                    .Select(c => SectionName(c)))).Append(".\n");
            sb.Append("# SortMe is not here: it is a CHEST label (look at a chest and press the label key, or say \"this chest is for sorting\"), not a category of items.\n");
            sb.Append("# A file that cannot be read (unknown section, bad name) is ignored as a whole: the built-in categories stay in use and a warning goes to the log once.\n");
            sb.Append("# Delete this file to get a fresh copy (for example after a game or mod update).\n");
            // Every item category gets a header, even with no names, in enum order; the header is
            // the enum name, which SectionCategory reads back.
            foreach (ChestSortCategory category in Enum.GetValues(typeof(ChestSortCategory)))
            {
                if (!ChestSortCategories.IsItem(category)) continue;
                sb.Append('\n').Append('[').Append(SectionName(category)).Append("]\n");
                SortedSet<string> names;
                if (byCategory.TryGetValue(category, out names))
                    foreach (string name in names) sb.Append(name).Append('\n');
            }
            return sb.ToString();
        }
    }
}
