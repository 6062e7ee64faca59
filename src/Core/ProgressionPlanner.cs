/*
 * Plans how a companion obtains an item or a tool tier from a snapshot of held stock and a recipe
 * catalog. It runs a depth-first search over pickups, tool harvests, recipes and other sources,
 * and emits an ordered list of steps whose DependsOn indices always point backwards. Run keeps the
 * shared mutable state: the current step list, a stack of items and tools under resolution for
 * cycle detection, budget counters, and a StockPool of what has been taken or produced. Choose
 * saves a checkpoint, tries each alternative, restores, and keeps the route that Better ranks
 * highest. The finished plan records every catalog entry it consulted with a truncated SHA-256
 * fingerprint, which IsCurrent later recomputes against a catalog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class ProgressionPlanner
    {
        /// <summary>
        /// Marks takes from the pack, both as a step's Where and in Execute's test for a plan made
        /// only of pack items.
        /// </summary>
        public const string InventoryLocation = "inventory";

        // Compares a sha256 of the choices the search consulted against the current catalog.
        public static bool IsCurrent(ProgressionPlan plan, IRecipeCatalog catalog)
        {
            // A missing plan or catalog is never treated as current.
            if (plan == null || catalog == null)
                return false;

            var canonical = new List<string>();
            // Entries come from a SortedSet, so they are in ordinal order, and rehashing them in
            // that order reproduces the fingerprint while nothing has changed.
            foreach (var entry in plan.Consulted)
            {
                var text = Canonical(entry, catalog);
                // An entry whose recipe, source or tool is gone, or that cannot be parsed, makes
                // the plan stale at once. Finish hashes such entries as "?", so a plan built while
                // one was already unresolvable never reads as current.
                if (text == null)
                    return false;
                canonical.Add(text);
            }
            // Any added, removed or edited recipe, source or tool among the consulted entries
            // changes the joined text and thus the hash.
            return Hash(canonical) == plan.CatalogFingerprint;
        }

        // ---------------------------------------------------------- entry point

        public static ProgressionPlan Plan(
            ProgressionGoal goal,
            ProgressionSnapshot snapshot,
            IRecipeCatalog catalog,
            ProgressionBudget budget = null)
        {
            if (goal == null) throw new ArgumentNullException(nameof(goal));
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            // A null budget is replaced by a default ProgressionBudget, whose validity is still
            // checked inside Execute.
            return new Run(goal, snapshot, catalog, budget ?? new ProgressionBudget()).Execute();
        }

        // ------------------------------------------------------------ helpers

        internal static string Clip(string value, int max)
            => value == null ? "" : (value.Length <= max ? value : value.Substring(0, max - 1) + "…");

        /// <summary>
        /// Joins the texts with newlines, hashes the UTF-8 bytes with SHA-256, and keeps only the
        /// first 8 digest bytes as 16 lowercase hex characters.
        /// </summary>
        internal static string Hash(IEnumerable<string> canonicalTexts)
        {
            using (var sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", canonicalTexts)));
                var sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(digest[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Entries have the form "x:id" with a one-letter kind; anything shorter than three
        /// characters or without a colon in second place yields null, as does an unknown kind
        /// letter.
        /// </summary>
        internal static string Canonical(string entry, IRecipeCatalog catalog)
        {
            if (entry.Length < 3 || entry[1] != ':') return null;
            string id = entry.Substring(2);
            switch (entry[0])
            {
                // For recipes, sources and tools the catalog object's own Canonical text is used,
                // so an edit to that object changes the fingerprint.
                case 'r':
                    var r = catalog.GetRecipe(id);
                    return r == null ? null : r.Canonical;
                case 's':
                    var s = catalog.GetSource(id);
                    return s == null ? null : s.Canonical;
                case 't':
                    var t = catalog.GetTool(id);
                    return t == null ? null : t.Canonical;
                // Lists which recipes and sources the catalog offers for the item, not their
                // contents. For example, recipe "smelt1" and source "mine1" give
                // "o|copper|rsmelt1,smine1", so a new or removed alternative makes the plan stale.
                case 'o':
                    var kinds = (catalog.RecipesFor(id) ?? new List<ProgressionRecipe>())
                        .Select(x => "r" + x.Id)
                        .Concat((catalog.SourcesFor(id) ?? new List<ProgressionSource>()).Select(x => "s" + x.Id))
                        .OrderBy(x => x, StringComparer.Ordinal);
                    return "o|" + id + "|" + string.Join(",", kinds);
                case 'k':
                    // The id is "skill:tier"; splitting at the last colon lets the skill contain
                    // colons. "pickaxe:2" gives skill "pickaxe" and tier 2, while an empty skill
                    // or a tier that is not an integer gives null.
                    int colon = id.LastIndexOf(':');
                    if (colon <= 0 || !int.TryParse(id.Substring(colon + 1), out int tier)) return null;
                    var candidates = (catalog.ToolsFor(id.Substring(0, colon), tier) ?? new List<ProgressionTool>())
                        .Select(x => x.Item).OrderBy(x => x, StringComparer.Ordinal);
                    return "k|" + id + "|" + string.Join(",", candidates);
                default:
                    return null;
            }
        }

        // ------------------------------------------------------------ resolution

        sealed class Resolution
        {
            /// <summary>
            /// Stack frame index where an unresolved cycle began, or -1. Merging keeps the larger,
            /// that is the innermost, frame.
            /// </summary>
            internal int CycleOrigin = -1;
            internal bool Cyclic => CycleOrigin >= 0;
            internal readonly List<int> Deps = new List<int>();
            /// <summary>
            /// Hard counts blocks and prunes, Dead the permanent ones (cycle, no path, no tool
            /// candidate), Stations the missing-station needs and Scouts the scout steps. Better
            /// compares routes by these counters.
            /// </summary>
            internal int Hard, Dead, Stations, Scouts;
            internal bool Pruned;

            /// <summary>
            /// Merges only the counters and the cycle origin; TrySource uses it where the tool's
            /// step indices are routed into the harvest step instead.
            /// </summary>
            internal void AddCounts(Resolution other)
            {
                Hard += other.Hard; Dead += other.Dead; Stations += other.Stations;
                Scouts += other.Scouts; Pruned |= other.Pruned;
                CycleOrigin = Math.Max(CycleOrigin, other.CycleOrigin);
            }

            /// <summary>
            /// Also appends the other result's step indices, so the caller depends on everything
            /// the sub-result produced.
            /// </summary>
            internal void Add(Resolution other)
            {
                AddCounts(other);
                Deps.AddRange(other.Deps);
            }
        }

        // A tool acquisition already planned for a skill and tier, so a later need for
        // the same skill at that tier or below reuses its steps and costs.
        sealed class PlannedTool
        {
            internal string Skill = "";
            internal int Tier;
            /// <summary>
            /// Indices of the steps that produced the tool; a reuse adds them as dependencies
            /// instead of planning the tool again.
            /// </summary>
            internal List<int> Steps = new List<int>();
            internal int Hard, Dead, Stations;
        }

        // Each candidate route keeps the stock pool it left behind.
        sealed class Candidate
        {
            internal Resolution Result;
            internal List<ProgressionStep> Steps;
            internal StockPool Pool;
            internal int Harvest, Batches, Order;
        }

        // One way of obtaining an item: a recipe or a source.
        sealed class Alternative
        {
            internal ProgressionRecipe Recipe;
            internal ProgressionSource Source;
            internal string Id = "";
            /// <summary>
            /// Group ranks pickups 0, tool harvests 1, recipes 2 and any other source kind 3.
            /// Secondary is the tool tier for sources, and station level × 100 + input count for
            /// recipes, so a level-2 recipe with 3 inputs scores 203.
            /// </summary>
            internal int Group, Secondary;
        }

        // ---------------------------------------------------- the stock pool

        // One take from one location, so the step can name where the units come from.
        sealed class TakeRecord
        {
            public string Location = "";
            public int Amount;
            /// <summary>
            /// Pack takes are always marked verified; container takes copy the container's flag,
            /// and an unverified take yields a step with Verify set.
            /// </summary>
            public bool Verified;
        }

        /// <summary>
        /// Counts what the current branch has drawn from the snapshot without altering the
        /// snapshot. Snapshot data is shared read-only, while the taken counters, planned surplus
        /// and planned tools belong to one pool and are copied by Clone, which is how backtracking
        /// undoes draws.
        /// </summary>
        sealed class StockPool
        {
            readonly Dictionary<string, int> inventory;
            readonly List<ProgressionContainer> containers;
            readonly Dictionary<string, int> protectedMinimum;  // nothing in the world may claim below here
            /// <summary>
            /// Units set aside for other tasks; subtracted both from what may be taken and from
            /// StockCount.
            /// </summary>
            readonly Dictionary<string, int> reserved;
            /// <summary>
            /// Units already taken from the pack, by item; container takes are keyed
            /// "containerId|item".
            /// </summary>
            Dictionary<string, int> takenInventory = new Dictionary<string, int>();
            Dictionary<string, int> takenContainer = new Dictionary<string, int>();
            /// <summary>
            /// Surplus produced by recipes on this branch, by item, with the step that produced it.
            /// </summary>
            Dictionary<string, PlannedStock> planned = new Dictionary<string, PlannedStock>();
            List<PlannedTool> plannedTools = new List<PlannedTool>();

            internal StockPool(ProgressionSnapshot snapshot)
            {
                // The snapshot's maps are held by reference. Containers without an id are dropped,
                // NaN distances sort after every real one, and ties fall back to ordinal id, so
                // takes always run in the same order.
                inventory = snapshot.Inventory ?? new Dictionary<string, int>();
                // Nearest first.
                containers = (snapshot.Containers ?? new List<ProgressionContainer>())
                    .Where(c => c != null && c.Id.Length > 0)
                    .OrderBy(c => float.IsNaN(c.Distance) ? float.MaxValue : c.Distance)
                    .ThenBy(c => c.Id, StringComparer.Ordinal).ToList();
                protectedMinimum = snapshot.ProtectedMinimum ?? new Dictionary<string, int>();
                reserved = snapshot.ReservedForOtherTasks ?? new Dictionary<string, int>();
            }

            /// <summary>
            /// The shared snapshot data is reused, but taken counts, planned entries and planned
            /// tools are rebuilt; TakePlanned decrements PlannedStock in place, so sharing entries
            /// would let a discarded branch use up another's surplus.
            /// </summary>
            StockPool(StockPool other)
            {
                inventory = other.inventory;
                containers = other.containers;
                protectedMinimum = other.protectedMinimum;
                reserved = other.reserved;
                takenInventory = new Dictionary<string, int>(other.takenInventory);
                takenContainer = new Dictionary<string, int>(other.takenContainer);
                planned = other.planned.ToDictionary(p => p.Key,
                    p => new PlannedStock { Count = p.Value.Count, Step = p.Value.Step });
                plannedTools = other.plannedTools.Select(t => new PlannedTool {
                    Skill = t.Skill, Tier = t.Tier, Hard = t.Hard, Dead = t.Dead, Stations = t.Stations,
                    Steps = new List<int>(t.Steps),
                }).ToList();
            }

            internal StockPool Clone() => new StockPool(this);

            static string TakenKey(string container, string item) => container + "|" + item;

            /// <summary>
            /// A missing key or a negative value reads as 0.
            /// </summary>
            static int Value(Dictionary<string, int> map, string item)
            {
                int v;
                return map.TryGetValue(item, out v) ? Math.Max(0, v) : 0;
            }

            int InventoryLeft(string item) => Math.Max(0, Value(inventory, item) - Value(takenInventory, item));

            /// <summary>
            /// A container's own Reserve is never taken. With 10 held, Reserve 3 and 4 already
            /// taken, 3 remain.
            /// </summary>
            int ContainerLeft(ProgressionContainer c, string item)
                => Math.Max(0, Value(c.Items, item) - Math.Max(0, c.Reserve) - Value(takenContainer, TakenKey(c.Id, item)));

            /// <summary>
            /// Summed as long so many large containers cannot overflow.
            /// </summary>
            long Raw(string item)
            {
                long total = InventoryLeft(item);
                foreach (var c in containers) total += ContainerLeft(c, item);
                return total;
            }

            /// <summary>
            /// Protected minimum plus units reserved for other tasks, as a long to avoid overflow.
            /// </summary>
            internal long Protection(string item) => (long)Value(protectedMinimum, item) + Value(reserved, item);

            /// <summary>
            /// Raw minus protection, clamped to 0..int.MaxValue. Raw 12 with minimum 5 and reserved
            /// 2 leaves 5.
            /// </summary>
            internal int Available(string item) => (int)Math.Max(0L, Math.Min(int.MaxValue, Raw(item) - Protection(item)));

            /// <summary>
            /// Units present but not takeable, including container Reserves, used to report
            /// conflicts. Pack 4, a container holding 10 with Reserve 3, minimum 5: Available is 4
            /// + 7 − 5 = 6, present is 14, so 8 are blocked.
            /// </summary>
            internal int ProtectedUnits(string item)
            {
                long raw = InventoryLeft(item);
                foreach (var c in containers)
                    raw += Math.Max(0, Value(c.Items, item) - Value(takenContainer, TakenKey(c.Id, item)));
                return (int)Math.Max(0L, Math.Min(int.MaxValue, raw - Available(item)));
            }

            /// <summary>
            /// Counts the snapshot's whole holdings, ignoring takes, container Reserves and the
            /// protected minimum, less only units reserved for other tasks; Execute reads it before
            /// any take for TargetStock goals.
            /// </summary>
            internal int StockCount(string item)
            {
                long total = Value(inventory, item);
                foreach (var c in containers) total += Value(c.Items, item);
                return (int)Math.Max(0L, Math.Min(int.MaxValue, total - Value(reserved, item)));
            }

            // Inventory first, then containers in order, one record per location.
            internal List<TakeRecord> Take(string item, int quantity)
            {
                var takes = new List<TakeRecord>();
                // The protection applies to the total, not per location: with 5 in the pack, 5 in
                // a container and a minimum of 5, all 5 available units still come from the pack.
                // The takes may sum to less than the quantity asked for.
                int need = Math.Min(quantity, Available(item));

                int fromInventory = Math.Min(need, InventoryLeft(item));
                if (fromInventory > 0)
                {
                    takes.Add(new TakeRecord { Location = InventoryLocation, Amount = fromInventory, Verified = true });
                    // Recording the take is what lowers InventoryLeft and Available for later
                    // requests on this branch.
                    takenInventory[item] = Value(takenInventory, item) + fromInventory;
                    need -= fromInventory;
                }

                foreach (var c in containers)
                {
                    if (need <= 0) break;
                    int from = Math.Min(need, ContainerLeft(c, item));
                    if (from <= 0) continue;
                    takes.Add(new TakeRecord { Location = c.Id, Amount = from, Verified = c.Verified });
                    takenContainer[TakenKey(c.Id, item)] = Value(takenContainer, TakenKey(c.Id, item)) + from;
                    need -= from;
                }
                return takes;
            }

            // ------------------------------------------------------ planned tools

            internal void AddPlannedTool(string skill, int tier, Resolution resolved)
                => plannedTools.Add(new PlannedTool { Skill = skill, Tier = tier,
                    Hard = resolved.Hard, Dead = resolved.Dead, Stations = resolved.Stations,
                    Steps = resolved.Deps.ToList() });

            /// <summary>
            /// Reuse adds the planned tool's steps and its Hard, Dead and Stations counts to the
            /// caller, but not Scouts.
            /// </summary>
            internal bool TryPlannedTool(string skill, int tier, Resolution into)
            {
                // The lowest planned tier that still suffices.
                var held = plannedTools.Where(t => t.Skill == skill && t.Tier >= tier)
                    .OrderBy(t => t.Tier).FirstOrDefault();
                if (held == null) return false;
                into.Deps.AddRange(held.Steps);
                into.Hard += held.Hard; into.Dead += held.Dead; into.Stations += held.Stations;
                return true;
            }

            // -------------------------------------------------- planned outputs

            // An intermediate output counts once it is produced.
            internal void AddPlanned(string item, int count, int step)
            {
                // Zero or negative surplus is ignored. Repeated surplus accumulates, and the step
                // becomes the most recent producer.
                if (count <= 0) return;
                PlannedStock entry;
                if (planned.TryGetValue(item, out entry)) { entry.Count += count; entry.Step = step; }
                else planned[item] = new PlannedStock { Count = count, Step = step };
            }

            // Returns the step that produced what was taken, so a user of the unit names
            // its dependency.
            internal int TakePlanned(string item, int quantity, out int step)
            {
                step = -1;
                PlannedStock entry;
                // Returns up to the quantity asked for; the step given back is the latest producer
                // recorded for the item, even when the count came from several.
                if (!planned.TryGetValue(item, out entry) || entry.Count <= 0) return 0;
                int take = Math.Min(quantity, entry.Count);
                entry.Count -= take;
                step = entry.Step;
                return take;
            }
        }

        /// <summary>
        /// A class rather than a struct, so TakePlanned can decrement the stored entry in place.
        /// </summary>
        sealed class PlannedStock
        {
            public int Count;
            public int Step;
        }

        /// <summary>
        /// Enough to rewind a branch: the step count to truncate to, the two running totals, and a
        /// pool copy.
        /// </summary>
        struct Checkpoint
        {
            internal int Steps, Harvest, Batches;
            internal StockPool Pool;
        }

        // ============================================================== run

        sealed class Run
        {
            readonly ProgressionGoal goal;
            readonly ProgressionSnapshot snapshot;
            readonly IRecipeCatalog catalog;
            readonly ProgressionBudget budget;

            StockPool pool;
            List<ProgressionStep> steps = new List<ProgressionStep>(); // the current branch
            readonly List<KeyValuePair<string, string>> stack = new List<KeyValuePair<string, string>>(); // cycle key, cycle text
            /// <summary>
            /// Text of the latest cycle that returned to each stack frame, read when that frame has
            /// to report a dependency cycle.
            /// </summary>
            readonly Dictionary<int, string> cycleText = new Dictionary<int, string>();
            /// <summary>
            /// Distinct cycle texts, at most 8, copied into the plan.
            /// </summary>
            readonly List<string> cycles = new List<string>();
            /// <summary>
            /// Item to blocked unit count, sorted ordinally so the plan lists conflicts in a stable
            /// order.
            /// </summary>
            readonly SortedDictionary<string, int> conflicts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Every catalog entry the search looked at, sorted so the fingerprint does not depend
            /// on search order.
            /// </summary>
            readonly SortedSet<string> consulted = new SortedSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Station level per station, read once per run from the snapshot or the probe.
            /// </summary>
            readonly Dictionary<string, int> stationCache = new Dictionary<string, int>();

            /// <summary>
            /// nodes counts Tick calls for the node limit, deepest is the highest depth reached,
            /// harvestUnits and craftBatches are running totals for the current branch that
            /// checkpoints rewind, and pruned counts abandoned branches.
            /// </summary>
            int nodes, deepest, harvestUnits, craftBatches, pruned;
            /// <summary>
            /// Once set, every later Tick fails, so the rest of the search prunes quickly.
            /// </summary>
            bool exhausted;
            /// <summary>
            /// Only the first limit hit is kept; it becomes the plan's budget-exceeded reason.
            /// </summary>
            string limitReason = "";
            long startTicks = Stopwatch.GetTimestamp();     // the fallback clock, when none is injected
            long startClock;
            /// <summary>
            /// Probe answers per item, so each item is probed at most once per run.
            /// </summary>
            readonly Dictionary<string, ProgressionSourceStatus> probed = new Dictionary<string, ProgressionSourceStatus>();

            internal Run(ProgressionGoal goal, ProgressionSnapshot snapshot, IRecipeCatalog catalog, ProgressionBudget budget)
            {
                this.goal = goal; this.snapshot = snapshot; this.catalog = catalog; this.budget = budget;
                pool = new StockPool(snapshot);
                // The injected clock's reading at start, or 0 when there is none and the Stopwatch
                // start is used.
                startClock = budget.ClockMilliseconds?.Invoke() ?? 0;
            }

            /// <summary>
            /// The plan gets a new goal object with the same fields.
            /// </summary>
            ProgressionGoal CopyGoal()
                => new ProgressionGoal { Kind = goal.Kind, Item = goal.Item, Quantity = goal.Quantity, Mode = goal.Mode,
                                         CountExisting = goal.CountExisting, ToolSkill = goal.ToolSkill, ToolTier = goal.ToolTier };

            /// <summary>
            /// Cycles, conflicts and consulted entries are capped at 8, 16 and 128; entries past
            /// the first 128 are neither stored nor hashed.
            /// </summary>
            ProgressionPlan Finish(ProgressionStatus status, ProgressionBlock block, string reason)
            {
                var plan = new ProgressionPlan
                {
                    Goal = CopyGoal(), Status = status, Block = block,
                    Reason = ProgressionPlanner.Clip(reason, 240),
                    NodesVisited = nodes, DeepestLevel = deepest, PrunedBranches = pruned,
                    ContainersObserved = snapshot.ContainersObserved,
                };
                plan.Cycles.AddRange(cycles.Take(8));
                foreach (var conflict in conflicts.Take(16))
                    plan.ProtectedConflicts.Add(conflict.Key + ": " + conflict.Value);

                // Every choice weighed, so a caller that keeps the plan can tell when it
                // went stale.
                plan.Consulted.AddRange(consulted.Take(128));
                plan.CatalogFingerprint = ProgressionPlanner.Hash(plan.Consulted.Select(e => ProgressionPlanner.Canonical(e, catalog) ?? "?"));
                return plan;
            }

            internal ProgressionPlan Execute()
            {
                // Goal and budget validity come first, then item goals are rejected for
                // MaintainStock mode or an item the catalog does not know.
                if (!goal.Valid)
                    return Finish(ProgressionStatus.Invalid, ProgressionBlock.InvalidGoal, CoreText.Text(PlannerTexts.InvalidGoal));
                if (!budget.Valid)
                    return Finish(ProgressionStatus.Invalid, ProgressionBlock.InvalidGoal, CoreText.Text(PlannerTexts.InvalidBudget));
                if (goal.Kind == ProgressionGoalKind.Item)
                {
                    if (goal.Mode == ProgressionQuantityMode.MaintainStock)
                        return Finish(ProgressionStatus.Unsupported, ProgressionBlock.Unsupported, CoreText.Text(PlannerTexts.MaintainUnsupported));
                    if (!catalog.IsKnownItem(goal.Item))
                        return Finish(ProgressionStatus.Invalid, ProgressionBlock.UnknownItem,
                            CoreText.Format(PlannerTexts.UnknownItem, goal.Item));
                }

                Resolution root;
                if (goal.Kind == ProgressionGoalKind.Tool)
                {
                    // A tool goal plans from depth 0; a usable held tool of that tier or better
                    // gives an empty, satisfied plan.
                    root = EnsureTool(goal.ToolSkill, goal.ToolTier, 0);
                }
                else
                {
                    // Quantity per mode: Craft asks the full amount; Deliver subtracts what was
                    // already delivered, a missing or negative count counting as 0; TargetStock
                    // subtracts current stock only when existing stock counts, and then does not
                    // draw on stock again.
                    long need = goal.Quantity;
                    bool existing = false;
                    switch (goal.Mode)
                    {
                        case ProgressionQuantityMode.Craft:
                            existing = goal.CountsExistingFinal;
                            break;
                        case ProgressionQuantityMode.Deliver:
                            existing = goal.CountsExistingFinal;
                            int sent;
                            snapshot.Delivered.TryGetValue(goal.Item, out sent);
                            need = goal.Quantity - Math.Max(0, sent);
                            break;
                        case ProgressionQuantityMode.TargetStock:
                            // Quantity 20 with 12 held, 2 of them reserved elsewhere, gives
                            // StockCount 10 and a need of 10.
                            if (goal.CountsExistingFinal) need = goal.Quantity - pool.StockCount(goal.Item);
                            break;
                        case ProgressionQuantityMode.NewUnits:
                            break;
                    }
                    // Zero or negative need ends the run at once with no steps.
                    if (need <= 0)
                        return Finish(ProgressionStatus.Satisfied, ProgressionBlock.None,
                            CoreText.Text(goal.Mode == ProgressionQuantityMode.Deliver ? PlannerTexts.AlreadyDelivered : PlannerTexts.StockReached));

                    root = Acquire(goal.Item, need, existing, 0);

                    // The hand-over step is added only when the route has no hard block, and it
                    // depends on whatever the root resolution produced.
                    if (!root.Pruned && goal.Mode == ProgressionQuantityMode.Deliver && root.Hard == 0 &&
                        Emit(ProgressionStepKind.Deliver, goal.Item, (int)need, "", "", 0,
                             CoreText.Text(PlannerTexts.HandOver), ProgressionBlock.None, root.Deps, false) < 0)
                        root.Pruned = true;     // the step list is out of room: say so, do not ship an empty plan
                }

                // A pruned root discards every step: a partial route is reported as a budget
                // failure with the first limit that was hit.
                if (root.Pruned)
                {
                    steps.Clear();
                    return Finish(ProgressionStatus.BudgetExceeded, ProgressionBlock.BudgetExceeded,
                        CoreText.Format(PlannerTexts.BudgetExhausted,
                            limitReason.Length > 0 ? limitReason : CoreText.Text(PlannerTexts.SearchLimit)));
                }

                // Status priority: the first NeedHelp step, then the first missing station, then
                // the first scout, then all-from-pack, otherwise Ready with a computed reason.
                var ready = Finish(ProgressionStatus.Ready, ProgressionBlock.None, "");
                ready.Steps = steps;
                var firstHelp = steps.FirstOrDefault(s => s.Kind == ProgressionStepKind.NeedHelp);
                var firstStation = steps.FirstOrDefault(s => s.Kind == ProgressionStepKind.NeedStation);
                var firstScout = steps.FirstOrDefault(s => s.Kind == ProgressionStepKind.Scout);
                if (firstHelp != null)
                {
                    ready.Status = ProgressionStatus.NeedsHelp;
                    ready.Block = firstHelp.Block;
                    ready.Reason = ProgressionPlanner.Clip(firstHelp.Reason, 240);
                }
                else if (firstStation != null)
                {
                    ready.Status = ProgressionStatus.NeedsStation;
                    ready.Block = ProgressionBlock.MissingStation;
                    ready.Reason = firstStation.Reason;
                }
                else if (firstScout != null)
                {
                    ready.Status = ProgressionStatus.NeedsScout;
                    ready.Reason = firstScout.Reason;
                }
                else if (steps.All(s => s.Kind == ProgressionStepKind.UseExistingStock && s.Where == InventoryLocation))
                {
                    // Every step is "take this pack item" or nothing at all.
                    ready.Status = ProgressionStatus.Satisfied;
                    // All over an empty list is true, so a plan with no steps lands here with the
                    // nothing-needed reason.
                    ready.Reason = CoreText.Text(steps.Count == 0 ? PlannerTexts.SatisfiedNothing : PlannerTexts.SatisfiedHeld);
                }
                else
                {
                    ready.Reason = CoreText.Text(PlannerTexts.Computed);
                }
                return ready;
            }

            // -------------------------------------------------------------- limits

            void Note(string reason) { if (limitReason.Length == 0) limitReason = reason; }

            /// <summary>
            /// A prune also counts as a hard block, and Better ranks any unpruned route above a
            /// pruned one.
            /// </summary>
            Resolution Prune(Resolution result, string reason = "")
            {
                pruned++;
                if (reason.Length > 0) Note(reason);
                result.Pruned = true;
                result.Hard++;
                return result;
            }

            /// <summary>
            /// Counts a node before checking it. Without an injected clock, Stopwatch ticks become
            /// milliseconds: 25,000,000 ticks at 10,000,000 per second is 2,500 ms. A
            /// MaxPlanningMilliseconds of 0 or less turns the time limit off.
            /// </summary>
            bool Tick(int depth)
            {
                if (exhausted) return false;
                if (++nodes > budget.MaxNodes) { exhausted = true; Note(CoreText.Format(PlannerTexts.NodeLimit, budget.MaxNodes)); return false; }
                if (depth > deepest) deepest = depth;
                if (budget.MaxPlanningMilliseconds > 0)
                {
                    long elapsed = budget.ClockMilliseconds != null
                        ? budget.ClockMilliseconds() - startClock
                        : (Stopwatch.GetTimestamp() - startTicks) * 1000L / Stopwatch.Frequency;
                    if (elapsed > budget.MaxPlanningMilliseconds)
                    { exhausted = true; Note(CoreText.Format(PlannerTexts.TimeLimit, budget.MaxPlanningMilliseconds)); return false; }
                }
                return true;
            }

            // -------------------------------------------------------------- emit

            int Emit(ProgressionStepKind kind, string item, int amount, string producer, string where, int level,
                     string reason, ProgressionBlock block, IEnumerable<int> deps, bool verify)
            {
                // Returns -1 when MaxSteps is reached; every caller turns that into a prune.
                if (steps.Count >= budget.MaxSteps)
                {
                    Note(CoreText.Format(PlannerTexts.StepLimit, budget.MaxSteps));
                    return -1;
                }
                var step = new ProgressionStep
                {
                    Index = steps.Count, Kind = kind,
                    Item = ProgressionPlanner.Clip(item, 128), Amount = amount,
                    Producer = ProgressionPlanner.Clip(producer, 160), Where = ProgressionPlanner.Clip(where, 160),
                    Level = level, Reason = ProgressionPlanner.Clip(reason, 240),
                    Block = block, Verify = verify,
                };
                // Keeps only earlier indices, deduplicated and ascending, so a dependency can
                // never point at itself or forward.
                step.DependsOn = deps.Where(d => d >= 0 && d < step.Index).Distinct().OrderBy(d => d).ToList();
                steps.Add(step);
                return step.Index;
            }

            /// <summary>
            /// The pool is cloned so later changes to the live pool cannot alter the checkpoint.
            /// </summary>
            Checkpoint Save() => new Checkpoint { Steps = steps.Count, Harvest = harvestUnits, Batches = craftBatches, Pool = pool.Clone() };

            void Restore(Checkpoint cp)
            {
                if (steps.Count > cp.Steps) steps.RemoveRange(cp.Steps, steps.Count - cp.Steps);
                harvestUnits = cp.Harvest;
                craftBatches = cp.Batches;
                // Cloning again lets one checkpoint be restored many times, as Choose does after
                // each attempt.
                pool = cp.Pool.Clone();
            }

            /// <summary>
            /// Records a NeedHelp step the route depends on and counts it hard; cycles, missing
            /// paths and missing tool candidates also count dead, so Better avoids them before any
            /// other hard block.
            /// </summary>
            Resolution Block(Resolution result, ProgressionBlock block, string item, string reason)
            {
                int index = Emit(ProgressionStepKind.NeedHelp, item, 0, "", "", 0, reason, block, Array.Empty<int>(), false);
                if (index < 0) return Prune(result);
                result.Deps.Add(index);
                result.Hard++;
                if (block == ProgressionBlock.DependencyCycle || block == ProgressionBlock.NoAcquisitionPath ||
                    block == ProgressionBlock.NoToolCandidate) result.Dead++;
                return result;
            }

            // --------------------------------------------------------- acquisition

            void RecordCycle(int frame, string key, string label)
            {
                // Builds the path from the frame where the key first appears to the top, then
                // repeats the label: a stack a, b meeting a again gives "a → b → a".
                var path = stack.Skip(frame).Select(e => e.Value).ToList();
                path.Add(label);
                var text = ProgressionPlanner.Clip(string.Join(" → ", path), 240);
                // A later cycle back to the same frame replaces the text.
                cycleText[frame] = text;
                if (cycles.Count < 8 && !cycles.Contains(text)) cycles.Add(text);
            }

            /// <summary>
            /// Cheap rejections come first: nothing needed, too deep, out of nodes or time, then
            /// more than 1,000,000 units, which also keeps the cast below in int range.
            /// </summary>
            Resolution Acquire(string item, long quantity, bool useStock, int depth)
            {
                var result = new Resolution();
                if (quantity <= 0) return result;
                if (depth > budget.MaxDepth) return Prune(result, CoreText.Format(PlannerTexts.DepthLimit, budget.MaxDepth));
                if (!Tick(depth)) return Prune(result);
                if (quantity > 1000000) return Prune(result, CoreText.Format(PlannerTexts.QuantityLimit, item));

                int need = (int)quantity;
                // Stock is used before any production: one step per location taken from, then
                // surplus this plan already produced.
                if (useStock)
                {
                    foreach (var take in pool.Take(item, need))
                    {
                        int index = Emit(ProgressionStepKind.UseExistingStock, item, take.Amount, "", take.Location, 0,
                            take.Location == InventoryLocation ? CoreText.Text(PlannerTexts.HaveInPack)
                                : take.Verified ? CoreText.Text(PlannerTexts.HaveInStorage) : CoreText.Text(PlannerTexts.HaveByMemory),
                            ProgressionBlock.None, Array.Empty<int>(), verify: !take.Verified);
                        if (index < 0) return Prune(result);
                        result.Deps.Add(index);
                        need -= take.Amount;
                    }
                    // Planned stock: an intermediate this plan already produced and did
                    // not pass on. Naming it keeps the producing step ahead of its use.
                    if (need > 0)
                    {
                        int fromPlan = pool.TakePlanned(item, need, out int produced);
                        if (fromPlan > 0) { result.Deps.Add(produced); need -= fromPlan; }
                    }
                    // Fully covered by stock: no cycle check or alternatives are needed, even when
                    // the item is already on the stack.
                    if (need <= 0) return result;

                    // Reaching here means stock fell short, so units held back by protection or
                    // reserves are recorded as a conflict.
                    int blocked = pool.ProtectedUnits(item);
                    if (blocked > 0) conflicts[item] = blocked;
                }

                // An item already on the stack is a cycle.
                string key = "item:" + item;
                int frame = stack.FindIndex(e => e.Key == key);
                // A cycle returns no steps, only its origin frame, so Choose can discard this
                // attempt and try the next.
                if (frame >= 0) { RecordCycle(frame, key, item); result.CycleOrigin = frame; return result; }

                var alternatives = BuildAlternatives(item);
                // With no valid way to obtain the item, the block reason also notes when protected
                // stock exists.
                if (alternatives.Count == 0)
                {
                    string stuck = pool.ProtectedUnits(item) > 0 ? ": " + CoreText.Text(PlannerTexts.ProtectedByReserve) : "";
                    return Block(result, ProgressionBlock.NoAcquisitionPath, item,
                        CoreText.Format(PlannerTexts.NoWayToGet, item, stuck));
                }

                // The item stays on the stack while its alternatives run, so a recursive need for
                // it is seen as a cycle; finally pops it even if an attempt throws.
                stack.Add(new KeyValuePair<string, string>(key, item));
                int node = stack.Count - 1;
                try
                {
                    var attempts = new List<Func<Resolution>>();
                    foreach (var alternative in alternatives)
                    {
                        var captured = alternative;
                        // Each attempt is deferred so Choose can run them one at a time between
                        // checkpoints.
                        attempts.Add(() => TryAlternative(captured, item, need, depth));
                    }
                    Choose(attempts, node, item, result);
                }
                finally { stack.RemoveAt(stack.Count - 1); }
                return result;
            }

            // Pickups, then tool harvests, then recipes, then other sources; within a
            // group by tool tier or station level, then by id.
            List<Alternative> BuildAlternatives(string item)
            {
                // Sources and recipes are deduplicated by id in separate namespaces, so a source
                // and a recipe may share an id.
                var entries = new List<Alternative>();
                var seen = new HashSet<string>(StringComparer.Ordinal);

                var sources = catalog.SourcesFor(item) ?? new List<ProgressionSource>();
                var recipes = catalog.RecipesFor(item) ?? new List<ProgressionRecipe>();
                // The set of alternatives is consulted even if none is valid, so a later catalog
                // that adds one makes the plan stale.
                consulted.Add("o:" + item);

                foreach (var source in sources)
                {
                    // Null, invalid and wrong-output sources are skipped. Any kind other than
                    // pickup or tool harvest, such as a creature drop, falls into group 3 after
                    // recipes.
                    if (source == null || !source.Valid || source.Output != item || !seen.Add("s:" + source.Id)) continue;
                    int group = source.Kind == ProgressionSourceKind.Pickup ? 0
                        : source.Kind == ProgressionSourceKind.ToolHarvest ? 1 : 3;
                    entries.Add(new Alternative { Source = source, Group = group, Secondary = source.MinToolTier, Id = source.Id });
                }
                foreach (var recipe in recipes)
                {
                    if (recipe == null || !recipe.Valid || recipe.Output != item || !seen.Add("r:" + recipe.Id)) continue;
                    entries.Add(new Alternative
                    {
                        Recipe = recipe, Group = 2, Secondary = recipe.StationLevel * 100 + recipe.Inputs.Count, Id = recipe.Id,
                    });
                }
                // The cap applies after sorting, so the preferred groups and lowest tiers or
                // station levels survive it.
                return entries.OrderBy(a => a.Group).ThenBy(a => a.Secondary).ThenBy(a => a.Id, StringComparer.Ordinal)
                    .Take(budget.MaxAlternatives).ToList();
            }

            /// <summary>
            /// Every attempt starts from the same checkpoint; its steps and pool are captured, and
            /// the state is rewound before the next one.
            /// </summary>
            void Choose(List<Func<Resolution>> attempts, int node, string failItem, Resolution result)
            {
                Candidate best = null;
                int lowestCycle = -1;
                var entry = Save();

                for (int i = 0; i < attempts.Count; i++)
                {
                    // Once a route exists and more than three quarters of the node budget is spent
                    // (750 of 1,000), the untried attempts count as pruned and are skipped.
                    if (best != null && nodes > budget.MaxNodes * 3 / 4)
                    {
                        pruned += attempts.Count - i;
                        Note(CoreText.Format(PlannerTexts.AlternativesLimit, nodes, budget.MaxNodes));
                        break;
                    }
                    Resolution value = attempts[i]();
                    // Cyclic attempts are dropped; the innermost origin among them is kept in case
                    // every attempt turns out cyclic.
                    if (value.Cyclic)
                    {
                        lowestCycle = Math.Max(lowestCycle, value.CycleOrigin);
                        Restore(entry);
                        continue;
                    }

                    // Every route keeps its own stock pool, so the winner continues from
                    // what it actually took and produced.
                    var candidate = new Candidate {
                        Result = value, Steps = steps.GetRange(entry.Steps, steps.Count - entry.Steps),
                        Pool = pool, Harvest = harvestUnits, Batches = craftBatches, Order = i,
                    };
                    // Restore puts a fresh pool in place, so the pool object captured in the
                    // candidate stays as the attempt left it.
                    Restore(entry);

                    // Better is strict, so on a full tie the earlier, more preferred attempt
                    // stays.
                    if (best == null || Better(value, candidate.Steps.Count, best.Result, best.Steps.Count)) best = candidate;
                    // Attempts arrive in preference order, so the first route with no hard block
                    // and no prune is taken without trying the rest.
                    if (value.Hard == 0 && !value.Pruned) break;
                }

                if (best != null)
                {
                    // The live step count equals the checkpoint's, so the winner's steps return to
                    // the same indices their dependencies name.
                    steps.AddRange(best.Steps);
                    pool = best.Pool;
                    harvestUnits = best.Harvest;
                    craftBatches = best.Batches;
                    result.Add(best.Result);
                    return;
                }
                // Every attempt was cyclic. If the cycle began at an outer frame, it is passed up
                // so that frame can try another route; if it began here, it is blocked here.
                if (lowestCycle >= 0 && lowestCycle < node)
                {
                    result.CycleOrigin = Math.Max(result.CycleOrigin, lowestCycle);
                    return;
                }
                string origin = cycleText.TryGetValue(node, out var text) ? text : failItem;
                Block(result, ProgressionBlock.DependencyCycle, failItem, CoreText.Format(PlannerTexts.DependencyCycle, origin));
            }

            /// <summary>
            /// Adds the source's origin in parentheses when it has one, for block messages.
            /// </summary>
            static string Origin(ProgressionSource source, string item) => source.Origin.Length > 0 ? item + " (" + source.Origin + ")" : item;

            /// <summary>
            /// Lexicographic ranking: unpruned first, then fewer dead ends, hard blocks, missing
            /// stations and scouts, then fewer steps.
            /// </summary>
            static bool Better(Resolution a, int aSteps, Resolution b, int bSteps)
            {
                if (a.Pruned != b.Pruned) return !a.Pruned;
                if (a.Dead != b.Dead) return a.Dead < b.Dead;
                if (a.Hard != b.Hard) return a.Hard < b.Hard;
                if (a.Stations != b.Stations) return a.Stations < b.Stations;
                if (a.Scouts != b.Scouts) return a.Scouts < b.Scouts;
                return aSteps < bSteps;
            }

            Resolution TryAlternative(Alternative alternative, string item, int need, int depth)
            {
                var result = new Resolution();
                if (alternative.Recipe != null) return TryRecipe(alternative.Recipe, need, depth, result);
                return TrySource(alternative.Source, item, need, depth, result);
            }

            // ------------------------------------------------------------ recipes

            Resolution TryRecipe(ProgressionRecipe recipe, int need, int depth, Resolution result)
            {
                consulted.Add("r:" + recipe.Id);
                // Batches are rounded up: need 5 with output 2 gives 3 fires and 6 units, leaving
                // 1 as planned surplus.
                long fires = ((long)need + recipe.OutputAmount - 1) / recipe.OutputAmount;
                if (recipe.Kind == ProgressionRecipeKind.Craft)
                {
                    // Only Craft recipes count toward the batch limit, smelting does not. The
                    // addition is clamped, and both one recipe's batches and the branch total are
                    // checked.
                    craftBatches += (int)Math.Min(fires, int.MaxValue / 2);
                    if (fires > budget.MaxCraftBatches || craftBatches > budget.MaxCraftBatches)
                        return Prune(result, CoreText.Format(PlannerTexts.CraftBatchLimit, budget.MaxCraftBatches));
                }

                foreach (var input in recipe.Inputs)
                {
                    // The amount is a long product; Acquire prunes anything over 1,000,000 before
                    // narrowing it.
                    var acquired = Acquire(input.Item, input.Amount * fires, true, depth + 1);
                    // A cyclic input abandons the whole recipe so Choose can try another route.
                    if (acquired.Cyclic) { result.CycleOrigin = Math.Max(result.CycleOrigin, acquired.CycleOrigin); return result; }
                    result.Add(acquired);
                    if (result.Pruned) return result;
                }

                // Returns -1 when no station step is needed, -2 when the step list is full,
                // otherwise the index of the station need.
                int stationStep = EnsureStation(recipe, result);
                if (stationStep == -2) return Prune(result);   // the step list itself is out of room
                if (stationStep >= 0) result.Deps.Add(stationStep);

                var kind = recipe.Kind == ProgressionRecipeKind.Smelt ? ProgressionStepKind.Smelt : ProgressionStepKind.Craft;
                int produced0 = (int)(fires * recipe.OutputAmount);
                int step = Emit(kind, recipe.Output, produced0, recipe.Id, recipe.Station, recipe.StationLevel, "",
                    ProgressionBlock.None, result.Deps, false);
                if (step < 0) return Prune(result);

                // Whatever the recipe yields past the need stays in the pool as planned stock.
                pool.AddPlanned(recipe.Output, produced0 - need, step);
                // Callers depend only on the craft step, which in turn depends on the inputs and
                // the station.
                result.Deps.Clear();
                result.Deps.Add(step);
                return result;
            }

            int EnsureStation(ProgressionRecipe recipe, Resolution result)
            {
                // A recipe with no station needs none. A level of 0 counts as 1, so the station
                // must at least exist.
                if (recipe.Station.Length == 0) return -1;
                int required = Math.Max(1, recipe.StationLevel);
                if (!stationCache.TryGetValue(recipe.Station, out int level))
                {
                    // A missing station reads as level 0, which triggers the probe; a probe that
                    // throws also counts as 0, and the answer is cached either way.
                    snapshot.Stations.TryGetValue(recipe.Station, out level);
                    if (level <= 0 && snapshot.StationProbe != null)
                        try { level = snapshot.StationProbe(recipe.Station); } catch { level = 0; }
                    stationCache[recipe.Station] = level;
                }
                if (level >= required) return -1;

                // A station need already emitted at this level or higher is reused, though it
                // still counts toward this route's Stations.
                int existing = steps.FindIndex(s => s.Kind == ProgressionStepKind.NeedStation
                    && s.Where == recipe.Station && s.Level >= required);
                if (existing >= 0) { result.Stations++; return existing; }

                string reason = level > 0
                    ? CoreText.Format(PlannerTexts.StationTooLow, recipe.Station, level, required)
                    : CoreText.Format(PlannerTexts.StationNone, recipe.Station, required);
                int index = Emit(ProgressionStepKind.NeedStation, recipe.Output, 0, "", recipe.Station, required,
                    reason, ProgressionBlock.MissingStation, Array.Empty<int>(), false);
                if (index < 0) return -2;
                result.Stations++;
                return index;
            }

            // ------------------------------------------------------------- sources

            // The snapshot's status first, then the probe, whose answers are cached per item.
            ProgressionSourceStatus SourceStatusOf(string item)
            {
                // The snapshot's status wins over the probe. Probe answers other than Known or
                // Exhausted are treated as Unknown.
                if (snapshot.SourceStatus.TryGetValue(item, out var known)) return known;
                if (snapshot.SourceProbe == null) return ProgressionSourceStatus.Unknown;
                if (probed.TryGetValue(item, out var remembered)) return remembered;
                long t0 = Stopwatch.GetTimestamp();
                long c0 = budget.ClockMilliseconds?.Invoke() ?? 0;
                var status = ProgressionSourceStatus.Unknown;
                try { status = snapshot.SourceProbe(item); }
                catch (Exception)
                {
                    // a probe that throws has told this planner nothing it trusts
                    status = ProgressionSourceStatus.Unknown;
                }
                if (status != ProgressionSourceStatus.Known && status != ProgressionSourceStatus.Exhausted)
                    status = ProgressionSourceStatus.Unknown;
                // Both clocks' starts move forward by the probe's duration, so Tick measures
                // planning time without it.
                startTicks += Stopwatch.GetTimestamp() - t0; // probe time is not charged to the planning budget
                if (budget.ClockMilliseconds != null)
                    startClock += Math.Max(0L, budget.ClockMilliseconds() - c0);
                probed[item] = status;
                return status;
            }

            Resolution TrySource(ProgressionSource source, string item, int need, int depth, Resolution result)
            {
                consulted.Add("s:" + source.Id);
                // Creature drops and other sources cannot run by tool, so they block the route,
                // but as hard rather than dead.
                if (source.Kind == ProgressionSourceKind.CreatureDrop || source.Kind == ProgressionSourceKind.Other)
                {
                    return Block(result, ProgressionBlock.SourceNotAutomatable, item,
                        CoreText.Format(PlannerTexts.NotByTool, Origin(source, item)));
                }

                var tool = new Resolution();
                if (source.Kind == ProgressionSourceKind.ToolHarvest)
                {
                    // The tool is planned one level deeper; a cycle through it abandons this
                    // source.
                    tool = EnsureTool(source.ToolSkill, source.MinToolTier, depth + 1);
                    if (tool.Cyclic) { result.CycleOrigin = tool.CycleOrigin; return result; }
                    // The tool resolved to a dead end: a harvest step anyway would say the
                    // route is fine while being permanently unable to run.
                    if (tool.Pruned) { result.Add(tool); return result; }
                }
                // A source the probe has verified empty is a hard block.
                var status = SourceStatusOf(item);
                // An exhausted source blocks the route; the tool's counts and steps are still kept
                // with it.
                if (status == ProgressionSourceStatus.Exhausted)
                {
                    result.Add(tool);
                    return Block(result, ProgressionBlock.SourceExhausted, item,
                        CoreText.Format(PlannerTexts.SourceExhausted, item));
                }

                // The running total rises before the check, and checkpoints rewind it when the
                // branch is dropped.
                harvestUnits += need;
                if (harvestUnits > budget.MaxHarvestUnits)
                    return Prune(result, CoreText.Format(PlannerTexts.HarvestLimit, harvestUnits, budget.MaxHarvestUnits));

                // The tool's steps feed the harvest step, so its counts merge here while the
                // result's own dependencies stay empty until the harvest step is added.
                var deps = new List<int>(tool.Deps);
                result.AddCounts(tool);

                // An unknown source gets one scout step per item.
                if (status == ProgressionSourceStatus.Unknown)
                {
                    // A scout step for the item already in the current list is reused, and only a
                    // new one counts toward Scouts.
                    int scout = steps.FindIndex(s => s.Kind == ProgressionStepKind.Scout && s.Item == item);
                    if (scout < 0)
                    {
                        scout = Emit(ProgressionStepKind.Scout, item, 0, source.Id, "", 0,
                            CoreText.Format(PlannerTexts.SourceUnknown, item), ProgressionBlock.None, Array.Empty<int>(), false);
                        if (scout < 0) return Prune(result);
                        result.Scouts++;
                    }
                    deps.Add(scout);
                }

                // For tool harvests, Where names the tool skill and Level the minimum tier.
                int index = Emit(ProgressionStepKind.Harvest, item, need, source.Id,
                    source.Kind == ProgressionSourceKind.ToolHarvest ? source.ToolSkill : "", source.MinToolTier,
                    "", ProgressionBlock.None, deps, false);
                if (index < 0) return Prune(result);
                // Callers depend only on the harvest step, which carries the tool and scout
                // dependencies.
                result.Deps.Clear();
                result.Deps.Add(index);
                return result;
            }

            // --------------------------------------------------------------- tools

            // A usable held tool suffices; otherwise a tool already planned in this run is
            // reused, and only then are the catalog's candidates tried.
            Resolution EnsureTool(string skill, int tier, int depth)
            {
                // The tool request is consulted even when a held tool settles it, so a catalog
                // change for that skill and tier still makes the plan stale.
                var result = new Resolution();
                consulted.Add("k:" + skill + ":" + tier);
                if (snapshot.HeldTools != null && snapshot.HeldTools.Any(t => t != null && t.Usable && t.Skill == skill && t.Tier >= tier))
                    return result;
                if (depth > budget.MaxDepth) return Prune(result, CoreText.Format(PlannerTexts.DepthLimit, budget.MaxDepth));
                if (!Tick(depth)) return Prune(result);
                // A tool planned earlier on this branch at this tier or higher is reused with its
                // steps.
                if (pool.TryPlannedTool(skill, tier, result)) return result;

                string key = "tool:" + skill + ":" + tier;
                string label = CoreText.Format(PlannerTexts.ToolLabel, skill, tier);
                int frame = stack.FindIndex(e => e.Key == key);
                // A tool requirement already on the stack is a cycle, for example a tool whose own
                // recipe needs a harvest with that same tool.
                if (frame >= 0) { RecordCycle(frame, key, label); result.CycleOrigin = frame; return result; }

                // One candidate per item.
                var candidates = (catalog.ToolsFor(skill, tier) ?? new List<ProgressionTool>())
                    .Where(t => t != null && t.Item.Length > 0 && t.Skill == skill && t.Tier >= tier)
                    .GroupBy(t => t.Item).Select(g => g.First()).OrderBy(t => t.Tier).ThenBy(t => t.Item, StringComparer.Ordinal)
                    .Take(budget.MaxAlternatives).ToList();

                // Each candidate is consulted so the plan goes stale if that tool's catalog entry
                // changes.
                foreach (var candidate in candidates) consulted.Add("t:" + candidate.Item);

                if (candidates.Count == 0) return Block(result, ProgressionBlock.NoToolCandidate, skill,
                    CoreText.Format(PlannerTexts.NoToolCandidate, skill, tier));

                stack.Add(new KeyValuePair<string, string>(key, label));
                int node = stack.Count - 1;
                try
                {
                    var attempts = new List<Func<Resolution>>();
                    foreach (var candidate in candidates)
                    {
                        var chosen = candidate;
                        attempts.Add(() =>
                        {
                            // The tool item is acquired at the same depth, using stock first. The
                            // planned tool is recorded in this attempt's pool with the candidate's
                            // own tier, so it disappears if Choose picks another attempt.
                            var acquired = Acquire(chosen.Item, 1, true, depth);
                            if (!acquired.Cyclic && !acquired.Pruned) pool.AddPlannedTool(chosen.Skill, chosen.Tier, acquired);
                            return acquired;
                        });
                    }
                    Choose(attempts, node, label, result);
                }
                finally { stack.RemoveAt(stack.Count - 1); }
                return result;
            }
        }
    }
}
