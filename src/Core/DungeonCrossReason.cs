namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Why a crossing waits or is refused; None when nothing holds it.</summary>
    public enum DungeonCrossReason
    {
        None,
        InvalidFacts,
        NotExecutor,
        InProgress,
        WrongSide,
        NoDoor,
        NoTarget,
        BossLock,
        Attempts,
        Interval,
        Danger,
        AreaNotReady,
        NotAtDoor,
        CommitFailed,
    }
}
