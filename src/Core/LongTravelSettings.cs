/*
 * Holds the long walk's tuning constants and an immutable, validated settings object, plus a
 * record of one accepted segment and a fixed-size memory of failed target points. Create clamps
 * caller values into safe ranges, while Default is built straight from the constants. The
 * failed-point buffer can be cleared and is queried by distance from a point.
 */
using System;


namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The mod's long walk settings. By default water is avoided and the walk pauses at night and in storms.</summary>
    public sealed class LongTravelSettings
    {
        public const float DefaultSegment = 40f;
        public const float MinSegment = 10f;
        public const float MaxSegment = 48f;
        public const float DefaultArrival = 3f;
        /// <summary>Below this a point counts as water.</summary>
        public const float WaterLevel = 30f;
        public const float WaterMargin = 0.8f;
        public const float MaxSlope = 0.9f;
        public const float SlopeSlack = 0.6f;
        public const float FailedPointRadius = 6f;
        public const float WalkSpeed = 3.5f;
        public const double WarmupSeconds = 20;
        public const double TimeoutFactor = 2.5;
        public const double TimeoutBase = 8;
        public const int MaxReplansPerSegment = 3;
        public const int MaxTotalReplans = 12;
        public const int SamplesPerSegment = 4;
        public const int MaxSegments = 400;
        public const double StormClearSeconds = 20;
        public const double CombatClearSeconds = 3;

        public float SegmentMeters { get; }
        public float ArrivalMeters { get; }
        public bool AvoidWater { get; }
        public bool PauseAtNight { get; }
        public bool PauseInStorm { get; }

        private LongTravelSettings(float segment, float arrival, bool avoidWater, bool night, bool storm)
        {
            SegmentMeters = segment;
            ArrivalMeters = arrival;
            AvoidWater = avoidWater;
            PauseAtNight = night;
            PauseInStorm = storm;
        }

        public static LongTravelSettings Create(float segmentMeters, float arrivalMeters = DefaultArrival,
                                                bool avoidWater = true, bool pauseAtNight = true, bool pauseInStorm = true)
        {
            // Non-finite input falls back to the default, and other values are clamped. For
            // example, a 60 m segment becomes 48 and 5 m becomes 10; an arrival radius of 0.5
            // becomes 1.5 and 20 becomes 8.
            return new LongTravelSettings(
                float.IsNaN(segmentMeters) || float.IsInfinity(segmentMeters)
                    ? DefaultSegment
                    : Math.Max(MinSegment, Math.Min(MaxSegment, segmentMeters)),
                float.IsNaN(arrivalMeters) || float.IsInfinity(arrivalMeters)
                    ? DefaultArrival
                    : Math.Max(1.5f, Math.Min(8f, arrivalMeters)),
                avoidWater, pauseAtNight, pauseInStorm);
        }

        /// <summary>
        /// Built from the constants directly, without clamping. It matches what
        /// Create(DefaultSegment) returns with the other parameters left at their defaults.
        /// </summary>
        public static LongTravelSettings Default { get; } = new LongTravelSettings(
            DefaultSegment, DefaultArrival, true, true, true);
    }

    /// <summary>One validated segment the planner accepted. Lengths are metres.</summary>
    public readonly struct TravelSegment
    {
        public float TargetX { get; }
        public float TargetZ { get; }
        public float TargetY { get; }
        public float Length { get; }
        public float AngleDegrees { get; }
        public bool IsFinal { get; }

        /// <summary>
        /// Takes the height as the second argument, in x, y, z order, although the properties are
        /// listed as X, Z, then Y.
        /// </summary>
        internal TravelSegment(float x, float y, float z, float length, float angle, bool final)
        {
            TargetX = x;
            TargetY = y;
            TargetZ = z;
            Length = length;
            AngleDegrees = angle;
            IsFinal = final;
        }
    }

    /// <summary>Places a replanned segment may not target again within one trip (a fixed ring buffer, no allocations).</summary>
    public sealed class LongTravelFailedPoints
    {
        public const int Capacity = 16;

        /// <summary>
        /// Parallel arrays indexed together. count is how many slots hold points, and write is the
        /// slot the next Add fills.
        /// </summary>
        private readonly float[] xs = new float[Capacity];
        private readonly float[] zs = new float[Capacity];
        private int count;
        private int write;

        public int Count => count;

        public void Clear()
        {
            // Old coordinates stay in the arrays but are ignored, because Near reads only the
            // first count slots.
            count = write = 0;
        }

        public void Add(float x, float z)
        {
            // NaN or infinite coordinates are dropped, so Near never compares against them.
            if (!ActiveWorldGeometry.FinitePoint(x, z))
            {
                return;
            }
            xs[write] = x;
            zs[write] = z;
            // Wraps after slot 15. Once all 16 slots are full, the next point overwrites the
            // oldest one and count stays at 16.
            write = (write + 1) % Capacity;
            if (count < Capacity)
            {
                count++;
            }
        }

        public bool Near(float x, float z, float radius)
        {
            // Only the first count slots are read. Before the buffer wraps, writes fill the slots
            // in order, so these are exactly the stored points. The test is inclusive: a point
            // exactly radius away counts as near.
            for (int i = 0; i < count; i++)
            {
                if (ActiveWorldGeometry.DistanceXZ(x, z, xs[i], zs[i]) <= radius)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
