/*
 * Describes how mountain items are obtained and answers pure questions about them, all by reading
 * the static Rows table with ordinal, case-exact string matching. The questions are which rows
 * yield an item, its easiest method, a source's finder, and portal passage. Check combines a row
 * with trip facts and returns the first refusal in a fixed order. UnitsThatFit and TripsFor turn
 * free carrying weight into unit and trip counts.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the mountains offer and how each item is gathered. The class also holds the pure
    /// checks that decide whether a trip for an item may start.
    /// </summary>
    public static class MountainResources
    {
        public const string Finder = "Wishbone";
        public const string FinderEffect = "Wishbone";
        public const string SilverVein = "silvervein";
        public const string SilverVeinFrac = "silvervein_frac";
        public const string SilverOre = "SilverOre";
        public const string IronPickaxe = "PickaxeIron";
        public const int SilverTier = 2;
        public const float SilverOreWeight = 14f;
        public const int SilverOreStack = 30;
        public const float VeinAltitudeMin = 120f;
        public const float VeinAltitudeMax = 1000f;
        public const float VeinTiltMaxDegrees = 30f;
        public const float WaterLevel = 30f;

        /// <summary>
        /// Lazily yields matching rows in table order; an unknown item yields nothing.
        /// </summary>
        public static IEnumerable<MountainResourceRow> RowsFor(string item)
        {
            foreach (MountainResourceRow row in Rows)
            {
                if (string.Equals(row.Item, item, StringComparison.Ordinal))
                    yield return row;
            }
        }

        /// <summary>The easiest way to get the item, or null when the mountains don't have it.</summary>
        public static MountainResourceRow Best(string item)
        {
            // Strict less-than keeps the first row of the lowest rank, so table order breaks ties.
            // Obsidian resolves to the Pickable_Obsidian row, and SilverOre to the silvervein row.
            MountainResourceRow best = null;
            foreach (MountainResourceRow row in RowsFor(item))
            {
                if (best == null || Rank(row.Method) < Rank(best.Method))
                    best = row;
            }
            return best;
        }

        /// <summary>
        /// Lower is easier: Pick 0, Mine 1, Dowse 2, Carry 3, and any other method, Hunt included,
        /// 4.
        /// </summary>
        static int Rank(MountainMethod method)
        {
            if (method == MountainMethod.Pick) return 0;
            if (method == MountainMethod.Mine) return 1;
            switch (method)
            {
                case MountainMethod.Dowse:
                    return 2;
                case MountainMethod.Carry:
                    return 3;
            }
            return 4;
        }

        /// <summary>The item that finds the given source, or "" when none is needed.</summary>
        public static string FinderFor(string source)
        {
            // Only the two silver vein sources need a finder; every other source gets the empty
            // string.
            if (!string.Equals(source, SilverVein, StringComparison.Ordinal)
                && !string.Equals(source, SilverVeinFrac, StringComparison.Ordinal))
                return "";
            return Finder;
        }

        /// <summary>Whether the item may pass a portal; items not listed here may.</summary>
        public static bool ThroughPortal(string item)
        {
            // The first row for the item decides; in the table only SilverOre and DragonEgg are
            // refused.
            foreach (MountainResourceRow row in Rows)
            {
                if (string.Equals(row.Item, item, StringComparison.Ordinal))
                    return row.Teleportable;
            }
            return true;
        }

        /// <summary>Whether ground at this height, plus the finder's reach, can hold a vein.</summary>
        public static bool MaySweep(float groundY, float reach)
        {
            // Height is measured above the water level. With reach 20, ground must be at least
            // 130, because 130 - 30 >= 120 - 20. A negative reach counts as zero.
            return !float.IsNaN(groundY) && !float.IsInfinity(groundY)
                && groundY - WaterLevel >= VeinAltitudeMin - Math.Max(0f, reach);
        }

        public static int UnitsThatFit(float freeKilograms, float unitWeight, int available)
        {
            // NaN or non-positive free weight, or no stock, gives zero.
            if (available <= 0 || float.IsNaN(freeKilograms) || freeKilograms <= 0f)
                return 0;
            // A zero, negative or NaN unit weight never limits, so all stock fits.
            if (!(unitWeight > 0f))
                return available;
            // The epsilon keeps an exact multiple from flooring one short, so 28 kg at 14 kg per
            // unit gives 2.
            return Math.Min(available, (int)Math.Floor(freeKilograms / unitWeight + 0.0001));
        }

        public static int TripsFor(int units, float unitWeight, float perTripKilograms)
        {
            if (units <= 0)
                return 0;
            // Example: 30 ore at 14 kg with 300 kg per trip gives 21 per trip and (30 + 20) / 21 =
            // 2 trips. If no unit fits, int.MaxValue marks the trip impossible.
            int perTrip = UnitsThatFit(perTripKilograms, unitWeight, int.MaxValue);
            if (perTrip > 0)
                return (units + perTrip - 1) / perTrip;
            return int.MaxValue;
        }

        public static MountainRefusal Check(MountainResourceRow row, in MountainTripFacts f)
        {
            if (row == null)
                return MountainRefusal.Unknown;
            BiomeReadiness readiness = f.Readiness;
            if (readiness.Biome != SurvivalBiome.Mountain)
                return MountainRefusal.Unknown;
            if (readiness.Verdict == BiomeVerdict.Refuse)
                return MountainRefusal.Cold;
            if (readiness.Verdict == BiomeVerdict.Wait)
                return MountainRefusal.Wait;
            // Tool tier is compared only for Mine rows or a row whose method is left at its
            // default.
            if (row.Method == MountainMethod.Mine || row.Method == default(MountainMethod))
            {
                if (f.BestPickaxeTier < row.MinToolTier)
                    return MountainRefusal.NoPickaxe;
            }
            if (row.Finder.Length > 0 && !f.HasFinder)
                return MountainRefusal.NoFinder;
            // The negated comparison makes NaN free weight refuse as overweight; a weightless row
            // never does.
            if (row.Weight > 0f && !(f.FreeKilograms >= row.Weight))
                return MountainRefusal.Overweight;
            return MountainRefusal.None;
        }

        /// <summary>
        /// Holds one row per item and source, so an item may span several rows.
        /// </summary>
        public static readonly MountainResourceRow[] Rows =
        {
            new MountainResourceRow(SilverOre, SilverVein, MountainMethod.Dowse, SilverTier, SilverOreWeight, SilverOreStack, false, Finder, 1d, ""),
            new MountainResourceRow(SilverOre, SilverVeinFrac, MountainMethod.Dowse, SilverTier, SilverOreWeight, SilverOreStack, false, Finder, 1d, ""),
            new MountainResourceRow("Obsidian", "MineRock_Obsidian", MountainMethod.Mine, 2, 2f, 50, true, "", 1d, ""),
            new MountainResourceRow("Obsidian", "Pickable_Obsidian", MountainMethod.Pick, 0, 2f, 50, true, "", 1d, ""),
            new MountainResourceRow("Obsidian", "Pickable_MountainCaveObsidian", MountainMethod.Pick, 0, 2f, 50, true, "", 1d, "MountainCave02"),
            new MountainResourceRow("Crystal", "Pickable_MountainCaveCrystal", MountainMethod.Pick, 0, 1f, 50, true, "", 1d, "MountainCave02"),
            new MountainResourceRow("Crystal", "StoneGolem", MountainMethod.Hunt, 0, 1f, 50, true, "", 1d, ""),
            new MountainResourceRow("WolfPelt", "Wolf", MountainMethod.Hunt, 0, 1f, 50, true, "", 1d, ""),
            new MountainResourceRow("WolfFang", "Wolf", MountainMethod.Hunt, 0, 0.1f, 50, true, "", 0.4, ""),
            new MountainResourceRow("TrophyWolf", "Wolf", MountainMethod.Hunt, 0, 1.5f, 20, true, "", 0.1, ""),
            new MountainResourceRow("FreezeGland", "Hatchling", MountainMethod.Hunt, 0, 0.5f, 50, true, "", 1d, ""),
            new MountainResourceRow("TrophyHatchling", "Hatchling", MountainMethod.Hunt, 0, 2f, 20, true, "", 0.1, ""),
            new MountainResourceRow("DragonEgg", "Pickable_DragonEgg", MountainMethod.Carry, 0, 200f, 1, false, "", 1d, "DrakeNest01"),
        };
    }
}
