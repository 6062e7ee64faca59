/*
 * Sets up a local frame around a shelter candidate and answers collision and reachability
 * questions for blueprints placed in that frame. The constructor rotates world offsets by the
 * frame yaw and shifts them so the frame origin lands at local (Axis, Cross). It then records the
 * station's axis-aligned box, one box per companion and the rest-point positions, with all heights
 * relative to originY. Touches, RestClear and AccessOpen test blueprint piece boxes, scaled by
 * 0.25 from their stored units, against that state, and LocalGround maps a local point back to the
 * world for a ground lookup. No field changes after construction, so the checks can run in any
 * order.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The chosen site in its own frame, with the station, the companions and the rest points placed in it,
    /// and the checks a blueprint must pass against them.
    /// </summary>
    internal sealed class FieldShelterGeometry
    {
        /// <summary>
        /// Clearance margin added around the station footprint, companion footprints and piece
        /// boxes in the horizontal tests; Touches does not use it.
        /// </summary>
        private const double MemberReach = 0.32f;

        private readonly FieldShelterRequest request;
        private readonly ArchSiteFrame frame;
        /// <summary>
        /// Cosine and sine of the frame yaw, shared by ToLocal and LocalGround so the two mappings
        /// stay exact inverses of each other.
        /// </summary>
        private readonly double cos;
        private readonly double sin;
        /// <summary>
        /// Half of eight times Axis or Cross, which is four times the value; multiplied by 0.25 it
        /// gives back Axis or Cross, the local point the frame origin maps to. For example, Axis 3
        /// gives 12, and 12 * 0.25 = 3.0.
        /// </summary>
        private readonly int centerXQ;
        private readonly int centerZQ;
        private readonly float originY;

        public readonly StructureVec3 StationLocal;
        public readonly float StationYawLocal;
        /// <summary>
        /// Axis-aligned box of the station's rotated colliders in local coordinates, with Y
        /// relative to originY.
        /// </summary>
        private readonly double minX, maxX, minY, maxY, minZ, maxZ;
        /// <summary>
        /// One box per companion, stored as {x0, x1, y0, y1, z0, z1}; the Y pair sits between the X
        /// and Z pairs.
        /// </summary>
        private readonly List<double[]> solids = new List<double[]>();
        /// <summary>
        /// Parallel to companionYaw and kept in the order of request.Companions, so one index
        /// addresses both lists.
        /// </summary>
        private readonly List<StructureVec3> companionAt = new List<StructureVec3>();
        private readonly List<float> companionYaw = new List<float>();
        /// <summary>
        /// Local ground-level positions of the rest points, in the order of request.RestPoints.
        /// </summary>
        private readonly List<StructureVec3> restAt = new List<StructureVec3>();

        public FieldShelterGeometry(FieldShelterRequest request, FieldShelterPlanner.Candidate candidate, float originY)
        {
            this.request = request;
            this.originY = originY;
            frame = candidate.Frame;
            int spacingQ = candidate.Axis;
            int eaveQ = candidate.Cross;
            centerXQ = spacingQ * 8 / 2;
            centerZQ = eaveQ * 8 / 2;

            double angle = frame.YawDegrees * Math.PI / 180.0;
            cos = Math.Cos(angle);
            sin = Math.Sin(angle);

            // A centred candidate puts the station at local (Axis, Cross), where the frame origin
            // maps. Otherwise the station sits at the middle of a 2-unit cell, so CellX 1 gives
            // 3.0.
            double x = candidate.Centre ? spacingQ : (candidate.CellX + 0.5) * 2.0;
            double z = candidate.Centre ? eaveQ : (candidate.CellZ + 0.5) * 2.0;
            StationLocal = new StructureVec3((float)x, request.StationY - originY, (float)z);

            // The station keeps its own heading.
            StationYawLocal = ((request.StationYawDegrees - frame.YawDegrees) % 360f + 540f) % 360f - 180f;
            // The station box uses its yaw relative to the frame, wrapped into [-180, 180). For
            // example, a station yaw of 350 with a frame yaw of 10 gives 340, then 880 % 360 =
            // 160, and 160 - 180 = -20.
            Extents(request.Station.Colliders, request.Station.Footprint, StructureQuat.Yaw(StationYawLocal), out double sx0, out double sx1, out double sy0, out double sy1, out double sz0, out double sz1);
            // Collider extents are relative to the station's position, so they are offset by it to
            // get the local box.
            minX = x + sx0; maxX = x + sx1;
            minY = StationLocal.Y + sy0; maxY = StationLocal.Y + sy1;
            minZ = z + sz0; maxZ = z + sz1;

            foreach (FieldShelterCompanion companion in request.Companions)
            {
                FieldShelterPlanner.CompanionWorld(request, companion, out float cx, out float cz);
                ToLocal(cx, cz, out double lx, out double lz);
                // A companion's yaw is the station yaw plus its own offset, made relative to the
                // frame and wrapped the same way as the station's.
                float cyaw = (float)(((request.StationYawDegrees + companion.YawDegrees - frame.YawDegrees) % 360f + 540f) % 360f - 180f);
                Extents(companion.Template.Colliders, companion.Template.Footprint, StructureQuat.Yaw(cyaw), out double cx0, out double cx1, out double cy0, out double cy1, out double cz0, out double cz1);
                // A companion stands on the ground at its own world point; where no height is
                // found, the station's local height is used.
                float cgy = request.Ground.TryHeight(cx, cz, out float gy) ? gy - originY : StationLocal.Y;
                companionAt.Add(new StructureVec3((float)lx, cgy, (float)lz));
                companionYaw.Add(cyaw);
                solids.Add(new double[] { lx + cx0, lx + cx1, cgy + cy0, cgy + cy1, lz + cz0, lz + cz1 });
            }
            foreach (FieldShelterRestPoint rest in request.RestPoints)
            {
                FieldShelterPlanner.OffsetWorld(request, rest.OffsetX, rest.OffsetZ, out float x2, out float z2);
                ToLocal(x2, z2, out double lx, out double lz);
                // Rest points use the same fallback: the ground height if found, otherwise the
                // station's height.
                float y = request.Ground.TryHeight(x2, z2, out float gy) ? gy - originY : StationLocal.Y;
                restAt.Add(new StructureVec3((float)lx, y, (float)lz));
            }
        }

        /// <summary>
        /// Returns the companion's local ground position and frame-relative yaw. The index follows
        /// request.Companions, and an index out of range throws from the list indexer.
        /// </summary>
        public StructureVec3 CompanionLocal(int index, out float yaw)
        {
            yaw = companionYaw[index];
            return companionAt[index];
        }

        public StructureVec3 RestLocal(int index)
        {
            StructureVec3 p = restAt[index];
            // Lifted 1.0 above the stored ground point; RestClear still tests the stored points,
            // not the lifted ones.
            return new StructureVec3(p.X, p.Y + 1.0f, p.Z);
        }

        /// <summary>
        /// True when no rest point lies at the station or is blocked by the blueprint.
        /// </summary>
        public bool RestClear(ArchBlueprint blueprint)
        {
            // An empty rest list passes. A point fails if it falls in the station's horizontal box
            // widened by MemberReach, at any height, or if Blocks finds a companion or a
            // body-height piece there.
            foreach (StructureVec3 p in restAt)
            {
                if (p.X > minX - MemberReach && p.X < maxX + MemberReach && p.Z > minZ - MemberReach && p.Z < maxZ + MemberReach)
                {
                    return false;
                }
                if (Blocks(blueprint, p.X, p.Z))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Ground height at a local position, relative to the origin, or -1000 where there is none.</summary>
        public float LocalGround(float lx, float lz)
        {
            // Exact inverse of ToLocal: it removes the (Axis, Cross) shift, rotates back with the
            // transposed rotation, and then adds the frame origin.
            double lx2 = lx - centerXQ * 0.25;
            double lz2 = lz - centerZQ * 0.25;
            float x = frame.OriginX + (float)(lx2 * cos + lz2 * sin);
            float z = frame.OriginZ + (float)(-lx2 * sin + lz2 * cos);
            return request.Ground.TryHeight(x, z, out float y) ? y - originY : -1000.0f;
        }

        private void ToLocal(float wx, float wz, out double lx, out double lz)
        {
            double dx = wx - frame.OriginX;
            double dz = wz - frame.OriginZ;
            // Shifts by (Axis, Cross) so the frame origin does not sit at local zero.
            lx = dx * cos - dz * sin + centerXQ * 0.25;
            lz = dx * sin + dz * cos + centerZQ * 0.25;
        }

        /// <summary>
        /// True when a piece of the blueprint overlaps the station or a companion.
        /// </summary>
        public bool Touches(ArchBlueprint blueprint)
        {
            foreach (ArchPiece piece in blueprint.Pieces)
            {
                // Piece boxes are stored in units four times finer than the local frame, so 8
                // becomes 2.0.
                double px0 = piece.Box.X0 * 0.25;
                double px1 = piece.Box.X1 * 0.25;
                double py0 = piece.Box.Y0 * 0.25;
                double py1 = piece.Box.Y1 * 0.25;
                double pz0 = piece.Box.Z0 * 0.25;
                double pz1 = piece.Box.Z1 * 0.25;
                // The overlap tests are strict, so boxes that only share a face do not count.
                bool overStation = px1 > minX && px0 < maxX && pz1 > minZ && pz0 < maxZ;
                // The extra 0.3 above the top also catches pieces resting just over the station or
                // a companion, not only pieces cutting into it.
                bool height = py1 > minY && py0 < maxY + 0.3f;
                if (overStation && height)
                {
                    return true;
                }
                foreach (double[] s in solids)
                {
                    if (px1 > s[0] && px0 < s[1] && pz1 > s[4] && pz0 < s[5] && py1 > s[2] && py0 < s[3] + 0.3f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// One way in to the station that is actually walkable: a clear standing stance at its feet and
        /// no wall between them.
        /// </summary>
        public bool AccessOpen(ArchBlueprint blueprint)
        {
            double ax = StationLocal.X;
            double az = StationLocal.Z;
            // The stance distance is 0.75 of UseDistance clamped to [0.9, 1.6]: 2.0 gives 1.5, 1.0
            // gives 0.9, and 3.0 gives 1.6.
            double stand = Math.Min(Math.Max(request.UseDistance * 0.75, 0.9), 1.6);
            // Below 0.5, no stance is tried at all.
            if (request.UseDistance < 0.5)
            {
                return false;
            }
            // Tries sixteen headings 22.5 degrees apart and returns true at the first one that
            // works.
            for (int step = 0; step < 16; step++)
            {
                double angle = step * Math.PI / 8.0;
                double dx = Math.Cos(angle), dz = Math.Sin(angle);
                double px = ax + dx * stand, pz = az + dz * stand;
                if (px > minX - MemberReach && px < maxX + MemberReach && pz > minZ - MemberReach && pz < maxZ + MemberReach)
                {
                    continue;    // The stance is inside the station.
                }
                // A stance inside a companion's widened footprint is skipped.
                if (InSolid(px, pz))
                {
                    continue;
                }
                bool clear = true;
                // Samples from the stance outward, away from the station, in 0.25 steps up to 2.5.
                // That is eleven points, and 0.25 adds exactly in binary, so the loop never
                // drifts.
                for (double walk = 0.0; walk <= 2.6 && clear; walk += 0.25)
                {
                    if (Blocks(blueprint, px + dx * walk, pz + dz * walk))
                    {
                        clear = false;
                    }
                }
                if (clear && !Blocks(blueprint, px, pz))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A horizontal test only: any height counts, and each companion box is widened by
        /// MemberReach.
        /// </summary>
        private bool InSolid(double x, double z)
        {
            const double reach = MemberReach;
            foreach (double[] s in solids)
            {
                if (x > s[0] - reach && x < s[1] + reach && z > s[4] - reach && z < s[5] + reach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A companion, or a piece that stands through the player's body in that place, which is what closes it.
        /// </summary>
        private bool Blocks(ArchBlueprint blueprint, double x, double z)
        {
            if (InSolid(x, z))
            {
                return true;
            }
            // Only pieces that overlap the body band from 0.15 to 1.7 above the station's local
            // height can block, so floors and roofs are passed over. For example, with the station
            // at height 0, a piece spanning Y0 8 to Y1 12 (2.0 to 3.0) is skipped.
            double low = StationLocal.Y + 0.15;
            double high = StationLocal.Y + 1.7f;
            foreach (ArchPiece piece in blueprint.Pieces)
            {
                double y0 = piece.Box.Y0 * 0.25;
                double y1 = piece.Box.Y1 * 0.25;
                if (y1 <= low || y0 >= high)
                {
                    continue;
                }
                double reach = MemberReach;
                double px0 = piece.Box.X0 * 0.25;
                double px1 = piece.Box.X1 * 0.25;
                double pz0 = piece.Box.Z0 * 0.25;
                double pz1 = piece.Box.Z1 * 0.25;
                if (x > px0 - reach && x < px1 + reach && z > pz0 - reach && z < pz1 + reach)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Extents(IList<StructureBox> boxes, StructureVec3 fallbackFootprint, StructureQuat rot,
                                     out double x0, out double x1, out double y0, out double y1, out double z0, out double z1)
        {
            // The bounds start inverted so the first corner sets both the minimum and the maximum.
            x0 = y0 = z0 = double.MaxValue;
            x1 = y1 = z1 = double.MinValue;
            // With no colliders, one box sized from the footprint, at least 0.5 on each axis, is
            // used. Reassigning the parameter leaves the caller's list untouched.
            if (boxes.Count == 0)
            {
                boxes = new List<StructureBox>
                {
                    new StructureBox(0f, 0.5f, 0f,
                        Math.Max(0.5f, fallbackFootprint.X), Math.Max(0.5f, fallbackFootprint.Y), Math.Max(0.5f, fallbackFootprint.Z))
                };
            }
            foreach (StructureBox b in boxes)
            {
                // Bits 0, 1 and 2 of i choose the sign on X, Y and Z, which covers all eight
                // corners; for example, i = 5 gives (+X, -Y, +Z).
                for (int i = 0; i < 8; i++)
                {
                    StructureVec3 local = new StructureVec3(
                        ((i & 1) == 0 ? -1 : 1) * b.Size.X * 0.5f,
                        ((i & 2) == 0 ? -1 : 1) * b.Size.Y * 0.5f,
                        ((i & 4) == 0 ? -1 : 1) * b.Size.Z * 0.5f);
                    StructureVec3 p = b.Rotation.Rotate(local);
                    // Each corner is turned by the box's own rotation, moved to the box centre,
                    // and then turned by the yaw; the bounds are the minimum and maximum over all
                    // these points.
                    StructureVec3 w = rot.Rotate(new StructureVec3(b.Center.X + p.X, b.Center.Y + p.Y, b.Center.Z + p.Z));
                    x0 = Math.Min(x0, w.X); x1 = Math.Max(x1, w.X);
                    y0 = Math.Min(y0, w.Y); y1 = Math.Max(y1, w.Y);
                    z0 = Math.Min(z0, w.Z); z1 = Math.Max(z1, w.Z);
                }
            }
        }
    }
}
