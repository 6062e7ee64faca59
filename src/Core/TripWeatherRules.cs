/*
 * Turns a snapshot of trip facts and a weather catalogue into one decision: Go with preparation
 * advice, Wait, Return, or None when disabled. Evaluate checks its guards in a fixed order, and
 * the first failing guard wins. Each failure goes through Delay, which picks Wait or Return and
 * adds shelter or route advice.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

public readonly struct TripWeatherDecision
{
    public TripWeatherAction Action { get; }
    public TripWeatherReason Reason { get; }
    public TripWeatherAdvice Advice { get; }

    public TripWeatherDecision(TripWeatherAction action, TripWeatherReason reason, TripWeatherAdvice advice)
    {
        Action = action;
        Reason = reason;
        Advice = advice;
    }
}

public static class TripWeatherRules
{
    /// <summary>
    /// Health and stamina are fractions in 0..1, and values below these minimums delay the trip for
    /// recovery. Trip and protection times are capped at one day in seconds.
    /// </summary>
    public const float MinimumHealth = 0.75f;
    public const float MinimumStamina = 0.5f;
    public const double MaximumTripSeconds = 86400d;

    /// <summary>
    /// Evidence precedence: missing or invalid native knowledge, then known physical danger, then an
    /// active world event, then biome-specific environment.
    /// </summary>
    public static TripWeatherDecision Evaluate(TripWeatherCatalog catalog, TripWeatherFacts f)
    {
        if (!f.Enabled) return new TripWeatherDecision(TripWeatherAction.None, TripWeatherReason.Disabled, TripWeatherAdvice.None);
        if (catalog == null || !catalog.Valid) return Delay(f, TripWeatherReason.InvalidCatalog, TripWeatherAdvice.CheckActualState);
        if (!f.ObservationFresh || !f.DayNightKnown || !f.EventStateKnown || !f.VisibilityKnown)
            return Delay(f, TripWeatherReason.UnknownObservation, TripWeatherAdvice.CheckActualState);
        if (!TripWeatherCatalog.SingleBiome(f.Biome))
            return Delay(f, TripWeatherReason.UnknownBiome, TripWeatherAdvice.CheckActualState);
        // Fractions outside 0..1, NaN, a trip length of zero or over a day, and negative
        // protection time count as bad data, not as low resources.
        if (!Fraction(f.HealthFraction) || !Fraction(f.StaminaFraction) ||
            !Finite(f.PlannedTripSeconds) || f.PlannedTripSeconds <= 0 || f.PlannedTripSeconds > MaximumTripSeconds ||
            !Finite(f.ProtectionSeconds) || f.ProtectionSeconds < 0 || f.ProtectionSeconds > MaximumTripSeconds)
            return Delay(f, TripWeatherReason.InvalidResources, TripWeatherAdvice.CheckActualState);
        if (f.ActualDanger || f.ActualFreezing)
            return Delay(f, TripWeatherReason.PhysicalDanger,
                TripWeatherAdvice.HealthFood | TripWeatherAdvice.DryShelter | TripWeatherAdvice.SafeRoute);
        // A null event means the event state is unknown, while an empty string means no event is
        // active.
        if (f.CurrentEvent == null) return Delay(f, TripWeatherReason.UnknownEvent, TripWeatherAdvice.CheckActualState);
        if (f.CurrentEvent.Length != 0)
        {
            // A named event must exist, be enabled and cover the current biome; otherwise it is
            // treated as unknown rather than harmless. Any known active event delays the trip.
            if (!catalog.TryEvent(f.CurrentEvent, out TripWeatherEvent row) ||
                !row.Enabled || (row.Biomes & f.Biome) == 0)
                return Delay(f, TripWeatherReason.UnknownEvent, TripWeatherAdvice.CheckActualState);
            return Delay(f, TripWeatherReason.ActiveEvent, TripWeatherAdvice.WaitForEventEnd | TripWeatherAdvice.SafeRoute);
        }
        if (!catalog.TryEnvironment(f.Biome, f.Environment, out TripWeatherEnvironment environment))
            return Delay(f, TripWeatherReason.UnknownEnvironment, TripWeatherAdvice.CheckActualState);
        // Health 0.7 with full stamina gives NeedRecovery, since 0.7 is below 0.75.
        if (f.HealthFraction < MinimumHealth || f.StaminaFraction < MinimumStamina)
            return Delay(f, TripWeatherReason.NeedRecovery,
                TripWeatherAdvice.HealthFood | TripWeatherAdvice.StaminaFood | TripWeatherAdvice.DryShelter);
        // In a freezing environment, protection must be known and present. Unless it is permanent,
        // it must also last the whole trip: 300 s of protection for a 600 s trip delays it.
        if (environment.Freezing && (!f.FrostProtectionKnown || !f.FrostProtected ||
            (!f.PermanentFrostProtection && f.ProtectionSeconds < f.PlannedTripSeconds)))
            return Delay(f, TripWeatherReason.FrostProtection,
                TripWeatherAdvice.HealthFood | TripWeatherAdvice.StaminaFood |
                TripWeatherAdvice.FrostResistance | TripWeatherAdvice.DryShelter);
        if (f.Night && !f.NightPrepared)
            return Delay(f, TripWeatherReason.Night,
                TripWeatherAdvice.HealthFood | TripWeatherAdvice.StaminaFood | TripWeatherAdvice.WaitForDaylight);
        // Night is checked before storms, so a stormy night without night preparation reports
        // Night.
        if (TripWeatherCatalog.StormName(environment.Key))
            return Delay(f, TripWeatherReason.Storm, TripWeatherAdvice.DryShelter | TripWeatherAdvice.WaitForCalm);
        if (f.VisibilityPoor || (f.Biome == TripWeatherBiome.Swamp && f.FogObserved))
            return Delay(f, TripWeatherReason.PoorVisibility,
                TripWeatherAdvice.ImproveVisibility | TripWeatherAdvice.SafeRoute);

        // Reaching here means Go. Wet or cold rows add cleansing and warmth advice, and
        // always-dark rows add visibility advice.
        TripWeatherAdvice advice = environment.Wet || environment.Cold
            ? TripWeatherAdvice.WaterCleansing | TripWeatherAdvice.BodyWarmth
            : TripWeatherAdvice.None;
        if (environment.AlwaysDark) advice |= TripWeatherAdvice.ImproveVisibility;
        return new TripWeatherDecision(TripWeatherAction.Go, TripWeatherReason.Ready, advice);
    }

    private static TripWeatherDecision Delay(TripWeatherFacts f, TripWeatherReason reason, TripWeatherAdvice advice)
    {
        // Return is chosen only when a trip is under way and the way back is safe; otherwise the
        // companion waits. The advice gains RemainInShelter at a safe waiting place, or SafeRoute
        // without one.
        TripWeatherAction action = f.TripInProgress && f.SafeReturnRoute
            ? TripWeatherAction.Return
            : TripWeatherAction.Wait;
        if (!f.SafeWaitingPlace) advice |= TripWeatherAdvice.SafeRoute;
        else advice |= TripWeatherAdvice.RemainInShelter;
        return new TripWeatherDecision(action, reason, advice);
    }

    private static bool Fraction(float value) => !float.IsNaN(value) && !float.IsInfinity(value) &&
                                                  value >= 0f && value <= 1f;
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
