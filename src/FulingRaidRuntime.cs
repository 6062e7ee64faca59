/*
 * Holds one raid executor per companion, keyed by the Unity instance ID of its body, and drives it
 * from outside. Create builds the executor over a FulingRaidWorld and attaches it. Pump ticks it
 * when the hunt permit rules allow, and Detach removes it and cancels it. The registry is static
 * and shared by all companions, so each body must be detached to release its executor.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Knowledge;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Keeps one raid executor per companion body and ticks it.</summary>
    internal static class FulingRaidRuntime
    {
        private static readonly Dictionary<int, FulingRaidExecutor> raids = new Dictionary<int, FulingRaidExecutor>();

        /// <summary>
        /// Attaching again for the same body replaces the stored executor.
        /// </summary>
        internal static void Attach(CompanionHumanoid body, FulingRaidExecutor raid) { if (body != null && raid != null) raids[body.GetInstanceID()] = raid; }

        internal static void Detach(CompanionHumanoid body)
        {
            if (body == null || !raids.TryGetValue(body.GetInstanceID(), out var raid)) return;
            raids.Remove(body.GetInstanceID());
            // Removal happens before Cancel, so the executor is already out of the registry while
            // it cancels.
            raid.Cancel("detach");
        }

        internal static bool AnyActive(CompanionHumanoid body)
            => body != null && raids.TryGetValue(body.GetInstanceID(), out var raid) && raid.Active;

        internal static void Pump(CompanionHumanoid body, float dt)
        {
            if (body == null || !raids.TryGetValue(body.GetInstanceID(), out var raid)) return;
            // HuntPermitRules decides whether to tick, judging from the executor's active flag,
            // the current game time and the executor's last tick time.
            if (!HuntPermitRules.ShouldPump(raid.Active, Time.time, raid.LastTickAt)) return;
            raid.Tick(dt);
        }

        private static KnowledgeBase CurrentBase()
        {
            try
            {
                IGameKnowledge knowledge = GameKnowledgeProvider.Current;
                // Knowledge is handed out only in Ready mode. Any exception while reading the
                // provider also yields null, so raids treat both cases as having no knowledge.
                return knowledge != null && knowledge.Mode == KnowledgeMode.Ready ? knowledge.Base : null;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>Creates and attaches a raid for the companion; null when the object lacks the companion body or AI.</summary>
        internal static FulingRaidExecutor Create(GameObject companion)
        {
            if (companion == null) return null;
            var body = companion.GetComponent<CompanionHumanoid>();
            var ai = companion.GetComponent<CompanionAI>();
            if (body == null || ai == null) return null;
            // CurrentBase is passed as a delegate, so the world reads the knowledge base again
            // each time it needs it instead of capturing it now.
            var raid = new FulingRaidExecutor(new FulingRaidWorld(body, ai, CurrentBase), (key, ru, en) => CompanionLocalization.Text(key, ru, en),
                CompanionCampaign.Name, null);
            Attach(body, raid);
            return raid;
        }
    }
}
