using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// What the companion should do next in a sort run.
/// </summary>
public sealed class ChestSortStep
{
    public ChestSortStepKind Kind { get; }
    public string Chest { get; }              // The chest to walk to and open; for Done, the empty string.
    public ChestSortMove Move { get; }        // The stack at this step (null while tidying).
    public int Units { get; }                 // How many of it to move here.
    public bool Returning { get; }            // This stack is going back to the chest it came from.
    internal ChestSortStep(ChestSortStepKind kind, string chest, ChestSortMove move, int units, bool returning)
    { Kind = kind; Chest = chest; Move = move; Units = units; Returning = returning; }
    public override string ToString() => Kind + " " + Chest
        + (Move != null ? " " + Move.Id + " x" + Units : "");
}

/// <summary>
/// The sort run as a state machine: take stacks, deliver them, bring back what was refused and tidy the
/// listed chests, one step at a time as Complete reports each outcome.
/// </summary>
public sealed class ChestSortRun
{
    /// <summary>
    /// A list walked by pendingIndex rather than a queue, because retries are appended to its end
    /// and run after every earlier move.
    /// </summary>
    private readonly List<Pending> queue = new();                                  // Remaining units, per chest-to-chest move.
    private readonly Queue<string> tidy = new();                                   // Chests left to tidy after the moves.
    private readonly List<Carry> carried = new();                                  // What the companion is carrying.
    private readonly List<Carry> stranded = new();                                 // Stacks that could not be put anywhere.
    private readonly HashSet<string> touched = new(StringComparer.Ordinal);        // Chests taken from, delivered to or tidied.
    private readonly Dictionary<string, int> moved = new(StringComparer.Ordinal);  // Delivered units per move id.
    private State state = State.Done;
    private int pendingIndex, steps, trips, returnIndex;
    private string tidyChest = "";
    private bool unreachableReturn;  // A delivery walk failed on this trip.
    private int returnedUnits;       // Units put back on the trip that just returned.

    public bool Finished => state == State.Done;
    public bool Aborted { get; private set; }
    public string AbortReason { get; private set; } = "";
    public int Planned { get; }
    public int UnitsMoved => moved.Values.Sum();
    public int StacksMoved { get; private set; }
    public int ChestsTidied { get; private set; }
    public int Skipped { get; private set; }
    public int Retried { get; private set; }
    public IReadOnlyCollection<string> ChestsTouched => touched;
    public IReadOnlyList<(ChestSortMove Move, int Units)> Stranded
        => stranded.Select(c => (c.Move, c.Units)).ToList();
    public int CarriedUnits => carried.Sum(c => c.Units);
    public bool Carrying => carried.Count > 0;

    public ChestSortRun(ChestSortPlan plan)
    {
        if (plan == null || plan.Refused || plan.Empty) { state = State.Done; return; }
        foreach (ChestSortMove m in plan.Moves)
            if (m.Units > 0) queue.Add(new Pending { Move = m, Remaining = m.Units });
        foreach (string chest in plan.Tidy) tidy.Enqueue(chest);
        // Counted before any retries, which reuse units already counted here.
        Planned = queue.Sum(p => p.Remaining);
        state = queue.Count > 0 ? State.LoadWalk : tidy.Count > 0 ? State.TidyWalk : State.Done;
        if (state == State.TidyWalk) tidyChest = tidy.Dequeue();
    }

    /// <summary>
    /// Resumes a run from its ledger: the carried stacks are walked back to the chests they came from.
    /// </summary>
    public static ChestSortRun Restore(IReadOnlyList<(ChestSortMove Move, int Units)> carried)
    {
        // Starts from an empty plan, so with nothing carried the run is already finished. With
        // stacks it is marked aborted, so it ends after returning them instead of loading.
        var run = new ChestSortRun(ChestSortPlan.None(false));
        foreach (var (move, units) in carried)
            if (move != null && units > 0) run.carried.Add(new Carry { Move = move, Units = units });
        if (run.carried.Count > 0) { run.Aborted = true; run.AbortReason = "restore"; run.returnIndex = 0; run.state = State.ReturnWalk; }
        return run;
    }

    /// <summary>The carried stacks, for the ledger that outlives a reload.</summary>
    public IReadOnlyList<(ChestSortMove Move, int Units)> CarriedEntries
        => carried.Select(c => (c.Move, c.Units)).ToList();

