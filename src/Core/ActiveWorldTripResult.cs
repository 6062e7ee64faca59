namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The world gate's answer to a far trip: allowed or not, whether the trip needs the zones around
/// the companion kept loaded, the reason behind it, and the detail text of a denial.
/// </summary>
public readonly struct ActiveWorldTripResult
{
    public bool Allowed { get; }
    public bool NeedsKeepAlive { get; }
    public ActiveWorldReason Reason { get; }
    public string Text { get; }

    public ActiveWorldTripResult(bool allowed, bool needsKeepAlive, ActiveWorldReason reason, string text)
    {
        Allowed = allowed;
        // Only an allowed trip can need the keep-alive.
        NeedsKeepAlive = allowed && needsKeepAlive;
        Reason = reason;
        Text = text ?? "";
    }
}
