using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// One companion's low-level overland walk: the state machine around FarRouteSearch.
/// Lives in Core so its hysteresis and re-plan triggers can be tested without Unity types;
/// the owner supplies the terrain sampler and calls Tick.
/// </summary>
/// <remarks>
/// Lifecycle: Idle until a fresh goal sits more than EngageMeters out, Planning
/// while the search runs, Walking while legs are being fed (Redirect handed to runTo every
/// tick), Done when the remaining route is within ReleaseMeters, GaveUp when a route cannot be
/// made or execution fails too often. A walking route re-plans on goal movement (> 8 m / 15%,
/// cooldown 2 s) or when the companion drifts more than 22 m off the current leg's line; a
/// stuck-on-leg result also re-plans, and gets the offending stretch added as a penalty disc.
/// Raw directives are never interpolated between waypoints — the bubble's walk layer owns
/// direction and slopes; this class decides which waypoint it is steering to.
/// </remarks>
public sealed class FarRouteWalk
{
    /// <summary>
    /// The search also owns the learned penalties, so they live as long as this walk's episode.
    /// </summary>
    private readonly FarRouteSearch search = new FarRouteSearch();
    private readonly float[] wx = new float[FarRouteRules.MaxWaypoints];
    private readonly float[] wy = new float[FarRouteRules.MaxWaypoints];
    private readonly float[] wz = new float[FarRouteRules.MaxWaypoints];
    private int count;
    private int index;
    private int replans;
    /// <summary>
    /// Negative infinity makes the first time checks pass without special cases.
    /// </summary>
    private double lastTick = double.NegativeInfinity;
    private double replanAt = double.NegativeInfinity;
    private double gaveUpUntil = double.NegativeInfinity;
    private float fromX, fromZ;          // the leg's start (previous waypoint or route start)
    private float goalX, goalY, goalZ, stop;
    private float plannedX, plannedZ;    // where the current route's goal was when it was planned
    private float gaveUpX, gaveUpZ;
    private float water;
    private bool searching, useWide;

    public FarRoutePhase Phase { get; private set; }
    public FarRouteFailure LastFailure { get; private set; }
    public FarRouteSearch Search => search;
    public int Replans => replans;
    public int Legs => count;
    public int Leg => index;
    public float RouteLength { get; private set; }
    public bool Active => Phase == FarRoutePhase.Planning || Phase == FarRoutePhase.Walking;
    /// <summary>Waypoint access for the session status only.</summary>
    public float WaypointX(int i) => wx[i];
    public float WaypointZ(int i) => wz[i];

    /// <summary>Drop everything: back to Idle with learned penalties cleared.</summary>
    public void Reset()
    {
        Phase = FarRoutePhase.Idle;
        LastFailure = FarRouteFailure.None;
        count = index = replans = 0;
        searching = false;
        search.Cancel();
        search.ClearPenalties();
        lastTick = replanAt = gaveUpUntil = double.NegativeInfinity;
        RouteLength = 0f;
    }

