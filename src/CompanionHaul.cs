using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// The server-side haul engine: it owns the trip and releases it exactly once.
/// A restored companion reconciles from the persisted haul state, never from
/// memory.
/// </summary>
public sealed class CompanionHaul : MonoBehaviour, IHaulObserver
{
    // --- synchronous trigger / dialogue host -----------------------------

    internal bool ByProductTripRunning => run != null && byProductTrip;

    /// <summary>
    /// Left lists each planned prefab whose moved units fall short of its planned units.
    /// </summary>
    internal sealed class ByProductResult
    {
        internal HaulOutcome Outcome;
        internal readonly List<KeyValuePair<string, int>> Moved = new();
        internal readonly List<string> Left = new();
        internal int Planned;
        internal bool Inconsistent;
    }

    private bool byProductTrip;
    private ByProductResult byProductResult;

    internal List<HaulItem> HeldItems() => ReadHeld();

    /// <summary>
    /// Hands the result out once. A second call returns false until another trip finishes.
    /// </summary>
    internal bool TryTakeByProductResult(out ByProductResult result)
    {
        result = byProductResult;
        byProductResult = null;
        return result != null;
    }

    /// <summary>
    /// Only raises the flag. The run ends as a command interruption on its next step.
    /// </summary>
    internal void AbortByProductTrip()
    {
        if (run != null && byProductTrip) goalAbortRequested = true;
    }

    /// <summary>
    /// Returns false for an ordinary trip. Moved units are summed per prefab, so a prefab whose
    /// units are split over several entries counts as a whole. With Wood planned at 10 and 4 + 3
    /// moved, Wood lands in Left. Clearing byProductTrip and goalAbortRequested here makes the next
    /// trip start without a stale abort.
    /// </summary>
    private bool CaptureByProductResult(HaulRun finished)
    {
        if (!byProductTrip) return false;
        var result = new ByProductResult
        { Outcome = finished.Outcome, Planned = finished.Planned,
          Inconsistent = finished.Inconsistent };
        foreach (var kv in finished.MovedByPrefab()) result.Moved.Add(kv);
        foreach (var cargo in finished.Plan.Cargo)
        {
            var movedUnits = 0;
            foreach (var kv in result.Moved) if (kv.Key == cargo.Prefab) movedUnits += kv.Value;
            if (movedUnits < cargo.Units) result.Left.Add(cargo.Prefab);
        }
        byProductResult = result;
        byProductTrip = false;
        goalAbortRequested = false;
        return true;
    }

    /// <summary>Synchronous safety door for the goal loop: the same trip,
    /// rules and single-owner plumbing as an automatic one, minus the
    /// enabled setting, the load test, the cooldown and the staleness door.
    /// The chest is chosen by the deposit law, not supplied.</summary>
    internal bool TryStartByProductTrip(IReadOnlyList<HaulCargo> wanted,
        out HaulRefusal refusal, out List<string> unplaced)
    {
        refusal = HaulRefusal.NotReady;
        unplaced = new List<string>();
        if (economy == null || !EnsureState() || state == null || run != null ||
            wanted == null || wanted.Count == 0) return false;
        // Raised only for the Decide call below. GoalLoopOwnsTrips answers false while it is set,
        // so an open goal loop does not refuse the trip it is asking for. The finally block clears
        // it on every exit, including the early returns.
        goalTripRequest = true;
        try
        {
            var decision = HaulRules.Decide(BuildFacts(true, body.Survival.Needs, false),
                new HaulWork(), state!);
            if (!decision.Start) { refusal = decision.Refusal; return false; }
            var cargo = new List<HaulCargo>();
            foreach (var item in wanted)
            {
                // Clamped to what the companion holds. With 10 wanted and 4 held, 4 are carried;
                // with 0 held, the prefab is dropped.
                var units = Math.Min(item.Units, economy.HaulNpcUnits(item.Prefab));
                if (units >= 1) cargo.Add(new HaulCargo { Prefab = item.Prefab, Units = units });
            }
            if (cargo.Count == 0) { refusal = HaulRefusal.NoCargo; return false; }
            var chests = economy.HaulObserveChests(cargo.Select(c => c.Prefab));
            var self = transform.position;
            var home = new HaulPoint(self.x, self.y, self.z);
            // Measured where the deposit law will route: distance rationing
            // must see the same menu the pool sees.
            foreach (var chest in chests)
            {
                if (!chest!.Usable) continue;
                var point = economy.HaulChestPoint(chest.Key);
                // A non-finite point leaves the chest's distance as observed.
                if (point.Finite) chest.Distance = HaulPoint.Distance(home, point);
            }
            // The deposit law: never in an unsafe container, never in the
            // wallet - Vendor is never a haul destination.
            var placed = new List<HaulCargo>();
            foreach (var item in cargo)
            {
                // Each cargo prefab is tested on its own against the same 0-40 window used by the
                // TooFar text. A prefab with no such chest goes to unplaced rather than refusing
                // the whole trip.
                if (chests.Any(c => c != null && c!.Usable && c.DepositRight &&
                    c.Allows(item.Prefab) && c.FreeFor(item.Prefab) > 0 &&
                    c.Distance >= 0f && c.Distance <= 40f))
                    placed.Add(item);
                else unplaced.Add(item.Prefab);
            }
            // A usable chest that is only busy reports Busy, not NoChest.
            if (placed.Count == 0)
            {
                // A cargo with a usable online chest that is merely mid-run
                // must not read as a missing chest.
                refusal = HaulRules.AnyBusy(cargo, chests)
                    ? HaulRefusal.Busy : HaulRefusal.NoChest;
                return false;
            }
            // Only placed cargo reaches selection, so unplaceable prefabs cannot cause a refusal
            // here.
            var selected = HaulRules.SelectChests(placed, chests, null,
                out refusal);
            if (selected.Count == 0) return false;
            // Token and collected counts of 0 detach the trip from any forage command. No return
            // leg is made.
            var plan = new HaulPlan
            { Trigger = HaulTrigger.Ordered, Token = 0,
              CollectedAtStart = 0, Strict = true,
              ReturnNeeded = false, Return = home };
            plan.Cargo.AddRange(placed);
            plan.Chests.AddRange(selected);
            // This path does not call BeginTrip or SaveState at the start. The trip reaches the
            // record only through EndGoalTrip in FinishRun.
            run = new HaulRun(plan, Time.timeAsDouble);
            // Snapshot of the command counter. Any later command changes lc_last_command, and
            // Interrupted then ends the run.
            runNonce = view.GetZDO().GetLong("lc_last_command", 0L);
            navigationReset = true;
            // Kept false so CaptureGoalResult leaves this trip alone and only the by-product
            // result is produced.
            goalTrip = false;
            byProductTrip = true;
            goalAbortRequested = false;
            byProductResult = null;
            refusal = HaulRefusal.None;
            return true;
        }
        finally { goalTripRequest = false; }
    }

