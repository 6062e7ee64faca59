using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    // Pure decisions for the assisted style: the prepare gate, the attempt clock, and the
    // inventory invariant. Kept free of game types.
    public static class DeathMissionRules
    {
        /// <summary>
        /// Each attempt gets fifteen minutes of world time.
        /// </summary>
        public const double AttemptSeconds = 900d;
        public const float ArrivalMeters = 6f;
        public const float WaypointArrivalMeters = 5f;
        public const float PickupReachMeters = 2f;
        // Streak of empty finds (all listed stacks despawned or taken) before the expedition
        // admits the gear is gone and stops pretending.
        public const int EmptyScansToGiveUp = 3;
        public const float ScanRadius = 14f;
        public const float StallSeconds = 25f;
        public const float StallProgressMeters = 1f;

        // True when both pools stand at or above the configured readiness fraction. Never true
        // with non-finite readings, so a frame that cannot read the pools simply waits.
        public static bool PrepareReady(float healthFraction, float staminaFraction,
            float minHealth, float minStamina)
        {
            return Finite(healthFraction) && Finite(staminaFraction) &&
                healthFraction >= minHealth && staminaFraction >= minStamina;
        }

        // The clock is measured in world seconds; strictly greater, so the limit itself still runs.
        public static bool TimedOut(double nowWorldSeconds, double startedWorldSeconds)
        {
            // Started 100, now 1000 gives exactly 900 and still runs. Now 1000.5 times out. A
            // non-finite clock never times out.
            return Finite(nowWorldSeconds) && Finite(startedWorldSeconds) &&
                nowWorldSeconds - startedWorldSeconds > AttemptSeconds;
        }

        public static bool Arrived(float distanceToSite)
        {
            return Finite(distanceToSite) && distanceToSite <= ArrivalMeters;
        }

        /// <summary>
        /// Recovered status alone is not enough. Something must have been picked, nothing may
        /// remain, and the phase must be Pickup or Return.
        /// </summary>
        public static bool ContinuesAfterRecovered(DeathMissionPhase phase, DeathIncidentStatus status,
            int remainingUnits, int pickedUnits)
        {
            return status == DeathIncidentStatus.Recovered && remainingUnits == 0 && pickedUnits > 0 &&
                (phase == DeathMissionPhase.Pickup || phase == DeathMissionPhase.Return);
        }

        // The hard rule the companion is shown while picking items up: nothing raises the carry
        // weight above the critical limit.
        public static bool CanTakeStack(int stack, int outstanding, bool fitsInventory, float weightAfter)
        {
            // The stack may not exceed what is still owed, and 300 is the carry cap.
            return stack >= 1 && stack <= outstanding && fitsInventory &&
                Finite(weightAfter) && weightAfter <= 300f;
        }

        // What the game host now says about a transfer: the carried amount from its own
        // arithmetic. Zero on anything odd means "nothing counts".
        public static bool CompletePickup(bool accepted, int stack, int before, int after, out int received)
        {
            // The subtraction is widened to long so extreme counts cannot overflow. Before 10,
            // after 15, stack 5 gives received 5 and true. After 13 gives received 3 but false.
            var delta = (long)after - before;
            received = delta > 0 && delta <= int.MaxValue ? (int)delta : 0;
            return accepted && stack >= 1 && before >= 0 && after >= 0 && delta == stack;
        }

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }

    // Tracks progress toward the remembered site: as long as the best distance still improves,
    // the attempt is advancing. Each window without progress counts as a stall.
    public sealed class DeathStallTracker
    {
        /// <summary>
        /// With 25-second windows, three windows without 1 m of progress (about 75 s) end the
        /// attempt.
        /// </summary>
        public const int MaximumStalls = 3;
        public int Stalls { get; private set; }
        double windowStart;
        float best;
        bool started;

        public void Reset() { started = false; Stalls = 0; }

        // Feed one distance sample. The return value is true once the strike limit is reached.
        // Non-finite input ends the attempt at once.
        public bool Observe(double nowSeconds, float distance)
        {
            if (double.IsNaN(nowSeconds) || float.IsNaN(distance) || float.IsInfinity(distance)) return true;
            if (!started)
            {
                started = true;
                windowStart = nowSeconds;
                best = distance;
                Stalls = 0;
                return false;
            }
            // The distance must improve by at least 1 m on the best so far. Best 40 to 39 resets
            // the window, but 39.5 does not.
            if (distance <= best - DeathMissionRules.StallProgressMeters)
            {
                best = distance;
                windowStart = nowSeconds;
                Stalls = 0;
                return false;
            }
            if (nowSeconds - windowStart >= DeathMissionRules.StallSeconds)
            {
                Stalls++;
                windowStart = nowSeconds;
                // Sub-metre gains are still banked, so the next window measures from the new best.
                best = Math.Min(best, distance);
                return Stalls >= MaximumStalls;
            }
            return false;
        }
    }
}
