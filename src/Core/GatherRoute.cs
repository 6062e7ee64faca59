using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What one planned gathering point is worth.</summary>
    public readonly struct GatherPoint
    {
        public int Id { get; }
        public double X { get; }
        public double Z { get; }
        /// <summary>Units the point yields overall.</summary>
        public double Units { get; }
        /// <summary>Seconds of work the point costs on site.</summary>
        public double WorkSeconds { get; }
        public bool Valid { get; }

        public GatherPoint(int id, double x, double z, double units, double workSeconds)
        {
            Id = id;
            X = x;
            Z = z;
            Units = units;
            WorkSeconds = workSeconds;
            // A point needs finite units above 1e-9, non-NaN coordinates and finite, non-negative
            // work seconds; Plan skips any other point.
            Valid = !(units <= 1e-9 || double.IsNaN(units) || double.IsInfinity(units)
                      || double.IsNaN(x) || double.IsNaN(z) || workSeconds < 0
                      || double.IsNaN(workSeconds) || double.IsInfinity(workSeconds));
        }
    }

    /// <summary>A planned walk: the order of the stops, its length, projected
    /// seconds and the units it gathers.</summary>
    public readonly struct GatherRoutePlan
    {
        /// <summary>
        /// StraightRatio is 1 so an empty walk reads as nearest-first.
        /// </summary>
        public static readonly GatherRoutePlan Empty = new GatherRoutePlan(
            Array.Empty<int>(), 0, 0, 0, 0, 1, 0);

        public IReadOnlyList<int> Order { get; }
        public double Metres { get; }
        public double ProjectedSeconds { get; }
        public double Value { get; }
        public int Clusters { get; }
        /// <summary>Route metres over the nearest-first chain to the same set;
        /// 1 means the order is nearest-first.</summary>
        public double StraightRatio { get; }
        public int Backtracks { get; }

        public GatherRoutePlan(IReadOnlyList<int> order, double metres,
            double projectedSeconds, double value, int clusters,
            double straightRatio, int backtracks)
        {
            Order = order;
            Metres = metres;
            ProjectedSeconds = projectedSeconds;
            Value = value;
            Clusters = clusters;
            StraightRatio = straightRatio;
            Backtracks = backtracks;
        }
    }

    /// <summary>
    /// Plans a gathering walk. Points cluster, clusters are walked whole in
    /// their own nearest-first order smoothed by two-opt, and the clusters
    /// themselves are chained by units per projected second, walking at four
    /// metres per second.
    ///
    /// Pure and deterministic; ties break by id, never by iteration order.
    /// </summary>
    public static class GatherRoute
    {
        public const int MaximumPoints = 48;
        public const int MaximumStops = 16;
        /// <summary>Points this close chain into one walk.</summary>
        public const double ClusterRadius = 6d;

        public static double Distance(double ax, double az, double bx, double bz)
        {
            return Math.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
        }

        /// <summary>The whole walk plan for one harvest: up to <paramref name="maxStops"/>
        /// points in the order to reach them.</summary>
        public static GatherRoutePlan Plan(double startX, double startZ,
            IReadOnlyList<GatherPoint> points, int maxStops = MaximumStops,
            double clusterRadius = ClusterRadius)
        {
            if (points == null || points.Count == 0)
                return GatherRoutePlan.Empty;
            // maxStops is clamped to 1..16, so zero or a negative value asks for one stop.
            maxStops = Math.Max(1, Math.Min(MaximumStops, maxStops));
            // Invalid points are dropped. Only the 48 nearest to the start are kept, ties by id,
            // so the cut is deterministic, and clusters form only among these.
            var pool = points.Where(p => p.Valid)
                             .OrderBy(p => Distance(startX, startZ, p.X, p.Z))
                             .ThenBy(p => p.Id)
                             .Take(MaximumPoints)
                             .ToList();
            if (pool.Count == 0)
                return GatherRoutePlan.Empty;

            var clusters = Cluster(pool, clusterRadius);
            var stops = new List<GatherPoint>();
            double curX = startX, curZ = startZ;
            var remaining = new List<List<GatherPoint>>(clusters);
            while (remaining.Count > 0 && stops.Count < maxStops)
            {
                int best = -1;
                double bestCadence = -1;
                List<GatherPoint> bestTour = null;
                for (int i = 0; i < remaining.Count; i++)
                {
                    // Every remaining cluster is re-toured from the current position each round,
                    // because its entry point and walk change with where the walker stands.
                    var tour = Tour(curX, curZ, remaining[i]);
                    double cost = TourMetres(curX, curZ, tour) / 4d
                                  + tour.Sum(p => p.WorkSeconds);
                    // Cost is floored at 0.1 s, so a cluster underfoot with no work time scores
                    // its units times ten instead of dividing by zero. Example: 30 units, a 20 m
                    // walk at 4 m/s plus 5 s of work is 10 s, a cadence of 3.
                    double cadence = tour.Sum(p => p.Units) / Math.Max(0.1, cost);
                    // Equal cadences, within 1e-12, go to the tour whose first stop has the lower
                    // id, so the pick does not depend on cluster order.
                    if (cadence > bestCadence + 1e-12
                        || (Math.Abs(cadence - bestCadence) <= 1e-12 && best >= 0 && tour[0].Id < bestTour[0].Id))
                    {
                        bestCadence = cadence;
                        best = i;
                        bestTour = tour;
                    }
                }
                if (best < 0 || bestTour == null)
                    break;
                // The stop cap can cut a cluster partway. Its other points are dropped with it and
                // never revisited.
                for (int i = 0; i < bestTour.Count && stops.Count < maxStops; i++)
                    stops.Add(bestTour[i]);
                // The next cluster is scored from the last stop actually taken.
                var last = stops[stops.Count - 1];
                curX = last.X;
                curZ = last.Z;
                remaining.RemoveAt(best);
            }

            double metres = TourMetres(startX, startZ, stops);
            // Baseline for StraightRatio over the same stops. The ratio can fall below 1, since
            // nearest-first is not the shortest walk. When the baseline is zero, as with every
            // stop at the start, the ratio is 1.
            double straight = NearestFirstMetres(startX, startZ, stops);
            double seconds = metres / 4d + stops.Sum(p => p.WorkSeconds);
            return new GatherRoutePlan(
                stops.Select(p => p.Id).ToArray(),
                metres,
                seconds,
                stops.Sum(p => p.Units),
                clusters.Count,
                straight <= 1e-9 ? 1d : metres / straight,
                Backtracks(startX, startZ, stops));
        }

        /// <summary>The next stop only: the first point of the plan, or -1
        /// when nothing is worth stopping for.</summary>
        public static int NextStop(double startX, double startZ,
            IReadOnlyList<GatherPoint> points, double clusterRadius = ClusterRadius)
        {
            // With one stop, Plan ends after the first point of the best cluster's tour. The
            // result is -1 when no point is valid.
            var plan = Plan(startX, startZ, points, maxStops: 1, clusterRadius: clusterRadius);
            return plan.Order.Count == 0 ? -1 : plan.Order[0];
        }

        /// <summary>Connected groups of points within the radius of one another.</summary>
        public static List<List<GatherPoint>> Cluster(IReadOnlyList<GatherPoint> pool, double radius)
        {
            // Breadth-first single linkage: a point joins when it is within the radius of any
            // member, so a chain can span far beyond the radius. The work is quadratic in the
            // pool, which is bounded by 48 points.
            var result = new List<List<GatherPoint>>();
            var claimed = new bool[pool.Count];
            for (int start = 0; start < pool.Count; start++)
            {
                if (claimed[start])
                    continue;
                var group = new List<GatherPoint>();
                var queue = new Queue<int>();
                queue.Enqueue(start);
                claimed[start] = true;
                while (queue.Count > 0)
                {
                    int i = queue.Dequeue();
                    group.Add(pool[i]);
                    for (int j = 0; j < pool.Count; j++)
                    {
                        if (claimed[j])
                            continue;
                        // The test is inclusive, so points exactly the radius apart join. A
                        // negative radius leaves every point alone.
                        if (Distance(pool[i].X, pool[i].Z, pool[j].X, pool[j].Z) <= radius)
                        {
                            claimed[j] = true;
                            queue.Enqueue(j);
                        }
                    }
                }
                result.Add(group);
            }
            return result;
        }

        /// <summary>One cluster in walk order (nearest-first, ties by id), smoothed by
        /// 2-opt until no reversal shortens the walk.</summary>
        public static List<GatherPoint> Tour(double sx, double sz, IReadOnlyList<GatherPoint> group)
        {
            // Sorting by id first makes the result independent of input order.
            var basic = group.OrderBy(p => p.Id).ToList();
            var tour = new List<GatherPoint>(basic.Count);
            double curX = sx, curZ = sz;
            while (basic.Count > 0)
            {
                int best = 0;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < basic.Count; i++)
                {
                    double d = Distance(curX, curZ, basic[i].X, basic[i].Z);
                    // Distances within 1e-12 count as equal and go to the lower id.
                    if (d < bestDistance - 1e-12
                        || (Math.Abs(d - bestDistance) <= 1e-12 && basic[i].Id < basic[best].Id))
                    {
                        bestDistance = d;
                        best = i;
                    }
                }
                tour.Add(basic[best]);
                curX = basic[best].X;
                curZ = basic[best].Z;
                basic.RemoveAt(best);
            }
            // Two-opt over an open path from the start with no return leg, so a reversal may
            // include the first stop. It runs at most 8 rounds, and a round with no gain ends it
            // early.
            for (int round = 0; round < 8; round++)
            {
                bool improved = false;
                for (int i = 0; i < tour.Count - 1; i++)
                {
                    for (int j = i + 1; j < tour.Count; j++)
                    {
                        // The whole length is recomputed for each candidate, which is cubic per
                        // round; the 48-point cap bounds it.
                        double before = TourMetres(sx, sz, tour);
                        Reverse(tour, i, j);
                        // A gain must exceed 1e-9 so float noise cannot flip a segment back and
                        // forth. An accepted reversal stays for the rest of the round.
                        if (TourMetres(sx, sz, tour) < before - 1e-9)
                            improved = true;
                        else
                            Reverse(tour, i, j);
                    }
                }
                if (!improved)
                    break;
            }
            return tour;
        }

        private static void Reverse(List<GatherPoint> tour, int i, int j)
        {
            // Reverses the inclusive range in place.
            while (i < j)
            {
                var t = tour[i];
                tour[i] = tour[j];
                tour[j] = t;
                i++;
                j--;
            }
        }

        public static double TourMetres(double sx, double sz, IReadOnlyList<GatherPoint> tour)
        {
            // Open path from the start through each point; an empty list gives 0.
            double total = 0, curX = sx, curZ = sz;
            foreach (var p in tour)
            {
                total += Distance(curX, curZ, p.X, p.Z);
                curX = p.X;
                curZ = p.Z;
            }
            return total;
        }

        public static double NearestFirstMetres(double sx, double sz, IReadOnlyList<GatherPoint> set)
        {
            // Same greedy walk and id tie-break as Tour, without two-opt. It works on a copy, so
            // the caller's list is untouched.
            var left = set.ToList();
            double total = 0, curX = sx, curZ = sz;
            while (left.Count > 0)
            {
                int best = 0;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < left.Count; i++)
                {
                    double d = Distance(curX, curZ, left[i].X, left[i].Z);
                    if (d < bestDistance - 1e-12
                        || (Math.Abs(d - bestDistance) <= 1e-12 && left[i].Id < left[best].Id))
                    {
                        bestDistance = d;
                        best = i;
                    }
                }
                total += bestDistance;
                curX = left[best].X;
                curZ = left[best].Z;
                left.RemoveAt(best);
            }
            return total;
        }

        /// <summary>Legs of the route that turn back onto the leg before them
        /// (cosine below -0.5).</summary>
        public static int Backtracks(double sx, double sz, IReadOnlyList<GatherPoint> order)
        {
            int count = 0;
            double px = sx, pz = sz, prevDx = 0, prevDz = 0;
            bool anyPrevious = false;
            foreach (var p in order)
            {
                double dx = p.X - px, dz = p.Z - pz;
                double length = Math.Sqrt(dx * dx + dz * dz);
                // Legs under 0.5 m are skipped without moving the reference point, so the next leg
                // is measured from the last counted point.
                if (length < 0.5)
                    continue;
                dx /= length;
                dz /= length;
                // A cosine below -0.5 is a turn sharper than 120 degrees: east then west (-1)
                // counts, east then north (0) does not. The first leg from the start only sets the
                // reference direction.
                if (anyPrevious && prevDx * dx + prevDz * dz < -0.5)
                    count++;
                prevDx = dx;
                prevDz = dz;
                anyPrevious = true;
                px = p.X;
                pz = p.Z;
            }
            return count;
        }
    }

    /// <summary>What one busy stretch of gathering produced: items, units,
    /// trips and deposits. <see cref="Reset"/> opens a new stretch.</summary>
    public sealed class GatherWorkSummary
    {
        /// <summary>A pause this long between pickups starts a new trip.</summary>
        public const double TripGapSeconds = 25d;
        /// <summary>A pickup this far from the last one starts a new trip.</summary>
        public const double TripGapMetres = 20d;
        /// <summary>Distinct item names kept for the line.</summary>
        public const int MaximumItems = 8;

        public bool Started { get; private set; }
        public double StartedAt { get; private set; }
        public double EndedAt { get; private set; }
        public int Pickups { get; private set; }
        public int TotalUnits { get; private set; }
        public int Trips { get; private set; }
        public int Deposits { get; private set; }
        private readonly Dictionary<string, int> units = new Dictionary<string, int>(StringComparer.Ordinal);
        private bool tripOpen;
        private double lastAt, lastX, lastZ;

        public void Reset()
        {
            units.Clear();
            tripOpen = false;
            lastAt = lastX = lastZ = 0;
            Started = false;
            StartedAt = EndedAt = 0;
            Pickups = TotalUnits = Trips = Deposits = 0;
        }

        /// <summary>Open the stretch, idempotently: the first call after a
        /// reset stamps its time, later calls keep it.</summary>
        public void Begin(double now)
        {
            if (!Started)
            {
                Started = true;
                StartedAt = now;
                EndedAt = now;
            }
        }

        /// <summary>One item walked into the pack: a new trip starts with the
        /// first pickup after a long pause or a long walk, then the counts
        /// and the distinct item names (up to <see cref="MaximumItems"/>, later
        /// ones counted under "?") grow.</summary>
        public void NotePickup(double now, string item, int count, double x, double z)
        {
            // Non-positive counts and NaN times are ignored entirely: no trip and no start stamp.
            if (count <= 0 || double.IsNaN(now))
                return;
            Begin(now);
            string key = string.IsNullOrEmpty(item) ? "?" : item;
            // Once eight names are held, new names pile under "?", which can itself become a ninth
            // key.
            if (units.ContainsKey(key) || units.Count < MaximumItems)
                units[key] = (units.TryGetValue(key, out int existing) ? existing : 0) + count;
            else
                units["?"] = (units.TryGetValue("?", out int rest) ? rest : 0) + count;
            // A trip opens on the first pickup after a reset or deposit, or after a gap strictly
            // over 25 s.
            bool fresh = !tripOpen || now - lastAt > TripGapSeconds;
            // Distance from the previous pickup is tested only inside an open trip. Pickups at
            // (0,0) then (15,15), about 21.2 m apart, start a new one.
            bool away = tripOpen && Math.Sqrt((x - lastX) * (x - lastX) + (z - lastZ) * (z - lastZ)) > TripGapMetres;
            if (fresh || away)
            {
                Trips += 1;
                tripOpen = true;
            }
            Pickups += 1;
            TotalUnits += count;
            lastAt = now;
            lastX = x;
            lastZ = z;
            // EndedAt only moves forward, so an earlier timestamp arriving late cannot shorten the
            // stretch.
            EndedAt = Math.Max(EndedAt, now);
        }

        /// <summary>The companion emptied its pack at the stash: the next pickup
        /// starts a new trip.</summary>
        public void NoteDeposit(double now)
        {
            // A deposit does not open the stretch. Seconds stays 0 until a pickup or Begin.
            Deposits += 1;
            tripOpen = false;
            EndedAt = Math.Max(EndedAt, now);
        }

        public void Finish(double now)
        {
            if (Started)
                EndedAt = Math.Max(EndedAt, now);
        }

        /// <summary>
        /// Never negative.
        /// </summary>
        public double Seconds => Started ? Math.Max(0, EndedAt - StartedAt) : 0;

        /// <summary>Distinct item names with their units, biggest stack first then
        /// by name, ordinal, so the line is deterministic.</summary>
        public IReadOnlyList<KeyValuePair<string, int>> Items => units.OrderByDescending(p => p.Value)
                                                                      .ThenBy(p => p.Key, StringComparer.Ordinal)
                                                                      .ToArray();
    }
}
