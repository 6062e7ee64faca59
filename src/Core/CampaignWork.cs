/*
 * Drives one campaign phase (a chain item, a craft or a brew) until the pack holds the wanted
 * count of an item, leaving all world actions to a work port. Begin picks a way: gathering for a
 * chain item the port can gather, otherwise crafting if the port allows it. Tick is then called
 * repeatedly with frame time; it reads the pack count through the context and dispatches on the
 * current stage. The gathering route tries one errand to permitted chests when the port also
 * serves chests, walks to a known source, then arms portions of harvest until the count is reached
 * or a budget runs out. The crafting route sizes a batch from the port and the materials, walks to
 * a station if one is known but far, then queues and polls rounds. All progress lives in fields
 * between calls: Reset clears them, Cancel releases any running port work, and WantsWalk hands the
 * walk target to an outside mover.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Reasons the port gives through GatherStop once a harvest has stopped running. TickGathering
    /// turns NoTool, NoCapacity, NothingFound and NoPath into blocks or failures; every other
    /// value, Depleted/None, Stopped and Busy included, takes the default path that settles the
    /// pack and moves on to the next portion.
    /// </summary>
    public enum CampaignGatherStop : byte
    {
        Depleted = 0,
        /// <summary>No blocking reason: the zero value, read like Depleted (the portion simply ended).</summary>
        None = Depleted,
        Stopped = 1,
        NoTool = 2,
        NoCapacity = 3,
        NothingFound = 4,
        NoPath = 5,
        Busy = 6,
    }

    /// <summary>
    /// States returned by PollCraft. Running keeps polling, Completed leads to the count check,
    /// Interrupted blocks, Lost fails as inconsistent, and Failed or any other value goes to the
    /// default failure branch.
    /// </summary>
    public enum CampaignCraftState : byte
    {
        Running = 0,
        Completed = 1,
        Failed = 2,
        Interrupted = 3,
        Lost = 4,
    }

    // --- the executor ---------------------------------------------------------------------
    //  ChainItem: a resource by the declared route - the recipe named, or a gatherer for a raw
    //  material. The executor does not guess a recipe: unnamed and unknown means a missing
    //  capability, and asking is the answer.
    //  Craft / Brew: a recipe through the economy of the body, in batches the limits allow,
    //  as long as the recipe keeps the pack growing.
    //  Every number has its home here. The port does the world.
    //
    // The walk is never the order's doing: an item cannot always be gathered from where the
    // command found the player, and the route sometimes leads to a station. The walk belongs to
    // the phase and ends when the pack is talking again.
    public sealed class CampaignWorkExecutor : ICampaignPhaseExecutor, ICampaignWalkingExecutor
    {
        /// <summary>
        /// A known source farther than this from the body starts a walk; within it, the portion is
        /// armed around the source itself.
        /// </summary>
        public const float WalkStartMeters = 20f;
        /// <summary>
        /// Arrival radius for a gathering walk; WantsWalk asks the mover to stop 4 m inside it so
        /// the arrival check can fire.
        /// </summary>
        public const float WalkArriveMeters = 12f;
        /// <summary>
        /// Arrival radius for a station walk, also the distance beyond which a known but unreached
        /// station starts a walk.
        /// </summary>
        public const float StationArriveMeters = 5f;
        public const float GatherRadius = 32f;
        /// <summary>
        /// Total seconds spent in Waiting before a Timeout block; it accumulates across Busy
        /// episodes and is cleared only when an arm or a queue succeeds.
        /// </summary>
        public const double BusySeconds = 20.0;
        /// <summary>
        /// Seconds of accumulated tick time a walk may take before it fails.
        /// </summary>
        public const double WalkSeconds = 300.0;
        /// <summary>
        /// Interval between retries while the port answers Busy.
        /// </summary>
        public const double RetrySeconds = 1.0;
        public const double ChestSeconds = 240.0; // one permitted-chest errand
        /// <summary>
        /// Seconds the pack is given to show the chest contents after the errand ends.
        /// </summary>
        public const double ChestSettleSeconds = 2.0;
        /// <summary>
        /// Upper bound on the wait for the pack to show a portion's or a craft's yield.
        /// </summary>
        public const double SettleSeconds = 3.0;
        public const double MissionEndSeconds = 10.0; // the harvest asks to stop, then lets it end
        /// <summary>
        /// Counts armed portions, so the sixtieth finished portion without reaching the count
        /// fails.
        /// </summary>
        public const int MaximumPortions = 60;
        /// <summary>
        /// Consecutive portions without growth allowed before gathering gives up.
        /// </summary>
        public const int MaximumEmptyPortions = 3;
        /// <summary>
        /// Completed craft rounds allowed before the phase fails for no progress.
        /// </summary>
        public const int MaximumCraftRounds = 8;
        /// <summary>
        /// Upper bound on the batches queued in one craft call, whatever the port offers.
        /// </summary>
        public const int CraftBatchCap = 10;

        /// <summary>
        /// Idle is the state between steps: Tick with an Idle stage and a chosen way restarts that
        /// way.
        /// </summary>
        private enum Stage : byte { Idle, Walking, Gathering, Crafting, Waiting, Settling, Fetching }
        private enum Way : byte { None, Gather, Craft }

        /// <summary>
        /// Does every world action; it must not be null.
        /// </summary>
        private readonly ICampaignWorkPort port;
        /// <summary>
        /// Optional; passed to CampaignWorkText.Format with a text key to build player-facing
        /// messages.
        /// </summary>
        private readonly Func<string, string> template;
        /// <summary>
        /// Optional mapping from an item id to a display name, used by Name.
        /// </summary>
        private readonly Func<string, string> name;

        private CampaignPhase phase;
        private CampaignContext ctx;
        private Stage stage = Stage.Idle;
        private Way way = Way.None;
        /// <summary>
        /// The item counted in the pack: the phase's Item, or its Primary when Item is empty.
        /// </summary>
        private string item = "";
        /// <summary>
        /// Target count, at least 1.
        /// </summary>
        private int wanted;
        private int portions;
        /// <summary>
        /// Consecutive portions after which the pack had not grown; one portion with growth sets it
        /// back to zero.
        /// </summary>
        private int emptyPortions;
        /// <summary>
        /// Completed craft rounds since Begin.
        /// </summary>
        private int craftRounds;
        /// <summary>
        /// Pack count taken when a portion is armed, a craft is queued or a chest errand starts;
        /// growth is measured against it.
        /// </summary>
        private int portionStartHeld;
        /// <summary>
        /// Batches planned by StartCraft and queued by QueueNow.
        /// </summary>
        private int craftBatches;
        /// <summary>
        /// Highest collected count the port reported for the current portion.
        /// </summary>
        private int lastCollected;
        /// <summary>
        /// Handle of the armed harvest; zero means none is held.
        /// </summary>
        private long token;
        /// <summary>
        /// Id of the queued craft; empty means none is held.
        /// </summary>
        private string taskId = "";
        /// <summary>
        /// Count the settling stage waits for before it judges the step.
        /// </summary>
        private int expectedHeld;
        private Way settleWay = Way.None;
        /// <summary>
        /// Seconds spent settling so far.
        /// </summary>
        private double settled;

        /// <summary>
        /// Chooses what a walk is for: true for a station walk before crafting, false for a walk to
        /// a gathering source.
        /// </summary>
        private bool walkToStation;
        private CampaignPoint walkTarget;
        /// <summary>
        /// Centre of the gather radius passed to ArmGather.
        /// </summary>
        private CampaignPoint armAnchor;
        private double waitedBusy;
        private double walked;
        private double retryClock;
        /// <summary>
        /// Grace already given to a still-running harvest after the count was reached; only Reset
        /// clears it, so the grace is ten seconds in total per Begin.
        /// </summary>
        private double missionWait;
        /// <summary>
        /// Ensures at most one chest errand per Begin.
        /// </summary>
        private bool chestTried;
        /// <summary>
        /// Set once the chest errand has finished or been cancelled, switching TickFetching to its
        /// settle wait.
        /// </summary>
        private bool chestDone;
        private double chestTime;
        private double chestSettle;

        public CampaignWorkExecutor(CampaignPhaseKind kind, ICampaignWorkPort port,
            Func<string, string> template = null, Func<string, string> name = null)
        {
            // Any other phase kind is refused here, so Kind is always ChainItem, Craft or Brew.
            if (kind != CampaignPhaseKind.ChainItem && kind != CampaignPhaseKind.Craft
                && kind != CampaignPhaseKind.Brew)
                throw new ArgumentException("This executor serves ChainItem, Craft and Brew.", nameof(kind));
            Kind = kind;
            this.port = port ?? throw new ArgumentNullException(nameof(port));
            this.template = template;
            this.name = name;
        }

        public CampaignPhaseKind Kind { get; }
        public bool Active => stage != Stage.Idle;
        public int Portions => portions;

        /// <summary>
        /// Returns the id unchanged when no name function was given or the id is empty.
        /// </summary>
        private string Name(string id)
        {
            return (name != null && id.Length > 0) ? name(id) : id;
        }

        /// <summary>
        /// Builds a NeedHelp progress whose message is the template text for the key with the
        /// item's display name; both message and detail are clipped.
        /// </summary>
        private CampaignPhaseProgress Ask(string key, string detail, string argument)
        {
            return CampaignPhaseProgress.NeedHelp(CampaignWorkText.Clip(
                CampaignWorkText.Format(template, key, Name(argument))), CampaignWorkText.Clip(detail));
        }

        /// <summary>
        /// Returns every field to its starting value; it does not touch the port, so any running
        /// work must be released first.
        /// </summary>
        private void Reset()
        {
            stage = Stage.Idle; way = Way.None; item = ""; taskId = "";
            wanted = portions = emptyPortions = craftRounds = portionStartHeld = craftBatches
                = lastCollected = expectedHeld = 0;
            settleWay = Way.None; settled = 0.0; token = 0L;
            walkToStation = false; walkTarget = default; armAnchor = default;
            waitedBusy = walked = retryClock = missionWait = 0.0;
            chestTried = chestDone = false;
            chestTime = chestSettle = 0.0;
        }

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            if (phase == null) throw new ArgumentNullException(nameof(phase));
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Restarting while active first cancels, releasing whatever the port still holds for
            // the old phase.
            if (Active) Cancel("restart");
            Reset();
            this.phase = phase;
            ctx = context;
            // Without an item nothing can be counted, so such a phase fails as inconsistent.
            item = phase.Item.Length > 0 ? phase.Item : phase.Primary;
            if (item.Length == 0)
                return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent,
                    "the phase names no item");
            // A zero or negative amount becomes 1; for example Amount 0 with one unit held
            // finishes at once.
            wanted = Math.Max(1, phase.Amount);
            int held = context.CountAll(item);
            if (held >= wanted)
                return CampaignPhaseProgress.Done(item + " held " + held + "/" + wanted, wanted);

            // Gathering is tried only for a chain item; a crafted item or brewed drink goes by
            // its recipe.
            if (!port.Ready(out var busy))
                return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy,
                    CampaignWorkText.Clip("the body cannot take work: " + busy), true);
            // When neither way is open, a Craft or Brew phase is blocked as Unsupported, while a
            // chain item asks for help through Ask with the port's reason.
            if (Kind == CampaignPhaseKind.ChainItem && port.CanGather(item)) way = Way.Gather;
            else if (port.CanCraft(item, out var whyNot)) way = Way.Craft;
            else if (Kind != CampaignPhaseKind.ChainItem)
                return CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported,
                    CampaignWorkText.Clip(item + ": " + whyNot), false);
            else return Ask("campaign.work.unsupported",
                item + " has no gatherer and no usable recipe: " + whyNot, item);
            if (way == Way.Gather) return StartGather(); else return StartCraft();
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            // Ticking before Begin, after Cancel, or after Finish (stage Idle with no way) reports
            // not begun.
            if (phase == null || ctx == null || (stage == Stage.Idle && way == Way.None))
                return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "not begun");
            // Time per tick is clamped: NaN or negative becomes 0 and anything over 5 s counts as
            // 5, so one long frame of 12 s adds only 5 s to every clock.
            double step = double.IsNaN(dt) || dt < 0f ? 0.0 : Math.Min((double)dt, 5.0);
            // Read once per tick and handed to the stage handlers so they all judge the same
            // count.
            int held = ctx.CountAll(item);

            // A gathering mission already running: the pack speaks, not the clock. The
            // harvest's own ending is given a grace of a few seconds.
            if (held >= wanted && stage != Stage.Crafting)
            {
                if (stage == Stage.Gathering && token != 0L && MissionStillRuns(step, held, out var wait))
                    return wait;
                return Finish("held " + held + "/" + wanted);
            }

            switch (stage)
            {
                case Stage.Walking: return TickWalking(step);
                case Stage.Gathering: return TickGathering(step, held);
                case Stage.Crafting: return TickCrafting(step, held);
                case Stage.Waiting: return TickWaiting(step);
                case Stage.Settling: return TickSettling(step, held);
                case Stage.Fetching: return TickFetching(step, held);
            }
            // Reached with stage Idle and a way set, which is where most blocks and the chest-none
            // reply leave the executor, so the next tick tries the whole route again.
            return way == Way.Gather ? StartGather() : StartCraft();
        }

        // True while the harvest still runs after the count is reached; it is given a short
        // grace to end on its own.
        private bool MissionStillRuns(double step, int held, out CampaignPhaseProgress progress)
        {
            progress = default;
            // The grace ends as soon as the harvest is replaced, no longer runs, or ten seconds
            // have been spent; the reported fraction is 1 because the count is already met.
            port.ReadGather(token, out bool replaced, out bool running, out _);
            if (replaced || !running || missionWait >= MissionEndSeconds) return false;
            missionWait += step;
            progress = CampaignPhaseProgress.Running(CampaignWorkText.Clip(
                "gathered " + held + "/" + wanted + " of " + item + "; the harvest is ending"),
                1f, held);
            return true;
        }

        private CampaignPhaseProgress Finish(string detail)
        {
            // Runs before the stage is set to Idle, because ReleaseWork chooses what to release by
            // the current stage.
            ReleaseWork("done");
            stage = Stage.Idle; way = Way.None;
            return CampaignPhaseProgress.Done(CampaignWorkText.Clip(detail), wanted);
        }

        private float Fraction(int held)
        {
            // For example 3 held of 8 wanted gives 0.375; more than wanted is capped at 1.
            return wanted > 0 ? Math.Min(1f, (float)held / wanted) : 0f;
        }

        // The place the resource is said to be at: the phase, a declared place, or - where the play
        // has learnt one - the place table.
        private CampaignPoint SourcePoint()
        {
            // Unknown point when no phase is running.
            if (phase == null || ctx == null) return default;
            var keys = new List<string>();
            if (phase.Where.Length > 0) keys.Add(phase.Where);
            foreach (var need in phase.Needs)
                if (need.Kind == CampaignNeedKind.Location && need.Id.Length > 0) keys.Add(need.Id);
            keys.Add(item);
            // Key order is the phase's Where, then every location need, then the item itself; the
            // board is searched for all keys before the place table, so a board entry for a later
            // key beats a table entry for an earlier one.
            foreach (string key in keys)
                if (ctx.Board.TryGet(CampaignBoardKeys.Location(key), out var e)
                    && e != null && e.Point.Known)
                    return e.Point;
            foreach (string key in keys)
                if (ctx.KnownPlacePoints.TryGetValue(key, out var p) && p.Known) return p;
            return default;
        }

        private CampaignPhaseProgress StartGather()
        {
            // First errand: what is already stored in permitted chests.
            var chest = TryChest();
            // Returns only when the chest errand took over or reported that the chests hold
            // nothing; otherwise the hands take over.
            if (chest != null) return chest.Value;
            var source = SourcePoint();
            if (source.Known && ctx.Position.Known)
            {
                float distance = ctx.Position.DistanceTo(source);
                float limit = ctx.Budget.MaxDistanceFromBase;
                // A limit of zero or less disables the check; otherwise 1 m of slack applies, so
                // with a 200 m limit a source 250 m from base is denied as a plan.
                if (limit > 0f && ctx.Base.Known && ctx.Base.DistanceTo(source) > limit + 1f)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.PlanDenied,
                        CampaignWorkText.Clip(item + " lies " + (int)ctx.Base.DistanceTo(source)
                            + " m from home; the limit is " + (int)limit), false);
                if (distance > WalkStartMeters)
                {
                    stage = Stage.Walking; walkToStation = false;
                    walkTarget = source; walked = 0.0;
                    return CampaignPhaseProgress.Running(
                        "walking to the place of " + item, 0f, ctx.CountAll(item));
                }
            }
            // Already there: the portion is armed around the place, not around wherever the
            // command was found.
            armAnchor = source.Known && ctx.Position.Known && ctx.Position.DistanceTo(source) <= WalkStartMeters
                ? source : ctx.Position;
            // When the source or the position is unknown the anchor is the current position, and
            // ArmPortion reads the position again if that is unknown too.
            return ArmPortion();
        }

        private CampaignPhaseProgress ArmPortion()
        {
            int held = ctx.CountAll(item);
            int remaining = wanted - held;
            if (remaining <= 0) return Finish("held " + held + "/" + wanted);
            // The port decides how many units this portion may take within the remaining count;
            // zero or less means the pack has no room.
            int portion = port.GatherPortion(item, remaining);
            if (portion <= 0)
                return CampaignPhaseProgress.Blocked(CampaignBlock.NotReady,
                    CampaignWorkText.Clip("no room in the pack for " + item), true, Fraction(held), held);
            if (!armAnchor.Known) armAnchor = ctx.Position;
            var result = port.ArmGather(item, portion, GatherRadius, armAnchor,
                out long t, out var detail);
            switch (result)
            {
                case CampaignPortResult.Ok:
                    // Portions are counted only when arming succeeds; the held count and collected
                    // count are reset as the baseline for this portion.
                    token = t; stage = Stage.Gathering; portions++;
                    portionStartHeld = held; waitedBusy = 0.0; lastCollected = 0;
                    return CampaignPhaseProgress.Running(CampaignWorkText.Clip(
                        "gathering " + item + " " + held + "/" + wanted + " (portion "
                        + portions + ")"), Fraction(held), held);
                case CampaignPortResult.NotReady:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy,
                        CampaignWorkText.Clip("the body is not ready: " + detail), true,
                        Fraction(held), held);
                case CampaignPortResult.Busy:
                    // TickWaiting retries ArmPortion every RetrySeconds until BusySeconds run out.
                    stage = Stage.Waiting; retryClock = 0.0;
                    return CampaignPhaseProgress.Running(
                        "waiting for the previous task to hand the body back", Fraction(held), held);
                default:
                    return CampaignPhaseProgress.Failed(CampaignBlock.ExecutorRefused,
                        CampaignWorkText.Clip("the gatherer refused " + item + ": " + detail), true,
                        Fraction(held), held);
            }
        }

        private CampaignPhaseProgress TickWalking(double step)
        {
            walked += step;
            int held = ctx.CountAll(item);
            if (walkToStation)
            {
                // A station walk ends when the port sees a station near the item or the body is
                // within 5 m of the target, and then queues the batches StartCraft already
                // planned.
                if (port.StationNear(item, out _)
                    || (walkTarget.Known && ctx.Position.Known
                        && ctx.Position.DistanceTo(walkTarget) <= StationArriveMeters))
                {
                    stage = Stage.Idle; return QueueNow();
                }
            }
            else if (!walkTarget.Known
                || (ctx.Position.Known && ctx.Position.DistanceTo(walkTarget) <= WalkArriveMeters))
            {
                // The portion is armed around the place walked to, not where the body stopped.
                armAnchor = walkTarget.Known ? walkTarget : ctx.Position;
                stage = Stage.Idle; return ArmPortion();
            }
            if (walked > WalkSeconds)
                return CampaignPhaseProgress.Failed(CampaignBlock.BudgetExhausted,
                    CampaignWorkText.Clip("could not reach " + (walkToStation ? "the station"
                        : "the place of " + item) + " in " + (int)WalkSeconds + " s"), true,
                    Fraction(held), held);
            return CampaignPhaseProgress.Running(
                walkToStation ? "walking to the station" : "walking to the place of " + item,
                Fraction(held), held);
        }

        private CampaignPhaseProgress TickWaiting(double step)
        {
            int held = ctx.CountAll(item);
            waitedBusy += step; retryClock += step;
            // Checked first, so the timeout wins even on a tick that would also retry.
            if (waitedBusy > BusySeconds)
                return CampaignPhaseProgress.Blocked(CampaignBlock.Timeout,
                    "the body stayed busy with another task for " + (int)BusySeconds + " s",
                    true, Fraction(held), held);
            // With 0.4 s ticks the retry fires on the third tick, once the clock reaches 1.2 s.
            if (retryClock < RetrySeconds)
                return CampaignPhaseProgress.Running(
                    "waiting for the previous task to hand the body back", Fraction(held), held);
            retryClock = 0.0;
            // A craft retry goes back through QueueNow, which replans when no batches are planned.
            if (way != Way.Gather) return QueueNow();
            return ArmPortion();
        }

        private CampaignPhaseProgress TickGathering(double step, int held)
        {
            port.ReadGather(token, out bool replaced, out bool running, out int collected);
            // Keeps the highest count seen, so a later lower report does not shrink the expected
            // yield.
            if (collected > lastCollected) lastCollected = collected;
            if (replaced)
            {
                // Clearing the token means no ReleaseGather is later sent for a task this executor
                // no longer owns.
                token = 0L; stage = Stage.Idle;
                return CampaignPhaseProgress.Failed(CampaignBlock.ExecutorBusy,
                    "the gather task was replaced by another order", true,
                    Fraction(held), held);
            }
            if (running)
                return CampaignPhaseProgress.Running(CampaignWorkText.Clip(
                    "gathering " + item + " " + held + "/" + wanted
                    + (collected > 0 ? " (+" + collected + " this portion)" : "")),
                    Fraction(held), held);
            // Read only after the harvest stops running; the token is dropped because the harvest
            // is over.
            var stop = port.GatherStop();
            token = 0L; stage = Stage.Idle;
            switch (stop)
            {
                case CampaignGatherStop.NoTool:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.MissingTool,
                        CampaignWorkText.Clip("no usable tool to get " + item), false,
                        Fraction(held), held);
                case CampaignGatherStop.NoCapacity:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NotReady,
                        CampaignWorkText.Clip("no room in the pack for " + item), true,
                        Fraction(held), held);
                case CampaignGatherStop.NothingFound:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation,
                        CampaignWorkText.Clip("no more " + item + " in the checked area ("
                            + held + "/" + wanted + ")"), false, Fraction(held), held);
                case CampaignGatherStop.NoPath:
                    return CampaignPhaseProgress.Failed(CampaignBlock.Other,
                        CampaignWorkText.Clip("no path to " + item), true,
                        Fraction(held), held);
                default:
                    // Settle once: the scan sees the pack growing (locker, weight).
                    int expected = Math.Min(wanted, portionStartHeld + lastCollected);
                    // Example: portion started at 4, the port collected 5, 8 wanted, so 8 is
                    // expected; with 6 held the executor settles up to three seconds before
                    // judging.
                    if (held < expected)
                    {
                        stage = Stage.Settling; settleWay = Way.Gather;
                        settled = 0.0; expectedHeld = expected;
                        return Settling(held);
                    }
                    return AfterPortion(held);
            }
        }

        // One portion is over and the pack is known: believe what it shows. No growth over
        // several portions means nothing is to be had here.
        private CampaignPhaseProgress AfterPortion(int held)
        {
            // A portion counts as empty when the pack did not grow past its start; the third empty
            // portion in a row fails, and any growth resets the run.
            if (Math.Max(0, held - portionStartHeld) <= 0)
            {
                if (++emptyPortions >= MaximumEmptyPortions)
                    return CampaignPhaseProgress.Failed(CampaignBlock.BudgetExhausted,
                        CampaignWorkText.Clip(MaximumEmptyPortions + " portions of " + item
                            + " brought nothing"), false, Fraction(held), held);
            }
            else emptyPortions = 0;
            // Checked after the empty run, so even a portion that grew fails once sixty portions
            // have been armed.
            if (portions >= MaximumPortions)
                return CampaignPhaseProgress.Failed(CampaignBlock.BudgetExhausted,
                    CampaignWorkText.Clip(MaximumPortions + " portions and " + item
                        + " is still " + held + "/" + wanted), false, Fraction(held), held);
            return ArmPortion();
        }

        private CampaignPhaseProgress Settling(int held)
        {
            // Only builds the message; the callers set the Settling stage and its target.
            return CampaignPhaseProgress.Running(CampaignWorkText.Clip(
                "waiting for the pack to show the "
                + (settleWay == Way.Gather ? "gathered units of " : "crafted ") + item
                + " (" + held + "/" + wanted + ")"), Fraction(held), held);
        }

        private CampaignPhaseProgress TickSettling(double step, int held)
        {
            settled += step;
            // Waits until the pack reaches the expected count or three seconds pass, then moves on
            // regardless; AfterPortion or AfterCraft judge the real count.
            if (held < expectedHeld && settled < SettleSeconds)
                return Settling(held);
            stage = Stage.Idle;
            if (settleWay != Way.Craft) return AfterPortion(held);
            return AfterCraft(held);
        }

        // --- materials from permitted chests ----------------------------------------------
        private CampaignPhaseProgress? TryChest()
        {
            // Null means carry on with the hands; the errand needs the port to also be a chest
            // port and is tried only once per Begin.
            if (chestTried || !(port is ICampaignChestPort chests)) return null;
            chestTried = true;
            int held = ctx.CountAll(item);
            int remaining = wanted - held;
            if (remaining <= 0) return null;
            int available = chests.ChestAvailable(item, remaining);
            // A negative answer is treated like no chest port at all.
            if (available < 0) return null;
            // The stage stays Idle, so the next tick's Idle dispatch calls StartGather, which now
            // skips the chests and goes to the hands.
            if (available == 0)
                return CampaignPhaseProgress.Running(CampaignWorkText.Clip(
                    CampaignWorkText.Format(template, "campaign.work.chest.none", Name(item))),
                    Fraction(held), held);
            int amount = Math.Min(available, remaining);
            // If the take cannot begin, the hands take over at once.
            if (!chests.BeginChestTake(item, amount, out _)) return null;
            stage = Stage.Fetching; chestDone = false;
            chestTime = chestSettle = 0.0;
            portionStartHeld = held;
            return CampaignPhaseProgress.Running(CampaignWorkText.Clip(
                CampaignWorkText.Format(template, "campaign.work.chest.take", Name(item), amount)),
                Fraction(held), held);
        }

        private CampaignPhaseProgress TickFetching(double step, int held)
        {
            // Fetching is entered only from TryChest after the port matched the chest interface,
            // so this cast holds.
            var chests = (ICampaignChestPort)port;
            if (!chestDone)
            {
                chestTime += step;
                // The errand runs until the port reports it finished or 240 s have passed; the
                // message shows the units still missing, at least 1.
                if (chests.ChestTakeRunning && chestTime < ChestSeconds)
                    return CampaignPhaseProgress.Running(CampaignWorkText.Clip(
                        CampaignWorkText.Format(template, "campaign.work.chest.take", Name(item),
                            Math.Max(1, wanted - held))), Fraction(held), held);
                // A take still running at the time limit is cancelled before the settle wait.
                if (chests.ChestTakeRunning) chests.CancelChestTake("the chest errand took too long");
                chestDone = true; chestSettle = 0.0;
            }
            chestSettle += step;
            // Up to two seconds for the pack to show the taken units.
            if (chestSettle < ChestSettleSeconds && held < wanted)
                return CampaignPhaseProgress.Running(CampaignWorkText.Clip(
                    "waiting for the pack to show what the chests gave of " + item
                    + " (" + held + "/" + wanted + ")"), Fraction(held), held);
            stage = Stage.Idle;
            // What the chests did not give, the hands take (through the declared route).
            if (held < wanted) return StartGather();
            return Finish("took " + item + " from the permitted chests " + held + "/" + wanted);
        }

        // --- craft ------------------------------------------------------------------------
        private CampaignPhaseProgress StartCraft()
        {
            // Plans one craft call: port-allowed batches within the remaining count, capped at 10,
            // then limited by materials.
            var context = ctx;
            int held = context.CountAll(item);
            int remaining = wanted - held;
            if (remaining <= 0) return Finish("held " + held + "/" + wanted);
            if (!port.CanCraft(item, out var whyNot))
                return CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported,
                    CampaignWorkText.Clip(item + ": " + whyNot), false, Fraction(held), held);
            int byPort = port.CraftBatches(item, remaining);
            if (byPort <= 0)
                return CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported,
                    CampaignWorkText.Clip("no usable recipe for " + item), false, Fraction(held), held);
            byPort = Math.Min(byPort, CraftBatchCap);
            // Material availability gives the limit (never more than the port allowed): every
            // recipe input is checked against the wallet.
            int byMat = int.MaxValue;
            string missing = "";
            int haveM = 0;
            int needM = 0;
            // Each input's batch limit is count held divided by the amount needed per batch: 6
            // wood needed at 4 per batch allows 1. The tightest input is remembered for the
            // missing-material message, and inputs with no positive need are skipped.
            foreach (var input in port.CraftInputs(item))
            {
                if (input.Value <= 0) continue;
                int have = context.Count(input.Key);
                int each = have / input.Value;
                if (each < byMat) { byMat = each; missing = input.Key; haveM = have; needM = input.Value; }
            }
            // A recipe with no positive inputs is limited by the port alone.
            if (byMat == int.MaxValue) byMat = byPort;
            if (byMat < 1)
                return CampaignPhaseProgress.Blocked(CampaignBlock.MissingMaterial,
                    CampaignWorkText.Clip("missing " + missing + " " + haveM + "/" + needM
                        + " for " + item), false, Fraction(held), held);
            craftBatches = Math.Min(byPort, byMat);
            walkToStation = false;
            // When the port sees no station near, its out point may still name one; only a known
            // station more than 5 m from a known position starts a walk, and every other case is
            // blocked as a missing station.
            if (!port.StationNear(item, out var station))
            {
                // A known station out of reach: walking beats refusing.
                if (station.Known && context.Position.Known
                    && context.Position.DistanceTo(station) > StationArriveMeters)
                {
                    stage = Stage.Walking; walkToStation = true;
                    walkTarget = station; walked = 0.0;
                    return CampaignPhaseProgress.Running(
                        "walking to the station for " + item, Fraction(held), held);
                }
                return CampaignPhaseProgress.Blocked(CampaignBlock.MissingStation,
                    CampaignWorkText.Clip("no station for " + item + " in reach"), false,
                    Fraction(held), held);
            }
            return QueueNow();
        }

        private CampaignPhaseProgress QueueNow()
        {
            int held = ctx.CountAll(item);
            // No planned batches means no plan yet, so the whole plan is rebuilt first.
            if (craftBatches < 1) return StartCraft();
            switch (port.QueueCraft(item, craftBatches, out var id, out var detail))
            {
                case CampaignPortResult.Ok:
                    // The count at queue time is the baseline for judging whether this round grew
                    // the pack.
                    taskId = id; stage = Stage.Crafting; portionStartHeld = held; waitedBusy = 0.0;
                    return CampaignPhaseProgress.Running(
                        CampaignWorkText.Clip("crafting " + item + " x" + craftBatches),
                        Fraction(held), held);
                case CampaignPortResult.NotReady:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy,
                        CampaignWorkText.Clip("the economy is not ready: " + detail), true,
                        Fraction(held), held);
                case CampaignPortResult.Busy:
                    // TickWaiting retries QueueNow every RetrySeconds.
                    stage = Stage.Waiting; retryClock = 0.0;
                    return CampaignPhaseProgress.Running(
                        "waiting for the economy to be free", Fraction(held), held);
                default:
                    return CampaignPhaseProgress.Failed(CampaignBlock.ExecutorRefused,
                        CampaignWorkText.Clip("the craft was refused: " + detail), true,
                        Fraction(held), held);
            }
        }

        private CampaignPhaseProgress TickCrafting(double step, int held)
        {
            // The task id from QueueNow identifies the craft to the port.
            var state = port.PollCraft(taskId, out var detail);
            switch (state)
            {
                case CampaignCraftState.Running:
                    return CampaignPhaseProgress.Running(
                        CampaignWorkText.Clip("crafting " + item + " " + held + "/" + wanted),
                        Fraction(held), held);
                case CampaignCraftState.Completed:
                    // Stage and task id are cleared before Finish, so ReleaseWork sends no abort
                    // for a craft that already completed.
                    taskId = ""; stage = Stage.Idle; craftRounds++;
                    if (held >= wanted) return Finish("crafted " + item + " " + held + "/" + wanted);
                    // No growth yet: settle until at least one unit more than the baseline shows
                    // up, or three seconds pass.
                    if (held <= portionStartHeld)
                    {
                        // The craft says its word before the pickup lands in the scan.
                        stage = Stage.Settling; settleWay = Way.Craft;
                        settled = 0.0; expectedHeld = portionStartHeld + 1;
                        return Settling(held);
                    }
                    return AfterCraft(held);
                case CampaignCraftState.Interrupted:
                    taskId = ""; stage = Stage.Idle;
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Unsafe,
                        CampaignWorkText.Clip("the craft was interrupted: " + detail), true,
                        Fraction(held), held);
                case CampaignCraftState.Lost:
                    taskId = ""; stage = Stage.Idle;
                    return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent,
                        "the craft task is gone from the economy", true, Fraction(held), held);
                default:
                    taskId = ""; stage = Stage.Idle;
                    return CampaignPhaseProgress.Failed(CampaignBlock.ExecutorRefused,
                        CampaignWorkText.Clip("the craft failed: " + detail), true,
                        Fraction(held), held);
            }
        }

        // One craft is over and the pack is known: believe what it shows; no growth after
        // repeated rounds leaves the craft unverified.
        private CampaignPhaseProgress AfterCraft(int held)
        {
            // A round without growth fails as unverified only from the second round on; the first
            // such round simply replans and crafts again.
            if (held <= portionStartHeld && craftRounds >= 2)
                return CampaignPhaseProgress.Failed(CampaignBlock.Unverified,
                    CampaignWorkText.Clip("the craft of " + item + " finished but the pack did not grow ("
                        + held + ")"), false, Fraction(held), held);
            // With eight rounds done and the count still short, the phase fails for no progress.
            if (craftRounds >= MaximumCraftRounds)
                return CampaignPhaseProgress.Failed(CampaignBlock.NoProgress,
                    CampaignWorkText.Clip(craftRounds + " crafts and " + item + " is still "
                        + held + "/" + wanted), false, Fraction(held), held);
            return StartCraft();
        }

        // --- leaving ----------------------------------------------------------------------
        private void ReleaseWork(string reason)
        {
            // Releases the one kind of work the current stage holds: the armed harvest, the
            // running chest take, or the queued craft; anything the port throws is swallowed so
            // leaving always completes.
            try
            {
                if (stage == Stage.Gathering && token != 0L) port.ReleaseGather(token);
                else if (stage == Stage.Fetching && port is ICampaignChestPort chests
                    && chests.ChestTakeRunning)
                    chests.CancelChestTake(reason);
                else if (stage == Stage.Crafting && taskId.Length > 0)
                    port.AbortCraft(taskId, reason);
            }
            catch (Exception) { }
            // Cleared whether or not a release was sent.
            token = 0L; taskId = "";
        }

        public void Cancel(string reason)
        {
            // A null reason is passed to the port as an empty one.
            ReleaseWork(reason ?? "");
            stage = Stage.Idle; way = Way.None; walkToStation = false;
            // Dropping phase and context makes Tick report not begun until the next Begin.
            phase = null; ctx = null;
        }

        public bool IsSafeToLeave()
        {
            // False only while a craft is queued and the port reports its journal held; every
            // other stage returns true.
            return stage != Stage.Crafting || !port.JournalHeld;
        }

        // The walk is this phase's own: the mission does not go without its body at the place.
        public bool WantsWalk(out CampaignPoint destination, out float stopDistance, out bool run)
        {
            destination = default;
            stopDistance = 0f;
            run = false;
            // A walk is offered only while Walking with a known target; otherwise the outputs stay
            // at their defaults.
            if (stage != Stage.Walking || !walkTarget.Known) return false;
            destination = walkTarget;
            // Stops 4 m from a station, inside the 5 m arrival radius, or 8 m from a gathering
            // source, inside the 12 m radius, so arrival is detected; the mover runs when more
            // than 15 m remain.
            stopDistance = walkToStation ? 4f : WalkArriveMeters - 4f;
            run = ctx != null && ctx.Position.Known && ctx.Position.DistanceTo(walkTarget) > 15f;
            return true;
        }
    }
}
