namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How a far trip brings what it gathered home.</summary>
public enum FarDelivery : byte
{
    None,
    NearSite,
    StageAtSite,
    WalkToBase,
    RecallToBase,
}

/// <summary>
/// None is zero, so a default hold asks for nothing.
/// </summary>
public enum FarHold : byte
{
    None,
    StandAtBase,
    WalkToBase,
}

/// <summary>Which part of a far trip is under way.</summary>
public enum FarLeg : byte
{
    None,
    Search,
    Out,
    Work,
    Back,
    Unload,
    Recall,
}

public enum FarLoadStatus : byte
{
    /// <summary>
    /// Missing is zero, so an unset load status reads as missing and never as Ok.
    /// </summary>
    Missing,
    Ok,
    Corrupt,
    Foreign,
    Unsupported,
}

/// <summary>
/// Why a far trip will not leave, in the order the entry point asks.
/// </summary>
public enum FarRefusal : byte
{
    /// <summary>
    /// None is zero and means no refusal.
    /// </summary>
    None,
    FarLoopOff,
    TripsOff,
    NotHost,
    NoRight,
    NoBaseChest,
    Night,
    LowFps,
    TooNear,
    TooFar,
    TripTooShort,
    /// <summary>A base-relative find or work site request could not be proven.</summary>
    NoSite,
    /// <summary>The requested resource still lacks its Valheim key.</summary>
    NotKnownResource,
}

/// <summary>Why a held trip is ended.</summary>
public enum FarStop : byte
{
    /// <summary>
    /// None is zero, so a default stop reason means the trip has not been ended.
    /// </summary>
    None,
    Night,
    LowFps,
    Danger,
    Commander,
    Right,
    TripBudget,
    NoSite,
    PathBlocked,
    Reload,
    Disabled,
}

/// <summary>What is known when a suspended trip is judged for resuming.</summary>
public struct FarResumeFacts
{
    public bool IdentityOk;
    public bool TripsOn;
    public bool RightGranted;
    public bool HostSingle;
    public bool PlayerPresent;
    public bool PlayerAlive;
    public float NpcToPlayer;
    public float MaxDistance;
    public long NowTicks;
}

/// <summary>
/// Whether a suspended trip is still its trip.
/// </summary>
public enum FarResumeReason : byte
{
    None,
    Disabled,
    NoRight,
    Foreign,
    Stale,
    Ended,
    NotHost,
    NoPlayer,
    PlayerDead,
    TooFarFromPlayer,
    Attempts,
    NoRecord,
}

/// <summary>
/// Resume is zero, so a default verdict reads as Resume rather than Hold or Drop.
/// </summary>
public enum FarResumeVerdict : byte
{
    Resume,
    Hold,
    Drop,
}
