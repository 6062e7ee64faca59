/*
 * Connects a companion to the active-world keep-alive system and holds the per-companion state
 * that the rest of this partial class reads and writes. ActiveWorldTick sends the companion's
 * lease a heartbeat each call, and ActiveWorldLeash reads the leash distance. ActiveWorldRedirect
 * lets the long-travel planner rewrite, hold or cancel a move before the ordinary movement code
 * acts on it. ActiveWorldQueryPath is handed to that planner as a delegate and answers
 * path-readiness questions from a one-entry cache. The redirect shares pathFailures, moving,
 * retryDelay and recoveryActive with the movement code, so its outcome can reset or end the normal
 * path retry cycle.
 */
using System;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Delegate handed to CompanionLongTravel.Advance. It is made from the ActiveWorldQueryPath
        /// method group on the first redirect and then kept, because each method-group conversion
        /// creates a new delegate object.
        /// </summary>
        System.Func<Vector3, TravelPath> awPathQuery;
        /// <summary>
        /// Point of the last real path query. ActiveWorldQueryPath reuses awPathValue while a new
        /// point is within 2 m of this one and the answer is under half a second old.
        /// </summary>
        Vector3 awPathPoint;
        /// <summary>
        /// Ready or NotReady, as returned by the last HavePath call made through
        /// ActiveWorldQueryPath.
        /// </summary>
        TravelPath awPathValue;
        /// <summary>
        /// Passed to Advance as its return-leg argument. It starts false, and neither method here
        /// changes it.
        /// </summary>
        bool awReturnLeg;
        /// <summary>
        /// Sends the companion's lease, if it has one, a heartbeat with the real-time clock, the
        /// observed enemy count and the health fraction. The global lease-count check runs first,
        /// so the lookup by body is skipped when no lease exists anywhere.
        /// </summary>
        private void ActiveWorldTick()
        {
            // The heartbeat belongs to a live lease; static read path when nothing holds.
            if (ActiveWorldKeepAlive.AllLeases.Count == 0) { return; }
            // A companion without its own lease does nothing, even while other companions hold
            // leases.
            ActiveWorldLease lease = ActiveWorldKeepAlive.Find(body);
            if (lease == null) { return; }
            // Time.realtimeSinceStartupAsDouble ignores Time.timeScale and keeps double precision
            // over long sessions. The lease therefore measures real elapsed time, not game time.
            ActiveWorldKeepAlive.Tick(lease, Time.realtimeSinceStartupAsDouble, observedEnemies, body.GetHealthPercentage());
        }

        /// <summary>
        /// Leash distance for this companion. It is read fresh from ActiveWorldGate on every call,
        /// and nothing is cached here.
        /// </summary>
        private float ActiveWorldLeash()
        {
            return ActiveWorldGate.LeashMeters(body);
        }

        /// <summary>
        /// Answers whether a path to point is ready, calling HavePath only when the one-entry cache
        /// misses. Example: a query for (10,0,10) at time 20.0 calls HavePath. A query for
        /// (11,0,10) at 20.3 is 1 m away (squared 1 &lt; 4) and 0.3 s old, so it gets the stored
        /// answer. The same point queried at 20.6 calls HavePath again. Because only one point is
        /// kept, alternating between two points more than 2 m apart calls HavePath every time.
        /// </summary>
        private TravelPath ActiveWorldQueryPath(Vector3 point)
        {
            // Comparing squared distance with 4 means "within 2 m" without a square root. Both the
            // age test and the distance test must pass for a cache hit.
            if (Time.time - awPathAt < 0.5f && (point - awPathPoint).sqrMagnitude < 4f)
            {
                return awPathValue;
            }
            // The point and time are stored before the lookup, so calls within the next half
            // second near this point reuse the answer.
            awPathPoint = point; awPathAt = Time.time;
            awPathValue = HavePath(point) ? TravelPath.Ready : TravelPath.NotReady;
            return awPathValue;
        }

        /// <summary>
        /// Gives the long-travel planner first say over a move toward target. A true result means
        /// the planner has stopped the companion (Hold or Blocked), and the caller should not move
        /// this tick. A false result means the caller carries on, with target and stopDistance
        /// either rewritten (Redirect) or unchanged (None, no usable lease, or an exception).
        /// </summary>
        private bool ActiveWorldRedirect(ref Vector3 target, ref float stopDistance)
        {
            // Three or more path failures switch the redirect off. Blocked sets the count to
            // exactly 3, so a blocked long walk is reported once and then left to the ordinary
            // movement code until something lowers the count.
            if (ActiveWorldKeepAlive.AllLeases.Count == 0 || pathFailures >= 3) { return false; }
            ActiveWorldLease lease = ActiveWorldKeepAlive.Find(body);
            // A lease that exists but does not have KeepLoaded set does not steer movement.
            if (lease == null || !lease.KeepLoaded) { return false; }
            // Any exception is passed to ActiveWorldKeepAlive.Fault under the tag "Go redirect",
            // and the method returns false. A fault therefore falls back to ordinary movement for
            // this call.
            try
            {
                // Assigned once; every later redirect reuses the same delegate.
                if (awPathQuery == null) { awPathQuery = ActiveWorldQueryPath; }
                // ready is true only when at least one path failure has been counted and the
                // lease's travel is active. For example, pathFailures 0 gives false whatever the
                // travel state, while 1 or 2 with active travel gives true. Advance receives this
                // flag, and it also gates the counter reset below.
                bool ready = pathFailures >= 1 && lease.Travel.Active;
                int floor;
                bool finalAttempt;
                string diagnose;
                // Fills floor, finalAttempt and diagnose from the lease's travel state and the
                // target. All three go straight into Advance.
                BiomeSafetyTravelFacts(lease.Travel, target, out floor, out finalAttempt, out diagnose);
                LongTravelAdvance step = CompanionLongTravel.Advance(lease, transform.position, target,
                    stopDistance, awReturnLeg, ready, awPathQuery,
                    observedEnemies, body.IsEncumbered(), floor, finalAttempt, diagnose);
                // After a failure, any outcome other than Blocked clears the failure count, retry
                // delay, recovery flag and moving flag. The ordinary movement code then starts
                // fresh instead of resuming its retry cycle.
                if (ready && step.Outcome != LongTravelOutcome.Blocked)
                {
                    pathFailures = 0; retryDelay = 0f; recoveryActive = moving = false;
                }
                switch (step.Outcome)
                {
                    // Redirect hands the planner's target and stop distance back through the ref
                    // parameters and returns false, so the caller's own move walks to the new
                    // point. The planner's status is appended, so the caller's earlier status text
                    // stays visible.
                    case LongTravelOutcome.Redirect:
                        target = step.Target; stopDistance = step.Stop;
                        body.Status = body.Status + "; " + step.Status;
                        return false;
                    // Hold stops movement, replaces the status and returns true, so the caller
                    // does not move this tick.
                    case LongTravelOutcome.Hold:
                        StopMoving(); moving = false; body.Status = step.Status;
                        return true;
                    // Blocked stops movement and writes a diagnostic. It also sets pathFailures to
                    // 3, which makes every later call return false at the first guard, so the
                    // diagnostic is written once per block.
                    case LongTravelOutcome.Blocked:
                        StopMoving(); moving = false; pathFailures = 3;   // one note, then give up
                        body.Status = step.Status;
                        CompanionDiagnostics.Record(body, "activeworld",
                            "long walk blocked: " + step.Status);
                        return true;
                    default:
                        return false;                                                    // None: base move owns it
                }
            }
            catch (System.Exception ex) { ActiveWorldKeepAlive.Fault("Go redirect", ex); return false; }
        }

        /// <summary>
        /// Internal, so other code in the assembly reads this same key string.
        /// </summary>
        internal const string BaseRoundsNoticeKey = "lc_baserounds_notice";
        /// <summary>
        /// Static, so every companion shares one log source; it is null until assigned.
        /// </summary>
        private static ManualLogSource baseRoundsNoticeLog;

        private bool bedHeld;
        private CompanionCampaign ownsCampaign;
        private CompanionGoalLoop ownsGoal;
        private CompanionHaul ownsHaul;
        private CompanionFarm ownsFarm;
        private CompanionFishing ownsFishing;
        private float bedBuildPoll;
        private CompanionBuilding bedBuilder;
        private float bedStepFaultLogAt;

        private const float BossRetreatLength = 30f;
        private BossRetreatKind lastBossRetreatKind = BossRetreatKind.None;
        private bool bossRetreatClamp;
        private bool bossRetreatAtEdge;
        private CampaignPoint bossRetreatCommander;
        /// <summary>
        /// Taken as seconds, as the names say: a 1.5 s walk lease, a 5 s gap between notes, and 2.5
        /// s for a held note.
        /// </summary>
        private const float AreaWalkLeaseSeconds = 1.5f;
        private const float AreaNoteGapSeconds = 5f;
        private const float AreaHeldNoteSeconds = 2.5f;
        private float areaWalkUntil;
        private bool areaPlaceWalk;
        private bool campaignWasDriving;
        private Character huntWatchPrey;
        private Character huntLookedAt;
        /// <summary>
        /// Internal delegate that other code in the assembly may assign, taking a Character and
        /// returning a bool. It is null until assigned, so any caller must check it before
        /// invoking.
        /// </summary>
        internal System.Func<Character, bool> HuntBossEscort;
        private bool stationWasDriving;
        /// <summary>
        /// Double, like the auto* time stamps below, so comparisons with them need no conversion.
        /// </summary>
        private const double AutoWorkCheapSeconds = 0.5;
        private AutoWorkDecision autoLast;
        private bool autoHaveLast;
        private double autoNextCheap;
        private double autoNextEvaluate;
        private double autoYieldCheckAt;
        private long autoSeenCommand;
        private int autoSeenUnits;
        private int autoStartPack;
        private float autoIdleSeconds;
        private AutoWorkKind autoAnnounced;
        private bool autoFoodSaid;
        private bool autoAwayFromPost;
        private AutoWorkSupply autoSupplyStep;
        private FireRound autoFireRound;
        private TendPlan autoTendPlan;
        private int autoProductUnits;
        private bool autoUpkeepSupplying;
        private bool autoUpkeepStarted;
        private bool autoUpkeepFailed;
        private bool autoTendCoal;
        private ItemDrop.ItemData autoRepairHand;
        private bool autoRepairEquipped;
        private int autoFoodHeld;
        private int autoFoodTarget;
        private int autoCookedFish;

        private const float BiomeReadSeconds = 1f;
        private const float BiomeActSeconds = 1f;
        private const float BiomeZoneSeconds = 1f;
        private const float BiomeZoneRange = 80f;
        /// <summary>
        /// 120 s is two minutes, against one second for each of the read, act and zone intervals
        /// above.
        /// </summary>
        private const float BiomeTellSeconds = 120f;
        private BiomeGearFacts biomeFacts;
        private SurvivalBiome biomeHere;
        /// <summary>
        /// Held as an int of SurvivalBiome, starting at None like biomeTarget.
        /// </summary>
        private int biomeAvoid = (int)SurvivalBiome.None;
        /// <summary>
        /// Starts at None explicitly, matching the starting value of biomeAvoid.
        /// </summary>
        private SurvivalBiome biomeTarget = SurvivalBiome.None;
        private bool biomeReported;
        private BossImpact bossImpactNow;
        private BossImpact bossNextImpact;
        private BossImpact bossScanImpact;
        private BossDangerZone bossZoneNow;
        private BossDefensePlan bossPlanNow;
        private float bossImpactReadAt;
        private Attack bossLeaveRefusedAttack;
        private Attack bossLeaveStartedAttack;
        private Attack bossPlanLoggedAttack;
        private Character bossOrderLogged;
        private bool bossNoReach;
        private BossDefenseAction bossPlanLoggedAction = BossDefenseAction.Ignore;
        private int bossTriggerNext;
        private int bossLeaveSteps;
        private Attack lineAttack;
        /// <summary>
        /// The line is kept as separate X and Z floats, Unity's horizontal plane, with no height
        /// component.
        /// </summary>
        private float lineOriginX;
        private float lineOriginZ;
        private float lineDirX;
        private float lineDirZ;
        private bool bossSummonShield;
        private Attack bossSummonLoggedAttack;
        private BossBlockLatch bossBlock;
        private Attack bossBlockAbandonedAttack;
        private Attack bossBlockLoggedAttack;
        private BossBlockAction bossBlockLoggedAction = BossBlockAction.Legacy;
        private bool campWasDriving;
        private GuardView enemyGuard;
        private Character guardFar;
        private Vector3 guardFarPosition;
        private Character retreatFrom;
        /// <summary>
        /// Starts at -1, not the default 0.
        /// </summary>
        private int stationaryFreeLoggedId = -1;
        /// <summary>
        /// Starts at -1, not the default 0.
        /// </summary>
        private float ownHitCache = -1f;
        private Character combatFocus;
        private float combatFocusUntil;
        private CompanionMode combatFocusMode;
        /// <summary>
        /// Both fields are static, so every companion instance shares one FieldInfo and one flag.
        /// </summary>
        private static System.Reflection.FieldInfo lastHitField;
        private static bool lastHitFieldRead;
        private float flankNextAt;
        private bool bossSight;
        private ImpactDefence impactMode = ImpactDefence.Full;
        private bool impactOrdinary;
        private Attack timedMeleeAnswered;
        private Character timedMeleeTarget;
        const float DangerFightSeconds = 8f;
        private bool lastDefenseByMemory;
        private DefenseChoice lastDefenseChoice;
        /// <summary>
        /// The companion's own character. The active-world methods use it to find the lease, read
        /// health and encumbrance, and write Status.
        /// </summary>
        private CompanionHumanoid body;
        private Character enemy;
        private Character defenseThreat;
        private Character reactingTo;
        private Attack reactingAttack;
        private bool reactionDodgeAttempted;
        private bool reactionDodgeDeferred;
        private Rigidbody physicalBody;
        private ItemDrop loose;       // the haul target
        private float think, attack, retryDelay, recoveryTime;
        private Vector3 progressPosition, navigationTarget, recoveryTarget;
        private Character counterTarget;
        private Attack acceptedAttack;
        private ItemDrop.ItemData swingWeapon;
        private int combatJournalHead, combatJournalCount;
        /// <summary>
        /// The explicit null is the same as the field's default.
        /// </summary>
        private Attack journalPreserveEpisode = null;
        private bool pathRetreatActive;
        private Vector3 pathRetreatGoal;
        private Vector3 pathRetreatCheckPosition;
        private float pathRetreatUntil, pathRetreatPick, pathRetreatCheckAt;
        private int pathRetreatSkip;
        private bool journalBlock;
        private Attack episodeAttack;
        private Character episodeThreat;
        private CombatReaction episodeReaction;
        private bool episodeReactionSet;
        private bool episodeParry;
        private float episodeStart;
        private float episodeStartSp;
        private float episodeDamage;
        private float episodeLastAttackSeen;
        private int episodeType;
        private int episodeLevel;
        private int episodeBlockReports;
        private bool parryPending;
        private Character parryTarget;
        private float parryRaiseAt;
        private float lastDefenseRaw;
        private float lastDefenseArmor;
        private float lastDefensePower;
        private bool lastDefenseDangerous;
        private int ledgerCount;
        private float ledgerAggregateHigh;
        private int ledgerContributors;
        private float ledgerStationaryHigh;
        private int ledgerStationaryContributors;
        private float defenseSince;
        private float attackSince;
        private CombatPosture lastPosture = CombatPosture.None;
        private RetreatCause lastCause = RetreatCause.None;
        private Character vigilantThreat;
        private bool vigilantSelf;
        private Vector3 vigilantPosition;
        private Vector3 sideStepPoint;
        private const float FriendWaitSeconds = 1f;
        private const float SideStepMeters = 1.5f;
        private const float SideStepSeconds = 1.6f;
        private Vector3 lastSeenEnemy;
        /// <summary>
        /// Cleared by the Hold and Blocked redirects, and by a non-Blocked redirect after a path
        /// failure.
        /// </summary>
        bool moving;
        bool wasExecutor;
        /// <summary>
        /// Cleared together with moving and the failure count when a redirect succeeds after a path
        /// failure.
        /// </summary>
        bool recoveryActive;
        bool resetKeepsRestRequest;
        bool tasksSuspended;
        bool navigationFailureReported;
        bool holdingFollowPosition;
        // A walk around a broken door: the waypoint, and when it last changed.
        bool followDetourActive;
        Vector3 followDetourGoal;
        float followDetourBegan;
        float followWorkRetry;
        float dodgeAwaitUntil;
        float evasionRetry;
        float evasionUntil;
        bool evading;
        Vector3 evasionTarget;
        Character evasionSource;
        CompanionDialogue dialogue;   // null until body + GUID are ready
        // MVP69: survival needs and safety
        SurvivalNeeds needs = new SurvivalNeeds();
        float survivalThink;
        bool recoveryStuckSaid;
        float safePointRefresh;
        bool haveSafePoint;
        Vector3 cachedSafePoint;
        // MVP69: auto-collection
        float collectThink;
        bool collectLimited;
        float receiptRetry;
        // MVP69: perception
        bool perceptionLimited;
        bool reachedHazardEscape;
        /// <summary>
        /// Path failure count shared with the movement code. One or more makes the planner's ready
        /// flag possible, three or more turns the redirect off, and a Blocked outcome sets it
        /// straight to 3.
        /// </summary>
        int pathFailures;
        Vector3 pathBlockedTarget;
        /// <summary>
        /// Passed as the enemy count both to the lease heartbeat and to the long-travel planner.
        /// </summary>
        int observedEnemies;
        Character recentAttacker;
        float recentActualDamage;
        long navigationCommand;
        CompanionBuilding cBuilding;
        CompanionScout cScout;
        CompanionEconomy cEconomy;
        CompanionGoalLoop cGoalLoop;
        CompanionHaul cHaul;
        CompanionFarm cFarm;
        CompanionTerraform cTerraform;
        CompanionSilverDowsing cDowsing;
        private CombatPosture lastApproachPosture;
        private RetreatCause lastApproachCause;
        float closeScanNextAt;
        private const float CloseScanCalmSeconds = 0.1f;
        private Character perceivedBoss;
        const float DirectorMoveLeaseSeconds = 0.5f;
        private float directorMoveStop;
        private Vector3 directorMovePoint;
        private bool directorMoveWalk, directorMoveRun;
        /// <summary>
        /// Static, so one mask value is shared by every companion.
        /// </summary>
        private static int sightMask;
        const int SightMemoryCap = 48;
        private float sightPruneAt;
        private CompanionFishing fishing;
        const int GroupFoeCapacity = 24;
        const float GroupSceneMeters = 45f;
        const float GroupSceneSeconds = 0.5f, GroupHazardScanMeters = 12f;
        const float GroupChaseHoldSeconds = 8f, GroupJournalSeconds = 5f;
        const float GroupHazardMeters = 5f;
        private int groupCount;
        private int groupHoldId;
        private bool groupInterior;
        private Vector3 anchorPoint;
        private Vector3 anchorHerePos;
        private float anchorNextAt;
        private Character reachHeldOn;
        private bool reachHeld;
        private int guardBlockReports;
        private int guardTimedReports;
        private Character packGuardOn;
        private Attack packGuardAttack;
        private bool packGuardCounted;
        private bool guardCounting;
        private CompanionHusbandry husbandry;
        private float husbandryGuardNext;
        private float lureHostileNext;
        private int lureHostiles;
        /// <summary>
        /// Starts at the None value of the nested LadPhase type.
        /// </summary>
        private CompanionAI.LadPhase ladPhase = CompanionAI.LadPhase.None;
        private Ladder ladTarget;
        /// <summary>
        /// Starts at -1, not the default 0.
        /// </summary>
        private int ladTargetId = -1;
        private float ladStartedAt, ladNextEvalAt, ladCooldownUntil;
        private Vector3 ladGoal;
        private const float PlaybookResistDistance = 25f;
        private const float PlaybookJudgementSeconds = 0.6f;
        private Attack playbookJudgedNative;
        private int playbookJudgedId;
        private PlaybookEntry playbookJudgedEntry;
        private PlaybookAttack playbookJudgedAttack;
        private PlaybookJudgement playbookJudgement;
        private bool playbookJudgementOk;
        private int punishReadId;
        private bool punishReadOk;
        private PunishWindowInput punishRead;
        private Player raidCommander;
        private Character raidFar;
        private Vector3 raidFarPosition;
        private Vector3 raidBase;
        private bool raidAtBase;
        private bool raidHasBase;
        private bool raidReported;
        private bool raidWasRetreating;
        private bool raidRangedReady;
        private bool raidFarDeclined;
        private int raidRetreats;
        /// <summary>
        /// The damaged-piece memory of 512 is four times the piece memory of 128.
        /// </summary>
        private const int RaidPieceMemory = 128;
        private const int RaidDamagedMemory = 512;
        /// <summary>
        /// Taken as seconds: 0.25 is four refreshes a second at most, and 20 is the log interval.
        /// </summary>
        private const float RealThreatRefreshSeconds = 0.25f;
        private const float RealThreatLogSeconds = 20f;
        private int realThreats;
        private int harmfulInView;
        private float realThreatNext;
        private float toolMissingFor;
        private const float ToolMissingBlockSeconds = 20f;
        private CompanionSeats seatFinder;
        private bool waitSeatWalking;
        private bool waitSeatHeld;
        private bool waitSeatStalled;
        private const float WaitSeatSitSeconds = 8f;
        private SneakOrder sneakOrder = SneakOrder.None;
        private Vector3 kiteDirection;
        /// <summary>
        /// Starts at -1, not the default 0.
        /// </summary>
        private float kiteWalkedClearance = -1f;
        private int kiteWalkedEnemy;
        private int tacticsKeepId;
        /// <summary>
        /// Starts at 10, not the default 0.
        /// </summary>
        private int roleNext = 10;
        private const float SupplyBeforeImpactSeconds = 0.5f;
        private const float UnseenHoldSeconds = 6f;
        private const float DisengageQuietSeconds = 12f;
        private const float UnseenHurtFraction = 0.7f;
        private ItemDrop ammoRecTarget;
        private float ammoRecSince;
        private int ammoRecPicked;
        private Door doorActive;
        private ZNetView doorView;
        /// <summary>
        /// Starts at -1, not the default 0.
        /// </summary>
        private int doorActiveId = -1;
        private int doorsThisEpisode;
        private int doorWaits;
        private Vector3 doorCenter, doorEntry, doorTangent, doorFront;
        private bool doorClosable;
        private float doorStuck;
        private bool doorRefusedNow;
        private Vector3 yieldTarget, yieldHome;
        private bool yieldHomeSet;
        private float yieldHomeAt, yieldEvalAt;
        private bool yieldInDoorway;
        private Vector3 yieldDoorCenter, yieldDoorAxis;
        private CompanionPortalFollow portalFollow;
        private Ship overLastShip;
        private Ship overShip;
        private Vector3 overShorePoint;
        private bool overShoreKnown;
        private OverboardPhase overLastPhase;
        private bool overBoardSwim;
        private bool overDeckWaitSaid;
        private bool overAssistPaid;
        private ShoreProbe shoreProbe;
        private int overShoreSearches;
        private int overShoreCacheHits;
        private int overShoreRecordedMax;
        private Vector3 overShoreOrigin;
        private int overSearchFrame;
        /// <summary>
        /// Five bisections, if each halves the span searched, leave 1/32 of its length.
        /// </summary>
        private const int ShipMaxCells = 256;
        private const int ShipApproachSamples = 12;
        private const int ShipEdgeBisections = 5;
        private ShipExitKind shipExitPlan;
        private Vector3 shipExitTarget;
        private Vector3 shipLineEdge;
        private bool shipLineEdgeKnown;
        private bool shipFaulted;
        private Ship shipActive;
        private Rigidbody shipBodyActive;
        private int shipActiveId;
        private int shipBookShipId;
        private int shipEvents;
        private bool shipDeckOk;
        private bool shipDryExit;
        private bool shipHelmSaid;
        private Vector3 shipExitPoint;
        private float shipNoteUntil;
        private ShipExitFacts exitFacts;
        private Vector3 exitEdge;
        private Vector3 exitLanding;
        private bool exitPending;
        private int exitSearchSearches;
        private int exitSearchCacheHits;
        private int exitSearchRecordedMax;
        private bool recoveryAnchorKnown;
        private bool activityRecoveryHold;
        private float activitySample;
        private CompanionStatusReporter statusReporter;
        /// <summary>
        /// Taken as seconds, 300 is five minutes.
        /// </summary>
        private const double AdvisorFullFactsFreshSeconds = 300d;
        private const double AdvisorStationMeters = 40d;
        private const double AdvisorFireMeters = 25d;
        private const double AdvisorLineSeconds = 5d;
        /// <summary>
        /// Spent at AdvisorPiecesPerStep, the budget of 2500 lasts ten steps of 250.
        /// </summary>
        private const int AdvisorPieceBudget = 2500;
        private const int AdvisorPiecesPerStep = 250;
        private AutoWorkFacts advFacts;
        private AdvisorScanState advScan;
        private double advNextTick;
        private double advNextLine;
        private double forestryNextCheck;
        private double forestryLastTick;
        private double forestryStepStart;
        private double forestryPlantPause;
        private double forestryOrderCheckAt;
        private double forestryBusySince;
        private long forestryStamp;
        private CompanionMode forestryMode;
        private int forestryCursor;
        private int forestrySpotIndex;
        private int forestryTargetId;
        private int forestryPicked;
        private int forestryPlanted;
        private int forestryTried;
        private bool forestryHaveSpot;
        private bool forestryOrderOpen;
        private bool forestryNoToolSaid;
        private ForestryPoint forestrySpotPoint;
        private Vector3 forestrySpotWorld;
        private Vector3 forestryCommanderAt;
        private const double IdleCheapSeconds = 0.5;
        private const double IdleChooserJobFreshSeconds = 30d;
        private const double IdleReleaseSeconds = 4d;
        /// <summary>
        /// Taken as seconds, 60 is one minute and 20 is the deed poll interval.
        /// </summary>
        private const double IdleWaitSeatCooldownSeconds = 60d;
        private const double IdleDeedPollSeconds = 20d;
        private double idleNextDeedPoll;
        private IdleSpots idleSpots;
        private WorkApproachBook idleBook;
        private double idleNextCheck;
        private double idleLastTick;
        private double idleOrderCheckAt;
        private double idleHoldUntil;
        private float idleQuietSeconds;
        private long idleSeenCommand;
        private long idleStamp;
        private bool idleOrderOpen;
        private bool idleReleasing;
        private bool idleSaidLine;
        private bool idleSeatedSeen;
        private bool idleSeatStalled;
        private IdleRole idleRole;
        private CompanionMode idleMode;
        private Vector3 idleReference;
        private Vector3 idleCommanderAt;
        private float idleRadius;
        private IdleLookTarget idleTarget;
        private bool idleHaveTarget;
        private CompanionSeats.SeatChoice? idleSeat;
        private AutoWorkReason idleStartReason;
        private KeepStockRun keepRun;
        private int mvPassSide;
        private bool mvPassSafe;
        private bool mvDoorSweepPending;
        private bool mvDoorBusy;
        /// <summary>
        /// Internal, so other code in the assembly can read the fault limit of 3.
        /// </summary>
        internal const int FarRouteMaxFaults = 3;
        /// <summary>
        /// Static, so faults from any companion add to one shared count, not a count per companion.
        /// </summary>
        private static int farRouteFaults;
        private FarRouteWalk mvFarRoute;
        private FarRoutePhase mvFarSuffixPhase;
        private long mvFarPlanTicks;
        private long mvFarPlanMaxTick;
        private int mvFarPlanCalls;
        /// <summary>
        /// Static, so one mask value is shared by every companion.
        /// </summary>
        private static int mvStraightBlockMask;
        private StuckStep stuckActed;
        private Vector3 polishGoal;
        private Vector3 polishSidePoint;
        private Vector3 polishAltGoal;
        private bool polishHaveCourse;
        private bool polishSideActive;
        private bool polishAltActive;
        private float polishSlope;
        private float polishSideUntil;
        private bool polishIdleTurning;
        private bool mvFollowHoldPrev;
        private bool mvWalkCapped;
        private bool polishPivoting;
        private bool swActive;
        private bool swWaiting;
        private bool swTreading;
        private bool swTurnBack;
        private bool swLastDryValid;
        private bool swNearestValid;
        private SwimRules.TurnBackReason swBackReason;
        private SwimRules.TurnBackReason swNoEntryReason;
        private SwimVerdict swVerdict;
        private float swRelease;
        private bool swSerpent;
        private bool swOpenSea;
        private Vector3 swEntry;
        private Vector3 swLastDry;
        private Vector3 swNearest;
        private Vector3 swStallPos;
        private bool taskSwimActive;
        private SwimVerdict taskSwimVerdict;
        private float taskSwimAt;
        private float taskSwimRelease;
        private Vector3 taskSwimGoal;
        private Vector3 taskSwimEntry;
        private Vector3 taskSwimRefusedGoal;
        private int swSkipKind;
        private bool swClimbSaid;
        private bool swWetBankValid;
        private Vector3 swWetBank;
        private Vector3 swWetFor;
        private bool taskSwimBack;
        private Vector3 taskSwimExit;
        private Vector3 taskSwimBackBank;
        /// <summary>
        /// A cache of eight entries, with a 4 s age window and a 1.5 m distance window.
        /// </summary>
        private const int SwimReachCacheSize = 8;
        private const float SwimReachCacheSeconds = 4f;
        private const float SwimReachCacheMeters = 1.5f;
        private int swimReachCacheNext;
        private TerrainFacts mvTerrain;
        private bool mvSneakOwned;
        private SurfaceKind mvSurface;
        private bool mvSurfaceDescending;
        private bool mvSneakTold;
        private float mvLeftEdge;
        private float mvRightEdge;
        private int mvRank;
        /// <summary>
        /// Eighty samples spaced 0.75 apart span 60 m; the bank is capped at 96 entries.
        /// </summary>
        private const int MvSamples = 80;
        private const int MvBankMax = 96;
        private const float MvSampleStep = 0.75f;
        private Vector3 mvPlanGoal;
        private float mvPlanAt;
        private bool mvPlanActive;
        private bool mvWaiting;
        private bool mvAtEntry;
        private bool mvChoiceMade;
        private bool mvEnteredWater;
        private bool mvBankValid;
        private bool mvSaidSwim;
        private WaterCrossDecision mvDecision;
        private RouteWater mvRoute;
        private Vector3 mvEntry;
        private Vector3 mvExit;
        private Vector3 mvBankPoint;
        private int MvSampleCount;
        private int mvBankCount;
        private bool mvJumpActive;
        private bool mvJumpJumped;
        private bool mvJumpStanding;
        private bool mvJumpLedge;
        private bool mvJumpRunning;
        private bool mvJumpEntry;
        private Vector3 mvJumpTakeoff;
        private Vector3 mvJumpDir;
        private Vector3 mvJumpLanding;
        private float mvJumpStart;
        private float mvJumpAirAt;
        private float mvJumpGap;
        private MovementBlockedState mvBlocked;
        private int mvBlockedSerial;
        private int mvBlockedTaken;
        private JumpOutcome mvLastJump;
        private int mvLastJumpReason;
        private int mvJumpTriesRun;
        private Vector3 mvLastHeading;
        private ObsPhase obsPhase;
        private ObstacleProbeResult obsProbe;
        private ObstacleJumpPlan obsPlan;
        private Vector3 obsDir;
        private Vector3 obsStart;
        private float obsPhaseStart;
        private float obsPeakSpeed;
        private bool obsNoJump;
        private bool obsFired;
        private long obsId;
        private long obsJumpCommand;
        private CompanionMode obsPrevMode;
        private float obsBreakDeadline;
        private long obsBreakCommand;
        private GameObject obsBreakRoot;
        /// <summary>
        /// Taken as seconds, 150 is two and a half minutes.
        /// </summary>
        private const float ObsBreakSeconds = 150f;
        private const float ObsRunUpMeters = 1.5f;
        private const float ObsComeCloseSeconds = 6f;
        private float obsComeCloseUntil;
        private bool obsRestorePending;
        private long obsRestoreCommand;
        private float obsRestoreNextAt;
        private float obsRestoreUntil;
        private const float ObsRestoreSeconds = 20f;
        private float obsGoNextAt;
        private float obsDropDepth;
        private const float ObsDropSeconds = 4f;
        /// <summary>
        /// Taken as seconds, 600 is ten minutes.
        /// </summary>
        private const float ObsFailedBreakMemorySeconds = 600f;
        private TerrainPlan obsFillPlan;
        private bool obsFillPlanned;
        private int obsFillSerial;
        private long obsFillCommand;
        private float obsFillDeadline;
        private Vector3 obsFillStart;
        private Vector3 obsFillDir;
        /// <summary>
        /// Taken as seconds, 330 is five and a half minutes; the fill width is 2.
        /// </summary>
        private const float ObsFillSeconds = 330f;
        private const float ObsFillWidth = 2f;
        private float followWatchNextAt;
        private const float FollowWatchSampleSeconds = 1.5f;
        private float nearLength;
        private bool nearLineClear;
        private bool nearPathFull;
        /// <summary>
        /// Two probe heights, 1.1 and 0.4, both measured upward.
        /// </summary>
        private const float NearChestHeight = 1.1f;
        private const float NearKneeHeight = 0.4f;
        private bool jumpLinkActive;
        private bool jumpLinkSession;
        private bool jumpLinkByJump;
        private bool jumpLinkByHome;
        private Vector3 jumpLinkGoal;
        private Vector3 jumpLinkTakeoff;
        private Vector3 jumpLinkDir;
        private Vector3 jumpLinkBack;
        private long jumpLinkId;
        private int jumpLinkRoot;
        private Vector3 jumpLinkNear;
        private Vector3 jumpLinkLanding;
        private float jumpLinkHeight;
        private float jumpLinkUntil;
        private float jumpLinkNextPlanAt;
        private Vector3 jumpLinkNoteGoal;
        private float jumpLinkNoteUntil;
        private bool jumpLinkHome;
        private Vector3 jumpLinkHomeTakeoff;
        private Vector3 jumpLinkHomeBack;
        private Vector3 jumpLinkHomeDir;
        private float jumpLinkHomeUntil;
        private const float JumpLinkPlanSeconds = 2f;
        private const float JumpLinkRefusedSeconds = 10f;
        private const float JumpLinkFailedSeconds = 60f;
        private const float JumpLinkNoteGraceSeconds = 30f;
        private const float JumpLinkWalkSeconds = 25f;
        /// <summary>
        /// Taken as seconds, 1800 is thirty minutes, far longer than the other jump-link windows of
        /// 2 to 60.
        /// </summary>
        private const float JumpLinkHomeSeconds = 1800f;
        private const float JumpLinkArriveMeters = 0.9f;
        private const float JumpLinkGoalMeters = 3f;
        private const float JumpLinkSnapMeters = 0.75f;
        private const float JumpLinkSnapRise = 1f;
        private const float JumpLinkMaxTakeoffMeters = 40f;
        private const float JumpLinkEndAtGoalMeters = 0.8f;
        private NativeHarvestTarget rockTarget;
        private NativeHarvestTarget obsPreparedTarget;
        private GameObject rockRoot;
        private Vector3 rockStand;
        private Vector3 rockWindowPos;
        private bool rockStandKnown;
        private bool rockDenied;
        private bool rockCharacter;
        private bool rockStamina;
        private float rockWindowAt;
        private long rockCommand;
        private float rockRetryAfter;
        private long rockRetryId;
        private int rockRetriesLeft;
        private bool rockRetryReady;
        private const float RockFaceDegrees = 12f;
        private const float RockFaceSeconds = 3f;
        private const float RockRetrySeconds = 8f;
        /// <summary>
        /// Two retries after the first attempt, spaced by RockRetrySeconds, with a 12-degree facing
        /// tolerance.
        /// </summary>
        private const int RockRetries = 2;
        private WayPlan obsWayPlan;
        private int obsWaysGoal;
        private float obsWayDeadline;
        private long obsWayCommand;
        /// <summary>
        /// Taken as seconds, 240 is four minutes; a cached way plan is kept for 20.
        /// </summary>
        private const float ObsWaySeconds = 240f;
        private const float ObsWayCacheSeconds = 20f;
        private long obsWayCacheId;
        private WayPlan obsWayCache;
        /// <summary>
        /// Taken as seconds, 0.25 is at most four evaluations a second.
        /// </summary>
        private const float RoutineEvaluateSeconds = 0.25f;
        private const float RoutineHomeStop = 1.5f;
        private DailyRoutineDecision routineDecision;
        private bool routineHaveDecision;
        private bool routineWasActive;
        private bool routineRestSpot;
        private float routineThink;
        private long routineSeenCommand;
        private long routineEndingToken;
        private int routineCycles;
        private bool tradeTripDriving;
    }
}
