using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Fills the corridor between two points up to a target height. A raise
    // phase spends stone first; an optional level phase then works the same
    // corridor toward the target. Each phase plans its nodes from a survey,
    // walks within reach of one node, acts once, and re-surveys after a
    // round that placed something.
    //
    // Order: survey -> raise rounds -> level rounds -> measure once -> report.
    public sealed class TerraformFillRun
    {
        // The attempt ceiling, so a run is bounded before it starts: it can
        // never loop on a placement that is not landing.
        public int MaxAttempts
        {
            // With MaxOps clamped to 1..24 this is 11..34; MaxOps 10 gives 10 + 6 + 4 = 20
            // attempts. The 6 matches the level phase's cap of six placements.
            get { return Math.Max(1, Order.MaxOps) + 6 + 4; }
        }

        public readonly TerraformFillOrder Order;

        public bool Finished
        {
            get { return stage == Stage.Done; }
        }

        public int Placed
        {
            get { return RaisePlaced + LevelPlaced; }
        }

        public bool Raising
        {
            get { return phase == Phase.Raise; }
        }

        public string PhaseName
        {
            get
            {
                switch (phase)
                {
                    case Phase.Raise: return "raise";
                    default: return "level";
                }
            }
        }

        public int StepsTotal
        {
            // A progress estimate: placements so far plus the nodes not yet passed in this round,
            // capped by the attempt ceiling and never below Placed. Placed 3, 8 nodes and cursor 2
            // give 3 + 6 = 9.
            get { return Math.Max(Placed, Math.Min(MaxAttempts, Placed + Math.Max(0, (nodes == null ? 0 : nodes.Count) - cursor))); }
        }

        public int RaisePlaced;

        public int LevelPlaced;

        public int StoneSpent;

        public int Attempts;

        public int Failures;

        public int Rounds;

        public int Skipped;

        public TerraformOutcome Outcome = TerraformOutcome.Nothing;

        public TerraformRefusal Reason;

        public TerraformRefusal LastReason;

        public float Target = float.NaN;

        public float DepthBefore = float.NaN;

        public float DepthAfter = float.NaN;

        public bool LevelSkippedNoTool;

        private enum Phase : byte { Raise, Level }

        private enum Stage : byte { Survey, Choose, Approach, Act, Settle, Done }

        private enum Then : byte { Resurvey, Measure }

        private readonly double deadline;

        private Phase phase;
        private Stage stage;
        private Then then;

        private double settleUntil;
        private double nextActAt;
        private double staminaSince;
        private double progressAt;

        private HeightGrid grid;
        private List<FarmPoint> nodes;
        private int cursor;

        // Nodes placed in the current round, and rounds run in the current
        // phase.
        private int roundPlaced;
        private int roundsInPhase;

        private FarmPoint target;
        private string targetKey = "";
        private bool first = true;
        private float lastDepth = float.MaxValue;
        private bool measured;
        private bool stalled;
        private bool raiseStopped;
        private TerraformOutcome pendingHint;
        private TerraformRefusal pendingReason;

        private readonly HashSet<string> blocked = new HashSet<string>(StringComparer.Ordinal);

        private readonly HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);

        public TerraformFillRun(TerraformFillOrder order, double now)
        {
            Order = order ?? throw new ArgumentNullException("order");
            // Clamped into 1..24 on the order itself, before the deadline reads it. 10 ops give 60
            // + 16 × 6 = 156 s and 24 give 240 s, so the 480 s cap never binds.
            order.MaxOps = Math.Max(1, Math.Min(24, order.MaxOps));
            // The run ends on its own attempt and placement ceilings; this is
            // only the hard stop behind them.
            deadline = now + Math.Min(480d, 60d + (order.MaxOps + 6) * 6d);
        }

        /// <summary>
        /// Next ends the run at the deadline itself. This later backstop leaves room for a settle
        /// and measure to finish. A finished run never expires.
        /// </summary>
        public bool Expired(double now) { return stage != Stage.Done && now > deadline + EvidenceAge + 30; }

        // How long the world is given to settle before it is read back.
        private const float EvidenceAge = 1.6f;

        private TerraformArea Area
        {
            // Rebuilt on each read. The 1.5 is the same value every Depth call passes, so surveys
            // and depths cover one strip.
            get { return TerraformFillPlanner.Corridor(Order.From, Order.To, 1.5f); }
        }

        // A quarter-metre grid key, so a node is remembered across rounds.
        private static string KeyOf(FarmPoint p)
        {
            // Rounds to the nearest quarter metre, so X 10.1 and Z -2.3 give "40:-9". Points
            // closer than about 0.125 m on both axes share a key.
            return Math.Round((double)(p.X * 4f)).ToString("0") + ":" + Math.Round((double)(p.Z * 4f)).ToString("0");
        }

        public FarmCommand Next(FarmTick tick, ITerraformFillWorld world)
        {
            if (stage == Stage.Done) { return FarmCommand.Finish(); }

            // Interrupts, a dead or disowned companion and night go straight to End, so these runs
            // are never measured.
            if (tick.Interrupted) { return End(TerraformOutcome.Aborted, TerraformRefusal.Interrupted); }

            var npc = world.Npc();
            if (npc.Dead || !npc.OwnerOk) { return End(TerraformOutcome.Aborted, TerraformRefusal.NotReady); }
            if (Order.StopAtNight && npc.Night) { return End(TerraformOutcome.Aborted, TerraformRefusal.Night); }

            // A settle wait must still read back past the deadline, or a
            // landed placement is never measured.
            if (stage != Stage.Settle)
            {
                // A timeout that has already placed is a partial report.
                if (tick.Now > deadline) { return Conclude(TerraformOutcome.TimedOut, TerraformRefusal.Timeout, tick); }
                // Attempts counts calls to Place, less the refunds for stamina and for stone or
                // station refusals.
                if (Attempts >= MaxAttempts) { return Conclude(TerraformOutcome.Partial, TerraformRefusal.Budget, tick); }
                // Failures is reset on every placement, so this means four failures in a row. With
                // no noted refusal it reports Budget.
                if (Failures >= 4) { return Conclude(TerraformOutcome.Aborted, LastReason == TerraformRefusal.None ? TerraformRefusal.Budget : LastReason, tick); }
            }

            // This is checked after the ceilings, so a companion held here still times out.
            if (npc.Locked || npc.Danger) { return FarmCommand.Hold(); }

            var clock = new FarmTick { Now = tick.Now, Npc = npc.Position };
            switch (stage)
            {
                case Stage.Survey: return StepSurvey(clock, world);
                case Stage.Settle:
                    // Settle comes before either a resurvey or the final measure. Until
                    // settleUntil the world is left alone.
                    if (clock.Now < settleUntil) { return FarmCommand.Hold(); }
                    if (then == Then.Measure) { return Measure(world); }
                    stage = Stage.Survey;
                    return FarmCommand.Hold();
                case Stage.Choose: return StepChoose(clock, world);
                case Stage.Approach: return StepApproach(clock);
                default: return StepAct(clock, world);
            }
        }

        // The one read-back before the report: the depth left after the run.
        private FarmCommand Measure(ITerraformFillWorld world)
        {
            // Set first so that the Conclude which follows cannot send the run back into another
            // settle.
            measured = true;
            HeightGrid now = world.Survey(Area);
            // A failed read-back leaves DepthAfter NaN, so Finalize cannot call the run Complete
            // from depth.
            if (now != null && now.KnownCount(Area) >= 2)
            {
                DepthAfter = TerraformFillPlanner.Depth(now, Order.From, Order.To, 1.5f, Target);
            }
            return Finalize(pendingHint, pendingReason);
        }

        private FarmCommand StepSurvey(FarmTick now, ITerraformFillWorld world)
        {
            var area = Area;
            if (!area.Finite) { return Conclude(TerraformOutcome.Nothing, TerraformRefusal.NoGround, now); }

            grid = world.Survey(area);
            // Fewer than two known vertices is not a terrain report.
            if (grid == null || grid.KnownCount(area) < 2)
            {
                // Only the first survey reports an unloaded zone. A later failed survey is
                // NoGround, and a run with placements still settles and measures.
                return Conclude(TerraformOutcome.Nothing,
                    first ? TerraformRefusal.ZoneNotLoaded : TerraformRefusal.NoGround, now);
            }

            if (first)
            {
                first = false;
                // The rim's height unless the commander asked for an absolute
                // height.
                Target = float.IsNaN(Order.Target)
                    ? TerraformFillPlanner.RimTarget(grid, Order.From, Order.To)
                    : Order.Target;
                if (float.IsNaN(Target) || float.IsInfinity(Target))
                {
                    return Conclude(TerraformOutcome.Nothing, TerraformRefusal.NoGround, now);
                }

                DepthBefore = TerraformFillPlanner.Depth(grid, Order.From, Order.To, 1.5f, Target);
                lastDepth = DepthBefore;
                // DepthAfter is set so the report carries both depths even though nothing was
                // placed.
                if (DepthBefore <= Order.Tolerance)
                {
                    DepthAfter = DepthBefore;
                    return Conclude(TerraformOutcome.Nothing, TerraformRefusal.NothingToDo, now);
                }
            }
            else
            {
                // A round in this phase that did not lower the depth is a
                // stall: stop instead of redoing it.
                var depth = TerraformFillPlanner.Depth(grid, Order.From, Order.To, 1.5f, Target);
                // The depth must fall by more than 0.05 per round, so 1.20 then 1.16 is a stall.
                // lastDepth is not reset between phases.
                stalled = roundsInPhase > 0 && depth >= lastDepth - 0.05f;
                lastDepth = depth;
            }

            return StartPhase(now, world);
        }

        // The raise phase is over. Its refusal, if any, is recorded, and the
        // level phase follows when the order asks for it.
        private FarmCommand NextPhase(FarmTick now, ITerraformFillWorld world, TerraformRefusal reason)
        {
            // Reason keeps the first refusal that ended a phase; LastReason keeps the latest.
            if (reason != TerraformRefusal.None)
            {
                LastReason = reason;
                if (Reason == TerraformRefusal.None) { Reason = reason; }
            }
            // The level phase only ever follows the raise phase, and only once.
            if (phase == Phase.Raise && Order.LevelFinish)
            {
                phase = Phase.Level;
                roundsInPhase = 0;
                stalled = false;
                return StartPhase(now, world);
            }
            return EndAll(now);
        }

        // An empty run names the refusal that stopped it.
        private FarmCommand EndAll(FarmTick now)
        {
            if (Placed == 0)
            {
                return Conclude(TerraformOutcome.Nothing, Reason != TerraformRefusal.None ? Reason : Dominant(), now);
            }
            // Complete is only a hint here. Conclude measures first, and Finalize keeps Complete
            // only if the remaining depth is at most 0.3; otherwise the run ends as Partial.
            return Conclude(TerraformOutcome.Complete, Reason, now);
        }

        // Plans the next round of the current phase from the settled survey.
        private FarmCommand StartPhase(FarmTick now, ITerraformFillWorld world)
        {
            // done is per round and cleared here. blocked is kept for the whole run, across rounds
            // and both phases.
            cursor = 0;
            roundPlaced = 0;
            done.Clear();
            var depth = TerraformFillPlanner.Depth(grid, Order.From, Order.To, 1.5f, Target);

            if (phase == Phase.Raise)
            {
                // Raising stops once the depth is 0.8 or less. The same 0.8 is the planner
                // threshold below, which leaves the rest to levelling.
                if (raiseStopped || stalled || roundsInPhase >= 4 || RaisePlaced >= Order.MaxOps || depth <= 0.8f)
                {
                    return NextPhase(now, world, TerraformRefusal.None);
                }

                var tool = world.Tool(TerraformOpKind.Raise);
                if (tool != TerraformToolState.Ready)
                {
                    // Any state other than Ready or Worn is reported as NoTool.
                    return NextPhase(now, world, tool == TerraformToolState.Worn ? TerraformRefusal.ToolWorn : TerraformRefusal.NoTool);
                }

                var facts = world.Facts(TerraformOpKind.Raise);
                var change = world.RaiseChange();
                var stonePerOp = world.StonePerOp();
                // A stone cost of at least 1 also keeps the budget division below from dividing by
                // zero.
                if (facts == null || !facts.Valid || !facts.Raise || float.IsNaN(change) || change < 0.05f || stonePerOp < 1)
                {
                    return NextPhase(now, world, TerraformRefusal.NotReady);
                }

                var stone = world.Stone();
                if (stone < stonePerOp)
                {
                    return NextPhase(now, world, TerraformRefusal.NoStone);
                }
                if (!world.StationNear())
                {
                    return NextPhase(now, world, TerraformRefusal.NoStation);
                }

                // Never plan more raises than the order or the carried stone
                // allows.
                var budget = Math.Min(Order.MaxOps - RaisePlaced, stone / stonePerOp);
                // Example: MaxOps 10 with 4 placed and 25 stone at 2 each gives min(6, 12) = 6
                // nodes. The radius falls back to Radius when no height verb has one.
                nodes = TerraformFillPlanner.Nodes(grid, Order, Target, 0.8f, TerraformFillPlanner.RaiseStep(facts),
                    facts.HeightRadius > 0f ? facts.HeightRadius : facts.Radius, budget);
                if (nodes.Count == 0)
                {
                    // An empty plan ends the phase without naming a refusal.
                    return NextPhase(now, world, TerraformRefusal.None);
                }
            }
            else
            {
                // Converged, or what is left cannot be reached.
                if (stalled || roundsInPhase >= 4 || LevelPlaced >= 6 || depth <= Order.Tolerance)
                {
                    return EndAll(now);
                }

                if (world.Tool(TerraformOpKind.Level) != TerraformToolState.Ready)
                {
                    // A missing or unusable level tool ends the run with this flag, not with a
                    // refusal.
                    LevelSkippedNoTool = true;
                    return EndAll(now);
                }

                var facts = world.Facts(TerraformOpKind.Level);
                if (facts == null || !facts.Valid)
                {
                    LevelSkippedNoTool = true;
                    return EndAll(now);
                }

                // 6 - LevelPlaced is positive here, because reaching six has already ended the
                // run.
                nodes = TerraformFillPlanner.Nodes(grid, Order, Target, Order.Tolerance, TerraformRules.StepFor(TerraformOpKind.Level, facts),
                    facts.HeightRadius > 0f ? facts.HeightRadius : facts.Radius, 6 - LevelPlaced);
                if (nodes.Count == 0)
                {
                    return EndAll(now);
                }
            }

            // A round is only counted once its plan has nodes.
            roundsInPhase++;
            Rounds++;
            stage = Stage.Choose;
            return FarmCommand.Hold();
        }

        private TerraformOpKind Kind
        {
            get { return phase == Phase.Raise ? TerraformOpKind.Raise : TerraformOpKind.Level; }
        }

        // Picks the next node of the round that is neither done nor blocked
        // and passes a live probe; at most eight probes per tick.
        private FarmCommand StepChoose(FarmTick now, ITerraformFillWorld world)
        {
            var examined = 0;
            while (nodes != null && cursor < nodes.Count)
            {
                var p = nodes[cursor];
                var key = KeyOf(p);
                // Known keys advance the cursor without a probe, so they do not count toward the
                // eight.
                if (blocked.Contains(key) || done.Contains(key))
                {
                    cursor++;
                    continue;
                }

                // The cursor stays put, so the next tick resumes at this node.
                if (examined >= 8) { return FarmCommand.Hold(); }
                examined++;

                var refusal = TerraformRules.SpotRefusal(world.Probe(Kind, p));
                if (refusal != TerraformRefusal.None)
                {
                    Note(refusal);
                    Skipped++;
                    blocked.Add(key);
                    cursor++;
                    continue;
                }

                target = p;
                targetKey = key;
                // Progress tracking starts fresh for the new target.
                bestDistance = float.MaxValue;
                progressAt = now.Now;
                stage = Stage.Approach;
                return FarmCommand.Hold();
            }

            return PhaseExhausted(now, world);
        }

        // No unblocked node left in the current round.
        private FarmCommand PhaseExhausted(FarmTick now, ITerraformFillWorld world)
        {
            // A round that placed something wants a fresh survey while
            // rounds and attempts remain.
            if (roundPlaced > 0 && roundsInPhase < 4 && Attempts < MaxAttempts)
            {
                then = Then.Resurvey;
                settleUntil = now.Now + EvidenceAge;
                stage = Stage.Settle;
                return FarmCommand.Hold();
            }
            if (phase == Phase.Raise)
            {
                // The raise phase is out of rounds or attempts: survey once
                // more, then move on.
                if (roundPlaced > 0)
                {
                    then = Then.Resurvey;
                    settleUntil = now.Now + EvidenceAge;
                    stage = Stage.Settle;
                    // raiseStopped makes the StartPhase after this survey pass on to levelling.
                    raiseStopped = true;
                    return FarmCommand.Hold();
                }
                return NextPhase(now, world, Dominant() == TerraformRefusal.None ? TerraformRefusal.None : Dominant());
            }
            return EndAll(now);
        }


        private FarmCommand StepApproach(FarmTick now)
        {
            var distance = now.Npc.Flat(target);
            // Within 3.4 m on the flat, the node is worked.
            if (distance <= 3.4f)
            {
                stage = Stage.Act;
                return FarmCommand.Hold();
            }

            // Only a gain of more than 0.25 m counts as progress. After 12 s without one, the node
            // is blocked as NoPath and a failure is counted. The cursor is left alone because
            // StepChoose skips blocked keys.
            if (distance + 0.25f < bestDistance)
            {
                bestDistance = distance;
                progressAt = now.Now;
            }
            else if (now.Now - progressAt > 12)
            {
                Note(TerraformRefusal.NoPath);
                Skipped++;
                blocked.Add(targetKey);
                Failures++;
                stage = Stage.Choose;
                return FarmCommand.Hold();
            }

            return FarmCommand.Move(target, 2.2f);
        }

        private float bestDistance = float.MaxValue;

        private FarmCommand StepAct(FarmTick now, ITerraformFillWorld world)
        {
            // Paces actions after a placement and during stamina waits.
            if (now.Now < nextActAt)
            {
                return FarmCommand.Hold();
            }

            // Re-check against the ground as it is now, not as the round
            // assumed.
            var reason = TerraformRules.SpotRefusal(world.Probe(Kind, target));
            // A refusal here costs neither an attempt nor a failure.
            if (reason != TerraformRefusal.None)
            {
                Note(reason);
                Skipped++;
                blocked.Add(targetKey);
                stage = Stage.Choose;
                return FarmCommand.Hold();
            }

            // The raise phase also stops at its placement budget.
            if (phase == Phase.Raise && RaisePlaced >= Order.MaxOps)
            {
                stage = Stage.Choose;
                // Moving the cursor past the end lets PhaseExhausted close the phase.
                cursor = nodes == null ? 0 : nodes.Count;
                return FarmCommand.Hold();
            }

            // Levelling aims at the target height; a raise has no aim.
            var aim = phase == Phase.Level ? Target : float.NaN;
            // Counted before Place; the stamina and stone or station branches refund it.
            Attempts++;
            var result = world.Place(Kind, target, aim);
            switch (result.State)
            {
                case TerraformPlaceState.Placed:
                    if (phase == Phase.Raise) { RaisePlaced++; StoneSpent += Math.Max(0, world.StonePerOp()); }
                    else { LevelPlaced++; }
                    roundPlaced++;
                    // A placement resets the consecutive-failure count and the stamina clock.
                    Failures = 0;
                    staminaSince = 0;
                    done.Add(targetKey);
                    cursor++;
                    // Leaves about 0.6 s between placements.
                    nextActAt = now.Now + 0.45f + 0.15;
                    stage = Stage.Choose;
                    return FarmCommand.Hold();

                case TerraformPlaceState.Fault:
                    // A fault ends the run at once, without a read-back.
                    return Conclude(TerraformOutcome.Fault, result.Reason == TerraformRefusal.None ? TerraformRefusal.Fault : result.Reason, now);

                default:
                    if (result.Reason == TerraformRefusal.NoStamina)
                    {
                        // Rest, then retry the same node. Bounded so a drain
                        // that never clears cannot spin.
                        Attempts--;
                        // A staminaSince of 0 means no wait is running. It is only reset by a
                        // placement, so the 45 s counts from the first stamina refusal since then,
                        // across retries.
                        if (staminaSince == 0) { staminaSince = now.Now; }
                        if (now.Now - staminaSince > 45)
                        {
                            return Conclude(TerraformOutcome.Partial, TerraformRefusal.NoStamina, now);
                        }

                        // The stage stays Act and the cursor does not move, so the same node is
                        // retried.
                        nextActAt = now.Now + 1.0;
                        return FarmCommand.Hold();
                    }

                    // Out of stone or away from the station ends the raise
                    // phase, after one more survey if this round placed.
                    if (phase == Phase.Raise)
                    {
                        if (result.Reason == TerraformRefusal.NoStone || result.Reason == TerraformRefusal.NoStation)
                        {
                            // Counts as neither an attempt nor a failure.
                            Attempts--;
                            Note(result.Reason);
                            raiseStopped = true;
                            if (roundPlaced > 0)
                            {
                                then = Then.Resurvey;
                                settleUntil = now.Now + EvidenceAge;
                                stage = Stage.Settle;
                                return FarmCommand.Hold();
                            }
                            return NextPhase(now, world, result.Reason);
                        }
                    }

                    // Any other refusal counts as a failure, blocks the node and moves the cursor
                    // on.
                    Note(result.Reason == TerraformRefusal.None ? TerraformRefusal.NotReady : result.Reason);
                    Failures++;
                    Skipped++;
                    blocked.Add(targetKey);
                    cursor++;
                    // Refusals that stop all placement conclude as Partial, and the placements
                    // already made are still measured.
                    if (TerraformRefusals.EndsOrder(LastReason))
                    {
                        return Conclude(TerraformOutcome.Partial, LastReason, now);
                    }

                    stage = Stage.Choose;
                    return FarmCommand.Hold();
            }
        }

        // The per-code refusals observed this run.
        private readonly Dictionary<TerraformRefusal, int> tally = new Dictionary<TerraformRefusal, int>();

        public IReadOnlyDictionary<TerraformRefusal, int> Tally { get { return tally; } }

        // The most frequent refusal; the lowest enum value wins ties.
        public TerraformRefusal Dominant()
        {
            var dominant = TerraformRefusal.None;
            var seen = 0;
            // Dictionary enumeration order is not defined; sorting by key makes the tie rule hold.
            foreach (var pair in tally.OrderBy(k => (int)k.Key))
            {
                if (pair.Value > seen) { dominant = pair.Key; seen = pair.Value; }
            }

            return dominant;
        }

        private void Note(TerraformRefusal reason)
        {
            // None is never tallied and never overwrites LastReason.
            if (reason == TerraformRefusal.None) { return; }

            int seen;
            tally.TryGetValue(reason, out seen);
            tally[reason] = seen + 1;
            LastReason = reason;
        }

        // The one doorway to reaching Done.
        private FarmCommand End(TerraformOutcome outcome, TerraformRefusal reason)
        {
            Outcome = outcome;
            // Reason is overwritten with the final reason.
            Reason = reason;
            stage = Stage.Done;
            return FarmCommand.Finish();
        }

        // Finish the run. A run that placed something and has not measured
        // yet settles and measures once first.
        private FarmCommand Conclude(TerraformOutcome hint, TerraformRefusal reason, FarmTick tick)
        {
            // Fault and Aborted end without a read-back. Other ends that have placed settle first,
            // and Measure then hands the stored hint to Finalize.
            if (!measured && Placed > 0 && hint != TerraformOutcome.Fault && hint != TerraformOutcome.Aborted)
            {
                pendingHint = hint;
                pendingReason = reason;
                then = Then.Measure;
                // Next skips the ceilings while settling, so this read-back happens even past the
                // deadline.
                settleUntil = tick.Now + EvidenceAge;
                stage = Stage.Settle;
                return FarmCommand.Hold();
            }
            return Finalize(hint, reason);
        }

        private FarmCommand Finalize(TerraformOutcome hint, TerraformRefusal reason)
        {
            if (hint == TerraformOutcome.Fault || hint == TerraformOutcome.Aborted)
            {
                return End(hint, reason);
            }
            // A measured depth of 0.3 or less makes any run that placed Complete with no reason,
            // even a timeout.
            if (Placed > 0 && !float.IsNaN(DepthAfter) && DepthAfter <= 0.3f)
            {
                return End(TerraformOutcome.Complete, TerraformRefusal.None);
            }
            if (Placed == 0)
            {
                // An empty run is not complete: it names the refusal that
                // stopped it.
                return End(TerraformOutcome.Nothing,
                    reason != TerraformRefusal.None
                        ? reason
                        : Dominant() != TerraformRefusal.None ? Dominant() : TerraformRefusal.NothingToDo);
            }
            // Placed but not converged: use the given reason, else the most frequent refusal, else
            // Budget.
            var why = reason != TerraformRefusal.None ? reason
                : Dominant() != TerraformRefusal.None ? Dominant() : TerraformRefusal.Budget;
            // TimedOut is the only hint kept; a Complete hint from EndAll becomes Partial here.
            return End(hint == TerraformOutcome.TimedOut ? TerraformOutcome.TimedOut : TerraformOutcome.Partial, why);
        }
    }
}
