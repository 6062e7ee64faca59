/*
 * Runs one step of an autonomous job for an idle companion each AI tick. AutoWorkContinue gathers
 * a progress snapshot from whichever module runs the job, lets autoSession.Step decide whether the
 * job ends, and then either hands the end to AutoWorkEnded or drives this tick's walk, rest or
 * pacing. It yields to waiting player orders and stops the job's executor before Step sees the
 * replacement. The methods share the session, the ledger and the autoUpkeep and autoAwayFromPost
 * flags. The file also holds the abandon and forget paths, a plain-text diagnostic report, the
 * base keeper's errand step and a biome lookup.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The independent chooser for a companion with nothing ordered. One call per AI tick
    /// keeps a chosen job running, drives the motion the tick should make, and reports how
    /// the job ended. Priorities, thresholds and allowances live in Core.
    /// </summary>
    public sealed partial class CompanionAI
    {
        /// <summary>
        /// The walk home: heads for the base post; without a known base the companion
        /// simply stands still.
        /// </summary>
        private bool AutoWorkWalk(float dt)
        {
            // With no known base the walk just stands still, but it still returns true, so no
            // other motion runs this tick.
            if (!GatherLimitRuntime.TryBase(body, out var post)) { StopMoving(); return true; }
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            // Walking and resting exclude each other; only the rest tick can turn resting back on.
            body.Survival.SetResting(false);
            // The status line describes the last decision, autoLast, through AutoText.
            body.Status = AutonomousWorkTexts.Line(in autoLast, AutoText);
            // The arguments follow the same order as the pacing call below: speed 4, and the flag
            // is false where paced jobs pass true.
            Go(dt, post, 4f, false, goal: GaitGoal.Task);
            return true;
        }

        /// <summary>
        /// Resting: walk to the recovery anchor if needed, otherwise stand still and let
        /// the needs module decide whether the companion may rest.
        /// </summary>
        private bool AutoWorkRestTick(float dt)
        {
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            body.Status = AutonomousWorkTexts.Line(in autoLast, AutoText);
            // While the recovery anchor walk handles the tick, resting is not touched.
            if (GoToRecoveryAnchor(dt)) return true;
            StopMoving();
            // The moving flag is cleared along with the stop, just as the end and abandon paths do
            // for this walk.
            moving = false;
            // Resting follows needs.CanRest on every tick, so it can switch on or off while the
            // companion stands here.
            body.Survival.SetResting(needs.CanRest);
            return true;
        }

        /// <summary>
        /// A player's order waiting anywhere — a Tasks campaign, a Goals mission, or
        /// a BringMe — stands chosen work down for the command path. A failing read
        /// must not break the whole AI tick: the chooser then does not yield.
        /// </summary>
        private bool AutoWorkOrderWaits()
        {
            // Any exception while reading the components counts as no order waiting, so the
            // running job carries on.
            try
            {
                // A missing campaign component gives null, and only a Running campaign counts as
                // waiting.
                var campaign = GetComponent<CompanionCampaign>()?.UiState;
                var loop = GetComponent<CompanionGoalLoop>();
                // CampaignCommandWatch decides from the campaign and goal-loop flags, and an
                // active BringMe yields whatever the other flags say.
                return CampaignCommandWatch.AutoWorkYields(
                    campaign != null && campaign.Status == CampaignStatus.Running,
                    loop != null && loop.Open, loop != null && loop.Active) ||
                    BringMeRuntime.Active(body);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Stops whichever executor the chosen job is using, quietly, for the command path.
        /// </summary>
        private void AutoWorkStopExecutor(AutoWorkKind kind, string why)
        {
            // Kinds with no case here, such as the gather, walk and rest jobs, stop nothing.
            switch (kind)
            {
                case AutoWorkKind.Deposit: GetComponent<CompanionLogistics>()?.Cancel(why); break;
                case AutoWorkKind.CookStock: GetComponent<CompanionCooking>()?.InterruptAutonomous(); break;
                case AutoWorkKind.Fish: GetComponent<CompanionFishing>()?.EndLull(); break;
                // Refuel and TendSmelter share a single upkeep stop, which is told which kind it
                // is ending.
                case AutoWorkKind.Refuel: case AutoWorkKind.TendSmelter: AutoWorkStopUpkeep(kind, why, true); break;
                case AutoWorkKind.Collect: AutoWorkStopCollect(why); break;
                case AutoWorkKind.RepairBase: AutoWorkStopRepair(why); break;
                case AutoWorkKind.KeepStock: KeepStockStop(why); break;
            }
        }

        /// <summary>The tick's job step. Returns true when it drives this tick's motion.</summary>
        private bool AutoWorkContinue(float dt, Player? commander, double now, long stamp)
        {
            // Kind selects the executor to read below, while Subject is what rights and switches
            // are checked against.
            var kind = autoSession.Kind;
            var right = AutoWorkGranted();
            // Example: granted Economy and Repair, needed Repair and BaseUpkeep, gives (right &
            // needed) = Repair, which is not needed, so the job is revoked. A subject needing no
            // right (0) is revoked too.
            var needed = AutonomousWorkChooser.RightFor(autoSession.Subject);
            var progress = new AutoWorkProgress
            {
                Now = now,
                CommandReplaced = stamp != autoSession.Stamp,
                Danger = AutoWorkDanger() || Plugin.IsConversationOpenFor(body) || commander == null || commander.IsDead(),
                // A right taken away or a switch turned off revokes the running job.
                Revoked = !AutoWorkSettings.Enabled || needed == 0 || (right & needed) != needed ||
                    (autoSession.Subject == AutoWorkKind.Collect && !AutoWorkSettings.BaseRounds) ||
                    (autoSession.Subject == AutoWorkKind.RepairBase && !AutoWorkSettings.BaseRepair) ||
                    (autoSession.Subject == AutoWorkKind.KeepStock && !KeepStockSettings.Enabled)
            };
            // This runs on every tick of a running job, not only when a job is chosen.
            var orderWaits = AutoWorkOrderWaits();
            if (orderWaits)
            {
                // The job is marked replaced for Step, and its executor is stopped in the same
                // tick with a reason naming the waiting order.
                progress.CommandReplaced = true;
                // Gather jobs run as campaign missions keyed by the session stamp, and a stamp
                // that is not positive ends no mission.
                if ((kind == AutoWorkKind.GatherWood || kind == AutoWorkKind.GatherStone) && autoSession.Stamp > 0)
                    body.CampaignEndMission(autoSession.Stamp, "a player's order is waiting");
                // Each kind's stop below matches the one AutoWorkStopExecutor makes, but carries
                // this reason.
                if (kind == AutoWorkKind.Deposit) GetComponent<CompanionLogistics>()?.Cancel("a player's order is waiting");
                if (kind == AutoWorkKind.Fish) GetComponent<CompanionFishing>()?.EndLull();
                if (kind == AutoWorkKind.CookStock) GetComponent<CompanionCooking>()?.InterruptAutonomous();
                if (kind == AutoWorkKind.Refuel || kind == AutoWorkKind.TendSmelter) AutoWorkStopUpkeep(kind, "a player's order is waiting", true);
                if (kind == AutoWorkKind.Collect) AutoWorkStopCollect("a player's order is waiting");
                if (kind == AutoWorkKind.RepairBase) AutoWorkStopRepair("a player's order is waiting");
                if (kind == AutoWorkKind.KeepStock) KeepStockStop("a player's order is waiting");
            }

            // A job tied to the commander being near home ends once the commander walks away.
            if (body.Mode == CompanionMode.Stay && AutoWorkSession.EndsWhenCommanderLeaves(kind))
            {
                // The walk home and the rest are the returning kinds: they end when the commander
                // is unknown, and their executors are never stopped here.
                var returning = kind == AutoWorkKind.ReturnHome || kind == AutoWorkKind.Rest;
                // Example: no base means the commander has left. With a null commander, Rest
                // counts as left but GatherWood does not. Otherwise the commander's distance from
                // the post decides.
                if (!GatherLimitRuntime.TryBase(body, out var post) ||
                    (commander == null ? returning : AutonomousWorkChooser.CommanderLeftHome(
                        Vector3.Distance(commander.transform.position, post))))
                {
                    progress.CommanderLeft = true;
                    // Walk and rest motion is not stopped here, because AutoWorkEnded resets it
                    // once Step ends the job.
                    if (!returning) AutoWorkStopExecutor(kind, "the commander left home");
                }
            }

            // These defaults mean no pacing, speed 2 and an empty status. Only KeepStock and the
            // supply step below overwrite them.
            var pacing = false; var precise = false; var dest = Vector3.zero;
            var speed = 2f; var stateLine = "";
            switch (kind)
            {
                case AutoWorkKind.GatherWood:
                case AutoWorkKind.GatherStone:
                    body.ReadGoalPortion(autoSession.Stamp, autoSession.Stamp, out _, out var portionActive, out var received);
                    // Keeping the maximum stops the unit count from falling if a later read
                    // reports fewer units received.
                    autoSeenUnits = Math.Max(autoSeenUnits, received);
                    progress.Executing = portionActive; progress.Units = autoSeenUnits;
                    break;

                case AutoWorkKind.Deposit:
                {
                    var logistics = GetComponent<CompanionLogistics>();
                    progress.Executing = logistics != null && logistics.Active;
                    // Example: 40 units at the start and 15 now gives 25 deposited. If the pack
                    // grew to 45, the count is clamped to 0.
                    progress.Units = Math.Max(0, autoStartPack - AutoWorkPackUnits());
                    break;
                }

                case AutoWorkKind.ReturnHome:
                {
                    // AtHome can only be true when a base exists and the distance check in Core
                    // passes.
                    progress.AtHome = GatherLimitRuntime.TryBase(body, out var post) &&
                        AutonomousWorkChooser.AtHome(Vector3.Distance(transform.position, post));
                    // A walk that cannot be built three times is hopeless either way.
                    progress.Blocked = pathFailures >= 3;
                    break;
                }

                case AutoWorkKind.Rest:
                    // Recovery is judged by Core from the health percentage and stamina together.
                    progress.Recovered = AutonomousWorkChooser.Recovered(body.GetHealthPercentage(), AutoWorkStamina());
                    break;

                case AutoWorkKind.CookStock:
                {
                    var cooking = GetComponent<CompanionCooking>();
                    progress.Executing = cooking != null && cooking.AutonomousJobActive;
                    progress.Units = cooking != null ? cooking.AutonomousReceived : 0;
                    // The cooking module can report that the autonomous job was replaced, and that
                    // counts as a command replacement.
                    if (cooking != null && cooking.AutonomousReplaced) progress.CommandReplaced = true;
                    break;
                }

                case AutoWorkKind.Fish:
                {
                    var fishing = GetComponent<CompanionFishing>();
                    progress.Executing = fishing != null && fishing.LullActive;
                    progress.Units = fishing != null ? fishing.LullCaught : 0;
                    if (fishing != null && fishing.LullReplaced) progress.CommandReplaced = true;
                    break;
                }

                case AutoWorkKind.KeepStock:
                    // KeepStock fills the motion outputs itself and says whether the chooser
                    // should pace for it.
                    pacing = KeepStockProgress(dt, stamp, commander, ref progress, out precise, out dest, out speed,
                        out stateLine);
                    break;

                case AutoWorkKind.Collect:
                {
                    var husbandry = GetComponent<CompanionHusbandry>();
                    progress.Executing = husbandry != null && husbandry.CollectActive;
                    progress.Units = husbandry != null ? husbandry.CollectUnits : 0;
                    break;
                }

                case AutoWorkKind.Refuel:
                case AutoWorkKind.TendSmelter:
                case AutoWorkKind.RepairBase:
                    // When autoUpkeepSupplying is set, materials are first taken out of chests by
                    // SupplyStep. While that runs, the chooser paces and reports the job as
                    // executing.
                    if (autoUpkeepSupplying)
                    {
                        var supply = SupplyStep.Drive(dt, stamp, out precise, out dest, out speed, out stateLine);
                        if (supply == AutoSupplyState.Running)
                        {
                            pacing = true; progress.Executing = true;
                            break;
                        }
                        else
                        {
                            // Clearing the flag makes this branch run once per supply. The
                            // executor is then started whether the supply ended done or failed.
                            autoUpkeepSupplying = false;
                            CompanionDiagnostics.Record(body, "autowork", "supply " +
                                (supply == AutoSupplyState.Done ? "done" : "failed") + ": " +
                                SupplyStep.Obtained + " units taken out of the chests" +
                                (SupplyStep.Note.Length > 0 ? " (" + SupplyStep.Note + ")" : ""));
                            // RepairBase starts its repair round, and Refuel with a recorded fire
                            // round starts refuelling. The remaining case starts tending with the
                            // session's unit count.
                            if (kind == AutoWorkKind.RepairBase) AutoWorkStartRepair();
                            else if (kind == AutoWorkKind.Refuel && autoFireRound != null)
                                AutoWorkStartRefuel(autoFireRound);
                            else AutoWorkStartTend(autoSession.Units);
                        }
                    }
                    // Each upkeep kind reports executing and units only after autoUpkeepStarted,
                    // so before its executor starts they stay false and 0.
                    if (kind == AutoWorkKind.Refuel) { var keeper = GetComponent<CompanionBaseKeeper>(); progress.Executing = autoUpkeepStarted && keeper != null && keeper.RoundActive; progress.Units = autoUpkeepStarted && keeper != null ? keeper.RoundUnits : 0; }
                    else if (kind == AutoWorkKind.RepairBase) { var care = GetComponent<CompanionStructureCare>(); progress.Executing = autoUpkeepStarted && care != null && care.BaseRoundActive; progress.Units = autoUpkeepStarted && care != null ? care.BaseRoundRepaired : 0; }
                    else if (autoTendCoal) { var charcoal = GetComponent<CompanionCharcoal>(); progress.Executing = autoUpkeepStarted && charcoal != null && charcoal.Open; progress.Units = autoUpkeepStarted && charcoal?.Current != null ? charcoal.Current.Made : 0; }
                    else { var smelter = GetComponent<CompanionSmelter>(); progress.Executing = autoUpkeepStarted && smelter != null && smelter.RoundJobActive; progress.Units = autoUpkeepStarted && smelter != null ? smelter.RoundReceived : 0; }
                    break;
            }
            // Step decides from the snapshot and the ledger whether the job ends, and how.
            var outcome = autoSession.Step(in progress, autoLedger);
            if (outcome != AutoWorkEnd.None)
            {
                AutoWorkEnded(kind, outcome, now);
                return false; // the same tick still idles for the companion, however it ended
            }
            // A walk or rest that did not end drives its own motion and returns true.
            if (kind == AutoWorkKind.ReturnHome) return AutoWorkWalk(dt);
            if (kind == AutoWorkKind.Rest) return AutoWorkRestTick(dt);
            // For a paced job the chooser itself drives motion. It goes to dest when the position
            // is precise and stands still otherwise.
            if (pacing)
            {
                m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
                body.Survival.SetResting(false);
                // An empty state line falls back to the line for the last decision.
                body.Status = stateLine.Length > 0 ? stateLine : AutonomousWorkTexts.Line(in autoLast, AutoText);
                if (precise) Go(dt, dest, speed, true, goal: GaitGoal.Task);
                else StopMoving();
                return true;
            }
            return false; // the job's own executor drives the motion this tick
        }

        /// <summary>The outcome's history line, back-off and cleanup.</summary>
        private void AutoWorkEnded(AutoWorkKind kind, AutoWorkEnd end, double now)
        {
            var subject = autoSession.Subject;
            // The end line includes the subject's remaining back-off and is built with AutoEn. It
            // is also kept as autoLastEnd for the report.
            var line = AutonomousWorkTexts.End(end, subject, autoLedger.CooldownRemaining(subject, now), AutoEn);
            autoLastEnd = line;
            IdleNoteJob(kind, subject, end);
            CompanionDiagnostics.Record(body, "autowork", line + " [" + kind + "/" + end + "]");
            // Example: an end at now=100 sets autoNextCheap to 100 and autoNextEvaluate to 102.
            autoNextCheap = now;
            autoNextEvaluate = now + 2;
            if (kind == AutoWorkKind.Refuel || kind == AutoWorkKind.TendSmelter) AutoWorkFinishUpkeep(kind, end);
            if (kind == AutoWorkKind.Collect) AutoWorkFinishCollect(end);
            if (kind == AutoWorkKind.KeepStock) KeepStockFinish(end);
            // The repair round is stopped and both upkeep flags are reset, so the next RepairBase
            // starts clean.
            if (kind == AutoWorkKind.RepairBase) { AutoWorkStopRepair("the job ended (" + end + ")"); autoUpkeepStarted = autoUpkeepFailed = false; }
            if (kind == AutoWorkKind.ReturnHome || kind == AutoWorkKind.Rest)
            {
                // A finished walk or rest leaves no path failures, retry delay or navigation flags
                // behind.
                pathFailures = 0; retryDelay = 0f; moving = recoveryActive = navigationFailureReported = false;
                StopMoving();
                if (kind == AutoWorkKind.Rest) body.Survival.SetResting(false);
            }
            // A finished walk home that was made for a follow-up job primes the idle timer
            // so the follow-up is decided at once.
            if (end == AutoWorkEnd.Done && kind == AutoWorkKind.ReturnHome &&
                autoSession.Then != AutoWorkKind.None)
            {
                // The method returns before autoAnnounced is cleared and before AutoWorkSettle
                // runs, so the companion is not walked back to its post ahead of the follow-up
                // job.
                autoIdle.Prime(now, AutoWorkSettings.IdleSeconds);
                autoNextEvaluate = now;
                autoAwayFromPost = true;
                return;
            }
            autoAnnounced = AutoWorkKind.None;
            // A job that walked the companion away from its post walks it back.
            if (AutoWorkSession.WalksBackToPost(kind)) autoAwayFromPost = navigationCommand == autoSession.Stamp;
            AutoWorkSettle();
        }

        /// <summary>
        /// Walks the companion back to where it was asked to stay, for a job that took
        /// it away from that spot.
        /// </summary>
        private void AutoWorkSettle()
        {
            // The flag is one-shot: it is cleared before the walk back starts.
            if (!autoAwayFromPost) return;
            autoAwayFromPost = false;
            WalkBackToStayPost();
        }

        /// <summary>Drops the decision and surrenders a walk this chooser started.</summary>
        private void AutoWorkAbandon(bool cleanup)
        {
            // hadWalk and restWasOn are read before the session is cleared, so the cleanup below
            // still knows what was running.
            var hadWalk = autoSession.Active &&
                (autoSession.Kind == AutoWorkKind.ReturnHome || autoSession.Kind == AutoWorkKind.Rest);
            // Each upkeep, collect, repair-round or keep-stock executor is stopped before the
            // decision is dropped.
            if (autoSession.Active && (autoSession.Kind == AutoWorkKind.Refuel || autoSession.Kind == AutoWorkKind.TendSmelter))
                AutoWorkStopUpkeep(autoSession.Kind, "the chooser was switched off or forgotten", true);
            if (autoSession.Active && autoSession.Kind == AutoWorkKind.Collect)
                AutoWorkStopCollect("the chooser was switched off or forgotten");
            if (autoSession.Active && autoSession.Kind == AutoWorkKind.RepairBase)
                AutoWorkStopRepair("the chooser was switched off or forgotten");
            if (autoSession.Active && autoSession.Kind == AutoWorkKind.KeepStock)
                KeepStockStop("the chooser was switched off or forgotten");
            var restWasOn = autoSession.Active && autoSession.Kind == AutoWorkKind.Rest;
            autoSession.Clear();
            autoIdle.Reset();
            autoHaveLast = false; autoAnnounced = AutoWorkKind.None;
            // The timers are zeroed and autoAwayFromPost is dropped, so an abandon never leads to
            // a walk back to the post.
            autoNextCheap = 0; autoNextEvaluate = 0; autoAwayFromPost = false;
            // Navigation state is reset only when the dropped job was a walk or a rest. Other
            // jobs' motion is left alone.
            if (cleanup && hadWalk)
            {
                pathFailures = 0; retryDelay = 0f; moving = recoveryActive = navigationFailureReported = false;
                StopMoving();
                if (restWasOn) body.Survival.SetResting(false);
            }
        }

        /// <summary>Forgets the chooser's history and drops any running decision.</summary>
        internal void AutoWorkForget()
        {
            // Resetting the ledger clears the back-off and failure counts that AutoWorkReport
            // lists, before the running decision is abandoned.
            autoLedger.Reset();
            AutoWorkAbandon(cleanup: true);
            autoLastEnd = ""; autoLogged = "";
        }

        /// <summary>
        /// Builds English diagnostic lines from the last-read fields, the settings and the ledger,
        /// without changing any chooser state.
        /// </summary>
        internal List<string> AutoWorkReport()
        {
            var lines = new List<string>();
            var now = Time.timeAsDouble;
            var rights = AutoWorkGranted();
            // Yes reports "yes" when any bit of v is among the granted rights.
            string Yes(AutoWorkRights v) => (rights & v) != 0 ? "yes" : "no";
            lines.Add("saved rights: economy autonomy " + Yes(AutoWorkRights.Economy) +
                ", rest at home " + Yes(AutoWorkRights.RestAtHome) +
                ", eat when hungry " + Yes(AutoWorkRights.EatWhenHungry) +
                ", standing repair " + Yes(AutoWorkRights.Repair) +
                ", cooking " + Yes(AutoWorkRights.Cooking) + " ([Cooking] Enabled + campaign autonomy)" +
                ", base upkeep " + Yes(AutoWorkRights.BaseUpkeep) +
                " (economy autonomy + home + a Take chest; [Autonomy] BaseRounds " + AutoWorkSettings.BaseRounds +
                "; the base repair round needs it AND standing repair), lull fishing " +
                ((rights & AutoWorkRights.Economy) != 0 && FishingSettings.Enabled ? "yes" : "no") +
                " (economy autonomy + [Fishing] Enabled)" +
                (rights == 0 ? " (nothing is allowed: the chooser starts nothing)" : ""));
            lines.Add("food stock (last read): " + (autoFoodOutput.Length > 0
                ? "next " + autoFoodOutput + " (" + autoFoodHeld + " of " + autoFoodTarget + ")"
                : "nothing the pack can make") +
                (autoFoodShort.Length > 0 ? ", short of " + autoFoodShort + " in the pack" : "") +
                (autoFishCooked.Length > 0 ? ", the catch makes " + autoFishCooked + " (" + autoCookedFish + " in stock)" : ""));
            lines.Add("base upkeep (last read): " + (autoUpkeepLine.Length > 0 ? autoUpkeepLine : "nothing read yet") +
                "; products in the pack to deposit: " + (autoProductItem.Length > 0
                    ? autoProductItem + " x" + autoProductUnits : "none"));
            lines.Add("collect round (last read): " + (!AutoWorkSettings.BaseRounds
                ? "switched off ([Autonomy] BaseRounds = false)"
                : (rights & AutoWorkRights.Economy) == 0 ? "needs the economy autonomy right"
                : autoCollectLine.Length > 0 ? autoCollectLine : "nothing read yet") +
                "; husbandry: " + (GetComponent<CompanionHusbandry>() is { } husbandry
                    ? (husbandry.Active ? "busy (" + husbandry.Describe() + ")" : "idle") +
                      (husbandry.Settings.Feed ? ", standing animal feed on (every " +
                          CompanionHusbandry.StandingFeedIntervalSeconds.ToString("0") + " s while it follows, stands or guards)" : ", standing animal feed off (say \"feed the animals yourself\")")
                    : "no module"));
            var repairRight = AutonomousWorkChooser.RightFor(AutoWorkKind.RepairBase);
            // Unlike Yes, the repair round needs every bit of repairRight to be granted.
            lines.Add("base repair round (last read): " + (!AutoWorkSettings.BaseRepair
                ? "switched off ([Autonomy] BaseRepair = false, or BaseRounds = false)"
                : (rights & repairRight) != repairRight
                    ? "needs base upkeep AND the standing repair permission"
                    : autoRepairLine.Length > 0 ? autoRepairLine : "nothing read yet") +
                (GetComponent<CompanionStructureCare>() is { } care
                    ? "; round " + (care.BaseRoundActive
                        ? "running, " + care.BaseRoundRepaired + " mended so far"
                        : care.BaseRoundEnd.Length > 0 ? "last ended: " + care.BaseRoundEnd + ", " + care.BaseRoundRepaired + " mended"
                        : "none yet")
                    : "; no structure care module"));
            lines.Add("mode " + body.Mode +
                (body.Mode == CompanionMode.Stay ? (holdingFollowPosition ? " (holding beside the commander)" : " (walking with the commander)") : "") +
                ", idle " + autoIdleSeconds.ToString("0") + " s of " + AutoWorkSettings.IdleSeconds.ToString("0") +
                ", since the last command " + Math.Min(now - autoCommandAt, 99999).ToString("0") + " s" +
                ", jobs today " + autoLedger.JobsOn(RoutineDayIndex()) + " of " + AutoWorkSettings.MaxJobsPerDay);
            lines.Add(autoHaveLast ? "last decision: " + AutonomousWorkTexts.Line(in autoLast, AutoEn) +
                " [" + autoLast + "]" : "no decision yet");
            lines.Add(autoSession.Active ? "in flight: " + autoSession.Kind +
                (autoSession.Then != AutoWorkKind.None ? " for " + autoSession.Then : "") +
                ", " + (now - autoSession.StartedAt).ToString("0") + " s" : "nothing in flight");
            var cooling = new List<string>();
            // ReturnHome is not in this list, and only kinds with a wait or a failure count are
            // shown.
            foreach (var k in new[] { AutoWorkKind.Eat, AutoWorkKind.Rest, AutoWorkKind.Deposit, AutoWorkKind.Repair,
                AutoWorkKind.GatherWood, AutoWorkKind.GatherStone, AutoWorkKind.CookStock, AutoWorkKind.Fish,
                AutoWorkKind.Refuel, AutoWorkKind.TendSmelter, AutoWorkKind.Collect, AutoWorkKind.RepairBase, AutoWorkKind.KeepStock })
            {
                var wait = autoLedger.CooldownRemaining(k, now);
                if (wait > 0 || autoLedger.Failures(k) > 0)
                    cooling.Add(k + " failures=" + autoLedger.Failures(k) + " wait=" + wait.ToString("0") + " s");
            }
            lines.Add(cooling.Count == 0 ? "back-off: none" : "back-off: " + string.Join("; ", cooling));
            if (autoLastEnd.Length > 0) lines.Add("last end: " + autoLastEnd);
            lines.Add(IdleReport());
            lines.Add(ForestryReport());
            lines.Add("keep-stock orders (last read): " + (keepRead.Length > 0 ? keepRead : "nothing read yet") +
                "; details: lc_keepstock status");
            return lines;
        }

        /// <summary>
        /// The base keeper's errand step. Returns false when the base keeper has no round
        /// to give, so the step falls through to the errands and the habit.
        /// </summary>
        private bool TryBaseKeepingErrand(float dt)
        {
            // Without a base keeper module the step reports no round, so the caller moves on to
            // the errands.
            var keeper = GetComponent<CompanionBaseKeeper>();
            if (keeper == null) return false;
            // A counted or known attacker, or a recent hit, means a fight is running: the
            // base chores wait and resume the moment nothing bites.
            var underAttack = realThreats > 0 || defenseThreat != null || enemy != null ||
                Time.time - recentAttackTime < 6f;
            // The round advances with the attack flag before Drive is asked for this tick's
            // motion.
            keeper.AdvanceRound(underAttack);
            // When Drive reports no round, the status and motion are left untouched for the later
            // steps.
            if (!keeper.Drive(dt, underAttack, out var moving, out var dest, out var speed, out var stateLine))
                return false;
            body.Status = stateLine;
            if (moving)
                Go(dt, dest, speed, true, goal: GaitGoal.Task);
            else StopMoving();
            return true;
        }

        /// <summary>
        /// The key and the two language texts go straight to CompanionLocalization.
        /// </summary>
        private static string BiomeText(string key, string ru, string en) => CompanionLocalization.Text(key, ru, en);

        /// <summary>The biome at a point; None when the world generator is not ready or the read fails.</summary>
        internal static SurvivalBiome BiomeAt(Vector3 point)
        {
            try
            {
                // The generator instance is null until the world is ready, and that gives None.
                var generator = WorldGenerator.instance;
                return generator == null
                    ? SurvivalBiome.None
                    : BiomeReadinessRules.FromFlags((int)generator.GetBiome(point.x, point.z, 0.02f, false));
            }
            catch (Exception) { return SurvivalBiome.None; }
        }
    }
}
