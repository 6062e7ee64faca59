using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One roof piece to place. It records the piece's role, the grid cell holding it, its rotation,
    /// and the plan spot to place it at. Heights are in quarter-metres above the lowest roof cell.
    /// Overlay pieces cap a seam between two equal-height slopes.
    /// </summary>
    public sealed class ArchRoofItem
    {
        public ArchRole Role;
        public int CellX;
        public int CellZ;
        public int R;          // the cell's height in the roof field
        public int Turns;      // piece rotation steps
        public int PlanX;      // plan spot of the piece
        public int PlanZ;
        public int BaseQ;      // base above the lowest roof cell, in quarter-metres
        public bool Overlay;   // a cap across an equal-height seam: extra roof, not height
        public int UndersideQ; // where this piece's underside begins, in quarter-metres
    }

    /// <summary>
    /// Lays a roof over a floor plan by height field. Gable roofs take a cell's height from its
    /// distance to the nearer end along Z. Shed roofs rise away from the southmost row. Other modes
    /// use the Chebyshev distance to the nearest cell outside the footprint. A cell's role follows
    /// from comparing its height with its neighbours. Where two slopes of equal height meet, the
    /// seam gets a ridge cap overlay.
    /// </summary>
    public static class ArchRoofDesign
    {
        /// <summary>Per cell height above the lowest roof cell, in rise steps; -1 outside the footprint.</summary>
        public static int[,] Field(bool[,] cells, ArchRoofMode mode)
        {
            int cols = cells.GetLength(0), rows = cells.GetLength(1);
            var field = new int[cols, rows];
            int minZ = int.MaxValue, maxZ = int.MinValue;
            for (int i = 0; i < cols; i++) for (int j = 0; j < rows; j++) if (cells[i, j])
            {
                if (j < minZ) minZ = j;
                if (j > maxZ) maxZ = j;
            }
            for (int i = 0; i < cols; i++) for (int j = 0; j < rows; j++)
            {
                if (!cells[i, j]) { field[i, j] = -1; continue; }
                // Gable height counts rows from the nearer Z end. For a footprint spanning rows 0
                // to 4 this gives 0,1,2,1,0.
                if (mode == ArchRoofMode.Gable)
                    field[i, j] = Math.Min(j - minZ, maxZ - j);
                else if (mode == ArchRoofMode.Shed)
                    field[i, j] = j - minZ;
                else
                {
                    // The scan includes a one-cell ring outside the grid, so a cell on the grid
                    // edge has depth 1 and height 0. In a full 5x5 footprint the centre cell has
                    // depth 3 and height 2.
                    int depth = int.MaxValue;
                    for (int k = -1; k <= cols; k++) for (int l = -1; l <= rows; l++)
                        if (k < 0 || l < 0 || k >= cols || l >= rows || !cells[k, l])
                            depth = Math.Min(depth, Math.Max(Math.Abs(k - i), Math.Abs(l - j)));
                    field[i, j] = depth - 1;
                }
            }
            return field;
        }

        public static List<ArchRoofItem> Design(bool[,] cells, ArchRoofMode mode, int riseQ)
        {
            var items = new List<ArchRoofItem>();
            // None gives an empty list, and ApexQ then returns 0.
            if (mode == ArchRoofMode.None) return items;
            int cols = cells.GetLength(0), rows = cells.GetLength(1);
            int[,] field = Field(cells, mode);
            var role = new ArchRole[cols, rows];
            var turns = new int[cols, rows];
            // Only straight Roof cells keep a side here; every other role stores null. AddSeamCaps
            // therefore caps only between two straight slopes.
            var lowSide = new ArchSide?[cols, rows]; // the slope side of a plain roof cell (overlays test it)
            for (int i = 0; i < cols; i++) for (int j = 0; j < rows; j++)
            {
                if (!cells[i, j]) continue;
                int r = field[i, j];
                // Cells are 8 plan units wide, and the piece sits at the cell centre: cell 2 gives
                // plan 20. BaseQ scales height by rise, so r 2 with riseQ 6 gives 12.
                var item = new ArchRoofItem { CellX = i, CellZ = j, R = r, PlanX = i * 8 + 4, PlanZ = j * 8 + 4, BaseQ = r * riseQ };
                if (mode == ArchRoofMode.Shed)
                {
                    // a shed slopes down toward the south
                    item.Role = ArchRole.Roof;
                    item.Turns = ArchGrid.LowSideTurns(ArchSide.South);
                    lowSide[i, j] = ArchSide.South;
                }
                else Classify(cells, field, mode, i, j, item, lowSide);
                // Integer division truncates an odd rise: riseQ 5 puts the underside 2 above the
                // base.
                item.UndersideQ = item.BaseQ + riseQ / 2;
                role[i, j] = item.Role;
                turns[i, j] = item.Turns;
                items.Add(item);
            }
            // Every shed cell slopes South, so no South/North or West/East pair could ever match a
            // seam.
            if (mode != ArchRoofMode.Shed) AddSeamCaps(cells, field, lowSide, items, riseQ);
            return items;
        }

        static void Classify(bool[,] cells, int[,] field, ArchRoofMode mode, int x, int z, ArchRoofItem item, ArchSide?[,] lowSide)
        {
            int cols = cells.GetLength(0), rows = cells.GetLength(1);
            int depth = field[x, z];
            var low = new List<ArchSide>();
            var high = new List<ArchSide>();
            foreach (ArchSide side in new[] { ArchSide.South, ArchSide.East, ArchSide.North, ArchSide.West })
            {
                ArchGrid.Step(side, out int dx, out int dz);
                int nx = x + dx, nz = z + dz;
                bool neighbour = nx >= 0 && nz >= 0 && nx < cols && nz < rows && cells[nx, nz];
                // In gable mode a missing east or west neighbour is not treated as lower. The ends
                // along X stay open and the slope runs only along Z.
                if (!neighbour && mode == ArchRoofMode.Gable && (side == ArchSide.East || side == ArchSide.West)) continue;
                if (!neighbour) { low.Add(side); continue; }
                int nd = field[nx, nz];
                // Neighbours of equal height count as neither lower nor higher.
                if (nd < depth) low.Add(side);
                else if (nd > depth) high.Add(side);
            }
            // two adjacent higher sides make an inner corner
            ArchSide? h0 = null, h1 = null;
            // Adjacency relies on the ArchSide byte values putting neighbouring sides one apart
            // modulo 4. The first adjacent pair found wins.
            for (int p = 0; p < high.Count && h0 == null; p++)
                for (int q = p + 1; q < high.Count; q++)
                    if (((byte)high[p] + 1) % 4 == (byte)high[q] || ((byte)high[q] + 1) % 4 == (byte)high[p])
                    {
                        h0 = high[p]; h1 = high[q]; break;
                    }
            // An inner corner takes precedence over any count of lower sides.
            if (h0 != null && h1 != null)
            {
                item.Role = ArchRole.RoofInnerCorner;
                item.Turns = InnerTurns(h0.Value, h1.Value);
                lowSide[x, z] = null;
            }
            else if (low.Count == 0)
            {
                // No lower side and no adjacent higher pair: a flat top or an opposite-higher
                // saddle gets a cross.
                item.Role = ArchRole.RoofCross;
                item.Turns = 0;
                lowSide[x, z] = null;
            }
            else if (low.Count == 1)
            {
                // one lower side: a straight piece sloping toward it
                item.Role = ArchRole.Roof;
                item.Turns = ArchGrid.LowSideTurns(low[0]);
                lowSide[x, z] = low[0];
            }
            else if (low.Count == 2)
            {
                // The low list follows the South, East, North, West order, so opposite sides are
                // exactly two apart modulo 4.
                bool opposite = ((byte)low[0] + 2) % 4 == (byte)low[1];
                if (opposite)
                {
                    // Turns is 1 when the lower sides are East and West, and 0 when they are South
                    // and North.
                    bool flip = low[0] != ArchSide.South && low[0] != ArchSide.North;
                    item.Role = ArchRole.RoofRidge;       // two opposite lower sides: a ridge
                    item.Turns = flip ? 1 : 0;
                    lowSide[x, z] = null;
                }
                else
                {
                    item.Role = ArchRole.RoofOuterCorner;
                    item.Turns = OuterTurns(low[0], low[1]);
                    lowSide[x, z] = null;
                }
            }
            else if (low.Count == 3)
            {
                // three lower sides: a ridge piece across the one higher side
                ArchSide hi = ArchSide.South;
                // With three lower sides exactly one side is missing; it may be higher or of equal
                // height.
                foreach (ArchSide s in new[] { ArchSide.South, ArchSide.East, ArchSide.North, ArchSide.West })
                    if (!low.Contains(s)) hi = s;
                // This is the reverse of the two-sided case: a higher side East or West gives
                // Turns 0.
                bool flip = hi == ArchSide.East || hi == ArchSide.West;
                item.Role = ArchRole.RoofRidge;
                item.Turns = flip ? 0 : 1;
                lowSide[x, z] = null;
            }
            else
            {
                // Four lower sides (a lone peak) also get a cross.
                item.Role = ArchRole.RoofCross;
                item.Turns = 0;
                lowSide[x, z] = null;
            }
        }

        /// <summary>
        /// The rotation whose two corner sides match the given pair of sides, or 0 when none does.
        /// </summary>
        public static int OuterTurns(ArchSide a, ArchSide b)
        {
            for (int turns = 0; turns < 4; turns++)
            {
                ArchSide s0 = ArchGrid.Rotate(ArchSide.South, turns);
                ArchSide s2 = ArchGrid.Rotate(ArchSide.West, turns);
                if ((s0 == a && s2 == b) || (s0 == b && s2 == a)) return turns;
            }
            return 0;
        }

        /// <summary>
        /// The rotation that brings North and East onto the given pair; the order of a and b does
        /// not matter. Returns 0 when no rotation matches.
        /// </summary>
        public static int InnerTurns(ArchSide a, ArchSide b)
        {
            for (int turns = 0; turns < 4; turns++)
            {
                ArchSide s1 = ArchGrid.Rotate(ArchSide.North, turns);
                ArchSide s2 = ArchGrid.Rotate(ArchSide.East, turns);
                if ((s1 == a && s2 == b) || (s1 == b && s2 == a)) return turns;
            }
            return 0;
        }

        /// <summary>
        /// Caps each seam where two neighbouring cells of equal height slope away from each other.
        /// A ridge overlay is centred on the shared edge. Overlays never change the height field.
        /// </summary>
        static void AddSeamCaps(bool[,] cells, int[,] field, ArchSide?[,] lowSide, List<ArchRoofItem> items, int riseQ)
        {
            int cols = cells.GetLength(0), rows = cells.GetLength(1);
            for (int i = 0; i < cols; i++) for (int j = 0; j < rows; j++) if (cells[i, j])
            {
                // A west-sloping cell beside an east-sloping cell of equal height gets a cap on
                // their shared edge, at PlanX (i+1)*8: i 2 gives 24, between centres 20 and 28.
                // BaseQ is a half rise below the next level, so r 1 with riseQ 6 gives base 9 and
                // underside 12.
                if (i + 1 < cols && cells[i + 1, j] && field[i + 1, j] == field[i, j] &&
                    lowSide[i, j] == ArchSide.West && lowSide[i + 1, j] == ArchSide.East)
                    items.Add(new ArchRoofItem
                    {
                        Role = ArchRole.RoofRidge, CellX = i, CellZ = j, R = field[i, j], Turns = 1, Overlay = true,
                        PlanX = (i + 1) * 8, PlanZ = j * 8 + 4,
                        BaseQ = (field[i, j] + 1) * riseQ - riseQ / 2, UndersideQ = (field[i, j] + 1) * riseQ
                    });
                // The same cap along Z when the lower cell slopes South and the upper one slopes
                // North; PlanZ lands on the shared edge.
                if (j + 1 < rows && cells[i, j + 1] && field[i, j + 1] == field[i, j] &&
                    lowSide[i, j] == ArchSide.South && lowSide[i, j + 1] == ArchSide.North)
                    items.Add(new ArchRoofItem
                    {
                        Role = ArchRole.RoofRidge, CellX = i, CellZ = j, R = field[i, j], Turns = 0, Overlay = true,
                        PlanX = i * 8 + 4, PlanZ = (j + 1) * 8,
                        BaseQ = (field[i, j] + 1) * riseQ - riseQ / 2, UndersideQ = (field[i, j] + 1) * riseQ
                    });
            }
        }

        /// <summary>The roof's height at its tallest point, in quarter-metres above the lowest roof cell.</summary>
        public static int ApexQ(bool[,] cells, ArchRoofMode mode, int riseQ)
        {
            int apex = 0;
            foreach (ArchRoofItem item in Design(cells, mode, riseQ))
            {
                // overlays, ridges and crosses rise half a step above their base, other pieces a full step
                int own = item.Overlay ? item.BaseQ + riseQ / 2 :
                    item.BaseQ + (item.Role == ArchRole.RoofRidge || item.Role == ArchRole.RoofCross ? riseQ / 2 : riseQ);
                // With riseQ 6, a ridge at r 2 reaches 15, and a plain roof at r 1 reaches 12.
                apex = Math.Max(apex, own);
            }
            return apex;
        }
    }
}
