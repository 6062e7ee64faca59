/*
 * Connects companion production to dialogue and campaigns. SmeltDialogueAdapter forwards smelting
 * commands to the body's CompanionSmelter, answering with a missing-module message when the
 * component is absent. CookingCampaignRegistration installs one executor each for Craft and Brew
 * phases into a campaign registry, once per registry. Each executor wraps whatever the registry
 * already returned for that kind as its fallback. In Begin an executor decides whether the phase
 * target is a recognised cooking product. If it is, Tick drives CompanionCooking.Advance and turns
 * the cooking record into campaign progress; if not, every call is delegated to the fallback.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The smelter component is looked up on each call and is never added here, so a body without
    /// it always gets the missing-module reply.
    /// </summary>
    internal static class SmeltDialogueAdapter
    {
        internal static DialogueExecutionResult Order(CompanionHumanoid body, int amount, string spoken)
        {
            CompanionSmelter? smelter = body.GetComponent<CompanionSmelter>();
            if (smelter is null)
                return DialogueExecutionResult.Rejected(EconomyLiveText.Get("eco.smelt.module_missing"));
            // The local player is passed to the smelter as the person giving the order.
            return smelter.Order(Player.m_localPlayer, amount, spoken);
        }

        internal static DialogueExecutionResult Resume(CompanionHumanoid body)
        {
            CompanionSmelter? smelter = body.GetComponent<CompanionSmelter>();
            if (smelter is null)
                return DialogueExecutionResult.Rejected(EconomyLiveText.Get("eco.smelt.module_missing"));
            return smelter.Resume(Player.m_localPlayer);
        }

        internal static DialogueExecutionResult Cancel(CompanionHumanoid body)
        {
            CompanionSmelter? smelter = body.GetComponent<CompanionSmelter>();
            if (smelter is null)
                return DialogueExecutionResult.Rejected(EconomyLiveText.Get("eco.smelt.module_missing"));
            return smelter.Cancel(Player.m_localPlayer);
        }

        internal static string Status(CompanionHumanoid body)
        {
            CompanionSmelter? smelter = body.GetComponent<CompanionSmelter>();
            // Unlike the other methods, Status returns plain text, not a DialogueExecutionResult.
            return smelter is null ? EconomyLiveText.Get("eco.smelt.module_missing") : smelter.StatusText();
        }
    }

    public static class CookingCampaignRegistration
    {
        /// <summary>
        /// Keyed weakly on the registry, so a registry is marked as handled without being kept
        /// alive; the stored value is only a marker.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CampaignExecutorRegistry, object> Registered = new System.Runtime.CompilerServices.ConditionalWeakTable<CampaignExecutorRegistry, object>();

        public static System.Func<bool> EnablePolicy { get; set; }
        /// <summary>
        /// A null policy, or one that throws, reads as disabled.
        /// </summary>
        public static bool Enabled { get { try { return EnablePolicy?.Invoke() ?? false; } catch (Exception) { return false; } } }

        public static void Register(CampaignExecutorRegistry registry, UnityEngine.GameObject actor)
        {
            // The actor check uses Unity's object truthiness, so a destroyed GameObject is
            // rejected as well as null.
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (!actor) throw new ArgumentNullException(nameof(actor));
            if (Registered.TryGetValue(registry, out _)) return;
            CompanionCooking? cooking = actor.GetComponent<CompanionCooking>();
            // The component is added up front only when cooking is enabled or a saved ledger must
            // be restored; otherwise it stays null until Begin needs it.
            if (cooking == null && (Enabled || HasSavedLedger(actor))) cooking = actor.AddComponent<CompanionCooking>();
            foreach (CampaignPhaseKind kind in new[] { CampaignPhaseKind.Craft, CampaignPhaseKind.Brew })
                registry.Register(new Executor(kind, actor, cooking, registry.For(kind)));
            Registered.Add(registry, new object());
        }

        /// <summary>
        /// A saved ledger is a non-empty byte array under "lc_cooking_v1", and it is read only on
        /// the owning peer.
        /// </summary>
        private static bool HasSavedLedger(UnityEngine.GameObject actor)
        {
            ZNetView? view = actor.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return false;
            byte[]? saved = view.GetZDO().GetByteArray("lc_cooking_v1", null);
            return saved != null && saved.Length > 0;
        }

        private sealed class Executor : ICampaignPhaseExecutor, ICampaignWalkingExecutor
        {
            private readonly UnityEngine.GameObject actor;
            private CompanionCooking? cooking;
            private readonly ICampaignPhaseExecutor? fallback;
            private bool chosen, started;
            /// <summary>
            /// baseline is the phase's AmountDone at Begin, firstReceipt is the record's Received
            /// count when this executor started cooking, and requested caps the reported total.
            /// </summary>
            private int baseline, firstReceipt, requested;
            public CampaignPhaseKind Kind { get; }

            internal Executor(CampaignPhaseKind kind, UnityEngine.GameObject actor, CompanionCooking? cooking, ICampaignPhaseExecutor? fallback)
            { Kind = kind; this.actor = actor; this.cooking = cooking; this.fallback = fallback; }

            public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
            {
                // Both flags are reset so a reused executor does not carry over the previous
                // phase's routing.
                chosen = false;
                started = false;
                // The phase Item is preferred, and Primary is used when Item is empty.
                string target = phase.Item.Length > 0 ? phase.Item : phase.Primary;
                if (!CompanionCooking.Recognizes(target))
                    return fallback?.Begin(phase, context) ?? CampaignPhaseProgress.Blocked(CampaignBlock.NoExecutor, "No executor for this consumable", false, 0f, 0);
                chosen = true;
                // baseline and requested are set before the permission and readiness checks, so a
                // blocked Begin still leaves Tick reporting the phase's existing amount.
                baseline = phase.AmountDone;
                requested = phase.Amount;
                if (!CookingRules.Permitted(context.Rights, CookingCampaignRegistration.Enabled))
                    return CampaignPhaseProgress.Blocked(CampaignBlock.PermissionOff, CompanionCooking.ReasonText(CookingReason.PermissionOff), false, 0f, 0);
                if (!context.ExecutorLeaseHeld || context.Dead || !context.CommanderPresent)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, "Cooking requires the live commander and body lease", true, 0f, 0);
                // For example, Amount 10 with AmountDone 4 asks cooking for 6; a remaining count
                // of zero or less completes the phase immediately.
                int remaining = phase.Amount - phase.AmountDone;
                if (remaining <= 0) return CampaignPhaseProgress.Done("This cooking portion already has receipts", baseline);
                cooking = cooking ?? actor.GetComponent<CompanionCooking>() ?? actor.AddComponent<CompanionCooking>();
                // An explicit dialogue order takes precedence, so the campaign waits instead of
                // replacing it.
                if (cooking.ExplicitOrderActive)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy, "An explicit cooking order already owns this session", true, 0f, 0);
                if (!cooking.TryBegin(Player.m_localPlayer, target, remaining, out string error))
                    return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorRefused, error, true, 0f, 0);
                started = true;
                // Receipts already counted on the record are captured here so that only receipts
                // gained after this start count toward the phase.
                firstReceipt = cooking.Snapshot?.Received ?? 0;
                return CampaignPhaseProgress.Running("Cooking starts from the real raw input; no product yet", 0f, 0);
            }

            public CampaignPhaseProgress Tick(float dt)
            {
                if (!chosen) return fallback?.Tick(dt) ?? CampaignPhaseProgress.Blocked(CampaignBlock.NoExecutor, "No consumable executor", false, 0f, 0);
                if (!started || cooking == null) return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorRefused, "Cooking did not start", false, 0f, baseline);
                if (cooking.ExplicitOrderActive) return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy, "The explicit cooking driver owns this session", true, 0f, baseline);
                CookingStep step = cooking.Advance(dt);
                CookingRecord? record = cooking.Snapshot;
                // For example, with requested 10, baseline 4, firstReceipt 2 and Received 5, the
                // phase reports min(10, 4 + 3) = 7. Max(0) keeps a Received value below
                // firstReceipt from subtracting.
                int campaignReceived = Math.Min(requested, baseline + Math.Max(0, (record?.Received ?? 0) - firstReceipt));
                if (record != null && record.State == CookingState.Done) return CampaignPhaseProgress.Done(CompanionCooking.ReasonText(CookingReason.Finished), campaignReceived);
                if (record != null && record.State == CookingState.Failed)
                    return CampaignPhaseProgress.Failed(record.Reason == CookingReason.Burnt ? CampaignBlock.NoProgress : CampaignBlock.Unverified, CompanionCooking.ReasonText(record.Reason), false, 0f, campaignReceived);
                if (step.Kind == CookingStepKind.Blocked)
                    return CampaignPhaseProgress.Blocked(Block(step.Reason), CompanionCooking.ReasonText(step.Reason), step.Reason is not (CookingReason.Unverified or CookingReason.DropMissing), 0f, campaignReceived);
                return CampaignPhaseProgress.Running("Cooking: " + (record?.Loaded ?? 0) + " loaded; " + campaignReceived + " received; phase baseline " + baseline, 0f, campaignReceived);
            }

            /// <summary>
            /// Any reason not listed falls through to NotReady.
            /// </summary>
            private static CampaignBlock Block(CookingReason reason) => reason switch
            {
                CookingReason.PermissionOff => CampaignBlock.PermissionOff,
                CookingReason.MissingMaterial => CampaignBlock.MissingMaterial,
                CookingReason.MissingStation => CampaignBlock.MissingStation,
                CookingReason.InventoryBusy => CampaignBlock.ExecutorBusy,
                CookingReason.Timeout => CampaignBlock.BudgetTime,
                CookingReason.UnsafeWood or CookingReason.Combat => CampaignBlock.Unsafe,
                CookingReason.ForeignSlot or CookingReason.Unverified or CookingReason.DropMissing => CampaignBlock.Unverified,
                _ => CampaignBlock.NotReady
            };

            public void Cancel(string reason)
            {
                // When this executor chose the phase, the cancel is not passed to the fallback,
                // and cooking is interrupted only if this executor actually started it.
                if (chosen)
                {
                    if (started) cooking?.Interrupt(CookingReason.Cancelled);
                    started = false;
                    return;
                }
                fallback?.Cancel(reason);
            }

            /// <summary>
            /// A cooking phase whose component was never created counts as safe to leave.
            /// </summary>
            public bool IsSafeToLeave() => chosen ? (cooking?.SafeToLeave ?? true) : (fallback?.IsSafeToLeave() ?? true);

            public bool WantsWalk(out CampaignPoint destination, out float stopDistance, out bool run)
            {
                if (chosen && cooking != null) return cooking.WantsWalk(out destination, out stopDistance, out run);
                // A cooking phase without a component reports no walk and an Unknown destination;
                // the fallback is asked only if it implements the walking interface.
                if (chosen) { destination = CampaignPoint.Unknown; stopDistance = 0f; run = false; return false; }
                if (fallback is ICampaignWalkingExecutor walking) return walking.WantsWalk(out destination, out stopDistance, out run);
                destination = default; stopDistance = 0f; run = false;
                return false;
            }
        }
    }
}
