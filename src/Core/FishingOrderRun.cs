namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One step of a governed fishing outing, with the reason it ended when it did.</summary>
public readonly struct FishingOrderCommand
{
    public FishingOrderStep Step { get; }
    public FishingOrderEnd End { get; }
    public FishingOrderCommand(FishingOrderStep step, FishingOrderEnd end = FishingOrderEnd.None)
    { Step = step; End = end; }
}

/// <summary>One order, carried step by step across frames and load hops. A resumed order is a fresh
/// one given the same goal: her legs and her stand are not a saveable thing.</summary>
public sealed class FishingOrderRun
{
    private readonly int goal;
    private readonly int maxCasts;
    private readonly double started;

    public FishingOrderPhase Phase { get; private set; }
    public FishingOrderEnd End { get; private set; }

    public int Goal => goal;
    /// <summary>Casts judged, whatever they won; she really made them and really goes home.</summary>
    public int Casts { get; private set; }
    public int Caught { get; private set; }
    /// <summary>All the searching she did in this order. Unlike the failure count this never
    /// resets.</summary>
    public int Searches { get; private set; }
    public int ThreatInterrupts => threatInterrupts;
    public bool Finished => Phase == FishingOrderPhase.Finished;

    private double rodSince = double.NaN;
    private double lowSince = double.NaN;
    /// <summary>
    /// Negative means the store count has not been read yet.
    /// </summary>
    private int baseline = -1;
    private int dryAtSpot;
    private int searchFailures;
    private int threatInterrupts;
    private int caughtAtCast;
    public FishingOrderRun(int goal, int maxCasts, double now)
    {
        // Held to 1..50, the catch ceiling.
        this.goal = goal < 1 ? 1 : goal > FishingBudget.MaximumMaxCatch ? FishingBudget.MaximumMaxCatch : goal;
        this.maxCasts = FishingBudget.ClampMaxCasts(maxCasts);
        // A non-finite start clock counts as zero.
        started = double.IsNaN(now) || double.IsInfinity(now) ? 0.0 : now;
    }

    /// <summary>Seconds since the order began, on the same clock every entry is given.</summary>
    public double Elapsed(double now) => now - started;

    /// <summary>The order has run past its time budget.</summary>
    public bool Expired(double now) => !(now - started <= FishingBudget.OrderSeconds);

    /// <summary>She searched and had to say how it went. A find carries on to walk in the same breath;
    /// nothing found may simply search again.</summary>
    public void NoteSearch(bool found)
    {
        if (Finished) return;
        Searches++;
        if (found)
        {
            searchFailures = 0;
            dryAtSpot = 0;
            Phase = FishingOrderPhase.Walk;
            return;
        }
        // Counts misses in a row. A find resets the count, so the sixth miss in a row stops the
        // order.
        if (++searchFailures >= FishingBudget.MaximumSearchFailures)
            Stop(FishingOrderEnd.NoFish);
    }

    public void NoteCast(bool started)
    {
        if (Finished) return;
        if (started)
        {
            Casts++;
            // Remembers the count at the cast so the next Fish visit can tell a dry cast from a
            // good one.
            caughtAtCast = Caught;
            Phase = FishingOrderPhase.Fish;
            return;
        }
        Phase = FishingOrderPhase.Search;
        // A cast that did not start counts as a failed search.
        if (++searchFailures >= FishingBudget.MaximumSearchFailures)
            Stop(FishingOrderEnd.NoFish);
    }

    public void NoteThreatInterrupt()
    {
        if (Finished) return;
        // Never reset, so the third interrupt in the whole order stops it.
        if (++threatInterrupts > FishingBudget.MaximumThreatInterrupts)
            Stop(FishingOrderEnd.Threat);
    }

    /// <summary>Ends the order without judging it.</summary>
    public void Cancel(FishingOrderEnd reason = FishingOrderEnd.Cancelled)
    { if (!Finished) Stop(reason == FishingOrderEnd.None ? FishingOrderEnd.Cancelled : reason); }

    private void Stop(FishingOrderEnd reason)
    {
        End = reason;
        Phase = FishingOrderPhase.Finished;
    }

    private FishingOrderCommand Finish() => new(FishingOrderStep.Finish, End);

