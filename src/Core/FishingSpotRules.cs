/*
 * Scores fishing spot candidates on their own. BallisticRange and MaximumCast derive a cast limit,
 * Judge classifies one candidate, Score ranks the accepted ones, and Choose returns the index of
 * the best.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Pure, replay-stable site proof. No Unity reference or probing belongs here.</summary>
public static class FishingSpotRules
{
    private static bool Finite(double v) =>
        !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>The ballistic range v²/g on a level surface.</summary>
    public static double BallisticRange(double speed, double gravity)
    {
        if (!Finite(speed) || !Finite(gravity) || speed <= 0 || gravity <= 0 ||
            speed > 10000 || gravity > 1000) return 0d;
        return speed * speed / gravity;
    }

    /// <summary>Keeps a 4 m margin below the float's maximum distance and never exceeds 90% of the ballistic range.</summary>
    public static double MaximumCast(double floatMaxDistance, double ballisticRange)
    {
        // With a 50 m float limit and a 40.8 m range this yields min(46, 36.7) = 36.7 m;
        // non-finite or non-positive inputs give 0.
        if (!Finite(floatMaxDistance) || !Finite(ballisticRange) ||
            floatMaxDistance <= 0 || ballisticRange <= 0) return 0d;
        return Math.Min(floatMaxDistance - 4d, ballisticRange * 0.9d);
    }

    public static FishingSpotVerdict Judge(in FishingSpotCandidate c,
                                           double maximumCast,
                                           double maximumWalk)
    {
        if (string.IsNullOrEmpty(c.Id) || !Finite(c.X) || !Finite(c.Y) ||
            !Finite(c.Z) || !Finite(c.WalkMeters) || c.WalkMeters < 0 ||
            !Finite(c.CastDistance) || c.CastDistance < 0 ||
            !Finite(c.GroundAboveWater) || !Finite(c.SlopeDegrees) ||
            c.SlopeDegrees < 0 || !Finite(maximumCast) ||
            !Finite(maximumWalk)) return FishingSpotVerdict.Invalid;
        // The checks run in a fixed order and the first failure is the verdict, so a spot that is
        // both wet and steep reports Wet; the 35 degree slope and 3.5 m minimum cast are fixed
        // here.
        if (c.GroundAboveWater < 0.25d) return FishingSpotVerdict.Wet;
        if (c.SlopeDegrees > 35d) return FishingSpotVerdict.Steep;
        if (!c.LineOfSight) return FishingSpotVerdict.NoSight;
        if (!c.HasPath) return FishingSpotVerdict.NoPath;
        if (c.CastDistance < 3.5d) return FishingSpotVerdict.TooClose;
        if (c.CastDistance > maximumCast) return FishingSpotVerdict.TooFar;
        if (c.WalkMeters > maximumWalk) return FishingSpotVerdict.TooLong;
        return FishingSpotVerdict.Accepted;
    }

    /// <summary>
    /// Prefers short walks and casts near 7 m, at 0.6 per metre of deviation: a 10 m walk with a 9
    /// m cast scores 11.2.
    /// </summary>
    public static double Score(in FishingSpotCandidate c) =>
        c.WalkMeters + Math.Abs(c.CastDistance - 7d) * 0.6d;

    public static int Choose(IReadOnlyList<FishingSpotCandidate> candidates,
                             double maximumCast,
                             double maximumWalk)
    {
        if (candidates == null) return -1;
        int best = -1; double bestScore = double.PositiveInfinity;
        // Only the first 4096 candidates are examined. The result is -1 when none is accepted, and
        // equal scores go to the ordinally smaller id.
        for (int i = 0; i < candidates.Count && i < 4096; i++)
        {
            FishingSpotCandidate c = candidates[i];
            if (Judge(in c, maximumCast, maximumWalk) != FishingSpotVerdict.Accepted)
                continue;
            double s = Score(in c);
            if (best < 0 || s < bestScore ||
                (s == bestScore && string.CompareOrdinal(c.Id, candidates[best].Id) < 0))
            { best = i; bestScore = s; }
        }
        return best;
    }
}
