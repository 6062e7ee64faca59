using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The charge of a recall, and its release.  Every way a run can
    /// end short of arriving funnels through one abort, so the session cannot
    /// stay open.</summary>
    public sealed class RecallSession
    {
        /// <summary>How long past the charge the run waits on a landing before
        /// it gives up.</summary>
        public const double LandingWaitSeconds = 20.0;

        /// <summary>When the run started, in game seconds.</summary>
        private double startedAt;

        /// <summary>How long the run must be held before it may go.</summary>
        private double charge;

        /// <summary>True between the start of a run and its release.</summary>
        public bool Active { get; private set; }

        /// <summary>Why the run ended short of arriving, for the log line.</summary>
        public RecallRefusal AbortReason { get; private set; }

        /// <summary>Begins a run.  A start time that is not a finite,
        /// non-negative number leaves the session inactive.</summary>
        public void Begin(double now, double chargeSeconds)
        {
            // An invalid start time leaves the session inactive, so the first Step aborts with
            // AbortReason None.
            Active = !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0.0;
            startedAt = now;
            // A negative charge counts as none.
            charge = Math.Max(0.0, chargeSeconds);
            AbortReason = RecallRefusal.None;
        }

        /// <summary>Ends a run without an answer.</summary>
        public void Cancel() { Active = false; }

        /// <summary>Seconds the run has been held, for the log.</summary>
        public double Elapsed(double now)
        {
            return Active ? Math.Max(0.0, now - startedAt) : 0.0;
        }

        /// <summary>One tick of the run.
        ///
        /// <para>A clock that runs backwards or a lapsed condition aborts the
        /// run.  Once the charge has been held and the landing is ready, the
        /// run goes.  A landing that is still not ready
        /// <see cref="LandingWaitSeconds" /> past the charge aborts it;
        /// otherwise it keeps waiting.</para>
        /// </summary>
        public RecallStep Step(double now, RecallRefusal conditions, bool landingReady)
        {
            // An inactive session always aborts and leaves AbortReason as it was.
            if (!Active) return RecallStep.Abort;
            // A NaN clock or one that runs backwards is logged as NotLoaded.
            if (double.IsNaN(now) || now < startedAt)
            {
                Active = false;
                AbortReason = RecallRefusal.NotLoaded;
                return RecallStep.Abort;
            }
            if (conditions != RecallRefusal.None)
            {
                Active = false;
                AbortReason = conditions;
                return RecallStep.Abort;
            }
            double held = now - startedAt;
            // A landing that is ready early still waits out the charge.
            if (landingReady && held >= charge)
            {
                Active = false;
                return RecallStep.Go;
            }
            // With a 6 s charge, the run aborts once it has been held past 26 s.
            if (held > charge + LandingWaitSeconds)
            {
                Active = false;
                AbortReason = RecallRefusal.NotLoaded;
                return RecallStep.Abort;
            }
            return RecallStep.Waiting;
        }
    }
}
