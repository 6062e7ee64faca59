/*
 * Drives one smelting phase as a small state machine over a saved SmeltChainRecord that the port
 * loads and saves. Begin checks the phase and the body's owner, then resumes a matching unfinished
 * record or creates a new one. Tick then either plans while the stage is Planning or polls the
 * running job every half second while the stage is Fueling or Smelting. Planning picks a machine
 * and ore, gets a schedule from SmeltChainPlanner and a load from SmeltRules, and through the port
 * starts a smelt job, a chest fuel fetch or a kiln fuel job. Stop, BlockWith, End and Finish set
 * ended, so later Ticks only return Last, while Hold leaves the phase open.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Runs a smelting phase: loads batches into a nearby smelter until the wanted number of bars is made.
    /// When the smelter lacks fuel, it takes fuel from chests or makes it in a kiln. It keeps a saved record
    /// so an interrupted chain can resume. A refused job is tried once more. The phase stops with a status
    /// text when a machine stays occupied, ore runs out or batches keep giving nothing.
    /// </summary>
    public sealed class SmeltChainExecutor : ICampaignPhaseExecutor
    {
        /// <summary>
        /// The progress bar gains 0.01 for each full 120 seconds a smelt or fuel job has been
        /// running, up to BeatMax.
        /// </summary>
        public const double BeatSeconds = 120;
        /// <summary>
        /// Upper limit of that time bonus: at most eight hundredths, reached after 960 seconds of
        /// one job.
        /// </summary>
        public const double BeatMax = 0.08;
        /// <summary>
        /// How long WaitForMachine tolerates a full smelter or kiln, counted from the first wait,
        /// before it stops the phase as NoProgress.
        /// </summary>
        private const double MachineWaitSeconds = 600d;
        /// <summary>
        /// PollJob stops the chain as Stuck once the Restart verdicts counted for this run exceed
        /// this number. Begin resets the count when it resumes a record.
        /// </summary>
        private const int MaxRestarts = 8;
        /// <summary>
        /// Two finished jobs in a row that delivered nothing stop the chain. A job that delivered
        /// anything sets the count back to zero.
        /// </summary>
        private const int NoProgressLimit = 2;

        private readonly ISmeltChainPort port;
        /// <summary>
        /// Set by Begin and then read on each Tick for ownership, death, budget, danger and the
        /// shared board.
        /// </summary>
        private CampaignContext context;
        /// <summary>
        /// The persisted chain state. It is null until Begin gets past its early checks, and Reset
        /// clears it again.
        /// </summary>
        private SmeltChainRecord rec;
        private bool cancelled;
        private bool ended;
        /// <summary>
        /// Port time when the current wait for an occupied machine began. Zero means no wait is
        /// being timed.
        /// </summary>
        private double queueWaitStarted;
        /// <summary>
        /// Seconds collected from dt since the last poll. Polling happens only once this reaches
        /// 0.5, and BeginJob resets it.
        /// </summary>
        private float pollClock;
        /// <summary>
        /// Half of the units loaded but not yet received in the running smelt job. It is added to
        /// Total in Fraction so the bar moves before bars arrive.
        /// </summary>
        private double bonus;
        /// <summary>
        /// Port time when the current job was started or resumed. The time bonus is measured from
        /// it.
        /// </summary>
        private double jobStart;
        private double beat;
        /// <summary>
        /// Board keys that DeclareNeeds actually set. ClearNeeds removes exactly these and no
        /// others.
        /// </summary>
        private readonly List<string> publishedNeeds = new List<string>();
        /// <summary>
        /// Optional preferred machine prefab and ore, taken from the phase's second and third
        /// subjects. ChooseRoute ranks by them and OrderContainer reports the station.
        /// </summary>
        private string deviceHint = "";
        private string oreHint = "";

        public SmeltChainExecutor(ISmeltChainPort port)
        {
            // The port carries out every world action and persists the record, so a missing port
            // is refused at construction.
            this.port = port ?? throw new ArgumentNullException(nameof(port));
        }

        public CampaignPhaseKind Kind => CampaignPhaseKind.Smelt;
        public string StatusLine { get; private set; } = "";
        public string PlayerText { get; private set; } = "";
        public SmeltChainSchedule Schedule { get; private set; }
        public string ScheduleLine { get; private set; } = "";
        /// <summary>Materials the current plan lacks, published on the board at each planning step.</summary>
        public IReadOnlyList<StationMaterialNeed> Needs { get; private set; } = Array.Empty<StationMaterialNeed>();
        /// <summary>
        /// The live record, not a copy: callers see changes as the executor makes them.
        /// </summary>
        public SmeltChainRecord Record => rec;
        public CampaignPhaseProgress Last { get; private set; } = CampaignPhaseProgress.Running("idle", 0f, 0);
        /// <summary>
        /// True only between a successful Begin and any terminal step or Cancel. A Hold from Begin
        /// leaves rec null, so Active stays false.
        /// </summary>
        public bool Active => rec != null && !ended && !cancelled;

        /// <summary>
        /// Prepares a run, and every early exit returns a progress value instead of throwing. The
        /// only exceptions are for a null phase or context.
        /// </summary>
        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            if (phase == null) { throw new ArgumentNullException(nameof(phase)); }
            if (context == null) { throw new ArgumentNullException(nameof(context)); }
            // Reset comes first so board needs, hints and counters left by an earlier phase never
            // leak into this one.
            Reset();
            this.context = context;
            if (phase.Kind != CampaignPhaseKind.Smelt)
            {
                return End(CampaignPhaseProgress.Failed(CampaignBlock.Unsupported, "not a Smelt phase", false, 0f, 0), "");
            }
            // Primary is the output item when it is set; otherwise Item is used.
            string item = phase.Primary.Length > 0 ? phase.Primary : phase.Item;
            deviceHint = phase.Subjects.Count > 1 ? phase.Subjects[1] : "";
            oreHint = phase.Subjects.Count > 2 ? phase.Subjects[2] : "";
            if (item.Length == 0) { return End(CampaignPhaseProgress.Blocked(CampaignBlock.UnknownItem, "no output item named", false, 0f, 0), ""); }
            // Clamps the target into 1 to 400. For example, an Amount of 0 becomes 1 and an Amount
            // of 950 becomes 400.
            int wanted = Math.Max(1, Math.Min(400, phase.Amount));
            // Ownership is checked before death and before the ledger. Hold does not set ended,
            // and rec is still null at this point, so Tick reports "not started" until Begin runs
            // again.
            if (!context.ExecutorLeaseHeld || !port.Owned)
            {
                return Hold(CampaignBlock.ExecutorBusy, "not the owner of the body", true, "smeltchain.block.owner");
            }
            if (context.Dead) { return End(CampaignPhaseProgress.Failed(CampaignBlock.Dead, "the NPC is dead", false, 0f, 0), ""); }
            if (port.JournalHeld)
            {
                return Hold(CampaignBlock.ExecutorBusy, "an unresolved smelting ledger entry holds the pack", true, "smeltchain.block.journal");
            }
            // A saved record is resumed only if it is not terminal and names the same output.
            // Otherwise a fresh record replaces it.
            SmeltChainRecord existing = port.Load();
            if (existing != null && !existing.Terminal && existing.Output == item)
            {
                rec = existing;
                rec.Wanted = wanted;
                // When the phase reports more units done than the record's Total, BaseDone is
                // rebased to the phase count minus the chain's own Done, capped at 100000.
                if (phase.AmountDone > rec.Total)
                {
                    rec.BaseDone = Math.Min(100000, phase.AmountDone - rec.Done); // progress made outside the chain
                }
                // A stored job reference is polled once so units that arrived while nothing
                // watched are credited. The stage follows whether that job is still running.
                if (rec.JobRef.Length > 0)
                {
                    SmeltJobView view = port.Poll(rec.JobRef);
                    Credit(view);
                    jobStart = port.NowSeconds;
                    rec.Stage = view.Status == SmeltJobStatus.Running
                        ? (rec.JobIsFuel ? SmeltChainStage.Fueling : SmeltChainStage.Smelting) : SmeltChainStage.Planning;
                }
                else
                {
                    rec.Stage = SmeltChainStage.Planning;
                }
                // Failure and restart counters start over on each resume, so one earlier run
                // cannot use up this run's limits.
                rec.NoProgress = 0;
                rec.Restarts = 0;
                rec.Reason = "";
            }
            else
            {
                rec = new SmeltChainRecord
                {
                    Id = Guid.NewGuid().ToString("N"),
                    NpcId = port.NpcId,
                    World = port.WorldUid,
                    Commander = port.Commander,
                    CreatedUtcTicks = DateTime.UtcNow.Ticks,
                    Output = item,
                    Wanted = wanted,
                    BaseDone = Math.Max(0, phase.AmountDone),
                    PhaseId = phase.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Stage = SmeltChainStage.Planning
                };
            }
            // A target already met finishes at once, before anything is saved or started.
            if (rec.Remaining <= 0) { return Finish(); }
            // Nothing in the world is touched before the record is stored. If saving fails, the
            // phase fails as unverified.
            if (!port.Save(rec)) { return End(CampaignPhaseProgress.Failed(CampaignBlock.Unverified, "the smelting chain record could not be saved; nothing was started", true, 0f, 0), T("smeltchain.block.notsaved")); }
            return Running(T("smeltchain.st.plan", Name(item), rec.Remaining), Fraction());
        }

        /// <summary>
        /// One step of the state machine. The guard order matters: cancel, not started, ended,
        /// owner, death, then time budget, and only then the work of the current stage.
        /// </summary>
        public CampaignPhaseProgress Tick(float dt)
        {
            if (cancelled) { return Last = CampaignPhaseProgress.Blocked(CampaignBlock.Other, "cancelled", true, Fraction(), AmountDone()); }
            if (rec == null) { return Last = CampaignPhaseProgress.Blocked(CampaignBlock.Other, "not started", true, 0f, 0); }
            if (ended) { return Last; }
            CampaignContext ctx = context;
            // Unusable or large frame times count as zero. dt only feeds the poll clock, so a bad
            // frame can delay a poll but never cause an early one.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f || dt > 5f) { dt = 0f; }
            if (!ctx.ExecutorLeaseHeld || !port.Owned)
            {
                return Hold(CampaignBlock.ExecutorBusy, "not the owner of the body", true, "smeltchain.block.owner");
            }
            if (ctx.Dead)
            {
                // On death and when the budget runs out, units already received are credited
                // before the physical job is aborted.
                AbortJobKeepingCredit("the NPC died");
                return End(CampaignPhaseProgress.Failed(CampaignBlock.Dead, "the NPC died", false, Fraction(), AmountDone()), "");
            }
            if (ctx.Budget.SecondsLeft <= 0)
            {
                AbortJobKeepingCredit("time budget");
                // Hold leaves ended false, so the budget check repeats on each Tick while the
                // budget stays spent.
                return Hold(CampaignBlock.BudgetTime, "the phase time budget is spent", true, "smeltchain.block.budget");
            }
            try
            {
                pollClock += dt;
                switch (rec.Stage)
                {
                    case SmeltChainStage.Planning:
                        // Danger only holds back new batches. A job already running is still
                        // polled in the Fueling and Smelting branches.
                        if (ctx.ThreatNear || ctx.InCombat || ctx.Hazard)
                        {
                            StatusLine = T("smeltchain.st.danger");
                            return Last = CampaignPhaseProgress.Running("danger near: no new batch starts", Fraction(), AmountDone());
                        }
                        return DecidePlan();

                    case SmeltChainStage.Fueling:
                    case SmeltChainStage.Smelting:
                        if (pollClock < 0.5f) { return Last; }  // not every frame
                        pollClock = 0;
                        return PollJob();

                    default:
                        // The Done and Blocked stages have no work left, so the last report is
                        // repeated.
                        return Last;
                }
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException from the port or the rules stops the chain as
                // Inconsistent after the current job's credit is kept.
                AbortJobKeepingCredit(exception.Message);
                return Stop(CampaignBlock.Inconsistent, "operation stopped: " + exception.Message, false, "smeltchain.block.unverified");
            }
        }

        /// <summary>
        /// One decision, in order: finish, resume an interrupted job, wait for fetched fuel, choose a machine,
        /// then load ore or make fuel.
        /// </summary>
        private CampaignPhaseProgress DecidePlan()
        {
            SmeltChainRecord chain = rec;
            if (chain.Remaining <= 0) { return Finish(); }
            // Hard cap of 40 started jobs, smelting and kiln together, for one chain.
            if (chain.Jobs + chain.KilnJobs >= 40)
            {
                return Stop(CampaignBlock.NoProgress, "too many batches for one chain", false, "smeltchain.block.jobs");
            }

            // an interrupted job is started again with what it expected
            if (chain.JobRef.Length > 0 && chain.JobMachine.Length > 0 && chain.JobOre.Length > 0)
            {
                SmeltJobView view = port.Poll(chain.JobRef);
                // Restarts only a job the port still knows, that has stopped without completing
                // and that expected output. The same machine, input and expected count are used
                // again.
                if (view.Status != SmeltJobStatus.Running && view.Status != SmeltJobStatus.None && view.Status != SmeltJobStatus.Completed && view.Expected > 0)
                {
                    // A fuel job asks for the record's Fuel item and a smelt job asks for the
                    // Output. Either way it uses the machine and input saved when the job first
                    // started.
                    SmeltJobStart restart = port.StartJob(chain.JobMachine, chain.JobOre, chain.JobIsFuel ? chain.Fuel : chain.Output, view.Expected);
                    // A refused restart goes through the same one-retry rule as a refused new job.
                    if (!restart.Accepted) { return Refused(restart); }
                    BeginJob(restart.Reference, chain.JobIsFuel);
                    StatusLine = T("smeltchain.st.resume", Name(chain.JobIsFuel ? chain.Fuel : chain.Output), view.Expected);
                    if (!port.Save(chain)) { port.AbortJob("record not saved"); return Stop(CampaignBlock.Unverified, "the chain record was not saved after the job resumed", true, "smeltchain.block.notsaved"); }
                    return Last = CampaignPhaseProgress.Running("resuming the interrupted job", Fraction(), AmountDone());
                }
            }

            // A chest fetch is in progress, so no new decision is made until the port reports it
            // finished.
            if (port.FuelFetchBusy)
            {
                StatusLine = T("smeltchain.st.fetching");
                return Last = CampaignPhaseProgress.Running("waiting for fuel from a chest", Fraction(), AmountDone());
            }

            IReadOnlyList<SmeltMachineView> machines = port.Machines();
            SmeltMachineView unusable;
            (SmeltMachineView Machine, string Ore)? route = ChooseRoute(machines, chain.Output, deviceHint, oreHint,
                item => Math.Max(0, port.Held(item) - port.Protected(item)), out unusable);
            if (route == null)
            {
                // No usable route exists. A machine that could make the output but is not usable
                // explains the block; otherwise the missing machine is reported.
                if (unusable != null) { return BlockForMachine(unusable); }
                return OrderContainer(chain.Output);
            }
            SmeltMachineView machine = route.Value.Machine;
            string ore = route.Value.Ore;
            SmelterSpec spec = machine.Spec;
            // Machine and ore are written to the record at each plan, so they show the latest
            // choice even if no job starts.
            chain.Machine = machine.Prefab;
            chain.Ore = ore;
            int oreAvail = Math.Max(0, port.Held(ore) - port.Protected(ore));
            string fuelItem = spec.UsesFuel ? spec.FuelItem : "";
            int coalAvail = fuelItem.Length > 0 ? Math.Max(0, port.Held(fuelItem) - port.Protected(fuelItem)) : 0;
            // A kiln is looked up only when the smelter burns fuel, and it must be able to turn
            // some input into that fuel.
            SmeltMachineView kiln = ChooseKiln(machines, fuelItem, machine);
            string kilnInput = kiln != null ? SmeltChainPlanner.KilnInputOf(kiln.Spec, fuelItem) : "";
            int kilnAvail = kilnInput.Length > 0 ? Math.Max(0, port.Held(kilnInput) - port.Protected(kilnInput)) : 0;

            // The schedule is advisory: it feeds ScheduleLine and the published needs. The load
            // that actually starts is decided by SmeltRules.PlanLoad below.
            SmeltChainSchedule schedule = SmeltChainPlanner.Plan(spec, machine.Obs, chain.Remaining, oreAvail, coalAvail,
                kiln != null ? kiln.Spec : null, kilnAvail);
            Schedule = schedule;
            ScheduleLine = schedule.Batches.Count == 0 ? ""
                : T("smeltchain.st.schedule", Name(chain.Output), schedule.Units, schedule.Batches.Count, schedule.FuelUsed,
                    ((int)Math.Ceiling(schedule.Seconds)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Needs are republished at every plan, so the board always shows the shortages of the
            // latest schedule.
            DeclareNeeds(ore, oreAvail, schedule, fuelItem, kilnInput, kiln != null);

            if (oreAvail <= 0)
            {
                return Stop(CampaignBlock.MissingMaterial, "no " + ore + " left to smelt", true, "smeltchain.block.ore", Name(chain.Output), Name(ore), chain.Remaining);
            }
            // Free ore slots in the chosen smelter. A full queue is waited out rather than treated
            // as a failure.
            int free = spec.MaxOre - machine.Obs.Queued;
            if (free <= 0) { return WaitForMachine(machine, "smeltchain.st.full"); }
            // At most the remaining bars and at most the free slots. For example, with 7 bars
            // remaining and 3 free slots, 3 are requested.
            int requested = Math.Min(chain.Remaining, free);
            SmeltLoadPlan load = SmeltRules.PlanLoad(spec, machine.Obs, ore, requested, port.Held(ore), port.Protected(ore),
                fuelItem.Length > 0 ? port.Held(fuelItem) : 0, fuelItem.Length > 0 ? port.Protected(fuelItem) : 0, 4, 420f);

            if (load.Ok)
            {
                // A successful load ends any running wait for an occupied machine.
                queueWaitStarted = 0d;
                return StartSmelt(machine, ore, load.Ore);
            }
            switch (load.Refusal)
            {
                case SmeltReason.NoFuel:
                case SmeltReason.ProtectedFuel:
                    // Missing or protected fuel leads to the fuel step. It is sized for the ore
                    // about to be loaded, capped by the ore on hand.
                    return MakeFuel(machine, kiln, kilnInput, kilnAvail, fuelItem, coalAvail, Math.Min(requested, oreAvail), schedule);

                case SmeltReason.SmelterFull:
                case SmeltReason.FuelFull:
                case SmeltReason.WaitBudget:
                    return WaitForMachine(machine, "smeltchain.st.full");

                case SmeltReason.NoOre:
                case SmeltReason.ProtectedOre:
                    return Stop(CampaignBlock.MissingMaterial, "no " + ore + " left to smelt", true, "smeltchain.block.ore", Name(chain.Output), Name(ore), chain.Remaining);

                case SmeltReason.NotConvertible:
                case SmeltReason.SmelterUnsupported:
                    return Stop(CampaignBlock.Unsupported, "the machine cannot smelt " + ore, false, "smeltchain.block.unsupported");

                // Any refusal not listed above stops the chain without retry and names the refusal
                // in the detail.
                default:
                    return Stop(CampaignBlock.Other, "the loading rule refuses: " + load.Refusal, false, "smeltchain.block.unverified");
            }
        }

        /// <summary>Fuel step toward the plan: chests first, then the kiln.</summary>
        private CampaignPhaseProgress MakeFuel(SmeltMachineView smelter, SmeltMachineView kiln, string kilnInput,
            int kilnAvail, string fuel, int coalAvail, int wantedOre, SmeltChainSchedule schedule)
        {
            SmeltChainRecord chain = rec;
            SmelterSpec spec = smelter.Spec;
            // Works out how much fuel the smelter should get now. For example, with 3 open fuel
            // slots, 10 fuel needed for the whole queue and 1 fuel held, target is 3 and shortage
            // is 2.
            int slots = SmeltRules.FuelSlots(spec, smelter.Obs.Fuel);
            int total = SmeltRules.FuelNeeded(spec, (long)smelter.Obs.Queued + (long)wantedOre, smelter.Obs.Fuel);
            int target = Math.Min(total, Math.Max(slots, 1));    // one set when nothing is burning
            // At least one unit is always asked for, even when held fuel seems to cover the
            // target, because the loading rule still refused.
            int shortage = Math.Max(1, target - coalAvail);
            // a nearby chest beats the kiln
            int inChests = fuel.Length > 0 ? port.FuelInChests(fuel) : 0;
            // A fetch that cannot start, or chests with no fuel, falls through to the kiln.
            if (inChests > 0 && port.StartFuelFetch(fuel, Math.Min(shortage, inChests), out string fetchIssue))
            {
                StatusLine = T("smeltchain.st.fetching");
                return Last = CampaignPhaseProgress.Running("fetching fuel from a chest", Fraction(), AmountDone());
            }
            if (kiln == null || kilnInput.Length == 0)
            {
                return Stop(CampaignBlock.MissingMaterial, "the machine needs " + fuel + " and nothing here makes it", true, "smeltchain.block.fuel", Name(chain.Output), Name(fuel), shortage);
            }
            // Free input slots in the kiln. A full kiln is waited on with the same time limit as a
            // full smelter.
            int free = kiln.Spec.MaxOre - kiln.Obs.Queued;
            if (free <= 0) { return WaitForMachine(kiln, "smeltchain.st.kilnfull"); }
            if (kilnAvail <= 0)
            {
                return Stop(CampaignBlock.MissingMaterial, "the kiln has no " + kilnInput + " to burn", true, "smeltchain.block.kilninput", Name(fuel), Name(kilnInput), shortage);
            }
            // The kiln batch is the smallest of the fuel shortage, the kiln's free slots and the
            // kiln input on hand.
            int batch = Math.Min(Math.Min(shortage, free), kilnAvail);
            queueWaitStarted = 0d;
            return StartFuel(kiln, kilnInput, fuel, batch);
        }

        /// <summary>
        /// Shared wait for a full smelter or kiln. One timer covers both, and it is reset only when
        /// a load or kiln batch actually starts.
        /// </summary>
        private CampaignPhaseProgress WaitForMachine(SmeltMachineView machine, string statusKey)
        {
            // The first call starts the timer. Later calls compare against it until
            // MachineWaitSeconds have passed.
            if (queueWaitStarted <= 0) { queueWaitStarted = port.NowSeconds; }
            if (port.NowSeconds - queueWaitStarted > MachineWaitSeconds)
            {
                queueWaitStarted = 0d;
                return Stop(CampaignBlock.NoProgress, "the machine stays occupied", true, "smeltchain.block.occupied", machine.Prefab);
            }
            StatusLine = T(statusKey, machine.Prefab, machine.Obs.Queued);
            return Last = CampaignPhaseProgress.Running("waiting for a machine that is occupied", Fraction(), AmountDone());
        }

        /// <summary>
        /// Starts a smelt job for the given units and records where it runs, so DecidePlan can
        /// restart it with the same inputs if it is interrupted.
        /// </summary>
        private CampaignPhaseProgress StartSmelt(SmeltMachineView machine, string ore, int units)
        {
            SmeltChainRecord chain = rec;
            SmeltJobStart start = port.StartJob(machine.Prefab, ore, chain.Output, units);
            // A refused start changes no counters beyond NoProgress in Refused; Jobs is counted
            // only for accepted jobs.
            if (!start.Accepted) { return Refused(start); }
            BeginJob(start.Reference, false);
            chain.Jobs++;
            chain.JobMachine = machine.Prefab;
            chain.JobOre = ore;
            StatusLine = T("smeltchain.st.smelt", Name(chain.Output), chain.Total, chain.Wanted, port.JobLine);
            // If the record cannot be stored after the job was accepted, the job is aborted so no
            // burning goes unrecorded.
            if (!port.Save(chain)) { port.AbortJob("record not saved"); return Stop(CampaignBlock.Unverified, "the chain record was not saved after the job started", true, "smeltchain.block.notsaved"); }
            return Last = CampaignPhaseProgress.Running(ScheduleLine.Length > 0 ? Clip(ScheduleLine) : "smelting " + units + " " + ore,
                Fraction(), AmountDone());
        }

        /// <summary>
        /// Starts a kiln job that turns the kiln input into the smelter's fuel. Fuel units are
        /// later taken in by Credit but never counted as bars.
        /// </summary>
        private CampaignPhaseProgress StartFuel(SmeltMachineView kiln, string input, string fuel, int units)
        {
            SmeltChainRecord chain = rec;
            SmeltJobStart start = port.StartJob(kiln.Prefab, input, fuel, units);
            if (!start.Accepted) { return Refused(start); }
            BeginJob(start.Reference, true);
            chain.KilnJobs++;
            chain.Fuel = fuel;
            chain.Kiln = kiln.Prefab;
            chain.JobMachine = kiln.Prefab;
            chain.JobOre = input;
            StatusLine = T("smeltchain.st.fuel", Name(fuel), Name(kiln.Prefab), units, port.JobLine);
            if (!port.Save(chain)) { port.AbortJob("record not saved"); return Stop(CampaignBlock.Unverified, "the chain record was not saved after the job started", true, "smeltchain.block.notsaved"); }
            return Last = CampaignPhaseProgress.Running("making " + units + " " + fuel, Fraction(), AmountDone());
        }

        /// <summary>
        /// Makes a started or restarted job the current one and switches the stage to Fueling or
        /// Smelting.
        /// </summary>
        private void BeginJob(string reference, bool fuel)
        {
            SmeltChainRecord chain = rec;
            // Credit is reset only for a new reference. A restart that returns the same reference
            // keeps what was already counted, so units are not counted twice.
            if (reference != chain.JobRef) { chain.JobCredited = 0; }
            chain.JobRef = reference;
            chain.JobIsFuel = fuel;
            chain.Stage = fuel ? SmeltChainStage.Fueling : SmeltChainStage.Smelting;
            pollClock = 0f;
            jobStart = port.NowSeconds;
            // Clears the time bonus so the bar's estimate starts over with each job.
            beat = 0d;
        }

        /// <summary>
        /// Handles a job start the port did not accept. A Block verdict ends the phase; other
        /// refusals get one more attempt.
        /// </summary>
        private CampaignPhaseProgress Refused(SmeltJobStart start)
        {
            SmeltChainRecord chain = rec;
            SmeltChainVerdict verdict = SmeltChainRules.Classify(start.Reason);
            if (verdict.Action == SmeltChainAction.Block) { return BlockWith(verdict, start.Refusal); }
            // The second refusal in a row, or any refusal after a batch that delivered nothing,
            // stops the chain. NoProgress is shared with PollJob.
            if (++chain.NoProgress >= 2)
            {
                return Stop(CampaignBlock.NoProgress, Clip("the smelting job was refused: " + start.Refusal), false, "smeltchain.block.progress", start.Refusal);
            }
            // one repeat
            port.Save(chain);
            // The stage is left as it was, so the next Tick makes a fresh decision and may try the
            // same start again.
            StatusLine = T("smeltchain.st.retry", start.Refusal);
            return Last = CampaignPhaseProgress.Running(Clip("job refused, trying again: " + start.Refusal), Fraction(), AmountDone());
        }

        /// <summary>Progress reports and the interruption rules of the chain.</summary>
        private CampaignPhaseProgress PollJob()
        {
            SmeltChainRecord chain = rec;
            SmeltJobView view = port.Poll(chain.JobRef);
            int credited = Credit(view);

            if (view.Status == SmeltJobStatus.Running)
            {
                // a sliding estimate inside the burning job, so the bar does not stand still waiting for ore to arrive
                bonus = chain.JobIsFuel ? 0 : 0.5 * Math.Max(0, view.Loaded - view.Received);
                // Worked example: 250 seconds into a job gives floor(250/120) = 2, so beat is
                // 0.02, capped at BeatMax.
                beat = Math.Min(BeatMax, Math.Floor(Math.Max(0, port.NowSeconds - jobStart) / BeatSeconds) * 0.01);
                StatusLine = chain.JobIsFuel
                    ? T("smeltchain.st.fuel", Name(chain.Fuel), Name(chain.Kiln), view.Loaded, port.JobLine)
                    : T("smeltchain.st.smelt", Name(chain.Output), chain.Total, chain.Wanted, port.JobLine);
                // While running, the record is stored only when new units arrived, not on every
                // poll.
                if (credited > 0) { port.Save(chain); }
                return Last = CampaignPhaseProgress.Running("smelting: " + chain.Total + "/" + chain.Wanted, Fraction(), AmountDone());
            }

            bonus = 0;
            beat = 0;
            bool smelted = view.Received > 0;
            bool wasFuel = chain.JobIsFuel;
            // Back to Planning, but JobRef stays set. DecidePlan restarts the job if the port now
            // reports it stopped before completing with output still expected.
            chain.Stage = SmeltChainStage.Planning;
            if (smelted) { chain.NoProgress = 0; } else { chain.NoProgress++; }
            // A completed job always means replan. Other end states are judged by SmeltChainRules
            // from the port's reason.
            SmeltChainVerdict verdict = view.Status == SmeltJobStatus.Completed
                ? new SmeltChainVerdict(SmeltChainAction.Replan, CampaignBlock.None, true, false, "")
                : SmeltChainRules.Classify(view.Reason);
            if (verdict.Action == SmeltChainAction.Restart) { chain.Restarts++; }
            // Ok and Finished are normal endings and leave Reason empty. Any other reason is
            // stored by name.
            chain.Reason = view.Reason == SmeltReason.Ok || view.Reason == SmeltReason.Finished ? "" : view.Reason.ToString();

            if (verdict.Action == SmeltChainAction.Block)
            {
                port.Save(chain);
                return BlockWith(verdict, "");
            }
            // Checked after the block test but before the empty-batch test, so an interrupted job
            // is judged by MaxRestarts first.
            if (chain.Restarts > MaxRestarts)
            {
                return Stop(CampaignBlock.Stuck, "the job keeps being interrupted (" + view.Reason + ")", false, "smeltchain.block.progress", view.Reason.ToString());
            }
            if (chain.NoProgress >= NoProgressLimit)
            {
                return Stop(CampaignBlock.Stuck, Clip("two batches in a row gave nothing (" + (wasFuel ? "fuel" : "bars") + ", last reason " + view.Reason + ")"), false, "smeltchain.block.progress", view.Reason.ToString());
            }
            // Reaching the target finishes here without the extra save, since Finish stores the
            // record itself.
            if (chain.Remaining <= 0) { return Finish(); }
            if (!port.Save(chain)) { return Stop(CampaignBlock.Unverified, "the chain record was not saved", true, "smeltchain.block.notsaved"); }
            return Last = CampaignPhaseProgress.Running(Clip("batch finished; planning the next one"), Fraction(), AmountDone());
        }

        /// <summary>
        /// Counts the output of the current job once; fuel jobs do not count toward the bars.
        /// </summary>
        /// <returns>Freshly credited units.</returns>
        private int Credit(SmeltJobView view)
        {
            SmeltChainRecord chain = rec;
            if (view.Received <= chain.JobCredited) { return 0; }
            int fresh = view.Received - chain.JobCredited;
            chain.JobCredited = view.Received;
            // Fuel output still moves JobCredited forward but not Done, so it can never be counted
            // toward the bars later.
            if (chain.JobIsFuel) { return 0; }
            // Done is capped at 100000 so a misreported count cannot grow it without bound.
            chain.Done = Math.Min(100000, chain.Done + fresh);
            return fresh;
        }

        /// <summary>Cancel and death: whatever was already burned stays; the physical burn is stopped.</summary>
        private void AbortJobKeepingCredit(string reason)
        {
            SmeltChainRecord chain = rec;
            // Acts only when a job is on record and the stage is Fueling or Smelting. In any other
            // state there is nothing to abort.
            if (chain == null || chain.JobRef.Length == 0) { return; }
            if (chain.Stage != SmeltChainStage.Smelting && chain.Stage != SmeltChainStage.Fueling) { return; }
            try
            {
                // A failed final poll is ignored, so the physical job is still aborted even if its
                // last units cannot be credited.
                SmeltJobView view = port.Poll(chain.JobRef);
                Credit(view);
            }
            catch (InvalidOperationException)
            {
            }
            port.AbortJob(reason);
            // After the abort the record returns to Planning and is stored, so a later Begin plans
            // afresh instead of polling a dead job.
            chain.Stage = SmeltChainStage.Planning;
            port.Save(chain);
        }

        // ---------------------------------------------------------------- decisions

        private static (SmeltMachineView Machine, string Ore)? ChooseRoute(IReadOnlyList<SmeltMachineView> machines,
            string output, string deviceHint, string oreHint, Func<string, int> available, out SmeltMachineView unusable)
        {
            unusable = null;
            List<(SmeltMachineView Machine, string Ore)> usable = new List<(SmeltMachineView, string)>();
            foreach (SmeltMachineView machine in machines)
            {
                if (machine == null || machine.Spec == null) { continue; }
                foreach (KeyValuePair<string, string> conversion in machine.Spec.Conversions)
                {
                    if (conversion.Value != output) { continue; }
                    if (machine.Usable) { usable.Add((machine, conversion.Key)); continue; }
                    if (unusable == null) { unusable = machine; }
                }
            }
            if (usable.Count == 0) { return null; }
            // Cleared when a route exists, so callers only see an unusable machine when nothing at
            // all can be used.
            unusable = null;
            // ore on hand first, then the hinted machine and ore, then the nearest
            return usable.OrderBy(x => available(x.Ore) > 0 ? 0 : 4)
                .ThenBy(x => (deviceHint.Length > 0 && x.Machine.Prefab == deviceHint ? 0 : 2) + (oreHint.Length > 0 && x.Ore == oreHint ? 0 : 1))
                .ThenBy(x => x.Machine.Distance)
                .ThenBy(x => x.Machine.Prefab, StringComparer.Ordinal)
                .ThenBy(x => x.Ore, StringComparer.Ordinal)
                .First();
        }

        /// <summary>
        /// Picks the nearest usable machine, other than one with the smelter's prefab, that can
        /// turn some input into the fuel. Prefab name breaks ties.
        /// </summary>
        private static SmeltMachineView ChooseKiln(IReadOnlyList<SmeltMachineView> machines, string fuelItem, SmeltMachineView smelter)
        {
            if (fuelItem.Length == 0) { return null; }
            return machines.Where(m => m != null && m.Usable && m.Prefab != smelter.Prefab && SmeltChainPlanner.KilnInputOf(m.Spec, fuelItem).Length > 0)
                .OrderBy(m => m.Distance).ThenBy(m => m.Prefab, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// Explains why a machine that could make the output cannot be used. The checks run in
        /// order: unsupported, forbidden, roof, blocked, then a generic missing station.
        /// </summary>
        private CampaignPhaseProgress BlockForMachine(SmeltMachineView machine)
        {
            if (!machine.Spec.Supported) { return Stop(CampaignBlock.Unsupported, "the machine cannot be operated", false, "smeltchain.block.unsupported"); }
            if (!machine.Allowed) { return BlockWith(SmeltChainRules.Classify(SmeltReason.SmelterForbidden), ""); }
            if (machine.Spec.RequiresRoof && !machine.RoofOk) { return BlockWith(SmeltChainRules.Classify(SmeltReason.SmelterRoof), ""); }
            if (machine.Blocked) { return BlockWith(SmeltChainRules.Classify(SmeltReason.SmelterBlocked), ""); }
            return Stop(CampaignBlock.MissingStation, "no usable machine", false, "smeltchain.block.lost");
        }

        /// <summary>
        /// Ends the phase when nothing nearby can make the output. Before that it asks for a
        /// station on the board, chosen from the device hint or else the first valid recipe hint.
        /// </summary>
        private CampaignPhaseProgress OrderContainer(string output)
        {
            SmeltRecipeHint recipe = port.Recipes(output).FirstOrDefault(h => h != null && h.Valid);
            string station = deviceHint.Length > 0 ? deviceHint : ((recipe != null ? recipe.Machine : null) ?? "");
            if (station.Length > 0)
            {
                // The board key is the station name in lower case, so the same station is
                // requested under one key whatever its casing.
                context.Board.Set("need.station." + station.ToLowerInvariant(), "sm:" + station);
            }
            return Stop(CampaignBlock.MissingContainer, "no loaded machine converts anything into " + output, false, "smeltchain.block.nomachine",
                Name(output), station.Length > 0 ? station : "?");
        }

        // ---------------------------------------------------------------- final states

        private CampaignPhaseProgress Finish()
        {
            SmeltChainRecord chain = rec;
            CampaignContext ctx = context;
            chain.Stage = SmeltChainStage.Done;
            chain.JobRef = "";
            chain.JobCredited = 0;
            chain.Reason = "";
            ClearNeeds();
            if (!port.Save(chain))
            {
                return End(CampaignPhaseProgress.Failed(CampaignBlock.Unverified, "the finished chain record was not saved", true, Fraction(), AmountDone()), T("smeltchain.block.notsaved"));
            }
            // The total made is published under the output's lower-case name for later phases to
            // read.
            ctx.Board.Set("smelt." + chain.Output.ToLowerInvariant(), "units=" + chain.Total);
            string text = T("smeltchain.done", Name(chain.Output), chain.Total, chain.Wanted, port.Held(chain.Output));
            StatusLine = text;
            // End sets Last, which is why Last is returned here.
            End(CampaignPhaseProgress.Done(Clip("smelted " + chain.Output + ": " + chain.Total + " of " + chain.Wanted), AmountDone()), text);
            return Last;
        }

        /// <summary>
        /// Ends the phase with a verdict's text. A verdict that asks a question becomes a
        /// non-retryable NeedHelp block carrying the player text.
        /// </summary>
        private CampaignPhaseProgress BlockWith(SmeltChainVerdict verdict, string detail)
        {
            string text = T(verdict.TextKey.Length > 0 ? verdict.TextKey : "smeltchain.block.unverified");
            string technical = Clip("smelting stopped: " + verdict.Block + (detail.Length > 0 ? " (" + detail + ")" : ""));
            // The record is marked Blocked and stored, so a later Begin will not resume it if
            // Blocked counts as Terminal.
            if (rec != null) { rec.Stage = SmeltChainStage.Blocked; port.Save(rec); }
            StatusLine = text;
            PlayerText = text;
            ended = true;
            if (verdict.Question)
            {
                return Last = new CampaignPhaseProgress(CampaignPhaseState.Blocked, technical, Fraction(), CampaignBlock.NeedHelp, false, text, AmountDone());
            }
            return Last = CampaignPhaseProgress.Blocked(verdict.Block, technical, verdict.Retryable, Fraction(), AmountDone());
        }

        /// <summary>
        /// General terminal stop: stores the clipped detail as the record's Reason, marks the
        /// record Blocked and ends the phase.
        /// </summary>
        private CampaignPhaseProgress Stop(CampaignBlock block, string detail, bool retryable, string key, params object[] args)
        {
            string text = T(key, args);
            if (rec != null) { rec.Stage = SmeltChainStage.Blocked; rec.Reason = Clip(detail); port.Save(rec); }
            StatusLine = text;
            PlayerText = text;
            ended = true;
            return Last = CampaignPhaseProgress.Blocked(block, Clip(detail), retryable, Fraction(), AmountDone());
        }

        /// <summary>
        /// Reports a block without touching the record or setting ended, so the caller can Tick
        /// again once the cause is gone.
        /// </summary>
        private CampaignPhaseProgress Hold(CampaignBlock block, string detail, bool retryable, string key)
        {
            // nothing recorded, nothing burned: a busy body or an unfinished ledger entry
            string text = T(key);
            StatusLine = text;
            PlayerText = text;
            return Last = CampaignPhaseProgress.Blocked(block, Clip(detail), retryable, Fraction(), AmountDone());
        }

        /// <summary>
        /// Ends without changing the record. Used for failures before a record exists and for
        /// Finish.
        /// </summary>
        private CampaignPhaseProgress End(CampaignPhaseProgress progress, string playerText)
        {
            ended = true;
            PlayerText = playerText;
            StatusLine = playerText;
            return Last = progress;
        }

        /// <summary>
        /// Running report used only by Begin. It clips the status for the progress value but keeps
        /// StatusLine in full.
        /// </summary>
        private CampaignPhaseProgress Running(string status, float fraction)
        {
            StatusLine = status;
            return Last = CampaignPhaseProgress.Running(Clip(status), fraction, AmountDone());
        }

        /// <summary>
        /// Publishes the schedule's shortages as needs. Ore is reported as total wanted against the
        /// amount held: a shortage of 5 with 3 held gives a need of 8 with 3 present.
        /// </summary>
        private void DeclareNeeds(string ore, int oreAvail, SmeltChainSchedule schedule, string fuel, string kilnInput, bool hasKiln)
        {
            ClearNeeds();
            List<StationMaterialNeed> list = new List<StationMaterialNeed>();
            if (schedule.OreShort > 0) { list.Add(new StationMaterialNeed(ore, schedule.OreShort + oreAvail, oreAvail)); }
            // Missing fuel is published only when no kiln can make it. With a kiln, the kiln input
            // shortage below is published instead.
            if (schedule.FuelShort > 0 && fuel.Length > 0 && !hasKiln) { list.Add(new StationMaterialNeed(fuel, schedule.FuelShort, 0)); }
            if (schedule.KilnInputShort > 0 && kilnInput.Length > 0) { list.Add(new StationMaterialNeed(kilnInput, schedule.KilnInputShort, 0)); }
            Needs = list;
            foreach (StationMaterialNeed need in list)
            {
                string key = "need." + need.Item.ToLowerInvariant();
                // Only keys the board accepts are remembered, so ClearNeeds removes nothing it did
                // not set.
                if (context.Board.Set(key, need.Item + "=" + need.Missing))
                {
                    publishedNeeds.Add(key);
                }
            }
        }

        private void ClearNeeds()
        {
            // Reset runs before the first context is set, so the board is skipped when no context
            // exists yet.
            if (context != null)
            {
                foreach (string key in publishedNeeds) { context.Board.Remove(key); }
            }
            publishedNeeds.Clear();
            Needs = Array.Empty<StationMaterialNeed>();
        }

        /// <summary>
        /// Cancel keeps the credit of a running job, aborts it and ends the phase. Tick reports
        /// "cancelled" afterwards.
        /// </summary>
        public void Cancel(string reason)
        {
            cancelled = true;
            // A null reason is replaced for the abort only. The progress text simply gets an empty
            // reason.
            AbortJobKeepingCredit(reason ?? "cancelled");
            StatusLine = "";
            ended = true;
            Last = CampaignPhaseProgress.Blocked(CampaignBlock.Other, Clip("cancelled: " + reason), true, Fraction(), AmountDone());
        }

        /// <summary>
        /// Leaving is allowed only while no smelting ledger entry holds the pack.
        /// </summary>
        public bool IsSafeToLeave() => !port.JournalHeld;

        /// <summary>
        /// Returns every per-run field to its idle value. Needs on the board are cleared before
        /// context and rec are replaced.
        /// </summary>
        private void Reset()
        {
            ClearNeeds();
            rec = null;
            cancelled = ended = false;
            queueWaitStarted = 0d;
            pollClock = 0f;
            Schedule = null;
            ScheduleLine = "";
            bonus = 0d;
            beat = 0d;
            jobStart = 0d;
            deviceHint = oreHint = "";
            StatusLine = "";
            PlayerText = "";
            Last = CampaignPhaseProgress.Running("idle", 0f, 0);
        }

        /// <summary>
        /// The reported amount is the chain's Total, limited to 1600.
        /// </summary>
        private int AmountDone() => rec != null ? Math.Min(rec.Total, 1600) : 0;

        /// <summary>
        /// Bar value in 0 to 1. Below the target it is capped at 0.99; for example, Wanted 10,
        /// Total 4, bonus 1 and beat 0.02 give 0.52. Reaching the target gives exactly 1.
        /// </summary>
        private float Fraction()
        {
            if (rec == null || rec.Wanted <= 0) { return 0f; }
            return rec.Total >= rec.Wanted ? 1f : (float)Math.Min(0.99, (rec.Total + bonus) / rec.Wanted + beat);
        }

        private string T(string key, params object[] args) => port.Text(key, args);
        /// <summary>
        /// An empty item gives an empty name without calling the port.
        /// </summary>
        private string Name(string item) => item.Length > 0 ? port.ItemName(item) : "";

        /// <summary>
        /// Keeps details at most 160 characters: longer text is cut to 159 characters plus an
        /// ellipsis.
        /// </summary>
        private static string Clip(string text)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            return text.Length > 160 ? text.Substring(0, 159) + "…" : text;
        }
    }
}
