namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One decision from the pass.</summary>
public readonly struct CollectAction
{
    /// <summary>Kind.</summary>
    public CollectActionKind Kind { get; }
    /// <summary>X.</summary>
    public float X { get; }
    /// <summary>Z.</summary>
    public float Z { get; }
    /// <summary>Walk stop-range.</summary>
    public float Stop { get; }
    /// <summary>Target ledger id.</summary>
    public long Target { get; }
    /// <summary>Expected prefab of the target.</summary>
    public string Item { get; }
    /// <summary>Why the pass ended.</summary>
    public CollectEnd End { get; }

    /// <summary>Begins an action object.</summary>
    public CollectAction(CollectActionKind kind, float x = 0, float z = 0, float stop = 0,
        long target = 0, string item = "", CollectEnd end = default)
        => (Kind, X, Z, Stop, Target, Item, End) = (kind, x, z, stop, target, item ?? "", end);

    /// <summary>For tests and diagnostics.</summary>
    public override string ToString() => Kind + (End != CollectEnd.None ? "/" + End : "");
}

/// <summary>What one automaton decision reads; pure data, no game types.</summary>
public sealed class CollectView
{
    /// <summary>Injected clock (seconds).</summary>
    public double Now;
    /// <summary>Behaviour anchor X.</summary>
    public float X;
    /// <summary>Behaviour anchor Z.</summary>
    public float Z;
    /// <summary>The target is still present.</summary>
    public bool TargetPresent;
    /// <summary>Spot X.</summary>
    public float SpotX;
    /// <summary>Spot Z.</summary>
    public float SpotZ;
    /// <summary>The target's level.</summary>
    public int Level;
    /// <summary>Loose units within grab reach right now.</summary>
    public bool CarryFull;
    /// <summary>A chest transfer is still running.</summary>
    public bool DepositRunning;
    /// <summary>The carry has room for what an extraction drops.</summary>
    public bool RoomForExtract = true;
    /// <summary>Loose units within grab reach right now.</summary>
    public int Lying;
}

/// <summary>The pass's automaton; pure.</summary>
public sealed class CollectRoundJob
{
    /// <summary>Extraction reach.</summary>
    public const float ExtractReach = 2.6f;
    /// <summary>Pickup reach.</summary>
    public const float PickReach = 1.6f;
    /// <summary>Stop fraction rule.</summary>
    public const float WalkStopFactor = 0.6f;
    /// <summary>Progress this far over the best distance resets the stall clock.</summary>
    public const float StallProgress = 0.5f;
    /// <summary>Whole-pass ceiling.</summary>
    public const double RoundSeconds = 300;
    /// <summary>Deposit ceiling.</summary>
    public const double DepositSeconds = 300;
    /// <summary>One approach ceiling.</summary>
    public const double ApproachSeconds = 45;
    /// <summary>No-progress ceiling.</summary>
    public const double StallSeconds = 12;
    /// <summary>Settle dwell.</summary>
    public const double SettleSeconds = 0.8;
    /// <summary>Wait after an extraction once nothing lies in reach.</summary>
    public const double ExtractWaitSeconds = 3;
    /// <summary>Wait while extracted units are still missing.</summary>
    public const double StragglerWaitSeconds = 8;
    /// <summary>Pick-up spacing.</summary>
    public const double PickPauseSeconds = 0.5;
    /// <summary>Pickup attempts without a gain.</summary>
    public const int MaximumPicks = 4;
    /// <summary>Per target across walks.</summary>
    public const int MaximumTargetPicks = 24;

    private readonly System.Collections.Generic.List<CollectTarget> queue = new();
    private readonly System.Collections.Generic.List<(long, CollectSkip)> skips = new();
    private int index;
    private int picks;
    private int targetPicks;
    private int gathered;
    private int extractedUnits;
    /// <summary>
    /// lastPickAt starts at negative infinity, so the first pick is never held back by the pick
    /// pause.
    /// </summary>
    private double deadline, phaseSince, approachSince, progressAt, extractedAt, depositSince, lastPickAt = double.NegativeInfinity;
    private float bestDistance;
    private bool extractAsked, extractPending, depositAsked;

    /// <summary>Current phase.</summary>
    public CollectPhase Phase { get; private set; }
    /// <summary>End reason once Ended.</summary>
    public CollectEnd Result { get; private set; }
    /// <summary>Targets finished.</summary>
    public int Done { get; private set; }
    /// <summary>Total queued.</summary>
    public int Targets { get; private set; }

