/*
 * Clamps a configured checkpoint interval and decides when a soul checkpoint is due. Safe combines
 * the readiness conditions, Due applies that gate before the cadence test, and CadenceElapsed is
 * the same cadence test without the gate. A negative last time means no attempt has been recorded
 * yet, so the first checkpoint is due at once.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    public static class SoulCheckpointRules
    {
        public const float DefaultSeconds = 120f;
        public const float MinimumSeconds = 30f;
        public const float MaximumSeconds = 900f;
        public const float FirstCheckpointSeconds = 15f;

        /// <summary>
        /// NaN or infinity falls back to DefaultSeconds, and finite values are held within 30 to
        /// 900. For example, 10 becomes 30, 2000 becomes 900 and 45 stays 45.
        /// </summary>
        public static float Clamp(float seconds)
        {
            return float.IsNaN(seconds) || float.IsInfinity(seconds)
                ? DefaultSeconds
                : Math.Max(MinimumSeconds, Math.Min(MaximumSeconds, seconds));
        }

        public static bool CadenceElapsed(double nowSeconds, double lastSeconds, float intervalSeconds)
        {
            return !double.IsNaN(nowSeconds) && !double.IsNaN(lastSeconds) &&
                   (lastSeconds < 0d || nowSeconds - lastSeconds >= Clamp(intervalSeconds));
        }

        public static bool Safe(bool owner, bool alive, bool stateReady, bool persistenceError,
            bool survivalFailed, bool skillsReady, bool singlePlayer)
        {
            return owner && alive && stateReady && !persistenceError && !survivalFailed && skillsReady && singlePlayer;
        }

        /// <summary>
        /// Whether a due checkpoint may be taken on this frame. The cadence clock records the last actual attempt;
        /// a transient refusal is retried later without changing the configured interval.
        /// </summary>
        public static bool Due(double nowSeconds, double lastSeconds, float intervalSeconds, bool safe)
        {
            // A refusal leaves lastSeconds as it is, so the checkpoint is due again on the next
            // safe frame. For example, with last 100 and an interval of 120, a call at 219 gives
            // 119 < 120 and the checkpoint is not due, while a call at 220 is due.
            if (!safe || double.IsNaN(nowSeconds) || double.IsNaN(lastSeconds))
            {
                return false;
            }
            return lastSeconds < 0d || nowSeconds - lastSeconds >= Clamp(intervalSeconds);
        }
    }
}
