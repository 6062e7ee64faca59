namespace LivingCompanion.Core
{
    /// <summary>What the dungeon safety escort tells the companion to do about her commander.</summary>
    public enum DungeonRiskEscortAction
    {
        Continue,
        Follow,
        Wait,
        Retreat,
    }
}
