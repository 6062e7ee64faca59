/*
 * Crafts a recipe's output directly inside an inventory. Stage yields a copy of the inventory with
 * its m_temoraryInventory flag set. Craft checks the recipe with RecipeUsable and uses Quality to
 * pick one quality level per ingredient. It then removes the chosen stacks and adds the output
 * split into stacks no larger than the maximum stack size. It reports through its out parameters
 * the costs it paid and the units it produced. Ledger lists an inventory's stacks as plain
 * records.
 */
namespace Altarex.Valheim.LivingCompanion;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

internal static class RecipeCraftInventory
{
    /// <summary>
    /// Looked up once by name through reflection; it is null when Inventory has no field of that
    /// name, and Stage then refuses to work.
    /// </summary>
    private static readonly FieldInfo TemporaryInventory = AccessTools.Field(typeof(Inventory), "m_temoraryInventory");

    /// <summary>
    /// One record per item, in GetAllItems order; stacks of the same prefab and quality are not
    /// merged.
    /// </summary>
    internal static StationCraftStack[] Ledger(Inventory inventory) => [.. inventory.GetAllItems().Select(i => new StationCraftStack(EconomyInventory.Prefab(i), i.m_quality, i.m_stack))];

    /// <summary>
    /// Returns null when the flag field is missing or is not a bool, so callers must handle a null
    /// inventory.
    /// </summary>
    internal static Inventory Stage(Inventory inventory)
    {
        if (TemporaryInventory == null || TemporaryInventory.FieldType != typeof(bool)) return null;
        Inventory result = EconomyInventory.Copy(inventory);
        TemporaryInventory.SetValue(result, true);
        return result;
    }

    internal static bool RecipeUsable(Recipe recipe, string output)
    {
        // Output must match the recipe item's object name exactly. The amount must be 1 to 65535,
        // and there must be 1 to 32 resource entries.
        if (!recipe || !recipe.m_enabled || recipe.m_noCraftOnlyUpgrade || !recipe.m_item || recipe.m_item.gameObject.name != output || recipe.m_item.m_itemData.m_shared.m_questItem || !string.IsNullOrEmpty(recipe.m_item.m_itemData.m_shared.m_dlc) || recipe.m_amount < 1 || recipe.m_amount > ushort.MaxValue || recipe.m_resources == null || recipe.m_resources.Length < 1 || recipe.m_resources.Length > 32) return false;
        return recipe.m_resources.All(r => r != null);
    }

