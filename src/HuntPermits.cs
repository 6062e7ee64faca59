/*
 * Tracks time-limited leases per NPC, keyed by Unity instance ID: an attack permit bound to one
 * target, a hunting window and a retreat request. Grant, set and request calls stamp an expiry
 * from Time.time through HuntPermitRules.Until, and the query methods compare those expiries with
 * the current Time.time through HuntPermitRules.LeaseValid. Only Clear and ClearAll remove
 * entries, so an expired lease stays stored with its old time.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class HuntPermits
    {
        /// <summary>
        /// Each expiry is an absolute Time.time value in seconds; revoking or clearing sets it to
        /// 0.
        /// </summary>
        private sealed class Entry
        {
            internal Character Target;
            internal float AttackUntil;
            internal float HuntingUntil;
            internal float RetreatUntil;
        }

        private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();

        /// <summary>
        /// Returns the entry for this NPC's instance ID, creating one only when create is true.
        /// Query methods pass false, so reads never add entries.
        /// </summary>
        private static Entry Find(Character npc, bool create)
        {
            if (npc == null) return null;
            int id = npc.GetInstanceID();
            Entry e;
            if (entries.TryGetValue(id, out e)) return e;
            if (!create) return null;
            e = new Entry();
            entries[id] = e;
            return e;
        }

        /// <summary>
        /// The entry is created before the checks, so a refused grant can still leave an empty
        /// entry behind. Hunting takes the later of its current expiry and this one: with hunting
        /// until 50 and attack until 30, hunting stays at 50.
        /// </summary>
        internal static bool GrantAttack(Character npc, Character target, double leaseSeconds)
        {
            Entry e = Find(npc, true);
            if (e == null || target == null || target.IsDead() || npc.IsDead()) return false;
            float until = HuntPermitRules.Until(Time.time, leaseSeconds);
            if (until <= 0f) return false;
            e.Target = target;
            e.AttackUntil = until;
            e.HuntingUntil = Mathf.Max(e.HuntingUntil, until);
            return true;
        }

        /// <summary>
        /// Drops only the target and the attack lease; hunting and retreat keep running.
        /// </summary>
        internal static void RevokeAttack(Character npc)
        {
            Entry e = Find(npc, false);
            if (e == null) return;
            e.Target = null;
            e.AttackUntil = 0f;
        }

        /// <summary>
        /// Overwrites the expiry rather than taking the later one, so it can shorten a window that
        /// GrantAttack extended.
        /// </summary>
        internal static void SetHunting(Character npc, double leaseSeconds)
        {
            Entry e = Find(npc, true);
            if (e == null) return;
            e.HuntingUntil = HuntPermitRules.Until(Time.time, leaseSeconds);
        }

        internal static void RequestRetreat(Character npc, double leaseSeconds)
        {
            Entry e = Find(npc, true);
            if (e == null) return;
            e.RetreatUntil = HuntPermitRules.Until(Time.time, leaseSeconds);
        }

        internal static void ClearRetreat(Character npc)
        {
            Entry e = Find(npc, false);
            if (e != null) e.RetreatUntil = 0f;
        }

        /// <summary>
        /// The candidate must be the very object stored as target, and both characters must be
        /// alive.
        /// </summary>
        internal static bool Allows(Character npc, Character candidate)
        {
            Entry e = Find(npc, false);
            if (e == null || candidate == null) return false;
            return HuntPermitRules.AttackAllowed(
                HuntPermitRules.LeaseValid(Time.time, e.AttackUntil),
                e.Target != null && object.ReferenceEquals(e.Target, candidate),
                !candidate.IsDead(),
                !npc.IsDead());
        }

        /// <summary>
        /// Returns null once the lease lapses or either side dies, even though the stored target is
        /// kept.
        /// </summary>
        internal static Character PermittedTarget(Character npc)
        {
            Entry e = Find(npc, false);
            if (e == null || e.Target == null || e.Target.IsDead() || npc == null || npc.IsDead()) return null;
            return HuntPermitRules.LeaseValid(Time.time, e.AttackUntil) ? e.Target : null;
        }

        /// <summary>
        /// Checked only during a valid hunting lease. "Player chasing" means the candidate's AI is
        /// targeting the player whose ID equals this companion's Commander. A candidate counts as a
        /// boss when StrongestHit is above 0.
        /// </summary>
        internal static bool IsPassiveGame(Character npc, Character candidate)
        {
            Entry e = Find(npc, false);
            if (e == null || candidate == null || !HuntPermitRules.LeaseValid(Time.time, e.HuntingUntil)) return false;
            BaseAI ai = candidate.GetBaseAI();
            bool passiveArchetype = ai is AnimalAI;
            bool alreadyPermitted = e.Target != null && object.ReferenceEquals(e.Target, candidate);
            bool aimedAtServant = ai != null && object.ReferenceEquals(ai.GetTargetCreature(), npc);
            bool playerChasing = false;
            if (ai != null)
            {
                Character target = ai.GetTargetCreature();
                playerChasing = target != null && target.IsPlayer() && npc is CompanionHumanoid ch && target is Player tp && tp.GetPlayerID() == ch.Commander;
            }
            Humanoid human = candidate as Humanoid;
            bool boss = human != null && HuntBossReads.StrongestHit(human) > 0f;
            return HuntPermitRules.IsPassiveGame(true, alreadyPermitted, passiveArchetype, aimedAtServant, playerChasing, false, boss);
        }

        /// <summary>
        /// Needs a stored entry, a valid retreat lease and a living NPC.
        /// </summary>
        internal static bool RetreatRequested(Character npc)
        {
            Entry e = Find(npc, false);
            return e != null && HuntPermitRules.RetreatRequested(
                HuntPermitRules.LeaseValid(Time.time, e.RetreatUntil), !npc.IsDead());
        }

        /// <summary>
        /// True while any one of the three leases is still valid.
        /// </summary>
        internal static bool AnyActive(Character npc)
        {
            Entry e = Find(npc, false);
            if (e == null) return false;
            float t = Time.time;
            return HuntPermitRules.LeaseValid(t, e.AttackUntil)
                || HuntPermitRules.LeaseValid(t, e.HuntingUntil)
                || HuntPermitRules.LeaseValid(t, e.RetreatUntil);
        }

        /// <summary>
        /// Removes the whole entry, dropping all three leases at once.
        /// </summary>
        internal static void Clear(Character npc)
        {
            if (npc == null) return;
            entries.Remove(npc.GetInstanceID());
        }

        internal static void ClearAll() { entries.Clear(); }

        /// <summary>
        /// Counts stored entries, including those whose leases have all expired.
        /// </summary>
        internal static int Count { get { return entries.Count; } }
    }
}
