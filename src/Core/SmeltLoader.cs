/*
 * Moves ore and fuel from an actor's pouch into a smelter as a journaled operation, and settles
 * such an operation after an interruption. Load checks the record, plan and spec, observes the
 * smelter and stages the debit to get the expected actor image. It saves a SmeltPending journal
 * into the record before debiting, then feeds items, compares a fresh observation with the first
 * one, refunds the shortfall and adds the result to the record's totals. Recover reads the same
 * journal and uses the saved actor images, plus a time bound for the Debited phase, to decide what
 * to return and count. Every path that returns Held leaves record.Pending set, so a later Recover
 * call can settle it.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The durable, all-or-result move from a pouch into a smelter.
    ///
    /// Order is load-bearing: record the operation, debit the pouch, persist, feed ore,
    /// then fuel, observe the result, return only what the game did not accept, then
    /// increment the permanent load records. A failed debit changes nothing; a failed
    /// persist recreates the exact old image; an unprovable result holds. No partial
    /// action can both debit an item and omit its trip's permanent record.
    /// </summary>
    public static class SmeltLoader
    {
        public static SmeltLoadOutcome Load(ISmeltPort port, SmeltRecord record,
            SmeltLoadPlan plan, SmelterSpec spec)
        {
            // A journal already in the record means an earlier load is unsettled, so a second load
            // is held until Recover clears it.
            if (record.Pending != null)
                return new SmeltLoadOutcome(SmeltLoadStatus.Held, SmeltReason.JournalHeld, 0, 0, 0, 0);
            if (!plan.Ok || !spec.Supported || !spec.Converts(record.Ore)
                || plan.Fuel > 0 && !spec.UsesFuel)
                return new SmeltLoadOutcome(SmeltLoadStatus.Refused, SmeltReason.LoadFailed, 0, 0, 0, 0);
            // Non-fuel smelters get an empty fuel name; the check above has already refused any
            // plan that carries fuel for them.
            string fuel = spec.UsesFuel ? spec.FuelItem : "";

            SmelterObservation before = port.Observe();
            // Example: MaxOre 10, Queued 7 and plan.Ore 4 gives 11 > 10, so the load is refused.
            // FuelSlots counts the whole fuel units that still fit.
            if (!before.Valid || before.Queued + plan.Ore > spec.MaxOre
                || plan.Fuel > SmeltRules.FuelSlots(spec, before.Fuel))
                return new SmeltLoadOutcome(SmeltLoadStatus.Refused, SmeltReason.SmelterFull, 0, 0, 0, 0);

            // The before image and the live object are what RollBack restores. The staged image is
            // what Recover later compares with the actor to tell which steps took effect.
            byte[] actorBefore = port.Snapshot();
            object? live = port.Live();
            byte[]? after = port.StageDebit(record.Ore, plan.Ore, fuel, plan.Fuel);
            if (after == null)
                return new SmeltLoadOutcome(SmeltLoadStatus.Refused, SmeltReason.NoOre, 0, 0, 0, 0);

            // Journaled so Recover can date the trip and measure how long the smelter could have
            // worked since.
            double now = port.NowSeconds;
            var operation = new SmeltPending
            {
                Operation = System.Guid.NewGuid().ToString("N"), Phase = SmeltPendingPhase.Prepared,
                PlannedOre = plan.Ore, PlannedFuel = plan.Fuel, QueuedBefore = before.Queued,
                FuelBefore = before.Fuel, NowSeconds = now, ActorBefore = actorBefore, ActorAfter = after,
            };
            // The journal is saved before any debit, so if this save fails nothing has left the
            // pouch and clearing Pending is enough.
            record.Pending = operation;
            if (!port.SaveRecord(record))
            {
                record.Pending = null;
                return new SmeltLoadOutcome(SmeltLoadStatus.Refused, SmeltReason.NotSaved, 0, 0, 0, 0);
            }

            bool debited;
            // Persist runs only if Debit succeeded. A thrown exception counts as a failed debit
            // and is rolled back.
            try { debited = port.Debit(record.Ore, plan.Ore, fuel, plan.Fuel) && port.Persist(after); }
            catch (System.Exception) { debited = false; }
            if (!debited) return RollBack(port, record, live, actorBefore, SmeltReason.NotSaved);

            // Saving the Debited phase before sending anything lets Recover assume that a Prepared
            // journal never sent items.
            operation.Phase = SmeltPendingPhase.Debited;
            if (!port.SaveRecord(record)) return RollBack(port, record, live, actorBefore, SmeltReason.NotSaved);

            int oreSent = 0, fuelSent = 0;
            try
            {
                // Items are sent one at a time and sending stops at the first rejection. An
                // exception also ends sending, but the counts reached so far are kept.
                for (int i = 0; i < plan.Ore; i++)
                {
                    if (!port.SendOre(record.Ore)) break;
                    oreSent++;
                }
                // Fuel is offered only when at least one ore was accepted.
                if (oreSent > 0)
                    for (int i = 0; i < plan.Fuel; i++)
                    {
                        if (!port.SendFuel()) break;
                        fuelSent++;
                    }
            }
            catch (System.Exception) { }
            SmelterObservation observed = port.Observe();
            // Items went in but the smelter cannot be read, so nothing is provable. The journal
            // stays in the Debited phase for Recover to bound.
            if (!observed.Valid && (oreSent > 0 || fuelSent > 0))
                return Hold(record, 0, 0);
            // Example: oreSent 3, Queued 2 before and 4 after gives min(3, 2) = 2. If the
            // observation is invalid, which here means nothing was sent, both loaded counts are 0.
            int loadedOre = observed.Valid
                ? System.Math.Max(0, System.Math.Min(oreSent, observed.Queued - before.Queued)) : 0;
            int loadedFuel = (observed.Valid && spec.UsesFuel)
                ? System.Math.Max(0, System.Math.Min(fuelSent, (int)System.Math.Round(observed.Fuel - before.Fuel))) : 0;
            // Refunds are taken from the plan, not from what was sent, so unsent units go back
            // too.
            int refundOre = plan.Ore - loadedOre, refundFuel = plan.Fuel - loadedFuel;
            if (refundOre > 0 || refundFuel > 0)
            {
                // The refund amounts are saved before any credit, so RecoverRefunding can tell
                // from the actor image which credits already happened.
                operation.Phase = SmeltPendingPhase.Refunding;
                operation.RefundOre = refundOre;
                operation.RefundFuel = refundFuel;
                if (!port.SaveRecord(record))
                    return Hold(record, loadedOre, loadedFuel);
                // Zero amounts skip their credit. Both credits must succeed before a fresh
                // snapshot is persisted.
                bool refunded = (refundOre == 0 || port.Credit(record.Ore, refundOre))
                    && (refundFuel == 0 || port.Credit(fuel, refundFuel));
                if (!refunded || !port.Persist(port.Snapshot()))
                    return Hold(record, loadedOre, loadedFuel);
            }

            // The copy keeps the pre-commit totals and journal so memory can be reverted if the
            // save fails.
            SmeltRecord committed = record.Copy();
            record.Loaded += loadedOre;
            record.FuelLoaded += loadedFuel;
            record.Trips++;
            // Times are kept positive because a value of zero or less marks a record with no load
            // yet.
            if (record.FirstLoadSeconds <= 0) record.FirstLoadSeconds = System.Math.Max(now, 0.001);
            record.LastLoadSeconds = System.Math.Max(now, 0.001);
            record.Pending = null;
            if (!port.SaveRecord(record))
            {
                // Reverting restores the journal together with the totals, so the record in memory
                // matches what was last saved.
                record.Pending = committed.Pending; record.Loaded = committed.Loaded;
                record.FuelLoaded = committed.FuelLoaded; record.Trips = committed.Trips;
                record.FirstLoadSeconds = committed.FirstLoadSeconds;
                record.LastLoadSeconds = committed.LastLoadSeconds;
                return new SmeltLoadOutcome(SmeltLoadStatus.Held, SmeltReason.NotSaved,
                    loadedOre, loadedFuel, refundOre, refundFuel);
            }
            // A trip is still counted here, while the outcome reports that no ore was accepted.
            if (loadedOre == 0)
                return new SmeltLoadOutcome(SmeltLoadStatus.Refused, SmeltReason.LoadFailed, 0, loadedFuel, refundOre, refundFuel);
            return new SmeltLoadOutcome(SmeltLoadStatus.Loaded, SmeltReason.Ok,
                loadedOre, loadedFuel, refundOre, refundFuel);
        }

        /// <summary>
        /// Restores the live object and persists the before image. If either step fails or throws,
        /// the journal stays and the load is held.
        /// </summary>
        private static SmeltLoadOutcome RollBack(ISmeltPort port, SmeltRecord record, object? live, byte[] before, SmeltReason reason)
        {
            bool restored;
            try { port.Restore(live); restored = port.Persist(before); }
            catch (System.Exception) { restored = false; }
            if (!restored) return new SmeltLoadOutcome(SmeltLoadStatus.Held, SmeltReason.JournalHeld, 0, 0, 0, 0);
            record.Pending = null;
            port.SaveRecord(record);
            return new SmeltLoadOutcome(SmeltLoadStatus.Refused, reason, 0, 0, 0, 0);
        }

        /// <summary>
        /// Refunds are reported as 0 and the record is left unchanged, so its journal remains for
        /// Recover.
        /// </summary>
        private static SmeltLoadOutcome Hold(SmeltRecord record, int loadedOre, int loadedFuel)
        {
            return new SmeltLoadOutcome(SmeltLoadStatus.Held, SmeltReason.JournalHeld, loadedOre, loadedFuel, 0, 0);
        }

        /// <summary>
        /// Resolve a durable trip operation after reload/death, replay, or deactivation.
        /// Exact actor images prove the game never touched or committed the move. A save or
        /// journal failure never invents a refund; money cannot be duplicated by replay.
        /// </summary>
        public readonly struct RecoverOutcome
        {
            public bool Resolved { get; }
            public SmeltReason Reason { get; }
            public int Ore { get; }
            public int Fuel { get; }
            public int RefundedOre { get; }
            public int RefundedFuel { get; }

            /// <summary>
            /// Ore and Fuel are the amounts counted as loaded. RefundedOre and RefundedFuel are the
            /// amounts credited back.
            /// </summary>
            public RecoverOutcome(bool resolved, SmeltReason reason, int ore = 0, int fuel = 0,
                int refundedOre = 0, int refundedFuel = 0)
            { Resolved = resolved; Reason = reason; Ore = ore; Fuel = fuel;
              RefundedOre = refundedOre; RefundedFuel = refundedFuel; }
        }

        public static RecoverOutcome Recover(ISmeltPort port, SmeltRecord record, SmelterSpec spec)
        {
            SmeltPending? pending = record.Pending;
            if (pending == null) return new RecoverOutcome(true, SmeltReason.Ok);
            if (!spec.Supported) return new RecoverOutcome(false, SmeltReason.SmelterUnsupported);
            string fuel = spec.UsesFuel ? spec.FuelItem : "";
            // A Prepared journal with the actor still at its before image means the debit never
            // took effect, so only the journal is cleared.
            if (pending.Phase == SmeltPendingPhase.Prepared && port.Matches(pending.ActorBefore))
            {
                record.Pending = null;
                return port.SaveRecord(record) ? new RecoverOutcome(true, SmeltReason.Ok)
                    : new RecoverOutcome(false, SmeltReason.NotSaved);
            }
            if (pending.Phase == SmeltPendingPhase.Refunding) return RecoverRefunding(port, record, pending, fuel);
            // From here the actor must equal the after image; any other state cannot be explained
            // and is held.
            if (!port.Matches(pending.ActorAfter)) return new RecoverOutcome(false, SmeltReason.JournalHeld);
            // The debit persisted but the Debited phase did not, and Load sends nothing before
            // that save, so the full planned amounts are returned.
            if (pending.Phase == SmeltPendingPhase.Prepared)
            {
                // Planned fuel with no fuel item cannot be credited, so the journal is held.
                if (!port.Credit(record.Ore, pending.PlannedOre)
                    || (pending.PlannedFuel != 0 && (fuel.Length == 0 || !port.Credit(fuel, pending.PlannedFuel)))
                    || !port.Persist(port.Snapshot()))
                    return new RecoverOutcome(false, SmeltReason.JournalHeld);
                record.Pending = null;
                return port.SaveRecord(record) ? new RecoverOutcome(true, SmeltReason.Ok, refundedOre: pending.PlannedOre, refundedFuel: pending.PlannedFuel)
                    : new RecoverOutcome(false, SmeltReason.NotSaved);
            }
            SmelterObservation now = port.Observe();
            if (!now.Valid) return new RecoverOutcome(false, SmeltReason.SmelterLost);
            // The actor image proves only that the trip began. After that, queued ore and
            // fuel can only remain in the original smelter or leave by achieving the output
            // product; the load cap plus possible in-flight processed product is the
            // conservative upper proof.
            SmeltRules.LoadBound bound = SmeltRules.BoundInterruptedLoad(spec, pending.PlannedOre,
                pending.PlannedFuel, pending.QueuedBefore, pending.FuelBefore, now,
                port.NowSeconds - pending.NowSeconds);
            // Example: SecPerProduct 30, 60 s elapsed gives ceil(2) + 1 = 3 possible. Queued 2
            // before and 3 now gives a delta of 1; with 5 planned, oreMax = min(5, 4) = 4 and 1
            // ore is refunded.
            int returnOre = bound.RefundOre, returnFuel = bound.RefundFuel;
            if (returnOre > 0 || returnFuel > 0)
            {
                bool refunded = (returnOre == 0 || port.Credit(record.Ore, returnOre))
                    && (returnFuel == 0 || (fuel.Length > 0 && port.Credit(fuel, returnFuel)))
                    && port.Persist(port.Snapshot());
                if (!refunded) return new RecoverOutcome(false, SmeltReason.JournalHeld);
            }
            // The upper bound is counted as loaded. A trip and its times are recorded only when
            // some ore is counted.
            record.Loaded += bound.OreMax;
            record.FuelLoaded += bound.FuelMax;
            if (bound.OreMax > 0)
            {
                record.Trips++;
                if (record.FirstLoadSeconds <= 0) record.FirstLoadSeconds = System.Math.Max(pending.NowSeconds, 0.001);
                record.LastLoadSeconds = System.Math.Max(port.NowSeconds, 0.001);
            }
            record.Pending = null;
            return port.SaveRecord(record) ? new RecoverOutcome(true, SmeltReason.Ok,
                    bound.OreMax, bound.FuelMax, returnOre, returnFuel)
                : new RecoverOutcome(false, SmeltReason.NotSaved);
        }

        private static RecoverOutcome RecoverRefunding(ISmeltPort port, SmeltRecord record,
            SmeltPending p, string fuel)
        {
            // These are the amounts journaled before crediting began in Load.
            int plannedRefundOre = p.RefundOre, plannedRefundFuel = p.RefundFuel;
            if (plannedRefundFuel > 0 && fuel.Length == 0)
                return new RecoverOutcome(false, SmeltReason.JournalHeld);
            int ore, f;
            // The actor equals the after image, so no credit happened yet and both are paid.
            if (port.Matches(p.ActorAfter)) { ore = plannedRefundOre; f = plannedRefundFuel; }
            else if (Undoes(port, record.Ore, plannedRefundOre, fuel, plannedRefundFuel, p.ActorAfter)) { ore = 0; f = 0; }
            else if (plannedRefundOre > 0 && plannedRefundFuel > 0
                && Undoes(port, record.Ore, plannedRefundOre, fuel, 0, p.ActorAfter)) { (ore, f) = (0, plannedRefundFuel); }
            else if (plannedRefundOre > 0 && plannedRefundFuel > 0
                && Undoes(port, record.Ore, 0, fuel, plannedRefundFuel, p.ActorAfter)) { (ore, f) = (plannedRefundOre, 0); }
            else return new RecoverOutcome(false, SmeltReason.JournalHeld);
            bool returned = (ore == 0 || port.Credit(record.Ore, ore))
                && (f == 0 || (fuel.Length > 0 && port.Credit(fuel, f)))
                && port.Persist(port.Snapshot());
            if (!returned) return new RecoverOutcome(false, SmeltReason.JournalHeld);
            // Example: PlannedOre 5 and RefundOre 2 count 3 as loaded. The outcome reports the
            // journaled refunds even when part of them was paid earlier.
            int loaded = System.Math.Max(0, p.PlannedOre - plannedRefundOre), loadedFuel = System.Math.Max(0, p.PlannedFuel - plannedRefundFuel);
            record.Loaded += loaded; record.FuelLoaded += loadedFuel;
            if (loaded > 0)
            {
                record.Trips++;
                if (record.FirstLoadSeconds <= 0) record.FirstLoadSeconds = System.Math.Max(p.NowSeconds, 0.001);
                record.LastLoadSeconds = System.Math.Max(p.NowSeconds, 0.001);
            }
            record.Pending = null;
            return port.SaveRecord(record) ? new RecoverOutcome(true, SmeltReason.Ok, loaded, loadedFuel, plannedRefundOre, plannedRefundFuel)
                : new RecoverOutcome(false, SmeltReason.NotSaved);
        }

        /// <summary>
        /// True when debiting these units from the actor's current state would give exactly the
        /// image, meaning the credits are already in the pouch. Zero units never match, so a plain
        /// image equality is not taken as a credit.
        /// </summary>
        private static bool Undoes(ISmeltPort port, string ore, int oreUnits, string fuel, int fuelUnits, byte[] image)
        {
            if (oreUnits <= 0 && fuelUnits <= 0) return false;
            byte[]? candidate;
            try { candidate = port.StageDebit(ore, System.Math.Max(0, oreUnits), fuel, System.Math.Max(0, fuelUnits)); }
            catch (System.Exception) { return false; }
            return candidate != null && System.MemoryExtensions.SequenceEqual(new System.ReadOnlySpan<byte>(candidate), image);
        }

        /// <summary>
        /// Count finished product only after observing it arrive in the pouch: the output
        /// is counted before and after picking up exactly that stack. If the pickup cannot
        /// be proven nothing is counted; the durable write result is reported separately.
        /// </summary>
        public readonly struct PickupOutcome
        {
            public bool Counted { get; }
            public bool Saved { get; }
            public int Units { get; }

            public PickupOutcome(bool counted, bool saved, int units)
            { Counted = counted; Saved = saved; Units = units; }
        }

        public static PickupOutcome Pickup(ISmeltPort port, SmeltRecord record, SmeltDropFact drop)
        {
            // Output is counted before and after the pickup, and CollectRules decides from both
            // counts and the stack size how much arrived.
            int before = port.CountOutput(record.Output);
            bool pickedUp;
            try { pickedUp = port.PickUp(drop.Index); }
            catch (System.Exception) { pickedUp = false; }
            int after = port.CountOutput(record.Output);
            if (!CollectRules.CompletePickup(pickedUp, drop.Units, before, after, out int counted))
            {
                // The live state is persisted on both paths, but only the successful path reports
                // whether that write succeeded.
                port.PersistLive();
                return new PickupOutcome(false, false, 0);
            }
            return new PickupOutcome(true, port.PersistLive(), counted);
        }
    }
}
