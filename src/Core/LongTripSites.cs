using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Chooses where a far-work trip ends among scanned resource points: a clump of at least
    /// the minimum count within the cluster radius, inside the distance band from the origin,
    /// clear of places to avoid and of sites already looked at that found too little.
    /// </summary>
    public static class LongTripSites
    {
        /// <summary>With the long-trip defaults: 8 points a clump within 28 m, closest to the target distance.</summary>
        public static bool Pick(IReadOnlyList<SitePoint> points, float originX, float originZ,
            float targetMeters, float minMeters, float maxMeters,
            IReadOnlyList<SitePoint> avoid, IReadOnlyList<SitePoint> failed,
            out SiteChoice chosen, out SiteFailure why)
            => Pick(points, originX, originZ, targetMeters, minMeters, maxMeters, avoid, failed,
                LongTripBudget.MinTreesAtSite, false, LongTripBudget.ClusterRadiusMeters, out chosen, out why);

        /// <summary>
        /// Each point is a candidate centre; the clump around it is counted and the site is the
        /// clump's mean. The best is the one nearest the target distance, or, with
        /// <paramref name="preferDense"/>, the one with most points (then the nearer). Failure
        /// says why: bad input, no point in the band, every one avoided, or no clump big enough.
        /// </summary>
        public static bool Pick(IReadOnlyList<SitePoint> points, float originX, float originZ,
            float targetMeters, float minMeters, float maxMeters,
            IReadOnlyList<SitePoint> avoid, IReadOnlyList<SitePoint> failed,
            int minCount, bool preferDense, float clusterRadius,
            out SiteChoice chosen, out SiteFailure why)
        {
            chosen = default;
            if (points == null || float.IsNaN(originX) || float.IsNaN(originZ) || float.IsNaN(maxMeters)
                || float.IsNaN(clusterRadius) || clusterRadius <= 0f || maxMeters < minMeters)
            {
                why = SiteFailure.InvalidInput;
                return false;
            }
            int count = Math.Min(points.Count, LongTripBudget.MaximumCandidatePoints);
            // A grid of cluster-sized cells, so a clump count reads only the nine cells around it.
            var cells = new Dictionary<long, List<int>>();
            for (int i = 0; i < count; i++)
            {
                long key = Cell(points[i].X, clusterRadius, points[i].Z);
                if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<int>();
                list.Add(i);
            }
            bool inBand = false, clear = false, found = false;
            float bestScore = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                SitePoint p = points[i];
                if (float.IsNaN(p.X) || float.IsNaN(p.Z)) continue;
                float distance = Flat(p.X, p.Z, originX, originZ);
                if (distance < minMeters || distance > maxMeters) continue;
                inBand = true;
                if (Near(avoid, p, LongTripBudget.AvoidRadiusMeters) || Near(failed, p, LongTripBudget.FailedSiteRadiusMeters)) continue;
                clear = true;
                int clump = 0;
                double sumX = 0d, sumZ = 0d;
                int cx = (int)Math.Floor(p.X / clusterRadius), cz = (int)Math.Floor(p.Z / clusterRadius);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!cells.TryGetValue(Key(cx + dx, cz + dz), out var list)) continue;
                        foreach (int j in list)
                            if (Flat(points[j].X, points[j].Z, p.X, p.Z) <= clusterRadius)
                            {
                                clump++;
                                sumX += points[j].X;
                                sumZ += points[j].Z;
                            }
                    }
                if (clump < Math.Max(1, minCount)) continue;
                float x = (float)(sumX / clump), z = (float)(sumZ / clump);
                float walk = Flat(x, z, originX, originZ);
                float score = preferDense ? -clump + walk / (maxMeters + 1f) : Math.Abs(walk - targetMeters) - clump * 0.01f;
                if (score < bestScore)
                {
                    bestScore = score;
                    chosen = new SiteChoice(x, z, walk, score, clump);
                    found = true;
                }
            }
            why = found ? SiteFailure.None : !inBand ? SiteFailure.NoCandidates : !clear ? SiteFailure.AllAvoided : SiteFailure.TooFewTrees;
            return found;
        }

        private static bool Near(IReadOnlyList<SitePoint> places, SitePoint p, float radius)
        {
            if (places == null) return false;
            foreach (SitePoint place in places)
                if (Flat(place.X, place.Z, p.X, p.Z) <= radius) return true;
            return false;
        }

        private static float Flat(float ax, float az, float bx, float bz)
        {
            double dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static long Cell(float x, float size, float z) => Key((int)Math.Floor(x / size), (int)Math.Floor(z / size));

        private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
    }
}
