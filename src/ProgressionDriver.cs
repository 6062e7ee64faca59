/*
 * Drives one companion NPC's persisted crafting chain on the client that owns the NPC. It loads
 * the chain state from the NPC's ZDO, advances it every half second, and answers the commander's
 * propose, confirm, resume and cancel orders, plus a deferred gear-upgrade offer. The decisions
 * live in ProgressionDriverCore; the nested GameAdapter is what the core calls back into to
 * observe inventory, containers, stations and sources, judge blockers, start and poll economy,
 * smelting and gather actions, and write state back. Loading is lazy through EnsureLoaded and is
 * redone whenever ownership is regained. Ticks, proposals, confirms, resumes and offers refresh
 * the live recipe catalog first and stop while it is unavailable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// The recursive crafting chain's checked-state owner and its only act: the existing
/// <see cref="CompanionEconomy"/> task. One step per owner tick; this file is the tick, the
/// persistence mirror, and the game-side adapter.
/// </summary>
public sealed class ProgressionDriver : MonoBehaviour
{
    /// <summary>
    /// ZDO key holding the encoded chain run; GameAdapter.Persist writes it and EnsureLoaded reads
    /// it.
    /// </summary>
    internal const string StateKey = "lc_chain_v1";
    /// <summary>
    /// ZDO key that receives a byte-exact copy of a StateKey blob that failed to decode.
    /// EnsureLoaded writes it and never writes StateKey itself on that path.
    /// </summary>
    internal const string BackupKey = "lc_chain_backup_v1";
    /// <summary>
    /// Minimum seconds between chain steps; Update accumulates frame time against it.
    /// </summary>
    internal const float TickSeconds = 0.5f;

    /// <summary>
    /// Components cached once in Awake; Update and the adapter read them through the owner.
    /// </summary>
    private CompanionHumanoid body;
    private ZNetView view;
    private CompanionEconomy economy;
    /// <summary>
    /// The chain core and its adapter are created together in EnsureLoaded. Both are nulled when
    /// ownership is regained, so the next tick reloads from the ZDO.
    /// </summary>
    private ProgressionDriverCore core;
    private GameAdapter adapter;
    /// <summary>
    /// Ownership seen on the previous frame, used to detect the moment this client becomes owner.
    /// </summary>
    private bool wasOwner;
    /// <summary>
    /// Frame time accumulated since the last step.
    /// </summary>
    private float tickTimer;

    // What the last persisted blob said when it could not be used.
    private string loadNote = "";

    /// <summary>
    /// Looks up sibling components once. Any of them may be absent; EnsureLoaded refuses to load
    /// while the body or economy is null.
    /// </summary>
    private void Awake()
    {
        body = GetComponent<CompanionHumanoid>();
        view = GetComponent<ZNetView>();
        economy = GetComponent<CompanionEconomy>();
    }

    /// <summary>
    /// Per-frame driver, run only on the owning client. It reloads after an ownership change, waits
    /// for loading, interrupts the chain while the NPC is dead, and otherwise steps a running chain
    /// and prunes permits once per TickSeconds.
    /// </summary>
    private void Update()
    {
        if (view == null || !view || !view.IsValid())
        {
            return;
        }
        // Clearing wasOwner here means that regaining ownership later goes through the reload
        // branch below.
        if (!view.IsOwner())
        {
            wasOwner = false;
            return;
        }
        if (!wasOwner)
        {
            // A fresh owner has not loaded the persisted blob: load it on the next tick rather
            // than trusting an older in-memory value.
            wasOwner = true;
            core = null;
            adapter = null;
        }
        // Nothing runs while ZNet reports any peer connection, or before EnsureLoaded succeeds.
        if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 || !EnsureLoaded())
        {
            return;
        }
        // Checked before the timer, so Interrupt is called on every frame while the NPC is dead,
        // not once per tick.
        if (body.IsDead())
        {
            core.Interrupt(EconomyLiveText.Get("eco.chain.npc_died"));
            return;
        }

        // The timer resets to zero instead of subtracting, so the overshoot is dropped. With 0.2 s
        // frames: 0.2, 0.4, then 0.6 steps and restarts at 0.
        tickTimer += Time.deltaTime;
        if (tickTimer < TickSeconds)
        {
            return;
        }
        tickTimer = 0f;
        if (core.Run.Phase == ChainPhase.Running)
        {
            StepRunning();
        }
        // Pruning runs on every tick whatever the phase; it acts only once the run has left
        // Running.
        PruneChainPermissions();
    }

    /// <summary>
    /// Advances a running chain by one core step. The recipe catalog is rebuilt first; then either
    /// the interruption check stops the chain or the core ticks.
    /// </summary>
    private void StepRunning()
    {
        // Refresh also rebuilds the upgrade catalog that GameAdapter.Catalog hands the core, so it
        // must run before any core call.
        if (adapter.Refresh() == null)
        {
            // Missing catalogue: the core is NOT poked. A step it cannot verify never completes.
            return;
        }
        // Danger is checked before Tick, so a step never starts or completes during a threat.
        var step = core;
        var blocker = DetectInterruption();
        if (blocker != null)
        {
            step.Interrupt(blocker);
            return;
        }
        step.Tick();
    }

    /// <summary>
    /// One tick now, in the same order as <see cref="Update"/>. Returns the run or null.
    /// </summary>
    internal ChainRun TickNow()
    {
        if (view == null || !view || !view.IsValid() || !view.IsOwner() || !EnsureLoaded())
        {
            return null;
        }
        if (core.Run.Phase == ChainPhase.Running)
        {
            StepRunning();
        }
        PruneChainPermissions();
        return core.Run;
    }

    /// <summary>
    /// Only an owning client with a running chain interrupts it here, so a non-owner being
    /// destroyed does not touch the persisted state.
    /// </summary>
    private void OnDestroy()
    {
        if (core != null && core.Run.Phase == ChainPhase.Running && view != null && view && view.IsValid() && view.IsOwner())
        {
            core.Interrupt(EconomyLiveText.Get("eco.chain.npc_unloaded"));
        }
    }

    /// <summary>Interrupt a running chain as if the NPC unloaded (OnDestroy).</summary>
    internal void InterruptForUnload() => OnDestroy();

    // ------------------------------------------------------------ load / detect / prune

    private bool EnsureLoaded()
    {
        if (core != null)
        {
            return true;
        }
        // Wait until the NPC and economy state have been restored; nothing runs over an
        // unrestored economy.
        if (body == null || !body.StateReady || economy == null || !economy.ReadyForControl)
        {
            return false;
        }
        // A zero world id, an empty lc_id or a zero commander keeps loading pending. The decoded
        // blob is bound to exactly these three values.
        var world = ZNet.instance.GetWorldUID();
        var npcId = view.GetZDO().GetString("lc_id", "");
        var author = body.Commander;
        if (world == 0 || npcId.Length == 0 || author == 0)
        {
            return false;
        }

        // The adapter is stored before decoding because the core's constructor receives it, and
        // Bind must follow construction to give the adapter its core.
        var chain = new GameAdapter(this, world, npcId, author);
        adapter = chain;
        ChainRun loaded = null;
        var raw = view.GetZDO().GetByteArray(StateKey);
        if (raw != null && raw.Length != 0)
        {
            // TryDecode checks the blob against this world, NPC and commander; a false result or a
            // null run both count as unusable.
            if (!ProgressionChainCodec.TryDecode(raw, world, npcId, author, out loaded)
                || loaded == null)
            {
                // Damaged, foreign identity or schema mismatch: preserve the byte-exact backup
                // and surface the problem; never run blind and never overwrite the evidence.
                view.GetZDO().Set(BackupKey, raw);
                loadNote = EconomyLiveText.Get("eco.chain.saved_damaged");
                loaded = null;
            }
        }
        core = new ProgressionDriverCore(chain, null, loaded,
            goal => GearUpgradeChain.IsUpgradeId(goal) ? chain.Name(goal) : goal);
        chain.Bind(core);

        if (loaded != null)
        {
            // The in-flight reference is registered with the economy before the Running branch
            // below blanks it, so the economy still sees the task this state started.
            if (loaded.InFlightRef.Length > 0)
            {
                // Reborrow the action this state owns or finalise it; never leave it orphaned.
                economy.ChainRegister(loaded.InFlightRef);
            }
            // Pausing clears every in-flight field and persists immediately. A resume then starts
            // from a clean Wait state instead of polling a reference the new owner never started.
            if (loaded.Phase == ChainPhase.Running)
            {
                // A running chain over a freshly restored owner has lost its in-memory poll:
                // pause it for the commander instead of continuing blind.
                loaded.Phase = ChainPhase.Paused;
                loaded.Pause = ChainPause.Interrupted;
                loaded.InFlightKind = ChainActionKind.Wait;
                loaded.InFlightRef = "";
                loaded.InFlightItem = "";
                loaded.InFlightAmount = 0;
                loaded.FlightMs = 0;
                loaded.Reason = EconomyLiveText.Get("eco.chain.world_reloaded");
                chain.Persist(loaded);
            }
        }
        return true;
    }

    /// <summary>
    /// Maps the NPC's current activity to an interruption reason. Only the danger-pause and retreat
    /// codes interrupt; any other code returns null, letting the chain tick.
    /// </summary>
    private string DetectInterruption()
    {
        var status = CompanionStatusReporter.CodeFor(body);
        if (status == ActivityStatusTexts.CodeOf(ActivityReason.PausedForDanger)
            || status == ActivityStatusTexts.CodeOf(ActivityReason.Retreating))
        {
            return EconomyLiveText.Get("eco.chain.danger");
        }
        return null;
    }

    /// <summary>
    /// Drop a chain-granted craft permit once the chain that asked for it is no longer active -
    /// the NPC must not keep a capability no foreground asked for.
    /// </summary>
    private void PruneChainPermissions()
    {
        // Permits are kept while the chain is Running. A run with no temporary permits, or no
        // economy component, is left alone.
        var run = core?.Run;
        if (run == null || run.Phase == ChainPhase.Running || run.TempCraftPermissions.Count == 0 || economy == null)
        {
            return;
        }
        var changed = false;
        // Iterates a copy because entries are removed inside the loop. A permit the economy does
        // not confirm as revoked stays listed and is retried on a later tick.
        foreach (var prefab in run.TempCraftPermissions.ToArray())
        {
            if (economy.ChainRevokeCraft(prefab))
            {
                run.TempCraftPermissions.Remove(prefab);
                changed = true;
            }
        }
        // Persists only when at least one permit was actually removed, so idle ticks do not
        // rewrite the ZDO.
        if (changed)
        {
            adapter?.Persist(run);
        }
    }

    // -------------------------------------------------------------- the dialogue edges

    private static string L(string key, string ru, string en) => CompanionLocalization.Text(key, ru, en);

    /// <summary>
    /// The readiness, presence and commander checks shared by every chain-shaped order.
    /// </summary>
    private bool Gate(Player player, out string reason)
    {
        reason = "";
        // The Gate also lazily loads, so an order can arrive before the first tick has created the
        // core.
        if (core == null && !EnsureLoaded())
        {
            reason = L("chain.not_ready",
                "Модуль цепочки изготовления ещё не готов: состояние NPC или хозяйства не восстановлено.",
                "The crafting chain is not ready yet: NPC or economy state has not been restored.");
            return false;
        }
        if (player == null || player != Player.m_localPlayer || player.GetPlayerID() != body.Commander || !body.CanInteractLocally())
        {
            reason = L("chain.presence_gate",
                "Подойди ближе (до 3 м, с прямой видимостью): без этого цепочку изготовления не принимаю.",
                "Come closer (within 3 m, in line of sight): I will not take a crafting chain otherwise.");
            return false;
        }
        if (economy == null || !economy.ReadyForControl)
        {
            reason = EconomyLiveText.Format("eco.chain.economy_not_ready",
                economy?.LastReason ?? EconomyLiveText.Get("eco.chain.module_unavailable"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Turns a spoken item and amount into a proposed plan and a reply line; nothing is executed
    /// here. With exactPrefab the spoken text is used as the prefab id directly; otherwise it is
    /// resolved against the live recipe names.
    /// </summary>
    internal DialogueExecutionResult Propose(Player player, string spoken, int amount, bool exactPrefab)
    {
        if (!Gate(player, out var gateReason))
        {
            return DialogueExecutionResult.Rejected(gateReason);
        }
        var catalog = adapter.Refresh();
        if (catalog == null)
        {
            return DialogueExecutionResult.Rejected(L("chain.catalog_missing",
                "Данные рецептов игры ещё не загружены; ничего не запущено.",
                "The game's recipe data is not loaded yet; nothing was started.")
                + (ObjectDbRecipeCatalog.LastFailure.Length > 0 ? " " + ObjectDbRecipeCatalog.LastFailure : ""));
        }

        var item = spoken;
        if (!exactPrefab)
        {
            var match = CraftNameResolver.Resolve(spoken, catalog.CraftNameEntries());
            if (match.Status == CraftNameStatus.None)
            {
                return DialogueExecutionResult.Rejected(CompanionLocalization.Format("chain.not_found",
                    "Не нашёл предмет «{0}» среди рецептов этой игры. Назови его так, как он называется в игре; ничего не запущено.",
                    "I found no item \"{0}\" among this game's recipes. Say it the way the game names it; nothing was started.", spoken));
            }
            if (match.Status == CraftNameStatus.Ambiguous)
            {
                // Lists the shown options by display name, falling back to prefab, and appends how
                // many more matched. For example, with 7 matches and 5 options shown, the list
                // ends with "; +2".
                var names = string.Join("; ", match.Options.Select(o => o.Display.Length > 0 ? o.Display : o.Prefab))
                    + (match.TotalMatches > match.Options.Count ? "; +" + (match.TotalMatches - match.Options.Count).ToString(CultureInfo.InvariantCulture) : "");
                // The first option is offered as the example phrase: its display name lowercased,
                // or its raw prefab when it has no display name.
                var first = match.Options[0].Display.Length > 0 ? match.Options[0].Display.ToLowerInvariant() : match.Options[0].Prefab;
                return DialogueExecutionResult.Rejected(CompanionLocalization.Format("chain.ambiguous",
                    "«{0}» подходит к нескольким предметам: {1}. Скажи точнее, например «создай {2}». Ничего не запущено.",
                    "\"{0}\" matches several items: {1}. Be more exact, for example \"craft {2}\". Nothing was started.",
                    spoken, names, first));
            }
            item = match.Prefab;
        }

        // The core builds the plan and records it as pending. A null plan carries the refusal
        // reason back to the speaker.
        var plan = core.Propose(item, amount, out var reason);
        if (plan == null)
        {
            return DialogueExecutionResult.Rejected(reason);
        }
        // Blockers are judged against the snapshot the planner saw through Observe. An empty
        // snapshot stands in when none was taken yet.
        var snapshot = adapter.LastSnapshot;
        var line = CraftChainReply.Proposal(plan, snapshot, catalog.DisplayName,
            step => adapter.Blocker(step, snapshot ?? new ProgressionSnapshot()), 900);
        // The reply warns when the catalog reports incomplete game data, but the proposal still
        // stands.
        if (catalog.Incomplete)
        {
            line += " " + EconomyLiveText.Get("eco.chain.game_data_partial");
        }
        return DialogueExecutionResult.Accepted(line);
    }

    /// <summary>
    /// Starts the pending plan after the gate and a catalog refresh; the core decides whether there
    /// is anything to confirm and why not.
    /// </summary>
    internal DialogueExecutionResult Confirm(Player player)
    {
        if (!Gate(player, out var gateReason))
        {
            return DialogueExecutionResult.Rejected(gateReason);
        }
        if (adapter.Refresh() == null)
        {
            return DialogueExecutionResult.Rejected(L("chain.catalog_missing",
                "Данные рецептов игры ещё не загружены; ничего не запущено.",
                "The game's recipe data is not loaded yet; nothing was started."));
        }
        if (!core.Confirm(out var reason))
        {
            return DialogueExecutionResult.Rejected(reason);
        }
        return Report(L("chain.confirmed", "Подтверждено.", "Confirmed."));
    }

    /// <summary>
    /// Continues a paused chain, with the same gate and catalog refresh as Confirm. Refusal reasons
    /// come from the core.
    /// </summary>
    internal DialogueExecutionResult Resume(Player player)
    {
        if (!Gate(player, out var gateReason))
        {
            return DialogueExecutionResult.Rejected(gateReason);
        }
        if (adapter.Refresh() == null)
        {
            return DialogueExecutionResult.Rejected(L("chain.catalog_missing",
                "Данные рецептов игры ещё не загружены; ничего не запущено.",
                "The game's recipe data is not loaded yet; nothing was started."));
        }
        if (!core.Resume(out var reason))
        {
            return DialogueExecutionResult.Rejected(reason);
        }
        return Report(L("chain.resumed", "Продолжаю.", "Resuming."));
    }

    /// <summary>
    /// Cancels any active run, commander order or pending offer alike, without refreshing the
    /// catalog. Permits are pruned right away instead of waiting for the next tick.
    /// </summary>
    internal DialogueExecutionResult Cancel(Player player)
    {
        if (!Gate(player, out var gateReason))
        {
            return DialogueExecutionResult.Rejected(gateReason);
        }
        if (!core.Run.Active)
        {
            return DialogueExecutionResult.Rejected(L("chain.none_to_cancel",
                "Нет цепочки изготовления, которую можно отменить.",
                "There is no crafting chain to cancel."));
        }
        core.Cancel(EconomyLiveText.Get("eco.chain.cancelled_by_commander"));
        PruneChainPermissions();
        return DialogueExecutionResult.Accepted(L("chain.cancelled",
            "Цепочка изготовления отменена. Уже сделанное остаётся в инвентаре; оставшиеся этапы не выполняются.",
            "The crafting chain is cancelled. What was already made stays in my inventory; the remaining steps will not run."));
    }

    // ----------------------------------------------------- deferred gear-upgrade offer

    /// <summary>
    /// Offer to upgrade worn gear found during work, only when the assessment says the upgrade
    /// can be sourced. Never starts anything; it files a pending offer the commander confirms
    /// or refuses on its own line.
    /// </summary>
    internal bool OfferGearUpgrade(string prefab, int quality, out GearUpgradeAssessment assessment, out string work)
    {
        assessment = GearUpgradeAssessment.Unfit(null);
        work = "";
        if (view == null || !view || !view.IsValid() || !view.IsOwner() || ZNet.instance == null
            || ZNet.instance.GetPeerConnections() != 0 || body.IsDead())
        {
            return false;
        }
        if (core == null && !EnsureLoaded())
        {
            return false;
        }
        // An existing offer may be replaced by a new one; any other active run blocks the offer.
        if (core.Run.Active && !GearUpgradeChain.IsOffer(core.Run))
        {
            // A live commander order is never overwritten by an offer.
            return false;
        }
        if (adapter.Refresh() == null)
        {
            return false;
        }
        var id = GearUpgradeChain.IdOf(prefab, quality);
        // Measuring the facts also records the station found, which the snapshot's station probe
        // reads back.
        var facts = adapter.UpgradeFacts(prefab, quality);
        if (facts == null)
        {
            return false;
        }
        var snapshot = adapter.Observe();
        // Plans one craft of the upgrade id against a fresh snapshot, with the planning time
        // capped by the core's limits.
        var plan = ProgressionPlanner.Plan(
            ProgressionGoal.ForItem(id, 1, ProgressionQuantityMode.Craft),
            snapshot, adapter.Catalog,
            new ProgressionBudget { MaxPlanningMilliseconds = core.Limits.PlanningMilliseconds });
        assessment = GearUpgradeChain.Assess(plan, facts,
            step => adapter.Blocker(step, snapshot));
        if (assessment.Sourcing != GearUpgradeSourcing.Offer)
        {
            return false;
        }
        // Filing the offer reuses the commander's proposal path, so it becomes the pending plan
        // that Confirm starts.
        if (core.Propose(id, 1, out _) == null)
        {
            return false;
        }
        core.Run.Reason = "Жду подтверждения: это моё предложение улучшить снаряжение";
        // Persisted right away so the pending offer and its reason survive reload.
        adapter.Persist(core.Run);
        // Summarises the planned work for the offer line.
        work = GearUpgradeChain.WorkSummary(plan, id, adapter.Name, 6);
        return true;
    }

    /// <summary>
    /// True only while the pending run is an offer for this exact prefab and quality.
    /// </summary>
    internal bool OfferPending(string prefab, int quality)
        => core != null && GearUpgradeChain.IsOffer(core.Run) && core.Run.Item == GearUpgradeChain.IdOf(prefab, quality);

    /// <summary>
    /// Cancels only a pending offer; a commander-ordered chain is left untouched and false is
    /// returned.
    /// </summary>
    internal bool WithdrawOffer(string reason)
    {
        if (core == null || !GearUpgradeChain.IsOffer(core.Run))
        {
            return false;
        }
        core.Cancel(reason);
        return true;
    }

    /// <summary>
    /// Used as the status formatter's naming function; before loading, it returns the raw id.
    /// </summary>
    private string DisplayOf(string id) => adapter == null ? id : adapter.Name(id);

    /// <summary>
    /// Builds the reply after Confirm or Resume from the run's state after the core call. The note
    /// about counting only held items is added for phases other than Paused and Done.
    /// </summary>
    private DialogueExecutionResult Report(string prefix)
    {
        var run = core.Run;
        var status = CraftChainReply.Status(run, DisplayOf);
        if (run.Phase == ChainPhase.Paused)
        {
            return DialogueExecutionResult.Accepted(prefix + " " + status);
        }
        if (run.Phase == ChainPhase.Done)
        {
            return DialogueExecutionResult.Accepted(prefix + " " + status);
        }
        return DialogueExecutionResult.Accepted(prefix + " " + status + " " + L("chain.result_note",
            "Результат считаю только по фактическим предметам.",
            "I count the result only by the items I actually hold."));
    }

    // --------------------------------------------- read-only status for the reply methods

    /// <summary>True while a chain other than a pending gear-upgrade offer is active.</summary>
    public bool Active => core != null && core.Run.Active && !GearUpgradeChain.IsOffer(core.Run);

    /// <summary>What the last persisted blob said when it could not be used; empty when sound.</summary>
    public string LoadNote => loadNote;

    /// <summary>
    /// The chain's status line; empty when the NPC is idle.
    /// </summary>
    public string Summary => core != null && core.Run.Phase != ChainPhase.Idle
        ? CraftChainReply.Status(core.Run, DisplayOf)
        : "";

    /// <summary>The current run, read without owning it.</summary>
    internal ChainRun CurrentRun => core?.Run;

    // -------------------------------------------------------------- the game-side adapter

    /// <summary>
    /// The game-side chain members. Decisions are already made by the core; this maps them
    /// onto game facts and operations.
    /// </summary>
    private sealed class GameAdapter : IChainAdapter, IChainScoutAdvisor
    {
        /// <summary>
        /// Distance used when checking for nearby raw materials during Observe.
        /// </summary>
        private const float ScoutReach = 32f;
        /// <summary>
        /// Search radius bounds for a harvest or gather step; RadiusFor clamps the measured source
        /// distance into them.
        /// </summary>
        private const float ChainMinRadius = 32f;
        private const float ChainMaxRadius = 64f;

        /// <summary>
        /// The raw materials checked for a nearby source on each Observe.
        /// </summary>
        private static readonly string[] HarvestableResources = { "Wood", "CopperOre", "IronScrap" };

        private readonly ProgressionDriver owner;
        private readonly long world;
        private readonly long author;
        private readonly string npc;
        private ObjectDbRecipeCatalog catalog;
        private GearUpgradeCatalog upgradeCatalog;
        private ProgressionDriverCore core;
        internal ProgressionSnapshot LastSnapshot;

        // Stations found while measuring upgrade facts, read back by the station probe.
        private readonly Dictionary<string, int> upgradeStations = new(StringComparer.Ordinal);
        /// <summary>
        /// Source distance per item, cleared on each Observe and filled as the planner probes
        /// sources.
        /// </summary>
        private readonly Dictionary<string, float> taskRadius = new(StringComparer.Ordinal);

        // The gather flight currently measured and when it started.
        private string gatherFlightRef = "";
        /// <summary>
        /// Time.time at which the tracked gather flight started; Poll derives the flight's age from
        /// it.
        /// </summary>
        private float gatherFlightStarted;

        internal GameAdapter(ProgressionDriver owner, long world, string npc, long author)
        {
            this.owner = owner;
            this.world = world;
            this.npc = npc;
            this.author = author;
        }

        /// <summary>
        /// Must be called once after the core is built, since Abort and Start read the run through
        /// it.
        /// </summary>
        internal void Bind(ProgressionDriverCore value) => core = value;

        /// <summary>
        /// Upgrade ids are named through the upgrade catalog logic; other ids use the recipe
        /// catalog's display name, or stay raw before any Refresh.
        /// </summary>
        internal string Name(string id)
        {
            return GearUpgradeChain.TryParse(id, out var basePrefab, out var quality)
                ? GearUpgradeChainWorld.Name(catalog, basePrefab, quality)
                : catalog == null ? id : catalog.DisplayName(id);
        }

        /// <summary>
        /// Rebuild the recipe index from LIVE ObjectDB data - never a hard-coded list. Every chain
        /// call re-reads this. Null while the data is not ready: callers must not poll or execute.
        /// </summary>
        internal ObjectDbRecipeCatalog Refresh()
        {
            // The upgrade catalog wraps the fresh recipe catalog and measures upgrade facts
            // through UpgradeFacts on demand, so station findings accumulate as it is queried.
            catalog = ObjectDbRecipeCatalog.Current();
            upgradeCatalog = catalog == null ? null : new GearUpgradeCatalog(catalog, UpgradeFacts);
            return catalog;
        }

        /// <summary>
        /// The measured facts of upgrading one worn piece - shared with the deferred offer
        /// assessment. Records the station so the planner's station check can read it.
        /// </summary>
        internal GearUpgradeFacts UpgradeFacts(string prefab, int quality)
        {
            var facts = GearUpgradeChainWorld.Facts(Economy, Body, prefab, quality);
            if (facts != null && facts.Station.Length > 0)
            {
                // Later findings for the same station overwrite earlier ones.
                upgradeStations[facts.Station] = facts.StationFound;
            }
            return facts;
        }

        // ------------------------------------------------------ IChainScoutAdvisor
        // Advice about where a step's item may be found; never an action.

        public string AdviseScout(ProgressionStep step)
            => step == null ? null : SourceMemoryHooks.ChainAdvice(owner, step.Item);

        /// <summary>
        /// Throws until a Refresh has succeeded, so core calls must follow a non-null Refresh.
        /// </summary>
        public IRecipeCatalog Catalog => upgradeCatalog ?? throw new InvalidOperationException("Recipe catalog is not loaded");

        /// <summary>
        /// The client's monotonic clock in milliseconds.
        /// </summary>
        public long NowMilliseconds => (long)(Time.realtimeSinceStartupAsDouble * 1000d);

        /// <summary>
        /// The NPC's last command stamp from the ZDO, 0 when none was recorded.
        /// </summary>
        public long CommandStamp => owner.view.GetZDO().GetLong("lc_last_command", 0);

        private CompanionHumanoid Body => owner.body;
        private CompanionEconomy Economy => owner.economy;

        /// <summary>
        /// Counts stock for one item. Unlike Observe, the plain-item path sums every stack whose
        /// drop prefab matches, equipped or broken included.
        /// </summary>
        public int Held(string item)
        {
            if (GearUpgradeChain.TryParse(item, out var basePrefab, out var quality))
            {
                return GearUpgradeChainWorld.Held(Body, basePrefab, quality);
            }
            var inventory = Body.GetInventory();
            var total = 0;
            foreach (var entry in inventory.GetAllItems())
            {
                if (entry?.m_shared != null && entry.m_dropPrefab && entry.m_dropPrefab.name == item)
                {
                    total += entry.m_stack;
                }
            }
            return total;
        }

        /// <summary>
        /// Builds the planner's view of the world. That view covers held tools, usable spare stock,
        /// protected food, containers, and lazy probes for stations and sources. The result is kept
        /// in LastSnapshot for the proposal reply.
        /// </summary>
        public ProgressionSnapshot Observe()
        {
            var recipes = catalog ?? throw new InvalidOperationException("Recipe catalog is not loaded");
            var snapshot = new ProgressionSnapshot();
            var inventory = Body.GetInventory();
            foreach (var entry in inventory.GetAllItems())
            {
                if (entry?.m_shared == null || !entry.m_dropPrefab || entry.m_stack <= 0)
                {
                    continue;
                }
                var prefab = entry.m_dropPrefab.name;
                var usable = !entry.m_shared.m_useDurability || entry.m_durability > 0f;
                var tool = recipes.GetTool(prefab);
                if (tool != null)
                {
                    // Tools are recorded before the equipped and quest filters, so an equipped
                    // tool still counts as a tool. A broken one is kept too, but marked unusable.
                    snapshot.HeldTools.Add(new ProgressionTool(prefab, tool.Skill, tool.Tier, usable));
                }
                // Equipped and quest items are never offered as stock.
                if (entry.m_equipped || entry.m_shared.m_questItem)
                {
                    continue;
                }
                if (!usable)
                {
                    // Broken gear is not counted as stock.
                    continue;
                }
                // Stacks of the same prefab are summed. For example, 10 plus 5 of one item gives
                // 15.
                snapshot.Inventory[prefab] = snapshot.Inventory.TryGetValue(prefab, out var sum) ? sum + entry.m_stack : entry.m_stack;
                if (entry.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                    && (entry.m_shared.m_food > 0f || entry.m_shared.m_foodStamina > 0f))
                {
                    // For food, the protected minimum follows the running total, so the whole held
                    // food stock is reserved rather than a fixed amount.
                    snapshot.ProtectedMinimum[prefab] = snapshot.Inventory[prefab];
                }
            }

            var observed = false;
            // Without an economy component the container list is empty and reported as not
            // observed.
            snapshot.Containers = Economy != null ? Economy.ChainContainers(out observed) : new List<ProgressionContainer>();
            snapshot.ContainersObserved = Economy != null && observed;

            // A station is known when one stands nearby or was found for an upgrade.
            var here = Body.transform.position;
            // The probe keeps the position from observation time. A station counts if one stands
            // nearby now or an upgrade measurement found it, taking the larger of the two values.
            snapshot.StationProbe = id =>
                Math.Max(HarvestChainAdvice.ProbeStation(here, id),
                    upgradeStations.TryGetValue(id, out var found) ? found : 0);
            foreach (var resource in HarvestableResources)
            {
                // Raw material standing nearby is a known source; nothing is touched.
                if (NativeHarvestTargets.Find(Body, resource, here, ScoutReach, out _, out _))
                {
                    snapshot.SourceStatus[resource] = ProgressionSourceStatus.Known;
                }
            }
            // Cleared before the new probe is installed, so radii from an older snapshot cannot
            // leak into this plan.
            taskRadius.Clear();
            // The probe runs only when the planner asks. Each Known answer records the measured
            // distance for RadiusFor to use when the step starts.
            snapshot.SourceProbe = item =>
            {
                var status = ChainSourceProbe.Status(Body, item, here, out var head);
                if (status == ProgressionSourceStatus.Known)
                {
                    taskRadius[item] = head;
                }
                return status;
            };
            LastSnapshot = snapshot;
            return snapshot;
        }

        /// <summary>
        /// Examples: a measured 10 gives 32, 50 stays 50, 100 gives 64, and an unprobed item gets
        /// 32.
        /// </summary>
        private float RadiusFor(string item)
            => taskRadius.TryGetValue(item, out var distance) ? Math.Clamp(distance, ChainMinRadius, ChainMaxRadius) : ChainMinRadius;

        /// <summary>Raw material -> the skill that harvests it (null: no automated producer).</summary>
        private static string RequiredSkill(string item) => item switch
        {
            "Wood" => "Axes",
            "CopperOre" or "IronScrap" => "Pickaxes",
            _ => null
        };

        /// <summary>
        /// Returns why a planned step cannot run now, or null when it can. The rules differ by step
        /// kind, and the result feeds both the proposal reply and the upgrade-offer assessment.
        /// </summary>
        public string Blocker(ProgressionStep step, ProgressionSnapshot snapshot)
        {
            switch (step.Kind)
            {
                case ProgressionStepKind.UseExistingStock:
                    if (Economy == null || !Economy.ChainReady(out _))
                    {
                        return EconomyLiveText.Get("eco.chain.chests_not_ready");
                    }
                    // A usable chest step needs a Where of the form "zdo:user" with a non-empty
                    // part before the colon; Start parses that same address.
                    return step.Where.IndexOf(':') > 0
                        ? null
                        : EconomyLiveText.Get("eco.chain.chest_unknown");
                case ProgressionStepKind.Harvest:
                    // For a harvest step, Where holds the tool skill name; an empty Where means
                    // hand pickup.
                    var toolSkill = step.Where;
                    if (step.Where.Length > 0)
                    {
                        if (!TargetGatherFilter.IsLegacy(step.Item))
                        {
                            var planned = NativeResourceLive.PlanFor(step.Item);
                            // A non-legacy item whose live plan is known and not a tool harvest
                            // needs no tool check at all.
                            if (planned.Known && !planned.IsHarvest)
                            {
                                return null;
                            }
                        }
                        if (TargetGatherFilter.IsLegacy(step.Item) || !NativeResourceLive.PlanFor(step.Item).IsHarvest)
                        {
                            // Legacy items, and items without a harvest plan, must name exactly
                            // the skill RequiredSkill gives them. Any other item gets the
                            // not-automated text.
                            if (RequiredSkill(step.Item) != step.Where)
                            {
                                return EconomyLiveText.Format("eco.chain.tool_not_automated", Name(step.Item),
                                    TargetGatherFilter.IsLegacy(step.Item) ? EconomyLiveText.Get("eco.chain.no_tool_harvest") : NativeResourceLive.PlanFor(step.Item).Reason);
                            }
                        }
                        else if (NativeResourceLive.PlanFor(step.Item).Skill.ToString() != step.Where)
                        {
                            return EconomyLiveText.Format("eco.chain.other_tool", Name(step.Item));
                        }
                        // Needs a usable held tool of the step's skill whose tier is at least the
                        // step level. For example, level 2 is blocked by tier 1 and accepted with
                        // tier 2.
                        return snapshot.HeldTools.Any(t => t.Usable && t.Skill == toolSkill && !(t.Tier < step.Level))
                            ? null
                            : EconomyLiveText.Get("eco.chain.no_tool_tier");
                    }
                    // Registration runs before the pickup checks so that CanObtain can see the
                    // native resources.
                    NativeResourceLive.EnsureRegistered();
                    return TargetGatherFilter.Supported(step.Item) && NativeResourceLive.CanObtain(step.Item)
                        ? null
                        : EconomyLiveText.Format("eco.chain.pickup_not_automated", Name(step.Item), TargetGatherFilter.Supported(step.Item) ? NativeResourceLive.PlanFor(step.Item).Reason : EconomyLiveText.Get("eco.chain.no_source"));
                case ProgressionStepKind.Craft:
                    // Upgrade ids are checked by the world-side upgrade rules; plain items by
                    // their recipe.
                    return GearUpgradeChain.IsUpgradeId(step.Item)
                        ? GearUpgradeChainWorld.Blocker(Economy, Body, step.Item)
                        : CraftBlocker(step.Item);
                case ProgressionStepKind.Smelt:
                    {
                        var smelter = owner.GetComponent<CompanionSmelter>();
                        // Without a smelter component, every smelt step is blocked.
                        return smelter != null ? smelter.Preflight(step) : EconomyLiveText.Get("eco.chain.smelting_unavailable");
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Rejects a missing or disabled recipe and any recipe that needs only one of its
        /// ingredients. An upgrade-only recipe is accepted only while the economy reports an
        /// upgrade target.
        /// </summary>
        private string CraftBlocker(string item)
        {
            var recipe = RecipeOf(item);
            if (!recipe || !recipe.m_enabled)
            {
                return EconomyLiveText.Format("eco.chain.recipe_unavailable", item);
            }
            if (recipe.m_requireOnlyOneIngredient)
            {
                return EconomyLiveText.Get("eco.chain.one_of_ingredients");
            }
            if (recipe.m_noCraftOnlyUpgrade)
            {
                // An upgrade-only recipe stands only when an upgrade target exists.
                return Economy?.UpgradeTarget(item, out _, out _) == null
                    ? EconomyLiveText.Get("eco.chain.upgrade_only")
                    : null;
            }
            return null;
        }

        /// <summary>
        /// Resolves the item's recipe from the live ObjectDB; it returns null when ObjectDB, the
        /// prefab or its ItemDrop is missing.
        /// </summary>
        private static Recipe RecipeOf(string item)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
        }

        /// <summary>
        /// Starts one chain action and returns the reference that Poll later follows, a refusal, or
        /// a presence failure.
        /// </summary>
        public ChainStartResult Start(ChainAction action)
        {
            var player = Player.m_localPlayer;
            var economy = Economy;
            if (economy == null)
            {
                return ChainStartResult.Refused(EconomyLiveText.Get("eco.chain.economy_module_missing"));
            }
            switch (action.Kind)
            {
                case ChainActionKind.Take:
                    var colon = action.Where.IndexOf(':');
                    // Parses the address as a long ZDO id before the colon and a uint user id
                    // after it. For example, "123:45" gives ZDOID(123, 45); a missing or leading
                    // colon is refused.
                    if (colon <= 0 || !long.TryParse(action.Where[..colon], NumberStyles.Integer, CultureInfo.InvariantCulture, out var zdo)
                        || !uint.TryParse(action.Where[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var userId))
                    {
                        return ChainStartResult.Refused(EconomyLiveText.Get("eco.chain.bad_chest_address"));
                    }
                    // Take and craft steps both switch the NPC into economy mode first; failing
                    // that returns a presence result, not a refusal.
                    if (!EnsureEconomyMode(out var presence))
                    {
                        return ChainStartResult.Presence(presence);
                    }
                    if (!economy.ChainQueueTake(new ZDOID(zdo, userId), action.Item, action.Amount, out var takeReference, out presence))
                    {
                        return ChainStartResult.Refused(presence);
                    }
                    return ChainStartResult.Started(takeReference);
                case ChainActionKind.Craft:
                    if (!EnsureEconomyMode(out presence))
                    {
                        return ChainStartResult.Presence(presence);
                    }
                    string craftReference;
                    bool permit;
                    // The permit is tracked under the upgrade's base item when the action is an
                    // upgrade id, since that is what the upgrade queue is given.
                    var permitItem = action.Item;
                    var display = RecipeOf(action.Item);
                    if (GearUpgradeChain.TryParse(action.Item, out var upgradeBase, out _))
                    {
                        // Upgrade ids go through the upgrade queue on their base item.
                        permitItem = upgradeBase;
                        if (!economy.ChainQueueUpgrade(upgradeBase, true, out craftReference, out permit, out presence))
                        {
                            return ChainStartResult.Refused(presence);
                        }
                    }
                    else if (display && display.m_noCraftOnlyUpgrade)
                    {
                        // An upgrade-only recipe routes to the upgrade queue, not a plain craft.
                        if (!economy.ChainQueueUpgrade(action.Item, true, out craftReference, out permit, out presence))
                        {
                            return ChainStartResult.Refused(presence);
                        }
                    }
                    else if (!economy.ChainQueueCraft(action.Item, action.Amount, out craftReference, out permit, out presence))
                    {
                        return ChainStartResult.Refused(presence);
                    }
                    // A permit granted by the economy is recorded once on the run.
                    // PruneChainPermissions revokes it when the run stops running.
                    if (permit && core != null && !core.Run.TempCraftPermissions.Contains(permitItem))
                    {
                        core.Run.TempCraftPermissions.Add(permitItem);
                    }
                    return ChainStartResult.Started(craftReference);
                case ChainActionKind.Smelt:
                    var smelter = owner.GetComponent<CompanionSmelter>();
                    if (smelter == null)
                    {
                        return ChainStartResult.Refused(EconomyLiveText.Get("eco.chain.smelting_module_missing"));
                    }
                    return smelter.StartForChain(action, out var smeltReference, out var smeltReason)
                        ? ChainStartResult.Started(smeltReference)
                        : ChainStartResult.Refused(smeltReason);
                case ChainActionKind.Harvest:
                case ChainActionKind.Gather:
                    // Harvest and gather need a local player; without one, a presence result is
                    // returned.
                    if (player == null)
                    {
                        return ChainStartResult.Presence(HarvestPresenceText);
                    }
                    var radius = RadiusFor(action.Item);
                    // When the NPC cannot be interacted with locally, only the follow-up path can
                    // start the step.
                    if (!Body.CanInteractLocally())
                    {
                        // Without local interaction, only a follow-up harvest may start.
                        return NoteGatherFlight(StartFollowUpHarvest(action, radius));
                    }
                    var startResult = action.Kind == ChainActionKind.Harvest
                        ? Body.StartHarvest(player, action.Item, action.Amount, radius)
                        : Body.SetGatherTarget(player, action.Item, action.Amount, radius);
                    if (!startResult.Success)
                    {
                        return ChainStartResult.Refused(startResult.Message);
                    }
                    // The flight reference is the NPC's requested forage command stamp, so Poll
                    // can compare it with the stamp the executor saves.
                    return NoteGatherFlight(ChainStartResult.Started(
                        owner.view.GetZDO().GetLong("lc_forage_requested_command", 0L).ToString(CultureInfo.InvariantCulture)));
                default:
                    return ChainStartResult.Refused(EconomyLiveText.Get("eco.chain.unknown_step"));
            }
        }

        /// <summary>Remember a started gather flight so its age can be measured.</summary>
        private ChainStartResult NoteGatherFlight(ChainStartResult started)
        {
            if (!started.Accepted)
            {
                return started;
            }
            gatherFlightRef = started.Reference ?? "";
            gatherFlightStarted = Time.time;
            // The chain's step has started: clear the hints shown before it.
            CompanionStatusReporter.ClearAllHints(Body);
            return started;
        }

        private static string HarvestPresenceText => EconomyLiveText.Get("eco.chain.harvest_presence");

        /// <summary>
        /// Start a follow-up gather operation of a chain while the commander is not in reach -
        /// never for a step whose resource needs a tool harvest instead of forage.
        /// </summary>
        private ChainStartResult StartFollowUpHarvest(ChainAction action, float radius)
        {
            if (!Body.CampaignGate(out var gate))
            {
                return ChainStartResult.Presence(HarvestPresenceText);
            }
            // A native resource that is harvested with a tool is not gathered by forage.
            if (action.Kind == ChainActionKind.Gather && !TargetGatherFilter.IsLegacy(action.Item))
            {
                var plan = NativeResourceLive.PlanFor(action.Item);
                if (plan.IsHarvest)
                {
                    return ChainStartResult.Refused(EconomyLiveText.Format("eco.chain.tool_only", Name(action.Item)));
                }
            }
            var current = Body.Mode;
            // Follow, Stay, Guard and Forage are accepted as they are; any other mode must be
            // switched to Stay through the campaign command or the step is refused.
            if (current != CompanionMode.Follow && current != CompanionMode.Stay
                && current != CompanionMode.Guard && current != CompanionMode.Forage
                && !Body.CampaignCommand(CompanionMode.Stay, out _, out gate))
            {
                return ChainStartResult.Refused(EconomyLiveText.Format("eco.chain.executor_busy", gate));
            }
            var outcome = Body.TryArmGoalPortion(action.Item, action.Amount, radius,
                Body.transform.position, out _, out var message,
                handOnly: action.Kind == ChainActionKind.Gather);
            switch (outcome)
            {
                case GoalArmResult.Armed:
                    var requested = owner.view.GetZDO().GetLong("lc_forage_requested_command", 0L);
                    return ChainStartResult.Started(requested.ToString(CultureInfo.InvariantCulture));
                case GoalArmResult.NeedTool:
                    return ChainStartResult.Refused(EconomyLiveText.Format("eco.chain.no_harvest_tool", Name(action.Item), message));
                default:
                    return ChainStartResult.Refused(EconomyLiveText.Format("eco.chain.harvest_not_started", Name(action.Item), message));
            }
        }

        /// <summary>
        /// Returns true only if the NPC ends up in economy mode. When both the direct and campaign
        /// commands fail, any campaign reason is replaced by the generic step-presence text.
        /// </summary>
        private bool EnsureEconomyMode(out string reason)
        {
            reason = "";
            if (Body.Mode == CompanionMode.Economy)
            {
                return true;
            }
            if (!Body.Command(CompanionMode.Economy) && !Body.CampaignCommand(CompanionMode.Economy, out _, out reason))
            {
                reason = EconomyLiveText.Get("eco.chain.step_presence");
                return false;
            }
            // A command can report success without changing the mode, so the final mode decides.
            return Body.Mode == CompanionMode.Economy;
        }

        /// <summary>
        /// Reports the in-flight action's state to the core. Economy tasks map their status
        /// directly, smelting is asked directly, and gather flights are judged from saved command
        /// stamps, progress, activity and flight age. Unknown kinds report None.
        /// </summary>
        public ChainFlight Poll(ChainRun run)
        {
            if (run.InFlightKind == ChainActionKind.Take || run.InFlightKind == ChainActionKind.Craft)
            {
                var economy = Economy;
                // A task that cannot be found is reported as None with a task-missing reason.
                if (economy == null || !economy.ChainTryGetTask(run.InFlightRef, out var task) || task == null)
                {
                    return ChainFlight.Of(ChainFlightStatus.None, EconomyLiveText.Get("eco.chain.task_missing"));
                }
                switch (task.Status)
                {
                    case EconomyTaskStatus.Completed:
                        return ChainFlight.Of(ChainFlightStatus.Completed, "");
                    case EconomyTaskStatus.Failed:
                        return ChainFlight.Of(ChainFlightStatus.Failed, task.Reason);
                    case EconomyTaskStatus.Blocked:
                        // Blocked and Interrupted tasks are also aborted in the economy before
                        // being reported; completed, failed and cancelled tasks are not.
                        economy.ChainAbort(task.Id, task.Reason);
                        return ChainFlight.Of(ChainFlightStatus.Failed, task.Reason);
                    case EconomyTaskStatus.Cancelled:
                        return ChainFlight.Of(ChainFlightStatus.Interrupted, task.Reason.Length > 0 ? task.Reason : EconomyLiveText.Get("eco.chain.task_cancelled"));
                    case EconomyTaskStatus.Interrupted:
                        economy.ChainAbort(task.Id, task.Reason);
                        return ChainFlight.Of(ChainFlightStatus.Interrupted, task.Reason.Length > 0 ? task.Reason : EconomyLiveText.Get("eco.chain.task_interrupted"));
                    default:
                        return ChainFlight.Of(ChainFlightStatus.Running, "");
                }
            }
            if (run.InFlightKind == ChainActionKind.Smelt)
            {
                var smelter = owner.GetComponent<CompanionSmelter>();
                return smelter == null
                    ? ChainFlight.Of(ChainFlightStatus.None, EconomyLiveText.Get("eco.chain.smelting_unavailable"))
                    : smelter.PollForChain(run.InFlightRef);
            }
            if (run.InFlightKind == ChainActionKind.Harvest || run.InFlightKind == ChainActionKind.Gather)
            {
                var zdo = owner.view.GetZDO();
                var foraging = owner.GetComponent<CompanionForaging>();
                var remaining = 0;
                var progressKnown = foraging != null && foraging.TryGetProgress(out _, out remaining, out _, out _);
                // A reference not seen before, such as after a reload, restarts the age clock at
                // this poll.
                if (gatherFlightRef != run.InFlightRef)
                {
                    gatherFlightRef = run.InFlightRef;
                    gatherFlightStarted = Time.time;
                }
                var activityFresh = CompanionStatusReporter.TryReadCode(Body, out var activityCode);
                // Two ZDO stamps: the command the executor last saved and the command last
                // requested; both default to 0.
                var savedTask = zdo.GetLong("lc_forage_command", 0L);
                var requestedTask = zdo.GetLong("lc_forage_requested_command", 0L);
                double flightAgeSeconds = Time.time - gatherFlightStarted;
                var facts = new GatherFlightFacts
                {
                    FlightRef = run.InFlightRef,
                    SavedTask = savedTask,
                    RequestedTask = requestedTask,
                    ProgressKnown = progressKnown,
                    Remaining = remaining,
                    ActivityFresh = activityFresh,
                    ActivityCode = activityCode,
                    FlightAgeSeconds = flightAgeSeconds
                };
                // The judge decides from these facts alone; Poll only maps its verdict.
                var verdict = GatherFlightJudge.Judge(in facts);
                if (verdict != GatherFlightVerdict.Running)
                {
                    // Recorded only when the verdict changes something; quiet polls are not history.
                    CompanionDiagnostics.Record(Body, "chain-flight",
                        "verdict=" + verdict + "; kind=" + run.InFlightKind + "; item=" + run.InFlightItem
                        + "; executorHolds=" + (savedTask.ToString(CultureInfo.InvariantCulture) == run.InFlightRef)
                        + "; progress=" + (progressKnown ? "remaining " + remaining.ToString(CultureInfo.InvariantCulture) : "unknown")
                        + "; activity=" + (activityFresh ? activityCode : "none")
                        + "; age=" + flightAgeSeconds.ToString("0.0", CultureInfo.InvariantCulture));
                }
                return verdict switch
                {
                    GatherFlightVerdict.Replaced => ChainFlight.Of(ChainFlightStatus.Interrupted, EconomyLiveText.Get("eco.chain.gather_replaced")),
                    GatherFlightVerdict.Completed => ChainFlight.Of(ChainFlightStatus.Completed, ""),
                    GatherFlightVerdict.Failed => ChainFlight.Of(ChainFlightStatus.Failed, CompanionStatusReporter.FullFor(Body, false)),
                    _ => ChainFlight.Of(ChainFlightStatus.Running, "")
                };
            }
            return ChainFlight.Of(ChainFlightStatus.None, "");
        }

        /// <summary>
        /// Stops whatever the run has in flight; nothing happens without a core run. Economy tasks
        /// are aborted with a stopped reason, a gather is halted by commanding Stay only when the
        /// NPC is locally controllable, and smelting is handed to the smelter.
        /// </summary>
        public void Abort(string reason)
        {
            var run = core?.Run;
            var economy = Economy;
            if (run == null)
            {
                return;
            }
            if ((run.InFlightKind == ChainActionKind.Take || run.InFlightKind == ChainActionKind.Craft) && economy != null)
            {
                economy.ChainAbort(run.InFlightRef, EconomyLiveText.Format("eco.chain.stopped", reason));
            }
            else if ((run.InFlightKind == ChainActionKind.Harvest || run.InFlightKind == ChainActionKind.Gather) && Body.CanControlLocally())
            {
                Body.Command(CompanionMode.Stay);
            }
            else if (run.InFlightKind == ChainActionKind.Smelt)
            {
                owner.GetComponent<CompanionSmelter>()?.AbortForChain(reason);
            }
        }

        /// <summary>
        /// Writes the run under StateKey only while this client owns a valid view. It then reads
        /// the bytes back and returns true only if they match exactly; any exception yields false.
        /// </summary>
        public bool Persist(ChainRun run)
        {
            try
            {
                if (!owner.view.IsValid() || !owner.view.IsOwner())
                {
                    return false;
                }
                // The encoding carries the world, NPC and commander, which TryDecode checks on
                // load.
                var bytes = ProgressionChainCodec.Encode(run, world, npc, author);
                var zdo = owner.view.GetZDO();
                zdo.Set(StateKey, bytes);
                var written = zdo.GetByteArray(StateKey);
                return written != null && written.AsSpan().SequenceEqual(bytes);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
