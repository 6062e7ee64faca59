/*
 * Tracks how long the commander has been quiet, and drives one automatic work session from start
 * to end. AutoWorkIdleClock turns a stream of timed updates into a quiet duration, restarting
 * whenever updates pause or time runs backward. AutoWorkSession is started with Begin, then fed
 * one AutoWorkProgress per tick through Step. Step returns None while the work continues, and
 * otherwise returns the AutoWorkEnd. Every ending goes through Close, which marks the session
 * inactive and may record a success or failure in the AutoWorkLedger under the session's lane.
 * Clear drops the session without touching the ledger.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // How long the commander has been quiet. A gap between updates longer than
    // MaximumGapSeconds starts the count again.
    public sealed class AutoWorkIdleClock
    {
        public const double MaximumGapSeconds = 1.5d;

        /// <summary>
        /// NaN in both fields means no reading yet, so the next Update counts as coming after a gap
        /// and starts counting from its own time.
        /// </summary>
        double last = double.NaN;
        double since = double.NaN;

        public void Reset()
        {
            last = double.NaN;
            since = double.NaN;
        }

        /// <summary>
        /// Returns seconds of unbroken quiet, capped at one day. Example: quiet updates at 10, 11
        /// and 12 return 0, 1 and 2. A quiet update at 14 comes after a 2-second gap, so the count
        /// restarts there and returns 0.
        /// </summary>
        public float Update(double now, bool quiet)
        {
            if (double.IsNaN(now) || double.IsInfinity(now))
            {
                Reset();
                return 0f;
            }

            // Computed before last is overwritten. A clock that goes backward counts as a gap,
            // just as a long pause does.
            bool gap = double.IsNaN(last) || now < last || now - last > MaximumGapSeconds;
            last = now;
            if (!quiet)
            {
                since = double.NaN;
                return 0f;
            }

            if (gap || double.IsNaN(since)) since = now;
            return (float)Math.Min(now - since, 86400d);
        }

        // Starts the clock as if the commander had already been quiet for `seconds`.
        public void Prime(double now, float seconds)
        {
            if (double.IsNaN(now) || double.IsInfinity(now)) return;
            last = now;
            // A negative or NaN seconds primes zero quiet. The primed time carries over only if
            // the next Update is quiet and comes within MaximumGapSeconds. For example, Prime(100,
            // 20) followed by Update(101, true) returns 21.
            since = now - Math.Max(0f, float.IsNaN(seconds) ? 0f : seconds);
        }
    }

    public sealed class AutoWorkSession
    {
        // A task interrupted before this ran too briefly to count.
        public const double MinimumUsefulSeconds = 15d;

        // How long a task may work for when the caller does not say.
        public const double DefaultMaximumSeconds = 300d;

        public const double WalkSeconds = 180d;
        public const double RestSeconds = 300d;
        public const double CookSeconds = 1800d;
        public const double FishSeconds = 900d;
        public const double RefuelSeconds = 900d;
        public const double TendSeconds = 2400d;
        public const double CollectSeconds = 900d;
        public const double RepairBaseSeconds = 600d;
        public const double KeepStockSeconds = 1500d;

        public bool Active { get; private set; }
        public AutoWorkKind Kind { get; private set; }
        public AutoWorkKind Then { get; private set; }
        public long Stamp { get; private set; }
        public int Lane { get; private set; }
        /// <summary>
        /// StartedAt, Stamp, Units and MaximumSeconds keep their values after Clear or Close; only
        /// Begin replaces them.
        /// </summary>
        public double StartedAt { get; private set; }
        public int Units { get; private set; }
        public double MaximumSeconds { get; private set; } = DefaultMaximumSeconds;

        public AutoWorkKind Subject { get { return Kind == AutoWorkKind.ReturnHome ? Then : Kind; } }

        public static bool EndsWhenCommanderLeaves(AutoWorkKind kind)
            => kind == AutoWorkKind.Rest
            || kind == AutoWorkKind.Deposit
            || kind == AutoWorkKind.CookStock
            || kind == AutoWorkKind.Refuel
            || kind == AutoWorkKind.TendSmelter
            || kind == AutoWorkKind.Collect
            || kind == AutoWorkKind.RepairBase
            || kind == AutoWorkKind.KeepStock;

        public static bool WalksBackToPost(AutoWorkKind kind)
            => kind == AutoWorkKind.Rest
            || kind == AutoWorkKind.Deposit
            || kind == AutoWorkKind.CookStock
            || kind == AutoWorkKind.Refuel
            || kind == AutoWorkKind.TendSmelter
            || kind == AutoWorkKind.Collect
            || kind == AutoWorkKind.RepairBase
            || kind == AutoWorkKind.KeepStock;

        // A fresh session discards anything unfinished rather than guessing how it ended.
        public void Begin(AutoWorkKind kind, AutoWorkKind then, double now, long stamp, int units,
            double maximumSeconds, int lane = 0)
        {
            // Beginning with AutoWorkKind.None leaves the session inactive, so Step returns None
            // until a real kind begins.
            Active = kind != AutoWorkKind.None;
            Kind = kind;
            Then = then;
            StartedAt = now;
            Stamp = stamp;
            Units = Math.Max(0, units);
            // A lane outside 0 to LaneCount-1 falls back to lane 0. For the budget below, 20 or
            // NaN becomes 300, 5000 or infinity becomes 3600, and 120 stays 120.
            Lane = (lane < 0 || lane >= AutoWorkLedger.LaneCount) ? 0 : lane;
            // An unusable budget falls back to the session's own default.
            MaximumSeconds = double.IsNaN(maximumSeconds) || maximumSeconds < 30d
                ? DefaultMaximumSeconds
                // Bounded above too: a degenerate figure must not park a session indefinitely.
                : Math.Min(maximumSeconds, 3600d);
        }

        // Drops the marker WITHOUT recording an outcome.
        public void Clear()
        {
            Active = false;
            Kind = AutoWorkKind.None;
            Then = AutoWorkKind.None;
            Lane = 0;
        }

        AutoWorkEnd Close(AutoWorkEnd end, AutoWorkLedger ledger, double now, bool credit, bool penalty)
        {
            // Subject is read first, so a ReturnHome session is credited or penalised under the
            // job it carried rather than under ReturnHome.
            var subject = Subject;
            Active = false;
            if (ledger != null)
            {
                // Penalty wins over credit. A failure counts against the session's own lane, while
                // a success sets the kind-wide cooldown on lane 0 and clears that lane's streak.
                if (penalty) ledger.NoteFailure(subject, now, Lane);
                else if (credit) ledger.NoteSuccess(subject, now, Lane);
            }
            return end;
        }

        public AutoWorkEnd Step(in AutoWorkProgress p, AutoWorkLedger ledger)
        {
            if (!Active) return AutoWorkEnd.None;

            // Seconds since the session began.
            var time = p.Now - StartedAt;
            // A NaN elapsed time, or a clock earlier than StartedAt, ends the session as an
            // interruption with no ledger entry.
            if (double.IsNaN(time) || time < 0d) return Close(AutoWorkEnd.Interrupted, ledger, p.Now, false, false);

            // Revocation, danger and the commander leaving are checked before any kind-specific
            // rule. They therefore override a finished or timed-out task and never cost a failure.
            if (p.Revoked) return Close(AutoWorkEnd.Interrupted, ledger, p.Now, false, false);

            if (p.Danger) return Close(AutoWorkEnd.Interrupted, ledger, p.Now, false, false);
            // Fish, GatherWood, GatherStone and ReturnHome keep going when the commander leaves.
            if (p.CommanderLeft && EndsWhenCommanderLeaves(Kind))
                return Close(AutoWorkEnd.Interrupted, ledger, p.Now, false, false);

            switch (Kind)
            {
                case AutoWorkKind.ReturnHome:
                    if (p.CommandReplaced) return Close(AutoWorkEnd.Interrupted, ledger, p.Now, false, false);
                    // Arriving home records nothing in the ledger; only a block, or running past
                    // WalkSeconds, counts as a failure.
                    if (p.AtHome) return Close(AutoWorkEnd.Done, ledger, p.Now, false, false);
                    // Blocked is the specific event; the timeout is the net beneath it.
                    if (p.Blocked || time > WalkSeconds) return Close(AutoWorkEnd.Failed, ledger, p.Now, false, true);
                    return AutoWorkEnd.None;

                case AutoWorkKind.Rest:
                    if (p.CommandReplaced) return Close(AutoWorkEnd.Interrupted, ledger, p.Now, false, false);
                    if (p.Recovered) return Close(AutoWorkEnd.Done, ledger, p.Now, true, false);
                    // Rest is bounded by RestSeconds, not by the budget passed to Begin.
                    if (time > RestSeconds) return Close(AutoWorkEnd.TimedOut, ledger, p.Now, false, true);
                    return AutoWorkEnd.None;

                case AutoWorkKind.Deposit:
                case AutoWorkKind.GatherWood:
                case AutoWorkKind.GatherStone:
                    // While the command is still executing, only the budget can end it; the result
                    // is judged once it stops.
                    if (p.Executing)
                    {
                        if (time > MaximumSeconds) return Close(AutoWorkEnd.TimedOut, ledger, p.Now, false, true);
                        return AutoWorkEnd.None;
                    }
                    // Any unit delivered counts as success, even if the command was replaced.
                    if (p.Units >= 1) return Close(AutoWorkEnd.Done, ledger, p.Now, true, false);
                    // A replaced command that ran only briefly is an interruption, not a failure.
                    if (p.CommandReplaced && time < MinimumUsefulSeconds) return Close(AutoWorkEnd.Interrupted, ledger, p.Now, false, false);
                    return Close(AutoWorkEnd.Failed, ledger, p.Now, false, true);

                case AutoWorkKind.CookStock:
                case AutoWorkKind.Fish:
                case AutoWorkKind.Refuel:
                case AutoWorkKind.TendSmelter:
                case AutoWorkKind.Collect:
                case AutoWorkKind.RepairBase:
                case AutoWorkKind.KeepStock:
                    if (p.Executing)
                    {
                        if (time > MaximumSeconds) return Close(AutoWorkEnd.TimedOut, ledger, p.Now, false, true);
                        return AutoWorkEnd.None;
                    }
                    if (p.Units >= 1) return Close(AutoWorkEnd.Done, ledger, p.Now, true, false);
                    // Nothing came of it.
                    if (p.CommandReplaced) return Close(AutoWorkEnd.Interrupted, ledger, p.Now, false, false);
                    return Close(AutoWorkEnd.Failed, ledger, p.Now, false, true);

                default:
                    // None, and any kind not listed above, ends at once without touching the
                    // ledger.
                    return Close(AutoWorkEnd.Interrupted, ledger, p.Now, false, false);
            }
        }
    }
}
