using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The inputs of the fishing decision. Pure data, no game types, so the rules below can be
/// tested with plain values.</summary>
public readonly struct FishingLullFacts
{
    /// <summary>The setting is on.</summary>
    public bool Enabled { get; init; }
    /// <summary>The companion has fishing relieved and may fish. Off means stand by.</summary>
    public bool Granted { get; init; }
    /// <summary>She is mid job, in a fight, or without survival bounds.</summary>
    public bool OtherWork { get; init; }
    /// <summary>A creature or spawner is near enough to be a risk.</summary>
    public bool Threat { get; init; }
    /// <summary>Seconds since she did any deliberate work.</summary>
    public double IdleSeconds { get; init; }
    /// <summary>
    /// This only matters together with Night. Night alone never stops her.
    /// </summary>
    public bool DaylightOnly { get; init; }
    public bool Night { get; init; }
    /// <summary>She is within reach of the Commander.</summary>
    public bool CommanderNear { get; init; }
    /// <summary>A rod she can use has durability left.</summary>
    public bool RodReady { get; init; }
    /// <summary>Bait in the pack.</summary>
    public int Bait { get; init; }
    /// <summary>0..1.</summary>
    public double StaminaFraction { get; init; }
    public bool Overweight { get; init; }
    public int FishStock { get; init; }
    /// <summary>A body of water is close enough to fish from or swim to.</summary>
    public bool WaterNear { get; init; }

    public FishingLullFacts(
        bool enabled, bool granted, bool otherWork, bool threat,
        double idleSeconds, bool daylightOnly, bool night, bool commanderNear,
        bool rodReady, int bait, double staminaFraction, bool overweight,
        int fishStock, bool waterNear)
    {
        Enabled = enabled;
        Granted = granted;
        OtherWork = otherWork;
        Threat = threat;
        IdleSeconds = idleSeconds;
        DaylightOnly = daylightOnly;
        Night = night;
        CommanderNear = commanderNear;
        RodReady = rodReady;
        Bait = bait;
        StaminaFraction = staminaFraction;
        Overweight = overweight;
        FishStock = fishStock;
        WaterNear = waterNear;
    }
}

/// <summary>Why the companion will or will not fish now — the rule behind Living Lull's fishing
/// decision.</summary>
public enum FishingLullVerdict
{
    /// <summary>Stand by. Says nothing.</summary>
    Off,

    /// <summary>The Commander has not switched fishing on, or has switched it off.</summary>
    NoRight,

    /// <summary>She is doing something deliberate.</summary>
    Busy,

    /// <summary>A creature is too near to sit and fish.</summary>
    Danger,

    /// <summary>She has not been idle long enough.</summary>
    NotIdle,

    /// <summary>It is night and the Commander wants her daylight hours only.</summary>
    Night,

    /// <summary>The Commander is too far for her to fish under the lull.</summary>
    CommanderAway,

    /// <summary>No rod she can use.</summary>
    NoRod,

    /// <summary>No bait in the pack.</summary>
    NoBait,

    /// <summary>Too tired to hold a rod steady.</summary>
    LowStamina,

    Overweight,

    /// <summary>She is already carrying all she needs to stock.</summary>
    StockFull,

    /// <summary>No water close enough to fish from or to swim to.</summary>
    NoWater,

    /// <summary>Fish. The rod is readied and there is water near enough.</summary>
    Fish,
}

/// <summary>What the companion is to do with what she has caught.</summary>
public enum FishingCatchUse
{
    /// <summary>Put it in her pack and cast again.</summary>
    KeepFishing,

    /// <summary>Put it in her pack and turn it over to cooking.</summary>
    Cook,

    /// <summary>Stow it and stop. She is full up or too heavy to carry more.</summary>
    Store,
}

/// <summary>The fishing decisions of Living Lull: whether a lull worth fishing has come, how
/// many fish to ask for, and what to do with a catch. Pure functions, so they are tested with
/// plain values and never touch the game.
///
/// "Stock target" is the working words for what she should be carrying.</summary>
public static class FishingLullRules
{
    public const double IdleSeconds = 60.0;

