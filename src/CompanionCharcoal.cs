/*
 * Runs a companion's charcoal order on the peer that owns its network object. The order is loaded
 * from and saved to the ZDO, and a CharcoalLoop planner chooses the next step. The planner reads
 * the world through this class's ICharcoalWorld members. Each chosen step becomes a "flight"
 * (gather, feed, collect, store or fuel fetch), and later Tick calls poll it until it ends and is
 * credited back to the loop. Order, Resume, Cancel and StatusText each call EnsureLoaded first, so
 * they act on the stored order and never on stale memory. A fuel trip from chests can also hold a
 * pending smelt, which PollPending restarts once the trip ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Implements ICharcoalWorld so that loop.Step(this, ...) can ask this component for time,
    /// danger, inventory, kilns and chests without holding any game objects itself.
    /// </summary>
    public sealed class CompanionCharcoal : MonoBehaviour, ICharcoalWorld
    {
        /// <summary>
        /// Minimum Time.time gap between two planner decisions. It is also the dt handed to Step.
        /// </summary>
        private const float DecisionSeconds = 1f;
        /// <summary>
        /// Time.time pause after a gather that yielded nothing, so the planner does not retry
        /// harvesting at once.
        /// </summary>
        private const float FailedGatherPause = 20f;
        /// <summary>
        /// Flight limits in ZNet seconds, measured from flightStarted. A flight older than its
        /// limit is ended and credited with whatever the inventory or smelter record shows at that
        /// moment.
        /// </summary>
        private const double GatherSeconds = 600d;
        private const double FeedSeconds = 300d;
        private const double CollectSeconds = 900d;
        private const double StoreSeconds = 300d;
        private const double FetchSeconds = 300d;

        private CompanionHumanoid body;
        private ZNetView view;
        private CharcoalLoop loop;
        /// <summary>
        /// Set once a load has been attempted in the current ownership period, even when decoding
        /// failed. After that, EnsureLoaded returns !failed without reading the ZDO again.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Latches a decode failure until ownership is lost and regained. While it is set, Order
        /// and StatusText show the damaged-state text built from error.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Tracks ownership between calls so that a fresh gain of ownership throws away cached
        /// state and forces a new read from the ZDO.
        /// </summary>
        private bool wasOwner;
        private string error = "";
        private string status = "";
        /// <summary>
        /// True only while an order exists and has not reached a terminal phase.
        /// </summary>
        public bool Open => loop != null && !loop.Order.Terminal;
        public bool PersistenceError => failed;

        /// <summary>
        /// Copied from Tick's threatNow on every tick and reported to the planner as Danger.
        /// </summary>
        private bool threat;
        /// <summary>
        /// The single long action in progress. Only while it is None does Tick ask the planner for
        /// a new step.
        /// </summary>
        private enum Flight : byte { None, Gather, Feed, Collect, Store, Fetch }
        private Flight flight;
        private double flightStarted;
        private string flightKey = "";
        private string flightJob = "";
        private string flightItem = "";
        private int flightUnits;
        /// <summary>
        /// Inventory count taken when a gather or store flight begins. Gather measures the gain
        /// against it and store measures the drop.
        /// </summary>
        private int flightHeldBefore;
        /// <summary>
        /// The kiln observation and spec captured at feed time. They are handed to loop.Fed once
        /// the smelter confirms the load.
        /// </summary>
        private SmelterObservation flightObs;
        private SmelterSpec flightSpec;
        /// <summary>
        /// Time.time before which Tick will not call Step. Failures push it further out.
        /// </summary>
        private float nextDecision;
        /// <summary>
        /// The fuel prefab, the pack count before the trip and the target count for a chest fuel
        /// trip. They are used in PollFetch and in its diagnostics line.
        /// </summary>
        private string fetchFuel = "";
        private int fetchBefore;
        private int fetchGoal;
        /// <summary>
        /// A smelt amount encoded by SmeltOrderPending. While Waiting reports true, a smelt is held
        /// until the fuel fetch ends.
        /// </summary>
        private int pendingAmount;
        private string pendingSpoken = "";
        private int fetchFailures;
        /// <summary>
        /// The lc_last_command value when the gather began. Cancel only stops the harvest if the
        /// ZDO still holds this value, meaning no newer command replaced it.
        /// </summary>
        private long flightCommand;
        /// <summary>
        /// The lc_last_command value when the pending smelt was stored. PollPending drops the smelt
        /// if the value has changed since.
        /// </summary>
        private long pendingCommand;
        /// <summary>
        /// Unscaled time until which FuelInChests reports zero. It is set 600 seconds ahead after
        /// two fetch failures in a row.
        /// </summary>
        private float fetchBlockedUntil;
        /// <summary>
        /// FuelInChests reuses chestFuelCache until this unscaled time, which is five seconds after
        /// the last scan.
        /// </summary>
        private float chestScanAt;
        private int chestFuelCache;

        internal CharcoalOrder Current => loop?.Order;
        /// <summary>
        /// Caches the companion body and network view. Every other method assumes body is present.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Returns the key itself when CharcoalTexts has no entry for it. Otherwise it picks the
        /// Russian or English text through CompanionLocalization.
        /// </summary>
        private static string T(string key)
        {
            if (!CharcoalTexts.TryGet(key, out var entry)) return key;
            return CompanionLocalization.Text(key, entry.Ru, entry.En);
        }

        /// <summary>
        /// If a translated pattern does not match the arguments, the raw text is returned instead
        /// of throwing from string.Format.
        /// </summary>
        private static string F(string key, params object[] args)
        {
            var text = T(key);
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        private static string Name(string prefab) => CompanionSmelter.Name(prefab);

        /// <summary>
        /// Accepts only the local player. CommanderOk must also hold, and the body must allow local
        /// interaction.
        /// </summary>
        private bool Authorized(Player player)
        {
            return CommanderOk() && player != null && player == Player.m_localPlayer && body.CanInteractLocally();
        }

        /// <summary>Never invent an order from private state after handoff.</summary>
        private bool EnsureLoaded()
        {
            // Without a valid view or a running ZNet, nothing is changed and the call fails.
            if (view == null || !view.IsValid() || ZNet.instance == null) return false;
            // A non-owner forgets that it was owner, so that regaining ownership goes through the
            // reset below.
            if (!view.IsOwner())
            {
                wasOwner = false;
                return false;
            }

            // First call after gaining ownership. It drops the loop, any failure and any flight,
            // because another peer may have changed the ZDO in the meantime.
            if (!wasOwner)
            {
                wasOwner = true;
                loaded = false;
                loop = null;
                failed = false;
                error = "";
                flight = Flight.None;
            }

            // After one load attempt the outcome sticks. A decode failure keeps returning false.
            if (loaded) return !failed;

            var world = ZNet.instance.GetWorldUID();
            var id = view.GetZDO().GetString("lc_id", "");
            // Without a world UID or companion id, loaded stays false, so the load is tried again
            // on the next call.
            if (world == 0 || id.Length == 0) return false;
            loaded = true;
            // Reads the lc_charcoal_v1 blob and passes the world and id along. A decode failure
            // records its reason for the damaged-state text.
            if (!CharcoalCodec.TryLoad(view.GetZDO().GetByteArray("lc_charcoal_v1", null), world, id, out var order, out var why))
            {
                failed = true;
                error = why;
                return false;
            }

            // A null order means nothing is stored, so loop stays null and the call still
            // succeeds.
            if (order != null)
            {
                loop = new CharcoalLoop(order) { AllowRefined = CharcoalSettings.AllowRefinedWood };
                // Old views cannot ask; ZDO alone never restarts blind work.
                if (order.Active)
                {
                    // An order that was active when reloaded restarts in Planning, so the loop
                    // replans from fresh observations. Dirty makes the next Tick write that phase
                    // back.
                    order.Phase = CharcoalPhase.Planning;
                    loop.Dirty = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the encoded order and reads it back. Dirty is cleared only when the stored bytes
        /// equal what was written. Any exception or mismatch returns false and leaves Dirty set, so
        /// Tick tries again.
        /// </summary>
        private bool Save()
        {
            if (loop == null || view == null || !view.IsValid() || !view.IsOwner()) return false;
            try
            {
                var bytes = CharcoalCodec.Encode(loop.Order);
                view.GetZDO().Set("lc_charcoal_v1", bytes);
                var back = view.GetZDO().GetByteArray("lc_charcoal_v1", null);
                if (back == null || !back.SequenceEqual(bytes)) return false;
                loop.Dirty = false;
                return true;
            }
            catch (Exception) { return false; }
        }

        // ICharcoalWorld
        double ICharcoalWorld.Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        bool ICharcoalWorld.Danger => threat;
        bool ICharcoalWorld.CommanderAvailable => CommanderOk();
        bool ICharcoalWorld.Busy => ForeignBusy();
        /// <summary>
        /// Always reports a known wood source to the planner.
        /// </summary>
        bool ICharcoalWorld.WoodSourceKnown => true;
        /// <summary>
        /// Counts the item in the companion's pack through EconomyInventory.
        /// </summary>
        int ICharcoalWorld.Held(string item) => EconomyInventory.Count(body.GetInventory(), item);
        /// <summary>
        /// The smelter decides which units are reserved. Without a smelter nothing is reserved.
        /// </summary>
        int ICharcoalWorld.Protected(string item)
        {
            var s = GetComponent<CompanionSmelter>();
            return s != null ? s.ProtectedUnits(item) : 0;
        }

        GoalCarryFacts ICharcoalWorld.Carry(string item) { return ReadCarry(item); }

        /// <summary>
        /// The out values are cleared before delegating, so they are defined when there is no
        /// smelter.
        /// </summary>
        bool ICharcoalWorld.TryGetKiln(string key, string item, string output, out string foundKey, out CharcoalKilnFacts facts)
        {
            foundKey = "";
            facts = default;
            var s = GetComponent<CompanionSmelter>();
            if (s == null) return false;
            return s.ObserveKiln(key, output, out foundKey, out facts);
        }

        /// <summary>
        /// Converts the economy's haul chest view into planner chests for one item. Any exception
        /// empties the list, so the planner sees no chests rather than a partial set.
        /// </summary>
        IReadOnlyList<CharcoalChest> ICharcoalWorld.Chests(string item)
        {
            var list = new List<CharcoalChest>();
            var econ = GetComponent<CompanionEconomy>();
            if (econ == null) return list;
            try
            {
                foreach (var h in econ.HaulObserveChests(new[] { item }))
                    list.Add(new CharcoalChest
                    {
                        Key = h.Key, Usable = h.Usable,
                        // Owner rule: deposit never falls back to right-click use.
                        PutRight = h.DepositRight && h.Allows(item),
                        Distance = h.Distance, Free = h.FreeFor(item),
                    });
            }
            catch (Exception) { list.Clear(); }
            return list;
        }

        /// <summary>
        /// Returns GoalCarryFacts.Unknown when ObjectDB or the item prefab is missing. Otherwise it
        /// reports weight, free slots, stack size and unit weight for the planner.
        /// </summary>
        private GoalCarryFacts ReadCarry(string prefab)
        {
            var itemPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            if (itemPrefab == null) return GoalCarryFacts.Unknown;
            var inv = body.GetInventory();
            // Room left in the existing stacks of this item. For example, stacks of 30 and 45 with
            // a maximum of 50 give 20 + 5 = 25.
            int partial = 0;
            foreach (var it in inv.GetAllItems())
            {
                if (!EconomyInventory.Eligible(it) || EconomyInventory.Prefab(it) != prefab) continue;
                partial += Math.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
            }

            return new GoalCarryFacts
            {
                WeightNow = inv.GetTotalWeight(),
                WeightLimit = body.MaxCarryWeight(),
                UnitWeight = itemPrefab.m_itemData.GetWeight(1),
                FreeSlots = inv.GetEmptySlots(),
                StackSize = Math.Max(1, itemPrefab.m_itemData.m_shared.m_maxStackSize),
                PartialRoom = partial,
            };
        }

        /// <summary>
        /// Requires this peer to own a ready, live companion with no persistence or survival
        /// failure. It also requires zero connected peers and a live local player whose id equals
        /// body.Commander.
        /// </summary>
        private bool CommanderOk()
        {
            return view != null && view.IsValid() && view.IsOwner()
                && body.StateReady && !body.IsDead() && !body.PersistenceError && !body.Survival.Failed
                && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0
                && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                && Player.m_localPlayer.GetPlayerID() == body.Commander;
        }

        /// <summary>
        /// Reports whether some other system currently holds the inventory, hauling, smelter,
        /// logistics, goal loop or campaign. If so, the planner waits.
        /// </summary>
        private bool ForeignBusy()
        {
            if (body.InventoryMutationLocked) return true;
            var econ = GetComponent<CompanionEconomy>();
            if (econ == null || !econ.HaulReady(out _)) return true;
            var smel = GetComponent<CompanionSmelter>();
            // Fetching this associate's own coal is not another order.
            if (flight != Flight.Feed && flight != Flight.Collect
                && smel != null && (smel.Active || smel.RequiresRetainedDeath)) return true;
            // Store and fetch flights run through CompanionLogistics themselves, so its activity
            // does not count as foreign during them.
            if (flight != Flight.Store && flight != Flight.Fetch)
            {
                var log = GetComponent<CompanionLogistics>();
                if (log != null && log.Active) return true;
            }

            var gl = GetComponent<CompanionGoalLoop>();
            if (gl != null && gl.Open) return true;
            var camp = GetComponent<CompanionCampaign>();
            return camp != null && camp.Open;
        }

        /// <summary>Drive one owner tick. Any hidden owner asks before doing anything.</summary>
        internal void Tick(float dt, bool threatNow)
        {
            threat = threatNow;
            // Losing ownership drops the loop and the flight, so the order is read again from the
            // ZDO if ownership comes back.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                if (loop != null && view != null && view.IsValid()) { loop = null; loaded = false; wasOwner = false; flight = Flight.None; }
                return;
            }

            // No planning happens before the order is loaded, or while the companion is dead.
            if (!EnsureLoaded() || body.IsDead()) return;

            try
            {
                // A fetch keeps ownership of logistics; it must not cancel itself.
                if (flight == Flight.Fetch)
                {
                    PollFetch();
                    return;
                }

                if (loop == null || loop.Order.Terminal)
                {
                    // A remembered smelt may still be waiting for its chest or kiln.
                    PollPending();
                    return;
                }
                // Saves leftover changes from earlier ticks or from a failed Save before doing
                // more work.
                if (loop.Dirty) Save();
                if (flight != Flight.None)
                {
                    PollFlight();
                    if (loop.Dirty) Save();
                    return;
                }

                // The throttle applies only to decisions. Flight polling above runs on every tick.
                if (Time.time < nextDecision) return;
                nextDecision = Time.time + DecisionSeconds;

                // Pulls the smelter's latest counts into the order before Step, so the planner
                // works on current numbers.
                ReconcileLedger();
                if (loop.Order.Terminal || loop.Order.Phase == CharcoalPhase.Blocked)
                {
                    if (loop.Dirty) Save();
                    return;
                }

                var mode = body.Mode;
                // Follow, Stay and Guard are treated as idle posts and passed to Step as such.
                bool idlePost = mode == CompanionMode.Follow || mode == CompanionMode.Stay || mode == CompanionMode.Guard;
                var action = loop.Step(this, DecisionSeconds, idlePost);
                Execute(action);
                if (loop.Dirty) Save();
            }
            catch (Exception e)
            {
                // Any exception is logged, the flight is cleared and decisions are paused for ten
                // seconds.
                CompanionDiagnostics.Record(body, "charcoal-error", e.GetType().Name + ": " + e.Message);
                flight = Flight.None;
                nextDecision = Time.time + 10f;
            }
        }

        /// <summary>
        /// Matches the order's ticket against the smelter's current record. It returns early while
        /// the record is running or holds a pending request, so only settled counts are reconciled.
        /// </summary>
        private void ReconcileLedger()
        {
            var order = loop.Order;
            var smel = GetComponent<CompanionSmelter>();
            var rec = smel?.CurrentRecord;
            if (smel == null || rec == null || rec.Running || rec.Pending != null) return;
            // Without a ticket, a suspended record for the same output is adopted together with
            // its counts. This requires the record to expect units and its kiln to still be
            // observable.
            if (order.Ticket == null)
            {
                // Resume across optimistic sequential orders after reload.
                if (rec.Phase == SmeltPhase.Suspended && rec.Expected > 0 && rec.Output == order.Output
                    && smel.ObserveKiln(rec.SmelterKey, order.Output, out var key, out var obs))
                    loop.Adopt(key, obs.Spec, rec.Ore, rec.Id, rec.Loaded, rec.Received, rec.Lost, rec.FirstLoadSeconds);
                return;
            }

            var ticket = order.Ticket;
            if (ticket.Job.Length == 0) return; // feed is still airborne
            // A newer smelt replaced ours: do not chase the same kiln.
            if (rec.Id != ticket.Job)
            {
                loop.Abandon();
                return;
            }

            // Copies the record's received and lost counts into the order.
            loop.Reconcile(rec.Id, rec.Received, rec.Lost);
            // Once the record is terminal, a cancelled smelt cancels the order and tells the
            // commander the outstanding count. Any other terminal end abandons the ticket.
            if (order.Ticket != null && rec.Terminal)
            {
                if (rec.Phase == SmeltPhase.Cancelled)
                {
                    int oc = order.Outstanding;
                    loop.Cancel();
                    Say(F("charcoal.cancelled", oc), true);
                }
                else
                {
                    loop.Abandon();
                }
            }
        }

        /// <summary>
        /// Turns one planner action into a started flight, a message or a direct credit back to the
        /// loop. Failed starts report zero or Fail at once, so the planner never waits on a flight
        /// that was not begun.
        /// </summary>
        private void Execute(in CharcoalAction action)
        {
            var order = loop.Order;
            var smel = GetComponent<CompanionSmelter>();
            double now = ZNet.instance.GetTimeSeconds();

            switch (action.Kind)
            {
                case CharcoalActionKind.Gather:
                    // Caps one harvest session at 20 units. For example, a request for 35 starts
                    // 20, and later steps ask for the rest.
                    const int maxPickSession = 20;
                    int pick = Math.Min(action.Units, maxPickSession);
                    var r = body.StartHarvest(Player.m_localPlayer, action.Item, pick, 32f);
                    if (!r.Success)
                    {
                        // A harvest that fails to start counts as zero gathered and pauses
                        // decisions for FailedGatherPause.
                        loop.Gathered(0);
                        nextDecision = Time.time + FailedGatherPause;
                        Say(r.Message);
                        break;
                    }

                    BeginFlight(Flight.Gather, "", action.Item, pick);
                    // Records the command stamp and pack count right after the harvest starts.
                    // PollFlight measures the gain against the count, and Cancel checks the stamp.
                    flightCommand = view.GetZDO().GetLong("lc_last_command", 0L);
                    flightHeldBefore = EconomyInventory.Count(body.GetInventory(), action.Item);
                    Say(F("charcoal.gather", pick, Name(action.Item)));
                    break;

                case CharcoalActionKind.Feed:
                    // Observes the kiln again using the key the planner chose. If it cannot be
                    // found or the feed cannot begin, the step fails.
                    if (smel == null || !smel.ObserveKiln(action.Chest, order.Output, out string fk, out var fo))
                    { loop.Fail(); break; }
                    if (!smel.BeginKilnFeed(fk, action.Item, action.Units, out string reason)) { loop.Fail(); Say(reason); break; }
                    BeginFlight(Flight.Feed, fk, action.Item, action.Units);
                    // Keeps the observation, spec and record id. PollFlight credits the feed only
                    // while the smelter record still carries this id.
                    flightObs = fo.Obs; flightSpec = fo.Spec; flightJob = smel.CurrentRecord?.Id ?? "";
                    break;

                case CharcoalActionKind.Collect:
                    string why = "";
                    // After an unload, reopen the ticket-named kiln first.
                    if (smel == null || !smel.ResumeKilnJob(out why)) { loop.Collected(0); Say(why); break; }
                    var cr = smel.CurrentRecord;
                    // The collect flight stores the action's chest as its key and the order's
                    // output as its item.
                    BeginFlight(Flight.Collect, action.Chest, order.Output, action.Units);
                    flightJob = cr.Id;
                    Say(F("charcoal.collect.go", Name(cr.SmelterPrefab)));
                    break;

                case CharcoalActionKind.Store:
                    // When no deposit plan can start, the loop is told nothing was stored.
                    if (!BeginStore(action.Units)) loop.Stored(0);
                    break;

                case CharcoalActionKind.AskChest:
                    Say(F("charcoal.ask.chest", action.Units), true);
                    break;

                case CharcoalActionKind.AskKiln:
                    Say(T("charcoal.order.nokiln"), true);
                    break;

                // A finished order reports made, stored and carried coal, and is saved at once.
                case CharcoalActionKind.Finished:
                    int held = EconomyInventory.Count(body.GetInventory(), order.Output);
                    Say(F("charcoal.finished", order.Made, order.Stored, held), true);
                    Save();
                    break;

                // A block is told only once. BeginFlight, Order and Resume clear blockedTold.
                case CharcoalActionKind.Blocked:
                    if (!blockedTold)
                    {
                        blockedTold = true;
                        Say(T(CharcoalTexts.BlockKey(action.Block)), true);
                    }
                    break;

                // Only a releasing wait rewrites the status line with the burn countdown. Other
                // waits keep the previous status.
                case CharcoalActionKind.Wait:
                    status = action.Releases
                        ? F("charcoal.status.line", order.Wanted, order.Made, order.Outstanding, order.Stored, order.Lost,
                            T(CharcoalTexts.PhaseKey(CharcoalPhase.Burning)) + "; " + ReadyIn(action.ReadyAt, now))
                        : status;
                    // A burn can last long. Keep a companion told to stay near its
                    // saved post instead of parking beside the kiln.
                    if (action.Releases) WalkBackToPostWhileBurning();
                    break;
            }
        }

        /// <summary>
        /// Throttles the walk back to post to one check every five seconds.
        /// </summary>
        private float nextPostWalk;
        private bool blockedTold;

        /// <summary>
        /// Applies only in Stay mode. The anchor is read from lc_anchor, falling back to the
        /// current position. Nothing happens within 2 m of the anchor or while an earlier role walk
        /// is still running. A new walk is given 60 seconds.
        /// </summary>
        private void WalkBackToPostWhileBurning()
        {
            if (Time.time < nextPostWalk || body == null || body.Mode != CompanionMode.Stay) return;
            nextPostWalk = Time.time + 5f;
            var view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var anchor = view.GetZDO().GetVec3("lc_anchor", body.transform.position);
            if (Vector3.Distance(body.transform.position, anchor) <= 2f || body.RoleWalkUntil > Time.time) return;
            body.RoleWalkGoal = anchor;
            body.RoleWalkUntil = Time.time + 60f;
        }

        /// <summary>
        /// Rounds up and clamps at zero. For example, 12.2 seconds left gives "13 s" and an elapsed
        /// time gives "0 s".
        /// </summary>
        private static string ReadyIn(double readyAt, double now)
        {
            return Math.Max(0, (int)Math.Ceiling(readyAt - now)).ToString(CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// Starting any flight also re-enables the one-time blocked message.
        /// </summary>
        private void BeginFlight(Flight kind, string key, string item, int units)
        {
            flight = kind;
            flightKey = key; flightItem = item; flightUnits = units;
            flightStarted = ZNet.instance.GetTimeSeconds();
            blockedTold = false;
        }

        /// <summary>
        /// Polls the flight that is running and, when it ends, credits the result to the loop. It
        /// always sets flight to None before crediting, so a thrown credit cannot leave the flight
        /// running.
        /// </summary>
        private void PollFlight()
        {
            var order = loop.Order;
            var smel = GetComponent<CompanionSmelter>();
            double now = ZNet.instance.GetTimeSeconds();
            var inv = body.GetInventory();

            switch (flight)
            {
                case Flight.Gather:
                {
                    // The gain is measured against the snapshot taken when the flight began.
                    int gained = EconomyInventory.Count(inv, flightItem) - flightHeldBefore;
                    bool done = gained >= flightUnits;
                    // After 30 seconds, a companion that has left Forage mode is treated as having
                    // ended its harvest.
                    bool stuck = now - flightStarted > 30.0 && body.Mode != CompanionMode.Forage;
                    if (done || stuck || now - flightStarted > GatherSeconds)
                    {
                        flight = Flight.None;
                        if (gained > 0) { loop.Gathered(gained); status = F("charcoal.gather", gained, Name(flightItem)); }
                        else { loop.Gathered(0); nextDecision = Time.time + FailedGatherPause; }
                    }

                    break;
                }

                case Flight.Feed:
                {
                    var rec = smel?.CurrentRecord;
                    // If the smelter record is gone or has been replaced, the feed failed.
                    if (smel == null || rec == null || rec.Id != flightJob) { flight = Flight.None; loop.Fail(); break; }
                    // A suspended record holding loaded units counts as a successful feed,
                    // credited with rec.Loaded.
                    if (rec.Phase == SmeltPhase.Suspended && rec.Loaded > 0)
                    {
                        flight = Flight.None;
                        if (loop.Fed(flightKey, flightSpec ?? new SmelterSpec(), flightObs, flightItem, rec.Loaded, now, rec.Id))
                        {
                            // The estimated burn time is Loaded times SecPerProduct, rounded up.
                            // For example, 10 × 12.5 gives 125.
                            Say(F("charcoal.fed", Name(rec.SmelterPrefab), rec.Loaded, Name(flightItem),
                                Math.Ceiling((double)(rec.Loaded * (flightSpec?.SecPerProduct ?? 0f))).ToString("0", CultureInfo.InvariantCulture)));
                            CompanionDiagnostics.Record(body, "charcoal-fed",
                                "units=" + rec.Loaded + "; batches=" + order.Batches + "; made=" + order.Made + "; outstanding=" + order.Outstanding);
                        }
                    }
                    else if (!smel.Active || now - flightStarted > FeedSeconds)
                    {
                        if (smel.Active) smel.AbortForChain("charcoal: feed timed out");
                        flight = Flight.None;
                        if (rec.Loaded > 0 && rec.Expected > 0)
                            loop.Fed(flightKey, flightSpec ?? new SmelterSpec(), flightObs, flightItem, rec.Expected, now, rec.Id);
                        else loop.Fail();
                    }

                    break;
                }

                case Flight.Collect:
                {
                    var rec = smel?.CurrentRecord;
                    // If the record is gone or replaced, the collection is credited as zero.
                    if (smel == null || rec == null || rec.Id != flightJob) { flight = Flight.None; loop.Collected(0); break; }
                    // Waits while the smelter works, up to CollectSeconds.
                    if (smel.Active && now - flightStarted < CollectSeconds) break;
                    if (smel.Active) smel.AbortForChain("charcoal: collect timed out");
                    flight = Flight.None;
                    // Reconcile returns the units newly received. If that is zero, the loop is
                    // told the collection came up empty.
                    int been = loop.Reconcile(rec.Id, rec.Received, rec.Lost);
                    if (been == 0) loop.Collected(0);
                    if (been > 0)
                    {
                        Say(F("charcoal.collected", been));
                        CompanionDiagnostics.Record(body, "charcoal-collected",
                            "units=" + been + "; made=" + order.Made + "; outstanding=" + order.Outstanding + "; lost=" + order.Lost);
                    }

                    break;
                }

                case Flight.Store:
                {
                    var log = GetComponent<CompanionLogistics>();
                    // Waits for logistics to finish, up to StoreSeconds, then cancels it.
                    if (log != null && log.Active && now - flightStarted < StoreSeconds) break;
                    if (log != null && log.Active) log.Cancel("charcoal: store timed out");
                    flight = Flight.None;
                    // Credit only coal that actually left the pack.
                    int stored = Math.Max(0, flightHeldBefore - EconomyInventory.Count(inv, order.Output));
                    loop.Stored(stored);
                    if (stored > 0)
                    {
                        Say(F("charcoal.stored", stored));
                        CompanionDiagnostics.Record(body, "charcoal-stored",
                            "units=" + stored + "; stored=" + order.Stored + "; made=" + order.Made);
                    }

                    break;
                }
            }
        }

        // ---- logistics ------------------------------------------------------

        private bool BeginStore(int units)
        {
            var log = GetComponent<CompanionLogistics>();
            var econ = GetComponent<CompanionEconomy>();
            var coal = loop.Order.Output;
            if (log == null || econ == null || log.Active) return false;
            var book = BaseLogisticsAdapter.Observe(body, out var now);
            var items = new List<LogisticsItem>(BaseLogisticsAdapter.PackItems(body)
                .Where(i => i.Prefab == coal)
                .Select(i => new LogisticsItem(i.Prefab, Math.Min(i.Units, units), i.Category, i.Equipped, i.Quest, i.Potion, i.UnitWeight))
                .Where(i => i.Units > 0));
            if (items.Count == 0) return false;
            var chests = econ.HaulObserveChests(new[] { coal });
            var plan = BaseLogisticsRules.PlanDeposit(
                book, chests, items, GatherLimitSettings.LogisticsPolicy, now,
                new HashSet<string>(StringComparer.Ordinal), null, null);
            if (!plan.Any || !log.Begin(plan, out _)) return false;
            BeginFlight(Flight.Store, "", coal, units);
            // The snapshot is taken after logistics has begun. PollFlight's drop is measured
            // against it.
            flightHeldBefore = EconomyInventory.Count(body.GetInventory(), coal);
            Say(F("charcoal.status.line", loop.Order.Wanted, loop.Order.Made, loop.Order.Outstanding,
                loop.Order.Stored, loop.Order.Lost, T(CharcoalTexts.PhaseKey(CharcoalPhase.Storing))));
            return true;
        }

        /// <summary>
        /// Sums usable fuel across verified chain containers, minus each reserve. For example, 30
        /// held with a reserve of 10 gives 20, and a reserve above the count gives 0. It returns
        /// zero while blocked or disabled, and rescans at most every five seconds. An exception
        /// zeroes the cache.
        /// </summary>
        internal int FuelInChests(string fuel)
        {
            if (fuel.Length == 0 || Time.unscaledTime < fetchBlockedUntil
                || !GatherLimitSettings.LogisticsEnabled || !CharcoalSettings.FuelFromChests) return 0;
            if (Time.unscaledTime < chestScanAt) return chestFuelCache;
            chestScanAt = Time.unscaledTime + 5f;
            chestFuelCache = 0;
            var econ = GetComponent<CompanionEconomy>();
            if (econ == null) return 0;
            try
            {
                foreach (var c in econ.ChainContainers(out _))
                    if (c.Verified && c.Items.TryGetValue(fuel, out int n))
                        chestFuelCache += Math.Max(0, n - Math.Max(0, c.Reserve));
            }
            catch (Exception) { chestFuelCache = 0; }
            return chestFuelCache;
        }

        internal bool FuelFetchBusy => flight == Flight.Fetch;

        /// <summary>Bring fuel from this owner's own chests, through the proven
        /// LogisticsRestock path. This is not Haul: it cannot move arbitrary
        /// effects and does not reach personal storage.</summary>
        internal bool StartFuelFetch(string fuel, int units, out string reason)
        {
            reason = "";
            // Any running flight, load failure or commander check failure refuses the trip.
            if (flight != Flight.None || !EnsureLoaded() || !CommanderOk()) { reason = T("charcoal.order.notready"); return false; }
            var log = GetComponent<CompanionLogistics>();
            var econ = GetComponent<CompanionEconomy>();
            if (log == null || econ == null || log.Active || !GatherLimitSettings.LogisticsEnabled)
            { reason = T("charcoal.order.busy"); return false; }
            var carry = ReadCarry(fuel);
            var candidates = new List<CharcoalChest>();
            // Only verified chain containers that hold the fuel become candidates, each with its
            // count and reserve.
            foreach (var c in econ.ChainContainers(out _))
                if (c.Verified && c.Items.TryGetValue(fuel, out int n))
                    candidates.Add(new CharcoalChest {
                        Key = c.Id, Usable = true, TakeRight = true, Distance = c.Distance,
                        Units = n, Reserve = c.Reserve });

            int bag = EconomyInventory.Count(body.GetInventory(), fuel);
            var plan = CharcoalRules.PlanFuel(units, 0, 0, carry, candidates);
            // The plan's reason text decides between the no-room and no-fuel messages.
            if (!plan.Ok) { reason = plan.Why.Contains("room") ? T("charcoal.fuel.noroom") : T("charcoal.fuel.none"); return false; }

            var book = BaseLogisticsAdapter.Observe(body, out double now);
            var pos = body.transform.position;
            // The restock target is the current pack count plus the planned take. For example, 5
            // carried and 20 to take gives a need of 25.
            var need = new LogisticsNeed("fuel", new[] { fuel }, bag + plan.Take, carry.UnitWeight);
            var restock = BaseLogisticsRules.PlanRestock(
                book, new[] { need }, BaseLogisticsAdapter.PackItems(body),
                body.GetInventory().GetTotalWeight(), body.MaxCarryWeight(),
                GatherLimitSettings.LogisticsPolicy, now, pos.x, pos.z);
            // An empty restock plan counts as a failure. The second failure in a row blocks chest
            // fuel for 600 seconds.
            if (!restock.Any) { reason = T("charcoal.fuel.none"); if (++fetchFailures >= 2) fetchBlockedUntil = Time.unscaledTime + 600f; return false; }
            // Restocking runs in Economy mode, so the companion is switched to it if needed.
            if (body.Mode != CompanionMode.Economy && !body.Command(CompanionMode.Economy)) { reason = T("charcoal.order.notready"); return false; }
            if (!log.BeginRestock(restock, out reason)) return false;
            // Remembers the starting count and goal for PollFetch's result.
            fetchFuel = fuel; fetchBefore = bag; fetchGoal = bag + plan.Take;
            flight = Flight.Fetch; flightStarted = ZNet.instance.GetTimeSeconds();
            Say(F("charcoal.fuel.fetch", plan.Take));
            return true;
        }

        /// <summary>
        /// Waits for logistics up to FetchSeconds, then cancels it. It credits the fuel gained
        /// since the trip began and forces a fresh chest scan. The failure streak is reset on any
        /// gain, or counted toward the block on none. Finally it runs PollPending.
        /// </summary>
        private void PollFetch()
        {
            var log = GetComponent<CompanionLogistics>();
            double now = ZNet.instance.GetTimeSeconds();
            if (log != null && log.Active && (now - flightStarted) < FetchSeconds) return;
            if (log != null && log.Active) log.Cancel("charcoal: fuel fetch timed out");
            flight = Flight.None;
            int got = Math.Max(0, EconomyInventory.Count(body.GetInventory(), fetchFuel) - fetchBefore);
            chestScanAt = 0f;
            if (got > 0) fetchFailures = 0; else if (++fetchFailures >= 2) fetchBlockedUntil = Time.unscaledTime + 600f;
            CompanionDiagnostics.Record(body, "charcoal-fuel-fetch", "units=" + got + "; goal=" + (fetchGoal - fetchBefore) + "; fuel=" + fetchFuel);
            PollPending();
        }

        private void PollPending()
        {
            // Acts only when a smelt is held and no flight runs.
            if (!SmeltOrderPending.Waiting(pendingAmount) || flight != Flight.None) return;
            // A newer command since the smelt was stored discards it.
            if (view == null || !view.IsValid() || view.GetZDO().GetLong("lc_last_command", 0L) != pendingCommand)
            {
                pendingAmount = 0; pendingSpoken = ""; return;
            }
            int amount = SmeltOrderPending.Decode(pendingAmount);
            var said = pendingSpoken;
            // Clears the held smelt before continuing, so it runs at most once even if
            // ContinueOrder fails.
            pendingAmount = 0; pendingSpoken = "";
            var smel = GetComponent<CompanionSmelter>();
            if (smel == null || Player.m_localPlayer == null) return;
            var r = smel.ContinueOrder(amount, said);
            if (!r.Success) Say(r.Message, true);
        }

        /// <summary>Fuel from own chests first, then the same smelt.</summary>
        internal bool TryFuelThenSmelt(string fuel, int units, int amount, string spoken, out string message)
        {
            message = "";
            if (units < 1 || FuelInChests(fuel) < 1) return false;
            if (!StartFuelFetch(fuel, units, out string why)) { message = why; return false; }
            pendingAmount = SmeltOrderPending.Encode(amount);
            pendingSpoken = spoken ?? "";
            pendingCommand = view.GetZDO().GetLong("lc_last_command", 0L);
            // The promised amount is the requested units, capped at what the chests currently
            // show.
            message = F("charcoal.fuel.fetch", Math.Min(units, FuelInChests(fuel)));
            return true;
        }

        /// <summary>A pending fuel trip is still one smelt. Cancel it, not the walk.</summary>
        internal bool CancelPendingSmelt()
        {
            // Without a held smelt there is nothing to cancel here.
            if (!SmeltOrderPending.Waiting(pendingAmount)) return false;
            pendingAmount = 0; pendingSpoken = "";
            if (flight == Flight.Fetch)
            {
                var log = GetComponent<CompanionLogistics>();
                if (log != null && log.Active) log.Cancel(SmeltTexts.TryGet("smelt.reason.cancelled", out var t)
                    ? CompanionLocalization.Text(t.Key, t.Ru, t.En) : "cancelled");
                // PollFetch then files the fuel and runs PollPending to honour this.
            }

            return true;
        }

        // ---- orders ---------------------------------------------------------

        internal DialogueExecutionResult Order(Player player, int amount)
        {
            if (!CharcoalSettings.Enabled) return DialogueExecutionResult.Rejected(T("charcoal.order.notready"));
            if (!Authorized(player) || !EnsureLoaded())
                return DialogueExecutionResult.Rejected(failed
                    ? EconomyLiveText.Format("eco.coal.state_damaged", error) : T("charcoal.order.notready"));
            if (loop != null && !loop.Order.Terminal) return DialogueExecutionResult.Rejected(T("charcoal.order.busy"));
            // An amount of zero or less falls back to the configured default batch.
            int wanted = amount > 0 ? amount : CharcoalSettings.DefaultBatch;
            if (wanted < 1 || wanted > 200) return DialogueExecutionResult.Rejected(F("charcoal.order.amount", 200));

            var smel = GetComponent<CompanionSmelter>();
            // An empty key lets the smelter pick any kiln that produces Coal.
            if (smel == null || !smel.ObserveKiln("", "Coal", out _, out var kiln))
                return DialogueExecutionResult.Rejected(T("charcoal.order.nokiln"));
            if (!kiln.Allowed) return DialogueExecutionResult.Rejected(T("charcoal.block.forbidden"));
            if (!kiln.Spec.Supported) return DialogueExecutionResult.Rejected(T("charcoal.block.unsupported"));
            if (smel.KilnBurning(out int ash))
                return DialogueExecutionResult.Rejected(F("charcoal.order.kilnbusy", ash));

            // Each order gets a fresh GUID id in "N" format and is tied to this companion, world
            // and commander.
            var order = CharcoalLoop.NewOrder(Guid.NewGuid().ToString("N"), view.GetZDO().GetString("lc_id", ""),
                ZNet.instance.GetWorldUID(), body.Commander, wanted, "Coal");
            loop = new CharcoalLoop(order) { AllowRefined = CharcoalSettings.AllowRefinedWood };
            flight = Flight.None;
            blockedTold = false;
            nextDecision = 0f;
            // If the new order cannot be stored, it is dropped so memory and the ZDO stay in step.
            if (!Save())
            {
                loop = null;
                return DialogueExecutionResult.Rejected(T("charcoal.order.notready"));
            }

            return DialogueExecutionResult.Accepted(F("charcoal.order.accepted", order.Wanted, Name(kiln.Spec.Prefab)));
        }

        /// <summary>Continue where the report said it stopped; counts survive.</summary>
        internal DialogueExecutionResult Resume(Player player)
        {
            // Resumes only a terminal or blocked order. loop.Resume decides whether resuming is
            // possible.
            if (!Authorized(player) || !EnsureLoaded()) return DialogueExecutionResult.Rejected(T("charcoal.order.notready"));
            if (loop != null && !loop.Order.Terminal && loop.Order.Phase != CharcoalPhase.Blocked)
                return DialogueExecutionResult.Rejected(T("charcoal.order.busy"));
            if (loop == null || !loop.Resume()) return DialogueExecutionResult.Rejected(T("charcoal.status.none"));
            blockedTold = false;
            nextDecision = 0f;
            Save();
            return DialogueExecutionResult.Accepted(T("charcoal.resumed"));
        }

        internal DialogueExecutionResult Cancel(Player player)
        {
            // Cancels the open order and stops only work it owns. The harvest stops only if its
            // command stamp still matches. The smelter is cancelled when the kiln is burning or
            // its record is this loop's job.
            if (!Authorized(player) || !EnsureLoaded()) return DialogueExecutionResult.Rejected(T("charcoal.order.notready"));
            if (loop == null || loop.Order.Terminal) return DialogueExecutionResult.Rejected(T("charcoal.none_to_cancel"));
            // The outstanding count is read before Cancel, so the reply can report it.
            int lost = loop.Order.Outstanding;
            bool ownGather = flight == Flight.Gather
                && body.Mode == CompanionMode.Forage
                && view.GetZDO().GetLong("lc_last_command", 0L) == flightCommand;
            loop.Cancel();
            flight = Flight.None;
            Save();
            // Only cancel a harvest opened by this loop. Never touch another walk.
            if (ownGather) body.CancelTask();
            var smel = GetComponent<CompanionSmelter>();
            if (smel != null && (smel.KilnBurning(out _) || (flightJob.Length > 0 && smel.CurrentRecord?.Id == flightJob)))
                smel.Cancel(player);
            return DialogueExecutionResult.Accepted(lost > 0 ? F("charcoal.cancelled", lost) : T("charcoal.cancelled.none"));
        }

        public string StatusText()
        {
            // Shows the damaged-state text when decoding failed, and a not-ready text otherwise.
            if (!EnsureLoaded()) return failed
                ? EconomyLiveText.Format("eco.coal.state_damaged", error) : T("charcoal.order.notready");
            if (loop == null) return T("charcoal.status.none");
            var o = loop.Order;
            var line = F("charcoal.status.line", o.Wanted, o.Made, o.Outstanding, o.Stored, o.Lost, T(CharcoalTexts.PhaseKey(o.Phase)));
            // An open ticket adds the seconds left until its ReadyAt.
            if (o.Ticket != null && o.Ticket.Open && ZNet.instance != null)
                line += " (" + ReadyIn(o.Ticket.ReadyAt, ZNet.instance.GetTimeSeconds()) + ")";
            if (o.Phase == CharcoalPhase.Blocked) line += " " + T(CharcoalTexts.BlockKey(o.Block));
            return line;
        }

        /// <summary>
        /// Ignores null or empty text. Otherwise it updates the local and body status, and only
        /// with tell does it message the commander. Any exception from TellCommander is swallowed.
        /// </summary>
        private void Say(string text, bool tell = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            status = text;
            if (body == null) return;
            body.Status = text;
            if (tell) { try { body.TellCommander(text); } catch (Exception) { } }
        }
    }
}
