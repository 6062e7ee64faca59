/*
 * Builds a preparation plan from a readiness verdict by walking its gaps in priority order and
 * turning each into goals such as eat, rest, repair, deposit, ask, wait or a crafting chain. Every
 * builder writes into the one shared PreparationPlan and first checks the goals already there, so
 * later gaps merge into or are skipped by goals made for earlier ones. Craftable needs go through
 * PreparationSelector, which ranks catalog candidates against the progression snapshot and budget,
 * and AddChain turns the chosen candidate into a Chain goal. After the walk, Plan may add one
 * Equip goal, trims to the goal limit and sorts goals by their order constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Turns a ReadinessVerdict into ordered preparation goals.
    /// Does not execute. Does not read Unity. Does not mutate pack or chest.
    /// Only item/recipe catalogs and facts already supplied by callers.
    /// </summary>
    public static class PreparationPlanner
    {
        /// <summary>
        /// Order constants set the final execution sequence: eating and resting come first, then
        /// repairs, the obtain chains, equipping, depositing, asking, and waiting last.
        /// </summary>
        const int OEat = 0, ORest = 10, ORepair = 20, OAmmo = 30, OBow = 31, OArmor = 32;
        const int OWeapon = 33, OFood = 34, OTool = 35, OPotion = 36, OEquip = 50;
        const int ODeposit = 60, OAsk = 70, OWaitDay = 80, OWaitWeather = 81;

        /// <summary>
        /// Null items, recipes or budget are tolerated; a missing catalog only adds a note in the
        /// builders that need it.
        /// </summary>
        public static PreparationPlan Plan(ReadinessVerdict verdict, ReadinessFacts facts,
            IReadinessItemCatalog items, IRecipeCatalog recipes, ProgressionSnapshot snapshot,
            PreparationBudget budget = null)
        {
            if (verdict == null) throw new ArgumentNullException("verdict");
            if (facts == null) throw new ArgumentNullException("facts");
            // A null budget falls back to a default PreparationBudget, so the budget fields read
            // below are always available.
            budget = budget ?? new PreparationBudget();
            // A missing snapshot means an empty chain. Say so explicitly.
            snapshot = snapshot ?? new ProgressionSnapshot { ContainersObserved = false };

            var plan = new PreparationPlan();
            // Set only when a builder reports the gap as handled; it gates the closing Equip goal.
            var prepared = false;
            // Records whether any handled gap was mandatory, which raises the Equip goal to
            // Mandatory severity.
            var anyMandatory = false;

            // Walk the gaps by Priority, then by Need.
            foreach (var gap in verdict.Gaps.OrderBy(g => g.Priority).ThenBy(g => g.Need))
            {
                // Only the bow, weapon and armor branches set this, and their builders return true
                // when usable gear is already in the pack.
                var handled = false;

                // Checked before each gap, so once the limit is hit the remaining gaps are neither
                // planned nor listed as unfixable.
                if (plan.Goals.Count >= budget.MaxGoals)
                {
                    plan.Notes.Add("goal limit " + budget.MaxGoals + " reached");
                    break;
                }

                switch (gap.Need)
                {
                    case ReadinessNeed.Health:
                        // Eating is added only when the gap asks for it, while a Rest goal is
                        // added for every health gap.
                        if (gap.Remedy == ReadinessRemedy.Eat) AddEat(plan, gap, 1, "heal with food");
                        AddRest(plan, gap);
                        break;
                    case ReadinessNeed.Stamina:
                        AddRest(plan, gap);
                        break;
                    case ReadinessNeed.MaxHealth:
                    case ReadinessNeed.MaxStamina:
                    case ReadinessNeed.FoodActive:
                        // For FoodActive the amount is the shortfall rounded up with a negative
                        // Have read as 0: Want 3, Have 1 gives 2 units; other needs eat 1.
                        if (gap.Remedy == ReadinessRemedy.Eat)
                            AddEat(plan, gap, gap.Need == ReadinessNeed.FoodActive
                                ? Math.Max(1, (int)Math.Ceiling(gap.Want - Math.Max(0, gap.Have)))
                                : 1, "eat to activate the food bonus");
                        else if (gap.Remedy == ReadinessRemedy.Obtain)
                            ObtainFood(plan, gap, facts, items, recipes, snapshot, budget, FoodToObtain(verdict));
                        break;
                    case ReadinessNeed.FoodStock:
                    case ReadinessNeed.FoodBurn:
                        // Every food gap shares one total worked out from the whole verdict, so
                        // the first food chain is sized for all of them.
                        ObtainFood(plan, gap, facts, items, recipes, snapshot, budget, FoodToObtain(verdict));
                        break;
                    case ReadinessNeed.Repair:
                        AddSimple(plan, PreparationKind.Repair, gap, ORepair, "repair worn gear");
                        break;
                    case ReadinessNeed.ToolDurability:
                        // One step after ORepair, so tool repairs sort just after gear repairs.
                        AddSimple(plan, PreparationKind.Repair, gap, ORepair + 1,
                            "repair the " + gap.Item + " tool");
                        break;
                    case ReadinessNeed.Ammo:
                        ObtainAmmo(plan, gap, facts, items, recipes, snapshot, budget);
                        break;
                    case ReadinessNeed.Bow:
                        handled = ObtainBest(plan, gap, facts, ReadinessItemRole.Bow,
                            items, recipes, snapshot, budget, OBow, 0f, null);
                        break;
                    case ReadinessNeed.Armor:
                    case ReadinessNeed.ArmorPieces:
                        // An Ask remedy means no crafting route is tried at all; the player is
                        // asked instead.
                        if (gap.Remedy == ReadinessRemedy.Ask)
                            AddSimple(plan, PreparationKind.Ask, gap, OAsk,
                                "too strong for the gear open now: only the player can settle this");
                        else
                            handled = ObtainArmor(plan, verdict, gap, facts, items, recipes, snapshot, budget);
                        break;
                    case ReadinessNeed.Weapon:
                        handled = ObtainBest(plan, gap, facts, ReadinessItemRole.Weapon,
                            items, recipes, snapshot, budget, OWeapon,
                            ReadinessTiers.WeaponDamageFloor((int)Math.Round(gap.Want)), null);
                        break;
                    case ReadinessNeed.Tool:
                        ObtainTool(plan, gap, recipes, snapshot, budget);
                        break;
                    case ReadinessNeed.HealingPotion:
                        ObtainPotion(plan, gap, items, recipes, snapshot, budget);
                        break;
                    case ReadinessNeed.FreeSlots:
                    case ReadinessNeed.Weight:
                        AddSimple(plan, PreparationKind.Deposit, gap, ODeposit,
                            gap.Need == ReadinessNeed.FreeSlots ? "make room in the pack" : "unload the extra weight");
                        break;
                    case ReadinessNeed.Home:
                    case ReadinessNeed.HomeChest:
                    case ReadinessNeed.RepeatedDeath:
                    case ReadinessNeed.Permission:
                        AddSimple(plan, PreparationKind.Ask, gap, OAsk, "only the player can settle this");
                        break;
                    case ReadinessNeed.Daylight:
                        // Daylight waits default to 1500 seconds when the gap gives no duration;
                        // weather and cold default to 600.
                        AddWait(plan, gap, PreparationKind.WaitDaylight, OWaitDay, 1500f);
                        break;
                    case ReadinessNeed.Weather:
                    case ReadinessNeed.Cold:
                        AddWait(plan, gap, PreparationKind.WaitWeather, OWaitWeather, 600f);
                        break;
                }

                // A gap counts as handled only when a builder returned true, and a queued Chain
                // goal alone does not count.
                if (handled)
                {
                    prepared = true;
                    if (gap.Mandatory) anyMandatory = true;
                }

                // A mandatory gap is unfixable when no goal with a matching need exists and it was
                // not handled; Danger, Knowledge and Alive are left out even though no case here
                // plans for them.
                if (gap.Mandatory && !Covered(plan, gap) && !handled
                    && gap.Need != ReadinessNeed.Danger && gap.Need != ReadinessNeed.Knowledge
                    && gap.Need != ReadinessNeed.Alive)
                {
                    plan.Unfixable.Add(gap);
                }
            }

            if (prepared)
            {
                // One Equip goal puts on items found in the pack, and it is skipped when the limit
                // is already full.
                if (!plan.Goals.Any(g => g.Kind == PreparationKind.Equip) && plan.Goals.Count < budget.MaxGoals)
                    plan.Goals.Add(new PreparationGoal
                    {
                        Kind = PreparationKind.Equip, Need = ReadinessNeed.Armor,
                        Severity = anyMandatory ? ReadinessSeverity.Mandatory : ReadinessSeverity.Useful,
                        Order = OEquip, Reason = "wear and wield what was made"
                    });
            }

            // A single gap can add several goals, for example Eat plus Rest or one chain per armor
            // slot, so the count can pass the limit even with the check at the loop head.
            if (plan.Goals.Count > budget.MaxGoals)
            {
                // Keeps goals flagged Mandatory first, then the lowest order values, up to the
                // limit; a HashSet keeps each survivor by reference.
                var keep = new HashSet<PreparationGoal>(plan.Goals.OrderByDescending(g => g.Mandatory)
                    .ThenBy(g => g.Order).Take(budget.MaxGoals));
                plan.Goals.RemoveAll(g => !keep.Contains(g));
                plan.Notes.Add("goal limit " + budget.MaxGoals + " reached");
            }

            // Sorts by order value and breaks ties by insertion index, so goals with equal order
            // keep the sequence in which the gaps produced them.
            var ordered = plan.Goals.Select((g, i) => new { g, i })
                .OrderBy(x => x.g.Order).ThenBy(x => x.i).Select(x => x.g).ToList();
            // The sorted goals are written back into the same list instead of a new one.
            plan.Goals.Clear();
            plan.Goals.AddRange(ordered);
            return plan;
        }

        // ---------- coverage & mapping ----------

        static bool Covered(PreparationPlan plan, ReadinessGap gap)
        {
            // Coverage uses need families rather than exact needs, so an ArmorPieces gap counts as
            // covered by a chain queued for Armor.
            return plan.Goals.Any(g => NeedsMatch(g.Need, gap.Need));
        }

        /// <summary>
        /// Needs that a food chain or eating can settle.
        /// </summary>
        static bool IsFood(ReadinessNeed n)
        {
            return n == ReadinessNeed.FoodActive || n == ReadinessNeed.FoodStock
                || n == ReadinessNeed.FoodBurn || n == ReadinessNeed.MaxHealth || n == ReadinessNeed.MaxStamina;
        }

        /// <summary>
        /// Groups needs into families: the two armor needs, the food needs, health with stamina,
        /// and gear repair with tool durability. Any other need matches only itself.
        /// </summary>
        internal static bool NeedsMatch(ReadinessNeed a, ReadinessNeed b)
        {
            if (a == b) return true;
            if ((a == ReadinessNeed.Armor || a == ReadinessNeed.ArmorPieces)
                && (b == ReadinessNeed.Armor || b == ReadinessNeed.ArmorPieces)) return true;
            if (IsFood(a) && IsFood(b)) return true;
            if ((a == ReadinessNeed.Health || a == ReadinessNeed.Stamina)
                && (b == ReadinessNeed.Health || b == ReadinessNeed.Stamina)) return true;
            if ((a == ReadinessNeed.Repair || a == ReadinessNeed.ToolDurability)
                && (b == ReadinessNeed.Repair || b == ReadinessNeed.ToolDurability)) return true;
            return false;
        }

        /// <summary>
        /// Adds FoodStock shortfalls and FoodActive shortfalls, with negative Have read as 0. Stock
        /// want 3 have 1 plus active want 2 have -1 gives 4. With no shortfall the total is 2 when
        /// some FoodBurn gap asks to obtain, otherwise 1. The result is clamped to 1..100000.
        /// </summary>
        static int FoodToObtain(ReadinessVerdict verdict)
        {
            double total = 0; var anyBurn = false;
            foreach (var g in verdict.Gaps)
            {
                // Only gaps whose remedy is Obtain count toward the amount to fetch.
                if (g.Remedy != ReadinessRemedy.Obtain) continue;
                if (g.Need == ReadinessNeed.FoodStock) total += Math.Max(0f, g.Want - g.Have);
                else if (g.Need == ReadinessNeed.FoodActive) total += Math.Max(0f, g.Want - Math.Max(0f, g.Have));
                else if (g.Need == ReadinessNeed.FoodBurn) anyBurn = true;
            }
            if (total <= 0) total = anyBurn ? 2 : 1;
            return (int)Math.Max(1, Math.Min(100000, Math.Ceiling(total)));
        }

        // ---------- goal builders ----------

        static void AddEat(PreparationPlan plan, ReadinessGap gap, int units, string reason)
        {
            // The plan keeps a single Eat goal; later eat requests raise its amount and severity
            // but leave its need and reason as the first gap set them.
            var existing = plan.Goals.FirstOrDefault(g => g.Kind == PreparationKind.Eat);
            if (existing != null)
            {
                existing.Amount = Math.Max(existing.Amount, units);
                if (gap.Severity > existing.Severity) existing.Severity = gap.Severity;
                return;
            }
            plan.Goals.Add(new PreparationGoal
            {
                Kind = PreparationKind.Eat, Need = gap.Need, Severity = gap.Severity,
                Order = OEat, Amount = Math.Max(1, units), Reason = reason
            });
        }

        static void AddRest(PreparationPlan plan, ReadinessGap gap)
        {
            // Only one Rest goal is kept, and a more severe gap raises its severity.
            var existing = plan.Goals.FirstOrDefault(g => g.Kind == PreparationKind.Rest);
            if (existing != null)
            {
                if (gap.Severity > existing.Severity) existing.Severity = gap.Severity;
                return;
            }
            plan.Goals.Add(new PreparationGoal
            {
                Kind = PreparationKind.Rest, Need = gap.Need, Severity = gap.Severity,
                Order = ORest, Reason = "rest in a safe place until the body is fit"
            });
        }

        static void AddSimple(PreparationPlan plan, PreparationKind kind, ReadinessGap gap, int order, string reason)
        {
            // Goals are deduplicated on kind, need and item together, so repairs of two different
            // tools stay separate goals.
            if (plan.Goals.FirstOrDefault(g => g.Kind == kind && g.Need == gap.Need && g.Item == gap.Item) != null) return;
            plan.Goals.Add(new PreparationGoal
            {
                Kind = kind, Need = gap.Need, Severity = gap.Severity, Order = order,
                Item = gap.Item,
                Amount = !float.IsNaN(gap.Want) ? (int)Math.Max(0, Math.Min(100000, Math.Ceiling(gap.Want))) : 0,
                Reason = reason
            });
        }

        static void AddWait(PreparationPlan plan, ReadinessGap gap, PreparationKind kind, int order, float cap)
        {
            // Only one wait of each kind is kept, and the first gap sets its duration and reason.
            if (plan.Goals.Any(g => g.Kind == kind)) return;
            // A zero, negative or NaN gap duration uses the cap; every wait is then limited to
            // 1500 seconds, so a 2000 second weather gap waits 1500.
            var seconds = gap.Seconds > 0 ? gap.Seconds : cap;
            plan.Goals.Add(new PreparationGoal
            {
                Kind = kind, Need = gap.Need, Severity = gap.Severity, Order = order,
                Seconds = Math.Min(seconds, 1500f), Reason = gap.Reason
            });
        }

        static void ObtainFood(PreparationPlan plan, ReadinessGap gap, ReadinessFacts facts,
            IReadinessItemCatalog items, IRecipeCatalog recipes, ProgressionSnapshot snapshot,
            PreparationBudget budget, int missing)
        {
            if (items == null || recipes == null)
            {
                plan.Notes.Add("no item/recipe catalog: cannot plan food");
                return;
            }
            // Only one food chain is planned; later food gaps return here and count as covered
            // through the food need family.
            if (plan.Goals.Any(g => g.Kind == PreparationKind.Chain && g.Need == ReadinessNeed.FoodStock)) return;

            // Twice the usual candidate count is fetched for food, ammo and the bow/weapon search,
            // against the single count used for armor slots and potions.
            var candidates = PreparationSelector.Candidates(items, ReadinessItemRole.Food, null, budget.MaxCandidates * 2);
            if (candidates.Count == 0) { plan.Notes.Add("no food items in the game data"); return; }

            var choice = PreparationSelector.Best(candidates,
                c => ProgressionGoal.ForItem(c.Id, HeldOf(facts, c.Id) + missing, ProgressionQuantityMode.TargetStock),
                recipes, snapshot, budget);
            if (choice == null) { plan.Notes.Add("no food the chain can reach within the budget"); return; }
            AddChain(plan, ReadinessNeed.FoodStock, gap.Severity, choice, OFood, "get " + choice.Item.Id + " food", missing);
        }

        static bool ObtainAmmo(PreparationPlan plan, ReadinessGap gap, ReadinessFacts facts,
            IReadinessItemCatalog items, IRecipeCatalog recipes, ProgressionSnapshot snapshot, PreparationBudget budget)
        {
            if (items == null || recipes == null)
            {
                plan.Notes.Add("no item/recipe catalog: cannot plan arrows");
                return false;
            }
            // The ammo family comes from the facts first and from the gap item otherwise;
            // candidates pass when no family is known, when they have none, or when the families
            // are equal.
            var family = facts.AmmoType.Length > 0 ? facts.AmmoType : gap.Item;
            // At least one arrow is always requested, even when Have already meets Want.
            var missing = Math.Max(1, (int)Math.Ceiling(gap.Want - gap.Have));
            var candidates = PreparationSelector.Candidates(items, ReadinessItemRole.Arrow,
                i => family.Length == 0 || i.AmmoType.Length == 0 || i.AmmoType == family, budget.MaxCandidates * 2);
            if (candidates.Count == 0) { plan.Notes.Add("no arrows in the game data"); return false; }

            var choice = PreparationSelector.Best(candidates,
                c => ProgressionGoal.ForItem(c.Id, HeldOf(facts, c.Id) + missing, ProgressionQuantityMode.TargetStock),
                recipes, snapshot, budget);
            if (choice == null) { plan.Notes.Add("no arrows the chain can reach within the budget"); return false; }
            AddChain(plan, ReadinessNeed.Ammo, gap.Severity, choice, OAmmo, "make " + choice.Item.Id + " for the bow", missing);
            return true;
        }

        /// <summary>
        /// Bow/weapon. If no item of the role improves on the one already in hand,
        /// the planner does not invent an upgrade: it says so. A better one already
        /// in the pack is noted instead of making another.
        /// </summary>
        static bool ObtainBest(PreparationPlan plan, ReadinessGap gap, ReadinessFacts facts,
            ReadinessItemRole role, IReadinessItemCatalog items, IRecipeCatalog recipes,
            ProgressionSnapshot snapshot, PreparationBudget budget, int order, float minValue,
            Func<ReadinessItemInfo, bool> filter)
        {
            if (items == null || recipes == null)
            {
                plan.Notes.Add("no item/recipe catalog: cannot plan " + role);
                return false;
            }
            // A chain already queued for the same need at the same order value stops the search
            // from running again.
            if (plan.Goals.Any(g => g.Kind == PreparationKind.Chain && g.Need == gap.Need && g.Order == order)) return false;

            // The value in hand counts only when a tier is set and the damage is finite; otherwise
            // it is 0, so any candidate with a positive value is an improvement.
            var inHand = role == ReadinessItemRole.Bow
                ? (facts.BowTier > 0 && facts.Finite(facts.BowDamage) ? facts.BowDamage : 0f)
                : (role == ReadinessItemRole.Weapon && facts.WeaponTier > 0 && facts.Finite(facts.WeaponDamage)
                    ? facts.WeaponDamage : 0f);
            var candidates = PreparationSelector.Candidates(items, role,
                i => (filter == null || filter(i)) && i.Value > inHand, budget.MaxCandidates * 2);
            if (candidates.Count == 0)
            {
                plan.Notes.Add("no better " + role + " in the game data than the one in hand");
                return false;
            }

            // Takes the first carried candidate that meets the floor, or else the highest-valued
            // carried one even when it is below the floor.
            var carried = candidates.FirstOrDefault(c => HeldOf(facts, c.Id) > 0 && c.Value >= minValue)
                          ?? candidates.Where(c => HeldOf(facts, c.Id) > 0).OrderByDescending(c => c.Value).FirstOrDefault();
            if (carried != null)
            {
                plan.Notes.Add(carried.Id + " is already in the pack: put it on instead of making another");
                return true; // the Equip goal puts on what is already held
            }

            // The item is crafted as one new unit, since copies already held were handled by the
            // carried check above.
            var choice = PreparationSelector.Best(candidates,
                c => ProgressionGoal.ForItem(c.Id, 1, ProgressionQuantityMode.Craft, countExisting: false),
                recipes, snapshot, budget, minValue);
            if (choice == null) { plan.Notes.Add("no " + role + " the chain can reach within the budget"); return false; }
            AddChain(plan, gap.Need, gap.Severity, choice, order, "make " + choice.Item.Id, 1);
            // Queuing a chain still returns false; the Chain goal marks the gap as covered, and
            // Equip is left to the items that are already carried.
            return false;
        }

        static bool ObtainArmor(PreparationPlan plan, ReadinessVerdict verdict, ReadinessGap gap, ReadinessFacts facts,
            IReadinessItemCatalog items, IRecipeCatalog recipes, ProgressionSnapshot snapshot, PreparationBudget budget)
        {
            if (items == null || recipes == null) { plan.Notes.Add("no item/recipe catalog: cannot plan armor"); return false; }
            // Once an armor chain exists, the second armor gap does not plan again; it counts as
            // covered through the armor need family.
            if (plan.Goals.Any(g => g.Kind == PreparationKind.Chain && g.Order == OArmor)) return false;
            // When an earlier armor gap already found a wearable piece in the pack, this gap also
            // reports handled without adding a second note.
            if (plan.Notes.Any(n => n.Contains("wear it instead"))) return true;

            // Floor from the verdict: how much armor value and how many pieces are still missing.
            var tierGap = verdict.First(ReadinessNeed.Armor);
            var countGap = verdict.First(ReadinessNeed.ArmorPieces);
            // The value shortfall and the piece count come from the verdict's Armor and
            // ArmorPieces gaps, so one pass can settle both.
            float floorByValue = tierGap == null ? 0 : Math.Max(0f, tierGap.Want - tierGap.Have);
            var wantPieces = countGap == null ? 0 : Math.Max(1, (int)Math.Ceiling(countGap.Want - countGap.Have));
            // The highest severity among the armor gaps is used for every armor chain, falling
            // back to this gap's own severity.
            var severity = verdict.Gaps.Where(g => g.Need == ReadinessNeed.Armor || g.Need == ReadinessNeed.ArmorPieces)
                .Select(g => g.Severity).DefaultIfEmpty(gap.Severity).Max();

            var roles = new[] { ReadinessItemRole.Chest, ReadinessItemRole.Legs, ReadinessItemRole.Helmet, ReadinessItemRole.Cape };
            // Empty slots come first, all four when slot data is known and otherwise only chest
            // and legs. With slot data, worn slots follow from weakest upward: chest 10 and helmet
            // 4 worn gives legs, cape, helmet, chest.
            var ordered = roles.Where(s => !facts.WornArmorBySlot.ContainsKey(s)
                    && (facts.ArmorSlotsKnown || s == ReadinessItemRole.Chest || s == ReadinessItemRole.Legs))
                .Concat(roles.Where(s => facts.ArmorSlotsKnown && facts.WornArmorBySlot.ContainsKey(s))
                    .OrderBy(s => facts.WornArmorBySlot[s])).ToList();

            var any = false; var pieces = 0;
            foreach (var slot in ordered)
            {
                // Stops once at least one piece is planned, the value shortfall is used up, and
                // the wanted piece count is reached; with no count gap the wanted count is 0.
                if (pieces > 0 && floorByValue <= 0 && pieces >= wantPieces) break;
                float worn; var haveWorn = facts.WornArmorBySlot.TryGetValue(slot, out worn) ? worn : 0f;
                // A candidate must beat what is worn in that slot, or beat 0 when the slot is
                // empty.
                var candidates = PreparationSelector.Candidates(items, slot, i => i.Value > haveWorn, budget.MaxCandidates);
                if (candidates.Count == 0) continue;

                var held = candidates.Where(c => HeldOf(facts, c.Id) > 0).OrderByDescending(c => c.Value).FirstOrDefault();
                if (held != null)
                {
                    plan.Notes.Add(held.Id + " is already in the pack: wear it instead of making another");
                    any = true; pieces++;
                    // A held piece still lowers the remaining value shortfall by its gain over the
                    // worn piece: floor 8, held 6 over worn 2, leaves 4.
                    floorByValue -= Math.Max(0f, held.Value - haveWorn);
                    continue;
                }
                var choice = PreparationSelector.Best(candidates,
                    c => ProgressionGoal.ForItem(c.Id, 1, ProgressionQuantityMode.Craft, countExisting: false),
                    recipes, snapshot, budget, 0f);
                if (choice == null) { plan.Notes.Add("no " + slot + " armor the chain can reach within the budget"); continue; }
                AddChain(plan, ReadinessNeed.Armor, severity, choice, OArmor, "make " + choice.Item.Id, 1);
                // Each crafted piece adds one to the count and lowers the shortfall the same way,
                // using the chosen item's value.
                pieces++; floorByValue -= Math.Max(0f, choice.Item.Value - haveWorn);
            }
            // Returns true only when a piece was found in the pack, as in ObtainBest; crafted
            // pieces are covered by their Chain goals.
            return any;
        }

        static void ObtainTool(PreparationPlan plan, ReadinessGap gap, IRecipeCatalog recipes,
            ProgressionSnapshot snapshot, PreparationBudget budget)
        {
            if (recipes == null) { plan.Notes.Add("no recipe catalog: cannot plan the tool"); return; }
            // The tool tier is Want rounded, never below 0; an invalid goal is dropped silently.
            var goal = ProgressionGoal.ForTool(gap.Item, (int)Math.Max(0, Math.Round(gap.Want)));
            if (!goal.Valid) return;
            ProgressionPlan p;
            // A planner exception drops the tool with no note and no goal, so a mandatory tool gap
            // falls to Unfixable.
            try { p = ProgressionPlanner.Plan(goal, snapshot, recipes, budget.ToPlannerBudget()); }
            catch (Exception) { return; }
            var analysis = PlanAnalyzer.Analyze(p, recipes, budget);
            // A satisfied plan means the chain already holds the tool, so only a note is added.
            if (p.Status == ProgressionStatus.Satisfied)
            {
                plan.Notes.Add("the chain already holds a " + gap.Item + " tool of that tier");
                return;
            }
            if (analysis.Class == PreparationClass.Blocked || analysis.Class == PreparationClass.OverBudget)
            {
                plan.Notes.Add("the " + gap.Item + " tool is out of the preparation budget: " + analysis.Reason);
                return;
            }
            // The tool goal is built directly rather than through AddChain, so it skips the
            // per-item duplicate check and always asks for one unit.
            plan.Goals.Add(new PreparationGoal
            {
                Kind = PreparationKind.Chain, Need = gap.Need, Severity = gap.Severity, Order = OTool,
                Goal = goal, Item = gap.Item, Amount = 1,
                Class = analysis.Class, PlanStatus = p.Status, Missing = AllMissing(analysis),
                Reason = "get a " + gap.Item + " tool of tier " + goal.ToolTier
            });
        }

        static void ObtainPotion(PreparationPlan plan, ReadinessGap gap, IReadinessItemCatalog items,
            IRecipeCatalog recipes, ProgressionSnapshot snapshot, PreparationBudget budget)
        {
            if (items == null || recipes == null) return;
            // Potions are requested as that many new units rather than a target stock, so potions
            // already held are not counted toward the amount.
            var missing = Math.Max(1, (int)Math.Ceiling(gap.Want - gap.Have));
            var cand = PreparationSelector.Candidates(items, ReadinessItemRole.HealthPotion, null, budget.MaxCandidates);
            var choice = cand.Count == 0 ? null
                : PreparationSelector.Best(cand,
                    c => ProgressionGoal.ForItem(c.Id, missing, ProgressionQuantityMode.NewUnits), recipes, snapshot, budget);
            if (choice == null)
            {
                plan.Notes.Add("no healing potion the chain can reach (brewing is not a covered conversion)");
                return;
            }
            AddChain(plan, gap.Need, gap.Severity, choice, OPotion, "make " + choice.Item.Id, missing);
        }

        static void AddChain(PreparationPlan plan, ReadinessNeed need, ReadinessSeverity severity,
            PreparationChoice choice, int order, string reason, int units)
        {
            // One chain per item id: a second gap that picks the same item does not add another
            // goal or raise the amount.
            if (plan.Goals.Any(g => g.Kind == PreparationKind.Chain && g.Item == choice.Item.Id)) return;
            plan.Goals.Add(new PreparationGoal
            {
                Kind = PreparationKind.Chain, Need = need, Severity = severity, Order = order,
                Goal = choice.Goal, Item = choice.Item.Id, Amount = Math.Max(1, units),
                Class = choice.Analysis.Class, PlanStatus = choice.Analysis.Plan.Status,
                Missing = AllMissing(choice.Analysis), Reason = reason
            });
        }

        /// <summary>
        /// Collects hunt, scout and station needs in that order and keeps the first 8, so stations
        /// are the first to be dropped.
        /// </summary>
        static List<ReadinessMissing> AllMissing(PlanAnalysis analysis)
        {
            var all = new List<ReadinessMissing>();
            all.AddRange(analysis.Hunt);
            all.AddRange(analysis.Scout);
            all.AddRange(analysis.Stations);
            return all.Take(8).ToList();
        }

        /// <summary>
        /// Items missing from the inventory and negative counts both read as 0.
        /// </summary>
        internal static int HeldOf(ReadinessFacts facts, string item)
        {
            int n; return facts.Inventory.TryGetValue(item, out n) ? Math.Max(0, n) : 0;
        }
    }
}
