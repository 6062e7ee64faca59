using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Fishing limits and their clamps.</summary>
public static class FishingBudget
{
    public const int DefaultGoal = 3;

    /// <summary>The highest goal she reads from a spoken order.</summary>
    public const int MaximumSpokenGoal = 99;
    public const int DefaultMaxCatch = 10;
    public const int MinimumMaxCatch = 1;
    public const int MaximumMaxCatch = 50;

    /// <summary>Default cast ceiling for one order; a run normally stops earlier on goal, stock,
    /// expiry or another governed reason.</summary>
    public const int DefaultMaxCasts = 15;
    public const int MinimumMaxCasts = 1;
    public const int MaximumMaxCasts = 60;

    public const float DefaultBiteWait = 60f;
    public const float MinimumBiteWait = 15f;
    public const float MaximumBiteWait = 180f;
    public const float DefaultMaxWalk = 24f;
    public const float MinimumMaxWalk = 4f;
    public const float MaximumMaxWalk = 32f;
    public const float DefaultCommanderDistance = 40f;
    public const float MinimumCommanderDistance = 15f;
    public const float MaximumCommanderDistance = 100f;

    /// <summary>
    /// Fifteen minutes. Expired in the order run measures against this.
    /// </summary>
    public const double OrderSeconds = 900.0;

    /// <summary>Empty search sweeps since she last stood at a dry bank or cast. She keeps walking rather
    /// than give up in the first handful of steps.</summary>
    public const int MaximumSearchFailures = 6;
    /// <summary>
    /// Compared with greater-than, so the third interrupt ends the order.
    /// </summary>
    public const int MaximumThreatInterrupts = 2;

    /// <summary>Dry casts she makes from one spot before she moves on, whatever the cast budget says,
    /// so a spot that has gone quiet is left rather than fished out.</summary>
    public const int MaximumDryCastsAtOneSpot = 3;
    public const double RodReadySeconds = 3.0;
    public const double TiredSeconds = 60.0;
    public const double SearchIntervalSeconds = 1.0;
    public const double SiteKeepSeconds = 5.0;
    public const double CarryCap = 300.0;

    /// <summary>Stamina she keeps back to get home.</summary>
    public const double StaminaReserve = 10.0;
    public const double MinimumCast = 3.5;
    public const double IdealCast = 7.0;

    /// <summary>Spot search numbers.</summary>
    public const double ReachMargin = 4.0;
    public const double BallisticFactor = 0.9;

    /// <summary>Dry means this far above the water.</summary>
    public const double MinimumDryAboveWater = 0.25;
    public const double MaximumSlopeDegrees = 35.0;
    public const double ArriveDistance = 1.2;

    /// <summary>
    /// Integer limits have no fallback; a value out of range snaps to the nearest bound.
    /// </summary>
    public static int ClampMaxCatch(int value)
        => value < MinimumMaxCatch ? MinimumMaxCatch : value > MaximumMaxCatch ? MaximumMaxCatch : value;

    public static int ClampMaxCasts(int value)
        => value < MinimumMaxCasts ? MinimumMaxCasts : value > MaximumMaxCasts ? MaximumMaxCasts : value;

    public static float ClampBiteWait(float value)
        => Clamp(value, MinimumBiteWait, MaximumBiteWait, DefaultBiteWait);

    public static float ClampMaxWalk(float value)
        => Clamp(value, MinimumMaxWalk, MaximumMaxWalk, DefaultMaxWalk);

    public static float ClampCommanderDistance(float value)
        => Clamp(value, MinimumCommanderDistance, MaximumCommanderDistance, DefaultCommanderDistance);

    /// <summary>
    /// NaN or infinity falls back to the default instead of a bound. So positive infinity gives 60
    /// seconds of bite wait, not 180.
    /// </summary>
    private static float Clamp(float value, float min, float max, float fallback)
        => float.IsNaN(value) || float.IsInfinity(value)
            ? fallback
            : value < min ? min : value > max ? max : value;

    /// <summary>The goal that counts: the number she heard, where she heard one, clamped to what one
    /// walk is allowed to promise. Bare "fish" reads as a goal of three; a number above the ceiling
    /// is clamped and reported.</summary>
    public static int Goal(int spoken, int maximum, out bool clamped)
    {
        var cap = ClampMaxCatch(maximum);
        var asked = spoken <= 0 ? Math.Min(DefaultGoal, cap) : spoken;
        clamped = asked > cap;
        return clamped ? cap : asked;
    }
}
