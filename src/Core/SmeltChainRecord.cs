using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Pure smeltchain state: which job the companion worked through and what is
    // still open per fuel and per ore.
    public sealed class SmeltChainRecord
    {
        // ---- persistence ---------------------------------------------------------
        public const int Schema = 1;
        public string Id = "";                 // one open-run reference, empty when none
        public long World;
        public long Commander;
        public string NpcId = "";
        public int Generation;
        public long CreatedUtcTicks;
        public string PhaseId = "";

        // ---- the run -------------------------------------------------------------
        public string Output = "";             // the item that counts
        public string Ore = "";                // what the machine eats
        public string Machine = "";            // which station smelts it
        public string Fuel = "";               // what the machine burns (empty = none)
        public string Kiln = "";               // where the fuel grows (empty = none)

        public SmeltChainStage Stage;
        public int Wanted;                     // the number the commander asked for
        public int BaseDone;                   // what the chests already held at the start
        public int Done;                       // produced by this run
        // Open job (at most one job reference).
        public string JobRef = "";
        public string JobMachine = "";
        public string JobOre = "";
        public int JobCredited;                // credited out of the last finished job
        public bool JobIsFuel;                 // that job grew fuel, not the output
        public int NoProgress;
        // Counters across the run, not across jobs.
        public int Jobs;
        public int KilnJobs;
        public int Restarts;

        public string Reason = "";
        /// <summary>
        /// Done and Cancelled end the run; every other stage still counts as open.
        /// </summary>
        public bool Terminal => Stage == SmeltChainStage.Done || Stage == SmeltChainStage.Cancelled;
        /// <summary>
        /// Chest stock at the start counts toward the goal. Example: Wanted 30, BaseDone 12, Done
        /// 10 gives Total 22 and Remaining 8.
        /// </summary>
        public int Total => BaseDone + Done;
        /// <summary>
        /// Clamped at zero, so overshooting the goal never yields a negative count.
        /// </summary>
        public int Remaining => Math.Max(0, Wanted - Total);
    }
    // ---------------------------------------------------------------------------
    // The pure planner: how many batches a run takes, how much fuel it burns, what
    // time it needs, and what the chests are short of.
    // ---------------------------------------------------------------------------
    public sealed class SmeltBatch
    {
        public int Ore;
        public int Fuel;
        public float Seconds;
    }

    public sealed class SmeltKilnRun
    {
        public int Input;
        public int Output;
        public float Seconds;
    }

    public sealed class SmeltChainSchedule
    {
        public readonly List<SmeltBatch> Batches = new List<SmeltBatch>();
        // Fuel grown in a kiln as part of the same run.
        public readonly List<SmeltKilnRun> KilnRuns = new List<SmeltKilnRun>();

        public int OreShort;
        public int FuelShort;
        public int KilnInputShort;
        // A machine that takes no more ore stops the plan instead of looping.
        public bool Stalled;

        /// <summary>
        /// Ore loaded across all batches; kiln input is not included.
        /// </summary>
        public int Units
        {
            get { return Batches.Sum(b => b.Ore); }
        }
        public float Seconds
        {
            // Kiln runs are added to the batches, as if everything ran one after another.
            get { return Batches.Sum(b => b.Seconds) + KilnRuns.Sum(k => k.Seconds); }
        }
        public int FuelUsed
        {
            // Kiln-grown fuel is burned in batches and counted here; the kiln runs themselves add
            // nothing.
            get { return Batches.Sum(b => b.Fuel); }
        }
        public bool Complete
        {
            // An empty schedule has no shortage set, so it also reads as complete.
            get { return OreShort == 0 && FuelShort == 0 && KilnInputShort == 0 && !Stalled; }
        }
    }

    public static class SmeltChainPlanner
    {
        public static SmeltChainSchedule Plan(
            SmelterSpec smelter, SmelterObservation obs, int remaining,
            int oreAvailable, int fuelAvailable, SmelterSpec kiln, int kilnInputAvailable)
        {
            SmeltChainSchedule s = new SmeltChainSchedule();
            // A missing or unsupported machine, an invalid scan or nothing left to make returns
            // that empty schedule.
            if (smelter == null || !smelter.Supported || !obs.Valid || remaining < 1)
            {
                return s;
            }
            // At most 400 units per plan. The loop below also stops after 400 passes, with kiln
            // runs counted as passes.
            long left = Math.Min(remaining, 400);
            int ore = Math.Max(0, oreAvailable);
            int fuel = Math.Max(0, fuelAvailable);
            int kilnOre = Math.Max(0, kilnInputAvailable);
            // Fuel charge and ore already in the machine come from the scan, and they only apply
            // to the first batch.
            float charge = obs.Fuel;
            int queued = obs.Queued;
            int guard = 0;
            bool hasFuel = smelter.UsesFuel;
            // A kiln only helps when the machine's fuel item is what it makes from some input.
            bool canBurn = kiln != null && kiln.Supported && hasFuel
                && kiln.Converts(KilnInputOf(kiln, smelter.FuelItem)) && KilnInputOf(kiln, smelter.FuelItem).Length > 0;
            while (left > 0 && guard++ < 400)
            {
                if (ore <= 0)
                {
                    s.OreShort = (int)left;
                    return s;
                }
                // The machine never takes more than its declared maximum at once.
                long atTime = (long)Math.Floor((double)(420f / smelter.SecPerProduct + 0.0001f)) - queued;
                // Take the smallest of what is left, the ore in hand, the free ore slots and the
                // room under 420 s.
                int chosen = (int)Math.Min(Math.Min(Math.Min(left, ore), Math.Max(0, smelter.MaxOre - queued)), Math.Max(0L, atTime));
                if (chosen < 1)
                {
                    // No free capacity under the 420 s ceiling.
                    s.Stalled = true;
                    break;
                }
                int batch = chosen;
                if (hasFuel)
                {
                    int slots = SmeltRules.FuelSlots(smelter, charge);
                    // Shrink the batch until the fuel for the whole load, queued ore included,
                    // fits both the free fuel slots and the fuel in hand.
                    while (batch >= 1 && SmeltRules.FuelNeeded(smelter, queued + batch, charge) > Math.Min(slots, fuel))
                    {
                        batch--;
                    }
                    if (batch < 1)
                    {
                        // This is the fuel missing for the unshrunk batch, counting only what the
                        // slots can take.
                        int need = Math.Min(SmeltRules.FuelNeeded(smelter, queued + chosen, charge), slots) - fuel;
                        if (need < 1)
                        {
                            s.FuelShort = 1;
                            break;
                        }
                        if (!canBurn)
                        {
                            s.FuelShort = need;
                            break;
                        }
                        // Grow the fuel first, one converting result per output unit.
                        int unitsOfOut = Math.Min(Math.Min(need, KilnTripCap(kiln)), kilnOre);
                        if (unitsOfOut < 1)
                        {
                            s.KilnInputShort = need;
                            break;
                        }
                        s.KilnRuns.Add(new SmeltKilnRun
                        {
                            Input = unitsOfOut,
                            Output = unitsOfOut,
                            Seconds = SmeltRules.Seconds(kiln, unitsOfOut)
                        });
                        kilnOre -= unitsOfOut;
                        fuel += unitsOfOut;
                        // Retry the same batch with the grown fuel. No ore is used, and the pass
                        // still counts against the guard.
                        continue;
                    }
                }
                int burn = hasFuel ? SmeltRules.FuelNeeded(smelter, queued + batch, charge) : 0;
                s.Batches.Add(new SmeltBatch
                {
                    Ore = batch,
                    Fuel = burn,
                    Seconds = SmeltRules.Seconds(smelter, queued + batch)
                });
                ore -= batch;
                fuel -= burn;
                left -= batch;
                // Leftover charge after this batch, floored at zero. Example: charge 2, burn 8 and
                // 10 ore at 1 fuel each leaves 0.
                charge = hasFuel ? Math.Max(0f, charge + burn - (queued + batch) * smelter.FuelPerProduct) : 0f;
                // Later batches start on an empty machine.
                queued = 0;
            }
            return s;
        }

        private static int KilnTripCap(SmelterSpec kiln)
        {
            // At least 1, so a kiln with zero MaxOre still plans one unit per trip.
            return Math.Max(1, Math.Min(kiln.MaxOre, (int)Math.Floor((double)(420f / kiln.SecPerProduct + 0.0001f))));
        }

        // Which kiln input turns into the machine's fuel, empty when none does.
        public static string KilnInputOf(SmelterSpec kiln, string fuelItem)
        {
            // When several inputs make the fuel, the first matching conversion wins.
            foreach (KeyValuePair<string, string> c in kiln.Conversions)
            {
                if (c.Value == fuelItem)
                {
                    return c.Key;
                }
            }
            return "";
        }
    }
}
