namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the boss chain asks the host to do.</summary>
public enum BossChainActionKind
{
    None,
    Start,
    GoHome,
    CancelCampaign,
}