    internal static bool Craft(Inventory inventory, Recipe recipe, long crafter, string name, bool stationCheated, out StationCraftCost[] costs, out int units)
    {
        // Outputs are set before any check, so every false return leaves empty costs and zero
        // units.
        costs = [];
        units = 0;
        if (!RecipeUsable(recipe, recipe.m_item ? recipe.m_item.gameObject.name : "") || inventory.GetAllItems().Count > 512 || crafter == 0) return false;
        // GetAmount(1) is the amount for a quality-1 craft; upgrade-only resources and zero
        // amounts are dropped.
        Piece.Requirement[] requirements = recipe.m_resources.Where(r => r.m_resItem && !r.m_upgraderResource && r.GetAmount(1) > 0).ToArray();
        if (requirements.Length == 0) return false;
        List<StationCraftCost> selected = [];
        int bonusAmount = 0;
        // Only the first requirement in recipe order that some single quality level can cover is
        // paid. Its extra amount and quality feed AlternativeOutput.
        if (recipe.m_requireOnlyOneIngredient)
        {
            foreach (Piece.Requirement requirement in requirements)
            {
                string prefab = requirement.m_resItem.gameObject.name;
                int amount = requirement.GetAmount(1);
                int quality = Quality(inventory, prefab, amount);
                if (quality == 0) continue;
                selected.Add(new StationCraftCost(prefab, amount, quality));
                bonusAmount = requirement.m_extraAmountOnlyOneIngredient;
                break;
            }
            if (selected.Count == 0) return false;
            units = StationCraftRules.AlternativeOutput(recipe.m_amount, selected[0].Quality, recipe.m_qualityResultAmountMultiplier, bonusAmount);
        }
        else
        {
            // Requirements for the same prefab are summed: Wood 5 and Wood 3 become one cost of 8.
            // The ordinal name order keeps the costs order stable.
            foreach (IGrouping<string, Piece.Requirement> group in requirements.GroupBy(r => r.m_resItem.gameObject.name).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                long amount = group.Sum(r => r.GetAmount(1));
                if (amount < 1 || amount > ushort.MaxValue) return false;
                // Quality is the lowest level whose stacks together cover the amount. For Wood at
                // q1 ×3 and q2 ×10, needing 8, q1 falls short, so the result is q2.
                int quality = Quality(inventory, group.Key, (int)amount);
                if (quality == 0) return false;
                selected.Add(new StationCraftCost(group.Key, (int)amount, quality));
            }
            units = recipe.m_amount;
        }
        if (units < 1 || units > ushort.MaxValue || selected.Count > 32) return false;
        // Cheated status is checked against all recipe resources, not only the selected ones.
        bool cheated = stationCheated || inventory.ItemCheated(recipe.m_resources, -1, true);
        foreach (StationCraftCost cost in selected)
        {
            int remaining = cost.Amount;
            // ToArray snapshots the matches because RemoveItem changes the list while it is
            // walked.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => Eligible(i) && EconomyInventory.Prefab(i) == cost.Item && i.m_quality == cost.Quality).ToArray())
            {
                int take = Math.Min(remaining, item.m_stack);
                if (take > 0 && !inventory.RemoveItem(item, take)) return false;
                remaining -= take;
                if (remaining == 0) break;
            }
            if (remaining != 0) return false;
        }
        ItemDrop drop = recipe.m_item;
        if (drop == null || drop.m_itemData == null) return false;
        // The clone is reset to a fresh single item at quality 1, tagged with the crafter and the
        // current world level, and given full durability.
        ItemDrop.ItemData template = drop.m_itemData.Clone();
        if (template == null) return false;
        template.m_dropPrefab = drop.gameObject;
        template.m_stack = 1;
        template.m_quality = 1;
        template.m_variant = 0;
        template.m_worldLevel = Game.m_worldLevel;
        template.m_equipped = false;
        template.m_crafterID = crafter;
        template.m_crafterName = name;
        template.m_durability = template.GetMaxDurability();
        template.m_cheated = cheated;
        if (!EconomyRules.Finite(template.m_durability) || template.m_durability < 0) return false;
        int maximum = template.m_shared.m_maxStackSize;
        if (maximum < 1 || maximum > ushort.MaxValue || EconomyInventory.Capacity(inventory, template) < units) return false;
        int outputRemaining = units;
        // Units are split by stack size: 25 units with a maximum of 10 are added as stacks of 10,
        // 10 and 5.
        while (outputRemaining > 0)
        {
            ItemDrop.ItemData output = template.Clone();
            output.m_stack = Math.Min(outputRemaining, maximum);
            if (!inventory.CanAddItem(output, output.m_stack) || !inventory.AddItem(output)) return false;
            outputRemaining -= Math.Min(outputRemaining, maximum);
        }
        costs = [.. selected];
        return true;
    }

    /// <summary>
    /// Items from a lower world level than the current game's are ignored as ingredients.
    /// </summary>
    private static bool Eligible(ItemDrop.ItemData item) => EconomyInventory.Eligible(item) && item.m_quality >= 1 && item.m_quality <= 64 && item.m_stack <= 65535 && item.m_worldLevel >= Game.m_worldLevel;
    private static int Quality(Inventory inventory, string prefab, int amount)
    {
        if (amount < 1 || amount > ushort.MaxValue) return 0;
        // Stacks are summed as long, so large totals cannot overflow before the comparison.
        return inventory.GetAllItems().Where(i => Eligible(i) && EconomyInventory.Prefab(i) == prefab).GroupBy(i => i.m_quality).OrderBy(g => g.Key).FirstOrDefault(g => g.Sum(i => (long)i.m_stack) >= amount)?.Key ?? 0;
    }
}
