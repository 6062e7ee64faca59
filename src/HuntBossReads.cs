/*
 * Reads game data for the hunt logic: drop tables, expected drops per kill, matching ammo, and
 * attack rows that become a boss profile. Drop rows and profiles are cached by prefab name until
 * ClearCaches runs, and empty or null results are cached as well. Attack rows are gathered in one
 * shared scratch list, which each reader clears before and after its use, and are then handed to
 * BossProfileBuilder.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal static class HuntBossReads
{
    /// <summary>
    /// Both caches use ordinal keys, so prefab names differing only in case are stored separately.
    /// </summary>
    static readonly Dictionary<string, HuntDropRow[]> dropRowCache =
        new Dictionary<string, HuntDropRow[]>(StringComparer.Ordinal);
    static readonly Dictionary<string, BossProfile> profileCache =
        new Dictionary<string, BossProfile>(StringComparer.Ordinal);
    /// <summary>
    /// Shared by StrongestHit and ReadProfile; holding rows from one call while the other runs
    /// would mix their results.
    /// </summary>
    static readonly List<BossAttackRow> rowScratch =
        new List<BossAttackRow>(16);

    /// <summary>
    /// Looked up by reflection; when the field is missing or not a bool, LevelNotAmount reports
    /// false.
    /// </summary>
    static readonly FieldInfo levelNotAmountField =
        typeof(CharacterDrop.Drop).GetField("m_levelMultiplierNotAmount", BindingFlags.Public |
                                                                           BindingFlags.Instance);

    static bool LevelNotAmount(CharacterDrop.Drop drop)
    {
        if (levelNotAmountField != null && levelNotAmountField.FieldType == typeof(bool)
                                        && levelNotAmountField.GetValue(drop) is bool value)
        {
            return value;
        }

        return false;
    }

    internal static void ClearCaches()
    {
        dropRowCache.Clear();
        profileCache.Clear();
    }

    internal static HuntDropRow[] DropRows(GameObject prefabOrInstance)
    {
        if (prefabOrInstance == null)
        {
            return Array.Empty<HuntDropRow>();
        }

        // Keyed by prefab name, so a prefab and its spawned instances share one cache entry.
        string key = Utils.GetPrefabName(prefabOrInstance);
        if (dropRowCache.TryGetValue(key, out HuntDropRow[] cached))
        {
            return cached;
        }

        CharacterDrop drop = prefabOrInstance.GetComponent<CharacterDrop>();
        HuntDropRow[] result;
        // A creature with no drop component gets an empty array, which is cached too.
        if (drop == null || drop.m_drops == null)
        {
            result = Array.Empty<HuntDropRow>();
        }
        else
        {
            List<HuntDropRow> rows = new List<HuntDropRow>(drop.m_drops.Count);
            foreach (CharacterDrop.Drop entry in drop.m_drops)
            {
                // Entries with no prefab are skipped, so the array can be shorter than the drop
                // list.
                if (entry == null || entry.m_prefab == null)
                {
                    continue;
                }

                rows.Add(new HuntDropRow
                {
                    Item = entry.m_prefab.name,
                    Min = entry.m_amountMin,
                    Max = entry.m_amountMax,
                    Chance = entry.m_chance,
                    LevelMultiplier = entry.m_levelMultiplier,
                    OnePerPlayer = entry.m_onePerPlayer,
                    DontScale = entry.m_dontScale,
                    LevelMultiplierNotAmount = LevelNotAmount(entry)
                });
            }
            result = rows.ToArray();
        }

        dropRowCache[key] = result;
        return result;
    }

    internal static float ExpectedPerKill(Character creature, string wantedItem)
    {
        if (creature == null || string.IsNullOrEmpty(wantedItem))
        {
            return 0f;
        }
        HuntDropRow[] rows = DropRows(creature.gameObject);
        // At least one player is assumed, and exactly one when no network instance exists.
        int players = ZNet.instance != null ? Math.Max(1, ZNet.instance.GetNrOfPlayers()) : 1;
        // The creature level is raised to at least 1 before the rules compute the expected amount.
        return HuntDropRules.ExpectedPerKill(rows, wantedItem, Math.Max(1, creature.GetLevel()), players);
    }

    internal static int AmmoFor(Inventory inventory, ItemDrop.ItemData bow)
    {
        if (inventory == null || bow == null || bow.m_shared == null
            || string.IsNullOrEmpty(bow.m_shared.m_ammoType))
        {
            return 0;
        }
        int amount = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Counts both equipable and non-equipable ammo whose ammo type matches the bow's.
            if (item != null && item.m_shared != null
                                  && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                                      || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                                  && item.m_shared.m_ammoType == bow.m_shared.m_ammoType)
            {
                amount += item.m_stack;
            }
        }
        return amount;
    }

    static float CombatDamage(HitData.DamageTypes damage)
    {
        // Chop and pickaxe damage are excluded; a weapon with 30 total, 10 of it chop, scores 20.
        // Non-finite or non-positive results become 0.
        float value = damage.GetTotalDamage() - damage.m_chop - damage.m_pickaxe;
        return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 0f : value;
    }

    static void AddRows(ItemDrop.ItemData item, List<BossAttackRow> into)
    {
        if (item == null || item.m_shared == null)
        {
            return;
        }
        // Weapons with no combat damage add no rows.
        float damage = CombatDamage(item.GetDamage());
        if (damage <= 0f)
        {
            return;
        }
        // Primary and secondary attacks get the same base damage and differ only in their attack
        // settings.
        AddRow(item, item.m_shared.m_attack, damage, into);
        AddRow(item, item.m_shared.m_secondaryAttack, damage, into);
    }

    static void AddRow(ItemDrop.ItemData item, Attack attack, float damage,
        List<BossAttackRow> into)
    {
        // Stops at 32 rows, so large item lists cannot grow the scratch list without bound.
        if (attack == null || into.Count >= 32)
        {
            return;
        }
        into.Add(new BossAttackRow
        {
            Damage = damage,
            Multiplier = attack.m_damageMultiplier,
            Projectile = attack.m_attackType == Attack.AttackType.Projectile
                         || attack.m_attackType == Attack.AttackType.TriggerProjectile,
            AttackRange = attack.m_attackRange,
            AiRange = item.m_shared.m_aiAttackRange,
            AiRangeMin = item.m_shared.m_aiAttackRangeMin,
            AiInterval = item.m_shared.m_aiAttackInterval,
            Shots = Math.Max(1, attack.m_projectiles) * Math.Max(1, attack.m_projectileBursts)
        });
    }

    internal static float StrongestHit(Humanoid creature)
    {
        if (creature == null)
        {
            return 0f;
        }

        Inventory inventory = creature.GetInventory();
        if (inventory == null)
        {
            return 0f;
        }

        // Cleared before use so rows from an earlier read are not counted.
        rowScratch.Clear();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item != null && item.IsWeapon())
            {
                AddRows(item, rowScratch);
            }
        }

        // Reads the weapons actually in the creature's inventory, unlike ReadProfile, which reads
        // the prefab's configured items.
        float damage = BossProfileBuilder.StrongestHit(rowScratch);
        rowScratch.Clear();
        return damage;
    }

    static void AddPrefabItems(GameObject[] items, List<BossAttackRow> into)
    {
        if (items == null)
        {
            return;
        }

        foreach (GameObject prefab in items)
        {
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.IsWeapon())
            {
                AddRows(drop.m_itemData, into);
            }
        }
    }

    internal static BossProfile ReadProfile(GameObject prefab)
    {
        if (prefab == null)
        {
            return null;
        }
        // This cache uses prefab.name directly, while DropRows uses Utils.GetPrefabName.
        string name = prefab.name;
        if (profileCache.TryGetValue(name, out BossProfile cached))
        {
            return cached;
        }

        Character character = prefab.GetComponent<Character>();
        if (character == null)
        {
            // Prefabs without a Character are cached as null, so later reads skip the component
            // lookup.
            profileCache[name] = null;
            return null;
        }

        rowScratch.Clear();
        if (character is Humanoid humanoid)
        {
            // Rows come from default items, random weapons and every random item set, so the
            // profile covers all weapons the creature may carry.
            AddPrefabItems(humanoid.m_defaultItems, rowScratch);
            AddPrefabItems(humanoid.m_randomWeapon, rowScratch);
            if (humanoid.m_randomSets != null)
            {
                foreach (Humanoid.ItemSet set in humanoid.m_randomSets)
                {
                    if (set != null)
                    {
                        AddPrefabItems(set.m_items, rowScratch);
                    }
                }
            }
        }
        // The profile is built at level 1 from base health, with an empty string when no defeat
        // key is set.
        BossProfile profile = BossProfileBuilder.Build(name, character.m_health, 1,
            character.m_defeatSetGlobalKey ?? "", rowScratch);
        rowScratch.Clear();
        profileCache[name] = profile;
        return profile;
    }
}
