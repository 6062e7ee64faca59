using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Decides whether an item can be gathered for a site. One of its rows must grow in the site's
    /// biome, and the held tools, or the tiers a workbench makes, must be strong enough to break it.
    /// </summary>
    public static class ArchReach
    {
        public const int CraftableAxeTier = 1;
        public const int CraftablePickaxeTier = 0;

        /// <summary>The tool tier a workbench makes by default: axe tier 1, pickaxe tier 0.</summary>
        public static int CraftableTier(NativeToolSkill skill)
        {
            switch (skill)
            {
                case NativeToolSkill.Axes: return CraftableAxeTier;
                default: return CraftablePickaxeTier;   // Pickaxes and None measure against tier 0
            }
        }

        /// <summary>
        /// The verdict on one item. It is reachable when some row matches the site's biome and the
        /// held tool can break it there. Otherwise the verdict gives the reason the rows do not fit.
        /// </summary>
        public static ArchReachVerdict Judge(IEnumerable<NativeKnowledgeRow> rows, string biome, int heldAxeTier, int heldPickaxeTier)
        {
            // A null sequence gives Unknown, and Allows lets Unknown through, so an item with no
            // rows never blocks a site.
            if (rows == null) return ArchReachVerdict.Unknown;
            bool any = false; bool biomeHas = false;
            foreach (NativeKnowledgeRow row in rows)
            {
                // Null rows are skipped and do not count toward any, so a sequence holding only
                // nulls also gives Unknown.
                if (row == null) continue;
                any = true;
                bool inBiome = InBiome(row.Biomes, biome);
                bool fits = ToolFits(row, heldAxeTier, heldPickaxeTier);
                // The first row that matches both the biome and the tool wins; rows after it are
                // not examined.
                if (inBiome && fits) return ArchReachVerdict.Reachable;
                if (inBiome) biomeHas = true;
            }
            if (!any) return ArchReachVerdict.Unknown;
            // ToolTooWeak needs at least one row in the biome whose tool tier failed. Rows in
            // other biomes alone give OtherBiome.
            return biomeHas ? ArchReachVerdict.ToolTooWeak : ArchReachVerdict.OtherBiome;
        }

        /// <summary>Whether a verdict allows a site: the item is reachable, or nothing is known about it.</summary>
        public static bool Allows(ArchReachVerdict verdict)
        {
            return verdict == ArchReachVerdict.Reachable || verdict == ArchReachVerdict.Unknown;
        }

        public static bool InBiome(string[] biomes, string biome)
        {
            // Missing biome data on either side counts as a match, so a row without biomes, or a
            // site of unknown biome, never fails the biome test.
            if (biomes == null || biomes.Length == 0 || string.IsNullOrEmpty(biome)) return true;
            foreach (string name in biomes) if (string.Equals(name, biome, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static bool ToolFits(NativeKnowledgeRow row, int heldAxeTier, int heldPickaxeTier)
        {
            // Rows that need no tool always fit. This is why the None case in CraftableTier is
            // never used by this check.
            if (row.Skill == NativeToolSkill.None) return true;
            int held = row.Skill == NativeToolSkill.Axes ? heldAxeTier : heldPickaxeTier;
            // The held tier is raised to what a workbench makes. With held axe tier 0, a row
            // needing axe tier 1 fits, but one needing tier 2 does not.
            return row.MinTier <= Math.Max(held, CraftableTier(row.Skill));
        }

        /// <summary>One line naming what an item grows in, what tool it needs, and the site's biome.</summary>
        public static string Describe(string item, ArchReachVerdict verdict, IEnumerable<NativeKnowledgeRow> rows, string biome)
        {
            var biomes = new SortedSet<string>(StringComparer.Ordinal);
            int minTier = int.MaxValue;
            var skill = NativeToolSkill.None;
            foreach (NativeKnowledgeRow row in rows ?? new NativeKnowledgeRow[0])
            {
                if (row == null) continue;
                foreach (string name in row.Biomes ?? new string[0]) biomes.Add(name);
                // Only the lowest tool tier is reported. On a tie, the skill of the first row seen
                // is kept.
                if (row.Skill != NativeToolSkill.None && row.MinTier < minTier) { minTier = row.MinTier; skill = row.Skill; }
            }
            string grows = biomes.Count > 0 ? "; grows in " + string.Join("+", biomes) : "";
            // This part is left out when no row needs a tool.
            string sequence = minTier != int.MaxValue ? "; " + NativeToolGate.ToolName(skill, true) + " tier " + minTier + " at least" : "";
            return item + ": " + verdict + grows + sequence + "; the site is " + (string.IsNullOrEmpty(biome) ? "of unknown biome" : biome);
        }
    }
}
