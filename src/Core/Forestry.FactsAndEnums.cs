namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What was decided about the seedlings.</summary>
public enum ForestryStart : byte
{
    /// <summary>
    /// Nothing is zero, so a default start plants nothing.
    /// </summary>
    Nothing,
    SeedsOnly,
    Plant,
}

/// <summary>Why a felling trip ended.</summary>
public enum ForestryEnd : byte
{
    /// <summary>
    /// None is zero, so a default end reason means the trip has not ended.
    /// </summary>
    None,
    Done,
    Failed,
    TimedOut,
    Interrupted,
}

/// <summary>Why a standing order has to wait, for the standing message.</summary>
public enum ForestryBlock : byte
{
    /// <summary>
    /// None is zero and means nothing blocks.
    /// </summary>
    None,
    Disabled,
    NotReady,
    NoRole,
    Danger,
    Conversation,
    Held,
    Order,
    ChooserJob,
    Night,
    NothingFelled,
    CommanderFar,
    Pause,
    AwayFromSite,
    CommanderMoving,
}

public enum ForestryPhase : byte
{
    Seeds,
    Plant,
}

/// <summary>Everything the forestry judgement reads.</summary>
public struct ForestryFacts
{
    /// <summary>
    /// Now is a double here and in ForestryProgress, while GaitInput uses a float.
    /// </summary>
    public double Now;
    public bool Enabled;

    public bool Ready;
    public bool RoleAllowed;
    public bool Danger;
    public bool Conversation;
    public bool Held;
    public bool OrderOpen;
    public bool ChooserJob;
    public bool Night;

    public int TreesFelled;
    public float CommanderMeters;
    public bool NearSite;
    public bool Following;
    public float CommanderStillSeconds;
}

/// <summary>What will interrupt the work.</summary>
public enum ForestryInterrupt : byte
{
    /// <summary>
    /// Every member but Resource lines up with a ForestryProgress bool, with Disabled matching
    /// Enabled and Order matching OrderOpen.
    /// </summary>
    None,
    Disabled,
    Danger,
    Conversation,
    Order,
    ChooserJob,
    Held,
    RoleChanged,
    Night,
    CommanderFar,
    Gap,
    Resource,
    CommanderMoved,
}

/// <summary>What is checked while the work is under way.</summary>
public struct ForestryProgress
{
    public double Now;
    public bool Enabled;
    public bool Danger;
    public bool Conversation;
    public bool NewCommand;
    public bool OrderOpen;
    public bool ChooserJob;
    public bool Held;
    public bool RoleChanged;
    public bool Night;
    public bool CommanderFar;
    public bool Gap;
    public bool CommanderMoved;
}

/// <summary>What the stump's surroundings said.</summary>
public enum ForestrySpot : byte
{
    /// <summary>
    /// Ok is zero, so a default spot reads as Ok.
    /// </summary>
    Ok,
    NoGround,
    Water,
    Cultivated,
    Garden,
    NearBuilding,
    NearTree,
    OutsideHome,
    TooFarFromStump,
}

/// <summary>The surroundings of the stump that was felled.</summary>
public struct ForestrySpotFacts
{
    public bool Ground;
    public bool Water;
    public bool Cultivated;
    public bool InGarden;
    /// <summary>
    /// A zeroed instance puts the nearest tree, the nearest building and home all at 0 m.
    /// </summary>
    public float NearestTree;
    public float NearestBuilding;
    public float HomeDistance;
    /// <summary>
    /// How far the planting point is from the stump.
    /// </summary>
    public float FromStump;
}
