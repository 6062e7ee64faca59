/*
 * Holds each forestry sentence under a string key with Russian and English text. Keys are resolved
 * through a caller-supplied translate function that receives the key and both texts. T falls back
 * to the Russian text when the translation is empty, Format fills numbered placeholders using the
 * invariant culture, and Summary and Done build the closing report from counts per kind of tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Forestry's player-facing sentences.</summary>
    public static class ForestryTexts
    {
        /// <summary>
        /// One sentence: its key and both language variants, fixed once built.
        /// </summary>
        public readonly struct Entry
        {
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// Placeholders {0} and {1} in the status and done texts are filled by Format, and the tree
        /// names are joined by Summary.
        /// </summary>
        public static readonly Entry[] All =
        {
            new Entry("forestry.status.seeds", "Подбираю семена с места рубки…", "Picking up the seeds left where I felled trees…"),
            new Entry("forestry.status.plant", "Сажаю деревца на месте рубки ({0} из {1})…", "Planting saplings where I felled trees ({0} of {1})…"),
            new Entry("forestry.said.done", "Посадил саженцев: {0} ({1}). Лес вырастет заново.", "Saplings planted: {0} ({1}). The forest will grow back."),
            new Entry("forestry.said.notool", "Семена деревьев у меня есть, но сажать их нужно пропашником, а его у меня нет.", "I have tree seeds, but they are planted with a cultivator and I do not have one."),
            new Entry("forestry.tree.beech", "бук", "beech"),
            new Entry("forestry.tree.birch", "берёза", "birch"),
            new Entry("forestry.tree.oak", "дуб", "oak"),
            new Entry("forestry.tree.fir", "ель", "fir"),
            new Entry("forestry.tree.pine", "сосна", "pine"),
            new Entry("forestry.tree.northfir", "северная ель", "northern fir"),
        };

        /// <summary>
        /// A later entry with the same key replaces an earlier one.
        /// </summary>
        static Dictionary<string, Entry> Build()
        {
            var d = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var entry in All) d[entry.Key] = entry;
            return d;
        }

        /// <summary>
        /// Must stay declared after All: static fields initialise in textual order, and Build reads
        /// All.
        /// </summary>
        private static readonly Dictionary<string, Entry> ByKey = Build();

        public static bool TryGet(string key, out Entry entry)
        {
            return ByKey.TryGetValue(key, out entry);
        }

        /// <summary>The player's chosen text, or the Russian default if the translator returns nothing.</summary>
        public static string T(string key, Func<string, string, string, string> translate)
        {
            Entry entry;
            // An unknown key gives an empty string, and translate is not called.
            if (!ByKey.TryGetValue(key, out entry)) return "";
            string phrase = translate(entry.Key, entry.Ru, entry.En);
            // A null or empty translation falls back to Ru, not En.
            return string.IsNullOrEmpty(phrase) ? entry.Ru : phrase;
        }

        public static string Format(string key, Func<string, string, string, string> translate, params object[] args)
        {
            string template = T(key, translate);
            // If the chosen translation has malformed placeholders, the Russian template of the
            // same key is formatted instead.
            try { return string.Format(CultureInfo.InvariantCulture, template, args); }
            catch (FormatException) { Entry entry; return ByKey.TryGetValue(key, out entry) ? string.Format(CultureInfo.InvariantCulture, entry.Ru, args) : template; }
        }

        /// <summary>The text key for a kind of tree. Empty for a kind with no sentence.</summary>
        public static string TreeKey(TreeKind kind)
        {
            // Mirrors the tree entries in All. A kind without a case gets an empty key, which
            // Summary skips.
            switch (kind)
            {
                case TreeKind.Beech: return "forestry.tree.beech";
                case TreeKind.Birch: return "forestry.tree.birch";
                case TreeKind.Oak: return "forestry.tree.oak";
                case TreeKind.Fir: return "forestry.tree.fir";
                case TreeKind.Pine: return "forestry.tree.pine";
                case TreeKind.NorthFir: return "forestry.tree.northfir";
                default: return "";
            }
        }

        /// <summary>"бук 2, сосна 1" — the trees themselves, in the order given. Empty when nothing is.</summary>
        public static string Summary(IReadOnlyList<KeyValuePair<TreeKind, int>> planted, Func<string, string, string, string> translate)
        {
            var sb = new StringBuilder();
            if (planted == null) return "";
            foreach (var pair in planted)
            {
                // Zero or negative counts are left out, so the text names only trees actually
                // planted.
                if (pair.Value < 1) continue;
                string key = TreeKey(pair.Key);
                if (key.Length == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                // Example: Beech 2 then Pine 1, with English chosen, gives "beech 2, pine 1".
                sb.Append(T(key, translate)).Append(' ').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>"Посадил саженцев: 4 (бук 3, берёза 1). Лес вырастет заново."</summary>
        public static string Done(int planted, IReadOnlyList<KeyValuePair<TreeKind, int>> byKind, Func<string, string, string, string> translate)
        {
            // The total is passed apart from byKind, so the number shown is what the caller
            // counted, not the sum of the summary.
            return Format("forestry.said.done", translate, planted, Summary(byKind, translate));
        }
    }
}
