using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Geometry of one attack's danger, in the boss's ground plane.  Pure
    /// arithmetic over plain floats.
    /// </summary>
    public struct BossDangerZone
    {
        /// <summary>A disc or a strip.</summary>
        public BossZoneShape Shape;
        /// <summary>
        /// The disc's centre, or the strip's origin.
        /// </summary>
        public float X;
        public float Z;

        /// <summary>Unit direction the strip extends along.</summary>
        public float DirX;
        public float DirZ;

        /// <summary>A disc's radius, a strip's half-width.</summary>
        public float Radius;

        public static BossDangerZone Circle(float x, float z, float radius)
        {
            // A non-finite or non-positive input gives Shape None, which contains nothing.
            return new BossDangerZone
            {
                Shape = Finite(x) && Finite(z) && Finite(radius) && radius > 0f ? BossZoneShape.Circle : BossZoneShape.None,
                X = x,
                Z = z,
                Radius = radius,
            };
        }

        public static BossDangerZone Strip(float originX, float originZ, float dirX, float dirZ, float halfWidth)
        {
            float len = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
            // A direction too short to normalise, or a bad width, gives the default zone, whose
            // shape is None.
            if (!(len > 0.001f) || !Finite(originX) || !Finite(originZ) || !Finite(halfWidth) || halfWidth <= 0f)
            {
                return default;
            }

            return new BossDangerZone
            {
                Shape = BossZoneShape.Strip,
                X = originX,
                Z = originZ,
                DirX = dirX / len,
                DirZ = dirZ / len,
                Radius = halfWidth,
            };
        }

        /// <summary>Whether a ground point is inside the zone.</summary>
        public bool Contains(float px, float pz)
        {
            float dx = px - X;
            float dz = pz - Z;
            switch (Shape)
            {
                case BossZoneShape.Circle:
                    return dx * dx + dz * dz <= Radius * Radius;
                case BossZoneShape.Strip:
                    // Along the strip, with a little behind the attack point.
                    float along = dx * DirX + dz * DirZ;
                    // The signed sideways offset from the strip's centre line.
                    float across = dx * DirZ - dz * DirX;
                    // The strip has no far end. Behind the origin it reaches back one half-width.
                    return along >= -Radius && Math.Abs(across) <= Radius;
            }

            return false;
        }

        /// <summary>
        /// How far along a unit heading a point inside must walk to leave.
        /// 0 when the point is already outside; infinity when walking along a
        /// strip never gets out.
        /// </summary>
        public float ExitDistance(float px, float pz, float hx, float hz)
        {
            if (!Contains(px, pz))
            {
                return 0f;
            }

            float dx = px - X;
            float dz = pz - Z;
            switch (Shape)
            {
                case BossZoneShape.Circle:
                {
                    // |P + t*h - C| = R; the larger root is the exit.
                    float b = dx * hx + dz * hz;
                    // The heading is taken as a unit vector. Inside the zone c <= 0, so d < 0 can
                    // only come from rounding.
                    float c = dx * dx + dz * dz - Radius * Radius;
                    float d = b * b - c;
                    // For example, radius 3, centre at the origin, point (1, 0) heading (1, 0): b
                    // = 1, c = -8, d = 9, exit = -1 + 3 = 2.
                    return d < 0f ? 0f : -b + (float)Math.Sqrt(d);
                }

                case BossZoneShape.Strip:
                {
                    float across = dx * DirZ - dz * DirX;
                    float ha = hx * DirZ - hz * DirX;
                    // A heading this close to parallel with the strip is treated as never leaving.
                    if (Math.Abs(ha) < 0.05f)
                    {
                        // Along the strip: walking along it never gets out.
                        return float.PositiveInfinity;
                    }

                    float edge = ha > 0f ? Radius : -Radius;
                    // This walks to the side edge the heading moves toward. For example,
                    // half-width 2, across 0.5 and ha 1 give 1.5.
                    return Math.Max(0f, (edge - across) / ha);
                }
            }

            return 0f;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
