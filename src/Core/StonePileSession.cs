/*
 * Tidies loose drops in two stages on each Tick: it picks until a stack or unit cap is hit or no
 * drop remains, then walks to the spot and drops until nothing is carried. The caller acts on each
 * decision and reports the outcome through NotePick, NoteDrop and NoteDropRefused. Tick starts the
 * session itself on first use. A new order, a threat or 150 s end it early.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

public readonly struct PileDecision
{
    public readonly PileStep Step;
    public readonly PileFail Fail;
    /// <summary>
    /// Fail carries the reason for a Fail step and is None for Done and ordinary steps.
    /// </summary>
    public PileDecision(PileStep step, PileFail fail = PileFail.None) { Step = step; Fail = fail; }
}

/// <summary>
/// Pure tidy loop for loose drops: pick them up, then drop them at a spot.
/// Tick() returns decisions; caller acts.
/// </summary>
public sealed class StonePileSession
{
    /// <summary>
    /// Picking stops at whichever cap is reached first: four picks of 10 units each are full at 4
    /// stacks with only 40 units.
    /// </summary>
    public const int MaxStacks = 4;
    public const int MaxUnits = 60;
    public const int MaxErrandsPerOrder = 2;
    public const int MinUnits = 6;
    public const double MaxSeconds = 150.0;
    public const float ReachDrop = 1.6f;
    public const float ReachSpot = 1.8f;
    public const float StallSeconds = 6.0f;

    public int Stacks { get; private set; }
    public int Picked { get; private set; }
    public int Dropped { get; private set; }
    /// <summary>
    /// Carry is derived from the two totals, so it cannot drift from them.
    /// </summary>
    public int Carry { get { return Picked - Dropped; } }
    public bool Finished { get; private set; }
    public PileFail Failure { get; private set; }

    private enum Mode : byte { ToDrop, ToSpot, Dropping }
    private Mode mode;
    private double startedAt;
    /// <summary>
    /// Lets Tick start the session by itself when Start was never called.
    /// </summary>
    private bool started;
    private int dropRefusals;

    public const int MaxDropRefusals = 3;

    public void Start(double now)
    {
        startedAt = now;
        started = true;
        mode = Mode.ToDrop;
        Stacks = Picked = Dropped = 0;
        dropRefusals = 0;
        Finished = false;
        Failure = PileFail.None;
    }

    /// <summary>
    /// With 6 loose units and 1 errand already run, this is worth it; a third errand is not.
    /// </summary>
    public static bool Worth(int looseUnits, int errandsThisOrder)
    {
        return looseUnits >= MinUnits && errandsThisOrder < MaxErrandsPerOrder;
    }

    /// <summary>
    /// Each positive pick counts as one stack; zero or negative picks are ignored.
    /// </summary>
    public void NotePick(int units)
    {
        if (units > 0) { Picked += units; Stacks++; }
    }

    public void NoteDrop(int units)
    {
        // The drop is clamped to what is carried, so Dropped never exceeds Picked: carrying 5 and
        // reporting 8 adds 5.
        if (units > 0) Dropped += Math.Min(units, Math.Max(0, Carry));
    }

    public void NoteDropRefused()
    {
        dropRefusals++;
    }

    private PileDecision End(PileFail fail)
    {
        Finished = true;
        Failure = fail;
        return new PileDecision(fail == PileFail.None ? PileStep.Done : PileStep.Fail, fail);
    }

    public PileDecision Tick(in PileTick t)
    {
        if (!started) Start(t.Now);
        // Once finished, Tick repeats the stored result without ending again.
        if (Finished) return new PileDecision(Failure == PileFail.None ? PileStep.Done : PileStep.Fail, Failure);
        if (t.NewOrder) return End(PileFail.NewOrder);
        if (t.Threat) return End(PileFail.Threat);
        if (t.Now - startedAt > MaxSeconds) return End(PileFail.Time);

        bool full = Stacks >= MaxStacks || Picked >= MaxUnits;

        if (mode == Mode.ToDrop)
        {
            if (full || !t.HaveDrop)
            {
                if (Carry <= 0) return End(PileFail.None);
                mode = Mode.ToSpot;
            }
            else
            {
                if (t.Busy) return new PileDecision(PileStep.Wait);
                // A stall while heading to a drop skips that drop. At the spot, a stall ends the
                // errand with Stand.
                if (t.Stalled) return new PileDecision(PileStep.SkipDrop);
                if (t.DistanceToDrop > ReachDrop) return new PileDecision(PileStep.WalkToDrop);
                return new PileDecision(PileStep.Pick);
            }
        }

        if (mode == Mode.ToSpot)
        {
            if (!t.SpotKnown) return End(PileFail.NoSpot);
            if (t.Busy) return new PileDecision(PileStep.Wait);
            if (t.DistanceToSpot > ReachSpot)
            {
                if (t.Stalled) return End(PileFail.Stand);
                return new PileDecision(PileStep.WalkToSpot);
            }
            // This falls through, so Drop is returned in the same tick. Dropping never rechecks
            // the distance.
            mode = Mode.Dropping;
        }

        if (Carry <= 0) return End(PileFail.None);
        // Three refused drops end the errand with Stand.
        if (dropRefusals >= MaxDropRefusals) return End(PileFail.Stand);
        return new PileDecision(PileStep.Drop);
    }
}