    // --- visible surfaces ------------------------------------------------

    public bool Active => run != null;
    public bool PersistenceError => stateFailed;
    public bool AutoAllowed => state?.AutoAllowed == true;
    public string LastSummary => lastSummary;
    public string LastRefusal => lastRefusal;
    public int PendingMemoryEvents => memory.Count;

    private CompanionHumanoid body;
    private ZNetView view;
    private CompanionEconomy economy;
    private HaulState state;
    private byte[] savedBytes;
    private bool stateLoaded;
    private bool stateFailed;
    private bool wasOwner;
    private bool navigationReset;
    private HaulRun run;
    private long runNonce;

    private void Awake()
    {
        body = GetComponent<CompanionHumanoid>();
        view = GetComponent<ZNetView>();
        economy = GetComponent<CompanionEconomy>();
    }

    // --- texts -----------------------------------------------------------

    private static string T(string key)
        => HaulTexts.TryGet(key, out var entry)
            ? CompanionLocalization.Text(key, entry.Ru, entry.En) : key;

    private static string F(string key, params object[] args)
    {
        // A pattern whose placeholders do not match the arguments is returned unformatted rather
        // than throwing.
        var pattern = T(key);
        try
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, pattern, args);
        }
        catch (FormatException)
        {
            return pattern;
        }
    }

    private static string Name(string prefab)
    {
        try
        {
            var drop = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            if (drop != null && Localization.instance != null)
                return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }
        catch (Exception)
        {
            // A missing label is a name problem, never a failure.
        }
        // Any lookup failure falls back to the raw prefab.
        return prefab;
    }

    /// <summary>
    /// TooFar is filled with 40 and TripBudget with 6, the same figures the placement test and the
    /// permission and status texts use.
    /// </summary>
    private static string Refusal(HaulRefusal refusal) =>
        refusal == HaulRefusal.TooFar
            ? F(HaulTexts.RefusalKey(refusal), 40f.ToString(
                "0", System.Globalization.CultureInfo.InvariantCulture))
            : refusal == HaulRefusal.TripBudget
                ? F(HaulTexts.RefusalKey(refusal), 6)
                : F(HaulTexts.RefusalKey(refusal));

    // --- state -------------------------------------------------------------

    private string stateError = "";

    /// <summary>
    /// Only the owner loads state. The first owner pass in a session drops the in-memory state, run
    /// and goal results, so the record is always re-read. stateLoaded is set before decoding, so a
    /// damaged record is parsed once and stays failed until ownership is regained. A zero world id
    /// or an empty lc_id returns false without setting it, so the load is retried on a later call.
    /// </summary>
    private bool EnsureState()
    {
        if (view == null || !view.IsValid() || ZNet.instance == null) return false;
        if (!view.IsOwner())
        {
            wasOwner = false;
            return false;
        }
        if (!wasOwner)
        {
            // Never seen this body as owner in this session: the DONE is
            // decided on THIS server, so the pre-relog memory must not
            // confirm a now-cut trip, and a new session re-reads the record.
            wasOwner = true;
            stateLoaded = false;
            state = null;
            run = null;
            stateFailed = false;
            stateError = "";
            ResetGoalTrip();
        }
        if (stateLoaded) return !stateFailed && state != null;
        var zdo = view.GetZDO();
        var worldUid = ZNet.instance.GetWorldUID();
        var id = zdo.GetString("lc_id", "");
        if (worldUid == 0 || id.Length == 0) return false;
        var bytes = zdo.GetByteArray("lc_haul_v1");
        stateLoaded = true;
        if (!HaulStateCodec.TryLoad(bytes, worldUid, id, out var loaded, out var failure))
        {
            stateFailed = true;
            stateError = failure;
            return false;
        }
        state = loaded;
        savedBytes = bytes;
        return true;
    }

    /// <summary>Encode, write owner-only and read back. The durable place of
    /// a new (cooldown / autonomy) generation is the trip's own DONE write:
    /// a failed trip write ends the trip "error:state-not-persisted".</summary>
    private bool SaveState()
    {
        // Any failure sets stateFailed. EnsureState then returns false for every later call until
        // ownership is lost and re-taken, so one failed write stops all hauling on this body.
        if (state == null || view == null || !view.IsValid() || !view.IsOwner()) return false;
        try
        {
            var bytes = HaulStateCodec.Encode(state);
            view.GetZDO().Set("lc_haul_v1", bytes);
            var readBack = view.GetZDO().GetByteArray("lc_haul_v1");
            // The value is read back and compared byte for byte, so a write that did not land
            // counts as a failure rather than a success.
            if (readBack == null || !readBack.AsSpan().SequenceEqual(bytes))
                throw new InvalidOperationException("haul state readback failed");
            savedBytes = bytes;
            return true;
        }
        catch (Exception ex)
        {
            stateFailed = true;
            stateError = ex.Message;
            return false;
        }
    }

    // --- readers -----------------------------------------------------------

    private static bool ModeAllowsOrder(CompanionMode mode) =>
        mode == CompanionMode.Follow || mode == CompanionMode.Stay ||
        mode == CompanionMode.Guard || mode == CompanionMode.Collect ||
        mode == CompanionMode.Forage;

    /// <summary>
    /// Modes that hold a place get a return leg after unloading.
    /// </summary>
    private static bool ModeNeedsReturn(CompanionMode mode) =>
        mode == CompanionMode.Stay || mode == CompanionMode.Forage ||
        mode == CompanionMode.Collect;

    private HaulWork ReadWork()
    {
        var work = new HaulWork();
        if (view == null || !view.IsValid() || !view.IsOwner()) return work;
        var zdo = view.GetZDO();
        var token = zdo.GetLong("lc_forage_command", 0L);
        // Work is read only for a positive token with schema 1 and a collected count between 0 and
        // 20. Anything else yields empty work.
        if (token <= 0L || zdo.GetInt("lc_forage_schema", 0) != 1) return work;
        var collected = zdo.GetInt("lc_forage_collected", -1);
        if (collected < 0 || collected > 20) return work;
        if (!body.TryReadGatherTarget(token, out var filter, out _)) return work;
        work.Token = token;
        work.Collected = collected;
        // No filter means the default limit of 20.
        work.Limit = filter?.Limit ?? 20;
        work.FilterPrefab = filter?.Prefab;
        return work;
    }

    private static HaulCategory CategoryOf(ItemDrop.ItemData item)
    {
        // Matched on the enum name, so any unlisted type reads as Other.
        switch (item.m_shared.m_itemType.ToString())
        {
            case "Material":
                return HaulCategory.Material;
            case "Consumable":
                return HaulCategory.Food;
            case "OneHandedWeapon": case "TwoHandedWeapon":
            case "TwoHandedWeaponLeft": case "Bow": case "Attach_Atgeir":
                return HaulCategory.Weapon;
            case "Shoulder": case "Shield": case "Helmet": case "Chest":
            case "Hands": case "Legs": case "Utility":
                return HaulCategory.Armor;
            case "Torch": case "Tool":
                return HaulCategory.Tool;
            case "Ammo": case "AmmoNonEquipable":
                return HaulCategory.Ammo;
            case "Trophy":
                return HaulCategory.Trophy;
            default:
                return HaulCategory.Other;
        }
    }

    /// <summary>What the rules see as "held" - observed, never settled: this
    /// is the same inventory living orders and the foraging gains use.</summary>
    private List<HaulItem> ReadHeld()
    {
        var result = new List<HaulItem>();
        foreach (var group in body.GetInventory().GetAllItems()
                     .Where(EconomyInventory.Eligible)
                     .GroupBy(EconomyInventory.Prefab))
        {
            // Items grouped by prefab have their stacks summed. Stacks of 50 and 30 give one entry
            // of 80, categorised by the first item. An empty prefab is skipped.
            if (string.IsNullOrEmpty(group.Key)) continue;
            result.Add(new HaulItem
            {
                Prefab = group.Key,
                Units = group.Sum(i => i.m_stack),
                Category = CategoryOf(group.First())
            });
        }
        return result;
    }

    /// <summary>Weight is the prefab's native unit weight (the same law the
    /// loot port uses: clone, dummy drop, GetWeight(1)); capacity is native
    /// too. Carry-load is observed and never part of the event dedupe.</summary>
    private bool ComputeOverloaded(SurvivalNeeds needs, HaulWork work)
    {
        var inventory = body.GetInventory();
        float unitWeight = 0f;
        var canAcceptAny = true;
        // Without a forage filter the unit weight stays 0 and acceptance stays true.
        if (work.FilterPrefab != null)
        {
            var prefab = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(work.FilterPrefab) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                var data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                unitWeight = data.GetWeight(1);
                canAcceptAny = NativePickupCapacity.CanAccept(inventory, data, 1);
            }
        }
        return HaulRules.Overloaded(needs.RequiresUnloading, inventory.GetTotalWeight(),
            body.MaxCarryWeight(), unitWeight, canAcceptAny);
    }

    /// <summary>
    /// Recovery counts as danger unless the critical-stuck release applies at the current health.
    /// </summary>
    private bool RecoveryHoldsWork(SurvivalNeeds needs) =>
        needs.RequiresRecovery &&
        !ForagingWeatherPolicy.CriticalStuckWorkReleased(
            body.Survival.RecoveryWait == RecoveryWaitDecision.CriticalStuck,
            body.GetHealth(), body.GetMaxHealth());

    private HaulFacts BuildFacts(bool explicitOrder, SurvivalNeeds needs, bool overloaded)
    {
        var mode = body.Mode;
        var zdo = view.GetZDO();
        return new HaulFacts
        {
            Explicit = explicitOrder,
            AutoAllowed = state!.AutoAllowed,
            Faulted = state.Faulted,
            EconomyReady = economy != null && economy.HaulReady(out _),
            EconomyBusy = economy != null && economy.HaulBusy,
            ChainActive = (GetComponent<ProgressionDriver>()?.Active ?? false)
                || GoalLoopOwnsTrips(),
            InventoryLocked = body.InventoryMutationLocked,
            Danger = needs.UnsafeEnvironment || RecoveryHoldsWork(needs) ||
                body.InAttack() || body.IsSwimming(),
            ModeOk = ModeAllowsOrder(mode),
            AutoModeOk = mode == CompanionMode.Forage &&
                zdo.GetInt("lc_forage_scope", 0) == 0,
            Overloaded = overloaded,
            Now = Time.timeAsDouble,
            CooldownUntil = cooldownUntil
        };
    }

    // --- planning ----------------------------------------------------------

    private double cooldownUntil;
    private float nextDecision;
    private float nextOffer;
    private float nextReconcile;

    /// <returns>Whether a plan could be built, with why not.</returns>
    private bool TryBuildPlan(bool explicitOrder, bool assumeAutoAllowed,
        SurvivalNeeds needs, out HaulPlan? plan, out HaulRefusal refusal,
        out HaulTrigger trigger)
    {
        plan = null;
        refusal = HaulRefusal.NotReady;
        trigger = HaulTrigger.None;
        if (economy == null || state == null) return false;
        var work = ReadWork();
        // Explicit orders skip the load test entirely.
        var overloaded = !explicitOrder && ComputeOverloaded(needs, work);
        var facts = BuildFacts(explicitOrder, needs, overloaded);
        // Used only by the offer path, to learn which cargo a permitted trip would take.
        if (assumeAutoAllowed) facts.AutoAllowed = true;
        var decision = HaulRules.Decide(facts, work, state!);
        trigger = decision.Trigger;
        refusal = decision.Refusal;
        if (!decision.Start) return false;
        var held = ReadHeld();
        // Refusing on empty cargo here avoids observing chests at all.
        if (HaulRules.Cargo(held, work, state!, explicitOrder, out _).Count == 0)
        {
            refusal = HaulRefusal.NoCargo;
            return false;
        }
        // The consumers ask the deposit world, so they are observed whenever
        // the run could carry any (the plan is rebuilt on send too - what was
        // shown as the target may differ by the deposit law).
        var chests = economy.HaulObserveChests(held
            .Where(i => i.Category == HaulCategory.Material ||
                i.Category == HaulCategory.Food)
            .Select(i => i.Prefab));
        var self = transform.position;
        return HaulRules.TryPlan(facts, work, state!, held, chests,
            new HaulPoint(self.x, self.y, self.z),
            ModeNeedsReturn(body.Mode), out plan, out refusal, out trigger);
    }

    // --- synchronous order path (dialogue) -----------------------------------

    internal DialogueExecutionResult Order(Player player)
    {
        if (player == null || player != Player.m_localPlayer
            || player.GetPlayerID() != body.Commander || !body.CanInteractLocally())
            return DialogueExecutionResult.Rejected(F("haul.refuse.notready"));
        if (!EnsureState()) return DialogueExecutionResult.Rejected(
            stateFailed ? EconomyLiveText.Format("eco.haul.state_damaged", stateError)
                : F("haul.refuse.notready"));
        if (run != null) return DialogueExecutionResult.Rejected(F("haul.refuse.active"));
        if (!TryBuildPlan(true, false, body.Survival.Needs, out var plan, out var refusal, out _)
            || plan == null)
        {
            lastRefusal = Refusal(refusal);
            return DialogueExecutionResult.Rejected(
                char.ToUpperInvariant(lastRefusal[0]) + lastRefusal[1..] + ".");
        }
        if (!StartRun(plan, ReadWork(), out var failure))
            return DialogueExecutionResult.Rejected(failure);
        return DialogueExecutionResult.Accepted(F("haul.order.accepted",
            HaulTexts.CargoLine(plan.Cargo, Name)));
    }

    internal DialogueExecutionResult SetPermission(Player player, bool allowed)
    {
        if (player == null || player != Player.m_localPlayer
            || player.GetPlayerID() != body.Commander || !body.CanInteractLocally())
            return DialogueExecutionResult.Rejected(F("haul.refuse.notready"));
        if (!EnsureState() || state == null) return DialogueExecutionResult.Rejected(
            stateFailed ? EconomyLiveText.Format("eco.haul.state_damaged", stateError)
                : F("haul.refuse.notready"));
        // Restored on a failed save, so memory never holds a permission the record lacks.
        var before = state.Copy();
        state.AutoAllowed = allowed;
        if (!SaveState())
        {
            state = before;
            return DialogueExecutionResult.Rejected(
                EconomyLiveText.Get("eco.haul.permission_not_saved"));
        }
        return DialogueExecutionResult.Accepted(allowed
            ? F("haul.permission.on", 6) : F("haul.permission.off"));
    }

    internal string StatusText()
    {
        if (!EnsureState() || state == null)
            return stateFailed
                ? EconomyLiveText.Format("eco.haul.state_damaged", stateError)
                : F("haul.refuse.notready");
        if (run != null)
            return F("haul.status.active", T(run.Phase == HaulPhase.Returning
                ? "haul.phase.returning" : "haul.phase.unloading"), run.Moved, run.Planned);
        var work = ReadWork();
        // The trip count is shown only while the saved token matches the current forage command;
        // otherwise 0.
        var trips = work.HasToken && state.Token == work.Token ? state.Trips : 0;
        var what = F("haul.status.idle", T(state.AutoAllowed ? "haul.on" : "haul.off"),
            trips, 6);
        return lastSummary.Length == 0 ? what
            : what + " " + F("haul.status.last", lastSummary);
    }

    // --- the run ---------------------------------------------------------------

    private bool StartRun(HaulPlan plan, HaulWork work, out string failure)
    {
        failure = "";
        // BeginTrip must be saved before the run exists. On failure the copy is restored and no
        // run starts.
        var before = state!.Copy();
        state.BeginTrip(work);
        if (!SaveState())
        {
            // A trip that cannot be written is no trip.
            state = before;
            failure = EconomyLiveText.Get("eco.haul.state_not_saved");
            return false;
        }
        run = new HaulRun(plan, Time.timeAsDouble);
        ResetGoalTrip();
        runNonce = view.GetZDO().GetLong("lc_last_command", 0L);
        navigationReset = true;
        return true;
    }

    /// <summary>Interruptions only; the run bounds own the safety clocks.
    /// AI yield is NOT an interruption: the bounds outlive the yield, and a
    /// parked (conflict-open) journal mutation pauses the trip rather than
    /// abandoning it into unknown.</summary>
    private bool Interrupted(out string why)
    {
        why = "";
        // Checked in order: death, goal or by-product abort, ownership, a new command, a mode that
        // no longer allows hauling.
        if (body.IsDead()) { why = "dead"; return true; }
        if (goalAbortRequested) { why = T("haul.reason.command"); return true; }
        if (!view.IsValid() || !view.IsOwner()) { why = "owner"; return true; }
        if (view.GetZDO().GetLong("lc_last_command", 0L) != runNonce)
        {
            why = T("haul.reason.command");
            return true;
        }
        if (!ModeAllowsOrder(body.Mode)) { why = T("haul.reason.command"); return true; }
        return false;
    }

    private void DoQueue(HaulCommand cmd)
    {
        if (run == null || economy == null || state == null) return;
        var chestUnits = economy.HaulNpcUnits(cmd.Prefab);
        var beforeChest = economy.HaulChestUnits(cmd.Chest, cmd.Prefab);
        // -1 from the chest count means the chest is unobservable. Holding fewer units than the
        // leg amount also refuses the leg rather than queuing a short one.
        if (chestUnits < cmd.Amount || beforeChest < 0)
        {
            run.LegRefused("chest not observable");
            return;
        }
        // The task id is persisted before the deposit is queued. A restart between the two then
        // leaves an id that Update reconciles, not a queued leg nobody knows about.
        var taskId = Guid.NewGuid().ToString("N");
        state.ActiveTask = taskId;
        if (!SaveState())
        {
            run.LegRefused("state save");
            return;
        }
        if (!economy.HaulQueueDeposit(taskId, cmd.Chest, cmd.Prefab, cmd.Amount,
            out var failure))
        {
            // The queue was refused, so the id is cleared again. If this save fails, stateFailed
            // stops further hauling anyway.
            state.ActiveTask = "";
            SaveState();
            run.LegRefused(failure);
            return;
        }
        run.LegQueued(taskId, chestUnits, beforeChest);
    }

    private bool StepRun(float dt, bool aiDriven, out Vector3 destination,
        out float stopDistance, out string status, out bool moves,
        out CompanionMode? owner)
    {
        destination = transform.position;
        stopDistance = 1.5f;
        status = "";
        moves = false;
        owner = null;
        if (run == null || economy == null) return false;
        // A few commands per frame at most: queue -> drive presenting ->
        // witness -> re-engage -> finish, all against live observation.
        for (var i = 0; i < 6; i++)
        {
            var self = transform.position;
            var tick = new HaulTick
            {
                Now = Time.timeAsDouble,
                Npc = new HaulPoint(self.x, self.y, self.z),
                Interrupted = Interrupted(out var why),
                InterruptReason = why
            };
            var cmd = run.Next(in tick, this);
            switch (cmd.Kind)
            {
                case HaulCommandKind.Hold:
                    status = cmd.Reason == "journal"
                        ? EconomyLiveText.Get("eco.haul.waiting_journal")
                        : T(run.Phase == HaulPhase.Returning
                            ? "haul.phase.returning" : "haul.phase.unloading");
                    return true;
                case HaulCommandKind.QueueLeg:
                    DoQueue(cmd);
                    break;
                case HaulCommandKind.AbortTask:
                    economy.HaulAbort(cmd.TaskId, cmd.Reason);
                    break;
                case HaulCommandKind.DriveEconomy:
                    status = T("haul.phase.unloading");
                    // Called from Update with aiDriven false: the command is left for the next AI
                    // pass instead of moving the body from a frame.
                    if (!aiDriven) return true; // re-read after the AI
                    // Anchor the queued leg's baseline BEFORE the tick whose
                    // unit loss witnesses the deposit, and only while the
                    // task is live: the reset door stays shut over the
                    // window.
                    var probe = economy.HaulView(cmd.TaskId);
                    // The baseline is taken only while the task exists and is not parked in a
                    // journal.
                    if (probe != null && !probe.PendingJournal)
                        run.Baseline(economy.HaulNpcUnits(cmd.Prefab),
                            economy.HaulChestUnits(cmd.Chest, cmd.Prefab),
                            probe.Completed);
                    moves = economy.Evaluate(dt, out destination, out var economyStatus);
                    stopDistance = economy.InteractionStopDistance;
                    // On the HAUL's owner under the HAUL's name: a later
                    // live order must not turn the parked task over.
                    owner = CompanionMode.Economy;
                    status = T("haul.phase.unloading") + ": " + economyStatus;
                    return true;
                case HaulCommandKind.GoReturn:
                    status = T("haul.phase.returning");
                    if (!aiDriven) return true;
                    destination = new Vector3(cmd.Point!.X, cmd.Point.Y,
                        cmd.Point.Z);
                    stopDistance = 2.0f;
                    moves = true;
                    owner = null; // Collect/Stay already own their stop distance
                    return true;
                case HaulCommandKind.Finish:
                    FinishRun();
                    // The only path that returns false from inside the loop; the run has already
                    // been cleared.
                    return false;
            }
        }
        // Six commands without a Hold, drive or finish: the run stays open and is resumed on the
        // next call.
        status = T("haul.phase.unloading");
        return true;
    }

    private void FinishRun()
    {
        var finished = run;
        // run is cleared before anything else, so Active reads false from here on.
        run = null;
        if (finished == null || state == null) return;
        navigationReset = true;
        bool parked = false;
        if (finished.ActiveTaskId.Length > 0 && economy != null)
        {
            // A still-open economy mutation is not abandoned: DONE records it
            // and the economy retry owns it, while this trip never retries a
            // journaled leg - blind re-queue moved goods twice.
            var view2 = economy.HaulView(finished.ActiveTaskId);
            // parked is true only for a task the economy still reports and that is not terminal.
            parked = view2 != null && !view2.Terminal;
        }
        if (goalTrip || byProductTrip) state.EndGoalTrip(finished, parked);
        else state.EndTrip(finished, parked);
        SaveState();
        lastSummary = HaulTexts.Summary(finished, T, Name);
        var byProductCaptured = CaptureByProductResult(finished);
        // A single | rather than ||, so CaptureGoalResult always runs even when a by-product
        // result was already taken. A true result from either capture suppresses the completion
        // note below.
        var goalCaptured = CaptureGoalResult(finished) | byProductCaptured;
        if (finished.Outcome != HaulOutcome.Delivered &&
            finished.Outcome != HaulOutcome.Partial)
        {
            // Nothing moved is not a new life; the next release earliest.
            cooldownUntil = Time.timeAsDouble + 45.0;
        }
        // By-product trips leave no memory. Text longer than 180 characters is cut to 180.
        if (finished.Moved > 0 && !byProductCaptured)
        {
            var text = F("haul.memory", HaulTexts.MovedLine(
                finished.MovedByPrefab(), Name), T(HaulTexts.TriggerKey(finished.Plan.Trigger)));
            memory.Add(new MemoryItem
            {
                Id = "haul:" + Guid.NewGuid().ToString("N"),
                Text = text.Length <= 180 ? text : text[..180]
            });
        }
        if (!goalCaptured)
            CompanionStatusReporter.Note(this, ActivityHintKind.Finished, lastSummary);
    }

    /// <summary>Automatic system owner (the mission driver's shape): called
    /// from the work dispatch while foraging, after danger and food.</summary>
    internal bool Drive(float dt, SurvivalNeeds needs, out Vector3 destination,
        out float stopDistance, out string status, out bool moves,
        out CompanionMode? owner)
    {
        destination = transform.position;
        stopDistance = 1.5f;
        status = "";
        moves = false;
        owner = null;
        if (economy == null || !EnsureState()) return false;
        if (run != null)
            return StepRun(dt, true, out destination, out stopDistance, out status, out moves,
                out owner);
        if (body.Mode != CompanionMode.Forage) return false;
        // Automatic planning runs only in Forage, at most once every 2 s.
        nextDecision -= dt;
        if (nextDecision > 0f) return false;
        nextDecision = 2f;
        if (TryBuildPlan(false, false, needs, out var plan, out var refusal, out var trigger)
            && plan != null)
        {
            if (!StartRun(plan, ReadWork(), out var failure))
            {
                lastRefusal = failure;
                return false;
            }
            lastRefusal = "";
            return StepRun(dt, true, out destination, out stopDistance, out status,
                out moves, out owner);
        }
        // One point-of-use statement per 30 s: the trigger the companion
        // could act on if the owner allowed it - and nothing more.
        if (refusal == HaulRefusal.Forbidden && trigger == HaulTrigger.Overload
            && Time.time >= nextOffer
            && TryBuildPlan(false, true, needs, out var offer, out _, out _) && offer != null)
        {
            nextOffer = Time.time + 30f;
            CompanionStatusReporter.Note(this, ActivityHintKind.CapacityRefused,
                F("haul.offer", HaulTexts.CargoLine(offer.Cargo, Name)));
        }
        // NotNeeded and NotReady leave the last refusal text unchanged.
        if (refusal != HaulRefusal.NotNeeded && refusal != HaulRefusal.NotReady)
            lastRefusal = Refusal(refusal);
        return false;
    }

    internal bool TakeNavigationReset()
    {
        // One-shot: the flag is cleared on read, so a consumer drops its path once per start or
        // finish.
        var was = navigationReset;
        navigationReset = false;
        return was;
    }

    // --- frame -----------------------------------------------------------------

    private void Update()
    {
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            // The economy mission needed an owner transition to forget this
            // body - the haul the same: a body that lost ownership is not a
            // finisher.
            if (run != null && view != null && view.IsValid())
            {
                run = null;
                wasOwner = false;
            }
            return;
        }
        if (!EnsureState() || economy == null || body.IsDead()) return;
        if (run != null)
        {
            // A 0.25 s grace past the phase deadline. Returning uses ReturnDeadline, every other
            // phase DeadlineAt.
            if (Time.timeAsDouble > (run.Phase == HaulPhase.Returning
                    ? run.ReturnDeadline : run.DeadlineAt) + 0.25
                || Interrupted(out _))
                // No driver runs between frames: bound the run here too. The
                // step closes it whenever a journaled leg can still settle.
                StepRun(Time.deltaTime, false, out _, out _, out _, out _, out _);
        }
        else if (state.ActiveTask.Length > 0 && Time.time >= nextReconcile)
        {
            // A haul interrupted by reload/death: drain the unfinished leg to
            // a terminal journal state, never re-queue it: a cancel that lost
            // to concurrent progress would otherwise move goods twice.
            // Poisoned work cannot spin - a failed abort leaves the id
            // pending and the next pass retries. The trip itself is never
            // resumed - reconciliation outlives it.
            // Bounded protocol pace: an unthrottled per-frame abort would
            // request journal shutdown every frame.
            nextReconcile = Time.time + 1f;
            var view2 = economy.HaulView(state.ActiveTask);
            // An unknown or terminal task is settled, so the id is dropped and saved.
            if (view2 == null || view2.Terminal)
            {
                state.ActiveTask = "";
                SaveState();
            }
            else if (!view2.PendingJournal)
            {
                economy.HaulAbort(state.ActiveTask,
                    "haul: unfinished leg cancelled after a restart or interruption");
            }
            // else: parked in a journaled mutation; a later command finishes it.
        }
        if (memory.Count > 0 && Time.time >= memoryRetry)
        {
            memoryRetry = Time.time + 1f;
            var dialogue = GetComponent<CompanionDialogue>();
            var head = memory[0];
            if (dialogue != null && dialogue.EnsureVerifiedGameEvent(head.Id,
                MemoryGameEvent.WorkCompleted, body.Commander, head.Text))
                memory.RemoveAt(0);
            else if (++head.Attempts > 30)
                memory.RemoveAt(0); // a fact that can never write does not grow forever
        }
    }

    // --- observer ----------------------------------------------------------------

    int IHaulObserver.NpcUnits(string prefab) =>
        economy != null ? economy.HaulNpcUnits(prefab) : 0;

    /// <summary>
    /// -1 signals an unobservable chest when there is no economy.
    /// </summary>
    int IHaulObserver.ChestUnits(string chest, string prefab) =>
        economy != null ? economy.HaulChestUnitsLive(chest, prefab) : -1;

    int IHaulObserver.ChestFreeUnits(string chest, string prefab) =>
        economy != null ? economy.HaulChestFree(chest, prefab) : -1;

    HaulTaskView IHaulObserver.Task(string taskId) => economy?.HaulView(taskId);

    private sealed class MemoryItem
    {
        internal int Attempts;
        internal string Id = "";
        internal string Text = "";
    }

    private readonly List<MemoryItem> memory = new();
    private float memoryRetry;
    private string lastSummary = "";
    private string lastRefusal = "";
    private bool goalTrip;
    private bool goalTripRequest;
    private bool goalAbortRequested;
    private GoalTripResult goalResult;

    internal bool GoalTripRunning => run != null && goalTrip;
    internal bool HasGoalResult => goalResult != null;

    internal bool TryTakeGoalResult(out GoalTripResult result)
    {
        result = goalResult;
        goalResult = null;
        return result != null;
    }

    internal void DropGoalResult() => goalResult = null;

    private void ResetGoalTrip()
    {
        goalTrip = false;
        goalAbortRequested = false;
        goalResult = null;
        byProductTrip = false;
        byProductResult = null;
    }

    private bool GoalLoopOwnsTrips()
    {
        // Answers false while a goal or by-product trip is being created.
        if (goalTripRequest) return false; // the trip itself may be created
        var loop = GetComponent<CompanionGoalLoop>();
        return loop != null && loop.Open; // journal-backed, restart-proof
    }

    private bool CaptureGoalResult(HaulRun finished)
    {
        if (!goalTrip) return false;
        goalResult = new GoalTripResult
        {
            Moved = finished.Moved,
            Planned = finished.Planned,
            Outcome = finished.Outcome,
            Reason = finished.Reason ?? "",
            Inconsistent = finished.Inconsistent
        };
        goalTrip = false;
        goalAbortRequested = false;
        return true;
    }

    /// <summary>A PARKED or unfinished trip must be abandonable: the trip
    /// itself never re-queues a journaled leg (the duplication law), so
    /// only the loop may abort it - from its safety path, journal-verified.</summary>
    internal void AbortGoalTrip()
    {
        // Only flags a running goal trip. Without a run or on another trip kind this does nothing.
        if (run != null && goalTrip) goalAbortRequested = true;
    }

    internal sealed class GoalTripResult
    {
        internal int Moved;
        internal int Planned;
        internal HaulOutcome Outcome;
        internal string Reason = "";
        internal bool Inconsistent;
    }

    /// <summary>The points are resolved at the same generation as the chest
    /// observation: strict admission must never enrich an admissible chest
    /// with a previous truth of a newer seen point.</summary>
    private List<HaulChest> ObserveGoalChests(string prefab, Vector3 site)
    {
        var chests = economy!.HaulObserveChests(new[] { prefab });
        var home = new HaulPoint(site.x, site.y, site.z);
        foreach (var chest in chests)
        {
            if (!chest.Usable) continue;
            var point = economy.HaulChestPoint(chest.Key);
            // Distance is set only when both points are finite; otherwise it keeps its observed
            // value.
            if (point.Finite && home.Finite)
                chest.Distance = HaulPoint.Distance(home, point);
        }
        return chests;
    }

    /// <summary>One prefab, one strictly observed chest: the goal decides the
    /// item, the strict store law (Exact) decides the chest. The preferred
    /// chest, when given, is the only candidate.</summary>
    internal bool TryStartGoalTrip(string prefab, int units, string preferredChest,
        Vector3 site, out HaulRefusal refusal,
        out string chestKey, out int heldBefore, out int chestBefore)
    {
        refusal = HaulRefusal.NotReady;
        chestKey = "";
        heldBefore = 0;
        chestBefore = -1;
        if (economy == null || !EnsureState() || state == null || run != null || units < 1)
            return false;
        goalTripRequest = true;
        try
        {
        var decision = HaulRules.Decide(BuildFacts(true, body.Survival.Needs, false),
            new HaulWork(), state!);
        if (!decision.Start) { refusal = decision.Refusal; return false; }
        heldBefore = economy.HaulNpcUnits(prefab);
        var carried = Math.Min(units, heldBefore);
        if (carried < 1) { refusal = HaulRefusal.NoCargo; return false; }
        var cargo = new List<HaulCargo> { new() { Prefab = prefab, Units = carried } };
        var chests = ObserveGoalChests(prefab, site);
        // A preferred chest narrows the candidates to that one key; if it is not observed,
        // selection fails.
        if (preferredChest.Length > 0)
            chests = chests.Where(c => c.Key == preferredChest).ToList();
        var selected = HaulRules.SelectChests(cargo, chests, null, out refusal);
        if (selected.Count == 0)
        {
            if (refusal == HaulRefusal.NoChest && HaulRules.AnyBusy(cargo, chests))
                refusal = HaulRefusal.Busy;
            return false;
        }
        chestKey = selected[0];
        chestBefore = economy.HaulChestUnits(chestKey, prefab);
        // A chest whose count cannot be read cannot witness the deposit, so it refuses as NoChest.
        if (chestBefore < 0) { refusal = HaulRefusal.NoChest; return false; }
        var self = transform.position;
        // The same frame as the held amount: the run carries the amount this
        // goal decision was made about, not whatever the NPC holds later.
        var plan = new HaulPlan
        {
            Trigger = HaulTrigger.Ordered,
            Token = 0,
            CollectedAtStart = 0,
            Strict = true,
            ReturnNeeded = false,
            Return = new HaulPoint(self.x, self.y, self.z)
        };
        plan.Cargo.AddRange(cargo);
        plan.Chests.Add(chestKey);
        run = new HaulRun(plan, Time.timeAsDouble);
        runNonce = view.GetZDO().GetLong("lc_last_command", 0L);
        navigationReset = true;
        goalTrip = true;
        goalAbortRequested = false;
        goalResult = null;
        refusal = HaulRefusal.None;
        return true;
        }
        finally { goalTripRequest = false; }
    }

    internal GoalContainerState ProbeGoalContainer(string prefab, int units,
        string preferredChest, Vector3 site,
        out HaulRefusal refusal, out string firstKey)
    {
        refusal = HaulRefusal.NotReady;
        firstKey = "";
        if (economy == null || !EnsureState() || units < 1)
            return GoalContainerState.Unknown;
        var chests = ObserveGoalChests(prefab, site);
        if (preferredChest.Length > 0)
        {
            var preferred = chests
                .Where(c => c.Key == preferredChest).ToList();
            // The preferred chest counts as missing when it is absent, or when it is unusable and
            // its distance was never measured (still float.MaxValue).
            if (preferred.Count == 0 || (!preferred[0].Usable && preferred[0].Distance == float.MaxValue))
            {
                refusal = HaulRefusal.NoChest;
                return GoalContainerState.Missing;
            }
            chests = preferred;
        }
        // With nothing held, free space is not tested. The nearest deposit-right chest within 40
        // wins, with ties broken by ordinal key.
        if (economy.HaulNpcUnits(prefab) < 1)
        {
            var deposit = chests
                .Where(c => c != null && c.Usable && c.DepositRight && c.Allows(prefab) &&
                    c.Distance >= 0f && c.Distance <= 40f)
                .OrderBy(c => c.Distance).ThenBy(c => c.Key, StringComparer.Ordinal).ToList();
            if (deposit.Count == 0)
            {
                // Not easing the work phase: a busy usable chest that COULD
                // accept this prefab is the busy door, not "no chest".
                if (HaulRules.AnyBusy(new List<HaulCargo>
                    { new() { Prefab = prefab, Units = 1 } }, chests))
                {
                    refusal = HaulRefusal.Busy;
                    return GoalContainerState.Unknown;
                }
                refusal = HaulRefusal.NoChest;
                return GoalContainerState.NoneInRange;
            }
            firstKey = deposit[0].Key;
            refusal = HaulRefusal.None;
            return GoalContainerState.Available;
        }
        var cargo = new List<HaulCargo> { new() { Prefab = prefab, Units = units } };
        var selected = HaulRules.SelectChests(cargo, chests, null, out refusal);
        if (selected.Count > 0) { firstKey = selected[0]; return GoalContainerState.Available; }
        // A busy chest that COULD accept is not "no chest": easing the work
        // phase then would spin outside the stuck safety.
        if (refusal == HaulRefusal.NoChest && HaulRules.AnyBusy(cargo, chests))
        {
            refusal = HaulRefusal.Busy;
            return GoalContainerState.Unknown;
        }
        // Any selection refusal other than ChestFull reads as NoneInRange.
        return refusal == HaulRefusal.ChestFull
            ? GoalContainerState.Full : GoalContainerState.NoneInRange;
    }
}
