namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The stage of a boss fight phase.</summary>
public enum BossFightStage
{
    Idle,
    Locate,
    Confirm,
    Fight,
    Withdraw,
    Loot,
    Finished,
    Halted,
}
