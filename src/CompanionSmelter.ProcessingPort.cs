/*
 * Adapts a companion body to the station-processing interface so that a shared processing routine
 * can drive a smelter-style machine. ReadStation turns the resolved machine into one facts value.
 * FindChest and the transfer calls go through the companion's economy component. StageDebit arms
 * the gate that Debit must then take with the same ore and fuel figures. DropCount fills the
 * host's parallel drop and identity lists, and DropIdentity, Drop and PickUp then use indexes into
 * those lists. Drops are keyed by "user:id" network object ids.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionSmelter : MonoBehaviour, ISmeltPort
{
    private sealed partial class ProcessingPort : IStationProcessingPort, ISmeltPort
    {
        /// <summary>
        /// Every member reads through this host, so the port holds no state of its own.
        /// </summary>
        internal ProcessingPort(CompanionSmelter host) { this.host = host; }
        private StationProcessingRecord State => host.processing.Record;
        /// <summary>
        /// The smelter is resolved from the record's key on each access, so callers may get a
        /// different machine, or null, between calls.
        /// </summary>
        private Smelter Machine => ResolveSmelter(State.Smelt.SmelterKey);
        /// <summary>
        /// A newer command stored under lc_last_command invalidates the record's command. A
        /// campaign record also needs the Autonomy right.
        /// </summary>
        public bool Authorized => host.CommanderGate() && State.Smelt.Author == host.body.Commander && State.Smelt.Command == host.view.GetZDO().GetLong("lc_last_command", 0L) && (!State.Campaign || (CampaignRightsAccess.Read(host.body) & CampaignRights.Autonomy) != 0);
        public bool Enabled => StationProcessingSettings.Enabled;
        public bool SuppliesEnabled => StationProcessingSettings.SuppliesFromChests && (!State.Campaign || (CampaignRightsAccess.Read(host.body) & CampaignRights.Containers) != 0);
        public bool DeliveryEnabled => StationProcessingSettings.HandoverToChests && (!State.Campaign || (CampaignRightsAccess.Read(host.body) & CampaignRights.Containers) != 0);
        public bool Threat => ThreatNow;
        public bool Busy => host.body.InventoryMutationLocked || host.body.InAttack() || host.body.Evasion.Busy || host.body.IsSwimming();
        /// <summary>
        /// Evaluates Busy while the host's processingOwnExcluded flag is raised, and clears it in
        /// finally so an exception cannot leave it set.
        /// </summary>
        public bool ForeignBusy { get { host.processingOwnExcluded = true; try { return Busy; } finally { host.processingOwnExcluded = false; } } }
        public StationProcessingGate Gate => host.processingGate;
        /// <summary>
        /// Reports zero seconds when no network instance exists.
        /// </summary>
        public double NowSeconds => ZNet.instance == null ? 0d : ZNet.instance.GetTimeSeconds();
        public StationProcessingFacts ReadStation()
        {
            Smelter machine = Machine;
            // With no machine, the caller gets default facts, so every flag is false.
            if (machine == null) return default;
            ZNetView view = ViewOf(machine);
            SmelterSpec spec = ProcessingSpec(machine);
            SmelterObservation observation = ObserveOnly(machine);
            Vector3 standPoint = AimPoint(machine, host.body.transform.position, out float headDistance);
            // Cover is true when the spec needs no roof. Otherwise the machine needs a roof check
            // point that is under a roof.
            bool cover = !spec.RequiresRoof || (machine.m_roofCheckPoint && Cover.IsUnderRoof(machine.m_roofCheckPoint.position));
            bool chimney = machine.m_smokeSpawner && machine.m_smokeSpawner.IsBlocked();
            // Within 2.5 units of head distance the route check is skipped entirely.
            bool route = headDistance <= 2.5f || host.MachineRouteReady(machine, standPoint);
            // A machine without a windmill reports full power, 1.
            float wind = machine.m_windmill ? machine.m_windmill.GetPowerOutput() : 1f;
            return new StationProcessingFacts(view != null && view.IsValid(), view != null && view.IsOwner(), host.StationAccessible(machine, standPoint), cover, chimney, route, headDistance, wind, spec, observation);
        }
        public int Held(string item) { return EconomyInventory.Count(host.body.GetInventory(), item); }
        public int Protected(string item) { return host.Protect(item); }
        /// <summary>
        /// Returns -1 when there is no economy component, so callers can tell that case apart from
        /// an empty chest.
        /// </summary>
        public int ChestUnits(string chest, string item) { return host.GetComponent<CompanionEconomy>()?.HaulChestUnits(chest, item) ?? -1; }
        public bool FindChest(string item, bool take, int wanted, out string chest, out int units)
        {
            chest = ""; units = 0; CompanionEconomy economy = host.GetComponent<CompanionEconomy>();
            if (economy == null || !economy.ChainReady(out _)) return false;
            // Taking searches verified chain containers and depositing searches haul chests. Both
            // keep chests within 60 units and try the nearest first, with ordinal id as the
            // tie-break.
            if (take)
            {
                foreach (ProgressionContainer candidate in economy.ChainContainers(out _).Where(c => c.Verified && c.Distance <= 60f).OrderBy(c => c.Distance).ThenBy(c => c.Id, StringComparer.Ordinal))
                {
                    // Only units above the reserve may be taken. For example, count 10, reserve 3
                    // and wanted 20 give min(20, 10-3) = 7. The first chest with count above its
                    // reserve ends the search, even if its units come out as zero.
                    if (candidate.Items.TryGetValue(item, out int count) && count > candidate.Reserve) { chest = candidate.Id; units = Math.Min(wanted, count - Math.Max(0, candidate.Reserve)); return units > 0; }
                }
            }
            else foreach (HaulChest candidate in economy.HaulObserveChests(new[] { item }).Where(c => c.Usable && c.DepositRight && c.Allows(item) && c.Distance <= 60f).OrderBy(c => c.Distance).ThenBy(c => c.Key, StringComparer.Ordinal))
            {
                // Deposits are capped by the chest's free space for the item. For example, wanted
                // 5 and free 2 give 2.
                if (candidate.Free.TryGetValue(item, out int free) && free > 0) { chest = candidate.Key; units = Math.Min(wanted, free); return true; }
            }
            return false;
        }
        public bool QueueTransfer(StationProcessingRecord state) { return host.GetComponent<CompanionEconomy>()?.StationProcessingQueue(state) ?? false; }
        public StationProcessingTransfer ReadTransfer(StationProcessingRecord state) { return host.GetComponent<CompanionEconomy>()?.StationProcessingRead(state) ?? default; }
        public void AbortTransfer(string task) { host.GetComponent<CompanionEconomy>()?.HaulAbort(task, "Station processing interrupted"); }
        public bool SaveState(StationProcessingRecord state) { return host.SaveProcessing(state); }
        public byte[] Snapshot() => Inventory.Snapshot();
        public bool Matches(byte[] bytes) => Inventory.Matches(bytes);
        public object Live() => Inventory.Live();
        public void Restore(object live) => Inventory.Restore(live);
        /// <summary>
        /// Returns null when any guard fails. On success the gate is armed with exactly these
        /// arguments and the returned bytes, which Debit must later match.
        /// </summary>
        public byte[] StageDebit(string ore, int oreUnits, string fuel, int fuelUnits)
        { if (!Authorized || !Enabled || Threat || Busy) return null; var old = Inventory.StageDebit(ore, oreUnits, fuel, fuelUnits); if (old != null) Gate.ArmDebit(ore, oreUnits, fuel, fuelUnits, old); return old; }
        /// <summary>
        /// The gate is consulted before the ForeignBusy and station checks. The inventory debit
        /// runs last, and only when every check before it passes.
        /// </summary>
        public bool Debit(string ore, int oreUnits, string fuel, int fuelUnits)
        { return Authorized && Enabled && !Threat && Gate.TakeDebit(State.Smelt, ore, oreUnits, fuel, fuelUnits) && !ForeignBusy && StationAvailable() && Inventory.Debit(ore, oreUnits, fuel, fuelUnits); }
        public bool Credit(string item, int units) => Inventory.Credit(item, units);
        public bool Persist(byte[] expected) => Inventory.Persist(expected);
        public bool PersistLive() => Inventory.PersistLive();
        /// <summary>
        /// The sentinel (-1, 0, 0) marks "no machine" to observers.
        /// </summary>
        public SmelterObservation Observe() { Smelter station = Machine; return station is null ? new SmelterObservation(-1, 0f, 0) : ObserveOnly(station); }
        /// <summary>
        /// Only the very record instance held in the current state is saved. A copy with equal
        /// contents is refused.
        /// </summary>
        public bool SaveRecord(SmeltRecord record) => ReferenceEquals(record, State.Smelt) && SaveState(State);
        /// <summary>
        /// Requires an owned, valid view, ward access at the machine, and rules that support the
        /// record's ore and output pair.
        /// </summary>
        private bool StationAvailable()
        { Smelter station = Machine; ZNetView view = station != null ? ViewOf(station) : null; return station != null && view != null && view.IsValid() && view.IsOwner() && PrivateArea.CheckAccess(station.transform.position, 0f, false, false) && StationProcessingRules.Supports(ProcessingSpec(station), State.Smelt.Ore, State.Smelt.Output); }
        public bool SendOre(string ore)
        {
            Smelter station = Machine; ZNetView view = station != null ? ViewOf(station) : null;
            // Refuses once the queued ore has reached the machine's m_maxOre.
            if (!Authorized || !Enabled || station == null || view == null || !view.IsValid() || !view.IsOwner() || !PrivateArea.CheckAccess(station.transform.position, 0f, false, false) || !ProcessingSpec(station).Converts(ore) || ObserveOnly(station).Queued >= station.m_maxOre) return false;
            // The host's lastCheated value is passed along as the RPC's second argument.
            view.InvokeRPC("RPC_AddOre", ore, host.lastCheated); return true;
        }
        public bool SendFuel()
        {
            Smelter station = Machine; ZNetView view = station != null ? ViewOf(station) : null;
            // Refuses for fuel-less machines or when FuelSlots reports no room.
            if (!Authorized || !Enabled || station == null || view == null || !view.IsValid() || !view.IsOwner() || !PrivateArea.CheckAccess(station.transform.position, 0f, false, false) || !ProcessingSpec(station).UsesFuel || SmeltRules.FuelSlots(ProcessingSpec(station), ObserveOnly(station).Fuel) == 0) return false;
            view.InvokeRPC("RPC_AddFuel"); return true;
        }
        public bool SendEmpty()
        {
            Smelter station = Machine; ZNetView view = station != null ? ViewOf(station) : null;
            // Emptying skips the threat check and any ore or fuel checks.
            if (!Authorized || !Enabled || station == null || view == null || !view.IsValid() || !view.IsOwner() || !PrivateArea.CheckAccess(station.transform.position, 0f, false, false)) return false;
            view.InvokeRPC("RPC_EmptyProcessed"); return true;
        }
        public int CountOutput(string item) => Inventory.CountOutput(item);
        /// <summary>
        /// Clears both lists, then adds one key and one drop for each output that is neither picked
        /// nor gone. A drop can be null, which keeps the indexes of the two lists aligned.
        /// </summary>
        public int DropCount(string item)
        { host.processingDrops.Clear(); host.processingIdentities.Clear(); if (Machine == null) return 0; foreach (var output in State.Outputs) if (!output.Picked && !output.Gone) { host.processingIdentities.Add(output.Key); host.processingDrops.Add(FindDrop(output.Key, item)); } return host.processingDrops.Count; }
        /// <summary>
        /// Yields null if the scene is absent, the key does not parse, no instance is loaded, or
        /// the prefab name differs from the item.
        /// </summary>
        private static ItemDrop FindDrop(string key, string item)
        { if (ZNetScene.instance == null || !TryZdoId(key, out ZDOID id)) return null; GameObject obj = ZNetScene.instance.FindInstance(id); ItemDrop drop = obj ? obj.GetComponent<ItemDrop>() : null; return drop && drop.m_itemData != null && EconomyInventory.Prefab(drop.m_itemData) == item ? drop : null; }
        /// <summary>
        /// Parses "user:id". For example, "123:45" gives ZDOID(123, 45). A missing colon or a
        /// leading colon is rejected, and invariant culture keeps the parse locale-independent.
        /// </summary>
        private static bool TryZdoId(string key, out ZDOID id)
        { id = ZDOID.None; int colon = key.IndexOf(':'); if (colon <= 0 || !long.TryParse(key.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out long user) || !uint.TryParse(key.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint value)) return false; id = new ZDOID(user, value); return true; }
        /// <summary>
        /// Prefers the drop's live network id and falls back to the stored key when the view is
        /// gone. Both use the same "user:id" form.
        /// </summary>
        public string DropIdentity(int index) { ItemDrop drop = host.processingDrops[index]; ZNetView view = drop ? drop.GetComponent<ZNetView>() : null; return view == null || !view.IsValid() ? host.processingIdentities[index] : view.GetZDO().m_uid.UserID.ToString() + ":" + view.GetZDO().m_uid.ID.ToString(); }
        /// <summary>
        /// Missing means the network object no longer exists. An object that exists but has no
        /// scene instance counts as Unloaded.
        /// </summary>
        public StationProcessingDropState DropState(string identity)
        { if (ZDOMan.instance == null || ZNetScene.instance == null || !TryZdoId(identity, out ZDOID id)) return StationProcessingDropState.Unloaded; ZDO zdo = ZDOMan.instance.GetZDO(id); return zdo == null ? StationProcessingDropState.Missing : ZNetScene.instance.FindInstance(zdo) ? StationProcessingDropState.Present : StationProcessingDropState.Unloaded; }
        /// <summary>
        /// An absent drop reports zero units at float.MaxValue distance. Reading a valid drop
        /// requests its ownership when it is not yet owned. The spawn time is converted from
        /// 100-nanosecond ticks to seconds, so 600000000 becomes 60.
        /// </summary>
        public SmeltDropFact Drop(int index)
        { ItemDrop drop = host.processingDrops[index]; if (!drop || drop.m_itemData == null) return new SmeltDropFact(index, 0, float.MaxValue, 0d, false, false, false); ItemDrop.ItemData data = drop.m_itemData; ZNetView view = drop.GetComponent<ZNetView>(); bool valid = view != null && view.IsValid() && NativePickupCapacity.ValidItem(data) && !data.m_shared.m_questItem; if (valid && !view.IsOwner()) drop.RequestOwn(); bool fits = valid && NativePickupCapacity.CanAccept(host.body.GetInventory(), data, data.m_stack) && host.body.GetInventory().GetTotalWeight() + data.GetWeight(data.m_stack) <= host.body.MaxCarryWeight(); double age = valid ? view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) / 10000000.0 : 0d; return new SmeltDropFact(index, valid ? data.m_stack : 0, Vector3.Distance(host.transform.position, drop.transform.position), age, valid && drop.CanPickup(true), fits, valid && host.ProductRoute(drop).Ready); }
        public bool PickUp(int index)
        {
            // A bad index or a destroyed drop disarms the gate. After that, the drop's units must
            // equal an unpicked output with the same identity and must not exceed the record's
            // Expected units.
            if (!Authorized || !Enabled || Threat || index < 0 || index >= host.processingDrops.Count || !host.processingDrops[index]) { Gate.Disarm(); return false; } string identity = DropIdentity(index); if (!Gate.TakePickup(State, identity) || ForeignBusy || !StationAvailable()) return false; SmeltDropFact fact = Drop(index); if (!State.Outputs.Any(o => o.Key == identity && !o.Picked && !o.Gone && o.Units == fact.Units) || fact.Units > State.Smelt.Expected) return false;
            // The companion must be within 1.8 units, the stack must fit both the slots and the
            // carry weight, and ward access must hold at the drop.
            if (!fact.Pickable || !fact.Fits || fact.Distance > 1.8f || !PrivateArea.CheckAccess(host.processingDrops[index].transform.position, 0f, false, false)) return false;
            // The final result is whatever the body's pickup call returns.
            return host.body.Pickup(host.processingDrops[index].gameObject, false, true);
        }
    }

    /// <summary>
    /// Explicit byte values fix each member's underlying number.
    /// </summary>
    private enum FeedKind : byte { DryFuel = 0, HotTub = 1, MillOre = 2, MillCollect = 3 }

    private struct RouteReading { internal float Until; internal bool Ready; internal Vector3 Stand; }
}
