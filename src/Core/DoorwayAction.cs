namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Walk through the doorway, hold in the queue, or give up holding.</summary>
    public enum DoorwayAction
    {
        Go,
        Hold,
        TimedOut,
    }
}
