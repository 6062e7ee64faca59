using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Quarter grid arithmetic shared by the emitter, the extractor and the tests. One quarter is 0.25 m, one cell is 2 m.</summary>
    public static class ArchGrid
    {
        public const int Sub = 4;
        public const int Cell = 8;
        public const int WallHeight = 8;
        public const int FloorThickness = 1;
        public const int WallThickness = 2;
        public const float MetresPerQ = 0.25f;

        /// <summary>Rounds a metre dimension to the nearest quarter, away from zero on ties (29.8 m gives 119 quarters).</summary>
        public static int Round(float metres) => (int)Math.Round(metres / MetresPerQ, MidpointRounding.AwayFromZero);

        /// <summary>Rotates an offset by quarter turns: one quarter turn takes east to south, and four turns return it exactly.</summary>
        public static void Rotate(int x, int z, int quarterTurns, out int rx, out int rz)
        {
            // Negative turns are normalised first: -1 behaves as 3.
            switch ((quarterTurns % 4 + 4) % 4)
            {
                case 0: rx = x; rz = z; break;
                // East (1, 0) becomes (0, -1), the same direction Step gives for South.
                case 1: rx = z; rz = -x; break;
                case 2: rx = -x; rz = -z; break;
                default: rx = -z; rz = x; break;
            }
        }

        /// <summary>A direction turned by quarter turns.</summary>
        public static ArchSide Rotate(ArchSide side, int quarterTurns) => (ArchSide)(((((int)side - quarterTurns) % 4) + 4) % 4);

        /// <summary>Unit step for stepping across an edge or along a row.</summary>
        public static void Step(ArchSide side, out int dx, out int dz)
        {
            switch (side)
            {
                case ArchSide.South: dx = 0; dz = -1; break;
                case ArchSide.East: dx = 1; dz = 0; break;
                case ArchSide.North: dx = 0; dz = 1; break;
                default: dx = -1; dz = 0; break;
            }
        }

        public static ArchSide Opposite(ArchSide side) => (ArchSide)(((int)side + 2) % 4);

        /// <summary>Turns that bring a piece spanning along x onto the low end of a roof slope.</summary>
        public static int LowSideTurns(ArchSide low)
        {
            switch (low)
            {
                case ArchSide.South: return 0;
                case ArchSide.West: return 1;
                case ArchSide.North: return 2;
                default: return 3;
            }
        }

        /// <summary>Floor division for coordinates that may be negative (terrain sampled under a wall corner).</summary>
        public static int FloorDiv(int a, int b)
        {
            int q = a / b;
            // Example: -7 / 8 truncates to 0 with a remainder and mixed signs, so -1 is returned.
            // A zero divisor throws.
            return a % b == 0 || ((a < 0) == (b < 0)) ? q : q - 1;
        }

        /// <summary>The bounding box of a catalogued piece placed at a point with a yaw, around its own origin. The origin is the prefab's pivot, not necessarily the centre of its footprint.</summary>
        public static ArchBox BoxOf(ArchPieceSpec spec, int x, int y, int z, int quarterTurns)
        {
            // The two opposite corners of the footprint relative to the origin, rotated; Min and
            // Max re-sort them because rotation can swap which is low.
            int pA = -spec.PivotX, pB = -spec.PivotZ, pC = spec.SizeX - spec.PivotX, pD = spec.SizeZ - spec.PivotZ;
            Rotate(pA, pB, quarterTurns, out int px0, out int pz0);
            Rotate(pC, pD, quarterTurns, out int px1, out int pz1);
            // Height is never rotated; the box starts PivotY below y. Example: size 8 by 4 with
            // pivot 4, 2 at one turn gives x -2..2 and z -4..4 around the origin.
            return new ArchBox(x + Math.Min(px0, px1), y - spec.PivotY, z + Math.Min(pz0, pz1),
                               x + Math.Max(px0, px1), y - spec.PivotY + spec.SizeY, z + Math.Max(pz0, pz1));
        }
    }
}
