using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Reads a ground profile sampled ahead of the feet at even strides: a rise (a ledge or a
    /// terrain step in the way), a drop, or a ditch (a drop the ground climbs back out of).
    /// Gentle slopes are flat ground.
    /// </summary>
    public static class ObstacleProfileRules
    {
        /// <summary>Climb (m) within the edge window that makes a rise.</summary>
        public const float RiseMetres = 0.4f;
        /// <summary>Fall (m) within the edge window that makes a drop.</summary>
        public const float DropMetres = 0.6f;
        /// <summary>Metres of run the climb or fall must happen within to count as an edge.</summary>
        public const float EdgeWindowMetres = 0.5f;
        /// <summary>Height (m) back near the starting ground that closes a ditch.</summary>
        public const float OutMetres = 0.3f;
        /// <summary>Above this height a rise is a terrain step rather than a ledge.</summary>
        public const float LedgeMaximumMetres = 2.5f;

        public static GroundProfile Classify(float feetHeight, float[] heights, int count, float step)
        {
            GroundProfile flat = default;
            if (heights == null || count <= 0 || count > heights.Length || !Finite(feetHeight) || !Finite(step) || step <= 0f)
                return flat;
            for (int i = 0; i < count; i++) if (!Finite(heights[i])) return flat;
            int window = Math.Max(1, (int)Math.Round(EdgeWindowMetres / step));

            for (int i = 0; i < count; i++)
            {
                float before = i < window ? feetHeight : heights[i - window];
                float rise = heights[i] - before;
                if (rise > RiseMetres)
                {
                    // The rise's height is the highest ground within the next window, over the feet.
                    float top = heights[i];
                    for (int j = i; j < Math.Min(count, i + window + 1); j++) top = Math.Max(top, heights[j]);
                    return new GroundProfile
                    {
                        Shape = GroundShape.Rise, EdgeIndex = i, Metres = top - feetHeight,
                        DistanceToEdge = (i + 0.5f) * step, Length = 0f,
                    };
                }
                if (-rise > DropMetres)
                {
                    // Look for the way out: the ground back up near the starting height.
                    float bottom = heights[i];
                    for (int j = i + 1; j < count; j++)
                    {
                        bottom = Math.Min(bottom, heights[j]);
                        if (heights[j] >= feetHeight - OutMetres)
                        {
                            return new GroundProfile
                            {
                                Shape = GroundShape.Ditch, EdgeIndex = i, Metres = feetHeight - bottom,
                                DistanceToEdge = (i + 0.5f) * step, Length = (j - i) * step,
                            };
                        }
                    }
                    for (int j = i; j < count; j++) bottom = Math.Min(bottom, heights[j]);
                    return new GroundProfile
                    {
                        Shape = GroundShape.Drop, EdgeIndex = i, Metres = feetHeight - bottom,
                        DistanceToEdge = (i + 0.5f) * step, Length = (count - i) * step,
                    };
                }
            }
            return flat;
        }

        /// <summary>A low rise or a drop is a ledge, a high rise terrain, a ditch a ditch; flat ground is no obstacle.</summary>
        public static ObstacleKind KindOf(GroundShape shape, float metres)
        {
            switch (shape)
            {
                case GroundShape.Rise: return Finite(metres) && metres <= LedgeMaximumMetres ? ObstacleKind.Ledge : ObstacleKind.Terrain;
                case GroundShape.Drop: return ObstacleKind.Ledge;
                case GroundShape.Ditch: return ObstacleKind.Ditch;
                default: return ObstacleKind.Unknown;
            }
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
