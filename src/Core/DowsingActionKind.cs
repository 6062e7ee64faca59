namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What a dowsing tick asks the body to do.</summary>
public enum DowsingActionKind : byte
{
    None,
    Walk,
    EquipFinder,
    Mark,
    StrikeGround,
    StrikeVein,
    Pickup,
    Deposit,
    Yield,
    Finish
}
