using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// How far pieces drop because of the floors laid under them. Each floor level that sits below
    /// a piece lowers it by the drop of one slab.
    /// </summary>
    public sealed class ArchSeatPlan
    {
        public const float ContactMarginMetres = 0.15f;
        public const float SeatMetres = 0.2f;
        public const float WoodFloorGridTopMetres = 0.25f;
        public const float WoodFloorRealTopMetres = 0.096883f;

        public readonly float PerSlabMetres;
        readonly int[] bases;

        /// <summary>
        /// No bases and no drop, so Any is false and every DropOf gives 0.
        /// </summary>
        public static readonly ArchSeatPlan None = new ArchSeatPlan(0f, new int[0]);

        /// <summary>The drop a floor prefab causes; only the wooden floor has one.</summary>
        public static float DropOfFloor(string prefab)
        {
            // Only the exact prefab name, compared case-sensitively, causes a drop.
            return string.Equals(prefab, "wood_floor", StringComparison.Ordinal) ? SeatMetres : 0f;
        }

        ArchSeatPlan(float perSlab, int[] slabBases)
        {
            PerSlabMetres = perSlab;
            bases = slabBases;
        }

        public bool Any { get { return PerSlabMetres > 0f && bases.Length != 0; } }

        public static ArchSeatPlan Of(IEnumerable<(ArchRole role, ArchStage stage, int y, string prefab)> pieces)
        {
            float perSlab = 0f;
            var levels = new SortedSet<int>();
            foreach (var piece in pieces)
            {
                if (piece.role != ArchRole.Floor || piece.stage != ArchStage.Floors) continue;
                // The largest floor drop is applied to every slab level.
                perSlab = Math.Max(perSlab, DropOfFloor(piece.prefab));
                // Levels are distinct Y values, so several floor pieces at one level count as a
                // single slab.
                levels.Add(piece.y);
            }
            if (!(perSlab > 0f) || levels.Count <= 0) return None;
            return new ArchSeatPlan(perSlab, levels.ToArray());
        }

        public static ArchSeatPlan ForSession(BuildSession session)
        {
            if (session == null) return None;
            // The plan is built once and cached on the session; later changes to its pieces are
            // not seen while SeatPlan is set.
            return session.SeatPlan ?? (session.SeatPlan = Of(session.Pieces.Select(p => (p.Role, p.Stage, p.Y, p.Prefab))));
        }

        public static ArchSeatPlan ForBlueprint(ArchBlueprint blueprint)
        {
            // This plan is not cached and is rebuilt on every call.
            return Of(blueprint.Pieces.Select(p => (p.Role, p.Stage, p.Y, p.Prefab)));
        }

        /// <summary>Floors drop by the slabs strictly below them; later stages by the slabs at or below them.</summary>
        public float DropOf(ArchStage stage, int y)
        {
            if (!Any) return 0f;
            int slabs = 0;
            if (stage == ArchStage.Floors)
            {
                // With bases 0 and 12, a floor at 12 drops one slab (0.2), while a wall at 12
                // drops two (0.4).
                foreach (int level in bases) if (level < y) slabs++;
            }
            else if (stage >= ArchStage.Walls && stage <= ArchStage.Roof)
            {
                foreach (int level in bases) if (level <= y) slabs++;
            }
            else return 0f;
            return slabs * PerSlabMetres;
        }

        public float DropOf(BuildSessionPiece piece)
        {
            return DropOf(piece.Stage, piece.Y);
        }
    }
}
