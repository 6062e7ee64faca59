/*
 * Estimates how long she needs to regain a health and stamina floor, so the fire session can weigh
 * waiting in place against walking to a fire or building a campfire. Health rises in fixed ticks
 * of food regeneration, while the stamina ratio approaches two along an exponential, capped at
 * full. Advance runs the same models forward, so ViaFireSeconds can spend the preparation on
 * natural regen and add resting regen afterwards. Impossible or non-finite inputs give NaN and a
 * missing regen gives positive infinity; NaturalWins and Quickest turn these into a choice with a
 * margin that favours natural recovery.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A pair of target ratios, cleaned to finite values in 0..1: NaN and infinities become 0, 1.4
    /// becomes 1 and -0.2 becomes 0.
    /// </summary>
    public readonly struct RecoveryFloor
    {
        public float Health { get; }
        public float Stamina { get; }
        public RecoveryFloor(float health, float stamina)
        { Health = Clean(health); Stamina = Clean(stamina); }
        private static float Clean(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) value = 0f;
            return Math.Max(0f, Math.Min(1f, value));
        }
        public bool IsSet => Health > 0f || Stamina > 0f;
        /// <summary>
        /// Both ratios must be finite and at least their targets, so a NaN ratio never reaches a
        /// floor.
        /// </summary>
        public bool Reached(float healthRatio, float staminaRatio)
        {
            return !float.IsNaN(healthRatio) && !float.IsInfinity(healthRatio)
                && !float.IsNaN(staminaRatio) && !float.IsInfinity(staminaRatio)
                && healthRatio >= Health && staminaRatio >= Stamina;
        }
    }

    public struct RecoveryFireDecision
    {
        public RecoveryFireAction Action;
        public RecoveryFireStage Stage;
        public RecoveryFireWhy Why;
        /// <summary>
        /// Reads as Stage/Action, with the reason in parentheses when one is set, for example
        /// Waiting/Stand(NaturalFaster).
        /// </summary>
        public override string ToString()
            => Stage + "/" + Action + (Why == RecoveryFireWhy.None ? "" : "(" + Why + ")");
    }

    public static class RecoveryTimeRules
    {
        /// <summary>
        /// DwellSeconds is the shortest gap the fire session allows between switches to and from
        /// natural recovery.
        /// </summary>
        public const double HealthTickSeconds = 10.0;
        public const double WalkMetresPerSecond = 4.5;
        public const double PathFactor = 1.3;
        public const double SettleSeconds = 5.0;
        public const double GatherSecondsPerUnit = 10.0;
        public const double CraftSeconds = 8.0;
        public const double BuildSeconds = 40.0;
        public const double MarginSeconds = 5.0;
        public const double MarginFraction = 0.15;
        public const double DwellSeconds = 8.0;

        private static bool Usable(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Health is an absolute value measured against maxHealth, while floor is a ratio. With max
        /// 100, health 40, floor 0.6 and 3 regen per tick at multiplier 1, 20 is missing, which
        /// takes ceil(6.67) = 7 ticks, and 70 - 5 gives 65 s, never under SettleSeconds. No regen
        /// gives positive infinity.
        /// </summary>
        public static double HealthSeconds(float health, float maxHealth, float floor,
            float foodRegenPerTick, double multiplier)
        {
            if (!Usable(health) || !Usable(maxHealth) || !Usable(floor)
                || !Usable(foodRegenPerTick) || !Usable(multiplier)
                || maxHealth <= 0f || health < 0f) return double.NaN;
            if (floor <= 0f) return 0.0;
            double target = Math.Min(1.0, floor) * maxHealth;
            double missing = target - health;
            if (missing <= 0.000001) return 0.0;
            double perSecond = foodRegenPerTick * multiplier;
            if (perSecond <= 0.000000001) return double.PositiveInfinity;
            return Math.Max(SettleSeconds, Math.Ceiling(missing / perSecond) * HealthTickSeconds - SettleSeconds);
        }

        /// <summary>
        /// Inverts the stamina model in Advance: max 100, stamina 20, floor 0.8 and multiplier and
        /// rate 1 give a factor of 5, and 100 / 5 × ln(1.8 / 1.2) is about 8.1 s.
        /// </summary>
        public static double StaminaSeconds(float stamina, float maxStamina, float floor,
            double multiplier, float regenRate)
        {
            if (!Usable(stamina) || !Usable(maxStamina) || !Usable(floor) || !Usable(multiplier)
                || !Usable(regenRate) || maxStamina <= 0f || stamina < 0f) return double.NaN;
            if (floor <= 0f) return 0.0;
            double current = Math.Min(1.0, stamina / maxStamina);
            double target = Math.Min(1.0, floor);
            if (current >= target) return 0.0;
            double factor = SettleSeconds * multiplier * regenRate;
            if (factor <= 0.000000001) return double.PositiveInfinity;
            return maxStamina / factor * Math.Log((2.0 - current) / (2.0 - target));
        }

        /// <summary>
        /// Both bars must recover, so the slower one sets the time; NaN from either gives NaN,
        /// while infinity passes through.
        /// </summary>
        public static double RegenSeconds(in RecoveryVitals v, double healthMultiplier, double staminaMultiplier)
        {
            double health = HealthSeconds(v.Health, v.MaxHealth, v.HealthFloor,
                v.FoodRegenPerTick, healthMultiplier);
            double stamina = StaminaSeconds(v.Stamina, v.MaxStamina, v.StaminaFloor,
                staminaMultiplier, v.StaminaRegenRate);
            if (double.IsNaN(health) || double.IsNaN(stamina)) return double.NaN;
            return Math.Max(health, stamina);
        }

        /// <summary>
        /// Bad inputs return an unchanged copy. Health grows linearly up to its maximum, and a
        /// non-finite stamina regen rate is taken as 1 here, whereas StaminaSeconds returns NaN for
        /// it.
        /// </summary>
        public static RecoveryVitals Advance(in RecoveryVitals v, double seconds,
            double healthMultiplier, double staminaMultiplier)
        {
            RecoveryVitals result = v;
            if (!Usable(seconds) || seconds <= 0.0 || !Usable(healthMultiplier) || !Usable(staminaMultiplier)
                || !Usable(v.MaxHealth) || !Usable(v.MaxStamina) || v.MaxHealth <= 0f || v.MaxStamina <= 0f)
                return result;
            if (Usable(v.FoodRegenPerTick) && v.FoodRegenPerTick > 0f && healthMultiplier > 0.0)
                result.Health = (float)Math.Min(v.MaxHealth, v.Health
                    + v.FoodRegenPerTick * healthMultiplier * (seconds / HealthTickSeconds));
            double staminaFactor = SettleSeconds * staminaMultiplier
                * (Usable(v.StaminaRegenRate) ? v.StaminaRegenRate : 1f);
            if (staminaFactor > 0.0)
            {
                double current = Math.Min(1.0, Math.Max(0.0, v.Stamina / v.MaxStamina));
                double exponential = 2.0 - current;
                result.Stamina = (float)(v.MaxStamina * Math.Min(1.0,
                    2.0 - exponential * Math.Exp(-staminaFactor * seconds / v.MaxStamina)));
            }
            return result;
        }

        // Recovery through a fire: natural regen while she prepares, then resting regen
        // from the vitals she has reached by the time the preparation is over.
        public static double ViaFireSeconds(in RecoveryVitals v, double prepSeconds,
            double naturalHealthMultiplier, double naturalStaminaMultiplier,
            double restingHealthMultiplier, double restingStaminaMultiplier)
        {
            if (!Usable(prepSeconds) || prepSeconds < 0.0) return double.NaN;
            double natural = RegenSeconds(v, naturalHealthMultiplier, naturalStaminaMultiplier);
            if (double.IsNaN(natural)) return double.NaN;
            if (natural <= prepSeconds) return natural; // her recovery outruns the preparation
            // Her vitals on arrival come from natural regen over the whole preparation, and
            // resting regen starts from there.
            RecoveryVitals atFire = Advance(v, prepSeconds, naturalHealthMultiplier, naturalStaminaMultiplier);
            double resting = RegenSeconds(atFire, restingHealthMultiplier, restingStaminaMultiplier);
            return !double.IsNaN(resting) ? prepSeconds + resting : double.NaN;
        }

        /// <summary>
        /// Effects above 1 add their excess, while effects at or below 1 scale: with current 2,
        /// effect 1.5 gives 2.5 and effect 0.5 gives 1.
        /// </summary>
        public static double WithEffect(double current, double effect)
            => effect > 1.0 ? current + (effect - 1.0) : current * effect;

        /// <summary>
        /// Undoes WithEffect; an effect of zero, below zero or NaN leaves the value unchanged
        /// instead of dividing by it.
        /// </summary>
        public static double WithoutEffect(double current, double effect)
        {
            if (effect > 1.0) return current - (effect - 1.0);
            return !(effect > 0.000000001) ? current : current / effect;
        }

        /// <summary>
        /// 100 m at the default speed takes 100 × 1.3 / 4.5, about 28.9 s; negative or non-finite
        /// distances, and speeds of 0.1 or less, give NaN.
        /// </summary>
        public static double WalkSeconds(double metres, double speed = WalkMetresPerSecond)
            => Usable(metres) && metres >= 0.0 && Usable(speed) && speed > 0.1
                ? metres * PathFactor / speed : double.NaN;

        // She must walk to her fire and settle before the fire helps her.
        public static double ToFireSeconds(double metres)
            => WalkSeconds(metres) + SettleSeconds;

        /// <summary>
        /// Negative unit counts count as zero; three units plus a hammer take 30 + 8 = 38 s.
        /// </summary>
        public static double ProvisionSeconds(int gatherUnits, bool craftHammer)
            => Math.Max(0, gatherUnits) * GatherSecondsPerUnit + (craftHammer ? CraftSeconds : 0.0);

        /// <summary>
        /// Adds build and settle time, so 38 s of provisioning gives 83 s.
        /// </summary>
        public static double CampfirePrepSeconds(double provisionSeconds)
            => Math.Max(0.0, provisionSeconds) + BuildSeconds + SettleSeconds;

        /// <summary>
        /// A 100 s plan allows 15 s, while a 20 s plan or a non-finite one allows the minimum of 5
        /// s.
        /// </summary>
        public static double Margin(double plan)
            => Math.Max(MarginSeconds, MarginFraction * (Usable(plan) ? plan : 0.0));

        /// <summary>
        /// Natural must be a finite, non-negative estimate, and an endless plan always loses to it.
        /// A natural 110 s beats a 100 s plan because 110 ≤ 115.
        /// </summary>
        public static bool NaturalWins(double natural, double plan)
        {
            if (double.IsNaN(natural) || double.IsNaN(plan)
                || natural < 0.0 || double.IsPositiveInfinity(natural)
                || double.IsNegativeInfinity(natural)) return false;
            if (double.IsPositiveInfinity(plan)) return true;
            if (double.IsNegativeInfinity(plan)) return false;
            return natural <= plan + Margin(plan);
        }

        public struct Roads
        {
            public double Natural;
            public double Fire;
            public double Campfire;
            /// <summary>
            /// Measured looks only at the natural estimate; Fire and Campfire may be NaN when they
            /// are unknown.
            /// </summary>
            public bool Measured => !double.IsNaN(Natural);
        }

        public readonly struct Regen
        {
            public readonly double NaturalHealth, NaturalStamina, RestingHealth, RestingStamina;
            public Regen(double naturalHealth, double naturalStamina,
                double restingHealth, double restingStamina)
            {
                NaturalHealth = naturalHealth; NaturalStamina = naturalStamina;
                RestingHealth = restingHealth; RestingStamina = restingStamina;
            }
            /// <summary>
            /// The resting multipliers are the natural ones with the fire's effect applied through
            /// WithEffect.
            /// </summary>
            public static Regen With(double naturalHealth, double naturalStamina,
                double effectHealth, double effectStamina)
                => new Regen(naturalHealth, naturalStamina,
                    WithEffect(naturalHealth, effectHealth),
                    WithEffect(naturalStamina, effectStamina));
        }

        public static double NaturalRoad(in RecoveryVitals v, in Regen m)
            => RegenSeconds(v, m.NaturalHealth, m.NaturalStamina);

        public static double FireRoad(in RecoveryVitals v, double metres, in Regen m)
        {
            double walk = ToFireSeconds(metres);
            return !double.IsNaN(walk)
                ? ViaFireSeconds(v, walk, m.NaturalHealth, m.NaturalStamina,
                    m.RestingHealth, m.RestingStamina)
                : double.NaN;
        }

        /// <summary>
        /// The preparation is fetching plus the build time left plus settling, with negatives
        /// clamped to zero; a non-finite part gives NaN.
        /// </summary>
        public static double CampfireRoad(in RecoveryVitals v, double fetchSeconds,
            double buildSecondsLeft, in Regen m)
        {
            if (!Usable(fetchSeconds) || !Usable(buildSecondsLeft)) return double.NaN;
            return ViaFireSeconds(v, Math.Max(0.0, fetchSeconds)
                + Math.Max(0.0, buildSecondsLeft) + SettleSeconds,
                m.NaturalHealth, m.NaturalStamina, m.RestingHealth, m.RestingStamina);
        }

        /// <summary>
        /// Picks the faster of fire and campfire, keeping fire on a tie, then returns natural if
        /// neither is known or natural is within the margin of the best; an infinite natural
        /// estimate never wins.
        /// </summary>
        public static string Quickest(in Roads roads)
        {
            if (!roads.Measured) return "unmeasured";
            double best = double.NaN;
            string kind = "natural";
            if (!double.IsNaN(roads.Fire)) { best = roads.Fire; kind = "fire"; }
            if (!double.IsNaN(roads.Campfire)
                && (double.IsNaN(best) || roads.Campfire < best)) { best = roads.Campfire; kind = "campfire"; }
            return !double.IsNaN(best) && !NaturalWins(roads.Natural, best) ? kind : "natural";
        }
    }
}
