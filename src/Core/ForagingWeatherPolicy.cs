/*
 * Decides whether ordinary gathering may go on right now by running a ForageWeatherInput through
 * an ordered chain of checks, where the first failing check returns a blocked verdict with a
 * localized reason. Authority, freezing, hazard, water, saved-area and unloading checks apply in
 * every case. Without weather or recovery pressure, the decision is a plain Allowed. Under
 * pressure, further checks cover work mode, environment, recovery, danger, recent damage, body
 * readings, health and stamina thresholds and the follow leash, and passing all of them gives
 * AllowedOrdinaryWeather. CriticalStuckWorkReleased lets a critically stuck job skip the recovery
 * block and the thresholds, and PauseStatus turns any blocked decision into a status line.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Result of the weather gate for ordinary gathering.
/// </summary>
public readonly struct ForageWeatherDecision
{
    /// <summary>
    /// Only Allowed and AllowedOrdinaryWeather set this; every other verdict value reads as not
    /// allowed.
    /// </summary>
    public bool Allowed { get; }
    public ForageWeatherVerdict Verdict { get; }
    /// <summary>
    /// Empty for both allowed verdicts, and filled with a text line for every blocked verdict that
    /// Evaluate produces.
    /// </summary>
    public string Reason { get; }

    public ForageWeatherDecision(ForageWeatherVerdict verdict, string reason)
    {
        Verdict = verdict;
        Reason = reason;
        // Derived from the verdict, so Allowed can never disagree with Verdict.
        Allowed = verdict == ForageWeatherVerdict.Allowed ||
                  verdict == ForageWeatherVerdict.AllowedOrdinaryWeather;
    }
}

public static class ForagingWeatherPolicy
{
    /// <summary>
    /// Health and stamina fractions of their maximums that are required under pressure: fixed-area
    /// work needs 35% and 20%, while follow work needs the stricter values below.
    /// </summary>
    public const float FixedHealth = 0.35f;
    public const float FixedStamina = 0.20f;
    public const float FollowHealth = 0.75f;
    public const float FollowStamina = 0.50f;
    /// <summary>
    /// Real damage blocks gathering for this many seconds after the last hit.
    /// </summary>
    public const float RecentDamageSeconds = 10f;
    /// <summary>
    /// Minimum health fraction at which a critically stuck job may skip the
    /// recovery and health/stamina thresholds.
    /// </summary>
    public const float CriticalStuckWorkHealth = 0.20f;

    static bool Finite(float value)
    {
        // Rejects NaN and both infinities; every float reading is passed through this before it is
        // compared or divided.
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The critical-stuck bypass is released only when the body is known
    /// (Health finite and within [0, MaximumHealth]) and at least
    /// <see cref="CriticalStuckWorkHealth"/> of that MaximumHealth.
    /// </summary>
    public static bool CriticalStuckWorkReleased(bool criticalStuck, float health, float maxHealth)
    {
        // Short-circuiting rejects a zero or negative maximum before the division. For example, 30
        // of 100 gives 0.30 and releases the bypass, 15 of 100 gives 0.15 and does not, and NaN
        // health never does.
        return criticalStuck &&
               Finite(health) &&
               Finite(maxHealth) &&
               maxHealth > 0f &&
               health >= 0f &&
               health <= maxHealth &&
               health / maxHealth >= CriticalStuckWorkHealth;
    }

    public static ForageWeatherDecision Evaluate(ForageWeatherInput i)
    {
        // Order matters because the first match wins; these first six checks ignore pressure and
        // the stuck bypass.
        if (!i.Authority) return Block(ForageWeatherVerdict.BlockedAuthority, CoreText.Text(ForagingWeatherTexts.Authority));
        if (i.Freezing) return Block(ForageWeatherVerdict.BlockedFreezing, CoreText.Text(ForagingWeatherTexts.Freezing));
        if (i.Hazard) return Block(ForageWeatherVerdict.BlockedHazard, CoreText.Text(ForagingWeatherTexts.Hazard));
        if (i.Water) return Block(ForageWeatherVerdict.BlockedWater, CoreText.Text(ForagingWeatherTexts.Water));
        // Only fixed-area jobs are bound to the saved area.
        if (i.FixedArea && !i.TargetInSavedArea)
            return Block(ForageWeatherVerdict.BlockedOutsideArea, CoreText.Text(ForagingWeatherTexts.OutsideArea));
        if (i.RequiresUnloading)
            return Block(ForageWeatherVerdict.BlockedUnloading, CoreText.Text(ForagingWeatherTexts.Unloading));
        // With no pressure, every check below is skipped, including threats, busy states and body
        // thresholds.
        if (!i.WeatherOrRecoveryPressure) return new ForageWeatherDecision(ForageWeatherVerdict.Allowed, "");
        // Under pressure, follow work continues only if side work is enabled, while fixed-area
        // jobs go on.
        if (!i.FixedArea && !i.FollowWorkEnabled) return Block(ForageWeatherVerdict.BlockedWorkMode, CoreText.Text(ForagingWeatherTexts.WorkMode));
        if (!i.EnvironmentKnown) return Block(ForageWeatherVerdict.BlockedUnknownEnvironment, CoreText.Text(ForagingWeatherTexts.UnknownEnvironment));
        // Computed once and used twice: to skip the recovery block and to skip the health and
        // stamina thresholds.
        var releasedStuck = CriticalStuckWorkReleased(
            i.CriticalStuck,
            i.Health,
            i.MaxHealth);
        if (i.RequiresRecovery && !releasedStuck)
            return Block(ForageWeatherVerdict.BlockedRecovery, CoreText.Text(ForagingWeatherTexts.Recovery));
        if (i.UnsafeEnvironment)
            return Block(ForageWeatherVerdict.BlockedUnsafe, CoreText.Text(ForagingWeatherTexts.Unsafe));
        // A rest already under way stops only follow work, so fixed-area jobs keep going.
        if (!i.FixedArea && i.RecoveryInProgress)
            return Block(ForageWeatherVerdict.BlockedRecovery, CoreText.Text(ForagingWeatherTexts.RecoveryRest));
        if (i.Encumbered) return Block(ForageWeatherVerdict.BlockedEncumbered, CoreText.Text(ForagingWeatherTexts.Encumbered));
        // && binds tighter than ||, so the job's own attack blocks unless the job is in a fixed
        // area and the attack is a harvest swing. Dodging, evading or blocking always blocks.
        if (i.BusyWithOwnAttack && (!i.FixedArea || !i.HarvestAttack) ||
            i.InDodge || i.EvasionBusy || i.Blocking)
            return Block(ForageWeatherVerdict.BlockedBusy, CoreText.Text(ForagingWeatherTexts.Busy));
        if (i.ThreatVisible) return Block(ForageWeatherVerdict.BlockedThreat, CoreText.Text(ForagingWeatherTexts.Threat));
        if (i.PerceptionLimited) return Block(ForageWeatherVerdict.BlockedPerception, CoreText.Text(ForagingWeatherTexts.Perception));
        // Shares the BlockedPerception verdict with the line above, but carries its own reason
        // text.
        if (!i.ThinkFresh) return Block(ForageWeatherVerdict.BlockedPerception, CoreText.Text(ForagingWeatherTexts.ThinkStale));
        // A NaN, infinite or negative time since the last hit blocks on its own. Otherwise the
        // check blocks only for real damage taken less than 10 s ago, so a hit 4 s ago for 12
        // damage blocks, while the same hit for 0 damage passes.
        if (!Finite(i.SecondsSinceHit) || i.SecondsSinceHit < 0f ||
            i.RecentActualDamage > 0f && i.SecondsSinceHit < RecentDamageSeconds)
            return Block(ForageWeatherVerdict.BlockedRecentDamage, CoreText.Text(ForagingWeatherTexts.RecentDamage));
        // Guarantees finite readings, positive maximums and values inside [0, max], so the
        // divisions below are defined; this check runs even when the stuck bypass is released.
        if (!Finite(i.Health) || !Finite(i.MaxHealth) || i.MaxHealth <= 0f ||
            i.Health < 0f || i.Health > i.MaxHealth || !Finite(i.Stamina) ||
            !Finite(i.MaxStamina) || i.MaxStamina <= 0f || i.Stamina < 0f || i.Stamina > i.MaxStamina)
            return Block(ForageWeatherVerdict.BlockedUnsafe, CoreText.Text(ForagingWeatherTexts.BodyUnconfirmed));
        if (!releasedStuck)
        {
            // For example, follow work at 60 of 100 health gives 0.60, which is below 0.75 and
            // returns LowHealth filled with "75".
            float healthNeed = i.FixedArea ? FixedHealth : FollowHealth;
            float staminaNeed = i.FixedArea ? FixedStamina : FollowStamina;
            if (i.Health / i.MaxHealth < healthNeed)
                return Block(ForageWeatherVerdict.BlockedLowHealth, CoreText.Format(ForagingWeatherTexts.LowHealth, Percent(healthNeed)));
            if (i.Stamina / i.MaxStamina < staminaNeed)
                return Block(ForageWeatherVerdict.BlockedLowStamina, CoreText.Format(ForagingWeatherTexts.LowStamina, Percent(staminaNeed)));
        }
        // The leash applies only to follow work.
        if (!i.FixedArea && !i.FollowLeashOk)
            return Block(ForageWeatherVerdict.BlockedFollowLeash, CoreText.Text(ForagingWeatherTexts.Leash));
        // A separate verdict from Allowed marks a decision that was passed under pressure.
        return new ForageWeatherDecision(ForageWeatherVerdict.AllowedOrdinaryWeather, "");
    }

    /// <summary>
    /// Evaluates the gate for a harvest standing point, which always counts
    /// as inside the saved area.
    /// </summary>
    public static ForageWeatherDecision EvaluateHarvestStand(ForageWeatherInput i)
    {
        // Forcing this flag makes the outside-area check pass, while every other check still
        // applies.
        i.TargetInSavedArea = true;
        return Evaluate(i);
    }

    static string Percent(float value)
    {
        // Rounds to a whole percent using the invariant culture, so 0.35 becomes "35" and 0.2
        // becomes "20".
        return ((int)Math.Round(value * 100f)).ToString(CultureInfo.InvariantCulture);
    }

    static ForageWeatherDecision Block(ForageWeatherVerdict verdict, string reason)
    {
        // Each verdict passed here is a blocked one, so the resulting Allowed is false.
        return new ForageWeatherDecision(verdict, reason);
    }

    public static string PauseStatus(ForageWeatherDecision decision, int collected, int limit)
    {
        // An allowed decision yields an empty string; a blocked one puts its reason in front of
        // the collected and limit counts.
        return decision.Allowed ? "" : CoreText.Format(
            ForagingWeatherTexts.PauseStatus,
            decision.Reason,
            collected,
            limit);
    }
}
