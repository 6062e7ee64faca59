/*
 * Gathers per-category timing samples and turns them into a throttle level from 0 to 3 that
 * stretches the intervals of deferrable work. Record is the only input. Each sample updates
 * lifetime statistics, the open frame's buckets and the open window's per-category sums. When a
 * sample's time crosses a window boundary, AdvanceClock commits the open frame, folds the window
 * into one total and passes it to Evaluate. Evaluate averages the last four totals and steps the
 * level with streak-based hysteresis and a forced step-down. Callers read the level back through
 * Multiplier and ScaleInterval, and diagnostics through GetStats and the counters.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Global, bounded timing model for the companion's periodic work.
    ///
    /// Time is supplied by the caller, so the model stays free of engine calls.  Samples are grouped into closed one-second windows; consecutive idle
    /// seconds are evaluated one at a time (up to a bound), so a pause cannot skip the hysteresis state machine.  Throttling only scales the caller's
    /// base interval, and only for categories whose multiplier ceiling is above one.
    /// </summary>
    public sealed class CompanionPerfBudget
    {
        /// <summary>
        /// Sizes every per-category array; Record and GetStats ignore any category whose byte value
        /// is 9 or more.
        /// </summary>
        public const int CategoryCount = 9;
        /// <summary>
        /// Only the newest 32 samples per category are kept, and they are what the 95th percentile
        /// is computed from.
        /// </summary>
        public const int RingSize = 32;
        /// <summary>
        /// When all 8 slots hold actors, a new actor replaces the one seen least recently.
        /// </summary>
        public const int MaxActors = 8;
        /// <summary>
        /// The multiplier is 2 raised to the level, so it is at most 8 before the per-category
        /// ceiling applies.
        /// </summary>
        public const int MaximumLevel = 3;
        /// <summary>
        /// Samples are clamped to 10 s, which keeps the later cast to int exact.
        /// </summary>
        public const int MaxSampleMicros = 10000000;
        /// <summary>
        /// A long pause yields at most 8 empty windows after the window that holds data.
        /// </summary>
        public const int MaxIdleWindows = 8;
        public const double ActiveActorSeconds = 5.0;
        /// <summary>
        /// Each sample moves the average 10% of the way toward it; an average of 2 ms followed by a
        /// 12 ms sample becomes 3 ms.
        /// </summary>
        public const double EmaAlpha = 0.1;

        private readonly PerfBudgetSettings settings;
        private readonly long[] count = new long[CategoryCount];
        private readonly double[] ema = new double[CategoryCount];
        private readonly int[] max = new int[CategoryCount];
        /// <summary>
        /// Flattened per-category rings: a category's slot k is at index category * 32 + k.
        /// </summary>
        private readonly int[] ring = new int[CategoryCount * RingSize];
        private readonly int[] ringWrite = new int[CategoryCount];
        private readonly int[] ringCount = new int[CategoryCount];
        private readonly long[] throttled = new long[CategoryCount];
        /// <summary>
        /// Microseconds per category in the open window; cleared every time a window closes or the
        /// clock goes backwards.
        /// </summary>
        private readonly long[] windowMicros = new long[CategoryCount];
        /// <summary>
        /// Reused by GetStats to sort ring samples without allocating.
        /// </summary>
        private readonly int[] scratch = new int[RingSize];
        /// <summary>
        /// Totals of up to the last four evaluated windows; their average is the smoothed value
        /// that drives the level.
        /// </summary>
        private readonly long[] recent = new long[4];
        private readonly int[] actorIds = new int[MaxActors];
        private readonly double[] actorSeen = new double[MaxActors];

        private bool clockStarted;
        /// <summary>
        /// True while samples for currentFrame are open and not yet folded into the window's frame
        /// counts.
        /// </summary>
        private bool frameValid;
        private double windowStart;
        private int currentFrame;
        private int windowFrames;
        private int windowOverFrames;
        /// <summary>
        /// Frame buckets: executor time, time from nested categories, and everything else, summed
        /// per frame by Record.
        /// </summary>
        private long frameExecutor;
        private long frameNested;
        private long frameOther;

        /// <summary>
        /// Throttle level, kept between 0 and MaximumLevel; it changes only in Evaluate and
        /// ChangeLevel.
        /// </summary>
        private int level;
        /// <summary>
        /// Counts consecutive over-budget windows that also had deferrable work; two in a row raise
        /// the level.
        /// </summary>
        private int overStreak;
        /// <summary>
        /// Counts consecutive calm windows; three in a row lower the level.
        /// </summary>
        private int calmStreak;
        /// <summary>
        /// Grows every evaluated window and is reset by any level change; reaching 30 forces a step
        /// down.
        /// </summary>
        private int windowsSinceChange;
        private long windows;
        private long overWindows;
        private long levelChanges;
        private long forcedRecoveries;
        private long lastWindowMicros;
        private long lastSmoothedMicros;
        private int recentCount;
        private int recentWrite;
        private int lastWindowFrames;
        private int lastWindowOverFrames;

        public CompanionPerfBudget()
            : this(PerfBudgetSettings.Default)
        {
        }

        public CompanionPerfBudget(PerfBudgetSettings settings)
        {
            // A null settings object throws, so settings is never null afterwards.
            this.settings = settings ?? throw new ArgumentNullException("settings");
        }

        public PerfBudgetSettings Settings
        {
            get { return settings; }
        }

        public int Level
        {
            get { return level; }
        }

        public long Windows
        {
            get { return windows; }
        }

        public long OverWindows
        {
            get { return overWindows; }
        }

        public long LevelChanges
        {
            get { return levelChanges; }
        }

        public long ForcedRecoveries
        {
            get { return forcedRecoveries; }
        }

        public double LastWindowMs
        {
            get { return lastWindowMicros / 1000.0; }
        }

        public double SmoothedMs
        {
            get { return lastSmoothedMicros / 1000.0; }
        }

        public int LastWindowFrames
        {
            get { return lastWindowFrames; }
        }

        public int LastWindowOverFrames
        {
            get { return lastWindowOverFrames; }
        }

        public static bool IsCritical(PerfCategory category)
        {
            // Categories with a ceiling of 1 count as critical; they are excluded from deferrable
            // time and never scaled.
            return MaxMultiplier(category) <= 1;
        }

        public static bool IsNested(PerfCategory category)
        {
            // Time from these categories is not added to executor time; per frame and per window,
            // the larger of the two is used.
            return category == PerfCategory.Combat
                || category == PerfCategory.Navigation
                || category == PerfCategory.Perception
                || category == PerfCategory.ForageScan
                || category == PerfCategory.PlaceObserver;
        }

        /// <summary>A category's maximum cadence multiplier.  Categories with a ceiling of one are critical and never stretched.</summary>
        public static int MaxMultiplier(PerfCategory category)
        {
            switch (category)
            {
                case PerfCategory.PlaceObserver:
                    return 8;
                case PerfCategory.ForageScan:
                    return 4;
                case PerfCategory.Status:
                    return 4;
                // Every other category, including values outside the enum, gets 1 and is therefore
                // critical.
                default:
                    return 1;
            }
        }

        /// <summary>The active power-of-two multiplier, clamped by the category's safety ceiling.</summary>
        public int Multiplier(PerfCategory category)
        {
            // With throttling off or level 0, every category runs at its base cadence.
            if (!settings.ThrottleEnabled || level <= 0)
            {
                return 1;
            }
            int cap = MaxMultiplier(category);
            if (cap <= 1)
            {
                return 1;
            }
            // Level 1 gives 2, level 2 gives 4, level 3 gives 8. The ceiling then clamps it, so
            // ForageScan and Status stay at 4 while PlaceObserver reaches 8.
            int candidate = 1 << level;
            return candidate < cap ? candidate : cap;
        }

        /// <summary>Scale an existing invariant interval.  Invalid base values are returned unchanged.</summary>
        public float ScaleInterval(PerfCategory category, float baseInterval)
        {
            int factor = Multiplier(category);
            // NaN, infinite, zero or negative intervals come back untouched and are not counted as
            // throttled.
            if (factor <= 1 || float.IsNaN(baseInterval) || float.IsInfinity(baseInterval) || baseInterval <= 0f)
            {
                return baseInterval;
            }
            // Only the three categories with a ceiling above 1 get here, so the index is always
            // one of theirs. The counter counts scaled calls, not skipped work. For example,
            // ForageScan at level 2 turns 0.5 into 2.0.
            throttled[(byte)category]++;
            return baseInterval * factor;
        }

        public void Record(PerfCategory category, double now, int frame, long micros, int actor = 0)
        {
            int c = (byte)category;
            // Samples with an out-of-range category or an unusable time are dropped before they
            // touch any state.
            if (c >= CategoryCount || double.IsNaN(now) || double.IsInfinity(now) || now < 0.0)
            {
                return;
            }
            if (micros < 0L)
            {
                micros = 0L;
            }
            else if (micros > MaxSampleMicros)
            {
                micros = MaxSampleMicros;
            }
            // The clock advances before the frame check. A closing window therefore commits the
            // previous frame into itself, and this sample opens a frame in the new window.
            AdvanceClock(now);
            // Any change of frame number, forward or back, closes the open frame. A frame split by
            // a window close continues as a new frame in the next window.
            if (!frameValid || frame != currentFrame)
            {
                CommitFrame();
                currentFrame = frame;
                frameValid = true;
            }

            int bounded = (int)micros;
            count[c]++;
            double ms = bounded / 1000.0;
            // The first sample seeds the average directly, so it does not start from zero.
            ema[c] = count[c] == 1L ? ms : ema[c] + EmaAlpha * (ms - ema[c]);
            if (bounded > max[c])
            {
                max[c] = bounded;
            }
            // Overwrites the oldest slot once 32 samples are stored; ringCount stops at 32.
            ring[c * RingSize + ringWrite[c]] = bounded;
            ringWrite[c] = (ringWrite[c] + 1) % RingSize;
            if (ringCount[c] < RingSize)
            {
                ringCount[c]++;
            }
            windowMicros[c] += bounded;

            if (category == PerfCategory.Executor)
            {
                frameExecutor += bounded;
            }
            else if (IsNested(category))
            {
                frameNested += bounded;
            }
            else
            {
                frameOther += bounded;
            }
            // Actor id 0 means no actor and is never tracked.
            if (actor != 0)
            {
                NoteActor(actor, now);
            }
        }

        public int ActiveActors(double now)
        {
            int active = 0;
            for (int i = 0; i < MaxActors; i++)
            {
                // Entries dated later than now, which happens after the caller's clock goes
                // backwards, are not counted.
                if (actorIds[i] != 0 && now >= actorSeen[i] && now - actorSeen[i] <= ActiveActorSeconds)
                {
                    active++;
                }
            }
            return active;
        }

        public void GetStats(PerfCategory category, out PerfCategoryStats stats)
        {
            int c = (byte)category;
            // An out-of-range category yields all-zero statistics.
            stats = default(PerfCategoryStats);
            if (c >= CategoryCount)
            {
                return;
            }
            stats.Count = count[c];
            // AvgMs is the exponential average, not an arithmetic mean.
            stats.AvgMs = ema[c];
            // MaxMs is the largest clamped sample since construction or the last Reset.
            stats.MaxMs = max[c] / 1000.0;
            stats.Throttled = throttled[c];
            stats.Multiplier = Multiplier(category);
            int n = ringCount[c];
            if (n == 0)
            {
                return;
            }
            // Until the ring wraps, samples sit at slots 0 to n-1. After it wraps, all 32 slots
            // are valid, so order does not matter before sorting.
            for (int i = 0; i < n; i++)
            {
                scratch[i] = ring[c * RingSize + i];
            }
            // Insertion sort over at most 32 values, done in place in scratch.
            for (int i = 1; i < n; i++)
            {
                int value = scratch[i];
                int j = i - 1;
                for (; j >= 0 && scratch[j] > value; j--)
                {
                    scratch[j + 1] = scratch[j];
                }
                scratch[j + 1] = value;
            }
            // Nearest-rank percentile: n = 32 gives ceil(30.4) - 1 = 30, the second-largest
            // sample; n = 10 gives index 9, the maximum; n = 1 gives index 0.
            int rank = (int)Math.Ceiling(0.95 * n) - 1;
            if (rank < 0)
            {
                rank = 0;
            }
            else if (rank >= n)
            {
                rank = n - 1;
            }
            stats.P95Ms = scratch[rank] / 1000.0;
        }

        public long TotalThrottled()
        {
            long total = 0L;
            for (int i = 0; i < CategoryCount; i++)
            {
                total += throttled[i];
            }
            return total;
        }

        public void Reset()
        {
            // Returns everything to its constructed state, including level, actors and the clock;
            // only settings are kept.
            Array.Clear(count, 0, count.Length);
            Array.Clear(ema, 0, ema.Length);
            Array.Clear(max, 0, max.Length);
            Array.Clear(ring, 0, ring.Length);
            Array.Clear(ringWrite, 0, ringWrite.Length);
            Array.Clear(ringCount, 0, ringCount.Length);
            Array.Clear(throttled, 0, throttled.Length);
            Array.Clear(windowMicros, 0, windowMicros.Length);
            Array.Clear(actorIds, 0, actorIds.Length);
            Array.Clear(actorSeen, 0, actorSeen.Length);
            clockStarted = false;
            frameValid = false;
            windowStart = 0.0;
            currentFrame = 0;
            windowFrames = 0;
            windowOverFrames = 0;
            frameExecutor = 0L;
            frameNested = 0L;
            frameOther = 0L;
            level = 0;
            overStreak = 0;
            calmStreak = 0;
            windowsSinceChange = 0;
            windows = 0L;
            overWindows = 0L;
            levelChanges = 0L;
            forcedRecoveries = 0L;
            lastWindowMicros = 0L;
            lastSmoothedMicros = 0L;
            lastWindowFrames = 0;
            lastWindowOverFrames = 0;
            Array.Clear(recent, 0, recent.Length);
            recentCount = 0;
            recentWrite = 0;
        }

        public long Fingerprint()
        {
            // Folds the level, counters, streaks and per-category statistics into one value by xor
            // then multiply, in a fixed order. Ring samples, actor slots, the recent totals and
            // clock or frame state are not included, so changes only there leave the result
            // unchanged.
            long h = 1469598103934665603L;
            void Mix(long x) { h = (h ^ x) * 1099511628211L; }
            Mix(level);
            Mix(windows);
            Mix(overWindows);
            Mix(levelChanges);
            Mix(forcedRecoveries);
            Mix(lastWindowMicros);
            Mix(overStreak);
            Mix(calmStreak);
            Mix(windowsSinceChange);
            Mix(lastWindowFrames);
            Mix(lastWindowOverFrames);
            Mix(lastSmoothedMicros);
            Mix(recentCount);
            for (int i = 0; i < CategoryCount; i++)
            {
                Mix(count[i]);
                Mix(max[i]);
                Mix(throttled[i]);
                Mix(BitConverter.DoubleToInt64Bits(ema[i]));
                Mix(windowMicros[i]);
            }
            return h;
        }

        private void NoteActor(int actor, double now)
        {
            // A known actor only gets its time refreshed. Otherwise the first empty slot is used,
            // and failing that the slot with the oldest time.
            int empty = -1;
            int stale = 0;
            for (int i = 0; i < MaxActors; i++)
            {
                if (actorIds[i] == actor)
                {
                    actorSeen[i] = now;
                    return;
                }
                if (actorIds[i] == 0)
                {
                    if (empty < 0)
                    {
                        empty = i;
                    }
                }
                else if (actorSeen[i] < actorSeen[stale] || actorIds[stale] == 0)
                {
                    stale = i;
                }
            }
            // The stale index starts at 0 and moves to any occupied slot seen earlier, so with
            // every slot full it ends on the least recently seen actor; on ties, the lowest index
            // wins.
            int target = empty >= 0 ? empty : stale;
            actorIds[target] = actor;
            actorSeen[target] = now;
        }

        private void CommitFrame()
        {
            if (!frameValid)
            {
                return;
            }
            // Executor and nested time are combined by maximum, not sum, before other time is
            // added.
            long executor = Math.Max(frameExecutor, frameNested);
            long frameMicros = executor + frameOther;
            windowFrames++;
            // A frame counts as over only when it strictly exceeds the frame budget.
            if (frameMicros > settings.FrameBudgetMicros)
            {
                windowOverFrames++;
            }
            frameExecutor = 0L;
            frameNested = 0L;
            frameOther = 0L;
            frameValid = false;
        }

        private void AdvanceClock(double now)
        {
            if (!clockStarted)
            {
                clockStarted = true;
                windowStart = now;
                return;
            }
            // If the caller's clock goes backwards, the open window and open frame are thrown away
            // and a new window starts at now, without any evaluation.
            if (now < windowStart)
            {
                windowStart = now;
                ClearWindow();
                frameValid = false;
                frameExecutor = 0L;
                frameNested = 0L;
                frameOther = 0L;
                return;
            }
            double elapsed = now - windowStart;
            // Until a full second has passed, samples keep accumulating in the same window.
            if (elapsed < 1.0)
            {
                return;
            }

            // The frame still open is committed first, so it counts toward the window being
            // closed.
            CommitFrame();
            long executor = windowMicros[(byte)PerfCategory.Executor];
            long nested = 0L;
            long other = 0L;
            long deferrable = 0L;
            // Each index from 1 up goes to nested or other. Non-critical categories are also added
            // to deferrable, which is the only time throttling can reduce.
            for (int i = 1; i < CategoryCount; i++)
            {
                PerfCategory category = (PerfCategory)(byte)i;
                if (IsNested(category))
                {
                    nested += windowMicros[i];
                }
                else
                {
                    other += windowMicros[i];
                }
                if (!IsCritical(category))
                {
                    deferrable += windowMicros[i];
                }
            }
            Evaluate(Math.Max(executor, nested) + other, deferrable, windowFrames, windowOverFrames);

            // A pause can close many one-second windows.  Each further closed window is evaluated as empty, up to a bound.
            int closed = (int)(elapsed / 1.0);
            // Elapsed 5.4 s gives closed = 5: one window with data plus 4 empty ones. Elapsed 20 s
            // gives 1 plus 8, capped.
            int idle = Math.Min(closed - 1, MaxIdleWindows);
            for (int i = 0; i < idle; i++)
            {
                Evaluate(0L, 0L, 0, 0);
            }
            // Advancing by whole seconds keeps the fractional remainder; after 5.4 s, the new
            // window is already 0.4 s old.
            windowStart += closed * 1.0;
            ClearWindow();
        }

        private void ClearWindow()
        {
            Array.Clear(windowMicros, 0, windowMicros.Length);
            windowFrames = 0;
            windowOverFrames = 0;
        }

        private void Evaluate(long totalMicros, long deferrableMicros, int frames, int overFrames)
        {
            // Evaluate runs once per closed window, including empty ones, and updates the
            // last-window figures shown in reports.
            windows++;
            lastWindowMicros = totalMicros;
            lastWindowFrames = frames;
            lastWindowOverFrames = overFrames;
            recent[recentWrite] = totalMicros;
            recentWrite = (recentWrite + 1) % recent.Length;
            if (recentCount < recent.Length)
            {
                recentCount++;
            }
            long sum = 0L;
            for (int i = 0; i < recentCount; i++)
            {
                sum += recent[i];
            }
            // recentCount was just raised to at least 1, so the division always has a nonzero
            // divisor, even right after ChangeLevel cleared it.
            long smoothed = sum / recentCount;
            lastSmoothedMicros = smoothed;

            // A window is over when the smoothed total strictly exceeds the per-second budget or
            // at least 3 frames were over. It is calm only at or below 70% of the budget with no
            // over frames.
            bool over = smoothed > settings.SecondBudgetMicros * 1.0 || overFrames >= 3;
            bool calm = smoothed <= settings.SecondBudgetMicros * 0.7
                        && overFrames == 0;
            if (over)
            {
                overWindows++;
            }
            windowsSinceChange++;
            // With throttling off, the level drops straight to 0 without going through
            // ChangeLevel, so no level change is counted.
            if (!settings.ThrottleEnabled)
            {
                level = 0;
                calmStreak = 0;
                overStreak = 0;
                return;
            }
            // Escalation also needs at least 200 µs of deferrable time, since raising the level
            // only stretches those categories. Empty idle windows have none, so they can never
            // raise the level.
            if (over && deferrableMicros >= 200L)
            {
                calmStreak = 0;
                if (++overStreak >= 2 && level < MaximumLevel)
                {
                    ChangeLevel(level + 1, false);
                }
            }
            else if (calm)
            {
                overStreak = 0;
                // Three calm windows in a row lower the level by one step. Any window that is
                // neither escalating nor calm clears both streaks.
                if (++calmStreak >= 3 && level > 0)
                {
                    ChangeLevel(level - 1, false);
                }
            }
            else
            {
                overStreak = 0;
                calmStreak = 0;
            }
            // Thirty windows at a raised level without a change force one step down, even under
            // sustained load; the step is tallied as a forced recovery.
            if (level > 0 && windowsSinceChange >= 30)
            {
                ChangeLevel(level - 1, true);
            }
        }

        private void ChangeLevel(int next, bool forced)
        {
            // Both streaks and the recent history are cleared, so the next decision rests only on
            // windows after the change.
            level = next;
            levelChanges++;
            windowsSinceChange = 0;
            overStreak = 0;
            calmStreak = 0;
            recentCount = 0;
            recentWrite = 0;
            if (forced)
            {
                forcedRecoveries++;
            }
        }
    }
}
