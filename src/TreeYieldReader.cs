/*
 * Estimates how many units of one output item a tree, a log or a destructible yields. It reads
 * stock drop tables into TreeDropFacts, turns the chain of logs and sub-logs into TreeChainLevel
 * entries, and lets TreeChoiceRules.ChainYield combine them. Results are cached per prefab name
 * and output.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Adapts stock DropTable/TreeBase fields into the pure drop-expectation model.</summary>
    internal static class TreeYieldReader
    {
        internal static TreeDropFacts Facts(DropTable table, string output)
        {
            // Tables with no rows or with more than 128 rows give default facts.
            if (table == null || table.m_drops == null || table.m_drops.Count == 0 || table.m_drops.Count > 128)
                return default;
            float total = 0f, selected = 0f, min = 0f, max = 0f; int rows = 0;
            // Rows with zero or negative weight are left out of both the total and the selection.
            foreach (var row in table.m_drops) if (!(row.m_weight <= 0f))
            {
                total += row.m_weight;
                // Matching rows add their weight and stack range: a Wood row of weight 2, stack
                // 1–3, beside another item of weight 1, gives selected 2 of total 3.
                if (row.m_item && row.m_item.name == output)
                { selected += row.m_weight; min += row.m_stackMin; max += row.m_stackMax; rows++; }
            }
            if (rows == 0 || total <= 0f) return default;
            // Stack bounds are averaged over the matching rows and rounded, so two Wood rows of
            // 1–2 and 3–4 give 2–3.
            return new TreeDropFacts(table.m_dropChance, table.m_dropMin, table.m_dropMax,
                selected, total, Mathf.RoundToInt(min / rows), Mathf.RoundToInt(max / rows),
                table.m_oneOfEach, table.m_drops.Count, Game.m_resourceRate);
        }

        static void AppendLog(GameObject prefab, int multiplicity, int depth, string output,
                              List<TreeChainLevel> levels)
        {
            // Depth 4 ends the chain, and multiplicity is capped at 64 per level; a log with two
            // sub-log points doubles the multiplicity at each level, giving 1, 2, 4, 8 from a
            // tree's log.
            if (!prefab || depth >= 4 || multiplicity <= 0) return;
            TreeLog log = prefab.GetComponent<TreeLog>();
            if (!log) return;
            levels.Add(new TreeChainLevel(Facts(log.m_dropWhenDestroyed, output), multiplicity));
            int points = log.m_subLogPoints != null ? log.m_subLogPoints.Length : 0;
            if (log.m_subLogPrefab && points > 0)
                AppendLog(log.m_subLogPrefab, System.Math.Min(64, multiplicity * points), depth + 1, output, levels);
        }

        static readonly Dictionary<string, float> cache = new Dictionary<string, float>();
        internal static float ExpectedUnits(Component source, string output)
        {
            if (!source || string.IsNullOrEmpty(output)) return 0f;
            // Keyed by prefab name, so every instance of a prefab shares one value, a zero result
            // included.
            string key = Utils.GetPrefabName(source.gameObject.name) + "|" + output;
            if (cache.TryGetValue(key, out float cached)) return cached;
            var levels = new List<TreeChainLevel>(6);
            if (source is TreeBase tree)
            {
                levels.Add(new TreeChainLevel(Facts(tree.m_dropWhenDestroyed, output), 1));
                AppendLog(tree.m_logPrefab, 1, 0, output, levels);
            }
            else if (source is TreeLog log)
            {
                levels.Add(new TreeChainLevel(Facts(log.m_dropWhenDestroyed, output), 1));
                int points = log.m_subLogPoints != null ? log.m_subLogPoints.Length : 0;
                // Sub-logs start at depth 1 here, so a log source gets at most three sub-log
                // levels.
                if (log.m_subLogPrefab && points > 0) AppendLog(log.m_subLogPrefab, points, 1, output, levels);
            }
            else if (source is Destructible destructible)
            {
                DropOnDestroyed drop = destructible.GetComponent<DropOnDestroyed>();
                // A destructible without DropOnDestroyed, or a component of any other type, leaves
                // levels empty for ChainYield.
                if (drop) levels.Add(new TreeChainLevel(Facts(drop.m_dropWhenDestroyed, output), 1));
            }
            float value = TreeChoiceRules.ChainYield(levels);
            // The cache is emptied all at once when it holds more than 512 entries.
            if (cache.Count > 512) cache.Clear();
            cache[key] = value;
            return value;
        }
    }
}
