/*
 * Runs the starter-kit phase. A caller builds the machine over a readiness world and calls Begin
 * with the command's item ids and amount. It then calls Tick until Ended is true, and Cancel stops
 * it from outside. Begin turns the ids into specs and plans at once. Each later Tick checks the
 * phase clock, then polls the one step in flight. Only when nothing is in flight and no refusal
 * pause is pending does it call Replan, which builds a fresh plan and starts a make step, starts
 * an equip pass, or ends the phase Done or Blocked. Between passes the machine keeps the in-flight
 * reference with its goal and start time, the refusal pause, the per-item start counts and the
 * equip pass count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Equip the starter kit the command named, or the default kit when it named nothing.
    //
    // Each pass re-observes what is held and plans the missing items with the same chain
    // as the preparation planner. It then starts one step at a time through the world.
    // A step only starts when the step before it has landed. Once everything required is
    // held, the machine makes any optional item it still can, then runs the equip passes
    // for pieces that are held but not worn.
    //
    // BOUNDED: each item gets at most three starts, each step a time limit and the whole
    // phase an hour. An item out of attempts ends the phase Blocked.
    public sealed class StarterKitMachine
    {
        // made starts per item
        public const int MaximumAttemptsPerItem = 3;
        // equip passes per phase
        public const int MaximumEquipPasses = 2;
        // a chained step can walk, hunt and cook before it lands. The equip flight is
        // bounded tighter.
        public const double ChainStepSeconds = 1500.0;
        public const double EquipStepSeconds = 45.0;
        // a refused start is seen again next pass — but not the very next frame
        public const double RefusedPauseSeconds = 2.0;
        /// <summary>
        /// The phase clock counts from the world time Begin read. Tick checks it before polling, so
        /// a step still working past the hour is aborted with the phase.
        /// </summary>
        public const double MaximumPhaseSeconds = 3600.0;

        private readonly IReadinessWorld world;
        private readonly StarterKitPolicy policy;
        /// <summary>
        /// The three flight fields are set together when a start is accepted and cleared together
        /// when the flight ends. flightStep stays null for an equip pass.
        /// </summary>
        private PreparationGoal flightGoal;
        private StarterKitStep flightStep;
        private double flightStarted;
        /// <summary>
        /// World time before which Tick will not replan after a refused start. Begin sets it to 0,
        /// which means no pause.
        /// </summary>
        private double pausedUntil;
        /// <summary>
        /// Reference returned by the world for the step in flight. An empty string means nothing is
        /// in flight, and Tick and Cancel test exactly that by its length.
        /// </summary>
        private string flight = "";
        private double startedAt;
        /// <summary>
        /// Set by Begin. A Tick before any Begin reports Blocked without touching the world.
        /// </summary>
        private bool begun;
        private bool ended;
        private int equipPasses;
        /// <summary>
        /// Starts per item id, refused ones included. Keys compare ordinally, so ids that differ
        /// only in case are counted apart.
        /// </summary>
        private readonly Dictionary<string, int> attempts
            = new Dictionary<string, int>(StringComparer.Ordinal);
        private List<StarterKitSpec> specs = new List<StarterKitSpec>();

        public StarterKitMachine(IReadinessWorld world, StarterKitPolicy policy = null)
        {
            // A null world is rejected here, because every pass reads time, items and recipes from
            // it.
            this.world = world ?? throw new ArgumentNullException(nameof(world));
            // A null policy gets the defaults: no cape, bow wanted, 30 arrows, 4 food and 12
            // steps.
            this.policy = policy ?? new StarterKitPolicy();
        }

        /// <summary>
        /// Plan from the last Replan. It is null after Begin until the first plan, and stays null
        /// when Begin found no specs.
        /// </summary>
        public StarterKitPlan Plan { get; private set; }
        public CampaignPhaseProgress Last { get; private set; }
        public bool Ended => ended;
        public IReadOnlyList<StarterKitSpec> Specs => specs;
        /// <summary>
        /// Missing items from every unmet step of the last plan, kept once per item name, with the
        /// first one seen winning.
        /// </summary>
        public IReadOnlyList<ReadinessMissing> OutsideNeeds { get; private set; }
            = new List<ReadinessMissing>();

        // Nothing to interrupt but an equip.
        public bool IsSafeToLeave => flightGoal == null
            || flightGoal.Kind == PreparationKind.Equip;

        /// <summary>
        /// Resets the per-phase state so the machine can run again after it ended, then plans at
        /// once. An empty spec list ends the phase immediately as Skipped.
        /// </summary>
        public CampaignPhaseProgress Begin(IReadOnlyList<string> subjects, int amount)
        {
            specs = StarterKitPlanner.SpecsFor(subjects, amount, world.Items, policy);
            attempts.Clear();
            flight = "";
            flightGoal = null;
            flightStep = null;
            pausedUntil = 0;
            ended = false;
            begun = true;
            equipPasses = 0;
            startedAt = world.Now;
            Plan = null;
            OutsideNeeds = new List<ReadinessMissing>();
            if (specs.Count == 0)
            {
                ended = true;
                return Last = CampaignPhaseProgress.Skipped("starter kit: nothing to hold");
            }
            // The first pass may already start a step, so a caller can get Running from Begin
            // itself.
            return Last = Replan(world.Now);
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            if (!begun)
                return Last = CampaignPhaseProgress.Blocked(CampaignBlock.Other,
                    "starter kit was not started");
            // Once ended, the stored result is repeated and the world is not observed again.
            if (ended)
                return Last;

            double now = world.Now;
            // Example: begun at 100 s, a tick at 3701 s is 3601 s in, which is past 3600 s, so the
            // phase ends with BudgetTime.
            if (now - startedAt > MaximumPhaseSeconds)
            {
                if (flight.Length > 0)
                {
                    // Abort errors are swallowed here so the phase still ends with the time block.
                    try { world.Abort(flight, "the starter kit took too long"); }
                    catch (Exception) { }
                    flight = "";
                    flightGoal = null;
                    flightStep = null;
                }
                ended = true;
                return Last = CampaignPhaseProgress.Blocked(
                    CampaignBlock.BudgetTime,
                    Detail("starter kit took too long"), true, Fraction());
            }

            if (flight.Length > 0)
            {
                ReadinessStepPoll poll = world.Poll(flight);
                // A working step is held to its own limit, counted from flightStarted. That is 45
                // s for an equip and 1500 s for a chain step. Example: a chain started at 200 s is
                // aborted on the first tick after 1700 s.
                if (poll.Status == ReadinessStepStatus.Working)
                {
                    double limit = flightGoal != null
                        && flightGoal.Kind == PreparationKind.Equip
                        ? EquipStepSeconds : ChainStepSeconds;
                    if (now - flightStarted > limit)
                    {
                        // Clearing the flight lets the code below replan in this same Tick,
                        // subject to the refusal pause.
                        world.Abort(flight, "the step took too long");
                        flight = "";
                        flightGoal = null;
                        flightStep = null;
                        // fall through to replan
                    }
                    else
                    {
                        return Last = CampaignPhaseProgress.Running(
                            Detail("working: " + Describe(flightGoal)), Fraction());
                    }
                }
                else
                {
                    // Any status other than Working ends the flight. The finished goal is kept
                    // only to describe an interruption.
                    PreparationGoal finished = flightGoal;
                    flight = "";
                    flightGoal = null;
                    flightStep = null;
                    // An interruption does not set ended. The flight is already cleared, so the
                    // next Tick replans.
                    if (poll.Status == ReadinessStepStatus.Interrupted)
                        return Last = CampaignPhaseProgress.Blocked(CampaignBlock.Unsafe,
                            Detail("interrupted: " + Describe(finished)), true, Fraction());
                    // landed or gave up, preparation is idle: re-observe and plan again
                }
            }

            // Reached only with nothing in flight. A refused start sets pausedUntil two seconds
            // ahead.
            if (now < pausedUntil)
                return Last = CampaignPhaseProgress.Running(
                    Detail("pause before the next step"), Fraction());

            return Last = Replan(now);
        }

        /// <summary>
        /// Can be called before Begin or after the end. It marks the phase ended, so later Ticks
        /// return this Blocked result. A null reason still aborts with "cancelled" but shows as
        /// empty in the message.
        /// </summary>
        public void Cancel(string reason)
        {
            if (flight.Length > 0)
                try { world.Abort(flight, reason ?? "cancelled"); }
                catch (Exception) { }
            flight = "";
            flightGoal = null;
            flightStep = null;
            ended = true;
            Last = CampaignPhaseProgress.Blocked(
                CampaignBlock.Other, "starter kit cancelled: " + reason, true);
        }

        // The whole decision, stateful only in the attempt count and the equip pass count.
        private CampaignPhaseProgress Replan(double now)
        {
            // Each pass observes the world again and rebuilds the plan from scratch, so items
            // gained or lost since the last step are counted without bookkeeping here.
            ReadinessFacts facts = world.Observe();
            StarterKitPlan plan = StarterKitPlanner.Plan(
                specs, facts, world.Items, world.Recipes, world.Snapshot(), policy);
            Plan = plan;
            // An item missing from several steps is kept once, from the first step in plan order.
            var outside = new List<ReadinessMissing>();
            foreach (StarterKitStep unmet in plan.Unmet)
                foreach (ReadinessMissing missing in unmet.Missing)
                    if (!outside.Any(o => o.Item == missing.Item))
                        outside.Add(missing);
            OutsideNeeds = outside;

            if (plan.Complete)
            {
                // what is required is held: make what else can be made, then wear it
                StarterKitStep optional = plan.Next;
                // Once the plan is complete, Next can only be an optional Make step. Only the
                // first such step is considered, and if it is out of starts the pass moves on to
                // equipping instead of blocking.
                if (optional != null && Allowed(optional))
                    return StartMake(optional, now);

                // At most two equip passes run. If gear is still unworn after the first one lands,
                // a second runs, and after that the phase ends Done regardless.
                if (equipPasses < MaximumEquipPasses
                    && StarterKitPlanner.HasUnwornGear(plan, facts, world.Items))
                    return StartEquip(now);

                // Every unmet step here is optional, because the plan is complete. The skipped
                // list names their slots in lowercase.
                ended = true;
                string skipped = string.Join(", ", plan.Unmet.Select(s => s.Spec.Slot.ToString()
                    .ToLowerInvariant()));
                return CampaignPhaseProgress.Done(
                    Detail("starter kit held"
                           + (skipped.Length > 0 ? " (skipped: " + skipped + ")" : "")),
                    plan.HeldCount);
            }

            // Not complete: Next is the first required Make step, or failing that an optional one.
            // An optional item can therefore be made while a required one waits on a hunt or a
            // station.
            StarterKitStep step = plan.Next;
            if (step != null)
            {
                // One item that has used its three starts ends the whole phase with BudgetItems,
                // even if other steps could still run.
                if (!Allowed(step))
                {
                    ended = true;
                    return CampaignPhaseProgress.Blocked(CampaignBlock.BudgetItems,
                        Detail("tried " + step.Item + " "
                            + MaximumAttemptsPerItem.ToString() + " times without result"),
                        false, Fraction(), plan.HeldCount);
                }
                return StartMake(step, now);
            }

            // No step can run, so the unmet required step with the lowest state value chooses the
            // block. Example: a Hunt (2) step wins over a Scout (4) one.
            StarterKitStep blocker = plan.UnmetRequired
                .OrderBy(s => (byte)s.State).First();
            ended = true;
            return Blocked(blocker, plan);
        }

        /// <summary>
        /// Maps the step state to the block kind. Blocked, and any other state, falls to
        /// MissingMaterial like Hunt.
        /// </summary>
        private CampaignPhaseProgress Blocked(StarterKitStep step, StarterKitPlan plan)
        {
            string reason = Detail(step.Reason);
            float fraction = Fraction();
            int held = plan.HeldCount;
            switch (step.State)
            {
                case StarterKitStepState.Hunt:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.MissingMaterial, reason, false, fraction, held);
                case StarterKitStepState.Station:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.MissingStation, reason, false, fraction, held);
                case StarterKitStepState.Scout:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.NoKnownLocation, reason, false, fraction, held);
                case StarterKitStepState.NoCandidate:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.NoKnowledge, reason, false, fraction, held);
                default:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.MissingMaterial, reason, false, fraction, held);
            }
        }

        /// <summary>
        /// An item with no recorded start is allowed. Otherwise it is allowed only while it has
        /// fewer than three starts.
        /// </summary>
        private bool Allowed(StarterKitStep step)
            => !attempts.TryGetValue(step.Item, out int n) || n < MaximumAttemptsPerItem;

        private CampaignPhaseProgress StartMake(StarterKitStep step, double now)
        {
            PreparationGoal goal = step.Goal;
            ReadinessStepStart begin = world.Start(goal);

            // A presence refusal returns before the start is counted and sets no pause, so the
            // next Tick tries the same start again.
            if (begin.NeedPresence)
                return CampaignPhaseProgress.Blocked(CampaignBlock.NeedsPresence,
                    Detail("needs the commander near: " + begin.Reason),
                    true, Fraction(), Plan?.HeldCount ?? 0);

            // The start is counted before acceptance is checked, so three refusals use up an item
            // just as three failed flights would.
            attempts[step.Item] = (attempts.TryGetValue(step.Item, out int n) ? n : 0) + 1;
            if (!begin.Accepted)
            {
                // refused — a soft pause; the next pass sees the condition again, and the
                // item's attempts run out if it never clears
                pausedUntil = now + RefusedPauseSeconds;
                string because = Detail("refused: " + step.Item + (begin.Reason.Length > 0
                    ? " (" + begin.Reason + ")" : ""));
                return CampaignPhaseProgress.Running(because, Fraction(),
                    Plan?.HeldCount ?? 0);
            }

            flight = begin.Reference;
            flightGoal = goal;
            flightStep = step;
            flightStarted = now;
            // Example: an arrow step with Delta 20 reads "making <item> x20", while a delta of 1
            // adds no count.
            return CampaignPhaseProgress.Running(
                Detail("making " + step.Item
                       + (step.Delta > 1 ? " x" + step.Delta.ToString(CultureInfo.InvariantCulture) : "")),
                Fraction(), Plan?.HeldCount ?? 0);
        }

        private CampaignPhaseProgress StartEquip(double now)
        {
            // The pass is counted before the start is tried, so refused equips also use up the two
            // passes.
            equipPasses++;
            // The goal names no item: one goal with the Armor need covers every held piece.
            var goal = new PreparationGoal
            {
                Kind = PreparationKind.Equip,
                Need = ReadinessNeed.Armor,
                Severity = ReadinessSeverity.Mandatory,
                Reason = "wear and wield the starter kit"
            };
            ReadinessStepStart begin = world.Start(goal);
            if (!begin.Accepted)
            {
                pausedUntil = now + RefusedPauseSeconds;
                return CampaignPhaseProgress.Running(Detail("equip refused"
                    + (begin.Reason.Length > 0 ? " (" + begin.Reason + ")" : "")),
                    Fraction(), Plan?.HeldCount ?? 0);
            }
            flight = begin.Reference;
            flightGoal = goal;
            flightStep = null;
            flightStarted = now;
            return CampaignPhaseProgress.Running(Detail("putting the kit on"),
                Fraction(), Plan?.HeldCount ?? 0);
        }

        /// <summary>
        /// Gives 0 until a plan exists.
        /// </summary>
        private float Fraction() => Plan?.Fraction ?? 0f;

        /// <summary>
        /// A null goal reads as "step". Otherwise the kind is lowercased and the item is appended
        /// when there is one.
        /// </summary>
        private static string Describe(PreparationGoal goal)
            => goal == null ? "step"
                : goal.Kind.ToString().ToLowerInvariant()
                  + (goal.Item.Length > 0 ? " " + goal.Item : "");

        private string Detail(string text)
        {
            string full = "starter kit: " + text;
            // Example: a 200-character message keeps its first 159 characters plus an ellipsis,
            // 160 in all.
            return full.Length > 160 ? full.Substring(0, 159) + "…" : full;
        }
    }
}
