namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the stone-pile errand reads from the world on one tick.</summary>
public struct PileTick
{
    public double Now;
    /// <summary>The order changed or the errand was switched off.</summary>
    public bool NewOrder;
    public bool Threat;
    /// <summary>A harvest swing is still running.</summary>
    public bool Busy;
    /// <summary>There is a loose stack to pick up.</summary>
    public bool HaveDrop;
    public float DistanceToDrop;
    public bool SpotKnown;
    public float DistanceToSpot;
    /// <summary>No progress for the stall window.</summary>
    public bool Stalled;
}
