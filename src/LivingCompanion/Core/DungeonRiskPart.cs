namespace LivingCompanion.Core
{
    /// <summary>
    /// One part of a location (a creature spawner, a locked door, a container...), with the
    /// weighted table it draws from. Kind "Creature" lists creature prefabs in its table, kind
    /// "Key" lists the key items a door of the location asks for.
    /// </summary>
    public sealed class DungeonRiskPart
    {
        public const string CreatureKind = "Creature", KeyKind = "Key";
        public string Id { get; set; }
        public string Location { get; set; }
        public string Scope { get; set; }
        public string Kind { get; set; }
        public int Count { get; set; }
        public int AmountMinimum { get; set; }
        public int AmountMaximum { get; set; }
        public double Chance { get; set; }
        public DungeonRiskDrop[] LootEntries { get; set; } = new DungeonRiskDrop[0];
    }
}
