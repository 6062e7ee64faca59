namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why an offering at a boss altar fails; None when it can be made.</summary>
public enum BossOfferBlock
{
    None,
    Missing,
    Invalid,
    WrongBoss,
    WrongItem,
    ItemStands,
}
