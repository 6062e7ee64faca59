namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What a building plan builds; Platform is the default. Structure parts carry their own prefab.</summary>
public enum BuildingTemplate
{
    Platform,
    Fence,
    Chest,
    Structure,
    Foundation,
    Fence2x2 = Fence,
    Platform2x2 = Platform,
}
