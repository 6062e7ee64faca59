/*
 * Chooses where stone gathered from an ore deposit is dropped into a heap near that deposit,
 * working on the X–Z plane. UsesPile decides whether a pickup goes to a heap at all. Choose first
 * reuses an existing heap at a suitable distance from the deposit. Failing that, it scores 48
 * points on three rings around the deposit, rejects points crowded by heaps or other deposits, and
 * penalises points lying toward home or the NPC.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct PilePoint
    {
        public readonly float X;
        public readonly float Z;

        public PilePoint(float x, float z)
        {
            X = x;
            Z = z;
        }

        public static PilePoint Unknown => new PilePoint(float.NaN, float.NaN);

        /// <summary>
        /// Known requires both coordinates to be finite; Unknown uses NaN, so it is never Known.
        /// </summary>
        public bool Known => !float.IsNaN(X) && !float.IsInfinity(X) && !float.IsNaN(Z) && !float.IsInfinity(Z);

        /// <summary>
        /// Computed in double and narrowed to float; only X and Z are considered.
        /// </summary>
        public float DistanceTo(PilePoint other) => (float)Math.Sqrt((double)(X - other.X) * (X - other.X) + (double)(Z - other.Z) * (Z - other.Z));
    }

    public readonly struct PileSpot
    {
        public readonly bool Valid;
        public readonly PilePoint Point;
        public readonly bool Reused;
        public readonly float DistanceToDeposit;

        public PileSpot(bool valid, PilePoint point, bool reused, float distance)
        {
            Valid = valid;
            Point = point;
            Reused = reused;
            DistanceToDeposit = distance;
        }

        public static PileSpot None => new PileSpot(false, PilePoint.Unknown, false, float.NaN);
    }

    public static class StonePileRules
    {
        public const float MinDistance = 3f;
        public const float MaxDistance = 6f;
        public const float PreferredDistance = 4.5f;
        public const float ClearOfOthers = 2.5f;
        public const float RouteAvoidDegrees = 60f;
        public const int Angles = 16;
        public const int MaximumHeaps = 8;

        /// <summary>
        /// Only the exact prefab "Stone", taken from an ore deposit while the feature is enabled
        /// and the order does not ask for stone to be delivered, goes to a heap.
        /// </summary>
        public static bool UsesPile(string prefab, bool fromOreDeposit, bool orderWantsStoneDelivered, bool enabled) =>
            enabled && fromOreDeposit && !orderWantsStoneDelivered && prefab == "Stone";

        public static PileSpot Choose(
            PilePoint deposit,
            PilePoint npc,
            PilePoint home,
            IReadOnlyList<PilePoint> heaps,
            IReadOnlyList<PilePoint> deposits)
        {
            if (!deposit.Known) return PileSpot.None;

            int reuse = -1;
            float reuseBest = float.MaxValue;
            // The reuse scan looks at the first 32 heaps only; a heap qualifies when it is known
            // and between 2.5 and 6 from the deposit, and the one nearest 4.5 wins. Example: heaps
            // at 4.0 and 5.2 give gaps 0.5 and 0.7, so the heap at 4.0 is reused. Gaps within
            // 0.0001 of each other go to the smaller X, then the smaller Z.
            if (heaps is not null)
                for (int i = 0; i < heaps.Count && i < 32; i++)
                {
                    PilePoint p = heaps[i];
                    if (!p.Known) continue;
                    float d = p.DistanceTo(deposit);
                    if (d < ClearOfOthers || d > MaxDistance) continue;
                    float gap = Math.Abs(d - PreferredDistance);
                    if (reuse < 0 || gap < reuseBest - 0.0001f ||
                        (Math.Abs(gap - reuseBest) <= 0.0001f && Before(p, heaps[reuse])))
                    {
                        reuse = i;
                        reuseBest = gap;
                    }
                }
            // A reused heap reports its measured distance, while a new spot reports its ring
            // radius.
            if (reuse >= 0)
                return new PileSpot(true, heaps[reuse], true, heaps[reuse].DistanceTo(deposit));

            double toBase = Direction(deposit, home);
            double toNpc = Direction(deposit, npc);
            // Rings are tried in the order 4.5, 3.4, 5.6, with 16 angles each at 22.5-degree
            // steps.
            float distances0 = PreferredDistance, distances1 = 3.4f, distances2 = 5.6f;
            float best = float.MaxValue;
            PilePoint where = PilePoint.Unknown;
            float distance = float.NaN;
            bool found = false;
            foreach (float radius in new[] { distances0, distances1, distances2 })
                for (int i = 0; i < Angles; i++)
                {
                    double angle = i * (2 * Math.PI / Angles);
                    PilePoint candidate = new PilePoint(
                        deposit.X + (float)(Math.Cos(angle) * radius),
                        deposit.Z + (float)(Math.Sin(angle) * radius));
                    if (TooClose(candidate, heaps)) continue;
                    // Other deposits reject a point within 2.5 of them, but any deposit within 0.5
                    // of this one is skipped, so the source deposit does not reject its own ring.
                    if (TooClose(candidate, deposits, deposit)) continue;
                    // Distance from 4.5 counts double, so the 3.4 and 5.6 rings each start at a
                    // cost of 2.2. Each route adds up to 6, and i * 0.001 favours lower angle
                    // indices.
                    float score = Math.Abs(radius - PreferredDistance) * 2f +
                        RoutePenalty(angle, toBase) + RoutePenalty(angle, toNpc) + i * 0.001f;
                    // A candidate must beat the best score by more than 0.00001, so on a tie the
                    // earlier ring and angle keep the spot.
                    if (score >= best - 0.00001f) continue;
                    best = score;
                    where = candidate;
                    distance = radius;
                    found = true;
                }
            // If every candidate is crowded out, no spot is returned.
            return found ? new PileSpot(true, where, false, distance) : PileSpot.None;
        }

        private static bool Before(PilePoint a, PilePoint b) => a.X < b.X || (a.X == b.X && a.Z < b.Z);

        private static bool TooClose(PilePoint point, IReadOnlyList<PilePoint> others, PilePoint? except = null)
        {
            if (others is null) return false;
            for (int i = 0; i < others.Count && i < 64; i++)
            {
                PilePoint other = others[i];
                if (!other.Known) continue;
                // Points within 0.5 of except are ignored.
                if (except.HasValue && other.DistanceTo(except.Value) < 0.5f) continue;
                if (point.DistanceTo(other) < ClearOfOthers) return true;
            }
            return false;
        }

        private static double Direction(PilePoint from, PilePoint to)
        {
            if (!to.Known) return double.NaN;
            double dx = to.X - from.X, dz = to.Z - from.Z;
            // Returns NaN when the target is unknown or closer than 0.1, which RoutePenalty treats
            // as having no route.
            return dx * dx + dz * dz >= 0.01 ? Math.Atan2(dz, dx) : double.NaN;
        }

        private static float RoutePenalty(double angle, double route)
        {
            if (double.IsNaN(route)) return 0f;
            // The gap is reduced modulo a full turn and folded into 0..180 degrees, because Atan2
            // gives -π..π while candidate angles run 0..2π.
            double difference = Math.Abs(angle - route) % (2 * Math.PI);
            if (difference > Math.PI) difference = 2 * Math.PI - difference;
            double degrees = difference * 180 / Math.PI;
            // The penalty falls linearly from 6 when pointing along the route to 0 at 60 degrees
            // or more; for example, 30 degrees off costs (60 − 30) / 60 × 6 = 3.
            return degrees >= RouteAvoidDegrees ? 0f : (float)((RouteAvoidDegrees - degrees) / RouteAvoidDegrees * 6);
        }
    }
}
