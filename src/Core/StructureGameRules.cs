using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Game rules the structure model shares. The code does not state them; chosen here: cover is
    /// probed along 17 rays (straight up, and eight compass points at 60° and at 30° elevation);
    /// rain wears an exposed piece by 1% of its health a minute down to a floor of half health.
    /// </summary>
    public static class StructureGameRules
    {
        public const float RainFloorFraction = 0.5f;
        public const float RainWearPerSecond = 0.01f / 60f;

        public static readonly float[][] CoverRayDirections = BuildCoverRays();

        /// <summary>Seconds of rain that take a piece from <paramref name="healthFraction"/> of its health to the floor; 0 when already there.</summary>
        public static float RainSecondsToFloor(float healthFraction) => Math.Max(0f, healthFraction - RainFloorFraction) / RainWearPerSecond;

        private static float[][] BuildCoverRays()
        {
            var rays = new float[17][];
            rays[0] = new[] { 0f, 1f, 0f };
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                float x = (float)Math.Cos(a), z = (float)Math.Sin(a);
                rays[1 + i] = new[] { x * 0.5f, 0.866f, z * 0.5f };
                rays[9 + i] = new[] { x * 0.866f, 0.5f, z * 0.866f };
            }
            return rays;
        }
    }
}
