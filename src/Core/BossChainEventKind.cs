namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>An event of a boss chain told to the commander.</summary>
public enum BossChainEventKind
{
    PrepPlan,
    PrepShort,
    PrepSkipped,
    GearLimited,
    BossDown,
    Death,
    HomeStarted,
    HomeSkipped,
    Resumed,
    Stopped,
    Cancelled,
    Finished,
}
