/*
 * Builds a campaign plan in one call to Execute. Each request target becomes a root node id. Get
 * creates nodes lazily and queues them, and DrainPending expands every queued node into
 * alternative routes whose inputs and capabilities become further nodes, forming an AND/OR graph.
 * ComputeCosts settles a per-unit cost, risk and tier for every node and keeps its best route, and
 * Quantities walks those best routes from the roots in topological order, netting demand against
 * holdings into decisions. Emit turns the decisions into phase specs and records in phaseOf which
 * phase provides each node. Assemble adds the starter kit, readiness gates, delivery and handback,
 * then orders and renders the phases; each step reads fields the earlier steps filled, so the
 * order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One planning run: expands the AND/OR graph of routes, propagates costs, solves quantities in topological order
/// and assembles the ordered phases of the plan.</summary>
internal sealed class CampaignPlanRun
{
    private readonly ICampaignKnowledge kb;
    private readonly CampaignContext facts;
    private readonly CampaignPlannerOptions options;
    private readonly CampaignRequest request;
    /// <summary>
    /// Every node created so far, keyed by its prefixed id. Get is the only method that adds to it,
    /// and it stops adding once options.MaxNodes is reached.
    /// </summary>
    private readonly Dictionary<string, Node> nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Nodes created by Get but not yet expanded. DrainPending empties it, and each expansion can
    /// add more nodes to it.
    /// </summary>
    private readonly Queue<Node> pending = new();
    /// <summary>
    /// Tier recorded for a place node id by the first route that needs the place. ExpandPlace reads
    /// it later because the place node is only expanded after the route that noted it.
    /// </summary>
    private readonly Dictionary<string, int> placeTier = new(StringComparer.Ordinal);
    /// <summary>
    /// Biome recorded alongside placeTier by the same first NotePlace call; ExpandPlace falls back
    /// to FirstBiome when it is missing or empty.
    /// </summary>
    private readonly Dictionary<string, string> placeBiome = new(StringComparer.Ordinal);
    /// <summary>
    /// Item ids requested as Stock targets. Quantities marks their harvest and pick decisions as
    /// stock, and those decisions demand no inputs and get no phase of their own.
    /// </summary>
    private readonly HashSet<string> stockRoots = new(StringComparer.Ordinal);
    /// <summary>
    /// Demand per node id accumulated during Quantities, clamped to 0..100000 by AddNeed. It is
    /// cleared at the start of every Quantities call, so the starter-kit re-run starts fresh.
    /// </summary>
    private readonly Dictionary<string, int> need = new(StringComparer.Ordinal);
    /// <summary>
    /// The first parent that asked for each node. It feeds the "needed for" part of phase
    /// explanations, and later parents do not overwrite it.
    /// </summary>
    private readonly Dictionary<string, string> needFor = new(StringComparer.Ordinal);
    /// <summary>
    /// Phase specs by key. GetSpec looks up merge targets here, and the readiness and delivery
    /// steps use it to detect keys that already exist.
    /// </summary>
    private readonly Dictionary<string, Spec> specs = new(StringComparer.Ordinal);
    /// <summary>
    /// Phase specs in creation order. A spec's position here becomes its Seq and initial Rank,
    /// which decide ties when Assemble orders the phases.
    /// </summary>
    private readonly List<Spec> specList = [];
    /// <summary>
    /// Maps a node id (or a sweep's goal item) to the key of the phase that provides it. DepsOf
    /// reads it, so a producer must be emitted before its consumers for the dependency to be
    /// recorded.
    /// </summary>
    private readonly Dictionary<string, string> phaseOf = new(StringComparer.Ordinal);
    /// <summary>
    /// One node id per target that reached the end of the switch in Execute, used to check that
    /// every root got a finite cost. Duplicates are possible and are removed when checked.
    /// </summary>
    private readonly List<string> rootIds = [];
    /// <summary>
    /// For each resolved dungeon place: the goal item and the amount to bring back. A second target
    /// that resolves to the same place overwrites the first.
    /// </summary>
    private readonly Dictionary<string, KeyValuePair<string, int>> sweeps = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps the dungeon name as requested to the place SweepPlace chose, so the rendered targets
    /// can show the resolved place.
    /// </summary>
    private readonly Dictionary<string, string> sweepOf = new(StringComparer.Ordinal);
    /// <summary>
    /// Phase keys of the capabilities (tool, place) behind stock harvests. Stock decisions have no
    /// phase, so the Deliver phase depends on these instead.
    /// </summary>
    private readonly List<string> stockDeps = [];
    /// <summary>
    /// Set by Get when the node budget refuses a new node; Execute turns it into a TooBig result
    /// after the graph is drained.
    /// </summary>
    private bool overflow;
    /// <summary>
    /// Running counter for the "#n" suffix GetSpec appends when a key is already taken and the spec
    /// cannot be merged.
    /// </summary>
    private int mergeCounter;

    /// <summary>Builds one run for the given facts, preferences and already-validated request.</summary>
    public CampaignPlanRun(ICampaignKnowledge kb, CampaignContext facts, CampaignPlannerOptions options, CampaignRequest request)
    {
        this.kb = kb;
        this.facts = facts;
        this.options = options;
        this.request = request;
    }

    private static string StationId(string station, int level)
        => "@station:" + station + "#" + Math.Max(1, level).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Tool ids carry the minimum tier after '#', clamped at 0; build tools use a skill of the form
    /// "build:&lt;tool item&gt;".
    /// </summary>
    private static string ToolId(string skill, int tier) => "@tool:" + skill + "#" + Math.Max(0, tier).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string PlaceId(string place) => "@place:" + place;

    /// <summary>
    /// Returns the node for an id, creating and queueing it on first use. Once MaxNodes is reached
    /// it sets overflow and hands back a detached node already marked expanded: it is not stored,
    /// has no routes, and any route that refers to it finds no node and costs infinity.
    /// </summary>
    private Node Get(string id)
    {
        if (nodes.TryGetValue(id, out var existing))
        {
            return existing;
        }
        if (nodes.Count >= options.MaxNodes)
        {
            overflow = true;
            return new Node { Id = id, Expanded = true };
        }
        var node = new Node { Id = id };
        // The name is the text between the 9-character "@station:" prefix and the last '#', so a
        // name that itself contains '#' keeps it; the part after that '#' is the level.
        if (id.StartsWith("@station:", StringComparison.Ordinal))
        {
            var i = id.LastIndexOf('#');
            node.Kind = NodeKind.Station;
            node.Name = id[9..i];
            node.Level = int.Parse(id[(i + 1)..], System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (id.StartsWith("@tool:", StringComparison.Ordinal))
        {
            // Same layout as station ids, with the 6-character "@tool:" prefix; the name may
            // itself start with "build:".
            var i = id.LastIndexOf('#');
            node.Kind = NodeKind.Tool;
            node.Name = id[6..i];
            node.Level = int.Parse(id[(i + 1)..], System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (id.StartsWith("@place:", StringComparison.Ordinal))
        {
            node.Kind = NodeKind.Place;
            node.Name = id[7..];
        }
        else if (id.StartsWith("@structure:", StringComparison.Ordinal))
        {
            node.Kind = NodeKind.Structure;
            node.Name = id[11..];
        }
        else if (id.StartsWith("@defeat:", StringComparison.Ordinal))
        {
            node.Kind = NodeKind.Defeat;
            node.Name = id[8..];
        }
        else if (id.StartsWith("@explore:", StringComparison.Ordinal))
        {
            node.Kind = NodeKind.Explore;
            node.Name = id[9..];
        }
        else if (id.StartsWith("@sweep:", StringComparison.Ordinal))
        {
            node.Kind = NodeKind.Sweep;
            node.Name = id[7..];
        }
        else
        {
            node.Kind = NodeKind.Item;
            node.Name = id;
        }
        // The node is stored before it is queued, so a second Get for the same id during expansion
        // returns this node instead of creating a duplicate.
        nodes[id] = node;
        pending.Enqueue(node);
        return node;
    }

    /// <summary>
    /// Expands the graph breadth-first until no unexpanded node remains. Each expansion adds
    /// routes, and every input and capability those routes name is passed to Get, which queues the
    /// new ids. The Expanded flag stops a node queued twice from being expanded twice. The loop
    /// ends when the graph is closed or when the node budget stops Get from adding nodes.
    /// </summary>
    private void DrainPending()
    {
        while (pending.Count > 0)
        {
            var node = pending.Dequeue();
            if (node.Expanded)
            {
                continue;
            }
            node.Expanded = true;
            switch (node.Kind)
            {
                case NodeKind.Item: ExpandItem(node); break;
                case NodeKind.Station: ExpandStation(node); break;
                case NodeKind.Tool: ExpandTool(node); break;
                case NodeKind.Place: ExpandPlace(node); break;
                case NodeKind.Structure: ExpandStructure(node); break;
                case NodeKind.Defeat: ExpandDefeat(node); break;
                case NodeKind.Explore: ExpandExplore(node); break;
                case NodeKind.Sweep: ExpandSweep(node); break;
            }
            // Children are requested after the node's own routes exist, so any NotePlace done
            // while building those routes is already recorded when the place node is expanded.
            foreach (var route in node.Routes)
            {
                foreach (var input in route.Inputs)
                {
                    Get(input.Key);
                }
                foreach (var capability in route.Capabilities)
                {
                    Get(capability);
                }
            }
        }
    }

    private bool Banned(string key) => options.BannedRoutes.Contains(key);

    /// <summary>
    /// Lowest tier among the known biomes. An empty list gives 0, and a list whose biomes are all
    /// unknown gives 1; e.g. biomes with tiers 3 and 2 give 2.
    /// </summary>
    private int TierOf(IReadOnlyList<string> biomes)
    {
        if (biomes is null || biomes.Count == 0)
        {
            return 0;
        }
        var best = int.MaxValue;
        foreach (var id in biomes)
        {
            var biome = kb.Biome(id);
            if (biome is not null && biome.Tier < best)
            {
                best = biome.Tier;
            }
        }
        return best == int.MaxValue ? 1 : best;
    }

    /// <summary>
    /// Picks the biome with the lowest tier, counting unknown biomes as tier 1 and keeping the
    /// earlier one on ties; an empty list gives "".
    /// </summary>
    private string SafestBiome(IReadOnlyList<string> biomes)
    {
        if (biomes is null || biomes.Count == 0)
        {
            return "";
        }
        var chosen = biomes[0];
        var best = int.MaxValue;
        foreach (var id in biomes)
        {
            var candidate = kb.Biome(id);
            var tier = candidate is not null ? candidate.Tier : 1;
            if (tier < best)
            {
                best = tier;
                chosen = id;
            }
        }
        return chosen;
    }

    /// <summary>
    /// Only the first call for a place is kept, so the first route that needs a place fixes its
    /// tier and biome.
    /// </summary>
    private void NotePlace(string place, int tier, string biome = "")
    {
        if (!placeTier.ContainsKey(place))
        {
            placeTier[place] = tier;
            placeBiome[place] = biome;
        }
    }

    /// <summary>
    /// Adds an input to a route, merging repeats of the same item by summing them, capped at
    /// 100000; e.g. two recipe lines of 5 and 3 of the same item become one input of 8. A zero or
    /// negative amount or an empty item id is dropped.
    /// </summary>
    private static void AddInput(Route route, string item, int amount)
    {
        if (amount <= 0 || item.Length == 0)
        {
            return;
        }
        for (var i = 0; i < route.Inputs.Count; i++)
        {
            if (route.Inputs[i].Key == item)
            {
                route.Inputs[i] = new KeyValuePair<string, int>(item, Math.Min(100000, route.Inputs[i].Value + amount));
                return;
            }
        }
        route.Inputs.Add(new KeyValuePair<string, int>(item, amount));
    }

    // ------------------------------------------------------------------ expansion

    private void ExpandItem(Node node)
    {
        // Offers three families of alternatives for one item: crafting recipes, conversions and
        // gathering sources. Each family is sorted by id so the route list, and with it
        // tie-breaking, does not depend on the order the knowledge base returns.
        var item = node.Name;
        foreach (var recipe in kb.Recipes(item).OrderBy(static r => r.Id, StringComparer.Ordinal))
        {
            // Upgrade recipes, recipes with no inputs or no output, and recipes whose output is a
            // different item are not ways to make this item.
            if (recipe.IsUpgrade || recipe.Inputs.Count == 0 || recipe.OutputAmount < 1 || !string.Equals(recipe.Output, item, StringComparison.Ordinal))
            {
                continue;
            }
            var key = "craft:" + recipe.Id;
            if (Banned(key))
            {
                continue;
            }
            // A craft costs a flat 30 before ingredients. Yield is the recipe's output count, so
            // the per-unit cost divides by it, and the required station level is at least 1.
            var route = new Route { Kind = RouteKind.Craft, Key = key, Yield = recipe.OutputAmount, Base = 30, Recipe = recipe, Station = recipe.Station, StationLevel = Math.Max(1, recipe.StationLevel) };
            foreach (var input in recipe.Inputs)
            {
                AddInput(route, input.Item, input.Amount);
            }
            // AddInput can drop every ingredient (non-positive amounts, empty ids); a recipe left
            // with no inputs gives no route.
            if (route.Inputs.Count == 0)
            {
                continue;
            }
            // The crafting station becomes a capability: a node the route needs once, not per
            // unit.
            if (recipe.Station.Length > 0)
            {
                route.Capabilities.Add(StationId(recipe.Station, route.StationLevel));
            }
            node.Routes.Add(route);
        }
        foreach (var conversion in kb.Conversions(item).OrderBy(static c => c.Id, StringComparer.Ordinal))
        {
            if (conversion.OutputAmount < 1 || conversion.Input.Length == 0)
            {
                continue;
            }
            var key = "conv:" + conversion.Id;
            if (Banned(key))
            {
                continue;
            }
            // The time-based cost is max(10, seconds) times the output amount; e.g. 30 seconds and
            // 2 outputs give 60, and a fuelled device adds 20 more. The device always becomes a
            // level-1 station capability.
            var route = new Route { Kind = RouteKind.Convert, Key = key, Yield = conversion.OutputAmount, Base = Math.Max(10, conversion.Seconds) * conversion.OutputAmount, Conversion = conversion, Station = conversion.Device, StationLevel = 1 };
            AddInput(route, conversion.Input, conversion.InputAmount);
            var device = kb.Device(conversion.Device);
            if (device is not null && device.UsesFuel)
            {
                // Fuel is an extra input of FuelPerProduct for each unit produced by one run.
                AddInput(route, device.FuelItem, device.FuelPerProduct * conversion.OutputAmount);
                route.Base += 20;
            }
            route.Capabilities.Add(StationId(conversion.Device, 1));
            node.Routes.Add(route);
        }
        foreach (var source in kb.Sources(item).OrderBy(static s => s.Key, StringComparer.Ordinal))
        {
            var key = "src:" + source.Key;
            if (Banned(key) || !string.Equals(source.Item, item, StringComparison.Ordinal))
            {
                continue;
            }
            // Expected units per gathering action: the yield times the chance, with the chance
            // read per mille and clamped to 0..1000, and the result floored at 0.02. E.g. a yield
            // of 2 at 250 per mille gives 0.5, so the per-unit cost doubles the base. Sources with
            // no chance are dropped right after.
            var yield = Math.Max(0.02, source.Yield * Math.Max(0, Math.Min(1000, source.ChancePermille)) / 1000.0);
            if (source.ChancePermille <= 0)
            {
                continue;
            }
            switch (source.Kind)
            {
                case CkSourceKind.Pickable:
                    // Picking costs 16 per unit of yield, scaled by the risk multiplier of the
                    // safest biome tier the source grows in.
                    node.Routes.Add(new Route { Kind = RouteKind.Pick, Key = key, Yield = yield, Base = 16.0 * source.Yield * CampaignPolicy.RiskMultiplier(CampaignPolicy.BiomeRisk(TierOf(source.Biomes))), Source = source, Risk = CampaignPolicy.BiomeRisk(TierOf(source.Biomes)), Tier = TierOf(source.Biomes) });
                    break;
                case CkSourceKind.Harvest:
                    // Harvesting costs 14 per unit of yield, scaled the same way. It needs a tool
                    // of the source's skill at its minimum tier, and a deposit also needs its
                    // place to be found.
                    var htier = TierOf(source.Biomes);
                    var route = new Route { Kind = RouteKind.Harvest, Key = key, Yield = yield, Base = 14.0 * source.Yield * CampaignPolicy.RiskMultiplier(CampaignPolicy.BiomeRisk(htier)), Source = source, Risk = CampaignPolicy.BiomeRisk(htier), Tier = htier };
                    if (source.Skill.Length > 0)
                    {
                        route.Capabilities.Add(ToolId(source.Skill, source.MinTier));
                    }
                    if (source.Deposit)
                    {
                        route.Place = source.Id;
                        route.Capabilities.Add(PlaceId(source.Id));
                        NotePlace(PlaceId(source.Id), htier, SafestBiome(source.Biomes));
                    }
                    node.Routes.Add(route);
                    break;
                case CkSourceKind.Creature:
                    // A creature source whose creature the knowledge base does not know gives no
                    // route.
                    var creature = kb.Creature(source.Id);
                    if (creature is null)
                    {
                        continue;
                    }
                    var ctier = TierOf(creature.Biomes);
                    var risk = CampaignPolicy.CreatureRisk(creature, ctier);
                    if (creature.IsBoss)
                    {
                        var altar = kb.AltarOf(creature.Id);
                        if (altar is null || altar.OfferingItem.Length == 0 || altar.OfferingAmount < 1)
                        {
                            // Nobody knows how to bring this boss here; do not invent the offering. The route simply does not exist.
                            continue;
                        }
                        // A boss drop costs 900 scaled by the creature's risk. The offering is its
                        // input (so one offering set per run, see Quantities), and the altar
                        // location becomes a place capability when one is known.
                        var boss = new Route { Kind = RouteKind.Boss, Key = key, Yield = yield, Base = 900.0 * CampaignPolicy.RiskMultiplier(risk), Risk = risk, Source = source, Altar = altar, Boss = creature.Id, Creature = creature.Id, Place = altar.Location, Tier = ctier };
                        AddInput(boss, altar.OfferingItem, altar.OfferingAmount);
                        if (altar.Location.Length > 0)
                        {
                            boss.Capabilities.Add(PlaceId(altar.Location));
                            NotePlace(PlaceId(altar.Location), ctier, SafestBiome(creature.Biomes));
                        }
                        node.Routes.Add(boss);
                    }
                    else
                    {
                        // A hunt costs 180 scaled by the creature's risk, aimed at the safest
                        // biome it lives in.
                        var hunt = new Route { Kind = RouteKind.Hunt, Key = key, Yield = yield, Base = 180.0 * CampaignPolicy.RiskMultiplier(risk), Risk = risk, Source = source, Creature = creature.Id, Biome = SafestBiome(creature.Biomes), Tier = ctier };
                        if (creature.GateKey.Length > 0 && !facts.GlobalKeys.Contains(creature.GateKey))
                        {
                            // It guards a passage and the passage is not open: the way in is to defeat its owner first.
                            var owner = (kb as ICampaignGateKnowledge)?.BossOfKey(creature.GateKey) ?? "";
                            // The route is dropped when no owner of the gate key can be found
                            // (including when the knowledge base does not expose gate knowledge)
                            // or when the creature owns its own gate, since the hunt would then
                            // require itself.
                            if (owner.Length == 0 || string.Equals(owner, creature.Id, StringComparison.Ordinal))
                            {
                                continue;
                            }
                            hunt.Capabilities.Add("@defeat:" + owner);
                        }
                        node.Routes.Add(hunt);
                    }
                    break;
                case CkSourceKind.Tap:
                {
                    // A tap source gathers by building a piece at the source; without a known
                    // piece that has inputs there is no route.
                    var tapPiece = source.Via.Length > 0 ? kb.Piece(source.Via) : null;
                    if (tapPiece is null || tapPiece.Inputs.Count == 0)
                    {
                        continue;
                    }
                    var ttier = TierOf(source.Biomes);
                    var trisk = CampaignPolicy.BiomeRisk(ttier);
                    // KitOnce marks the piece materials as needed once for the whole gathering,
                    // not per run. Yield is at least 1 and building adds 240 to the base.
                    var tap = new Route
                    {
                        Kind = RouteKind.Harvest,
                        Key = key,
                        Yield = Math.Max(1, source.Yield),
                        Base = 14.0 * source.Yield * CampaignPolicy.RiskMultiplier(trisk) + 240,
                        Source = source,
                        Risk = trisk,
                        Tier = ttier,
                        Place = source.Id,
                        Piece = tapPiece.Id,
                        Biome = SafestBiome(source.Biomes),
                        KitOnce = true,
                    };
                    foreach (var ingredient in tapPiece.Inputs)
                    {
                        AddInput(tap, ingredient.Item, ingredient.Amount);
                    }
                    // When the tap piece names a different piece as its station, that piece's
                    // materials are added too, so both are built.
                    var parent = tapPiece.Station.Length > 0 && !string.Equals(tapPiece.Station, tapPiece.Id, StringComparison.Ordinal) ? kb.Piece(tapPiece.Station) : null;
                    if (parent is not null)
                    {
                        foreach (var ingredient in parent.Inputs)
                        {
                            AddInput(tap, ingredient.Item, ingredient.Amount);
                        }
                    }
                    if (tapPiece.BuildTool.Length > 0)
                    {
                        tap.Capabilities.Add(ToolId("build:" + tapPiece.BuildTool, 0));
                    }
                    node.Routes.Add(tap);
                    break;
                }
                case CkSourceKind.Loot:
                    // Loot uses the location's biomes when it has any and the source's biomes
                    // otherwise. A dungeon location uses dungeon risk, and the route costs 600
                    // scaled by that risk and needs the place to be found.
                    var location = kb.Location(source.Id);
                    var biomes = location is not null && location.Biomes.Count > 0 ? location.Biomes : source.Biomes;
                    var ltier = TierOf(biomes);
                    var lrisk = location is not null && location.IsDungeon ? CampaignPolicy.DungeonRisk(ltier) : CampaignPolicy.BiomeRisk(ltier);
                    var loot = new Route { Kind = RouteKind.Loot, Key = key, Yield = yield, Base = 600.0 * CampaignPolicy.RiskMultiplier(lrisk), Risk = lrisk, Source = source, Place = source.Id, Biome = biomes.Count > 0 ? biomes[0] : "", Tier = ltier };
                    loot.Capabilities.Add(PlaceId(source.Id));
                    NotePlace(PlaceId(source.Id), ltier, biomes.Count > 0 ? biomes[0] : "");
                    node.Routes.Add(loot);
                    break;
            }
        }
    }

    /// <summary>The extension pieces that raise a station by the given number of levels, lightest first; a stacking piece fills what the others leave.</summary>
    private List<string> ExtensionSequence(string station, int levels)
    {
        // Candidates are extensions with a known piece and a positive bonus, lightest first by
        // total material count, then by id. Each non-stacking piece fills one level until the
        // count is reached, then the lightest stacking piece repeats for the rest. E.g. for 4
        // levels with non-stacking A and B and stacking C the result is [A, B, C, C]; without a
        // stacking piece and only two non-stacking ones, 3 levels give just [A, B].
        var sequence = new List<string>();
        var data = kb.Station(station);
        if (data is null)
        {
            return sequence;
        }
        var candidates = data.Extensions
            .Where(e => e.Piece.Length > 0 && e.LevelBonus >= 1 && kb.Piece(e.Piece) is not null)
            .OrderBy(e => PieceWeight(e.Piece))
            .ThenBy(static e => e.Piece, StringComparer.Ordinal)
            .ToList();
        foreach (var extension in candidates)
        {
            if (!extension.Stacks && sequence.Count < levels && !sequence.Contains(extension.Piece))
            {
                sequence.Add(extension.Piece);
            }
        }
        var stacking = candidates.FirstOrDefault(static e => e.Stacks);
        while (stacking is not null && sequence.Count < levels)
        {
            sequence.Add(stacking.Piece);
        }
        return sequence;
    }

    private void ExpandStation(Node node)
    {
        // A station already at or above the level is present and costs nothing.
        if (facts.StationLevel(node.Name) >= node.Level)
        {
            node.Routes.Add(new Route { Kind = RouteKind.Present, Key = "present:" + node.Id });
            return;
        }
        // Level 1 means building the station piece itself: it costs 240 plus materials, needs the
        // piece's build tool, and needs its own crafting station when that is a different piece.
        if (node.Level <= 1)
        {
            var piece = kb.Piece(node.Name);
            if (piece is null || piece.Inputs.Count == 0)
            {
                return;
            }
            var key = "build:" + piece.Id;
            if (Banned(key))
            {
                return;
            }
            var build = new Route { Kind = RouteKind.BuildPiece, Key = key, Base = 240, Piece = piece.Id, Station = piece.Station, StationLevel = Math.Max(1, piece.StationLevel) };
            foreach (var input in piece.Inputs)
            {
                AddInput(build, input.Item, input.Amount);
            }
            if (piece.BuildTool.Length > 0)
            {
                build.Capabilities.Add(ToolId("build:" + piece.BuildTool, 0));
            }
            if (piece.Station.Length > 0 && !string.Equals(piece.Station, piece.Id, StringComparison.Ordinal))
            {
                build.Capabilities.Add(StationId(piece.Station, build.StationLevel));
            }
            node.Routes.Add(build);
            return;
        }
        // Level N needs a chain of N-1 extension pieces; without one the level has no route.
        var sequence = ExtensionSequence(node.Name, node.Level - 1);
        if (sequence.Count < node.Level - 1)
        {
            return;
        }
        var station = kb.Station(node.Name);
        if (station is null)
        {
            return;
        }
        foreach (var extension in station.Extensions.Where(static e => e.Piece.Length > 0 && e.LevelBonus >= 1).OrderBy(static e => e.Piece, StringComparer.Ordinal))
        {
            var piece = kb.Piece(extension.Piece);
            if (piece is null)
            {
                continue;
            }
            // The key includes the station, piece and level, so a ban can target one extension at
            // one level.
            var key = "ext:" + node.Name + ":" + piece.Id + "#" + node.Level.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (Banned(key))
            {
                continue;
            }
            var route = new Route { Kind = RouteKind.BuildExtension, Key = key, Base = 120, Piece = piece.Id, Parent = node.Name, Station = piece.Station, StationLevel = Math.Max(1, piece.StationLevel), Stacks = extension.Stacks };
            foreach (var input in piece.Inputs)
            {
                AddInput(route, input.Item, input.Amount);
            }
            if (piece.BuildTool.Length > 0)
            {
                route.Capabilities.Add(ToolId("build:" + piece.BuildTool, 0));
            }
            // Each extension route needs the same station one level lower, so level 3 chains down
            // to level 2 and then to the level-1 build. ResolveExtensions later stops the levels
            // of one chain from reusing a non-stacking piece.
            route.Capabilities.Add(StationId(node.Name, node.Level - 1));
            if (piece.Station.Length > 0 && !string.Equals(piece.Station, node.Name, StringComparison.Ordinal))
            {
                route.Capabilities.Add(StationId(piece.Station, route.StationLevel));
            }
            node.Routes.Add(route);
        }
    }

    /// <summary>
    /// True when any positive inventory stack or any equipped item has the skill at or above the
    /// tier.
    /// </summary>
    private bool HoldsTool(string skill, int tier)
    {
        foreach (var entry in facts.Inventory)
        {
            if (entry.Value <= 0)
            {
                continue;
            }
            var item = kb.Item(entry.Key);
            if (item is not null && item.Skill == skill && item.ToolTier >= tier)
            {
                return true;
            }
        }
        foreach (var entry in facts.Equipped)
        {
            var item = kb.Item(entry);
            if (item is not null && item.Skill == skill && item.ToolTier >= tier)
            {
                return true;
            }
        }
        return false;
    }

    private void ExpandTool(Node node)
    {
        // Build tools need the exact item: holding any count of it makes the node present,
        // otherwise the route is to obtain one of it.
        if (node.Name.StartsWith("build:", StringComparison.Ordinal))
        {
            // A hammer or hoe: whatever it builds with lives in the recipe itself, so this is just a have-it-or-craft-it node.
            var id = node.Name[6..];
            if (facts.CountAll(id) > 0)
            {
                node.Routes.Add(new Route { Kind = RouteKind.Present, Key = "present:" + node.Id });
                return;
            }
            var key = "tool:" + id;
            if (Banned(key))
            {
                return;
            }
            // A tool alias costs nothing of its own, so its cost is exactly the cost of the one
            // item it takes as input.
            var route = new Route { Kind = RouteKind.ToolAlias, Key = key, Base = 0 };
            AddInput(route, id, 1);
            node.Routes.Add(route);
            return;
        }
        // A skill tool node is present when any held or equipped item reaches its tier.
        if (HoldsTool(node.Name, node.Level))
        {
            node.Routes.Add(new Route { Kind = RouteKind.Present, Key = "present:" + node.Id });
            return;
        }
        // Any item of the skill at or above the tier will do; the lowest tiers are offered first, at most twelve of them.
        foreach (var item in kb.Items.Where(i => i.Skill == node.Name && i.ToolTier >= node.Level && !i.IsArmor && i.Id.Length > 0).OrderBy(static i => i.ToolTier).ThenBy(static i => i.Id, StringComparer.Ordinal).Take(12).ToList())
        {
            var key = "tool:" + item.Id;
            if (Banned(key))
            {
                continue;
            }
            var route = new Route { Kind = RouteKind.ToolAlias, Key = key, Base = 0 };
            AddInput(route, item.Id, 1);
            node.Routes.Add(route);
        }
    }

    private void ExpandPlace(Node node)
    {
        // A place the player already knows is present.
        if (facts.Knows(node.Name))
        {
            node.Routes.Add(new Route { Kind = RouteKind.Present, Key = "present:" + node.Id });
            return;
        }
        var key = "find:" + node.Name;
        if (Banned(key))
        {
            return;
        }
        // The tier comes from the route that needed the place (0 when none noted one). A place the
        // knowledge base knows as a location costs 300 to find, any other place 240.
        placeTier.TryGetValue(node.Id, out var tier);
        var dungeon = kb.Location(node.Name) is not null;
        node.Routes.Add(new Route { Kind = RouteKind.FindPlace, Key = key, Base = dungeon ? 300 : 240, Risk = CampaignPolicy.BiomeRisk(tier), Place = node.Name, Biome = placeBiome.TryGetValue(node.Id, out var biome) && biome.Length > 0 ? biome : FirstBiome(node.Name) });
    }

    private string FirstBiome(string place)
    {
        var location = kb.Location(place);
        return location is null ? "" : SafestBiome(location.Biomes);
    }

    /// <summary>
    /// A structure defined in options takes precedence over the knowledge base piece of the same
    /// id; the piece is converted to a structure with its station and inputs.
    /// </summary>
    private CkStructure? StructureOf(string id)
    {
        if (options.Structures is not null && options.Structures.TryGet(id, out var custom) && custom is not null)
        {
            return custom;
        }
        var piece = kb.Piece(id);
        return piece is null ? null : new CkStructure(piece.Id, piece.English, piece.Station, piece.StationLevel, piece.Inputs);
    }

    private void ExpandStructure(Node node)
    {
        // A structure already recorded on the board as built is present.
        if (facts.Board.TryGet(CampaignBoardKeys.Built(node.Name), out _))
        {
            node.Routes.Add(new Route { Kind = RouteKind.Present, Key = "present:" + node.Id });
            return;
        }
        var structure = StructureOf(node.Name);
        if (structure is null)
        {
            return;
        }
        var key = "structure:" + structure.Id;
        if (Banned(key))
        {
            return;
        }
        // Building a structure costs 480 plus its materials, and needs the piece's build tool when
        // the piece is known and its station when one is named.
        var route = new Route { Kind = RouteKind.BuildStructure, Key = key, Base = 480, Structure = structure, Piece = structure.Id, Station = structure.Station, StationLevel = Math.Max(1, structure.StationLevel) };
        foreach (var input in structure.Inputs)
        {
            AddInput(route, input.Item, input.Amount);
        }
        var piece = kb.Piece(structure.Id);
        if (piece is not null && piece.BuildTool.Length > 0)
        {
            route.Capabilities.Add(ToolId("build:" + piece.BuildTool, 0));
        }
        if (structure.Station.Length > 0)
        {
            route.Capabilities.Add(StationId(structure.Station, route.StationLevel));
        }
        node.Routes.Add(route);
    }

    private void ExpandDefeat(Node node)
    {
        // A creature the knowledge base does not know leaves the defeat node without routes, so
        // its cost stays infinite.
        var creature = kb.Creature(node.Name);
        if (creature is null)
        {
            return;
        }
        // Either the world's global defeat key or the board's own record counts as the boss being
        // defeated.
        if ((creature.DefeatKey.Length > 0 && facts.GlobalKeys.Contains(creature.DefeatKey))
            || facts.Board.TryGet(CampaignBoardKeys.BossDefeated(creature.Id), out _))
        {
            node.Routes.Add(new Route { Kind = RouteKind.Present, Key = "present:" + node.Id });
            return;
        }
        var altar = kb.AltarOf(creature.Id);
        var key = "defeat:" + creature.Id;
        if (Banned(key))
        {
            return;
        }
        var tier = TierOf(creature.Biomes);
        var risk = CampaignPolicy.CreatureRisk(creature, tier);
        var route = new Route { Kind = RouteKind.DefeatBoss, Key = key, Base = 900.0 * CampaignPolicy.RiskMultiplier(risk), Risk = risk, Boss = creature.Id, Creature = creature.Id, Altar = altar, Biome = SafestBiome(creature.Biomes) };
        // With a usable altar the defeat takes the offering as input and the altar location as a
        // place; without one the route has no inputs and Emit turns it into a plain defeat phase
        // instead of summon and fight.
        if (altar is not null && altar.OfferingItem.Length > 0 && altar.OfferingAmount > 0)
        {
            AddInput(route, altar.OfferingItem, altar.OfferingAmount);
            route.Place = altar.Location;
            if (altar.Location.Length > 0)
            {
                route.Capabilities.Add(PlaceId(altar.Location));
                NotePlace(PlaceId(altar.Location), tier, SafestBiome(creature.Biomes));
            }
        }
        node.Routes.Add(route);
    }

    private void ExpandExplore(Node node)
    {
        var biome = kb.Biome(node.Name);
        if (biome is null)
        {
            return;
        }
        var key = "explore:" + biome.Id;
        if (Banned(key))
        {
            return;
        }
        // Exploring costs 300 per tier step, counting tier 0 as one step; e.g. a tier-2 biome
        // costs 900.
        node.Routes.Add(new Route { Kind = RouteKind.ExploreBiome, Key = key, Base = 300.0 * (1 + Math.Max(0, biome.Tier)), Risk = CampaignPolicy.BiomeRisk(biome.Tier), Biome = biome.Id });
    }

    private void ExpandSweep(Node node)
    {
        // A place already recorded on the board as swept is present.
        if (facts.Board.TryGet(CampaignBoardKeys.Swept(node.Name), out _))
        {
            node.Routes.Add(new Route { Kind = RouteKind.Present, Key = "present:" + node.Id });
            return;
        }
        var key = "sweep:" + node.Name;
        if (Banned(key))
        {
            return;
        }
        var location = kb.Location(node.Name);
        var biomes = location is null ? new string[0] : location.Biomes;
        var tier = TierOf(biomes);
        // An unknown location has no biomes, so its tier is 0, and it is treated as a dungeon for
        // risk.
        var risk = location is null || location.IsDungeon ? CampaignPolicy.DungeonRisk(tier) : CampaignPolicy.BiomeRisk(tier);
        // A sweep costs 600 scaled by risk, needs its place to be found, and records the place's
        // tier and first biome for ExpandPlace.
        var route = new Route { Kind = RouteKind.Sweep, Key = key, Base = 600.0 * CampaignPolicy.RiskMultiplier(risk), Risk = risk, Place = node.Name, Biome = biomes.Count > 0 ? biomes[0] : "", Tier = tier };
        route.Capabilities.Add(PlaceId(node.Name));
        NotePlace(PlaceId(node.Name), tier, biomes.Count > 0 ? biomes[0] : "");
        node.Routes.Add(route);
    }

    /// <summary>
    /// Resolves a dungeon name to a concrete place. Candidates unknown to the knowledge base are
    /// skipped; among those the player knows, the one nearest the base wins, with ties keeping the
    /// earlier candidate. If the player knows none of them, the first candidate the knowledge base
    /// knows is returned, and "" when there is none.
    /// </summary>
    private string SweepPlace(string named)
    {
        var chosen = "";
        var first = "";
        var chosenDistance = float.PositiveInfinity;
        foreach (var candidate in DungeonSweepOrders.Candidates(named))
        {
            if (kb.Location(candidate) is null)
            {
                continue;
            }
            if (first.Length == 0)
            {
                first = candidate;
            }
            if (!facts.Knows(candidate))
            {
                continue;
            }
            // The live position is preferred, then the position recorded on the board. With
            // neither, or with an unknown base, the distance is float.MaxValue, so any measured
            // candidate beats it but the first candidate is still chosen when nothing is measured.
            var point = facts.KnownPlacePoints.TryGetValue(candidate, out var live) && live.Known
                ? live
                : facts.Board.TryGet(CampaignBoardKeys.Location(candidate), out var recorded) && recorded is not null && recorded.Point.Known
                    ? recorded.Point
                    : CampaignPoint.Unknown;
            var distance = point.Known && facts.Base.Known ? facts.Base.DistanceTo(point) : float.MaxValue;
            if (chosen.Length == 0 || distance < chosenDistance)
            {
                chosen = candidate;
                chosenDistance = distance;
            }
        }
        return chosen.Length > 0 ? chosen : first;
    }

    // ------------------------------------------------------------------ costs

    private double RouteCost(Route route, out CampaignRisk risk)
        => RouteCost(route, out risk, out _);

    /// <summary>Route cost, with the highest tier among everything the route consumes or needs; route selection ranks that tier before the cost.</summary>
    private double RouteCost(Route route, out CampaignRisk risk, out int tier)
    {
        // Per-unit cost of a route from the current child costs. A present route is free at tier
        // 0, and any missing or infinite child makes the route infinite. Risk is the highest of
        // the route and all its children, and tier is the highest of the route tier and the
        // children's MaxTier.
        risk = route.Risk;
        tier = route.Tier;
        if (route.Kind == RouteKind.Present)
        {
            // The node is already satisfied: free, at tier zero.
            tier = 0;
            return 0;
        }
        var cost = route.Base;
        double ingredients = 0;
        foreach (var requirement in route.Inputs)
        {
            if (!nodes.TryGetValue(requirement.Key, out var child) || double.IsInfinity(child.Cost))
            {
                return double.PositiveInfinity;
            }
            ingredients += child.Cost * requirement.Value;
            risk = CampaignPolicy.Max(risk, child.Risk);
            if (child.MaxTier > tier)
            {
                tier = child.MaxTier;
            }
        }
        // Capabilities (devices, tools, places) are shared infrastructure: one level-2 workbench serves every chain, so they cost one line each, not a share.
        var total = (cost + ingredients) / Math.Max(0.0001, route.Yield);
        foreach (var capability in route.Capabilities)
        {
            if (!nodes.TryGetValue(capability, out var child) || double.IsInfinity(child.Cost))
            {
                return double.PositiveInfinity;
            }
            total += child.Cost;
            risk = CampaignPolicy.Max(risk, child.Risk);
            if (child.MaxTier > tier)
            {
                tier = child.MaxTier;
            }
        }
        if (options.PreferredRoutes.Count > 0 && options.PreferredRoutes.Contains(route.Key))
        {
            total *= 0.6;
        }
        return total;
    }

    /// <summary>
    /// Settles node costs by repeated relaxation until a round changes nothing, bounded at the node
    /// count plus 8 rounds. Infinite costs at the start mean a node becomes finite only once some
    /// route's children all are, so cycles with no other way in stay infinite.
    /// </summary>
    private void ComputeCosts()
    {
        // Nodes are visited in id order so the chosen routes do not depend on the order of discovery.
        var ordered = nodes.Values.OrderBy(static n => n.Id, StringComparer.Ordinal).ToList();
        // The bound stops the loop when choices keep changing, for example when the tier-first
        // ranking moves between routes.
        var bound = ordered.Count + 8;
        for (var round = 0; round < bound; round++)
        {
            var changed = false;
            foreach (var node in ordered)
            {
                Route? bestRoute = null;
                var bestCost = double.PositiveInfinity;
                var bestRisk = CampaignRisk.Low;
                var bestTier = 0;
                foreach (var route in node.Routes)
                {
                    var value = RouteCost(route, out var routeRisk, out var routeTier);
                    if (double.IsInfinity(value))
                    {
                        continue;
                    }
                    // Ranking: lower tier first, then lower cost (beyond 1e-9), then lower risk,
                    // then the ordinal smaller key. A cheap route through a higher tier therefore
                    // loses to a dearer one that stays in a lower tier.
                    if (bestRoute is null || routeTier < bestTier || (routeTier == bestTier && (value < bestCost - 1e-9 || (Math.Abs(value - bestCost) <= 1e-9 && (routeRisk < bestRisk || (routeRisk == bestRisk && string.CompareOrdinal(route.Key, bestRoute.Key) < 0))))))
                    {
                        bestRoute = route;
                        bestCost = value;
                        bestRisk = routeRisk;
                        bestTier = routeTier;
                    }
                }
                // A node that has no finite route but is held still gets cost 1 with no best
                // route; Quantities covers it from holdings and fails only if the holdings are not
                // enough.
                if (node.Kind == NodeKind.Item && facts.CountPlannable(node.Name) > 0 && bestCost > 1)
                {
                    // An item already on hand never costs more than one unit, whatever its routes cost.
                    bestCost = 1;
                    bestTier = 0;
                    if (bestRoute is null)
                    {
                        bestRisk = CampaignRisk.Low;
                    }
                }
                // A node with no usable route keeps its previous values, which start as infinite
                // cost.
                if (bestRoute is null && double.IsInfinity(bestCost))
                {
                    continue;
                }
                if (!ReferenceEquals(node.Best, bestRoute) || Math.Abs(node.Cost - bestCost) > 1e-9 || double.IsInfinity(node.Cost) || node.MaxTier != bestTier)
                {
                    changed = true;
                }
                node.Best = bestRoute;
                node.Cost = bestCost;
                node.Risk = bestRisk;
                node.MaxTier = bestTier;
            }
            if (!changed)
            {
                break;
            }
        }
    }
    // ------------------------------------------------------------------ extraction

    private IEnumerable<string> Children(Node node)
    {
        // Children along the chosen route only; a node without a best route has none, and a
        // present route has no inputs or capabilities.
        if (node.Best is null)
        {
            yield break;
        }
        foreach (var input in node.Best.Inputs)
        {
            yield return input.Key;
        }
        foreach (var capability in node.Best.Capabilities)
        {
            yield return capability;
        }
    }

    /// <summary>
    /// Depth-first post-order over the best routes from the roots, with children visited in ordinal
    /// order, then reversed so every node comes before the nodes it needs. State 1 marks a node on
    /// the current path and 2 a finished one; meeting a node still at 1 is a back edge, and the
    /// first one found is reported as the cycle.
    /// </summary>
    private List<string> TopologicalOrder(IEnumerable<string> roots, out string cycle)
    {
        cycle = "";
        var state = new Dictionary<string, int>(StringComparer.Ordinal);
        var post = new List<string>();
        var found = "";
        void Visit(string id)
        {
            if (state.TryGetValue(id, out var mark))
            {
                if (mark == 1 && found.Length == 0)
                {
                    found = id;
                }
                return;
            }
            state[id] = 1;
            // Ids with no node still appear in the order; Quantities skips them.
            if (nodes.TryGetValue(id, out var node))
            {
                foreach (var child in Children(node).OrderBy(static c => c, StringComparer.Ordinal))
                {
                    Visit(child);
                }
            }
            state[id] = 2;
            post.Add(id);
        }
        foreach (var root in roots)
        {
            Visit(root);
        }
        cycle = found;
        post.Reverse();
        return post;
    }

    /// <summary>
    /// Every failure reports how many nodes the run created.
    /// </summary>
    private CampaignPlanResult Fail(CampaignPlanStatus status, CampaignBlock block, string code, string subject, string reason)
        => new() { Status = status, Block = block, Code = code, Subject = subject, Reason = reason, NodesVisited = nodes.Count };

    /// <summary>
    /// Explains why a node has infinite cost by walking down through infinite-cost children,
    /// looking at every route and not just the best one, for at most 48 steps. At each step it
    /// takes the first unvisited infinite child; when only visited ones remain it reports a cycle.
    /// The returned id is the last item node on the path, or the stuck node itself when that is an
    /// item. E.g. sword needs iron, iron needs ore, and ore has no routes: the walk ends at ore and
    /// returns it.
    /// </summary>
    private string Diagnose(string id, out bool cycle)
    {
        cycle = false;
        var walk = new HashSet<string>(StringComparer.Ordinal);
        var current = id;
        var named = id;
        for (var step = 0; step < 48; step++)
        {
            if (!nodes.TryGetValue(current, out var node))
            {
                break;
            }
            walk.Add(current);
            if (node.Kind == NodeKind.Item)
            {
                named = current;
            }
            var next = "";
            var revisit = "";
            foreach (var route in node.Routes)
            {
                foreach (var child in route.Inputs.Select(static i => i.Key).Concat(route.Capabilities))
                {
                    if (!nodes.TryGetValue(child, out var candidate) || !double.IsInfinity(candidate.Cost))
                    {
                        continue;
                    }
                    if (walk.Contains(child))
                    {
                        if (revisit.Length == 0)
                        {
                            revisit = child;
                        }
                    }
                    else if (next.Length == 0)
                    {
                        next = child;
                    }
                }
                if (next.Length > 0)
                {
                    break;
                }
            }
            if (next.Length == 0)
            {
                if (revisit.Length > 0)
                {
                    cycle = true;
                    var last = nodes.TryGetValue(revisit, out var look) ? look : null;
                    // For a cycle, the revisited node is returned when it is an item, otherwise
                    // the last item seen on the path.
                    if (last is null || last.Kind != NodeKind.Item)
                    {
                        return named;
                    }
                    return revisit;
                }
                return node.Kind != NodeKind.Item ? named : current;
            }
            current = next;
        }
        return current;
    }

    private static string Label(string nodeId)
    {
        // Station and tool nodes keep their level in the identity; as a subject of the result they are still one thing.
        if (nodeId.StartsWith("@station:", StringComparison.Ordinal) || nodeId.StartsWith("@tool:", StringComparison.Ordinal))
        {
            var rest = nodeId[(nodeId.IndexOf(':') + 1)..];
            var at = rest.LastIndexOf('#');
            var name = at > 0 ? rest[..at] : rest;
            return name.StartsWith("build:", StringComparison.Ordinal) ? "build tool " + name[6..] : name;
        }
        if (nodeId.StartsWith("@", StringComparison.Ordinal))
        {
            var at = nodeId.IndexOf(':');
            return at < 0 ? nodeId : nodeId[(at + 1)..];
        }
        return nodeId;
    }

    /// <summary>
    /// Narrows a 64-bit sum to the 0..100000 range every quantity in this run keeps.
    /// </summary>
    private static int Clamp(long value) => (int)Math.Max(0, Math.Min(100000, value));

    // ------------------------------------------------------------------ quantities

    private bool IsKillGoal(CampaignTarget target)
        => target.Kind == CampaignTargetKind.Creature && request.Targets.Any(static t => t.Kind == CampaignTargetKind.Item || t.Kind == CampaignTargetKind.Stock);

    /// <summary>
    /// Deadline for a phase: boss fights by the boss's health (0 when unknown), hunts by the
    /// requested kill count when there is one, everything else by kind and amount.
    /// </summary>
    private int BudgetOf(CampaignPhaseKind kind, string primary, int amount)
    {
        if (kind == CampaignPhaseKind.FightBoss)
        {
            return CampaignPolicy.FightBossBudgetSeconds(kb.Creature(primary)?.Health ?? 0);
        }
        if (kind == CampaignPhaseKind.HuntCreature)
        {
            // A culling number is what the player asked for, not the stock default; the deadline has to cover all of them.
            var goal = KillGoalOf(primary);
            if (goal > 0)
            {
                return CampaignPolicy.HuntKillBudgetSeconds(goal);
            }
        }
        return CampaignPolicy.BudgetSeconds(kind, amount);
    }

    /// <summary>
    /// The largest amount among kill-goal targets for this creature, matching names
    /// case-insensitively; 0 when there is none.
    /// </summary>
    private int KillGoalOf(string creature)
    {
        if (string.IsNullOrEmpty(creature))
        {
            return 0;
        }
        var goal = 0;
        foreach (var target in request.Targets)
        {
            if (IsKillGoal(target) && string.Equals(target.Item, creature, StringComparison.OrdinalIgnoreCase))
            {
                goal = Math.Max(goal, target.Amount);
            }
        }
        return goal;
    }

    /// <summary>
    /// Open while the board's kill tally for the creature is below the requested count.
    /// </summary>
    private bool KillOrderOpen(string creature)
    {
        var goal = KillGoalOf(creature);
        return goal > 0 && HuntKillTally.Count(facts.Board, creature) < goal;
    }

    /// <summary>
    /// Decides whether an item's holdings are ignored: either the chosen route hunts a creature
    /// with an open kill order, or some kill order is still open and the item is itself requested
    /// by an item or stock target.
    /// </summary>
    private bool KillOrderHolds(string item, Route? route)
    {
        if (route is not null && route.Kind == RouteKind.Hunt && KillOrderOpen(route.Creature))
        {
            return true;
        }
        foreach (var target in request.Targets)
        {
            if (!IsKillGoal(target) || !KillOrderOpen(target.Item))
            {
                continue;
            }
            // Only an item the request itself asks for is held.
            if (request.Targets.Any(x => (x.Kind == CampaignTargetKind.Item || x.Kind == CampaignTargetKind.Stock) && string.Equals(x.Item, item, StringComparison.Ordinal)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sums demand with clamping and remembers only the first parent, so later parents raise the
    /// amount without changing the explanation.
    /// </summary>
    private void AddNeed(string child, long amount, string parent)
    {
        _ = need.TryGetValue(child, out var have);
        need[child] = Clamp(have + amount);
        if (!needFor.ContainsKey(child))
        {
            needFor[child] = parent;
        }
    }

    /// <summary>Projects net quantities over the realised solution, groups dependents into phases, orders them, carries over progress, and renders the result.</summary>
    public CampaignPlanResult Execute()
    {
        // Each root is a node id with the amount demanded of it; non-item roots are demanded once.
        var roots = new List<KeyValuePair<string, int>>();
        var wholeDungeon = request.Targets.Any(static t => t.Kind == CampaignTargetKind.Dungeon);
        // When a dungeon target is present, the first item target becomes the goal item of the
        // sweep instead of a root of its own.
        var wholeItem = wholeDungeon ? request.Targets.FirstOrDefault(static t => t.Kind == CampaignTargetKind.Item) : null;
        foreach (var target in request.Targets)
        {
            if (wholeDungeon && target.Kind == CampaignTargetKind.Item)
            {
                // The other half of a whole-dungeon request: it becomes one sweep spec below, never one per half.
                continue;
            }
            switch (target.Kind)
            {
                case CampaignTargetKind.Dungeon:
                {
                    // A dungeon name resolves to the nearest known place among its candidates.
                    var place = SweepPlace(target.Item);
                    if (place.Length == 0)
                    {
                        return Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.NoKnowledge, "unknown_place", target.Item, "dungeon " + target.Item);
                    }
                    // Without an item target the goal is the place's primary sweep item, which
                    // must be an item the knowledge base knows.
                    var goal = wholeItem?.Item ?? DungeonSweepOrders.Primary(place);
                    if (goal.Length == 0 || kb.Item(goal) is null)
                    {
                        return Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.UnknownItem, "unknown_item", goal, "sweep item " + goal + " of " + place);
                    }
                    var trophy = wholeItem ?? target;
                    // In Total mode the amount is added on top of what is already held, e.g. 3
                    // held and 2 asked give 5; in any other mode it is at least 1.
                    var amount = trophy.Mode == (byte)CampaignAmount.Total
                        ? Clamp((long)facts.CountAll(goal) + Math.Max(1, trophy.Amount))
                        : Math.Max(1, trophy.Amount);
                    sweeps[place] = new KeyValuePair<string, int>(goal, amount);
                    sweepOf[target.Item] = place;
                    var sweepId = "@sweep:" + place;
                    roots.Add(new KeyValuePair<string, int>(sweepId, 1));
                    break;
                }
                case CampaignTargetKind.Station:
                    if (kb.Piece(target.Item) is null && kb.Station(target.Item) is null)
                    {
                        return Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.NoKnowledge, "unknown_station", target.Item, "station " + target.Item);
                    }
                    // A station target below level 1 is raised to level 1.
                    var station = StationId(target.Item, Math.Max(1, target.Level));
                    roots.Add(new KeyValuePair<string, int>(station, 1));
                    break;
                case CampaignTargetKind.Structure:
                    if (StructureOf(target.Item) is null)
                    {
                        return Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.NoKnowledge, "unknown_structure", target.Item, "structure " + target.Item);
                    }
                    var structure = "@structure:" + target.Item;
                    roots.Add(new KeyValuePair<string, int>(structure, 1));
                    break;
                case CampaignTargetKind.Boss:
                case CampaignTargetKind.Creature:
                    // A kill goal leaves the switch with continue, so it adds no root and no root
                    // id.
                    if (IsKillGoal(target))
                    {
                        // Planned below as a standing requirement the cycle's kills are summed against, not as a single fight.
                        continue;
                    }
                    if (kb.Creature(target.Item) is null)
                    {
                        return Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.NoKnowledge, "unknown_boss", target.Item, "creature " + target.Item);
                    }
                    var defeat = "@defeat:" + target.Item;
                    roots.Add(new KeyValuePair<string, int>(defeat, 1));
                    break;
                case CampaignTargetKind.Biome:
                    if (kb.Biome(target.Item) is null)
                    {
                        return Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.NoKnowledge, "unknown_biome", target.Item, "biome " + target.Item);
                    }
                    var explore = "@explore:" + target.Item;
                    roots.Add(new KeyValuePair<string, int>(explore, 1));
                    break;
                default:
                    if (kb.Item(target.Item) is null)
                    {
                        return Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.UnknownItem, "unknown_item", target.Item, "item " + target.Item);
                    }
                    // In Total mode the root demand is the held count plus the amount, e.g. 4 held
                    // and 10 asked give 14; Quantities later subtracts the plannable holdings.
                    var id = target.Item;
                    var need = target.Mode == (byte)CampaignAmount.Total ? facts.CountAll(id) : 0;
                    roots.Add(new KeyValuePair<string, int>(id, Clamp((long)need + target.Amount)));
                    if (target.Kind == CampaignTargetKind.Stock)
                    {
                        stockRoots.Add(id);
                    }
                    break;
            }
            // Reached only through a break, this registers the root just added and creates its
            // node. A repeated target id reuses the same node, and its demands sum in Quantities.
            rootIds.Add(roots[^1].Key);
            _ = Get(roots[^1].Key);
        }
        // The whole graph is expanded before costs are computed, so a budget overflow is reported
        // before any cost work.
        DrainPending();
        if (overflow)
        {
            return Fail(CampaignPlanStatus.TooBig, CampaignBlock.Unsupported, "too_big", "", "node budget");
        }
        ComputeCosts();
        // Every distinct root must have a finite cost. Otherwise Diagnose names the cause: a cycle
        // needs help, a cause that is an item the knowledge base does not know is reported as
        // unknown_item, and anything else as no_route.
        foreach (var id in rootIds.Distinct(StringComparer.Ordinal))
        {
            if (double.IsInfinity(nodes[id].Cost))
            {
                var cause = Diagnose(id, out var cycle);
                if (cycle)
                {
                    return Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.DependencyCycle, "cycle", Label(cause), "cycle through " + cause);
                }
                var unusable = nodes.TryGetValue(cause, out var culprit) ? culprit : null;
                var unknown = unusable is not null && unusable.Kind == NodeKind.Item && kb.Item(unusable.Name) is null;
                return Fail(CampaignPlanStatus.Blocked, unknown ? CampaignBlock.UnknownItem : CampaignBlock.NoKnowledge, unknown ? "unknown_item" : "no_route", Label(cause), "no route to " + cause);
            }
        }
        // Quantities returns decisions with parents before children, or a failure that ends the
        // run.
        var decisions = Quantities(roots, out var failure);
        if (failure is not null)
        {
            return failure;
        }
        var starter = new List<string>();
        if (options.AddStarterKit)
        {
            // Only non-stock decisions whose routes involve fighting count towards a starter kit.
            var combat = decisions.Where(static d => !d.Stock && (d.Route.Kind == RouteKind.Hunt || d.Route.Kind == RouteKind.Boss || d.Route.Kind == RouteKind.Loot || d.Route.Kind == RouteKind.Sweep || d.Route.Kind == RouteKind.DefeatBoss)).Select(static d => d.Route).ToList();
            if (combat.Count > 0)
            {
                // PickStarterKit adds the candidate gear to the graph and recomputes costs, which
                // can change best routes before the second Quantities run.
                starter = PickStarterKit(combat);
            }
            if (starter.Count > 0)
            {
                // The kit items become extra roots and the quantities are solved again with them.
                var extra = new List<KeyValuePair<string, int>>(roots);
                foreach (var item in starter)
                {
                    extra.Add(new KeyValuePair<string, int>(item, 1));
                }
                decisions = Quantities(extra, out failure);
                if (failure is not null)
                {
                    return failure;
                }
            }
        }
        // Leaves first: emit in reverse post-order so dependencies already have phases when consumers refer to them.
        for (var i = decisions.Count - 1; i >= 0; i--)
        {
            Emit(decisions[i]);
        }
        return Assemble(starter, roots);
    }

    private List<Decision> Quantities(List<KeyValuePair<string, int>> roots, out CampaignPlanResult? failure)
    {
        // Turns root demands into decisions. It resets demand, lets ResolveExtensions fix
        // extension choices, and walks the topological order of the best routes. Because parents
        // come before children, each node's demand is complete when it is reached; a demand added
        // to a node already processed means the best routes form a cycle. That failure is held in
        // loop and reported at the next step or at the end.
        failure = null;
        need.Clear();
        needFor.Clear();
        var decisions = new List<Decision>();
        ResolveExtensions([.. roots.Select(static r => r.Key).Distinct(StringComparer.Ordinal).OrderBy(static x => x, StringComparer.Ordinal)]);
        var order = TopologicalOrder(roots.Select(static r => r.Key).Distinct(StringComparer.Ordinal).OrderBy(static x => x, StringComparer.Ordinal), out var cycle);
        var processed = new HashSet<string>(StringComparer.Ordinal);
        CampaignPlanResult? loop = null;
        void Need(string child, long amount, string parent)
        {
            // Only positive demand on an already processed node counts as a loop; the first one
            // found is kept.
            if (amount > 0 && processed.Contains(child) && loop is null)
            {
                loop = Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.DependencyCycle, "cycle", Label(child), "cycle through " + child + " while providing " + parent);
            }
            AddNeed(child, amount, parent);
        }
        foreach (var root in roots)
        {
            // Roots go through AddNeed directly, since nothing has been processed yet.
            AddNeed(root.Key, root.Value, "target");
        }
        foreach (var id in order)
        {
            if (loop is not null)
            {
                failure = loop;
                return decisions;
            }
            processed.Add(id);
            if (!nodes.TryGetValue(id, out var node))
            {
                continue;
            }
            _ = need.TryGetValue(id, out var demand);
            // No demand means every consumer of this node was covered by holdings or present, so
            // nothing is produced for it.
            if (demand <= 0)
            {
                continue;
            }
            var route = node.Best;
            if (route is not null && route.Kind == RouteKind.Present)
            {
                continue;
            }
            // What the player already holds covers the demand first.
            var plannable = 0;
            var net = demand;
            var runs = 1;
            var stock = false;
            // Plannable holdings cover item demand first, and a fully covered item produces no
            // decision and asks nothing of its inputs; e.g. a demand of 10 with 4 held leaves a
            // net of 6.
            if (node.Kind == NodeKind.Item)
            {
                plannable = facts.CountPlannable(id);
                if (KillOrderHolds(id, route))
                {
                    // An open kill order ignores what is already held, so the hunt still goes out for its kills.
                    plannable = 0;
                }
                if (plannable >= demand)
                {
                    continue;
                }
                net = demand - plannable;
            }
            // An item reaches this point only because holdings fell short; with no route at all
            // the run fails here, explained by Diagnose.
            if (route is null)
            {
                var cause = Diagnose(id, out var isCycle);
                failure = isCycle
                    ? Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.DependencyCycle, "cycle", Label(cause), "cycle through " + cause + " while providing " + id)
                    : Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.NoKnowledge, "no_route", Label(id), "no route to " + id + " for " + net.ToString() + " more");
                return decisions;
            }
            if (node.Kind == NodeKind.Item)
            {
                // Runs are the net divided by the yield, rounded up, with 1e-9 taken off so an
                // exact multiple does not gain a run from float error, and at least 1; e.g. net 6
                // at yield 4 gives 2 runs, and net 3 at a chance-based yield of 0.5 gives 6.
                runs = (int)Math.Max(1.0, Math.Ceiling(net / Math.Max(0.0001, route.Yield) - 1e-9));
                // Stock harvests and pickups for stock targets are left to ongoing gathering: they
                // demand no inputs. Taps are excluded because their kit must still be built.
                stock = stockRoots.Contains(id) && (route.Kind == RouteKind.Harvest || route.Kind == RouteKind.Pick) && !route.KitOnce;
            }
            var parentLabel = needFor.TryGetValue(id, out var carrier) ? carrier : "target";
            // A kit is carried once; a boss route needs one offering set per summon, one less when the boss is already present.
            var certainRoute = route.Kind == RouteKind.Boss || route.Kind == RouteKind.DefeatBoss;
            var summons = runs;
            if (certainRoute)
            {
                // If the board shows the boss already present, one summon is saved, e.g. 2 runs
                // with the boss present need 1 summon, and 1 run needs none.
                summons = Math.Max(0, runs - (facts.Board.TryGet(CampaignBoardKeys.BossPresent(route.Boss), out _) ? 1 : 0));
            }
            if (!stock)
            {
                foreach (var input in route.Inputs)
                {
                    // Input demand per route: KitOnce materials once, boss offerings per summon,
                    // anything else per run; e.g. 3 runs of a recipe taking 2 iron demand 6 iron.
                    Need(input.Key, (route.KitOnce ? 1 : (certainRoute ? summons : runs)) * (long)input.Value, id);
                }
            }
            foreach (var capability in route.Capabilities)
            {
                // One device/tool/place/defeat per route regardless of quantity: the first link carries it, later links reuse it.
                if (!need.TryGetValue(capability, out var have) || have < 1)
                {
                    Need(capability, 1, id);
                }
            }
            // Demand is the gross amount and Net is after holdings; ForNode is the first parent
            // that asked.
            decisions.Add(new Decision { Node = node, Route = route, Demand = demand, Net = net, Runs = runs, Have = plannable, Stock = stock, ForNode = parentLabel, Summons = summons });
            // More than 256 decisions is rejected as too big.
            if (decisions.Count > 256)
            {
                failure = Fail(CampaignPlanStatus.TooBig, CampaignBlock.Unsupported, "too_big", "", "phase budget");
                return decisions;
            }
        }
        if (loop is not null)
        {
            failure = loop;
        }
        return decisions;
    }

    /// <summary>The levels of one station chain must not reuse a non-stacking extension piece: a later level that does takes the best
    /// free alternative. Repeated for up to eight rounds while anything changes.</summary>
    private void ResolveExtensions(List<string> roots)
    {
        // Each round collects the nodes reachable through current best routes, because a replaced
        // route can pull in different nodes. It then groups extension-built station levels by
        // station and walks each group from the lowest level up. A level whose non-stacking piece
        // is already used by a lower level switches to the best alternative by tier, cost and key;
        // e.g. levels 2 and 3 both choosing piece A leave A at level 2 and move level 3 to another
        // piece. Node costs are not recomputed after a switch.
        for (var round = 0; round < 8; round++)
        {
            var reachable = new HashSet<string>(StringComparer.Ordinal);
            var stack = new Stack<string>(roots);
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                if (reachable.Add(id) && nodes.TryGetValue(id, out var node))
                {
                    foreach (var child in Children(node))
                    {
                        stack.Push(child);
                    }
                }
            }
            var changed = false;
            foreach (var group in reachable.Where(id => nodes.TryGetValue(id, out var n) && n.Kind == NodeKind.Station && n.Level > 1 && n.Best?.Kind == RouteKind.BuildExtension).Select(id => nodes[id]).ToList().GroupBy(static n => n.Name, StringComparer.Ordinal))
            {
                var used = new HashSet<string>(StringComparer.Ordinal);
                foreach (var node in group.OrderBy(n => n.Level).ThenBy(n => n.Id, StringComparer.Ordinal))
                {
                    var chosen = node.Best!;
                    if (!chosen.Stacks && !used.Add(chosen.Piece))
                    {
                        // A second level needs a piece this chain already consumes once: the cheapest alternative that fits is taken;
                        // with none, the choice stays as it is.
                        var pick = node.Routes
                            .Where(r => r.Kind == RouteKind.BuildExtension && (r.Stacks || !used.Contains(r.Piece)))
                            .Select(r => { var cost = RouteCost(r, out _, out var tier); return new { Route = r, Cost = cost, Tier = tier }; })
                            .Where(x => !double.IsInfinity(x.Cost))
                            .OrderBy(x => x.Tier)
                            .ThenBy(x => x.Cost)
                            .ThenBy(x => x.Route.Key, StringComparer.Ordinal)
                            .Select(x => x.Route)
                            .FirstOrDefault();
                        if (pick is not null)
                        {
                            node.Best = pick;
                            if (!pick.Stacks)
                            {
                                used.Add(pick.Piece);
                            }
                            changed = true;
                        }
                    }
                }
            }
            if (!changed)
            {
                return;
            }
        }
    }

    private bool HasMelee()
        => facts.WeaponTier > 0;

    private bool HasRanged()
        => facts.BowTier > 0 && facts.AmmoUnits > 0;

    /// <summary>
    /// Two or more armour pieces count as wearing armour.
    /// </summary>
    private bool HasArmor()
        => facts.ArmorPieces >= 2;

    /// <summary>
    /// The smallest total ingredient count over the item's non-upgrade recipes, e.g. recipes of 3+2
    /// and 4 give 4; int.MaxValue when there is none.
    /// </summary>
    private static int StaticWeight(IReadOnlyList<CkRecipe> recipes)
    {
        var best = int.MaxValue;
        foreach (var recipe in recipes)
        {
            if (recipe.IsUpgrade || recipe.Inputs.Count == 0)
            {
                continue;
            }
            best = Math.Min(best, recipe.Inputs.Sum(static i => Math.Max(0, i.Amount)));
        }
        return best;
    }

    private List<string> PickStarterKit(List<Route> combat)
    {
        // Chooses up to eight items of basic gear for a plan that fights. Candidates come from the
        // knowledge base and must have a basic recipe; they are added to the graph so their real
        // costs can be compared. Bow and ammunition are added for passive prey, a weapon when none
        // is held, and an armour set for risky work.
        var passive = combat.Any(r => r.Kind == RouteKind.Hunt && kb.Creature(r.Creature) is { Passive: true });
        // Ranks candidates by the lightest recipe, then by id, keeping only items with a basic
        // recipe and at least one usable recipe.
        List<string> Top(IEnumerable<CkItem> source, int count)
            => source.Where(i => HasBasicRecipe(i.Id)).Select(i => new { i.Id, W = StaticWeight(kb.Recipes(i.Id)) }).Where(x => x.W != int.MaxValue).OrderBy(static x => x.W).ThenBy(static x => x.Id, StringComparer.Ordinal).Take(count).Select(static x => x.Id).ToList();
        var items = kb.Items;
        // Risky means any boss, loot, sweep or defeat route, or any route of medium risk or
        // higher.
        var risky = combat.Any(static r => r.Kind == RouteKind.Boss || r.Kind == RouteKind.Loot || r.Kind == RouteKind.Sweep || r.Kind == RouteKind.DefeatBoss || r.Risk >= CampaignRisk.Medium);
        // Weapons are one- or two-handed items with tool tier 0 that are not marked non-combat.
        var weapons = Top(items.Where(static i => (i.Type == "OneHandedWeapon" || i.Type == "TwoHandedWeapon") && i.ToolTier == 0 && !i.NonCombat), 8);
        var bows = Top(items.Where(static i => i.IsBow), 6);
        var ammo = Top(items.Where(static i => i.IsAmmo), 6);
        // Armour sets need at least two members, all known armour. They are ordered by the summed
        // recipe weight of their members, a member without a recipe counting 100000, and the first
        // five are kept.
        var sets = items.Where(static i => i.IsArmor && i.SetName.Length > 0).Select(static i => i.SetName).Distinct(StringComparer.Ordinal).OrderBy(static s => s, StringComparer.Ordinal).Select(s => new { Set = s, Members = kb.SetMembers(s) }).Where(x => x.Members.Count >= 2 && x.Members.All(m => kb.Item(m) is not null && kb.Item(m)!.IsArmor)).OrderBy(x => x.Members.Sum(m => { var w = StaticWeight(kb.Recipes(m)); return w == int.MaxValue ? 100000 : w; })).Take(5).ToList();
        // The cheapest affordable candidate, ties broken by id, or "" when none qualifies.
        string Best(IEnumerable<string> candidates)
            => candidates.Where(IsAffordable).OrderBy(id => nodes[id].Cost).ThenBy(id => id, StringComparer.Ordinal).FirstOrDefault() ?? "";
        // The candidates become nodes, the graph is expanded and costs are recomputed, so Best and
        // IsAffordable can read real costs for them.
        foreach (var id in weapons.Concat(bows).Concat(ammo).Concat(sets.SelectMany(static s => s.Members)))
        {
            _ = Get(id);
        }
        DrainPending();
        ComputeCosts();
        var kit = new List<string>();
        // bowPassive holds only when every combat route is a hunt of passive prey.
        var bowPassive = combat.All(r => r.Kind == RouteKind.Hunt && kb.Creature(r.Creature) is { Passive: true });
        // Bow and ammo are offered together for passive prey; a half the player already carries is not added again.
        if (passive && !HasRanged())
        {
            var bow = facts.BowTier > 0 ? "" : Best(bows);
            var shot = facts.AmmoUnits > 0 ? "" : Best(ammo);
            if (bow.Length > 0)
            {
                kit.Add(bow);
            }
            if (shot.Length > 0)
            {
                kit.Add(shot);
            }
        }
        var planBowless = HasRanged() || kit.Count > 0;
        // A weapon is added when none is held, unless all the prey is passive and ranged gear is
        // already held or in the kit.
        if (!HasMelee() && (!bowPassive || !planBowless))
        {
            var sword = Best(weapons);
            if (sword.Length > 0)
            {
                kit.Add(sword);
            }
        }
        // The whole set whose members are all affordable and cheapest in sum is added, ties broken
        // by set name.
        if (risky && !HasArmor())
        {
            var set = sets.Where(s2 => s2.Members.All(IsAffordable)).OrderBy(s2 => s2.Members.Sum(m => nodes[m].Cost)).ThenBy(static s2 => s2.Set, StringComparer.Ordinal).FirstOrDefault();
            if (set is not null)
            {
                kit.AddRange(set.Members);
            }
        }
        // Duplicates are removed and at most eight items are kept.
        return kit.Distinct(StringComparer.Ordinal).Take(8).ToList();
    }

    // ------------------------------------------------------------------ phases


    private Spec GetSpec(string key, CampaignPhaseKind kind, CampaignRisk risk, bool merge)
    {
        // A mergeable spec with an existing key is reused, its risk raised to the higher of the
        // two, when options allow merging. Otherwise a new spec is created, with a "#n" suffix
        // when the key is taken, so callers must use the returned spec's Key and not the key they
        // asked for.
        if (merge && options.MergeSources && specs.TryGetValue(key, out var found))
        {
            found.Risk = CampaignPolicy.Max(found.Risk, risk);
            return found;
        }
        // A key that is already taken gets a running number appended.
        var id = key;
        if (specs.ContainsKey(id))
        {
            id = key + "#" + (++mergeCounter).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Seq and Rank start as the creation index, which later decides the order among phases
        // that are ready at the same time.
        var spec = new Spec { Key = id, Kind = kind, Seq = specList.Count, Rank = specList.Count, Risk = risk };
        specs[id] = spec;
        specList.Add(spec);
        return spec;
    }

    /// <summary>
    /// Adds a dependency on the phase of every input and capability that has one; children with no
    /// phase (present nodes, items covered by holdings, stock gathering) add nothing.
    /// </summary>
    private void DepsOf(Spec spec, Route route)
    {
        foreach (var input in route.Inputs)
        {
            if (phaseOf.TryGetValue(input.Key, out var dep))
            {
                spec.Dep(dep);
            }
        }
        foreach (var capability in route.Capabilities)
        {
            if (phaseOf.TryGetValue(capability, out var dep))
            {
                spec.Dep(dep);
            }
        }
    }

    /// <summary>
    /// E.g. "iron x6 via recipe r; needed for forge"; the amount shown is the gross demand, and the
    /// "needed for" part is left out for targets.
    /// </summary>
    private static string WhyOf(Decision d, string how)
        => Label(d.Node.Id) + " x" + d.Demand.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " via " + how + (d.ForNode.Length > 0 && d.ForNode != "target" ? "; needed for " + Label(d.ForNode) : "");

    /// <summary>
    /// Demand for the spec's own item raises its amount, and demand for another item becomes a
    /// want, raising an existing one or adding a new one, up to eight.
    /// </summary>
    private void AddWant(Spec spec, string item, int amount)
    {
        if (item == spec.Item)
        {
            spec.Amount = Math.Max(spec.Amount, amount);
            return;
        }
        var existing = spec.Wants.FirstOrDefault(w => w.Id == item);
        if (existing is not null)
        {
            existing.Amount = Math.Max(existing.Amount, amount);
            return;
        }
        if (spec.Wants.Count < 8)
        {
            spec.Wants.Add(new CampaignNeed(CampaignNeedKind.Item, item, amount));
        }
    }

    private void Emit(Decision d)
    {
        var node = d.Node;
        var route = d.Route;
        var id = node.Name;
        switch (node.Kind)
        {
            case NodeKind.Item:
                EmitItem(d, id);
                break;
            case NodeKind.Station:
            {
                // Station phases are keyed by piece and level, so each level of a chain is its own
                // phase. Where is the parent station for extensions and empty for a level-1 build,
                // and Amount is the level.
                var phase = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.BuildStation, route.Piece + "|L" + node.Level.ToString(System.Globalization.CultureInfo.InvariantCulture)), CampaignPhaseKind.BuildStation, CampaignRisk.Low, false);
                phase.Subjects = [route.Piece, "L" + node.Level.ToString(System.Globalization.CultureInfo.InvariantCulture)];
                phase.Amount = Math.Max(1, node.Level);
                phase.Where = route.Parent;
                phase.Item = "";
                phase.Why = "station " + node.Name + " level " + node.Level.ToString(System.Globalization.CultureInfo.InvariantCulture) + (d.ForNode.Length > 0 && d.ForNode != "target" ? "; needed for " + Label(d.ForNode) : "");
                if (route.Station.Length > 0)
                {
                    phase.Needs.Add(new CampaignNeed(CampaignNeedKind.Station, route.Station, route.StationLevel));
                }
                DepsOf(phase, route);
                phase.Route(route.Key);
                phaseOf[node.Id] = phase.Key;
                break;
            }
            case NodeKind.Tool:
            {
                // A tool has no phase of its own: it maps to the phase that makes the item it
                // aliases, so anything needing the tool waits for that item. A present tool has no
                // input and maps to nothing.
                var built = route.Inputs.Count > 0 ? route.Inputs[0].Key : "";
                if (phaseOf.TryGetValue(built, out var dep))
                {
                    phaseOf[node.Id] = dep;
                }
                break;
            }
            case NodeKind.Place:
            {
                var phase = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.FindLocation, node.Name), CampaignPhaseKind.FindLocation, route.Risk, false);
                phase.Subjects = [node.Name];
                phase.Where = route.Biome;
                phase.Amount = 1;
                phase.Why = "find " + node.Name + (d.ForNode.Length > 0 && d.ForNode != "target" ? "; needed for " + Label(d.ForNode) : "");
                phase.Route(route.Key);
                phaseOf[node.Id] = phase.Key;
                break;
            }
            case NodeKind.Structure:
            {
                var phase = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.BuildStructure, node.Name), CampaignPhaseKind.BuildStructure, CampaignRisk.Low, false);
                phase.Subjects = [node.Name];
                phase.Amount = 1;
                phase.Why = "build " + node.Name;
                if (route.Station.Length > 0)
                {
                    phase.Needs.Add(new CampaignNeed(CampaignNeedKind.Station, route.Station, route.StationLevel));
                }
                DepsOf(phase, route);
                phase.Route(route.Key);
                phaseOf[node.Id] = phase.Key;
                break;
            }
            case NodeKind.Defeat:
            {
                var boss = node.Name;
                // With a usable altar and at least one summon left, the defeat becomes a summon
                // phase with the offering as its need, followed by a fight that depends only on
                // it. Otherwise it is a single phase carrying the route's own dependencies.
                var summonable = route.Altar is not null && route.Altar.OfferingItem.Length > 0;
                CampaignPlanRun.Spec? summon = null;
                if (summonable && d.Summons > 0)
                {
                    summon = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.SummonBoss, boss), CampaignPhaseKind.SummonBoss, route.Risk, true);
                    summon.Subjects = [boss, route.Altar!.OfferingItem];
                    summon.Amount = 1;
                    summon.Where = route.Altar!.Location;
                    summon.Why = "summon " + boss;
                    summon.Needs.Add(new CampaignNeed(CampaignNeedKind.Item, route.Altar!.OfferingItem, route.Altar!.OfferingAmount));
                    DepsOf(summon, route);
                }
                var kind = summonable ? CampaignPhaseKind.FightBoss : CampaignPhaseKind.DefeatCreature;
                var phase = GetSpec(CampaignPlanner.KeyOf(kind, boss), kind, route.Risk, true);
                phase.Subjects = [boss];
                phase.Amount = 1;
                phase.Where = route.Altar is not null ? route.Altar.Location : route.Biome;
                phase.Why = "defeat " + boss;
                phase.Route(route.Key);
                summon?.Route(route.Key);
                if (summon is not null)
                {
                    phase.Dep(summon.Key);
                }
                else
                {
                    DepsOf(phase, route);
                }
                phaseOf[node.Id] = phase.Key;
                break;
            }
            case NodeKind.Explore:
            {
                var phase = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.Explore, node.Name), CampaignPhaseKind.Explore, route.Risk, false);
                phase.Subjects = [node.Name];
                // Exploration phases always ask for 3 units of progress.
                phase.Amount = 3;
                phase.Where = node.Name;
                phase.Why = "explore " + node.Name;
                phaseOf[node.Id] = phase.Key;
                break;
            }
            case NodeKind.Sweep:
            {
                // The sweep's goal and amount come from the resolution done in Execute; with no
                // entry the key is null and becomes "" below.
                var reward = sweeps.TryGetValue(node.Name, out var rewardSpec) ? rewardSpec : default;
                var phase = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.DungeonExpedition, node.Name), CampaignPhaseKind.DungeonExpedition, route.Risk, true);
                if (phase.Subjects.Count == 0)
                {
                    phase.Subjects = [node.Name];
                }
                // The subjects carry the sweep marker once.
                if (!CampaignBoardKeys.IsSweep(phase.Subjects))
                {
                    // The "sweep:all" subject marks the expedition as a full sweep and not plain
                    // looting.
                    phase.Subjects.Add("sweep:all");
                }
                // A merged spec that already names another item keeps that item as a want.
                if (phase.Item.Length > 0 && phase.Item != reward.Key)
                {
                    AddWant(phase, phase.Item, phase.Amount);
                }
                phase.Item = reward.Key ?? "";
                phase.Amount = Math.Max(1, reward.Value);
                phase.Where = route.Biome;
                phase.Why = "sweep " + node.Name + (phase.Item.Length > 0 ? " for " + phase.Item : "");
                DepsOf(phase, route);
                phase.Route(route.Key);
                phaseOf[node.Id] = phase.Key;
                // The goal item resolves to this phase unless another phase already provides it.
                if (phase.Item.Length > 0 && !phaseOf.ContainsKey(phase.Item))
                {
                    phaseOf[phase.Item] = phase.Key;
                }
                break;
            }
        }
    }

    private void EmitItem(Decision d, string id)
    {
        // Maps an item decision to a phase by route kind. Crafts and conversions get their own
        // phases. Non-stock gathering gets a chain phase, and stock gathering only adds its
        // capability phases to stockDeps without getting a phase. Hunts, boss drops and loot merge
        // into one phase per creature, boss or place, where later items become wants.
        var route = d.Route;
        Spec target;
        switch (route.Kind)
        {
            case RouteKind.Craft:
            {
                target = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.Craft, id), CampaignPhaseKind.Craft, CampaignRisk.Low, false);
                target.Subjects = [id];
                target.Item = id;
                // The amount is the gross demand; ingredient needs are scaled by runs, e.g. 3 runs
                // of 2 iron need 6, and stay within eight needs, one per item.
                target.Amount = d.Demand;
                target.Where = route.Station;
                target.Why = WhyOf(d, "recipe " + (route.Recipe is not null ? route.Recipe.Id : ""));
                if (route.Station.Length > 0)
                {
                    target.Needs.Add(new CampaignNeed(CampaignNeedKind.Station, route.Station, route.StationLevel));
                }
                if (route.Recipe is not null)
                {
                    foreach (var ing in route.Recipe.Inputs)
                    {
                        var amount = (long)ing.Amount * Math.Max(1, d.Runs);
                        if (ing.Item.Length == 0 || amount < 1 || amount > 100000 || target.Needs.Count >= 8 || target.Needs.Any(n => n.Kind == CampaignNeedKind.Item && n.Id == ing.Item))
                        {
                            continue;
                        }
                        target.Needs.Add(new CampaignNeed(CampaignNeedKind.Item, ing.Item, (int)amount));
                    }
                }
                DepsOf(target, route);
                break;
            }
            case RouteKind.Convert:
            {
                target = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.Smelt, id), CampaignPhaseKind.Smelt, CampaignRisk.Low, false);
                target.Subjects = [id, route.Conversion is not null ? route.Conversion.Device : "", route.Conversion is not null ? route.Conversion.Input : ""];
                target.Item = id;
                // The smelt amount leaves out what is already in chests, but is at least 1.
                target.Amount = Math.Max(1, d.Demand - facts.InChest(id));
                target.Where = route.Station;
                target.Why = WhyOf(d, "converter " + route.Station);
                target.Needs.Add(new CampaignNeed(CampaignNeedKind.Station, route.Station, 1));
                DepsOf(target, route);
                break;
            }
            case RouteKind.Harvest:
            case RouteKind.Pick:
            {
                // Stock gathering has no phase: only the phases of its tool or place are kept so
                // the delivery can wait for them.
                if (d.Stock)
                {
                    foreach (var capability in route.Capabilities)
                    {
                        if (phaseOf.TryGetValue(capability, out var dep))
                        {
                            stockDeps.Add(dep);
                        }
                    }
                    return;
                }
                target = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.ChainItem, id), CampaignPhaseKind.ChainItem, route.Risk, false);
                target.Subjects = [id];
                target.Item = id;
                target.Amount = d.Demand;
                target.Where = route.Place;
                // The explanation names the tap place and piece, a tool harvest, or a pickup.
                target.Why = WhyOf(d, route.KitOnce ? "tap " + route.Place + " with " + route.Piece : route.Kind == RouteKind.Harvest ? "tool harvest" : "pickup");
                if (route.Source is not null && route.Source.Skill.Length > 0)
                {
                    target.Needs.Add(new CampaignNeed(CampaignNeedKind.Skill, route.Source.Skill, route.Source.MinTier));
                }
                if (route.KitOnce)
                {
                    // The materials of the tap piece become item needs of the phase.
                    foreach (var kit in route.Inputs)
                    {
                        if (kit.Key.Length == 0 || kit.Value < 1 || target.Needs.Count >= 8 || target.Needs.Any(n => n.Kind == CampaignNeedKind.Item && n.Id == kit.Key))
                        {
                            continue;
                        }
                        target.Needs.Add(new CampaignNeed(CampaignNeedKind.Item, kit.Key, kit.Value));
                    }
                }
                DepsOf(target, route);
                break;
            }
            case RouteKind.Hunt:
            {
                // One hunt phase per creature: the first item sets its target, and later items of
                // the same hunt become wants.
                target = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.HuntCreature, route.Creature), CampaignPhaseKind.HuntCreature, route.Risk, true);
                if (target.Subjects.Count == 0)
                {
                    target.Subjects = [route.Creature];
                    target.Item = id;
                    target.Amount = d.Demand;
                    target.Where = route.Biome;
                    target.Why = WhyOf(d, "hunt " + route.Creature);
                }
                else
                {
                    AddWant(target, id, d.Demand);
                }
                DepsOf(target, route);
                break;
            }
            case RouteKind.Boss:
            {
                var boss = route.Boss;
                CampaignPlanRun.Spec? summon = null;
                if (d.Summons > 0)
                {
                    // One summon phase per boss: the amount is the largest summon count asked, and
                    // the offering need is that count times the offering amount, clamped, updated
                    // in place; e.g. 2 summons of an offering of 3 need 6.
                    summon = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.SummonBoss, boss), CampaignPhaseKind.SummonBoss, route.Risk, true);
                    if (summon.Subjects.Count == 0)
                    {
                        summon.Subjects = [boss, route.Altar!.OfferingItem];
                        summon.Amount = d.Summons;
                        summon.Where = route.Altar!.Location;
                        summon.Why = "summon " + boss + " for " + id;
                    }
                    else
                    {
                        summon.Amount = Math.Max(summon.Amount, d.Summons);
                    }
                    var have = summon.Needs.FirstOrDefault(n => n.Kind == CampaignNeedKind.Item && n.Id == route.Altar!.OfferingItem);
                    var total = Clamp((long)summon.Amount * route.Altar!.OfferingAmount);
                    if (have is null)
                    {
                        summon.Needs.Add(new CampaignNeed(CampaignNeedKind.Item, route.Altar!.OfferingItem, total));
                    }
                    else
                    {
                        have.Amount = total;
                    }
                    DepsOf(summon, route);
                }
                target = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.FightBoss, boss), CampaignPhaseKind.FightBoss, route.Risk, true);
                if (target.Subjects.Count == 0)
                {
                    target.Subjects = [boss];
                    target.Item = id;
                    target.Amount = d.Demand;
                    target.Where = route.Altar!.Location;
                    target.Why = WhyOf(d, "boss " + boss);
                }
                else
                {
                    AddWant(target, id, d.Demand);
                }
                // The fight waits on the summon, which carries the route's other dependencies.
                if (summon is not null)
                {
                    target.Dep(summon.Key);
                }
                else
                {
                    DepsOf(target, route);
                }
                break;
            }
            case RouteKind.Loot:
            {
                // One expedition per place: the first item sets its target, and later items become
                // wants.
                target = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.DungeonExpedition, route.Place), CampaignPhaseKind.DungeonExpedition, route.Risk, true);
                if (target.Subjects.Count == 0)
                {
                    target.Subjects = [route.Place];
                    target.Item = id;
                    target.Amount = d.Demand;
                    target.Where = route.Biome;
                    target.Why = WhyOf(d, "loot of " + route.Place);
                }
                else
                {
                    AddWant(target, id, d.Demand);
                }
                DepsOf(target, route);
                break;
            }
            default:
                // Any other route kind adds no phase and no mapping.
                return;
        }
        if (specs.TryGetValue(target.Key, out var attach))
        {
            attach.Route(route.Key);
        }
        // The boss route is also recorded on its summon phase.
        if (route.Kind == RouteKind.Boss && d.Summons > 0 && specs.TryGetValue(CampaignPlanner.KeyOf(CampaignPhaseKind.SummonBoss, route.Boss), out var altar))
        {
            altar.Route(route.Key);
        }
        // The item maps to its phase, and for a boss drop that is the fight, not the summon.
        phaseOf[d.Node.Id] = target.Key;
    }

    private CampaignPlanResult Assemble(List<string> starterItems, List<KeyValuePair<string, int>> rootNeeds)
    {
        // The starter kit phase needs one of each kit item and depends on the phases that make
        // them.
        CampaignPlanRun.Spec? starter = null;
        if (starterItems.Count > 0)
        {
            starter = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.StarterKit, "kit"), CampaignPhaseKind.StarterKit, CampaignRisk.Low, false);
            starter.Subjects = [.. starterItems];
            starter.Item = starterItems[0];
            starter.Amount = 1;
            starter.Why = "basic gear before the dangerous phases";
            foreach (var item in starterItems)
            {
                if (phaseOf.TryGetValue(item, out var dep))
                {
                    starter.Dep(dep);
                }
                starter.Needs.Add(new CampaignNeed(CampaignNeedKind.Item, item, 1));
            }
        }
        // Everything the starter cone needs is a bootstrap phase (recipe ingredients included) so the cascade keeps it.
        var bootstrap = new HashSet<string>(StringComparer.Ordinal);
        if (starter is not null)
        {
            // Everything the starter kit depends on, transitively, is marked bootstrap.
            var stack = new Stack<string>();
            stack.Push(starter.Key);
            while (stack.Count > 0)
            {
                var p = specs[stack.Pop()];
                if (bootstrap.Add(p.Key))
                {
                    p.Bootstrap = true;
                    foreach (var d in p.Deps)
                    {
                        stack.Push(d);
                    }
                }
            }
            // Every non-bootstrap hunt, summon, expedition and plain defeat waits for the starter
            // kit.
            foreach (var p in specList.ToList())
            {
                if (bootstrap.Contains(p.Key))
                {
                    continue;
                }
                if (p.Kind == CampaignPhaseKind.HuntCreature || p.Kind == CampaignPhaseKind.SummonBoss || p.Kind == CampaignPhaseKind.DungeonExpedition || p.Kind == CampaignPhaseKind.DefeatCreature)
                {
                    p.Dep(starter.Key);
                }
            }
        }
        // Each phase that needs readiness depends on a prepare gate; one gate is shared per kind and subject.
        var readiness = options.Readiness ?? new CampaignDefaultReadiness(kb);
        foreach (var p in specList.ToList())
        {
            // Prepare phases and phases that need no readiness get no gate; iterating a copy keeps
            // the new gates out of this loop.
            if (!CampaignPolicy.NeedsReadiness(p.Kind, p.Risk) || p.Kind == CampaignPhaseKind.Prepare)
            {
                continue;
            }
            if (p.Kind == CampaignPhaseKind.FightBoss && specs.ContainsKey(CampaignPlanner.KeyOf(CampaignPhaseKind.SummonBoss, p.Subjects.Count > 0 ? p.Subjects[0] : "")))
            {
                // A boss fight with its own summon phase gets no gate of its own.
                continue;
            }
            var subject = p.Subjects.Count > 0 ? p.Subjects[0] : "";
            // Gates are shared per kind and subject, so two phases with the same kind and subject
            // wait on one gate.
            var gateKey = "prepare|" + p.Kind + "|" + subject;
            if (specs.ContainsKey(gateKey))
            {
                p.Dep(gateKey);
                continue;
            }
            var gate = GetSpec(gateKey, CampaignPhaseKind.Prepare, p.Risk, false);
            // Band 1 and a rank half below the phase's Seq put the gate just ahead of its phase;
            // e.g. a phase with Seq 7 gets a gate ranked 6.5.
            gate.Band = 1;
            gate.Rank = p.Seq - 1 + 0.5;
            gate.Bootstrap = bootstrap.Contains(p.Key);
            gate.Subjects = [p.Kind.ToString(), subject];
            gate.Where = p.Where;
            gate.Why = "ready for " + p.Kind + " " + subject;
            // The gate's needs are what the readiness policy reports missing for this kind,
            // subject and place, up to eight.
            var decision = CampaignReadinessGate.Evaluate(readiness, p.Kind, subject, facts, gate.Bootstrap, p.Risk, p.Where);
            foreach (var missing in decision.Missing.Take(8))
            {
                gate.Needs.Add(new CampaignNeed(missing.Kind, missing.Id, missing.Amount));
            }
            // Only gates outside the bootstrap cone wait for the starter kit, since the kit itself
            // depends on the bootstrap phases.
            if (starter is not null && !gate.Bootstrap)
            {
                gate.Dep(starter.Key);
            }
            p.Dep(gateKey);
        }
        // Item and stock targets end in a delivery phase, unless items are simply kept.
        var stockTargets = request.Targets.Where(static t => t.Kind == CampaignTargetKind.Item || t.Kind == CampaignTargetKind.Stock).ToList();
        // Item targets kept by the player need no delivery; stock targets are always delivered.
        if (stockTargets.Count > 0 && (request.Delivery != CampaignDelivery.Keep || stockTargets.Any(static t => t.Kind == CampaignTargetKind.Stock)))
        {
            // The first target gives the delivery its item and amount, and the others become
            // wants. A stock target or chest delivery goes to a chest, anything else to the
            // commander.
            var first = stockTargets[0];
            var toStock = first.Kind == CampaignTargetKind.Stock;
            var deliver = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.Deliver, first.Item), CampaignPhaseKind.Deliver, CampaignRisk.Low, false);
            deliver.Subjects = [.. stockTargets.Select(static t => t.Item).Distinct(StringComparer.Ordinal).Take(8)];
            deliver.Item = first.Item;
            deliver.Amount = first.Amount;
            deliver.Where = toStock || request.Delivery == CampaignDelivery.Chest ? "chest" : "commander";
            deliver.Why = (toStock ? "stock " : "hand over ") + first.Item;
            foreach (var extra in stockTargets.Skip(1))
            {
                if (deliver.Wants.Count < 8)
                {
                    deliver.Wants.Add(new CampaignNeed(CampaignNeedKind.Item, extra.Item, extra.Amount));
                }
            }
            // The delivery waits for the phase of every target item and for the capability phases
            // of stock gathering.
            foreach (var t in stockTargets)
            {
                if (phaseOf.TryGetValue(t.Item, out var dep))
                {
                    deliver.Dep(dep);
                }
            }
            foreach (var dep in stockDeps)
            {
                deliver.Dep(dep);
            }
        }
        // Back to the standing role is always last: the tail of the plan, not bootstrap progress.
        var role = GetSpec(CampaignPlanner.KeyOf(CampaignPhaseKind.ReturnToRole, ""), CampaignPhaseKind.ReturnToRole, CampaignRisk.Low, false);
        role.Subjects = [];
        role.Why = "back to the standing role";
        // Dependencies are collected before the handback adds its own, so every phase nothing else
        // depends on becomes a dependency of the handback, which therefore comes last.
        var referenced = new HashSet<string>(specList.SelectMany(static s => s.Deps), StringComparer.Ordinal);
        foreach (var p in specList.ToList())
        {
            if (!ReferenceEquals(p, role) && !referenced.Contains(p.Key))
            {
                role.Dep(p.Key);
            }
        }
        // More than 64 phases is rejected as too big.
        if (specList.Count > 64)
        {
            return Fail(CampaignPlanStatus.TooBig, CampaignBlock.Unsupported, "too_big", "", specList.Count.ToString() + " phases");
        }
        // Stable topological order: among the phases whose dependencies are emitted, the lowest priority goes next.
        var ordered = new List<Spec>();
        var done = new HashSet<string>(StringComparer.Ordinal);
        var remaining = new List<Spec>(specList);
        while (remaining.Count > 0)
        {
            Spec? chosen = null;
            foreach (var candidate in remaining)
            {
                // Among the phases whose dependencies are all placed, the lowest Priority goes
                // next, and ties keep the earlier spec. When none is ready the remaining phases
                // form a cycle.
                if (!candidate.Deps.All(done.Contains))
                {
                    continue;
                }
                if (chosen is null || Priority(candidate) < Priority(chosen))
                {
                    chosen = candidate;
                }
            }
            if (chosen is null)
            {
                return Fail(CampaignPlanStatus.NeedsHelp, CampaignBlock.DependencyCycle, "cycle", remaining[0].Key, "phase cycle at " + remaining[0].Key);
            }
            ordered.Add(chosen);
            done.Add(chosen.Key);
            remaining.Remove(chosen);
        }
        // Phase indices are positions in the final order; dependency keys become those indices.
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < ordered.Count; i++)
        {
            index[ordered[i].Key] = i;
        }
        var plan = new CampaignPlan();
        foreach (var spec in ordered)
        {
            // The phase is rendered with its amount clamped to 1..100000, its explanation clipped
            // to 160 characters, and each list capped at eight. Its budget and distance come from
            // the policy.
            var phase = new CampaignPhase { Index = index[spec.Key], Kind = spec.Kind, Subjects = [.. spec.Subjects.Take(8)], Item = spec.Item, Amount = Math.Max(1, Math.Min(100000, spec.Amount)), Where = spec.Where, Why = Clip(spec.Why, 160), Routes = [.. spec.Routes], Needs = [.. spec.Needs.Take(8)], Wants = [.. spec.Wants.Take(8)], DependsOn = [.. spec.Deps.Select(k => index[k]).OrderBy(static x => x).Take(8)], Risk = spec.Risk, BudgetSeconds = BudgetOf(spec.Kind, spec.Subjects.Count > 0 ? spec.Subjects[0] : "", spec.Amount), MaxDistance = CampaignPolicy.DistanceFor(spec.Kind, spec.Risk), Bootstrap = spec.Bootstrap };
            if (spec.Item.Length > 0)
            {
                // Progress already made is the held count of the phase's item, capped at its
                // amount.
                phase.AmountDone = Math.Min(phase.Amount, facts.CountAll(spec.Item));
            }
            plan.Phases.Add(phase);
        }
        plan.Targets = [.. request.Targets.Select(t =>
        {
            // Total-mode item and stock targets are rewritten as Needed with the held count added
            // in, so the result states the absolute amount.
            if (t.Mode == (byte)CampaignAmount.Total && (t.Kind == CampaignTargetKind.Item || t.Kind == CampaignTargetKind.Stock))
            {
                return new CampaignTarget { Item = t.Item, Amount = Clamp((long)facts.CountAll(t.Item) + t.Amount), Kind = t.Kind, Mode = (byte)CampaignAmount.Needed, Level = t.Level };
            }
            // A resolved dungeon target reports the sweep's amount in Total mode, and a generic
            // dungeon name is replaced by the resolved place.
            if (t.Kind == CampaignTargetKind.Dungeon && sweepOf.TryGetValue(t.Item, out var place) && sweeps.TryGetValue(place, out var reward))
            {
                // A generic dungeon name is replaced by the place it resolved to.
                return new CampaignTarget { Item = DungeonSweepOrders.IsAny(t.Item) ? place : t.Item, Amount = t.Mode == (byte)CampaignAmount.Total ? Math.Max(1, reward.Value) : t.Amount, Kind = t.Kind, Mode = t.Mode == (byte)CampaignAmount.Total ? (byte)CampaignAmount.Needed : t.Mode, Level = t.Level };
            }
            return new CampaignTarget { Item = t.Item, Amount = t.Amount, Kind = t.Kind, Mode = t.Mode, Level = t.Level };
        })];
        plan.Kind = request.Kind;
        if (plan.Phases.Count == 1 && plan.Phases[0].Kind == CampaignPhaseKind.ReturnToRole)
        {
            // A plan whose only phase is the handback has nothing to do and is returned empty.
            plan.Phases.Clear();
        }
        // A plan with no phases is already satisfied; otherwise it is ready.
        return new CampaignPlanResult { Status = plan.Phases.Count == 0 ? CampaignPlanStatus.Satisfied : CampaignPlanStatus.Ready, Plan = plan, NodesVisited = nodes.Count };
    }

    /// <summary>
    /// Band 1 covers gated phases and phases that need readiness. They sort after all band-0
    /// phases, then by risk, then by rank: a band-0 phase with rank 3 scores 3, while a band-1
    /// phase with risk value r and rank 2 scores 10,000,000 + r × 100,000 + 2.
    /// </summary>
    private static double Priority(Spec s)
    {
        var band = s.Band > 0 || CampaignPolicy.NeedsReadiness(s.Kind, s.Risk) ? 1 : 0;
        return (band * 10_000_000.0) + (band == 0 ? 0 : (byte)s.Risk * 100_000.0) + s.Rank;
    }

    /// <summary>
    /// Cuts the text to at most limit characters.
    /// </summary>
    private static string Clip(string text, int limit) => text.Length <= limit ? text : text[..limit];

    /// <summary>
    /// Total material count of a piece; an unknown piece weighs int.MaxValue.
    /// </summary>
    private int PieceWeight(string piece)
    {
        var p = kb.Piece(piece);
        return p is null ? int.MaxValue : p.Inputs.Sum(static x => Math.Max(0, x.Amount));
    }

    /// <summary>
    /// True when some non-upgrade recipe with ingredients uses only ingredients that have no
    /// non-upgrade recipe and no conversion, that is, ingredients that are gathered.
    /// </summary>
    private bool HasBasicRecipe(string id) => kb.Recipes(id).Where(static r => !r.IsUpgrade && r.Inputs.Count > 0).Any(r => r.Inputs.All(i => kb.Recipes(i.Item).All(x => x.IsUpgrade) && kb.Conversions(i.Item).Count == 0));

    /// <summary>
    /// Affordable means a finite cost of at most 4000 at low risk.
    /// </summary>
    private bool IsAffordable(string id) => nodes.TryGetValue(id, out var n) && !double.IsInfinity(n.Cost) && n.Risk == CampaignRisk.Low && n.Cost <= 4000;

    /// <summary>
    /// A node of the AND/OR graph: its routes are alternatives. Cost, Risk, MaxTier and Best are
    /// filled by ComputeCosts, and Cost stays infinite until some route is fully costed.
    /// </summary>
    private sealed class Node
    {
        public NodeKind Kind;
        public string Id = "";
        public string Name = "";
        public int Level;
        public bool Expanded;
        public readonly List<Route> Routes = [];
        public double Cost = double.PositiveInfinity;
        public CampaignRisk Risk = CampaignRisk.Low;
        public int MaxTier;
        public Route? Best;
    }

    /// <summary>
    /// One way to satisfy a node: every input (scaled by amount) and every capability (once) is
    /// needed. Base is divided by Yield together with the inputs, Stacks lets an extension piece
    /// repeat across levels, and KitOnce makes inputs needed only once.
    /// </summary>
    private sealed class Route
    {
        public RouteKind Kind;
        public string Key = "";
        public readonly List<KeyValuePair<string, int>> Inputs = [];
        public readonly List<string> Capabilities = [];
        public double Base;
        public double Yield = 1.0;
        public CampaignRisk Risk;
        public int Tier;
        public string Station = "";
        public int StationLevel;
        public string Place = "";
        public string Creature = "";
        public string Boss = "";
        public string Piece = "";
        public string Parent = "";
        public string Biome = "";
        public bool Stacks;
        public bool KitOnce;
        public CkRecipe? Recipe;
        public CkConversion? Conversion;
        public CkSource? Source;
        public CkAltar? Altar;
        public CkStructure? Structure;
    }

    private enum NodeKind : byte { Item, Station, Tool, Place, Structure, Defeat, Explore, Sweep }

    private enum RouteKind : byte { Present, Craft, Convert, Harvest, Pick, Hunt, Boss, Loot, BuildPiece, BuildExtension, FindPlace, ToolAlias, BuildStructure, DefeatBoss, ExploreBiome, Sweep }

    /// <summary>
    /// What Quantities decided for one node: the gross Demand, the Net left after the Have
    /// holdings, the Runs of the route, the Summons for boss routes, whether it is Stock gathering,
    /// and the first parent as ForNode.
    /// </summary>
    private sealed class Decision
    {
        public Node Node = null!;
        public Route Route = null!;
        public int Demand;
        public int Net;
        public int Runs;
        public int Have;
        public int Summons;
        public bool Stock;
        public string ForNode = "";
    }

    /// <summary>
    /// A phase under construction. Deps holds other spec keys. Seq is the creation index, and Band
    /// and Rank feed Priority.
    /// </summary>
    private sealed class Spec
    {
        public string Key = "";
        public CampaignPhaseKind Kind;
        public List<string> Subjects = [];
        public string Item = "";
        public string Where = "";
        public string Why = "";
        public int Amount = 1;
        public List<CampaignNeed> Needs = [];
        public List<CampaignNeed> Wants = [];
        public List<string> Deps = [];
        public List<string> Routes = [];
        public int Seq;
        public int Band;
        public double Rank;
        public bool Bootstrap;
        public CampaignRisk Risk;

        /// <summary>
        /// Records a route key once, ignoring empty keys and keeping at most eight.
        /// </summary>
        public void Route(string key)
        {
            if (key.Length > 0 && !Routes.Contains(key) && Routes.Count < 8)
            {
                Routes.Add(key);
            }
        }

        /// <summary>
        /// Records a dependency once, ignoring empty keys and the spec's own key.
        /// </summary>
        public void Dep(string key)
        {
            if (key.Length > 0 && key != Key && !Deps.Contains(key))
            {
                Deps.Add(key);
            }
        }
    }
}
