/*
 * Picks a place near a base for a crafting station or for one of its extensions. Generate builds
 * an ordered candidate list: remembered places within reach first, then the anchor itself for a
 * station, then rings of twelve directions at growing radii, each facing the anchor.
 * StationSiteSearch works through that list a few candidates per Step. For each one, a
 * caller-supplied callback gathers the facts at the spot, Evaluate turns them into a refusal or a
 * score, and a StationSiteTally counts the verdicts. The pass keeps the lowest-scoring accepted
 * candidate and ends after AcceptedGoal acceptances or when the list runs out; Label and Breakdown
 * turn refusals into log text.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class StationSiteRules
{
    /// <summary>
    /// Evaluate refuses a ground delta above this as uneven: 0.25 passes, 0.3 does not.
    /// </summary>
    public const float MaxGroundDelta = 0.25f;
    public const float FireClearance = 2f;
    /// <summary>
    /// Subtracted from the required station's range before a strict comparison: with range 5, a
    /// distance of 4.4 passes and 4.5 is refused.
    /// </summary>
    public const float StationRangeMargin = 0.5f;
    /// <summary>
    /// Same rule for an extension and its parent: with reach 3, a distance of 2.6 passes and 2.7 is
    /// refused.
    /// </summary>
    public const float ExtensionRangeMargin = 0.3f;
    public const float DefaultBaseRadius = 24f;
    public const float MinimumCover = 0.7f;
    public const float StationEdgeMeters = 1.2f;
    public const float PathMeters = 4f;
    public const float PathHalfWidth = 1.1f;
    public const float DoorClearance = 2f;
    /// <summary>
    /// Subtracted from an extension's score when it asked for cover and the spot is covered.
    /// </summary>
    public const float PreferCoverBonus = 12f;
    /// <summary>
    /// Generate steps 30 degrees per direction, so twelve directions close the full circle.
    /// </summary>
    public const int RingDirections = 12;
    /// <summary>
    /// Step ends the pass as soon as this many candidates are accepted, even if later ones might
    /// score lower.
    /// </summary>
    public const int AcceptedGoal = 4;
    public const int DefaultStepBudget = 8;
    /// <summary>
    /// Quantize snaps headings to sixteen steps around the circle.
    /// </summary>
    public const float RotationStep = 22.5f;

    /// <summary>
    /// Ring radii for a station, tried in ascending order and cut off at the request's limit; the
    /// last equals DefaultBaseRadius.
    /// </summary>
    static readonly float[] AnchoredRadii = { 3f, 5f, 7f, 9f, 12f, 15f, 19f, 24f };
    static readonly float[] ExtensionRadii = { 1.5f, 2.5f, 3.5f, 4.5f, 5.5f, 6.5f };
    // Used when an extension's reach is short: the normal set starts at 1.5 m,
    // which can already lie beyond that reach.
    static readonly float[] TightExtensionRadii = { 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f };

    /// <summary>
    /// The anchor plus every anchored ring: 1 + 8 × 12 = 97, which is the size of a station pass
    /// with no remembered places and a limit of at least 24 m.
    /// </summary>
    public static int AttemptLimit => 1 + AnchoredRadii.Length * RingDirections;

    /// <summary>
    /// Candidate indices follow list order, so remembered places come first, then the anchor, then
    /// rings from the inside out.
    /// </summary>
    public static IReadOnlyList<StationCandidate> Generate(StationSiteRequest request)
    {
        if (request is null || request.Piece is null) throw new ArgumentNullException(nameof(request));
        var list = new List<StationCandidate>();
        // A non-finite anchor or yaw bias yields an empty list, which makes a StationSiteSearch
        // finished from the start.
        if (!Finite(request.AnchorX) || !Finite(request.AnchorZ) || !Finite(request.YawBias)) return list;
        bool extension = request.Role == StationSiteRole.Extension;
        float max = CandidateLimit(request);
        // Worked case: reach 3 caps the limit at 2.7, below 3, so rings at 1 to 2.5 m are tried
        // instead of only 1.5 and 2.5 from the normal set.
        float[] radii = extension
            ? (max < 3f ? TightExtensionRadii : ExtensionRadii)
            : AnchoredRadii;
        // Only an extension with a known approach skips ring spots on the kept-open path;
        // remembered places are never filtered this way.
        bool apron = extension && request.HasApproach;
        int index = 0;
        if (request.Preferred is not null)
            foreach (var remembered in request.Preferred)
            {
                if (!Finite(remembered.X) || !Finite(remembered.Z) || !Finite(remembered.Yaw)) continue;
                float dx = remembered.X - request.AnchorX, dz = remembered.Z - request.AnchorZ;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                // The 0.001 tolerance keeps a place lying exactly on the limit despite float
                // rounding.
                if (d > max + 0.001f) continue;
                list.Add(new StationCandidate(index++, remembered.X, remembered.Z, remembered.Yaw, d));
            }
        // Only a station may sit on the anchor itself; an extension always stands on a ring around
        // it.
        if (!extension)
            list.Add(new StationCandidate(index++, request.AnchorX, request.AnchorZ, Quantize(request.YawBias), 0f));
        foreach (float distance in radii)
        {
            // Radii are ascending, so the first one past the limit ends the loop.
            if (distance > max + 0.001f) break;
            for (int direction = 0; direction < RingDirections; direction++)
            {
                // Angles are in degrees from the yaw bias: with bias 0, direction 3 gives 90°, so
                // x stays at the anchor and z grows by the radius.
                double angle = (request.YawBias + direction * 30.0) * Math.PI / 180.0;
                float x = request.AnchorX + distance * (float)Math.Cos(angle);
                float z = request.AnchorZ + distance * (float)Math.Sin(angle);
                // A candidate on the path to the approach the player keeps open is skipped.
                if (apron && BlocksApproach(request.AnchorX, request.AnchorZ, request.ApproachX, request.ApproachZ, x, z)) continue;
                // Each ring candidate faces back towards the anchor.
                float yaw = Quantize((float)(request.YawBias + direction * 30.0 + 180.0));
                list.Add(new StationCandidate(index++, x, z, yaw, distance));
            }
        }
        return list;
    }

    /// <summary>
    /// An extension's limit is capped at 90% of its reach: a reach of 5 and a base radius of 24
    /// give 4.5.
    /// </summary>
    public static float CandidateLimit(StationSiteRequest request)
    {
        float baseLimit = BaseLimit(request);
        // An extension must be able to reach its station, or it cannot work.
        if (request.Role == StationSiteRole.Extension && request.Piece.MaxStationDistance > 0)
            baseLimit = Math.Min(baseLimit, request.Piece.MaxStationDistance * 0.9f);
        return baseLimit;
    }

    // The request's distance from the anchor, or DefaultBaseRadius when it gives none.
    static float BaseLimit(StationSiteRequest request) =>
        request.MaxDistanceFromAnchor > 0 && !float.IsNaN(request.MaxDistanceFromAnchor)
            ? request.MaxDistanceFromAnchor
            : DefaultBaseRadius;

    /// <summary>
    /// Wraps the heading into [0, 360) and rounds it to a 22.5° step; the final % 360 folds 360
    /// back to 0. Example: -10 wraps to 350, 350 / 22.5 ≈ 15.56 rounds to 16, 16 × 22.5 = 360,
    /// which gives 0. A non-finite heading gives 0.
    /// </summary>
    public static float Quantize(float yaw)
    {
        if (!Finite(yaw)) return 0;
        return (float)(Math.Round(((yaw % 360 + 360) % 360) / RotationStep) * RotationStep) % 360;
    }

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// True when a placement would stand on the path between its station and the
    /// approach the player keeps open.
    /// </summary>
    public static bool BlocksApproach(
        float stationX, float stationZ, float approachX, float approachZ, float x, float z)
    {
        // Any non-finite input never counts as blocking.
        if (!Finite(stationX) || !Finite(stationZ) || !Finite(approachX) || !Finite(approachZ) || !Finite(x) || !Finite(z))
            return false;
        double dx = approachX - stationX, dz = approachZ - stationZ;
        double length = Math.Sqrt(dx * dx + dz * dz);
        // An approach on top of the station gives no direction.
        if (length < 0.5) return false;
        double ux = dx / length, uz = dz / length;
        // Projects the point onto the station-to-approach direction to get how far along the path
        // it lies.
        double along = (x - stationX) * ux + (z - stationZ) * uz;
        // Only the stretch of path just past the station's edge counts.
        along = Math.Max(StationEdgeMeters, Math.Min(Math.Min(PathMeters, length), along));
        // The nearest path point lies within a stretch from 1.2 m out to 4 m, or less when the
        // approach is closer. With the station at (0,0) and the approach at (10,0), a point at
        // (2,0.5) lies 0.5 m from the path and blocks. A point at (6,0.5) is measured from (4,0),
        // about 2.06 m away, and does not block.
        double px = stationX + ux * along, pz = stationZ + uz * along;
        double ex = x - px, ez = z - pz;
        return Math.Sqrt(ex * ex + ez * ez) < PathHalfWidth;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failing one is the only refusal recorded, so the
    /// tally shows one reason per candidate. A lower score is better.
    /// </summary>
    public static StationSiteVerdict Evaluate(StationSiteRequest request, in StationSiteFacts f)
    {
        var piece = request.Piece;
        if (!f.Loaded || !f.GroundKnown || !Finite(f.GroundDelta))
            return StationSiteVerdict.Refuse(StationSiteRefusal.NotLoaded);
        if (f.Interior) return StationSiteVerdict.Refuse(StationSiteRefusal.Interior);
        if (f.NoBuildZone) return StationSiteVerdict.Refuse(StationSiteRefusal.NoBuildZone);
        if (f.WardDenied) return StationSiteVerdict.Refuse(StationSiteRefusal.WardDenied);
        if (f.Water) return StationSiteVerdict.Refuse(StationSiteRefusal.Water);
        if (f.GroundDelta > MaxGroundDelta) return StationSiteVerdict.Refuse(StationSiteRefusal.Uneven);
        if (f.Occupied) return StationSiteVerdict.Refuse(StationSiteRefusal.Occupied);
        if (f.Overlap) return StationSiteVerdict.Refuse(StationSiteRefusal.Obstacle);
        if (f.BlocksDoor) return StationSiteVerdict.Refuse(StationSiteRefusal.BlocksPassage);
        if (!f.BiomeAllowed) return StationSiteVerdict.Refuse(StationSiteRefusal.WrongBiome);
        // A smelter cannot work with its smoke outlet blocked.
        if (piece.Kind == StationPieceKind.Smelter && f.SmokeBlocked)
            return StationSiteVerdict.Refuse(StationSiteRefusal.SmokeBlocked);
        // The negated comparison also refuses when either distance or range is NaN.
        if (request.NeedsRequiredStation && !(f.DistanceToRequiredStation + StationRangeMargin < f.RequiredStationRange))
            return StationSiteVerdict.Refuse(StationSiteRefusal.OutOfStationRange);
        if (request.Role == StationSiteRole.Extension)
        {
            if (!(f.DistanceToParent + ExtensionRangeMargin < piece.MaxStationDistance))
                return StationSiteVerdict.Refuse(StationSiteRefusal.ExtensionRange);
            // The extra 0.05 m means a spacing exactly equal to the requirement still counts as
            // crowded.
            if (piece.SpaceRequirement > 0 && f.NearestExtension < piece.SpaceRequirement + 0.05f)
                return StationSiteVerdict.Refuse(StationSiteRefusal.TooCrowded);
        }
        if (piece.EmitsFire && f.NearestFlammable < FireClearance)
            return StationSiteVerdict.Refuse(StationSiteRefusal.FireHazard);
        // Written negated so that a NaN distance is refused as too far.
        if (!(f.DistanceToAnchor <= BaseLimit(request) + 0.001f))
            return StationSiteVerdict.Refuse(StationSiteRefusal.TooFarFromBase);
        if (!f.Reachable) return StationSiteVerdict.Refuse(StationSiteRefusal.Unreachable);

        bool roofed = piece.CraftRequiresRoof || piece.SmelterRequiresRoof;
        bool covered = f.UnderRoof && f.Cover >= MinimumCover;
        bool fireway = piece.CraftRequiresFire && !f.InsideBurningArea;
        // Worked scores at 6 m from the anchor: a roofed piece under cover gets 6 − 40 = −34, and
        // one without cover gets 6 + 25 = 31. A piece that needs fire gets another +10 when it
        // stands outside a burning area.
        double score = f.DistanceToAnchor + (roofed ? (covered ? -40.0 : 25.0) : 0) + (fireway ? 10.0 : 0);
        if (request.Role == StationSiteRole.Extension) score += 0.5 * f.DistanceToParent;
        if (request.Role == StationSiteRole.Extension && request.PreferCover && covered) score -= PreferCoverBonus;
        else if (request.NeedsRequiredStation && Finite(f.DistanceToRequiredStation)) score += 0.2 * f.DistanceToRequiredStation;
        // The last two flags report a missing roof and a missing fire on an accepted spot.
        return new StationSiteVerdict(true, StationSiteRefusal.None, score, roofed && !covered, fireway);
    }

    /// <summary>
    /// Any value not listed, including None and Other, reads "other".
    /// </summary>
    public static string Label(StationSiteRefusal refusal) => refusal switch
    {
        StationSiteRefusal.NotLoaded => "not loaded",
        StationSiteRefusal.Uneven => "uneven ground",
        StationSiteRefusal.Water => "water",
        StationSiteRefusal.Interior => "dungeon interior",
        StationSiteRefusal.NoBuildZone => "no-build zone",
        StationSiteRefusal.WardDenied => "ward",
        StationSiteRefusal.WrongBiome => "wrong biome",
        StationSiteRefusal.Occupied => "occupied",
        StationSiteRefusal.Obstacle => "obstacle",
        StationSiteRefusal.OutOfStationRange => "out of the required station's range",
        StationSiteRefusal.ExtensionRange => "too far from the station",
        StationSiteRefusal.TooCrowded => "too close to another extension",
        StationSiteRefusal.FireHazard => "fire hazard",
        StationSiteRefusal.TooFarFromBase => "too far from the base",
        StationSiteRefusal.Unreachable => "unreachable",
        StationSiteRefusal.SmokeBlocked => "smoke outlet blocked",
        StationSiteRefusal.BlocksPassage => "blocks a door",
        _ => "other",
    };

    /// <summary>True for a refusal that names a concrete problem with the place.</summary>
    public static bool IsPlaceProblem(StationSiteRefusal refusal) =>
        refusal != StationSiteRefusal.None && refusal != StationSiteRefusal.Other;
}

/// <summary>A pass's refusals counted by reason.</summary>
public sealed class StationSiteTally
{
    /// <summary>
    /// One counter per enum value, indexed by the refusal's integer value.
    /// </summary>
    readonly int[] counts = new int[Enum.GetValues(typeof(StationSiteRefusal)).Length];

    public int Inspected { get; private set; }
    public int Accepted { get; private set; }

    /// <summary>
    /// An accepted verdict raises only Accepted and never a refusal counter.
    /// </summary>
    public void Add(StationSiteVerdict verdict)
    {
        Inspected++;
        if (verdict.Accepted) { Accepted++; return; }
        counts[(int)verdict.Refusal]++;
    }

    public int Count(StationSiteRefusal refusal) => counts[(int)refusal];

    /// <summary>
    /// Builds text such as "uneven ground 3, water 1": larger counts come first, ties follow enum
    /// order, and numbers use the invariant culture. It returns an empty string when nothing was
    /// refused.
    /// </summary>
    public string Breakdown()
    {
        var parts = new List<KeyValuePair<StationSiteRefusal, int>>();
        foreach (StationSiteRefusal refusal in Enum.GetValues(typeof(StationSiteRefusal)))
            if (refusal != StationSiteRefusal.None && counts[(int)refusal] > 0)
                parts.Add(new KeyValuePair<StationSiteRefusal, int>(refusal, counts[(int)refusal]));
        return string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.ThenBy(
            System.Linq.Enumerable.OrderByDescending(parts, p => p.Value), p => (int)p.Key),
            p => StationSiteRules.Label(p.Key) + " " + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The most frequent refusal; a tie keeps the one earlier in enum order, and None is returned
    /// when nothing was refused.
    /// </summary>
    public StationSiteRefusal Dominant
    {
        get
        {
            var best = StationSiteRefusal.None;
            int bestCount = 0;
            foreach (StationSiteRefusal refusal in Enum.GetValues(typeof(StationSiteRefusal)))
                if (refusal != StationSiteRefusal.None && counts[(int)refusal] > bestCount)
                { bestCount = counts[(int)refusal]; best = refusal; }
            return best;
        }
    }
}

/// <summary>The best candidate of one bounded pass, with enough to log it.</summary>
public sealed class StationSiteChoice
{
    public StationCandidate Candidate;
    public StationSiteVerdict Verdict;
    /// <summary>
    /// Step refreshes this to the pass's running inspected count, not just the count at the moment
    /// of choice.
    /// </summary>
    public int Inspected;
}

/// <summary>
/// One bounded pass, stepped a few candidates per tick so no frame pays for all of them.
/// </summary>
public sealed class StationSiteSearch
{
    readonly StationSiteRequest request;
    readonly IReadOnlyList<StationCandidate> candidates;
    int cursor;
    StationSiteChoice best;

    /// <summary>
    /// Candidates are generated once here, so later changes to the request's values do not change
    /// the list.
    /// </summary>
    public StationSiteSearch(StationSiteRequest request)
    {
        this.request = request ?? throw new ArgumentNullException(nameof(request));
        candidates = StationSiteRules.Generate(request);
        if (candidates.Count == 0) Finished = true;
    }

    public int Total => candidates.Count;
    public int Cursor => cursor;
    public bool Finished { get; private set; }
    public StationSiteChoice Best => best;
    public StationSiteTally Tally { get; } = new();

    /// <summary>
    /// Returns whether the pass is finished; a budget of zero or less still inspects one candidate.
    /// </summary>
    public bool Step(Func<StationCandidate, StationSiteFacts> inspect, int budget = StationSiteRules.DefaultStepBudget)
    {
        if (inspect is null) throw new ArgumentNullException(nameof(inspect));
        if (Finished) return true;
        for (int i = 0; i < Math.Max(1, budget) && cursor < candidates.Count; i++)
        {
            var candidate = candidates[cursor++];
            var facts = inspect(candidate);
            var verdict = StationSiteRules.Evaluate(request, facts);
            Tally.Add(verdict);
            // A strict comparison keeps the earlier candidate on equal scores, so remembered
            // places win ties.
            if (verdict.Accepted && (best is null || verdict.Score < best.Verdict.Score))
                best = new StationSiteChoice { Candidate = candidate, Verdict = verdict, Inspected = Tally.Inspected };
            if (Tally.Accepted >= StationSiteRules.AcceptedGoal) { Finished = true; break; }
        }
        // Also covers the loop ending because the budget ran out exactly at the last candidate.
        if (cursor >= candidates.Count) Finished = true;
        if (best is not null) best.Inspected = Tally.Inspected;
        return Finished;
    }
}
