namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Members after None take 1, 2, 3… in declaration order, ending with NaturalFaster at 19.
    /// Inserting anywhere but the end renumbers every later reason.
    /// </summary>
    public enum RecoveryFireWhy : byte
    {
        None = 0,
        FloorReached,
        Cancelled,
        ThreatNear,
        Hazard,
        Timeout,
        Stalled,
        Released,
        NoRight,
        NoHammer,
        NoMaterials,
        NoSite,
        NoPieces,
        Dangerous,
        Weather,
        Unsupported,
        BuildFailed,
        NewFireUnusable,
        ProvisionFailed,
        NaturalFaster
    }

    /// <summary>
    /// NotAsked is the implicit 0, so a zeroed state reads as NotAsked.
    /// </summary>
    public enum RecoveryProvisionState : byte { NotAsked, Running, Done, Refused }

    public struct RecoveryVitals
    {
        public float Health;
        public float MaxHealth;
        public float Stamina;
        public float MaxStamina;
        public float HealthFloor;
        public float StaminaFloor;
        public float FoodRegenPerTick;
        public float StaminaRegenRate;
    }

    public enum RecoveryWaitDecision
    {
        NotWaiting = 0,
        Waiting = 1,
        ReleaseToWork = 2,
        CriticalStuck = 3
    }

    public enum RegistryStatus : byte
    {
        /// <summary>
        /// Ok is the implicit 0, so a zeroed or never-assigned status reads as success.
        /// </summary>
        Ok, NotOwner, InvalidPlayer, SelfTarget, AlreadyTrusted, NotTrusted,
        ListFull, InvalidName, StaleGeneration, VersionOverflow, Unchanged
    }

    public struct RemoteAlertFacts
    {
        public float HealthFraction;
        public bool DamagedRecently;
        public bool InventoryFull;
        public string BrokenTool;
        public bool OutOfFood;
        public bool Stuck;
        public string StuckDetail;
        public bool BaseThreat;
        public string ThreatDetail;
        public int Shelter;
        public bool Alive;
    }

    public enum RemoteAlertKind : byte
    {
        /// <summary>
        /// Numbering starts at 1, so a zeroed RemoteAlertKind (0) matches no member and names no
        /// alert.
        /// </summary>
        Downed = 1, UnderAttack, InventoryFull, ToolBroken, OutOfFood, Stuck,
        BaseThreat, TaskDone, RareFind, Shelter, Discovery
    }

    public enum RemoteAlertLevel : byte { Off = 0, Important, All }

    public enum RemoteAlertOffer : byte
    {
        Accepted = 0, Replaced, Off, Cooldown, DroppedLowPriority
    }

    /// <summary>
    /// Critical is 0 and the values rise as urgency falls, so a zeroed priority reads as Critical.
    /// Important is 1 both here and in RemoteAlertLevel, but 0 means Critical here and Off there,
    /// and 2 means Info here and All there.
    /// </summary>
    public enum RemoteAlertPriority : byte { Critical = 0, Important, Info }

    public enum RemoteEnqueueStatus : byte
    {
        Queued = 0,
        QueuedDroppedOldest,
        Duplicate,
        RejectedNonce,
        RejectedPhrase,
        RejectedExpiry
    }

    public enum RemoteIntentClass : byte
    {
        Allowed = 0,
        NeedsInPerson,
        NeedsConsent,
        NeedsItems,
        NeedsMaterials,
        NeedsMapExchange
    }

    public enum RemoteQueueLoad : byte
    {
        /// <summary>
        /// Empty is 0, so a zeroed load result reads as Empty, never as Corrupt or ForeignOwner.
        /// </summary>
        Empty = 0,
        Ok,
        Corrupt,
        ForeignOwner
    }

    public enum RemoteReplyKind : byte
    {
        Executed = 0, Answered, Refused, Greeting, NotUnderstood, NotReady
    }

    public enum RemoteSmallTalk : byte { None = 0, Greeting, LinkCheck, Thanks }

    public enum RepairKind : byte { Tool, Weapon, Shield, Armor, Other }

    public enum RepairPermission : byte
    {
        None = 0, CurrentTask, Order, Standing, Forbidden
    }

    public enum RepairPhase : byte
    {
        Idle = 0, Going, Working, Done, Failed
    }

    public enum RepairReason : byte
    {
        Ok = 0,
        NothingToRepair,
        NotRepairable,
        NoPermission,
        Forbidden,
        NotWornEnough,
        CombatPriority,
        InventoryBusy,
        NoRecipe,
        NoStationFound,
        StationTooFar,
        StationWrongKind,
        StationLevelTooLow,
        StationCannotRepair,
        StationUnusable,
        StationForbidden,
        ApproachStalled,
        TimeBudget,
        ErrandBudget,
        ErrandCooldown,
        ItemCooldown,
        ApplyFailed,
        Cancelled,
        CommanderAway,
        Finished
    }

    public enum RepairScope : byte { Tools, Gear, All }

    public enum RepairStepKind : byte
    {
        Idle = 0, Move, Wait, Apply, Finished, Refused
    }

    public struct ReplanFacts
    {
        public float Now;
        /// <summary>
        /// The plan's age is Now − PlannedAt on the same clock. For example, Now 12.5 and PlannedAt
        /// 10.0 give an age of 2.5.
        /// </summary>
        public float PlannedAt; // Now when the present plan was built
        public bool HaveCourse;
        public bool PathEnded;
        public bool Stalled;
        public bool GoalMovedKnown;
        public float GoalMoved;  // meters
        public float OffPath;    // meters, m-space horizontal
        public float Remaining;  // meters, horizontal, >= 0 (m-space + demand radius)
        public float ToGoal;     // meters, horizontal, >= 0 (m-space + demand radius)
        public float Arrival;    // needs an arrived verdict
    }

    public enum ReportAnswerKind : byte
    {
        NotAReply = 0,
        NoQuestion,
        Expired,
        Stale,
        Closed,
        Ambiguous,
        NeedExplicitYes,
        NoAction,
        NoAlternative,
        Declined,
        Snoozed,
        Withdrawn,
        Dispatch
    }

    public enum ReportKind : byte
    {
        Finished = 0,
        Milestone,
        Blocked,
        NeedsHelp,
        Danger,
        Death,
        Found,
        Heard,
        Threatened
    }

    /// <summary>
    /// Yes is the implicit 0, so an unset option role reads as Yes.
    /// </summary>
    public enum ReportOptionRole : byte { Yes, Different, Cancel }

    public enum ReportReason : byte
    {
        None = 0,
        Finished,
        Milestone,
        NothingFound,
        NoPath,
        NoTool,
        CapacityRefused,
        Stuck,
        Danger,
        Retreat,
        NoShelter,
        Died,
        Found,     // a rare-find keep-or-store question
        NeedHelp,  // empty RecoveryNeeds ranking (RelayBlocked)
        Paused,
        RoleBack,
        Interrupted
    }

    public enum ReportReplyKind : byte
    {
        None = 0,
        Yes,
        No,
        Later,
        Cancel,
        Different,
        Ambiguous
    }

    public enum ReportSource : byte
    {
        Other = 0,
        Forage,
        Harvest,
        Survey,
        CraftChain,
        Haul,
        Repair,
        RoleReturn,
        Survival,
        Death,
        Build,
        Scout
    }

    public enum ResolverBlock : byte
    {
        None = 0,
        UnknownId,
        NoSource,
        NeedsKey,
        NeedsBossRight,
        NeedsDungeon,
        NeedsFarTravel,
        NeedsBuildRight,
        Cycle,
        TooDeep,
        TooMany,
        StationMaxLevel,
        Budget,
        NoTool,
        NeedsProgress,
        NeedsDoorKey,
        NeedsTradeRight,
        NeedsFinder
    }

    /// <summary>
    /// The eight flags fill every bit of the byte. Functional is 1+2+4+8+16+32+64+128 = 255, so a
    /// ninth flag cannot be added without widening the underlying type.
    /// </summary>
    [System.Flags]
    public enum RestAnchorEvidence : byte
    {
        Local = 1,
        Visible = 2,
        ActiveHeat = 4,
        BurningFireplace = 8,
        Shelter = 16,
        Dry = 32,
        NoHazard = 64,
        NativeDryPath = 128,
        Functional = Local | Visible | ActiveHeat | BurningFireplace | Shelter | Dry | NoHazard | NativeDryPath,
        /// <summary>
        /// This is Functional with only the Shelter bit cleared: 255 − 16 = 239. Every other piece
        /// of evidence is still included.
        /// </summary>
        FunctionalOpen = Local | Visible | ActiveHeat | BurningFireplace | Dry | NoHazard | NativeDryPath
    }

    public enum RestRefusal : byte
    {
        None = 0,
        Far,
        NotBurning,
        NoView,
        NoGround,
        OutOfRange,
        NoCover,
        NoHeat,
        Unsafe,
        NoRoute,
        NoPath,
        Budget,
        OpenAirRain,
        OpenAirFreezing,
        OpenAirWeatherUnknown,
        BossArena,
        OutsideLoaded
    }

    public enum RestedKeepAction : byte
    {
        None = 0,
        Add = 1,
        Refresh = 2
    }

    public enum RetreatCause
    {
        None = 0,
        Invalid = 1,
        Environment = 2,
        Health = 3,
        Stamina = 4,
        Crowd = 5,
        LethalHit = 6,
        RangedBeyondZone = 7,
        Aggregate = 8
    }

    public enum RetreatRoute
    {
        None = 0,
        Corridor = 1,
        Path = 2
    }

    /// <summary>
    /// Cautious is 0, so a zeroed preset reads as Cautious.
    /// </summary>
    public enum RightsPreset : byte
    {
        Cautious = 0, Helper = 1, FullAutonomy = 2
    }

    public enum RockFail : byte
    {
        None = 0, Time, Swings, Tool, Threat, NewOrder, Stands, Character
    }

    public enum RockStep : byte
    {
        Walk = 0, Swing, Wait, Reposition, Done, Fail
    }

    public struct RockTick
    {
        public float Now;
        public float Dt;
        public bool Threat;
        public bool NewOrder;
        public bool SourceGone;
        public bool InAttack;
        public bool StandKnown;
        public float DistanceToStand;
        public float MovedMeters;
        public bool SwingDenied; // beside it but not eligible now
        public bool SwingBlockedByCharacter; // occlusion says a creature stands between
        public bool StaminaRest;
        public int TriggersAccepted;
        public float ToolDurability;
    }

    public enum RoleAction
    {
        Hold = 0,
        ReturnToRole,    // Follow or Guard: Execute with the role's anchor
        StayWithReason,  // Stay: StayWithReason(post, …, Hold) then charge the count
        Release          // Execute only when the role stays Follow: release without saying so
    }

    public struct RoleFacts
    {
        public int CurrentMode;          // e.g. ModeKind.Stay
        public long CurrentCommand;      // must equal ExpectedCommand
        public RoleRecord Record;        // carrier state
        public MissionOutcome Outcome;   // present outcome only (caller verified)
        public float OutcomeAge;
        public long ReturnedForToken;    // execution's OutcomeToken (0 if none)
        public int ReturnAttempts;       // charged attempts for this outcome
        public bool Executor;
        public bool Alive;
        public bool Danger;              // DangerWorse
        public bool Recovery;            // critical vitals (Caring and up)
        public bool JournalPending;      // a durable journal operation running or entered
        public bool CommanderAvailable;
        public bool CurrentAnchorFinite; // the anchor for this mode is recoverable right now
    }

    public enum RoleFallback
    {
        None = 0,
        NoRole,              // role record missing
        CommanderUnavailable,
        PostUnavailable,     // Stay post unrecoverable
        ReturnNotConfirmed   // attempts spent — the holder releases and states it
    }

    public enum RoleHold
    {
        None = 0,            // not held
        NoMission,           // on the role, nothing while away
        MissionRunning,      // the mission is still ours
        Dwell,               // a work stop
        Danger,
        Recovery,
        JournalPending,
        AlreadyReturned,     // the returned token saw this outcome
        NotExecutor,
        Dead,
        Superseded           // a newer command was adopted: this hold is off, no report
    }

    public enum RoleKind
    {
        /// <summary>
        /// The underlying type is int so -1 fits. A zeroed RoleKind reads as Follow, not None, so
        /// an unset field looks like a Follow role rather than no role.
        /// </summary>
        None = -1,           // no role
        Follow = 0,
        Stay = 1,
        Guard = 2
    }

    /// <summary>
    /// The values rise with the precedence the member comments give: Danger 3 over Recovery 2 over
    /// Mission 1 over Role 0. A new member needs a value placed within that order.
    /// </summary>
    public enum RolePriority
    {
        Role = 0,            // plain return to the role
        Mission = 1,         // mission yield
        Recovery = 2,        // critical vitals must win
        Danger = 3           // safety wins, always
    }

    public enum RoomStackKind
    {
        Other = 0,
        Mergeable = 1,       // single stack within its type's limit
        Separate = 2,        // single, but over the limit: quantity unknowable, dwell
        Compatible = Mergeable, // same item and metadata, below its limit: tops up
        Metadata = 3         // same item, other metadata: takes no more
    }

    public enum RouteFault
    {
        None = 0,
        Invalid = 1,
        Water = 2,
        SteepGround = 3,
        Ledge = 4,
        Rise = 5
    }

    public struct RouteWater
    {
        public float SwimMeters;
        public int Runs;          // how many separate water bodies
        public int FirstEntry;    // polyline vertex where the first swim starts/ends
        public int FirstExit;
        public float FirstRunMeters; // the first run, on its own: does clearing the
                                     // shallows change which body the route meets first?
        public float MaxDepth;       // deepest point of a run, 0 = shallow or landlocked
        public bool RunEndsRoute;    // the destination is in a run, or every run goes on past
    }

    public enum RoutineAction : byte
    {
        None = 0,
        GoHome,
        Rest,
        ReturnToPost,
        ArmWork,
        Work,
        EndWork
    }

    public enum RoutineDayPhase : byte
    {
        Unknown = 0,
        Morning,
        Day,
        Evening,
        Night
    }

    public enum RoutineEatState : byte
    {
        NotNeeded = 0,     // vitals not reduced
        UsesExistingRules, // eat-when-hungry allowed
        NoPermission,      // recovery to a soft floor only
        NoFood             // permitted, but nothing edible in reach
    }

    /// <summary>
    /// The values are powers of two so they combine. RestAtHome | EatWhenHungry is 5, None (0)
    /// grants nothing, and a fourth flag would take 8.
    /// </summary>
    [System.Flags]
    public enum RoutinePermissions : int
    {
        None = 0,
        RestAtHome = 1,
        WorkNearHome = 2,
        EatWhenHungry = 4
    }

    public enum RoutinePhase : byte
    {
        Idle = 0,
        ToHomeForRest,
        Resting,
        ReturningToPost,
        ToHomeForWork,
        Working
    }

    public enum RoutineReason : byte
    {
        None = 0,
        // permission and informational refusals
        InvalidInput,
        NoPermission,
        NotReady,
        MissionActive,
        FreshCommand,
        VisibleThreat,
        RecentDamage,
        UnsafeEnvironment,
        NeedsRecovery,
        InWater,
        Overloaded,
        InventoryLocked,
        Conversation,
        PerceptionLimited,
        TimeUnknown,
        TransitionHours,
        NoHome,
        HomeTooFar,
        CommanderAway,
        CommanderRequired,
        Cooldown,
        GaveUp,
        PathBlocked,
        RestBudget,
        PostBudget,
        WorkBudget,
        WindowClosed,
        PermissionRevoked,
        Superseded,
        Completed,
        NoSavedFilter,
        FollowForageConfigured,
        SavedMissionPending,
        DailyLimit,
        StockEnough,
        ArmRefused,
        Stale,
        // phase labels
        WalkingHomeToRest,
        RestingAtHome,
        ReturningToPost,
        WalkingHomeToWork,
        WorkingNearHome
    }

    public enum RoutineRole : byte
    {
        Mission = 0, // command admission lane
        Follow = 1,  // role lane
        Post = 2     // role lane
    }

    public struct RoutineSummaryFacts
    {
        public RoutinePermissions Permissions;
        public bool HasHome;
        public bool HasSavedWorkFilter;
        public int WorkCyclesToday;
        public DailyRoutineDecision Decision;
        public bool DecisionFresh;
        public bool RestSpotFound;
    }

    public enum SapTapFail : byte
    {
        None = 0, NoRoot, NoBuildRight, NoKit, NoWorkbench, Warded,
        NotConnected, TimeBudget, NewOrder, BadSpec
    }

    public enum SapTapStep : byte
    {
        FindRoot = 0, Approach, BuildWorkbench, BuildCollector, Wait,
        Extract, PickUp, Pause, Done, Fail
    }

    public struct SapTapTick
    {
        /// <summary>
        /// Now is double here, unlike the float Now in RockTick and ReplanFacts. A clock value
        /// passed from here into those loses precision when narrowed; a float keeps about seven
        /// significant digits.
        /// </summary>
        public double Now;
        public bool Threat;
        public bool NewOrder;
        public bool RootKnown;
        public float DistanceToRoot;
        public bool CollectorHere;
        public bool CollectorOurs;
        public bool CollectorConnected;
        public int CollectorLevel;
        public int CollectorMax;
        public bool WorkbenchInRange;
        public bool BuildRight;
        public bool KitInPack;
        public bool WorkbenchKitInPack;
        public bool WardAccess;
        public int SapOnGround; // sap pickup stacks visible
        public int Collected;   // sap the ledger says we took
    }

    public struct SensedCell
    {
        public float X;
        public float Y;
        public float Z;
        public DungeonCellKind Kind;
    }

    public struct SensedDoor
    {
        public int Id;
        public float X;
        public float Y;
        public float Z;
        /// <summary>
        /// Only X and Z of the normal are stored, so it describes a facing in the horizontal plane
        /// only.
        /// </summary>
        public float NormalX;
        public float NormalZ;
        public DungeonDoorState State;
        public string Key;
    }

    public struct SensedEnemy
    {
        public int Id;
        public float X;
        public float Y;
        public float Z;
        public float HitsToKill;
        public bool Awake;
        public bool Engaged;
        public string Prefab;
    }

    public struct SensedLoot
    {
        public int Id;
        public DungeonLootKind Kind;
        public float X;
        public float Y;
        public float Z;
        public string Prefab;
        public string Yield;
        public int Units;
        public bool Handled;
        public bool Takeable;
    }

    public enum ShipAction : byte
    {
        None = 0,
        Approach,
        Climb,
        Jump,
        Hold,
        Steer,
        Leave,
        LeaveJump
    }

    public struct ShipBoardFacts
    {
        public bool Enabled;
        public bool FollowMode;
        public bool Danger;
        public bool NpcBusy; // attack, repair, emote, or another gate
        public bool NpcAboard;
        public bool CommanderOnShip;
        public bool ShipKnown;
        public bool DeckPointAvailable; // walkable surface found above the ship
        public bool DryApproach;        // clear walkable route from ground to deck
        public bool CooldownActive;
        public bool BoardingInProgress;
        public float ShipSpeed;
        public float DistanceToDeck;
        public float HeightAboveNpc; // deck minus NPC; large = too steep to climb
    }

    public enum ShipBoardVerdict : byte
    {
        /// <summary>
        /// Board is 0, so a zeroed verdict reads as permission to board. Every refusal has to be
        /// assigned for the verdict to say no.
        /// </summary>
        Board = 0,
        Disabled,
        NotFollow,
        Danger,
        NpcBusy,
        AlreadyAboard,
        CommanderNotOnShip,
        ShipUnknown,
        Cooldown,
        ShipTooFast,
        TooFar,
        NoDeckPoint,
        NoDryApproach,
        TooHigh
    }

    public enum ShipEnd : byte
    {
        None = 0,
        Disembarked,      // reached dry ground near the commander
        NotExecutor,
        Cancelled,
        Dead,
        Danger,
        CommanderGone,
        ShipGone,
        ShipTooFast,
        Swimming,         // it entered the water while still on the deck
        Overboard,        // aboard, then not
        Stale,            // a fact source changed underneath
        BadFacts,
        Timeout,
        NoProgress,
        ClimbFailed,
        DisembarkFailed,  // the deck edge fell away and the ground is not reachable
        ExitSwim          // it jumped into the water and swam for the commander
    }

    public struct ShipExitFacts
    {
        // what is known about getting off, and from where
        public bool DryWalk;        // a clear walkable route from the deck to the shore
        public bool BridgeFound;    // dry land near the deck edge to step onto
        public float BridgeGap;
        public bool ShoreKnown;     // where to swim to
        public float ShoreDistance;
        public float ShoreToCommander;
        public float EdgeToCommander; // the way the ship is moving
        public bool HostileInWater;
        /// <summary>
        /// Stamina divided by SwimDrainPerSecond gives the seconds of swimming left. For example,
        /// 60 at 5 per second lasts 12 s, which covers 24 m at a SwimSpeed of 2. A drain of 0 makes
        /// that float quotient infinite.
        /// </summary>
        public float Stamina;
        public float MaxStamina;
        public float SwimDrainPerSecond;
        public float SwimSpeed;
    }

    public enum ShipExitKind : byte
    {
        None = 0,   // decide again
        Walk,       // along the deck, off the end
        Bridge,     // dry land near the deck edge
        Swim        // into the water
    }

    // facts about one FixedUpdate, all in degrees-free SI units; decisions use these
    public struct ShipFrame
    {
        public float Now;               // seconds, boot clock
        public bool Executor;
        public bool NpcAlive;
        public bool Cancelled;
        public bool Danger;
        public bool CommanderPresent;   // the commander is loaded and ours
        public bool CommanderAlive;
        public bool CommanderOnShip;
        public bool CommanderDry;
        public bool CommanderSwimming;  // waist-deep or deeper
        public bool ShipPresent;
        public bool NpcAboard;          // standing within the ship's hull corners
        public bool NpcSwimming;        // in water deeper than waist-deep
        public bool NpcOnGround;        // standing on the seabed below sea level
        public bool DryExit;            // a walkable deck route reaches the bow or stern
        public bool CommanderOnOtherShip; // standing on a ship of the player's, not this one
        public ShipExitKind ExitPlan;   // decided while on the ground, with its shore point
        public float NpcToLanding;      // from the NPC to the edge point it would use
        public float ShipSpeed;         // meters per second
        public float NpcToTarget;       // horizontal, to where the order holds it
        /// <summary>
        /// NaN compares false against every number, including itself. Test for ground with
        /// float.IsNaN, because any ordinary comparison with a height comes out false.
        /// </summary>
        public float TargetHeight;      // the held height above sea level; NaN = ground
        public float HoldDistance;
        public float CommanderToShip;   // slip checking
        /// <summary>
        /// Zero doubles as "unknown", so an NPC standing exactly at the commander cannot be told
        /// apart from one whose distance was never measured.
        /// </summary>
        public float NpcToCommander;    // to the commander (0 = unknown)
    }

    public enum ShipHelmVerdict : byte
    {
        /// <summary>
        /// Ready is 0, so a zeroed verdict reads as every requirement met.
        /// </summary>
        Ready = 0,          // every requirement the slice fixes
        Disabled,           // the boarding switch is off
        NoPermission,       // the companion's rights do not let it build
        RuntimeUnsupported  // this Game build misses a member the slice calls
    }

    public enum ShipPhase : byte
    {
        Idle = 0,
        Approaching,
        Climbing,       // standing in the hull, jumping for the deck
        Aboard,
        Disembarking,   // a bounded task of its own while the role holds the order
        Done,
        Failed,
        Aborted
    }

    public enum ShipStatus : byte
    {
        Approach = 0,
        Climb,
        Aboard,
        Leave,
        Landed,
        WaitWater,
        WaitFar,
        WaitMoving,
        WaitAttempts,
        WaitNoExit,
        WaitOtherShip, // standing among a ship of the player's own
        LeaveBridge,
        LeaveSwim
    }

    public struct ShipStep
    {
        public ShipAction Action;
        public ShipPhase Phase;
        public ShipEnd End;        // ShipEnd.None while running
        public ShipWait Wait;      // why nothing moved; None when acting
        public bool JustBoarded;   // first frame of Aboard, to announce the pair of steps once
        public bool ReportWait;    // false while a repeated cause is still being shown
    }

    public enum ShipWait : byte
    {
        None = 0,
        CommanderInWater,
        CommanderFar,
        ShipMoving,
        AttemptsSpent,
        NoDryExit,
        CommanderOnOtherShip
    }

    public enum ShooterState : byte
    {
        /// <summary>
        /// NoWeapon is 0, so a zeroed state never reads as Ready.
        /// </summary>
        NoWeapon = 0,
        NoAmmo,
        Broken,
        CannotAffordReload, // an archer an order could never arm
        Reloading,          // weapon in hand and still loading
        Ready               // weapon in hand and loaded
    }

    /// <summary>
    /// The first three constants are float and the rest are double. Mixing them in one expression
    /// widens to double, and storing the result back in a float needs an explicit cast.
    /// </summary>
    public static class SilverDowsingBudget
    {
        public const float NearFraction = 0.20f;
        public const float MediumFraction = 0.60f;
        public const float BeaconUpdateSeconds = 1.0f;

        public const double MaxFrameSeconds = 0.25;
        public const double VerticalAllowance = 6.0;

        public const double SweepOverlap = 0.9;
        public const double SweepSpeed = 4.0;
        public const double SweepRadiusMax = 192.0;
        public const int SweepPointsMax = 64;

        public const double ProbeLegMin = 3.0;
        public const double ProbeLegMax = 6.0;
        public const double ProbeLegFraction = 0.35;
        public const double MarkDistance = 1.5;
        public const double FixRmsMax = 1.5;
        public const double MinSpread = 2.0;
        public const int LocateRoundsMax = 5;
        public const int RingsKept = 24;
        public const double TerrainCap = 8.0;

        /// <summary>
        /// At the default step of 0.5, the default depth of 4.0 is reached in 8 steps.
        /// </summary>
        public const double DefaultMaxDepth = 4.0;
        public const double DefaultDigStep = 0.5;

        public const double PickReach = 1.8;
        public const double StandOffset = 1.4;
        public const double RingRadius = 1.4;
        public const double RampSlope = 0.7;
        public const double RampSpacing = 1.2;

        public const int StrikesPerPointMax = 6;
        public const int DigStrikesMax = 400;
    }

    public enum SitAction : byte
    {
        None = 0,
        Face,
        SitDown,
        StandUp
    }

    public enum SitApproachSide : byte
    {
        Right = 0,
        Left,
        Front
    }

    // Today's clock. now is a monotonic boot clock. Facts are frozen values from
    // this frame. purpose changes why rest completes, never how posture works.
    // commandChanged carries whatever the caller decided the FIRST time it saw a
    // command arrive during this whole sitting — not a detector this controller
    // re-derives each frame.
    public struct SitInput
    {
        public double Now;
        public bool Available;       // posture unavailable: stand up, never complete
        public bool Intent;          // i + idle
        public bool CanSit;          // falls before Rest or Wait is chosen
        public bool CanRest;
        public bool AnimSitting;     // whatever strings the animator reports
        public bool Arrived;         // approach has placed the NPC
        public bool Moving;          // actual speed above the floor
        public bool MoveDemand;      // intent to move (destination, order, or follow), set traveling
        /// <summary>
        /// FacingError is in radians and SlopeDegrees is in degrees. A limit written for one cannot
        /// be reused for the other without conversion; for example, 0.5 rad is about 28.6°.
        /// </summary>
        public float FacingError;    // radians to the seat, after Arrived
        public bool InAttackOrDodge;
        public bool Swimming;
        public bool InWater;
        public bool OnGround;
        public float SlopeDegrees;
        public bool Threat;          // commander risk
        public bool RecentDamage;
        public bool Hazard;
        public bool Wet;
        public bool Cold;            // false = problem unknown, never forced out of bed
        public bool NearFire;        // cold seating must stand for a fire
        public bool NeedsOther;
        public bool CommandChanged;  // see the comment above this struct
        public bool RestComplete;    // rest while seated, folded into caller facts
        public SitPurpose Purpose;   // chosen at SitDown attempt; only completion reason differs
        public bool CommanderNear;   // in speech range; records missed-click cooldown only
        public bool Speaking;        // held through every phase below: the frame that
                                     // declines by silence must not answer in the same breath
        public bool PoliteStand;     // Speaking with intent: leave the seat the way it was taken
                                     // (Approach) rather than facing back first (Detach)
    }

    public enum SitPhase : byte
    {
        Standing = 0,
        Neutral = Standing,   // not sitting: the name the sit adapter reads
        Facing,
        SittingDown,
        Seated,
        Rising
    }

    public enum SitPosture : byte
    {
        None = 0,
        SeatedAtFire,
        Sheltered
    }

    // Why the commander asked for sitting. Rest wants the fatigue to complete and a
    // bed or lying body to seat on; Wait completes when told to move, and accepts a
    // ring of seats to choose from. The request, the seat search, and the arrival
    // each take this value; nothing below it differs by behavior.
    public enum SitPurpose : byte
    {
        Rest = 0,
        Wait
    }

    public enum SitSeatKind : byte
    {
        Other = 0,
        Chair,
        Bench,
        Stool,
        Throne
    }

    public enum SitStandKind : byte
    {
        Approach = 0,
        Detach,
        Front,
        Left,
        Right,
        Back
    }

    public enum SitStandReason : byte
    {
        None = 0,
        NoIntent,
        Rested,
        Command,
        MoveDemand,
        Threat,
        Damage,
        Hazard,
        Water,
        Slope,
        Weather,
        Cold,
        NoHeat,
        AnchorLost,
        Needs,
        Interrupted,
        Watchdog,
        AnimationFailed,
        Unavailable,
        Orphan,
        Polite
    }

    public static class SitStock
    {
        public const string EmotePrefix = "emote_";
        public const string EmoteName = "sit";
        /// <summary>
        /// These literals are spelled out rather than built from EmotePrefix and EmoteName.
        /// "emote_" + "sit" gives "emote_sit", and "emote_stop" shares the prefix, so a change to
        /// either constant above must be repeated here by hand.
        /// </summary>
        public const string SitBool = "emote_sit";
        public const string StopTrigger = "emote_stop";
        public const string SittingTag = "sitting";
    }

    public enum SiteFailure : byte
    {
        None = 0,
        NoCandidates,
        TooFewTrees,
        AllAvoided,
        InvalidInput
    }

    /// <summary>
    /// JobSeconds 2100 is 35 minutes. MaximumTrips 4 at TripWaitSeconds 420 each adds up to 1680 s,
    /// which fits inside that job budget.
    /// </summary>
    public static class SmeltBudget
    {
        /// <summary>
        /// The radii grow in this order: PickupReachMeters 1.8, ReachMeters 2.5,
        /// CollectRadiusMeters 4.5, WaitRadiusMeters 6, SearchRadiusMeters 40.
        /// </summary>
        public const float ReachMeters = 2.5f;
        public const float PickupReachMeters = 1.8f;
        public const float CollectRadiusMeters = 4.5f;
        public const float SearchRadiusMeters = 40f;
        public const float WaitRadiusMeters = 6f;
        public const float HoldSeconds = 0.8f;
        public const float BlockedGraceSeconds = 3f;

        public const float ApproachProgressMeters = 0.4f;
        public const float ApproachStallSeconds = 8f;
        public const float RouteKeepAliveSeconds = 8f;
        public const float RouteWaitSeconds = 8f;
        public const float StandRadiusMeters = 0.9f;
        public const int MaximumApproachRetries = 2;
        public const int StandCandidateCount = 10;

        public const float JobSeconds = 2100f;
        public const float TripWaitSeconds = 420f;
        public const float WaitSlackSeconds = 25f;
        public const float DropWaitSeconds = 12f;
        public const int MaximumTrips = 4;

        // what _Reminder reads back, so a payload from the world is bounded too
        public const int MaximumUnits = 40;
        public const int MaximumPickups = 24;
        public const int MaximumJobPickups = 80;
        public const double SpawnSlackSeconds = 2.0;
        public const int MaximumNote = 200;
    }

    public static class SmeltChainLimits
    {
        public const int MaximumJobs = 40;
        public const int MaximumRestarts = 8;
        public const int MaximumNoProgress = 2;
        /// <summary>
        /// This is ten times SmeltBudget.MaximumUnits (40), the per-job bound.
        /// </summary>
        public const int MaximumUnits = 400;
        /// <summary>
        /// 600 s is ten minutes, or 1200 intervals of PollSeconds 0.5.
        /// </summary>
        public const double QueueWaitSeconds = 600.0;
        public const float PollSeconds = 0.5f;
    }

    public enum SmeltChainAction : byte
    {
        /// <summary>
        /// Replan is 0, so a zeroed action reads as Replan.
        /// </summary>
        Replan = 0,   // one or more outputs moved; rebuild the inventory and continue
        Restart = 1,  // outputs may have left the chain, but jobs completed
        Block = 2     // no attributable progress since the previous derivation
    }

    public enum SmeltChainStage : byte
    {
        Idle = 0,
        Planning,
        Fueling,    // charcoal is being made for the smelter
        Smelting,
        Done,
        Blocked,
        Cancelled
    }

    public enum SmeltJobStatus : byte
    {
        None = 0,
        Running,
        Completed,
        Failed,
        Interrupted
    }

    public enum SmeltLoadStatus : byte
    {
        /// <summary>
        /// Loaded is 0, so a zeroed status reads as a successful load.
        /// </summary>
        Loaded = 0,
        Refused,
        Held
    }

    public enum SmeltPendingPhase : byte
    {
        Prepared = 0,
        Debited,
        Refunding // some units left the pack for good: the refund is being paid in
    }

    public enum SmeltPhase : byte
    {
        Idle = 0,
        Going,
        Waiting,
        Collecting,
        Done,
        Failed,
        Cancelled,
        Suspended
    }

    // Why the company did not convert ore into a usable item.
    // The numbers are stable journal and report identifiers; new reasons
    // append only. A job that comes back as Suspended carries the reason
    // that parked it (smelter gone, station not owned, …).
    public enum SmeltReason : byte
    {
        Ok = 0,
        NothingRequested,     // _Amount under 1
        NotConvertible,       // the item is not a metal ore this slice knows
        NoOre,                // none in the pack, not even protected
        ProtectedOre,         // only protected stock would have been used
        NoFuel,               // this ore class wants coal, and there is none
        ProtectedFuel,
        SmelterFull,
        FuelFull,
        NoSmelter,            // no piece in {SmelterPrefab, IronSmelterPrefab}
        SmelterLost,          // the stored reference names a different piece
        SmelterUnsupported,   // that build's station cannot smelt this ore
        SmelterForbidden,     // the player's build rights do not reach it
        SmelterNotOwned,
        SmelterRoof,          // a Stone haul with no roof and no orders to take one
        SmelterBlocked,       // standing there is refused
        TripBudget,
        TimeBudget,
        WaitBudget,
        ApproachStalled,
        CombatPriority,
        InventoryBusy,
        CommanderAway,
        Command,              // adopted sequence token
        Cancelled,
        NoRoom,               // the product will not fit and cannot be stacked
        Overweight,
        NotSaved,             // the journal was not written: nothing was asserted
        JournalHeld,          // an earlier day failed; this one could never be read back
        LoadFailed,           // the inventory disagreed after the load
        PickupFailed,         // the transfer was refused instead of taken
        OutputMissing,        // the product is not in the pack after Take
        Finished,             // _Remind: the journal says Completed
        Partial,              // _Remind: some units came out, the rest are named
        NoJob,                // _Remind: nothing in the journal
        Unreachable,          // reserved: snapshot or reference found no route back
        /// <summary>
        /// Reloaded is 36, counting Ok as 0. The next appended reason takes 37, and the byte type
        /// leaves room up to 255.
        /// </summary>
        Reloaded
    }

    public enum SmeltStepKind : byte
    {
        Idle = 0,
        Move,
        Wait,
        Load,
        Empty,
        Collect,
        Finished,
        Refused
    }

    public enum SmeltTarget : byte
    {
        None = 0,
        Smelter,
        Drop
    }

    public struct SmoothnessReport
    {
        public bool Valid;
        public int Samples;
        public int MicroStops;
        public float Seconds;         // span of the measured window
        public float FarMovingSeconds;  // moving while >= 4 m from the commander
        public float MeanSpeed;
        public float SpeedCv;
        /// <summary>
        /// Worked example: a lowest speed of 0.6 m/s against a mean of 2.0 m/s gives 0.3. The ratio
        /// reaches 1 only when the lowest sample equals the mean, that is, at constant speed.
        /// </summary>
        public float DeepestDip;      // lowest speed ÷ mean speed, 0–1
        public float LongestDip;      // how long that dip lasted
        public float LongestStall;
        public float FirstDipAt;      // seconds into Seconds
    }

    public enum SneakOrder : byte
    {
        None = 0,
        Quiet,      // apply crouch to the current trip
        Sneak       // crouch AND prefer terrain that blocks
    }

    public enum SourceYieldClass
    {
        Pickable = 0,    // berries, mushrooms, clovers, slimes
        StandingTree,
        FelledLog,
        Chunk,           // a fresh felled trunk whose HP is zero
        OreVein          // decoded in Dispatch as Ferro/Stone/Tin/Mixed
    }

    public enum SourceYieldReason
    {
        None = 0,
        Legacy,
        ToolSource,      // pickaxe/axe reaches this vein/tree
        NoToolSource,    // the class is left for someone whose tool reaches it: a
                         // copper tree when the called variant is only HardAxes
        OnTheWay,        // reaches what is asked for, far from the other demand
        QuotaTail,       // its own class is the part of the demand the others left
        BetterScore,
        Hold             // only sources that yield nothing for this demand remain
    }

    public static class StagingBudget
    {
        public const string Prefab = "piece_chest_wood";
        public const float MaximumSiteDistance = 25f;
        /// <summary>
        /// 600 s is ten minutes.
        /// </summary>
        public const double FreshSeconds = 600.0;
        public const int MaximumUses = 100000;
    }

    public enum StagingDecisionKind : byte
    {
        /// <summary>
        /// UsePermitted is 0, so a zeroed decision reads as using stock that is already in range.
        /// </summary>
        UsePermitted = 0,   // stock there, right here
        UseRegistered,      // a grant this companion registered, still open and in range
        RegisterGrant,      // open and still the customer's own, not yet on the ledger
        WaitBuilding,       // a reserved pile under a build nobody moved it from
        NeedCommander,      // a pile we would pay to place that the owner might not want yet
        PlaceNew,
        Blocked
    }

    public struct StagingFacts
    {
        public bool PermittedInRange;
        public bool Consent;
        public bool PlacedForThisGoal;
        public bool HasEntry;
        public StagingState EntryState;
        public bool EntryPresent;
        public bool EntryAreaLoaded;
        public bool EntryGrantOk;
        public float EntryDistance;
        public bool BuildingReady;
        public bool CommanderNear;
        public bool MaterialsKnown;
        public int MaterialHave;
        public int MaterialNeed;
        public bool ToolOk;
    }

    public enum StagingState : byte
    {
        Planned = 0,
        Placed,
        Ready,
        Gone,
        Retired
    }

    public enum StationCraftStep
    {
        Disabled = 0,
        Approaching,
        Crafting,
        Confirmed,
        Refused,
        Held
    }

    public enum StationCutKind : byte
    {
        Clear = 0,
        CutAtProvider,
        CutNoProvider
    }

    public enum StationHandoffVerdict : byte
    {
        /// <summary>
        /// Ready is 0 here too, so an unset verdict reads as a usable station.
        /// </summary>
        Ready = 0,
        NoStation,
        TooFar,
        LevelTooLow,
        NeedsRoof,
        NeedsFire,
        SmokeBlocked,
        Unmeasured
    }

    public enum StationJournalStatus : byte
    {
        Active = 0,
        Completed,
        Blocked,
        Cancelled
    }

    public static class StationLimits
    {
        public const int MaximumParts = 8;
        public const int MaximumCosts = 6;
        public const int MaximumLevel = 8;
        public const int MaximumPieces = 1024;
        public const int MaximumId = 96;
        public const int MaximumPrerequisiteDepth = 3;
        public const int MaximumLog = 48;
        public const int MaximumCostAmount = 1000;

        // Station search: one fixed radius shared with
        // the row-2 finder, a standing only as well as a building.
        public const float StandingSearchRadius = 60f;

        // the facility is what sits on the floor; ours is 1.8 m to the center,
        // counted once in the method instead of duplicated into every caller
        public const float CraftReachMeters = 4f;
    }

    public enum StationPartRole : byte
    {
        /// <summary>
        /// Numbering starts at 1, so a zeroed role (0) is none of Prerequisite, Station or
        /// Extension.
        /// </summary>
        Prerequisite = 1,
        Station = 2,
        Extension = 3
    }

    public enum StationPieceKind : byte
    {
        Other = 0,
        CraftingStation = 1,
        Smelter = 2,
        Extension = 3
    }
}
