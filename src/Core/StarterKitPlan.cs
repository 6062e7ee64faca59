/*
 * Defines the starter kit's slots, specs, steps, plan and policy, and the static planning that
 * StarterKitMachine calls each pass. SpecsFor turns a command into specs: one per named item, or a
 * default list by slot. Plan measures each spec against the observed facts with HeldFor. For
 * anything short of its target, it plans a production chain either for the named item
 * (PlanExplicit) or for the best reachable candidate of the role (PlanBest). Classify turns each
 * chain analysis into a step state, its missing items and a Chain goal for the machine to start.
 * The plan's properties then say whether every required item is held, which step runs next and how
 * far the kit has come.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The numeric values set the kit order. SpecsFor sorts named items by them, and Classify
    /// copies them into the goal's Order.
    /// </summary>
    public enum StarterKitSlot : byte
    {
        Weapon = 0, Bow = 1, Arrows = 2,
        Chest = 3, Legs = 4, Helmet = 5, Cape = 6,
        Food = 7, Other = 8
    }

    /// <summary>
    /// The declared order matters: StarterKitMachine picks the blocking required step with the
    /// lowest value. Hunt therefore wins over Station, Scout, NoCandidate and Blocked.
    /// </summary>
    public enum StarterKitStepState : byte
    {
        Held,        // at or over the target
        Make,        // a step this pass can take
        Hunt,        // the chain reaches it but a material is missing
        Station,     // the chain reaches it, but a station is missing
        Scout,       // the chain reaches it, but a place is not known
        NoCandidate, // no item of that role can be planned
        Blocked      // nothing lands this phase
    }

    // One item the command sent. An Other item is Held when present.
    public sealed class StarterKitSpec
    {
        /// <summary>
        /// For a named item the slot comes from its role through SlotOf. The defaults set both
        /// fields together.
        /// </summary>
        public StarterKitSlot Slot;
        public ReadinessItemRole Role;
        public string Item = "";        // empty = default for the role (best the chain reaches)
        public int Target = 1;          // arrows and food carry real amounts; gear is 1
        /// <summary>
        /// Plan and HeldFor branch on this. A named item is judged by its own id, a default by its
        /// role.
        /// </summary>
        public bool Explicit => Item.Length > 0;
        // Every named item is required; of the defaults, weapon, chest and legs are the floor.
        public bool Required => Explicit
            || Slot == StarterKitSlot.Weapon
            || Slot == StarterKitSlot.Chest
            || Slot == StarterKitSlot.Legs;
    }

    /// <summary>
    /// One step exists per spec in each planning pass, and all of them are rebuilt every pass.
    /// </summary>
    public sealed class StarterKitStep
    {
        public StarterKitStepState State;
        /// <summary>
        /// HeldNow is what HeldFor counted. Delta is the shortfall to the target and stays 0 on a
        /// Held step.
        /// </summary>
        public int HeldNow;
        public int Delta;
        /// <summary>
        /// Set only by Classify. Steps that stop earlier, whether Held, NoCandidate, without
        /// recipes or with a failed planner, keep it null. The machine starts it only for Make
        /// steps.
        /// </summary>
        public PreparationGoal Goal;
        public StarterKitSpec Spec = new StarterKitSpec();
        /// <summary>
        /// Starts as the spec's item, which is empty for a default. PlanBest replaces it with the
        /// chosen candidate's id.
        /// </summary>
        public string Item = "";
        /// <summary>
        /// At most eight entries: hunts first, then places to scout, then stations.
        /// </summary>
        public List<ReadinessMissing> Missing = new List<ReadinessMissing>();
        public string Reason = "";
        public bool Done => State == StarterKitStepState.Held;
        public bool Executable => State == StarterKitStepState.Make;
        /// <summary>
        /// Covers the worn and wielded roles, Shield included. Arrow, Food and Other are left out.
        /// </summary>
        public bool NeedsEquip => Spec.Role == ReadinessItemRole.Weapon
            || Spec.Role == ReadinessItemRole.Bow
            || Spec.Role == ReadinessItemRole.Chest
            || Spec.Role == ReadinessItemRole.Legs
            || Spec.Role == ReadinessItemRole.Helmet
            || Spec.Role == ReadinessItemRole.Cape
            || Spec.Role == ReadinessItemRole.Shield;
    }

    public sealed class StarterKitPlan
    {
        public readonly List<StarterKitStep> Steps = new List<StarterKitStep>();
        /// <summary>
        /// An empty plan is never complete. A plan with no required steps is complete at once,
        /// since All over nothing is true.
        /// </summary>
        public bool Complete
            => Steps.Count > 0 && Steps.Where(s => s.Spec.Required).All(s => s.Done);
        /// <summary>
        /// Required Make steps come before optional ones, and within each group plan order decides.
        /// </summary>
        public StarterKitStep Next
            => Steps.FirstOrDefault(s => s.Executable && s.Spec.Required)
               ?? Steps.FirstOrDefault(s => s.Executable);
        public IEnumerable<StarterKitStep> Unmet => Steps.Where(s => !s.Done);
        public IEnumerable<StarterKitStep> UnmetRequired => Steps.Where(s => !s.Done && s.Spec.Required);
        /// <summary>
        /// Held optional steps count too. The machine reports this number as the held total.
        /// </summary>
        public int HeldCount => Steps.Count(s => s.Done);
        /// <summary>
        /// Every step counts, optional ones included. Example: 3 of 7 steps held gives about 0.43.
        /// </summary>
        public float Fraction => Steps.Count == 0 ? 0f : (float)HeldCount / Steps.Count;
    }

    public sealed class StarterKitPolicy
    {
        // Cape only on request.
        public bool IncludeCape = false;
        // A named arrow carries the commanded number, never less than this.
        public int ArrowTarget = 30;
        // A named food carries the commanded number, never less than this.
        public int FoodTarget = 4;
        /// <summary>
        /// When false, the defaults leave out bow and arrows, and SpecsFor drops named bows and
        /// arrows.
        /// </summary>
        public bool WantBow = true;
        /// <summary>
        /// Caps both the named specs SpecsFor keeps and the specs Plan reads.
        /// </summary>
        public int MaxSteps = 12;
        public PreparationBudget Budget = new PreparationBudget();
    }

    public static class StarterKitPlanner
    {
        /// <summary>
        /// Shield has no slot of its own and maps to Other, like any unlisted role.
        /// </summary>
        public static StarterKitSlot SlotOf(ReadinessItemRole role)
        {
            switch (role)
            {
                case ReadinessItemRole.Weapon: return StarterKitSlot.Weapon;
                case ReadinessItemRole.Bow: return StarterKitSlot.Bow;
                case ReadinessItemRole.Arrow: return StarterKitSlot.Arrows;
                case ReadinessItemRole.Chest: return StarterKitSlot.Chest;
                case ReadinessItemRole.Legs: return StarterKitSlot.Legs;
                case ReadinessItemRole.Helmet: return StarterKitSlot.Helmet;
                case ReadinessItemRole.Cape: return StarterKitSlot.Cape;
                case ReadinessItemRole.Food: return StarterKitSlot.Food;
                default: return StarterKitSlot.Other;
            }
        }

        public static ReadinessItemRole RoleOf(StarterKitSlot slot)
        {
            switch (slot)
            {
                case StarterKitSlot.Weapon: return ReadinessItemRole.Weapon;
                case StarterKitSlot.Bow: return ReadinessItemRole.Bow;
                case StarterKitSlot.Arrows: return ReadinessItemRole.Arrow;
                case StarterKitSlot.Chest: return ReadinessItemRole.Chest;
                case StarterKitSlot.Legs: return ReadinessItemRole.Legs;
                case StarterKitSlot.Helmet: return ReadinessItemRole.Helmet;
                case StarterKitSlot.Cape: return ReadinessItemRole.Cape;
                case StarterKitSlot.Food: return ReadinessItemRole.Food;
                default: return ReadinessItemRole.Other;
            }
        }

        // From the command's item ids to the specs: one per named item at its command
        // amount, or the fixed list when the command named nothing.
        public static List<StarterKitSpec> SpecsFor(
            IReadOnlyList<string> subjects,
            int amount,
            IReadinessItemCatalog items,
            StarterKitPolicy policy)
        {
            var specs = new List<StarterKitSpec>();
            // A repeated id is dropped, but ids that differ in case count as separate items.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (subjects != null)
                foreach (string id in subjects)
                {
                    // Empty and repeated ids are skipped before the cap check, so they never use
                    // up one of the MaxSteps places.
                    if (string.IsNullOrEmpty(id) || !seen.Add(id))
                        continue;
                    if (specs.Count >= policy.MaxSteps)
                        break;
                    // An id the catalog does not know, or a null catalog, gives an Other spec with
                    // target 1.
                    ReadinessItemInfo info = items?.Items
                        .FirstOrDefault(i => i != null && i.Id == id);
                    ReadinessItemRole role = info?.Role ?? ReadinessItemRole.Other;
                    // This runs after the cap check, but the cap counts only specs kept, so a
                    // dropped bow uses no place.
                    if (!policy.WantBow && (role == ReadinessItemRole.Bow || role == ReadinessItemRole.Arrow))
                        continue;
                    // the command's amount counts only above one, and never below the
                    // policy's target
                    int target = role == ReadinessItemRole.Arrow
                        ? Math.Max(amount > 1 ? amount : 0, policy.ArrowTarget)
                        : role == ReadinessItemRole.Food
                            ? Math.Max(amount > 1 ? amount : 0, policy.FoodTarget)
                            : 1;
                    // Example of the target: arrows with amount 50 get 50, amount 1 or 20 gets the
                    // policy's 30, and food with amount 1 gets 4.
                    specs.Add(new StarterKitSpec
                    {
                        Slot = SlotOf(role),
                        Role = role,
                        Item = id,
                        Target = target
                    });
                }

            // If every named id was dropped, the defaults are used instead. OrderBy is stable, so
            // named items sharing a slot keep command order.
            if (specs.Count > 0)
                return specs.OrderBy(s => (byte)s.Slot).ToList();

            // Nothing named: the defaults — weapon, bow and arrows, the armour pieces,
            // something to eat.
            specs.Add(new StarterKitSpec { Slot = StarterKitSlot.Weapon, Role = ReadinessItemRole.Weapon });
            // Arrows come only with the bow, so turning the bow off drops both.
            if (policy.WantBow)
            {
                specs.Add(new StarterKitSpec { Slot = StarterKitSlot.Bow, Role = ReadinessItemRole.Bow });
                specs.Add(new StarterKitSpec
                {
                    Slot = StarterKitSlot.Arrows,
                    Role = ReadinessItemRole.Arrow,
                    Target = policy.ArrowTarget
                });
            }
            specs.Add(new StarterKitSpec { Slot = StarterKitSlot.Chest, Role = ReadinessItemRole.Chest });
            specs.Add(new StarterKitSpec { Slot = StarterKitSlot.Legs, Role = ReadinessItemRole.Legs });
            specs.Add(new StarterKitSpec { Slot = StarterKitSlot.Helmet, Role = ReadinessItemRole.Helmet });
            if (policy.IncludeCape)
                specs.Add(new StarterKitSpec { Slot = StarterKitSlot.Cape, Role = ReadinessItemRole.Cape });
            specs.Add(new StarterKitSpec
            {
                Slot = StarterKitSlot.Food,
                Role = ReadinessItemRole.Food,
                Target = policy.FoodTarget
            });
            // The defaults come out already in slot order and are not cut to MaxSteps here; Plan
            // applies the cap. With the default policy there are seven specs, of which weapon,
            // chest and legs are required.
            return specs;
        }

        // What one spec is worth in these facts: an explicit item is judged by its id, an
        // unnamed one by what the company already has in that slot.
        public static int HeldFor(StarterKitSpec spec, ReadinessFacts facts, IReadinessItemCatalog items)
        {
            // A named item counts exactly its own id, whatever its role.
            if (spec.Explicit)
                return PreparationPlanner.HeldOf(facts, spec.Item);
            switch (spec.Slot)
            {
                case StarterKitSlot.Weapon:
                    // For unnamed gear the count is 0 or 1. A weapon tier above zero, or any held
                    // item of the role, is enough.
                    return facts.WeaponTier > 0 || HeldOfRole(ReadinessItemRole.Weapon) > 0 ? 1 : 0;
                case StarterKitSlot.Bow:
                    return facts.BowTier > 0 || HeldOfRole(ReadinessItemRole.Bow) > 0 ? 1 : 0;
                case StarterKitSlot.Arrows:
                    // Arrows take the larger of the two counts, not their sum. Example: the facts
                    // report 20 and the catalog's arrow ids held total 25, so the count is 25.
                    return Math.Max(facts.Arrows, HeldOfRole(ReadinessItemRole.Arrow));
                case StarterKitSlot.Chest:
                case StarterKitSlot.Legs:
                case StarterKitSlot.Helmet:
                case StarterKitSlot.Cape:
                    // A worn armour entry for the role, or any held item of it, counts as 1.
                    return facts.WornArmorBySlot.ContainsKey(spec.Role) || HeldOfRole(spec.Role) > 0
                        ? 1 : 0;
                case StarterKitSlot.Food:
                    // Food counts units straight from the facts, with no catalog lookup.
                    return facts.FoodUnits;
                default:
                    return 0;
            }

            // Sums the held amounts over every catalog item of the role. A null catalog counts
            // nothing.
            int HeldOfRole(ReadinessItemRole role)
                => items == null
                    ? 0
                    : items.Items.Where(i => i != null && i.Role == role)
                        .Sum(i => PreparationPlanner.HeldOf(facts, i.Id));
        }

        // Whether a held piece of a worn slot is still not worn: that pays an equip pass.
        public static bool HasUnwornGear(StarterKitPlan plan, ReadinessFacts facts, IReadinessItemCatalog items)
        {
            // Only held steps of equippable roles are checked, and the first unworn one answers
            // true.
            foreach (StarterKitStep step in plan.Steps)
            {
                if (!step.Done || !step.NeedsEquip)
                    continue;
                ReadinessItemRole role = step.Spec.Role;
                // Armour is judged per slot, the weapon and the bow by their tier.
                // Arrows never need a pass (they are not worn).
                if (role == ReadinessItemRole.Chest || role == ReadinessItemRole.Legs
                    || role == ReadinessItemRole.Helmet || role == ReadinessItemRole.Cape)
                {
                    // A worn entry for the role covers the slot even if the held piece is a
                    // different one.
                    if (facts.WornArmorBySlot.ContainsKey(role))
                        continue;
                    return true; // a piece of the class waits and none is worn
                }
                if (role == ReadinessItemRole.Weapon)
                {
                    if (facts.WeaponTier > 0)
                        continue;
                    return true;
                }
                // A Shield step never asks for a pass, since none of these checks covers it.
                if (role == ReadinessItemRole.Bow && facts.BowTier <= 0)
                    return true;
            }
            return false;
        }

        // The plan: one step per spec, in spec order. The step's delta is what is missing
        // to the spec's target.
        public static StarterKitPlan Plan(
            IReadOnlyList<StarterKitSpec> specs,
            ReadinessFacts facts,
            IReadinessItemCatalog items,
            IRecipeCatalog recipes,
            ProgressionSnapshot snapshot,
            StarterKitPolicy policy)
        {
            if (specs == null) throw new ArgumentNullException(nameof(specs));
            if (facts == null) throw new ArgumentNullException(nameof(facts));
            // A missing snapshot is replaced by one that marks containers as not observed.
            snapshot ??= new ProgressionSnapshot { ContainersObserved = false };

            var plan = new StarterKitPlan();
            // Specs beyond MaxSteps are dropped. Each step is added before it is planned, so the
            // plan keeps one step per spec in spec order, whatever state each step ends in.
            foreach (StarterKitSpec spec in specs.Take(policy.MaxSteps))
            {
                int held = HeldFor(spec, facts, items);
                var step = new StarterKitStep { Spec = spec, Item = spec.Item, HeldNow = held };
                plan.Steps.Add(step);
                // Example: a target of 30 arrows with 12 held gives delta 18. Holding 40 gives 0,
                // which marks the step Held.
                int delta = Math.Max(0, spec.Target - held);
                if (delta == 0)
                {
                    step.State = StarterKitStepState.Held;
                    step.Reason = "already held";
                    continue;
                }
                step.Delta = delta;
                // Without recipes, every step short of its target becomes Blocked.
                if (recipes == null)
                {
                    step.State = StarterKitStepState.Blocked;
                    step.Reason = "no recipe data";
                    continue;
                }
                if (spec.Explicit)
                    StarterKitPlanner.PlanExplicit(
                        step, facts, recipes, snapshot, policy);
                else
                    StarterKitPlanner.PlanBest(
                        step, facts, items, recipes, snapshot, policy);
            }
            return plan;
        }

        // The goal one spec plans. Arrows and food are stocks held to a target; other
        // items ask for the missing delta.
        private static ProgressionGoal GoalFor(StarterKitSpec spec, string item, int held, int delta)
        {
            // Example: with 12 arrows held and delta 18, the goal asks for a stock of 30. A
            // missing chest piece asks for an exact delta of 1, and a weapon asks to produce its
            // delta.
            if (spec.Role == ReadinessItemRole.Arrow || spec.Role == ReadinessItemRole.Food)
                return ProgressionGoal.ForItem(item, held + delta, ProgressionQuantityMode.TargetStock);
            return ProgressionGoal.ForItem(item, delta,
                spec.Role == ReadinessItemRole.Weapon ? ProgressionQuantityMode.Produce : ProgressionQuantityMode.ExactDelta,
                false);
        }

        // An explicit item's chain is planned for the item itself; no catalog scan
        // is involved.
        private static void PlanExplicit(
            StarterKitStep step,
            ReadinessFacts facts,
            IRecipeCatalog recipes,
            ProgressionSnapshot snapshot,
            StarterKitPolicy policy)
        {
            // The goal is built before the known-item check, so an invalid goal reports Blocked
            // even for an unknown id.
            var goal = StarterKitPlanner.GoalFor(
                step.Spec, step.Spec.Item, step.HeldNow, step.Delta);
            if (!goal.Valid)
            {
                step.State = StarterKitStepState.Blocked;
                step.Reason = "invalid goal for " + step.Spec.Item;
                return;
            }
            if (!recipes.IsKnownItem(step.Spec.Item))
            {
                step.State = StarterKitStepState.NoCandidate;
                step.Reason = step.Spec.Item + " is not in the game data";
                return;
            }
            ProgressionPlan plan;
            // A planner exception marks only this step Blocked, and the other specs still plan.
            try
            {
                var budget = policy.Budget.ToPlannerBudget();
                plan = ProgressionPlanner.Plan(goal, snapshot, recipes, budget);
            }
            catch (Exception)
            {
                step.State = StarterKitStepState.Blocked;
                step.Reason = "planner failed";
                return;
            }
            // The analysis uses the same policy budget that was handed to the planner.
            StarterKitPlanner.Classify(step, PlanAnalyzer.Analyze(plan, recipes, policy.Budget), goal);
        }

        // A role's default: the catalog's candidates of the role that beat what is worn
        // (arrows of the carried ammo family), and the best one the chain reaches.
        private static void PlanBest(
            StarterKitStep step,
            ReadinessFacts facts,
            IReadinessItemCatalog items,
            IRecipeCatalog recipes,
            ProgressionSnapshot snapshot,
            StarterKitPolicy policy)
        {
            if (items == null)
            {
                step.State = StarterKitStepState.NoCandidate;
                step.Reason = "no item data";
                return;
            }
            StarterKitSpec spec = step.Spec;
            // An absent slot leaves worn at 0, so any candidate with a positive value passes.
            facts.WornArmorBySlot.TryGetValue(spec.Role, out float worn);
            // Arrows must match the carried ammo type. An empty type on either side lets any arrow
            // through.
            string family = spec.Role == ReadinessItemRole.Arrow ? facts.AmmoType : "";
            var candidates = PreparationSelector.Candidates(
                items, spec.Role,
                i => (family.Length == 0 || i.AmmoType.Length == 0 || i.AmmoType == family)
                     && i.Value > worn,
                policy.Budget.MaxCandidates * 2);
            if (candidates.Count == 0)
            {
                step.State = StarterKitStepState.NoCandidate;
                step.Reason = "no " + spec.Role + " in the game data";
                return;
            }
            // Each candidate is judged with the same GoalFor the named-item path uses. A null
            // choice is reported as no reachable candidate.
            PreparationChoice choice = PreparationSelector.Best(
                candidates, c => StarterKitPlanner.GoalFor(spec, c.Id, step.HeldNow, step.Delta),
                recipes, snapshot, policy.Budget);
            if (choice == null)
            {
                step.State = StarterKitStepState.NoCandidate;
                step.Reason = "no " + spec.Role + " the chain can reach within the starter budget";
                return;
            }
            // The chosen id replaces the empty item, so the machine's start counts and messages
            // name a real item.
            step.Item = choice.Item.Id;
            StarterKitPlanner.Classify(step, choice.Analysis, choice.Goal);
        }

        private static void Classify(StarterKitStep step, PlanAnalysis analysis, ProgressionGoal goal)
        {
            // Hunt, Scout and Station needs are joined in that order and cut to eight. The
            // machine's OutsideNeeds is gathered from these lists.
            step.Missing = analysis.Hunt.Concat(analysis.Scout).Concat(analysis.Stations)
                .Take(8).ToList();
            // Any class other than the four handled ones becomes Blocked, using the analysis
            // reason when it has one.
            switch (analysis.Class)
            {
                case PreparationClass.Executable:
                    step.State = StarterKitStepState.Make;
                    step.Reason = "make " + step.Item;
                    break;
                case PreparationClass.NeedsHunt:
                    step.State = StarterKitStepState.Hunt;
                    step.Reason = step.Item + " needs a hunt: " + Describe(analysis.Hunt);
                    break;
                case PreparationClass.NeedsStation:
                    step.State = StarterKitStepState.Station;
                    step.Reason = step.Item + " needs a station: " + Describe(analysis.Stations);
                    break;
                case PreparationClass.NeedsScout:
                    step.State = StarterKitStepState.Scout;
                    step.Reason = step.Item + " needs a place that is not known: " + Describe(analysis.Scout);
                    break;
                default:
                    step.State = StarterKitStepState.Blocked;
                    step.Reason = analysis.Reason.Length > 0
                        ? analysis.Reason
                        : "the chain cannot reach " + step.Item;
                    break;
            }
            // A goal is built for every classified state, but the machine starts it only for Make
            // steps. Order carries the slot number, and Amount is at least 1.
            step.Goal = new PreparationGoal
            {
                Kind = PreparationKind.Chain,
                Need = StarterKitPlanner.NeedOf(step.Spec.Role),
                Severity = ReadinessSeverity.Mandatory,
                Order = (byte)step.Spec.Slot,
                Goal = goal,
                Item = step.Item,
                Amount = Math.Max(1, step.Delta),
                Class = analysis.Class,
                PlanStatus = analysis.Plan.Status,
                Missing = step.Missing,
                Reason = step.Reason
            };
        }

        /// <summary>
        /// All four armour roles share ArmorPieces. Shield and Other get None.
        /// </summary>
        private static ReadinessNeed NeedOf(ReadinessItemRole role)
        {
            switch (role)
            {
                case ReadinessItemRole.Weapon: return ReadinessNeed.Weapon;
                case ReadinessItemRole.Bow: return ReadinessNeed.Bow;
                case ReadinessItemRole.Arrow: return ReadinessNeed.Ammo;
                case ReadinessItemRole.Food: return ReadinessNeed.FoodStock;
                case ReadinessItemRole.Chest:
                case ReadinessItemRole.Legs:
                case ReadinessItemRole.Helmet:
                case ReadinessItemRole.Cape:
                    return ReadinessNeed.ArmorPieces;
                default: return ReadinessNeed.None;
            }
        }

        /// <summary>
        /// Example: an entry with amount 3 and no origins reads as its item followed by " x3". An
        /// amount of 1 shows no count, and the origins text is added in brackets when present.
        /// </summary>
        private static string Describe(IEnumerable<ReadinessMissing> missing)
            => string.Join(", ", missing.Select(m => m.Item
                + (m.Amount > 1 ? " x" + m.Amount.ToString(CultureInfo.InvariantCulture) : "")
                + (m.Origins.Length > 0 ? " (" + m.Origins + ")" : "")));
    }
}
