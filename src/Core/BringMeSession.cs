using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The conservation of an errand's units: what the errand meant to take,
/// what the chests gave, what reached the owner and what was lost, and what
/// still waits in the companion's pack (<see cref="Residual"/>).
/// Non-positive amounts, taking more than planned and booking more than the
/// residual are refused, so a single wrong prediction cannot slip a negative
/// number into the ledger.
/// </summary>
public sealed class BringMeLedger
{
    public int Planned { get; }

    public int Taken { get; private set; }

    public int Delivered { get; private set; }

    public int Gone { get; private set; }

    /// <summary>
    /// This never goes negative, because Delivered and Gone are only booked within the Residual.
    /// </summary>
    public int Residual => Taken - Delivered - Gone;

    public BringMeLedger(int planned)
    {
        // A negative plan becomes 0, so every NoteTaken call refuses.
        Planned = Math.Max(0, planned);
    }

    public bool NoteTaken(int units)
    {
        // The long cast keeps Taken + units from wrapping around before it is compared with
        // Planned.
        if (units < 1 || (long)Taken + units > Planned)
        {
            return false;
        }
        Taken += units;
        return true;
    }

    public bool NoteDelivered(int units)
    {
        // A refusal leaves every count unchanged, and the caller sees false.
        if (units < 1 || units > Residual)
        {
            return false;
        }
        Delivered += units;
        return true;
    }

    public bool NoteGone(int units)
    {
        if (units < 1 || units > Residual)
        {
            return false;
        }
        Gone += units;
        return true;
    }

    /// <summary>What honestly counts as "in my hand" once the pack no longer
    /// holds more than remains from this errand.</summary>
    public int HandNow(int inPack)
        => Math.Max(0, Math.Min(Residual, inPack));
}

/// <summary>Everything the session needs to know about the world at one
/// tick, already measured in metres.</summary>
public readonly struct BringMeTick
{
    public readonly float Now;
    public readonly float CommanderDistance;
    public readonly bool NewCommand;
    public readonly bool CommanderGone;
    public readonly bool Danger;
    public readonly bool FetchOver;
    public readonly bool InHandRange;

    public BringMeTick(float now, bool newCommand, bool commanderGone,
        float commanderDistance, bool danger, bool fetchOver, bool inHandRange)
    {
        Now = now;
        NewCommand = newCommand;
        CommanderGone = commanderGone;
        CommanderDistance = commanderDistance;
        Danger = danger;
        FetchOver = fetchOver;
        InHandRange = inHandRange;
    }
}

/// <summary>One honest answer of the session; the report words belong to the
/// text class, not to this step.</summary>
public readonly struct BringMeDecision
{
    public readonly BringMeStep Step;

    public readonly BringMeEnd End;

    public BringMeDecision(BringMeStep step, BringMeEnd end = BringMeEnd.None)
    {
        Step = step;
        End = end;
    }
}

/// <summary>
/// The phase runner of the errand without Unity: fetch from the chests
/// (<see cref="BringMePhase.Fetch"/>), return (
/// <see cref="BringMePhase.Return"/>), hand what was taken over
/// (<see cref="BringMePhase.Handover"/>), release when the owner has the units
/// or when the errand can no longer be finished in the owner's interest.
/// The caller reports <see cref="NoteHand"/> after each handover attempt.
/// </summary>
public sealed class BringMeSession
{
    private readonly float started;

    private readonly float range;

    private float phaseAt;

    public BringMeLedger Ledger { get; }

    public BringMePhase Phase { get; private set; }

    public BringMeEnd Ended { get; private set; }

    public int HandFailures { get; private set; }

    public BringMeSession(BringMeLedger ledger, float now, float commanderRange)
    {
        Ledger = ledger;
        started = now;
        phaseAt = now;
        range = BringMeLimits.ClampRange(commanderRange);
    }

    /// <summary>
    /// The first end wins. Later calls still mark the session Done but keep the reason already
    /// recorded.
    /// </summary>
    private BringMeDecision Finish(BringMeEnd end)
    {
        Phase = BringMePhase.Done;
        if (Ended == BringMeEnd.None)
        {
            Ended = end;
        }
        return new BringMeDecision(BringMeStep.End, Ended);
    }

