/*
 * Runs one companion's job at a processing station as a resumable state machine. Supply gathers
 * input and fuel through chest transfers. Approach and Load walk to the station and load it. Wait
 * lets it process, Collect picks up the drops it spawned, and Handover can deposit the result
 * before Done. Every world effect goes through IStationProcessingPort, and the record is saved
 * after phase changes. A reload therefore leaves it Suspended, and Resume reconciles any
 * half-finished transfer or pickup before continuing. Step is called each tick and returns an
 * action for the caller. Failures go through Stop, which suspends rather than cancels. Receipts
 * journal every spent input and fuel, take, deposit and pickup.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class StationProcessingSession
{
    /// <summary>
    /// Seconds spent approaching without getting at least 0.4 closer than approachBest. Past 24 the
    /// approach stops. Like the other two timers, it is held only in this session, not in the
    /// record.
    /// </summary>
    private float approachTime;
    /// <summary>
    /// Closest station distance seen in the current approach. It starts at infinity so that the
    /// first reading counts as progress.
    /// </summary>
    private float approachBest = float.PositiveInfinity;
    /// <summary>
    /// Seconds spent in Collect since entering it or since the last successful pickup. It drives
    /// the 12-second give-up when no outputs remain open.
    /// </summary>
    private float collectWait;

    /// <summary>
    /// Rejects any record that StationProcessingRules.Valid refuses. The record is kept by
    /// reference and changed in place by every method.
    /// </summary>
    public StationProcessingSession(StationProcessingRecord record)
    {
        if (!StationProcessingRules.Valid(record))
        {
            throw new ArgumentException("Invalid station processing record", nameof(record));
        }
        Record = record;
    }

    public StationProcessingRecord Record { get; }

    /// <summary>
    /// Resumes only a Suspended record when the port is authorized and enabled. Any pending
    /// transfer and pickup are reconciled first. Their results are not checked here, but if the
    /// record is still Held afterwards, the resume is refused. Both time budgets restart, so a
    /// resumed job gets fresh 1800 s active and 1200 s wait allowances. The return value is the
    /// save result, and the in-memory phase has already changed even when the save fails.
    /// </summary>
    public bool Resume(IStationProcessingPort port)
    {
        if (Record.Phase != StationProcessingPhase.Suspended || !port.Authorized || !port.Enabled)
        {
            return false;
        }
        if (Record.Transfer.Length > 0)
        {
            ReconcileTransfer(port);
        }
        if (Record.PendingPickup.Length > 0)
        {
            ReconcilePickup(port);
        }
        if (Record.Held)
        {
            return false;
        }
        Record.Phase = Record.ResumePhase;
        // Maps the resumed phase onto the smelt phase: Wait becomes Waiting, Collect becomes
        // Collecting, and every other phase becomes Going.
        Record.Smelt.Phase = Record.Phase == StationProcessingPhase.Wait ? SmeltPhase.Waiting : Record.Phase == StationProcessingPhase.Collect ? SmeltPhase.Collecting : SmeltPhase.Going;
        Record.Smelt.Reason = SmeltReason.Ok;
        approachTime = 0f;
        approachBest = float.PositiveInfinity;
        collectWait = 0f;
        Record.ActiveSeconds = 0;
        Record.WaitSeconds = 0;
        return port.SaveState(Record);
    }

    /// <summary>
    /// Disarms the gate even for an inactive record. An active record stores its phase in
    /// ResumePhase and is marked Suspended with the given reason. A running transfer is aborted on
    /// the port but its fields are kept, so ReconcileTransfer can settle it on Resume. The save
    /// result is ignored.
    /// </summary>
    public void Interrupt(IStationProcessingPort port, SmeltReason why = SmeltReason.Command)
    {
        port.Gate.Disarm();
        if (!Record.Active)
        {
            return;
        }
        Record.ResumePhase = Record.Phase;
        Record.Phase = StationProcessingPhase.Suspended;
        Record.Smelt.Phase = SmeltPhase.Suspended;
        Record.Smelt.Reason = why;
        if (Record.Transfer.Length > 0)
        {
            port.AbortTransfer(Record.Transfer);
        }
        port.SaveState(Record);
    }

    /// <summary>
    /// A reload is handled as an ordinary suspension with reason Reloaded, so it resumes the same
    /// way as any interrupt.
    /// </summary>
    public void Reload(IStationProcessingPort port) => Interrupt(port, SmeltReason.Reloaded);

    /// <summary>
    /// A record that is already terminal returns true without saving. A suspended record keeps the
    /// ResumePhase it already had, while an active one records its current phase. An in-flight
    /// transfer is aborted but stays recorded, so Settle can reconcile it later.
    /// </summary>
    public bool Cancel(IStationProcessingPort port)
    {
        port.Gate.Disarm();
        if (Record.Terminal)
        {
            return true;
        }
        if (Record.Active)
        {
            Record.ResumePhase = Record.Phase;
        }
        Record.Phase = StationProcessingPhase.Cancelled;
        Record.Smelt.Phase = SmeltPhase.Cancelled;
        Record.Smelt.Reason = SmeltReason.Command;
        if (Record.Transfer.Length > 0)
        {
            port.AbortTransfer(Record.Transfer);
        }
        return port.SaveState(Record);
    }

    /// <summary>
    /// Registers a drop the station spawned, so Collect will later accept it. It rejects a terminal
    /// record and more than 48 outputs. It also rejects a bad identity, the wrong input, or units
    /// outside 1..24. A spawn time that is non-finite, negative, or more than 2 s before the first
    /// load is refused. So are a duplicate key and any total above Loaded: with Loaded 10 and
    /// outputs summing 8, units 3 gives 11 and is refused. If the save fails, the add is undone so
    /// memory matches what was stored.
    /// </summary>
    public bool ObserveOutput(IStationProcessingPort port, string identity, string input, int units, double spawned)
    {
        StationProcessingRecord record = Record;
        SmeltRecord smelt = record.Smelt;
        if (record.Terminal || record.Outputs.Count >= 48 || !StationProcessingRules.WorldKey(identity) || input != smelt.Ore || units < 1 || units > 24 ||
            !StationProcessingRules.Finite(spawned) || spawned < 0 || smelt.FirstLoadSeconds <= 0 || spawned + 2 < smelt.FirstLoadSeconds ||
            record.Outputs.Any(o => o.Key == identity) || record.Outputs.Sum(o => (long)o.Units) + units > smelt.Loaded)
        {
            return false;
        }
        var output = new StationProcessingOutput { Key = identity, Units = units, SpawnSeconds = spawned };
        record.Outputs.Add(output);
        if (port.SaveState(record)) return true;
        record.Outputs.Remove(output);
        return false;
    }

    /// <summary>
    /// Settles a transfer interrupted mid-flight. If the port reports it absent, it is cleared only
    /// when no foreign inventory use is going on. The companion's held count and the chest count
    /// must also still equal the snapshots taken before it was queued, meaning nothing moved.
    /// Otherwise the transfer must exist, match and not be pending. An unfinished one is aborted
    /// and read again, and must have ended. PollTransfer then checks the counts and writes
    /// receipts, and success means the transfer fields were cleared.
    /// </summary>
    public bool ReconcileTransfer(IStationProcessingPort port)
    {
        StationProcessingRecord record = Record;
        if (record.Transfer.Length == 0) return true;
        StationProcessingTransfer fact = port.ReadTransfer(record);
        if (fact.Absent)
        {
            if (port.ForeignBusy || port.Held(record.TransferItem) != record.NpcBefore || port.ChestUnits(record.Chest, record.TransferItem) != record.ChestBefore)
            {
                return false;
            }
            ClearTransfer();
            return port.SaveState(record);
        }
        if (!fact.Exists || !fact.Matches || fact.Pending)
        {
            return false;
        }
        if (!fact.Ended)
        {
            port.AbortTransfer(record.Transfer);
            fact = port.ReadTransfer(record);
            if (!fact.Exists || !fact.Matches || fact.Pending || !fact.Ended)
            {
                return false;
            }
        }
        if (port.ForeignBusy)
        {
            return false;
        }
        PollTransfer(port);
        return record.Transfer.Length == 0;
    }

    /// <summary>
    /// Resolves a pickup that was journaled before the pickup call ran. It needs the open output
    /// with the pending key and the same unit count.
    /// </summary>
    public bool ReconcilePickup(IStationProcessingPort port)
    {
        StationProcessingRecord record = Record;
        if (record.PendingPickup.Length == 0)
        {
            return true;
        }
        // A pickup marked unverified changed counts in a way nothing explains, so it is left for
        // Settle.
        if (record.UnverifiedPickup || port.ForeignBusy)
        {
            return false;
        }
        StationProcessingOutput output = record.Outputs.FirstOrDefault(o => o.Key == record.PendingPickup && !o.Picked && !o.Gone && o.Units == record.PendingPickupUnits);
        if (output == null)
        {
            return false;
        }
        int count = port.CountOutput(record.Smelt.Output);
        StationProcessingDropState state = port.DropState(output.Key);
        // With PickupBefore 20 and 5 units, a count of 25 and a missing drop means the pickup
        // happened, so it is credited with a receipt. This needs room for the receipt and a
        // successful PersistLive.
        if (count == record.PickupBefore + output.Units && state == StationProcessingDropState.Missing)
        {
            if (record.Receipts.Count >= 128 || !port.PersistLive())
            {
                return false;
            }
            output.Picked = true;
            record.Smelt.Received += output.Units;
            record.Smelt.Pickups++;
            AddReceipt(StationProcessingReceiptKind.Pickup, Guid.NewGuid().ToString("N"), record.Smelt.Output, output.Units, record.Smelt.SmelterKey, output.Key);
        }
        else if (count != record.PickupBefore || state == StationProcessingDropState.Missing)
        {
            if (count == record.PickupBefore)
            {
                output.Gone = true;
                record.Smelt.Lost += output.Units;
            }
            else
            {
                return false;
            }
        }
        record.PendingPickup = "";
        record.PendingPickupUnits = record.PickupBefore = 0;
        return port.SaveState(record);
    }

    /// <summary>
    /// Works only on terminal records. It force-closes a leftover transfer or pickup when
    /// reconciliation fails but the port is quiet. It then clears the unverified flags and returns
    /// true only if the save succeeds and the record is not Held.
    /// </summary>
    public bool Settle(IStationProcessingPort port)
    {
        StationProcessingRecord record = Record;
        if (!record.Terminal)
        {
            return false;
        }
        if (record.Transfer.Length > 0 && !ReconcileTransfer(port))
        {
            StationProcessingTransfer fact = port.ReadTransfer(record);
            // The transfer is dropped only when it is not pending, not still running and not in an
            // unknown state, and foreign inventory is idle. That covers a transfer that has ended
            // or is reported absent.
            if (fact.Pending || fact.Exists && !fact.Ended || !fact.Exists && !fact.Absent || port.ForeignBusy) return false;
            ClearTransfer();
        }
        if (record.PendingPickup.Length > 0 && !ReconcilePickup(port))
        {
            if (port.ForeignBusy || !port.PersistLive()) return false;
            ClearPickup();
        }
        // Each Pickup receipt with no source gets a matching synthetic output, already picked, so
        // receipts and outputs line up for validation.
        if (record.UnverifiedPickup || record.UnverifiedLoad)
        {
            bool oldPick = record.UnverifiedPickup, oldLoad = record.UnverifiedLoad;
            var added = new System.Collections.Generic.List<StationProcessingOutput>();
            var changed = new System.Collections.Generic.List<StationProcessingReceipt>();
            int n = 0;
            foreach (StationProcessingReceipt receipt in record.Receipts)
            {
                if (receipt.Kind == StationProcessingReceiptKind.Pickup && receipt.Source.Length == 0)
                {
                    // Keys are numbered in receipt order: the first sourceless pickup becomes
                    // "1:1", the second "1:2".
                    receipt.Source = "1:" + (++n).ToString(CultureInfo.InvariantCulture);
                    var output = new StationProcessingOutput { Key = receipt.Source, Units = receipt.Units, Picked = true };
                    record.Outputs.Add(output);
                    added.Add(output);
                    changed.Add(receipt);
                }
            }
            record.UnverifiedPickup = record.UnverifiedLoad = false;
            // If the record still fails validation, this block's added outputs, receipt sources
            // and flags are rolled back before refusing.
            if (!StationProcessingRules.Valid(record))
            {
                record.UnverifiedPickup = oldPick;
                record.UnverifiedLoad = oldLoad;
                foreach (StationProcessingOutput output in added)
                {
                    record.Outputs.Remove(output);
                }
                foreach (StationProcessingReceipt receipt in changed)
                {
                    receipt.Source = "";
                }
                return false;
            }
        }
        return port.SaveState(record) && !record.Held;
    }

    /// <summary>
    /// An empty Transfer string is what every other method reads as "no transfer in flight".
    /// </summary>
    private void ClearTransfer()
    {
        Record.Transfer = Record.Chest = Record.TransferItem = "";
        Record.TransferUnits = Record.NpcBefore = Record.ChestBefore = 0;
    }

    /// <summary>
    /// The finally block disarms the gate after every tick, whichever path returns or throws. The
    /// gate is meant to be armed only during one pickup attempt.
    /// </summary>
    public StationProcessingStep Step(IStationProcessingPort port, float dt)
    {
        try { return StepCore(port, dt); }
        finally { port.Gate.Disarm(); }
    }

    /// <summary>
    /// The order of checks matters. Inactive records report Finished or Blocked, and a bad dt stops
    /// the job. Lost authorization suspends it, and a threat makes it wait. An in-flight transfer
    /// is polled before the Held and Busy checks. Only then is the station read and the phase run.
    /// The step's index is -1 except when walking to a drop.
    /// </summary>
    private StationProcessingStep StepCore(IStationProcessingPort port, float dt)
    {
        StationProcessingRecord record = Record;
        SmeltRecord smelt = record.Smelt;
        if (!record.Active)
        {
            return new StationProcessingStep(record.Phase == StationProcessingPhase.Done ? StationProcessingAction.Finished : StationProcessingAction.Blocked, smelt.Reason, -1);
        }
        // dt must be a finite number of seconds in 0..1. A larger tick ends the job as a
        // time-budget failure.
        if (!StationProcessingRules.Finite(dt) || dt < 0 || dt > 1)
        {
            return Stop(port, SmeltReason.TimeBudget);
        }
        if (!port.Enabled || !port.Authorized)
        {
            Interrupt(port, SmeltReason.CommanderAway);
            return new StationProcessingStep(StationProcessingAction.Blocked, smelt.Reason, -1);
        }
        // Returning before ActiveSeconds is increased means time spent in combat does not use up
        // the 1800 s budget.
        if (port.Threat)
        {
            return new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.CombatPriority, -1);
        }
        if (record.Transfer.Length > 0)
        {
            record.ActiveSeconds += dt;
            // For example, ActiveSeconds 1799.5 plus a dt of 0.6 gives 1800.1, which stops the
            // job.
            return record.ActiveSeconds <= 1800 ? PollTransfer(port) : Stop(port, SmeltReason.TimeBudget);
        }
        if (record.Held)
        {
            return new StationProcessingStep(StationProcessingAction.Blocked, SmeltReason.JournalHeld, -1);
        }
        if (port.Busy)
        {
            return new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.InventoryBusy, -1);
        }
        record.ActiveSeconds += dt;
        if (record.ActiveSeconds > 1800)
        {
            return Stop(port, SmeltReason.TimeBudget);
        }
        // Handover needs no station reading because it only moves finished output into a chest.
        if (record.Phase == StationProcessingPhase.Handover)
        {
            return Handover(port);
        }
        StationProcessingFacts station = port.ReadStation();
        if (!station.Found)
        {
            return Stop(port, SmeltReason.SmelterLost);
        }
        // The station must support this input and output pair and give a valid observation. Its
        // wind flag must match the record, and its distance must be finite and non-negative.
        if (!StationProcessingRules.Supports(station.Spec, smelt.Ore, smelt.Output) || !station.Observation.Valid ||
            station.Spec.PoweredByWind != record.Wind || !StationProcessingRules.Finite(station.Distance) || station.Distance < 0)
        {
            return Stop(port, SmeltReason.SmelterUnsupported);
        }
        if (!station.Allowed)
        {
            return Stop(port, SmeltReason.SmelterForbidden);
        }
        if (!station.Owner)
        {
            return new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.SmelterNotOwned, -1);
        }
        if (!station.Roof)
        {
            return Stop(port, SmeltReason.SmelterRoof);
        }
        // Smoke holds every phase except Wait. In Wait it only changes the reason reported while
        // input is still queued.
        if (station.Smoke && record.Phase != StationProcessingPhase.Wait)
        {
            return new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.SmelterBlocked, -1);
        }
        if (!StationProcessingRules.Finite(station.WindPower) || station.WindPower < 0 || station.WindPower > 1)
        {
            return Stop(port, SmeltReason.SmelterUnsupported);
        }
        SmelterSpec spec = StationProcessingRules.TransactionSpec(station.Spec);
        switch (record.Phase)
        {
            case StationProcessingPhase.Supply:
                // Supply requires an empty station, so leftover queued or processed items stop the
                // job as SmelterFull.
                if (station.Observation.Queued != 0 || station.Observation.Processed != 0)
                {
                    return Stop(port, SmeltReason.SmelterFull);
                }
                // The portion is sized for what is still wanted, Requested minus Received.
                int portion = StationProcessingRules.Portion(station.Spec, station.Observation, smelt.Ore, smelt.Requested - smelt.Received);
                if (portion == 0)
                {
                    return Stop(port, SmeltReason.SmelterFull);
                }
                // Only unprotected carried units count. With portion 10, 7 held and 2 protected,
                // oreNeed is 5, so 5 more are taken from a chest. The phase stays Supply, so the
                // check runs again once the transfer clears.
                int oreNeed = Math.Max(0, port.Held(smelt.Ore) - port.Protected(smelt.Ore));
                if (oreNeed < portion)
                {
                    return BeginTransfer(port, smelt.Ore, portion - oreNeed, true);
                }
                int fuelNeed = SmeltRules.FuelNeeded(spec, portion, station.Observation.Fuel);
                int fuelNpc = spec.UsesFuel ? Math.Max(0, port.Held(spec.FuelItem) - port.Protected(spec.FuelItem)) : 0;
                if (fuelNeed > fuelNpc)
                {
                    return BeginTransfer(port, spec.FuelItem, fuelNeed - fuelNpc, true);
                }
                record.Phase = StationProcessingPhase.Approach;
                return port.SaveState(record) ? new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.Ok, -1) : Stop(port, SmeltReason.NotSaved);

            case StationProcessingPhase.Approach:
            case StationProcessingPhase.Load:
                if (station.Distance > 2.5f)
                {
                    // Only a gain of more than 0.4 resets the stall timer. From a best of 10, a
                    // reading of 9.7 adds to approachTime, while 9.5 becomes the new best.
                    if (station.Distance < approachBest - 0.4f)
                    {
                        approachBest = station.Distance;
                        approachTime = 0;
                    }
                    else
                    {
                        approachTime += dt;
                    }
                    if (approachTime > 24f)
                    {
                        // Past 24 s without progress, a known route means the approach stalled,
                        // and no route means the station is unreachable.
                        return Stop(port, station.Route ? SmeltReason.ApproachStalled : SmeltReason.Unreachable);
                    }
                    return new StationProcessingStep(station.Route ? StationProcessingAction.WalkStation : StationProcessingAction.Wait, station.Route ? SmeltReason.Ok : SmeltReason.Unreachable, -1);
                }
                if (station.Observation.Queued != 0 || station.Observation.Processed != 0)
                {
                    return Stop(port, SmeltReason.SmelterFull);
                }
                // The plan is recomputed from live held, protected and station counts at the
                // moment of loading rather than reusing the Supply figures.
                SmeltLoadPlan plan = SmeltRules.PlanLoad(spec, station.Observation, smelt.Ore, smelt.Requested - smelt.Received, port.Held(smelt.Ore), port.Protected(smelt.Ore), spec.UsesFuel ? port.Held(spec.FuelItem) : 0, spec.UsesFuel ? port.Protected(spec.FuelItem) : 0, 1, 1200f);
                if (!plan.Ok)
                {
                    return Stop(port, plan.Refusal);
                }
                // Leaves room for both the input and fuel receipts below the cap of 128: at 126
                // receipts, the two additions reach exactly 128.
                if (record.Receipts.Count > 126)
                {
                    return Stop(port, SmeltReason.JournalHeld);
                }
                SmeltLoadOutcome loaded = SmeltLoader.Load(port, smelt, plan, spec);
                if (!loaded.Ok)
                {
                    return Stop(port, loaded.Reason);
                }
                // Input and fuel receipts share one operation id, which ties both to the same
                // load.
                string operation = Guid.NewGuid().ToString("N");
                AddReceipt(StationProcessingReceiptKind.InputSpent, operation, smelt.Ore, loaded.Ore, smelt.SmelterKey);
                if (loaded.Fuel > 0)
                {
                    AddReceipt(StationProcessingReceiptKind.FuelSpent, operation, spec.FuelItem, loaded.Fuel, smelt.SmelterKey);
                }
                record.Phase = StationProcessingPhase.Wait;
                smelt.Phase = SmeltPhase.Waiting;
                return port.SaveState(record) ? new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.Ok, -1) : Stop(port, SmeltReason.NotSaved);

            case StationProcessingPhase.Wait:
                record.WaitSeconds += dt;
                // WaitSeconds is not reset on entering Collect, so this 1200 s budget covers Wait
                // and Collect together.
                if (record.WaitSeconds > 1200)
                {
                    return Stop(port, SmeltReason.WaitBudget);
                }
                // More queued plus processed than Expected means the station holds something this
                // job did not load. The long sum avoids int overflow.
                if ((long)station.Observation.Queued + station.Observation.Processed > smelt.Expected)
                {
                    return Stop(port, SmeltReason.LoadFailed);
                }
                if (station.Observation.Queued > 0)
                {
                    return new StationProcessingStep(StationProcessingAction.Wait, station.Smoke ? SmeltReason.SmelterBlocked : SmeltReason.Ok, -1);
                }
                if (station.Observation.Processed > 0)
                {
                    // Processed items are still inside, so the station is asked to empty on every
                    // tick until none remain.
                    return port.SendEmpty() ? new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.Ok, -1) : Stop(port, SmeltReason.SmelterNotOwned);
                }
                record.Phase = StationProcessingPhase.Collect;
                smelt.Phase = SmeltPhase.Collecting;
                collectWait = 0;
                return port.SaveState(record) ? new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.Ok, -1) : Stop(port, SmeltReason.NotSaved);

            case StationProcessingPhase.Collect:
                // With nothing expected, the job loops back to Supply while Received is short of
                // Requested, with fresh approach and wait timers. Otherwise it moves to Handover
                // in the same tick.
                if (smelt.Expected == 0)
                {
                    if (smelt.Received < smelt.Requested)
                    {
                        record.Phase = StationProcessingPhase.Supply;
                        record.WaitSeconds = 0;
                        approachTime = 0f;
                        approachBest = float.PositiveInfinity;
                        smelt.Phase = SmeltPhase.Going;
                        return port.SaveState(record) ? new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.Ok, -1) : Stop(port, SmeltReason.NotSaved);
                    }
                    record.Phase = StationProcessingPhase.Handover;
                    return port.SaveState(record) ? Handover(port) : Stop(port, SmeltReason.NotSaved);
                }
                // A change in vanished outputs is saved on its own tick before any pickup is
                // tried.
                if (MarkGone(port))
                {
                    return port.SaveState(record) ? new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.Ok, -1) : Stop(port, SmeltReason.NotSaved);
                }
                int count = port.DropCount(smelt.Output);
                if (count < 0 || count > 256)
                {
                    return Stop(port, SmeltReason.OutputMissing);
                }
                // Only drops registered by ObserveOutput, still open, pickable, and with matching
                // units are considered. The first such drop in the port's order is handled.
                for (int index = 0; index < count; index++)
                {
                    string identity = port.DropIdentity(index);
                    StationProcessingOutput output = record.Outputs.FirstOrDefault(o => o.Key == identity && !o.Picked && !o.Gone);
                    if (output == null)
                    {
                        continue;
                    }
                    SmeltDropFact drop = port.Drop(index);
                    if (!drop.Pickable || drop.Units != output.Units || drop.Units > smelt.Expected)
                    {
                        continue;
                    }
                    if (!drop.Fits)
                    {
                        return Stop(port, SmeltReason.NoRoom);
                    }
                    if (drop.Distance > 1.8f)
                    {
                        return new StationProcessingStep(drop.RouteReady ? StationProcessingAction.WalkDrop : StationProcessingAction.Wait, drop.RouteReady ? SmeltReason.Ok : SmeltReason.Unreachable, index);
                    }
                    if (smelt.Pickups >= 24 || record.Receipts.Count >= 128)
                    {
                        return Stop(port, SmeltReason.TripBudget);
                    }
                    // The pending key, units and prior count are saved before the pickup call. A
                    // reload in between can then be resolved by ReconcilePickup from PickupBefore.
                    int before = port.CountOutput(smelt.Output);
                    record.PendingPickup = identity;
                    record.PendingPickupUnits = drop.Units;
                    record.PickupBefore = before;
                    port.Gate.ArmPickup(identity, drop.Units);
                    if (!port.SaveState(record))
                    {
                        ClearPickup();
                        return Stop(port, SmeltReason.NotSaved);
                    }
                    SmeltLoader.PickupOutcome picked = SmeltLoader.Pickup(port, smelt, drop);
                    port.Gate.Disarm();
                    // If the count moved although the pickup was not counted, the pending fields
                    // stay and the pickup is flagged unverified. Otherwise nothing happened and
                    // the pending fields are cleared.
                    if (!picked.Counted)
                    {
                        if (port.CountOutput(smelt.Output) != before)
                        {
                            record.UnverifiedPickup = true;
                        }
                        else
                        {
                            ClearPickup();
                        }
                        port.SaveState(record);
                        return Stop(port, SmeltReason.PickupFailed);
                    }
                    // Picked but not saved: the pending fields stay so ReconcilePickup can settle
                    // the pickup later.
                    if (!picked.Saved)
                    {
                        return Stop(port, SmeltReason.NotSaved);
                    }
                    output.Picked = true;
                    ClearPickup();
                    smelt.Received += picked.Units;
                    smelt.Pickups++;
                    AddReceipt(StationProcessingReceiptKind.Pickup, Guid.NewGuid().ToString("N"), smelt.Output, picked.Units, smelt.SmelterKey, identity);
                    if (!port.SaveState(record))
                    {
                        return Stop(port, SmeltReason.NotSaved);
                    }
                    collectWait = 0;
                    return new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.Ok, -1);
                }
                record.WaitSeconds += dt;
                collectWait += dt;
                // Nothing was pickable this tick. With no open outputs left, the job gives up
                // after 12 s; otherwise the shared 1200 s wait budget applies.
                if (!record.Outputs.Any(o => !o.Picked && !o.Gone) && collectWait > 12f)
                {
                    return Stop(port, SmeltReason.OutputMissing);
                }
                return record.WaitSeconds <= 1200 ? new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.Ok, -1) : Stop(port, SmeltReason.OutputMissing);

            // Any other phase ends with reason Command.
            default:
                return Stop(port, SmeltReason.Command);
        }
    }

    /// <summary>
    /// Marks open outputs whose drop is missing as lost. The pending pickup is skipped, because its
    /// disappearance may be our own pickup, which ReconcilePickup decides.
    /// </summary>
    private bool MarkGone(IStationProcessingPort port)
    {
        bool changed = false;
        foreach (StationProcessingOutput output in Record.Outputs)
        {
            if (!output.Picked && !output.Gone && output.Key != Record.PendingPickup && port.DropState(output.Key) == StationProcessingDropState.Missing)
            {
                output.Gone = true;
                Record.Smelt.Lost += output.Units;
                changed = true;
            }
        }
        return changed;
    }

    private void ClearPickup()
    {
        Record.PendingPickup = "";
        Record.PendingPickupUnits = Record.PickupBefore = 0;
    }

    /// <summary>
    /// A short result ends as Partial. When delivery is wanted, the undelivered remainder is
    /// deposited: 30 received and 12 delivered gives a deposit of 18. Each finished transfer raises
    /// Delivered, and this runs again on later ticks until nothing remains.
    /// </summary>
    private StationProcessingStep Handover(IStationProcessingPort port)
    {
        if (Record.Smelt.Received < Record.Smelt.Requested)
        {
            return Stop(port, SmeltReason.Partial);
        }
        if (Record.Deliver && Record.Delivered < Record.Smelt.Received)
        {
            return BeginTransfer(port, Record.Smelt.Output, Record.Smelt.Received - Record.Delivered, false);
        }
        Record.Phase = StationProcessingPhase.Done;
        Record.Smelt.Phase = SmeltPhase.Done;
        Record.Smelt.Reason = SmeltReason.Finished;
        return port.SaveState(Record) ? new StationProcessingStep(StationProcessingAction.Finished, SmeltReason.Finished, -1) : Stop(port, SmeltReason.NotSaved);
    }

    /// <summary>
    /// With take true, items move from a chest to the companion; otherwise finished output is
    /// deposited. FindChest may offer fewer than wanted, but at least 1. Counts are snapshotted and
    /// saved before queueing, so a reload finds the transfer. If queueing fails and the port has no
    /// trace of it, the fields are cleared.
    /// </summary>
    private StationProcessingStep BeginTransfer(IStationProcessingPort port, string item, int wanted, bool take)
    {
        if (take ? !port.SuppliesEnabled : !port.DeliveryEnabled)
        {
            return Stop(port, take ? SmeltReason.NoOre : SmeltReason.NoRoom);
        }
        if (!port.FindChest(item, take, wanted, out string chest, out int units) || units < 1 || units > wanted)
        {
            return Stop(port, take ? SmeltReason.NoOre : SmeltReason.NoRoom);
        }
        int chestBefore = port.ChestUnits(chest, item);
        if (chestBefore < 0 || port.Held(item) < 0 || Record.Receipts.Count >= 128)
        {
            return Stop(port, SmeltReason.JournalHeld);
        }
        Record.Transfer = Guid.NewGuid().ToString("N");
        Record.Chest = chest;
        Record.TransferItem = item;
        Record.TransferTake = take;
        Record.TransferUnits = units;
        Record.NpcBefore = port.Held(item);
        Record.ChestBefore = chestBefore;
        if (!port.SaveState(Record))
        {
            return Stop(port, SmeltReason.NotSaved);
        }
        if (!port.QueueTransfer(Record))
        {
            if (!port.ReadTransfer(Record).Exists)
            {
                ClearTransfer();
            }
            return Stop(port, SmeltReason.LoadFailed);
        }
        return new StationProcessingStep(StationProcessingAction.Transfer, SmeltReason.Ok, -1);
    }

    /// <summary>
    /// Accepts a finished transfer only if the counts moved by exactly Confirmed in the expected
    /// direction. For a take of 5 with NpcBefore 3 and ChestBefore 20, held must now be 8 and the
    /// chest 15.
    /// </summary>
    private StationProcessingStep PollTransfer(IStationProcessingPort port)
    {
        StationProcessingTransfer fact = port.ReadTransfer(Record);
        if (!fact.Exists || !fact.Matches || fact.Confirmed < 0 || fact.Confirmed > Record.TransferUnits)
        {
            return Stop(port, SmeltReason.LoadFailed);
        }
        if (fact.Pending)
        {
            return new StationProcessingStep(StationProcessingAction.Transfer, SmeltReason.JournalHeld, -1);
        }
        if (!fact.Ended)
        {
            return new StationProcessingStep(StationProcessingAction.Transfer, SmeltReason.Ok, -1);
        }
        if (port.ForeignBusy)
        {
            return new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.InventoryBusy, -1);
        }
        int npcDelta = port.Held(Record.TransferItem) - Record.NpcBefore;
        int chestAfter = port.ChestUnits(Record.Chest, Record.TransferItem);
        // An unreadable chest is tolerated only when nothing moved, in which case its change
        // counts as 0.
        if (chestAfter < 0 && (fact.Confirmed != 0 || npcDelta != 0))
        {
            return new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.InventoryBusy, -1);
        }
        int chestDelta = chestAfter < 0 ? 0 : chestAfter - Record.ChestBefore;
        int direction = Record.TransferTake ? 1 : -1;
        if (npcDelta != direction * fact.Confirmed || chestDelta != -direction * fact.Confirmed)
        {
            return Stop(port, SmeltReason.LoadFailed);
        }
        if (fact.Confirmed > 0)
        {
            AddReceipt(Record.TransferTake ? StationProcessingReceiptKind.Take : StationProcessingReceiptKind.Deposit, Record.Transfer, Record.TransferItem, fact.Confirmed, Record.Chest);
        }
        if (!Record.TransferTake)
        {
            Record.Delivered += fact.Confirmed;
        }
        port.AbortTransfer(Record.Transfer);
        ClearTransfer();
        if (!port.SaveState(Record))
        {
            return Stop(port, SmeltReason.NotSaved);
        }
        // A transfer that moved nothing stops as Partial instead of queueing the same transfer
        // again next tick.
        return fact.Confirmed != 0 ? new StationProcessingStep(StationProcessingAction.Wait, SmeltReason.Ok, -1) : Stop(port, SmeltReason.Partial);
    }

    /// <summary>
    /// Has no cap of its own. Every caller checks Receipts.Count against 128 beforehand.
    /// </summary>
    private void AddReceipt(StationProcessingReceiptKind kind, string operation, string item, int units, string other, string source = "")
    {
        Record.Receipts.Add(new StationProcessingReceipt { Kind = kind, Operation = operation, Item = item, Units = units, Other = other, Source = source });
    }

    /// <summary>
    /// Goes through Interrupt, so a failure leaves an active record Suspended and resumable rather
    /// than cancelled.
    /// </summary>
    private StationProcessingStep Stop(IStationProcessingPort port, SmeltReason reason)
    {
        Interrupt(port, reason);
        return new StationProcessingStep(StationProcessingAction.Blocked, reason, -1);
    }
}
