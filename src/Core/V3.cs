using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A double-precision point or direction for the structure maths. Fields are writable so a
    /// caller can flatten a vector in place (v.Y = 0).
    /// </summary>
    public struct V3
    {
        public double X;
        public double Y;
        public double Z;

        public V3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static V3 From(StructureVec3 v) { return new V3(v.X, v.Y, v.Z); }

        /// <summary>Back to the float vector the structure model carries.</summary>
        public StructureVec3 ToPublic() { return new StructureVec3((float)X, (float)Y, (float)Z); }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        /// <summary>The unit vector in the same direction; a zero or non-finite vector gives zero.</summary>
        public V3 Normalized()
        {
            double l = Length;
            if (!(l > 1e-12) || double.IsInfinity(l)) return new V3(0, 0, 0);
            return new V3(X / l, Y / l, Z / l);
        }

        public double Dot(V3 o) { return X * o.X + Y * o.Y + Z * o.Z; }

        public static V3 Cross(V3 a, V3 b)
        {
            return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static double Distance(V3 a, V3 b) { return (a - b).Length; }

        /// <summary>Angle between two directions in degrees, 0..180; 0 when either is zero.</summary>
        public static double AngleDegrees(V3 a, V3 b)
        {
            double la = a.Length, lb = b.Length;
            if (!(la > 1e-12) || !(lb > 1e-12)) return 0;
            double c = Math.Max(-1, Math.Min(1, a.Dot(b) / (la * lb)));
            return Math.Acos(c) * 180.0 / Math.PI;
        }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator -(V3 a) { return new V3(-a.X, -a.Y, -a.Z); }
        public static V3 operator *(V3 a, double s) { return new V3(a.X * s, a.Y * s, a.Z * s); }
        public static V3 operator *(double s, V3 a) { return a * s; }

        public override string ToString() { return "(" + X.ToString("0.###") + ", " + Y.ToString("0.###") + ", " + Z.ToString("0.###") + ")"; }
    }
}
