namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Everything a dowsing tick reads, taken raw from the world at one instant.</summary>
public struct DowsingFacts
{
    public double Now;
    public double X;
    public double Y;
    public double Z;
    public double HeadingX;
    public double HeadingZ;
    /// <summary>The walk reached its target this tick.</summary>
    public bool Arrived;
    /// <summary>The walk got stuck this tick (never set together with Arrived).</summary>
    public bool Stuck;
    public bool FinderEquipped;
    public MountainTripFacts Trip;
    public bool InDanger;
    /// <summary>The result of the last swing, handed over once.</summary>
    public StrikeResult Strike;
    /// <summary>Where the last ground strike was aimed; NaN when none.</summary>
    public double GroundX;
    public double GroundZ;
    /// <summary>Ground height at the strike point; NaN when not known.</summary>
    public double GroundAtTarget;
    /// <summary>Vein parts left at the mark; -1 when no mark is set.</summary>
    public int VeinParts;
    public int OreOnGround;
    public int OreCarried;
    public bool AtHome;
}
