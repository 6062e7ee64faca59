/*
 * Turns each blueprint piece, in list order, into a world placement in metres. The site frame maps
 * the quarter position around the blueprint centre and turns it by the site yaw, and a seat plan
 * built once for the whole blueprint lowers each height by a drop chosen from the piece's stage
 * and height. The yaw adds the catalogue YawOffset to the piece's quarter turns before the frame
 * turns and normalises it.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The one direction coordinates change convention: quarters in, metres out.</summary>
    public static class ArchExport
    {
        /// <summary>Aligns a blueprint to a site and returns the pieces in metres.</summary>
        public static List<ArchWorldPiece> ToWorld(ArchBlueprint blueprint, ArchSiteFrame frame)
        {
            List<ArchWorldPiece> pieces = new List<ArchWorldPiece>(blueprint.Pieces.Count);
            ArchSeatPlan plan = ArchSeatPlan.ForBlueprint(blueprint);
            foreach (ArchPiece p in blueprint.Pieces)
            {
                frame.ToWorld(blueprint, p.X, p.Y, p.Z, out float wx, out float wy, out float wz);
                // The drop is taken after the frame has added the site level, and it depends only
                // on the piece's stage and Y.
                wy -= plan.DropOf(p.Stage, p.Y);
                pieces.Add(new ArchWorldPiece
                {
                    Index = p.Index,
                    Prefab = p.Prefab,
                    Role = p.Role,
                    Stage = p.Stage,
                    Level = p.Level,
                    X = wx,
                    Y = wy,
                    Z = wz,
                    Yaw = frame.PieceYaw(p.Yaw + (p.Spec?.YawOffset ?? 0)),
                    Group = p.Group,
                });
            }

            return pieces;
        }
    }
}
