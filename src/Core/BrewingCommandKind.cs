namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What a brewing order from the commander asks.</summary>
public enum BrewingCommandKind
{
    Order,
    Status,
    Pause,
    Resume,
    Grant,
    Revoke,
}
