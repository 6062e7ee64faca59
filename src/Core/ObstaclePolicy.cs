/*
 * Defines the inputs and outcomes of obstacle handling: the rung of response chosen, the facts
 * about one blocker, the inputs for a jump estimate, and the reasons a step is refused.
 * ObstacleSituation embeds ObstacleFacts along with the jump, way and terrain results. It also
 * holds budgets that pair a count with a maximum, such as JumpTries with JumpTriesMax. Every enum
 * is a byte with explicit numbers, so a member's value stays fixed if the members are reordered.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Blocked is 7, while BuildWay, ReshapeGround and Descend follow at 8 to 10. Comparing rung
    /// numbers therefore does not put Blocked last.
    /// </summary>
    public enum ObstacleRung : byte
    {
        None = 0,
        Detour = 1,
        StepOver = 2,
        Jump = 3,
        Break = 4,
        Wait = 5,
        AskCommander = 6,
        Blocked = 7,
        BuildWay = 8,
        ReshapeGround = 9,
        Descend = 10,
    }

    public struct ObstacleSituation
    {
        public ObstacleFacts Blocker;
        public bool EnabledJump;
        public bool EnabledBreak;
        public bool RightToBreak;
        public float ProtectRadius;
        public bool DetourExists;
        public float DetourExtraMeters;
        public float DetourBudgetMeters;
        public float BlockedSeconds;
        public bool FollowMode;
        public float FollowBreakDelaySeconds;
        public bool InCombat;
        /// <summary>The jump estimate for the blocker's own surface.</summary>
        public ObstacleJumpPlan Jump;
        public int JumpTries;
        public int JumpTriesMax;
        public bool BreakFailedBefore;
        public bool RefusedBefore;
        public int BreaksThisGoal;
        public int BreaksMax;
        public int ToolBestTier;
        public float ToolDurabilityLeft;
        /// <summary>Hits that will be needed at the current hit damage (HP / (dmg × (1 − resistance))).</summary>
        public float EstimatedSwings;
        public bool StaminaForWork;
        public bool FallZoneClear;
        public bool OnShipOrInterior;
        public bool ExecutorAccepts;
        public bool EnabledWay;
        public WayOutcome Way;
        public bool WayFailedBefore;
        public int WaysThisGoal;
        public int WaysMax;
        public TerrainOutcome Terrain;
        /// <summary>This NPC has already stepped off once for this goal.</summary>
        public bool DropTaken;
        /// <summary>Measured curb height.</summary>
        public float DropMetres;
    }

    /// <summary>
    /// Many flags share names with ObstacleProtection members, such as PlayerBuilt, Warded, Altar,
    /// Container, ShipOrCart, UniqueProp and Regrowing.
    /// </summary>
    public struct ObstacleFacts
    {
        public ObstacleKind Kind;
        public float Height;
        public float Thickness;
        public float Width;
        public NativeToolSkill ToolSkill;
        public int MinToolTier;
        public float Health;
        public bool PlayerBuilt;
        public bool Warded;
        public bool InLocation;
        public bool InDungeon;
        public bool Altar;
        public bool Container;
        public bool ShipOrCart;
        public bool UniqueProp;
        public bool SupportsPiece;
        public bool Regrowing;
        public bool Moving;
        public bool ComponentsUnknown;
        public float NearBuiltMeters;
        public bool MultiPart;
        public long Id;
        public string Prefab;
    }

    public struct ObstacleJumpInput
    {
        public float ObstacleHeight;
        public float Thickness;
        public float JumpForce;
        public float JumpForceForward;
        public float Gravity;
        public float JumpSkill01;
        public float HorizontalSpeed;
        public float BodyRadius;
        public float Stamina;
        public float MaxStamina;
        public float StaminaCost;
        public bool Encumbered;
        public bool InWater;
        public bool InCombat;
        public bool Wet;
        public float SlopeUnderFeetDegrees;
        public bool HeadroomClear;
        public bool RunUpClear;
        public bool LandingKnown;
        public bool LandingSupported;
        public float LandingHeightDelta;
        public float LandingEdgeDrop;
        public float LandingLiquidDepth;
        public float LandingSlopeDegrees;
        public bool LandingHazard;
        public float LedgeCap;
        public bool Link;
    }

    /// <summary>
    /// Ok is 0, so a default verdict reads as a passed jump check.
    /// </summary>
    public enum ObstacleJumpVerdict : byte
    {
        Ok = 0,
        NotFinite = 1,
        TooHigh = 2,
        TooThick = 3,
        NoLanding = 4,
        LandingUnsafe = 5,
        TooTired = 6,
        Encumbered = 7,
        InWater = 8,
        InCombat = 9,
        NoHeadroom = 10,
        NoRunUp = 11,
        TooSlippery = 12,
    }

    /// <summary>
    /// Unknown is 0, so a default ObstacleFacts has kind Unknown and every flag false.
    /// </summary>
    public enum ObstacleKind : byte
    {
        Unknown = 0,
        Ledge = 1,
        Rock = 2,
        MineRock = 3,
        Tree = 4,
        Log = 5,
        Stump = 6,
        Bush = 7,
        PlayerPiece = 8,
        Door = 9,
        Container = 10,
        Ship = 11,
        Altar = 12,
        LocationPiece = 13,
        Creature = 14,
        Terrain = 15,
        Ditch = 16,
    }

    /// <summary>
    /// None is 0, so a default protection reads as unprotected.
    /// </summary>
    public enum ObstacleProtection : byte
    {
        None = 0,
        NotNatural = 1,
        PlayerBuilt = 2,
        Warded = 3,
        Altar = 4,
        LocationFixed = 5,
        Dungeon = 6,
        Container = 7,
        ShipOrCart = 8,
        UniqueProp = 9,
        Creature = 10,
        NearBase = 11,
        Supporting = 12,
        Regrowing = 13,
        Unclassified = 14,
    }

    /// <summary>
    /// Each jump verdict has a reason of the same cause, such as TooTired and JumpTired or Ok and
    /// JumpOk. The numbers differ, though: TooHigh is 2 but JumpTooHigh is 7, so casting one enum
    /// to the other does not carry the meaning across.
    /// </summary>
    public enum ObstacleReason : byte
    {
        None = 0,
        Disabled = 1,
        NotAnObstacle = 2,
        DoorOwned = 3,
        DetourAvailable = 4,
        LowStep = 5,
        JumpOk = 6,
        JumpTooHigh = 7,
        JumpTooThick = 8,
        JumpNoLanding = 9,
        JumpLandingUnsafe = 10,
        JumpTired = 11,
        JumpEncumbered = 12,
        JumpInWater = 13,
        JumpNoHeadroom = 14,
        JumpNoRunUp = 15,
        JumpSlippery = 16,
        JumpBudget = 17,
        JumpNotFinite = 18,
        InCombat = 19,
        FollowDelay = 20,
        FallZone = 21,
        NoSafeStand = 22,
        StaminaWork = 23,
        ToolMissing = 24,
        ToolTierLow = 25,
        ToolWorn = 26,
        NoRight = 27,
        BreakDisabled = 28,
        BreakFailedBefore = 29,
        BreakBudget = 30,
        Refused = 31,
        Protected = 32,
        NotBreakable = 33,
        ExhaustedLadder = 34,
        WayDisabled = 35,
        WayBudget = 36,
        WayRefused = 37,
        WayFailedBefore = 38,
        TerrainRefused = 39,
        BreakUnsupported = 40,
    }
}
