namespace Altarex.Valheim.LivingCompanion.Core;

public enum ForageWeatherVerdict
{
    /// <summary>
    /// Allowed is zero. The two Allowed members come first, and every later one is named Blocked.
    /// </summary>
    Allowed,
    AllowedOrdinaryWeather,
    BlockedAuthority,
    BlockedWorkMode,
    BlockedFreezing,
    BlockedHazard,
    BlockedWater,
    BlockedOutsideArea,
    BlockedUnknownEnvironment,
    BlockedRecovery,
    BlockedUnsafe,
    BlockedUnloading,
    BlockedEncumbered,
    BlockedBusy,
    BlockedThreat,
    BlockedPerception,
    BlockedRecentDamage,
    BlockedLowHealth,
    BlockedLowStamina,
    BlockedFollowLeash,
}

/// <summary>What foraging is judged against before it may go on.</summary>
public struct ForageWeatherInput
{
    /// <summary>
    /// Authority and EnvironmentKnown default to false, as does every other bool.
    /// </summary>
    public bool Authority;
    public bool FixedArea;
    public bool FollowWorkEnabled;
    public bool TargetInSavedArea;
    public bool Freezing;
    public bool Hazard;
    public bool Water;
    public bool WeatherOrRecoveryPressure;
    public bool EnvironmentKnown;
    public bool RequiresRecovery;
    public bool UnsafeEnvironment;
    public bool RequiresUnloading;
    public bool RecoveryInProgress;
    public bool Encumbered;
    public bool BusyWithOwnAttack;
    public bool HarvestAttack;
    public bool InDodge;
    public bool EvasionBusy;
    public bool Blocking;
    public bool ThreatVisible;
    public bool PerceptionLimited;
    public bool ThinkFresh;
    public float SecondsSinceHit;
    public float RecentActualDamage;
    /// <summary>
    /// Health pairs with MaxHealth and Stamina with MaxStamina, so 30 of 120 is a quarter.
    /// </summary>
    public float Health;
    public float MaxHealth;
    public float Stamina;
    public float MaxStamina;
    /// <summary>
    /// True when follow distance is within its leash (only consulted for Follow).
    /// </summary>
    public bool FollowLeashOk;
    /// <summary>True when a critical recovery is in progress (for Follow).</summary>
    public bool CriticalStuck;
}