    /// <summary>
    /// One owner tick: decide activation/re-plans, spend the tick's search budget, advance along
    /// the legs. All position inputs are the companion body's feet in metres; now is session
    /// time. A walk not ticked for StaleSeconds is discarded.
    /// </summary>
    public FarRouteStep Tick(double now, float px, float pz, float gx, float gy, float gz,
        float stopDistance, bool legFailed, IFarRouteTerrain terrain, float waterLevel,
        int sampleBudget = FarRouteRules.SamplesPerTick, int expansionBudget = FarRouteRules.ExpansionsPerTick)
    {
        var step = new FarRouteStep { Phase = Phase };
        if (double.IsNaN(now) || !FarRouteRules.Finite(px) || !FarRouteRules.Finite(pz) ||
            !FarRouteRules.Finite(gx) || !FarRouteRules.Finite(gz) || terrain == null || !FarRouteRules.Finite(waterLevel))
        {
            // NaN time is rejected, but infinite time is not.
            Reset();                                     // non-finite input can never become a route
            step.Phase = Phase;
            return step;
        }
        water = waterLevel;
        float dist = FarRouteRules.DistanceXZ(px, pz, gx, gz);
        // Worked example: at 100 m the goal must move max(8, 15) = 15 m to count as moved; at 40 m
        // it takes 8 m.
        float goalEpsilon = Math.Max(FarRouteRules.GoalMovedMeters, FarRouteRules.GoalMovedFraction * dist);
        // The stale check runs before activation, so a discarded walk can start a fresh episode on
        // this same tick.
        if (Active && now - lastTick > FarRouteRules.StaleSeconds)
        {
            Phase = FarRoutePhase.Idle;                  // not ticked for too long: discard
            searching = false;
            search.Cancel();
            count = 0;                                   // settle the walking-without-legs case
        }
        if (!Active)
        {
            // Suppression applies only to the same goal within epsilon for 30 s; a goal elsewhere
            // starts a new episode at once.
            if (Phase == FarRoutePhase.GaveUp && now < gaveUpUntil &&
                FarRouteRules.DistanceXZ(gx, gz, gaveUpX, gaveUpZ) <= goalEpsilon)
            { step.Phase = Phase; step.Failure = LastFailure; return step; }   // no retry storm
            if (dist <= FarRouteRules.EngageMeters)
            {
                // Done persists while the goal stays near the released goal; a moved near goal
                // drops to Idle.
                if (Phase != FarRoutePhase.Done || FarRouteRules.DistanceXZ(gx, gz, goalX, goalZ) > goalEpsilon)
                    Phase = FarRoutePhase.Idle;
                step.Phase = Phase;
                return step;                             // the bubble's blind herd handles near goals
            }
            // Fresh long goal: a whole new episode.
            replans = 0;
            count = index = 0;
            search.ClearPenalties();
            LastFailure = FarRouteFailure.None;
            useWide = false;
            goalX = gx; goalY = gy; goalZ = gz; stop = stopDistance;
            lastTick = now;
            Phase = FarRoutePhase.Planning;
            // For example, a goal farther than 1200 m fails Begin and gives up straight away.
            if (!StartSearch(now, px, pz)) return GiveUp(now, step);
            step.Replanned = true;
        }
        else
        {
            // This early return skips updating lastTick, so if the goal stays near and moved, the
            // walk is discarded after StaleSeconds.
            if (FarRouteRules.DistanceXZ(gx, gz, goalX, goalZ) > goalEpsilon && dist <= FarRouteRules.EngageMeters)
            { step.Phase = Phase; return step; }         // a new near goal is left to the bubble's herd
            goalX = gx; goalY = gy; goalZ = gz; stop = stopDistance;
            lastTick = now;
            // Movement is measured from where the goal was at planning time, so slow drift adds up
            // until it crosses epsilon.
            if (!searching && now >= replanAt &&
                FarRouteRules.DistanceXZ(gx, gz, plannedX, plannedZ) > goalEpsilon)
                if (StartSearch(now, px, pz)) step.Replanned = true;
        }

        if (searching)
        {
            FarRouteSearchStatus st = search.Run(terrain, sampleBudget, expansionBudget);
            if (st == FarRouteSearchStatus.Found)
            {
                searching = false;
                count = search.WaypointCount;
                index = 0;
                // The first leg starts where the companion stands when the plan arrives, not where
                // the search began.
                fromX = px; fromZ = pz;
                RouteLength = search.RouteLength;
                for (int i = 0; i < count; i++) { wx[i] = search.WaypointX[i]; wy[i] = search.WaypointY[i]; wz[i] = search.WaypointZ[i]; }
                Phase = FarRoutePhase.Walking;
                step.Planned = true;
            }
            else if (st != FarRouteSearchStatus.Running)
            {
                searching = false;
                LastFailure = search.Failure;
                // The wide retry happens once per failing search. useWide stays set, so later
                // re-plans in this episode also use the wide corridor.
                if (!search.Wide && (LastFailure == FarRouteFailure.Enclosed || LastFailure == FarRouteFailure.SwimTooLong))
                {
                    useWide = true;
                    searching = search.Begin(px, pz, goalX, goalY, goalZ, Math.Max(2f, stop), water, wide: true);
                }
                if (!searching)
                {
                    if (Phase != FarRoutePhase.Walking || count == 0) return GiveUp(now, step);
                    // A current route survives a failed re-plan: keep walking it.
                }
                step.Failure = LastFailure;
            }
        }

        if (Phase != FarRoutePhase.Walking || count == 0) { step.Phase = Phase; return step; }

        // A failure reported on the tick a new route arrived belongs to the old route and is
        // ignored.
        if (legFailed && !step.Planned)
        {
            // The bubble could not reach this leg: penalise the waypoint and the ground ahead of
            // the companion toward it, then re-plan. Past MaxReplans on one goal the walk gives up.
            replans++;
            step.LegFailed = true;
            search.AddPenalty(wx[index], wz[index], FarRouteRules.PenaltyRadius);
            float pr = FarRouteRules.DistanceXZ(px, pz, wx[index], wz[index]);
            // Adds a second, 5.4 m disc 6 m from the companion toward the waypoint, only when the
            // waypoint is farther than 6 m.
            if (pr > 6f) search.AddPenalty(px + (wx[index] - px) / pr * 6f, pz + (wz[index] - pz) / pr * 6f, FarRouteRules.PenaltyRadius * 0.6f);
            // Only leg failures count here, not goal-move or off-route re-plans; the sixth failure
            // gives up.
            if (replans > FarRouteRules.MaxReplans)
            { LastFailure = FarRouteFailure.Enclosed; return GiveUp(now, step); }
            // With no legs, later ticks return early until the new route is Found.
            count = 0;                                   // no legs until the new plan arrives
            Phase = FarRoutePhase.Planning;
            if (!StartSearch(now, px, pz)) return GiveUp(now, step);
            step.Replanned = true;
            step.Phase = Phase;
            return step;
        }

        // Advance past reached/passed legs.
        while (index < count - 1)
        {
            // The last waypoint is never skipped here; only release ends the route.
            float d = FarRouteRules.DistanceXZ(px, pz, wx[index], wz[index]);
            // A positive dot product of companion-minus-waypoint with the next leg's direction
            // means the companion is beyond the waypoint.
            bool past = (px - wx[index]) * (wx[index + 1] - wx[index]) + (pz - wz[index]) * (wz[index + 1] - wz[index]) > 0f;
            // 10 m from a waypoint and beyond it advances, while 10 m short of it does not.
            if (d <= FarRouteRules.AdvanceMeters || (d <= FarRouteRules.PassedMeters && past))
            { fromX = wx[index]; fromZ = wz[index]; index++; continue; }
            break;
        }
        // Remaining means the distance to the current waypoint plus every later leg.
        float rem = FarRouteRules.DistanceXZ(px, pz, wx[index], wz[index]);
        for (int i = index + 1; i < count; i++) rem += FarRouteRules.DistanceXZ(wx[i - 1], wz[i - 1], wx[i], wz[i]);
        // Release at 26 m is below engage at 45 m, so a Done walk does not re-engage while the
        // goal lingers in between.
        if (rem <= FarRouteRules.ReleaseMeters)
        {
            Phase = FarRoutePhase.Done;
            count = 0;
            searching = false;
            search.Cancel();
            step.Phase = Phase;
            step.JustReleased = true;
            step.Remaining = rem;
            return step;
        }
        // Off-route is measured against the current leg only. The present legs keep being fed
        // while the new search runs.
        if (!searching && now >= replanAt &&
            FarRouteRules.DistanceToSegment(px, pz, fromX, fromZ, wx[index], wz[index]) > FarRouteRules.OffRouteMeters)
            if (StartSearch(now, px, pz)) step.Replanned = true;

        step.Redirect = true;
        step.X = wx[index]; step.Y = wy[index]; step.Z = wz[index];
        // Intermediate legs stop at 1.5 m; only the final leg uses the caller's stop distance.
        step.Stop = index == count - 1 ? stop : Math.Max(FarRouteRules.AdvanceMeters * 0.5f, 1.5f);
        step.Phase = Phase;
        step.Leg = index;
        step.Legs = count;
        step.Remaining = rem;
        return step;
    }

    private bool StartSearch(double now, float px, float pz)
    {
        // The cooldown starts even when Begin fails, so a failing re-plan is not retried every
        // tick.
        replanAt = now + FarRouteRules.ReplanIntervalSeconds;
        plannedX = goalX;
        plannedZ = goalZ;
        // The accept radius is at least 2 m whatever the caller's stop distance.
        searching = search.Begin(px, pz, goalX, goalY, goalZ, Math.Max(2f, stop), water, wide: useWide);
        if (!searching) LastFailure = search.Failure;
        return searching;
    }

    private FarRouteStep GiveUp(double now, FarRouteStep step)
    {
        Phase = FarRoutePhase.GaveUp;
        gaveUpUntil = now + FarRouteRules.GaveUpSeconds;
        gaveUpX = goalX;
        gaveUpZ = goalZ;
        count = 0;
        searching = false;
        search.Cancel();
        step.Phase = Phase;
        step.JustGaveUp = true;
        step.Failure = LastFailure;
        step.Redirect = false;
        return step;
    }
}
