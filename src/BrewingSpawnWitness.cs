/*
 * Links items spawned by a Fermenter tap to the companion that claimed that station, and turns
 * parsed brewing phrases into grant, revoke, order, resume, pause or status replies. It also holds
 * the two brewing config switches and adds a native-fermenter Brew executor to a campaign
 * registry. The witness patches DelayedTap with a prefix and finalizer that set a per-thread
 * current station, and patches ItemDrop.OnCreateNew so any item created meanwhile is reported to
 * that station's owner. Arm must succeed before the tap for a spawn to be seen, and Release drops
 * the claim. The dialogue adapter and campaign registration read the config through
 * BrewingRuntimePolicy and add a CompanionBrewing component when brewing is enabled or stored
 * pending or order data remains on the network object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class BrewingSpawnWitness
    {
        /// <summary>
        /// Claims keyed by Fermenter instance ID, so each station has at most one owner at a time.
        /// </summary>
        private static readonly Dictionary<int, CompanionBrewing> owners = new Dictionary<int, CompanionBrewing>();
        /// <summary>
        /// installed and rejected latch: after a success Install keeps returning true, and after
        /// any failure it keeps returning false without trying again.
        /// </summary>
        private static bool installed;
        private static bool rejected;
        /// <summary>
        /// The Fermenter whose DelayedTap is running on this thread, or null outside a tap;
        /// ThreadStatic keeps taps on different threads apart.
        /// </summary>
        [ThreadStatic] private static Fermenter source;

        internal static bool Install()
        {
            if (installed)
                return true;
            if (rejected)
                return false;
            Harmony harmony = new Harmony("altarex.livingcompanion.brewing.witness");
            try
            {
                MethodInfo tap = AccessTools.Method(typeof(Fermenter), "DelayedTap");
                MethodInfo created = AccessTools.Method(typeof(ItemDrop), "OnCreateNew", new[] { typeof(ItemDrop), typeof(bool) });
                // If either target method cannot be found, nothing is patched and the witness
                // stays rejected.
                if (tap == null || created == null)
                {
                    rejected = true;
                    return false;
                }
                // A finalizer rather than a postfix restores source even when DelayedTap throws,
                // so later item creations are not attributed to a stale station.
                harmony.Patch(tap,
                    prefix: new HarmonyMethod(typeof(BrewingSpawnWitness), nameof(BeforeTap)),
                    finalizer: new HarmonyMethod(typeof(BrewingSpawnWitness), nameof(AfterTap)));
                harmony.Patch(created,
                    postfix: new HarmonyMethod(typeof(BrewingSpawnWitness), nameof(Created)));
                installed = true;
                return true;
            }
            catch (Exception)
            {
                rejected = true;
                // Removing every patch under this Harmony ID avoids leaving the tap hooked while
                // the creation hook is missing.
                harmony.UnpatchSelf();
                return false;
            }
        }

        /// <summary>
        /// Stale claims go first, meaning owners that are destroyed or have no CurrentStation. A
        /// live claim by a different owner then refuses the call. Re-arming by the same owner, or
        /// replacing a dead one, overwrites the entry. With 64 entries, a new station is refused
        /// but an already listed station is still accepted.
        /// </summary>
        internal static bool Arm(Fermenter station, CompanionBrewing owner)
        {
            int[] stale = owners.Where(pair => !pair.Value || !pair.Value.CurrentStation)
                .Select(pair => pair.Key).ToArray();
            foreach (int key in stale)
                owners.Remove(key);
            int station_id = station.GetInstanceID();
            if (owners.TryGetValue(station_id, out CompanionBrewing active) && active && active != owner)
                return false;
            if (owners.Count >= 64 && !owners.ContainsKey(station_id))
                return false;
            owners[station_id] = owner;
            return true;
        }

        internal static void Release(Fermenter station, CompanionBrewing owner)
        {
            int id = station.GetInstanceID();
            // The owner has to match, so one companion cannot clear another companion's claim.
            if (owners.TryGetValue(id, out CompanionBrewing active) && active == owner)
                owners.Remove(id);
        }

        /// <summary>
        /// The previous source goes into __state so a nested tap can restore the outer station when
        /// it ends.
        /// </summary>
        private static void BeforeTap(Fermenter __instance, out Fermenter __state)
        {
            __state = source;
            source = __instance;
        }

        private static Exception AfterTap(Exception __exception, Fermenter __state)
        {
            source = __state;
            // Returning the caught exception unchanged makes Harmony rethrow it; returning null
            // would swallow it.
            return __exception;
        }

        private static void Created(ItemDrop item)
        {
            // Items count only when they are created during a tap on an armed station whose owner
            // is still alive.
            if (source && owners.TryGetValue(source.GetInstanceID(), out CompanionBrewing owner) && owner)
                owner.ObserveSpawn(source, item);
        }
    }

    internal static class BrewingDialogueAdapter
    {
        /// <summary>
        /// Returns false only when the phrase does not parse as a brewing command; every parsed
        /// phrase returns true with an answer.
        /// </summary>
        internal static bool TryHandle(string text, CompanionHumanoid body, out string answer)
        {
            answer = "";
            if (!Core.BrewingPhraseParser.TryParse(text, out Core.BrewingCommand command, out string amount))
                return false;
            // A non-empty amount string from the parser gets the "amount" reply and no action.
            if (amount.Length > 0)
            {
                answer = CompanionBrewing.Text("amount");
                return true;
            }

            Player player = Player.m_localPlayer;
            ZNetView view = body.GetComponent<ZNetView>();
            // Authority needs all of these: a local player, a valid view owned here, a ZNet
            // instance with zero peer connections, the player's ID equal to the body's Commander,
            // and local control of the body.
            if (!(bool)player || !(bool)view || !view.IsValid() || !view.IsOwner() ||
                !ZNet.instance || ZNet.instance.GetPeerConnections() != 0 ||
                player.GetPlayerID() != body.Commander || !body.CanControlLocally())
            {
                answer = CompanionBrewing.Text("authority");
                return true;
            }
            if (command.Kind == Core.BrewingCommandKind.Grant || command.Kind == Core.BrewingCommandKind.Revoke)
            {
                if (!body.CanInteractLocally())
                {
                    answer = CompanionBrewing.Text("unresolved");
                    return true;
                }
                int grant = command.Kind == Core.BrewingCommandKind.Grant ? 1 : 0;
                // The right is written and then read back, and a value that does not match answers
                // "unresolved" instead of confirming.
                view.GetZDO().Set("lc_brew_right_v1", grant);
                answer = view.GetZDO().GetInt("lc_brew_right_v1", 0) == grant
                    ? CompanionBrewing.Text(grant == 1 ? "granted" : "revoked")
                    : CompanionBrewing.Text("unresolved");
                // A revoke also interrupts any brewing the component is running, with the same
                // answer as its reason.
                if (grant == 0)
                    body.GetComponent<CompanionBrewing>()?.Interrupt(answer);
                return true;
            }

            CompanionBrewing module = body.GetComponent<CompanionBrewing>();
            // Even with brewing disabled, a component is created when a pending string or a
            // non-empty order array is stored, so that stored state has a handler.
            if (!module && (BrewingRuntimePolicy.Enabled ||
                !string.IsNullOrEmpty(view.GetZDO().GetString("lc_brew_pending_v1", "")) ||
                (view.GetZDO().GetByteArray("lc_brew_order_v1", null)?.Length ?? 0) > 0))
                module = body.gameObject.AddComponent<CompanionBrewing>();
            if (!module)
            {
                answer = CompanionBrewing.Text("off");
                return true;
            }
            switch (command.Kind)
            {
                case Core.BrewingCommandKind.Order:
                    answer = module.OrderSpoken(player, command.Item, command.Amount).Message;
                    break;
                case Core.BrewingCommandKind.Resume:
                    answer = module.ResumeSpoken(player).Message;
                    break;
                case Core.BrewingCommandKind.Pause:
                    // A pause interrupts the module and replies with the same "paused" text it
                    // passes as the reason.
                    module.Interrupt(CompanionBrewing.Text("paused"));
                    answer = CompanionBrewing.Text("paused");
                    break;
                // Every other command kind gets the module's status text.
                default:
                    answer = module.StatusText();
                    break;
            }
            return true;
        }
    }

    internal static class BrewingRuntimePolicy
    {
        /// <summary>
        /// Both entries stay null until Bind runs, and the properties below then read as false.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> supply;

        internal static ConfigEntry<bool> Entry => enabled;
        internal static bool Enabled => enabled?.Value ?? false;
        internal static bool SupplyFromChests => supply?.Value ?? false;

        internal static void Bind(ConfigFile config)
        {
            enabled = config.Bind("Brewing", "Enabled", false,
                "Opt-in native Fermenter executor. Spoken orders require the " +
                "commander's separate brewing right; campaign orders require autonomy. " +
                "Native clocks and uncertain receipts are retained.");
            supply = config.Bind("Brewing", "SupplyFromChests", false,
                "Take a real mead or wine base only from a chest with the commander's " +
                "existing item-specific Take grant. Uses the normal Economy journal and walking; " +
                "does not grant chest access.");
        }
    }

    internal static class BrewingCampaignRegistration
    {
        /// <summary>
        /// A weak table keyed by registry allows one executor per registry without keeping the
        /// registry alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Core.CampaignExecutorRegistry, Executor> registered = new ConditionalWeakTable<Core.CampaignExecutorRegistry, Executor>();

        /// <summary>
        /// Returns false for a null registry, a missing actor or disabled brewing. A registry seen
        /// before returns true and keeps the executor from its first registration, though a
        /// component is still added to this actor.
        /// </summary>
        internal static bool Register(Core.CampaignExecutorRegistry registry, GameObject actor)
        {
            if (registry == null || !actor)
                return false;
            if (!BrewingRuntimePolicy.Enabled)
            {
                RetainDisabledReceipt(actor);
                return false;
            }
            CompanionBrewing module = actor.GetComponent<CompanionBrewing>() ??
                actor.AddComponent<CompanionBrewing>();
            if (registered.TryGetValue(registry, out Executor existing))
                return true;
            Executor executor = new Executor(module,
                registry.For(Core.CampaignPhaseKind.Brew));
            registry.Register(executor);
            registered.Add(registry, executor);
            return true;
        }

        /// <summary>
        /// With brewing disabled, a component is added only when the view is valid and owned
        /// locally, none exists yet, and pending or order data is stored.
        /// </summary>
        private static void RetainDisabledReceipt(GameObject actor)
        {
            if (actor.GetComponent<CompanionBrewing>())
                return;
            ZNetView view = actor.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner() ||
                (string.IsNullOrEmpty(view.GetZDO().GetString("lc_brew_pending_v1", "")) &&
                 (view.GetZDO().GetByteArray("lc_brew_order_v1", null)?.Length ?? 0) == 0))
                return;
            actor.AddComponent<CompanionBrewing>();
        }

        /// <summary>
        /// Hands a phase to the brewing module when the fermenter can produce the item, and
        /// otherwise forwards every call to the fallback.
        /// </summary>
        private sealed class Executor : Core.ICampaignPhaseExecutor, Core.ICampaignWalkingExecutor
        {
            private readonly CompanionBrewing module;
            private readonly Core.ICampaignPhaseExecutor fallback;
            private bool brewing;
            /// <summary>
            /// already is the amount done when Begin ran, and requested is the phase target;
            /// progress adds the job's received count to already.
            /// </summary>
            private int already;
            private int requested;

            internal Executor(CompanionBrewing module, Core.ICampaignPhaseExecutor fallback)
            {
                this.module = module;
                this.fallback = fallback;
            }

            public Core.CampaignPhaseKind Kind => Core.CampaignPhaseKind.Brew;

            public Core.CampaignPhaseProgress Begin(Core.CampaignPhase phase, Core.CampaignContext context)
            {
                brewing = false;
                // An empty Item falls back to the phase's Primary.
                string requested_item = string.IsNullOrEmpty(phase.Item) ? phase.Primary : phase.Item;
                GameObject prefab = ZNetScene.instance
                    ? ZNetScene.instance.GetPrefab("fermenter") : null;
                // The quote is made against the fermenter prefab's component, not a placed
                // station.
                Fermenter station = prefab ? prefab.GetComponent<Fermenter>() : null;
                if (!station || !CompanionBrewing.TryQuote(station, requested_item, out Core.BrewingSpec spec) || spec == null)
                    return fallback?.Begin(phase, context) ??
                        Core.CampaignPhaseProgress.Blocked(Core.CampaignBlock.NoExecutor,
                            "no native Fermenter conversion for this output");
                brewing = true;
                already = phase.AmountDone;
                requested = phase.Amount;
                // For example, AmountDone 5 with Amount 5 finishes at once without checking rights
                // or starting a job.
                if (already >= requested)
                    return Core.CampaignPhaseProgress.Done("already confirmed brewing output", already);
                if (!context.ExecutorLeaseHeld || !context.Has(Core.CampaignRights.Autonomy))
                    return Core.CampaignPhaseProgress.Blocked(Core.CampaignBlock.PermissionOff,
                        "brewing requires campaign autonomy and executor ownership", amountDone: already);
                // The time needed is computed for the remaining amount only (requested minus
                // already), from the spec's yield and seconds.
                double expected = Core.BrewingRules.RequiredSeconds(requested - already,
                    spec.Yield, spec.Seconds);
                // An infinite budget skips this check, while NaN, negative infinity or a budget
                // shorter than expected blocks the phase.
                if (!double.IsPositiveInfinity(context.Budget.SecondsLeft) &&
                    (!Core.BrewingRules.Finite(context.Budget.SecondsLeft) || context.Budget.SecondsLeft < expected))
                    return Core.CampaignPhaseProgress.Blocked(Core.CampaignBlock.BudgetTime,
                        "brewing phase budget cannot cover the real native fermentation duration and bounded collection",
                        amountDone: already);
                // The module is asked only for the missing amount, and its refusal reason is
                // passed on.
                if (!module.Begin(requested_item, requested - already, out string reason))
                    return Core.CampaignPhaseProgress.Blocked(Core.CampaignBlock.ExecutorRefused,
                        reason, amountDone: already);
                return Progress();
            }

            public Core.CampaignPhaseProgress Tick(float dt)
            {
                if (!brewing)
                    return fallback?.Tick(dt) ?? Core.CampaignPhaseProgress.Blocked(Core.CampaignBlock.NoExecutor,
                        "brewing fallback missing");
                module.Tick(dt);
                return Progress();
            }

            /// <summary>
            /// Checks run in this order: persistence error, missing job, done, blocked, and
            /// otherwise running. For example, already 2, Received 3 and requested 10 give 5 and a
            /// fraction of 0.5.
            /// </summary>
            private Core.CampaignPhaseProgress Progress()
            {
                Core.BrewingJob job = module.CurrentJob;
                int current = already + (job?.Received ?? 0);
                if (module.PersistenceError)
                    return Core.CampaignPhaseProgress.Blocked(Core.CampaignBlock.ExportFull,
                        module.LastReason, false, requested > 0 ? (float)current / requested : 0f, current);
                if (job == null)
                    return Core.CampaignPhaseProgress.Blocked(Core.CampaignBlock.ExecutorRefused,
                        module.LastReason, amountDone: already);
                if (job.Phase == Core.BrewingPhase.Done)
                    return Core.CampaignPhaseProgress.Done(module.LastReason, current);
                if (job.Phase == Core.BrewingPhase.Blocked)
                    return Core.CampaignPhaseProgress.Blocked(Core.CampaignBlock.ExecutorBlocked,
                        CompanionBrewing.Text(Core.BrewingTexts.ReasonKey(job.Reason)),
                        false, requested > 0 ? (float)current / requested : 0f, current);
                return Core.CampaignPhaseProgress.Running(module.LastReason,
                    requested > 0 ? (float)current / requested : 0f, current);
            }

            public void Cancel(string reason)
            {
                if (brewing)
                    module.Cancel(reason);
                else
                    fallback?.Cancel(reason);
            }

            /// <summary>
            /// With no brewing and no fallback, leaving is allowed.
            /// </summary>
            public bool IsSafeToLeave() => brewing ? module.IsSafeToLeave() : fallback?.IsSafeToLeave() ?? true;

            public bool WantsWalk(out Core.CampaignPoint destination, out float stopDistance, out bool run)
            {
                if (brewing)
                    return module.WantsWalk(out destination, out stopDistance, out run);
                if (fallback is Core.ICampaignWalkingExecutor walking)
                    return walking.WantsWalk(out destination, out stopDistance, out run);
                // Without a walking executor, no walk is requested and the out values get harmless
                // defaults.
                destination = default;
                stopDistance = 1.1f;
                run = false;
                return false;
            }
        }
    }
}
