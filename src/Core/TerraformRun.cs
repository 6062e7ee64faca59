/*
 * Drives a single terraform order as a tick-driven state machine: the owner calls Next once per
 * tick and carries out the returned command (hold, move or finish) until Finished is true. The
 * first survey builds a queue of sub-operations, where leveling may come before tilling. Each
 * phase plans a node list that the Choose, Approach and Act stages consume one node at a time.
 * Settle windows separate leveling rounds, phase changes and the final measurement. Conclude and
 * End are the two exits; Conclude may first detour through a measurement or a walk back to the
 * order's origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The run is the counterpart of FarmRun. It surveys the order's area into a
    // height map, plans the nodes one pass allows, places them node by node at
    // the companion's pace, measures the result after a settle window and
    // decides the outcome from what the pass changed.
    //
    // Leveling plans toward the median height of the area and stops when the
    // remaining deviation no longer shrinks, after three rounds, or when the
    // budget runs out.
    public sealed class TerraformRun
    {
        /// <summary>
        /// Returning and Done are handled in Next itself; the other stages are dispatched from
        /// Step.
        /// </summary>
        private enum Stage : byte { Survey, Choose, Approach, Act, Settle, Returning, Done }
        /// <summary>
        /// Decides what a finished settle window leads to: another survey, or the final
        /// measurement.
        /// </summary>
        private enum Then : byte { Resurvey, Measure }

        public readonly TerraformOrder Order;

        /// <summary>
        /// Outcome, Reason and the counters below are the run's public report, filled in as it goes
        /// and fixed once it reaches Done.
        /// </summary>
        public TerraformOutcome Outcome = TerraformOutcome.Nothing;
        public TerraformRefusal Reason;
        public TerraformRefusal LastReason;
        public int Placed;
        public int LevelPlaced;
        public int TillPlaced;
        public int PathPlaced;
        public int Attempts;
        public int Failures;
        public int Rounds;
        public int Skipped;
        public int CultivatedAfter;
        public int SoilPoints;
        public int Unreachable;
        /// <summary>
        /// NaN means not yet computed; Measure treats a NaN DeviationAfter on a leveling order as
        /// solved.
        /// </summary>
        public float Target = float.NaN;
        public float GradientBefore = float.NaN;
        public float GradientAfter = float.NaN;
        public float DeviationBefore = float.NaN;
        public float DeviationAfter = float.NaN;
        public bool Returned;
        public bool LevelSkippedNoTool;
        public bool LevelSkippedSteep;
        public bool Leveled;

        private Stage stage;
        private Then then;
        /// <summary>
        /// Fixed at construction; Next concludes with TimedOut once the clock passes it, except
        /// while settling.
        /// </summary>
        private readonly double deadline;
        private double returnDeadline;
        private double progressAt;
        private double settleUntil;
        /// <summary>
        /// Paces placements: 0.6 seconds after a success and 1 second while waiting for stamina.
        /// </summary>
        private double nextActAt;
        /// <summary>
        /// Zero means no stamina wait is in progress; it is set on the first NoStamina result and
        /// cleared by a success.
        /// </summary>
        private double staminaSince;

        // The sub-operation currently being executed and the whole sequence.
        private TerraformOpKind phase;
        /// <summary>
        /// Built once on the first survey; null until then, which is how StepSurvey recognises that
        /// survey.
        /// </summary>
        private List<TerraformOpKind> queue;

        private HeightGrid grid;
        private List<FarmPoint> nodes;
        /// <summary>
        /// Index of the next node to consider; blocked and done nodes are skipped by moving it
        /// forward.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Placements in the current leveling round; PhaseExhausted uses it to decide whether
        /// another round is worth a survey.
        /// </summary>
        private int roundPlaced;
        private FarmPoint target;
        private string targetKey = "";
        /// <summary>
        /// Closest flat distance reached so far on the current approach, used to detect that the
        /// companion has stopped getting closer.
        /// </summary>
        private float bestDistance = float.MaxValue;
        /// <summary>
        /// Keys of refused or failed nodes; never cleared, so a spot refused in one round or phase
        /// stays skipped in later ones.
        /// </summary>
        private readonly HashSet<string> blocked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys placed in the current phase; StartPhase clears it, so a new leveling round may
        /// strike the same spot again.
        /// </summary>
        private readonly HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
        private IReadOnlyList<FarmPoint> soilSample;
        /// <summary>
        /// Set by Measure; once true, Conclude no longer defers to a settle and measure.
        /// </summary>
        private bool measured;
        private bool pendingSet;
        private TerraformOutcome pendingHint;
        private TerraformRefusal pendingReason;
        /// <summary>
        /// Deviation seen at the start of the previous leveling round; the starting MaxValue means
        /// the first round can never count as stalled.
        /// </summary>
        private float lastLevelDeviation = float.MaxValue;

        private readonly Dictionary<TerraformRefusal, int> tally = new Dictionary<TerraformRefusal, int>();

        public TerraformRun(TerraformOrder order, double now)
        {
            // MaxSteps is clamped on the order itself, so the owner sees the clamped budget too.
            Order = order ?? throw new ArgumentNullException(nameof(order));
            order.MaxSteps = TerraformRules.ClampMaxSteps(order.MaxSteps);
            phase = order.Kind;
            // The deadline grows by 5 seconds per step on top of a 90 second base and is capped at
            // 900: MaxSteps 40 gives 290 seconds, MaxSteps 200 would give 1090 and is capped.
            deadline = now + Math.Min(900d, 90d + order.MaxSteps * 5d);
        }

        public bool Finished => stage == Stage.Done;
        public bool Returning => stage == Stage.Returning;
        public int Progress => Placed;
        /// <summary>
        /// Estimates the total as placed plus the nodes left after the cursor, capped by the budget
        /// and never below Placed: Placed 5, 20 nodes, cursor 8 gives 5 + 12 = 17.
        /// </summary>
        public int StepsTotal => Math.Max(Placed, Math.Min(Order.MaxSteps, Placed + Math.Max(0, (nodes?.Count ?? 0) - cursor)));
        public IReadOnlyDictionary<TerraformRefusal, int> Tally => tally;

        // A hard limit beyond the run's own deadline (or the return deadline),
        // so a run that never finishes is still ended by its owner.
        public bool Expired(double now)
        {
            if (stage == Stage.Done) return false;
            // The grace is 5 seconds past the return deadline, or 95 seconds past the work
            // deadline, which leaves room for a settle and measurement after TimedOut.
            return stage == Stage.Returning ? now > returnDeadline + 5d
                                            : now > deadline + 90d + 5d;
        }

        public string PhaseName => phase == TerraformOpKind.Level ? "level"
                                  : phase == TerraformOpKind.Till ? "till" : "path";
        public TerraformOpKind Phase => phase;

        private void Note(TerraformRefusal r)
        {
            // None is never tallied, so LastReason only ever holds a real refusal.
            if (r == TerraformRefusal.None) return;
            tally.TryGetValue(r, out var n);
            tally[r] = n + 1;
            LastReason = r;
        }

        public TerraformRefusal Dominant()
        {
            var best = TerraformRefusal.None;
            var count = 0;
            // Keys are visited in ascending enum order and only a strictly larger count replaces
            // the leader, so a tie goes to the lower enum value; an empty tally yields None.
            foreach (var kv in tally.OrderBy(k => (byte)k.Key))
                if (kv.Value > count) { best = kv.Key; count = kv.Value; }
            return best;
        }

        /// <summary>
        /// Quantises to quarter units so nearby points share a key: X 1.1 and Z -2.3 scale to 4.4
        /// and -9.2 and give "4:-9". Math.Round rounds halves to even by default.
        /// </summary>
        private static string KeyOf(FarmPoint p) =>
            Math.Round((double)(p.X * 4f)).ToString("0") + ":" + Math.Round((double)(p.Z * 4f)).ToString("0");

        // ------------------------------------------------------------------ exits

        // hint is not yet the final answer: when something was placed and the
        // result has not been measured, the run settles and measures first, then
        // concludes with the same hint and reason.
        private FarmCommand Conclude(TerraformOutcome hint, TerraformRefusal reason, FarmTick tick)
        {
            // Defers only when something was placed and there is something to measure: a soil
            // sample for tilling or at least one leveling placement. A Fault is never deferred.
            if (!measured && hint != TerraformOutcome.Fault && Placed > 0
                && ((Order.Kind == TerraformOpKind.Till && soilSample != null) || LevelPlaced > 0))
            {
                pendingSet = true;
                pendingHint = hint;
                pendingReason = reason;
                // Measure sees pendingSet and calls back here with the same hint and reason;
                // measured is true by then, so the second call goes through.
                then = Then.Measure;
                settleUntil = tick.Now + 1.6f;
                stage = Stage.Settle;
                return FarmCommand.Hold();
            }

            Reason = reason;
            // None becomes Complete or Nothing depending on progress, Partial and Nothing become
            // Partial whenever anything was placed, and other hints such as TimedOut, Fault or
            // Complete are kept as given.
            Outcome = hint == TerraformOutcome.None
                ? (Progress > 0 ? TerraformOutcome.Complete : TerraformOutcome.Nothing)
                : (hint == TerraformOutcome.Partial || hint == TerraformOutcome.Nothing)
                    ? (Progress > 0 ? TerraformOutcome.Partial : TerraformOutcome.Nothing)
                    : hint;

            // A return leg is started only for a known position more than 3 units from the origin;
            // faulted or aborted runs finish where they stand.
            if (Order.NeedsReturn && Outcome != TerraformOutcome.Fault && Outcome != TerraformOutcome.Aborted
                && tick.Npc.Finite && tick.Npc.Flat(Order.Origin) > 3f)
            {
                stage = Stage.Returning;
                returnDeadline = tick.Now + 90d;
                return FarmCommand.Hold();
            }

            // Finishing directly means either no return was needed or the companion is already
            // within 3 units of the origin.
            Returned = !Order.NeedsReturn || tick.Npc.Flat(Order.Origin) <= 3f;
            stage = Stage.Done;
            return FarmCommand.Finish();
        }

        /// <summary>
        /// Immediate exit for aborts: no measurement and no return leg. Nothing is still upgraded
        /// to Partial when something was placed.
        /// </summary>
        private FarmCommand End(TerraformOutcome outcome, TerraformRefusal reason)
        {
            Outcome = Progress > 0 && outcome == TerraformOutcome.Nothing ? TerraformOutcome.Partial : outcome;
            Reason = reason;
            stage = Stage.Done;
            return FarmCommand.Finish();
        }

        // ------------------------------------------------------------------ loop

        public FarmCommand Next(FarmTick tick, ITerraformWorld world)
        {
            // The checks below are ordered: run state and owner first, then the return leg, then
            // the night stop, then deadline, budget and failure limits, and only then the hold for
            // lock or danger.
            if (stage == Stage.Done) return FarmCommand.Finish();
            if (tick.Interrupted) return End(TerraformOutcome.Aborted, TerraformRefusal.Interrupted);

            var npc = world.Npc();
            if (npc.Dead || !npc.OwnerOk) return End(TerraformOutcome.Aborted, TerraformRefusal.NotReady);

            if (stage == Stage.Returning)
            {
                // Arrival wins over the deadline, so reaching the origin on the last tick still
                // counts as Returned.
                if (npc.Position.Flat(Order.Origin) <= 3f) { Returned = true; stage = Stage.Done; return FarmCommand.Finish(); }
                if (tick.Now > returnDeadline) { Returned = false; stage = Stage.Done; return FarmCommand.Finish(); }
                if (npc.Danger || npc.Locked) return FarmCommand.Hold();
                return FarmCommand.Move(Order.Origin, 2f);
            }

            if (Order.StopAtNight && npc.Night) return End(TerraformOutcome.Aborted, TerraformRefusal.Night);

            // A run that is settling is not cut off by the deadline or the budget:
            // the measurement decides the answer it was about to give.
            if (stage != Stage.Settle && tick.Now > deadline)
                return Conclude(TerraformOutcome.TimedOut, TerraformRefusal.Timeout, tick);
            // Attempts counts only placement calls that did not end in a stamina wait, so the
            // budget is spent by tries, not by successes.
            if (Attempts >= Order.MaxSteps && stage != Stage.Settle)
                return Conclude(TerraformOutcome.Partial, TerraformRefusal.Budget, tick);
            // Failures is reset by every success, so this stops after four placement or approach
            // failures in a row.
            if (stage != Stage.Settle && Failures >= 4)
                return Conclude(TerraformOutcome.Partial, LastReason == TerraformRefusal.None ? TerraformRefusal.Budget : LastReason, tick);

            if (npc.Locked || npc.Danger) return FarmCommand.Hold();

            // Step receives a fresh tick whose position comes from the world's NPC facts rather
            // than from the caller's tick.
            var t = new FarmTick { Now = tick.Now, Npc = npc.Position };
            return Step(t, npc, world);
        }

        private FarmCommand Step(FarmTick tick, TerraformNpcFacts npc, ITerraformWorld world)
        {
            switch (stage)
            {
                case Stage.Survey:
                    return StepSurvey(tick, world);

                case Stage.Settle:
                    if (tick.Now < settleUntil) return FarmCommand.Hold();
                    // With Then.Resurvey the next tick re-enters StepSurvey, which restarts the
                    // current phase on fresh terrain.
                    if (then == Then.Measure) return Measure(tick, world);
                    stage = Stage.Survey;
                    return FarmCommand.Hold();

                case Stage.Choose:
                    return StepChoose(tick, world);

                case Stage.Approach:
                    return StepApproach(tick);

                // Only Act reaches here, since Next handles Returning and Done before calling
                // Step.
                default:
                    return StepAct(tick, world);
            }
        }

        // --------------------------------------------------------------- surveying

        private FarmCommand StepSurvey(FarmTick tick, ITerraformWorld world)
        {
            var first = queue == null;
            // A path has no area of its own; it is planned inside the box its two
            // ends span, padded so a node at an end can actually be reached.
            var area = Order.Kind == TerraformOpKind.Path ? PathArea() : Order.Area;
            // A non-finite area ends with Nothing, or with Partial once Conclude sees earlier
            // placements.
            if (!area.Finite) return Conclude(TerraformOutcome.Nothing, TerraformRefusal.NoGround, tick);

            grid = world.Survey(area);
            // Fewer than two known cells gives no median or gradient; on the first survey this is
            // reported as ZoneNotLoaded, on later ones as NoGround.
            if (grid == null || grid.KnownCount(area) < 2)
                return Conclude(first ? TerraformOutcome.Partial : TerraformOutcome.Partial,
                                first ? TerraformRefusal.ZoneNotLoaded : TerraformRefusal.NoGround, tick);

            if (first)
            {
                queue = new List<TerraformOpKind>();
                GradientBefore = grid.MaxGradient(area);
                DeviationBefore = float.NaN;

                if (Order.Kind == TerraformOpKind.Level || Order.Kind == TerraformOpKind.Till)
                {
                    // The median is the leveling target for the whole run; later rounds keep
                    // striking toward this value and never recompute it.
                    Target = grid.Median(area);
                    DeviationBefore = grid.MaxDeviation(area, Target);
                    if (Order.Kind == TerraformOpKind.Level
                        || (Order.LevelFirst && TerraformRules.NeedsLeveling(grid, area, Order.SlopeLimit)))
                    {
                        var lt = world.Tool(TerraformOpKind.Level);
                        // When tilling, leveling first is skipped (and noted) if the
                        // tool is missing or most of the area is too steep; a pure
                        // leveling order that is too steep ends as TooSteep.
                        Unreachable = grid.Unreachable(area, Target);
                        // Steep means more than half the known cells are unreachable: 6 of 10 is
                        // steep, 5 of 10 is not.
                        var steep = Unreachable * 2 > grid.KnownCount(area);
                        if (lt != TerraformToolState.Ready && Order.Kind == TerraformOpKind.Till)
                        {
                            LevelSkippedNoTool = true;
                        }
                        else if (steep && Order.Kind == TerraformOpKind.Till)
                        {
                            LevelSkippedSteep = true;
                        }
                        else
                        {
                            // TooSteep is reported only with a ready tool; a leveling order
                            // without one queues Level anyway, and StartPhase then reports the
                            // missing or worn tool.
                            if (steep && Order.Kind == TerraformOpKind.Level && lt == TerraformToolState.Ready)
                            {
                                DeviationAfter = DeviationBefore;
                                return Conclude(TerraformOutcome.Nothing, TerraformRefusal.TooSteep, tick);
                            }
                            queue.Add(TerraformOpKind.Level);
                        }
                    }
                    if (Order.Kind == TerraformOpKind.Level)
                        queue.Add(TerraformOpKind.Level);
                    else
                        queue.Add(Order.Kind);
                }
                else
                {
                    queue.Add(Order.Kind);
                }

                // The same sub-operation can appear twice (explicit level then the
                // requested kind); run each once, in the requested order.
                queue = queue.Distinct().ToList();
                // Distinct keeps the first occurrence, so a leveling order becomes [Level] and a
                // till order that needs leveling becomes [Level, Till].
                return StartPhase(queue[0], tick, world, true);
            }

            // Later surveys restart whatever phase is current, which PhaseExhausted may already
            // have moved to the next queued one.
            return StartPhase(phase, tick, world, false);
        }

        private TerraformArea PathArea()
        {
            var cx = (Order.PathFrom.X + Order.PathTo.X) / 2f;
            var cz = (Order.PathFrom.Z + Order.PathTo.Z) / 2f;
            // Pads each half extent by 1.5: ends at (0,0) and (10,4) give centre (5,2) and half
            // extents 6.5 and 3.5.
            return new TerraformArea(cx, cz,
                                     Math.Abs(Order.PathFrom.X - Order.PathTo.X) / 2f + 1.5f,
                                     Math.Abs(Order.PathFrom.Z - Order.PathTo.Z) / 2f + 1.5f,
                                     false);
        }

        // Builds the node list for one phase and opens it. Returns the next command.
        private FarmCommand StartPhase(TerraformOpKind kind, FarmTick tick, ITerraformWorld world, bool firstOfPhase)
        {
            // cursor, roundPlaced and done are per-round state; blocked is deliberately kept.
            phase = kind;
            cursor = 0;
            roundPlaced = 0;
            done.Clear();

            var state = world.Tool(kind);
            // Tool problems conclude with Partial, which Conclude turns into Nothing when nothing
            // was placed yet.
            if (state == TerraformToolState.Missing) return Conclude(TerraformOutcome.Partial, TerraformRefusal.NoTool, tick);
            if (state == TerraformToolState.Worn) return Conclude(TerraformOutcome.Partial, TerraformRefusal.ToolWorn, tick);

            var facts = world.Facts(kind);
            if (facts == null || !facts.Valid) return Conclude(TerraformOutcome.Partial, TerraformRefusal.NotReady, tick);

            // Planners receive only the budget that is left, so later rounds and phases plan fewer
            // nodes.
            var budgetLeft = Math.Max(0, Order.MaxSteps - Attempts);
            var step = TerraformRules.StepFor(kind, facts);
            var area = Order.Kind == TerraformOpKind.Path ? PathArea() : Order.Area;

            if (kind == TerraformOpKind.Level)
            {
                // A repeated round that did not lower the remaining deviation is
                // treated like an empty one: leveling stops there.
                var deviation = grid.MaxDeviation(area, Target);
                // A round must lower the deviation by more than 0.05 to continue: 0.80 followed by
                // 0.77 counts as stalled because 0.77 >= 0.75.
                var stalled = Rounds > 0 && deviation >= lastLevelDeviation - 0.05f;
                lastLevelDeviation = deviation;
                nodes = stalled ? new List<FarmPoint>()
                                : TerraformPlanner.LevelNodes(grid, area, Target, 0.25f,
                                                              step, facts.HeightRadius, tick.Npc, budgetLeft);
                if (nodes.Count == 0)
                {
                    DeviationAfter = grid.MaxDeviation(area, Target);
                    GradientAfter = grid.MaxGradient(area);
                    // Only a pure leveling order with nothing to do in its first round ends here;
                    // otherwise leveling counts as done if any round ran, and the queue moves on.
                    if (Rounds == 0 && Order.Kind == TerraformOpKind.Level)
                        return Conclude(TerraformOutcome.Nothing, TerraformRefusal.NothingToDo, tick);
                    Leveled = Rounds > 0;
                    return NextPhase(tick, world);
                }
                // Rounds counts only rounds that planned nodes, and PhaseExhausted caps it at
                // three.
                Rounds++;
            }
            else if (kind == TerraformOpKind.Till)
            {
                // With explicit targets the strokes are placed to cover them,
                // keeping clear of the given point when the order asks for it;
                // otherwise a lattice over the area is used.
                nodes = Order.Targets != null
                    ? TerraformPlanner.Cover(Order.Targets, facts.PaintCleared ? facts.PaintRadius : facts.Radius,
                                             Order.KeepClear, Order.ClearOf, 2.6f, budgetLeft)
                    : TerraformPlanner.Lattice(Order.Area, step, tick.Npc, budgetLeft, step * 0.5f);
                // The sample used for measurement is the explicit targets when given, otherwise an
                // area lattice; SoilPoints reports its size.
                soilSample = Order.Targets ?? SamplePoints(Order.Area);
                SoilPoints = soilSample.Count;
                // If leveling placed anything, Conclude still measures first, and the outcome
                // becomes Partial because progress is non-zero.
                if (nodes.Count == 0) return Conclude(TerraformOutcome.Nothing, TerraformRefusal.NothingToDo, tick);
            }
            else
            {
                nodes = TerraformPlanner.Line(Order.PathFrom, Order.PathTo, step, budgetLeft);
                if (nodes.Count == 0) return Conclude(TerraformOutcome.Nothing, TerraformRefusal.NothingToDo, tick);
            }

            stage = Stage.Choose;
            return FarmCommand.Hold();
        }

        // Sample points on a regular lattice inside the area, used to measure how
        // much of it ended up cultivated.
        public static List<FarmPoint> SamplePoints(TerraformArea area)
        {
            var points = new List<FarmPoint>();
            // Cells run outward from the centre in 1.5 steps: HalfX 4 gives floor(2.67) = 2, so
            // five columns from CX-3 to CX+3.
            var halfCellsX = (int)Math.Floor(area.HalfX / 1.5f);
            var halfCellsZ = (int)Math.Floor(area.HalfZ / 1.5f);
            for (var j = -halfCellsZ; j <= halfCellsZ; j++)
                for (var i = -halfCellsX; i <= halfCellsX; i++)
                {
                    var x = area.CX + i * 1.5f;
                    var z = area.CZ + j * 1.5f;
                    // The small tolerance keeps lattice points that land exactly on the area's
                    // edge.
                    if (area.Contains(x, z, 0.001f)) points.Add(new FarmPoint(x, 0f, z));
                }
            return points;
        }

        private FarmCommand NextPhase(FarmTick tick, ITerraformWorld world)
        {
            var i = queue.IndexOf(phase);
            if (i >= 0 && i + 1 < queue.Count)
                return StartPhase(queue[i + 1], tick, world, true);
            return Finish(tick, world);
        }

        private FarmCommand Finish(FarmTick tick, ITerraformWorld world)
        {
            // With nothing placed there is nothing to measure; the most frequent refusal explains
            // why, falling back to NothingToDo.
            if (Placed == 0)
                return Conclude(TerraformOutcome.Nothing, Dominant() == TerraformRefusal.None ? TerraformRefusal.NothingToDo : Dominant(), tick);
            then = Then.Measure;
            settleUntil = tick.Now + 1.6f;
            stage = Stage.Settle;
            return FarmCommand.Hold();
        }

        // One fresh survey after the settle window, so what the pass changed is
        // what is measured.
        private FarmCommand Measure(FarmTick tick, ITerraformWorld world)
        {
            measured = true;
            // The fresh survey covers the order area, so a path run never updates DeviationAfter
            // or GradientAfter here.
            if (Order.Kind != TerraformOpKind.Path && LevelPlaced > 0 && grid != null)
            {
                var fresh = world.Survey(Order.Area);
                if (fresh != null)
                {
                    DeviationAfter = fresh.MaxDeviation(Order.Area, Target);
                    GradientAfter = fresh.MaxGradient(Order.Area);
                }
            }

            if (Order.Kind == TerraformOpKind.Till && soilSample != null)
            {
                CultivatedAfter = world.Cultivated(soilSample);
                // A deferred conclusion keeps its original hint once the numbers are recorded.
                if (pendingSet) return Conclude(pendingHint, pendingReason, tick);
                if (CultivatedAfter == 0)
                    return Conclude(TerraformOutcome.Nothing, Dominant() == TerraformRefusal.None ? TerraformRefusal.NoGround : Dominant(), tick);
                // Complete only when every sample point is cultivated; any shortfall is Partial
                // with the most frequent refusal as the reason.
                var full = CultivatedAfter >= soilSample.Count;
                return Conclude(full ? TerraformOutcome.Complete : TerraformOutcome.Partial,
                                full ? TerraformRefusal.None : Dominant(), tick);
            }

            if (pendingSet) return Conclude(pendingHint, pendingReason, tick);

            if (Order.Kind == TerraformOpKind.Level)
            {
                // Solved within 0.25 of the target, the same tolerance passed to the planner; with
                // unreachable cells left, the remainder is blamed on steepness.
                var solved = float.IsNaN(DeviationAfter) || DeviationAfter <= 0.25f;
                return Conclude(solved ? TerraformOutcome.Complete : TerraformOutcome.Partial,
                                solved ? TerraformRefusal.None
                                       : (Unreachable > 0 ? TerraformRefusal.TooSteep : Dominant()), tick);
            }

            // Path runs and till runs without a sample end here as Complete.
            return Conclude(TerraformOutcome.Complete, TerraformRefusal.None, tick);
        }

        private FarmCommand StepChoose(FarmTick tick, ITerraformWorld world)
        {
            var considered = 0;
            while (nodes != null && cursor < nodes.Count)
            {
                var node = nodes[cursor];
                var key = KeyOf(node);
                // Skipped nodes do not count toward the probe limit, so a long run of blocked
                // nodes is passed over in one tick.
                if (blocked.Contains(key) || done.Contains(key)) { cursor++; continue; }
                // At most eight probes per tick spread the cost of planning over several ticks.
                if (considered >= 8) return FarmCommand.Hold();
                considered++;

                var spot = world.Probe(phase, node);
                // Nodes within 2.6 of the point to keep clear are flagged as Commander before the
                // rules judge the spot.
                if (Order.KeepClear && Order.ClearOf.Finite && node.Flat(Order.ClearOf) < 2.6f)
                    spot.Commander = true;
                var r = TerraformRules.SpotRefusal(spot);
                if (r != TerraformRefusal.None)
                {
                    Note(r);
                    Skipped++;
                    blocked.Add(key);
                    cursor++;
                    continue;
                }

                target = node;
                targetKey = key;
                bestDistance = float.MaxValue;
                // The approach timer and best distance restart for each new target.
                progressAt = tick.Now;
                stage = Stage.Approach;
                return FarmCommand.Hold();
            }
            return PhaseExhausted(tick, world);
        }

        // A node list ended. Leveling past the first round must re-survey before
        // deciding to stop, because the previous round changed the terrain.
        private FarmCommand PhaseExhausted(FarmTick tick, ITerraformWorld world)
        {
            if (phase == TerraformOpKind.Level)
            {
                // A further round needs placements in this one, fewer than three rounds, and
                // budget left; it waits out a settle and then re-surveys.
                if (roundPlaced > 0 && Rounds < 3 && Attempts < Order.MaxSteps)
                {
                    then = Then.Resurvey;
                    settleUntil = tick.Now + 1.6f;
                    stage = Stage.Settle;
                    return FarmCommand.Hold();
                }
                if (roundPlaced > 0 && Rounds >= 3) Leveled = true; // enough progress, stop converging
                // Continue with the rest of the queue when leveling was a
                // prerequisite rather than the whole job: advance now so the next
                // step is not "resurvey back to level ground" again.
                if (queue != null)
                {
                    var i = queue.IndexOf(phase);
                    if (i + 1 < queue.Count)
                    {
                        then = Then.Resurvey;
                        settleUntil = tick.Now + 1.6f;
                        stage = Stage.Settle;
                        // The phase moves on before the settle, so the resurvey after it starts
                        // the next queued phase on the leveled ground.
                        phase = queue[i + 1];
                        return FarmCommand.Hold();
                    }
                }
            }
            return Finish(tick, world);
        }

        private FarmCommand StepApproach(FarmTick tick)
        {
            var d = tick.Npc.Flat(target);
            // Within 3.4 flat units the companion acts from where it stands.
            if (d <= 3.4f)
            {
                stage = Stage.Act;
                return FarmCommand.Hold();
            }
            // Only a gain of more than 0.25 resets the 12 second timer: best 10 then 9.8 is not
            // progress, because 9.8 + 0.25 is not below 10.
            if (d + 0.25f < bestDistance) { bestDistance = d; progressAt = tick.Now; }
            else if (tick.Now - progressAt > 12d)
            {
                // The route failed or being blocked in place ran out the slice.
                Note(TerraformRefusal.NoPath);
                Skipped++;
                blocked.Add(targetKey);
                // Approach failures count toward the four-in-a-row limit in Next, while refused
                // spots do not.
                Failures++;
                stage = Stage.Choose;
                return FarmCommand.Hold();
            }
            return FarmCommand.Move(target, 2.2f);
        }

        private FarmCommand StepAct(FarmTick tick, ITerraformWorld world)
        {
            if (tick.Now < nextActAt) return FarmCommand.Hold();

            // The spot is checked again on arrival, because it can change on the
            // way; a refused spot is blocked rather than retried.
            var spot = world.Probe(phase, target);
            if (Order.KeepClear && Order.ClearOf.Finite && target.Flat(Order.ClearOf) < 2.6f)
                spot.Commander = true;
            var r = TerraformRules.SpotRefusal(spot);
            if (r != TerraformRefusal.None)
            {
                Note(r);
                Skipped++;
                // The cursor is not moved here; StepChoose skips the node because its key is now
                // blocked.
                blocked.Add(targetKey);
                stage = Stage.Choose;
                return FarmCommand.Hold();
            }

            // Leveling strikes toward the planned height; other phases have none.
            var strike = phase == TerraformOpKind.Level ? Target : float.NaN;
            Attempts++;
            var result = world.Place(phase, target, strike);
            switch (result.State)
            {
                case TerraformPlaceState.Placed:
                    Placed++;
                    roundPlaced++;
                    Failures = 0;
                    // A success resets the failure streak and any stamina wait.
                    staminaSince = 0d;
                    done.Add(targetKey);
                    cursor++;
                    if (phase == TerraformOpKind.Level) LevelPlaced++;
                    else if (phase == TerraformOpKind.Till) TillPlaced++;
                    else PathPlaced++;
                    nextActAt = tick.Now + 0.45f + 0.15d;
                    stage = Stage.Choose;
                    return FarmCommand.Hold();

                case TerraformPlaceState.Fault:
                    // A fault ends the run instead of being retried.
                    return Conclude(TerraformOutcome.Fault, result.Reason == TerraformRefusal.None ? TerraformRefusal.Fault : result.Reason, tick);

                default:
                    if (result.Reason == TerraformRefusal.NoStamina)
                    {
                        // Waiting for stamina does not count as an attempt, but a
                        // stamina that never refills ends the run.
                        Attempts--;
                        if (staminaSince == 0d) staminaSince = tick.Now;
                        if (tick.Now - staminaSince > 45d)
                            return Conclude(TerraformOutcome.Partial, TerraformRefusal.NoStamina, tick);
                        nextActAt = tick.Now + 1d;
                        return FarmCommand.Hold();
                    }
                    Note(result.Reason == TerraformRefusal.None ? TerraformRefusal.NotReady : result.Reason);
                    Failures++;
                    Skipped++;
                    blocked.Add(targetKey);
                    cursor++;
                    // Some refusals end the whole order at once instead of only the node;
                    // TerraformRefusals.EndsOrder decides which.
                    if (TerraformRefusals.EndsOrder(LastReason))
                        return Conclude(TerraformOutcome.Partial, LastReason, tick);
                    stage = Stage.Choose;
                    return FarmCommand.Hold();
            }
        }
    }
}
