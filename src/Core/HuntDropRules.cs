using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Stock drop-table and kill-budget math. Pure numbers, no engine objects.
    /// </summary>
    public static class HuntDropRules
    {
        /// <summary>
        /// Highest level the drop math accepts, and the cap on one row's amount.
        /// </summary>
        public const int StockRowCap = 100;

        // Each level above the first doubles the factor (power of two).
        public static float LevelFactor(int level)
            => level <= 1 ? 1f : Math.Max(1, (int)Math.Pow(2, level - 1));

        /// <summary>
        /// Expected count of <paramref name="item"/> per kill at <paramref name="level"/>.
        /// Rows of the same item in one table sum. Malformed rows contribute nothing.
        /// </summary>
        public static float ExpectedPerKill(IReadOnlyList<HuntDropRow> rows, string item, int level, int players)
        {
            // Levels outside 1..100 and a missing item yield 0 before LevelFactor is ever
            // computed.
            if (rows == null || string.IsNullOrEmpty(item) || level < 1 || level > StockRowCap)
                return 0f;

            float total = 0f;
            for (int i = 0; i < rows.Count; i++)
            {
                HuntDropRow row = rows[i];
                // Item names match ordinally, which is case-sensitive.
                if (!string.Equals(row.Item, item, StringComparison.Ordinal)) continue;
                // Rows for the same item add up. Two rows of chance 0.5 and amount 1 give 1.0 per
                // kill.
                total += RowExpectation(in row, level, players);
            }

            return total;
        }

        public static float RowExpectation(in HuntDropRow row, int level, int players)
        {
            // NaN or non-positive chance, a negative Min, or Max below Min mark the row as
            // malformed.
            if (float.IsNaN(row.Chance) || row.Chance <= 0f || row.Min < 0 || row.Max < row.Min)
                return 0f;

            float factor = LevelFactor(level);
            // The level factor may push chance past 1. For example, 0.5 at level 3 (factor 4)
            // gives 2, which is capped to 1.
            float chance = row.Chance * (row.LevelMultiplier ? factor : 1f);
            if (chance > 1f) chance = 1f;

            // DontScale averages Min..Max-1, so Min 1 and Max 3 give 1.5 instead of 2.
            float amount = row.DontScale
                ? (row.Max > row.Min ? (row.Min + row.Max - 1) / 2f : row.Min)
                : (row.Min + row.Max) / 2f;
            if (row.LevelMultiplier && !row.LevelMultiplierNotAmount) amount *= factor;
            // OnePerPlayer replaces the amount, including any level scaling, with the player
            // count, which is at least 1.
            if (row.OnePerPlayer) amount = Math.Max(1, players);
            if (amount > HuntDropRules.StockRowCap) amount = HuntDropRules.StockRowCap;

            return amount <= 0f ? 0f : chance * amount;
        }

        /// <summary>Mean kills to gather <paramref name="needed"/> units. Infinity when the
        /// expectation is unknown.</summary>
        public static float ExpectedKills(int needed, float perKill)
        {
            if (needed <= 0) return 0f;
            // Zero, negative or NaN rates report the kill count as unbounded, not as zero.
            if (perKill <= 0f || float.IsNaN(perKill)) return float.PositiveInfinity;
            return needed / perKill;
        }

        /// <summary>
        /// How many kills the owed loot is worth, in whole kills. An unknown drop rate falls
        /// back to the flat policy budget.
        /// </summary>
        public static int KillBudget(int needed, float perKill, HuntPolicy policy)
        {
            if (needed <= 0) return 0;
            // An unknown rate bypasses the factor and uses the flat budget.
            if (perKill <= 0f || float.IsNaN(perKill)) return policy.UnknownKillBudget;

            // For example, 4 needed at 0.5 per kill with factor 3 gives ceil(24) = 24. The result
            // is then held within MinKillBudget..400.
            double expected = Math.Ceiling(needed / perKill * policy.KillBudgetFactor);
            return (int)Math.Min(400, Math.Max(policy.MinKillBudget, expected));
        }
    }
}
