using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Judge which foe a companion closes with when several are on the group.</summary>
public static class GroupTargetRules
{
    /// <summary>Charged per harmful melee foe that stands in the way.</summary>
    public const float CrossingPenalty = 2f;

    /// <summary>How close to the walk a foe has to be to count as being in it.</summary>
    public const float CrossingClearance = 1.5f;

    /// <summary>
    /// A target this near is being walked over anyway; charging a crossing
    /// then only swaps it for one that is further away.
    /// </summary>
    public const float FreeMeters = 3f;

    /// <summary>Most crossings counted for one walk.</summary>
    public const int MaxCrossing = 3;

    /// <summary>How many of the group's own threats the walk to the target passes through.</summary>
    public static int Crossing(GroupFoe[] foes, int count, int target, float selfX, float selfZ)
    {
        // A target index outside the list counts as no crossing.
        if (foes == null || target < 0 || target >= count || target >= foes.Length)
        {
            return 0;
        }
        float tx = foes[target].X;
        float tz = foes[target].Z;
        // A near target is charged nothing, however many foes stand around it.
        if (GroupMath.Distance(selfX, selfZ, tx, tz) <= FreeMeters)
        {
            return 0;
        }
        int n = 0;
        // Counting stops at MaxCrossing, matching the cap that Penalty applies.
        for (int i = 0; i < count && i < foes.Length && n < MaxCrossing; i++)
        {
            // Sleeping foes and the target itself never count as standing in the way.
            if (i == target || !foes[i].Melee || !foes[i].Harmful
                || foes[i].State == FoeState.Sleeping)
            {
                continue;
            }
            float d = GroupMath.SegmentDistance(selfX, selfZ, tx, tz,
                foes[i].X, foes[i].Z, out float along);
            // Foes at either end of the walk are skipped: near the start they are beside the
            // companion, near the end they are beside the target.
            if (along <= 0.1f || along >= 0.95f)
            {
                continue;
            }
            if (d < CrossingClearance)
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// What standing in someone's way costs a candidate. A ranged companion is
    /// never charged: it shoots from where it stands instead of walking.
    /// </summary>
    public static float Penalty(int crossing, bool ownRanged)
        => ownRanged ? 0f : -CrossingPenalty * Math.Min(MaxCrossing, Math.Max(0, crossing));
}
