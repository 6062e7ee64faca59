/*
 * Pure arithmetic for carry limits. Bad input falls back to the 300 stock base, the rate falls
 * back to 1 and the multiplier to 2.5, and results are clamped so that they never go negative or
 * past their ceilings.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Pure value rules for opt-in carry-ceiling scaling.
    /// </summary>
    public static class CarryLimitRules
    {
        public const float StockBase = 300f;
        public const float Ceiling = 3000f;
        public const float MinimumMultiplier = 1f;
        public const float MaximumMultiplier = 3f;
        public const float DefaultMultiplier = 2.5f;

        /// <summary>
        /// A limit of 300 at rate 1.5 gives 450. A limit of 2500 at rate 2 gives 5000, which is
        /// clamped to 3000.
        /// </summary>
        public static float Resolve(float limitAfterEffects, float worldRate)
        {
            float stock = Finite(limitAfterEffects) && limitAfterEffects >= 0f
                ? limitAfterEffects : StockBase;
            float rate = Finite(worldRate) && worldRate > 0f ? worldRate : 1f;
            // The product is taken in double so that a large float product cannot overflow before
            // the clamp.
            double result = stock * (double)rate;
            if (double.IsNaN(result) || double.IsInfinity(result)) return StockBase;
            return (float)Math.Max(0d, Math.Min(Ceiling, result));
        }

        /// <summary>
        /// NaN becomes 2.5, 0.5 becomes 1 and 4 becomes 3.
        /// </summary>
        public static float ResolveMultiplier(float configured)
        {
            return Finite(configured)
                ? Math.Max(MinimumMultiplier, Math.Min(MaximumMultiplier, configured))
                : DefaultMultiplier;
        }

        public static float Multiply(float stockLimit, float multiplier)
        {
            double source = Finite(stockLimit) && stockLimit >= 0f ? stockLimit : StockBase;
            double result = source * ResolveMultiplier(multiplier);
            // The ceiling here is 3000 × 3 = 9000. The stock 300 at the default multiplier gives
            // 750.
            return (float)Math.Max(0d, Math.Min(Ceiling * MaximumMultiplier, result));
        }

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