    public BringMeDecision Tick(BringMeTick t)
    {
        // Done is terminal, and every tick after it repeats the same end.
        if (Phase == BringMePhase.Done)
        {
            return new BringMeDecision(BringMeStep.End, Ended);
        }
        // The order matters here: a new command outranks leaving, distance, danger and the overall
        // limit. The 420 s limit counts from the start of the errand, not from the start of the
        // phase.
        if (t.NewCommand)
        {
            return Finish(BringMeEnd.NewOrder);
        }
        // The errand ends as soon as the commander is gone, too far away or in
        // danger, or when the whole errand has run out of time.
        if (t.CommanderGone)
        {
            return Finish(BringMeEnd.CommanderGone);
        }
        // A NaN distance counts as far. Unlike the gate, a negative distance is not checked here.
        if (float.IsNaN(t.CommanderDistance) || t.CommanderDistance > range)
        {
            return Finish(BringMeEnd.CommanderFar);
        }
        if (t.Danger)
        {
            return Finish(BringMeEnd.Danger);
        }
        if (t.Now - started > 420f)
        {
            return Finish(BringMeEnd.TimedOut);
        }

        if (Phase == BringMePhase.Fetch)
        {
            // Fetching goes on until the caller says it is over or the fetch
            // time runs out.
            if (!t.FetchOver && t.Now - phaseAt <= 240f)
            {
                return new BringMeDecision(BringMeStep.Fetch);
            }
            // If anything was taken, the errand moves on to Return in the same tick instead of
            // ending.
            if (Ledger.Taken == 0)
            {
                return Finish(BringMeEnd.NothingTaken);
            }
            Phase = BringMePhase.Return;
            phaseAt = t.Now;
        }

        // The Return phase gets its own 120 s from when it was entered.
        if (Phase == BringMePhase.Return)
        {
            if (!t.InHandRange)
            {
                if (t.Now - phaseAt <= 120f)
                {
                    return new BringMeDecision(BringMeStep.Walk);
                }
                return Finish(BringMeEnd.TimedOut);
            }
            Phase = BringMePhase.Handover;
            phaseAt = t.Now;
            // Failures reset on every entry to Handover, including after walking back.
            HandFailures = 0;
        }

        // If the residual reaches zero with nothing delivered, everything taken was booked as
        // gone.
        if (Ledger.Residual == 0)
        {
            return Finish(Ledger.Delivered > 0 ? BringMeEnd.Delivered : BringMeEnd.KeptInPack);
        }
        // Out of hand range again: walk back to the commander.
        if (!t.InHandRange)
        {
            // Falling back to Return restarts the 120 s walking clock.
            Phase = BringMePhase.Return;
            phaseAt = t.Now;
            return new BringMeDecision(BringMeStep.Walk);
        }
        // phaseAt is not reset between attempts, so the 20 s covers the whole handover. After four
        // empty attempts the errand also ends.
        if (HandFailures >= 4
            || t.Now - phaseAt > 20f)
        {
            return Finish(BringMeEnd.KeptInPack);
        }
        return new BringMeDecision(BringMeStep.Hand);
    }

    /// <summary>The caller reports that <paramref name="moved"/> units reached
    /// the owner's pack since the last handover. Nothing before
    /// <see cref="BringMePhase.Handover"/> and nothing while the ledger
    /// refuses the amount counts, and <c>false</c> leaves the ledger
    /// untouched; a handover that moved nothing counts as a failure.</summary>
    public bool NoteHand(int moved)
    {
        if (Phase != BringMePhase.Handover)
        {
            return false;
        }
        // An empty handover counts as a failure but is accepted, so the call returns true.
        if (moved < 1)
        {
            HandFailures++;
            return true;
        }
        // An amount the ledger refuses returns false and does not add to HandFailures.
        return Ledger.NoteDelivered(moved);
    }
}
