namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where a boss chain run stands.</summary>
public enum BossChainRunState
{
    None,
    Idle,
    Running,
    Paused,
    Done,
    Cancelled,
}
