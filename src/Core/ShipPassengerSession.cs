namespace Altarex.Valheim.LivingCompanion.Core;

// One walk to a ship the commander is roughly beside, confirm on the deck, then one walk back when they leave it, on its own from a theme. Only the end permits a method. Done is arrival, a rider not a finished job, like the caravan walk, so the one episode guard is charged here once and every leg spends the same shrinking allowance, not once per method. A disembark forced by a Go is not this class, so it cannot charge the guard.
public sealed class ShipPassengerSession
{
    /// <summary>
    /// Clock fields hold the now values passed in. checkDistance, offDeckSince and leftSince use -1
    /// for not yet measured, and waitStarted uses 0.
    /// </summary>
    private float startedAt; private float phaseStarted;
    private float lastTick; private float checkAt;
    private float checkDistance; private float lastJump;
    private float offDeckSince; private float leftSince;
    private float waitStarted; private bool waitReported; private bool moving;

    public ShipExitKind ExitKind { get; private set; } = ShipExitKind.None;
    public ShipPhase Phase { get; private set; } = ShipPhase.Idle;
    public ShipEnd EndReason { get; private set; } = ShipEnd.None;
    public int Jumps { get; private set; }
    public int DisembarkAttempts { get; private set; }
    public bool Boarded { get; private set; }
    public ShipWait CurrentWait { get; private set; } = ShipWait.None;

    /// <summary>
    /// Idle and the three end phases are inactive. Step and Abort do nothing then, and Begin
    /// accepts a new start only then.
    /// </summary>
    public bool Active => Phase == ShipPhase.Approaching || Phase == ShipPhase.Climbing
        || Phase == ShipPhase.Aboard || Phase == ShipPhase.Disembarking;
    /// <summary>
    /// On the deck the body counts as moving only while Station walks it back to its spot. The
    /// other active phases always count as moving.
    /// </summary>
    public bool Moving => Active && (Phase != ShipPhase.Aboard || moving);
    public bool Ended => Phase == ShipPhase.Done || Phase == ShipPhase.Failed || Phase == ShipPhase.Aborted;

    // A step here is one that walks the body. The board for a few seconds is expected, station is none of them.
    private bool MovementPhase => Phase == ShipPhase.Approaching || Phase == ShipPhase.Climbing
        || Phase == ShipPhase.Disembarking;

    /// <summary>
    /// Clears every counter, DisembarkAttempts included. Begin puts that one back after calling
    /// this.
    /// </summary>
    public void Reset()
    {
        Phase = ShipPhase.Idle; EndReason = ShipEnd.None;
        Jumps = 0; DisembarkAttempts = 0; Boarded = false;
        CurrentWait = ShipWait.None; ExitKind = ShipExitKind.None;
        startedAt = phaseStarted = lastTick = checkAt = lastJump = waitStarted = 0;
        checkDistance = -1; offDeckSince = leftSince = -1;
        waitReported = moving = false;
    }

    // Active this many seconds is spending the same episode allowance underway and on the deck, because the walk back is one episode, not a trip per method. Disengage keeps the used count, the next theme falls back quietly.
    public bool Begin(float now, bool aboard)
    {
        if (!ShipPassengerRules.Finite(now) || Active) return false;
        // Reset would zero the disembark count. Carrying it over keeps a restart from refilling
        // the limit of two leaves, which clears only when the commander is seen back on the deck.
        int spent = DisembarkAttempts;
        Reset();
        DisembarkAttempts = spent;
        // With every clock starting here, the first Step measures staleness, phase limits and the
        // 28 second episode from Begin.
        startedAt = phaseStarted = lastTick = checkAt = now;
        checkDistance = -1;
        // Starting on the deck skips BoardedNow, so this session sends no JustBoarded step.
        if (aboard) { Phase = ShipPhase.Aboard; Boarded = true; }
        else Phase = ShipPhase.Approaching;
        return true;
    }

