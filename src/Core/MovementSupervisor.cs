/*
 * Watches a walk in 3 s windows and decides whether the body is looping instead of closing on its
 * goal. Observe accumulates path length, farthest reach from the window start and credit for goal
 * motion away from the body. At each window's end it compares start and end goal and route
 * distances, then raises Level and classifies the loop by path efficiency, resets Level on clear
 * progress, or leaves it, before opening the next window. Level maps to a StuckStep rung, and
 * reaching MaxLevel starts a timed rest.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class MovementSupervisor
{
    public const float WindowSeconds = 3.0f;
    public const float MinTravel = 2.0f;
    public const float MinExtent = 1.0f;
    public const float MinGain = 0.5f;
    public const float ProgressReset = 1.0f;
    public const float PacingEfficiency = 0.35f;
    public const float CirclingNet = 1.0f;
    public const float BlockedRestSeconds = 5.0f;
    public const float MaxGapSeconds = 1.0f;
    public const float GoalJumpMeters = 5.0f;          // a goal jump this large restarts the window
    public const float MaxGoalTravel = 2.5f;           // goal movement within a window at which loops are no longer counted
    public const int MaxLevel = 5;

    private float windowStart = -1f;
    private float startX;
    private float startZ;
    private float lastX;
    private float lastZ;
    private float startGoal;
    private float startRoute;
    private float travel;
    /// <summary>
    /// Goal-away speed integrated over the window and added to both gains, so a goal receding from
    /// the body offsets the lost distance.
    /// </summary>
    private float awayCredit;
    private readonly MovementGoalAnchor anchor = new MovementGoalAnchor();
    /// <summary>
    /// Goal speed integrated over the window; Begin clears it but ResetWalk does not.
    /// </summary>
    private float goalTravel;
    private float restUntil = -1f;
    /// <summary>
    /// Time of the last call that wanted to move; a pause longer than ProgressReset clears the walk
    /// at the next such call.
    /// </summary>
    private float lastWanted = float.NaN;
    private float extent;
    private float lastNow;
    private float lastGoalDistance = float.NaN;
    private bool routeKnown;

    public int Level { get; private set; }
    public int Loops { get; private set; }
    public int Windows { get; private set; }
    public int NewTargets { get; private set; }
    public LoopKind LastKind { get; private set; }

    public void Reset()
    {
        ResetWalk();
        anchor.Clear();
    }

    private void ResetWalk()
    {
        windowStart = -1f;
        Level = 0;
        restUntil = -1f;
        lastGoalDistance = float.NaN;
        travel = 0f;
        awayCredit = 0f;
        lastWanted = float.NaN;
    }

    /// <summary>
    /// Restarts supervision for a goal retargeted mid-walk while the caller keeps
    /// walking through the same frame. State is cleared only when the anchor
    /// policy accepts the geometry; the goal-travel budget is untouched.
    /// </summary>
    public bool Retarget(float now, float goalX, float goalZ, long taskId = 0L)
    {
        // Only an anchor-accepted change (another task, or the same task beyond 1.5 m that is not
        // a recent flip-back) clears Level and the window; small refinements and flip-backs leave
        // supervision running.
        if (!anchor.Update(now, goalX, goalZ, taskId))
            return false;
        ResetWalk();
        NewTargets++;
        return true;
    }

    public static bool IsTaskStall(LoopVerdict v)
    {
        // A stall needs at least the second loop level and never comes from a Sweep.
        return v.Loop && v.Level >= 2 && v.Kind != LoopKind.Sweep;
    }

    public LoopVerdict Observe(float now, float x, float z, float goalDistance,
        float routeRemaining, float goalAwaySpeed, bool wantsToMove)
    {
        return Observe(now, x, z, goalDistance, routeRemaining, goalAwaySpeed, wantsToMove, 0f);
    }

    public LoopVerdict Observe(float now, float x, float z, float goalDistance,
        float routeRemaining, float goalAwaySpeed, bool wantsToMove, float goalSpeed)
    {
        LoopVerdict v = new LoopVerdict { Level = Level, Rung = StuckStep.None };
        if (float.IsNaN(now) || float.IsNaN(x) || float.IsNaN(z) || float.IsNaN(goalDistance) || float.IsInfinity(goalDistance))
            return v;
        if (!wantsToMove)
        {
            // The open window is dropped but Level is kept; since lastWanted is not updated here,
            // a stop longer than ProgressReset clears Level once walking resumes.
            windowStart = -1f;
            return v;
        }
        if (!float.IsNaN(lastWanted) && now - lastWanted > ProgressReset)
        {
            ResetWalk();
            v.Level = 0;
        }
        lastWanted = now;
        // While resting after MaxLevel every call returns early; the first call at or after
        // restUntil ends the rest and clears Level.
        if (restUntil >= 0f)
        {
            if (now < restUntil)
                return v;
            restUntil = -1f;
            Level = 0;
            v.Level = 0;
        }
        float goalAway = float.IsNaN(goalAwaySpeed) || float.IsInfinity(goalAwaySpeed) || goalAwaySpeed < 0f
            ? 0f
            : Math.Min(goalAwaySpeed, 12f);
        // A sample gap over ProgressReset or a goal-distance jump over 5 m discards the window:
        // Level drops to 0 and a new window starts at this sample.
        bool gap = windowStart >= 0f && (now - lastNow > ProgressReset
            || (!float.IsNaN(lastGoalDistance) && Math.Abs(goalDistance - lastGoalDistance) > GoalJumpMeters));
        if (gap)
        {
            Level = 0;
            v.Level = 0;
        }
        if (windowStart < 0f || gap)
        {
            Begin(now, x, z, goalDistance, routeRemaining);
            lastNow = now;
            lastGoalDistance = goalDistance;
            return v;
        }
        travel += MovementPathRules.Distance2(lastX, lastZ, x, z);
        lastX = x;
        lastZ = z;
        extent = Math.Max(extent, MovementPathRules.Distance2(startX, startZ, x, z));
        // dt is capped at 1 s; e.g. an away speed of 2 m/s over 0.5 s adds 1 m of credit.
        float dt = Math.Max(0f, Math.Min(now - lastNow, MaxGapSeconds));
        awayCredit += goalAway * dt;
        if (!float.IsNaN(goalSpeed) && !float.IsInfinity(goalSpeed) && goalSpeed > 0f)
            goalTravel += Math.Min(goalSpeed, 12f) * dt;
        lastNow = now;
        lastGoalDistance = goalDistance;
        // The window is judged at the first sample at least 3 s after it opened.
        if (now - windowStart < WindowSeconds)
            return v;

        Windows++;
        float net = MovementPathRules.Distance2(startX, startZ, x, z);
        // Example: goal distance 10 m at the start, 9.8 m now and 0.4 m of away credit give a gain
        // of 0.6 m, which counts as progressing; route gain is NaN unless both route figures are
        // known.
        float gain = startGoal - goalDistance + awayCredit;
        float rgain = routeKnown && !float.IsNaN(routeRemaining) ? startRoute - routeRemaining + awayCredit : float.NaN;
        float efficiency = travel > 0.01f ? net / travel : 1f;
        bool progressing = gain >= MinGain || (!float.IsNaN(rgain) && rgain >= MinGain);
        bool evidence = travel >= MinTravel && extent >= MinExtent;
        // Loops only count while the goal moved less than MaxGoalTravel during the window.
        bool startled = goalTravel < MaxGoalTravel;
        v.Travel = travel;
        v.Net = net;
        v.Efficiency = efficiency;
        v.Gain = gain;
        v.RouteGain = rgain;
        if (evidence && !progressing && startled)
        {
            Loops++;
            Level = Math.Min(MaxLevel, Level + 1);
            v.Loop = true;
            v.Level = Level;
            // Example: 4 m walked for 0.8 m net gives efficiency 0.2 and Circling; 1.2 m net gives
            // 0.3 and Pacing; efficiency of 0.35 or more gives Sweep.
            v.Kind = efficiency < PacingEfficiency
                ? (net < CirclingNet ? LoopKind.Circling : LoopKind.Pacing)
                : LoopKind.Sweep;
            LastKind = v.Kind;
            v.ProbeDoors = true;
            v.Rung = RungOf(Level);
            // Reaching MaxLevel starts a 5 s rest, and Level stays at 5 until the rest expires.
            if (Level >= MaxLevel)
                restUntil = now + BlockedRestSeconds;
        }
        else if (evidence && (gain >= 1f || (!float.IsNaN(rgain) && rgain >= 1f)))
        {
            Level = 0;
            v.Level = 0;
        }
        // Every judged window, looping or not, opens the next one at the current sample.
        Begin(now, x, z, goalDistance, routeRemaining);
        return v;
    }

    public static StuckStep RungOf(int level)
    {
        switch (level)
        {
            // Level 1 maps to no rung, so a single bad window only flags the loop.
            case 2: return StuckStep.SideStep;
            case 3: return StuckStep.Repath;
            case 4: return StuckStep.AlternateApproach;
            case 5: return StuckStep.Blocked;
            default: return StuckStep.None;
        }
    }

    private void Begin(float now, float x, float z, float goalDistance, float routeRemaining)
    {
        windowStart = now;
        startX = lastX = x;
        startZ = lastZ = z;
        startGoal = goalDistance;
        // Route gain is only computed for windows that opened with a finite route figure.
        routeKnown = !float.IsNaN(routeRemaining) && !float.IsInfinity(routeRemaining);
        startRoute = routeKnown ? routeRemaining : 0f;
        travel = 0f;
        awayCredit = 0f;
        goalTravel = 0f;
        extent = 0f;
    }
}
