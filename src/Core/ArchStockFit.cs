/*
 * Turns a piece's measured world bounds into a quarter-metre size, pivot and yaw that line up with
 * its modelled stock size. Fit converts the box to quarters and picks a number of quarter turns.
 * For sloped roof roles it reads the turns from the measured up direction, and for other roles
 * from the box's proportions. It rotates size and pivot that many times, then handles three
 * groups: module roles keep the stock size with a centred pivot, grid roles keep the stock size
 * with the pivot shifted onto the measurement, and all other roles keep the measured size within
 * limits. A false return leaves fitted at its default and explains the mismatch in why.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // A piece's world bounds as measured, with the up direction of sloped pieces.
    public readonly struct ArchMeasuredBox
    {
        /// <summary>
        /// Bounds in metres; Fit divides them by 0.25 to get quarters.
        /// </summary>
        public readonly float MinX;
        public readonly float MinY;
        public readonly float MinZ;
        public readonly float MaxX;
        public readonly float MaxY;
        public readonly float MaxZ;
        /// <summary>
        /// Horizontal parts of the up direction, read only for roof and roof-corner roles; if left
        /// at zero, the yaw comes from the other rules.
        /// </summary>
        public readonly float UpX;
        public readonly float UpZ;

        public ArchMeasuredBox(float minX, float minY, float minZ, float maxX, float maxY, float maxZ, float upX = 0f, float upZ = 0f)
        {
            MinX = minX;
            MinY = minY;
            MinZ = minZ;
            MaxX = maxX;
            MaxY = maxY;
            MaxZ = maxZ;
            UpX = upX;
            UpZ = upZ;
        }
    }

    // Size and pivot in quarter metres, plus quarter turns of yaw.
    public readonly struct ArchFitted
    {
        /// <summary>
        /// Whole quarters; the pivot is the origin's offset from the box's minimum corner.
        /// </summary>
        public readonly int SizeX;
        public readonly int SizeY;
        public readonly int SizeZ;
        public readonly int PivotX;
        public readonly int PivotY;
        public readonly int PivotZ;
        /// <summary>
        /// Quarter turns in the range 0 to 3.
        /// </summary>
        public readonly int YawOffset;

        public ArchFitted(int sizeX, int sizeY, int sizeZ, int pivotX, int pivotY, int pivotZ, int yawOffset)
        {
            SizeX = sizeX;
            SizeY = sizeY;
            SizeZ = sizeZ;
            PivotX = pivotX;
            PivotY = pivotY;
            PivotZ = pivotZ;
            YawOffset = yawOffset;
        }
    }

    // Fits a measured box to a stock piece's modelled size.
    public static class ArchStockFit
    {
        /// <summary>
        /// In quarters: two (half a metre) across for grid roles, four for module roles, and three
        /// up for both.
        /// </summary>
        public const int ToleranceXZ = 2;
        public const int ModuleToleranceXZ = 4;
        public const int ToleranceY = 3;
        /// <summary>
        /// Limits in quarters, 16 m across and 20 m up, for roles fitted from the measurement
        /// alone.
        /// </summary>
        public const int MaximumSide = 64;
        public const int MaximumHeight = 80;

        public static bool IsModuleRole(ArchRole role)
        {
            return role == ArchRole.Fence || role == ArchRole.Gate || role == ArchRole.Ladder;
        }

        public static int ModelTurns(ArchRole role)
        {
            return role == ArchRole.Ladder ? 2 : 0;
        }

        public static bool IsGridRole(ArchRole role)
        {
            return role == ArchRole.Floor || role == ArchRole.Wall || role == ArchRole.WallHalf || role == ArchRole.WallQuarter
                || role == ArchRole.Door || role == ArchRole.Window || role == ArchRole.Roof || role == ArchRole.RoofRidge
                || role == ArchRole.RoofOuterCorner || role == ArchRole.RoofInnerCorner || role == ArchRole.GableSlope
                || role == ArchRole.GableApex || role == ArchRole.BaseWall;
        }

        public static bool LengthRunsAlongX(ArchRole role)
        {
            return role == ArchRole.Wall || role == ArchRole.WallHalf || role == ArchRole.WallQuarter || role == ArchRole.Door || role == ArchRole.Window || role == ArchRole.GableSlope || role == ArchRole.GableApex || role == ArchRole.Beam || role == ArchRole.Fence || role == ArchRole.Gate || role == ArchRole.BaseWall;
        }

        private static int Q(float quarters)
        {
            // Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4.
            return (int)Math.Round((double)quarters);
        }

        public static bool Fit(ArchPieceSpec stock, ArchMeasuredBox measured, out ArchFitted fitted, out string why)
        {
            return Fit(stock.Role, stock.SizeX, stock.SizeY, stock.SizeZ, measured, out fitted, out why);
        }

        public static bool Fit(ArchRole role, int stockX, int stockY, int stockZ, ArchMeasuredBox m, out ArchFitted fitted, out string why)
        {
            fitted = default(ArchFitted);
            why = "";
            const float quarter = 0.25f;
            float sizeX = (m.MaxX - m.MinX) / quarter;
            float sizeY = (m.MaxY - m.MinY) / quarter;
            float sizeZ = (m.MaxZ - m.MinZ) / quarter;
            // The origin is at zero in the measured frame, so its offset from the minimum corner
            // is -min: a box from -1.0 to 1.0 m gets pivot 4.
            float pivotX = -m.MinX / quarter;
            float pivotY = -m.MinY / quarter;
            float pivotZ = -m.MinZ / quarter;

            int turns = 0;
            // One turn when the box is more than one quarter deeper than wide, for a role whose
            // length belongs on X.
            if (LengthRunsAlongX(role) && Q(sizeZ) > Q(sizeX) + 1)
            {
                turns = 1;
            }
            bool sloped = role == ArchRole.Roof || role == ArchRole.RoofOuterCorner || role == ArchRole.RoofInnerCorner;
            if (sloped)
            {
                float upX = m.UpX;
                float upZ = m.UpZ;
                // A tilt whose summed absolute parts are 0.15 or less counts as none, and turns
                // stays 0. Otherwise the larger axis picks the turns: up toward negative Z gives
                // 0, positive Z gives 2, positive X gives 3, and negative X gives 1.
                if (Math.Abs(upX) + Math.Abs(upZ) > 0.15f)
                {
                    turns = Math.Abs(upZ) >= Math.Abs(upX) ? (upZ < 0f ? 0 : 2) : (upX > 0f ? 3 : 1);
                }
            }
            // Each turn swaps the X and Z sizes and mirrors the old X pivot into Z. Example: size
            // 8 by 2 with pivots 4 and 1 becomes size 2 by 8 with pivots 1 and 8 - 4 = 4.
            for (int turn = 0; turn < turns; turn++)
            {
                float oldSizeX = sizeX;
                float oldPivotX = pivotX;
                sizeX = sizeZ;
                sizeZ = oldSizeX;
                pivotX = pivotZ;
                pivotZ = oldSizeX - oldPivotX;
            }

            int quartersX = Q(sizeX);
            int quartersY = Q(sizeY);
            int quartersZ = Q(sizeZ);
            if (IsModuleRole(role))
            {
                if (Math.Abs(quartersX - stockX) > ModuleToleranceXZ || Math.Abs(quartersZ - stockZ) > ModuleToleranceXZ || Math.Abs(quartersY - stockY) > ToleranceY)
                {
                    why = "measured " + quartersX + "x" + quartersY + "x" + quartersZ + " q, modelled " + stockX + "x" + stockY + "x" + stockZ + " q";
                    return false;
                }
                // Keeps the stock size, centres X and Z by integer division (8 gives 4, 5 gives
                // 2), and clamps the Y pivot into 0..stockY-1; the mask keeps yaw in 0..3, so a
                // ladder measured with no turn gets 2.
                fitted = new ArchFitted(stockX, stockY, stockZ, stockX / 2, Math.Max(0, Math.Min(stockY - 1, Q(pivotY))), stockZ / 2, (turns + ModelTurns(role)) & 3);
                return true;
            }
            if (IsGridRole(role))
            {
                if (Math.Abs(quartersX - stockX) > ToleranceXZ || Math.Abs(quartersZ - stockZ) > ToleranceXZ || Math.Abs(quartersY - stockY) > ToleranceY)
                {
                    why = "measured " + quartersX + "x" + quartersY + "x" + quartersZ + " q, modelled " + stockX + "x" + stockY + "x" + stockZ + " q";
                    return false;
                }
                // Shifts the pivot by half the size difference so the stock box is centred on the
                // measured one: measured 9 with pivot 4.5 against stock 8 gives 4.5 - 0.5 = 4.
                fitted = new ArchFitted(stockX, stockY, stockZ, Q(pivotX - (sizeX - stockX) / 2f), Q(pivotY - (sizeY - stockY) / 2f), Q(pivotZ - (sizeZ - stockZ) / 2f), turns);
                return true;
            }
            // Flat or empty measurements are raised to one quarter, so no side comes out as zero.
            quartersX = Math.Max(1, quartersX);
            quartersY = Math.Max(1, quartersY);
            quartersZ = Math.Max(1, quartersZ);
            if (quartersX > MaximumSide || quartersZ > MaximumSide || quartersY > MaximumHeight)
            {
                why = "implausible size";
                return false;
            }
            fitted = new ArchFitted(quartersX, quartersY, quartersZ, Q(pivotX), Q(pivotY), Q(pivotZ), turns);
            return true;
        }
    }
}
