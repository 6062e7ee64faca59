/*
 * Builds a combat plan for one companion facing one creature and keeps it briefly so repeated
 * queries within a second reuse it. PlanFor and SelfFor both go through Read, which checks a small
 * static cache first. On a miss, Read builds the creature's profile with CreatureTacticsLive,
 * reads the companion's own state with ReadSelf, and passes both with the creature's level to
 * EnemyTacticsRules.Plan. ReadSelf adds a ranged estimate: each usable projectile weapon is paired
 * with its strongest matching ammo, damage is weighed against the creature's resistances, and the
 * best weapon wins.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Current enemy statistics and the companion's direct armour/weapon inputs only.</summary>
    internal static class EnemyTacticsLive
    {
        /// <summary>
        /// A cached entry is reused for up to one second of Time.time and is discarded on a later
        /// Read.
        /// </summary>
        private const float LifetimeSeconds = 1f;
        /// <summary>
        /// Upper bound on cached pairs. When the list is full, index 0 is dropped, which is the
        /// oldest insertion because new entries are always appended.
        /// </summary>
        private const int Capacity = 16;
        /// <summary>
        /// Shared by every caller and kept in insertion order.
        /// </summary>
        private static readonly List<Entry> Cache = new List<Entry>(Capacity);

        /// <summary>
        /// PlanFor and SelfFor return two halves of the same cached entry, so calling both for one
        /// pair within a second builds the entry only once.
        /// </summary>
        internal static EnemyTacticPlan PlanFor(CompanionHumanoid body, Character creature, float windupSeconds = 0f)
        {
            return Read(body, creature, windupSeconds)?.Plan;
        }

        internal static EnemyTacticSelf SelfFor(CompanionHumanoid body, Character creature, float windupSeconds = 0f)
        {
            return Read(body, creature, windupSeconds)?.Self;
        }

        private static Entry Read(CompanionHumanoid body, Character creature, float windupSeconds = 0f)
        {
            // Null inputs or a dead creature return null and leave the cache untouched.
            if (body == null || creature == null || creature.IsDead()) return null;
            int bodyId = body.GetInstanceID();
            int creatureId = creature.GetInstanceID();
            float now = Time.time;
            // Walks backwards so RemoveAt does not shift entries not yet visited. Expired entries,
            // and entries stamped later than now, are removed as they are met. The first live
            // match returns at once, so expired entries nearer index 0 wait for a later call.
            // Matching uses the two instance IDs only: windupSeconds is not compared, so a hit
            // carries the windup of the call that created it.
            for (int index = Cache.Count - 1; index >= 0; index--)
            {
                Entry cached = Cache[index];
                if (now - cached.At > LifetimeSeconds || now < cached.At) Cache.RemoveAt(index);
                else if (cached.Body == bodyId && cached.Creature == creatureId) return cached;
            }
            // An exception from profile building or planning yields null and nothing is cached, so
            // the next call tries again.
            try
            {
                CreatureTacticsProfile profile = CreatureTacticsLive.BuildProfile(creature);
                if (profile == null) return null;
                EnemyTacticSelf self = ReadSelf(body, profile);
                // The windup is clamped to a finite positive value or 0. For example, -0.5 or NaN
                // becomes 0, while 0.8 stays 0.8.
                self.WindupSeconds = windupSeconds > 0f && !float.IsNaN(windupSeconds) && !float.IsInfinity(windupSeconds) ? windupSeconds : 0f;
                EnemyTacticPlan plan = EnemyTacticsRules.Plan(profile, creature.GetLevel(), self);
                // Evicting before adding keeps the count at no more than Capacity.
                if (Cache.Count >= Capacity) Cache.RemoveAt(0);
                Entry entry = new Entry { Body = bodyId, Creature = creatureId, At = now, Plan = plan, Self = self };
                Cache.Add(entry);
                return entry;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One cached result. Body and Creature are Unity instance IDs, and At is the Time.time of
        /// creation. Read replaces both default objects.
        /// </summary>
        private sealed class Entry
        {
            public int Body;
            public int Creature;
            public float At;
            public EnemyTacticPlan Plan = new EnemyTacticPlan();
            public EnemyTacticSelf Self = new EnemyTacticSelf();
        }

        /// <summary>
        /// Equipable and non-equipable ammo both count. The same test excludes ammo from the weapon
        /// loop and selects ammo candidates.
        /// </summary>
        private static bool IsAmmo(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                || shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>
        /// Fills in health, armour, stamina and roll cost, then the ranged estimate. ShotDamage,
        /// Shots and RangedReady keep their defaults when no weapon qualifies.
        /// </summary>
        private static EnemyTacticSelf ReadSelf(CompanionHumanoid body, CreatureTacticsProfile profile)
        {
            EnemyTacticSelf result = new EnemyTacticSelf
            {
                Health = body.GetHealth(),
                MaxHealth = body.GetMaxHealth(),
                Armor = Mathf.Max(0f, body.GetBodyArmor()),
                RunSpeed = body.m_runSpeed
            };
            result.Stamina = body.Stamina;
            result.MaxStamina = body.GetMaxStamina();
            // RollCost stays 0 unless native dodge metadata exists and its stamina usage is
            // positive.
            result.RollCost = CompanionEvasion.HasNativeMetadata
                && CompanionEvasion.NativeDodgeStaminaUsage > 0f
                ? CompanionEvasion.NativeDodgeStaminaUsage : 0f;
            List<ItemDrop.ItemData> all = body.GetInventory()?.GetAllItems();
            // Without an inventory, the result carries the body stats but no ranged data.
            if (all == null) return result;
            float[] resistance;
            // The return value is unused. The branch at the damage sum depends only on whether
            // resistance came back non-null.
            WeaponResistanceRules.TryMultipliers(profile, out resistance);
            // Reused for every weapon, with all nine slots overwritten each time, in this order:
            // blunt, slash, pierce, fire, frost, lightning, poison, spirit, generic damage.
            float[] combined = new float[9];
            foreach (ItemDrop.ItemData weapon in all)
            {
                ItemDrop.ItemData.SharedData wepon = weapon?.m_shared;
                // Keeps only weapons that have an attack, are not ammo, use a projectile attack
                // and name an ammo type. Because && binds tighter than ||, only durability-using
                // weapons at zero durability are skipped for wear.
                if (wepon?.m_attack == null || IsAmmo(wepon) || wepon.m_attack.m_attackType != Attack.AttackType.Projectile || string.IsNullOrEmpty(wepon.m_ammoType)
                    || wepon.m_useDurability && weapon.m_durability <= 0f) continue;
                ItemDrop.ItemData chosenAmmo = null;
                int count = 0;
                float best = -1f;
                // Sums the stacks of every matching ammo item and picks the one with the highest
                // raw damage sum. Starting best at -1 lets zero-damage ammo still be chosen, and
                // strict > keeps the first item on ties.
                foreach (ItemDrop.ItemData candidate in all)
                {
                    var shared = candidate?.m_shared;
                    if (shared == null || !IsAmmo(shared) || shared.m_ammoType != wepon.m_ammoType || candidate.m_stack <= 0) continue;
                    count += candidate.m_stack;
                    var damage = candidate.GetDamage();
                    float total = damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire
                        + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit + damage.m_damage;
                    if (total > best) { best = total; chosenAmmo = candidate; }
                }
                // A weapon without any matching ammo in stock is skipped.
                if (count <= 0 || chosenAmmo == null) continue;
                var w = weapon.GetDamage();
                var a = chosenAmmo.GetDamage();
                combined[0] = w.m_blunt + a.m_blunt; combined[1] = w.m_slash + a.m_slash;
                combined[2] = w.m_pierce + a.m_pierce; combined[3] = w.m_fire + a.m_fire;
                combined[4] = w.m_frost + a.m_frost; combined[5] = w.m_lightning + a.m_lightning;
                combined[6] = w.m_poison + a.m_poison; combined[7] = w.m_spirit + a.m_spirit;
                combined[8] = w.m_damage + a.m_damage;
                float health = 0f;
                // With multipliers, WeaponResistanceRules.Expected weighs the damage; otherwise
                // the non-negative parts are summed. Example: weapon pierce 20 plus ammo pierce 22
                // and fire 11 gives 42 and 11, so the fallback is 53 before skill scaling.
                if (resistance != null) health = WeaponResistanceRules.Expected(combined, resistance);
                else for (int index = 0; index < combined.Length; index++) health += Mathf.Max(0f, combined[index]);
                health *= GearAdvisor.SkillDamage(body.GetSkillFactor(wepon.m_skillType));
                // Strict > keeps the earlier weapon on ties. Shots counts all matching ammo
                // stacks, not only the chosen item.
                if (health > result.ShotDamage)
                {
                    result.ShotDamage = health; result.Shots = count; result.RangedReady = true;
                }
            }
            return result;
        }
    }
}
