namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The stage of summoning a boss.</summary>
public enum BossSummonStage
{
    Idle,
    Travel,
    Search,
    StageCamp,
    RestBeforeSummon,
    Approach,
    Stands,
    Offering,
    Consuming,
    AwaitBoss,
    Finished,
    Halted,
}
