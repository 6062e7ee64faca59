namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A double-precision rotation (x, y, z, w) for the structure maths.</summary>
    public struct Quat
    {
        public double X;
        public double Y;
        public double Z;
        public double W;

        public Quat(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }

        public static Quat Identity { get { return new Quat(0, 0, 0, 1); } }

        public static Quat From(StructureQuat q) { return new Quat(q.X, q.Y, q.Z, q.W); }

        /// <summary>Rotates v by this (unit) quaternion.</summary>
        public V3 Rotate(V3 v)
        {
            // t = 2 * cross(q.xyz, v); v' = v + w * t + cross(q.xyz, t)
            V3 u = new V3(X, Y, Z);
            V3 t = V3.Cross(u, v) * 2.0;
            return v + t * W + V3.Cross(u, t);
        }

        /// <summary>a * b applies b first, then a.</summary>
        public static Quat operator *(Quat a, Quat b)
        {
            return new Quat(
                a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }
    }
}
