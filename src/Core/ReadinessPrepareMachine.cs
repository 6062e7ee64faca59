/*
 * Runs preparation before an activity as a state machine driven by repeated calls, with every
 * world read and action going through IReadinessWorld. Begin resets the gate, ledger and step
 * state, then replans at once. After that each Tick either polls the one step in flight (aborting
 * it on timeout), waits out a pause, or replans. A replan observes facts, evaluates them with the
 * gate, builds a plan, prunes the ledger to that plan's goals and lets ReadinessSufficiency pick
 * Go, Act, Wait, NeedPlayer or GiveUp. Tick reports a block until Begin has run, and once ended it
 * keeps returning the last result until Begin runs again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The readiness closed loop as one replayable state machine, no Valheim underneath.
    ///
    /// Each call to Tick reads the world, runs the pure gate and planner, acts on
    /// the best next step, or reports honestly why it cannot. The machine owns no
    /// clock and no Unity object, so a scripted world proves every branch.
    /// </summary>
    public sealed class ReadinessPrepareMachine
    {
        /// <summary>
        /// Per-kind step timeouts used by TimeoutOf, compared against differences of world.Now.
        /// </summary>
        public const double ChainStepSeconds = 1500.0;
        public const double RestStepSeconds = 900.0;
        public const double RepairStepSeconds = 420.0;
        public const double DepositStepSeconds = 420.0;
        public const double QuickStepSeconds = 45.0;
        public const double RefusedPauseSeconds = 2.0;

        private readonly IReadinessWorld world;
        private readonly PreparationLimits limits;
        private readonly PreparationBudget budget;
        private readonly ReadinessGate gate = new ReadinessGate();
        private ReadinessRequest request = new ReadinessRequest();
        private PreparationLedger ledger = new PreparationLedger();

        /// <summary>
        /// Reference returned by world.Start for the step in flight; the empty string means no step
        /// is running, and Tick and Cancel test its length.
        /// </summary>
        private string flight = "";
        /// <summary>
        /// Goal behind the flight reference, always set and cleared together with flight.
        /// </summary>
        private PreparationGoal flightGoal;
        /// <summary>
        /// World time at which the step was accepted, the start point for the timeout check.
        /// </summary>
        private double flightStarted;
        /// <summary>
        /// Until world.Now reaches this, Tick reports Running without replanning; set by an
        /// unblocked Wait and by a refused start.
        /// </summary>
        private double pausedUntil;
        private bool begun;
        /// <summary>
        /// Set by Go, NeedPlayer, a non-retryable GiveUp and Cancel; Tick then returns Last without
        /// touching the world.
        /// </summary>
        private bool ended;
        /// <summary>
        /// -1 means no baseline yet; the first Replan after Begin stores the verdict's mandatory
        /// count so Fraction can measure progress against it.
        /// </summary>
        private int initialMandatory = -1;

        public ReadinessPrepareMachine(
            IReadinessWorld world, PreparationLimits limits = null, PreparationBudget budget = null)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            this.world = world;
            // Null limits or budget fall back to fresh default instances.
            this.limits = limits ?? new PreparationLimits();
            this.budget = budget ?? new PreparationBudget();
        }

        public ReadinessVerdict Verdict { get; private set; }
        public PreparationPlan Plan { get; private set; }
        public ReadinessDecision Decision { get; private set; }
        public PreparationLedger Ledger => ledger;
        /// <summary>
        /// Every public path assigns Last, so it always holds the latest result; an ended machine
        /// hands it back from Tick.
        /// </summary>
        public CampaignPhaseProgress Last { get; private set; }
        /// <summary>
        /// Counts Replan calls since Begin, including the one Begin makes itself.
        /// </summary>
        public int Rounds { get; private set; }
        public bool Ended => ended;

        /// <summary>The goal being worked, or null between steps.</summary>
        public PreparationGoal CurrentGoal => flightGoal;

        /// <summary>No controlled body is discarded at this boundary.</summary>
        public bool IsSafeToLeave =>
            flightGoal == null || flightGoal.Kind == PreparationKind.None
            || flightGoal.Kind == PreparationKind.Rest || flightGoal.Kind == PreparationKind.Equip;

        /// <summary>
        /// A restored ledger carries earlier attempts into this run; otherwise a new one starts at
        /// world.Now.
        /// </summary>
        public CampaignPhaseProgress Begin(ReadinessRequest req, PreparationLedger restored = null)
        {
            request = req ?? throw new ArgumentNullException(nameof(req));
            ledger = restored ?? new PreparationLedger();
            ledger.Begin(world.Now);
            gate.Reset();
            flight = "";
            flightGoal = null;
            pausedUntil = 0.0;
            ended = false;
            begun = true;
            initialMandatory = -1;
            Rounds = 0;
            Verdict = null; Plan = null; Decision = null;
            // Replanning inside Begin means a step may already be started by the time Begin
            // returns.
            return Last = Replan(world.Now);
        }

        /// <summary>One heartbeat. Re-reads the world every time it is called.</summary>
        public CampaignPhaseProgress Tick(float dt)
        {
            if (!begun)
                return Last = CampaignPhaseProgress.Blocked(CampaignBlock.Other, "prepare was not started");
            // An ended machine does not poll or replan again.
            if (ended) return Last;

            double now = world.Now;

            if (flight.Length > 0)
            {
                var poll = world.Poll(flight);
                if (poll.Status == ReadinessStepStatus.Running)
                {
                    // Strictly greater: a Chain step started at 100 is still allowed at 1600, and
                    // is aborted at 1601.
                    if (now - flightStarted > TimeoutOf(flightGoal))
                    {
                        world.Abort(flight, "the step took too long");
                        flight = "";
                        // With the flight cleared, control falls through to the pause check and a
                        // replan in this same Tick.
                        flightGoal = null;
                    }
                    else
                        return Last = CampaignPhaseProgress.Running(Detail("working: " + Describe(flightGoal)), Fraction());
                }
                else
                {
                    // Any status other than Running ends the step; the goal is kept only to
                    // describe it in the message.
                    var done = flightGoal;
                    flight = "";
                    flightGoal = null;
                    // An interruption is reported without replanning; the next Tick replans
                    // because the flight is already cleared.
                    if (poll.Status == ReadinessStepStatus.Interrupted)
                        return Last = CampaignPhaseProgress.Blocked(
                            CampaignBlock.Interrupted,
                            "interrupted: " + Describe(done) + (poll.Reason.Length > 0 ? " (" + poll.Reason + ")" : ""),
                            retryable: true, fraction: Fraction());
                }
            }

            if (now < pausedUntil)
                return Last = CampaignPhaseProgress.Running(Detail("pause before the next step"), Fraction());

            return Last = Replan(now);
        }

        public void Cancel(string reason)
        {
            if (flight.Length > 0)
            {
                // A failing Abort is swallowed so that Cancel always ends the machine.
                try { world.Abort(flight, reason ?? "cancelled"); } catch (Exception) { }
            }
            flight = "";
            flightGoal = null;
            ended = true;
            Last = CampaignPhaseProgress.Blocked(
                CampaignBlock.Other, "preparation cancelled: " + reason, retryable: true);
        }

        // ------------------------------------------------------------------

        private CampaignPhaseProgress Replan(double now)
        {
            Rounds++;
            var facts = world.Observe();
            var verdict = gate.Evaluate(facts, request, world.Knowledge);
            Verdict = verdict;
            // The ledger counts one cycle per replan, whatever the decision turns out to be.
            ledger.NoteCycle();
            if (initialMandatory < 0) initialMandatory = verdict.MandatoryCount;

            var plan = PreparationPlanner.Plan(verdict, facts, world.Items, world.Recipes,
                                               world.Snapshot(), budget);
            Plan = plan;
            // Keeps only the ledger entries whose keys, compared ordinally, match goals in the new
            // plan.
            ledger.Prune(new HashSet<string>(plan.Goals.Select(PreparationLedger.KeyOf),
                                             StringComparer.Ordinal));

            var decision = ReadinessSufficiency.Decide(verdict, plan, ledger, limits, now);
            Decision = decision;

            switch (decision.Kind)
            {
                case ReadinessDecisionKind.Go:
                    ended = true;
                    return CampaignPhaseProgress.Done(Detail(decision.Reason));

                case ReadinessDecisionKind.Act:
                    return StartStep(decision.Next, now);

                case ReadinessDecisionKind.Wait:
                    // An unblocked wait pauses for at least one second: WaitSeconds 0.3 pauses
                    // 1.0, and 30 pauses 30.
                    if (decision.Block == CampaignBlock.None)
                    {
                        pausedUntil = now + Math.Max(1.0, decision.WaitSeconds);
                        return CampaignPhaseProgress.Running(Detail(decision.Reason), Fraction());
                    }
                    // A blocked wait sets no pause, so the next Tick replans at once.
                    ledger.NoteWait(decision.WaitSeconds);
                    return CampaignPhaseProgress.Blocked(
                        decision.Block, Detail(decision.Reason),
                        retryable: true, fraction: Fraction());

                case ReadinessDecisionKind.NeedPlayer:
                    ended = true;
                    return CampaignPhaseProgress.NeedHelp(
                        ReadinessTexts.Question(decision.AskAbout, verdict),
                        Detail(decision.Reason), Fraction());

                // A retryable GiveUp leaves the machine running so later Ticks replan; a missing
                // block is reported as NotReady.
                default: // GiveUp
                    ended = !decision.Retryable;
                    return CampaignPhaseProgress.Blocked(
                        decision.Block == CampaignBlock.None ? CampaignBlock.NotReady : decision.Block,
                        Detail(decision.Reason), retryable: decision.Retryable,
                        fraction: Fraction());
            }
        }

        private CampaignPhaseProgress StartStep(PreparationGoal goal, double now)
        {
            var start = world.Start(goal);
            // Only an accepted start puts a step in flight and starts its timeout clock.
            if (start.Accepted)
            {
                ledger.NoteAttempt(goal, now);
                flight = start.Reference;
                flightGoal = goal;
                flightStarted = now;
                return CampaignPhaseProgress.Running(Detail("started: " + Describe(goal)), Fraction());
            }

            // A presence refusal records no attempt and sets no pause, so the next Tick simply
            // replans.
            if (start.NeedPresence)
                return CampaignPhaseProgress.Blocked(
                    CampaignBlock.CommanderAway, Detail("needs the commander near: " + start.Reason),
                    retryable: true, fraction: Fraction());

            // Refused: count the attempt, slow down, and let the next Tick try
            // something else. This is what stops an instant retry storm.
            ledger.NoteAttempt(goal, now);
            // Refusals pause two seconds before the next replan.
            pausedUntil = now + 2.0;
            return CampaignPhaseProgress.Running(Detail("refused: " + Describe(goal) +
                (start.Reason.Length > 0 ? " (" + start.Reason + ")" : "")), Fraction());
        }

        /// <summary>
        /// Share of the initial mandatory gaps now closed, clamped to 0..1; 4 at the start and 1
        /// now gives 0.75, and a count above the start gives 0.
        /// </summary>
        private float Fraction()
        {
            if (initialMandatory <= 0 || Verdict == null) return 0f;
            return Math.Max(0f, Math.Min(1f,
                1f - (float)Verdict.MandatoryCount / initialMandatory));
        }

        /// <summary>
        /// A null goal and kinds without their own entry, such as Equip, get the 45 second quick
        /// timeout.
        /// </summary>
        private static double TimeoutOf(PreparationGoal goal)
        {
            if (goal == null) return QuickStepSeconds;
            switch (goal.Kind)
            {
                case PreparationKind.Chain: return ChainStepSeconds;
                case PreparationKind.Rest: return RestStepSeconds;
                case PreparationKind.Repair: return RepairStepSeconds;
                case PreparationKind.Deposit: return DepositStepSeconds;
                default: return QuickStepSeconds;
            }
        }

        /// <summary>
        /// A Chain goal with Item "A" and Amount 3 reads "chain A x3 for " plus the need in lower
        /// case; the amount is shown only for Chain goals with more than one unit.
        /// </summary>
        private static string Describe(PreparationGoal goal)
        {
            if (goal == null) return "step";
            string item = goal.Item.Length > 0 ? " " + goal.Item : "";
            string amount = goal.Amount > 1 && goal.Kind == PreparationKind.Chain
                ? " x" + goal.Amount.ToString(CultureInfo.InvariantCulture) : "";
            return goal.Kind.ToString().ToLowerInvariant() + item + amount
                + " for " + goal.Need.ToString().ToLowerInvariant();
        }

        private string Detail(string text)
        {
            // The subject is added only when it is not empty.
            string line = "prepare " + request.Activity + (request.Subject.Length > 0 ? " " + request.Subject : "") + ": " + text;
            // Lines over 160 characters keep 159 and gain an ellipsis, so the result never exceeds
            // 160.
            return line.Length > 160 ? line.Substring(0, 159) + "…" : line;
        }
    }
}
