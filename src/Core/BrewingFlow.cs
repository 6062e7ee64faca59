/*
 * Drives a single brewing job through loading, fermenting, tapping and collecting batches, and
 * every world change must be confirmed by a receipt before counters move. BrewingJob.Next turns an
 * observation into one step. When it issues Load, Tap or Collect, the caller performs the action
 * and reports the outcome through the matching Confirm method, which only accepts a receipt for
 * the action issued by the latest Next. Capture and TryRestore move counters and timers into and
 * out of a BrewingCheckpoint, whose Valid property re-checks the batch arithmetic.
 * BrewingBlockPolicy uses the last saved checkpoint to decide whether a block should hold, pause
 * or close the job.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One operator command; destructive actions receive a type distinct from presentation state.</summary>
    public readonly struct BrewingCommand
    {
        public readonly BrewingCommandKind Kind;
        public readonly string Item; public readonly int Amount;
        /// <summary>
        /// Item and Amount default to an empty string and zero when omitted.
        /// </summary>
        public BrewingCommand(BrewingCommandKind kind, string item = "", int amount = 0) { Kind = kind; Item = item; Amount = amount; }
    }
    public static class BrewingBlockPolicy
    {
        /// <summary>
        /// Reasons listed here lead Decide to Pause a job with a batch in progress, while any other
        /// reason falls to the stricter rules below.
        /// </summary>
        public static bool SoftReason(BrewingReason reason) { return reason == BrewingReason.Approach || reason == BrewingReason.NoPath || reason == BrewingReason.MissingRoof || reason == BrewingReason.Exposed || reason == BrewingReason.TimeBudget || reason == BrewingReason.Ownership || reason == BrewingReason.Invalid; }
        public static BrewingBlockOutcome Decide(BrewingReason reason, BrewingCheckpoint lastSaved, int contentNow, bool contentObserved)
        {
            // Without a valid checkpoint holding a loaded, uncompleted batch there is nothing in
            // progress to pause or close, so the job is held.
            if (lastSaved == null || !lastSaved.Valid || lastSaved.Loaded <= lastSaved.CompletedBatches) return BrewingBlockOutcome.Hold;
            if (lastSaved.Phase != BrewingPhase.Ferment && lastSaved.Phase != BrewingPhase.Collect) return BrewingBlockOutcome.Hold;
            if (SoftReason(reason)) return BrewingBlockOutcome.Pause;
            // Close applies only to a receipt conflict during fermentation before any unit was
            // collected. The station's content must also have been observed and no longer match
            // the loaded input hash; an unobserved content keeps the hold.
            if (reason == BrewingReason.ReceiptConflict && lastSaved.Phase == BrewingPhase.Ferment && lastSaved.BatchReceived == 0 && contentObserved && contentNow != lastSaved.Spec.InputHash) return BrewingBlockOutcome.Close;
            return BrewingBlockOutcome.Hold;
        }
    }
    public sealed class BrewingCheckpoint
    {
        public BrewingSpec Spec = new BrewingSpec();
        /// <summary>
        /// Loaded and CompletedBatches count batches, while Received and BatchReceived count output
        /// units, the first across the job and the second within the current batch.
        /// </summary>
        public int Requested, Loaded, Received, CompletedBatches, BatchReceived, Retries;
        public long LoadedStartTicks;
        public BrewingPhase Phase; public BrewingReason Reason;
        public double ActiveSeconds, ApproachSeconds, UncoveredSeconds, InvalidSeconds, CollectingSeconds;
        public bool Valid
        {
            get
            {
                if (Spec == null || !Spec.Valid || !Enum.IsDefined(typeof(BrewingPhase), Phase) || !Enum.IsDefined(typeof(BrewingReason), Reason)) return false;
                int batches = BrewingRules.Batches(Requested, Spec.Yield);
                // At most one batch may be loaded and not completed, and Received may not exceed
                // the full output of all batches.
                if (batches == 0 || Loaded < 0 || Loaded > batches || CompletedBatches < 0 || CompletedBatches > Loaded || Loaded - CompletedBatches > 1 || Received < 0 || Received > batches * Spec.Yield || BatchReceived < 0 || BatchReceived > Spec.Yield || Retries < 0 || Retries > 3) return false;
                bool pending = Loaded > CompletedBatches;
                // Received must equal completed batches times yield plus the pending batch's
                // units; with yield 6, two completed batches and 4 units collected from the third
                // give 16. A pending batch must still be short of its yield, and with none pending
                // BatchReceived is 0 or a full yield.
                if (Received != CompletedBatches * Spec.Yield + (pending ? BatchReceived : 0) || (pending && BatchReceived >= Spec.Yield || !pending && BatchReceived != 0 && BatchReceived != Spec.Yield)) return false;
                // LoadedStartTicks is zero exactly when nothing has been loaded, and otherwise a
                // positive tick count within the DateTime range.
                if (Loaded == 0 ? LoadedStartTicks != 0 : LoadedStartTicks <= 0 || LoadedStartTicks > DateTime.MaxValue.Ticks) return false;
                // Phase must match the counters. Load needs nothing pending and batches remaining,
                // Ferment and Collect need a pending batch, Ferment allows no received units, and
                // Done requires every batch completed and all output received.
                if (Phase == BrewingPhase.Load && (pending || CompletedBatches >= batches) || ((Phase == BrewingPhase.Ferment || Phase == BrewingPhase.Collect) && !pending) || (Phase == BrewingPhase.Ferment && BatchReceived != 0 || Phase == BrewingPhase.Done && (pending || CompletedBatches != batches || Received != batches * Spec.Yield))) return false;
                // Active time may exceed the job's required time by at most 10 seconds. The other
                // timers are capped at 100, and invalid time at 40, just above the 90 and 30
                // second block thresholds in Next.
                return Clock(ActiveSeconds, BrewingRules.RequiredSeconds(Requested, Spec.Yield, Spec.Seconds) + 10) && Clock(ApproachSeconds, 100) && Clock(UncoveredSeconds, 100) && Clock(InvalidSeconds, 40) && Clock(CollectingSeconds, 100);
            }
        }
        private static bool Clock(double value, double limit) { return BrewingRules.Finite(value) && value >= 0 && value <= limit; }
        /// <summary>
        /// Copies the spec, counters and phase but leaves retries and every timer at zero, and sets
        /// the reason to Fermenting for a fermenting job or to SpawnPending otherwise.
        /// </summary>
        public BrewingCheckpoint Renewed()
        { return new BrewingCheckpoint { Spec = new BrewingSpec { Input = Spec.Input, Output = Spec.Output, InputHash = Spec.InputHash, Yield = Spec.Yield, Seconds = Spec.Seconds }, Requested = Requested, Loaded = Loaded, Received = Received, CompletedBatches = CompletedBatches, BatchReceived = BatchReceived, LoadedStartTicks = LoadedStartTicks, Phase = Phase, Reason = Phase == BrewingPhase.Ferment ? BrewingReason.Fermenting : BrewingReason.SpawnPending }; }
    }
    public sealed class BrewingJob
    {
        /// <summary>
        /// Seconds accumulated from clamped dt in Next. Active never resets, approach, uncovered
        /// and invalid reset once their condition clears, and collecting resets on a confirmed tap.
        /// </summary>
        private double active, approach, uncovered, invalid, collecting;
        private int retries;
        /// <summary>
        /// Holds the action handed out by the last Next; a Confirm method accepts a receipt only
        /// while it matches and then clears it, so each receipt is consumed once.
        /// </summary>
        private BrewingAction issued;

        public BrewingCheckpoint Capture()
        { return new BrewingCheckpoint { Spec = new BrewingSpec { Input = Spec.Input, Output = Spec.Output, InputHash = Spec.InputHash, Yield = Spec.Yield, Seconds = Spec.Seconds }, Requested = Requested, Loaded = Loaded, Received = Received, CompletedBatches = CompletedBatches, BatchReceived = BatchReceived, LoadedStartTicks = LoadedStartTicks, Phase = Phase, Reason = Reason, Retries = retries, ActiveSeconds = active, ApproachSeconds = approach, UncoveredSeconds = uncovered, InvalidSeconds = invalid, CollectingSeconds = collecting }; }
        public static bool TryRestore(BrewingCheckpoint saved, out BrewingJob restored)
        {
            // A restored job has issued set to Wait, so a receipt for an action issued before the
            // save is refused.
            restored = null; if (saved == null || !saved.Valid) return false;
            restored = new BrewingJob(saved.Spec, saved.Requested) { Loaded = saved.Loaded, Received = saved.Received, CompletedBatches = saved.CompletedBatches, BatchReceived = saved.BatchReceived, LoadedStartTicks = saved.LoadedStartTicks, Phase = saved.Phase, Reason = saved.Reason, retries = saved.Retries, active = saved.ActiveSeconds, approach = saved.ApproachSeconds, uncovered = saved.UncoveredSeconds, invalid = saved.InvalidSeconds, collecting = saved.CollectingSeconds, issued = BrewingAction.Wait }; return true;
        }
        public BrewingSpec Spec { get; }
        public int Requested { get; }
        public int Batches { get; }
        public int Loaded { get; private set; }
        public int Received { get; private set; }
        public int CompletedBatches { get; private set; }
        public int BatchReceived { get; private set; }
        public long LoadedStartTicks { get; private set; }
        public BrewingPhase Phase { get; private set; }
        public BrewingReason Reason { get; private set; }
        public bool Pending { get { return Loaded > CompletedBatches; } }

        public BrewingJob(BrewingSpec spec, int requested)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            // The spec is copied so later changes to the caller's object do not reach the job.
            Spec = new BrewingSpec { Input= spec.Input, Output= spec.Output, InputHash= spec.InputHash, Yield= spec.Yield, Seconds= spec.Seconds };
            Requested = requested;
            Batches = BrewingRules.Batches(requested, Spec.Yield);
            // An invalid spec or zero batches leaves the job Blocked with reason Invalid from the
            // start, and Next then only reports that block.
            Phase = Spec.Valid && Batches > 0 ? BrewingPhase.Load : BrewingPhase.Blocked;
            Reason = Phase == BrewingPhase.Blocked ? BrewingReason.Invalid : BrewingReason.None;
        }

        public BrewingStep Next(BrewingObservation seen, float dt)
        {
            // Clearing issued on every call means a receipt only confirms the action returned by
            // this Next.
            issued = BrewingAction.Wait;
            if (Phase == BrewingPhase.Done) return new BrewingStep(BrewingAction.Done, BrewingReason.Finished);
            if (Phase == BrewingPhase.Blocked) return new BrewingStep(BrewingAction.Blocked, Reason);
            // dt is clamped to 0..10 seconds, and NaN, infinite or negative dt counts as 0, so one
            // long frame cannot exhaust a timer.
            double step = BrewingRules.Finite(dt) && dt >= 0 ? Math.Min(dt, 10) : 0;
            active += step;
            if (active > BrewingRules.RequiredSeconds(Requested, Spec.Yield, Spec.Seconds)) return Block(BrewingReason.TimeBudget);
            // Invalid observations wait until 30 accumulated seconds and then block; one valid
            // observation resets the counter.
            if (seen == null || !seen.Valid || !BrewingRules.Finite(seen.Distance) || seen.Distance < 0) { invalid += step; if (invalid >= 30) return Block(BrewingReason.Invalid); return Wait(BrewingReason.Invalid); }
            invalid = 0;
            // Ownership and permission failures block, while CanMutate or Safe being false only
            // waits, with no timer.
            if (!seen.Owner) return Block(BrewingReason.Ownership);
            if (!seen.Permission) return Block(BrewingReason.PermissionOff);
            if (!seen.CanMutate) return Wait(BrewingReason.Busy);
            if (!seen.Safe) return Wait(BrewingReason.Unsafe);
            if (Phase == BrewingPhase.Ferment)
            {
                // While fermenting, the station must still hold the loaded input and report a
                // start tick that is positive, not in the future and no earlier than the recorded
                // load; any mismatch is a receipt conflict.
                if (seen.Content != Spec.InputHash || seen.StartTicks < LoadedStartTicks || seen.StartTicks <= 0 || seen.StartTicks > seen.NowTicks) return Block(BrewingReason.ReceiptConflict);
                if (!BrewingRules.Covered(seen.Roof, seen.Cover))
                {
                    uncovered += step;
                    // A roof that is present but does not cover reports Exposed, and no roof
                    // reports MissingRoof; either one blocks after 90 accumulated seconds.
                    var reason = seen.Roof ? BrewingReason.Exposed : BrewingReason.MissingRoof;
                    if (uncovered >= 90) return Block(reason);
                    return Wait(reason);
                }
                uncovered = 0;
                // An unready fermentation waits here without walking; once it is ready, control
                // falls through to the approach check and then to Tap.
                if (!BrewingRules.Ready(seen.StartTicks, seen.NowTicks, Spec.Seconds)) return Wait(BrewingReason.Fermenting);
            }
            // Beyond 2.5 metres the job walks if a route is ready, or waits with NoPath, and
            // blocks after 90 seconds out of reach.
            if (seen.Distance > 2.5f)
            {
                approach += step;
                if (approach >= 90) return Block(seen.RouteReady ? BrewingReason.Approach : BrewingReason.NoPath);
                return new BrewingStep(seen.RouteReady ? BrewingAction.Walk : BrewingAction.Wait, seen.RouteReady ? BrewingReason.Approach : BrewingReason.NoPath);
            }
            approach = 0;
            if (!seen.Capacity) return Wait(BrewingReason.Capacity);
            if (Phase == BrewingPhase.Collect)
            {
                // Collecting time is not reset during the phase, so 90 seconds without finishing
                // the batch blocks as Unverified.
                collecting += step;
                if (collecting >= 90) return Block(BrewingReason.Unverified);
                if (seen.Content != 0) return Block(BrewingReason.ReceiptConflict);
                // Witnessed units may not exceed what the batch still owes; yield 6 with 4
                // received allows at most 2.
                if (seen.WitnessUnits < 0 || seen.WitnessUnits > Spec.Yield - BatchReceived) return Block(BrewingReason.ReceiptConflict);
                // With nothing witnessed yet, the job waits for spawning up to 30 collecting
                // seconds and then blocks.
                if (seen.WitnessUnits == 0) return collecting >= 30 ? Block(BrewingReason.Unverified) : Wait(BrewingReason.SpawnPending);
                return seen.PickupDeferred ? Wait(BrewingReason.SpawnPending) : Issue(BrewingAction.Collect);
            }
            if (Phase == BrewingPhase.Ferment) return Issue(BrewingAction.Tap);
            // Loading needs an empty station and enough bases for every remaining batch; 3 batches
            // with 1 loaded need at least 2.
            if (seen.Content != 0) return Block(BrewingReason.StationBusy);
            if (seen.Bases < Batches - Loaded) return Block(BrewingReason.MissingBase);
            // The coverage check repeats before loading and shares the uncovered timer with the
            // fermenting check.
            if (!BrewingRules.Covered(seen.Roof, seen.Cover))
            {
                uncovered += step;
                var reason = seen.Roof ? BrewingReason.Exposed : BrewingReason.MissingRoof;
                if (uncovered >= 90) return Block(reason);
                return Wait(reason);
            }
            uncovered = 0;
            return Issue(BrewingAction.Load);
        }

        public bool ConfirmLoad(BrewingLoadReceipt fact)
        {
            // Only a receipt for an issued Load counts, and issued is cleared right after, so a
            // second receipt for the same action returns false.
            if (issued != BrewingAction.Load || Phase != BrewingPhase.Load || fact == null) return false;
            issued = BrewingAction.Wait;
            // Success needs an accepted, saved load that changed the content from empty to the
            // input hash, used exactly one input and reports a valid start tick; the job then
            // ferments the new batch.
            if (fact.Accepted && fact.Saved && fact.BeforeContent == 0 && fact.AfterContent == Spec.InputHash && fact.BeforeInput > 0 && fact.AfterInput == fact.BeforeInput - 1 && fact.StartTicks > 0 && fact.StartTicks <= DateTime.MaxValue.Ticks)
            { Loaded++; LoadedStartTicks = fact.StartTicks; BatchReceived = 0; retries = 0; Phase = BrewingPhase.Ferment; Reason = BrewingReason.Fermenting; return true; }
            // A clean rejection that changed nothing counts as a retry, while any other mismatch
            // blocks as Unverified.
            if (!fact.Accepted && fact.BeforeInput == fact.AfterInput && fact.BeforeContent == 0 && fact.AfterContent == 0) Retry(); else Block(BrewingReason.Unverified);
            return false;
        }

        public bool ConfirmTap(BrewingTapReceipt fact)
        {
            if (issued != BrewingAction.Tap || Phase != BrewingPhase.Ferment || fact == null) return false;
            issued = BrewingAction.Wait;
            // A tap succeeds only if the batch was ready and the content went from the input hash
            // to empty; collecting time then restarts for the Collect phase.
            if (fact.Accepted && fact.ReadyBefore && fact.BeforeContent == Spec.InputHash && fact.AfterContent == 0)
            { Phase = BrewingPhase.Collect; collecting = 0; retries = 0; Reason = BrewingReason.SpawnPending; return true; }
            if (!fact.Accepted && fact.BeforeContent == Spec.InputHash && fact.AfterContent == Spec.InputHash) Retry(); else Block(BrewingReason.Unverified);
            return false;
        }

        public bool ConfirmPickup(BrewingPickupReceipt fact)
        {
            if (issued != BrewingAction.Collect || Phase != BrewingPhase.Collect || fact == null) return false;
            issued = BrewingAction.Wait;
            // The output change is computed in long so a value wrapped past int limits cannot
            // match. Units must be positive and within what the batch still owes.
            if (fact.Accepted && fact.Saved && fact.Witnessed && fact.SourceDebited && fact.Units > 0 && fact.Units <= Spec.Yield - BatchReceived && fact.BeforeOutput >= 0 && (long)fact.AfterOutput - fact.BeforeOutput == fact.Units)
            {
                BatchReceived += fact.Units; Received += fact.Units; retries = 0;
                // A batch completes when its units reach the yield; with yield 6, 4 received and a
                // pickup of 2, the job becomes Done if that was the last batch, or returns to
                // Load.
                if (BatchReceived == Spec.Yield) { CompletedBatches++; Phase = CompletedBatches == Batches ? BrewingPhase.Done : BrewingPhase.Load; Reason = Phase == BrewingPhase.Done ? BrewingReason.Finished : BrewingReason.None; }
                return true;
            }
            // Only a rejection with no output change and no source debit is retried.
            if (!fact.Accepted && fact.BeforeOutput == fact.AfterOutput && !fact.SourceDebited) Retry(); else Block(BrewingReason.Unverified);
            return false;
        }

        /// <summary>
        /// The third consecutive retry blocks, and every successful confirm resets the count.
        /// </summary>
        private void Retry() { if (++retries >= 3) Block(BrewingReason.Retries); }
        private BrewingStep Issue(BrewingAction action) { issued = action; Reason = BrewingReason.None; return new BrewingStep(action, Reason); }
        private BrewingStep Wait(BrewingReason reason) { Reason = reason; return new BrewingStep(BrewingAction.Wait, reason); }
        /// <summary>
        /// Blocking clears issued so outstanding receipts are refused, and Next keeps returning the
        /// block.
        /// </summary>
        private BrewingStep Block(BrewingReason reason) { issued = BrewingAction.Wait; Phase = BrewingPhase.Blocked; Reason = reason; return new BrewingStep(BrewingAction.Blocked, reason); }
    }
}
