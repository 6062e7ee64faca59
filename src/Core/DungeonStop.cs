namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Why a dungeon errand stopped, or None while it runs. Its lower-cased name keys the stop text.</summary>
    public enum DungeonStop
    {
        None,
        Completed,
        Swept,
        Explored,
        NoEntrance,
        EntranceUnreachable,
        DoorRefused,
        LockedDoor,
        LowHealth,
        RepeatedDamage,
        Overweight,
        NoCapacity,
        TimeBudget,
        DistanceBudget,
        RiskBudget,
        PathBlocked,
        Stuck,
        ExitBlocked,
        NoProgress,
        Unverified,
        Dead,
        Cancelled,
        Interrupted,
        Reload,
        Danger,
        Night,
        Weather,
        NoRight,
        InvalidSpec,
    }
}
