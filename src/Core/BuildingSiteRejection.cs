namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The cause a building site was rejected for, in cause order; None is no rejection.</summary>
public enum BuildingSiteRejection
{
    None,
    NotLoaded,
    Uneven,
    Water,
    Occupied,
    Obstacle,
    Forbidden,
    WrongBiome,
    Station,
    Unsupported,
    Working,
    Structure,
    Other,
}
