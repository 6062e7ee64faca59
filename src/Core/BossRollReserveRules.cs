namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Decides whether a reserve should be held while no swing fits, with anti-thrash release timing.
    /// </summary>
    public static class BossRollReserveRules
    {
        /// <remarks>Hold time is an anti-thrash safeguard for repeated attack warnings, not an attack-completion proof.</remarks>
        public const float MaximumHoldSeconds = 1.5f;
        public const float ReleaseSeconds = 4f;
        public const float BossReachMeters = 12f;

        /// <remarks>
        /// Hold and release timers are anti-thrash policy only.
        /// </remarks>
        public static bool Hold(float now, bool judged, int swingsThatFit,
            ref float holdSince, ref float releasedUntil)
        {
            // A non-finite clock never holds, and both timers are left untouched.
            if (!Finite(now)) return false;
            // A fitting swing or an unjudged state ends the current hold. It does not shorten a
            // release window already running.
            if (!judged || swingsThatFit >= 1) { holdSince = -1f; return false; }
            // While a release window runs, no new hold starts.
            if (now < releasedUntil) return false;
            // A hold restarts when the clock has moved backwards.
            if (holdSince < 0f || now < holdSince) holdSince = now;
            // Example: a hold that starts at 10.0 ends at 11.5 and sets releasedUntil to 15.5. So
            // holds last at most 1.5 s, separated by at least 4 s.
            if (now - holdSince >= MaximumHoldSeconds)
            {
                releasedUntil = now + ReleaseSeconds;
                holdSince = -1f;
                return false;
            }
            return true;
        }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
