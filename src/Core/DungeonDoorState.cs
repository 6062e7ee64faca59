namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A sensed door. Locked and Stuck both block the cell; Closed stays walkable and a goal;
    /// Open is plain floor.
    /// </summary>
    public enum DungeonDoorState : byte
    {
        Open,
        Closed,
        Locked,
        Stuck
    }
}
