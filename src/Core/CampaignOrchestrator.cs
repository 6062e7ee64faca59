/*
 * Runs one campaign as a per-tick state machine over a phase plan kept in State. Start or Restore
 * installs the plan, and Tick moves it forward. Tick first checks status, death, lease, rights,
 * the wall-clock budget, conversation and danger. It then reconciles a stock signature every 8
 * seconds and either drives the active executor through RunActive and ApplyProgress or picks the
 * next phase through SelectAndBegin and BeginPhase. Outcomes go through Wait (a cooldown in
 * retryAt), Fail (attempts, route bans, replan) or AskPlayer, while OnDeath, Interrupt and
 * TryAutoResume move the run between Paused and Running. Callers drain changes through TakeEvents
 * and TakeDirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Drives one long-running campaign toward a single target through a phase plan.
    //
    // - every phase is checked for rights, preconditions, risk and readiness before it begins
    // - when something is missing, the orchestrator re-plans around it before asking
    // - when a route dies, the route is banned and the target is re-planned; only a state
    //   with no feasible plan left is asked about
    // - death pauses the run; repeated deaths ask the player
    public sealed class CampaignOrchestrator
    {
        private readonly CampaignPlanner planner;
        private readonly CampaignExecutorRegistry registry;
        private readonly ICampaignReadinessRules readiness;
        /// <summary>
        /// Optional. It is only passed into the planner options built by Options and is never read
        /// directly here.
        /// </summary>
        private readonly ICampaignStructureSource? structures;
        /// <summary>
        /// Bounded event queue. Emit drops the oldest entry once MaximumEvents is reached, and
        /// TakeEvents empties it.
        /// </summary>
        private readonly List<CampaignEvent> events = new List<CampaignEvent>();
        /// <summary>
        /// Maps a phase key to the State.Clock time at which that phase may start again. Any entry
        /// for a Blocked phase is also what lets NextRunnable pick it at all. This map is not part
        /// of State, so Restore rebuilds it.
        /// </summary>
        private readonly Dictionary<string, double> retryAt = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Counts the waits per phase key that are not caused by the world. Wait turns the 21st
        /// counted wait into a NoProgress block.
        /// </summary>
        private readonly Dictionary<string, int> retryCount = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Set together with activePhase, only after a successful executor Begin, and cleared
        /// together with it by ClearActive and DropActive.
        /// </summary>
        private ICampaignPhaseExecutor? active;
        private CampaignPhase? activePhase;
        /// <summary>
        /// Seconds since the last stock signature check. Reaching 8 triggers a check, and
        /// ApplyProgress sets it straight to 8 after a Done or Skipped phase so the check runs on
        /// the next tick.
        /// </summary>
        private double reconcileClock;
        /// <summary>
        /// Seconds the running phase has reported the same progress key with no search movement.
        /// Past 600 the attempt fails with NoProgress.
        /// </summary>
        private double stallClock;
        /// <summary>
        /// Seconds since the last Progress event. A Progress event is emitted every 90 seconds of
        /// running.
        /// </summary>
        private double reportClock;
        /// <summary>
        /// Not measured in time: each BeginPhase call that finds another executor busy adds a fixed
        /// 5. The 121st such call in a row (5 × 121 = 605 &gt; 600) turns the wait into a block.
        /// </summary>
        private double busyClock;
        /// <summary>
        /// Seconds the commander has been out of range while a phase that needs them is running. At
        /// 30 the run pauses, once the executor is safe to leave.
        /// </summary>
        private double rangeClock;
        /// <summary>
        /// Counts structural replans since the last phase finished as Done. The 25th asks the
        /// player.
        /// </summary>
        private int replanStreak;

        // Signal baseline for the running attempt, so a phase only sees its own progress.
        private CampaignPhase? attemptPhase;
        /// <summary>
        /// AmountDone when the current attempt began. ProgressedThisAttempt compares against it.
        /// </summary>
        private int attemptDone;
        /// <summary>
        /// Hunt kill tally when the current attempt began.
        /// </summary>
        private int attemptKills;
        /// <summary>
        /// Primary of a phase whose routes were banned after repeated deaths. A failed replan turns
        /// its question into RepeatedDeath about this subject and then clears it.
        /// </summary>
        private string deathBan = "";

        // Why each retry is being held off
        private CampaignBlock waiting = CampaignBlock.None;

        // What the player has already been told about the current hold, so a repeated hold
        // for the same reason is not reported again.
        private string waitToldKey = "";
        /// <summary>
        /// Pairs with waitToldKey. Both are cleared when a running phase reports with a non-zero
        /// dt, and by Start, Resume, Restore and Reset, so the next hold is reported again.
        /// </summary>
        private CampaignBlock waitToldBlock = CampaignBlock.None;

        // Latest progress shown to the player
        private string lastDetail = "";
        /// <summary>
        /// Fraction from the latest running report, shown by Describe while a phase is active.
        /// </summary>
        private float lastFraction;
        /// <summary>
        /// int.MinValue is a value no real key reaches, so the first report of an attempt always
        /// counts as movement and resets stallClock.
        /// </summary>
        private int lastProgressKey = int.MinValue;
        /// <summary>
        /// Last search mark seen from an executor that exposes one. It uses the same int.MinValue
        /// starting value.
        /// </summary>
        private int lastSearchMark = int.MinValue;
        /// <summary>
        /// Makes OnDeath act once per death. The first dead tick sets it and the first live tick
        /// clears it.
        /// </summary>
        private bool deathHandled;
        /// <summary>
        /// Capacity of the event queue.
        /// </summary>
        public const int MaximumEvents = 48;

        /// <summary>
        /// The persisted campaign. Restore replaces this object and Reset swaps in a fresh one.
        /// </summary>
        public CampaignState State { get; private set; } = new CampaignState();

        /// <summary>
        /// Set by every change worth saving or showing. It is only cleared by TakeDirty.
        /// </summary>
        public bool Dirty { get; private set; }
        public CampaignBlock Waiting => waiting;
        public bool HasActiveExecutor => active != null;
        public CampaignPhase? ActivePhase => activePhase;
        public CampaignPlanner Planner => planner;

        /// <summary>
        /// planner and registry are required. Readiness falls back to default rules built from the
        /// planner's knowledge, and structures may stay null.
        /// </summary>
        public CampaignOrchestrator(CampaignPlanner planner, CampaignExecutorRegistry registry,
            ICampaignReadinessRules? readiness = null, ICampaignStructureSource? structures = null)
        {
            this.planner = planner ?? throw new ArgumentNullException(nameof(planner));
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
            this.readiness = readiness ?? new CampaignDefaultReadiness(planner.Knowledge);
            this.structures = structures;
        }

        /// <summary>
        /// Reads and clears the flag in one call, so each change is reported to one caller once.
        /// </summary>
        public bool TakeDirty()
        {
            bool wasDirty = Dirty;
            Dirty = false;
            return wasDirty;
        }

        /// <summary>
        /// Returns a copy and clears the queue, so the caller owns the returned list and later
        /// events start a new batch.
        /// </summary>
        public IReadOnlyList<CampaignEvent> TakeEvents()
        {
            var taken = events.ToList();
            events.Clear();
            return taken;
        }

        /// <summary>
        /// Live view of the queue. Reading it does not clear anything.
        /// </summary>
        public IReadOnlyList<CampaignEvent> PendingEvents => events;

        // ------------------------------------------------------------------
        // Starting
        // ------------------------------------------------------------------

        public CampaignStartOutcome Start(CampaignRequest request, CampaignContext ctx)
        {
            // Start changes State only when the planner returns a plan worth running. Invalid,
            // needs-help, too-big, plan-less and already-satisfied results all return early and
            // leave the current state alone.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // Only one campaign is held at a time. An open one must end or be cancelled before
            // Start will replace it.
            if (State.Open)
            {
                return new CampaignStartOutcome { Code = CampaignStartCode.AlreadyOpen };
            }

            // fresh: true hands the planner an empty banned set, so bans left from an earlier
            // campaign do not shape the new plan.
            CampaignPlanResult result = planner.Build(request, ctx, Options(fresh: true));
            if (result.Status == CampaignPlanStatus.Invalid)
            {
                return new CampaignStartOutcome { Code = CampaignStartCode.Invalid, Result = result };
            }

            // Checked before Satisfied, so any status without a plan reports NeedsHelp even if it
            // is Satisfied.
            if (result.Status == CampaignPlanStatus.NeedsHelp || result.Status == CampaignPlanStatus.TooBig || result.Plan == null)
            {
                return new CampaignStartOutcome { Code = CampaignStartCode.NeedsHelp, Result = result };
            }

            if (result.Status == CampaignPlanStatus.Satisfied)
            {
                return new CampaignStartOutcome { Code = CampaignStartCode.Satisfied, Result = result };
            }

            // Releases any executor still held, for example from a paused run, before its state is
            // wiped.
            DropActive("new campaign");

            // Craft permits carry over into the new campaign
            var heldPermits = CampaignCraftPermits.Items(State.Board);
            State.Clear();
            foreach (string permit in heldPermits)
            {
                CampaignCraftPermits.Note(State.Board, permit);
            }
            State.Plan = result.Plan;
            State.StartedUtcTicks = request.CreatedUtcTicks;
            // The lease epoch is clamped before the cast so a value beyond int range cannot
            // overflow. Tick compares this stored epoch to detect a lease taken by someone else.
            State.Epoch = (int)Math.Min(int.MaxValue, ctx.LeaseEpoch);
            // Runs after Plan is set, because the goals are written to the board that was just
            // cleared.
            SeedKillGoals(result.Plan);
            retryAt.Clear();
            retryCount.Clear();
            waiting = CampaignBlock.None;
            waitToldKey = "";
            deathHandled = false;
            reconcileClock = 0.0;
            reportClock = 0.0;
            stallClock = 0.0;
            busyClock = 0.0;
            // The runtime counters above start from zero, so the new plan does not inherit
            // cooldowns, retry counts or clocks from the old one.
            Dirty = true;

            // Without the autonomy right the companion proposes and waits for acceptance
            // instead of setting off
            if (ctx.Has(CampaignRights.Autonomy))
            {
                State.Status = CampaignStatus.Running;
                Emit(CampaignEventKind.Accepted, null, result.Plan.TargetName);
                return new CampaignStartOutcome { Code = CampaignStartCode.Started, Result = result };
            }

            // A proposal sits in Proposed with a PermissionOff block. Tick and Resume both accept
            // it once the autonomy right is present.
            State.Status = CampaignStatus.Proposed;
            State.Block = CampaignBlock.PermissionOff;
            Emit(CampaignEventKind.Proposed, null, result.Plan.TargetName, block: CampaignBlock.PermissionOff);
            return new CampaignStartOutcome { Code = CampaignStartCode.Proposed, Result = result };
        }

        // Goals for the kill counts a player is promised, so the tally arms without a special
        // trigger.
        private void SeedKillGoals(CampaignPlan plan)
        {
            // A creature target counts as a promised kill only when the same plan also targets an
            // item or stock. For example, targets {creature X amount 5, item Y} set a goal of 5
            // for X, while a plan with only creature targets sets no goal at all.
            foreach (CampaignTarget goal in plan.Targets)
            {
                bool promisedKill = goal.Kind == CampaignTargetKind.Creature
                    && goal.Amount > 0
                    && plan.Targets.Any(t => t.Kind == CampaignTargetKind.Item || t.Kind == CampaignTargetKind.Stock);
                if (promisedKill)
                {
                    HuntKillTally.SetGoal(State.Board, goal.Item, goal.Amount);
                }
            }
        }

        public CampaignResumeCode Resume(CampaignContext ctx)
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // A closed campaign, or one without a plan, cannot be resumed.
            if (!State.Open || State.Plan == null)
            {
                return CampaignResumeCode.NotOpen;
            }

            // Without autonomy nothing changes. The code only reports whether the campaign is
            // still a proposal or is being held back by the missing right.
            if (!ctx.Has(CampaignRights.Autonomy))
            {
                return State.Status == CampaignStatus.Proposed
                    ? CampaignResumeCode.Proposed
                    : CampaignResumeCode.PermissionOff;
            }

            // Accepting a proposal works like the acceptance in Tick. No plan or phase is touched.
            if (State.Status == CampaignStatus.Proposed)
            {
                State.Status = CampaignStatus.Running;
                State.Block = CampaignBlock.None;
                Dirty = true;
                Emit(CampaignEventKind.Accepted, null, State.Plan.TargetName);
                return CampaignResumeCode.Resumed;
            }

            if (State.Status == CampaignStatus.Running)
            {
                return CampaignResumeCode.AlreadyRunning;
            }

            // Player resume of a campaign that gave up: that is the player asking for it again,
            // so past failures reopen together with the limits
            bool retrying = State.Status == CampaignStatus.Blocked || State.Status == CampaignStatus.NeedHelp;
            // Every other state reaching this point, including Paused, falls through to the common
            // reset below. Only Blocked and NeedHelp also reopen failures.
            if (retrying)
            {
                // The time limit is 21600 s × (1 + Extensions): 6 h, then 12 h, 18 h and 24 h. The
                // limit is extended only when the hold was BudgetTime and the time is actually
                // over it. With Extensions at 3 and over 24 h, the campaign is spent.
                if (State.Block == CampaignBlock.BudgetTime && State.ActiveSeconds > 21600.0 * (1 + State.Extensions))
                {
                    if (State.Extensions >= 3)
                    {
                        return CampaignResumeCode.SpentLimits;
                    }
                    State.Extensions++;
                }

                // Blocked and Failed phases go back to Pending with their attempts and block
                // reasons wiped. Because they also lose their cooldowns, each is eligible on the
                // next tick.
                foreach (CampaignPhase phase in State.Plan!.Phases)
                {
                    if (phase.State == CampaignPhaseState.Blocked || phase.State == CampaignPhaseState.Failed)
                    {
                        phase.State = CampaignPhaseState.Pending;
                        phase.Attempts = 0;
                        phase.Block = CampaignBlock.None;
                        phase.BlockDetail = "";
                    }
                }

                retryAt.Clear();
                retryCount.Clear();
                if (State.Deaths >= 3)
                {
                    // One death left of the allowance, so a single further death earns the
                    // next question instead of another silent retry
                    State.Deaths = 2;
                }
            }

            // Clears the pause, block, question and preparation loop count, and takes the current
            // lease epoch, so the Tick lease check does not pause the run straight away.
            State.Pause = CampaignPause.None;
            State.Block = CampaignBlock.None;
            State.Ask = null;
            State.PrepareLoops = 0;
            State.Epoch = (int)Math.Min(int.MaxValue, ctx.LeaseEpoch);
            State.Status = CampaignStatus.Running;
            waiting = CampaignBlock.None;
            waitToldKey = "";
            // If the companion is dead at resume time, this makes OnDeath skip the current death
            // instead of counting it a second time.
            deathHandled = ctx.Dead;
            Dirty = true;
            Emit(CampaignEventKind.Resumed, null, "");

            if (!ctx.Dead)
            {
                // Past failures were often about the previous body of work: what is banned might
                // be the only feasible route again, so it has to be retried rather than asked
                // about forever
                if (retrying && State.Banned.Count > 0 && !Plannable(ctx))
                {
                    // The bans are dropped only when a plan built with them is impossible.
                    // deathBan is cleared along with them, so a later failed replan is not
                    // reported as a repeated death.
                    State.Banned.Clear();
                    deathBan = "";
                }

                // Runs only while alive. A dead companion is handled by OnDeath on the next tick
                // before any planning.
                Replan(ctx, "resume");
            }

            return CampaignResumeCode.Resumed;
        }

        // What a resume should do for a campaign read back after a restart.
        public static CampaignRecoveryResume AfterRecovery(CampaignState? state)
        {
            // Nothing to resume without an open state and a plan.
            if (state == null || !state.Open || state.Plan == null) return CampaignRecoveryResume.NotOpen;
            switch (state.Status)
            {
                case CampaignStatus.Running:
                    return CampaignRecoveryResume.Resume;
                case CampaignStatus.Blocked:
                case CampaignStatus.NeedHelp:
                    return CampaignRecoveryResume.AskOpen;
                case CampaignStatus.Paused:
                    // Death and OwnerLost pauses resume straight away, and a NewCommand pause
                    // defers to the player's new order. Every other pause reason, and every status
                    // not listed, waits.
                    if (state.Pause == CampaignPause.Death || state.Pause == CampaignPause.OwnerLost) return CampaignRecoveryResume.Resume;
                    // A new command took over, so the player's order decides what happens next
                    if (state.Pause == CampaignPause.NewCommand) return CampaignRecoveryResume.PlayerOrder;
                    return CampaignRecoveryResume.Waits;
                default:
                    return CampaignRecoveryResume.Waits;
            }
        }

        /// <summary>
        /// Builds a request from the current plan with the current bans. Only a non-null plan
        /// counts as feasible. It also writes the campaign's safety level into ctx as a side
        /// effect.
        /// </summary>
        private bool Plannable(CampaignContext ctx)
        {
            ctx.SafetyLevel = State.SafetyLevel;
            return planner.Build(CampaignPlanner.RequestOf(State.Plan!), ctx, Options()).Plan != null;
        }

        /// <summary>
        /// Returns false when nothing is open. Phases that were mid-run go back to Pending, so the
        /// plan never shows work as running without an executor.
        /// </summary>
        public bool Cancel(string? reason)
        {
            if (!State.Open) return false;
            DropActive("cancel:" + reason);
            State.Status = CampaignStatus.Cancelled;
            State.Pause = CampaignPause.None;
            State.Ask = null;
            State.Current = -1;
            if (State.Plan != null)
            {
                foreach (CampaignPhase phase in State.Plan.Phases)
                {
                    if (!phase.IsTerminal && phase.State == CampaignPhaseState.Running) phase.State = CampaignPhaseState.Pending;
                }
            }
            Dirty = true;
            Emit(CampaignEventKind.Cancelled, null, reason);
            return true;
        }

        // Another command was issued for the companion while the campaign is at stake.
        // Pause and clear: the new order wins, and continuing on stale state later never happens
        public void NoteForeignCommand()
        {
            // Only a campaign that is running or briefly paused gets paused. A proposed, blocked
            // or otherwise paused campaign is left as it is.
            if (Underway)
            {
                Interrupt(CampaignPause.NewCommand);
            }
        }

        // A parked campaign comes back on load
        public void Restore(CampaignState state)
        {
            // Releases the executor that belonged to the previous state before the new state
            // replaces it.
            DropActive("restore");
            State = state ?? throw new ArgumentNullException(nameof(state));
            retryAt.Clear();
            retryCount.Clear();
            waiting = CampaignBlock.None;
            waitToldKey = "";
            deathHandled = false;
            reconcileClock = 0.0;
            stallClock = 0.0;
            busyClock = 0.0;
            // An empty signature differs from anything SignatureOf returns, since its output
            // always starts with the counts. The first reconcile 8 seconds after loading therefore
            // always replans.
            State.Signature = "";
            State.Current = -1;
            replanStreak = 0;

            // No executor survives a load, so any phase saved as Running goes back to Pending.
            if (State.Plan != null)
            {
                foreach (CampaignPhase running in State.Plan.Phases)
                {
                    if (running.State == CampaignPhaseState.Running) running.State = CampaignPhaseState.Pending;
                }
            }

            // Cooldowns do not survive the load, so anything still cooling is eligible now
            if (State.Plan != null && (State.Status == CampaignStatus.Running || State.Status == CampaignStatus.Paused))
            {
                foreach (CampaignPhase phase in State.Plan.Phases)
                {
                    if (phase.State == CampaignPhaseState.Blocked)
                    {
                        retryAt[CampaignPlanner.KeyOf(phase)] = State.Clock;
                    }
                }
            }

            // A run that was live becomes a Reload pause. TryAutoResume has no case for Reload, so
            // it stays paused until Resume is called.
            if (State.Status == CampaignStatus.Running)
            {
                State.Status = CampaignStatus.Paused;
                State.Pause = CampaignPause.Reload;
                Emit(CampaignEventKind.Paused, null, "", pause: CampaignPause.Reload);
                Dirty = true;
            }
        }

        /// <summary>
        /// Unlike Restore, this also throws away queued events. Craft permits are still carried
        /// onto the fresh state's board.
        /// </summary>
        public void Reset()
        {
            DropActive("reset");
            List<string> heldPermits = CampaignCraftPermits.Items(State.Board);
            State = new CampaignState();
            foreach (string permit in heldPermits)
            {
                CampaignCraftPermits.Note(State.Board, permit);
            }
            events.Clear();
            retryAt.Clear();
            retryCount.Clear();
            waiting = CampaignBlock.None;
            waitToldKey = "";
            Dirty = true;
        }
        /// <summary>
        /// Each tick goes through a fixed order of checks: acceptance, death, lease and rights,
        /// auto-resume, auto-unblock, wall-clock budget, conversation, danger, stock reconcile,
        /// commander range, and finally work. Any check that changes the status returns early.
        /// </summary>
        public void Tick(CampaignContext ctx, double dt)
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));
            if (State.Plan == null) return;

            // NaN and negative steps count as 0, and anything above 5 is capped. A 12 s hitch
            // therefore advances every clock by only 5 s, and positive infinity becomes 5 as well.
            dt = double.IsNaN(dt) || dt < 0.0 ? 0.0 : Math.Min(dt, 5.0);
            // The clock keeps moving even for closed campaigns, and cooldowns in retryAt are
            // measured on it.
            State.Clock += dt;

            if (!State.Open) return;

            // The board, safety level and death count are pushed into ctx for the planner,
            // verifier and executors that read them.
            ctx.Board = State.Board;
            ctx.SafetyLevel = State.SafetyLevel;
            ctx.DeathCount = State.Deaths;

            // Awaiting acceptance: nothing moves and no resources are taken until the player
            // says yes.
            if (State.Status == CampaignStatus.Proposed)
            {
                if (ctx.Has(CampaignRights.Autonomy))
                {
                    State.Status = CampaignStatus.Running;
                    State.Block = CampaignBlock.None;
                    Dirty = true;
                    Emit(CampaignEventKind.Accepted, null, State.Plan.TargetName);
                }
                return;
            }

            // Death is handled first: nothing else gets to run on a dead companion's state
            if (ctx.Dead)
            {
                // Dead ticks do nothing but OnDeath, which acts only once per death.
                OnDeath(ctx);
                return;
            }

            // The first live tick re-arms OnDeath for the next death.
            deathHandled = false;

            // Losing the lease or the autonomy right stops everything and says why.
            if (State.Status == CampaignStatus.Running)
            {
                // An Epoch of 0 skips the epoch comparison. Otherwise a lease held under a
                // different epoch counts as losing ownership.
                if (!ctx.ExecutorLeaseHeld || (State.Epoch != 0 && ctx.LeaseEpoch != State.Epoch))
                {
                    Interrupt(CampaignPause.OwnerLost);
                    return;
                }
                if (!ctx.Has(CampaignRights.Autonomy))
                {
                    Interrupt(CampaignPause.Permission);
                    return;
                }
            }

            // A paused run resumes itself when the cause it paused for has passed
            if (State.Status == CampaignStatus.Paused)
            {
                // Pauses without a case in TryAutoResume, such as OwnerLost, NewCommand and
                // Reload, stay paused here.
                TryAutoResume(ctx);
                if (State.Status != CampaignStatus.Running) return;
            }

            // A permission hold clears itself when the right comes back
            if (State.Status == CampaignStatus.Blocked || State.Status == CampaignStatus.NeedHelp)
            {
                // Only a PermissionOff hold can clear itself. Every other hold stays until Resume.
                TryAutoUnblock(ctx);
                if (State.Status != CampaignStatus.Running) return;
            }

            if (State.Status != CampaignStatus.Running) return;

            // Campaign wall clock: halting beats looping forever
            State.ActiveSeconds += dt;
            if (State.ActiveSeconds > 21600.0 * (1 + State.Extensions))
            {
                // BudgetTime is one of the blocks that NeedsPlayer lists, so the run ends up in
                // NeedHelp.
                StopActive("budget");
                AskPlayer(CampaignBlock.BudgetTime, null,
                    "campaign time window",
                    "");
                return;
            }

            // The campaign never runs while someone is talking to the companion
            if (ctx.ConversationOpen)
            {
                // An executor that is not safe to leave keeps running through the conversation.
                // The check repeats every tick until it becomes safe.
                if (active == null || active.IsSafeToLeave())
                {
                    Interrupt(CampaignPause.Conversation);
                    return;
                }
            }

            // Danger: an executor that owns its own combat reaction keeps going; anything
            // else pauses when it is safe to leave
            if (ctx.ThreatNear || ctx.InCombat || ctx.Hazard)
            {
                // Pauses only when the active phase does not handle fights, the executor can be
                // left, and either a phase is active or the next runnable phase does not handle
                // fights. An idle run whose next phase is a hunt goes on into it.
                if (activePhase == null || !OwnsCombat(activePhase.Kind))
                {
                    if (active == null || active.IsSafeToLeave())
                    {
                        if (activePhase != null || !AnyCombatPhaseRunnable())
                        {
                            Interrupt(CampaignPause.Danger);
                            return;
                        }
                    }
                }
            }

            reconcileClock += dt;
            // Every 8 seconds the stock signature is compared. Only a change triggers a replan,
            // which may finish, block or ask.
            if (reconcileClock >= 8.0)
            {
                reconcileClock = 0.0;
                string signature = SignatureOf(ctx);
                if (signature != State.Signature)
                {
                    State.Signature = signature;
                    Replan(ctx, "stock");
                    if (State.Status != CampaignStatus.Running) return;
                }
            }

            // Walking off for long enough is treated as walking away: a player who has left
            // the area gets an explicit pause rather than work happening without them.
            // Work that does not need them nearby is never paused for this.
            if (active != null && activePhase != null && ctx.CommanderOutOfRange && CampaignPolicy.NeedsCommanderInRange(activePhase))
            {
                // Grows only while the condition holds. Any tick without it resets the clock.
                rangeClock += dt;
                // After 30 seconds the pause still waits for the executor to be safe to leave,
                // while the clock keeps growing.
                if (rangeClock >= 30.0 && active.IsSafeToLeave())
                {
                    rangeClock = 0.0;
                    Interrupt(CampaignPause.CommanderAway);
                    return;
                }
            }
            else
            {
                rangeClock = 0.0;
            }

            // A tick either advances the running executor or tries to start a phase, never both.
            if (active != null)
            {
                RunActive(ctx, dt);
            }
            else
            {
                SelectAndBegin(ctx, dt);
            }

            // Runs after the work so the report reflects this tick's progress.
            ProgressReport(dt);
        }

        // Whether the running executor handles attacks on its own, so leaving the task for a
        // danger reaction is not needed
        private static bool OwnsCombat(CampaignPhaseKind kind)
        {
            // Recover is listed with the fighting kinds, so a recovery phase also keeps going
            // under threat.
            return kind == CampaignPhaseKind.HuntCreature
                || kind == CampaignPhaseKind.SummonBoss
                || kind == CampaignPhaseKind.FightBoss
                || kind == CampaignPhaseKind.DungeonExpedition
                || kind == CampaignPhaseKind.DefeatCreature
                || kind == CampaignPhaseKind.Recover;
        }

        private bool AnyCombatPhaseRunnable()
        {
            // Sees only the first eligible phase in plan order, the one SelectAndBegin would start
            // next.
            CampaignPhase? phase = NextRunnable();
            return phase != null && OwnsCombat(phase.Kind);
        }

        // The next phase that can run now: its dependencies are done, it is not cooling down,
        // nothing blocks it right this moment
        private CampaignPhase? NextRunnable()
        {
            // Plan order is the priority. The first phase that passes every check wins.
            CampaignPlan plan = State.Plan!;
            foreach (CampaignPhase phase in plan.Phases)
            {
                if (phase.IsTerminal) continue;
                // A dependency index outside the plan counts as not done, so a phase with such an
                // index is never picked.
                bool dependenciesDone = phase.DependsOn.All(i => i >= 0 && i < plan.Phases.Count && plan.Phases[i].IsTerminal);
                if (!dependenciesDone) continue;
                // A cooldown still in the future skips the phase.
                if (retryAt.TryGetValue(CampaignPlanner.KeyOf(phase), out double eligible) && eligible > State.Clock) continue;
                // A Blocked phase is picked only if it has a retry entry. Non-retryable blocks set
                // none, so such a phase waits for Resume, Restore or TryAutoUnblock.
                if (phase.State == CampaignPhaseState.Blocked && !retryAt.ContainsKey(CampaignPlanner.KeyOf(phase))) continue;
                return phase;
            }
            return null;
        }

        private void SelectAndBegin(CampaignContext ctx, double dt)
        {
            CampaignPlan plan = State.Plan!;

            // An empty phase list also counts as all terminal and finishes the campaign.
            if (plan.Phases.All(p => p.IsTerminal))
            {
                Finish(ctx);
                return;
            }

            CampaignPhase? phase = NextRunnable();
            if (phase == null)
            {
                // Something cooling down is the normal wait
                if (retryAt.Count > 0)
                {
                    // Any cooldown entry, even one that has expired for a phase whose dependencies
                    // are not done, keeps this a silent wait.
                    return;
                }

                // Nothing can move and no cooldown explains it: the campaign admits it
                CampaignPhase? stuck = plan.Phases.FirstOrDefault(p => !p.IsTerminal && (p.State == CampaignPhaseState.Blocked || p.State == CampaignPhaseState.Failed));
                // The first non-terminal phase that is Blocked or Failed becomes the question. A
                // block of None is reported as Other.
                if (stuck != null)
                {
                    AskPlayer(stuck.Block == CampaignBlock.None ? CampaignBlock.Other : stuck.Block, stuck,
                        stuck.BlockDetail, "");
                }
                else
                {
                    // No phase is stuck, yet none can start, for example because of an
                    // out-of-range dependency. The plan itself is reported as inconsistent.
                    AskPlayer(CampaignBlock.Inconsistent, null, "no phase can start",
                        "");
                }

                return;
            }

            BeginPhase(ctx, phase);
        }

        private void BeginPhase(CampaignContext ctx, CampaignPhase phase)
        {
            // The cooldown is removed up front. Each Wait below adds a new one.
            string key = CampaignPlanner.KeyOf(phase);
            retryAt.Remove(key);

            // Roles held for this target go back to what they were doing once the target is done
            if (phase.Kind == CampaignPhaseKind.ReturnToRole)
            {
                // Reaching ReturnToRole ends the whole campaign. Finish marks every phase still
                // open as Skipped.
                phase.State = CampaignPhaseState.Done;
                Finish(ctx);
                return;
            }

            // Authority first: a companion without the right never starts the work
            CampaignRights held = CampaignPolicy.RightFor(phase.Kind);
            // A phase kind with no required right passes this check.
            if (held != CampaignRights.None && !ctx.Has(held))
            {
                Wait(phase, CampaignBlock.PermissionOff, "needs the right " + held, ctx);
                return;
            }

            if (ctx.OtherExecutorBusy)
            {
                // For example, with the 5-second ExecutorBusy cooldown between calls, about ten
                // minutes of clock pass before the 121st busy call blocks for good.
                busyClock += 5.0;
                if (busyClock > 600.0)
                {
                    busyClock = 0.0;
                    Block(ctx, phase, CampaignBlock.ExecutorBusy, "another task keeps the companion busy", retryable: false);
                    return;
                }
                Wait(phase, CampaignBlock.ExecutorBusy, "another executor is busy", ctx);
                return;
            }

            // A single free check restarts the busy count.
            busyClock = 0.0;

            // An item phase whose amount is already in stock finishes for free
            if (phase.Kind != CampaignPhaseKind.Prepare
                && !CampaignVerifier.ReceiptOnly(phase.Kind)
                && CampaignVerifier.Satisfied(phase, ctx, out _)
                && phase.Kind != CampaignPhaseKind.StarterKit)
            {
                // Applies only to kinds other than Prepare, receipt-only kinds and starter kits.
                // After the skip the plan is rebuilt, since the stock that satisfied this phase
                // may change other phases too.
                phase.State = CampaignPhaseState.Skipped;
                phase.AmountDone = phase.Amount;
                Dirty = true;
                Emit(CampaignEventKind.PhaseSkipped, phase, "already satisfied");
                Replan(ctx, "satisfied");
                return;
            }

            // A kit already held is complete; nothing is handed out twice
            if (phase.Kind == CampaignPhaseKind.StarterKit
                && CampaignVerifier.Satisfied(phase, ctx, out _))
            {
                // A kit already held ends as Done with no replan, unlike the skip above.
                phase.State = CampaignPhaseState.Done;
                phase.AmountDone = phase.Amount;
                Dirty = true;
                Emit(CampaignEventKind.PhaseDone, phase, "kit complete");
                return;
            }

            if (phase.Kind == CampaignPhaseKind.Prepare)
            {
                // PreparePhase returns false when it has skipped the phase as ready or failed it
                // as malformed. Either way nothing starts.
                if (!PreparePhase(ctx, phase)) return;
            }

            ICampaignPhaseExecutor? executor = registry.For(phase.Kind);
            if (executor == null)
            {
                // A missing executor is not retryable, so the player is asked.
                Block(ctx, phase, CampaignBlock.NoExecutor, "no executor for " + phase.Kind, retryable: false);
                return;
            }

            // The counter key|pre allows two replans: the counts 1 and 2 replan, and the third
            // miss in a row blocks with the specific missing need.
            if (!CampaignVerifier.PreconditionsHold(phase, ctx, out var missing))
            {
                // Re-planning may produce the missing piece; when it does not, the precondition
                // is genuinely gone and the player needs the specific answer
                if (Bump(State.BeginsByPhase, key + "|pre") <= 2)
                {
                    Replan(ctx, "precondition", countsAsStructure: true);
                    return;
                }

                // A station need maps to MissingStation, a location need to NoKnownLocation, and
                // anything else to MissingMaterial.
                CampaignBlock block = missing!.Kind == CampaignNeedKind.Station
                    ? CampaignBlock.MissingStation
                    : (missing.Kind == CampaignNeedKind.Location ? CampaignBlock.NoKnownLocation : CampaignBlock.MissingMaterial);
                Block(ctx, phase, block, "needs " + missing.Kind + ":" + missing.Id + " x" + missing.Amount, retryable: false);
                return;
            }
            // Cleared once the preconditions hold, so the two-replan allowance counts only
            // consecutive misses.
            State.BeginsByPhase.Remove(key + "|pre");

            // Risk policy at the door: dangerous outdoor stages wait out night and bad weather.
            if (OutdoorRisky(phase))
            {
                // Night and bad weather become world waits with 20-second cooldowns. They are not
                // counted toward the 20-wait limit.
                if (ctx.IsNight)
                {
                    Wait(phase, CampaignBlock.Night, "night", ctx);
                    return;
                }

                if (ctx.Weather == CampaignWeather.Storm || ctx.Freezing)
                {
                    Wait(phase, CampaignBlock.Weather, "bad weather", ctx);
                    return;
                }
            }

            // Commander-issued deliveries need the commander in hand
            if (phase.Kind == CampaignPhaseKind.Deliver && phase.Where == "commander" && !ctx.CommanderPresent)
            {
                // A delivery aimed at the commander waits until they are present.
                Wait(phase, CampaignBlock.CommanderAway, "the commander is not here", ctx);
                return;
            }

            // Work that needs the commander does not begin while the commander is away
            if (ctx.CommanderOutOfRange && CampaignPolicy.NeedsCommanderInRange(phase))
            {
                Wait(phase, CampaignBlock.CommanderAway, "the commander is out of the working range", ctx);
                return;
            }

            // Readiness looks at the state of things right now, not of the plan.
            // It only runs when the kind says it is needed
            if (CampaignPolicy.NeedsReadiness(phase.Kind, phase.Risk) && phase.Kind != CampaignPhaseKind.Prepare
                && !ReadyFor(ctx, phase))
            {
                // ReadyFor has already blocked the phase or reopened its preparation, so nothing
                // more happens this tick.
                return;
            }

            if (phase.Kind != CampaignPhaseKind.Prepare)
            {
                // The preparation loop count resets only when a real phase gets through readiness.
                State.PrepareLoops = 0;
            }

            // The 13th begin without a Done blocks the phase. UnbumpBegin gives back begins spent
            // on world waits and progressed attempts, and Done removes the counter.
            int begins = Bump(State.BeginsByPhase, key);
            if (begins > 12)
            {
                State.BeginsByPhase.Remove(key);
                Block(ctx, phase, CampaignBlock.NoProgress,
                    "started " + begins + " times without finishing", retryable: false);
                return;
            }

            // The budget travels on ctx so the executor's Begin can read it.
            ctx.Budget = BudgetFor(phase, ctx);

            CampaignPhaseProgress first;
            try
            {
                // An exception in Begin cancels the executor and counts as a retryable failure.
                // active is not yet set, so nothing needs clearing.
                first = executor.Begin(phase, ctx);
            }
            catch (Exception ex)
            {
                executor.Cancel("exception");
                Fail(ctx, phase, CampaignBlock.Other, "executor failed: " + ex.GetType().Name, retryable: true);
                return;
            }

            // The executor becomes active only after Begin returned, so a throwing Begin never
            // leaves a half-started phase.
            active = executor;
            activePhase = phase;
            State.Current = phase.Index;
            State.PhaseSeconds = 0.0;
            stallClock = 0.0;
            lastProgressKey = int.MinValue;
            lastSearchMark = int.MinValue;
            lastDetail = "";
            lastFraction = 0.0f;

            // These baselines let Fail tell a time-out that made progress from one that did not.
            attemptPhase = phase;
            attemptDone = phase.AmountDone;
            attemptKills = KillsOf(phase);

            phase.State = CampaignPhaseState.Running;
            phase.Block = CampaignBlock.None;
            phase.BlockDetail = "";
            waiting = CampaignBlock.None;
            Dirty = true;
            Emit(CampaignEventKind.PhaseStarted, phase, first.Detail);

            // The first report goes through the same handling as later ones. With dt 0 it adds
            // nothing to the stall clock and keeps the wait memory.
            ApplyProgress(ctx, phase, first, 0.0);
        }

        // Risky work done outdoors where night and weather can end the attempt
        private static bool OutdoorRisky(CampaignPhase phase)
        {
            // Phases whose risk is below Low never count as outdoor risk.
            if (phase.Risk < CampaignRisk.Low) return false;
            switch (phase.Kind)
            {
                case CampaignPhaseKind.HuntCreature:
                case CampaignPhaseKind.SummonBoss:
                case CampaignPhaseKind.ChainItem:
                case CampaignPhaseKind.FindLocation:
                case CampaignPhaseKind.Explore:
                case CampaignPhaseKind.DefeatCreature:
                    return true;
                default:
                    return false;
            }
        }

        private CampaignBudgetView BudgetFor(CampaignPhase phase, CampaignContext ctx)
        {
            // A phase's own budget and distance take precedence over the policy defaults.
            int seconds = phase.BudgetSeconds > 0
                ? phase.BudgetSeconds : CampaignPolicy.BudgetSeconds(phase.Kind, phase.Amount);
            float distanceLimit = phase.MaxDistance > 0.0f
                ? phase.MaxDistance : CampaignPolicy.DistanceFor(phase.Risk);
            // Without the far-travel right, the distance is capped at the no-risk distance
            // whatever the phase asked for.
            if (!ctx.Has(CampaignRights.FarTravel))
            {
                distanceLimit = Math.Min(distanceLimit, CampaignPolicy.DistanceFor(CampaignRisk.None));
            }

            // SecondsLeft is at least 1. AttemptsLeft counts down from the three attempts Fail
            // allows and never goes below 0.
            return new CampaignBudgetView
            {
                SecondsLeft = Math.Max(1, seconds),
                MaxDistanceFromBase = distanceLimit,
                RiskCeiling = ctx.Has(CampaignRights.Boss) ? CampaignRisk.Extreme : CampaignRisk.High,
                AttemptsLeft = Math.Max(0, 3 - phase.Attempts)
            };
        }

        // The preparation phase feeding this one, if any recorded for it
        private CampaignPhase? PrepareFor(CampaignPhase phase)
        {
            // A preparation matches when Subjects[0] names the phase kind and Subjects[1] equals
            // its Primary. For example, Subjects ["HuntCreature", X] feeds a hunt phase whose
            // Primary is X. Dependency indices out of range are ignored.
            CampaignPlan plan = State.Plan!;
            foreach (int index in phase.DependsOn)
            {
                if (index < 0 || index >= plan.Phases.Count) continue;
                CampaignPhase candidate = plan.Phases[index];
                if (candidate.Kind == CampaignPhaseKind.Prepare
                    && candidate.Subjects.Count > 1
                    && candidate.Subjects[0] == phase.Kind.ToString()
                    && candidate.Subjects[1] == phase.Primary)
                {
                    return candidate;
                }
            }
            return null;
        }

        // Whether the companion is ready for the step about to run. Missing shelter, supplies
        // or gear reopens the preparation phase feeding it.
        private bool ReadyFor(CampaignContext ctx, CampaignPhase phase)
        {
            // Uses the phase's live context, not the plan, so readiness can change between ticks.
            CampaignReadiness ready = CampaignReadinessGate.Evaluate(readiness, phase.Kind,
                phase.Primary, ctx, phase.Bootstrap, phase.Risk, phase.Where);
            if (ready.Ready) return true;

            CampaignPhase? preparation = PrepareFor(phase);
            // A phase without a matching preparation, or one that already reopened it four times
            // in a row, blocks with the readiness summary, and the loop count starts over.
            if (preparation == null || State.PrepareLoops >= 4)
            {
                State.PrepareLoops = 0;
                Block(ctx, phase, CampaignBlock.NotReady, ready.Summary, retryable: false);
                return false;
            }

            // Reopening the preparation is enough to reorder the work. The waiting phase depends
            // on it, so NextRunnable picks the preparation first.
            State.PrepareLoops++;
            preparation.State = CampaignPhaseState.Pending;
            preparation.Block = CampaignBlock.None;
            preparation.BlockDetail = "";
            preparation.Attempts = 0;
            // At most 8 missing items are kept as needs.
            preparation.Needs = ready.Missing.Take(8).Select(m => new CampaignNeed(m.Kind, m.Id, m.Amount)).ToList();
            Dirty = true;
            Emit(CampaignEventKind.Waiting, phase, ready.Summary, block: CampaignBlock.NotReady);
            return false;
        }

        // Re-checks readiness for the phase this preparation feeds and records what is
        // still missing.
        private bool PreparePhase(CampaignContext ctx, CampaignPhase phase)
        {
            // A preparation needs at least two subjects, and the first must parse as a phase kind.
            // Anything else fails without retry.
            if (phase.Subjects.Count < 2
                || !Enum.TryParse(phase.Subjects[0], out CampaignPhaseKind targetKind))
            {
                Fail(ctx, phase, CampaignBlock.Inconsistent, "malformed prepare phase", retryable: false);
                return false;
            }

            CampaignReadiness ready = CampaignReadinessGate.Evaluate(readiness, targetKind,
                phase.Subjects[1], ctx, phase.Bootstrap, phase.Risk, phase.Where);
            // If the target is already ready, the preparation is skipped. Returning false stops
            // BeginPhase from starting it.
            if (ready.Ready)
            {
                phase.State = CampaignPhaseState.Skipped;
                phase.AmountDone = 1;
                Dirty = true;
                Emit(CampaignEventKind.PhaseSkipped, phase, "already ready");
                return false;
            }

            // The needs and the reason are refreshed on every start, so the executor works from
            // what is missing right now.
            phase.Needs = ready.Missing.Take(8).Select(m => new CampaignNeed(m.Kind, m.Id, m.Amount)).ToList();
            phase.Why = "ready for " + targetKind + " " + phase.Subjects[1] + ": " + ready.Summary;
            return true;
        }

        // ------------------------------------------------------------------
        // Running the active phase
        // ------------------------------------------------------------------

        private void RunActive(CampaignContext ctx, double dt)
        {
            // PhaseSeconds is reset by BeginPhase and DropActive, so it measures only the current
            // attempt.
            CampaignPhase? phase = activePhase;
            phase!.ActiveSeconds += dt;
            State.PhaseSeconds += dt;

            int budgetSeconds = phase.BudgetSeconds > 0
                ? phase.BudgetSeconds : CampaignPolicy.BudgetSeconds(phase.Kind, phase.Amount);
            // The budget is checked before the executor ticks, so a spent attempt gets no further
            // tick.
            if (State.PhaseSeconds > budgetSeconds)
            {
                active!.Cancel("budget");
                ClearActive();
                Fail(ctx, phase, CampaignBlock.BudgetTime,
                    "the time of this attempt is spent",
                    retryable: true);
                return;
            }

            CampaignPhaseProgress progress;
            try
            {
                progress = active!.Tick((float)dt);
            }
            catch (Exception ex)
            {
                // A throwing Tick is handled like a throwing Begin, except that an executor was
                // active and has to be cleared first.
                active!.Cancel("exception");
                ClearActive();
                Fail(ctx, phase, CampaignBlock.Other, "executor failed: " + ex.GetType().Name, retryable: true);
                return;
            }

            ApplyProgress(ctx, phase, progress, dt);
        }

        private void ApplyProgress(CampaignContext ctx, CampaignPhase phase, CampaignPhaseProgress progress, double dt)
        {
            // Stale reports from an executor that has since been replaced are ignored
            if (!ReferenceEquals(phase, activePhase) && progress.State == CampaignPhaseState.Running) return;

            // The larger of the executor's claim and the verifier's count is used, capped at
            // Amount. AmountDone never goes down here.
            int confirmed = Math.Max(progress.AmountDone, CampaignVerifier.Confirmed(phase, ctx));
            if (confirmed > phase.AmountDone)
            {
                phase.AmountDone = Math.Min(phase.Amount, confirmed);
                Dirty = true;
            }

            switch (progress.State)
            {
                case CampaignPhaseState.Running:
                {
                    // Only a report from real running time clears the wait memory, so a hold after
                    // work has moved is reported again.
                    if (dt > 0.0) waitToldKey = "";
                    lastDetail = Clip(progress.Detail);
                    lastFraction = progress.Fraction;

                    // For example, 3 done at fraction 0.42 gives 3 × 1000 + 42 = 3042. A change in
                    // either part counts as movement.
                    int key = phase.AmountDone * 1000 + (int)(progress.Fraction * 100.0f);
                    bool movedSearch = false;
                    // A search executor's mark can show movement even while the amount and
                    // fraction stay the same.
                    if (active is ICampaignSearchProgress searchProgress)
                    {
                        int mark = searchProgress.SearchMark;
                        if (mark != lastSearchMark)
                        {
                            lastSearchMark = mark;
                            movedSearch = true;
                        }
                    }

                    if (key != lastProgressKey)
                    {
                        lastProgressKey = key;
                        stallClock = 0.0;
                    }
                    else if (movedSearch)
                    {
                        // Progress the amount cannot show: a search that is still moving
                        // is not standing still.
                        stallClock = 0.0;
                    }
                    else
                    {
                        stallClock += dt;
                    }

                    // The stall limit uses the same 600 seconds as the failure text.
                    if (stallClock > 600.0)
                    {
                        active!.Cancel("stall");
                        ClearActive();
                        Fail(ctx, phase, CampaignBlock.NoProgress,
                            "no confirmed progress for 600 s", retryable: true);
                    }
                    break;
                }

                case CampaignPhaseState.Done:
                {
                    // A claimed Done is checked against the verifier. A claim that fails the check
                    // is a retryable Unverified failure, not completion.
                    if (!CampaignVerifier.Satisfied(phase, ctx, out string? why))
                    {
                        active?.Cancel("unverified");
                        ClearActive();
                        Fail(ctx, phase, CampaignBlock.Unverified, "reported done but " + why, retryable: true);
                        return;
                    }

                    ICampaignPhaseExecutor? finished = active;
                    ClearActive();
                    phase.State = CampaignPhaseState.Done;
                    phase.Block = CampaignBlock.None;
                    phase.BlockDetail = "";
                    // The amount jumps to the full Amount only for phases with a positive amount
                    // and an item. Others keep what was confirmed.
                    phase.AmountDone = Math.Max(phase.AmountDone, phase.Amount > 0 && !string.IsNullOrEmpty(phase.Item) ? phase.Amount : phase.AmountDone);

                    // A finished phase clears its begin and missing-need counters, so a later
                    // re-plan of the same key starts with a fresh allowance.
                    State.BeginsByPhase.Remove(CampaignPlanner.KeyOf(phase));
                    State.BeginsByPhase.Remove(CampaignPlanner.KeyOf(phase) + "|miss");
                    Dirty = true;
                    // Finishing a stage resets the structural replan streak.
                    replanStreak = 0;
                    if (phase.Kind == CampaignPhaseKind.BuildStructure && !string.IsNullOrEmpty(phase.Primary))
                    {
                        // Remembers the finished structure on the board
                        State.Board.Set(CampaignBoardKeys.Built(phase.Primary), "1", default(CampaignPoint));
                    }

                    // The executor is cancelled only after ClearActive, so the orchestrator no
                    // longer refers to it.
                    finished?.Cancel("done");
                    Emit(CampaignEventKind.PhaseDone, phase, progress.Detail);

                    // An item that just appeared may satisfy or enable several later phases,
                    // so the stock is reconciled on the next tick.
                    reconcileClock = 8.0;
                    break;
                }

                case CampaignPhaseState.Skipped:
                {
                    // Unlike Done, an executor's Skipped report is not checked by the verifier.
                    ICampaignPhaseExecutor? skipped = active;
                    ClearActive();
                    skipped?.Cancel("skipped");
                    phase.State = CampaignPhaseState.Skipped;
                    phase.BlockDetail = Clip(progress.Detail);
                    Dirty = true;
                    Emit(CampaignEventKind.PhaseSkipped, phase, progress.Detail);
                    reconcileClock = 8.0;
                    break;
                }

                case CampaignPhaseState.Blocked:
                {
                    ICampaignPhaseExecutor? blockedExecutor = active;
                    ClearActive();
                    blockedExecutor?.Cancel("blocked");

                    // A night, weather or busy hold is the world or another job speaking, not
                    // a failure of this phase: it must not spend the begin allowance.
                    if (IsWaitNotAttempt(progress.Block)) UnbumpBegin(phase);

                    // Any question text, even with another block, turns the phase into a
                    // non-retryable NeedHelp block that carries that question.
                    if (progress.Block == CampaignBlock.NeedHelp || !string.IsNullOrEmpty(progress.Question))
                    {
                        Block(ctx, phase, CampaignBlock.NeedHelp, progress.Detail, retryable: false, question: progress.Question ?? "");
                        return;
                    }

                    // A retryable block becomes a cooldown wait, not an attempt.
                    if (progress.Retryable)
                    {
                        Wait(phase, progress.Block, progress.Detail, ctx);
                        return;
                    }

                    // A missing material, station or tool may be re-planned instead of asked
                    // about.
                    if (ReplanForMissing(ctx, phase, progress.Block))
                    {
                        // The phase is back in the plan as pending work
                        return;
                    }

                    Block(ctx, phase, progress.Block, progress.Detail, retryable: false);
                    break;
                }

                case CampaignPhaseState.Failed:
                {
                    ICampaignPhaseExecutor? failedExecutor = active;
                    ClearActive();
                    failedExecutor?.Cancel("failed");
                    // Whether the failure may retry is decided by the executor.
                    Fail(ctx, phase, progress.Block, progress.Detail, progress.Retryable);
                    break;
                }

                default:
                {
                    // Any other state, such as Pending, breaks the progress contract and fails the
                    // phase without retry.
                    ICampaignPhaseExecutor? invalid = active;
                    ClearActive();
                    invalid?.Cancel("contract");
                    Fail(ctx, phase, CampaignBlock.Inconsistent, "executor reported " + progress.State, retryable: false);
                    break;
                }
            }
        }

        // A block that is the world or another job speaking rather than this phase's own work
        // failing.
        public static bool IsWaitNotAttempt(CampaignBlock block)
        {
            // These five blocks undo a begin and are the blocks the orchestrator treats as waits.
            return block == CampaignBlock.Night
                || block == CampaignBlock.Weather
                || block == CampaignBlock.Unsafe
                || block == CampaignBlock.ExecutorBusy
                || block == CampaignBlock.CommanderAway;
        }

        // Gives back the begin a wait-block just spent, so retrying cannot run the per-phase
        // begin count out faster than actual tries.
        private void UnbumpBegin(CampaignPhase phase)
        {
            // Has no effect when the key is missing or already at 0.
            string key = CampaignPlanner.KeyOf(phase);
            if (State.BeginsByPhase.TryGetValue(key, out int begins) && begins > 0)
            {
                State.BeginsByPhase[key] = begins - 1;
            }
        }

        // Blocks the running phase from outside, either with a question for the player or
        // with a plain block.
        public bool BlockActive(CampaignContext ctx, CampaignBlock block, string detail, string question = "")
        {
            // Returns false when no phase is running, so callers can tell whether the block took
            // effect.
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));
            CampaignPhase? phase = activePhase;
            if (active == null || phase == null || State.Status != CampaignStatus.Running) return false;
            // A question takes precedence over the block value and is sent as a NeedHelp report.
            // Both go through ApplyProgress with dt 0, so they take the same Blocked path as an
            // executor report.
            CampaignPhaseProgress progress = !string.IsNullOrEmpty(question)
                ? CampaignPhaseProgress.NeedHelp(question, detail ?? "")
                : CampaignPhaseProgress.Blocked(block, detail ?? "");
            ApplyProgress(ctx, phase, progress, 0.0);
            return true;
        }

        /// <summary>
        /// Seconds of campaign clock. Short for busy, permission, commander and unsafe holds, 20
        /// for night and weather, 15 for readiness, and 30 for everything else.
        /// </summary>
        private static int CooldownFor(CampaignBlock block)
        {
            switch (block)
            {
                case CampaignBlock.ExecutorBusy:
                case CampaignBlock.PermissionOff:
                case CampaignBlock.CommanderAway:
                case CampaignBlock.Unsafe:
                    return 5;
                case CampaignBlock.Night:
                case CampaignBlock.Weather:
                    return 20;
                case CampaignBlock.NotReady:
                    return 15;
                default:
                    return 30;
            }
        }

        // A phase that failed because a need could not be satisfied is retried after the plan
        // is rebuilt: the replan may have inserted the missing material, station or tool as a
        // new phase in front of it
        private bool ReplanForMissing(CampaignContext ctx, CampaignPhase phase, CampaignBlock block)
        {
            // Only the three missing-need blocks qualify. Other blocks go on to a plain block.
            if (block != CampaignBlock.MissingMaterial && block != CampaignBlock.MissingStation && block != CampaignBlock.MissingTool)
            {
                return false;
            }

            // The key|miss counter allows two re-plans. The third call removes the counter and
            // returns false, so the caller blocks.
            string key = CampaignPlanner.KeyOf(phase) + "|miss";
            if (Bump(State.BeginsByPhase, key) > 2)
            {
                State.BeginsByPhase.Remove(key);
                return false;
            }

            // The phase goes back to Pending before the re-plan, so the planner sees it as open
            // work.
            phase.State = CampaignPhaseState.Pending;
            phase.Block = CampaignBlock.None;
            phase.BlockDetail = "";
            Dirty = true;
            Replan(ctx, "missing:" + phase.Primary, countsAsStructure: true);
            return true;
        }

        /// <summary>
        /// Holds the phase as Blocked with a cooldown, and reports the hold once per distinct phase
        /// and block.
        /// </summary>
        private void Wait(CampaignPhase phase, CampaignBlock block, string detail, CampaignContext ctx)
        {
            string key = CampaignPlanner.KeyOf(phase);
            // The first report is a change of block or state, unless the same phase and block were
            // already told since the last real running.
            bool firstReport = phase.Block != block || phase.State != CampaignPhaseState.Blocked;
            if (firstReport)
            {
                // A repeated hold for the same reason keeps its state without talking again
                if (waitToldKey == key && waitToldBlock == block) firstReport = false;
            }
            if (firstReport)
            {
                waitToldKey = key;
                waitToldBlock = block;
            }

            phase.State = CampaignPhaseState.Blocked;
            phase.Block = block;
            phase.BlockDetail = Clip(detail);
            // The retry time is now plus the block's cooldown. For example, Night retries 20
            // seconds of clock later.
            retryAt[key] = State.Clock + CooldownFor(block);
            // Describe shows this as the current wait until a phase begins.
            waiting = block;

            // Waits that are not the world's doing are counted, and too many become a block
            if (block != CampaignBlock.Night && block != CampaignBlock.Weather
                && block != CampaignBlock.CommanderAway && block != CampaignBlock.Unsafe
                && block != CampaignBlock.PermissionOff && block != CampaignBlock.ExecutorBusy)
            {
                // Only waits the phase can cause are counted. The 21st such wait removes its
                // cooldown and retry count and turns into a NoProgress block.
                int waits = Bump(retryCount, key);
                if (waits > 20)
                {
                    retryCount.Remove(key);
                    retryAt.Remove(key);
                    Block(ctx, phase, CampaignBlock.NoProgress,
                        "still waiting after " + waits + " tries: " + detail, retryable: false);
                    return;
                }
            }

            // A PermissionOff hold is reported as NeedHelp, although the campaign status does not
            // change here.
            if (firstReport)
            {
                Dirty = true;
                Emit(block == CampaignBlock.PermissionOff ? CampaignEventKind.NeedHelp : CampaignEventKind.Waiting,
                    phase, detail, block: block);
            }
        }

        /// <summary>
        /// A retryable block is only a wait. A non-retryable one marks the phase Blocked and asks
        /// the player.
        /// </summary>
        private void Block(CampaignContext ctx, CampaignPhase phase, CampaignBlock block, string detail, bool retryable, string question = "")
        {
            if (retryable)
            {
                Wait(phase, block, detail, ctx);
                return;
            }

            phase.State = CampaignPhaseState.Blocked;
            phase.Block = block;
            phase.BlockDetail = Clip(detail);
            AskPlayer(block, phase, detail, question);
        }

        // Failure of one attempt. The route is banned and the target re-planned while
        // alternatives remain; only when nothing feasible is left does the player get asked.
        // A time-out or stall after real progress in the attempt does not count as an attempt.
        private void Fail(CampaignContext ctx, CampaignPhase phase, CampaignBlock block, string detail, bool retryable)
        {
            // Only a retryable time-out or stall in which the amount or kill tally moved counts as
            // progress.
            string key = CampaignPlanner.KeyOf(phase);
            bool progressed = retryable
                && (block == CampaignBlock.BudgetTime || block == CampaignBlock.NoProgress)
                && ProgressedThisAttempt(phase);
            // A progressed attempt gives back its begin and does not use an attempt.
            if (progressed)
            {
                UnbumpBegin(phase);
            }
            else
            {
                phase.Attempts++;
            }
            // A block of None is recorded as Other, so the phase always carries a reason.
            phase.Block = block == CampaignBlock.None ? CampaignBlock.Other : block;
            phase.BlockDetail = Clip(detail);
            Dirty = true;

            // Retries back off linearly: cooldown × max(1, attempts). For example, an Other
            // failure waits 30 s after the first attempt and 60 s after the second, and the third
            // attempt falls through to banning.
            if (retryable && phase.Attempts < 3)
            {
                phase.State = CampaignPhaseState.Pending;
                retryAt[key] = State.Clock + CooldownFor(block) * Math.Max(1, phase.Attempts);
                Emit(CampaignEventKind.Waiting, phase, detail, block: phase.Block);
                return;
            }

            // Failed is temporary. Every path below settles the phase as Blocked or leaves it to
            // the replan.
            phase.State = CampaignPhaseState.Failed;

            // Close the routes this phase depended on, then see whether the target can still
            // be reached any other way
            bool banned = false;
            var newBans = new List<string>();
            // Each route is banned once, and the banned set never grows past 64 entries.
            foreach (string route in phase.Routes)
            {
                if (!string.IsNullOrEmpty(route) && !State.Banned.Contains(route)
                    && State.Banned.Count < 64)
                {
                    State.Banned.Add(route);
                    newBans.Add(route);
                    banned = true;
                }
            }

            if (banned && !Plannable(ctx))
            {
                // Closing these routes would leave no way through, so the routes come back and
                // the player makes the call.
                foreach (string route in newBans) State.Banned.Remove(route);
                phase.State = CampaignPhaseState.Blocked;
                AskPlayer(phase.Block, phase, detail, "", help: true);
                return;
            }

            // After a successful replan, the phase with the same key, if still present, is marked
            // Blocked and the player is asked. If the replan routed around it, the run simply goes
            // on.
            if (banned)
            {
                Emit(CampaignEventKind.Replanned, phase, "route closed: " + detail, block: phase.Block);
                // A false result means Replan already asked the player, finished the campaign or
                // was skipped after hand-over.
                if (!Replan(ctx, "failed:" + key, countsAsStructure: true)) return;

                CampaignPhase? refreshed = State.Plan!.Phases.FirstOrDefault(p => !p.IsTerminal && CampaignPlanner.KeyOf(p) == key);
                if (refreshed == null) return;

                refreshed.State = CampaignPhaseState.Blocked;
                refreshed.Block = phase.Block;
                refreshed.BlockDetail = phase.BlockDetail;
                AskPlayer(phase.Block, refreshed, detail, "");
                return;
            }

            // Nothing new could be banned because there were no routes, they were already banned
            // or the cap was reached, so the player is asked.
            phase.State = CampaignPhaseState.Blocked;
            AskPlayer(phase.Block, phase, detail, "");
        }

        // Kills the tally has counted for a hunt phase's creature
        private int KillsOf(CampaignPhase phase)
        {
            // Only hunt phases with a creature name have kills. Everything else counts 0.
            if (phase.Kind != CampaignPhaseKind.HuntCreature || string.IsNullOrEmpty(phase.Primary)) return 0;
            return HuntKillTally.Count(State.Board, phase.Primary);
        }

        // Whether anything moved during the attempt that just failed
        private bool ProgressedThisAttempt(CampaignPhase phase)
        {
            // Baselines belong to the phase object last started. For any other object the attempt
            // counts as not progressed.
            if (!ReferenceEquals(phase, attemptPhase)) return false;
            return phase.AmountDone > attemptDone || KillsOf(phase) > attemptKills;
        }

        /// <summary>
        /// Drops any running executor and settles the campaign as NeedHelp or Blocked, with a
        /// question object the player is shown.
        /// </summary>
        private void AskPlayer(CampaignBlock block, CampaignPhase? phase, string detail,
                               string? question, bool help = false)
        {
            DropActive("ask");
            // An explicit help flag, a NeedHelp block, a question text or a block listed in
            // NeedsPlayer gives NeedHelp. Anything else is a plain Blocked.
            State.Status = help || block == CampaignBlock.NeedHelp || !string.IsNullOrEmpty(question) || NeedsPlayer(block)
                ? CampaignStatus.NeedHelp : CampaignStatus.Blocked;
            State.Block = block;
            State.Ask = new CampaignAsk
            {
                Block = block,
                PhaseKind = phase?.Kind ?? CampaignPhaseKind.None,
                Subject = phase?.Primary ?? "",
                Item = phase?.Item ?? "",
                Amount = phase?.Amount ?? 0,
                Text = Clip(!string.IsNullOrEmpty(question) ? question : detail),
                Code = ""
            };
            Dirty = true;

            CampaignEventKind kind = State.Status == CampaignStatus.NeedHelp ? CampaignEventKind.NeedHelp : CampaignEventKind.Blocked;
            Emit(kind, phase, detail, question: question, block: block);
        }

        // Blocks that need the player rather than waiting out or replanning around
        private static bool NeedsPlayer(CampaignBlock block)
        {
            // The blocks listed here all ask for help. Others, such as NoProgress, Inconsistent or
            // Other, leave the campaign Blocked.
            switch (block)
            {
                case CampaignBlock.NoExecutor:
                case CampaignBlock.NoKnowledge:
                case CampaignBlock.NoKnownLocation:
                case CampaignBlock.NotReady:
                case CampaignBlock.TooFar:
                case CampaignBlock.BudgetTime:
                case CampaignBlock.BudgetRisk:
                case CampaignBlock.PermissionOff:
                case CampaignBlock.RepeatedDeath:
                case CampaignBlock.MissingMaterial:
                case CampaignBlock.MissingStation:
                case CampaignBlock.MissingTool:
                case CampaignBlock.UnknownItem:
                case CampaignBlock.DependencyCycle:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A fresh build gets an empty banned set. Otherwise the planner receives a copy of
        /// State.Banned, so its changes do not reach the state.
        /// </summary>
        private CampaignPlannerOptions Options(bool fresh = false)
        {
            return new CampaignPlannerOptions
            {
                BannedRoutes = fresh ? new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>(State.Banned, StringComparer.Ordinal),
                Readiness = readiness,
                Structures = structures
            };
        }

        // Re-runs the planner with everything learned so far
        private bool Replan(CampaignContext ctx, string why, bool countsAsStructure = false)
        {
            // Returns true only when the run can go on with the new plan. false means nothing to
            // plan, the player was asked or the campaign finished.
            CampaignPlan? previous = State.Plan;
            if (previous == null)
            {
                return false;
            }

            // Once the goods have been handed over the target is over: a re-plan must not
            // restart it
            if (HandedOver(previous))
            {
                // After a completed delivery no re-plan happens. true lets the caller continue as
                // if it had succeeded.
                return true;
            }

            if (countsAsStructure)
            {
                // The 25th structural replan without a Done asks the player and starts the streak
                // over.
                int streak = ++replanStreak;
                if (streak > 24)
                {
                    replanStreak = 0;
                    AskPlayer(CampaignBlock.NoProgress, null,
                        "re-planned " + 24 + " times without finishing a stage", "");
                    return false;
                }
            }

            State.Replans++;
            // A key counts as done before when the last phase with that key in the old plan was
            // Done.
            var doneBefore = new HashSet<string>(
                previous.Phases.GroupBy(CampaignPlanner.KeyOf, StringComparer.Ordinal).Where(g => g.Last().State == CampaignPhaseState.Done).Select(g => g.Key),
                StringComparer.Ordinal);
            CampaignPhase? current = activePhase;
            int buildVersion = previous.Revision;

            ctx.SafetyLevel = State.SafetyLevel;
            // The planner gets the old plan and the current bans and safety level.
            CampaignPlanResult result = planner.Replan(previous, ctx, Options());
            // The signature is refreshed so the next reconcile does not replan again on the same
            // stock.
            State.Signature = SignatureOf(ctx);

            // With no plan at all the run stops and asks. A planner block of None becomes
            // NoKnowledge.
            if (result.Plan == null)
            {
                DropActive("replan-failed");
                State.Ask = new CampaignAsk
                {
                    Block = result.Block == CampaignBlock.None ? CampaignBlock.NoKnowledge : result.Block,
                    Subject = result.Subject,
                    Code = result.Code,
                    Text = result.Reason
                };
                // If routes were banned after repeated deaths, the question is about those deaths
                // and the subject that caused them.
                if (!string.IsNullOrEmpty(deathBan))
                {
                    State.Ask = new CampaignAsk
                    {
                        Block = CampaignBlock.RepeatedDeath,
                        Subject = deathBan,
                        Amount = State.Deaths,
                        Text = result.Reason
                    };
                    deathBan = "";
                }
                State.Status = CampaignStatus.NeedHelp;
                State.Block = State.Ask.Block;
                Dirty = true;
                Emit(CampaignEventKind.NeedHelp, null, result.Reason, block: State.Block);
                return false;
            }

            // A phase that keeps ending up pending after it was done is a loop, whatever the
            // rest of the plan looks like.
            foreach (CampaignPhase newPhase in result.Plan.Phases)
            {
                // A preparation and the phase still being carried may legitimately return to
                // Pending. Only other previously done keys count as regressions.
                if (newPhase.IsTerminal || newPhase.Kind == CampaignPhaseKind.Prepare) continue;
                string key = CampaignPlanner.KeyOf(newPhase);
                if (!doneBefore.Contains(key)) continue;
                if (ReferenceEquals(newPhase, current)) continue;
                if (newPhase.State != CampaignPhaseState.Pending) continue;

                State.Regressions++;
                int times = Bump(State.RegressionsByPhase, key);
                // The same key returning to Pending a third time asks the player. The new plan is
                // installed first so the question refers to it.
                if (times >= 3)
                {
                    State.Plan = result.Plan;
                    AskPlayer(CampaignBlock.Inconsistent, newPhase, "this keeps being undone: " + key, "");
                    return false;
                }
            }

            // A changed revision is what emits the Replanned event.
            bool changed = result.Plan.Revision != buildVersion;
            State.Plan = result.Plan;

            // An executor being carried is replaced only when the phase itself is gone
            if (current != null)
            {
                // The running executor stays only if its phase object is still in the new plan and
                // not terminal. Otherwise it is dropped and its phase marked Skipped.
                int carried = result.Plan.Phases.IndexOf(current);
                if (carried < 0 || current.IsTerminal)
                {
                    DropActive("no longer needed");
                    if (!current.IsTerminal) { current.State = CampaignPhaseState.Skipped; current.BlockDetail = "no longer needed"; }
                }
                else
                {
                    State.Current = carried;
                }
            }

            if (changed)
            {
                Dirty = true;
                Emit(CampaignEventKind.Replanned, null, why);
            }

            // A plan with nothing left finishes the campaign. The false result tells callers not
            // to carry on.
            if (result.Plan.Phases.All(p => p.IsTerminal))
            {
                Finish(ctx);
                return false;
            }

            return true;
        }

        // True once the finished goods phase has been handed over - the point after which the
        // target is accomplished.
        private static bool HandedOver(CampaignPlan plan)
        {
            // Any Deliver phase that is Done counts, whatever the target.
            return plan.Phases.Any(p => p.Kind == CampaignPhaseKind.Deliver && p.State == CampaignPhaseState.Done);
        }

        private string SignatureOf(CampaignContext ctx)
        {
            // Counts from inventory, machines and chests are summed per item as long values. For
            // example, 3 in inventory and 2 in a chest give one entry of 5. Counts of zero or
            // below are left out.
            var sb = new StringBuilder();
            var all = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> pair in ctx.Inventory)
            {
                if (pair.Value > 0) all[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, int> pair in ctx.InMachines)
            {
                if (pair.Value <= 0) continue;
                all.TryGetValue(pair.Key, out long existing);
                all[pair.Key] = existing + pair.Value;
            }
            foreach (KeyValuePair<string, int> pair in ctx.InChests)
            {
                if (pair.Value <= 0) continue;
                all.TryGetValue(pair.Key, out long existing);
                all[pair.Key] = existing + pair.Value;
            }
            long total = 0;
            foreach (var v in all.Values) total += v;

            // Only the counts of equipped items and known places enter the signature, so swapping
            // gear without changing the count does not trigger a replan.
            sb.Append(all.Count).Append(':').Append(total).Append(';')
              .Append(ctx.Equipped.Count).Append(';')
              .Append(ctx.KnownPlaces.Count).Append(';');
            // Stations and items are written in ordinal key order, so dictionary ordering cannot
            // change the signature.
            foreach (KeyValuePair<string, int> pair in ctx.Stations.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                sb.Append(pair.Key).Append('=').Append(pair.Value).Append(',');
            }
            foreach (KeyValuePair<string, long> pair in all.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                sb.Append(pair.Key).Append('=').Append(pair.Value).Append(',');
            }

            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Death, pauses, completion
        // ------------------------------------------------------------------

        private void OnDeath(CampaignContext ctx)
        {
            // A death already handled, or a campaign already paused for death, is not counted
            // again.
            if (deathHandled || (State.Status == CampaignStatus.Paused && State.Pause == CampaignPause.Death))
            {
                deathHandled = true;
                return;
            }
            deathHandled = true;
            // Only a campaign somebody is still standing behind counts a death
            if (!Underway)
            {
                // A campaign that is not underway only loses its executor. The death does not
                // count against it.
                DropActive("death");
                return;
            }

            CampaignPhase? phase = activePhase;
            string key = phase != null ? CampaignPlanner.KeyOf(phase) : "";
            DropActive("death");

            // Each death raises the safety level by one, up to 3. Plannable and Replan pass it to
            // the planner.
            State.Deaths++;
            State.SafetyLevel = Math.Min(3, State.SafetyLevel + 1);

            if (phase != null)
            {
                // Deaths per phase key. The second death in the same phase bans that phase's
                // routes.
                int deathsHere = Bump(State.DeathsByPhase, key);
                phase.State = CampaignPhaseState.Pending;
                // A death uses one of the phase's attempts but leaves it Pending, not Failed.
                phase.Attempts++;

                // Repeated deaths in the same phase ban its routes, so the next plan steers
                // around them
                if (deathsHere >= 2)
                {
                    foreach (string route in phase.Routes)
                    {
                        if (!string.IsNullOrEmpty(route) && !State.Banned.Contains(route)
                            && State.Banned.Count < 64)
                        {
                            State.Banned.Add(route);
                        }
                    }
                    // Recorded so that a failed replan after these bans asks about the repeated
                    // death.
                    deathBan = phase.Primary;
                }
            }

            // Resumes on its own once TryAutoResume sees the companion alive and no death recovery
            // running.
            State.Status = CampaignStatus.Paused;
            State.Pause = CampaignPause.Death;
            Dirty = true;
            Emit(CampaignEventKind.Death, phase, "", pause: CampaignPause.Death);

            // The third death asks the player instead of pausing. Resume later resets the count to
            // 2, so one more death asks again.
            if (State.Deaths >= 3)
            {
                State.Status = CampaignStatus.NeedHelp;
                State.Block = CampaignBlock.RepeatedDeath;
                State.Pause = CampaignPause.None;
                State.Ask = new CampaignAsk
                {
                    Block = CampaignBlock.RepeatedDeath,
                    PhaseKind = phase?.Kind ?? CampaignPhaseKind.None,
                    Subject = phase?.Primary ?? "",
                    Amount = State.Deaths
                };
                Emit(CampaignEventKind.NeedHelp, phase, "died " + State.Deaths + " times",
                    block: CampaignBlock.RepeatedDeath);
            }
        }

        // True when the campaign still has an owner who will act on it: running, or paused for a
        // reason that hands it straight back.
        public bool Underway
        {
            get
            {
                // Permission, OwnerLost, NewCommand, Reload and Death pauses are not underway, and
                // neither is any status other than Running or Paused.
                return State.Status == CampaignStatus.Running
                    || (State.Status == CampaignStatus.Paused
                        && (State.Pause == CampaignPause.Danger
                            || State.Pause == CampaignPause.Conversation
                            || State.Pause == CampaignPause.CommanderAway));
            }
        }

        /// <summary>
        /// Drops the executor, returns any running phase to Pending and pauses with the given
        /// reason.
        /// </summary>
        private void Interrupt(CampaignPause pause)
        {
            CampaignPhase? phase = activePhase;
            DropActive("pause:" + pause);

            if (State.Plan != null)
            {
                foreach (CampaignPhase running in State.Plan.Phases)
                {
                    if (running.State == CampaignPhaseState.Running) running.State = CampaignPhaseState.Pending;
                }
            }

            State.Status = CampaignStatus.Paused;
            State.Pause = pause;
            Dirty = true;
            Emit(CampaignEventKind.Paused, phase, "", pause: pause);
        }

        /// <summary>
        /// Every pause reason has a clearing condition except OwnerLost, NewCommand and Reload.
        /// Those fall to the default and stay paused until Resume.
        /// </summary>
        private void TryAutoResume(CampaignContext ctx)
        {
            bool clear;
            switch (State.Pause)
            {
                case CampaignPause.Death:
                    clear = !ctx.Dead && !ctx.DeathRecoveryActive;
                    break;
                case CampaignPause.Conversation:
                    clear = !ctx.ConversationOpen;
                    break;
                case CampaignPause.Danger:
                    clear = !ctx.ThreatNear && !ctx.InCombat && !ctx.Hazard;
                    break;
                case CampaignPause.CommanderAway:
                    clear = ctx.CommanderPresent && !ctx.CommanderOutOfRange;
                    break;
                case CampaignPause.Permission:
                    clear = ctx.Has(CampaignRights.Autonomy);
                    break;
                default:
                    clear = false;
                    break;
            }

            if (!clear) return;

            CampaignPause was = State.Pause;
            State.Pause = CampaignPause.None;
            State.Status = CampaignStatus.Running;
            // The current lease epoch is taken on resume, so the lease check in Tick does not
            // pause the run again at once.
            State.Epoch = (int)Math.Min(int.MaxValue, ctx.LeaseEpoch);
            Dirty = true;
            Emit(CampaignEventKind.Resumed, null, "", pause: was);

            // Re-plans after a death so the higher safety level and any new route bans shape the
            // plan.
            if (was == CampaignPause.Death)
            {
                Replan(ctx, "after death");
            }
        }

        // A permission hold clears when the right comes back
        private void TryAutoUnblock(CampaignContext ctx)
        {
            // Acts only when the campaign's own block is PermissionOff.
            if (State.Block != CampaignBlock.PermissionOff || State.Plan == null) return;

            // Only the first phase held for permission is checked.
            CampaignPhase? phase = State.Plan.Phases.FirstOrDefault(p =>
                p.State == CampaignPhaseState.Blocked && p.Block == CampaignBlock.PermissionOff);
            if (phase == null) return;

            CampaignRights held = CampaignPolicy.RightFor(phase.Kind);
            if (held != CampaignRights.None && !ctx.Has(held)) return;
            // A phase kind with no right of its own still needs the autonomy right.
            if (held == CampaignRights.None && !ctx.Has(CampaignRights.Autonomy)) return;

            // The phase becomes Pending with no cooldown, so it can start on the next selection.
            phase.State = CampaignPhaseState.Pending;
            phase.Block = CampaignBlock.None;
            State.Status = CampaignStatus.Running;
            State.Block = CampaignBlock.None;
            State.Ask = null;
            Dirty = true;
            Emit(CampaignEventKind.Resumed, phase, "");
        }

        private void Finish(CampaignContext ctx)
        {
            // Every phase still open is marked Skipped, so the plan reads as complete.
            DropActive("finished");
            if (State.Plan != null)
            {
                foreach (CampaignPhase phase in State.Plan.Phases)
                {
                    if (!phase.IsTerminal) phase.State = CampaignPhaseState.Skipped;
                }
            }

            State.Status = CampaignStatus.Done;
            State.Pause = CampaignPause.None;
            State.Block = CampaignBlock.None;
            State.Ask = null;
            State.Current = -1;
            Dirty = true;
            // Done carries the target name, then ReturnToRole follows.
            Emit(CampaignEventKind.Done, null, State.Plan?.TargetName);
            Emit(CampaignEventKind.ReturnToRole, null, "");
        }

        private void ProgressReport(double dt)
        {
            // Any tick that is not running resets the report timer.
            if (State.Status != CampaignStatus.Running)
            {
                reportClock = 0.0;
                return;
            }

            reportClock += dt;
            if (reportClock < 90.0) return;
            reportClock = 0.0;

            // Nothing is reported while no phase is active, although the timer still resets.
            if (activePhase != null)
            {
                Emit(CampaignEventKind.Progress, activePhase, lastDetail);
            }
        }

        private void ClearActive()
        {
            // Unlike DropActive, this does not cancel the executor or reset the attempt clocks.
            // Callers cancel the executor themselves.
            active = null;
            activePhase = null;
            State.Current = -1;
        }
        private void StopActive(string reason)
        {
            // Only a different name for DropActive.
            DropActive(reason);
        }

        private void DropActive(string reason)
        {
            // Releases the executor and resets the attempt clocks and progress marks, so the next
            // begin starts clean.
            ICampaignPhaseExecutor? executor = active;
            CampaignPhase? phase = activePhase;
            active = null;
            activePhase = null;
            State.Current = -1;
            State.PhaseSeconds = 0.0;
            stallClock = 0.0;
            lastProgressKey = int.MinValue;
            lastSearchMark = int.MinValue;

            if (executor != null)
            {
                // Exceptions from Cancel are ignored, so dropping always finishes and the phase is
                // reset below.
                try
                {
                    executor.Cancel(reason);
                }
                catch (Exception)
                {
                }
            }

            // A phase left Running goes back to Pending. Other states are kept.
            if (phase != null && phase.State == CampaignPhaseState.Running) phase.State = CampaignPhaseState.Pending;
        }

        private static int Bump(Dictionary<string, int> map, string key)
        {
            // Returns the new count. When the map already holds 64 keys and a new key arrives, the
            // whole map is cleared first, so that key starts at 1 and every other counter is lost.
            map.TryGetValue(key, out int existing);
            existing++;
            if (map.Count >= 64 && !map.ContainsKey(key)) map.Clear();
            map[key] = existing;
            return existing;
        }

        private static string Clip(string? text)
        {
            // Null and empty give an empty string. Longer text is cut to its first 160 characters.
            return string.IsNullOrEmpty(text) ? "" : (text.Length > 160 ? text.Substring(0, 160) : text);
        }

        private void Emit(CampaignEventKind kind, CampaignPhase? phase, string? detail, string? question = "",
            CampaignBlock block = CampaignBlock.None, CampaignPause pause = CampaignPause.None)
        {
            // At capacity the oldest event is removed, so the queue keeps the most recent 48.
            if (events.Count >= MaximumEvents)
            {
                events.RemoveAt(0);
            }

            // Each event carries the done and total phase counts and the campaign clock at the
            // moment it is emitted. Detail is clipped to 160 characters and the question to 200.
            events.Add(new CampaignEvent
            {
                Kind = kind,
                PhaseIndex = phase?.Index ?? -1,
                PhaseKind = phase?.Kind ?? CampaignPhaseKind.None,
                Subject = phase?.Primary ?? "",
                Block = block,
                Pause = pause,
                Detail = Clip(detail),
                Question = question != null && question.Length > 200 ? question.Substring(0, 200) : (question ?? ""),
                Done = State.DonePhases,
                Total = State.TotalPhases,
                AtSeconds = State.Clock
            });
        }

        /// <summary>
        /// Builds a read-only snapshot for display. Nothing in State changes.
        /// </summary>
        public CampaignStatusInfo Describe()
        {
            var info = new CampaignStatusInfo
            {
                Status = State.Status,
                Pause = State.Pause,
                Block = State.Block,
                Waiting = waiting,
                Done = State.DonePhases,
                Total = State.TotalPhases,
                Ask = State.Ask
            };

            if (State.Plan != null) info.TargetName = State.Plan.TargetName;

            // Without an active phase, the first open phase in the plan is described.
            CampaignPhase? phase = activePhase;
            if (phase == null && State.Plan != null)
            {
                phase = State.Plan.Phases.FirstOrDefault(p => !p.IsTerminal);
            }

            if (phase != null)
            {
                info.HasPhase = true;
                info.PhaseKind = phase.Kind;
                info.PhaseSubject = phase.Primary;
                info.PhaseItem = phase.Item;
                info.PhaseAmount = phase.Amount;
                info.PhaseDone = phase.AmountDone;
                // The latest executor detail is shown while running, and otherwise the phase's
                // block detail with a fraction of 0.
                info.Detail = activePhase != null ? lastDetail : phase.BlockDetail;
                info.Fraction = activePhase != null ? lastFraction : 0.0f;
            }

            return info;
        }
    }
}
