namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Whether the crafting station a piece needs stands in range.</summary>
public enum BuildingStationState
{
    NotRequired,
    Ready,
    Missing,
    TooFar,
    RangeMissed,
}