    /// <summary>What she does next. Every give-up reason lands here and nowhere else, and the reason
    /// it gave up is the one it finishes with.</summary>
    public FishingOrderCommand Next(in FishingOrderInput input)
    {
        if (Finished) return Finish();

        // The first call fixes the store count as the zero point, and catches are counted from
        // there. A negative count starts at zero.
        if (baseline < 0) baseline = input.TotalCaught < 0 ? 0 : input.TotalCaught;
        var gained = input.TotalCaught - baseline;
        // The store is the real count; keep the best one seen so a load mid walk that loses the
        // store cannot hand the player back a catch she already had.
        if (gained > Caught) Caught = gained;

        // Hard gates. A catch already made is kept whatever happens next.
        if (!input.Enabled) { Stop(FishingOrderEnd.Disabled); return Finish(); }
        if (!input.CommandCurrent) { Stop(FishingOrderEnd.NewCommand); return Finish(); }
        if (!input.CommanderOk) { Stop(FishingOrderEnd.CommanderGone); return Finish(); }
        if (!input.ModeOk) { Stop(FishingOrderEnd.ModeChanged); return Finish(); }
        // Complete is tested after the switch-off and command gates but before danger, time and
        // night. So a goal met on a dangerous frame still ends as Complete.
        if (Caught >= goal) { Stop(FishingOrderEnd.Complete); return Finish(); }
        if (input.Danger) { Stop(FishingOrderEnd.Danger); return Finish(); }

        // Budgets are checked before a busy frame can defer anything.
        if (Expired(input.Now)) { Stop(FishingOrderEnd.TimedOut); return Finish(); }
        if (input.Night) { Stop(FishingOrderEnd.Night); return Finish(); }
        if (input.DriverHeld) { Stop(FishingOrderEnd.Held); return Finish(); }

        // The driver is busy this frame; hold.
        if (input.DriverBusy && Phase == FishingOrderPhase.Fish) return new FishingOrderCommand(FishingOrderStep.Hold);
        if (input.DriverBusy) return new FishingOrderCommand(FishingOrderStep.Hold);

        if (Phase == FishingOrderPhase.Fish)
        {
            // This runs once per cast, on the first free visit after it, because the phase leaves
            // Fish here. A cast that raised Caught clears the dry count; the third dry cast in a
            // row sends her to search for a new spot.
            dryAtSpot = Caught > caughtAtCast ? 0 : dryAtSpot + 1;
            Phase = dryAtSpot >= FishingBudget.MaximumDryCastsAtOneSpot
                ? FishingOrderPhase.Search
                : FishingOrderPhase.Prepare;
            // The count belongs to the spot she is leaving.
            if (Phase == FishingOrderPhase.Search) dryAtSpot = 0;
        }

        // Everything about the rod, in one place and checked on every visit.
        if (!input.HasRod) { Stop(FishingOrderEnd.NoRod); return Finish(); }
        if (input.RodBroken) { Stop(FishingOrderEnd.RodBroken); return Finish(); }
        if (input.BaitCount < 1) { Stop(FishingOrderEnd.NoBait); return Finish(); }
        if (input.Overweight) { Stop(FishingOrderEnd.Full); return Finish(); }

        // The budget stands between every cast she makes, whichever phase asks for another one.
        if (Casts >= maxCasts) { Stop(FishingOrderEnd.CastBudget); return Finish(); }

        if (input.LowStamina)
        {
            // The tired clock starts at the first low frame and clears when stamina recovers. She
            // holds for up to sixty seconds before giving up.
            if (double.IsNaN(lowSince)) lowSince = input.Now;
            if (input.Now - lowSince > FishingBudget.TiredSeconds)
            { Stop(FishingOrderEnd.Tired); return Finish(); }
            return new FishingOrderCommand(FishingOrderStep.Hold);
        }
        lowSince = double.NaN;

        switch (Phase)
        {
            case FishingOrderPhase.Prepare:
                if (input.RodReady)
                {
                    Phase = FishingOrderPhase.Search;
                    rodSince = double.NaN;
                    return new FishingOrderCommand(FishingOrderStep.Search);
                }
                // Same pattern for the rod: more than three seconds unready ends the order.
                if (double.IsNaN(rodSince)) rodSince = input.Now;
                if (input.Now - rodSince > FishingBudget.RodReadySeconds)
                { Stop(FishingOrderEnd.RodUnavailable); return Finish(); }
                return new FishingOrderCommand(FishingOrderStep.PrepareRod);
            case FishingOrderPhase.Search:
                if (!input.RodReady) { Phase = FishingOrderPhase.Prepare; rodSince = double.NaN; return new FishingOrderCommand(FishingOrderStep.PrepareRod); }
                if (!input.SearchDue) return new FishingOrderCommand(FishingOrderStep.Hold);
                return new FishingOrderCommand(FishingOrderStep.Search);
            case FishingOrderPhase.Walk:
                // A lost site drops her back to search; the search itself waits for the next
                // frame.
                if (!input.SiteValid) { Phase = FishingOrderPhase.Search; return new FishingOrderCommand(FishingOrderStep.Hold); }
                if (input.AtSite) { Phase = FishingOrderPhase.Cast; return new FishingOrderCommand(FishingOrderStep.Hold); }
                return new FishingOrderCommand(FishingOrderStep.Move);
            case FishingOrderPhase.Cast:
                if (!input.RodReady) { Phase = FishingOrderPhase.Prepare; rodSince = double.NaN; return new FishingOrderCommand(FishingOrderStep.PrepareRod); }
                return new FishingOrderCommand(FishingOrderStep.Cast);
            // Any other phase restarts at Search with a hold.
            default:
                Phase = FishingOrderPhase.Search;
                return new FishingOrderCommand(FishingOrderStep.Hold);
        }
    }
}
