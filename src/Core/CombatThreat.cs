/*
 * Models one incoming hit as a low/likely/high range with a confidence. CombatThreatEstimator
 * builds these ranges from weapon stats, from a max-health guess when the attacker is unknown, or
 * from a hit actually taken, and can raise High when armor may break. All damage passes through
 * ArmorReduced, and CombatMath supplies the finiteness check and clamp used across these rules.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;

    /// <summary>Uncertain single-hit estimate; callers reason about the range, not a fake certainty.</summary>
    public readonly struct ThreatEstimate
    {
        private readonly float low;
        private readonly float likely;
        private readonly float high;
        private readonly float confidence;
        private readonly bool observed;
        /// <summary>
        /// Set only by the constructor, so default(ThreatEstimate), whose zeros would otherwise
        /// pass every range check, reports Valid false.
        /// </summary>
        private readonly bool defined;

        public float Low { get { return low; } }
        public float Likely { get { return likely; } }
        public float High { get { return high; } }
        public float Confidence { get { return confidence; } }
        public bool Observed { get { return observed; } }

        public ThreatEstimate(float low, float likely, float high, float confidence, bool observed)
        {
            this.low = low; this.likely = likely; this.high = high; this.confidence = confidence;
            this.observed = observed;
            this.defined = true;
        }

        public bool Valid
        {
            get
            {
                return defined && CombatMath.Finite(Low) && CombatMath.Finite(Likely) &&
                    CombatMath.Finite(High) && CombatMath.Finite(Confidence) &&
                    Low >= 0 && Likely >= Low && High >= Likely && Confidence >= 0 && Confidence <= 1;
            }
        }
    }

    internal static class CombatMath
    {
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static float Clamp(float value, float minimum, float maximum)
        {
            // When minimum exceeds maximum, the result is minimum.
            return Math.Max(minimum, Math.Min(maximum, value));
        }
    }

    /// <summary>Value-based single-hit estimates following the game's damage rules; this type has no side effects.</summary>
    public static class CombatThreatEstimator
    {
        public const float LowFactor = 0.7f;
        public const float HighFactor = 1.3f;
        public const float ObservedHighFactor = 1.25f;
        public const float UnknownLowFraction = 0.1f;
        public const float UnknownLikelyFraction = 0.25f;
        public const float UnknownHighFraction = 0.4f;

        /// <summary>Matches ItemDrop.GetDamage level rule: equipment level 1 is factor 1.</summary>
        public static float LevelFactor(int level) { return 1f + Math.Max(0, level - 1) * 0.5f; }

        /// <summary>Matches Character.ApplyArmor including the low-armor absolute branch.</summary>
        public static float ArmorReduced(float damage, float armor)
        {
            // Non-positive or non-finite damage gives 0, and missing or non-positive armor leaves
            // damage unchanged.
            if (!CombatMath.Finite(damage) || damage <= 0f) return 0f;
            if (!CombatMath.Finite(armor) || armor <= 0f) return damage;
            float result = CombatMath.Clamp(damage / (armor * 4f), 0f, 1f) * damage;
            // Armor below half the damage switches to flat subtraction: 100 against 10 leaves 90,
            // while 20 against 20 keeps the ratio rule, 20/80 of 20 = 5.
            if (armor < damage / 2f) result = damage - armor;
            return result;
        }

        public static bool TryRawHit(float weaponDamage, float attackMultiplier, int level, out float rawHit)
        {
            rawHit = 0;
            // Bounded inputs keep the product finite. Example: 30 damage, multiplier 1.5 and level
            // 2 (factor 1.5) give 67.5.
            if (!CombatMath.Finite(weaponDamage) || weaponDamage < 0f || weaponDamage > 100000f ||
                !CombatMath.Finite(attackMultiplier) || attackMultiplier <= 0f || attackMultiplier > 100f ||
                level < 1 || level > 100) return false;
            rawHit = weaponDamage * attackMultiplier * LevelFactor(level);
            return CombatMath.Finite(rawHit);
        }

        public static bool TryFromWeapon(float weaponDamage, float attackMultiplier, int level, float armor,
            out ThreatEstimate estimate)
        {
            estimate = default(ThreatEstimate);
            float raw;
            if (!TryRawHit(weaponDamage, attackMultiplier, level, out raw)) return false;
            float likely = ArmorReduced(raw, armor);
            // Low and High are 0.7 and 1.3 times the likely value, so likely 20 gives 14, 20, 26;
            // confidence reuses LowFactor, 0.7.
            estimate = new ThreatEstimate(likely * LowFactor, likely, likely * HighFactor, LowFactor, false);
            return estimate.Valid;
        }

        public static ThreatEstimate Unknown(float maxHealth)
        {
            // Invalid max health yields default, which reports Valid false. Max 100 gives 10, 25,
            // 40 at confidence 0.2.
            if (!CombatMath.Finite(maxHealth) || maxHealth <= 0) return default(ThreatEstimate);
            return new ThreatEstimate(maxHealth * UnknownLowFraction, maxHealth * UnknownLikelyFraction,
                maxHealth * UnknownHighFraction, 0.2f, false);
        }

        public static ThreatEstimate WithObservedHit(ThreatEstimate prior, float actualDamage)
        {
            if (!CombatMath.Finite(actualDamage) || actualDamage <= 0) return prior;
            float high = actualDamage * ObservedHighFactor;
            // High is at least 1.25 times the hit and keeps a larger prior High only up to twice
            // the hit: a hit of 20 with prior High 30 gives 30, and with prior 60 gives 40.
            if (prior.Valid) high = Math.Max(high, Math.Min(prior.High, actualDamage * 2f));
            return new ThreatEstimate(actualDamage * 0.8f, actualDamage, high, 0.9f, true);
        }

        public static ThreatEstimate WithArmorRisk(ThreatEstimate estimate, float rawHit, float armorNow, float armorAfterWorstBreak)
        {
            if (!estimate.Valid || !CombatMath.Finite(rawHit) || rawHit <= 0f ||
                !CombatMath.Finite(armorNow) || !CombatMath.Finite(armorAfterWorstBreak) ||
                armorAfterWorstBreak >= armorNow) return estimate;
            // This path only ever raises High: raw 40 with armor possibly falling to 0 gives 52,
            // which is used only if it exceeds the current High.
            float risky = ArmorReduced(rawHit, Math.Max(0f, armorAfterWorstBreak)) * HighFactor;
            if (risky <= estimate.High) return estimate;
            return new ThreatEstimate(estimate.Low, estimate.Likely, risky, estimate.Confidence, estimate.Observed);
        }
    }
}
