namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a dungeon errand resumed after a reload does first.</summary>
    public enum DungeonReloadAction
    {
        Resume,
        Retreat,
        Home,
        Abort,
    }
}
