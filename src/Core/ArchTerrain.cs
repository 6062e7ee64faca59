using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A flat plot: the same ground level everywhere.</summary>
    public sealed class ArchFlatTerrain : IArchTerrain
    {
        private readonly int level;

        public ArchFlatTerrain(int levelQ = 0) => level = levelQ;

        /// <summary>
        /// Ground is always found, so no column of a flat plot is ever unsampled.
        /// </summary>
        public bool TryGroundQ(int xq, int zq, out int groundQ) { groundQ = level; return true; }
        public bool IsWater(int xq, int zq) => false;
        public bool IsBlocked(int xq, int zq) => false;
    }

    /// <summary>A terrain that rises by a fixed run on each axis, for gradient cases.</summary>
    public sealed class ArchPlaneTerrain : IArchTerrain
    {
        private readonly int riseX, riseZ, baseQ;

        /// <summary>Ground rises by rise per 8 quarters across the site, on each axis.</summary>
        public ArchPlaneTerrain(int risePerCellX, int risePerCellZ, int baseLevelQ = 0)
            => (riseX, riseZ, baseQ) = (risePerCellX, risePerCellZ, baseLevelQ);

        public bool TryGroundQ(int xq, int zq, out int groundQ)
        {
            // Floor division keeps the slope continuous across zero: with riseX 2 at xq -3, -6 / 8
            // floors to -1 where truncation would give 0.
            groundQ = baseQ + FloorDiv(xq * riseX, 8) + FloorDiv(zq * riseZ, 8);
            return true;
        }

        public bool IsWater(int xq, int zq) => false;
        public bool IsBlocked(int xq, int zq) => false;

        private static int FloorDiv(int a, int b)
        {
            int q = a / b;
            // Rounds toward negative infinity only when there is a remainder and the signs differ.
            return a % b == 0 || (a < 0) == (b < 0) ? q : q - 1;
        }
    }

    /// <summary>An arbitrary surface for tests that need a precise shelf or a precise slope.</summary>
    public sealed class ArchFuncTerrain : IArchWaterTerrain, IArchTerrain
    {
        private readonly Func<int, int, int> ground;
        private readonly Func<int, int, bool> water, blocked;
        private readonly int waterLevel;

        public ArchFuncTerrain(Func<int, int, int> groundQ, Func<int, int, bool> isWater = null,
                               Func<int, int, bool> isBlocked = null, int waterLevelQ = 0)
        {
            ground = groundQ;
            // A missing predicate means no water and no obstruction anywhere.
            water = isWater ?? ((x, z) => false);
            blocked = isBlocked ?? ((x, z) => false);
            waterLevel = waterLevelQ;
        }

        public bool TryGroundQ(int xq, int zq, out int groundQ)
        {
            groundQ = ground(xq, zq);
            // int.MinValue from the ground function marks a column with no ground.
            return groundQ != int.MinValue;
        }

        public bool IsWater(int xq, int zq) => water(xq, zq);
        public bool IsBlocked(int xq, int zq) => blocked(xq, zq);

        public bool TryWaterSurfaceQ(int xq, int zq, out int levelQ)
        {
            // One level for all water, and only reported where the water predicate holds.
            levelQ = waterLevel;
            return water(xq, zq);
        }
    }
}
