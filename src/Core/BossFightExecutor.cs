using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// "fight_boss": approach one known boss, fight it while keeping a safe
    /// distance, protect the commander, rest by a fire between windows, and when
    /// it dies confirm the death and collect the drop.
    /// </summary>
    public sealed class BossFightExecutor : ICampaignPhaseExecutor
    {
        /// <summary>
        /// World adapter for every reading and action. Optional abilities are found by casting it
        /// to further interfaces (camp, rest site, summons, meads, gear, air, walk check), and
        /// several of those calls sit in try/catch so that an exception reads as the ability being
        /// unavailable.
        /// </summary>
        private readonly IBossWorld world;
        private readonly BossPolicy policy;
        /// <summary>
        /// Tuning for the director and for this executor's own distances: safe distance, melee
        /// stop, rest-site bounds, cloud margin and summon reaches. The constructor hands the same
        /// instance to the director.
        /// </summary>
        private readonly BossFightPolicy fightPolicy;
        private readonly HuntPolicy lootPolicy;
        /// <summary>
        /// Optional. When null, the counted drop item has to come from the phase itself, or Begin
        /// blocks with NoKnowledge.
        /// </summary>
        private readonly IBossKnowledge knowledge;
        /// <summary>
        /// Optional extra readiness rules. When null, Begin relies only on BossReadiness.Check.
        /// </summary>
        private readonly ICampaignReadinessRules readiness;
        private readonly CampaignTextTranslate text;
        /// <summary>
        /// Optional time source. When null, Now reads the context's clock, or 0 before Begin has
        /// stored a context.
        /// </summary>
        private readonly Func<double> clock;
        /// <summary>
        /// Turns each tick's facts into an order. It also keeps the counters that Status reports
        /// (disengages, rests, bow windows, rest builds, engaged seconds), and Begin resets it.
        /// </summary>
        private readonly BossFightDirector director;
        /// <summary>
        /// Collects drops after the kill and writes what it picks up into the shared ledger.
        /// </summary>
        private readonly HuntLooter looter;

        /// <summary>
        /// Stored by Begin once the phase passes its first checks and nulled by ResetState. Tick
        /// refuses to run while it is null.
        /// </summary>
        private CampaignContext context;
        /// <summary>
        /// True only after Begin passes every gate. Cancel clears it, and Active also requires that
        /// no terminal result is latched.
        /// </summary>
        private bool begun;
        /// <summary>
        /// Mirrors whether an attack permit granted through this executor is held, on the boss, a
        /// summon or a harasser. RevokePermit calls the world only while this is true.
        /// </summary>
        private bool permitActive;
        private bool retreatActive;
        /// <summary>
        /// Decided once in Begin from the policy for this boss and the posture's melee-first flag.
        /// throughTick adds the check that the companion holds a melee weapon and is recomputed
        /// every tick. While throughTick is true, fire search, rest-site planning, camp break-off
        /// and rest at a fire are all skipped.
        /// </summary>
        private bool fightThrough;
        private bool throughTick;
        /// <summary>
        /// Latched result. Once set, Tick returns it unchanged, and Active and Named read false.
        /// </summary>
        private CampaignPhaseProgress? terminal;
        /// <summary>
        /// Result held back while the companion walks away from a close boss. WithdrawStep ends the
        /// phase with it.
        /// </summary>
        private CampaignPhaseProgress? pendingAbort;
        private double withdrawSince;
        /// <summary>
        /// NaN means the boss is not currently beyond the clear distance. WithdrawStep stamps the
        /// moment the distance is first reached and clears it again when the boss comes closer.
        /// </summary>
        private double clearSince = double.NaN;
        /// <summary>
        /// Stays negative infinity until the first tick with a finite clock reading.
        /// </summary>
        private double lastTickAt = double.NegativeInfinity;

        /// <summary>
        /// Boss prefab id and counted item for this attempt. Both are empty between fights, and
        /// Named tests the length of bossId.
        /// </summary>
        private string bossId = "";
        private string item = "";
        /// <summary>
        /// needed is the phase target clamped to 1..100000. baseDone is what was already counted
        /// before this attempt, so the ledger only has to supply needed - baseDone new units.
        /// </summary>
        private int needed;
        private int baseDone;
        private string lastDetail = "";
        private string lastWhy = "";
        /// <summary>
        /// Counters for Status: every meal that succeeded and every mead that was drunk.
        /// </summary>
        private int eats;
        private int meads;
        /// <summary>
        /// Time of the last eating attempt during a withdraw, successful or not, used for the
        /// EatCooldown spacing.
        /// </summary>
        private double lastWithdrawEat = double.NegativeInfinity;
        /// <summary>
        /// Set in Begin by BossMeadRules.ResistFor for this boss. MeadStep asks for resistance
        /// meads only when at least one flag is set.
        /// </summary>
        private bool wantsPoisonResist;
        private bool wantsFrostResist;
        private bool wantsFireResist;
        /// <summary>
        /// lastMeadAttempt feeds the mead rules' own spacing. nextMeadCheck throttles MeadStep to
        /// every 0.5 s, and nextMeadCount throttles the health-mead count to every 2 s.
        /// </summary>
        private double lastMeadAttempt = double.NegativeInfinity;
        private double nextMeadCheck;
        private double nextMeadCount;
        /// <summary>
        /// Last health-mead count read by HealMeadsReady, reused until nextMeadCount passes.
        /// </summary>
        private int healMeadsCached;
        /// <summary>
        /// Set to ten seconds after a health mead is drunk and passed to the mead rules on each
        /// check.
        /// </summary>
        private double healthHotUntil;
        private string lastMead = "";
        /// <summary>
        /// True while the world reports the rest step as Acting. StopRest calls CancelRest only
        /// while it is set.
        /// </summary>
        private bool restActive;
        /// <summary>
        /// Set once a real fire (not a planned site) served as the rest target. NeedsText asks for
        /// a camp when a break-off happened without one.
        /// </summary>
        private bool restFireSeen;
        /// <summary>
        /// True when the board named a camp for this boss. Fire search and rest-site planning are
        /// then skipped for the whole fight.
        /// </summary>
        private bool campFromBoard;
        /// <summary>
        /// While now is before this, the facts report rest as unavailable. RestTick sets it after a
        /// failed rest, or when the world cannot rest.
        /// </summary>
        private double restBlockedUntil;
        private string lastRest = "";
        /// <summary>
        /// Fire searches are spaced 15 s apart. FindRestFire sets the next time before any of its
        /// checks.
        /// </summary>
        private double nextFireSearch = 0d;
        private const double FireSearchGapSeconds = 15d;
        /// <summary>
        /// True when campPoint is a site chosen to build a campfire on, rather than an existing
        /// fire.
        /// </summary>
        private bool campIsSite;
        /// <summary>
        /// Set once the companion walks to or rests at the planned site. A used site that the
        /// director still blocks counts as a failure in PlanRestSite.
        /// </summary>
        private bool siteUsed;
        /// <summary>
        /// Last site that failed. Pickers get it so that they steer away from it.
        /// </summary>
        private CampaignPoint failedSite;
        /// <summary>
        /// True when the held site was found only by dropping the preference for lying beyond the
        /// boss's ranged reach. Such a site is not kept by the still-good shortcut.
        /// </summary>
        private bool siteInRangedReach;
        private const float RangedReachMargin = 5f;
        /// <summary>
        /// siteTry is passed to the site picker with every search. siteFails is compared to
        /// RestSiteTries, after which planning stops for this fight. FailSite raises both together.
        /// </summary>
        private int siteTry;
        private int siteFails;
        /// <summary>
        /// After a failure, no site is planned until RestBuildRetrySeconds have passed.
        /// </summary>
        private double siteBlockedUntil;
        /// <summary>
        /// Replanning a held site is spaced 2 s apart while the companion is away from it, and
        /// first-time planning 6 s apart.
        /// </summary>
        private double nextSiteReplan;
        private const double SiteReplanGapSeconds = 2d;
        private double nextSitePlan;
        private const double SitePlanGapSeconds = 6d;
        /// <summary>
        /// 0 for a normal search, 1 for the wider search with a relaxed minimum, 2 for the widest
        /// search. Tier 2 sites are treated differently by the camp break-off and the
        /// retreat-blocked fact.
        /// </summary>
        private int siteTier;
        /// <summary>
        /// Minimum boss distance the held site was found with, reused for the still-good check and
        /// the fire guard.
        /// </summary>
        private float siteMin;
        /// <summary>
        /// Spawn radius read from the altar at Begin, or 0. It feeds the site minimum and the
        /// relaxed minimum.
        /// </summary>
        private float arenaRadius;
        private string lastSite = "";
        /// <summary>
        /// Whether a bow window lease is open in the world. BowLease with false calls the world
        /// only while it is open.
        /// </summary>
        private bool bowLeased;

        /// <summary>
        /// Current step of the phase. Finish leaves it at Finished or Halted, and Cancel at Idle
        /// unless the phase already finished.
        /// </summary>
        private BossFightStage stage;
        private BossProfile profile;
        /// <summary>
        /// Both are chosen at Begin from the boss id and profile. They are used for retreat
        /// distances, standoff and melee-first handling.
        /// </summary>
        private BossTactic tactic = BossTactics.Default;
        private BossPosture posture = BossPosture.Default;
        /// <summary>
        /// Recounted on every observation pass by ObserveSummons. Summons are the boss's living
        /// helpers; adds are those the late profile marks to be cleared first, counted separately
        /// and only within 30 m.
        /// </summary>
        private int summonCount;
        private int summonId;
        private int addCount;
        private int addId;
        private float addNearest = float.PositiveInfinity;
        /// <summary>
        /// Counts the ticks in which the adds-first rule took over the order, exposed as
        /// AddsFirstTicks.
        /// </summary>
        private int addsFirstTicks;
        private CampaignPoint addPoint;
        /// <summary>
        /// Set each fight tick from BossLateDirector.AddsFirst. While true, attacks are aimed at
        /// the nearest add and the boss permit is withheld.
        /// </summary>
        private bool clearingAdds;
        private int lastOtherEnemies;
        /// <summary>
        /// altarPoint and campPoint come from the board at Begin (campPoint may change later).
        /// lastBossPoint is refreshed from every sighting and stands in for the boss while it is
        /// out of view.
        /// </summary>
        private CampaignPoint altarPoint;
        private CampaignPoint lastBossPoint;
        private CampaignPoint campPoint;
        /// <summary>
        /// True when a walk to the camp was held back because it would cross the boss's volley
        /// band.
        /// </summary>
        private bool campWalkHeld;
        /// <summary>
        /// Nearest living sighting from the last observation pass. haveBoss turns false when a
        /// later pass finds none, so boss keeps stale values that are only read behind haveBoss
        /// checks.
        /// </summary>
        private BossSighting boss;
        private bool haveBoss;
        /// <summary>
        /// Written while the facts are built. It is true when the boss targets the commander and
        /// the companion stands behind the boss, and PressIn then aims for the front point.
        /// </summary>
        private bool npcBehindBoss;
        /// <summary>
        /// startedAt bounds the whole fight by MaxFightSeconds, locateStart bounds Locate to 60 s,
        /// and confirmStart bounds Confirm by ConfirmGraceSeconds.
        /// </summary>
        private double startedAt;
        private double nextObserve;
        private double lastSeenAliveAt;
        /// <summary>
        /// 0 means the body state was readable on the last tick. Otherwise it holds the first
        /// unreadable moment.
        /// </summary>
        private double invalidSince;
        private double locateStart;
        private double confirmStart;
        /// <summary>
        /// 0 means the walk target lies inside the leash. Otherwise it is the moment it first fell
        /// outside, and FightStep gives up after 60 s.
        /// </summary>
        private double outsideSince;
        /// <summary>
        /// Side (+1 or -1) that EdgeKite tries first. It keeps the last side that worked and flips
        /// when neither side works.
        /// </summary>
        private float kiteSign = 1f;
        /// <summary>
        /// Last seen count of released attacks. A change moves lastSwingAt to now.
        /// </summary>
        private int releasedSeen;
        private int upkeepMeals;
        private double lastSwingAt;
        /// <summary>
        /// NaN while the boss is not within idle-swing reach with a permit. Otherwise it holds the
        /// moment it came into reach, so idle time counts from the later of that moment and the
        /// last swing.
        /// </summary>
        private double inReachSince = double.NaN;
        private float idleSeconds;
        /// <summary>
        /// True when the held permit is on the boss itself. permitSince and permitIdleSeconds then
        /// measure how long no attack was released under it.
        /// </summary>
        private bool permitOnBoss;
        private double permitSince = double.NaN;
        private float permitIdleSeconds;
        /// <summary>
        /// An idle-swing note is added to the status after 8 s without a swing while the boss is
        /// within 6 m. The stall note appears after 15 s of walking in without damage.
        /// </summary>
        private const double IdleSwingSeconds = 8d;
        private const float IdleSwingReach = 6f;
        private const double StallNoteSeconds = 15d;
        private string lastShotNote = "";
        /// <summary>
        /// -1 means no rescue has run yet. After a rescue, RescueFollow keeps following the
        /// commander for RescueSeconds when the boss goes out of range.
        /// </summary>
        private double lastRescueAt = -1d;
        /// <summary>
        /// Retreat plan rebuilt every fight tick from the companion, boss and commander positions.
        /// The AwayFromBoss move and the retreat-blocked facts read it.
        /// </summary>
        private BossRetreatPlan retreatPlan;
        /// <summary>
        /// Way out from the summons, planned only when a summon stands within SummonLeaveReach;
        /// otherwise default.
        /// </summary>
        private BossRetreatPlan summonWay;

        // What the boss does about heat and cold, and the clouds it leaves.
        private BossHazardProfile hazards;
        private readonly BossCloudTracker clouds = new BossCloudTracker();
        /// <summary>
        /// Reference point and time for the boss speed estimate. bossPrevAt is NaN whenever no
        /// usable previous sample exists.
        /// </summary>
        private CampaignPoint bossPrevPoint;
        private double bossPrevAt = double.NaN;
        private float bossSpeed;
        private bool bossSpeedKnown;
        /// <summary>
        /// Samples closer together than 0.35 s are skipped, so the speed is never computed over a
        /// tiny time step.
        /// </summary>
        private const double BossSpeedSampleSeconds = 0.35d;
        /// <summary>
        /// Nearest tracked cloud for this tick: its centre, radius and distance. lastDryPoint
        /// remembers the last known place where the companion was neither swimming nor in water.
        /// </summary>
        private CampaignPoint cloudCentre;
        private CampaignPoint lastDryPoint;
        private float cloudRadiusNow;
        private float cloudDistanceNow;
        private bool cloudNow;
        /// <summary>
        /// CloudExit walks 3 m beyond the cloud radius and policy margin. DryGroundReach (40 m)
        /// bounds how far back the remembered dry point may lie and is also the distance beyond
        /// which the Locate walk may run.
        /// </summary>
        private const float CloudExitMargin = 3f;
        private const float DryGroundReach = 40f;
        /// <summary>
        /// Walk leg for which slantSide was chosen. long.MinValue forces a fresh side check on the
        /// first call.
        /// </summary>
        private long slantLeg = long.MinValue;
        private float slantSide;

        // The flying boss: its shaper runs next to the fight and only ever
        // holds off the attack, changes the walk or gives up.
        private ModerFight moder;
        /// <summary>
        /// Last order from the flying-boss fight, read by ModerApply, ModerStatus and ModerNote.
        /// </summary>
        private ModerOrder moderOrder;
        private BossAirFacts moderAir;
        private readonly ModerPolicy moderPolicy = new ModerPolicy();
        /// <summary>
        /// Reused buffer for harasser sightings, refilled by ReadHarassers.
        /// </summary>
        private readonly List<BossHarasserSighting> moderHarassers = new List<BossHarasserSighting>(8);
        /// <summary>
        /// Companion state read from the air world (ammo, refill, frost). moderSelfKnown tells
        /// whether the last read came from the world or from the fallback.
        /// </summary>
        private ModerSelf moderSelf;
        private bool moderSelfKnown;
        private bool moderLeased;
        private bool moderWalking;
        private double moderSelfNext;
        private double moderHarasserNext;
        /// <summary>
        /// The air self state is reread every 0.5 s and harassers every 0.4 s. The air lease is
        /// renewed for 1.5 s on each tick.
        /// </summary>
        private const double ModerSelfGapSeconds = 0.5d;
        private const double ModerHarasserGapSeconds = 0.4d;
        private const double ModerLeaseSeconds = 1.5d;
        private int moderHarasserCount;
        private int moderHarasserId;
        private float moderHarasserDistance = float.PositiveInfinity;
        /// <summary>
        /// High-ground stand point for the airborne phase. It is replanned every 3 s and dropped
        /// once the companion stands within 1.5 m of it.
        /// </summary>
        private CampaignPoint moderStand;
        private double moderStandNext;
        private const double ModerStandGapSeconds = 3d;
        /// <summary>
        /// Reused buffers for stand candidates and their walk-checked results.
        /// </summary>
        private readonly List<CampaignPoint> moderCandidates = new List<CampaignPoint>(32);
        private readonly List<ModerStandSpot> moderSpots = new List<ModerStandSpot>(32);

        /// <summary>
        /// Late-game director: it gates the fight at Begin, may overlay steps on the order and
        /// supplies the late profile that marks adds.
        /// </summary>
        private readonly BossLateDirector late = new BossLateDirector();
        /// <summary>
        /// Summons seen on the last pass, with adds already removed. The summon retreat, the
        /// cornered-target choice and the volley-path check read it.
        /// </summary>
        private readonly List<BossSummonSighting> summonSightings
            = new List<BossSummonSighting>(8);
        private float summonNearest = float.PositiveInfinity;

        /// <summary>
        /// Collects evidence of the boss's death from sightings, death reports, drops and the
        /// defeat key, and gives the verdict each tick.
        /// </summary>
        private readonly BossKillJudge judge = new BossKillJudge();
        /// <summary>
        /// Per-item pickup counts. It is shared with the looter, so Status and DoneNow read what
        /// the looter picked up.
        /// </summary>
        private readonly HuntDropLedger ledger = new HuntDropLedger();
        /// <summary>
        /// Reused buffer for boss sightings on each observation pass.
        /// </summary>
        private readonly List<BossSighting> sightings = new List<BossSighting>(4);
        private readonly List<HuntDropRow> rows = new List<HuntDropRow>(8);
        /// <summary>
        /// Items that count as this boss's drops: every named item in the drop table plus the
        /// counted item. Drop evidence and loot use it.
        /// </summary>
        private readonly HashSet<string> tableItems
            = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Instance ids already handed to world.Watch, so each one is watched once per fight.
        /// </summary>
        private readonly HashSet<int> watched = new HashSet<int>();
        /// <summary>
        /// Reused buffer for drops seen near the death point during Confirm.
        /// </summary>
        private readonly List<HuntDropSighting> dropProbe = new List<HuntDropSighting>(16);

        /// <summary>
        /// Camp break-off choice for this tick. When Use is true, AwayFromBoss and ToCamp walk to
        /// its target instead of the plain retreat.
        /// </summary>
        private BossCampRetreatPick campPick = BossCampRetreatPick.No("no_camp");
        /// <summary>
        /// Health ratios from the last readings. Status lines, the progress fraction and abort
        /// texts use them.
        /// </summary>
        private float lastBossHp = 1f;
        private float lastSelfHp = 1f;
        /// <summary>
        /// Commander distance and health from the last fight tick, used in the rescue and
        /// commander-abort texts.
        /// </summary>
        private float lastCommanderDistance;
        private float lastCommanderHp;

        /// <summary>
        /// Only world is required. Null policies are replaced by defaults, a policy that reports
        /// itself invalid is rejected, and null translation falls back to the English texts.
        /// </summary>
        public BossFightExecutor(IBossWorld world,
                                 BossPolicy policy = null,
                                 BossFightPolicy fight = null,
                                 IBossKnowledge knowledge = null,
                                 ICampaignReadinessRules readiness = null,
                                 CampaignTextTranslate translate = null,
                                 Func<double> clock = null)
        {
            this.world = world ?? throw new ArgumentNullException(nameof(world));
            this.policy = policy ?? new BossPolicy();
            if (!this.policy.Valid)
            {
                throw new ArgumentException("Invalid boss policy.", nameof(policy));
            }
            fightPolicy = fight ?? new BossFightPolicy();
            director = new BossFightDirector(fightPolicy);
            // Loot radius is the smaller of 30 m and the boss policy's drop search radius, so a
            // drop search radius of 45 gives 30 and one of 20 gives 20.
            lootPolicy = new HuntPolicy
            {
                LootRadius = Math.Min(30f, this.policy.DropSearchRadius),
                LootWindowSeconds = (float)this.policy.LootWindowSeconds
            };
            // The looter and the executor share the ledger, so units the looter confirms show up
            // in Status, DoneNow and LootStep.
            looter = new HuntLooter(lootPolicy, ledger);
            this.knowledge = knowledge;
            this.readiness = readiness;
            text = translate ?? HuntBossTexts.English;
            this.clock = clock;
        }

        /// <summary>
        /// Reads the injected clock when one was given, otherwise the context's session time, and 0
        /// before any context is stored.
        /// </summary>
        private double Now => clock != null ? clock() : (context != null ? context.NowSeconds : 0d);

        /// <summary>
        /// Active means Begin succeeded and no terminal result is latched. Named additionally needs
        /// a boss id.
        /// </summary>
        public bool Active => begun && !terminal.HasValue;
        public bool Named => bossId.Length > 0 && !terminal.HasValue;
        public double LastTickAt => lastTickAt;
        public CampaignPhaseKind Kind => CampaignPhaseKind.FightBoss;
        public BossFightStage Stage => stage;

        /// <summary>
        /// True while fighting or withdrawing without resting, so callers can treat stamina as
        /// combat stamina in those stretches.
        /// </summary>
        public bool StaminaCombat
        {
            get
            {
                return Active &&
                       (stage == BossFightStage.Fight ||
                        stage == BossFightStage.Withdraw) &&
                       !restActive;
            }
        }

        public BossFightDirector Director => director;
        public BossKillJudge Judge => judge;
        public HuntDropLedger Ledger => ledger;
        public bool PermitActive => permitActive;
        public bool RetreatActive => retreatActive;
        public string LastDetail => lastDetail;
        public int MeadsDrunk => meads;
        public string LastMead => lastMead;
        public bool RestActive => restActive;
        public string LastRest => lastRest;
        public bool BowLeased => bowLeased;
        public CampaignPoint CampPoint => campPoint;
        public bool CampIsSite => campIsSite;
        public int SiteTier => siteTier;
        public float SiteMinimum => siteMin;
        public int SiteFailures => siteFails;
        public string LastSite => lastSite;
        public BossProfile Profile => profile;
        public BossPosture Posture => posture;
        public BossLateDirector Late => late;
        public int SummonsSeen => summonCount;
        public float SummonNearest => summonNearest;
        public int AddsSeen => addCount;
        public bool ClearingAdds => clearingAdds;
        public int AddsFirstTicks => addsFirstTicks;
        public string BossId => bossId;

        // --- player-facing lines from the shared catalogue ------------------
        public static IEnumerable<HuntBossText> GiveUpTexts()
        {
            // Yields all sixteen texts declared at the end of the class, so a caller can check or
            // export every line this executor may say.
            yield return GiveUpSurvival; yield return GiveUpOutmatched;
            yield return GiveUpWithdraw; yield return GiveUpCommander;
            yield return RescueRun; yield return NeedWeapon;
            yield return NeedArrows; yield return NeedArrowsBetter;
            yield return NeedArmor; yield return NeedMeads; yield return NeedFood;
            yield return RestWalk; yield return RestSit; yield return NeedCamp;
            yield return RestBuildWalk; yield return RestBuildWork;
        }

        /// <summary>
        /// Confirmed counts only units picked up in this attempt. Needed is what this attempt still
        /// owes: phase amount 3 with 1 already done gives 2.
        /// </summary>
        public BossFightStatus Status => new BossFightStatus
        {
            Stage = stage,
            Mode = director.Mode,
            BossId = bossId,
            Why = lastWhy,
            Evidence = judge.Evidence,
            NpcHealth = lastSelfHp,
            BossHealth = lastBossHp,
            Confirmed = ledger.Units(item),
            Needed = Math.Max(0, needed - baseDone),
            Disengages = director.Disengages,
            Eats = eats,
            Meads = meads,
            Rests = director.Rests,
            BowWindows = director.BowWindows,
            MaintenanceMeals = upkeepMeals,
            RestBuilds = director.RestBuilds,
            FightSeconds = director.EngagedSeconds
        };

        public BossRetreatPlan RetreatPlan => retreatPlan;
        public BossHazardProfile Hazards => hazards;
        public int CloudsSeen => clouds.Registered;

        /// <summary>
        /// Picks a player-facing line from the stage and the director's mode; health ratios are
        /// shown as rounded percentages.
        /// </summary>
        public string StatusLine()
        {
            // Rounded to whole percent: a ratio of 0.456 shows as 46.
            int rh = (int)Math.Round(lastSelfHp * 100f);
            int bh = (int)Math.Round(lastBossHp * 100f);
            switch (stage)
            {
                case BossFightStage.Locate:
                    return HuntBossTexts.Format(text, HuntBossTexts.FightLocate, bossId);
                case BossFightStage.Fight:
                    // A hazard step is only the line while the companion is
                    // moving for the kill, not while he waits.
                    bool hazardLine = HuntBossTexts.IsHazardStep(lastWhy) &&
                        (director.Mode == BossMode.Engage ||
                         director.Mode == BossMode.Approach ||
                         director.Mode == BossMode.Heal) &&
                        !director.RescueActive;
                    if (hazardLine)
                    {
                        return HuntBossTexts.Format(text, HuntBossTexts.FightHazard,
                            bossId, rh, bh, HuntBossTexts.Reason(text, lastWhy));
                    }
                    // When no hazard line applies, the mode picks the text. A rescue overrides the
                    // engage line, and so does an active flying-boss line.
                    switch (director.Mode)
                    {
                        case BossMode.Engage:
                            if (director.RescueActive)
                            {
                                int dist = (int)Math.Round(lastCommanderDistance);
                                return HuntBossTexts.Format(text, RescueRun, bossId, dist);
                            }
                            string moderFight;
                            if (ModerStatus(rh, bh, out moderFight))
                            {
                                return moderFight;
                            }
                            return HuntBossTexts.Format(
                                text, HuntBossTexts.FightEngage, bossId, rh, bh);
                        case BossMode.Disengage:
                            return HuntBossTexts.Format(text, HuntBossTexts.FightDisengage,
                                bossId, rh, bh, HuntBossTexts.Reason(text, lastWhy));
                        case BossMode.Heal:
                            // Building a campfire needs both the altar and the site known to give
                            // the distance in the text. Otherwise the text falls back to sitting,
                            // walking to a planned rest or plain healing.
                            if (director.RestBuilding && campIsSite && altarPoint.Known && campPoint.Known)
                            {
                                int fromAltar = (int)Math.Round(altarPoint.DistanceTo(campPoint));
                                return HuntBossTexts.Format(text,
                                    director.RestSitting ? RestBuildWork : RestBuildWalk,
                                    bossId, rh, fromAltar);
                            }
                            else if (director.RestSitting)
                            {
                                return HuntBossTexts.Format(text, RestSit, bossId, rh);
                            }
                            else if (director.RestPlanned)
                            {
                                return HuntBossTexts.Format(text, RestWalk, bossId, rh);
                            }
                            return HuntBossTexts.Format(
                                text, HuntBossTexts.FightHeal, bossId, rh);
                        default:
                            return HuntBossTexts.Format(
                                text, HuntBossTexts.FightApproach, bossId, rh);
                    }
                case BossFightStage.Withdraw:
                    return HuntBossTexts.Format(text, GiveUpWithdraw, bossId, rh);
                case BossFightStage.Confirm:
                    return HuntBossTexts.Format(text, HuntBossTexts.FightConfirm, bossId);
                // Loot and Finished lines show the total including units counted before this
                // attempt.
                case BossFightStage.Loot:
                    return HuntBossTexts.Format(text, HuntBossTexts.FightLoot,
                        bossId, ledger.Units(item) + baseDone);
                case BossFightStage.Finished:
                    return HuntBossTexts.Format(text, HuntBossTexts.FightDone,
                        bossId, ledger.Units(item) + baseDone);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Clears everything, then checks the phase in a fixed order: kind, boss id, drop item,
        /// already done, clock, late gate, readiness, extra rules and flying-boss gear. Only a
        /// phase that passes all of them begins Locate. Every refusal is latched through Finish, so
        /// a later Tick returns it.
        /// </summary>
        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            // Halt runs before ResetState because it reads the permit, retreat, lease and begun
            // flags left by a previous fight to release them in the world. After ResetState those
            // flags read false and nothing would be released.
            Halt();
            ResetState();
            ModerReset();
            // These two refusals are returned without Finish, so nothing is latched and begun
            // stays false; Tick then reports that it was called before Begin.
            if (phase == null || context == null)
            {
                return CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent,
                    "fight begin without phase or context", false, 0f, 0);
            }
            if (phase.Kind != CampaignPhaseKind.FightBoss)
            {
                return CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent,
                    "fight executor got phase kind " + phase.Kind, false, 0f, 0);
            }
            this.context = context;
            bossId = phase.Primary;
            item = phase.Item ?? "";
            // Amount 0 becomes 1 and 250000 becomes 100000. A negative AmountDone becomes 0.
            needed = Math.Max(1, Math.Min(100000, phase.Amount));
            baseDone = Math.Max(0, Math.Min(100000, phase.AmountDone));
            if (bossId.Length == 0)
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge,
                    "fight phase names no boss", false, 0f, 0));
            }
            // When the phase names no item, the knowledge source may supply the boss's drop.
            // Without either, the phase blocks.
            if (item.Length == 0 && knowledge != null &&
                knowledge.TryDropItem(bossId, out string dropItem))
            {
                item = dropItem ?? "";
            }
            if (item.Length == 0)
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge,
                    "no counted drop is named for boss " + bossId, false, 0f, 0));
            }
            // Done right away when earlier progress already meets the target, for example 2 done
            // of 2 needed.
            if (baseDone >= needed)
            {
                return Finish(CampaignPhaseProgress.Done(
                    "already confirmed " + baseDone + "/" + needed + " " + item, baseDone));
            }
            // The clock must be finite and non-negative here. This refusal is the only one in
            // Begin marked retryable before the fight gates.
            double nowValue = Now;
            if (double.IsNaN(nowValue) || double.IsInfinity(nowValue) || nowValue < 0d)
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent,
                    "invalid session clock", true, 0f, 0));
            }
            profile = world.Profile(bossId);
            tactic = BossTactics.For(bossId);
            posture = BossPosture.For(profile);
            // Fight-through is chosen once per fight. throughTick below adds whether a melee
            // weapon is held right now.
            fightThrough = fightPolicy.FightsThrough(bossId, posture.MeleeFirst);
            hazards = null;
            clouds.Reset();
            // Hazards come only from a world that offers them. A throwing hazard read leaves them
            // null, and cloud tracking then has no hazard profile.
            if (world is IBossHazardWorld hazardWorld)
            {
                try
                {
                    hazards = hazardWorld.Hazards(bossId);
                }
                catch (Exception)
                {
                    hazards = null;
                }
            }
            // One body snapshot feeds the late gate, readiness, the idle baseline and the
            // flying-boss checks, so they all judge the same moment.
            BossSelf begunSelfState = world.Self();
            throughTick = fightThrough && begunSelfState.HasMelee;
            late.Begin(bossId);
            // The altar distance is NaN when the board has no known altar point for this boss.
            var lateFacts = new BossLateArenaFacts
            {
                HasMelee = begunSelfState.HasMelee,
                HasBow = begunSelfState.HasBow,
                Ammo = begunSelfState.Ammo,
                InDungeon = context.InDungeon,
                OtherThreats = begunSelfState.OtherThreats,
                MaxOtherThreats = policy.MaxOtherThreats,
                QueenKeys = context.Count("DvergrKey"),
                AltarDistance = context.Board.TryGet(BossKeys.Altar(bossId), out var lateAltar) &&
                                lateAltar != null && lateAltar.Point.Known
                                    ? lateAltar.Point.DistanceTo(begunSelfState.Point)
                                    : float.NaN
            };
            BossLateGateVerdict lateGate = late.Gate(in lateFacts);
            if (!lateGate.Allowed)
            {
                // The refusal text joins the translated late-gate line with its code, and the
                // gate's own block and retry flag are kept.
                return Finish(
                    CampaignPhaseProgress.Blocked(lateGate.Block,
                        HuntText.Detail(BossLateTexts.Say(text, lateGate) +
                                        " (" + lateGate.Code + ")"),
                        lateGate.Retry, 0f, 0));
            }
            // Starts the idle watch from the current attack count and time, so attacks released
            // before the fight do not count as swings.
            releasedSeen = begunSelfState.BossAttacksReleased;
            lastSwingAt = nowValue;
            lastShotNote = "";
            // For a flying boss this may credit harassers into the snapshot's OtherThreats and
            // swap in the felt profile before readiness judges them.
            profile = ModerFeltProfile(profile, ref begunSelfState);
            // Readiness is judged against what the companion can actually do.
            BossReadinessVerdict fit = BossReadiness.Check(
                in begunSelfState, profile, context, policy, true, true);
            if (!fit.Ready)
            {
                // A readiness verdict without a block reads as NotReady. It is retryable unless
                // the block is PermissionOff or NoKnowledge.
                return Finish(CampaignPhaseProgress.Blocked(
                    fit.Block == CampaignBlock.None ? CampaignBlock.NotReady : fit.Block,
                    "not fit to fight " + bossId + ": " + fit.Summary,
                    fit.Block != CampaignBlock.PermissionOff &&
                    fit.Block != CampaignBlock.NoKnowledge, 0f, 0));
            }
            // The extra rules only refuse when they return a verdict that is not ready; a null
            // verdict passes.
            if (readiness != null)
            {
                CampaignReadiness r = readiness.Evaluate(CampaignPhaseKind.FightBoss, bossId, context);
                if (r != null && !r.Ready)
                {
                    return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NotReady,
                        HuntText.Detail("readiness: " + r.Summary), true, 0f, 0));
                }
            }
            // Refuses a flying boss when no bow or too few arrows are at hand; ModerBegin has
            // already latched the refusal.
            CampaignPhaseProgress? moderRefused = ModerBegin(in begunSelfState);
            if (moderRefused != null)
            {
                return moderRefused.Value;
            }
            // Board entries that are missing or null leave the points Unknown.
            altarPoint = context.Board.TryGet(BossKeys.Altar(bossId), out var bossAltar) &&
                         bossAltar != null ? bossAltar.Point : CampaignPoint.Unknown;
            campPoint = context.Board.TryGet(BossCampKeys.Camp(bossId), out var bossCamp) &&
                        bossCamp != null ? bossCamp.Point : CampaignPoint.Unknown;
            // A camp named on the board is kept for the whole fight, and fire search and site
            // planning are skipped.
            campFromBoard = campPoint.Known;
            lastBossPoint = context.Board.TryGet(BossKeys.Present(bossId), out var seen) &&
                            seen != null ? seen.Point : CampaignPoint.Unknown;
            // The arena radius is only needed for rest sites, which fight-through never uses.
            if (!throughTick)
            {
                ReadArenaRadius();
            }
            if (!campPoint.Known && !throughTick)
            {
                FindRestFire(begunSelfState.Point, nowValue, world.Commander());
            }
            // The judge is told the defeat key and whether that key was already set when the fight
            // began.
            string defeated = profile?.DefeatKey ?? "";
            judge.SetBaseline(defeated, defeated.Length > 0 && world.GlobalKey(defeated));
            BossMeadRules.ResistFor(bossId,
                out wantsPoisonResist, out wantsFrostResist, out wantsFireResist,
                world as IBossMeadNeedWorld);
            // The drop table defines which items count as the boss's drops. The counted item is
            // added as well, so it is always searched for even when the table does not name it.
            world.DropRows(bossId, rows);
            tableItems.Clear();
            foreach (HuntDropRow row in rows)
            {
                if (!string.IsNullOrEmpty(row.Item)) tableItems.Add(row.Item);
            }
            tableItems.Add(item);

            // Only here does the phase start. nextObserve 0 makes the first tick observe at once,
            // and the director starts fresh.
            begun = true;
            startedAt = nowValue;
            locateStart = nowValue;
            nextObserve = 0d;
            stage = BossFightStage.Locate;
            director.Reset();
            return Running("looking for boss " + bossId, -1f);
        }

        /// <summary>
        /// Each call checks the gates, reads the body, observes, may drink, then hands over to the
        /// current stage. Defeat is checked before the stage switch, so it wins from Locate, Fight,
        /// Withdraw or Confirm.
        /// </summary>
        public CampaignPhaseProgress Tick(float dt)
        {
            // A latched result is returned again without touching the world.
            if (terminal.HasValue) return terminal.Value;
            if (!begun || context == null)
            {
                return CampaignPhaseProgress.Blocked(CampaignBlock.Other,
                    "fight tick before begin", true, 0f, 0);
            }
            // lastTickAt moves only on a finite clock. A NaN or infinite reading just waits,
            // without any gate or world call.
            double now = Now;
            if (!double.IsNaN(now) && !double.IsInfinity(now))
            {
                lastTickAt = now;
            }
            if (double.IsNaN(now) || double.IsInfinity(now))
            {
                return Running("waiting for a valid session clock", -1f);
            }
            // Death, body lease, rights and budgets are checked before anything moves.
            CampaignPhaseProgress? terminalReason = Gate(now);
            if (terminalReason != null) return Terminate(terminalReason.Value);

            BossSelf self = world.Self();
            // A momentary bad reading waits here; one that stays unreadable for
            // five seconds ends the attempt.
            if (!self.Valid)
            {
                // The first bad moment is stored as at least 0.001 because 0 means the body was
                // readable; at now = 0 it is stored as 0.001.
                if (invalidSince <= 0d) invalidSince = Math.Max(now, 0.001d);
                if (now - invalidSince > 5d)
                {
                    return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified,
                        "body state unreadable for 5 s", true, Fraction(), DoneNow()));
                }
                return Running("waiting for the body state", -1f);
            }
            // A readable state clears the timer, so only five unbroken seconds of bad readings end
            // the attempt.
            invalidSince = 0d;
            lastSelfHp = self.HealthRatio;
            // Recomputed every tick, so picking up or losing a melee weapon switches fight-through
            // on or off.
            throughTick = fightThrough && self.HasMelee;
            // A new released attack restarts the idle watch.
            if (self.BossAttacksReleased != releasedSeen)
            {
                releasedSeen = self.BossAttacksReleased;
                lastSwingAt = now;
            }
            // Kept for the idle-swing note in the status.
            lastShotNote = self.ShotNote ?? "";
            if (self.Dead)
            {
                return Terminate(CampaignPhaseProgress.Failed(CampaignBlock.Dead,
                    "died in the fight with " + bossId, true, Fraction(), DoneNow()));
            }

            // Observe refreshes the boss, summons, judge and speed before any stage logic reads
            // them.
            Observe(now, in self);
            // Meads are only considered while the boss may still be met, not during Confirm or
            // Loot.
            if (stage == BossFightStage.Locate || stage == BossFightStage.Fight ||
                stage == BossFightStage.Withdraw)
            {
                MeadStep(now, in self);
            }
            // The judge is told whether a living boss is in hand this tick.
            BossKillVerdict verdict = judge.Judge(haveBoss && !boss.Dead);

            if (verdict == BossKillVerdict.Defeated &&
                stage != BossFightStage.Loot && stage != BossFightStage.Finished)
            {
                return OnDefeated(now);
            }

            // Fight, Withdraw and Confirm each own the next move. Loot ignores the fight timer
            // because Gate skips it in that stage.
            switch (stage)
            {
                case BossFightStage.Locate:
                    return LocateStep(now, in self);
                case BossFightStage.Fight:
                    return FightStep(now, in self, verdict);
                case BossFightStage.Withdraw:
                    return WithdrawStep(now, in self);
                case BossFightStage.Confirm:
                    return ConfirmStep(now, verdict);
                case BossFightStage.Loot:
                    return LootStep(now);
                default:
                    return Running("fight idle", -1f);
            }
        }

        /// <summary>
        /// Releases everything but latches no result. A finished phase keeps Finished so its status
        /// still reads as done.
        /// </summary>
        public void Cancel(string reason)
        {
            Halt();
            if (stage != BossFightStage.Finished) stage = BossFightStage.Idle;
            begun = false;
        }

        /// <summary>
        /// Returns false while the companion engages, breaks off or heals in the fight, while
        /// withdrawing, or while loot is still pending or awaited; true in every other state,
        /// including before Begin.
        /// </summary>
        public bool IsSafeToLeave()
        {
            if (!begun || terminal.HasValue) return true;
            if (stage == BossFightStage.Fight &&
                (director.Mode == BossMode.Engage || director.Mode == BossMode.Disengage ||
                 director.Mode == BossMode.Heal))
            {
                return false;
            }
            if (stage == BossFightStage.Withdraw) return false;
            if (stage == BossFightStage.Loot && looter.Active &&
                (looter.Pending > 0 || looter.Waiting))
            {
                return false;
            }
            return true;
        }

        private CampaignPhaseProgress LocateStep(double now, in BossSelf self)
        {
            // A living sighting ends the search and runs the fight step in the same tick, with an
            // Alive verdict.
            if (haveBoss && !boss.Dead)
            {
                stage = BossFightStage.Fight;
                return FightStep(now, in self, BossKillVerdict.Alive);
            }
            // The search is bounded to 60 s from Begin.
            if (now - locateStart > 60d)
            {
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation,
                    "boss " + bossId + " not found near its last known place", true, Fraction(), DoneNow()));
            }
            // The last seen place is preferred, with the altar as fallback.
            CampaignPoint target = lastBossPoint.Known ? lastBossPoint : altarPoint;
            // A last place beyond the arena leash around the altar ends the phase instead of
            // chasing the boss off its ground.
            if (lastBossPoint.Known && altarPoint.Known &&
                BossArena.OutsideLeash(altarPoint.DistanceTo(lastBossPoint), policy))
            {
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.TooFar,
                    "the last place of boss " + bossId + " lies beyond the arena leash of " +
                    HuntText.F0(policy.ArenaLeash) + " m around its altar", true, Fraction(), DoneNow()));
            }
            if (!target.Known)
            {
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation,
                    "no known place of boss " + bossId, true, Fraction(), DoneNow()));
            }
            // Walks to within 6 m of the target. Running is allowed only beyond 40 m and with at
            // least 60% stamina.
            world.MoveTo(target, 6f,
                self.Point.DistanceTo(target) > DryGroundReach && self.StaminaRatio >= 0.6f);
            return Running("looking for boss " + bossId +
                           " (" + HuntText.F0(self.Point.DistanceTo(target)) + " m to its last place)", -1f);
        }

        /// <summary>
        /// Builds the facts for the director from this tick's readings, lets the late and
        /// flying-boss layers reshape the order, then acts on it. It also handles the commander
        /// rescue, a vanished boss and the arena leash.
        /// </summary>
        private CampaignPhaseProgress FightStep(double now, in BossSelf self, BossKillVerdict verdict)
        {
            // After a rescue that ran within RescueSeconds, an unconfirmed loss of the boss is
            // read as the boss chasing the commander, and the companion follows instead of moving
            // to Confirm.
            if (verdict == BossKillVerdict.Unconfirmed && RescueFollow(now, in self))
            {
                // He left our range on his way to the commander; follow him.
                return Running("boss " + bossId + " left my range on its way to the commander; following to him",
                    Fraction());
            }

            // Any other unconfirmed loss moves to Confirm, dropping permits, retreats and leases
            // and stopping the walk.
            if (verdict == BossKillVerdict.Unconfirmed)
            {
                stage = BossFightStage.Confirm;
                confirmStart = now;
                RevokePermit();
                ClearRetreat();
                ReleaseHelpers();
                world.StopMoving();
                return Running("boss " + bossId + " vanished; looking for evidence of its death",
                    Fraction());
            }

            BossCommander commander = world.Commander();
            // Seen means a living sighting that is visible or within EngageDistance.
            bool seenNow = haveBoss && !boss.Dead && (boss.Visible || boss.Distance <= policy.EngageDistance);
            // Without any boss position the retreat plan is cleared; otherwise it is planned from
            // the live or last known boss point.
            if (!haveBoss && !lastBossPoint.Known)
            {
                retreatPlan = default(BossRetreatPlan);
            }
            else
            {
                retreatPlan = BossRetreatRules.Plan(self.Point,
                    haveBoss ? boss.Point : lastBossPoint,
                    commander.Present ? commander.Point : CampaignPoint.Unknown,
                    RetreatWalk(self.Point, haveBoss ? boss.Point : lastBossPoint), true);
            }
            // Rest is wanted while breaking off or healing, or when health falls below the
            // director's retreat mark plus 0.15; with RetreatAt 0.35 that is under 0.5.
            bool restWanted =
                director.Mode == BossMode.Disengage || director.Mode == BossMode.Heal ||
                self.HealthRatio < director.RetreatAt + 0.15f;
            // A fire search runs only when rest is wanted, spaced by FireSearchGapSeconds.
            // Otherwise, with no camp at all, a build site may be planned ahead every 6 s.
            if (!campFromBoard && restWanted && now >= nextFireSearch)
            {
                FindRestFire(self.Point, now, in commander);
            }
            else if (!campFromBoard && !campPoint.Known && fightPolicy.RestBuild && !restActive &&
                     now >= nextSitePlan)
            {
                nextSitePlan = now + SitePlanGapSeconds;
                PlanRestSite(self.Point, now, in commander);
            }
            // The camp break-off is chosen every tick, since both the boss and the commander move.
            campPick = CampBreakOff(self.Point, haveBoss ? boss.Point : lastBossPoint, in commander);
            // A made camp may be replaced by a better site while the companion
            // is away from it.
            if (campIsSite && restWanted && !campPick.Use && !restActive && now >= nextSiteReplan)
            {
                CampaignPoint here = self.Point;
                // A held build site is only replanned while the companion is more than 8 m from
                // it, at most every 2 s.
                if (here.DistanceTo(campPoint) > 8f)
                {
                    nextSiteReplan = now + SiteReplanGapSeconds;
                    PlanRestSite(self.Point, now, in commander);
                    campPick = CampBreakOff(
                        self.Point, haveBoss ? boss.Point : lastBossPoint, in commander);
                }
            }
            // Within 8 m the companion counts as at the camp.
            bool atCamp = campPoint.Known && self.Point.DistanceTo(campPoint) <= 8f;
            BossCampRetreatPick pick = campPick;
            // A partial facts snapshot answers whether the walk to the camp crosses the volley
            // band before the full facts are built.
            BossFightFacts volleyNow = VolleyProbe(
                in self, seenNow, pick.Use ? pick.Target : campPoint);
            // A camp walk held by the volley band drops the break-off for this tick, so the
            // director sees no camp pick.
            campWalkHeld = pick.Use && !atCamp && !restActive &&
                           BossVolley.RestWalkBlocked(fightPolicy, in volleyNow);
            if (campWalkHeld)
            {
                campPick = BossCampRetreatPick.No("volley_band");
            }
            // Rest at a fire applies only outside fight-through, with rest enabled and a known
            // camp that is being walked to, reached or already rested at.
            bool restFire = !throughTick && fightPolicy.RestAtFire && campPoint.Known &&
                            (pick.Use || atCamp || restActive);
            // Only a real fire marks the camp as seen. A planned site does not.
            if (restFire && !campIsSite) restFireSeen = true;
            summonWay = default(BossRetreatPlan);
            // The summon retreat is planned only when a summon stands within SummonLeaveReach. A
            // melee-first posture with a melee weapon keeps its standoff in the plan.
            if (summonCount > 0 && summonNearest <= fightPolicy.SummonLeaveReach)
            {
                summonWay = BossSummonRetreat.Plan(
                    self.Point, haveBoss ? boss.Point : lastBossPoint,
                    commander.Present ? commander.Point : CampaignPoint.Unknown,
                    summonSightings, fightPolicy.SummonLeaveReach,
                    posture.MeleeFirst && self.HasMelee ? posture.Standoff : 0f);
            }
            // Idle time counts from the later of the last swing and the moment the boss came
            // within 6 m under a permit. For example, a swing at 100 s, in reach since 104 s and
            // now at 110 s give 6 s.
            bool inReach = permitActive && !clearingAdds && haveBoss && !boss.Dead &&
                           boss.Distance <= IdleSwingReach;
            if (inReach)
            {
                if (double.IsNaN(inReachSince)) inReachSince = now;
            }
            else inReachSince = double.NaN;
            idleSeconds = inReach
                ? (float)Math.Max(0d, now - Math.Max(lastSwingAt, inReachSince)) : 0f;
            // The same measure for any distance, but only while the permit is on the boss.
            if (permitActive && permitOnBoss && !clearingAdds && haveBoss && !boss.Dead)
            {
                if (double.IsNaN(permitSince)) permitSince = now;
            }
            else permitSince = double.NaN;
            permitIdleSeconds = double.IsNaN(permitSince)
                ? 0f : (float)Math.Max(0d, now - Math.Max(lastSwingAt, permitSince));
            // Only the nearest tracked cloud matters. Its centre, radius and distance feed the
            // cloud facts and CloudExit.
            cloudNow = clouds.Nearest(now, self.Point,
                out cloudDistanceNow, out cloudRadiusNow, out _, out cloudCentre);
            // The last dry, known position is the way back for ToDryGround.
            if (!self.Swimming && !self.InWater && self.Point.Known)
            {
                lastDryPoint = self.Point;
            }
            // One snapshot of everything the director needs. Unknown values use infinity for
            // distances and 1 or 0 for ratios, so comparisons stay well defined.
            var facts = new BossFightFacts
            {
                Now = now,
                Hp = self.HealthRatio,
                Sp = self.StaminaRatio,
                MaxHealth = self.MaxHealth,
                FoodUnits = self.FoodUnits,
                CanEat = self.CanEat,
                NpcDead = self.Dead,
                AttackBusy = self.AttackBusy,
                WorstHit = WorstHitFraction(in self),
                BossSeen = seenNow,
                BossHp = haveBoss ? boss.HealthRatio : 1f,
                BossDistance = haveBoss ? boss.Distance : float.PositiveInfinity,
                BossSeenAgo = haveBoss ? Math.Max(0d, now - lastSeenAliveAt) : double.PositiveInfinity,
                BossInAttack = haveBoss && boss.InAttack,
                BossTargetsNpc = haveBoss && boss.TargetsNpc,
                BossTargetsCommander = haveBoss && boss.TargetsCommander,
                BossSpeed = bossSpeed,
                BossSpeedKnown = haveBoss && bossSpeedKnown,
                NpcBehindBoss = npcBehindBoss =
                    haveBoss && !boss.Dead && boss.TargetsCommander && commander.Present &&
                    BossArena.BehindBoss(self.Point, boss.Point, commander.Point),
                CommanderPresent = commander.Present,
                CommanderInDanger = commander.Present && commander.InDanger,
                CommanderAttacked = commander.Present && commander.Attacked,
                CommanderDistance = commander.Present ? commander.Distance : float.PositiveInfinity,
                CommanderHp = commander.Present ? commander.HealthRatio : 0f,
                CommanderBossDistance = commander.Present && (haveBoss || lastBossPoint.Known)
                    ? commander.Point.DistanceTo(haveBoss ? boss.Point : lastBossPoint) : float.PositiveInfinity,
                HealMeads = HealMeadsReady(now),
                BowReady = self.HasBow && self.ShotBudget >= policy.MinAmmoForBow,
                RetreatBlocked = retreatPlan.Kind == BossRetreatKind.Hold &&
                                 (!campPick.Use || (campIsSite && !(siteTier < 2))),
                RetreatAtEdge = retreatPlan.Kind == BossRetreatKind.Edge && !campPick.Use,
                HazardNear = self.HazardNear,
                OtherEnemies = self.OtherThreats,
                DistanceFromAltar = altarPoint.Known ? altarPoint.DistanceTo(self.Point) : 0f,
                MeleeFirst = posture.MeleeFirst && self.HasMelee,
                Standoff = posture.MeleeFirst && self.HasMelee ? posture.Standoff : 0f,
                SummonCount = summonCount,
                SummonNearest = summonNearest,
                SummonsBoxedIn = summonWay.Kind == BossRetreatKind.Edge,
                DietWants = self.CanEat,
                RestFire = restFire,
                AtRestFire = restFire && atCamp,
                RestUnavailable = (!(world is IBossCampWorld)) || now < restBlockedUntil,
                RestThreatened = restFire && (atCamp || restActive) && RestBlockedNow(),
                RestBuild = restFire && campIsSite,
                RestRunning = restFire && restActive,
                IdleSeconds = idleSeconds,
                PermitIdleSeconds = permitIdleSeconds,
                BossRangedMin = RangedMin,
                BossRangedMax = RangedReach,
                BossVisible = haveBoss && !boss.Dead && boss.Visible,
                CloudActive = cloudNow,
                CloudDistance = cloudNow ? cloudDistanceNow : float.PositiveInfinity,
                CloudRadius = cloudNow ? cloudRadiusNow : 0f,
                CloudBossDistance = cloudNow && haveBoss
                    ? cloudCentre.DistanceTo(boss.Point) : float.PositiveInfinity,
                DotLeft = BossDot.Fraction(self.PoisonLeft, self.MaxHealth),
                NpcSwimming = self.Swimming,
                BossSwimming = haveBoss && !boss.Dead && boss.Swimming,
                BossMeleeReach = MeleeReach,
                ClearingAdds = addCount > 0 && late.Profile != null && late.Profile.AddsFirst,
                VolleyPathBlocked = VolleyPathBlockedNow(self.Point, in commander),
                RestWalkBandMeters = volleyNow.RestWalkBandMeters,
                BossVolleyBurst = volleyNow.BossVolleyBurst,
                BossVolleyInterval = volleyNow.BossVolleyInterval,
                FightThrough = throughTick
            };
            // For a flying boss, other enemies are credited with harassers and bow readiness is
            // recomputed from effective ammo, before the director reads the facts.
            ModerFacts(now, in self, ref facts);
            lastCommanderDistance = commander.Present ? commander.Distance : 0f;
            lastCommanderHp = commander.Present ? commander.HealthRatio : 0f;
            lastOtherEnemies = facts.OtherEnemies;
            // The director decides first. The adds-first rule may then redirect the attack, and
            // the late overlay may add a step.
            BossFightOrder order = director.Update(in facts);
            clearingAdds = BossLateDirector.AddsFirst(
                late.Profile, in facts, ref order, addCount, addNearest);
            if (clearingAdds) addsFirstTicks++;
            order = late.Overlay(in facts, in order, self.Point,
                haveBoss ? boss.Point : lastBossPoint);
            lastWhy = order.Why ?? "";
            // Stamps the rescue so that RescueFollow can follow the commander on a later tick.
            if (director.RescueActive) lastRescueAt = now;
            // The flying-boss layer runs after the other layers and can end the fight even from an
            // abort order.
            CampaignPhaseProgress? gearStop = ModerShape(now, in self, ref order);
            if (gearStop != null)
            {
                return gearStop.Value;
            }
            // Abort orders skip ApplyOrder; OnAbort either ends the phase or starts the withdraw.
            if (order.Mode == BossMode.Abort)
            {
                return OnAbort(now, in self, in order);
            }
            // ApplyOrder moves first. The flying-boss walk and the late step below come after it,
            // so on the same tick their MoveTo calls are the last ones issued.
            ApplyOrder(now, in self, in commander, in order);
            ModerApply(now, in self, in order);
            // A late step overrides other walks. Otherwise, while clearing adds, the companion
            // walks to an add more than 12 m away.
            if (late.Step.Known)
            {
                world.MoveTo(late.Step, late.StepStopDistance, late.StepRun && self.StaminaRatio > 0.15f);
            }
            else if (clearingAdds && addPoint.Known && addNearest > 12f)
            {
                world.MoveTo(addPoint, 2f, self.StaminaRatio > 0.3f);
            }

            // outsideSince is set by ApplyOrder when the walk target leaves the leash. Sixty
            // seconds outside ends the fight.
            if (outsideSince > 0d && now - outsideSince > 60d)
            {
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.TooFar,
                    "boss " + bossId + " stays beyond the arena leash of " +
                    HuntText.F0(policy.ArenaLeash) + " m around its altar", true, Fraction(), DoneNow()));
            }
            return Running(StatusDetail(in order), Fraction());
        }

        // --- rescue of the commander ------------------------------------

        private bool RescueFollow(double now, in BossSelf self)
        {
            // Follows the commander only within RescueSeconds of the last rescue and only while he
            // is present. Permits, retreats and leases are dropped first.
            if (lastRescueAt < 0d || now - lastRescueAt > fightPolicy.RescueSeconds) return false;
            BossCommander commander = world.Commander();
            if (!commander.Present) return false;
            RevokePermit();
            ClearRetreat();
            ReleaseHelpers();
            world.MoveTo(commander.Point, 6f, self.StaminaRatio > 0.15f);
            return true;
        }
        private int CorneredTarget()
        {
            // With no summon blocking the edge retreat, the nearest summon is the target.
            // Otherwise the blocker is taken while it is alive and within SummonLeaveReach.
            if (summonWay.Kind != BossRetreatKind.Edge || summonWay.BlockerId == 0)
            {
                return summonId;
            }
            foreach (BossSummonSighting sighting in summonSightings)
            {
                if (sighting.Id == summonWay.BlockerId && sighting.Valid && !sighting.Dead &&
                    sighting.Distance <= fightPolicy.SummonLeaveReach) return sighting.Id;
            }
            return summonId;
        }
        /// <summary>A point on the line from the boss to the companion at the
        /// posture's standoff, or Unknown when he already stands inside it or
        /// the point would leave the commander's loaded area.</summary>
        internal CampaignPoint BlindZonePoint(CampaignPoint from, CampaignPoint bossPoint, in BossCommander commander)
        {
            // A standoff of zero or less means the posture has no blind zone.
            if (!from.Known || !bossPoint.Known || !(posture.Standoff > 0f)) return CampaignPoint.Unknown;
            float dx = from.X - bossPoint.X;
            float dz = from.Z - bossPoint.Z;
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            // The band keeps at least 1 m beyond the melee stop: MeleeStop 2 and Standoff 6 give
            // max(3, 5) = 5 m.
            float band = Math.Max(fightPolicy.MeleeStop + 1f, posture.Standoff - 1f);
            // Already within half a metre of the band there is nowhere to go. With a 5 m band, 5.4
            // m returns Unknown, while 10 m yields a point 5 m from the boss toward the companion.
            if (distance < 0.01f || distance <= band + 0.5f) return CampaignPoint.Unknown;
            float x = bossPoint.X + dx / distance * band;
            float z = bossPoint.Z + dz / distance * band;
            // A point that would take the companion out of the commander's loaded area is refused.
            if (commander.Present && !BossRetreatRules.TargetKeepsLoaded(
                    commander.Point, from, x, z)) return CampaignPoint.Unknown;
            return new CampaignPoint(x, from.Y, z);
        }
        /// <summary>
        /// Fills only the fields BossVolley.RestWalkBlocked reads. Everything else stays at its
        /// default.
        /// </summary>
        private BossFightFacts VolleyProbe(in BossSelf self, bool seen, CampaignPoint walkTarget)
        {
            return new BossFightFacts
            {
                Hp = self.HealthRatio,
                BossSeen = seen,
                BossVisible = haveBoss && !boss.Dead && boss.Visible,
                BossTargetsNpc = haveBoss && !boss.Dead && boss.TargetsNpc,
                BossRangedMin = RangedMin,
                BossRangedMax = RangedReach,
                RestWalkBandMeters = RestWalkBandMeters(self.Point, walkTarget),
                BossVolleyBurst = VolleyBurst(in self),
                BossVolleyInterval = profile != null && profile.Known ? profile.VolleyInterval : 0f
            };
        }
        /// <summary>What one ranged volley takes, armor counted, as a share of
        /// our health; 0 when the profile has no readable volley.</summary>
        private float VolleyBurst(in BossSelf self)
        {
            // A missing profile, a volley without a readable hit or an unknown maximum health
            // gives 0.
            if (profile == null || !profile.Known || !(profile.VolleyHit > 0f) || !(self.MaxHealth > 0f))
            {
                return 0f;
            }
            // Three shots with a share of 0.5, an armor-reduced hit of 20 and maximum health 200
            // give 3 × 0.5 × 20 / 200 = 0.15. At least one shot is assumed.
            return Math.Max(1, profile.VolleyShots) * fightPolicy.VolleyHitShare *
                   CombatThreatEstimator.ArmorReduced(profile.VolleyHitAtLevel, self.Armor) / self.MaxHealth;
        }

        /// <summary>Metres of the walk that lie inside the boss's ranged band,
        /// plus the stay at the end when the target itself lies in it.</summary>
        private float RestWalkBandMeters(CampaignPoint from, CampaignPoint to)
        {
            // Only a real band counts: a positive minimum, a reach above it and all three points
            // known.
            float min = RangedMin;
            float max = RangedReach;
            CampaignPoint bossPoint = haveBoss ? boss.Point : lastBossPoint;
            if (!(min > 0f) || !(max > min) || !from.Known || !to.Known || !bossPoint.Known)
            {
                return 0f;
            }
            float length = from.DistanceTo(to);
            float inBand = 0f;
            // The walk is sampled in steps of at most 1 m at their midpoints. A 10.4 m walk uses
            // 11 steps of about 0.95 m, and each step inside the band adds its length.
            int steps = Math.Max(1, (int)Math.Ceiling(length));
            float stepLength = length / steps;
            for (int i = 0; i < steps; i++)
            {
                float t = (i + 0.5f) / steps;
                float x = from.X + (to.X - from.X) * t;
                float z = from.Z + (to.Z - from.Z) * t;
                float d = (float)Math.Sqrt((x - bossPoint.X) * (x - bossPoint.X) +
                                           (z - bossPoint.Z) * (z - bossPoint.Z));
                if (d >= min && d <= max) inBand += stepLength;
            }
            // Ending inside the band adds a fixed stay, RestInBandStay, on top of the walked
            // metres.
            float end = to.DistanceTo(bossPoint);
            if (end >= min && end <= max) inBand += fightPolicy.RestInBandStay;
            return inBand;
        }

        /// <summary>True while a living summon stands within its hit reach of
        /// the walk to the standoff point.</summary>
        private bool VolleyPathBlockedNow(CampaignPoint from, in BossCommander commander)
        {
            // Needs a summon and a living boss in hand. The walk checked is the one to the
            // blind-zone point.
            if (summonSightings.Count == 0 || !haveBoss) return false;
            // No blind-zone point means there is no walk to block.
            CampaignPoint target = BlindZonePoint(from, boss.Point, in commander);
            if (!target.Known) return false;
            foreach (BossSummonSighting sighting in summonSightings)
            {
                if (sighting.Valid && !sighting.Dead &&
                    BossRetreatRules.SegmentDistance(from.X, from.Z, target.X, target.Z,
                        sighting.X, sighting.Z) < fightPolicy.SummonHitReach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The ground's size under the boss, read once when the bout
        /// starts from the altar's spawn radius.</summary>
        private void ReadArenaRadius()
        {
            // Stays 0 unless rest building is on, the altar is known and the world can place rest
            // sites. A failed or throwing altar lookup also leaves 0.
            arenaRadius = 0f;
            if (!fightPolicy.RestBuild || !altarPoint.Known ||
                !(world is IBossRestSiteWorld))
            {
                return;
            }
            try
            {
                if (world.TryFindAltar(altarPoint, policy.AltarSearchRadius,
                                       out var spot) &&
                    spot != null && spot.Valid)
                {
                    arenaRadius = spot.SpawnRadius;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>How close to the boss a rest site may stand, derived from
        /// the ground.</summary>
        private float RestSiteMinimum
        {
            get
            {
                // Recomputed on each read from the policy minimum and the arena radius.
                return BossRestSite.MinFrom(
                    fightPolicy.RestSiteMin, arenaRadius, 10f);
            }
        }

        /// <summary>The centre of the ground: the altar when known, else the
        /// boss's last place.</summary>
        private CampaignPoint ArenaCentre
        {
            get
            {
                return altarPoint.Known ? altarPoint : lastBossPoint;
            }
        }

        /// <summary>
        /// Chooses a spot to build a campfire on when no fire is usable. It keeps a held site that
        /// is still good, counts a used site that failed, and otherwise searches with a preference
        /// for lying beyond the boss's ranged reach.
        /// </summary>
        private void PlanRestSite(CampaignPoint near, double now, in BossCommander commander)
        {
            // Site planning never applies during fight-through, without rest building, with a
            // board camp, while resting, or when the world cannot place rest sites.
            if (throughTick || !fightPolicy.RestAtFire || !fightPolicy.RestBuild ||
                campFromBoard || restActive || !(world is IBossRestSiteWorld sites))
            {
                return;
            }
            CampaignPoint bossPoint = haveBoss ? boss.Point : lastBossPoint;
            CampaignPoint commanderPoint = commander.Present
                ? commander.Point : CampaignPoint.Unknown;
            // A site that was already walked to or rested at, while the director still blocks
            // rest, is counted as failed before any new search.
            if (campIsSite && siteUsed && now < director.RestBlockedUntil)
            {
                FailSite(now, "the rest on the build road ran over its bound");
            }
            // During the retry pause after a failure, any held site is dropped.
            if (now < siteBlockedUntil)
            {
                DropSite();
                return;
            }
            // After RestSiteTries failures, planning stops for this fight.
            if (siteFails >= fightPolicy.RestSiteTries)
            {
                lastSite = "no more rest sites: " + siteFails + " failed";
                DropSite();
                return;
            }
            // A held site is rechecked with the minimum it was found with, or the current minimum
            // if that is unset.
            float minFrom = RestSiteMinimum;
            // A held site that is still good needs no new search.
            if (campIsSite && !siteInRangedReach &&
                BossRestSite.StillGood(campPoint, near, bossPoint, altarPoint,
                                       commanderPoint, siteMin > 0f ? siteMin : minFrom, siteTier))
            {
                return;
            }
            bool canMake;
            string zero;
            try
            {
                // The world may refuse building, and its reason is kept for the status. An
                // exception counts as a refusal named by its type.
                canMake = sites.CanMakeRestFire(out zero);
            }
            catch (Exception e)
            {
                canMake = false;
                zero = e.GetType().Name;
            }
            if (!canMake)
            {
                lastSite = HuntText.Detail("no rest site: " + zero);
                DropSite();
                return;
            }

            // The search reaches at least 10 m past the minimum: RestSiteMax 30 with a minimum of
            // 25 gives 35.
            float firstMax = Math.Max(fightPolicy.RestSiteMax, minFrom + 10f);
            // The boss's ranged reach, when he has one, is preferred as an
            // outside bound for the site.
            float reach = RangedReach;
            // A boss reach of 20 m prefers sites beyond 25 m from it. A boss without ranged
            // attacks has no preference.
            float prefer = reach > 0f ? reach + RangedReachMargin : 0f;
            BossRestSitePick pick = SearchSite(
                near, bossPoint, commanderPoint, minFrom, firstMax, prefer,
                out float usedMin, out int tier, out float wideMin);
            bool insideReach = false;
            // When no site lies beyond the reach and the policy allows it, the search is repeated
            // without the preference, and a site found that way is marked as inside the reach.
            if (!pick.Found && prefer > 0f && !fightPolicy.RestSiteOutsideReach)
            {
                pick = SearchSite(
                    near, bossPoint, commanderPoint, minFrom, firstMax, 0f,
                    out usedMin, out tier, out wideMin);
                insideReach = pick.Found;
            }
            // The explanation names why no site was found, using the widest tier's minimum when
            // widening is on.
            if (!pick.Found)
            {
                string why = fightPolicy.RestSiteWiden
                    ? BossRestSite.WhyNone(near, bossPoint, altarPoint, commanderPoint,
                                           wideMin, wideMin,
                                           Math.Max(firstMax, wideMin + 10f), siteTry,
                                           2, failedSite)
                    : BossRestSite.WhyNone(near, bossPoint, altarPoint, commanderPoint,
                                           minFrom, Math.Max(fightPolicy.RestSiteDistance, minFrom),
                                           firstMax, siteTry, 0, failedSite);
                lastSite = HuntText.Detail("no rest site: " + pick.Why +
                    (why.Length > 0 ? " (" + why + ")" : "") +
                    (prefer > 0f && fightPolicy.RestSiteOutsideReach
                        ? "; none beyond the boss's ranged reach (" + HuntText.F0(prefer) + " m from it)"
                        : ""));
                DropSite();
                return;
            }
            // The found site replaces the camp, starts as unused and keeps the tier and minimum it
            // was found with.
            campPoint = pick.Point;
            campIsSite = true;
            siteUsed = false;
            siteTier = tier;
            siteMin = usedMin;
            lastSite = pick.Why + (tier != 0 ? " (wider search, tier " + tier + ")" : "") +
                (insideReach ? "; inside the boss's ranged reach (" + HuntText.F0(reach) +
                    " m): no site beyond it" : "");
            siteInRangedReach = insideReach;
        }

        /// <summary>
        /// Tries the plain search first, then, when widening is allowed, a relaxed minimum at tier
        /// 1 and the widest tier 2. The first site found wins, and the minimum and tier used are
        /// reported back.
        /// </summary>
        private BossRestSitePick SearchSite(CampaignPoint near, CampaignPoint bossPoint,
            CampaignPoint commanderPoint, float minFrom, float farMax, float prefer,
            out float usedMin, out int tier, out float wideMin)
        {
            // With a reach preference the outer bound grows to fit it plus the boss's drift from
            // the altar: farMax 35, prefer 25 and the boss 8 m from the altar give max(35, 43) =
            // 43.
            float effectiveFarMax = prefer > 0f
                ? Math.Max(farMax, prefer + 10f +
                    (bossPoint.Known && altarPoint.Known ? bossPoint.DistanceTo(altarPoint) : 0f))
                : farMax;
            BossRestSitePick pick = BossRestSite.Pick(near, bossPoint, altarPoint, commanderPoint,
                minFrom, Math.Max(fightPolicy.RestSiteDistance, minFrom),
                effectiveFarMax, siteTry, 0, null, failedSite, prefer);
            usedMin = wideMin = minFrom;
            tier = 0;
            if (!pick.Found && fightPolicy.RestSiteWiden)
            {
                wideMin = Math.Min(minFrom,
                    BossRestSite.RelaxedMin(minFrom, arenaRadius,
                                            fightPolicy.RestSiteNearMin));
                float wideFarMax = Math.Max(effectiveFarMax, wideMin + 10f);
                // Tier 1 is tried only when the relaxed minimum is really smaller. Tier 2 is tried
                // whenever tier 1 found nothing.
                if (wideMin < minFrom - 0.01f)
                {
                    BossRestSitePick wide = BossRestSite.Pick(near, bossPoint, altarPoint, commanderPoint,
                        wideMin, wideMin, wideFarMax, siteTry, 1, null, failedSite, prefer);
                    if (wide.Found)
                    {
                        pick = wide;
                        usedMin = wideMin;
                        tier = 1;
                    }
                }
                if (!pick.Found)
                {
                    BossRestSitePick wideValley = BossRestSite.Pick(near, bossPoint, altarPoint, commanderPoint,
                        wideMin, wideMin, wideFarMax, siteTry, 2, null, failedSite, prefer);
                    if (wideValley.Found)
                    {
                        pick = wideValley;
                        usedMin = wideMin;
                        tier = 2;
                    }
                }
            }
            return pick;
        }
        /// <summary>The boss's ranged reach in metres, or 0 when there is no
        /// profile, no ranged attack or no usable value.</summary>
        private float RangedReach
        {
            get
            {
                // A range that is NaN, infinite, zero or negative counts as no ranged attack.
                if (profile == null || !profile.Known || !profile.HasRanged ||
                    float.IsNaN(profile.MaxAttackRange) ||
                    float.IsInfinity(profile.MaxAttackRange) ||
                    profile.MaxAttackRange <= 0f)
                {
                    return 0f;
                }
                return profile.MaxAttackRange;
            }
        }
        /// <summary>The boss's ranged minimum range in metres; 0 when there is
        /// none.</summary>
        private float RangedMin
        {
            get
            {
                // A NaN, zero or negative minimum reads as 0, and band checks then treat the band
                // as absent.
                if (profile == null || !profile.Known || !profile.HasRanged ||
                    float.IsNaN(profile.RangedMinRange) || profile.RangedMinRange <= 0f)
                {
                    return 0f;
                }
                return profile.RangedMinRange;
            }
        }
        public bool SiteInRangedReach => siteInRangedReach;
        /// <summary>The boss is visible, targets the companion and has him
        /// inside its ranged band.</summary>
        private bool VolleyThreatNow()
        {
            // Needs a real reach. A minimum of 0 means every distance up to the reach is inside
            // the band.
            return haveBoss && !boss.Dead && boss.Visible && boss.TargetsNpc &&
                   RangedReach > 0f &&
                   boss.Distance >= RangedMin && boss.Distance <= RangedReach;
        }

        /// <summary>
        /// The used and in-reach flags always clear. The camp point itself is only forgotten when
        /// it was a site, so a found fire survives.
        /// </summary>
        private void DropSite()
        {
            siteUsed = false;
            siteInRangedReach = false;
            if (!campIsSite) return;
            campIsSite = false;
            campPoint = CampaignPoint.Unknown;
            siteTier = 0;
            siteMin = 0f;
        }
        /// <summary>
        /// Records the failure, remembers the place so that later searches can avoid it, starts the
        /// retry pause and drops the site.
        /// </summary>
        private void FailSite(double now, string why)
        {
            siteFails++;
            siteTry++;
            if (campIsSite && campPoint.Known) failedSite = campPoint;
            siteBlockedUntil = now + fightPolicy.RestBuildRetrySeconds;
            lastSite = HuntText.Detail("rest site failed: " + why);
            DropSite();
        }

        // --- rest by a camp fire between boss windows --------------------

        private bool RestBlockedNow()
        {
            // A world without the rest check never reports a block. A throwing check also reads as
            // not blocked.
            if (!(world is IBossRestWorld rest)) return false;
            bool blocked;
            string why;
            try { blocked = rest.RestBlocked(out why); }
            catch (Exception) { return false; }
            if (blocked) lastRest = HuntText.Detail("waiting to sit: " + why);
            return blocked;
        }
        /// <summary>
        /// Drives one poll of the world's rest step. Acting keeps resting, Done means the floors
        /// are met, and any other state pauses rest for a retry period and fails a build site.
        /// </summary>
        private void RestTick(double now)
        {
            // A world that cannot rest at all pauses rest for RestRetrySeconds on each try.
            if (!(world is IBossCampWorld camp))
            {
                restBlockedUntil = now + fightPolicy.RestRetrySeconds;
                lastRest = "the world cannot rest";
                return;
            }
            // Resting at a planned site means building there, which marks the site as used.
            bool buildingNow = campIsSite;
            if (buildingNow) siteUsed = true;
            // The fire guard is told the arena centre, the minimum distance and the camp, so the
            // world's fire placement can respect them. A throwing guard is ignored.
            if (fightPolicy.RestBuild && world is IBossRestSiteWorld guard)
            {
                try
                {
                    guard.SetRestFireGuard(ArenaCentre,
                        buildingNow && siteMin > 0f ? siteMin : RestSiteMinimum,
                        campPoint, buildingNow);
                }
                catch (Exception)
                {
                }
            }
            BossStepPoll step;
            try
            {
                // Rest continues until health reaches the larger of the rest floor and the resume
                // health, and stamina reaches its floor.
                step = camp.Rest(Math.Max(fightPolicy.RestHealthFloor, fightPolicy.ResumeHealth),
                    fightPolicy.RestStaminaFloor);
            }
            catch (Exception e)
            {
                step = BossStepPoll.Failed(e.GetType().Name);
            }
            if (step.State == BossStepState.Acting)
            {
                restActive = true;
                lastRest = (buildingNow ? "making a campfire at the rest site and resting by it"
                                        : "resting by the fire");
                return;
            }
            restActive = false;
            if (step.State == BossStepState.Done)
            {
                lastRest = "the rest floors are met";
                return;
            }
            // A failed build pauses for the longer build retry period and fails the site. The rest
            // is then cancelled in the world, and an exception from that is ignored.
            restBlockedUntil = now + (buildingNow ? fightPolicy.RestBuildRetrySeconds : fightPolicy.RestRetrySeconds);
            lastRest = HuntText.Detail("the rest failed: " + step.Reason);
            if (buildingNow) FailSite(now, step.Reason);
            try { camp.CancelRest("failed"); }
            catch (Exception) { }
        }
        /// <summary>
        /// Cancels in the world only when a rest was running. The reason is passed through to the
        /// world.
        /// </summary>
        private void StopRest(string reason)
        {
            if (!restActive) return;
            restActive = false;
            try { (world as IBossCampWorld)?.CancelRest(reason); }
            catch (Exception) { }
        }
        private void BowLease(bool open)
        {
            // A world without gear control is left alone, and a closing call is skipped when no
            // window is open. Each opening call renews the lease for BowLeaseSeconds.
            if (!(world is IBossGearWorld gear) || (!open && !bowLeased)) return;
            try { gear.SetBowWindow(open, open ? fightPolicy.BowLeaseSeconds : 0d); }
            catch (Exception) { }
            bowLeased = open;
        }
        /// <summary>
        /// Ends every helper this executor may hold: the rest, the bow window and the air lease.
        /// </summary>
        private void ReleaseHelpers()
        {
            StopRest("the fight's stand ended");
            BowLease(false);
            ModerRelease();
        }

        // --- after the boss ----------------------------------------------

        private CampaignPhaseProgress ConfirmStep(double now, BossKillVerdict verdict)
        {
            // A living sighting during Confirm returns to Fight without any other reset.
            if (haveBoss && !boss.Dead)
            {
                // It showed up again after all.
                stage = BossFightStage.Fight;
                return Running("boss " + bossId + " is alive again", Fraction());
            }
            // Looks for drops from this boss's table near the place of death, or near the last
            // sighting when no death point is known.
            dropProbe.Clear();
            CampaignPoint place = judge.DeathPoint.Known ? judge.DeathPoint : lastBossPoint;
            if (place.Known)
            {
                // A world with a narrowed loot search is asked only for the wanted items; any
                // other world reports all drops.
                if (world is IHuntLootSearch narrowed)
                    narrowed.ObserveWanted(place, policy.DropSearchRadius, tableItems, false, dropProbe);
                else
                    world.ObserveDrops(place, policy.DropSearchRadius, dropProbe);
                // One valid table item is enough evidence of drops for the judge.
                foreach (HuntDropSighting d in dropProbe)
                {
                    if (d.Valid && tableItems.Contains(d.Item))
                    {
                        judge.ObserveDrops();
                        break;
                    }
                }
            }
            // Judged again as not alive, now with the drop evidence included.
            verdict = judge.Judge(false);
            if (verdict == BossKillVerdict.Defeated) return OnDefeated(now);
            // Without enough evidence within ConfirmGraceSeconds, the phase ends as unverified but
            // retryable.
            if (now - confirmStart >= policy.ConfirmGraceSeconds)
            {
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified,
                    "boss " + bossId + " vanished and no death event, defeat key or drop was observed",
                    true, Fraction(), DoneNow()));
            }
            return Running("waiting for evidence of the death of " + bossId, Fraction());
        }

        /// <summary>
        /// Releases every lease, tells the director about the victory, records the defeat on the
        /// board with its evidence, removes the boss's presence entry and starts the loot window at
        /// the death point.
        /// </summary>
        private CampaignPhaseProgress OnDefeated(double now)
        {
            RevokePermit();
            ClearRetreat();
            ReleaseHelpers();
            world.StopMoving();
            director.MarkVictory(now);
            CampaignPoint place = judge.DeathPoint.Known ? judge.DeathPoint : lastBossPoint;
            context.Board.Set(BossKeys.Defeated(bossId), judge.Evidence, place);
            context.Board.Remove(BossKeys.Present(bossId));
            stage = BossFightStage.Loot;
            looter.Begin(place, now, tableItems, policy.LootWindowSeconds);
            return Running("boss " + bossId + " defeated (" + judge.Evidence + "); collecting the drops",
                Fraction());
        }

        private CampaignPhaseProgress LootStep(double now)
        {
            HuntLootState state = looter.Step(world, now);
            // A full inventory ends the phase as NotReady but retryable.
            if (state == HuntLootState.NoRoom)
            {
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NotReady,
                    looter.Detail, true, Fraction(), DoneNow()));
            }
            if (state == HuntLootState.Working)
            {
                return Running(looter.Detail, Fraction());
            }
            // Only units picked up in this attempt are counted here; they must cover what is still
            // needed, needed - baseDone.
            int got = ledger.Units(item);
            if (got >= needed - baseDone)
            {
                return Finish(CampaignPhaseProgress.Done(
                    "boss " + bossId + " defeated (" + judge.Evidence + "); collected " + got + " " + item,
                    DoneNow()));
            }
            string nearby = looter.Detail.Length > 0 ? "; " + looter.Detail : "";
            // Missing loot after a confirmed kill is final, not retryable, and reports 0.95
            // progress.
            return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.LootMissing,
                "boss " + bossId + " is defeated (" + judge.Evidence + ") but " + item +
                " was not picked up (" + got + "/" + (needed - baseDone) + ")" + nearby,
                false, 0.95f, DoneNow()));
        }

        // --- per-tick readings -------------------------------------------

        private void Observe(double now, in BossSelf self)
        {
            // Death reports are consumed on every tick, even between throttled observation passes.
            if (world.ConsumeDeath(bossId, out BossDeathReport report))
            {
                judge.ObserveDeath(in report);
            }

            // Sightings are refreshed at most every 0.4 s.
            if (now < nextObserve) return;
            nextObserve = now + ModerHarasserGapSeconds;

            sightings.Clear();
            world.ObserveBosses(bossId, sightings);
            BossSighting nearest = default;
            bool found = false;
            float nearestDistance = float.PositiveInfinity;
            // Picks the nearest valid, living sighting whose prefab matches the boss id, ignoring
            // case.
            for (int i = 0; i < sightings.Count; i++)
            {
                BossSighting sight = sightings[i];
                if (!sight.Valid) continue;
                if (!string.Equals(sight.Prefab, bossId, StringComparison.OrdinalIgnoreCase)) continue;
                // A dead sighting becomes a death report with the current time and an empty defeat
                // key, and it is never chosen as the boss.
                if (sight.Dead)
                {
                    judge.ObserveDeath(new BossDeathReport
                    {
                        Id = sight.Id,
                        Prefab = sight.Prefab,
                        X = sight.X,
                        Y = sight.Y,
                        Z = sight.Z,
                        At = now,
                        DefeatKey = ""
                    });
                    continue;
                }
                // Each instance is handed to world.Watch only once per fight.
                if (watched.Add(sight.Id)) world.Watch(sight.Id);
                if (sight.Distance < nearestDistance)
                {
                    nearest = sight;
                    nearestDistance = sight.Distance;
                    found = true;
                }
            }
            // A living sighting refreshes the boss, its last place and health, tells the judge it
            // is alive, updates the speed estimate and registers its clouds.
            if (found)
            {
                boss = nearest;
                haveBoss = true;
                lastSeenAliveAt = now;
                lastBossPoint = nearest.Point;
                lastBossHp = nearest.HealthRatio;
                judge.ObserveAlive();
                TrackBossSpeed(nearest.Point, now);
                clouds.Observe(now, in nearest, hazards);
            }
            else if (haveBoss && !boss.Dead)
            {
                judge.ObserveVanished(now, lastBossPoint);
                haveBoss = false;
                bossSpeedKnown = false;
                bossPrevAt = double.NaN;
            }
            // Summons are recounted on every pass, whether or not the boss was found.
            ObserveSummons();

            // The defeat key is polled on each pass once the judge knows one.
            string key = judge.DefeatKey;
            if (key.Length > 0) judge.ObserveKey(world.GlobalKey(key));
        }
        /// <summary>The boss's ground speed, smoothed over samples; a fresh
        /// target reads unknown until a second sample proves movement.</summary>
        private void TrackBossSpeed(CampaignPoint at, double now)
        {
            // A first sample, a gap of more than 3 s or an unknown reference restarts the
            // estimate, so the speed reads unknown until the next usable sample.
            if (double.IsNaN(bossPrevAt) || now - bossPrevAt > 3d ||
                !bossPrevPoint.Known)
            {
                bossPrevPoint = at;
                bossPrevAt = now;
                bossSpeedKnown = false;
                return;
            }
            double dt = now - bossPrevAt;
            // A sample too soon after the reference is skipped without moving it: reference at
            // 10.0 s, samples at 10.2 s skipped and at 10.4 s measured over 0.4 s.
            if (dt < BossSpeedSampleSeconds) return;
            float measured = bossPrevPoint.DistanceTo(at) / (float)dt;
            // Each new measurement is averaged half and half with the previous estimate: 4 m/s
            // then 6 m/s measured gives 5 m/s.
            bossSpeed = bossSpeedKnown ? 0.5f * bossSpeed + 0.5f * measured : measured;
            bossSpeedKnown = true;
            bossPrevPoint = at;
            bossPrevAt = now;
        }
        /// <summary>Counts the boss's summons and, where the late profile clears
        /// adds first, the adds within 30 m.</summary>
        private void ObserveSummons()
        {
            // Every count is cleared first, so a world without summons reports none.
            summonCount = 0;
            summonId = 0;
            summonNearest = float.PositiveInfinity;
            addCount = 0;
            addId = 0;
            addNearest = float.PositiveInfinity;
            addPoint = CampaignPoint.Unknown;
            if (!(world is IBossSummonWorld summons)) return;
            summonSightings.Clear();
            summons.ObserveSummons(summonSightings);
            BossLateProfile lateProfile = late.Profile;
            // The list is walked from the end, so removing an add does not skip the next entry.
            for (int index = summonSightings.Count - 1; index >= 0; index--)
            {
                BossSummonSighting sighting = summonSightings[index];
                // Adds are taken out of the summon list, so the summon retreat and the volley-path
                // check see only summons. Only living adds within 30 m are counted.
                if (lateProfile != null && lateProfile.AddsFirst && sighting.Valid &&
                    lateProfile.IsAdd(sighting.Prefab))
                {
                    summonSightings.RemoveAt(index);
                    if (!sighting.Dead && !(sighting.Distance > 30f))
                    {
                        addCount++;
                        if (sighting.Distance < addNearest)
                        {
                            addNearest = sighting.Distance;
                            addId = sighting.Id;
                            addPoint = sighting.Point;
                        }
                    }
                    continue;
                }
                // The nearest living summon becomes the default attack target for summon orders.
                if (sighting.Valid && !sighting.Dead)
                {
                    summonCount++;
                    if (sighting.Distance <= summonNearest)
                    {
                        summonNearest = sighting.Distance;
                        summonId = sighting.Id;
                    }
                }
            }
        }

        // --- giving up and leaving ---------------------------------------

        /// <summary>Ends the bout with a specific reason; when survival or a
        /// hopeless fight is the cause and the boss is close, the companion
        /// first withdraws to a safe distance.</summary>
        private CampaignPhaseProgress OnAbort(double now, in BossSelf self, in BossFightOrder order)
        {
            // The abort result is built first; it is either returned now or held for the end of
            // the withdraw.
            CampaignPhaseProgress progress = AbortProgress(in order, in self);
            // Only survival and outmatched aborts with a living boss nearer than SafeDistance
            // withdraw first. Every other cause ends at once.
            if ((order.Abort == BossAbortCause.Survival ||
                 order.Abort == BossAbortCause.Outmatched) &&
                haveBoss && !boss.Dead && boss.Distance < fightPolicy.SafeDistance)
            {
                stage = BossFightStage.Withdraw;
                pendingAbort = progress;
                withdrawSince = now;
                clearSince = double.NaN;
                RevokePermit();
                ReleaseHelpers();
                return Running(progress.Detail, Fraction());
            }
            return Terminate(progress);
        }
        /// <summary>
        /// Walks away from the boss until it stays clear or the withdraw times out, eating when the
        /// boss is far enough, then ends with the held abort result.
        /// </summary>
        private CampaignPhaseProgress WithdrawStep(double now, in BossSelf self)
        {
            // Fallback result for a withdraw reached without a held abort.
            CampaignPhaseProgress progress = pendingAbort ?? CampaignPhaseProgress.Blocked(
                CampaignBlock.Other, "withdraw without a result", false, 0f, 0);
            BossCommander commander = world.Commander();
            // A boss that is not seen counts as infinitely far, so losing sight of it also counts
            // toward clearing.
            float distance = haveBoss && !boss.Dead &&
                             (boss.Visible || boss.Distance <= policy.EngageDistance)
                ? boss.Distance : float.PositiveInfinity;
            // Fight-through with a melee-first standoff stops closer: SafeDistance 20, Standoff 6
            // and EatMinBossDistance 8 give min(20, max(6, 10)) = 10 m.
            bool fightingThrough =
                throughTick && posture.MeleeFirst && posture.Standoff > 0f;
            float clearDistance = fightingThrough
                ? Math.Min(fightPolicy.SafeDistance,
                    Math.Max(posture.Standoff, fightPolicy.EatMinBossDistance + 2f))
                : fightPolicy.SafeDistance;
            if (distance >= clearDistance)
            {
                if (double.IsNaN(clearSince)) clearSince = now;
            }
            else clearSince = double.NaN;
            // Ends after two unbroken seconds beyond the clear distance, or after WithdrawSeconds
            // in total, whichever comes first.
            if ((!double.IsNaN(clearSince) && now - clearSince >= 2d) ||
                now - withdrawSince >= fightPolicy.WithdrawSeconds)
            {
                return Terminate(progress);
            }
            RevokePermit();
            CampaignPoint dangerPoint = haveBoss ? boss.Point : lastBossPoint;
            // Fight-through uses the posture-aware retreat walk; a result of 0 or less means it
            // holds its ground instead of retreating.
            float dangerWalk = !fightingThrough
                ? BossTactics.RetreatDistance(profile, tactic, fightPolicy.SafeDistance)
                : RetreatWalk(self.Point, dangerPoint);
            if (fightingThrough && dangerWalk <= 0f)
            {
                if (retreatActive) ClearRetreat();
            }
            else
            {
                // The retreat request is renewed on every withdraw tick.
                world.RequestRetreat(2.5);
                retreatActive = true;
            }
            // Eats only with food, below ResumeHealth, with the boss beyond EatMinBossDistance and
            // after EatCooldown. The time is stamped even if the meal fails, so a refused meal
            // waits a full cooldown.
            if (self.CanEat && self.FoodUnits > 0 && self.HealthRatio < fightPolicy.ResumeHealth &&
                distance >= fightPolicy.EatMinBossDistance &&
                now - lastWithdrawEat >= fightPolicy.EatCooldown)
            {
                lastWithdrawEat = now;
                if (world.TryEat()) eats++;
            }
            retreatPlan = BossRetreatRules.Plan(self.Point, dangerPoint,
                commander.Present ? commander.Point : CampaignPoint.Unknown,
                dangerWalk, true);
            // A usable away or sideways target is taken first. Otherwise, outside fight-through, a
            // kite along the edge is tried.
            CampaignPoint awayTarget = (retreatPlan.Kind == BossRetreatKind.Away ||
                                        retreatPlan.Kind == BossRetreatKind.Sideways) &&
                                       retreatPlan.Target.Known
                ? retreatPlan.Target : fightingThrough ? CampaignPoint.Unknown :
                EdgeKite(in self, dangerPoint, in commander);
            campPick = CampBreakOff(self.Point, dangerPoint, in commander);
            // The camp overrides the target only when the plan itself moves away or sideways.
            bool underLeashCap = campPick.Use && (retreatPlan.Kind == BossRetreatKind.Away ||
                                                  retreatPlan.Kind == BossRetreatKind.Sideways);
            if (underLeashCap) awayTarget = campPick.Target;
            if (awayTarget.Known)
            {
                // A camp is approached to 4 m, any other target to 1.5 m. Running needs more than
                // 15% stamina.
                world.MoveTo(awayTarget, underLeashCap ? 4f : 1.5f, self.StaminaRatio > 0.15f);
            }
            else if (fightingThrough)
            {
                world.StopMoving();
            }
            return Running(
                StatusLine(), Fraction());
        }

        private BossCampRetreatPick CampBreakOff(CampaignPoint selfPoint, CampaignPoint bossPoint,
                                                 in BossCommander commander)
        {
            // Fight-through never breaks off to a camp, and no known camp means no pick.
            if (throughTick) return BossCampRetreatPick.No("fight_through");
            if (!campPoint.Known) return BossCampRetreatPick.No("no_camp");
            return BossCampRetreat.Pick(selfPoint, bossPoint,
                commander.Present ? commander.Point : CampaignPoint.Unknown,
                campPoint, true, campIsSite && !(siteTier < 2));
        }

        /// <summary>A point 12 m away sideways and a little back from the boss,
        /// on the side last used first; Unknown when neither side keeps the
        /// commander loaded and at a distance.</summary>
        private CampaignPoint EdgeKite(in BossSelf self, CampaignPoint bossPoint, in BossCommander commander)
        {
            // With the boss on the companion's own spot there is no direction to kite along.
            if (!bossPoint.Known) return CampaignPoint.Unknown;
            float dx = bossPoint.X - self.X;
            float dz = bossPoint.Z - self.Z;
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            if (distance < 0.01f) return CampaignPoint.Unknown;
            // The side vector is the boss direction turned a quarter turn; the away vector points
            // straight from the boss.
            float sideX = -dz / distance;
            float sideZ = dx / distance;
            float awayX = -dx / distance;
            float awayZ = -dz / distance;
            CampaignPoint commanderPoint = commander.Present ? commander.Point : CampaignPoint.Unknown;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                float sign = attempt == 0 ? kiteSign : -kiteSign;
                // Mostly sideways with a little back: the mix has a length of about 1.003 before
                // it is normalised and scaled to 12 m.
                float x = sideX * sign * 0.92f + awayX * 0.4f;
                float z = sideZ * sign * 0.92f + awayZ * 0.4f;
                float length = (float)Math.Sqrt(x * x + z * z);
                float px = self.X + x / length * 12f;
                float pz = self.Z + z / length * 12f;
                CampaignPoint point = new CampaignPoint(px, self.Y, pz);
                // A side is refused when it leaves the commander's loaded area, or when it ends
                // nearer the commander than both 20 m and the companion's current distance to him.
                if (!BossRetreatRules.TargetKeepsLoaded(commanderPoint, self.Point, px, pz)) continue;
                if (commanderPoint.Known &&
                    point.DistanceTo(commanderPoint) < Math.Min(20f, self.Point.DistanceTo(commanderPoint)))
                {
                    continue;
                }
                // A working side is remembered and tried first next time.
                kiteSign = sign;
                return point;
            }
            // With neither side usable, the preferred side flips for the next call.
            kiteSign = -kiteSign;
            return CampaignPoint.Unknown;
        }

        /// <summary>
        /// Lists what the companion lacks for the give-up text, in a fixed order: weapon when
        /// outmatched, arrows, armor, healing meads, a camp, food. An empty list still names a
        /// stronger weapon.
        /// </summary>
        private string NeedsText(in BossSelf self, bool outmatched)
        {
            var needs = new List<string>(5);
            if (outmatched) needs.Add(Translate(in NeedWeapon));
            // No bow or fewer than 40 shots asks for more arrows. With enough arrows, an
            // outmatched fight asks for better ones.
            if (!self.HasBow || self.ShotBudget < 40)
            {
                needs.Add(Translate(in NeedArrows));
            }
            else if (outmatched)
            {
                needs.Add(Translate(in NeedArrowsBetter));
            }
            // Armor is asked for when the boss's hit would kill in fewer than six blows.
            if (profile != null && profile.Known && profile.HasReadableAttack &&
                ReadinessThreats.HitsToDie(profile.HitAtLevel, self.MaxHealth, self.Armor) < 6f)
            {
                needs.Add(Translate(in NeedArmor));
            }
            if (HealMeadsReady(Now) <= 0) needs.Add(Translate(in NeedMeads));
            // A camp is asked for only after at least one break-off found no real fire to rest by.
            if (fightPolicy.RestAtFire && !throughTick && !restFireSeen && director.Disengages > 0)
            {
                needs.Add(Translate(in NeedCamp));
            }
            if (self.FoodUnits < 3) needs.Add(Translate(in NeedFood));
            return needs.Count != 0 ? string.Join(", ", needs) : Translate(in NeedWeapon);
        }

        /// <summary>
        /// Maps the director's abort cause to a block, a retry flag and a detail text. Survival is
        /// retryable as NotReady; outmatched is not retryable.
        /// </summary>
        private CampaignPhaseProgress AbortProgress(in BossFightOrder order, in BossSelf self)
        {
            // Generic summary with both health values and the break-off count, used by the causes
            // that have no text of their own.
            string summary = "fight with " + bossId + " called off: " + order.Why +
                " (hp " + HuntText.F0(lastSelfHp * 100f) + "%, boss " + HuntText.F0(lastBossHp * 100f) +
                "%, " + director.Disengages + " break-offs)";
            if (order.Abort == BossAbortCause.Survival || order.Abort == BossAbortCause.Outmatched)
            {
                bool outmatched = order.Abort == BossAbortCause.Outmatched;
                string detail = HuntText.Detail(HuntBossTexts.Format(text,
                    outmatched ? GiveUpOutmatched : GiveUpSurvival,
                    bossId, (int)Math.Round(lastSelfHp * 100f), (int)Math.Round(lastBossHp * 100f),
                    NeedsText(in self, outmatched)));
                if (!outmatched)
                {
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, detail, true, Fraction(), DoneNow());
                }
                return CampaignPhaseProgress.Blocked(CampaignBlock.NoProgress, detail, false, Fraction(), DoneNow());
            }
            switch (order.Abort)
            {
                case BossAbortCause.Dead:
                    return CampaignPhaseProgress.Failed(CampaignBlock.Dead, summary, true, Fraction(), DoneNow());
                case BossAbortCause.CommanderDanger:
                {
                    string line = HuntBossTexts.Format(text, GiveUpCommander,
                        bossId, (int)Math.Round(lastCommanderDistance));
                    // An unreachable commander adds how long he was away and his health to the
                    // text.
                    string why = order.Why == "commander_unreachable"
                        ? "commander_unreachable " + HuntText.F0((float)director.RescueAwaySeconds) +
                          " s, his hp " + HuntText.F0(lastCommanderHp * 100f) + "%"
                        : order.Why;
                    return CampaignPhaseProgress.Blocked(CampaignBlock.CommanderAway,
                        HuntText.Detail(line + " (" + why + "; hp " + HuntText.F0(lastSelfHp * 100f) +
                                        "%, boss " + HuntText.F0(lastBossHp * 100f) + "%)"),
                        true, Fraction(), DoneNow());
                }
                case BossAbortCause.TooManyEnemies:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Unsafe,
                        summary + "; other enemies " + lastOtherEnemies + " (limit " +
                        fightPolicy.MaxOtherEnemies + ") for " + HuntText.F0((float)director.CrowdSeconds) +
                        " s, boss summons in view " + summonCount,
                        true, Fraction(), DoneNow());
                case BossAbortCause.Hazard:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Unsafe, summary, true, Fraction(), DoneNow());
                case BossAbortCause.OutOfFood:
                case BossAbortCause.Exhausted:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, summary, true, Fraction(), DoneNow());
                case BossAbortCause.NoProgress:
                    // A stall abort reports how long the companion walked in without damaging the
                    // boss. Otherwise the health trend against the director's need is reported.
                    if (director.StallAbort)
                    {
                        return CampaignPhaseProgress.Blocked(CampaignBlock.Stalled,
                            HuntText.Detail("fight with " + bossId + " called off: no_progress (walked in " +
                                HuntText.F0((float)director.StallElapsed) + " s, boss lost nothing, " +
                                (haveBoss
                                    ? HuntText.F1(boss.Distance) + " m, " + (boss.Visible ? "in" : "out of") + " sight"
                                    : "not seen") +
                                ")" + HeldWalkNote()),
                            false, Fraction(), DoneNow());
                    }
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Stalled,
                        HuntText.Detail(summary + "; boss health trend " + HuntText.F1(director.ProgressGain * 100f) +
                            " % in " + HuntText.F0((float)director.ProgressSpan) + " s (needs " +
                            HuntText.F1(director.ProgressNeed * 100f) + " %" +
                            (director.ProgressNearKillJudged ? ", near the kill" : "") + ")" +
                            (director.ProgressHurt
                                ? ", own health under " + HuntText.F0(fightPolicy.ProgressHealthy * 100f) +
                                  " % for " + HuntText.F0(fightPolicy.ProgressHurtSeconds) + " s"
                                : "")),
                        false, Fraction(), DoneNow());
                default:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.BudgetRisk, summary, true, Fraction(), DoneNow());
            }
        }

        /// <summary>
        /// One-line debug detail for a running fight: mode, reason, health, then the notes that
        /// apply (fight-through, rests, bow windows, meals, idle swings, stalls, site and
        /// flying-boss state).
        /// </summary>
        private string StatusDetail(in BossFightOrder order)
        {
            // A held site shows its distance from the altar; without a site, the last site message
            // explains why there is none.
            string site = campIsSite && altarPoint.Known && campPoint.Known
                ? "; rest site " + HuntText.F0(altarPoint.DistanceTo(campPoint)) + " m from the altar" +
                  (siteTier != 0 ? " (wider search, tier " + siteTier + ")" : "")
                : !campIsSite && lastSite.Length > 0 ? "; " + lastSite : "";
            return order.Mode.ToString() + ": " + order.Why +
                "; hp " + HuntText.F0(lastSelfHp * 100f) +
                "%, boss " + HuntText.F0(lastBossHp * 100f) + "%" +
                FightThroughNote() +
                (director.Rests > 0 ? "; rests " + director.Rests + (restActive ? " (" + lastRest + ")" : "") : "") +
                (director.BowWindows > 0 ? "; bow windows " + director.BowWindows + (bowLeased ? " (open)" : "") : "") +
                (upkeepMeals > 0 ? "; upkeep meals " + upkeepMeals : "") +
                IdleSwingNote() +
                (director.StallElapsed >= StallNoteSeconds
                    ? "; walking in without damage for " + HuntText.F0((float)director.StallElapsed) + " s"
                    : "") +
                site +
                (director.RestBuilds > 0 ? "; campfire rests " + director.RestBuilds : "") +
                (siteFails > 0 ? "; failed rest sites " + siteFails : "") +
                ModerNote();
        }

        /// <summary>
        /// Empty unless fight-through is on this tick.
        /// </summary>
        private string FightThroughNote()
        {
            if (!throughTick) return "";
            return "; fight-through (no rest" +
                (director.ThroughStays > 0 ? ", stayed under the mark " + director.ThroughStays + "x" : "") +
                (director.ThroughLethal > 0 ? ", lethal break-offs " + director.ThroughLethal : "") +
                (director.MealRetries > 0 ? ", meal retries " + director.MealRetries : "") + ")";
        }

        /// <summary>
        /// Only a world that reports walk notes adds one. An exception leaves the note out.
        /// </summary>
        private string HeldWalkNote()
        {
            if (!(world is IBossPlaceWorld place)) return "";
            string note = "";
            try { note = place.WalkNote() ?? ""; }
            catch (Exception) { }
            return note.Length > 0 ? "; " + note : "";
        }

        /// <summary>
        /// Only while engaging under a permit with a living boss. Within 6 m it reports missing
        /// swings; farther out, missing released attacks under a boss permit.
        /// </summary>
        private string IdleSwingNote()
        {
            if (director.Mode != BossMode.Engage || !permitActive || !haveBoss || boss.Dead) return "";
            string stack = lastShotNote.Length > 0 ? ", stack: " + lastShotNote : "";
            if (boss.Distance <= IdleSwingReach && idleSeconds >= IdleSwingSeconds)
            {
                return "; no swing for " + HuntText.F0(idleSeconds) + " s with the boss at " +
                       HuntText.F1(boss.Distance) + " m (in sight " + (boss.Visible ? "yes" : "no") + stack + ")";
            }
            if (boss.Distance > IdleSwingReach && permitIdleSeconds >= IdleSwingSeconds)
            {
                return "; no attack released for " + HuntText.F0(permitIdleSeconds) + " s with the boss at " +
                       HuntText.F1(boss.Distance) + " m (in sight " + (boss.Visible ? "yes" : "no") + stack + ")";
            }
            return "";
        }

        /// <summary>
        /// Checks in order: death, body lease, rights, the campaign time budget and the fight's own
        /// time limit. The first that fails becomes the terminal result.
        /// </summary>
        private CampaignPhaseProgress? Gate(double now)
        {
            CampaignContext ctx = context;
            if (ctx.Dead)
            {
                return CampaignPhaseProgress.Failed(CampaignBlock.Dead,
                    "the companion is dead", true, Fraction(), DoneNow());
            }
            if (!ctx.ExecutorLeaseHeld)
            {
                return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy,
                    "this instance does not own the companion body", true, Fraction(), DoneNow());
            }
            // Both autonomy and boss rights are needed. A missing right is not retryable.
            if (!ctx.Has(CampaignRights.Autonomy) || !ctx.Has(CampaignRights.Boss))
            {
                return CampaignPhaseProgress.Blocked(CampaignBlock.PermissionOff,
                    "boss fights are not permitted", false, Fraction(), DoneNow());
            }
            if (ctx.Budget.SecondsLeft <= 0d)
            {
                return CampaignPhaseProgress.Blocked(CampaignBlock.BudgetTime,
                    "the time budget of the boss fight is used up", false, Fraction(), DoneNow());
            }
            // The fight limit stops at Loot, so collecting drops after a kill is never cut off by
            // it.
            if (now - startedAt > policy.MaxFightSeconds && stage != BossFightStage.Loot)
            {
                return Blocked(CampaignBlock.BudgetTime, "the fight with " + bossId +
                    " has lasted longer than " + HuntText.F0((float)policy.MaxFightSeconds) + " s");
            }
            return null;
        }

        /// <summary>
        /// Shared builder for blocks that are not retryable, carrying the current progress and
        /// count.
        /// </summary>
        private CampaignPhaseProgress Blocked(CampaignBlock block, string detail)
        {
            return CampaignPhaseProgress.Blocked(block, detail, false, Fraction(), DoneNow());
        }

        /// <summary>
        /// Maps the stage to a progress share. During the fight it rises with the boss's lost
        /// health: boss health 0.4 gives 0.1 + 0.75 × 0.6 = 0.55.
        /// </summary>
        private float Fraction()
        {
            switch (stage)
            {
                case BossFightStage.Locate:
                    return 0.05f;
                case BossFightStage.Fight:
                case BossFightStage.Withdraw:
                    return 0.1f + 0.75f * (1f - Math.Max(0f, Math.Min(1f, lastBossHp)));
                case BossFightStage.Confirm:
                    return 0.88f;
                case BossFightStage.Loot:
                    return 0.93f;
                case BossFightStage.Finished:
                    return 1f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Capped at 100000, like the phase amounts.
        /// </summary>
        private int DoneNow()
        {
            return Math.Min(100000, baseDone + ledger.Units(item));
        }

        /// <summary>
        /// Stores the detail for LastDetail. A negative fraction means the stage's own share is
        /// used.
        /// </summary>
        private CampaignPhaseProgress Running(string detail, float fraction = -1f)
        {
            lastDetail = HuntText.Detail(detail);
            return CampaignPhaseProgress.Running(lastDetail, fraction < 0f ? Fraction() : fraction, DoneNow());
        }

        private void RevokePermit()
        {
            // The boss flag always clears. The world is called only when a permit is held.
            permitOnBoss = false;
            if (!permitActive) return;
            permitActive = false;
            world.RevokePermit();
        }

        private void ClearRetreat()
        {
            if (!retreatActive) return;
            retreatActive = false;
            world.ClearRetreat();
        }

        /// <summary>
        /// Releases everything held in the world. StopMoving is sent only when a fight had begun,
        /// so a fresh instance or one after Cancel only clears flags.
        /// </summary>
        private void Halt()
        {
            RevokePermit();
            ClearRetreat();
            ReleaseHelpers();
            if (begun) world.StopMoving();
        }

        /// <summary>
        /// Every ending from a running fight goes through here, so the world is released and
        /// stopped before the result is latched.
        /// </summary>
        private CampaignPhaseProgress Terminate(CampaignPhaseProgress progress)
        {
            RevokePermit();
            ClearRetreat();
            ReleaseHelpers();
            world.StopMoving();
            return Finish(progress);
        }

        private CampaignPhaseProgress Finish(CampaignPhaseProgress progress)
        {
            terminal = progress;
            lastDetail = progress.Detail;
            // Done maps to Finished, and every other result to Halted.
            stage = progress.State == CampaignPhaseState.Done ? BossFightStage.Finished : BossFightStage.Halted;
            return progress;
        }

        /// <summary>
        /// Clears the per-fight state. The flying-boss fields are cleared separately by ModerReset,
        /// and lastTickAt is kept.
        /// </summary>
        private void ResetState()
        {
            begun = permitActive = retreatActive = fightThrough = throughTick = false;
            terminal = null;
            pendingAbort = null;
            withdrawSince = 0d;
            clearSince = double.NaN;
            lastWithdrawEat = double.NegativeInfinity;
            kiteSign = 1f;
            context = null;
            bossId = item = lastDetail = lastWhy = "";
            needed = baseDone = eats = meads = 0;
            wantsPoisonResist = wantsFrostResist = wantsFireResist = false;
            lastMeadAttempt = double.NegativeInfinity;
            nextMeadCheck = nextMeadCount = 0d;
            healMeadsCached = 0;
            lastMead = "";
            releasedSeen = upkeepMeals = 0;
            lastSwingAt = 0d;
            inReachSince = double.NaN;
            idleSeconds = 0f;
            lastShotNote = "";
            permitOnBoss = false;
            permitSince = double.NaN;
            permitIdleSeconds = 0f;
            healthHotUntil = 0d;
            restActive = restFireSeen = campFromBoard = bowLeased = false;
            restBlockedUntil = nextFireSearch = 0d;
            lastRest = "";
            campIsSite = siteUsed = siteInRangedReach = false;
            failedSite = CampaignPoint.Unknown;
            siteTry = siteFails = siteTier = 0;
            siteMin = 0f;
            siteBlockedUntil = nextSiteReplan = nextSitePlan = 0d;
            arenaRadius = 0f;
            lastSite = "";
            slantLeg = long.MinValue;
            slantSide = 0f;
            bossPrevPoint = CampaignPoint.Unknown;
            bossPrevAt = double.NaN;
            bossSpeed = 0f;
            bossSpeedKnown = false;
            hazards = null;
            clouds.Reset();
            cloudCentre = lastDryPoint = CampaignPoint.Unknown;
            cloudNow = false;
            cloudRadiusNow = 0f;
            cloudDistanceNow = float.PositiveInfinity;
            stage = BossFightStage.Idle;
            profile = null;
            tactic = BossTactics.Default;
            posture = BossPosture.Default;
            summonCount = summonId = 0;
            summonNearest = float.PositiveInfinity;
            summonSightings.Clear();
            addCount = addId = addsFirstTicks = 0;
            addNearest = float.PositiveInfinity;
            addPoint = CampaignPoint.Unknown;
            clearingAdds = false;
            summonWay = default(BossRetreatPlan);
            altarPoint = lastBossPoint = campPoint = CampaignPoint.Unknown;
            campPick = BossCampRetreatPick.No("no_camp");
            campWalkHeld = false;
            boss = default(BossSighting);
            haveBoss = false;
            startedAt = nextObserve = lastSeenAliveAt = invalidSince = locateStart = confirmStart = outsideSince = 0d;
            lastBossHp = 1f;
            lastSelfHp = 1f;
            lastCommanderDistance = lastCommanderHp = 0f;
            lastRescueAt = -1d;
            judge.Reset();
            ledger.Reset();
            looter.Reset();
            sightings.Clear();
            rows.Clear();
            tableItems.Clear();
            watched.Clear();
            dropProbe.Clear();
            director.Reset();
            late.Reset();
        }

        /// <summary>
        /// Starts from the tactic's retreat distance for this posture and the current gap.
        /// </summary>
        private float RetreatWalk(CampaignPoint selfPoint, CampaignPoint bossPoint)
        {
            float point = BossTactics.RetreatDistance(profile, tactic, fightPolicy.SafeDistance,
                posture, selfPoint.Known && bossPoint.Known ? selfPoint.DistanceTo(bossPoint) : float.NaN);
            // A boss that summons at range pushes a walk that is not melee-first at least 6 m past
            // that range: a summon range of 12 gives 18 m or more.
            if (hazards != null && hazards.HasSummon && !posture.MeleeFirst &&
                hazards.SummonRange > 0f)
            {
                point = Math.Max(point, hazards.SummonRange + 6f);
            }
            return point;
        }
        /// <summary>A point outside the nearest cloud, straight away from its
        /// centre; with a walk check, the first usable of five headings around
        /// that direction.</summary>
        internal CampaignPoint CloudExit(CampaignPoint from)
        {
            // Needs the companion and a cloud centre.
            if (!from.Known || !cloudCentre.Known) return CampaignPoint.Unknown;
            // Walks far enough to end past the radius plus both margins, at least 2 m: radius 5,
            // margin 1, exit margin 3 and 4 m from the centre give 5 m.
            float clear = Math.Max(2f, cloudRadiusNow + fightPolicy.CloudMargin +
                CloudExitMargin - from.DistanceTo(cloudCentre));
            float dx = from.X - cloudCentre.X, dz = from.Z - cloudCentre.Z;
            float flat = (float)Math.Sqrt(dx * dx + dz * dz);
            // Standing on the centre gives no direction, so the direction away from the boss is
            // used, or a fixed axis when that also fails.
            if (flat < 0.01f)
            {
                CampaignPoint bossAt = haveBoss ? boss.Point : lastBossPoint;
                dx = bossAt.Known ? from.X - bossAt.X : 1f;
                dz = bossAt.Known ? from.Z - bossAt.Z : 0f;
                float length = (float)Math.Sqrt(dx * dx + dz * dz);
                if (length < 0.01f) { dx = 1f; dz = 0f; length = 1f; }
                flat = length;
            }
            dx /= flat;
            dz /= flat;
            CampaignPoint straight = new CampaignPoint(
                from.X + dx * clear, from.Y, from.Z + dz * clear);
            // Without a walk check, the straight exit is taken as it is.
            if (!(world is IBossWalkCheckWorld walkLeg)) return straight;
            // Headings tried in order: straight out, 45° either way, then 90° either way.
            float[] angles = { 0f, 45f, -45f, 90f, -90f };
            for (int i = 0; i < angles.Length; i++)
            {
                double r = angles[i] * Math.PI / 180.0;
                float ax = (float)(dx * Math.Cos(r) - dz * Math.Sin(r));
                float az = (float)(dx * Math.Sin(r) + dz * Math.Cos(r));
                // The travel is lengthened so that the outward part still covers the clear
                // distance. At 45° it is clear × 1.41; at 90° the cosine is 0, so it is capped at
                // twice the clear distance.
                float travel = clear / (float)Math.Max(0.5d, Math.Cos(r));
                CampaignPoint candidate = new CampaignPoint(
                    from.X + ax * travel, from.Y, from.Z + az * travel);
                try
                {
                    if (walkLeg.LegUsable(from, candidate, out var settled))
                    {
                        // The first usable heading wins, settled on the ground when the check
                        // gives a point.
                        return settled.Known ? settled : candidate;
                    }
                }
                catch (Exception)
                {
                    // A throwing walk check falls back to the straight exit.
                    return straight;
                }
            }
            return straight;
        }

        /// <summary>The close-in walk aims beside the boss instead of at him,
        /// alternating sides by leg and keeping a side the walk check accepts;
        /// no usable side means the boss himself.</summary>
        internal CampaignPoint SlantedPoint(CampaignPoint from,
                                            CampaignPoint bossPoint, double now)
        {
            // With a missing point, or the boss within 1 m, the walk aims straight at the boss.
            if (!from.Known || !bossPoint.Known) return bossPoint;
            float dx = bossPoint.X - from.X, dz = bossPoint.Z - from.Z;
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            if (!(distance > 1f)) return bossPoint;
            // The sideways offset grows with distance up to a cap: CloseInSlant 0.3 with
            // CloseInSlantMax 4 gives 3 m at 10 m and 4 m at 20 m.
            float offset = Math.Min(fightPolicy.CloseInSlantMax, fightPolicy.CloseInSlant * distance);
            // Legs alternate sides: with CloseInLegSeconds 5, at 17 s the leg is 3, which is odd,
            // so the preferred side is -1.
            long leg = (long)Math.Floor(now / fightPolicy.CloseInLegSeconds);
            float preferred = (leg & 1L) == 0L ? 1f : -1f;
            // Without a walk check, the preferred side is used every leg.
            if (!(world is IBossWalkCheckWorld walkCheck))
            {
                return new CampaignPoint(
                    bossPoint.X - dz / distance * offset * preferred,
                    bossPoint.Y,
                    bossPoint.Z + dx / distance * offset * preferred);
            }
            // The side is checked once per leg, preferred side first, and cached until the leg
            // changes.
            if (leg != slantLeg)
            {
                slantLeg = leg;
                slantSide = 0f;
                try
                {
                    foreach (float side in new[] { preferred, -preferred })
                    {
                        CampaignPoint probe = new CampaignPoint(
                            bossPoint.X - dz / distance * offset * side,
                            bossPoint.Y,
                            bossPoint.Z + dx / distance * offset * side);
                        if (walkCheck.LegUsable(from, probe, out _))
                        {
                            slantSide = side;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    slantSide = 0f;
                }
            }
            // No usable side on this leg means walking straight at the boss.
            if (slantSide == 0f) return bossPoint;
            CampaignPoint slanted = new CampaignPoint(
                bossPoint.X - dz / distance * offset * slantSide,
                bossPoint.Y,
                bossPoint.Z + dx / distance * offset * slantSide);
            try
            {
                // The slanted point is settled on the ground when the walk check can find it.
                CampaignPoint ground = walkCheck.Ground(slanted);
                return ground.Known ? ground : slanted;
            }
            catch (Exception)
            {
                return slanted;
            }
        }

        /// <summary>
        /// Reach of the boss's heavy melee hit from the hazards, or 0 when there are no hazards or
        /// no heavy melee.
        /// </summary>
        private float MeleeReach
        {
            get { return hazards != null && hazards.HasHeavyMelee ? hazards.HeavyReach : 0f; }
        }

        /// <summary>
        /// Counts ready health meads at most every 2 s and returns the cached count in between. A
        /// world without meads reports 0.
        /// </summary>
        private int HealMeadsReady(double now)
        {
            if (now < nextMeadCount) return healMeadsCached;
            nextMeadCount = now + 2d;
            healMeadsCached = world is IBossMeadWorld counter
                ? Math.Max(0, counter.ReadyMeads(BossMeadKind.Health))
                : 0;
            return healMeadsCached;
        }

        /// <summary>
        /// Every 0.5 s, asks the mead rules whether to drink a health mead, when health after
        /// pending poison reaches the health mark, or a resistance mead when the boss is seen or
        /// the fight runs.
        /// </summary>
        private void MeadStep(double now, in BossSelf self)
        {
            if (!(world is IBossMeadWorld meadWorld)) return;
            if (now < nextMeadCheck) return;
            nextMeadCheck = now + 0.5d;
            // The facts say whether the companion is under fire: summons hitting or near, standing
            // in a cloud, or, in fight-through, inside the boss's volley band.
            var meadFacts = new BossMeadFacts
            {
                Now = now,
                LastAttemptAt = lastMeadAttempt,
                Hp = self.HealthRatio,
                RetreatAt = director.RetreatAt,
                InFight = stage == BossFightStage.Fight ||
                          stage == BossFightStage.Withdraw,
                BossSeen = haveBoss && !boss.Dead,
                WantsPoisonResist = wantsPoisonResist,
                WantsFrostResist = wantsFrostResist,
                WantsFireResist = wantsFireResist,
                UnderFire = director.SummonsHitting ||
                            (summonCount > 0 && summonNearest <= (throughTick
                                ? fightPolicy.SummonHitReach : fightPolicy.SummonReach)) ||
                            director.InCloud ||
                            (throughTick && VolleyThreatNow()),
                Cornered = fightPolicy.CorneredDrink && director.StuckHeal,
                HealthHotUntil = healthHotUntil,
                RestPlanned = director.RestPlanned,
                DotLeft = BossDot.Fraction(self.PoisonLeft, self.MaxHealth)
            };
            // Poison still to come is taken off health before comparing it to the mark derived
            // from the retreat threshold.
            bool needsDrink = meadFacts.InFight &&
                BossDot.Effective(meadFacts.Hp, meadFacts.DotLeft) <=
                BossMeadRules.HealthMark(meadFacts.RetreatAt);
            bool needsResist = (meadFacts.BossSeen || meadFacts.InFight) &&
                (wantsPoisonResist || wantsFrostResist || wantsFireResist);
            if (!needsDrink && !needsResist) return;
            if (needsDrink)
            {
                meadFacts.HealthReady = meadWorld.ReadyMeads(BossMeadKind.Health);
                // When the only health mead ready is a strong one, the rules are told so.
                if (meadFacts.HealthReady == 1 &&
                    world is IBossMeadStrengthWorld strength &&
                    strength.StrongReadyMeads(BossMeadKind.Health) >= 1)
                {
                    meadFacts.OnlyStrongHealth = true;
                }
            }
            // Stocks are only read for the resistances this boss calls for; the others stay at
            // their default.
            if (needsResist && wantsPoisonResist)
            {
                meadFacts.PoisonReady = meadWorld.ReadyMeads(BossMeadKind.PoisonResist);
            }
            if (needsResist && wantsFrostResist)
            {
                meadFacts.FrostReady = meadWorld.ReadyMeads(BossMeadKind.FrostResist);
            }
            if (needsResist && wantsFireResist)
            {
                meadFacts.FireReady = meadWorld.ReadyMeads(BossMeadKind.FireResist);
            }

            BossMeadDecision decision = BossMeadRules.Decide(in meadFacts);
            if (!decision.Drink) return;

            // A transient refusal during fight-through restores the previous attempt time and
            // rechecks after 0.15 s, so the mead spacing is not spent on a refusal.
            double previousAttempt = lastMeadAttempt;
            lastMeadAttempt = now;
            bool ok = meadWorld.TryDrinkMead(decision.Kind, decision.StrongFirst, out string detail);
            // Transient refusals are retried after a short interval.
            if (!ok && throughTick && BossMeadRules.IsTransientRefusal(detail))
            {
                lastMeadAttempt = previousAttempt;
                nextMeadCheck = now + 0.15d;
            }
            lastMead = HuntText.Detail((ok ? "drank (" : "no drink (") + decision.Why + "): " + detail);
            if (ok)
            {
                meads++;
                // A health mead counts as working for ten seconds.
                if (decision.Kind == BossMeadKind.Health) healthHotUntil = now + 10d;
            }
        }

        /// <summary>The largest expected hit of the boss on our health, armor
        /// counted, as a fraction of it; 0 without a readable attack.</summary>
        private float WorstHitFraction(in BossSelf self)
        {
            // A missing profile, no readable attack or an unknown maximum health gives 0.
            if (profile == null || !profile.Known || !profile.HasReadableAttack ||
                self.MaxHealth <= 0f)
            {
                return 0f;
            }
            // The armor-reduced hit is raised by 30%: 40 becomes 52, which against maximum health
            // 200 is 0.26.
            float worst = CombatThreatEstimator.ArmorReduced(profile.HitAtLevel, self.Armor) * 1.3f;
            return worst / self.MaxHealth;
        }

        // --- acting on an order ------------------------------------------

        private void ApplyOrder(double now, in BossSelf self, in BossCommander commander,
                                in BossFightOrder order)
        {
            // The bow window follows the order on every tick. Closing it calls the world only when
            // it is open.
            BowLease(order.BowWindow);
            // A rest order polls the world's rest step on each tick; any other order ends a
            // running rest.
            if (order.Rest)
            {
                RestTick(now);
            }
            else if (restActive)
            {
                StopRest("the director no longer rests");
            }
            // An attack needs a boss in hand or adds to clear. Attacking ends any retreat first.
            if (order.AllowAttack && (haveBoss || clearingAdds))
            {
                if (retreatActive) ClearRetreat();
                // Adds being cleared take the nearest add. A summon blocking the summon retreat is
                // picked through CorneredTarget; otherwise the nearest summon.
                int targetId = clearingAdds ? addId : order.Why ==
                    "cornered_by_summons" ? CorneredTarget() : summonId;
                // A summon target is permitted only when the order asks for one, an id exists and
                // the world grants it.
                if (order.Target == BossTarget.Summon && targetId != 0 &&
                    world is IBossSummonWorld summonWorld &&
                    summonWorld.PermitSummon(targetId, policy.PermitLeaseSeconds))
                {
                    permitActive = true;
                    permitOnBoss = false;
                }
                else if (clearingAdds)
                {
                    // While clearing adds without a granted target, no permit is held.
                    RevokePermit();
                }
                else if (world.Permit(boss.Id, policy.PermitLeaseSeconds))
                {
                    permitActive = true;
                    permitOnBoss = true;
                }
            }
            else
            {
                RevokePermit();
            }
            // Walk-in: a melee-first break-off without a camp pick and with a retreat walk of 0 or
            // less holds its ground instead of retreating.
            bool walkIn = order.Mode == BossMode.Disengage && order.Move == BossMove.AwayFromBoss &&
                          !campPick.Use && posture.MeleeFirst && haveBoss && !boss.Dead &&
                          RetreatWalk(self.Point, boss.Point) <= 0f;
            // A break-off that is not a walk-in asks the world to retreat and marks the retreat as
            // active; otherwise an active retreat is cleared.
            if (order.Mode == BossMode.Disengage && !walkIn)
            {
                world.RequestRetreat(2.5);
                retreatActive = true;
            }
            else if (retreatActive)
            {
                ClearRetreat();
            }
            // Meals are reported to the director either way, so it can count a refused meal.
            if (order.Eat && world.TryEat())
            {
                eats++;
                if (order.Upkeep) upkeepMeals++;
                director.MealEaten();
            }
            else if (order.Eat)
            {
                director.MealRefused(now);
            }

            // The move switch sets a target and a stop distance. No target means no walk this
            // tick.
            CampaignPoint move = CampaignPoint.Unknown;
            float stop = 2f;
            switch (order.Move)
            {
                case BossMove.TowardBoss:
                case BossMove.CloseIn:
                    move = haveBoss ? boss.Point : lastBossPoint;
                    // The stop distance follows the reach: EngageReach 10 stops at 8 m; with a bow
                    // and enough ammo and BowEngageReach 25, at 20 m. It is never less than 2 m.
                    float reach = self.HasBow && self.ShotBudget >= policy.MinAmmoForBow
                        ? Math.Max(fightPolicy.EngageReach, fightPolicy.BowEngageReach)
                        : fightPolicy.EngageReach;
                    stop = Math.Max(2f, reach * 0.8f);
                    // A melee-first posture with a melee weapon stops at MeleeStop; walking into
                    // sight caps it at WalkInStop.
                    if (posture.MeleeFirst && self.HasMelee) stop = fightPolicy.MeleeStop;
                    if (order.IntoSight) stop = Math.Min(stop, fightPolicy.WalkInStop);
                    bool rescue = director.RescueActive && commander.Present;
                    // Outside a rescue, a boss beyond the leash is not followed. The first moment
                    // outside is stamped (at least 0.001) for the 60 s limit in FightStep.
                    if (move.Known && altarPoint.Known && !rescue &&
                        BossArena.OutsideLeash(altarPoint.DistanceTo(move), policy))
                    {
                        if (outsideSince <= 0d) outsideSince = Math.Max(now, 0.001);
                        move = CampaignPoint.Unknown;
                    }
                    else outsideSince = 0d;
                    // Only the close-in walk is slanted beside the boss.
                    if (order.Move == BossMove.CloseIn && move.Known)
                    {
                        move = SlantedPoint(self.Point, move, now);
                    }
                    break;
                case BossMove.AwayFromBoss:
                    // The camp break-off wins over the plain retreat. A walk-in stays put.
                    if (campPick.Use)
                    {
                        move = campPick.Target;
                        stop = 4f;
                    }
                    else if (walkIn)
                    {
                        move = CampaignPoint.Unknown;
                    }
                    else
                    {
                        // The retreat plan's target is preferred. Without a plan, a point away
                        // from the boss at the retreat distance is used.
                        CampaignPoint awayTarget = retreatPlan.Kind != BossRetreatKind.None
                            ? retreatPlan.Target
                            : BossArena.AwayPoint(self.Point, haveBoss ? boss.Point : lastBossPoint,
                                RetreatWalk(self.Point, haveBoss ? boss.Point : lastBossPoint));
                        move = awayTarget;
                        stop = 1.5f;
                    }
                    break;
                case BossMove.PressIn:
                    move = haveBoss ? boss.Point : lastBossPoint;
                    stop = fightPolicy.PressInStop;
                    // When the companion is behind a boss that targets the commander, it walks to
                    // the front point between them, stopping within 1 m.
                    if (npcBehindBoss && haveBoss && commander.Present)
                    {
                        CampaignPoint front = BossArena.FrontPoint(boss.Point, commander.Point,
                            fightPolicy.PressInFront);
                        if (front.Known)
                        {
                            move = front;
                            stop = Math.Min(stop, 1f);
                        }
                    }
                    break;
                case BossMove.AwayFromSummons:
                    // Only a way that moves away or sideways is walked. An edge plan leaves no
                    // target.
                    move = summonWay.Kind == BossRetreatKind.Away || summonWay.Kind == BossRetreatKind.Sideways
                        ? summonWay.Target : CampaignPoint.Unknown;
                    stop = 1f;
                    break;
                case BossMove.ToBlindZone:
                    move = BlindZonePoint(self.Point, haveBoss ? boss.Point : lastBossPoint, in commander);
                    stop = 1f;
                    break;
                case BossMove.ToCamp:
                    // Walking to a build site marks it as used.
                    if (campIsSite) siteUsed = true;
                    if (campPick.Use)
                    {
                        move = campPick.Target;
                        stop = 4f;
                    }
                    else if (campPoint.Known)
                    {
                        move = campPoint;
                        stop = 4f;
                    }
                    // Under a volley, a camp more than 16 m off is approached on a slant rather
                    // than in a straight line.
                    if (order.Why == "walk_to_fire_under_volley" && move.Known &&
                        self.Point.DistanceTo(move) > 16f)
                    {
                        move = SlantedPoint(self.Point, move, now);
                    }
                    break;
                case BossMove.OutOfCloud:
                    move = CloudExit(self.Point);
                    stop = 1f;
                    break;
                case BossMove.ToDryGround:
                    // Returns to the last dry point within 40 m. Otherwise it walks 10 m away from
                    // the boss.
                    move = lastDryPoint.Known && self.Point.DistanceTo(lastDryPoint) <= DryGroundReach
                        ? lastDryPoint : BossArena.AwayPoint(self.Point,
                            haveBoss ? boss.Point : lastBossPoint, 10f);
                    stop = 1f;
                    break;
                case BossMove.TowardCommander:
                    move = commander.Present ? commander.Point : CampaignPoint.Unknown;
                    stop = 4f;
                    break;
                case BossMove.TowardAltar:
                    move = altarPoint;
                    stop = 4f;
                    break;
                case BossMove.YieldToCommander:
                    // Steps 3 m aside from the line between the boss and the commander.
                    move = BossArena.Sidestep(self.Point, haveBoss ? boss.Point : lastBossPoint,
                        commander.Point, 3f);
                    stop = 0.8f;
                    break;
            }

            // Runs only when the order asks for it and stamina is above 15%.
            if (order.Move != BossMove.None && move.Known)
            {
                world.MoveTo(move, stop, order.Run && self.StaminaRatio > 0.15f);
            }
            else if (!order.Rest && (order.Mode == BossMode.Heal || order.Eat || walkIn))
            {
                // Healing, eating or a walk-in with nothing to walk to stops the body, unless
                // resting is in progress.
                world.StopMoving();
            }
        }

        /// <summary>The nearest fire within 70 m that does not stand in the
        /// boss's arena; without one a rest site is planned.</summary>
        private void FindRestFire(CampaignPoint near, double now, in BossCommander commander)
        {
            // The next search time is set before the checks, so an early return still waits the
            // full gap.
            nextFireSearch = now + FireSearchGapSeconds;
            // No fire search during fight-through, with rest disabled, without a known position or
            // in a world without camps.
            if (throughTick || !fightPolicy.RestAtFire || !near.Known || !(world is IBossCampWorld sites))
            {
                return;
            }
            bool found = false;
            try
            {
                // The nearest fire within 70 m is used only when it lies at least RestBossClear
                // from the arena centre, or when no centre is known.
                if (sites.TryFindFire(near, 70f, out BossCampFireFacts fact) &&
                    fact.Found && fact.Point.Known &&
                    (!ArenaCentre.Known || !(fact.Point.DistanceTo(ArenaCentre) < fightPolicy.RestBossClear)))
                {
                    campPoint = fact.Point;
                    found = true;
                }
            }
            catch (Exception)
            {
            }
            if (found)
            {
                // A real fire replaces any planned site and clears its tier, minimum and message.
                campIsSite = siteUsed = siteInRangedReach = false;
                siteTier = 0; siteMin = 0f; lastSite = "";
                return;
            }
            // Without a fire, an unverified camp point is forgotten, unless it is a site, came
            // from the board or is in use. A site is then planned.
            if (!campIsSite && !campFromBoard && !restActive) campPoint = CampaignPoint.Unknown;
            PlanRestSite(near, now, in commander);
        }

        // --- the flying boss ------------------------------------------------

        public ModerFight Moder => moder;
        public ModerOrder ModerLastOrder => moderOrder;
        public BossAirFacts ModerAir => moderAir;
        public ModerSelf ModerSelfRead => moderSelf;
        public CampaignPoint ModerStandPoint => moderStand;

        /// <summary>
        /// Clears the flying-boss state so that ModerBegin starts without one; Begin also calls it
        /// directly.
        /// </summary>
        private void ModerReset()
        {
            moder = null;
            moderOrder = default(ModerOrder);
            moderAir = default(BossAirFacts);
            moderSelf = default(ModerSelf);
            moderSelfKnown = moderLeased = moderWalking = false;
            moderSelfNext = moderHarasserNext = moderStandNext = 0d;
            moderHarassers.Clear();
            moderHarasserCount = moderHarasserId = 0;
            moderHarasserDistance = float.PositiveInfinity;
            moderStand = CampaignPoint.Unknown;
        }

        /// <summary>
        /// For a flying boss, credits the harassers into the snapshot's other threats and swaps in
        /// the felt profile when it is known and has a readable attack. Any other boss keeps the
        /// plain profile.
        /// </summary>
        private BossProfile ModerFeltProfile(BossProfile plain, ref BossSelf self)
        {
            BossChainStep step = BossChainData.Find(bossId);
            if (step == null || !step.Flying || !(world is IBossAirWorld air)) return plain;
            ReadHarassers(air);
            // A fresh ModerFight is used only to credit the threats, because the real one is
            // created later in ModerBegin.
            self.OtherThreats = new ModerFight(moderPolicy).CreditedOthers(
                self.OtherThreats, moderHarasserCount, self.HealthRatio);
            try
            {
                BossProfile felt = air.FeltProfile(bossId);
                return felt != null && felt.Known && felt.HasReadableAttack ? felt : plain;
            }
            catch (Exception)
            {
                return plain;
            }
        }

        /// <summary>
        /// Creates the flying-boss fight and refuses it with NoGear, retryable, when no bow is held
        /// or effective arrows fall short of MinStartArrows. Any other boss returns null.
        /// </summary>
        private CampaignPhaseProgress? ModerBegin(in BossSelf self)
        {
            ModerReset();
            BossChainStep step = BossChainData.Find(bossId);
            if (step == null || !step.Flying || !(world is IBossAirWorld air)) return null;
            moder = new ModerFight(moderPolicy);
            moderSelfKnown = ReadModerSelf(air, in self);
            // Arrows count with any refill the air world reports, not only what is carried.
            int arrows = ModerAmmo.Effective(self.Ammo, moderSelf.RefillOn, moderSelf.RefillLeft);
            if (!self.HasBow || arrows < moderPolicy.MinStartArrows)
            {
                string line = HuntBossTexts.Format(text, BossModerTexts.NeedRanged,
                    bossId, moderPolicy.MinStartArrows, self.HasBow ? arrows : 0);
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoGear,
                    HuntText.Detail(line + (self.HasBow ? "" : " (no bow)")), true, 0f, 0));
            }
            return null;
        }

        /// <summary>
        /// Refreshes the air self state every 0.5 s and harassers every 0.4 s, then rewrites other
        /// enemies and bow readiness in the facts for the director.
        /// </summary>
        private void ModerFacts(double now, in BossSelf self, ref BossFightFacts facts)
        {
            if (moder == null || !(world is IBossAirWorld air)) return;
            if (now >= moderSelfNext)
            {
                moderSelfNext = now + ModerSelfGapSeconds;
                moderSelfKnown = ReadModerSelf(air, in self);
            }
            if (now >= moderHarasserNext)
            {
                moderHarasserNext = now + ModerHarasserGapSeconds;
                ReadHarassers(air);
            }
            facts.OtherEnemies = moder.CreditedOthers(facts.OtherEnemies, moderHarasserCount, facts.Hp);
            // Bow readiness uses effective ammo against MinAmmoForBow instead of the plain shot
            // budget.
            facts.BowReady = self.HasBow &&
                !(ModerAmmo.Effective(self.Ammo, moderSelf.RefillOn, moderSelf.RefillLeft) < policy.MinAmmoForBow);
        }

        /// <summary>
        /// Lets the flying-boss fight shape the director's order, or end the fight. Returns a
        /// result only when the fight ends or a withdraw begins.
        /// </summary>
        private CampaignPhaseProgress? ModerShape(double now, in BossSelf self, ref BossFightOrder order)
        {
            if (moder == null || !(world is IBossAirWorld air)) return null;
            if (order.Mode == BossMode.Abort)
            {
                // A stall or outmatched abort that the flying-boss fight blames on cold becomes a
                // freezing give-up. Any other abort is left to OnAbort.
                if ((order.Abort == BossAbortCause.NoProgress || order.Abort == BossAbortCause.Outmatched) &&
                    moder.ColdBlame(now))
                {
                    var freezing = new ModerOrder
                    {
                        Abort = ModerAbort.Freezing,
                        Why = "freezing_" + order.Why
                    };
                    return ModerGiveUp(now, in self, in freezing);
                }
                return null;
            }
            // Air facts are read fresh for a living boss each tick and are default when the read
            // fails.
            moderAir = default(BossAirFacts);
            if (haveBoss && !boss.Dead)
            {
                try
                {
                    if (!air.ReadAir(boss.Id, out moderAir)) moderAir = default(BossAirFacts);
                }
                catch (Exception)
                {
                    moderAir = default(BossAirFacts);
                }
            }
            PlanStand(now, in self);
            bool seen = haveBoss && !boss.Dead && (boss.Visible || boss.Distance <= policy.EngageDistance);
            CampaignPoint bossPoint = haveBoss ? boss.Point : lastBossPoint;
            // Boss maximum health comes from the sighting, else from the profile, else 0.
            float bossMaxHealth = haveBoss && boss.MaxHealth > 0f ? boss.MaxHealth
                : profile != null && profile.MaxHealth > 0f ? profile.MaxHealth : 0f;
            var tickFacts = new ModerTickFacts
            {
                Now = now,
                Order = order,
                BossSeen = seen,
                BossTargetsNpc = haveBoss && boss.TargetsNpc,
                Npc = self.Point,
                Boss = bossPoint,
                Altar = altarPoint,
                BossDistance = haveBoss ? boss.Distance : float.PositiveInfinity,
                BossHp = haveBoss ? boss.HealthRatio : lastBossHp,
                BossMaxHealth = bossMaxHealth,
                Air = moderAir,
                Self = moderSelf,
                Hp = self.HealthRatio,
                Sp = self.StaminaRatio,
                HasBow = self.HasBow,
                HasMelee = self.HasMelee,
                FireKnown = campPoint.Known && !campIsSite,
                Fire = campPoint,
                AtFire = campPoint.Known && !campIsSite && self.Point.DistanceTo(campPoint) <= 8f,
                Harassers = moderHarasserCount,
                HarasserAimedId = moderHarasserId,
                HarasserAimedDistance = moderHarasserDistance,
                HighGround = moderStand
            };
            // The self state copied from the air read has its ammo replaced with the current body
            // reading.
            tickFacts.Self.Ammo = self.Ammo;
            moderOrder = moder.Step(in tickFacts);
            if (moderOrder.Abort != ModerAbort.None)
            {
                return ModerGiveUp(now, in self, in moderOrder);
            }
            // An unshaped order passes through untouched.
            if (!moderOrder.Shaped) return null;
            // A harasser target turns off the attack on the boss; its permit is granted in
            // ModerApply.
            order.AllowAttack = moderOrder.AllowAttack && !moderOrder.HarasserTarget;
            // A walk from the flying-boss fight cancels the director's walk, so ModerApply walks
            // alone.
            if (moderOrder.Move != ModerMove.None) order.Move = BossMove.None;
            return null;
        }

        /// <summary>
        /// Renews the air lease, permits a harasser when aimed at one, and walks or stops as the
        /// flying-boss order says.
        /// </summary>
        private void ModerApply(double now, in BossSelf self, in BossFightOrder order)
        {
            if (moder == null || !(world is IBossAirWorld air)) return;
            try
            {
                // The weapon and cone lease runs for 1.5 s and is renewed on every tick.
                air.SetAirLease(moderOrder.Weapon, moderOrder.Cone, ModerLeaseSeconds);
                moderLeased = true;
            }
            catch (Exception)
            {
            }
            if (!moderOrder.Shaped)
            {
                moderWalking = false;
                return;
            }
            bool fightWalks = order.Move != BossMove.None;
            // A granted harasser permit marks a permit as held, so RevokePermit releases it later.
            if (moderOrder.HarasserTarget && moderHarasserId != 0)
            {
                bool permitted;
                try
                {
                    permitted = air.PermitHarasser(moderHarasserId, policy.PermitLeaseSeconds);
                }
                catch (Exception)
                {
                    permitted = false;
                }
                if (permitted) permitActive = true;
            }
            switch (moderOrder.Move)
            {
                case ModerMove.None:
                    // Stops only a walk this layer started, and only when the fight order has no
                    // walk of its own.
                    if (moderWalking && !fightWalks) world.StopMoving();
                    break;
                case ModerMove.StandAtFire:
                    world.StopMoving();
                    break;
                default:
                    if (retreatActive) ClearRetreat();
                    // Side steps are checked for a usable walk; other walks go to the given
                    // target.
                    CampaignPoint target = moderOrder.Move != ModerMove.SideStep
                        ? moderOrder.Target
                        : CheckedSideStep(self.Point, moderOrder.Target);
                    if (target.Known)
                    {
                        world.MoveTo(target, moderOrder.Stop, moderOrder.Run && self.StaminaRatio > 0.15f);
                    }
                    break;
            }
            moderWalking = moderOrder.Move != ModerMove.None && moderOrder.Move != ModerMove.StandAtFire;
        }

        /// <summary>The planned side step when its walk is usable; otherwise,
        /// from the middle of the cone, the step to the other side.</summary>
        private CampaignPoint CheckedSideStep(CampaignPoint from, CampaignPoint planned)
        {
            // Without a walk check, a known plan or an active cone, the planned step is kept.
            if (!(world is IBossWalkCheckWorld walkCheck) || !planned.Known || !moderOrder.Cone.Active)
            {
                return planned;
            }
            try
            {
                if (walkCheck.LegUsable(from, planned, out CampaignPoint settled))
                {
                    return settled.Known ? settled : planned;
                }
                ModerCone cone = moderOrder.Cone;
                // Only from within 1.5 m of the cone's middle is the other side tried; farther
                // out, the planned step is kept.
                if (Math.Abs(ModerConeRules.Lateral(in cone, from.X, from.Z, out float _)) <= 1.5f)
                {
                    int side = Math.Sign(ModerConeRules.Lateral(in cone, planned.X, planned.Z, out float _));
                    CampaignPoint other = ModerConeRules.SideStep(in cone, from, 0,
                        side == 0 ? -1 : -side, moderPolicy, out int _);
                    if (other.Known && walkCheck.LegUsable(from, other, out CampaignPoint otherSettled))
                    {
                        return otherSettled.Known ? otherSettled : other;
                    }
                }
            }
            catch (Exception)
            {
            }
            return planned;
        }

        /// <summary>
        /// Clears the air lease with any weapon, an empty cone and no duration. Without a held
        /// lease, only the flag is cleared.
        /// </summary>
        private void ModerRelease()
        {
            if (!moderLeased || !(world is IBossAirWorld air))
            {
                moderLeased = false;
                return;
            }
            moderLeased = false;
            try
            {
                air.SetAirLease(BossAirWeapon.Any, default(ModerCone), 0d);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gives up on the flying boss as NotReady, retryable, after a withdraw when the boss is
        /// nearer than SafeDistance, in the same way as OnAbort.
        /// </summary>
        private CampaignPhaseProgress ModerGiveUp(double now, in BossSelf self, in ModerOrder mo)
        {
            int hp = (int)Math.Round(lastSelfHp * 100f);
            int bossHp = (int)Math.Round(lastBossHp * 100f);
            // Running out of arrows names arrows as the need; every other cause uses the freezing
            // line.
            string line = mo.Abort == ModerAbort.OutOfArrows
                ? HuntBossTexts.Format(text, BossModerTexts.OutOfArrows, bossId, hp, bossHp,
                    HuntBossTexts.Format(text, NeedArrows))
                : HuntBossTexts.Format(text, BossModerTexts.Freezing, bossId, hp, bossHp);
            string why = mo.Why + (moder != null
                ? "; " + moder.BudgetNote() +
                  (mo.Abort == ModerAbort.Freezing ? "; freezing " + HuntText.F0((float)moder.FreezingSeconds) + " s" : "")
                : "");
            CampaignPhaseProgress progress = CampaignPhaseProgress.Blocked(CampaignBlock.NotReady,
                HuntText.Detail(line + " (" + why + ")"), true, Fraction(), DoneNow());
            lastWhy = mo.Why ?? "";
            if (haveBoss && !boss.Dead && boss.Distance < fightPolicy.SafeDistance)
            {
                stage = BossFightStage.Withdraw;
                pendingAbort = progress;
                withdrawSince = now;
                clearSince = double.NaN;
                RevokePermit();
                ReleaseHelpers();
                return Running(progress.Detail, Fraction());
            }
            return Terminate(progress);
        }

        /// <summary>
        /// Gives a flying-boss line only in a shaped order without abort: fighting on the ground
        /// with melee, or in the air with ranged. Needed arrows show as ? when unbounded.
        /// </summary>
        private bool ModerStatus(int hp, int bossHp, out string line)
        {
            line = "";
            if (moder == null || !moderOrder.Shaped || moderOrder.Abort != ModerAbort.None) return false;
            if (moder.Phase == BossAirPhase.Grounded && moderOrder.Weapon == BossAirWeapon.Melee)
            {
                line = HuntBossTexts.Format(text, BossModerTexts.Ground, bossId, hp, bossHp);
                return true;
            }
            if (moder.Phase == BossAirPhase.Airborne && moderOrder.Weapon == BossAirWeapon.Ranged)
            {
                line = HuntBossTexts.Format(text, BossModerTexts.Air, bossId, hp, bossHp,
                    moder.EffectiveAmmo,
                    moder.ArrowsNeeded == int.MaxValue
                        ? "?" : moder.ArrowsNeeded.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the phase, reason, budget, side steps and ground windows, plus frost state when the
        /// self read succeeded in a frost biome.
        /// </summary>
        private string ModerNote()
        {
            if (moder == null) return "";
            return "; flying boss " + moder.Phase + " (" + moderOrder.Why + "), " + moder.BudgetNote() +
                (moder.Dodges > 0 ? ", side steps " + moder.Dodges : "") +
                (moder.MeleeWindows > 0 ? ", ground windows " + moder.MeleeWindows : "") +
                (moderSelfKnown && moderSelf.InFrostBiome
                    ? moderSelf.FrostProtected ? ", frost protected"
                      : moderSelf.Freezing ? ", FREEZING" : ", no frost protection"
                    : "");
        }

        /// <summary>
        /// Returns true only when the air world supplies a read. Otherwise it stores a fallback
        /// with the current ammo and an empty ammo name.
        /// </summary>
        private bool ReadModerSelf(IBossAirWorld air, in BossSelf self)
        {
            try
            {
                if (air.ReadModerSelf(out ModerSelf read))
                {
                    moderSelf = read;
                    return true;
                }
            }
            catch (Exception)
            {
            }
            moderSelf = new ModerSelf { Ammo = self.Ammo, AmmoName = "" };
            return false;
        }

        /// <summary>
        /// Counts every harasser reported, and aims at the nearest one with an id that targets the
        /// companion. A throwing read counts none.
        /// </summary>
        private void ReadHarassers(IBossAirWorld air)
        {
            moderHarassers.Clear();
            moderHarasserCount = moderHarasserId = 0;
            moderHarasserDistance = float.PositiveInfinity;
            try
            {
                air.ObserveHarassers(moderHarassers);
            }
            catch (Exception)
            {
                moderHarassers.Clear();
            }
            moderHarasserCount = moderHarassers.Count;
            for (int i = 0; i < moderHarassers.Count; i++)
            {
                BossHarasserSighting sighting = moderHarassers[i];
                if (sighting.Id != 0 && sighting.TargetsNpc && sighting.Distance < moderHarasserDistance)
                {
                    moderHarasserId = sighting.Id;
                    moderHarasserDistance = sighting.Distance;
                }
            }
        }

        /// <summary>
        /// Between replans, a reached stand (within 1.5 m) is dropped. Every 3 s, while airborne
        /// and with a walk check, candidates are probed from the ground point and the best usable
        /// one is picked.
        /// </summary>
        private void PlanStand(double now, in BossSelf self)
        {
            if (moder == null || now < moderStandNext)
            {
                if (moderStand.Known && self.Point.DistanceTo(moderStand) <= 1.5f)
                {
                    moderStand = CampaignPoint.Unknown;
                }
                return;
            }
            moderStandNext = now + ModerStandGapSeconds;
            moderStand = CampaignPoint.Unknown;
            if (moder.Phase != BossAirPhase.Airborne || !(world is IBossWalkCheckWorld walkCheck)) return;
            moderCandidates.Clear();
            moderSpots.Clear();
            // A candidate is usable only when its leg is usable and it settles on a known point.
            ModerStand.Candidates(self.Point, moderPolicy, moderCandidates);
            try
            {
                CampaignPoint ground = walkCheck.Ground(self.Point);
                CampaignPoint from = ground.Known ? ground : self.Point;
                foreach (CampaignPoint candidate in moderCandidates)
                {
                    bool usable = walkCheck.LegUsable(from, candidate, out CampaignPoint settled);
                    moderSpots.Add(new ModerStandSpot
                    {
                        Point = settled.Known ? settled : candidate,
                        Usable = usable && settled.Known
                    });
                }
                if (ModerStand.Pick(from, altarPoint, haveBoss ? boss.Point : lastBossPoint,
                                    moderSpots, moderPolicy, out CampaignPoint stand))
                {
                    moderStand = stand;
                }
            }
            catch (Exception)
            {
                moderStand = CampaignPoint.Unknown;
            }
        }

        // --- player-facing texts ------------------------------------------

        public static readonly HuntBossText GiveUpSurvival = new HuntBossText("campaign.boss.fight.giveup.survival", "Здоровье {1}%, лечить нечем: ухожу от «{0}», а не умираю (у него {2}%). Нужно: {3}", "Health {1}%, nothing to heal with: leaving \"{0}\" instead of dying (it has {2}%). Needed: {3}");
        /// <summary>
        /// Arguments: {0} boss, {1} companion health, {2} boss health, {3} the list of needs from
        /// NeedsText.
        /// </summary>
        public static readonly HuntBossText GiveUpOutmatched = new HuntBossText("campaign.boss.fight.giveup.outmatched", "Мне не одолеть «{0}» с таким снаряжением (у него {2}%, у меня {1}%). Нужно: {3}", "I cannot beat \"{0}\" with this gear (it has {2}%, I have {1}%). Needed: {3}");
        public static readonly HuntBossText GiveUpWithdraw = new HuntBossText("campaign.boss.fight.withdraw", "Ухожу от босса «{0}»: здоровье {1}%", "Walking away from boss \"{0}\": health {1}%");
        /// <summary>
        /// {1} is the commander's rounded distance. RescueRun uses the same slot.
        /// </summary>
        public static readonly HuntBossText GiveUpCommander = new HuntBossText("campaign.boss.fight.giveup.commander", "«{0}» опасен для тебя в {1} м от меня, а помочь я не могу — бой прекращаю", "\"{0}\" is a danger to you {1} m from me and I cannot help - calling the fight off");
        public static readonly HuntBossText RescueRun = new HuntBossText("campaign.boss.fight.rescue", "«{0}» пошёл на тебя ({1} м от меня): бегу на помощь", "\"{0}\" went for you ({1} m from me): running to help");
        public static readonly HuntBossText NeedWeapon = new HuntBossText("campaign.boss.need.weapon", "оружие посильнее", "a stronger weapon");
        public static readonly HuntBossText NeedArrows = new HuntBossText("campaign.boss.need.arrows", "больше стрел", "more arrows");
        public static readonly HuntBossText NeedArrowsBetter = new HuntBossText("campaign.boss.need.arrows_better", "стрелы получше", "better arrows");
        public static readonly HuntBossText NeedArmor = new HuntBossText("campaign.boss.need.armor", "броня", "armor");
        public static readonly HuntBossText NeedMeads = new HuntBossText("campaign.boss.need.meads", "лечебная медовуха", "healing mead");
        public static readonly HuntBossText NeedFood = new HuntBossText("campaign.boss.need.food", "еда", "food");
        public static readonly HuntBossText RestWalk = new HuntBossText("campaign.boss.fight.rest.walk", "Иду к костру отдохнуть, пока босс «{0}» далеко: здоровье {1}%", "Walking to the fire to rest while boss \"{0}\" is far: health {1}%");
        public static readonly HuntBossText RestSit = new HuntBossText("campaign.boss.fight.rest.sit", "Отдыхаю у костра, пока босс «{0}» далеко: здоровье {1}%", "Resting by the fire while boss \"{0}\" is far: health {1}%");
        public static readonly HuntBossText NeedCamp = new HuntBossText("campaign.boss.need.camp", "костёр рядом с боем, чтобы отдохнуть", "a fire near the fight to rest by");
        /// <summary>
        /// {2} is the rounded distance from the altar to the rest site.
        /// </summary>
        public static readonly HuntBossText RestBuildWalk = new HuntBossText("campaign.boss.fight.rest.build.walk", "Костра рядом нет: иду подальше от боя ({2} м от алтаря) ставить свой и лечиться: здоровье {1}%", "No fire near: walking away from the fight ({2} m from the altar) to make my own and heal: health {1}%");
        public static readonly HuntBossText RestBuildWork = new HuntBossText("campaign.boss.fight.rest.build.work", "Добываю дерево и камни и ставлю костёр в {2} м от алтаря, пока босс «{0}» далеко: здоровье {1}%", "Gathering wood and stone and making a campfire {2} m from the altar while boss \"{0}\" is far: health {1}%");

        /// <summary>
        /// Passes the key and both language lines to the translation delegate chosen in the
        /// constructor.
        /// </summary>
        private string Translate(in HuntBossText t)
        {
            return text(t.Key, t.Ru, t.En);
        }
    }
}
