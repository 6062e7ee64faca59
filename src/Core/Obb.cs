using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// An oriented box: centre C, unit axes Ax, Ay, Az and half extents Hx, Hy, Hz along them.
    /// </summary>
    public struct Obb
    {
        public V3 C;
        public V3 Ax;
        public V3 Ay;
        public V3 Az;
        public double Hx;
        public double Hy;
        public double Hz;

        /// <summary>A box of full size <paramref name="size"/> centred at center and turned by rotation.</summary>
        public static Obb Create(V3 center, Quat rotation, V3 size)
        {
            return new Obb
            {
                C = center,
                Ax = rotation.Rotate(new V3(1, 0, 0)).Normalized(),
                Ay = rotation.Rotate(new V3(0, 1, 0)).Normalized(),
                Az = rotation.Rotate(new V3(0, 0, 1)).Normalized(),
                Hx = Math.Abs(size.X) * 0.5,
                Hy = Math.Abs(size.Y) * 0.5,
                Hz = Math.Abs(size.Z) * 0.5,
            };
        }

        /// <summary>The highest point of the box.</summary>
        public double MaxY { get { return C.Y + Math.Abs(Ax.Y) * Hx + Math.Abs(Ay.Y) * Hy + Math.Abs(Az.Y) * Hz; } }

        /// <summary>The lowest point of the box.</summary>
        public double MinY { get { return C.Y - Math.Abs(Ax.Y) * Hx - Math.Abs(Ay.Y) * Hy - Math.Abs(Az.Y) * Hz; } }

        /// <summary>The same box made wider by r on every side (contact bounds).</summary>
        public Obb Inflated(double r) { return Grown(r); }

        /// <summary>The same box with every half extent grown by r.</summary>
        public Obb Grown(double r)
        {
            Obb b = this;
            b.Hx += r; b.Hy += r; b.Hz += r;
            return b;
        }

        /// <summary>Adds the eight corners to the list.</summary>
        public void Corners(List<V3> into)
        {
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                        into.Add(C + Ax * (sx * Hx) + Ay * (sy * Hy) + Az * (sz * Hz));
        }

        public bool Contains(V3 p)
        {
            V3 d = p - C;
            const double eps = 1e-9;
            return Math.Abs(d.Dot(Ax)) <= Hx + eps && Math.Abs(d.Dot(Ay)) <= Hy + eps && Math.Abs(d.Dot(Az)) <= Hz + eps;
        }

        public V3 ClosestPoint(V3 p)
        {
            V3 d = p - C;
            double x = Math.Max(-Hx, Math.Min(Hx, d.Dot(Ax)));
            double y = Math.Max(-Hy, Math.Min(Hy, d.Dot(Ay)));
            double z = Math.Max(-Hz, Math.Min(Hz, d.Dot(Az)));
            return C + Ax * x + Ay * y + Az * z;
        }

        /// <summary>
        /// Where the whole line origin + t * direction runs inside the box: false when it misses,
        /// else the entry and exit parameters (either may be negative).
        /// </summary>
        public bool LineSpan(V3 origin, V3 direction, out double tmin, out double tmax)
        {
            tmin = double.NegativeInfinity;
            tmax = double.PositiveInfinity;
            V3 d = origin - C;
            if (!Slab(d.Dot(Ax), direction.Dot(Ax), Hx, ref tmin, ref tmax)) return false;
            if (!Slab(d.Dot(Ay), direction.Dot(Ay), Hy, ref tmin, ref tmax)) return false;
            if (!Slab(d.Dot(Az), direction.Dot(Az), Hz, ref tmin, ref tmax)) return false;
            return tmin <= tmax;
        }

        private static bool Slab(double start, double speed, double half, ref double tmin, ref double tmax)
        {
            if (Math.Abs(speed) < 1e-12) return start >= -half && start <= half;
            double t1 = (-half - start) / speed;
            double t2 = (half - start) / speed;
            if (t1 > t2) { double s = t1; t1 = t2; t2 = s; }
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            return tmin <= tmax;
        }

        /// <summary>True when the ray from origin along direction enters the box within maxDistance.</summary>
        public bool Raycast(V3 origin, V3 direction, double maxDistance, out double distance)
        {
            distance = double.NaN;
            V3 dir = direction.Normalized();
            if (dir.Length == 0) return false;
            if (!LineSpan(origin, dir, out double tmin, out double tmax)) return false;
            if (tmax < 0) return false;
            double t = Math.Max(0, tmin);
            if (t > maxDistance) return false;
            distance = t;
            return true;
        }

        /// <summary>The box's bottom and top on the vertical line through (x, z); false when it misses.</summary>
        public bool VerticalExtent(double x, double z, out double bottom, out double top)
        {
            bool hit = LineSpan(new V3(x, 0, z), new V3(0, 1, 0), out bottom, out top);
            return hit && !double.IsInfinity(bottom) && !double.IsInfinity(top);
        }

        /// <summary>Separating-axis test between two oriented boxes (touching counts as overlap).</summary>
        public static bool Overlap(Obb a, Obb b)
        {
            V3[] aa = { a.Ax, a.Ay, a.Az };
            V3[] ba = { b.Ax, b.Ay, b.Az };
            V3 t = b.C - a.C;
            for (int i = 0; i < 3; i++) if (Separated(aa[i], a, b, t)) return false;
            for (int i = 0; i < 3; i++) if (Separated(ba[i], a, b, t)) return false;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    V3 axis = V3.Cross(aa[i], ba[j]);
                    if (axis.Length < 1e-9) continue;   // parallel edges: covered by the face axes
                    if (Separated(axis.Normalized(), a, b, t)) return false;
                }
            return true;
        }

        private static double Radius(Obb o, V3 axis)
        {
            return Math.Abs(o.Ax.Dot(axis)) * o.Hx + Math.Abs(o.Ay.Dot(axis)) * o.Hy + Math.Abs(o.Az.Dot(axis)) * o.Hz;
        }

        private static bool Separated(V3 axis, Obb a, Obb b, V3 t)
        {
            return Math.Abs(t.Dot(axis)) > Radius(a, axis) + Radius(b, axis) + 1e-9;
        }
    }
}