    // Nobody ticked through the movement steps since the last one, the track went unstepped a stand, a dialogue, a cutscene, knockdowns. If it kept walking here the next step would be charged as a single gap and could end while the walk was no longer the heartbeats own. Aboard is excluded, the board waits on the deck for a few seconds and that is expected.
    public bool IsStale(float now) => MovementPhase && ShipPassengerRules.Finite(now) && (now - lastTick > 1.5f || now < lastTick);

    // A Go retired the commander or the ship, the walk ends without the guard, otherwise a commander's own order would leave a body walking while it no longer answers her. Settled is untouched, the order stands as she gave it.
    public void Abort(ShipEnd reason)
    {
        // An ended session keeps its own reason. None becomes Cancelled so an aborted session
        // always carries a reason.
        if (!Active) return;
        EndReason = reason == ShipEnd.None ? ShipEnd.Cancelled : reason;
        Phase = ShipPhase.Aborted;
    }

    private ShipStep End(ShipPhase phase, ShipEnd reason)
    {
        Phase = phase; EndReason = reason;
        return new ShipStep { Action = ShipAction.None, Phase = phase, End = reason };
    }

    /// <summary>
    /// Phase is read when the step is built, so the caller sees any transition made earlier in the
    /// same tick.
    /// </summary>
    private ShipStep Act(ShipAction action, ShipWait wait = ShipWait.None, bool boarded = false, bool report = false) => new()
    {
        Action = action, Phase = Phase, End = ShipEnd.None,
        Wait = wait, JustBoarded = boarded, ReportWait = report,
    };

    /// <summary>
    /// Only these four ends count as failures. ShipTooFast, Danger, Stale, Overboard, Swimming and
    /// the other aborts do not.
    /// </summary>
    public static bool IsFailure(ShipEnd end) =>
        end == ShipEnd.Timeout || end == ShipEnd.NoProgress || end == ShipEnd.ClimbFailed
        || end == ShipEnd.DisembarkFailed;

    public ShipStep Step(in ShipFrame f)
    {
        if (!Active) return new ShipStep { Action = ShipAction.None, Phase = Phase, End = ShipEnd.None };
        // A clock that goes backwards or fails Finite ends the session as BadFacts before lastTick
        // is overwritten.
        if (!ShipPassengerRules.Finite(f.Now) || f.Now < lastTick) return End(ShipPhase.Aborted, ShipEnd.BadFacts);
        // The gap is measured before lastTick moves, because updating first would hide it.
        // Example: ticks at 10.0 and 11.6 are 1.6 seconds apart, over 1.5, so a walking phase ends
        // as Stale.
        bool stale = MovementPhase && f.Now - lastTick > 1.5f;
        lastTick = f.Now;

        // Checks run in a fixed order and the first match names the end. A lost executor wins over
        // a cancel, and a missing ship wins over a stale tick.
        if (!f.Executor) return End(ShipPhase.Aborted, ShipEnd.NotExecutor);
        if (f.Cancelled) return End(ShipPhase.Aborted, ShipEnd.Cancelled);
        if (!f.NpcAlive) return End(ShipPhase.Aborted, ShipEnd.Dead);
        if (!f.CommanderPresent || !f.CommanderAlive)
            return End(ShipPhase.Aborted, ShipEnd.CommanderGone);
        if (!f.ShipPresent) return End(ShipPhase.Aborted, ShipEnd.ShipGone);
        if (stale) return End(ShipPhase.Aborted, ShipEnd.Stale);

        // In the water from anywhere but a deploy we are already stepping back onto the deck is swimming and the method never runs in water. Mid disembark it is the expected end of a swim, not a fall.
        if (f.NpcSwimming)
        {
            if (Phase != ShipPhase.Aboard || !f.NpcAboard)
            {
                if (Phase == ShipPhase.Disembarking && ExitKind == ShipExitKind.Swim && !f.NpcAboard)
                    return End(ShipPhase.Done, ShipEnd.ExitSwim);
                // A walk or bridge disembark that ends in the water is Swimming, not done.
                return End(ShipPhase.Failed, Phase == ShipPhase.Aboard ? ShipEnd.Overboard : ShipEnd.Swimming);
            }
        }
        // A threat aborts before any attempt. Once on the deck a mob on the hull is not a cause to drop off, the walk continues and the board stops settling.
        if (f.Danger && Phase != ShipPhase.Aboard) return End(ShipPhase.Aborted, ShipEnd.Danger);
        // Reached only on the deck. This hold comes before the finite checks, and clearing moving
        // stops a station walk already under way.
        if (f.Danger)
        {
            moving = false;
            return Act(ShipAction.Hold);
        }
        // A climb or a leave reads a height, so NaN lets a mount that will not happen, but a missing column is not reason to abort the stations walk.
        if (!ShipPassengerRules.Finite(f.ShipSpeed)
            || (!ShipPassengerRules.Finite(f.NpcToTarget) && Phase != ShipPhase.Aboard))
            return End(ShipPhase.Aborted, ShipEnd.BadFacts);

        return Phase switch
        {
            ShipPhase.Approaching => StepApproach(f),
            ShipPhase.Climbing => StepClimb(f),
            ShipPhase.Aboard => StepAboard(f),
            ShipPhase.Disembarking => StepDisembark(f),
            _ => Act(ShipAction.None),
        };
    }

