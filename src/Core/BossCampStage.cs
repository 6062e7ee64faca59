/*
 * Stages a camp by a boss's altar before the fight. BossCampStager.Begin either takes a fire
 * already standing near the altar or the first of several anchor sites, or it skips and returns
 * false. Tick then moves a step machine from Walk through Build, Eat and Rest until it reaches
 * Done or Skipped. The companion is driven through IBossWorld (moving, eating, counting items),
 * and the camp through IBossCampWorld, whose camp job and rest calls answer with BossCampJobPoll
 * and BossStepPoll. All staging state lives in the stager's fields and is cleared by Reset at each
 * Begin, so Tick only makes progress after a Begin that returned true. A camp's point is written
 * to the campaign board under BossCampKeys.Camp; a skip goes under BossCampKeys.Skip and, unless
 * the stage is switched off, is told to the player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Board keys for the camp that the companion stages at a boss's altar.
    /// </summary>
    public static class BossCampKeys
    {
        /// <summary>
        /// Both keys share the boss.&lt;id&gt;.camp prefix. The stager writes the camp's point
        /// under Camp and the skip reason's enum name under Skip.
        /// </summary>
        public static string Camp(string bossId) { return "boss." + BossKeys.Id(bossId) + ".camp"; }
        public static string Skip(string bossId) { return "boss." + BossKeys.Id(bossId) + ".camp.skip"; }
    }

    /// <summary>What one poll of the camp job said.</summary>
    public readonly struct BossCampJobPoll
    {
        public BossCampJobState State { get; }
        public BossCampRefusal Refusal { get; }
        public string Text { get; }

        private BossCampJobPoll(BossCampJobState state, BossCampRefusal refusal, string text)
        {
            State = state;
            Refusal = refusal;
            // Text is never null, so callers can test Text.Length and concatenate it without
            // checks.
            Text = text ?? "";
        }

        public static BossCampJobPoll Working(string text = "") =>
            new BossCampJobPoll(BossCampJobState.Working, BossCampRefusal.None, text);
        public static BossCampJobPoll Done(string text = "") =>
            new BossCampJobPoll(BossCampJobState.Done, BossCampRefusal.None, text);
        /// <summary>
        /// A refusal is never reported as None, because None becomes Other. The stager's Refused
        /// handler therefore always sees a specific reason, and Other falls into its
        /// try-the-next-anchor branch.
        /// </summary>
        public static BossCampJobPoll Refused(BossCampRefusal refusal, string text = "") =>
            new BossCampJobPoll(BossCampJobState.Refused,
                refusal == BossCampRefusal.None ? BossCampRefusal.Other : refusal, text);
    }

    /// <summary>A fire near the altar, for the stage to use instead of building one.</summary>
    public struct BossCampFireFacts
    {
        public bool Found;
        public bool Burning;
        public float X, Y, Z;
        /// <summary>
        /// When Found is false the coordinates are ignored and the point is Unknown, so callers can
        /// test Point.Known instead of Found.
        /// </summary>
        public CampaignPoint Point { get { return Found ? new CampaignPoint(X, Y, Z) : CampaignPoint.Unknown; } }
    }

    /// <summary>What one poll of a walk or a rest said.</summary>
    public readonly struct BossStepPoll
    {
        public BossStepState State { get; }
        public string Reason { get; }

        private BossStepPoll(BossStepState state, string reason)
        {
            State = state;
            Reason = reason ?? "";
        }

        public static BossStepPoll Running { get { return new BossStepPoll(BossStepState.Running, ""); } }
        public static BossStepPoll Done { get { return new BossStepPoll(BossStepState.Done, ""); } }
        /// <summary>
        /// Failed is the only state that carries a reason; a null reason becomes empty.
        /// </summary>
        public static BossStepPoll Failed(string reason) { return new BossStepPoll(BossStepState.Failed, reason); }
    }

    /// <summary>One tick of the staging.</summary>
    public readonly struct BossCampTick
    {
        /// <summary>True once the camp stage is over, with a camp standing or without one.</summary>
        public bool Finished { get; }
        /// <summary>What the companion is doing, for the task history.</summary>
        public string Detail { get; }

        public BossCampTick(bool finished, string detail)
        {
            Finished = finished;
            Detail = detail ?? "";
        }
    }

    /// <summary>What the camp stage says to the player, in Russian and English.</summary>
    public static class BossCampTexts
    {
        /// <summary>
        /// In the six texts from Walk to Skip, the stager passes the boss id as {0}; {1} and {2}
        /// are distances, counts, percentages or a reason.
        /// </summary>
        public static readonly HuntBossText Walk = new HuntBossText("campaign.boss.camp.walk",
            "Иду к месту лагеря у алтаря «{0}» ({1} м)",
            "Walking to the camp site by the altar of \"{0}\" ({1} m)");
        public static readonly HuntBossText Build = new HuntBossText("campaign.boss.camp.build",
            "Ставлю лагерь у алтаря «{0}»: {1}",
            "Making camp by the altar of \"{0}\": {1}");
        public static readonly HuntBossText Eat = new HuntBossText("campaign.boss.camp.eat",
            "Ем перед боссом «{0}»: бафов еды {1} из {2}",
            "Eating before boss \"{0}\": {1} of {2} food buffs");
        public static readonly HuntBossText Rest = new HuntBossText("campaign.boss.camp.rest",
            "Отдыхаю у костра перед призывом «{0}»: здоровье {1}%, выносливость {2}%",
            "Resting by the fire before summoning \"{0}\": health {1}%, stamina {2}%");
        public static readonly HuntBossText Start = new HuntBossText("campaign.boss.camp.start",
            "Ставлю лагерь в {1} м от алтаря «{0}»: поем и отдохну у костра перед призывом.",
            "Making camp {1} m from the altar of \"{0}\": I will eat and rest by the fire before the summon.");
        public static readonly HuntBossText Skip = new HuntBossText("campaign.boss.camp.skip",
            "Лагерь у алтаря «{0}» не ставлю: {1}. Иду к алтарю как есть.",
            "No camp by the altar of \"{0}\": {1}. Going to the altar as I am.");
        // --- the skip reasons ---
        public static readonly HuntBossText WhyDisabled = new HuntBossText("campaign.boss.camp.why.disabled",
            "лагеря у алтарей выключены", "camps by altars are switched off");
        public static readonly HuntBossText WhyNoWorld = new HuntBossText("campaign.boss.camp.why.noworld",
            "здесь нечем строить", "there is nothing to build with here");
        public static readonly HuntBossText WhyNoKit = new HuntBossText("campaign.boss.camp.why.nokit",
            "для лагеря не хватает: {0}", "the camp kit is short: {0}");
        public static readonly HuntBossText WhyNoRight = new HuntBossText("campaign.boss.camp.why.noright",
            "строить без твоего разрешения нельзя", "I may not build without your permission");
        public static readonly HuntBossText WhyNoSite = new HuntBossText("campaign.boss.camp.why.nosite",
            "не нашёл ровного безопасного места", "I found no flat, safe ground");
        public static readonly HuntBossText WhyRefused = new HuntBossText("campaign.boss.camp.why.refused",
            "стройка лагеря не вышла", "the camp could not be built");
        public static readonly HuntBossText WhyTimeout = new HuntBossText("campaign.boss.camp.why.timeout",
            "не уложился по времени", "it took too long");
        public static readonly HuntBossText WhyRestFailed = new HuntBossText("campaign.boss.camp.why.restfailed",
            "у костра не вышло отдохнуть", "I could not rest by the fire");

        /// <summary>
        /// Lists each of the fourteen texts above once, in declaration order.
        /// </summary>
        public static IEnumerable<HuntBossText> All()
        {
            yield return Walk;
            yield return Build;
            yield return Eat;
            yield return Rest;
            yield return Start;
            yield return Skip;
            yield return WhyDisabled;
            yield return WhyNoWorld;
            yield return WhyNoKit;
            yield return WhyNoRight;
            yield return WhyNoSite;
            yield return WhyRefused;
            yield return WhyTimeout;
            yield return WhyRestFailed;
        }

        /// <summary>The skip's reason for the player's chat.</summary>
        public static string Why(CampaignTextTranslate translate, BossCampSkip skip, string detail)
        {
            // Only NoKit fills the {0} of its text, using the detail from Begin (missing item and
            // count) or the refusal's text. Refused, Cancelled, None and any other value fall to
            // the default and read as a build that did not work out.
            switch (skip)
            {
                case BossCampSkip.Disabled: return HuntBossTexts.Format(translate, WhyDisabled);
                case BossCampSkip.NoWorld: return HuntBossTexts.Format(translate, WhyNoWorld);
                case BossCampSkip.NoKit: return HuntBossTexts.Format(translate, WhyNoKit, detail);
                case BossCampSkip.NoRight: return HuntBossTexts.Format(translate, WhyNoRight);
                case BossCampSkip.NoSite: return HuntBossTexts.Format(translate, WhyNoSite);
                case BossCampSkip.Timeout: return HuntBossTexts.Format(translate, WhyTimeout);
                case BossCampSkip.RestFailed: return HuntBossTexts.Format(translate, WhyRestFailed);
                default: return HuntBossTexts.Format(translate, WhyRefused);
            }
        }
    }

    /// <summary>
    /// What the companion does before a boss fight. He walks to a fire that already stands near
    /// the altar, or he builds a camp there. Then he eats and rests by the fire until his bars
    /// reach their floors, and he waits for the Rested buff.
    /// </summary>
    public sealed class BossCampStager
    {
        /// <summary>
        /// world moves the companion, eats and counts items. camp finds fires, runs the camp job
        /// and the rest, reads vitals and talks to the player.
        /// </summary>
        readonly IBossWorld world;
        readonly IBossCampWorld camp;
        readonly BossCampPolicy policy;
        readonly BossPolicy boss;
        readonly CampaignTextTranslate text;

        // --- the live staging ---
        CampaignContext context;
        /// <summary>
        /// Idle before any Begin. Walk, Build, Eat and Rest are the active steps; Done and Skipped
        /// end the staging.
        /// </summary>
        BossCampStep step = BossCampStep.Idle;
        BossCampSkip skip = BossCampSkip.None;
        string bossId = "";
        CampaignPoint altar;
        CampaignPoint site;                 // where the camp goes
        CampaignPoint fire;                 // its fire, once built (or the reused one)
        float spawnRadius;
        float healthFloor;
        float staminaFloor;
        bool floorsRead;
        bool reuse;
        bool barsReached;                   // the bars are at the floors (once true, never waited on again)
        bool restedPhase;                   // the floors are reached; what is being waited on is the buff
        int siteIndex;                      // the anchor currently being built at
        string detail = "";
        string skipDetail = "";
        // --- the heal ---
        int eatTries;
        int eats;
        /// <summary>
        /// Negative infinity makes the first eat tick pass the gap test at once.
        /// </summary>
        double lastEat = double.NegativeInfinity;
        /// <summary>
        /// -1 means no valid vitals reading yet; the status line shows it as 0.
        /// </summary>
        int activeFoods = -1;
        // --- timing ---
        double stepStart;
        /// <summary>
        /// Set when the bars reach their floors. The Rested wait is counted from here, not from the
        /// start of the Rest step.
        /// </summary>
        double restedSince;
        float lastDistance;
        float lastHealth;
        float lastStamina;
        /// <summary>
        /// Passed to RestFloors together with the context; Begin sets it for each staging.
        /// </summary>
        CampaignRisk risk = CampaignRisk.High;
        // --- the camp build spans many frames; the newest wording is the one the player hears.
        string buildLine = "";

        const float ArenaSlack = 4f;

        /// <summary>
        /// Candidate camp sites filled by BossCampSite.Anchors and tried in order. siteIndex points
        /// into this list, and Reset clears it.
        /// </summary>
        readonly List<CampaignPoint> anchors = new List<CampaignPoint>(8);

        public BossCampStager(IBossWorld world, IBossCampWorld camp,
            BossCampPolicy policy = null, BossPolicy bossPolicy = null,
            CampaignTextTranslate translate = null)
        {
            this.world = world ?? throw new ArgumentNullException("world");
            this.camp = camp ?? throw new ArgumentNullException("camp");
            this.policy = policy ?? new BossCampPolicy();
            if (!this.policy.Valid)
            {
                // An invalid policy is refused when the stager is built.
                throw new ArgumentException("Invalid boss camp policy.", "policy");
            }
            this.boss = bossPolicy ?? new BossPolicy();
            // Without a translator the player hears the English wording.
            this.text = translate ?? HuntBossTexts.English;
        }

        public BossCampStep Step { get { return step; } }
        public BossCampSkip Skip { get { return skip; } }
        public string SkipDetail { get { return skipDetail; } }
        public string Detail { get { return detail; } }
        /// <summary>The fire the task stands and eats at, once it is decided.</summary>
        public CampaignPoint Fire { get { return fire; } }
        /// <summary>Where the camp site is, once it is decided.</summary>
        public CampaignPoint Site { get { return site; } }
        public bool Active { get { return step != BossCampStep.Idle && step != BossCampStep.Done && step != BossCampStep.Skipped; } }
        /// <summary>True once the staging is over, one way or the other.</summary>
        public bool Finished { get { return step == BossCampStep.Done || step == BossCampStep.Skipped; } }
        /// <summary>True while the companion eats or rests at the fire.</summary>
        public bool Resting { get { return step == BossCampStep.Eat || step == BossCampStep.Rest; } }
        public int Eats { get { return eats; } }
        /// <summary>True once this staging ended with the Rested buff.</summary>
        public bool RestedReached { get; private set; }

        /// <summary>Starts staging at the boss's altar. Returns false when the stage is skipped.</summary>
        public bool Begin(string bossId, CampaignPoint altar, CampaignPoint from,
            CampaignPoint home, float spawnRadius, CampaignRisk risk,
            CampaignContext context, double now)
        {
            // Reset clears everything from a previous staging, including RestedReached and the
            // anchor list, so one stager can run one staging after another.
            Reset();
            this.bossId = bossId ?? "";
            this.altar = altar;
            this.spawnRadius = spawnRadius;
            this.risk = risk;
            // The context is required here; Tick only replaces it with a non-null one.
            this.context = context ?? throw new ArgumentNullException("context");

            // The order of these gates decides which skip is reported: disabled first, then an
            // unknown altar, then a fire to reuse, and only then kit, build right and site. A
            // standing fire is therefore used even without the kit or the right to build.
            if (!BossCampGate.Enabled)
            {
                return Skipped(BossCampSkip.Disabled, "");
            }
            if (!altar.Known)
            {
                return Skipped(BossCampSkip.NoSite, "the altar is not known");
            }

            // Is there already a fire near the altar? Then he goes to that fire instead of
            // building a second one.
            float lo, hi;
            // lo and hi bound the camp's distance from the altar for this spawn radius. The fire
            // search reaches out to hi plus ReuseSlack.
            BossCampSite.Window(policy, spawnRadius, out lo, out hi);
            BossCampFireFacts existing;
            if (camp.TryFindFire(altar, hi + policy.ReuseSlack, out existing) &&
                existing.Found)
            {
                // A fire is reused when its distance from the altar lies between lo minus 4 m and
                // hi plus ReuseSlack. With lo 20, hi 30 and a slack of 5, a fire at 17 m is taken.
                // A fire at 15 m or 36 m is not, and the stager goes on to build its own camp.
                if (existing.Point.DistanceTo(altar) >= lo - 4f &&
                    existing.Point.DistanceTo(altar) <= hi + policy.ReuseSlack)
                {
                    // Fire and site are the same point, so the walk ends at the fire, and reuse
                    // makes WalkStep go straight to eating instead of building.
                    fire = existing.Point;
                    site = existing.Point;
                    reuse = true;
                    Enter(BossCampStep.Walk, now);
                    detail = "a fire already stands " + F0(existing.Point.DistanceTo(altar)) + " m from the altar";
                    return Started(F0(existing.Point.DistanceTo(altar)));
                }
            }

            // An empty name means the kit is complete. Otherwise a count of 3 appends " x3" to the
            // skip detail, and a count of 1 adds nothing.
            string missing = BossCampKit.FirstMissing(world.Count, out int missingCount);
            if (missing.Length > 0)
            {
                return Skipped(BossCampSkip.NoKit, missing +
                    (missingCount > 1 ? " x" + missingCount.ToString(CultureInfo.InvariantCulture) : ""));
            }

            if (!context.Has(CampaignRights.Build))
            {
                return Skipped(BossCampSkip.NoRight, "");
            }

            // Only the first anchor is walked to now. Later anchors are tried by Refused when a
            // build at the current one is turned down.
            BossCampSite.Anchors(policy, altar, from, home, spawnRadius, anchors);
            if (anchors.Count == 0)
            {
                return Skipped(BossCampSkip.NoSite, "no anchor");
            }
            siteIndex = 0;
            site = anchors[0];
            Enter(BossCampStep.Walk, now);
            detail = "walking to the camp site";
            // Started announces the camp with the first anchor's distance from the altar, rounded
            // to whole metres.
            return Started(F0(site.DistanceTo(altar)));
        }

        /// <summary>Stops the staging; the camp job is ended on the object if it runs.</summary>
        public void Cancel(string reason)
        {
            // Cancelling an idle or finished stager changes nothing, so its skip reason and detail
            // stay as they were.
            if (!Active)
            {
                return;
            }
            // Release runs while step still holds the running step, because it decides from step
            // whether to cancel the camp job or the rest. Setting Skipped first would skip those
            // cancels.
            Release(reason ?? "cancelled");
            step = BossCampStep.Skipped;
            skip = BossCampSkip.Cancelled;
            // Unlike GiveUp, a cancel writes nothing to the board and tells the player nothing.
            detail = "staging stopped: " + reason;
        }

        public BossCampTick Tick(double now, float dt, in BossSelf self, CampaignContext context)
        {
            if (!Active)
            {
                return new BossCampTick(true, detail);
            }
            // A null context keeps the one from Begin, so board writes still have a target.
            this.context = context ?? this.context;

            switch (step)
            {
                case BossCampStep.Walk:
                    return WalkStep(now, self);
                case BossCampStep.Build:
                    return BuildStep(now, dt);
                case BossCampStep.Eat:
                    return EatStep(now, self);
                case BossCampStep.Rest:
                    return RestStep(now, self);
                default:
                    return new BossCampTick(true, detail);
            }
        }

        /// <summary>What the task's status line says while staging runs.</summary>
        public string StatusLine()
        {
            switch (step)
            {
                case BossCampStep.Walk:
                    return HuntBossTexts.Format(text, BossCampTexts.Walk, bossId, F0(lastDistance));
                case BossCampStep.Build:
                    return HuntBossTexts.Format(text, BossCampTexts.Build, bossId, buildLine);
                case BossCampStep.Eat:
                    return HuntBossTexts.Format(text, BossCampTexts.Eat, bossId,
                        activeFoods < 0 ? 0 : activeFoods, policy.ActiveFoods);
                case BossCampStep.Rest:
                    return HuntBossTexts.Format(text, BossCampTexts.Rest, bossId,
                        (int)Math.Round(lastHealth * 100f), (int)Math.Round(lastStamina * 100f));
                default:
                    return "";
            }
        }

        // ------------------------------------------------------------------
        // The steps.
        // ------------------------------------------------------------------

        BossCampTick WalkStep(double now, in BossSelf self)
        {
            // site is either the current anchor or the reused fire.
            float d = self.Point.DistanceTo(site);
            lastDistance = d;
            if (d <= policy.SiteReach)
            {
                if (!reuse)
                {
                    return StartBuild(now);
                }
                return FinishWalkToFire(now);
            }
            // The first anchor gets WalkSeconds and each later anchor gets RetryWalkSeconds.
            // Because Enter resets stepStart, each anchor's walk is timed on its own.
            double limit = siteIndex == 0 ? policy.WalkSeconds : policy.RetryWalkSeconds;
            if (now - stepStart > limit)
            {
                return GiveUp(BossCampSkip.Timeout,
                    "the walk to the camp site took longer than " + F0((float)limit) + " s");
            }
            // The target reach is half of SiteReach, but at least 1 m, so he heads well inside the
            // arrival distance. With a reach of 6 m he is sent to within 3 m and counts as arrived
            // at 6 m. The last argument is true only beyond 45 m, with at least 60% stamina and no
            // encumbrance.
            world.MoveTo(site, Math.Max(1f, policy.SiteReach * 0.5f),
                d > 45f && self.StaminaRatio >= 0.6f && !self.Encumbered);
            detail = "walking to the camp site (" + F0(d) + " m)";
            return Running();
        }

        BossCampTick FinishWalkToFire(double now)
        {
            world.StopMoving();
            Remember();
            Enter(BossCampStep.Eat, now);
            detail = "at the camp fire";
            return Running();
        }

        BossCampTick StartBuild(double now)
        {
            world.StopMoving();
            BossCampJobPoll begun = camp.BeginCamp(site);
            // On an immediate refusal step is still Walk, so Release cancels no camp job if the
            // refusal ends the stage.
            if (begun.State == BossCampJobState.Refused)
            {
                return Refused(begun, now);
            }
            // Enter runs before the Done check, so the build clock starts now. A job that finishes
            // at once goes on to AfterBuild in this same tick.
            Enter(BossCampStep.Build, now);
            buildLine = begun.Text;
            if (begun.State == BossCampJobState.Done)
            {
                return AfterBuild(now);
            }
            detail = "making the camp";
            return Running();
        }

        BossCampTick BuildStep(double now, float dt)
        {
            // DriveCamp advances the job by the frame's dt. Its text becomes the status line's
            // wording even on the tick the job fails.
            BossCampJobPoll poll = camp.DriveCamp(dt);
            buildLine = poll.Text;
            if (poll.State == BossCampJobState.Refused)
            {
                // The job is cancelled here rather than through Release, because when anchors
                // remain Refused switches to Walk without releasing anything.
                camp.CancelCamp("refused: " + poll.Text);
                return Refused(poll, now);
            }
            if (poll.State == BossCampJobState.Done)
            {
                return AfterBuild(now);
            }
            // The timeout is checked after Done and Refused, so a job that finishes on the
            // deadline tick still counts as built.
            if (now - stepStart > policy.BuildSeconds)
            {
                return GiveUp(BossCampSkip.Timeout,
                    "the camp took longer than " + F0((float)policy.BuildSeconds) + " s");
            }
            detail = "making the camp" + (poll.Text.Length > 0 ? ": " + poll.Text : "");
            return Running();
        }

        BossCampTick AfterBuild(double now)
        {
            BossCampFireFacts found;
            // The fire is looked up within 30 m of the built site. If none is found, fire stays
            // Unknown and Remember stores the site instead.
            fire = camp.TryFindFire(site, 30f, out found) && found.Found
                ? found.Point
                : CampaignPoint.Unknown;
            Remember();
            Enter(BossCampStep.Eat, now);
            detail = fire.Known ? "camp stands, fire at " + fire.ToString() : "camp stands";
            return Running();
        }

        BossCampTick Refused(in BossCampJobPoll poll, double now)
        {
            // NoRight, NoKit and Busy end the stage at once, whatever anchors remain, and any
            // other refusal moves on to the next anchor. With three anchors, NoSite at anchors 0
            // and 1 leads to walks to anchors 1 and 2. A NoSite at anchor 2 then ends with the
            // NoSite skip, and any other last refusal ends as Refused.
            switch (poll.Refusal)
            {
                case BossCampRefusal.NoRight:
                    return GiveUp(BossCampSkip.NoRight, poll.Text);
                case BossCampRefusal.NoKit:
                    return GiveUp(BossCampSkip.NoKit, poll.Text);
                case BossCampRefusal.Busy:
                    return GiveUp(BossCampSkip.Refused, poll.Text);
                default:
                {
                    if (siteIndex + 1 < anchors.Count)
                    {
                        siteIndex++;
                        site = anchors[siteIndex];
                        Enter(BossCampStep.Walk, now);
                        detail = "no camp at the previous site (" + poll.Text + "); trying the next";
                        return Running();
                    }
                    return GiveUp(poll.Refusal == BossCampRefusal.NoSite
                        ? BossCampSkip.NoSite : BossCampSkip.Refused, poll.Text);
                }
            }
        }

        BossCampTick EatStep(double now, in BossSelf self)
        {
            // Without valid vitals there is nothing to eat towards; he goes on to rest.
            BossCampVitals vitals = camp.Vitals();
            // activeFoods stays -1 on invalid vitals, which StatusLine shows as 0.
            activeFoods = vitals.Valid ? vitals.ActiveFoods : -1;
            // Invalid vitals or a negative food count count as enough, so he goes on to rest
            // instead of eating without a reading.
            bool enough = !vitals.Valid || vitals.ActiveFoods < 0 ||
                vitals.ActiveFoods >= policy.ActiveFoods;
            bool cannotEat = !self.CanEat || self.FoodUnits <= 0;
            // He leaves for Rest when fed, unable to eat, out of tries or out of time. With
            // EatGapSeconds 2 and MaxEatTries 3, he tries at 0, 2 and 4 s and leaves on the first
            // tick after the third try.
            if (enough || cannotEat || eatTries >= policy.MaxEatTries ||
                now - stepStart > policy.EatSeconds)
            {
                Enter(BossCampStep.Rest, now);
                detail = "fed (" + eats.ToString() + " portions eaten here)";
                return Running();
            }
            // Eats are spaced by EatGapSeconds, and a tick inside the gap only refreshes detail. A
            // failed TryEat still uses up a try.
            if (now - lastEat >= policy.EatGapSeconds)
            {
                lastEat = now;
                eatTries++;
                if (world.TryEat())
                {
                    eats++;
                }
            }
            detail = "eating (" + vitals.ActiveFoods.ToString()
                + " of " + policy.ActiveFoods.ToString() + " food buffs)";
            return Running();
        }

        BossCampTick RestStep(double now, in BossSelf self)
        {
            // Floors are read once per staging, on the first Rest tick. RestFloors gives values
            // for this context and risk, and BossCampRest.Floors combines them with both policies.
            if (!floorsRead)
            {
                camp.RestFloors(context, risk, out float health, out float stamina);
                BossCampRest.Floors(policy, boss, health, stamina,
                    out healthFloor, out staminaFloor);
                floorsRead = true;
            }
            BossCampVitals vitals = camp.Vitals();
            // Health and stamina come from the camp's vitals when those are valid, otherwise from
            // the companion's own ratios. Both are multiplied by 100 to show as percent.
            float h = vitals.Valid ? vitals.Health : self.HealthRatio;
            float s = vitals.Valid ? vitals.Stamina : self.StaminaRatio;
            lastHealth = h;
            lastStamina = s;

            // The bars come first, then the buff. Once the bars have reached their floors,
            // a bar that drops again is not chased.
            if (!restedPhase)
            {
                // While the bars are below their floors, the camp's rest runs toward them. A Done
                // from Rest falls through as if the bars had been reached.
                if (!barsReached && !BossCampRest.BarsReached(h, s, healthFloor, staminaFloor))
                {
                    BossStepPoll r = camp.Rest(healthFloor, staminaFloor);
                    if (r.State == BossStepState.Failed)
                    {
                        return GiveUp(BossCampSkip.RestFailed, r.Reason);
                    }
                    if (r.State == BossStepState.Running)
                    {
                        // RestSeconds counts from entering Rest, so it covers the whole bar wait.
                        if (now - stepStart > policy.RestSeconds)
                        {
                            return GiveUp(BossCampSkip.Timeout,
                                "the rest took longer than " + F0((float)policy.RestSeconds) + " s");
                        }
                        detail = "resting by the fire: health " + F0(h * 100f)
                            + "%, stamina " + F0(s * 100f)
                            + "% (floors " + F0(healthFloor * 100f) + "% / " + F0(staminaFloor * 100f) + "%)";
                        return Running();
                    }
                }
                // Both flags are set together here, so later ticks skip the bar check and only
                // wait for the buff.
                barsReached = true;
                restedPhase = true;
                restedSince = now;
            }

            if (vitals.Valid && vitals.Rested)
            {
                RestedReached = true;
                return Finish(now, "rested: health " + F0(h * 100f) + "%, stamina " + F0(s * 100f) + "%");
            }
            // Invalid vitals can never show the buff, so the wait ends at once. Otherwise he waits
            // RestedWaitSeconds from the moment the bars were reached.
            if (now - restedSince >= policy.RestedWaitSeconds || !vitals.Valid)
            {
                return Finish(now, "bars at the floor (health " + F0(h * 100f) + "%, stamina "
                    + F0(s * 100f) + "%); no Rested buff after " + F0((float)policy.RestedWaitSeconds) + " s");
            }
            // Between checks he keeps resting toward full bars. Any state other than Running,
            // whether Done or Failed, ends the stage without the buff.
            BossStepPoll keep = camp.Rest(1f, 1f);
            if (keep.State != BossStepState.Running)
            {
                return Finish(now, "bars full");
            }
            detail = "waiting for the Rested buff by the fire";
            return Running();
        }

        // ------------------------------------------------------------------

        void Enter(BossCampStep next, double now)
        {
            step = next;
            stepStart = now;
        }

        BossCampTick Running() { return new BossCampTick(false, detail); }
        BossCampTick Finish(double now, string why)
        {
            // The rest is cancelled on every finish, whatever state it is in.
            camp.CancelRest("done");
            step = BossCampStep.Done;
            detail = "camp rest done: " + why;
            return new BossCampTick(true, detail);
        }

        BossCampTick GiveUp(BossCampSkip why, string more)
        {
            // Release must run before step becomes Skipped, since it picks what to cancel from the
            // current step.
            Release("staging skipped: " + why.ToString());
            step = BossCampStep.Skipped;
            skip = why;
            skipDetail = more ?? "";
            detail = "staging skipped (" + why.ToString() + (skipDetail.Length > 0 ? ": " + skipDetail : "") + ")";
            // Disclose reads skip and skipDetail, so both are set before it runs.
            Disclose();
            return new BossCampTick(true, detail);
        }

        bool Skipped(BossCampSkip why, string more)
        {
            // Called only from Begin, where no walk, job or rest has started, so no Release is
            // needed.
            step = BossCampStep.Skipped;
            skip = why;
            skipDetail = more ?? "";
            detail = "staging skipped (" + why.ToString() + (skipDetail.Length > 0 ? ": " + skipDetail : "") + ")";
            if (why != BossCampSkip.Disabled)
            {
                // The companion's setting is his choice, not a complaint. Every other reason
                // is said once.
                Disclose();
            }
            else
            {
                // A disabled stage is still marked under the skip key, only without telling the
                // player.
                context?.Board.Set(BossCampKeys.Skip(bossId), why.ToString(), default(CampaignPoint));
            }
            return false;
        }

        bool Started(string distance)
        {
            // The invitation is said only when he builds a camp, not when he goes to a fire that
            // already stands.
            if (!reuse)
            {
                // A failed Tell is swallowed, so the staging still starts.
                try
                {
                    camp.Tell(HuntBossTexts.Format(text, BossCampTexts.Start, bossId, distance));
                }
                catch (Exception)
                {
                }
            }
            return true;
        }

        /// <summary>Writes the skip to the board and tells the player once.</summary>
        void Disclose()
        {
            // The board gets the skip's enum name with no point attached; a null context skips the
            // write.
            context?.Board.Set(BossCampKeys.Skip(bossId), skip.ToString(), default(CampaignPoint));
            try
            {
                camp.Tell(HuntBossTexts.Format(text, BossCampTexts.Skip, bossId,
                    BossCampTexts.Why(text, skip, skipDetail)));
            }
            catch (Exception)
            {
            }
        }

        void Remember()
        {
            // The fire is preferred. For a built camp whose fire was not found, the site is stored
            // instead, and nothing is written when both are Unknown.
            CampaignPoint known = fire.Known ? fire : site;
            if (known.Known)
            {
                context?.Board.Set(BossCampKeys.Camp(bossId), "camp", known);
            }
        }

        void Release(string reason)
        {
            // Each call has its own try, so an exception from one does not stop the next call or
            // the final StopMoving.
            try
            {
                if (step == BossCampStep.Build) camp.CancelCamp(reason);
            }
            catch (Exception) { }
            try
            {
                if (step == BossCampStep.Rest) camp.CancelRest(reason);
            }
            catch (Exception) { }
            try
            {
                world.StopMoving();
            }
            catch (Exception) { }
        }

        void Reset()
        {
            context = null;
            step = BossCampStep.Idle;
            skip = BossCampSkip.None;
            bossId = detail = skipDetail = buildLine = "";
            altar = site = fire = CampaignPoint.Unknown;
            spawnRadius = healthFloor = staminaFloor = 0f;
            floorsRead = reuse = barsReached = restedPhase = false;
            RestedReached = false;
            siteIndex = eatTries = eats = 0;
            stepStart = 0.0;
            lastEat = double.NegativeInfinity;
            restedSince = 0.0;
            anchors.Clear();
            lastDistance = lastHealth = lastStamina = 0f;
            activeFoods = -1;
        }

        /// <summary>
        /// Whole numbers in invariant culture, so 12.6 becomes "13" and the texts read the same
        /// under any locale.
        /// </summary>
        static string F0(float value) { return value.ToString("0", CultureInfo.InvariantCulture); }
    }
}
