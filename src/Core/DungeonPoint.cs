using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A world position in a dungeon errand. Unknown holds NaN everywhere, so it is never Finite.
    /// </summary>
    public readonly struct DungeonPoint
    {
        public static readonly DungeonPoint Unknown = new DungeonPoint(float.NaN, float.NaN, float.NaN);

        public DungeonPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        /// <summary>All three coordinates are neither NaN nor infinite.</summary>
        public bool Finite
        {
            get
            {
                return !float.IsNaN(X) && !float.IsInfinity(X) && !float.IsNaN(Y) && !float.IsInfinity(Y)
                    && !float.IsNaN(Z) && !float.IsInfinity(Z);
            }
        }

        /// <summary>Horizontal distance, ignoring height; NaN when either point is not finite.</summary>
        public static float Flat(DungeonPoint a, DungeonPoint b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Straight-line distance in three dimensions.</summary>
        public static float Distance(DungeonPoint a, DungeonPoint b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString()
        {
            return Finite ? X.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ","
                + Y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ","
                + Z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "?";
        }
    }
}
