using System;

namespace Altarex.Valheim.LivingCompanion.Core
{

    /// <summary>
    /// Pure policy for the companion's visible ammo floor: when a consume
    /// takes the quiver below the floor, top it back up toward the floor,
    /// bounded by a daily cap and by the count before the consume.
    ///
    /// Determinism: only inputs are counts and bools. No engine or Unity
    /// dependencies.
    /// </summary>
    public static class AmmoFloorRules
    {
        /// <summary>
        /// Visible floor the quiver is topped up toward.
        /// </summary>
        public const int Floor = 20;

        /// <summary>
        /// Ammo the extension may add per in-game day.
        /// </summary>
        public const int DailyCap = 100;

        /// <summary>
        /// True for arrow and bolt prefabs with a known ammo type.
        /// </summary>
        public static bool IsRefillable(string prefab, string ammoType)
        {
            // Ordinal, case-sensitive prefix match on the prefab name.
            return !string.IsNullOrEmpty(prefab)
                && !string.IsNullOrEmpty(ammoType)
                && (prefab.StartsWith("Arrow", StringComparison.Ordinal)
                    || prefab.StartsWith("Bolt", StringComparison.Ordinal));
        }

        /// <summary>
        /// Ammo to add after one consume. Zero unless the feature is on,
        /// the count dropped (after below before) to below the target
        /// (the floor, but never above the count before the consume), and
        /// room remains under the daily cap.
        /// </summary>
        public static int Refill(
            bool enabled,
            int before,
            int after,
            int usedToday,
            int floor = Floor,
            int dailyCap = DailyCap)
        {
            // after >= before means nothing was consumed. A negative after or a non-positive
            // before is refused.
            if (!enabled || before <= 0 || after < 0 || after >= before)
            {
                return 0;
            }

            // The refill never lifts the quiver above its count before the consume. With before 21
            // and after 19, the target is 20 and 1 is added. With before 5 and after 4, the target
            // is 5 and 1 is added, so a short quiver is held at its own count while the cap lasts.
            int target = Math.Min(Math.Max(0, floor), before);
            if (after >= target)
            {
                return 0;
            }

            // A negative usedToday counts as 0. With usedToday 99, before 20 and after 15, only 1
            // is left under the cap, so 1 is added.
            int left = Math.Max(0, dailyCap - Math.Max(0, usedToday));
            return Math.Min(target - after, left);
        }
    }

    public static class AmmoFloorPolicy
    {
        /// <summary>
        /// Runtime switch for the ammo floor; on by default.
        /// </summary>
        public static bool Enabled = true;
    }

    /// <summary>
    /// The daily ammo budget as a clock-free ledger pinned to one day:
    /// the count resets whenever a different day is passed in.
    /// </summary>
    public sealed class AmmoDayLedger
    {
        private int used;

        /// <summary>
        /// Units added on the given day; switching to another day resets
        /// the count.
        /// </summary>
        public int UsedOn(int currentDay)
        {
            // Reading also rolls the ledger: any day other than the stored one zeroes the count.
            if (currentDay != day)
            {
                day = currentDay;
                used = 0;
            }

            return used;
        }

        /// <summary>
        /// Adds to the given day's count. Non-positive amounts are ignored
        /// so callers cannot shrink the counter.
        /// </summary>
        public void Add(int currentDay, int amount)
        {
            // The day is rolled first, so the amount lands on currentDay's count.
            UsedOn(currentDay);
            used += Math.Max(0, amount);
        }

        /// <summary>
        /// int.MinValue makes the first real day trigger a roll.
        /// </summary>
        private int day = int.MinValue;
    }

    public static class ArmorChoiceRules
    {
        /// <summary>The four native armor slots.</summary>
        public const int Slots = 4;

        public static System.Collections.Generic.List<int> Best(
            System.Collections.Generic.IReadOnlyList<ArmorChoicePiece> pieces)
        {
            System.Collections.Generic.List<int> result =
                new System.Collections.Generic.List<int>();
            if (pieces == null || pieces.Count == 0)
            {
                return result;
            }

            ArmorChoicePiece?[] held =
                new ArmorChoicePiece?[ArmorChoiceRules.Slots];
            for (int index = 0; index < pieces.Count; index++)
            {
                ArmorChoicePiece candidate = pieces[index];
                // Pieces with slots outside 0..3 are skipped.
                if (candidate.Slot < 0
                    || candidate.Slot >= ArmorChoiceRules.Slots)
                {
                    continue;
                }

                ArmorChoicePiece? current = held[candidate.Slot];
                if (!current.HasValue || ArmorChoiceRules.Better(
                    candidate,
                    current.Value))
                {
                    held[candidate.Slot] = candidate;
                }
            }

            // Ids come out in slot order, one per filled slot and at most four. Empty slots add
            // nothing.
            for (int slot = 0; slot < ArmorChoiceRules.Slots; slot++)
            {
                if (held[slot].HasValue)
                {
                    result.Add(held[slot].Value.Id);
                }
            }

            return result;
        }

        private static bool Better(
            ArmorChoicePiece candidate,
            ArmorChoicePiece held)
        {
            float candidateArmor = ArmorChoiceRules.Value(candidate.Armor);
            float heldArmor = ArmorChoiceRules.Value(held.Armor);
            // Non-finite or negative armor counts as 0. On equal armor, an equipped piece replaces
            // an unequipped one; otherwise the earlier piece stays.
            if (candidateArmor != heldArmor)
            {
                return candidateArmor > heldArmor;
            }

            return candidate.Equipped && !held.Equipped;
        }

        private static float Value(float armor)
        {
            return float.IsNaN(armor) || float.IsInfinity(armor) || armor < 0f
                ? 0f
                : armor;
        }
    }
}
