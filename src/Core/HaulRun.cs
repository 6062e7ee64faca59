/*
 * Drives one hauling trip as a state machine: each call to Next reads the tick and the observer
 * and returns a single HaulCommand for the adapter, which answers through LegQueued, LegRefused
 * and Baseline. The trip unloads the NPC's cargo into the plan's chests in legs. At most one leg
 * is in flight (active), and at most one is offered but not yet started (pending). Each closed leg
 * is measured against NPC and chest counts before it lowers the remaining amounts. An interrupt or
 * a spent time budget switches to an abort path that retires the active task; when no leg is
 * possible, the run may walk back to the return point before Finish sets Outcome.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Linq;

    public sealed class HaulRun
    {
        #region Construction

        /// <summary>
        /// Every trip gets a fixed 240-second unloading budget from now. Remaining units per prefab
        /// start at the plan's units; if a prefab is listed twice, the later entry's units win
        /// because the indexer overwrites.
        /// </summary>
        public HaulRun(HaulPlan plan, double now)
        {
            Plan = plan ?? throw new ArgumentNullException(nameof(plan));
            StartedAt = now;
            DeadlineAt = now + 240.0;
            foreach (HaulCargo cargo in plan.Cargo)
            {
                this.remaining[cargo.Prefab] = cargo.Units;
            }
        }

        #endregion

        #region State

        /// <summary>
        /// Units still to deliver per prefab. Only CloseActive lowers them, and never below zero.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> remaining =
            new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Chest|prefab keys (see Pair) that NextLeg must not offer again. A key is added when the
        /// chest was empty or full for that prefab, a leg fell short or was blocked, or the adapter
        /// refused the offer.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> exhausted =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Chests skipped for the rest of the run, added when a chest reports negative free space
        /// or its task vanished.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> dead =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// active is the leg the adapter started, which is measured when it closes. pending is an
        /// offer NextLeg made that the adapter has neither queued nor refused.
        /// </summary>
        private HaulLeg? active;
        private HaulLeg? pending;
        /// <summary>
        /// Once abort is set, Next routes every tick to AbortStep. abortIssued lets AbortTask go
        /// out at most once per leg and is cleared by LegQueued.
        /// </summary>
        private bool abort;
        private bool abortIssued;
        private HaulOutcome abortOutcome;
        private string abortReason = "";

        public HaulPhase Phase { get; private set; } = HaulPhase.Unloading;
        public HaulPlan Plan { get; }
        public HaulOutcome Outcome { get; private set; }
        public string Reason { get; private set; } = "";
        /// <summary>
        /// Every leg the adapter accepted, in order, including the active one. Its count caps the
        /// trip at six legs in NextLeg.
        /// </summary>
        public readonly System.Collections.Generic.List<HaulLeg> Legs =
            new System.Collections.Generic.List<HaulLeg>();

        public double StartedAt { get; }
        public double DeadlineAt { get; }
        public double ReturnDeadline { get; private set; }
        public bool Returned { get; private set; }
        public bool Inconsistent { get; private set; }
        public bool Done => this.Phase == HaulPhase.Done;

        /// <summary>
        /// After an abort, active is still set when the run finishes, so this keeps returning that
        /// leg's task id for HaulState.EndTrip.
        /// </summary>
        public string ActiveTaskId => this.active?.TaskId ?? "";
        public HaulLeg? ActiveLeg => this.active;
        public int Planned => this.Plan.TotalUnits;
        /// <summary>
        /// Summed over all legs on each read rather than cached.
        /// </summary>
        public int Moved => this.Legs.Sum(l => l.Moved);

        /// <summary>
        /// Zero for a prefab that is not in the plan.
        /// </summary>
        public int Left(string prefab) =>
            this.remaining.TryGetValue(prefab, out int left) ? left : 0;

        #endregion

        #region Adapter feedback

        /// <summary>
        /// Called by the adapter after <see cref="HaulCommandKind.QueueLeg"/>
        /// was accepted. It records the NPC's amount and the chest's amount at
        /// the moment of issue, so the leg is later measured as a delta.
        /// </summary>
        public void LegQueued(string taskId, int npcBefore, int chestBefore)
        {
            // Feedback with no outstanding offer is ignored, so a late or repeated call cannot
            // create a leg.
            if (this.pending is null)
            {
                return;
            }
            this.pending.TaskId = taskId;
            this.pending.NpcBefore = npcBefore;
            this.pending.ChestBefore = chestBefore;
            this.Legs.Add(this.pending);
            this.active = this.pending;
            this.pending = null;
            // The newly active leg may receive its own AbortTask, even if the previous leg already
            // used one.
            this.abortIssued = false;
        }

        /// <summary>
        /// Re-measure the active leg's baseline while nothing of it has
        /// completed yet.
        /// </summary>
        public void Baseline(int npcUnits, int chestUnits, int completedSoFar)
        {
            // Refused once the leg is closed, once any unit has completed (the delta would then
            // miss those units), or when either count is negative.
            if (this.active is null || this.active.Closed
                || completedSoFar != 0 || npcUnits < 0 || chestUnits < 0)
            {
                return;
            }
            this.active.NpcBefore = npcUnits;
            this.active.ChestBefore = chestUnits;
        }

        /// <summary>An offer that could not be issued never becomes a leg.</summary>
        public void LegRefused(string reason)
        {
            if (this.pending is null)
            {
                return;
            }
            // Marking the pair exhausted stops NextLeg from offering the same chest and prefab
            // again. The reason is kept and becomes the run's reason unless Finish is given a
            // nonempty one.
            this.exhausted.Add(Pair(this.pending.Chest, this.pending.Prefab));
            this.Reason = reason;
            this.pending = null;
        }

        #endregion

        #region The decision

        /// <summary>One pure decision from one observed reality.</summary>
        public HaulCommand Next(in HaulTick tick, IHaulObserver observer)
        {
            // A finished run keeps answering Finish with its reason, so extra ticks are harmless.
            if (this.Phase == HaulPhase.Done)
            {
                return Cmd(HaulCommandKind.Finish, this.Reason);
            }
            // Abort is decided only once; after it starts, later interrupts and deadline checks no
            // longer change its outcome or reason. Interrupts are honoured in every phase.
            if (!this.abort)
            {
                if (tick.Interrupted)
                {
                    this.BeginAbort(HaulOutcome.Aborted,
                        string.IsNullOrEmpty(tick.InterruptReason)
                            ? "interrupted"
                            : tick.InterruptReason);
                }
                else if (this.Phase == HaulPhase.Unloading && tick.Now > this.DeadlineAt)
                {
                    // The 240-second deadline applies only while unloading; the return walk has
                    // its own ReturnDeadline, checked in ReturnStep.
                    this.BeginAbort(HaulOutcome.TimedOut, "trip time budget spent");
                }
            }

            return this.abort
                ? this.AbortStep(in tick, observer)
                : this.Phase != HaulPhase.Returning
                    ? this.UnloadStep(in tick, observer)
                    : this.ReturnStep(in tick);
        }

        private void BeginAbort(HaulOutcome outcome, string reason)
        {
            this.abort = true;
            this.abortOutcome = outcome;
            this.abortReason = reason;
        }

        /// <summary>
        /// Aborting can take several ticks. It holds while the task's journal is pending, up to 120
        /// seconds past DeadlineAt (StartedAt plus 360). It sends one AbortTask if the task is
        /// still running. On the next tick it closes the leg and finishes with the saved outcome
        /// and reason. That close happens once AbortTask has been sent, even if the task has not
        /// yet reported terminal.
        /// </summary>
        private HaulCommand AbortStep(in HaulTick tick, IHaulObserver observer)
        {
            if (this.active is not null)
            {
                HaulTaskView? view = observer.Task(this.active.TaskId);
                if (view is { PendingJournal: true })
                {
                    if (tick.Now <= this.DeadlineAt + 120.0)
                    {
                        return Cmd(HaulCommandKind.Hold, "journal");
                    }
                    // Past the grace, the leg is closed with whatever the view shows, and the run
                    // is forced Inconsistent, which Finish ranks above every other outcome.
                    this.CloseActive(observer, view, "journal pending beyond grace");
                    this.Inconsistent = true;
                }
                else if (view is not null && !view.Terminal && !this.abortIssued)
                {
                    this.abortIssued = true;
                    return new HaulCommand
                    {
                        Kind = HaulCommandKind.AbortTask,
                        TaskId = this.active.TaskId,
                        Reason = this.abortReason,
                        Chest = this.active.Chest,
                        Prefab = this.active.Prefab
                    };
                }
                else
                {
                    this.CloseActive(observer, view, this.abortReason);
                }
            }

            // An offer the adapter never acted on is dropped rather than issued.
            this.pending = null;
            return this.Finish(this.abortOutcome, this.abortReason);
        }

        private HaulCommand UnloadStep(in HaulTick tick, IHaulObserver observer)
        {
            // An accepted offer the adapter has not started yet: nothing else
            // is decided until it is either in flight or refused.
            if (this.pending is not null)
            {
                return QueueCommand(this.pending);
            }

            if (this.active is not null)
            {
                HaulTaskView? view = observer.Task(this.active.TaskId);
                // The observer no longer knows the task id. The leg closes with zero confirmed,
                // its chest is dropped for the rest of the run, the run turns Inconsistent, and
                // NextLeg runs on the following tick.
                if (view is null)
                {
                    this.CloseActive(observer, null, "task lost");
                    this.Inconsistent = true;
                    this.dead.Add(this.active.Chest);
                    this.active = null;
                    return Cmd(HaulCommandKind.Hold, "task lost");
                }

                if (view.PendingJournal)
                {
                    // While the grace lasts, the leg waits. After it, the abort path takes over on
                    // the next tick and closes the leg as inconsistent.
                    if (tick.Now <= this.DeadlineAt + 120.0)
                    {
                        return Cmd(HaulCommandKind.Hold, "journal");
                    }
                    this.BeginAbort(HaulOutcome.Inconsistent,
                        "journal pending beyond grace");
                    return Cmd(HaulCommandKind.Hold, "journal");
                }

                // Completion is judged by status or by counts. For example, Completed 5 of
                // Requested 5 confirms even if Status is not yet Completed, while Requested 0
                // never confirms by count.
                bool confirmed = view.Status == HaulTaskStatus.Completed
                    || (view.Completed >= view.Requested && view.Requested > 0);
                // A terminal task that was not confirmed counts as failed even without a Blocked
                // or Interrupted status.
                bool failed = view.Status == HaulTaskStatus.Blocked
                    || view.Status == HaulTaskStatus.Interrupted
                    || (view.Terminal && !confirmed);

                // A stopped task still holds its drive; retire it before
                // anything is allowed to move on.
                if (failed && !view.Terminal && !this.abortIssued)
                {
                    this.abortIssued = true;
                    return new HaulCommand
                    {
                        Kind = HaulCommandKind.AbortTask,
                        TaskId = this.active.TaskId,
                        Reason = view.Reason,
                        Chest = this.active.Chest,
                        Prefab = this.active.Prefab
                    };
                }

                // Closing and choosing the next leg happen in the same tick, so a finished leg is
                // followed at once by a QueueLeg, a return or a Finish.
                if (confirmed || (failed && view.Terminal))
                {
                    this.CloseActive(observer, view, failed ? view.Reason : "");
                    this.active = null;
                    return this.NextLeg(in tick, observer);
                }
                if (failed)
                {
                    // Aborted but not yet terminal: wait for core-side closure.
                    return Cmd(HaulCommandKind.Hold, view.Reason);
                }

                // Still working: re-state the leg with its capped amount.
                return new HaulCommand
                {
                    Kind = HaulCommandKind.DriveEconomy,
                    TaskId = this.active.TaskId,
                    Chest = this.active.Chest,
                    Prefab = this.active.Prefab,
                    Reason = "",
                    Amount = this.active.Requested
                };
            }

            return this.NextLeg(in tick, observer);
        }

        /// <summary>
        /// Scans chests in plan order and, within each chest, cargo in plan order, offering the
        /// first pair that can take anything. The amount is the smallest of units left, units the
        /// NPC holds and free space; for example, 20 left, NPC 12 and space 50 give 12. The offer
        /// goes to pending and is re-sent each tick until the adapter queues or refuses it.
        /// </summary>
        private HaulCommand NextLeg(in HaulTick tick, IHaulObserver observer)
        {
            // No more than six legs per trip; at the cap the run moves straight to return or
            // finish.
            if (this.Legs.Count < 6)
            {
                foreach (string chest in this.Plan.Chests)
                {
                    if (this.dead.Contains(chest))
                    {
                        continue;
                    }
                    foreach (HaulCargo cargo in this.Plan.Cargo)
                    {
                        int left = this.Left(cargo.Prefab);
                        if (left <= 0
                            || this.exhausted.Contains(Pair(chest, cargo.Prefab)))
                        {
                            continue;
                        }
                        int space = observer.ChestFreeUnits(chest, cargo.Prefab);
                        if (space < 0)
                        {
                            // Negative free space marks the chest unusable, so its remaining
                            // prefabs are not tried.
                            this.dead.Add(chest);
                            break;
                        }
                        int npc = observer.NpcUnits(cargo.Prefab);
                        int amount = Math.Min(left, Math.Min(npc, space));
                        if (amount < 1)
                        {
                            // Empty or full: either way it cannot take this more.
                            this.exhausted.Add(Pair(chest, cargo.Prefab));
                            // A zero NPC count exhausts the pair too, so that prefab is not tried
                            // at this chest again during the run.
                            continue;
                        }
                        this.pending = new HaulLeg
                        {
                            Chest = chest,
                            Prefab = cargo.Prefab,
                            Requested = amount
                        };
                        return QueueCommand(this.pending);
                    }
                }
            }

            // A shortfall without an earlier reason is explained by whether anything moved at all;
            // a reason left by LegRefused is kept.
            if (this.Moved < this.Planned && string.IsNullOrEmpty(this.Reason))
            {
                this.Reason = this.Moved == 0 ? "no space" : "chest full";
            }
            if (this.Plan.ReturnNeeded)
            {
                this.Phase = HaulPhase.Returning;
                // The return walk gets 90 seconds from the tick that ends unloading.
                this.ReturnDeadline = tick.Now + 90.0;
                return Cmd(HaulCommandKind.Hold, "returning");
            }
            return this.Finish(HaulOutcome.None, this.Reason);
        }

        private static HaulCommand QueueCommand(HaulLeg leg)
        {
            return new HaulCommand
            {
                Kind = HaulCommandKind.QueueLeg,
                Chest = leg.Chest,
                Prefab = leg.Prefab,
                Amount = leg.Requested,
                TaskId = "",
                Reason = ""
            };
        }

        /// <summary>
        /// Sets Returned and finishes once the NPC is within 3 units of a finite return point. A
        /// non-finite point or a passed ReturnDeadline finishes without Returned. Otherwise the NPC
        /// is sent on toward the point.
        /// </summary>
        private HaulCommand ReturnStep(in HaulTick tick)
        {
            float distance = HaulPoint.Distance(tick.Npc, this.Plan.Return);
            if (this.Plan.Return.Finite && distance <= 3f)
            {
                this.Returned = true;
                return this.Finish(HaulOutcome.None, this.Reason);
            }
            if (tick.Now > this.ReturnDeadline || !this.Plan.Return.Finite)
            {
                return this.Finish(HaulOutcome.None,
                    string.IsNullOrEmpty(this.Reason) ? "return time spent" : this.Reason);
            }
            return new HaulCommand
            {
                Kind = HaulCommandKind.GoReturn,
                Point = this.Plan.Return,
                Chest = "",
                Prefab = "",
                TaskId = "",
                Reason = ""
            };
        }

        /// <summary>
        /// Measures the active leg once, since Closed turns repeats into no-ops. It compares three
        /// counts: units the task confirms, units gone from the NPC since NpcBefore and units added
        /// to the chest since ChestBefore. The leg is Verified only when all three agree; otherwise
        /// Moved is the smallest of them, floored at zero. For example, confirmed 10, NPC down 10
        /// and chest up 8 give Moved 8 and an Inconsistent run.
        /// </summary>
        private void CloseActive(
            IHaulObserver observer,
            HaulTaskView? view,
            string note)
        {
            HaulLeg? leg = this.active;
            if (leg is null || leg.Closed)
            {
                return;
            }
            leg.Closed = true;
            leg.Note = note;
            leg.Confirmed = view is null ? 0 : Math.Max(0, view.Completed);
            int npcAfter = observer.NpcUnits(leg.Prefab);
            int chestAfter = observer.ChestUnits(leg.Chest, leg.Prefab);
            leg.NpcDelta = leg.NpcBefore - npcAfter;
            // A negative chest reading means the chest could not be read; ChestDelta -1 then
            // blocks verification.
            leg.ChestDelta = chestAfter < 0 ? -1 : chestAfter - leg.ChestBefore;
            leg.Verified = chestAfter >= 0
                && leg.NpcDelta == leg.ChestDelta
                && leg.ChestDelta == leg.Confirmed;
            leg.Moved = leg.Verified
                ? leg.Confirmed
                : Math.Max(0, Math.Min(leg.Confirmed, Math.Min(leg.NpcDelta, Math.Max(0, leg.ChestDelta))));
            if (!leg.Verified)
            {
                // Disagreement between what the transfer claims, the NPC
                // inventory and the chest means the count cannot be trusted.
                bool stockMoved = leg.Confirmed != 0 || leg.NpcDelta != 0
                    || leg.ChestDelta > 0 || (chestAfter < 0 && leg.Confirmed != 0);
                // A disagreement with no stock movement does not fault the run. An example is the
                // chest losing units while the leg confirmed and moved nothing.
                if (stockMoved)
                {
                    this.Inconsistent = true;
                }
            }
            if (this.remaining.ContainsKey(leg.Prefab))
            {
                // Only the measured Moved, not the confirmed count, is subtracted from the
                // remaining units.
                this.remaining[leg.Prefab] =
                    Math.Max(0, this.remaining[leg.Prefab] - leg.Moved);
            }
            // A short leg means this chest could not take more of the prefab or the NPC ran out,
            // so the pair is not offered again.
            if (leg.Confirmed < leg.Requested)
            {
                this.exhausted.Add(Pair(leg.Chest, leg.Prefab));
            }
            if (view is { Status: HaulTaskStatus.Blocked })
            {
                // A blocked chest is not offered this prefab again.
                this.exhausted.Add(Pair(leg.Chest, leg.Prefab));
            }
        }

        /// <summary>
        /// Outcome is chosen in priority order. Inconsistent wins. Next comes a forced outcome
        /// (Aborted, TimedOut, or Inconsistent from an abort), but only if the plan was not met.
        /// Otherwise the run is Delivered when everything planned moved and the plan was nonempty,
        /// Partial when something moved, and Nothing otherwise. A timeout after 30 of 30 units
        /// still reports Delivered, and an empty reason keeps the earlier one.
        /// </summary>
        private HaulCommand Finish(HaulOutcome forced, string reason)
        {
            this.Phase = HaulPhase.Done;
            if (!string.IsNullOrEmpty(reason))
            {
                this.Reason = reason;
            }
            int moved = this.Moved;
            if (this.Inconsistent)
            {
                this.Outcome = HaulOutcome.Inconsistent;
            }
            else if (forced != HaulOutcome.None && moved < this.Planned)
            {
                this.Outcome = forced;
            }
            else
            {
                this.Outcome = moved >= this.Planned && this.Planned > 0
                    ? HaulOutcome.Delivered
                    : moved > 0 ? HaulOutcome.Partial : HaulOutcome.Nothing;
            }
            return Cmd(HaulCommandKind.Finish, this.Reason);
        }

        /// <summary>
        /// Groups legs by exact prefab name and leaves out prefabs whose legs moved nothing.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, int>> MovedByPrefab() =>
            this.Legs.GroupBy(l => l.Prefab, StringComparer.Ordinal)
                .Select(g =>
                    new System.Collections.Generic.KeyValuePair<string, int>(g.Key, g.Sum(l => l.Moved)))
                .Where(p => p.Value > 0);

        #endregion

        #region Helpers

        /// <summary>
        /// Key format for the exhausted set.
        /// </summary>
        private static string Pair(string chest, string prefab) => chest + "|" + prefab;

        /// <summary>
        /// Commands with no leg attached carry empty strings rather than nulls.
        /// </summary>
        private static HaulCommand Cmd(HaulCommandKind kind, string reason = "") =>
            new HaulCommand { Kind = kind, Reason = reason, Chest = "", Prefab = "", TaskId = "" };

        #endregion
    }
}
