/*
 * Checks configured base health and stamina against fixed ranges and keeps the accepted values as
 * shared static policy; it also decides whether a saved stamina value may be loaded. Out-of-range
 * or non-finite settings fall back to the default rather than to the nearest bound. Apply resolves
 * both values together, and Reset reruns Apply with the defaults.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CompanionVitalsRules
    {
        public const float DefaultBaseHealth = 100f;
        public const float DefaultBaseStamina = 150f;
        public const float MinimumBaseHealth = 75f;
        public const float MaximumBaseHealth = 500f;
        public const float MinimumBaseStamina = 100f;
        public const float MaximumBaseStamina = 500f;

        public static float ResolveBaseHealth(float configured)
        {
            // For example, 600 lies outside 75–500 and so yields 100, not 500; NaN also yields
            // 100.
            return Finite(configured) && configured >= MinimumBaseHealth
                && configured <= MaximumBaseHealth ? configured : DefaultBaseHealth;
        }

        public static float ResolveBaseStamina(float configured)
        {
            return Finite(configured) && configured >= MinimumBaseStamina
                && configured <= MaximumBaseStamina ? configured : DefaultBaseStamina;
        }

        /// <summary>
        /// A saved stamina within the current maximum is kept as it is.
        /// One above it is brought down to the maximum while it stays within
        /// the room above the base plus the largest bonus; anything else is
        /// refused.
        /// </summary>
        public static bool TryLoadStamina(
            float saved,
            float currentMaximum,
            float currentBase,
            out float stamina)
        {
            // The out value is set before any check, so on refusal it still holds the raw saved
            // value; callers must test the return.
            stamina = saved;
            if (!Finite(saved) || !Finite(currentMaximum) || !Finite(currentBase)
                || saved < 0f || currentMaximum <= 0f)
            {
                return false;
            }
            if (saved <= currentMaximum)
            {
                return true;
            }

            const float maximumDefence = 500f;
            // The allowance is the current maximum's room above the base, plus the constant 500.
            // Example: maximum 200 and base 150 give 550, so a saved 400 loads as 200 and a saved
            // 600 is refused.
            float savedMaximum = currentMaximum - currentBase + maximumDefence;
            if (saved > savedMaximum)
            {
                return false;
            }
            stamina = currentMaximum;
            return true;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    public static class CompanionVitalsPolicy
    {
        /// <summary>
        /// These hold the defaults until Apply runs, and every reader shares the same static
        /// values.
        /// </summary>
        public static float BaseHealth { get; private set; } = CompanionVitalsRules.DefaultBaseHealth;
        public static float BaseStamina { get; private set; } = CompanionVitalsRules.DefaultBaseStamina;

        public static void Apply(float health, float stamina)
        {
            BaseHealth = CompanionVitalsRules.ResolveBaseHealth(health);
            BaseStamina = CompanionVitalsRules.ResolveBaseStamina(stamina);
        }

        public static void Reset()
        {
            Apply(CompanionVitalsRules.DefaultBaseHealth,
                CompanionVitalsRules.DefaultBaseStamina);
        }
    }
}
