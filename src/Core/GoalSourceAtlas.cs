/*
 * Answers "how is this item obtained" for the goal screens and patches the solver's answer with
 * extra routes. Item runs the KnowledgeEngine solver at most once per key (or once more after a
 * budget cut) and files every graph node into the item or piece cache. It then runs the supplement
 * passes once per node. Those passes add harvest and fishing routes and swap unplaced Mistlands
 * and boss-drop routes for placed ones. They can call Item again for rods, baits and offerings, so
 * node costs and states change in place after the solver returns. The remaining methods read the
 * corpus for piece recipes, boss tiers and biome tiers, and flatten nodes into source and coverage
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Caches the solver's answer per goal item and adds the routes the corpus lacks — destructible
    /// harvests, fishing, Mistlands field devices and dvergr props, boss altars with item stands —
    /// for the goal screens to read sources, coverage and boss tiers from.
    /// </summary>
    public sealed class GoalSourceAtlas
    {
        /// <summary>Biome bits of the main biomes.</summary>
        private const int MainBiomes = 895;

        public readonly KnowledgeBase Base;
        /// <summary>
        /// Built in the constructor over the same corpus as Base, so the engine's lookups and the
        /// atlas's lookups agree.
        /// </summary>
        public readonly KnowledgeEngine Engine;
        private readonly KnowledgeBudget budget;
        /// <summary>
        /// Biome-to-tier map from KnowledgeTiers; ReachTier, TierOf and EasiestBiome read it, and
        /// biomes missing from it are handled differently by each.
        /// </summary>
        private readonly IReadOnlyDictionary<KbBiome, int> tiers;
        /// <summary>
        /// Filled on the first BossTiers call and never rebuilt afterwards.
        /// </summary>
        private List<KeyValuePair<string, int>> bossTiers;
        private List<string> dvergrPlaces;
        /// <summary>Solver queries run so far.</summary>
        public int Queries { get; private set; }

        /// <summary>
        /// Every item node from every solved graph, not just the roots asked for, so later Item
        /// calls can be answered from nodes that earlier queries already produced.
        /// </summary>
        private readonly Dictionary<string, AcquisitionNode> items = new Dictionary<string, AcquisitionNode>(StringComparer.Ordinal);
        /// <summary>
        /// Nodes whose subject is not an item, filled from the same graphs as items; PieceNode
        /// reads it and never triggers a query.
        /// </summary>
        private readonly Dictionary<string, AcquisitionNode> pieces = new Dictionary<string, AcquisitionNode>(System.StringComparer.Ordinal);
        /// <summary>
        /// Extension piece id to its owning station; only the first station listing a piece is
        /// kept.
        /// </summary>
        private readonly Dictionary<string, KbStation> extensionOwner = new Dictionary<string, KbStation>(System.StringComparer.Ordinal);
        /// <summary>
        /// Extension piece id to its extension record, filled in step with extensionOwner so the
        /// two always share the same keys.
        /// </summary>
        private readonly Dictionary<string, KbStationExtension> extensionRow = new Dictionary<string, KbStationExtension>(System.StringComparer.Ordinal);
        /// <summary>
        /// A build-table name (an item's BuildPieces value) mapped to the ids of the items that
        /// carry that table, in ordinal id order.
        /// </summary>
        private readonly Dictionary<string, List<string>> buildToolsByTable = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
        /// <summary>global key → the boss standing behind it.</summary>
        private readonly Dictionary<string, string> bossOfKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Goal items already asked for, so a budget-cut answer is not asked for again.</summary>
        private readonly HashSet<string> cutAsked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Nodes whose supplement passes already ran.
        /// </summary>
        private readonly HashSet<AcquisitionNode> supplemented = new HashSet<AcquisitionNode>();

        /// <param name="budget">Null uses the default search budget.</param>
        public GoalSourceAtlas(KnowledgeBase knowledge, KnowledgeBudget budget = null)
        {
            // A null corpus fails here, before the engine or any index is built from it.
            Base = knowledge ?? throw new System.ArgumentNullException(nameof(knowledge));
            Engine = new KnowledgeEngine(knowledge);
            // Only used when no budget is passed; every solver query from this atlas uses the same
            // budget.
            this.budget = budget ?? new KnowledgeBudget(400, 18, 32, 400000, 3);
            tiers = KnowledgeTiers.Of(knowledge);
            // Indexes extensions by piece id; an empty piece id is skipped and a duplicate keeps
            // its first station.
            foreach (var station in knowledge.Stations)
                foreach (var ext in station.Extensions)
                    if (ext.Piece.Length > 0 && !extensionRow.ContainsKey(ext.Piece))
                    {
                        extensionRow[ext.Piece] = ext;
                        extensionOwner[ext.Piece] = station;
                    }
            // Items are walked in id order so each table's tool list is deterministic; an item
            // with no BuildPieces adds nothing.
            foreach (var item in knowledge.Items.OrderBy(i => i.Id, StringComparer.Ordinal))
                if (item.BuildPieces.Length > 0)
                {
                    if (!buildToolsByTable.TryGetValue(item.BuildPieces, out var groups))
                        buildToolsByTable[item.BuildPieces] = groups = new List<string>();
                    groups.Add(item.Id);
                }
            // Creatures are walked in id order, so when two bosses share a defeat key the lowest
            // id wins; keys match without regard to case.
            foreach (var creature in knowledge.Creatures.OrderBy(c => c.Id, StringComparer.Ordinal))
                if (creature.IsBoss && creature.DefeatGlobalKey.Length > 0 && !bossOfKey.ContainsKey(creature.DefeatGlobalKey))
                    bossOfKey[creature.DefeatGlobalKey] = creature.Id;
        }

        /// <summary>The solver's verdict for the item, queried at most once per key.</summary>
        public AcquisitionNode Item(string id)
        {
            // Null or empty ids are never queried and never counted in Queries.
            if (string.IsNullOrEmpty(id)) return null;
            // A cached node that is not budget-cut is final and returned without another query,
            // even if it only arrived as a child of some other item's graph.
            if (items.TryGetValue(id, out var exact) && exact.State != NodeState.BudgetCut) return Supplemented(exact);
            // A key already asked for is not asked again, so a truncated graph is answered by its
            // known cut rather than rebuilt per row.
            if (exact != null && cutAsked.Contains(id)) return Supplemented(exact);
            // Marked before querying, so a node that comes back budget-cut is served from the
            // cache on every later call instead of being solved again.
            cutAsked.Add(id);
            Queries++;
            // Each query solves a whole graph; all of its nodes are filed below, which is why many
            // later Item calls cost nothing.
            var graph = Engine.HowToObtain(id, budget);
            foreach (var node in graph.Nodes)
            {
                // Any subject other than Item goes to the piece cache.
                var table = node.Subject == NodeSubject.Item ? items : pieces;
                // The first node stored for an id wins, except that a budget-cut node is replaced
                // by an uncut one from a later graph.
                if (!table.TryGetValue(node.Id, out var existing) || (existing.State == NodeState.BudgetCut && node.State != NodeState.BudgetCut))
                    table[node.Id] = node;
            }
            // If the graph's nodes did not include the asked item, the root is used when its id
            // matches; otherwise the answer is null.
            if (!items.TryGetValue(id, out exact))
            {
                exact = graph.RootNode != null && graph.RootNode.Id == id ? graph.RootNode : null;
                if (exact != null) items[id] = exact;
            }
            else if (exact.State == NodeState.BudgetCut && graph.RootNode != null && graph.RootNode.Id == id) items[id] = exact = graph.RootNode;
            return exact != null ? Supplemented(exact) : null;
        }

        /// <summary>
        /// Runs every supplement pass on the node once.
        /// </summary>
        private AcquisitionNode Supplemented(AcquisitionNode node)
        {
            // The node is marked before the passes run. A pass that recursively asks for the same
            // item (for example via Item on a rod or offering) then gets the node back without
            // re-entering the passes.
            if (!supplemented.Add(node)) return node;
            // Harvests runs before Mistlands because Mistlands rewrites unplaced harvest routes,
            // including those this pass adds.
            SupplementHarvests(node);
            SupplementFishing(node);
            SupplementMistlands(node);
            SupplementBossDrops(node);
            return node;
        }

        /// <summary>
        /// Adds a fishing route for a fish the fishing table lists, with the rod and the bait as
        /// requirements, placed in the biomes the fish spawns in or else the table's own.
        /// </summary>
        private void SupplementFishing(AcquisitionNode node)
        {
            // Unknown ids and piece nodes never get a fishing route.
            if (node.Subject != NodeSubject.Item || node.State == NodeState.UnknownId) return;
            if (!FishingSources.TryGet(node.Id, out FishingSources.Row fishing)) return;
            // The route is only built when both the bait and the rod exist in the corpus.
            if (!Base.TryGetItem(fishing.Bait, out _)) return;
            if (!Base.TryGetItem("FishingRod", out _)) return;
            // Idempotent like the other supplements.
            if (node.Routes.Any(r => r.Kind == RouteKind.Fishing)) return;
            // Each spawn's own biome, else the table's.
            var authored = 0;
            // Biomes come from the fish's own spawn entries, combined bitwise and then kept to the
            // main-biome bits; with no spawn biome the fishing table's biomes are used.
            foreach (var spawn in Base.SpawnsOf(node.Id)) authored |= (int)spawn.Biomes;
            var biomes = authored != 0 ? (KbBiome)(authored & MainBiomes) : fishing.Biomes;
            var place = new PlaceHint("fishing", node.Id, biomes, KbBiomeArea.Everything, 0, 0, 0, 0,
                true, true, "", null, 1f, false);
            var hints = new List<PlaceHint> { place };
            // The tier is taken from the single fishing place hint and feeds the cost below.
            var tier = Engine.TierOf(hints);
            // These calls may run the solver for the rod and bait and supplement their nodes too.
            var rodNode = Item("FishingRod");
            var baitNode = Item(fishing.Bait);
            // The route counts as obtainable only when both the rod and the bait nodes are
            // obtainable.
            var obtainable = rodNode != null && rodNode.Obtainable && baitNode != null && baitNode.Obtainable;
            var requirements = new List<RouteRequirement>
            {
                new RouteRequirement(RequirementKind.Tool, "fishing", 1, 0, new[] { "FishingRod" },
                    false, rodNode == null || rodNode.Routes.Count == 0,
                    rodNode != null && rodNode.Obtainable ? "FishingRod" : ""),
                new RouteRequirement(RequirementKind.Item, fishing.Bait, 1, 0, null, false,
                    baitNode == null || baitNode.Routes.Count == 0, ""),
            };
            // Example: tier cost 3 and an obtainable rod and bait give 4 + 3 = 7; if either one is
            // not obtainable, the cost is 1007.
            var cost = 4 + RouteCosts.TierCost(tier) + (obtainable ? 0 : 1000);
            var route = new AcquisitionRoute(RouteKind.Fishing, node.Id, "FishingRod", requirements,
                hints, null, new[] { node.Id }, DangerLevel.Harmless, 1, cost, obtainable, false, false);
            // The route list is rebuilt as a new read-only list rather than modified in place.
            node.Routes = node.Routes.Concat(new[] { route }).ToList().AsReadOnly();
            // Only a node with no route is promoted. An Incomplete or Resolved node keeps its
            // state, but an obtainable fishing route can still lower its cost.
            if (node.State == NodeState.NoRoute) node.State = obtainable ? NodeState.Resolved : NodeState.Incomplete;
            // A route that is not obtainable never lowers the node's cost.
            if (obtainable && cost < node.Cost) node.Cost = cost;
        }

        /// <summary>
        /// Destructible chains that drop the item are added as harvest routes, with tools, places
        /// and yield from the destructible data.
        /// </summary>
        private void SupplementHarvests(AcquisitionNode node)
        {
            if (node.Subject != NodeSubject.Item || node.State == NodeState.UnknownId) return;
            // Harvest routes the solver already found are pre-seeded under the key "source>via",
            // so the same resource and destructible pair is not added twice.
            var seen = new HashSet<string>(node.Routes.Where(r => r.Kind == RouteKind.Harvest)
                .Select(r => r.Source + ">" + r.Via), System.StringComparer.Ordinal);
            var added = new List<AcquisitionRoute>();
            // The highest-yield destructibles come first, with ties broken by id, so the cap of 8
            // added routes keeps the best-yielding ones.
            foreach (var destructible in Base.DestructiblesDropping(node.Id)
                .OrderByDescending(d => KnowledgeEngine.TableYield(d.Drops, node.Id)).ThenBy(d => d.Id, StringComparer.Ordinal))
            {
                if (added.Count >= 8) break;
                var yield = KnowledgeEngine.TableYield(destructible.Drops, node.Id);
                // A destructible listed as dropping the item but with no positive yield in its
                // table is skipped.
                if (yield <= 0) continue;
                foreach (var chain in Engine.PlacedChains(destructible))
                {
                    // The chain's first element is the resource the route starts from; the key
                    // uses it with the destructible.
                    var resource = chain[0];
                    if (!seen.Add(resource.Id + ">" + destructible.Id)) continue;
                    if (added.Count >= 8) break;
                    // When the engine reports that any tool works, no tool requirement is added.
                    // Otherwise the families are joined with "/", and the requirement is flagged
                    // by whether the naming list is empty.
                    Engine.ToolFor(chain, out var families, out var toolTier, out var naming, out var any);
                    var requirements = new List<RouteRequirement>();
                    if (!any) requirements.Add(new RouteRequirement(RequirementKind.Tool, string.Join("/", families), 1, toolTier, naming, false, naming.Count == 0, naming.Count > 0 ? naming[0] : ""));
                    // Places come from vegetation entries for the resource plus locations that
                    // hold a part referencing it.
                    var placeHints = Base.VegetationOf(resource.Id).Select(KnowledgeEngine.HintOf).ToList();
                    var locations = Engine.LocationsWithPart(p => p.Kind == KbPartKind.Resource, Base.PartsReferencing(resource.Id), 12);
                    placeHints.AddRange(Engine.LocationHints(locations, 3));
                    var noPlace = placeHints.Count == 0;
                    // A door-key requirement is only added when the engine finds one for these
                    // locations and hints.
                    var doorKey = Engine.DoorKeyRequirement(locations, placeHints);
                    if (doorKey != null) requirements.Add(doorKey);
                    // Example: tool tier 2, tier cost 3, a placed route and a chain of 3 give 1004
                    // + 3 + 3 + 0 + 2 = 1012; the same route with no place costs 6012.
                    var cost = 1004 + 1.5 * toolTier
                        + RouteCosts.TierCost(Engine.TierOf(placeHints))
                        + (noPlace ? 5000 : 0)
                        + (chain.Count - 1);
                    added.Add(new AcquisitionRoute(RouteKind.Harvest, resource.Id, destructible.Id, requirements,
                        placeHints, locations, chain.Select(c => c.Id), DangerLevel.Harmless, yield, cost,
                        false, noPlace, false));
                }
            }
            // Harvest routes are appended without touching the node's cost or state.
            if (added.Count == 0) return;
            node.Routes = node.Routes.Concat(added).ToList().AsReadOnly();
        }

        /// <summary>The solver's node for a piece, or null when the id is not one.</summary>
        public AcquisitionNode PieceNode(string id)
        {
            // Only reads the piece cache, so it returns null until some Item query's graph has
            // included the piece.
            return id != null && pieces.TryGetValue(id, out var node) ? node : null;
        }

        /// <summary>
        /// True for a piece, a station or an extension piece listed under any station.
        /// </summary>
        public bool IsPiece(string id)
        {
            return Base.TryGetPiece(id, out _) || Base.TryGetStation(id, out _) || extensionRow.ContainsKey(id);
        }

        public bool IsStation(string id)
        {
            return Base.TryGetStation(id, out _);
        }

        /// <summary>
        /// Null when the id is not a station in the corpus.
        /// </summary>
        public KbStation StationOf(string id)
        {
            return Base.TryGetStation(id, out var station) ? station : null;
        }

        /// <summary>The station an extension piece belongs to, or null.</summary>
        public KbStation ExtensionOwner(string piece)
        {
            return piece != null && extensionOwner.TryGetValue(piece, out var owner) ? owner : null;
        }

        /// <summary>
        /// True only for pieces listed as a station extension in the constructor's index.
        /// </summary>
        public bool IsExtension(string piece)
        {
            return piece != null && extensionRow.ContainsKey(piece);
        }

        /// <summary>
        /// The piece's build resources — its own, a station's or an extension's — the station it must
        /// be built near, and the build tools whose tables offer it (the owning station's tables for an
        /// extension). False when the piece is not in the corpus.
        /// </summary>
        public bool PieceRecipe(string id, out IReadOnlyList<KbIngredient> resources, out string nearStation,
            out List<string> buildTools)
        {
            // The out values are reset first, so a false return leaves empty resources, "" and an
            // empty list.
            resources = Array.Empty<KbIngredient>();
            nearStation = "";
            buildTools = new List<string>();
            var found = Base.TryGetPiece(id, out var piece);
            var station = Base.TryGetStation(id, out var stationRecord);
            // A null id is looked up as "" here; the corpus lookups above receive it unchanged.
            var extension = extensionRow.TryGetValue(id ?? "", out var extensionRecord);
            if (!found && !station && !extension) return false;
            // Resources are taken from the piece record first, then the station record, then the
            // extension. A piece with no resources falls back to the station's build resources
            // when those exist.
            resources = found ? piece!.Resources : station ? stationRecord!.BuildResources : extensionRecord!.Resources;
            if (found && piece!.Resources.Count == 0 && station && stationRecord!.BuildResources.Count > 0)
                resources = stationRecord.BuildResources;
            // The build station follows the same order of precedence: the piece's station, then
            // the station's build station, then the extension's.
            nearStation = found && piece!.Station.Length > 0 ? piece.Station
                : station && stationRecord!.BuildStation.Length > 0 ? stationRecord.BuildStation
                : extension ? extensionRecord!.BuildStation
                : "";
            // A record that names itself as its build station gets "" instead.
            if (nearStation == id) nearStation = "";
            // Tools are collected from every table the piece lists, without duplicates; stations
            // and extensions that are not also pieces contribute no tables here.
            foreach (var table in found ? piece!.Tables : Array.Empty<string>())
                if (buildToolsByTable.TryGetValue(table, out var groups))
                    foreach (var group in groups) if (!buildTools.Contains(group)) buildTools.Add(group);
            // An extension with no tools of its own borrows the tables of its owning station's
            // piece record; the owner lookup cannot miss because extension is true.
            if (buildTools.Count == 0 && extension && Base.TryGetPiece(extensionOwner[id!].Id, out var ownerPiece))
                foreach (var table in ownerPiece.Tables)
                    if (buildToolsByTable.TryGetValue(table, out var groups))
                        foreach (var group in groups) if (!buildTools.Contains(group)) buildTools.Add(group);
            // Sorted by ordinal so the tool list is the same regardless of table order.
            buildTools.Sort(StringComparer.Ordinal);
            return true;
        }

        /// <summary>Boss prefabs with the tier of the biomes their altars stand in, lowest first; cached.</summary>
        public List<KeyValuePair<string, int>> BossTiers()
        {
            // Computed once per atlas; later calls return the same list instance.
            if (bossTiers != null) return bossTiers;
            var result = new List<KeyValuePair<string, int>>();
            foreach (var creature in Base.Creatures.OrderBy(c => c.Id, StringComparer.Ordinal))
            {
                // Only bosses with a defeat key are listed, and a boss whose altars resolve to no
                // known location is left out.
                if (!creature.IsBoss || creature.DefeatGlobalKey.Length == 0) continue;
                var biomes = 0;
                foreach (var altar in Base.AltarsOf(creature.Id))
                    foreach (var location in Engine.AltarLocations(altar))
                        if (Base.TryGetLocation(location, out var placed)) biomes |= (int)placed.Biomes;
                // The altar biomes are combined and kept to the main bits; the tier is the lowest
                // tier among them, or 0 if no main bit remains.
                if (biomes != 0) result.Add(new KeyValuePair<string, int>(creature.Id, TierOf(biomes & MainBiomes)));
            }
            // Sorted by tier and then id, which BossBefore relies on when it walks the list
            // backwards.
            return bossTiers = result.OrderBy(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The next boss tier above the base's reach — the home tier raised by every defeated boss — or
        /// the highest known tier when no boss stands above it.
        /// </summary>
        public int ReachTier(ICollection<string> keys, int homeTier)
        {
            // Reach starts at the home tier and rises to the tier of every boss whose defeat key
            // is in keys; a null keys counts nothing as defeated.
            var reach = homeTier;
            foreach (var bt in BossTiers())
                if (Base.TryGetCreature(bt.Key, out var boss) && keys != null && keys.Contains(boss.DefeatGlobalKey)) reach = Math.Max(reach, bt.Value);
            var next = int.MaxValue;
            // Example: boss tiers 1, 2 and 4, home tier 1, and only the tier-1 boss defeated give
            // reach 1 and next 2; defeating the tier-2 boss as well makes next 4.
            foreach (var bt in BossTiers()) if (bt.Value > reach && bt.Value < next) next = bt.Value;
            // When no boss stands above reach, the answer is the highest of reach and every biome
            // tier in the map.
            if (next == int.MaxValue) { next = reach; foreach (var t in tiers.Values) next = Math.Max(next, t); }
            return next;
        }

        /// <summary>The highest undefeated boss below the tier, or "" when there is none.</summary>
        public string BossBefore(int tier, ICollection<string> keys)
        {
            // Walks the sorted list from the top, so among bosses below the tier the highest one
            // comes first, and at equal tiers the larger id comes first.
            foreach (var bt in BossTiers().AsEnumerable().Reverse())
                if (bt.Value < tier && Base.TryGetCreature(bt.Key, out var boss))
                    if (keys == null || !keys.Contains(boss.DefeatGlobalKey)) return bt.Key;
            return "";
        }

        /// <summary>
        /// "" for a null or unknown key; the lookup ignores case, as in the constructor.
        /// </summary>
        public string BossOfKey(string key) => key != null && bossOfKey.TryGetValue(key, out var boss) ? boss : "";

        /// <summary>The boss prefab that drops the item, "" when none does.</summary>
        public string BossDropping(string item)
        {
            // A null item is looked up as ""; when several bosses drop the item, the lowest id is
            // returned.
            foreach (var creature in Base.CreaturesDropping(item ?? "").OrderBy(c => c.Id, StringComparer.Ordinal))
                if (creature.IsBoss) return creature.Id;
            return "";
        }

        public string EntranceKeyOf(string location) => Engine.EntranceKeyOf(location);
        /// <summary>
        /// Zero biomes map to tier 0 rather than being passed to KnowledgeTiers.
        /// </summary>
        public int TierOf(int biomes) => biomes == 0 ? 0 : KnowledgeTiers.Lowest(tiers, (KbBiome)biomes);

        /// <summary>
        /// Returns the name of the single biome with the lowest tier, or "" when biomes has no
        /// single biome in it.
        /// </summary>
        public string EasiestBiome(int biomes)
        {
            var best = "";
            var bestTier = int.MaxValue;
            foreach (KbBiome one in KnowledgeTiers.Singles((KbBiome)biomes))
            {
                // A biome missing from the tier map counts as tier 1; the strict comparison keeps
                // the first biome found at the lowest tier.
                var tier = tiers.TryGetValue(one, out var value) ? value : 1;
                if (tier < bestTier) { bestTier = tier; best = one.ToString(); }
            }
            return best;
        }

        /// <summary>Weight of one carried unit; 1 when unknown or weightless.</summary>
        public float WeightOf(string item) => Base.TryGetItem(item, out var data) && data.Weight > 0 ? data.Weight : 1f;

        /// <summary>
        /// False both for a location missing from the corpus and for a known location that is not a
        /// dungeon.
        /// </summary>
        public bool IsDungeon(string location) => Base.TryGetLocation(location, out var loc) && loc.IsDungeon;

        /// <summary>
        /// A route's biomes are the union of its places' main biomes.
        /// </summary>
        public static int BiomesOf(AcquisitionRoute route)
        {
            var biomes = 0;
            foreach (var hint in route.Hints) biomes |= (int)hint.Biomes;
            // Bits outside the main biomes are dropped, so a route with only such places reports 0
            // and gets tier 0.
            return biomes & MainBiomes;
        }

        /// <summary>The item's sources, solved as it is and rolled up for a matrix cell.</summary>
        public List<GoalSourceRow> SourcesOf(string item)
        {
            var result = new List<GoalSourceRow>();
            // Goes through Item, so asking for sources can run the solver and the supplement
            // passes.
            var node = Item(item);
            if (node == null) return result;
            foreach (var route in node.Routes)
            {
                var row = new GoalSourceRow
                {
                    Kind = route.Kind, Source = route.Source, Via = route.Via,
                    Yield = route.Yield, Cost = route.Cost, Complete = route.Complete,
                    NoKnownPlace = route.NoKnownPlace, Biomes = BiomesOf(route),
                };
                // The row's tier is the lowest tier among the route's main biomes.
                row.Tier = TierOf(row.Biomes);
                row.Locations.AddRange(route.Locations);
                // A route with no locations is never marked as a dungeon route; otherwise every
                // one of its locations must be a dungeon.
                row.Dungeon = route.Locations.Count > 0 && route.Locations.All(IsDungeon);
                // Requirements are flattened into columns; a later Tool, Station, GlobalKey or
                // DoorKey requirement overwrites an earlier one of the same kind.
                foreach (var req in route.Requirements)
                {
                    switch (req.Kind)
                    {
                        case RequirementKind.Tool: row.Tool = req.Id; row.ToolTier = req.Level; break;
                        // A Station requirement always wins the column, even when a Build
                        // requirement filled it first.
                        case RequirementKind.Station: row.Station = req.Id; row.StationLevel = req.Level; break;
                        // A build requirement fills the station column only while no station is named.
                        case RequirementKind.Build:
                            if (row.Station.Length == 0) row.Station = req.Id;
                            break;
                        case RequirementKind.GlobalKey: row.Key = req.Id; break;
                        case RequirementKind.DoorKey: row.DoorKey = req.Id; break;
                        case RequirementKind.Item: case RequirementKind.Fuel: case RequirementKind.Offering:
                            // Inputs are written as "id:amount"; Currency becomes "coins:amount"
                            // whatever its id.
                            row.Inputs.Add(req.Id + ":" + req.Amount); break;
                        case RequirementKind.Currency:
                            row.Inputs.Add("coins:" + req.Amount); break;
                    }
                }
                result.Add(row);
            }
            return result;
        }

        /// <summary>The resolution coverage of every goal item, sorted by id.</summary>
        public List<GoalCoverageRow> Coverage(IEnumerable<string> ids = null)
        {
            var result = new List<GoalCoverageRow>();
            // Ids are made unique and sorted by ordinal; with no ids given, every corpus item is
            // covered, and each one may trigger a solver query.
            foreach (var id in (ids ?? Base.Items.Select(i => i.Id)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
            {
                var node = Item(id);
                var row = new GoalCoverageRow { Id = id };
                // A null node (empty id or no matching root) and an unknown id both report
                // Unknown.
                if (node == null || node.State == NodeState.UnknownId) { row.State = GoalCoverage.Unknown; row.Reason = "not in the knowledge base"; }
                else
                {
                    row.Routes = node.Routes.Count;
                    row.Best = node.Best?.Kind;
                    // A known item with no routes is reported as NoRoute whatever state the solver
                    // gave it.
                    if (node.Routes.Count == 0) { row.State = GoalCoverage.NoRoute; row.Reason = "no recipe, conversion, drop, pickable, loot or trade gives it"; }
                    else if (node.State == NodeState.Obtainable) row.State = GoalCoverage.Obtainable;
                    else
                    {
                        row.State = GoalCoverage.Incomplete;
                        var best = node.Best;
                        // The reason lists the best route's cyclic or unresolved requirements as
                        // "Kind:id", with "?" for an empty id.
                        var why = best.Requirements.Where(q => q.Cyclic || q.Unresolved)
                            .Select(q => q.Kind + ":" + (q.Id.Length > 0 ? q.Id : "?")).ToList();
                        row.Reason = why.Count > 0 ? "best route " + best.Kind + " needs " + string.Join(", ", why)
                            : (node.State == NodeState.BudgetCut ? "search budget" : "route incomplete");
                    }
                }
                result.Add(row);
            }
            return result;
        }

        /// <summary>Dvergr locations, looked up once.</summary>
        private List<string> DvergrPlaces => dvergrPlaces ?? (dvergrPlaces = MistlandsGatherRules.DvergrPlaces(Base, 16));

        /// <summary>
        /// A convert route through a Mistlands field device becomes a harvest route on the root it
        /// taps, and an unplaced harvest of a dvergr prop gets the dvergr locations as its places. Each
        /// replaces the route it came from.
        /// </summary>
        private void SupplementMistlands(AcquisitionNode node)
        {
            // Unknown ids and piece nodes are left alone, as are nodes with no routes.
            if (node.Subject != NodeSubject.Item || node.State == NodeState.UnknownId) return;
            if (node.Routes.Count == 0) return;
            List<AcquisitionRoute> clones = null;
            for (var i = 0; i < node.Routes.Count; i++)
            {
                var route = node.Routes[i];
                AcquisitionRoute clone;
                // Only convert routes through a field device and unplaced harvests of a dvergr
                // prop are rewritten; every other route is kept as it is.
                if (route.Kind == RouteKind.Convert && MistlandsGatherRules.IsFieldDevice(route.Via))
                    clone = TapRoute(node.Id, route);
                else if (route.Kind == RouteKind.Harvest && route.NoKnownPlace && MistlandsGatherRules.IsDvergrProp(route.Source))
                    clone = PlacedPropRoute(route);
                else continue;
                // The route list is copied only on the first rewrite, and positions are kept so
                // each clone replaces its own source route.
                clones ??= node.Routes.ToList();
                // A prop route gets null when there are no dvergr places; the original route is
                // then kept in its slot.
                clones[i] = clone ?? route;
            }
            if (clones == null) return;
            node.Routes = clones.AsReadOnly();
            // The cheapest complete, placed route sets the cost; such a route also settles an unresolved node.
            foreach (var route in clones)
                if (route.Complete && !route.NoKnownPlace && route.Cost < node.Cost) node.Cost = route.Cost;
            if (node.State == NodeState.NoRoute || node.State == NodeState.Incomplete)
                if (clones.Any(r => r.Complete && !r.NoKnownPlace)) node.State = NodeState.Resolved;
        }

        private AcquisitionRoute TapRoute(string item, AcquisitionRoute convert)
        {
            // The harvest's source is the root that the device taps, and its via is the device
            // itself.
            var resource = MistlandsGatherRules.RootOf(convert.Via);
            var yield = 1;
            foreach (var conversion in Base.ConversionsOf(convert.Via))
                if (string.Equals(conversion.Output, item, StringComparison.Ordinal)) yield = Math.Max(yield, Math.Max(conversion.MaxInput, conversion.ProducedAmount));
            var hints = Base.VegetationOf(resource).Select(KnowledgeEngine.HintOf).ToList();
            var noPlace = hints.Count == 0;
            // Fuel and None requirements are dropped, because the tap is harvested rather than run
            // as a conversion.
            var requirements = convert.Requirements.Where(q => q.Kind != RequirementKind.None && q.Kind != RequirementKind.Fuel).ToList();
            // A build requirement for the device is put first unless the route already has one.
            if (!requirements.Any(q => q.Kind == RequirementKind.Build && q.Id == convert.Via))
                requirements.Insert(0, new RouteRequirement(RequirementKind.Build, convert.Via, 1, 0, null, false, false, ""));
            // Example: tier cost 3 and a placed root give 10; a root with no vegetation gives
            // 5010, and the route is then never complete.
            var cost = 7 + RouteCosts.TierCost(Engine.TierOf(hints)) + (noPlace ? 5000 : 0);
            return new AcquisitionRoute(RouteKind.Harvest, resource, convert.Via, requirements, hints, null,
                new[] { resource }, convert.Danger, yield, cost, convert.Complete && !noPlace, noPlace, false);
        }

        private AcquisitionRoute PlacedPropRoute(AcquisitionRoute prop)
        {
            // Returns null when no dvergr locations are known, so the caller keeps the unplaced
            // route.
            var locations = DvergrPlaces;
            if (locations.Count == 0) return null;
            var hints = Engine.LocationHints(locations, 6);
            var tier = Engine.TierOf(hints);
            var requirements = prop.Requirements.ToList();
            var doorKey = Engine.DoorKeyRequirement(locations, hints);
            // A door key is only added when the prop route has no door-key requirement already.
            if (doorKey != null && !requirements.Any(q => q.Kind == RequirementKind.DoorKey)) requirements.Add(doorKey);
            // Complete is recomputed from the carried and added requirements rather than copied
            // from the old route.
            var complete = !requirements.Any(q => q.Unresolved || q.Cyclic);
            // The rarity term is 3 × (1/yield − 1), using yield no lower than 0.05 and capped at
            // 15. Example: yield 0.25 gives 9, and yield 0.01 is raised to 0.05, giving 57, which
            // is capped at 15.
            var cost = 4 + RouteCosts.TierCost(tier)
                + Math.Min(15, Math.Max(0, 3 * (1 / Math.Max(prop.Yield, 0.05) - 1)))
                + Math.Max(0, prop.Chain.Count - 1);
            // The route is now placed: its places are the dvergr locations, and its danger comes
            // from those locations rather than from the old route.
            return new AcquisitionRoute(RouteKind.Harvest, prop.Source, prop.Via, requirements, hints, locations,
                prop.Chain, Engine.LocationDanger(locations), prop.Yield, cost, complete, false, true);
        }

        /// <summary>
        /// An unplaced boss drop whose altar is summoned through item stands becomes a route through
        /// that altar, with the stand offering and the altar's location as requirements. Each replaces
        /// the route it came from.
        /// </summary>
        private void SupplementBossDrops(AcquisitionNode node)
        {
            // Nodes that are unknown, belong to a piece or have no routes are skipped.
            if (node.Subject != NodeSubject.Item || node.State == NodeState.UnknownId) return;
            if (node.Routes.Count == 0) return;
            List<AcquisitionRoute> replaced = null;
            for (var i = 0; i < node.Routes.Count; i++)
            {
                var route = node.Routes[i];
                // Only boss-drop routes with no known place and no via are candidates; routes that
                // already go through an altar are left alone.
                if (route.Kind != RouteKind.BossDrop || !route.NoKnownPlace || route.Via.Length > 0) continue;
                var altarRoute = StandAltarRoute(route);
                if (altarRoute == null) continue;
                // The same copy-on-write as the Mistlands pass keeps each replacement at its
                // route's position.
                replaced ??= node.Routes.ToList();
                replaced[i] = altarRoute;
            }
            if (replaced == null) return;
            node.Routes = replaced.AsReadOnly();
            foreach (var route in replaced)
                if (route.Complete && !route.NoKnownPlace && route.Cost < node.Cost) node.Cost = route.Cost;
            if (node.State == NodeState.NoRoute || node.State == NodeState.Incomplete)
                if (replaced.Any(r => r.Complete && !r.NoKnownPlace)) node.State = NodeState.Resolved;
        }

        private AcquisitionRoute StandAltarRoute(AcquisitionRoute drop)
        {
            KbAltar altar = null;
            List<string> locations = null;
            var offering = "";
            var count = 0;
            // Altars are tried in id order and the first one that qualifies is used.
            foreach (var candidate in Base.AltarsOf(drop.Source).OrderBy(a => a.Id, StringComparer.Ordinal))
            {
                // The altar must use item stands and must summon exactly this boss prefab.
                if (!candidate.UseItemStands || !string.Equals(candidate.BossPrefab, drop.Source, StringComparison.Ordinal)) continue;
                var places = Engine.AltarLocations(candidate);
                if (places.Count == 0) continue;
                // Only the altar's first location is inspected for item stands.
                var stands = Base.PartsOf(places[0]).Where(p => p.Kind == KbPartKind.ItemStand).ToList();
                var named = candidate.BossItem;
                if (named.Length == 0)
                {
                    // Without a named item, the stands must agree on a single one.
                    var offered = stands.SelectMany(p => p.Items).Where(i => i.Length > 0).Distinct(StringComparer.Ordinal).ToList();
                    if (offered.Count == 1) named = offered[0];
                }
                // Each stand holding the item counts at least 1. Example: three such stands with
                // counts 0, 2 and 0 need 1 + 2 + 1 = 4.
                var needed = named.Length == 0 ? 0 : stands.Where(p => p.Items.Contains(named)).Sum(p => Math.Max(1, p.Count));
                // The altar is skipped unless at least one stand is needed and the offering item
                // exists in the corpus.
                if (needed >= 1 && Base.TryGetItem(named, out _))
                {
                    altar = candidate;
                    locations = places;
                    offering = named;
                    count = needed;
                    break;
                }
            }
            if (altar == null || locations == null) return null;
            // May run the solver for the offering item and supplement its node.
            var offeringNode = Item(offering);
            var obtainable = offeringNode != null && offeringNode.Obtainable;
            var requirements = new List<RouteRequirement>
            {
                new RouteRequirement(RequirementKind.Offering, offering, count, 0, null, false,
                    offeringNode == null || offeringNode.Routes.Count == 0, ""),
                new RouteRequirement(RequirementKind.Location, locations[0], 1, 0, locations, false, false, ""),
            };
            // Example: yield 0.1 gives 3 × (10 − 1) = 27; yield 0.05 or lower gives 57, capped at
            // 30.
            var rarity = Math.Min(30, Math.Max(0, 3 * (1 / Math.Max(drop.Yield, 0.05) - 1)));
            // The offering's own cost is multiplied by the stand count; example: offering cost 5
            // with 4 stands adds 20, while an offering that cannot be obtained adds 1000 instead.
            var cost = 40 + RouteCosts.Danger(drop.Danger) + rarity + (obtainable ? offeringNode.Cost * count : 1000);
            // The altar becomes the route's via, and the route is complete only when the offering
            // is obtainable.
            return new AcquisitionRoute(RouteKind.BossDrop, drop.Source, altar.Id, requirements,
                Engine.LocationHints(locations, 6), locations, drop.Chain, drop.Danger, drop.Yield, cost,
                obtainable, false, true);
        }
    }
}
