/*
 * Runs an NPC companion's trades with a nearby loaded trader and persists each deal in the
 * companion's network object so it can be paused, recovered or rolled back. Load decodes the saved
 * trade state only while this client owns the object, and most entry points call it first. Handle
 * turns player commands into grants, cancellations or new buy and sell requests, and Drive steps
 * the active trade each frame. TradeExecutor calls back through the ITradeExecutionPort members to
 * find the trader, price the deal on an inventory copy, apply it to the live inventory and write
 * journal, inventory and receipt records. Each of those members re-checks ownership and authority,
 * because the state can change between steps.
 */
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Uses the CompanionHumanoid and ZNetView on the same GameObject, and GetComponent lookups of
/// sibling companion behaviours to tell whether the inventory is in use.
/// </summary>
public sealed class CompanionTrade : MonoBehaviour, ITradeExecutionPort
{
    /// <summary>
    /// A separate ZDO string that holds only the operation id written by WriteReceipt, apart from
    /// the trade journal kept under lc_trade_v1.
    /// </summary>
    private const string ReceiptKey = "lc_trade_operation_v1";
    private CompanionHumanoid body; private ZNetView view; private TradeState state;
    /// <summary>
    /// loaded means a decode was attempted for the current ownership period, previousOwner tracks
    /// whether this client owned the object on the last Load, and failed latches a decode or
    /// journal-write failure until ownership is lost and regained.
    /// </summary>
    private bool loaded, previousOwner, failed;
    private Trader observed;
    private ItemDrop currency;
    /// <summary>
    /// Captured by TryApply just before the live inventory changes, and replayed by
    /// TryRestoreBefore to undo that apply.
    /// </summary>
    private EconomyInventory.MemorySnapshot rollback;
    internal SellPermission SellPermission { get; set; } = new();
    public bool PersistenceError => failed;
    /// <summary>
    /// The remaining coins are the limit minus the cumulative spend, floored at zero, so a limit of
    /// 100 with 120 spent reports 0. Selling never reduces Spent here.
    /// </summary>
    internal bool TradeRight(out int left) { left = 0; if (!Load() || state == null || !state.Allowed) return false; left = Math.Max(0, state.CoinLimit - state.Spent); return true; }
    internal bool TradeRight(out int left, out int limit) { limit = 0; if (!TradeRight(out left)) return false; limit = state.CoinLimit; return true; }
    internal bool LocalOrderAllowed(Player player) => TradeSettings.Enabled && Authorized(player);
    /// <summary>
    /// Observe reads only the trader name from the request, so a placeholder one-unit buy is enough
    /// to test whether that trader is present.
    /// </summary>
    internal bool TraderNear(string trader) => TradeExecutionRules.Trader(trader) && Observe(new(string.Empty, 0, 0, 0, 0, TradeAction.Buy, trader, string.Empty, 1, 0, 1)).Usable;
    /// <summary>
    /// Returns 0 when the body is missing; otherwise SellPermission caps the count of that item
    /// held in the inventory.
    /// </summary>
    internal int SellableUnits(string item) => body == null ? 0 : SellPermission.Units(item, TradeInventory.Count(body.GetInventory(), item));
    internal bool BeginErrand(TradeTripRecord trip, TradeTripLine line)
    {
        // Refuses while another companion activity holds the inventory, so an errand never trades
        // items that another task is using.
        if (!TradeSettings.Enabled || !Load() || state == null || ForeignInventoryHeld || trip == null || line == null) return false;
        var request = TradeTripRules.Request(trip, line, Authority, TradeInventory.Count(body.GetInventory(), line.Item));
        if (!Observe(request).Usable) return false;
        var begun = TradeExecutor.BeginErrand(state, this, request, TradeTripRules.Errand(trip));
        CompanionDiagnostics.Record(body, "trade-trip", (begun ? "deal begun " : "deal refused ") + line.Action + " " + line.Amount + "x" + line.Item + " coins<=" + line.Coins + " request=" + line.RequestId);
        return begun;
    }
    /// <summary>
    /// Returns Unknown when the state cannot be loaded, leaving units and coins at 0 and stop at
    /// None.
    /// </summary>
    internal TradeTripDeal ReadErrand(string requestId, out int units, out int coins, out TradeStop stop) { units = coins = 0; stop = TradeStop.None; return !Load() || state == null ? TradeTripDeal.Unknown : TradeTripRules.ReadDeal(state, requestId, out units, out coins, out stop); }
    public bool RequiresRetainedDeath {
        // When no state is cached, for example on a client that does not own the object, it
        // decodes the saved journal directly. A decode error returns true, so the inventory is
        // kept rather than risk losing items held by an unfinished trade.
        get { if (failed || state?.InventoryHeld == true) return true; if (state != null || !view || !view.IsValid() || ZNet.instance == null) return false; try { return TradeExecutionCodec.Load(view.GetZDO().GetByteArray("lc_trade_v1"), ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id")).InventoryHeld; } catch { return true; } }
    }

    private void Awake() { body = GetComponent<CompanionHumanoid>(); view = GetComponent<ZNetView>(); }
    /// <summary>
    /// Returns true only when the owner has a successfully decoded state; other clients get false
    /// and a cleared cache.
    /// </summary>
    private bool Load()
    {
        if (!view || !view.IsValid() || !view.IsOwner() || ZNet.instance == null) { previousOwner = false; loaded = false; state = null; return false; }
        // On gaining ownership, the cache and the failure latch are cleared so that the newest
        // saved journal is decoded.
        if (!previousOwner) { previousOwner = true; loaded = false; failed = false; state = null; }
        if (loaded) return !failed && state != null;
        // If the body, the world id or the companion id is not ready yet, loaded stays false and
        // the decode is tried again on the next call.
        if (!body.StateReady || ZNet.instance.GetWorldUID() == 0 || string.IsNullOrEmpty(view.GetZDO().GetString("lc_id"))) return false;
        loaded = true;
        // A trade that was still active when saved is paused right after decoding. If that pause
        // cannot be applied, the state is latched as failed.
        try { state = TradeExecutionCodec.Load(view.GetZDO().GetByteArray("lc_trade_v1"), ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id")); if (state.Active && !TradeExecutor.PauseAfterLoad(state, this)) failed = true; return !failed; } catch { failed = true; return false; }
    }
    TradeAuthority ITradeExecutionPort.Authority => Authority;
    /// <summary>
    /// Takes a snapshot of everything the rules check: world id, companion id, commander, local
    /// player, ZDO owner, last command revision, current time, settings, whether there are no peer
    /// connections, ownership, both alive, remote readiness, and local presence. Local presence
    /// needs the player within 3 m with a clear eye-to-eye line through the listed layers.
    /// </summary>
    private TradeAuthority Authority => new(ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0, view && view.IsValid() ? view.GetZDO().GetString("lc_id") : string.Empty, body != null ? body.Commander : 0, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0, view && view.IsValid() ? view.GetZDO().GetOwner() : 0, view && view.IsValid() ? view.GetZDO().GetLong("lc_last_command") : 0, DateTime.UtcNow.Ticks, TradeSettings.Enabled, ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0, view && view.IsValid() && view.IsOwner(), body != null && !body.IsDead() && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead(), body != null && body.StateReady && !body.PersistenceError && !body.Survival.Failed && !failed && body.CanControlRemotely(), body != null && Player.m_localPlayer != null && Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) <= 3f && !Physics.Linecast(body.m_eye.position, Player.m_localPlayer.m_eye.position, LayerMask.GetMask("Default", "terrain", "piece", "static_solid")) && body.CanControlLocally());
    bool ITradeExecutionPort.ForeignInventoryHeld => ForeignInventoryHeld;
    /// <summary>
    /// True while any readiness flag is missing, any sibling activity holds or uses the inventory,
    /// or a collect receipt exists. A sibling component that is absent counts as not holding the
    /// inventory, because the null-conditional gives null, which is not equal to true.
    /// </summary>
    private bool ForeignInventoryHeld => !(body != null && body.SkillStateReady && body.StaminaPricingReady && body.SwimPhysiology?.ReadyForAutonomousResources == true && GetComponent<CompanionEconomy>()?.RequiresRetainedDeath != true && GetComponent<CompanionEconomy>()?.ActiveTask == null && GetComponent<CompanionBuilding>()?.RequiresRetainedDeath != true && GetComponent<CompanionForaging>()?.InventoryHoldRequired != true && GetComponent<CompanionSmelter>()?.RequiresRetainedDeath != true && GetComponent<CompanionStationBuilder>()?.RequiresRetainedDeath != true && GetComponent<CompanionBaseKeeper>()?.RequiresRetainedDeath != true && GetComponent<CompanionCooking>()?.RequiresRetainedDeath != true && GetComponent<CompanionBrewing>()?.InventoryHoldRequired != true && GetComponent<FishingDriver>()?.RequiresRetainedDeath != true && GetComponent<CompanionScout>()?.RequiresRetainedDeath != true && GetComponent<CompanionHaul>()?.Active != true && GetComponent<CompanionChestSort>()?.Active != true && GetComponent<CompanionFarm>()?.Active != true && GetComponent<CompanionGoalLoop>()?.Open != true && GetComponent<CompanionCampaign>()?.Open != true && GetComponent<CompanionSmelter>()?.Active != true && GetComponent<CompanionCooking>()?.Active != true && GetComponent<CompanionBrewing>()?.Active != true && GetComponent<CompanionCharcoal>()?.Open != true && GetComponent<CompanionRepair>()?.Active != true && GetComponent<CompanionBaseKeeper>()?.Active != true) || view && view.IsValid() && view.GetZDO().GetByteArray("lc_collect_receipt_v1") != null;
    private bool Authorized(Player player) => player != null && player == Player.m_localPlayer && Load() && TradeExecutionRules.AuthorityAllowed(state, Authority, true);

    /// <summary>
    /// Checks run from cheap to specific: the settings switch, then player authority, then commands
    /// that need no trader, then mode, trader and executor checks for buy and sell.
    /// </summary>
    internal string Handle(Player player, TradeCommand command)
    {
        if (!TradeSettings.Enabled) return T("trade.disabled");
        if (!Authorized(player)) return T(failed ? "trade.corrupt" : "trade.authority");
        var errand = GetComponent<CompanionTradeTrip>();
        if (command.Kind==TradeCommandKind.Status) { var text=errand!=null?errand.StatusText():string.Empty; return text.Length>0?text+" "+StatusText():StatusText(); }
        if (command.Kind == TradeCommandKind.Revoke) return T(TradeExecutor.Revoke(state, this) ? "trade.revoked" : "trade.save");
        // The errand and the executor are both cancelled even when the first succeeds. If the
        // errand was retracted but the commerce cancel failed, a conflict note is appended.
        if (command.Kind==TradeCommandKind.Cancel) { var retracted=errand!=null&&errand.Cancel(); var commerce=TradeExecutor.Cancel(state,this); return retracted?CompanionTradeTrip.Text("tradetrip.cancelled")+(commerce?"":" "+T("trade.conflict")):T(commerce?"trade.cancelled":"trade.conflict"); }
        if (command.Kind==TradeCommandKind.Resume) return errand!=null?errand.Resume():CompanionTradeTrip.Text("tradetrip.resume.none");
        // A grant above the configured maximum is refused before the executor is called, so for
        // example 1500 coins with a maximum of 1000 gives the budget message.
        if (command.Kind == TradeCommandKind.Allow) return command.Coins > TradeSettings.MaxCoinBudget || !TradeExecutor.Grant(state, this, command.Coins) ? T("trade.budget") : F("trade.allowed", command.Coins);
        if (command.Kind is not (TradeCommandKind.Buy or TradeCommandKind.Sell)) return T("trade.invalid");
        // Buying and selling are allowed only in Follow, Stay or Guard mode and while no other
        // activity holds the inventory.
        if (!body.CanInteractLocally() || ForeignInventoryHeld || (body.Mode != CompanionMode.Follow && body.Mode != CompanionMode.Stay && body.Mode != CompanionMode.Guard)) return T("trade.busy");
        var authority = Authority;
        // Each command gets a fresh id and is bound to the current commander, owner and command
        // revision, which TryApply later requires to be unchanged.
        var request = new TradeRequest(Guid.NewGuid().ToString("N"), authority.Commander, authority.Owner, authority.CommandRevision, authority.NowUtcTicks, command.Kind == TradeCommandKind.Buy ? TradeAction.Buy : TradeAction.Sell, command.Trader, command.Item, command.Amount, command.Reserve, command.Coins);
        if (!TradeExecutionRules.RightAllows(state, request)) return T("trade.right");
        if (!Observe(request).Usable) return T("trade.vendor");
        return TradeExecutor.Begin(state, this, request) ? T("trade.accepted") : T("trade.busy");
    }

    /// <summary>
    /// Returns true while a trade step produced an outcome, and a movement target only when the
    /// step asked to approach a trader that was found.
    /// </summary>
    internal bool Drive(float dt, out Vector3 destination, out bool move, out string status)
    {
        destination = transform.position; move = false; status = string.Empty;
        if (!Load() || state == null || !state.Active) return false;
        // A non-finite frame time, or one outside the range above 0 and up to 1 second, skips the
        // step but still returns true with an interrupted status.
        if (!EconomyRules.Finite(dt) || dt <= 0 || dt > 1f) { status = T("trade.interrupted"); return true; }
        var outcome = TradeExecutor.Step(state, this);
        move = outcome == TradeOutcome.Approach && observed != null; if (move) destination = observed.transform.position;
        status = move ? T("trade.approach") : state.Phase == TradePhase.Completed ? T("trade.complete_hud") : StatusText();
        // Statuses longer than 60 characters are swapped for a short hold message to fit the HUD.
        if (status.Length > 60) status = T("trade.hold_hud");
        return outcome != TradeOutcome.None;
    }
    /// <summary>
    /// Each frame retries a pending operation, with the non-local authority check, but only while
    /// no other activity holds the inventory.
    /// </summary>
    private void Update() { if (Load() && state?.Pending!=null && TradeExecutionRules.AuthorityAllowed(state, Authority, false) && !ForeignInventoryHeld) TradeExecutor.Recover(state,this); }

    /// <summary>
    /// Priority order is: a completed receipt, then an active trade, then a stop reason, then the
    /// permission summary.
    /// </summary>
    public string StatusText()
    {
        if (!Load() || state == null) return T("trade.corrupt");
        if (state.Receipt != null && state.Phase == TradePhase.Completed) { var r=state.Receipt; return F(r.Action == TradeAction.Buy ? "trade.bought" : "trade.sold", r.Units, r.Item, r.Coins); }
        if (state.Active) return T("trade.accepted");
        if (state.Stop != TradeStop.None) return T(TradeRuntimeTexts.Key(state.Stop));
        return F("trade.permission_status", state.Allowed ? "✓" : "×", state.CoinLimit, state.Spent);
    }

    private TradeMarket Observe(TradeRequest request)
    {
        // Cleared first, so callers that read observed or currency after a failed search never see
        // a stale trader or coin.
        observed = null; currency = null;
        if (!ZoneSystem.instance || !StoreGui.instance || !StoreGui.instance.m_coinPrefab) return default;
        currency = StoreGui.instance.m_coinPrefab;
        if (!TradeExecutionRules.Identifier(currency.gameObject.name)) return default;
        var distance = float.PositiveInfinity; int visited = 0;
        foreach (var candidate in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
        {
            // If more than 32 traders exist, the search stops with no market rather than picking
            // from a partial scan.
            if (++visited > 32) return default;
            if (!candidate || Utils.GetPrefabName(candidate.gameObject) != request.Trader || !ZoneSystem.instance.IsZoneLoaded(candidate.transform.position)) continue;
            var candidateDistance = Vector3.Distance(transform.position, candidate.transform.position);
            // Keeps the closest matching trader inside LoadedRadius; a tie with the current best
            // does not replace it.
            if (!EconomyRules.Finite(candidateDistance) || candidateDistance > TradeSettings.LoadedRadius || candidateDistance >= distance) continue;
            distance = candidateDistance; observed = candidate;
        }
        if (!observed) return default;
        // Sight passes if nothing blocks the line to 1 m above the trader, or if the blocking
        // collider belongs to the chosen trader itself.
        var sight = !Physics.Linecast(body.m_eye.position, observed.transform.position + Vector3.up, out var hit, LayerMask.GetMask("Default", "terrain", "piece", "static_solid")) || hit.collider != null && hit.collider.GetComponentInParent<Trader>() == observed;
        // The within-reach flag uses 2.5 m, and the last value comes from the ward access check at
        // the trader's position.
        return new TradeMarket(true, true, ZoneSystem.instance.IsZoneLoaded(observed.transform.position), distance <= 2.5f, sight, PrivateArea.CheckAccess(observed.transform.position));
    }
    TradeMarket ITradeExecutionPort.Observe(TradeRequest request) => Observe(request);

    /// <summary>
    /// Prices and applies the trade on a copy, so the live inventory is untouched. It then rejects
    /// the plan if the resulting weight is not finite or is over carry capacity, and records item
    /// and coin counts plus snapshots from before and after.
    /// </summary>
    bool ITradeExecutionPort.TryPrepare(TradeRequest request, string operation, out TradePrepared prepared)
    {
        prepared = null;
        var market = Observe(request); if (!market.CanTransact || observed == null || currency == null) return false;
        var before = body.GetInventory(); var after = EconomyInventory.Copy(before);
        if (!TradeInventory.TryPrice(before, observed, currency, request, out var units, out var coins, out _) || !TradeInventory.Apply(after, observed, currency, request, units, coins)) return false;
        var weight = after.GetTotalWeight(); if (!EconomyRules.Finite(weight) || weight > body.MaxCarryWeight()) return false;
        prepared = new(operation, request.Id, currency.gameObject.name, units, coins, TradeInventory.Count(before, request.Item), TradeInventory.Count(after, request.Item), TradeInventory.Count(before, currency.gameObject.name), TradeInventory.Count(after, currency.gameObject.name), EconomyInventory.Capture(before), EconomyInventory.Capture(after)); return TradeExecutionRules.PlanValid(request, prepared);
    }
    bool ITradeExecutionPort.InventoryMatches(byte[] expected) => EconomyInventory.MatchesSnapshot(body.GetInventory(), expected);
    int ITradeExecutionPort.Count(string prefab) => TradeInventory.Count(body.GetInventory(), prefab);
    bool ITradeExecutionPort.TryApply(TradeRequest request, TradePrepared prepared)
    {
        var authority = Authority;
        // Re-validates everything just before mutating: the pending operation, authority, request
        // binding, trading right, trader and coin, the saved journal matching the in-memory state,
        // and the inventory matching the planned before snapshot.
        if (state == null || state.Pending?.Operation != prepared.Operation || !TradeExecutionRules.AuthorityAllowed(state, authority, false) || request.Author != authority.Commander || request.Owner != authority.Owner || request.CommandRevision != authority.CommandRevision || !TradeExecutionRules.RightAllows(state, request) || ForeignInventoryHeld || !Observe(request).CanTransact || observed == null || currency == null || currency.gameObject.name != prepared.Currency || !TradeExecutionRules.Same(TradeExecutionCodec.Encode(state), ((ITradeExecutionPort)this).ReadJournal()) || !EconomyInventory.MatchesSnapshot(body.GetInventory(), prepared.Before)) return false;
        // The change callback is detached during Apply and restored in finally, so listeners do
        // not react to half-applied changes, even if Apply throws.
        var inventory = body.GetInventory(); rollback = new EconomyInventory.MemorySnapshot(inventory); var onChanged = inventory.m_onChanged; inventory.m_onChanged = null;
        try { return TradeInventory.Apply(inventory, observed, currency, request, prepared.Units, prepared.Coins); } finally { inventory.m_onChanged = onChanged; }
    }
    bool ITradeExecutionPort.TryRestoreBefore(TradePrepared prepared) {
        var authority = Authority; var request = state?.Request;
        // Restores only if TryApply captured a snapshot and the same owner and commander still
        // hold authority.
        if (rollback == null || state == null || request == null || !TradeExecutionRules.AuthorityAllowed(state, authority, false) || authority.Owner != request.Owner || authority.Commander != request.Author || ForeignInventoryHeld) return false;
        rollback.Restore();
        // Success means the restored inventory matches the plan's before snapshot, not only that
        // Restore ran.
        return EconomyInventory.MatchesSnapshot(body.GetInventory(), prepared.Before);
    }
    /// <summary>
    /// Saves only when the live inventory already matches the expected snapshot, and then confirms
    /// the persisted copy by reading it back.
    /// </summary>
    bool ITradeExecutionPort.SaveInventory(byte[] expected) { if (!view || !view.IsValid() || !view.IsOwner() || !EconomyInventory.MatchesSnapshot(body.GetInventory(), expected)) return false; body.SaveState(); return !body.PersistenceError && ((ITradeExecutionPort)this).SavedInventoryMatches(expected); }
    bool ITradeExecutionPort.SavedInventoryMatches(byte[] expected) => view && view.IsValid() && view.IsOwner() && EconomyInventory.SavedMatchesSnapshot(body.GetInventory(), view.GetZDO().GetByteArray("lc_inventory_v1"), expected);
    /// <summary>
    /// A write counts only if reading it back gives the same bytes. A mismatch or exception latches
    /// failed, which blocks further writes and loads until ownership changes.
    /// </summary>
    bool ITradeExecutionPort.WriteJournal(byte[] bytes) { if (!view || !view.IsValid() || !view.IsOwner() || failed) return false; try { view.GetZDO().Set("lc_trade_v1", bytes); var saved = view.IsValid() && view.IsOwner() && TradeExecutionRules.Same(bytes, view.GetZDO().GetByteArray("lc_trade_v1")); if (!saved) failed = true; return saved; } catch { failed = true; return false; } }
    byte[] ITradeExecutionPort.ReadJournal() => view && view.IsValid() ? view.GetZDO().GetByteArray("lc_trade_v1") : null;
    bool ITradeExecutionPort.WriteReceipt(string operation) { if (!view || !view.IsValid() || !view.IsOwner()) return false; view.GetZDO().Set(ReceiptKey, operation); return true; }
    string ITradeExecutionPort.ReadReceipt() => view && view.IsValid() ? view.GetZDO().GetString(ReceiptKey) : string.Empty;

    private static string T(string key) => CompanionLocalization.Text(key, TradeRuntimeTexts.Text(key, true), TradeRuntimeTexts.Text(key, false));
    /// <summary>
    /// Formats with the invariant culture; results longer than 384 characters are replaced by the
    /// trade.offer text.
    /// </summary>
    private static string F(string key, params object[] args) { var text = string.Format(CultureInfo.InvariantCulture, T(key), args); return text.Length <= 384 ? text : T("trade.offer"); }
    internal static string Text(string key) => T(key);
}
/// <summary>
/// Before Initialize binds the entries, the values fall back to disabled, a budget of 1000 and a
/// radius of 40.
/// </summary>
internal static class TradeSettings
{
    private static ConfigEntry<bool> enabled; private static ConfigEntry<int> budget; private static ConfigEntry<float> radius;
    /// <summary>
    /// The config ranges limit the budget to 1 to 100000 and the radius to 4 to 100.
    /// </summary>
    internal static void Initialize(ConfigFile config) { enabled = config.Bind("Trading", "Enabled", false, "Enable explicit NPC trading with a loaded local trader. An author-bound trading right and a coin limit are also required; no automatic purchases."); budget = config.Bind("Trading", "MaxCoinBudget", 1000, new ConfigDescription("Maximum coin limit the local commander may grant. Purchases debit the saved cumulative spending budget; selling never replenishes that permission.", new AcceptableValueRange<int>(1, 100000))); radius = config.Bind("Trading", "LoadedRadius", 40f, new ConfigDescription("Search only already-loaded Haldor/Hildir/BogWitch components within this radius of the NPC. Missing or unloaded traders are refused.", new AcceptableValueRange<float>(4f, 100f))); }
    internal static bool Enabled => enabled != null && enabled.Value;
    internal static int MaxCoinBudget => budget?.Value ?? 1000;
    internal static float LoadedRadius => radius?.Value ?? 40f;
}
