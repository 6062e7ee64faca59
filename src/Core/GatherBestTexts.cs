/*
 * Supplies the wording for gather status in Russian and English. Each entry in a keyed table holds
 * both templates, and an ordinal dictionary indexes the table. Callers get a picker from Language
 * and pass it to Duration, Trips, KindName, Summary and Line. These look up a key, choose the
 * language through the picker and format with the invariant culture. Line turns a GatherAction
 * from GatherBestRules into one sentence; Summary reports finished work. Lookups by indexer throw
 * on an unknown key, while TryGet does not.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Gather/Best wording: keyed entries with Russian and English text, formatted with the invariant culture.
    /// </summary>
    public static class GatherBestTexts
    {
        /// <summary>
        /// Each template's placeholders must match the arguments its callers pass through F. Keys
        /// must be unique, because Index builds its dictionary from this array.
        /// </summary>
        public static readonly SourceYieldTexts.Entry[] All =
        {
            new SourceYieldTexts.Entry("gatherbest.summary",
                "Собрал {0} за {1}, {2}.", "Gathered {0} in {1}, {2}."),
            new SourceYieldTexts.Entry("gatherbest.summary.empty",
                "Ничего не собрано.", "Nothing gathered."),
            new SourceYieldTexts.Entry("gatherbest.item.multi",
                "{0} × {1}", "{0} x {1}"),
            new SourceYieldTexts.Entry("gatherbest.name.wood", "дерева", "wood"),
            new SourceYieldTexts.Entry("gatherbest.name.stone", "камня", "stone"),
            new SourceYieldTexts.Entry("gatherbest.name.ore", "руды", "ore"),
            new SourceYieldTexts.Entry("gatherbest.name.flint", "кремня", "flint"),
            new SourceYieldTexts.Entry("gatherbest.name.fiber", "волокна", "fibre"),
            new SourceYieldTexts.Entry("gatherbest.name.hide", "шкур", "hides"),
            new SourceYieldTexts.Entry("gatherbest.name.trophy", "трофеев", "trophies"),
            new SourceYieldTexts.Entry("gatherbest.name.fish", "рыбы", "fish"),
            new SourceYieldTexts.Entry("gatherbest.estimate",
                "Прикидка: {0} за ~{1}, {2}.", "Estimate: {0} in ~{1}, {2}."),
            new SourceYieldTexts.Entry("gatherbest.time.s", "{0} с", "{0} s"),
            new SourceYieldTexts.Entry("gatherbest.time.min", "{0} мин", "{0} min"),
            new SourceYieldTexts.Entry("gatherbest.time.h", "{0} ч {1} мин", "{0} h {1} min"),
            new SourceYieldTexts.Entry("gatherbest.trips.one", "{0} ходка", "{0} trip"),
            new SourceYieldTexts.Entry("gatherbest.trips.few", "{0} ходки", "{0} trips"),
            new SourceYieldTexts.Entry("gatherbest.trips.many", "{0} ходок", "{0} trips"),

            new SourceYieldTexts.Entry("gatherbest.deposit",
                "Рюкзак на {0}%: пора разгрузиться.", "The pack is at {0}%: time to unload."),
            new SourceYieldTexts.Entry("gatherbest.deposit.none",
                "Рюкзак на {0}%, разгрузиться негде: работаю дальше, пока он не полон.",
                "The pack is at {0}% and there is nowhere to unload: working on until it is full."),
            new SourceYieldTexts.Entry("gatherbest.batch",
                "В рюкзак влезет ещё {0} до отметки {1}%.", "{0} more fit before the {1}% line."),
            new SourceYieldTexts.Entry("gatherbest.wait",
                "Всё собрано, жду: {0} созреет через {1}.", "All picked, waiting: {0} ripens in {1}."),
            new SourceYieldTexts.Entry("gatherbest.revisit",
                "Возвращаюсь за {0}: оно уже созрело.", "Going back for {0}: it has ripened."),
            new SourceYieldTexts.Entry("gatherbest.danger",
                "Обхожу опасные места: {0} источн. пропущено.", "Avoiding the danger spots: {0} source(s) skipped."),
            new SourceYieldTexts.Entry("gatherbest.danger.all",
                "Всё, что осталось, лежит в опасных местах: не иду.", "Everything left lies in danger spots: not going."),
            new SourceYieldTexts.Entry("gatherbest.cluster",
                "Беру всё в этом месте за один заход ({0} шт. рядом).", "Taking everything here in one visit ({0} close by)."),
            new SourceYieldTexts.Entry("gatherbest.conditions",
                "Сейчас ночь или непогода: сначала то, что проще.", "It is night or bad weather: the easier sources first."),
        };

        /// <summary>
        /// Static initializers run in textual order, so All must stay above this field. A duplicate
        /// key makes ToDictionary throw during type initialization.
        /// </summary>
        private static readonly Dictionary<string, SourceYieldTexts.Entry> Index =
            All.ToDictionary(e => e.Key, StringComparer.Ordinal);

        public static bool TryGet(string key, out SourceYieldTexts.Entry entry) => Index.TryGetValue(key, out entry);

        /// <summary>
        /// Throws KeyNotFoundException for an unknown key. Use TryGet to probe.
        /// </summary>
        public static SourceYieldTexts.Entry Get(string key) => Index[key];

        /// <summary>
        /// Every internal formatter goes through here. The key must exist, and the invariant
        /// culture keeps the number format the same whatever the system locale.
        /// </summary>
        private static string F(Func<SourceYieldTexts.Entry, string> pick, string key, params object[] args)
            => string.Format(CultureInfo.InvariantCulture, pick(Index[key]), args);

        /// <summary>
        /// The cast gives the conditional a delegate type; two bare lambdas would not compile.
        /// </summary>
        public static Func<SourceYieldTexts.Entry, string> Language(bool english)
            => english ? (Func<SourceYieldTexts.Entry, string>)(e => e.En) : e => e.Ru;

        public static string Duration(double seconds, Func<SourceYieldTexts.Entry, string> pick)
        {
            // NaN and negative times are shown as zero seconds.
            if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
            long total = (long)Math.Round(seconds);
            // Under a minute the text shows at least 1 s, so 0.3 s reads "1 s".
            if (total < 60) return F(pick, "gatherbest.time.s", Math.Max(1, total));
            // Minutes round to the nearest: 89 s gives (89+30)/60 = 1, and 90 s gives 2. From 3570
            // to 3599 s this branch prints "60 min".
            if (total < 3600) return F(pick, "gatherbest.time.min", (total + 30) / 60);
            // Example: 3630 s gives (3630+30)/60 = 61 minutes, which prints as 1 h 1 min.
            long minutes = (total + 30) / 60;
            return F(pick, "gatherbest.time.h", minutes / 60, minutes % 60);
        }

        public static string Trips(int count, Func<SourceYieldTexts.Entry, string> pick, bool english)
        {
            if (count < 0) count = 0;
            // English has only the singular for exactly 1. Zero and every other count use the
            // "many" key.
            if (english) return F(pick, count == 1 ? "gatherbest.trips.one" : "gatherbest.trips.many", count);
            // Russian plural rule. Counts ending in 1 but not 11 take "one" (1, 21, 101). Counts
            // ending in 2 to 4 but not 12 to 14 take "few" (3, 22, 104). All others take "many"
            // (0, 5, 11, 112).
            int mod100 = count % 100, mod10 = count % 10;
            string key = mod10 == 1 && mod100 != 11 ? "gatherbest.trips.one"
                : mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14) ? "gatherbest.trips.few" : "gatherbest.trips.many";
            return F(pick, key, count);
        }

        /// <summary>
        /// Returns an empty string for kinds without a bucket name, such as Food and Other. Summary
        /// relies on that emptiness to fall back to the item's own name.
        /// </summary>
        public static string KindName(GatherItemKind kind, Func<SourceYieldTexts.Entry, string> pick)
        {
            switch (kind)
            {
                case GatherItemKind.Wood: return pick(Index["gatherbest.name.wood"]);
                case GatherItemKind.Stone: return pick(Index["gatherbest.name.stone"]);
                case GatherItemKind.Ore: return pick(Index["gatherbest.name.ore"]);
                case GatherItemKind.Flint: return pick(Index["gatherbest.name.flint"]);
                case GatherItemKind.Fiber: return pick(Index["gatherbest.name.fiber"]);
                case GatherItemKind.Hide: return pick(Index["gatherbest.name.hide"]);
                case GatherItemKind.Trophy: return pick(Index["gatherbest.name.trophy"]);
                case GatherItemKind.Fish: return pick(Index["gatherbest.name.fish"]);
                default: return "";
            }
        }

        public static string Summary(GatherWorkSummary summary, Func<string, string> nameOf,
            Func<SourceYieldTexts.Entry, string> pick, bool english)
        {
            // A null summary or a non-positive total gives the "nothing gathered" line instead of
            // a zero report.
            if (summary == null || summary.TotalUnits <= 0) return pick(Index["gatherbest.summary.empty"]);
            var parts = new List<string>();
            foreach (var pair in summary.Items)
            {
                var kindName = KindName(GatherCatalog.KindOf(pair.Key), pick);
                // Named kinds read as "count name", for example "12 wood". Other items use the
                // "count x name" template, with nameOf applied when given and the raw key
                // otherwise.
                parts.Add(kindName.Length > 0
                    ? pair.Value.ToString(CultureInfo.InvariantCulture) + " " + kindName
                    : F(pick, "gatherbest.item.multi", pair.Value, nameOf == null ? pair.Key : nameOf(pair.Key)));
            }
            // Trips is floored at 1, so a summary with zero recorded trips still reads "1 trip".
            return F(pick, "gatherbest.summary", string.Join(", ", parts), Duration(summary.Seconds, pick),
                Trips(Math.Max(1, summary.Trips), pick, english));
        }

        /// <summary>
        /// Example: 0.857 gives 85.7, which rounds to "86". The fraction is expected in 0..1.
        /// </summary>
        public static string Percent(double fraction)
            => Math.Round(fraction * 100).ToString("0", CultureInfo.InvariantCulture);

        /// <summary>One status line for the current decision; empty when nothing needs saying.</summary>
        public static string Line(in GatherAction action, string itemName, double depositFraction, GatherLoad load,
            Func<SourceYieldTexts.Entry, string> pick, int clusterSize = 0)
        {
            switch (action.Kind)
            {
                case GatherActionKind.Deposit:
                    // Shows the pack's current fill, not the configured deposit line.
                    return F(pick, "gatherbest.deposit", Percent(load.Fraction));
                case GatherActionKind.WaitRespawn:
                    return F(pick, "gatherbest.wait", itemName, Duration(action.WaitSeconds, pick));
                case GatherActionKind.Idle:
                    // An idle action stays silent unless everything left was ruled out by danger.
                    if (action.Note == GatherNote.AllDangerous) return pick(Index["gatherbest.danger.all"]);
                    return "";
                case GatherActionKind.Work:
                    switch (action.Note)
                    {
                        case GatherNote.LoadLineNoDeposit: return F(pick, "gatherbest.deposit.none", Percent(load.Fraction));
                        case GatherNote.BatchCut:
                            // A batch of int.MaxValue means no quota cap, so nothing is said. The
                            // percentage is the clamped deposit line.
                            return action.Batch == int.MaxValue ? ""
                                : F(pick, "gatherbest.batch", action.Batch, Percent(GatherLoadRules.Clamp(depositFraction)));
                        // clusterSize is not part of GatherAction. With the default 0 the cluster
                        // note prints nothing, so callers must pass the size themselves.
                        case GatherNote.Cluster: return clusterSize > 1 ? F(pick, "gatherbest.cluster", clusterSize) : "";
                        case GatherNote.Conditions: return pick(Index["gatherbest.conditions"]);
                        // Notes without their own text fall back to reporting how many sources
                        // danger skipped, if any.
                        default: return action.DangerExcluded > 0 ? F(pick, "gatherbest.danger", action.DangerExcluded) : "";
                    }
                default:
                    return "";
            }
        }
    }
}
