using System;
using System.Collections.Generic;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Knowledge;

namespace Altarex.Valheim.LivingCompanion
{
    // Reads a character's weapon hits, its aggression and the species safety tags the learned-GameData store
    // keeps, so the decision core can decide. This class holds no threshold and no rule: it only observes.
    internal static class ThreatReader
    {
        /// <summary>
        /// One cached strongest-hit reading, valid while Time.time is before Until.
        /// </summary>
        private sealed class WeaponReading
        {
            internal float Until;
            internal float Hit;
        }

        private static readonly Dictionary<int, WeaponReading> weapons = new Dictionary<int, WeaponReading>();

        // The strongest hit is static content, so a reading a scan old is the same reading; caching it keeps
        // the weapon read from running on every scan.
        private const float WeaponCacheSeconds = 20f;

        internal static ThreatSighting Read(Character npc, Character other, bool visible, long commander,
            Character recentAttacker, float secondsSinceAttack)
        {
            BaseAI ai = other.GetBaseAI();
            // No AI gives Unknown, AnimalAI gives Passive, MonsterAI gives Hunting, and any other
            // AI gives Other.
            ThreatAi kind = ai == null ? ThreatAi.Unknown
                : ai is AnimalAI ? ThreatAi.Passive
                : ai is MonsterAI ? ThreatAi.Hunting : ThreatAi.Other;

            bool armed = false;
            float hit = 0f;
            Humanoid creature = other as Humanoid;
            if (creature != null)
            {
                // Any Humanoid counts as armed, even when its strongest hit reads 0.
                armed = true;
                hit = StrongestHit(creature);
            }

            Character sightedTarget = ai == null ? null : ai.GetTargetCreature();
            // Hunts only when the AI targets this companion. HuntsThePlayer only when the target
            // is a player whose id equals the commander id.
            bool hunts = sightedTarget != null && sightedTarget == npc;
            bool huntsThePlayer = sightedTarget is Player sightedPlayer && sightedPlayer.GetPlayerID() == commander;

            // An attack counts for 10 seconds. -1 = nobody recently.
            bool attacksTheCompanion = recentAttacker != null && recentAttacker == other
                && secondsSinceAttack >= 0f && secondsSinceAttack <= 10f;

            string prefab = Utils.GetPrefabName(other.gameObject);
            return new ThreatSighting(
                prefab,
                other.IsPlayer(),
                other.IsTamed(),
                other.IsDead(),
                other.IsBoss(),
                BaseAI.IsEnemy(npc, other),
                other.GetLevel(),
                Vector3.Distance(npc.transform.position, other.transform.position),
                visible,
                kind,
                armed,
                hit,
                ai != null && ai.IsAlerted(),
                ai != null && ai.IsSleeping(),
                hunts,
                huntsThePlayer,
                attacksTheCompanion,
                ai is MonsterAI monster ? monster.m_alertRange : 0f,
                ai == null ? 0f : ai.m_viewRange,
                KnowledgeOf(prefab));
        }

        private static float StrongestHit(Humanoid creature)
        {
            int id = creature.GetInstanceID();
            float now = Time.time;
            WeaponReading cached;
            // Keyed by Unity instance id. A hit is re-read once 20 seconds of game time have
            // passed since it was cached.
            if (weapons.TryGetValue(id, out cached) && now < cached.Until)
            {
                return cached.Hit;
            }
            float hit = HuntBossReads.StrongestHit(creature);
            // Entries are never removed one by one. Past 128 the whole cache is dropped and later
            // reads refill it.
            if (weapons.Count > 128)
            {
                weapons.Clear();
            }
            weapons[id] = new WeaponReading { Until = now + WeaponCacheSeconds, Hit = hit };
            return hit;
        }

        private static readonly Dictionary<string, ThreatKnowledge> species = new Dictionary<string, ThreatKnowledge>();
        private static object knowledgeIdentity;

        // Harmless is confirmed safety data; Unknown is missing, uncertain or unreadable. The reader
        // result is cached per prefab: the species tags are static content.
        private static ThreatKnowledge KnowledgeOf(string prefab)
        {
            IGameKnowledge current = GameKnowledgeProvider.Current;
            // A different provider object means every cached answer may be stale, so the cache is
            // emptied.
            if (!ReferenceEquals(current, knowledgeIdentity))
            {
                knowledgeIdentity = current; // the table behind the answers was rebuilt
                species.Clear();
            }
            ThreatKnowledge cached;
            if (species.TryGetValue(prefab, out cached))
            {
                return cached;
            }
            ThreatKnowledge answer = ThreatKnowledge.Unknown;
            try
            {
                DangerAssessment danger = current.DangerOf(prefab);
                // Harmless stays Harmless, any other known level becomes Harmful, and Unknown
                // stays Unknown.
                if (danger.Level == DangerLevel.Harmless)
                {
                    answer = ThreatKnowledge.Harmless;
                }
                else if (danger.Level != DangerLevel.Unknown)
                {
                    answer = ThreatKnowledge.Harmful;
                }
            }
            catch (Exception)
            {
                answer = ThreatKnowledge.Unknown; // uncertain data never becomes a confirmed answer
            }
            // Bounded like the weapon cache: past 256 prefabs everything is dropped.
            if (species.Count > 256)
            {
                species.Clear();
            }
            species[prefab] = answer;
            return answer;
        }
    }
}
