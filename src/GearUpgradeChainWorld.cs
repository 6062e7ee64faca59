/*
 * Builds the read-only facts for one step of a companion's gear upgrade chain, names that step,
 * counts carried copies and picks a reason text when a step is blocked. Facts asks
 * CompanionEconomy for the upgrade target and recipe, reads the station requirement and ingredient
 * costs through GearUpgradeInventory, and counts carried copies of the prefab. Blocker parses an
 * upgrade id and reuses Facts to choose its reason.
 */
using System;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

        // Reads the facts of the companion's next gear upgrade step without changing its gear.
        internal static class GearUpgradeChainWorld
        {
            internal static GearUpgradeFacts Facts(CompanionEconomy economy, CompanionHumanoid body, string prefab, int quality)
            {
                // quality is the level the step reaches, so anything below 2 cannot be an upgrade
                // of an existing item; null is also returned while the object database is not
                // loaded.
                if (economy == null || body == null || quality < 2 || !ObjectDB.instance) return null;
                int maximum;
                Recipe recipe;
                ItemDrop.ItemData item = economy.UpgradeTarget(prefab, out maximum, out recipe);
                // The step matches only when it raises the target by exactly one level: an item at
                // quality 2 fits quality 3 and no other value.
                if (item == null || recipe == null || item.m_quality + 1 != quality)
                    return null;
                // Items that have no equipment slot are not part of the chain.
                if (!CompanionLogistics.SlotOf(item).HasValue)
                    return null;

                // An empty station name with level 0 stands for a recipe that needs no station.
                string station = "";
                int stationLevel = 0, stationLimit = 0;
                CraftingStation stationReference = recipe.GetRequiredStation(quality);
                if (stationReference)
                {
                    station = "cs:" + stationReference.m_name;
                    stationLevel = recipe.GetRequiredStationLevel(quality);
                    // UpgradeStation fills stationLimit through its out parameter; its return
                    // value is not used here.
                    economy.UpgradeStation(stationReference, stationLevel, out stationLimit);
                }
                var costs = GearUpgradeInventory.Costs(recipe, quality)
                    .Select(c => new ProgressionIngredient(c.Key, c.Value)).ToList();
                int held = 0;
                foreach (var pack in body.GetInventory().GetAllItems())
                    if (pack?.m_shared != null && GearUpgradeInventory.Prefab(pack) == prefab) held++;

                var facts = new GearUpgradeFacts(prefab, item.m_quality, item.m_shared.m_maxQuality,
                    station, stationLevel, stationLimit, costs, item.m_equipped, Math.Max(1, held));
                // Facts that GearUpgradeFacts reports as not valid are returned as null, the same
                // as a failed lookup.
                return facts.Valid ? facts : null;
            }

            /// <summary>
            /// Counts item entries, not stack sizes, of the prefab at the given quality or higher:
            /// copies at qualities 2, 3 and 4 with quality 3 give 2.
            /// </summary>
            internal static int Held(CompanionHumanoid body, string prefab, int quality)
            {
                int result = 0;
                foreach (var item in body.GetInventory().GetAllItems())
                    if (item?.m_shared != null && item.m_quality >= quality &&
                        GearUpgradeInventory.Prefab(item) == prefab)
                        result++;
                return result;
            }

            internal static string Name(ObjectDbRecipeCatalog catalog, string prefab, int quality) =>
                CompanionEconomy.UpgradeText("gear.upgrade.chainname",
                    catalog != null ? catalog.DisplayName(prefab) : prefab, quality);

            /// <summary>
            /// Returns null both for an id that does not parse and for a step with nothing blocking
            /// it; a reason comes only when no facts can be built (Item) or the facts say the item
            /// is not used (Unused).
            /// </summary>
            internal static string Blocker(CompanionEconomy economy, CompanionHumanoid body,
                string upgradeId)
            {
                if (!GearUpgradeChain.TryParse(upgradeId, out string prefab, out int quality))
                    return null;
                var facts = Facts(economy, body, prefab, quality);
                if (facts == null) return CompanionEconomy.UpgradeWhy(GearUpgradeWhy.Item);
                if (!facts.Used) return CompanionEconomy.UpgradeWhy(GearUpgradeWhy.Unused);
                return null;
            }
        }
