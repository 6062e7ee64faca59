using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI
    {
        // Reads stock, permitted chests, and held tools for the chooser in one scan.
        private void AutoWorkReadStock(ref AutoWorkFacts f)
        {
            GatherLimitTable table = GatherLimitSettings.Table;
            // The limit sets the target: a chest holds no more than it, so "stock up to the chest"
            // and "stock up to the limit" have to be the same number.
            f.WoodTarget = AutoWorkTarget(AutoWorkSettings.WoodTarget, table.LimitOf("Wood"));
            f.StoneTarget = AutoWorkTarget(AutoWorkSettings.StoneTarget, table.LimitOf("Stone"));
            GatherStock wood = GatherLimitRuntime.ReadStock(body, GatherLimitItems.PrefabsOf("Wood"), out _);
            GatherStock stone = GatherLimitRuntime.ReadStock(body, GatherLimitItems.PrefabsOf("Stone"), out _);
            // The long totals are clamped into int range.
            f.WoodStock = (int)Math.Min(int.MaxValue, wood.Total);
            // The stock counts as known only when no part of the read was unknown.
            f.WoodStockKnown = !wood.HasUnknown;
            f.PackWood = (int)Math.Min(int.MaxValue, wood.Carry);
            f.StoneStock = (int)Math.Min(int.MaxValue, stone.Total);
            f.StoneStockKnown = !stone.HasUnknown;
            f.PackStone = (int)Math.Min(int.MaxValue, stone.Carry);
            if ((f.Rights & AutoWorkRights.Cooking) != 0)
            {
                AutoWorkReadFood(ref f);
            }
            if ((f.Rights & AutoWorkRights.Economy) != 0 && FishingSettings.Enabled)
            {
                AutoWorkReadFish(ref f);
            }
            CollectPlan autoCollect = (f.Rights & AutoWorkRights.Economy) != 0 && AutoWorkSettings.BaseRounds ? AutoWorkReadCollect(ref f) : null;
            var economyAllowsChestDeposit = GetComponent<CompanionEconomy>();
            if ((f.Rights & AutoWorkRights.BaseUpkeep) != 0 && autoProductItem.Length > 0)
            {
                // Capped at the remembered units, so 7 in the pack with 5 remembered gives 5. None
                // left forgets the product.
                f.PackProducts = Math.Min(EconomyInventory.Count(body.GetInventory(), autoProductItem), autoProductUnits);
                if (f.PackProducts < 1)
                {
                    autoProductItem = "";
                    autoProductUnits = 0;
                }
            }
            // Materials leave only for a permitted household chest near the base.
            if (economyAllowsChestDeposit != null && GatherLimitRuntime.TryBase(body, out Vector3 baseHome))
            {
                // One permitted-chest report covers every material read below.
                List<string> depositPrefabs = new List<string> { "Wood", "Stone" };
                if (f.FishingEnabled)
                {
                    depositPrefabs.AddRange(CompanionFishing.FishPrefabs());
                }
                if (f.PackProducts > 0)
                {
                    depositPrefabs.Add(autoProductItem);
                }
                if (autoCollect != null)
                {
                    depositPrefabs.AddRange(autoCollect.Expected.Keys);
                }
                // One chest report serves every lookup below.
                List<HaulChest> depositChests = economyAllowsChestDeposit.HaulObserveChests(depositPrefabs);
                f.WoodChest = AutoWorkChest(economyAllowsChestDeposit, depositChests, "Wood", baseHome);
                f.StoneChest = AutoWorkChest(economyAllowsChestDeposit, depositChests, "Stone", baseHome);
                if (f.FishingEnabled)
                {
                    // Any species the hold is carrying can have somewhere to go.
                    foreach (string fishPrefab in CompanionFishing.FishPrefabs())
                    {
                        // The first species with an accepting chest is enough.
                        if (AutoWorkChest(economyAllowsChestDeposit, depositChests, fishPrefab, baseHome))
                        {
                            f.FishChest = true;
                            break;
                        }
                    }
                }
                // The round's deposit step is chest-bound: something carried needs a chest that takes it.
                f.DepositChest = f.PackWood > 0 && f.WoodChest || f.PackStone > 0 && f.StoneChest
                    || f.PackFish > 0 && f.FishChest
                    || f.PackProducts > 0 && AutoWorkChest(economyAllowsChestDeposit, depositChests, autoProductItem, baseHome);
                if (autoCollect != null && GatherLimitSettings.LogisticsEnabled)
                {
                    f.CollectChest = AutoWorkCollectChest(economyAllowsChestDeposit, depositChests, autoCollect.Expected, baseHome);
                }
                if (autoCollect != null)
                {
                    autoCollectLine += "; a permitted chest takes it: " + (f.CollectChest ? "yes" : GatherLimitSettings.LogisticsEnabled ? "no" : "no (base logistics is off)");
                }
            }
            if ((f.Rights & AutoWorkRights.BaseUpkeep) != 0)
            {
                AutoWorkReadUpkeep(ref f);
            }
            if ((f.Rights & AutonomousWorkChooser.RightFor(AutoWorkKind.KeepStock)) != 0)
            {
                AutoWorkReadKeepStock(ref f);
            }
            // The repair readback resets every evaluation it does not read.
            autoRepairLine = "";
            // Every bit of the repair-base right must be present, not just one.
            if ((f.Rights & AutonomousWorkChooser.RightFor(AutoWorkKind.RepairBase)) == AutonomousWorkChooser.RightFor(AutoWorkKind.RepairBase) && AutoWorkSettings.BaseRepair)
            {
                AutoWorkReadRepair(ref f);
            }
            var heldTools = NativeResourceLive.HeldTools(body.GetInventory());
            f.WoodTool = heldTools.Any(t => t.Skill == NativeToolSkill.Axes && t.Usable);
            // Resource owns the requirement and current held tier; this chooser consumes the answer.
            if (NativeResourceLive.TryGet(out NativeResourceIndex nativeResource))
            {
                NativeResourcePlan stonePlan = nativeResource.Plan("Stone");
                // A known plan that is not a harvest needs no tool gate. Without the index,
                // StoneTool keeps its initial value.
                f.StoneTool = stonePlan.Known && (!stonePlan.IsHarvest || nativeResource.Gate("Stone", heldTools).Allowed);
            }
            foreach (ItemDrop.ItemData gear in body.GetInventory().GetAllItems())
            {
                // Items without durability, quest items and broken items never count as worn
                // tools.
                if (gear?.m_shared == null || !gear.m_shared.m_useDurability || gear.m_shared.m_questItem || gear.m_durability <= 0f)
                {
                    continue;
                }
                if (gear.m_shared.m_skillType != Skills.SkillType.Axes && gear.m_shared.m_skillType != Skills.SkillType.Pickaxes)
                {
                    continue; // a tool is Axes or Pickaxes; anything else is never one
                }
                // Worn at or below a fifth of its durability, and repairable as worn.
                if (gear.GetDurabilityPercentage() <= 0.2f && RepairItemOps.Worn(gear))
                {
                    f.ToolWorn = true;
                    break;
                }
            }
        }
    }
}
