namespace LivingCompanion.Core
{
    /// <summary>
    /// A creature a dungeon may hold. Resolved when the creature catalog has its facts; Facts is
    /// null otherwise.
    /// </summary>
    public sealed class DungeonRiskCreature
    {
        internal DungeonRiskCreature(string prefab, DungeonRiskEnemy facts)
        {
            Prefab = prefab;
            Facts = facts;
        }
        public string Prefab { get; }
        public DungeonRiskEnemy Facts { get; }
        public bool Resolved { get { return Facts != null; } }
    }
}
