/*
 * Turns candidate items into ranked, classified preparation choices without executing anything.
 * PreparationSelector.Candidates filters a catalog by role, validity and an optional predicate and
 * keeps the highest values. Best then builds a goal for each candidate, runs
 * ProgressionPlanner.Plan with the budget's planner limits, and passes the plan to
 * PlanAnalyzer.Analyze, which sorts the steps into hunt, scout and station shortages, a harvest
 * total and one class. Blocked and over-budget candidates are dropped, and Compare orders the
 * rest. PreparationBudget carries both the limits handed to the planner and the limits that only
 * Analyze enforces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One equipment or ammunition candidate, already asked about through the query ledger.</summary>
    public sealed class ReadinessItemInfo
    {
        public string Id = "";
        public ReadinessItemRole Role;
        public float Value;
        public string AmmoType = "";
        public float BurnSeconds;
        public int Tier;

        /// <summary>
        /// Requires an id of 1 to 96 characters and a finite, non-negative Value; Candidates drops
        /// anything else before planning.
        /// </summary>
        public bool Valid => Id.Length > 0 && Id.Length <= 96 && !float.IsNaN(Value) && !float.IsInfinity(Value) && Value >= 0f;
    }

    public sealed class ReadinessItemList : IReadinessItemCatalog
    {
        private readonly List<ReadinessItemInfo> items = new List<ReadinessItemInfo>();

        public IReadOnlyList<ReadinessItemInfo> Items => items;

        /// <summary>
        /// Appends one entry and returns the same list so calls can be chained; duplicate ids are
        /// not checked, and Find returns the first match.
        /// </summary>
        public ReadinessItemList Add(string id, ReadinessItemRole role, float value, string ammoType = "", float burn = 0f, int tier = 0)
        {
            items.Add(new ReadinessItemInfo { Id = id, Role = role, Value = value, AmmoType = ammoType, BurnSeconds = burn, Tier = tier });
            return this;
        }

        public ReadinessItemInfo Find(string id) => items.FirstOrDefault(i => i.Id == id);
    }

    /// <summary>One concrete missing input chain: what is short, by how much, and where a later guard could get it.</summary>
    public sealed class ReadinessMissing
    {
        public string Item = "";
        public int Amount;
        public string Origins = "";
    }

    /// <summary>The result of asking <see cref="ProgressionPlanner"/> about one purpose - never an execution promise.</summary>
    public sealed class PlanAnalysis
    {
        public PreparationClass Class;
        public ProgressionPlan Plan = new ProgressionPlan();
        /// <summary>
        /// The three shortage lists are filled through AddMissing, so each holds at most eight
        /// entries, one per item.
        /// </summary>
        public readonly List<ReadinessMissing> Hunt = new List<ReadinessMissing>();
        public readonly List<ReadinessMissing> Scout = new List<ReadinessMissing>();
        public readonly List<ReadinessMissing> Stations = new List<ReadinessMissing>();
        /// <summary>
        /// Sum of all Harvest step amounts, with negative amounts counted as zero, compared once
        /// against MaxHarvestUnits.
        /// </summary>
        public int HarvestUnits;
        public int Steps;
        public string Reason = "";
        public bool IsExecutableNow => Class == PreparationClass.Executable;
    }

    /// <summary>Every limit a run is allowed to spend, named. No hidden default changes any other caller.</summary>
    public sealed class PreparationBudget
    {
        /// <summary>
        /// AllowSmelting, MaxStationLevel and MaxToolTier are checked only by PlanAnalyzer.Analyze;
        /// the harvest, craft and time limits also reach the planner through ToPlannerBudget.
        /// </summary>
        public bool AllowSmelting = false;
        public int MaxHarvestUnits = 80;
        public int MaxCraftBatches = 40;
        public int MaxPlanningMilliseconds;
        public int MaxStationLevel = 2;
        public int MaxToolTier = 1;
        public int MaxCandidates = 6;
        public int MaxGoals = 12;

        public ProgressionBudget ToPlannerBudget() => new ProgressionBudget { MaxHarvestUnits = MaxHarvestUnits, MaxCraftBatches = MaxCraftBatches, MaxPlanningMilliseconds = MaxPlanningMilliseconds };
        /// <summary>
        /// Every field is a value type, so the memberwise copy can be changed without affecting the
        /// original.
        /// </summary>
        public PreparationBudget Clone() => (PreparationBudget)MemberwiseClone();
    }

    public sealed class PreparationGoal
    {
        public int Order;
        public PreparationKind Kind;
        public ReadinessNeed Need;
        public ReadinessSeverity Severity;
        public string Item = "";
        public ProgressionGoal Goal;
        public int Amount;
        public float Seconds;
        public string Reason = "";
        public ProgressionStatus PlanStatus = ProgressionStatus.Ready;
        public PreparationClass Class;
        public List<ReadinessMissing> Missing = new List<ReadinessMissing>();

        public bool Mandatory => Severity == ReadinessSeverity.Mandatory;
        /// <summary>
        /// Only chain goals depend on the analysis class; every other kind counts as executable.
        /// </summary>
        public bool Executable => Kind != PreparationKind.Chain || Class == PreparationClass.Executable;
        /// <summary>
        /// Kind, need, item and amount all take part, so two goals for the same item with different
        /// amounts have different signatures.
        /// </summary>
        public string Signature => ((byte)Kind).ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + ((byte)Need).ToString() + "|" + Item + "|" + Amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class PreparationPlan
    {
        public readonly List<PreparationGoal> Goals = new List<PreparationGoal>();
        public readonly List<string> Notes = new List<string>();
        public readonly List<ReadinessGap> Unfixable = new List<ReadinessGap>();
    }

    /// <summary>
    /// Read-only: turns planner output and candidate catalogs into classifications and
    /// bounded acquisition goals. No method touches Valheim or executes anything.
    /// </summary>
    public static class PlanAnalyzer
    {
        /// <summary>
        /// Planner statuses that are already fatal return at once with a class and the planner's
        /// reason; otherwise every step is scanned, the first problem found supplies Reason, and
        /// the class follows the precedence Blocked, OverBudget, NeedsHunt, NeedsStation,
        /// NeedsScout, Executable.
        /// </summary>
        public static PlanAnalysis Analyze(ProgressionPlan plan, IRecipeCatalog recipes, PreparationBudget budget)
        {
            // Steps is copied before any early return, so it is set for every class.
            var analysis = new PlanAnalysis { Plan = plan, Steps = plan.Steps.Count };
            switch (plan.Status)
            {
                case ProgressionStatus.BudgetExceeded:
                    analysis.Class = PreparationClass.OverBudget;
                    analysis.Reason = plan.Reason;
                    return analysis;
                case ProgressionStatus.NeedsSmelting:
                case ProgressionStatus.TechnologyUnknown:
                    analysis.Class = PreparationClass.Blocked;
                    analysis.Reason = plan.Reason;
                    return analysis;
            }

            bool blocked = false, over = false;
            foreach (ProgressionStep step in plan.Steps)
            {
                switch (step.Kind)
                {
                    case ProgressionStepKind.NeedHelp:
                        // A help step whose source cannot be automated becomes a hunt shortage
                        // sized by MissingUnits; any other help block marks the whole plan
                        // blocked.
                        if (step.Block == ProgressionBlock.SourceNotAutomatable) AddMissing(analysis.Hunt, step.Item, MissingUnits(plan, recipes, step.Item), Origins(recipes, step.Item));
                        else { blocked = true; if (analysis.Reason.Length == 0) analysis.Reason = step.Reason; }
                        break;
                    case ProgressionStepKind.NeedStation:
                        // For a station the level is stored as the amount and the station name as
                        // its origin.
                        AddMissing(analysis.Stations, step.Where, step.Level, step.Where);
                        if (step.Level > budget.MaxStationLevel) { over = true; if (analysis.Reason.Length == 0) analysis.Reason = "station " + step.Where + " level " + step.Level + " is beyond the starter budget"; }
                        break;
                    case ProgressionStepKind.Scout:
                        AddMissing(analysis.Scout, step.Item, step.Amount, step.Producer);
                        break;
                    case ProgressionStepKind.Smelt:
                        if (!budget.AllowSmelting) { over = true; if (analysis.Reason.Length == 0) analysis.Reason = "needs smelting (" + step.Item + ")"; }
                        break;
                    case ProgressionStepKind.Harvest:
                        analysis.HarvestUnits += Math.Max(0, step.Amount);
                        // Only harvest steps that name a tool are checked against the tool tier;
                        // with the default tier 1, a step needing level 2 makes the plan over
                        // budget.
                        if (step.Where.Length > 0 && step.Level > budget.MaxToolTier)
                        {
                            over = true;
                            if (analysis.Reason.Length == 0) analysis.Reason = "needs a tier " + step.Level + " " + step.Where + " tool (starter budget " + budget.MaxToolTier + ")";
                        }
                        break;
                }
            }
            // The total is checked once after the loop, so small harvests can exceed the budget
            // together: with the default 80, steps of 50 and 40 give 90 and mark the plan over
            // budget.
            if (analysis.HarvestUnits > budget.MaxHarvestUnits)
            {
                over = true;
                if (analysis.Reason.Length == 0) analysis.Reason = "needs " + analysis.HarvestUnits + " harvested units (budget " + budget.MaxHarvestUnits + ")";
            }
            analysis.Class = blocked ? PreparationClass.Blocked : over ? PreparationClass.OverBudget
                : analysis.Hunt.Count > 0 ? PreparationClass.NeedsHunt
                : analysis.Stations.Count > 0 ? PreparationClass.NeedsStation
                : analysis.Scout.Count > 0 ? PreparationClass.NeedsScout : PreparationClass.Executable;
            // A plan with no blocking step still counts as blocked unless the planner itself
            // reported Ready or Satisfied.
            if (analysis.Class == PreparationClass.Executable && plan.Status != ProgressionStatus.Ready && plan.Status != ProgressionStatus.Satisfied)
                analysis.Class = PreparationClass.Blocked;
            return analysis;
        }

        /// <summary>
        /// A repeated item keeps one entry with the largest amount seen, not the sum; after eight
        /// distinct items further ones are dropped, and origins are cut to 120 characters.
        /// </summary>
        private static void AddMissing(List<ReadinessMissing> list, string item, int amount, string origins)
        {
            var existing = list.FirstOrDefault(m => m.Item == item);
            if (existing != null) { existing.Amount = Math.Max(existing.Amount, amount); return; }
            if (list.Count < 8) list.Add(new ReadinessMissing { Item = item, Amount = Math.Max(0, amount), Origins = origins.Length > 120 ? origins.Substring(0, 120) : origins });
        }

        /// <summary>Creature names that can drop <paramref name="item"/>, sorted and trimmed: a readable "where".</summary>
        private static string Origins(IRecipeCatalog recipes, string item)
        {
            // Only creature-drop sources contribute; each Origin is split on commas, trimmed names
            // other than empty ones and a lone ellipsis are deduplicated in ordinal order, and at
            // most six are joined.
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (ProgressionSource source in recipes.SourcesFor(item) ?? new List<ProgressionSource>())
            {
                if (source == null || source.Kind != ProgressionSourceKind.CreatureDrop) continue;
                foreach (string raw in (source.Origin ?? "").Split(','))
                {
                    string name = raw.Trim();
                    if (name.Length > 0 && name != "…") names.Add(name);
                }
            }
            return string.Join(",", names.Take(6));
        }

        /// <summary>Total item units the plan consumes that no step produces: what a hunt or scout would have to gather.</summary>
        internal static int MissingUnits(ProgressionPlan plan, IRecipeCatalog recipes, string item)
        {
            long demand = 0, produced = 0;
            foreach (ProgressionStep step in plan.Steps)
            {
                if (step.Kind == ProgressionStepKind.UseExistingStock && step.Item == item) produced += step.Amount;
                if (step.Kind != ProgressionStepKind.Craft && step.Kind != ProgressionStepKind.Smelt) continue;
                ProgressionRecipe recipe = recipes.GetRecipe(step.Producer);
                if (recipe == null) continue;
                // Runs round up to whole batches: 5 units from a recipe yielding 2 need 3 runs, so
                // an input of 4 per run adds 12 to demand; an OutputAmount below 1 is treated as
                // 1.
                long runs = ((long)step.Amount + recipe.OutputAmount - 1) / Math.Max(1, recipe.OutputAmount);
                foreach (ProgressionIngredient input in recipe.Inputs)
                    if (input.Item == item) demand += input.Amount * runs;
            }
            // The goal's own quantity counts as demand when the goal is this item, and stock the
            // plan already uses is subtracted.
            if (plan.Goal.Kind == ProgressionGoalKind.Item && plan.Goal.Item == item) demand += plan.Goal.Quantity;
            // Clamped to 1..100000, so a shortage is never reported as zero or negative, even when
            // stock covers the demand.
            return (int)Math.Max(1, Math.Min(100000, demand - produced));
        }
    }

    /// <summary>
    /// Pairs a candidate with the goal built for it and the analysis of its plan, as Best returns
    /// them.
    /// </summary>
    public sealed class PreparationChoice
    {
        public ReadinessItemInfo Item = new ReadinessItemInfo();
        public PlanAnalysis Analysis = new PlanAnalysis();
        public ProgressionGoal Goal = new ProgressionGoal();
    }

    /// <summary>
    /// Ranks a small candidate list once and plans each candidate exactly once.
    /// </summary>
    public static class PreparationSelector
    {
        /// <summary>Top <paramref name="max"/> candidates by value, ties broken by id.</summary>
        public static List<ReadinessItemInfo> Candidates(IReadinessItemCatalog items, ReadinessItemRole role, Func<ReadinessItemInfo, bool> filter, int max)
        {
            // A null filter accepts everything, and a max below 1 still keeps one candidate; equal
            // values are ordered by ordinal id, so the ranking is repeatable.
            return items.Items.Where(i => i != null && i.Valid && i.Role == role && (filter == null || filter(i)))
                .OrderByDescending(i => i.Value).ThenBy(i => i.Id, StringComparer.Ordinal).Take(Math.Max(1, max)).ToList();
        }

        /// <summary>
        /// The best candidate the supplied catalog can make acceptable, or null when none can.
        /// A candidate that throws is skipped: one damaged definition must not empty a readiness answer.
        /// </summary>
        public static PreparationChoice Best(IReadOnlyList<ReadinessItemInfo> candidates, Func<ReadinessItemInfo, ProgressionGoal> goalFor, IRecipeCatalog recipes, ProgressionSnapshot snapshot, PreparationBudget budget, float minValue = 0f)
        {
            var done = new List<PreparationChoice>();
            // Each candidate is planned exactly once, and only those whose analysis is neither
            // Blocked nor OverBudget are kept.
            foreach (ReadinessItemInfo item in candidates)
            {
                ProgressionGoal goal;
                ProgressionPlan plan;
                PlanAnalysis analysis;
                // goalFor, the planner call and Analyze all run inside the try.
                try
                {
                    goal = goalFor(item);
                    // Goals that are not valid are skipped without planning.
                    if (!goal.Valid) continue;
                    plan = ProgressionPlanner.Plan(goal, snapshot, recipes, budget.ToPlannerBudget());
                    analysis = PlanAnalyzer.Analyze(plan, recipes, budget);
                }
                catch (Exception) { continue; }
                if (analysis.Class == PreparationClass.Blocked || analysis.Class == PreparationClass.OverBudget) continue;
                done.Add(new PreparationChoice { Item = item, Analysis = analysis, Goal = goal });
            }
            if (done.Count == 0) return null;
            // Sorting every kept choice and taking the first gives the best under Compare; null is
            // returned just above when nothing survived.
            done.Sort((a, b) => Compare(a, b, minValue));
            return done[0];
        }

        /// <summary>Candidates meeting the minimum value first, then the more reachable class, fewer hunted shortages, higher value and the cheaper plan.</summary>
        private static int Compare(PreparationChoice a, PreparationChoice b, float minValue)
        {
            // With minValue 10, a NeedsScout item of value 12 beats an Executable item of value 8,
            // because meeting the minimum is checked before class.
            bool aValid = a.Item.Value >= minValue, bValid = b.Item.Value >= minValue;
            if (aValid != bValid) return aValid ? -1 : 1;
            // Classes compare by the enum's declared order, the lower value first.
            if (a.Analysis.Class != b.Analysis.Class) return a.Analysis.Class.CompareTo(b.Analysis.Class);
            if (a.Analysis.Class == PreparationClass.NeedsHunt)
            {
                // Only between two hunt choices does the total hunted shortage decide before
                // value: 5 missing units beat 9.
                int missA = a.Analysis.Hunt.Sum(m => m.Amount), missB = b.Analysis.Hunt.Sum(m => m.Amount);
                if (missA != missB) return missA.CompareTo(missB);
            }
            // Higher value wins, then fewer plan steps, then the ordinal id.
            if (a.Item.Value != b.Item.Value) return b.Item.Value.CompareTo(a.Item.Value);
            if (a.Analysis.Steps != b.Analysis.Steps) return a.Analysis.Steps.CompareTo(b.Analysis.Steps);
            return string.CompareOrdinal(a.Item.Id, b.Item.Id);
        }
    }
}
