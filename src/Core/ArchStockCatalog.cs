/*
 * Supplies the built-in stock building pieces as one lazily created ArchPieceCatalog, plus a
 * smaller catalog for building with wood only. Specs yields one ArchPieceSpec per prefab, with
 * costs written through the Cost helper. Default passes that sequence to the ArchPieceCatalog
 * constructor on first read and reuses the result afterwards. WoodOnly derives its catalog from
 * Default by handing a predicate to Without, so an entry added to Specs shows up in both catalogs
 * unless the predicate matches it.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The stock building pieces, sized in quarter metres.
    public static class ArchStockCatalog
    {
        /// <summary>
        /// Serves as the workbench entry's own prefab and as the station value of most entries, so
        /// renaming it changes both together.
        /// </summary>
        public const string Workbench = "piece_workbench";
        /// <summary>
        /// Station value of the Stone family entries and of the hearth.
        /// </summary>
        public const string Stonecutter = "piece_stonecutter";

        /// <summary>
        /// Holds the Default catalog once it is built; null until the first read.
        /// </summary>
        private static ArchPieceCatalog cached;

        public static ArchPieceCatalog Default
        {
            // The null-coalescing assignment builds the catalog only while cached is still null,
            // so later reads return the same instance.
            get { return cached ?? (cached = new ArchPieceCatalog(Specs())); }
        }

        // Item and amount, alternating.
        private static ArchCost[] Cost(params object[] pairs)
        {
            List<ArchCost> costs = new List<ArchCost>();
            // Reads the arguments two at a time and ignores a trailing unpaired value; an item
            // that is not a string, or an amount that is not a boxed int, makes the cast throw
            // InvalidCastException. Example: Cost("Wood", 4, "BronzeNails", 2) gives two ArchCost
            // entries.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                costs.Add(new ArchCost((string)pairs[i], (int)pairs[i + 1]));
            }
            return costs.ToArray();
        }

        /// <summary>
        /// Entries come out in this order each time the sequence is enumerated, and Default
        /// enumerates it only once; the role and family in each entry decide how ArchStockFit fits
        /// the piece and whether WoodOnly drops it.
        /// </summary>
        private static IEnumerable<ArchPieceSpec> Specs()
        {
            // Floor, wall, door, window, roof and gable roles are grid roles in ArchStockFit, so a
            // measured box must match the modelled size within two quarters across and three up.
            yield return new ArchPieceSpec("wood_floor", ArchRole.Floor, ArchFamily.Wood, 8, 1, 8, 4, 0, 4, Cost("Wood", 2), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("wood_pole", ArchRole.Pole, ArchFamily.Wood, 2, 4, 2, 1, 2, 1, Cost("Wood", 1), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("wood_pole2", ArchRole.Pole, ArchFamily.Wood, 2, 8, 2, 1, 4, 1, Cost("Wood", 2), Workbench, false, 0, 0, 0, 0);
            // Beam is one of the roles whose length ArchStockFit expects along X, so a measured
            // box that is clearly deeper than wide is given a quarter turn before fitting.
            yield return new ArchPieceSpec("wood_beam", ArchRole.Beam, ArchFamily.Wood, 8, 2, 2, 4, 1, 1, Cost("Wood", 2), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("woodwall", ArchRole.Wall, ArchFamily.Wood, 8, 8, 2, 4, 4, 1, Cost("Wood", 2), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("wood_wall_half", ArchRole.WallHalf, ArchFamily.Wood, 8, 4, 2, 4, 2, 1, Cost("Wood", 1), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("wood_wall_quarter", ArchRole.WallQuarter, ArchFamily.Wood, 4, 4, 2, 2, 0, 1, Cost("Wood", 1), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("wood_door", ArchRole.Door, ArchFamily.Wood, 8, 8, 2, 4, 4, 1, Cost("Wood", 4), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("wood_window", ArchRole.Window, ArchFamily.Wood, 5, 4, 2, 4, 2, 1, Cost("Wood", 4, "BronzeNails", 2), Workbench, false, 0, 0, 0, 0);
            // The gable and roof entries come in two sets: one passes 26 with 4 beside it, and the
            // other, whose names end in _45, passes 45 with 8 beside it.
            yield return new ArchPieceSpec("wood_wall_roof_a", ArchRole.GableSlope, ArchFamily.Wood, 8, 4, 2, 4, 0, 1, Cost("Wood", 2), Workbench, false, 26, 4, 0, 0);
            yield return new ArchPieceSpec("wood_wall_roof_top", ArchRole.GableApex, ArchFamily.Wood, 8, 4, 2, 4, 0, 1, Cost("Wood", 2), Workbench, false, 26, 4, 0, 0);
            yield return new ArchPieceSpec("wood_wall_roof_45", ArchRole.GableSlope, ArchFamily.Wood, 8, 8, 2, 4, 0, 1, Cost("Wood", 2), Workbench, false, 45, 8, 0, 0);
            yield return new ArchPieceSpec("wood_wall_roof_top_45", ArchRole.GableApex, ArchFamily.Wood, 8, 8, 2, 4, 0, 1, Cost("Wood", 2), Workbench, false, 45, 8, 0, 0);
            // Roof and roof-corner roles are the sloped roles in ArchStockFit, which takes their
            // yaw from the measured up direction instead of the box's proportions.
            yield return new ArchPieceSpec("wood_roof", ArchRole.Roof, ArchFamily.Wood, 8, 5, 8, 4, 0, 4, Cost("Wood", 2), Workbench, false, 26, 4, 0, 2);
            yield return new ArchPieceSpec("wood_roof_top", ArchRole.RoofRidge, ArchFamily.Wood, 8, 3, 8, 4, 0, 4, Cost("Wood", 2), Workbench, false, 26, 4, 0, 0);
            yield return new ArchPieceSpec("wood_roof_ocorner", ArchRole.RoofOuterCorner, ArchFamily.Wood, 8, 5, 8, 4, 1, 4, Cost("Wood", 2), Workbench, false, 26, 4, 0, 0);
            yield return new ArchPieceSpec("wood_roof_icorner", ArchRole.RoofInnerCorner, ArchFamily.Wood, 8, 5, 8, 4, 1, 4, Cost("Wood", 2), Workbench, false, 26, 4, 0, 0);
            yield return new ArchPieceSpec("wood_roof_45", ArchRole.Roof, ArchFamily.Wood, 8, 9, 8, 4, 4, 4, Cost("Wood", 2), Workbench, false, 45, 8, 0, 2);
            yield return new ArchPieceSpec("wood_roof_top_45", ArchRole.RoofRidge, ArchFamily.Wood, 8, 5, 8, 4, 0, 4, Cost("Wood", 2), Workbench, false, 45, 8, 0, 0);
            yield return new ArchPieceSpec("wood_roof_ocorner_45", ArchRole.RoofOuterCorner, ArchFamily.Wood, 8, 9, 8, 4, 1, 4, Cost("Wood", 2), Workbench, false, 45, 8, 0, 2);
            yield return new ArchPieceSpec("wood_roof_icorner_45", ArchRole.RoofInnerCorner, ArchFamily.Wood, 8, 9, 8, 4, 0, 4, Cost("Wood", 2), Workbench, false, 45, 8, 0, 2);
            // Ladder is a module role, fitted with the wider four-quarter tolerance and given a
            // half turn more yaw than was measured.
            yield return new ArchPieceSpec("wood_stepladder", ArchRole.Ladder, ArchFamily.Wood, 4, 9, 8, 2, 0, 4, Cost("Wood", 2), Workbench, false, 0, 0, 0, 2);
            yield return new ArchPieceSpec("wood_stair", ArchRole.Stair, ArchFamily.Wood, 8, 4, 8, 4, 0, 4, Cost("Wood", 2), Workbench, false, 0, 0, 0, 0);
            // Fence and gate are module roles too, so their X and Z pivots are centred on the
            // modelled size instead of taken from the measurement.
            yield return new ArchPieceSpec("wood_fence", ArchRole.Fence, ArchFamily.Wood, 8, 9, 2, 4, 1, 1, Cost("Wood", 1), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("wood_gate", ArchRole.Gate, ArchFamily.Wood, 8, 12, 2, 4, 4, 1, Cost("Wood", 12), Workbench, false, 0, 0, 0, 0);
            // The CoreWood entries cost RoundLog and are dropped by WoodOnly.
            yield return new ArchPieceSpec("wood_pole_log", ArchRole.Pole, ArchFamily.CoreWood, 2, 8, 2, 1, 4, 1, Cost("RoundLog", 1), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("wood_pole_log_4", ArchRole.Pole, ArchFamily.CoreWood, 2, 16, 2, 1, 8, 1, Cost("RoundLog", 2), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("wood_wall_log", ArchRole.Beam, ArchFamily.CoreWood, 8, 2, 2, 4, 1, 1, Cost("RoundLog", 1), Workbench, false, 0, 0, 0, 0);
            // Stone family entries name Stonecutter as their station and are dropped by WoodOnly.
            yield return new ArchPieceSpec("stone_floor_2x2", ArchRole.Floor, ArchFamily.Stone, 8, 4, 8, 4, 2, 4, Cost("Stone", 6), Stonecutter, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("stone_wall_2x1", ArchRole.BaseWall, ArchFamily.Stone, 8, 4, 4, 4, 2, 2, Cost("Stone", 4), Stonecutter, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("stone_stair", ArchRole.Stair, ArchFamily.Stone, 8, 4, 8, 4, 0, 4, Cost("Stone", 8), Stonecutter, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("stone_pillar", ArchRole.BasePillar, ArchFamily.Stone, 4, 8, 4, 2, 4, 2, Cost("Stone", 5), Stonecutter, false, 0, 0, 0, 0);
            // Bed, workbench and forge are the only entries that pass true in the boolean
            // position.
            yield return new ArchPieceSpec("bed", ArchRole.Bed, ArchFamily.Furniture, 8, 4, 4, 4, 0, 2, Cost("Wood", 8), Workbench, true, 0, 0, 0, 0);
            // Chair and the other furniture roles are neither grid nor module roles, so
            // ArchStockFit keeps their measured size, up to 64 quarters across and 80 up.
            yield return new ArchPieceSpec("piece_chair", ArchRole.Chair, ArchFamily.Furniture, 4, 6, 4, 2, 0, 2, Cost("FineWood", 4), Workbench, false, 0, 0, 1, 0);
            yield return new ArchPieceSpec("piece_table", ArchRole.Table, ArchFamily.Furniture, 8, 4, 4, 4, 0, 2, Cost("FineWood", 6), Workbench, false, 0, 0, 1, 0);
            yield return new ArchPieceSpec("piece_bench01", ArchRole.Bench, ArchFamily.Furniture, 8, 3, 4, 4, 0, 2, Cost("FineWood", 6), Workbench, false, 0, 0, 1, 0);
            yield return new ArchPieceSpec("piece_chest_wood", ArchRole.Chest, ArchFamily.Furniture, 4, 3, 4, 2, 0, 2, Cost("Wood", 10), Workbench, false, 0, 0, 0, 0);
            // The workbench entry names no station and passes an empty string, as does fire_pit.
            yield return new ArchPieceSpec(Workbench, ArchRole.Workbench, ArchFamily.Furniture, 8, 4, 4, 4, 0, 2, Cost("Wood", 10), "", true, 0, 0, 0, 0);
            // forge and hearth belong to the Furniture family, so WoodOnly drops them by prefab
            // name instead.
            yield return new ArchPieceSpec("forge", ArchRole.Forge, ArchFamily.Furniture, 8, 6, 8, 4, 0, 4, Cost("Stone", 4, "Coal", 4, "Wood", 10, "Copper", 6), Workbench, true, 0, 0, 0, 0);
            yield return new ArchPieceSpec("piece_workbench_ext1", ArchRole.Extension, ArchFamily.Furniture, 4, 4, 4, 2, 0, 2, Cost("Wood", 10, "Flint", 10), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("piece_workbench_ext2", ArchRole.Extension, ArchFamily.Furniture, 4, 5, 4, 2, 0, 2, Cost("Wood", 10, "Flint", 15, "LeatherScraps", 20, "DeerHide", 5), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("fire_pit", ArchRole.FirePit, ArchFamily.Furniture, 4, 3, 4, 2, 0, 2, Cost("Stone", 5, "Wood", 2), "", false, 0, 0, 1, 0);
            yield return new ArchPieceSpec("hearth", ArchRole.Hearth, ArchFamily.Furniture, 8, 4, 4, 4, 0, 2, Cost("Stone", 15), Stonecutter, false, 0, 0, 2, 0);
            yield return new ArchPieceSpec("piece_groundtorch_wood", ArchRole.Torch, ArchFamily.Furniture, 3, 8, 3, 1, 0, 1, Cost("Wood", 2, "Resin", 2), Workbench, false, 0, 0, 0, 0);
            yield return new ArchPieceSpec("rug_deer", ArchRole.Rug, ArchFamily.Furniture, 8, 1, 6, 4, 0, 3, Cost("DeerHide", 4), Workbench, false, 0, 0, 1, 0);
            yield return new ArchPieceSpec("piece_banner01", ArchRole.Banner, ArchFamily.Furniture, 4, 6, 1, 2, 0, 0, Cost("LeatherScraps", 6, "FineWood", 2, "Coal", 4), Workbench, false, 0, 0, 1, 0);
        }

        /// <summary>
        /// The predicate matches entries of the Stone, CoreWood and Darkwood families and the forge
        /// and hearth prefabs; no entry in Specs uses Darkwood.
        /// </summary>
        public static ArchPieceCatalog WoodOnly()
        {
            return Default.Without(s => s.Family == ArchFamily.Stone || s.Family == ArchFamily.CoreWood || s.Family == ArchFamily.Darkwood || s.Prefab == "forge" || s.Prefab == "hearth");
        }
    }
}
