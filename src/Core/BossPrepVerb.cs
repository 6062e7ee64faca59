namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How an item for a boss fight is prepared.</summary>
public enum BossPrepVerb
{
    Gather,
    Hunt,
    Loot,
    Craft,
    Cook,
    Brew,
    Eat,
}
