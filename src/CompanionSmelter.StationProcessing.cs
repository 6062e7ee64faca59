/*
 * Handles station processing orders for the companion: an order picks a nearby smelting station
 * and conversion and stores a persistent record, and a per-tick driver then steps that record's
 * session through supply, waiting and pickup. OrderProcessing and OrderProcessingSpoken create a
 * session; ResumeProcessing, CancelProcessing and InterruptProcessing change it; DriveProcessing
 * advances it each tick. DriveProcessing caches its walk goal, and ProcessingWantsWalk reads that
 * cache. A process-wide output witness reports the station's finished items to
 * QueueProcessingOutput, and the driver drains that queue into the session before each step.
 * RecoverForDeath settles any open smelter entries when the body is dead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.Concurrent;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionSmelter : MonoBehaviour, ISmeltPort
{
    private string detachJobId = "";
    private string stateError = "";
    private string status = "";
    private string lastResult = "";
    private readonly List<MemoryItem> memory = [];
    private readonly Dictionary<string, SmelterSpec> specs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ItemDrop.ItemData> removed = new(StringComparer.Ordinal);
    private readonly List<ItemDrop> drops = [];
    private readonly List<Piece> pieceScan = [];
    private readonly Dictionary<int, (float, bool, bool)> senseCache = [];
    private int scanFrame = -1;
    private readonly SmeltRecord pickupLedger = new();
    internal int LastFeedUnits { get; private set; } = -1;
    private int lyingFrame = -1;
    private readonly Dictionary<int, RouteReading> routeCache = [];
    /// <summary>
    /// These two arrays are paired X and Z coordinate buffers of ten entries each; standFrame goes
    /// with them.
    /// </summary>
    private readonly float[] standX = new float[10];
    private readonly float[] standZ = new float[10];
    private int standFrame = -1;
    private string roundJob = "";
    private string roundOutput = "";
    private readonly List<ItemDrop> processingDrops = [];
    private readonly List<string> processingIdentities = [];
    private readonly StationProcessingGate processingGate = new();
    private readonly List<ProcessingObservation> processingWitness = [];
    /// <summary>
    /// Holds the stop distance from the last DriveProcessing tick, which ProcessingWantsWalk hands
    /// out.
    /// </summary>
    private float processingStop = MachineLegacyStop;
    /// <summary>
    /// This buffer is static, so every companion instance shares one buffer of 256 colliders.
    /// </summary>
    private static readonly Collider[] buffer = new Collider[256];

    /// <summary>
    /// Checks run in a fixed order: the feature switch, authority and loaded state, then any open
    /// record or charcoal job, amount, handover and campaign rights. Only then does it scan for
    /// stations, so a busy companion never starts a new record. A campaign order checks
    /// CommanderGate instead of the calling player.
    /// </summary>
    public DialogueExecutionResult OrderProcessing(Player player, string outputOrInput, int amount,
        bool handover = false, bool campaign = false)
    {
        if (!StationProcessingSettings.Enabled)
            return DialogueExecutionResult.Rejected(ProcessingText("stationprocess.off"));
        // When authority or loading fails, the rejection text prefers an unreadable saved record,
        // then a held record, and otherwise reports not ready.
        if (!(campaign ? CommanderGate() : Authorized(player)) || !EnsureLoaded() || !LoadProcessing() ||
            body.InventoryMutationLocked)
            return DialogueExecutionResult.Rejected(ProcessingText(
                processingFailed ? "stationprocess.saved" :
                (processing?.Record.Held is true ? "stationprocess.held" : "stationprocess.notready")));
        if (StationProcessingRules.Blocks(processing?.Record) || job?.Record.Open is true
            || GetComponent<CompanionCharcoal>()?.Open is true)
            return DialogueExecutionResult.Rejected(ProcessingBlockedText());
        // The accepted amount is 1 to 24 inclusive; 0 or 25 is rejected with the limit in the
        // message.
        if (amount is < 1 or > 24) return DialogueExecutionResult.Rejected(F("smelt.amount", 24));
        if (handover && !StationProcessingSettings.HandoverToChests)
            return DialogueExecutionResult.Rejected(ProcessingText("stationprocess.off"));
        if (campaign && (CampaignRightsAccess.Read(body) & CampaignRights.Autonomy) == 0)
            return DialogueExecutionResult.Rejected(ProcessingText("stationprocess.notready"));
        var carried = new List<(Smelter Machine, SmelterSpec Spec, string Input, string Output, float Distance)>();
        // Only stations within 40 units count, and only those whose spec is valid and whose
        // position passes the private-area check.
        foreach (var machine in NearbySmelters(40f))
        {
            var spec = ProcessingSpec(machine);
            if (!spec.Valid || !PrivateArea.CheckAccess(machine.transform.position, 0f, false, false))
            {
                continue;
            }
            // entries removes repeated input keys within one station's conversions. The word may
            // match either the input or the output prefab, or either display name.
            var entries = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in spec.Conversions)
            {
                if (entries.Add(pair.Key) && (pair.Key == outputOrInput || pair.Value == outputOrInput ||
                                              Name(pair.Key) == outputOrInput || Name(pair.Value) == outputOrInput))
                {
                    AimPoint(machine, body.transform.position, out var distance);
                    carried.Add((machine, spec, pair.Key, pair.Value, distance));
                }
            }
        }
        if (carried.Count == 0)
        {
            return DialogueExecutionResult.Rejected(ProcessingText("stationprocess.missing"));
        }
        // If some candidates have unprotected stock of their input, only those remain. If none do,
        // all candidates stay, so the order can still start and the supply phase can fetch input.
        var withInput = carried.Where(candidate =>
                EconomyInventory.Count(body.GetInventory(), candidate.Input) - Protect(candidate.Input) > 0)
            .ToList();
        if (withInput.Count > 0) carried = withInput;
        // Two stations offering the same input>output pair are not ambiguous. Different pairs are,
        // for example when the word names an output that two different inputs produce.
        if (carried.Select(candidate => candidate.Input + ">" + candidate.Output).Distinct(StringComparer.Ordinal)
                .Count() > 1)
        {
            return DialogueExecutionResult.Rejected(ProcessingText("stationprocess.ambiguous"));
        }
        // The nearest station wins, and equal distances are settled by ordinal prefab name, so the
        // choice is repeatable.
        var selected = carried.OrderBy(candidate => candidate.Distance).ThenBy(candidate => candidate.Spec.Prefab,
            StringComparer.Ordinal).First();
        // A charcoal kiln is passed to the charcoal component's own order path; when that
        // component is absent, the reply is missing.
        if (selected.Spec.Prefab == "charcoal_kiln")
            return GetComponent<CompanionCharcoal>()?.Order(player, amount) ??
                   DialogueExecutionResult.Rejected(ProcessingText("stationprocess.missing"));
        var observed = ObserveOnly(selected.Machine);
        // The station must be idle: nothing queued and nothing processed waiting. Otherwise the
        // reply is SmelterFull.
        if (!observed.Valid || observed.Queued != 0 || observed.Processed != 0) return DialogueExecutionResult.Rejected(ReasonText(SmeltReason.SmelterFull));
        if (StationProcessingRules.Portion(selected.Spec, observed, selected.Input, amount) == 0)
            return DialogueExecutionResult.Rejected(ReasonText(SmeltReason.SmelterFull));
        if (!SmelterOutputWitness.Install())
        {
            return DialogueExecutionResult.Rejected(ProcessingText("stationprocess.witness"));
        }
        // The record starts in Supply with ResumePhase also Supply, so an early suspension resumes
        // by supplying again.
        var pipeline = new StationProcessingRecord
        {
            Smelt = NewRecord(selected.Machine, selected.Input, selected.Output, amount),
            Phase = StationProcessingPhase.Supply, ResumePhase = StationProcessingPhase.Supply, Deliver = handover,
            Wind = selected.Spec.PoweredByWind, Campaign = campaign
        };
        // The record is saved before the session exists in memory, so a failed save leaves no live
        // session behind.
        if (!SaveProcessing(pipeline))
        {
            return DialogueExecutionResult.Rejected(ProcessingText("stationprocess.saved"));
        }
        processing = new StationProcessingSession(pipeline);
        // Schedules the next periodic save five seconds out; DriveProcessing uses this timer.
        processingSaveAt = Time.time + 5f;
        navigationReset = true;
        processingWitness.Clear();
        ArmProcessingWitness();
        return DialogueExecutionResult.Accepted(string.Format(CultureInfo.InvariantCulture,
            ProcessingText("stationprocess.accepted"), amount, Name(selected.Input)));
    }

    /// <summary>
    /// Resolves a spoken item word, or an empty word, to an input prefab and forwards it to
    /// OrderProcessing without handover or campaign. An empty word picks the input with the most
    /// unprotected stock, but only from stations that accept generic orders, with ties settled by
    /// ordinal prefab name.
    /// </summary>
    private DialogueExecutionResult OrderProcessingSpoken(Player player, int amount, string spoken)
    {
        // The name list holds both inputs and outputs of every valid station, each prefab once, so
        // the resolver can match either side.
        var entries = new List<CraftNameEntry>();
        var known = new HashSet<string>(StringComparer.Ordinal);
        var inputs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var machine in NearbySmelters(40f))
        {
            var spec = ProcessingSpec(machine);
            if (!spec.Valid) continue;
            var generic = SmeltRules.GenericOrderMachine(spec);
            foreach (var conversion in spec.Conversions)
            {
                if (generic) inputs.Add(conversion.Key);
                if (known.Add(conversion.Key)) entries.Add(new CraftNameEntry(conversion.Key, Name(conversion.Key)));
                if (known.Add(conversion.Value)) entries.Add(new CraftNameEntry(conversion.Value, Name(conversion.Value)));
            }
        }
        string input;
        if (spoken.Length == 0)
        {
            input = entries.Where(entry => inputs.Contains(entry.Prefab) &&
                                           EconomyInventory.Count(body.GetInventory(), entry.Prefab) -
                                           Protect(entry.Prefab) > 0)
                .OrderByDescending(entry =>
                    EconomyInventory.Count(body.GetInventory(), entry.Prefab) - Protect(entry.Prefab))
                .ThenBy(entry => entry.Prefab, StringComparer.Ordinal)
                .Select(entry => entry.Prefab)
                .FirstOrDefault() ?? "";
            if (input.Length == 0)
            {
                return DialogueExecutionResult.Rejected(ProcessingText("stationprocess.missing"));
            }
        }
        else
        {
            var matched = CraftNameResolver.Resolve(spoken, entries);
            if (matched.Status != CraftNameStatus.Unique)
            {
                return DialogueExecutionResult.Rejected(ProcessingText(
                    matched.Status == CraftNameStatus.Ambiguous ? "stationprocess.ambiguous" : "stationprocess.missing"));
            }
            input = matched.Prefab;
        }
        // With no amount given, unprotected stock is clamped to 1 to 24. A stock of 30 orders 24,
        // and a stock of 0 orders 1, which OrderProcessing then judges. A given amount is passed
        // unchanged and range-checked there.
        var stock = Math.Max(0, EconomyInventory.Count(body.GetInventory(), input) - Protect(input));
        return OrderProcessing(player, input, amount > 0 ? amount : Math.Min(24, Math.Max(1, stock)));
    }

    /// <summary>
    /// Only the commander who authored the record can resume it. The record first takes the latest
    /// command value from the ZDO "lc_last_command" long, and the witness is re-armed only when the
    /// session actually resumed.
    /// </summary>
    public bool ResumeProcessing(Player player)
    {
        if (!Authorized(player) || !LoadProcessing() || processing == null || processingPort == null ||
            processing.Record.Smelt.Author != body.Commander) return false;
        processing.Record.Smelt.Command = view.GetZDO().GetLong("lc_last_command");
        if (!SmelterOutputWitness.Install())
        {
            return false;
        }
        var result = processing.Resume(processingPort);
        if (result) ArmProcessingWitness();
        return result;
    }

    /// <summary>
    /// After the session's Cancel call, walking, navigation and the witness are cleared whatever
    /// Cancel returns, so a failed cancel still stops movement.
    /// </summary>
    public bool CancelProcessing()
    {
        if (!LoadProcessing() || processing == null || processingPort == null || processing.Record.Terminal) return false;
        var result = processing.Cancel(processingPort);
        processingMove = false;
        navigationReset = true;
        SmelterOutputWitness.Release(this);
        processingWitness.Clear();
        return result;
    }

    /// <summary>
    /// Arming needs a live, non-terminal session and a station that resolves from the stored key.
    /// Otherwise this companion's witness registration is released, or processingArmed is left
    /// false.
    /// </summary>
    private void ArmProcessingWitness()
    {
        if (processing == null || processing.Record.Terminal)
        {
            processingArmed = false;
            SmelterOutputWitness.Release(this);
            return;
        }
        var machine = ResolveSmelter(processing.Record.Smelt.SmelterKey);
        processingArmed = machine != null && SmelterOutputWitness.Arm(machine, this);
    }

    /// <summary>
    /// Throttled re-arming: it retries every 0.25 seconds while unarmed and every 2 seconds once
    /// armed. The timer advances before the terminal and settings checks, so those checks are
    /// throttled too.
    /// </summary>
    private void KeepProcessingWitness()
    {
        if (Time.time < processingArmAt || processing == null) return;
        processingArmAt = Time.time + (processingArmed ? 2f : 0.25f);
        if (processing.Record.Terminal || !StationProcessingSettings.Enabled || !SmelterOutputWitness.Install()) return;
        ArmProcessingWitness();
    }

    /// <summary>
    /// Records one output drop from the witness as a pending observation. It only accepts drops
    /// when there are no peer connections, the queue holds fewer than 32, the station key matches
    /// the record, and the item prefab equals the record's output.
    /// </summary>
    internal void QueueProcessingOutput(Smelter machine, string ore, ItemDrop drop)
    {
        var record = processing?.Record;
        if (record == null || record.Terminal || processingWitness.Count >= 32 || !drop ||
            ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 ||
            KeyOf(machine) != record.Smelt.SmelterKey)
            return;
        var item = drop.m_itemData;
        var zdo = drop.GetComponent<ZNetView>();
        if (item == null || zdo == null || !zdo.IsValid() || EconomyInventory.Prefab(item) != record.Smelt.Output) return;
        var id = zdo.GetZDO().m_uid;
        // A zero object id cannot form a stable key, so such drops are ignored. The key is
        // "UserID:ID" of the drop's ZDO.
        if (id.ID == 0) return;
        processingWitness.Add(new ProcessingObservation(id.UserID + ":" + id.ID, ore, item.m_stack, ZNet.instance?.GetTimeSeconds() ?? 0));
    }

    /// <summary>
    /// Pending observations are discarded rather than applied once peers are connected or the
    /// session is gone.
    /// </summary>
    private void DrainProcessingWitness()
    {
        if (processingWitness.Count == 0) return;
        if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 || processing == null || processingPort == null)
        {
            processingWitness.Clear();
            return;
        }
        // The queue is copied and cleared before the loop. Observations added while ObserveOutput
        // runs then wait for the next drain, and the list is never changed while it is being read.
        var observations = processingWitness.ToArray();
        processingWitness.Clear();
        foreach (var observation in observations)
        {
            processing.ObserveOutput(processingPort, observation.Key, observation.Ore, observation.Units, observation.Seconds);
        }
    }

    private void OnDestroy() => SmelterOutputWitness.Release(this);

    /// <summary>
    /// Every interruption is recorded as SmeltReason.Command; the walk request is dropped and
    /// navigation is reset.
    /// </summary>
    public void InterruptProcessing(string reason)
    {
        if (!LoadProcessing() || processing == null || processingPort == null) return;
        processing.Interrupt(processingPort, SmeltReason.Command);
        processingMove = false;
        navigationReset = true;
    }

    /// <summary>
    /// Builds a one-line status from the phase text and the loaded, requested, received and
    /// delivered counts. While a wind-powered station is in Wait, the wind note takes the place of
    /// any reason text. A suspended or held hint is appended last.
    /// </summary>
    public string ProcessingStatus()
    {
        if (!LoadProcessing()) return ProcessingText("stationprocess.saved");
        var state = processing?.Record;
        if (state == null) return ProcessingText("stationprocess.none");
        var text = string.Format(CultureInfo.InvariantCulture, ProcessingText("stationprocess.status"),
            T(SmeltTexts.PhaseKey(state.Smelt.Phase)), state.Smelt.Loaded, state.Smelt.Requested, state.Smelt.Received,
            state.Delivered);
        return (state.Phase == StationProcessingPhase.Wait && state.Wind
                   ? text + " " + ProcessingText("stationprocess.wind")
                   : text + (state.Smelt.Reason == SmeltReason.Ok ? "" : " " + ReasonText(state.Smelt.Reason))) +
               ProcessingHint(state);
    }

    /// <summary>
    /// Runs once per tick for an active session. It arms the witness and applies queued outputs
    /// before Step, so Step sees the outputs observed since the last tick. The walk goal depends on
    /// the returned action: Transfer follows the economy task only when its id matches
    /// record.Transfer, WalkStation uses the station goal, and WalkDrop walks to a drop's stand
    /// point. The result tells the caller whether processing holds control this tick.
    /// </summary>
    private bool DriveProcessing(float dt, bool threat, out bool move, out Vector3 destination,
        out float stop, out string text)
    {
        move = false;
        destination = transform.position;
        stop = MachineLegacyStop;
        text = "";
        if (!LoadProcessing() || processing?.Record.Active != true || processingPort == null) return false;
        processingPort.ThreatNow = threat;
        processingMove = false;
        ArmProcessingWitness();
        DrainProcessingWitness();
        var action = processing.Step(processingPort, dt);
        var record = processing.Record;
        var machine = ResolveSmelter(record.Smelt.SmelterKey);
        // Keeps the route to the station warm at most once every eight seconds.
        if (machine != null && Time.time >= processingWarmAt)
        {
            processingWarmAt = Time.time + 8f;
            MachineRouteReady(machine, AimPoint(machine, body.transform.position, out var ignored));
        }
        if (action.Action == StationProcessingAction.Transfer && record.Transfer.Length > 0)
        {
            var economy = GetComponent<CompanionEconomy>();
            if (economy?.ActiveTask?.Id == record.Transfer)
            {
                move = economy.Evaluate(dt, out destination, out _);
                stop = economy.InteractionStopDistance;
            }
        }
        else if (action.Action == StationProcessingAction.WalkStation && machine != null)
        {
            MachineGoal(machine, false, out destination, out stop, out _);
            move = true;
        }
        else if (action.Action == StationProcessingAction.WalkDrop && action.Drop >= 0 &&
                 action.Drop < processingDrops.Count && processingDrops[action.Drop])
        {
            destination = ProductRoute(processingDrops[action.Drop]).Stand;
            stop = .45f;
            move = true;
        }
        // A terminal record releases the witness on the same tick, before the cached walk values
        // are refreshed.
        if (record.Terminal) SmelterOutputWitness.Release(this);
        processingMove = move;
        processingDestination = destination;
        processingStop = stop;
        text = ProcessingStatus();
        // Saves at most every five seconds, and only while the record is still active; terminal
        // states are not saved here.
        if (Time.time >= processingSaveAt && record.Active)
        {
            processingSaveAt = Time.time + 5f;
            SaveProcessing(record);
        }
        // Under threat, with a CombatPriority reason, or with action None, this returns false so
        // other behaviour can take over.
        return !threat && action.Reason != SmeltReason.CombatPriority && action.Action != StationProcessingAction.None;
    }

    /// <summary>
    /// Reports the goal cached by the last DriveProcessing tick, always asking to run.
    /// </summary>
    public bool ProcessingWantsWalk(out CampaignPoint point, out float stop, out bool run)
    {
        point = new CampaignPoint(processingDestination.x, processingDestination.y, processingDestination.z);
        stop = processingStop;
        run = true;
        return processingMove;
    }

    /// <summary>
    /// A station is accessible only when both the line sense and the route sense from Senses
    /// succeed.
    /// </summary>
    private bool StationAccessible(Smelter smelter, Vector3 aim)
    {
        var (line, route) = Senses(smelter, aim);
        return route && line;
    }

    /// <summary>
    /// The reason for refusing a new order is chosen in priority order: held, then suspended
    /// (paused), and otherwise busy.
    /// </summary>
    private string ProcessingBlockedText()
    {
        var state = processing?.Record;
        if (state is { Held: true })
            return ProcessingText("stationprocess.held");
        return state is { Phase: StationProcessingPhase.Suspended }
            ? ProcessingText("stationprocess.paused")
            : ProcessingText("stationprocess.busy");
    }

    /// <summary>
    /// The held hint appears only when the record is suspended or terminal; an active held record
    /// gets no hint.
    /// </summary>
    private static string ProcessingHint(StationProcessingRecord state)
    {
        if (state.Held && (state.Phase == StationProcessingPhase.Suspended || state.Terminal))
            return " " + ProcessingText("stationprocess.held");
        return state.Phase == StationProcessingPhase.Suspended
            ? " " + ProcessingText("stationprocess.paused")
            : "";
    }

    internal bool RecoverForDeath() => RecoverForDeath(out _);

    /// <summary>
    /// While the body is alive, this returns !RequiresRetainedDeath and leaves recovery to the
    /// usual path. When dead, it forces an immediate recovery of the plain smelter entry and then
    /// of the processing entry, by zeroing their timers. It succeeds only when neither entry is
    /// still pending and the processing record is readable. The try/finally resets deathRecovery
    /// even if a step throws.
    /// </summary>
    internal bool RecoverForDeath(out string why)
    {
        why = "";
        if (body == null || !body.IsDead())
        {
            why = "the body is alive: the ordinary recovery runs";
            return !RequiresRetainedDeath;
        }
        deathRecovery = true;
        try
        {
            if (!EnsureLoaded())
            {
                why = stateFailed ? "smelter record unreadable: " + stateError : "smelter state not loadable now";
                return false;
            }
            if (record != null && record.Pending != null)
            {
                nextRecover = 0f;
                TryRecover();
                if (record.Pending != null)
                {
                    why = "smelter entry still open: " + (status.Length > 0 ? status : "not reconcilable now");
                    return false;
                }
            }
            if (LoadProcessing() && processing != null && processing.Record.Smelt.Pending != null)
            {
                processingRecoverAt = 0f;
                RecoverProcessing();
                if (processing.Record.Smelt.Pending != null)
                {
                    why = "station-processing smelter entry still open";
                    return false;
                }
            }
            if (processingFailed)
            {
                why = "station-processing record unreadable";
                return false;
            }
            return true;
        }
        finally
        {
            deathRecovery = false;
        }
    }

    private sealed class MemoryItem
    {
        internal int Attempts;
        internal string Id = "";
        internal string Text = "";
    }

    /// <summary>
    /// Adapts the companion to ISmeltWorld so the smelting rules can query combat, inventory, time,
    /// stations and drops.
    /// </summary>
    private sealed class SmelterWorld : ISmeltWorld
    {
        private readonly CompanionSmelter owner;

        internal SmelterWorld(CompanionSmelter owner) => this.owner = owner;

        public bool CombatActive => owner.combat;

        /// <summary>
        /// The inventory counts as busy during locks, attacks, evasion, persistence errors, or
        /// before the body state is ready.
        /// </summary>
        public bool InventoryBusy => owner.body.InventoryMutationLocked || owner.body.InAttack() ||
                                     owner.body.Evasion.Busy || owner.body.PersistenceError ||
                                     !owner.body.StateReady;

        public bool CommanderAvailable => owner.CommanderGate();

        /// <summary>
        /// Without a ZNet instance the clock reads 0 seconds.
        /// </summary>
        public double NowSeconds => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

        public int Held(string item) => EconomyInventory.Count(owner.body.GetInventory(), item);

        public int Protected(string item) => owner.Protect(item);

        /// <summary>
        /// Returns false both when the key resolves to no station and when the gathered facts
        /// report it not found.
        /// </summary>
        public bool TryGetSmelter(string key, out SmelterFacts facts)
        {
            facts = default;
            var machine = ResolveSmelter(key);
            if (machine == null) return false;
            facts = owner.FactsOf(machine);
            return facts.Found;
        }

        /// <summary>
        /// This rescans owner.drops for the item, and Drop(index) indexes that same list. Indices
        /// from one DropCount call are valid only until the next scan.
        /// </summary>
        public int DropCount(string item)
        {
            owner.ScanDrops(item);
            return owner.drops.Count;
        }

        /// <summary>
        /// Invalid drops report zero units, and they count as reachable so no route is computed for
        /// them. Reading a valid drop that another peer owns also requests ownership of it.
        /// </summary>
        public SmeltDropFact Drop(int index)
        {
            var drop = owner.drops[index];
            var item = drop.m_itemData;
            var netView = drop.GetComponent<ZNetView>();
            var valid = netView != null && netView.IsValid() && NativePickupCapacity.ValidItem(item) &&
                        !item.m_shared.m_questItem;
            var pickable = valid && drop.CanPickup(true);
            if (valid && !netView.IsOwner()) drop.RequestOwn();
            // A drop fits only when inventory slots accept the whole stack and the added weight
            // stays within the maximum carry weight.
            var fits = valid && NativePickupCapacity.CanAccept(owner.body.GetInventory(), item, item.m_stack) &&
                       owner.body.GetInventory().GetTotalWeight() + item.GetWeight(item.m_stack) <=
                       owner.body.MaxCarryWeight();
            // The stored spawn time is divided by 1e7 to give seconds.
            var spawned = valid ? netView.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) / 1e7 : 0d;
            var reachable = !valid || owner.ProductRoute(drop).Ready;
            return new SmeltDropFact(index, valid ? item.m_stack : 0,
                Vector3.Distance(owner.body.transform.position, drop.transform.position), spawned, pickable, fits,
                reachable);
        }

        public void KeepRouteWarm() => owner.WarmNavigation();
    }

    /// <summary>
    /// Mutable progress state for one fuel or ore feed: counts, timers and completion flags, keyed
    /// by the strings below.
    /// </summary>
    private sealed class FuelFeed
    {
        internal FeedKind Kind;
        internal int Wanted;
        internal int Loaded;
        internal int Picks;
        internal int Refusals;
        internal float Age;
        internal float RouteWait;
        internal float OwnerWait;
        internal float Hold;
        internal float PickWait;
        internal bool Done;
        internal bool Unconfirmed;
        internal string Key = "";
        internal string End = "";
        internal string Item = "";
    }

    /// <summary>
    /// One witnessed output drop: the drop's ZDO key, the ore reported with it, its stack size and
    /// the network time when it was seen.
    /// </summary>
    private readonly struct ProcessingObservation
    {
        internal readonly string Key;
        internal readonly string Ore;
        internal readonly int Units;
        internal readonly double Seconds;

        internal ProcessingObservation(string key, string ore, int units, double seconds)
        {
            Key = key;
            Ore = ore;
            Units = units;
            Seconds = seconds;
        }
    }

    private sealed partial class ProcessingPort : IStationProcessingPort, ISmeltPort
    {
        private readonly CompanionSmelter host;
        internal bool ThreatNow;

        private ISmeltPort Inventory => host;
    }
}
