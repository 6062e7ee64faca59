namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The world's answer to a request to cross the dungeon door.</summary>
    public struct DungeonCrossAttempt
    {
        /// <summary>The crossing was committed and the body is in transit.</summary>
        public bool Committed;
        public DungeonCrossReason Reason;
        /// <summary>Identifies the transit so later observations can follow it.</summary>
        public long Token;
    }
}
