namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Every reason a fishing attempt can be declined or ended. Ordered so the
/// decline order reads the way the conditions are checked.
/// </summary>
public enum FishingReadiness
{
    Ready,
    Disabled,
    Invalid,
    UnknownFish,
    UnknownRod,
    UnknownBait,
    NoRod,
    NoBait,
    /// <summary>
    /// Each Unknown member sits directly before its matching refusal, so an unknown fact is
    /// reported ahead of a wrong one.
    /// </summary>
    UnknownCompatibility,
    IncompatibleBait,
    UnknownHabitat,
    WrongBiome,
    UnknownDepth,
    WrongDepth,
    UnknownReach,
    OutOfReach,
    Threat,
    LowStamina,
    Overweight,
}

/// <summary>Whether the runtime admits a fishing attempt, or what stops it.</summary>
public enum FishingRuntimeAdmission
{
    /// <summary>
    /// Ready is zero, so a default admission reads as Ready.
    /// </summary>
    Ready,
    Disabled,
    WrongActor,
    Owner,
    Peers,
    Permission,
    State,
    Dead,
    ThreatUnknown,
    Threat,
    Night,
    Pending,
    Inventory,
    Shore,
}

public enum FishingSignal
{
    CastConfirmed,
    BiteObserved,
    HookConfirmed,
    LandConfirmed,
    AttemptFailed,
    Cast = CastConfirmed,
}

public enum FishingStage
{
    Idle,
    Casting,
    Waiting,
    Hooking,
    Landing,
    AwaitingReceipt,
    Completed,
    Interrupted,
    BudgetExceeded,
}

public enum FishingStop
{
    None,
    Conditions,
    TimeBudget,
    StageBudget,
    AttemptBudget,
    DistanceBudget,
    ReloadInterrupted,
    Cancelled,
}

/// <summary>
/// One candidate spot to fish from.
/// </summary>
public struct FishingSpotCandidate
{
    /// <summary>
    /// This is a string, so a default candidate has a null Id.
    /// </summary>
    public string Id;
    /// <summary>
    /// Positions and distances are doubles, unlike the float tuning values.
    /// </summary>
    public double X;
    public double Y;
    public double Z;
    public double WalkMeters;
    public double CastDistance;
    public double GroundAboveWater;
    public double SlopeDegrees;
    public bool LineOfSight;
    public bool HasPath;
}

/// <summary>
/// Why a candidate was or was not acted on.
/// </summary>
public enum FishingSpotVerdict
{
    /// <summary>
    /// Accepted is zero, so a default verdict reads as accepted.
    /// </summary>
    Accepted,
    Invalid,
    Wet,
    Steep,
    NoSight,
    NoPath,
    TooClose,
    TooFar,
    TooLong,
}

public enum FishingSiteReason
{
    /// <summary>
    /// Ready is zero, so a default reason reads as a recommendation.
    /// </summary>
    Ready,
    Disabled,
    Invalid,
    NotAuthorized,
    NotOwner,
    Threat,
    Night,
    TooManySites,
    NoSite,
}

/// <summary>One moment of a standing fishing order, as the caller gathered it.</summary>
public struct FishingOrderInput
{
    public double Now;
    public bool Enabled;
    public bool CommandCurrent;
    public bool CommanderOk;
    public bool ModeOk;
    public bool Danger;
    public bool Night;
    public bool HasRod;
    public bool RodBroken;
    public bool RodReady;
    public bool Overweight;
    public bool LowStamina;
    public int BaitCount;
    public int TotalCaught;
    public bool DriverBusy;
    public bool DriverHeld;
    public bool SiteValid;
    public bool AtSite;
    public bool SearchDue;
}

public enum FishingOrderPhase
{
    Prepare,
    Search,
    Walk,
    Cast,
    Fish,
    Finished,
}

public enum FishingOrderStep
{
    Hold,
    PrepareRod,
    Search,
    Move,
    Cast,
    Finish,
}

/// <summary>Why a standing order ended. Only Complete is success.</summary>
public enum FishingOrderEnd
{
    /// <summary>
    /// None is zero and is the default value.
    /// </summary>
    None,
    Complete,
    CastBudget,
    TimedOut,
    NewCommand,
    CommanderGone,
    ModeChanged,
    Danger,
    Night,
    Threat,
    NoRod,
    RodBroken,
    NoBait,
    Full,
    Tired,
    NoFish,
    Held,
    RodUnavailable,
    Disabled,
    Cancelled,
    Unknown,
}

public enum FishingMarkerAction
{
    Keep,
    Clear,
}

/// <summary>What the inventory showed before and after a catch.</summary>
public struct FishingCatchInventoryProof
{
    public FishingCatchScope Scope;
    public string ReceiptId;
    public int Units;
    public long Before;
    public long After;
    public bool NativeFishDestroyed;
    public bool ActualTaggedReceiptMatches;
}

public enum FishingCatchGuardStage
{
    Idle,
    IntentPending,
    CatchPermitted,
    AwaitingInventory,
    CommitPending,
    TerminalHold,
}

public enum FishingCatchGuardStop
{
    /// <summary>
    /// None is zero, so an unset stop means no stop.
    /// </summary>
    None,
    Disabled,
    AuthorityLost,
    Threat,
    Night,
    InventoryHold,
    SourceLost,
    Cancelled,
    Reload,
    SaveUncertain,
    DriverDisabled = Disabled,
    ActorOrOwnerLost = AuthorityLost,
    IdentityMismatch,
    ThreatSeen = Threat,
    DaylightChanged = Night,
    InventoryChanged = InventoryHold,
    RestoredUncertain = SaveUncertain,
}

public struct FishingCatchProvenance
{
    /// <summary>
    /// Every bool defaults to false, so a zeroed provenance confirms nothing.
    /// </summary>
    public FishingCatchScope Scope;
    public bool DriverEnabled;
    public bool OwnerConfirmed;
    public bool RegisteredOwnFloat;
    public bool NativeOwnerIsActor;
    public bool NativeGetCatchMatches;
    public bool ThreatFree;
    public bool DaylightConfirmed;
    public bool InventoryUnlocked;
}

