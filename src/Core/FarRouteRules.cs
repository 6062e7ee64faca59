using System;

namespace Altarex.Valheim.LivingCompanion.Core;
/// <summary>
/// Pure route arithmetic for the companion's low-level overland walk: the activation
/// hysteresis, the leg-spacing constants and the route's A* step-cost model. No Unity types.
/// </summary>
public static class FarRouteRules
{
    /// <summary>Direct distance at which the low-level walk starts taking over from the bubble's
    /// blind herd when a fresh target appears.</summary>
    public const float EngageMeters = 45f;
    /// <summary>Remaining route length at which a walk releases and the ordinary nav finishes
    /// the rest.</summary>
    public const float ReleaseMeters = 26f;
    /// <summary>Longest leg the extraction is allowed to make.</summary>
    public const float LegMaxMeters = 30f;
    /// <summary>A leg counts as reached inside this distance of its end.</summary>
    public const float AdvanceMeters = 3f;
    /// <summary>Within this distance of a leg's end and already past it: the leg is counted as
    /// done and the next one is taken.</summary>
    public const float PassedMeters = 12f;
    /// <summary>Finest A* cell.</summary>
    public const float MinCell = 4f;
    /// <summary>Grid cap per side, so a route is never a surprise allocation.</summary>
    public const int MaxSide = 128;
    /// <summary>Longest straight-line plan; farther stays with the bubble's herd.</summary>
    public const float MaxPlanMeters = 1200f;
    /// <summary>Water this shallow is wadeable.</summary>
    public const float WadeDepth = 0.3f;
    /// <summary>Water deeper than this over the lattice ground is swim or nothing.</summary>
    public const float SwimDepth = 1.2f;
    /// <summary>Slope cost is 1 + SlopeWeight x (climb/run)^2 per metre.</summary>
    public const float SlopeWeight = 3f;
    /// <summary>Grades past this are blocked.</summary>
    public const float MaxSlope = 3f;
    /// <summary>Knee-deep water per metre.</summary>
    public const float WadeFactor = 2.5f;
    /// <summary>Swim water per metre: expensive but not forbidden.</summary>
    public const float SwimFactor = 10f;
    /// <summary>Roads and stone floors are the fast way across.</summary>
    public const float RoadFactor = 0.7f;
    /// <summary>Trodden ground that is not under wading water.</summary>
    public const float TroddenFactor = 0.8f;
    /// <summary>Ground estimated beyond the streamed area: mildly costlier, so streamed ground wins ties.</summary>
    public const float GuessFactor = 1.1f;
    /// <summary>Multiplier on a step into a cell inside a learned penalty.</summary>
    public const float PenaltyFactor = 6f;
    /// <summary>Weight on the heuristic's per-metre estimate.</summary>
    public const float HeuristicWeight = 0.8f;
    /// <summary>Longest continuous swim a route may contain.</summary>
    public const float MaxSwimStretch = 25f;
    /// <summary>Hard cap on expansions per search; over it the route reports TooLarge.</summary>
    public const int MaxExpansions = 14000;
    /// <summary>Default lattice samples per tick.</summary>
    public const int SamplesPerTick = 96;
    /// <summary>Default A* expansions per tick.</summary>
    public const int ExpansionsPerTick = 192;
    /// <summary>Most legs a route may need.</summary>
    public const int MaxWaypoints = 64;
    /// <summary>Re-plans allowed after a stuck-on-leg result before the walk gives up.</summary>
    public const int MaxReplans = 5;
    /// <summary>Learned-penalty slots per walk; the oldest is dropped first.</summary>
    public const int MaxPenalties = 8;
    /// <summary>Horizontal radius of a learned penalty.</summary>
    public const float PenaltyRadius = 9f;
    /// <summary>Distance off the current leg's line that forces a re-plan.</summary>
    public const float OffRouteMeters = 22f;
    /// <summary>Goal movement (absolute) that forces a re-plan while on route.</summary>
    public const float GoalMovedMeters = 8f;
    /// <summary>Goal movement (fraction of remaining distance) that forces a re-plan.</summary>
    public const float GoalMovedFraction = 0.15f;
    /// <summary>Cooldown between re-plans started by goal movement or drift off the route.</summary>
    public const float ReplanIntervalSeconds = 2f;
    /// <summary>A walk that has not been ticked for this long is discarded.</summary>
    public const float StaleSeconds = 3f;
    /// <summary>How long a GAVE_UP walk suppresses resumption toward the same goal.</summary>
    public const float GaveUpSeconds = 30f;

