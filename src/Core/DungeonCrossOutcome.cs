namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What to do about the dungeon door now.</summary>
    public enum DungeonCrossOutcome
    {
        Walk,
        Wait,
        Cross,
        Deferred,
        Refused,
    }
}
