using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Entries of the problem advisor in their display and log form. The order is
// the caller's; the builder applies the per-side limits.
namespace Altarex.Valheim.LivingCompanion.Core
{
    // One advisor entry ready to show: the sentence, the preventive step and the
    // facts the support row is built from, in one order for the display and for
    // the log.
    public sealed class WorkProblemLine
    {
        public bool Active;            // false: fixed, shown as an already-fixed example
        public WorkSeverity Severity;
        public string Key = "";        // the ignore key
        public string What = "";       // what is wrong
        public string Fix = "";        // how to prevent it now
        public string Meta = "";       // one fact about the condition, for the tooltip
    }

    public static class WorkAdvisorView
    {
        public const int MaximumActive = 8;
        public const int MaximumFixed = 4;

        /// <summary>
        /// Each call translates through the given delegate, so the display can follow the player's
        /// language while the log does not.
        /// </summary>
        public static WorkProblemLine Line(WorkAdvisor.Entry e, double now, Func<string, string, string, string> translate)
        {
            WorkAdvisorTexts.Sentence sentence = WorkAdvisorTexts.Describe(
                e.Problem, e.Subject, e.Label, e.Extra, e.A, e.B, e.C, translate);
            return new WorkProblemLine
            {
                Key = e.Key,
                What = sentence.What,
                Fix = sentence.Fix,
                Meta = WorkAdvisorTexts.Meta(e, now, translate),
                Active = e.Active,
                Severity = e.Severity
            };
        }

        // The order is the caller's. The per-side limits stay here, so the
        // display and the log cannot cut the same list differently.
        public static List<WorkProblemLine> Build(
            IReadOnlyList<WorkAdvisor.Entry> sorted,
            double now,
            Func<string, string, string, string> translate,
            int maxActive = MaximumActive,
            int maxFixed = MaximumFixed)
        {
            var lines = new List<WorkProblemLine>();
            // Active and fixed entries are counted separately, so a long run of active entries
            // cannot push out the fixed examples.
            int active = 0, fixedN = 0;
            foreach (WorkAdvisor.Entry e in sorted)
            {
                if (e.Active)
                {
                    // The counter also counts skipped entries. With the limit 8, the ninth active
                    // entry and every later one are dropped, so the caller's order decides which
                    // eight remain.
                    if (active++ >= maxActive) continue;
                }
                else if (fixedN++ >= maxFixed) continue;
                lines.Add(Line(e, now, translate));
            }
            return lines;
        }

        // A self-contained line for the work log: the condition, whether it was
        // found, came back or was fixed, and - unless fixed - the preventive step.
        public static string LogLine(in WorkEvent ev)
        {
            WorkAdvisor.Entry e = ev.Entry;
            WorkAdvisorTexts.Sentence sentence = WorkAdvisorTexts.Describe(
                e.Problem, e.Subject, e.Label, e.Extra, e.A, e.B, e.C, WorkAdvisorTexts.English);
            string verb;
            if (ev.Kind == WorkEventKind.Fixed)
                verb = "fixed after " + ((long)ev.LastedSeconds).ToString(CultureInfo.InvariantCulture) + " s";
            else
                verb = ev.Kind == WorkEventKind.Returned
                    ? "came back (episode " + e.Episodes.ToString(CultureInfo.InvariantCulture) + ")"
                    : "found";
            var sb = new StringBuilder();
            // The raw problem and subject appear in brackets, so lines can be matched without
            // relying on the sentence wording.
            sb.Append("why: ").Append(verb).Append(" [").Append(e.Problem).Append('/').Append(e.Subject).Append("] ").Append(sentence.What);
            // A fixed condition has nothing left to prevent, so its step is left out.
            if (ev.Kind != WorkEventKind.Fixed) sb.Append(" To do: ").Append(sentence.Fix);
            return sb.ToString();
        }
    }
}
