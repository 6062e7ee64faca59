using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Reads the vertical part of a raw surface normal. A normal that is not finite or not about unit
    /// length names nothing, so the caller falls back to its own behaviour.
    /// </summary>
    public static class GroundNormalRules
    {
        /// <summary>A normal shorter than this is a degenerate read and names nothing.</summary>
        public const float MinimumLength = 0.5f;

        /// <summary>A normal slightly over unit length is still taken as unit.</summary>
        public const float MaximumLength = 1.001f;

        /// <summary>
        /// Normalised vertical extent of a surface normal, clamped to [-1, 1]. True when the normal is
        /// readable; on refusal the result is NaN, so the caller must fall back rather than use it.
        /// </summary>
        public static bool TryNormalY(float x, float y, float z, out float normalY)
        {
            normalY = float.NaN;
            if (!Finite(x) || !Finite(y) || !Finite(z))
            {
                return false;
            }
            // The squares are summed in double, so a large finite component cannot overflow to
            // infinity before the length test.
            double length = Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
            // Only lengths in [0.5, 1.001] pass. (0, 0.4, 0) is refused, while (0, 0.8, 0) is
            // accepted and gives 1.
            if (length < MinimumLength || length > (double)MaximumLength)
            {
                return false;
            }
            double raw = y / length;
            // The clamp keeps rounding from pushing the ratio just past ±1.
            normalY = (float)Math.Max(-1.0, Math.Min(1.0, raw));
            return true;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
