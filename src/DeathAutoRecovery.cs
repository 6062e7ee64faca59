/*
 * Runs a dialogue-free retrieval of the companion's own death drop after respawn, driven by a
 * caller-supplied clock through Tick. Each Tick first checks that this machine owns the body, that
 * there are no peer connections, that the body is alive and that the setting is on. It then reads
 * this body's respawn entry from the after-life book and its incident from the death ledger, and
 * lets AutoRecoveryRules choose what to do. Every outcome is written back to the entry's Recovery
 * state through Mark, so after a restart the next Tick picks up from the stored state. While a
 * recovery mission, an unload run or a kit run is underway, Tick waits or polls that run instead
 * of deciding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The respawn goes on with no dialogue: once the companion is back, this
    /// object fetches its own dead body's bag. It waits while a recovery
    /// mission is running, and it keeps the verdict of every attempt in the
    /// after-life book, so a restart neither repeats a run nor forgets one.
    /// </summary>
    internal sealed class DeathAutoRecovery
    {
        /// <summary>
        /// Normal gap between Tick evaluations. Other paths push `next` further: 3 s while a
        /// mission runs, 4 s while asking, and 10 s when the entry is missing or closed.
        /// </summary>
        private const float TickSeconds = 1.5f;
        /// <summary>
        /// Delay before a new attempt after a trip ends with the default retry verdict.
        /// </summary>
        private const float RetrySeconds = 45f;
        /// <summary>
        /// Gap between repeated dialogue offers while the entry is Waiting on the commander.
        /// </summary>
        private const float ReofferSeconds = 60f;

        private readonly CompanionDeathWatch watch;
        private readonly CompanionHumanoid body;
        /// <summary>
        /// Tick returns at once until the clock reaches this value; it throttles all the work
        /// below.
        /// </summary>
        private float next;
        /// <summary>
        /// No new trip starts while now is below this. It is set to 45 s after a retry verdict, 20
        /// s after a failed start, 3600 s after a failed mark and 3 s after a finished unload.
        /// </summary>
        private float retryAt;
        /// <summary>
        /// Next time Ask may reopen the offer dialogue. The first ask resets it to 0, so the offer
        /// appears at once.
        /// </summary>
        private float reofferAt;
        private readonly RecoveryKitStock kit;
        /// <summary>
        /// The kit step is tried at most once for the life of this object, by whichever of the
        /// Start or AskCommander verdicts comes first.
        /// </summary>
        private bool kitDone;
        /// <summary>
        /// Non-null while an unload run is in progress. While it is set, Tick hands every call to
        /// TickUnload until that method clears it.
        /// </summary>
        private UnloadRun unload;
        /// <summary>
        /// Time of the first Tick that passed all gates; -1 means none has yet. It feeds
        /// SecondsSinceBorn in the facts.
        /// </summary>
        private float bornAt = -1f;

        internal DeathAutoRecovery(CompanionDeathWatch watch, CompanionHumanoid body)
        {
            this.watch = watch;
            this.body = body;
            kit = new RecoveryKitStock(body);
        }

        /// <summary>
        /// Rounds to a whole number in the invariant culture with no decimals, so 12.6 becomes
        /// "13".
        /// </summary>
        private static string N(float value)
        {
            return Mathf.Round(value).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Kept as a method so it can be passed as a delegate, as DeathReport.RefusalText does in
        /// Decline.
        /// </summary>
        private static string Say(string key, params object[] args)
        {
            return CompanionHumanoid.DeathText(key, args);
        }

        /// <summary>
        /// This is the only public entry point. Its order is: throttle, gates, mission wait, unload
        /// run, kit run, then the book and ledger decision. Each stage returns early, so at most
        /// one of them acts per call.
        /// </summary>
        internal void Tick(float now)
        {
            if (now < next)
            {
                return;
            }
            // `next` is set before any gate, so even a call that fails a gate waits the full 1.5
            // s.
            next = now + TickSeconds;

            ZNetView view = body.GetComponent<ZNetView>();
            // Acts only as the network owner, only with zero peer connections, only while the body
            // is alive and only with AutoRecovery enabled.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null
                || ZNet.instance.GetPeerConnections() > 0 || body.IsDead() || !SoulSettings.AutoRecovery)
            {
                return;
            }

            long world = ZNet.instance.GetWorldUID();
            long commander = body.Commander;
            // A zero world or commander id leaves nothing to look up in either store.
            if (world == 0L || commander == 0L)
            {
                return;
            }

            // `bornAt` is recorded once, on the first pass through the gates, not in the
            // constructor.
            if (bornAt < 0f)
            {
                bornAt = now;
            }

            // While the mission is active, polling slows to 3 s and nothing else runs. Below this
            // point missionBusy is therefore false.
            bool missionBusy = watch.Recovery.Active;
            if (missionBusy)
            {
                next = now + 3f;
                return;
            }

            // An unload run has priority over any new decision until TickUnload clears `unload`.
            if (unload != null)
            {
                TickUnload(world, commander, now);
                return;
            }

            // Poll returns false together with a text when something should be reported. An empty
            // text is not shown.
            if (kit.Running)
            {
                string kitStatus;
                if (!kit.Poll(now, out kitStatus) && kitStatus.Length > 0)
                {
                    body.Status = kitStatus;
                    body.TellCommander(kitStatus);
                }
                return;
            }

            // A missing store or a failed load returns quietly, and the next tick tries again.
            ProfileBlobStore afterlife = ProfileBlobStore.Afterlife(world, commander);
            AfterlifeBook book;
            string status;
            if (!afterlife.Available
                || !AfterlifeKeeper.TryLoad(afterlife, world, commander, out book, out status) || book == null)
            {
                return;
            }

            // The entry is matched by the body's "lc_id" ZDO string, which falls back to "" when
            // the string is not set.
            RespawnEntry entry = book.FindRespawnByBody(view.GetZDO().GetString("lc_id", ""));
            // No entry here is a respawn we did not keep a record of; there
            // is nothing to judge, so we leave it and keep looking quietly.
            if (entry == null || entry.Recovery == RecoveryAuto.Finished || entry.Recovery == RecoveryAuto.Declined)
            {
                // Closed entries are polled at a slower 10 s.
                next = now + 10f;
                return;
            }

            // Loading the ledger is skipped when the rules say the entry's state, the busy flag
            // and an open retry window need no incident.
            if (!AutoRecoveryRules.LedgerNeeded(missionBusy, entry.Recovery, now < retryAt))
            {
                return;
            }

            DeathIncident incident;
            DeathLedger ledger;
            if (!DeathRecorder.TryLoad(new ProfileDeathLedgerStore(world, commander), world, commander, out ledger, out status) || ledger == null)
            {
                return;
            }

            incident = AutoRecoveryRules.Served(ledger, ledger.Find(entry.IncidentId));
            // Recoverable means the incident exists, is open, has a drop site and still has units
            // left.
            bool recoverable = incident != null && incident.IsOpen && incident.HasDropSite && incident.RemainingUnits > 0;
            // Copied to a local so the Mark delegates below capture the id, not the entry.
            string entryIncidentId = entry.IncidentId;

            // An attempt can outlive the process that started it; then its
            // verdict is here, and the entry moves on instead of waiting.
            if (entry.Recovery == RecoveryAuto.Started && !missionBusy)
            {
                // An empty LastEnd maps to the "state" reason. Any other value x gives the key
                // "death.rec.reason.x".
                string ended = watch.Recovery.LastEnd;
                string reason = Say("death.rec.reason." + (ended.Length == 0 ? "state" : ended));
                // Counts trips already finished for this incident; 4 is the trip limit the
                // messages report.
                int completedBefore = GraveTripRules.CompletedTrips(incident);
                bool unloadOk = UnloadPossible();
                switch (AutoRecoveryRules.AfterTrip(recoverable, ended, entry.RecoveryAttempts, completedBefore, unloadOk))
                {
                    case TripEndVerdict.Finished:
                        Finish(afterlife, world, commander, entry, incident);
                        return;
                    case TripEndVerdict.UnloadAndReturn:
                        // No mark is written here, so the entry stays Started while TickUnload
                        // runs; TickUnload writes the next state.
                        BeginUnload(incident, completedBefore);
                        return;
                    case TripEndVerdict.LeftInGrave:
                        Mark(afterlife, world, commander, entryIncidentId, delegate(RespawnEntry e) { e.Recovery = RecoveryAuto.Declined; });
                        if (incident != null)
                        {
                            // Under 4 completed trips the message blames the lack of a chest; at 4
                            // or more it reports the trip limit and the units left.
                            body.TellCommander(completedBefore < 4
                                ? Say("death.rec.trip.nochest", incident.RemainingUnits.ToString(CultureInfo.InvariantCulture))
                                : Say("death.rec.trip.limit", completedBefore.ToString(CultureInfo.InvariantCulture), incident.RemainingUnits.ToString(CultureInfo.InvariantCulture)));
                        }
                        return;
                    case TripEndVerdict.DeclinedByCommander:
                        Mark(afterlife, world, commander, entryIncidentId, delegate(RespawnEntry e) { e.Recovery = RecoveryAuto.Declined; });
                        return;
                    case TripEndVerdict.DeclinedAttempts:
                        Mark(afterlife, world, commander, entryIncidentId, delegate(RespawnEntry e) { e.Recovery = RecoveryAuto.Declined; });
                        body.TellCommander(Say("soul.auto.decline", Say("death.rec.status.cancelled", reason)));
                        return;
                    default:
                        // Resetting to None lets the decision path below start again once
                        // RetrySeconds have passed. RecoveryAttempts keeps its count.
                        Mark(afterlife, world, commander, entryIncidentId, delegate(RespawnEntry e) { e.Recovery = RecoveryAuto.None; });
                        retryAt = now + RetrySeconds;
                        body.TellCommander(Say("soul.auto.retry", reason));
                        return;
                }
            }

            // Started entries that fall through, and all other states, respect the retry window
            // before Decide runs.
            if (now < retryAt)
            {
                return;
            }

            // With no recoverable incident the default plan is used, and its flags go into the
            // facts unchanged.
            DeathRecoveryPlan plan = new DeathRecoveryPlan();
            if (incident != null && recoverable)
            {
                plan = DeathRecoveryPlanner.Plan(body.RecoveryFacts(ledger, incident, true));
            }

            // Gathers every input Decide needs, in one object, from the entry, the incident, the
            // plan and the body's current state.
            AutoRecoveryFacts facts = new AutoRecoveryFacts
            {
                Enabled = true,
                Mine = true,
                Recovery = entry.Recovery,
                RecoveryAttempts = entry.RecoveryAttempts,
                Recoverable = recoverable,
                MissionActive = missionBusy,
                StateReady = body.StateReady && !body.PersistenceError && !body.Survival.Failed,
                ConversationOpen = Plugin.IsConversationOpenFor(body),
                SafeToAct = body.DeathTripSafeToAct(),
                SecondsSinceBorn = now - bornAt,
                PlanAllowed = plan.Allowed,
                PlanNeedsConfirmation = plan.RequiresConfirmation,
                PlanNeedsEscort = plan.NeedsEscort,
                PlanSuspended = plan.Suspended,
                CompletedTrips = GraveTripRules.CompletedTrips(incident)
            };

            // Any verdict not listed below does nothing this tick.
            AutoRecoveryVerdict verdict = AutoRecoveryRules.Decide(facts);
            switch (verdict)
            {
                case AutoRecoveryVerdict.Finished:
                    Finish(afterlife, world, commander, entry, incident);
                    break;
                case AutoRecoveryVerdict.Start:
                    // Before the first trip, the kit step runs once. If it begins, the trip waits:
                    // later ticks poll kit.Running and return to Decide once it ends.
                    if (!kitDone)
                    {
                        kitDone = true;
                        string kitText;
                        if (kit.TryBegin(now, out kitText))
                        {
                            body.Status = kitText;
                            body.TellCommander(kitText);
                            return;
                        }
                        // The kit did not start but left a message; it is reported, and the trip
                        // starts anyway.
                        if (kitText.Length > 0)
                        {
                            body.TellCommander(kitText);
                        }
                    }
                    Begin(afterlife, world, commander, entry, incident, plan, now);
                    break;
                case AutoRecoveryVerdict.AskCommander:
                    // Same one-time kit step as for Start, ahead of asking the commander.
                    if (!kitDone)
                    {
                        kitDone = true;
                        string kitText;
                        if (kit.TryBegin(now, out kitText))
                        {
                            body.Status = kitText;
                            body.TellCommander(kitText);
                            return;
                        }
                        if (kitText.Length > 0)
                        {
                            body.TellCommander(kitText);
                        }
                    }
                    Ask(afterlife, world, commander, entry, incident, plan, now);
                    break;
                case AutoRecoveryVerdict.Decline:
                    Decline(afterlife, world, commander, entry, incident, plan);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Updates the after-life book through AfterlifeKeeper.Update, looking the entry up by
        /// incident id. The callback returns false when no entry has that id. Mark returns Update's
        /// result, and the status text is dropped.
        /// </summary>
        private static bool Mark(ProfileBlobStore store, long world, long commander, string incidentId, Action<RespawnEntry> change)
        {
            string status;
            return AfterlifeKeeper.Update(store, world, commander, delegate(AfterlifeBook book)
            {
                RespawnEntry e = book.FindRespawn(incidentId);
                if (e == null)
                {
                    return false;
                }
                change(e);
                return true;
            }, out status);
        }

        private void Begin(ProfileBlobStore store, long world, long commander, RespawnEntry entry, DeathIncident incident, DeathRecoveryPlan plan, float now)
        {
            // The status text is built first because it goes to the mission as its status.
            string status = Say("soul.auto.start", N(incident.DropX), N(incident.DropZ), N(plan.Distance));
            DialogueExecutionResult started = watch.Recovery.StartAutomatic(incident, plan, status);
            if (!started.Success)
            {
                CompanionDiagnostics.Record(body, "death-auto", "not started: " + started.Message);
                // A start the mission refused is retried after 20 s, without touching the book.
                retryAt = now + 20f;
                return;
            }

            // The attempt count comes from the entry as it was read this tick, plus one, and is
            // captured by the delegate.
            int attempts = entry.RecoveryAttempts + 1;
            if (!Mark(store, world, commander, entry.IncidentId, delegate(RespawnEntry e)
            {
                e.Recovery = RecoveryAuto.Started;
                e.RecoveryAttempts = attempts;
            }))
            {
                // Without the mark the same attempt would repeat after the
                // very next restart; better to wait an hour than to loop.
                CompanionDiagnostics.Record(body, "death-auto", "the trip started but the book did not accept the mark");
                retryAt = now + 3600f;
            }
            // Status is shown whether or not the mark held, because the trip itself is already
            // running.
            body.Status = status;
            body.TellCommander(status);
        }

        private void Ask(ProfileBlobStore store, long world, long commander, RespawnEntry entry, DeathIncident incident, DeathRecoveryPlan plan, float now)
        {
            // Only the first ask marks the entry Waiting and announces the request. Later ticks
            // skip straight to the re-offer check.
            if (entry.Recovery != RecoveryAuto.Waiting)
            {
                // Any risk other than Low or Medium is worded as high.
                string risk = Say(plan.Risk == DeathRisk.Low ? "death.rec.risk.low" : (plan.Risk == DeathRisk.Medium ? "death.rec.risk.medium" : "death.rec.risk.high"));
                string ask = Say("soul.auto.ask", N(incident.DropX), N(incident.DropZ), N(plan.Distance), risk);
                Mark(store, world, commander, entry.IncidentId, delegate(RespawnEntry e) { e.Recovery = RecoveryAuto.Waiting; });
                body.Status = ask;
                body.TellCommander(ask);
                reofferAt = 0f;
            }

            // Reopens the offer dialogue every 60 s while the entry stays Waiting.
            if (now >= reofferAt)
            {
                body.OfferDeathRecovery(incident, plan);
                reofferAt = now + ReofferSeconds;
            }
            // Asking polls at 4 s instead of the normal 1.5 s.
            next = now + 4f;
        }

        /// <summary>
        /// True only when a haul component exists and the economy reports HaulReady. A missing
        /// economy makes the `?.` yield null, which is not true, and any exception also gives
        /// false.
        /// </summary>
        private bool UnloadPossible()
        {
            try
            {
                string reason;
                return body.GetComponent<CompanionHaul>() != null
                    && body.GetComponent<CompanionEconomy>()?.HaulReady(out reason) == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void BeginUnload(DeathIncident incident, int trips)
        {
            // Collects stacks that are allowed to leave: it skips null items, items without a drop
            // prefab, quest items, consumables and both kinds of ammo.
            List<UnloadStack> packed = new List<UnloadStack>();
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_dropPrefab == null || item.m_shared.m_questItem)
                {
                    continue;
                }
                int kind = (int)item.m_shared.m_itemType;
                if (kind == (int)ItemDrop.ItemData.ItemType.Consumable || kind == (int)ItemDrop.ItemData.ItemType.Ammo
                    || kind == (int)ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                {
                    continue;
                }
                packed.Add(new UnloadStack
                {
                    Prefab = item.m_dropPrefab.name,
                    Units = item.m_stack,
                    Weight = item.GetWeight(-1),
                    Equipped = item.m_equipped,
                    Class = GraveRules.ClassOf(kind)
                });
            }

            // Snapshots the pack weight, the start time and the current position. The position
            // becomes the site passed to every haul leg.
            unload = new UnloadRun
            {
                WeightBefore = body.GetInventory().GetTotalWeight(),
                StartedAt = Time.time,
                Site = body.transform.position,
                IncidentId = incident.Id,
                Trip = trips,
                Left = incident.RemainingUnits
            };
            // GraveTripRules turns the stacks into ordered legs of prefab name and unit count.
            unload.Legs.AddRange(GraveTripRules.UnloadList(packed));

            string status = Say("death.rec.trip.unload", trips.ToString(CultureInfo.InvariantCulture), 4.ToString(CultureInfo.InvariantCulture), incident.RemainingUnits.ToString(CultureInfo.InvariantCulture));
            body.Status = status;
            body.TellCommander(status);
            // Logs trips + 1 because the unload comes before the next trip; for example, trips 2
            // logs "before trip 3".
            CompanionDiagnostics.Record(body, "death-auto", "unload before trip " + (trips + 1) + ": " + unload.Legs.Count + " legs, pack " + N(unload.WeightBefore) + " kg");
        }

        /// <summary>
        /// Advances the run one leg at a time across ticks: it finishes or aborts a running leg,
        /// starts the next one, and once no leg is left it judges the result by weight.
        /// </summary>
        private void TickUnload(long world, long commander, float now)
        {
            UnloadRun run = unload;
            CompanionHaul haul = body.GetComponent<CompanionHaul>();
            // Failsafe once more than 420 seconds (7 minutes) have passed since StartedAt.
            bool failsafe = now - run.StartedAt > 7d * 60d;

            if (haul != null && run.LegRunning)
            {
                // A leg that is still running is left alone unless the failsafe has tripped; in
                // that case it is aborted and its result collected.
                if (haul.GoalTripRunning && !failsafe)
                {
                    return;
                }
                if (haul.GoalTripRunning)
                {
                    haul.AbortGoalTrip();
                }
                run.LegRunning = false;
                CompanionHaul.GoalTripResult result;
                if (haul.TryTakeGoalResult(out result) && result != null)
                {
                    // A negative moved count is clamped to 0, so it cannot lower the total.
                    run.Moved += Math.Max(0, result.Moved);
                }
                run.Index++;
            }

            // Starts the next leg. A refused leg is counted and skipped, and the leg after it is
            // tried on the next tick.
            if (haul != null && !failsafe && run.Index < run.Legs.Count)
            {
                KeyValuePair<string, int> leg = run.Legs[run.Index];
                HaulRefusal refusal;
                string text;
                int moved;
                int after;
                if (haul.TryStartGoalTrip(leg.Key, leg.Value, "", run.Site, out refusal, out text, out moved, out after))
                {
                    run.LegRunning = true;
                    body.Status = Say("death.rec.trip.unload", run.Trip.ToString(CultureInfo.InvariantCulture), 4.ToString(CultureInfo.InvariantCulture), run.Left.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                run.Refused++;
                run.Index++;
                CompanionDiagnostics.Record(body, "death-auto", "unload leg " + leg.Key + " refused: " + refusal);
                return;
            }

            // Reached when every leg is done, the haul component is missing or the failsafe has
            // tripped.
            unload = null;

            ProfileBlobStore afterlife = ProfileBlobStore.Afterlife(world, commander);
            // Judges the unload by the pack weight before, the weight now and the carry limit.
            UnloadVerdict verdict = GraveTripRules.AfterUnload(run.WeightBefore, body.GetInventory().GetTotalWeight(), body.MaxCarryWeight());
            CompanionDiagnostics.Record(body, "death-auto", "unload ended: " + verdict + "; moved " + run.Moved + "; refused legs " + run.Refused);

            if (verdict == UnloadVerdict.Done)
            {
                // Lighter now: the next record tick picks up its own items.
                Mark(afterlife, world, commander, run.IncidentId, delegate(RespawnEntry e) { e.Recovery = RecoveryAuto.None; });
                // A short 3 s window, after which the None entry sends Tick back through Decide
                // for another trip.
                retryAt = now + 3f;
                string text = Say("death.rec.trip.again", run.Left.ToString(CultureInfo.InvariantCulture));
                body.Status = text;
                body.TellCommander(text);
            }
            else
            {
                // An unload that did not free enough weight closes the entry as Declined, so no
                // further trips run.
                Mark(afterlife, world, commander, run.IncidentId, delegate(RespawnEntry e) { e.Recovery = RecoveryAuto.Declined; });
                string text = Say("death.rec.trip.nochest", run.Left.ToString(CultureInfo.InvariantCulture));
                body.Status = text;
                body.TellCommander(text);
            }
        }

        private void Decline(ProfileBlobStore store, long world, long commander, RespawnEntry entry, DeathIncident incident, DeathRecoveryPlan plan)
        {
            // The reason starts as the refusal text for this plan. At 4 or more trips the limit
            // message replaces it, and an empty reason falls back to the escort text.
            string reason = DeathReport.RefusalText(incident, plan, Say);
            int trips = GraveTripRules.CompletedTrips(incident);
            if (incident != null && trips >= 4)
            {
                reason = Say("death.rec.trip.limit", trips.ToString(CultureInfo.InvariantCulture), incident.RemainingUnits.ToString(CultureInfo.InvariantCulture));
            }
            if (reason.Length == 0)
            {
                reason = Say("death.where.escort");
            }
            string text = Say("soul.auto.decline", reason);
            Mark(store, world, commander, entry.IncidentId, delegate(RespawnEntry e) { e.Recovery = RecoveryAuto.Declined; });
            body.Status = text;
            body.TellCommander(text);
        }

        private void Finish(ProfileBlobStore store, long world, long commander, RespawnEntry entry, DeathIncident incident)
        {
            // The haul is reported only when a trip was actually started and its incident is
            // known. Entries that were closed without a trip finish silently.
            bool report = entry.Recovery == RecoveryAuto.Started && incident != null;
            Mark(store, world, commander, entry.IncidentId, delegate(RespawnEntry e) { e.Recovery = RecoveryAuto.Finished; });
            if (report)
            {
                int total = 0;
                // Total units are summed over all incident items. For example, stacks of 20 and 5
                // with 3 remaining report 22 of 25.
                foreach (DeathItem item in incident.Items)
                {
                    total += item.Stack;
                }
                body.TellCommander(Say("soul.auto.done", Math.Max(0, total - incident.RemainingUnits).ToString(CultureInfo.InvariantCulture), total.ToString(CultureInfo.InvariantCulture)));
            }
            // The goal is resumed whether or not a report was sent.
            ResumeGoal(entry);
        }

        /// <summary>
        /// Sends the body back toward its role's anchor. Any exception is logged, not thrown.
        /// </summary>
        private void WalkToPost()
        {
            try
            {
                RoleRecord record = body.ReadRoleRecord();
                Vector3 post = new Vector3(record.AnchorX, record.AnchorY, record.AnchorZ);
                float distance = Vector3.Distance(body.transform.position, post);
                ZoneSystem zone = ZoneSystem.instance;
                // PostWalk judges from the role and anchor flags, any active mission, the
                // distance, whether the anchor's zone is loaded and the body mode.
                SoulGoalRules.PostWalkKind kind = SoulGoalRules.PostWalk(record.HasRole, record.HasAnchor, record.Mission != MissionKind.None, distance, zone != null && zone.IsZoneLoaded(post), (int)body.Mode);
                if (kind == SoulGoalRules.PostWalkKind.None)
                {
                    return;
                }
                if (kind == SoulGoalRules.PostWalkKind.GuardAnchor)
                {
                    // GuardAnchor reuses the death-trip anchor. The other kinds set a role walk
                    // goal that lasts 120 s.
                    body.SetDeathTripAnchor(post);
                }
                else
                {
                    body.RoleWalkGoal = post;
                    body.RoleWalkUntil = Time.time + 120f;
                }
                CompanionDiagnostics.Record(body, "death-auto", "walking to the post of the restored role (" + N(distance) + " m)");
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "death-auto", "post: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private void ResumeGoal(RespawnEntry entry)
        {
            try
            {
                // Advice picks role return, campaign or nothing, based on the goal mode and the
                // campaign flag stored on the entry.
                GoalResume advice = SoulGoalRules.Advice(entry.GoalMode, entry.CampaignOpen);
                if (advice == GoalResume.RoleReturn)
                {
                    WalkToPost();
                    // GoalMode is cast to RoleKind for the label, with a flag that is true when
                    // the current language is "en".
                    body.TellCommander(CompanionHumanoid.SoulSay("soul.auto.resume.role", CompanionHumanoid.RoleLabel((RoleKind)entry.GoalMode, CompanionLocalization.CurrentLanguage == "en")));
                }
                else if (advice == GoalResume.Campaign)
                {
                    CompanionCampaign campaign = body.GetComponent<CompanionCampaign>();
                    if (campaign == null)
                    {
                        return;
                    }
                    CampaignRecoveryResume verdict;
                    // Resumes the campaign on behalf of the local player. The out verdict decides
                    // which message is sent.
                    DialogueExecutionResult? result = campaign.ResumeAfterRecovery(Player.m_localPlayer, out verdict);
                    if (verdict == CampaignRecoveryResume.PlayerOrder)
                    {
                        body.TellCommander(CompanionHumanoid.SoulSay("soul.auto.resume.report", entry.GoalLabel.Length > 0 ? entry.GoalLabel : "?"));
                    }
                    else if (verdict == CampaignRecoveryResume.Resume || verdict == default(CampaignRecoveryResume))
                    {
                        if (result != null && result.Value.Message.Length > 0)
                        {
                            body.TellCommander(CompanionHumanoid.SoulSay("soul.auto.resume.campaign", result.Value.Message));
                        }
                    }
                    else if (result != null && result.Value.Message.Length > 0)
                    {
                        // Any other verdict reports what the campaign waits on, naming its target.
                        body.TellCommander(CompanionHumanoid.SoulSay("soul.auto.resume.waits", campaign.TargetName, result.Value.Message));
                    }
                }
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "death-auto", "resume: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Progress of one unload run. Index and LegRunning step through Legs. Moved and Refused
        /// are totals for the log, while Trip and Left feed the status texts.
        /// </summary>
        private sealed class UnloadRun
        {
            internal int Index;
            internal int Moved;
            internal int Refused;
            internal int Trip;
            internal int Left;
            internal bool LegRunning;
            internal float WeightBefore;
            internal float StartedAt;
            internal Vector3 Site;
            internal readonly List<KeyValuePair<string, int>> Legs = new List<KeyValuePair<string, int>>();
            internal string IncidentId = "";
        }
    }
}
