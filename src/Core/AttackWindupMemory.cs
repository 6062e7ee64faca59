using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // What one animation measured, kept so the next use of it starts already timed.
    public sealed class AttackWindupMemory
    {
        /// <summary>
        /// Eight animations at most; the ninth new key evicts the first one stored.
        /// </summary>
        public const int Capacity = 8;

        // Small runs are kept and the figure is the SMALLEST of them rather than the last.
        public const int SampleDepth = 4;

        // Readings outside these are not stored.
        public const float MinimumWindup = 0.2f;
        public const float MaximumWindup = 8f;

        // A run wider than this is not trusted.
        public const float MaximumSpread = 0.3f;

        readonly string[] keys = new string[Capacity];
        /// <summary>
        /// Flat store: the samples for a slot sit at slot * SampleDepth up to slot * SampleDepth +
        /// 3.
        /// </summary>
        readonly float[] samples = new float[Capacity * SampleDepth];
        readonly int[] counts = new int[Capacity];
        readonly int[] heads = new int[Capacity];
        int used;

        public int Kinds { get { return used; } }

        public bool Record(string key, float windup)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (!Finite(windup) || windup < MinimumWindup || windup > MaximumWindup) return false;

            int slot = Find(key);
            if (slot < 0)
            {
                // Eviction goes by order of first storing, not last use. A key recorded again
                // keeps its place.
                if (used < Capacity) slot = used++;
                else
                {
                    // Full: drop the oldest entry rather than refusing, so a newly active
                    // weapon set is eventually remembered.
                    for (int i = 1; i < Capacity; i++)
                    {
                        keys[i - 1] = keys[i];
                        counts[i - 1] = counts[i];
                        heads[i - 1] = heads[i];
                        for (int k = 0; k < SampleDepth; k++)
                            samples[(i - 1) * SampleDepth + k] = samples[i * SampleDepth + k];
                    }
                    slot = Capacity - 1;
                }
                keys[slot] = key;
                counts[slot] = 0;
                heads[slot] = 0;
            }

            // Ring buffer: once four samples are held, each new one overwrites the oldest.
            samples[slot * SampleDepth + heads[slot]] = windup;
            heads[slot] = (heads[slot] + 1) % SampleDepth;
            counts[slot] = Math.Min(SampleDepth, counts[slot] + 1);
            return true;
        }

        // The run's SMALLEST value, and its spread. Needs at least two samples and a spread
        // no wider than MaximumSpread.
        public bool TryGet(string key, out float windup, out float spread)
        {
            windup = 0f;
            spread = 0f;
            if (string.IsNullOrEmpty(key)) return false;

            int slot = Find(key);
            if (slot < 0 || counts[slot] < 2) return false;

            float lo = float.MaxValue;
            float hi = float.MinValue;
            // Reading the first counts[slot] entries covers the whole run, because the ring only
            // wraps once all four are filled.
            for (int i = 0; i < counts[slot]; i++)
            {
                float v = samples[slot * SampleDepth + i];
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }

            if (hi - lo > MaximumSpread) return false;
            // Example: 1.1, 1.2 and 1.3 give 1.1 with spread 0.2, while 1.0 and 1.4 are refused.
            windup = lo;
            spread = hi - lo;
            return true;
        }

        public void Clear()
        {
            // Keys and samples stay in the arrays but become unreachable, since Find only scans
            // below used.
            used = 0;
            Array.Clear(counts, 0, counts.Length);
            Array.Clear(heads, 0, heads.Length);
        }

        int Find(string key)
        {
            for (int i = 0; i < used; i++)
                if (string.Equals(keys[i], key, StringComparison.Ordinal)) return i;
            return -1;
        }

        static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
