using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Shapes a dungeon spec for the kind of errand: a plain fetch of one item, or a sweep that
    /// takes every wanted item and opens many more containers.
    /// </summary>
    public static class DungeonProfiles
    {
        /// <summary>A phase is a sweep when a subject after the first is the sweep marker.</summary>
        public static bool IsSweep(IReadOnlyList<string> subjects)
        {
            return CampaignBoardKeys.IsSweep(subjects);
        }

        /// <summary>
        /// Sets the sweep flag and the extras: the wanted items other than the spec's own, each
        /// once, in the order given. A sweep may open up to SweepContainers containers. A null
        /// wanted list leaves no extras.
        /// </summary>
        public static void Apply(DungeonSpec spec, bool sweep, IReadOnlyList<string> wanted)
        {
            if (spec == null) return;
            spec.Sweep = sweep;
            spec.Extras.Clear();
            if (wanted != null)
                foreach (string item in wanted)
                    if (!string.IsNullOrEmpty(item) && !string.Equals(item, spec.Item, StringComparison.Ordinal)
                        && !spec.Extras.Contains(item))
                        spec.Extras.Add(item);
            if (sweep) spec.MaxContainers = Math.Max(spec.MaxContainers, DungeonTuning.SweepContainers);
        }

        /// <summary>The item's place among the extras (0 most wanted), or -1 when it is not one.</summary>
        public static int ExtraRank(DungeonSpec spec, string item)
        {
            if (spec == null || string.IsNullOrEmpty(item)) return -1;
            return spec.Extras.IndexOf(item);
        }

        /// <summary>The spec's own item or one of its extras.</summary>
        public static bool Wanted(DungeonSpec spec, string item)
        {
            if (spec == null || string.IsNullOrEmpty(item)) return false;
            return string.Equals(item, spec.Item, StringComparison.Ordinal) || ExtraRank(spec, item) >= 0;
        }
    }
}
