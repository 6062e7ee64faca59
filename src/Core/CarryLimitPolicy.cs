/*
 * Holds the process-wide carry multiplier. Every value set through Apply is clamped to 1..3 or
 * replaced by 2.5, and Reset restores 2.5.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Testable holder for the resolved opt-in carry-ceiling multiplier.
    /// </summary>
    public static class CarryLimitPolicy
    {
        public static float Multiplier { get; private set; } = CarryLimitRules.DefaultMultiplier;

        public static void Apply(float multiplier)
        {
            Multiplier = CarryLimitRules.ResolveMultiplier(multiplier);
        }

        public static void Reset()
        {
            Apply(CarryLimitRules.DefaultMultiplier);
        }
    }
}
