/*
 * Holds one immutable set of time budgets, in milliseconds per frame and per second, with a
 * throttle switch. Create replaces non-finite input with the default and clamps everything else to
 * fixed bounds, so the stored values are always finite and in range. The Micros properties give
 * the same budgets as whole microseconds. Default skips clamping and uses the defaults directly,
 * which already lie within the bounds.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Per-frame and per-second time budgets, clamped to sane ranges.</summary>
    public sealed class PerfBudgetSettings
    {
        public const double DefaultFrameBudgetMs = 2.0;
        public const double MinFrameBudgetMs = 0.25;
        public const double MaxFrameBudgetMs = 50.0;
        public const double DefaultSecondBudgetMs = 60.0;
        public const double MinSecondBudgetMs = 1.0;
        public const double MaxSecondBudgetMs = 1000.0;
        public const double WindowSeconds = 1.0;
        public const double EnterRatio = 1.0;
        public const double ExitRatio = 0.7;
        public const int EnterWindows = 2;
        public const int ExitWindows = 3;
        public const int SmoothingWindows = 4;
        public const int FrameOverLimit = 3;
        public const int RecoveryWindows = 30;
        public const long MinDeferrableMicros = 200L;

        public double FrameBudgetMs { get; }
        public double SecondBudgetMs { get; }
        public bool ThrottleEnabled { get; }

        /// <summary>
        /// The conversion truncates: 2.0 ms gives 2000, and 0.2509 ms gives 250.
        /// </summary>
        internal long FrameBudgetMicros { get { return (long)(FrameBudgetMs * 1000.0); } }
        internal long SecondBudgetMicros { get { return (long)(SecondBudgetMs * 1000.0); } }

        private PerfBudgetSettings(double frame, double second, bool throttle)
        {
            FrameBudgetMs = frame; SecondBudgetMs = second; ThrottleEnabled = throttle;
        }

        public static PerfBudgetSettings Create(double frameBudgetMs, double secondBudgetMs, bool throttleEnabled)
        {
            return new PerfBudgetSettings(
                Clamp(frameBudgetMs, DefaultFrameBudgetMs, MinFrameBudgetMs, MaxFrameBudgetMs),
                Clamp(secondBudgetMs, DefaultSecondBudgetMs, MinSecondBudgetMs, MaxSecondBudgetMs),
                throttleEnabled);
        }

        private static double Clamp(double value, double fallback, double min, double max)
        {
            // NaN or infinity gives the fallback; otherwise the value is clamped. A frame budget
            // of 100 becomes 50, 0.1 becomes 0.25, and NaN becomes 2.0.
            if (double.IsNaN(value) || double.IsInfinity(value)) { return fallback; }
            return Math.Max(min, Math.Min(max, value));
        }

        public static PerfBudgetSettings Default { get; } =
            new PerfBudgetSettings(DefaultFrameBudgetMs, DefaultSecondBudgetMs, true);
    }
}
