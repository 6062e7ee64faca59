/*
 * Finds the live dungeon expedition executor inside the campaign registry and registers the
 * dungeon and location search executors for a companion. While a safety retreat is latched, it
 * also drives that executor directly. Dungeon unwraps guard and plains-site gate wrappers until it
 * reaches the bare executor, so RetreatPending and RecoverRetreat act on the object the registry
 * holds. Register has to run first, or neither of those finds anything. When either game world
 * cannot be created for the companion, Register returns false without registering anything.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Dungeon expedition and location search phases on the live game.
    /// </summary>
    internal static class CampaignDungeonPhases
    {
        /// <summary>
        /// Peels wrappers in a loop, because a guard may wrap a gate or another guard to any depth.
        /// Returns null when the innermost executor is not a dungeon expedition, and also when the
        /// registry gives back null for the kind.
        /// </summary>
        private static DungeonExpeditionExecutor Dungeon(CampaignExecutorRegistry registry)
        {
            ICampaignPhaseExecutor node = registry.For(CampaignPhaseKind.DungeonExpedition);
            while (true)
            {
                if (node is GuardedPhaseExecutor guarded) node = guarded.Inner;
                else if (node is PlainsSiteGateExecutor gate) node = gate.Inner;
                else break;
            }
            return node as DungeonExpeditionExecutor;
        }

        /// <summary>
        /// A safety retreat is waiting for its doors to pass this body.
        /// </summary>
        internal static bool RetreatPending(CampaignExecutorRegistry registry)
        {
            // A null registry reads as no retreat pending instead of throwing, unlike Register.
            DungeonExpeditionExecutor dungeon = registry == null ? null : Dungeon(registry);
            // Two conditions must both hold: a retreat is latched, and the executor judges it idle
            // against the current game clock.
            return dungeon != null && dungeon.HasLatchedRetreat()
                && dungeon.LatchedRetreatIdle(Time.timeAsDouble);
        }

        /// <summary>
        /// Runs the dungeon while a safety retreat is latched, whatever else holds ownership.
        /// </summary>
        internal static bool RecoverRetreat(CampaignExecutorRegistry registry,
            CampaignContext context, float dt, out string status)
        {
            status = "";
            DungeonExpeditionExecutor dungeon = Dungeon(registry);
            if (dungeon == null)
            {
                return false;
            }
            // An inactive executor gets one chance to start a retreat from the given context. An
            // active one skips that step.
            if (!dungeon.Active && !dungeon.TryBeginSafetyRetreat(context))
            {
                return false;
            }
            // Even after a start, only a pending retreat is ticked here, so an active expedition
            // without a retreat is left alone.
            if (!dungeon.SafetyRetreatPending)
            {
                return false;
            }
            dungeon.Tick(dt);
            // status stays empty on every false return and is filled only after a tick.
            status = dungeon.StatusLine(null);
            return true;
        }

        /// <summary>
        /// Registers the dungeon expedition and location search executors for this companion.
        /// </summary>
        internal static bool Register(CampaignExecutorRegistry registry, GameObject companion)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            // The executors receive localization as a delegate that takes a key, a Russian text
            // and an English text.
            System.Func<string, string, string, string> ownerText =
                (string key, string ru, string en) => CompanionLocalization.Text(key, ru, en);
            DungeonGameWorld dungeonWorld = DungeonGameWorld.TryCreate(companion);
            FindLocationGameWorld findWorld = FindLocationGameWorld.TryCreate(companion);
            if (dungeonWorld == null || findWorld == null)
            {
                return false;
            }
            registry.Register(new DungeonExpeditionExecutor(dungeonWorld, ownerText, true));
            registry.Register(new FindLocationExecutor(findWorld, ownerText, 300f));
            return true;
        }
    }
}
