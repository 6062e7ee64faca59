namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How a boss chain plan came out.</summary>
public enum BossChainPlanStatus
{
    Ready,
    AlreadyDefeated,
    UnknownTarget,
    Truncated,
}
