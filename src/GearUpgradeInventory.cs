/*
 * Checks upgrade recipes, totals their ingredient costs and performs one in-place upgrade of a
 * single inventory item. Usable and Costs judge a recipe and sum its amounts per ingredient
 * prefab; Have and QualityGroup measure ingredient stacks grouped by quality. Upgrade confirms
 * every cost can be met, removes the item, takes each ingredient from one quality group, and adds
 * a fresh copy of the recipe output at the next quality in the old grid cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

        internal static class GearUpgradeInventory
        {
            /// <summary>
            /// Upper bound on the resource entries Usable accepts and on the distinct costs Upgrade
            /// accepts.
            /// </summary>
            internal const int MaximumRequirements = 32;

            /// <summary>
            /// Items are identified by the object name of their drop prefab; an item with no drop
            /// prefab gets an empty string.
            /// </summary>
            internal static string Prefab(ItemDrop.ItemData item) =>
                item.m_dropPrefab ? item.m_dropPrefab.name : "";

            /// <summary>
            /// A recipe qualifies only for a single, unstackable, non-quest, non-DLC item whose
            /// prefab is the recipe output, when it is enabled, makes one item, needs every
            /// ingredient rather than any one, and has 1 to 32 resource entries, none null.
            /// </summary>
            internal static bool Usable(Recipe recipe, ItemDrop.ItemData item) =>
                item?.m_shared != null && recipe && recipe.m_enabled &&
                !recipe.m_requireOnlyOneIngredient && recipe.m_item &&
                recipe.m_item.gameObject.name == Prefab(item) && recipe.m_amount == 1 &&
                item.m_shared.m_maxStackSize == 1 && !item.m_shared.m_questItem &&
                string.IsNullOrEmpty(item.m_shared.m_dlc) && recipe.m_resources != null &&
                recipe.m_resources.Length >= 1 && recipe.m_resources.Length <= MaximumRequirements &&
                recipe.m_resources.All(r => r != null);

            /// <summary>
            /// Sums what each resource asks at the given quality per ingredient prefab, keeping
            /// first-seen order; entries with no item, marked as upgrader resources, or with an
            /// amount of 0 or less are skipped. Two entries for the same prefab at 5 and 3 become
            /// one entry of 8.
            /// </summary>
            internal static List<KeyValuePair<string, int>> Costs(Recipe recipe, int quality)
            {
                var result = new List<KeyValuePair<string, int>>();
                foreach (var cost in recipe.m_resources)
                {
                    if (cost == null || !cost.m_resItem || cost.m_upgraderResource) continue;
                    int amount = cost.GetAmount(quality);
                    if (amount <= 0) continue;
                    string prefab = cost.m_resItem.gameObject.name;
                    int existing = result.FindIndex(c => c.Key == prefab);
                    if (existing >= 0)
                        result[existing] = new KeyValuePair<string, int>(prefab, result[existing].Value + amount);
                    else result.Add(new KeyValuePair<string, int>(prefab, amount));
                }
                return result;
            }

            /// <summary>
            /// Adds to EconomyInventory's rule a quality range of 1 to 64 and an item world level
            /// no lower than the current game world level.
            /// </summary>
            private static bool Eligible(ItemDrop.ItemData item) =>
                EconomyInventory.Eligible(item) && item.m_quality >= 1 && item.m_quality <= 64 &&
                item.m_worldLevel >= Game.m_worldLevel;

            /// <summary>
            /// Totals eligible stacks of the prefab per quality and returns the largest
            /// single-quality total, not the sum: 4 at quality 1 and 3 at quality 2 give 4. The
            /// except item is left out of the count.
            /// </summary>
            internal static int Have(Inventory inventory, string prefab, ItemDrop.ItemData except)
            {
                var stacks = new Dictionary<int, int>();
                foreach (var item in inventory.GetAllItems())
                {
                    if (item?.m_shared == null || item == except || !Eligible(item) ||
                        Prefab(item) != prefab) continue;
                    stacks[item.m_quality] = stacks.TryGetValue(item.m_quality, out int have)
                        ? have + item.m_stack : item.m_stack;
                }
                int result = 0;
                foreach (int stack in stacks.Values)
                    if (stack > result) result = stack;
                return result;
            }

            /// <summary>
            /// Returns the lowest quality whose eligible stacks together cover amount, or 0 when
            /// none does; sums use long so large stacks cannot overflow. Needing 5 with 3 at
            /// quality 1 and 6 at quality 2 gives 2.
            /// </summary>
            private static int QualityGroup(Inventory inventory, string prefab, int amount, ItemDrop.ItemData except)
            {
                return inventory.GetAllItems()
                    .Where(i => i?.m_shared != null && i != except && Eligible(i) && Prefab(i) == prefab)
                    .GroupBy(i => i.m_quality)
                    .OrderBy(g => g.Key)
                    .FirstOrDefault(g => g.Sum(i => (long)i.m_stack) >= amount)?.Key ?? 0;
            }

            /// <summary>
            /// True when any carried item flagged as cheated, at the current world level or above,
            /// shares its shared name with one of the recipe's resource items.
            /// </summary>
            private static bool Cheated(Inventory inventory, Recipe recipe)
            {
                foreach (var item in inventory.GetAllItems())
                    if (item?.m_shared != null && item.m_cheated && item.m_worldLevel >= Game.m_worldLevel)
                        foreach (var cost in recipe.m_resources)
                            if (cost != null && cost.m_resItem && cost.m_resItem.m_itemData?.m_shared != null &&
                                cost.m_resItem.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
                return false;
            }

            /// <summary>
            /// Needs an index inside the inventory list, a nonzero crafter, and an item that is
            /// unequipped, a single stack and accepted by Usable; quality stays 0 on every false
            /// return.
            /// </summary>
            internal static bool Upgrade(Inventory inventory, int index, Recipe recipe, long crafter,
                string name, bool stationCheated, out int quality)
            {
                quality = 0;
                var all = inventory.GetAllItems();
                if (index < 0 || index >= all.Count || crafter == 0L) return false;
                ItemDrop.ItemData item = all[index];
                if (item?.m_shared == null || item.m_equipped || item.m_stack != 1 || !Usable(recipe, item))
                    return false;
                int next = item.m_quality + 1;
                // The next level must stay within the item's own maximum quality and the cap of 64
                // that Eligible also uses.
                if (item.m_quality < 1 || next > item.m_shared.m_maxQuality || next > 64) return false;
                var costs = Costs(recipe, next);
                string own = Prefab(item);
                if (costs.Count == 0 || costs.Count > MaximumRequirements ||
                    costs.Any(c => c.Key == own)) return false;

                // The whole recipe is checked before anything is removed.
                var picks = new List<KeyValuePair<string, int>>();
                var qualities = new List<int>();
                foreach (var cost in costs)
                {
                    // Passing item as except keeps the gear from counting toward its own
                    // ingredients; the chosen quality is remembered so removal later takes from
                    // that group only.
                    int source = QualityGroup(inventory, cost.Key, cost.Value, item);
                    if (source == 0) return false;
                    picks.Add(cost);
                    qualities.Add(source);
                }

                // Grid position and variant are saved before removal so the new item takes the
                // same cell and look.
                var position = item.m_gridPos;
                int variant = item.m_variant;
                if (!inventory.RemoveItem(item)) return false;
                // The new item is flagged as cheated when the station was flagged or a cheated
                // item matching a recipe resource is carried.
                bool disclosed = stationCheated || Cheated(inventory, recipe);
                for (int c = 0; c < picks.Count; c++)
                {
                    int left = picks[c].Value;
                    // ToArray copies the matching packs before RemoveItem changes the inventory
                    // inside the loop; only packs at the quality chosen earlier are taken.
                    foreach (var pack in inventory.GetAllItems().Where(i =>
                        i?.m_shared != null && Eligible(i) && Prefab(i) == picks[c].Key &&
                        i.m_quality == qualities[c]).ToArray())
                    {
                        int used = Math.Min(left, pack.m_stack);
                        if (used > 0 && !inventory.RemoveItem(pack, used)) return false;
                        left -= used;
                        if (left == 0) break;
                    }
                    if (left != 0) return false;
                }

                var upgradedResource = recipe.m_item;
                if (upgradedResource == null || upgradedResource.m_itemData == null) return false;
                // The new item is cloned from the recipe output's template, so only variant,
                // position, crafter and the cheated flag come from this upgrade; durability is
                // read after m_quality is set, so it reflects the new quality.
                var reference = upgradedResource.m_itemData.Clone();
                if (reference == null) return false;
                reference.m_dropPrefab = upgradedResource.gameObject;
                reference.m_stack = 1;
                reference.m_quality = next;
                reference.m_variant = variant;
                reference.m_worldLevel = Game.m_worldLevel;
                reference.m_equipped = false;
                reference.m_crafterID = crafter;
                reference.m_crafterName = name;
                reference.m_cheated = disclosed;
                reference.m_durability = reference.GetMaxDurability();
                // A non-finite or negative durability, or a failed add at the saved position, ends
                // with false.
                if (!EconomyRules.Finite(reference.m_durability) || reference.m_durability < 0f ||
                    !inventory.AddItem(reference, position))
                    return false;
                // quality is set only once the new item has been added.
                quality = next;
                return true;
            }
        }
