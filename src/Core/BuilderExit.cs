/*
 * Decides whether a builder standing inside a structure under construction can still walk out, and
 * if not, what to do about it. SolidsOf turns session pieces into boxes, with floor extents in
 * quarter-metre grid cells and heights in metres. SpotOf maps a world position onto the same grid.
 * Judge lays a cell grid with a margin around the solid pieces and marks the finished pieces that
 * block at foot height, widened by the body radius. It floods inward from the grid's outer ring to
 * find open ground, then walks breadth-first from the builder toward it. The result reports
 * stepping aside before a new piece closes the way, leaving raised floor tiles, or being enclosed
 * with the cheapest single removal. Each path is thinned into waypoints by line-of-sight checks.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BuilderExit
    {
        /// <summary>
        /// All metre distances are divided by this quarter-metre cell size: the 0.45 m radius is
        /// 1.8 cells.
        /// </summary>
        public const float CellMetres = 0.25f;
        public const float RadiusMetres = 0.45f;
        /// <summary>
        /// HeightMetres and StepMetres set the band above the feet in which a solid blocks (see
        /// Blocks).
        /// </summary>
        public const float HeightMetres = 1.85f;
        public const float StepMetres = 0.4f;
        /// <summary>
        /// 3 m of margin is 12 cells added on every side of the structure's footprint.
        /// </summary>
        public const float MarginMetres = 3f;
        public const float SafetyMetres = 0.5f;
        /// <summary>
        /// Cells within 2 of the start count as walkable even when marked, so a builder whose own
        /// cell lies under a widened solid can still move off it.
        /// </summary>
        public const int SlackCells = 2;
        /// <summary>
        /// MaximumCells caps the grid's area in Judge, and MaximumSolids caps how many pieces
        /// SolidsOf reads.
        /// </summary>
        public const int MaximumCells = 60000;
        public const int MaximumSolids = 900;
        /// <summary>
        /// Lower removal cost is preferred: beams first, then walls and fences, then any other
        /// removable piece.
        /// </summary>
        private const int RoleCostBeam = 0;
        private const int RoleCostWall = 1;
        private const int RoleCostPanel = 2;

        /// <summary>
        /// The first four entries are straight steps and the last four diagonal steps. The searches
        /// test direction &gt;= 4 to stop a diagonal step from cutting a blocked corner.
        /// </summary>
        private static readonly int[] StepX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] StepZ = { 0, 0, 1, -1, 1, -1, 1, -1 };

        /// <summary>
        /// Pieces the builder can walk through or over. Any role not listed counts as solid.
        /// </summary>
        public static bool IsPassable(ArchRole role)
        {
            switch (role)
            {
                default:
                    return false;
                case ArchRole.Door:
                case ArchRole.Ladder:
                case ArchRole.Stair:
                case ArchRole.Gate:
                case ArchRole.Bed:
                case ArchRole.Chair:
                case ArchRole.Table:
                case ArchRole.Bench:
                case ArchRole.Chest:
                case ArchRole.Workbench:
                case ArchRole.Forge:
                case ArchRole.Extension:
                case ArchRole.FirePit:
                case ArchRole.Hearth:
                case ArchRole.Torch:
                case ArchRole.PathTile:
                case ArchRole.Rug:
                case ArchRole.Banner:
                    return true;
            }
        }

        public static bool IsRemovable(ArchRole role)
        {
            return role == ArchRole.Beam || role == ArchRole.Wall
                || role == ArchRole.WallHalf || role == ArchRole.WallQuarter
                || role == ArchRole.Fence || role == ArchRole.Window;
        }

        /// <summary>
        /// Half walls, quarter walls and windows fall through to the panel cost of 2.
        /// </summary>
        private static int RemovalCost(ArchRole role)
        {
            switch (role)
            {
                case ArchRole.Wall: case ArchRole.Fence: return RoleCostWall;
                case ArchRole.Beam: return RoleCostBeam;
                default: return RoleCostPanel;
            }
        }

        /// <summary>
        /// A non-passable solid blocks when its top is above the step height over the feet and its
        /// bottom is below head height. With feet at 0, a piece from 0 to 0.3 m is stepped over,
        /// and one starting at 2.0 m passes overhead.
        /// </summary>
        public static bool Blocks(ExitSolid solid, float feetMetres)
        {
            return solid != null && !solid.Passable
                && solid.Y1 > feetMetres + StepMetres
                && solid.Y0 < feetMetres + HeightMetres;
        }

        /// <summary>
        /// A piece whose prefab the catalog lacks is skipped, but the loop index is still stored as
        /// Index, so Index always equals the piece's place in session.Pieces.
        /// </summary>
        public static List<ExitSolid> SolidsOf(BuildSession session, IArchPieceCatalog catalog)
        {
            List<ExitSolid> solids = new List<ExitSolid>();
            if (session == null || catalog == null) return solids;
            ArchSeatPlan plan = ArchSeatPlan.ForSession(session);
            int count = Math.Min(session.Pieces.Count, MaximumSolids);
            for (int i = 0; i < count; i++)
            {
                BuildSessionPiece piece = session.Pieces[i];
                ArchPieceSpec spec;
                if (!catalog.TryGet(piece.Prefab, out spec) || spec == null) continue;
                // Adding 4 before the second modulo keeps the turn count in 0..3 when the
                // difference is negative. For example, yaw 1 with offset 3 gives −2 % 4 = −2, then
                // (−2 + 4) % 4 = 2.
                int normalized = (((piece.Yaw - spec.YawOffset) % 4) + 4) % 4;
                ArchBox box = ArchGrid.BoxOf(spec, piece.X, piece.Y, piece.Z, normalized);
                // Box heights are grid quarter-units; they become metres by multiplying by
                // CellMetres and are lowered by the seat plan's drop for this piece. Standing
                // comes from Done, and Judge marks only standing pieces.
                float drop = plan.DropOf(piece);
                solids.Add(new ExitSolid
                {
                    Index = i, Prefab = piece.Prefab, Role = piece.Role,
                    X0 = box.X0, Z0 = box.Z0, X1 = box.X1, Z1 = box.Z1,
                    Y0 = box.Y0 * CellMetres - drop, Y1 = box.Y1 * CellMetres - drop,
                    Standing = piece.Done, Passable = IsPassable(piece.Role)
                });
            }
            return solids;
        }

        /// <summary>The floor level in metres relative to the origin, or NaN when no foundation piece is
        /// in that stage yet.</summary>
        public static float SlabMetres(BuildSession session)
        {
            // Returns NaN when the session is missing, its floor is unknown or it has no pieces.
            if (session == null || !session.FloorKnown || session.Pieces.Count == 0) return float.NaN;
            bool foundation = false;
            for (int i = 0; i < session.Pieces.Count; i++)
            {
                BuildSessionPiece piece = session.Pieces[i];
                // Only a pole, beam or base pillar in the foundation stage counts as proof that a
                // foundation exists.
                if (piece.Stage == ArchStage.Foundation && (piece.Role == ArchRole.Pole || piece.Role == ArchRole.Beam || piece.Role == ArchRole.BasePillar))
                {
                    foundation = true;
                    break;
                }
            }
            if (!foundation) return float.NaN;
            float floor = session.FloorTopQ * CellMetres;
            // When the seat plan reports any entry, the returned level is lowered by a fixed
            // offset.
            return ArchSeatPlan.ForSession(session).Any ? floor - 0.153117f : floor;
        }

        /// <summary>The slab level once every stair stands; NaN when there is no stair or one is not done.</summary>
        public static float DeckMetres(BuildSession session)
        {
            // Passing no check means only stairs marked Done count as standing.
            return DeckMetres(session, null);
        }

        /// <summary>DeckMetres that also counts a stair as standing when the given check says so for its index.</summary>
        public static float DeckMetres(BuildSession session, Func<int, bool> standing)
        {
            // Returns NaN when there is no floor level, when the session has no stair, or when any
            // stair is neither done nor vouched for by the check. Otherwise it returns the slab
            // level unchanged.
            float slab = SlabMetres(session);
            if (float.IsNaN(slab) || session == null) return float.NaN;
            bool any = false;
            for (int i = 0; i < session.Pieces.Count; i++)
            {
                BuildSessionPiece piece = session.Pieces[i];
                if (piece.Role != ArchRole.Stair) continue;
                any = true;
                // The check receives the stair's index in session.Pieces.
                if (!piece.Done && (standing == null || !standing(i))) return float.NaN;
            }
            return any ? slab : float.NaN;
        }

        /// <summary>The grid spot a world position names.</summary>
        public static ExitSpot SpotOf(BuildSession session, float worldX, float worldY, float worldZ)
        {
            if (session == null) return new ExitSpot(float.NaN, float.NaN, float.NaN);
            // Rotates the offset from the origin by the session's yaw, divides by the cell size
            // and adds the centre cell. At yaw 0, 1 m along +X from the origin lands at CenterXQ +
            // 4. The height stays in metres, relative to the origin.
            double yaw = session.YawDegrees * Math.PI / 180;
            double cos = Math.Cos(yaw);
            double sin = Math.Sin(yaw);
            double relativeX = worldX - session.OriginX;
            double relativeZ = worldZ - session.OriginZ;
            double localX = relativeX * cos - relativeZ * sin;
            double localZ = relativeX * sin + relativeZ * cos;
            return new ExitSpot(
                (float)(session.CenterXQ + localX / CellMetres),
                (float)(session.CenterZQ + localZ / CellMetres),
                worldY - session.OriginY);
        }

        /// <summary>A grid spot back to world metres, the session's rotation carried backwards as the
        /// inverse of SpotOf.</summary>
        public static void WorldOf(BuildSession session, ExitPoint point, out float worldX, out float worldZ)
        {
            // Has no null check, so the session must not be null. It applies the rotation
            // backwards and converts cells to metres; height is not converted.
            double yaw = session.YawDegrees * Math.PI / 180;
            double cos = Math.Cos(yaw);
            double sin = Math.Sin(yaw);
            double localX = (point.Xq - session.CenterXQ) * CellMetres;
            double localZ = (point.Zq - session.CenterZQ) * CellMetres;
            worldX = (float)(session.OriginX + localX * cos + localZ * sin);
            worldZ = (float)(session.OriginZ - localX * sin + localZ * cos);
        }

        // ===== the reckoning =====

        /// <summary>A cell is walkable when it lies in the grid and is free, or lies within the slack
        /// around the start.</summary>
        private static bool Walkable(Grid grid, int x, int z, int startX, int startZ)
        {
            // A marked cell within the slack square around the start still counts as walkable.
            return grid.In(x, z) && (!grid.Cells[grid.At(x, z)] || (Math.Abs(x - startX) <= SlackCells && Math.Abs(z - startZ) <= SlackCells));
        }

        /// <summary>Where the feet could stand that is not the structure: every open cell the open ground around can
        /// walk to, the boundary ring included.</summary>
        private static bool[] OpenCells(Grid grid)
        {
            // Seeds every unmarked cell on the outer ring, then floods over unmarked cells in
            // eight directions. A diagonal step is taken only when both straight neighbours are
            // unmarked. Unlike Walk, this flood grants no slack around the start.
            bool[] open = new bool[grid.Cells.Length];
            Queue<int> queue = new Queue<int>();
            for (int x = grid.X0; x < grid.X0 + grid.W; x++)
                for (int z = grid.Z0; z < grid.Z0 + grid.H; z++)
                {
                    if (!grid.Ring(x, z) || grid.Cells[grid.At(x, z)]) continue;
                    open[grid.At(x, z)] = true;
                    queue.Enqueue(grid.At(x, z));
                }
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                // Decodes the flat index the same way At encodes it: column = index % W, row =
                // index / W.
                int x = grid.X0 + index % grid.W;
                int z = grid.Z0 + index / grid.W;
                for (int direction = 0; direction < 8; direction++)
                {
                    int nx = x + StepX[direction];
                    int nz = z + StepZ[direction];
                    if (!grid.In(nx, nz) || grid.Cells[grid.At(nx, nz)] || open[grid.At(nx, nz)]) continue;
                    if (direction >= 4 && (grid.Blocked(x + StepX[direction], z) || grid.Blocked(x, z + StepZ[direction]))) continue;
                    open[grid.At(nx, nz)] = true;
                    queue.Enqueue(grid.At(nx, nz));
                }
            }
            return open;
        }

        /// <summary>Breadth-first from the standing spot over grid cells, each cell carrying the index of its
        /// predecessor in an array and the walk rebuilt once at the answer.</summary>
        private static List<int> Walk(Grid grid, int startX, int startZ, Func<int, int, bool> goal, out int region)
        {
            // In from[], −2 marks an unvisited cell and −1 marks the start. Region counts every
            // dequeued cell, including the goal. Returns null when the start lies outside the grid
            // or no goal is reached.
            region = 0;
            if (!grid.In(startX, startZ)) return null;
            int[] from = new int[grid.Cells.Length];
            for (int i = 0; i < from.Length; i++) from[i] = -2;
            Queue<int> queue = new Queue<int>();
            int start = grid.At(startX, startZ);
            from[start] = -1;
            queue.Enqueue(start);
            int found = -1;
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                region++;
                int x = grid.X0 + index % grid.W;
                int z = grid.Z0 + index / grid.W;
                // The goal is tested when a cell is dequeued, so a start that already meets it
                // gives a one-cell path.
                if (goal(x, z)) { found = index; break; }
                for (int direction = 0; direction < 8; direction++)
                {
                    int nx = x + StepX[direction];
                    int nz = z + StepZ[direction];
                    if (!Walkable(grid, nx, nz, startX, startZ) || from[grid.At(nx, nz)] != -2) continue;
                    if (direction >= 4 && (!Walkable(grid, x + StepX[direction], z, startX, startZ) || !Walkable(grid, x, z + StepZ[direction], startX, startZ))) continue;
                    from[grid.At(nx, nz)] = index;
                    queue.Enqueue(grid.At(nx, nz));
                }
            }
            if (found < 0) return null;
            List<int> cells = new List<int>();
            // Follows predecessors back to the start's −1, then reverses, so the path runs from
            // start to goal and includes both.
            for (int current = found; current >= 0; current = from[current]) cells.Add(current);
            cells.Reverse();
            return cells;
        }

        /// <summary>
        /// From each cell, jumps to the farthest later cell in clear sight, or to the next cell
        /// when none is visible. Each waypoint is a cell centre, and the start cell itself is never
        /// added.
        /// </summary>
        private static void Waypoints(Grid grid, List<int> path, int startX, int startZ, List<ExitPoint> into)
        {
            int i = 0;
            while (i < path.Count - 1)
            {
                int far = i + 1;
                for (int j = path.Count - 1; j > i + 1; j--)
                    if (Sees(grid, path[i], path[j], startX, startZ)) { far = j; break; }
                int cellX = grid.X0 + path[far] % grid.W;
                int cellZ = grid.Z0 + path[far] / grid.W;
                into.Add(new ExitPoint(cellX + 0.5f, cellZ + 0.5f));
                i = far;
            }
        }

        /// <summary>
        /// Samples the segment between the two cell centres every half cell; the endpoints are not
        /// tested. A 3-cell distance gives 6 steps, so 5 interior points are checked with Walkable.
        /// </summary>
        private static bool Sees(Grid grid, int a, int b, int startX, int startZ)
        {
            double ax = grid.X0 + a % grid.W + 0.5, az = grid.Z0 + a / grid.W + 0.5;
            double bx = grid.X0 + b % grid.W + 0.5, bz = grid.Z0 + b / grid.W + 0.5;
            double length = Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
            int steps = Math.Max(1, (int)Math.Ceiling(length * 2));
            for (int step = 1; step < steps; step++)
            {
                double fraction = (double)step / steps;
                int cellX = (int)Math.Floor(ax + (bx - ax) * fraction);
                int cellZ = (int)Math.Floor(az + (bz - az) * fraction);
                if (!Walkable(grid, cellX, cellZ, startX, startZ)) return false;
            }
            return true;
        }

        public static ExitAnswer Judge(IReadOnlyList<ExitSolid> solids, int adding, ExitSpot spot)
        {
            ExitAnswer answer = new ExitAnswer();
            // Nothing is reported without solids or with an invalid spot.
            if (solids == null || solids.Count == 0 || !spot.Valid) return answer;
            // The bounding box covers every non-passable solid, whether or not it is finished or
            // blocks at this height.
            int minimumX = int.MaxValue, minimumZ = int.MaxValue, maximumX = int.MinValue, maximumZ = int.MinValue;
            foreach (ExitSolid solid in solids)
            {
                if (solid == null || solid.Passable) continue;
                minimumX = Math.Min(minimumX, solid.X0); minimumZ = Math.Min(minimumZ, solid.Z0);
                maximumX = Math.Max(maximumX, solid.X1); maximumZ = Math.Max(maximumZ, solid.Z1);
            }
            if (minimumX == int.MaxValue) return answer;
            int margin = (int)Math.Ceiling(MarginMetres / CellMetres);
            int gx0 = minimumX - margin, gz0 = minimumZ - margin;
            int gw = maximumX - minimumX + 2 * margin, gh = maximumZ - minimumZ + 2 * margin;
            // A grid with no area, or more than 60000 cells, is given up. For example, 244 × 244
            // fits and 245 × 245 does not.
            if (gw <= 0 || gh <= 0 || (long)gw * gh > MaximumCells) return answer;
            int startX = (int)Math.Floor(spot.Xq), startZ = (int)Math.Floor(spot.Zq);
            Grid grid = new Grid(gx0, gz0, gw, gh);
            // A builder outside the grid or on its outer ring is already out, so nothing is
            // reported.
            if (!grid.In(startX, startZ) || grid.Ring(startX, startZ)) return answer;
            float feet = spot.FeetMetres;
            double radius = RadiusMetres / CellMetres;
            // Radius is 1.8 cells. Edge adds the 0.5 m safety distance, giving 3.8 cells.
            double edge = (RadiusMetres + SafetyMetres) / CellMetres;
            ExitSolid added = adding >= 0 && adding < solids.Count ? solids[adding] : null;
            for (int i = 0; i < solids.Count; i++)
            {
                ExitSolid solid = solids[i];
                // The piece being added and unfinished pieces are left out; the added piece is
                // only considered through the copies below.
                if (solid == null || i == adding || !solid.Standing || !Blocks(solid, feet)) continue;
                grid.Mark(solid, radius);
            }
            // When the added piece does not block, shut and away share the base grid. Otherwise
            // they are copies, so the base grid stays free of the new piece.
            Grid shut = grid, away = grid;
            bool addingShutsIt = added != null && Blocks(added, feet);
            if (addingShutsIt)
            {
                shut = grid.Copy(); shut.Mark(added, radius);
                away = grid.Copy(); away.Mark(added, edge);
            }
            // Open ground is measured as it would be with the new piece in place.
            bool[] reach = OpenCells(shut);
            // The check for being stranded on raised tiles uses the base grid and runs before any
            // other test.
            if (spot.Marooned && PlanStepOff(solids, grid, startX, startZ, answer)) return answer;
            // When the builder's cell stays free and joined to open ground even with the new
            // piece, nothing is reported.
            if (!shut.Blocked(startX, startZ) && reach[shut.At(startX, startZ)]) return answer;
            int region;
            // Walks on the grid without the new piece, toward a cell clear of the piece's widened
            // safety margin that would still join open ground once the piece stands.
            List<int> out_ = Walk(grid, startX, startZ, (x, z) => !away.Blocked(x, z) && reach[shut.At(x, z)], out region);
            answer.Region = region;
            if (out_ != null)
            {
                // A way exists, but no blocking piece is being added, so nothing is reported.
                if (adding < 0 || !addingShutsIt) return answer;
                answer.Verdict = ExitVerdict.StepOut;
                answer.Blocker = added.Index;
                answer.Steps = out_.Count - 1;
                // The reason depends on whether the new piece would cover the builder's own cell.
                answer.Why = shut.Blocked(startX, startZ)
                    ? "the piece would stand on the builder"
                    : "the piece would close the builder's last way out";
                Waypoints(grid, out_, startX, startZ, answer.Way);
                return answer;
            }
            answer.Verdict = ExitVerdict.Enclosed;
            answer.Why = "no way out of the structure";
            // The base grid, without the added piece, is what PlanRemoval searches.
            PlanRemoval(solids, adding, feet, grid, gx0, gz0, gw, gh, startX, startZ, radius, answer);
            return answer;
        }

        /// <summary>True when the builder stands on raised tiles and a way off them is found; the answer
        /// then holds that way.</summary>
        private static bool PlanStepOff(IReadOnlyList<ExitSolid> solids, Grid grid, int sx, int sz, ExitAnswer answer)
        {
            // Candidate tiles are non-passable floor pieces whose bottom sits between 0.5 m and 2
            // m.
            List<ExitSolid> tiles = new List<ExitSolid>();
            for (int i = 0; i < solids.Count; i++)
            {
                ExitSolid solid = solids[i];
                if (solid != null && solid.Role == ArchRole.Floor && !solid.Passable && solid.Y0 >= 0.5f && solid.Y0 <= 2)
                    tiles.Add(solid);
            }
            // 3.8 cells less one gives 2.8 cells of clearance from any tile.
            double edge = (RadiusMetres + SafetyMetres) / CellMetres - 1;
            if (tiles.Count == 0 || !OnTiles(tiles, sx, sz, 0)) return false;
            int completeRegion;
            // The builder must be able to reach the outer ring at all; otherwise this case does
            // not apply.
            if (Walk(grid, sx, sz, (x, z) => grid.Ring(x, z), out completeRegion) == null) return false;
            int region;
            // Then heads for the nearest unblocked cell that lies at least 2.8 cells beyond every
            // tile.
            List<int> out_ = Walk(grid, sx, sz, (x, z) => !OnTiles(tiles, x, z, edge) && !grid.Blocked(x, z), out region);
            if (out_ == null) return false;
            answer.Verdict = ExitVerdict.Marooned;
            answer.Steps = out_.Count - 1;
            answer.Region = region;
            answer.Why = "the builder stands on the slab and the steps up to it do not stand";
            Waypoints(grid, out_, sx, sz, answer.Way);
            return true;
        }

        private static bool OnTiles(List<ExitSolid> tiles, int x, int z, double grow)
        {
            double cx = x + 0.5, cz = z + 0.5;
            for (int i = 0; i < tiles.Count; i++)
            {
                ExitSolid s = tiles[i];
                // Strict comparisons: a cell centre exactly on the widened edge is not on the
                // tile.
                if (cx > s.X0 - grow && cx < s.X1 + grow && cz > s.Z0 - grow && cz < s.Z1 + grow) return true;
            }
            return false;
        }

        /// <summary>The cheapest single removal that opens a way out: the reach from the builder, then every
        /// removable piece touching it, kept when the walk then reaches the grid's edge.</summary>
        private static void PlanRemoval(IReadOnlyList<ExitSolid> solids, int adding, float feet,
                                        Grid shut, int gx0, int gz0, int gw, int gh, int sx, int sz, double radius, ExitAnswer answer)
        {
            // Floods from the builder over walkable cells to find the pocket the builder is shut
            // in, which the outside array holds.
            bool[] outside = new bool[shut.Cells.Length];
            Queue<int> queue = new Queue<int>();
            int start = shut.At(sx, sz);
            outside[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                int x = shut.X0 + index % shut.W;
                int z = shut.Z0 + index / shut.W;
                for (int direction = 0; direction < 8; direction++)
                {
                    int nx = x + StepX[direction];
                    int nz = z + StepZ[direction];
                    if (!Walkable(shut, nx, nz, sx, sz) || outside[shut.At(nx, nz)]) continue;
                    if (direction >= 4 && (!Walkable(shut, x + StepX[direction], z, sx, sz) || !Walkable(shut, x, z + StepZ[direction], sx, sz))) continue;
                    outside[shut.At(nx, nz)] = true;
                    queue.Enqueue(shut.At(nx, nz));
                }
            }
            int bestCost = int.MaxValue;
            List<int> bestCells = null;
            Grid best = null;
            int bestIndex = -1;
            for (int i = 0; i < solids.Count; i++)
            {
                ExitSolid candidate = solids[i];
                // Each candidate must be finished, removable, blocking at foot height and next to
                // the pocket. The grid is then rebuilt without it and without the added piece, and
                // a walk to the ring is tried.
                if (candidate == null || i == adding || !candidate.Standing || candidate.Index < 0) continue;
                if (!IsRemovable(candidate.Role) || !Blocks(candidate, feet) || !Touches(shut, outside, candidate, radius)) continue;
                Grid without = new Grid(gx0, gz0, gw, gh);
                for (int j = 0; j < solids.Count; j++)
                {
                    ExitSolid other = solids[j];
                    if (other == null || j == i || j == adding || !other.Standing || !Blocks(other, feet)) continue;
                    without.Mark(other, radius);
                }
                int region;
                List<int> out_ = Walk(without, sx, sz, (x, z) => without.Ring(x, z), out region);
                if (out_ == null) continue;
                // The role cost is scaled by 100000, above any path length a 60000-cell grid
                // allows, so a beam always beats a wall. On a tie the earlier candidate is kept.
                int cost = RemovalCost(candidate.Role) * 100000 + out_.Count;
                if (cost >= bestCost) continue;
                bestCost = cost; bestCells = out_; best = without; bestIndex = candidate.Index;
            }
            // When no single removal opens a way, the answer stays Enclosed with no removal named.
            if (bestCells == null || best == null) return;
            answer.Removal = bestIndex;
            answer.Steps = bestCells.Count - 1;
            Waypoints(best, bestCells, sx, sz, answer.Way);
        }

        private static bool Touches(Grid grid, bool[] reach, ExitSolid s, double radius)
        {
            // Looks at the solid's box widened by the radius plus 2 cells, and reports whether any
            // cell there is in the reach.
            int minimumX = (int)Math.Floor(s.X0 - radius) - 2, maximumX = (int)Math.Ceiling(s.X1 + radius) + 2;
            int minimumZ = (int)Math.Floor(s.Z0 - radius) - 2, maximumZ = (int)Math.Ceiling(s.Z1 + radius) + 2;
            for (int x = Math.Max(minimumX, grid.X0); x <= Math.Min(maximumX, grid.X0 + grid.W - 1); x++)
                for (int z = Math.Max(minimumZ, grid.Z0); z <= Math.Min(maximumZ, grid.Z0 + grid.H - 1); z++)
                    if (reach[grid.At(x, z)]) return true;
            return false;
        }

        /// <summary>
        /// Row-major cells where true means blocked. Ring is the outermost band of cells.
        /// </summary>
        private sealed class Grid
        {
            internal readonly int X0, Z0, W, H;
            internal readonly bool[] Cells;
            internal Grid(int x0, int z0, int w, int h) { X0 = x0; Z0 = z0; W = w; H = h; Cells = new bool[w * h]; }
            internal Grid Copy() { Grid copy = new Grid(X0, Z0, W, H); Array.Copy(Cells, copy.Cells, Cells.Length); return copy; }
            internal bool In(int x, int z) { return x >= X0 && z >= Z0 && x < X0 + W && z < Z0 + H; }
            internal bool Ring(int x, int z) { return x == X0 || z == Z0 || x == X0 + W - 1 || z == Z0 + H - 1; }
            internal int At(int x, int z) { return (z - Z0) * W + (x - X0); }
            internal bool Blocked(int x, int z) { return In(x, z) && Cells[At(x, z)]; }
            internal void Mark(ExitSolid s, double radiusQ)
            {
                // Marks every cell whose centre lies strictly inside the box widened by radiusQ.
                // The loop bounds add one cell and are clamped to the grid. For a box from 4 to 8
                // with radius 1.8, centres must lie between 2.2 and 9.8, so cells 2 to 9 are
                // marked.
                int minimumX = (int)Math.Floor(s.X0 - radiusQ) - 1, maximumX = (int)Math.Ceiling(s.X1 + radiusQ) + 1;
                int minimumZ = (int)Math.Floor(s.Z0 - radiusQ) - 1, maximumZ = (int)Math.Ceiling(s.Z1 + radiusQ) + 1;
                for (int x = Math.Max(minimumX, X0); x <= Math.Min(maximumX, X0 + W - 1); x++)
                    for (int z = Math.Max(minimumZ, Z0); z <= Math.Min(maximumZ, Z0 + H - 1); z++)
                    {
                        double cellX = x + 0.5, cellZ = z + 0.5;
                        if (cellX <= s.X0 - radiusQ || cellX >= s.X1 + radiusQ || cellZ <= s.Z0 - radiusQ || cellZ >= s.Z1 + radiusQ) continue;
                        Cells[At(x, z)] = true;
                    }
            }
        }
    }
}
