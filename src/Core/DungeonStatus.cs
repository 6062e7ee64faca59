namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a dungeon errand shows the player it is doing. Its lower-cased name keys the status text.</summary>
    public enum DungeonStatus
    {
        Idle,
        WalkingToDoor,
        WaitingToCross,
        Entering,
        Arriving,
        Exploring,
        Searching,
        GoingToLoot,
        Taking,
        Holding,
        Doorway,
        Retreating,
        SearchingExit,
        Leaving,
        Recovering,
        ReturningHome,
        Done,
        Aborted,
    }
}
