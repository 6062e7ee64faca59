namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Which ordinary harvest route a piece belongs to after our source gate.</summary>
public enum ForageHarvestKind
{
    None = 0,
    /// <summary>
    /// Values start at 1, so default(ForageHarvestKind), which is zero, is no named member.
    /// </summary>
    Wood = 1,
    Copper = 2,
    Iron = 3,
    Resource = 4,
}

/// <summary>
/// What the player asked a find to do.
/// </summary>
public enum FindAsk : byte
{
    /// <summary>
    /// None is zero, so a default ask asks nothing.
    /// </summary>
    None,
    WhereIs,
    LeadMe,
    FarTravel,
    ShowMap,
}

public enum FindDecisionKind : byte
{
    Hold,
    Walk,
    Dwell,
    Found,
    Finished,
}

public enum FindLoadStatus : byte
{
    Missing,
    Ok,
    Corrupt,
    Foreign,
    Unsupported,
}

/// <summary>What a find decided for this step.</summary>
public struct FindLocationDecision
{
    /// <summary>
    /// Hold is zero, so a default decision is Hold.
    /// </summary>
    public FindDecisionKind Kind;
    public float X;
    public float Z;
    public float StopDistance;
    public bool Far;
    public bool Run;
    public bool ResetNav;
    public FindStatus Status;
    public FindStop Stop;
    public FindAsk Ask;
    public int PlaceId;
    public float FoundX;
    public float FoundY;
    public float FoundZ;
    public bool FoundGivenByPlayer;
}

/// <summary>
/// How near a target has to be to count as held, and the limits a search works within.
/// </summary>
public static class FindLocationTuning
{
    /// <summary>
    /// How close to a place does stop the search.
    /// </summary>
    public const float ArrivalMeters = 8f;
    /// <summary>A walk ends this close to the point it was given.</summary>
    public const float WalkStop = 3f;
    /// <summary>
    /// 9 m is a metre past ArrivalMeters.
    /// </summary>
    public const float ReturnArrival = 9f;
    /// <summary>
    /// How long a found site is held for a character to look at.
    /// </summary>
    public const float DwellSeconds = 6f;

    /// <summary>
    /// How long a held NPC waits for people to clear a pass before the leg fails
    /// over.
    /// </summary>
    public const float WaitForPassSeconds = 5f;

    /// <summary>
    /// Searched cells run to 1500, skipped ones to 600.
    /// </summary>
    public const int MaximumSearchedCells = 1500;
    public const int MaximumSkippedCells = 600;
    public const int MaximumOwnBiomes = 400;
    public const int MaximumAttempts = 24;
    /// <summary>A search that keeps being refused a walk to where it points says so.</summary>
    public const int BlockedStreakToStop = 4;
    public const float DangerCellRadius = 30f;
    public const float DangerHoldSeconds = 20f;
    /// <summary>
    /// Seven minutes.
    /// </summary>
    public const float ReturnReserveSeconds = 420f;
    public const float HintTolerance = 200f;

    /// <summary>What a site already known to match is worth, before distance is taken off.</summary>
    public const double KnownMatching = 100.0;
    /// <summary>What a cell that could still open onto another is worth.</summary>
    public const double FrontierMatching = 70.0;
    /// <summary>
    /// Unknown cells score 30, and UnknownNoBiome gives 10 more.
    /// </summary>
    public const double UnknownCell = 30.0;
    public const double UnknownNoBiome = 40.0;
    public const double HintInBand = 30.0;
    /// <summary>
    /// This is the only negative score here, taking 40 off.
    /// </summary>
    public const double HintFarOut = -40.0;

    /// <summary>Per metre walked out.</summary>
    public const double TravelWeight = 0.05;
    /// <summary>
    /// 1/60 is about 0.0167, so 60 units weigh 1. With TravelWeight at 0.05, 600 m walked out takes
    /// 30 off, bringing KnownMatching (100) down to FrontierMatching (70).
    /// </summary>
    public const double ReturnWeight = 1.0 / 60.0;
    public const double RingWeight = 1.0;

    public const int PlanningCellLimit = 4096;
}

/// <summary>Which cells a search set aside, and why.</summary>
public enum FindSkip : byte
{
    /// <summary>
    /// None is zero, so an unset skip means the cell was not set aside.
    /// </summary>
    None,
    Searched,
    Unloaded,
    Blocked,
    Danger,
}

/// <summary>
/// What a find decided to do with the trip it was in.
/// </summary>
public enum FindStage : byte
{
    Idle,
    Recall,
    Travel,
    Dwell,
    Return,
    Found,
    NotFound,
    Asking,
    Paused,
    Aborted,
}

/// <summary>
/// Idle is zero here, as it is in FindStage.
/// </summary>
public enum FindStatus : byte
{
    Idle,
    Recalling,
    Travelling,
    Looking,
    Returning,
    Found,
    NotFound,
    Asking,
    Paused,
}

/// <summary>
/// Why a search stopped.
/// </summary>
public enum FindStop : byte
{
    /// <summary>
    /// None is zero. Found and FoundKnown are separate stops.
    /// </summary>
    None,
    Found,
    FoundKnown,
    /// <summary>Places were walked in every direction and none of them answered the question.</summary>
    NothingFound,
    TimeBudget,
    PathBudget,
    /// <summary>Nothing left to look at within the radius allowed.</summary>
    RadiusLimit,
    NoRight,
    Night,
    Weather,
    Danger,
    PathBlocked,
    NoCandidates,
    NoBiomeKnown,
    NeedHelp,
    Cancelled,
    Dead,
    Reload,
    FarTravelOff,
    /// <summary>Another order ended the search.</summary>
    Interrupted,
    InvalidSpec,
    /// <summary>The cells the search was aiming at were still loading when it ended.</summary>
    Unloaded,
    /// <summary>The tries allowed were spent before any walk completed.</summary>
    AttemptBudget,
    LowHealth,
}
