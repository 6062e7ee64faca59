/*
 * Builds a fixed-size, read-only index of creature facts keyed by prefab and spawn-source facts
 * keyed by id, then answers place queries with risk-ranked assessments. Create checks and
 * deduplicates both input lists and keeps the ordinally smallest 512 prefabs and 2048 source ids.
 * It sets Partial whenever input was malformed, conflicting or dropped. Duplicate ids with
 * different contents are recorded as collisions: TryCreature refuses them and Query flags the
 * assessments they touch. Query selects sources by biome, location or id, scores each with
 * DangerAtlasRules.Assess, and returns at most 32, sorted by risk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class DangerAtlasCatalog
    {
        public const int MaximumCreatures = 512;
        public const int MaximumSources = 2048;
        public const int MaximumInputs = 100000;
        public const int MaximumResults = 32;
        /// <summary>
        /// Both dictionaries use ordinal ordering, so their Values, and the public lists built from
        /// them, come out in a fixed key order.
        /// </summary>
        private readonly SortedDictionary<string, DangerAtlasCreatureFact> creatures;
        private readonly SortedDictionary<string, DangerAtlasSourceFact> sources;
        /// <summary>
        /// Prefabs that appeared more than once with differing content.
        /// </summary>
        private readonly HashSet<string> creatureCollisions;
        private readonly HashSet<string> sourceCollisions;

        public IReadOnlyList<DangerAtlasCreatureFact> Creatures { get; }
        public IReadOnlyList<DangerAtlasSourceFact> Sources { get; }
        public IReadOnlyList<string> CreatureCollisionIds { get; }
        public IReadOnlyList<string> SourceCollisionIds { get; }
        public bool Partial { get; }
        private DangerAtlasCatalog(SortedDictionary<string, DangerAtlasCreatureFact> creatures, SortedDictionary<string, DangerAtlasSourceFact> sources, HashSet<string> creatureCollisions, HashSet<string> sourceCollisions, bool partial)
        {
            // The public lists are array snapshots of the dictionaries and collision sets, taken
            // at construction.
            this.creatures = creatures; this.sources = sources; this.creatureCollisions = creatureCollisions; this.sourceCollisions = sourceCollisions; Partial = partial;
            Creatures = Array.AsReadOnly(creatures.Values.ToArray()); Sources = Array.AsReadOnly(sources.Values.ToArray());
            CreatureCollisionIds = Array.AsReadOnly(creatureCollisions.OrderBy(x => x, StringComparer.Ordinal).ToArray());
            SourceCollisionIds = Array.AsReadOnly(sourceCollisions.OrderBy(x => x, StringComparer.Ordinal).ToArray());
        }
        /// <summary>
        /// A null sequence is treated as empty. Every skipped, conflicting or evicted entry sets
        /// partial.
        /// </summary>
        public static DangerAtlasCatalog Create(IEnumerable<DangerAtlasCreatureFact> creatureFacts, IEnumerable<DangerAtlasSourceFact> sourceFacts)
        {
            var c = new SortedDictionary<string, DangerAtlasCreatureFact>(StringComparer.Ordinal);
            var s = new SortedDictionary<string, DangerAtlasSourceFact>(StringComparer.Ordinal);
            var collisions = new HashSet<string>(StringComparer.Ordinal); var sourceCollisions = new HashSet<string>(StringComparer.Ordinal);
            bool partial = false; int inputs = 0; string largestC = "", largestS = "";
            foreach (var f in creatureFacts ?? Array.Empty<DangerAtlasCreatureFact>())
            {
                // Each element counts toward the 100000 limit, invalid ones included. Reading
                // stops at the first element past it.
                if (++inputs > MaximumInputs) { partial = true; break; }
                if (f == null || f.Prefab.Length == 0 || f.SourceRef.Length == 0) { partial = true; continue; }
                // An identical duplicate is ignored. A differing one is recorded as a collision,
                // and the fact with the ordinally smaller CreatureKey is kept, so the result does
                // not depend on input order.
                if (c.TryGetValue(f.Prefab, out var old))
                { if (CreatureKey(old) != CreatureKey(f)) { collisions.Add(f.Prefab); partial = true; if (StringComparer.Ordinal.Compare(CreatureKey(f), CreatureKey(old)) < 0) c[f.Prefab] = f; } }
                else
                {
                    // Capacity keeps the smallest prefabs. When full, a key above the largest kept
                    // one is skipped. Otherwise it is added, the largest is evicted along with its
                    // collision mark, and the new last key becomes largestC. Example with room for
                    // 2: with {b, d} kept, c evicts d; then e is skipped.
                    if (c.Count == MaximumCreatures && StringComparer.Ordinal.Compare(f.Prefab, largestC) > 0) { partial = true; continue; }
                    c.Add(f.Prefab, f); if (StringComparer.Ordinal.Compare(f.Prefab, largestC) > 0) largestC = f.Prefab;
                    if (c.Count > MaximumCreatures) { c.Remove(largestC); collisions.Remove(largestC); largestC = c.Keys.Last(); partial = true; }
                }
            }
            // Sources get their own limit of 100000 inputs.
            inputs = 0;
            foreach (var f in sourceFacts ?? Array.Empty<DangerAtlasSourceFact>())
            {
                if (++inputs > MaximumInputs) { partial = true; break; }
                // A source is dropped when it has an empty id, reference or creature, a Kind
                // beyond Event, copies outside 0..100000, levels outside 0..100, or any unknown
                // biome.
                if (f == null || f.Id.Length == 0 || f.SourceRef.Length == 0 || f.Creature.Length == 0 || f.Kind > DangerAtlasSourceKind.Event ||
                    f.TemplateCopies < 0 || f.TemplateCopies > MaximumInputs || f.MinLevel < 0 || f.MinLevel > 100 || f.MaxLevel < 0 || f.MaxLevel > 100 || f.Biomes.Any(b => !KnownBiome(b)))
                { partial = true; continue; }
                // A truncated source is kept but still marks the catalog partial.
                if (f.Truncated) partial = true;
                if (s.TryGetValue(f.Id, out var old))
                { if (SourceKey(old) != SourceKey(f)) { sourceCollisions.Add(f.Id); partial = true; if (StringComparer.Ordinal.Compare(SourceKey(f), SourceKey(old)) < 0) s[f.Id] = f; } }
                else
                {
                    if (s.Count == MaximumSources && StringComparer.Ordinal.Compare(f.Id, largestS) > 0) { partial = true; continue; }
                    s.Add(f.Id, f); if (StringComparer.Ordinal.Compare(f.Id, largestS) > 0) largestS = f.Id;
                    if (s.Count > MaximumSources) { s.Remove(largestS); sourceCollisions.Remove(largestS); largestS = s.Keys.Last(); partial = true; }
                }
            }
            return new DangerAtlasCatalog(c, s, collisions, sourceCollisions, partial);
        }
        /// <summary>
        /// A linear, case-sensitive scan. It can return several prefabs that share one display
        /// name, collided ones included.
        /// </summary>
        public IReadOnlyList<DangerAtlasCreatureFact> Named(string displayName) => Array.AsReadOnly(creatures.Values.Where(c => string.Equals(c.Name, displayName, StringComparison.Ordinal)).ToArray());
        public bool TryCreature(string prefab, out DangerAtlasCreatureFact creature)
        {
            creature = null;
            // A collided prefab is not returned, because the kept fact is only one of its
            // conflicting versions.
            if (prefab == null || creatureCollisions.Contains(prefab)) return false;
            if (!creatures.TryGetValue(prefab, out var value)) return false;
            creature = value; return true;
        }
        public DangerAtlasReport Query(string place, DangerAtlasEquipment equipment, bool includeDisabled = false)
        {
            // The place counts as recognised when it is a known biome or matches any source's
            // location or id, disabled sources included. The report's last argument is the
            // negation of this.
            bool knownBiome = KnownBiome(place);
            bool unknownPlace = knownBiome || sources.Values.Any(s => s.Location == place || s.Id == place);
            // For a biome, sources match by biome membership; otherwise they match by location. A
            // source id always matches.
            var selected = sources.Values.Where(s => (includeDisabled || s.Enabled) && (s.Id == place || (!knownBiome && s.Location == place) || (knownBiome && s.Biomes.Contains(place)))).ToArray();
            // A missing creature is passed to Assess as null. The conflict flag is set when either
            // the creature or the source collided.
            var assessments = selected.Select(s => { creatures.TryGetValue(s.Creature, out var c); return DangerAtlasRules.Assess(s, c, equipment, creatureCollisions.Contains(s.Creature) || sourceCollisions.Contains(s.Id), Partial); })
                .OrderByDescending(a => a.Risk).ThenBy(a => a.Source.Id, StringComparer.Ordinal).Take(MaximumResults).ToArray();
            // The report is marked incomplete when the catalog is partial or more than 32 sources
            // matched. The full match count is passed along as well.
            return new DangerAtlasReport(assessments, selected.Length, Partial || selected.Length > MaximumResults, !unknownPlace);
        }
        /// <summary>
        /// Exact, case-sensitive match against the nine biome ids.
        /// </summary>
        public static bool KnownBiome(string id) => id == "Meadows" || id == "BlackForest" || id == "Swamp" || id == "Mountain" || id == "Plains" || id == "AshLands" || id == "DeepNorth" || id == "Ocean" || id == "Mistlands";
        /// <summary>
        /// Fields are joined with the ASCII unit separator and modifiers with the record separator.
        /// The key is used only to compare duplicates and pick the kept fact.
        /// </summary>
        private static string CreatureKey(DangerAtlasCreatureFact c)
            => string.Join("\u001F", new[] { c.Name, c.Faction, c.SourceRef, c.Boss.ToString(), DangerAtlasBounds.Numeric(c.Health), DangerAtlasBounds.Numeric(c.PhysicalHit), DangerAtlasBounds.Numeric(c.OtherHit), DangerAtlasBounds.Numeric(c.AttackRange), c.AttacksComplete.ToString(), string.Join("\u001E", c.Modifiers) });
        /// <summary>
        /// Numbers are formatted with the invariant culture, so the same source gives the same key
        /// on every machine.
        /// </summary>
        private static string SourceKey(DangerAtlasSourceFact s)
            => string.Join("\u001F", new[] { s.SourceRef, s.Creature, s.Kind.ToString(), s.Location, s.Scope, string.Join(";", s.Biomes), s.Enabled.ToString(), s.MinLevel.ToString(CultureInfo.InvariantCulture), s.MaxLevel.ToString(CultureInfo.InvariantCulture), s.TemplateCopies.ToString(CultureInfo.InvariantCulture), s.RequiredKey, s.BlockingKey });
    }
}
