/*
 * Plans one companion's next cooking, brewing or refuelling move around its home, using a verified
 * snapshot of facts, goals, stations, stock and an optional fuel plan. Plan runs a fixed chain of
 * gates and input checks and returns a bare result at the first failure. After that it assesses
 * stations, merges fuel through MergeFuel, and quotes each unmet goal at each matching station
 * with Quote, keeping the best by Rank. Goals are served in priority order and share one
 * remaining-stock table. The leading step then decides the overall status and need.
 */
using System;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Holds no fields; each call builds its own working dictionaries and lists from its arguments.
    /// </summary>
    public static class CookingHomesteadPlanner
    {
        /// <summary>
        /// Returns a result whose status and need explain either the first failing gate or the
        /// chosen next step; a null fuel plan means no fuel work and counts as fuel ready.
        /// </summary>
        public static CookingHomesteadResult Plan(
            CookingHomesteadPlanningRequest request,
            System.Collections.Generic.IReadOnlyList<CookingHomesteadGoal> goals,
            System.Collections.Generic.IReadOnlyList<CookingHomesteadStation> stations,
            System.Collections.Generic.IReadOnlyList<CookingHomesteadStock> stock,
            Core.Homestead.HomesteadFuelPlan fuel = null)
        {
            // Builds a result carrying only status and need, with no works, assessments,
            // allocations or fuel plan and a default next step.
            CookingHomesteadResult Stop(
                CookingHomesteadStatus status,
                CookingHomesteadNeed need)
            {
                return new CookingHomesteadResult(
                    status, need, null, null, null, default, null);
            }

            // Gate order matters: the first failure decides the reported need, so reordering these
            // checks changes what callers are told.
            if (request == null)
            {
                return Stop(CookingHomesteadStatus.Invalid, CookingHomesteadNeed.Observation);
            }

            if (!request.Enabled)
            {
                return Stop(CookingHomesteadStatus.Disabled, CookingHomesteadNeed.ModuleOff);
            }

            CookingHomesteadFacts actor = request.Actor;
            if (actor == null || !actor.SnapshotVerified)
            {
                return Stop(CookingHomesteadStatus.UnknownFacts, CookingHomesteadNeed.Observation);
            }

            // A running cooking, brewing or refuel executor, a held receipt, or a fuel plan still
            // recovering means earlier work holds custody; this is reported before any permission
            // or readiness check.
            if (Custody(actor) || fuel != null &&
                fuel.Reason == Homestead.HomesteadFuelPlanReason.PendingRecovery)
            {
                return Stop(
                    CookingHomesteadStatus.ExistingExecutorCustody,
                    CookingHomesteadNeed.ReceiptCustody);
            }

            // Autonomy is a flag bit in Rights; without it the remaining actor checks are not
            // reached.
            if ((actor.Rights & CampaignRights.Autonomy) == 0)
            {
                return Stop(CookingHomesteadStatus.Blocked, CookingHomesteadNeed.Permission);
            }
            if (!actor.CommanderPresent)
            {
                return Stop(CookingHomesteadStatus.Blocked, CookingHomesteadNeed.Commander);
            }
            if (!actor.BodyReady)
            {
                return Stop(CookingHomesteadStatus.Blocked, CookingHomesteadNeed.Body);
            }
            if (!actor.Safe)
            {
                return Stop(CookingHomesteadStatus.Blocked, CookingHomesteadNeed.Safety);
            }
            if (!actor.CanMutate)
            {
                return Stop(CookingHomesteadStatus.Blocked, CookingHomesteadNeed.Inventory);
            }

            if (!request.Home.Known)
            {
                return Stop(CookingHomesteadStatus.UnknownFacts, CookingHomesteadNeed.Base);
            }
            // A known position and a complete inventory are both needed before distances and stock
            // counts can be used.
            if (!request.ActorPosition.Known || !request.InventoryComplete)
            {
                return Stop(
                    CookingHomesteadStatus.UnknownFacts,
                    CookingHomesteadNeed.Inventory);
            }

            // The request and actor must name the same non-zero world and the same NPC, Now must
            // be finite and non-negative, radius in (0, 128], cook units 1 to 64, brew batches 1
            // to 1000, and the lists present with at most 32 goals, 64 stations and 256 stock
            // rows.
            if (request.World == 0L || !CookingRules.Id(request.NpcId) ||
                actor.World != request.World || actor.NpcId != request.NpcId ||
                !CookingRules.Finite(request.Now) || request.Now < 0d ||
                !CookingRules.Finite(request.HomeRadius) ||
                request.HomeRadius <= 0f || request.HomeRadius > 128f ||
                request.CookUnitsPerOrder < 1 || request.CookUnitsPerOrder > 64 ||
                request.BrewBatchesPerOrder < 1 || request.BrewBatchesPerOrder > 1000 ||
                goals == null || stations == null || stock == null ||
                goals.Count > 32 || stations.Count > 64 || stock.Count > 256)
            {
                return Stop(CookingHomesteadStatus.Invalid, CookingHomesteadNeed.Observation);
            }

            // Distance returns infinity when either point is unknown, so a non-finite result here
            // is reported as missing facts rather than as out of range.
            float actorDistance = Distance(request.Home, request.ActorPosition);
            if (!CookingRules.Finite(actorDistance))
            {
                return Stop(CookingHomesteadStatus.UnknownFacts, CookingHomesteadNeed.Observation);
            }
            // Outside the home radius the only step offered is ReturnHome toward the home point;
            // goals and stations are not examined.
            if (actorDistance > request.HomeRadius)
            {
                return new CookingHomesteadResult(
                    CookingHomesteadStatus.NeedsPreparation,
                    CookingHomesteadNeed.OutsideHome,
                    null,
                    null,
                    null,
                    new CookingHomesteadStep(
                        CookingHomesteadAction.ReturnHome,
                        "",
                        "",
                        "",
                        0,
                        request.Home),
                    null);
            }

            // Stock rows are keyed by prefab with ordinal comparison; a duplicate prefab, a Held
            // below zero or above 1,000,000, or Reserved above Held rejects the whole request
            // instead of merging rows.
            var quantities = new System.Collections.Generic.Dictionary<string, CookingHomesteadStock>(
                StringComparer.Ordinal);
            foreach (CookingHomesteadStock item in stock)
            {
                if (!CookingRules.Id(item.Prefab) || item.Held < 0 || item.Held > 1000000 ||
                    item.Reserved < 0 || item.Reserved > item.Held ||
                    quantities.ContainsKey(item.Prefab))
                {
                    return Stop(
                        CookingHomesteadStatus.Invalid,
                        CookingHomesteadNeed.Inventory);
                }
                quantities.Add(item.Prefab, item);
            }

            // Goal ids and goal outputs must both be unique, so two goals never compete for the
            // same product; Kind must be Cook or Brew.
            var goalIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            var outputs = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (CookingHomesteadGoal goal in goals)
            {
                if (!CookingRules.Id(goal.Id) || !CookingRules.Id(goal.Output) ||
                    goal.Target < 1 || goal.Target > 1000 ||
                    goal.Priority < 0 || goal.Priority > 255 ||
                    goal.Kind != CookingHomesteadKind.Cook &&
                    goal.Kind != CookingHomesteadKind.Brew ||
                    !goalIds.Add(goal.Id) || !outputs.Add(goal.Output))
                {
                    return Stop(
                        CookingHomesteadStatus.Invalid,
                        CookingHomesteadNeed.Observation);
                }
            }

            // Each station key may appear once; Assess scores each station against home and Now
            // before any goal looks at it.
            var stationKeys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            var assessments = new System.Collections.Generic.List<CookingHomesteadStationAssessment>();
            foreach (CookingHomesteadStation station in stations)
            {
                if (station == null || !StorageBudget.Key(station.Key) ||
                    !CookingRules.Id(station.Prefab) || !stationKeys.Add(station.Key))
                {
                    return Stop(
                        CookingHomesteadStatus.Invalid,
                        CookingHomesteadNeed.Observation);
                }
                assessments.Add(Assess(request, station));
            }
            // Sorting by key gives a stable assessment order in the result; goal matching later
            // finds assessments by key, not by position.
            assessments.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

            // remaining starts as each prefab's Available count and is debited first by refuels
            // and then by each startable goal; allocated records the same debits per item for the
            // result.
            var remaining = new System.Collections.Generic.Dictionary<string, int>(
                quantities.ToDictionary(p => p.Key, p => p.Value.Available),
                StringComparer.Ordinal);
            var allocated = new System.Collections.Generic.Dictionary<string, int>(
                StringComparer.Ordinal);
            var prerequisites = new System.Collections.Generic.List<CookingHomesteadStep>();
            // Fuel is merged first, so refuel units leave remaining before any goal quotes, and
            // fuel steps sit at the head of prerequisites, where they win when next is picked.
            CookingHomesteadNeed fuelNeed = MergeFuel(
                request,
                fuel,
                quantities,
                remaining,
                allocated,
                prerequisites);
            // A pending-recovery fuel plan maps to custody; any other fuel failure, such as a
            // mismatched plan or changed fuel counts, stops as unknown facts with that need.
            if (fuelNeed != CookingHomesteadNeed.None)
            {
                return Stop(
                    fuelNeed == CookingHomesteadNeed.ReceiptCustody
                        ? CookingHomesteadStatus.ExistingExecutorCustody
                        : CookingHomesteadStatus.UnknownFacts,
                    fuelNeed);
            }

            var works = new System.Collections.Generic.List<CookingHomesteadWork>();
            // The lowest Priority value is served first, with ties broken by ordinal Id; because
            // remaining is shared, this order decides which goal gets scarce input.
            foreach (CookingHomesteadGoal goal in goals.OrderBy(g => g.Priority)
                .ThenBy(g => g.Id, StringComparer.Ordinal))
            {
                // measured is the output already on hand; a goal at or above Target gets a
                // finished work with no steps.
                int measured = Available(quantities, goal.Output);
                if (measured >= goal.Target)
                {
                    works.Add(new CookingHomesteadWork(
                        goal, measured, CookingHomesteadNeed.None, "", "", "", 0, 0, 0, 0,
                        default, CookingReason.None, BrewingReason.None, null, 0));
                    continue;
                }

                // A goal whose capability is switched off still gets a work entry marked
                // Permission, so every goal appears in the result.
                bool capabilityEnabled = goal.Kind == CookingHomesteadKind.Cook
                    ? actor.CookingEnabled
                    : actor.BrewingEnabled;
                if (!capabilityEnabled)
                {
                    works.Add(new CookingHomesteadWork(
                        goal, measured, CookingHomesteadNeed.Permission, "", "", "", 0, 0, 0, 0,
                        default, CookingReason.None, BrewingReason.None, null, 0));
                    continue;
                }

                CookingHomesteadWork best = null;
                float bestDistance = float.PositiveInfinity;
                // Every station of the goal's kind is quoted except those assessed as outside
                // home; stations that need observation still yield an ObserveStation candidate.
                foreach (CookingHomesteadStation station in stations)
                {
                    if (station.Kind != goal.Kind)
                    {
                        continue;
                    }
                    CookingHomesteadStationAssessment assessment = assessments.First(
                        a => a.Key == station.Key);
                    if (assessment.Need == CookingHomesteadNeed.OutsideHome)
                    {
                        continue;
                    }
                    // Quote reads input through remaining, which already excludes fuel and earlier
                    // goals' allocations, and reads the full Held count for the work's measured
                    // input figure.
                    CookingHomesteadWork candidate = Quote(
                        request,
                        goal,
                        measured,
                        station,
                        assessment,
                        id => Remaining(remaining, id),
                        id => Held(quantities, id));
                    float candidateDistance = assessment.DistanceFromHome;
                    // The best candidate has the lowest Rank, then the smallest
                    // MissingInputForOrder, then is nearest to home, then has the lowest ordinal
                    // station key. For example, two startable stations missing no input at
                    // distances 4 and 9 pick the one at 4.
                    if (best == null || Rank(candidate) < Rank(best) ||
                        Rank(candidate) == Rank(best) &&
                        (candidate.MissingInputForOrder < best.MissingInputForOrder ||
                            candidate.MissingInputForOrder == best.MissingInputForOrder &&
                            (candidateDistance < bestDistance ||
                            candidateDistance == bestDistance &&
                            string.CompareOrdinal(candidate.StationKey, best.StationKey) < 0)))
                    {
                        best = candidate;
                        bestDistance = candidateDistance;
                    }
                }

                // No candidate means no in-home station of this kind; whether the station scan was
                // complete decides between reporting a missing station and a coverage gap.
                if (best == null)
                {
                    best = new CookingHomesteadWork(
                        goal,
                        measured,
                        request.StationScanComplete
                            ? CookingHomesteadNeed.Station
                            : CookingHomesteadNeed.StationCoverage,
                        "", "", "", 0, 0, 0, 0,
                        default, CookingReason.None, BrewingReason.None, null, 0);
                }
                works.Add(best);
                // Only a startable work reserves input: its RequiredInputForOrder is debited from
                // remaining and added to allocated, so later goals see less.
                if (best.CanBeginNow)
                {
                    remaining[best.Input] = Remaining(remaining, best.Input) -
                        best.RequiredInputForOrder;
                    allocated.TryGetValue(best.Input, out int already);
                    allocated[best.Input] = already + best.RequiredInputForOrder;
                }
            }

            // Allocations are emitted in ordinal item order.
            var allocations = allocated.OrderBy(a => a.Key, StringComparer.Ordinal)
                .Select(a => new CookingHomesteadAllocation(a.Key, a.Value)).ToList();
            // The first fuel step leads when there is one; otherwise the first startable work's
            // first step is used, or failing that the first work with any step. Because works are
            // in priority order, "first" means highest priority.
            CookingHomesteadStep next = prerequisites.FirstOrDefault();
            if (next.Action == CookingHomesteadAction.None)
            {
                CookingHomesteadWork ready = works.FirstOrDefault(w => w.CanBeginNow);
                if (ready != null)
                {
                    next = ready.Steps[0];
                }
                else
                {
                    CookingHomesteadWork fallback = works.FirstOrDefault(w => w.Steps.Count > 0);
                    if (fallback != null)
                    {
                        next = fallback.Steps[0];
                    }
                }
            }

            // Fuel counts as ready when it is absent or disabled, or when every entry is satisfied
            // or only waiting until due.
            bool fuelReady = fuel == null ||
                fuel.Reason == Homestead.HomesteadFuelPlanReason.Disabled ||
                fuel.Entries.All(e =>
                    e.Kind == Homestead.HomesteadFuelStepKind.Satisfied ||
                    e.Kind == Homestead.HomesteadFuelStepKind.WaitDue);
            // Complete needs every goal's output met and fuel ready. Otherwise a Begin or
            // RefuelNow step means Ready, any other action means preparation is needed, and no
            // action means Blocked. With no goals and no fuel work the result is Complete.
            CookingHomesteadStatus status = works.All(w => w.MissingOutput == 0) && fuelReady
                ? CookingHomesteadStatus.Complete
                : next.Action == CookingHomesteadAction.BeginCook ||
                      next.Action == CookingHomesteadAction.BeginBrew ||
                      next.Action == CookingHomesteadAction.RefuelNow
                    ? CookingHomesteadStatus.Ready
                    : next.Action != CookingHomesteadAction.None
                        ? CookingHomesteadStatus.NeedsPreparation
                        : CookingHomesteadStatus.Blocked;
            // The reported need follows the next step: a goal step reports that goal's work need.
            // A step without a goal reports the first unmet goal's need when fuel is ready, and
            // otherwise FuelNeed's reading of the first unsettled fuel entry.
            CookingHomesteadNeed need = status == CookingHomesteadStatus.Complete ||
                status == CookingHomesteadStatus.Ready
                    ? CookingHomesteadNeed.None
                    : next.GoalId.Length > 0
                        ? works.First(w => w.Goal.Id == next.GoalId).Need
                        : fuelReady
                            ? works.FirstOrDefault(w => w.MissingOutput > 0)?.Need ??
                                CookingHomesteadNeed.None
                            : FuelNeed(fuel);
            return new CookingHomesteadResult(
                status, need, works, assessments, allocations, next, fuel);
        }

        /// <summary>
        /// Prefabs with no stock row count as zero available.
        /// </summary>
        private static int Available(
            System.Collections.Generic.Dictionary<string, CookingHomesteadStock> quantities,
            string id)
        {
            return quantities.TryGetValue(id, out CookingHomesteadStock item) ? item.Available : 0;
        }

        /// <summary>
        /// Prefabs with no stock row count as zero held.
        /// </summary>
        private static int Held(
            System.Collections.Generic.Dictionary<string, CookingHomesteadStock> quantities,
            string id)
        {
            return quantities.TryGetValue(id, out CookingHomesteadStock item) ? item.Held : 0;
        }

        /// <summary>
        /// Items never entered in remaining count as zero left.
        /// </summary>
        private static int Remaining(
            System.Collections.Generic.Dictionary<string, int> remaining,
            string id)
        {
            return remaining.TryGetValue(id, out int left) ? left : 0;
        }

        /// <summary>
        /// True when any cooking, brewing or refuel executor is active, or any receipt for them is
        /// still held.
        /// </summary>
        private static bool Custody(CookingHomesteadFacts f)
        {
            return f.CookingActive || f.BrewingActive || f.RefuelActive ||
                f.CookingReceiptHeld || f.BrewingReceiptHeld || f.RefuelReceiptHeld;
        }

        /// <summary>
        /// Unknown endpoints yield positive infinity, which callers test with CookingRules.Finite
        /// and treat as unknown rather than far.
        /// </summary>
        private static float Distance(CampaignPoint a, CampaignPoint b)
        {
            return a.Known && b.Known
                ? HaulPoint.Distance(
                    new HaulPoint(a.X, a.Y, a.Z),
                    new HaulPoint(b.X, b.Y, b.Z))
                : float.PositiveInfinity;
        }

        /// <summary>
        /// Scope, known position, finite distance and a fresh observation are checked before the
        /// radius, so a stale station needs observation even if it lies outside home. Freshness
        /// allows at most 30 in Now's units: with Now 100, ObservedAt 65 is stale and 75 is fresh.
        /// An ObservedAt after Now is rejected.
        /// </summary>
        private static CookingHomesteadStationAssessment Assess(
            CookingHomesteadPlanningRequest request,
            CookingHomesteadStation station)
        {
            float distance = Distance(request.Home, station.Position);
            bool scoped = station.World == request.World &&
                station.NpcId == request.NpcId;
            CookingHomesteadNeed need;
            if (!scoped || !station.Position.Known || !CookingRules.Finite(distance) ||
                !CookingRules.Finite(station.ObservedAt) || station.ObservedAt < 0d ||
                station.ObservedAt > request.Now ||
                request.Now - station.ObservedAt > 30d)
            {
                need = CookingHomesteadNeed.Observation;
            }
            else if (distance > request.HomeRadius)
            {
                need = CookingHomesteadNeed.OutsideHome;
            }
            else if (!station.Loaded || !station.CatalogComplete)
            {
                need = CookingHomesteadNeed.Observation;
            }
            else
            {
                need = CookingHomesteadNeed.None;
            }
            return new CookingHomesteadStationAssessment(station, need, distance);
        }

        /// <summary>
        /// The ranks are 0 for startable, 1 for having steps to take, 2 for blocked with no steps,
        /// and 3 for blocked for lack of a recipe, so a recipe gap is the last resort.
        /// </summary>
        private static int Rank(CookingHomesteadWork work)
        {
            return work.CanBeginNow ? 0 : work.Steps.Count > 0 ? 1 :
                work.Need == CookingHomesteadNeed.Recipe ? 3 : 2;
        }

        /// <summary>
        /// Builds one goal's work at one station in stages: choose the recipe and order size, gate
        /// the station, collect prerequisite steps, then confirm with CookingHomesteadAdmission.
        /// Begin, service and Publish steps are added only when every check leaves need at None.
        /// </summary>
        private static CookingHomesteadWork Quote(
            CookingHomesteadPlanningRequest request,
            CookingHomesteadGoal goal,
            int measured,
            CookingHomesteadStation station,
            CookingHomesteadStationAssessment assessment,
            System.Func<string, int> available,
            System.Func<string, int> measuredInput)
        {
            // A station not assessed clean only yields an ObserveStation step, so it ranks 1 and
            // can still send the companion to look again.
            if (assessment.Need != CookingHomesteadNeed.None)
            {
                return new CookingHomesteadWork(
                    goal, measured, assessment.Need, station.Key, station.Prefab, "", 0, 0, 0, 0,
                    default, CookingReason.None, BrewingReason.None,
                    new[] { new CookingHomesteadStep(
                        CookingHomesteadAction.ObserveStation, goal.Id, station.Key, "", 0,
                        station.Position) }, 0);
            }

            CookingFacts cooking = null;
            BrewingObservation brewing = null;
            BrewingSpec recipe = null;
            string input;
            int yield;
            double seconds;
            int unitsForOrder;
            int includedBatches;
            int requiredForOrder;
            if (goal.Kind == CookingHomesteadKind.Cook)
            {
                cooking = station.CookingObservation();
                CookingSpec spec = cooking?.Spec;
                // Cooking is limited to the two named cooking station prefabs, with a spec that
                // uses no fuel and lists this output; anything else is a recipe gap and ranks
                // last.
                if (spec == null || spec.UsesFuel ||
                    spec.Prefab != "piece_cookingstation" &&
                    spec.Prefab != "piece_cookingstation_iron" ||
                    !spec.TryOutput(goal.Output, out var conversion))
                {
                    return Fail(goal, measured, station,
                        CookingHomesteadNeed.Recipe, cook: CookingReason.Unsupported);
                }
                // The station's own observation clock must be finite, not ahead of the request and
                // not earlier than the station snapshot.
                if (!CookingRules.Finite(cooking.Now) || cooking.Now > request.Now ||
                    cooking.Now < station.ObservedAt)
                {
                    return Fail(goal, measured, station,
                        CookingHomesteadNeed.Observation,
                        cook: CookingReason.InvalidObservation);
                }
                input = conversion.Input;
                // Cooking yields one unit per input, so units, batches and input counts coincide.
                yield = 1;
                seconds = conversion.Seconds;
                // Caps one order so that units times seconds stays below 21,600 seconds. For
                // example, 25 seconds gives 864 − 1 = 863, clamped to 64; 400 seconds gives 54 − 1
                // = 53, and 53 × 400 = 21,200. At 21,600 seconds or more the result is 0, raised
                // to 1.
                double maxForOrder = Math.Ceiling(21_600 / seconds) - 1d;
                int safeMaxForOrder = maxForOrder >= 64d ? 64 : Math.Max(1, (int)maxForOrder);
                // Example: Target 10, measured 3, CookUnitsPerOrder 4 and a cap of 64 give
                // unitsForOrder 4, while requiredForOrder stays 7, the whole shortfall.
                unitsForOrder = Math.Min(goal.Target - measured,
                    Math.Min(request.CookUnitsPerOrder, safeMaxForOrder));
                includedBatches = unitsForOrder;
                requiredForOrder = goal.Target - measured;
            }
            else
            {
                brewing = station.BrewingObservation();
                // Brewing requires the fermenter prefab, a brewing observation and a recipe for
                // this output.
                if (station.Prefab != "fermenter" || brewing == null ||
                    !station.TryBrewing(goal.Output, out recipe) || recipe == null)
                {
                    return Fail(goal, measured, station,
                        CookingHomesteadNeed.Recipe, brew: BrewingReason.Invalid);
                }
                // The tick clock must have a positive now within DateTime's range and a start that
                // is non-negative and not after now.
                if (brewing.NowTicks <= 0L ||
                    brewing.NowTicks > DateTime.MaxValue.Ticks ||
                    brewing.StartTicks < 0L ||
                    brewing.StartTicks > brewing.NowTicks)
                {
                    return Fail(goal, measured, station,
                        CookingHomesteadNeed.Observation, brew: BrewingReason.Invalid);
                }
                input = recipe.Input;
                yield = recipe.Yield;
                seconds = recipe.Seconds;
                // Units are capped at 1000 and at the requested batches times yield. For example,
                // Target 20, measured 4 and 2 batches of yield 6 give min(16, 12) = 12 units.
                // BrewingRules.Batches then turns these units and the full shortfall into batch
                // counts.
                int units = Math.Min(goal.Target - measured,
                    Math.Min(1000, request.BrewBatchesPerOrder * yield));
                includedBatches = BrewingRules.Batches(units, yield);
                requiredForOrder = BrewingRules.Batches(goal.Target - measured, yield);
                unitsForOrder = units;
            }

            // inputHeld comes from the shared remaining table, so it is what is left after fuel
            // and higher-priority goals.
            int inputHeld = available(input);
            var need = CookingHomesteadNeed.None;
            var cookReason = CookingReason.None;
            var brewReason = BrewingReason.None;
            var prerequisites = new System.Collections.Generic.List<CookingHomesteadStep>();
            // TryCapacity reports whether the slot for this output is available and, through its
            // out value, whether the queue has room; output fits only when both hold.
            bool slotAvailable = station.TryCapacity(
                goal.Output, yield, out bool queueAvailable);
            if (cooking != null)
            {
                // The observation is overwritten with this plan's Now and unallocated input before
                // the gate judges it. ReservedInput is 0 because earlier allocations are already
                // taken out of inputHeld.
                cooking.Now = request.Now;
                cooking.HeldInput = inputHeld;
                cooking.ReservedInput = 0;
                cooking.OutputFits = slotAvailable && queueAvailable;
                var gate = CookingRules.Gate(cooking, true);
                cookReason = gate;
                need = CookingNeed(gate);
                // A capacity failure where the slot itself is unavailable is treated as needing a
                // fresh look, not as a full station.
                if (gate == CookingReason.NoCapacity && !slotAvailable)
                {
                    need = CookingHomesteadNeed.Observation;
                    prerequisites.Add(new CookingHomesteadStep(
                        CookingHomesteadAction.ObserveStation,
                        goal.Id,
                        station.Key,
                        goal.Output,
                        yield,
                        station.Position));
                }
                // Later checks run only while need is still None, so the first problem found is
                // the one reported: foreign slot content, then visibility, then a distance beyond
                // 2.5.
                if (need == CookingHomesteadNeed.None &&
                    cooking.Slots.Any(s => !s.Empty))
                {
                    need = CookingHomesteadNeed.ForeignContent;
                    cookReason = CookingReason.ForeignSlot;
                }
                if (need == CookingHomesteadNeed.None && !cooking.Visible)
                {
                    need = CookingHomesteadNeed.Visibility;
                    cookReason = CookingReason.Invisible;
                }
                if (need == CookingHomesteadNeed.None && cooking.Distance > 2.5f)
                {
                    need = CookingHomesteadNeed.Route;
                    cookReason = CookingReason.TooFar;
                    // Without a ready route no approach step is added, so this work ranks below
                    // stations that can be walked to.
                    if (station.RouteReady)
                    {
                        prerequisites.Add(new CookingHomesteadStep(
                            CookingHomesteadAction.ApproachStation,
                            goal.Id,
                            station.Key,
                            "",
                            0,
                            station.Position));
                    }
                }
            }
            else
            {
                // The brewing observation gets the remaining input, the combined capacity and the
                // station's route readiness before BrewingJob decides the next action.
                brewing.Bases = inputHeld;
                brewing.Capacity = slotAvailable && queueAvailable;
                brewing.RouteReady &= station.RouteReady;
                // Any existing fermenter content blocks this goal as foreign content, and
                // BrewingJob is not consulted.
                if (brewing.Content != 0)
                {
                    need = CookingHomesteadNeed.ForeignContent;
                    brewReason = BrewingReason.StationBusy;
                }
                else
                {
                    // Asks BrewingJob for the next step of an order of unitsForOrder units. Walk
                    // becomes an approach step, and any action other than Load with no reason is
                    // treated as needing observation.
                    var step = new BrewingJob(recipe, unitsForOrder).Next(brewing, 0f);
                    brewReason = step.Reason;
                    need = BrewingNeed(step.Reason);
                    if (step.Reason == BrewingReason.Capacity && !slotAvailable)
                    {
                        need = CookingHomesteadNeed.Observation;
                        prerequisites.Add(new CookingHomesteadStep(
                            CookingHomesteadAction.ObserveStation,
                            goal.Id,
                            station.Key,
                            goal.Output,
                            yield,
                            station.Position));
                    }
                    if (step.Action == BrewingAction.Walk)
                    {
                        need = CookingHomesteadNeed.Route;
                        prerequisites.Add(new CookingHomesteadStep(
                            CookingHomesteadAction.ApproachStation,
                            goal.Id,
                            station.Key,
                            "",
                            0,
                            station.Position));
                    }
                    else if (step.Action != BrewingAction.Load && need == CookingHomesteadNeed.None)
                    {
                        need = CookingHomesteadNeed.Observation;
                    }
                }
            }

            // For cooking, includedBatches equals units, so input must cover the whole order. The
            // shortfall becomes a MeasureInput step: 2 held against 4 included asks to measure 2
            // more.
            if (need == CookingHomesteadNeed.None && inputHeld < includedBatches)
            {
                need = CookingHomesteadNeed.Input;
                if (goal.Kind == CookingHomesteadKind.Cook)
                {
                    cookReason = CookingReason.MissingMaterial;
                }
                else
                {
                    brewReason = BrewingReason.MissingBase;
                }
            }
            if (need == CookingHomesteadNeed.Input)
            {
                prerequisites.Add(new CookingHomesteadStep(
                    CookingHomesteadAction.MeasureInput,
                    goal.Id,
                    station.Key,
                    input,
                    Math.Max(0, includedBatches - inputHeld),
                    default));
            }
            // Fire and roof needs each add a waiting step at the station.
            if (need == CookingHomesteadNeed.Fire)
            {
                prerequisites.Add(new CookingHomesteadStep(
                    CookingHomesteadAction.WaitForFire,
                    goal.Id,
                    station.Key,
                    "",
                    0,
                    station.Position));
            }
            if (need == CookingHomesteadNeed.Roof)
            {
                prerequisites.Add(new CookingHomesteadStep(
                    CookingHomesteadAction.WaitForRoof,
                    goal.Id,
                    station.Key,
                    "",
                    0,
                    station.Position));
            }
            // Any non-empty prerequisite list ends with RecheckStation, so the station is examined
            // again after preparing.
            if (prerequisites.Count > 0)
            {
                prerequisites.Add(new CookingHomesteadStep(
                    CookingHomesteadAction.RecheckStation,
                    goal.Id,
                    station.Key,
                    "",
                    0,
                    station.Position));
            }

            // Admission runs on a copy of the actor facts scoped to this station, world, NPC and
            // input, with held input set to what remains after allocations.
            CookingHomesteadFacts facts = request.Actor;
            var jobFacts = new CookingHomesteadFacts
            {
                SnapshotVerified = facts.SnapshotVerified,
                CommanderPresent = facts.CommanderPresent,
                BodyReady = facts.BodyReady,
                Safe = facts.Safe,
                CanMutate = facts.CanMutate,
                CookingEnabled = facts.CookingEnabled,
                BrewingEnabled = facts.BrewingEnabled,
                Rights = facts.Rights,
                HeldInput = inputHeld,
                ReservedInput = 0,
                InputPrefab = input,
                MachineKey = station.Key,
                World = request.World,
                NpcId = request.NpcId,
                Cooking = cooking?.Spec,
                Brewing = recipe
            };
            var request2 = new CookingHomesteadRequest
            {
                Enabled = true,
                Kind = goal.Kind,
                Output = goal.Output,
                Units = unitsForOrder
            };
            // Admission is always consulted but only changes need when earlier checks found
            // nothing; a refusal maps to Input for missing input and to Observation otherwise.
            CookingHomesteadPlan plan = CookingHomesteadAdmission.Plan(request2, jobFacts);
            if (need == CookingHomesteadNeed.None && !plan.CanBegin)
            {
                need = plan.Reason == CookingHomesteadReason.MissingInput
                    ? CookingHomesteadNeed.Input
                    : CookingHomesteadNeed.Observation;
            }
            // A startable work gets three steps in order: begin at the station, service the
            // matching executor, then publish the output.
            if (need == CookingHomesteadNeed.None)
            {
                prerequisites.Add(new CookingHomesteadStep(
                    goal.Kind == CookingHomesteadKind.Cook
                        ? CookingHomesteadAction.BeginCook
                        : CookingHomesteadAction.BeginBrew,
                    goal.Id,
                    station.Key,
                    goal.Output,
                    unitsForOrder,
                    station.Position));
                prerequisites.Add(new CookingHomesteadStep(
                    goal.Kind == CookingHomesteadKind.Cook
                        ? CookingHomesteadAction.ServiceCookingExecutor
                        : CookingHomesteadAction.ServiceBrewingExecutor,
                    goal.Id,
                    station.Key,
                    "",
                    0,
                    default));
                prerequisites.Add(new CookingHomesteadStep(
                    CookingHomesteadAction.Publish,
                    goal.Id,
                    station.Key,
                    goal.Output,
                    0,
                    default));
            }

            // The admission plan is kept only for works with no need, so a blocked work never
            // carries its plan.
            if (need != CookingHomesteadNeed.None)
            {
                plan = default;
            }

            // Output units are reported as included batches times yield, and measuredInput
            // supplies the input's full Held count alongside the remaining-based inputHeld.
            return new CookingHomesteadWork(
                goal,
                measured,
                need,
                station.Key,
                station.Prefab,
                input,
                inputHeld,
                includedBatches,
                requiredForOrder,
                includedBatches * yield,
                plan,
                cookReason,
                brewReason,
                prerequisites,
                measuredInput(input));
        }

        /// <summary>
        /// Maps each cooking gate reason to a homestead need; reasons not listed fall back to
        /// Observation.
        /// </summary>
        private static CookingHomesteadNeed CookingNeed(CookingReason why)
        {
            switch (why)
            {
                case CookingReason.None:
                    return CookingHomesteadNeed.None;
                case CookingReason.PermissionOff:
                    return CookingHomesteadNeed.Permission;
                case CookingReason.NotReady:
                    return CookingHomesteadNeed.Body;
                case CookingReason.UnsafeWood:
                case CookingReason.Combat:
                    return CookingHomesteadNeed.Safety;
                case CookingReason.InventoryBusy:
                    return CookingHomesteadNeed.Inventory;
                case CookingReason.MissingStation:
                    return CookingHomesteadNeed.Station;
                case CookingReason.Ownership:
                    return CookingHomesteadNeed.Ownership;
                case CookingReason.Forbidden:
                    return CookingHomesteadNeed.Access;
                case CookingReason.MissingRoof:
                    return CookingHomesteadNeed.Roof;
                case CookingReason.MissingFire:
                    return CookingHomesteadNeed.Fire;
                case CookingReason.NoCapacity:
                    return CookingHomesteadNeed.Capacity;
                case CookingReason.Unsupported:
                    return CookingHomesteadNeed.Recipe;
                default:
                    return CookingHomesteadNeed.Observation;
            }
        }

        /// <summary>
        /// Brewing counterpart: a missing roof and exposure both mean Roof, approach and no path
        /// both mean Route, and unlisted reasons mean Observation.
        /// </summary>
        private static CookingHomesteadNeed BrewingNeed(BrewingReason why)
        {
            switch (why)
            {
                case BrewingReason.None:
                    return CookingHomesteadNeed.None;
                case BrewingReason.PermissionOff:
                    return CookingHomesteadNeed.Permission;
                case BrewingReason.Ownership:
                    return CookingHomesteadNeed.Ownership;
                case BrewingReason.Busy:
                    return CookingHomesteadNeed.Inventory;
                case BrewingReason.Unsafe:
                    return CookingHomesteadNeed.Safety;
                case BrewingReason.Capacity:
                    return CookingHomesteadNeed.Capacity;
                case BrewingReason.MissingRoof:
                case BrewingReason.Exposed:
                    return CookingHomesteadNeed.Roof;
                case BrewingReason.MissingBase:
                    return CookingHomesteadNeed.Input;
                case BrewingReason.Approach:
                case BrewingReason.NoPath:
                    return CookingHomesteadNeed.Route;
                case BrewingReason.StationBusy:
                    return CookingHomesteadNeed.ForeignContent;
                default:
                    return CookingHomesteadNeed.Observation;
            }
        }

        /// <summary>
        /// Validates the fuel plan against this request, reconciles its fuel counts with the stock
        /// snapshot, then reserves refuel units and appends fuel steps. It returns None when fuel
        /// is absent, disabled or merged, and any other value makes Plan stop.
        /// </summary>
        private static CookingHomesteadNeed MergeFuel(
            CookingHomesteadPlanningRequest request,
            Core.Homestead.HomesteadFuelPlan fuel,
            System.Collections.Generic.Dictionary<string, CookingHomesteadStock> stock,
            System.Collections.Generic.Dictionary<string, int> remaining,
            System.Collections.Generic.Dictionary<string, int> allocated,
            System.Collections.Generic.List<CookingHomesteadStep> steps)
        {
            if (fuel == null || fuel.Reason == Homestead.HomesteadFuelPlanReason.Disabled)
            {
                return CookingHomesteadNeed.None;
            }
            if (fuel.Reason == Homestead.HomesteadFuelPlanReason.PendingRecovery)
            {
                return CookingHomesteadNeed.ReceiptCustody;
            }
            Homestead.HomesteadFuelRequest r = fuel.Request;
            // The fuel plan must have been evaluated for the same world, NPC, Now, radius and
            // exact home coordinates; any mismatch means it describes a different snapshot.
            if (fuel.Reason != Homestead.HomesteadFuelPlanReason.Evaluated || r == null ||
                r.WorldUid != request.World || r.NpcId != request.NpcId ||
                r.Now != request.Now || r.BaseRadius != request.HomeRadius ||
                r.BasePoint.X != request.Home.X || r.BasePoint.Y != request.Home.Y ||
                r.BasePoint.Z != request.Home.Z)
            {
                return CookingHomesteadNeed.Observation;
            }

            // Reconcile the fuel helper's measured stock with this snapshot before merging
            // any shared prerequisite.  A changed count fails closed.
            foreach (Homestead.HomesteadFuelEntry e in fuel.Entries)
            {
                if (e.Quote == null)
                {
                    continue;
                }
                stock.TryGetValue(e.FuelItem, out CookingHomesteadStock reconciled);
                if (reconciled.Held != e.ObservedHeld)
                {
                    return CookingHomesteadNeed.Inventory;
                }
                // Remaining fuel is capped at Held minus the larger of the stock's and the entry's
                // reserve. For example, Held 20, Reserved 3 and entry Reserve 5 leave 15, or less
                // if remaining was already lower.
                int accounted = Math.Max(reconciled.Reserved, e.Reserve);
                int exclusive = reconciled.Held > accounted ? reconciled.Held - accounted : 0;
                remaining[e.FuelItem] = remaining.TryGetValue(e.FuelItem, out int old)
                    ? Math.Min(old, exclusive)
                    : exclusive;
            }

            foreach (Homestead.HomesteadFuelEntry entry in fuel.Entries)
            {
                // A refuel now must move the quoted units, which must be positive, equal the
                // entry's held units and fit in what is left; otherwise the counts disagree and
                // Plan stops on Inventory.
                if (entry.CanRefuelNow)
                {
                    int units = entry.Quote.Units;
                    int left = remaining.TryGetValue(entry.FuelItem, out int current) ? current : 0;
                    if (units <= 0 || units != entry.HeldUnits || units > left)
                    {
                        return CookingHomesteadNeed.Inventory;
                    }
                    // Debits remaining and records the allocation, so goals quoted afterwards
                    // cannot spend the same fuel item.
                    remaining[entry.FuelItem] = left - units;
                    allocated.TryGetValue(entry.FuelItem, out int total);
                    allocated[entry.FuelItem] = total + units;
                    steps.Add(new CookingHomesteadStep(
                        CookingHomesteadAction.RefuelNow,
                        "",
                        entry.Key,
                        entry.FuelItem,
                        units,
                        new CampaignPoint(
                            entry.Point.X, entry.Point.Y, entry.Point.Z)));
                    continue;
                }
                // Fetch steps are shared: one per chest and fuel item, however many entries need
                // that item.
                if (entry.Kind == Homestead.HomesteadFuelStepKind.FetchThenRecheck)
                {
                    foreach (Homestead.HomesteadFuelTake t in fuel.Fetches
                        .Where(t => t.FuelItem == entry.FuelItem))
                    {
                        if (!steps.Any(s => s.Action ==
                            CookingHomesteadAction.FetchFuel &&
                            s.MachineKey == t.ChestKey && s.Item == t.FuelItem))
                        {
                            steps.Add(new CookingHomesteadStep(
                                CookingHomesteadAction.FetchFuel,
                                "",
                                t.ChestKey,
                                t.FuelItem,
                                t.Units,
                                new CampaignPoint(t.Point.X, t.Point.Y, t.Point.Z)));
                        }
                    }
                }
                else if (entry.Kind == Homestead.HomesteadFuelStepKind.ApproachThenRecheck)
                {
                    // An approach entry adds a step toward the fire's point with no item or units.
                    steps.Add(new CookingHomesteadStep(
                        CookingHomesteadAction.ApproachFire,
                        "",
                        entry.Key,
                        "",
                        0,
                        new CampaignPoint(
                            entry.Point.X, entry.Point.Y, entry.Point.Z)));
                }
            }
            return CookingHomesteadNeed.None;
        }

        /// <summary>
        /// Reports the need of the first fuel entry that is neither satisfied nor waiting. Fetching
        /// or a stock shortage means Input and an approach means Route. Otherwise the entry's quote
        /// reason is mapped, and a missing quote or an unlisted reason gives Observation.
        /// </summary>
        private static CookingHomesteadNeed FuelNeed(
            Core.Homestead.HomesteadFuelPlan fuel)
        {
            Homestead.HomesteadFuelEntry e = fuel.Entries.FirstOrDefault(en => en.Kind !=
                Homestead.HomesteadFuelStepKind.Satisfied &&
                en.Kind != Homestead.HomesteadFuelStepKind.WaitDue);
            // With every entry settled, fuel adds no need.
            if (e == null)
            {
                return CookingHomesteadNeed.None;
            }
            if (e.Kind == Homestead.HomesteadFuelStepKind.FetchThenRecheck ||
                e.Reason == Homestead.HomesteadFuelEntryReason.StockShortage)
            {
                return CookingHomesteadNeed.Input;
            }
            if (e.Kind == Homestead.HomesteadFuelStepKind.ApproachThenRecheck)
            {
                return CookingHomesteadNeed.Route;
            }
            return e.Quote?.Reason switch
            {
                BaseKeepingReason.Reserve or BaseKeepingReason.NoStock => CookingHomesteadNeed.Input,
                BaseKeepingReason.Disabled or BaseKeepingReason.Forbidden =>
                    CookingHomesteadNeed.Permission,
                BaseKeepingReason.NotOwned => CookingHomesteadNeed.Ownership,
                BaseKeepingReason.AccessDenied => CookingHomesteadNeed.Access,
                BaseKeepingReason.Danger or BaseKeepingReason.UnsafeFireArea =>
                    CookingHomesteadNeed.Safety,
                BaseKeepingReason.Unattended => CookingHomesteadNeed.Commander,
                BaseKeepingReason.Busy => CookingHomesteadNeed.Inventory,
                _ => CookingHomesteadNeed.Observation
            };
        }

        /// <summary>
        /// Builds a failed work with no steps, which ranks 2, or 3 when the need is Recipe; the
        /// station key and prefab are kept only for reporting.
        /// </summary>
        private static CookingHomesteadWork Fail(
            CookingHomesteadGoal goal,
            int measured,
            CookingHomesteadStation station,
            CookingHomesteadNeed need,
            CookingReason cook = CookingReason.None,
            BrewingReason brew = BrewingReason.None)
        {
            return new CookingHomesteadWork(
                goal,
                measured,
                need,
                station.Key,
                station.Prefab,
                "",
                0,
                0,
                0,
                0,
                default,
                cook,
                brew,
                null,
                0);
        }
    }
}
