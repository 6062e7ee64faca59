using System;
using System.Collections.Generic;
using System.Linq;

namespace LivingCompanion.Core
{
    /// <summary>
    /// What is known of one dungeon: its parts, the creatures its creature parts may spawn (each
    /// resolved against the creature catalog or not), the keys its doors ask for and the damage
    /// types its resolved creatures deal. Lists are deduplicated and sorted ordinally.
    /// </summary>
    public sealed class DungeonRiskProfile
    {
        internal DungeonRiskProfile(DungeonRiskLocation location, IEnumerable<DungeonRiskPart> parts,
            IReadOnlyDictionary<string, DungeonRiskEnemy> enemies)
        {
            Location = location;
            Parts = Array.AsReadOnly(parts.OrderBy(x => x.Id, StringComparer.Ordinal).ToArray());
            Enemies = Array.AsReadOnly(DungeonRiskCatalog.Snapshot(Entries(DungeonRiskPart.CreatureKind))
                .Select(prefab => new DungeonRiskCreature(prefab, enemies.TryGetValue(prefab, out DungeonRiskEnemy facts) ? facts : null))
                .ToArray());
            RequiredKeys = DungeonRiskCatalog.Snapshot(Entries(DungeonRiskPart.KeyKind));
            DamageTypes = DungeonRiskCatalog.Snapshot(Enemies.Where(x => x.Resolved).SelectMany(x => x.Facts.AttackDamageTypes));
        }

        public string Id { get { return Location.Id; } }
        public DungeonRiskLocation Location { get; }
        public IReadOnlyList<DungeonRiskPart> Parts { get; }
        public IReadOnlyList<DungeonRiskCreature> Enemies { get; }
        public IReadOnlyList<string> RequiredKeys { get; }
        public IReadOnlyList<string> DamageTypes { get; }

        private IEnumerable<string> Entries(string kind)
        {
            // Parts that can never appear (no count or no chance) add nothing.
            return Parts.Where(x => string.Equals(x.Kind, kind, StringComparison.OrdinalIgnoreCase) && x.Count > 0 && x.Chance > 0)
                .SelectMany(x => x.LootEntries).Select(x => x.Item);
        }
    }
}
