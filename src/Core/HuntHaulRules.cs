/*
 * Helpers for the haul machine: choosing which carried items count as the hunt's catch, measuring
 * distance between points, and turning a distance into a clamped walking time limit.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class HuntHaulRules
    {
        public sealed class Load { public string Item = ""; public int Units; }

        /// <summary>
        /// Keeps held kinds with a positive count that the creature drops, plus the wanted item
        /// only on a kill order, where it is kept even if absent from drops. A null pack or drop
        /// list gives no cargo. Results are sorted by count descending, ties broken by ordinal
        /// name, and capped at maxKinds (at least one). Example: Meat 5, Hide 5, Bone 2 with a
        /// limit of 2 gives Hide, then Meat.
        /// </summary>
        public static List<Load> Cargo(IReadOnlyDictionary<string, int> pack,
            IReadOnlyCollection<string> drops, string wanted, bool killOrder, int maxKinds)
        {
            var cargo = new List<Load>();
            if (pack == null || drops == null) return cargo;
            var sorted = new List<KeyValuePair<string, int>>();
            foreach (var kv in pack)
            {
                if (kv.Value <= 0 || string.IsNullOrEmpty(kv.Key)) continue;
                var isWanted = !string.IsNullOrEmpty(wanted) &&
                               string.Equals(wanted, kv.Key, StringComparison.Ordinal);
                if (isWanted && !killOrder) continue;
                var ours = isWanted;
                if (!ours) foreach (var d in drops)
                {
                    if (string.Equals(d, kv.Key, StringComparison.Ordinal)) { ours = true; break; }
                }
                if (ours) sorted.Add(kv);
            }
            sorted.Sort((a, b) =>
            {
                if (a.Value == b.Value) return string.CompareOrdinal(a.Key, b.Key);
                return b.Value.CompareTo(a.Value);
            });
            var limit = Math.Max(1, maxKinds);
            for (var i = 0; i < sorted.Count && cargo.Count < limit; i++)
                cargo.Add(new Load { Item = sorted[i].Key, Units = sorted[i].Value });
            return cargo;
        }

        public static float Flat(CampaignPoint a, CampaignPoint b) { return a.DistanceTo(b); }

        public static float WalkSeconds(float distance, float grace, HuntHaulPolicy policy)
        {
            // Non-finite or negative distances count as zero, so the limit falls back to the grace
            // time clamped into the bounds. Example: 30 m back at 1.8 m/s is 16.7 s plus 60 s
            // grace, which is raised to the MinWalkSeconds of 90.
            var safe = float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0 ? 0f : distance;
            var seconds = safe / Math.Max(0.5f, policy.WalkSpeed) + grace;
            return Math.Max(policy.MinWalkSeconds, Math.Min(policy.MaxWalkSeconds, seconds));
        }
    }
}
