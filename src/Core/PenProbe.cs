/*
 * Turns twelve wall-probe distances, one every 30 degrees starting along +x, into pen geometry. A
 * ray counts as blocked when Hit accepts its distance, and as open otherwise. DoorPen checks that
 * the open rays cluster at a known gate ray, OpenSide looks for a single open run and uses it as
 * the opening, and Shape builds a PenShape from a point inside, the rays and the gate. Every
 * method requires exactly twelve distances and reports failure for any other count.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Pure corral geometry. Twelve raycasts give open distances `r[k]` for the
    /// directions 30 deg * k.
    /// </summary>
    public static class PenProbe
    {
        public const float MinimumDepth = 2.5f;
        public const float MinimumWidth = 2f;

        /// <summary>
        /// The widest open run OpenSide accepts, in rays: 3 rays span up to 90 degrees.
        /// </summary>
        public const int MaximumOpening = 3;

        private static bool Hit(float d)
        {
            // Blocked means finite and between 0.6 and 14; NaN, infinite, shorter or longer values
            // all read as open.
            return !float.IsNaN(d) && !float.IsInfinity(d) && d >= 0.6f && d <= 14f;
        }

        /// <summary>Nearest of the twelve rays. A zero or NaN vector gives 0.</summary>
        public static int RayIndex(float dx, float dz)
        {
            if (float.IsNaN(dx) || float.IsNaN(dz) || (dx == 0f && dz == 0f))
            {
                return 0;
            }
            double a = Math.Atan2(dz, dx);
            if (a < 0)
            {
                a += 2 * Math.PI;
            }
            // (0,1) gives an angle of pi/2, which divided by 30 degrees is 3, so ray 3. An angle
            // just under 2*pi rounds to 12 and wraps to 0.
            int i = (int)Math.Round(a / (Math.PI / 6)) % 12;
            return i < 0 ? i + 12 : i;
        }

        public static void Direction(int index, out float dx, out float dz)
        {
            // Any integer works: -1 wraps to 11, which is 330 degrees.
            double a = ((index % 12 + 12) % 12) * 2 * Math.PI / 12;
            dx = (float)Math.Cos(a);
            dz = (float)Math.Sin(a);
        }

        private static int Wrap(int i) { return ((i % 12 + 12) % 12); }

        /// <summary>
        /// True when every open ray lies within one step of the gate ray;
        /// `gaps` counts the open rays.
        /// </summary>
        public static bool DoorPen(IReadOnlyList<float> hits, int gateIndex, out int gaps)
        {
            // A bad list reports every ray as open.
            gaps = 12;
            if (hits == null || hits.Count != 12)
            {
                return false;
            }
            gaps = 0;
            bool split = false;
            for (int i = 0; i < hits.Count; i++)
            {
                if (Hit(hits[i]))
                {
                    continue;
                }
                gaps++;
                // The circular distance from the gate ray: with gate 0, ray 11 is 1 away and
                // passes, while ray 2 is 2 away and splits.
                int d = Math.Abs(Wrap(i - gateIndex));
                if (Math.Min(d, 12 - d) > 1)
                {
                    split = true;
                }
            }
            // With no open rays this returns true and gaps is 0.
            return !split;
        }

        /// <summary>One un-blocked angular run between two blocked neighbours
        /// is the opening: its direction is the mean of the run's rays, its
        /// distance the mean of the two neighbours. Any split or any run wider
        /// than MaximumOpening is refused.</summary>
        public static bool OpenSide(IReadOnlyList<float> hits,
            out float dirX, out float dirZ, out float distance, out int width)
        {
            dirX = dirZ = distance = 0f;
            width = 0;
            if (hits == null || hits.Count != 12)
            {
                return false;
            }
            int open = 0;
            int start = -1;
            for (int i = 0; i < hits.Count; i++)
            {
                if (Hit(hits[i]))
                {
                    continue;
                }
                open++;
                // A run starts where the ray before it (wrapping round) is blocked, so finding a
                // second start means two runs, which is refused.
                if (Hit(hits[Wrap(i - 1)]))
                {
                    if (start >= 0)
                    {
                        return false;
                    }
                    start = i;
                }
            }
            // With all twelve rays open there is no start, so this fails.
            if (open == 0 || open > MaximumOpening || start < 0)
            {
                return false;
            }
            for (int i = 0; i < open; i++)
            {
                if (Hit(hits[Wrap(start + i)]))
                {
                    return false;
                }
            }
            width = open;
            float x = 0f;
            float z = 0f;
            // The run's direction is its unit vectors summed and normalised: rays 2, 3 and 4 give
            // 90 degrees.
            for (int i = 0; i < open; i++)
            {
                Direction(start + i, out float dx, out float dz);
                x += dx;
                z += dz;
            }
            float n = (float)Math.Sqrt(x * x + z * z);
            if (n < 0.0001f)
            {
                return false;
            }
            dirX = x / n;
            dirZ = z / n;
            // The two blocked rays on either side of the run are the gateposts; distances 5 and 7
            // give 6.
            distance = (hits[Wrap(start - 1)] + hits[Wrap(start + open)]) * 0.5f;
            return distance >= 0.6f && distance <= 14f;
        }

        public static PenShape Shape(float insideX, float insideZ, IReadOnlyList<float> hits,
            float gateX, float gateZ, bool hasDoor, long doorId)
        {
            if (hits == null || hits.Count != 12)
            {
                return new PenShape();
            }
            float dx = gateX - insideX;
            float dz = gateZ - insideZ;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            // A gate within 0.5 of the inside point gives no usable axis.
            if (float.IsNaN(dist) || dist < 0.5f)
            {
                return new PenShape();
            }
            dx /= dist;
            dz /= dist;

            IReadOnlyList<float> rays = hits;
            // The distance along the ray nearest to (nx, nz), or 0 when that ray is open.
            float Room(float nx, float nz)
            {
                float v = rays[RayIndex(nx, nz)];
                return Hit(v) ? v : 0f;
            }

            // The gate distance plus the room behind the inside point: a gate 3 away with a back
            // wall 2 away gives depth 5.
            float depth = dist + Room(-dx, -dz);
            // The room at right angles to the axis on each side; (-dz, dx) is the axis turned 90
            // degrees counterclockwise in x and z.
            float a = Room(-dz, dx);
            float b = Room(dz, -dx);
            return new PenShape(gateX, gateZ, dx, dz, depth, a, b, hasDoor, doorId);
        }
    }
}
