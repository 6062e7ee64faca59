/*
 * Builds the readiness item catalog from the game's ObjectDB and caches it. Current reuses the
 * cached catalog while the ObjectDB instance and its item count are unchanged, and otherwise
 * rebuilds it. It returns null when there is no database, the database is empty, or the build
 * throws. The build walks prefabs in ordinal name order, skips null prefabs and those without item
 * data, and classifies each through TryClassify. It stops once 2048 entries are kept and notes
 * whether any health or stamina potions were seen. TryClassify turns engine item data into a shape
 * with kind-specific numbers and leaves the final accept-or-reject to ReadinessItemClassifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// The game's item database as the prepare handler's knowledge, entries
    /// classified on the engine's own vocabulary. Rebuilt whenever the ObjectDB
    /// or its item count changes.
    internal sealed class ReadinessItemCatalogLive : IReadinessItemCatalog
    {
        /// <summary>
        /// The cap counts kept entries only, so skipped prefabs use no room. Because prefabs are
        /// taken in name order, the entries kept are the first names that classify.
        /// </summary>
        internal const int MaximumItems = 2048;

        /// <summary>
        /// One static catalog shared by every caller. A rebuild replaces it.
        /// </summary>
        private static ReadinessItemCatalogLive cached;

        private readonly ObjectDB db;
        private readonly int count;
        private readonly List<ReadinessItemInfo> items = new List<ReadinessItemInfo>();

        public IReadOnlyList<ReadinessItemInfo> Items => items;

        internal bool HealthPotionsExist { get; private set; }

        internal bool StaminaPotionsExist { get; private set; }

        internal static ReadinessItemCatalogLive Current()
        {
            ObjectDB db = ObjectDB.instance;
            // The negation uses Unity's object test, so a destroyed ObjectDB counts as missing.
            if (!db || db.m_items == null || db.m_items.Count == 0)
            {
                return null;
            }

            // Staleness is judged only by instance identity and item count. A changed entry that
            // leaves the count the same keeps the existing catalog.
            if (cached != null && cached.db == db && cached.count == db.m_items.Count)
            {
                return cached;
            }

            try
            {
                cached = new ReadinessItemCatalogLive(db);
            }
            catch (Exception)
            {
                // A failed build clears the cache, so the next call tries again rather than
                // serving the previous catalog.
                cached = null;
            }

            return cached;
        }

        private ReadinessItemCatalogLive(ObjectDB db)
        {
            this.db = db;
            // The count covers the whole item list, including null prefabs, to match the
            // comparison made in Current.
            count = db.m_items.Count;

            // Ordinal sorting makes the entry order, and so which items survive the cap,
            // independent of database order and culture.
            foreach (GameObject prefab in db.m_items
                .Where(p => p)
                .OrderBy(p => p.name, StringComparer.Ordinal))
            {
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (!drop || drop.m_itemData?.m_shared == null)
                {
                    continue;
                }

                if (items.Count >= MaximumItems)
                {
                    // This returns rather than continues: reaching the cap ends the whole build.
                    return;
                }

                ReadinessItemInfo info;
                if (!TryClassify(drop.m_itemData, prefab.name, out info))
                {
                    continue;
                }

                items.Add(info);
                // The potion flags are only ever set to true during the build.
                if (info.Role == ReadinessItemRole.HealthPotion)
                {
                    HealthPotionsExist = true;
                }

                if (info.Role == ReadinessItemRole.StaminaPotion)
                {
                    StaminaPotionsExist = true;
                }
            }
        }

        /// <summary>
        /// The left-handed two-hander becomes TwoHanded, both ammo types become Ammo, and any type
        /// not listed becomes Other.
        /// </summary>
        private static ReadinessItemKind KindOf(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    return ReadinessItemKind.OneHanded;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return ReadinessItemKind.TwoHanded;
                case ItemDrop.ItemData.ItemType.Bow:
                    return ReadinessItemKind.Bow;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return ReadinessItemKind.Ammo;
                case ItemDrop.ItemData.ItemType.Chest:
                    return ReadinessItemKind.Chest;
                case ItemDrop.ItemData.ItemType.Legs:
                    return ReadinessItemKind.Legs;
                case ItemDrop.ItemData.ItemType.Helmet:
                    return ReadinessItemKind.Helmet;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return ReadinessItemKind.Shoulder;
                case ItemDrop.ItemData.ItemType.Shield:
                    return ReadinessItemKind.Shield;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return ReadinessItemKind.Consumable;
                default:
                    return ReadinessItemKind.Other;
            }
        }

        internal static bool TryClassify(
            ItemDrop.ItemData item,
            string prefab,
            out ReadinessItemInfo info)
        {
            // The out parameter is assigned before the first return, so a rejected item still
            // yields an empty info.
            info = new ReadinessItemInfo();
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared == null)
            {
                return false;
            }

            ReadinessItemKind kind = KindOf(shared.m_itemType);
            // Short-circuiting means CompanionGear.SupportedAttack runs only for one-handed,
            // two-handed and bow items. Every other kind gets AttackSupported false.
            ReadinessItemShape shape = new ReadinessItemShape
            {
                Prefab = prefab,
                Kind = kind,
                Skill = shared.m_skillType.ToString(),
                Quest = shared.m_questItem,
                Dlc = !string.IsNullOrEmpty(shared.m_dlc),
                AmmoType = shared.m_ammoType ?? "",
                AttackSupported =
                    (kind == ReadinessItemKind.OneHanded ||
                     kind == ReadinessItemKind.TwoHanded ||
                     kind == ReadinessItemKind.Bow) &&
                    CompanionGear.SupportedAttack(item)
            };

            // Only one group of numbers is filled, chosen by kind. Other items carry just the
            // common fields set above.
            switch (kind)
            {
                case ReadinessItemKind.OneHanded:
                case ReadinessItemKind.TwoHanded:
                case ReadinessItemKind.Bow:
                case ReadinessItemKind.Ammo:
                    shape.Damage = CompanionGear.CombatDamage(item.GetDamage());
                    break;
                case ReadinessItemKind.Chest:
                case ReadinessItemKind.Legs:
                case ReadinessItemKind.Helmet:
                case ReadinessItemKind.Shoulder:
                    shape.Armor = item.GetArmor();
                    break;
                case ReadinessItemKind.Shield:
                    // Block power is read with an argument of 0.
                    shape.BlockPower = item.GetBlockPower(0F);
                    break;
                case ReadinessItemKind.Consumable:
                    shape.Food = shared.m_food;
                    shape.FoodStamina = shared.m_foodStamina;
                    shape.FoodBurnSeconds = shared.m_foodBurnTime;
                    // Set when eating the item applies a Rested or Cozy effect.
                    shape.NeedsPlayerEffect =
                        shared.m_consumeStatusEffect is SE_Rested ||
                        shared.m_consumeStatusEffect is SE_Cozy;
                    // The health and stamina amounts are filled only when the consume effect is an
                    // SE_Stats. Otherwise they keep their default values.
                    if (shared.m_consumeStatusEffect is SE_Stats effect)
                    {
                        shape.HealthUpFront = effect.m_healthUpFront;
                        shape.HealthOverTime = effect.m_healthOverTime;
                        shape.StaminaUpFront = effect.m_staminaUpFront;
                        shape.StaminaOverTime = effect.m_staminaOverTime;
                    }

                    break;
            }

            // The classifier makes the final call on the shape. A false result keeps this prefab
            // out of the catalog.
            return ReadinessItemClassifier.TryClassify(shape, out info);
        }
    }
}
