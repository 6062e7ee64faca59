using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Finds where to stand so that a point lies outside every danger disc.
/// </summary>
public static class CampfireKeepOut
{
    public const float BossArenaRadius = 40f;

    /// <summary>
    /// Nearest point on the rim of a covering circle (plus margin) that no other circle covers.
    /// </summary>
    public static bool AnchorOutside(float x, float z, IReadOnlyList<CampDanger> discs,
        float margin, out float outX, out float outZ)
    {
        outX = x;
        outZ = z;
        if (discs == null || float.IsNaN(x) || float.IsNaN(z)
            || float.IsInfinity(x) || float.IsInfinity(z))
        {
            return false;
        }
        // A NaN or negative margin counts as 0.
        var lift = float.IsNaN(margin) || margin < 0f ? 0f : margin;
        // A point already outside every widened disc returns false and keeps its own coordinates.
        if (!Covered(x, z, discs, lift)) return false;
        var best = float.MaxValue;
        var found = false;
        foreach (var disc in discs)
        {
            if (!Usable(disc)) continue;
            var dx = x - disc.X;
            var dz = z - disc.Z;
            var distance = (float)Math.Sqrt(dx * dx + dz * dz);
            if (distance >= disc.Radius + lift) continue;
            // When the point sits on a disc's centre there is no direction to push along, so +X is
            // used instead of dividing by a near-zero distance.
            if (distance < 0.01f) { dx = 1f; dz = 0f; distance = 1f; }
            var cx = disc.X + dx / distance * (disc.Radius + lift);
            var cz = disc.Z + dz / distance * (disc.Radius + lift);
            // The margin is shrunk by 0.01 so that the candidate, lying exactly on its own widened
            // rim, is not counted as covered by that same disc through rounding.
            if (Covered(cx, cz, discs, Math.Max(0f, lift - 0.01f))) continue;
            var travel = (float)Math.Sqrt((cx - x) * (cx - x) + (cz - z) * (cz - z));
            if (travel < best)
            {
                best = travel;
                outX = cx;
                outZ = cz;
                found = true;
            }
        }
        // False when every rim candidate lies inside another disc; outX and outZ then keep the
        // input.
        return found;
    }

    /// <summary>
    /// A circle with a non-NaN centre and a positive radius.
    /// </summary>
    private static bool Usable(CampDanger disc)
    {
        return disc != null && !float.IsNaN(disc.X) && !float.IsNaN(disc.Z)
            && !float.IsNaN(disc.Radius) && disc.Radius > 0f;
    }

    /// <summary>
    /// True when a given place stands within one of the discs widened by the margin, its rim
    /// excluded.
    /// </summary>
    private static bool Covered(float x, float z, IReadOnlyList<CampDanger> discs, float margin)
    {
        foreach (var disc in discs)
        {
            if (!Usable(disc)) continue;
            var dx = x - disc.X;
            var dz = z - disc.Z;
            var full = disc.Radius + margin;
            if (dx * dx + dz * dz < full * full) return true;
        }
        return false;
    }

    /// <summary>True when the place stands within one of the circles' rims.</summary>
    public static bool Inside(float x, float z, IReadOnlyList<CampDanger> discs)
    {
        if (discs == null) return false;
        foreach (var disc in discs)
        {
            // Ignores any margin; a point exactly on the rim counts as outside.
            if (disc == null || disc.Radius <= 0f) continue;
            var dx = x - disc.X;
            var dz = z - disc.Z;
            if (dx * dx + dz * dz < disc.Radius * disc.Radius) return true;
        }
        return false;
    }
}
