using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Plans an approach against a MOVING platform. Chasing the boat's current
/// position always arrives late, so the aim is taken toward a point in front of
/// it: where it will be after the NPC's travel time, with the travel time and
/// the lead distance both clamped. Platform-agnostic.
/// </summary>
public static class PlatformApproachRules
{
    public const float SlowDistance = 4f;

    /// <summary>
    /// NPC speed (m/s) at or below which no lead is taken and the aim is the
    /// platform's current position.
    /// </summary>
    public const float MinPlatformSpeed = 0.5f;

    /// <summary>
    /// The travel time the lead may cover at most (s).
    /// </summary>
    public const float MaxLeadSeconds = 1.5f;

    /// <summary>
    /// How far the lead may put the aim point ahead of the platform (m).
    /// </summary>
    public const float MaxLeadMeters = 3f;

    /// <summary>
    /// Where the NPC should aim: the platform's position advanced by its velocity
    /// for the NPC's travel time (at most <see cref="MaxLeadSeconds"/>). A slow
    /// NPC, a non-finite distance or a non-finite velocity aims at the platform's
    /// current position.
    /// </summary>
    public static void LeadPoint(float platX, float platZ, float velX, float velZ,
        float npcX, float npcZ, float npcSpeed, out float x, out float z)
    {
        // Distance from the NPC to the platform's current position. The travel time is this
        // distance divided by npcSpeed.
        float initialDist = (float)Math.Sqrt((platX - npcX) * (platX - npcX)
                                     + (platZ - npcZ) * (platZ - npcZ));
        // The speed test also keeps the division off zero, and a NaN speed fails it and takes no
        // lead. Example: 6 m at 3 m/s is 2 s, capped to 1.5 s. A platform moving at 2 m/s then
        // puts the aim 3 m ahead.
        float travel = npcSpeed > MinPlatformSpeed && !float.IsNaN(initialDist) && !float.IsInfinity(initialDist)
            ? (float)Math.Min(MaxLeadSeconds, initialDist / npcSpeed)
            : 0f;
        // Zeroed even when travel is 0, because 0 times an infinite velocity is NaN and would
        // poison the aim point.
        if (float.IsNaN(velX) || float.IsNaN(velZ)
            || float.IsInfinity(velX) || float.IsInfinity(velZ))
        {
            velX = 0f;
            velZ = 0f;
        }
        x = platX + velX * travel;
        z = platZ + velZ * travel;
    }

    /// <summary>
    /// The lead point capped at maxLeadMeters around the platform. A non-finite
    /// lead falls back to the platform's position; a negative or non-finite cap
    /// leaves the point as it is.
    /// </summary>
    public static void ClampLead(float platX, float platZ, float x, float z,
        float maxLeadMeters, out float cx, out float cz)
    {
        float dx = x - platX;
        float dz = z - platZ;
        float d = (float)Math.Sqrt(dx * dx + dz * dz);
        // The negated test also catches a NaN cap, and a +infinity cap passes through d <=
        // maxLeadMeters. The 1e-5 floor keeps the division below away from a near-zero d.
        if (float.IsNaN(d) || float.IsInfinity(d) || !(maxLeadMeters >= 0f)
            || d <= maxLeadMeters || d < 1e-5f)
        {
            cx = float.IsNaN(d) || float.IsInfinity(d) ? platX : x;
            cz = float.IsNaN(d) || float.IsInfinity(d) ? platZ : z;
            return;
        }
        // Example: a lead 6 m out with a 3 m cap gives k = 0.5, which keeps the direction and
        // shortens the lead to 3 m.
        float k = maxLeadMeters / d;
        cx = platX + dx * k;
        cz = platZ + dz * k;
    }
}