    public ChestSortStep Current => state switch
    {
        State.LoadWalk => new ChestSortStep(ChestSortStepKind.Walk, Cur.Move.From, Cur.Move, 0, false),
        State.LoadTake => new ChestSortStep(ChestSortStepKind.Take, Cur.Move.From, Cur.Move, Cur.Remaining, false),
        State.DeliverWalk => new ChestSortStep(ChestSortStepKind.Walk, Last.Move.To, Last.Move, 0, false),
        State.DeliverPut => new ChestSortStep(ChestSortStepKind.Put, Last.Move.To, Last.Move, Last.Units, false),
        State.ReturnWalk => new ChestSortStep(ChestSortStepKind.Walk, carried[returnIndex].Move.From, carried[returnIndex].Move, 0, true),
        State.ReturnPut => new ChestSortStep(ChestSortStepKind.Put, carried[returnIndex].Move.From, carried[returnIndex].Move, carried[returnIndex].Units, true),
        State.TidyWalk => new ChestSortStep(ChestSortStepKind.Walk, tidyChest, null, 0, false),
        State.TidyDo => new ChestSortStep(ChestSortStepKind.Tidy, tidyChest, null, 0, false),
        _ => new ChestSortStep(ChestSortStepKind.Done, "", null, 0, false),
    };

    private Pending Cur => queue[pendingIndex];
    /// <summary>
    /// Delivery always handles the stack taken last.
    /// </summary>
    private Carry Last => carried[^1];

    /// <summary>
    /// Stops the run. Anything carried is walked back first; with nothing carried the run ends.
    /// </summary>
    public void Abort(string reason)
    {
        if (state == State.Done) return;
        // Only the first abort reason is kept.
        if (!Aborted) { Aborted = true; AbortReason = reason ?? ""; }
        // A run already walking back keeps its current return.
        if (carried.Count > 0 && state != State.ReturnWalk && state != State.ReturnPut)
        { returnIndex = 0; state = State.ReturnWalk; }
        else if (carried.Count == 0) state = State.Done;
    }

    /// <summary>
    /// Ends the run at once: whatever is carried is counted as stranded.
    /// </summary>
    public void GiveUp()
    {
        if (state == State.Done) return;
        if (!Aborted) { Aborted = true; AbortReason = "grace"; }
        stranded.AddRange(carried);
        carried.Clear();
        state = State.Done;
    }

    /// <summary>Report how the manager's action went: Walk with ok alone, Take with how many were taken, Put with how many the chest accepted.</summary>
    public void Complete(bool ok, int units = 0)
    {
        if (state == State.Done) return;
        switch (state)
        {
            case State.LoadWalk:
                // An aborted run takes nothing more.
                if (Aborted) state = State.Done;
                else if (ok) state = State.LoadTake;
                else RetryOrSkip(0);
                break;
            case State.LoadTake:
            {
                // Taken units stay within 0..Remaining. A failed or empty take skips the rest of
                // the move without a retry.
                int taken = ok ? Math.Max(0, Math.Min(units, Cur.Remaining)) : 0;
                if (taken == 0) { SkipCurrent(); break; }
                Cur.Remaining -= taken;
                carried.Add(new Carry { Move = Cur.Move, Units = taken });
                touched.Add(Cur.Move.From);
                state = Aborted ? State.ReturnWalk : State.DeliverWalk;
                returnIndex = 0;
                // The 161st take aborts the run, and the stack just taken is then walked back.
                if (++trips > 160) Abort("trips");
                break;
            }
            case State.DeliverWalk:
                // A failed walk to the target sends the newest stack back and flags the trip, so
                // it is retried rather than skipped.
                state = ok ? State.DeliverPut : State.ReturnWalk;
                returnIndex = carried.Count - 1;
                if (!ok) unreachableReturn = true;
                break;
            case State.DeliverPut:
            {
                Carry c = Last;
                int put = ok ? Math.Max(0, Math.Min(units, c.Units)) : 0;
                c.Units -= put;
                if (put > 0)
                {
                    moved[c.Move.Id] = moved.TryGetValue(c.Move.Id, out int m) ? m + put : put;
                    touched.Add(c.Move.To);
                    StacksMoved += ChestSortBudget.Slots(put, c.Move.MaxStack);
                }
                // A fully delivered stack ends the trip. Otherwise the rest goes back to its
                // source. If the chest took nothing, the move's remaining units are skipped rather
                // than fetched again.
                if (c.Units == 0) { carried.RemoveAt(carried.Count - 1); AfterTrip(put > 0); }
                else { returnIndex = carried.Count - 1; state = State.ReturnWalk; if (put == 0) { Skipped += Cur.Remaining; Cur.Remaining = 0; } }
                break;
            }
            case State.ReturnWalk:
                // A source that cannot be reached strands that stack, and the next carried one is
                // tried.
                if (ok) state = State.ReturnPut; else { Strand(returnIndex); AfterReturn(); }
                break;
            case State.ReturnPut:
            {
                Carry c = carried[returnIndex];
                int put = ok ? Math.Max(0, Math.Min(units, c.Units)) : 0;
                c.Units -= put;
                returnedUnits += put;
                // Whatever the source would not take back is stranded.
                if (c.Units > 0) Strand(returnIndex); else carried.RemoveAt(returnIndex);
                AfterReturn();
                break;
            }
            case State.TidyWalk:
                // After an abort, tidy chests are passed over without tidying.
                if (ok && !Aborted) state = State.TidyDo; else NextTidy();
                break;
            case State.TidyDo:
                if (ok) { ChestsTidied++; touched.Add(tidyChest); }
                NextTidy();
                break;
        }
        // Every reported outcome counts here; the 901st aborts the run.
        if (++steps > 900) Abort("steps");
    }