    /// <summary>Still walking the plan.</summary>
    public bool Active => Phase != CollectPhase.Ended;
    /// <summary>The target being worked (null after the end).</summary>
    public CollectTarget? Current => index < queue.Count ? queue[index] : null;
    /// <summary>Skipped targets and why.</summary>
    public System.Collections.Generic.IReadOnlyList<(long, CollectSkip)> Skips => skips;
    /// <summary>The deposit has been asked for.</summary>
    public bool DepositRequested => depositAsked;

    private CollectRoundJob() { }

    /// <summary>Begins a job.</summary>
    public static CollectRoundJob Start(CollectPlan? plan, double now)
    {
        var job = new CollectRoundJob { deadline = now + RoundSeconds };
        if (plan != null) job.queue.AddRange(plan.Targets);
        job.Targets = job.queue.Count;
        // An empty plan still enters Walk; the first Step finds no target and finishes as Done,
        // which still runs the deposit.
        job.Enter(CollectPhase.Walk, now);
        job.approachSince = job.progressAt = now;
        job.bestDistance = float.MaxValue;
        return job;
    }

    /// <summary>Player aborted: nothing after this.</summary>
    public CollectAction Cancel()
    {
        // Unlike Finish, a cancel ends at once, with no deposit phase.
        Result = CollectEnd.Cancelled;
        Phase = CollectPhase.Ended;
        return new CollectAction(CollectActionKind.End, end: CollectEnd.Cancelled);
    }

    private void Enter(CollectPhase phase, double now) { Phase = phase; phaseSince = now; }

    private CollectAction EndNow(CollectEnd end)
    {
        Result = end;
        Phase = CollectPhase.Ended;
        return new CollectAction(CollectActionKind.End, end: end);
    }

    private static CollectAction Hold()
        => new(CollectActionKind.Hold);

    private void NextTarget(double now, CollectSkip? skip)
    {
        var cur = Current;
        // A target is either recorded as skipped or counted as done, never both; past the end of
        // the queue neither happens.
        if (skip != null && cur != null) skips.Add((cur.Id, skip.Value));
        else if (cur != null) Done++;
        index++;
        // Per-target budgets and extraction flags restart for the next target.
        extractedUnits = gathered = targetPicks = picks = 0;
        extractAsked = extractPending = false;
        Enter(CollectPhase.Walk, now);
        approachSince = progressAt = now;
        bestDistance = float.MaxValue;
    }

    private CollectAction Skip(double now, CollectSkip why)
    {
        NextTarget(now, why);
        return Hold();
    }

    /// <summary>Extraction observed (or refused); a refusal skips the
    /// target.</summary>
    public void NoteExtracted(bool ok, double now, int units = 0)
    {
        extractPending = false;
        // A refused extraction is recorded as Unreachable and moves on.
        if (!ok) { NextTarget(now, CollectSkip.Unreachable); return; }
        extractedAt = now;
        // Without a reported count the wait expects the target's Expect, and at least one unit.
        extractedUnits = units > 0 ? units : System.Math.Max(1, Current?.Expect ?? 1);
        Enter(CollectPhase.Settle, now);
    }

    /// <summary>Observed pickup delta; a waiting zero gives the attempt back.</summary>
    public void NotePicked(int units, bool waiting = false)
    {
        // A gain clears the attempt count and restarts the Gather clock from the last pick. A
        // waiting zero hands back one attempt, never going below zero.
        if (units > 0) { gathered += units; picks = 0; phaseSince = lastPickAt; }
        else if (waiting && picks > 0) picks--;
    }

