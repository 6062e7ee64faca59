/*
 * Runs a companion's multi-leg logistics errands: sorting the carried load into base chests,
 * taking items out of chests, fetching and returning a borrowed tool, and upgrading worn gear.
 * Each errand is a list of legs, built by a Begin method, by OfferToolFetch or by an idle trigger,
 * then snapshotted by Arm. Update advances it through Step one leg at a time: deposit and return
 * legs go to CompanionHaul goal trips, while take and upgrade legs go to CompanionEconomy chain
 * tasks. While idle on the ZDO owner, Update polls the loan watcher, the automatic unload and the
 * upgrade check, each on its own timer. Finish clears the legs and sends the report down the
 * return, upgrade, fetch or sort/restock path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Walks a sorting plan out as a queue of single-stop trips. Mechanism, not policy - what goes where was decided by
/// <see cref="BaseLogisticsRules"/>. Every leg re-plans a fresh vector, so a box that filled up since the plan was made is
/// just seen as full.
/// </summary>
public sealed class CompanionLogistics : MonoBehaviour
{
    /// <summary>
    /// Caps how many chest-and-prefab groups one errand gets. Begin stops adding with a break and
    /// BeginRestock cuts the groups with Take, so any groups beyond the twelfth are not carried.
    /// </summary>
    internal const int MaximumLegs = 12;
    /// <summary>
    /// A leg that has not started within this many seconds of legStartedAt is marked done and
    /// skipped, so one stuck chest cannot hold up the rest of the plan.
    /// </summary>
    internal const float LegWaitSeconds = 30f;
    /// <summary>
    /// Whole-errand limit, measured from startedAt in Step. A trip still running after 900 s, or 15
    /// minutes, is aborted and reported with the time reason.
    /// </summary>
    internal const float TotalSeconds = 900f;

    /// <summary>Retry cooldown after a refused tool return.</summary>
    internal const float ReturnRetrySeconds = 60f;

    /// <summary>
    /// The current errand, and Active is true exactly while it holds legs. Finish reads the errand
    /// kind from the flags of legs[0], except Upgrade, which is looked up across all legs because
    /// an upgrade errand puts its material take legs first.
    /// </summary>
    private readonly List<Leg> legs = new List<Leg>();

    /// <summary>Tool borrowed from a base chest. Persisted so it survives a reload.</summary>
    internal BorrowedToolLedger Loan { get; } = new BorrowedToolLedger();

    /// <summary>Persistent key of the loan record. Synced on this instance's ZDO.</summary>
    internal const string LoanKey = "lc_gl_borrow";

    /// <summary>A lost loan record is reported once per session.</summary>
    private bool loanLoaded;
    /// <summary>
    /// Set once the lost-record message has been told.
    /// </summary>
    private bool loanLostSaid;
    /// <summary>
    /// LoanStep runs at most once every 2 s.
    /// </summary>
    private float nextLoanCheck;
    /// <summary>
    /// Set 60 s ahead after each return attempt or settled return. Until then LoanStep starts no
    /// new automatic return.
    /// </summary>
    private float returnCooldownUntil;
    /// <summary>
    /// Starts at -1000 so that unscaledTime - askedAt already exceeds 600 on the first check, and
    /// the first permission request is never held back.
    /// </summary>
    private float askedAt = -1000f;

    /// <summary>
    /// The moment the current lc_last_command value was first noticed. ReturnHeldByStop passes its
    /// age to ToolReturnGate.
    /// </summary>
    private float commandSeenAt;

    /// <summary>Remembers the last command seen, so the time it arrived can be stamped.</summary>
    private long seenCommand = long.MinValue;

    /// <summary>
    /// Fetched once in Awake. The haul may be missing, and Step refuses deposit legs without it.
    /// </summary>
    private CompanionHumanoid body;
    private ZNetView view;
    private CompanionHaul haul;
    /// <summary>
    /// The lc_last_command value at Arm. Step abandons the errand as soon as the ZDO holds a
    /// different value.
    /// </summary>
    private long command;
    private float startedAt;
    /// <summary>
    /// Throttles start attempts to one per second. It is shared by deposit, take and upgrade legs.
    /// </summary>
    private float nextTry;
    /// <summary>
    /// Reset whenever a leg starts, finishes or is dropped. It is the base for both the
    /// LegWaitSeconds and the UpgradeRetrySeconds limits.
    /// </summary>
    private float legStartedAt;
    /// <summary>
    /// The sum of leg Units taken at Arm, reported as the total in the done or abandoned line.
    /// </summary>
    private int planned;
    /// <summary>
    /// Position at Arm, passed to every haul goal trip of this errand.
    /// </summary>
    private Vector3 site;
    public bool Active => legs.Count > 0;

    /// <summary>True while the trip takes items out of chests.</summary>
    internal bool Restocking => legs.Count > 0 && legs[0].Take;
    internal int Planned => planned;
    /// <summary>
    /// Summed live over the legs, so it reads 0 once Finish has cleared them. For that reason
    /// Finish copies it first.
    /// </summary>
    internal int Moved => legs.Sum(l => l.Moved);

    /// <summary>Counts only errands the companion started itself.</summary>
    internal int AutoErrands { get; private set; }

    /// <summary>Remembers the last wait reason, so the same one is not said again.</summary>
    private readonly AutoUnloadWaitNote chestNote = new AutoUnloadWaitNote();
    /// <summary>
    /// The Overloaded flag of the last decision, fed into the next AutoUnloadFacts.
    /// </summary>
    private bool wasOverloaded;
    /// <summary>
    /// Command id of the gather job whose completion already started an unload. AutoUnload only
    /// sets facts.JobDone while requested differs from it, so one finished job triggers at most one
    /// unload.
    /// </summary>
    private long lastUnloadedJob;
    /// <summary>
    /// The automatic-unload check runs every 5 s, and a started decision then holds further starts
    /// for 180 s.
    /// </summary>
    private float nextAutoCheck;
    private float autoCooldownUntil;

    private void Awake()
    {
        // All three are looked up on the same object. Any of them may be null, and the code checks
        // view and haul before it uses them.
        body = GetComponent<CompanionHumanoid>();
        view = GetComponent<ZNetView>();
        haul = GetComponent<CompanionHaul>();
    }

    /// <summary>
    /// Builds deposit legs by grouping plan moves per chest and prefab and summing their units.
    /// When only is given, each prefab is capped by what is left of its allowance. Example: only
    /// {Wood:5} with groups chestA/Wood 3 and chestB/Wood 4 yields legs of 3 and 2, the pool is
    /// then 0, and any later Wood group is skipped.
    /// </summary>
    internal bool Begin(LogisticsDepositPlan plan, out string refusal,
        IReadOnlyDictionary<string, int> only = null)
    {
        refusal = "";
        if (Active) { refusal = GatherLimitRuntime.T("logistics.sort.busy"); return false; }
        // Legs are only stepped on the ZDO owner, so a view that is not owned is refused up front,
        // as is an empty plan.
        if (plan == null || !plan.Any || view == null || !view.IsValid() || !view.IsOwner())
        {
            refusal = GatherLimitRuntime.T("logistics.sort.nothing",
                GatherLimitRuntime.T("logistics.sort.why.empty"));
            return false;
        }

        legs.Clear();
        // A copy of the allowed amounts is drawn down as legs are added.
        var sourcePool = only == null ? null
            : new Dictionary<string, int>(only.ToDictionary(p => p.Key, p => p.Value), StringComparer.Ordinal);
        // The key joins chest and prefab with "|" and is compared ordinally. GroupBy keeps the
        // order in which keys first appear in plan.Moves, so legs run in plan order.
        foreach (var group in plan.Moves.GroupBy(m => m.Chest + "|" + m.Prefab, StringComparer.Ordinal))
        {
            // The cap is checked before the allowance, so it counts only groups that were actually
            // added.
            if (legs.Count >= MaximumLegs) break;
            var first = group.First();
            var leg = new Leg { Chest = first.Chest, Prefab = first.Prefab, Units = group.Sum(m => m.Units) };
            if (sourcePool != null)
            {
                // A prefab that is absent from the allowance, or already used up, is skipped and
                // never becomes a zero-unit leg.
                if (!sourcePool.TryGetValue(leg.Prefab, out var have) || have < 1) continue;
                leg.Units = Math.Min(leg.Units, have);
                sourcePool[leg.Prefab] = have - leg.Units;
            }
            legs.Add(leg);
        }
        // If the allowance filtered out every group, the caller gets the same empty-plan refusal
        // as before.
        if (legs.Count == 0)
        {
            refusal = GatherLimitRuntime.T("logistics.sort.nothing",
                GatherLimitRuntime.T("logistics.sort.why.empty"));
            return false;
        }

        Arm();
        return true;
    }

    /// <summary>
    /// Builds take legs from a restock plan, grouped per source chest and prefab. Every leg has
    /// Take set, so Step sends it to StepRestock and no haul is needed.
    /// </summary>
    internal bool BeginRestock(LogisticsRestockPlan plan, out string refusal)
    {
        refusal = "";
        if (Active) { refusal = GatherLimitRuntime.T("logistics.sort.busy"); return false; }
        if (plan == null || !plan.Any || view == null || !view.IsValid() || !view.IsOwner())
        {
            refusal = GatherLimitRuntime.T("logistics.restock.nothing", "");
            return false;
        }

        legs.Clear();
        foreach (var group in plan.Moves.GroupBy(m => m.Source + "|" + m.Prefab, StringComparer.Ordinal).Take(MaximumLegs))
        {
            var first = group.First();
            legs.Add(new Leg { Chest = first.Source, Prefab = first.Prefab, Units = group.Sum(m => m.Units), Take = true });
        }
        Arm();
        return true;
    }

    /// <summary>Walks the borrowed tool back to the chest it came from.</summary>
    internal bool BeginReturn(bool explicitOrder, out string refusal)
    {
        refusal = "";
        // The persisted loan is loaded first, so the checks below see it even if LoanStep has not
        // run yet.
        LoadLoan();
        if (Active) { refusal = GatherLimitRuntime.T("logistics.sort.busy"); return false; }
        if (!Loan.ToolIsOut) { refusal = GatherLimitRuntime.T("toolfetch.return.none"); return false; }

        var economy = GetComponent<CompanionEconomy>();
        // An explicit order skips the permission check. An automatic return without permission
        // fails with an empty refusal and nothing is said.
        if (!explicitOrder && (economy == null || !AutoReturnAllowed(economy))) return false;

        // The first inventory item whose prefab matches the loan is taken as the borrowed tool.
        var tool = body.GetInventory().GetAllItems().FirstOrDefault(i => i?.m_shared != null && EconomyInventory.Prefab(i) == Loan.Prefab);
        // If the tool is no longer carried, the loan is recorded as broken and saved, and no trip
        // starts.
        if (tool == null)
        {
            Loan.Broke();
            SaveLoan();
            refusal = GatherLimitRuntime.T("toolfetch.return.none");
            return false;
        }
        // An equipped tool is unequipped first. Any exception from the unequip is swallowed and
        // the return still goes ahead.
        if (tool.m_equipped)
        {
            try { body.UnequipItem(tool, false); } catch { }
        }
        // A loan in the Using state has to move through Loan.BeginReturn. If that refuses, nothing
        // is armed. Loans in other states go straight to the trip.
        if (Loan.State == BorrowState.Using && !Loan.BeginReturn(Time.unscaledTime))
        {
            refusal = GatherLimitRuntime.T("toolfetch.return.none");
            return false;
        }

        legs.Clear();
        // A return is one deposit leg of one unit to the chest recorded in the loan. Step calls
        // NoteReturnResult when it ends.
        legs.Add(new Leg { Chest = Loan.ChestKey, Prefab = Loan.Prefab, Units = 1, Return = true });
        Arm();
        string said = GatherLimitRuntime.T("toolfetch.return.start", BaseLogisticsNames.DisplayName(Loan.Prefab));
        body.Status = said;
        // Only an automatic return is told to the commander. An explicit order only updates the
        // status line.
        if (!explicitOrder)
        {
            try { body.TellCommander(said); } catch { }
        }
        return true;
    }

    /// <summary>
    /// Snapshots everything Step measures the errand against: the unit total, the command stamp,
    /// both clocks and the starting site. It also discards any pending haul goal result before the
    /// first leg runs.
    /// </summary>
    private void Arm()
    {
        planned = legs.Sum(l => l.Units);
        command = view.GetZDO().GetLong("lc_last_command", 0L);
        startedAt = Time.unscaledTime;
        nextTry = 0f;
        legStartedAt = Time.unscaledTime;
        site = transform.position;
        haul?.DropGoalResult();
    }

    /// <summary>Read-only check whether an automatic unload would start now.</summary>
    internal static bool AutoUnloadReady(CompanionHumanoid body)
    {
        try
        {
            if (body == null) return false;
            var economy = body.GetComponent<CompanionEconomy>();
            // Same test as HaulRightGranted, written out here because this method is static.
            bool economyTrip = economy != null
                && (economy.HaulAutonomousOn || (body.GetComponent<CompanionHaul>()?.AutoAllowed ?? false));
            var plan = GatherLimitSettings.LogisticsEnabled && GatherLimitSettings.AutoUnloadEnabled && economyTrip
                ? BaseLogisticsAdapter.PlanSort(body, out _, out _) : null;
            return AutoUnloadRules.ReadyToUnload(GatherLimitSettings.LogisticsEnabled,
                GatherLimitSettings.AutoUnloadEnabled, economyTrip, plan);
        }
        catch { return false; }
    }

    /// <summary>Idle trigger: carries the load to the base chests when it is heavy or the job is done.</summary>
    private void AutoUnload()
    {
        // Runs at most every 5 s and never during an errand. It gathers facts, lets
        // AutoUnloadRules decide, and then starts a surplus or a load/job trip, or explains why it
        // must wait.
        float now = Time.unscaledTime;
        if (now < nextAutoCheck || Active) return;
        nextAutoCheck = now + 5f;
        if (body == null) return;

        var economy = GetComponent<CompanionEconomy>();
        var zdo = view.GetZDO();
        // A positive requested command while in Forage mode marks a gather job. JobDone then says
        // whether its target count is reached.
        long requested = zdo.GetLong("lc_forage_requested_command", 0L);
        bool gather = body.Mode == CompanionMode.Forage && requested > 0L;
        bool jobDone = gather && JobDone(requested, zdo);
        // Occupied covers an unfinished gather job, an open campaign, an active progression driver
        // or repair, and any running economy task.
        bool occupied = (gather && !jobDone)
            || GetComponent<CompanionCampaign>()?.Open == true
            || GetComponent<ProgressionDriver>()?.Active == true
            || GetComponent<CompanionRepair>()?.Active == true
            || economy?.ActiveTask != null;
        // Busy adds death, a locked inventory, attacking, a missing economy and an open goal loop.
        // JobDone is only raised for a finished job not yet unloaded.
        var facts = new AutoUnloadFacts
        {
            LogisticsOn = GatherLimitSettings.LogisticsEnabled,
            AutoUnloadOn = GatherLimitSettings.AutoUnloadEnabled,
            HaulRight = economy != null && HaulRightGranted(economy),
            Busy = body.IsDead() || body.InventoryMutationLocked || body.InAttack() || economy == null
                || GetComponent<CompanionGoalLoop>()?.Open == true,
            CooldownActive = now < autoCooldownUntil,
            Weight = body.GetInventory().GetTotalWeight(),
            CarryLimit = body.MaxCarryWeight(),
            WasOverloaded = wasOverloaded,
            GatherJobRunning = gather && !jobDone,
            DepositFraction = YieldPrioritySettings.DepositFraction,
            JobDone = gather && jobDone && requested != lastUnloadedJob,
            Policy = GatherLimitSettings.LogisticsPolicy,
            AtHome = AtHome(),
            Occupied = occupied,
        };
        // Spare gear is only put away at home.
        Dictionary<string, int> surplus = null;
        // Spare gear is only looked up when at home and every gate is open. Otherwise surplus
        // stays null and the total passed to the rules comes from null.
        if (facts.AtHome && facts.LogisticsOn && facts.HaulRight && !facts.Busy && !facts.CooldownActive
            && !facts.Occupied)
            surplus = BaseLogisticsAdapter.SpareGear(body);
        int surplusTotal = GearSurplusRules.Total(surplus);
        facts.SurplusGear = surplusTotal;
        var decision = AutoUnloadRules.Decide(facts);
        // Kept for the next check, because the rules read the previous Overloaded state through
        // facts.WasOverloaded.
        wasOverloaded = decision.Overloaded;
        // A NotNeeded decision calls Calm on the wait note, which Take consults before a wait
        // reason is said again.
        if (decision.Refusal == AutoUnloadRefusal.NotNeeded) chestNote.Calm();
        if (!decision.Start) return;

        // Recording the job here means a later check, which sees requested == lastUnloadedJob,
        // will not fire JobDone again for it.
        if (decision.Trigger == AutoUnloadTrigger.JobDone) lastUnloadedJob = requested;
        // The cooldown is set before the plan is known, so a trigger that finds no usable plan
        // still waits 180 s.
        autoCooldownUntil = now + 180f;
        var plan = BaseLogisticsAdapter.PlanSort(body, out var hadContainers, out _);
        if (decision.Trigger == AutoUnloadTrigger.GearSurplus)
        {
            // The surplus amounts are passed as the allowance to Begin, so only spare gear is
            // deposited and not the whole load.
            if (plan == null || surplus == null || !Begin(plan, out var note, surplus)) return;
            AutoErrands++;
            string said = GearText("gear.surplus.trip", Planned);
            body.Status = said;
            try { body.TellCommander(said); } catch { }
            return;
        }
        // With nothing to place, a Load90 trigger first tries junk cleanup when the load rules say
        // DropJunk. If cleanup did not run or failed, a wait reason is said, but only when a plan
        // exists and the trigger is not JobDone.
        if (plan == null || !plan.Any)
        {
            if (!(decision.Trigger == AutoUnloadTrigger.Load90 && BaseLogisticsRules.DecideLoad(
                    body.GetInventory().GetTotalWeight(), body.MaxCarryWeight(), true, false,
                    GatherLimitSettings.JunkEnabled, GatherLimitSettings.LogisticsPolicy).Action == LoadAction.DropJunk
                    && GatherJunkRuntime.TryCleanup(body, "", out _))
                && plan != null && decision.Trigger != AutoUnloadTrigger.JobDone)
                SayWait(AutoUnloadRules.WaitFor(plan.Unplaced));
            return;
        }

        chestNote.Calm();
        if (!Begin(plan, out var refusal)) return;
        AutoErrands++;
        // Load90 and Line85 lines carry decision.Percent. Any other trigger reaching this point is
        // reported as a finished job.
        string line = decision.Trigger == AutoUnloadTrigger.Load90
            ? GatherLimitRuntime.T(BaseLogisticsTexts.LoadKey(LoadAction.DepositTrip), decision.Percent)
            : decision.Trigger == AutoUnloadTrigger.Line85
                ? GatherLimitRuntime.T("logistics.auto.line", decision.Percent)
                : GatherLimitRuntime.T("logistics.auto.jobdone");
        body.Status = line;
        try { body.TellCommander(line); } catch { }
    }

    private void SayWait(AutoUnloadWait wait)
    {
        // Take returns None when this reason should not be repeated, and then nothing is said.
        var say = chestNote.Take(wait);
        if (say == AutoUnloadWait.None) return;
        string text = GatherLimitRuntime.T(say == AutoUnloadWait.ChestFull ? "logistics.auto.full" : "logistics.auto.nochest",
            40f);
        body.Status = text;
        try { body.TellCommander(text); } catch { }
    }

    /// <summary>
    /// Idle pollers run in a fixed order: the loan, then auto-unload, then the upgrade check. Each
    /// runs only if the previous one started no errand, and each swallows its own exceptions. An
    /// errand started this frame is then stepped in the same frame.
    /// </summary>
    private void Update()
    {
        // The tool's life must not depend on carry weight, job, or stop state. Check on its own clock.
        if (view != null && view.IsValid() && view.IsOwner() && !Active)
        {
            try { LoanStep(); } catch { }
            if (!Active) { try { AutoUnload(); } catch { } }
            if (!Active) { try { UpgradeStep(); } catch { } }
        }
        if (!Active || view == null || !view.IsValid() || !view.IsOwner())
        {
            // A trip orphaned by a lost ownership just stops here.
            if (Active && view != null && view.IsValid() && !view.IsOwner()) legs.Clear();
            return;
        }

        // Any exception while stepping ends the errand through Finish with the reason "error".
        try { Step(); }
        catch (Exception)
        {
            // A single bad chest must not strand the companion and lose the order forever.
            Finish(GatherLimitRuntime.T("logistics.sort.why.refused", "error"));
        }
    }

    private void Step()
    {
        // Upgrade legs count as restock here because they, like take legs, run as economy tasks
        // and do not need the haul.
        bool restock = legs.Count > 0 && (legs[0].Take || legs[0].Upgrade);
        bool returning = legs.Count > 0 && legs[0].Return;
        // Take and upgrade legs do not need the haul.
        if (haul == null && !restock)
        {
            Finish(GatherLimitRuntime.T("logistics.sort.why.refused", "no haul"));
            return;
        }

        // A fresh order owns the body. Abandon cleanly instead of fighting for it.
        if (view.GetZDO().GetLong("lc_last_command", 0L) != command)
        {
            // Deposit errands abort the running haul trip, and take or upgrade errands abort their
            // open economy tasks.
            if (!restock) haul.AbortGoalTrip(); else AbortOpenTake();
            // countAttempt is false here, so an interrupted return tries to restore the Using
            // state instead of counting a failed attempt.
            EndReturnIfAny(false);
            Finish(GatherLimitRuntime.T("logistics.sort.why.command"));
            return;
        }
        if (GetComponent<CompanionGoalLoop>()?.Open == true)
        {
            EndReturnIfAny();
            Finish(GatherLimitRuntime.T("logistics.sort.why.goal"));
            return;
        }
        if (Time.unscaledTime - startedAt > TotalSeconds)
        {
            if (!restock) haul.AbortGoalTrip(); else AbortOpenTake();
            EndReturnIfAny();
            Finish(GatherLimitRuntime.T("logistics.sort.why.time"));
            return;
        }

        // Legs run in list order. The first leg not yet Done is the current one.
        var leg = legs.FirstOrDefault(l => !l.Done);
        // When every leg is done, Finish("") produces the success wording.
        if (leg == null) { Finish(""); return; }

        if (leg.Upgrade) { StepUpgrade(leg); return; }
        if (leg.Take) { StepRestock(leg); return; }

        // A started deposit leg only waits for the haul result. Moved takes the haul's count,
        // which may be less than Units.
        if (leg.Started)
        {
            if (haul.TryTakeGoalResult(out var result) && result != null)
            {
                leg.Moved = result.Moved;
                leg.Done = true;
                legStartedAt = Time.unscaledTime;
                // A return trip has a single leg, so its result is noted here.
                if (returning) NoteReturnResult(leg);
            }
            return;
        }

        // While the haul is idle, at most one start attempt is made per second.
        if (haul.GoalTripRunning || Time.unscaledTime < nextTry) return;
        nextTry = Time.unscaledTime + 1f;
        if (haul.TryStartGoalTrip(leg.Prefab, leg.Units, leg.Chest, site, out var refusal,
            out var source, out var destination, out var arm))
        {
            leg.Started = true;
            legStartedAt = Time.unscaledTime;
            return;
        }

        // Stuck for too long or refused for good? Drop the leg so it does not block the whole plan.
        if (refusal is HaulRefusal.NoCargo or HaulRefusal.NoChest or HaulRefusal.ChestFull or HaulRefusal.TooFar
            || Time.unscaledTime - legStartedAt > LegWaitSeconds)
        {
            leg.Done = true;
            leg.Refusal = refusal;
            legStartedAt = Time.unscaledTime;
            // A dropped return leg has Moved 0, so it is reported as kept, together with the
            // refusal reason.
            if (returning) NoteReturnResult(leg);
        }
    }

    /// <summary>Settles an unfinished return trip: either restores the loan or counts a failed attempt.</summary>
    private void EndReturnIfAny(bool countAttempt = true)
    {
        if (legs.Count == 0 || !legs[0].Return || legs[0].Done) return;
        string restored = countAttempt ? "" : ToolReturnGate.UsingTextAfterInterruption(Loan);
        if (restored.Length == 0 || !Loan.TryDecode(restored, Time.unscaledTime))
            Loan.ReturnResult(false, Time.unscaledTime);
        SaveLoan();
        returnCooldownUntil = Time.unscaledTime + ReturnRetrySeconds;
    }

    /// <summary>
    /// The kind flags and counts are read before the legs are cleared. Returns are silent because
    /// they report elsewhere. Upgrade is tested before fetch, since an upgrade errand's first legs
    /// are plain take legs.
    /// </summary>
    private void Finish(string interruption)
    {
        int moved = Moved;
        int total = planned;
        bool restock = legs.Count > 0 && legs[0].Take;
        bool returning = legs.Count > 0 && legs[0].Return;
        bool fetch = legs.Count > 0 && legs[0].Fetch;
        bool upgrade = legs.Any(l => l.Upgrade);
        legs.Clear();
        planned = 0;
        if (returning) return;
        if (upgrade) { UpgradeFinished(interruption); return; }
        if (fetch) { FetchEnded(moved, interruption); return; }

        // A non-empty interruption selects the abandoned wording with moved of total, for example
        // 7 of 10. Otherwise the done wording is used.
        string said = interruption.Length > 0
            ? GatherLimitRuntime.T(restock ? "logistics.restock.abandoned" : "logistics.sort.abandoned", interruption, moved, total)
            : GatherLimitRuntime.T(restock ? "logistics.restock.done" : "logistics.sort.done", moved, total);
        if (body != null)
        {
            body.Status = said;
            try { body.TellCommander(said); } catch { }
        }
    }

    /// <summary>
    /// Runs one take leg as an economy chain task. It queues the task with a one-second throttle,
    /// then watches the task status until it reaches an end.
    /// </summary>
    private void StepRestock(Leg current)
    {
        var economy = GetComponent<CompanionEconomy>();
        // Without the economy the whole errand ends, not just this leg.
        if (economy == null) { Finish(GatherLimitRuntime.T("logistics.restock.why.task")); return; }

        if (current.Started)
        {
            // A task the economy no longer knows ends the leg with Moved 0.
            if (!economy.ChainTryGetTask(current.TaskId, out var task) || task == null) { current.Done = true; return; }
            switch (task.Status)
            {
                // Finished, cancelled and failed tasks all keep task.Completed as the moved count.
                // NoteTookTool may then open a loan.
                case EconomyTaskStatus.Completed:
                case EconomyTaskStatus.Cancelled:
                case EconomyTaskStatus.Failed:
                    current.Moved = task.Completed; current.Done = true; legStartedAt = Time.unscaledTime;
                    NoteTookTool(current);
                    return;
                case EconomyTaskStatus.Blocked:
                    // A blocked task does not recover on its own; abort it and keep what was taken.
                    economy.ChainAbort(task.Id, task.Reason); current.Moved = task.Completed; current.Done = true; legStartedAt = Time.unscaledTime;
                    NoteTookTool(current);
                    return;
                // An interrupted task gets UpgradeRetrySeconds (120 s) from legStartedAt to resume
                // before it is aborted with nothing counted as moved.
                case EconomyTaskStatus.Interrupted:
                    if (Time.unscaledTime - legStartedAt > UpgradeRetrySeconds) { economy.ChainAbort(task.Id, task.Reason); current.Done = true; }
                    return;
            }
            return;
        }

        if (Time.unscaledTime < nextTry) return;
        nextTry = Time.unscaledTime + 1f;
        // The chest key must parse to a ZDOID before a take can be queued. A malformed key just
        // keeps failing until the wait limit.
        if (TryKey(current.Chest, out var id) && economy.ChainQueueTake(id, current.Prefab, current.Units, out var taskId, out var why, false))
        { current.TaskId = taskId; current.Started = true; legStartedAt = Time.unscaledTime; return; }
        // After 30 s of failed queuing, the leg is dropped and the errand moves on.
        if (Time.unscaledTime - legStartedAt > LegWaitSeconds) { current.Done = true; legStartedAt = Time.unscaledTime; }
    }

    /// <summary>Releases open take/upgrade tasks the companion did not reach before the trip was abandoned.</summary>
    private void AbortOpenTake()
    {
        var economy = GetComponent<CompanionEconomy>();
        foreach (var leg in legs.Where(l => (l.Take || l.Upgrade) && l.Started && !l.Done))
            economy?.ChainAbort(leg.TaskId, "logistics: restock stopped");
    }

    /// <summary>Clears the plan without waiting for a step; the caller says why.</summary>
    internal void Cancel(string why)
    {
        // Does nothing when idle. Otherwise Finish reports why as the interruption, so the
        // abandoned wording is used.
        if (!Active) return;
        Finish(why);
    }

    /// <summary>Steers the body while a take or upgrade task of the economy is running.</summary>
    internal bool Drive(float dt, SurvivalNeeds needs, out Vector3 destination, out float stopDistance,
        out string status, out bool moves)
    {
        // These defaults stand in every path that returns false: stay in place, no status, no
        // movement.
        destination = transform.position;
        stopDistance = 1.5f;
        status = "";
        moves = false;
        if (legs.Count == 0 || (!legs[0].Take && !legs[0].Upgrade) || view == null || !view.IsValid() || !view.IsOwner()
            || body == null || body.IsDead()) return false;

        var leg = legs.FirstOrDefault(l => !l.Done);
        if (leg == null || !leg.Started) return false;
        var economy = GetComponent<CompanionEconomy>();
        if (economy == null || !economy.ChainTryGetTask(leg.TaskId, out var task) || task == null || task.Terminal) return false;
        if (needs.UnsafeEnvironment || needs.RequiresRecovery || needs.RequiresShelter || body.InAttack() || body.IsSwimming())
            return false;

        // The economy is resumed before Evaluate, so a task interrupted earlier picks up again
        // once driving is allowed.
        economy.ResumeAfterInterruption();
        moves = economy.Evaluate(dt, out destination, out status);
        stopDistance = economy.InteractionStopDistance;
        return true;
    }

    /// <summary>
    /// OfferToolFetch runs at most every 5 s. fetchCooldownUntil holds off new offers after a
    /// refusal or a failed fetch, and fetchPrefab names the tool in the failure message.
    /// </summary>
    private float fetchNextOffer;
    private float fetchCooldownUntil;
    private string fetchPrefab = "";

    /// <summary>Watches a borrowed tool: notices when it is lost or broken and walks it home once the job is over.</summary>
    private void LoanStep()
    {
        if (Time.unscaledTime < nextLoanCheck || Active) return;
        nextLoanCheck = Time.unscaledTime + 2f;
        // Updates the command timestamp on every check, even without a loan, so the age used by
        // ReturnHeldByStop stays current.
        NoteCommandSeen();
        LoadLoan();
        if (!Loan.ToolIsOut) return;

        var zdo = view.GetZDO();
        long requested = zdo.GetLong("lc_forage_requested_command", 0L);
        bool gather = body.Mode == CompanionMode.Forage && requested > 0L;
        // An unbound loan is bound to the current gather job.
        if (!Loan.JobBound && gather && Loan.Adopt(requested)) SaveLoan();

        // A borrowed tool that is no longer carried closes the loan as broken.
        var tool = body.GetInventory().GetAllItems().FirstOrDefault(i => i?.m_shared != null && EconomyInventory.Prefab(i) == Loan.Prefab);
        if (tool == null)
        {
            Loan.Broke();
            SaveLoan();
            return;
        }
        // Durability at or below 0.01 counts as broken, but only for items that use durability.
        if (tool.m_shared.m_useDurability && tool.m_durability <= 0.01f) { NoteBroken(tool); return; }
        // A loan not bound to a job is never walked back automatically.
        if (!Loan.JobBound) return;

        // The job counts as unfinished only while it is the loan's own forage job, its target is
        // not reached, and the companion is not holding.
        bool jobUnfinished = gather && requested == Loan.Job && !JobDone(requested, zdo)
            && !GatherLimitRuntime.IsHolding(body);
        if (!Loan.NeedsReturn(requested, jobUnfinished) || Time.unscaledTime < returnCooldownUntil) return;
        // A held post (Guard / Stay) is not walked away from by an auto-return.
        if (ReturnHeldByStop()) return;
        var economy = GetComponent<CompanionEconomy>();
        if (economy == null || !AutoReturnAllowed(economy))
        {
            // Without permission the companion asks, at most once every ten minutes.
            if (Time.unscaledTime - askedAt > 600f)
            {
                askedAt = Time.unscaledTime;
                string say = GatherLimitRuntime.T("toolfetch.return.ask", BaseLogisticsNames.DisplayName(Loan.Prefab));
                body.Status = say;
                try { body.TellCommander(say); } catch { }
            }
            return;
        }
        if (GetComponent<CompanionGoalLoop>()?.Open == true || body.InventoryMutationLocked || body.InAttack()) return;
        // The cooldown is set even if BeginReturn refused, so a refused auto-return is retried 60
        // s later at the earliest.
        BeginReturn(false, out _);
        returnCooldownUntil = Time.unscaledTime + ReturnRetrySeconds;
    }

    /// <summary>
    /// Done means the gather target was read and the lc_forage_collected counter has reached its
    /// Limit. A missing counter reads -1. Example: a limit of 20 with 20 collected is done, 19 is
    /// not. Any exception counts as not done.
    /// </summary>
    private bool JobDone(long requested, ZDO zdo)
    {
        try
        {
            return body.TryReadGatherTarget(requested, out var filter, out _)
                && filter != null && zdo.GetInt("lc_forage_collected", -1) >= filter.Limit;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Drops a worn-out loan and tells the player what happens next.</summary>
    private void NoteBroken(ItemDrop.ItemData item)
    {
        string name = BaseLogisticsNames.DisplayName(Loan.Prefab);
        var kind = ToolFetchRules.KindOfTool(Loan.Prefab);
        Loan.Broke();
        SaveLoan();

        // atHome here only means a base post was found, not that the companion is near it. The
        // distance is horizontal, on x and z. Example: an offset of (6, 8) gives 10. Without a
        // base the distance is NaN.
        bool atHome = GatherLimitRuntime.TryBase(body, out var baseHere);
        var here = transform.position;
        float homeDistance = atHome ? (float)Math.Sqrt((here.x - baseHere.x) * (double)(here.x - baseHere.x)
            + (here.z - baseHere.z) * (double)(here.z - baseHere.z)) : float.NaN;
        var economy = GetComponent<CompanionEconomy>();
        bool rightAndNeed = false;
        // Checks whether the base chests hold a replacement of the same kind and tier that
        // ToolFetchRules would choose within home range.
        if (atHome && economy != null)
        {
            var chainCandidates = economy.ToolFetchCandidates(baseHere, here, kind);
            var need = new ToolNeed(kind, item.m_shared.m_toolTier);
            rightAndNeed = ToolFetchRules.Choose(chainCandidates, need,
                GatherLimitSettings.HomeTripRange) >= 0;
        }
        var repair = GetComponent<CompanionRepair>();

        // OnBroken picks the outcome from distance, repair permission and replacement
        // availability, and BrokenKey maps it to a text key. An empty key means nothing is said.
        string key = ToolFetchRules.BrokenKey(ToolFetchRules.OnBroken(
            atHome, homeDistance, GatherLimitSettings.HomeTripRange,
            repair != null && repair.StandingPermission != RepairPermission.Forbidden, repair != null,
            rightAndNeed));
        if (key.Length != 0)
        {
            string said = GatherLimitRuntime.T(key, name);
            body.Status = said;
            try { body.TellCommander(said); } catch { }
        }
    }

    /// <summary>
    /// Parses a stored user:id container key back into its <see cref="ZDOID"/>; a malformed key yields <c>false</c>
    /// rather than a wrong object.
    /// </summary>
    private static bool TryKey(string key, out ZDOID id)
    {
        // Example: "123:45" yields user 123 and id 45. A key with no colon or a leading colon, a
        // zero part, a negative id or "1:2:3" fails, because everything after the first colon must
        // parse as a uint.
        id = ZDOID.None;
        int at = key.IndexOf(':');
        if (at <= 0 || !long.TryParse(key.Substring(0, at), out long user)
            || !uint.TryParse(key.Substring(at + 1), out uint uid) || user == 0L || uid == 0u) return false;
        id = new ZDOID(user, uid);
        return true;
    }

    /// <summary>Opens a loan record when a take leg brought a tool out of a chest.</summary>
    private void NoteTookTool(Leg leg)
    {
        if (!ToolFetchRules.IsTool(leg.Prefab) || leg.Moved < 1 || Loan.ToolIsOut) return;
        LoadLoan();
        double now = Time.unscaledTime;
        // A fetch leg is bound to the gather job it was made for, not to the command now in flight.
        long binding = leg.Fetch ? Math.Max(1L, view.GetZDO().GetLong("lc_forage_requested_command", 0L))
            : Math.Max(1L, view.GetZDO().GetLong("lc_last_command", 0L));
        if (Loan.Begin(leg.Chest, leg.Prefab, binding, now, leg.Fetch) && Loan.Arrived(now) && Loan.Took(true, now))
        {
            SaveLoan();
            string said = GatherLimitRuntime.T("toolfetch.took", BaseLogisticsNames.DisplayName(leg.Prefab));
            body.Status = said;
            try { body.TellCommander(said); } catch { }
        }
    }

    /// <summary>Records whether the tool made it back to its chest and reports once, then waits before the next try.</summary>
    private void NoteReturnResult(Leg leg)
    {
        double now = Time.unscaledTime;
        bool returned = leg.Moved >= 1;
        Loan.ReturnResult(returned, now);
        SaveLoan();
        string name = BaseLogisticsNames.DisplayName(leg.Prefab);
        string say = returned ? GatherLimitRuntime.T("toolfetch.returned", name)
            : GatherLimitRuntime.T("toolfetch.keep", name,
                ReturnReason(leg.Refusal));
        returnCooldownUntil = Time.unscaledTime + ReturnRetrySeconds;
        if (say.Length > 0) { body.Status = say; try { body.TellCommander(say); } catch { } }
    }

    /// <summary>Why the tool is still out, named rather than left unexplained.</summary>
    private static string ReturnReason(HaulRefusal refusal)
    {
        // The refusal's own text key is used when a text exists for it. Otherwise the reason falls
        // back to the no-chest wording.
        string key = refusal != HaulRefusal.None && HaulTexts.TryGet(HaulTexts.RefusalKey(refusal), out _)
            ? HaulTexts.RefusalKey(refusal) : "haul.refuse.nochest";
        return CompanionLocalization.Text(key, HaulTexts.Ru(key, 40f, 6),
            HaulTexts.En(key, 40f, 6));
    }

    private void NoteCommandSeen()
    {
        // Stamps the time only when the command value changes, so commandSeenAt marks the first
        // sighting of each command.
        long command = view.GetZDO().GetLong("lc_last_command", 0L);
        if (command != seenCommand) { seenCommand = command; commandSeenAt = Time.unscaledTime; }
    }

    /// <summary>True while a standing post (Stay / Guard) keeps the companion from an automatic return.</summary>
    private bool ReturnHeldByStop()
    {
        var mode = body.Mode;
        if (mode != CompanionMode.Stay && mode != CompanionMode.Guard) return false;
        bool nearBase = false;
        if (GatherLimitRuntime.TryBase(body, out var basePost))
        {
            var here = transform.position;
            double dx = here.x - basePost.x, dz = here.z - basePost.z;
            nearBase = Math.Sqrt(dx * dx + dz * dz) <= GatherLimitSettings.HomeTripRange;
        }
        return ToolReturnGate.HoldAutoReturn(true, nearBase, Time.unscaledTime - commandSeenAt);
    }

    /// <summary>Reads the loan record from the ZDO once.</summary>
    private void LoadLoan()
    {
        // Loads at most once per instance, and loanLoaded is set before decoding, so a record that
        // fails to decode is not read again. An invalid view leaves it unloaded for a later call.
        if (loanLoaded || view == null || !view.IsValid()) return;
        loanLoaded = true;
        string text = view.GetZDO().GetString(LoanKey, "");
        // An empty string means no record, and only text that fails to decode counts as a lost
        // loan.
        if (text.Length > 0 && !Loan.TryDecode(text, Time.unscaledTime))
        {
            if (!loanLostSaid)
            {
                loanLostSaid = true;
                try { body.TellCommander(GatherLimitRuntime.T("toolfetch.lost")); } catch { }
            }
        }
    }

    private void SaveLoan()
    {
        // Only the owner writes the record, so a non-owner's ledger changes are not written to the
        // ZDO.
        if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(LoanKey, Loan.Encode());
    }

    private bool HaulRightGranted(CompanionEconomy economy) =>
        economy.HaulAutonomousOn || (GetComponent<CompanionHaul>()?.AutoAllowed ?? false);

    /// <summary>An automatic return needs the haul right, or tool fetching on and a loan bound to a job.</summary>
    private bool AutoReturnAllowed(CompanionEconomy economy) =>
        HaulRightGranted(economy) || GatherLimitSettings.ToolFetchEnabled && Loan.JobBound;

    /// <summary>During a gather job, offers to fetch a better tool of the needed kind from a base chest.</summary>
    internal bool OfferToolFetch(Skills.SkillType skill, int tier)
    {
        try
        {
            float now = Time.unscaledTime;
            if (now < fetchNextOffer) return false;
            fetchNextOffer = now + 5f;
            if (!GatherLimitSettings.ToolFetchEnabled || !GatherLimitSettings.LogisticsEnabled || Active || now < fetchCooldownUntil)
                return false;
            if (view == null || !view.IsValid() || !view.IsOwner() || body == null || body.IsDead()
                || body.InventoryMutationLocked || body.InAttack() || body.Mode != CompanionMode.Forage)
                return false;

            long requested = view.GetZDO().GetLong("lc_forage_requested_command", 0L);
            if (requested <= 0L || !body.TryReadHarvestPlan(requested, out var harvest, out _) || harvest == null) return false;
            if (GetComponent<CompanionGoalLoop>()?.Open == true || GetComponent<ProgressionDriver>()?.Active == true) return false;

            LoadLoan();
            if (Loan.State != BorrowState.Idle) return false;

            ToolKind kind;
            // Only pickaxe and axe skills map to a tool kind. Any other skill ends the offer.
            switch (skill)
            {
                case Skills.SkillType.Pickaxes: kind = ToolKind.Pickaxe; break;
                case Skills.SkillType.Axes: kind = ToolKind.Axe; break;
                default: kind = ToolKind.None; break;
            }
            var economy = GetComponent<CompanionEconomy>();
            if (kind == ToolKind.None || economy == null || !GatherLimitRuntime.TryBase(body, out var baseHere)) return false;

            var here = transform.position;
            float homeDistance = (float)Math.Sqrt((here.x - baseHere.x) * (double)(here.x - baseHere.x)
                + (here.z - baseHere.z) * (double)(here.z - baseHere.z));
            float range = GatherLimitSettings.HomeTripRange;
            var candidates = economy.ToolFetchCandidates(baseHere, here, kind);
            var need = new ToolNeed(kind, tier);
            int pick = ToolFetchRules.Choose(candidates, need, range);
            // Distance, range and whether Choose found a candidate go to ToolFetchRules.Decide,
            // and any verdict other than Fetch ends the offer.
            if (ToolFetchRules.Decide(false, true, homeDistance, range, pick >= 0) != ToolFetchVerdict.Fetch) return false;

            var chosen = candidates[pick];
            // The tool is only borrowed when it can be put back into the same chest.
            if (!economy.HaulObserveChests(new[] { chosen.Prefab }).Any(c => c.Key == chosen.ChestKey && c.Usable
                && c.DepositRight && c.Allows(chosen.Prefab)))
            {
                // A chest that could not take the tool back blocks offers for 600 s and tells the
                // player why.
                fetchCooldownUntil = now + 600f;
                string refused = GatherLimitRuntime.T("toolfetch.auto.noreturn", BaseLogisticsNames.DisplayName(chosen.Prefab));
                body.Status = refused;
                try { body.TellCommander(refused); } catch { }
                return false;
            }

            legs.Clear();
            // A fetch is one take leg of one unit, marked Fetch, so NoteTookTool binds the loan to
            // the gather job.
            legs.Add(new Leg { Chest = chosen.ChestKey, Prefab = chosen.Prefab, Units = 1, Take = true, Fetch = true });
            Arm();
            fetchPrefab = chosen.Prefab;
            string said = GatherLimitRuntime.T("toolfetch.walk", BaseLogisticsNames.DisplayName(chosen.Prefab));
            body.Status = said;
            try { body.TellCommander(said); } catch { }
            return true;
        }
        catch (Exception) { return false; }
    }

    private void FetchEnded(int moved, string interruption)
    {
        // A successful fetch is reported by NoteTookTool, so nothing is said here. A failure
        // blocks new offers for UpgradeRetrySeconds. Without an interruption, fallback wording is
        // chosen by whether the current language is "en".
        if (moved >= 1) return;
        fetchCooldownUntil = Time.unscaledTime + UpgradeRetrySeconds;
        bool english = CompanionLocalization.CurrentLanguage == "en";
        string why = interruption.Length > 0 ? interruption
            : english ? "the chest could not be opened or held none" : "сундук недоступен или пуст";
        string tool = fetchPrefab.Length > 0 ? BaseLogisticsNames.DisplayName(fetchPrefab)
            : english ? "the tool" : "инструмент";
        string said = GatherLimitRuntime.T("toolfetch.auto.failed", tool, why);
        if (body != null)
        {
            body.Status = said;
            try { body.TellCommander(said); } catch { }
        }
    }

    /// <summary>
    /// Upgrade checks run every 15 s. UpgradeRetrySeconds serves as the interrupted-task limit, the
    /// failed-upgrade cooldown and the failed-fetch cooldown.
    /// </summary>
    internal const float UpgradeCheckSeconds = 15f;
    internal const float UpgradeRetrySeconds = 120f;
    private float upgradeNextCheck;
    private float upgradeCooldownUntil;
    private bool upgradeSucceeded;

    /// <summary>
    /// Checks all legs, because the upgrade leg comes after any material take legs.
    /// </summary>
    internal bool Upgrading => legs.Any(l => l.Upgrade);

    private static string GearText(string key, params object[] args) => CompanionEconomy.UpgradeText(key, args);

    /// <summary>
    /// Horizontal distance to the base post within HomeTripRange. Example: with a range of 30, an
    /// offset of (18, 24) is exactly 30 and still counts as home.
    /// </summary>
    private bool AtHome()
    {
        if (body == null || !GatherLimitRuntime.TryBase(body, out var basePost)) return false;
        var here = transform.position;
        double dx = here.x - basePost.x, dz = here.z - basePost.z;
        return Math.Sqrt(dx * dx + dz * dz) <= GatherLimitSettings.HomeTripRange;
    }

    /// <summary>Slot an equipped item upgrades in: weapons, shield and armour pieces. Anything else has no slot.</summary>
    internal static GearUpgradeSlot? SlotOf(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return GearUpgradeSlot.Hands;
            case ItemDrop.ItemData.ItemType.Shield:
                return GearUpgradeSlot.OffHand;
            case ItemDrop.ItemData.ItemType.Shoulder:
                return GearUpgradeSlot.Shoulder;
            case ItemDrop.ItemData.ItemType.Helmet:
                return GearUpgradeSlot.Helmet;
            case ItemDrop.ItemData.ItemType.Chest:
                return GearUpgradeSlot.Chest;
            case ItemDrop.ItemData.ItemType.Legs:
                return GearUpgradeSlot.Legs;
            default:
                return null;
        }
    }

    /// <summary>Verified chests within home range, nearest first, with what each can spare above its reserve.</summary>
    private static List<(string Chest, Dictionary<string, int> Stock)> UpgradeSources(CompanionEconomy economy)
    {
        var sources = new List<(string Chest, Dictionary<string, int> Stock)>();
        if (!GatherLimitSettings.LogisticsEnabled) return sources;
        float range = GatherLimitSettings.HomeTripRange;
        foreach (var container in economy.ChainContainers(out _, null).OrderBy(c => c.Distance))
        {
            if (!container.Verified || container.Distance > range || !TryKey(container.Id, out _)) continue;
            var stock = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var pair in container.Items)
            {
                int spare = pair.Value - Math.Max(0, container.Reserve);
                if (spare > 0) stock[pair.Key] = spare;
            }
            if (stock.Count > 0) sources.Add((container.Id, stock));
        }
        return sources;
    }

    /// <summary>
    /// Describes up to 8 equipped, non-quest items that have a slot, as upgrade candidates for the
    /// next quality. Station and materials are only filled in when the recipe is usable. Without
    /// ObjectDB the list is empty.
    /// </summary>
    private List<(GearUpgradeCandidate Candidate, string Title)> UpgradeCandidates(CompanionEconomy economy,
        List<(string Chest, Dictionary<string, int> Stock)> sources)
    {
        var candidates = new List<(GearUpgradeCandidate Candidate, string Title)>();
        if (!ObjectDB.instance) return candidates;
        var inventory = body.GetInventory();
        foreach (var item in inventory.GetAllItems())
        {
            if (candidates.Count >= 8) break;
            if (item?.m_shared == null || !item.m_equipped || item.m_shared.m_questItem) continue;
            var slot = SlotOf(item);
            if (!slot.HasValue) continue;

            string prefab = GearUpgradeInventory.Prefab(item);
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            bool usable = GearUpgradeInventory.Usable(recipe, item);
            int nextQuality = item.m_quality + 1;
            string station = "";
            int levelNeeded = 0;
            int levelFound = 0;
            var materials = new List<ToolReplacementMaterial>();
            // An unusable recipe still yields a candidate, just with no station, level or
            // materials, so the rules can judge it.
            if (usable)
            {
                CraftingStation required = recipe.GetRequiredStation(nextQuality);
                if (required)
                {
                    station = required.m_name;
                    levelNeeded = recipe.GetRequiredStationLevel(nextQuality);
                    economy.UpgradeStation(required, levelNeeded, out levelFound);
                }
                foreach (var cost in GearUpgradeInventory.Costs(recipe, nextQuality))
                {
                    // Spare stock is added across all source chests, so a material spread over
                    // several chests is counted in full.
                    int inChests = 0;
                    foreach (var source in sources)
                        if (source.Stock.TryGetValue(cost.Key, out var units)) inChests += units;
                    materials.Add(new ToolReplacementMaterial(cost.Key, cost.Value,
                        GearUpgradeInventory.Have(inventory, cost.Key, item), inChests));
                }
            }
            // Either a craft permission for this prefab or the general worn-gear permission is
            // enough.
            bool permitted = economy.CraftPermitted(prefab) || economy.WornGearUpgradesPermitted;
            var candidate = new GearUpgradeCandidate(prefab, slot.Value, item.m_quality, item.m_shared.m_maxQuality,
                usable, station, levelNeeded, levelFound, permitted, materials);
            string title = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            candidates.Add((candidate, title));
        }
        return candidates;
    }

    /// <summary>At home and idle, looks for worn gear worth upgrading and either proposes it or starts the errand.</summary>
    private void UpgradeStep()
    {
        float now = Time.unscaledTime;
        if (now < upgradeNextCheck || Active) return;
        upgradeNextCheck = now + UpgradeCheckSeconds;
        if (body == null || body.IsDead() || body.InventoryMutationLocked || body.InAttack() || body.IsSwimming()) return;

        var economy = GetComponent<CompanionEconomy>();
        if (economy == null || !economy.ReadyForControl) return;
        // Stale upgrade tasks and the upgrade lease are released on every check, before any mode
        // or home test can return early.
        ReleaseStaleUpgrade(economy);
        economy.ReleaseUpgradeLease();

        var mode = body.Mode;
        if (mode != CompanionMode.Follow && mode != CompanionMode.Stay && mode != CompanionMode.Guard) return;
        if (GetComponent<CompanionGoalLoop>()?.Open == true || GetComponent<ProgressionDriver>()?.Active == true
            || GetComponent<CompanionRepair>()?.Active == true) return;
        // Away from home the proposal is cleared, but upgradeProposalKey is kept, so the same
        // proposal is not said aloud again on return.
        if (!AtHome())
        {
            UpgradeProposal = "";
            UpgradeProposalPrefab = "";
            return;
        }
        if (!economy.ChainReady(out _) || economy.ActiveTask != null) return;

        var sources = UpgradeSources(economy);
        var candidates = UpgradeCandidates(economy, sources);
        var decision = GearUpgradeRules.Decide(candidates.Select(c => c.Candidate).ToList(), true);
        // With nothing to upgrade, the proposal, its key and any sourcing offer are all withdrawn.
        if (decision.Verdict == GearUpgradeVerdict.None || decision.Chosen < 0)
        {
            UpgradeProposal = "";
            UpgradeProposalPrefab = "";
            upgradeProposalKey = "";
            WithdrawSourcingOffer();
            return;
        }

        var chosen = candidates[decision.Chosen].Candidate;
        string title = candidates[decision.Chosen].Title;
        if (decision.Verdict == GearUpgradeVerdict.Propose)
        {
            // Sourcing is tried first when the rules want it. If no offer is made, a plain
            // proposal is published.
            if (GearUpgradeRules.WantsSourcing(decision, chosen) && OfferSourcing(chosen, title, decision)) return;
            WithdrawSourcingOffer();
            Propose(chosen, title, decision);
            return;
        }

        WithdrawSourcingOffer();
        // The cooldown after a failure blocks only new errands. Proposals above still go out.
        if (now < upgradeCooldownUntil) return;
        UpgradeProposal = "";
        UpgradeProposalPrefab = "";
        upgradeProposalKey = "";
        legs.Clear();
        if (decision.Verdict == GearUpgradeVerdict.Fetch)
        {
            // PlanFetch returns entries of source index, prefab and units, and each index points
            // into sources.
            var fetch = ToolReplacementRules.PlanFetch(chosen.Materials,
                sources.Select(s => (IReadOnlyDictionary<string, int>)s.Stock).ToList());
            // If no chest can cover the materials, the candidate falls back to a materials
            // proposal.
            if (fetch.Count == 0)
            {
                Propose(chosen, title, new GearUpgradeDecision(GearUpgradeVerdict.Propose, decision.Chosen,
                    GearUpgradeState.Materials, GearUpgradeOffer.Materials));
                return;
            }
            foreach (var (source, prefab, units) in fetch)
                legs.Add(new Leg { Chest = sources[source].Chest, Prefab = prefab, Units = units, Take = true });
        }
        // The upgrade leg comes last and has no chest. StepUpgrade queues it once the material
        // legs are done.
        legs.Add(new Leg { Prefab = chosen.Prefab, Units = 1, Upgrade = true });
        Arm();
        upgradeNote = "";
        upgradeTitle = title;
        upgradeSucceeded = false;

        string said = decision.Verdict == GearUpgradeVerdict.Fetch
            ? GearText("gear.upgrade.fetch", title, chosen.NextQuality)
            : GearText("gear.upgrade.start", title, chosen.NextQuality, StationTitle(chosen.Station));
        body.Status = said;
        try { body.TellCommander(said); } catch { }
    }

    /// <summary>
    /// Lists only materials marked unreachable, one text per item, joined by "; ".
    /// </summary>
    private static string MissingList(GearUpgradeCandidate chosen) =>
        string.Join("; ", chosen.Materials.Where(m => m.Unreachable)
            .Select(m => GearText("gear.upgrade.short", BaseLogisticsNames.DisplayName(m.Item), m.Total, m.Need)));

    /// <summary>Asks the progression driver to source missing materials; the outcome is remembered per item and quality.</summary>
    private bool OfferSourcing(GearUpgradeCandidate chosen, string title, GearUpgradeDecision decision)
    {
        var driver = GetComponent<ProgressionDriver>();
        if (driver == null) return false;
        string key = chosen.Prefab + "|" + chosen.Quality;
        float now = Time.unscaledTime;
        if (key == sourcingKey)
        {
            if (sourcingOutcome == GearUpgradeOffer.Chain && driver.OfferPending(chosen.Prefab, chosen.NextQuality))
            {
                Propose(chosen, title, WithOffer(decision, sourcingOutcome), sourcingText);
                return true;
            }
            if (now < sourcingNextAt)
            {
                if (sourcingOutcome == GearUpgradeOffer.Hunt)
                {
                    Propose(chosen, title, WithOffer(decision, sourcingOutcome), sourcingText);
                    return true;
                }
                if (sourcingOutcome != GearUpgradeOffer.Chain) return false;
                // Sets the proposal text directly without calling Propose, so nothing is said
                // aloud and the proposal key stays as it was.
                UpgradeProposal = GearText("gear.upgrade.offer.materials", title, chosen.NextQuality, MissingList(chosen));
                UpgradeProposalPrefab = chosen.Prefab;
                return true;
            }
        }

        sourcingKey = key;
        sourcingNextAt = now + SourcingRetrySeconds;
        sourcingOutcome = GearUpgradeOffer.None;
        sourcingText = "";
        if (driver.OfferGearUpgrade(chosen.Prefab, chosen.NextQuality, out var assessment, out var offered))
        {
            // An accepted offer waits 1800 s before the driver is asked again. Any other outcome
            // keeps the 60 s set above.
            sourcingNextAt = now + SourcingOfferedSeconds;
            sourcingOutcome = GearUpgradeOffer.Chain;
            sourcingText = GearText("gear.upgrade.offer.chain", title, chosen.NextQuality, MissingList(chosen), offered);
        }
        else if (assessment.Sourcing == GearUpgradeSourcing.Hunt)
        {
            sourcingOutcome = GearUpgradeOffer.Hunt;
            sourcingText = GearText("gear.upgrade.offer.hunt", title, chosen.NextQuality, MissingList(chosen),
                string.Join(", ", assessment.Items.Select(BaseLogisticsNames.DisplayName)));
        }
        // When the driver neither took the offer nor suggested hunting, false makes UpgradeStep
        // fall back to a plain proposal.
        if (sourcingOutcome == GearUpgradeOffer.None) return false;
        Propose(chosen, title, WithOffer(decision, sourcingOutcome), sourcingText);
        return true;
    }

    private static GearUpgradeDecision WithOffer(GearUpgradeDecision decision, GearUpgradeOffer offer) =>
        new GearUpgradeDecision(decision.Verdict, decision.Chosen, decision.State, offer);

    private void WithdrawSourcingOffer()
    {
        var driver = GetComponent<ProgressionDriver>();
        // The cache is only cleared when the driver actually withdrew an offer.
        if (driver == null || !driver.WithdrawOffer(GatherLiveText.Get("glim.gear.offer_withdrawn"))) return;
        sourcingKey = "";
        sourcingText = "";
        sourcingOutcome = GearUpgradeOffer.None;
    }

    /// <summary>Publishes an upgrade proposal; it is only said aloud when it differs from the last one.</summary>
    private void Propose(GearUpgradeCandidate chosen, string title, GearUpgradeDecision decision, string said = null)
    {
        string text;
        if (said != null)
            text = said;
        else if (decision.Offer == GearUpgradeOffer.Station)
            text = GearText("gear.upgrade.offer.station", title, chosen.NextQuality, StationTitle(chosen.Station),
                chosen.StationLevelNeeded);
        else if (decision.Offer == GearUpgradeOffer.StationLevel)
            text = GearText("gear.upgrade.offer.stationlow", title, chosen.NextQuality, StationTitle(chosen.Station),
                chosen.StationLevelNeeded, chosen.StationLevelFound);
        else if (decision.Offer == GearUpgradeOffer.Materials)
            text = GearText("gear.upgrade.offer.materials", title, chosen.NextQuality, MissingList(chosen));
        else
            text = GearText("gear.upgrade.offer.right", title, chosen.NextQuality);

        UpgradeProposal = text;
        UpgradeProposalPrefab = chosen.Prefab;
        string key = GearUpgradeRules.ProposalKey(chosen, decision);
        if (key == upgradeProposalKey) return;
        upgradeProposalKey = key;
        body.Status = text;
        try { body.TellCommander(text); } catch { }
    }

    /// <summary>
    /// An empty token stays empty. Without Localization the raw token is shown.
    /// </summary>
    private static string StationTitle(string token) => token.Length == 0
        ? "" : Localization.instance == null ? token : Localization.instance.Localize(token);

    /// <summary>Aborts an upgrade task that no errand is watching any more.</summary>
    private void ReleaseStaleUpgrade(CompanionEconomy economy)
    {
        var task = economy.ActiveTask;
        if (task != null && EconomyRules.UpgradeTask(task) && !Upgrading
            && GetComponent<ProgressionDriver>()?.Active != true)
            economy.ChainAbort(task.Id, "gear upgrade: no errand watches this task");
    }

    /// <summary>
    /// Queues the upgrade task and then watches it. Each outcome writes upgradeNote, which
    /// UpgradeFinished reports. A completed task counts one unit moved and marks the upgrade as
    /// succeeded.
    /// </summary>
    private void StepUpgrade(Leg current)
    {
        var economy = GetComponent<CompanionEconomy>();
        if (economy == null)
        {
            // Only the leg ends here. Step then finds no legs left, and Finish passes to
            // UpgradeFinished.
            current.Done = true;
            upgradeNote = GearText("gear.upgrade.failed", upgradeTitle, "");
            return;
        }

        if (current.Started)
        {
            if (!economy.ChainTryGetTask(current.TaskId, out var task) || task == null) { current.Done = true; return; }
            switch (task.Status)
            {
                case EconomyTaskStatus.Completed:
                    current.Moved = 1;
                    current.Done = true;
                    upgradeSucceeded = true;
                    upgradeNote = GearText("gear.upgrade.done", upgradeTitle, economy.UpgradeResult(current.Prefab));
                    return;
                case EconomyTaskStatus.Cancelled:
                case EconomyTaskStatus.Failed:
                    current.Done = true;
                    upgradeNote = GearText("gear.upgrade.failed", upgradeTitle, task.Reason);
                    return;
                case EconomyTaskStatus.Blocked:
                    economy.ChainAbort(task.Id, task.Reason);
                    current.Done = true;
                    upgradeNote = GearText("gear.upgrade.failed", upgradeTitle, task.Reason);
                    return;
                case EconomyTaskStatus.Interrupted:
                    // An interrupted upgrade gets 120 s from the start of the leg before it is
                    // aborted as failed.
                    if (Time.unscaledTime - legStartedAt > UpgradeRetrySeconds)
                    {
                        economy.ChainAbort(task.Id, task.Reason);
                        current.Done = true;
                        upgradeNote = GearText("gear.upgrade.failed", upgradeTitle, task.Reason);
                    }
                    return;
            }
            return;
        }

        if (Time.unscaledTime < nextTry) return;
        nextTry = Time.unscaledTime + 1f;
        if (economy.ChainQueueUpgrade(current.Prefab, false, out var taskId, out _, out var why))
        {
            current.TaskId = taskId;
            current.Started = true;
            legStartedAt = Time.unscaledTime;
            return;
        }
        // If queuing keeps failing for 30 s, the leg is dropped with the economy's reason.
        if (Time.unscaledTime - legStartedAt > LegWaitSeconds)
        {
            current.Done = true;
            upgradeNote = GearText("gear.upgrade.failed", upgradeTitle, why);
        }
    }

    private void UpgradeFinished(string interruption)
    {
        // Prefers the note written by StepUpgrade. Without one, the interruption passed to Finish
        // becomes the failure reason.
        string said = upgradeNote.Length > 0 ? upgradeNote : GearText("gear.upgrade.failed", upgradeTitle, interruption);
        // The 120 s cooldown applies only after a failure, so a successful upgrade lets the next
        // check start another one.
        if (!upgradeSucceeded) upgradeCooldownUntil = Time.unscaledTime + UpgradeRetrySeconds;
        upgradeNote = "";
        upgradeSucceeded = false;
        GetComponent<CompanionEconomy>()?.ReleaseUpgradeLease();
        if (body != null)
        {
            body.Status = said;
            try { body.TellCommander(said); } catch { }
        }
    }

    /// <summary>
    /// The two hold times the sourcing cache uses: 60 s after a declined or hunt answer, 1800 s
    /// after an offer the driver took.
    /// </summary>
    internal const float SourcingRetrySeconds = 60f;
    internal const float SourcingOfferedSeconds = 1800f;
    private float sourcingNextAt;
    private GearUpgradeOffer sourcingOutcome;
    private string sourcingKey = "";
    private string sourcingText = "";
    /// <summary>
    /// Identifies the last proposal said aloud, so Propose stays quiet while it is unchanged.
    /// </summary>
    private string upgradeProposalKey = "";
    private string upgradeNote = "";
    private string upgradeTitle = "";

    /// <summary>Empty until the companion finds an upgrade worth mentioning.</summary>
    internal string UpgradeProposal { get; private set; } = "";
    internal string UpgradeProposalPrefab { get; private set; } = "";

    /// <summary>
    /// One step of an errand. Units is the amount requested and Moved the amount done. Started and
    /// Done track its progress. Take, Return, Fetch and Upgrade select how Step runs it. Chest
    /// holds a user:id container key, and TaskId holds the economy task of a take or upgrade leg.
    /// </summary>
    private sealed class Leg
    {
        internal int Units;
        internal int Moved;
        internal bool Started;
        internal bool Done;
        internal bool Take;
        internal bool Return;
        internal bool Fetch;
        internal bool Upgrade;
        internal HaulRefusal Refusal;
        internal string Chest = "";
        internal string Prefab = "";
        internal string TaskId = "";
    }
}
