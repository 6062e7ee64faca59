/*
 * Turns a full companion pack into a GatherJunkRules plan and carries it out. Each inventory item
 * with a drop prefab becomes a JunkItem for GatherJunkRules.Decide and is also filed by prefab
 * name, so the plan can then be applied to the real stacks. Decide receives the junk setting, the
 * full-pack test, the default never-discard list (parsed anew on each call) and the gathered
 * prefab as the only keep key. Units are dropped into the world first, and they are removed from
 * the inventory only after that drop succeeds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The game's side of GatherJunkRules: when the pack is full and no chest takes anything,
    /// a few surplus stacks are set down in a pile at the companion's feet. Nothing is destroyed.
    /// </summary>
    internal static class GatherJunkRuntime
    {
        /// <summary>
        /// True when a cleanup dropped something; reason then says what was left in the pile.
        /// gatherPrefab (may be empty) is what is being gathered, and it is always kept.
        /// </summary>
        internal static bool TryCleanup(CompanionHumanoid body, string gatherPrefab, out string reason)
        {
            reason = "";
            // A missing body or inventory returns false with an empty reason.
            Inventory inventory = body != null ? body.GetInventory() : null;
            if (inventory == null) return false;
            var pack = new List<JunkItem>();
            var stacks = new Dictionary<string, List<ItemDrop.ItemData>>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Items without a drop prefab are invisible to the rules and can never be dropped.
                if (item == null || item.m_dropPrefab == null) continue;
                string prefab = item.m_dropPrefab.name;
                pack.Add(new JunkItem(prefab, item.m_stack, KindOf(item), item.m_equipped, item.m_shared.m_weight));
                // One prefab may span several stacks; a planned drop is later drawn from them in
                // inventory order.
                if (!stacks.TryGetValue(prefab, out var list)) stacks[prefab] = list = new List<ItemDrop.ItemData>();
                list.Add(item);
            }
            // Full means no free slot, or total weight at or above the carry limit: 300 of 300
            // counts as full.
            bool packFull = !inventory.HaveEmptySlot() || inventory.GetTotalWeight() >= body.MaxCarryWeight();
            var gatherKeys = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(gatherPrefab)) gatherKeys.Add(gatherPrefab);
            JunkPlan plan = GatherJunkRules.Decide(GatherLimitSettings.JunkEnabled, packFull, false, pack,
                GatherJunkRules.ParseNeverDiscard(GatherJunkRules.DefaultNeverDiscard), gatherKeys);
            // A disabled refusal reports the off text only when the pack is full; with room to
            // spare it falls through to the checks below.
            if (plan.Refusal == JunkRefusal.Disabled && packFull)
            {
                reason = GatherLimitRuntime.T("gather.junk.off");
                return false;
            }
            if (!plan.Any) return false;
            var dropped = new List<string>();
            Vector3 at = body.transform.position + body.transform.forward * 0.5f + Vector3.up * 0.3f;
            foreach (JunkDrop drop in plan.Drops)
            {
                int left = drop.Units;
                foreach (ItemDrop.ItemData item in stacks[drop.Prefab])
                {
                    if (left <= 0) break;
                    // Equipped stacks are never dropped, so fewer units than planned may leave the
                    // pack.
                    if (item.m_equipped) continue;
                    int take = Math.Min(left, item.m_stack);
                    // A null drop leaves the stack whole and moves on to the next stack. Example:
                    // 30 planned over stacks of 20 and 50 takes 20, then 10.
                    if (ItemDrop.DropItem(item, take, at, Quaternion.identity) == null) continue;
                    inventory.RemoveItem(item, take);
                    left -= take;
                }
                // Reports the units actually dropped, so 20 of 30 planned reads "20 " plus the
                // prefab name.
                if (left < drop.Units) dropped.Add((drop.Units - left) + " " + drop.Prefab);
            }
            // Every planned drop failing returns false with an empty reason.
            if (dropped.Count == 0) return false;
            reason = GatherLimitRuntime.T("gather.junk.status", string.Join(", ", dropped));
            return true;
        }

        /// <summary>
        /// The quest flag wins over item type; a consumable with food or food stamina above zero is
        /// Food, and any other consumable is Potion; unlisted types are Other.
        /// </summary>
        private static JunkKind KindOf(ItemDrop.ItemData item)
        {
            if (item.m_shared.m_questItem) return JunkKind.Quest;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material: return JunkKind.Material;
                case ItemDrop.ItemData.ItemType.Trophy: return JunkKind.Trophy;
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch: return JunkKind.Tool;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir: return JunkKind.Weapon;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket: return JunkKind.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return JunkKind.Ammo;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f ? JunkKind.Food : JunkKind.Potion;
                default: return JunkKind.Other;
            }
        }
    }
}
