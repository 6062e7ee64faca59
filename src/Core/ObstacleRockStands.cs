using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Picks the stand a rock break swings from out of the probed ring.</summary>
    public static class ObstacleRockStands
    {
        /// <summary>
        /// The first open bearing in the harvest order (level with the rock first, then nearest the
        /// current bearing) whose point is not beside a stand already refused. -1 when none is left.
        /// </summary>
        public static int Choose(float currentBearing, float hitHeight, IReadOnlyList<float> bearings,
            IReadOnlyList<float> heights, IReadOnlyList<bool> open, IReadOnlyList<float> sideX,
            IReadOnlyList<float> sideZ, IReadOnlyList<float> refusedX, IReadOnlyList<float> refusedZ)
        {
            if (sideX == null || sideZ == null) return -1;
            foreach (int i in HarvestStandRules.OrderObstacleStands(currentBearing, hitHeight, bearings, heights, open))
            {
                if (i < 0 || i >= sideX.Count || i >= sideZ.Count) continue;
                if (!HarvestStandRules.NearRefusedStand(sideX[i], sideZ[i], refusedX, refusedZ)) return i;
            }
            return -1;
        }
    }
}
