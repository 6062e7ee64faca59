/*
 * Wraps another phase executor and lets a guardian interrupt it. The guardian is consulted at
 * Begin and every ConsultSeconds while the wrapped phase ticks. An interrupting decision either
 * moves the executor into one of three guarded stages (Homing, Depositing, Holding) or is handed
 * back as the phase progress. The stage field routes each Tick to the matching handler. Each
 * handler ends back in the Inner stage, by beginning the wrapped phase afresh, reporting a blocker
 * or NeedHelp, or passing a newer decision on. Tick does no guarding until Begin has stored a
 * phase, and the last real fraction and amount are carried into every guarded report.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Wraps a campaign phase executor so the survival guardian can interrupt a job in progress:
    // it walks home, unloads at the home chest or waits there, then resumes the wrapped phase.
    public class GuardedPhaseExecutor : ICampaignPhaseExecutor
    {
        // <summary>Guardian consult cadence.</summary>
        public const float ConsultSeconds = 2f;
        // <summary>A walk home is abandoned without this much progress toward the chest in HomeStallSeconds.</summary>
        public const float HomeStallMeters = 3f;
        /// <summary>
        /// Only time spent while the walker reports it is moving counts toward this stall, so
        /// standing still never triggers it.
        /// </summary>
        public const float HomeStallSeconds = 30f;
        // <summary>Hard cap on a whole trip home.</summary>
        public const float MaximumHomeSeconds = 900f;
        /// <summary>
        /// Limit for one deposit step that still reports Running; past it the deposit is treated as
        /// failed.
        /// </summary>
        public const float MaximumStepSeconds = 600f;
        // <summary>Waiting holds are capped by the remaining mission time as well as by a wall clock.</summary>
        public const float MaximumHoldSeconds = 300f;
        /// <summary>
        /// HoldLimit takes this share of the mission's remaining seconds and clamps it to 30–300 s:
        /// 500 s left gives 200 s, 50 s left gives 30 s, and 2000 s left gives 300 s.
        /// </summary>
        public const float HoldBudgetShare = 0.4f;
        public const float MinimumHoldSeconds = 30f;
        // <summary>After this many unloading rounds in one phase the deposit counts as refused.</summary>
        public const int MaximumDepositRounds = 3;
        // <summary>A walk home farther than this asks to run.</summary>
        public const float RunMeters = 30f;
        /// <summary>
        /// Passed as the amount argument of the Rest preparation step that StartHold starts.
        /// </summary>
        public const int RestPercent = 80;

        readonly ICampaignPhaseExecutor inner;
        readonly ICampaignGuardian guardian;
        /// <summary>
        /// Every guardian question goes through Consult, which turns a throw from this delegate
        /// into a null decision.
        /// </summary>
        readonly GuardConsult consult;
        readonly IGuardWorld world;
        /// <summary>
        /// Invoked for a fresh context on each Begin and Tick; when it returns null, the guarded
        /// stages use the context given to Begin, and the Inner stage skips consulting.
        /// </summary>
        readonly Func<CampaignContext> contexts;

        /// <summary>
        /// Null until Begin; until then Tick forwards straight to the wrapped executor.
        /// </summary>
        CampaignPhase phase;
        CampaignContext beginContext;
        GuardedStage stage = GuardedStage.Inner;
        float stageClock;
        /// <summary>
        /// Begin sets this back to zero after its own consult, so within a phase the next consult
        /// comes ConsultSeconds later.
        /// </summary>
        float consultClock = ConsultSeconds;     // the first tick consults right away
        float movingStall;
        /// <summary>
        /// First distance reported on a trip, clamped to at least 1 m, and the divisor of the
        /// homing fraction; bestDistance is the closest point reached so far.
        /// </summary>
        float startDistance = float.NaN;
        float bestDistance = float.NaN;
        /// <summary>
        /// Last fraction and amount seen, reused by every progress the guarded stages build; the
        /// amount never decreases.
        /// </summary>
        float lastFraction;
        int lastAmount;
        /// <summary>
        /// Counts deposit steps accepted since Begin; TickDepositing stops the unloading loop once
        /// it reaches MaximumDepositRounds.
        /// </summary>
        int depositRounds;
        GuardianReason homeReason = GuardianReason.None;
        CampaignBlock homeBlock = CampaignBlock.NotReady;
        GuardianDecision holdDecision;
        // the walk home as last reported by the guard world
        CampaignPoint homeTarget = CampaignPoint.Unknown;
        bool homeMoving;
        float homeDistance = float.NaN;
        /// <summary>
        /// Reference of the world step this executor owns; empty means there is no step to poll or
        /// abort.
        /// </summary>
        string stepReference = "";
        /// <summary>
        /// Kind number and Primary joined by "|", for example "2|x"; a change means a different job
        /// and resets the guardian.
        /// </summary>
        string phaseKey = "";

        public GuardedPhaseExecutor(ICampaignPhaseExecutor inner, ICampaignGuardian guardian,
                                    GuardConsult consult, IGuardWorld world, Func<CampaignContext> contexts)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.guardian = guardian ?? throw new ArgumentNullException(nameof(guardian));
            this.consult = consult ?? throw new ArgumentNullException(nameof(consult));
            this.contexts = contexts ?? throw new ArgumentNullException(nameof(contexts));
            this.world = world;   // may be null: then the guardian only passes its decisions through
        }

        public ICampaignPhaseExecutor Inner => inner;
        public GuardedStage Stage => stage;

        // --- ICampaignPhaseExecutor ---------------------------------------------------------

        public CampaignPhaseKind Kind => inner.Kind;

        /// <summary>
        /// Starts a new attempt: it releases any walk or step left from before, resets clocks and
        /// counters, and lets the guardian decide before the wrapped executor is begun.
        /// </summary>
        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            this.phase = phase ?? throw new ArgumentNullException(nameof(phase));
            beginContext = context ?? throw new ArgumentNullException(nameof(context));
            ReleaseSteps("new attempt");
            stage = GuardedStage.Inner;
            consultClock = 0f;
            lastFraction = 0f;
            // A negative AmountDone on the phase is clamped to zero.
            lastAmount = Math.Max(0, phase.AmountDone);
            depositRounds = 0;
            holdDecision = null;
            // the guardian consults before the inner executor is handed over
            var key = ((int)phase.Kind) + "|" + phase.Primary;
            if (key != phaseKey || guardian.Mode == GuardianMode.Stopped)
                guardian.Reset();   // a new job, or a stopped one, starts with the guardian back on watch
            phaseKey = key;
            // Depart is called on every Begin, even when the guardian is not reset.
            guardian.Depart();
            // A null fresh context falls back to the context Begin received.
            var consulted = contexts?.Invoke() ?? context;
            var first = Consult(consulted);
            if (first != null && first.Action == GuardianAction.Eat)
                first = Consult(consulted);             // a requested meal is applied here: ask again afterwards
            // beginning=true means even a non-critical decision acts now rather than waiting for a
            // safe point.
            var early = Handle(first, consulted, true);
            if (early != null) return early.Value;
            return Remember(inner.Begin(phase, context));
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            // NaN, infinite or negative steps count as zero, so stage clocks never run backward or
            // turn NaN.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f) dt = 0f;
            if (phase == null) return inner.Tick(dt);   // not begun: the inner contract decides
            var now = contexts?.Invoke();
            switch (stage)
            {
                case GuardedStage.Homing:
                    return TickHoming(dt, now ?? beginContext);
                case GuardedStage.Depositing:
                    return TickDepositing(dt, now ?? beginContext);
                case GuardedStage.Holding:
                    return TickHolding(dt, now ?? beginContext);
                default:
                    // Without a fresh context, the wrapped phase just ticks and the consult clock
                    // stands still.
                    if (now == null) return Remember(inner.Tick(dt));
                    consultClock += dt;
                    if (consultClock >= ConsultSeconds)
                    {
                        consultClock = 0f;
                        // beginning=false lets a non-critical decision wait until the wrapped
                        // phase is safe to leave.
                        var early = Handle(Consult(now), now, false);
                        if (early != null) return early.Value;
                    }
                    return Remember(inner.Tick(dt));
            }
        }

        /// <summary>
        /// Stops any walk or step this executor owns and returns to the Inner stage before
        /// cancelling the wrapped executor; unlike StopInner, an exception from inner.Cancel is not
        /// caught here.
        /// </summary>
        public void Cancel(string reason)
        {
            ReleaseSteps(reason);
            stage = GuardedStage.Inner;
            holdDecision = null;
            inner.Cancel(reason);
        }

        // the guarded stages are always safe to leave; otherwise the inner phase decides
        public bool IsSafeToLeave() => stage != GuardedStage.Inner || inner.IsSafeToLeave();

        // --- consults -----------------------------------------------------------------------

        private GuardianDecision Consult(CampaignContext context)
        {
            GuardianDecision decision;
            // A throwing delegate yields null, which every caller treats as carrying on.
            try { decision = consult(context, phase); }
            catch (Exception) { return null; }   // a guardian bug must never sink the job itself
            // During Homing an AtHome decision is returned as it is, so TickHoming can treat it as
            // arrival.
            if (decision != null && decision.AtHome && stage != GuardedStage.Homing)
            {
                guardian.Depart();   // at home outside a trip home: set out again and ask once more
                try { decision = consult(context, phase); }
                catch (Exception) { return null; }
            }
            return decision;
        }

        // Returns null to carry on with the current stage; otherwise the one progress this tick reports.
        private CampaignPhaseProgress? Handle(GuardianDecision decision, CampaignContext context, bool beginning)
        {
            // Continue, Eat and Report never interrupt, so they return null and the current stage
            // goes on.
            if (decision == null || !decision.Interrupts) return null;
            // Urgency 3 or more, AskPlayer and HandToDeath always act at once; other decisions are
            // deferred only while the wrapped phase runs and reports it is not safe to leave.
            if (!(decision.Urgency >= 3
                  || decision.Action == GuardianAction.AskPlayer
                  || decision.Action == GuardianAction.HandToDeath)
                && !beginning && stage == GuardedStage.Inner && !inner.IsSafeToLeave())
                return null;                                                          // a non-critical decision waits for a safe point
            // GoHome and Deposit need both a world and safety, and Rest and NightWait need safety,
            // while Shelter starts even under threat; a case whose condition fails falls through
            // to Pass.
            var safe = !context.ThreatNear && !context.InCombat;
            switch (decision.Action)
            {
                case GuardianAction.GoHome:
                    if (world != null && safe)
                        return StartHoming(decision);
                    break;
                case GuardianAction.Deposit:
                    if (world != null && safe)
                        return StartDeposit(context, decision);
                    break;
                case GuardianAction.Shelter:
                case GuardianAction.Rest:
                case GuardianAction.NightWait:
                    if (safe || decision.Action == GuardianAction.Shelter)
                        return StartHold(decision);
                    break;
                // everything else passes the decision through
            }
            return Pass(decision);
        }

        /// <summary>Hand the decision back as the phase progress and return to the inner stage.</summary>
        private CampaignPhaseProgress Pass(GuardianDecision decision)
        {
            // The Running fallback carries the decision's Detail and applies when ToProgress
            // yields null, which happens for Continue, Eat and Report.
            stage = GuardedStage.Inner;
            return decision.ToProgress(lastFraction, lastAmount)
                ?? CampaignPhaseProgress.Running(decision.Detail, lastFraction, lastAmount);
        }

        // --- Homing -------------------------------------------------------------------------

        private CampaignPhaseProgress StartHoming(GuardianDecision decision)
        {
            // The wrapped phase is cancelled before the trip, with any error it throws swallowed
            // by StopInner.
            StopInner("guardian:" + decision.Reason);
            stage = GuardedStage.Homing;
            stageClock = 0f;
            movingStall = 0f;
            // NaN until the walker first reports a distance.
            startDistance = bestDistance = float.NaN;
            consultClock = 0f;
            homeTarget = CampaignPoint.Unknown;   // a fresh trip walks its own route
            homeMoving = false;
            homeDistance = float.NaN;
            // A decision without a block will report NotReady if the arrival blocks the phase.
            homeBlock = decision.Block == CampaignBlock.None ? CampaignBlock.NotReady : decision.Block;
            homeReason = decision.Reason;
            // A NaN fraction keeps the last reported fraction.
            return Running("going home: " + homeReason, float.NaN);
        }

        private CampaignPhaseProgress TickHoming(float dt, CampaignContext context)
        {
            stageClock += dt;
            consultClock += dt;
            // a changed situation may end or redirect the trip home
            if (consultClock >= ConsultSeconds)
            {
                consultClock = 0f;
                // An AtHome decision counts as arrival; another GoHome keeps the trip going, and
                // any other interrupting action stops the walk and is handled without deferral.
                var decision = Consult(context);
                if (decision != null)
                {
                    if (decision.AtHome) return Arrive(context);
                    if (decision.Interrupts && decision.Action != GuardianAction.GoHome)
                    {
                        StopWalk();
                        var early = Handle(decision, context, true);
                        if (early != null) return early.Value;
                        return Pass(decision);
                    }
                }
            }
            // Without a world the walk fails at once, which leads to GiveUp.
            var route = world != null ? world.WalkHome(dt) : GuardWalk.Failed("no walker");
            homeTarget = route.Target;
            homeMoving = route.Moving;
            homeDistance = route.Distance;
            // Any non-empty failure text ends the trip.
            if (route.Failure.Length > 0)
                return GiveUp(context);
            if (route.Arrived)
                return Arrive(context);
            if (!float.IsNaN(route.Distance))
            {
                // The 1 m floor keeps the fraction below from dividing by zero.
                if (float.IsNaN(startDistance)) startDistance = bestDistance = Math.Max(1f, route.Distance);
                // Example: starting at 50 m, a reading of 48 m keeps best at 50 and adds moving
                // time, while 46.9 m is more than 3 m closer, so best becomes 46.9 and the stall
                // timer resets.
                if (route.Distance < bestDistance - HomeStallMeters) { bestDistance = route.Distance; movingStall = 0f; }
                else if (route.Moving) movingStall += dt;        // walking but not getting closer
            }
            else if (route.Moving)
                movingStall += dt;
            // Either 30 s of moving without progress or 900 s in total abandons the trip.
            if (movingStall >= HomeStallSeconds || stageClock >= MaximumHomeSeconds)
                return GiveUp(context);
            // Example: starting at 50 m and now at 20 m gives 1 − 20/50 = 0.6; the value is capped
            // at 0.99 before arrival and floored at 0 if the walker strays past its starting
            // distance.
            var progress = float.IsNaN(startDistance) || float.IsNaN(route.Distance)
                ? lastFraction
                : Math.Max(0f, Math.Min(0.99f, 1f - route.Distance / startDistance));
            return Running("going home: " + homeReason, progress);
        }

        /// <summary>At home: safety reasons re-consult before the job resumes; other reasons block the phase.</summary>
        private CampaignPhaseProgress Arrive(CampaignContext context)
        {
            StopWalk();
            Consult(context);
            // Only these six reasons let the job resume at home; any other reason ends the trip
            // with a retryable Blocked progress using homeBlock.
            var returning = homeReason == GuardianReason.Dusk || homeReason == GuardianReason.Night
                            || homeReason == GuardianReason.Storm || homeReason == GuardianReason.Freezing
                            || homeReason == GuardianReason.NeedRest || homeReason == GuardianReason.LowHealth;
            if (returning)
            {
                // As at Begin, Depart is called before asking again.
                guardian.Depart();
                var decision = Consult(context);
                // A waiting decision turns the arrival into a hold at home.
                if (decision != null
                    && (decision.Action == GuardianAction.NightWait
                        || decision.Action == GuardianAction.Rest
                        || decision.Action == GuardianAction.Shelter))
                    return StartHold(decision);
                if (decision != null && decision.Interrupts)
                    return Pass(decision);
                stage = GuardedStage.Inner;            // safe again: the job itself resumes
                // The wrapped phase is begun afresh, since StartHoming cancelled it.
                return Remember(inner.Begin(phase, context));
            }
            stage = GuardedStage.Inner;
            return CampaignPhaseProgress.Blocked(homeBlock,
                "arrived home: " + homeReason, true, lastFraction, lastAmount);
        }

        private CampaignPhaseProgress GiveUp(CampaignContext context)
        {
            StopWalk();
            stage = GuardedStage.Inner;
            // The guardian is told home is unreachable and then asked again; an interrupting
            // answer is passed on, and otherwise the player is asked for help.
            guardian.NoteHomeUnreachable();
            var decision = Consult(context);
            if (decision != null && decision.Interrupts)
                return Pass(decision);
            return CampaignPhaseProgress.NeedHelp("I cannot get home", "no way home", lastFraction, lastAmount);
        }

        // --- Depositing ---------------------------------------------------------------------

        private CampaignPhaseProgress StartDeposit(CampaignContext context, GuardianDecision decision)
        {
            // Only reached with a non-null world: Handle checks before calling, and so does
            // TickDepositing.
            StopInner("guardian:" + decision.Reason);
            // keep the job's own named items
            var start = world.StartStep(PreparationKind.Deposit, 0, KeepOf(phase));
            // A refused step is reported to the guardian, whose next interrupting decision
            // replaces the NeedHelp.
            if (!start.Accepted)
            {
                stage = GuardedStage.Inner;
                guardian.NoteDepositRefused();
                var next = Consult(context);
                if (next == null || !next.Interrupts)
                    return CampaignPhaseProgress.NeedHelp("I cannot unload: " + start.Reason,
                        "deposit refused", lastFraction, lastAmount);
                return Pass(next);
            }
            stage = GuardedStage.Depositing;
            stageClock = 0f;
            consultClock = 0f;
            stepReference = start.Reference;
            // Counted only when the step is accepted.
            depositRounds++;
            return Running("unloading at home: " + decision.Reason, float.NaN);
        }

        private CampaignPhaseProgress TickDepositing(float dt, CampaignContext context)
        {
            stageClock += dt;
            // Polls the step each tick; no periodic consult happens while unloading, and without a
            // world the step reads as failed.
            var poll = world != null ? world.PollStep(stepReference) : ReadinessStepPoll.Of(ReadinessStepStatus.Failed, "no world");
            switch (poll.Status)
            {
                case ReadinessStepStatus.Running:
                    return stageClock < MaximumStepSeconds ? Running("unloading at home")
                        : DepositFailed(context, "the unloading took too long");
                case ReadinessStepStatus.Interrupted:
                    // An interrupted step leaves the stage with a retryable Unsafe blocker and
                    // forgets the step without aborting it.
                    stepReference = "";
                    stage = GuardedStage.Inner;
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Unsafe,
                        "unloading interrupted: " + poll.Reason, true, lastFraction, lastAmount);
                case ReadinessStepStatus.Failed:
                    return DepositFailed(context, poll.Reason);
                // Any other status means the step has ended; the guardian then chooses between
                // unloading again, another action, or resuming the job.
                default:
                    stepReference = "";
                    stage = GuardedStage.Inner;
                    consultClock = 0f;
                    var decision = Consult(context);
                    // Example: after three accepted rounds depositRounds is 3, so a further
                    // Deposit decision is reported as refused and the guardian is asked once more.
                    if (decision != null && decision.Action == GuardianAction.Deposit
                        && depositRounds >= MaximumDepositRounds)
                    {
                        guardian.NoteDepositRefused();     // stop the unloading loop
                        decision = Consult(context);
                    }
                    if (decision != null && decision.Action == GuardianAction.Deposit && world != null)
                        return StartDeposit(context, decision);
                    if (decision != null && decision.Interrupts)
                    {
                        var early = Handle(decision, context, true);
                        if (early != null) return early.Value;
                        return Pass(decision);
                    }
                    // The wrapped phase is begun afresh, since StartDeposit cancelled it.
                    return Remember(inner.Begin(phase, context));
            }
        }

        private CampaignPhaseProgress DepositFailed(CampaignContext context, string why)
        {
            // Aborts the step, returns to Inner and notes the refusal, so the next consult sees
            // it.
            AbortStep("failed");
            stage = GuardedStage.Inner;
            guardian.NoteDepositRefused();
            var decision = Consult(context);
            if (decision == null || !decision.Interrupts)
                return CampaignPhaseProgress.NeedHelp("I cannot unload: " + why,
                    "deposit failed", lastFraction, lastAmount);
            return Pass(decision);
        }

        // --- Holding (waiting at home) ------------------------------------------------------

        private CampaignPhaseProgress StartHold(GuardianDecision decision)
        {
            StopInner("guardian:" + decision.Reason);
            stage = GuardedStage.Holding;
            stageClock = 0f;
            consultClock = 0f;
            holdDecision = decision;
            stepReference = "";
            // Only Rest starts a world step; Shelter and NightWait simply wait, and a refused rest
            // step still holds, just without a step to poll.
            if (decision.Action == GuardianAction.Rest && world != null)
            {
                var start = world.StartStep(PreparationKind.Rest, RestPercent, "");
                if (start.Accepted) stepReference = start.Reference;
            }
            return Running("waiting: " + decision.Reason, float.NaN);
        }

        private CampaignPhaseProgress TickHolding(float dt, CampaignContext context)
        {
            stageClock += dt;
            consultClock += dt;
            if (stepReference.Length > 0 && world != null && world.PollStep(stepReference).Status != ReadinessStepStatus.Running)
                stepReference = "";                    // the rest step has ended
            if (consultClock >= ConsultSeconds)
            {
                consultClock = 0f;
                var decision = Consult(context);
                if (decision != null && decision.Interrupts)
                {
                    // A waiting action only updates holdDecision; any other interrupting action
                    // aborts the rest step and is handled without deferral.
                    if (decision.Action == GuardianAction.NightWait
                        || decision.Action == GuardianAction.Rest || decision.Action == GuardianAction.Shelter)
                        holdDecision = decision;           // still waiting, possibly for another reason
                    else
                    {
                        AbortStep("advice changed");
                        var early = Handle(decision, context, true);
                        if (early != null) return early.Value;
                        return Pass(decision);
                    }
                }
                else if (decision != null && decision.Action == GuardianAction.Continue)
                {
                    // ready again: begin the job afresh
                    AbortStep("the wait is over");
                    stage = GuardedStage.Inner;
                    holdDecision = null;
                    consultClock = 0f;
                    return Remember(inner.Begin(phase, context));
                }
            }
            // The limit is recomputed each tick from the current budget, so a shrinking budget can
            // end a hold sooner.
            var limit = HoldLimit(context);
            if (stageClock >= limit)
            {
                // the wait is over by policy
                AbortStep("hold limit");
                stage = GuardedStage.Inner;
                // The last hold decision is passed on, which ToProgress turns into a Blocked
                // progress; without one the hold reports NotReady.
                var decision = holdDecision;
                holdDecision = null;
                if (decision == null)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, "waiting at home",
                        true, lastFraction, lastAmount);
                return Pass(decision);
            }
            return Running("waiting: " + (holdDecision != null ? holdDecision.Reason.ToString() : "pause"));
        }

        // --- adapter access ----------------------------------------------------------------

        /// <summary>The guarded walk request: false when the guarded stage is not walking anywhere.</summary>
        public bool WalkRequest(out CampaignPoint destination, out float stopDistance, out bool run)
        {
            // Defaults: no destination, a 3 m stop distance, and walking pace.
            destination = CampaignPoint.Unknown;
            stopDistance = 3f;
            run = false;
            if (stage == GuardedStage.Homing)
            {
                // a paused journey (not moving or no target) claims nothing
                if (!homeMoving || !homeTarget.Known)
                    return false;
                destination = homeTarget;
                // a far home earns a run
                run = !float.IsNaN(homeDistance) && homeDistance > RunMeters;
                return true;
            }
            // During a NightWait hold the destination is the companion's own current position,
            // taken from a fresh context or the Begin context.
            if ((stage == GuardedStage.Holding && holdDecision != null
                 && holdDecision.Action == GuardianAction.NightWait))
            {
                var context = contexts?.Invoke() ?? beginContext;
                if (context == null || !context.Position.Known)
                    return false;
                destination = context.Position;
                return true;
            }
            return false;
        }

        // --- helpers ------------------------------------------------------------------------

        private static string KeepOf(CampaignPhase phase)
        {
            // Example: Item "a" with subjects "b", "a" and "" gives "a;b"; duplicates and empty
            // names are skipped, and at most six names are kept.
            if (phase == null) return "";
            var names = new List<string>();
            if (phase.Item.Length > 0)
                names.Add(phase.Item);
            foreach (var subject in phase.Subjects)
                if (subject.Length > 0 && !names.Contains(subject) && names.Count < 6)
                    names.Add(subject);
            return string.Join(";", names);
        }

        private static float HoldLimit(CampaignContext context)
        {
            // A missing budget, or a NaN or infinite remainder, yields the 300 s cap.
            var left = context.Budget != null ? context.Budget.SecondsLeft : double.PositiveInfinity;
            if (double.IsNaN(left) || double.IsInfinity(left))
                return MaximumHoldSeconds;
            return (float)Math.Max(MinimumHoldSeconds, Math.Min(MaximumHoldSeconds, left * HoldBudgetShare));
        }

        private CampaignPhaseProgress Running(string detail, float fraction = float.NaN)
        {
            // A NaN fraction leaves lastFraction unchanged.
            if (!float.IsNaN(fraction)) lastFraction = fraction;
            return CampaignPhaseProgress.Running(detail, lastFraction, lastAmount);
        }

        private CampaignPhaseProgress Remember(CampaignPhaseProgress progress)
        {
            // The fraction follows the wrapped executor even when it drops, while the amount only
            // grows.
            lastFraction = progress.Fraction;
            if (progress.AmountDone > lastAmount) lastAmount = progress.AmountDone;
            return progress;
        }

        private void StopInner(string reason)
        {
            // Swallows any error from the wrapped executor's Cancel, so a guarded stage can always
            // start.
            try { inner.Cancel(reason); }
            catch (Exception) { }
        }

        private void StopWalk() { try { world?.StopWalking(); } catch (Exception) { } }

        /// <summary>
        /// The reference is cleared even if the abort throws or there is no world.
        /// </summary>
        private void AbortStep(string reason)
        {
            if (stepReference.Length > 0)
                try { world?.AbortStep(stepReference, reason); } catch (Exception) { }
            stepReference = "";
        }

        private void ReleaseSteps(string reason)
        {
            // Only the Homing stage has a walk to stop.
            if (stage == GuardedStage.Homing) StopWalk();
            AbortStep(reason ?? "");
        }
        /// <summary>The guarded kinds: the outings the guardian watches. The rest pass straight through.</summary>
        public static readonly CampaignPhaseKind[] OutingKinds =
        {
            CampaignPhaseKind.ChainItem, CampaignPhaseKind.HuntCreature, CampaignPhaseKind.FindLocation,
            CampaignPhaseKind.Explore, CampaignPhaseKind.DungeonExpedition
        };
    }
}