    /// <summary>
    /// This is the one place JustBoarded is set. Clearing the off-deck and departure timers makes
    /// the deck rules start from this tick.
    /// </summary>
    private ShipStep BoardedNow(in ShipFrame f)
    {
        Phase = ShipPhase.Aboard;
        Boarded = true;
        phaseStarted = f.Now;
        leftSince = offDeckSince = -1;
        CurrentWait = ShipWait.None;
        waitStarted = 0;
        waitReported = false;
        moving = false;
        return Act(ShipAction.Hold, ShipWait.None, boarded: true);
    }

    /// <summary>
    /// Counted from Begin across approach and climb, so falling back from climb to approach
    /// restores no time. The deck and disembark phases do not read it.
    /// </summary>
    private bool EpisodeSpent(in ShipFrame f) => f.Now - startedAt > 28f;

    private ShipStep StepApproach(in ShipFrame f)
    {
        if (f.NpcAboard) return BoardedNow(in f);
        // A very fast ship is on its way, the walk to it can end ahead of it, so too fast refuses at once, the session is within SHIP only. It does not charge the attempt guard.
        if (f.ShipSpeed > 2.5f) return End(ShipPhase.Aborted, ShipEnd.ShipTooFast);
        // The 18 second limit uses phaseStarted, which a fallback from Climb leaves at the climb
        // start.
        if (EpisodeSpent(in f) || f.Now - phaseStarted > 18f)
            return End(ShipPhase.Failed, ShipEnd.Timeout);

        // Within reach the climb starts on this same tick, so no further Approach step is sent.
        if (f.NpcToTarget <= 2.6f)
        {
            Phase = ShipPhase.Climbing;
            phaseStarted = f.Now;
            checkDistance = -1;
            return StepClimb(f);
        }
        if (checkDistance < 0)
        {
            checkDistance = f.NpcToTarget;
            checkAt = f.Now;
        }
        else if (f.Now - checkAt >= 3f)
        {
            if (f.NpcToTarget > checkDistance - 0.6f) return End(ShipPhase.Failed, ShipEnd.NoProgress);
            checkDistance = f.NpcToTarget;
            checkAt = f.Now;
        }
        return Act(ShipAction.Approach);
    }

