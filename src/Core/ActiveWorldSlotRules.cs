namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Stale-observability rules for the single far-work slot: whether a keep-loaded or running far
/// trip still holds the slot, whether a start may reuse it, and when an idle operation may be dropped.
/// </summary>
public static class ActiveWorldSlotRules
{
    /// <summary>Idle investigations keep their slot at most this long after the last investigation.</summary>
    public const double IdleKeepSeconds = 60.0;

    /// <summary>Heartbeat age after which a holder no longer counts as live.</summary>
    public static double StaleSeconds => 12.0;

    /// <summary>
    /// A NaN age counts as not stale, so the holder stays live. An age of exactly 12 s is still
    /// live.
    /// </summary>
    public static bool Stale(double heartbeatAgeSeconds)
    {
        return !double.IsNaN(heartbeatAgeSeconds) && heartbeatAgeSeconds > StaleSeconds;
    }

    /// <summary>True when the slot must keep a far NPC loaded or protected. A stale holder must NOT
    /// count.</summary>
    public static bool HoldsSlot(bool keepLoaded, bool tripRunning, double heartbeatAgeSeconds)
    {
        // An idle, non-running operation never holds the slot, however fresh its heartbeat.
        return (keepLoaded || tripRunning) && !Stale(heartbeatAgeSeconds);
    }

    /// <summary>True when a start command may replace the current far op: the slot is not held.</summary>
    public static bool Reusable(bool keepLoaded, bool tripRunning, double heartbeatAgeSeconds)
    {
        return !HoldsSlot(keepLoaded, tripRunning, heartbeatAgeSeconds);
    }

    /// <summary>True when the idle-keep release may drop an idle operation. Bounded by
    /// <see cref="IdleKeepSeconds"/>.</summary>
    public static bool Removable(bool keepLoaded, bool tripRunning, double heartbeatAgeSeconds)
    {
        // tripRunning is not consulted. The operation must not be keep-loaded and must have a
        // known age over 60 s, so a NaN age is never removable.
        return !keepLoaded && !double.IsNaN(heartbeatAgeSeconds) && heartbeatAgeSeconds > IdleKeepSeconds;
    }
}
