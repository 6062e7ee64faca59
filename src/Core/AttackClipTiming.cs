namespace Altarex.Valheim.LivingCompanion.Core
{
    // A point where the clip's playback speed changes. Factor is the speed from that
    // moment on.
    public struct ClipSpeedChange
    {
        public float Time;
        public float Factor;

        public ClipSpeedChange(float time, float factor)
        {
            Time = time;
            Factor = factor;
        }
    }

    /// <summary>
    /// Turns clip-time distances into animator seconds, allowing for speed changes recorded partway
    /// through a clip.
    /// </summary>
    public static class AttackClipTiming
    {
        // A change this close after the current clip time is treated as already applied.
        public const float EventSlack = 0.001f;

        // Below this an animator speed is treated as unset rather than as a real speed.
        public const float MinimumAnimatorSpeed = 0.01f;

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        // An unset or non-finite speed reads as normal speed.
        public static float AnimatorSpeed(float speed)
        {
            // The negated compare also sends negative speeds to 1: 0.005 and -2 both read as 1,
            // and 0.5 stays 0.5.
            if (!Finite(speed) || !(speed >= MinimumAnimatorSpeed)) return 1f;
            return speed;
        }

        // The clip with the largest valid weight, or -1 when none has one.
        public static int PickClip(float[] weights, int count)
        {
            if (weights == null) return -1;
            int pick = -1;
            float best = -1f;
            for (int i = 0; i < count && i < weights.Length; i++)
            {
                float w = weights[i];
                if (!Finite(w) || w < 0f) continue;
                // Strictly greater, so ties keep the earliest clip. Because best starts at -1, a
                // weight of exactly zero can still be picked.
                if (w > best) { pick = i; best = w; }
            }
            return pick;
        }

        // The next un-passed trigger; falls back to the last one once all have passed.
        public static float NextTrigger(float[] triggers, float clipTime)
        {
            // Assumes triggers ascend, since the first one past clipTime + EventSlack wins. An
            // empty or null list gives NaN.
            if (triggers == null || triggers.Length == 0) return float.NaN;
            for (int i = 0; i < triggers.Length; i++)
            {
                if (triggers[i] > clipTime + EventSlack) return triggers[i];
            }
            // This fallback is not ahead of clipTime, so SecondsBetween gives a gap of zero or
            // less for it.
            return triggers[triggers.Length - 1];
        }

        // Insertion sort by time. Stable, so two changes at one time keep their recorded order.
        public static void Order(ClipSpeedChange[] changes)
        {
            if (changes == null) return;
            for (int i = 1; i < changes.Length; i++)
            {
                ClipSpeedChange c = changes[i];
                int j = i - 1;
                while (j >= 0 && changes[j].Time > c.Time)
                {
                    changes[j + 1] = changes[j];
                    j--;
                }
                changes[j + 1] = c;
            }
        }

        // How many animator seconds pass while the clip's timer travels from clipTime to
        // eventTime. A change at or before clipTime is already inside speedNow; later ones
        // are walked in order, stopping at the first one at or past eventTime.
        public static float SecondsBetween(
            float clipTime, float eventTime, float stateScale, float speedNow, ClipSpeedChange[] changes)
        {
            // A non-finite or unset speed collapses to normal speed.
            float speed = AnimatorSpeed(speedNow);

            if (eventTime <= clipTime)
            {
                // The event is already behind: report the non-positive gap.
                return (eventTime - clipTime) * stateScale / speed;
            }

            float seconds = 0f;
            float cursor = clipTime;
            if (changes != null)
            {
                for (int i = 0; i < changes.Length; i++)
                {
                    float at = changes[i].Time;
                    if (!Finite(at)) continue;
                    // The break below relies on changes already being sorted with Order. An
                    // unsorted list can stop before later changes are reached.
                    if (at <= clipTime + EventSlack) continue; // already in speedNow
                    if (at >= eventTime) break;

                    seconds += (at - cursor) / speed;
                    cursor = at;
                    speed = AnimatorSpeed(changes[i].Factor);
                }
            }

            // Example: clipTime 0, eventTime 1, scale 1, speedNow 1 and a change to 2 at 0.5 gives
            // 0.5/1 + 0.5/2 = 0.75.
            seconds += (eventTime - cursor) / speed;
            return seconds * stateScale;
        }
    }
}
