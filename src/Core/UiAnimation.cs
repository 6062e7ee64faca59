namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;

    /// <summary>
    /// Pure fade/rise math for screen and conversation motion. It is time-based rather than frame-based so frame rate
    /// does not change durations. These values affect drawing only.
    /// </summary>
    public static class UiAnimation
    {
        public const float Duration = 0.18f;
        public const float Rise = 10f;

        public static float Progress(float elapsed, float duration = Duration)
        {
            // A non-finite elapsed time, or a duration that is zero, negative or NaN, counts as
            // finished so nothing stays half-faded.
            if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || !(duration > 0f))
            {
                return 1f;
            }

            if (elapsed <= 0f)
            {
                return 0f;
            }

            if (elapsed >= duration)
            {
                return 1f;
            }

            // This is a cubic ease-out. Halfway through, progress is 1 - 0.5^3 = 0.875.
            float inverse = 1f - elapsed / duration;
            return 1f - inverse * inverse * inverse;
        }

        public static float Alpha(float elapsed, float duration = Duration)
        {
            return Progress(elapsed, duration);
        }

        public static float OffsetY(float elapsed, float duration = Duration, float rise = Rise)
        {
            // The rise is clamped to 0..40 pixels and shrinks to zero as progress reaches 1.
            return (1f - Progress(elapsed, duration)) * Math.Max(0f, Math.Min(rise, 40f));
        }

        public static bool Finished(float elapsed, float duration = Duration)
        {
            return Progress(elapsed, duration) >= 1f;
        }
    }
}
