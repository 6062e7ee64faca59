/*
 * Computes the size, position and opacity of the label above the companion's head. Alpha fades the
 * label by distance and hides it for any disabling flag. Scale derives a size factor from screen
 * height. Layout stacks the name, two bars and the status line inside a box of clamped width.
 * ScreenToGui flips a projected screen point into GUI coordinates, OnScreen tests that point, and
 * Place puts a box of a given size above it, kept inside the screen margins. The methods keep no
 * state; they connect only through the coordinates and sizes passed between them.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Подпись над головой компаньона: имя, полоски здоровья и выносливости, статус.
    public sealed class UiHudLayout
    {
        public UiRect Box;
        public UiRect Name;
        public UiRect HealthBar;
        public UiRect StaminaBar;
        public UiRect Status;
    }

    public static class UiHudRules
    {
        // За этой дистанцией подпись над головой не показывают.
        public const float MaximumDistance = 40f;
        /// <summary>
        /// The label is fully opaque up to this distance, then fades linearly to zero at
        /// MaximumDistance.
        /// </summary>
        public const float FullAlphaDistance = 14f;
        public const float Gap = 10f;
        public const float Margin = 6f;
        public const float DefaultWidth = 210f;
        public const float MinimumWidth = 120f;
        public const float MaximumWidth = 320f;
        public const float BarHeight = 4f;
        public const float Pad = 6f;
        public const float Inner = 3f;

        public static float Alpha(bool enabled, bool windowOpen, bool onScreen, bool dead, float distance)
        {
            // Any hiding flag, or a distance that is negative, NaN or infinite, gives zero before
            // distance is considered.
            if (!enabled || windowOpen || !onScreen || dead
                || float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f)
            {
                return 0f;
            }
            if (distance <= FullAlphaDistance)
            {
                return 1f;
            }
            if (distance >= MaximumDistance)
            {
                return 0f;
            }
            // For example, a distance of 27 gives 1 - 13/26 = 0.5.
            return 1f - (distance - FullAlphaDistance) / (MaximumDistance - FullAlphaDistance);
        }

        // Масштаб от высоты экрана относительно 1080, в пределах 0.8..1.5.
        public static float Scale(int screenHeight)
        {
            // 720 gives 0.667, clamped to 0.8. 1440 gives 1.333. 2160 gives 2, clamped to 1.5. A
            // height of zero or less gives 1.
            return screenHeight > 0 ? Math.Max(0.8f, Math.Min(1.5f, screenHeight / 1080f)) : 1f;
        }

        public static float ClampWidth(float width)
        {
            // NaN or infinite widths fall back to 210. For example, 500 becomes 320 and 80 becomes
            // 120.
            return !float.IsNaN(width) && !float.IsInfinity(width) ? Math.Max(MinimumWidth, Math.Min(MaximumWidth, width)) : DefaultWidth;
        }

        // Сверху вниз: имя, здоровье, выносливость, статус.
        public static UiHudLayout Layout(float width, float nameLine, float statusLine)
        {
            width = ClampWidth(width);
            float nameHeight = UiMetrics.Fit(nameLine, 16f);
            float statusHeight = UiMetrics.Fit(statusLine, 14f);
            float x = Pad;
            // Pad on both sides, so the minimum width of 120 leaves an inner width of 108.
            float innerWidth = width - 2f * Pad;
            float y = Pad;
            var layout = new UiHudLayout { Name = new UiRect(x, y, innerWidth, nameHeight) };
            y += nameHeight + Inner;
            layout.HealthBar = new UiRect(x, y, innerWidth, BarHeight);
            // The two bars sit 2 apart; the other blocks are separated by Inner.
            y += BarHeight + 2f;
            layout.StaminaBar = new UiRect(x, y, innerWidth, BarHeight);
            y += BarHeight + Inner;
            layout.Status = new UiRect(x, y, innerWidth, statusHeight);
            y += statusHeight + Pad;
            // The box starts at the origin and its height is the sum of all blocks and paddings.
            // Place positions it on screen later.
            layout.Box = new UiRect(0f, 0f, width, y);
            return layout;
        }

        // Экранные пиксели в координаты GUI: ось Y направлена вниз.
        public static bool ScreenToGui(float rawX, float rawY, int pixelWidth, int pixelHeight, int screenWidth, int screenHeight, out float guiX, out float guiY)
        {
            guiX = 0f;
            guiY = 0f;
            if (screenWidth <= 0 || screenHeight <= 0
                || float.IsNaN(rawX) || float.IsNaN(rawY) || float.IsInfinity(rawX) || float.IsInfinity(rawY))
            {
                return false;
            }
            // Converts from pixel size to logical screen size; a pixel dimension of zero or less
            // uses 1. For example, 3840 pixels on a 1920-wide screen gives 0.5.
            float scaleX = pixelWidth > 0 ? screenWidth / (float)pixelWidth : 1f;
            float scaleY = pixelHeight > 0 ? screenHeight / (float)pixelHeight : 1f;
            guiX = rawX * scaleX;
            // The raw Y is measured from the bottom, so it is subtracted from the screen height.
            guiY = screenHeight - rawY * scaleY;
            return true;
        }

        public static bool OnScreen(float depth, float guiX, float guiY, int screenWidth, int screenHeight)
        {
            // Depth must exceed 0.1. The strict comparisons also reject points lying exactly on a
            // screen edge.
            return depth > 0.1f && guiX > 0f && guiX < screenWidth && guiY > 0f && guiY < screenHeight;
        }

        // Над головой по центру, но не ближе Margin к краю экрана.
        public static UiRect Place(float headX, float headYTop, float width, float height, int screenWidth, int screenHeight)
        {
            if (screenWidth <= 0 || screenHeight <= 0
                || float.IsNaN(headX) || float.IsNaN(headYTop) || float.IsInfinity(headX) || float.IsInfinity(headYTop))
            {
                // Invalid input gives a box at the origin, with width and height clamped to be
                // non-negative.
                return new UiRect(0f, 0f, Math.Max(0f, width), Math.Max(0f, height));
            }
            // Math.Max is applied last, so on a screen narrower than width plus both margins the
            // left margin wins. For example, head x 1000 with width 210 gives x 895. The y value
            // puts the box's bottom edge Gap above the head top.
            float x = Math.Max(Margin, Math.Min(screenWidth - width - Margin, headX - width / 2f));
            float y = Math.Max(Margin, Math.Min(screenHeight - height - Margin, headYTop - height - Gap));
            return new UiRect(x, y, width, height);
        }
    }
}
