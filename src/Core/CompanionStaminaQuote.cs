/*
 * Turns a companion's stamina figure into a checked quote and then spends it.
 * TryAttackAfterStatus, TryBuildAfterStatus or TryRaw produce a non-negative RawStaminaCost.
 * TryQuote scales that cost by a world rate into a FinalStaminaCost held in a StaminaQuote, and
 * HasReserve and TryDebit test and spend that final cost against current stamina. Each value type
 * reports Valid only when built by its internal constructor, so a default instance is invalid and
 * the rules reject it. The rules return false rather than clamp on NaN, infinity or negative
 * input, and TryCombine adds two final costs under the same checks.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Only TryRaw builds this, so Valid is true only for finite, non-negative values, and
    /// default(RawStaminaCost) has Valid false.
    /// </summary>
    public readonly struct RawStaminaCost
    {
        public float Value { get; }
        public bool Valid { get; }
        internal RawStaminaCost(float value) { Value = value; Valid = true; }
    }

    public readonly struct FinalStaminaCost
    {
        public float Value { get; }
        public bool Valid { get; }
        internal FinalStaminaCost(float value) { Value = value; Valid = true; }
    }

    public readonly struct StaminaQuote
    {
        public RawStaminaCost Raw { get; }
        public FinalStaminaCost Final { get; }
        public float WorldRate { get; }
        public bool Valid { get; }
        internal StaminaQuote(RawStaminaCost raw, FinalStaminaCost final, float rate)
        {
            Raw = raw;
            Final = final;
            WorldRate = rate;
            Valid = true;
        }
    }

    public static class StaminaQuoteRules
    {
        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        public static bool Rate(float rate) => Finite(rate) && rate >= 0f;

        public static bool TryRaw(float raw, out RawStaminaCost cost)
        {
            cost = default;
            if (!Finite(raw) || raw < 0f)
            {
                return false;
            }
            cost = new RawStaminaCost(raw);
            return true;
        }

        public static bool TryAttackAfterStatus(float afterStatus, float ownFactor, float missingHealth, float returnPerMissingHp, out RawStaminaCost raw)
        {
            raw = default;
            if (!Finite(afterStatus) || !Finite(ownFactor) || ownFactor < 0f || ownFactor > 1f
                || !Finite(missingHealth) || !Finite(returnPerMissingHp))
            {
                return false;
            }
            var value = afterStatus;
            // The own factor, in 0..1, removes up to a third of the cost. With afterStatus 30 and
            // ownFactor 1 the cost becomes 30 - 9.9 = 20.1, and missingHealth 10 at a return of
            // 0.5 then gives 15.1. A result below zero makes TryRaw fail rather than clamp.
            value -= value * 0.33f * ownFactor;
            // Only a positive return rate is subtracted.
            if (returnPerMissingHp > 0f)
            {
                value -= missingHealth * returnPerMissingHp;
            }
            return TryRaw(value, out raw);
        }

        public static bool TryBuildAfterStatus(float afterStatus, bool hasNativeSkill, float ownFactor, out RawStaminaCost raw)
        {
            raw = default;
            // ownFactor is checked only when the native skill applies, since it is unused
            // otherwise; with the skill, afterStatus 20 and factor 1 give 20 - 10 = 10.
            if (!Finite(afterStatus) || (hasNativeSkill && (!Finite(ownFactor) || ownFactor < 0f || ownFactor > 1f)))
            {
                return false;
            }
            var value = afterStatus;
            if (hasNativeSkill)
            {
                value -= value * 0.5f * ownFactor;
            }
            return TryRaw(value, out raw);
        }

        public static bool TryQuote(RawStaminaCost raw, float genericRate, out StaminaQuote quote)
        {
            quote = default;
            if (!raw.Valid || !Finite(raw.Value) || raw.Value < 0f || !Rate(genericRate))
            {
                return false;
            }
            // For example, raw 20 at rate 1.5 gives 30; a product that overflows to infinity is
            // rejected below.
            var final = raw.Value * genericRate;
            if (!Finite(final) || final < 0f)
            {
                return false;
            }
            quote = new StaminaQuote(raw, new FinalStaminaCost(final), genericRate);
            return true;
        }

        public static bool TryCombine(FinalStaminaCost left, FinalStaminaCost right, out FinalStaminaCost sum)
        {
            sum = default;
            if (!left.Valid || !right.Valid)
            {
                return false;
            }
            // The check comes after the addition, so two large finite costs that overflow to
            // infinity fail.
            var value = left.Value + right.Value;
            if (!Finite(value) || value < 0f)
            {
                return false;
            }
            sum = new FinalStaminaCost(value);
            return true;
        }

        public static bool HasReserve(float stamina, FinalStaminaCost cost, float finalReserve = 0f)
        {
            if (!Finite(stamina) || stamina < 0f || !cost.Valid || !Finite(cost.Value) || cost.Value < 0f || !Finite(finalReserve) || finalReserve < 0f)
            {
                return false;
            }
            var need = cost.Value + finalReserve;
            // The test is strict: stamina 10 against a cost of 10 with no reserve is not enough.
            return Finite(need) && stamina > need;
        }

        public static bool TryDebit(float actualStamina, StaminaQuote quote, out float next, out bool resetRegen)
        {
            next = actualStamina;
            resetRegen = false;
            if (!Finite(actualStamina) || actualStamina < 0f || !quote.Valid || !quote.Raw.Valid
                || !quote.Final.Valid || !Finite(quote.Final.Value) || quote.Final.Value < 0f)
            {
                return false;
            }
            // A zero cost spends nothing and leaves regeneration alone, yet still succeeds.
            if (quote.Final.Value == 0f)
            {
                return true;
            }
            // The result is clamped at zero, so 5 stamina against a cost of 8 leaves 0, and any
            // real debit asks the caller to reset regeneration.
            next = Math.Max(0f, actualStamina - quote.Final.Value);
            resetRegen = true;
            return Finite(next) && next <= actualStamina;
        }

        /// <summary>
        /// Compares the exact bit patterns, so two rates count as the same only when every bit
        /// matches, and any bit difference, however small, makes them differ.
        /// </summary>
        public static bool SameRate(float captured, float current) =>
            Rate(captured) && Rate(current) && BitConverter.ToInt32(BitConverter.GetBytes(captured), 0) == BitConverter.ToInt32(BitConverter.GetBytes(current), 0);
    }
}
