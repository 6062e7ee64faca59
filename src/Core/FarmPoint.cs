/*
 * A plain three-coordinate position with a finiteness check, 3D and horizontal distances, and a
 * short text form.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A world position without any Unity type.</summary>
    public readonly struct FarmPoint
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public FarmPoint(float x, float y, float z) { X = x; Y = y; Z = z; }

        /// <summary>
        /// False when any coordinate, height included, is NaN or infinite.
        /// </summary>
        public bool Finite { get { return IsFinite(X) && IsFinite(Y) && IsFinite(Z); } }

        /// <summary>Horizontal distance, height ignored.</summary>
        public float Flat(FarmPoint other)
        {
            // Example: from (0,5,0) to (3,9,4) this gives 5, while Distance gives about 6.4.
            float dx = X - other.X;
            float dz = Z - other.Z;
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }

        public float Distance(FarmPoint other)
        {
            float dx = X - other.X;
            float dy = Y - other.Y;
            float dz = Z - other.Z;
            return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// Shows only X and Z, each to one decimal; the height is dropped.
        /// </summary>
        public override string ToString() { return X.ToString("0.0") + "," + Z.ToString("0.0"); }
    }
}
