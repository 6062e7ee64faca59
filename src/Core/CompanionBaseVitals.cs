using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CompanionBaseVitals
    {
        // A save with schema 0 predates the base line: it gets a one-time bonus of
        // 50 health and 25 stamina. A save with schema 1 already carries the base
        // line and is accepted unchanged.
        public const int Schema = 1;

        /// <summary>
        /// On false, the outputs equal the inputs. For schema 0, health 100 of maximum 130 becomes
        /// 130 after the cap, and stamina 90 of 100 becomes 100.
        /// </summary>
        public static bool TryUpgrade(int schema, float health, float maximumHealth, float stamina, float maximumStamina,
            out float upgradedHealth, out float upgradedStamina)
        {
            upgradedHealth = health;
            upgradedStamina = stamina;
            if (schema != 0 && schema != Schema) return false;
            // Health must lie in (0, max] with max at least 75. Stamina must lie in [0, max] with
            // max at least 100. Any NaN or infinity rejects the save.
            if (!Finite(health) || !Finite(maximumHealth) || !Finite(stamina) || !Finite(maximumStamina)
                || health <= 0f || maximumHealth < 75f || health > maximumHealth
                || stamina < 0f || maximumStamina < 100f || stamina > maximumStamina) return false;
            if (schema == Schema)
                return true;
            upgradedHealth = Math.Min(maximumHealth, health + 50f);
            upgradedStamina = Math.Min(maximumStamina, stamina + 25f);
            return true;
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
