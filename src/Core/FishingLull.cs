namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// What a character idling near water is worth doing about it.
/// </summary>
public enum FishingLullVerdict : byte
{
    /// <summary>
    /// Fish is zero, so a default verdict reads as Fish rather than as a refusal.
    /// </summary>
    Fish,
    Off,
    NoRight,
    Busy,
    NotIdle,
    Danger,
    Night,
    CommanderAway,
    NoRod,
    NoBait,
    LowStamina,
    Overweight,
    StockFull,
    NoWater,
}

/// <summary>One instant, gathered on the owner-side idle path.</summary>
public struct FishingLullFacts
{
    /// <summary>
    /// Enabled and Granted default to false, like every other bool here.
    /// </summary>
    public bool Enabled;
    public bool Granted;
    public bool OtherWork;
    public bool Threat;
    public bool Night;
    public bool DaylightOnly;
    public bool CommanderNear;
    public bool RodReady;
    public bool Overweight;
    public bool WaterNear;
    public double IdleSeconds;
    public double StaminaFraction;
    public int Bait;
    public int FishStock;
}
