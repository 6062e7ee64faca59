using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Pure stair/ramp topology the movement layer works with. All
/// figures are in metres except slopes, which are in degrees.
/// </summary>
public static class StairRules
{
    /// <summary>Smallest vertical difference that counts as a rise.</summary>
    public const float StepRiseMin = 0.12f;

    /// <summary>Largest vertical difference that counts as a rise; anything higher makes the profile steep.</summary>
    public const float StepRiseMax = 0.55f;

    /// <summary>Differences at or below this height count as a step's flat tread.</summary>
    public const float TreadMax = 0.07f;

    /// <summary>Downward difference between two samples at which the profile counts as a drop.</summary>
    public const float DropMeters = 0.9f;

    /// <summary>Shallowest slope that reads as a ramp.</summary>
    public const float RampMinDegrees = 8f;

    /// <summary>Shallowest whole-leg slope that reads as stairs, given at least two rises and one tread.</summary>
    public const float StairsMinDegrees = 12f;

    /// <summary>At or above this slope the incline counts as steep.</summary>
    public const float SteepDegrees = 38f;

    private static bool Finite(float v) => !(float.IsNaN(v) || float.IsInfinity(v));

    /// <summary>
    /// Classifies a terrain profile along a leg. <paramref name="heights"/> are
    /// ground heights sampled every <paramref name="step"/> metres in travel
    /// order; <paramref name="count"/> is how many of them are valid.
    /// </summary>
    public static SurfaceKind Classify(float[] heights, int count, float step,
        out float slopeDegrees, out bool descending)
    {
        slopeDegrees = 0f;
        descending = false;
        // Fewer than three samples, or a bad spacing, reads as Flat.
        if (heights == null || count < 3 || count > heights.Length || !(step > 0f) || !Finite(step))
            return SurfaceKind.Flat;
        int rises = 0;
        int treads = 0;
        bool exceeded = false;
        float total = heights[count - 1] - heights[0];
        for (int i = 0; i < count; i++)
        {
            // Any unreadable height makes the whole profile a Drop.
            if (!Finite(heights[i]))
                return SurfaceKind.Drop;
        }
        for (int i = 0; i + 1 < count; i++)
        {
            float diff = heights[i + 1] - heights[i];
            float a = Math.Abs(diff);
            // A single downward step of 0.9 m or more returns Drop before any slope is considered.
            if (diff <= -DropMeters)
                return SurfaceKind.Drop;
            // Differences between 0.07 and 0.12 count as neither rise nor tread. A rise over 0.55
            // makes the profile Steep.
            if (a >= StepRiseMin)
            {
                if (a <= StepRiseMax)
                    rises++;
                else
                    exceeded = true;
            }
            else if (a <= TreadMax)
                treads++;
        }
        float run = (count - 1) * step;
        // Slope uses end-to-end height over run. For example, 5 samples at 0.5 m give a 2 m run,
        // and a 0.6 m total gives atan(0.3) ≈ 16.7°.
        slopeDegrees = (float)(Math.Atan2(total, run) * 180.0 / Math.PI);
        // Counts as downhill only with a net fall of more than 0.15 m.
        descending = total < -0.15f;
        float a2 = Math.Abs(slopeDegrees);
        // Steep is checked first, so one oversized rise overrides a stair pattern.
        if (a2 >= SteepDegrees || exceeded)
            return SurfaceKind.Steep;
        if (rises >= 2 && treads >= 1 && a2 >= StairsMinDegrees)
            return SurfaceKind.Stairs;
        if (a2 >= RampMinDegrees)
            return SurfaceKind.Ramp;
        return SurfaceKind.Flat;
    }

    /// <summary>
    /// Whether a jump is allowed on the surface a body is running on: only on
    /// flat ground, or on a ramp while not going downhill.
    /// </summary>
    public static bool JumpAllowed(SurfaceKind surface, bool descending)
    {
        // Stairs, Steep and Drop never allow a jump.
        return surface == SurfaceKind.Flat
            || (surface == SurfaceKind.Ramp && !descending);
    }
}
