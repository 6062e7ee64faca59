/*
 * Works out where a companion should stand to use a station or reach a target. Spots and
 * StandSpots lay rings of candidate points around a centre. Rank orders the usable ones nearest
 * first from the companion. StopDistance and EndsInsideUse tell how close to come so the stop
 * still lands within the use distance. Stalled and NearTried judge lack of progress and spots
 * already tried.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;

public readonly struct ApproachSpot
{
    public float X { get; }
    public float Z { get; }
    public float Radius { get; }

    public ApproachSpot(float x, float z, float radius)
    {
        X = x;
        Z = z;
        Radius = radius;
    }
}

public static class RepairApproachRules
{
    public const float UseFraction = 0.95f;

    public const int SpotsPerRing = 12;

    public const float MinimumStop = 0.2f;

    public const float MaximumStop = 0.6f;

    public const float ProgressMeters = 0.5f;

    public const float ProgressSeconds = 5f;

    public const float TriedRadius = 0.6f;

    public const float StandFirstGap = 0.55f;

    public const float StandRingStep = 0.45f;

    public const int StandRings = 3;

    public static readonly float[] RingFractions = { 0.75f, 0.6f, 0.45f };

    public static bool Valid(float useDistance)
    {
        // Only finite use distances strictly between 0.3 and 10 pass. Otherwise the builders
        // return empty lists and StopDistance returns the minimum.
        return RepairRules.Finite(useDistance) && useDistance > 0.3f && useDistance < 10f;
    }

    public static List<ApproachSpot> Spots(float stationX, float stationZ, float useDistance)
    {
        var result = new List<ApproachSpot>();
        if (!RepairRules.Finite(stationX) || !RepairRules.Finite(stationZ) || !Valid(useDistance))
            return result;

        // Twelve spots 30 degrees apart on each ring, outer ring first, at 75%, 60% and 45% of the
        // use distance: use 2 gives radii 1.5, 1.2 and 0.9, 36 spots.
        var step = 2 * Math.PI / SpotsPerRing;
        foreach (var fraction in RingFractions)
        {
            var ring = useDistance * fraction;
            for (var index = 0; index < SpotsPerRing; index++)
            {
                var angle = index * step;
                result.Add(new ApproachSpot(
                    stationX + (float)(Math.Cos(angle) * ring),
                    stationZ + (float)(Math.Sin(angle) * ring),
                    ring));
            }
        }

        return result;
    }

    public static List<int> Rank(IReadOnlyList<ApproachSpot> spots, Func<int, bool> usable, float npcX, float npcZ)
    {
        var order = new List<int>();
        if (spots == null || !RepairRules.Finite(npcX) || !RepairRules.Finite(npcZ))
            return order;

        // A null usable keeps every spot. The insertion sort is stable, so spots at equal squared
        // distance keep their ring order.
        for (var i = 0; i < spots.Count; i++)
        {
            if (usable == null || usable(i))
                order.Add(i);
        }

        var distances = new float[spots.Count];
        for (var i = 0; i < spots.Count; i++)
        {
            var dx = spots[i].X - npcX;
            var dz = spots[i].Z - npcZ;
            distances[i] = dx * dx + dz * dz;
        }

        for (var i = 1; i < order.Count; i++)
        {
            var key = order[i];
            var j = i - 1;
            while (j >= 0 && distances[order[j]] > distances[key])
            {
                order[j + 1] = order[j];
                j--;
            }

            order[j + 1] = key;
        }

        return order;
    }

    public static float StopDistance(float useDistance, float spotRadius)
    {
        if (!Valid(useDistance) || !RepairRules.Finite(spotRadius))
            return MinimumStop;
        // Stop distance is 0.95 × use minus the spot radius, clamped to 0.2..0.6: use 2 on the 1.5
        // ring gives 0.4, and on the 0.9 ring 1.0 is cut to 0.6.
        var stop = useDistance * UseFraction - spotRadius;
        if (stop < MinimumStop)
            return MinimumStop;
        return stop > MaximumStop ? MaximumStop : stop;
    }

    public static bool EndsInsideUse(float useDistance, float spotRadius)
    {
        // True when the ring plus its stop stays strictly inside the use distance: use 2, ring 1.5
        // gives 1.5 + 0.4 = 1.9 < 2.
        return Valid(useDistance) && spotRadius + StopDistance(useDistance, spotRadius) < useDistance;
    }

    public static bool Stalled(float bestDistance, float distance, float secondsSinceProgress)
    {
        if (!RepairRules.Finite(distance) || !RepairRules.Finite(secondsSinceProgress))
            return false;
        // Progress means beating the best distance by more than half a metre. Stalled needs 5 s
        // without it, and NaN inputs are never stalled.
        var progressed = distance < bestDistance - ProgressMeters;
        return !progressed && secondsSinceProgress >= ProgressSeconds;
    }

    public static bool NearTried(ApproachSpot spot, IReadOnlyList<ApproachSpot> tried)
    {
        if (tried == null)
            return false;
        foreach (var t in tried)
        {
            var dx = spot.X - t.X;
            var dz = spot.Z - t.Z;
            // Counts as tried within 0.6 m of any tried spot, the boundary included.
            if (dx * dx + dz * dz <= TriedRadius * TriedRadius)
                return true;
        }

        return false;
    }

    public static float StandOuterRadius(float reach)
    {
        if (!Valid(reach))
            return 0f;
        return reach * UseFraction - MinimumStop;
    }

    public static List<ApproachSpot> StandSpots(float targetX, float targetZ, float innerRadius, float reach)
    {
        var result = new List<ApproachSpot>();
        if (!RepairRules.Finite(targetX) || !RepairRules.Finite(targetZ) ||
            !RepairRules.Finite(innerRadius) || innerRadius < 0f || !Valid(reach))
            return result;

        var outer = StandOuterRadius(reach);
        var step = 2 * Math.PI / SpotsPerRing;
        for (var ring = 0; ring < StandRings; ring++)
        {
            // Rings start 0.55 beyond the inner radius and step 0.45, up to three, stopping at the
            // first that exceeds the outer radius. Reach 2 and inner 0.5 give outer 1.7 and rings
            // 1.05 and 1.5; the third, 1.95, is dropped.
            var radius = innerRadius + StandFirstGap + ring * StandRingStep;
            if (radius > outer + 0.0001f)
                break;
            for (var index = 0; index < SpotsPerRing; index++)
            {
                var angle = index * step;
                result.Add(new ApproachSpot(
                    targetX + (float)(Math.Cos(angle) * radius),
                    targetZ + (float)(Math.Sin(angle) * radius),
                    radius));
            }
        }

        return result;
    }
}
