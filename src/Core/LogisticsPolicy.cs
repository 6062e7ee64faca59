namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What one worker does next, decided before the world is touched.
    /// </summary>
    public enum LoadAction : byte
    {
        /// <summary>
        /// None is implicitly 0, so a zeroed action does nothing.
        /// </summary>
        None,
        DepositTrip,
        DropJunk,
        Stop,
    }

    /// <summary>
    /// There is no None member: Merge is 0, and so is NoChest below.
    /// </summary>
    public enum LogisticsReason : byte
    {
        Merge,
        Category,
        Claim,
        Mixed,
        Spill,
    }

    public enum LogisticsUnplacedReason : byte
    {
        NoChest,
        NotAllowed,
        ChestsFull,
    }
}
