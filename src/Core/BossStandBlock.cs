namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why the item stands of a boss altar cannot be filled; None when they can.</summary>
public enum BossStandBlock
{
    None,
    NoStands,
    NoItems,
    NoItem,
    WrongItem,
    Missing,
    Foreign,
    Warded,
    Blocked,
    Unreadable,
}
