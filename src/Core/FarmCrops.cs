using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A growable plant the mage has learned, plus the tool that handles it.</summary>
    public sealed class FarmSeedDef
    {
        public string Sapling = "", Seed = "", Tool = "";
        public bool TolerateHeat, TolerateCold;
        public bool NotOnTilting;
        public float GrowRadius = 1f;
        /// <summary>True - only cultivated ground; false - any flat spot.</summary>
        public bool NeedCultivated = true;
        public float GrowTimeMin, GrowTimeMax;
        /// Biome mask. Zero is invalid: no biome means no crop, never "everywhere".
        public int BiomeMask;
        /// <summary>
        /// Valid needs between 1 and 16 names here.
        /// </summary>
        public readonly List<string> Grown = new List<string>();

        /// The crop family: "sapling_seedcarrot" -> "seedcarrot",
        /// "sapling_barley" -> "barley".
        public string Family { get { return FarmCrops.FamilyOf(Sapling); } }

        /// Spacing between plants of this kind, metres: the plant's diameter,
        /// clamped between one and three metres.
        public float Spacing { get { return System.Math.Max(1f, System.Math.Min(3f, GrowRadius * 2f)); } }

        /// <summary>
        /// Names must be 1 to 40 characters. GrowRadius must be finite and within 0 to 8, and the
        /// mask must be non-zero.
        /// </summary>
        public bool Valid { get { return
                                Sapling.Length > 0 && Sapling.Length <= 40 && Seed.Length > 0 && Seed.Length <= 40 &&
                                Tool.Length > 0 && Tool.Length <= 40 && Grown.Count > 0 && Grown.Count <= 16 &&
                                !float.IsNaN(GrowRadius) && !float.IsInfinity(GrowRadius) && GrowRadius >= 0f && GrowRadius <= 8f &&
                                BiomeMask != 0; } }
    }

    /// <summary>
    /// Units is not checked here. Every consumer in this code skips stocks below one unit.
    /// </summary>
    public readonly struct FarmSeedStock
    {
        public readonly FarmSeedDef Def;
        public readonly int Units;
        public FarmSeedStock(FarmSeedDef def, int units) { Def = def; Units = units; }
    }

    public static class FarmCrops
    {
        /// <summary>
        /// A null name becomes "". The result is always lower case, and a name without the prefix
        /// is returned whole after lowering.
        /// </summary>
        public static string FamilyOf(string sapling)
        {
            string s = (sapling ?? "").ToLowerInvariant();
            const string Prefix = "sapling_";
            return s.StartsWith(Prefix, StringComparison.Ordinal) ? s.Substring(Prefix.Length) : s;
        }
        /// <summary>
        /// An empty family matches every def. The family is compared as given against lower-cased
        /// names, so it must be non-null and lower case to match anything.
        /// </summary>
        public static bool Matches(FarmSeedDef def, string family)
        {
            return family.Length == 0 || def.Family.Contains(family) || def.Seed.ToLowerInvariant().Contains(family);
        }
    }

    public static class FarmRules
    {
        /// <summary>
        /// Single-bit biome values, tested against BiomeMask with a bitwise AND.
        /// </summary>
        public const int Meadows = 1, Mountain = 4, AshLands = 32, DeepNorth = 64;
        /// <summary>
        /// A found plant wins regardless of counts. Example with seedsBefore 5: now 5 means unpaid,
        /// now 4 means one seed lost, and any other count is unknown.
        /// </summary>
        public static FarmPendingResolution ResolvePending(bool plantFound, int seedsNow, int seedsBefore)
        {
            if (plantFound) return FarmPendingResolution.AdoptPlant;
            if (seedsNow == seedsBefore) return FarmPendingResolution.ClearUnpaid;
            return seedsNow == seedsBefore - 1 ? FarmPendingResolution.ClearSeedLost : FarmPendingResolution.ClearUnknown;
        }
        /// <summary>
        /// PrepareSoil needs the switches only until the soil question has been asked.
        /// </summary>
        public static bool NeedsManagementSwitches(FarmOrder order)
        {
            return order != null && (order.Rotation || order.SeedSupply || order.Scheduled ||
                                     (order.PrepareSoil && !order.SoilAsked));
        }
        /// <summary>
        /// Plot radius must be finite and between 3 and 12 metres inclusive.
        /// </summary>
        public static bool ValidRadius(float radius)
        {
            return !float.IsNaN(radius) && !float.IsInfinity(radius) && radius >= 3f && radius <= 12f;
        }
        public static bool ValidPlantAmount(int amount) { return amount >= 1 && amount <= 12; }

        /// <summary>Veto of a single spot. Facts are probed by the adapter. Earlier checks win.</summary>
        public static FarmRefusal SpotRefusal(FarmSeedDef def, FarmSpotFacts f)
        {
            // Checks run in this order, and the first hit is the reported reason. Reordering them
            // changes what the player is told.
            if (def == null || !def.Valid) return FarmRefusal.UnknownSeed;

            if (!f.Ground) return FarmRefusal.NoGround;
            if (!f.InPlot) return FarmRefusal.OutOfPlot;
            if (f.NoBuild) return FarmRefusal.NoBuild;
            if (f.Ward) return FarmRefusal.Ward;
            if (f.Water) return FarmRefusal.Water;
            // A spot whose biome shares no bit with the mask is refused before any soil or climate
            // check.
            if ((f.Biome & def.BiomeMask) == 0) return FarmRefusal.WrongBiome;
            if (def.NeedCultivated && !f.Cultivated) return FarmRefusal.NoCultivated;
            if (!def.TolerateHeat && f.Biome == AshLands) return FarmRefusal.TooHotOrCold;
            if (!def.TolerateCold && (f.Biome == DeepNorth || f.Biome == Mountain)) return FarmRefusal.TooHotOrCold;
            if (f.Tilted) return FarmRefusal.TooSteep;
            if (f.Roof) return FarmRefusal.NoSun;
            if (!f.Space || f.Blocked) return FarmRefusal.NoSpace;

            return FarmRefusal.None;
        }

        /// <summary>Refusals that end the whole mission, not just the
        /// spot. A mission must not retry forever.</summary>
        public static bool EndsOrder(FarmRefusal refusal)
        {
            // All other refusals only skip the current spot, and the order moves on to the next
            // one.
            switch (refusal)
            {
                case FarmRefusal.NoSeeds: case FarmRefusal.NoTool: case FarmRefusal.ToolWorn:
                case FarmRefusal.NoStamina: case FarmRefusal.Danger:
                case FarmRefusal.NotReady: case FarmRefusal.Faulted:
                case FarmRefusal.Capacity: case FarmRefusal.SeedNotKnown: case FarmRefusal.UnknownSeed:
                case FarmRefusal.PlotFull:
                case FarmRefusal.Interrupted:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The seed a replanted spot uses: the largest matching stock
        /// of the preferred kind. Never crosses families.</summary>
        public static FarmSeedStock? PickSeed(IEnumerable<FarmSeedStock> stocks, string family)
        {
            FarmSeedStock? best = null;
            // Equal unit counts are broken by the ordinally smaller Sapling, so the pick does not
            // depend on input order.
            foreach (FarmSeedStock s in FarmSeedBank.ForPlanting(stocks, family))
            {
                if (s.Def == null || !s.Def.Valid || s.Units < 1 || !FarmCrops.Matches(s.Def, family)) continue;
                if (!best.HasValue || s.Units > best.Value.Units ||
                    (s.Units == best.Value.Units &&
                     string.CompareOrdinal(s.Def.Sapling, best.Value.Def.Sapling) < 0))
                    best = s;
            }
            return best;
        }

        /// <summary>Ground points of the plot, laid out in rows.</summary>
        public static List<FarmPoint> Spots(FarmPoint center, float radius, float spacing,
                                            FarmPoint from, IReadOnlyList<FarmPoint> occupied)
        {
            return FarmLayout.Rows(center, radius, spacing, from, occupied);
        }

        /// <summary>The tile a point falls in. Keys an occupied-set so a
        /// failed planting at a point covers its whole tile, not only
        /// that exact point.</summary>
        public static string SpotKey(FarmPoint p, float spacing)
        {
            // Round-to-even applies. With spacing 2, X=5 gives "2" (2.5) and X=7 gives "4" (3.5).
            // Spacing must be positive.
            return Math.Round(p.X / spacing).ToString("0") + ":" + Math.Round(p.Z / spacing).ToString("0");
        }

        /// A crop may be picked only inside the plot AND ripe AND registered (or when
        /// foreign crops are allowed).
        public static bool CropAllowed(bool registered, bool allowForeign, bool inPlot, bool ripe)
        {
            return inPlot && ripe && (registered || allowForeign);
        }
    }
}
