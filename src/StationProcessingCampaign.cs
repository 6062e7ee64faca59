/*
 * Adds a smelt-phase executor to a campaign registry. The executor either runs the phase itself
 * through the actor's CompanionSmelter or forwards every call to the executor the registry held
 * for Smelt before. Begin decides once per phase, through the selected flag. Tick advances the
 * smelter, reads its StationProcessingRecord, and orders further portions of at most MaxPortion
 * until the phase amount is reached. Progress is the sum of baseline (already done at Begin),
 * credited (finished portions) and the current portion's Received count.
 */
using System;
using System.Runtime.CompilerServices;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Runs campaign smelt phases through the companion's stock station jobs.</summary>
    public static class StationProcessingCampaign
    {
        /// <summary>
        /// Largest amount ordered in a single station portion.
        /// </summary>
        private const int MaxPortion = 24;
        /// <summary>
        /// Marks registries already given an executor, without keeping them alive, so Register adds
        /// at most one executor per registry.
        /// </summary>
        private static readonly ConditionalWeakTable<CampaignExecutorRegistry, object> Registered = new ConditionalWeakTable<CampaignExecutorRegistry, object>();

        public static void Register(CampaignExecutorRegistry registry, GameObject actor)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (!actor) throw new ArgumentNullException(nameof(actor));
            object marker;
            if (Registered.TryGetValue(registry, out marker)) return;
            // registry.For(Smelt) is read before Register, so the executor it returns becomes this
            // executor's fallback.
            registry.Register(new Executor(actor, registry.For(CampaignPhaseKind.Smelt)));
            Registered.Add(registry, new object());
        }

        private sealed class Executor : ICampaignPhaseExecutor, ICampaignWalkingExecutor
        {
            private readonly GameObject actor;
            private readonly ICampaignPhaseExecutor fallback;
            private CompanionSmelter smelter;
            private bool selected;
            private bool started;
            private int baseline;
            private int wanted;
            private int credited;
            private string output = "";

            public CampaignPhaseKind Kind => CampaignPhaseKind.Smelt;

            internal Executor(GameObject actor, ICampaignPhaseExecutor fallback)
            {
                this.actor = actor;
                this.fallback = fallback;
            }

            public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
            {
                // Resets all per-phase state, since one executor is reused for every smelt phase.
                selected = started = false;
                baseline = phase.AmountDone;
                wanted = phase.Amount;
                credited = 0;
                // The target product is phase.Item if it is non-empty, otherwise phase.Primary.
                output = phase.Item.Length > 0 ? phase.Item : phase.Primary;
                // When processing is disabled or the output is not recognized, selected stays
                // false. Begin and later calls then go to the fallback, or report NoExecutor if
                // there is none.
                if (!StationProcessingSettings.Enabled || !CompanionSmelter.RecognizesProcessingOutput(output))
                    return fallback?.Begin(phase, context)
                        ?? CampaignPhaseProgress.Blocked(CampaignBlock.NoExecutor, "No station processing executor", false, 0f, 0);
                // Set before the permission checks, so a refused phase does not fall back later.
                // Its Tick reports that the portion did not start.
                selected = true;
                if ((context.Rights & CampaignRights.Autonomy) == 0 || !context.ExecutorLeaseHeld || context.Dead || !context.CommanderPresent)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.PermissionOff, "Station processing needs campaign autonomy, a body lease and the live commander", false, 0f, 0);
                smelter = actor.GetComponent<CompanionSmelter>();
                if (smelter == null)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NoExecutor, "Stock Smelter component is unavailable", false, 0f, 0);
                return StartPortion();
            }

            private CampaignPhaseProgress StartPortion()
            {
                // Example: Amount 50 and AmountDone 10 leave 40, so 24 are ordered. After that
                // portion finishes with 24 received, 16 remain and 16 are ordered. At 0 remaining,
                // Done reports 50.
                int remaining = wanted - baseline - credited;
                if (remaining <= 0)
                    return CampaignPhaseProgress.Done("Station products have verified pickup receipts", baseline + credited);
                // The local player is passed as the commander. A refusal is Blocked with its
                // message, and the retry flag is true.
                DialogueExecutionResult order = smelter.OrderProcessing(Player.m_localPlayer, output, Math.Min(remaining, MaxPortion), false, true);
                if (!order.Success)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorRefused, order.Message, true, 0f, baseline + credited);
                started = true;
                return CampaignPhaseProgress.Running("Station portion starts; no product receipt yet", 0f, baseline + credited);
            }

            public CampaignPhaseProgress Tick(float dt)
            {
                if (!selected)
                    return fallback?.Tick(dt)
                        ?? CampaignPhaseProgress.Blocked(CampaignBlock.NoExecutor, "No station processing executor", false, 0f, 0);
                // Also reached after a refused order or a Cancel, because both leave started
                // false.
                if (!started || smelter == null)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NoExecutor, "Station portion did not start", false, 0f, baseline + credited);
                smelter.AdvanceProcessingCampaign(dt);
                StationProcessingRecord record = smelter.StationProcessingSnapshot;
                if (record == null)
                    return CampaignPhaseProgress.Failed(CampaignBlock.Unverified, "Station portion ledger is missing", false, 0f, baseline + credited);
                // Counts the current portion's received items, capped at wanted so the fraction
                // never exceeds 1.
                int done = Math.Min(wanted, baseline + credited + record.Smelt.Received);
                // A finished portion is credited, and the next one starts in the same tick, so its
                // result replaces this tick's progress.
                if (record.Phase == StationProcessingPhase.Done)
                {
                    credited += record.Smelt.Received;
                    started = false;
                    return StartPortion();
                }
                // An inactive, unfinished ledger blocks the phase with the smelter's own status
                // text.
                if (!record.Active)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorRefused, smelter.ProcessingStatus(), true, 0f, done);
                return CampaignPhaseProgress.Running(smelter.ProcessingStatus(), wanted > 0 ? (float)done / wanted : 0f, done);
            }

            public void Cancel(string reason)
            {
                if (selected)
                {
                    // Only a phase this executor took is interrupted here, and started is cleared.
                    // Otherwise the cancel goes to the fallback.
                    smelter?.InterruptProcessing(reason);
                    started = false;
                    return;
                }
                fallback?.Cancel(reason);
            }

            public bool IsSafeToLeave()
            {
                if (!selected) return fallback?.IsSafeToLeave() ?? true;
                // A missing smelter counts as safe; leaving is refused only while the smelter
                // reports its job as held.
                return smelter?.StationProcessingHeld != true;
            }

            public bool WantsWalk(out CampaignPoint point, out float stopDistance, out bool run)
            {
                // A selected phase without a smelter wants no walk. Unselected phases walk only if
                // the fallback implements ICampaignWalkingExecutor.
                if (selected && smelter != null)
                    return smelter.ProcessingWantsWalk(out point, out stopDistance, out run);
                if (!selected)
                {
                    ICampaignWalkingExecutor walking = fallback as ICampaignWalkingExecutor;
                    if (walking != null) return walking.WantsWalk(out point, out stopDistance, out run);
                }
                point = CampaignPoint.Unknown;
                stopDistance = 0f;
                run = false;
                return false;
            }
        }
    }
}
