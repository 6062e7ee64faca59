namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The habit of keeping its own fire fed: decides when a fireplace the companion itself built
    /// burns low enough to be refilled, and to what level.
    /// </summary>
    public static class OwnFireFuelRules
    {
        /// <summary>Refill only when the fuel falls under HALF of the hearth's limit.</summary>
        public const float RefillBelowFraction = 0.5f;

        /// <summary>Search period for the companion's own hearths, seconds.</summary>
        public const float ScanSeconds = 6f;

        /// <summary>Search radius for the companion's own hearths, metres.</summary>
        public const float ScanRadius = 48f;

        /// <param name="enabled">Is the mode on at all.</param>
        /// <param name="builtByCompanion">Was the hearth built by the companion.</param>
        /// <param name="infiniteFuel">The hearth never runs out; refilling it is pure noise.</param>
        /// <param name="fuel">The hearth's current fuel.</param>
        /// <param name="maxFuel">The hearth's own limit — "full" is this hearth's, not a constant.</param>
        public static bool ShouldRefill(bool enabled, bool builtByCompanion,
            bool infiniteFuel, float fuel, float maxFuel)
        {
            // Any disabled flag, a hearth the companion did not build, or infinite fuel means no
            // refill.
            if (!enabled || !builtByCompanion || infiniteFuel) return false;
            // NaN, infinity, a non-positive limit or negative fuel all mean no refill.
            if (!Finite(fuel) || !Finite(maxFuel) || maxFuel <= 0f || fuel < 0f) return false;
            // The comparison is strict: with a limit of 10, fuel 5 is not refilled and 4.9 is.
            return fuel < maxFuel * RefillBelowFraction;
        }

        /// <summary>The level a hearth is brought to (never above what it itself accepts). A hearth with
        /// no finite positive own limit gets no named target at all.</summary>
        public static float Target(float maxFuel)
        {
            // 0 here means "no target", not "empty".
            if (!Finite(maxFuel) || maxFuel <= 0f) return 0f;
            return maxFuel;
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The <c>ownfire</c> switch: on by default.
    /// </summary>
    public static class OwnFirePolicy
    {
        /// <summary>
        /// This is public and writable, so any code can turn the mode off.
        /// </summary>
        public static bool Eternal = true;
    }
}
