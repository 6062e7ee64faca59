namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The state of a committed crossing of the dungeon door, looked up by its token.</summary>
    public enum DungeonTransit
    {
        None,
        Committed,
        Arrived,
        Refused,
        Abandoned,
    }
}
