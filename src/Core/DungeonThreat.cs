namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>How the enemies in sight bear on the errand.</summary>
    public enum DungeonThreat
    {
        None,
        Avoid,
        Flee,
    }
}
