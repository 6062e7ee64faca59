namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The soft pressure on a far trip: frame time, perf level, patch cost and injected objects.
/// Pressure names the first limit crossed; Calm asks for every reading well under its limit, so
/// a run does not flap between Active and Degraded on one border value.
/// </summary>
public static class ActiveWorldBudget
{
    public static ActiveWorldReason Pressure(in ActiveWorldFacts f, ActiveWorldSettings s)
    {
        if (f.PerfLevel >= 2) return ActiveWorldReason.PerfLevel;
        if (Finite(f.SmoothedFrameMs) && f.SmoothedFrameMs >= s.LowFrameMs) return ActiveWorldReason.LowFps;
        if (f.PatchAverageMs >= s.PatchBudgetMs) return ActiveWorldReason.PatchTooSlow;
        if (f.InjectedObjects >= s.MaxInjectedObjects || f.LoadedExtraZones > s.MaxExtraZones) return ActiveWorldReason.ObjectBudget;
        return ActiveWorldReason.None;
    }

    /// <summary>Every reading under 80% of its limit (patch cost under half) and no perf level.</summary>
    public static bool Calm(in ActiveWorldFacts f, ActiveWorldSettings s)
    {
        return f.PerfLevel == 0
            && Finite(f.SmoothedFrameMs) && f.SmoothedFrameMs < s.LowFrameMs * 0.8f
            && f.PatchAverageMs < s.PatchBudgetMs * 0.5
            && f.InjectedObjects < s.MaxInjectedObjects * 0.8
            && f.LoadedExtraZones <= s.MaxExtraZones;
    }

    /// <summary>Seconds between two zones this keep-alive creates away from the companion's own zone.</summary>
    public const double ZoneCreationSpacingSeconds = 1.0;

    /// <summary>
    /// How many zones one poke may create now: none in a frame the player's own zone loading
    /// already created one (the game makes one a frame); the companion's own zone at once;
    /// any other zone only once the spacing since the last creation has passed (NaN: never created).
    /// </summary>
    public static int ZoneCreationsAllowed(bool playerCreated, double now, double lastCreation, bool ownZone)
    {
        if (playerCreated) return 0;
        if (ownZone) return 1;
        if (double.IsNaN(lastCreation) || lastCreation <= 0d) return 1;
        return now - lastCreation >= ZoneCreationSpacingSeconds ? 1 : 0;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
