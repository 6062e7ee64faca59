namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What to do about the dungeon door now, and why.</summary>
    public readonly struct DungeonCrossVerdict
    {
        public DungeonCrossVerdict(DungeonCrossOutcome outcome, DungeonCrossReason reason)
        {
            Outcome = outcome;
            Reason = reason;
        }

        public DungeonCrossOutcome Outcome { get; }
        public DungeonCrossReason Reason { get; }
    }
}
