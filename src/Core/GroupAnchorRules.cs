using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Anchor a member whose group is quickly exhausted by too many attackers.</summary>
public static class GroupAnchorRules
{
    /// <summary>All eight ground rays around one body.</summary>
    public const int Rays = 8;

    /// <summary>
    /// Below this many threats, ignore anchor training entirely: ordinary
    /// one-versus-one and two-versus-one fights stay on the old body logic.
    /// </summary>
    public const int MinEngagedMelee = 3;

    /// <summary>Angle between two neighbouring rays.</summary>
    public const float RayStepDegrees = 45f;

    /// <summary>Probe length of each ray, metres.</summary>
    public const float ProbeMeters = 1.6f;

    /// <summary>Stand-off distance of an anchor, metres.</summary>
    public const float StandOffMeters = 0.8f;

    /// <summary>Longest walk to a combat anchor.</summary>
    public const float MaxMoveMeters = 5f;

    /// <summary>Anchor search radius around the commander.</summary>
    public const float SearchMeters = 6f;

    /// <summary>An anchor this close is indistinguishable from holding still.</summary>
    public const float MinMoveMeters = 0.6f;

    /// <summary>Closer than this to an engaged foe, a walk passes through the pack.</summary>
    public const float PackClearance = 1.5f;

    /// <summary>The arc one attacker takes up around a body.</summary>
    public const float AttackerArcDegrees = 75f;

    /// <summary>Health fraction below which two attackers already call for an anchor.</summary>
    public const float HurtFraction = 0.5f;

    /// <summary>Minimum time between anchor retargets.</summary>
    public const float CooldownSeconds = 5f;

    /// <summary>How long the walk to an anchor may take before it is abandoned.</summary>
    public const float WalkSeconds = 3f;

    /// <summary>
    /// How many attackers can reach one body at the same instant, judged by
    /// the open rays around it. Fully enclosed still counts as one.
    /// </summary>
    public static int Capacity(int openRays)
    {
        // Clamped into 0..8 first, so the truncating cast below never overflows.
        int open = Math.Max(0, Math.Min(Rays, openRays));
        // Clamping first keeps the count in 0..8. Fully enclosed still returns one, so callers
        // never see zero. Examples: 8 open rays give 8 * 45 / 75 = 4.8, so 5; 4 give 2.4, so 3; 1
        // gives 0.6, so 1.
        if (open == 0)
        {
            return 1;
        }
        // The 0.001 keeps an exact multiple of the arc from rounding up.
        return Math.Max(1, (int)Math.Ceiling(
            open * RayStepDegrees / AttackerArcDegrees - 0.001f));
    }

    /// <summary>How many of the threats can reach this companion right now.</summary>
    public static int Exposure(int meleeOnMe, int openRays)
        => Math.Min(Math.Max(0, meleeOnMe), Capacity(openRays));

