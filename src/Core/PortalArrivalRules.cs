using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How an arriving companion resolves after crossing. Pure and host-independent.</summary>
public static class PortalArrivalRules
{
    /// <summary>
    /// Same 90 s used by PortalTransitRecord.InProgress.
    /// </summary>
    public const float TimeoutSeconds = 90f;

    /// <summary>Height tolerance around the ground at the landing; beyond it the companion is settled.</summary>
    public const float GroundTolerance = 2f;

    /// <param name="groundKnown">false when the terrain around the landing is not loaded yet; the decision
    /// then waits instead of settling on a made-up ground height.</param>
    /// <param name="heightAboveGround">current height minus the ground height at the landing, compared
    /// against <see cref="GroundTolerance"/>.</param>
    public static PortalArrivalAction Decide(PortalTransitState state, double now, double committedAt,
        bool stateReady, bool areaReady, bool groundKnown, float heightAboveGround)
    {
        // Every state except Committed has nothing to resolve.
        if (state != PortalTransitState.Committed) return PortalArrivalAction.None;
        double age = now - committedAt;
        // A future or NaN commit time waits rather than abandons.
        if (double.IsNaN(age) || age < 0) return PortalArrivalAction.Wait;
        // Checked before readiness, so unloaded terrain cannot hold a crossing forever. An age of
        // exactly 90 s is not abandoned yet.
        if (age > TimeoutSeconds) return PortalArrivalAction.Abandon;
        if (!stateReady || !areaReady || !groundKnown) return PortalArrivalAction.Wait;
        // A non-finite height is treated as out of tolerance. For example, 1.9 finalizes, while
        // 2.5 or -3 settles.
        if (float.IsNaN(heightAboveGround) || float.IsInfinity(heightAboveGround) || Math.Abs(heightAboveGround) > GroundTolerance)
            return PortalArrivalAction.Settle;
        return PortalArrivalAction.Finalize;
    }
}
