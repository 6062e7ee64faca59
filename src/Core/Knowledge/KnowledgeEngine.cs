/*
 * Answers derived questions about a game catalogue held in a KnowledgeBase: creature danger, set
 * members, tool, station and fuel needs, boss gates, placements, acquisition graphs and
 * multi-target expedition plans. The constructor builds reverse indexes once: which destructibles
 * produce a prefab, which station owns an extension, and which items build from a table. The
 * question methods and the nested Resolver then only read these indexes. HowToObtain and
 * ExpeditionRequirements both go through ResolveAll. There a Resolver expands item and piece nodes
 * breadth-first into route drafts, settles their costs with a Dijkstra pass and publishes ranked
 * routes. ExpeditionRequirements then runs BuildPlan to turn that graph into ordered steps,
 * replanning a bounded number of times when a one-shot route would need too many visits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    /// <summary>The derived questions. Stateless apart from fixed indexes over the immutable base: every
    /// method resolves either a known answer or <see cref="KnowledgeUnknown"/>; list output is ordered by
    /// key and bounded.</summary>
    public sealed class KnowledgeEngine : IGameKnowledge
    {
        /// <summary>
        /// The catalogue every question reads; set once in the constructor and never replaced, so
        /// all Resolvers built later share it.
        /// </summary>
        private readonly KnowledgeBase kb;
        /// <summary>
        /// Tier per biome, built once from the base by KnowledgeTiers.Of and read by TierOf when
        /// route costs add a tier cost.
        /// </summary>
        private readonly global::System.Collections.Generic.IReadOnlyDictionary<KbBiome, int> biomeTiers;

        /// <summary>The most targets one expedition plan takes; more is an
        /// <see cref="KnowledgeUnknown.InvalidQuestion"/>.</summary>
        public const int MaximumTargets = 16;

        /// <summary>The per-target amount cap.</summary>
        public const int MaximumTargetAmount = 10000;

        /// <summary>Runs above which a one-shot route is replaced by a complete repeatable alternative while
        /// replanning.</summary>
        public const int OneShotVisitLimit = 3;

        /// <summary>Replanning passes after the first; also the number of tool-search widening passes.</summary>
        private const int MaximumReplans = 3;

        /// <summary>Place hints a source keeps, so one source with many rows does not fill a whole answer.</summary>
        private const int MaximumRowsPerSource = 8;

        /// <summary>
        /// Reverse index from a produced prefab id to the destructibles whose log, sub-log or
        /// destroy-spawn field names it; HarvestChains climbs it upward from a dropper to reach
        /// placed roots.
        /// </summary>
        private readonly Dictionary<string, List<KbDestructible>> parentsOf =
            new Dictionary<string, List<KbDestructible>>(StringComparer.Ordinal);
        /// <summary>
        /// Extension piece id to its extension row, with extensionOwner giving the station that
        /// lists it. When two stations list the same piece, the first station in base order wins in
        /// both maps.
        /// </summary>
        private readonly Dictionary<string, KbStationExtension> extensionRows =
            new Dictionary<string, KbStationExtension>(StringComparer.Ordinal);
        private readonly Dictionary<string, KbStation> extensionOwner =
            new Dictionary<string, KbStation>(StringComparer.Ordinal);
        /// <summary>
        /// Items grouped by their BuildPieces value, so PieceDrafts can turn a piece's tables into
        /// the build tools that place it; keys compare ordinally, so a table name must match
        /// exactly.
        /// </summary>
        private readonly Dictionary<string, List<KbItem>> buildToolsByTable =
            new Dictionary<string, List<KbItem>>(StringComparer.Ordinal);

        /// <summary>
        /// Fills the three reverse indexes, one pass over destructibles, stations and items each;
        /// nothing changes them afterwards.
        /// </summary>
        public KnowledgeEngine(KnowledgeBase knowledge)
        {
            kb = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
            biomeTiers = KnowledgeTiers.Of(kb);
            foreach (var destructible in kb.Destructibles)
                foreach (var catalogue in new[] { destructible.LogPrefab, destructible.SubLogPrefab, destructible.SpawnWhenDestroyed })
                {
                    // Empty references and a destructible naming itself are skipped, so a node is
                    // never recorded as its own parent.
                    if (catalogue.Length == 0 || catalogue == destructible.Id) continue;
                    if (!parentsOf.TryGetValue(catalogue, out var list)) parentsOf[catalogue] = list = new List<KbDestructible>();
                    // A destructible naming the same prefab in two of its three fields is recorded
                    // only once for it.
                    if (!list.Contains(destructible)) list.Add(destructible);
                }
            foreach (var station in kb.Stations)
                foreach (var extension in station.Extensions)
                    if (!extensionRows.ContainsKey(extension.Piece)) { extensionRows[extension.Piece] = extension; extensionOwner[extension.Piece] = station; }
            foreach (var item in kb.Items)
                if (item.BuildPieces.Length > 0)
                {
                    if (!buildToolsByTable.TryGetValue(item.BuildPieces, out var tools))
                        buildToolsByTable[item.BuildPieces] = tools = new List<KbItem>();
                    tools.Add(item);
                }
        }

        /// <summary>
        /// This engine always reports full mode and an empty unavailable reason; both values are
        /// fixed.
        /// </summary>
        public KnowledgeMode Mode => KnowledgeMode.Full;

        public string UnavailableReason => "";

        public KbHeader Header => kb.Header;

        /// <summary>The frozen base this engine reads, for the route resolver.</summary>
        public KnowledgeBase Base => kb;

        // === Planner primitives ===

        /// <summary>Inclusive range midpoint.</summary>
        internal static double Average(int min, int max) => (min + max) / 2.0;

        /// <summary>The average amount of <paramref name="item"/> one roll of a drop table yields: the throw
        /// count times the item's share of the weights (for a one-of-each table, its share of the entries) times
        /// its average stack, scaled by the table's drop chance.</summary>
        internal static double TableYield(KbDropTable table, string item)
        {
            // An empty table yields nothing. Worked case: entries A (weight 1, 1..3) and B (weight
            // 3, 2..2), asking for A, throws 1..2, drop chance 0.5: total 4, matching 1, per-roll
            // stack 2, throws 1.5, so 1.5 × 0.25 × 2 × 0.5 = 0.375.
            if (table.Entries.Count == 0) return 0;
            double total = 0, matching = 0, yieldPerRoll = 0;
            int distinct = 0;
            foreach (var entry in table.Entries)
            {
                total += entry.Weight;
                if (entry.Item != item) continue;
                matching += entry.Weight;
                yieldPerRoll += Average(entry.Min, entry.Max);
                distinct++;
            }
            // The item is absent from the table. Several entries for the same item are averaged
            // into one per-entry stack, while their weights add up in matching.
            if (distinct == 0) return 0;
            yieldPerRoll /= distinct;
            // The throw count is the mean of DropMin and DropMax, never below one.
            double displayed = Math.Max(1, Average(table.DropMin, table.DropMax));
            // A one-of-each table hands out entries in turn, so the item's share is throws over
            // entry count, at most one per entry; the example above as one-of-each gives min(1,
            // 1.5/2) × 1 × 2 × 0.5 = 0.75. A weighted table whose weights sum to zero or less
            // falls back to an even share per entry.
            double rolled = table.OneOfEach
                ? Math.Min(1, displayed / table.Entries.Count) * distinct * yieldPerRoll
                : displayed * (total <= 0 ? 1.0 / table.Entries.Count : matching / total) * yieldPerRoll;
            return table.DropChance * rolled;
        }

        /// <summary>A spawn's abundance: group size times spawn count times its chance percent, clamped to
        /// 0..100 %.</summary>
        internal static PlaceHint HintOf(KbSpawn s) => new PlaceHint("spawn", s.Id, s.Biomes, s.Areas,
            s.AltitudeMin, s.AltitudeMax, s.DistanceMin, s.DistanceMax, s.AtNight, s.AtDay,
            s.RequiredGlobalKey, s.Environments,
            (float)(Math.Max(1, s.GroupMax) * Math.Max(1, s.MaxSpawned) * Math.Min(1.0, Math.Max(0.0, s.Chance) / 100.0)), false);

        /// <summary>
        /// Vegetation is present by day and night with no key or environment, and its abundance is
        /// the per-zone maximum. For the spawn overload above, group max 3, max spawned 2 and
        /// chance 50 give 3 × 2 × 0.5 = 3, with group and count below 1 read as 1.
        /// </summary>
        internal static PlaceHint HintOf(KbVegetation v) => new PlaceHint("vegetation", v.Id, v.Biomes, v.Areas,
            v.AltitudeMin, v.AltitudeMax, v.DistanceMin, v.DistanceMax, true, true, "", null, v.PerZoneMax, false);

        /// <summary>
        /// Locations are likewise present at all times; abundance is the placement quantity, and
        /// the dungeon flag is carried into the hint.
        /// </summary>
        internal static PlaceHint HintOf(KbLocation l) => new PlaceHint("location", l.Id, l.Biomes, l.Areas,
            l.AltitudeMin, l.AltitudeMax, l.DistanceMin, l.DistanceMax, true, true, "", null,
            l.Quantity, l.IsDungeon);

        /// <summary>The lowest biome tier a hint set covers: one place inside a tier is enough. A set with no
        /// biome has no tier at all (0).</summary>
        internal int TierOf(IEnumerable<PlaceHint> hints)
        {
            // int.MaxValue stands for no biome seen and turns into the 0 result on return. Hints
            // without biomes are skipped rather than counted, so they never lower the minimum.
            int tier = int.MaxValue;
            foreach (var h in hints)
            {
                if (h.Biomes == KbBiome.None) continue;
                tier = Math.Min(tier, KnowledgeTiers.Lowest(biomeTiers, h.Biomes));
            }
            return tier == int.MaxValue ? 0 : tier;
        }

        /// <summary>Whether a catalogued prefab is placed in the world: as vegetation or as a resource part of a
        /// location.</summary>
        internal bool IsPlaced(string prefab)
        {
            // Vegetation placement is checked first; otherwise only a location part of the
            // Resource kind counts, so a prefab a location merely spawns or holds as loot is not
            // placed.
            if (kb.VegetationOf(prefab).Count > 0) return true;
            return kb.PartsReferencing(prefab).Any(p => p.Kind == KbPartKind.Resource);
        }

        /// <summary>Every harvest chain whose root is placed in the world.</summary>
        internal List<List<KbDestructible>> PlacedChains(KbDestructible dropper) =>
            HarvestChains(dropper).Where(chain => IsPlaced(chain[0].Id)).ToList();

        /// <summary>The top per-source hints of a set, stably ordered.</summary>
        internal static List<PlaceHint> Top(IEnumerable<PlaceHint> hints, int maximum) =>
            hints.GroupBy(h => h.Kind + "|" + h.Source).Select(g => g.First()).OrderByDescending(h => h.Abundance)
                .ThenBy(h => h.Kind, StringComparer.Ordinal).ThenBy(h => h.Source, StringComparer.Ordinal).Take(maximum).ToList();

        /// <summary>Location hints for ids, bounded so many placements do not fill the whole answer.</summary>
        internal List<PlaceHint> LocationHints(IEnumerable<string> ids, int maximum = 6)
        {
            // Ids without a location row are skipped without a gap. Top keeps the first hint seen
            // per kind and source, then orders by abundance descending with ordinal ties and cuts
            // to maximum.
            var hints = new List<PlaceHint>();
            foreach (var id in ids)
                if (kb.TryGetLocation(id, out var location)) hints.Add(HintOf(location));
            return Top(hints, maximum);
        }

        /// <summary>Distinct locations whose parts match a predicate, ordered and bounded.</summary>
        internal List<string> LocationsWithPart(Func<KbLocationPart, bool> predicate,
            IEnumerable<KbLocationPart> parts, int maximum = 24) =>
            parts.Where(predicate).Select(p => p.Location).Distinct()
                .OrderBy(x => x, StringComparer.Ordinal).Take(maximum).ToList();

        /// <summary>
        /// Gathers where a creature appears: its natural spawns as spawn hints, plus locations
        /// whose spawner or spawn-area parts reference it, plus every location of an altar that
        /// summons it. The out list holds those location ids sorted and without duplicates. noPlace
        /// comes from the raw hint count before Top trims it, so it is true only when neither
        /// spawns nor location hints exist.
        /// </summary>
        internal List<PlaceHint> CreatureHints(string creature, out List<string> locations, out bool noPlace)
        {
            var hints = new List<PlaceHint>();
            foreach (var s in kb.SpawnsOf(creature)) hints.Add(HintOf(s));
            // LocationsWithPart returns distinct ids capped at 24; altar locations are appended
            // past that cap without duplicates, hence the sort that follows.
            locations = LocationsWithPart(p => p.Kind == KbPartKind.CreatureSpawner || p.Kind == KbPartKind.SpawnArea,
                kb.PartsReferencing(creature));
            foreach (var altar in kb.AltarsOf(creature))
                foreach (var place in AltarLocations(altar))
                    if (!locations.Contains(place)) locations.Add(place);
            locations.Sort(StringComparer.Ordinal);
            // LocationHints adds at most six location hints, and only for ids that have a location
            // row.
            hints.AddRange(LocationHints(locations));
            noPlace = hints.Count == 0;
            return Top(hints, MaximumRowsPerSource);
        }

        /// <summary>
        /// A creature without a row is Unknown; otherwise DangerPolicy.Classify decides from
        /// health, strongest attack, boss flag and attack count.
        /// </summary>
        internal DangerLevel CreatureDanger(string creature) => kb.TryGetCreature(creature, out var row)
            ? DangerPolicy.Classify(row.Health, row.MaxAttackDamage, row.IsBoss, row.AttackCount)
            : DangerLevel.Unknown;

        /// <summary>
        /// The worst danger among creatures referenced by spawner or spawn-area parts of the given
        /// locations. It starts at Unknown and relies on DangerLevel ordering, so any level above
        /// Unknown replaces it.
        /// </summary>
        internal DangerLevel LocationDanger(IEnumerable<string> locations)
        {
            var worst = DangerLevel.Unknown;
            int scanned = 0;
            foreach (var placeId in locations)
                foreach (var part in kb.PartsOf(placeId))
                {
                    if (part.Kind != KbPartKind.CreatureSpawner && part.Kind != KbPartKind.SpawnArea) continue;
                    // Stops after 200 qualifying parts across all locations and returns the worst
                    // seen so far, bounding the cost for places with many spawners.
                    if (++scanned > 200) return worst;
                    var level = CreatureDanger(part.Ref);
                    if (level > worst) worst = level;
                }
            return worst;
        }

        /// <summary>The world locations an altar summons its boss in: a whole location (by its exact id or by
        /// name) or the locations holding the altar's offering bowl, plus those holding the boss prefab's
        /// bowl.</summary>
        internal List<string> AltarLocations(KbAltar a)
        {
            // Ids are collected in a list and de-duplicated only at the end, since the bowl search
            // and the boss-prefab search can find the same location.
            var set = new List<string>();
            if (a.SourceKind == "location" && a.SourceName.Length > 0)
            {
                // An exact location id wins; only when none exists is the source name matched
                // against location names, which can yield several locations.
                if (kb.TryGetLocation(a.SourceName, out _)) set.Add(a.SourceName);
                else foreach (var row in kb.LocationsNamed(a.SourceName)) set.Add(row.Id);
            }
            else if (a.SourceName.Length > 0)
                foreach (var part in kb.PartsReferencing(a.SourceName))
                    if (part.Kind == KbPartKind.OfferingBowl && kb.TryGetLocation(part.Location, out _))
                        set.Add(part.Location);
            // The boss prefab's bowls are added in every case, even when the source name already
            // produced locations.
            if (a.BossPrefab.Length > 0)
                foreach (var part in kb.PartsReferencing(a.BossPrefab))
                    if (part.Kind == KbPartKind.OfferingBowl && kb.TryGetLocation(part.Location, out _))
                        set.Add(part.Location);
            return set.Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>The key a location's entrance opens with: the ordinally lowest catalogued key item among its
        /// doors that are not dungeon room doors. "" when no key opens this location or its data is absent.</summary>
        public string EntranceKeyOf(string location)
        {
            // A door part counts only outside dungeon rooms, with a non-empty ref that is a
            // catalogued item; the ordinally smallest such ref wins, so part order does not change
            // the answer. A null location is read as empty and finds no parts.
            string chosen = "";
            foreach (var part in kb.PartsOf(location ?? ""))
                if (part.Kind == KbPartKind.Door && !part.InDungeonRoom && part.Ref.Length > 0
                    && kb.TryGetItem(part.Ref, out _) && (chosen.Length == 0 || string.CompareOrdinal(part.Ref, chosen) < 0))
                    chosen = part.Ref;
            return chosen;
        }

        /// <summary>The entrance door a target's locations need, on a route whose share must come FROM those
        /// locations: one location names it; several agreeing on one entrance key name it; none IS
        /// no-requirement; a location whose key data is absent says NOTHING — a keyless location among the set
        /// rightly keeps its complete route alternative, and the route stays unresolved rather than guessed.</summary>
        internal RouteRequirement DoorKeyRequirement(IReadOnlyCollection<string> locations, IEnumerable<PlaceHint> hints)
        {
            // No locations means no statement, so the route gets no door requirement.
            if (locations == null || locations.Count == 0) return null;
            // The set names where the target IS FOUND; a non-location hint is not an entrance.
            if (hints != null && hints.Any(h => h.Kind != "location")) return null;
            // Keys are kept sorted so keys.Min is stable. With locations A and B keyed X and Y,
            // the requirement names X and carries both X and Y as its candidates.
            var keys = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var place in locations)
            {
                var key = EntranceKeyOf(place);
                // No key data for this location: no statement at all — nothing, not "no key".
                if (key.Length == 0) return null;
                keys.Add(key);
            }
            // Amount 1, level 0, neither cyclic nor unresolved. Link keeps a DoorKey kind without
            // a dependency, so it never holds back a route's completion.
            return new RouteRequirement(RequirementKind.DoorKey, keys.Min, 1, 0, keys, false, false, "");
        }

        /// <summary>The damage types a harvest tool can satisfy, in request order.</summary>
        internal static readonly string[] ToolDamage = { "chop", "pickaxe" };

        /// <summary>
        /// Damage types other than chop and pickaxe are ignored, and a tool listed under both
        /// appears once, keyed by id. The result orders by tool tier then id, so the weakest
        /// sufficient tool comes first: minTier 2 over tools of tier 1, 2 and 3 keeps the tier 2
        /// and 3 ones, tier 2 first.
        /// </summary>
        internal List<string> ToolCandidates(IEnumerable<string> damageTypes, int minTier)
        {
            var seen = new Dictionary<string, KbItem>(StringComparer.Ordinal);
            foreach (var damage in damageTypes)
            {
                var rows = damage == "chop" ? kb.ChopTools : damage == "pickaxe" ? kb.PickaxeTools : null;
                if (rows == null) continue;
                foreach (var tool in rows)
                    if (tool.ToolTier >= minTier) seen[tool.Id] = tool;
            }
            return seen.Values.OrderBy(t => t.ToolTier).ThenBy(t => t.Id, StringComparer.Ordinal).Select(t => t.Id).ToList();
        }

        /// <summary>The tool a chain needs: the union of its layers' damage types and the MAXIMUM tier.
        /// No known damage type, or an unknown one without a tier, leaves the chain without a tool.</summary>
        internal void ToolFor(IEnumerable<KbDestructible> chain, out List<string> damage, out int minTier,
            out List<string> candidates, out bool noTool)
        {
            // Example: a root needing chop at tier 0 and a child needing chop at tier 2 give
            // damage [chop] and minTier 2, since every layer of the chain is cut with the same
            // tool.
            var union = new HashSet<string>(StringComparer.Ordinal);
            minTier = 0;
            foreach (var layer in chain)
            {
                foreach (var need in layer.Needs) union.Add(need);
                if (layer.MinToolTier > minTier) minTier = layer.MinToolTier;
            }
            // Damage keeps ToolDamage order, not the order in which needs were seen.
            damage = ToolDamage.Where(union.Contains).ToList();
            bool unknownNeed = union.Any(n => Array.IndexOf(ToolDamage, n) < 0);
            // A need outside chop and pickaxe at tier 0 marks the chain toolless even when chop or
            // pickaxe is needed too; candidates are then empty.
            noTool = damage.Count == 0 || (unknownNeed && minTier == 0);
            candidates = noTool ? new List<string>() : ToolCandidates(damage, minTier);
        }

        /// <summary>The catalogue chains that produce <paramref name="dropper"/>'s drops, each ordered
        /// root first down to the dropping node.</summary>
        internal List<List<KbDestructible>> HarvestChains(KbDestructible dropper)
        {
            var chains = new List<List<KbDestructible>>();
            // The dropper is a route of its own when it is placed or nothing spawns it; a node that only
            // appears when a parent breaks is reached through its parents.
            if (IsPlaced(dropper.Id) || !parentsOf.ContainsKey(dropper.Id)) chains.Add(new List<KbDestructible> { dropper });
            // The frontier holds partial chains whose first node is the one still to climb from;
            // each depth prepends one parent.
            var frontier = new List<List<KbDestructible>> { new List<KbDestructible> { dropper } };
            // At most three parent levels, so a chain has at most four nodes. The 24-chain cap is
            // checked only between depths, so one depth can push the count past it.
            for (int depth = 0; depth < 3 && chains.Count < 24; depth++)
            {
                var next = new List<List<KbDestructible>>();
                foreach (var tail in frontier)
                    if (parentsOf.TryGetValue(tail[0].Id, out var parents))
                        foreach (var up in parents.OrderBy(p => p.Id, StringComparer.Ordinal))
                            if (!tail.Contains(up))
                            {
                                // A parent already in the chain is skipped, which stops cycles in
                                // the parent index. Example: dropper D produced only by a placed P
                                // yields the chain [P, D]; D alone is no route, being neither
                                // placed nor parentless.
                                var chain = new List<KbDestructible> { up };
                                chain.AddRange(tail);
                                next.Add(chain);
                                // A spawned parent still extends the chain upwards — only a STANDALONE route
                                // to it is rejected.
                                if (IsPlaced(up.Id) || !parentsOf.ContainsKey(up.Id)) chains.Add(chain);
                            }
                frontier = next;
            }
            // When nothing qualified, the dropper is still returned alone, so callers always get
            // at least one chain and chain[0] exists.
            return chains.Count > 0 ? chains : new List<List<KbDestructible>> { new List<KbDestructible> { dropper } };
        }

        // === Public questions ===

        public DangerAssessment DangerOf(string creature)
        {
            // A null or empty name is InvalidQuestion with an empty id; the echoed question turns
            // null into empty.
            if (string.IsNullOrEmpty(creature))
                return new DangerAssessment(KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion, "", creature ?? "", DangerLevel.Unknown, false, 0, 0);
            if (!kb.TryGetCreature(creature, out var row))
                return new DangerAssessment(KnowledgeStatus.Unknown, KnowledgeUnknown.NotInBase, creature, creature, DangerLevel.Unknown, false, 0, 0);
            // A row that cannot be classified is still Unknown, with PartialData when
            // kb.IsPartial(7) holds and NoSourceData otherwise; health and damage are reported
            // anyway.
            var level = DangerPolicy.Classify(row.Health, row.MaxAttackDamage, row.IsBoss, row.AttackCount);
            if (level == DangerLevel.Unknown)
                return new DangerAssessment(KnowledgeStatus.Unknown, kb.IsPartial(7) ? KnowledgeUnknown.PartialData : KnowledgeUnknown.NoSourceData,
                    creature, creature, level, row.IsBoss, row.Health, row.MaxAttackDamage);
            // A classified level is Partial rather than Known whenever the same IsPartial(7) check
            // holds.
            return new DangerAssessment(kb.IsPartial(7) ? KnowledgeStatus.Partial : KnowledgeStatus.Known,
                kb.IsPartial(7) ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None,
                creature, creature, level, row.IsBoss, row.Health, row.MaxAttackDamage);
        }

        public SetResult SetMembers(string setName)
        {
            if (string.IsNullOrEmpty(setName))
                return new SetResult(KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion, "", setName ?? "", null, 0);
            // The raw name is resolved first; when it still has no members the answer echoes the
            // name as asked, not the resolved form.
            var resolved = ResolveSetName(setName);
            var members = kb.SetItems(resolved);
            if (members.Count == 0)
                return new SetResult(KnowledgeStatus.Unknown, KnowledgeUnknown.NotInBase, setName, setName, null, 0);
            setName = resolved;
            // Equip order for a prose answer: head to feet, then the extra slots; unknown slot types last,
            // ties by id.
            var slotOrder = new[] { "Helmet", "Chest", "Legs", "Shoulder", "Utility" };
            // Example: a Legs item, a Helmet item and an item of an unlisted type order as Helmet,
            // Legs, then the unlisted one, which takes the index just past the listed slots.
            var distinct = members.OrderBy(i =>
            {
                int i2 = Array.IndexOf(slotOrder, i.Type);
                return i2 < 0 ? slotOrder.Length : i2;
            }).ThenBy(i => i.Id, StringComparer.Ordinal).ToList();
            // The largest SetSize among members is reported, so rows disagreeing on set size give
            // the biggest.
            int maximumSize = distinct.Max(i => i.SetSize);
            return new SetResult(kb.IsPartial(0) ? KnowledgeStatus.Partial : KnowledgeStatus.Known,
                kb.IsPartial(0) ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None, setName, setName, distinct, maximumSize);
        }

        /// <summary>Resolves a free name to a catalogue set: the exact name; else one set whose name is equal to
        /// the question ignoring case; else one whose name and the question agree once wrapping words ("armor",
        /// "set", "gear", "kit", "the") are dropped; else the question unchanged (the caller answers
        /// NotInBase). Never a guess among several: only a single match resolves.</summary>
        private string ResolveSetName(string text)
        {
            // An exact catalogue name is returned before any loosening.
            if (kb.SetItems(text).Count > 0) return text;
            var names = kb.SetNames.ToList();
            // The case-insensitive step resolves only on exactly one match; two sets differing
            // only in case fall through to token matching.
            var caseless = names.Where(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (caseless.Count == 1) return caseless[0];
            // Split the question into lowercase letter/digit words and drop the generic wrapping words.
            var tokens = new List<string>();
            var current = new StringBuilder();
            // Example: 'The Iron-Armor set' splits into the, iron, armor and set; dropping
            // SetFiller words leaves the core 'iron', which matches a set whose lowercase letters
            // and digits are exactly 'iron'.
            foreach (var ch in text.ToLowerInvariant())
                if (char.IsLetterOrDigit(ch)) current.Append(ch);
                else if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
            if (current.Length > 0) tokens.Add(current.ToString());
            var core = string.Concat(tokens.Where(word => Array.IndexOf(SetFiller, word) < 0));
            // A question made only of filler words has no core and is returned unchanged.
            if (core.Length == 0) return text;
            // Catalogue names are stripped to letters and digits without dropping filler words, so
            // a set whose own name holds a filler word cannot match a core lacking it.
            var matched = names.Where(name => string.Equals(
                string.Concat(name.ToLowerInvariant().Where(char.IsLetterOrDigit)), core, StringComparison.Ordinal)).ToList();
            return matched.Count == 1 ? matched[0] : text;
        }

        /// <summary>Generic wrapping words dropped when matching a set name.</summary>
        private static readonly string[] SetFiller = { "set", "armor", "armour", "gear", "kit", "outfit", "the" };

        /// <summary>The wielding skill of the first catalogued tool carrying one; "" when none does.</summary>
        private string SkillOf(IEnumerable<string> toolIds)
        {
            // Goes in the given order, which for ToolCandidates output is lowest tier first.
            foreach (var id in toolIds)
                if (kb.TryGetItem(id, out var item) && item.Skill.Length > 0) return item.Skill;
            return "";
        }

        /// <summary>
        /// Tries the source as a destructible, then as a pickable or creature, then as an item
        /// reached through harvest chains; any other id is NotInBase.
        /// </summary>
        public ToolRequirementResult ToolRequirement(string source)
        {
            if (string.IsNullOrEmpty(source))
                return new ToolRequirementResult(KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion, "", source ?? "", null, 0, null, false, "");
            if (kb.TryGetDestructible(source, out var row))
            {
                ToolFor(new[] { row }, out var damage, out var tier, out var candidates, out bool noTool);
                // Partial when either IsPartial(6) or IsPartial(0) holds. When noTool is set, the
                // row's raw needs are reported instead of the filtered damage list.
                bool partial = kb.IsPartial(6) || kb.IsPartial(0);
                return new ToolRequirementResult(partial ? KnowledgeStatus.Partial : KnowledgeStatus.Known,
                    partial ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None,
                    source, source, noTool ? row.Needs : (IReadOnlyList<string>)damage, tier, candidates, noTool,
                    SkillOf(candidates));
            }
            // Pickables and creatures are Known with noTool true, no candidates and no skill.
            if (kb.TryGetPickable(source, out _) || kb.TryGetCreature(source, out _))
                return new ToolRequirementResult(KnowledgeStatus.Known, KnowledgeUnknown.None, source, source, null, 0, null, true, "");
            if (kb.TryGetItem(source, out _))
            {
                // A converted output's tool is its raw material's; at most one conversion step back.
                var item = source;
                List<List<KbDestructible>> alternatives = null;
                // Two hops at most: first the item's own droppers; if none, the input of its first
                // conversion that has one, then that input's droppers. An output with no dropper
                // whose conversion takes an ore is answered with the ore's easiest chain.
                for (int hop = 0; hop < 2 && (alternatives == null || alternatives.Count == 0); hop++)
                {
                    alternatives = kb.DestructiblesDropping(item).SelectMany(HarvestChains).ToList();
                    if (alternatives.Count > 0) break;
                    var conversion = kb.ConversionsFor(item).FirstOrDefault(c => c.Input.Length > 0);
                    if (conversion == null) break;
                    item = conversion.Input;
                }
                // The easiest chain has the lowest highest tier among its layers, then the fewest
                // layers, then the ordinal root id.
                var easiest = alternatives == null ? null : alternatives
                    .OrderBy(c => c.Max(d => d.MinToolTier)).ThenBy(c => c.Count).ThenBy(c => c[0].Id, StringComparer.Ordinal).FirstOrDefault();
                if (easiest == null)
                    return new ToolRequirementResult(KnowledgeStatus.Unknown, KnowledgeUnknown.NoRoute, source, source, null, 0, null, false, "");
                ToolFor(easiest, out var damage, out var tier, out var candidates, out bool noTool);
                // The answer names the chain root, not the asked item, and on noTool lists every
                // distinct need of the chain, sorted.
                return new ToolRequirementResult(KnowledgeStatus.Known, KnowledgeUnknown.None,
                    easiest[0].Id, easiest[0].Id,
                    noTool ? (IEnumerable<string>)easiest.SelectMany(d => d.Needs).Distinct(StringComparer.Ordinal)
                        .OrderBy(x => x, StringComparer.Ordinal) : damage, tier, candidates, noTool, SkillOf(candidates));
            }
            return new ToolRequirementResult(KnowledgeStatus.Unknown, KnowledgeUnknown.NotInBase, source, source, null, 0, null, false, "");
        }

        /// <summary>
        /// Looks the id up as a recipe id, then as an item with recipes, then as a piece, then as a
        /// station; a piece or station naming a build station needs it at level 1.
        /// </summary>
        public StationRequirementResult StationRequirement(string recipeOrPiece)
        {
            if (string.IsNullOrEmpty(recipeOrPiece))
                return new StationRequirementResult(KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion, "", recipeOrPiece ?? "", "", 0, 0, 0, true, false, false, null, null, "");
            string station;
            int level;
            string id = recipeOrPiece;
            if (kb.TryGetRecipe(recipeOrPiece, out var recipe)) { station = recipe.Station; level = recipe.MinStationLevel; }
            else if (kb.RecipesFor(recipeOrPiece).Count > 0)
            {
                // Among several recipes, one needing no station comes first, then the lowest
                // station level, then the ordinal id; the chosen recipe's id becomes the answer
                // id.
                var easiest = kb.RecipesFor(recipeOrPiece).OrderBy(r => r.Station.Length > 0 ? 1 : 0)
                    .ThenBy(r => r.MinStationLevel).ThenBy(r => r.Id, StringComparer.Ordinal).First();
                station = easiest.Station; level = easiest.MinStationLevel; id = easiest.Id;
            }
            else if (kb.TryGetPiece(recipeOrPiece, out var piece))
            { station = piece.Station; level = piece.Station.Length > 0 ? 1 : 0; }
            else if (kb.TryGetStation(recipeOrPiece, out var stationRow))
            { station = stationRow.BuildStation; level = stationRow.BuildStation.Length > 0 ? 1 : 0; }
            else return new StationRequirementResult(KnowledgeStatus.Unknown, KnowledgeUnknown.NotInBase, recipeOrPiece, recipeOrPiece, "", 0, 0, 0, true, false, false, null, null, "");
            // No station at all is a Known, available answer at level 0.
            if (station.Length == 0)
                return new StationRequirementResult(KnowledgeStatus.Known, KnowledgeUnknown.None, id, id, "", 0, 0, 0, true, false, false, null, null, "");
            // A station absent from the station table is Partial, carrying only its name and the
            // level asked for.
            if (!kb.TryGetStation(station, out var definition))
                return new StationRequirementResult(KnowledgeStatus.Partial, KnowledgeUnknown.PartialData, station, id, station, level, 0, 0, true, false, false, null, null, "");
            // Level n needs n-1 extensions; level 1 or 0 needs none.
            int extensions = Math.Max(0, level - 1);
            // Options list cheapest first by total resource amount, summed as long, then by piece
            // id.
            var options = definition.Extensions.OrderBy(e => e.Resources.Sum(r => (long)r.Amount)).ThenBy(e => e.Piece, StringComparer.Ordinal)
                .Select(e => new StationExtensionOption(e.Piece, e.Stack, e.MaxDistance, e.BuildStation, e.Resources)).ToList();
            bool mayStack = definition.Extensions.Any(e => e.Stack);
            // Reachable when the level is within MaxLevel, zero or less meaning no cap, and there
            // are enough distinct extensions or one of them stacks. Level 4 with two non-stacking
            // options needs 3 and is available only if some extension stacks.
            bool available = (definition.MaxLevel <= 0 || level <= definition.MaxLevel) && (extensions <= options.Count || mayStack);
            // Known needs both availability and IsPartial(3) being false; an unreachable level is
            // Partial with PartialData.
            return new StationRequirementResult(available && !kb.IsPartial(3) ? KnowledgeStatus.Known : KnowledgeStatus.Partial,
                available ? KnowledgeUnknown.None : KnowledgeUnknown.PartialData,
                id, id, station, level, extensions, definition.MaxLevel, available, definition.RequireRoof, definition.RequireFire, options, definition.BuildResources, definition.BuildStation);
        }

        /// <summary>
        /// The id is tried as a conversion id, then as a device through ConversionsOf, then as an
        /// output through ConversionsFor; the first lookup that matches supplies all rows.
        /// </summary>
        public FuelResult FuelFor(string conversionDeviceOrOutput)
        {
            if (string.IsNullOrEmpty(conversionDeviceOrOutput))
                return new FuelResult(KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion, "", conversionDeviceOrOutput ?? "", "", 0, 0, null, null);
            List<KbConversion> rows;
            if (kb.TryGetConversion(conversionDeviceOrOutput, out var conversion)) rows = new List<KbConversion> { conversion };
            else if (kb.ConversionsOf(conversionDeviceOrOutput).Count > 0) rows = kb.ConversionsOf(conversionDeviceOrOutput).ToList();
            else if (kb.ConversionsFor(conversionDeviceOrOutput).Count > 0) rows = kb.ConversionsFor(conversionDeviceOrOutput).ToList();
            else return new FuelResult(KnowledgeStatus.Unknown, KnowledgeUnknown.NotInBase, conversionDeviceOrOutput, conversionDeviceOrOutput, "", 0, 0, null, null);
            // Only fuel-burning rows count; the ordinally first is answered, and its fuel item is
            // routed through HowToObtain with the default budget.
            var fueled = rows.Where(r => r.UsesFuel).OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
            // No fuel-burning row is a Known answer with an empty fuel item that still lists every
            // row. The reported device is that of the first row in lookup order.
            if (fueled.Count == 0)
                return new FuelResult(KnowledgeStatus.Known, KnowledgeUnknown.None, rows[0].Device, rows[0].Device, "", 0, 0, rows, null);
            var easiest = fueled[0];
            var route = HowToObtain(easiest.FuelItem);
            return new FuelResult(kb.IsPartial(4) ? KnowledgeStatus.Partial : KnowledgeStatus.Known,
                kb.IsPartial(4) ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None,
                rows[0].Device, rows[0].Device, easiest.FuelItem, easiest.FuelPerProduct, easiest.MaxFuel, rows, route);
        }

        /// <summary>
        /// Collects each altar that summons the boss, with its locations and location hints, and
        /// one acquisition graph per distinct summoning item.
        /// </summary>
        public BossGateResult BossGate(string boss)
        {
            if (string.IsNullOrEmpty(boss))
                return new BossGateResult(KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion, "", boss ?? "", null, null, "", "", DangerLevel.Unknown, null);
            if (!kb.TryGetCreature(boss, out var creature))
                return new BossGateResult(KnowledgeStatus.Unknown, KnowledgeUnknown.NotInBase, boss, boss, null, null, "", "", DangerLevel.Unknown, null);
            var altars = new List<BossAltarInfo>();
            var acquisition = new List<AcquisitionGraph>();
            var routedItems = new HashSet<string>(StringComparer.Ordinal);
            foreach (var altar in kb.AltarsOf(boss))
            {
                if (!altar.SummonsBoss) continue;
                var locations = AltarLocations(altar);
                altars.Add(new BossAltarInfo(altar.Id, altar.BossItem, altar.BossItems, locations,
                    LocationHints(locations), altar.SourceKind));
                // routedItems keeps two altars with the same item from resolving its graph twice.
                if (routedItems.Add(altar.BossItem)) acquisition.Add(HowToObtain(altar.BossItem));
            }
            // The boss's drop item ids, distinct and sorted ordinally.
            var fairing = creature.Drops.Select(d => d.Item).Distinct(StringComparer.Ordinal)
                .OrderBy(x => x, StringComparer.Ordinal).ToList();
            var danger = CreatureDanger(boss);
            // Without a summoning altar, a row marked as boss is Partial with NoSourceData and any
            // other creature is Unknown with NoRoute; neither carries altars or acquisitions.
            if (altars.Count == 0)
                return new BossGateResult(creature.IsBoss ? KnowledgeStatus.Partial : KnowledgeStatus.Unknown,
                    creature.IsBoss ? KnowledgeUnknown.NoSourceData : KnowledgeUnknown.NoRoute,
                    boss, boss, null, fairing, creature.Trophy, creature.DefeatGlobalKey, danger, null);
            return new BossGateResult(kb.IsPartial(12) ? KnowledgeStatus.Partial : KnowledgeStatus.Known,
                kb.IsPartial(12) ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None,
                boss, boss, altars, fairing, creature.Trophy, creature.DefeatGlobalKey, danger, acquisition);
        }

        /// <summary>
        /// Lookup order is location, creature, destructible, pickable, then item; the first table
        /// that holds the id decides the answer's kind.
        /// </summary>
        public PlacementResult WhereToFind(string id)
        {
            if (string.IsNullOrEmpty(id))
                return new PlacementResult(KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion, "", id ?? "", "", null);
            if (kb.TryGetLocation(id, out var location))
                return new PlacementResult(KnowledgeStatus.Known, KnowledgeUnknown.None, id, id, "location", new[] { HintOf(location) });
            if (kb.TryGetCreature(id, out var creature))
            {
                var hints = CreatureHints(id, out _, out bool noPlace);
                return new PlacementResult(noPlace ? KnowledgeStatus.Unknown : kb.IsPartial(8) ? KnowledgeStatus.Partial : KnowledgeStatus.Known,
                    noPlace ? KnowledgeUnknown.NoSourceData : kb.IsPartial(8) ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None,
                    id, id, "creature", hints);
            }
            if (kb.TryGetDestructible(id, out var dest))
            {
                var all = new List<PlaceHint>();
                // Only vegetation rows of each chain root are hinted here; location parts add
                // nothing for destructibles.
                foreach (var chain in HarvestChains(dest))
                    all.AddRange(kb.VegetationOf(chain[0].Id).Select(HintOf));
                var top = Top(all, MaximumRowsPerSource);
                return new PlacementResult(top.Count == 0 ? KnowledgeStatus.Unknown : kb.IsPartial(9) ? KnowledgeStatus.Partial : KnowledgeStatus.Known,
                    top.Count == 0 ? KnowledgeUnknown.NoSourceData : kb.IsPartial(9) ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None,
                    id, id, "destructible", top);
            }
            if (kb.TryGetPickable(id, out _))
            {
                var hints = Top(kb.VegetationOf(id).Select(HintOf), MaximumRowsPerSource);
                return new PlacementResult(hints.Count == 0 ? KnowledgeStatus.Unknown : kb.IsPartial(9) ? KnowledgeStatus.Partial : KnowledgeStatus.Known,
                    hints.Count == 0 ? KnowledgeUnknown.NoSourceData : kb.IsPartial(9) ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None, id, id, "pickable", hints);
            }
            if (kb.TryGetItem(id, out _))
            {
                // An item is placed through its acquisition graph: the hints of its first three
                // ranked routes that are gathered in the world rather than crafted, converted or
                // built.
                var graph = HowToObtain(id);
                var node = graph.Item(id);
                var hints = new List<PlaceHint>();
                if (node != null)
                    foreach (var route in node.Routes.Where(r => r.Kind != RouteKind.Craft && r.Kind != RouteKind.Convert && r.Kind != RouteKind.Build).Take(3))
                        hints.AddRange(route.Hints);
                var top = Top(hints, MaximumRowsPerSource);
                // A truncated graph or IsPartial(8) makes a non-empty answer Partial.
                var status = top.Count == 0 ? KnowledgeStatus.Unknown : graph.Truncated || kb.IsPartial(8) ? KnowledgeStatus.Partial : KnowledgeStatus.Known;
                return new PlacementResult(status, top.Count == 0 ? KnowledgeUnknown.NoSourceData : status == KnowledgeStatus.Partial ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None, id, id, "item", top);
            }
            return new PlacementResult(KnowledgeStatus.Unknown, KnowledgeUnknown.NotInBase, id, id, "", null);
        }

        /// <summary>The payload view for one sent item ("Item x N").</summary>
        public ExpeditionPlan ExpeditionRequirements(string item, int amount = 1, KnowledgeBudget budget = null) =>
            ExpeditionRequirements(new[] { new ItemAmount(item ?? "", amount) }, budget);

        /// <summary>The payload view: what the companion must farm or obtain for all sent targets at once, so a
        /// share common to two targets is planned once. An unknown id, a non-positive or over-cap amount, too
        /// many targets, or an unusable budget is an <see cref="KnowledgeUnknown.InvalidQuestion"/>.</summary>
        public ExpeditionPlan ExpeditionRequirements(IReadOnlyList<ItemAmount> targets, KnowledgeBudget budget = null)
        {
            // A null target list is read as empty, which the check below rejects.
            var asked = targets ?? new ItemAmount[0];
            // Any null target, invalid id, amount below 1 or above MaximumTargetAmount, or more
            // than MaximumTargets targets rejects the whole question; the plan echoes only the
            // non-null targets.
            if (asked.Count == 0 || asked.Count > MaximumTargets ||
                asked.Any(t => t == null || !KnowledgeLimits.ValidId(t.Item) || t.Amount < 1 || t.Amount > MaximumTargetAmount))
                return new ExpeditionPlan(KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion,
                    "targets", asked.Where(t => t != null), null, null, null, null, null, null, null,
                    KbBiome.None, DangerLevel.Unknown, null, false);
            var limits = budget ?? KnowledgeBudget.Default;
            if (!limits.Valid)
                return new ExpeditionPlan(KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion,
                    "budget", asked, null, null, null, null, null, null, null,
                    KbBiome.None, DangerLevel.Unknown, null, false);
            // One resolver serves every pass; replanning changes only which route a node uses,
            // never the graph.
            var resolver = ResolveAll(asked.Select(t => t.Item), limits);
            var overrides = new Dictionary<string, int>(StringComparer.Ordinal);
            ExpeditionPlan plan = null;
            // Up to MaximumReplans + 1 builds. Earlier passes may hand back route indexes instead
            // of a plan, and these pile up in overrides; the last pass forbids replacement, so it
            // always yields a plan.
            for (int pass = 0; pass <= MaximumReplans; pass++)
            {
                plan = BuildPlan(asked, resolver, overrides, pass < MaximumReplans, out var replace);
                if (replace.Count == 0) break;
                foreach (var rep in replace) overrides[rep.Key] = rep.Value;
            }
            return plan;
        }

        /// <summary>Turns one resolver result into the plan at the given per-node route overrides. With
        /// <paramref name="allowReplace"/>, one-shot steps past the visit limit come back through
        /// <paramref name="replace"/> with a complete repeatable alternative and no plan is built; on the final
        /// pass the plan is built as it stands.</summary>
        private ExpeditionPlan BuildPlan(IReadOnlyList<ItemAmount> asked, KnowledgeEngine.Resolver resolver,
            Dictionary<string, int> overrides, bool allowReplace, out Dictionary<string, int> replace)
        {
            // Gaps are prefixed keys (budget:, item:, piece:, place:, blocked:, tool:, cycle:,
            // offering:) held in a sorted set, so each gap shows once in ordinal order.
            replace = new Dictionary<string, int>(StringComparer.Ordinal);
            var memo = new Dictionary<string, PlanNode>(StringComparer.Ordinal);
            var onPath = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<PlanNode>();
            var unknowns = new SortedSet<string>(StringComparer.Ordinal);
            var roots = new List<PlanNode>();
            // Depth-first walk along each node's chosen route. memo makes a shared child one
            // PlanNode, and onPath holds the current descent so an edge back into it becomes a
            // cycle gap instead of endless recursion. order gets each node after its children, a
            // post-order read in reverse later.
            PlanNode Materialize(AcquisitionNode node)
            {
                if (memo.TryGetValue(node.Key, out var existing)) return existing;
                AcquisitionRoute chosen;
                // An override index past the node's route list is ignored, and the best route is
                // used.
                chosen = overrides.TryGetValue(node.Key, out var forced) && forced < node.Routes.Count
                    ? node.Routes[forced] : node.Best;
                var pn = new PlanNode { Key = node.Key, Node = node, Route = chosen };
                // The node is memoised before descending, so a second path reaching it later
                // reuses this PlanNode; a path reaching it while it is still on onPath is turned
                // into a cycle gap by the caller's check.
                memo[node.Key] = pn;
                onPath.Add(node.Key);
                var subjectKey = (node.Subject == NodeSubject.Item ? "item:" : "piece:") + node.Id;
                // A budget-cut node is noted by id under budget:; any other node not fully routed,
                // such as Partial, NoRoute or UnknownId, under its subject key.
                if (node.State == NodeState.BudgetCut) unknowns.Add("budget:" + node.Id);
                else if (node.State != NodeState.Routed) unknowns.Add(subjectKey);
                if (chosen != null)
                {
                    if (chosen.NoKnownPlace) unknowns.Add("place:" + chosen.Source);
                    foreach (var req in chosen.Requirements)
                    {
                        if (req.Cyclic) { unknowns.Add("blocked:" + req.Id); continue; }
                        AcquisitionNode child;
                        // Tool edges follow the tool the Resolver settled on in req.Chosen; with
                        // none chosen or no node for it the tool becomes a gap.
                        if (req.Kind == RequirementKind.Tool || req.Kind == RequirementKind.BuildTool)
                        {
                            var toolNode = string.IsNullOrEmpty(req.Chosen) ? null : resolver.Find("item:" + req.Chosen);
                            if (toolNode == null) unknowns.Add("tool:" + req.Id);
                            else if (onPath.Contains(toolNode.Key)) unknowns.Add("cycle:" + toolNode.Id);
                            else pn.Edges.Add(new PlanEdge { Child = Materialize(toolNode), Req = req });
                            continue;
                        }
                        // Requirements whose HasNode is false add neither an edge nor a gap.
                        if (req.HasNode)
                        {
                            // An unresolved requirement without a known id is only noted as an unknown offering.
                            if (req.Unresolved && (string.IsNullOrEmpty(req.Id) || req.Id == "?"))
                            {
                                unknowns.Add("offering:" + chosen.Source);
                                continue;
                            }
                            child = resolver.Find((req.Subject == NodeSubject.Item ? "item:" : "piece:") + req.Id);
                            if (child == null) unknowns.Add("item:" + req.Id);
                            else if (onPath.Contains(child.Key)) unknowns.Add("cycle:" + child.Id);
                            else pn.Edges.Add(new PlanEdge { Child = Materialize(child), Req = req });
                        }
                    }
                }
                onPath.Remove(node.Key);
                order.Add(pn);
                return pn;
            }
            // Roots materialise in target order; a target without a node is only a gap.
            foreach (var item in asked)
            {
                var root = resolver.Find("item:" + item.Item);
                if (root == null) unknowns.Add("item:" + item.Item);
                else roots.Add(Materialize(root));
            }
            // Amounts are added after the walk, so two targets naming the same item sum into one
            // root need.
            foreach (var item in asked)
            {
                var root = resolver.Find("item:" + item.Item);
                if (root != null && memo.TryGetValue(root.Key, out var pn)) pn.Need += item.Amount;
            }
            // Reverse creation order: a node's parent was materialised later, and requirement edges form a DAG.
            for (int i = order.Count - 1; i >= 0; i--)
            {
                var pn = order[i];
                // A node that received no need is planned for one unit.
                if (pn.Need <= 0) pn.Need = 1;
                if (pn.Route == null) continue;
                // A built piece is placed, not farmed: one run per needed piece.
                double yield = pn.Route.Kind == RouteKind.Build ? 1.0 : Math.Max(pn.Route.Yield, 0.001);
                // Other routes need ceil(need / yield) runs, the epsilon keeping rounding noise
                // from adding a run and yield floored at 0.001. Need 10 at yield 3 gives
                // ceil(3.33) = 4 runs; need 9 gives exactly 3.
                double visits = pn.Route.Kind == RouteKind.Build ? Math.Max(1.0, Math.Ceiling(pn.Need)) : Math.Ceiling(pn.Need / yield - 1e-9);
                // Runs are kept between 1 and 100000.
                pn.Runs = (int)Math.Min(Math.Max(visits, 1.0), 100000.0);
                foreach (var edge in pn.Edges)
                {
                    var req = edge.Req;
                    // Consumed inputs scale with runs: 4 runs of a route taking 2 of an ingredient
                    // add 8 to that child. Tools, stations and builds are needed once, and an
                    // extension its stack count, however many runs there are.
                    if (req.Kind == RequirementKind.Item || req.Kind == RequirementKind.Fuel || req.Kind == RequirementKind.Offering)
                        edge.Child.Need += (double)pn.Runs * req.Amount;
                    else
                        edge.Child.Need = Math.Max(edge.Child.Need, Math.Max(1, req.Kind == RequirementKind.StationExtension ? req.Amount : 1));
                }
            }
            // On a replanning pass, a one-shot route needing more than OneShotVisitLimit runs, on
            // a node without an override, is swapped for the first complete repeatable route in
            // rank order; any swap means no plan is built this pass.
            if (allowReplace)
                foreach (var pn in order)
                    if (pn.Route != null && pn.Route.OneShot && pn.Runs > OneShotVisitLimit
                        && !overrides.ContainsKey(pn.Key))
                        for (int alt = 0; alt < pn.Node.Routes.Count; alt++)
                        {
                            var candidate = pn.Node.Routes[alt];
                            if (candidate.Complete && !candidate.OneShot && !ReferenceEquals(candidate, pn.Route))
                            { replace[pn.Key] = alt; break; }
                        }
            if (replace.Count > 0) return null;
            // Budget cuts anywhere in the graph are sampled, up to three in key order, into the
            // gaps.
            if (resolver.Truncated)
                foreach (var node in resolver.Nodes.Where(n => n.State == NodeState.BudgetCut).OrderBy(n => n.Key, StringComparer.Ordinal).Take(3))
                    unknowns.Add("budget:" + node.Id);
            // Creature-drop, pickable and harvest steps on the same kind and source share a group
            // size, the largest run count any of them needs, since one visit serves them all.
            var maxRunsByTarget = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var pn in order)
                if (pn.Route != null && (pn.Route.Kind == RouteKind.CreatureDrop || pn.Route.Kind == RouteKind.Pickable || pn.Route.Kind == RouteKind.Harvest))
                {
                    var source = ((int)pn.Route.Kind) + "|" + pn.Route.Source;
                    maxRunsByTarget[source] = Math.Max(maxRunsByTarget.TryGetValue(source, out var count) ? count : 0, pn.Runs);
                }
            var steps = new List<ExpeditionStep>();
            var entry = new Dictionary<string, int>(StringComparer.Ordinal);
            var requirementTotals = new SortedDictionary<string, double>(StringComparer.Ordinal);
            var toolNeeds = new SortedDictionary<string, ToolNeedBuilder>(StringComparer.Ordinal);
            var stationNeeds = new SortedDictionary<string, StationNeedBuilder>(StringComparer.Ordinal);
            var bossNeeds = new List<BossNeed>();
            var entrancePlaces = new SortedSet<string>(StringComparer.Ordinal);
            var dungeonPlaces = new SortedSet<string>(StringComparer.Ordinal);
            var biomes = KbBiome.None;
            var peak = DangerLevel.Unknown;
            // Steps are emitted in post-order, so every child's step already exists when its
            // parent is emitted, and its index can be a dependency.
            foreach (var pn in order)
            {
                var route = pn.Route;
                if (route == null) continue;
                var deps = new List<int>();
                // A route inside a location gets one Enter step per location, created on first use
                // and shared by later routes; only the first listed location is entered, and an
                // Enter step's danger is computed only for dungeons.
                if (route.InLocation && route.Locations.Count > 0)
                {
                    var place = route.Locations[0];
                    if (!entry.TryGetValue(place, out int idx))
                    {
                        idx = steps.Count; entry[place] = idx;
                        bool dungeon = kb.TryGetLocation(place, out var entrance) && entrance.IsDungeon;
                        steps.Add(new ExpeditionStep(idx, StepKind.Enter, place, 1, 1, place, "", new int[0],
                            LocationHints(new[] { place }, 1), route.Locations, dungeon ? LocationDanger(new[] { place }) : DangerLevel.Unknown, false));
                    }
                    deps.Add(idx); entrancePlaces.Add(place);
                    // Dungeon entrances are listed apart as well.
                    if (kb.TryGetLocation(place, out var doorLocation) && doorLocation.IsDungeon) dungeonPlaces.Add(place);
                }
                foreach (var edge in pn.Edges)
                    if (edge.Child.Step >= 0 && !deps.Contains(edge.Child.Step)) deps.Add(edge.Child.Step);
                deps.Sort();
                // Route kinds map to step kinds; location pickups, location loot, pickables and
                // harvests all become Farm.
                var kind = route.Kind == RouteKind.Craft ? StepKind.Craft : route.Kind == RouteKind.Convert ? StepKind.Smelt
                    : route.Kind == RouteKind.Build ? StepKind.Build : route.Kind == RouteKind.CreatureDrop ? StepKind.Hunt
                    : route.Kind == RouteKind.BossDrop ? StepKind.SummonBoss : route.Kind == RouteKind.Trade ? StepKind.Trade : StepKind.Farm;
                // The smart flag is set for gathering-style steps, hunts and boss summons
                // included, and cleared for crafted, smelted, built and traded ones.
                bool smart = route.Kind != RouteKind.Craft && route.Kind != RouteKind.Convert && route.Kind != RouteKind.Build && route.Kind != RouteKind.Trade;
                // The shown amount is the need rounded up with the same epsilon, clamped to the
                // int range.
                int displayed = (int)Math.Min(Math.Ceiling(pn.Need - 1e-9), int.MaxValue);
                int group = maxRunsByTarget.TryGetValue(((int)route.Kind) + "|" + route.Source, out var maxGroup) ? Math.Max(maxGroup, pn.Runs) : pn.Runs;
                var step = new ExpeditionStep(steps.Count, kind, pn.Node.Id, displayed, group, route.Source, route.Via,
                    deps, route.Hints, route.Locations, route.Danger, smart);
                pn.Step = step.Index; steps.Add(step);
                if (route.Danger > peak) peak = route.Danger;
                // Only gathered amounts count toward the requirement totals and the biome union,
                // which takes biomes from the route's first three hints.
                if (kind == StepKind.Farm || kind == StepKind.Hunt || kind == StepKind.SummonBoss || kind == StepKind.Trade)
                {
                    requirementTotals.TryGetValue(pn.Node.Id, out var needed);
                    requirementTotals[pn.Node.Id] = needed + pn.Need;
                    foreach (var hint in route.Hints.Take(3)) biomes |= hint.Biomes;
                }
                // A built piece restricted to some biomes adds those biomes to the plan.
                if (route.Kind == RouteKind.Build && kb.TryGetPiece(pn.Node.Id, out var targetPiece))
                    biomes |= targetPiece.OnlyInBiomes;
                foreach (var edge in pn.Edges)
                {
                    var requirement = edge.Req;
                    if (requirement.Kind == RequirementKind.Tool || requirement.Kind == RequirementKind.BuildTool)
                    {
                        // Tool needs merge by damage id: the highest tier wins, the chosen tool is
                        // the one from the last edge seen, and candidates are united.
                        if (!toolNeeds.TryGetValue(requirement.Id, out var tool)) toolNeeds[requirement.Id] = tool = new ToolNeedBuilder { Damage = requirement.Id };
                        tool.MinTier = Math.Max(tool.MinTier, requirement.Level);
                        tool.Chosen = edge.Child.Node.Id;
                        foreach (var candidate in requirement.Candidates) tool.Candidates.Add(candidate);
                    }
                    else if (requirement.Kind == RequirementKind.Station)
                    {
                        if (!stationNeeds.TryGetValue(requirement.Id, out var station)) stationNeeds[requirement.Id] = station = new StationNeedBuilder { Station = requirement.Id };
                        station.Level = Math.Max(station.Level, requirement.Level);
                    }
                    else if (requirement.Kind == RequirementKind.StationExtension)
                    {
                        // An extension is attached to the station named by the route's own station
                        // requirement, and only once that station is recorded; Link puts the
                        // station before its extensions, so it is recorded first.
                        var stationRequirement = route.Requirements.FirstOrDefault(r => r.Kind == RequirementKind.Station);
                        if (stationRequirement != null && stationNeeds.TryGetValue(stationRequirement.Id, out var station))
                            station.Extensions.Add(requirement.Id);
                    }
                }
                // A boss step records its summoning item and count from the Offering requirement,
                // or empty and 0 when the route has none.
                if (route.Kind == RouteKind.BossDrop)
                {
                    var payload = route.Requirements.FirstOrDefault(r => r.Kind == RequirementKind.Offering);
                    bossNeeds.Add(new BossNeed(route.Source, route.Via, payload?.Id ?? "", payload?.Amount ?? 0, route.Locations));
                }
            }
            // Tool skills come from the chosen item's row; the build pseudo-tool and an
            // uncatalogued choice give an empty skill.
            var tools = toolNeeds.Values.Select(t =>
                {
                    // "build" (a hammer route) is no catalogued item
                    return new ToolNeed(t.Damage, t.MinTier, t.Candidates, t.Chosen,
                        t.Damage == "build" || !kb.TryGetItem(t.Chosen, out var chosen) ? "" : chosen.Skill);
                }).ToList();
            var stations = stationNeeds.Values.Select(s => new StationNeed(s.Station, s.Level, s.Extensions)).ToList();
            // Totals round up per item with the same epsilon as the step amounts.
            var requirements = requirementTotals.Select(r => new ItemAmount(r.Key, (int)Math.Min(Math.Ceiling(r.Value - 1e-9), int.MaxValue))).ToList();
            // A target is a scoped gap when it has no node, an unknown id or no route.
            bool scopedUnknown = asked.Any(t => { var node = resolver.Find("item:" + t.Item); return node == null || node.State == NodeState.UnknownId || node.State == NodeState.NoRoute; });
            bool anySolvable = roots.Any(r => r.Route != null);
            var unknownId = KnowledgeUnknown.None;
            KnowledgeStatus status;
            // No target has any route: NotInBase when some target is unknown or missing, else
            // NoSourceData. With a route but any gap, truncation or a nonzero PartialMask, the
            // plan is Partial: BudgetExceeded if truncated, PartialData when the mask is the only
            // issue, else NoSourceData.
            if (!anySolvable) { status = KnowledgeStatus.Unknown; unknownId = asked.Any(t => resolver.Find("item:" + t.Item)?.State == NodeState.UnknownId || resolver.Find("item:" + t.Item) == null) ? KnowledgeUnknown.NotInBase : KnowledgeUnknown.NoSourceData; }
            else if (scopedUnknown || resolver.Truncated || unknowns.Count > 0 || kb.Header.PartialMask != 0) { status = KnowledgeStatus.Partial; unknownId = resolver.Truncated ? KnowledgeUnknown.BudgetExceeded : unknowns.Count == 0 && kb.Header.PartialMask != 0 ? KnowledgeUnknown.PartialData : KnowledgeUnknown.NoSourceData; }
            else status = KnowledgeStatus.Known;
            return new ExpeditionPlan(status, unknownId, string.Join(",", asked.Select(t => t.Item)), asked, steps, requirements, tools, stations, bossNeeds, entrancePlaces, dungeonPlaces, biomes, peak, unknowns, resolver.Truncated);
        }

        /// <summary>
        /// Resolves one item with the given or default budget and returns the graph rooted at it;
        /// an invalid budget fails with 'budget' as the detail.
        /// </summary>
        public AcquisitionGraph HowToObtain(string item, KnowledgeBudget budget = null)
        {
            if (string.IsNullOrEmpty(item))
                return AcquisitionGraph.Failed(item ?? "", KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion, "");
            var limits = budget ?? KnowledgeBudget.Default;
            if (!limits.Valid)
                return AcquisitionGraph.Failed(item, KnowledgeStatus.Unknown, KnowledgeUnknown.InvalidQuestion, "budget");
            return ResolveAll(new[] { item }, limits).ToGraph(item);
        }

        /// <summary>Resolves the acquisition graph of the items: every node appears once in deterministic order,
        /// routes are finite, cycles short-circuit into gaps, budget cuts stay explicit, and routes are ranked by
        /// completeness, cost, kind, source and via. The tool search widens while a wider one could help.</summary>
        internal Resolver ResolveAll(IEnumerable<string> items, KnowledgeBudget limits)
        {
            // Each pass builds a fresh Resolver with a wider tool search: with
            // MaximumToolCandidates 2 the widths are 2, 4, then 6. It stops early once no
            // unsatisfied tool dependency had more candidates than the width used.
            var targets = items.ToList();
            Resolver resolver = null;
            int width = Math.Max(limits.MaximumToolCandidates, 1);
            for (int widening = 0; widening < MaximumReplans; widening++, width += Math.Max(limits.MaximumToolCandidates, 1))
            {
                resolver = new Resolver(this, limits, width);
                resolver.Run(targets);
                if (!resolver.WantsWiderToolSearch) break;
            }
            return resolver;
        }

        /// <summary>The extension pieces that raise a station to a level: each non-stacking extension once,
        /// cheapest first, then the cheapest stacking one for the rest. Empty when no extension is needed; null
        /// when the station is unknown or the level out of reach.</summary>
        internal List<KeyValuePair<string, int>> PlanExtensions(string station, int level)
        {
            // Level 4 needs 3 extensions: with non-stacking E1 and E2 and stacking S, the plan is
            // E1×1, E2×1, S×1, and without a stacking extension the same level gives null.
            var plan = new List<KeyValuePair<string, int>>();
            int missing = level - 1;
            if (missing <= 0) return plan;
            if (!kb.TryGetStation(station, out var definition)) return null;
            // A positive MaxLevel caps the level; zero or less means no cap.
            if (definition.MaxLevel > 0 && level > definition.MaxLevel) return null;
            var extensions = definition.Extensions.OrderBy(x => x.Resources.Sum(r => (long)r.Amount))
                .ThenBy(x => x.Piece, StringComparer.Ordinal).ToList();
            foreach (var extension in extensions.Where(x => !x.Stack))
            {
                if (missing == 0) break;
                plan.Add(new KeyValuePair<string, int>(extension.Piece, 1));
                missing--;
            }
            // Only the cheapest stacking extension fills the rest, as one entry carrying the
            // remaining count.
            if (missing > 0)
            {
                var stacking = extensions.FirstOrDefault(x => x.Stack);
                if (stacking == null) return null;
                plan.Add(new KeyValuePair<string, int>(stacking.Piece, missing));
            }
            return plan;
        }

        /// <summary>One route's dependency on a child node.</summary>
        private sealed class PlanEdge
        {
            internal PlanNode Child;
            internal RouteRequirement Req;
        }

        /// <summary>A node finalised by the planner: its dependency edges and the run count its share needs.</summary>
        private sealed class PlanNode
        {
            internal AcquisitionNode Node;
            internal AcquisitionRoute Route;
            /// <summary>
            /// Amount of the node's item or piece the plan needs, accumulated from all parents and
            /// root targets.
            /// </summary>
            internal double Need;
            /// <summary>
            /// Visits of the chosen route needed to produce Need, set in the reverse pass.
            /// </summary>
            internal int Runs;
            internal string Key = "";
            internal readonly List<PlanEdge> Edges = new List<PlanEdge>();
            /// <summary>
            /// Index of this node's step once emitted; stays -1 for a node without a route, which
            /// then adds no dependency to its parents.
            /// </summary>
            internal int Step = -1;
        }

        /// <summary>
        /// Accumulates one tool need across every plan edge with the same damage id.
        /// </summary>
        private sealed class ToolNeedBuilder
        {
            internal int MinTier;
            internal string Damage = "";
            internal string Chosen = "";
            internal readonly SortedSet<string> Candidates = new SortedSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Accumulates one station need: the highest level asked for and the extension pieces
        /// attached to it.
        /// </summary>
        private sealed class StationNeedBuilder
        {
            internal int Level;
            internal string Station = "";
            internal readonly SortedSet<string> Extensions = new SortedSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A candidate route before costing: its kind, source, places and requirement list as
        /// gathered from the base. BaseCost is the route's own cost; Solve adds dependency costs on
        /// top.
        /// </summary>
        internal sealed class Draft
        {
            internal RouteKind Kind;
            internal DangerLevel Danger;
            internal double BaseCost;
            /// <summary>
            /// Set when no place is known; such routes usually also carry a 5000 cost penalty,
            /// pushing them behind placed alternatives.
            /// </summary>
            internal bool NoKnownPlace;
            /// <summary>
            /// Marks a route taken inside a location; BuildPlan adds an Enter step for its first
            /// location.
            /// </summary>
            internal bool InLocation;
            internal string Source = "";
            internal string Via = "";
            internal readonly List<RouteRequirement> Requirements = new List<RouteRequirement>();
            internal List<PlaceHint> Hints = new List<PlaceHint>();
            internal List<string> Locations = new List<string>();
            internal List<string> Chain = new List<string>();
            /// <summary>
            /// Average units one run yields; the planner divides a node's need by it to get runs.
            /// </summary>
            internal double Yield = 1.0;
        }

        /// <summary>
        /// One resolution run: nodes expand breadth-first from the targets, Solve costs them and
        /// Publish writes ranked routes into Nodes. An instance is used once; Run must complete
        /// before Find, ToGraph or HasGaps give results.
        /// </summary>
        internal sealed class Resolver
        {
            private readonly KnowledgeEngine e;
            private readonly KnowledgeBudget b;
            private readonly int width;
            /// <summary>
            /// Work units spent against the budget; Truncated is set once they pass MaximumWork or
            /// a node is cut.
            /// </summary>
            internal int Work;
            internal bool Truncated;
            internal bool WantsWiderToolSearch { get; private set; }
            /// <summary>
            /// Entries by node key with an item: or piece: prefix; order keeps creation order and
            /// fixes the publish order, while queue holds entries still to expand.
            /// </summary>
            private readonly Dictionary<string, Entry> map = new Dictionary<string, Entry>(StringComparer.Ordinal);
            private readonly List<Entry> order = new List<Entry>();
            private readonly Queue<Entry> queue = new Queue<Entry>();

            internal readonly List<AcquisitionNode> Nodes = new List<AcquisitionNode>();
            internal readonly List<string> Cycles = new List<string>();

            internal Resolver(KnowledgeEngine engine, KnowledgeBudget budget, int toolWidth)
            { e = engine; b = budget; width = toolWidth; }

            private KnowledgeBase Kb => e.kb;
            /// <summary>
            /// Work still counts after the budget is passed; the false result makes draft builders
            /// stop adding routes.
            /// </summary>
            private bool Spend(int n = 1) { Work += n; if (Work > b.MaximumWork) { Truncated = true; return false; } return true; }
            private static string KeyOf(string id, NodeSubject subject) => (subject == NodeSubject.Item ? "item:" : "piece:") + id;
            internal AcquisitionNode Find(string key) => map.TryGetValue(key, out var entry) ? entry.Node : null;

            /// <summary>
            /// Targets enter at depth 0; expansion enqueues more nodes, so the loop drains the
            /// queue before costs are settled and routes published.
            /// </summary>
            internal void Run(IReadOnlyList<string> targets)
            {
                foreach (var item in targets) Enqueue(item, NodeSubject.Item, 0);
                while (queue.Count > 0) Expand(queue.Dequeue());
                Solve();
                Publish();
            }

            private Entry Enqueue(string id, NodeSubject subject, int depth)
            {
                // The same key always returns the first entry, so each node is expanded at most
                // once.
                string key = KeyOf(id, subject);
                if (map.TryGetValue(key, out var existing)) return existing;
                var entry = new Entry { Node = new AcquisitionNode(id, subject, NodeState.NoRoute), Depth = depth };
                // Over the node cap, depth limit or work limit, a node is cut. Up to twice the
                // node cap it is still recorded as BudgetCut and shows in the graph; past that it
                // is returned unrecorded, so no dependency on it can ever be satisfied.
                bool overId = order.Count >= b.MaximumNodes || depth > b.MaximumDepth || Work > b.MaximumWork;
                if (overId && order.Count >= b.MaximumNodes * 2)
                { Truncated = true; entry.Node.State = NodeState.BudgetCut; return entry; }
                map[key] = entry; order.Add(entry);
                if (overId) { Truncated = true; entry.Node.State = NodeState.BudgetCut; return entry; }
                queue.Enqueue(entry);
                return entry;
            }

            private void Expand(Entry entry)
            {
                // An id without drafts becomes UnknownId with no routes. Each draft becomes a
                // RouteWork whose requirements link to child nodes one level deeper.
                entry.Expanded = true;
                var node = entry.Node;
                var drafts = node.Subject == NodeSubject.Item ? ItemDrafts(node.Id) : PieceDrafts(node.Id);
                if (drafts == null)
                { node.State = NodeState.UnknownId; return; }
                foreach (var draft in drafts)
                {
                    var work = new RouteWork { D = draft, Owner = entry };
                    foreach (var req in draft.Requirements) Link(work, req, entry.Depth);
                    entry.Routes.Add(work);
                }
            }

            /// <summary>
            /// Every dependency raises Pending, impossible ones included, so a route with an
            /// impossible dependency never reaches zero and never completes. Others register with
            /// each key's recorded entry so Solve can notify the route when that entry settles.
            /// </summary>
            private void AddDep(RouteWork work, RouteRequirement req, string[] keys, bool or, double weight, bool impossible)
            {
                var dep = new Dep { Req = req, Keys = keys, Or = or, Weight = weight, Impossible = impossible };
                work.Deps.Add(dep);
                work.Layout.Add(new KeyValuePair<RouteRequirement, Dep>(req, dep));
                work.Pending++;
                if (impossible) return;
                foreach (var key in keys)
                    if (map.TryGetValue(key, out var owner)) owner.Dependents.Add(new KeyValuePair<RouteWork, Dep>(work, dep));
            }

            private void LinkNode(RouteWork work, RouteRequirement req, string id, NodeSubject subject, double weight, int depth)
            {
                // An empty or '?' id cannot be resolved and becomes an impossible dependency.
                if (id.Length == 0 || id == "?")
                { AddDep(work, req, new string[0], false, weight, true); return; }
                Enqueue(id, subject, depth + 1);
                AddDep(work, req, new[] { KeyOf(id, subject) }, false, weight, false);
            }

            private void Link(RouteWork work, RouteRequirement req, int depth)
            {
                // Weights scale how much a child's cost adds to the route: the full quantity cost
                // for items and offerings, 0.3 of it for fuel, 0.25 for builds and stations, 0.35
                // for tools.
                switch (req.Kind)
                {
                    case RequirementKind.Item: LinkNode(work, req, req.Id, NodeSubject.Item, RouteCosts.Quantity(req.Amount), depth); break;
                    case RequirementKind.Fuel: LinkNode(work, req, req.Id, NodeSubject.Item, 0.3 * RouteCosts.Quantity(req.Amount), depth); break;
                    case RequirementKind.Offering: LinkNode(work, req, req.Id, NodeSubject.Item, RouteCosts.Quantity(req.Amount), depth); break;
                    case RequirementKind.Build: LinkNode(work, req, req.Id, NodeSubject.Piece, 0.25, depth); break;
                    case RequirementKind.Tool:
                    case RequirementKind.BuildTool:
                        // A tool is an OR over its first width candidates, satisfied by whichever
                        // candidate settles first; with no candidates it is impossible.
                        var candidates = req.Candidates.Take(width).ToList();
                        if (candidates.Count == 0)
                        { AddDep(work, req, new string[0], true, 0.35, true); break; }
                        foreach (var candidate in candidates) Enqueue(candidate, NodeSubject.Item, depth + 1);
                        AddDep(work, req, candidates.Select(candidate => KeyOf(candidate, NodeSubject.Item)).ToArray(), true, 0.35, false);
                        break;
                    case RequirementKind.Station:
                        LinkNode(work, req, req.Id, NodeSubject.Piece, 0.25, depth);
                        // A station above level 1 also depends on its planned extensions, each
                        // weighted 0.25 × its count capped at 4; an unreachable level adds one
                        // impossible extension dependency.
                        if (req.Level > 1)
                        {
                            var extensions = e.PlanExtensions(req.Id, req.Level);
                            if (extensions == null)
                            { AddDep(work, new RouteRequirement(RequirementKind.StationExtension, req.Id, 0, req.Level, null, false, false, ""), new string[0], false, 0.25, true); }
                            else foreach (var extension in extensions)
                                LinkNode(work, new RouteRequirement(RequirementKind.StationExtension, extension.Key, extension.Value, req.Level, null, false, false, ""),
                                    extension.Key, NodeSubject.Piece, 0.25 * Math.Min(extension.Value, 4), depth);
                        }
                        break;
                    default:
                        // Other kinds, such as GlobalKey, Currency, Location and DoorKey, stay in
                        // Layout without a dependency, so they never delay completion.
                        work.Layout.Add(new KeyValuePair<RouteRequirement, Dep>(req, null));
                        break;
                }
            }

            /// <summary>Dijkstra over the route graph: a node settles at its cheapest complete route, ties broken
            /// by node key.</summary>
            private void Solve()
            {
                // The ready set orders by cost, then by key, so its minimum is the next node to
                // settle and ties resolve the same way on every run.
                var ready = new SortedSet<KeyValuePair<double, string>>(Comparer<KeyValuePair<double, string>>.Create((x, y) =>
                {
                    int cost = x.Key.CompareTo(y.Key);
                    return cost != 0 ? cost : string.CompareOrdinal(x.Value, y.Value);
                }));
                // Lowers a node's tentative cost by replacing its pair in the ready set; settled
                // nodes and offers that are not lower are ignored.
                void Offer(Entry owner, double cost)
                {
                    if (owner.Done || cost >= owner.Tentative) return;
                    if (!double.IsPositiveInfinity(owner.Tentative)) ready.Remove(new KeyValuePair<double, string>(owner.Tentative, owner.Node.Key));
                    owner.Tentative = cost; ready.Add(new KeyValuePair<double, string>(cost, owner.Node.Key));
                }
                // Routes without dependencies start at their base cost.
                foreach (var owner in order)
                    foreach (var route in owner.Routes)
                        if (route.Pending == 0) { route.Cost = route.D.BaseCost; Offer(owner, route.Cost); }
                while (ready.Count > 0)
                {
                    var first = ready.Min; ready.Remove(first);
                    // A popped node is final at this cost; each route waiting on it is told once
                    // per dependency.
                    var owner = map[first.Value]; owner.Done = true; owner.Node.Cost = first.Key;
                    foreach (var edge in owner.Dependents)
                    {
                        var route = edge.Key; var dep = edge.Value;
                        // An OR dependency already satisfied by an earlier, cheaper candidate is
                        // skipped, so it keeps the first tool that settled.
                        if (dep.Satisfied || dep.Impossible) continue;
                        dep.Satisfied = true; dep.Cost = first.Key; dep.Chosen = owner.Node.Id;
                        route.Pending--; route.Sum += dep.Weight * first.Key;
                        if (first.Key > route.MaxChild) route.MaxChild = first.Key;
                        // A route completes when its last dependency settles. Its cost is base
                        // plus weighted child costs, but at least the dearest child plus 0.01, so
                        // a parent never settles at or below a child: base 2 with children 4
                        // (weight 1) and 6 (weight 0.35) gives 2 + 4 + 2.1 = 8.1, above 6.01.
                        if (route.Pending == 0) { route.Cost = Math.Max(route.D.BaseCost + route.Sum, route.MaxChild + 0.01); Offer(route.Owner, route.Cost); }
                    }
                }
            }

            /// <summary>
            /// Turns each RouteWork into an AcquisitionRoute in creation order; unknown and
            /// budget-cut nodes are published without routes.
            /// </summary>
            private void Publish()
            {
                foreach (var entry in order)
                {
                    var node = entry.Node;
                    if (node.State == NodeState.UnknownId || node.State == NodeState.BudgetCut) { Nodes.Add(node); continue; }
                    var valid = new List<AcquisitionRoute>();
                    foreach (var work in entry.Routes)
                    {
                        var stored = new List<RouteRequirement>(work.Layout.Count);
                        double cost = work.D.BaseCost; bool complete = work.Pending == 0;
                        foreach (var pair in work.Layout)
                        {
                            var req = pair.Key; var dep = pair.Value;
                            if (dep == null) { stored.Add(req); continue; }
                            bool cyclic = false, unresolved = false;
                            if (dep.Satisfied) cost += dep.Weight * dep.Cost;
                            else
                            {
                                // Each unmet dependency adds 1000, so incomplete routes rank by
                                // how many dependencies they miss. It is cyclic when it is not
                                // impossible and points at a node that has routes; otherwise it is
                                // unresolved.
                                cost += 1000;
                                var children = dep.Keys.Select(key => map.TryGetValue(key, out var c) ? c : null)
                                    .Where(c => c != null && c.Node.State != NodeState.UnknownId && c.Node.State != NodeState.BudgetCut && c.Routes.Count > 0).ToList();
                                cyclic = !dep.Impossible && children.Count > 0;
                                unresolved = !cyclic;
                            }
                            // The chosen candidate id is stored only for satisfied OR
                            // dependencies, that is tools.
                            stored.Add(new RouteRequirement(req.Kind, req.Id, req.Amount, req.Level, req.Candidates, cyclic, unresolved,
                                dep.Satisfied && dep.Or ? dep.Chosen : ""));
                        }
                        // A complete route reports Solve's cost, which includes the
                        // child-plus-0.01 floor.
                        if (complete) cost = work.Cost;
                        valid.Add(new AcquisitionRoute(work.D.Kind, work.D.Source, work.D.Via, stored, work.D.Hints, work.D.Locations,
                            work.D.Chain, work.D.Danger, work.D.Yield, cost, complete, work.D.NoKnownPlace, work.D.InLocation));
                    }
                    // Complete routes first, then cost, kind, source and via; only
                    // MaximumRoutesPerNode are kept, and the rest are counted in OmittedRoutes.
                    var ranked = valid.OrderByDescending(r => r.Complete).ThenBy(r => r.Cost).ThenBy(r => (int)r.Kind)
                        .ThenBy(r => r.Source, StringComparer.Ordinal).ThenBy(r => r.Via, StringComparer.Ordinal).ToList();
                    node.OmittedRoutes = Math.Max(0, ranked.Count - b.MaximumRoutesPerNode);
                    var bounded = ranked.Take(b.MaximumRoutesPerNode).ToList();
                    for (int i = 0; i < bounded.Count; i++) bounded[i].Rank = i;
                    node.Routes = Ro.List(bounded);
                    // Routed when the top route is complete, Partial when only incomplete routes
                    // exist, NoRoute when none do.
                    node.State = bounded.Count == 0 ? NodeState.NoRoute : bounded[0].Complete ? NodeState.Routed : NodeState.Partial;
                    node.Cost = bounded.Count == 0 ? double.PositiveInfinity : bounded[0].Cost;
                    Nodes.Add(node);
                }
                CollectCycles();
                // Asks ResolveAll for a wider pass when an unsatisfied tool dependency was cut
                // below its full candidate list.
                foreach (var entry in order)
                    foreach (var work in entry.Routes)
                        foreach (var dep in work.Deps)
                            if (dep.Or && !dep.Satisfied && !dep.Impossible && dep.Req.Candidates.Count > width)
                                WantsWiderToolSearch = true;
            }

            /// <summary>
            /// For every incomplete route, each unmet dependency key whose node can reach back to
            /// the route's owner is recorded as 'owner -&gt; key', unique and sorted.
            /// </summary>
            private void CollectCycles()
            {
                var found = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var entry in order)
                    foreach (var work in entry.Routes)
                    {
                        if (work.Pending == 0) continue;
                        foreach (var dep in work.Deps)
                        {
                            if (dep.Satisfied || dep.Impossible) continue;
                            foreach (var key in dep.Keys)
                            {
                                if (!map.TryGetValue(key, out var from) || !Reaches(from, entry)) continue;
                                found.Add(entry.Node.Key + " -> " + key);
                            }
                        }
                    }
                foreach (var item in found) Cycles.Add(item);
            }

            /// <summary>
            /// Depth-first search over the dependency keys of every route, chosen or not; seen
            /// stops revisits, so it ends on cyclic graphs.
            /// </summary>
            private bool Reaches(Entry from, Entry target)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal) { from.Node.Key };
                var stack = new Stack<Entry>();
                stack.Push(from);
                while (stack.Count > 0)
                {
                    var current = stack.Pop();
                    if (ReferenceEquals(current, target)) return true;
                    foreach (var work in current.Routes)
                        foreach (var dep in work.Deps)
                            foreach (var key in dep.Keys)
                                if (map.TryGetValue(key, out var child) && seen.Add(key)) stack.Push(child);
                }
                return false;
            }

            private List<KnowledgeEngine.Draft> ItemDrafts(string item)
            {
                // An id with no catalogue row and no route of any kind is unknown; a known item without routes
                // keeps an empty draft list.
                var drafts = new List<KnowledgeEngine.Draft>();
                bool known = Kb.TryGetItem(item, out _);
                // The route gatherers run in a fixed order; each appends to drafts and may stop
                // early when Spend fails.
                Pickables(item, drafts); LocationPickups(item, drafts); Harvests(item, drafts);
                Creatures(item, drafts); Crafts(item, drafts); Converts(item, drafts); Loot(item, drafts);
                Trades(item, drafts);
                if (drafts.Count == 0 && !known) return null;
                // A route inside locations that share one entrance key also needs that key.
                foreach (var draft in drafts)
                {
                    // A door key is added only when every location of the draft has entrance-key
                    // data and all its hints are location hints.
                    var doorKey = e.DoorKeyRequirement(draft.Locations, draft.Hints);
                    if (doorKey != null) draft.Requirements.Add(doorKey);
                }
                return drafts;
            }

            private void Pickables(string item, List<KnowledgeEngine.Draft> list)
            {
                // At most eight pickables, by id. Yield sums average amount times chance over the
                // pickable's rows for this item; hints are up to six vegetation hints plus up to
                // three location hints.
                foreach (var entity in Kb.PickablesOf(item).OrderBy(x => x.Id, StringComparer.Ordinal).Take(8))
                {
                    if (!Spend()) return;
                    double amount = entity.Yields.Where(y => y.Item == item).Sum(y => KnowledgeEngine.Average(y.Min, y.Max) * y.Chance);
                    var hints = KnowledgeEngine.Top(Kb.VegetationOf(entity.Id).Select(KnowledgeEngine.HintOf), 6);
                    var parts = e.LocationsWithPart(p => p.Kind == KbPartKind.Resource || p.Kind == KbPartKind.Pickable || p.Kind == KbPartKind.PickableItem, Kb.PartsReferencing(entity.Id), 12);
                    hints.AddRange(e.LocationHints(parts, 3));
                    bool none = hints.Count == 0;
                    // Cost is 2 plus the tier cost of the lowest covered biome, plus 5000 when no
                    // place is known.
                    list.Add(new KnowledgeEngine.Draft { Kind = RouteKind.Pickable, Source = entity.Id, Yield = amount, Hints = hints, Locations = parts,
                        NoKnownPlace = none, BaseCost = 2 + RouteCosts.TierCost(e.TierOf(hints)) + (none ? 5000 : 0) });
                }
            }

            /// <summary>A location's own pickup parts holding the item.</summary>
            private void LocationPickups(string item, List<KnowledgeEngine.Draft> list)
            {
                // All pickup parts holding the item form one draft, sourced from the first by part
                // id. Yield is the best single part, with amounts below 1 read as 1 and a zero
                // chance as certain: 2..4 at chance 0.5 gives 1.5.
                var rows = Kb.PartsReferencing(item).Where(p => p.Kind == KbPartKind.Pickable || p.Kind == KbPartKind.PickableItem)
                    .OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
                // Work for all rows is spent at once; a failed spend drops the draft.
                if (rows.Count == 0 || !Spend(rows.Count)) return;
                var places = rows.Select(p => p.Location).Distinct().OrderBy(x => x, StringComparer.Ordinal).Take(24).ToList();
                bool dungeon = places.Any(l => Kb.TryGetLocation(l, out var loc) && loc.IsDungeon);
                double yield = rows.Max(p => KnowledgeEngine.Average(Math.Max(p.AmountMin, 1), Math.Max(p.AmountMax, 1)) * (p.Chance > 0 ? p.Chance : 1));
                // Base cost 8, or 14 when any location is a dungeon, plus the tier cost.
                list.Add(new KnowledgeEngine.Draft { Kind = RouteKind.LocationPickup, InLocation = true, Source = rows[0].Id,
                    Locations = places, Hints = e.LocationHints(places), Danger = e.LocationDanger(places), Yield = yield,
                    BaseCost = (dungeon ? 14 : 8) + RouteCosts.TierCost(e.TierOf(e.LocationHints(places))) });
            }

            private void Harvests(string item, List<KnowledgeEngine.Draft> list)
            {
                var alternatives = new List<KnowledgeEngine.Draft>();
                var seenRoute = new HashSet<string>(StringComparer.Ordinal);
                // Droppers with placed chains come first, then lower tool tier, higher table yield
                // and id; at most MaximumTargets of them are tried.
                var sources = Kb.DestructiblesDropping(item)
                    .OrderByDescending(x => e.PlacedChains(x).Count > 0).ThenBy(x => x.MinToolTier).ThenByDescending(x => KnowledgeEngine.TableYield(x.Drops, item))
                    .ThenBy(x => x.Id, StringComparer.Ordinal).Take(MaximumTargets);
                foreach (var dropper in sources)
                    foreach (var chain in e.HarvestChains(dropper))
                    {
                        // When work runs out, drafts made so far are kept as they are, unsorted
                        // and uncapped.
                        if (!Spend()) { list.AddRange(alternatives); return; }
                        var hit = chain[0];
                        // A root and dropper pair appears once even when several chains connect
                        // them.
                        if (!seenRoute.Add(hit.Id + ">" + dropper.Id)) continue;
                        e.ToolFor(chain, out var damage, out var tier, out var candidates, out bool noTool);
                        var draft = new KnowledgeEngine.Draft { Kind = RouteKind.Harvest, Source = hit.Id, Via = dropper.Id, Chain = chain.Select(d => d.Id).ToList(),
                            Yield = KnowledgeEngine.TableYield(dropper.Drops, item) };
                        if (!noTool) draft.Requirements.Add(new RouteRequirement(RequirementKind.Tool, string.Join("/", damage), 1, tier, candidates, false, false, ""));
                        draft.Hints = KnowledgeEngine.Top(Kb.VegetationOf(hit.Id).Select(KnowledgeEngine.HintOf), 6);
                        draft.Locations = e.LocationsWithPart(p => p.Kind == KbPartKind.Resource, Kb.PartsReferencing(hit.Id), 12);
                        draft.Hints.AddRange(e.LocationHints(draft.Locations, 3));
                        draft.NoKnownPlace = draft.Hints.Count == 0;
                        // Tool tier 2 on a two-layer chain with tier cost T gives 4 + 3 + T + 1 =
                        // 8 + T.
                        draft.BaseCost = 4 + 1.5 * tier + RouteCosts.TierCost(e.TierOf(draft.Hints)) +
                            (draft.NoKnownPlace ? 5000 : 0) + (chain.Count - 1);
                        alternatives.Add(draft);
                    }
                // Only the eight cheapest harvest routes are kept.
                list.AddRange(alternatives.OrderBy(x => x.BaseCost).ThenBy(x => x.Source, StringComparer.Ordinal).ThenBy(x => x.Via, StringComparer.Ordinal).Take(8));
            }

            private void Creatures(string item, List<KnowledgeEngine.Draft> list)
            {
                // Up to twelve droppers, safest first, then most items per kill, then id.
                foreach (var creature in Kb.CreaturesDropping(item)
                    .OrderBy(x => (int)e.CreatureDanger(x.Id)).ThenByDescending(x => x.Drops.Where(d => d.Item == item).Sum(d => KnowledgeEngine.Average(d.Min, d.Max) * d.Chance)).ThenBy(x => x.Id, StringComparer.Ordinal).Take(12))
                {
                    if (!Spend()) return;
                    // Hunt cost: 0.5 items per kill gives 3 × (2 − 1) = 3, one or more per kill
                    // gives 0, and 0.05 or less would give 57, capped at 30.
                    double amount = creature.Drops.Where(d => d.Item == item).Sum(d => KnowledgeEngine.Average(d.Min, d.Max) * d.Chance);
                    // The fewer items a kill yields, the more kills a visit takes; capped.
                    double huntCost = Math.Min(30, Math.Max(0, 3 * (1 / Math.Max(amount, 0.05) - 1)));
                    DangerLevel danger = e.CreatureDanger(creature.Id);
                    if (!creature.IsBoss)
                    {
                        var hints = e.CreatureHints(creature.Id, out var places, out bool noPlace);
                        // A non-boss route counts as inside locations only when it has locations
                        // and no natural spawn hint.
                        var draft = new KnowledgeEngine.Draft { Kind = RouteKind.CreatureDrop, Source = creature.Id, Hints = hints, Locations = places,
                            Danger = danger, Yield = amount, NoKnownPlace = noPlace,
                            InLocation = places.Count > 0 && hints.All(h => h.Kind != "spawn"),
                            BaseCost = 5 + RouteCosts.Danger(danger) + RouteCosts.TierCost(e.TierOf(hints)) + huntCost + (noPlace ? 5000 : 0) };
                        // A global-key gate is required only when all spawns of the creature share
                        // one non-empty key; mixed keys add nothing.
                        var gateKeys = Kb.SpawnsOf(creature.Id).Select(s => s.RequiredGlobalKey).Distinct(StringComparer.Ordinal).ToList();
                        if (gateKeys.Count == 1 && gateKeys[0].Length > 0)
                            draft.Requirements.Add(new RouteRequirement(RequirementKind.GlobalKey, gateKeys[0], 1, 0, null, false, false, ""));
                        list.Add(draft);
                        continue;
                    }
                    // A boss route needs the altar's offering and leads to the altar's location. A boss without
                    // a known altar keeps an unresolved offering.
                    var altars = Kb.AltarsOf(creature.Id).Where(a => a.SummonsBoss).OrderBy(a => a.Id, StringComparer.Ordinal).Take(3).ToList();
                    // A boss with no summoning altar keeps one draft with a '?' offering, which
                    // Link makes impossible, so the route stays incomplete.
                    if (altars.Count == 0)
                    {
                        var unknown = new KnowledgeEngine.Draft { Kind = RouteKind.BossDrop, InLocation = true, Source = creature.Id,
                            Danger = danger, Yield = amount, NoKnownPlace = true, BaseCost = 40 + RouteCosts.Danger(danger) + huntCost };
                        unknown.Requirements.Add(new RouteRequirement(RequirementKind.Offering, "?", 0, 0, null, false, true, ""));
                        list.Add(unknown);
                    }
                    foreach (var altar in altars)
                    {
                        var locations = e.AltarLocations(altar);
                        // A known altar location becomes a location requirement; none leaves an unknown place.
                        var draft = new KnowledgeEngine.Draft { Kind = RouteKind.BossDrop, InLocation = true, Source = creature.Id,
                            Via = altar.Id, Locations = locations, Hints = e.LocationHints(locations), Danger = danger, Yield = amount,
                            NoKnownPlace = locations.Count == 0, BaseCost = 40 + RouteCosts.Danger(danger) + huntCost + (locations.Count == 0 ? 5000 : 0) };
                        // The offering asks altar.BossItems of the boss item; a location
                        // requirement names the first altar location and carries all of them as
                        // candidates.
                        draft.Requirements.Add(new RouteRequirement(RequirementKind.Offering, altar.BossItem, altar.BossItems, 0, null, false, false, ""));
                        if (locations.Count > 0)
                            draft.Requirements.Add(new RouteRequirement(RequirementKind.Location, locations[0], 1, 0, locations, false, false, ""));
                        list.Add(draft);
                    }
                }
            }

            private void Crafts(string item, List<KnowledgeEngine.Draft> list)
            {
                // At most eight recipes, by id.
                foreach (var recipe in Kb.RecipesFor(item).OrderBy(x => x.Id, StringComparer.Ordinal).Take(8))
                {
                    if (!Spend()) return;
                    // A recipe that takes only one of its ingredients has a branch per ingredient, each with its
                    // own extra yield.
                    var branches = recipe.OnlyOneIngredient && recipe.Ingredients.Count > 0
                        ? recipe.Ingredients.Select(i => (require: new List<KbIngredient> { new KbIngredient(i.Item, i.Amount, 0, 0) }, extra: i.ExtraAmountOnlyOne)).ToList()
                        : new List<(List<KbIngredient> require, int extra)> { (recipe.Ingredients.ToList(), 0) };
                    foreach (var branch in branches)
                    {
                    var optional = branch.require;
                    int exact = branch.extra;
                    var draft = new KnowledgeEngine.Draft { Kind = RouteKind.Craft, Source = recipe.Id, Via = recipe.Station,
                        Yield = recipe.Amount + exact, BaseCost = 2 };
                    // The station level is at least 1, so a recipe with level 0 still needs the
                    // station built.
                    if (recipe.Station.Length > 0) draft.Requirements.Add(new RouteRequirement(RequirementKind.Station, recipe.Station, 1, Math.Max(recipe.MinStationLevel, 1), null, false, false, ""));
                    // Ingredients are listed by item id, which fixes the requirement order.
                    foreach (var ingredient in optional.OrderBy(x => x.Item, StringComparer.Ordinal))
                        draft.Requirements.Add(new RouteRequirement(RequirementKind.Item, ingredient.Item, ingredient.Amount, 0, null, false, false, ""));
                    list.Add(draft);
                    }
                }
            }

            private void Converts(string item, List<KnowledgeEngine.Draft> list)
            {
                // A conversion needs its device built, its input, and its fuel when it burns any.
                foreach (var conversion in Kb.ConversionsFor(item).OrderBy(x => x.Id, StringComparer.Ordinal).Take(8))
                {
                    if (!Spend()) return;
                    // Yield is at least one product; base cost 3.
                    var draft = new KnowledgeEngine.Draft { Kind = RouteKind.Convert, Source = conversion.Id,
                        Via = conversion.Device, Yield = Math.Max(conversion.ProducedAmount, 1), BaseCost = 3 };
                    draft.Requirements.Add(new RouteRequirement(RequirementKind.Build, conversion.Device, 1, 0, null, false, false, ""));
                    if (conversion.Input.Length > 0) draft.Requirements.Add(new RouteRequirement(RequirementKind.Item, conversion.Input, Math.Max(conversion.InputAmount, 1), 0, null, false, false, ""));
                    // 0.5 fuel per product over 3 products needs ceil(1.5) = 2, and never less
                    // than 1.
                    if (conversion.UsesFuel) // fuel per product, rounded up
                        draft.Requirements.Add(new RouteRequirement(RequirementKind.Fuel, conversion.FuelItem, Math.Max(1, (int)Math.Ceiling(conversion.FuelPerProduct * Math.Max(conversion.ProducedAmount, 1))), 0, null, false, false, ""));
                    // A biome-bound device adds a device hint covering the whole biome.
                    if (conversion.Biomes != KbBiome.None)
                        draft.Hints.Add(new PlaceHint("device", conversion.Device, conversion.Biomes, KbBiomeArea.Everything, -1000, 1000, 0, 0, true, true, "", null, 1, false));
                    list.Add(draft);
                }
            }

            private void Loot(string item, List<KnowledgeEngine.Draft> list)
            {
                // Loot tables placed in locations by containers or loot spawners.
                int drafted = 0;
                // Up to eight loot tables, by yield then id, each placed through containers or
                // loot spawners referencing its prefab.
                foreach (var table in Kb.LootWith(item).OrderByDescending(x => KnowledgeEngine.TableYield(x.Table, item)).ThenBy(x => x.Id, StringComparer.Ordinal).Take(8))
                {
                    if (!Spend()) return;
                    double amount = KnowledgeEngine.TableYield(table.Table, item);
                    var places = e.LocationsWithPart(p => p.Kind == KbPartKind.Container || p.Kind == KbPartKind.LootSpawner, Kb.PartsReferencing(table.Prefab), MaximumTargets);
                    bool dungeon = places.Any(x => { Kb.TryGetLocation(x, out var l); return l != null && l.IsDungeon; });
                    // Cost is 20, plus 8 in a dungeon, plus the scarcity term capped at 15, plus
                    // the tier cost; a yield of 0.25 adds 3 × 3 = 9.
                    list.Add(new KnowledgeEngine.Draft { Kind = RouteKind.LocationLoot, InLocation = true, Source = table.Id,
                        Locations = places, Hints = e.LocationHints(places), Danger = e.LocationDanger(places), Yield = amount,
                        NoKnownPlace = places.Count == 0,
                        BaseCost = 20 + (dungeon ? 8 : 0) + Math.Min(15, Math.Max(0, 3 * (1 / Math.Max(amount, 0.05) - 1))) + RouteCosts.TierCost(e.TierOf(e.LocationHints(places))) +
                            (places.Count == 0 ? 5000 : 0) });
                    drafted++;
                }
                // Location parts whose own loot holds the item.
                var containers = Kb.PartsLootingItem(item).OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
                // All location parts whose own loot holds the item become one more draft, spending
                // their count at once; its yield is the best single part.
                if (containers.Count > 0 && Spend(containers.Count))
                {
                    var places = containers.Select(p => p.Location).Distinct().OrderBy(x => x, StringComparer.Ordinal).Take(24).ToList();
                    bool dungeon = places.Any(x => { Kb.TryGetLocation(x, out var l); return l != null && l.IsDungeon; });
                    double amount = containers.Max(p => KnowledgeEngine.TableYield(p.Loot, item));
                    list.Add(new KnowledgeEngine.Draft { Kind = RouteKind.LocationLoot, InLocation = true, Source = containers[0].Id, Via = "containers",
                        Locations = places, Hints = e.LocationHints(places), Danger = e.LocationDanger(places), Yield = amount,
                        BaseCost = 20 + (dungeon ? 8 : 0) + Math.Min(15, Math.Max(0, 3 * (1 / Math.Max(amount, 0.05) - 1))) + RouteCosts.TierCost(e.TierOf(e.LocationHints(places))) });
                    drafted++;
                }
            }

            /// <summary>A trader selling the item: the price is a currency requirement, and the trader's
            /// locations are the place.</summary>
            private void Trades(string item, List<KnowledgeEngine.Draft> list)
            {
                // Up to four trades, by id; the price is a Currency requirement, which Link keeps
                // without a dependency.
                foreach (var trade in Kb.TradesFor(item).OrderBy(x => x.Id, StringComparer.Ordinal).Take(4))
                {
                    if (!Spend()) return;
                    var places = e.LocationsWithPart(p => p.Kind == KbPartKind.Trader, Kb.PartsReferencing(trade.Trader)).Take(8).ToList();
                    // Price 250 costs 12 + 2.5 = 14.5; no known trader location adds 5000.
                    var draft = new KnowledgeEngine.Draft { Kind = RouteKind.Trade, InLocation = true, Source = trade.Id,
                        Via = trade.Trader, Locations = places, Hints = e.LocationHints(places), Yield = Math.Max(trade.Stack, 1),
                        NoKnownPlace = places.Count == 0, BaseCost = 12 + trade.Price / 100.0 + (places.Count == 0 ? 5000 : 0) };
                    draft.Requirements.Add(new RouteRequirement(RequirementKind.Currency, "", trade.Price, 0, null, false, false, ""));
                    if (trade.RequiredGlobalKey.Length > 0) draft.Requirements.Add(new RouteRequirement(RequirementKind.GlobalKey, trade.RequiredGlobalKey, 1, 0, null, false, false, ""));
                    list.Add(draft);
                }
            }

            /// <summary>
            /// A piece id can be a piece, a station or a station extension; a piece with no
            /// resources borrows the station row's build resources.
            /// </summary>
            private List<KnowledgeEngine.Draft> PieceDrafts(string id)
            {
                bool inPieces = Kb.TryGetPiece(id, out var piece);
                bool inStations = Kb.TryGetStation(id, out var stationProduct);
                bool inExtensions = e.extensionRows.TryGetValue(id, out var extension);
                if (!inPieces && !inStations && !inExtensions) return null;
                var resources = inPieces ? piece.Resources : inStations ? stationProduct.BuildResources : extension.Resources;
                if (inPieces && piece.Resources.Count == 0 && inStations && stationProduct.BuildResources.Count > 0) resources = stationProduct.BuildResources;
                // Build station preference: the piece's own, then the station row's, then the
                // extension's.
                string station = inPieces && piece.Station.Length > 0 ? piece.Station : inStations && stationProduct.BuildStation.Length > 0 ? stationProduct.BuildStation : inExtensions ? extension.BuildStation : "";
                var tables = inPieces ? piece.Tables : Ro.List<string>(null);
                Spend(2);
                var draft = new KnowledgeEngine.Draft { Kind = RouteKind.Build, Source = id, Via = station, Yield = 1, BaseCost = 3 };
                // A station equal to the piece itself adds no station requirement, so a station
                // does not depend on itself.
                if (station.Length > 0 && station != id) draft.Requirements.Add(new RouteRequirement(RequirementKind.Station, station, 1, 1, null, false, false, ""));
                if (tables.Count > 0)
                {
                    // Only tables with catalogued build tools add a build-tool requirement.
                    var tools = tables.SelectMany(t => e.buildToolsByTable.TryGetValue(t, out var rows) ? rows : (IEnumerable<KbItem>)new List<KbItem>()).Select(i => i.Id).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
                    if (tools.Count > 0) draft.Requirements.Add(new RouteRequirement(RequirementKind.BuildTool, "build", 1, 0, tools, false, false, ""));
                }
                foreach (var ingredient in resources.OrderBy(x => x.Item, StringComparer.Ordinal))
                    if (ingredient.Amount > 0) draft.Requirements.Add(new RouteRequirement(RequirementKind.Item, ingredient.Item, ingredient.Amount, 0, null, false, false, ""));
                if (inPieces && piece.OnlyInBiomes != KbBiome.None)
                    draft.Hints.Add(new PlaceHint("build", id, piece.OnlyInBiomes, KbBiomeArea.Everything, -1000, 1000, 0, 0, true, true, "", null, 1, false));
                return new List<KnowledgeEngine.Draft> { draft };
            }

            /// <summary>
            /// A missing or unknown root is NotInBase; NoRoute is PartialData when PartialMask is
            /// nonzero, else NoSourceData; a cut root is Partial with BudgetExceeded. Otherwise it
            /// is Known only when routed with no gaps, no truncation and a zero mask.
            /// </summary>
            internal AcquisitionGraph ToGraph(string root)
            {
                var start = Find("item:" + root);
                bool profiled = Kb.Header.PartialMask != 0;
                if (start == null || start.State == NodeState.UnknownId)
                    return new AcquisitionGraph(root, Nodes.ToList(), Truncated, Work, Cycles, KnowledgeStatus.Unknown, KnowledgeUnknown.NotInBase, root);
                if (start.State == NodeState.NoRoute)
                    return new AcquisitionGraph(root, Nodes.ToList(), Truncated, Work, Cycles, KnowledgeStatus.Unknown, profiled ? KnowledgeUnknown.PartialData : KnowledgeUnknown.NoSourceData, root);
                if (start.State == NodeState.BudgetCut)
                    return new AcquisitionGraph(root, Nodes.ToList(), true, Work, Cycles, KnowledgeStatus.Partial, KnowledgeUnknown.BudgetExceeded, root);
                bool gaps = HasGaps(start);
                bool known = start.State == NodeState.Routed && !gaps && !Truncated && !profiled;
                var unknown = Truncated ? KnowledgeUnknown.BudgetExceeded : gaps || start.State != NodeState.Routed ? KnowledgeUnknown.NoSourceData : profiled ? KnowledgeUnknown.PartialData : KnowledgeUnknown.None;
                return new AcquisitionGraph(root, Nodes.ToList(), Truncated, Work, Cycles, known ? KnowledgeStatus.Known : KnowledgeStatus.Partial, unknown, root);
            }

            /// <summary>
            /// Breadth-first walk along each node's best route; a non-routed node, an incomplete
            /// best route, a cyclic or unresolved requirement, a missing chosen tool or a missing
            /// child is a gap.
            /// </summary>
            internal bool HasGaps(AcquisitionNode start)
            {
                var reachable = new HashSet<string>(StringComparer.Ordinal);
                var queue = new Queue<AcquisitionNode>();
                queue.Enqueue(start); reachable.Add(start.Key);
                while (queue.Count > 0)
                {
                    var node = queue.Dequeue();
                    if (node.State != NodeState.Routed) return true;
                    var best = node.Best;
                    if (best == null || !best.Complete) return true;
                    foreach (var req in best.Requirements)
                    {
                        if (req.Cyclic || req.Unresolved) return true;
                        // Tools are followed through their chosen candidate; requirements without
                        // a node are skipped.
                        string id = req.Kind == RequirementKind.Tool || req.Kind == RequirementKind.BuildTool ? req.Chosen : req.HasNode ? req.Id : "";
                        if (id.Length == 0)
                        { if (req.Kind == RequirementKind.Tool || req.Kind == RequirementKind.BuildTool) return true; continue; }
                        var child = Find((req.Kind == RequirementKind.Tool || req.Kind == RequirementKind.BuildTool ? NodeSubject.Item : req.Subject) == NodeSubject.Item ? "item:" + id : "piece:" + id);
                        if (child == null) return true;
                        if (reachable.Add(child.Key)) queue.Enqueue(child);
                    }
                }
                return false;
            }

            private sealed class Dep
            {
                internal RouteRequirement Req;
                /// <summary>
                /// Satisfied by any one of Keys rather than needing all.
                /// </summary>
                internal bool Or;
                /// <summary>
                /// Can never be satisfied, and is therefore never registered with a node.
                /// </summary>
                internal bool Impossible;
                internal bool Satisfied;
                /// <summary>
                /// Settled cost of the node that satisfied this dependency.
                /// </summary>
                internal double Cost;
                internal string[] Keys = new string[0];
                internal double Weight = 1;
                /// <summary>
                /// Id of that node, kept for OR dependencies.
                /// </summary>
                internal string Chosen = "";
            }

            private sealed class RouteWork
            {
                internal KnowledgeEngine.Draft D;
                internal Entry Owner;
                /// <summary>
                /// Dependencies not yet satisfied; zero means the route is complete.
                /// </summary>
                internal int Pending;
                /// <summary>
                /// Weighted sum of the satisfied children's costs.
                /// </summary>
                internal double Sum;
                internal double MaxChild;
                internal readonly List<Dep> Deps = new List<Dep>();
                /// <summary>
                /// Every requirement in draft order, paired with its dependency or null, so Publish
                /// rebuilds the requirement list in the same order.
                /// </summary>
                internal readonly List<KeyValuePair<RouteRequirement, Dep>> Layout = new List<KeyValuePair<RouteRequirement, Dep>>();
                internal double Cost = double.PositiveInfinity;
            }

            private sealed class Entry
            {
                internal AcquisitionNode Node;
                /// <summary>
                /// Distance from the targets, compared with MaximumDepth when children are
                /// enqueued.
                /// </summary>
                internal int Depth;
                internal bool Expanded;
                internal bool Done;
                /// <summary>
                /// Best offered cost while the node is unsettled; infinity marks it absent from the
                /// ready set.
                /// </summary>
                internal double Tentative = double.PositiveInfinity;
                internal readonly List<RouteWork> Routes = new List<RouteWork>();
                /// <summary>
                /// Routes of other entries waiting on this entry, each with the dependency it
                /// satisfies.
                /// </summary>
                internal readonly List<KeyValuePair<RouteWork, Dep>> Dependents = new List<KeyValuePair<RouteWork, Dep>>();
            }
        }
    }
}