    /// <summary>Engaged melee threats to the group as a whole.</summary>
    public static int EngagedMelee(GroupFoe[] foes, int count)
    {
        int n = 0;
        if (foes == null)
        {
            return 0;
        }
        // The loop stops at whichever is smaller, count or the array length, so a count larger
        // than the array never reads past its end.
        for (int i = 0; i < count && i < foes.Length; i++)
        {
            // Only foes that are engaged, melee and harmful all at once count; idle or ranged
            // threats add nothing here.
            if (foes[i].State == FoeState.Engaged && foes[i].Melee && foes[i].Harmful)
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Train an anchor only when numbers are the problem: three engaged melee
    /// threats, or two while the companion is hurt.
    /// </summary>
    public static bool Wanted(int engagedMelee, float healthFraction)
        => engagedMelee >= MinEngagedMelee
         || (engagedMelee >= 2 && GroupMath.Finite(healthFraction)
             && healthFraction < HurtFraction);

    /// <summary>
    /// Whether any engaged harmful melee attacker runs at least as fast as the
    /// companion itself, so running away would not help.
    /// </summary>
    public static bool PackOutruns(GroupFoe[] foes, int count, float ownRunSpeed)
    {
        if (foes == null || !GroupMath.Finite(ownRunSpeed))
        {
            return false;
        }
        for (int i = 0; i < count && i < foes.Length; i++)
        {
            if (foes[i].State != FoeState.Engaged || !foes[i].Melee
                || !foes[i].Harmful || !GroupMath.Finite(foes[i].RunSpeed))
            {
                continue;
            }
            // A foe exactly as fast as the companion also counts as outrunning it.
            if (foes[i].RunSpeed >= ownRunSpeed)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Pick the placement with the fewest attackers hitting one body at once.
    /// A placement must lower the exposure of the current spot; one whose walk
    /// crosses the pack, lies inside a hazard or would wake idle foes is
    /// skipped. Ties go to the shorter walk, then to nearness to the commander.
    /// </summary>
    public static int Choose(AnchorSpot[] spots, int spotCount, int hereOpenRays,
                             float selfX, float selfZ,
                             GroupFoe[] foes, int foeCount,
                             float commanderX, float commanderZ,
                             bool interior, out string reason)
    {
        reason = "";
        if (spots == null || foes == null || !GroupMath.Finite(selfX) || !GroupMath.Finite(selfZ))
        {
            reason = "no scene";
            return -1;
        }
        int engaged = EngagedMelee(foes, foeCount);
        // Exposure is the smaller of the melee count and what the spot lets through. Example: 4
        // engaged melee at a spot with 8 open rays gives min(4, 5) = 4.
        int here = Exposure(engaged, hereOpenRays);
        // Capacity never drops below one, so when one or fewer reach the companion here, no spot
        // can do better.
        if (here <= 1)
        {
            reason = "here at most one reaches me";
            return -1;
        }
        int best = -1;
        // Seeding with the current exposure means only spots that strictly lower it are taken.
        // Spots equal to the best so far still go on to the score comparison.
        int bestExposure = here;
        float bestScore = float.MaxValue;
        int throughPack = 0;
        int inHazard = 0;
        int wakes = 0;
        int far = 0;
        for (int i = 0; i < spotCount && i < spots.Length; i++)
        {
            AnchorSpot spot = spots[i];
            if (!spot.Usable || !GroupMath.Finite(spot.X) || !GroupMath.Finite(spot.Z))
            {
                continue;
            }
            float walk = GroupMath.Distance(selfX, selfZ, spot.X, spot.Z);
            // Both a walk too short to matter and one longer than MaxMoveMeters land in the "too
            // far" tally.
            if (walk < MinMoveMeters || walk > MaxMoveMeters)
            {
                far++;
                continue;
            }
            int exposure = Exposure(engaged, spot.OpenRays);
            if (exposure >= here || exposure > bestExposure)
            {
                continue;
            }
            // Each rejected spot is tallied under only the first test it fails. The reason string
            // therefore counts first failures, not every failing condition.
            if (ThroughPack(foes, foeCount, selfX, selfZ, spot.X, spot.Z))
            {
                throughPack++;
                continue;
            }
            if (InHazard(foes, foeCount, spot.X, spot.Z))
            {
                inHazard++;
                continue;
            }
            // A walk that wakes idle foes adds to the crowd it was meant to escape.
            if (GroupChaseRules.NewJoiners(foes, foeCount, -1,
                    selfX, selfZ, spot.X, spot.Z, interior) > 0)
            {
                wakes++;
                continue;
            }
            // Exposure outweighs the walk, since a walk is at most 5 m. Example: exposure 2, walk
            // 3 m, commander 10 m away gives 200 + 3 + 0.5 = 203.5.
            float score = exposure * 100f + walk;
            if (GroupMath.Finite(commanderX) && GroupMath.Finite(commanderZ))
            {
                score += GroupMath.Distance(spot.X, spot.Z, commanderX, commanderZ) * 0.05f;
            }
            // A spot replaces the best only if it has lower exposure or, at equal exposure, a
            // lower score. A full tie keeps the earlier index.
            if (exposure >= bestExposure && score >= bestScore)
            {
                continue;
            }
            best = i;
            bestExposure = exposure;
            bestScore = score;
        }
        reason = best >= 0
            ? $"exposure {here} -> {bestExposure} of {engaged} melee"
            : $"no better spot (through the pack {throughPack}, hazard {inHazard}, "
              + $"wakes others {wakes}, too far {far})";
        return best;
    }

    /// <summary>
    /// Whether the straight walk from A to B passes within
    /// <see cref="PackClearance"/> of an engaged foe, ignoring foes right at
    /// the start of the walk.
    /// </summary>
    public static bool ThroughPack(GroupFoe[] foes, int count, float ax, float az, float bx, float bz)
    {
        // Foes must not be null here. Choose checks this before calling.
        for (int i = 0; i < count && i < foes.Length; i++)
        {
            if (foes[i].State != FoeState.Engaged)
            {
                continue;
            }
            float d = GroupMath.SegmentDistance(ax, az, bx, bz,
                foes[i].X, foes[i].Z, out float along);
            // Foes right at the start of the walk are skipped: the companion already stands next
            // to them, so leaving does not cross them.
            if (along <= 0.15f)
            {
                continue;
            }
            if (d < PackClearance)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a point is too close to any reach-bearing foe.</summary>
    public static bool InHazard(GroupFoe[] foes, int count, float x, float z)
    {
        for (int i = 0; i < count && i < foes.Length; i++)
        {
            // A foe with no positive hazard radius never makes a point hazardous.
            if (foes[i].HazardRadius > 0f
                && GroupMath.Distance(foes[i].X, foes[i].Z, x, z) < foes[i].HazardRadius)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shrink a crowd the group cannot answer at once to its real answer.
    /// <para>
    /// Small crowds stay as they are. Where the current spot lets more than one
    /// attacker through, the crowd also stays, unless the pack outruns the
    /// companion and the spot lets at most three through. Otherwise the crowd
    /// counts only the melee attackers the spot lets through plus every ranged
    /// one, and never less than one.
    /// </para>
    /// </summary>
    public static int AnchoredCrowd(int crowd, int meleeHarmful, int rangedHarmful,
                                    int hereOpenRays, bool packOutruns)
    {
        // Crowds of three or fewer are never shrunk.
        if (crowd < 4)
        {
            return crowd;
        }
        int here = Capacity(hereOpenRays);
        // A spot letting through four or more keeps the full crowd. With an outrunning pack, a
        // spot letting through two or three falls through to the shrunken count.
        if (here > 1)
        {
            // Against attackers that cannot outrun the companion a wider spot
            // is good enough; outrunning bodies keep the shrunken crowd.
            if (!packOutruns || here > MinEngagedMelee)
            {
                return crowd;
            }
        }
        // Example: 5 harmful melee, 1 ranged, fully enclosed gives min(5, 1) + 1 = 2. With an
        // outrunning pack and a capacity of 3, it gives 3 + 1 = 4.
        int allowed = Math.Min(Math.Max(0, meleeHarmful), here)
            + Math.Max(0, rangedHarmful);
        // Never below one, even when no harmful foe is counted, and never above the crowd passed
        // in.
        return Math.Min(crowd, Math.Max(1, allowed));
    }

    /// <summary>Harmful engaged or idle foes of the given kind, melee or not.</summary>
    public static int MeleeHarmful(GroupFoe[] foes, int count, bool melee)
    {
        int n = 0;
        if (foes == null)
        {
            return 0;
        }
        for (int i = 0; i < count && i < foes.Length; i++)
        {
            if (!foes[i].Harmful || foes[i].Melee != melee)
            {
                continue;
            }
            // Sleeping foes, and any other state besides engaged or idle, are left out.
            if (foes[i].State == FoeState.Engaged || foes[i].State == FoeState.Idle)
            {
                n++;
            }
        }
        return n;
    }
}
