using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Result of one cleanup decision. Drops is empty for every refusal except None, and Decide
    /// never lets TotalUnits exceed MaximumUnitsPerCleanup.
    /// </summary>
    public sealed class JunkPlan
    {
        public JunkRefusal Refusal { get; }
        public IReadOnlyList<JunkDrop> Drops { get; }
        public int TotalUnits { get; }

        internal JunkPlan(JunkRefusal refusal, JunkDrop[] drops)
        {
            Refusal = refusal;
            Drops = Array.AsReadOnly(drops);
            TotalUnits = drops.Sum(d => d.Units);
        }

        public bool Any => Drops.Count > 0;
    }

    /// Which carried stacks may be dropped when the pack is full and no chest
    /// is available, and how many of them.
    public static class GatherJunkRules
    {
        /// How many different stacks a single cleanup may drop.
        public const int MaximumStacksPerCleanup = 3;

        /// Across those stacks, at most this many units in total.
        public const int MaximumUnitsPerCleanup = 60;

        /// The default of the keep-list.
        public const string DefaultNeverDiscard = "Trophy";

        /// A short, duplicate-free list of inventory names and kind keys. Kinds
        /// use the same strings as `JunkKind`.
        public static HashSet<string> ParseNeverDiscard(string text)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            // Blank or over-long text gives an empty set. DefaultNeverDiscard is not substituted
            // here.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 512) return result;
            foreach (string raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string token = raw.Trim();
                if (!GatherLimitItems.ValidKey(token)) continue;
                // Normalize case for kind keys so "resource" behaves like "Resource"
                // (C# enum parsing is case-insensitive; ToString returns the canonical name).
                if (Enum.TryParse<JunkKind>(token, ignoreCase: true, out JunkKind parsedKind) && Enum.IsDefined(typeof(JunkKind), parsedKind) && (byte)parsedKind < 100 && !char.IsDigit(token[0]))
                {
                    // The stored name must match Kind.ToString() exactly, because Droppable looks
                    // kinds up in an ordinal set.
                    token = parsedKind.ToString();
                }
                // Parsing stops at 64 entries and ignores every later token.
                if (result.Count >= 64) break;
                result.Add(token);
            }
            return result;
        }

        /// <summary>
        /// Only Material and Trophy stacks can ever be dropped. Every other kind is kept.
        /// </summary>
        public static bool AlwaysProtected(JunkKind kind) =>
            kind != JunkKind.Material && kind != JunkKind.Trophy;

        /// Whether one carried stack may leave the pack at all, before any count
        /// is chosen.
        public static bool Droppable(in JunkItem item,
                                     ISet<string> neverDiscard,
                                     ISet<string> gatherKeys)
        {
            // Empty stacks and nameless items are never droppable.
            if (item.Units <= 0 || item.Prefab.Length == 0) return false;
            if (item.Equipped) return false;
            if (AlwaysProtected(item.Kind)) return false;
            if (neverDiscard.Contains(item.Prefab) || neverDiscard.Contains(item.Kind.ToString())) return false;
            // What is being gathered is kept, whether it is named by its own key or by its
            // category key (e.g. "CopperOre" under "Ore").
            if (gatherKeys.Contains(item.Prefab)) return false;
            string category = GatherLimitItems.KeyOf(GatherLimitItems.CategoryOf(item.Prefab));
            if (category.Length > 0 && gatherKeys.Contains(category)) return false;
            return true;
        }

        /// The whole decision. `packFull` is the inventory's own judgement and is
        /// the caller's to make.
        public static JunkPlan Decide(bool enabled,
                                      bool packFull,
                                      bool hasChest,
                                      IReadOnlyList<JunkItem> pack,
                                      ISet<string> neverDiscard,
                                      ISet<string> gatherKeys)
        {
            // Refusals are checked in this order and the first one is reported, so Disabled wins
            // over ChestAvailable.
            if (!enabled) return new JunkPlan(JunkRefusal.Disabled, new JunkDrop[0]);
            if (!packFull) return new JunkPlan(JunkRefusal.PackNotFull, new JunkDrop[0]);
            if (hasChest) return new JunkPlan(JunkRefusal.ChestAvailable, new JunkDrop[0]);
            if (pack is null || neverDiscard is null || gatherKeys is null)
                return new JunkPlan(JunkRefusal.BadInput, new JunkDrop[0]);

            List<JunkItem> candidates = new List<JunkItem>();
            foreach (JunkItem item in pack)
                if (Droppable(item, neverDiscard, gatherKeys)) candidates.Add(item);

            // Kinds in their declared order, then heaviest stack first, with the
            // prefab name as the tie-break, so the order is deterministic.
            candidates.Sort((a, b) =>
            {
                int k = a.Kind.CompareTo(b.Kind);
                if (k != 0) return k;
                // Weight gives 0 for unusable weights, so those stacks sort after weighed stacks
                // of the same kind.
                float wa = Weight(a), wb = Weight(b);
                int c = wb.CompareTo(wa);
                return c != 0 ? c : string.CompareOrdinal(a.Prefab, b.Prefab);
            });

            List<JunkDrop> drops = new List<JunkDrop>();
            int total = 0;
            foreach (JunkItem item in candidates)
            {
                if (drops.Count >= MaximumStacksPerCleanup) break;
                if (total >= MaximumUnitsPerCleanup) break;
                // Stacks may be dropped partly. For stacks of 50, 30 and 20 the plan takes 50 and
                // then 10. The third pass stops at the 60-unit total.
                int take = Math.Min(item.Units, MaximumUnitsPerCleanup - total);
                if (take < 1) break;
                drops.Add(new JunkDrop(item.Prefab, take));
                total += take;
            }

            return drops.Count == 0
                ? new JunkPlan(JunkRefusal.NothingToDrop, new JunkDrop[0])
                : new JunkPlan(JunkRefusal.None, drops.ToArray());
        }

        /// <summary>
        /// Stack weight is unit weight times units. A NaN, infinite or negative unit weight counts
        /// as 0.
        /// </summary>
        private static float Weight(in JunkItem item) =>
            !float.IsNaN(item.UnitWeight) && !float.IsInfinity(item.UnitWeight) && item.UnitWeight >= 0f
                ? item.UnitWeight * item.Units
                : 0f;
    }
}
