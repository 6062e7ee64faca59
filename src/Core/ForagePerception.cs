namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Whether a forage target can be reached.
/// </summary>
public enum ForageReach : int
{
    /// <summary>
    /// Reachable is zero, so a default reach reads as reachable rather than Pending.
    /// </summary>
    Reachable,
    Pending,
    Blocked,
}

public struct ForageScanFacts
{
    public bool Saturated;
    public int Visible;
    public int HiddenNearby;
    public int HiddenBeyondPerception;
    public int PathPending;
    public int PathBlocked;
}

/// <summary>
/// How far a forage search has covered its planned cells.
/// </summary>
public struct ForageSearchCoverage
{
    public bool Active;
    public int Planned;
    public int Visited;
    public int Skipped;
    public bool Finished;
}

/// <summary>
/// Which candidates count as known, and how.
/// </summary>
public enum ForageSelection : int
{
    /// <summary>
    /// Rejected is zero, so an unset selection rejects.
    /// </summary>
    Rejected,
    Visible,
    HiddenNearby,
}
