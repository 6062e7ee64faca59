using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One stand candidate around a still animal.</summary>
public readonly struct StandCandidate
{
    /// <summary>X.</summary>
    public float X { get; }
    /// <summary>Z.</summary>
    public float Z { get; }
    /// <summary>Ring.</summary>
    public float Ring { get; }
    /// <summary>Begins a candidate.</summary>
    public StandCandidate(float x, float z, float ring) { X = x; Z = z; Ring = ring; }
}

/// <summary>Where a feed turn should happen.</summary>
public readonly struct FeedStand
{
    /// <summary>A stand position is known.</summary>
    public bool Known { get; }
    /// <summary>X.</summary>
    public float X { get; }
    /// <summary>Z.</summary>
    public float Z { get; }
    /// <summary>Already in reach.</summary>
    public bool InReach { get; }
    /// <summary>Begins a stand.</summary>
    public FeedStand(bool known, float x, float z, bool inReach)
        => (Known, X, Z, InReach) = (known, x, z, inReach);
    /// <summary>None.</summary>
    public static FeedStand None => default;
    /// <summary>HereAt.</summary>
    public static FeedStand Here(float x, float z) => new(true, x, z, true);
    /// <summary>At.</summary>
    public static FeedStand At(float x, float z) => new(true, x, z, false);
}

/// <summary>The hand-feed round's plan and timings; pure.</summary>
public static class HandFeedRules
{
    /// <summary>Overall interact reach.</summary>
    public const float InteractReach = 5f;
    /// <summary>Horizontal hand reach.</summary>
    public const float HandReach = 3.5f;
    /// <summary>Vertical reach.</summary>
    public const float VerticalReach = 2.5f;
    /// <summary>Arrived enough.</summary>
    public const float ArriveTolerance = 0.6f;
    /// <summary>Progress this far over the best distance resets stalls.</summary>
    public const float StallProgress = 0.5f;
    /// <summary>Walk stop-range.</summary>
    public const float WalkStop = 0.5f;
    /// <summary>Headings per ring.</summary>
    public const int Directions = 12;
    /// <summary>Attempts per animal per round.</summary>
    public const int MaximumAttempts = 2;
    /// <summary>Food fetches per round.</summary>
    public const int MaximumFetches = 3;
    /// <summary>One approach ceiling.</summary>
    public const double ApproachSeconds = 40;
    /// <summary>No-progress ceiling.</summary>
    public const double StallSeconds = 12;
    /// <summary>Facing ceiling.</summary>
    public const double FaceSeconds = 3;
    /// <summary>Grace after a feed attempt.</summary>
    public const double GraceSeconds = 2.5;
    /// <summary>Whole-round ceiling.</summary>
    public const double FeedSeconds = 300;
    /// <summary>Fetch ceiling.</summary>
    public const double FetchSeconds = 300;

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>Reach gate: within the horizontal and vertical reach, and
    /// within the overall interact reach.</summary>
    public static bool InReach(float dx, float dy, float dz)
    {
        // Any non-finite offset is out of reach.
        if (!Finite(dx) || !Finite(dy) || !Finite(dz)) return false;
        var horizontal = Math.Sqrt((double)dx * dx + (double)dz * dz);
        // All three limits apply. Example: horizontal 3.5 and dy 2.5 give an overall 4.30, so the
        // offset is in reach.
        return !(horizontal > HandReach || Math.Abs(dy) > VerticalReach)
            && Math.Sqrt(horizontal * horizontal + (double)dy * dy) <= InteractReach;
    }

    /// <summary>Rings around the animal.</summary>
    public static readonly float[] Rings = { 1.2f, 2f, 2.8f };

    /// <summary>Stand candidates per ring, the heading toward the approach point
    /// first, then alternating to either side.
    /// <paramref name="fromX"/>NaN when there is no approach point.</summary>
    public static List<StandCandidate> Candidates(float animalX, float animalZ, float fromX, float fromZ)
    {
        var list = new List<StandCandidate>(Rings.Length * Directions);
        // A non-finite animal position yields no candidates.
        if (!Finite(animalX) || !Finite(animalZ)) return list;
        // With no usable approach point, or one within 1e-4 of the animal, the first heading is
        // +X.
        var baseAngle = Finite(fromX) && Finite(fromZ)
            && (Math.Abs(fromX - animalX) > 1e-4 || Math.Abs(fromZ - animalZ) > 1e-4)
                ? Math.Atan2(fromZ - animalZ, fromX - animalX) : 0.0;
        // Twelve headings give a 30 degree step.
        var step = 2 * Math.PI / Directions;
        foreach (var ring in Rings)
            for (var slot = 0; slot <= Directions / 2; slot++)
                for (var sign = 1; sign >= -1; sign -= 2)
                    if (slot != 0 || sign != -1)
                    {
                        if (slot == Directions / 2 && sign == -1) continue;
                        // Order per ring: 0, +30, -30, +60, -60 and so on up to 180.
                        var angle = baseAngle + sign * slot * step;
                        list.Add(new StandCandidate(
                            (float)(animalX + Math.Cos(angle) * ring),
                            (float)(animalZ + Math.Sin(angle) * ring), ring));
                    }
        return list;
    }

    /// <summary>Flat distance; unusable values read as far away.</summary>
    public static float Distance(float ax, float az, float bx, float bz)
    {
        float dx = ax - bx, dz = az - bz;
        var d = (float)Math.Sqrt(dx * dx + dz * dz);
        return Finite(d) ? d : float.MaxValue;
    }

    /// <summary>A unit counts as spent once the animal is no longer hungry.</summary>
    public static bool UnitSpent(bool animalStillHungry) => !animalStillHungry;
}