    private ShipStep StepClimb(in ShipFrame f)
    {
        if (f.NpcAboard) return BoardedNow(in f);
        if (f.ShipSpeed > 2.5f) return End(ShipPhase.Aborted, ShipEnd.ShipTooFast);
        if (EpisodeSpent(in f)) return End(ShipPhase.Failed, ShipEnd.Timeout);
        if (f.Now - phaseStarted > 8f) return End(ShipPhase.Failed, ShipEnd.ClimbFailed);
        // Sliding around the hull it walked back away, approach again, now bounded by EpisodeSpent. The episode guard is already charged, this method does not add a sixth attempt.
        if (f.NpcToTarget > 5.2f)
        {
            Phase = ShipPhase.Approaching;
            checkDistance = -1;
            // With checkDistance at -1, the next approach tick takes a fresh baseline.
            checkAt = f.Now;
            return Act(ShipAction.Approach);
        }

        // Still too far is named a failure, the step back to Approach, the episode cap and the attempt guard stand.
        bool tired = Jumps >= 3;
        // After the third jump the body gets 2.8 seconds to land before the climb is given up.
        if (tired && f.Now - lastJump >= 2.8f) return End(ShipPhase.Failed, ShipEnd.ClimbFailed);
        // A deck above either planted jump at once, or a step already toward the edge, to catch a land level deck, the spacing never blocks either of them.
        // Below a step voxel the height is negative and no jump is tried for it, the reach is persistence.
        if ((ShipPassengerRules.NeedsJump(f.TargetHeight) || (f.NpcToTarget <= 0.9f && !f.NpcAboard))
            && !tired && f.NpcOnGround && (Jumps == 0 || f.Now - lastJump >= 1.4f))
        {
            // The first jump goes at once. Later ones need the body on the ground and 1.4 seconds
            // since the last jump.
            Jumps++;
            lastJump = f.Now;
            return Act(ShipAction.Jump);
        }
        return Act(ShipAction.Climb);
    }

    private ShipStep StepAboard(in ShipFrame f)
    {
        if (!f.NpcAboard)
        {
            // One second off the deck is tolerated before Overboard. The clock restarts whenever
            // the body reads aboard again.
            if (offDeckSince < 0) offDeckSince = f.Now;
            if (f.Now - offDeckSince >= 1f)
                return End(ShipPhase.Aborted, ShipEnd.Overboard);
            // A spray wash reads as this, and the late boarded report is the one this would postpone.
            return Act(ShipAction.Hold);
        }
        offDeckSince = -1;

        if (f.CommanderOnShip)
        {
            // Back on the deck is settled, a new absence is a new episode of the rule, not an attempt that failed earlier, so the attempt count goes back to zero with it. Without that a commander who steps off twice over a session would find the second walk already spent and stay.
            leftSince = -1;
            CurrentWait = ShipWait.None;
            waitStarted = 0;
            waitReported = false;
            DisembarkAttempts = 0;
            return Station(f);
        }

        // A walk that crosses the edge shorter than a side step stays one leg, the leg does not decide how to leave before they have been gone a moment and the method never changes between two side steps.
        if (leftSince < 0) leftSince = f.Now;
        // Example: a commander gone at 10.0 is acted on only from 11.2. Until then the body keeps
        // its station.
        if (f.Now - leftSince < 1.2f) return Station(f);

        ShipWait wait = ShipWait.None;
        // A dry walk is preferred. Otherwise only a Bridge or Swim plan is taken, and any other
        // plan leaves None, which waits as NoDryExit.
        ShipExitKind exit = f.DryExit ? ShipExitKind.Walk
            : (f.ExitPlan == ShipExitKind.Bridge || f.ExitPlan == ShipExitKind.Swim) ? f.ExitPlan : ShipExitKind.None;
        // The first matching reason wins. A commander in the water is reported before distance,
        // and AttemptsSpent shows only when nothing else holds the body.
        if (f.CommanderOnOtherShip) wait = ShipWait.CommanderOnOtherShip;
        else if (f.CommanderSwimming || !f.CommanderDry) wait = ShipWait.CommanderInWater;
        else if (!ShipPassengerRules.Finite(f.CommanderToShip) || f.CommanderToShip > 30f)
            wait = ShipWait.CommanderFar;
        else if (exit == ShipExitKind.None) wait = ShipWait.NoDryExit;
        else if (f.ShipSpeed > 2.5f) wait = ShipWait.ShipMoving;
        else if (DisembarkAttempts >= 2) wait = ShipWait.AttemptsSpent;

        if (wait == ShipWait.None)
        {
            ExitKind = exit;
            // At most two leaves per count, and the third to reach here waits as AttemptsSpent.
            // The count survives a new Begin.
            DisembarkAttempts++;
            Phase = ShipPhase.Disembarking;
            phaseStarted = f.Now;
            checkDistance = -1;
            checkAt = f.Now;
            CurrentWait = ShipWait.None;
            waitStarted = 0;
            waitReported = false;
            moving = false;
            return Act(ShipAction.Leave);
        }

        // Stamped once per wait span. A change of reason keeps this clock, so the 20 seconds run
        // from the first hold.
        if (waitStarted == 0) waitStarted = f.Now;
        CurrentWait = wait;
        // The wait is reported once, 20 seconds in. The flag clears when the commander returns or
        // a leave starts.
        bool report = !waitReported && f.Now - waitStarted >= 20f;
        if (report) waitReported = true;
        moving = false;
        return Act(ShipAction.Hold, wait, report: report);
    }

