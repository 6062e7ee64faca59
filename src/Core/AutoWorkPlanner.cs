using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // One gate's verdict. `Delegated` means another agent already covers the want --
    // Acts is then false but the reason is still data worth logging.
    public readonly struct AutoWorkDecision
    {
        /// <summary>
        /// Clamps its inputs: negative units become 0, an out-of-range lane becomes 0, and a NaN,
        /// infinite or negative cooldown becomes 0, capped at one day.
        /// </summary>
        internal AutoWorkDecision(AutoWorkKind kind, AutoWorkReason reason, double cooldown,
            AutoWorkKind then = AutoWorkKind.None, int units = 0, float score = 0f,
            bool delegated = false, int lane = 0)
        {
            Kind = kind; Reason = reason; Then = then; Units = Math.Max(0, units);
            Score = score; Delegated = delegated;
            Lane = (lane < 0 || lane >= AutoWorkLedger.LaneCount) ? 0 : lane;
            CooldownSeconds = (double.IsNaN(cooldown) || double.IsInfinity(cooldown) || cooldown < 0d)
                ? 0f : (float)Math.Min(cooldown, 86400d);
        }

        public AutoWorkKind Kind { get; } // the thing to START
        public AutoWorkReason Reason { get; }
        // The job after it, for ReturnHome carrying one home.
        public AutoWorkKind Then { get; }

        // Seconds before this same request may act again.
        public float CooldownSeconds { get; }

        public int Units { get; }
        public float Score { get; }
        public bool Delegated { get; }
        public bool Acts { get { return Kind != AutoWorkKind.None && !Delegated; } }
        public int Lane { get; }

        public override string ToString()
            => Kind + (Then != AutoWorkKind.None ? ">" + Then : "") + "/" + Reason
               + "/cd=" + CooldownSeconds.ToString("0") + (Lane != 0 ? "/lane=" + Lane : "");

        // The work this actually is, not the vehicle: ReturnHome carrying a job home is
        // that job.
        public AutoWorkKind Subject => Kind == AutoWorkKind.ReturnHome ? Then : Kind;
    }

    /// <summary>
    /// Per-kind, per-lane failure streaks and not-before times, plus a count of jobs started per
    /// day. Lane 0 carries the kind-wide limits.
    /// </summary>
    public sealed class AutoWorkLedger
    {
        // Doubling spacing between failed attempts at the same action.
        // First retry comes at +60s, then 120, 240 ... to an hour.
        public const double BaseBackoffSeconds = 60d;
        public const double MaximumBackoffSeconds = 3600d;
        public const double SuccessCooldownSeconds = 30d; // breathing room, then re-evaluate
        public const double DelegateSeconds = 120d;       // another agent has it, so look elsewhere
        public const double CoalReadyDemoteSeconds = 600d;
        public const int LaneCount = 16;
        const int KindCount = 15;

        public static double Backoff(int failureCount)
        {
            if (failureCount < 1) return 0d;
            double wait = BaseBackoffSeconds;
            // Backoff(1) is 60, Backoff(3) is 240 and Backoff(7) would be 3840, clamped to 3600.
            // The loop stops at the cap, so large counts stay cheap.
            for (int i = 1; i < failureCount && wait < MaximumBackoffSeconds; i++) wait *= 2d;
            return Math.Min(wait, MaximumBackoffSeconds);
        }

        readonly double[] notBefore = new double[KindCount * LaneCount];
        readonly int[] failures = new int[KindCount * LaneCount];
        /// <summary>
        /// MinValue ensures the first day passed in always starts a fresh count.
        /// </summary>
        int dayIndex = int.MinValue;
        int jobsToday;
        double coalReadyFedAt = double.NegativeInfinity;

        static int KindSlot(AutoWorkKind kind)
        {
            int s = (byte)kind;
            // Kinds outside the table share slot 0 with None.
            return (s >= 0 && s < KindCount) ? s : 0;
        }

        // Failure and backoff count per kind and per lane; an out-of-range lane is lane 0.
        static int Slot(AutoWorkKind kind, int lane = 0)
            => ((lane < 0 || lane >= LaneCount) ? 0 : lane) * KindCount + KindSlot(kind);

        /// <summary>
        /// A non-finite clock is read as zero.
        /// </summary>
        static double Finite(double now) => (double.IsNaN(now) || double.IsInfinity(now)) ? 0d : now;

        double CooldownOf(AutoWorkKind kind, double now, int lane)
        {
            if (kind == AutoWorkKind.None || double.IsNaN(now) || double.IsInfinity(now))
                return 0d;
            var remaining = notBefore[Slot(kind, lane)] - now;
            return remaining > 0d ? remaining : 0d;
        }

        // The worst failure streak any lane has.
        public int Failures(AutoWorkKind kind)
        {
            int worst = 0;
            for (int l = 0; l < LaneCount; l++)
                worst = Math.Max(worst, failures[Slot(kind, l)]);
            return worst;
        }

        public int Failures(AutoWorkKind kind, int lane) => failures[Slot(kind, lane)];

        public double CooldownRemaining(AutoWorkKind kind, double now)
        {
            double worst = 0d;
            for (int l = 0; l < LaneCount; l++)
                worst = Math.Max(worst, CooldownOf(kind, now, l));
            return worst;
        }

        /// <summary>
        /// A numbered lane also honours lane 0, which success and delegation set kind-wide.
        /// </summary>
        public double CooldownRemaining(AutoWorkKind kind, double now, int lane)
            => (lane > 0 && lane < LaneCount)
                ? Math.Max(CooldownOf(kind, now, 0), CooldownOf(kind, now, lane))
                : CooldownOf(kind, now, 0);

        // Kind-wide on success: doing the job at all is the thing being rate-limited.
        public void NoteSuccess(AutoWorkKind kind, double now, int lane = 0)
        {
            // Success cools the whole kind down and clears only this lane's streak; other lanes
            // keep their backoffs.
            int s = Slot(kind, 0);
            failures[s] = 0;
            notBefore[s] = Finite(now) + SuccessCooldownSeconds;
            if (lane > 0 && lane < LaneCount)
            {
                int l = Slot(kind, lane);
                failures[l] = 0;
                notBefore[l] = 0d;
            }
            // Success on TendSmelter lane 14 stamps the time that CoalReadyFedRecently reads.
            if (kind == AutoWorkKind.TendSmelter && lane == 14)
                coalReadyFedAt = Finite(now);
        }

        public void NoteFailure(AutoWorkKind kind, double now, int lane = 0)
        {
            int s = Slot(kind, lane);
            failures[s] = Math.Min(failures[s] + 1, 30); // past this the spacing is already the cap
            // Failure backs off only its own lane, so one blocked lane does not hold up the rest.
            notBefore[s] = Finite(now) + Backoff(failures[s]);
        }

        // A decision deferred to a delegate consumes no failure, only a short yield.
        public void NoteDelegated(AutoWorkKind kind, double now)
        {
            // Only lane 0 is touched and the failure count is left as it was.
            notBefore[Slot(kind, 0)] = Finite(now) + DelegateSeconds;
        }

        /// <summary>
        /// True for 600 s after the stamp. A clock earlier than the stamp reads false.
        /// </summary>
        public bool CoalReadyFedRecently(double now)
            => !double.IsNaN(now)
               && !double.IsInfinity(now)
               && now >= coalReadyFedAt
               && now - coalReadyFedAt < CoalReadyDemoteSeconds;

        public int JobsOn(int day) => (day == dayIndex) ? jobsToday : 0;

        // A new day clears the count rather than leaving it to a caller that forgets.
        public void NoteJobStarted(int day)
        {
            if (day != dayIndex) { dayIndex = day; jobsToday = 0; }
            // Capped at 1000 to bound the count.
            jobsToday = Math.Min(jobsToday + 1, 1000);
        }

        public void Reset()
        {
            Array.Clear(notBefore, 0, notBefore.Length);
            Array.Clear(failures, 0, failures.Length);
            dayIndex = int.MinValue;
            jobsToday = 0;
            coalReadyFedAt = double.NegativeInfinity;
        }
    }
}
