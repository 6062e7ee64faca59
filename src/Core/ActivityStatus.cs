/*
 * Turns a snapshot of companion facts into one displayed activity status, then smooths how that
 * status changes over time. The classifier walks the facts in a fixed priority order: ownership,
 * readiness and retreat come first, then danger, conversation, recovery and weather, then task
 * blockers, and finally the intent. It returns an immutable status stamped with the caller's time.
 * The tracker passes each classification through stall detection and then hysteresis. Stall
 * detection wraps a blocking reason as stuck once it lasts past a per-reason limit without
 * progress. Hysteresis holds the shown status for minimum and confirmation times unless the new
 * reason is urgent. An earlier time than the last one resets the tracker.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Immutable apart from Since, which the tracker's hysteresis overwrites when it adopts a
    /// status; Detail always passes through ActivityStatusTexts.Clean on construction.
    /// </summary>
    public sealed class ActivityStatus
    {
        public const int MaximumDetail = 160;
        public ActivityReason Reason { get; }
        public ActivityReason Underlying { get; }
        public ActivityCause Cause { get; }
        public ActivityTask Task { get; }
        public ActivityWeatherNote Weather { get; }
        public string Detail { get; }
        public bool MayContinueTask { get; }
        public bool TaskPreserved { get; }
        public double Since { get; internal set; }
        /// <summary>
        /// A stuck status reports the reason it is stuck in, so one stuck while NoPathToTarget
        /// yields "stuck:" followed by the code of NoPathToTarget.
        /// </summary>
        public string Code => Reason == ActivityReason.Stuck ? "stuck:" + ActivityStatusTexts.CodeOf(Underlying) : ActivityStatusTexts.CodeOf(Reason);
        /// <summary>
        /// The reason beneath a stuck wrapper, otherwise the reason itself.
        /// </summary>
        public ActivityReason Effective => Reason == ActivityReason.Stuck ? Underlying : Reason;
        internal ActivityStatus(ActivityReason reason, ActivityReason underlying, ActivityCause cause, ActivityTask task,
            ActivityWeatherNote weather, string detail, bool mayContinue, bool preserved, double since)
        { Reason = reason; Underlying = underlying; Cause = cause; Task = task; Weather = weather;
          Detail = ActivityStatusTexts.Clean(detail); MayContinueTask = mayContinue; TaskPreserved = preserved; Since = since; }
        /// <summary>
        /// Copies every field except the detail and the time.
        /// </summary>
        internal ActivityStatus WithDetail(string detail, double since) =>
            new ActivityStatus(Reason, Underlying, Cause, Task, Weather, detail, MayContinueTask, TaskPreserved, since);
        /// <summary>
        /// Moves the current reason into Underlying and forces MayContinueTask to false, so a stuck
        /// status never lets the task continue; the previous Underlying is dropped.
        /// </summary>
        internal ActivityStatus AsStuck(double since) =>
            new ActivityStatus(ActivityReason.Stuck, Reason, Cause, Task, Weather, Detail, false, TaskPreserved, since);
    }

    /// <summary>Priority order is recovery/safety over productive wording.</summary>
    public static class ActivityStatusClassifier
    {
        /// <summary>
        /// The first matching check wins. Every return goes through the local A, which fills
        /// Underlying with Unknown and shares the detail, task, preserved flag and now.
        /// </summary>
        public static ActivityStatus Classify(in ActivityFacts f, double now = 0d)
        {
            string detail = f.Detail ?? "";
            var task = f.Task;
            // True when a task is set under Task intent, or when the task was suspended; it rides
            // on every status, even OwnershipLost.
            bool preserved = (task != ActivityTask.None && f.Intent == ActivityIntent.Task) || f.TaskSuspended;
            // Cause used only when a Resting status is produced; seated at a fire outranks
            // sheltered.
            var b = f.RestingSeated ? ActivityCause.RestSeatedAtFire : f.RestingSheltered ? ActivityCause.RestSheltered : ActivityCause.None;
            if (!f.OwnershipHeld) return A(ActivityReason.OwnershipLost);
            if (!f.ExecutorReady) return A(ActivityReason.ExecutorNotReady);
            if (f.Intent == ActivityIntent.Retreat) return A(ActivityReason.Retreating);
            // Danger causes are tried in this order. Recent damage counts only when recovery is
            // also required; damage alone falls through to the later checks.
            var c = f.VisibleThreat ? ActivityCause.VisibleThreat : f.Freezing ? ActivityCause.Freezing :
                f.Hazard ? ActivityCause.Hazard : f.WaterWithoutFooting ? ActivityCause.WaterWithoutFooting :
                f.RecentDamage && f.RecoveryRequired ? ActivityCause.RecentDamage : ActivityCause.None;
            if (c != ActivityCause.None) return A(ActivityReason.PausedForDanger, c);
            if (f.PlayerAnswerPending) return A(ActivityReason.WaitingForPlayerAnswer);
            if (f.ConversationOpen) return A(ActivityReason.ConversationOpen);
            // Recovery ranks above weather and task blockers.
            if (f.RecoveryRequired)
            {
                if (!f.ShelterKnown || f.ShelterPathBlocked) {
                    // A blocked path is named first. NoHealingFood applies only when vitals are
                    // critical and no healing food is held; otherwise the cause is NoKnownShelter.
                    var cause = f.ShelterPathBlocked ? ActivityCause.ShelterPathBlocked :
                        (f.CriticalVitals && !f.HasHealingFood ? ActivityCause.NoHealingFood : ActivityCause.NoKnownShelter);
                    return A(ActivityReason.NoShelterAvailable, cause, mayContinue: !f.CriticalVitals);
                }
                // With critical vitals neither outcome allows the task to continue.
                return A(f.RestingSafely ? ActivityReason.Resting : ActivityReason.RecoveringVitals,
                    f.RestingSafely ? b : ActivityCause.None, mayContinue: !f.CriticalVitals);
            }
            // Explicit override may lift weather shelter only.
            bool weatherBreak = f.ShelterRequired && !f.MayContinueDespiteWeather;
            // Every weather outcome allows the task to continue.
            if (weatherBreak)
            {
                if (!f.ShelterKnown || f.ShelterPathBlocked) return A(ActivityReason.NoShelterAvailable, f.ShelterPathBlocked ? ActivityCause.ShelterPathBlocked : ActivityCause.NoKnownShelter, mayContinue: true);
                if (f.RestingSafely) return A(ActivityReason.Resting, b, mayContinue: true);
                // Wet and not cold gives RecoveringFromWet; any cold, including wet and cold,
                // gives RecoveringFromCold.
                return A(f.Wet && !f.Cold ? ActivityReason.RecoveringFromWet : ActivityReason.RecoveringFromCold, mayContinue: true);
            }
            if (f.InventoryOverweight || f.CapacityRefused) return A(ActivityReason.InventoryFullOrOverweight);
            if (f.ToolMissing || f.ToolBroken) return A(ActivityReason.NoToolOrToolBroken);
            if (f.PathBlocked) return A(ActivityReason.NoPathToTarget);
            if (f.StrikeBlocked) return A(ActivityReason.StrikeObstructed,
                f.StrikeBlockedByTerrain ? ActivityCause.TerrainInLine : ActivityCause.SolidInLine, mayContinue: true);
            // Search has exhausted its bounded area; do not keep saying "working"/"finding" as if something is imminent.
            if (f.NothingFound) return A(ActivityReason.NothingFoundInCheckedArea);
            if (f.TaskFinished) return A(ActivityReason.TaskFinished);
            // Guard and Stay intents skip the commander check and fall through to their own
            // statuses.
            if (!f.CommanderPresent && f.Intent != ActivityIntent.Guard && f.Intent != ActivityIntent.Stay)
                return A(ActivityReason.CommanderAway);
            // A weather note appears only when shelter was required but the override allowed
            // continuing; it follows the same wet/cold rule as above.
            var weather = f.ShelterRequired && f.MayContinueDespiteWeather ? (f.Wet && !f.Cold ? ActivityWeatherNote.Wet : ActivityWeatherNote.Cold) : ActivityWeatherNote.None;
            // Safe resting outranks every intent.
            if (f.RestingSafely) return A(ActivityReason.Resting, b, mayContinue: true);
            switch (f.Intent)
            {
                case ActivityIntent.Stay: return A(ActivityReason.WaitingForCommand, f.WaitingSeated ? ActivityCause.WaitSeated : ActivityCause.None, mayContinue: true, weather: weather);
                case ActivityIntent.Guard: return A(ActivityReason.Guarding, mayContinue: true, weather: weather);
                case ActivityIntent.Follow: return A(ActivityReason.FollowingPlayer, mayContinue: true, weather: weather);
                case ActivityIntent.Task: return A(ActivityReason.Working, mayContinue: true, weather: weather);
                // Any other intent, including none, gives Unknown with continuation disallowed.
                default: return A(ActivityReason.Unknown);
            }
            ActivityStatus A(ActivityReason reason, ActivityCause cause = ActivityCause.None, bool mayContinue = false,
                ActivityWeatherNote weather = ActivityWeatherNote.None)
                => new ActivityStatus(reason, ActivityReason.Unknown, cause, task, weather, detail, mayContinue, preserved, now);
        }
    }

    /// <summary>
    /// All values are seconds; Default gives 1.5 minimum display, 0.6 confirmation, 3 danger hold
    /// and 3 productive reset.
    /// </summary>
    public readonly struct ActivityTiming
    {
        public double MinDisplaySeconds { get; }
        public double ConfirmSeconds { get; }
        public double DangerHoldSeconds { get; }
        public double ProductiveResetSeconds { get; }
        public ActivityTiming(double minDisplay, double confirm, double dangerHold, double productiveReset)
        { MinDisplaySeconds = minDisplay; ConfirmSeconds = confirm; DangerHoldSeconds = dangerHold; ProductiveResetSeconds = productiveReset; }
        public static ActivityTiming Default => new ActivityTiming(1.5d, 0.6d, 3d, 3d);
    }

    /// <summary>
    /// Keeps state across Update calls, and the first Update adopts its status directly.
    /// </summary>
    public sealed class ActivityStatusTracker
    {
        private readonly ActivityTiming timing;
        private ActivityStatus current;
        /// <summary>
        /// Candidate reason and cause waiting to replace current, and when it was first seen.
        /// </summary>
        private ActivityReason candidate;
        private ActivityCause candidateCause = ActivityCause.None;
        private double candidateSince;
        /// <summary>
        /// Stays set until progress, a long enough productive run, or a reason without a stuck
        /// limit clears it.
        /// </summary>
        private bool stuckLatched;
        /// <summary>
        /// Used only to detect time running backwards.
        /// </summary>
        private double lastNow = double.NegativeInfinity;
        /// <summary>
        /// NaN means no stall is being timed.
        /// </summary>
        private double stallStart = double.NaN;
        /// <summary>
        /// Start of the current unbroken productive run; NaN when none.
        /// </summary>
        private double productiveSince = double.NaN;
        public ActivityStatusTracker() : this(ActivityTiming.Default) { }
        public ActivityStatusTracker(ActivityTiming timing) { this.timing = timing; }
        public ActivityStatus Current => current;
        public bool Stuck => current != null && current.Reason == ActivityReason.Stuck;
        public void Reset()
        { current = null; candidate = ActivityReason.Unknown; candidateCause = ActivityCause.None; stallStart = productiveSince = double.NaN; stuckLatched = false; lastNow = double.NegativeInfinity; }
        /// <summary>
        /// A result of zero means the reason never turns stuck. That holds for every reason not
        /// listed here, including Working, FollowingPlayer, Guarding, OwnershipLost and Stuck
        /// itself.
        /// </summary>
        public static double StuckAfterSeconds(ActivityReason reason)
        {
            switch (reason)
            {
                case ActivityReason.RecoveringFromCold:
                case ActivityReason.RecoveringFromWet: return 60d;
                case ActivityReason.RecoveringVitals: return 90d;
                case ActivityReason.Resting: return 300d;
                case ActivityReason.NoShelterAvailable: return 45d;
                case ActivityReason.PausedForDanger: return 120d;
                case ActivityReason.NoPathToTarget: return 30d;
                case ActivityReason.NoToolOrToolBroken: return 30d;
                case ActivityReason.InventoryFullOrOverweight: return 30d;
                case ActivityReason.NothingFoundInCheckedArea: return 30d;
                case ActivityReason.StrikeObstructed: return 60d;
                case ActivityReason.WaitingForPlayerAnswer: return 180d;
                case ActivityReason.ExecutorNotReady: return 60d;
                case ActivityReason.Unknown: return 120d;
                default: return 0d;
            }
        }
        private static bool Productive(ActivityReason reason) => reason == ActivityReason.Working || reason == ActivityReason.FollowingPlayer;
        /// <summary>
        /// Urgent reasons skip the confirmation delay in Hysteresis.
        /// </summary>
        private static bool Urgent(ActivityReason reason) => reason == ActivityReason.PausedForDanger || reason == ActivityReason.OwnershipLost ||
            reason == ActivityReason.ExecutorNotReady || reason == ActivityReason.Retreating || reason == ActivityReason.Stuck;
        public ActivityStatus Update(double now, in ActivityFacts facts)
        {
            // With a non-finite time, state is left untouched and the current status is returned;
            // when none exists, a fresh classification at time 0 is returned without being stored.
            if (double.IsNaN(now) || double.IsInfinity(now)) return current ?? ActivityStatusClassifier.Classify(in facts, 0d);
            // A drop of more than a millisecond clears all state; smaller jitter is tolerated.
            if (now + 0.001d < lastNow) Reset();
            lastNow = now;
            var shown = ActivityStatusClassifier.Classify(in facts, now);
            // Stall timing begins on the first limited reason and restarts on every progress.
            // Example: NoPathToTarget first seen at 100 with no progress latches stuck at 130.
            // Switching between two limited reasons keeps the same start, measured against the new
            // reason's limit.
            double p = StuckAfterSeconds(shown.Reason);
            if (p > 0d)
            {
                if (double.IsNaN(stallStart) || facts.Progress) { stallStart = now; stuckLatched = false; }
                // Clearing this means a productive run must be unbroken to count.
                productiveSince = double.NaN;
                if (!stuckLatched && now - stallStart >= p) stuckLatched = true;
            }
            else if (Productive(shown.Reason))
            {
                if (double.IsNaN(productiveSince)) productiveSince = now;
                // Only 3 unbroken productive seconds clear the stall. If stalled from 100,
                // productive from 120 to 121 and blocked again at 122, elapsed time still counts
                // from 100.
                if (now - productiveSince >= timing.ProductiveResetSeconds) { stallStart = double.NaN; stuckLatched = false; }
            }
            else { stallStart = productiveSince = double.NaN; stuckLatched = false; }
            // The stuck wrapper is applied only while the reason has a limit.
            var target = p > 0d && stuckLatched ? shown.AsStuck(now) : shown;
            return Hysteresis(now, target);
        }
        private ActivityStatus Hysteresis(double now, ActivityStatus shown)
        {
            // Nothing shown yet, so the status is adopted at once.
            if (current == null) { shown.Since = now; current = shown; return current; }
            // Same reason, underlying and cause: fresh task, weather and detail are taken but the
            // original Since is kept so age keeps growing, and any pending candidate is dropped.
            if (shown.Reason == current.Reason && shown.Underlying == current.Underlying && shown.Cause == current.Cause)
            { candidate = ActivityReason.Unknown; current = new ActivityStatus(shown.Reason, shown.Underlying, shown.Cause, shown.Task, shown.Weather, shown.Detail, shown.MayContinueTask, shown.TaskPreserved, current.Since); return current; }
            double age = now - current.Since;
            bool leaveDanger = current.Reason == ActivityReason.PausedForDanger && shown.Reason != ActivityReason.PausedForDanger;
            // Urgent reasons switch immediately, except when leaving danger. Danger shown since 10
            // and Stuck arriving at 11 waits until 13 under default timing.
            if (Urgent(shown.Reason) && (!leaveDanger || age >= timing.DangerHoldSeconds)) { shown.Since = now; current = shown; candidate = ActivityReason.Unknown; return current; }
            // Any change of reason or cause restarts the confirmation clock.
            if (candidate != shown.Reason || candidateCause != shown.Cause) { candidate = shown.Reason; candidateCause = shown.Cause; candidateSince = now; }
            double holdNeeded = leaveDanger ? timing.DangerHoldSeconds : timing.MinDisplaySeconds;
            // Both conditions must hold. Under default timing, with current since 0 and a
            // candidate first seen at 1.0, the switch happens near 1.6, since at 1.5 the candidate
            // has only 0.5 seconds.
            if (age >= holdNeeded && now - candidateSince >= timing.ConfirmSeconds) { shown.Since = now; current = shown; candidate = ActivityReason.Unknown; return current; }
            return current;
        }
    }
}
