/*
 * Queues proactive companion reports, decides when one line may be spoken, and tracks at most one
 * open question raised by a spoken line. Submit stamps each event with times and a signature, then
 * snoozes, dedupes, supersedes, merges or queues it. Tick expires old state, applies pacing gates,
 * picks the highest-priority primary, folds the other eligible events into one built line and may
 * open a question. Answer classifies a reply against that question and either dispatches an option
 * intent, snoozes the source and reason, or explains a late reply. All times are caller-supplied
 * seconds, and non-finite times are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class ProactiveReportEngine
    {
        public enum SubmitResult : byte { Queued, Merged, Deduped, Snoozed, Announced, Disabled, Empty }

        public int Delivered { get; private set; }
        public int Deduped { get; private set; }
        public int Merged { get; private set; }
        /// <summary>
        /// Counts Tick calls that had eligible events but were held back by the context, the
        /// spacing gap, the per-minute cap or an open question.
        /// </summary>
        public int Held { get; private set; }
        public int Expired { get; private set; }
        public int Dropped { get; private set; }
        public int Superseded { get; private set; }
        public int SnoozedCount { get; private set; }
        /// <summary>
        /// Counts deliveries whose line combined more than one event.
        /// </summary>
        public int Folded { get; private set; }

        private readonly ReportPolicy policy;
        /// <summary>
        /// Kept in insertion order; Tick sorts a copy by priority and age when choosing what to
        /// speak.
        /// </summary>
        private readonly List<ReportEvent> pending = new List<ReportEvent>();
        /// <summary>
        /// Maps a signature to the time it was last spoken or announced, for deduping; it is
        /// bounded to 64 entries and also pruned of entries older than an hour.
        /// </summary>
        private readonly Dictionary<string, double> deliveredAt = new Dictionary<string, double>(StringComparer.Ordinal);
        // Per reason: "that", not "none right now" - so snoozing one cannot mute a different problem.
        private readonly Dictionary<int, double> snoozeUntil = new Dictionary<int, double>();
        /// <summary>
        /// Delivery times within the last 60 seconds, checked against MaxPerMinute.
        /// </summary>
        private readonly Queue<double> recent = new Queue<double>();
        private double lastDelivery = double.NegativeInfinity;
        /// <summary>
        /// Tick waits SettleSeconds after the latest queued submit, so a burst of events is spoken
        /// as one folded line.
        /// </summary>
        private double lastSubmit = double.NegativeInfinity;
        /// <summary>
        /// Increases on every delivery and every OpenQuestion, giving each line and question an id
        /// that replies can name as expectedVersion.
        /// </summary>
        private int version;
        private ReportQuestion question;
        /// <summary>
        /// With lastClosedAt, lets Answer explain a reply that arrives shortly after the question
        /// closed.
        /// </summary>
        private ReportClosed lastClosed = ReportClosed.None;
        private double lastClosedAt = double.NegativeInfinity;
        /// <summary>
        /// Time of the last delivery that included a Finished event; Submit uses it to mark
        /// failures that follow as secondary.
        /// </summary>
        private double lastFinishedAt = double.NegativeInfinity;
        // Signatures that carry a context version keep changing, so without a bound a long report loop
        // grows this table without limit. The oldest entries beyond the bound are forgotten.
        private const int MaximumRemembered = 64;
        /// <summary>
        /// Limits the hourly prune in Tick to one pass per 60 seconds.
        /// </summary>
        private double lastPrune = double.NegativeInfinity;
        private enum ReportClosed : byte
        {
            None = 0, Expired = 1, Stale = 2, Consumed = 3
        }
        // How long a closed window stays addressable: a late tap past this is just a normal message.
        private const double ClosedMemorySeconds = 300.0;
        // A failure right after a finish is scolding ("helped, then broke"), so they fold together.
        private const double FoldWindowSeconds = 30.0;
        // A secondary fact that outlived this on its own is noise, not extra information.
        private const double SecondaryLifetimeSeconds = 60.0;

        public ProactiveReportEngine(ReportPolicy policy = null)
        {
            this.policy = (policy ?? new ReportPolicy()).Normalized();
        }

        public ReportPolicy Policy => policy;
        public int PendingCount => pending.Count;
        public IReadOnlyList<ReportEvent> Pending => pending;
        public ReportQuestion Question => question;

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Source goes in the high byte and reason in the low byte, so Source 2 with Reason 5 gives
        /// 0x0205 = 517; Answer builds the same key inline when snoozing.
        /// </summary>
        private static int Key(ReportEvent e) => ((byte)e.Source << 8) | (byte)e.Reason;

        /// <summary>
        /// With Kind 3, Source 1 and Reason 4, a danger event signs as "3|1|4" in every context,
        /// while a heard event in context 7 signs as "3|1|4|7" and repeats once per context.
        /// </summary>
        private static string SignatureOf(ReportEvent e)
        {
            string baseKey = ((byte)e.Kind) + "|" + ((byte)e.Source) + "|" + ((byte)e.Reason);
            // These repeat once per context; a danger warning repeats by its reason alone.
            if (e.Kind == ReportKind.Heard || e.Kind == ReportKind.Threatened) return baseKey + "|" + e.ContextVersion;
            if (e.Kind == ReportKind.Danger) return baseKey;
            // Each new blocked condition or blocker progress must be able to announce.
            return baseKey + "|" + e.ContextVersion + "|" + e.Facts.Fact + "|" + e.Facts.Done + "/" + e.Facts.Total + "|" + e.Facts.Progress;
        }

        public SubmitResult Submit(ReportEvent e, double now)
        {
            // Null and non-finite input are rejected before the policy check, and emptiness is
            // checked only when the policy is enabled.
            if (e == null || !Finite(now)) return SubmitResult.Empty;
            if (!policy.Enabled) return SubmitResult.Disabled;
            if (e.IsEmpty) return SubmitResult.Empty;
            // A folding event becomes secondary when a Finished line was spoken within 30 seconds
            // or a primary Finished from another source is still queued; secondary events live
            // only 60 seconds and are never chosen as primary.
            if (e.FoldsWithRecent && (now - lastFinishedAt <= FoldWindowSeconds
                || pending.Any(p => p.Kind == ReportKind.Finished && !p.Secondary && p.Source != e.Source)))
                e.Secondary = true;
            e.CreatedAt = e.UpdatedAt = now;
            e.ExpiresAt = now + (e.Secondary ? SecondaryLifetimeSeconds : ReportPolicy.LifetimeSeconds(e.Kind));
            // Blocked and NeedsHelp events wait BlockHoldSeconds before they are eligible, which
            // leaves time for a Finished or superseding event to retire them first.
            e.EligibleAt = (e.Kind == ReportKind.Blocked || e.Kind == ReportKind.NeedsHelp) ? now + policy.BlockHoldSeconds : now;
            e.Signature = SignatureOf(e);

            // Snooze is keyed by source and reason alone, so it mutes every kind with that pair,
            // and it is checked before dedupe so the two are counted apart.
            if (snoozeUntil.TryGetValue(Key(e), out double quietUntil) && now < quietUntil)
            { SnoozedCount++; return SubmitResult.Snoozed; }

            // The window depends on the kind; because a danger signature has no context version, a
            // repeated danger is muted across contexts.
            if (deliveredAt.TryGetValue(e.Signature, out double lastShown) && now - lastShown < ReportPolicy.DedupeSeconds(e.Kind))
            { Deduped++; return SubmitResult.Deduped; }

            // A completion retires the unanswered problems of its source; a superseding event also those of its context.
            if (e.Kind == ReportKind.Finished || e.SupersedesBlocked)
                Superseded += pending.RemoveAll(p => (p.Kind == ReportKind.Blocked || p.Kind == ReportKind.NeedsHelp)
                    && ((e.SupersedesBlocked && p.ContextVersion == e.ContextVersion) || p.Source == e.Source));

            // A merged repeat changes only Count and UpdatedAt on the queued event, so its
            // creation, eligibility and expiry times stay as first set.
            ReportEvent existing = pending.Find(p => p.Signature == e.Signature);
            if (existing != null)
            {
                existing.Count++;
                existing.UpdatedAt = now;
                Merged++;
                // A standing problem keeps the newest facts of its repeats.
                if (ReportEvent.IsBlockKind(existing.Kind) && e.Facts.Fact.Length > 0) existing.Facts = e.Facts;
                return SubmitResult.Merged;
            }
            // Options are attached only after dedupe and merge, so only events that are queued or
            // announced get catalog options.
            if (!e.KeepOptions) ReportOptionCatalog.Attach(e);

            // An announced event is recorded as delivered so its repeats dedupe, but it is not
            // queued and does not restart the settle timer.
            if (e.Announced)
            {
                RememberDelivered(e.Signature, now);
                return SubmitResult.Announced;
            }

            pending.Add(e);
            lastSubmit = now;
            // Eviction removes the lowest-priority and then the oldest event, which can be the
            // event just added when its kind ranks lowest.
            while (pending.Count > policy.MaxPending)
            {
                ReportEvent dropped = pending.OrderBy(p => ReportPolicy.Priority(p.Kind)).ThenBy(p => p.CreatedAt).First();
                pending.Remove(dropped);
                Dropped++;
            }
            return SubmitResult.Queued;
        }

        /// <summary>
        /// Keeps the 64 newest signatures: with 65 entries, the one with the earliest time is
        /// removed.
        /// </summary>
        private void RememberDelivered(string signature, double now)
        {
            deliveredAt[signature] = now;
            if (deliveredAt.Count <= MaximumRemembered) return;
            foreach (string stale in deliveredAt.OrderBy(p => p.Value).Take(deliveredAt.Count - MaximumRemembered).Select(p => p.Key).ToArray())
                deliveredAt.Remove(stale);
        }

        // Forget queued problems that no longer match the current context.
        public void Retire(long currentContextVersion, double now)
        {
            int removed = pending.RemoveAll(p => (p.Kind == ReportKind.Blocked || p.Kind == ReportKind.NeedsHelp) && p.ContextVersion != currentContextVersion);
            Superseded += removed;
            if (question != null && question.ContextVersion != currentContextVersion)
                Close(ReportClosed.Stale, now);
        }

        public void SupersedeSource(ReportSource source)
        {
            Superseded += pending.RemoveAll(p => p.Source == source);
        }

        public void SupersedeKind(ReportKind kind)
        {
            Superseded += pending.RemoveAll(p => p.Kind == kind);
        }

        /// <summary>
        /// Counters, version, lastClosedAt, lastFinishedAt and lastPrune survive a Clear, so ids
        /// are not reused; because lastClosed resets, a later reply gets NoQuestion.
        /// </summary>
        public void Clear()
        {
            pending.Clear();
            question = null;
            lastClosed = ReportClosed.None;
            recent.Clear();
            deliveredAt.Clear();
            snoozeUntil.Clear();
            lastDelivery = double.NegativeInfinity;
            lastSubmit = double.NegativeInfinity;
        }

        // Composes at most one line for the caller to speak.
        public ReportDelivery Tick(double now, in ReportContext context, ActivityStatusPresenter.Translate translate)
        {
        if (!Finite(now)) return null;
            // The question is expired first, so a question that is already over no longer holds
            // back non-urgent lines.
            ExpireQuestion(now);
            if (!policy.Enabled)
            {
                // While disabled, queued events are discarded rather than kept for later.
                if (pending.Count > 0) pending.Clear();
                return null;
            }

            Expired += pending.RemoveAll(p => now >= p.ExpiresAt);
            if (snoozeUntil.Count > 0)
                foreach (int key in snoozeUntil.Where(p => now >= p.Value).Select(p => p.Key).ToArray())
                    snoozeUntil.Remove(key);
            // This hourly prune is separate from the 64-entry bound in RememberDelivered.
            if (deliveredAt.Count > 0 && now - lastPrune >= SecondaryLifetimeSeconds)
            {
                lastPrune = now;
                foreach (string signature in deliveredAt.Where(p => now - p.Value > 3600.0).Select(p => p.Key).ToArray())
                    deliveredAt.Remove(signature);
            }
            if (pending.Count == 0) return null;

            var eligible = pending.Where(p => now >= p.EligibleAt).ToList();
            // With SettleSeconds 2 and submits at 10.0 and 11.5, nothing is spoken before 13.5.
            if (eligible.Count == 0 || now - lastSubmit < policy.SettleSeconds) return null;

            if (!context.CanSpeak(policy)) { Held++; return null; }

            // An event counts as urgent when it is primary with priority of at least 80. Urgency
            // shortens the gap to the smaller interval, so Min 20 and Urgent 5 give 5, and it
            // ignores an open question but not the per-minute cap.
            bool urgent = eligible.Any(p => !p.Secondary && ReportPolicy.Priority(p.Kind) >= 80);
            double gap = urgent ? System.Math.Min(policy.MinIntervalSeconds, policy.UrgentIntervalSeconds) : policy.MinIntervalSeconds;
            if (now - lastDelivery < gap) { Held++; return null; }
            while (recent.Count > 0 && now - recent.Peek() > 60.0) recent.Dequeue();
            if (recent.Count >= policy.MaxPerMinute) { Held++; return null; }
            if (!urgent && question != null && question.IsOpen(now)) { Held++; return null; }

            eligible = eligible.OrderByDescending(p => ReportPolicy.Priority(p.Kind)).ThenBy(p => p.CreatedAt).ToList();
            // A fact that only trails a fresher one is dropped, never shown on its own.
            ReportEvent primary = eligible.FirstOrDefault(p => !p.Secondary);
            // When every eligible event is secondary, nothing is spoken and those events stay
            // queued until their 60-second lifetime ends.
            if (primary == null) return null;
            // Events carrying their own Yes option are not folded in; they stay queued to be
            // spoken, and to ask, on their own later.
            List<ReportEvent> additional = eligible.Where(p => !ReferenceEquals(p, primary) && p.Yes == null).ToList();
            var batch = new List<ReportEvent> { primary };
            batch.AddRange(additional);

            string line = ReportTextBuilder.Build(primary, additional, policy.MaxChars, translate, out bool opens);
            // The batch leaves the queue before the empty-text check, so an empty line discards it
            // without recording a delivery.
            foreach (ReportEvent item in batch) pending.Remove(item);
            if (line.Length == 0) return null;

            foreach (ReportEvent item in batch) RememberDelivered(item.Signature, now);
            // A new line replaces any open question, which closes as Stale.
            if (question != null) Close(ReportClosed.Stale, now);

            ReportQuestion openedQuestion = null;
            version++;
            if (opens)
            {
                openedQuestion = new ReportQuestion(version, primary, now, policy.AnswerWindowSeconds);
                question = openedQuestion;
            }

            lastDelivery = now;
            recent.Enqueue(now);
            Delivered++;
            if (batch.Count > 1) Folded++;
            if (batch.Any(p => p.Kind == ReportKind.Finished)) lastFinishedAt = now;
            return new ReportDelivery(line, version, primary, batch.Count, openedQuestion);
        }

        // Opens a question for an event that spoke no line of its own.
        public ReportQuestion OpenQuestion(ReportSource source, ReportReason reason, long contextVersion, ReportOption yes, double now)
        {
            var host = new ReportEvent(ReportKind.NeedsHelp, source, reason, new ReportFacts("-"), contextVersion);
            host.SetOptions(yes);
            if (question != null) Close(ReportClosed.Stale, now);
            version++;
            question = new ReportQuestion(version, host, now, policy.AnswerWindowSeconds);
            return question;
        }

        /// <summary>
        /// Version 0 matches any open question; consumed decides whether a later reply hears
        /// "closed" or "stale".
        /// </summary>
        public bool CloseQuestion(double now, int version = 0, bool consumed = false)
        {
            if (question == null || (version != 0 && question.Version != version)) return false;
            Close(consumed ? ReportClosed.Consumed : ReportClosed.Stale, now);
            return true;
        }

        private void ExpireQuestion(double now)
        {
            if (question != null && !question.IsOpen(now)) Close(ReportClosed.Expired, now);
        }

        /// <summary>
        /// The closure kind and time let Answer explain replies that arrive within 300 seconds.
        /// </summary>
        private void Close(ReportClosed how, double now)
        {
            question = null;
            lastClosed = how;
            lastClosedAt = now;
        }

        public ReportAnswer Answer(string text, double now, long currentContextVersion, ActivityStatusPresenter.Translate translate, int expectedVersion = 0)
        {
            string T(string key) => ProactiveReportTexts.Text(translate, key);
            ReportReplyKind reply = ReportReplyClassifier.Classify(text, out bool strong);
            // Non-replies return before expiry runs, so ordinary chat never changes the question
            // state.
            if (reply == ReportReplyKind.None || !Finite(now)) return ReportAnswer.Of(ReportAnswerKind.NotAReply, "", 0);
            ExpireQuestion(now);
            if (question == null)
            {
                // A cancel with no open question needs no late explanation.
                if (reply == ReportReplyKind.Cancel) return ReportAnswer.Of(ReportAnswerKind.NoQuestion, "", 0);
                // After a close at 100, a reply at 350 gets the expired, stale or closed notice,
                // while a reply at 401 gets NoQuestion.
                if (lastClosed == ReportClosed.None || now - lastClosedAt > ClosedMemorySeconds)
                    return ReportAnswer.Of(ReportAnswerKind.NoQuestion, "", 0);
                switch (lastClosed)
                {
                    case ReportClosed.Expired: return ReportAnswer.Of(ReportAnswerKind.Expired, T("report.ans.expired"), 0);
                    case ReportClosed.Stale: return ReportAnswer.Of(ReportAnswerKind.Stale, T("report.ans.stale"), 0);
                    default: return ReportAnswer.Of(ReportAnswerKind.Closed, T("report.ans.closed"), 0);
                }
            }
            ReportQuestion open = question;
            if (open.ContextVersion != currentContextVersion)
            {
                Close(ReportClosed.Stale, now);
                return ReportAnswer.Of(ReportAnswerKind.Stale, T("report.ans.stale"), open.Version);
            }
            // A mismatched version answers stale but leaves the current question open.
            if (expectedVersion != 0 && expectedVersion != open.Version)
                return ReportAnswer.Of(ReportAnswerKind.Stale, T("report.ans.stale"), open.Version);
            if (reply == ReportReplyKind.Ambiguous) return ReportAnswer.Of(ReportAnswerKind.Ambiguous, T("report.ans.ambiguous"), open.Version);

            switch (reply)
            {
                case ReportReplyKind.Yes:
                    if (open.Yes == null) return ReportAnswer.Of(ReportAnswerKind.NoAction, T("report.ans.no_action"), open.Version);
                    // A risky option needs a strong reply: "ок" alone is weak, so it returns
                    // NeedExplicitYes and the question stays open.
                    if (open.Yes.Risky && !strong) return ReportAnswer.Of(ReportAnswerKind.NeedExplicitYes, T("report.ans.explicit"), open.Version);
                    return Consume(open, open.Yes, now);
                case ReportReplyKind.Different:
                    if (open.Different == null) return ReportAnswer.Of(ReportAnswerKind.NoAlternative, T("report.ans.no_alt"), open.Version);
                    if (open.Different.Risky && !strong) return ReportAnswer.Of(ReportAnswerKind.NeedExplicitYes, T("report.ans.explicit"), open.Version);
                    return Consume(open, open.Different, now);
                case ReportReplyKind.Cancel:
                    // An explicit cancel is always accepted, even without a cancel option.
                    if (open.Cancel != null) return Consume(open, open.Cancel, now);
                    Close(ReportClosed.Consumed, now);
                    return ReportAnswer.Of(ReportAnswerKind.Withdrawn, T("report.ans.withdrawn"), open.Version);
                case ReportReplyKind.Later:
                    // Until this time, Submit returns Snoozed for any event with the same source
                    // and reason.
                    snoozeUntil[((byte)open.Source << 8) | (byte)open.Reason] = now + policy.SnoozeSeconds;
                    Close(ReportClosed.Consumed, now);
                    return ReportAnswer.Of(ReportAnswerKind.Snoozed, T("report.ans.snoozed"), open.Version);
                // No, and any other recognised kind, closes the question as consumed with a
                // decline.
                default:
                    Close(ReportClosed.Consumed, now);
                    return ReportAnswer.Of(ReportAnswerKind.Declined, T("report.ans.declined"), open.Version);
            }
        }

        /// <summary>
        /// The engine only closes the question; the returned intent is for the caller to dispatch.
        /// </summary>
        private ReportAnswer Consume(ReportQuestion q, ReportOption option, double now)
        {
            Close(ReportClosed.Consumed, now);
            return new ReportAnswer(ReportAnswerKind.Dispatch, option.Intent, q.Version, "");
        }
    }
}