    /// <summary>
    /// Cost multiplier of stepping between adjacent samples; false and infinity when the step is
    /// impossible (over the slope limit, a hazard, or into a sample with no ground).
    /// </summary>
    public static bool StepFactor(in FarRouteSample from, in FarRouteSample to, float horizontal, float waterLevel, out float factor)
    {
        // Every false return leaves the factor at infinity, so callers that ignore the result
        // still see an impossible step.
        factor = float.PositiveInfinity;
        // The negated comparison also rejects a NaN distance, and the 0.01 m floor keeps the grade
        // below from dividing by zero.
        if (!to.Known || to.Hazard || !Finite(to.Ground) || !(horizontal > 0.01f)) return false;
        // An origin without usable ground counts as level, so the step costs only what the
        // destination brings.
        float dh = from.Known && Finite(from.Ground) ? Math.Abs(to.Ground - from.Ground) : 0f;
        float grade = dh / horizontal;
        // Grade is rise over run, so on a 4 m cardinal step a rise up to 12 m is allowed and
        // anything more is blocked.
        if (grade > MaxSlope) return false;
        // Worked example: a 2 m rise over a 4 m step is grade 0.5, so the factor is 1 + 3 x 0.25 =
        // 1.75.
        float f = 1f + SlopeWeight * grade * grade;
        // Depth is positive when the ground lies below the water surface, and negative on dry
        // land.
        float depth = waterLevel - to.Ground;
        // Swim, wade and road are exclusive, so a road under more than 0.3 m of water gets the
        // water factor and no road discount; a deck ignores the water entirely.
        if (!to.Deck && depth > SwimDepth) f *= SwimFactor;
        else if (!to.Deck && depth > WadeDepth) f *= WadeFactor;
        else if (to.Road) f *= RoadFactor;
        // Dry ground has negative depth and passes this test. A dry trodden road costs 0.7 x 0.8 =
        // 0.56, while trodden ground in 0.5 m of water stays at 2.5.
        if (to.Trodden && (to.Deck || depth <= WadeDepth)) f *= TroddenFactor;
        // Applied last, so it scales every other term; an estimated flat cell costs 1.1.
        if (to.Guess) f *= GuessFactor;
        factor = f;
        return true;
    }

    /// <summary>True when a sample is swim water: known ground beyond wading depth under water.</summary>
    public static bool Swims(in FarRouteSample s, float waterLevel) =>
        s.Known && !s.Deck && (waterLevel - s.Ground) > SwimDepth;

    /// <summary>True for a float that is neither NaN nor infinite.</summary>
    public static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>Horizontal distance.</summary>
    public static float DistanceXZ(float ax, float az, float bx, float bz)
    {
        float dx = ax - bx, dz = az - bz;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Horizontal distance from a point to a segment, clamped to the ends.</summary>
    public static float DistanceToSegment(float px, float pz, float ax, float az, float bx, float bz)
    {
        float dx = bx - ax, dz = bz - az;
        float len2 = dx * dx + dz * dz;
        // A zero-length segment would divide by zero below, so it is measured as the point a.
        if (len2 < 1e-6f) return DistanceXZ(px, pz, ax, az);
        // Projection parameter along a to b; clamping it to 0..1 makes points beyond either end
        // measure to that end.
        float t = ((px - ax) * dx + (pz - az) * dz) / len2;
        if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
        return DistanceXZ(px, pz, ax + dx * t, az + dz * t);
    }
}
