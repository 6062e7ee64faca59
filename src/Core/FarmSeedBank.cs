using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// Seeds as their own stock, apart from the root they come from.
    ///
    /// A crop has two shelves: the root and the seeds. Planting is fed from the
    /// seeds where they exist and from the root only as a last resort.
    public static class FarmSeedBank
    {
        /// Default and ceiling of the per-seed reserve.
        public const int DefaultKeepBack = 4;
        public const int MaximumKeepBack = 64;
        /// True for a seed-growing variety ("seedcarrot"), false for the crop itself ("carrot").
        public static bool IsSeedCrop(FarmSeedDef def)
        {
            // The family must be longer than "seed", so a family that is exactly "seed" never
            // counts and never yields an empty crop key.
            return def != null && def.Family.Length > 4 && def.Family.StartsWith("seed", StringComparison.Ordinal);
        }

        /// The crop a seed variety replants: "seedcarrot" -> "carrot". A root is already a
        /// crop, so it is its own key. Seeds and their roots share this key.
        public static string CropOf(FarmSeedDef def)
        {
            if (def == null) return "";
            // Example: "seedcarrot" gives "carrot", "carrot" gives "carrot", and a null def gives
            // "".
            return IsSeedCrop(def) ? def.Family.Substring("seed".Length) : def.Family;
        }

        /// True when a grown prefab of the plant, underscores removed, ends in its own seed
        /// name: the harvested plant is itself the seed stock.
        public static bool SelfSeeding(FarmSeedDef def)
        {
            // Example: Seed "abc" with Grown "plant_abc" becomes "plantabc", which ends in "abc",
            // so the crop is self-seeding.
            if (def == null || IsSeedCrop(def) || def.Seed.Length == 0) return false;
            foreach (string g in def.Grown)
            {
                if (g == null) continue;
                string code = g.Replace("_", "");
                if (code.EndsWith(def.Seed, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// The stock worth planting a family from: seeds first, the root only as a last resort.
        /// Filtering rather than ordering keeps the fullest root pile from being chosen over
        /// real seeds by PickSeed.
        public static List<FarmSeedStock> ForPlanting(IEnumerable<FarmSeedStock> stocks, string family)
        {
            var seeds = new List<FarmSeedStock>();
            var roots = new List<FarmSeedStock>();
            // Null stocks give an empty list. A null family is treated as "" and matches
            // everything.
            if (stocks == null) return seeds;
            if (family == null) family = "";
            foreach (FarmSeedStock s in stocks)
            {
                if (s.Def == null || !s.Def.Valid || s.Units < 1 || !FarmCrops.Matches(s.Def, family)) continue;
                (IsSeedCrop(s.Def) ? roots : seeds).Add(s);
            }
            // The two lists are never mixed. The second is returned only when the first is empty.
            return seeds.Count > 0 ? seeds : roots;
        }

        /// The stock that has to go back in the ground when a crop is harvested.
        ///
        /// For a seed variety, the matching crop stock comes first, then the variety's own.
        /// For a plain crop, its own stock comes first, then the matching seed variety.
        /// Null means there is nothing to replant from.
        public static FarmSeedStock? Replant(string harvestedSapling, IEnumerable<FarmSeedStock> stocks)
        {
            // Example: "sapling_carrot" returns the "carrot" stock, or else "seedcarrot".
            // "sapling_seedcarrot" returns "carrot", or else "seedcarrot".
            if (string.IsNullOrEmpty(harvestedSapling) || stocks == null) return null;
            string producedCrop = FarmCrops.FamilyOf(harvestedSapling);
            bool producedIsSeed = producedCrop.Length > 4 && producedCrop.StartsWith("seed", StringComparison.Ordinal);
            string producedBase = producedIsSeed ? producedCrop.Substring("seed".Length) : producedCrop;

            FarmSeedStock? own = null, seedOf = null, rootOf = null;
            foreach (FarmSeedStock s in stocks)
            {
                // When several stocks fit one slot, the last one enumerated is kept.
                if (s.Def == null || !s.Def.Valid || s.Units < 1) continue;
                if (s.Def.Family == producedCrop) own = s;
                if (CropOf(s.Def) != producedBase) continue;
                if (IsSeedCrop(s.Def)) seedOf = s; else rootOf = s;
            }

            if (!producedIsSeed) return own ?? seedOf;
            return rootOf ?? own;
        }

        /// Units to keep back per seed item for seed varieties and self-seeding crops.
        /// Keyed by SEED item, not by crop family, so crops sharing one seed share one reserve.
        public static Dictionary<string, int> KeepBack(IEnumerable<FarmSeedDef> defs, int perCrop = DefaultKeepBack)
        {
            var keep = new Dictionary<string, int>(StringComparer.Ordinal);
            if (defs == null) return keep;
            // perCrop is clamped to 0..64, so 100 gives 64. Zero or a negative value returns an
            // empty map.
            int given = Math.Max(0, Math.Min(MaximumKeepBack, perCrop));
            if (given == 0) return keep;
            foreach (FarmSeedDef d in defs)
            {
                if (d == null || !d.Valid) continue;
                if (!IsSeedCrop(d) && !SelfSeeding(d)) continue;
                int have;
                keep.TryGetValue(d.Seed, out have);
                // A seed shared by several defs gets the largest reserve among them, not their
                // sum.
                keep[d.Seed] = Math.Max(have, given);
            }
            return keep;
        }
    }
}
