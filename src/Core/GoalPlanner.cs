/*
 * Turns a goal request into an ordered list of steps. A request asks for an item, a piece, a
 * station level or a structure with a bill of materials. A world snapshot and a resolved node tree
 * feed `GoalSequencer.Fill`, which needs `plan.Root` already built and overwrites `plan.Steps` and
 * `plan.Trips`. `Emit` walks the tree depth-first into raw steps that name their prerequisites by
 * raw index, merging steps that share a key. `Order` then packs gathering steps into trips limited
 * by carry weight, each ended by a `DepositHome` step, and places crafting and building steps
 * between trips.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;
public sealed class GoalRequest
{
    public GoalKind Kind;
    public int Level;          // station level
    public int StationLevel;
    public int SiteTrees;
    public string Id = "";
    public string Station = "";
    public int Amount = 1;
    public Dictionary<string, int> Bill = new(StringComparer.Ordinal);

    /// <summary>
    /// Item and piece factories turn a null id into an empty string, which `Valid` then rejects,
    /// and raise the amount to at least 1, so `ForItem("x", 0)` yields `Amount` 1; upper bounds are
    /// left for `Valid` to reject.
    /// </summary>
    public static GoalRequest ForItem(string item, int amount = 1) => new() { Kind = GoalKind.Item, Id = item ?? "", Amount = Math.Max(1, amount) };
    public static GoalRequest ForPiece(string piece, int amount = 1) => new() { Kind = GoalKind.Piece, Id = piece ?? "", Amount = Math.Max(1, amount) };
    /// <summary>
    /// `ForStation` leaves `Amount` at its default of 1 and raises the level to at least 1.
    /// </summary>
    public static GoalRequest ForStation(string station, int level) => new() { Kind = GoalKind.StationLevel, Id = station ?? "", Level = Math.Max(1, level) };
    /// <summary>
    /// Only bill entries with a non-empty key and a positive count are copied; a null or fully
    /// filtered bill leaves `Bill` empty, which makes a structure request fail `Valid`.
    /// </summary>
    public static GoalRequest ForStructure(string name, IDictionary<string, int> bill, string station = "", int stationLevel = 1, int siteTrees = 0)
    {
        GoalRequest r = new() { Kind = GoalKind.Structure, Id = name ?? "", Station = station ?? "", StationLevel = Math.Max(1, stationLevel), SiteTrees = Math.Max(0, siteTrees) };
        if (bill != null) foreach (KeyValuePair<string, int> c in bill)
            if (c.Key != null && c.Key.Length > 0 && c.Value > 0) r.Bill[c.Key] = c.Value;
        return r;
    }

    /// <summary>
    /// `Valid` does not check `StationLevel` or `Station`, and an item request with an amount above
    /// 10000 fails here.
    /// </summary>
    public bool Valid => Id.Length > 0 && Id.Length <= 96 && Amount is >= 1 and <= 10000 && Level is >= 0 and <= 16 && Bill.Count <= 32
        && Bill.All(p => p.Key.Length > 0 && p.Key.Length <= 96 && p.Value is >= 1 and <= 10000)
        && (Kind != GoalKind.Structure || Bill.Count > 0) && SiteTrees >= 0 && SiteTrees <= 500;
    public string Key
    {
        get
        {
            // Numbers use the invariant culture so the key does not vary with locale, and `Kind`
            // is written as its numeric value; an item request for `Wood` with amount 5 gives
            // "<kind number>|Wood|5|0".
            string key = $"{(byte)Kind}|{Id}|{Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{Level.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            // Structure keys add the station, trees and the bill sorted ordinally, so two bills
            // with the same entries in a different insertion order give the same key.
            if (Kind == GoalKind.Structure)
                key += "|" + Station + "@" + StationLevel.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "|" + SiteTrees.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
                    + string.Join(",", Bill.OrderBy(p => p.Key, StringComparer.Ordinal)
                        .Select(p => p.Key + ":" + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return key;
        }
    }
}

public sealed class GoalWorld
{
    public Dictionary<string, int> Pack = new(StringComparer.Ordinal);
    public HashSet<string> Equipped = new(StringComparer.Ordinal);
    public Dictionary<string, int> Chests = new(StringComparer.Ordinal);
    public Dictionary<string, int> Stations = new(StringComparer.Ordinal);   // built tiers
    public Dictionary<string, int> Pieces = new(StringComparer.Ordinal);   // standing field devices
    public HashSet<string> GlobalKeys = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> KnownPlaces = new(StringComparer.Ordinal);
    public HashSet<string> RoofedStations = new(StringComparer.Ordinal);
    public int HomeTier;
    public bool StationNoRoof;
    public CampaignRights Rights;
    /// <summary>
    /// `Order` falls back to 300 when this is 1 or less.
    /// </summary>
    public float CarryLimit = 750f;
    /// <summary>
    /// Lookups return 0 for a null name, a missing entry or a non-positive count.
    /// </summary>
    public int InPack(string item) => item != null && Pack.TryGetValue(item, out int n) && n > 0 ? n : 0;
    /// <summary>
    /// Chest contents count only when the `Containers` right is present; otherwise every chest
    /// lookup returns 0.
    /// </summary>
    public int InChest(string item) => item != null && Rights.HasFlag(CampaignRights.Containers) && Chests.TryGetValue(item, out int n) && n > 0 ? n : 0;
    public Dictionary<string, int> Sellable = new(StringComparer.Ordinal);
    public int TradeBudget = -1;
    /// <summary>
    /// Parsed as pack count above zero, or else a non-null item that is equipped.
    /// </summary>
    public bool Holds(string item) => InPack(item) > 0 || item != null && Equipped.Contains(item);
    public int StationLevel(string station) => station != null && Stations.TryGetValue(station, out int n) && n > 0 ? n : 0;
    /// <summary>
    /// A piece also counts as standing when a station of the same name has a positive built level.
    /// </summary>
    public bool PieceStands(string piece) => piece != null && ((Pieces.TryGetValue(piece, out int n) && n > 0) || StationLevel(piece) > 0);
    /// <summary>
    /// True only when every bit of `right` is set in `Rights`.
    /// </summary>
    public bool Has(CampaignRights right) => (Rights & right) == right;
}

public sealed class GoalBlocker
{
    public ResolverBlock Block;
    public string Subject = "";
    public string Detail = "";
    public List<string> Path = new();
    /// <summary>
    /// Formats as "Block:Subject", adding "(Detail)" only when `Detail` is non-empty.
    /// </summary>
    public override string ToString() => Block + ":" + Subject + (Detail.Length > 0 ? "(" + Detail + ")" : "");
}

public sealed class GoalNode
{
    public GoalNodeKind Kind;
    public string Id = "";
    public int Amount;
    public int FromPack;
    public int FromChest;
    public int FromPlanned;
    public GoalSource Source;
    public string SourceId = "";
    public string Via = "";
    public int Runs;
    public double Yield;
    public int Produced;
    public int Biomes;
    public int Tier;
    public bool NeedsSearch;
    public bool Dungeon;
    public List<string> Locations = new();
    public int Level;
    public bool NeedsRoof;
    public bool NeedsFire;
    public GoalBlocker Blocker;
    public List<GoalNode> Children = new();
    /// <summary>
    /// What is left to obtain after pack, chest and planned supply, floored at zero; `Amount` 10
    /// with 3 in the pack and 4 in chests leaves 3.
    /// </summary>
    public int Missing => Math.Max(0, Amount - FromPack - FromChest - FromPlanned);
    /// <summary>
    /// Recursive, so a blocker anywhere below marks every ancestor blocked.
    /// </summary>
    public bool Blocked => Blocker != null || Children.Any(c => c.Blocked);
}

public sealed class GoalStep
{
    public int Index;
    public GoalStepKind Kind;
    public string Item = "";
    public string Subject = "";
    public string Via = "";
    public int Amount;
    public int Runs;
    public int Biomes;
    public int Tier;
    public List<string> Locations = new();
    public float Kilograms;
    public List<int> After = new();
    public List<string> Path = new();
    public int Trip;
}

public sealed class GoalPlan
{
    public GoalRequest Goal = new();
    public GoalNode Root = new();
    public List<GoalStep> Steps = new();
    public List<GoalBlocker> Blockers = new();
    public Dictionary<string, int> Raw = new(StringComparer.Ordinal);
    public GoalStatus Status;
    public bool Executable => Status is GoalStatus.Ready or GoalStatus.Satisfied;
    public int Trips;
    public int NodesVisited;
    /// <summary>
    /// Counts raw units still to gather plus craft, convert, build and structure steps; shelter,
    /// chest and deposit steps are not counted.
    /// </summary>
    public int Remaining => Raw.Values.Sum() + Steps.Count(s => s.Kind is GoalStepKind.Craft or GoalStepKind.Convert or GoalStepKind.Build or GoalStepKind.BuildStructure);
}

public static class GoalSequencer
{
    public static void Fill(GoalPlan plan, GoalWorld world, GoalSourceAtlas atlas)
    {
        plan.Steps.Clear();
        plan.Trips = 0;
        List<GoalStep> raw = new();
        Dictionary<string, int> merge = new(StringComparer.Ordinal);
        Emit(plan.Root, new List<string>(), raw, merge, atlas);
        List<GoalStep> ordered = Order(raw, world);
        // At most 120 ordered steps are kept; any beyond that are dropped.
        for (int i = 0; i < ordered.Count && i < 120; i++) plan.Steps.Add(ordered[i]);
        // Steps outside any trip carry trip 0, so this is the highest trip number.
        plan.Trips = plan.Steps.Count == 0 ? 0 : plan.Steps.Max(s => s.Trip);
    }

    /// <summary>
    /// Returns the raw indices that the parent's step must wait for. `chain` is the list of
    /// ancestor ids plus this node's id, and is stored as each step's `Path`.
    /// </summary>
    static List<int> Emit(GoalNode node, List<string> path, List<GoalStep> raw, Dictionary<string, int> merge, GoalSourceAtlas atlas)
    {
        List<int> carried = new();
        // A blocked node emits nothing and passes no dependency up.
        if (node.Blocker != null) return carried;
        List<string> chain = new(path) { node.Id };
        List<int> children = new();
        foreach (GoalNode child in node.Children)
            if (!child.Blocked) children.AddRange(Emit(child, chain, raw, merge, atlas));

        if (node.FromPlanned > 0 || node.Source == GoalSource.Planned)
        {
            // Supply planned elsewhere makes the latest raw step that produces this item a
            // prerequisite.
            int made = raw.FindLastIndex(s => s.Item == node.Id && s.Kind is GoalStepKind.Craft or GoalStepKind.Convert or GoalStepKind.ClearSite or GoalStepKind.Build);
            if (made >= 0) carried.Add(made);
        }
        if (node.FromChest > 0)
            carried.Add(Add(raw, merge, new GoalStep { Kind = GoalStepKind.TakeFromChest, Item = node.Id, Amount = node.FromChest, Path = chain }, atlas, true));

        // Pieces are sized by runs; everything else by the still-missing amount.
        int need = node.Kind == GoalNodeKind.Piece ? node.Runs : node.Missing;
        switch (node.Source)
        {
            case GoalSource.Pickup or GoalSource.Chop or GoalSource.Mine or GoalSource.Harvest or GoalSource.Hunt or GoalSource.Loot or GoalSource.Trade or GoalSource.Boss or GoalSource.Fish:
                if (need > 0)
                {
                    // A gather waits on its children and, when a search is needed, on a
                    // `FindPlace` step for the first known location or else the source id.
                    List<int> after = new(children);
                    if (node.NeedsSearch)
                    {
                        string place = node.Locations.Count > 0 ? node.Locations[0] : node.SourceId;
                        after.Add(Add(raw, merge, new GoalStep { Kind = GoalStepKind.FindPlace, Subject = place, Item = node.Id,
                            Biomes = node.Biomes, Tier = node.Tier, Locations = node.Locations.ToList(), Path = chain }, atlas, false));
                    }
                    GoalStep step = new()
                    {
                        Kind = KindOf(node.Source), Item = node.Id, Subject = node.SourceId, Via = node.Via,
                        Amount = need, Runs = node.Runs, Biomes = node.Biomes, Tier = node.Tier,
                        Locations = node.Locations.ToList(), Path = chain, After = after
                    };
                    // A child that builds the field device named in `Via` takes this gather's
                    // subject, biomes, tier and locations. With its tier set, `Order` can treat it
                    // as a field build and schedule it inside a trip.
                    foreach (int ci in children)
                        if (raw[ci].Kind == GoalStepKind.Build && MistlandsGatherRules.IsFieldDevice(raw[ci].Item)
                            && string.Equals(raw[ci].Item, node.Via, StringComparison.Ordinal))
                        {
                            raw[ci].Biomes = node.Biomes;
                            raw[ci].Tier = node.Tier;
                            raw[ci].Subject = node.SourceId;
                            raw[ci].Locations = node.Locations.ToList();
                        }
                    carried.Add(Add(raw, merge, step, atlas, true));
                }
                break;
            case GoalSource.Craft or GoalSource.Convert:
                // Amount is `Produced` when positive, otherwise the missing count; craft and
                // convert steps are not weighed.
                if (need > 0) carried.Add(Add(raw, merge, new GoalStep
                {
                    Kind = node.Source == GoalSource.Craft ? GoalStepKind.Craft : GoalStepKind.Convert,
                    Item = node.Id,
                    Subject = node.SourceId,
                    Via = node.Via,
                    Amount = node.Produced > 0 ? node.Produced : need,
                    Runs = node.Runs,
                    Path = chain,
                    After = children.ToList()
                }, atlas, false));
                break;
            case GoalSource.Sell:
                // One `Sell` step is made for each unblocked child with a positive amount whose id
                // differs from this node. Each waits on all children, and the children's indices
                // are also passed upward.
                foreach (GoalNode bought in node.Children)
                {
                    if (bought.Blocked || bought.Id == node.Id || bought.Amount <= 0) continue;
                    carried.Add(Add(raw, merge, new GoalStep
                    {
                        Kind = GoalStepKind.Sell, Item = bought.Id, Subject = node.Via, Via = node.Via,
                        Amount = bought.Amount, Runs = 1, Biomes = node.Biomes, Tier = node.Tier,
                        Locations = node.Locations.ToList(), Path = chain, After = children.ToList()
                    }, atlas, false));
                }
                carried.AddRange(children);
                break;
            case GoalSource.ClearSite:
                // Emitted regardless of `need`, with amount equal to `Runs`.
                carried.Add(Add(raw, merge, new GoalStep
                {
                    Kind = GoalStepKind.ClearSite, Item = node.Id, Subject = node.SourceId,
                    Via = node.Via, Amount = node.Runs, Runs = node.Runs, Path = chain, After = children.ToList()
                }, atlas, false));
                break;
            case GoalSource.Build:
                if (node.Kind == GoalNodeKind.Piece && node.Runs > 0)
                {
                    int build = Add(raw, merge, new GoalStep { Kind = GoalStepKind.Build, Item = node.Id,
                        Subject = node.Id, Via = node.Via, Amount = node.Runs, Runs = node.Runs,
                        Path = chain, After = children.ToList() }, atlas, false);
                    carried.Add(build);
                    if (node.NeedsRoof)
                        carried.Add(Add(raw, merge, new GoalStep { Kind = GoalStepKind.BuildShelter,
                            Item = node.Id, Subject = node.Id, Amount = 1, Path = chain, After = new List<int> { build } }, atlas, false));
                }
                else if (node.Kind == GoalNodeKind.Structure)
                    carried.Add(Add(raw, merge, new GoalStep { Kind = GoalStepKind.BuildStructure, Item = node.Id,
                        Subject = node.Id, Amount = 1, Runs = 1, Path = chain, After = children.ToList() }, atlas, false));
                else carried.AddRange(children);
                break;
            default:
                carried.AddRange(children);
                break;
        }
        // When this node emitted nothing, its children's indices pass through so the parent waits
        // on them directly.
        if (carried.Count == 0) carried.AddRange(children);
        return carried;
    }

    static GoalStepKind KindOf(GoalSource s) => s switch
    {
        GoalSource.Pickup => GoalStepKind.Pickup,
        GoalSource.Chop => GoalStepKind.Chop,
        GoalSource.Mine => GoalStepKind.Mine,
        GoalSource.Hunt => GoalStepKind.Hunt,
        GoalSource.Loot => GoalStepKind.Loot,
        GoalSource.Trade => GoalStepKind.Trade,
        GoalSource.Boss => GoalStepKind.FightBoss,
        GoalSource.Fish => GoalStepKind.Fish,
        _ => GoalStepKind.Harvest
    };

    /// <summary>
    /// Carried steps are weighed as amount times the atlas weight. Steps with the same kind, item,
    /// subject and via merge into the first one, except the three build kinds, which are always
    /// new. Two chop steps of 20 and 30 for one item become a single step of 50. A merged
    /// `FindPlace` keeps its amount and runs. Merged prerequisites are added without duplicates or
    /// a self-reference, and the surviving index is returned.
    /// </summary>
    static int Add(List<GoalStep> raw, Dictionary<string, int> merge, GoalStep step, GoalSourceAtlas atlas, bool carried)
    {
        if (carried) step.Kilograms = step.Amount * atlas.WeightOf(step.Item);
        string key = step.Kind + "|" + step.Item + "|" + step.Subject + "|" + step.Via;
        if (step.Kind != GoalStepKind.Build && step.Kind != GoalStepKind.BuildStructure && step.Kind != GoalStepKind.BuildShelter && merge.TryGetValue(key, out int found))
        {
            GoalStep s = raw[found];
            s.Amount += step.Kind == GoalStepKind.FindPlace ? 0 : step.Amount;
            s.Runs += step.Kind == GoalStepKind.FindPlace ? 0 : step.Runs;
            s.Kilograms += step.Kilograms;
            foreach (int d in step.After)
                if (d != found && !s.After.Contains(d)) s.After.Add(d);
            return found;
        }
        step.Index = raw.Count;
        raw.Add(step);
        merge[key] = step.Index;
        return step.Index;
    }

    static bool IsGather(GoalStepKind k) => k is GoalStepKind.FindPlace or GoalStepKind.Pickup or GoalStepKind.Chop
        or GoalStepKind.Mine or GoalStepKind.Harvest or GoalStepKind.Hunt or GoalStepKind.Loot or GoalStepKind.Trade
        or GoalStepKind.FightBoss or GoalStepKind.ClearSite or GoalStepKind.Sell;

    /// <summary>
    /// Tier is only raised on builds by the field-device copy in `Emit`, which is what lets such
    /// builds travel with gathers.
    /// </summary>
    static bool IsFieldBuild(GoalStep s) => s.Kind == GoalStepKind.Build && s.Tier > 0 && MistlandsGatherRules.IsFieldDevice(s.Item);

    /// <summary>
    /// Schedules in rounds. Each round takes the steps whose prerequisites are all done. Chest
    /// takes go first with trip 0. Gathers and field builds follow, sorted by tier, biome count,
    /// first location, `FindPlace` first, then raw index, and are packed into trips by weight. The
    /// remaining steps go last in raw order.
    /// </summary>
    static List<GoalStep> Order(List<GoalStep> raw, GoalWorld world)
    {
        List<GoalStep> result = new();
        Dictionary<int, int> map = new();
        HashSet<int> done = new();
        float limit = world.CarryLimit > 1f ? world.CarryLimit : 300f;
        float load = 0f;
        int trip = 0;
        bool away = false;
        // Ends an open trip with a deposit step that depends on the last placed step, and empties
        // the load.
        void Close()
        {
            if (!away) return;
            result.Add(new GoalStep { Kind = GoalStepKind.DepositHome, Amount = 0, Trip = trip, After = result.Count > 0 ? new List<int> { result.Count - 1 } : new List<int>() });
            away = false;
            load = 0f;
        }
        bool Eligible(GoalStep s) => !done.Contains(s.Index) && s.After.All(done.Contains);
        // Rewrites prerequisites from raw indices to positions in `result`, dropping any that were
        // never placed, then records the mapping and marks the step done.
        void Place(GoalStep s, int tripNumber) { s.Trip = tripNumber; s.After = s.After.Where(map.ContainsKey).Select(a => map[a]).Distinct().OrderBy(a => a).ToList(); map[s.Index] = result.Count; done.Add(s.Index); result.Add(s); }
        int guard = 0;
        // At most `raw.Count + 4` rounds run. A round with nothing ready stops early, leaving
        // unplaced steps out of the result.
        while (done.Count < raw.Count && guard++ < raw.Count + 4)
        {
            List<GoalStep> ready = raw.Where(Eligible).ToList();
            if (ready.Count == 0) break;
            foreach (GoalStep chest in ready.Where(s => s.Kind == GoalStepKind.TakeFromChest)) Place(chest, 0);
            foreach (GoalStep s in ready.Where(s => IsGather(s.Kind) || IsFieldBuild(s)).OrderBy(s => s.Tier).ThenBy(s => s.Biomes).ThenBy(s => s.Locations.Count > 0 ? s.Locations[0] : "", StringComparer.Ordinal).ThenBy(s => s.Kind == GoalStepKind.FindPlace ? 0 : 1).ThenBy(s => s.Index).ToList())
            {
                // Weightless steps join the open trip or open a new one without adding load.
                if (s.Kilograms <= 0f || s.Amount <= 0) { if (!away) { away = true; trip++; } Place(s, trip); continue; }
                float each = s.Kilograms / s.Amount;
                int left = s.Amount;
                while (left > 0)
                {
                    if (!away) { away = true; trip++; load = 0f; }
                    // Units that fit in the remaining capacity. With limit 300, load 0, 2 kg each
                    // and 200 left, 150 fit. The rest go to the next trip, which ends the step
                    // with 50 units and a load of 100.
                    int fits = each <= 0f ? left : (int)Math.Floor((limit - load) / each);
                    // A single unit heavier than the whole limit still goes alone into an empty
                    // trip.
                    if (fits <= 0 && load <= 0f) fits = 1;
                    // Nothing fits in a partly loaded trip, so it is closed and the loop retries
                    // with an empty one.
                    if (fits <= 0) { Close(); continue; }
                    int take = Math.Min(left, fits);
                    if (take == left)
                    {
                        s.Amount = take;
                        s.Kilograms = take * each;
                        load += s.Kilograms;
                        Place(s, trip);
                        left = 0;
                    }
                    else
                    {
                        // Split chunks get index -1, so they never enter `map` or `done`. The
                        // remainder keeps the original index, so dependents wait on the final
                        // chunk.
                        GoalStep part = Copy(s);
                        part.Amount = take;
                        // Runs split in proportion: 10 runs with 150 of 200 units taken gives
                        // ceil(7.5) = 8 for the chunk, leaving 2.
                        part.Runs = Math.Max(1, (int)Math.Ceiling(s.Runs * (double)take / left));
                        part.Kilograms = take * each;
                        part.Index = -1;
                        part.Trip = trip;
                        part.After = s.After.Where(map.ContainsKey).Select(a => map[a]).ToList();
                        result.Add(part);
                        left -= take;
                        s.Runs = Math.Max(1, s.Runs - part.Runs);
                        load += part.Kilograms;
                        Close();
                    }
                }
            }
            // Everything that is not a gather, field build or chest take is placed after any open
            // trip is closed, with trip 0.
            List<GoalStep> made = ready.Where(s => !IsGather(s.Kind) && !IsFieldBuild(s) && s.Kind != GoalStepKind.TakeFromChest).OrderBy(s => s.Index).ToList();
            if (made.Count > 0) Close();
            foreach (GoalStep s in made) Place(s, 0);
        }
        Close();
        // Indices are reset to final positions, matching the remapped `After` lists.
        for (int i = 0; i < result.Count; i++) result[i].Index = i;
        return result;
    }

    /// <summary>
    /// Lists are copied so that edits to a split chunk do not alter the remaining step.
    /// </summary>
    static GoalStep Copy(GoalStep s) => new()
    {
        Kind = s.Kind, Item = s.Item, Subject = s.Subject, Via = s.Via, Amount = s.Amount, Runs = s.Runs,
        Biomes = s.Biomes, Tier = s.Tier, Locations = s.Locations.ToList(), Kilograms = s.Kilograms,
        After = s.After.ToList(), Path = s.Path.ToList(), Trip = s.Trip
    };
}
