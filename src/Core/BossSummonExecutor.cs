using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Opaque boss summon from knowledge: travel to the remembered altar, observe it, offer only the known
    /// item. Position first: summoning from anywhere but at the altar is not a rule. Consumption proven by the offering
    /// AND amount dropping; the boss itself arrives later and is awaited near the altar. The executor never starts
    /// during night.
    /// </summary>
    public sealed class BossSummonExecutor : ICampaignPhaseExecutor
    {
        // screen text: English defaults for the message shapes, player language when HuntBossTexts.Current is set (C27e)
        private readonly IBossWorld world;
        private readonly IBossStandWorld standWorld;
        private readonly IBossPlaceWorld placeWorld;
        private readonly BossPolicy policy;
        private readonly IBossKnowledge knowledge;
        private readonly ICampaignReadinessRules readiness;
        private readonly CampaignTextTranslate text;
        private readonly Func<double> clock;
        private readonly BossCampStager stager;
        private float tickDt;

        private CampaignContext context;
        private bool begun;
        private CampaignPhaseProgress? terminal;

        private string bossId = "";
        private string expectedItem = "";
        private int expectedAmount;
        private string where = "";
        private CampaignPoint altarPoint;

        private BossAltarFacts altar;

        private BossSummonStage stage;
        private double searchStart;
        private double offeredAt;
        private double nextAltarRead;

        /// <summary>World reads dying mid-step are transient for a few ticks; beyond this the body state is unverifiable.</summary>
        private double invalidSince;

        private int holdBefore;
        private bool offered;

        private int standsPlaced;
        private readonly List<BossStandFacts> standFacts = new List<BossStandFacts>(8);
        /// <summary>Stand id currently walked to; reset when the plan changes it.</summary>
        private int standTarget = int.MinValue;
        private double standSince;
        private double placeSince;
        private double placedAt;
        private bool placeStarted;
        private readonly List<int> placedStands = new List<int>(8);
        private string placedItem = "";
        private float unitWeight = float.NaN;
        private bool keepPlaced;

        /// <summary>A walk must show this much progress in the window below or the phase says why it gave up; clock in seconds on the executor's own time base.</summary>
        public const double TravelStallSeconds = 60;
        public const double ApproachStallSeconds = 25;
        public const float StallProgressMeters = 3f;
        private BossSummonStage walkStage;
        private float walkBest = float.MaxValue;
        private double walkBestAt;
        private double lastTickAt = double.NegativeInfinity;

        /// <summary>What this instance last did, for the status surface (C19c).</summary>
        private string lastDetail = "";
        private readonly List<BossSighting> sightings = new List<BossSighting>(4);

        public BossSummonExecutor(IBossWorld world, BossPolicy policy = null, IBossKnowledge knowledge = null,
            ICampaignReadinessRules readiness = null, CampaignTextTranslate translate = null, Func<double> clock = null,
            BossCampPolicy camp = null)
        {
            this.world = world ?? throw new ArgumentNullException(nameof(world));
            this.policy = policy ?? new BossPolicy();
            if (!this.policy.Valid) throw new ArgumentException("Invalid boss policy.", nameof(policy));
            this.knowledge = knowledge;
            this.readiness = readiness;
            this.text = translate ?? HuntBossTexts.English;
            this.clock = clock;
            // capability cast, not a broken contract method: an older host world simply has no stands (null object)
            standWorld = world as IBossStandWorld;
            // same capability cast for a caller that can accept the whole far walk in one step (C27b); unset stays stepwise
            placeWorld = world as IBossPlaceWorld;
            // camp before an approved hunt is an optional ability: a host world that cannot serve it keeps the old walk
            if (world is IBossCampWorld campWorld)
                stager = new BossCampStager(world, campWorld, camp, this.policy, text);
        }

        /// <summary>
        /// The stand half of the safeguard (audit 15.02.2026, code&#160;review blocker&#160;1): with stands unavailable
        /// no stand work starts, and a bowl used during placement is reported as a failure, not as the summon.
        /// </summary>
        private IBossStandWorld Stands => BossStandGate.Enabled ? standWorld : null;

        // production sets the clock from the host; tests keep the campaign clock without changing behavior
        private double Now => clock != null ? clock() : (context != null ? context.NowSeconds : 0);

        public bool Active => begun && !terminal.HasValue;

        /// <summary>
        /// Last moment a tick reached the walk (NaN-free, never backwards): a tick that does not arrive is stalled, and
        /// the pilot's watchdog will never see the case (W6/C31 seed — Defeat had the same gap, C32 fix, restated here).
        /// </summary>
        public double LastTickAt => lastTickAt;

        public CampaignPhaseKind Kind => CampaignPhaseKind.SummonBoss;

        /// <summary>The current step of the summon: what this instance is doing and how that is looking.</summary>
        public BossSummonStage Stage => stage;

        /// <summary>Offering call made this session; first consequence of the bowl starts the cooldown (audit 16.05.2026, hold #1).</summary>
        public bool OfferingCalled => offered;

        /// <summary>One line of what is going on right now, for the player's screen.</summary>
        public string LastDetail => lastDetail;

        /// <summary>The altar observed nearby; null until the walk arrived and looked.</summary>
        public BossAltarFacts Altar => altar;

        /// <summary>Boss this instance is summoning; empty before Begin.</summary>
        public string BossId => bossId;

        /// <summary>The warm-up stage-camp, null when the route does not need one; the pilot shows its steps and its safety.</summary>
        public BossCampStager Camp => stager;

        /// <summary>
        /// One line for the player's status screen, in player words: where the walk is, what the bowl shows, what waits
        /// for the boss. Empty before Begin. Technical language would be as bad as the translated error text of old (C30
        /// snake case: reason texts keep their words, only labels get sentences).
        /// </summary>
        public string StatusLine()
        {
            switch (stage)
            {
                case BossSummonStage.StageCamp:
                case BossSummonStage.RestBeforeSummon:
                    return stager != null ? stager.StatusLine() : "";
                case BossSummonStage.Travel:
                    return HuntBossTexts.Format(text, in HuntBossTexts.SummonTravel, bossId, DistanceToAltar());
                case BossSummonStage.Search:
                    return HuntBossTexts.Format(text, in HuntBossTexts.SummonSearch, bossId);
                case BossSummonStage.Approach:
                    // Before the altar is seen, the distance reads 0.
                    return HuntBossTexts.Format(text, in HuntBossTexts.SummonApproach, bossId, altar == null ? 0 : (int)Math.Round(altar.Distance));
                case BossSummonStage.Offering:
                case BossSummonStage.Stands:
                    // Before the altar is read, the expected item and amount from Begin are shown.
                    return HuntBossTexts.Format(text, in HuntBossTexts.SummonOffer, altar?.ItemPrefab ?? expectedItem, altar?.Needed ?? expectedAmount);
                case BossSummonStage.Consuming:
                    return HuntBossTexts.Format(text, in HuntBossTexts.SummonConsume, altar?.ItemPrefab ?? expectedItem);
                case BossSummonStage.AwaitBoss:
                    return HuntBossTexts.Format(text, in HuntBossTexts.SummonWait, bossId);
                case BossSummonStage.Finished:
                    return HuntBossTexts.Format(text, in HuntBossTexts.SummonDone, bossId);
                default:
                    return "";
            }
        }

        /// <summary>Distance to the remembered place; 0 before Begin or without a position (so an absent position never says "far away").</summary>
        private int DistanceToAltar() => altarPoint.Known && context != null && context.Position.Known
            ? (int)Math.Round(context.Position.DistanceTo(altarPoint))
            : 0;

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            // The old run is halted before its state is cleared, while begun still says whether a
            // walk has to be stopped.
            Halt();
            ResetState();
            if (phase == null || context == null)
                return CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, "summon begin without phase or context");
            if (phase.Kind != CampaignPhaseKind.SummonBoss)
                return CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, "summon executor got phase kind " + phase.Kind);

            this.context = context;
            bossId = phase.Primary;
            where = phase.Where ?? "";
            if (bossId.Length == 0)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge, "summon phase names no boss"));

            // expected item from subject[1] or from the knowledge holder; payload is a misdelivery alarm, not a plan
            for (var i = 1; i < phase.Subjects.Count && expectedItem.Length == 0; i++)
                expectedItem = phase.Subjects[i] ?? "";
            if (knowledge != null && knowledge.TryAltar(bossId, out var known, out var amount))
            {
                // Knowledge fills the item only when no subject named one, but the amount always
                // comes from knowledge when it has an entry.
                if (expectedItem.Length == 0) expectedItem = known ?? "";
                expectedAmount = amount;
            }

            var now = Now;
            // A negative or non-finite clock is refused at Begin, as a retryable block.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, "invalid session clock", retryable: true));

            // altar position: remembered location belief of where=, else the altar fact of the boss
            altarPoint = CampaignPoint.Unknown;
            // A remembered location named by the phase takes precedence over the boss's altar
            // fact.
            if (where.Length > 0 && context.Board.TryGet(BossKeys.Location(where), out var remembered) && remembered != null && remembered.Point.Known)
                altarPoint = remembered.Point;
            else if (context.Board.TryGet(BossKeys.Altar(bossId), out var known2) && known2 != null && known2.Point.Known)
                altarPoint = known2.Point;
            if (!altarPoint.Known)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation, "no known place of the altar of " + bossId, retryable: true));

            // already present: sighting of that boss prefab nearby, never our own spawn from an earlier session
            world.ObserveBosses(bossId, sightings);
            foreach (var sighting in sightings)
            {
                if (!sighting.Valid || sighting.Dead) continue;
                if (!string.Equals(sighting.Prefab, bossId, StringComparison.OrdinalIgnoreCase)) continue;
                context.Board.Set(BossKeys.Present(bossId), "1", sighting.Point);
                world.Watch(sighting.Id);
                return Finish(CampaignPhaseProgress.Skipped("boss " + bossId + " is already present at " + sighting.Point));
            }

            // readiness over declared needs, plus the gate strategy
            var self = world.Self();
            var fit = BossReadiness.Check(in self, null, context, policy);
            if (!fit.Ready)
                return Finish(CampaignPhaseProgress.Blocked(fit.Block == CampaignBlock.None ? CampaignBlock.NotReady : fit.Block,
                    "not fit to summon " + bossId + ": " + fit.Summary,
                    retryable: fit.Block != CampaignBlock.PermissionOff && fit.Block != CampaignBlock.NoKnowledge));
            if (readiness != null)
            {
                // Summon readiness is judged with the fight rules, because the boss follows the
                // summon.
                var extra = readiness.Evaluate(CampaignPhaseKind.FightBoss, bossId, context);
                if (extra != null && !extra.Ready)
                    return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, HuntText.Detail("readiness: " + extra.Summary), retryable: true));
            }
            // rights/policy away-awareness: reaching out for a boss far from base needs the right (C16a)
            if (context.Budget.MaxDistanceFromBase > 0 && context.Base.Known && !context.Has(CampaignRights.FarTravel)
                && context.Base.DistanceTo(altarPoint) > context.Budget.MaxDistanceFromBase)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.TooFar, "the altar is beyond the distance budget from the base"));

            begun = true;
            stage = BossSummonStage.Travel;
            searchStart = now;
            if (stager != null)
            {
                // the altar's own spawn radius is the reference cone; without a loaded altar the radius stays zero
                var ownRadius = 0f;
                // Without a loaded, valid altar the camp gets a radius of zero.
                if (world.TryFindAltar(altarPoint, policy.AltarSearchRadius, out var near) && near is { Valid: true })
                    ownRadius = near.SpawnRadius;
                if (stager.Begin(bossId, altarPoint, context.Position, context.Base, ownRadius, phase.Risk, context, now))
                {
                    stage = BossSummonStage.StageCamp;
                    return Running("making a camp by the altar of " + bossId + " before the summon");
                }
                // A skip reason is shown only when the camp was considered and then left out, not
                // when it is off.
                if (stager.Skip != BossCampSkip.None && stager.Skip != BossCampSkip.Disabled)
                    return Running("walking to the altar of " + bossId + " (no camp: " + stager.Skip + ")");
            }
            return Running("walking to the altar of " + bossId);
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            // Once ended, every further tick returns the same final result.
            if (terminal.HasValue) return terminal.Value;
            if (!begun || context == null)
                return CampaignPhaseProgress.Blocked(CampaignBlock.Other, "summon tick before begin", retryable: true);

            var now = Now;
            tickDt = dt;
            // A non-finite clock leaves LastTickAt at its last value, so an outside watchdog sees
            // the walk as stalled.
            if (!double.IsNaN(now) && !double.IsInfinity(now)) lastTickAt = now;
            if (double.IsNaN(now) || double.IsInfinity(now)) return Running("waiting for a valid session clock");

            var gate = Gate();
            if (gate.HasValue) return Terminate(gate.Value);

            var self = world.Self();
            if (!self.Valid)
            {
                // invalidSince uses 0 as "not set", so a clock reading of exactly 0 is stored as
                // 0.001 to still count as set. From a first bad read at 0, the body state is given
                // up once the clock passes 5.001 s.
                if (invalidSince <= 0) invalidSince = Math.Max(now, 0.001);
                if (now - invalidSince > 5)
                    return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified, "body state unreadable for 5 s", retryable: true));
                return Running("waiting for the body state");
            }
            invalidSince = 0;
            if (self.Dead) return Terminate(CampaignPhaseProgress.Failed(CampaignBlock.Dead, "died while summoning", retryable: true));

            WatchStage(now);
            switch (stage)
            {
                case BossSummonStage.StageCamp:
                case BossSummonStage.RestBeforeSummon:
                    return StageStep(now, in self);
                case BossSummonStage.Travel:
                    return HeadTowardAltar(now, in self);
                case BossSummonStage.Search:
                    return SearchStep(now, in self);
                case BossSummonStage.Approach:
                    return ApproachStep(now, in self);
                case BossSummonStage.Stands:
                    return StandStep(now, in self);
                case BossSummonStage.Offering:
                    return OfferStep(now, in self);
                case BossSummonStage.Consuming:
                    return ConsumeStep(now);
                case BossSummonStage.AwaitBoss:
                    return AwaitStep(now);
                default:
                    return Running("summon idle");
            }
        }

        public void Cancel(string reason)
        {
            // an item already put down does not stay on the stands for someone who gave up this run (C26b field bug)
            if (begun && !terminal.HasValue && !offered && !keepPlaced && placedStands.Count > 0)
                lastDetail = ReturnPlaced(CampaignPhaseProgress.Running(lastDetail)).Detail;
            Halt();
            // A finished summon stays Finished after Cancel, so the status still reports success.
            if (stage != BossSummonStage.Finished) stage = BossSummonStage.Idle;
            begun = false;
        }

        /// <summary>
        /// Leaving is refused from the offering until the boss is seen or the phase has ended.
        /// </summary>
        public bool IsSafeToLeave() =>
            !begun || terminal.HasValue
            || (stage != BossSummonStage.Offering && stage != BossSummonStage.Consuming && stage != BossSummonStage.AwaitBoss);

        /// <summary>
        /// The warm-up stage (C27d): each tick either hands back a walk order for THIS tick or finishes; every stall and
        /// safety verdict is already the stager's blocked progress, so the pilot's stop rules keep their shapes.
        /// </summary>
        private CampaignPhaseProgress StageStep(double now, in BossSelf self)
        {
            var progress = stager.Tick(now, tickDt, in self, context);
            if (!progress.Finished)
            {
                // The stage follows the stager between camp and rest, so status and progress
                // fraction show which one is running.
                stage = stager.Resting ? BossSummonStage.RestBeforeSummon : BossSummonStage.StageCamp;
                return Running(progress.Detail);
            }
            stage = BossSummonStage.Travel;
            // The search clock restarts so time spent in the camp is not counted against the altar
            // search.
            searchStart = now;
            return HeadTowardAltar(now, in self);
        }

        private CampaignPhaseProgress HeadTowardAltar(double now, in BossSelf self)
        {
            var gap = self.Point.DistanceTo(altarPoint);
            // On arrival the search runs in the same tick instead of waiting for the next one.
            if (gap <= policy.AltarWalkRadius)
            {
                stage = BossSummonStage.Search;
                searchStart = now;
                return SearchStep(now, in self);
            }
            var stalled = WalkStalled(now, gap, TravelStallSeconds, "the altar of " + bossId);
            if (stalled.HasValue) return Terminate(stalled.Value);
            // Stopping at half the walk radius puts the body well inside the radius that hands
            // over to Search. Running is allowed only when more than 45 m remain, stamina is at
            // least 60% and the body is not encumbered.
            Walk(altarPoint, policy.AltarWalkRadius * 0.5f,
                gap > 45f && self.StaminaRatio >= 0.6f && !self.Encumbered);
            return Running("walking to the altar of " + bossId + " (" + HuntText.F0(gap) + " m)" + HeldNote());
        }

        /// <summary>
        /// Walk order toward any goal: the place order when the adapter can take one (C27b — one call covers the far
        /// walk), otherwise the old stepwise order.
        /// </summary>
        private void Walk(CampaignPoint place, float stopDistance, bool run)
        {
            if (placeWorld != null) placeWorld.MoveToPlace(place, stopDistance, run);
            else world.MoveTo(place, stopDistance, run);
        }

        private void WatchStage(double now)
        {
            // The watchdog restarts on every stage change. Travel measures the gap to the
            // remembered point, Approach the distance to the bowl, and a best from one must not
            // judge the other.
            if (walkStage == stage) return;
            walkStage = stage;
            walkBest = float.MaxValue;
            walkBestAt = now;
        }

        /// <summary>Obstacle reason the pilot reads while the way around a house henge, named ("around a house, at the bowl") — empty while walking straight.</summary>
        private string HeldNote()
        {
            var note = "";
            try { note = placeWorld?.WalkNote() ?? ""; }
            catch (Exception) { /* an adapter's scene read failing must not cost a tick's order */ }
            return string.IsNullOrEmpty(note) ? "" : "; " + note;
        }

        /// <summary>
        /// Watchdog of a walk over tiers: NoProgress when the distance has not come down by
        /// StallProgressMeters for a whole window, naming what the body was doing — a hole with what can be said of it
        /// (intermittent path debris, lessons 20.07.2026 run 2 and HANDOVER C22, remembered here so no cycle repeats
        /// it: eleven stalls, "walking toward 235 m", which is not a thing a reader can do anything with).
        /// </summary>
        private CampaignPhaseProgress? WalkStalled(double now, float distance, double seconds, string place)
        {
            WatchStage(now);
            // A NaN distance counts as progress and leaves the best untouched, so an unreadable
            // distance never trips the stall. Only a drop of more than StallProgressMeters below
            // the best restarts the window. With a best of 100 m, a reading of 98 m keeps the old
            // window and 96.9 m starts a new one.
            if (float.IsNaN(distance) || distance < walkBest - StallProgressMeters)
            {
                if (!float.IsNaN(distance)) { walkBest = distance; walkBestAt = now; }
                return null;
            }
            if (now - walkBestAt < seconds) return null;
            return CampaignPhaseProgress.Blocked(CampaignBlock.NoProgress,
                // the held place named too: a walk whose note says it stood in a house henge is not a stall in open terrain (C27b)
                HuntText.Detail("no progress towards " + place + " in " + HuntText.F0((float)(now - walkBestAt)) + " s: best "
                                + HuntText.F0(walkBest) + " m, now " + HuntText.F0(distance) + " m" + HeldNote()),
                retryable: true);
        }

        private CampaignPhaseProgress SearchStep(double now, in BossSelf self)
        {
            if (world.TryFindAltar(altarPoint, policy.AltarSearchRadius, out var found) && found is { Valid: true })
            {
                altar = found;
                // Stands != null tells the verdict whether stand altars can be served here at all.
                var verdict = BossOffering.Check(found, bossId, expectedItem, expectedAmount, Stands != null);
                var block = OfferBlock(in verdict);
                if (block.HasValue) return Terminate(block.Value);
                stage = BossSummonStage.Approach;
                // Approach re-reads the altar at most every half second and uses the last read in
                // between.
                nextAltarRead = now + 0.5;
                return ApproachStep(now, in self);
            }
            if (now - searchStart >= policy.AltarSearchSeconds)
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation,
                    "no altar of " + bossId + " found within " + HuntText.F0(policy.AltarSearchRadius) + " m of the remembered place",
                    retryable: false));
            // Walking to 5 m but only starting beyond 6 m leaves a 1 m band, so the body does not
            // switch between walking and stopping at the edge.
            if (self.Point.DistanceTo(altarPoint) > 6f) Walk(altarPoint, 5f, false);
            else world.StopMoving();
            return Running("looking for the altar of " + bossId + " at the remembered place");
        }

        private CampaignPhaseProgress ApproachStep(double now, in BossSelf self)
        {
            if (now >= nextAltarRead)
            {
                nextAltarRead = now + 0.5;
                if (world.TryFindAltar(altarPoint, policy.AltarSearchRadius, out var found) && found is { Valid: true })
                    altar = found;
                else
                {
                    stage = BossSummonStage.Search;
                    searchStart = now;
                    return Running("the altar left the loaded area; looking for it again");
                }
            }

            var fact = altar;
            var verdict = BossOffering.Check(fact, bossId, expectedItem, expectedAmount, Stands != null);
            var block = OfferBlock(in verdict);
            if (block.HasValue) return Terminate(block.Value);

            if (!BossOffering.InReach(fact, policy))
            {
                var stalled = WalkStalled(now, fact.Distance, ApproachStallSeconds, "the bowl of " + bossId);
                if (stalled.HasValue) return Terminate(stalled.Value);
                Walk(fact.Point, policy.ApproachStop, false);
                return Running("approaching the altar (" + HuntText.F1(fact.Distance) + " m)" + HeldNote());
            }
            world.StopMoving();
            // self-control is checked again at the offering decision itself, not only at Begin
            var fit = FitToOffer(in self, fact);
            if (fit.HasValue) return Terminate(fit.Value);
            // Stand altars fill their stands first, and the bowl is used only in StandsFull. Other
            // altars go straight to the offering.
            if (fact.UsesItemStands)
            {
                stage = BossSummonStage.Stands;
                standTarget = int.MinValue;
                standSince = now;
                placeStarted = false;
                placedAt = 0;
                return StandStep(now, in self);
            }
            stage = BossSummonStage.Offering;
            return OfferStep(now, in self);
        }

        /// <summary>
        /// One guarded stand walk or place step (audit 15.02.2026): the altar is re-read before every action, the body
        /// is walked to the chosen stand and must be in use range before a place call, and only an actually shown
        /// facing item ends a stand. A pending place is waited for; a refusal ends the step with the stand's reason.
        /// </summary>
        private CampaignPhaseProgress StandStep(double now, in BossSelf self)
        {
            if (!world.TryFindAltar(altarPoint, policy.AltarSearchRadius, out var found) || found is not { Valid: true })
            {
                stage = BossSummonStage.Search;
                searchStart = now;
                return Running("the altar left the loaded area; looking for it again");
            }
            altar = found;
            var fact = found;
            var verdict = BossOffering.Check(fact, bossId, expectedItem, expectedAmount, Stands != null);
            var block = OfferBlock(in verdict);
            if (block.HasValue) return Terminate(block.Value);
            if (Stands == null)
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported, "this world cannot fill item stands"));

            standFacts.Clear();
            Stands.ReadStands(fact.Id, standFacts);
            // the weight of one item on a stand is read once per summon
            if (float.IsNaN(unitWeight)) unitWeight = Stands.UnitWeight(fact.ItemPrefab);
            var plan = BossStands.Plan(standFacts, fact.ItemPrefab, world.Count, self.X, self.Z, unitWeight);
            if (!plan.Ok)
            {
                // A shortfall the scheme spreads over several visits keeps what went down this
                // visit on the stands. keepPlaced stops Terminate and Cancel from taking it back,
                // and the result is not retryable.
                if (plan.Block == BossStandBlock.Missing && plan.MultiVisit)
                {
                    // what went down this visit stays on the item stands: the scheme reports that progress itself
                    keepPlaced = true;
                    return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NeedsMaterial,
                        HuntText.Detail((standsPlaced > 0 ? standsPlaced + " put down this visit; " : "")
                            + plan.Detail + " (one load carries " + plan.PerVisit + ")"),
                        retryable: false));
                }
                return Terminate(StandBlocked(plan));
            }
            // With every stand holding the item, the remaining work is the walk back and the bowl.
            if (plan.Placements.Count == 0) return StandsFull(now, in self, fact, plan);

            var next = plan.Placements[0];
            BossStandFacts target = null;
            foreach (var candidate in standFacts)
                if (candidate.Id == next.StandId) { target = candidate; break; }
            if (target == null)
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified, "the item stand left the loaded area", retryable: true));
            // A new target stand restarts the walk timer and the place state, so time spent on an
            // earlier stand never counts against this one.
            if (standTarget != next.StandId)
            {
                standTarget = next.StandId;
                standSince = now;
                placeStarted = false;
                placedAt = 0;
            }
            // Written as a negated <= so a NaN distance also counts as out of range.
            if (!target.Visible || !(target.Distance <= policy.InteractRange))
            {
                if (now - standSince > policy.StandWalkSeconds)
                    return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NoProgress,
                        "an item stand of the altar is not reachable (" + HuntText.F1(target.Distance) + " m after "
                        + HuntText.F0((float)(now - standSince)) + " s)", retryable: true));
                Walk(next.Point, policy.ApproachStop, false);
                return Running("walking to an item stand (" + HuntText.F1(target.Distance) + " m), "
                    + plan.Placements.Count + " of " + plan.Total + " still empty");
            }
            world.StopMoving();
            // After a Done place call, placedAt stays set until the plan stops naming this stand.
            // Once the stand shows the item, Placements[0] moves to another stand and the target
            // switch above clears placedAt, or StandsFull clears it when nothing is left. If the
            // stand still shows nothing after 2 s, the step stops as unverified.
            if (placedAt > 0)
            {
                if (now - placedAt > 2)
                    return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified,
                        "the item left the inventory but the stand shows no " + next.Item));
                return Running("waiting for the item stand to show " + next.Item);
            }
            if (!placeStarted)
            {
                var stillFit = FitToOffer(in self, fact);
                if (stillFit.HasValue) return Terminate(stillFit.Value);
                placeStarted = true;
                placeSince = now;
            }
            // placeSince is set once per stand, so a Pending place is called again each tick until
            // StandPlaceSeconds runs out.
            if (now - placeSince > policy.StandPlaceSeconds)
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified,
                    "the item stand did not take " + next.Item + " within " + HuntText.F0((float)policy.StandPlaceSeconds) + " s", retryable: true));

            var placed = Stands.Place(next.StandId, next.Item);
            if (placed.Done)
            {
                placedAt = now;
                standsPlaced++;
                placedItem = next.Item;
                // Contains keeps each stand once, so a stand is never taken back twice.
                if (!placedStands.Contains(next.StandId)) placedStands.Add(next.StandId);
                // Filled count example: Total 5 with 3 still empty reports 3 of 5 for this
                // placement.
                return Running("put " + next.Item + " on an item stand (" + (plan.Total - plan.Placements.Count + 1) + " of " + plan.Total + ")");
            }
            if (placed.Pending) return Running("waiting for the item stand (ownership)");
            return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorRefused, "the item stand refused " + next.Item + ": " + placed.Reason));
        }

        /// <summary>
        /// All stands hold the phase's item: the step back to the bowl is guarded like any walk, and only then the bowl
        /// is offered — one use draws on the whole stock (10 of 10 stones, code review 15.02.2026). After the use the
        /// scheme may move or unfill the stands, so the stand indices stay cleared and Consuming waits for the spawn or
        /// the emptying, exactly as in the single-offering case.
        /// </summary>
        private CampaignPhaseProgress StandsFull(double now, in BossSelf self, BossAltarFacts current, BossStandPlan plan)
        {
            // The reset happens only on the first entry after the last placement, so
            // StandWalkSeconds counts the walk back to the bowl from that point.
            if (standTarget != int.MinValue)
            {
                standTarget = int.MinValue;
                standSince = now;
                placeStarted = false;
                placedAt = 0;
            }
            if (!BossOffering.InReach(current, policy))
            {
                if (now - standSince > policy.StandWalkSeconds)
                    return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NoProgress,
                        "could not get back to the bowl (" + HuntText.F1(current.Distance) + " m)", retryable: true));
                Walk(current.Point, policy.ApproachStop, false);
                return Running("all " + plan.Total + " item stands are filled; back to the bowl (" + HuntText.F1(current.Distance) + " m)");
            }
            world.StopMoving();
            // readiness is re-read right before the bowl is used: any read that leads to an action is re-read first
            var stillFit = FitToOffer(in self, current);
            if (stillFit.HasValue) return Terminate(stillFit.Value);
            // offered is raised before the bowl call. From then on Gate no longer stops for night,
            // weather or danger, and ReturnPlaced leaves the stands alone, because a used bowl may
            // already have drawn on them. On a refused call it is lowered again, so the placed
            // items can still be taken back.
            offered = true;
            offeredAt = now;
            // In the stand path, consumption is judged by the stands emptying, not by inventory,
            // so the count before is left at zero.
            holdBefore = 0;
            var call = Stands.OfferOnStands(current.Id);
            stage = BossSummonStage.Consuming;
            if (!call.Called)
            {
                offered = false;
                return Terminate(CampaignPhaseProgress.Failed(CampaignBlock.ExecutorRefused, "the bowl was not used: " + call.Reason));
            }
            if (!call.StockReturned)
            {
                offered = false;
                return Terminate(CampaignPhaseProgress.Failed(CampaignBlock.ExecutorRefused, "the stock bowl refused the item stands: " + call.Reason));
            }
            return Running("bowl used with " + plan.Total + " item stands filled with " + current.ItemPrefab + " for " + current.BossPrefab);
        }

        /// <summary>The plan outcome as the single-offering classes, with the stand reason kept verbatim.</summary>
        private static CampaignPhaseProgress StandBlocked(BossStandPlan plan) => plan.Block switch
        {
            BossStandBlock.NoStands => CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation, plan.Detail),
            BossStandBlock.Unreadable => CampaignPhaseProgress.Blocked(CampaignBlock.Unverified, plan.Detail, retryable: true),
            BossStandBlock.NoItem => CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge, plan.Detail),
            BossStandBlock.Foreign or BossStandBlock.WrongItem => CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, plan.Detail),
            BossStandBlock.Warded => CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorRefused, plan.Detail),
            BossStandBlock.Missing => CampaignPhaseProgress.Blocked(CampaignBlock.MissingMaterial, plan.Detail, retryable: true),
            _ => CampaignPhaseProgress.Blocked(CampaignBlock.Other, plan.Detail),
        };

        private CampaignPhaseProgress OfferStep(double now, in BossSelf self)
        {
            var current = altar;
            // The offering is called at most once per session; later ticks only report it.
            if (offered)
                return Running("offering already made");
            // re-read the altar right before the action; never act on the stale identity from the search tile
            if (!world.TryFindAltar(altarPoint, policy.AltarSearchRadius, out var found) || found is not { Valid: true })
            {
                stage = BossSummonStage.Search;
                searchStart = now;
                return Running("the altar left the loaded area; looking for it again");
            }
            altar = found;
            current = found;
            var verdict = BossOffering.Check(current, bossId, expectedItem, expectedAmount, Stands != null);
            var block = OfferBlock(in verdict);
            if (block.HasValue) return Terminate(block.Value);
            if (!BossOffering.InReach(current, policy))
            {
                stage = BossSummonStage.Approach;
                return ApproachStep(now, in self);
            }
            // The stock is counted just before the call, and ConsumeStep measures the drop against
            // it. Holding 12 with Needed 5, a count of 7 or less proves consumption.
            holdBefore = world.Count(current.ItemPrefab);
            // Marked before the call, so OfferStep never calls the offering a second time this
            // session, whatever the call reports.
            offered = true;
            offeredAt = now;
            var call = world.Offer(current.Id);
            stage = BossSummonStage.Consuming;
            if (!call.Called)
                return Terminate(CampaignPhaseProgress.Failed(CampaignBlock.ExecutorRefused, "the offering call was not made: " + call.Reason));
            if (!call.StockReturned)
                return Terminate(CampaignPhaseProgress.Failed(CampaignBlock.ExecutorRefused, "the stock offering call refused: " + call.Reason));
            return Running("offering made: " + current.Needed + " " + current.ItemPrefab + " on the altar of " + current.BossPrefab);
        }

        private CampaignPhaseProgress ConsumeStep(double now)
        {
            var current = altar;
            if (current.UsesItemStands)
            {
                standFacts.Clear();
                // Consumption is proven only when at least one stand was read and none is
                // occupied. A read of zero stands, including when Stands is null, never counts as
                // emptied and runs into the wait timeout.
                var read = Stands != null ? Stands.ReadStands(current.Id, standFacts) : 0;
                var occupied = false;
                foreach (var stand in standFacts)
                    if (stand.Occupied) { occupied = true; break; }
                if (read > 0 && !occupied)
                {
                    stage = BossSummonStage.AwaitBoss;
                    return AwaitStep(now);
                }
                if (now - offeredAt > policy.ConsumeWaitSeconds)
                    return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified,
                        "the bowl was used but the item stands kept their " + current.ItemPrefab, retryable: true));
                return Running("waiting for the altar to take the offering from the stands");
            }
            var held = world.Count(current.ItemPrefab);
            if (holdBefore - held >= current.Needed)
            {
                stage = BossSummonStage.AwaitBoss;
                return AwaitStep(now);
            }
            if (now - offeredAt > policy.ConsumeWaitSeconds)
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified,
                    "the offering call returned but " + current.ItemPrefab + " was not consumed (held " + holdBefore + " -> " + held + ")", retryable: true));
            return Running("waiting for the altar to take the offering");
        }

        private CampaignPhaseProgress AwaitStep(double now)
        {
            var current = altar;
            sightings.Clear();
            world.ObserveBosses(current.BossPrefab, sightings);
            // A sighting counts only within the altar's spawn radius plus 40 m. A radius of 10 m
            // accepts a boss up to 50 m from the altar.
            var near = current.SpawnRadius + 40f;
            foreach (var sighting in sightings)
            {
                if (!sighting.Valid || sighting.Dead) continue;
                if (!string.Equals(sighting.Prefab, current.BossPrefab, StringComparison.OrdinalIgnoreCase)) continue;
                if (current.Point.DistanceTo(sighting.Point) > near) continue;
                // On success the altar fact and the boss presence are both written, so a later
                // phase can find the altar by boss id.
                context.Board.Set(BossKeys.Altar(bossId), current.BossPrefab, current.Point);
                context.Board.Set(BossKeys.Present(bossId), "1", sighting.Point);
                world.Watch(sighting.Id);
                return Finish(CampaignPhaseProgress.Done(
                    "boss " + current.BossPrefab + " summoned (offering consumed, boss observed " + HuntText.F0(sighting.Distance) + " m away)", amountDone: 1));
            }
            // The deadline counts from the offering call, not from the proven consumption:
            // SpawnDelay plus the policy's extra seconds.
            if (now - offeredAt > current.SpawnDelay + policy.SpawnWaitExtraSeconds)
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified,
                    "the offering was consumed but no " + current.BossPrefab + " was observed within " + HuntText.F0((float)(now - offeredAt)) + " s"));
            return Running("waiting for " + current.BossPrefab + " to appear (" + HuntText.F0((float)(now - offeredAt)) + " s)");
        }

        /// <summary>Mapping of offering verdicts to blocked outcomes with honest retryability.</summary>
        private CampaignPhaseProgress? OfferBlock(in BossOfferVerdict verdict)
        {
            if (verdict.Ok) return null;
            return verdict.Block switch
            {
                BossOfferBlock.Missing => CampaignPhaseProgress.Blocked(CampaignBlock.MissingMaterial, verdict.Detail, retryable: true),
                BossOfferBlock.ItemStands => CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported, verdict.Detail),
                BossOfferBlock.WrongBoss or BossOfferBlock.WrongItem
                    => CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, verdict.Detail),
                _ => CampaignPhaseProgress.Blocked(CampaignBlock.Unverified, verdict.Detail, retryable: true),
            };
        }

        private CampaignPhaseProgress? Gate()
        {
            var current = context;
            // Order matters: death and loss of the body lease are reported before permissions and
            // budget, so the most basic reason wins.
            if (current.Dead) return CampaignPhaseProgress.Failed(CampaignBlock.Dead, "the companion is dead", retryable: true);
            if (!current.ExecutorLeaseHeld)
                return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy, "this instance does not own the companion body", retryable: true);
            if (!current.Has(CampaignRights.Autonomy) || !current.Has(CampaignRights.Boss))
                return CampaignPhaseProgress.Blocked(CampaignBlock.PermissionOff, "boss fights are not permitted");
            if (current.Budget.SecondsLeft <= 0)
                return CampaignPhaseProgress.Blocked(CampaignBlock.BudgetTime, "the time budget of the summon is used up");
            // These stops apply only before the offering. Once the bowl is spent, night, weather
            // or danger no longer end the phase while the boss is awaited.
            if (!offered)
            {
                if (policy.DaylightOnly && current.IsNight)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Night, "no boss summon at night", retryable: true);
                if (current.Freezing || current.Weather == CampaignWeather.Storm)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Weather, "weather is too harsh to summon", retryable: true);
                if (current.ThreatNear || current.Hazard)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Unsafe, "danger near the altar", retryable: true);
            }
            return null;
        }

        private CampaignPhaseProgress Running(string detail)
        {
            lastDetail = HuntText.Detail(detail);
            // Fixed progress per stage. Any other stage, in practice AwaitBoss, reports 0.85.
            var fraction = stage == BossSummonStage.StageCamp ? 0.05f
                : stage == BossSummonStage.RestBeforeSummon ? 0.08f
                : stage == BossSummonStage.Travel ? 0.1f
                : stage == BossSummonStage.Search ? 0.25f
                : stage == BossSummonStage.Approach ? 0.4f
                : stage == BossSummonStage.Stands ? 0.5f
                : stage == BossSummonStage.Offering ? 0.6f
                : stage == BossSummonStage.Consuming ? 0.7f
                : 0.85f;
            return CampaignPhaseProgress.Running(lastDetail, fraction);
        }

        private void Halt()
        {
            stager?.Cancel("the summon was stopped");
            // The body is told to stop only when a run had started.
            if (begun) world.StopMoving();
        }

        private CampaignPhaseProgress Terminate(CampaignPhaseProgress progress)
        {
            stager?.Cancel("the summon ended: " + progress.Detail);
            world.StopMoving();
            // taken back before the phase says failed for good, so the player's stock stays whole and the status says why
            if (!progress.Retryable && !keepPlaced) progress = ReturnPlaced(progress);
            return Finish(progress);
        }

        /// <summary>
        /// Self-control gate before the offering step: in combat or with a pending pickup result,
        /// walking to the altar is fine, but the offering waits until the body is calm and the backpack settled.
        /// Stamina needed for arriving at the altar does not block the job — only the Approach/Offering handoff does.
        /// </summary>
        private CampaignPhaseProgress? FitToOffer(in BossSelf self, BossAltarFacts current)
        {
            // The profile comes from the altar when it has one, otherwise from the world by boss
            // prefab.
            var profile = current.Profile ?? world.Profile(current.BossPrefab);
            var fit = BossReadiness.Check(in self, profile, context, policy, needCalm: true);
            if (!fit.Ready)
                return CampaignPhaseProgress.Blocked(fit.Block == CampaignBlock.None ? CampaignBlock.NotReady : fit.Block,
                    "not fit for " + bossId + ": " + fit.Summary,
                    retryable: fit.Block != CampaignBlock.PermissionOff && fit.Block != CampaignBlock.NoKnowledge);
            if (readiness != null)
            {
                var extra = readiness.Evaluate(CampaignPhaseKind.FightBoss, current.BossPrefab, context);
                if (extra != null && !extra.Ready)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, HuntText.Detail("readiness: " + extra.Summary), retryable: true);
            }
            return null;
        }

        /// <summary>
        /// Every stand already put down goes back before the status says "failed": the refusal and the trouble
        /// detectors kept the trophy, and a retry would spend the next one while the first still sat on the stand
        /// (audit 16.05.2026 out-of-tree review; C22 lesson). The take-back restocks the track, which is the point.
        /// </summary>
        private CampaignPhaseProgress ReturnPlaced(CampaignPhaseProgress progress)
        {
            // The raw standWorld is used, not Stands, so items can be taken back even while the
            // stand gate is off. After an offering, nothing is taken back.
            if (offered || placedStands.Count == 0 || placedItem.Length == 0 || standWorld == null) return progress;
            var back = 0;
            var left = 0;
            foreach (var stand in placedStands)
            {
                BossStandPlaceResult result;
                try { result = standWorld.TakeBack(stand, placedItem); }
                catch (Exception exception) { result = new BossStandPlaceResult { Reason = exception.GetType().Name }; }
                if (result.Done) back++;
                else left++;
            }
            // Cleared so a later Cancel or Terminate does not try the same stands again.
            placedStands.Clear();
            var note = (back > 0 ? "; " + back + " " + placedItem + " taken back from the item stands" : "")
                + (left > 0 ? "; " + left + " " + placedItem + " left on the item stands" : "");
            // The note is kept whole and the detail is clipped so the line stays within 160
            // characters. A 50-character note leaves 110 for the detail.
            var detail = HuntText.Clip(progress.Detail, Math.Max(0, 160 - note.Length));
            return new CampaignPhaseProgress(progress.State, detail + note, progress.Fraction, progress.Block, progress.Retryable,
                progress.Question, progress.AmountDone);
        }

        private CampaignPhaseProgress Finish(CampaignPhaseProgress progress)
        {
            terminal = progress;
            lastDetail = progress.Detail;
            // Done and Skipped read as Finished, and every other end reads as Halted.
            stage = progress.State == CampaignPhaseState.Done || progress.State == CampaignPhaseState.Skipped
                ? BossSummonStage.Finished
                : BossSummonStage.Halted;
            return progress;
        }

        private void ResetState()
        {
            begun = false;
            terminal = null;
            context = null;
            bossId = expectedItem = where = lastDetail = "";
            expectedAmount = 0;
            altarPoint = CampaignPoint.Unknown;
            altar = null;
            stage = BossSummonStage.Idle;
            searchStart = offeredAt = nextAltarRead = invalidSince = 0;
            holdBefore = 0;
            offered = false;
            sightings.Clear();
            standFacts.Clear();
            standTarget = int.MinValue;
            standsPlaced = 0;
            standSince = placeSince = placedAt = 0;
            placeStarted = false;
            placedStands.Clear();
            placedItem = "";
            keepPlaced = false;
            unitWeight = float.NaN;
            walkStage = BossSummonStage.Idle;
            walkBest = float.MaxValue;
            walkBestAt = 0;
        }
    }
}
