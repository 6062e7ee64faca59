namespace Altarex.Valheim.LivingCompanion.Core;

using System.Globalization;

/// <summary>An untargeted enemy that is aimed at the companion, close enough, and either
/// hit it or was seen recently may be answered.</summary>
public static class FeltAttackerRules
{
    /// <summary>Close enough to answer a live threat.</summary>
    public const float CloseMeters = 8.5f;

    /// <summary>A hit this recent counts.</summary>
    public const float HitWindowSeconds = 6f;

    /// <summary>A sighting this recent counts.</summary>
    public const float SeenGraceSeconds = 5f;

    /// <summary>
    /// The enemy must be aimed at the companion and at a finite, non-negative distance of at most
    /// 8.5 m (inclusive). Then either a hit within 6 s or a sighting within 5 s is enough. A NaN,
    /// infinite or negative time counts as no event.
    /// </summary>
    public static bool Holds(float secondsSinceHit, float secondsSinceSeen, float distance, bool aimedAtNpc)
    {
        if (!aimedAtNpc || !Usable(distance) || distance > CloseMeters)
        {
            return false;
        }
        var recentHit = Usable(secondsSinceHit) && secondsSinceHit <= HitWindowSeconds;
        var recentSight = Usable(secondsSinceSeen) && secondsSinceSeen <= SeenGraceSeconds;
        return recentHit || recentSight;
    }

    /// <summary>
    /// Uses the same checks in the same order as Holds and must stay in step with it. When both a
    /// hit and a sighting qualify, the hit is reported.
    /// </summary>
    public static string Why(float secondsSinceHit, float secondsSinceSeen, float distance, bool aimedAtNpc)
    {
        var invariant = CultureInfo.InvariantCulture;
        if (!aimedAtNpc)
        {
            return "not aimed at me";
        }
        if (!Usable(distance) || distance > CloseMeters)
        {
            return "farther than " + CloseMeters.ToString("0.#", invariant) + " m";
        }
        if (Usable(secondsSinceHit) && secondsSinceHit <= HitWindowSeconds)
        {
            return "hit me " + secondsSinceHit.ToString("0.0", invariant) + " s ago";
        }
        if (Usable(secondsSinceSeen) && secondsSinceSeen <= SeenGraceSeconds)
        {
            return "seen " + secondsSinceSeen.ToString("0.0", invariant) + " s ago";
        }
        return "not hit and not seen lately";
    }

    static bool Usable(float seconds) => !float.IsNaN(seconds) && !float.IsInfinity(seconds) && seconds >= 0f;
}