    /// <summary>One tick: next action for the node's verbs.</summary>
    public CollectAction Step(CollectView view)
    {
        if (Phase == CollectPhase.Ended)
            return new CollectAction(CollectActionKind.End, end: Result);
        // A null view or an unusable clock holds without changing any state.
        if (view == null || double.IsNaN(view.Now) || double.IsInfinity(view.Now)) return Hold();
        var now = view.Now;
        // The deadline never cuts short a deposit already under way.
        if (Phase != CollectPhase.Deposit && now > deadline) return Finish(now, CollectEnd.Timeout);
        if (Phase == CollectPhase.Deposit) return StepDeposit(view);

        var target = Current;
        if (target == null) return Finish(now, CollectEnd.Done);
        // a requested extraction holds the turn until it reports
        if (extractPending) return Hold();
        if (!view.TargetPresent)
        {
            // gone after our own picks: the target is done
            if (Phase == CollectPhase.Gather && targetPicks > 0)
            {
                // The target vanishing after our own picks means it was fully taken, so it counts
                // as done.
                NextTarget(now, null);
                return Hold();
            }
            return Skip(now, CollectSkip.Gone);
        }
        var reach = HandFeedRules.Distance(view.X, view.Z, view.SpotX, view.SpotZ);
        switch (Phase)
        {
            case CollectPhase.Walk:
                var needsExtract = target.NeedsExtract && !extractAsked;
                // A source that has meanwhile emptied is skipped before any walk.
                if (needsExtract && view.Level < 1) return Skip(now, CollectSkip.Emptied);
                if (needsExtract && !view.RoomForExtract)
                {
                    // No room for the drop ends the whole pass as Full; walking on to the next
                    // target could not help.
                    NextTarget(now, CollectSkip.NoRoom);
                    return Finish(now, CollectEnd.Full);
                }

                // an extraction works from further away than a pickup
                var wantReach = needsExtract ? ExtractReach : PickReach;
                if (reach <= wantReach)
                {
                    if (needsExtract)
                    {
                        // extractAsked stays set for this target, so the next Walk step goes
                        // straight to gathering instead of extracting again.
                        extractAsked = true;
                        extractPending = true;
                        return new CollectAction(CollectActionKind.Extract,
                            x: view.SpotX, z: view.SpotZ, target: target.Id, item: target.Item);
                    }
                    Enter(CollectPhase.Gather, now);
                    // The recursion is only one level deep, because Gather never re-enters Walk or
                    // Settle.
                    return Step(view);
                }
                // The approach ceiling counts from the start of this target's approach, and
                // progress never resets it.
                if (now - approachSince > ApproachSeconds) return Skip(now, CollectSkip.Stalled);
                // Only a gain of more than 0.5 over the best distance resets the stall clock.
                // Example: from best 10, 9.6 does not count but 9.4 does.
                if (reach < bestDistance - StallProgress) { bestDistance = reach; progressAt = now; }
                else if (now - progressAt > StallSeconds) return Skip(now, CollectSkip.Stalled);
                // Stop range: 2.6 * 0.6 = 1.56 for an extraction and 1.6 * 0.6 = 0.96 for a
                // pickup, never below 0.5.
                return new CollectAction(CollectActionKind.Walk, x: view.SpotX, z: view.SpotZ,
                    stop: System.Math.Max(0.5f, wantReach * WalkStopFactor), target: target.Id, item: target.Item);

            case CollectPhase.Settle:
                // After an extraction the body faces the spot for 0.8 s so the drops can land
                // before gathering starts.
                if (now - phaseSince < SettleSeconds)
                    return new CollectAction(CollectActionKind.Face, x: view.SpotX, z: view.SpotZ,
                        target: target.Id);
                Enter(CollectPhase.Gather, now);
                return Step(view);

            case CollectPhase.Gather:
                if (view.Lying <= 0)
                {
                    // after an extraction, wait for the dropped units: longer while
                    // some of them are still missing
                    if (target.NeedsExtract
                        && now - extractedAt < (gathered < extractedUnits ? StragglerWaitSeconds : ExtractWaitSeconds))
                        return Hold();
                    NextTarget(now, null);
                    return Hold();
                }
                if (view.CarryFull)
                {
                    NextTarget(now, CollectSkip.NoRoom);
                    return Finish(now, CollectEnd.Full);
                }
                // MaximumPicks counts attempts since the last gain; MaximumTargetPicks caps all
                // attempts on this target.
                if (picks >= MaximumPicks || targetPicks >= MaximumTargetPicks)
                    return Skip(now, CollectSkip.Left);
                if (reach > PickReach)
                {
                    if (now - phaseSince > ApproachSeconds) return Skip(now, CollectSkip.Stalled);
                    return new CollectAction(CollectActionKind.Walk, x: view.SpotX, z: view.SpotZ,
                        stop: PickReach * WalkStopFactor, target: target.Id, item: target.Item);
                }
                // lastPickAt is not reset per target, so the 0.5 s spacing also holds across
                // targets.
                if (now - lastPickAt < PickPauseSeconds) return Hold();
                picks++;
                targetPicks++;
                lastPickAt = now;
                return new CollectAction(CollectActionKind.PickUp, x: view.SpotX, z: view.SpotZ,
                    target: target.Id, item: target.Item);
        }
        return Hold();
    }

    private CollectAction Finish(double now, CollectEnd end)
    {
        Result = end;
        // Result is kept; the deposit itself is requested on the next Step.
        Enter(CollectPhase.Deposit, now);
        depositSince = now;
        depositAsked = false;
        return Hold();
    }

    private CollectAction StepDeposit(CollectView view)
    {
        if (!depositAsked)
        {
            depositAsked = true;
            return new CollectAction(CollectActionKind.Deposit);
        }
        // Waits while the transfer runs, for at most 300 s, then ends with the earlier Result
        // either way.
        if (view.DepositRunning && view.Now - depositSince <= DepositSeconds) return Hold();
        Phase = CollectPhase.Ended;
        return new CollectAction(CollectActionKind.End, end: Result);
    }
}
