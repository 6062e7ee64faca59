/*
 * Turns an ArchSpec, a piece catalogue and a terrain query into an ArchBlueprint: a list of
 * catalogue pieces with positions, turns and build order. Run lays out a footprint of cells and
 * then builds according to the kind: a fence, path, dock or open shelter, or by default a full
 * shell with foundation, floors, posts, walls, roof, steps, furniture and exterior. Every piece
 * goes through Place and PlaceRaw, which record it and claim ArchSlot keys; a claimed slot blocks
 * any later piece on the same key. The first failure is latched, after which every Place call does
 * nothing. Seal then sorts the pieces by phase, sub and creation order. Heights and positions are
 * in q: a cell is 8 q, an interior subcell 4 q, a storey 9 q.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion;

namespace Altarex.Valheim.LivingCompanion.Core {
    /// <summary>
    /// The fields below are filled in as the build goes and are never reset. Each instance
    /// therefore serves a single Run call.
    /// </summary>
    internal sealed class ArchBuilder {
        /// <summary>
        /// Phase is the first sort key in Seal. The Place calls pass the matching literals: 0 for
        /// foundation, floors, posts and walls, 1 for roof and gables, 2 for interior items,
        /// ladders and entrance steps, and 3 for exterior torches and paving.
        /// </summary>
        internal const int PhaseShell = 0;
        internal const int PhaseRoof = 1;
        internal const int PhaseInterior = 2;
        internal const int PhaseExterior = 3;
        /// <summary>
        /// A sub of -1 sorts ahead of every non-negative sub within a phase. The station workbench
        /// and the entrance steps are placed with -1.
        /// </summary>
        internal const int EntrySub = -1;

        /// <summary>
        /// This spec is read throughout, and Seal stores a clone of it in the blueprint.
        /// </summary>
        private readonly ArchSpec spec;
        private readonly IArchPieceCatalog cat;
        private readonly IArchTerrain terrain;
        private readonly ArchPalette palette;
        private readonly ArchRng rng;
        /// <summary>
        /// Pieces are kept in creation order until Seal sorts them. Commits in bay mode and smoke
        /// vents also remove entries from this list.
        /// </summary>
        private readonly List<ArchPiece> pieces = new List<ArchPiece>();
        /// <summary>
        /// Holds every claimed slot and the piece that claimed it. PlaceRaw fails with InvalidSpec
        /// on a duplicate key. WallRoleAt, PlaceBands, PlaceSmokeVents, StairCount and BayFits read
        /// pieces back by building the same key again.
        /// </summary>
        private readonly Dictionary<ArchSlot, ArchPiece> slots = new Dictionary<ArchSlot, ArchPiece>();
        /// <summary>
        /// Footprint cells, indexed [x, z], with dimensions cx by cz. Seq counts placed pieces and
        /// breaks ties in Seal, so that pieces with equal phase and sub keep their creation order.
        /// </summary>
        private bool[,] cells = new bool[0, 0];
        private int cx, cz, levels, seq;
        /// <summary>
        /// Only the first failure is kept, together with its detail text. Later calls to Fail are
        /// ignored.
        /// </summary>
        private ArchFailure failure = ArchFailure.None;
        private string detail = "";
        /// <summary>
        /// These are filled only when the latched failure is a missing piece; they are passed
        /// through to ArchGenResult.Fail.
        /// </summary>
        private ArchRole missRole;
        private ArchFamily missFamily;

        // geometry
        private int[,] nodeGround = new int[0, 0];
        /// <summary>
        /// Absolute roof underside height per cell, written by BuildRoofAndGables. It stays a
        /// zero-length array when no roof was built, and Ceiling checks for that.
        /// </summary>
        private int[,] undersideQ = new int[0, 0];
        /// <summary>
        /// floorBottom is the underside of the ground slab and floorTop is its walking surface. In
        /// a shell floorTop is always floorBottom + 1.
        /// </summary>
        private int floorBottom, floorTop;
        /// <summary>
        /// The lowest and highest ground found by Survey over the live nodes and cell centres.
        /// </summary>
        private int minGround, maxGround;
        /// <summary>
        /// The highest roof point. The roof sets it, and a lifted smoke-vent ridge may raise it
        /// further.
        /// </summary>
        private int apexQ;

        // openings
        private readonly List<DoorInfo> doors = new List<DoorInfo>();
        /// <summary>
        /// Records one placed door, or one fence gate, with its outward side and the in-cell it
        /// belongs to. Entrance steps, the interior subgrid, exterior torches and banners read
        /// these records.
        /// </summary>
        private sealed class DoorInfo {
            public ArchSide Side;
            public int Cell, Line, Level;
            public int CellX, CellZ;
        }

        // roof overrides
        private bool openGables;
        /// <summary>
        /// Added on top of EaveY; BuildShelter sets it to 2. openGables makes BuildRoofAndGables
        /// skip the gable walls.
        /// </summary>
        private int eaveExtra;

        // pieces the catalogue lacks
        private readonly List<ArchRole> omitted = new List<ArchRole>();

        // interior subcell grid
        private bool[,] subFree = new bool[0, 0];
        /// <summary>
        /// Marks subcells that must stay empty: the door cells, the tower hatch cell and cells
        /// taken by a bayed workbench. subFree marks subcells whose parent cell is in the
        /// footprint.
        /// </summary>
        private bool[,] subReserved = new bool[0, 0];
        /// <summary>
        /// The ground-floor door cells. ConnectedAfter starts its flood fill from these cells.
        /// </summary>
        private readonly List<(int Cx, int Cz)> doorCells = new List<(int, int)>();
        /// <summary>
        /// While this is true, PlaceItem and CommitItem place the item into the floor in place of a
        /// slab. PlaceBayBench sets it inside a try/finally block.
        /// </summary>
        private bool bayMode;

        // tower
        private bool preludeDone;
        /// <summary>
        /// Holds the subcell in front of each committed item. Every later placement must keep these
        /// subcells reachable from a door.
        /// </summary>
        private readonly List<(int Sx, int Sz)> accessCells = new List<(int, int)>();
        /// <summary>
        /// Caches the result of SlabRemovable for each cell, keyed by cell coordinates.
        /// </summary>
        private readonly Dictionary<(int, int), bool> slabRemovable = new Dictionary<(int, int), bool>();
        /// <summary>
        /// The cell left open in each upper slab of a tower. It is set on the first upper level and
        /// reused for beams, ladders and subgrid reservations.
        /// </summary>
        private (int Cx, int Cz)? hatchCell;

        internal ArchBuilder(ArchSpec spec, IArchPieceCatalog catalog, IArchTerrain terrain) {
            this.spec = spec;
            cat = catalog;
            this.terrain = terrain;
            palette = ArchPalette.ByName(spec.Palette);
            // The seed mixes the spec's seed, kind and both footprint dimensions, so an identical
            // spec gives identical random tie-breaks in PlaceItem.
            rng = new ArchRng(spec.Seed * 7919 + (int)spec.Kind * 104729 + spec.Axis * 31 + spec.Cross);
        }

        private bool Failed { get { return failure != ArchFailure.None; } }

        /// <summary>
        /// First failure wins. Later calls neither overwrite the reason nor clear it.
        /// </summary>
        private void Fail(ArchFailure f, string text) {
            if (failure == ArchFailure.None) { failure = f; detail = text; }
        }

        /// <summary>
        /// Each storey adds 9 q. For example, floorTop 25 gives level 0 at 25, level 1 at 34 and
        /// level 2 at 43.
        /// </summary>
        private int YFloor(int level) { return floorTop + level * 9; }
        /// <summary>
        /// The wall top of the highest storey. With two levels, floorTop 25 and no extra, EaveY is
        /// 25 + 9 + 8 = 42.
        /// </summary>
        private int EaveY { get { return YFloor(levels - 1) + 8 + eaveExtra; } }

        /// <summary>
        /// Looks the piece up in the catalogue. On a miss, and only if nothing has failed yet, it
        /// latches MissingPiece with a "Role/Family[/pitch]" detail; pitch is appended only when it
        /// is non-zero. It then returns null, and callers stop on null.
        /// </summary>
        internal ArchPieceSpec Get(ArchRole role, ArchFamily family, int pitch = 0) {
            ArchPieceSpec s;
            if (cat.TryFind(role, family, pitch, out s)) return s;
            if (failure == ArchFailure.None) {
                failure = ArchFailure.MissingPiece;
                missRole = role; missFamily = family;
                detail = role.ToString() + "/" + family.ToString() + (pitch != 0 ? "/" + pitch.ToString() : "");
            }
            return null;
        }

        /// <summary>
        /// Returns the first family that has the role. If none has it, the failure is reported
        /// against the first family listed.
        /// </summary>
        private ArchPieceSpec GetAny(ArchRole role, params ArchFamily[] families) {
            foreach (ArchFamily f in families) {
                ArchPieceSpec s = null;
                if (cat.TryFind(role, f, 0, out s)) return s;
            }
            Get(role, families[0], 0);
            return null;
        }

        /// <summary>
        /// A catalogue probe with no side effect on the failure state. Callers use it before Get
        /// when a missing piece should not fail the build.
        /// </summary>
        private bool Has(ArchRole role, ArchFamily family, int pitch = 0) {
            ArchPieceSpec s;
            return cat.TryFind(role, family, pitch, out s);
        }

        // ----------------------------------------------------------- placing
        // boxCx/boxCz is where the footprint CENTRE ends up; boxBase is where
        // the silhouette's base ends up. Rotation turns about the centre
        // point.
        private ArchPiece Place(ArchPieceSpec s, ArchRole role, int boxCx, int boxBase, int boxCz,
            int turns, ArchStage stage, int level, int phase, int sub, string group,
            params ArchSlot[] slotList) {
            // shift so the silhouette base ends up at boxBase
            int hx = s.SizeX / 2 - s.PivotX, hz = s.SizeZ / 2 - s.PivotZ;
            // The offset from the pivot to the footprint centre is rotated by turns and
            // subtracted, so that the footprint centre lands on boxCx/boxCz. For example, SizeX 8
            // with PivotX 0 gives hx 4 before rotation.
            int ox, oz;
            ArchGrid.Rotate(hx, hz, turns, out ox, out oz);
            // Adding PivotY puts the bottom of the silhouette at boxBase, because PlaceRaw takes
            // the pivot position.
            return PlaceRaw(s, role, boxCx - ox, boxBase + s.PivotY, boxCz - oz, turns,
                stage, level, phase, sub, group, slotList);
        }

        private ArchPiece PlaceRaw(ArchPieceSpec s, ArchRole role, int x, int y, int z, int turns,
            ArchStage stage, int level, int phase, int sub, string group,
            params ArchSlot[] slotList) {
            // After any failure, every placement returns null without recording anything.
            if (Failed) return null;
            // A hard cap of 420 pieces. Reaching it latches TooLarge, and no further piece is
            // placed.
            if (pieces.Count >= 420) { Fail(ArchFailure.TooLarge, "more than " + 420 + " pieces"); return null; }
            // Every slot is checked before any is claimed. A clash on any one of them places
            // nothing and latches InvalidSpec.
            foreach (ArchSlot sl in slotList) {
                if (slots.ContainsKey(sl)) { Fail(ArchFailure.InvalidSpec, "slot clash " + sl.ToString() + " " + role.ToString()); return null; }
            }
            // Yaw is normalised to 0..3 even for negative turns: -1 gives 3 and 5 gives 1. Seq
            // increases only for pieces that are actually placed.
            ArchPiece p = new ArchPiece {
                Prefab = s.Prefab, Role = role, Family = s.Family, Stage = stage,
                Level = level, X = x, Y = y, Z = z, Yaw = ((turns % 4) + 4) % 4,
                Spec = s, Box = ArchGrid.BoxOf(s, x, y, z, turns), Slots = slotList,
                Group = group, Phase = phase, Sub = sub, Seq = seq++
            };
            pieces.Add(p);
            foreach (ArchSlot sl in slotList) slots[sl] = p;
            return p;
        }

        /// <summary>
        /// A slot is free when no piece holds it. Free cells, clear boxes and other checks are done
        /// separately by the callers.
        /// </summary>
        private bool SlotFree(ArchSlot slot) { return !slots.ContainsKey(slot); }

        // ------------------------------------------------------- footprints
        private bool BuildFootprint() {
            // Axis is the width along X and Cross the depth along Z. L and T add a wing of Wing
            // rows beyond the depth.
            int w = spec.Axis, d = spec.Cross;
            switch (spec.Shape) {
                // For L, the wing is Cross columns wide, starting at x 0. Axis 5, Cross 3 and Wing
                // 2 give a 5 by 5 grid with x 0..4 live for z 0..2, and x 0..2 live for z 3..4.
                case ArchShape.L:
                    cx = w; cz = d + spec.Wing;
                    cells = new bool[cx, cz];
                    for (int x = 0; x < w; x++) for (int z = 0; z < d; z++) cells[x, z] = true;
                    for (int x = 0; x < d; x++) for (int z = d; z < d + spec.Wing; z++) cells[x, z] = true;
                    break;
                case ArchShape.T: {
                    cx = w; cz = d + spec.Wing;
                    cells = new bool[cx, cz];
                    for (int x = 0; x < w; x++) for (int z = 0; z < d; z++) cells[x, z] = true;
                    // For T, the wing is centred: with Axis 5 and Cross 3, off is 1, so the wing
                    // covers columns 1..3.
                    int off = (w - d) / 2;
                    for (int x = off; x < off + d; x++) for (int z = d; z < d + spec.Wing; z++) cells[x, z] = true;
                    break;
                }
                default:
                    cx = w; cz = d;
                    cells = new bool[cx, cz];
                    for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++) cells[x, z] = true;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Cells outside the grid count as outside the footprint, so edge and corner tests can
        /// probe neighbours freely.
        /// </summary>
        private bool In(int x, int z) { return x >= 0 && z >= 0 && x < cx && z < cz && cells[x, z]; }

        // ------------------------------------------------------------- build
        internal ArchGenResult Run() {
            // The footprint must exist before any builder runs, because every kind reads cells, cx
            // and cz.
            BuildFootprint();
            switch (spec.Kind) {
                case ArchKind.Fence: BuildFence(); break;
                case ArchKind.Path: BuildPath(); break;
                case ArchKind.Dock: BuildDock(); break;
                case ArchKind.Shelter: BuildShelter(); break;
                default: BuildShell(); break;
            }
            // The workshop interior may already have placed the workbench and set preludeDone; in
            // that case the outside workbench is not added again.
            if (!Failed && spec.StationPrelude && !preludeDone) PlaceStationPrelude();
            if (Failed) return ArchGenResult.Fail(failure, detail, missRole, missFamily);
            return Seal();
        }

        // ------------------------------------------------------ station clear
        // A workbench goes on free, dry, unblocked ground just outside the
        // middle of a wall.
        private void PlaceStationPrelude() {
            // Set first, so the prelude runs at most once even if it fails.
            preludeDone = true;
            ArchPieceSpec bench;
            // Missing workbench: the piece is recorded as missing directly, because Get is not
            // used here.
            if (!cat.TryFind(ArchRole.Workbench, ArchFamily.Furniture, 0, out bench)) {
                Fail(ArchFailure.MissingPiece, "workbench"); missRole = ArchRole.Workbench; missFamily = ArchFamily.Furniture; return;
            }
            // the wall opposite the door first, then either side, then the door wall
            ArchSide[] order = {
                ArchGrid.Opposite(spec.Entrance), ArchGrid.Rotate(spec.Entrance, 1),
                ArchGrid.Rotate(spec.Entrance, 3), spec.Entrance };
            // For each side in turn, the first suitable spot wins and the method returns.
            foreach (ArchSide side in order) {
                var edges = AllBoundaryEdges().Where(e => e.Outward == side)
                    .OrderBy(e => e.Line).ThenBy(e => e.Index).ToList();
                if (edges.Count == 0) continue;
                // the middle edge of the longest line on that side
                var group = edges.GroupBy(e => e.Line).OrderByDescending(g => g.Count()).First().OrderBy(e => e.Index).ToList();
                Edge seg = group[(group.Count - 1) / 2];
                ArchGrid.Step(side, out int sdx, out int sdz);
                // The cell just outside that edge. Its centre must have ground, be dry and not be
                // blocked.
                int px = seg.CellX + sdx, pz = seg.CellZ + sdz;
                int gx = px * 8 + 4, gz = pz * 8 + 4;
                if (!terrain.TryGroundQ(gx, gz, out int g) || g == int.MinValue) continue;
                if (terrain.IsWater(gx, gz) || terrain.IsBlocked(gx, gz)) continue;
                // Claims the outside cell as a Path slot with sub 9, so paving or steps keyed to
                // the same cell with another sub do not clash with it.
                ArchSlot slot = new ArchSlot(ArchSlotKind.Path, px, pz, 0, 9);
                if (!SlotFree(slot)) continue;
                // Turned by the opposite side's turns. By the convention PlaceItem uses, its front
                // therefore faces back toward the building. The base sits on the sampled ground.
                var p = Place(bench, ArchRole.Workbench, gx, g, gz, ArchGrid.LowSideTurns(ArchGrid.Opposite(side)),
                    ArchStage.Foundation, 0, 0, -1, "station", slot);
                // A null result means Place latched a failure. The remaining sides then place
                // nothing, and the closing Fail keeps the earlier reason.
                if (p != null) return;
            }
            Fail(ArchFailure.Blocked, "no room for the workbench");
        }

        private ArchGenResult Seal() {
            // Build order is phase, then sub, then creation order. Lower levels use smaller subs
            // because subs are level*10 plus an offset.
            pieces.Sort((a, b) => {
                int c = a.Phase.CompareTo(b.Phase); if (c != 0) return c;
                c = a.Sub.CompareTo(b.Sub); if (c != 0) return c;
                return a.Seq.CompareTo(b.Seq);
            });
            // Index is assigned only after sorting, so it is the piece's position in build order.
            for (int i = 0; i < pieces.Count; i++) pieces[i].Index = i;
            // WallTopQ falls back to floorTop when there are no levels.
            var bp = new ArchBlueprint {
                Spec = spec.Clone(), Pieces = pieces, Footprint = cells, CellsX = cx, CellsZ = cz,
                FloorTopQ = floorTop, WallTopQ = levels > 0 ? EaveY : floorTop, ApexQ = apexQ,
                CatalogFingerprint = cat.Fingerprint
            };
            // The identity is computed after indexing and before contacts are added.
            bp.Id = ArchIdentity.Of(bp);
            ArchContacts.Compute(bp, terrain);
            return new ArchGenResult { Blueprint = bp };
        }

        // ------------------------------------------------------ survey nodes
        private bool Survey(bool allowWater) {
            // a node is judged only where footprint actually meets it
            nodeGround = new int[cx + 1, cz + 1];
            // Judges the ground at nodes first, then at cell centres. Node grounds outside the
            // footprint stay int.MinValue, and later code skips them.
            minGround = int.MaxValue; maxGround = int.MinValue;
            for (int nx = 0; nx <= cx; nx++) {
                for (int nz = 0; nz <= cz; nz++) {
                    // A node counts when any of its four surrounding cells is live.
                    bool any = In(nx - 1, nz - 1) || In(nx, nz - 1) || In(nx - 1, nz) || In(nx, nz);
                    if (!any) { nodeGround[nx, nz] = int.MinValue; continue; }
                    if (!terrain.TryGroundQ(nx * 8, nz * 8, out int g) || g == int.MinValue) {
                        Fail(ArchFailure.NoTerrain, "no ground at node " + nx + "," + nz); return false;
                    }
                    // Water fails the survey unless the caller allows it; only the dock does.
                    if (!allowWater && terrain.IsWater(nx * 8, nz * 8)) {
                        Fail(ArchFailure.Water, "water at node " + nx + "," + nz); return false;
                    }
                    nodeGround[nx, nz] = g;
                    minGround = Math.Min(minGround, g); maxGround = Math.Max(maxGround, g);
                }
            }
            // cells too, for blocked-terrain checks
            for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++) if (cells[x, z]) {
                // Cell centres are sampled as well. They can fail for being blocked even when
                // water is allowed, and they widen the ground range.
                int gx = x * 8 + 4, gz = z * 8 + 4;
                if (!terrain.TryGroundQ(gx, gz, out int g) || g == int.MinValue) {
                    Fail(ArchFailure.NoTerrain, "no ground at cell " + x + "," + z); return false;
                }
                if (!allowWater && terrain.IsWater(gx, gz)) { Fail(ArchFailure.Water, "water at cell " + x + "," + z); return false; }
                if (terrain.IsBlocked(gx, gz)) { Fail(ArchFailure.Blocked, "blocked cell " + x + "," + z); return false; }
                minGround = Math.Min(minGround, g); maxGround = Math.Max(maxGround, g);
            }
            // Relief above 24 q fails. For example, ground between 10 and 35 gives 25 and fails.
            if (maxGround - minGround > 24) {
                Fail(ArchFailure.TerrainTooSteep, "relief " + (maxGround - minGround) + " q"); return false;
            }
            return true;
        }

        // ------------------------------------------------------------ shell
        private void BuildShell() {
            // Runs the whole shell pipeline. Every step returns early once a failure is latched.
            levels = spec.Levels;
            if (!Survey(false)) return;
            int relief = maxGround - minGround;
            // stone houses and nordic houses are lifted on a foundation
            int lift = palette.StoneBase || Nordic ? 1 : 0;
            floorBottom = maxGround + lift * 4;
            floorTop = floorBottom + 1;

            // Floor, pole and wall pieces are required. A missing one latches MissingPiece through
            // Get, and the build stops here.
            ArchPieceSpec floorSpec = Get(ArchRole.Floor, palette.Floor, 0);
            if (floorSpec == null) return;
            List<ArchPieceSpec> poleSpecs = PoleSpecs(palette.Frame);
            // PoleSpecs lists poles tallest first. When the list is empty, Get is called only to
            // record the missing pole.
            if (poleSpecs.Count == 0) { Get(ArchRole.Pole, palette.Frame, 0); return; }
            ArchPieceSpec wallSpec = Get(ArchRole.Wall, palette.Wall, 0);
            if (wallSpec == null) return;

            // The foundation uses the relief and pole list and must succeed before any floor is
            // laid.
            if (!BuildFoundation(relief, poleSpecs)) return;

            // ground floor first, then each level's slab, posts and walls
            for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++) if (cells[x, z])
                Place(floorSpec, ArchRole.Floor, x * 8 + 4, floorTop - floorSpec.SizeY,
                    z * 8 + 4, 0, ArchStage.Floors, 0, 0, 1, "floor.0",
                    new ArchSlot(ArchSlotKind.Floor, x, z, 0, 0));

            // Runs are computed once and shared by every level, since the footprint is the same on
            // each storey.
            List<WallRun> runs = BoundaryRuns();
            // Each level places its slab before its posts, and its posts before its walls. The
            // subs level*10+1, +2 and +3 keep that order after sorting.
            for (int level = 0; level < levels && !Failed; level++) {
                if (level > 0) PlaceUpperSlab(level, floorSpec);
                PlacePosts(level, poleSpecs[poleSpecs.Count - 1], poleSpecs);
                PlaceWalls(level, runs, wallSpec);
                // Nordic frame posts come after the walls, and only where the space is clear.
                if (Nordic && !Failed) PlaceFramePosts(level, poleSpecs);
            }
            // The roof is built only if every level succeeded. The steps need the doors recorded
            // by PlaceWalls.
            if (Failed) return;
            if (Nordic) PlaceBands();
            BuildRoofAndGables(wallSpec);
            if (Failed) return;
            BuildEntranceSteps();
            // The interior needs the doors from the walls and the roof underside from the roof.
            // Decor and smoke vents come after it because they look for the placed fires.
            if (spec.WithInterior && !Failed) BuildInterior();
            if (Nordic && spec.WithInterior && !Failed) { PlaceDecor(); PlaceSmokeVents(); }
            if (spec.WithExterior && !Failed) BuildExterior();
        }

        // ------------------------------------------------------- foundation
        private bool BuildFoundation(int relief, List<ArchPieceSpec> poleSpecs) {
            // stone masonry under the base edge, then pole stacks wherever a
            // post is not based on grass
            if (palette.StoneBase) {
                // A masonry wall goes under every boundary edge. BasePillar stones are listed
                // tallest first for the corner stacks.
                ArchPieceSpec pillar = Get(ArchRole.BaseWall, palette.Base, 0);
                if (pillar == null) return false;
                var stones = cat.All.Where(s => s.Role == ArchRole.BasePillar && s.Family == palette.Base).OrderByDescending(s => s.SizeY).ToList();
                foreach (Edge e in AllBoundaryEdges()) {
                    // The lower of the edge's two node grounds decides how many courses are
                    // needed.
                    int gNode = Math.Min(GroundOfNode(e.NodeA), GroundOfNode(e.NodeB));
                    int drop = floorBottom - gNode;
                    // Courses are 4 q each, rounded up, with at least one. A drop of 9 gives 3
                    // courses; a drop of 0 gives 1.
                    int courses = Math.Max(1, (drop + 3) / 4);
                    // k runs from the lowest course up, so the masonry is placed bottom-up. Course
                    // k sits with its base at floorBottom - (k+1)*4.
                    for (int k = courses - 1; k >= 0; k--) {
                        int cy = floorBottom - (k + 1) * 4;
                        int egX, egZ;
                        int turns = ArchGrid.LowSideTurns(e.Outward);
                        if (e.AlongX) { egX = e.Index * 8 + 4; egZ = e.Line * 8; }
                        else { egX = e.Line * 8; egZ = e.Index * 8 + 4; }
                        // The Base slot records the orientation as 0 or 1, then the edge index,
                        // line and course, so two edges never share a slot.
                        Place(pillar, ArchRole.BaseWall, egX, cy, egZ, turns, ArchStage.Foundation, 0, 0, 0, "base",
                            new ArchSlot(ArchSlotKind.Base, e.AlongX ? 0 : 1, e.Index, e.Line, k));
                    }
                }
                // corner pillars where the nodes are exposed
                if (stones.Count > 0) {
                    // Stones are stacked downward from floorBottom. Each pick is the tallest stone
                    // that overshoots the remaining gap by at most 3 q, or else the shortest
                    // stone.
                    foreach (var n in CornerNodes()) {
                        int g = GroundOfNode(n);
                        int gap = floorBottom - g;
                        int total = 0, idx = 0;
                        while (total < gap && !Failed) {
                            // Worked example: with a gap of 10 and stones of 8 and 4, the first
                            // pick is 8; then 2 remain, 8 is too tall and 4 fits, so the stack
                            // reaches 12 q and ends 2 q below ground.
                            ArchPieceSpec pick = stones.FirstOrDefault(s => s.SizeY <= gap - total + 3) ?? stones[stones.Count - 1];
                            int by = floorBottom - total - pick.SizeY;
                            // Slot layers start at 100 so these stones never collide with pole
                            // stacks on the same node, whose layers start at 0.
                            Place(pick, ArchRole.BasePillar, n.Nx * 8, by, n.Nz * 8, 0, ArchStage.Foundation, 0, 0, 0, "pillar",
                                new ArchSlot(ArchSlotKind.Stilt, n.Nx, n.Nz, 100 + idx, 0));
                            total += pick.SizeY;
                            idx++;
                        }
                    }
                }
            }
            // Pole piles go where the floor is more than 1 q above the node ground. Boundary nodes
            // under masonry are skipped, because the masonry already covers that edge.
            for (int nx = 0; nx <= cx && !Failed; nx++) for (int nz = 0; nz <= cz && !Failed; nz++) {
                int g = nodeGround[nx, nz];
                if (g == int.MinValue) continue;
                if (floorBottom - g <= 1) continue;
                if (palette.StoneBase && IsBoundaryNode(nx, nz)) continue; // masonry covers the edge
                // Nordic houses pile every node. Other houses pile boundary nodes, plus interior
                // nodes where both coordinates are even.
                if (Nordic || IsBoundaryNode(nx, nz) || nx % 2 == 0 && nz % 2 == 0)
                    StackPoles(poleSpecs, nx, nz, floorBottom, g, 0, ArchStage.Foundation, 0, 0, "pile");
            }
            return !Failed;
        }

        private void StackPoles(List<ArchPieceSpec> poleSpecs, int nx, int nz, int topY, int ground,
            int level, ArchStage stage, int phase, int sub, string group) {
            // Fills the gap between the ground and topY with pole segments, hanging downward from
            // topY.
            int gap = topY - ground;
            // pick segments until the gap is covered, at most seven of them
            var segs = new List<ArchPieceSpec>();
            int total = 0;
            // Each pick is the shortest pole that still covers what remains, or else poleSpecs[0],
            // which is the tallest. With a gap of 20 and poles of 8 and 4, this gives 8, 8, 4.
            while (total < gap) {
                int remaining = gap - total;
                ArchPieceSpec pick = poleSpecs.Where(p => p.SizeY >= remaining)
                    .OrderBy(p => p.SizeY).FirstOrDefault() ?? poleSpecs[0];
                segs.Add(pick);
                total += pick.SizeY;
                // The loop stops after seven segments, even if the gap is not covered.
                if (segs.Count > 6) break;
            }
            // Bases are computed top-down from topY, so the last segment may end below the ground.
            int y = topY;
            var ordered = new List<(ArchPieceSpec S, int By)>();
            foreach (ArchPieceSpec s in segs) { y -= s.SizeY; ordered.Add((s, y)); }
            // build bottom-up
            for (int i = ordered.Count - 1; i >= 0; i--) {
                // Placed bottom-up. The stilt slot layer is 0 for the lowest segment and the level
                // keeps stacks on different storeys apart.
                Place(ordered[i].S, ArchRole.Pole, nx * 8, ordered[i].By, nz * 8, 0,
                    stage, level, phase, sub, group,
                    new ArchSlot(ArchSlotKind.Stilt, nx, nz, ordered.Count - 1 - i, level));
            }
        }

        private int GroundOfNode((int Nx, int Nz) n) { return nodeGround[n.Nx, n.Nz]; }

        // a node with a mix of in-and-out cells is on the footprint edge
        private bool IsBoundaryNode(int nx, int nz) {
            // Counts live cells among the four around the node. 1 to 3 live cells is an edge node,
            // 0 is outside and 4 is inside.
            int live = 0;
            if (In(nx - 1, nz - 1)) live++;
            if (In(nx, nz - 1)) live++;
            if (In(nx - 1, nz)) live++;
            if (In(nx, nz)) live++;
            return live > 0 && live < 4;
        }

        // convex (1 cell in) and concave (3 cells in) corners; 2 cells in
        // touching diagonally is still a corner
        private IEnumerable<(int Nx, int Nz)> CornerNodes() {
            // Nodes on a straight edge, which have two live cells side by side, and fully interior
            // nodes are not corners. A plain rectangle yields only its four outer corners.
            for (int nx = 0; nx <= cx; nx++) for (int nz = 0; nz <= cz; nz++) {
                bool sw = In(nx - 1, nz - 1), se = In(nx, nz - 1), nw = In(nx - 1, nz), ne = In(nx, nz);
                int live = (sw ? 1 : 0) + (se ? 1 : 0) + (nw ? 1 : 0) + (ne ? 1 : 0);
                bool concave = live == 2 && ((sw && ne) || (se && nw));
                if (live == 1 || live == 3 || concave) yield return (nx, nz);
            }
        }

        // boundary polyline of the footprint, as edges on grid lines
        private List<Edge> AllBoundaryEdges() {
            // Emits one edge per side of a live cell whose neighbour is outside, in cell scan
            // order. A south edge lies on line z and a north edge on line z+1.
            var edges = new List<Edge>();
            for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++) if (cells[x, z]) {
                if (!In(x, z - 1)) edges.Add(new Edge { Outward = ArchSide.South, AlongX = true, Line = z, Index = x,
                    NodeA = (x, z), NodeB = (x + 1, z), CellX = x, CellZ = z });
                if (!In(x, z + 1)) edges.Add(new Edge { Outward = ArchSide.North, AlongX = true, Line = z + 1, Index = x,
                    NodeA = (x, z + 1), NodeB = (x + 1, z + 1), CellX = x, CellZ = z });
                if (!In(x - 1, z)) edges.Add(new Edge { Outward = ArchSide.West, AlongX = false, Line = x, Index = z,
                    NodeA = (x, z), NodeB = (x, z + 1), CellX = x, CellZ = z });
                if (!In(x + 1, z)) edges.Add(new Edge { Outward = ArchSide.East, AlongX = false, Line = x + 1, Index = z,
                    NodeA = (x + 1, z), NodeB = (x + 1, z + 1), CellX = x, CellZ = z });
            }
            return edges;
        }

        /// <summary>
        /// One cell-long stretch of the footprint boundary. NodeA is always the lower end along the
        /// span.
        /// </summary>
        internal sealed class Edge {
            public ArchSide Outward;
            public bool AlongX;          // spans X; line fixed
            public int Line;             // fixed coordinate, cells
            public int Index;            // along the span, cells
            public (int Nx, int Nz) NodeA, NodeB;
            public int CellX, CellZ;     // the in-cell this edge bounds
        }

        // edges of one side, then merged into runs
        private List<WallRun> BoundaryRuns() {
            // Edges are grouped by side and line, then split wherever the index jumps. Indices 0,
            // 1 and 3 on one line give the runs [0,1] and [3].
            var runs = new List<WallRun>();
            foreach (var side in AllBoundaryEdges().GroupBy(e => new { e.Outward, e.Line }).OrderBy(g => (byte)g.Key.Outward).ThenBy(g => g.Key.Line)) {
                var list = side.OrderBy(e => e.Index).ToList();
                WallRun cur = null;
                foreach (Edge e in list) {
                    if (cur == null || e.Index != cur.Edges[cur.Edges.Count - 1].Index + 1) {
                        cur = new WallRun { Side = side.Key.Outward, Line = side.Key.Line };
                        runs.Add(cur);
                    }
                    cur.Edges.Add(e);
                }
            }
            return runs;
        }

        internal sealed class WallRun {
            public ArchSide Side;
            public int Line;
            public List<Edge> Edges = new List<Edge>();
            public int Length { get { return Edges.Count; } }
        }

        // ----------------------------------------------------- level parts
        private void PlacePosts(int level, ArchPieceSpec post, List<ArchPieceSpec> poles) {
            // a piece close to 8 q, so the vertical posts read as posts
            ArchPieceSpec pick = poles.OrderBy(p => Math.Abs(p.SizeY - 8)).First();
            foreach (var n in CornerNodes())
                Place(pick, ArchRole.Pole, n.Nx * 8, YFloor(level), n.Nz * 8, 0,
                    ArchStage.Posts, level, 0, level * 10 + 2, "post." + level,
                    new ArchSlot(ArchSlotKind.Node, n.Nx, n.Nz, level, 0));
        }

        private void PlaceUpperSlab(int level, ArchPieceSpec floorSpec) {
            // The hatch cell is chosen once, for towers, when the first upper slab is laid. The
            // same cell is then left open on every upper level.
            if (!hatchCell.HasValue && spec.Kind == ArchKind.Tower) hatchCell = HatchCell();
            // beams under the slab along the outer sides of the hatch opening
            PlaceHatchBeams(level);
            for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++) if (cells[x, z]) {
                if (hatchCell.HasValue && hatchCell.Value.Cx == x && hatchCell.Value.Cz == z) continue;
                // Upper slabs hang below YFloor(level), so their tops meet the level's floor
                // height.
                Place(floorSpec, ArchRole.Floor, x * 8 + 4,
                    YFloor(level) - floorSpec.SizeY, z * 8 + 4, 0,
                    ArchStage.Floors, level, 0, level * 10 + 1, "floor." + level,
                    new ArchSlot(ArchSlotKind.Floor, x, z, level, 0));
            }
        }

        private void PlaceHatchBeams(int level) {
            // The beam comes from the frame family, or from wood if the frame family has none. If
            // both lack it, the failure is recorded against the frame family.
            if (!hatchCell.HasValue) return;
            ArchPieceSpec beam, b, c;
            if (cat.TryFind(ArchRole.Beam, palette.Frame, 0, out b)) beam = b;
            else if (cat.TryFind(ArchRole.Beam, ArchFamily.Wood, 0, out c)) beam = c;
            else { beam = null; }
            if (beam == null) { Get(ArchRole.Beam, palette.Frame, 0); return; }
            int gx = hatchCell.Value.Cx, gz = hatchCell.Value.Cz;
            // Beams go only on the hatch cell's sides that face outside the footprint.
            foreach (ArchSide s in new[] { ArchSide.South, ArchSide.East, ArchSide.North, ArchSide.West }) {
                ArchGrid.Step(s, out int sdx, out int sdz);
                if (In(gx + sdx, gz + sdz)) continue;
                bool alongX = s == ArchSide.South || s == ArchSide.North;
                // The grid line of that side: gx or gx+1 for west and east, gz or gz+1 for south
                // and north.
                int line = s == ArchSide.West ? gx : s == ArchSide.North ? gz + 1 : s == ArchSide.East ? gx + 1 : gz;
                int cen = alongX ? gx * 8 + 4 : line * 8;
                int cen2 = alongX ? line * 8 : gz * 8 + 4;
                // The beam's top meets the level's floor. Beam slot subs 5 and 6 separate the two
                // orientations.
                Place(beam, ArchRole.Beam, cen, YFloor(level) - beam.SizeY, cen2, ArchGrid.LowSideTurns(s),
                    ArchStage.Floors, level, 0, level * 10 + 1, "hatchbeam." + level,
                    new ArchSlot(ArchSlotKind.Beam, alongX ? gx : line, alongX ? line : gz, level, alongX ? 5 : 6));
            }
        }

        private (int Cx, int Cz) HatchCell() {
            // farthest from the entrance; corner cells preferred
            int bx = 0, bz = 0, best = -1;
            ArchGrid.Step(spec.Entrance, out int dx, out int dz);
            for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++) if (cells[x, z]) {
                // The first term pushes strongly away from the entrance direction. Being in an end
                // column or an end row adds 10 each, and -x-z breaks ties toward smaller
                // coordinates.
                int s = -(x * dx + z * dz) * 100 + (x == 0 || x == cx - 1 ? 10 : 0) + (z == 0 || z == cz - 1 ? 10 : 0) - x - z;
                if (best < 0 || s > best) { best = s; bx = x; bz = z; }
            }
            return (bx, bz);
        }

        private void PlaceWalls(int level, List<WallRun> runs, ArchPieceSpec wallSpec) {
            // a window smaller than a cell is built from sill, pier and
            // window; a run shorter than two cells takes a plain wall there
            ArchPieceSpec door = level == 0 ? Get(ArchRole.Door, palette.Wall, 0) : null;
            WindowKit win = Has(ArchRole.Window, palette.Wall, 0) ? WindowKitOf(Get(ArchRole.Window, palette.Wall, 0)) : null;
            // Level 0 must have a run facing the entrance, otherwise the spec is rejected.
            WallRun entranceRun = level == 0 ? EntranceRun(runs) : null;
            if (level == 0 && entranceRun == null) { Fail(ArchFailure.InvalidSpec, "no wall faces " + spec.Entrance); return; }

            foreach (WallRun run in runs) {
                ArchRole[] pattern = RunPattern(run, run == entranceRun, level);
                for (int c = 0; c < run.Length && !Failed; c++) {
                    Edge e = run.Edges[c];
                    ArchRole role = pattern[c];
                    if (role == ArchRole.Window && win != null && win.Composite && run.Length < 2) role = ArchRole.Wall;
                    if (role == ArchRole.Window && win != null && win.Composite) {
                        // the end cell of the run on the turned side takes the mirrored unit
                        int turns = ArchGrid.LowSideTurns(e.Outward);
                        bool lowDir = turns == 0 || turns == 3;
                        PlaceWindowUnit(e, level, win, lowDir ? c == run.Length - 1 : c == 0);
                    } else {
                        // If the window kit is null, a window role falls through to the plain wall
                        // spec.
                        ArchPieceSpec pieceSpec = role == ArchRole.Door ? door : (role == ArchRole.Window && win != null ? win.Window : wallSpec);
                        // If the door lookup returned null, the cell becomes a wall. Get has
                        // already latched a failure in that case, so nothing more gets placed.
                        if (pieceSpec == null) { pieceSpec = wallSpec; role = ArchRole.Wall; }
                        // The role stored on the piece always matches the role of the spec
                        // actually used, so a window that fell back to a wall is recorded as a
                        // wall.
                        PlaceWallPiece(e, level, pieceSpec, role == pieceSpec.Role ? role : pieceSpec.Role);
                        // Only real door pieces are recorded in DoorInfo. These records feed the
                        // steps, the interior subgrid, the torches and the banners.
                        if (pieceSpec.Role == ArchRole.Door)
                            doors.Add(new DoorInfo { Side = e.Outward, Cell = e.Index, Line = e.Line, Level = level, CellX = e.CellX, CellZ = e.CellZ });
                    }
                }
            }
        }

        internal sealed class WindowKit {
            public ArchPieceSpec Window;
            public ArchPieceSpec Sill, Pier;
            /// <summary>
            /// A kit is composite only when both the sill and the pier were found.
            /// </summary>
            public bool Composite { get { return Sill != null && Pier != null; } }
        }

        // A window that fills a cell is used alone. A smaller one is filled
        // out with a low sill under it and a narrow pier beside it, both
        // looked up in the catalogue by size; without both there is no kit.
        private WindowKit WindowKitOf(ArchPieceSpec window) {
            // A window at least 8 by 8 fills the cell and needs nothing else.
            if (window.SizeX >= 8 && window.SizeY >= 8) return new WindowKit { Window = window };
            int pw = window.PivotX, sill = window.SizeY;
            // The pier width is 8 - PivotX and the sill height is 8 - SizeY. A window 4 wide and 6
            // high with PivotX 4 needs a 4 q pier and a 2 q sill.
            int pierWidth = 8 - pw, sillHeight = 8 - sill;
            // Returns null when either filler would have no size or the pivot is not positive; the
            // windows then become plain walls.
            if (pw <= 0 || pierWidth <= 0 || sillHeight <= 0) return null;
            // The sill is a full-width WallHalf as tall as the gap. The pier is a WallQuarter of
            // pier width and window height. Both come from the wall family.
            ArchPieceSpec sillSpec = cat.All.FirstOrDefault(s => s.Role == ArchRole.WallHalf && s.Family == palette.Wall
                && s.SizeX == 8 && s.SizeY == sillHeight);
            ArchPieceSpec pier = cat.All.FirstOrDefault(s => s.Role == ArchRole.WallQuarter && s.Family == palette.Wall
                && s.SizeX == pierWidth && s.SizeY == window.SizeY);
            return sillSpec != null && pier != null ? new WindowKit { Window = window, Sill = sillSpec, Pier = pier } : null;
        }

        // a window and what holds it, sharing one wall cell; a mirrored unit
        // swaps the pier and window sides and turns the pieces around
        private void PlaceWindowUnit(Edge edge, int level, WindowKit kit, bool mirrored) {
            int turns = ArchGrid.LowSideTurns(edge.Outward);
            int ex, ez;
            if (edge.AlongX) { ex = edge.Index * 8 + 4; ez = edge.Line * 8; }
            else { ex = edge.Line * 8; ez = edge.Index * 8 + 4; }
            ArchPieceSpec sill = kit.Sill, pier = kit.Pier, window = kit.Window;
            // gw is the pier width and sw the window width.
            int pw = window.PivotX, gw = 8 - pw, sw = window.SizeX;
            // The first offset centres the pier and the second centres the window across the 8 q
            // cell. With gw 4 and sw 4 they are -2 and 2, so the pier covers -4..0 and the window
            // 0..4.
            int sillLocal = -4 + gw / 2;
            int pierLocal = -4 + gw + sw / 2;
            // Mirroring flips both offsets and turns the pieces half round. The offsets are still
            // rotated with the unmirrored turns, so they stay on the wall line.
            if (mirrored) { sillLocal = -sillLocal; pierLocal = -pierLocal; turns += 2; }
            int yawForRotation = mirrored ? turns - 2 : turns;
            ArchGrid.Rotate(sillLocal, 0, yawForRotation, out int sox, out int soz);
            ArchGrid.Rotate(pierLocal, 0, yawForRotation, out int pox, out int poz);
            // The sill stands on the floor at the cell centre; the pier and the window stand on
            // top of the sill.
            int by = YFloor(level);
            int group = level * 10 + 3;
            string gname = "wall." + edge.Outward + "." + level;
            bool onX = edge.AlongX;
            // The slot coordinates follow PlaceWallPiece: x first, then z.
            int line = onX ? edge.Index : edge.Line, along = onX ? edge.Line : edge.Index;
            ArchSlotKind lineKind = onX ? ArchSlotKind.WallX : ArchSlotKind.WallZ;
            Place(sill, ArchRole.WallHalf, ex, by, ez, turns, ArchStage.Walls, level, 0, group, gname, new ArchSlot(lineKind, line, along, level, 1));
            Place(pier, ArchRole.WallQuarter, ex + sox, by + sill.SizeY, ez + soz, turns, ArchStage.Walls, level, 0, group, gname,
                new ArchSlot(lineKind, line, along, level, 2));
            // The window takes sub 0 of the wall slot, the one WallRoleAt reads. Interior
            // placement therefore sees the cell as a window, not as the sill.
            Place(window, ArchRole.Window, ex + pox, by + sill.SizeY, ez + poz, turns, ArchStage.Walls, level, 0, group, gname,
                new ArchSlot(lineKind, line, along, level, 0));
        }

        private void PlaceWallPiece(Edge edge, int level, ArchPieceSpec s, ArchRole role) {
            // The piece stands on the edge midpoint with its base at the level's floor.
            int turns = ArchGrid.LowSideTurns(edge.Outward);
            int x, z;
            if (edge.AlongX) { x = edge.Index * 8 + 4; z = edge.Line * 8; }
            else { x = edge.Line * 8; z = edge.Index * 8 + 4; }
            // A WallX slot is keyed by (index, line) and a WallZ slot by (line, index). Both are x
            // then z.
            ArchSlot slot = new ArchSlot(edge.AlongX ? ArchSlotKind.WallX : ArchSlotKind.WallZ,
                edge.AlongX ? edge.Index : edge.Line, edge.AlongX ? edge.Line : edge.Index, level, 0);
            Place(s, role, x, YFloor(level), z, turns, ArchStage.Walls, level, 0, level * 10 + 3,
                "wall." + edge.Outward + "." + level, slot);
        }

        private WallRun EntranceRun(List<WallRun> runs) {
            WallRun best = null;
            // The longest run facing the entrance. On equal lengths the first one found is kept.
            foreach (WallRun r in runs.Where(r => r.Side == spec.Entrance)) if (best == null || r.Length > best.Length) best = r;
            return best;
        }

        // The entrance run gets one door in the middle when its length is
        // odd, two when it is even; windows keep clear of the doors and, on
        // the ground floor, of the run's ends.
        internal ArchRole[] RunPattern(WallRun run, bool entrance, int level) {
            // Every cell starts as a plain wall. Doors are set first and windows are filtered
            // against them afterwards.
            int n = run.Length;
            var p = new ArchRole[n];
            for (int i = 0; i < n; i++) p[i] = ArchRole.Wall;
            // doorways sit in the middle of the wall, however long it is
            var doorIdx = new List<int>();
            if (entrance && level == 0) {
                // A 5-cell entrance run gets a door at index 2; a 4-cell run gets doors at 1 and
                // 2.
                if (n % 2 == 1) doorIdx.Add((n - 1) / 2);
                else { doorIdx.Add(n / 2 - 1); doorIdx.Add(n / 2); }
                foreach (int di in doorIdx) p[di] = ArchRole.Door;
            }
            if (spec.Windows == ArchWindows.None) return p;
            // upper levels get windows only in a tower
            if (level > 0 && spec.Kind != ArchKind.Tower) return p;
            if (spec.Style == ArchStyle.Nordic && spec.Roof == ArchRoofMode.Gable) {
                // no windows in nordic gable ends
                if (run.Side == ArchSide.East || run.Side == ArchSide.West) return p;
            }
            var winIdx = new HashSet<int>();
            // The flag is true when the length is odd. One middle index is taken then, and the
            // middle pair otherwise.
            bool even = n % 2 == 1;
            // upper levels get a window in the middle of each run
            if (level > 0) {
                if (even) winIdx.Add((n - 1) / 2);
                else { winIdx.Add(n / 2 - 1); winIdx.Add(n / 2); }
            } else if (n >= 3) {
                switch (spec.Windows) {
                    case ArchWindows.Sparse:
                        // Sparse: only runs other than the entrance get windows, in the middle.
                        if (!entrance) {
                            if (even) winIdx.Add((n - 1) / 2); else { winIdx.Add(n / 2 - 1); winIdx.Add(n / 2); }
                        }
                        break;
                    case ArchWindows.Rich: {
                        // Rich: start with every inner cell, then repeatedly remove the middle of
                        // any block of three or more. n=7: {1..5} loses 3, giving {1,2,4,5}. n=9:
                        // {1..7} goes through {1,2,3,5,6,7} to {1,3,5,7}.
                        for (int i = 1; i <= n - 2; i++) winIdx.Add(i);
                        bool changed = true;
                        while (changed) {
                            changed = false;
                            for (int i = 1; i <= n - 2; i++) if (winIdx.Contains(i)) {
                                    int s = i, e = i;
                                    while (winIdx.Contains(s - 1)) s--;
                                    while (winIdx.Contains(e + 1)) e++;
                                    if (e - s + 1 < 3) { i = e; continue; }
                                    int len = e - s + 1;
                                    if (len % 2 == 1) winIdx.Remove(s + len / 2);
                                    else { winIdx.Remove(s + len / 2 - 1); winIdx.Remove(s + len / 2); }
                                    changed = true;
                                    break;
                                }
                        }
                        break;
                    }
                    default: // Medium
                        // Medium: for odd n, every other cell from 1; n=7 gives 1, 3, 5. For even
                        // n, symmetric pairs i and n-1-i for odd i up to n/2-1; n=8 gives 1, 6, 3,
                        // 4.
                        if (even) { for (int i = 1; i <= n - 2; i += 2) winIdx.Add(i); }
                        else { for (int i = 1; i <= n / 2 - 1; i += 2) { winIdx.Add(i); winIdx.Add(n - 1 - i); } }
                        break;
                }
            }
            // A window survives only on a cell that is still a wall, not at a ground-floor run
            // end, and at least 2 cells from every door. A door at 2 removes windows at 1 and 3.
            foreach (int i in winIdx) if (i >= 0 && i < n && p[i] == ArchRole.Wall
                && !(level == 0 && (i == 0 || i == n - 1))
                && !doorIdx.Any(di => Math.Abs(di - i) < 2))
                    p[i] = ArchRole.Window;
            return p;
        }

        // ------------------------------------------------------------ roof
        private void BuildRoofAndGables(ArchPieceSpec wallSpec) {
            // Without a roof, the apex is the wall top and nothing is placed.
            if (spec.Roof == ArchRoofMode.None) { apexQ = EaveY; return; }
            int pitch = spec.Pitch;
            ArchPieceSpec tile = Get(ArchRole.Roof, palette.Roof, pitch);
            if (tile == null) return;
            // The tile's rise per cell is passed to the roof design, which sets the course heights
            // below.
            int rise = tile.RiseQ;
            ArchPieceSpec ridgeSpec = Get(ArchRole.RoofRidge, palette.Roof, pitch);
            ArchPieceSpec outer = null, inner = null;
            // Only non-overlay items set a cell's underside height. Ceiling reads it later for
            // clearance checks.
            var items = ArchRoofDesign.Design(cells, spec.Roof, rise);
            undersideQ = new int[cx, cz];
            foreach (ArchRoofItem it in items) if (!it.Overlay) undersideQ[it.CellX, it.CellZ] = EaveY + it.UndersideQ;
            // Items are placed ring by ring. Overlays come after the tiles of the same ring, and
            // the sub R*2 (+1 for overlays) keeps that order in Seal.
            foreach (ArchRoofItem it in items.OrderBy(i => i.R).ThenBy(i => i.Overlay ? 1 : 0).ThenBy(i => i.CellX).ThenBy(i => i.CellZ)) {
                ArchPieceSpec s;
                switch (it.Role) {
                    case ArchRole.Roof: s = tile; break;
                    case ArchRole.RoofRidge: case ArchRole.RoofCross: s = ridgeSpec; break;
                    // Corner pieces are looked up only when the design asks for one, and once
                    // each.
                    case ArchRole.RoofOuterCorner: s = outer ?? (outer = Get(ArchRole.RoofOuterCorner, palette.Roof, pitch)); break;
                    default: s = inner ?? (inner = Get(ArchRole.RoofInnerCorner, palette.Roof, pitch)); break;
                }
                // A missing piece has already been latched by Get, so the roof stops here.
                if (s == null) return;
                // An overlay claims a Ridge slot keyed by plan position and turns, while a tile
                // claims its cell's Roof slot. Smoke vents later look up ridges by that Roof slot.
                ArchSlot overlayPrint = it.Overlay ? new ArchSlot(ArchSlotKind.Ridge, it.PlanX, it.PlanZ, it.Turns, 1)
                    : new ArchSlot(ArchSlotKind.Roof, it.CellX, it.CellZ, 0, 0);
                Place(s, it.Role, it.PlanX, EaveY + it.BaseQ, it.PlanZ, it.Turns,
                    ArchStage.Roof, levels - 1, 1, it.R * 2 + (it.Overlay ? 1 : 0), "roof", overlayPrint);
            }
            apexQ = EaveY + ArchRoofDesign.ApexQ(cells, spec.Roof, rise);
            // Nordic gable roofs get an overhang at both ends. Gable walls are skipped when the
            // gables are open, as in the shelter.
            if (spec.Roof == ArchRoofMode.Gable && Nordic) PlaceRakeOverhang(items, tile, ridgeSpec);
            if (spec.Roof == ArchRoofMode.Gable && !openGables) PlaceGables(pitch, rise);
        }

        private void PlaceGables(int pitch, int rise) {
            // Half walls fill the gable courses and slope pieces cap them. An apex piece is
            // optional.
            ArchPieceSpec whole = Get(ArchRole.WallHalf, palette.Wall, 0);
            ArchPieceSpec slope = Get(ArchRole.GableSlope, palette.Wall, pitch);
            if (whole == null || slope == null) return;
            ArchPieceSpec apexSpec;
            cat.TryFind(ArchRole.GableApex, palette.Wall, pitch, out apexSpec);
            // Courses per cell of depth: rise divided by the half-wall height, at least 1. A rise
            // of 4 with 4 q half walls gives 1.
            int h = Math.Max(1, rise / whole.SizeY);
            // The apex piece is used only if its height equals exactly h courses.
            bool use = apexSpec != null && apexSpec.SizeY == h * whole.SizeY;
            for (int ex = 0; ex < 2; ex++) {
                // The west gable lies on line x 0 and the east gable on line x cx.
                int faceX = ex == 0 ? 0 : cx;
                ArchSide outward = ex == 0 ? ArchSide.West : ArchSide.East;
                for (int z = 0; z < cz; z++) {
                    // courses rise towards the ridge line, symmetric about it
                    int j = z, jm = Math.Min(j, cz - j - 1);
                    bool ridgeCell = cz % 2 == 1 && j == (cz - 1) / 2;
                    int depth = jm * h;
                    bool apex = ridgeCell && use && depth >= h;
                    // When an apex is used, it replaces the top course of the ridge cell.
                    int n = apex ? depth - h : depth;
                    for (int i = 0; i < n; i++)
                        Place(whole, ArchRole.WallHalf, faceX * 8, EaveY + i * whole.SizeY, z * 8 + 4,
                            ArchGrid.LowSideTurns(outward), ArchStage.Roof, levels - 1, 1, 100 + i, "gable." + outward,
                            new ArchSlot(ArchSlotKind.Gable, faceX, z, i, 0));
                    // The cells before the ridge take slope turns 3 and the rest turns 1. With cz
                    // 4, z 0 and 1 count as south and z 2 and 3 as north.
                    bool southSide = j < (cz - 1) / 2.0 || (cz % 2 == 0 && j < cz / 2);
                    // A ridge cell gets an apex or nothing on top of its courses. Every other cell
                    // gets a slope piece above its last course.
                    if (apex) Place(apexSpec, ArchRole.GableApex, faceX * 8, EaveY + n * whole.SizeY, z * 8 + 4,
                        ArchGrid.LowSideTurns(outward), ArchStage.Roof, levels - 1, 1, 100 + n, "gable." + outward,
                        new ArchSlot(ArchSlotKind.Gable, faceX, z, n, 0));
                    else if (!ridgeCell)
                        Place(slope, ArchRole.GableSlope, faceX * 8, EaveY + depth * whole.SizeY, z * 8 + 4,
                            southSide ? 3 : 1, ArchStage.Roof, levels - 1, 1, 100 + depth, "gable." + outward,
                            new ArchSlot(ArchSlotKind.Gable, faceX, z, depth, 0));
                }
            }
        }

        // ------------------------------------------------------ entrance
        // Steps bridge the gap between the doorway sill and the ground once
        // the ground falls away. Flat outside a doorway, so none.
        private void BuildEntranceSteps() {
            // Stairs come from the floor family, or from wood. A missing stair fails the build
            // only when some doorway needs steps.
            if (Failed) return;
            ArchPieceSpec step, ps, ws;
            if (cat.TryFind(ArchRole.Stair, palette.Floor, 0, out ps)) step = ps;
            else if (cat.TryFind(ArchRole.Stair, ArchFamily.Wood, 0, out ws)) step = ws;
            else { step = null; }
            foreach (DoorInfo door in doors.Where(d => d.Level == 0)) {
                ArchGrid.Step(door.Side, out int dx, out int dz);
                // The ground is sampled at the centre of the cell just outside the door.
                int ox = door.CellX + dx, oz = door.CellZ + dz;
                int gx = ox * 8 + 4, gz = oz * 8 + 4;
                if (!terrain.TryGroundQ(gx, gz, out int g) || g == int.MinValue) continue;
                // Water or blocked ground outside a door fails the build. Ground more than 2 q
                // above the floor fails as well.
                if (terrain.IsWater(gx, gz) || terrain.IsBlocked(gx, gz)) { Fail(ArchFailure.Entrance, "the entrance cell is water or blocked"); return; }
                if (g > floorTop + 2) { Fail(ArchFailure.Entrance, "the entrance faces a slope higher than the floor"); return; }
                // Ground within 2 q below the floor needs no steps.
                if (floorTop - g <= 2) continue;
                if (step == null) { Fail(ArchFailure.MissingPiece, "stair"); missRole = ArchRole.Stair; missFamily = palette.Floor; return; }
                var steps = new List<(int Cx, int Cz, int Top)>();
                bool reaches = false;
                // Up to six steps, each one cell further out and one step height lower, until a
                // sample touches the ground.
                for (int k = 0; k < 6 && !reaches; k++) {
                    int cx2 = door.CellX + dx * (k + 1), cz2 = door.CellZ + dz * (k + 1);
                    // top is the base of step k. The piece spans from top to top + SizeY.
                    int top = floorTop - step.SizeY * (k + 1);
                    steps.Add((cx2, cz2, top));
                    // Besides the cell centre, three points are sampled on the cell's far edge in
                    // the direction of travel.
                    var ck = new List<(int, int)> { (4, 4) };
                    if (dx != 0) { int s = dx > 0 ? 8 : 0; ck.Add((s, 0)); ck.Add((s, 4)); ck.Add((s, 8)); }
                    if (dz != 0) { int s = dz > 0 ? 8 : 0; ck.Add((0, s)); ck.Add((4, s)); ck.Add((8, s)); }
                    foreach (var (ox2, oz2) in ck) {
                        // A sample reaches when the ground lies between the base minus 1 and the
                        // step's top plus 1. With floorTop 25, step height 4 and ground 12, the
                        // third step, based at 13, reaches.
                        if (terrain.TryGroundQ(cx2 * 8 + ox2, cz2 * 8 + oz2, out int g2) && g2 != int.MinValue
                            && g2 >= top - 1 && g2 <= top + step.SizeY + 1) reaches = true;
                    }
                }
                if (!reaches) { Fail(ArchFailure.TerrainTooSteep, "the steps never reach the ground"); return; }
                // Steps are placed from the farthest inward. Their Path slot sub 7 is what
                // StairCount counts.
                for (int k = steps.Count - 1; k >= 0; k--) {
                    var st = steps[k];
                    Place(step, ArchRole.Stair, st.Cx * 8 + 4, st.Top, st.Cz * 8 + 4,
                        ArchGrid.LowSideTurns(door.Side), ArchStage.Interior, 0, 2, -1, "steps",
                        new ArchSlot(ArchSlotKind.Path, st.Cx, st.Cz, 0, 7));
                }
            }
        }

        // ====================================================== interior
        // subcell grid: two per cell each way
        private bool SubInside(int sx, int sz) { return sx >= 0 && sz >= 0 && sx < subX && sz < subZ && In(sx / 2, sz / 2); }
        /// <summary>
        /// A subcell (sx, sz) belongs to the cell (sx/2, sz/2). It is usable only if that cell is
        /// live, it is not reserved, and no item holds it.
        /// </summary>
        private bool SubUsable(int sx, int sz) { return SubInside(sx, sz) && subFree[sx, sz] && !subReserved[sx, sz] && !IsOccupiedItem(sx, sz); }

        private void InitSubGrid() {
            // The grid has two subcells per cell along each axis.
            subX = cx * 2; subZ = cz * 2;
            subFree = new bool[subX, subZ];
            subReserved = new bool[subX, subZ];
            for (int x = 0; x < subX; x++) for (int z = 0; z < subZ; z++) subFree[x, z] = In(x / 2, z / 2);
            doorCells.Clear();
            // All four subcells of the hatch cell and of each ground-floor door cell are reserved,
            // so no furniture blocks a ladder or a doorway.
            if (hatchCell.HasValue)
                for (int i = 0; i < 2; i++)
                    for (int j = 0; j < 2; j++)
                        subReserved[hatchCell.Value.Cx * 2 + i, hatchCell.Value.Cz * 2 + j] = true;
            foreach (DoorInfo door in doors.Where(d => d.Level == 0)) {
                doorCells.Add((door.CellX, door.CellZ));
                for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++)
                    subReserved[door.CellX * 2 + i, door.CellZ * 2 + j] = true;
            }
        }

        /// <summary>
        /// Returns the headroom in q from the floor top to the roof underside above this subcell. 0
        /// means none, so any clearance test fails there.
        /// </summary>
        private int Ceiling(int sx, int sz) {
            // A single storey with a flat roofless top reports no headroom.
            if (spec.Roof == ArchRoofMode.None && levels == 1) return 0;
            // With no roof built, the underside array is empty and the headroom is 0.
            int ug = undersideQ.Length == 0 ? 0 : undersideQ[sx / 2, sz / 2];
            if (ug <= 0) return 0;
            // For example, an underside of 45 above floorTop 25 gives 20, enough for a fire's 12.
            return ug - floorTop;
        }

        /// <summary>
        /// Minimum headrooms in q, as compared by ClearanceOk.
        /// </summary>
        internal const int FireClearanceQ = 12, StationClearanceQ = 8, BedClearanceQ = 8;
        /// <summary>
        /// The largest gap in q allowed between the underside of the floor and the ground below a
        /// bayed piece.
        /// </summary>
        internal const int BayMaxGapQ = 8;
        /// <summary>
        /// The height in q by which a vented ridge is raised on its posts.
        /// </summary>
        internal const int VentLiftQ = 4;
        /// <summary>
        /// How far below the eaves a banner's base sits.
        /// </summary>
        internal const int BannerDropQ = 2;

        private int subX, subZ;

        /// <summary>
        /// Searches every front side and every subcell origin, scores each candidate that passes
        /// the filters, then picks at random among the best. Returns null when nothing fits or the
        /// pick would cut off access.
        /// </summary>
        private ArchPiece PlaceItem(ArchRole role, ArchPieceSpec s, bool wallBack, int clearanceQ, Func<Candidate, double> extraScore, ArchSide? requiredFront = null) {
            if (Failed) return null;
            var cands = new List<Candidate>();
            double best = double.MinValue;
            // When a required front is given, the other three sides are skipped.
            foreach (ArchSide front in new[] { ArchSide.South, ArchSide.East, ArchSide.North, ArchSide.West }) {
                if (requiredFront != null && front != requiredFront.Value) continue;
                int turns = ArchGrid.LowSideTurns(front);
                // The footprint in subcells is the size rounded up to 4 q, with the axes swapped
                // for turns 1 and 3. An item 6 by 3 is 2 by 1 at turns 0 and 1 by 2 at turns 1.
                int w = turns == 0 || turns == 2 ? (s.SizeX + 3) / 4 : (s.SizeZ + 3) / 4;
                int h = turns == 0 || turns == 2 ? (s.SizeZ + 3) / 4 : (s.SizeX + 3) / 4;
                for (int sx = 0; sx + w <= subX; sx++) for (int sz = 0; sz + h <= subZ; sz++) {
                    if (!FootprintFree(sx, sz, w, h)) continue;
                    // In bay mode, a candidate must also be able to replace a whole floor slab.
                    if (bayMode && !BayFits(s, sx, sz, w, h, turns, out _)) continue;
                    if (clearanceQ > 0 && !ClearanceOk(sx, sz, w, h, clearanceQ)) continue;
                    // The subcell in front must be free floor, or the candidate is dropped.
                    var access = AccessCell(sx, sz, w, h, front);
                    if (access == null) continue;
                    int back = BackContact(sx, sz, w, h, front, out bool door, out int windows);
                    // Backing onto a doorway is never allowed. If wallBack is set, the whole back
                    // side must touch the wall.
                    if (door) continue;
                    if (wallBack && back < (front == ArchSide.South || front == ArchSide.North ? w : h)) continue;
                    double sc = 0;
                    // The wallBack bonus is the same for every candidate of one call, so it does
                    // not change the ranking. Each window behind the item costs 3.
                    sc += wallBack ? 10 : 0;
                    sc -= windows * 3;
                    var c = new Candidate { Sx = sx, Sz = sz, W = w, H = h, Turns = turns, Front = front, Access = access.Value };
                    sc += extraScore(c);
                    c.Score = sc;
                    // Scores within 1e-9 count as equal, and the tied candidates are kept
                    // together.
                    if (sc > best + 1e-9) { best = sc; cands.Clear(); cands.Add(c); }
                    else if (Math.Abs(sc - best) <= 1e-9) cands.Add(c);
                }
            }
            if (cands.Count == 0) return null;
            // Only the chosen candidate is checked for connectivity. If it would block access, the
            // item is not placed and no other candidate is tried.
            Candidate pick = cands.Count == 1 ? cands[0] : cands[rng.Next(cands.Count)];
            if (!ConnectedAfter(pick)) return null;
            return CommitItem(role, s, pick);
        }

        private bool FootprintFree(int sx, int sz, int w, int h) {
            for (int x = sx; x < sx + w; x++) for (int z = sz; z < sz + h; z++)
                if (!SubUsable(x, z)) return false;
            return true;
        }

        private bool ClearanceOk(int sx, int sz, int w, int h, int clearanceQ) {
            for (int x = sx; x < sx + w; x++) for (int z = sz; z < sz + h; z++)
                if (Ceiling(x, z) < clearanceQ) return false;
            return true;
        }

        // the cell in front of the object: it must be free floor with
        // nothing already in it
        private (int, int)? AccessCell(int sx, int sz, int w, int h, ArchSide front) {
            // The access subcell is centred on the front side, taking the lower middle for even
            // widths: w 2 gives sx.
            int ax, az;
            switch (front) {
                case ArchSide.South: ax = sx + (w - 1) / 2; az = sz - 1; break;
                case ArchSide.North: ax = sx + (w - 1) / 2; az = sz + h; break;
                case ArchSide.West: ax = sx - 1; az = sz + (h - 1) / 2; break;
                default: ax = sx + w; az = sz + (h - 1) / 2; break;
            }
            // Reservation is not checked here, so a reserved door subcell can serve as an item's
            // access.
            if (!SubInside(ax, az) || !subFree[ax, az] || IsOccupiedItem(ax, az)) return null;
            return (ax, az);
        }

        /// <summary>
        /// Only sub-0 Obj slots count as taken. Rugs claim sub 1, so they neither block nor are
        /// blocked by this test.
        /// </summary>
        private bool IsOccupiedItem(int sx, int sz) {
            // an item wholly holds its subcell against a later one
            return slots.ContainsKey(new ArchSlot(ArchSlotKind.Obj, sx, sz, 0, 0));
        }

        // footprint cells touching the back wall, and whether any is a doorway
        private int BackContact(int sx, int sz, int w, int h, ArchSide front, out bool door, out int windows) {
            // Walks the subcells along the item's back side and counts those whose neighbour
            // beyond lies outside the footprint, meaning a wall.
            door = false; windows = 0;
            int contact = 0;
            // The back is the side opposite the front.
            ArchSide back = ArchGrid.Opposite(front);
            int span = back == ArchSide.South || back == ArchSide.North ? w : h;
            for (int k = 0; k < span; k++) {
                int ex, ez;
                switch (back) {
                    case ArchSide.South: ex = sx + k; ez = sz - 1; break;
                    case ArchSide.North: ex = sx + k; ez = sz + h; break;
                    case ArchSide.West: ex = sx - 1; ez = sz + k; break;
                    default: ex = sx + w; ez = sz + k; break;
                }
                // the footprint subcell next to that wall
                int colStance;
                switch (back) {
                    case ArchSide.West: colStance = sx; break;
                    case ArchSide.East: colStance = sx + w - 1; break;
                    default: colStance = sx + k; break;
                }
                // The stance subcell is the footprint subcell next to the back wall. Its cell is
                // the one whose level-0 wall is inspected.
                int rowStance = (back == ArchSide.West || back == ArchSide.East) ? sz + k : back == ArchSide.South ? sz : sz + h - 1;
                // A neighbour outside the grid or the footprint means a wall, which also covers
                // inner corners of L and T shapes.
                if (ex < 0 || ez < 0 || ex >= subX || ez >= subZ || !In(ex / 2, ez / 2)) {
                    contact++;
                    ArchRole r = WallRoleAt(colStance / 2, rowStance / 2, back);
                    // Each subcell reports its own wall, so an item two subcells wide in front of
                    // one window cell counts two windows.
                    if (r == ArchRole.Door) door = true; else if (r == ArchRole.Window) windows++;
                }
            }
            return contact;
        }

        /// <summary>
        /// Rebuilds the level-0 wall slot exactly as PlaceWallPiece keyed it. A cell's north and
        /// east walls lie on lines cellZ+1 and cellX+1.
        /// </summary>
        private ArchRole WallRoleAt(int cellX, int cellZ, ArchSide side) {
            ArchSlot slot = new ArchSlot(side == ArchSide.South || side == ArchSide.North ? ArchSlotKind.WallX : ArchSlotKind.WallZ,
                side == ArchSide.South || side == ArchSide.North ? cellX : (side == ArchSide.West ? cellX : cellX + 1),
                side == ArchSide.South || side == ArchSide.North ? (side == ArchSide.North ? cellZ + 1 : cellZ) : cellZ, 0, 0);
            ArchPiece p;
            // An empty slot reads as a plain wall.
            return slots.TryGetValue(slot, out p) ? p.Role : ArchRole.Wall;
        }

        /// <summary>
        /// Simulates the candidate in place and flood-fills from the door subcells. Without doors,
        /// every candidate passes.
        /// </summary>
        private bool ConnectedAfter(Candidate c) {
            var blocked = new HashSet<(int, int)>();
            for (int x = c.Sx; x < c.Sx + c.W; x++) for (int z = c.Sz; z < c.Sz + c.H; z++)
                blocked.Add((x, z));
            // flood from the doorways; the new access cell and every earlier
            // one must stay reachable
            if (doorCells.Count == 0) return true;
            var seen = new HashSet<(int, int)>();
            var queue = new Queue<(int, int)>();
            // Door subcells are reserved but still walkable; they seed the search unless the
            // candidate covers them.
            foreach (var d in doorCells) for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) {
                var p = (d.Cx * 2 + i, d.Cz * 2 + j);
                if (blocked.Contains(p) || seen.Contains(p)) continue;
                seen.Add(p); queue.Enqueue(p);
            }
            var dirs = new (int, int)[] { (1, 0), (-1, 0), (0, 1), (0, -1) };
            while (queue.Count > 0) {
                var (ux, uz) = queue.Dequeue();
                foreach (var (dx, dz) in dirs) {
                    int nx = ux + dx, nz = uz + dz;
                    // Steps cross only live, floor-free subcells without items or the candidate.
                    // Reserved subcells may be crossed.
                    if (!SubInside(nx, nz) || blocked.Contains((nx, nz)) || IsOccupiedItem(nx, nz) || !subFree[nx, nz]) continue;
                    if (seen.Add((nx, nz))) queue.Enqueue((nx, nz));
                }
            }
            // The candidate's own access subcell must be reached.
            if (!seen.Contains(c.Access)) return false;
            // Every earlier access subcell that is not yet under an item must stay reachable and
            // outside the new footprint.
            foreach (var ac in accessCells)
                if (!IsOccupiedItem(ac.Sx, ac.Sz) && (blocked.Contains(ac) || !seen.Contains(ac))) return false;
            return true;
        }

        private ArchPiece CommitItem(ArchRole role, ArchPieceSpec s, Candidate c) {
            // The centre in q: origin*4 plus half the size. Sx 3 with W 2 gives 16.
            int cx0 = c.Sx * 4 + c.W * 4 / 2, cz0 = c.Sz * 4 + c.H * 4 / 2;
            // One sub-0 Obj slot per covered subcell, which IsOccupiedItem then sees.
            var objSlots = new List<ArchSlot>();
            for (int x = c.Sx; x < c.Sx + c.W; x++) for (int z = c.Sz; z < c.Sz + c.H; z++)
                objSlots.Add(new ArchSlot(ArchSlotKind.Obj, x, z, 0, 0));
            ArchPiece p;
            if (bayMode) {
                // Fits are checked again to get the ground height. The piece stands on the ground
                // at the foundation stage, with sub -1, in the "station" group.
                if (!BayFits(s, c.Sx, c.Sz, c.W, c.H, c.Turns, out int boxBase)) return null;
                // the slab under these subcells gives way to the bayed piece
                ArchSlot cell = new ArchSlot(ArchSlotKind.Floor, c.Sx / 2, c.Sz / 2, 0, 0);
                ArchPiece prev;
                slots.TryGetValue(cell, out prev);
                p = Place(s, role, cx0, boxBase, cz0, c.Turns, ArchStage.Foundation, 0, 0, -1, "station", objSlots.ToArray());
                if (p == null) return null;
                // The replaced slab leaves both the piece list and its slot. That cell's four
                // subcells are then reserved so nothing else lands there.
                if (prev != null) { pieces.Remove(prev); slots.Remove(cell); }
                for (int sx = 0; sx < 2; sx++) for (int sz = 0; sz < 2; sz++)
                    subReserved[c.Sx / 2 * 2 + sx, c.Sz / 2 * 2 + sz] = true;
            } else {
                // An ordinary item stands on floorTop in the interior phase.
                p = Place(s, role, cx0, floorTop, cz0, c.Turns, ArchStage.Interior, 0, 2, 0,
                    "int." + role, objSlots.ToArray());
                if (p == null) return null;
            }
            // The access subcell is recorded only for committed items, and later items must keep
            // it reachable.
            accessCells.Add(c.Access);
            return p;
        }

        // A bayed piece takes the place of one floor slab and stands on the
        // ground beneath it.
        private bool BayFits(ArchPieceSpec s, int sx, int sz, int w, int h, int turns, out int ground) {
            // Checks whether the piece can replace one floor slab and stand on the ground beneath
            // it. On success, ground is the height to stand on.
            ground = 0;
            // The footprint must lie inside a single cell, so that exactly one slab gives way.
            if (sx / 2 != (sx + w - 1) / 2 || sz / 2 != (sz + h - 1) / 2) return false;
            // the piece must sit on exactly one slab
            ArchSlot cell = new ArchSlot(ArchSlotKind.Floor, sx / 2, sz / 2, 0, 0);
            ArchPiece slab;
            if (!slots.TryGetValue(cell, out slab)) return false;
            // removable only if everything else stays supported without it
            if (!SlabRemovable(slab, sx / 2, sz / 2)) return false;
            int cx0 = sx * 4 + w * 4 / 2, cz0 = sz * 4 + h * 4 / 2;
            // the ground under the bay must be dry and nearly level
            int lowest = int.MaxValue, highest = int.MinValue;
            // Samples the centre and the four footprint corners; all must have dry ground.
            foreach (var d in new[] { (cx0, cz0), (cx0 - w * 4 / 2, cz0 - h * 4 / 2),
                (cx0 + w * 4 / 2, cz0 + h * 4 / 2), (cx0 - w * 4 / 2, cz0 + h * 4 / 2),
                (cx0 + w * 4 / 2, cz0 - h * 4 / 2) }) {
                if (!terrain.TryGroundQ(d.Item1, d.Item2, out int g) || g == int.MinValue) return false;
                if (terrain.IsWater(d.Item1, d.Item2)) return false;
                lowest = Math.Min(lowest, g); highest = Math.Max(highest, g);
            }
            // A spread above 2 q fails, and the highest sample becomes the standing height.
            if (highest - lowest > 2) return false;
            ground = highest;
            int target = floorBottom - ground;
            // The gap below the floor must lie between -1 and BayMaxGapQ. With floorBottom 24,
            // ground 20 gives 4 and passes, while ground 14 gives 10 and fails.
            if (target < -1 || target > BayMaxGapQ) return false;
            // The box is computed as Place would compute it. It may clash with the slab it
            // replaces but with no other piece.
            int hx = s.SizeX / 2 - s.PivotX, hz = s.SizeZ / 2 - s.PivotZ;
            int ox, oz;
            ArchGrid.Rotate(hx, hz, turns, out ox, out oz);
            ArchBox box = ArchGrid.BoxOf(s, cx0 - ox, ground + s.PivotY, cz0 - oz, turns);
            foreach (ArchPiece p in pieces) if (p != slab && p.Box.Clashes(box, 2)) return false;
            return true;
        }

        // whether every other piece still rests on the ground, directly or
        // through earlier pieces, once the slab is gone; cached per cell
        private bool SlabRemovable(ArchPiece slab, int cellX, int cellZ) {
            // A cached answer is returned per cell. Otherwise the remaining pieces are replayed in
            // build order.
            if (slabRemovable.TryGetValue((cellX, cellZ), out bool known)) return known;
            var others = pieces.Where(p => p != slab).OrderBy(p => p.Phase).ThenBy(p => p.Sub).ThenBy(p => p.Seq).ToList();
            var ok = new bool[others.Count];
            bool all = true;
            for (int i = 0; i < others.Count && all; i++) {
                // A piece is held if it touches the ground or touches an earlier held piece. The
                // first unheld piece ends the check with false.
                bool held = ArchContacts.TouchesGround(others[i].Box, terrain);
                for (int j = 0; j < i && !held; j++)
                    if (ok[j] && ArchContacts.Touch(others[j].Box, others[i].Box)) held = true;
                ok[i] = held;
                if (!held) all = false;
            }
            slabRemovable[(cellX, cellZ)] = all;
            return all;
        }

        // places the workbench in place of a floor slab
        private ArchPiece PlaceBayBench(ArchPieceSpec bench) {
            // Bay mode holds only for this one search. The finally block clears it even if the
            // search throws.
            bayMode = true;
            // Prefers spots far from the door, near the long axis, and with a small gap to the
            // ground.
            try { return PlaceItem(ArchRole.Workbench, bench, true, StationClearanceQ, c => DistanceToDoor(c) * 0.8 - OffAxis(c) * 0.8 - BayGap(bench, c) * 0.3); }
            finally { bayMode = false; }
        }

        private int BayGap(ArchPieceSpec s, Candidate c) {
            // Returns 0 for a candidate that cannot bay. PlaceItem already drops those in bay
            // mode.
            return !BayFits(s, c.Sx, c.Sz, c.W, c.H, c.Turns, out int g) ? 0 : floorBottom - g;
        }

        private (double X, double Z) DoorCentre() {
            if (doorCells.Count == 0) return (cx * 4.0, cz * 4.0);
            double sx = 0, sz = 0;
            // Averages door-cell centres in subcell units, cell*2+1. Doors at cells (2,0) and
            // (3,0) give (6, 1).
            foreach (var d in doorCells) { sx += d.Cx * 2 + 1; sz += d.Cz * 2 + 1; }
            return (sx / doorCells.Count, sz / doorCells.Count);
        }

        private double DistanceToDoor(Candidate c) {
            var d = DoorCentre();
            // The candidate's centre in subcells. Sx 4 with W 2 gives 5.
            double mx = c.Sx + c.W / 2.0, mz = c.Sz + c.H / 2.0;
            return Math.Sqrt((mx - d.X) * (mx - d.X) + (mz - d.Z) * (mz - d.Z));
        }

        // distance from the middle line of the building along X
        private double OffAxis(Candidate c) {
            // The distance of the centre from half of subZ. With subZ 6, Sz 4 and H 1, that is 4.5
            // - 3 = 1.5.
            double mz = c.Sz + c.H / 2.0;
            double axis = subZ / 2.0;
            return Math.Abs(mz - axis);
        }

        /// <summary>
        /// The distance from the centre of the subcell grid, in subcells.
        /// </summary>
        private double CentreOffset(Candidate c) {
            double mx = c.Sx + c.W / 2.0, mz = c.Sz + c.H / 2.0;
            return Math.Sqrt(((mx - subX / 2.0) * (mx - subX / 2.0)) + ((mz - subZ / 2.0) * (mz - subZ / 2.0)));
        }

        private int InteriorCells() {
            int n = 0;
            for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++) if (cells[x, z]) n++;
            return n;
        }

        /// <summary>
        /// Returns the first family that has the role and passes the furnishing list. Otherwise the
        /// role is noted in omitted, with no failure, so the item is simply left out.
        /// </summary>
        private ArchPieceSpec Optional(ArchRole role, params ArchFamily[] families) {
            foreach (ArchFamily f in families) {
                ArchPieceSpec s;
                if (cat.TryFind(role, f, 0, out s) && FurnishAllows(s)) return s;
            }
            omitted.Add(role);
            return null;
        }

        private void BuildInterior() {
            // The subgrid and the access list are rebuilt, because door and hatch reservations
            // depend on the walls already placed. Kinds not listed get no furniture.
            InitSubGrid();
            accessCells.Clear();
            int area = InteriorCells();
            switch (spec.Kind) {
                case ArchKind.Tower: PlaceTowerFittings(); break;
                case ArchKind.SmallHouse:
                    if (Nordic) NordicHouseInterior(area); else HouseInterior(area);
                    break;
                case ArchKind.Hall: HallInterior(area); break;
                case ArchKind.Workshop: WorkshopInterior(area); break;
                case ArchKind.Storehouse: StorehouseInterior(area); break;
            }
        }

        // small house: the bed away from the door, the fire at a comfortable
        // distance from it, chests near the door and a table group
        private ArchPiece HouseInterior(int area) {
            // Order matters: later scores read the bed's position, and chests and the table group
            // take what space is left.
            ArchPiece bed = null;
            ArchPieceSpec bedSpec = Optional(ArchRole.Bed, ArchFamily.Furniture);
            // A hearth is tried only in a stone house of at least 6 cells; otherwise a fire pit is
            // used.
            ArchPieceSpec hSpec = area >= 6 && palette.StoneBase ? Optional(ArchRole.Hearth, ArchFamily.Furniture) : null;
            ArchPieceSpec hearth = hSpec ?? Optional(ArchRole.FirePit, ArchFamily.Furniture);
            // The bed prefers distance from the door, weighted 1.2, and stays close to the axis.
            if (bedSpec != null)
                bed = PlaceItem(ArchRole.Bed, bedSpec, true, BedClearanceQ, c => DistanceToDoor(c) * 1.2 - OffAxis(c) * 0.2);
            if (hearth != null) {
                Func<Candidate, double> score = c => {
                    double near = 0;
                    if (bed != null) {
                        double d = NearPiece(bed, c);
                        // Within 1.4 subcells of the bed scores -8. Beyond that, the best distance
                        // is 2.5, losing 2 per subcell away from it.
                        near = d < 1.4 ? -8 : -Math.Abs(d - 2.5) * 2;
                    }
                    return near - DistanceToDoor(c) * 0.05 - OffAxis(c) * 0.3 + VentBias(c);
                };
                // A hearth needs a wall behind it. If none fits, a centred fire pit is tried
                // instead.
                if (PlaceItem(hearth.Role, hearth, hearth.Role == ArchRole.Hearth, FireClearanceQ, score) == null && hearth.Role == ArchRole.Hearth) {
                    ArchPieceSpec alt = Optional(ArchRole.FirePit, ArchFamily.Furniture);
                    if (alt != null) PlaceItem(ArchRole.FirePit, alt, false, FireClearanceQ, c => -CentreOffset(c) * 0.5);
                }
            }
            ArchPieceSpec chest = Optional(ArchRole.Chest, ArchFamily.Furniture);
            if (chest != null) {
                // Two chests when the area is at least 8 cells. n is a per-pass copy, so each
                // lambda sees its own index, and only the second chest gets the symmetry term.
                int want = area >= 8 ? 2 : 1;
                for (int i = 0; i < want; i++) {
                    int n = i;
                    PlaceItem(ArchRole.Chest, chest, true, 0, c => -DistanceToDoor(c) * 0.3 + (n == 1 ? SymmetryBonus(c) : 0));
                }
            }
            if (area >= 6) ComfortGroup(area);
            return bed;
        }

        // a table near the middle with a chair at either end where there is room
        private void ComfortGroup(int area) {
            // The table goes first, near the centre and the axis, with a 0.5 bonus for turns 0 or
            // 2. Chairs are added only if a table was placed.
            ArchPieceSpec table = Optional(ArchRole.Table, ArchFamily.Furniture);
            ArchPieceSpec chair = Optional(ArchRole.Chair, ArchFamily.Furniture);
            if (table == null) return;
            ArchPiece placed = PlaceItem(ArchRole.Table, table, false, 0,
                c => -CentreOffset(c) * 0.6 - OffAxis(c) * 0.6 + (c.Turns % 2 == 0 ? 0.5 : 0));
            if (placed == null || chair == null) return;
            ArchBox box = placed.Box;
            // The table's long axis comes from its box.
            bool wide = box.SizeX >= box.SizeZ;
            for (int side = 0; side < 2; side++) {
                int sx, sz;
                ArchSide front;
                if (wide) {
                    // The box is in q, so (Z0+Z1)/8 is the centre in subcells. Z0 8 with Z1 16
                    // gives 3.
                    sz = (box.Z0 + box.Z1) / 8;
                    // The chairs take the subcell just before X0 and the first one at or after X1.
                    // X0 8 with X1 20 gives 1 and 5.
                    sx = side == 0 ? box.X0 / 4 - 1 : (box.X1 + 3) / 4;
                    front = side == 0 ? ArchSide.East : ArchSide.West;
                } else {
                    sx = (box.X0 + box.X1) / 8;
                    sz = side == 0 ? box.Z0 / 4 - 1 : (box.Z1 + 3) / 4;
                    front = side == 0 ? ArchSide.North : ArchSide.South;
                }
                // A chair spot must be usable and have a free neighbour. It skips the scored
                // search and the connectivity check.
                if (!SubUsable(sx, sz) || !ChairReachable(sx, sz)) continue;
                var cand = new Candidate { Sx = sx, Sz = sz, W = 1, H = 1, Turns = ArchGrid.LowSideTurns(front), Front = front, Access = (sx, sz) };
                CommitItem(ArchRole.Chair, chair, cand);
                // The chair's own subcell was recorded as its access; that entry is dropped, along
                // with any access cell now under an item.
                if (accessCells.Count > 0) accessCells.RemoveAt(accessCells.Count - 1);
                accessCells.RemoveAll(a => IsOccupiedItem(a.Sx, a.Sz));
            }
        }

        /// <summary>
        /// True if any of the four neighbours is free floor with no item on it.
        /// </summary>
        private bool ChairReachable(int sx, int sz) {
            foreach (var (dx, dz) in new (int, int)[] { (1, 0), (-1, 0), (0, 1), (0, -1) }) {
                int nx = sx + dx, nz = sz + dz;
                if (SubInside(nx, nz) && subFree[nx, nz] && !IsOccupiedItem(nx, nz)) return true;
            }
            return false;
        }

        private double SymmetryBonus(Candidate c) {
            return -OffAxis(c) * 0.2;
        }

        // hall: fires along the middle, beds, tables with benches either side and chests
        private void HallInterior(int area) {
            // Stone halls use a hearth if the catalogue has one; others use a fire pit.
            ArchPieceSpec hSpec = palette.StoneBase ? Optional(ArchRole.Hearth, ArchFamily.Furniture) : null;
            ArchPieceSpec fire = hSpec ?? Optional(ArchRole.FirePit, ArchFamily.Furniture);
            // Halls of 14 cells or more get a second fire. The non-nordic score holds the fires to
            // the axis and pushes the second one away from the door.
            int fires = area >= 14 ? 2 : 1;
            if (fire != null) {
                for (int i = 0; i < fires; i++) {
                    int n = i;
                    PlaceItem(fire.Role, fire, false, FireClearanceQ, c => Nordic ? NordicFireScore(c)
                        : -OffAxis(c) * 2.0 - CentreOffset(c) * 0.2 + (n == 1 ? DistanceToDoor(c) * 0.1 : 0));
                }
            }
            ArchPieceSpec bedSpec = Optional(ArchRole.Bed, ArchFamily.Furniture);
            // Beds are area/5, clamped to 2..4: area 12 gives 2, area 25 gives 4.
            int beds = Math.Min(4, Math.Max(2, area / 5));
            // Nordic beds are placed before the tables, so they get the spots near the fire; other
            // halls place beds after the tables.
            if (Nordic) {
                for (int k = 0; k < beds && bedSpec != null; k++)
                    PlaceItem(ArchRole.Bed, bedSpec, true, BedClearanceQ, c => NordicBedScore(c));
            }
            ArchPieceSpec table = Optional(ArchRole.Table, ArchFamily.Furniture);
            ArchPieceSpec bench = Optional(ArchRole.Bench, ArchFamily.Furniture);
            int tables = area >= 10 ? 2 : 1;
            for (int i = 0; i < tables && table != null; i++) {
                int n = i;
                // Tables stay on the axis and aim for a door distance of 4 subcells for the first
                // and 7 for the second.
                ArchPiece placed = PlaceItem(ArchRole.Table, table, false, 0,
                    c => -OffAxis(c) * 1.5 - Math.Abs(DistanceToDoor(c) - (4 + n * 3)) * 0.4 + (c.Turns % 2 == 0 ? 0.5 : 0));
                if (placed == null || bench == null) continue;
                ArchBox box = placed.Box;
                bool wide = box.SizeX >= box.SizeZ;
                for (int side = 0; side < 2; side++) {
                    // Along a wide table, a bench starts at the table's first column, in the row
                    // just before Z0 or just after Z1.
                    int sx = wide ? box.X0 / 4 : side == 0 ? box.X0 / 4 - 2 : (box.X1 + 3) / 4;
                    int sz = wide ? (side == 0 ? box.Z0 / 4 - 1 : (box.Z1 + 3) / 4) : box.Z0 / 4;
                    ArchSide front = wide ? (side == 0 ? ArchSide.North : ArchSide.South) : (side == 0 ? ArchSide.East : ArchSide.West);
                    int turns = ArchGrid.LowSideTurns(front);
                    int w = turns % 2 == 0 ? (bench.SizeX + 3) / 4 : (bench.SizeZ + 3) / 4;
                    int h = turns % 2 == 0 ? (bench.SizeZ + 3) / 4 : (bench.SizeX + 3) / 4;
                    // Next to a narrow table, the near-side bench is shifted a full bench width
                    // left of X0.
                    if (!wide && side == 0) sx = box.X0 / 4 - w;
                    // Free space is checked over the whole bench, but a free neighbour only at its
                    // origin.
                    if (!FootprintFree(sx, sz, w, h) || !ChairReachable(sx, sz)) continue;
                    var cand = new Candidate { Sx = sx, Sz = sz, W = w, H = h, Turns = turns, Front = front, Access = (sx, sz) };
                    CommitItem(ArchRole.Bench, bench, cand);
                    // As with chairs, the bench's own access entry is dropped, along with any
                    // access cell now covered.
                    accessCells.RemoveAt(accessCells.Count - 1);
                    accessCells.RemoveAll(a => IsOccupiedItem(a.Sx, a.Sz));
                }
            }
            if (!Nordic) {
                for (int k = 0; k < beds && bedSpec != null; k++)
                    PlaceItem(ArchRole.Bed, bedSpec, true, BedClearanceQ, c => DistanceToDoor(c) * 1.0 - OffAxis(c) * 0.1);
            }
            ArchPieceSpec chest = Optional(ArchRole.Chest, ArchFamily.Furniture);
            for (int k = 0; k < 2 && chest != null; k++)
                PlaceItem(ArchRole.Chest, chest, true, 0, c => -DistanceToDoor(c) * 0.2);
        }

        // workshop: the workbench (bayed into the floor when a station is
        // wanted), an optional forge and extensions near it, and chests
        private void WorkshopInterior(int area) {
            // The workbench goes first, so forge and extension scores can read its position.
            ArchPieceSpec bench = Optional(ArchRole.Workbench, ArchFamily.Furniture);
            ArchPiece station = null;
            if (bench != null) {
                if (spec.StationPrelude) {
                    // A requested station is first bayed into the floor. preludeDone keeps Run
                    // from adding another workbench afterwards.
                    station = PlaceBayBench(bench);
                    preludeDone = true;
                    // If no bay fits, the workbench goes outside; the piece just placed there
                    // becomes the station for the scores below.
                    if (station == null && !Failed) { PlaceStationPrelude(); if (!Failed) station = pieces.LastOrDefault(p => p.Role == ArchRole.Workbench && p.Group == "station"); }
                }
                // Without a station request, or if the outdoor attempt also placed nothing, an
                // ordinary wall-backed workbench is tried.
                if (station == null && !Failed)
                    station = PlaceItem(ArchRole.Workbench, bench, true, StationClearanceQ,
                        c => DistanceToDoor(c) * 0.8 - OffAxis(c) * 0.8);
            }
            ArchPieceSpec forge = Optional(ArchRole.Forge, ArchFamily.Furniture);
            // A forge is placed only when listed in the extras, as close to the station as
            // possible.
            if (forge != null && spec.Extras.Contains("forge"))
                PlaceItem(ArchRole.Forge, forge, true, FireClearanceQ, c => NearStation(station, c) * -1.0 + DistanceToDoor(c) * 0.1);
            foreach (string key in spec.Extras) {
                ArchPieceSpec ext;
                // Other extras are catalogue keys; only those with the Extension role are placed,
                // near the station.
                if (key == "forge" || key.Length == 0 || !cat.TryGet(key, out ext) || ext.Role != ArchRole.Extension) continue;
                PlaceItem(ArchRole.Extension, ext, false, 0, c => NearStation(station, c) * -1.0);
            }
            ArchPieceSpec chest = Optional(ArchRole.Chest, ArchFamily.Furniture);
            // Three chests for 8 cells or more, otherwise two.
            int want = area >= 8 ? 3 : 2;
            for (int k = 0; k < want && chest != null; k++)
                PlaceItem(ArchRole.Chest, chest, true, 0, c => -DistanceToDoor(c) * 0.2 - OffAxis(c) * 0.1);
        }

        private double NearStation(ArchPiece station, Candidate c) {
            if (station == null) return 0;
            // The box centre is converted from q to subcells. With no station the distance is 0,
            // so the station term drops out of the score.
            double px = (station.Box.X0 + station.Box.X1) / 8.0, pz = (station.Box.Z0 + station.Box.Z1) / 8.0;
            double mx = c.Sx + c.W / 2.0, mz = c.Sz + c.H / 2.0;
            return Math.Sqrt((px - mx) * (px - mx) + (pz - mz) * (pz - mz));
        }

        // storehouse: as many chests as fit, up to twelve
        private void StorehouseInterior(int area) {
            ArchPieceSpec chest = Optional(ArchRole.Chest, ArchFamily.Furniture);
            if (chest == null) return;
            // Two more chests than cells, at most 12: area 6 wants 8, area 15 wants 12. The first
            // miss stops the loop.
            int want = Math.Min(12, 2 + area);
            for (int k = 0; k < want; k++) {
                if (PlaceItem(ArchRole.Chest, chest, true, 0, c => -DistanceToDoor(c) * 0.1 - OffAxis(c) * 0.05) == null) break;
            }
        }

        // tower: a ladder up through the hatch on every level but the top, and a chest
        private void PlaceTowerFittings() {
            // Ladders come from the floor family, or from wood. They appear only in a tower with a
            // hatch.
            ArchPieceSpec ladder = Optional(ArchRole.Ladder, palette.Floor, ArchFamily.Wood);
            if (ladder != null && hatchCell.HasValue) {
                // One ladder per level except the top, in the hatch cell, each with its own Ladder
                // slot.
                for (int level = 0; level + 1 < levels; level++) {
                    int x = hatchCell.Value.Cx * 8 + 4, z = hatchCell.Value.Cz * 8 + 4;
                    ArchSide wall = NearestWallSide(hatchCell.Value.Cx, hatchCell.Value.Cz);
                    ArchGrid.Step(wall, out int dx, out int dz);
                    // The ladder faces away from the nearest outer wall and is shifted toward it.
                    // A ladder of SizeZ 2 moves by 3 q.
                    int turns = ArchGrid.LowSideTurns(ArchGrid.Opposite(wall));
                    int inset = Math.Max(0, (8 - ladder.SizeZ) / 2);
                    Place(ladder, ArchRole.Ladder, x + dx * inset, YFloor(level), z + dz * inset, turns,
                        ArchStage.Interior, level, 2, level, "ladder." + level,
                        new ArchSlot(ArchSlotKind.Ladder, hatchCell.Value.Cx, hatchCell.Value.Cz, level, 0));
                }
            }
            ArchPieceSpec chest = Optional(ArchRole.Chest, ArchFamily.Furniture);
            if (chest != null) PlaceItem(ArchRole.Chest, chest, true, 0, c => -DistanceToDoor(c) * 0.1);
        }

        /// <summary>
        /// Returns the first side, in the order north, east, west, south, whose neighbour lies
        /// outside the footprint. North is the fallback.
        /// </summary>
        private ArchSide NearestWallSide(int cellX, int cellZ) {
            foreach (ArchSide side in new[] { ArchSide.North, ArchSide.East, ArchSide.West, ArchSide.South }) {
                ArchGrid.Step(side, out int dx, out int dz);
                if (!In(cellX + dx, cellZ + dz)) return side;
            }
            return ArchSide.North;
        }

        // ------------------------------------------------------ exterior
        // torches either side of each ground-floor door, and two paving
        // cells leading away from the first door past its steps
        private void BuildExterior() {
            // Without a torch only the torches are skipped; paving still follows.
            ArchPieceSpec torch = Optional(ArchRole.Torch, ArchFamily.Furniture);
            ArchPieceSpec paving, ps, ws;
            paving = cat.TryFind(ArchRole.Floor, palette.Floor, 0, out ps) ? ps
                : cat.TryFind(ArchRole.Floor, ArchFamily.Wood, 0, out ws) ? ws : null;
            foreach (DoorInfo door in doors.Where(d => d.Level == 0)) {
                ArchGrid.Step(door.Side, out int dx, out int dz);
                if (torch == null) continue;
                for (int k = -1; k <= 1; k += 2) {
                    int cellX = door.CellX * 8 + 4, cellZ = door.CellZ * 8 + 4;
                    // The offset is perpendicular to the door direction, 6 q to either side.
                    int offX = -dz * k * 6, offZ = dx * k * 6;
                    // The wall line is 4 q out from the cell centre and the torch 3 q beyond it. A
                    // door at cell (2,1) facing (1,0) gets torches at (27,6) and (27,18).
                    int wallX = cellX + dx * 4, wallZ = cellZ + dz * 4;
                    int tx = wallX + dx * 3 + offX, tz = wallZ + dz * 3 + offZ;
                    // The torch needs dry ground. Its Light slot is keyed by q position, so two
                    // doors never place the same torch twice.
                    if (!terrain.TryGroundQ(tx, tz, out int g) || g == int.MinValue || terrain.IsWater(tx, tz)) continue;
                    ArchSlot slot = new ArchSlot(ArchSlotKind.Light, tx, tz, 0, 0);
                    if (!SlotFree(slot)) continue;
                    // no torch between two doors of the same doorway
                    bool shared = false;
                    // If the neighbouring cell of the same doorway on that side is also a door,
                    // that torch is skipped.
                    foreach (DoorInfo other in doors) {
                        if (other == door || other.Level != 0 || other.Side != door.Side) continue;
                        if (Math.Abs(other.CellX - door.CellX) + Math.Abs(other.CellZ - door.CellZ) != 1) continue;
                        int ox = other.CellX - door.CellX, oz = other.CellZ - door.CellZ;
                        if (-dz * k == ox && dx * k == oz) shared = true;
                    }
                    if (!shared)
                        Place(torch, ArchRole.Torch, tx, g, tz, 0, ArchStage.Exterior, 0, 3, 1, "torch", slot);
                }
            }
            // Paving leads from the first ground-floor door, which may be a fence gate. Fences
            // themselves get none.
            DoorInfo first = doors.FirstOrDefault(d => d.Level == 0);
            if (paving != null && first != null && first.Level == 0 && spec.Kind != ArchKind.Fence) {
                ArchGrid.Step(first.Side, out int dx, out int dz);
                // Paving starts beyond the entrance steps.
                int stairs = StairCount(first);
                for (int k = 0; k < 2; k++) {
                    int px = first.CellX + dx * (stairs + 1 + k), pz = first.CellZ + dz * (stairs + 1 + k);
                    ArchSlot slot = new ArchSlot(ArchSlotKind.Path, px, pz, 0, 0);
                    // It stops at the first cell that is inside the footprint, already taken or
                    // not flat. Path sub 0 differs from the steps' sub 7.
                    if (In(px, pz) || !SlotFree(slot) || !PathCellFlat(px, pz, out int g)) break;
                    Place(paving, ArchRole.Floor, px * 8 + 4, g, pz * 8 + 4, 0, ArchStage.Exterior, 0, 3, 2, "path", slot);
                }
            }
        }

        // entrance steps in a row outside the door
        private int StairCount(DoorInfo door) {
            // Counts consecutive step slots outward from the door, stopping at the first gap.
            ArchGrid.Step(door.Side, out int dx, out int dz);
            int n = 0;
            while (slots.ContainsKey(new ArchSlot(ArchSlotKind.Path, door.CellX + dx * (n + 1), door.CellZ + dz * (n + 1), 0, 7))) n++;
            return n;
        }

        // a cell counts as flat when its corner and centre grounds, all dry,
        // are within 1 q of each other
        private bool PathCellFlat(int cellX, int cellZ, out int ground) {
            // Samples the four corners and the centre; all must be dry with ground. The highest
            // sample becomes the base height.
            ground = 0;
            int ox = cellX * 8, oz = cellZ * 8;
            int lo = int.MaxValue, hi = int.MinValue;
            foreach (var p in new[] { (0, 0), (8, 0), (0, 8), (8, 8), (4, 4) }) {
                if (!terrain.TryGroundQ(ox + p.Item1, oz + p.Item2, out int g) || g == int.MinValue
                    || terrain.IsWater(ox + p.Item1, oz + p.Item2)) return false;
                lo = Math.Min(lo, g); hi = Math.Max(hi, g);
            }
            // A spread above 1 q fails.
            if (hi - lo > 1) return false;
            ground = hi;
            return true;
        }

        // the same test with a given tolerance and no water check; the
        // ground is the high corner either way
        private bool PathCellFlat(int cellX, int cellZ, out int ground, int tolerance) {
            // Water is not checked here. The tolerance sets the allowed spread, and ground is set
            // even when the test fails.
            ground = 0;
            int ox = cellX * 8, oz = cellZ * 8;
            int lo = int.MaxValue, hi = int.MinValue;
            foreach (var p in new[] { (0, 0), (8, 0), (0, 8), (8, 8), (4, 4) }) {
                if (!terrain.TryGroundQ(ox + p.Item1, oz + p.Item2, out int g) || g == int.MinValue) return false;
                lo = Math.Min(lo, g); hi = Math.Max(hi, g);
            }
            ground = hi;
            return hi - lo <= tolerance;
        }

        // A box for a piece that is not placed: the box Place would give it.
        private static ArchBox BoxAt(ArchPieceSpec s, int boxCx, int boxBase, int boxCz, int turns) {
            // The same offset arithmetic as Place, without recording anything, so clearances can
            // be tested first.
            int hx = s.SizeX / 2 - s.PivotX, hz = s.SizeZ / 2 - s.PivotZ;
            int ox, oz;
            ArchGrid.Rotate(hx, hz, turns, out ox, out oz);
            return ArchGrid.BoxOf(s, boxCx - ox, boxBase + s.PivotY, boxCz - oz, turns);
        }

        /// <summary>
        /// The margin of 2 is passed to Clashes for every existing piece. The ignore argument lets
        /// one piece be left out.
        /// </summary>
        private bool ClearFor(ArchBox box, ArchPiece ignore = null) {
            foreach (ArchPiece p in pieces) if (p != ignore && p.Box.Clashes(box, 2)) return false;
            return true;
        }

        // Places only if the slots are free and no earlier piece is in the
        // way. Unlike Place it does not fail on a clash; the caller moves on.
        private ArchPiece PlaceIfClear(ArchPieceSpec s, ArchRole role, int boxCx, int boxBase, int boxCz,
            int turns, ArchStage stage, int level, int phase, int sub, string group, params ArchSlot[] slotList) {
            // Returns null quietly on a taken slot or a clash. Only a failure inside Place
            // latches.
            if (Failed) return null;
            foreach (ArchSlot sl in slotList) if (!SlotFree(sl)) return null;
            if (!ClearFor(BoxAt(s, boxCx, boxBase, boxCz, turns))) return null;
            return Place(s, role, boxCx, boxBase, boxCz, turns, stage, level, phase, sub, group, slotList);
        }

        // Like PlaceIfClear, but the piece's box has its minimum corner at
        // the given point.
        private ArchPiece PlaceAtMin(ArchPieceSpec s, ArchRole role, int x0, int y0, int z0,
            int turns, ArchStage stage, int level, int phase, int sub, string group, params ArchSlot[] slotList) {
            if (Failed) return null;
            foreach (ArchSlot sl in slotList) if (!SlotFree(sl)) return null;
            // A probe box at the origin gives the offset from the pivot to the box's minimum
            // corner. A probe X0 of -2 with x0 10 gives a pivot x of 12.
            var probe = ArchGrid.BoxOf(s, 0, 0, 0, turns);
            int ox = x0 - probe.X0, oy = y0 - probe.Y0, oz = z0 - probe.Z0;
            if (!ClearFor(ArchGrid.BoxOf(s, ox, oy, oz, turns))) return null;
            return PlaceRaw(s, role, ox, oy, oz, turns, stage, level, phase, sub, group, slotList);
        }

        // Nordic frame posts, one level: a post at every boundary node that
        // is not a corner, where nothing is in the way.
        private void PlaceFramePosts(int level, List<ArchPieceSpec> poles) {
            // The same post height choice as PlacePosts.
            ArchPieceSpec pick = poles.OrderBy(p => Math.Abs(p.SizeY - 8)).First();
            // Corners already carry posts under the same Node slot. Edge nodes are tried with
            // PlaceIfClear, so blocked ones are skipped.
            var corners = new HashSet<(int, int)>(CornerNodes());
            for (int nx = 0; nx <= cx; nx++) for (int nz = 0; nz <= cz; nz++)
                if (IsBoundaryNode(nx, nz) && !corners.Contains((nx, nz)))
                    PlaceIfClear(pick, ArchRole.Pole, nx * 8, YFloor(level), nz * 8, 0,
                        ArchStage.Posts, level, 0, level * 10 + 2, "frame." + level,
                        new ArchSlot(ArchSlotKind.Node, nx, nz, level, 0));
        }

        private void PlaceBands() {
            ArchPieceSpec band, bs, rs;
            band = cat.TryFind(ArchRole.Beam, palette.Frame, 0, out bs) ? bs
                : cat.TryFind(ArchRole.Beam, ArchFamily.Wood, 0, out rs) ? rs : null;
            // The band is a beam from the frame family, or from wood.
            if (band == null || band.SizeX < 8) return;  // a short beam cannot span a wall cell
            // Two bands per edge. A top band goes just inside a plain top-level wall, only on X
            // edges when the roof is a gable. A footing band goes at the floor's underside when
            // there is no stone base and it stays above minGround.
            foreach (Edge e in AllBoundaryEdges()) {
                int turns = ArchGrid.LowSideTurns(e.Outward);
                int cx0, cz0;
                if (e.AlongX) { cx0 = e.Index * 8 + 4; cz0 = e.Line * 8; }
                else { cx0 = e.Line * 8; cz0 = e.Index * 8 + 4; }
                int ex = e.AlongX ? e.Index : e.Line, ez = e.AlongX ? e.Line : e.Index;
                // The step toward the outward side; the top band is moved one q the other way,
                // inside the wall.
                ArchGrid.Step(e.Outward, out int dx, out int dz);

                // under the eaves, just inside a plain top-level wall
                if (spec.Roof != ArchRoofMode.Gable || e.AlongX)
                {
                    // Only a plain wall in the top level's wall slot takes a band. Doors and
                    // windows do not. Top and footing bands use Beam subs 8 and 7.
                    ArchPiece wall;
                    if (slots.TryGetValue(new ArchSlot(e.AlongX ? ArchSlotKind.WallX : ArchSlotKind.WallZ, ex, ez, levels - 1, 0), out wall)
                        && wall.Role == ArchRole.Wall)
                        PlaceIfClear(band, ArchRole.Beam, cx0 - dx, EaveY - band.SizeY, cz0 - dz, turns,
                            ArchStage.Walls, levels - 1, 0, (levels - 1) * 10 + 4, "band.top",
                            new ArchSlot(ArchSlotKind.Beam, ex, ez, e.AlongX ? 0 : 1, 8));
                }

                // at the footing, only without a stone base and where the
                // band stays above the lowest ground
                if (!palette.StoneBase && floorBottom - band.SizeY >= minGround)
                    PlaceIfClear(band, ArchRole.Beam, cx0, floorBottom - band.SizeY, cz0, turns,
                        ArchStage.Foundation, 0, 0, 0, "band.floor",
                        new ArchSlot(ArchSlotKind.Beam, ex, ez, e.AlongX ? 0 : 1, 7));
            }
        }

        // Roof and ridge pieces at each gable end are repeated one cell
        // further out as an overhang.
        private void PlaceRakeOverhang(List<ArchRoofItem> items, ArchPieceSpec tileSpec, ArchPieceSpec ridgeSpec) {
            // Only tiles and ridges in the end columns are copied; corner pieces are not.
            foreach (ArchRoofItem it in items.OrderBy(i => i.R).ThenBy(i => i.Overlay ? 1 : 0).ThenBy(i => i.CellZ)) {
                if (it.CellX != 0 && it.CellX != cx - 1) continue;
                ArchPieceSpec s = it.Role == ArchRole.Roof ? tileSpec
                    : (it.Role == ArchRole.RoofRidge || it.Role == ArchRole.RoofCross) ? ridgeSpec : null;
                if (s == null) continue;
                // With a single column, both ends apply to the same item.
                for (int side = 0; side < 2; side++) {
                    if (side == 0 && it.CellX != 0) continue;
                    if (side == 1 && it.CellX != cx - 1) continue;
                    // The copy moves 8 q outward. Tile copies use Roof slot sub 2 in column -1 or
                    // cx, and ridge copies use Ridge slot sub 3.
                    int over = side == 0 ? -8 : 8;
                    int cxo = side == 0 ? -1 : cx;
                    ArchSlot overlayPrint = it.Overlay ? new ArchSlot(ArchSlotKind.Ridge, it.PlanX + over, it.PlanZ, it.Turns, 3)
                        : new ArchSlot(ArchSlotKind.Roof, cxo, it.CellZ, 0, 2);
                    // PlaceIfClear drops any copy that would clash.
                    PlaceIfClear(s, it.Role, it.PlanX + over, EaveY + it.BaseQ, it.PlanZ, it.Turns,
                        ArchStage.Roof, levels - 1, 1, it.R * 2 + (it.Overlay ? 1 : 0), "roof.rake", overlayPrint);
                }
            }
        }

        // ---- smoke vents --------------------------------------------------
        // A fire under the ridge gets a vent: the ridge piece above it is
        // lifted onto four short posts, leaving a gap for the smoke.

        // the middle row of a gable roof with an odd depth; -1 otherwise
        private int RidgeRow {
            // With cz 5 the ridge row is 2. An even depth has none.
            get { if (cz % 2 != 1) return -1; return (cz - 1) / 2; }
        }

        private bool VentableCell(int cellX, int cellZ) {
            // Ventable cells are ridge-row cells of a nordic gable roof, excluding the end
            // columns.
            return Nordic && spec.Roof == ArchRoofMode.Gable && cellZ == RidgeRow && cellX >= 1 && cellX <= cx - 2 && In(cellX, cellZ);
        }

        private double VentBias(Candidate c) {
            // Non-nordic styles ignore this bias.
            if (!Nordic) return 0;
            // -50 unless the footprint lies inside one ventable cell that holds no fire yet. The
            // bias steers fires toward vents but does not forbid other spots.
            if ((c.Sx / 2 != (c.Sx + c.W - 1) / 2) || (c.Sz / 2 != (c.Sz + c.H - 1) / 2)) return -50;
            if (!VentableCell(c.Sx / 2, c.Sz / 2)) return -50;
            // one fire per vented cell
            foreach (ArchPiece p in pieces) {
                if (p.Role != ArchRole.FirePit && p.Role != ArchRole.Hearth) continue;
                // Fires already placed are matched to a cell by their box's minimum corner.
                if (p.Box.X0 / 8 == c.Sx / 2 && p.Box.Z0 / 8 == c.Sz / 2) return -50;
            }
            return 0;
        }

        private void PlaceSmokeVents() {
            if (spec.Roof != ArchRoofMode.Gable) return;
            // The vent posts are 4 q poles, preferring the frame family over wood.
            ArchPieceSpec post = cat.All.Where(s => s.Role == ArchRole.Pole && s.SizeY == 4
                && (s.Family == palette.Frame || s.Family == ArchFamily.Wood))
                .OrderBy(s => s.Family == palette.Frame ? 0 : 1).FirstOrDefault();
            if (post == null) return;
            var done = new HashSet<(int, int)>();
            foreach (ArchPiece fire in pieces.Where(p => p.Role == ArchRole.FirePit || p.Role == ArchRole.Hearth).ToList()) {
                // The fire's box must lie within a single cell. X1 - 1 makes a box from 8 to 16
                // count as cell 1 only.
                int onX0 = fire.Box.X0 / 8, onX1 = (fire.Box.X1 - 1) / 8;
                int onZ0 = fire.Box.Z0 / 8, onZ1 = (fire.Box.Z1 - 1) / 8;
                // Each cell is vented once, even with two fires in it.
                if (onX0 != onX1 || onZ0 != onZ1 || !VentableCell(onX0, onZ0) || !done.Add((onX0, onZ0))) continue;
                ArchSlot ridgeSlot = new ArchSlot(ArchSlotKind.Roof, onX0, onZ0, 0, 0);
                ArchPiece ridge;
                // The Roof slot of the cell must hold a ridge piece with a known spec.
                if (!slots.TryGetValue(ridgeSlot, out ridge) || ridge.Role != ArchRole.RoofRidge || ridge.Spec == null) continue;
                int ridgeBase = ridge.Box.Y0;
                int px0 = onX0 * 8 + 4, pz0 = onZ0 * 8 + 4;

                int sub = ridge.Sub;
                // The four posts stand on the cell's corner nodes. Node layer 90 keeps them apart
                // from the storey posts.
                var posts = new (int Ox, int Oz)[] { (onX0, onZ0), (onX0 + 1, onZ0), (onX0, onZ0 + 1), (onX0 + 1, onZ0 + 1) };
                if (posts.Any(o => !SlotFree(new ArchSlot(ArchSlotKind.Node, o.Ox, o.Oz, 90, 0)))) continue;
                // take the ridge out and put it back if anything is in the
                // way; nothing ever has to give ground for a vent
                pieces.Remove(ridge); slots.Remove(ridgeSlot);
                ArchBox replacement = BoxAt(ridge.Spec, px0, ridgeBase + VentLiftQ, pz0, ridge.Yaw);
                bool clear = posts.All(o => ClearFor(BoxAt(post, o.Ox * 8, ridgeBase, o.Oz * 8, 0)))
                    && ClearFor(replacement);
                // If anything is in the way, the ridge goes back unchanged.
                if (!clear) {
                    pieces.Add(ridge); slots[ridgeSlot] = ridge;
                    continue;
                }
                // The posts stand where the ridge's base was, and the new ridge goes VentLiftQ
                // higher.
                foreach (var o in posts)
                    Place(post, ArchRole.Pole, o.Ox * 8, ridgeBase, o.Oz * 8, 0, ArchStage.Roof, levels - 1, 1, sub,
                        "vent", new ArchSlot(ArchSlotKind.Node, o.Ox, o.Oz, 90, 0));
                ArchPiece collar = Place(ridge.Spec, ArchRole.RoofRidge, px0, ridgeBase + VentLiftQ, pz0, ridge.Yaw, ArchStage.Roof, levels - 1, 1, sub + 1,
                    "vent", ridgeSlot);
                // The apex is raised to cover the lifted ridge: its base plus half its rise, or
                // plus its height when it has no rise. A base of 50 with rise 8 gives 54.
                if (collar != null) apexQ = Math.Max(apexQ, collar.Box.Y0 + (ridge.Spec.RiseQ > 0 ? ridge.Spec.RiseQ / 2 : ridge.Spec.SizeY));
            }
        }

        // ---- nordic house -------------------------------------------------

        // the fire first, then the bed by its warmth, chests together, a
        // table group and, in a large house, a workbench
        private ArchPiece NordicHouseInterior(int area) {
            // The fire comes first, so the bed and chests can score against it.
            ArchPiece bed = null;
            ArchPieceSpec bedSpec = Optional(ArchRole.Bed, ArchFamily.Furniture);
            ArchPieceSpec hSpec = area >= 6 && palette.StoneBase ? Optional(ArchRole.Hearth, ArchFamily.Furniture) : null;
            ArchPieceSpec hearth = hSpec ?? Optional(ArchRole.FirePit, ArchFamily.Furniture);
            if (hearth != null) {
                Func<Candidate, double> score = NordicFireScore;
                // A hearth that fits nowhere falls back to a fire pit with the same score.
                if (PlaceItem(hearth.Role, hearth, false, FireClearanceQ, score) == null && hearth.Role == ArchRole.Hearth) {
                    ArchPieceSpec alt = Optional(ArchRole.FirePit, ArchFamily.Furniture);
                    if (alt != null) PlaceItem(ArchRole.FirePit, alt, false, FireClearanceQ, score);
                }
            }
            // The bed is scored by warmth from the fire.
            if (bedSpec != null) bed = PlaceItem(ArchRole.Bed, bedSpec, true, StationClearanceQ, c => NordicBedScore(c));
            // chests in a row, each next to the last
            ArchPieceSpec chest = Optional(ArchRole.Chest, ArchFamily.Furniture);
            ArchPiece chest1 = null;
            // Three chests from 15 cells up. Each new chest scores by distance to the one before
            // it; the first scores by distance to the door.
            int want = area >= 15 ? 3 : 2;
            for (int k = 0; k < want && chest != null; k++) {
                ArchPiece last = chest1;
                ArchPiece p = PlaceItem(ArchRole.Chest, chest, true, 0,
                    c => last == null ? -DistanceToDoor(c) * 0.3 : -NearPiece(last, c) * 2.0);
                if (p == null) break;
                chest1 = p;
            }
            // The table group needs 6 cells. A workbench is added from 15 cells.
            if (area >= 6) ComfortGroup(area);
            if (area >= 15) {
                ArchPieceSpec bench = Optional(ArchRole.Workbench, ArchFamily.Furniture);
                if (bench != null) PlaceItem(ArchRole.Workbench, bench, true, StationClearanceQ,
                    c => -DistanceToDoor(c) * 0.2 - OffAxis(c) * 0.1);
            }
            return bed;
        }

        private double NearPiece(ArchPiece piece, Candidate c) {
            // The box centre is converted from q to subcells. X0 8 with X1 16 gives 3.
            double px = (piece.Box.X0 + piece.Box.X1) / 8.0, pz = (piece.Box.Z0 + piece.Box.Z1) / 8.0;
            double mx = c.Sx + c.W / 2.0, mz = c.Sz + c.H / 2.0;
            return Math.Sqrt((px - mx) * (px - mx) + (pz - mz) * (pz - mz));
        }

        private double NordicFireScore(Candidate c) {
            double mx = c.Sx + c.W / 2.0;
            // The penalty on this distance pulls fires toward the end walls.
            double wind = Math.Min(mx, subX - mx);  // distance to the nearer end wall
            // Each existing fire adds half its distance, capped at 8, so fires spread apart.
            double separation = 0;
            foreach (ArchPiece p in pieces) if (p.Role == ArchRole.FirePit || p.Role == ArchRole.Hearth)
                separation += Math.Min(NearPiece(p, c), 8) * 0.5;
            return VentBias(c) - wind * 0.6 + DistanceToDoor(c) * 0.3 + separation;
        }

        // beds along the gable roof's long sides are penalised
        private double NordicBedScore(Candidate c) {
            // Only the bed's front matters here. On a gable roof, a front facing north or south
            // costs 30.
            bool eastWest = spec.Roof == ArchRoofMode.Gable && (c.Front == ArchSide.North || c.Front == ArchSide.South);
            return NordicWarmth(c) + (eastWest ? -30 : 0) + DistanceToDoor(c) * 0.3 - OffAxis(c) * 0.1;
        }

        // close to a fire is good, right next to it is not
        private double NordicWarmth(Candidate c) {
            // There is no warmth term outside nordic style, and none before any fire exists.
            if (!Nordic) return 0;
            double best = double.MaxValue;
            foreach (ArchPiece p in pieces) if (p.Role == ArchRole.FirePit || p.Role == ArchRole.Hearth)
                best = Math.Min(best, NearPiece(p, c));
            if (best == double.MaxValue) return 0;
            // Closer than 1.4 subcells scores -8. Up to 2.4 scores 0, and beyond that -10 per
            // subcell: at 3.4 the score is -10.
            return best < 1.4 ? -8 : -Math.Max(0, best - 2.4) * 10;
        }

        // ---- decor ------------------------------------------------------

        private void PlaceDecor() { PlaceRug(); PlaceBanners(); }

        // a rug as near the fire as it fits, otherwise near the middle of the room
        private void PlaceRug() {
            // Nothing is placed if there is no rug or no subgrid.
            ArchPieceSpec s = Optional(ArchRole.Rug, ArchFamily.Furniture);
            if (s == null) return;
            if (subFree.Length == 0) return;
            // The rug aims for the first fire's centre, or the grid centre if there is no fire.
            ArchPiece fire = pieces.FirstOrDefault(p => p.Role == ArchRole.FirePit || p.Role == ArchRole.Hearth);
            double fx = fire != null ? (fire.Box.X0 + fire.Box.X1) / 8.0 : subX / 2.0;
            double fz = fire != null ? (fire.Box.Z0 + fire.Box.Z1) / 8.0 : subZ / 2.0;
            int bx = -1, bz = -1, turns = 0, w = 0, h = 0;
            double best = double.MaxValue;
            // both orientations; the rug stays off every access cell
            foreach (int tt in new[] { 0, 1 }) {
                int w2 = tt == 0 ? (s.SizeX + 3) / 4 : (s.SizeZ + 3) / 4, h2 = tt == 0 ? (s.SizeZ + 3) / 4 : (s.SizeX + 3) / 4;
                for (int sx = 0; sx + w2 <= subX; sx++) for (int sz = 0; sz + h2 <= subZ; sz++) {
                    bool fits = true;
                    for (int x = sx; x < sx + w2 && fits; x++) for (int z = sz; z < sz + h2 && fits; z++)
                        if (!SubUsable(x, z) || accessCells.Contains((x, z))) fits = false;
                    if (!fits) continue;
                    double mx = sx + w2 / 2.0, mz = sz + h2 / 2.0;
                    double d = Math.Sqrt((mx - fx) * (mx - fx) + (mz - fz) * (mz - fz));
                    // Only a strictly closer spot replaces the best, so the first one found wins
                    // ties, and turns 0 is tried first.
                    if (d < best - 1e-9) { best = d; bx = sx; bz = sz; turns = tt; w = w2; h = h2; }
                }
            }
            if (bx < 0) return;
            var cells = new List<ArchSlot>();
            for (int x = bx; x < bx + w; x++) for (int z = bz; z < bz + h; z++)
                cells.Add(new ArchSlot(ArchSlotKind.Obj, x, z, 0, 1));
            // The rug claims Obj slots with sub 1, leaving sub 0 free.
            PlaceIfClear(s, ArchRole.Rug, bx * 4 + w * 4 / 2, floorTop, bz * 4 + h * 4 / 2,
                turns, ArchStage.Interior, 0, 2, 1, "decor", cells.ToArray());
        }

        // a banner high on the inside of each gable end without a door in the ridge row
        private void PlaceBanners() {
            ArchPieceSpec s = Optional(ArchRole.Banner, ArchFamily.Furniture);
            // Banners need a gable roof with a ridge row.
            if (s == null || spec.Roof != ArchRoofMode.Gable || RidgeRow < 0) return;
            foreach (ArchSide end in new[] { ArchSide.West, ArchSide.East }) {
                // An end wall is skipped when a ground door on it lies in the ridge row.
                bool masked = doors.Any(d => d.Level == 0 && d.Side == end && d.CellZ == RidgeRow);
                if (masked) continue;
                int turns = ArchGrid.LowSideTurns(ArchGrid.Opposite(end)); // back flush to the inside of the wall
                // The rotated box at the origin gives the banner's extent.
                ArchBox boxAt = ArchGrid.BoxOf(s, 0, 0, 0, turns);
                int hx = boxAt.SizeX, hz = boxAt.SizeZ, drop = 1;
                int y = EaveY - BannerDropQ;
                // The box sits 1 q inside the end wall, with its base BannerDropQ below the eaves,
                // centred on the ridge row.
                int xq = end == ArchSide.West ? drop : cx * 8 - drop;
                int z = RidgeRow * 8 + 4;
                ArchBox box = end == ArchSide.West ? new ArchBox(xq, y, z - hz / 2, xq + hx, y + boxAt.SizeY, z - hz / 2 + hz)
                    : new ArchBox(xq - hx, y, z - hz / 2, xq, y + boxAt.SizeY, z - hz / 2 + hz);
                // Boxes that only touch count as clear here. PlaceAtMin then applies its own clash
                // margin, which may still reject the banner.
                bool clearEnough = pieces.All(p => p.Box.PenetrationX(box) <= 0 || p.Box.PenetrationY(box) <= 0 || p.Box.PenetrationZ(box) <= 0);
                if (clearEnough) {
                    PlaceAtMin(s, ArchRole.Banner, box.X0, box.Y0, box.Z0, turns,
                        ArchStage.Interior, 0, 2, 2, "decor",
                        new ArchSlot(ArchSlotKind.Obj, end == ArchSide.West ? 0 : cx, RidgeRow, 50, 1));
                }
            }
        }

        /// <summary>
        /// The roles Optional could not supply, in the order asked, with repeats.
        /// </summary>
        internal IReadOnlyList<ArchRole> Omitted { get { return omitted; } }

        // --------------------------------------------------------- sub-parts
        private List<ArchPieceSpec> PoleSpecs(ArchFamily family) {
            // Sorted tallest first. StackPoles depends on poleSpecs[0] being the tallest.
            return cat.All.Where(s => s.Role == ArchRole.Pole && s.Family == family).OrderByDescending(s => s.SizeY).ToList();
        }

        // ground at the edge's middle, and the height difference of its two nodes
        private bool GroundAtEdge(Edge e, out int ground, out int slopeQ) {
            // Returns the ground at the edge midpoint and the height difference between the edge's
            // two nodes.
            ground = 0; slopeQ = 0;
            int mx, mz;
            if (e.AlongX) { mx = e.Index * 8 + 4; mz = e.Line * 8; }
            else { mx = e.Line * 8; mz = e.Index * 8 + 4; }
            if (!terrain.TryGroundQ(mx, mz, out ground) || ground == int.MinValue) return false;
            int ga = nodeGround[e.NodeA.Nx, e.NodeA.Nz], gb = nodeGround[e.NodeB.Nx, e.NodeB.Nz];
            slopeQ = Math.Abs(ga - gb);
            return true;
        }

        // ---------------------------------------------------------- kinds
        private void BuildFence() {
            // A fence is one level, with its height taken from the highest surveyed ground.
            levels = 1;
            if (!Survey(false)) return;
            floorTop = maxGround; // fences follow the ground they stand on

            ArchPieceSpec rail = Get(ArchRole.Fence, palette.Wall, 0);
            ArchPieceSpec gate = Get(ArchRole.Gate, palette.Wall, 0);
            List<ArchPieceSpec> poles = PoleSpecs(palette.Frame);
            if (poles.Count == 0) { Get(ArchRole.Pole, palette.Frame, 0); return; }
            if (rail == null || gate == null) return;
            // Corner posts use the pole closest to 8 q and stand on their own node's ground.
            ArchPieceSpec post = poles.OrderBy(p => Math.Abs(p.SizeY - 8)).First();
            List<WallRun> runs = BoundaryRuns();
            WallRun gateRun = EntranceRun(runs);
            if (gateRun == null) { Fail(ArchFailure.InvalidSpec, "no fence side faces " + spec.Entrance); return; }

            foreach (var corner in CornerNodes()) {
                int g = nodeGround[corner.Nx, corner.Nz];
                Place(post, ArchRole.Pole, corner.Nx * 8, g, corner.Nz * 8, 0, ArchStage.Posts, 0, 0, 0, "post",
                    new ArchSlot(ArchSlotKind.Node, corner.Nx, corner.Nz, 0, 0));
            }
            // gate on the middle cell (or middle pair) of the gate run
            var gateSet = new HashSet<Edge>();
            // The gate takes the middle edge, or the middle pair, of the entrance run, following
            // the door rule.
            int L = gateRun.Length;
            if (L % 2 == 1) gateSet.Add(gateRun.Edges[(L - 1) / 2]);
            else { gateSet.Add(gateRun.Edges[L / 2 - 1]); gateSet.Add(gateRun.Edges[L / 2]); }

            foreach (WallRun run in runs) {
                foreach (Edge e in run.Edges) {
                    // Each edge needs ground at its midpoint and a rise of at most 6 q between its
                    // nodes.
                    if (!GroundAtEdge(e, out int g, out int slopeQ)) { Fail(ArchFailure.NoTerrain, "no ground at fence edge"); return; }
                    if (slopeQ > 6) { Fail(ArchFailure.TerrainTooSteep, "fence slope " + slopeQ + " q"); return; }
                    bool atGate = gateSet.Contains(e);
                    ArchPieceSpec s = atGate ? gate : rail;
                    int turns = ArchGrid.LowSideTurns(e.Outward);
                    int x, z;
                    if (e.AlongX) { x = e.Index * 8 + 4; z = e.Line * 8; }
                    else { x = e.Line * 8; z = e.Index * 8 + 4; }
                    ArchSlot slot = new ArchSlot(e.AlongX ? ArchSlotKind.WallX : ArchSlotKind.WallZ,
                        e.AlongX ? e.Index : e.Line, e.AlongX ? e.Line : e.Index, 0, 0);
                    // Passing g - PivotY cancels Place's PivotY, so the piece's pivot sits on the
                    // ground at the edge midpoint. Gates take sub 3 and rails sub 2.
                    Place(s, atGate ? ArchRole.Gate : ArchRole.Fence, x, g - s.PivotY, z, turns,
                        ArchStage.Walls, 0, 0, atGate ? 3 : 2, "fence." + e.Outward, slot);
                    // Gates are recorded like doors, so the exterior can put torches and paving at
                    // them.
                    if (atGate) doors.Add(new DoorInfo { Side = e.Outward, Cell = e.Index, Line = e.Line, Level = 0, CellX = e.CellX, CellZ = e.CellZ });
                }
            }
            // The exterior is added straight away, since fences have no interior.
            if (spec.WithExterior && !Failed) BuildExterior();
        }

        private void BuildPath() {
            levels = 1;
            if (!Survey(false)) return;
            // Cells are laid row by row, z outer, each on its own high corner.
            floorTop = maxGround;  // the path follows the ground
            ArchPieceSpec slab = Get(ArchRole.Floor, palette.Floor, 0);
            if (slab == null) return;
            int run = int.MinValue;
            for (int z = 0; z < cz; z++) for (int x = 0; x < cx; x++) {
                // Each cell may vary by up to 6 q.
                if (!PathCellFlat(x, z, out int g, 6)) { Fail(ArchFailure.TerrainTooSteep, "path cell " + x + "," + z + " is not flat enough"); return; }
                // along the first row, no step of more than 4 q between cells
                if (z == 0 && run != int.MinValue && Math.Abs(g - run) > 4) { Fail(ArchFailure.TerrainTooSteep, "path step " + Math.Abs(g - run) + " q"); return; }
                if (z == 0) run = g;
                // The sub is the column, so paving sorts column by column.
                Place(slab, ArchRole.Floor, x * 8 + 4, g, z * 8 + 4, 0,
                    ArchStage.Exterior, 0, 3, x, "path", new ArchSlot(ArchSlotKind.Path, x, z, 0, 0));
            }
        }

        private void BuildDock() {
            levels = 1;
            // The dock needs the water-surface query, so a terrain without it fails.
            IArchWaterTerrain wt = terrain as IArchWaterTerrain;
            if (wt == null) { Fail(ArchFailure.NoTerrain, "the terrain does not know the water surface"); return; }
            if (!Survey(true)) return;
            ArchPieceSpec slab = Get(ArchRole.Floor, palette.Floor, 0);
            if (slab == null) return;
            List<ArchPieceSpec> poleSpecs = PoleSpecs(palette.Frame);
            if (poleSpecs.Count == 0) { Get(ArchRole.Pole, palette.Frame, 0); return; }

            int waterQ = int.MinValue;
            int shore = 0;
            // Scans the row z 0 along X. At least one cell centre must be water, and the first one
            // with a surface sets waterQ.
            for (int x = 0; x < cx; x++) {
                int gx = x * 8 + 4, gz = 4;
                if (!terrain.IsWater(gx, gz)) continue;
                shore++;
                if (waterQ == int.MinValue && wt.TryWaterSurfaceQ(gx, gz, out int w)) waterQ = w;
            }
            if (shore == 0 || waterQ == int.MinValue) { Fail(ArchFailure.InvalidSpec, "the dock does not reach the water"); return; }
            // Cell (0,0) must be dry, so the dock starts on the shore.
            if (terrain.IsWater(4, 4)) { Fail(ArchFailure.InvalidSpec, "the dock does not start on the shore"); return; }
            // the deck sits just above the water and above the shore line
            int northGround = int.MinValue;
            // northGround is the highest ground along node column x 0.
            for (int nz = 0; nz <= cz; nz++) { int g = nodeGround[0, nz]; if (g != int.MinValue) northGround = Math.Max(northGround, g); }
            // The deck sits 2 q above the water, or 1 q above that ground if higher. Water 10 with
            // ground 14 gives 15.
            int deck = Math.Max(waterQ + 2, northGround == int.MinValue ? waterQ + 2 : northGround + 1);
            floorTop = deck; floorBottom = deck - 1;

            // piles on every other node line and on the far end
            for (int x = 0; x <= cx; x++) {
                // Piles go on even node columns and on the last column, wherever the deck is more
                // than 1 q above ground.
                if (x % 2 != 0 && x != cx) continue;
                for (int nz = 0; nz <= cz; nz++) {
                    int g = nodeGround[x, nz];
                    if (g == int.MinValue) continue;
                    if (floorBottom - g > 1) StackPoles(poleSpecs, x, nz, floorBottom, g, 0, ArchStage.Foundation, 0, 0, "pile");
                }
            }

            // A slab goes on every cell of the grid, with its top meeting the deck height.
            for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++)
                Place(slab, ArchRole.Floor, x * 8 + 4, deck - slab.SizeY, z * 8 + 4, 0,
                    ArchStage.Floors, 0, 0, 1, "deck", new ArchSlot(ArchSlotKind.Deck, x, z, 0, 0));
        }

        private void BuildShelter() {
            // The shelter has open gables, and the roof sits 2 q above the beam base.
            levels = 1;
            eaveExtra = 2;
            openGables = true;
            if (!Survey(false)) return;
            // Floor top and bottom both equal the highest ground.
            floorTop = maxGround;
            floorBottom = maxGround;
            List<ArchPieceSpec> poleSpecs = PoleSpecs(palette.Frame);
            if (poleSpecs.Count == 0) { Get(ArchRole.Pole, palette.Frame, 0); return; }
            ArchPieceSpec beam = GetAny(ArchRole.Beam, palette.Frame, ArchFamily.Wood);
            if (beam == null) return;
            // The beams are based at maxGround + 8; with maxGround 20 this is 28, so EaveY is 30.
            int eaveY0 = YFloor(0) + 8;
            for (int nx = 0; nx <= cx && !Failed; nx++) for (int nz = 0; nz <= cz && !Failed; nz++) {
                if (nodeGround[nx, nz] == int.MinValue) continue;
                // Pole stacks rise from each boundary node's ground up to the beam base.
                if (IsBoundaryNode(nx, nz))
                    StackPoles(poleSpecs, nx, nz, eaveY0, nodeGround[nx, nz], 0, ArchStage.Posts, 0, 2, "post");
            }
            if (Failed) return;
            // eaves beams along every boundary edge
            foreach (Edge e in AllBoundaryEdges()) {
                int turns = ArchGrid.LowSideTurns(e.Outward);
                int x, z;
                if (e.AlongX) { x = e.Index * 8 + 4; z = e.Line * 8; }
                else { x = e.Line * 8; z = e.Index * 8 + 4; }
                // Beam slots use 0 or 1 in the third field for the orientation.
                Place(beam, ArchRole.Beam, x, eaveY0, z, turns, ArchStage.Walls, 0, 0, 3, "beam",
                    new ArchSlot(ArchSlotKind.Beam, e.AlongX ? e.Index : e.Line, e.AlongX ? e.Line : e.Index, e.AlongX ? 0 : 1, 0));
            }
            if (Failed) return;
            // backwall on level ground only
            if (spec.Extras.Contains("backwall") && maxGround - minGround <= 1) {
                ArchPieceSpec wall = Has(ArchRole.Wall, palette.Wall, 0) ? Get(ArchRole.Wall, palette.Wall, 0) : null;
                ArchSide back = ArchGrid.Opposite(spec.Entrance);
                foreach (Edge e in AllBoundaryEdges().Where(e => e.Outward == back)) if (wall != null) PlaceWallPiece(e, 0, wall, ArchRole.Wall);
            }
            foreach (string extra in spec.Extras)
                if (extra.StartsWith("wall:", StringComparison.Ordinal) || extra.StartsWith("half:", StringComparison.Ordinal)) {
                    bool half = extra.StartsWith("half:", StringComparison.Ordinal);
                    if (extra.Length != 6 || maxGround - minGround > 1) continue;
                    ArchSide? side = extra[5] == 'S' ? ArchSide.South : extra[5] == 'E' ? ArchSide.East : extra[5] == 'N' ? ArchSide.North : extra[5] == 'W' ? ArchSide.West : (ArchSide?)null;
                    ArchRole role = half ? ArchRole.WallHalf : ArchRole.Wall;
                    if (side == null || !Has(role, palette.Wall, 0)) continue;
                    ArchPieceSpec s = Get(role, palette.Wall, 0);
                    foreach (Edge e in AllBoundaryEdges().Where(e => e.Outward == side.Value)) if (s != null) PlaceWallPiece(e, 0, s, role);
                }
            // The roof gets the wall spec if the catalogue has one, or the beam otherwise.
            BuildRoofAndGables(Has(ArchRole.Wall, palette.Wall, 0) ? Get(ArchRole.Wall, palette.Wall, 0) : beam);
            if (Failed) return;
            if (spec.WithInterior) BuildShelterFittings();
        }

        private void BuildShelterFittings() {
            InitSubGrid();
            accessCells.Clear();
            // Extras are read as catalogue keys. Only workbench, forge, extension and chest roles
            // are placed, near the centre.
            foreach (string key in spec.Extras) {
                if (key == "backwall" || key.Length == 0) continue;
                ArchPieceSpec s;
                if (!cat.TryGet(key, out s)) continue;
                // Clearance applies only to pieces that need a roof: 12 q for a forge, 8 q
                // otherwise.
                if (s.Role == ArchRole.Workbench || s.Role == ArchRole.Forge || s.Role == ArchRole.Extension || s.Role == ArchRole.Chest)
                    PlaceItem(s.Role, s, false, s.NeedsRoof ? (s.Role == ArchRole.Forge ? FireClearanceQ : StationClearanceQ) : 0, c => -CentreOffset(c));
            }
        }

        private bool Nordic { get { return spec.Style == ArchStyle.Nordic; } }

        // For a nordic house with its own furnishing list, optional
        // furnishings are placed only when listed; everything else, and
        // every house without a list, is unaffected.
        private static bool IsOptionalFurnishing(ArchRole role) {
            return role == ArchRole.Table || role == ArchRole.Chair || role == ArchRole.Bench
                || role == ArchRole.Rug || role == ArchRole.Banner || role == ArchRole.Workbench;
        }

        /// <summary>
        /// Furnishing lists restrict only nordic houses, and only the optional roles. An entry
        /// matches the prefab name.
        /// </summary>
        private bool FurnishAllows(ArchPieceSpec s) {
            if (!Nordic) return true;
            if (spec.Furnish == null) return true;           // no list: everything allowed
            if (!IsOptionalFurnishing(s.Role)) return true;   // everything structural is always allowed
            return Array.IndexOf(spec.Furnish, s.Prefab) >= 0;
        }

        /// <summary>
        /// One placement option: origin subcell, size in subcells, turns, front, score and the
        /// access subcell in front.
        /// </summary>
        private sealed class Candidate {
            public int Sx, Sz, W, H;
            public int Turns;
            public ArchSide Front;
            public double Score;
            public (int, int) Access;
        }
    }
}
