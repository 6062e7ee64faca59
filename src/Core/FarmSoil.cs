namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why a plant stopped growing.</summary>
public enum FarmStall : byte
{
    /// <summary>
    /// TooHot and TooCold are kept apart here, while FarmRefusal has a single TooHotOrCold.
    /// </summary>
    None,
    NoSun,
    NoSpace,
    WrongBiome,
    NotCultivated,
    TooHot,
    TooCold,
    Unknown,
}

/// <summary>
/// Why tilling a cell must be refused.
/// </summary>
public enum FarmSoilRefusal : byte
{
    /// <summary>
    /// Each bool of FarmTillFacts has a member of the same name here. OutOfPlot has no such bool.
    /// </summary>
    None,
    OutOfPlot,
    Ward,
    ForeignPiece,
    NoBuild,
    Water,
    Steep,
}

/// <summary>
/// Unavailable is zero, so an unset soil state reads as unavailable.
/// </summary>
public enum FarmSoilState : byte
{
    Unavailable,
    Working,
    Ready,
    Blocked,
}

/// <summary>What the caller gathered about a spot a plant may go.</summary>
public struct FarmSpotFacts
{
    public bool Ground;
    public bool InPlot;
    public bool Cultivated;
    public bool Roof;
    public bool Space;
    public bool Ward;
    public bool NoBuild;
    public bool Water;
    public bool Blocked;
    public bool Tilted;
    public int Biome;
}

/// <summary>What the caller gathered about a cell that may be tilled.</summary>
public struct FarmTillFacts
{
    public bool Ward;
    public bool ForeignPiece;
    public bool NoBuild;
    public bool Water;
    public bool Steep;
}
