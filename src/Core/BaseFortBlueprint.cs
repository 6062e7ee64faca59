using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Turns a <see cref="BaseFortPlan"/> into one arch blueprint, so every part of the wall can be
    /// reserved as a build job. The contract this keeps:
    ///
    ///   1. the identity depends on the plan and on nothing read from the world at this moment;
    ///   2. every piece is one of the catalogued pieces the plan was costed from;
    ///   3. the build starts at the lowest foot height of the whole wall — the same rule that lets an
    ///      arch reach uphill: a slot whose ground is higher than that grows upwards, the first course
    ///      stands on the ground;
    ///   4. one ring counts as one wall, so the side limit and the blueprint sanity cap stop it from
    ///      being silently cut in half.
    /// </summary>
    public static class BaseFortBlueprint
    {
        public static ArchGenResult Build(BaseFortPlan plan, out ArchSiteFrame frame)
        {
            frame = default;
            if (plan == null || !plan.Ok)
                return ArchGenResult.Fail(ArchFailure.InvalidSpec, "no fortification plan",
                    ArchRole.Floor, ArchFamily.Wood);

            // Only wall and gate slots that carry pieces become the blueprint; every other slot
            // kind, and any empty slot, adds nothing.
            var slots = BaseFortPlanner.BuildOrder(plan)
                .Where(s => (s.Kind == BaseFortSlotKind.Wall || s.Kind == BaseFortSlotKind.Gate) && s.Pieces.Count > 0)
                .ToList();
            // The out frame stays default on this failure and on the failure at the top.
            if (slots.Count == 0)
                return ArchGenResult.Fail(ArchFailure.InvalidSpec, "no wall to build",
                    ArchRole.Floor, ArchFamily.Wood);

            // The lowest footing of the whole ring is course zero. For example, footings 1.3 and
            // 2.0 give 1.3 / 0.25 = 5.2, floored to 5, so the bottom is 1.25.
            float bottom = slots.Min(s => s.Footing);
            // snap the reference to the lattice so a slot that sits exactly on it does not flip to
            // the stilt rule on a rounding error: that would put a course too low by a full quarter
            bottom = (float)Math.Floor(bottom / 0.25f) * 0.25f;

            // Half extents are rounded but never go below one cell, so the footprint array is
            // never zero-sized. For example, HalfX 0.4 gives 1.
            int sizeX = Math.Max(1, (int)Math.Round(plan.HalfX));
            int sizeZ = Math.Max(1, (int)Math.Round(plan.HalfZ));
            var bp = new ArchBlueprint
            {
                CatalogFingerprint = "base-fortification-25730771",
                CellsX = sizeX,
                CellsZ = sizeZ,
                Footprint = new bool[sizeX, sizeZ],
                Spec = new ArchSpec { Kind = ArchKind.Fence, Axis = sizeX, Cross = sizeZ,
                                      Entrance = plan.GateSide, WithInterior = false, WithExterior = false },
            };
            var armed = new Dictionary<string, ArchPieceSpec>(StringComparer.Ordinal);

            foreach (var slot in slots)
            {
                // in the slot's frame the piece is placed at (LocalX + along, Up above the footing);
                // the prefab is turned by quarters to match the side it runs on
                float ax = slot.Side == 0 ? 1f : (slot.Side == 2 ? -1f : 0f);
                float az = slot.Side == 1 ? 1f : (slot.Side == 3 ? -1f : 0f);
                int turns = ArchGrid.LowSideTurns((ArchSide)slot.Side);
                foreach (var module in slot.Pieces)
                {
                    // A spec is built once per prefab and shared by every piece that uses it. Keys
                    // compare ordinally.
                    if (!armed.TryGetValue(module.Def.Prefab, out var ps))
                        armed[module.Def.Prefab] = ps = module.Def.Spec();
                    float wx = slot.LocalX + ax * module.Along;
                    float wz = slot.LocalZ + az * module.Along;
                    int x = bp.CenterXQ + ArchGrid.Round(wx);
                    int z = bp.CenterZQ + ArchGrid.Round(wz);
                    // This counts quarter-metre courses above the bottom, and the tiny epsilon
                    // keeps an exact multiple from losing a course. For example, footing 2.0, Up
                    // 0.5 and bottom 1.25 give 1.25 / 0.25 = 5.
                    int y = (int)Math.Floor((slot.Footing + module.Up - bottom) / 0.25f + 0.0001);
                    // An odd number of quarter turns swaps the X and Z sizes and pivots, so the
                    // box matches the turned footprint.
                    bool wide = turns % 2 == 0;
                    int sx = wide ? ps.SizeX : ps.SizeZ, sz = wide ? ps.SizeZ : ps.SizeX;
                    int px = wide ? ps.PivotX : ps.PivotZ, pz = wide ? ps.PivotZ : ps.PivotX;
                    bp.Pieces.Add(new ArchPiece
                    {
                        Index = bp.Pieces.Count, Prefab = ps.Prefab, Role = ps.Role, Family = ps.Family,
                        Stage = ArchStage.Walls, X = x, Y = y, Z = z, Yaw = turns, Spec = ps,
                        Group = "fort." + ((ArchSide)slot.Side).ToString(),
                        Grounded = module.Up <= ps.PivotY * 0.25f + 0.01f,
                        Box = new ArchBox(x - px, y - ps.PivotY, z - pz,
                                          x - px + sx, y - ps.PivotY + ps.SizeY, z - pz + sz),
                    });
                }
            }
            // The cap applies to the whole ring. An oversized wall fails outright instead of being
            // built in part.
            if (bp.Pieces.Count > 420)
                return ArchGenResult.Fail(ArchFailure.TooLarge, bp.Pieces.Count + " pieces",
                    ArchRole.Floor, ArchFamily.Wood);
            // The identity must be taken after the last piece is added.
            bp.Id = ArchIdentity.Of(bp);
            // The frame carries the bottom height, so course zero maps back to the lowest footing.
            frame = new ArchSiteFrame(plan.CenterX, bottom, plan.CenterZ, plan.YawDegrees);
            return new ArchGenResult { Blueprint = bp };
        }
    }
}
