/*
 * Runs one plant or harvest order as a tick-driven state machine: each call to Next takes the
 * clock and an IFarmWorld and returns a single FarmCommand to hold, move or finish. Next first
 * applies the checks that end an order (a bad clock, an interruption, a dead worker or failed
 * owner check, the deadline, the attempt and failure budgets), then the work window and seed
 * supply, and then hands off to StepPlant or StepHarvest by order kind. Planting scans rows a few
 * probes per tick, may hand off to soil preparation, and then loops Choose, Approach and Act over
 * an ordered spot list. Harvesting picks the next ripe crop, walks to it, picks it and can replant
 * the same point. The stage field, the target and a shared set of refused keys carry state between
 * ticks, and Conclude or End set the final Outcome and Reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The pure state machine behind one farm order.
    /// The worker arrives, looks, goes to the best usable spot, acts,
    /// remembers why it failed, says what it did, and leaves. The world
    /// reads facts (IFarmWorld); this decides only the next step.</summary>
    public sealed class FarmRun
    {
        /// <summary>
        /// Choose selects the next target, Approach walks to it and Act places or picks. Returning
        /// is the walk back after Conclude, and Done is final. Replant is entered only from
        /// harvesting and Soil only from planting.
        /// </summary>
        private enum Stage : byte
        {
            Choose = 0,
            Approach = 1,
            Act = 2,
            Returning = 3,
            Done = 4,
            Replant = 5,
            Soil = 6
        }

        /// <summary>
        /// Starts at Choose, the enum's zero value, when the run is constructed.
        /// </summary>
        private Stage stage;
        /// <summary>
        /// Set by the constructor and pushed later by LeaveSoil by the time spent tilling, so
        /// tilling does not use up the order's own time.
        /// </summary>
        private double deadline;
        private double returnDeadline;
        /// <summary>
        /// The last time bestDistance improved. A walk with no improvement for more than 12 after
        /// this gives up on the target.
        /// </summary>
        private double progressAt;
        /// <summary>
        /// Set when a harvest reaches Act. A pick still pending more than 9 after this is
        /// abandoned.
        /// </summary>
        private double pickStarted;
        private FarmSeedDef def;
        /// <summary>
        /// Ordered route of spots that passed the scan. It stays null until scanning finishes, and
        /// Defer reorders it in place.
        /// </summary>
        private List<FarmPoint> spots;
        /// <summary>
        /// Index into spots. It moves past refused or blocked spots but not past a chosen target;
        /// the target's key is blocked after Place, so the next Choose skips it.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Plants placed with the current seed since the last switch, compared against the
        /// effective group size.
        /// </summary>
        private int block;
        /// <summary>
        /// Raised after a full group so the next Choose tries another held seed; it is ignored
        /// while rotation is on.
        /// </summary>
        private bool switchWanted;
        /// <summary>
        /// Fixed when the scan list is built. Every spot key in blocked, usableKeys, rotation and
        /// Defer is computed with this value, so the keys stay comparable.
        /// </summary>
        private float pitch;
        /// <summary>
        /// Passed by reference to FarmHarvestOrder.Next so that its value carries over from one
        /// harvest choice to the next.
        /// </summary>
        private int? harvestRow;

        /// <summary>Where the worker stands beside the row when walking
        /// the aisles, and whether the aisle was already given up once.</summary>
        private FarmPoint stand;
        /// <summary>
        /// True while the worker heads for the stand point beside the row instead of the spot
        /// itself.
        /// </summary>
        private bool aisle;
        private bool aisleRetried;
        /// <summary>
        /// Stays 1 until FarmWalk.RowDirection computes it from the finished spot list.
        /// </summary>
        private float rowDirection = 1f;

        /// <summary>
        /// For planting this holds a spot key; for harvesting it holds a crop Id. Both kinds go
        /// into the same blocked set.
        /// </summary>
        private string targetKey = "";
        /// <summary>
        /// Closest flat distance reached so far in the current approach, reset to MaxValue for each
        /// new target.
        /// </summary>
        private float bestDistance = float.MaxValue;
        /// <summary>
        /// How many times Defer has moved each key. At 2 the spot is no longer deferred and is
        /// blocked instead.
        /// </summary>
        private readonly Dictionary<string, int> transientTries = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys never chosen again in this run. Only a successful soil pass (LeaveSoil with retry)
        /// clears it.
        /// </summary>
        private readonly HashSet<string> blocked = new(StringComparer.Ordinal);

        /// <summary>Lazy preparation state. The row is scanned only when the
        /// worker is at the plot; soil is tilled only after scanning proves at
        /// least one candidate row is genuinely blocked only by soil.</summary>
        private List<FarmPoint> scanList;
        /// <summary>
        /// Resumes the scan on the next tick, because at most six rows are probed per tick.
        /// </summary>
        private int scanCursor;
        /// <summary>
        /// Keys of rows that passed the scan. If soil preparation is blocked, these rows stay
        /// usable; a soil retry rebuilds the set.
        /// </summary>
        private HashSet<string> usableKeys;
        /// <summary>
        /// Choose holds until this time; it gives a short gap after each placement or replant.
        /// </summary>
        private double pauseUntil;
        /// <summary>
        /// Rows whose only refusal was NoCultivated. They are handed to the soil request.
        /// </summary>
        private List<FarmPoint> needSoil;
        /// <summary>
        /// Built once per soil attempt and passed to PrepareSoil on every tick of the Soil stage.
        /// </summary>
        private FarmSoilRequest soilRequest;
        /// <summary>
        /// Start of the current soil attempt. It is used for the 300 limit, for SoilCredit and for
        /// the deadline extension.
        /// </summary>
        private double soilStarted;
        /// <summary>
        /// At most two soil requests are made. A soil stage that ends without Ready sets this to 2
        /// so that no further request is made.
        /// </summary>
        private int soilTries;

        /// <summary>Replanting a picked crop at the spot it came from.</summary>
        private FarmPoint replantPoint;
        /// <summary>
        /// Until this time, a NoSpace refusal at the replant point is waited out instead of counted
        /// as a miss.
        /// </summary>
        private double replantUntil;
        /// <summary>
        /// Sapling of the crop just picked; FarmSeedBank.Replant looks up the matching held seed
        /// from it.
        /// </summary>
        private string replantSapling = "";
        /// <summary>
        /// Once set, no later pick in this run enters the Replant stage.
        /// </summary>
        private bool replantOff;

        /// <summary>Why some rows were refused, for one honest sentence.</summary>
        private readonly Dictionary<FarmRefusal, int> tally = new();
        /// <summary>
        /// Current spot or crop point being walked to.
        /// </summary>
        private FarmPoint target;
        /// <summary>
        /// Crop view handed to world.Pick. It is cleared whenever the harvest target is dropped or
        /// the run ends.
        /// </summary>
        private FarmCropView picking;

        public readonly FarmOrder Order;
        public FarmSeedDef Seed => def;
        public int Planted;
        /// <summary>
        /// Sum of units reported by completed picks, with negative reports counted as zero.
        /// </summary>
        public int HarvestedUnits;
        public int CropsPicked;
        /// <summary>
        /// Counts Place calls made while planting; harvesting and replanting do not change it.
        /// </summary>
        public int Attempts;
        /// <summary>
        /// Reset to zero by every successful placement or pick. Next concludes the order once it
        /// reaches 3.
        /// </summary>
        public int Failures;
        /// <summary>
        /// Recounted on each harvest Choose as the crops that are not ripe and not blocked.
        /// </summary>
        public int Growing;
        public int Replanted;
        public int ReplantMissed;
        public int SoilSteps;
        public int SoilStepsTotal;
        /// <summary>
        /// Keeps the last non-empty detail text reported by soil preparation.
        /// </summary>
        public string SoilDetail = "";
        public bool Finished => stage == Stage.Done;
        public bool Returning => stage == Stage.Returning;
        /// <summary>
        /// Reason is the final one set by Conclude or End, while LastReason is the most recent
        /// refusal recorded by Note.
        /// </summary>
        public FarmRefusal Reason;
        public FarmRefusal LastReason;
        /// <summary>
        /// Set when the run ends: true if no return was needed or the worker ended within 3 of the
        /// origin.
        /// </summary>
        public bool Returned;
        public int Progress => Planted + CropsPicked;
        public IReadOnlyDictionary<FarmRefusal, int> Tally => tally;
        /// <summary>
        /// Last work window read for a scheduled order.
        /// </summary>
        public FarmWindow Window;
        public FarmOutcome Outcome = FarmOutcome.Nothing;

        public FarmRun(FarmOrder order, double now)
        {
            Order = order ?? throw new ArgumentNullException(nameof(order));
            // Planting gets 360 and harvesting 300, in the same time units as tick.Now.
            deadline = now + (order.Kind == FarmOrderKind.Plant ? 360 : 300);
        }

        /// <summary>Bounded so that nothing loops forever.</summary>
        public int MaximumAttempts => Order.Amount * 3 + 3;

        /// <summary>
        /// A watchdog with more room than Next's own limits. It allows the 90 return walk plus 5
        /// past the work deadline, or 5 past the return deadline. Example: a plant order made at
        /// 100 has deadline 460 and, with no tilling under way, counts as expired only after 555.
        /// </summary>
        public bool Expired(double now)
        {
            return stage == Stage.Done ? false
                : stage == Stage.Returning ? now > returnDeadline + 5
                : now > deadline + SoilCredit(now) + 90 + 5;
        }

        // Tilling still under way is credited to the deadline, as finished tilling is.
        private double SoilCredit(double now) => stage == Stage.Soil ? Math.Max(0, now - soilStarted) : 0;

        /// <summary>
        /// Records one refusal in the tally and in LastReason. None is never counted.
        /// </summary>
        private void Note(FarmRefusal r)
        {
            if (r == FarmRefusal.None) return;
            tally.TryGetValue(r, out int n);
            tally[r] = n + 1;
            LastReason = r;
        }

        /// <summary>The refusal we saw most. Ties go to the one listed first
        /// in the enum, never to whichever was written first.</summary>
        public FarmRefusal Dominant()
        {
            // With an empty tally this stays None, and callers substitute their own default
            // reason.
            var best = FarmRefusal.None;
            int bestCount = 0;
            foreach (var kv in tally.OrderBy(k => (byte)k.Key))
            {
                // Strict greater-than keeps the earlier key on a tie. Example: NoSpace 2 and
                // NoPath 2 yield whichever has the lower enum value.
                if (kv.Value > bestCount)
                {
                    best = kv.Key;
                    bestCount = kv.Value;
                }
            }
            return best;
        }

        /// <summary>Finish the work and walk back to the origin when the order
        /// asks for it, unless it ended in a fault or was aborted.</summary>
        private FarmCommand Conclude(FarmOutcome hint, FarmRefusal reason, FarmTick tick)
        {
            Reason = reason;
            // Complete or Partial become Nothing when nothing was planted or picked. Example: a
            // Partial hint with Planted 2 stays Partial, while a Complete hint with Progress 0
            // becomes Nothing. TimedOut, Fault and Aborted pass through unchanged.
            if (hint == FarmOutcome.Complete)
                Outcome = Progress > 0 ? FarmOutcome.Complete : FarmOutcome.Nothing;
            else if (hint == FarmOutcome.Partial || hint == FarmOutcome.Nothing)
                Outcome = Progress > 0 ? FarmOutcome.Partial : FarmOutcome.Nothing;
            else Outcome = hint;
            picking = null;

            // TimedOut is not trouble here, so a timed-out order still walks back.
            bool trouble = Outcome == FarmOutcome.Fault || Outcome == FarmOutcome.Aborted;
            // The walk back starts only for a finite position more than 3 from the origin. It gets
            // 90 to arrive.
            if (Order.NeedsReturn && !trouble && tick.Npc.Finite && tick.Npc.Flat(Order.Origin) > 3f)
            {
                stage = Stage.Returning;
                returnDeadline = tick.Now + 90;
                return FarmCommand.Hold();
            }
            // Reached without a walk, either because none is needed or because the worker is
            // already within 3 of the origin.
            Returned = !Order.NeedsReturn || tick.Npc.Flat(Order.Origin) <= 3f;
            stage = Stage.Done;
            return FarmCommand.Finish();
        }

        /// <summary>Stop at once and say why. A fault, an interruption or a
        /// dead worker never turns into a walk back or a fresh commitment.</summary>
        private FarmCommand End(FarmOutcome outcome, FarmRefusal reason)
        {
            // Unlike Conclude, this keeps the outcome as given and never starts the return walk.
            Outcome = outcome;
            Reason = reason;
            picking = null;
            stage = Stage.Done;
            return FarmCommand.Finish();
        }

        public FarmCommand Next(FarmTick tick, IFarmWorld world)
        {
            // A finished run keeps answering Finish, so extra calls are harmless.
            if (stage == Stage.Done) return FarmCommand.Finish();

            // Every early exit that ends the run releases a pending pick, soil job and, when the
            // world supports it, seed supply.
            if (double.IsNaN(tick.Now) || double.IsInfinity(tick.Now))
            {
                // One false clock must not be promoted into a worker decision.
                world.AbandonPick();
                world.AbandonSoil();
                (world as IFarmManagementWorld)?.AbandonSupply();
                return End(FarmOutcome.Fault, FarmRefusal.NotReady);
            }
            // An interruption ends the order as Aborted without a walk back.
            if (tick.Interrupted)
            {
                world.AbandonPick();
                world.AbandonSoil();
                (world as IFarmManagementWorld)?.AbandonSupply();
                return End(FarmOutcome.Aborted, FarmRefusal.Interrupted);
            }
            var n = world.Npc();
            // A dead worker or a failed owner check is handled the same way, but with NotReady as
            // the reason.
            if (n.Dead || !n.OwnerOk)
            {
                world.AbandonPick();
                world.AbandonSoil();
                (world as IFarmManagementWorld)?.AbandonSupply();
                return End(FarmOutcome.Aborted, FarmRefusal.NotReady);
            }
            // The return walk ignores deadlines and budgets. It ends on arrival within 3, or when
            // returnDeadline passes, and keeps the Outcome chosen earlier.
            if (stage == Stage.Returning)
            {
                if (n.Position.Flat(Order.Origin) <= 3f) { Returned = true; stage = Stage.Done; return FarmCommand.Finish(); }
                if (tick.Now > returnDeadline) { Returned = false; stage = Stage.Done; return FarmCommand.Finish(); }
                // Danger or a lock pauses the walk but does not stop returnDeadline from running.
                if (n.Danger || n.Locked) return FarmCommand.Hold();
                return FarmCommand.Move(Order.Origin, 2f);
            }
            // Time spent in a soil stage still under way is added so that tilling does not trigger
            // the timeout.
            if (tick.Now > deadline + SoilCredit(tick.Now))
            {
                world.AbandonPick();
                world.AbandonSoil();
                // A deadline must not leave an in-flight pick, soil job or
                // seed supply half-finished.
                (world as IFarmManagementWorld)?.AbandonSupply();
                return Conclude(FarmOutcome.TimedOut, FarmRefusal.Timeout, tick);
            }
            // Only a failed attempt budget releases the pick here; soil and supply jobs are left
            // as they are.
            if (Attempts > MaximumAttempts)
            {
                world.AbandonPick();
                return Conclude(FarmOutcome.Partial, FarmRefusal.Loop, tick);
            }
            // Three failures in a row end the order, with the latest refusal as the reason or
            // Budget when none was noted.
            if (Failures >= 3)
            {
                world.AbandonPick();
                return Conclude(FarmOutcome.Partial, LastReason == FarmRefusal.None ? FarmRefusal.Budget : LastReason, tick);
            }
            // This hold comes after the deadline and budget checks, so waiting in danger still
            // counts toward the timeout.
            if (n.Locked || n.Danger) return FarmCommand.Hold();
            // The world's current position replaces the tick's own, and everything below reads the
            // position from tick2.
            var tick2 = new FarmTick { Now = tick.Now, Npc = n.Position };

            if (Order.Scheduled)
            {
                // A scheduled order works only while its work window is open;
                // the window is checked every tick.
                if (world is not IFarmManagementWorld mw)
                    return Conclude(FarmOutcome.Nothing, FarmRefusal.NotReady, tick2);
                Window = mw.WorkWindow();
                // A window value outside the enum is treated as a fault rather than a closed
                // window.
                if (!Enum.IsDefined(typeof(FarmWindow), Window))
                    return Conclude(FarmOutcome.Fault, FarmRefusal.NotReady, tick2);
                if (Window != FarmWindow.Work) return FarmCommand.Hold();
            }

            // The supply is asked for only the seeds still needed, Amount minus Planted.
            if (Order.Kind == FarmOrderKind.Plant && Order.SeedSupply && !supplied)
            {
                // Seeds are supplied before planting; a blocked supply ends
                // the order.
                if (world is not IFarmManagementWorld smw)
                    return Conclude(FarmOutcome.Nothing, FarmRefusal.NotReady, tick2);
                FarmSupplyProgress supply = smw.SupplySeeds(Order.Family, Order.Amount - Planted);
                if (supply.State == FarmSupplyState.Blocked)
                    return Conclude(FarmOutcome.Partial, supply.Reason == FarmRefusal.None ? FarmRefusal.NoSeeds : supply.Reason, tick2);
                // Ready marks the supply done for now and counts one attempt against the limit of
                // three.
                if (supply.State == FarmSupplyState.Ready) { supplied = true; supplyAttempts++; }
                else
                {
                    // Holds unless the supply gives a finite point and a positive stop distance;
                    // the negated comparison also rejects NaN.
                    if (!supply.HasMove || !supply.MoveTo.Finite || !(supply.Stop > 0f)) return FarmCommand.Hold();
                    return FarmCommand.Move(supply.MoveTo, supply.Stop);
                }
            }

            // The stage-specific work runs only after every shared check has passed.
            return Order.Kind == FarmOrderKind.Plant ? StepPlant(tick2, world) : StepHarvest(tick2, world);
        }

        /// <summary>
        /// Looks up the first stock entry with the same sapling and returns its units, or 0 when
        /// none is held.
        /// </summary>
        private int HeldOf(IFarmWorld world, FarmSeedDef d)
        {
            foreach (var s in world.Stocks())
                if (s.Def != null && s.Def.Sapling == d.Sapling) return s.Units;
            return 0;
        }

        /// <summary>Another seed he holds, or null. When the current seed is
        /// not a crop, crops are not offered in its place.</summary>
        private FarmSeedDef OtherSeed(IFarmWorld world, FarmSeedDef current)
        {
            // Leaves out null definitions and the current sapling. PickSeed then applies the
            // order's family to what is left.
            var pick = FarmRules.PickSeed(
                world.Stocks().Where(s => s.Def != null && s.Def.Sapling != current.Sapling
                                      && (FarmSeedBank.IsSeedCrop(current) || !FarmSeedBank.IsSeedCrop(s.Def))).ToList(),
                Order.Family);
            return pick?.Def;
        }

        private bool supplied;
        private int supplyAttempts;

        /// <summary>
        /// Example: current spacing 1 with held seeds spaced 2.5 and 4 gives 4, which the cap
        /// reduces to 3.
        /// </summary>
        private float PitchOf(IFarmWorld world, FarmSeedDef current)
        {
            // Without a family rule the plot takes the widest spacing among
            // the held seeds, capped at three metres.
            float pitch = current.Spacing;
            if (Order.Family.Length == 0)
                foreach (var s in world.Stocks())
                    if (s.Def != null && s.Def.Valid && s.Units >= 1)
                        pitch = Math.Max(pitch, s.Def.Spacing);
            return Math.Min(3f, pitch);
        }

        /// <summary>
        /// Maps a spot key to the sapling the rotation plan assigned to it. It is null unless
        /// rotation is on with no family.
        /// </summary>
        private Dictionary<string, string> rotation;

        /// <summary>
        /// Choose runs the scan, the soil handoff and target selection. The code after Choose
        /// handles the approach and then the placement.
        /// </summary>
        private FarmCommand StepPlant(FarmTick tick, IFarmWorld world)
        {
            // While tilling, every tick goes to StepSoil until LeaveSoil returns the run to
            // Choose.
            if (stage == Stage.Soil) return StepSoil(tick, world);
            if (stage == Stage.Choose)
            {
                // Reaching the amount is checked first, so a run that has finished planting ends
                // even while paused.
                if (Planted >= Order.Amount) return Conclude(FarmOutcome.Complete, FarmRefusal.None, tick);
                if (tick.Now < pauseUntil) return FarmCommand.Hold();
                var s = world.State;
                if (!s.Granted) return Conclude(FarmOutcome.Nothing, FarmRefusal.NoPlot, tick);
                if (s.Full) return Conclude(FarmOutcome.Partial, FarmRefusal.PlotFull, tick);

                // On the first Choose the seed comes from PickSeed over all stocks.
                if (def == null)
                {
                    var pick = FarmRules.PickSeed(world.Stocks(), Order.Family);
                    if (pick == null) return Conclude(FarmOutcome.Nothing, FarmRefusal.NoSeeds, tick);
                    def = pick.Value.Def;
                }
                else if (switchWanted && !Order.Rotation)
                {
                    // Switch to another held seed after a full group of one crop.
                    switchWanted = false;
                    // If no other seed is held, the current seed stays and block keeps counting.
                    var other = OtherSeed(world, def);
                    // A new seed starts a new group.
                    if (other != null) { def = other; block = 0; }
                }
                // He must hold the seed he is about to plant.
                if (HeldOf(world, def) < 1)
                {
                    // A family request does not switch seeds.
                    var other = Order.Family.Length == 0 ? OtherSeed(world, def) : null;
                    // Clearing supplied makes Next run the seed supply again on the next tick.
                    if (other == null)
                    {
                        // Out of seed: ask for another supply, at most three times in all.
                        if (Order.SeedSupply && supplyAttempts < 3) { supplied = false; return FarmCommand.Hold(); }
                        // Out of seed with no supply left, the order ends as Partial even if some
                        // spots were planted.
                        return Conclude(FarmOutcome.Partial, FarmRefusal.NoSeeds, tick);
                    }
                    def = other;
                    block = 0;
                }
                // The tool is checked on every Choose, so a tool that wears out mid-order ends the
                // run.
                FarmToolState tool = world.Tool(def);
                if (tool == FarmToolState.Missing) return Conclude(FarmOutcome.Partial, FarmRefusal.NoTool, tick);
                if (tool == FarmToolState.Worn) return Conclude(FarmOutcome.Partial, FarmRefusal.ToolWorn, tick);

                // Spots are built once. A soil retry sets them back to null, which starts a fresh
                // scan.
                if (spots == null)
                {
                    // Points already planted are passed to the row layout.
                    var planted = s.Plants.Select(p => p.Point).ToList();
                    // The scan list and pitch are fixed on the first pass and then reused on later
                    // ticks.
                    if (scanList == null)
                    {
                        pitch = PitchOf(world, def);
                        scanList = FarmLayout.Rows(s.Center, s.Radius, pitch, tick.Npc, planted);
                        usableKeys = new HashSet<string>(StringComparer.Ordinal);
                        needSoil = new List<FarmPoint>();
                        scanCursor = 0;
                    }
                    int probes = 0;
                    while (scanCursor < scanList.Count)
                    {
                        // At most six probes run per tick; scanCursor lets the next tick carry on
                        // from here.
                        if (probes >= 6) return FarmCommand.Hold();
                        var rowSpot = scanList[scanCursor++];
                        probes++;
                        var spotFacts = world.Probe(def, rowSpot);
                        var rowReason = FarmRules.SpotRefusal(def, spotFacts);
                        // Space that is only blocked for now is counted as usable, just as the
                        // placing loop later defers it instead of refusing it.
                        if (rowReason == FarmRefusal.NoSpace && spotFacts.Space && spotFacts.Blocked)
                            rowReason = FarmRefusal.None; // a transient block still counts as usable
                        if (rowReason == FarmRefusal.None)
                            usableKeys.Add(FarmRules.SpotKey(rowSpot, pitch));
                        else
                        {
                            // Refusals found during the scan also go into the tally, so they count
                            // toward Dominant's final reason.
                            Note(rowReason);
                            if (rowReason == FarmRefusal.NoCultivated) needSoil.Add(rowSpot);
                        }
                    }
                    // Soil is asked for only when usable rows fall short of what remains. Example:
                    // Amount 10, Planted 0, 4 usable and 3 needing soil start a request for 10
                    // spots.
                    if (Order.PrepareSoil && needSoil.Count > 0
                        && usableKeys.Count < Order.Amount - Planted
                        && soilTries < 2)
                    {
                        soilTries++;
                        soilRequest = new FarmSoilRequest
                        {
                            Center = s.Center,
                            Radius = s.Radius,
                            Spacing = pitch,
                            WantedSpots = Order.Amount - Planted,
                            KeepClear = Order.KeepClear,
                            ClearOf = Order.ClearOf
                        };
                        // The request carries exactly the rows refused for lack of cultivated
                        // soil.
                        soilRequest.NeedSoil.AddRange(needSoil);
                        soilStarted = tick.Now;
                        stage = Stage.Soil;
                        // The scan stays finished. Unless soil comes back Ready, the next Choose
                        // builds spots from the usable keys found so far.
                        return FarmCommand.Hold();
                    }
                    // Locals are captured so the filter uses the same keys and pitch the scan
                    // recorded.
                    var usable = usableKeys;
                    float scanPitch = pitch;
                    // The second Rows call keeps only spots whose keys passed the scan, and also
                    // applies the clear-of option when it is set.
                    spots = FarmLayout.Rows(s.Center, s.Radius, pitch, tick.Npc, planted,
                                            Order.KeepClear ? Order.ClearOf : null, 2.6f,
                                            p => usable.Contains(FarmRules.SpotKey(p, scanPitch)));
                    // Computed once from the finished spots; it decides the stand point beside
                    // each row.
                    rowDirection = FarmWalk.RowDirection(spots);
                    if (Order.Rotation && Order.Family.Length == 0)
                    {
                        // Each held seed asks for at most what is still needed, limited to the
                        // units held.
                        var asked = FarmSeedBank.ForPlanting(world.Stocks(), Order.Family)
                                    .Select(st => new FarmCropRequest { Def = st.Def, Count = Math.Min(Order.Amount - Planted, st.Units) }).ToList();
                        // The plan covers only the first spots still needed along the route.
                        var rot = FarmCropPlan.Plan(spots.Take(Order.Amount - Planted).ToList(), asked,
                                                    Order.GroupSize, Order.RotationCycle);
                        rotation = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var a in rot.Assignments) rotation[FarmRules.SpotKey(a.Spot, pitch)] = a.Sapling;
                    }
                }

                // Counts probes in this tick's loop, which stops at six.
                var applied = 0;
                // The loop moves past refused spots, blocked keys and spots with no assignment
                // until it finds a usable one or the route ends.
                while (cursor < spots.Count)
                {
                    var spot = spots[cursor];
                    string key = FarmRules.SpotKey(spot, pitch);
                    // Keys in the refused set are skipped without a probe.
                    if (blocked.Contains(key)) { cursor++; continue; }
                    if (rotation != null)
                    {
                        // The plan says which seed goes here.
                        if (!rotation.TryGetValue(key, out string sap) || sap == null) { cursor++; continue; }
                        // The seed is chosen per spot from the plan, and a spot whose planned seed
                        // is no longer held is blocked.
                        var held = world.Stocks().FirstOrDefault(st => st.Def != null && st.Def.Sapling == sap && st.Units > 0);
                        if (held.Def == null) { Note(FarmRefusal.NoSeeds); blocked.Add(key); cursor++; continue; }
                        def = held.Def;
                        // Under rotation, both a missing and a worn tool end the order as NoTool.
                        if (world.Tool(def) != FarmToolState.Ready) return Conclude(FarmOutcome.Partial, FarmRefusal.NoTool, tick);
                    }
                    // At most six spots are probed per tick.
                    if (applied >= 6) return FarmCommand.Hold();
                    // The counter is raised before the probe, so a deferred spot uses up one of
                    // the six probes.
                    applied++;
                    var sp = world.Probe(def, spot);
                    var reason = FarmRules.SpotRefusal(def, sp);
                    // When Defer succeeds the cursor stays put, and the spot that moved up into
                    // this place is probed next.
                    if (reason == FarmRefusal.NoSpace && sp.Space && sp.Blocked)
                    {
                        // A transiently blocked spot is deferred a bounded
                        // number of times before it is given up.
                        if (!Defer(spot, key)) { blocked.Add(key); cursor++; }
                    }
                    else if (reason != FarmRefusal.None)
                    {
                        Note(reason);
                        blocked.Add(key);
                        cursor++;
                    }
                    else
                    {
                        // The cursor is not advanced; the key is blocked only after Place, so a
                        // spot dropped during the approach is skipped on return.
                        target = spot;
                        targetKey = key;
                        bestDistance = float.MaxValue;
                        progressAt = tick.Now;
                        stage = Stage.Approach;
                        aisleRetried = false;
                        aisle = Order.Aisles;
                        // With aisles on, he walks beside the row rather than onto it.
                        stand = aisle ? FarmWalk.StandFor(spot, rowDirection) : spot;
                        return FarmCommand.Hold();
                    }
                }
                // Once the route is used up, the most frequent refusal explains the result, or
                // NoSpace when nothing was noted.
                var why = Dominant();
                return Conclude(FarmOutcome.Partial, why == FarmRefusal.None ? FarmRefusal.NoSpace : why, tick);
            }

            // Leaving Choose without a seed would be a broken state, so the run ends as a fault.
            if (def == null) return End(FarmOutcome.Fault, FarmRefusal.NotReady);
            // Distances are measured on the flat ground.
            float planeDistance = tick.Npc.Flat(target);
            // With aisles on, arrival needs both the stand point within 0.9 and the spot within
            // 2.4.
            if (stage == Stage.Approach)
            {
                if (aisle ? (tick.Npc.Flat(stand) <= 0.9f && planeDistance <= 2.4f)
                          : planeDistance <= 2.4f) stage = Stage.Act;
                else
                {
                    // Progress is measured toward the stand point while walking the aisle.
                    float best = aisle ? tick.Npc.Flat(stand) : planeDistance;
                    // Only a gain of more than 0.25 counts as progress. Example: best 5.0 and a
                    // new 4.8 give 5.05, which is not below 5.0, so the stall timer keeps running.
                    if (best + 0.25f < bestDistance) { bestDistance = best; progressAt = tick.Now; }
                    else if (tick.Now - progressAt > 12)
                    {
                        // When the aisle cannot be reached, walk up to the row
                        // itself once before giving up on the spot.
                        if (aisle && !aisleRetried)
                        {
                            // The retry gives the direct walk a fresh distance and timer, and it
                            // happens at most once per target.
                            aisleRetried = true;
                            aisle = false;
                            bestDistance = float.MaxValue;
                            progressAt = tick.Now;
                            return FarmCommand.Hold();
                        }
                        // A stalled approach blocks the spot and counts as a failure.
                        Note(FarmRefusal.NoPath);
                        blocked.Add(targetKey);
                        Failures++;
                        stage = Stage.Choose;
                        return FarmCommand.Hold();
                    }
                    // The aisle walk stops within 0.5 of the stand point and the direct walk
                    // within 1.3 of the spot.
                    return aisle ? FarmCommand.Move(stand, 0.5f) : FarmCommand.Move(target, 1.3f);
                }
            }

            // Running out of this seed mid-approach sends the run back to Choose, which switches
            // seed or asks for supply.
            if (HeldOf(world, def) < 1) { stage = Stage.Choose; return FarmCommand.Hold(); }
            // The spot is probed again right before placing.
            var probed = world.Probe(def, target);
            // A spot can change between choosing and arriving, so the refusal is checked again
            // here.
            var spotReason = FarmRules.SpotRefusal(def, probed);
            if (spotReason == FarmRefusal.NoSpace && probed.Space && probed.Blocked)
            {
                // Defer a transiently blocked spot a bounded number of times.
                if (!Defer(target, targetKey)) blocked.Add(targetKey);
                // A deferred spot is not blocked, so a later Choose can reach it again.
                stage = Stage.Choose; return FarmCommand.Hold();
            }
            // A refusal found here also counts toward the three-failure limit.
            if (spotReason != FarmRefusal.None)
            {
                Note(spotReason);
                blocked.Add(targetKey);
                Failures++;
                stage = Stage.Choose;
                return FarmCommand.Hold();
            }

            // Counted before Place, so a faulting placement still uses up an attempt.
            Attempts++;
            var result = world.Place(def, target);
            // The key is blocked whatever the result, so each spot gets at most one Place call
            // until a soil retry clears the set.
            blocked.Add(targetKey);
            switch (result.State)
            {
                case FarmPlaceState.Placed:
                    Planted++;
                    // Failures count only refusals since the last success.
                    Failures = 0;
                    block++;
                    stage = Stage.Choose;
                    // A short pause between placements.
                    pauseUntil = tick.Now + 0.9;
                    // Without a family rule, switch seeds after each full group.
                    if (Order.Family.Length == 0 && block >= FarmLayout.EffectiveGroupSize(Order.GroupSize)) switchWanted = true;
                    return FarmCommand.Hold();
                // A fault from the world ends the order but goes through Conclude, so the Fault
                // outcome skips the walk back.
                case FarmPlaceState.Fault:
                    return Conclude(FarmOutcome.Fault, result.Reason == FarmRefusal.None ? FarmRefusal.PlaceRefused : result.Reason, tick);
                // Any other result is a refusal, and it ends the order only if FarmRules.EndsOrder
                // says so.
                default:
                    Note(result.Reason == FarmRefusal.None ? FarmRefusal.PlaceRefused : result.Reason);
                    Failures++;
                    if (FarmRules.EndsOrder(LastReason))
                        return Conclude(FarmOutcome.Partial, LastReason, tick);
                    stage = Stage.Choose;
                    return FarmCommand.Hold();
            }
        }

        /// <summary>Move one transiently blocked spot one place later in the
        /// route, at most twice per spot.</summary>
        private bool Defer(FarmPoint spot, string key)
        {
            // Example: spots [A, B, C] with Defer(A) becomes [B, A, C] and records one try for A.
            // A spot already last in the route cannot be deferred.
            transientTries.TryGetValue(key, out int tried);
            if (tried >= 2 || spots == null) return false;
            // The position is found by key, because earlier deferrals may have moved the spot.
            int quoted = spots.FindIndex(p => FarmRules.SpotKey(p, pitch) == key);
            if (quoted < 0 || quoted + 1 >= spots.Count) return false;
            transientTries[key] = tried + 1;
            spots.RemoveAt(quoted);
            spots.Insert(quoted + 1, spot);
            return true;
        }

        /// <summary>
        /// Leaves the Soil stage and credits the time spent on the deadline, the same amount
        /// SoilCredit counted while tilling.
        /// </summary>
        private void LeaveSoil(FarmTick tick, bool retry)
        {
            // The credit never goes below zero.
            deadline += Math.Max(0, tick.Now - soilStarted);
            if (retry)
            {
                // After tilling, the whole scan runs again and earlier refusals are forgotten,
                // because tilled rows may now be usable. soilTries still limits this to two soil
                // passes.
                scanList = null; spots = null; cursor = 0; scanCursor = 0;
                blocked.Clear(); transientTries.Clear();
            }
            else soilTries = 2;
            stage = Stage.Choose;
        }

        private FarmCommand StepSoil(FarmTick tick, IFarmWorld world)
        {
            // The same request is sent on every tick while the world works through it.
            var progress = world.PrepareSoil(soilRequest);
            SoilSteps = progress.StepsDone;
            SoilStepsTotal = progress.StepsTotal;
            if (progress.Detail.Length > 0) SoilDetail = progress.Detail;
            switch (progress.State)
            {
                case FarmSoilState.Working:
                    // A soil job running longer than 300 is dropped and recorded as a Timeout
                    // refusal, and planting goes on with the rows already usable.
                    if (tick.Now - soilStarted > 300)
                    {
                        world.AbandonSoil();
                        LeaveSoil(tick, retry: false);
                        Note(FarmRefusal.Timeout);
                        return FarmCommand.Hold();
                    }
                    // The world may report where the worker should stand; otherwise he waits in
                    // place.
                    return progress.HasMove ? FarmCommand.Move(progress.MoveTo, progress.Stop) : FarmCommand.Hold();
                // Ready triggers a fresh scan of the tilled plot.
                case FarmSoilState.Ready:
                    LeaveSoil(tick, retry: true);
                    return FarmCommand.Hold();
                case FarmSoilState.Blocked:
                    world.AbandonSoil();
                    LeaveSoil(tick, retry: false);
                    // A blocked report with no reason falls back to NoCultivated.
                    var blocker = progress.Blocker == FarmRefusal.None ? FarmRefusal.NoCultivated : progress.Blocker;
                    // Rows found usable before remain usable; only with none
                    // left does a soil refusal end the order.
                    if (usableKeys == null || usableKeys.Count == 0)
                        return Conclude(FarmOutcome.Nothing, blocker, tick);
                    Note(blocker);
                    return FarmCommand.Hold();
                // Any other state leaves soil preparation without releasing the soil job.
                default:
                    LeaveSoil(tick, retry: false);
                    return FarmCommand.Hold();
            }
        }

        /// <summary>
        /// Replanting uses neither the attempt nor the failure counters, and it does not touch the
        /// blocked set.
        /// </summary>
        private FarmCommand StepReplant(FarmTick tick, IFarmWorld world)
        {
            // The seed for the picked crop is looked up only now, while he
            // stands by the picked spot.
            var s = FarmSeedBank.Replant(replantSapling, world.Stocks());
            // The worker must hold the seed and a ready tool, stay within 2.4 of the point, and
            // the plot must not be full; otherwise the replant is missed.
            var def = s?.Def;
            int held = s?.Units ?? 0;
            if (def == null || held < 1 || world.Tool(def) != FarmToolState.Ready
                || tick.Npc.Flat(replantPoint) > 2.4f || world.State.Full)
            {
                ReplantMissed++;
                stage = Stage.Choose;
                return FarmCommand.Hold();
            }
            // The point is probed at the moment of placing, with the seed found just now.
            var near = world.Probe(def, replantPoint);
            var why = FarmRules.SpotRefusal(def, near);
            // The spot may still be taken by the picked crop for a moment.
            if (why == FarmRefusal.NoSpace && tick.Now < replantUntil) return FarmCommand.Hold();
            // After the grace time, NoSpace counts as a miss like any other refusal.
            if (why != FarmRefusal.None)
            {
                ReplantMissed++;
                stage = Stage.Choose;
                return FarmCommand.Hold();
            }
            // Whatever the result, the next tick is back in Choose.
            var result = world.Place(def, replantPoint);
            stage = Stage.Choose;
            if (result.State == FarmPlaceState.Placed)
            {
                Replanted++;
                // After a replant the worker pauses, just as after a placement.
                pauseUntil = tick.Now + 0.9;
                return FarmCommand.Hold();
            }
            // A world fault still ends the whole order.
            if (result.State == FarmPlaceState.Fault)
                return Conclude(FarmOutcome.Fault, result.Reason == FarmRefusal.None ? FarmRefusal.PlaceRefused : result.Reason, tick);
            ReplantMissed++;
            // A refusal that would end an order only ends replanting here.
            if (FarmRules.EndsOrder(result.Reason)) replantOff = true;
            // Other refusals are counted as misses, and harvesting carries on.
            return FarmCommand.Hold();
        }

        /// <summary>
        /// Choose finds the next ripe crop. The code after Choose handles the approach, the pick
        /// and the optional replant.
        /// </summary>
        private FarmCommand StepHarvest(FarmTick tick, IFarmWorld world)
        {
            // The Replant stage is handled first, before the pause and Choose.
            if (stage == Stage.Replant) return StepReplant(tick, world);
            // The pause only delays choosing; an approach or pick already under way keeps going.
            if (stage == Stage.Choose && tick.Now < pauseUntil) return FarmCommand.Hold();
            if (stage == Stage.Choose)
            {
                if (!world.State.Granted) return Conclude(FarmOutcome.Nothing, FarmRefusal.NoPlot, tick);
                // Harvesting stops after 24 picks with Budget as the reason, even if ripe crops
                // remain.
                if (CropsPicked >= 24) return Conclude(FarmOutcome.Complete, FarmRefusal.Budget, tick);
                Growing = 0;
                var ripe = new List<FarmCropView>();
                foreach (var c in world.Crops())
                {
                    // Crops are tracked by Id, so a refused or finished crop is never picked again
                    // in this run.
                    if (c == null || blocked.Contains(c.Id)) continue;
                    if (!c.Ripe) Growing++;
                    else ripe.Add(c);
                }
                // Only ripe crops that are not blocked are offered to FarmHarvestOrder.Next.
                var candidate = FarmHarvestOrder.Next(ripe, world.State.Center, tick.Npc, ref harvestRow);
                if (candidate == null)
                {
                    // Example: 3 picked and nothing growing gives Complete with no reason; 0
                    // picked with 2 growing gives Nothing with NotRipe; 3 picked with 2 growing
                    // gives Complete with NotRipe.
                    var why = Growing > 0 ? FarmRefusal.NotRipe
                            : Failures > 0 ? LastReason : FarmRefusal.NoCrops;
                    // Nothing growing anywhere is a finished field, not an error.
                    return Conclude(CropsPicked > 0 ? FarmOutcome.Complete : FarmOutcome.Nothing,
                                    CropsPicked > 0 && Growing == 0 ? FarmRefusal.None : why, tick);
                }
                // The crop's Id becomes the target key, so refusals block the crop rather than a
                // spot.
                target = candidate.Point;
                targetKey = candidate.Id;
                picking = candidate;
                bestDistance = float.MaxValue;
                progressAt = tick.Now;
                stage = Stage.Approach;
                return FarmCommand.Hold();
            }

            // Approach the crop, then pick it.
            float d = tick.Npc.Flat(target);
            if (stage == Stage.Approach)
            {
                // A harvest needs the crop within 1.9, closer than the 2.4 used for planting.
                if (d <= 1.9f) { stage = Stage.Act; pickStarted = tick.Now; }
                else
                {
                    // The same stall rule as planting applies: progress must beat the best
                    // distance by more than 0.25 within 12.
                    if (d + 0.25f < bestDistance) { bestDistance = d; progressAt = tick.Now; }
                    else if (tick.Now - progressAt > 12)
                    {
                        Note(FarmRefusal.NoPath);
                        blocked.Add(targetKey);
                        Failures++;
                        picking = null;
                        stage = Stage.Choose;
                        return FarmCommand.Hold();
                    }
                    // The walk aims to stop within 1.3 of the crop.
                    return FarmCommand.Move(target, 1.3f);
                }
            }

            // Reaching Act without a crop view sends the run back to Choose without calling Pick.
            if (picking == null) { stage = Stage.Choose; return FarmCommand.Hold(); }
            // Pick is called on every tick until it reports a state other than Pending.
            var pick = world.Pick(picking);
            switch (pick.State)
            {
                case FarmPickState.Pending:
                    // A pick pending for more than 9 is abandoned, the crop is blocked and the
                    // attempt counts as a failure.
                    if (tick.Now - pickStarted > 9) { world.AbandonPick(); Note(FarmRefusal.PickRefused); blocked.Add(targetKey); Failures++; picking = null; stage = Stage.Choose; }
                    return FarmCommand.Hold();
                case FarmPickState.Done:
                    // The crop is kept before picking is cleared, so the replant check can still
                    // read its point and sapling.
                    var gone = picking;
                    // Negative unit reports are counted as zero.
                    HarvestedUnits += Math.Max(0, pick.Units);
                    CropsPicked++;
                    Failures = 0;
                    blocked.Add(targetKey);
                    picking = null;
                    stage = Stage.Choose;
                    // Replant the picked spot right away when the order asks for it.
                    if (Order.Replant && !replantOff && gone != null && gone.Registered
                        && gone.Sapling.Length > 0)
                    {
                        // Replanting requires a registered crop with a known sapling, and the
                        // order must allow it.
                        replantSapling = gone.Sapling;
                        replantPoint = gone.Point;
                        replantUntil = tick.Now + 3;
                        stage = Stage.Replant;
                    }
                    return FarmCommand.Hold();
                // A pick fault ends the order with PickRefused when no reason is given.
                case FarmPickState.Fault:
                    return Conclude(FarmOutcome.Fault, pick.Reason == FarmRefusal.None ? FarmRefusal.PickRefused : pick.Reason, tick);
                // Other pick states block the crop and count as a failure. FarmRules.EndsOrder
                // decides whether the order stops.
                default:
                    Note(pick.Reason == FarmRefusal.None ? FarmRefusal.PickRefused : pick.Reason);
                    Failures++;
                    blocked.Add(targetKey);
                    picking = null;
                    if (FarmRules.EndsOrder(LastReason))
                        return Conclude(FarmOutcome.Partial, LastReason, tick);
                    stage = Stage.Choose;
                    return FarmCommand.Hold();
            }
        }
    }
}
