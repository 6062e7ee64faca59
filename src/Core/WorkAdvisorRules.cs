using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // <summary>The rules that turn facts into observations. Pure.</summary>
    // <remarks>
    // A fact that is <c>NaN</c> or unreadable yields no observation; "there are no piles" and "nobody could count
    // the piles" are not the same remark.
    // </remarks>
    public static class WorkAdvisorRules
    {
        // <summary>A plainly heavy pack, not merely a few stones.</summary>
        public const float PackHeavyFraction = 0.9f;

        // <summary>Roughly one ordinary piece of fuel left; below it the fire is in its last sentence.</summary>
        public const float NoFuelBelow = 0.05f;

        // <summary>This close to nothing the fire has gone out; shown as its own observation.</summary>
        public const float FireOutBelow = 0.01f;

        // <summary>Fewer failures on one job than this is a shrug, not stuck.</summary>
        public const int StuckMinimumFailures = 2;

        /// <summary>
        /// Each problem belongs to exactly one source, and only a scan that read that source may
        /// raise or clear it. Problems not listed map to None: Update drops them and Forget never
        /// removes them.
        /// </summary>
        public static WorkSources SourceOf(WorkProblem problem)
        {
            switch (problem)
            {
                case WorkProblem.NoRight:
                case WorkProblem.NoHome:
                case WorkProblem.RepeatedFailure:
                    return WorkSources.Autonomy;
                case WorkProblem.NoChest:
                case WorkProblem.NoTool:
                case WorkProblem.ChestUnreadable:
                case WorkProblem.DailyLimit:
                case WorkProblem.NoFoodStation:
                case WorkProblem.FoodShort:
                case WorkProblem.NoRod:
                case WorkProblem.NoBait:
                case WorkProblem.FireNoFuel:
                case WorkProblem.SmelterNoSupply:
                case WorkProblem.CollectNoChest:
                case WorkProblem.BaseRepairNoHammer:
                case WorkProblem.BaseRepairNoStation:
                case WorkProblem.KeepStockNoInput:
                case WorkProblem.KeepStockNoStation:
                case WorkProblem.KeepStockNoChest:
                case WorkProblem.KeepStockNoCookRight:
                    return WorkSources.Stock;
                case WorkProblem.HungryNoFood:
                case WorkProblem.PackHeavy:
                    return WorkSources.Body;
                case WorkProblem.SmelterNoFuel:
                    return WorkSources.Smelters;
                case WorkProblem.FireOut:
                    return WorkSources.Fires;
                case WorkProblem.FarmStalled:
                    return WorkSources.Farm;
                case WorkProblem.AnimalsHungry:
                    return WorkSources.Husbandry;
                case WorkProblem.Stuck:
                    return WorkSources.Activity;
                default:
                    return WorkSources.None;
            }
        }

        // <summary>Observations from what was read, in a fixed order. Unknown facts say nothing.</summary>
        // <remarks>
        // <para>
        // Autonomy and Stock are one country: the autonomy switch is master over the stock goals.
        // </para>
        // <para>
        // What is observed is the *refusal* path: a goal that cannot be worked for a readable reason. A chest
        // that could not be read at all is <see cref="WorkProblem.ChestUnreadable"/> and nothing is said as
        // NoChest / NoTool.
        // </para>
        // </remarks>
        public static void Observe(WorkAdvisorFacts f, WorkSources read, List<WorkObservation> into)
        {
            // The mask is written into the facts object itself, so anyone else holding f sees this
            // read mask afterwards.
            if (f == null || into == null)
                return;
            f.Read = read;
            Observe(f, into);
        }

        public static void Observe(WorkAdvisorFacts f, List<WorkObservation> into)
        {
            if (f == null || into == null)
                return;
            // Either bit is enough to enter. ObserveAutonomy tests the Autonomy and Stock bits
            // separately for each observation.
            if ((f.Read & (WorkSources.Autonomy | WorkSources.Stock)) != 0)
                ObserveAutonomy(f, into);
            if ((f.Read & WorkSources.Body) != 0)
                ObserveBody(f, into);
            if ((f.Read & WorkSources.Smelters) != 0)
                ObserveSmelters(f, into);
            if ((f.Read & WorkSources.Fires) != 0)
                ObserveFires(f, into);
            // The lowercased stall name is the subject, so a change of main stall makes a new
            // entry and the old one is reported fixed. B is never below A: with 3 plants and 5
            // stalled, it reads 5 of 5.
            if ((f.Read & WorkSources.Farm) != 0 && f.Farm.Known && f.Farm.Stalled > 0)
                into.Add(new WorkObservation(WorkProblem.FarmStalled, f.Farm.MainStall.ToString().ToLowerInvariant(),
                    WorkSeverity.Notice, f.Farm.Stalled, Math.Max(f.Farm.Plants, f.Farm.Stalled), 0, null, null));
            if ((f.Read & WorkSources.Husbandry) != 0 && f.Husbandry.Known && f.Husbandry.Hungry > 0)
                into.Add(new WorkObservation(WorkProblem.AnimalsHungry, "", WorkSeverity.Notice, f.Husbandry.Hungry,
                    Math.Max(f.Husbandry.Tamed, f.Husbandry.Hungry), 0, null, null));
            // A carries seconds, and B and C carry the reason and cause as plain ints. A different
            // stuck code is a different entry.
            if ((f.Read & WorkSources.Activity) != 0 && f.Stuck)
                into.Add(new WorkObservation(WorkProblem.Stuck, f.StuckCode.Length > 0 ? f.StuckCode : "stuck",
                    WorkSeverity.Problem, f.StuckSeconds, (int)f.StuckReason, (int)f.StuckCause, null, null));
        }

        private static void ObserveAutonomy(WorkAdvisorFacts f, List<WorkObservation> into)
        {
            // With autonomy switched off, this source says nothing at all, not even NoRight.
            if (!f.AutoEnabled)
                return;
            AutoWorkFacts a = f.Auto;
            // The read sources are read separately: a scan that read autonomy but not stock may observe about the
            // goals it holds and must not be expecting stock observations back, and the other way round.
            bool readAuto = (f.Read & WorkSources.Autonomy) != 0;
            bool readStock = (f.Read & WorkSources.Stock) != 0;
            // Without any right, NoRight is the only possible remark, and no stock observations
            // follow even when stock was read.
            if (f.Rights == AutoWorkRights.None)
            {
                if (readAuto)
                    into.Add(new WorkObservation(WorkProblem.NoRight, "", WorkSeverity.Notice, 0, 0, 0, null, null));
                return;
            }

            bool economy = (f.Rights & AutoWorkRights.Economy) != 0;
            bool cooking = (f.Rights & AutoWorkRights.Cooking) != 0;
            bool rest = (f.Rights & AutoWorkRights.RestAtHome) != 0;
            // A missing home only matters to the rights that use it.
            if (readAuto && !a.HasHome && (economy || cooking || rest))
                into.Add(new WorkObservation(WorkProblem.NoHome, "", WorkSeverity.Notice, 0, 0, 0, null, null));

            // Gathering. An unreadable chest is not an empty chest: the goal waits, and that is what is said.
            if (readStock && economy)
            {
                // Without a home, the chest counts as absent here. NoChest itself is only raised
                // with a home, since NoHome already covers the case without one.
                bool woodGatherable = Gatherable(into, "wood", a.WoodTarget, a.WoodStock, a.WoodStockKnown,
                    a.HasHome && a.WoodChest, a.WoodTool, a.HasHome);
                bool stoneGatherable = Gatherable(into, "stone", a.StoneTarget, a.StoneStock, a.StoneStockKnown,
                    a.HasHome && a.StoneChest, a.StoneTool, a.HasHome);
                bool woodGoes = woodGatherable && a.WoodChest && a.WoodTool;
                bool stoneGoes = stoneGatherable && a.StoneChest && a.StoneTool;
                // The limit is only worth saying when some gathering goal would otherwise go, with
                // chest and tool both present. A maximum of 0 means no limit. Example: 5 jobs
                // today of 5 gives "5 of 5".
                if ((woodGoes || stoneGoes) && a.HasHome && a.MaxJobsPerDay > 0 && a.JobsToday >= a.MaxJobsPerDay)
                    into.Add(new WorkObservation(WorkProblem.DailyLimit, "", WorkSeverity.Notice, a.JobsToday, a.MaxJobsPerDay));
                // Fishing compares against the target itself, whereas wood and stone use the
                // chooser's start threshold.
                if (a.FishingEnabled && a.FishStockKnown && a.FishTarget > 0 && a.FishStock < a.FishTarget)
                {
                    // No rod comes first; bait is only asked about once there is a rod.
                    if (!a.RodReady)
                        into.Add(new WorkObservation(WorkProblem.NoRod, "fish", WorkSeverity.Notice, a.FishStock, a.FishTarget));
                    else if (a.Bait <= 0)
                        into.Add(new WorkObservation(WorkProblem.NoBait, "fish", WorkSeverity.Notice, a.FishStock, a.FishTarget));
                }
            }

            // Cooking. The two recipes are alternatives: when one can be made, nothing is said.
            if (readStock && cooking && a.FoodKnown && a.FoodWant > 0 && a.FoodMake <= 0 && a.FishCookMake <= 0)
            {
                if (!a.FoodStations)
                    into.Add(new WorkObservation(WorkProblem.NoFoodStation, "food", WorkSeverity.Notice, a.FoodWant));
                else
                    into.Add(new WorkObservation(WorkProblem.FoodShort, "food", WorkSeverity.Notice, a.FoodWant, 0, 0,
                        null, f.FoodShortInput));
            }

            // Base upkeep. Fire: when refillable fires that were read are out, the shortage is a problem rather
            // than a notice.
            if (readStock && (f.Rights & AutoWorkRights.BaseUpkeep) != 0 && a.UpkeepKnown)
            {
                if (a.FireShort > 0)
                {
                    // Counts only the fires read this scan whose readable fuel is below
                    // FireOutBelow. Without a fires read, this stays 0 and the shortage is only a
                    // notice.
                    int refillable = 0;
                    string fuel = "";
                    if ((f.Read & WorkSources.Fires) != 0)
                    {
                        foreach (WorkFireReading r in f.Fires)
                        {
                            if (r == null || !r.Refillable || float.IsNaN(r.Fuel))
                                continue;
                            if (r.Fuel >= FireOutBelow)
                                continue;
                            refillable++;
                            // The first cold fire names the fuel. Later ones do not overwrite it.
                            if (fuel.Length == 0)
                                fuel = r.FuelName;
                        }
                    }
                    into.Add(new WorkObservation(WorkProblem.FireNoFuel, "", refillable > 0 ? WorkSeverity.Problem : WorkSeverity.Notice,
                        a.FireShort, refillable, 0, null, fuel));
                }
                if (a.TendShort)
                    into.Add(new WorkObservation(WorkProblem.SmelterNoSupply, "", WorkSeverity.Notice, 0, 0, 0, null, null));
            }

            // Collection and repair: what the goal could see, and still could not move.
            if (readStock && economy && a.CollectKnown && a.CollectUnits > 0 && a.CollectTargets > 0 && !a.CollectChest)
                into.Add(new WorkObservation(WorkProblem.CollectNoChest, "", WorkSeverity.Notice, a.CollectUnits, a.CollectTargets));

            // Every bit of the right the chooser maps repair to must be held, unlike the other
            // goals, which need only one bit.
            AutoWorkRights repairRight = AutonomousWorkChooser.RightFor(AutoWorkKind.RepairBase);
            if (readStock && (f.Rights & repairRight) == repairRight && a.RepairKnown)
            {
                // A hammer is missing only when it is neither carried nor in a chest.
                if (a.RepairPieces > 0 && !a.RepairHammer && !a.RepairHammerChest)
                    into.Add(new WorkObservation(WorkProblem.BaseRepairNoHammer, "", WorkSeverity.Notice, a.RepairPieces));
                if (a.RepairNoStation > 0)
                    into.Add(new WorkObservation(WorkProblem.BaseRepairNoStation, "", WorkSeverity.Notice, a.RepairNoStation));
            }

            // Keep stock. Only problems: a goal below target with its inputs and stations present is not an
            // observation.
            if (readStock && economy && a.KeepStockKnown && a.KeepStock != null)
                foreach (KeepStockLine line in a.KeepStock)
                {
                    WorkProblem problem = KeepStockProblem(line);
                    if (problem != WorkProblem.None)
                        into.Add(new WorkObservation(problem, line.Item, WorkSeverity.Notice, line.Target, line.Stock,
                            0, line.Name, line.Need == KeepStockNeed.NoInput ? line.ShortName : line.Station));
                }

            // Backoffs belong to autonomy, so a scan that read only stock says nothing about them.
            if (!readAuto)
                return;
            // A wait must be positive and finite before it is cast. It is capped at one day, so a
            // 90000 s wait is shown as 86400 and the int cast cannot overflow.
            foreach (WorkBackoff b in f.Backoffs)
                if (b.Failures >= StuckMinimumFailures && b.WaitSeconds > 0 && !double.IsNaN(b.WaitSeconds) && !double.IsInfinity(b.WaitSeconds))
                    into.Add(new WorkObservation(WorkProblem.RepeatedFailure, b.Kind.ToString().ToLowerInvariant(),
                        WorkSeverity.Notice, b.Failures, (int)Math.Min(b.WaitSeconds, 86400d)));
        }

        // <summary>What a keep-stock goal is stopped by, if anything. None while it is short but moving.</summary>
        public static WorkProblem KeepStockProblem(KeepStockLine line)
        {
            if (line == null)
                return WorkProblem.None;
            switch (line.Need)
            {
                case KeepStockNeed.NoInput:
                    return WorkProblem.KeepStockNoInput;
                case KeepStockNeed.NoStation:
                    return WorkProblem.KeepStockNoStation;
                case KeepStockNeed.NoChest:
                    return WorkProblem.KeepStockNoChest;
                case KeepStockNeed.NoCookRight:
                    return WorkProblem.KeepStockNoCookRight;
                default:
                    return WorkProblem.None;
            }
        }

        // <summary>One gathering branch. False means the goal does not go: no target, unreadable, or stock enough.</summary>
        private static bool Gatherable(List<WorkObservation> into, string item, int target, int stock, bool known,
            bool chest, bool tool, bool home)
        {
            // No target means no goal, and so no observation either.
            if (target <= 0)
                return false;
            // The only remark for an unreadable stock. Returning false also keeps NoChest, NoTool
            // and DailyLimit from being raised on a guess. A negative stock is shown as 0.
            if (!known)
            {
                // The stock could not be read; it is reported from zero upward.
                into.Add(new WorkObservation(WorkProblem.ChestUnreadable, item, WorkSeverity.Notice, Math.Max(0, stock), target));
                return false;
            }
            // The chooser's start threshold decides, so the advice agrees with when the worker
            // would actually begin.
            if (stock >= AutonomousWorkChooser.StartThreshold(target))
                return false;
            // NoChest and NoTool can both be raised for one item. True means "wanted and
            // readable", not "able to go"; the caller ANDs in chest and tool.
            if (home && !chest)
                into.Add(new WorkObservation(WorkProblem.NoChest, item, WorkSeverity.Problem, Math.Max(0, stock), target));
            if (!tool)
                into.Add(new WorkObservation(WorkProblem.NoTool, item, WorkSeverity.Problem, Math.Max(0, stock), target));
            return true;
        }

        private static void ObserveBody(WorkAdvisorFacts f, List<WorkObservation> into)
        {
            if (f.Hungry && !f.CanEat)
                into.Add(new WorkObservation(WorkProblem.HungryNoFood, "", WorkSeverity.Notice, Math.Max(0, f.EdibleUnits)));
            // NaN and infinity are rejected before comparing. The fraction is shown as a
            // percentage, so 0.93 becomes 93, capped at 999.
            if (!float.IsNaN(f.PackFraction) && !float.IsInfinity(f.PackFraction) && f.PackFraction >= PackHeavyFraction)
                into.Add(new WorkObservation(WorkProblem.PackHeavy, "", WorkSeverity.Notice,
                    (int)Math.Min(999, Math.Round(f.PackFraction * 100f))));
        }

        // <summary>One batching problem per smelter prefab; the queues summed, clamped to an int.</summary>
        private static void ObserveSmelters(WorkAdvisorFacts f, List<WorkObservation> into)
        {
            // In discovery order, with the prefab as the key, and one smelter that is cold but queue-less must
            // not produce a line.
            var order = new List<string>();
            // The order list keeps discovery order, because Dictionary enumeration order is not
            // relied on.
            var queued = new Dictionary<string, int>(StringComparer.Ordinal);
            var plants = new Dictionary<string, int>(StringComparer.Ordinal);
            var example = new Dictionary<string, WorkSmelterReading>(StringComparer.Ordinal);
            foreach (WorkSmelterReading s in f.Smelters)
            {
                // A smelter with nothing queued stays silent even when cold. Smelters use
                // NoFuelBelow (0.05), while fires use FireOutBelow (0.01).
                if (s == null || !s.UsesFuel || s.Queued <= 0)
                    continue;
                if (float.IsNaN(s.Fuel) || s.Fuel >= NoFuelBelow)
                    continue;
                // The name stands in as the key when the prefab is empty.
                string key = s.Prefab.Length > 0 ? s.Prefab : s.Name;
                if (!queued.ContainsKey(key))
                {
                    order.Add(key);
                    queued[key] = 0;
                    plants[key] = 0;
                    // The first smelter met supplies the name and fuel shown for the whole group.
                    example[key] = s;
                }
                // Summed in long and capped, so 2,000,000,000 plus 500,000,000 gives int.MaxValue
                // rather than wrapping.
                queued[key] = (int)Math.Min(int.MaxValue, (long)queued[key] + s.Queued);
                plants[key]++;
            }
            foreach (string key in order)
                into.Add(new WorkObservation(WorkProblem.SmelterNoFuel, key, WorkSeverity.Problem,
                    queued[key], plants[key], 0, example[key].Name, example[key].FuelName));
        }

        private static void ObserveFires(WorkAdvisorFacts f, List<WorkObservation> into)
        {
            int fires = 0;
            int cold = 0;
            string name = "";
            string fuel = "";
            foreach (WorkFireReading r in f.Fires)
            {
                if (r == null || !r.Refillable)
                    continue;
                // The total counts every refillable fire, including those whose fuel could not be
                // read. Only readable, near-empty ones count as cold.
                fires++;
                if (float.IsNaN(r.Fuel) || r.Fuel >= FireOutBelow)
                    continue;
                cold++;
                if (name.Length == 0)
                {
                    name = r.Name;
                    fuel = r.FuelName;
                }
            }
            if (cold > 0)
                into.Add(new WorkObservation(WorkProblem.FireOut, "", WorkSeverity.Notice, cold, fires, 0, name, fuel));
        }
    }
}
