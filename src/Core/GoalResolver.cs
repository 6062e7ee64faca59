/*
 * Builds a tree of GoalNode steps for a requested item, piece, station level or structure by
 * recursively expanding acquisition routes from a GoalSourceAtlas. A per-call Run keeps a Ledger
 * of what the pack, chests, planned crafts, planned pieces, stations and claimed tools can still
 * supply. Need, EnsureTool, EnsureStation and EnsurePiece draw from that ledger before recursing.
 * Choose clones the ledger for each route so only the winning route's draws survive. Node count,
 * depth and a shrinking per-alternative ceiling bound the search, and blocked branches carry a
 * ranked ResolverBlock. Resolve creates a Run, binds it for tracing, executes it and hands the
 * plan to GoalSequencer.Fill.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What it takes to make something, prefers what the save already owns, and says plainly why it
    /// cannot. Every alternative works on a copy of the ledger, so a failed branch leaves no trace.
    /// </summary>
    public sealed class GoalResolver
    {
        /// <summary>
        /// Mutable counts that one Run draws from. Pack and Chest start from the world. Planned
        /// holds surplus from crafts and site clearing already in the plan. Pieces and Stations
        /// hold what planned builds add. Tools marks tools and keys claimed earlier so later needs
        /// reuse them. Sellable caps how many of each valuable may be sold for coins.
        /// </summary>
        private sealed class Ledger
        {
            internal Dictionary<string, int> Pack = new Dictionary<string, int>(StringComparer.Ordinal);
            internal Dictionary<string, int> Chest = new Dictionary<string, int>(StringComparer.Ordinal);
            internal Dictionary<string, int> Planned = new Dictionary<string, int>(StringComparer.Ordinal);
            internal Dictionary<string, int> Pieces = new Dictionary<string, int>(StringComparer.Ordinal);
            internal Dictionary<string, int> Stations = new Dictionary<string, int>(StringComparer.Ordinal);
            internal HashSet<string> Tools = new HashSet<string>(StringComparer.Ordinal);
            internal Dictionary<string, int> Sellable = new Dictionary<string, int>(StringComparer.Ordinal);

            /// <summary>
            /// Copies every map and set so a route attempt can draw freely and then be discarded by
            /// swapping the Run's ledger back to an earlier clone.
            /// </summary>
            internal Ledger Clone()
            {
                return new Ledger
                {
                    Pack = new Dictionary<string, int>(Pack, StringComparer.Ordinal),
                    Chest = new Dictionary<string, int>(Chest, StringComparer.Ordinal),
                    Planned = new Dictionary<string, int>(Planned, StringComparer.Ordinal),
                    Pieces = new Dictionary<string, int>(Pieces, StringComparer.Ordinal),
                    Stations = new Dictionary<string, int>(Stations, StringComparer.Ordinal),
                    Tools = new HashSet<string>(Tools, StringComparer.Ordinal),
                    Sellable = new Dictionary<string, int>(Sellable, StringComparer.Ordinal)
                };
            }

            /// <summary>
            /// Missing keys read as zero, so callers never need to seed a map before reading it.
            /// </summary>
            internal static int Get(Dictionary<string, int> map, string key)
            {
                int value;
                return map.TryGetValue(key, out value) ? value : 0;
            }

            /// <summary>
            /// Removes up to amount from the entry and returns what was removed. With 3 held and 5
            /// asked, it returns 3 and leaves 0. A negative ask returns 0. The map is only written
            /// when something was taken, so absent keys stay absent.
            /// </summary>
            internal static int Take(Dictionary<string, int> map, string key, int amount)
            {
                int have = Get(map, key);
                int taken = Math.Max(0, Math.Min(have, amount));
                if (taken > 0)
                {
                    map[key] = have - taken;
                }
                return taken;
            }

            /// <summary>
            /// Non-positive amounts are ignored, which lets callers pass a raw surplus such as
            /// produced minus needed without clamping it first.
            /// </summary>
            internal static void Add(Dictionary<string, int> map, string key, int amount)
            {
                if (amount <= 0)
                {
                    return;
                }
                map[key] = Get(map, key) + amount;
            }
        }

        /// <summary>
        /// State for one resolution: the ledger, the path of markers currently being expanded, the
        /// node counter and the current node ceiling. Resolve makes a new Run per call, so none of
        /// it carries over between goals.
        /// </summary>
        private sealed class Run
        {
            private readonly GoalSourceAtlas atlas;
            private readonly KnowledgeBase kb;
            private readonly GoalRequest goal;
            private readonly GoalWorld world;
            private GoalResolver owner;
            /// <summary>
            /// Must be called before Execute, because Trace reads owner and Choose reads Trace on
            /// every attempt.
            /// </summary>
            internal void Bind(GoalResolver resolver) { owner = resolver; }
            private Action<string> Trace { get { return owner.Trace; } }
            /// <summary>
            /// Counts every Tick call made before exhaustion; Tick and Choose compare it with 4000,
            /// 2000 and the ceiling.
            /// </summary>
            private int nodes;
            /// <summary>
            /// Highest biome tier the world's global keys allow from its home tier; TryRoute blocks
            /// gathering above it with NeedsProgress.
            /// </summary>
            private int reach;
            /// <summary>
            /// Set once nodes passes 4000; from then on every Tick fails at once without counting.
            /// </summary>
            private bool exhausted;

            /// <summary>
            /// Flattens every blocker in a subtree into strings for the trace line of a blocked
            /// attempt.
            /// </summary>
            private static IEnumerable<string> Blockers(GoalNode n)
            {
                if (n.Blocker != null) yield return n.Blocker.ToString();
                foreach (GoalNode c in n.Children)
                    foreach (string b in Blockers(c)) yield return b;
            }

            private Ledger ledger = new Ledger();
            /// <summary>
            /// Node allowance given to each alternative route tried after a first success when no
            /// tighter ceiling is in force.
            /// </summary>
            private const int ExtraBudget = 400;
            /// <summary>
            /// Stack of markers for the items, stations, pieces, structure and routes being
            /// expanded. Each push is popped in a finally block, and the markers drive cycle
            /// detection.
            /// </summary>
            private readonly List<string> path = new List<string>();
            /// <summary>
            /// Node count beyond which Tick fails. It is unbounded at the top level and narrowed by
            /// Choose while it tries alternatives.
            /// </summary>
            private int ceiling = int.MaxValue;

            /// <summary>
            /// Seeds the ledger from the world. Positive pack counts are always copied, and chest
            /// counts only when the campaign grants container access. Sellable stock is copied only
            /// for valuables other than the currency itself, so coins are never planned to be sold
            /// for coins.
            /// </summary>
            internal Run(GoalSourceAtlas atlas, GoalRequest goal, GoalWorld world)
            {
                this.atlas = atlas;
                kb = atlas.Base;
                this.goal = goal;
                this.world = world;
                reach = atlas.ReachTier(world.GlobalKeys, world.HomeTier);
                foreach (KeyValuePair<string, int> p in world.Pack)
                {
                    if (p.Value > 0) ledger.Pack[p.Key] = p.Value;
                }
                if (world.Has(CampaignRights.Containers))
                {
                    foreach (KeyValuePair<string, int> p in world.Chests)
                    {
                        if (p.Value > 0) ledger.Chest[p.Key] = p.Value;
                    }
                }
                foreach (KeyValuePair<string, int> p in world.Sellable)
                {
                    if (p.Value > 0 && p.Key != CurrencyItem() && TradeValuables.IsValuable(p.Key)) ledger.Sellable[p.Key] = p.Value;
                }
            }

            /// <summary>
            /// Resolves the goal into plan.Root, then gathers blockers and raw needs. Status is
            /// Invalid for an unknown or malformed goal, and Blocked when the root is blocked. It
            /// is Ready when any step needs work, and Satisfied when everything is already on hand
            /// or standing.
            /// </summary>
            internal GoalPlan Execute()
            {
                GoalPlan plan = new GoalPlan { Goal = goal };
                if (!goal.Valid)
                {
                    plan.Status = GoalStatus.Invalid;
                    plan.Root = Blocked(new GoalNode { Kind = GoalNodeKind.Item, Id = goal.Id }, ResolverBlock.UnknownId, goal.Id);
                    Collect(plan);
                    return plan;
                }

                // An Item goal whose id is not a known item but is a buildable piece is
                // redirected: to a station level when the atlas lists it as a station, otherwise
                // to a piece. A StationLevel goal naming a non-station piece becomes a piece goal.
                GoalKind kind = goal.Kind;
                KbItem probe;
                if (kind == GoalKind.Item && !kb.TryGetItem(goal.Id, out probe) && atlas.IsPiece(goal.Id))
                {
                    kind = atlas.IsStation(goal.Id) ? GoalKind.StationLevel : GoalKind.Piece;
                }
                if (kind == GoalKind.StationLevel && !atlas.IsStation(goal.Id) && atlas.IsPiece(goal.Id))
                {
                    kind = GoalKind.Piece;
                }
                // Each kind rechecks its id before resolving. An id the kind cannot resolve yields
                // an Invalid plan with an UnknownId blocker rather than an exception. Any other
                // kind is resolved as a structure.
                switch (kind)
                {
                    case GoalKind.Item:
                        if (!kb.TryGetItem(goal.Id, out probe))
                        {
                            plan.Status = GoalStatus.Invalid;
                            plan.Root = Blocked(new GoalNode { Kind = GoalNodeKind.Item, Id = goal.Id, Amount = goal.Amount }, ResolverBlock.UnknownId, goal.Id);
                            Collect(plan);
                            return plan;
                        }
                        plan.Root = Need(goal.Id, goal.Amount, 0);
                        break;
                    case GoalKind.Piece:
                        if (!atlas.IsPiece(goal.Id))
                        {
                            plan.Status = GoalStatus.Invalid;
                            plan.Root = Blocked(new GoalNode { Kind = GoalNodeKind.Piece, Id = goal.Id, Amount = goal.Amount }, ResolverBlock.UnknownId, goal.Id);
                            Collect(plan);
                            return plan;
                        }
                        plan.Root = EnsurePiece(goal.Id, goal.Amount, 0, true);
                        break;
                    case GoalKind.StationLevel:
                        if (!atlas.IsStation(goal.Id))
                        {
                            plan.Status = GoalStatus.Invalid;
                            plan.Root = Blocked(new GoalNode { Kind = GoalNodeKind.Station, Id = goal.Id, Level = goal.Level }, ResolverBlock.UnknownId, goal.Id);
                            Collect(plan);
                            return plan;
                        }
                        // The level is raised to at least 1, so a requested level of 0 still asks
                        // for the station to exist.
                        plan.Root = EnsureStation(goal.Id, Math.Max(1, goal.Level), 0);
                        break;
                    default:
                        plan.Root = Structure();
                        break;
                }

                Collect(plan);
                // NodesVisited is only set on this path; the early Invalid returns leave it at its
                // default.
                plan.NodesVisited = nodes;
                if (plan.Root.Blocked)
                {
                    plan.Status = GoalStatus.Blocked;
                }
                else
                {
                    plan.Status = NeedsWork(plan.Root) ? GoalStatus.Ready : GoalStatus.Satisfied;
                }
                return plan;
            }

            /// <summary>
            /// Gatekeeper called before each expansion. It fails for good after 4000 nodes and
            /// fails for that call past depth 16. Otherwise it fails when the count exceeds the
            /// ceiling Choose set for the current alternative. Example: with ceiling 700, the 701st
            /// node fails here while the global limit still allows it.
            /// </summary>
            private bool Tick(int depth)
            {
                if (exhausted)
                {
                    return false;
                }
                if (++nodes > 4000 || depth > 16)
                {
                    exhausted = nodes > 4000;
                    return false;
                }
                return nodes <= ceiling;
            }

            /// <summary>
            /// Names why Tick failed: Budget when the global or per-alternative node limit was hit,
            /// otherwise TooDeep, the depth cut.
            /// </summary>
            private ResolverBlock CutBlock
            {
                get { return exhausted || nodes > ceiling ? ResolverBlock.Budget : ResolverBlock.TooDeep; }
            }

            /// <summary>
            /// Attaches a blocker and records the expansion path that led to it, leaving out route
            /// markers. Path entries carry prefixes such as item:, so the bare subject is normally
            /// appended. With path item:A, item:B and subject B, the stored path ends item:B, B.
            /// </summary>
            private GoalNode Blocked(GoalNode node, ResolverBlock block, string subject, string detail = "")
            {
                node.Blocker = new GoalBlocker
                {
                    Block = block,
                    Subject = subject ?? "",
                    Detail = detail ?? ""
                };
                node.Blocker.Path.AddRange(path.Where(p => !p.StartsWith("route:", StringComparison.Ordinal)));
                if (node.Blocker.Path.Count == 0 || node.Blocker.Path[node.Blocker.Path.Count - 1] != subject)
                {
                    node.Blocker.Path.Add(subject ?? "");
                }
                return node;
            }

            /// <summary>
            /// A node needs work when its source is anything other than none, pack, standing or
            /// planned, or when it draws from a chest, which means fetching. Any such node in the
            /// subtree makes the plan Ready instead of Satisfied.
            /// </summary>
            private static bool NeedsWork(GoalNode node)
            {
                if (node.Source != GoalSource.None && node.Source != GoalSource.Pack && node.Source != GoalSource.Standing && node.Source != GoalSource.Planned) return true;
                if (node.FromChest > 0) return true;
                foreach (GoalNode child in node.Children)
                {
                    if (NeedsWork(child))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Walks the finished tree once. Blockers are deduplicated by block, subject and
            /// detail, so a cause reached by several branches is listed once, in first-seen order.
            /// Missing counts of item and tool nodes sourced by gathering are summed into plan.Raw
            /// per id.
            /// </summary>
            private static void Collect(GoalPlan plan)
            {
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                void Walk(GoalNode n)
                {
                    if (n.Blocker != null)
                    {
                        string fingerprint = n.Blocker.Block.ToString() + "|" + n.Blocker.Subject + "|" + n.Blocker.Detail;
                        if (seen.Add(fingerprint))
                        {
                            plan.Blockers.Add(n.Blocker);
                        }
                    }
                    if (((n.Kind == GoalNodeKind.Item || n.Kind == GoalNodeKind.Tool) && n.Missing > 0 && IsGathering(n.Source)))
                    {
                        Ledger.Add(plan.Raw, n.Id, n.Missing);
                    }
                    foreach (GoalNode child in n.Children)
                    {
                        Walk(child);
                    }
                }
                Walk(plan.Root);
            }

            /// <summary>
            /// Sources where the resource is obtained in the world rather than made or built. Trade
            /// and boss drops count here, so they pass through the travel, dungeon and progress
            /// gates in TryRoute and feed plan.Raw.
            /// </summary>
            internal static bool IsGathering(GoalSource s)
            {
                return s == GoalSource.Pickup || s == GoalSource.Chop || s == GoalSource.Mine || s == GoalSource.Harvest || s == GoalSource.Hunt || s == GoalSource.Loot || s == GoalSource.Trade || s == GoalSource.Boss || s == GoalSource.Fish;
            }

            /// <summary>
            /// Covers a quantity from the ledger in the order pack, chest, planned, each take
            /// limited to what is still missing, and only expands routes for the remainder. The
            /// draws happen before the budget and cycle checks, so they remain taken even when the
            /// node is then blocked.
            /// </summary>
            private GoalNode Need(string item, int quantity, int depth, GoalNodeKind kind = GoalNodeKind.Item)
            {
                GoalNode node = new GoalNode { Kind = kind, Id = item, Amount = Math.Max(0, quantity) };
                // A zero or negative request resolves as an empty pack step without touching the
                // ledger or the node budget.
                if (quantity <= 0)
                {
                    node.Source = GoalSource.Pack;
                    return node;
                }
                node.FromPack = Ledger.Take(ledger.Pack, item, quantity);
                node.FromChest = Ledger.Take(ledger.Chest, item, node.Missing);
                node.FromPlanned = Ledger.Take(ledger.Planned, item, node.Missing);
                int missing = node.Missing;
                if (missing == 0)
                {
                    // The source names the deepest store used: chest if any came from a chest,
                    // else planned, else pack.
                    node.Source = node.FromChest > 0 ? GoalSource.Chest : node.FromPlanned > 0 ? GoalSource.Planned : GoalSource.Pack;
                    return node;
                }
                if (!Tick(depth))
                {
                    return Blocked(node, CutBlock, item);
                }
                // A second nested need for the same item is allowed; a third appearance on the
                // path is treated as a cycle.
                if (path.Count(p => p == ("item:" + item)) >= 2)
                {
                    return Blocked(node, ResolverBlock.Cycle, item);
                }
                AcquisitionNode row;
                KbItem kbItem;
                if (!kb.TryGetItem(item, out kbItem))
                {
                    return Blocked(node, ResolverBlock.UnknownId, item);
                }
                // Known items with no acquisition routes in the atlas are reported as NoSource,
                // distinct from ids the knowledge base does not know.
                row = atlas.Item(item);
                if (row == null || row.Routes.Count == 0)
                {
                    return Blocked(node, ResolverBlock.NoSource, item);
                }
                // The item marker stays pushed while routes are chosen so nested needs see it, and
                // the finally block pops it even if a route throws.
                path.Add("item:" + item);
                try
                {
                    Choose(node, row.Routes, missing, depth);
                }
                finally
                {
                    path.RemoveAt(path.Count - 1);
                }
                return node;
            }

            /// <summary>
            /// Tries the item's routes and keeps the cheapest unblocked one by GoalEffort.Of. If
            /// every tried route is blocked, it keeps the blocked attempt whose cause is most
            /// useful to report. Each attempt starts from a clone of the ledger as it was on entry,
            /// and only the winner's ledger is kept. The chosen attempt's fields and children are
            /// copied onto node, which keeps its own pack, chest and planned counts.
            /// </summary>
            private void Choose(GoalNode node, IReadOnlyList<AcquisitionRoute> routes, int rest, int depth)
            {
                GoalNode best = null;
                GoalNode reported = null;
                Ledger bestLedger = null;
                double bestEffort = double.MaxValue;
                int bestBlocked = int.MaxValue;
                Ledger before = ledger.Clone();
                int tried = 0;
                int struggled = 0;
                // Routes with a known place come first, then lower atlas cost, then rank, so the
                // first success tends to be cheap and later tries can be pruned against it.
                foreach (AcquisitionRoute route in routes.OrderBy(r => r.NoKnownPlace).ThenBy(r => r.Cost).ThenBy(r => r.Rank))
                {
                    // At most eight routes are actually expanded; skipped and pruned routes do not
                    // count toward that limit.
                    if (tried >= 8)
                    {
                        break;
                    }
                    // Build routes are left to EnsurePiece and never chosen here.
                    if (route.Kind == RouteKind.Build)
                    {
                        continue;
                    }
                    // Once something works, the search stops after three further expansions, after
                    // 2000 nodes overall, deeper than depth 6, or when this item is already nested
                    // on the path.
                    if (best != null)
                    {
                        if (struggled >= 3 || nodes > 2000 || depth > 6)
                        {
                            break;
                        }
                        if (path.Count(p => p == ("item:" + node.Id)) > 1)
                        {
                            break;
                        }
                    }
                    // Quick estimate for pruning: the per-run effort of the route's source times
                    // its estimated runs, plus 300 when a needed tool is not held, claimed or in a
                    // chest. Example: rest 10 at yield 3 gives ceil(3.33) = 4 runs. A source with
                    // per-run effort 20 and a missing tool then estimates 380, and the route is
                    // skipped if the best so far is 380 or less.
                    if (best != null && GoalEffort.PerRun(SourceOf(route)) * Math.Max(1, Math.Ceiling(rest / Math.Max(route.Yield, 0.01))) + (NeedsMissingTool(route) ? 300 : 0) >= bestEffort)
                    {
                        continue;
                    }
                    if (best != null)
                    {
                        struggled++;
                    }
                    tried++;
                    // Every attempt restarts from the entry snapshot, so draws made by the
                    // previous attempt are undone.
                    ledger = before.Clone();
                    // The attempt copies the counts node already drew, so it starts from the same
                    // shortfall.
                    GoalNode attempt = new GoalNode
                    {
                        Kind = node.Kind,
                        Id = node.Id,
                        Amount = node.Amount,
                        FromPack = node.FromPack,
                        FromChest = node.FromChest,
                        FromPlanned = node.FromPlanned
                    };
                    // The marker identifies this exact route for this item. Meeting it again on
                    // the path means the route needs itself, which is blocked as a cycle without
                    // expanding.
                    string marker = "route:" + node.Id + "|" + ((int)route.Kind) + "|" + route.Source + "|" + route.Via;
                    if (path.Contains(marker))
                    {
                        Blocked(attempt, ResolverBlock.Cycle, node.Id);
                    }
                    else
                    {
                        path.Add(marker);
                        int parentCeiling = ceiling;
                        if (best != null)
                        {
                            // Alternatives after the first success get a bounded node allowance.
                            // With no ceiling it is 400 more nodes; under a ceiling it is a
                            // quarter of what remains, at most 400. Example: ceiling 1000 at 600
                            // nodes allows 100 more, a new ceiling of 700. The parent's ceiling is
                            // restored afterwards.
                            ceiling = Math.Min(ceiling, nodes + (ceiling == int.MaxValue ? ExtraBudget : Math.Min(ExtraBudget, Math.Max(0, ceiling - nodes) / 4)));
                        }
                        try
                        {
                            TryRoute(route, attempt, rest, depth);
                        }
                        finally
                        {
                            ceiling = parentCeiling;
                            path.RemoveAt(path.Count - 1);
                        }
                    }
                    if (!attempt.Blocked)
                    {
                        double effort = GoalEffort.Of(attempt);
                        Trace?.Invoke(new string(' ', depth * 2) + node.Id + " x" + rest + " " + route.Kind + ":" + route.Source + " effort=" + effort.ToString("0", CultureInfo.InvariantCulture) + " nodes=" + nodes);
                        // A success replaces the best only when strictly cheaper, so ties go to
                        // the earlier route in sort order.
                        if (effort < bestEffort)
                        {
                            best = attempt;
                            bestEffort = effort;
                            bestLedger = ledger;
                        }
                    }
                    else
                    {
                        int attemptRank = Rank(attempt);
                        Trace?.Invoke(new string(' ', depth * 2) + node.Id + " x" + rest + " " + route.Kind + ":" + route.Source + " BLOCKED " + string.Join(";", Blockers(attempt)) + " nodes=" + nodes);
                        // Blocked attempts are scored so that causes ranked at or below NeedsKey
                        // (rights, travel, dungeon, boss, finder, keys, progress) score just the
                        // try number. Harder causes score (100 + rank) * 100 + tries. Example: a
                        // NoSource failure on the second try scores 10802 and loses to a
                        // NeedsFarTravel failure on the third try, which scores 3.
                        int score = (attemptRank <= RankOf(ResolverBlock.NeedsKey) ? 0 : 100 + attemptRank) * 100 + tried;
                        if (score < bestBlocked)
                        {
                            reported = attempt;
                            bestBlocked = score;
                        }
                    }
                }
                // With no success the ledger goes back to the entry snapshot. When nothing was
                // tried at all, as when every route is a build route, the node is blocked as
                // NoSource.
                GoalNode kept = best ?? reported;
                ledger = best != null ? bestLedger : before;
                if (kept == null)
                {
                    Blocked(node, ResolverBlock.NoSource, node.Id);
                    return;
                }
                // Copying fields keeps node's own identity and draw counts; its children list is
                // replaced by the attempt's.
                node.Source = kept.Source;
                node.SourceId = kept.SourceId;
                node.Via = kept.Via;
                node.Runs = kept.Runs;
                node.Yield = kept.Yield;
                node.Produced = kept.Produced;
                node.Biomes = kept.Biomes;
                node.Tier = kept.Tier;
                node.Locations = kept.Locations;
                node.NeedsSearch = kept.NeedsSearch;
                node.Dungeon = kept.Dungeon;
                node.Blocker = kept.Blocker;
                node.Children = kept.Children;
            }

            /// <summary>
            /// Lowest RankOf found anywhere in the subtree, or int.MaxValue when no node carries a
            /// blocker.
            /// </summary>
            private static int Rank(GoalNode attempt)
            {
                int best = int.MaxValue;
                void Walk(GoalNode n)
                {
                    if (n.Blocker != null)
                    {
                        best = Math.Min(best, RankOf(n.Blocker.Block));
                    }
                    foreach (GoalNode child in n.Children)
                    {
                        Walk(child);
                    }
                }
                Walk(attempt);
                return best;
            }

            /// <summary>
            /// Orders causes from things the player can grant or reach (rights, travel, dungeons,
            /// bosses, keys, progress) to dead ends (station limits, missing tools, no source,
            /// unknown ids, cycles). Lower ranks are preferred when choosing which failure to
            /// report.
            /// </summary>
            private static int RankOf(ResolverBlock block)
            {
                switch (block)
                {
                    case ResolverBlock.NeedsBuildRight:
                    case ResolverBlock.NeedsTradeRight: return 0;
                    case ResolverBlock.NeedsFarTravel: return 1;
                    case ResolverBlock.NeedsDungeon: return 2;
                    case ResolverBlock.NeedsBossRight:
                    case ResolverBlock.NeedsFinder: return 3;
                    case ResolverBlock.NeedsKey:
                    case ResolverBlock.NeedsProgress:
                    case ResolverBlock.NeedsDoorKey: return 4;
                    case ResolverBlock.TooMany: return 5;
                    case ResolverBlock.StationMaxLevel: return 6;
                    case ResolverBlock.NoTool: return 7;
                    case ResolverBlock.NoSource: return 8;
                    case ResolverBlock.UnknownId: return 9;
                    case ResolverBlock.Cycle: return 10;
                    default: return 11;
                }
            }

            /// <summary>
            /// True when some tool requirement has no candidate that the world holds, that is
            /// claimed in the ledger, or that sits in a chest. Choose uses this only for its
            /// pruning estimate.
            /// </summary>
            private bool NeedsMissingTool(AcquisitionRoute route)
            {
                foreach (RouteRequirement reqq in route.Requirements)
                {
                    if (reqq.Kind != RequirementKind.Tool) continue;
                    bool covered = ToolCandidates(reqq).Any(c => world.Holds(c) || ledger.Tools.Contains(c) || Ledger.Get(ledger.Chest, c) > 0);
                    if (!covered) return true;
                }
                return false;
            }

            /// <summary>
            /// Maps a route kind to the kind of work shown to the player. Harvest routes are split
            /// by their tool requirement id: one containing pickaxe is mining, one containing chop
            /// is chopping, and any other tool or no tool is plain harvesting. Unlisted kinds fall
            /// to Build.
            /// </summary>
            private static GoalSource SourceOf(AcquisitionRoute route)
            {
                switch (route.Kind)
                {
                    case RouteKind.Pickable:
                    case RouteKind.LocationPickup:
                        return GoalSource.Pickup;
                    case RouteKind.Harvest:
                        RouteRequirement r = route.Requirements.FirstOrDefault(q => q.Kind == RequirementKind.Tool);
                        if (r == null) return GoalSource.Harvest;
                        return r.Id.Contains("pickaxe") ? GoalSource.Mine : r.Id.Contains("chop") ? GoalSource.Chop : GoalSource.Harvest;
                    case RouteKind.CreatureDrop: return GoalSource.Hunt;
                    case RouteKind.BossDrop: return GoalSource.Boss;
                    case RouteKind.Craft: return GoalSource.Craft;
                    case RouteKind.Convert: return GoalSource.Convert;
                    case RouteKind.LocationLoot: return GoalSource.Loot;
                    case RouteKind.Trade: return GoalSource.Trade;
                    case RouteKind.Fishing: return GoalSource.Fish;
                    default: return GoalSource.Build;
                }
            }

            /// <summary>
            /// Fills an attempt from one route and checks it in order: boss right, dungeon right,
            /// far travel, door key, progress tier, ore finder, known place. The first failure
            /// blocks the attempt and returns. It then computes runs and output, checks the trade
            /// budget and resolves every requirement as a child. Craft and convert surplus goes to
            /// Planned so later needs for the same item can use it.
            /// </summary>
            private void TryRoute(AcquisitionRoute route, GoalNode node, int rest, int depth)
            {
                node.Source = SourceOf(route);
                node.SourceId = route.Source;
                node.Via = route.Via;
                node.Yield = route.Yield;
                node.Biomes = GoalSourceAtlas.BiomesOf(route);
                node.Tier = atlas.TierOf(node.Biomes);
                // Only the first six locations are kept on the node. A route counts as a dungeon
                // route only if it has locations and every one of them is a dungeon.
                node.Locations = route.Locations.Take(6).ToList();
                node.Dungeon = route.Locations.Count > 0 && route.Locations.All(atlas.IsDungeon);
                bool gathering = IsGathering(node.Source);
                if (node.Source == GoalSource.Boss && !world.Has(CampaignRights.Boss))
                {
                    Blocked(node, ResolverBlock.NeedsBossRight, node.Id, route.Source);
                    return;
                }
                if (gathering && node.Dungeon && !world.Has(CampaignRights.Dungeon))
                {
                    Blocked(node, ResolverBlock.NeedsDungeon, node.Id, route.Locations[0]);
                    return;
                }
                // Gathering above the home tier needs the far travel right; the detail is the
                // easiest of the route's biomes.
                if (gathering && node.Tier > world.HomeTier && !world.Has(CampaignRights.FarTravel))
                {
                    Blocked(node, ResolverBlock.NeedsFarTravel, node.Id, atlas.EasiestBiome(node.Biomes));
                    return;
                }
                // Door keys are only checked for gathering routes. A blocked key blocks the
                // attempt, while an owned one stays as a child step.
                RouteRequirement door = gathering ? route.Requirements.FirstOrDefault(q => q.Kind == RequirementKind.DoorKey) : null;
                if (door != null)
                {
                    GoalNode doorNeed = EnsureDoorKey(door);
                    node.Children.Add(doorNeed);
                    if (doorNeed.Blocked) return;
                }
                // Progress is checked after travel rights and the door key. The detail is the boss
                // the atlas names before that tier, given the current global keys.
                if (gathering && node.Tier > reach)
                {
                    Blocked(node, ResolverBlock.NeedsProgress, node.Id, atlas.BossBefore(node.Tier, world.GlobalKeys));
                    return;
                }
                // Mining routes may need a finder item for their source; an empty name means none
                // is needed.
                string finder = node.Source == GoalSource.Mine ? MountainResources.FinderFor(route.Source) : "";
                if (finder.Length > 0)
                {
                    GoalNode needed = EnsureFinder(finder);
                    node.Children.Add(needed);
                    if (needed.Blocked) return;
                }
                // Gathering with no known place is blocked. Choose sorts such routes last, so they
                // are reached only after better routes failed or were pruned.
                if (gathering && route.NoKnownPlace)
                {
                    Blocked(node, ResolverBlock.NoSource, node.Id, route.Source);
                    return;
                }
                // The place is flagged for search when the route is tied to locations
                // (in-location, mining or loot) and none of them is among the world's known
                // places.
                if (gathering && route.Locations.Count > 0 && (route.InLocation || node.Source == GoalSource.Mine || node.Source == GoalSource.Loot) && !route.Locations.Any(world.KnownPlaces.Contains))
                {
                    node.NeedsSearch = true;
                }
                // Runs are ceil(rest / yield), with yield floored at 0.01. The small epsilon keeps
                // a quotient like 4.000000000001 from rounding up to 5. Fractional yields round
                // up: 5 at yield 2 is 3 runs. At least one run is kept, and more than 400 blocks
                // the route as TooMany; a yield of 0 for 5 items means 500 runs.
                int runs = (int)Math.Ceiling(rest / Math.Max(route.Yield, 0.01) - 1e-9);
                if (runs < 1) runs = 1;
                if (runs > 400)
                {
                    Blocked(node, ResolverBlock.TooMany, node.Id, runs.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                node.Runs = runs;
                // Crafting and conversion produce runs times yield, rounded. Other sources are
                // shown as at least the amount asked for. Example: 5 wanted at yield 2 crafts 3
                // runs and produces 6, and the extra 1 goes to Planned below.
                node.Produced = node.Source == GoalSource.Craft || node.Source == GoalSource.Convert
                    ? (int)Math.Round(runs * Math.Max(route.Yield, 0.01))
                    : Math.Max(rest, (int)Math.Floor(runs * Math.Max(route.Yield, 0.01)));
                // A negative TradeBudget skips the budget check. Otherwise the currency cost over
                // all runs is summed in a long, and the route is blocked when it exceeds the
                // budget, with the total as detail.
                if (route.Kind == RouteKind.Trade && world.TradeBudget >= 0)
                {
                    long spend = 0;
                    foreach (RouteRequirement req in route.Requirements)
                    {
                        if (req.Kind == RequirementKind.Currency)
                        {
                            spend += (long)Math.Max(0, req.Amount) * runs;
                        }
                    }
                    if (spend > world.TradeBudget)
                    {
                        Blocked(node, ResolverBlock.NeedsTradeRight, node.Id, spend.ToString(CultureInfo.InvariantCulture));
                        return;
                    }
                }
                // Requirements are resolved in route order against the shared ledger, so earlier
                // children draw first. Item, offering and fuel amounts scale by runs through
                // SafeMultiply. Tools, stations, built pieces and keys are needed once regardless
                // of runs.
                foreach (RouteRequirement req in route.Requirements)
                {
                    GoalNode child = null;
                    switch (req.Kind)
                    {
                        case RequirementKind.Item:
                        case RequirementKind.Offering:
                            child = Need(req.Id, SafeMultiply(req.Amount, runs), depth + 1);
                            break;
                        case RequirementKind.Fuel:
                            child = Need(req.Id, SafeMultiply(req.Amount, runs), depth + 1);
                            break;
                        case RequirementKind.Currency:
                            child = Coins(SafeMultiply(req.Amount, runs), node, depth + 1);
                            break;
                        case RequirementKind.Tool:
                            child = EnsureTool(ToolCandidates(req), req.Id, req.Level, depth + 1);
                            break;
                        case RequirementKind.BuildTool:
                            child = EnsureTool(req.Candidates.ToList(), "build", 0, depth + 1);
                            break;
                        case RequirementKind.Station:
                            child = EnsureStation(req.Id, Math.Max(1, req.Level), depth + 1);
                            break;
                        case RequirementKind.Build:
                            child = EnsurePiece(req.Id, 1, depth + 1, false);
                            break;
                        case RequirementKind.GlobalKey:
                            child = EnsureKey(req.Id);
                            break;
                        case RequirementKind.Location:
                            // A location requirement is met by knowing any candidate or the id
                            // itself; otherwise it only flags search and adds no child.
                            if (!req.Candidates.Concat(new[] { req.Id }).Any(world.KnownPlaces.Contains))
                            {
                                node.NeedsSearch = true;
                            }
                            break;
                    }
                    // Empty children are dropped, such as the null EnsureKey returns for an owned
                    // key. A child that drew from the pack is kept even without a source.
                    if (child != null && (child.Source != GoalSource.None || child.Blocker != null || child.Children.Count > 0 || child.FromPack > 0))
                    {
                        node.Children.Add(child);
                    }
                }
                // Surplus is registered after the requirements, so the item's own inputs cannot
                // consume it.
                if (node.Source == GoalSource.Craft || node.Source == GoalSource.Convert)
                {
                    Ledger.Add(ledger.Planned, node.Id, Math.Max(0, node.Produced - rest));
                }
            }

            /// <summary>
            /// Multiplies in long and clamps to 0..10000, so 5000 times 3 becomes 10000 and
            /// negative amounts become 0.
            /// </summary>
            private static int SafeMultiply(int a, int b) { return (int)Math.Min(10000, Math.Max(0, (long)a * b)); }
            /// <summary>
            /// Item id used as currency everywhere in the run, including the sellable filter in the
            /// constructor.
            /// </summary>
            private static string CurrencyItem() { return "Coins"; }

            /// <summary>
            /// Plans coins for a trade. Coins already owned or planned are used first. Any
            /// shortfall is covered by selling valuables the ledger still holds, and whatever sales
            /// cannot cover becomes a plain coin need. The node takes its place and travel data
            /// from the trade attempt it pays for.
            /// </summary>
            private GoalNode Coins(int amount, GoalNode trade, int depth)
            {
                string coin = CurrencyItem();
                // Without sellable stock, or for a non-positive amount, this is an ordinary item
                // need.
                if (ledger.Sellable.Count == 0 || amount <= 0)
                {
                    return Need(coin, amount, depth);
                }
                GoalNode node = new GoalNode { Kind = GoalNodeKind.Item, Id = coin, Amount = amount };
                node.FromPack = Ledger.Take(ledger.Pack, coin, amount);
                node.FromChest = Ledger.Take(ledger.Chest, coin, node.Missing);
                node.FromPlanned = Ledger.Take(ledger.Planned, coin, node.Missing);
                int missing = node.Missing;
                if (missing == 0)
                {
                    node.Source = node.FromChest > 0 ? GoalSource.Chest : node.FromPlanned > 0 ? GoalSource.Planned : GoalSource.Pack;
                    return node;
                }
                Dictionary<string, int> reachable = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, int> p in ledger.Sellable)
                {
                    // An item can be sold only up to its sellable allowance and to what the pack
                    // and chests still hold after earlier draws.
                    int owned = Math.Min(p.Value, Ledger.Get(ledger.Pack, p.Key) + Ledger.Get(ledger.Chest, p.Key));
                    if (owned > 0) reachable[p.Key] = owned;
                }
                List<SaleLine> plan = CoinAccounting.PlanSale(reachable, missing);
                // When no sale is possible or the budget is spent, the coin draws are put back
                // before delegating to Need, which draws them again; without this they would be
                // taken twice.
                if (plan.Count == 0 || !Tick(depth))
                {
                    Ledger.Add(ledger.Pack, coin, node.FromPack);
                    Ledger.Add(ledger.Chest, coin, node.FromChest);
                    Ledger.Add(ledger.Planned, coin, node.FromPlanned);
                    return Need(coin, amount, depth);
                }
                int made = 0;
                foreach (SaleLine sale in plan)
                {
                    // The sellable allowance shrinks by what is sold, so later trades in this
                    // branch cannot resell it. Each sale line becomes a child that draws the goods
                    // from pack or chest.
                    ledger.Sellable[sale.Item] = Math.Max(0, Ledger.Get(ledger.Sellable, sale.Item) - sale.Units);
                    node.Children.Add(Need(sale.Item, sale.Units, depth + 1));
                    made += sale.Coins;
                }
                node.Source = GoalSource.Sell;
                node.SourceId = trade.SourceId;
                node.Via = trade.Via;
                node.Produced = made;
                node.Biomes = trade.Biomes;
                node.Tier = trade.Tier;
                node.Locations = trade.Locations.ToList();
                // If sales fall short, the remaining coins become a child need resolved through
                // the coin's own routes.
                if (made < missing) node.Children.Add(Need(coin, missing - made, depth + 1));
                return node;
            }

            /// <summary>
            /// Starts from the requirement's explicit candidates. It adds every known item of at
            /// least the required tool tier whose chop or pickaxe damage matches the requirement
            /// id. Any other tool id gets only its explicit candidates.
            /// </summary>
            private List<string> ToolCandidates(RouteRequirement q)
            {
                List<string> list = new List<string>(q.Candidates);
                foreach (KbItem item in kb.Items)
                {
                    if (item.ToolTier >= q.Level && !list.Contains(item.Id))
                    {
                        bool chops = q.Id.Contains("chop") && item.DamageChop > 0;
                        bool mines = q.Id.Contains("pickaxe") && item.DamagePickaxe > 0;
                        if (chops || mines) list.Add(item.Id);
                    }
                }
                return list;
            }

            /// <summary>
            /// Finds one tool from the candidates. It first takes one held or already claimed, at
            /// no cost, then one in a chest, which is taken and claimed. Otherwise it tries up to
            /// four candidates through Need, each on a fresh ledger clone. The first buildable one
            /// is claimed in Tools so later requirements reuse it. If all fail, the ledger is
            /// restored and the best-ranked failure is returned.
            /// </summary>
            private GoalNode EnsureTool(List<string> candidates, string capability, int tier, int depth)
            {
                // Without candidates the node is named by the capability, which then becomes the
                // NoTool subject, with the tier as detail.
                GoalNode node = new GoalNode { Kind = GoalNodeKind.Tool, Id = candidates.Count > 0 ? candidates[0] : capability, Amount = 1, Level = tier };
                foreach (string c in candidates)
                {
                    if (world.Holds(c) || ledger.Tools.Contains(c))
                    {
                        node.Id = c;
                        // A tool only claimed in the ledger is reported as Planned; FromPack
                        // counts 1 only for a held tool.
                        node.Source = world.Holds(c) ? GoalSource.Pack : GoalSource.Planned;
                        node.FromPack = world.Holds(c) ? 1 : 0;
                        return node;
                    }
                }
                foreach (string c in candidates)
                {
                    if (Ledger.Take(ledger.Chest, c, 1) > 0)
                    {
                        node.Id = c;
                        node.FromChest = 1;
                        node.Source = GoalSource.Chest;
                        ledger.Tools.Add(c);
                        return node;
                    }
                }
                if (candidates.Count == 0)
                {
                    return Blocked(node, ResolverBlock.NoTool, capability, tier.ToString(CultureInfo.InvariantCulture));
                }
                GoalNode notReported = null;
                Ledger start = ledger.Clone();
                foreach (string c in candidates.Take(4))
                {
                    ledger = start.Clone();
                    GoalNode made = Need(c, 1, depth, GoalNodeKind.Tool);
                    made.Level = tier;
                    if (!made.Blocked)
                    {
                        ledger.Tools.Add(c);
                        return made;
                    }
                    // Failures are compared by Rank so a cause the player can act on is preferred;
                    // ties keep the earlier candidate.
                    if (notReported == null || Rank(made) < Rank(notReported))
                    {
                        notReported = made;
                    }
                }
                ledger = start;
                return notReported;
            }

            /// <summary>
            /// Returns null when no key is named or the world already has it, so TryRoute adds no
            /// child. Otherwise the node is blocked as NeedsKey, with the boss linked to that key
            /// as detail.
            /// </summary>
            private GoalNode EnsureKey(string key)
            {
                if (string.IsNullOrEmpty(key) || world.GlobalKeys.Contains(key)) return null;
                GoalNode node = new GoalNode { Kind = GoalNodeKind.Key, Id = key, Amount = 1 };
                return Blocked(node, ResolverBlock.NeedsKey, key, atlas.BossOfKey(key));
            }

            /// <summary>
            /// Resolves a door key like a tool: held or claimed, then from a chest. Door keys are
            /// never crafted here. Without one the node is blocked as NeedsDoorKey, with the
            /// dropping boss as detail unless that boss's defeat key is already set, in which case
            /// the detail is empty.
            /// </summary>
            private GoalNode EnsureDoorKey(RouteRequirement q)
            {
                // With no candidates listed, the requirement id itself is the only candidate.
                List<string> candidates = q.Candidates.Count > 0 ? q.Candidates.ToList() : new List<string> { q.Id };
                GoalNode node = new GoalNode { Kind = GoalNodeKind.Key, Id = candidates[0], Amount = 1 };
                foreach (string k in candidates)
                {
                    if (world.Holds(k) || ledger.Tools.Contains(k))
                    {
                        node.Id = k;
                        node.Source = world.Holds(k) ? GoalSource.Pack : GoalSource.Planned;
                        node.FromPack = world.Holds(k) ? 1 : 0;
                        return node;
                    }
                }
                foreach (string k in candidates)
                {
                    if (Ledger.Take(ledger.Chest, k, 1) > 0)
                    {
                        node.Id = k;
                        node.FromChest = 1;
                        node.Source = GoalSource.Chest;
                        ledger.Tools.Add(k);
                        return node;
                    }
                }
                string boss = atlas.BossDropping(candidates[0]);
                bool defeated = boss.Length > 0 && kb.TryGetCreature(boss, out KbCreature hunter) && hunter.DefeatGlobalKey.Length > 0 && world.GlobalKeys.Contains(hunter.DefeatGlobalKey);
                return Blocked(node, ResolverBlock.NeedsDoorKey, candidates[0], defeated ? "" : boss);
            }

            /// <summary>
            /// Same lookup as the door key for a single finder item: held or claimed, then from a
            /// chest. Otherwise it is blocked as NeedsFinder, with the boss that drops it as detail
            /// while that boss is still undefeated.
            /// </summary>
            private GoalNode EnsureFinder(string finder)
            {
                GoalNode node = new GoalNode { Kind = GoalNodeKind.Tool, Id = finder, Amount = 1 };
                if (world.Holds(finder) || ledger.Tools.Contains(finder))
                {
                    node.Source = world.Holds(finder) ? GoalSource.Pack : GoalSource.Planned;
                    node.FromPack = world.Holds(finder) ? 1 : 0;
                    return node;
                }
                if (Ledger.Take(ledger.Chest, finder, 1) > 0)
                {
                    node.FromChest = 1;
                    node.Source = GoalSource.Chest;
                    ledger.Tools.Add(finder);
                    return node;
                }
                string boss = atlas.BossDropping(finder);
                bool defeated = boss.Length > 0 && kb.TryGetCreature(boss, out KbCreature hunter) && hunter.DefeatGlobalKey.Length > 0 && world.GlobalKeys.Contains(hunter.DefeatGlobalKey);
                return Blocked(node, ResolverBlock.NeedsFinder, finder, defeated ? "" : boss);
            }

            /// <summary>
            /// Makes sure a station stands at a level. The level on hand is the higher of the
            /// world's level and the ledger's planned level. A missing station is first built as a
            /// piece at level 1, and higher levels come from extension pieces through RaiseLevel.
            /// The reached level is written to the ledger so later requirements in the plan see it.
            /// </summary>
            private GoalNode EnsureStation(string station, int level, int depth)
            {
                GoalNode node = new GoalNode { Kind = GoalNodeKind.Station, Id = station, Amount = 1, Level = level };
                int have = Math.Max(world.StationLevel(station), Ledger.Get(ledger.Stations, station));
                KbStation row = atlas.StationOf(station);
                if (row != null)
                {
                    // Roof and fire are only flagged for a station that does not exist yet. A roof
                    // is not needed when the world disables the rule or the station is already
                    // roofed.
                    node.NeedsRoof = row.RequireRoof && !world.StationNoRoof && !world.RoofedStations.Contains(station) && have == 0;
                    node.NeedsFire = row.RequireFire && have == 0;
                }
                if (have >= level)
                {
                    // Standing only when the real world level suffices; a level met only by the
                    // plan is Planned.
                    node.Source = world.StationLevel(station) >= level ? GoalSource.Standing : GoalSource.Planned;
                    node.NeedsRoof = false;
                    node.NeedsFire = false;
                    return node;
                }
                if (!Tick(depth))
                {
                    return Blocked(node, CutBlock, station);
                }
                string marker = "station:" + station;
                if (path.Contains(marker))
                {
                    return Blocked(node, ResolverBlock.Cycle, station);
                }
                // A station with no atlas row can only be asked for at level 1. A row with a
                // positive MaxLevel caps the level, and zero means no cap.
                if (row == null && level > 1)
                {
                    return Blocked(node, ResolverBlock.StationMaxLevel, station, level.ToString(CultureInfo.InvariantCulture));
                }
                if (row != null && row.MaxLevel > 0 && level > row.MaxLevel)
                {
                    return Blocked(node, ResolverBlock.StationMaxLevel, station, level.ToString(CultureInfo.InvariantCulture));
                }
                path.Add(marker);
                try
                {
                    node.Source = GoalSource.Build;
                    // A new station is built first. If that fails, the station node is returned
                    // with the blocked build as its child, and no level raising is tried.
                    if (have == 0)
                    {
                        GoalNode made = EnsurePiece(station, 1, depth + 1, true);
                        node.Children.Add(made);
                        if (made.Blocked) return node;
                        have = 1;
                        ledger.Stations[station] = 1;
                    }
                    if (level > have && row != null)
                    {
                        RaiseLevel(node, row, have, level, depth);
                    }
                    else
                    {
                        // When no raise is needed, or no row exists, the ledger still records the
                        // level on hand.
                        ledger.Stations[station] = Math.Max(have, Ledger.Get(ledger.Stations, station));
                    }
                }
                finally
                {
                    path.RemoveAt(path.Count - 1);
                }
                return node;
            }

            /// <summary>
            /// Adds the extension pieces needed to go from have to level. Each non-stacking
            /// extension not already standing or planned is tried once and gives one level. Then
            /// the first stacking extension is built as many times as levels remain. Candidates go
            /// cheapest first by MaterialPrice, then by name. Example: have 1 and level 3 need two
            /// levels, filled by two distinct extensions or one distinct and one stacked. A failed
            /// build restores the ledger.
            /// </summary>
            private void RaiseLevel(GoalNode node, KbStation row, int have, int level, int depth)
            {
                int extra = level - have;
                List<KbStationExtension> candidates = row.Extensions.Where(e => e.Piece.Length > 0)
                    .OrderBy(e => MaterialPrice(e.Resources), Comparer<double>.Default)
                    .ThenBy(e => e.Piece, StringComparer.Ordinal).ToList();
                GoalNode notReported = null;
                foreach (KbStationExtension ext in candidates.Where(e => !e.Stack))
                {
                    if (extra <= 0) break;
                    if (!world.PieceStands(ext.Piece) && Ledger.Get(ledger.Pieces, ext.Piece) <= 0)
                    {
                        Ledger start = ledger.Clone();
                        GoalNode made = EnsurePiece(ext.Piece, 1, depth + 1, true);
                        if (made.Blocked)
                        {
                            ledger = start;
                            if (notReported == null || Rank(made) < Rank(notReported)) notReported = made;
                        }
                        else
                        {
                            node.Children.Add(made);
                            extra--;
                        }
                    }
                }
                KbStationExtension unbounded = candidates.FirstOrDefault(e => e.Stack);
                if (extra > 0 && unbounded != null)
                {
                    Ledger start = ledger.Clone();
                    GoalNode made = EnsurePiece(unbounded.Piece, extra, depth + 1, true);
                    if (!made.Blocked)
                    {
                        node.Children.Add(made);
                        extra = 0;
                    }
                    else
                    {
                        ledger = start;
                        if (notReported == null || Rank(made) < Rank(notReported)) notReported = made;
                    }
                }
                // If levels remain, the best-ranked failed extension is shown, or StationMaxLevel
                // when no extension build was even attempted.
                if (extra > 0)
                {
                    if (notReported != null)
                    {
                        node.Children.Add(notReported);
                    }
                    else
                    {
                        Blocked(node, ResolverBlock.StationMaxLevel, row.Id, level.ToString(CultureInfo.InvariantCulture));
                    }
                    return;
                }
                // The station's planned level is recorded only when every level was covered.
                ledger.Stations[row.Id] = level;
            }

            /// <summary>
            /// Rough material cost used to order extensions. Each ingredient counts its atlas cost,
            /// or 5000 for an item with no routes or infinite cost, times RouteCosts.Quantity of
            /// its amount floored at 1.
            /// </summary>
            private double MaterialPrice(IEnumerable<KbIngredient> resources)
            {
                double total = 0;
                foreach (KbIngredient r in resources)
                {
                    AcquisitionNode node = atlas.Item(r.Item);
                    double price = node == null || node.Routes.Count == 0 || double.IsInfinity(node.Cost) ? 5000d : node.Cost;
                    total += price * RouteCosts.Quantity(Math.Max(1, r.Amount));
                }
                return total;
            }

            /// <summary>
            /// Builds enough of a piece to reach count. Pieces on hand come from world.Pieces, or 1
            /// when only a station level shows it standing, and the plan's planned pieces count
            /// too. Example: asking for 3 with 1 standing and 1 planned builds 1. The build needs
            /// the build right, a known recipe, a build tool, its crafting station at level 1, and
            /// each resource times the number built. Built pieces are added to the ledger only when
            /// nothing blocked.
            /// </summary>
            private GoalNode EnsurePiece(string piece, int count, int depth, bool wanted)
            {
                GoalNode node = new GoalNode { Kind = GoalNodeKind.Piece, Id = piece, Amount = Math.Max(1, count) };
                int standing;
                int have = world.Pieces.TryGetValue(piece, out standing) ? standing : world.StationLevel(piece) > 0 ? 1 : 0;
                int planned = Ledger.Get(ledger.Pieces, piece);
                int missing = node.Amount - have - planned;
                if (missing <= 0)
                {
                    // A piece partly covered by the world is Standing, even if the plan supplied
                    // the rest of the count.
                    node.Source = have > 0 ? GoalSource.Standing : GoalSource.Planned;
                    return node;
                }
                if (!Tick(depth))
                {
                    return Blocked(node, CutBlock, piece);
                }
                string marker = "piece:" + piece;
                if (path.Contains(marker))
                {
                    return Blocked(node, ResolverBlock.Cycle, piece);
                }
                if (!atlas.PieceRecipe(piece, out IReadOnlyList<KbIngredient> resources, out string station, out List<string> tools))
                {
                    return Blocked(node, ResolverBlock.UnknownId, piece);
                }
                if (!world.Has(CampaignRights.Build))
                {
                    return Blocked(node, ResolverBlock.NeedsBuildRight, piece);
                }
                node.Source = GoalSource.Build;
                node.Runs = missing;
                node.Via = station;
                KbStation ownStation = atlas.StationOf(piece);
                if (ownStation != null)
                {
                    // When the piece is itself a station, its roof and fire needs are flagged on
                    // the build node.
                    node.NeedsRoof = ownStation.RequireRoof && !world.StationNoRoof && !world.RoofedStations.Contains(piece);
                    node.NeedsFire = ownStation.RequireFire;
                }
                path.Add(marker);
                try
                {
                    if (tools.Count > 0)
                    {
                        // A blocked build tool stops the piece before its station and resources
                        // are resolved.
                        GoalNode maker = EnsureTool(tools, "build", 0, depth + 1);
                        node.Children.Add(maker);
                        if (maker.Blocked) return node;
                    }
                    if (station.Length > 0)
                    {
                        GoalNode at = EnsureStation(station, 1, depth + 1);
                        // A station that already stands adds no child step; a planned or newly
                        // built one does.
                        if (at.Source != GoalSource.Standing) node.Children.Add(at);
                        if (at.Blocked) return node;
                    }
                    // Resources are resolved in ordinal id order, so ledger draws and plan shape
                    // do not depend on recipe order. Non-positive amounts are skipped.
                    foreach (KbIngredient r in resources.OrderBy(x => x.Item, StringComparer.Ordinal))
                    {
                        if (r.Amount <= 0) continue;
                        GoalNode child = Need(r.Item, SafeMultiply(r.Amount, missing), depth + 1);
                        node.Children.Add(child);
                    }
                }
                finally
                {
                    path.RemoveAt(path.Count - 1);
                }
                if (!node.Blocked)
                {
                    Ledger.Add(ledger.Pieces, piece, missing);
                }
                return node;
            }

            /// <summary>
            /// Resolves a structure goal, all at depth 1: the build right, then site clearing, the
            /// workstation at its level with any tools its build needs, and every bill item in
            /// ordinal order. Clearing comes before the bill so the wood it yields sits in Planned
            /// and the bill's needs draw it.
            /// </summary>
            private GoalNode Structure()
            {
                GoalNode node = new GoalNode { Kind = GoalNodeKind.Structure, Id = goal.Id, Amount = 1, Source = GoalSource.Build, Runs = 1 };
                if (!world.Has(CampaignRights.Build))
                {
                    return Blocked(node, ResolverBlock.NeedsBuildRight, goal.Id);
                }
                path.Add("structure:" + goal.Id);
                try
                {
                    if (goal.SiteTrees > 0)
                    {
                        node.Children.Add(ClearSite(goal.SiteTrees));
                    }
                    if (goal.Station.Length > 0)
                    {
                        GoalNode at = EnsureStation(goal.Station, Math.Max(1, goal.StationLevel), 1);
                        node.Children.Add(at);
                        // The tools from the station's piece recipe are added as a separate child,
                        // whether or not the station itself had to be built.
                        if (atlas.PieceRecipe(goal.Station, out _, out _, out List<string> raiserTools) && raiserTools.Count > 0)
                        {
                            node.Children.Add(EnsureTool(raiserTools, "build", 0, 1));
                        }
                    }
                    foreach (KeyValuePair<string, int> pair in goal.Bill.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        node.Children.Add(Need(pair.Key, pair.Value, 1));
                    }
                }
                finally
                {
                    path.RemoveAt(path.Count - 1);
                }
                return node;
            }

            /// <summary>
            /// Turns clearing trees from the site into material for the bill. It takes the first
            /// bill item, in id order, that has a chop-tool harvest route with a chain of at least
            /// two steps, a known place and a tier within home. Among such routes the lowest tool
            /// level wins, then the highest yield, then the name. Example: 12 trees at yield 2.5
            /// plan 30 units. If no bill item qualifies, the node stays a bare site step.
            /// </summary>
            private GoalNode ClearSite(int trees)
            {
                GoalNode node = new GoalNode { Kind = GoalNodeKind.Place, Id = "site", Amount = trees, Source = GoalSource.ClearSite, Runs = trees };
                foreach (KeyValuePair<string, int> pair in goal.Bill.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    AcquisitionNode item = atlas.Item(pair.Key);
                    AcquisitionRoute harvest = item?.Routes
                        .Where(r => r.Kind == RouteKind.Harvest && r.Chain.Count >= 2
                            && r.Requirements.Any(q => q.Kind == RequirementKind.Tool && q.Id.Contains("chop"))
                            && !r.NoKnownPlace
                            && atlas.TierOf(GoalSourceAtlas.BiomesOf(r)) <= world.HomeTier)
                        .OrderBy(r => r.Requirements.First(q => q.Kind == RequirementKind.Tool).Level).ThenByDescending(r => r.Yield).ThenBy(r => r.Source, StringComparer.Ordinal).FirstOrDefault();
                    if (harvest == null) continue;
                    node.Id = pair.Key;
                    RouteRequirement tool = harvest.Requirements.First(q => q.Kind == RequirementKind.Tool);
                    GoalNode axeNeed = EnsureTool(ToolCandidates(tool), tool.Id, tool.Level, 1);
                    node.Children.Add(axeNeed);
                    // Without an axe, clearing stays in the plan but adds nothing to Planned.
                    if (axeNeed.Blocked) return node;
                    node.SourceId = harvest.Source;
                    node.Yield = harvest.Yield;
                    node.Via = axeNeed.Id;
                    int produced = (int)Math.Floor(trees * Math.Max(0, harvest.Yield));
                    node.Produced = produced;
                    Ledger.Add(ledger.Planned, pair.Key, produced);
                    break;
                }
                return node;
            }
        }

        private readonly GoalSourceAtlas atlas;
        /// <summary>
        /// Optional sink for one line per route attempt in Choose, indented by depth; null disables
        /// tracing.
        /// </summary>
        public Action<string> Trace;
        public GoalSourceAtlas Atlas { get { return atlas; } }
        public GoalResolver(GoalSourceAtlas atlas)
        {
            this.atlas = atlas ?? throw new ArgumentNullException("atlas");
        }

        /// <summary>
        /// Each call builds a fresh Run, so the ledger and node budget start anew. The run is bound
        /// before executing because tracing reads from this resolver. The finished plan is passed
        /// to GoalSequencer.Fill with the same world and atlas.
        /// </summary>
        public GoalPlan Resolve(GoalRequest goal, GoalWorld world)
        {
            if (goal == null) throw new ArgumentNullException("goal");
            if (world == null) throw new ArgumentNullException("world");
            Run run = new Run(atlas, goal, world);
            run.Bind(this);
            GoalPlan plan = run.Execute();
            GoalSequencer.Fill(plan, world, atlas);
            return plan;
        }
    }
}
