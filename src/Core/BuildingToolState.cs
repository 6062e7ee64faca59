namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The state of the companion's own building hammer.</summary>
public enum BuildingToolState
{
    Missing,
    Ready,
    Damaged,
    Broken,
}
