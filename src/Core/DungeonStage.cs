namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The stage of a dungeon errand: idle, approach, crossing in, explore and loot, retreat, crossing out, recover or return home, and the two ends.</summary>
    public enum DungeonStage
    {
        Idle,
        Approach,
        Crossing,
        Explore,
        Loot,
        Retreat,
        ExitCrossing,
        Recover,
        ReturnHome,
        Done,
        Aborted,
    }
}
