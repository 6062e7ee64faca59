/*
 * Tracks one companion cooking job as a ledger of counts, receipts and at most one pending
 * operation, and decides the next action from an observed snapshot. CookingRecord holds the counts
 * (requested, loaded, released, received, lost), the held slot or dropped item, and the fuel
 * settings, and its Valid property checks every rule that links these fields. CookingJob wraps a
 * valid record: Next turns a CookingFacts snapshot into a CookingStep, and each Acknowledge method
 * commits the pending operation only when NewOperation confirms its id and kind and the reported
 * evidence passes that method's checks. Judge classifies a still-pending operation from recovery
 * facts, and Recover applies that verdict, restoring every changed field if the record would stop
 * being Valid.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One in-flight step, stored as CookingRecord.Pending until it is acknowledged, recovered or
    /// written off; the before and after inventory blobs are capped at 65536 bytes by Valid and by
    /// the codec.
    /// </summary>
    public sealed class CookingOperation
    {
        public CookingOperationKind Kind;
        public CookingOperationStage Stage;
        public int BeforeCount;
        public int AfterCount;
        public double MachineBefore;
        public double MachineAfter;
        public string Id = "";
        public byte[] InventoryBefore = System.Array.Empty<byte>();
        public byte[] InventoryAfter = System.Array.Empty<byte>();
    }

    public sealed class CookingRecord
    {
        public long World;
        public long Commander;
        public long Owner;
        public long CommandNonce;
        public bool ExplicitOrder;
        public string Npc = "";
        public string Job = "";
        public string Machine = "";
        public string Station = "";
        public string Input = "";
        public string Output = "";
        public string BurntItem = "";
        public string FuelItem = "";
        public int Requested;
        public int Loaded;
        public int Received;
        public int Released;
        public int Lost;
        public int Slot = -1;
        public int FuelLoads;
        public int MaxFuel;
        public double SecondsPerFuel;
        public double Started;
        public double CookSeconds;
        public CookingState State;
        public CookingReason Reason;
        public System.Collections.Generic.List<string> Receipts = new System.Collections.Generic.List<string>();
        public string LastOperation = "";
        public string Drop = "";
        public CookingOperation Pending;
        /// <summary>
        /// Items loaded but not yet received or lost; Valid keeps this at 0 or 1, e.g. Loaded 3,
        /// Received 2, Lost 0 gives 1.
        /// </summary>
        public int Outstanding { get { return Loaded - Received - Lost; } }
        /// <summary>
        /// True only when nothing is in flight: no pending operation, no held slot, no drop and
        /// nothing outstanding.
        /// </summary>
        public bool SafeToReplace { get { return Pending == null && Slot == -1 && Drop.Length == 0 && Outstanding == 0; } }
        public bool Valid
        {
            get
            {
                // Range checks first: Requested 1..64, Slot -1..15, CookSeconds in (0, 3600],
                // FuelLoads 0..128; with a FuelItem, MaxFuel is 1..1000 and SecondsPerFuel in (0,
                // 21600], and without one all three fuel fields must be zero.
                if (World == 0 || Commander == 0 || CommandNonce < 0 || ExplicitOrder && Owner == 0 || !CookingRules.Id(Npc) || !CookingRules.Id(Job) || !CookingRules.Id(Machine) ||
                    !CookingRules.Id(Station) || !CookingRules.Id(Input) || !CookingRules.Id(Output) || Input == Output ||
                    BurntItem.Length != 0 && !CookingRules.Id(BurntItem) || LastOperation.Length != 0 && !CookingRules.Id(LastOperation) ||
                    Drop.Length != 0 && !CookingRules.Id(Drop) ||
                    Requested < 1 || Requested > 64 || Loaded < 0 || Loaded > Requested || Received < 0 || Received > Loaded || Lost < 0 ||
                    Lost > Loaded || Received + Lost > Loaded || Released < Received || Released > Loaded || Outstanding > 1 || Slot < -1 || Slot >= 16 ||
                    !CookingRules.Finite(Started) || Started < 0 || !CookingRules.Finite(CookSeconds) || CookSeconds <= 0 || CookSeconds > 3600d ||
                    (byte)State > (byte)CookingState.Done || (byte)Reason > (byte)CookingReason.CommanderMismatch ||
                    FuelLoads < 0 || FuelLoads > 128 || (FuelItem.Length > 0
                        ? !CookingRules.Id(FuelItem) || MaxFuel < 1 || MaxFuel > 1000 || !CookingRules.Finite(SecondsPerFuel) || SecondsPerFuel <= 0 || SecondsPerFuel > 21600d
                        : FuelLoads != 0 || MaxFuel != 0 || SecondsPerFuel != 0))
                    return false;
                // A drop means the item has left the machine, so no slot may be held and exactly
                // one item is outstanding.
                if (Drop.Length > 0)
                {
                    if (Slot != -1 || Outstanding != 1) return false;
                }
                // An outstanding item is in exactly one place, either the slot or the drop, never
                // both and never neither.
                if (Outstanding == 1 && Slot >= 0 == Drop.Length > 0) return false;
                // A slot held with nothing outstanding is only allowed as a burnt leftover: Lost
                // above zero and Failed with reason Burnt, until AcknowledgeBurntRemoval clears
                // the slot.
                if (Outstanding == 0 && Slot >= 0 && (Lost <= 0 || State != CookingState.Failed || Reason != CookingReason.Burnt)) return false;
                // Released items that are neither received nor lying on the ground as the drop;
                // e.g. Released 2, Received 1 and no drop gives free 1.
                var free = Released - Received - (Drop.Length > 0 ? 1 : 0);
                // Free may be 1 only after Taken cleared a drop: one loss, no slot, Failed with
                // reason Taken.
                if (free != 0 && (free != 1 || Lost != 1 || Slot != -1 || State != CookingState.Failed || Reason != CookingReason.Taken)) return false;
                if (State == CookingState.Done && (Received != Requested || Lost != 0 || !SafeToReplace)) return false;
                // Every load, release, pickup and refuel adds exactly one receipt, so e.g. two
                // items fully cooked with one refuel gives 2+2+2+1 = 7; the cap of 320 equals 64*3
                // loads, releases and pickups plus 128 refuels. LastOperation must mirror the
                // newest receipt.
                if (Receipts == null || Receipts.Count != Loaded + Released + Received + FuelLoads || Receipts.Count > 320 ||
                    (Receipts.Count == 0 ? LastOperation.Length != 0 : LastOperation != Receipts[Receipts.Count - 1])) return false;
                // Receipt ids must be unique under ordinal comparison, so an operation id can be
                // committed only once.
                var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                foreach (var receipt in Receipts)
                    if (!CookingRules.Id(receipt) || !seen.Add(receipt)) return false;
                // A pending refuel needs a fuel item, room for at least one more unit before, and
                // no more than MaxFuel after.
                if (Pending != null && (!CookingRules.Id(Pending.Id) || (byte)Pending.Kind > (byte)CookingOperationKind.Pickup ||
                    (byte)Pending.Stage > (byte)CookingOperationStage.Inventory || Pending.BeforeCount < 0 || Pending.AfterCount < 0 ||
                    Pending.InventoryBefore == null || Pending.InventoryAfter == null || Pending.InventoryBefore.Length > 65536 ||
                    Pending.InventoryAfter.Length > 65536 || !CookingRules.Finite(Pending.MachineBefore) ||
                    !CookingRules.Finite(Pending.MachineAfter) || Pending.MachineBefore < 0 || Pending.MachineAfter < 0 ||
                    Pending.Kind == CookingOperationKind.Refuel && (FuelItem.Length == 0 || Pending.MachineBefore > MaxFuel - 1 || Pending.MachineAfter > MaxFuel))) return false;
                return true;
            }
        }
    }

    /// <summary>
    /// Count and Fuel start at -1 and NaN instead of 0; Judge compares Count with the pending
    /// BeforeCount and requires Fuel to be finite and within 0..MaxFuel.
    /// </summary>
    public sealed class CookingRecoveryFacts
    {
        public bool InventoryBefore;
        public bool InventoryAfter;
        public System.Collections.Generic.List<CookingSlot> Slots = new System.Collections.Generic.List<CookingSlot>();
        public int Count = -1;
        public double Fuel = double.NaN;
        public bool MachineObserved;
        public bool DropPresent, DropGone;
    }

    public sealed class CookingJob
    {
        public CookingRecord Record { get; }
        public CookingJob(CookingRecord record)
        {
            // The record is validated once here; later changes go through this class, which keeps
            // or restores validity.
            if (record == null || !record.Valid) throw new System.ArgumentException("Invalid cooking record", "record");
            Record = record;
        }

        /// <summary>
        /// Checks run in a fixed priority: state, pending operation, missing facts, vanished items,
        /// gates, timeout, recipe match, foreign slots, completion, losses, drop handling,
        /// distance, and only then loading or tending the slot.
        /// </summary>
        public CookingStep Next(CookingFacts facts)
        {
            var r = Record;
            if (r.State != CookingState.Running) return new CookingStep(CookingStepKind.None, r.Reason, -1);
            if (r.Pending != null) return new CookingStep(CookingStepKind.Blocked, CookingReason.Unverified, -1);
            if (facts == null) return new CookingStep(CookingStepKind.Blocked, CookingReason.InvalidObservation, -1);
            // A vanished machine or drop is reported as Taken before any gate, so a loss is
            // noticed even while other conditions would block.
            if (r.Outstanding == 1 && (r.Slot >= 0 && facts.MachineGone || r.Drop.Length > 0 && facts.DropGone))
                return new CookingStep(CookingStepKind.Taken, CookingReason.Taken, -1);
            var clear = r.Outstanding == 0;
            var gate = CookingRules.Gate(facts, clear);
            // When TakeOffInDanger holds, the gate is recomputed with its third argument set to
            // true.
            if (CookingRules.TakeOffInDanger(gate, clear, Record, facts))
                gate = CookingRules.Gate(facts, clear, true);
            if (gate != CookingReason.None && !CookingRules.RescueAllowed(gate, clear, Record, facts))
                return new CookingStep(CookingStepKind.Blocked, gate, -1);
            // A clock earlier than the start, or more than 21600 seconds after it, ends with
            // Timeout.
            if (facts.Now < r.Started || facts.Now - r.Started > 21600d)
                return new CookingStep(CookingStepKind.Blocked, CookingReason.Timeout, -1);
            CookingConversion conversion;
            // The station's live recipe must match the one captured in the record exactly, cook
            // seconds included, otherwise the observation is treated as invalid.
            if (facts.Spec.Prefab != r.Station || !facts.Spec.TryOutput(r.Output, out conversion) ||
                conversion.Input != r.Input || conversion.Seconds != r.CookSeconds)
                return new CookingStep(CookingStepKind.Blocked, CookingReason.InvalidObservation, -1);
            // The fuel setup must match as well: the record has a fuel item exactly when the
            // station uses fuel, and item, capacity and seconds per fuel must be equal.
            if (facts.Spec.UsesFuel != r.FuelItem.Length > 0 || facts.Spec.UsesFuel &&
                (facts.Spec.FuelItem != r.FuelItem || facts.Spec.MaxFuel != r.MaxFuel || facts.Spec.SecondsPerFuel != r.SecondsPerFuel))
                return new CookingStep(CookingStepKind.Blocked, CookingReason.InvalidObservation, -1);
            // Any occupied slot other than the job's own blocks as ForeignSlot; when nothing is
            // held, Slot is -1 and every occupied slot counts.
            for (int i = 0; i < facts.Slots.Count; i++)
                if (!facts.Slots[i].Empty && i != r.Slot) return new CookingStep(CookingStepKind.Blocked, CookingReason.ForeignSlot, -1);
            // The job's slot reads empty while it still owns the unreleased item, so the item was
            // removed by something else.
            if (r.Slot >= 0 && r.Slot < facts.Slots.Count && facts.Slots[r.Slot].Empty && r.Drop.Length == 0 && r.Outstanding == 1)
                return new CookingStep(CookingStepKind.Taken, CookingReason.Taken, -1);
            // Completion needs every requested item received and nothing in flight.
            if (r.Received == r.Requested && r.SafeToReplace) return new CookingStep(CookingStepKind.Complete, CookingReason.Finished, -1);
            if (r.Lost > 0) return new CookingStep(CookingStepKind.Blocked, CookingReason.Burnt, -1);
            // With a drop on the ground, the only work is collecting it: walk within 2 units, then
            // pick up once it is pickable or wait.
            if (r.Drop.Length > 0)
            {
                if (!facts.DropPresent) return new CookingStep(CookingStepKind.Blocked, CookingReason.DropMissing, -1);
                if (!facts.DropFits) return new CookingStep(CookingStepKind.Blocked, CookingReason.NoCapacity, -1);
                if (!CookingRules.Finite(facts.DropDistance) || facts.DropDistance < 0) return new CookingStep(CookingStepKind.Blocked, CookingReason.InvalidObservation, -1);
                if (facts.DropDistance > 2f) return new CookingStep(CookingStepKind.Walk, CookingReason.None, -1);
                return new CookingStep(facts.DropPickable ? CookingStepKind.Pickup : CookingStepKind.Wait, CookingReason.None, -1);
            }
            // The machine is worked from within 2.5 units, slightly farther than the drop
            // distance.
            if (facts.Distance > 2.5f) return new CookingStep(CookingStepKind.Walk, CookingReason.None, -1);
            if (!facts.Visible) return new CookingStep(CookingStepKind.Blocked, CookingReason.Invisible, -1);
            // Nothing outstanding: the next item can be loaded.
            if (clear)
            {
                // Held input must exceed the reserved amount, e.g. Held 3 with Reserved 3 blocks
                // as MissingMaterial.
                if (facts.HeldInput < 0 || facts.ReservedInput < 0 || facts.HeldInput <= facts.ReservedInput) return new CookingStep(CookingStepKind.Blocked, CookingReason.MissingMaterial, -1);
                var fuel = FuelNeeded(facts, r.CookSeconds);
                if (fuel.Kind != CookingStepKind.None) return fuel;
                // The first empty slot index becomes the load target; with none free the machine
                // is Full.
                for (int i = 0; i < facts.Slots.Count; i++) if (facts.Slots[i].Empty)
                    return new CookingStep(CookingStepKind.Load, CookingReason.None, i);
                return new CookingStep(CookingStepKind.Blocked, CookingReason.Full, -1);
            }
            // An item is in the slot here, because drop cases have already returned, so the
            // recorded slot must be inside the observed list.
            if (r.Slot < 0 || r.Slot >= facts.Slots.Count) return new CookingStep(CookingStepKind.Blocked, CookingReason.Unverified, -1);
            var slot = facts.Slots[r.Slot];
            // The reported status must agree with Classify on the slot's cook time, so an
            // inconsistent view blocks instead of acting.
            var status = CookingRules.Classify(slot.Seconds, conversion, facts.Spec.CanOvercook);
            if (slot.Status != status) return new CookingStep(CookingStepKind.Blocked, CookingReason.InvalidObservation, -1);
            if (slot.Item == r.BurntItem && slot.Status == CookingSlotStatus.Burnt) return new CookingStep(CookingStepKind.Burnt, CookingReason.Burnt, r.Slot);
            if (slot.Item == r.Output && slot.Status == CookingSlotStatus.Done) return new CookingStep(CookingStepKind.Release, CookingReason.None, r.Slot);
            if (slot.Item != r.Input || slot.Status != CookingSlotStatus.Raw) return new CookingStep(CookingStepKind.Blocked, CookingReason.Unverified, -1);
            // Fuel is needed only for the remaining cook time, e.g. CookSeconds 25 and slot
            // Seconds 10 gives 15; Max keeps it from going negative.
            var step = FuelNeeded(facts, System.Math.Max(0, r.CookSeconds - slot.Seconds));
            if (step.Kind != CookingStepKind.None) return step;
            // The step is Maintain, flagged MissingFire when the station needs a fire that is not
            // lit.
            return new CookingStep(CookingStepKind.Maintain, facts.Spec.RequiresFire && !facts.FireLit ? CookingReason.MissingFire : CookingReason.None, r.Slot);
        }

        /// <summary>
        /// Valid caps FuelLoads at 128, so once that many refuels are recorded and the machine
        /// holds less fuel than required, the job can only stop with Timeout; otherwise
        /// CookingFuelRules.Need decides.
        /// </summary>
        private CookingStep FuelNeeded(CookingFacts facts, double seconds)
        {
            return Record.FuelLoads >= 128 && facts.Spec.UsesFuel && facts.Fuel < CookingFuelRules.Required(seconds, facts.Spec.SecondsPerFuel)
                ? new CookingStep(CookingStepKind.Blocked, CookingReason.Timeout, -1)
                : CookingFuelRules.Need(facts, seconds);
        }

        /// <summary>
        /// Beyond an exact inventory debit and an exact machine change, the reported counts and
        /// machine amounts must equal those stored in the pending operation, and both the inventory
        /// save and the machine acknowledgement must be confirmed.
        /// </summary>
        public bool AcknowledgeFuel(string operation, int before, int after, double machineBefore, double machineAfter, bool inventorySaved, bool machineAcknowledged)
        {
            var r = Record;
            if (!NewOperation(operation, CookingOperationKind.Refuel) || r.FuelItem.Length == 0 || r.FuelLoads >= 128 ||
                !CookingRules.ExactDebit(before, after) || !CookingFuelRules.Exact(machineBefore, machineAfter, r.MaxFuel) ||
                !inventorySaved || !machineAcknowledged || r.Pending.BeforeCount != before || r.Pending.AfterCount != after ||
                r.Pending.MachineBefore != machineBefore || r.Pending.MachineAfter != machineAfter) return false;
            r.FuelLoads++;
            Remember(operation);
            r.Pending = null;
            r.Reason = CookingReason.None;
            return true;
        }
        /// <summary>
        /// Loading is only allowed with nothing outstanding and fewer loaded than requested, and
        /// the item actually placed must be the recipe input; slot below 16 mirrors the range Valid
        /// accepts.
        /// </summary>
        public bool AcknowledgeLoad(string operation, int before, int after, int slot, string actualItem, bool inventorySaved)
        {
            var r = Record;
            if (!NewOperation(operation, CookingOperationKind.Load) || r.Outstanding != 0 || r.Loaded >= r.Requested || slot < 0 || slot >= 16 ||
                !CookingRules.ExactDebit(before, after) || !inventorySaved || actualItem != r.Input) return false;
            r.Loaded++;
            r.Slot = slot;
            Remember(operation);
            r.Pending = null;
            r.Reason = CookingReason.None;
            return true;
        }
        /// <summary>
        /// Moves the item from the slot onto the ground as a drop; exactly one unit must come out
        /// and the slot must read empty.
        /// </summary>
        public bool AcknowledgeRelease(string operation, bool slotEmpty, string nativeDrop, int nativeUnits)
        {
            var r = Record;
            if (!NewOperation(operation, CookingOperationKind.Release) || r.Outstanding != 1 || r.Slot < 0 || !slotEmpty || !CookingRules.Id(nativeDrop) || nativeUnits != 1) return false;
            r.Released++;
            r.Slot = -1;
            r.Drop = nativeDrop;
            Remember(operation);
            r.Pending = null;
            return true;
        }
        /// <summary>
        /// The pickup must name the same drop and add exactly one item; the last one marks the job
        /// Done with reason Finished.
        /// </summary>
        public bool AcknowledgePickup(string operation, string nativeDrop, int before, int after, bool nativeAccepted, bool inventorySaved)
        {
            var r = Record;
            if (!NewOperation(operation, CookingOperationKind.Pickup) || r.Outstanding != 1 || r.Drop.Length == 0 || r.Drop != nativeDrop ||
                !CookingRules.ExactPickup(before, after, 1) || !nativeAccepted || !inventorySaved) return false;
            r.Received++;
            r.Drop = "";
            Remember(operation);
            r.Pending = null;
            if (r.Received == r.Requested)
            {
                r.State = CookingState.Done;
                r.Reason = CookingReason.Finished;
            }
            return true;
        }
        /// <summary>
        /// An id that already has a receipt is refused, so replaying a committed acknowledgement
        /// fails; it must also be the pending operation of the expected kind while the job is
        /// Running.
        /// </summary>
        private bool NewOperation(string operation, CookingOperationKind kind)
        {
            var r = Record;
            return r.State == CookingState.Running && CookingRules.Id(operation) && !r.Receipts.Contains(operation) && r.Pending != null &&
                   r.Pending.Id == operation && r.Pending.Kind == kind;
        }
        /// <summary>
        /// LastOperation and the receipt list are updated together, which Valid requires.
        /// </summary>
        private void Remember(string operation)
        {
            Record.LastOperation = operation;
            Record.Receipts.Add(operation);
        }
        public void Interrupt(CookingReason reason)
        {
            // Done, and a failure as burnt or taken, are final for interrupts. Fail below
            // overrides Done only while a step is still pending.
            if (Record.State == CookingState.Done || Record.State == CookingState.Failed &&
                (Record.Reason == CookingReason.Burnt || Record.Reason == CookingReason.Taken)) return;
            // Any other state, including an earlier Interrupted or another failure, is overwritten
            // here.
            Record.State = CookingState.Interrupted;
            Record.Reason = reason;
        }
        /// <summary>
        /// Outside the Done case, Fail replaces state and reason from any state.
        /// </summary>
        public void Fail(CookingReason reason)
        {
            if (Record.State == CookingState.Done && Record.Pending == null) return;
            Record.State = CookingState.Failed;
            Record.Reason = reason;
        }
        /// <summary>
        /// Counts a burn only while the item sits in the slot; after Lost rises the slot stays
        /// held, which Valid accepts only as Failed with reason Burnt, hence the Fail call.
        /// </summary>
        public void Burnt()
        {
            if (Record.State != CookingState.Running || Record.Outstanding != 1 || Record.Drop.Length > 0) return;
            Record.Lost++;
            Fail(CookingReason.Burnt);
        }
        /// <summary>
        /// Works whether the item was in the slot or on the ground, clearing both so the one
        /// outstanding item becomes a loss.
        /// </summary>
        public bool Taken()
        {
            var r = Record;
            if (r.State != CookingState.Running || r.Pending != null || r.Outstanding != 1) return false;
            r.Lost++;
            r.Slot = -1;
            r.Drop = "";
            Fail(CookingReason.Taken);
            return true;
        }
        /// <summary>
        /// Clears the burnt leftover slot once the machine reports it empty, which leaves the
        /// record with nothing in flight.
        /// </summary>
        public bool AcknowledgeBurntRemoval(bool nativeSlotEmpty)
        {
            if (!nativeSlotEmpty || Record.State != CookingState.Failed || Record.Reason != CookingReason.Burnt || Record.Lost < 1 ||
                Record.Slot < 0 || Record.Outstanding != 0 || Record.Drop.Length > 0 || Record.Pending != null) return false;
            Record.Slot = -1;
            return true;
        }
        /// <summary>
        /// A job that lost an item or still has a pending operation cannot resume.
        /// </summary>
        public bool Resume()
        {
            if (Record.State != CookingState.Interrupted || Record.Pending != null || Record.Lost > 0) return false;
            Record.State = CookingState.Running;
            Record.Reason = CookingReason.None;
            return true;
        }

        /// <summary>
        /// Reads only; slot is set solely for LoadDone. Held means the evidence does not decide the
        /// outcome, and the caller must keep the operation pending.
        /// </summary>
        public static CookingRecoveryVerdict Judge(CookingRecord record, CookingRecoveryFacts facts, out int slot)
        {
            slot = -1; var r = record; var op = r != null ? r.Pending : null;
            if (r == null || op == null || facts == null || r.State == CookingState.Done) return CookingRecoveryVerdict.Held;
            switch (op.Kind)
            {
                case CookingOperationKind.Load:
                    // A pending load is only judged from a clean state with nothing outstanding,
                    // no slot and no drop.
                    if (r.Outstanding != 0 || r.Slot != -1 || r.Drop.Length != 0) return CookingRecoveryVerdict.Held;
                    if (facts.InventoryBefore) return CookingRecoveryVerdict.Nothing;
                    // Otherwise the inventory must show exactly one item debited from the pending
                    // BeforeCount and the machine must have been observed.
                    if (!facts.InventoryAfter || !CookingRules.ExactDebit(op.BeforeCount, facts.Count) || !facts.MachineObserved || facts.Slots == null || facts.Slots.Count == 0)
                        return CookingRecoveryVerdict.Held;
                    // Exactly one occupied slot is accepted, holding input, output or burnt item,
                    // because the item may have cooked since it was loaded.
                    var occupied = 0;
                    var found = -1;
                    foreach (var view in facts.Slots)
                    {
                        if (!view.Valid) return CookingRecoveryVerdict.Held;
                        if (!view.Empty) { occupied++; found = view.Index; }
                    }
                    // No occupied slot despite the debit gives LoadLost.
                    if (occupied == 0) return CookingRecoveryVerdict.LoadLost;
                    if (occupied != 1 || found < 0 || found >= facts.Slots.Count) return CookingRecoveryVerdict.Held;
                    var item = facts.Slots[found].Item;
                    if (item != r.Input && item != r.Output && (r.BurntItem.Length <= 0 || item != r.BurntItem)) return CookingRecoveryVerdict.Held;
                    slot = found; return CookingRecoveryVerdict.LoadDone;
                case CookingOperationKind.Refuel:
                    if (facts.InventoryBefore) return CookingRecoveryVerdict.Nothing;
                    if (!facts.InventoryAfter || r.FuelItem.Length == 0 || !CookingRules.ExactDebit(op.BeforeCount, facts.Count) || !facts.MachineObserved ||
                        !CookingRules.Finite(facts.Fuel) || facts.Fuel < 0 || facts.Fuel > r.MaxFuel) return CookingRecoveryVerdict.Held;
                    // The machine must have gained more than 0.001 over its recorded amount, e.g.
                    // 3 before and 3.0005 now gives RefuelLost.
                    return facts.Fuel > op.MachineBefore + 0.001 ? CookingRecoveryVerdict.RefuelDone : CookingRecoveryVerdict.RefuelLost;
                case CookingOperationKind.Release:
                    if (r.Outstanding != 1 || r.Slot < 0 || r.Drop.Length != 0 || !facts.MachineObserved || facts.Slots == null || r.Slot >= facts.Slots.Count || !facts.Slots[r.Slot].Valid)
                        return CookingRecoveryVerdict.Held;
                    // An empty slot means the item left without a recorded drop, so the release is
                    // counted as a loss; a still occupied slot means it did not happen.
                    return facts.Slots[r.Slot].Empty ? CookingRecoveryVerdict.ReleaseLost : CookingRecoveryVerdict.Nothing;
                case CookingOperationKind.Pickup:
                    if (r.Outstanding != 1 || r.Drop.Length == 0 || r.Slot != -1) return CookingRecoveryVerdict.Held;
                    // With the inventory flag set, a drop that is neither seen nor known gone
                    // cannot be judged.
                    if (facts.InventoryBefore)
                        return !facts.DropPresent && !facts.DropGone ? CookingRecoveryVerdict.Held : CookingRecoveryVerdict.Nothing;
                    return facts.InventoryAfter && facts.DropGone && !facts.DropPresent && CookingRules.ExactPickup(op.BeforeCount, facts.Count, 1)
                        ? CookingRecoveryVerdict.PickupDone : CookingRecoveryVerdict.Held;
                default:
                    return CookingRecoveryVerdict.Held;
            }
        }

        public bool Recover(CookingRecoveryFacts facts, out CookingRecoveryVerdict verdict)
        {
            // With nothing pending there is nothing to recover and the call succeeds with verdict
            // Held.
            var r = Record; var op = r.Pending; verdict = CookingRecoveryVerdict.Held;
            if (op == null) return true;
            int slot; verdict = Judge(r, facts, out slot);
            if (verdict == CookingRecoveryVerdict.Held) return false;
            // Every field the switch or the state update may change is captured, so an invalid
            // result can be undone.
            var oldLoaded = r.Loaded; var oldSlot = r.Slot; var oldReceived = r.Received; var oldLost = r.Lost;
            var oldFuel = r.FuelLoads; var oldReceipts = r.Receipts.Count; var oldDrop = r.Drop; var oldOperation = r.LastOperation; var oldState = r.State; var oldReason = r.Reason;
            // LoadLost, RefuelLost and Nothing change no counters; they only clear Pending and
            // adjust the state below.
            switch (verdict)
            {
                case CookingRecoveryVerdict.LoadDone: r.Loaded++; r.Slot = slot; Remember(op.Id); break;
                case CookingRecoveryVerdict.RefuelDone: r.FuelLoads++; Remember(op.Id); break;
                case CookingRecoveryVerdict.ReleaseLost: r.Lost++; r.Slot = -1; break;
                case CookingRecoveryVerdict.PickupDone: r.Received++; r.Drop = ""; Remember(op.Id); break;
            }
            r.Pending = null;
            // ReleaseLost fails as Taken, the final pickup finishes, and a Running, Interrupted or
            // Unverified-failed job becomes Interrupted with reason Reloaded; other failures keep
            // their state.
            if (verdict == CookingRecoveryVerdict.ReleaseLost) { r.State = CookingState.Failed; r.Reason = CookingReason.Taken; }
            else if (verdict == CookingRecoveryVerdict.PickupDone && r.Received == r.Requested) { r.State = CookingState.Done; r.Reason = CookingReason.Finished; }
            else if (r.State == CookingState.Running || r.State == CookingState.Interrupted || r.State == CookingState.Failed && r.Reason == CookingReason.Unverified) { r.State = CookingState.Interrupted; r.Reason = CookingReason.Reloaded; }
            if (r.Valid) return true;
            // Rollback restores the fields, trims receipts added above, and puts the operation
            // back as pending.
            r.Loaded = oldLoaded; r.Slot = oldSlot; r.Received = oldReceived; r.Lost = oldLost;
            r.FuelLoads = oldFuel; r.Drop = oldDrop; r.State = oldState; r.Reason = oldReason;
            r.LastOperation = oldOperation; while (r.Receipts.Count > oldReceipts) r.Receipts.RemoveAt(r.Receipts.Count - 1);
            r.Pending = op; verdict = CookingRecoveryVerdict.Held;
            return false;
        }

        /// <summary>
        /// Drops the pending operation without judging it, leaving counts unchanged; a Running or
        /// Unverified-failed job becomes Interrupted as Cancelled, restored if the record turns
        /// invalid.
        /// </summary>
        public bool WriteOff()
        {
            var r = Record; var op = r.Pending;
            if (op == null || r.State == CookingState.Done) return false;
            var oldState = r.State; var oldReason = r.Reason;
            r.Pending = null;
            if (r.State != CookingState.Failed || r.Reason == CookingReason.Unverified)
            {
                r.State = CookingState.Interrupted; r.Reason = CookingReason.Cancelled;
            }
            if (r.Valid) return true;
            r.State = oldState; r.Reason = oldReason; r.Pending = op;
            return false;
        }
    }
}
