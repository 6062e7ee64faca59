/*
 * Tracks one fishing run as a stage machine. BeginAttempt moves Idle to Casting, Apply steps
 * Casting, Waiting, Hooking and Landing on to AwaitingReceipt when the matching signal arrives,
 * and AcceptReceipt books an inventory receipt, then returns to Idle or reaches Completed at the
 * goal. Advance adds time and travel and halts the run once a budget is reached. Each transition
 * re-checks readiness through FishingRules and halts with Interrupted on failure. Capture and
 * Restore persist the counters, stage, pending flag and receipt records; Restore checks that they
 * agree and turns any in-progress stage into a reload interruption, which ResumeAfterReload can
 * clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One durable, managed bounded fishing goal with pessimistic receipt recovery.</summary>
public sealed class FishingSession
{
    /// <summary>
    /// Held by reference, unlike request and policy, which the constructor copies so later edits by
    /// the caller do not change this run.
    /// </summary>
    private readonly FishingCatalog catalog;
    private readonly FishingRequest request;
    private readonly FishingPolicy policy;
    /// <summary>
    /// Every accepted receipt in acceptance order; their units sum to CatchUnits, and Restore
    /// rejects snapshots where they do not.
    /// </summary>
    private readonly List<FishingReceiptRecord> receipts = new List<FishingReceiptRecord>();

    public FishingSession(FishingCatalog catalog,
                          FishingRequest request,
                          FishingPolicy policy,
                          string runId,
                          string world,
                          string actor)
    {
        // Rejects null facts, an invalid policy, malformed identity keys, a run id longer than 64
        // characters, or a fish, rod or bait the catalog does not know; Restore catches the
        // ArgumentException and returns null.
        if (catalog == null || request == null || policy == null ||
            !policy.Valid || !FishingRules.Key(runId) || runId.Length > 64 ||
            !FishingRules.Key(world) || !FishingRules.Key(actor) ||
            catalog.Fish(request.Fish) == null ||
            catalog.Rod(request.Rod) == null ||
            catalog.Bait(request.Bait) == null)
            throw new ArgumentException("Invalid fishing session facts or identity");
        this.catalog = catalog; this.request = request.Copy();
        this.policy = policy.Copy();
        RunId = runId; World = world; Actor = actor;
    }

    public string RunId { get; }
    public string World { get; }
    public string Actor { get; }
    /// <summary>
    /// Stage and Stop change only inside this class; Stop is None in every normal stage and names
    /// the cause once the stage is Interrupted or BudgetExceeded.
    /// </summary>
    public FishingStage Stage { get; private set; } = FishingStage.Idle;
    public FishingStop Stop { get; private set; } = FishingStop.None;
    public FishingReadiness LastReadiness { get; private set; } =
        FishingReadiness.Ready;
    public int Attempts { get; private set; }
    public int CatchUnits { get; private set; }
    public int ReceiptCount => receipts.Count;
    /// <summary>
    /// Set by LandConfirmed and cleared only when a matching receipt is accepted; it survives a
    /// halt, so a late receipt can still be booked.
    /// </summary>
    public bool PendingReceipt { get; private set; }
    public double ElapsedSeconds { get; private set; }
    public double StageElapsedSeconds { get; private set; }
    public double TravelDistance { get; private set; }
    /// <summary>
    /// Empty before the first attempt, then RunId, a slash and the attempt number, e.g. run "r1" on
    /// attempt 3 gives "r1/3"; a receipt must quote the current token.
    /// </summary>
    public string AttemptToken { get; private set; } = "";

    public bool BeginAttempt(FishingObservation observation)
    {
        // Only an idle session may start; halted, completed and in-progress sessions refuse.
        if (Stage != FishingStage.Idle) return false;
        // Readiness is checked before the budgets, so a not-ready observation returns false
        // without halting the run.
        LastReadiness = FishingRules.Evaluate(catalog, request, policy,
            observation, true);
        if (LastReadiness != FishingReadiness.Ready) return false;
        // Budgets are checked before counting: with MaximumAttempts 3, the fourth call sees
        // Attempts 3 and halts with AttemptBudget instead of starting.
        if (Attempts >= policy.MaximumAttempts)
        { Halt(FishingStage.BudgetExceeded, FishingStop.AttemptBudget); return false; }
        if (ElapsedSeconds >= policy.TotalSeconds)
        { Halt(FishingStage.BudgetExceeded, FishingStop.TimeBudget); return false; }
        if (TravelDistance >= policy.MaximumTravelDistance)
        { Halt(FishingStage.BudgetExceeded, FishingStop.DistanceBudget); return false; }
        Attempts += 1; AttemptToken = RunId + "/" + Attempts.ToString(
            CultureInfo.InvariantCulture);
        // Stop is cleared and the stage clock restarts for each new attempt.
        Stage = FishingStage.Casting; Stop = FishingStop.None;
        StageElapsedSeconds = 0d; return true;
    }

    public bool Apply(FishingSignal signal, FishingObservation observation)
    {
        // Readiness is re-evaluated before the signal is matched, so a failing observation halts
        // the run as Interrupted even when the signal would have been ignored.
        if (!Active || !Conditions(observation)) return false;
        FishingStage next;
        // Each signal is accepted only in its own stage, in the order Cast, BiteObserved,
        // HookConfirmed, LandConfirmed; AttemptFailed returns any active stage except
        // AwaitingReceipt to Idle, because a landed catch must be settled by a receipt.
        // Out-of-order signals return false and change nothing.
        if (signal == FishingSignal.Cast && Stage == FishingStage.Casting)
            next = FishingStage.Waiting;
        else if (signal == FishingSignal.BiteObserved &&
                 Stage == FishingStage.Waiting)
            next = FishingStage.Hooking;
        else if (signal == FishingSignal.HookConfirmed &&
                 Stage == FishingStage.Hooking)
            next = FishingStage.Landing;
        else if (signal == FishingSignal.LandConfirmed &&
                 Stage == FishingStage.Landing)
            next = FishingStage.AwaitingReceipt;
        else if (signal == FishingSignal.AttemptFailed &&
                 Stage != FishingStage.AwaitingReceipt) next = FishingStage.Idle;
        else return false;
        Stage = next; StageElapsedSeconds = 0d;
        if (next == FishingStage.AwaitingReceipt) PendingReceipt = true;
        return true;
    }

    public bool Advance(double seconds, double travelDistance,
                        FishingObservation observation)
    {
        if (!Active) return false;
        // Input that FishingRules.Nonnegative rejects halts the run as Interrupted with readiness
        // Invalid instead of being clamped.
        if (!FishingRules.Nonnegative(seconds) ||
            !FishingRules.Nonnegative(travelDistance))
        { LastReadiness = FishingReadiness.Invalid;
          Halt(FishingStage.Interrupted, FishingStop.Conditions); return false; }
        // Each total is clamped at its budget, which keeps it within the bounds Restore checks;
        // e.g. TotalSeconds 600, elapsed 590 and 20 more seconds give 600, not 610, and the run
        // halts with TimeBudget.
        ElapsedSeconds = Math.Min(policy.TotalSeconds, ElapsedSeconds + seconds);
        StageElapsedSeconds = Math.Min(policy.StageSeconds,
            StageElapsedSeconds + seconds);
        TravelDistance = Math.Min(policy.MaximumTravelDistance,
            TravelDistance + travelDistance);
        // Time is checked first, then distance, then the per-stage limit, so the first budget
        // reached names the stop; halting in AwaitingReceipt keeps PendingReceipt set.
        if (ElapsedSeconds >= policy.TotalSeconds)
        { Halt(FishingStage.BudgetExceeded, FishingStop.TimeBudget); return false; }
        if (TravelDistance >= policy.MaximumTravelDistance)
        { Halt(FishingStage.BudgetExceeded, FishingStop.DistanceBudget); return false; }
        if (StageElapsedSeconds >= policy.StageSeconds)
        { Halt(FishingStage.BudgetExceeded, FishingStop.StageBudget); return false; }
        // With all budgets in range, the result is the readiness of the current observation, and a
        // failing observation interrupts the run.
        return Conditions(observation);
    }

    public bool AcceptReceipt(FishingInventoryReceipt receipt)
    {
        // Accepts only while a receipt is pending, either in AwaitingReceipt or in a halt that
        // kept it pending, and only a durably recorded, confirmed receipt for this run, world,
        // actor, current attempt token and requested fish. Units must be at least 1 and fit both
        // the fish stack and the remaining goal, and the inventory rise must equal them: goal 10
        // with 8 caught rejects 3 units, while before 5 and after 8 matches 3 units.
        if (!PendingReceipt || (Stage != FishingStage.AwaitingReceipt &&
              Stage != FishingStage.Interrupted &&
              Stage != FishingStage.BudgetExceeded) ||
            receipt == null || !FishingRules.Key(receipt.ReceiptId) ||
            !receipt.ActualInventoryConfirmed || !receipt.DurablyRecorded ||
            receipt.RunId != RunId || receipt.World != World ||
            receipt.Actor != Actor ||
            receipt.AttemptToken != AttemptToken || receipt.Item != request.Fish ||
            receipt.Units < 1 ||
            receipt.Units > catalog.FindFish(request.Fish).MaximumStack ||
            receipt.Units > policy.GoalUnits - CatchUnits ||
            receipt.InventoryBefore < 0 ||
            receipt.InventoryAfter < receipt.InventoryBefore ||
            receipt.InventoryAfter - receipt.InventoryBefore != receipt.Units ||
            receipts.Count >= policy.MaximumAttempts) return false;
        // A receipt id or attempt token that is already booked is refused, so each attempt yields
        // at most one receipt.
        foreach (FishingReceiptRecord old in receipts)
            if (old.ReceiptId == receipt.ReceiptId ||
                old.AttemptToken == receipt.AttemptToken) return false;
        receipts.Add(new FishingReceiptRecord { ReceiptId = receipt.ReceiptId,
            AttemptToken = receipt.AttemptToken, Units = receipt.Units });
        CatchUnits += receipt.Units; PendingReceipt = false;
        // Reaching the goal completes the run even from a halted stage; otherwise only
        // AwaitingReceipt returns to Idle, and a halted run keeps its stage and stop reason.
        if (CatchUnits >= policy.GoalUnits) { Stage = FishingStage.Completed;
            Stop = FishingStop.None; }
        else if (Stage == FishingStage.AwaitingReceipt) Stage = FishingStage.Idle;
        StageElapsedSeconds = 0d; return true;
    }

    public void Cancel()
    {
        // A completed run keeps its state; every other stage, including Idle and already halted
        // ones, becomes Interrupted with Cancelled, which ResumeAfterReload does not undo.
        if (Stage != FishingStage.Completed)
            Halt(FishingStage.Interrupted, FishingStop.Cancelled);
    }

    /// <summary>
    /// Returns a reload-interrupted session to idle without counting a new
    /// attempt.  A pending inventory receipt still outranks the recovery claim.
    /// </summary>
    public bool ResumeAfterReload(FishingObservation observation)
    {
        if (Stage != FishingStage.Interrupted ||
            Stop != FishingStop.ReloadInterrupted || PendingReceipt) return false;
        // A not-ready observation leaves the reload interruption in place, and the refreshed
        // readiness is kept in LastReadiness.
        LastReadiness = FishingRules.Evaluate(catalog, request, policy,
            observation, true);
        if (LastReadiness != FishingReadiness.Ready) return false;
        Stage = FishingStage.Idle; Stop = FishingStop.None;
        StageElapsedSeconds = 0d; return true;
    }

    /// <summary>
    /// These are the stages in which signals, time and travel are processed; Idle, Completed,
    /// Interrupted and BudgetExceeded are excluded.
    /// </summary>
    private bool Active => Stage == FishingStage.Casting ||
        Stage == FishingStage.Waiting || Stage == FishingStage.Hooking ||
        Stage == FishingStage.Landing || Stage == FishingStage.AwaitingReceipt;

    /// <summary>
    /// The last Evaluate flag is true only in Casting, matching the true that BeginAttempt passes
    /// when a cast is about to start.
    /// </summary>
    private bool Conditions(FishingObservation observation)
    {
        LastReadiness = FishingRules.Evaluate(catalog, request, policy,
            observation, Stage == FishingStage.Casting);
        if (LastReadiness == FishingReadiness.Ready) return true;
        Halt(FishingStage.Interrupted, FishingStop.Conditions);
        return false;
    }

    /// <summary>
    /// Sets stage and reason together; it leaves PendingReceipt and the counters untouched.
    /// </summary>
    private void Halt(FishingStage stage, FishingStop reason)
    { Stage = stage; Stop = reason; }

    public FishingSnapshot Capture()
    {
        // Receipts go into a new read-only list, each record through its Copy method, and the
        // policy goes through its own Copy.
        var copies = new List<FishingReceiptRecord>(); foreach (var r in receipts)
            copies.Add(r.Copy());
        return new FishingSnapshot { RunId = RunId, World = World, Actor = Actor,
            Fish = request.Fish, Rod = request.Rod, Bait = request.Bait,
            Stage = Stage, Stop = Stop, PendingReceipt = PendingReceipt,
            AttemptToken = AttemptToken, Attempts = Attempts,
            CatchUnits = CatchUnits, ElapsedSeconds = ElapsedSeconds,
            StageElapsedSeconds = StageElapsedSeconds,
            TravelDistance = TravelDistance, Policy = policy.Copy(),
            Receipts = copies.AsReadOnly() };
    }

    /// <summary>
    /// Restores only internally consistent data.  An idle, casting, waiting,
    /// hooking, or landing stage is deliberately interrupted: there is no
    /// more-current bite, fish pull, or landing observation to trust.
    /// </summary>
    public static FishingSession Restore(FishingCatalog catalog,
                                         FishingRequest request,
                                         FishingPolicy policy,
                                         FishingSnapshot snapshot,
                                         string world,
                                         string actor)
    {
        // First pass: identity, request items and an exactly matching policy, defined enum values,
        // and every counter within the range a live session can reach; a null catalog is left to
        // the constructor below.
        if (snapshot == null || request == null || policy == null ||
            snapshot.Policy == null || !policy.Valid || snapshot.Schema != 1 ||
            !FishingRules.Key(snapshot.RunId) || snapshot.RunId.Length > 64 ||
            snapshot.World != world || snapshot.Actor != actor ||
            snapshot.Fish != request.Fish || snapshot.Rod != request.Rod ||
            snapshot.Bait != request.Bait || !SamePolicy(policy, snapshot.Policy) ||
            !Enum.IsDefined(typeof(FishingStage), snapshot.Stage) ||
            !Enum.IsDefined(typeof(FishingStop), snapshot.Stop) ||
            snapshot.Attempts < 0 ||
            snapshot.Attempts > policy.MaximumAttempts ||
            snapshot.CatchUnits < 0 || snapshot.CatchUnits > policy.GoalUnits ||
            !FishingRules.Nonnegative(snapshot.ElapsedSeconds) ||
            snapshot.ElapsedSeconds > policy.TotalSeconds ||
            !FishingRules.Nonnegative(snapshot.StageElapsedSeconds) ||
            snapshot.StageElapsedSeconds > policy.StageSeconds ||
            !FishingRules.Nonnegative(snapshot.TravelDistance) ||
            snapshot.TravelDistance > policy.MaximumTravelDistance ||
            snapshot.Receipts == null || snapshot.Receipts.Count > snapshot.Attempts)
            return null;
        // Second pass, for cross-field agreement. The token must be empty with no attempts and
        // otherwise equal the last attempt's token. Active and completed stages need at least one
        // attempt, and Completed holds exactly when the catch equals the goal. A pending receipt
        // belongs only to AwaitingReceipt or a halt, and Stop must be None in normal stages and a
        // matching reason in Interrupted or BudgetExceeded.
        if (snapshot.Attempts == 0 && snapshot.AttemptToken != "" ||
            snapshot.Attempts > 0 && snapshot.AttemptToken !=
            Token(snapshot.RunId, snapshot.Attempts) ||
            ((snapshot.Stage == FishingStage.Casting ||
              snapshot.Stage == FishingStage.Waiting ||
              snapshot.Stage == FishingStage.Hooking ||
              snapshot.Stage == FishingStage.Landing ||
              snapshot.Stage == FishingStage.AwaitingReceipt ||
              snapshot.Stage == FishingStage.Completed) && snapshot.Attempts == 0) ||
            (snapshot.Stage == FishingStage.Completed &&
             snapshot.CatchUnits != policy.GoalUnits) ||
            (snapshot.Stage != FishingStage.Completed &&
             snapshot.CatchUnits == policy.GoalUnits) ||
            (snapshot.Stage == FishingStage.AwaitingReceipt &&
             !snapshot.PendingReceipt) ||
            (snapshot.PendingReceipt &&
             snapshot.Stage != FishingStage.AwaitingReceipt &&
             snapshot.Stage != FishingStage.Interrupted &&
             snapshot.Stage != FishingStage.BudgetExceeded) ||
            (snapshot.PendingReceipt && snapshot.Attempts == 0) ||
            ((snapshot.Stage == FishingStage.Idle ||
              snapshot.Stage == FishingStage.Casting ||
              snapshot.Stage == FishingStage.Waiting ||
              snapshot.Stage == FishingStage.Hooking ||
              snapshot.Stage == FishingStage.Landing ||
              snapshot.Stage == FishingStage.AwaitingReceipt ||
              snapshot.Stage == FishingStage.Completed) &&
             snapshot.Stop != FishingStop.None) ||
            (snapshot.Stage == FishingStage.Interrupted &&
             snapshot.Stop != FishingStop.Conditions &&
             snapshot.Stop != FishingStop.ReloadInterrupted &&
             snapshot.Stop != FishingStop.Cancelled) ||
            (snapshot.Stage == FishingStage.BudgetExceeded &&
             snapshot.Stop != FishingStop.TimeBudget &&
             snapshot.Stop != FishingStop.StageBudget &&
             snapshot.Stop != FishingStop.AttemptBudget &&
             snapshot.Stop != FishingStop.DistanceBudget)) return null;
        FishingSession session;
        // The constructor re-validates the catalog, ids and request items; its ArgumentException
        // becomes a null result.
        try { session = new FishingSession(catalog, request, policy,
                snapshot.RunId, world, actor); }
        catch (ArgumentException) { return null; }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        // Summed as long so that many large unit counts cannot overflow before the comparison with
        // CatchUnits.
        long total = 0;
        // Each stored receipt needs a unique id and token, valid units, and the token of one of
        // attempts 1 to Attempts, e.g. run "r" with 2 attempts allows only "r/1" and "r/2". It may
        // not carry the current token while a receipt is pending, because that attempt is still
        // unbooked.
        foreach (var receipt in snapshot.Receipts)
        {
            if (receipt == null || !FishingRules.Key(receipt.ReceiptId) ||
                !ids.Add(receipt.ReceiptId) || !tokens.Add(receipt.AttemptToken) ||
                receipt.Units < 1 ||
                receipt.Units > catalog.FindFish(request.Fish).MaximumStack)
                return null;
            bool known = false;
            for (int i = 1; i <= snapshot.Attempts; i++)
                if (receipt.AttemptToken == Token(snapshot.RunId, i)) known = true;
            if (!known || (snapshot.PendingReceipt &&
                           receipt.AttemptToken == snapshot.AttemptToken)) return null;
            total += receipt.Units;
            session.receipts.Add(receipt.Copy());
        }
        if (total != snapshot.CatchUnits) return null;
        // Private setters are written directly, bypassing the transition methods, only after every
        // check has passed.
        session.Attempts = snapshot.Attempts;
        session.CatchUnits = snapshot.CatchUnits;
        session.AttemptToken = snapshot.AttemptToken;
        session.ElapsedSeconds = snapshot.ElapsedSeconds;
        session.StageElapsedSeconds = snapshot.StageElapsedSeconds;
        session.TravelDistance = snapshot.TravelDistance;
        session.Stage = snapshot.Stage; session.Stop = snapshot.Stop;
        session.PendingReceipt = snapshot.PendingReceipt;
        // Idle and in-progress stages become Interrupted with ReloadInterrupted; AwaitingReceipt,
        // Completed and halted stages keep their saved stage and stop.
        if (snapshot.Stage == FishingStage.Idle ||
            snapshot.Stage == FishingStage.Casting ||
            snapshot.Stage == FishingStage.Waiting ||
            snapshot.Stage == FishingStage.Hooking ||
            snapshot.Stage == FishingStage.Landing)
            session.Halt(FishingStage.Interrupted,
                FishingStop.ReloadInterrupted);
        return session;
    }

    /// <summary>
    /// Must produce the same format as BeginAttempt, or restored tokens stop matching.
    /// </summary>
    private static string Token(string run, int attempt) =>
        run + "/" + attempt.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Exact field equality, including the double budgets, so a snapshot restores only under the
    /// policy it was taken with.
    /// </summary>
    private static bool SamePolicy(FishingPolicy a, FishingPolicy b) =>
        a.Enabled == b.Enabled && a.MaximumAttempts == b.MaximumAttempts &&
        a.GoalUnits == b.GoalUnits && a.TotalSeconds == b.TotalSeconds &&
        a.StageSeconds == b.StageSeconds &&
        a.MaximumTravelDistance == b.MaximumTravelDistance &&
        a.StaminaReserve == b.StaminaReserve;
}
