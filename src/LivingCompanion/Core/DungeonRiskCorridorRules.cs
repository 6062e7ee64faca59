/*
 * Decides whether a swing's arc and reach fit inside a corridor's free half-width; a friendly in
 * the arc, or any non-finite or out-of-range input, refuses the attack.
 */
using System;

namespace LivingCompanion.Core
{
    public static class DungeonRiskCorridorRules
    {
        public static bool CanAttack(float angle, float rayWidth, float range, float freeHalfWidth, bool friendlyInArc)
        {
            if (friendlyInArc || !Finite(angle) || !Finite(rayWidth) || !Finite(range) ||
                !Finite(freeHalfWidth) || angle < 0 || rayWidth < 0 || range <= 0 || freeHalfWidth <= 0)
                return false;
            // The half-angle is capped at 90°: angle 60, range 2 and rayWidth .3 give .3 + 2·sin
            // 30° = 1.3.
            float half = Math.Min(90, angle * .5f) * (float)Math.PI / 180;
            return rayWidth + range * (float)Math.Sin(half) <= freeHalfWidth;
        }

        private static bool Finite(float number)
        {
            return !float.IsNaN(number) && !float.IsInfinity(number);
        }
    }
}
