/*
 * Builds the one-line status a companion shows for a source decision. Status reads the decision's
 * reason and picks a message key. It fills the placeholders with the chosen candidate's kind name,
 * rounded units, seconds, detour or score, and the tool source's name. It takes the Russian or
 * English text of each entry through a selector. Messages and kind names both live in All and are
 * looked up by key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // One decision carries one status line, kept as keys with Russian and
    // English text.
    public static class SourceYieldTexts
    {
        public static bool TryGet(string key, out Entry entry) => Index.TryGetValue(key, out entry);

        public static string KindKey(SourceYieldClass cls)
        {
            switch (cls)
            {
                case SourceYieldClass.OreVein: return "yieldprio.name.vein";
                case SourceYieldClass.FelledLog: return "yieldprio.name.log";
                case SourceYieldClass.StandingTree: return "yieldprio.name.tree";
                case SourceYieldClass.Pickable: return "yieldprio.name.loose";
                // Any class not listed is named as a stump or chunk.
                default: return "yieldprio.name.chunk";
            }
        }

        /// <summary>
        /// Indexes the dictionary directly, so a kind key missing from All throws rather than
        /// returning empty.
        /// </summary>
        static string Name(SourceYieldClass cls, Func<Entry, string> pick) => pick(Index[KindKey(cls)]);

        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 becomes 2; Seconds also never shows less than
        /// 1, so 0.3 s reads as 1.
        /// </summary>
        static string N0(double value) => Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
        static string Seconds(double value) => Math.Max(1, Math.Round(value)).ToString("0", CultureInfo.InvariantCulture);

        public static string Status(
            in SourceYieldDecision decision, IReadOnlyList<SourceYieldCandidate> candidates,
            int remainder, bool english)
        {
            return Status(decision, candidates, remainder, english ? (Func<Entry, string>)(e => e.En) : e => e.Ru);
        }

        public static string Status(
            in SourceYieldDecision decision, IReadOnlyList<SourceYieldCandidate> candidates,
            int remainder, Func<Entry, string> pick)
        {
            // An out-of-range index gives an empty line; the decision must be read against the
            // same candidate list it was made from.
            if (!decision.Chosen || decision.Index >= candidates.Count)
            {
                return "";
            }
            var c = candidates[decision.Index];
            var name = Name(c.Class, pick);
            // Without a tool source, as for Legacy or NoToolSource, toolName falls back to the
            // chosen candidate's own name.
            var toolName = decision.ToolIndex >= 0 && decision.ToolIndex < candidates.Count
                ? Name(candidates[decision.ToolIndex].Class, pick)
                : name;
            string key;
            string[] args;
            switch (decision.Reason)
            {
                case SourceYieldReason.ToolSource:
                    // A tool source chosen while valid loose pieces were present uses the skipped
                    // message.
                    key = decision.SkippedLoose > 0 ? "yieldprio.skipped" : "yieldprio.tool";
                    args = new[] { name, N0(decision.Units), Seconds(decision.Seconds) };
                    break;
                case SourceYieldReason.NoToolSource:
                    key = "yieldprio.notool";
                    args = new[] { name };
                    break;
                case SourceYieldReason.OnTheWay:
                    key = "yieldprio.onway";
                    // The detour is rounded to whole metres, so 0.77 m shows as 1.
                    args = new[] { name, N0(decision.Detour), toolName };
                    break;
                case SourceYieldReason.QuotaTail:
                    key = "yieldprio.tail";
                    args = new[] { remainder.ToString(CultureInfo.InvariantCulture), toolName };
                    break;
                case SourceYieldReason.BetterScore:
                    key = "yieldprio.better";
                    args = new[] { name, toolName, decision.Score.ToString("0.0", CultureInfo.InvariantCulture) };
                    break;
                case SourceYieldReason.Hold:
                    key = "yieldprio.hold";
                    args = new[] { name };
                    break;
                // Legacy and any other reason reuse the tool message, taking units from the
                // candidate.
                default:
                    key = "yieldprio.tool";
                    args = new[] { name, N0(c.Units), Seconds(decision.Seconds) };
                    break;
            }
            var entry = Index[key];
            // The arguments are already strings and the format culture is invariant, so the output
            // does not depend on the machine's locale.
            return string.Format(CultureInfo.InvariantCulture, pick(entry), args);
        }

        public readonly struct Entry
        {
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;

            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        /// <summary>
        /// Each key must be unique, because ToDictionary throws on a duplicate when the class is
        /// first used.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            new Entry("yieldprio.tool", "Иду к источнику «{0}»: {1} ед. за ~{2} с.", "Heading to {0}: {1} units in ~{2} s."),
            new Entry("yieldprio.skipped", "Ветки не трогаю: рядом есть {0} ({1} ед. за ~{2} с).", "Skipping the loose pieces: {0} is nearby ({1} units in ~{2} s)."),
            new Entry("yieldprio.notool", "Нечем рубить или добывать здесь, поэтому беру то, что лежит: {0}.", "Nothing here that my tools can work, so I take what lies around: {0}."),
            new Entry("yieldprio.onway", "Подбираю по пути: {0} (крюк {1} м), дальше к «{2}».", "Picking up on the way: {0} (detour {1} m), then on to {2}."),
            new Entry("yieldprio.tail", "Осталось добрать {0} ед., меньше, чем даёт «{1}»: добираю мелочью.", "{0} units left, fewer than {1} gives: finishing with the small pieces."),
            new Entry("yieldprio.better", "Беру {0}: это быстрее, чем идти к «{1}» ({2} ед./с).", "Taking {0}: faster than walking to {1} ({2} units/s)."),
            new Entry("yieldprio.hold", "Держусь прежней цели: {0}.", "Keeping the current target: {0}."),
            new Entry("yieldprio.name.loose", "ветки и мелочь", "loose pieces"),
            new Entry("yieldprio.name.tree", "дерево", "tree"),
            new Entry("yieldprio.name.log", "бревно", "log"),
            new Entry("yieldprio.name.chunk", "пень или чурбак", "stump or chunk"),
            new Entry("yieldprio.name.vein", "каменная или рудная жила", "rock or vein"),
        };

        /// <summary>
        /// Static initialisers run in declaration order, so All is built before this index;
        /// declaring Index above All would index a null array.
        /// </summary>
        static readonly Dictionary<string, Entry> Index = All.ToDictionary(e => e.Key, StringComparer.Ordinal);
    }
}
