using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Situation data gathered before deciding; the rule core only reads the numbers, it never
    // touches a Unity object.
    public sealed class SupplyFacts
    {
        /// <summary>
        /// The defaults describe a fresh, unhurt companion that may drink. Unset counts and flags
        /// mean nothing is carried or active.
        /// </summary>
        public float HealthFraction = 1f;
        public float StaminaFraction = 1f;
        public float IncomingHitFraction;
        public float IncomingWorstFraction;
        public int Opponents;
        public bool InCombat;
        public bool Freezing;
        public bool Poisoned;
        public bool FrostResistActive;
        public bool PoisonResistActive;
        public bool FireResistActive;
        public int HealthPotions;
        public int StaminaPotions;
        public int FrostPotions;
        public int PoisonPotions;
        public int FirePotions;
        public bool HealthCooldown;
        public bool StaminaCooldown;
        public bool WantsPoisonResist;
        public bool WantsFrostResist;
        public bool WantsFireResist;
        public bool CanConsumeNow = true;
    }

    // Pure combat potion policy: which carried potion to drink and when to flee. Only Mead potions
    // other than the MeadBase bases count, plus barley wine as fire resistance.
    public static class CombatSupplyRules
    {
        // Health lines for drinking a health potion.
        public const float DrinkHealthBelow = 0.4f;
        public const float CriticalHealth = 0.25f;

        public const float DrinkStaminaBelow = 0.15f;

        // Early drinking: when health is within 1.6 worst incoming hits, but only at or below 70% health.
        public const float TwoWorstHitsFactor = 1.6f;
        public const float EarlyDrinkCap = 0.7f;

        // Opponent-count aware fleeing: the base 30% grows by 4% per extra visible opponent (up to four),
        // a carried health potion lowers it by 7%, healing food by half that. The threshold stays in
        // [10%, 50%].
        public const float BaseFlee = 0.3f;
        public const float FleePerExtraOpponent = 0.04f;
        public const float FleeCap = 0.5f;
        public const float FleeRelief = 0.07f;

        // Whether the prefab is a Mead potion other than a MeadBase.
        public static bool IsPotionName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // Ordinal, so the prefix is case-sensitive. MeadBase items are excluded by the second
            // check.
            if (!prefab.StartsWith("Mead", StringComparison.Ordinal)) return false;
            return !prefab.StartsWith("MeadBase", StringComparison.Ordinal);
        }

        // Barley wine is drunk as fire resistance.
        public static bool IsFireResistName(string prefab)
        {
            return string.Equals(prefab, "BarleyWine", StringComparison.Ordinal);
        }

        // Which drink a prefab is: health, stamina, frost resist, poison resist or fire resist.
        public static SupplyKind KindOf(string prefab)
        {
            // Checked first because BarleyWine is not a Mead name and would otherwise give None.
            if (IsFireResistName(prefab)) return SupplyKind.FireResist;
            if (!IsPotionName(prefab)) return SupplyKind.None;
            const StringComparison cmp = StringComparison.Ordinal;
            if (prefab.StartsWith("MeadHealth", cmp))
                return SupplyKind.Health;
            if (prefab.StartsWith("MeadStamina", cmp))
                return SupplyKind.Stamina;
            if (prefab.StartsWith("MeadFrostResist", cmp))
                return SupplyKind.FrostResist;
            if (prefab.StartsWith("MeadPoisonResist", cmp))
                return SupplyKind.PoisonResist;
            // Mead names with any other prefix are potions for IsPotionName but have no kind here.
            return SupplyKind.None;
        }

        // The flee fraction for the current count of visible opponents and what the companion
        // carries: a potion at hand lowers it by FleeRelief, food only by half of it.
        public static float FleeThreshold(float baseFraction, int opponents, bool hasHealthPotion, bool hasHealingFood)
        {
            // A NaN or non-positive base falls back to BaseFlee. A larger one is cut to FleeCap
            // before the additions.
            float value = float.IsNaN(baseFraction) || baseFraction <= 0f ? BaseFlee : Math.Min(baseFraction, FleeCap);
            // Only up to four extra opponents count. For example, 3 opponents add 0.08, so 0.3
            // becomes 0.38, and a carried potion then gives 0.31.
            value += FleePerExtraOpponent * Math.Max(0, Math.Min(4, opponents - 1));
            if (hasHealthPotion) value -= FleeRelief;
            else if (hasHealingFood) value -= FleeRelief / 2f;
            // The final clamp keeps the threshold within 0.1..0.5 even after the relief is
            // subtracted.
            return Math.Max(0.1f, Math.Min(FleeCap, value));
        }

        // The health drink line: at least DrinkHealthBelow, raised to the flee threshold up to FleeCap.
        public static float DrinkLine(float fleeThreshold)
        {
            if (float.IsNaN(fleeThreshold) || float.IsInfinity(fleeThreshold)) return DrinkHealthBelow;
            // For example, a threshold of 0.31 drinks at 0.4, and 0.46 drinks at 0.46.
            return Math.Max(DrinkHealthBelow, Math.Min(FleeCap, fleeThreshold));
        }

        public static SupplyAction Decide(SupplyFacts f, float fleeThreshold)
        {
            if (f == null) return SupplyAction.None;

            // For example, an incoming hit of 0.3 triggers a drink at 0.36 health. A worst hit of
            // 0.35 triggers it at 0.56, but only at or below 0.7 health.
            bool earlyDrink = (f.IncomingHitFraction > 0f && f.HealthFraction <= f.IncomingHitFraction * 1.2f)
                              || (f.IncomingWorstFraction > 0f && f.HealthFraction <= f.IncomingWorstFraction * TwoWorstHitsFactor
                                  && f.HealthFraction <= EarlyDrinkCap);
            bool healthLow = f.HealthFraction <= DrinkLine(fleeThreshold);

            bool healthReady = f.HealthPotions > 0 && !f.HealthCooldown && f.CanConsumeNow;
            // Health comes first. A ready health potion is drunk before any flee or resistance
            // decision.
            if (f.InCombat && (healthLow || earlyDrink) && healthReady)
                return SupplyAction.DrinkHealth;

            // Low health without a usable health potion: flee.
            if (f.InCombat && f.HealthFraction <= fleeThreshold && !healthReady) return SupplyAction.Flee;

            // Ongoing frost or poison gets its resistance potion.
            if (f.Freezing && f.FrostPotions > 0 && !f.FrostResistActive && f.CanConsumeNow) return SupplyAction.DrinkFrostResist;
            if (f.Poisoned && f.PoisonPotions > 0 && !f.PoisonResistActive && f.CanConsumeNow) return SupplyAction.DrinkPoisonResist;

            // Resistances the fight calls for come before the stamina potion.
            if (f.InCombat && f.WantsFrostResist && f.FrostPotions > 0 && !f.FrostResistActive && f.CanConsumeNow) return SupplyAction.DrinkFrostResist;
            if (f.InCombat && f.WantsPoisonResist && f.PoisonPotions > 0 && !f.PoisonResistActive && f.CanConsumeNow) return SupplyAction.DrinkPoisonResist;
            if (f.InCombat && f.WantsFireResist && f.FirePotions > 0 && !f.FireResistActive && f.CanConsumeNow) return SupplyAction.DrinkFireResist;

            // Stamina potion only in combat with opponents around.
            if (f.InCombat && f.StaminaFraction <= DrinkStaminaBelow && f.StaminaPotions > 0 && !f.StaminaCooldown && f.CanConsumeNow
                && f.Opponents > 0) return SupplyAction.DrinkStamina;

            return SupplyAction.None;
        }
    }
}
