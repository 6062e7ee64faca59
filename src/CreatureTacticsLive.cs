/*
 * Turns a live Valheim creature into a CreatureTacticsProfile and asks CreatureTacticsRules for
 * advice about it, keeping each answer in a small static list for a few seconds. The profile holds
 * health, speeds, flight, up to eight distinct natural attacks and the modifier for eight damage
 * types. AdviceFor is the entry point: it expires old entries while scanning, returns a matching
 * one, and otherwise builds a profile, gets advice and appends it. MeleeReach goes through
 * AdviceFor with zero block power and no ranged weapon, so it shares cache entries with any other
 * caller passing those same values.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Reads what <see cref="CreatureTacticsRules"/> needs from Valheim, and caches the
    /// resulting advice per creature for a moment. The cache key is the creature's instance
    /// id plus the caller's block power and ranged-weapon answer.
    /// </summary>
    internal static class CreatureTacticsLive
    {
        /// <summary>
        /// Seconds of Time.time an entry lives. Expiry happens only while AdviceFor scans, so after
        /// this long the creature's advice is rebuilt from fresh game data.
        /// </summary>
        private const float LifetimeSeconds = 6f;
        /// <summary>
        /// Upper bound on the list; once it is reached, the entry at index 0 is evicted before a
        /// new one is appended.
        /// </summary>
        private const int Capacity = 32;

        /// <summary>
        /// One cached lookup, matched on Id, Block and Ranged. At is the Time.time of insertion and
        /// drives expiry.
        /// </summary>
        private sealed class Entry
        {
            public int Id;
            public float At;
            public bool Ranged;
            public CreatureTacticsProfile Profile = new CreatureTacticsProfile();
            public CreatureTacticsAdvice Advice = new CreatureTacticsAdvice();
            public float Block = -1f;
            public float Parry = -1f;
        }

        private static readonly List<Entry> Cache = new List<Entry>(Capacity);

        /// <summary>The creature's reach described in the rules' own vocabulary.</summary>
        internal static CreatureTacticsProfile? BuildProfile(Character creature)
        {
            // Any exception while reading game data gives null. AdviceFor then caches nothing, so
            // the creature is tried again on the next call.
            try
            {
                CreatureTacticsProfile profile = new CreatureTacticsProfile
                {
                    Id = Utils.GetPrefabName(creature.gameObject),
                    Health = creature.GetMaxHealth(),
                    WalkSpeed = creature.m_walkSpeed,
                    RunSpeed = creature.m_runSpeed,
                    Flying = creature.m_flying
                };

                // Four is only the starting size; the loop below caps the list at eight.
                List<CreatureTacticsAttack> attacks = new List<CreatureTacticsAttack>(4);
                if (creature is Humanoid humanoid)
                {
                    // Natural attacks live in the creature's own items; shields are skipped,
                    // duplicates by name are counted once, and the list is capped.
                    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
                    {
                        // Item, shared data and attack are read null-tolerantly, so broken entries
                        // are skipped instead of throwing.
                        ItemDrop.ItemData.SharedData? shared = item != null ? item.m_shared : null;
                        Attack? attack = shared != null ? shared.m_attack : null;
                        if (shared == null || attack == null || shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                        {
                            continue;
                        }
                        // HashSet.Add returns false for a name already seen. Nameless items all
                        // share the key "", so only the first of them is kept.
                        if (!seen.Add(shared.m_name ?? ""))
                        {
                            continue;
                        }
                        HitData.DamageTypes dmg = item.GetDamage();
                        // Example: blunt 10 and slash 5 with an m_damageMultiplier of 1.5 gives
                        // PhysicalDamage (10 + 5) × 1.5 = 22.5.
                        float physical = dmg.m_blunt + dmg.m_slash + dmg.m_pierce + dmg.m_damage;
                        float elemental = dmg.m_fire + dmg.m_frost + dmg.m_lightning + dmg.m_poison + dmg.m_spirit;
                        attacks.Add(new CreatureTacticsAttack
                        {
                            Id = shared.m_name ?? "",
                            Kind = KindOf(attack),
                            Projectile = attack.m_attackProjectile != null ? attack.m_attackProjectile.name : "",
                            Range = attack.m_attackRange,
                            AiRange = shared.m_aiAttackRange,
                            MinimumRange = shared.m_aiAttackRangeMin,
                            Interval = shared.m_aiAttackInterval,
                            PhysicalDamage = physical * attack.m_damageMultiplier,
                            ElementalDamage = elemental * attack.m_damageMultiplier
                        });
                        // The check comes after the Add, so at most eight attacks are stored.
                        if (attacks.Count >= 8)
                        {
                            break;
                        }
                    }
                }
                profile.Attacks = attacks;

                HitData.DamageModifiers modifiers = creature.GetDamageModifiers(null);
                HitData.DamageType[] types =
                {
                    HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
                    HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
                    HitData.DamageType.Poison, HitData.DamageType.Spirit
                };
                Dictionary<string, string> resistance = new Dictionary<string, string>(StringComparer.Ordinal);
                // types and WeaponResistanceRules.DamageTypes are paired by index, so both must
                // list the eight kinds in the same order. A shorter name table throws, and the
                // catch turns that into null.
                for (int i = 0; i < types.Length; i++)
                {
                    // The modifier is stored as its enum name rather than a number.
                    resistance[WeaponResistanceRules.DamageTypes[i]] = modifiers.GetModifier(types[i]).ToString();
                }
                profile.Resistance = resistance;
                return profile;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string KindOf(Attack attack)
        {
            // TriggerProjectile is reported as "Projectile", the same as Projectile. Unlisted
            // attack types fall back to their enum name.
            switch (attack.m_attackType)
            {
                case Attack.AttackType.Projectile: return "Projectile";
                case Attack.AttackType.Area: return "Area";
                case Attack.AttackType.Horizontal: return "Horizontal";
                case Attack.AttackType.Vertical: return "Vertical";
                case Attack.AttackType.TriggerProjectile: return "Projectile";
                default: return attack.m_attackType.ToString();
            }
        }

        /// <summary>Advice for a creature, served from the short-lived cache.</summary>
        internal static CreatureTacticsAdvice? AdviceFor(Character creature, float blockPower, bool hasRanged)
        {
            if (creature == null)
            {
                return null;
            }
            int id = creature.GetInstanceID();
            float now = Time.time;
            // The loop walks backwards so that RemoveAt(i) does not skip the next entry. It
            // returns at the first match, so stale entries below that index survive until a later
            // scan.
            for (int i = Cache.Count - 1; i >= 0; i--)
            {
                Entry entry = Cache[i];
                if (now - entry.At > LifetimeSeconds)
                {
                    Cache.RemoveAt(i);
                    continue;
                }
                // Block power matches within 0.5. An entry cached at 40 serves 40.3 but not 40.6,
                // because the gap there is 0.6.
                if (entry.Id == id && Math.Abs(entry.Block - blockPower) < 0.5f && entry.Ranged == hasRanged)
                {
                    return entry.Advice;
                }
            }

            // Cache miss: build from live data. A null profile returns null and is not cached.
            CreatureTacticsProfile? profile = BuildProfile(creature);
            if (profile == null)
            {
                return null;
            }
            CreatureTacticsAdvice advice = CreatureTacticsRules.Recommend(profile, new CreatureTacticsEquipment
            {
                BlockPower = blockPower,
                HasRangedWeapon = hasRanged
            });
            // Entries are always appended at the end, so index 0 holds the earliest surviving
            // insertion.
            if (Cache.Count >= Capacity)
            {
                Cache.RemoveAt(0);
            }
            Cache.Add(new Entry { Id = id, At = now, Profile = profile, Advice = advice, Block = blockPower, Ranged = hasRanged });
            return advice;
        }

        /// <summary>How far the creature's melee reaches, or zero when the data is incomplete.</summary>
        internal static float MeleeReach(Character creature)
        {
            // Fixed key values (no block, no ranged weapon), so repeated reach queries reuse one
            // entry per creature.
            CreatureTacticsAdvice? advice = AdviceFor(creature, 0f, false);
            // Zero stands in both for a failed lookup and for advice built from incomplete data.
            return advice == null || !advice.DataComplete ? 0f : advice.MaximumMeleeReach;
        }
    }
}
