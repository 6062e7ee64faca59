using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Flanking by sector: when the opponents close enough to strike leave a
    /// wide stretch of nobody between them, the companion steps toward the
    /// middle of that stretch so that it keeps them all in front of it.
    /// </summary>
    public static class FlankRules
    {
        /// <summary>How close, in metres, before an opponent makes its bearing meaningful.</summary>
        public const float NearDistance = 4.5f;

        /// <summary>
        /// The smallest spread of the opponents (360 degrees less the widest
        /// stretch of nobody between them) worth stepping for.
        /// </summary>
        public const float MinSpreadDegrees = 110f;

        /// <summary>How far the companion steps to cover a sector.</summary>
        public const float StepMeters = 2.5f;

        /// <summary>The shortest gap between two accepted steps.</summary>
        public const float CooldownSeconds = 4f;

        /// <summary>The most bearings taken into account.</summary>
        public const int MaxOpponents = 8;

        /// <summary>
        /// For up to <paramref name="count"/> bearings (degrees): the bearing at
        /// the middle of the widest stretch of nobody, and the opponents' spread.
        /// Of two stretches within a degree of each other, the one nearer the
        /// commander's bearing wins. False when the spread is under
        /// <see cref="MinSpreadDegrees"/>. The bearings are normalized and sorted
        /// in place.
        /// </summary>
        public static bool TryStep(float[] bearings, int count, float commanderBearing, out float stepBearing, out float spread)
        {
            stepBearing = float.NaN;
            spread = 0f;
            if (bearings == null || count < 2)
            {
                return false;
            }

            // At most 8 bearings and never past the array's end; later ones are ignored.
            int n = Math.Min(Math.Min(count, bearings.Length), MaxOpponents);
            float[] b = bearings;
            for (int i = 0; i < n; i++)
            {
                // Any non-finite bearing rejects the whole set, though earlier entries are already
                // normalized in place.
                if (float.IsNaN(bearings[i]) || float.IsInfinity(bearings[i]))
                {
                    return false;
                }

                b[i] = Normalize(bearings[i]);
            }

            Array.Sort(b, 0, n);
            float best = -1f;
            float bestBearing = float.NaN;
            for (int i = 0; i < n; i++)
            {
                float start = b[i];
                // The last stretch wraps past 360 to the first. Example: 10, 100, 200 give
                // stretches 90, 100 and 170; the widest is centred on 285, spread 190, so the step
                // goes toward 285.
                float width = (i + 1 < n ? b[i + 1] : b[0] + 360f) - start;
                float point = Normalize(start + width * 0.5f);
                // To win outright a stretch must be more than a degree wider.
                bool better = width > best + 1f;
                if (!better && Math.Abs(width - best) <= 1f && !float.IsNaN(commanderBearing)
                    && !float.IsInfinity(commanderBearing))
                {
                    // Within a degree of the best so far: prefer the stretch
                    // nearer the commander's bearing.
                    better = AngleBetween(point, commanderBearing) < AngleBetween(bestBearing, commanderBearing);
                }

                if (better)
                {
                    // Max keeps best at the widest width even when a slightly narrower stretch
                    // wins on the commander's bearing, so spread comes from the widest.
                    best = Math.Max(best, width);
                    bestBearing = point;
                }
            }

            spread = 360f - best;
            if (spread < MinSpreadDegrees)
            {
                return false;
            }

            stepBearing = bestBearing;
            return true;
        }

        /// <summary>
        /// C# % keeps the sign, so -30 becomes 330 only after adding 360; 720 becomes 0.
        /// </summary>
        public static float Normalize(float degrees)
        {
            float d = degrees % 360f;
            return d < 0f ? d + 360f : d;
        }

        /// <summary>The smaller of the two angles between, in degrees.</summary>
        public static float AngleBetween(float a, float b)
        {
            // Example: 350 and 10 are 20 apart, not 340.
            float d = Math.Abs(Normalize(a) - Normalize(b));
            return d > 180f ? 360f - d : d;
        }
    }

    /// <summary>
    /// Whether the companion has been closing on its target for a while without
    /// getting any closer. Progress resets the clock; a different target or a
    /// gap in the feed restarts it. A given-up target is ignored for
    /// <see cref="IgnoreSeconds"/>.
    /// </summary>
    public sealed class ChaseWatch
    {
        public const float ProgressMeters = 1f;
        public const float PatienceSeconds = 6f;
        public const float IgnoreSeconds = 20f;

        /// <summary>A gap between observations longer than this restarts the watch.</summary>
        public const float MaxGapSeconds = 1f;

        private float best = float.MaxValue;
        private int id;
        private float progressAt;
        private float lastAt = -1000f;

        // Targets given up on recently: four slots, reused in a ring, each
        // with its own expiry.
        private readonly int[] ignored = new int[4];
        private readonly float[] ignoredUntil = new float[4];
        private int ignoredNext;

        /// <summary>
        /// True exactly on the frame a pursuit is given up after going
        /// <see cref="PatienceSeconds"/> without closing by
        /// <see cref="ProgressMeters"/>; the target is then ignored for
        /// <see cref="IgnoreSeconds"/>. Exempt frames count as progress.
        /// </summary>
        public bool Observe(int targetId, float distance, float now, bool exempt)
        {
            // NaN input is skipped without touching lastAt.
            if (float.IsNaN(distance) || float.IsNaN(now))
            {
                return false;
            }

            // A new target or over 1 s since the last observation starts over; the first call is
            // always fresh because lastAt starts at -1000.
            bool fresh = targetId != id || now - lastAt > MaxGapSeconds;
            lastAt = now;

            if (fresh)
            {
                id = targetId;
                best = distance;
                progressAt = now;
                return false;
            }

            // Progress means at least 1 m below the best so far: with best 10, 9.5 is not
            // progress, 9 is.
            if (exempt || distance <= best - ProgressMeters)
            {
                if (distance < best)
                {
                    best = distance;
                }

                progressAt = now;
                return false;
            }

            // Example: last progress at 3 s, a frame at 9 s without closing gives up.
            if (now - progressAt < PatienceSeconds)
            {
                return false;
            }

            Ignore(targetId, now);
            // Clearing id makes the next observation start fresh.
            id = 0;
            best = float.MaxValue;

            return true;
        }

        public void Reset()
        {
            id = 0;
            best = float.MaxValue;
        }

        public void Ignore(int targetId, float now)
        {
            // A fifth given-up target overwrites the oldest slot, so at most four are ignored at
            // once.
            ignored[ignoredNext] = targetId;
            ignoredUntil[ignoredNext] = now + IgnoreSeconds;
            ignoredNext = (ignoredNext + 1) % ignored.Length;
        }

        public bool Ignored(int targetId, float now)
        {
            for (int i = 0; i < ignored.Length; i++)
            {
                // Id 0 is never ignored; the ignore ends at ignoredUntil itself.
                if (ignored[i] == targetId && targetId != 0 && now < ignoredUntil[i])
                {
                    return true;
                }
            }

            return false;
        }
    }
}
