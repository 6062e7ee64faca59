/*
 * Holds the fixed limits and the value sets that farming orders use: a static table of budgets,
 * then the commands, refusals, outcomes and the states of planting, picking, supplying and growing
 * that an order reports, and plain records of what was seen at one spot or on one tick. None of
 * these types holds logic; each struct is only public fields that a caller fills in.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The limits a farming order works within.</summary>
public static class FarmBudget
{
    /// <summary>
    /// A radius is bounded by 3 and 12, and the default of 6 sits inside that range.
    /// </summary>
    public const float MinimumRadius = 3f;
    public const float DefaultRadius = 6f;
    public const float MaximumRadius = 12f;
    public const int MaximumPlants = 24;
    /// <summary>
    /// A default plant order of 6 is half the per-order maximum of 12, which is itself half of
    /// MaximumPlants, 24.
    /// </summary>
    public const int DefaultPlantOrder = 6;
    public const int MaximumPlantOrder = 12;
    public const int MaximumHarvestCrops = 24;
    /// <summary>
    /// Time budgets are doubles, unlike the float distances, so they compare directly with
    /// FarmTick.Now, which is also a double.
    /// </summary>
    public const double PlantOrderSeconds = 360.0;
    public const double HarvestOrderSeconds = 300.0;
    public const double ReturnSeconds = 90.0;
    public const double PickSeconds = 9.0;
    public const double ApproachStallSeconds = 12.0;
    public const float ApproachProgressMeters = 0.25f;
    public const int FailureStreak = 3;
    public const int AttemptsPerPlanted = 3;
    public const int AttemptsSlack = 3;
    public const int ProbesPerStep = 6;
    public const int MaximumSpots = 160;
    public const float PlantDistance = 2.4f;
    public const float HarvestDistance = 1.9f;
    /// <summary>
    /// ApproachStop, 1.3, is shorter than both PlantDistance, 2.4, and HarvestDistance, 1.9, and
    /// ReturnStop, 2, is shorter than ReturnArrival, 3.
    /// </summary>
    public const float ApproachStop = 1.3f;
    public const float ReturnStop = 2f;
    public const float ReturnArrival = 3f;
    public const float MinimumSpacing = 1f;
    public const float MaximumSpacing = 3f;
    public const double SoilSeconds = 300.0;
    public const double PlantPauseSeconds = 0.9;
    public const int SoilAttempts = 2;
    public const float CommanderPlotDistance = 12f;
    public const float MatchDistance = 0.35f;
    public const int MissingObservationsBeforeLost = 3;
    public const int MaximumNameLength = 40;
}

public enum FarmCommandKind : byte
{
    Hold,
    Move,
    Finish,
}

/// <summary>
/// Why the standing offer was not made, in the order the answer is given.
/// </summary>
public enum FarmRefusal : byte
{
    /// <summary>
    /// None is zero, so a default FarmRefusal reads as no refusal.
    /// </summary>
    None,
    NotReady,
    NoPlot,
    Danger,
    WrongMode,
    Busy,
    Faulted,
    NoSeeds,
    UnknownSeed,
    SeedNotKnown,
    NoTool,
    ToolWorn,
    NoStamina,
    NoGround,
    OutOfPlot,
    NoBuild,
    Ward,
    Water,
    WrongBiome,
    NoCultivated,
    TooHotOrCold,
    NoSun,
    NoSpace,
    PlotFull,
    NoPath,
    NoCrops,
    NotRipe,
    Capacity,
    PickRefused,
    PlaceRefused,
    Budget,
    Loop,
    Interrupted,
    Timeout,
    BadRadius,
    BadAmount,
    TooFarFromPlayer,
    ZoneNotLoaded,
    PlotTooFar,
    TooSteep,
    Night,
    ChestUnavailable,
    SupplyChanged,
    SupplyMismatch,
    SupplyTimeout,
}

/// <summary>What was decided with the roster in hand.</summary>
public enum FarmEntryChange : byte
{
    None,
    Promoted,
    Removed,
    Waiting,
}

public enum FarmLossCause : byte
{
    Unknown,
    Animal,
}

/// <summary>What was seen of one planted spot.</summary>
public struct FarmObservation
{
    public bool ZoneLoaded;
    public bool SaplingExists;
    public bool GrownExists;
    public bool GrownRipe;
    public long GrownUser;
    public uint GrownId;
}

public enum FarmOrderKind : byte
{
    Plant,
    Harvest,
}

/// <summary>
/// Outcome of one order as the telling sees it.
/// </summary>
public enum FarmOutcome : byte
{
    /// <summary>
    /// Complete is zero, so an unset FarmOutcome reads as a complete order.
    /// </summary>
    Complete,
    Partial,
    Nothing,
    Aborted,
    TimedOut,
    Fault,
}

public enum FarmPendingResolution : byte
{
    AdoptPlant,
    ClearUnpaid,
    ClearSeedLost,
    ClearUnknown,
}

public enum FarmPhase : byte
{
    Sapling,
    Grown,
}

public enum FarmPickState : byte
{
    Pending,
    Done,
    Refused,
    Fault,
}

public enum FarmPlaceState : byte
{
    Placed,
    Refused,
    Fault,
}

public enum FarmPlantState : byte
{
    Growing,
    Ripe,
    Stalled,
    Missing,
}

public enum FarmSupplyState : byte
{
    Working,
    Ready,
    Blocked,
    /// <summary>
    /// Usable and Proven are other names for Ready; they share its value and cannot be told apart
    /// once stored.
    /// </summary>
    Usable = Ready,
    Proven = Ready,
}

public struct FarmTick
{
    public double Now;
    public FarmPoint Npc;
    public bool Interrupted;
}

public enum FarmWindow : byte
{
    Work,
    Night,
    Rain,
    Danger,
}
