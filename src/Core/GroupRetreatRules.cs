using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Judges whether a retreat route is safe before the source commits.</summary>
public static class GroupRetreatRules
{
    /// <summary>How far to the side of a route ahead of the source a foe still blocks it.</summary>
    public const float AheadClearance = 6f;

    /// <summary>
    /// Whether committing to this escape heading keeps the source away from
    /// foes. A route is refused when it passes within an idle foe's wake
    /// radius from outside it, or when an idle or harmful awake foe lies
    /// ahead within <see cref="AheadClearance"/> of the route.
    /// <para>
    /// Rejects, never adjusts: the caller moves on to its next candidate.
    /// </para>
    /// </summary>
    public static bool RouteSafe(float selfX, float selfZ,
                                 float dirX, float dirZ, float length,
                                 GroupFoe[] foes, int count, bool interior)
    {
        if (foes == null)
        {
            // With no foe list, every route is safe.
            return true;
        }
        float l = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
        // A zero or non-finite direction, or a non-positive length, refuses the route outright so
        // the caller tries its next candidate.
        if (!GroupMath.Finite(l) || l < 0.0001f || !GroupMath.Finite(length) || length <= 0f)
        {
            return false;
        }
        // The direction is normalised, so the end point lies exactly length metres out whatever
        // the magnitude of dirX and dirZ.
        float ux = dirX / l;
        float uz = dirZ / l;
        float endX = selfX + ux * length;
        float endZ = selfZ + uz * length;
        for (int i = 0; i < count && i < foes.Length; i++)
        {
            GroupFoe foe = foes[i];
            if (!GroupMath.Finite(foe.X) || !GroupMath.Finite(foe.Z))
            {
                continue;
            }
            float side = GroupMath.SegmentDistance(selfX, selfZ, endX, endZ,
                foe.X, foe.Z, out float along);
            // A positive dot product with the heading puts the foe in front. Foes behind never
            // block on the ahead test.
            bool ahead = (foe.X - selfX) * ux + (foe.Z - selfZ) * uz > 0f;
            if (foe.State == FoeState.Idle)
            {
                float wake = GroupWakeRules.WakeRadius(foe.ViewRange, foe.HearRange, interior);
                // The route is refused only when it enters the wake radius from outside it. A
                // companion already inside that radius is not refused by this test.
                if (side <= wake && GroupMath.Distance(foe.X, foe.Z, selfX, selfZ) > wake)
                {
                    return false;
                }
                // Idle foes block a route ahead of the source whether or not they are harmful.
                if (ahead && along > 0f && side <= AheadClearance)
                {
                    return false;
                }
            }
            else if (foe.State != FoeState.Sleeping && foe.Harmful
                     && ahead && along > 0f && side <= AheadClearance)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The index of the first candidate route that is safe, or -1.</summary>
    public static int FirstSafe(float selfX, float selfZ,
                                float[] dirX, float[] dirZ, float[] length, int n,
                                GroupFoe[] foes, int count, bool interior)
    {
        if (dirX == null || dirZ == null || length == null)
        {
            return -1;
        }
        // Candidates are tried in array order, so the caller's order decides which safe route
        // wins.
        for (int i = 0; i < n && i < dirX.Length && i < dirZ.Length && i < length.Length; i++)
        {
            if (RouteSafe(selfX, selfZ, dirX[i], dirZ[i], length[i], foes, count, interior))
            {
                return i;
            }
        }
        return -1;
    }
}