    /// <summary>Below this she is too tired to sit holding a rod steady.</summary>
    public const double MinimumStaminaFraction = 0.5;

    public const int DefaultStockTarget = 10;
    public const int MaximumStockTarget = 100;

    /// <summary>She stows a catch at this many fish in hand.</summary>
    public const int StoreAtFishInPack = 8;

    /// <summary>
    /// The checks run in a fixed order and the first that fails names the verdict. So Off outranks
    /// NoRight, and a threat is reported before idleness, stamina or stock. Moving a check changes
    /// which reason she gives.
    /// </summary>
    public static FishingLullVerdict Decide(in FishingLullFacts f, int stockTarget = DefaultStockTarget)
    {
        if (!f.Enabled) return FishingLullVerdict.Off;
        if (!f.Granted) return FishingLullVerdict.NoRight;
        if (f.OtherWork) return FishingLullVerdict.Busy;
        if (f.Threat) return FishingLullVerdict.Danger;
        // NaN or infinite idle time counts as not idle. Exactly sixty seconds is idle enough.
        if (!Finite(f.IdleSeconds) || f.IdleSeconds < IdleSeconds) return FishingLullVerdict.NotIdle;
        if (f.DaylightOnly && f.Night) return FishingLullVerdict.Night;
        if (!f.CommanderNear) return FishingLullVerdict.CommanderAway;
        if (!f.RodReady) return FishingLullVerdict.NoRod;
        if (f.Bait < 1) return FishingLullVerdict.NoBait;
        // NaN stamina counts as too tired. Exactly half passes.
        if (!Finite(f.StaminaFraction) || f.StaminaFraction < MinimumStaminaFraction)
            return FishingLullVerdict.LowStamina;
        if (f.Overweight) return FishingLullVerdict.Overweight;
        // A negative stock reads as full, not as empty. The target is held to 1..100 first, so a
        // target of 0 stops at one fish and 250 stops at 100.
        if (f.FishStock < 0 || f.FishStock >= ClampTarget(stockTarget))
            return FishingLullVerdict.StockFull;
        if (!f.WaterNear) return FishingLullVerdict.NoWater;
        return FishingLullVerdict.Fish;
    }

    /// <summary>How many fish to ask for in one outing: the room she has left in her stock, capped
    /// by the bait she carries and the catch ceiling.</summary>
    public static int CatchGoal(int fishStock, int stockTarget, int bait, int maxCatch)
    {
        // Example: stock 4, target 10, bait 3 and ceiling 10 give a need of 6 and a pack of 3, so
        // the goal is 3. A negative stock counts as none.
        var need = ClampTarget(stockTarget) - Math.Max(0, fishStock);
        // Bait below one counts as one, so the pack cap is never zero.
        var pack = Math.Min(Math.Max(1, bait), FishingBudget.ClampMaxCatch(maxCatch));
        // Never below one: she goes to fish for a reason.
        return Math.Max(1, Math.Min(need, pack));
    }

    /// <summary>What to do with a catch of <paramref name="fishInPack"/> fish already in hand.
    /// Overweight wins over everything: a second fish it will not carry is a fish on the ground.</summary>
    public static FishingCatchUse AfterCatch(
        int fishInPack, bool overweight, bool cookingUsable, int cookedStock, int cookedTarget)
    {
        // Storing is checked before cooking, so at eight fish she stows even when cooking is open.
        if (overweight || fishInPack >= StoreAtFishInPack) return FishingCatchUse.Store;
        // Cooking needs at least one fish in hand and a cooked stock under its clamped target.
        if (cookingUsable && fishInPack > 0 && cookedStock < ClampTarget(cookedTarget))
            return FishingCatchUse.Cook;
        return FishingCatchUse.KeepFishing;
    }

    /// <summary>
    /// Holds a stock target to 1..100, so zero and negatives become 1.
    /// </summary>
    private static int ClampTarget(int target)
        => target < 1 ? 1 : target > MaximumStockTarget ? MaximumStockTarget : target;

    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
}
