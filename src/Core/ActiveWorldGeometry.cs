using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Plain world geometry shared by the active-world, travel and recovery rules. Dungeon
    /// interiors sit high above the map, so a height above <see cref="InteriorMinimumY"/> means
    /// inside one, and distances between the two levels are not walking distances.
    /// </summary>
    public static class ActiveWorldGeometry
    {
        public const float InteriorMinimumY = 3000f;

        public static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        public static bool FinitePoint(float x, float z) => Finite(x) && Finite(z);

        /// <summary>A finite height above InteriorMinimumY.</summary>
        public static bool IsInteriorLevel(float y) => Finite(y) && y > InteriorMinimumY;

        /// <summary>Distance on the ground plane; NaN when a coordinate is not finite.</summary>
        public static float DistanceXZ(float ax, float az, float bx, float bz)
        {
            if (!FinitePoint(ax, az) || !FinitePoint(bx, bz)) return float.NaN;
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Ground-plane distance when both points are on the same level (both outside or both in
        /// an interior); across levels the straight-line distance, which is thousands of meters,
        /// so an interior never counts as near the surface above it. NaN for non-finite input.
        /// </summary>
        public static float LevelAwareDistance(float ax, float ay, float az, float bx, float by, float bz)
        {
            if (!FinitePoint(ax, az) || !FinitePoint(bx, bz) || !Finite(ay) || !Finite(by)) return float.NaN;
            if (IsInteriorLevel(ay) == IsInteriorLevel(by)) return DistanceXZ(ax, az, bx, bz);
            float dx = ax - bx, dy = ay - by, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Whether zone (sx, sz) is within the near simulation set around the player's zone. The
        /// classic setting is a square of the near radius in zones; otherwise the game's own radius
        /// test decides, falling back to the square when none is given.
        /// </summary>
        public static bool InNearSet(int playerX, int playerZ, int near, bool classic, int sx, int sz,
            Func<int, int, int, int, int, bool> within)
        {
            if (near < 0) return false;
            if (classic || within == null)
                return Math.Abs(sx - playerX) <= near && Math.Abs(sz - playerZ) <= near;
            return within(playerX, playerZ, sx, sz, near);
        }
    }
}
