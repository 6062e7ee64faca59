namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Which way a crossing of the dungeon door goes.</summary>
    public enum DungeonCrossDirection
    {
        None,
        Enter,
        Exit,
    }
}
