using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Recent clip reads for one attacker, kept between calls to AttackReadGuard.Judge.
    // The caller resets it per weapon.
    public sealed class ClipReadTrack
    {
        public const int Capacity = 64;

        readonly float[] at = new float[Capacity];
        readonly float[] value = new float[Capacity];
        int count;
        float firstJumpAt = float.NegativeInfinity;
        int jumps;

        // The per-second drop measured over the last window.
        public float Rate { get; internal set; } = float.NaN;

        // The reads so far are not yet trusted.
        public bool Suspect { get; internal set; }
        public bool IsUnreliable { get; internal set; }

        public int Jumps { get { return jumps; } }

        // Caller resets per weapon.
        public void Reset()
        {
            count = 0;
            jumps = 0;
            firstJumpAt = float.NegativeInfinity;
            Suspect = false;
            IsUnreliable = false;
            Rate = float.NaN;
            // Without clearing the cache, a Judge call with the same time and read right after
            // Reset would replay the verdict from before the reset.
            cachedNow = float.NaN;
            cachedRead = float.NaN;
        }

        // ---- Access for AttackReadGuard.Judge only ------------------------------------

        internal int Count { get { return count; } }
        internal float AtOf(int index) { return at[index]; }
        internal float ValueOf(int index) { return value[index]; }

        /// <summary>
        /// Drops samples only; the jump count, Suspect and the unreliable flag stay.
        /// </summary>
        internal void Clear() { count = 0; }

        // Drops the oldest sample when full.
        internal void Add(float now, float read)
        {
            if (count == Capacity)
            {
                // Keeps samples oldest first, which the window search in Judge depends on.
                Array.Copy(at, 1, at, 0, Capacity - 1);
                Array.Copy(value, 1, value, 0, Capacity - 1);
                count--;
            }
            at[count] = now; value[count] = read; count++;
        }

        // True when this jump should make the clip stop being trusted. A new burst resets
        // the count, so a one-off seek never condemns the weapon.
        internal bool NoteJump(float now)
        {
            // The window runs from the first jump of a burst. Jumps at 0, 1, 2 and 2.5 make the
            // fourth return true; a jump at 3.5 starts a new count.
            if (now - firstJumpAt > AttackReadGuard.JumpWindow) { firstJumpAt = now; jumps = 0; }
            jumps++;
            return jumps > AttackReadGuard.MaximumJumps;
        }

        internal bool TryCached(float now, float read, out ClipReadJudgement judgement)
        {
            judgement = cached;
            // Exact equality on both values. The NaN start never matches, so the first call always
            // judges fresh.
            return cachedNow == now && cachedRead == read;
        }

        internal void Cache(float now, float read, in ClipReadJudgement judgement)
        {
            cachedNow = now; cachedRead = read; cached = judgement;
        }

        float cachedNow = float.NaN;
        float cachedRead = float.NaN;
        ClipReadJudgement cached;
    }

    /// <summary>
    /// Decides whether a countdown read from the clip can be used as read, must be rescaled by its
    /// measured rate, or should be waited on or ignored.
    /// </summary>
    public static class AttackReadGuard
    {
        // A read at or below this counts as fired.
        public const float FiredSlack = 0.05f;

        // A read this far above where the previous one should have fallen counts as a jump.
        public const float JumpTolerance = 0.25f;

        // How far back the rate is measured.
        public const float SlopeWindow = 0.8f;

        // Below this, two reads disagreeing measure frame jitter rather than the clip.
        public const float MinimumSpan = 0.2f;

        // A measured per-second drop above this is calibrated rather than trusted as read;
        // above MaxRate the clip is unreliable.
        public const float ConsistentHigh = 1.5f;
        public const float MaxRate = 8f;

        // More jumps than this within JumpWindow seconds make the clip unreliable.
        public const int MaximumJumps = 3;
        public const float JumpWindow = 3f;

        // Older than this the window starts again.
        public const float StaleSeconds = 1f;

        // A read above this right after a jump is not trusted yet.
        public const float NoTimeToWait = 0.6f;

        // A first read above this is not trusted yet.
        public const float DistrustAbove = 4f;

        // The bound = UncertaintyBase + UncertaintyPerSecond * min(triggerIn, 3),
        // capped at UncertaintyCap.
        public const float UncertaintyBase = 0.04f;
        public const float UncertaintyPerSecond = 0.04f;
        public const float UncertaintyCap = 0.30f;

        public static ClipReadJudgement Judge(ClipReadTrack track, float now, float readIn)
        {
            var j = new ClipReadJudgement { Verdict = ClipReadVerdict.Trusted, TriggerIn = readIn, Rate = float.NaN };
            // Non-finite input passes the raw read back as Trusted, without caching or recording
            // it.
            if (track == null || !Finite(now) || !Finite(readIn)) return j;

            ClipReadJudgement cachedJudgement;
            if (track.TryCached(now, readIn, out cachedJudgement)) return cachedJudgement;

            j = JudgeFresh(track, now, readIn, j);
            track.Cache(now, readIn, in j);
            return j;
        }

        static ClipReadJudgement JudgeFresh(ClipReadTrack track, float now, float readIn, ClipReadJudgement j)
        {
            // Unreliable sticks until the caller resets the track.
            if (track.IsUnreliable) return Unreliable(j);
            // A fired read ends the cycle, so the next read starts a fresh window.
            if (readIn <= FiredSlack) { track.Clear(); track.Suspect = false; return j; }

            int n = track.Count;
            if (n > 0)
            {
                float lastAt = track.AtOf(n - 1);
                float lastRead = track.ValueOf(n - 1);
                // A clock that went backwards or a gap over a second discards the window instead
                // of measuring across it.
                if (now < lastAt || now - lastAt > StaleSeconds) { track.Clear(); track.Suspect = false; n = 0; }
                else if (readIn > lastRead - (now - lastAt) + JumpTolerance)
                {
                    j.Jumped = true;
                    if (track.NoteJump(now)) { track.IsUnreliable = true; return Unreliable(j); }
                    track.Clear();
                    track.Add(now, readIn);
                    track.Suspect = readIn > NoTimeToWait;
                    return track.Suspect ? Pending(j) : j;
                }
            }

            // Only the first sample of a window can be marked suspect on its size.
            if (n == 0) track.Suspect = readIn > DistrustAbove;
            track.Add(now, readIn);
            n = track.Count;

            // The oldest sample still inside the window.
            int oldest = n - 1;
            for (int i = 0; i < n - 1; i++)
                if (now - track.AtOf(i) <= SlopeWindow) { oldest = i; break; }

            float span = now - track.AtOf(oldest);
            // A span too short to measure leaves the verdict to Suspect alone.
            if (oldest >= n - 1 || span < MinimumSpan) return track.Suspect ? Pending(j) : j;

            // Example: 3.0 at t=0 and 1.0 at t=0.5 give rate 4, TriggerIn 0.25 and uncertainty
            // 0.04 + 0.04 * 0.25 = 0.05.
            float rate = (track.ValueOf(oldest) - readIn) / span;
            j.Rate = rate; track.Rate = rate;
            if (!Finite(rate) || rate > MaxRate) { track.IsUnreliable = true; return Unreliable(j); }

            track.Suspect = false;
            // A slow or negative rate keeps the read as it is.
            if (rate <= ConsistentHigh) return j;

            j.Verdict = ClipReadVerdict.Calibrated;
            j.TriggerIn = readIn / rate;
            j.Uncertainty = Math.Min(UncertaintyCap,
                UncertaintyBase + UncertaintyPerSecond * Math.Min(3f, j.TriggerIn));
            return j;
        }

        static ClipReadJudgement Pending(ClipReadJudgement j) { j.Verdict = ClipReadVerdict.Pending; j.TriggerIn = float.NaN; return j; }
        static ClipReadJudgement Unreliable(ClipReadJudgement j) { j.Verdict = ClipReadVerdict.Unreliable; j.TriggerIn = float.NaN; return j; }

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
