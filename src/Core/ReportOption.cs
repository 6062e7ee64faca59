/*
 * Defines the reply options a question can offer, each binding a role to a dialogue intent, and
 * the text and count facts a report carries. Every string in the facts is sanitized and cut to its
 * field's bound, and the counts are clamped to a sane range.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // A button without an implementation is worse than no button.
    public sealed class ReportOption
    {
        public ReportOptionRole Role { get; }
        public DialogueIntent Intent { get; }
        public string LabelKey { get; }
        /// <summary>
        /// Answer dispatches a risky option only on a strong reply such as "да"; a weak one gets a
        /// request for explicit confirmation.
        /// </summary>
        public bool Risky { get; }

        public ReportOption(ReportOptionRole role, DialogueIntent intent, string labelKey, bool risky = false)
        {
            Role = role;
            Intent = intent;
            LabelKey = labelKey ?? "";
            Risky = risky;
        }
    }

    // Bounded facts. The caller owns localized labels; presentation owns phrasing.
    public readonly struct ReportFacts
    {
        public const int MaximumFact = 200;
        public const int MaximumProgress = 90;
        public const int MaximumObstacle = 140;
        public const int MaximumAsk = 120;

        public string Fact { get; }
        public string Progress { get; }
        public string Obstacle { get; }
        public string Ask { get; }
        public int Done { get; }
        public int Total { get; }

        public ReportFacts(string fact, string progress = null, string obstacle = null,
            string ask = null, int done = -1, int total = -1)
        {
            Fact = ReportSanitizer.Clean(fact, MaximumFact);
            Progress = ReportSanitizer.Clean(progress, MaximumProgress);
            Obstacle = ReportSanitizer.Clean(obstacle, MaximumObstacle);
            Ask = ReportSanitizer.Clean(ask, MaximumAsk);
            // Done is kept within 0 to 1,000,000 and Total within 1 to 1,000,000, and anything
            // else becomes -1. With done 12 and total 10, Done becomes 10; with done 5 and total
            // 0, Total is -1 and HasNumbers is false.
            Done = done >= 0 && done <= 1000000 ? done : -1;
            Total = total > 0 && total <= 1000000 ? total : -1;
            if (Done > Total && Total > 0) Done = Total;
        }

        public bool HasNumbers => Done >= 0 && Total > 0;
    }
}
