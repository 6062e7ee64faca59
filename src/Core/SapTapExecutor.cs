/*
 * Wraps a chain-item executor and handles items gathered by tapping itself, passing every other
 * item to the wrapped executor. The flags own and delegated decide where Begin, Tick, Cancel,
 * IsSafeToLeave, WantsWalk and SearchMark go. Begin resets the session state, checks the held
 * count and whether the body is ready through ISapTapPort, then runs a first Tick. Each Tick reads
 * the body and the root through the port into a SapTapTick, asks SapTapSession for a decision,
 * carries it out through the port and returns a progress report. Walking is not done here: it is
 * exposed through WantsWalk for the caller to perform.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Turns a tap-sap order into actions: walk to an ancient root, place a
    /// workbench, place a collector, wait for sap, extract it and pick it up until the
    /// wanted amount is held. Items that are not tapped go to the wrapped executor.</summary>
    public sealed class SapTapExecutor : ICampaignPhaseExecutor, ICampaignWalkingExecutor,
        ICampaignSearchProgress
    {
        /// <summary>
        /// Radius passed to FindRoot on every tick until a root is known; it is also quoted in the
        /// help text.
        /// </summary>
        public const float SearchRadius = 60f;
        /// <summary>
        /// Distance from the recorded hint at which the hint counts as reached; walking to it stops
        /// one meter inside this, at 5 m.
        /// </summary>
        public const float WalkArriveMeters = 6f;
        /// <summary>
        /// The counters are raised before the port call, so with 2 the first two build decisions
        /// reach the port and a third one ends the phase.
        /// </summary>
        public const int BuildTries = 2;
        /// <summary>
        /// Counts extractions since the last pickup that moved sap, because a successful pickup
        /// resets the counter.
        /// </summary>
        public const int ExtractTries = 3;
        /// <summary>
        /// Seconds of clamped tick time in the pickup step with no sap moved before the phase
        /// fails.
        /// </summary>
        public const double PickupStallSeconds = 15;
        /// <summary>
        /// Budget shared by walking to the hint and the approach; it resets only on steps at the
        /// root and on Begin.
        /// </summary>
        public const double WalkSeconds = 240;

        private readonly ICampaignPhaseExecutor inner;
        private readonly ISapTapPort port;
        /// <summary>
        /// Passed through to MistlandsTexts.TapFail; it may be null.
        /// </summary>
        private readonly Func<string, string> name;
        /// <summary>
        /// A null delegate counts as not English.
        /// </summary>
        private readonly Func<bool> english;

        /// <summary>
        /// True while this executor runs its own tap session; End and Cancel clear it.
        /// </summary>
        private bool own;
        /// <summary>
        /// True once a non-tap item was handed to the wrapped executor; only Cancel or a new Begin
        /// clears it.
        /// </summary>
        private bool delegated;
        /// <summary>
        /// Whether the last root read showed sap lying on the ground; IsSafeToLeave uses it.
        /// </summary>
        private bool lastOnGround;
        private CampaignPhase phase;
        private CampaignContext ctx;
        private SapTapSession session;
        private string item = "";
        private int target;
        /// <summary>
        /// Held count at Begin; Collected and the final report measure gains from here.
        /// </summary>
        private int baseline;
        private int workbenchTries;
        private int collectorTries;
        private int extractTries;
        /// <summary>
        /// Sum of clamped tick times since Begin, given to the session as its time.
        /// </summary>
        private double clock;
        private double stall;
        /// <summary>
        /// Seconds spent walking toward the hint or the root, checked against WalkSeconds.
        /// </summary>
        private double walked;
        /// <summary>
        /// Held count seen on the previous pickup tick, or at Begin; a rise counts as pickup
        /// progress.
        /// </summary>
        private int lastHeld;
        /// <summary>
        /// Root reported by the port; once known it is kept for the rest of the session.
        /// </summary>
        private CampaignPoint spot;
        /// <summary>
        /// Recorded place from KnownPlace, used only while no root has been found.
        /// </summary>
        private CampaignPoint hint;

        /// <summary>Where the body should walk this tick; served through WantsWalk.</summary>
        private CampaignPoint walkTarget;
        /// <summary>
        /// Stop distance handed out with walkTarget through WantsWalk.
        /// </summary>
        private float walkStop;

        public SapTapExecutor(ICampaignPhaseExecutor inner, ISapTapPort port,
            Func<string, string> name = null, Func<bool> english = null)
        {
            // A null inner is allowed; non-tap items then get a NoExecutor block.
            if (inner != null && inner.Kind != CampaignPhaseKind.ChainItem)
            {
                throw new ArgumentException("the wrapped executor serves " + inner.Kind + ", not ChainItem",
                    nameof(inner));
            }
            this.inner = inner;
            this.port = port ?? throw new ArgumentNullException(nameof(port));
            this.name = name;
            this.english = english;
        }

        public CampaignPhaseKind Kind { get { return CampaignPhaseKind.ChainItem; } }
        public ICampaignPhaseExecutor Inner { get { return inner; } }
        /// <summary>
        /// Reports only the own path, not delegated work.
        /// </summary>
        public bool Tapping { get { return own; } }

        /// <summary>The last decision of the session.</summary>
        public SapTapDecision Last { get; private set; }

        /// <summary>True when the item is gathered by tapping a root.</summary>
        public static bool IsTapItem(string item)
        {
            MistlandsWay[] ways = MistlandsGatherRules.WaysOf(item).ToArray();
            for (int i = 0; i < ways.Length; i++)
            {
                // An item counts as a tap item if any of its gathering ways is TapSap.
                if (ways[i].Method == MistlandsMethod.TapSap)
                {
                    return true;
                }
            }
            return false;
        }

        private bool English { get { return english != null && english(); } }

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            // A second Begin first cancels the running work, stopping the port or cancelling the
            // wrapped executor.
            if (own || delegated)
            {
                Cancel("restart");
            }
            if (phase == null)
            {
                throw new ArgumentNullException(nameof(phase));
            }
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            // Item is preferred, and an empty Item falls back to Primary.
            string wanted = phase.Item.Length > 0 ? phase.Item : phase.Primary;
            if (!IsTapItem(wanted))
            {
                if (inner == null)
                {
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NoExecutor,
                        "no executor serves ChainItem in this build", false, 0f, 0);
                }
                // Set before the call so that later Tick, Cancel and WantsWalk calls go to the
                // wrapped executor.
                delegated = true;
                return inner.Begin(phase, context);
            }
            own = true;
            this.phase = phase;
            ctx = context;
            item = wanted;
            // An amount of zero or less is treated as one.
            target = Math.Max(1, phase.Amount);
            clock = 0;
            stall = 0;
            walked = 0;
            workbenchTries = 0;
            collectorTries = 0;
            extractTries = 0;
            spot = CampaignPoint.Unknown;
            hint = CampaignPoint.Unknown;
            walkTarget = CampaignPoint.Unknown;
            walkStop = 0;
            lastOnGround = false;
            int held = port.Held(item);
            if (held >= target)
            {
                // already enough; nothing to do
                own = false;
                return CampaignPhaseProgress.Done(item + " held " + held + "/" + target, held);
            }
            string why;
            if (!port.Ready(out why))
            {
                // Clearing own makes any later Tick report Inconsistent instead of acting; the
                // block is marked retryable.
                own = false;
                return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy,
                    Clip("the body cannot take work: " + why), true, 0f, 0);
            }
            baseline = held;
            lastHeld = held;
            // The session is asked only for the missing amount, e.g. Amount 10 with 4 held gives
            // 6.
            session = new SapTapSession(target - held, SapTapSpec.Stock);
            // Looked up once per Begin; later board changes are not seen during this session.
            hint = KnownPlace();
            // A zero step makes the first decision at once without advancing clock or the walk
            // budget.
            return Tick(0f);
        }

        /// <summary>A recorded place of the phase's destination, of an ancient root or of
        /// the item, when one is known.</summary>
        private CampaignPoint KnownPlace()
        {
            // Tries phase.Where, then the fixed root tag, then the item. For each tag it checks
            // the blackboard before KnownPlacePoints, and the first known point wins.
            if (phase == null || ctx == null)
            {
                return CampaignPoint.Unknown;
            }
            string[] candidates = { phase.Where, "YggdrasilRoot", item };
            for (int i = 0; i < candidates.Length; i++)
            {
                string tag = candidates[i];
                // A null or empty destination is skipped.
                if (string.IsNullOrEmpty(tag))
                {
                    continue;
                }
                CampaignBlackboard.Entry entry;
                if (ctx.Board.TryGet(CampaignBoardKeys.Location(tag), out entry)
                    && entry != null && entry.Point.Known)
                {
                    return entry.Point;
                }
                CampaignPoint card;
                if (ctx.KnownPlacePoints.TryGetValue(tag, out card) && card.Known)
                {
                    return card;
                }
            }
            return CampaignPoint.Unknown;
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            if (delegated && inner != null)
            {
                return inner.Tick(dt);
            }
            // After End clears own, a further Tick returns this failure rather than restarting.
            if (!own || session == null || ctx == null)
            {
                return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent,
                    "the tap executor ticked before begin", false, 0f, 0);
            }
            // NaN or negative steps count as zero and a step is capped at 5 s, so one long frame
            // can't use up the walk or stall budget; dt 12 counts as 5.
            double step = float.IsNaN(dt) || dt < 0 ? 0 : Math.Min(dt, 5.0);
            clock += step;
            // Cleared on every tick; only the walking branches set it again, so WantsWalk is false
            // on every other step.
            walkTarget = CampaignPoint.Unknown;

            int held = port.Held(item);
            CampaignPoint found;
            // The search runs only until a root is found.
            if (!spot.Known && port.FindRoot(ctx.Position, SearchRadius, out found) && found.Known)
            {
                spot = found;
            }
            SapTapTick read = new SapTapTick();
            read.Now = clock;
            read.Threat = ctx.ThreatNear || ctx.InCombat;
            read.RootKnown = spot.Known;
            // Stays NaN unless ReadRoot fills it; Meters then prints a question mark.
            read.DistanceToRoot = float.NaN;
            read.BuildRight = (ctx.Rights & CampaignRights.Build) != 0;
            read.Collected = held - baseline;
            if (spot.Known)
            {
                port.ReadRoot(spot, ref read);
            }
            lastOnGround = read.SapOnGround > 0;

            SapTapDecision step_ = session.Decide(in read);
            Last = step_;
            // Counts the whole target, including what was held at Begin: 4 held of 10 gives 0.4.
            float fraction = Math.Min(1f, (float)held / target);

            switch (step_.Step)
            {
                case SapTapStep.FindRoot:
                {
                    // no root and no visible place of one
                    if (hint.Known && ctx.Position.Known && ctx.Position.DistanceTo(hint) > WalkArriveMeters)
                    {
                        walked += step;
                        if (walked > WalkSeconds)
                        {
                            return End(CampaignPhaseProgress.Failed(CampaignBlock.MissingResource,
                                "could not reach the known place of an ancient root in "
                                + (int)WalkSeconds + " s", true, fraction, held));
                        }
                        walkTarget = hint;
                        walkStop = WalkArriveMeters - 1f;
                        return CampaignPhaseProgress.Running(
                            "walking to the known place of an ancient root", fraction, held);
                    }
                    string text = Clip(MistlandsTexts.Get("mistlands.tap.no_root", English) + " "
                        + MistlandsTexts.Get("mistlands.tap.lead", English), 200);
                    return End(CampaignPhaseProgress.NeedHelp(text,
                        "no ancient root within " + (int)SearchRadius + " m and no known place of one",
                        fraction, held));
                }
                case SapTapStep.Approach:
                {
                    walked += step;
                    if (walked > WalkSeconds)
                    {
                        return End(CampaignPhaseProgress.Failed(CampaignBlock.MissingResource,
                            "could not reach the ancient root in " + (int)WalkSeconds + " s",
                            true, fraction, held));
                    }
                    walkTarget = spot;
                    // Stops 0.8 m short of the session's reach, but no closer than 0.5 m: reach 2
                    // gives 1.2, reach 1 gives 0.5.
                    walkStop = Math.Max(0.5f, session.Spec.Reach - 0.8f);
                    return CampaignPhaseProgress.Running("walking to the ancient root ("
                        + Meters(read.DistanceToRoot) + ")", fraction, held);
                }
                case SapTapStep.BuildWorkbench:
                {
                    // Reaching the root resets the walk budget, so a later approach gets the full
                    // 240 s.
                    walked = 0;
                    if (++workbenchTries > BuildTries)
                    {
                        return End(CampaignPhaseProgress.Failed(CampaignBlock.ExecutorBusy,
                            "the workbench at the root could not be placed in " + BuildTries
                            + " tries", true, fraction, held));
                    }
                    string why;
                    bool placed = port.BuildWorkbench(spot, out why);
                    // A failed placement still reports Running; the session decides on the next
                    // tick whether to try again.
                    return CampaignPhaseProgress.Running(Clip(placed
                        ? "placed a workbench beside the ancient root"
                        : "the workbench was not placed: " + why), fraction, held);
                }
                case SapTapStep.BuildCollector:
                {
                    walked = 0;
                    if (++collectorTries > BuildTries)
                    {
                        return End(CampaignPhaseProgress.Failed(CampaignBlock.ExecutorBusy,
                            "the collector could not be placed on the root in " + BuildTries
                            + " tries", true, fraction, held));
                    }
                    string why;
                    bool placed = port.BuildCollector(spot, out why);
                    return CampaignPhaseProgress.Running(Clip(placed
                        ? "placed the collector on the ancient root"
                        : "the collector was not placed: " + why), fraction, held);
                }
                case SapTapStep.Wait:
                {
                    walked = 0;
                    return CampaignPhaseProgress.Running(Clip("waiting at the root: "
                        + read.CollectorLevel + "/" + Math.Max(read.CollectorMax, 1) + " in the collector, "
                        + "about " + step_.WaitSeconds.ToString("0", CultureInfo.InvariantCulture)
                        + " s more"), fraction, held);
                }
                case SapTapStep.Extract:
                {
                    walked = 0;
                    if (++extractTries > ExtractTries)
                    {
                        return End(CampaignPhaseProgress.Failed(CampaignBlock.ExecutorBusy,
                            "the collector did not give its sap in " + ExtractTries + " tries",
                            true, fraction, held));
                    }
                    string why;
                    bool taken = port.Extract(spot, out why);
                    return CampaignPhaseProgress.Running(Clip(taken
                        ? "emptied the collector (" + read.CollectorLevel + ")"
                        : "the collector refused: " + why), fraction, held);
                }
                case SapTapStep.PickUp:
                {
                    // Progress is either items the port reports picked up or a held count above
                    // the previous pickup tick, e.g. 5 after 4.
                    bool moved = port.PickUp(spot, item) > 0 || held > lastHeld;
                    if (moved)
                    {
                        stall = 0;
                        // Moving sap also resets the extract counter, so each later fill gets
                        // three tries again.
                        extractTries = 0;
                    }
                    else
                    {
                        // At the 5 s step cap the stall limit is passed after at least four ticks
                        // without progress.
                        stall += step;
                    }
                    lastHeld = held;
                    if (stall > PickupStallSeconds)
                    {
                        return End(CampaignPhaseProgress.Failed(CampaignBlock.MissingResource,
                            "the extracted sap could not be picked up in "
                            + (int)PickupStallSeconds + " s", true, fraction, held));
                    }
                    return CampaignPhaseProgress.Running("picking up the sap at the spout",
                        fraction, held);
                }
                case SapTapStep.Pause:
                {
                    // The clock keeps running while paused, and the walk budget is not reset.
                    return CampaignPhaseProgress.Running("pause at the root: danger near",
                        fraction, held);
                }
                case SapTapStep.Done:
                {
                    // A partial result reports the gain against the wanted gain, e.g. 3 of 6 when
                    // 4 were held at Begin and the target was 10.
                    string text = step_.Partial
                        ? MistlandsTexts.Format("mistlands.tap.partial", English,
                            held - baseline, target - baseline)
                        : "tapped " + (held - baseline) + " " + item
                            + " at the ancient root; the collector stays on the root";
                    return End(CampaignPhaseProgress.Done(Clip(text), held));
                }
                default:
                    // Any other step ends the phase through FailOf with the session's failure
                    // reason.
                    return End(FailOf(step_.Fail, fraction, held));
            }
        }

        /// <summary>
        /// Maps a session failure to a progress kind. NoRoot, NoBuildRight and Warded ask for help;
        /// NoKit and NoWorkbench block without retry; NotConnected, TimeBudget and NewOrder fail
        /// with retry; anything else fails without retry.
        /// </summary>
        private CampaignPhaseProgress FailOf(SapTapFail fail, float fraction, int held)
        {
            string text = Clip(MistlandsTexts.TapFail(fail, name, English), 200);
            switch (fail)
            {
                case SapTapFail.NoRoot:
                    return CampaignPhaseProgress.NeedHelp(
                        Clip(MistlandsTexts.Get("mistlands.tap.no_root", English) + " "
                            + MistlandsTexts.Get("mistlands.tap.lead", English), 200),
                        "no ancient root found", fraction, held);
                case SapTapFail.NoBuildRight:
                case SapTapFail.Warded:
                    return CampaignPhaseProgress.NeedHelp(text, "tap: " + fail, fraction, held);
                case SapTapFail.NoKit:
                case SapTapFail.NoWorkbench:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.MissingMaterial,
                        Clip("tap: " + fail + " | " + text), false, fraction, held);
                case SapTapFail.NotConnected:
                    return CampaignPhaseProgress.Failed(CampaignBlock.Unverified,
                        Clip("tap: " + fail + " | " + text), true, fraction, held);
                case SapTapFail.TimeBudget:
                    return CampaignPhaseProgress.Failed(CampaignBlock.BudgetTime,
                        Clip("tap: " + fail + " | " + text), true, fraction, held);
                case SapTapFail.NewOrder:
                    return CampaignPhaseProgress.Failed(CampaignBlock.ExecutorBusy, "tap: a new order",
                        true, fraction, held);
                default:
                    return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "tap: " + fail,
                        false, fraction, held);
            }
        }

        /// <summary>
        /// Every terminal result passes through here. The port is stopped and own cleared, so
        /// WantsWalk stops returning a target and IsSafeToLeave turns true.
        /// </summary>
        private CampaignPhaseProgress End(CampaignPhaseProgress progress)
        {
            port.Stop();
            own = false;
            walkTarget = CampaignPoint.Unknown;
            lastOnGround = false;
            return progress;
        }

        /// <summary>
        /// Cancels the wrapped executor only if work was delegated and stops the port only if
        /// tapping. Then it clears both flags and drops the session.
        /// </summary>
        public void Cancel(string reason)
        {
            if (delegated && inner != null)
            {
                inner.Cancel(reason);
            }
            if (own)
            {
                port.Stop();
            }
            own = false;
            delegated = false;
            walkTarget = CampaignPoint.Unknown;
            lastOnGround = false;
            session = null;
        }

        public bool IsSafeToLeave()
        {
            if (!delegated)
            {
                // On the own path, leaving is unsafe only while tapping with sap on the ground at
                // the last read.
                return !own || !lastOnGround;
            }
            // Delegated work defers to the wrapped executor; with none it counts as safe.
            return inner == null || inner.IsSafeToLeave();
        }

        public bool WantsWalk(out CampaignPoint destination, out float stopDistance, out bool run)
        {
            if (delegated)
            {
                // A wrapped executor that does not walk yields no walk target.
                ICampaignWalkingExecutor walker = inner as ICampaignWalkingExecutor;
                if (walker != null)
                {
                    return walker.WantsWalk(out destination, out stopDistance, out run);
                }
                destination = CampaignPoint.Unknown;
                stopDistance = 0;
                run = false;
                return false;
            }
            destination = walkTarget;
            stopDistance = walkStop;
            run = false;
            // Running is never requested.
            return own && walkTarget.Known;
        }

        public int SearchMark
        {
            get
            {
                // Zero unless the work was delegated to an executor that reports search progress.
                ICampaignSearchProgress mark = delegated ? inner as ICampaignSearchProgress : null;
                return mark != null ? mark.SearchMark : 0;
            }
        }

        private static string Meters(float m)
        {
            // NaN or infinite distances print as a question mark; others are rounded to whole
            // meters.
            return float.IsNaN(m) || float.IsInfinity(m)
                ? "?" : m.ToString("0", CultureInfo.InvariantCulture) + " m";
        }

        private static string Clip(string text, int limit = 160)
        {
            // Null becomes empty text, and longer text is cut to the limit, 160 by default.
            return text == null ? "" : (text.Length > limit ? text.Substring(0, limit) : text);
        }
    }
}
