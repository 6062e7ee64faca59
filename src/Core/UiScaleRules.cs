namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;

    /// <summary>
    /// Pure interface scaling policy. Screen height selects an automatic scale and the user may adjust it; the result
    /// is capped so a window of the native minimum size still fits the screen, and floored so text stays legible.
    /// </summary>
    public static class UiScaleRules
    {
        public const float DesignWidth = 980f;
        public const float DesignHeight = 664f;
        public const float MinimumWindowWidth = 640f;
        public const float MinimumWindowHeight = 460f;
        public const float AutoMinimum = 0.75f;
        public const float AutoMaximum = 1.60f;
        public const float UserMinimum = 0.70f;
        public const float UserMaximum = 1.50f;
        public const float UserStep = 0.10f;

        /// <summary>Margin always kept so the window never touches the screen edge.</summary>
        public const float ScreenMargin = 8f;

        /// <summary>Absolute floor for the effective scale so text stays legible.</summary>
        public const float AbsoluteMinimum = 0.5f;

        public static float Auto(int screenWidth, int screenHeight)
        {
            if (screenWidth <= 0 || screenHeight <= 0)
            {
                return 1f;
            }

            // A height of 900 pixels is scale 1. A height of 1080 gives 1.2, and 2160 is capped at
            // 1.6.
            return Clamp(screenHeight / 900f, AutoMinimum, AutoMaximum);
        }

        public static float ClampUser(float multiplier)
        {
            // A non-finite multiplier resets to 1 rather than clamping to a bound.
            return float.IsNaN(multiplier) || float.IsInfinity(multiplier) ? 1f : Clamp(multiplier, UserMinimum, UserMaximum);
        }

        public static float Step(float current, int direction)
        {
            // Rounds to tenths so repeated steps do not drift.
            float tenths = (float)Math.Round(ClampUser(current) * 10f);
            // The result always lands on a tenth within 0.7..1.5. Steps past either bound stay at
            // that bound.
            return ClampUser((float)Math.Round((tenths / 10f + Math.Sign(direction) * UserStep) * 10f) / 10f);
        }

        public static float Effective(int screenWidth, int screenHeight, float userMultiplier)
        {
            if (screenWidth <= 0 || screenHeight <= 0)
            {
                return 1f;
            }

            float product = Auto(screenWidth, screenHeight) * ClampUser(userMultiplier);

            // Cap the scale so a window of the native minimum size still fits on screen.
            float fit = Math.Min(screenWidth / 656f, screenHeight / 476f);

            // Never go below the absolute floor.
            return Math.Max(AbsoluteMinimum, Math.Min(product, fit));
        }

        /// <summary>
        /// A non-positive scale returns raw pixels.
        /// </summary>
        public static float LogicalWidth(int screenWidth, float scale) => scale <= 0f ? screenWidth : screenWidth / scale;

        public static float LogicalHeight(int screenHeight, float scale) => scale <= 0f ? screenHeight : screenHeight / scale;

        private static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