    /// <summary>
    /// Moves a carried stack to the stranded list.
    /// </summary>
    private void Strand(int index) { stranded.Add(carried[index]); carried.RemoveAt(index); }

    private void AfterReturn()
    {
        // Removals shrink the list, so the index is kept inside it.
        if (carried.Count > 0) { returnIndex = Math.Min(returnIndex, carried.Count - 1); state = State.ReturnWalk; }
        else if (Aborted) state = State.Done;
        else AfterTrip(false);
    }

    private void SkipCurrent() { Skipped += Cur.Remaining; Cur.Remaining = 0; Advance(); }

    /// <summary>Queues what is left of the current move once more, or counts it as skipped when it was already a retry.</summary>
    private void RetryOrSkip(int returned)
    {
        int left = Cur.Remaining + returned;
        // A move already marked Retry is not queued again, so each move is retried at most once.
        if (left > 0 && !Cur.Retry) { queue.Add(new Pending { Move = Cur.Move, Remaining = left, Retry = true }); Retried++; }
        else Skipped += left;
        Cur.Remaining = 0;
        Advance();
    }

    private void AfterTrip(bool progress)
    {
        // The trip's counters are read and reset before branching so they never carry into the
        // next trip.
        int returned = returnedUnits;
        bool bad = unreachableReturn;
        returnedUnits = 0;
        unreachableReturn = false;
        if (Aborted) { state = carried.Count > 0 ? State.ReturnWalk : State.Done; return; }
        // Some of the stack landed and more remains, so the next load of the same move is fetched.
        if (Cur.Remaining > 0 && progress) { state = State.LoadWalk; return; }
        // The target could not be reached, so the units brought back and those not yet taken get
        // one retry.
        if (bad) { RetryOrSkip(returned); return; }
        // With neither progress nor an unreachable target, what is left and what was brought back
        // are skipped. Example: take 20 of 50, put 15, return 5: 30 + 5 = 35 skipped.
        Skipped += Cur.Remaining + returned;
        Cur.Remaining = 0;
        Advance();
    }

    private void Advance()
    {
        if (Aborted) { state = carried.Count > 0 ? State.ReturnWalk : State.Done; return; }
        pendingIndex++;
        if (pendingIndex < queue.Count) state = State.LoadWalk;
        else NextTidy();
    }

    private void NextTidy()
    {
        if (Aborted && carried.Count == 0) { state = State.Done; return; }
        if (tidy.Count > 0) { tidyChest = tidy.Dequeue(); state = State.TidyWalk; }
        else state = State.Done;
    }

    public override string ToString() => state + " moved=" + UnitsMoved.ToString(CultureInfo.InvariantCulture)
        + "/" + Planned.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// These are classes, so writes to Cur.Remaining and c.Units change the entry held in the list.
    /// As structs those writes would be lost.
    /// </summary>
    private sealed class Pending { public ChestSortMove Move; public int Remaining; public bool Retry; }
    private sealed class Carry { public ChestSortMove Move; public int Units; }
    private enum State : byte { LoadWalk, LoadTake, DeliverWalk, DeliverPut, ReturnWalk, ReturnPut, TidyWalk, TidyDo, Done }
}
