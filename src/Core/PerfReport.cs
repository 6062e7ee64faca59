/*
 * Renders the budget model's counters and per-category statistics as text. Lines gives the full
 * form: one headline plus one line per category, each prefixed with LC_PERF. Compact packs the
 * level, active actors, throttle count and per-category avg/p95/max into one string of at most 240
 * characters. Every decimal goes through F, so output has two decimals in invariant culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class PerfReport
    {
        /// <summary>
        /// Category parts are only added while the compact string stays within this many
        /// characters.
        /// </summary>
        public const int CompactLimit = 240;

        public static string ShortName(PerfCategory category)
        {
            switch (category)
            {
                case PerfCategory.Executor: return "Exec";
                case PerfCategory.Combat: return "Cmb";
                case PerfCategory.Navigation: return "Nav";
                case PerfCategory.Perception: return "Perc";
                case PerfCategory.ForageScan: return "Frg";
                case PerfCategory.PlaceObserver: return "Plc";
                case PerfCategory.Status: return "Sts";
                case PerfCategory.Ui: return "UI";
                case PerfCategory.Persistence: return "Sav";
                default: return "?";
            }
        }

        public static string Headline(CompanionPerfBudget model, double now)
        {
            // The active count depends on the now passed in, counting actors seen in the last five
            // seconds before it.
            return "level=" + model.Level + "/" + CompanionPerfBudget.MaximumLevel
                + " throttle=" + (model.Settings.ThrottleEnabled ? "on" : "off")
                + " active=" + model.ActiveActors(now)
                + " budget(frame/s)=" + F(model.Settings.FrameBudgetMs) + "/" + F(model.Settings.SecondBudgetMs) + "ms"
                + " last=" + F(model.LastWindowMs) + "ms smoothed=" + F(model.SmoothedMs) + "ms"
                + " overFrames=" + model.LastWindowOverFrames + "/" + model.LastWindowFrames
                + " overWindows=" + model.OverWindows + "/" + model.Windows
                + " throttled=" + model.TotalThrottled()
                + " changes=" + model.LevelChanges
                + " forcedRecoveries=" + model.ForcedRecoveries;
        }

        public static string Line(CompanionPerfBudget model, PerfCategory category)
        {
            PerfCategoryStats stats;
            model.GetStats(category, out stats);
            // The x value is the multiplier at the current level; critical marks categories whose
            // ceiling is 1.
            return ShortName(category)
                + " n=" + stats.Count.ToString(CultureInfo.InvariantCulture)
                + " avg/p95/max=" + F(stats.AvgMs) + "/" + F(stats.P95Ms) + "/" + F(stats.MaxMs) + "ms"
                + " throttled=" + stats.Throttled.ToString(CultureInfo.InvariantCulture)
                + " x" + stats.Multiplier
                + (CompanionPerfBudget.IsCritical(category) ? " critical" : "");
        }

        /// <summary>The headline followed by the nine category lines in enum/display order.</summary>
        public static string[] Lines(CompanionPerfBudget model, double now)
        {
            // Capacity is the headline plus one entry per category.
            List<string> text = new List<string>(CompanionPerfBudget.CategoryCount + 1);
            text.Add("LC_PERF " + Headline(model, now));
            for (int i = 0; i < CompanionPerfBudget.CategoryCount; i++)
            {
                text.Add("LC_PERF " + Line(model, (PerfCategory)(byte)i));
            }
            return text.ToArray();
        }

        /// <summary>A compact periodic-log form; category parts that would exceed <see cref="CompactLimit"/> are left off.</summary>
        public static string Compact(CompanionPerfBudget model, double now)
        {
            StringBuilder text = new StringBuilder(CompactLimit);
            text.Append("lvl=").Append(model.Level);
            text.Append(" act=").Append(model.ActiveActors(now));
            text.Append(" thr=").Append(model.TotalThrottled());
            for (int i = 0; i < CompanionPerfBudget.CategoryCount; i++)
            {
                PerfCategory category = (PerfCategory)(byte)i;
                PerfCategoryStats stats;
                model.GetStats(category, out stats);
                // Categories with no samples are left out entirely.
                if (stats.Count == 0L)
                {
                    continue;
                }
                // A multiplier of 1 is omitted to keep the part short.
                string part = " | " + ShortName(category) + " " + F(stats.AvgMs) + "/" + F(stats.P95Ms) + "/" + F(stats.MaxMs)
                              + (stats.Multiplier > 1 ? " x" + stats.Multiplier : "");
                // The loop stops at the first part that does not fit, so later categories are
                // dropped even if they are shorter.
                if (text.Length + part.Length > CompactLimit)
                {
                    break;
                }
                text.Append(part);
            }
            return text.ToString();
        }

        private static string F(double value)
        {
            // NaN or infinite values print as invalid; others round to two decimals, for example
            // 0.1234 prints as 0.12.
            return double.IsNaN(value) || double.IsInfinity(value)
                ? "invalid"
                : value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
