namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Guardian facts beyond the readiness snapshot: gear state, threats, food and day length.
/// Defaults mean "not read".
/// </summary>
public sealed class GuardianExtras
{
    /// <summary>
    /// False by default, so an unread chest counts as unknown.
    /// </summary>
    public bool HomeChestKnown;

    public bool DepositRefused;

    /// <summary>The work needs a tool.</summary>
    public bool ToolRequired;

    public bool ToolBroken;

    public bool ArmorBroken;

    public bool WeaponBroken;

    /// <summary>The work needs a ranged weapon and its ammunition.</summary>
    public bool RangedNeeded;

    /// <summary>
    /// False by default, so an unread load never counts as overloaded.
    /// </summary>
    public bool Overloaded;

    /// <summary>Threats in range right now.</summary>
    public int Enemies;

    /// <summary>Expected size of the next hit (0 = unknown).</summary>
    public float ExpectedHit;

    public bool HealingFoodCarried;

    /// <summary>Day length in seconds; NaN when unread.</summary>
    public float DayLengthSeconds = float.NaN;

    public SurvivalNeed Need;

    /// <summary>
    /// Nullable, so an unread activity stays distinct from every real activity value.
    /// </summary>
    public ReadinessActivity? Activity;

    /// <summary>False when the world forbids eating.</summary>
    public bool EatingPermitted = true;

    /// <summary>False when the companion cannot eat right now.</summary>
    public bool CanEatNow = true;

    /// <summary>The carried kit has a melee weapon to fall back on.</summary>
    public bool HasMeleeFallback = true;

    /// <summary>Active food count; -1 = not read.</summary>
    public int ActiveFoods = -1;

    /// <summary>Carried food units; -1 = unknown.</summary>
    public int FoodUnits = -1;

    /// <summary>Seconds left on the running food; NaN = none running.</summary>
    public float ActiveFoodSecondsLeft = float.NaN;
}
