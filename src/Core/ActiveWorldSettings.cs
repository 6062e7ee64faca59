using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The [ActiveWorld] limits the keep-loaded machine and the far-work layers read. The defaults are
/// the settled product; the config layer sets the values it reads.
/// </summary>
public sealed class ActiveWorldSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>Whether a companion whose commander never chose may go far.</summary>
    public bool RightDefault { get; set; }
    public bool AllowDebugTrips { get; set; }
    public int MaxNpcs { get; set; } = 1;
    public float MaxDistanceMeters { get; set; } = 400f;
    /// <summary>The farthest a trip is ever planned, past the leash and its release margin.</summary>
    public float DistanceCeiling => MaxDistanceMeters * 1.25f;
    public double MaxContinuousSeconds { get; set; } = 1200d;
    public double CooldownSeconds { get; set; } = 30d;
    public int RingZones { get; set; } = 1;
    public int MaxExtraZones { get; set; } = 8;
    public int MaxInjectedObjects { get; set; } = 4000;
    public float MinFps { get; set; } = 30f;
    /// <summary>Frame time at which the world counts as slow: one frame at <see cref="MinFps"/>.</summary>
    public float LowFrameMs => MinFps > 0f ? 1000f / MinFps : 33.3f;
    /// <summary>Frame time at which far work releases at once: half the lowest frame rate.</summary>
    public float CriticalFrameMs => LowFrameMs * 2f;
    public double PatchBudgetMs { get; set; } = 2d;
    public float SegmentMeters { get; set; } = 60f;

    /// <summary>
    /// Time allowed to walk back from <paramref name="distance"/>: a minute plus a second per two
    /// metres, capped at ten minutes. An unknown distance gets the cap.
    /// </summary>
    public static double ReturnBudgetSeconds(float distance)
    {
        if (float.IsNaN(distance) || float.IsInfinity(distance)) return 600d;
        return Math.Min(600d, 60d + Math.Max(0f, distance) / 2d);
    }
}
