/*
 * Builds one line of tool advice for axe or pickaxe skills. It measures the horizontal distance to
 * the base and gets chest candidates from CompanionEconomy. ToolFetchRules then picks a candidate
 * and decides the verdict. The result is chest advice naming the item, a too-far line with the
 * range, or an empty string; any exception also gives an empty string.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Совет напарника о нужном инструменте: в каком сундуке дома его взять
    /// или что дом слишком далеко.
    /// </summary>
    internal static class ToolFetchAdvisor
    {
        internal static string Line(CompanionHumanoid body, Skills.SkillType skill, int tier)
        {
            // Only Axes and Pickaxes map to a tool; any other skill gives an empty line.
            var kind = skill == Skills.SkillType.Axes ? ToolKind.Axe
                : skill == Skills.SkillType.Pickaxes ? ToolKind.Pickaxe : ToolKind.None;
            if (kind == ToolKind.None || body == null)
            {
                return "";
            }

            try
            {
                var range = GatherLimitSettings.HomeTripRange;
                var haveBase = GatherLimitRuntime.TryBase(body, out var basePosition);
                var myPosition = body.transform.position;
                // Distance on the x/z plane is computed in double. Without a base it is NaN, and
                // Decide is told there is no base.
                float distance = haveBase
                    ? (float)Math.Sqrt((double)(myPosition.x - basePosition.x) * (myPosition.x - basePosition.x)
                        + (double)(myPosition.z - basePosition.z) * (myPosition.z - basePosition.z))
                    : float.NaN;

                var economy = body.GetComponent<CompanionEconomy>();
                // Without a base or an economy component the candidate list is empty, so Choose
                // has nothing to return.
                var candidates = haveBase && economy != null
                    ? economy.ToolFetchCandidates(basePosition, myPosition, kind)
                    : new List<ToolCandidate>();
                var need = new ToolNeed(kind, tier);
                var chosen = ToolFetchRules.Choose(candidates, in need, range);
                // The first argument is the literal false; chosen >= 0 tells Decide whether a
                // candidate exists.
                var verdict = ToolFetchRules.Decide(false, haveBase, distance, range,
                    chosen >= 0);
                var name = kind == ToolKind.Axe
                    ? GatherLimitRuntime.T("toolfetch.name.axe")
                    : GatherLimitRuntime.T("toolfetch.name.pickaxe");

                // Fetch indexes candidates with chosen, so it relies on Choose having returned a
                // valid index.
                if (verdict == ToolFetchVerdict.Fetch)
                {
                    return GatherLimitRuntime.T("toolfetch.advice.chest",
                        ItemName(candidates[chosen].Prefab));
                }

                // The range is formatted with no decimals, so 150.6 prints as 151.
                return verdict == ToolFetchVerdict.FarFromHome
                    ? GatherLimitRuntime.T("toolfetch.far", name,
                        range.ToString("0", CultureInfo.InvariantCulture))
                    : "";
            }
            catch (Exception) // намеренно: совет — добавка к работе, не преграда
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the localized display name of the prefab's item, or the raw prefab name when
        /// ObjectDB, Localization or the item is missing or a lookup throws.
        /// </summary>
        private static string ItemName(string prefab)
        {
            try
            {
                var item = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
                return item != null && Localization.instance != null
                    ? Localization.instance.Localize(item.m_itemData.m_shared.m_name)
                    : prefab;
            }
            catch (Exception)
            {
                return prefab;
            }
        }
    }
}
