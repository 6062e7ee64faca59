/*
 * Checks and prices swim stamina drain in float steps, with each step rejecting NaN, infinite or
 * out-of-range input by returning false and leaving zeroed outputs. The chain runs from TryBase
 * (skill-interpolated drain), to TryEquipment (equipment modifier applied), to TryRawDebit and
 * TryDebit (per-frame cost passed through StaminaQuoteRules). AutonomousReady combines the same
 * range checks with readiness flags into one gate. TryDrowning separately advances a damage timer
 * while stamina is empty.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class SwimStaminaRules
{
    public static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>Native Swim drain values, positive and bounded.</summary>
    public static bool NativeProfile(float untrained, float trained)
    {
        // Both drains must be finite, strictly positive and at most 100000. A zero drain fails the
        // profile.
        return Finite(untrained)
               && Finite(trained)
               && untrained > 0
               && trained > 0
               && untrained <= 100000
               && trained <= 100000;
    }

    public static bool Rate(float value) => Finite(value) && value >= 0 && value <= 100;

    public static bool Equipment(float value) => Finite(value) && Math.Abs(value) <= 100;

    /// <summary>
    ///     Interpolates the drain from untrained to trained by the [0,1] skill factor. An
    ///     unavailable or out-of-range factor falls back to the larger, worst-case drain.
    /// </summary>
    public static bool TryBase(float untrained, float trained, bool ownSkillsReady, float actualFactor,
        out float baseDrain, out bool fallback)
    {
        baseDrain = 0;
        fallback = false;
        if (!NativeProfile(untrained, trained)) return false;
        // The fallback is taken when own skills are not ready or the factor is NaN, infinite, or
        // outside [0,1]. A factor of exactly 0 or 1 is still interpolated.
        fallback = !ownSkillsReady || !Finite(actualFactor) || actualFactor < 0 || actualFactor > 1;
        // Example: untrained 10, trained 5 and factor 0.4 give 10 + (5 - 10) * 0.4 = 8. With the
        // fallback, the drain is Max(10, 5) = 10, whichever order the two values come in.
        baseDrain = fallback
            ? Math.Max(untrained, trained)
            : untrained + (trained - untrained) * actualFactor;
        return Finite(baseDrain) && baseDrain > 0;
    }

    public static bool TryEquipment(float baseDrain, float modifier, out float beforeStatus)
    {
        beforeStatus = 0;
        if (!Finite(baseDrain) || baseDrain <= 0 || !Equipment(modifier)) return false;
        beforeStatus = baseDrain;
        // The modifier is a fraction of the base drain. Base 8 with modifier -0.25 gives 8 + 8 *
        // -0.25 = 6. A modifier may be as large as ±100, so the result is only bounded by
        // magnitude, at 10000000.
        beforeStatus += beforeStatus * modifier;
        return Finite(beforeStatus) && Math.Abs(beforeStatus) <= 10000000;
    }

    public static bool TryRawDebit(float dt, float afterStatus, float movementRate, out RawStaminaCost raw)
    {
        raw = default;
        // dt is limited to (0,1], so a single call never prices more than one second of swimming.
        if (!Finite(dt) || dt <= 0 || dt > 1 ||
            !Finite(afterStatus) || afterStatus < 0 || afterStatus > 10000000 || !Rate(movementRate)) return false;
        // The raw cost is dt times drain times movement rate. For example, 0.02 * 6 * 1 = 0.12,
        // and its acceptance is decided by StaminaQuoteRules.TryRaw.
        return StaminaQuoteRules.TryRaw(dt * afterStatus * movementRate, out raw);
    }

    public static bool TryDebit(float dt, float afterStatus, float movementRate, float staminaRate, out float debit)
    {
        debit = 0;
        if (!Finite(dt) || dt <= 0 || dt > 1 ||
            !Finite(afterStatus) || afterStatus < 0 || afterStatus > 10000000 ||
            !Rate(movementRate) || !Rate(staminaRate)) return false;
        if (!TryRawDebit(dt, afterStatus, movementRate, out var raw)) return false;
        if (!StaminaQuoteRules.TryQuote(raw, staminaRate, out var quote)) return false;
        // Only the quote's final value is returned. Any failure in the raw or quote step leaves
        // debit at 0 and returns false.
        debit = quote.Final.Value;
        return true;
    }

    public static bool AutonomousReady(bool profileReady, bool skillsReady, bool lastPriceFailed,
        float equipment, float movementRate, float staminaRate)
        => profileReady & skillsReady && !lastPriceFailed && Equipment(equipment) &&
           Rate(movementRate) && Rate(staminaRate);

    public static bool TryDrowning(float retainedTimer, float actualStamina, float dt, out float nextTimer,
        out bool damage)
    {
        nextTimer = retainedTimer;
        damage = false;
        if (!Finite(retainedTimer) || retainedTimer < 0 || retainedTimer > 1 ||
            !Finite(actualStamina) || actualStamina < 0 || !Finite(dt) || dt <= 0 || dt > 1) return false;
        // While any stamina remains, the call succeeds, the timer is kept as given and no damage
        // is dealt.
        if (actualStamina > 0) return true;
        nextTimer += dt;
        // The timer must strictly exceed 1. For example, 0.95 + 0.1 = 1.05 resets the timer to 0
        // and deals damage, while landing on exactly 1.0 waits for the next frame.
        if (nextTimer > 1)
        {
            nextTimer = 0;
            damage = true;
        }
        return true;
    }
}
