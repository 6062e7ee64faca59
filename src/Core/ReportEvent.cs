/*
 * One report: fixed kind, source, reason, facts and context version, plus timing, signature, count
 * and options that the engine stamps when it is submitted and merged. Options set by the caller
 * through SetOptions stop the engine from attaching catalog options.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class ReportEvent
    {
        public ReportKind Kind { get; }
        public ReportSource Source { get; }
        public ReportReason Reason { get; }
        public ReportFacts Facts { get; internal set; }
        public long ContextVersion { get; }
        // Already spoken, so Submit only records it as delivered instead of queueing it.
        public bool Announced { get; set; }
        // A secondary fact trails a fresher primary one; it is dropped rather than shown alone.
        public bool Secondary { get; set; }
        public bool SupersedesBlocked { get; set; }
        public bool FoldsWithRecent { get; set; }
        public double CreatedAt { get; internal set; }
        public double UpdatedAt { get; internal set; }
        public double EligibleAt { get; internal set; }
        public double ExpiresAt { get; internal set; }
        public ReportOption Yes { get; internal set; }
        public ReportOption Different { get; internal set; }
        public ReportOption Cancel { get; internal set; }
        /// <summary>
        /// Set only by SetOptions, which tells Submit to skip ReportOptionCatalog.Attach.
        /// </summary>
        public bool KeepOptions { get; private set; }
        public void SetOptions(ReportOption yes, ReportOption different = null, ReportOption cancel = null)
        {
            Yes = yes; Different = different; Cancel = cancel; KeepOptions = true;
        }

        /// <summary>
        /// Number of submits merged into this queued event, starting at 1.
        /// </summary>
        public int Count { get; internal set; } = 1;
        public string Signature { get; internal set; } = "";
        public string CatalogAsk { get; internal set; } = "";

        public ReportEvent(ReportKind kind, ReportSource source, ReportReason reason, ReportFacts facts, long contextVersion = 0)
        {
            Kind = kind;
            Source = source;
            Reason = reason;
            Facts = facts;
            ContextVersion = contextVersion;
        }

        public bool HasOptions => Yes != null || Different != null || Cancel != null;
        /// <summary>
        /// A Blocked, NeedsHelp or Danger event with a reason is never empty, even when it carries
        /// no text or counts.
        /// </summary>
        public bool IsEmpty => Facts.Fact.Length == 0 && Facts.Progress.Length == 0 && Facts.Obstacle.Length == 0 && !Facts.HasNumbers
            && !(IsBlockKind(Kind) && Reason != ReportReason.None);
        internal static bool IsBlockKind(ReportKind kind) => kind == ReportKind.Blocked || kind == ReportKind.NeedsHelp || kind == ReportKind.Danger;
    }
}
