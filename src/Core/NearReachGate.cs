using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The gate for the near goal (within SampleMeters). The full A* is never run here; the
    // pure rules class classifies each sample. This class owns only the +-1.5 s hysteresis
    // both ways, the 1 Hz sample cap and the settled state while Sealed.
    public sealed class NearReachGate
    {
        public const float SampleSeconds = 1f;                // 1 Hz sample cap
        public const float EnterSeconds = 1.5f;               // +- 1.5 s, both ways
        public const float LeaveSeconds = 1.5f;
        public const float SampleMeters = 5.5f;               // nearer than this samples
        public const float ReleaseMeters = 8f;                // farther releases the state
        public const float SettleSeconds = 5f;
        public const float SettleMeters = 4.5f;
        public const float SettleExitMeters = 5.5f;
        public const float SettleMaxSpeed = 0.3f;
        // Age after which a sample counts as stale.
        public const float StaleSeconds = 3f;

        private NearReach state;
        private NearReach pending;
        private NearReach changedFrom;
        private NearReach changedTo;
        private float pendingSince = -1f;
        /// <summary>
        /// -1000 makes the first sample due at once after construction or Reset.
        /// </summary>
        private float nextSampleAt = -1000f;
        private float sealedSince = -1f;
        private bool settled;
        private bool changed;

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        public NearReach State => state;
        /// <summary>
        /// Both Sealed and Detour count as blocked.
        /// </summary>
        public bool Blocked => state != NearReach.Reachable;
        public bool Settled => settled;

        public float SealedFor(float now)
        {
            return state == NearReach.Sealed && sealedSince >= 0f && IsFinite(now)
                ? Math.Max(0f, now - sealedSince) : 0f;
        }

        public void Reset()
        {
            state = pending = changedFrom = changedTo = NearReach.Reachable;
            pendingSince = -1f;
            nextSampleAt = -1000f;
            sealedSince = -1f;
            settled = changed = false;
        }

        // far samples always release
        public static bool Beyond(float distance) => !IsFinite(distance) || distance < 0f || distance > ReleaseMeters;

        public bool SampleDue(float now, float distance)
        {
            return IsFinite(now) && IsFinite(distance) && distance >= 0f && distance <= SampleMeters && now >= nextSampleAt;
        }

        /// <summary>
        /// Pushes the next sample out without folding anything in, so pending hysteresis timers
        /// keep running.
        /// </summary>
        public void Defer(float now)
        {
            if (IsFinite(now)) nextSampleAt = now + SampleSeconds;
        }

        /// <summary>Fold one 1 Hz sample in. Returns true the frame it flips the public state,
        /// so the caller logs the transition once instead of polling the value.</summary>
        public bool Observe(float now, NearReach sample)
        {
            if (!IsFinite(now)) { Reset(); return false; }
            // Every folded sample, even one that changes nothing, restarts the 1 Hz cap.
            nextSampleAt = now + SampleSeconds;
            if (state == NearReach.Reachable)
            {
                // Entering needs an unbroken run of blocked samples; one Reachable sample restarts
                // it.
                if (sample == NearReach.Reachable) { pendingSince = -1f; return false; }
                // While entering, a switch between Sealed and Detour keeps the clock; the last
                // sample decides. Sealed at 0 s, then Detour at 1 s and at 2 s confirms Detour at
                // 2 s.
                if (pendingSince < 0f) pendingSince = now;
                pending = sample;
                // With samples exactly 1 s apart, the third blocked sample confirms (2 s >= 1.5
                // s).
                if (now - pendingSince < EnterSeconds) return false;
                Confirm(now, sample);
                return true;
            }
            if (sample == state) { pendingSince = -1f; return false; }
            // While blocked, a change of candidate restarts the leave clock, unlike entering.
            if (pendingSince < 0f || pending != sample)
            {
                pending = sample;
                pendingSince = now;
            }
            if (now - pendingSince < LeaveSeconds) return false;
            Confirm(now, sample);
            return true;
        }

        private void Confirm(float now, NearReach next)
        {
            changedFrom = state;
            changedTo = next;
            changed = true;
            state = next;
            pending = next;
            pendingSince = -1f;
            // Each confirmation into Sealed restarts the sealed time, so Detour to Sealed counts
            // from the new edge.
            sealedSince = next == NearReach.Sealed ? now : -1f;
            if (next != NearReach.Sealed) settled = false;
        }

        /// <summary>One edge per confirmation; reports which way.</summary>
        public bool TakeChange(out NearReach from, out NearReach to)
        {
            // Only the latest confirmation is held: two flips before one take report only the
            // second. From and to keep their old values after a take.
            from = changedFrom;
            to = changedTo;
            var took = changed;
            changed = false;
            return took;
        }

        /// <summary>Every frame, cheap: distance is the companion's already-measured
        /// horizontal distance. Settled once Sealed for SettleSeconds, near and slow;
        /// released beyond SettleExitMeters, or whenever a door owns the route.</summary>
        public void Step(float now, float distance, float speed, bool doorOwnsRoute)
        {
            // Settling exists only while Sealed and no door owns the route; anything else clears
            // it at once.
            if (!(state == NearReach.Sealed) || doorOwnsRoute || !IsFinite(now) || !IsFinite(distance))
            {
                settled = false;
                return;
            }
            if (settled)
            {
                // Exit at 5.5 m but entry below 4.5 m: at 5 m a settled state holds. Speed is not
                // checked once settled.
                if (distance >= SettleExitMeters) settled = false;
                return;
            }
            // Sealed at 10 s: settling is possible from 15 s, under 4.5 m and at no more than 0.3
            // m/s.
            if (now - sealedSince >= SettleSeconds && distance < SettleMeters
                && IsFinite(speed) && speed <= SettleMaxSpeed)
                settled = true;
        }
    }
}
