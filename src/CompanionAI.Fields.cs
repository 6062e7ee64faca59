/*
 * Holds all per-instance state of the CompanionAI behaviour, a sealed partial class derived from
 * BaseAI, as fields with their starting values. Timestamps start far in the past, at negative
 * infinity or at -1, so that interval checks against them pass on the first test. Scratch arrays,
 * lists and sets are created once here at fixed sizes or starting capacities. Helper objects such
 * as sessions, ledgers, books and trackers are each created once and held through readonly
 * references. Several groups of arrays share a length so that one index addresses the same slot in
 * each of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
	public sealed partial class CompanionAI : BaseAI
	{
		// -100 means never, so the first check always runs.
		private float awPathAt = -100f;
		private float ownsResolveAt = -100f;
		private float areaNoteAt = -100f;
		private float areaHeldAt = -100f;
		private string areaHeldNote = "";
		/// <summary>
		/// The 32 is only a starting capacity and the list grows past it. The -1000 start for
		/// dungeonWalkAt puts the last walk far enough back that a first elapsed-time test of up to
		/// 1000 passes on a clock starting near zero.
		/// </summary>
		private readonly List<Vector3> dungeonPath = new List<Vector3>(32);
		private float dungeonWalkAt = -1000f;
		/// <summary>
		/// Keyed by a long, so each key holds one NoRouteLook. Writing through the indexer replaces
		/// an existing entry, while Add with a repeated key throws.
		/// </summary>
		private readonly Dictionary<long, NoRouteLook> dungeonNoRoute = new Dictionary<long, NoRouteLook>();
		private readonly HuntWatch huntWatch = new HuntWatch();
		private float huntUnseenJournalAt = -100f;
		/// <summary>
		/// int.MinValue serves as a "no signature yet" start, so the first real armor signature
		/// differs from it unless it is int.MinValue itself.
		/// </summary>
		private int lastArmorSignature = int.MinValue;
		private readonly AutoWorkLedger autoLedger = new AutoWorkLedger();
		private readonly AutoWorkIdleClock autoIdle = new AutoWorkIdleClock();
		private readonly AutoWorkSession autoSession = new AutoWorkSession();
		/// <summary>
		/// These timestamps are doubles set to negative infinity rather than a finite sentinel. Any
		/// finite time minus negative infinity is positive infinity, so the first interval test
		/// passes however long the interval is. For example, 3.0 - (-∞) = +∞.
		/// </summary>
		private double autoLastAt = double.NegativeInfinity;
		private double autoCommandAt = double.NegativeInfinity;
		private string autoLogged = "";
		private string autoLastEnd = "";
		/// <summary>
		/// StringComparer.Ordinal compares keys by exact characters, with no culture or case
		/// folding, so "Fire" and "fire" are two separate keys.
		/// </summary>
		private readonly Dictionary<string, Fireplace> autoFires = new Dictionary<string, Fireplace>(StringComparer.Ordinal);
		private readonly List<StationReading> autoStations = new List<StationReading>();
		private string autoTendFuel = "";
		private string autoProductItem = "";
		private string autoUpkeepLine = "";
		private string autoCollectSummary = "";
		private string autoCollectLine = "";
		private string autoRepairLine = "";
		private readonly List<CookingFoodOption> autoFoodOptions = new List<CookingFoodOption>();
		private string autoFoodOutput = "";
		private string autoFoodShort = "";
		private string autoFishCooked = "";
		private readonly Dictionary<string, int> autoTendKept = new Dictionary<string, int>(StringComparer.Ordinal);
		private string autoReadLogged = "";
		private float biomeReadAt = -1000f;
		private float biomeActAt = -1000f;
		private float biomeZonesAt = -1000f;
		/// <summary>
		/// A NaN in x and z marks "no target yet". Any distance or comparison built from it is NaN
		/// or false, so it never counts as near a real point.
		/// </summary>
		private Vector3 biomeTargetAt = new Vector3(float.NaN, 0f, float.NaN);
		private Vector3 biomeHoldTarget = new Vector3(float.NaN, 0f, float.NaN);
		private readonly Dictionary<string, float> biomeTold = new Dictionary<string, float>(StringComparer.Ordinal);
		private string bossClipNow = "";
		/// <summary>
		/// Both arrays hold 8 slots, so one index can pair an impact with an owner. Reference-type
		/// slots start as null until they are filled.
		/// </summary>
		private readonly BossImpact[] bossScanImpacts = new BossImpact[8];
		private readonly Character[] bossScanOwners = new Character[8];
		/// <summary>
		/// The four heading arrays share a length of 7, so index i refers to one heading across x,
		/// z, exit value and the outside flag.
		/// </summary>
		private readonly float[] bossHeadingX = new float[7];
		private readonly float[] bossHeadingZ = new float[7];
		private readonly float[] bossHeadingExit = new float[7];
		private readonly bool[] bossHeadingOutside = new bool[7];
		private readonly Attack[] bossTriggerAttacks = new Attack[4];
		/// <summary>
		/// FiredAt starts as NaN in all four slots while SeenAt and FirstAt start at 0. A test such
		/// as now - firedAt &gt; limit is false for NaN, so an unset slot never reads as fired long
		/// ago.
		/// </summary>
		private readonly float[] bossTriggerFiredAt = { float.NaN, float.NaN, float.NaN, float.NaN };
		private readonly float[] bossTriggerSeenAt = new float[4];
		private readonly bool[] bossTriggerLogged = new bool[4];
		/// <summary>
		/// Four instances are made up front, matching the length-4 boss trigger arrays, so no slot
		/// is ever null.
		/// </summary>
		private readonly ClipReadTrack[] bossReadTracks =
		{
			new ClipReadTrack(), new ClipReadTrack(), new ClipReadTrack(), new ClipReadTrack(),
		};
		private readonly float[] bossTriggerFirstAt = new float[4];
		private readonly bool[] bossWindupNoted = new bool[4];
		private readonly int[] bossPaceStage = new int[4];
		private readonly AttackWindupMemory bossWindupMemory = new AttackWindupMemory();
		private float bossFootingJournalAt = -100f;
		private int asideRollSign = 1;
		private float bossEscapeFailedAt = -1f;
		private float bossShieldDownAt = -100f;
		private float bossReserveHoldSince = -1f;
		private float bossReserveReleasedUntil = -1f;
		private float bossReserveLoggedAt = -100f;
		private readonly Collider[] guardBuffer = new Collider[48];
		private readonly HashSet<Character> guardDuplicates = new HashSet<Character>();
		// Last bodyguard decision, -100 = never.
		private float guardScanAt = -100f;
		private float guardJournalAt = -1000f;
		private float guardRetreatJournalAt = -1000f;
		private float guardRunJournalAt = -1000f;
		private readonly GuardEpisode guardEpisode = new GuardEpisode();
		private float stationaryFreeLoggedAt = -100f;
		private float ownHitAt = -1f;
		private readonly ChaseWatch chase = new ChaseWatch();
		private readonly float[] flankBearings = new float[8];
		private string sideStepStatus = "";
		private float bossSightAt = -1f;
		private int bossSideSign = 1;
		private float dangerFightUntil = -1f;
		/// <summary>
		/// Fixed three-entry table of step values, two at 2 and one at 1.5. The array reference is
		/// readonly but its entries can still be written.
		/// </summary>
		private readonly float[] bossSteps = { 2f, 2f, 1.5f };
		/// <summary>
		/// No access modifier is given, and class members default to private in C#. Six records are
		/// created up front, so every slot holds an object from the start.
		/// </summary>
		readonly CombatWhyRecord[] whyRecords = new CombatWhyRecord[6]
		{
			new CombatWhyRecord(), new CombatWhyRecord(), new CombatWhyRecord(),
			new CombatWhyRecord(), new CombatWhyRecord(), new CombatWhyRecord()
		};
		private string lastDefenseTactics = "";
		private readonly HashSet<int> tacticJournaled = new HashSet<int>();
		private float keepRunSince = -1f;
		private float killsHereJournalAt = -1000f;
		private float incomingAttackSince = -1f;
		private readonly NavigationProgress progress = new NavigationProgress();
		private readonly ObservedThreatDamage threatDamage = new ObservedThreatDamage();
		private readonly EnemyStrikeBook strikes = new EnemyStrikeBook();
		private readonly SwingDurationTracker ownSwing = new SwingDurationTracker();
		private float counterSince = -1f;
		/// <summary>
		/// A string array starts with every one of its 28 entries null, not empty. Code reading it
		/// sees null until a slot has been written.
		/// </summary>
		private readonly string[] combatJournal = new string[28];
		private string lastRetreatKind = "";
		/// <summary>
		/// The goal x, z and distance arrays share a length of 6, so one index names a single
		/// retreat goal across all three.
		/// </summary>
		private readonly float[] retreatGoalX = new float[6];
		private readonly float[] retreatGoalZ = new float[6];
		private readonly float[] retreatGoalDistance = new float[6];
		private readonly DodgeRequestLedger dodgeLedger = new DodgeRequestLedger();
		private readonly CombatMemoryStore combatMemory = new CombatMemoryStore();
		private string episodeName = "";
		/// <summary>
		/// ledger and ledgerStationary share a length of 16, so the flag at index i belongs to the
		/// entry at index i. roleIds and roleOf below also hold 16.
		/// </summary>
		private readonly ThreatEntry[] ledger = new ThreatEntry[16];
		private readonly bool[] ledgerStationary = new bool[16];
		private float vigilantSeenAt = -100f;
		private float friendWaitSince = -1f;
		// Sidestep state: a short lateral run and when it ends.
		private float sideStepUntil = -1f;
		/// <summary>
		/// sideStepSign, asideRollSign, bossSideSign and playbookRollSign all start at +1, so a
		/// first sidestep or roll uses the positive side unless it is flipped.
		/// </summary>
		private int sideStepSign = 1;
		private float lastSeenAt = -100f;
		private string followActivityStatus = "";
		private string evasionStatus = "";
		/// <summary>
		/// Starts from PersonalityPlanningPolicy.Default. This field is not readonly, so it can be
		/// replaced later.
		/// </summary>
		private PersonalityPlanningPolicy personality = PersonalityPlanningPolicy.Default;
		/// <summary>
		/// A fixed array of 96 is a hard cap: at most 96 colliders fit in it, unlike the lists
		/// below, which can grow.
		/// </summary>
		private readonly Collider[] perceptionBuffer = new Collider[96];
		private readonly List<Character> nearbyCharacters = new List<Character>(24);
		private readonly List<Character> visibleEnemies = new List<Character>(12);
		private readonly HashSet<Character> perceptionDuplicates = new HashSet<Character>();
		private readonly Collider[] closeAttackBuffer = new Collider[48];
		/// <summary>
		/// closeAttackCandidates and closeAttackDistances share a length of 6, so the distance at
		/// index i belongs to the candidate at index i.
		/// </summary>
		private readonly Character[] closeAttackCandidates = new Character[6];
		private readonly float[] closeAttackDistances = new float[6];
		private readonly HashSet<Character> closeAttackDuplicates = new HashSet<Character>();
		private readonly Collider[] collectBuffer = new Collider[96];
		/// <summary>
		/// The candidates and distances arrays share a length of 24 and pair by index. The buffer
		/// of 96 colliders is larger than the 24 candidate slots.
		/// </summary>
		private readonly ItemDrop[] collectCandidates = new ItemDrop[24];
		private readonly float[] collectDistances = new float[24];
		private readonly HashSet<ItemDrop> collectDuplicates = new HashSet<ItemDrop>();
		private readonly CollectScanBudget collectBudget = new CollectScanBudget();
		private float pathBlockedSince = -1f;
		private float recentAttackTime = -100f;
		private float committedStepRefusedEpisode = -1f;
		private float directorMoveUntil = -1f;
		private int directorMoveFrame = -1;
		/// <summary>
		/// Keyed by int, with one float per key. Writing through the indexer overwrites the earlier
		/// time for the same key.
		/// </summary>
		private readonly Dictionary<int, float> sightSeenAt = new Dictionary<int, float>();
		private float repairJournalAt = -100f;
		private float followReclaimAt = -1000f;
		private float followReclaimCheckAt = -1000f;
		private float followReclaimLogAt = -1000f;
		/// <summary>
		/// groupFoes and groupChars share a length of 24, so slot i of each can refer to the same
		/// foe.
		/// </summary>
		private readonly GroupFoe[] groupFoes = new GroupFoe[24];
		private readonly Character[] groupChars = new Character[24];
		private float groupSceneAt = -100f;
		private float groupJournalAt = -1000f;
		private float groupHoldSince = -1f;
		private readonly AnchorSpot[] anchorSpots = new AnchorSpot[8];
		private float anchorUntil = -1f;
		private float anchorHereAt = -100f;
		private float anchorCrowdJournalAt = -1000f;
		/// <summary>
		/// Starts at 8, equal to the length of anchorSpots, so at the start every spot counts as
		/// open.
		/// </summary>
		private int anchorHereOpen = 8;
		private string anchorStatus = "";
		/// <summary>
		/// The route x, z and length arrays and groupGoalOrder all hold 6, so an order entry can
		/// index into the three route arrays.
		/// </summary>
		private readonly float[] groupRouteX = new float[6];
		private readonly float[] groupRouteZ = new float[6];
		private readonly float[] groupRouteLength = new float[6];
		private readonly int[] groupGoalOrder = new int[6];
		private readonly CombatGuardTally guardTally = new CombatGuardTally();
		private readonly CalmLatch closeInLatch = new CalmLatch();
		private float packGuardSince = -1f;
		private float ladBlockedAt = -1000f;
		/// <summary>
		/// One attempt count per int key. A key that is absent has no count until it is added.
		/// </summary>
		private readonly Dictionary<int, int> ladAttempts = new Dictionary<int, int>();
		private readonly List<LadderCandidate> ladCandidates = new List<LadderCandidate>(8);
		private readonly List<Ladder> ladSources = new List<Ladder>(8);
		private float ladEpisodeSince = -1000f;
		private int playbookRollSign = 1;
		private float playbookJudgedAt = -100f;
		private float playbookJournalAt = -100f;
		private int punishReadFrame = -1;
		/// <summary>
		/// Starts at -2, below the -1 of punishReadFrame, so it differs from any swing count of -1
		/// or more.
		/// </summary>
		private int punishLoggedSwings = -2;
		private float punishLoggedAt = -100f;
		private float raidScanAt = -100f;
		private float raidLastRaiderAt = -1000f;
		private float raidRunJournalAt = -1000f;
		private float raidDeclineJournalAt = -1000f;
		private readonly Collider[] raidBuffer = new Collider[64];
		private readonly HashSet<Character> raidDuplicates = new HashSet<Character>();
		private readonly Dictionary<Character, StructureUrgency> structureAttackers = new Dictionary<Character, StructureUrgency>();
		private readonly Dictionary<int, float> raidPieceHealth = new Dictionary<int, float>();
		private readonly HashSet<int> raidDamagedPieces = new HashSet<int>();
		private readonly HashSet<int> raidEngaged = new HashSet<int>();
		private readonly HashSet<int> raidDeclinedIds = new HashSet<int>();
		private readonly HashSet<Character> raidUnwinnable = new HashSet<Character>();
		private readonly RaidEpisode raidEpisode = new RaidEpisode();
		private string raidEventText = "";
		/// <summary>
		/// Computed once when the object is built, by calling RaidDefenseRules.Profile. The field
		/// is not readonly, so later code may replace it.
		/// </summary>
		private RaidProfile raidProfile = RaidDefenseRules.Profile("");
		/// <summary>
		/// -1 lies outside the range of counts of 0 or more, so the first real count of 0 or more
		/// always differs from it.
		/// </summary>
		private int realThreatSeen = -1;
		private float realThreatLoggedAt = -100f;
		private string realThreatLoggedName = "";
		private readonly WaitSeatTracker waitSeat = new WaitSeatTracker();
		private float waitSeatArrivedAt = -1f;
		/// <summary>
		/// kiteClearance, kiteCommander and kiteHeadings share a length of 8 and pair by index.
		/// kiteGround and kiteDepth below share a separate length of 6.
		/// </summary>
		private readonly RangedKiteController kite = new RangedKiteController();
		private readonly float[] kiteClearance = new float[8];
		private readonly float[] kiteCommander = new float[8];
		private readonly Vector3[] kiteHeadings = new Vector3[8];
		private float kiteShooterNoteAt = -1000f;
		private float tacticsKeepUntil = -1f;
		private float kiteWalkedAt = -1000f;
		private readonly float[] kiteGround = new float[6];
		private readonly float[] kiteDepth = new float[6];
		private readonly int[] roleIds = new int[16];
		private readonly ThreatRole[] roleOf = new ThreatRole[16];
		private float lastAvoidJournal = -1000f;
		private float supplyAt = -1000f;
		private float disengageSince = -1f;
		private float unseenJournalAt = -1000f;
		/// <summary>
		/// A HashSet of ints holds each id at most once, so adding the same id twice leaves a
		/// single entry.
		/// </summary>
		private readonly HashSet<int> ammoRecGiveUp = new HashSet<int>();
		private readonly Collider[] ammoBuffer = new Collider[64];
		private float ammoRecScanAt = -1000f;
		private float ammoRecFightAt = -1000f;
		private readonly DoorPassSession doorPass = new DoorPassSession();
		private readonly DoorRefusalBook doorBook = new DoorRefusalBook();
		/// <summary>
		/// At 160, this is the largest collider buffer in the class. Colliders beyond its length do
		/// not fit in it.
		/// </summary>
		private readonly Collider[] doorBuffer = new Collider[160];
		private readonly HashSet<Door> doorSeen = new HashSet<Door>();
		private float doorEpisodeAt = -1000f;
		private float doorProbeAt = -1000f;
		private float doorRefusalAt = -1000f;
		private float doorWideAt = -1000f;
		private string doorRefusal = "";
		private readonly AllyYieldSession allyYield = new AllyYieldSession();
		private readonly CommanderMotionTracker commanderMotion = new CommanderMotionTracker();
		private readonly YieldCandidate[] yieldCandidates = new YieldCandidate[10];
		private float doorwayCheckAt = -1000f;
		private string yieldStatus = "";
		private readonly ShipOverboardSession overSession = new ShipOverboardSession();
		/// <summary>
		/// overBook and shipBook are separate ShipAttemptBook instances, so attempts recorded in
		/// one never show up in the other.
		/// </summary>
		private readonly ShipAttemptBook overBook = new ShipAttemptBook();
		private readonly Collider[] overHullHits = new Collider[24];
		private float overAboardAt = -1000f;
		private float overSwimSince = -1f;
		private float overEvalAt = -1000f;
		private float overShoreAt = -1000f;
		private int overBoardCell = -1;
		private readonly ShipShoreSearch overSearch = new ShipShoreSearch();
		private readonly ShipShoreCache overShoreCache = new ShipShoreCache();
		private readonly ShipPassengerSession shipSession = new ShipPassengerSession();
		private readonly ShipAttemptBook shipBook = new ShipAttemptBook();
		private readonly ShipDeckPlanner shipDeck = new ShipDeckPlanner();
		private readonly ShipBoardAnchor shipBoardAnchor = new ShipBoardAnchor();
		/// <summary>
		/// Two raycast hit buffers of different sizes, 16 and 64. Each caps how many hits it can
		/// hold.
		/// </summary>
		private readonly RaycastHit[] shipHits = new RaycastHit[16];
		private readonly RaycastHit[] shipProbeHits = new RaycastHit[64];
		/// <summary>
		/// Ground height, liquid height and hull flag arrays share a length of 12, so index i
		/// describes one probe across all three.
		/// </summary>
		private readonly float[] shipGroundY = new float[12];
		private readonly float[] shipLiquidY = new float[12];
		private readonly bool[] shipHull = new bool[12];
		/// <summary>
		/// All shipTmp arrays and shipSortBuffer hold 256, so one index addresses the same cell in
		/// each of them, cargo and piece flags included.
		/// </summary>
		private readonly float[] shipTmpX = new float[256];
		private readonly float[] shipTmpY = new float[256];
		private readonly float[] shipTmpZ = new float[256];
		private readonly float[] shipTmpN = new float[256];
		private readonly int[] shipTmpIx = new int[256];
		private readonly int[] shipTmpIz = new int[256];
		private readonly bool[] shipTmpBlocked = new bool[256];
		private readonly float[] shipSortBuffer = new float[256];
		private readonly List<Collider> shipColliderList = new List<Collider>(8);
		private readonly List<Renderer> shipRendererList = new List<Renderer>(8);
		private readonly List<Collider> shipCargoList = new List<Collider>(8);
		private readonly List<Collider> shipPieceList = new List<Collider>(8);
		private readonly bool[] shipTmpCargo = new bool[256];
		private readonly bool[] shipTmpPiece = new bool[256];
		private float shipExitPlanAt = -1000f;
		private int shipBoardIndex = -1;
		private int shipHoldIndex = -1;
		private int shipExitRim = -1;
		private float shipDeckAt = -1000f;
		private float shipEvalAt = -1000f;
		private float shipExitAt = -1000f;
		private string shipNote = "";
		/// <summary>
		/// A second ShipShoreSearch and ShipShoreCache pair, separate from overSearch and
		/// overShoreCache, so their results do not mix.
		/// </summary>
		private readonly ShipShoreSearch exitSearch = new ShipShoreSearch();
		private readonly ShipShoreCache exitShoreCache = new ShipShoreCache();
		private readonly WorkAdvisor advisor = new WorkAdvisor();
		private readonly List<WorkObservation> advObserved = new List<WorkObservation>(16);
		private readonly List<Piece> advPieces = new List<Piece>(128);
		/// <summary>
		/// Set to double negative infinity like the auto-work timestamps, so the first elapsed-time
		/// test against each passes.
		/// </summary>
		private double advFactsAt = double.NegativeInfinity;
		private double advLineAt = double.NegativeInfinity;
		private double advFaultAt = double.NegativeInfinity;
		/// <summary>
		/// Starts as StatusLine.None until a line is assigned.
		/// </summary>
		private StatusLine advLine = StatusLine.None;
		private readonly List<ForestryTree> forestryTrees = new List<ForestryTree>();
		private readonly List<ForestryTree> forestryRound = new List<ForestryTree>();
		private readonly ForestryState forestryState = new ForestryState();
		private readonly ForestrySession forestrySession = new ForestrySession();
		/// <summary>
		/// forestryWalk and idleWalk are built with the same 7d argument but are separate objects,
		/// so their progress is tracked on its own.
		/// </summary>
		private readonly WorkApproachProgress forestryWalk = new WorkApproachProgress(7d);
		private readonly List<ItemDrop> forestryDrops = new List<ItemDrop>();
		private readonly List<ForestrySlot> forestrySlots = new List<ForestrySlot>();
		/// <summary>
		/// Keyed by ForestryTree objects, so lookups use that type's equality. forestryRefused
		/// below is keyed the same way.
		/// </summary>
		private readonly Dictionary<ForestryTree, List<ForestryPoint>> forestrySpots = new Dictionary<ForestryTree, List<ForestryPoint>>();
		private readonly Dictionary<ForestryTree, HashSet<int>> forestryRefused = new Dictionary<ForestryTree, HashSet<int>>();
		private readonly List<ForestryPoint> forestryTaken = new List<ForestryPoint>();
		private readonly List<ForestryPoint> forestryTreePoints = new List<ForestryPoint>();
		private readonly List<ForestryPoint> forestryBuildingPoints = new List<ForestryPoint>();
		private readonly List<ForestryPlacement> forestryReceipt = new List<ForestryPlacement>();
		private readonly List<KeyValuePair<TreeKind, int>> forestryByKind = new List<KeyValuePair<TreeKind, int>>();
		private readonly Dictionary<string, int> forestryReasons = new Dictionary<string, int>(StringComparer.Ordinal);
		/// <summary>
		/// Starts at NothingFelled, so before any forestry round this is the reported block.
		/// </summary>
		private ForestryBlock forestryLastBlock = ForestryBlock.NothingFelled;
		private string forestryLastLine = "";
		private string forestryLastEnd = "";
		private readonly AutoWorkIdleClock forestryStill = new AutoWorkIdleClock();
		/// <summary>
		/// Only x is NaN here, unlike the biome targets, where both x and z are NaN. A NaN check on
		/// x alone is enough to tell that it is unset.
		/// </summary>
		private Vector3 baseErrandLast = new Vector3(float.NaN, 0f, 0f);
		private readonly IdleState idleState = new IdleState();
		private readonly IdleSession idleSession = new IdleSession();
		private readonly IdleDeedLog idleDeeds = new IdleDeedLog();
		private readonly List<WorkProblem> idleProblems = new List<WorkProblem>(8);
		private readonly AutoWorkIdleClock idleQuiet = new AutoWorkIdleClock();
		private readonly AutoWorkIdleClock idleStill = new AutoWorkIdleClock();
		private readonly WorkApproachProgress idleWalk = new WorkApproachProgress(7d);
		private double idleCommandAt = double.NegativeInfinity;
		private IdleBlock idleLastBlock = IdleBlock.NotReady;
		private string idleLastLine = "";
		private readonly Dictionary<int, KeepStockRecipe> keepRecipes = new Dictionary<int, KeepStockRecipe>();
		/// <summary>
		/// Not readonly, and it starts as the shared empty array from Array.Empty, so it is
		/// replaced with a new array rather than resized.
		/// </summary>
		private KeepStockLine[] keepLines = Array.Empty<KeepStockLine>();
		private string keepRead = "";
		private string keepLogged = "";
		private string keepEnd = "";
		private readonly CatchUpTracker mvCatchTracker = new CatchUpTracker();
		/// <summary>
		/// Starts at -100000, much further back than the usual -1000, so an elapsed-time test of up
		/// to 100000 passes on a clock starting near zero.
		/// </summary>
		private float mvCatchAt = -100000f;
		private float mvCatchLogAt = -1000f;
		private float farFollowTryAt = -100f;
		private float mvPassSeenAt = -1000f;
		private float mvPassCheckAt = -1000f;
		private readonly WallSweepDetector mvDoorSweep = new WallSweepDetector();
		private float mvDoorProbeAt = -1000f;
		private float mvDoorReachAt = -1000f;
		private float mvDoorTickAt = -1000f;
		private float mvDoorRetryAt = -1000f;
		private readonly GameFarRouteTerrain mvFarTerrain = new GameFarRouteTerrain();
		private float mvFarTrailAt = -1000f;
		private string mvFarSuffix = "";
		private int mvFarSuffixLeg = -1;
		private int mvFarSuffixMeters = -1;
		private readonly GaitState gaitState = new GaitState();
		private readonly PathCourse polishCourse = new PathCourse();
		private readonly List<Vector3> polishCorners = new List<Vector3>(64);
		private readonly FormationTracker formation = new FormationTracker();
		private readonly CommanderMotionTracker followMotion = new CommanderMotionTracker();
		private readonly StuckLadder stuckLadder = new StuckLadder();
		private float polishReplanAt = -1000f;
		private float polishSlopeAt = -1000f;
		private float polishIdleSince = -1f;
		private float polishLastIdleTurn = -1000f;
		/// <summary>
		/// Starts as a Jog gait with the Default reason until a gait is decided.
		/// </summary>
		private GaitDecision lastGait = new GaitDecision(MovementGait.Jog, GaitReason.Default);
		/// <summary>
		/// Two-slot ground and depth arrays pair by index.
		/// </summary>
		private readonly float[] mvStraightGround = new float[2];
		private readonly float[] mvStraightDepth = new float[2];
		/// <summary>
		/// Throttle 1 with an until of -1. A test such as now &lt; polishThrottleUntil is false for
		/// any clock of 0 or more, so no throttle window is open at the start.
		/// </summary>
		private float polishThrottle = 1f;
		private float polishThrottleUntil = -1f;
		private float swProbeAt = -1000f;
		private float swSeaAt = -1000f;
		private float swSwimSince = -1f;
		private float swNoEntryUntil = -1000f;
		private float swStallAt = -1f;
		private float swNavUntil = -1f;
		/// <summary>
		/// NaN means no nearest distance yet. Comparisons with NaN are false, so it never counts as
		/// nearer or farther than a real distance.
		/// </summary>
		private float swNearestMeters = float.NaN;
		private float swSteerAt = -1000f;
		private string swBackStatus = "";
		private float taskSwimProbeAt = -1000f;
		private float taskSwimRefusedUntil = -1000f;
		private float swSkipAt = -1000f;
		private float swClimbUntil = -1000f;
		private float swWetProbeAt = -1000f;
		private float swPhaseSwimUntil = -1000f;
		/// <summary>
		/// Eight cache slots. The 80-slot depth and point arrays below are sized separately.
		/// </summary>
		private readonly SwimReachEntry[] swimReachCache = new SwimReachEntry[8];
		/// <summary>
		/// swimReachDepths and swimReachPoints pair each depth with its point, 80 each.
		/// </summary>
		private readonly float[] swimReachDepths = new float[80];
		private readonly Vector3[] swimReachPoints = new Vector3[80];
		private readonly List<Vector3> swimReachCorners = new List<Vector3>(64);
		private readonly float[] mvStairHeights = new float[9];
		private readonly MovementSupervisor mvSupervisor = new MovementSupervisor();
		private readonly BreadcrumbTrail mvTrail = new BreadcrumbTrail();
		private float mvTerrainAt = -1000f;
		private float mvSleeperAt = -1000f;
		/// <summary>
		/// Positive infinity, so any finite distance compares smaller than the starting value.
		/// </summary>
		private float mvSleeperDistance = float.PositiveInfinity;
		/// <summary>
		/// A second MovementSupervisor, separate from mvSupervisor, so its state does not mix with
		/// the first.
		/// </summary>
		private readonly MovementSupervisor mvTaskSupervisor = new MovementSupervisor();
		private float mvCrowdAt = -1000f;
		private float mvQueueSince = -1f;
		private float mvDoorWaitSince = -1f;
		/// <summary>
		/// Starts at 1, not 0, so a division by this count is defined before it is updated.
		/// </summary>
		private int mvCompanions = 1;
		/// <summary>
		/// mvIds has 12 fixed slots, and mvMates starts with a capacity of 12 but can grow past it.
		/// </summary>
		private readonly long[] mvIds = new long[12];
		private readonly List<CompanionAI> mvMates = new List<CompanionAI>(12);
		/// <summary>
		/// mvDepths and mvPoints hold 80 each, the same as swimReachDepths and swimReachPoints, and
		/// pair by index.
		/// </summary>
		private readonly float[] mvDepths = new float[80];
		private readonly Vector3[] mvPoints = new Vector3[80];
		private readonly List<Vector3> mvCorners = new List<Vector3>(64);
		private readonly List<Vector3> mvDryCorners = new List<Vector3>(64);
		private readonly float[] mvProfile = new float[8];
		/// <summary>
		/// mvBanks and mvBankPoints share a length of 96, so the point at index i belongs to the
		/// candidate at index i.
		/// </summary>
		private readonly MovementWaterRules.BankCandidate[] mvBanks = new MovementWaterRules.BankCandidate[96];
		private readonly Vector3[] mvBankPoints = new Vector3[96];
		private float mvProbeAt = -1000f;
		private float mvBankAt = -1000f;
		private float mvWaitSince = -1f;
		private int mvJumpActedIndex = -1;
		/// <summary>
		/// NaN means no height probed yet. Any equality test against it is false, so even a first
		/// reading equal to some earlier value counts as different.
		/// </summary>
		private float mvLastProbeHeight = float.NaN;
		private readonly ObstacleBook obsBook = new ObstacleBook();
		private float obsBlockedSince = -1f;
		private float obsLastExhaust = -1000f;
		private string obsBreakItem = "";
		private readonly List<Vector3> obsPath = new List<Vector3>(48);
		private readonly Dictionary<long, float> obsFailedBreaks = new Dictionary<long, float>();
		private readonly ObstacleFollowWatch followWatch = new ObstacleFollowWatch();
		private readonly List<Vector3> followWatchPath = new List<Vector3>(48);
		private readonly NearReachGate nearGate = new NearReachGate();
		private readonly List<Vector3> nearPath = new List<Vector3>(48);
		private float nearTickAt = -1000f;
		/// <summary>
		/// A second ObstacleBook, separate from obsBook, so its entries do not show up in the
		/// first.
		/// </summary>
		private readonly ObstacleBook linkBook = new ObstacleBook();
		private readonly List<Vector3> jumpLinkPath = new List<Vector3>(48);
		private string jumpLinkPieceNote = "";
		private float jumpLinkTiredSince = -1f;
		private float jumpLinkWetSince = -1f;
		private string jumpLinkWhat = "";
		private string jumpLinkNote = "";
		private readonly RockSession rockSession = new RockSession();
		private float rockMoved = 1f;
		private string obsBreakWhy = "";
		private float rockFaceSince = -1f;
		/// <summary>
		/// rockRefusedX and rockRefusedZ are parallel lists, so entry i of each forms one refused
		/// x,z point. They need to stay the same length.
		/// </summary>
		private readonly List<float> rockRefusedX = new List<float>(8);
		private readonly List<float> rockRefusedZ = new List<float>(8);
		private readonly ObstacleRouteBook obsRoutes = new ObstacleRouteBook();
		private float obsWayCacheAt = -1000f;
		private readonly DailyRoutineTracker routine = new DailyRoutineTracker();
		/// <summary>
		/// Set to float negative infinity here, while the auto-work and idle command times use
		/// double.
		/// </summary>
		private float routineCommandAt = float.NegativeInfinity;
		private float routineEvaluatedAt = float.NegativeInfinity;
		/// <summary>
		/// Same pattern as baseErrandLast: only x is NaN, which marks "no last trade trip".
		/// </summary>
		private Vector3 tradeTripLast = new Vector3(float.NaN, 0f, 0f);

		/// <summary>
		/// The body is empty. Field initializers run before the constructor body, so every field
		/// above is already set when the object is created.
		/// </summary>
		public CompanionAI()
		{
		}
	}
}
