/*
 * Decides whether a following companion outside the active area may be reclaimed, turning one
 * FollowReclaimFacts snapshot into a single FollowReclaimReason. The constants hold the cooldown,
 * the evaluation interval, the distance limit and the height above which a position counts as
 * interior.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;

public static class FollowReclaimRules
{
    public const float CooldownSeconds=1.5f;
    public const float EvaluateSeconds=0.5f;
    public const float LoadedLimitMeters=400f;
    public const float InteriorMinimumY=3000f;
    static bool Finite(float v){return !float.IsNaN(v)&&!float.IsInfinity(v);}
    public static float FarFollowLimit(float catchUpMeters)
    {
        // NaN falls back to the 400 m limit, and any other value can only raise it: 250 gives 400,
        // 600 gives 600.
        return float.IsNaN(catchUpMeters)?LoadedLimitMeters:Math.Max(catchUpMeters,LoadedLimitMeters);
    }
    /// <summary>
    /// Checks run in a fixed order and the first failing one is returned, so a companion that is
    /// both disabled and cooling down reports Disabled. Reclaim comes back only when every check
    /// passes.
    /// </summary>
    public static FollowReclaimReason Evaluate(in FollowReclaimFacts f)
    {
        if(!f.Enabled) return FollowReclaimReason.Disabled;
        if(!f.FollowMode) return FollowReclaimReason.NotFollow;
        if(!f.CommandedByLocalPlayer) return FollowReclaimReason.NotOurCompanion;
        if(f.HasOwner) return FollowReclaimReason.Owned;
        if(!f.SessionKnown) return FollowReclaimReason.NoSession;
        if(f.DedicatedServer || f.PeerConnections!=0) return FollowReclaimReason.OtherPlayers;
        if(f.InsideActiveArea) return FollowReclaimReason.InsideArea;
        if(f.BodyHeld) return FollowReclaimReason.Held;
        // A non-finite height, or a height above 3000 for either body, counts as Interior.
        if(!Finite(f.BodyY) || !Finite(f.CommanderY) || f.BodyY>InteriorMinimumY || f.CommanderY>InteriorMinimumY)
            return FollowReclaimReason.Interior;
        if(!f.CommanderAlive) return FollowReclaimReason.CommanderGone;
        if(f.CommanderTeleporting || f.CommanderAboard) return FollowReclaimReason.CommanderBusy;
        if(f.Leased) return FollowReclaimReason.Leased;
        if(f.OpenWork) return FollowReclaimReason.OpenWork;
        if(f.PortalHeld) return FollowReclaimReason.PortalRule;
        if(!Finite(f.DistanceToCommander) || f.DistanceToCommander<0f || f.DistanceToCommander>LoadedLimitMeters)
            return FollowReclaimReason.BadDistance;
        // The negated comparison sends a NaN timer to Cooldown as well. For example, 1.2 s gives
        // Cooldown and 1.5 s gives Reclaim.
        if(!(f.SecondsSinceLastReclaim>=CooldownSeconds)) return FollowReclaimReason.Cooldown;
        return FollowReclaimReason.Reclaim;
    }
}
