using System;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The work tab's live lines: what the companion is doing now (under the task switches) and,
    /// for a tool harvest, what it lacks to do it; plus the gather picker's names and its reset.
    /// </summary>
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private float nextWorkTaskRefresh;

        private void RefreshWorkTaskUi()
        {
            CompanionHumanoid body = Panel;
            if (body == null)
            {
                workTaskLine = harvestToolHint = "";
                return;
            }
            // Read twice a second: the lines are status, not controls.
            if (Time.unscaledTime < nextWorkTaskRefresh) return;
            nextWorkTaskRefresh = Time.unscaledTime + 0.5f;
            try
            {
                CompanionAI ai = body.GetComponent<CompanionAI>();
                StatusLine status = ai != null ? ai.CurrentStatusLine : StatusLine.None;
                workTaskLine = status.Empty ? "" : status.Text;
                harvestToolHint = "";
                if (gatherWithTool)
                {
                    // Wood is felled with an axe; every other harvest choice is mined with a pickaxe.
                    Skills.SkillType skill = harvestSelected == "Wood" ? Skills.SkillType.Axes : Skills.SkillType.Pickaxes;
                    int tier = liveIndex != null ? liveIndex.Plan(harvestSelected).MinTier : 0;
                    harvestToolHint = ToolFetchAdvisor.Line(body, skill, tier);
                }
            }
            catch (Exception)
            {
                workTaskLine = harvestToolHint = "";
            }
        }

        /// <summary>A fresh visit starts the gather picker as the window first showed it.</summary>
        private void ResetGatherUi()
        {
            gatherWithTool = false;
            gatherSelected = "Flint";
            harvestSelected = "Wood";
            gatherAmount = "20";
            gatherRadius = "32";
            takeSelectedAmount = "1";
            giveSelectedAmount = "1";
            workTaskLine = harvestToolHint = "";
            nextWorkTaskRefresh = 0f;
            ResetLiveChoices();
        }

        /// <summary>The captions of the pinned gather cards (GatherChoices); any other prefab shows its item name.</summary>
        private string GatherChoiceName(string prefab)
        {
            return prefab switch
            {
                "Raspberry" => L("gather.raspberry", "Малина", "Raspberries"),
                "Stone" => L("gather.stone", "Камень", "Stone"),
                "Flint" => L("gather.flint", "Кремень", "Flint"),
                "Wood" => L("gather.wood", "Подобрать древесину", "Pick up wood"),
                "Ooze" => L("gather.ooze", "Слизь", "Ooze"),
                "Dandelion" => L("gather.dandelion", "Одуванчик", "Dandelion"),
                _ => ResourceDisplayName(prefab)
            };
        }

        /// <summary>The item's name in the game's language, or the prefab name when the game does not know it.</summary>
        private string ResourceDisplayName(string prefab)
        {
            ItemDrop item = CachedItemDrop(prefab);
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return prefab;
            string name = item.m_itemData.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }
    }
}
