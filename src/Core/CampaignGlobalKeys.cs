/*
 * Copies world keys into a set, putting defeat keys (the "defeated_" prefix, any case) first so
 * they survive the size cap that other keys face.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CampaignGlobalKeys
    {
        public const string DefeatPrefix = "defeated_";
        /// <summary>Most defeat keys copied by Fill.</summary>
        public const int MaximumDefeatKeys = 128;

        public static bool IsDefeatKey(string key) =>
            key != null && key.StartsWith(DefeatPrefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>Defeat keys first, up to MaximumDefeatKeys, then the other keys
        /// while the target holds fewer than maximum.</summary>
        public static void Fill(ISet<string> target, IEnumerable<string> keys, int maximum)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (keys == null) return;
            // The keys are walked twice, so a lazy sequence is turned into a list once rather than
            // enumerated twice.
            IList<string> ordered = keys as IList<string> ?? new List<string>(keys);
            int defeats = 0;
            // This pass ignores maximum. Only keys newly added to the target count toward the 128
            // limit, so keys already present use no room.
            foreach (string key in ordered)
                if (!string.IsNullOrEmpty(key) && IsDefeatKey(key) &&
                    defeats < MaximumDefeatKeys && target.Add(key)) defeats++;
            foreach (string key in ordered)
            {
                // The check counts every key in the target, including defeat keys. With maximum 10
                // and 4 defeat keys, there is room for 6 others. If the defeat keys already reach
                // maximum, no other key is added.
                if (target.Count >= maximum) return;
                if (!string.IsNullOrEmpty(key) && !IsDefeatKey(key)) target.Add(key);
            }
        }
    }
}
