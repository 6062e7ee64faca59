/*
 * Builds an immutable catalogue of wood sources from native facts and answers output,
 * missing-source and biome queries against it. Build caps and de-duplicates the facts into an
 * ordinally sorted map. It then walks each source's tree, log and sublog chain, collecting direct
 * drops with the highest tool tier met so far and whether every link can be hurt, and attaches
 * biome hints. Any rejected fact, overflow, cycle or broken link marks the whole snapshot Partial,
 * which disables TryOutput.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Bounded snapshot of native wood source outputs. Invalid, duplicate, excess or broken-chain input marks the snapshot Partial.</summary>
    public sealed class ResourceWoodCatalogue
    {
        /// <summary>
        /// These cap the distinct sources kept, the input facts read, and the ancestor count Walk
        /// allows, so a chain holds at most five links.
        /// </summary>
        public const int MaximumSources = 512; public const int MaximumInputFacts = 16384; public const int MaximumChainDepth = 4;
        private readonly Dictionary<string, ResourceWoodRow> bySource;
        public IReadOnlyList<ResourceWoodRow> Rows { get; }
        public bool Partial { get; }
        private ResourceWoodCatalogue(IEnumerable<ResourceWoodRow> rows, bool partial) { Rows = Array.AsReadOnly(rows.ToArray()); bySource = Rows.ToDictionary(x => x.Source.Prefab, StringComparer.Ordinal); Partial = partial; }
        public static ResourceWoodCatalogue Build(IEnumerable<ResourceWoodSourceFact> sourceFacts, KnowledgeBase knowledge = null)
        {
            var limited = new SortedDictionary<string, ResourceWoodSourceFact>(StringComparer.Ordinal); var duplicateSources = new HashSet<string>(StringComparer.Ordinal); bool partial = false; int seen = 0;
            foreach (var fact in sourceFacts ?? Array.Empty<ResourceWoodSourceFact>()) {
                if (++seen > MaximumInputFacts) { partial = true; break; }
                if (fact == null || !fact.Valid) partial = true;
                else if (limited.ContainsKey(fact.Prefab) || duplicateSources.Contains(fact.Prefab)) {
                    // A repeated prefab drops every copy, not just the later one. For facts A, B,
                    // A only B survives, and any further A is skipped through duplicateSources.
                    limited.Remove(fact.Prefab); duplicateSources.Add(fact.Prefab); partial = true;
                } else {
                    limited.Add(fact.Prefab, fact);
                    // Past the cap the ordinally greatest prefab is evicted, and that may be the
                    // fact just added. With 512 kept and a new name sorting last, the new fact is
                    // the one dropped.
                    if (limited.Count > MaximumSources) { limited.Remove(limited.Keys.Last()); partial = true; }
                }
            }
            var hints = BiomeHints(limited, knowledge);
            var rows = new List<ResourceWoodRow>();
            foreach (var source in limited.Values) {
                var outputs = new List<ResourceWoodOutput>();
                Walk(source, new List<string>(), 0, true, outputs, ref partial, limited);
                rows.Add(new ResourceWoodRow(source, outputs.OrderBy(x => x.Item, StringComparer.Ordinal).ThenBy(x => x.Dropper, StringComparer.Ordinal), hints[source.Prefab]));
            }
            return new ResourceWoodCatalogue(rows, partial);
        }
        public bool TrySource(string source, out ResourceWoodRow row) { row = null; return source != null && bySource.TryGetValue(source, out row); }
        /// <summary>Physical-output query. Never returns a row from a partial snapshot.</summary>
        public bool TryOutput(string source, string item, out ResourceWoodOutput output)
        {
            output = null;
            if (Partial || !TrySource(source, out var row)) return false;
            // Only outputs whose whole chain can be hurt qualify. The lowest required tier wins,
            // then the ordinally first dropper.
            output = row.Outputs.Where(x => x.Item == item && x.Executable).OrderBy(x => x.RequiredTier).ThenBy(x => x.Dropper, StringComparer.Ordinal).FirstOrDefault();
            return output != null;
        }
        public IReadOnlyList<string> MissingSources(IEnumerable<string> expected) { return Array.AsReadOnly(expected.Distinct(StringComparer.Ordinal).Where(x => !bySource.ContainsKey(x)).OrderBy(x => x, StringComparer.Ordinal).ToArray()); }
        /// <summary>
        /// Unlike TryOutput, this also counts non-executable outputs and answers on partial
        /// snapshots, taking the union of the biome hints of every row listing the item.
        /// </summary>
        public IReadOnlyList<string> BiomesFor(string item) { return Array.AsReadOnly(Rows.Where(r => r.Outputs.Any(o => o.Item == item)).SelectMany(r => r.Biomes).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray()); }

        private static void Walk(ResourceWoodSourceFact source, List<string> chain, int priorTier, bool priorExecutable, List<ResourceWoodOutput> outputs, ref bool partial, SortedDictionary<string, ResourceWoodSourceFact> facts)
        {
            // A prefab already in the chain is a cycle, and more than four ancestors exceeds the
            // depth cap. Either case stops this branch and marks Partial.
            if (chain.Contains(source.Prefab) || chain.Count > MaximumChainDepth) { partial = true; return; }
            var next = new List<string>(chain) { source.Prefab };
            // Tier only rises along a chain. A log with MinToolTier 2 under a tier 0 tree gets
            // tier 2, and its sublog keeps at least 2. One link that cannot be hurt makes every
            // later output non-executable.
            int tier = Math.Max(priorTier, source.MinToolTier); bool canHurt = priorExecutable && source.Health > 0f && NativeToolGate.Hurts(source.Chop);
            if (source.Native.Drops != null && NativeResourceIndex.TableValid(source.Native.Drops))
                foreach (var drop in source.DirectDrops)
                    if (drop.Weight > 0f && drop.Max > 0 && ResourceWoodBounds.Name(drop.Item)) outputs.Add(new ResourceWoodOutput(drop.Item, source.Prefab, tier, canHurt, next));
            string child = source.Kind == NativeSourceKind.Tree ? source.LogPrefab : source.Kind == NativeSourceKind.TreeLog ? source.SubLogPrefab : "";
            if (child.Length == 0) return;
            // A named child that is absent from the facts, or is not a TreeLog, breaks the chain
            // and marks Partial.
            if (!facts.TryGetValue(child, out var childFact) || childFact.Kind != NativeSourceKind.TreeLog) { partial = true; return; }
            Walk(childFact, next, tier, canHurt, outputs, ref partial, facts);
        }
        private static Dictionary<string, SortedSet<string>> BiomeHints(SortedDictionary<string, ResourceWoodSourceFact> facts, KnowledgeBase kb)
        {
            var hints = facts.Keys.ToDictionary(x => x, _ => new SortedSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
            // A flag counts only when all its bits are set. None and All are skipped, so only
            // individual biome names are recorded.
            void AddFlags(string name, KbBiome flags) { if (!hints.TryGetValue(name, out var set)) return; foreach (KbBiome flag in Enum.GetValues(typeof(KbBiome))) { if (flag != KbBiome.None && flag != KbBiome.All && (flags & flag) == flag) set.Add(flag.ToString()); } }
            if (kb == null) return hints;
            foreach (var row in facts.Keys) { foreach (var fact in kb.VegetationOf(row)) AddFlags(row, fact.Biomes); foreach (var link in kb.PartsReferencing(row)) if (link.Kind == KbPartKind.Resource && kb.TryGetLocation(link.Location, out var r) && r != null) AddFlags(row, r.Biomes); }
            // Hints flow from each source to its log, sublog and stub. The five passes carry them
            // to the end of the longest chain Walk accepts, whatever order the sources are visited
            // in.
            for (int i = 0; i <= MaximumChainDepth; i++) foreach (var f in facts.Values) foreach (var child in new[] { f.LogPrefab, f.SubLogPrefab, f.StubPrefab }) if (hints.TryGetValue(child, out var s)) s.UnionWith(hints[f.Prefab]);
            return hints;
        }
    }
    /// <summary>
    /// Number accepts finite values in an inclusive range. Name accepts 1 to 64 characters with no
    /// control characters, '(', '&gt;' or '|'. OptionalName also accepts the empty string.
    /// </summary>
    internal static class ResourceWoodBounds { internal static bool Number(float number, float min, float max) { return !float.IsNaN(number) && !float.IsInfinity(number) && number >= min && number <= max; } internal static bool Name(string name) { return name != null && name.Length > 0 && name.Length <= 64 && !name.Any(char.IsControl) && name.IndexOf('(') < 0 && name.IndexOf('>') < 0 && name.IndexOf('|') < 0; } internal static bool OptionalName(string name) { return name == "" || Name(name); } }
}
