using System;

namespace Altarex.Valheim.LivingCompanion.Core {
    /// <summary>
    /// Release valves for the yield-priority gate.
    /// </summary>
    public static class YieldPriorityGateRules {
        public const double StallSeconds = 25d;
        public const double StallWindowSeconds = 20d;
        public const double StallReachMetres = 6d;

        /// <summary>A loose cannot be held for a swing that never comes, and a stalled search neither.</summary>
        public static YieldBypassReason Bypass(bool terminalStatus, double now, double stallWindowEnds, double looseDistance) {
            // Terminal status wins over a stall.
            if (terminalStatus) return YieldBypassReason.Terminal;
            // A stall bypass needs the window still open and the loose item within 6 metres. A NaN
            // or negative distance gives no bypass.
            return now < stallWindowEnds && !double.IsNaN(looseDistance) && looseDistance >= 0d
                && looseDistance <= StallReachMetres ? YieldBypassReason.Stall : YieldBypassReason.None;
        }

        public static bool Stalled(double now, double lastProgressAt) {
            // Strictly more than 25 seconds without progress; exactly 25 is not yet stalled.
            return now - lastProgressAt > StallSeconds;
        }

        /// <summary>
        /// What the requested amount still has to reach: the portion remainder, or the open
        /// goal's outstanding amount when that is larger.
        /// </summary>
        public static int OrderRemainder(int portionRemainder, bool goalOpenForItem, int goalTarget,
            int goalHarvested) {
            var remaining = Math.Max(0, portionRemainder);
            if (!goalOpenForItem || goalTarget <= 0) return remaining;
            // Long arithmetic keeps the subtraction from overflowing. For example, portion 3,
            // target 10 and harvested 4 give 6.
            var toGo = (long)goalTarget - Math.Max(0, goalHarvested);
            // The larger amount is clamped back into int range.
            return (int)Math.Max(remaining, Math.Min(toGo, int.MaxValue));
        }

        public static string Name(YieldBypassReason reason) {
            switch (reason) {
                case YieldBypassReason.Terminal: return "terminal";
                case YieldBypassReason.Stall: return "stall";
                default: return "none";
            }
        }
    }
}
