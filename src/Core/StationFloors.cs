using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Read-only reconstruction of a building's interior floor plate, and the choice of interior
    // station sites. Plan units: 0.25 m, measured in the floor session's own frame.
    public static class StationFloors
    {
        /// <summary>
        /// A candidate closer than this to the anchor is dropped.
        /// </summary>
        public const float MinimumGap = 1f;     // a candidate keeps at least 1 m from the anchor
        /// <summary>
        /// At most this many candidates are returned, nearest first; the rest of the sorted list is
        /// dropped.
        /// </summary>
        public const int MaximumInteriorCandidates = 48;
        public const int SlabDepthQ = 8;        // one floor slab spans 8 quarters (2 m)

        /// <summary>
        /// A session counts only once its floor is known, it has left the None and Proposed phases,
        /// and it records at least one piece; otherwise every query below finds no floor.
        /// </summary>
        public static bool Usable(BuildSession s)
        { return s != null && s.FloorKnown && s.Phase != BuildSessionPhase.None && s.Phase != BuildSessionPhase.Proposed && s.Pieces.Count > 0; }

        /// <summary>
        /// Floor top in world metres: OriginY 10 with FloorTopQ 12 gives 10 + 3 = 13 m.
        /// </summary>
        public static float FloorY(BuildSession s) { return s.OriginY + s.FloorTopQ * 0.25f; }

        /// <summary>
        /// Rotates the offset from the origin by the session yaw and scales it to quarters; ToWorld
        /// is its exact inverse. With yaw 0, a point 1 m along +x from the origin lands at CenterXQ
        /// + 4.
        /// </summary>
        public static void ToPlan(BuildSession s, float x, float z, out double xq, out double zq)
        {
            double yawRad = s.YawDegrees * Math.PI / 180.0;
            double c = Math.Cos(yawRad), k = Math.Sin(yawRad);
            double sx = x - s.OriginX, sz = z - s.OriginZ;
            xq = s.CenterXQ + (sx * c - sz * k) / 0.25;
            zq = s.CenterZQ + (sx * k + sz * c) / 0.25;
        }

        public static void ToWorld(BuildSession s, double xq, double zq, out float x, out float z)
        {
            double yawRad = s.YawDegrees * Math.PI / 180.0;
            double c = Math.Cos(yawRad), k = Math.Sin(yawRad);
            double sx = (xq - s.CenterXQ) * 0.25, sz = (zq - s.CenterZQ) * 0.25;
            x = (float)(s.OriginX + sx * c + sz * k);
            z = (float)(s.OriginZ - sx * k + sz * c);
        }

        /// <summary>
        /// Packs two cell indices into one key. The uint cast keeps a negative b from
        /// sign-extending over a's high bits, so the shift-and-truncate unpacking in
        /// InteriorCandidates gives both back.
        /// </summary>
        static long Key(int a, int b) { return ((long)a << 32) ^ (uint)b; }

        /// <summary>
        /// Floors rather than truncating, so negative plan coordinates fall in the lower cell: -1
        /// quarter with unit 8 is cell -1, not 0.
        /// </summary>
        static int FloorDiv(double value, int unit) { return (int)Math.Floor(value / unit); }

        // The cells the recorded floor slabs cover: one 2 m plan cell per finished slab
        // lying within one slab depth below the floor top.
        public static HashSet<long> StandingCells(BuildSession s)
        {
            var cells = new HashSet<long>();
            if (!Usable(s))
                return cells;
            foreach (var piece in s.Pieces)
            {
                if (piece.Role != ArchRole.Floor || piece.Stage != ArchStage.Floors || !piece.Done)
                    continue;
                // Only slabs recorded from one slab depth below the floor top up to the top itself
                // count.
                if (piece.Y > s.FloorTopQ || piece.Y < s.FloorTopQ - SlabDepthQ)
                    continue;
                cells.Add(Key(FloorDiv(piece.X, SlabDepthQ), FloorDiv(piece.Z, SlabDepthQ)));
            }
            return cells;
        }

        // True when the world point stands on the session's interior and yields its height.
        // ONE predicate for both walking and station siting.
        public static bool TryFloorAt(BuildSession s, float x, float z, float margin, out float y)
        {
            y = 0f;
            if (s == null || !Usable(s) || !Finite(x) || !Finite(z))
                return false;
            return OnFloor(s, StandingCells(s), x, z, margin, out y);
        }

        static bool OnFloor(BuildSession s, HashSet<long> cells, float x, float z, float margin, out float y)
        {
            y = 0f;
            if (cells.Count == 0)
                return false;
            ToPlan(s, x, z, out double xq, out double zq);
            // Margin in metres as quarters, so 0.5 m is 2; a NaN, infinite or negative margin
            // counts as 0.
            double reachQ = Math.Max(0f, Finite(margin) ? margin : 0f) / 0.25f;
            // Every corner of the square reaching margin each way must sit on a covered cell.
            // Corners alone reach every cell the square touches only while it is no wider than one
            // slab, that is, margin up to 1 m.
            for (int dx = -1; dx <= 1; dx += 2)
                for (int dz = -1; dz <= 1; dz += 2)
                {
                    if (!cells.Contains(Key(FloorDiv(xq + dx * reachQ, SlabDepthQ),
                                            FloorDiv(zq + dz * reachQ, SlabDepthQ))))
                        return false;
                }
            // One height for the whole interior: the session's floor top, not a per-slab value.
            y = FloorY(s);
            return true;
        }

        // The highest floor over all walked houses.
        public static bool TrySurface(IEnumerable<BuildSession> sessions, float x, float z,
                                      float margin, out float y)
        {
            y = 0f;
            bool any = false;
            if (sessions == null)
                return false;
            foreach (var session in sessions)
            {
                if (!TryFloorAt(session, x, z, margin, out float top))
                    continue;
                // The first hit is taken whatever its height; later ones only if higher.
                if (!any || top > y)
                {
                    y = top;    // the highest floor, not a lower one under an overhang
                    any = true;
                }
            }
            return any;
        }

        // The session whose interior the point stands on (the highest, if several do).
        public static BuildSession HouseAt(IEnumerable<BuildSession> sessions, float x, float z)
        {
            BuildSession best = null;
            float bestY = float.NegativeInfinity;
            if (sessions == null)
                return null;
            foreach (var session in sessions)
            {
                // Zero margin means only the point itself must be over a slab. Only a strictly
                // higher floor wins, so on equal heights the earlier session is kept.
                if (TryFloorAt(session, x, z, 0f, out float top) && top > bestY)
                {
                    best = session;
                    bestY = top;
                }
            }
            return best;
        }

        // Interior cells a station may claim, measured in the procedure's own plan frame and
        // tested by the same geometry as walking.
        public static List<StationCandidate> InteriorCandidates(IEnumerable<BuildSession> sessions, StationSiteRequest request)
        {
            var result = new List<StationCandidate>();
            if (request == null || request.Piece == null || !Finite(request.AnchorX) || !Finite(request.AnchorZ))
                return result;
            BuildSession session = HouseAt(sessions, request.AnchorX, request.AnchorZ);
            if (session == null)
                return result;
            float limit = StationSiteRules.CandidateLimit(request);
            // Built once here and passed to OnFloor directly, instead of TryFloorAt rebuilding it
            // for every sub-cell.
            HashSet<long> standing = StandingCells(session);

            // Interior furnishing other than rugs already occupies its 1 m cell.
            var occupied = new HashSet<long>();
            foreach (var existing in session.Pieces)
                if (existing.Stage == ArchStage.Interior && existing.Role != ArchRole.Rug)
                    occupied.Add(Key(FloorDiv(existing.X, 4), FloorDiv(existing.Z, 4)));

            ToPlan(session, request.AnchorX, request.AnchorZ, out double qx, out double qz);
            var found = new List<(double d, int cx, int cz, float x, float z, int rung)>();
            foreach (long key in standing)
            {
                int cx = (int)(key >> 32), cz = (int)key;
                for (int a = 0; a < 2; a++)
                    for (int b = 0; b < 2; b++)      // four 1 m sub-cells of the slab (session frame)
                    {
                        // Slab cell c covers quarters 8c to 8c+7, which are 1 m sub-cells 2c and
                        // 2c+1, the same grid the occupied set uses. Slab -1 holds sub-cells -2
                        // and -1.
                        int sx = cx * 2 + a, sz = cz * 2 + b;
                        if (occupied.Contains(Key(sx, sz)))
                            continue;
                        double centreQX = sx * 4 + 2, centreQZ = sz * 4 + 2;   // 1 m, on the 4-quarter datum
                        ToWorld(session, centreQX, centreQZ, out float x, out float z);
                        double ddx = x - request.AnchorX, ddz = z - request.AnchorZ;
                        double d = Math.Sqrt(ddx * ddx + ddz * ddz);
                        // The 0.001 m slack keeps a site at exactly the limit despite rounding in
                        // the world round trip.
                        if (d < MinimumGap || d > limit + 0.001)
                            continue;
                        // With a margin 0.001 m short of 0.5 m the test corners sit just inside the
                        // sub-cell's edges, so the whole 1 m sub-cell, not just its centre, must lie
                        // over recorded slabs.
                        if (!OnFloor(session, standing, x, z, 0.5f - 0.001f, out float _))
                            continue;
                        if (request.HasApproach && StationSiteRules.BlocksApproach(request.AnchorX, request.AnchorZ,
                                request.ApproachX, request.ApproachZ, x, z))
                            continue;
                        // Turn toward the anchor along the dominant plan axis.
                        double hx = qx - centreQX, hz = qz - centreQZ;
                        // Rung 0 faces plan +z, 1 faces +x, 2 faces -z and 3 faces -x; an exact
                        // diagonal counts as the z axis.
                        int rung = Math.Abs(hz) >= Math.Abs(hx) ? (hz >= 0 ? 0 : 2) : (hx >= 0 ? 1 : 3);
                        found.Add((d, sx, sz, x, z, rung));
                    }
            }
            // Distance first, then cell indices, so equal distances sort the same way however the
            // hash set enumerates.
            found.Sort((a, b) =>
            {
                if (a.d != b.d)
                    return a.d.CompareTo(b.d);
                if (a.cx != b.cx)
                    return a.cx.CompareTo(b.cx);
                return a.cz.CompareTo(b.cz);
            });
            int emit = Math.Min(found.Count, MaximumInteriorCandidates);
            for (int index = 0; index < emit; index++)
            {
                var item = found[index];
                // The double modulo keeps the yaw in [0, 360) when the session yaw is negative:
                // -90 with rung 0 gives 270, and 300 with rung 2 gives 120.
                float yaw = ((session.YawDegrees + item.rung * 90f) % 360f + 360f) % 360f;
                // The candidate index is its rank in this sorted order.
                result.Add(new StationCandidate(index, item.x, item.z, yaw, (float)item.d));
            }
            return result;
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
