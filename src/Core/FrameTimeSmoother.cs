namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Reads the smoothed frame time: the game counts as slow only on a fresh, finite reading at
    /// or above the low-frame threshold. A missing or stale reading never holds work back.
    /// </summary>
    public static class FrameTimeSmoother
    {
        /// <summary>A reading older than this no longer describes the game.</summary>
        public const double MaxReadingAgeSeconds = 5d;

        public static bool IsSlow(double smoothedMs, double readingAgeSeconds, float lowFrameMs)
        {
            if (double.IsNaN(smoothedMs) || double.IsInfinity(smoothedMs)) return false;
            if (double.IsNaN(readingAgeSeconds) || readingAgeSeconds < 0d || readingAgeSeconds > MaxReadingAgeSeconds) return false;
            return lowFrameMs > 0f && smoothedMs >= lowFrameMs;
        }
    }
}