    private ShipStep Station(in ShipFrame f)
    {
        // A hold distance that fails Finite stops any station walk instead of steering on it.
        if (!ShipPassengerRules.Finite(f.HoldDistance))
        {
            moving = false;
            return Act(ShipAction.Hold);
        }
        // The walk starts beyond 0.9 and stops at 0.4, so a body drifting between the two keeps
        // its current state. AllowStationWalk can refuse a start but is not asked again once
        // walking.
        if (moving)
        {
            if (f.HoldDistance <= 0.4f) moving = false;
        }
        else if (f.HoldDistance > 0.9f
            && ShipPassengerRules.AllowStationWalk(f.ShipSpeed, f.HoldDistance))
        {
            moving = true;
        }
        return Act(moving ? ShipAction.Steer : ShipAction.Hold);
    }

    private ShipStep StepDisembark(in ShipFrame f)
    {
        // Back the way they came while the walk is underway, the way back is the same order to be stepping, onto the deck and so no longer walking.
        if (f.CommanderOnShip)
        {
            // The leave already counted stays counted until StepAboard sees the commander on the
            // deck.
            Phase = ShipPhase.Aboard;
            phaseStarted = f.Now;
            leftSince = -1;
            moving = false;
            return Act(ShipAction.Hold);
        }
        // Landing is checked before speed and the 15 second limit. Arriving on the same tick as
        // either still counts as Disembarked.
        if (!f.NpcAboard && f.NpcOnGround && !f.NpcSwimming)
            return End(ShipPhase.Done, ShipEnd.Disembarked);
        if (f.ShipSpeed > 2.5f) return End(ShipPhase.Aborted, ShipEnd.ShipTooFast);
        if (f.Now - phaseStarted > 15f)
            return End(ShipPhase.Failed, ShipEnd.DisembarkFailed);
        // A bridge leaves ashore with a laid plank, but the walk on is still the same land, so a measured miss gets a few short jumps and never the sixth-attempt budget.
        if (ExitKind == ShipExitKind.Bridge && f.NpcAboard && f.NpcOnGround
            && ShipPassengerRules.Finite(f.NpcToLanding)
            && f.NpcToLanding <= 3f
            && Jumps < 6
            && (Jumps == 0 || f.Now - lastJump >= 1.4f))
        {
            // Jumps is shared with the climb, so jumps spent boarding shrink the six allowed for
            // leaving.
            Jumps++;
            lastJump = f.Now;
            return Act(ShipAction.LeaveJump);
        }
        if (checkDistance < 0)
        {
            checkDistance = f.NpcToTarget;
            checkAt = f.Now;
        }
        else if (f.Now - checkAt >= 3f)
        {
            // The baseline moves every 3 seconds whether or not it improved, so each window is
            // judged alone. A stalled window yields one jump instead of a failure, and the 15
            // second limit ends the leg.
            bool closer = f.NpcToTarget <= checkDistance - 0.6f;
            checkDistance = f.NpcToTarget;
            checkAt = f.Now;
            if (!closer && Jumps < 6 && f.NpcOnGround
                && f.Now - lastJump >= 1.4f)
            {
                Jumps++;
                lastJump = f.Now;
                return Act(ShipAction.LeaveJump);
            }
        }
        return Act(ShipAction.Leave);
    }
}
