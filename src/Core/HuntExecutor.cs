/*
 * Runs one hunt phase as a state machine: Begin is called once, then Tick is called repeatedly.
 * Begin checks the phase, the body and the gates and sets up the search. Each Tick re-checks the
 * gates and vitals, refreshes sightings, accounts for shots and deaths, and then hands off to the
 * search, approach, engage, loot or haul step for the current stage. Search steps walk toward
 * sensed animals, wait at the edge of the simulated area or near resting animals, follow
 * remembered sightings, and plan roaming legs over the search map. Approach and engage steps calm,
 * stalk, flank and step in for a clear line before granting the combat stack a permit. Kills go to
 * the board tally, and their drops are looted at once or queued as owed loot; once Finish stores a
 * terminal result, every later Tick returns it unchanged until Begin runs again.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// One hunt for a named creature and wanted drop. The companion finds the prey by sight, by sense or by
/// searching the land around the base. She walks up to it, stalks or flanks it, and releases the combat
/// stack with a permit. Then she collects the drops and goes on until the amount and the kill goal are
/// reached. A full pack is hauled home. Drops of kills she had to leave behind are kept for a later hunt.
/// </summary>
public sealed class HuntExecutor : ICampaignPhaseExecutor, ICampaignSearchProgress
{
    /// <summary>
    /// Body and perception the hunt acts through. Optional abilities such as sensing, stealth,
    /// tracking, kill credit and the death sweep are found by type tests on this same object, so
    /// one world object can offer any mix of them.
    /// </summary>
    private readonly IHuntWorld world;
    private readonly HuntPolicy policy;
    /// <summary>
    /// When null, no habitat is looked up and the expected drops per kill count as zero, which
    /// leaves the kill budget entirely to HuntDropRules.
    /// </summary>
    private readonly IHuntKnowledge? knowledge;
    /// <summary>
    /// Receives a scouting request from NoneSeen; a null sink or a throwing Request both count as
    /// "nobody to scout".
    /// </summary>
    private readonly IHuntScoutSink? scout;
    /// <summary>
    /// Formats the questions put to the commander; Begin-less construction without a translator
    /// falls back to HuntBossTexts.English.
    /// </summary>
    private readonly CampaignTextTranslate text;

    // Without a clock the session time of the context is used.
    private readonly Func<double>? clock;

    /// <summary>
    /// A non-null search world makes the hunt roam: Begin sets roam from it, and it supplies the
    /// spawn interval, tier lookups, spotting, simulated-area tests and ground water depth.
    /// </summary>
    private readonly IHuntSearchWorld? search;
    /// <summary>
    /// Takes a full pack home. Without it, a full pack while roaming ends the hunt as InventoryFull
    /// instead of entering the Haul stage.
    /// </summary>
    private readonly IHuntHaul? haul;
    private readonly HuntSearchPolicy searchPolicy;
    /// <summary>
    /// Search map of covered cells, planned legs, spotted places and unreachable cells. It is
    /// prepared once per Begin around the base, or around the body when no base is known.
    /// </summary>
    private readonly HuntSearchMap map = new();
    private readonly List<HuntSighting> spotBuffer = new(8);
    /// <summary>
    /// Ids already reported to the map as seen, so each animal marks the map once; growth stops at
    /// 512 ids.
    /// </summary>
    private readonly HashSet<int> seenIds = new();
    private bool roam;
    private bool hauling;
    /// <summary>
    /// Current roaming leg; default means no leg. It is cleared whenever another activity such as
    /// sensing, an edge wait or a target takes over movement.
    /// </summary>
    private HuntLeg leg;
    /// <summary>
    /// Time at which legBest last improved; RoamStep declares the leg stuck when this is older than
    /// StuckSeconds.
    /// </summary>
    private double legBestAt;
    /// <summary>
    /// Earliest time of the next far spot query in ObserveSearch, spaced by SpotIntervalSeconds.
    /// </summary>
    private double nextSpot;
    /// <summary>
    /// Closest distance to the leg target reached so far; it only moves when progress beats it by
    /// StuckProgressMeters.
    /// </summary>
    private float legBest;
    /// <summary>
    /// Starts at negative infinity so LastTickAt shows that no tick has run yet.
    /// </summary>
    private double lastTickAt = double.NegativeInfinity;
    /// <summary>
    /// Kill goal read from the board at Begin. Zero or less means no goal, in which case
    /// KillsReached is true and the kill budget limits the hunt instead.
    /// </summary>
    private int killGoal;
    private int ownKills;
    /// <summary>
    /// Number of times the search moved on after MaxFailedChases failures in a row. A credited kill
    /// resets it through NoteKillPlace.
    /// </summary>
    private int relocations;
    /// <summary>
    /// Kills whose death was not confirmed as the companion's own, or whose prey type differed from
    /// the subject.
    /// </summary>
    private int killCreditMisses;
    private string habitat = "";

    // Kills whose drops are still to be collected, oldest first.
    private readonly List<OwedLootEntry> owedLoot = new(4);

    /// <summary>
    /// Kill count and collected units per item. The looter writes to the same instance, so
    /// Units(item) reflects what was picked up.
    /// </summary>
    private readonly HuntDropLedger ledger = new();
    /// <summary>
    /// Tracks health and stamina across ticks; Update returning true ends the hunt as NotReady.
    /// </summary>
    private readonly HuntVitalsGate vitals = new();
    /// <summary>
    /// Everything seen at the last observation, rebuilt by ObserveIfDue with invalid entries
    /// removed; IndexOf and the choosers read it.
    /// </summary>
    private readonly List<HuntSighting> sightings = new(32);
    private readonly HashSet<int> visibleIds = new();
    /// <summary>
    /// Expiry time per rested animal. It is kept in step with blacklist: RestAnimal adds to both,
    /// and expiry, clear-shot release and ResetState remove from both.
    /// </summary>
    private readonly Dictionary<int, double> blacklistUntil = new();
    /// <summary>
    /// Set of rested ids handed to the choosers so these animals are skipped.
    /// </summary>
    private readonly HashSet<int> blacklist = new();
    /// <summary>
    /// Scratch list that the world fills with the target's drop table in BeginTarget.
    /// </summary>
    private readonly List<HuntDropRow> rows = new(8);
    /// <summary>
    /// Items expected from the current target: its drop table plus the wanted item. The looter
    /// collects these, and owed loot entries copy them.
    /// </summary>
    private readonly HashSet<string> tableItems = new(StringComparer.Ordinal);

    // Deaths taken from the world's sweep on each tick.
    private readonly List<HuntDeath> deathBuffer = new(4);
    private string lastDetail = "";
    private string cancelReason = "";

    // Shot accounting: every released attack counts one shot; once the resolve time has passed, a drop of
    // the target's health since the release decides hit or miss.
    private readonly List<HuntShot> shots = new(16);
    /// <summary>
    /// Health ratio of the current target as last seen, where 1 means full; shot resolution
    /// compares it with the value stored at release.
    /// </summary>
    private float targetHealth = 1f;
    /// <summary>
    /// Why the last engagement was abandoned for lack of released attacks; it is appended to later
    /// give-up details.
    /// </summary>
    private string noShotNote = "";

    // The wanted animals as sensed beyond sight.
    private readonly HuntSenseBook senseBook = new();
    /// <summary>
    /// Shared result of the last sense query; RefreshSense and ReadSenseIfDue both clear and refill
    /// it.
    /// </summary>
    private readonly List<HuntSighting> senseList = new(24);
    private string sensePrefab = "";

    /// <summary>
    /// motionId, motionPoint and motionAt hold the last position sample of the target; NoteMotion
    /// turns two samples into targetSpeed.
    /// </summary>
    int motionId;
    CampaignPoint motionPoint;
    double motionAt;

    /// <summary>
    /// sneakWanted and defendingNow are cleared at the start of every Tick and set by the steps;
    /// Tick then applies sneaking only from this tick's decisions.
    /// </summary>
    private bool sneakWanted;
    private bool sneakOn;
    /// <summary>
    /// True when the target was found in the sense list this tick instead of in sight; ApproachStep
    /// clears it before CalmStep.
    /// </summary>
    private bool targetSensed;
    private bool defendingNow;

    /// <summary>
    /// True while moving in closer because the combat stack has no line to the target; it counts as
    /// keeping the target in sight for the chase.
    /// </summary>
    private bool sightStepping;
    /// <summary>
    /// Start time of the current stretch without a line; a negative value means a line exists.
    /// </summary>
    private double noLineSince = -1;

    /// <summary>
    /// Id of the sensed animal being walked to; zero means no sense walk, and EndSenseWalk resets
    /// it.
    /// </summary>
    private int senseId;
    /// <summary>
    /// Counts each switch to a new sensed animal.
    /// </summary>
    private int senseWalks;
    /// <summary>
    /// Counts sense walks dropped because the distance stopped shrinking.
    /// </summary>
    private int senseGiveUps;
    private int sensedKnown;
    private bool senseWalking;
    private bool senseVisible;
    private bool senseCalmHolding;
    private CampaignPoint sensePoint;
    /// <summary>
    /// Closest distance to the sensed animal so far. Gains beyond SenseStuckMeters move it, add to
    /// senseMetres and restart the stuck timer.
    /// </summary>
    private float senseBest;
    private float senseCost;
    /// <summary>
    /// Total metres of sense-walk progress; SearchMark counts one unit per 10 m of it.
    /// </summary>
    private float senseMetres;
    private float senseDistanceNow;
    private double nextSense;
    private double senseBestAt;
    /// <summary>
    /// Count of admissible wanted animals outside the simulated area at the last sense refresh;
    /// EdgeStep only runs when it is above zero.
    /// </summary>
    private int beyondKnown;
    /// <summary>
    /// Wanted animals of any reach at the last sense refresh; zero starts the empty-world timer in
    /// SearchStep.
    /// </summary>
    private int senseWanted;
    private CampaignPoint beyondPoint;
    /// <summary>
    /// Point on the simulated area's edge toward the nearest out-of-reach animal; it is replanned
    /// every EdgeReplanSeconds.
    /// </summary>
    private CampaignPoint edgePoint;
    private bool edgeWaiting;
    /// <summary>
    /// Set on arrival at the edge point, or when the walk there stops making progress; after that
    /// the companion stands and waits.
    /// </summary>
    private bool edgeArrived;
    private double edgeSince;
    private double edgePlannedAt;
    private double edgeBestAt;
    private float edgeBest;
    private float beyondDistanceNow;
    /// <summary>
    /// Admissible wanted animals inside the area, counted only while no sensed animal was chosen,
    /// so these are the ones the sense book would not hand out.
    /// </summary>
    private int restKnown;
    private CampaignPoint restPoint;
    private bool restWaiting;
    private bool restHolding;
    private double restSince;
    private float restDistanceNow;
    /// <summary>
    /// calmWaiting, stalkHolding and flanking are the three approach holds. Cancel, Abandon,
    /// StopShooting and Terminate all clear them together.
    /// </summary>
    private bool calmWaiting;
    private bool stalkHolding;
    private bool flanking;
    /// <summary>
    /// Set once a flank was tried or refused for this target, so the approach circles at most once
    /// per calm cycle.
    /// </summary>
    private bool flankDone;
    /// <summary>
    /// Start of the current calm wait; CalmStep abandons the target after CalmWaitSeconds.
    /// </summary>
    private double calmSince;
    /// <summary>
    /// Last time the target was seen or sensed. After CalmBlindSeconds without news, a calm wait
    /// treats the animal as calmed.
    /// </summary>
    private double calmKnownAt;
    /// <summary>
    /// Seconds spent holding still while the target faced the companion, summed over ticks and
    /// capped by StalkHoldSeconds.
    /// </summary>
    private double stalkHeld;
    private double stalkTickAt;
    private double flankSince;
    private double nextTrackSense;
    /// <summary>
    /// Until this time the chase counts the target as in sight even though it is not seen. It is
    /// set when a blind calm wait resumes, so the projected walk is not cut short.
    /// </summary>
    private double blindUntil;
    /// <summary>
    /// Calm waits started for the current target; MaxCalmWaits caps it, after which bolting no
    /// longer stops the approach.
    /// </summary>
    private int calmWaitsTarget;
    /// <summary>
    /// Id whose sense-walk calm window started at senseCalmSince. Because it stays set, the window
    /// runs only once per animal and the walk resumes when it ends.
    /// </summary>
    private int senseCalmId;
    private float flankX;
    private float flankZ;
    /// <summary>
    /// Whether the chosen sensed animal is stalkable and bolting at the last refresh.
    /// </summary>
    private bool senseAlerted;
    private double sightWindowEnd;
    /// <summary>
    /// Next time ReleaseClearShots prunes stale soft-rest entries; the prune runs every 30 s or
    /// whenever more than 16 entries pile up.
    /// </summary>
    private double nextSoftPrune;
    /// <summary>
    /// Target id whose sight-step window is open. A new id opens a fresh window of
    /// SightStepMaxSeconds.
    /// </summary>
    private int sightStepId;
    private int senseMotionId;
    private CampaignPoint senseMotionPoint;
    private double senseMotionAt;
    private HuntSighting senseSighting;
    private HuntRiskClass senseRisk;
    /// <summary>
    /// Context of the running phase; null before Begin and after ResetState, when Now falls back to
    /// zero without a clock.
    /// </summary>
    private CampaignContext? context;
    private bool begun;
    /// <summary>
    /// Stored final result. When set, TickCore returns it unchanged and Active is false.
    /// </summary>
    private CampaignPhaseProgress? terminal;
    /// <summary>
    /// Requested amount clamped to 1..100000. baseDone is what earlier runs already confirmed, so
    /// this run needs amount minus baseDone units.
    /// </summary>
    private int amount;
    private int baseDone;
    private int attemptNo;
    private HuntStage stage;
    /// <summary>
    /// Collects drops around a kill point into the shared ledger; LootStep steps it and
    /// KeepOwedLoot reads its current place.
    /// </summary>
    private readonly HuntLooter looter;
    private HuntSighting target;
    private HuntRiskClass targetRisk;
    /// <summary>
    /// Last known position of the target; the approach walks here when the target is out of sight.
    /// </summary>
    private CampaignPoint lastTargetPoint;
    private double nextObserve;
    private double searchStart;
    /// <summary>
    /// Time the body state first became unreadable; zero means readable. TickCore ends the hunt
    /// after 5 s of it.
    /// </summary>
    private double invalidSince;
    /// <summary>
    /// Kill limit when there is no kill goal, computed at Begin from the remaining amount and the
    /// expected drops per kill.
    /// </summary>
    private int killBudget;
    private int failedChases;
    /// <summary>
    /// Failed chases since the last credited kill or relocation. Reaching MaxFailedChases relocates
    /// or gives up.
    /// </summary>
    private int failedInRow;
    private int chases;
    /// <summary>
    /// Whether the combat stack currently holds a permit for the target; RevokePermit only calls
    /// the world when this is set.
    /// </summary>
    private bool permitActive;
    /// <summary>
    /// Time of the last released attack, or of the moment engagement or a sight step started. Shot
    /// patience is measured from it.
    /// </summary>
    private double lastReleaseAt;
    /// <summary>
    /// AttacksReleased value last seen during engagement, used to notice a new release.
    /// </summary>
    private int releasedSeen;
    /// <summary>
    /// AttacksReleased baseline for shot logging, taken at Begin so earlier attacks are not logged.
    /// </summary>
    private int shotsSeen;
    /// <summary>
    /// Missed shots since the last kill; reaching MaxMissedShots ends the hunt as GaveUp.
    /// </summary>
    private int missedSinceKill;
    /// <summary>
    /// Id the world is asked to track; the choosers receive it so the tracked animal is preferred
    /// or allowed.
    /// </summary>
    private int trackedId;
    /// <summary>
    /// Shot count when the current chase began; more shots than this tell the chase that the animal
    /// has been shot at.
    /// </summary>
    private int shotsAtChase;
    private double beganAt;
    /// <summary>
    /// Drop items per prefab, cached from BeginTarget for up to 16 prefabs, so stray kills reported
    /// by the death sweep get a loot list.
    /// </summary>
    private readonly Dictionary<string, string[]> tableByPrefab = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Wanted animals noticed beyond the simulated area, capped at 64 ids and reported in progress
    /// texts.
    /// </summary>
    private readonly HashSet<int> outOfReach = new();
    /// <summary>
    /// Start of the stretch in which sensing found no wanted animal at all; a negative value means
    /// the timer is off.
    /// </summary>
    private double senseEmptySince = -1d;
    /// <summary>
    /// Compass eighth from the companion to the nearest out-of-reach animal, 0 for north clockwise
    /// to 7; -1 when no edge wait is active.
    /// </summary>
    private int beyondDirection = -1;
    /// <summary>
    /// Measured target speed in m/s; NaN until two position samples at least 0.4 s apart exist.
    /// </summary>
    private float targetSpeed = float.NaN;
    private double senseCalmSince = -1d;
    /// <summary>
    /// Soft rests: ids rested with a start time, which ReleaseClearShots may lift early once a calm
    /// clear bow shot appears.
    /// </summary>
    private readonly Dictionary<int, double> softRest = new();
    /// <summary>
    /// Reused list returned by Mates; its contents are only valid until the next Mates call.
    /// </summary>
    private readonly List<HuntSighting> mateBuffer = new(8);
    private string subject = "";
    private string item = "";
    /// <summary>
    /// Chase watchdog that judges progress toward the target; its verdict other than Continue
    /// abandons the target.
    /// </summary>
    private readonly HuntChase chase = new();
    /// <summary>
    /// Recent admissible sightings with their age, used to walk back to where the prey was last
    /// seen.
    /// </summary>
    private readonly HuntSightMemory memory = new();

    /// <summary>
    /// Validates the world and both policies up front and throws on a null world or an invalid
    /// policy. Every other dependency is optional and is checked for null at its use.
    /// </summary>
    public HuntExecutor(IHuntWorld world, HuntPolicy? policy = null, IHuntKnowledge? knowledge = null, IHuntScoutSink? scout = null, CampaignTextTranslate? translate = null, Func<double>? clock = null, IHuntSearchWorld? search = null, IHuntHaul? haul = null, HuntSearchPolicy? searchPolicy = null)
    {
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        this.policy = policy ?? new HuntPolicy();
        if (!this.policy.Valid)
        {
            throw new ArgumentException("Invalid hunt policy.", nameof(policy));
        }
        this.searchPolicy = searchPolicy ?? new HuntSearchPolicy();
        if (!this.searchPolicy.Valid)
        {
            throw new ArgumentException("Invalid hunt search policy.", nameof(searchPolicy));
        }
        this.knowledge = knowledge;
        this.scout = scout;
        text = translate ?? HuntBossTexts.English;
        this.clock = clock;
        this.search = search;
        this.haul = haul;
        // The looter gets the same ledger instance, so its pickups show up in Status and Fraction.
        looter = new HuntLooter(this.policy, ledger);
    }

    public bool Roaming => roam;

    public HuntSearchMap SearchMap => map;

    public HuntLeg CurrentLeg => leg;

    public int KillGoal => killGoal;

    public int OwnKills => ownKills;

    public int Relocations => relocations;

    public int UncreditedKills => killCreditMisses;

    public int TallyUnsaved { get; private set; }

    public int OtherPreyKills { get; private set; }

    public int DeferredLoots { get; private set; }

    public int OwedLootCount => owedLoot.Count;

    public int OutOfReachSeen => outOfReach.Count;

    public bool SenseWalking => senseWalking;

    public int SenseWalks => senseWalks;

    public int SenseGiveUps => senseGiveUps;

    public int SensedKnown => sensedKnown;

    /// <summary>
    /// Path cost to the sensed animal as reported by the sense book, shown only while a sense walk
    /// is running.
    /// </summary>
    public float SensePathMeters => senseWalking ? senseCost : 0f;

    public HuntSenseBook SenseBook => senseBook;

    public bool EdgeWaiting => edgeWaiting;

    public int BeyondKnown => beyondKnown;

    public int EdgeWaits { get; private set; }

    /// <summary>
    /// Unknown unless an edge wait is active, so callers never see a stale edge point.
    /// </summary>
    public CampaignPoint EdgePoint => edgeWaiting ? edgePoint : CampaignPoint.Unknown;

    public bool RestHolding => restHolding;

    public int RestKnown => restKnown;

    public int RestWaits { get; private set; }

    public bool CalmWaiting => calmWaiting;

    public int CalmWaits { get; private set; }

    public int CalmResumes { get; private set; }

    public int StalkHolds { get; private set; }

    public int Flanks { get; private set; }

    public bool Flanking => flanking;

    public bool Sneaking => sneakOn;

    public float TargetSpeed => targetSpeed;

    public int LootGuards { get; private set; }

    public int HerdFlanks { get; private set; }

    public int StrayKills { get; private set; }

    public int GoalStops { get; private set; }

    public bool SightStepping => sightStepping;

    public int SightSteps { get; private set; }

    public int SightStepGiveUps { get; private set; }

    public int ClearShotReleases { get; private set; }

    /// <summary>
    /// A number that grows with search work, for callers that watch whether the search moves on.
    /// For example, 3 checked places, 2 legs and 47 sensed metres give 3 + 2 + 4 = 9.
    /// </summary>
    public int SearchMark => map.Checked + map.Legs + (int)(senseMetres / 10f);

    /// <summary>
    /// An injected clock takes precedence over the context's session time; with neither available,
    /// time reads as zero.
    /// </summary>
    private double Now
    {
        get
        {
            if (clock != null)
            {
                return clock();
            }
            return context == null ? 0d : context.NowSeconds;
        }
    }

    /// <summary>
    /// True from a successful Begin until a terminal result is stored or Cancel runs.
    /// </summary>
    public bool Active => begun && !terminal.HasValue;

    public double LastTickAt => lastTickAt;

    public CampaignPhaseKind Kind => CampaignPhaseKind.HuntCreature;

    public HuntStage Stage => stage;

    public HuntDropLedger Ledger => ledger;

    public bool PermitActive => permitActive;

    public int KillBudget => killBudget;

    public string LastDetail => lastDetail;

    public int FailedChases => failedChases;

    public HuntPolicy Policy => policy;

    public IReadOnlyList<HuntShot> Shots => shots;

    public int MissedShots => missedSinceKill;

    /// <summary>
    /// Lists the last 12 shots at most. With 15 logged shots, the loop runs from index 3 to 14, and
    /// a shot still awaiting resolution reads "pending".
    /// </summary>
    public string ShotReport()
    {
        if (shots.Count == 0)
        {
            return "";
        }
        List<string> parts = new(12);
        for (int i = Math.Max(0, shots.Count - 12); i < shots.Count; i++)
        {
            HuntShot shot = shots[i];
            string outcome = shot.Outcome == HuntShotOutcome.Hit ? "hit" : shot.Outcome == HuntShotOutcome.Miss ? "miss" : "pending";
            parts.Add("#" + shot.Number.ToString(CultureInfo.InvariantCulture) + " +" + HuntText.F1((float)shot.AtSeconds) + "s " + HuntText.F0(shot.Distance) + " m draw " + HuntText.F0(shot.Draw * 100f) + "% prey " + HuntText.F1(shot.PreySpeed) + " m/s " + outcome);
        }
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Snapshot for display. Target fields are blanked when no chase is running, and distances use
    /// a floor of 1 m while their activity runs, so zero always means inactive.
    /// </summary>
    public HuntStatus Status
    {
        get
        {
            HuntStatus status = default;
            status.Stage = stage;
            status.Subject = subject;
            status.Item = item;
            // Units still wanted from this run, never below zero. For example, amount 10 with 4
            // done earlier gives 6.
            status.Needed = Math.Max(0, amount - baseDone);
            status.Confirmed = ledger.Units(item);
            status.Kills = ledger.Kills;
            status.Chases = chases;
            status.Shots = shots.Count;
            status.Misses = missedSinceKill;
            status.TargetPrefab = chase.Active ? target.Prefab ?? "" : "";
            status.TargetDistance = chase.Active ? target.Distance : 0f;
            status.TargetRisk = chase.Active ? targetRisk : HuntRiskClass.Harmless;
            status.Roaming = roam;
            status.KillGoal = killGoal;
            status.OwnKills = ownKills;
            status.Checked = map.Checked;
            status.LegDistance = leg.Valid ? leg.Distance : 0f;
            status.OwedLoot = owedLoot.Count;
            status.OutOfReach = outOfReach.Count;
            status.SenseDistance = senseWalking ? Math.Max(1f, senseDistanceNow) : 0f;
            status.SenseVisible = senseWalking && senseVisible;
            status.BeyondDistance = edgeWaiting ? Math.Max(1f, beyondDistanceNow) : 0f;
            status.BeyondDirection = edgeWaiting ? beyondDirection : -1;
            // Covers both kinds of calm hold: waiting on a bolted target during approach, and
            // standing still during a sense walk.
            status.Calming = (calmWaiting && stage == HuntStage.Approach) || (senseWalking && senseCalmHolding);
            // Loot counts as held only while it waits behind an approach or a fight, not while it
            // is collected or between targets.
            status.LootHeld = owedLoot.Count > 0 && (stage == HuntStage.Approach || stage == HuntStage.Engage);
            status.RestDistance = restHolding ? Math.Max(1f, restDistanceNow) : 0f;
            // Earlier confirmed units plus units collected in this run, capped at 100000.
            status.Done = Math.Min(100000, baseDone + status.Confirmed);
            return status;
        }
    }

    /// <summary>
    /// Clears every trace of a previous run before reading the new phase: haul, permit, sneak,
    /// movement and all state. Deaths queued in the sweep before the start are then discarded so
    /// they are not credited to this hunt.
    /// </summary>
    public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
    {
        StopHaul();
        Halt();
        ResetState();
        ForgetOldDeaths();
        // These two checks return without Finish, so no terminal result is stored and later ticks
        // report that the hunt was never begun.
        if (phase == null || context == null)
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, "hunt begin without phase or context", false, 0f, 0);
        }
        if (phase.Kind != CampaignPhaseKind.HuntCreature)
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, "hunt executor got phase kind " + phase.Kind, false, 0f, 0);
        }
        this.context = context;
        subject = phase.Primary;
        item = phase.Item ?? "";
        // Both counts are clamped to 0..100000, and the amount to at least 1. A phase amount of 0
        // therefore asks for one unit.
        amount = Math.Max(1, Math.Min(100000, phase.Amount));
        baseDone = Math.Max(0, Math.Min(100000, phase.AmountDone));
        attemptNo = Math.Max(0, phase.Attempts);
        if (subject.Length == 0)
        {
            return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge, "hunt phase names no creature", false, 0f, 0));
        }
        if (item.Length == 0)
        {
            return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge, "hunt phase names no wanted drop", false, 0f, 0));
        }
        killGoal = HuntKillTally.Goal(context.Board, subject);
        ownKills = HuntKillTally.Count(context.Board, subject);
        // Nothing to do when the earlier confirmed amount covers the request and the kill goal, if
        // any, is met; this check runs before any body or clock check.
        if (baseDone >= amount && KillsReached())
        {
            return Finish(CampaignPhaseProgress.Done("already confirmed " + baseDone + "/" + amount + " " + item + KillsSuffix(), baseDone));
        }
        double now = Now;
        // A negative, infinite or NaN clock blocks the start; TickCore later only waits on NaN or
        // infinity.
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0d)
        {
            return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, "invalid session clock", true, 0f, 0));
        }
        CampaignPhaseProgress? gate = Gate();
        if (gate.HasValue)
        {
            return Finish(gate.Value);
        }
        HuntSelf self = world.Self();
        if (!self.Valid)
        {
            return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified, "body state not readable", true, 0f, baseDone));
        }
        if (self.Dead)
        {
            return Finish(CampaignPhaseProgress.Failed(CampaignBlock.Dead, "died before the hunt", true, 0f, baseDone));
        }
        if (!HuntVitalsGate.MayStart(in self, policy))
        {
            return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, "health " + HuntText.F0(self.HealthRatio * 100f) + "% / stamina " + HuntText.F0(self.StaminaRatio * 100f) + "% below the hunting start marks", true, 0f, baseDone));
        }
        if (!self.HasMelee && !self.HasBow)
        {
            return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.MissingTool, "no usable weapon in hand reach for the hunt", true, 0f, baseDone));
        }
        // A bow alone needs at least one arrow. TrackShots later stops the hunt when such a bow
        // runs dry after shooting.
        if (self.HasBow && !self.HasMelee && self.Ammo < 1)
        {
            return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.MissingTool, "the only weapon is a bow and there is no ammo", true, 0f, baseDone));
        }
        // A full inventory only blocks at the start when no stack of the wanted item exists and
        // there is no search-and-haul pair to take the pack home.
        if (self.FreeSlots < 1 && context.Count(item) == 0 && (search == null || haul == null))
        {
            return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, "no free inventory slot for the drops", true, 0f, baseDone));
        }
        // The budget depends on the remaining units and the known drops per kill. SearchStep only
        // enforces it when there is no kill goal.
        killBudget = HuntDropRules.KillBudget(amount - baseDone, KnownPerKill(), policy);
        begun = true;
        stage = HuntStage.Search;
        searchStart = now;
        nextObserve = 0d;
        beganAt = now;
        // Takes the current attack counter as the baseline, so only attacks released from now on
        // enter the shot log.
        shotsSeen = self.AttacksReleased;
        vitals.Reset();
        roam = search != null;
        if (roam)
        {
            // PrepareSearch reads the context field, so the context must be assigned before
            // roaming is set up.
            PrepareSearch(phase, in self, now);
        }
        // Queues loot kept by earlier hunts of the same creature; the first SearchStep collects it
        // before looking for new prey.
        TakeKeptLoot();
        // The full-pack check for roaming hunts runs after the search map exists, so the hunt can
        // go straight into the Haul stage.
        if (roam && self.FreeSlots < 1 && context.Count(item) == 0)
        {
            return BeginHaul(now, "no free inventory slot");
        }
        return Running("hunting " + subject + " for " + item + " (" + baseDone + "/" + amount + ")" + KillsSuffix() + (roam ? "; island-wide search over " + (habitat.Length > 0 ? habitat : "any land") + " within " + HuntText.F0(map.Radius) + " m" : ""));
    }

    /// <summary>
    /// Derives the habitat from the phase location and the known biomes, then prepares the search
    /// map around the base, or around the body without a base, and marks the current spot as
    /// covered. Failures from the knowledge source or from the spawn interval query fall back to an
    /// empty habitat or a zero interval.
    /// </summary>
    private void PrepareSearch(CampaignPhase phase, in HuntSelf self, double now)
    {
        CampaignContext ctx = context!;
        string biomes = "";
        if (knowledge != null)
        {
            try
            {
                if (knowledge.TryHabitat(subject, out HuntHabitat found) && found != null)
                {
                    biomes = found.Biomes ?? "";
                }
            }
            catch (Exception)
            {
                biomes = "";
            }
        }
        habitat = HuntSearchRules.Habitat(phase.Where, biomes);
        HashSet<string> habitats = HuntSearchRules.HabitatSet(habitat);
        IHuntSearchWorld probe = search!;
        int tier = HuntSearchRules.HabitatTier(habitats, biome => probe.TierOf(biome));
        float interval = 0f;
        try
        {
            interval = probe.SpawnIntervalSeconds(subject);
        }
        catch (Exception)
        {
            interval = 0f;
        }
        // The search centres on the base when one is known, so the radius derived from the
        // distance budget is measured from where that budget is measured.
        CampaignPoint center = ctx.Base.Known ? ctx.Base : self.Point;
        map.Prepare(subject, habitat, center, HuntSearchRules.Radius(ctx.Budget.MaxDistanceFromBase, ctx.Base.Known, searchPolicy), HuntSearchRules.RespawnSeconds(interval, searchPolicy), tier, searchPolicy);
        map.Cover(self.Point, searchPolicy.CoverMeters, now);
    }

    private bool KillsReached()
    {
        // With no goal set, any kill count meets it.
        return killGoal <= 0 || ownKills >= killGoal;
    }

    private string KillsSuffix()
    {
        if (killGoal <= 0)
        {
            return "";
        }
        return "; own kills " + ownKills + "/" + killGoal;
    }

    /// <summary>
    /// Sneaking is decided fresh on every tick. Flags are cleared, the step sets sneakWanted when
    /// it holds or steps in crouched, and sneak is then applied only while the hunt still runs and
    /// the combat stack is not defending.
    /// </summary>
    public CampaignPhaseProgress Tick(float dt)
    {
        sneakWanted = false;
        defendingNow = false;
        CampaignPhaseProgress progress = TickCore(dt);
        ApplySneak(!terminal.HasValue && begun && sneakWanted && !defendingNow);
        return progress;
    }

    /// <summary>
    /// The order matters: terminal and begin checks, clock, gates, body, vitals, haul, observation,
    /// threat, shot accounting and deaths all come before the stage step, so every step sees fresh
    /// sightings and a credited kill list.
    /// </summary>
    private CampaignPhaseProgress TickCore(float dt)
    {
        if (terminal.HasValue)
        {
            return terminal.Value;
        }
        if (!begun || context == null)
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.NotStarted, cancelReason.Length > 0 ? "hunt tick after cancel (" + cancelReason + ")" : "hunt tick before begin", true, 0f, 0);
        }
        double now = Now;
        // An unusable clock only pauses the hunt; nothing is stored, so the next tick tries again.
        if (double.IsNaN(now) || double.IsInfinity(now))
        {
            return Running("waiting for a valid session clock");
        }
        // The time stamp is recorded before the gates, so a tick that terminates still shows up in
        // LastTickAt.
        lastTickAt = now;
        CampaignPhaseProgress? gate = Gate();
        if (gate.HasValue)
        {
            return Terminate(gate.Value);
        }
        HuntSelf self = world.Self();
        if (!self.Valid)
        {
            if (invalidSince <= 0d)
            {
                // Zero marks "readable", so the start time is kept above zero. At a clock of 0 the
                // stamp becomes 0.001, and the hunt ends once more than 5 s have passed since
                // then.
                invalidSince = Math.Max(now, 0.001);
            }
            if (now - invalidSince > 5d)
            {
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified, "body state unreadable for 5 s", true, Fraction(), DoneNow()));
            }
            return Running("waiting for the body state");
        }
        invalidSince = 0d;
        defendingNow = self.Defending;
        if (self.Dead)
        {
            return Terminate(CampaignPhaseProgress.Failed(CampaignBlock.Dead, "died during the hunt", true, Fraction(), DoneNow()));
        }
        if (vitals.Update(in self, policy))
        {
            return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, "health " + HuntText.F0(self.HealthRatio * 100f) + "% / stamina " + HuntText.F0(self.StaminaRatio * 100f) + "% fell below the hunting marks", true, Fraction(), DoneNow()));
        }
        // While hauling, observation and combat are skipped and only the haul is polled.
        if (stage == HuntStage.Haul)
        {
            return HaulStep(now);
        }
        HuntLimits limits = HuntLimits.From(context);
        ObserveIfDue(now, in self, in limits);
        // A dangerous creature close by ends the hunt before any stage logic can move toward it.
        if (HuntRules.TryFindImminent(sightings, in self, policy, out HuntSighting threat))
        {
            return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.Unsafe, threat.Prefab + " is " + HuntText.F0(threat.Distance) + " m away and dangerous for me", true, Fraction(), DoneNow()));
        }
        // Shots are logged and resolved before the stage step, so a miss limit or an empty quiver
        // ends the hunt before another approach.
        CampaignPhaseProgress? shotStop = TrackShots(now, in self);
        if (shotStop.HasValue)
        {
            return Terminate(shotStop.Value);
        }
        // A kill of the approached target returns the OnKill progress directly; it is a running
        // result, not a terminal one.
        CampaignPhaseProgress? death = ReadDeaths(now, in self, in limits);
        if (death.HasValue)
        {
            return death.Value;
        }
        switch (stage)
        {
            case HuntStage.Search:
            case HuntStage.Walk:
            case HuntStage.Roam:
                return SearchStep(now, in self, in limits);
            case HuntStage.Approach:
                return ApproachStep(now, in self, in limits);
            case HuntStage.Engage:
                return EngageStep(now, in self, in limits);
            case HuntStage.Loot:
                return LootStep(now, in self);
            default:
                return Running("hunt idle");
        }
    }

    /// <summary>
    /// Stops everything and forgets the run. On a "death" cancel, the owed loot is first written to
    /// the board unless Terminate already did so for a Dead result. A Finished stage is left as it
    /// is, so a completed hunt still reads as finished.
    /// </summary>
    public void Cancel(string reason)
    {
        StopHaul();
        Halt();
        calmWaiting = flanking = stalkHolding = false;
        if (reason == "death" && begun && (!terminal.HasValue || terminal.Value.Block != CampaignBlock.Dead))
        {
            KeepOwedLoot();
        }
        if (stage != HuntStage.Finished)
        {
            stage = HuntStage.Idle;
        }
        begun = false;
        EndSenseWalk();
        EndEdgeWait();
        EndRestWait();
        EndSightWalk();
        owedLoot.Clear();
        // Kept short so the follow-up "tick after cancel" text stays readable.
        cancelReason = HuntText.Clip(reason ?? "", 60);
        if (!terminal.HasValue)
        {
            lastDetail = HuntText.Detail("cancelled: " + reason);
        }
    }

    /// <summary>
    /// Returns false only while the combat stack holds a permit, a fight runs, or the looter still
    /// has items pending or is waiting. Every idle, ended or walking state returns true.
    /// </summary>
    public bool IsSafeToLeave()
    {
        if (!begun || terminal.HasValue)
        {
            return true;
        }
        if (permitActive || stage == HuntStage.Engage)
        {
            return false;
        }
        if (stage == HuntStage.Loot && looter.Active && (looter.Pending > 0 || looter.Waiting))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Chooses what to do while no target is engaged, in a fixed priority: owed loot, kill budget,
    /// failed chases, full pack, a visible target, a sense walk, an edge or rest wait, the
    /// empty-world timer, a remembered sighting, roaming, and finally standing and looking.
    /// </summary>
    private CampaignPhaseProgress SearchStep(double now, in HuntSelf self, in HuntLimits limits)
    {
        if (owedLoot.Count > 0)
        {
            return BeginOwedLoot(now, "the shooting is over");
        }
        // The kill budget only applies without a kill goal; with a goal, the hunt goes on until
        // the tally is met.
        if (killGoal <= 0 && ledger.Kills >= killBudget)
        {
            return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.GaveUp, ledger.Kills + " kills gave " + ledger.Units(item) + " of " + (amount - baseDone) + " " + item + "; the kill budget is spent", false, Fraction(), DoneNow()));
        }
        if (failedInRow >= policy.MaxFailedChases)
        {
            // A non-roaming hunt gives up at once. A roaming one relocates until
            // MaxRelocationsWithoutKill is used: with a limit of 2, the first two failures
            // relocate, and the third gives up reporting 3 places.
            if (!roam || relocations >= searchPolicy.MaxRelocationsWithoutKill)
            {
                string places = roam ? " in " + (relocations + 1) + " places without a kill" : "";
                return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.GaveUp, failedInRow + " chases failed (the game runs away or is out of reach)" + places + NoShotSuffix(), false, Fraction(), DoneNow()));
            }
            relocations++;
            failedChases = failedInRow = 0;
            leg = default;
            // Before moving on, the map is told the current place was left, and nearby wanted
            // animals get a soft rest, so the chooser skips them but a clear shot can release them
            // early.
            map.Leave(self.Point, now);
            for (int i = 0; i < sightings.Count; i++)
            {
                HuntSighting seen = sightings[i];
                if (HuntRules.WantedBy(in seen, subject) && seen.Id != 0)
                {
                    RestAnimal(seen.Id, now, searchPolicy.LeaveRestSeconds, true);
                }
            }
            for (int i = 0; i < senseList.Count; i++)
            {
                HuntSighting sensed = senseList[i];
                // Sensed animals within twice the sense radius count as part of the place being
                // left. Their soft-rest entries stop being added at 64.
                if (sensed.Point.DistanceTo(self.Point) <= 2f * policy.SenseRadius)
                {
                    senseBook.Rest(sensed.Id, now, searchPolicy.LeaveRestSeconds);
                    if (sensed.Id != 0 && softRest.Count < 64)
                    {
                        softRest[sensed.Id] = now;
                    }
                }
            }
            EndSenseWalk();
        }
        // Roaming hunts go home when the pack is over weight, or when no slot is free and no stack
        // of the wanted item exists.
        if (roam && (self.Encumbered || (self.FreeSlots < 1 && context!.Count(item) == 0)))
        {
            return BeginHaul(now, self.Encumbered ? "the pack is too heavy" : "no free inventory slot");
        }
        // A visible admissible animal wins over everything below. The approach starts in the same
        // tick, so no tick is spent standing.
        if (HuntRules.TryChoose(sightings, in self, subject, policy, in limits, blacklist, 0, trackedId, out HuntSighting best, out HuntRiskClass risk))
        {
            leg = default;
            BeginTarget(in best, risk, now, in self);
            return ApproachStep(now, in self, in limits);
        }
        // A running sense walk cancels the edge and rest waits and the empty-world timer, because
        // a reachable animal exists.
        CampaignPhaseProgress? sensing = SenseStep(now, in self, in limits);
        if (sensing.HasValue)
        {
            EndEdgeWait();
            EndRestWait();
            senseEmptySince = -1d;
            return sensing.Value;
        }
        CampaignPhaseProgress? edge = EdgeStep(now, in self, in limits);
        if (edge.HasValue)
        {
            return edge.Value;
        }
        // The empty-world timer runs only for a roaming hunt kept inside the simulated area with
        // sensing available, and only while the last sense found no wanted animal of any reach.
        // After EmptySenseSeconds, the hunt ends or asks for help.
        if (roam && limits.KeepInReach && SenseWorld != null && senseWanted == 0)
        {
            if (senseEmptySince < 0d)
            {
                senseEmptySince = now;
            }
            else if (now - senseEmptySince >= searchPolicy.EmptySenseSeconds)
            {
                return EmptyWorld(now);
            }
        }
        else
        {
            senseEmptySince = -1d;
        }
        // A remembered sighting more than 6 m away is walked to before a new leg is planned, so
        // recently seen prey is tried first.
        if (memory.TryNearest(self.Point, subject, visibleIds, blacklist, out HuntSighting remembered, out double age, now) && self.Point.DistanceTo(remembered.Point) > 6f)
        {
            stage = HuntStage.Walk;
            searchStart = now;
            leg = default;
            world.MoveTo(remembered.Point, 5f, false);
            return Running("walking to where " + remembered.Prefab + " was seen " + HuntText.F0((float)age) + " s ago");
        }
        if (roam)
        {
            return RoamStep(now, in self);
        }
        // Without roaming, the companion stands still and looks until SearchSeconds pass, then
        // reports that no prey was seen.
        stage = HuntStage.Search;
        world.StopMoving();
        if (now - searchStart >= policy.SearchSeconds)
        {
            return NoneSeen(in self);
        }
        return Running("looking around for " + subject + " (" + HuntText.F0((float)(now - searchStart)) + "/" + HuntText.F0(policy.SearchSeconds) + " s)");
    }

    /// <summary>
    /// Reports that no prey was seen and asks the scout sink to search. The hunt asks the commander
    /// for help only when no scout took the request and this is at least the third attempt;
    /// otherwise it ends as retryable with no known location.
    /// </summary>
    private CampaignPhaseProgress NoneSeen(in HuntSelf self)
    {
        HuntScoutRequest request = new HuntScoutRequest
        {
            Creature = subject,
            Item = item,
            From = self.Point,
            CheckedRadius = policy.SenseRadius,
            Attempt = attemptNo,
            Reason = "no " + subject + " perceived within " + HuntText.F0(policy.SenseRadius) + " m for " + HuntText.F0(policy.SearchSeconds) + " s"
        };
        request.LastSeen = memory.TryLast(subject, out HuntSighting last) ? last.Point : CampaignPoint.Unknown;
        if (knowledge != null && knowledge.TryHabitat(subject, out HuntHabitat found) && found != null)
        {
            request.Habitat = found.Biomes;
        }
        bool requested = false;
        try
        {
            requested = scout != null && scout.Request(request);
        }
        catch (Exception)
        {
            requested = false;
        }
        string detail = "no " + subject + " in sight within " + HuntText.F0(policy.SenseRadius) + " m" + (requested ? "; scouting requested" : "; nobody to scout") + NoShotSuffix();
        if (!requested && attemptNo >= 2)
        {
            return Terminate(CampaignPhaseProgress.NeedHelp(HuntBossTexts.Format(text, in HuntBossTexts.QuestionNoGame, new object[] { subject }), detail, Fraction(), DoneNow()));
        }
        return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation, detail, true, Fraction(), DoneNow()));
    }

    /// <summary>
    /// Drives roaming legs. On arrival a final leg turns into a dwell at that place, and a leg that
    /// stops making progress marks its cell unreachable. Once the dwell time has passed, a new leg
    /// is planned, and the hunt ends when the map has no place left.
    /// </summary>
    private CampaignPhaseProgress RoamStep(double now, in HuntSelf self)
    {
        if (self.Defending)
        {
            world.StopMoving();
            return Running("searching for " + subject + ": the combat stack is busy, standing");
        }
        if (leg.Valid)
        {
            float toLeg = self.Point.DistanceTo(leg.Target);
            // On arrival at a leg marked Spotted, the spotted marks around it are cleared so the
            // same spot is not planned again.
            if (toLeg <= searchPolicy.ArriveMeters)
            {
                bool final = leg.Final;
                if (leg.Kind == HuntLegKind.Spotted)
                {
                    map.ForgetSpottedNear(leg.Target, policy.SenseRadius);
                }
                leg = default;
                if (final)
                {
                    world.StopMoving();
                    stage = HuntStage.Search;
                    searchStart = now;
                    map.Cover(self.Point, searchPolicy.DwellCoverMeters, now);
                    return Running("searching for " + subject + ": reached the place, looking around; " + Progress());
                }
            }
            else
            {
                // Only progress larger than StuckProgressMeters counts. With legBest 50 and a
                // threshold of 2, reaching 48.5 m does not reset the timer, while 47.9 m does.
                if (toLeg < legBest - searchPolicy.StuckProgressMeters)
                {
                    legBest = toLeg;
                    legBestAt = now;
                }
                else if (now - legBestAt > searchPolicy.StuckSeconds)
                {
                    map.MarkUnreachable(leg.Cell, now);
                    string kind = leg.Kind.ToString().ToLowerInvariant();
                    leg = default;
                    world.StopMoving();
                    stage = HuntStage.Search;
                    // The search start is set back by the dwell time, so the next tick plans a new
                    // leg without dwelling at the stuck spot.
                    searchStart = now - searchPolicy.DwellSeconds;
                    return Running("searching for " + subject + ": the " + kind + " leg made no headway for " + HuntText.F0(searchPolicy.StuckSeconds) + " s, choosing another place; " + Progress());
                }
                stage = HuntStage.Roam;
                world.MoveTo(leg.Target, 2f, false);
                return Running("searching for " + subject + ": " + map.LastWhy + "; " + Progress());
            }
        }
        // The dwell applies only when the stage is not Roam. Arriving at a non-final leg keeps
        // Roam, so the next leg is planned at once.
        if (stage != HuntStage.Roam && now - searchStart < searchPolicy.DwellSeconds)
        {
            world.StopMoving();
            stage = HuntStage.Search;
            return Running("searching for " + subject + ": looking around (" + HuntText.F0((float)(now - searchStart)) + "/" + HuntText.F0(searchPolicy.DwellSeconds) + " s); " + Progress());
        }
        // The last argument is true when the context lacks the FarTravel right, which is passed to
        // the planner as its restriction flag.
        if (!map.TryPlan(self.Point, now, search, out leg, out string why, !context!.Has(CampaignRights.FarTravel)))
        {
            leg = default;
            return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation, "no place left to search for " + subject + ": " + why + "; " + Progress(), true, Fraction(), DoneNow()));
        }
        // Progress tracking for the new leg starts from its planned distance at this moment.
        legBest = leg.Distance;
        legBestAt = now;
        stage = HuntStage.Roam;
        world.MoveTo(leg.Target, 2f, false);
        return Running("searching for " + subject + ": " + why + "; " + Progress());
    }

    private string Progress()
    {
        return "checked " + map.Checked + " places"
            + (killGoal > 0 ? ", own kills " + ownKills + "/" + killGoal : ", got " + DoneNow() + "/" + amount + " " + item)
            + (outOfReach.Count > 0 ? "; " + outOfReach.Count + " seen beyond the simulated area" : "");
    }

    /// <summary>
    /// Sensing is available only when the policy allows sensing all prey and the world implements
    /// IHuntSenseWorld with sensing switched on. A throwing SenseEnabled counts as unavailable, and
    /// the test is repeated on each use.
    /// </summary>
    private IHuntSenseWorld? SenseWorld
    {
        get
        {
            if (!policy.SenseAllPrey || world is not IHuntSenseWorld sense)
            {
                return null;
            }
            try
            {
                return sense.SenseEnabled ? sense : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Refreshes the sense list on its interval and walks toward the chosen sensed animal. It gives
    /// the animal up when progress stalls, stands still while it bolts close by, and hands off to
    /// an approach when a calm herd animal is within flanking distance. It returns null when there
    /// is nothing to walk to, so SearchStep moves on.
    /// </summary>
    private CampaignPhaseProgress? SenseStep(double now, in HuntSelf self, in HuntLimits limits)
    {
        senseCalmHolding = false;
        IHuntSenseWorld? sense = SenseWorld;
        if (sense == null)
        {
            EndSenseWalk();
            return null;
        }
        if (now >= nextSense)
        {
            nextSense = now + policy.SenseIntervalSeconds;
            RefreshSense(sense, now, in self, in limits);
        }
        if (senseId == 0)
        {
            EndSenseWalk();
            return null;
        }
        float distance = self.Point.DistanceTo(sensePoint);
        senseDistanceNow = distance;
        senseWalking = true;
        stage = HuntStage.Walk;
        leg = default;
        // For a roaming hunt the search start is set back by the dwell time, so when the sense
        // walk ends the roam plans a leg at once instead of dwelling.
        searchStart = roam ? now - searchPolicy.DwellSeconds : now;
        if (self.Defending)
        {
            world.StopMoving();
            senseBestAt = now;
            return Running("sensing " + sensePrefab + " " + HuntText.F0(distance) + " m away: the combat stack is busy, standing");
        }
        if (distance < senseBest - policy.SenseStuckMeters)
        {
            // Progress is added to senseMetres. With senseBest 40 and a new distance of 35, 5 m
            // are added and the stuck timer restarts.
            senseMetres += senseBest - distance;
            senseBest = distance;
            senseBestAt = now;
        }
        else if (now - senseBestAt > policy.SenseStuckSeconds)
        {
            // The sense book rests the stalled animal for SenseRestSeconds, so the next refresh
            // picks another one.
            senseBook.Rest(senseId, now, policy.SenseRestSeconds);
            senseGiveUps++;
            string left = sensePrefab;
            EndSenseWalk();
            world.StopMoving();
            stage = HuntStage.Search;
            return Running("the way to the " + left + " I sensed made no headway for " + HuntText.F0(policy.SenseStuckSeconds) + " s: leaving it, choosing another");
        }
        // A sensed animal that is bolting within FlankStartMeters gets a single window of
        // CalmWaitSeconds per id, and the companion stands through it. After the window the walk
        // resumes even if the animal still runs.
        if (senseAlerted && distance <= policy.FlankStartMeters)
        {
            if (senseCalmId != senseId)
            {
                senseCalmId = senseId;
                senseCalmSince = now;
            }
            if (now - senseCalmSince <= policy.CalmWaitSeconds)
            {
                world.StopMoving();
                senseBestAt = now;
                senseCalmHolding = true;
                return Running((senseVisible ? "seeing " : "sensing ") + sensePrefab + " " + HuntText.F0(distance) + " m away running: standing still until it calms down (" + HuntText.F0((float)(now - senseCalmSince)) + "/" + HuntText.F0(policy.CalmWaitSeconds) + " s)" + (roam ? "; " + Progress() : ""));
            }
        }
        // A calm herd animal within flanking distance becomes the target. The chase starts with
        // the gap still to close, measured as distance minus engage range, and the approach runs
        // in this tick.
        if (HerdApproach(distance, in self, in limits))
        {
            HuntSighting herdTarget = senseSighting;
            HuntRiskClass herdRisk = senseRisk;
            BeginTarget(in herdTarget, herdRisk, now, in self);
            chase.Begin(herdTarget.Id, now, self.Point, distance, Math.Max(0f, distance - HuntRules.EngageDistanceFor(in self, policy)));
            return ApproachStep(now, in self, in limits);
        }
        // Running is decided from the distance, so long walks run and the last stretch walks.
        world.MoveTo(sensePoint, 5f, HuntRules.UseRunToSensed(distance, in self, policy));
        return Running((senseVisible ? "seeing " : "sensing ") + sensePrefab + " " + HuntText.F0(distance) + " m away" + (senseCost > 0f ? " (way " + HuntText.F0(senseCost) + " m)" : "") + ", walking to it" + (roam ? "; " + Progress() : ""));
    }

    /// <summary>
    /// Refills the sense list, drops invalid entries, and notes wanted animals beyond the simulated
    /// area. It then lets the sense book choose one to walk to and counts the admissible animals
    /// inside and beyond the area for the edge and rest waits.
    /// </summary>
    private void RefreshSense(IHuntSenseWorld sense, double now, in HuntSelf self, in HuntLimits limits)
    {
        senseList.Clear();
        try
        {
            sense.Sense(senseList, subject, item, policy.SenseMaxAnimals);
        }
        catch (Exception)
        {
            senseList.Clear();
        }
        for (int i = senseList.Count - 1; i >= 0; i--)
        {
            HuntSighting sensed = senseList[i];
            if (!sensed.Valid)
            {
                senseList.RemoveAt(i);
            }
            else if (limits.KeepInReach && sensed.Unsimulated)
            {
                NoteOutOfReach(in sensed);
            }
        }
        // Choosing a different animal restarts the progress tracking. Keeping the same one keeps
        // its best distance, so the stuck timer goes on running.
        if (senseBook.TryChoose(senseList, in self, subject, policy, in limits, blacklist, sense.PathCost, now, senseId, out HuntSighting chosen, out float cost, out HuntRiskClass risk))
        {
            if (chosen.Id != senseId)
            {
                senseId = chosen.Id;
                senseWalks++;
                senseBest = chosen.Distance;
                senseBestAt = now;
            }
            sensePoint = chosen.Point;
            sensePrefab = chosen.Prefab ?? subject;
            senseCost = cost;
            senseVisible = chosen.Visible;
            float speed = float.NaN;
            // Speed comes from two samples of the same animal at least 0.4 s apart. For example, 2
            // m covered in 0.5 s gives 4 m/s; otherwise it stays NaN.
            if (chosen.Id == senseMotionId && senseMotionPoint.Known && now - senseMotionAt >= 0.4)
            {
                speed = (float)(senseMotionPoint.DistanceTo(chosen.Point) / (now - senseMotionAt));
            }
            // The reference sample is only replaced for a new animal or after 0.4 s, so frequent
            // refreshes do not shrink the measuring interval.
            if (chosen.Id != senseMotionId || now - senseMotionAt >= 0.4)
            {
                senseMotionId = chosen.Id;
                senseMotionPoint = chosen.Point;
                senseMotionAt = now;
            }
            senseAlerted = HuntStalkRules.Applies(in chosen, risk, policy) && HuntStalkRules.Bolting(in chosen, speed, policy);
            senseSighting = chosen;
            senseRisk = risk;
        }
        else
        {
            senseId = 0;
            senseAlerted = false;
            senseSighting = default;
        }
        sensedKnown = senseBook.Admissible;
        senseWanted = 0;
        beyondKnown = 0;
        restKnown = 0;
        float nearestBeyond = float.PositiveInfinity;
        float nearestRest = float.PositiveInfinity;
        // A copy with KeepInReach cleared judges animals beyond the area as if they were
        // reachable, so beyondKnown counts animals that only the area limit keeps out.
        HuntLimits unbounded = limits;
        unbounded.KeepInReach = false;
        for (int i = 0; i < senseList.Count; i++)
        {
            HuntSighting sensed = senseList[i];
            // Dead, tamed, player, boss and unwanted entries are skipped; every other wanted
            // animal counts toward senseWanted.
            if (sensed.Dead || sensed.Tamed || sensed.IsPlayer || sensed.IsBoss || !HuntRules.WantedBy(in sensed, subject))
            {
                continue;
            }
            senseWanted++;
            if (!limits.KeepInReach)
            {
                continue;
            }
            if (!sensed.Unsimulated)
            {
                // Reachable animals are counted as resting only when the sense book chose none, so
                // restKnown means animals inside the area that the book currently withholds.
                if (senseId == 0 && HuntRules.Admit(in sensed, in self, subject, policy, in limits, null, 0, true).Accepted)
                {
                    restKnown++;
                    if (sensed.Distance < nearestRest)
                    {
                        nearestRest = sensed.Distance;
                        restPoint = sensed.Point;
                    }
                }
            }
            else if (HuntRules.Admit(in sensed, in self, subject, policy, in unbounded, null, 0, true).Accepted)
            {
                beyondKnown++;
                if (sensed.Distance < nearestBeyond)
                {
                    nearestBeyond = sensed.Distance;
                    beyondPoint = sensed.Point;
                }
            }
        }
        // With nothing found, the points are set to Unknown so EdgeStep and RestStep stand down.
        if (beyondKnown == 0)
        {
            beyondPoint = CampaignPoint.Unknown;
        }
        if (restKnown == 0)
        {
            restPoint = CampaignPoint.Unknown;
        }
    }

    private void EndSenseWalk()
    {
        senseWalking = false;
        senseCalmHolding = false;
        senseId = 0;
        senseDistanceNow = 0f;
    }

    /// <summary>
    /// A herd approach needs a roaming, area-bound hunt with a bow and arrows, a calm chosen animal
    /// that is still the one last sensed, within FlankStartMeters, and stalkable.
    /// </summary>
    private bool HerdApproach(float distance, in HuntSelf self, in HuntLimits limits)
    {
        return policy.CalmHerd && policy.HerdInward && roam && limits.KeepInReach && search != null && self.HasBow && self.Ammo > 0
            && !senseAlerted && senseId != 0 && senseSighting.Id == senseId && distance <= policy.FlankStartMeters
            && HuntStalkRules.Applies(in senseSighting, senseRisk, policy);
    }

    /// <summary>
    /// Handles the case where every known wanted animal stands beyond the simulated area. Reachable
    /// resting animals are waited for first, then the companion walks to the edge toward the
    /// nearest outsider and waits there. After EdgeWaitSeconds it asks the commander for help.
    /// Outside these conditions both waits are cleared and null lets SearchStep go on.
    /// </summary>
    private CampaignPhaseProgress? EdgeStep(double now, in HuntSelf self, in HuntLimits limits)
    {
        if (!roam || !limits.KeepInReach || beyondKnown == 0 || !beyondPoint.Known || search == null || SenseWorld == null)
        {
            EndEdgeWait();
            EndRestWait();
            return null;
        }
        CampaignPhaseProgress? rest = RestStep(now, in self);
        if (rest.HasValue)
        {
            EndEdgeWait();
            return rest.Value;
        }
        // A new edge wait starts its own timer and forces an edge plan on this tick through the
        // negative-infinity plan time.
        if (!edgeWaiting)
        {
            edgeWaiting = true;
            edgeArrived = false;
            edgeSince = now;
            edgePlannedAt = double.NegativeInfinity;
            edgePoint = CampaignPoint.Unknown;
            EdgeWaits++;
        }
        leg = default;
        if (!edgePoint.Known || now - edgePlannedAt >= searchPolicy.EdgeReplanSeconds)
        {
            IHuntSearchWorld probe = search;
            CampaignPoint edge = HuntSearchRules.EdgeToward(self.Point, beyondPoint, (x, z) => probe.Simulated(x, z), 14);
            // When the replanned edge moved more than EdgeArriveMeters, arrival and progress
            // tracking restart for the new point; a small shift keeps them.
            if (!edgePoint.Known || edge.DistanceTo(edgePoint) > searchPolicy.EdgeArriveMeters)
            {
                edgeArrived = false;
                edgeBest = float.PositiveInfinity;
                edgeBestAt = now;
            }
            edgePoint = edge;
            edgePlannedAt = now;
        }
        beyondDistanceNow = self.Point.DistanceTo(beyondPoint);
        beyondDirection = HuntSearchRules.Compass(self.Point, beyondPoint);
        string nearest = HuntText.F0(beyondDistanceNow) + " m " + CompassWord(beyondDirection);
        // The wait limit counts from the start of the edge wait, including the walk to the edge.
        if (now - edgeSince >= searchPolicy.EdgeWaitSeconds)
        {
            string question = HuntBossTexts.Format(text, in HuntBossTexts.QuestionBeyond, new object[] { subject, (int)Math.Round((double)beyondDistanceNow), HuntBossTexts.Direction(text, beyondDirection) });
            return Terminate(CampaignPhaseProgress.NeedHelp(question, "every " + subject + " I know of (" + beyondKnown + ") stands beyond the area the game simulates around the commander and I have no far-travel right: the nearest is " + nearest + "; waited " + HuntText.F0((float)(now - edgeSince)) + " s at the edge; " + Progress() + RestSuffix() + NoShotSuffix(), Fraction(), DoneNow()));
        }
        float toEdge = self.Point.DistanceTo(edgePoint);
        // The walk stops counting progress once arrived, and pauses while the combat stack
        // defends. A walk without progress for StuckSeconds counts as arrived, so the companion
        // waits where it got stuck.
        if (!edgeArrived && toEdge > searchPolicy.EdgeArriveMeters && !self.Defending)
        {
            if (toEdge < edgeBest - searchPolicy.StuckProgressMeters)
            {
                edgeBest = toEdge;
                edgeBestAt = now;
            }
            else if (now - edgeBestAt > searchPolicy.StuckSeconds)
            {
                edgeArrived = true;
            }
            if (!edgeArrived)
            {
                stage = HuntStage.Walk;
                world.MoveTo(edgePoint, 2f, HuntRules.UseRunToSensed(toEdge, in self, policy));
                return Running("every " + subject + " I know of stands beyond the area I may hunt in (nearest " + nearest + "): walking to the edge nearest to them, " + HuntText.F0(toEdge) + " m; " + Progress());
            }
        }
        if (toEdge <= searchPolicy.EdgeArriveMeters)
        {
            edgeArrived = true;
        }
        world.StopMoving();
        stage = HuntStage.Search;
        // The search start is set back by the dwell time so that, when the wait ends, roaming
        // plans at once.
        searchStart = now - searchPolicy.DwellSeconds;
        return Running("every " + subject + " I know of stands beyond the area I may hunt in (nearest " + nearest + "): waiting at the edge " + HuntText.F0((float)(now - edgeSince)) + "/" + HuntText.F0(searchPolicy.EdgeWaitSeconds) + " s; " + Progress());
    }

    private void EndEdgeWait()
    {
        edgeWaiting = false;
        edgeArrived = false;
        edgePoint = CampaignPoint.Unknown;
        beyondDistanceNow = 0f;
        beyondDirection = -1;
    }

    /// <summary>
    /// Holds near reachable animals that the sense book withholds, for up to RestWaitSeconds from
    /// the first such tick. After that it returns null for the rest of the wait, and EdgeStep goes
    /// on to the edge wait. Only EndRestWait restarts the window.
    /// </summary>
    private CampaignPhaseProgress? RestStep(double now, in HuntSelf self)
    {
        if (restKnown == 0 || !restPoint.Known)
        {
            EndRestWait();
            return null;
        }
        if (!restWaiting)
        {
            restWaiting = true;
            restSince = now;
            RestWaits++;
        }
        if (now - restSince >= searchPolicy.RestWaitSeconds)
        {
            restHolding = false;
            restDistanceNow = 0f;
            return null;
        }
        leg = default;
        restHolding = true;
        restDistanceNow = self.Point.DistanceTo(restPoint);
        searchStart = now - searchPolicy.DwellSeconds;
        string nearest = HuntText.F0(restDistanceNow) + " m away (" + HuntText.F0((float)(now - restSince)) + "/" + HuntText.F0(searchPolicy.RestWaitSeconds) + " s); " + Progress();
        if (self.Defending)
        {
            world.StopMoving();
            return Running("the " + subject + " inside the area are resting: the combat stack is busy, standing; " + Progress());
        }
        // The walk starts only beyond RestHoldMeters plus ArriveMeters, which avoids toggling at
        // the boundary. With values 20 and 3, the companion walks only when more than 23 m away.
        if (restDistanceNow > searchPolicy.RestHoldMeters + searchPolicy.ArriveMeters)
        {
            stage = HuntStage.Walk;
            world.MoveTo(restPoint, searchPolicy.RestHoldMeters, HuntRules.UseRunToSensed(restDistanceNow - searchPolicy.RestHoldMeters, in self, policy));
            return Running("the " + subject + " inside the area are resting: going back to within " + HuntText.F0(searchPolicy.RestHoldMeters) + " m of the nearest, " + nearest);
        }
        world.StopMoving();
        stage = HuntStage.Search;
        return Running("the " + subject + " inside the area are resting: waiting near them, the nearest " + nearest);
    }

    private void EndRestWait()
    {
        restWaiting = false;
        restHolding = false;
        restDistanceNow = 0f;
    }

    private string RestSuffix()
    {
        if (restKnown <= 0)
        {
            return "";
        }
        return "; " + restKnown + " more inside the area stayed out of my reach for " + HuntText.F0(searchPolicy.RestWaitSeconds) + " s";
    }

    /// <summary>
    /// Maps a compass eighth, 0 for north and clockwise to 7 for north-west, to words; any other
    /// value reads "away".
    /// </summary>
    private static string CompassWord(int eighth)
    {
        if (eighth >= 0 && eighth <= 7)
        {
            return "to the " + new[] { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" }[eighth];
        }
        return "away";
    }

    /// <summary>
    /// Ends the hunt when sensing found no wanted animal for the empty-sense time. From the third
    /// attempt on it asks the commander; earlier attempts end as retryable.
    /// </summary>
    private CampaignPhaseProgress EmptyWorld(double now)
    {
        string detail = "no " + subject + " anywhere in the loaded world for " + HuntText.F0((float)(now - senseEmptySince)) + " s of searching the area the game keeps around the commander (no far-travel right); " + Progress() + NoShotSuffix();
        if (attemptNo >= 2)
        {
            return Terminate(CampaignPhaseProgress.NeedHelp(HuntBossTexts.Format(text, in HuntBossTexts.QuestionNoGame, new object[] { subject }), detail, Fraction(), DoneNow()));
        }
        return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation, detail, true, Fraction(), DoneNow()));
    }

    /// <summary>
    /// Stops the leg, permit, chase and movement, then asks the haul to start. A Running or Done
    /// answer enters the Haul stage, and HaulStep polls from the next tick. A missing haul, a
    /// refusal or an exception ends the hunt as InventoryFull.
    /// </summary>
    private CampaignPhaseProgress BeginHaul(double now, string why)
    {
        leg = default;
        RevokePermit();
        chase.End();
        world.StopMoving();
        HuntHaulState state = HuntHaulState.Unavailable;
        if (haul != null)
        {
            try
            {
                state = haul.Begin(why);
            }
            catch (Exception)
            {
                state = HuntHaulState.Failed;
            }
        }
        if (state == HuntHaulState.Running || state == HuntHaulState.Done)
        {
            hauling = true;
            stage = HuntStage.Haul;
            searchStart = now;
            return Running("hauling the catch home: " + why + "; " + Progress());
        }
        return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.InventoryFull, why + ": the catch must be taken home first" + (haul == null ? " (no haul is wired for the hunt)" : " (the haul was refused)") + "; " + Progress(), true, Fraction(), DoneNow()));
    }

    /// <summary>
    /// Polls the haul each tick. Done returns to searching with the dwell already passed; any other
    /// state than Running, including a missing haul or an exception, ends the hunt as NotReady.
    /// </summary>
    private CampaignPhaseProgress HaulStep(double now)
    {
        HuntHaulState state;
        try
        {
            state = haul != null ? haul.Poll() : HuntHaulState.Failed;
        }
        catch (Exception)
        {
            state = HuntHaulState.Failed;
        }
        if (state == HuntHaulState.Running)
        {
            return Running("hauling the catch home; " + Progress());
        }
        hauling = false;
        if (state == HuntHaulState.Done)
        {
            stage = HuntStage.Search;
            searchStart = now - searchPolicy.DwellSeconds;
            leg = default;
            return Running("the catch is home; back to the search; " + Progress());
        }
        return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, "the haul home did not finish: the pack is still full; " + Progress(), true, Fraction(), DoneNow()));
    }

    /// <summary>
    /// Cancels only a haul this executor started; exceptions from the haul are swallowed so
    /// teardown continues.
    /// </summary>
    private void StopHaul()
    {
        if (!hauling)
        {
            return;
        }
        hauling = false;
        try
        {
            haul?.Cancel();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Makes the sighting the new target and resets all per-target stalking state. Sensing, edge
    /// and rest waits stop, and sensing refreshes at once when the search resumes. The drop table
    /// plus the wanted item are collected as the items to loot, and the stage switches to Approach.
    /// </summary>
    private void BeginTarget(in HuntSighting best, HuntRiskClass risk, double now, in HuntSelf self)
    {
        target = best;
        targetRisk = risk;
        lastTargetPoint = best.Point;
        chases++;
        targetHealth = best.HealthRatio;
        ResetStalk();
        NoteMotion(best.Id, best.Point, now);
        calmKnownAt = now;
        EndSightWalk();
        sightStepId = 0;
        Track(best.Id);
        shotsAtChase = shots.Count;
        EndSenseWalk();
        EndEdgeWait();
        EndRestWait();
        senseEmptySince = -1d;
        // Zero makes the next SenseStep refresh right away instead of waiting out the interval.
        nextSense = 0d;
        chase.Begin(best.Id, now, self.Point, best.Distance, 0f);
        tableItems.Clear();
        rows.Clear();
        world.DropTable(best.Id, rows);
        for (int i = 0; i < rows.Count; i++)
        {
            if (!string.IsNullOrEmpty(rows[i].Item))
            {
                tableItems.Add(rows[i].Item);
            }
        }
        // The wanted item is always looted, even when the drop table is empty or lacks it.
        tableItems.Add(item);
        // The item list is cached by prefab, up to 16 prefabs, so stray kills found by the death
        // sweep can be looted with the right items.
        if (!string.IsNullOrEmpty(best.Prefab) && tableByPrefab.Count < 16)
        {
            string[] items = new string[tableItems.Count];
            tableItems.CopyTo(items);
            tableByPrefab[best.Prefab] = items;
        }
        stage = HuntStage.Approach;
        searchStart = now;
    }

    /// <summary>
    /// Closes in on the target. It refreshes the target from sightings, checks it is still
    /// admissible, runs the calm and stalk holds for stalkable prey, and feeds the chase watchdog.
    /// It grants a permit once in range, steps in for a clear line when needed, and otherwise walks
    /// toward the last known point.
    /// </summary>
    private CampaignPhaseProgress ApproachStep(double now, in HuntSelf self, in HuntLimits limits)
    {
        int index = IndexOf(target.Id);
        bool seen = index >= 0;
        if (seen)
        {
            target = sightings[index];
            lastTargetPoint = target.Point;
            targetHealth = target.HealthRatio;
            HuntVerdict admit = HuntRules.Admit(in target, in self, subject, policy, in limits, null, trackedId, false);
            // A target that merely went out of sight stays; any other rejection drops it with a
            // long rest.
            if (!admit.Accepted && admit.Reason != HuntReject.NotVisible)
            {
                return Abandon(now, "target no longer admissible: " + admit.Reason, true);
            }
        }
        float distance = seen ? target.Distance : self.Point.DistanceTo(lastTargetPoint);
        float engageAt = HuntRules.EngageDistanceFor(in self, policy);
        if (seen)
        {
            calmKnownAt = now;
        }
        targetSensed = false;
        bool stalkable = HuntStalkRules.Applies(in target, targetRisk, policy);
        if (stalkable)
        {
            CampaignPhaseProgress? calm = CalmStep(now, in self, in limits, seen, ref distance, engageAt);
            if (calm.HasValue)
            {
                return calm.Value;
            }
            // Stalking runs only while the target is known this tick, not bolting, not already in
            // permit range, and the combat stack is not defending.
            if ((seen || targetSensed) && !HuntStalkRules.Bolting(in target, targetSpeed, policy) && !self.Defending && !HuntRules.ShouldPermit(in target, in self, policy))
            {
                CampaignPhaseProgress? stalk = StalkStep(now, in self, in limits, distance, engageAt);
                if (stalk.HasValue)
                {
                    return stalk.Value;
                }
            }
        }
        // A missing line counts only when sight-stepping is enabled, the stack is idle, the target
        // is close to stopping distance (within 1.5 m beyond it), and a stalkable target is not
        // bolting.
        bool noLine = policy.SightStep && !self.Defending
            && (seen ? !target.Visible : targetSensed)
            && distance <= HuntRules.StopDistance(in self, policy) + 1.5f
            && (!stalkable || !HuntStalkRules.Bolting(in target, targetSpeed, policy));
        double noLineFor = NoLineFor(noLine, now);
        // Sight stepping and the blind-follow window also count as in sight, so the chase does not
        // give up during these deliberate moves.
        bool inSight = (seen && target.Visible) || targetSensed || sightStepping || (!seen && now < blindUntil);
        // The last argument tells the chase whether any shot was released during this chase.
        HuntChaseVerdict verdict = chase.Update(now, distance, inSight, self.Point, policy, false, engageAt, shots.Count > shotsAtChase);
        if (verdict != HuntChaseVerdict.Continue)
        {
            return Abandon(now, "chase abandoned: " + verdict, false);
        }
        if (!noLine)
        {
            sightStepping = false;
        }
        // The permit goes out only for a target seen in this tick and only while the stack is
        // idle. A refusal drops the target with a long rest.
        if (seen && HuntRules.ShouldPermit(in target, in self, policy) && !self.Defending)
        {
            if (!world.Permit(target.Id, policy.PermitLeaseSeconds))
            {
                return Abandon(now, "the combat stack refused the target", true);
            }
            permitActive = true;
            stage = HuntStage.Engage;
            lastReleaseAt = now;
            // Attack counting and shot patience start from the moment of the permit.
            releasedSeen = self.AttacksReleased;
            world.StopMoving();
            return Running("engaging " + target.Prefab + " at " + HuntText.F0(target.Distance) + " m" + (engageAt > policy.EngageDistance ? " (bow range)" : ""), Fraction());
        }
        if (noLine && noLineFor >= policy.SightStepGraceSeconds)
        {
            CampaignPhaseProgress? step = SightStep(now, in self, distance, "no clear line to the " + (target.Prefab ?? subject), false);
            if (step.HasValue)
            {
                return step.Value;
            }
        }
        if (!self.Defending)
        {
            bool run = seen ? HuntRules.UseRun(in target, in self, policy, false) : HuntRules.UseRunToLastSeen(in target, distance, in self, policy);
            // With a bow and calm waits left, QuietRun may turn a run into a walk, so the prey is
            // not startled.
            if (stalkable && self.HasBow && self.Ammo > 0 && calmWaitsTarget < policy.MaxCalmWaits)
            {
                run = HuntStalkRules.QuietRun(run, distance, policy);
            }
            world.MoveTo(lastTargetPoint, HuntRules.StopDistance(in self, policy), run);
        }
        return Running((seen ? "approaching " : "going to where I saw ") + target.Prefab + " " + HuntText.F0(distance) + " m", Fraction());
    }

    /// <summary>
    /// Keeps a stalkable target from being chased while it bolts. It updates the target from
    /// sensing when it is out of sight, starts a calm wait when the target bolts, and ends the wait
    /// when the target calms or has been unknown for CalmBlindSeconds. It drops the target when the
    /// wait times out and switches to another calm visible animal if one appears. Null means the
    /// approach continues.
    /// </summary>
    private CampaignPhaseProgress? CalmStep(double now, in HuntSelf self, in HuntLimits limits, bool seen, ref float distance, float engageAt)
    {
        bool known = seen;
        if (!seen && TrySensedTarget(now, in self, out HuntSighting sensed, out bool fresh))
        {
            target = sensed;
            target.Visible = false;
            lastTargetPoint = sensed.Point;
            distance = self.Point.DistanceTo(sensed.Point);
            if (fresh)
            {
                NoteMotion(sensed.Id, sensed.Point, now);
            }
            known = true;
            calmKnownAt = now;
            targetSensed = true;
            // A sensed target that ran out of the simulated area is dropped for good when the hunt
            // is kept in reach.
            if (limits.KeepInReach && sensed.Unsimulated)
            {
                return Abandon(now, "the " + (target.Prefab ?? subject) + " ran beyond the area the game simulates", true);
            }
        }
        string name = target.Prefab ?? subject;
        bool bolting = HuntStalkRules.Bolting(in target, targetSpeed, policy);
        if (calmWaiting)
        {
            // A target unknown for CalmBlindSeconds is assumed calmed, so the wait ends instead of
            // timing out.
            if (!known && now - calmKnownAt >= policy.CalmBlindSeconds)
            {
                bolting = false;
            }
            if (!bolting)
            {
                if (!known)
                {
                    target.Alerted = false;
                    float gap = self.Point.DistanceTo(lastTargetPoint);
                    // With the target out of sight, the last known point is pushed further along
                    // the line from the companion through it. Speed 3 m/s with BlindFollowMeters
                    // 20 pushes it by 12 m; an unknown speed pushes it by 10 m.
                    if (gap > 0.5f && !float.IsInfinity(gap))
                    {
                        float ahead = float.IsNaN(targetSpeed) ? policy.BlindFollowMeters * 0.5f : Math.Min(policy.BlindFollowMeters, targetSpeed * 4f);
                        float dx = (lastTargetPoint.X - self.X) / gap;
                        float dz = (lastTargetPoint.Z - self.Z) / gap;
                        lastTargetPoint = new CampaignPoint(lastTargetPoint.X + dx * ahead, lastTargetPoint.Y, lastTargetPoint.Z + dz * ahead);
                    }
                    distance = self.Point.DistanceTo(lastTargetPoint);
                    // The blind window lasts distance/2 seconds, at least LostGraceSeconds and at
                    // most BlindFollowSeconds. A 30 m gap gives 15 s within those bounds.
                    blindUntil = now + Math.Min(policy.BlindFollowSeconds, Math.Max(policy.LostGraceSeconds, distance / 2f));
                }
                calmWaiting = false;
                CalmResumes++;
                stalkHeld = 0d;
                flankDone = false;
                flanking = false;
                // The chase restarts from the current distance after a wait, so time spent
                // standing is not judged as a failed chase.
                chase.Begin(target.Id, now, self.Point, distance, Math.Max(0f, distance - engageAt));
                return null;
            }
            if (now - calmSince > policy.CalmWaitSeconds)
            {
                calmWaiting = false;
                return Abandon(now, "the " + name + " did not calm down within " + HuntText.F0(policy.CalmWaitSeconds) + " s", false);
            }
            if (HuntRules.TryChoose(sightings, in self, subject, policy, in limits, blacklist, 0, trackedId, out HuntSighting other, out HuntRiskClass otherRisk)
                && other.Id != target.Id && !other.Alerted && other.Visible)
            {
                calmWaiting = false;
                BeginTarget(in other, otherRisk, now, in self);
                return ApproachStep(now, in self, in limits);
            }
            world.StopMoving();
            // The companion crouches while standing only when the distance lies in the stalk band;
            // the -1 engage distance passed here is used by InStalkBand.
            if (HuntStalkRules.InStalkBand(distance, in target, -1f, policy))
            {
                sneakWanted = true;
            }
            return Running("the " + name + " bolted: standing still " + HuntText.F0(distance) + " m away until it calms down (" + HuntText.F0((float)(now - calmSince)) + "/" + HuntText.F0(policy.CalmWaitSeconds) + " s" + (known ? "" : ", out of sight") + SpeedText() + ")", Fraction());
        }
        // No calm wait starts when the target does not bolt, when it is seen already within engage
        // range, or when the per-target wait limit is used up.
        if (!bolting || (seen && distance <= engageAt) || calmWaitsTarget >= policy.MaxCalmWaits)
        {
            return null;
        }
        calmWaiting = true;
        calmSince = now;
        calmWaitsTarget++;
        CalmWaits++;
        // Any permit is withdrawn, so the stack does not attack while the companion waits for the
        // animal to calm.
        RevokePermit();
        world.StopMoving();
        if (HuntStalkRules.InStalkBand(distance, in target, -1f, policy))
        {
            sneakWanted = true;
        }
        return Running("the " + name + " bolted " + HuntText.F0(distance) + " m away" + SpeedText() + ": no chase, standing still until it calms down (wait " + calmWaitsTarget + "/" + policy.MaxCalmWaits + ")", Fraction());
    }

    /// <summary>
    /// Returns false only for ground whose known water depth exceeds MaxWadeDepth. Unreadable
    /// ground, an unknown or NaN depth, and exceptions all count as dry.
    /// </summary>
    private bool Dry(IHuntSearchWorld probe, float x, float z)
    {
        try
        {
            return !probe.Ground(x, z, out HuntGroundFacts ground) || !ground.Known || float.IsNaN(ground.WaterDepth) || ground.WaterDepth <= searchPolicy.MaxWadeDepth;
        }
        catch (Exception)
        {
            return true;
        }
    }

    private string SpeedText()
    {
        if (float.IsNaN(targetSpeed))
        {
            return "";
        }
        return ", running " + HuntText.F1(targetSpeed) + " m/s";
    }

    /// <summary>
    /// Finds the current target in the sense list, refreshing it when the tracking interval is due.
    /// fresh tells whether this call made a new sense query, and NoteMotion is fed only then.
    /// </summary>
    private bool TrySensedTarget(double now, in HuntSelf self, out HuntSighting sensed, out bool fresh)
    {
        sensed = default;
        fresh = false;
        if (SenseWorld == null || target.Id == 0)
        {
            return false;
        }
        fresh = ReadSenseIfDue(now);
        for (int i = 0; i < senseList.Count; i++)
        {
            HuntSighting candidate = senseList[i];
            if (candidate.Id == target.Id && candidate.Valid && !candidate.Dead)
            {
                sensed = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses its own timer, separate from SenseStep's, while refilling the same shared sense list.
    /// It returns whether it queried.
    /// </summary>
    private bool ReadSenseIfDue(double now)
    {
        IHuntSenseWorld? sense = SenseWorld;
        if (sense == null || now < nextTrackSense)
        {
            return false;
        }
        nextTrackSense = now + policy.SenseIntervalSeconds;
        senseList.Clear();
        try
        {
            sense.Sense(senseList, subject, item, policy.SenseMaxAnimals);
        }
        catch (Exception)
        {
            senseList.Clear();
        }
        return true;
    }

    /// <summary>
    /// Collects the wanted, living, untamed animals in sight and in the sense list, without the
    /// excepted id and without duplicates, into the shared mateBuffer.
    /// </summary>
    private List<HuntSighting> Mates(double now, int exceptId)
    {
        mateBuffer.Clear();
        for (int i = 0; i < sightings.Count; i++)
        {
            HuntSighting seen = sightings[i];
            AddMate(in seen, exceptId);
        }
        if (SenseWorld != null)
        {
            ReadSenseIfDue(now);
            for (int i = 0; i < senseList.Count; i++)
            {
                HuntSighting sensed = senseList[i];
                AddMate(in sensed, exceptId);
            }
        }
        return mateBuffer;
    }

    private void AddMate(in HuntSighting s, int exceptId)
    {
        if (!s.Valid || s.Dead || s.Tamed || s.IsPlayer || s.Id == exceptId || !HuntRules.WantedBy(in s, subject))
        {
            return;
        }
        for (int i = 0; i < mateBuffer.Count; i++)
        {
            if (mateBuffer[i].Id == s.Id)
            {
                return;
            }
        }
        mateBuffer.Add(s);
    }

    /// <summary>
    /// Counts mates that a shot would spook. The shot is assumed to come from standOff metres away
    /// from the prey on the line toward the companion: with the companion 30 m due east and
    /// standOff 20, the shooting point is 20 m east of the prey. Unknown points or a gap under 0.5
    /// m give 0.
    /// </summary>
    private int SpookedFrom(CampaignPoint self, List<HuntSighting> mates, float standOff)
    {
        CampaignPoint prey = target.Point;
        float dx = self.X - prey.X;
        float dz = self.Z - prey.Z;
        float length = (float)Math.Sqrt(dx * dx + dz * dz);
        if (!self.Known || !prey.Known || length < 0.5f)
        {
            return 0;
        }
        CampaignPoint shotFrom = new CampaignPoint(prey.X + dx / length * standOff, prey.Y, prey.Z + dz / length * standOff);
        int spooked = 0;
        for (int i = 0; i < mates.Count; i++)
        {
            HuntSighting mate = mates[i];
            if (HuntStalkRules.ShotSpooks(in mate, prey, shotFrom, policy))
            {
                spooked++;
            }
        }
        return spooked;
    }

    /// <summary>
    /// Looks for a calm, admissible, stalkable wanted animal whose view the walk to the loot would
    /// cross. Among those, it picks the one nearest the loot. This applies only to roaming bow
    /// hunts with every guard option on, room in the owed-loot queue, and the kill goal not yet
    /// met.
    /// </summary>
    private bool TryGuardLoot(double now, in HuntSelf self, in HuntLimits limits, CampaignPoint lootAt, out HuntSighting mate, out HuntRiskClass mateRisk)
    {
        mate = default;
        mateRisk = HuntRiskClass.Harmless;
        if (!policy.ShootBeforeLoot || !policy.GuardLootWalk || !policy.CalmHerd || !roam || !self.HasBow || self.Ammo < 1 || !lootAt.Known
            || owedLoot.Count >= policy.MaxOwedLoot || (killGoal > 0 && ownKills >= killGoal))
        {
            return false;
        }
        List<HuntSighting> mates = Mates(now, target.Id);
        float nearest = float.PositiveInfinity;
        bool found = false;
        for (int i = 0; i < mates.Count; i++)
        {
            HuntSighting candidate = mates[i];
            if (!HuntStalkRules.WalkShows(self.Point, lootAt, in candidate, policy))
            {
                continue;
            }
            // Animals out of sight are admitted with the sensed-entry flag, and the blacklist is
            // applied to all of them.
            bool inSight = IndexOf(candidate.Id) >= 0;
            HuntVerdict verdict = HuntRules.Admit(in candidate, in self, subject, policy, in limits, blacklist, 0, !inSight);
            if (!verdict.Accepted || !HuntStalkRules.Applies(in candidate, verdict.Risk, policy) || HuntRules.NearMenace(sightings, in candidate, in self))
            {
                continue;
            }
            float gap = candidate.Point.DistanceTo(lootAt);
            if (gap >= nearest)
            {
                continue;
            }
            mate = candidate;
            mateRisk = verdict.Risk;
            nearest = gap;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// For a stalkable target it may first circle once to a flanking point, chosen so the prey's
    /// flight stays inside the simulated area and the path stays dry. It then holds still while the
    /// target faces the companion inside the stalk band, up to StalkHoldSeconds in total. Null lets
    /// the approach walk on.
    /// </summary>
    private CampaignPhaseProgress? StalkStep(double now, in HuntSelf self, in HuntLimits limits, float distance, float engageAt)
    {
        string name = target.Prefab ?? subject;
        IHuntSearchWorld? probe = search;
        // Flanking needs a roaming, area-bound bow hunt and a target between engage range plus 2 m
        // and FlankStartMeters. flankDone limits it to once per calm cycle.
        if (policy.HerdInward && roam && limits.KeepInReach && probe != null && self.HasBow && self.Ammo > 0 && !flankDone
            && distance <= policy.FlankStartMeters && distance > engageAt + 2f)
        {
            if (!flanking)
            {
                List<HuntSighting> mates = Mates(now, target.Id);
                if (HuntStalkRules.TryFlank(target.Point, self.Point, mates, engageAt, policy, (x, z) => probe.Simulated(x, z), out flankX, out flankZ, (x, z) => Dry(probe, x, z)))
                {
                    flanking = true;
                    flankSince = now;
                    Flanks++;
                    // A flank that would also leave mates spooked by the shot is counted
                    // separately as a herd flank.
                    if (SpookedFrom(self.Point, mates, engageAt) > 0)
                    {
                        HerdFlanks++;
                    }
                }
                else
                {
                    flankDone = true;
                }
            }
            if (flanking)
            {
                bool reachable = HuntStalkRules.FlankStep(target.Point, self.Point, flankX, flankZ, policy.FlankRadius, out CampaignPoint step, 40f, 20f);
                bool wet = !Dry(probe, step.X, step.Z);
                // The flank ends on reaching within 4 m of the step point, on timeout, or when the
                // step lands in water. The chase then restarts from here, so the detour is not
                // judged as lost ground.
                bool over = now - flankSince > policy.FlankSeconds || (reachable && self.Point.DistanceTo(step) <= 4f);
                if (over || wet)
                {
                    flanking = false;
                    flankDone = true;
                    chase.Begin(target.Id, now, self.Point, distance, Math.Max(0f, distance - engageAt));
                }
                else
                {
                    world.MoveTo(step, 1.5f, false);
                    return Running("circling the " + name + " " + HuntText.F0(distance) + " m away to come from the side whose flight stays inside the area (" + HuntText.F0((float)(now - flankSince)) + "/" + HuntText.F0(policy.FlankSeconds) + " s)", Fraction());
                }
            }
        }
        if (target.Alerted || !HuntStalkRules.InStalkBand(distance, in target, engageAt, policy))
        {
            stalkHolding = false;
            return null;
        }
        sneakWanted = true;
        // Hold time grows by the time since the last stalk tick, with each step capped at 1 s: the
        // first tick adds 0, and a 3 s gap adds 1.
        double elapsed = stalkTickAt > 0d ? Math.Max(0d, Math.Min(1d, now - stalkTickAt)) : 0d;
        stalkTickAt = now;
        // The companion holds only while the gap to engage range is larger than StalkNoHoldMeters;
        // closer than that it keeps moving.
        if (HuntStalkRules.FacesHunter(in target, self.Point) && stalkHeld < policy.StalkHoldSeconds && distance - engageAt > policy.StalkNoHoldMeters)
        {
            if (!stalkHolding)
            {
                stalkHolding = true;
                StalkHolds++;
            }
            stalkHeld += elapsed;
            world.StopMoving();
            chase.Hold(now, distance);
            return Running("stalking the " + name + " " + HuntText.F0(distance) + " m away: it faces me, holding still" + (policy.Sneak && world is IHuntStealth ? ", crouched" : "") + " (" + HuntText.F0((float)stalkHeld) + "/" + HuntText.F0(policy.StalkHoldSeconds) + " s)", Fraction());
        }
        stalkHolding = false;
        return null;
    }

    /// <summary>
    /// Keeps the permit alive while the fight runs. It checks for the kill first, drops the target
    /// if it leaves the simulated area, the chase fails, or no attack is released for
    /// ShotPatienceSeconds. It steps in for a line when the stack has none, falls back to
    /// approaching when the target is lost or far, and renews the permit lease each tick.
    /// </summary>
    private CampaignPhaseProgress EngageStep(double now, in HuntSelf self, in HuntLimits limits)
    {
        if (world.Killed(target.Id, out CampaignPoint killedAt))
        {
            return OnKill(now, killedAt, in self, in limits);
        }
        int index = IndexOf(target.Id);
        bool seen = index >= 0;
        if (seen)
        {
            target = sightings[index];
            lastTargetPoint = target.Point;
            targetHealth = target.HealthRatio;
        }
        if (seen && limits.KeepInReach && target.Unsimulated)
        {
            return Abandon(now, "engagement abandoned: the animal is beyond the area the game simulates", true);
        }
        float distance = seen ? target.Distance : self.Point.DistanceTo(lastTargetPoint);
        float engageAt = HuntRules.EngageDistanceFor(in self, policy);
        HuntChaseVerdict verdict = chase.Update(now, distance, (seen && target.Visible) || sightStepping, self.Point, policy, true, engageAt, shots.Count > shotsAtChase);
        if (verdict != HuntChaseVerdict.Continue)
        {
            return Abandon(now, "engagement abandoned: " + verdict, false);
        }
        // Each new release restarts the patience timer.
        if (self.ShotKnown && self.AttacksReleased > releasedSeen)
        {
            releasedSeen = self.AttacksReleased;
            lastReleaseAt = now;
        }
        // A missing line during a fight is judged from the stack reporting no selected prey while
        // the target is seen within engage range plus 4 m.
        bool noLine = policy.SightStep && self.ShotKnown && self.PreyUnselected && seen && !self.Defending && distance <= engageAt + 4f
            && (!HuntStalkRules.Applies(in target, targetRisk, policy) || !HuntStalkRules.Bolting(in target, targetSpeed, policy));
        double noLineFor = NoLineFor(noLine, now);
        if (!noLine)
        {
            EndSightStep(now);
        }
        else if (noLineFor >= policy.SightStepGraceSeconds)
        {
            CampaignPhaseProgress? step = SightStep(now, in self, distance, "the combat stack has no line to the " + (target.Prefab ?? subject), true);
            if (step.HasValue)
            {
                return step.Value;
            }
        }
        // Patience is only judged when shot data is known and the target is seen within engage
        // range plus 2 m. The abandon passes cool, so the animal gets the flee cooldown.
        if (self.ShotKnown && seen && distance <= engageAt + 2f && now - lastReleaseAt > policy.ShotPatienceSeconds)
        {
            noShotNote = "no attack was released in " + HuntText.F0((float)(now - lastReleaseAt)) + " s with the " + subject + " at " + HuntText.F0(distance) + " m (" + (string.IsNullOrEmpty(self.ShotNote) ? "no reason reported" : self.ShotNote) + ")";
            return Abandon(now, "engagement abandoned: " + noShotNote, false, true);
        }
        // A lost or distant target sends the hunt back to Approach in the same tick, unless the
        // stack is busy defending.
        if ((!seen || distance > engageAt + 4f) && !self.Defending)
        {
            RevokePermit();
            stage = HuntStage.Approach;
            return ApproachStep(now, in self, in limits);
        }
        // The permit is renewed on every tick; a refusal means the target left the combat stack.
        if (!world.Permit(target.Id, policy.PermitLeaseSeconds))
        {
            return Abandon(now, "target vanished from the combat stack", true);
        }
        return Running("fighting " + target.Prefab + " (" + HuntText.F0(target.HealthRatio * 100f) + "% left, " + HuntText.F0(distance) + " m)" + (self.ShotKnown && !string.IsNullOrEmpty(self.ShotNote) ? "; " + self.ShotNote : ""), Fraction());
    }

    /// <summary>
    /// Records and credits the kill, resolves pending shots, and rests the dead id. If a roaming
    /// hunt has another admissible animal in range, or a mate would see the loot walk, the loot is
    /// queued as owed and that animal becomes the target; otherwise looting starts here.
    /// </summary>
    private CampaignPhaseProgress OnKill(double now, CampaignPoint where, in HuntSelf self, in HuntLimits limits)
    {
        ledger.RecordKill();
        CreditKill(target.Id, where.Known ? where : lastTargetPoint);
        for (int i = 0; i < shots.Count; i++)
        {
            HuntShot shot = shots[i];
            if (shot.Outcome == HuntShotOutcome.Pending)
            {
                // A pending shot released within 2.5 s before the kill counts as a hit, older ones
                // as misses. A shot at 100.0 with the kill at 101.8 is a hit; one at 97.0 is a
                // miss.
                shot.Outcome = now - shot.At <= 2.5 ? HuntShotOutcome.Hit : HuntShotOutcome.Miss;
                shots[i] = shot;
            }
        }
        missedSinceKill = 0;
        Track(0);
        EndSightWalk();
        RevokePermit();
        chase.End();
        if (target.Id != 0)
        {
            // The carcass id is rested for 90 s, so the choosers do not pick it again while the
            // world still lists it.
            RestAnimal(target.Id, now, 90d, false);
        }
        CampaignPoint lootAt = where.Known ? where : lastTargetPoint;
        // Deferring needs room in the owed queue and an unmet kill goal. The queued entry copies
        // the current items before BeginTarget replaces them.
        if (roam && owedLoot.Count < policy.MaxOwedLoot && (killGoal <= 0 || ownKills < killGoal)
            && HuntRules.TryNextInRange(sightings, in self, subject, policy, in limits, blacklist, out HuntSighting next, out HuntRiskClass nextRisk))
        {
            string[] items = new string[tableItems.Count];
            tableItems.CopyTo(items);
            owedLoot.Add(new OwedLootEntry { Where = lootAt, Items = items });
            DeferredLoots++;
            string killed = target.Prefab ?? subject;
            leg = default;
            BeginTarget(in next, nextRisk, now, in self);
            // The approach is run for its side effects and its detail text, which is then reused
            // in the returned status.
            ApproachStep(now, in self, in limits);
            return Running("killed " + killed + ", the loot waits: " + lastDetail, Fraction());
        }
        if (TryGuardLoot(now, in self, in limits, lootAt, out HuntSighting mate, out HuntRiskClass mateRisk))
        {
            string[] items = new string[tableItems.Count];
            tableItems.CopyTo(items);
            owedLoot.Add(new OwedLootEntry { Where = lootAt, Items = items });
            DeferredLoots++;
            LootGuards++;
            string killed = target.Prefab ?? subject;
            string mateName = mate.Prefab ?? subject;
            float mateGap = mate.Point.DistanceTo(lootAt);
            leg = default;
            BeginTarget(in mate, mateRisk, now, in self);
            // The chase is started again with the gap still to close, so the watchdog measures the
            // approach to the mate from here.
            chase.Begin(mate.Id, now, self.Point, mate.Distance, Math.Max(0f, mate.Distance - HuntRules.EngageDistanceFor(in self, policy)));
            ApproachStep(now, in self, in limits);
            return Running("killed " + killed + ", the loot waits: the walk to it would show me to the " + mateName + " " + HuntText.F0(mateGap) + " m from it; " + lastDetail, Fraction());
        }
        looter.Begin(lootAt, now, tableItems, policy.LootWindowSeconds);
        stage = HuntStage.Loot;
        return Running("killed " + target.Prefab + "; collecting the drops", Fraction());
    }

    /// <summary>
    /// Takes the oldest owed kill and starts looting there, after dropping any permit, chase and
    /// tracking.
    /// </summary>
    private CampaignPhaseProgress BeginOwedLoot(double now, string why)
    {
        OwedLootEntry entry = owedLoot[0];
        owedLoot.RemoveAt(0);
        leg = default;
        RevokePermit();
        chase.End();
        Track(0);
        looter.Begin(entry.Where, now, entry.Items, policy.LootWindowSeconds);
        stage = HuntStage.Loot;
        return Running(why + "; collecting the drops of an earlier kill" + (owedLoot.Count > 0 ? " (" + owedLoot.Count + " more to collect)" : ""), Fraction());
    }

    /// <summary>
    /// Steps the looter. When there is no room, a roaming hunt puts the unfinished loot back at the
    /// head of the queue and goes home to haul; otherwise the hunt ends as NotReady.
    /// </summary>
    private CampaignPhaseProgress LootStep(double now, in HuntSelf self)
    {
        HuntLootState state = looter.Step(world, now);
        if (state == HuntLootState.NoRoom)
        {
            if (roam)
            {
                if (looter.Center.Known)
                {
                    owedLoot.Insert(0, new OwedLootEntry { Where = looter.Center, Items = looter.ItemIds() });
                }
                looter.Reset();
                return BeginHaul(now, looter.Detail.Length > 0 ? looter.Detail : "no room for the drops");
            }
            return Terminate(CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, looter.Detail, true, Fraction(), DoneNow()));
        }
        if (state == HuntLootState.Working)
        {
            return Running(looter.Detail, Fraction());
        }
        return EndLoot(now);
    }

    /// <summary>
    /// After each loot, any further owed loot goes first. The hunt finishes when the collected
    /// units cover the remaining amount and the kill goal is met, and otherwise searches again.
    /// </summary>
    private CampaignPhaseProgress EndLoot(double now)
    {
        chase.End();
        if (owedLoot.Count > 0)
        {
            return BeginOwedLoot(now, "this loot is collected");
        }
        int units = ledger.Units(item);
        if (units >= amount - baseDone && KillsReached())
        {
            return Finish(CampaignPhaseProgress.Done("collected " + units + " " + item + " in " + ledger.Kills + " kills" + KillsSuffix(), DoneNow()));
        }
        stage = HuntStage.Search;
        searchStart = now;
        target = default;
        return Running("kill " + ledger.Kills + " gave " + units + "/" + (amount - baseDone) + " " + item + KillsSuffix() + "; looking for the next " + subject, Fraction());
    }

    /// <summary>
    /// Counts a kill as the companion's own only when the world confirms it through IHuntKillCredit
    /// and the prefab matches the subject. Other prey the companion killed is counted apart. Either
    /// way, the kill place resets the failure counters.
    /// </summary>
    private void CreditKill(int id, CampaignPoint where)
    {
        bool own = false;
        if (world is IHuntKillCredit credit)
        {
            try
            {
                own = credit.KilledBySelf(id);
            }
            catch (Exception)
            {
                own = false;
            }
        }
        if (own && !string.Equals(target.Prefab, subject, StringComparison.OrdinalIgnoreCase))
        {
            own = false;
            OtherPreyKills++;
        }
        if (own)
        {
            AddOwnKill();
        }
        else
        {
            killCreditMisses++;
        }
        NoteKillPlace(where);
    }

    /// <summary>
    /// The board returns the saved tally; ownKills never drops and always grows by at least one.
    /// With ownKills 3 and a save that returns 3, TallyUnsaved increases and ownKills becomes 4.
    /// </summary>
    private void AddOwnKill()
    {
        int saved = HuntKillTally.Add(context?.Board, subject);
        if (saved < ownKills + 1)
        {
            TallyUnsaved++;
        }
        ownKills = Math.Max(saved, ownKills + 1);
    }

    /// <summary>
    /// Any kill, credited or not, clears the relocation and failed-chase counters and, while
    /// roaming, marks the map.
    /// </summary>
    private void NoteKillPlace(CampaignPoint where)
    {
        relocations = 0;
        failedInRow = 0;
        if (roam)
        {
            map.NoteKill(where);
        }
    }

    /// <summary>
    /// Handles kills that EngageStep does not see. It checks the approached target directly, then
    /// drains the world's death sweep and credits the companion's own kills of the subject. The
    /// engaged or approached target id is passed as watched.
    /// </summary>
    private CampaignPhaseProgress? ReadDeaths(double now, in HuntSelf self, in HuntLimits limits)
    {
        if (stage == HuntStage.Approach && target.Id != 0 && world.Killed(target.Id, out CampaignPoint killedAt))
        {
            return OnKill(now, killedAt, in self, in limits);
        }
        if (world is not IHuntDeathSweep sweep)
        {
            return null;
        }
        deathBuffer.Clear();
        int watched = (stage == HuntStage.Approach || stage == HuntStage.Engage) && target.Id != 0 ? target.Id : 0;
        try
        {
            sweep.TakeDeaths(deathBuffer, watched);
        }
        catch (Exception)
        {
            deathBuffer.Clear();
        }
        for (int i = 0; i < deathBuffer.Count; i++)
        {
            HuntDeath death = deathBuffer[i];
            CreditFallen(now, in death);
        }
        deathBuffer.Clear();
        return null;
    }

    /// <summary>
    /// Drains and discards deaths that happened before Begin, so they are never credited to the new
    /// hunt.
    /// </summary>
    private void ForgetOldDeaths()
    {
        if (world is not IHuntDeathSweep sweep)
        {
            return;
        }
        deathBuffer.Clear();
        try
        {
            sweep.TakeDeaths(deathBuffer, 0);
        }
        catch (Exception)
        {
        }
        deathBuffer.Clear();
    }

    /// <summary>
    /// Credits a death that the sweep reports as the companion's own kill of the subject. It
    /// resolves pending shots as in OnKill, queues the loot at the death place with the cached drop
    /// items or just the wanted item, and stops shooting once the kill goal is met.
    /// </summary>
    private void CreditFallen(double now, in HuntDeath death)
    {
        if (!death.Own || death.Id == 0 || !string.Equals(death.Prefab, subject, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        ledger.RecordKill();
        AddOwnKill();
        NoteKillPlace(death.Where);
        for (int i = 0; i < shots.Count; i++)
        {
            HuntShot shot = shots[i];
            if (shot.Outcome == HuntShotOutcome.Pending)
            {
                shot.Outcome = now - shot.At <= 2.5 ? HuntShotOutcome.Hit : HuntShotOutcome.Miss;
                shots[i] = shot;
            }
        }
        missedSinceKill = 0;
        RestAnimal(death.Id, now, 90d, false);
        memory.Forget(death.Id);
        if (death.Where.Known)
        {
            // A prefab never targeted, or cached with an empty list, falls back to the wanted item
            // alone. The array is cloned so later entries do not share it.
            if (!tableByPrefab.TryGetValue(death.Prefab ?? subject, out string[]? items) || items.Length == 0)
            {
                items = new[] { item };
            }
            owedLoot.Add(new OwedLootEntry { Where = death.Where, Items = (string[])items.Clone() });
            DeferredLoots++;
            StrayKills++;
        }
        if (killGoal > 0 && ownKills >= killGoal)
        {
            StopShooting(now);
        }
    }

    /// <summary>
    /// Called when the goal is met during an approach or fight. It drops the target and returns to
    /// searching, where the owed loot is collected next.
    /// </summary>
    private void StopShooting(double now)
    {
        if (stage != HuntStage.Approach && stage != HuntStage.Engage)
        {
            return;
        }
        RevokePermit();
        chase.End();
        Track(0);
        EndSightWalk();
        calmWaiting = flanking = stalkHolding = false;
        world.StopMoving();
        target = default;
        stage = HuntStage.Search;
        searchStart = now;
        GoalStops++;
    }

    /// <summary>
    /// Drops the current target and counts a failed chase. A hard abandon rests the animal for 90
    /// s, forgets it and stops tracking. Otherwise an alerted target, or any target when cool is
    /// set, gets the flee cooldown, soft unless cool. The hunt then searches again.
    /// </summary>
    private CampaignPhaseProgress Abandon(double now, string why, bool hard, bool cool = false)
    {
        RevokePermit();
        chase.End();
        failedChases++;
        failedInRow++;
        calmWaiting = flanking = stalkHolding = false;
        EndSightWalk();
        if (target.Id != 0)
        {
            if (hard)
            {
                RestAnimal(target.Id, now, 90d, false);
                memory.Forget(target.Id);
                Track(0);
            }
            else if ((cool || target.Alerted) && policy.FleeCooldownSeconds > 0f)
            {
                RestAnimal(target.Id, now, policy.FleeCooldownSeconds, !cool);
            }
        }
        stage = HuntStage.Search;
        searchStart = now;
        world.StopMoving();
        string name = target.Prefab ?? subject;
        target = default;
        return Running(why + " (" + name + ")", Fraction());
    }

    /// <summary>
    /// A rest blocks the id until now plus seconds. A soft rest also records its start, so
    /// ReleaseClearShots may lift it early, while a hard rest removes any earlier soft entry.
    /// </summary>
    private void RestAnimal(int id, double now, double seconds, bool soft)
    {
        if (id == 0)
        {
            return;
        }
        blacklistUntil[id] = now + seconds;
        blacklist.Add(id);
        if (soft)
        {
            softRest[id] = now;
            return;
        }
        softRest.Remove(id);
    }

    /// <summary>
    /// Prunes soft-rest entries older than the larger of LeaveRestSeconds and 90 s, plus 5 s. With
    /// a bow and arrows, it then lifts rests from animals that have been soft-rested for
    /// ClearShotRestSeconds and now stand calm within bow reach, visible if in sight or valid if
    /// sensed.
    /// </summary>
    private void ReleaseClearShots(double now, in HuntSelf self)
    {
        if (softRest.Count == 0)
        {
            return;
        }
        if (softRest.Count > 16 || now >= nextSoftPrune)
        {
            nextSoftPrune = now + 30d;
            List<int>? stale = null;
            foreach (KeyValuePair<int, double> entry in softRest)
            {
                if (now - entry.Value > Math.Max(searchPolicy.LeaveRestSeconds, 90f) + 5d)
                {
                    (stale ??= new List<int>()).Add(entry.Key);
                }
            }
            if (stale != null)
            {
                foreach (int id in stale)
                {
                    softRest.Remove(id);
                }
            }
        }
        // Pruning runs even without a bow; only the release itself needs a bow and arrows.
        if (!policy.ClearShotRelease || !self.HasBow || self.Ammo < 1)
        {
            return;
        }
        float reach = HuntRules.EngageDistanceFor(in self, policy);
        List<int>? ready = null;
        for (int i = 0; i < sightings.Count; i++)
        {
            HuntSighting seen = sightings[i];
            if (!softRest.TryGetValue(seen.Id, out double since) || now - since < policy.ClearShotRestSeconds)
            {
                continue;
            }
            if (!seen.Valid || seen.Dead || !seen.Visible || seen.Alerted || HuntRules.Slant(in seen, in self) > reach)
            {
                continue;
            }
            (ready ??= new List<int>(2)).Add(seen.Id);
        }
        for (int i = 0; i < senseList.Count; i++)
        {
            HuntSighting sensed = senseList[i];
            if (!softRest.TryGetValue(sensed.Id, out double since) || now - since < policy.ClearShotRestSeconds)
            {
                continue;
            }
            if (!sensed.Valid || sensed.Dead || sensed.Tamed || sensed.Alerted || HuntRules.Slant(in sensed, in self) > reach)
            {
                continue;
            }
            if (ready == null || !ready.Contains(sensed.Id))
            {
                (ready ??= new List<int>(2)).Add(sensed.Id);
            }
        }
        if (ready == null)
        {
            return;
        }
        // A released id is removed from every rest and woken in the sense book, so both choosers
        // can pick it on the next pass.
        foreach (int id in ready)
        {
            blacklistUntil.Remove(id);
            blacklist.Remove(id);
            softRest.Remove(id);
            senseBook.Wake(id);
            ClearShotReleases++;
        }
    }

    /// <summary>
    /// Returns how long the line has been missing, or -1 while a line exists; the start time is
    /// kept across ticks in noLineSince.
    /// </summary>
    private double NoLineFor(bool noLine, double now)
    {
        if (!noLine)
        {
            noLineSince = -1d;
            return -1d;
        }
        if (noLineSince < 0d)
        {
            noLineSince = now;
        }
        return now - noLineSince;
    }

    /// <summary>
    /// Moves toward the target to gain a line, within a window of SightStepMaxSeconds per target.
    /// It gives up when the window ends or the distance already reaches SightStepMinMeters. During
    /// a fight it renews the permit and restarts shot patience on each step.
    /// </summary>
    private CampaignPhaseProgress? SightStep(double now, in HuntSelf self, float distance, string why, bool engaged)
    {
        if (sightStepId != target.Id)
        {
            sightStepId = target.Id;
            sightWindowEnd = now + policy.SightStepMaxSeconds;
            SightSteps++;
        }
        if (now > sightWindowEnd || distance <= policy.SightStepMinMeters)
        {
            SightStepGiveUps++;
            sightStepId = 0;
            int id = target.Id;
            // The abandon is soft, and the hard rest that follows replaces it, so the animal rests
            // for SightFailRestSeconds exactly.
            CampaignPhaseProgress given = Abandon(now, why + " even from " + HuntText.F0(distance) + " m; it rests " + HuntText.F0(policy.SightFailRestSeconds) + " s", false);
            RestAnimal(id, now, policy.SightFailRestSeconds, false);
            return given;
        }
        if (engaged && !world.Permit(target.Id, policy.PermitLeaseSeconds))
        {
            return Abandon(now, "target vanished from the combat stack", true);
        }
        sightStepping = true;
        sneakWanted = true;
        if (engaged)
        {
            lastReleaseAt = now;
        }
        // Each step aims SightStepMeters closer but never nearer than the minimum. At 18 m with a
        // step of 4 and a minimum of 6, the move stops at 14 m.
        world.MoveTo(lastTargetPoint, Math.Max(policy.SightStepMinMeters, distance - policy.SightStepMeters), false);
        return Running(why + ", " + HuntText.F0(distance) + " m away: stepping closer, crouched (" + HuntText.F0((float)Math.Max(0d, now - (sightWindowEnd - policy.SightStepMaxSeconds))) + "/" + HuntText.F0(policy.SightStepMaxSeconds) + " s)", Fraction());
    }

    /// <summary>
    /// Ending a step during a fight restarts the patience timer, so the stack gets its full
    /// patience from the new position.
    /// </summary>
    private void EndSightStep(double now)
    {
        if (!sightStepping)
        {
            return;
        }
        sightStepping = false;
        lastReleaseAt = now;
        world.StopMoving();
    }

    private void EndSightWalk()
    {
        sightStepping = false;
        noLineSince = -1d;
    }

    /// <summary>
    /// Checks the run-wide conditions in a fixed order: death, body lease, autonomy right, time
    /// budget, night, weather and distance from base. The distance check applies only when a
    /// positive budget and a known base exist.
    /// </summary>
    private CampaignPhaseProgress? Gate()
    {
        CampaignContext ctx = context!;
        if (ctx.Dead)
        {
            return CampaignPhaseProgress.Failed(CampaignBlock.Dead, "the companion is dead", true, Fraction(), DoneNow());
        }
        if (!ctx.ExecutorLeaseHeld)
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy, "this instance does not own the companion body", true, Fraction(), DoneNow());
        }
        if (!ctx.Has(CampaignRights.Autonomy))
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.PermissionOff, "campaign autonomy is not permitted", false, Fraction(), DoneNow());
        }
        if (ctx.Budget.SecondsLeft <= 0d)
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.BudgetTime, "the time budget of the hunt is used up", false, Fraction(), DoneNow());
        }
        if (!policy.AllowNight && ctx.IsNight)
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.Night, "no hunting at night", true, Fraction(), DoneNow());
        }
        if (ctx.Freezing || (!policy.AllowStorm && ctx.Weather == CampaignWeather.Storm))
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.Weather, "weather is too harsh to hunt", true, Fraction(), DoneNow());
        }
        if (ctx.Budget.MaxDistanceFromBase > 0f && ctx.Base.Known && ctx.DistanceFromBase > ctx.Budget.MaxDistanceFromBase)
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.TooFar, "beyond the distance budget from the base (" + HuntText.F0(ctx.DistanceFromBase) + " m)", false, Fraction(), DoneNow());
        }
        return null;
    }

    /// <summary>
    /// Runs at most once per ObserveInterval. It expires rests, rebuilds the sightings, releases
    /// clear shots, removes invalid entries, and records visible admissible animals in memory and
    /// on the map. It then samples the target's motion and, while roaming, updates the search map.
    /// </summary>
    private void ObserveIfDue(double now, in HuntSelf self, in HuntLimits limits)
    {
        if (now < nextObserve)
        {
            return;
        }
        nextObserve = now + policy.ObserveInterval;
        if (blacklistUntil.Count > 0)
        {
            List<int>? expired = null;
            foreach (KeyValuePair<int, double> entry in blacklistUntil)
            {
                // Expired entries are collected first and removed afterwards, because a dictionary
                // cannot change while it is enumerated.
                if (entry.Value <= now)
                {
                    (expired ??= new List<int>()).Add(entry.Key);
                }
            }
            if (expired != null)
            {
                foreach (int id in expired)
                {
                    blacklistUntil.Remove(id);
                    blacklist.Remove(id);
                    softRest.Remove(id);
                }
            }
        }
        sightings.Clear();
        visibleIds.Clear();
        world.Observe(sightings, item);
        // Clear-shot release reads the freshly observed list and checks validity itself, so it can
        // run before the removal pass.
        ReleaseClearShots(now, in self);
        for (int i = sightings.Count - 1; i >= 0; i--)
        {
            HuntSighting seen = sightings[i];
            if (!seen.Valid)
            {
                sightings.RemoveAt(i);
            }
            else if (seen.Visible)
            {
                visibleIds.Add(seen.Id);
                if (limits.KeepInReach && seen.Unsimulated)
                {
                    NoteOutOfReach(in seen);
                }
                if (HuntRules.Admit(in seen, in self, subject, policy, in limits, blacklist, trackedId, false).Accepted)
                {
                    memory.Remember(in seen, now, policy);
                    if (roam && seenIds.Count < 512 && seenIds.Add(seen.Id))
                    {
                        map.NoteSeen(seen.Point);
                    }
                }
            }
        }
        memory.Prune(now, policy);
        if (target.Id != 0)
        {
            int index = IndexOf(target.Id);
            if (index >= 0)
            {
                NoteMotion(target.Id, sightings[index].Point, now);
            }
        }
        if (roam)
        {
            ObserveSearch(now, in self, in limits);
        }
    }

    /// <summary>
    /// While searching, marks the surroundings as covered. Every SpotIntervalSeconds it also asks
    /// the search world for far animals of the subject, adding those beyond the sense radius and
    /// within the spot radius to the map, or to the out-of-reach set when they lie outside the
    /// simulated area.
    /// </summary>
    private void ObserveSearch(double now, in HuntSelf self, in HuntLimits limits)
    {
        if (stage != HuntStage.Search && stage != HuntStage.Roam && stage != HuntStage.Walk && stage != HuntStage.Idle)
        {
            return;
        }
        map.Cover(self.Point, searchPolicy.CoverMeters, now);
        if (now < nextSpot)
        {
            return;
        }
        nextSpot = now + searchPolicy.SpotIntervalSeconds;
        spotBuffer.Clear();
        try
        {
            search!.Spot(spotBuffer, subject, searchPolicy.SpotRadius);
        }
        catch (Exception)
        {
            spotBuffer.Clear();
        }
        for (int i = 0; i < spotBuffer.Count; i++)
        {
            HuntSighting spotted = spotBuffer[i];
            if (spotted.Valid && !spotted.Dead && !spotted.Tamed && !spotted.IsPlayer && !spotted.IsBoss && spotted.Visible
                && spotted.Level <= policy.MaxLevel && !blacklist.Contains(spotted.Id)
                && string.Equals(spotted.Prefab, subject, StringComparison.OrdinalIgnoreCase)
                && !(spotted.Distance <= policy.SenseRadius) && !(spotted.Distance > searchPolicy.SpotRadius))
            {
                if (limits.KeepInReach && spotted.Unsimulated)
                {
                    NoteOutOfReach(in spotted);
                }
                else
                {
                    map.NoteSpotted(spotted.Point, now);
                }
            }
        }
    }

    /// <summary>
    /// Counts wanted animals beyond the simulated area by id, at most 64.
    /// </summary>
    private void NoteOutOfReach(in HuntSighting s)
    {
        if (s.Dead || s.Tamed || s.IsPlayer || s.IsBoss || !HuntRules.WantedBy(in s, subject) || outOfReach.Count >= 64)
        {
            return;
        }
        outOfReach.Add(s.Id);
    }

    private int IndexOf(int id)
    {
        for (int i = 0; i < sightings.Count; i++)
        {
            if (sightings[i].Id == id)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Expected units of the wanted item per kill from knowledge; zero when unknown, non-positive
    /// or not finite.
    /// </summary>
    private float KnownPerKill()
    {
        if (knowledge != null && knowledge.TryExpectedPerKill(subject, item, out float perKill) && perKill > 0f && !float.IsNaN(perKill) && !float.IsInfinity(perKill))
        {
            return perKill;
        }
        return 0f;
    }

    /// <summary>
    /// Progress in 0..0.99. With a kill goal, units and kills count half each: 5 of 10 units and 1
    /// of 4 kills give 0.375. Without one, units weigh 0.8 and the spent kill budget fills the
    /// rest: 0.5 units and 3 of 6 kills give 0.45.
    /// </summary>
    private float Fraction()
    {
        int wanted = Math.Max(1, amount);
        float got = Math.Min(1f, (float)(baseDone + ledger.Units(item)) / wanted);
        if (killGoal > 0)
        {
            return Math.Min(0.99f, 0.5f * got + 0.5f * Math.Min(1f, (float)ownKills / killGoal));
        }
        float spent = killBudget > 0 ? Math.Min(1f, (float)ledger.Kills / killBudget) : 0f;
        return Math.Min(0.99f, 0.8f * got + 0.2f * spent * (1f - got));
    }

    private int DoneNow()
    {
        return Math.Min(100000, baseDone + ledger.Units(item));
    }

    private string NoShotSuffix()
    {
        string report = ShotReport();
        return (noShotNote.Length == 0 ? "" : "; last fight: " + noShotNote) + (report.Length == 0 ? "" : "; shots: " + report);
    }

    /// <summary>
    /// Adds a log entry for each newly released attack, up to 64 entries. After ShotResolveSeconds
    /// it resolves each pending shot by whether the target's health dropped since the release. It
    /// stops the hunt on too many misses, or when a bow-only companion has shot and has no arrows
    /// left; neither stop applies while looting or finished.
    /// </summary>
    private CampaignPhaseProgress? TrackShots(double now, in HuntSelf self)
    {
        if (self.ShotKnown && self.AttacksReleased > shotsSeen)
        {
            // Each release becomes one log entry. The distance comes from the shot data when
            // positive, otherwise from the target's distance, or 0 without a target.
            int released = self.AttacksReleased - shotsSeen;
            shotsSeen = self.AttacksReleased;
            for (int i = 0; i < released && shots.Count < 64; i++)
            {
                shots.Add(new HuntShot
                {
                    Number = shots.Count + 1,
                    At = now,
                    AtSeconds = now - beganAt,
                    Distance = self.LastShotDistance > 0f ? self.LastShotDistance : target.Id != 0 ? target.Distance : 0f,
                    PreySpeed = self.LastShotPreySpeed,
                    Draw = self.LastShotDraw,
                    HealthBefore = targetHealth
                });
            }
        }
        for (int i = 0; i < shots.Count; i++)
        {
            HuntShot shot = shots[i];
            if (shot.Outcome == HuntShotOutcome.Pending && !(now - shot.At < policy.ShotResolveSeconds))
            {
                // A drop of more than 0.001 in the target's health ratio counts as a hit. For
                // example, 0.80 at release and 0.62 now is a hit, while an unchanged 0.80 is a
                // miss.
                shot.Outcome = targetHealth < shot.HealthBefore - 0.001f ? HuntShotOutcome.Hit : HuntShotOutcome.Miss;
                shots[i] = shot;
                if (shot.Outcome == HuntShotOutcome.Miss)
                {
                    missedSinceKill++;
                }
            }
        }
        if (stage == HuntStage.Loot || stage == HuntStage.Finished)
        {
            return null;
        }
        if (missedSinceKill >= policy.MaxMissedShots)
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.GaveUp, "missed " + missedSinceKill + " times at the " + (target.Prefab ?? subject) + " (" + ShotReport() + ")", false, Fraction(), DoneNow());
        }
        if (self.HasBow && !self.HasMelee && self.Ammo < 1 && shots.Count > 0)
        {
            return CampaignPhaseProgress.Blocked(CampaignBlock.NoAmmo, "out of arrows after " + shots.Count + " shots (" + ShotReport() + ")", true, Fraction(), DoneNow());
        }
        return null;
    }

    /// <summary>
    /// Informs the world only on a change of id, and only when it implements IHuntTracking;
    /// exceptions are ignored.
    /// </summary>
    private void Track(int id)
    {
        if (id == trackedId)
        {
            return;
        }
        trackedId = id;
        if (world is IHuntTracking tracking)
        {
            try
            {
                tracking.Track(id);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Stores the detail for LastDetail. A negative fraction means "compute it now".
    /// </summary>
    private CampaignPhaseProgress Running(string detail, float fraction = -1f)
    {
        lastDetail = HuntText.Detail(detail);
        return CampaignPhaseProgress.Running(lastDetail, fraction < 0f ? Fraction() : fraction, DoneNow());
    }

    private void RevokePermit()
    {
        if (!permitActive)
        {
            return;
        }
        permitActive = false;
        world.RevokePermit();
    }

    /// <summary>
    /// Stops movement only for a begun hunt that is not hauling, so a running haul keeps its own
    /// movement.
    /// </summary>
    private void Halt()
    {
        RevokePermit();
        ApplySneak(false);
        if (begun && !hauling)
        {
            world.StopMoving();
        }
    }

    /// <summary>
    /// Sends a sneak request only when it changes something, and only if the policy allows sneaking
    /// and the world implements IHuntStealth. sneakOn records the last request even if the call
    /// threw.
    /// </summary>
    private void ApplySneak(bool want)
    {
        want = want && policy.Sneak;
        if (!want && !sneakOn)
        {
            return;
        }
        if (world is not IHuntStealth stealth)
        {
            sneakOn = false;
            return;
        }
        try
        {
            stealth.Sneak(want);
        }
        catch (Exception)
        {
        }
        sneakOn = want;
    }

    /// <summary>
    /// Tears down every activity before storing the result. On a Dead result the owed loot is
    /// written to the board, and the count kept is added to the detail.
    /// </summary>
    private CampaignPhaseProgress Terminate(CampaignPhaseProgress progress)
    {
        StopHaul();
        RevokePermit();
        world.StopMoving();
        chase.End();
        Track(0);
        leg = default;
        EndSenseWalk();
        EndEdgeWait();
        EndRestWait();
        EndSightWalk();
        calmWaiting = flanking = stalkHolding = false;
        ApplySneak(false);
        if (progress.Block == CampaignBlock.Dead)
        {
            int kept = KeepOwedLoot();
            if (kept > 0)
            {
                progress = new CampaignPhaseProgress(progress.State, progress.Detail + "; " + kept + " kill(s) of loot left on the ground, their places kept for the next hunt", progress.Fraction, progress.Block, progress.Retryable, progress.Question, progress.AmountDone);
            }
        }
        return Finish(progress);
    }

    /// <summary>
    /// Writes the unfinished loot to the board for a later hunt of the same subject. The looter's
    /// current place comes first when looting was in progress, followed by the queue in order. It
    /// returns what the board reports as kept.
    /// </summary>
    private int KeepOwedLoot()
    {
        if (context == null || subject.Length == 0)
        {
            return 0;
        }
        List<CampaignPoint> places = new(owedLoot.Count + 1);
        List<string[]> items = new(owedLoot.Count + 1);
        if (stage == HuntStage.Loot && looter.Active && looter.Center.Known)
        {
            places.Add(looter.Center);
            items.Add(looter.ItemIds());
        }
        foreach (OwedLootEntry entry in owedLoot)
        {
            places.Add(entry.Where);
            items.Add(entry.Items);
        }
        if (places.Count == 0)
        {
            return 0;
        }
        return HuntOwedLoot.Keep(context.Board, subject, places, items);
    }

    /// <summary>
    /// Reads loot kept by earlier hunts of this subject into the owed queue, taking at most
    /// MaxOwedLoot entries and at least one.
    /// </summary>
    private void TakeKeptLoot()
    {
        if (context == null)
        {
            return;
        }
        List<CampaignPoint> places = new(4);
        List<string[]> items = new(4);
        HuntOwedLoot.Take(context.Board, subject, places, items);
        for (int i = 0; i < places.Count && owedLoot.Count < Math.Max(1, policy.MaxOwedLoot); i++)
        {
            owedLoot.Add(new OwedLootEntry { Where = places[i], Items = items[i] });
        }
    }

    /// <summary>
    /// Stores the terminal result; Done maps to Finished and every other state to Halted.
    /// </summary>
    private CampaignPhaseProgress Finish(CampaignPhaseProgress progress)
    {
        terminal = progress;
        lastDetail = progress.Detail;
        stage = progress.State == CampaignPhaseState.Done ? HuntStage.Finished : HuntStage.Halted;
        return progress;
    }

    /// <summary>
    /// Returns every field and counter to its start value. Begin calls it before reading a new
    /// phase, so nothing from an earlier hunt carries over.
    /// </summary>
    private void ResetState()
    {
        begun = false;
        terminal = null;
        stage = HuntStage.Idle;
        context = null;
        subject = item = lastDetail = "";
        amount = baseDone = attemptNo = 0;
        killBudget = failedChases = failedInRow = chases = 0;
        permitActive = false;
        nextObserve = searchStart = invalidSince = 0d;
        lastReleaseAt = 0d;
        releasedSeen = 0;
        noShotNote = "";
        shots.Clear();
        shotsSeen = missedSinceKill = shotsAtChase = 0;
        beganAt = 0d;
        targetHealth = 1f;
        Track(0);
        chase.End();
        memory.Clear();
        ledger.Reset();
        vitals.Reset();
        sightings.Clear();
        visibleIds.Clear();
        blacklistUntil.Clear();
        blacklist.Clear();
        rows.Clear();
        tableItems.Clear();
        looter.Reset();
        target = default;
        lastTargetPoint = default;
        roam = hauling = false;
        leg = default;
        legBest = 0f;
        legBestAt = nextSpot = 0d;
        killGoal = ownKills = relocations = killCreditMisses = 0;
        habitat = "";
        TallyUnsaved = OtherPreyKills = 0;
        spotBuffer.Clear();
        seenIds.Clear();
        senseBook.Clear();
        senseList.Clear();
        senseWalks = senseGiveUps = sensedKnown = 0;
        nextSense = 0d;
        sensePrefab = "";
        sensePoint = default;
        EndSenseWalk();
        owedLoot.Clear();
        outOfReach.Clear();
        DeferredLoots = 0;
        cancelReason = "";
        beyondKnown = senseWanted = 0;
        beyondPoint = CampaignPoint.Unknown;
        EndEdgeWait();
        EdgeWaits = 0;
        senseEmptySince = -1d;
        edgeSince = edgePlannedAt = edgeBestAt = 0d;
        edgeBest = 0f;
        restKnown = 0;
        restPoint = CampaignPoint.Unknown;
        EndRestWait();
        RestWaits = 0;
        restSince = 0d;
        EndSightWalk();
        sightStepId = 0;
        sightWindowEnd = nextSoftPrune = 0d;
        softRest.Clear();
        SightSteps = SightStepGiveUps = ClearShotReleases = 0;
        ResetStalk();
        LootGuards = HerdFlanks = Flanks = 0;
        CalmWaits = CalmResumes = StalkHolds = 0;
        StrayKills = GoalStops = 0;
        tableByPrefab.Clear();
        deathBuffer.Clear();
        mateBuffer.Clear();
        senseSighting = default;
        nextTrackSense = 0d;
        senseCalmSince = -1d;
        senseCalmId = 0;
        senseAlerted = false;
        senseMotionId = 0;
        senseMotionPoint = CampaignPoint.Unknown;
        senseMotionAt = 0d;
    }

    /// <summary>
    /// Clears the per-target motion, calm, stalk and flank state, so a new target starts with an
    /// unknown speed and no waits used.
    /// </summary>
    private void ResetStalk()
    {
        motionId = 0;
        motionPoint = CampaignPoint.Unknown;
        motionAt = 0d;
        targetSpeed = float.NaN;
        calmWaiting = stalkHolding = flanking = flankDone = false;
        calmSince = calmKnownAt = stalkHeld = stalkTickAt = flankSince = blindUntil = 0d;
        calmWaitsTarget = 0;
        flankX = flankZ = 0f;
    }

    /// <summary>
    /// Keeps one position sample per target and computes the speed once at least 0.4 s have passed.
    /// For example, 1.2 m in 0.6 s gives 2 m/s. A new id restarts sampling with an unknown speed.
    /// </summary>
    private void NoteMotion(int id, CampaignPoint point, double now)
    {
        if (id == 0 || !point.Known)
        {
            return;
        }
        if (motionId != id)
        {
            motionId = id;
            motionPoint = point;
            motionAt = now;
            targetSpeed = float.NaN;
            return;
        }
        double elapsed = now - motionAt;
        if (elapsed < 0.4)
        {
            return;
        }
        if (motionPoint.Known)
        {
            targetSpeed = (float)(motionPoint.DistanceTo(point) / elapsed);
        }
        motionPoint = point;
        motionAt = now;
    }

    /// <summary>
    /// One kill whose drops are still on the ground: its position and the items to look for there.
    /// </summary>
    private struct OwedLootEntry
    {
        public CampaignPoint Where;
        public string[] Items;
    }
}
