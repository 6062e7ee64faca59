/*
 * Runs a scout companion's five-waypoint exploration route and a farm worker's planting and
 * harvest order. ExplorationRoute moves from Active to Completed as arrivals are observed, or to
 * Returning and then Cancelled when a return is requested. ExplorationRouteCodec stores a route as
 * a binary record with a SHA-256 trailer, and on decode checks it against the caller's world,
 * companion and commander. FarmLayout turns a circular allotment into serpentine rows, and
 * FarmHarvestOrder keeps a worker on one row of ripe crops. FarmWalk, FarmReadiness and the view
 * classes compute standing positions, plant state, stall reasons and growth windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Mutable scout state. Next is the index of the first unvisited waypoint. Return sets
    /// Returning whatever the current status is, and the arrival methods only advance from Active
    /// or Returning.
    /// </summary>
    public sealed class ExplorationRoute
    {
        /// <summary>
        /// Create builds exactly this many waypoints, and both the decoder and Validate reject any
        /// other count.
        /// </summary>
        public const int MaximumWaypoints = 5;
        public string Id = "";
        public string CompanionId = "";
        public long WorldUid;
        public long Commander;
        public float OriginX, OriginY, OriginZ, Radius;
        public float Elapsed, ReturnElapsed;
        public int Next;
        public bool Aborted;
        public ExplorationStatus Status;
        public string Reason = "";
        public string MemoryDescription = "";
        /// <summary>
        /// Zero means no outcome has been verified yet. Validate allows MemoryRecorded only once
        /// this is non-zero.
        /// </summary>
        public long OutcomeVerifiedUtcTicks;
        public bool MemoryRecorded;
        public readonly List<ExplorationWaypoint> Waypoints = new List<ExplorationWaypoint>();

        public bool HasPendingMemory => OutcomeVerifiedUtcTicks > 0 && !MemoryRecorded;

        public static ExplorationRoute Create(float x, float y, float z, float radius, long world, long commander, string companionId)
        {
            // The radius must lie between 8 and 32, and world and commander must be non-zero;
            // Validate later enforces the same bounds.
            if (!BuildingPlan.FinitePosition(x, y, z) || !BuildingPlan.Finite(radius) || radius < 8f || radius > 32f || world == 0 || commander == 0 || !BuildingPlan.ValidId(companionId)) throw new ArgumentException("Unsupported scout bounds");
            // The waypoints are +Z, +X, -Z, -X at the radius and then the origin, all at the
            // origin's Y. For origin (100,20,50) and radius 10 they are (100,20,60), (110,20,50),
            // (100,20,40), (90,20,50) and (100,20,50).
            return new ExplorationRoute { Id = Guid.NewGuid().ToString("N"), CompanionId = companionId, WorldUid = world, Commander = commander, OriginX = x, OriginY = y, OriginZ = z, Radius = radius, Status = ExplorationStatus.Active,
                Waypoints = { new ExplorationWaypoint { X = x, Y = y, Z = z + radius }, new ExplorationWaypoint { X = x + radius, Y = y, Z = z }, new ExplorationWaypoint { X = x, Y = y, Z = z - radius }, new ExplorationWaypoint { X = x - radius, Y = y, Z = z }, new ExplorationWaypoint { X = x, Y = y, Z = z } } };
        }

        public bool ObserveArrival(float x, float y, float z, bool onDryGround)
        {
            // An arrival counts only on dry ground, with a finite position, while the route is
            // Active and a waypoint is still pending; otherwise the state is left unchanged.
            if (!onDryGround || !BuildingPlan.FinitePosition(x, y, z) || Next < 0 || Next >= Waypoints.Count || Status != ExplorationStatus.Active) return false;
            var target = Waypoints[Next];
            var dx = target.X - x; var dy = target.Y - y; var dz = target.Z - z;
            // The check is a 3D distance within 2 units, compared squared. From target
            // (100,20,60), (102,20,60) gives 4 and is accepted, while (102.1,20,60) is rejected.
            if (dx * dx + dy * dy + dz * dz > 4f) return false;
            target.Visited = true;
            // Reaching the fifth waypoint, which is the origin, completes the route.
            if (++Next == Waypoints.Count) Status = ExplorationStatus.Completed;
            return true;
        }

        public void Return(string reason)
        {
            Aborted = true;
            // The reason is cut to 256 characters, the limit Validate enforces.
            Reason = reason.Length <= 256 ? reason : reason.Substring(0, 256);
            Status = ExplorationStatus.Returning;
        }

        public bool ObserveReturnArrival(float x, float y, float z, bool onDryGround)
        {
            // Aborted is checked as well as status, so only a route sent back through Return can
            // finish here.
            if (Status != ExplorationStatus.Returning || !Aborted || !onDryGround || !BuildingPlan.FinitePosition(x, y, z)) return false;
            var dx = OriginX - x; var dy = OriginY - y; var dz = OriginZ - z;
            // Uses the same 2-unit arrival sphere as ObserveArrival, but around the origin.
            if (dx * dx + dy * dy + dz * dz > 4f) return false;
            Status = ExplorationStatus.Cancelled;
            return true;
        }
    }

    /// <summary>
    /// Record layout: magic, schema 2, the route fields, the waypoint count with X, Y, Z and
    /// Visited for each waypoint, the memory fields, and then a 32-byte SHA-256 of everything
    /// before it. TryDecode reads in this exact order.
    /// </summary>
    public static class ExplorationRouteCodec
    {
        public const int MaximumBytes = 4096;
        public static byte[] Encode(ExplorationRoute route)
        {
            // Validation comes first, so a route that breaks the bounds throws
            // InvalidDataException and is never written.
            Validate(route);
            using var stream = new MemoryStream();
            byte[] payload;
            // The writer leaves the stream open, so disposing it flushes the buffered fields while
            // the stream stays usable for ToArray and for appending the hash.
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(0x5343434C); writer.Write(2);
                writer.Write(route.Id); writer.Write(route.CompanionId); writer.Write(route.WorldUid); writer.Write(route.Commander);
                writer.Write(route.OriginX); writer.Write(route.OriginY); writer.Write(route.OriginZ); writer.Write(route.Radius);
                writer.Write(route.Elapsed); writer.Write(route.ReturnElapsed); writer.Write(route.Next); writer.Write(route.Aborted);
                writer.Write((int)route.Status); writer.Write(route.Reason); writer.Write(route.Waypoints.Count);
                foreach (var wp in route.Waypoints) { writer.Write(wp.X); writer.Write(wp.Y); writer.Write(wp.Z); writer.Write(wp.Visited); }
                writer.Write(route.OutcomeVerifiedUtcTicks); writer.Write(route.MemoryRecorded); writer.Write(route.MemoryDescription);
            }
            payload = stream.ToArray();
            // The hash covers only the payload and goes onto the end of the same stream.
            using (var digest = SHA256.Create()) stream.Write(digest.ComputeHash(payload), 0, 32);
            // The size limit is checked after the hash is added, so the 4096 bytes include the
            // trailer.
            if (stream.Length > MaximumBytes) throw new InvalidDataException("Scout state too large");
            return stream.ToArray();
        }
        public static bool TryDecode(byte[] blob, long world, string id, long commander, out ExplorationRoute route, out string error)
        {
            route = null; error = "";
            try
            {
                // The 64-byte floor leaves at least 32 bytes of payload in front of the 32-byte
                // hash.
                if (blob == null || blob.Length < 64 || blob.Length > MaximumBytes) throw new InvalidDataException("Invalid scout blob size");
                byte[] expected;
                using (var digest = SHA256.Create()) expected = digest.ComputeHash(blob, 0, blob.Length - 32);
                // All 32 hash bytes are folded into one difference value, so the loop does not
                // stop at the first byte that differs.
                int difference = 0; for (int i = 0; i < 32; i++) difference |= expected[i] ^ blob[blob.Length - 32 + i];
                if (difference != 0) throw new InvalidDataException("Scout checksum mismatch");
                using (var stream = new MemoryStream(blob, 0, blob.Length - 32, false))
                using (var reader = new BinaryReader(stream))
                {
                    var magic = reader.ReadInt32(); var schema = reader.ReadInt32();
                    // Schema 1 records lack the memory tail and are still accepted.
                    if (magic != 0x5343434C || (schema != 1 && schema != 2)) throw new InvalidDataException("Unknown scout schema");
                    // Object initializers run in source order, so these reads follow the order
                    // Encode wrote the fields.
                    var value = new ExplorationRoute { Id = reader.ReadString(), CompanionId = reader.ReadString(), WorldUid = reader.ReadInt64(), Commander = reader.ReadInt64(), OriginX = reader.ReadSingle(), OriginY = reader.ReadSingle(), OriginZ = reader.ReadSingle(), Radius = reader.ReadSingle(), Elapsed = reader.ReadSingle(), ReturnElapsed = reader.ReadSingle(), Next = reader.ReadInt32(), Aborted = reader.ReadBoolean(), Status = (ExplorationStatus)reader.ReadInt32(), Reason = reader.ReadString() };
                    // The count must equal five before any waypoint is read.
                    var count = reader.ReadInt32(); if (count != ExplorationRoute.MaximumWaypoints) throw new InvalidDataException("Invalid scout waypoint count");
                    for (int i = 0; i < count; i++) value.Waypoints.Add(new ExplorationWaypoint { X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(), Visited = reader.ReadBoolean() });
                    // For schema 1 the memory fields keep their defaults: 0, false and an empty
                    // string.
                    if (schema >= 2) { value.OutcomeVerifiedUtcTicks = reader.ReadInt64(); value.MemoryRecorded = reader.ReadBoolean(); value.MemoryDescription = reader.ReadString(); }
                    // Leftover bytes before the hash are rejected, and the route must belong to
                    // the caller's world, companion and commander.
                    if (stream.Position != stream.Length || value.WorldUid != world || value.CompanionId != id || value.Commander != commander) throw new InvalidDataException("Scout identity/world mismatch");
                    Validate(value); route = value; return true;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is ArgumentException || ex is OverflowException) { error = ex.Message; return false; }
        }
        static void Validate(ExplorationRoute route)
        {
            // Bounds: radius 8 to 32, Elapsed 0 to 181, ReturnElapsed 0 to 121, Next 0 to 5,
            // reason at most 256 characters, exactly five waypoints. A Completed route must have
            // Next equal to 5 and must not be aborted.
            if (!BuildingPlan.ValidId(route.Id) || !BuildingPlan.ValidId(route.CompanionId) || route.WorldUid == 0 || route.Commander == 0 || !BuildingPlan.FinitePosition(route.OriginX, route.OriginY, route.OriginZ) || !BuildingPlan.Finite(route.Radius) || route.Radius < 8f || route.Radius > 32f || !BuildingPlan.Finite(route.Elapsed) || route.Elapsed < 0f || route.Elapsed > 181f || !BuildingPlan.Finite(route.ReturnElapsed) || route.ReturnElapsed < 0f || route.ReturnElapsed > 121f || route.Next < 0 || route.Next > ExplorationRoute.MaximumWaypoints || !Enum.IsDefined(typeof(ExplorationStatus), route.Status) || route.Reason.Length > 256 || route.Waypoints.Count != ExplorationRoute.MaximumWaypoints || (route.Status == ExplorationStatus.Completed && (route.Next != ExplorationRoute.MaximumWaypoints || route.Aborted))) throw new InvalidDataException("Invalid scout route bounds");
            // Verified ticks must pass the shared time check and need evidence, and a recorded
            // memory requires a verified time.
            if (!BuildingMemoryReceipt.ValidTime(route.OutcomeVerifiedUtcTicks) || (route.OutcomeVerifiedUtcTicks > 0 && !ExplorationMemoryReceipt.HasEvidence(route)) || (route.MemoryRecorded && route.OutcomeVerifiedUtcTicks == 0)) throw new InvalidDataException("Invalid scout memory receipt");
            BuildingMemoryReceipt.ValidateDescription(route.OutcomeVerifiedUtcTicks, route.MemoryDescription);
            for (int i = 0; i < route.Waypoints.Count; i++)
            {
                var wp = route.Waypoints[i]; var dx = wp.X - route.OriginX; var dz = wp.Z - route.OriginZ;
                // The horizontal distance may exceed the radius by 0.1 on the squared scale, and Y
                // may differ by up to 4. Visited must be true exactly for indexes below Next, so
                // Next = 2 means waypoints 0 and 1 are visited and 2 to 4 are not.
                if (!BuildingPlan.FinitePosition(wp.X, wp.Y, wp.Z) || dx * dx + dz * dz > route.Radius * route.Radius + .1f || Math.Abs(wp.Y - route.OriginY) > 4f || wp.Visited != (i < route.Next)) throw new InvalidDataException("Invalid scout waypoint progress");
            }
            // The last waypoint must equal the origin exactly. This holds after a round trip
            // because both values are stored as the same float bits.
            var home = route.Waypoints[ExplorationRoute.MaximumWaypoints - 1]; if (home.X != route.OriginX || home.Y != route.OriginY || home.Z != route.OriginZ) throw new InvalidDataException("Scout home changed");
        }
    }

    /// <summary>Allotment layout for the farm: rows stay in grid adjacency, so a
    /// worker always steps to a neighbouring spot.</summary>
    public static class FarmLayout
    {
        public const int DefaultGroupSize = 4;
        public const int MinimumGroupSize = 1;
        public const int MaximumGroupSize = 12;
        public const int MinimumRowSpots = 4;
        public const float RowQuantum = 0.75f;
        public const float CommanderClearance = 2.6f;

        public static int EffectiveGroupSize(int requested)
        {
            // Requests below 1 fall back to 4, and requests above 12 are capped: 0 gives 4, 5
            // gives 5, 20 gives 12.
            return requested < MinimumGroupSize ? DefaultGroupSize : Math.Min(MaximumGroupSize, requested);
        }

        /// <summary>Rows are numbered counting 0.75 steps on Z from the centre.</summary>
        public static int RowOf(FarmPoint center, FarmPoint p)
        {
            // Rounds the Z offset to the nearest 0.75 step, with halves rounding up. An offset of
            // 1.1 gives floor(1.967) = 1, and -0.4 gives floor(-0.033) = -1. The step is fixed and
            // does not depend on the spacing Rows uses.
            return (int)Math.Floor((p.Z - center.Z) / RowQuantum + 0.5);
        }

        /// <summary>True when two spots are neighbours in the grid (one step apart along
        /// X or along Z, within tolerance).</summary>
        public static bool AxisAdjacent(FarmPoint a, FarmPoint b, float spacing, float tolerance = 0.06f)
        {
            // Diagonal neighbours never qualify. With spacing 2, dx 0.05 and dz 1.97 is adjacent.
            var dx = Math.Abs(a.X - b.X);
            var dz = Math.Abs(a.Z - b.Z);
            return (dx <= tolerance && Math.Abs(dz - spacing) <= tolerance) ||
                   (dz <= tolerance && Math.Abs(dx - spacing) <= tolerance);
        }

        /// <summary>The allotment grid of one group member: contiguous rows from the
        /// centre outward, within the safety radius.
        /// <paramref name="occupied"/> are settled crops of the same grid: a candidate
        /// closer than 0.9 × spacing to one is treated as the same spot and not planted
        /// again.</summary>
        public static List<FarmPoint> Rows(FarmPoint center, float radius, float spacing, FarmPoint from,
            IReadOnlyList<FarmPoint> occupied)
        {
            return Rows(center, radius, spacing, from, occupied, null, 0f);
        }

        /// <summary>As <see cref="Rows"/>, optionally keeping a clearance around a
        /// point such as the commander's position: spots inside it, and row spots
        /// walled in by them, are worked last.</summary>
        public static List<FarmPoint> Rows(FarmPoint center, float radius, float spacing, FarmPoint from,
            IReadOnlyList<FarmPoint> occupied, FarmPoint? clearOf, float clearRadius)
        {
            return Rows(center, radius, spacing, from, occupied, clearOf, clearRadius, null);
        }

        /// <summary>As <see cref="Rows"/>; when <paramref name="usable"/> is given, a
        /// candidate spot failing that predicate is skipped. Spots that already carry
        /// a crop stay counted regardless, so a planted crop is still recognised as
        /// occupied.</summary>
        public static List<FarmPoint> Rows(FarmPoint center, float radius, float spacing, FarmPoint from,
            IReadOnlyList<FarmPoint> occupied, FarmPoint? clearOf, float clearRadius,
            Func<FarmPoint, bool> usable)
        {
            var result = new List<FarmPoint>();
            // Bad input gives an empty list. A NaN spacing or one outside 1 to 3, infinity
            // included, is rejected.
            if (!center.Finite || !from.Finite || !FarmRules.ValidRadius(radius) ||
                float.IsNaN(spacing) || spacing < 1f || spacing > 3f) return result;
            // The number of grid steps each way from the centre. Radius 10 and spacing 2 give 5,
            // so 11 by 11 candidates are filtered by the Flat distance to the centre.
            int bound = (int)Math.Floor(radius / spacing);
            var lines = new List<Row>();
            for (int iz = -bound; iz <= bound; iz++)
            {
                var row = new Row { Index = iz };
                for (int ix = -bound; ix <= bound; ix++)
                {
                    var p = new FarmPoint(center.X + ix * spacing, center.Y, center.Z + iz * spacing);
                    if (p.Flat(center) > radius) continue;
                    bool seen = false;
                    // A candidate within 0.9 × spacing of an occupied crop counts in the row's
                    // Total and marks the row Touched, but is not added to Free.
                    for (int i = 0; i < occupied.Count; i++) if (occupied[i].Flat(p) < spacing * 0.9f) { seen = true; break; }
                    // The usable predicate is consulted only for unoccupied spots, so a crop on an
                    // unusable spot still marks its row.
                    if (!seen && usable != null && !usable(p)) continue;
                    row.Total++;
                    if (seen) row.Touched = true; else row.Free.Add(p);
                }
                // A fully planted row stays in lines with no Free spots. It is left out of every
                // category below but still counts in touchedIndexes.
                if (row.Total > 0) lines.Add(row);
            }
            if (lines.Count == 0) return result;
            // A row counts as full with 4 spots, or with as many as the longest row has when every
            // row is shorter. If the longest row has 3 spots, the threshold is 3.
            var minimumTotal = Math.Min(MinimumRowSpots, lines.Max(r => r.Total));
            var worked = new List<Row>();
            // Rows are worked in three groups: rows that already carry crops, then untouched full
            // rows, then short rows last.
            var extension = lines.Where(r => r.Touched && r.Free.Count > 0 && r.Total >= minimumTotal).ToList();
            var adjacent = lines.Where(r => !r.Touched && r.Free.Count > 0 && r.Total >= minimumTotal).ToList();
            var fallback = lines.Where(r => r.Free.Count > 0 && r.Total < minimumTotal).ToList();
            var touchedIndexes = lines.Where(r => r.Touched).Select(r => r.Index).ToList();
            worked.AddRange(FromNearerEnd(extension, center, spacing, from));
            if (touchedIndexes.Count == 0)
            {
                worked.AddRange(FromNearerEnd(adjacent, center, spacing, from));
            }
            else
            {
                // Untouched rows are sorted by their index distance to the nearest planted row,
                // with ties going to the lower index. With planted row 0, rows -1, 1 and 2 come
                // out as -1, 1, 2.
                worked.AddRange(adjacent.OrderBy(r => touchedIndexes.Min(t => Math.Abs(t - r.Index))).ThenBy(r => r.Index));
            }
            worked.AddRange(FromNearerEnd(fallback, center, spacing, from));
            bool towards = true;
            // Serpentine order: the first row starts from the end nearer from.X, and each
            // following row in the list reverses direction, whether or not it sits next to the
            // previous one.
            for (int i = 0; i < worked.Count; i++)
            {
                var ordered = worked[i].Free.OrderBy(p => p.X).ToList();
                if (i == 0) towards = Math.Abs(from.X - ordered[0].X) <= Math.Abs(from.X - ordered[ordered.Count - 1].X);
                if (!towards) ordered.Reverse();
                result.AddRange(ordered);
                towards = !towards;
            }
            // Clearance deferral moves spots inside clearRadius to the end. It also moves a spot
            // whose X-neighbour on one side is inside the clearance when the other side has no
            // result spot outside it.
            if (clearOf != null && clearOf.Value.Finite && clearRadius > 0f &&
                result.Any(p => p.Flat(clearOf.Value) < clearRadius))
            {
                var c = clearOf.Value;
                // Grid cells are rounded offsets from the centre in spacing units. Only spots in
                // the result populate these sets, so occupied or unusable cells are in neither.
                var nearCells = new HashSet<(int, int)>(result.Where(p => p.Flat(c) < clearRadius)
                    .Select(p => ((int)Math.Round((p.X - center.X) / spacing), (int)Math.Round((p.Z - center.Z) / spacing))));
                var freeCells = new HashSet<(int, int)>(result.Where(p => p.Flat(c) >= clearRadius)
                    .Select(p => ((int)Math.Round((p.X - center.X) / spacing), (int)Math.Round((p.Z - center.Z) / spacing))));
                bool CoveredBy(FarmPoint p)
                {
                    if (p.Flat(c) < clearRadius) return true;
                    var (ix, iz) = ((int)Math.Round((p.X - center.X) / spacing), (int)Math.Round((p.Z - center.Z) / spacing));
                    return nearCells.Contains((ix - 1, iz)) && !freeCells.Contains((ix + 1, iz)) ||
                        nearCells.Contains((ix + 1, iz)) && !freeCells.Contains((ix - 1, iz));
                }
                // A stable partition: spots keep their serpentine order within both the clear part
                // and the deferred part.
                result = result.Where(p => !CoveredBy(p)).Concat(result.Where(CoveredBy)).ToList();
            }
            // The list is capped at 160 after ordering, so any spots dropped are the last in work
            // order, deferred ones first.
            if (result.Count > 160) result.RemoveRange(160, result.Count - 160);
            return result;
        }

        static IEnumerable<Row> FromNearerEnd(List<Row> rows, FarmPoint center, float spacing, FarmPoint from)
        {
            // Rows arrive in ascending Index. On a tie the ascending order is kept; otherwise the
            // order is reversed when from is nearer the last row.
            if (rows.Count == 0) return rows;
            var firstZ = center.Z + rows[0].Index * spacing;
            var lastZ = center.Z + rows[rows.Count - 1].Index * spacing;
            return Math.Abs(from.Z - firstZ) <= Math.Abs(from.Z - lastZ) ? (IEnumerable<Row>)rows : rows.AsEnumerable().Reverse();
        }

        /// <summary>
        /// Total counts every accepted candidate, including occupied ones. Free holds only
        /// unplanted spots, in ascending X as they were generated.
        /// </summary>
        sealed class Row
        {
            internal int Index;
            internal int Total;
            internal bool Touched;
            internal readonly List<FarmPoint> Free = new List<FarmPoint>();
        }
    }

    /// <summary>The harvest apportionment.</summary>
    public static class FarmHarvestOrder
    {
        /// <summary>The worker's next target among the ripe crops of the work list. The
        /// tie-breaks are deterministic.
        /// <paramref name="row"/> is the worker's current row (null until a harvest).</summary>
        public static FarmCropView Next(IReadOnlyList<FarmCropView> ripe, FarmPoint center, FarmPoint npc, ref int? row)
        {
            // An empty list also clears the remembered row.
            if (ripe.Count == 0) { row = null; return null; }
            var current = row;
            // The worker stays on its row while that row still has ripe crops, and only then picks
            // another.
            if (current == null || !ripe.Any(c => FarmLayout.RowOf(center, c.Point) == current.Value))
            {
                // With no row yet, the reference is the worker's unrounded Z offset in 0.75 steps;
                // otherwise it is the previous row index.
                float reference = current == null ? (npc.Z - center.Z) / FarmLayout.RowQuantum : (float)current.Value;
                // The nearest row index wins, with ties going to the lower index. A worker 2.0
                // ahead in Z gives 2.667, so ripe rows {2,4} choose 2.
                current = ripe.Select(c => FarmLayout.RowOf(center, c.Point)).Distinct()
                    .OrderBy(r => Math.Abs(r - reference)).ThenBy(r => r).First();
            }
            row = current;
            var rows = ripe.Where(c => FarmLayout.RowOf(center, c.Point) == current.Value).ToList();
            var inOrder = rows.OrderBy(c => c.Point.X).ThenBy(c => c.Id, StringComparer.Ordinal).ToList();
            var first = inOrder[0]; var last = inOrder[inOrder.Count - 1];
            // The result is whichever end of the row, lowest or highest X, is nearer the worker,
            // with ties going to the low-X end. Ties on X are broken by ordinal Id, so the choice
            // is repeatable.
            return npc.Flat(first.Point) <= npc.Flat(last.Point) ? first : last;
        }
    }

    /// <summary>The last-mile guidance of the farm work: the worker stands beside the
    /// spot along the row direction.</summary>
    public static class FarmWalk
    {
        public const float StandOffset = 1.2f;
        public const float StandTolerance = 0.9f;
        public const float StandStop = 0.5f;
        public const float ReplantWaitSeconds = 3f;

        /// <summary>The stand beside a spot along its row, facing in the row direction.</summary>
        public static FarmPoint StandFor(FarmPoint spot, float rowDirection)
        {
            // The stand is 1.2 units along Z from the spot. A zero or positive direction gives +Z.
            return new FarmPoint(spot.X, spot.Y, spot.Z + (rowDirection < 0 ? -FarmWalk.StandOffset : FarmWalk.StandOffset));
        }

        /// <summary>The row direction of an ordered work list: the initial Z stride.</summary>
        public static float RowDirection(IReadOnlyList<FarmPoint> ordered)
        {
            if (ordered.Count == 0) return 1f;
            var first = ordered[0].Z;
            // The sign comes from the first Z that differs from the first point's by more than
            // 0.01. For Z values 4, 4, 4, 6 the result is +1. An empty list, or one that never
            // changes Z, also gives +1.
            for (int i = 1; i < ordered.Count; i++) if (Math.Abs(ordered[i].Z - first) > 0.01f) return ordered[i].Z > first ? 1f : -1f;
            return 1f;
        }

    }

    /// <summary>Plant state and the why behind an idle planted field.</summary>
    public static class FarmReadiness
    {
        public static FarmStall StallOf(string status)
        {
            // Null, empty and "Healthy" mean no stall. Any other unrecognised text maps to
            // Unknown, which still counts as a stall.
            if (string.IsNullOrEmpty(status) || status == "Healthy") return FarmStall.None;
            switch (status)
            {
                case "NoSun": return FarmStall.NoSun;
                case "NoSpace": return FarmStall.NoSpace;
                case "WrongBiome": return FarmStall.WrongBiome;
                case "NotCultivated": return FarmStall.NotCultivated;
                case "TooHot": return FarmStall.TooHot;
                case "TooCold": return FarmStall.TooCold;
                default: return FarmStall.Unknown;
            }
        }

        /// <summary>The user-language key of a blocking reason.</summary>
        public static string StallKey(FarmStall stall) { return "farm.stall." + stall.ToString().ToLowerInvariant(); }

        /// <summary>A grown plant is either ripe or still growing; an immature plant
        /// is stalled when a blocking reason is known.</summary>
        public static FarmPlantState Classify(FarmPhase phase, bool exists, bool ripe, FarmStall stall)
        {
            // A missing plant is reported as missing whatever its phase.
            if (!exists) return FarmPlantState.Missing;
            // A grown plant is never reported as stalled, even when a stall reason is set.
            if (phase == FarmPhase.Grown) return ripe ? FarmPlantState.Ripe : FarmPlantState.Growing;
            return stall == FarmStall.None ? FarmPlantState.Growing : FarmPlantState.Stalled;
        }

        /// <summary>The remaining growth window of an immature plant from its age and the
        /// config growth bounds: the earliest it can be grown, and the latest by which
        /// it surely is. False for an unreadable age.</summary>
        public static bool TryEta(float ageSeconds, float growMin, float growMax, out float earliest, out float latest)
        {
            earliest = latest = 0f;
            // A negative or NaN age is unreadable, which matches the -1 default of
            // FarmPlantView.AgeSeconds. The bounds must satisfy 0 ≤ growMin ≤ growMax with growMax
            // > 0.
            if (float.IsNaN(ageSeconds) || ageSeconds < 0f || float.IsNaN(growMin) || float.IsNaN(growMax) || growMax <= 0f || growMin < 0f || growMax < growMin) return false;
            // With age 100, min 300 and max 600 the window is 200 to 500 seconds. At age 700 both
            // values clamp to 0.
            earliest = Math.Max(0f, growMin - ageSeconds);
            latest = Math.Max(0f, growMax - ageSeconds);
            return true;
        }
    }

    /// <summary>One crop of the live allotment: its sapling, the plant phase, and its
    /// growth age in seconds (negative when unreadable).</summary>
    public sealed class FarmPlantView
    {
        public string Sapling = "";
        public FarmPhase Phase;
        public bool Exists = true;
        public bool Ripe;
        public FarmStall Stall;
        public float AgeSeconds = -1f;
        public float GrowMin;
        public float GrowMax;

        /// <summary>
        /// Recomputed from the current fields on each read, so it follows any later change to them.
        /// </summary>
        public FarmPlantState State { get { return FarmReadiness.Classify(Phase, Exists, Ripe, Stall); } }
    }

    /// <summary>One crop count entry of the status summary.</summary>
    public sealed class FarmCropCount
    {
        public string Sapling = "";
        public int Planted, Growing, Ripe, Stalled;
    }

    /// <summary>Counts and ETA of a planted allotment, with the stall reasons and the
    /// per-crop breakdown.</summary>
    public sealed class FarmSummary
    {
        /// <summary>
        /// Missing is tallied only for the whole allotment and has no per-crop counterpart in
        /// FarmCropCount.
        /// </summary>
        public int Planted, Growing, Ripe, Stalled, Missing;
        public readonly List<FarmCropCount> Crops = new List<FarmCropCount>();
        public readonly Dictionary<FarmStall, int> StallReasons = new Dictionary<FarmStall, int>();
        /// <summary>True when at least one immature crop had a readable growth window.</summary>
        public bool HasEta;
        /// <summary>Earliest possible harvest across the allotment, in seconds.</summary>
        public float EarliestSeconds;
    }
}
