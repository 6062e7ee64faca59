/*
 * Plans a field shelter through a fixed chain of checks and then a candidate search. Plan stops
 * early on cheap preconditions. It then walks Candidates, builds an ArchSpec for each one and
 * generates a blueprint with ArchGenerator against a Terrain that reads the request's ground
 * through that candidate's frame. Each blueprint is then tested through FieldShelterGeometry,
 * Cover and the optional structural validator. The first one to pass goes to Fill, which counts
 * pieces, sums costs and sets the outcome; if none passes, Stop reports the most telling failure
 * that Note kept. One FieldShelterPlan carries the generation and validation counters through
 * every path.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Designs a field shelter over a workstation: tries roof sizes and headings around the
    /// station, keeps the first design that clears the station, the companions and the rest
    /// points, leaves the way in open, stands up and covers what must be covered, and prices it
    /// against the materials at hand.
    /// </summary>
    public static class FieldShelterPlanner
    {
        /// <summary>Roof sizes tried, in 2 m cells along and across the station's heading.</summary>
        private static readonly int[][] Sizes = { new[] { 2, 2 }, new[] { 3, 2 }, new[] { 3, 3 }, new[] { 4, 3 }, new[] { 4, 4 } };
        /// <summary>
        /// The pitch in degrees given to every searched candidate, and to a locked one whose
        /// LockPitch is not positive; it is also one of the two pitches whose roof piece Plan
        /// requires before searching.
        /// </summary>
        public const int DefaultPitch = 26;

        /// <summary>One site and size: the frame, the size in cells, and where the station stands in it.</summary>
        public sealed class Candidate
        {
            public ArchSiteFrame Frame;
            /// <summary>Cells along the frame's x axis.</summary>
            public int Axis;
            /// <summary>Cells along the frame's z axis.</summary>
            public int Cross;
            public int Pitch = DefaultPitch;
            /// <summary>The station stands at the middle of the design; otherwise in cell (CellX, CellZ).</summary>
            public bool Centre = true;
            public int CellX;
            public int CellZ;
        }

        /// <summary>Where a companion piece stands in the world: its offset turned by the station's heading.</summary>
        public static void CompanionWorld(FieldShelterRequest request, FieldShelterCompanion companion, out float x, out float z)
            => OffsetWorld(request, companion.OffsetX, companion.OffsetZ, out x, out z);

        /// <summary>
        /// An offset around the station in the world, turned clockwise by the station's yaw the way
        /// ArchSiteFrame turns a design.
        /// </summary>
        public static void OffsetWorld(FieldShelterRequest request, float offsetX, float offsetZ, out float x, out float z)
        {
            // Degrees become radians, then the offset is rotated: with yaw 90, cos is 0 and sin is
            // 1, so an offset of (1, 0) lands at (StationX, StationZ - 1) and (0, 1) lands at
            // (StationX + 1, StationZ).
            double yaw = request.StationYawDegrees * Math.PI / 180.0;
            double cos = Math.Cos(yaw), sin = Math.Sin(yaw);
            x = request.StationX + offsetX * (float)cos + offsetZ * (float)sin;
            z = request.StationZ - offsetX * (float)sin + offsetZ * (float)cos;
        }

        /// <summary>
        /// Returns a plan for any non-null request: Stop fills the outcome and reason on every
        /// early exit or exhausted search, and Fill fills them on success.
        /// </summary>
        public static FieldShelterPlan Plan(FieldShelterRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var plan = new FieldShelterPlan();
            // The checks run cheapest first, and the first one that fails decides the outcome
            // before any candidate is generated.
            if (request.AlreadyCovered) return Stop(plan, FieldShelterOutcome.NotNeeded, "already under a roof");
            if (!request.BuildRight) return Stop(plan, FieldShelterOutcome.NeedRight, "no right to build");
            if (!request.HammerReady) return Stop(plan, FieldShelterOutcome.NeedHammer, "no hammer");
            if (request.Catalog == null || request.Ground == null) return Stop(plan, FieldShelterOutcome.Unsupported, "no catalog or ground");
            // A wood roof piece at either pitch is enough to go on to the search.
            if (!request.Catalog.TryFind(ArchRole.Roof, ArchFamily.Wood, 26, out _) && !request.Catalog.TryFind(ArchRole.Roof, ArchFamily.Wood, 45, out _))
                return Stop(plan, FieldShelterOutcome.NoPieces, "no roof piece");

            // One height serves every frame: the ground under the station when the ground answers,
            // otherwise the station's own Y. A locked frame uses it too, even though its origin
            // lies elsewhere.
            float originY = request.Ground.TryHeight(request.StationX, request.StationZ, out float gy) ? gy : request.StationY;
            // Starts as NoSite, so with no candidates at all, or only site failures, the plan
            // reports no site.
            FieldShelterOutcome worst = FieldShelterOutcome.NoSite;
            string worstWhy = "no site";
            foreach (Candidate candidate in Candidates(request, originY))
            {
                // The cap counts validated candidates, those past geometry and cover, not
                // generated ones, and a cap of zero or less still allows one. With a cap of 2, the
                // search ends once two candidates have reached the structural check and failed it.
                if (plan.CandidatesValidated >= Math.Max(1, request.MaximumValidations)) break;
                // The running count doubles as the spec's seed, so the candidates get seeds 1, 2,
                // 3 and so on in turn.
                plan.CandidatesGenerated++;
                var spec = new ArchSpec
                {
                    Kind = ArchKind.Shelter, Axis = candidate.Axis, Cross = candidate.Cross, Pitch = candidate.Pitch,
                    Roof = ArchRoofMode.Gable, WithInterior = false, WithExterior = false, Seed = plan.CandidatesGenerated,
                };
                ArchGenerator.CellsOf(spec, out int cellsX, out int cellsZ);
                // Half the design's extent on each axis, the cell count times ArchGrid.Cell
                // halved, becomes the centre around which the frame turns grid coordinates when
                // the generator asks about ground.
                var terrain = new Terrain(request.Ground, candidate.Frame, cellsX * ArchGrid.Cell / 2, cellsZ * ArchGrid.Cell / 2);
                ArchGenResult gen = ArchGenerator.Generate(spec, request.Catalog, terrain);
                // A generator failure counts as an unstable design and keeps the generator's
                // failure and detail as the reason.
                if (!gen.Ok) { Note(ref worst, ref worstWhy, FieldShelterOutcome.NoStableDesign, gen.Failure + " " + gen.Detail); continue; }
                ArchBlueprint bp = gen.Blueprint;
                // Only walls and half walls are checked; a design with either is skipped when the
                // request forbids walls.
                if (!request.AllowWalls && (bp.CountRole(ArchRole.Wall) > 0 || bp.CountRole(ArchRole.WallHalf) > 0))
                { Note(ref worst, ref worstWhy, FieldShelterOutcome.NoStableDesign, "walls not allowed"); continue; }

                var geometry = new FieldShelterGeometry(request, candidate, originY);
                // The geometry checks run in this order, so a design that both touches a piece and
                // blocks access reports touching.
                if (geometry.Touches(bp)) { Note(ref worst, ref worstWhy, FieldShelterOutcome.NoSite, "touches the station or a companion"); continue; }
                if (!geometry.AccessOpen(bp)) { Note(ref worst, ref worstWhy, FieldShelterOutcome.AccessBlocked, "the station cannot be reached"); continue; }
                if (!geometry.RestClear(bp)) { Note(ref worst, ref worstWhy, FieldShelterOutcome.NoSite, "a rest point is blocked"); continue; }

                // Cover is checked before the candidate counts as validated, so a design that
                // covers too little never uses up the validation cap.
                double cover = Cover(request, geometry, bp);
                if (cover < request.RequiredCover) { Note(ref worst, ref worstWhy, FieldShelterOutcome.NoSite, "covers too little"); continue; }

                plan.CandidatesValidated++;
                if (request.Validator != null)
                {
                    // Without a Validator the structure is not checked and MinSupportRatio is left
                    // as it is. With one, each validated candidate overwrites the ratio, so a
                    // failed plan reports the last one evaluated.
                    ArchStructuralResult structure = ArchStructureBridge.Evaluate(bp, request.Catalog, terrain, request.Validator);
                    plan.MinSupportRatio = structure.MinRatio;
                    if (!structure.Stable) { Note(ref worst, ref worstWhy, FieldShelterOutcome.NoStableDesign, "does not stand"); continue; }
                }
                return Fill(plan, request, candidate, bp, cover);
            }
            return Stop(plan, worst, worstWhy);
        }

        /// <summary>Sizes smallest first, each at the station's heading and a quarter turn from it.</summary>
        private static IEnumerable<Candidate> Candidates(FieldShelterRequest request, float originY)
        {
            // A locked frame yields exactly one candidate at the locked origin and yaw, with its
            // sizes raised to at least one cell, and the search below is skipped.
            if (request.LockFrame)
            {
                yield return new Candidate
                {
                    Frame = new ArchSiteFrame(request.LockOriginX, originY, request.LockOriginZ, request.LockYawDegrees),
                    Axis = Math.Max(1, request.LockAxis), Cross = Math.Max(1, request.LockCross),
                    Pitch = request.LockPitch > 0 ? request.LockPitch : DefaultPitch,
                };
                yield break;
            }
            // Ten candidates come in order. For each size, turn 0 uses the station's yaw with the
            // size as listed, then turn 1 uses yaw plus 90 with along and across swapped; so {3,
            // 2} gives 3 by 2 first, then 2 by 3 in the turned frame.
            foreach (int[] size in Sizes)
                for (int turn = 0; turn < 2; turn++)
                    yield return new Candidate
                    {
                        Frame = new ArchSiteFrame(request.StationX, originY, request.StationZ, request.StationYawDegrees + 90f * turn),
                        Axis = turn == 0 ? size[0] : size[1], Cross = turn == 0 ? size[1] : size[0],
                    };
        }

        /// <summary>
        /// The share of what must stand under the roof that does: the station and every companion
        /// marked Covered, counted as covered when its local position lies on the design's footprint.
        /// </summary>
        private static double Cover(FieldShelterRequest request, FieldShelterGeometry geometry, ArchBlueprint bp)
        {
            // The station always counts toward the total, and only companions flagged Covered add
            // to it. With the station covered and two flagged companions, one of them off the
            // footprint, the share is 2 / 3. The index i runs over the full companion list.
            int wanted = 1, covered = OnFootprint(bp, geometry.StationLocal) ? 1 : 0;
            for (int i = 0; i < request.Companions.Count; i++)
            {
                if (!request.Companions[i].Covered) continue;
                wanted++;
                if (OnFootprint(bp, geometry.CompanionLocal(i, out _))) covered++;
            }
            return (double)covered / wanted;
        }

        private static bool OnFootprint(ArchBlueprint bp, StructureVec3 local)
        {
            // Local metres become 2 m cells by flooring, so 3.1 falls in cell 1 and -0.5 in cell
            // -1, which lies outside and counts as not covered.
            int cx = (int)Math.Floor(local.X / 2f), cz = (int)Math.Floor(local.Z / 2f);
            if (cx < 0 || cz < 0 || cx >= bp.CellsX || cz >= bp.CellsZ) return false;
            // Within the blueprint's cell counts, a cell past the footprint array's own bounds
            // counts as covered; otherwise the array's flag decides.
            return bp.Footprint.GetLength(0) <= cx || bp.Footprint.GetLength(1) <= cz || bp.Footprint[cx, cz];
        }

        private static FieldShelterPlan Fill(FieldShelterPlan plan, FieldShelterRequest request, Candidate candidate, ArchBlueprint bp, double cover)
        {
            plan.Blueprint = bp;
            plan.Frame = candidate.Frame;
            plan.Cover = cover;
            // Fill is reached only after the cover check has passed, so CoverOk comes out true on
            // that path.
            plan.CoverOk = cover >= request.RequiredCover;
            plan.PieceCount = bp.Pieces.Count;
            plan.PoleCount = bp.CountRole(ArchRole.Pole);
            plan.RoofCount = bp.CountRole(ArchRole.Roof) + bp.CountRole(ArchRole.RoofRidge);
            plan.WallCount = bp.CountRole(ArchRole.Wall);
            plan.HalfWallCount = bp.CountRole(ArchRole.WallHalf);
            plan.BeamCount = bp.CountRole(ArchRole.Beam);
            // Cells are 2 m, so Axis 3 and Cross 2 read "6x4 m roof".
            plan.Shape = candidate.Axis * 2 + "x" + candidate.Cross * 2 + " m roof";
            // Costs from every piece are summed per item name into plan.Cost. Then each item whose
            // total exceeds what Materials holds, with a missing entry counting as zero, is listed
            // with its need and what is held.
            foreach (IReadOnlyDictionary<string, int> cost in ArchStaging.CostsOf(bp))
                foreach (KeyValuePair<string, int> kv in cost)
                    plan.Cost[kv.Key] = (plan.Cost.TryGetValue(kv.Key, out int had) ? had : 0) + kv.Value;
            foreach (KeyValuePair<string, int> kv in plan.Cost)
            {
                int have = request.Materials.TryGetValue(kv.Key, out int h) ? h : 0;
                if (have < kv.Value) plan.Missing.Add(new ArchMissing { Item = kv.Key, Need = kv.Value, Have = have });
            }
            // Only the first piece whose required station is not nearby is recorded; pieces with
            // no station name are passed over.
            foreach (ArchPiece piece in bp.Pieces)
                if (piece.Spec != null && piece.Spec.Station.Length > 0 && !request.StationsNearby.Contains(piece.Spec.Station))
                { plan.MissingStation = piece.Spec.Station; break; }
            // A missing station outranks missing materials, so a plan short of both reports
            // NeedStation.
            plan.Outcome = plan.MissingStation.Length > 0 ? FieldShelterOutcome.NeedStation
                : plan.Missing.Count > 0 ? FieldShelterOutcome.NeedMaterials : FieldShelterOutcome.Ready;
            plan.Detail = plan.Shape + ", " + plan.PieceCount + " pieces";
            return plan;
        }

        /// <summary>
        /// A non-NoSite outcome always replaces the kept one, so the latest such failure wins,
        /// while NoSite only replaces NoSite. AccessBlocked then NoSite keeps AccessBlocked;
        /// AccessBlocked then NoStableDesign keeps NoStableDesign.
        /// </summary>
        private static void Note(ref FieldShelterOutcome worst, ref string why, FieldShelterOutcome outcome, string detail)
        {
            // A design that was generated and failed later says more than no site at all.
            if (worst == FieldShelterOutcome.NoSite || outcome != FieldShelterOutcome.NoSite) { worst = outcome; why = detail; }
        }

        /// <summary>
        /// Detail and RejectedBy get the same reason, and any counters already gathered stay on the
        /// plan.
        /// </summary>
        private static FieldShelterPlan Stop(FieldShelterPlan plan, FieldShelterOutcome outcome, string detail)
        {
            plan.Outcome = outcome;
            plan.Detail = detail;
            plan.RejectedBy = detail;
            return plan;
        }

        /// <summary>The request's ground seen through the design's frame, in quarter units.</summary>
        private sealed class Terrain : IArchTerrain
        {
            private readonly IFieldShelterGround ground;
            private readonly ArchSiteFrame frame;
            private readonly int centerXQ, centerZQ;

            public Terrain(IFieldShelterGround ground, ArchSiteFrame frame, int centerXQ, int centerZQ)
            {
                this.ground = ground; this.frame = frame; this.centerXQ = centerXQ; this.centerZQ = centerZQ;
            }

            /// <summary>
            /// Grid coordinates at height 0 are turned into world x and z through the frame around
            /// the stored centre; the world height is dropped.
            /// </summary>
            private void World(int xq, int zq, out float x, out float z) => frame.ToWorld(centerXQ, centerZQ, xq, 0, zq, out x, out _, out z);

            public bool TryGroundQ(int xq, int zq, out int groundQ)
            {
                World(xq, zq, out float x, out float z);
                groundQ = 0;
                if (!ground.TryHeight(x, z, out float h)) return false;
                // Heights are returned relative to the frame's origin height and rounded to grid
                // units by ArchGrid.Round; groundQ stays 0 when the ground gives no answer.
                groundQ = ArchGrid.Round(h - frame.OriginY);
                return true;
            }

            public bool IsWater(int xq, int zq) { World(xq, zq, out float x, out float z); return ground.IsWater(x, z); }
            public bool IsBlocked(int xq, int zq) { World(xq, zq, out float x, out float z); return ground.IsBlocked(x, z); }
        }
    }
}
