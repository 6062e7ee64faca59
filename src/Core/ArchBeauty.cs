using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Deterministic beauty breakdown. Each criterion is computed from the
    /// blueprint+facts, weighted per criterion, and combined into a value in [0,1].
    /// </summary>
    public sealed class ArchBeautyReport
    {
        public double Pitch, Overhang, Frame, Bands, Symmetry, Windows, Variety, Plinth, Vent, Decor;
        public double Total;
        public int OverhangTiles, FramedNodes, BoundaryNodes, TopBands, TopBandSlots, FloorBands, Edges, Fires, VentedFires, DecorGroups;

        /// <summary>Distinct Valheim prefabs (not family count) - the catalog-independent variety measure.</summary>
        public int ShellPrefabs, ShellFamilies;

        public override string ToString() =>
            "beauty " + Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
            " (pitch " + F(Pitch) + ", overhang " + F(Overhang) + ", frame " + F(Frame) + ", bands " + F(Bands) +
            ", symmetry " + F(Symmetry) + ", windows " + F(Windows) + ", variety " + F(Variety) + ", plinth " + F(Plinth) +
            ", vent " + F(Vent) + ", decor " + F(Decor) + ")";

        private static string F(double v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static class ArchBeauty
    {
        // Component weights.
        public const double WPitch = 0.08,
            WOverhang = 0.14,
            WFrame = 0.12,
            WBands = 0.10,
            WSymmetry = 0.10,
            WWindows = 0.10,
            WVariety = 0.08,
            WPlinth = 0.10,
            WVent = 0.12,
            WDecor = 0.06;

        /// <summary>Minimum drop (q) from the vent cap down to the lower roof beside it.</summary>
        public const int VentOpeningQ = 3;

        public static double WeightSum => WPitch + WOverhang + WFrame + WBands + WSymmetry + WWindows + WVariety + WPlinth + WVent + WDecor;

        public static ArchBeautyReport Of(ArchBlueprint bp, ArchFacts facts = null)
        {
            facts = facts ?? ArchAnalysis.Analyze(bp);
            var r = new ArchBeautyReport();
            var pieces = bp.Pieces;

            r.Pitch = bp.Spec.Roof == ArchRoofMode.None ? 0.0 : (bp.Spec.Pitch >= 45 ? 1.0 : 0.6);

            // Overhang: eave tiles that project past the wall plane (one tile, not a board).
            r.OverhangTiles = pieces.Count(p => p.Group == "roof.rake" && p.Slots.Length == 1 && p.Slots[0].Kind == ArchSlotKind.Roof);
            // Only gables score, against a target of two eave tiles per Z cell, capped at 1. With
            // CellsZ 4 and 6 tiles the score is 6/8 = 0.75.
            r.Overhang = bp.Spec.Roof == ArchRoofMode.Gable && bp.CellsZ > 0 ? Math.Min(1.0, r.OverhangTiles / (2.0 * bp.CellsZ)) : 0;

            // Frame: boundary-node coverage by posts/frames/windows.
            var framed = new HashSet<(int i, int j)>();
            // Node (i, j) sits at world (8i, 8j), so only ground-level posts and frames exactly on
            // a cell corner count.
            foreach (var p in pieces)
                if (p.Role == ArchRole.Pole && p.Level == 0 && (p.Group == "post.0" || p.Group == "frame.0") && p.X % 8 == 0 && p.Z % 8 == 0)
                    framed.Add((p.X / 8, p.Z / 8));
            for (int i = 0; i <= bp.CellsX; i++)
            for (int j = 0; j <= bp.CellsZ; j++)
            {
                // k is how many of the four cells meeting at node (i, j) exist. Zero is outside
                // and four is interior, so only outline nodes are scored; all four corners of a
                // lone cell count.
                int k = (bp.HasCell(i - 1, j - 1) ? 1 : 0) + (bp.HasCell(i, j - 1) ? 1 : 0) + (bp.HasCell(i - 1, j) ? 1 : 0) + (bp.HasCell(i, j) ? 1 : 0);
                if (k == 0 || k == 4) continue;
                r.BoundaryNodes++;
                int wx = i * 8, wz = j * 8;
                // A ground window frames a node when it spans it strictly along one axis and
                // touches it along the other.
                bool win = pieces.Any(p => p.Role == ArchRole.Window && p.Level == 0 &&
                    ((p.Box.X0 < wx && p.Box.X1 > wx && p.Box.Z0 <= wz && p.Box.Z1 >= wz) || (p.Box.Z0 < wz && p.Box.Z1 > wz && p.Box.X0 <= wx && p.Box.X1 >= wx)));
                if (framed.Contains((i, j)) || win) r.FramedNodes++;
            }
            r.Frame = r.BoundaryNodes == 0 ? 0 : (double)r.FramedNodes / r.BoundaryNodes;

            // Bands: the top band near the eaves plus the floor band, scored against
            // the number of cell edges.
            r.Edges = Edges(bp);
            r.TopBands = pieces.Count(p => p.Group == "band.top");
            // With a base course, the base counts as the floor band on every edge.
            bool hasBase = pieces.Any(p => p.Role == ArchRole.BaseWall);
            r.FloorBands = hasBase ? r.Edges : pieces.Count(p => p.Group == "band.floor");
            bool gable = bp.Spec.Roof == ArchRoofMode.Gable;
            // On a gable only single-slot WallX walls are top-band slots. Other roofs count every
            // single-slot ground wall.
            r.TopBandSlots = pieces.Count(p => p.Role == ArchRole.Wall && p.Level == 0 && p.Slots.Length == 1 && (p.Slots[0].Kind == ArchSlotKind.WallX || !gable));
            // Half is top bands per slot and half is floor bands per edge, each capped at 1. Six
            // bands on 8 slots with 10 of 10 floor bands give 0.375 + 0.5 = 0.875. Max(1, ...)
            // stops zero slots from dividing by zero.
            r.Bands = r.Edges == 0 ? 0 : (0.5 * Math.Min(1.0, (double)r.TopBands / Math.Max(1, r.TopBandSlots)) + 0.5 * Math.Min(1.0, (double)r.FloorBands / r.Edges));

            r.Symmetry = facts.Symmetry;

            // Window coverage - a falloff by distance from the target range, not a threshold
            // clamp.
            var (sLo, sHi) = ArchScoring.WindowTarget(bp.Spec.Kind);
            double lo = sLo;
            double hi = sHi;
            double ratio = facts.WindowRatio;
            // No windows scores 0. Otherwise the score is 1 inside the target and falls off with
            // width 0.15, so a ratio 0.15 outside the range gives about 0.37.
            r.Windows = facts.Windows == 0
                ? 0
                : (ratio < lo ? Math.Exp(-Math.Pow((lo - ratio) / 0.15, 2)) : ratio > hi ? Math.Exp(-Math.Pow((ratio - hi) / 0.15, 2)) : 1.0);

            // Variety: distinct Valheim prefabs in the shell.
            var shell = pieces.Where(p => p.Family != ArchFamily.Furniture).ToList();
            r.ShellPrefabs = shell.Select(p => p.Prefab).Distinct().Count();
            r.ShellFamilies = shell.Select(p => p.Family).Distinct().Count();
            // One family scores nothing on the first half and two score full. Prefabs saturate at
            // 12, so 2 families and 6 prefabs give 0.5 + 0.25 = 0.75.
            r.Variety = 0.5 * Math.Min(1.0, (r.ShellFamilies - 1) / 1.0) + 0.5 * Math.Min(1.0, r.ShellPrefabs / 12.0);

            bool hasPile = pieces.Any(p => p.Group == "pile");
            r.Plinth = hasBase || (hasPile && r.FloorBands > 0) ? 1.0 : (hasPile ? 0.4 : 0.0);

            r.Fires = pieces.Count(p => p.Role == ArchRole.FirePit || p.Role == ArchRole.Hearth);
            r.VentedFires = pieces.Count(p => (p.Role == ArchRole.FirePit || p.Role == ArchRole.Hearth) && VentOver(bp, p) != null);
            // A building with no fire scores 0 here, although SmokeSafe passes it.
            r.Vent = r.Fires == 0 ? 0 : (double)r.VentedFires / r.Fires;

            int decor = 0;
            if (pieces.Any(p => p.Role == ArchRole.Table)) decor++;
            if (pieces.Any(p => p.Role == ArchRole.Chair || p.Role == ArchRole.Bench)) decor++;
            if (pieces.Any(p => p.Role == ArchRole.Rug)) decor++;
            if (pieces.Any(p => p.Role == ArchRole.Banner)) decor++;
            r.DecorGroups = decor;
            r.Decor = decor / 4.0;

            // The literals repeat the W constants, which sum to 1.00, so WeightSum must stay their
            // sum for Total to be a weighted mean.
            r.Total = (0.08 * r.Pitch + 0.14 * r.Overhang + 0.12 * r.Frame + 0.10 * r.Bands +
                       0.10 * r.Symmetry + 0.10 * r.Windows + 0.08 * r.Variety + 0.10 * r.Plinth +
                       0.12 * r.Vent + 0.06 * r.Decor) / WeightSum;
            return r;
        }

        /// <summary>
        /// Counts each cell side that has no neighbouring cell. A 3 by 2 rectangle gives 10.
        /// </summary>
        private static int Edges(ArchBlueprint bp)
        {
            int n = 0;
            for (int i = 0; i < bp.CellsX; i++)
                for (int j = 0; j < bp.CellsZ; j++)
                    if (bp.HasCell(i, j))
                    {
                        if (!bp.HasCell(i, j - 1)) n++;
                        if (!bp.HasCell(i, j + 1)) n++;
                        if (!bp.HasCell(i - 1, j)) n++;
                        if (!bp.HasCell(i + 1, j)) n++;
                    }

            return n;
        }

        /// <summary>
        /// The vent cap over a fire, or null. The fire must sit in one cell; the cap
        /// must cover it, stand on at least four vent poles, and sit at least
        /// <see cref="VentOpeningQ"/> above a neighbouring roof tile.
        /// </summary>
        public static ArchPiece VentOver(ArchBlueprint bp, ArchPiece fire)
        {
            int C = 8;
            int i0 = FloorDiv(fire.Box.X0, C);
            // Box maxima are exclusive, so a fire spanning 8..16 lies in cell 1 only.
            int i1 = FloorDiv(fire.Box.X1 - 1, C);
            int j0 = FloorDiv(fire.Box.Z0, C);
            int j1 = FloorDiv(fire.Box.Z1 - 1, C);
            if (i0 != i1 || j0 != j1 || !bp.HasCell(i0, j0)) return null;

            ArchPiece cap = null;
            foreach (var p in bp.Pieces)
            {
                if (p.Group != "vent" || p.Role != ArchRole.RoofRidge) continue;
                // The first vent ridge piece with a roof slot on the fire's cell becomes the cap,
                // and any later one is ignored.
                if (p.Slots.Any(s => s.Kind == ArchSlotKind.Roof && s.A == i0 && s.B == j0)) { cap = p; break; }
            }

            if (cap == null) return null;

            // The flue must be inside the fire's own column.
            if (cap.Box.X0 > fire.Box.X0 || cap.Box.X1 < fire.Box.X1 || cap.Box.Z0 > fire.Box.Z0 || cap.Box.Z1 < fire.Box.Z1) return null;

            // The cap rests on its vent poles.
            int stands = bp.Pieces.Count(p => p.Group == "vent" && p.Role == ArchRole.Pole && p.Box.Y1 == cap.Box.Y0);
            if (stands < 4) return null;

            // The lower roof beside it: a roof tile in the same column, one cell to
            // either side in Z, topping at least VentOpeningQ below the cap.
            int lowTop = int.MinValue;
            foreach (var p in bp.Pieces)
            {
                if (p == cap || p.Slots.Length != 1 || p.Slots[0].Kind != ArchSlotKind.Roof) continue;
                var s = p.Slots[0];
                if (s.A != i0) continue;
                // Only tiles directly beside the cap in Z, in the same X column, count, and the
                // highest sets the drop. A cap base of 30 over a neighbour top of 27 just meets
                // the minimum.
                if (s.B != j0 - 1 && s.B != j0 + 1) continue;
                lowTop = Math.Max(lowTop, p.Box.Y1);
            }

            if (lowTop == int.MinValue || cap.Box.Y0 - lowTop < VentOpeningQ) return null;
            return cap;
        }

        private static int FloorDiv(int a, int b) => ArchGrid.FloorDiv(a, b);

        /// <summary>True when every fire has a vent far enough above the floor.</summary>
        public static bool SmokeSafe(ArchBlueprint bp, out string why)
        {
            // No fires returns true with why empty, and the first failing fire ends the scan.
            why = "";
            foreach (var fire in bp.Pieces.Where(p => p.Role == ArchRole.FirePit || p.Role == ArchRole.Hearth))
            {
                var v = VentOver(bp, fire);
                if (v == null)
                {
                    why = fire.Prefab + " at " + fire.Box + " has no covered vent over it";
                    return false;
                }

                // Clearance is measured from the floor top, not from the fire.
                var gap = v.Box.Y0 - bp.FloorTopQ;
                if (gap < 12)
                {
                    why = fire.Prefab + ": only " + gap + " q to the vent";
                    return false;
                }
            }

            return true;
        }
    }
}
