namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The route walker's answer for one frame.</summary>
public struct FarRouteStep
{
    /// <summary>
    /// Where to aim this frame, or none to leave the walk alone.
    /// </summary>
    public bool Redirect;
    public float X;
    public float Y;
    public float Z;
    public float Stop;

    /// <summary>
    /// A default step has Redirect false, which leaves the walk alone, and its Phase is Idle.
    /// </summary>
    public FarRoutePhase Phase;
    public int Leg;
    public int Legs;
    public float Remaining;

    /// <summary>
    /// The search finished this frame.
    /// </summary>
    public bool Planned;
    public bool Replanned;
    public bool LegFailed;
    public bool JustGaveUp;
    public bool JustReleased;
    public FarRouteFailure Failure;
}
