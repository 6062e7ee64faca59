using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Width measurement and centreline steering for narrow paths such as bridges
/// and planks.
/// </summary>
public static class PathWidthRules
{
    /// <summary>Below this total width a path counts as narrow.</summary>
    public const float NarrowBridge = 1.8f;

    /// <summary>Typical plank width.</summary>
    public const float Plank = 1.1f;

    /// <summary>Furthest a goal may be shifted off the planned line's middle.</summary>
    public const float CenterReach = 0.6f;

    /// <summary>Total walkable width from both edge distances.</summary>
    public static float Width(float left, float right)
    {
        // A missing or negative edge gives infinity, which reads as wide, so no centring shift is
        // made.
        if (!float.IsNaN(left) && !float.IsNaN(right) && left >= 0f && right >= 0f)
            return left + right;
        return float.PositiveInfinity;
    }

    public static bool IsNarrow(float width) => width < NarrowBridge;

    /// <summary>
    /// How far to shift the goal: 0 on a comfortable path, toward the wider side
    /// of a narrow one (positive = toward the right edge), limited to
    /// <see cref="CenterReach"/>. An unmeasured side keeps the target where it is.
    /// </summary>
    public static float CenterOffset(float left, float right)
    {
        float width = Width(left, right);
        if (!IsNarrow(width) || float.IsInfinity(width))
            return 0f;
        // For example, left 0.3 and right 0.9 give width 1.2, which is narrow, and a shift of 0.3
        // toward the right, reaching the middle.
        float m = (right - left) / 2f;
        return Math.Max(-CenterReach, Math.Min(CenterReach, m));
    }

    /// <summary>Forward rotated toward the centreline (positive = right of travel).</summary>
    public static void Steer(float forwardX, float forwardZ, float offset, out float dirX, out float dirZ)
    {
        float mag = (float)Math.Sqrt((double)(forwardX * forwardX + forwardZ * forwardZ));
        // A near-zero forward is returned as given, not normalised.
        if (mag < 0.0001f)
        {
            dirX = forwardX;
            dirZ = forwardZ;
            return;
        }
        float fx = forwardX / mag;
        float fz = forwardZ / mag;
        float rx = fz; // the heading's right
        float rz = -fx;
        // Gain 1.2, clamped to ±1, so the turn is at most 45°. For example, an offset of 0.3 gives
        // k 0.36, about 19.8°.
        float k = Math.Max(-1f, Math.Min(1f, offset * 1.2f));
        float tx = fx + rx * k;
        float tz = fz + rz * k;
        // n is at least 1 because the right vector is a unit perpendicular to a unit forward, so
        // the division is defined.
        float n = (float)Math.Sqrt((double)(tx * tx + tz * tz));
        dirX = tx / n;
        dirZ = tz / n;
    }
}
