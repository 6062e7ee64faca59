namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// One pass of the keep-loaded machine: the phase and reason it landed on, the ring of zones to
/// keep loaded around the companion, whether ownership is held, whether the companion may still
/// travel out or must come back, how far zones are addressed, and how long the state holds.
/// </summary>
public readonly struct ActiveWorldDecision
{
    public ActiveWorldPhase Phase { get; }
    public ActiveWorldReason Reason { get; }
    public int RingRadius { get; }
    public bool KeepLoaded { get; }
    public bool MayTravelOut { get; }
    public bool ReturnToCommander { get; }
    public float AddressMeters { get; }
    public double HoldSeconds { get; }

    public ActiveWorldDecision(ActiveWorldPhase phase, ActiveWorldReason reason, int ringRadius, bool keepLoaded,
        bool mayTravelOut, bool returnToCommander, float addressMeters, double holdSeconds)
    {
        Phase = phase;
        Reason = reason;
        RingRadius = ringRadius < 0 ? 0 : ringRadius;
        KeepLoaded = keepLoaded;
        MayTravelOut = mayTravelOut;
        ReturnToCommander = returnToCommander;
        AddressMeters = addressMeters;
        // A negative or NaN remainder holds for no time at all.
        HoldSeconds = double.IsNaN(holdSeconds) || holdSeconds < 0 ? 0 : holdSeconds;
    }

    /// <summary>Nothing is kept loaded and nothing travels: the phase and its reason only.</summary>
    public static ActiveWorldDecision Denied(ActiveWorldPhase phase, ActiveWorldReason reason)
        => new ActiveWorldDecision(phase, reason, 0, false, false, false, 70f, 0);
}
