using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

// The measurable core of generation quality.  A building is judged and iterated
// on these numbers, not on how it looks rendered.  Most figures rank and explain
// rather than gate.

public static class ArchAnalysis
{
    // A wall's join piece overlapping the wall it joins is by design; two whole
    // fractions of overlap is not.  Measured in quarters.
    public const int OverlapTolerance = 2;

    // The children meant to stand on top of a roof are not clashes with it any
    // more than a roof on top of a wall is.
    private static bool IsRoofRole(ArchRole r)
        => r == ArchRole.Roof || r == ArchRole.RoofRidge || r == ArchRole.RoofCross
           || r == ArchRole.RoofOuterCorner || r == ArchRole.RoofInnerCorner;

    public static ArchFacts Analyze(ArchBlueprint bp)
    {
        var f = new ArchFacts { PieceCount = bp.Pieces.Count };
        var pieces = bp.Pieces;

        // Slot clashes are the rule made visible: geometry that respects Shape
        // and the modules should produce none.
        var seen = new HashSet<ArchSlot>();
        // Every repeat after the first counts, so three pieces in one slot add two clashes.
        foreach (var p in pieces)
            foreach (var s in p.Slots)
                if (!seen.Add(s)) f.SlotClashes++;

        for (int i = 0; i < pieces.Count; i++)
            for (int j = i + 1; j < pieces.Count; j++)
            {
                var a = pieces[i];
                var b = pieces[j];
                // Deliberate overlaps: a ridge or cross piece overlaps the roof
                // courses it rests on, by design.
                if ((a.Role == ArchRole.RoofRidge || a.Role == ArchRole.RoofCross) && IsRoofRole(b.Role)) continue;
                if ((b.Role == ArchRole.RoofRidge || b.Role == ArchRole.RoofCross) && IsRoofRole(a.Role)) continue;
                if (a.Box.Clashes(b.Box, OverlapTolerance))
                {
                    f.BoxOverlaps++;
                    // Only the first six overlaps are kept as samples.
                    if (f.OverlapSamples.Count < 6) f.OverlapSamples.Add($"{a} x {b}");
                }
            }

        // Support: depth is the hop count from the nearest grounded piece, by
        // relaxation -- a loft is grounded, so a roof on it is depth two.
        var depth = Enumerable.Repeat(int.MaxValue, pieces.Count).ToArray();
        // Passes repeat until no depth changes: a grounded piece is depth zero, and otherwise the
        // depth is one more than its shallowest supporter. A piece whose supporters all read
        // int.MaxValue, or that has no supporters, keeps int.MaxValue and counts as floating.
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int i = 0; i < pieces.Count; i++)
            {
                int best = pieces[i].Grounded ? 0 : int.MaxValue;
                foreach (var s in pieces[i].SupportedBy)
                    if (depth[s] != int.MaxValue) best = Math.Min(best, depth[s] + 1);
                if (best < depth[i]) { depth[i] = best; changed = true; }
            }
        }
        f.Floating = depth.Count(d => d == int.MaxValue);
        // Floating pieces are left out of the deepest path, and a blueprint with no such depths
        // reports 0.
        f.MaxLoadPathDepth = depth.Where(d => d != int.MaxValue).DefaultIfEmpty(0).Max();

        // Order matters here. Rhythm reads WallEdges, Doors and Windows, and Function reads Doors,
        // EdgesOpen, RoofCellsOpen and EntranceCentred, so Enclosure and Rhythm must run first.
        Enclosure(bp, f);
        Rhythm(bp, f);
        Material(bp, f);
        Alignment(bp, f);
        Function(bp, f);

        // CostUnits sums f.Cost, so the recipe is copied in first.
        foreach (var kv in bp.Cost()) f.Cost[kv.Key] = kv.Value;
        foreach (var s in bp.Stations()) f.Stations.Add(s);
        f.CostUnits = f.Cost.Sum(kv => kv.Value * ItemWeight(kv.Key));
        f.UsableAreaM2 = UsableArea(bp);
        // With no usable area, the cost per square metre falls back to the total cost units, so
        // there is no division by zero.
        f.CostPerSquareMetre = f.UsableAreaM2 > 0 ? f.CostUnits / f.UsableAreaM2 : f.CostUnits;
        return f;
    }

    // Alexander measured the cost of a building in money; this is the honest
    // translation in this game: wood is the commonest thing you can carry and
    // copper/iron are spent elsewhere.  Relative, not absolute -- the comparison
    // between shapes of the building is the whole point.
    public static double ItemWeight(string item) => item switch
    {
        "Wood" => 1.0,
        "Stone" => 1.5,
        "Resin" => 1.0,
        "RoundLog" => 2.0,
        "FineWood" => 2.5,
        "DeerHide" => 2.0, "LeatherScraps" => 1.5,
        "Flint" => 1.0,
        "Copper" => 3.0, "Iron" => 4.0,
        "Coal" => 1.5,
        _ => 2.0,
    };

    private static double UsableArea(ArchBlueprint bp)
    {
        // Storeys make this approximate; for the commonest shapes it is exact.
        return bp.Spec.Kind switch
        {
            ArchKind.Path or ArchKind.Dock or ArchKind.Fence => bp.CellCount * 4.0,
            _ => bp.CellCount * 4.0 * Math.Max(1, bp.Spec.Kind == ArchKind.Tower ? bp.Spec.Levels : 1),
        };
    }

    // The boundary of the footprint, in edge terms: each cell face that has no
    // neighbour in that direction is one edge of the shell.
    private static List<(ArchSide At, bool AlongX, int Line, int Index)> Boundary(ArchBlueprint bp)
    {
        var edges = new List<(ArchSide At, bool AlongX, int Line, int Index)>();
        for (int x = 0; x < bp.CellsX; x++)
            for (int z = 0; z < bp.CellsZ; z++)
            {
                if (!bp.HasCell(x, z)) continue;
                if (!bp.HasCell(x, z - 1)) edges.Add((ArchSide.South, true, z, x));
                if (!bp.HasCell(x, z + 1)) edges.Add((ArchSide.North, true, z + 1, x));
                if (!bp.HasCell(x - 1, z)) edges.Add((ArchSide.West, false, x, z));
                if (!bp.HasCell(x + 1, z)) edges.Add((ArchSide.East, false, x + 1, z));
            }
        return edges;
    }

    // Did the generator close what it meant to close?  Every check here is a
    // promise the report makes about the artefact, which is what lets a judge
    // trust a number without previewing: an edge with no wall on it is an open
    // side, a cell with no lid is open to the sky.
    private static void Enclosure(ArchBlueprint bp, ArchFacts f)
    {
        var map = new Dictionary<ArchSlot, ArchPiece>();
        // When slots clash, the later piece in the list owns the slot.
        foreach (var p in bp.Pieces) foreach (var s in p.Slots) map[s] = p;

        var h = bp.Spec.Kind;
        // A tower expects a wall on every level of every edge. Walls, doors and windows are still
        // counted once per plan edge, from level 0. Fence edges never add to WallEdges.
        int perEdge = h == ArchKind.Tower ? bp.Spec.Levels : 1;
        if (h is ArchKind.SmallHouse or ArchKind.Hall or ArchKind.Workshop
              or ArchKind.Storehouse or ArchKind.Tower or ArchKind.Fence)
            foreach (var e in Boundary(bp))
                for (int lv = 0; lv < perEdge; lv++)
                {
                    f.EdgesExpected++;
                    // A is always the X coordinate and B the Z coordinate: a wall along X takes
                    // its cell index as A and its node line as B, and a wall along Z takes the
                    // reverse. RoleAt must build slots the same way.
                    var slot = new ArchSlot(e.AlongX ? ArchSlotKind.WallX : ArchSlotKind.WallZ,
                        e.AlongX ? e.Index : e.Line, e.AlongX ? e.Line : e.Index, lv);
                    if (!map.TryGetValue(slot, out var at)) { f.EdgesOpen++; continue; }
                    // Count the edge, and its feature once, on the bottom level.
                    if (lv == 0 && h != ArchKind.Fence)
                    {
                        f.WallEdges++;
                        if (at.Role == ArchRole.Door || at.Role == ArchRole.Gate) f.Doors++;
                        else if (at.Role == ArchRole.Window) f.Windows++;
                    }
                    else if (h == ArchKind.Fence && at.Role == ArchRole.Gate) f.Doors++;
                }

        bool hasRoof = bp.Spec.Roof != ArchRoofMode.None && h != ArchKind.Fence
                       && h != ArchKind.Path && h != ArchKind.Dock;
        if (hasRoof)
            for (int x = 0; x < bp.CellsX; x++)
                for (int z = 0; z < bp.CellsZ; z++)
                {
                    if (!bp.HasCell(x, z)) continue;
                    f.RoofCellsExpected++;
                    if (!map.ContainsKey(new ArchSlot(ArchSlotKind.Roof, x, z, 0))) f.RoofCellsOpen++;
                }

        // A lean-to has no gable ends, so these checks do not apply to it.
        if (hasRoof && bp.Spec.Roof == ArchRoofMode.Gable && h != ArchKind.Shelter)
            for (int g = 0; g < 2; g++)
            {
                // The gable ends are the two X node lines, 0 and CellsX, checked on every Z row
                // whether or not that row has a cell, so 2 × CellsZ columns are expected.
                int line = g == 0 ? 0 : bp.CellsX;
                for (int z = 0; z < bp.CellsZ; z++)
                {
                    f.GableColumnsExpected++;
                    // Column-matched: every border course is stamped as a gable
                    // slot on the column it closes.
                    var col = bp.Pieces.Where(p => p.Slots.Any(s =>
                        s.Kind == ArchSlotKind.Gable && s.A == line && s.B == z)).OrderBy(p => p.Box.Y0).ToList();
                    // An empty column counts as continuous from the wall top. Otherwise the lowest
                    // course must start exactly at WallTopQ, and each next course must start
                    // exactly where the one below ends, with no gap and no overlap.
                    bool closed = col.Count == 0 || col[0].Box.Y0 == bp.WallTopQ;
                    for (int i = 1; closed && i < col.Count; i++)
                        if (col[i].Box.Y0 != col[i - 1].Box.Y1) closed = false;
                    // A continuous column is closed when it ends in a gable slope,
                    // or when a ridge piece over the end cell starts where it stops.
                    if (closed)
                    {
                        bool slope = col.Count > 0 && col[^1].Role == ArchRole.GableSlope;
                        int topY = col.Count == 0 ? bp.WallTopQ : col[^1].Box.Y1;
                        map.TryGetValue(new ArchSlot(ArchSlotKind.Roof, line == 0 ? 0 : bp.CellsX - 1, z, 0),
                            out var ridge);
                        var ridgeEnd = ridge is { Role: ArchRole.RoofRidge or ArchRole.RoofCross }
                                       && topY == ridge.Box.Y0;
                        // With no courses at all, the column is closed only if a ridge or cross
                        // piece on the end cell has its base at WallTopQ.
                        closed = slope || ridgeEnd;
                    }
                    if (!closed) f.GableColumnsOpen++;
                }
            }
    }

    private static ArchRole? RoleAt(Dictionary<ArchSlot, ArchPiece> map,
        bool alongX, int line, int index, int level)
    {
        var s = new ArchSlot(alongX ? ArchSlotKind.WallX : ArchSlotKind.WallZ,
            alongX ? index : line, alongX ? line : index, level);
        return map.TryGetValue(s, out var p) ? p.Role : (ArchRole?)null;
    }

    private static void Rhythm(ArchBlueprint bp, ArchFacts f)
    {
        int walls = f.WallEdges - f.Doors;
        // Doors are taken out of the count but windows are not. Example: 10 wall edges, 2 doors
        // and 2 windows give 2 / 8 = 0.25.
        f.WindowRatio = walls > 0 ? (double)f.Windows / walls : 0;
        // This uses the spec's Axis and Cross, not the drawn cells. Example: 6 by 3 gives 2.0.
        f.AspectRatio = (double)Math.Max(bp.Spec.Axis, bp.Spec.Cross) / Math.Max(1, Math.Min(bp.Spec.Axis, bp.Spec.Cross));
        f.Proportion = ProportionScore(bp.Spec.Kind, f.AspectRatio);

        // Symmetry: for every edge on the boundary, compare what it is to its
        // mirror along the length and to its mirror across the width, judged by
        // category (door, window, wall, open).
        var map = new Dictionary<ArchSlot, ArchPiece>();
        foreach (var p in bp.Pieces) foreach (var s in p.Slots) map[s] = p;
        var edges = Boundary(bp);
        // An empty footprint reads as fully symmetric, and the early return leaves EntranceCentred
        // false.
        if (edges.Count == 0) { f.Symmetry = 1; return; }
        int agree = 0, agreeLengthwise = 0, total = 0;
        foreach (var e in edges)
        {
            int cat = Category(RoleAt(map, e.AlongX, e.Line, e.Index, 0));
            total++;
            // The mirror along X and the mirror along Z.
            var along = e.AlongX ? (e.Line, bp.CellsX - 1 - e.Index)
                                 : (bp.CellsX - e.Line, e.Index);
            var opposite = e.AlongX ? (bp.CellsZ - e.Line, e.Index)
                                    : (e.Line, bp.CellsZ - 1 - e.Index);
            bool agreesLengthwise = Category(RoleAt(map, e.AlongX, along.Item1, along.Item2, 0)) == cat;
            bool agreesAcross = Category(RoleAt(map, e.AlongX, opposite.Item1, opposite.Item2, 0)) == cat;
            if (agreesLengthwise) agreeLengthwise++;
            if (agreesAcross) agree++;
        }
        // Bilateral symmetry: both mirrors count, the one matching the entrance
        // side weighted most.
        double across = (double)agree / total;
        double lengthwise = (double)agreeLengthwise / total;
        // A north or south door wall runs along X, and the X mirror maps it onto itself, so that
        // mirror gets 0.7. Example: lengthwise 1.0 and across 0.5 give 0.85.
        f.Symmetry = bp.Spec.Entrance is ArchSide.North or ArchSide.South
            ? 0.7 * lengthwise + 0.3 * across
            : 0.7 * across + 0.3 * lengthwise;

        var doors = bp.Pieces.Where(p => p.Role == ArchRole.Door || p.Role == ArchRole.Gate).ToList();
        if (doors.Count > 0)
        {
            // The door is measured along the side it faces.
            bool alongX = bp.Spec.Entrance is ArchSide.North or ArchSide.South;
            double centreQ = alongX ? bp.CellsX * 8 / 2.0 : bp.CellsZ * 8 / 2.0;
            double mean = doors.Average(d => alongX ? d.X : d.Z);
            // Shapes without a centre line do not promise centred doors, so the
            // check is relaxed there rather than failed.
            f.EntranceCentred = Math.Abs(mean - centreQ) < 0.5 || bp.Spec.Shape != ArchShape.Rect;
        }
    }

    // The category a wall edge belongs to: solid, window, door, or open sky.
    // Mirrored edges must agree on this, not on the exact hole.
    private static int Category(ArchRole? role) => role switch
    {
        ArchRole.Door or ArchRole.Gate => 2,
        ArchRole.Window => 1,
        null => 3,
        _ => 0,
    };

    public static double ProportionScore(ArchKind kind, double ratio)
    {
        // Each kind has a band of good length-to-width ratios; outside the band
        // the score falls off smoothly.
        double lo, hi;
        switch (kind)
        {
            case ArchKind.Tower: lo = 1.0; hi = 1.0; break;
            case ArchKind.Hall: lo = 2.0; hi = 3.0; break;
            case ArchKind.Storehouse: lo = 1.2; hi = 2.2; break;
            case ArchKind.Workshop: lo = 1.2; hi = 1.8; break;
            case ArchKind.Fence: lo = 1.0; hi = 2.0; break;
            case ArchKind.Path: case ArchKind.Dock: return 1.0;         // not buildings
            default: lo = 1.4; hi = 2.0; break;
        }
        // The fall-off is Gaussian, 0.5 wide below the band and 0.8 wide above it. Example: a hall
        // at 1.5 or at 3.8 scores about 0.37.
        if (ratio < lo) { var t = (lo - ratio) / 0.5; return Math.Exp(-t * t); }
        if (ratio > hi) { var t = (ratio - hi) / 0.8; return Math.Exp(-t * t); }
        return 1.0;
    }

    private static void Material(ArchBlueprint bp, ArchFacts f)
    {
        var bulk = bp.Pieces.Where(p => p.Role != ArchRole.Bed && p.Family != ArchFamily.Furniture).ToList();
        // A composition of only furniture and beds keeps the default coherence of 0 and no
        // dominant family.
        if (bulk.Count == 0) return;
        var groups = bulk.GroupBy(p => p.Family).Select(g => (g.Key, Count: g.Count()))
                         .OrderByDescending(g => g.Count).ToList();
        f.DominantFamily = groups[0].Key;
        f.FamiliesUsed = groups.Count;
        double dominant = (double)groups[0].Count / bulk.Count;
        // Full credit needs the dominant family to hold at least 55 per cent
        // of the bulk; more families lower it further.
        int distinctGroups = groups.Count - 1;
        // The spread is 1.0 for up to two families, 0.8 for three and 0.6 for four or more.
        // Example: 60 of 100 pieces in one family across three families gives 1.0 × 0.8 = 0.8.
        double spread = distinctGroups <= 1 ? 1.0
                        : distinctGroups == 2 ? 0.8
                        : 0.6;
        f.MaterialCoherence = Math.Min(1.0, dominant / 0.55) * spread;
    }

    private static void Alignment(ArchBlueprint bp, ArchFacts f)
    {
        int on = 0, total = 0;
        foreach (var p in bp.Pieces)
        {
            // Props are not authored to the grid, so only the structure is
            // graded.
            if (p.Family == ArchFamily.Furniture || p.Role == ArchRole.Stair
                || p.Role == ArchRole.Ladder || p.Role == ArchRole.Torch
                || p.Role == ArchRole.Fence || p.Role == ArchRole.Gate)
                continue;
            total++;
            if (SnapOk(p)) on++;
        }
        // With no graded pieces, alignment reads as full.
        f.GridAlignment = total == 0 ? 1.0 : (double)on / total;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so m is added back. Example: Mod(-3, 8) is 5.
    /// </summary>
    private static int Mod(int v, int m) => ((v % m) + m) % m;

    // One piece, judged by what it is: geometry rule, not material (a stone
    // wall and a plank wall snap alike).  A pillar sits on a node, a wall on
    // the middle of an edge, a floor or roof square on a cell centre.
    // Anything off those phases is a fault.
    private static bool SnapOk(ArchPiece p)
    {
        const int g = 8, h = g / 2;
        // Negative centres are measured on the positive grid they repeat.
        if (p.X < 0 || p.Z < 0)
            return SnapOk(new ArchPiece { Role = p.Role, Group = p.Group,
                X = Mod(p.X, g * 64), Z = Mod(p.Z, g * 64), Y = p.Y });
        switch (p.Role)
        {
            case ArchRole.Beam:
                // A beam runs along one axis: centred on its edge, on or within
                // a quarter of the line.
                return (p.X % g == h && (p.Z % g <= 1 || p.Z % g == g - 1))
                    || (p.Z % g == h && (p.X % g <= 1 || p.X % g == g - 1));
            case ArchRole.Pole:
            case ArchRole.BasePillar:
                return p.X % g == 0 && p.Z % g == 0;              // a column is a node
            case ArchRole.Floor:
                return (p.X % g == h && p.Z % g == h)             // a node square
                    || p.Group == "path";                         // deck course, multi-tile
            case ArchRole.Roof: case ArchRole.RoofOuterCorner: case ArchRole.RoofInnerCorner:
            case ArchRole.RoofCross:
                return p.X % g == h && p.Z % g == h;             // a node square
            case ArchRole.RoofRidge:
                // a cell centre, or the middle of an edge along either axis
                return (p.X % g == h && p.Z % g == h)
                    || (p.X % g == 0 && p.Z % g == h)
                    || (p.X % g == h && p.Z % g == 0);
            case ArchRole.Window:     // openings sit on a wall line, at an
                                      // even quarter along it
            case ArchRole.WallQuarter:
                return (p.Z % g == 0 && p.X % 2 == 0)
                    || (p.X % g == 0 && p.Z % 2 == 0);
            default:
                return (p.X % g == h && p.Z % g == 0) || (p.X % g == 0 && p.Z % g == h);
        }
    }

    // How high the ceiling is at an item: the roof piece over its cell, its
    // height above the floor.  0 means open to the sky above that spot.
    private static int CeilingAt(ArchBlueprint bp, ArchPiece item)
    {
        int ax = (item.Box.X0 + item.Box.X1) / 2;
        int az = (item.Box.Z0 + item.Box.Z1) / 2;
        // This is checked before dividing because integer division truncates toward zero and would
        // place -3 in cell 0.
        if (ax < 0 || az < 0) return 0;
        int cell = ax / 8, cellZ = az / 8;
        if (!bp.HasCell(cell, cellZ)) return 0;
        // Only a roof piece holding exactly one roof slot on this cell counts, and the first one
        // in piece order wins. The result is relative to FloorTopQ, so it can be zero or negative.
        // Example: Y0 40, RiseQ 8 and FloorTopQ 20 give 24.
        foreach (var p in bp.Pieces)
            if (IsRoofRole(p.Role) && p.Slots.Length == 1 && p.Slots[0].Kind == ArchSlotKind.Roof
                && p.Slots[0].A == cell && p.Slots[0].B == cellZ)
                // Half the rise above its own base, or two quarters when the
                // piece has no spec.
                return p.Box.Y0 + (p.Spec != null ? p.Spec.RiseQ / 2 : 2) - bp.FloorTopQ;
        return 0;
    }

    // ------------------------------------------------------------------
    // The functional checks, per kind.  A thing that fails one of its own
    // kind's checks cannot score well.
    // ------------------------------------------------------------------

    public static readonly string[] CheckKeys =
    {
        "door.clear", "door.centred", "door.single",
        "bed", "bed.roofed",
        "fire", "fire.clearance", "fire.near_bed",
        "storage", "table", "seating",
        "station", "station.roofed", "forge",
        "ladder", "roof", "gate", "closed", "path",
        "light",
    };

    private static void Add(ArchFacts f, string key, bool ok, double weight) => f.Checks.Add(new(key, ok, weight));

    private static void Function(ArchBlueprint bp, ArchFacts f)
    {
        var roles = bp.Pieces.GroupBy(p => p.Role).ToDictionary(g => g.Key, g => g.ToList());
        List<ArchPiece> Of(ArchRole r) => roles.TryGetValue(r, out var l) ? l : new List<ArchPiece>();
        var kind = bp.Spec.Kind;
        bool hasRoof = bp.Spec.Roof != ArchRoofMode.None;
        int cells = bp.CellCount;

        var firePieces = Of(ArchRole.FirePit).Concat(Of(ArchRole.Hearth)).ToList();
        // Headroom: the ceiling over the piece must reach the given height.
        bool Above(ArchPiece a, int need) => CeilingAt(bp, a) >= need;
        switch (kind)
        {
            case ArchKind.SmallHouse or ArchKind.Hall:
            {
                var beds = Of(ArchRole.Bed);
                Add(f, "door.clear", f.Doors > 0, 1.5);
                Add(f, "door.centred", f.Doors > 0 && f.EntranceCentred, 0.8);
                if (kind == ArchKind.SmallHouse) Add(f, "door.single", f.Doors == 1, 0.8);
                Add(f, "bed", beds.Count >= (kind == ArchKind.Hall ? 2 : 1), 2.0);
                Add(f, "bed.roofed", beds.Count > 0 && beds.All(b => Above(b, 8)), 1.0);
                Add(f, "fire", firePieces.Count >= 1, 2.0);
                Add(f, "fire.clearance", firePieces.Count > 0 && firePieces.All(p => Above(p, 12)), 1.5);
                // This check is added only when both beds and fire exist, so a missing one is not
                // penalised twice.
                if (beds.Count > 0 && firePieces.Count > 0)
                    Add(f, "fire.near_bed", beds.Any(b => firePieces.Any(p => Distance(b, p) <= 3.5)), 1.0);
                Add(f, "storage", Of(ArchRole.Chest).Count >= 1, 1.0);
                if (cells >= 6)
                {
                    Add(f, "table", Of(ArchRole.Table).Count >= 1, 0.7);
                    Add(f, "seating", Of(ArchRole.Chair).Count + Of(ArchRole.Bench).Count >= 2, 0.7);
                }
                Add(f, "roof", hasRoof && f.RoofCellsOpen == 0, 1.5);
                Add(f, "light", Of(ArchRole.Torch).Count >= 1, 0.5);
                break;
            }
            case ArchKind.Workshop:
            {
                var stations = Of(ArchRole.Workbench).Concat(Of(ArchRole.Forge)).ToList();
                Add(f, "door.clear", f.Doors > 0, 1.5);
                // Only a workbench meets this check, but the roofing check below also covers
                // forges.
                Add(f, "station", Of(ArchRole.Workbench).Count >= 1, 2.5);
                Add(f, "station.roofed", stations.Count > 0 && stations.All(s => Above(s, 8)), 2.0);
                if (Of(ArchRole.Forge).Count > 0)
                    Add(f, "forge", Of(ArchRole.Forge).All(s => Above(s, 12)), 1.5);
                Add(f, "storage", Of(ArchRole.Chest).Count >= 2, 1.2);
                Add(f, "roof", hasRoof && f.RoofCellsOpen == 0, 1.5);
                Add(f, "light", Of(ArchRole.Torch).Count >= 1, 0.5);
                break;
            }
            case ArchKind.Storehouse:
                Add(f, "door.clear", f.Doors > 0, 1.5);
                // Integer division makes one cell need 2 chests, 2 to 3 cells need 3, and 4 or
                // more cells need 4.
                Add(f, "storage", Of(ArchRole.Chest).Count >= Math.Min(4, 2 + cells / 2), 3.0);
                Add(f, "roof", hasRoof && f.RoofCellsOpen == 0, 1.5);
                Add(f, "light", Of(ArchRole.Torch).Count >= 1, 0.5);
                break;
            case ArchKind.Tower:
                Add(f, "door.clear", f.Doors > 0, 1.5);
                // A single-level tower needs no ladder.
                Add(f, "ladder", Of(ArchRole.Ladder).Count >= bp.Spec.Levels - 1, 2.5);
                Add(f, "roof", hasRoof && f.RoofCellsOpen == 0, 1.5);
                Add(f, "light", Of(ArchRole.Torch).Count >= 1, 0.5);
                break;
            case ArchKind.Shelter:
            {
                Add(f, "roof", hasRoof && f.RoofCellsOpen == 0, 3.0);
                // Each station adds its own check, and a shelter without stations is judged on its
                // roof alone.
                foreach (var s in Of(ArchRole.Workbench).Concat(Of(ArchRole.Forge)))
                    Add(f, "station.roofed", CeilingAt(bp, s) >= 8, 2.0);
                break;
            }
            case ArchKind.Fence:
                Add(f, "gate", f.Doors >= 1, 2.0);
                Add(f, "closed", f.EdgesOpen == 0, 3.0);
                Add(f, "light", Of(ArchRole.Torch).Count >= 1, 0.5);
                break;
            case ArchKind.Path or ArchKind.Dock:
                Add(f, "path", bp.Pieces.Count > 0, 1.0);
                break;
        }

        // The share of applicable checks met, by weight.  A composition with no
        // checks for its kind reads as functional rather than as failing.
        double total = f.Checks.Sum(c => c.Weight), met = f.Checks.Where(c => c.Satisfied).Sum(c => c.Weight);
        // Example: weights 2.0 met and 1.0 unmet give 0.67.
        f.Function = total <= 0 ? 1.0 : met / total;
    }

    private static double Distance(ArchPiece a, ArchPiece b)
    {
        // Centres of gravity in metres, on the plan only.
        double dx = ((a.Box.X0 + a.Box.X1) - (b.Box.X0 + b.Box.X1)) / 8.0;
        double dz = ((a.Box.Z0 + a.Box.Z1) - (b.Box.Z0 + b.Box.Z1)) / 8.0;
        return Math.Sqrt(dx * dx + dz * dz);
    }
}
