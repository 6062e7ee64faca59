/*
 * Runs one companion's recovery to a health and stamina floor around a RecoveryFireSession, which
 * picks the stage and the next action while this class supplies its input and carries out its
 * decisions. The caller's RecoverTo or Poll, once a tick, reads vitals, threat, hazard and the
 * build and provisioning states, passes them to session.Update, and acts on the answer: ask the
 * survival side for a fire, plan a campfire, start a provisioning job, finish or fail. Drive, once
 * an action tick, moves the body: it reports a waiting status, ticks the provisioning job, or
 * drives the building system's rest-fire job, and writes the outcome back for the next Poll.
 * Estimate weighs the body's own regeneration time against the current plan's time. An outside
 * build guard, leased for twenty seconds, shapes where a campfire may go. Every run-ending path
 * goes through Stop or Cancel, which release the building job, the provisioning job and the
 * survival recovery.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // Drives one recovery episode for a companion: it rests by a fire in reach,
    // or plans and builds a campfire (provisioning wood, stone or a hammer first),
    // or stands by its own regeneration when that reaches the floor sooner.
    internal sealed class CompanionRecoveryFire
    {
        /// <summary>
        /// The companion that every reading and command goes through.
        /// </summary>
        private readonly CompanionHumanoid body;
        /// <summary>
        /// The session decides stages and actions; this class only feeds it input and carries out
        /// its decisions.
        /// </summary>
        private readonly RecoveryFireSession session = new RecoveryFireSession();
        /// <summary>
        /// The campfire job's state as last seen, passed to the session each tick; Running means
        /// the building system holds a rest-fire job that has to be cancelled when the episode
        /// stops waiting for it.
        /// </summary>
        private RecoveryBuildState buildState;
        /// <summary>
        /// The builder's verdict from BeginRestFire, reported to the session with the build state.
        /// </summary>
        private RecoveryBuildVerdict verdict;
        /// <summary>
        /// The builder's detail text, used only in log lines.
        /// </summary>
        private string buildText = "";
        /// <summary>
        /// The last reason text, returned by Reason and by Result on failure; Begin clears it.
        /// </summary>
        private string lastWhy = "";
        // The provisioning job, the plan it is built from, and its state,
        // kept apart from the build state.
        private readonly List<CampDanger> guardKeepOut = new List<CampDanger>(2);
        /// <summary>
        /// The running provisioning job, or null when there is none.
        /// </summary>
        private RecoveryProvisionJob? provision;
        /// <summary>
        /// The plan BeginRestFire handed back; StartProvision takes it and clears it, so it is
        /// started at most once.
        /// </summary>
        private CampfireProvisionPlan? pendingProvision;
        /// <summary>
        /// The job's state as passed to the session; it moves from NotAsked to Running, and then to
        /// Done or Refused.
        /// </summary>
        private RecoveryProvisionState provisionState;
        /// <summary>
        /// The job's own failure verdict; Poll reports it in place of the build verdict once
        /// provisioning is refused.
        /// </summary>
        private RecoveryBuildVerdict provisionVerdict;
        /// <summary>
        /// The last logged detail and when it was logged. The negative infinity start lets the
        /// first detail pass the ten-second throttle at once.
        /// </summary>
        private string lastProvisionDetail = "";
        private double lastProvisionLogAt = double.NegativeInfinity;
        /// <summary>
        /// The body's command stamp when the episode began. A different stamp in Poll means another
        /// command took over, unless the provisioning job issued it.
        /// </summary>
        private long commandStamp;
        // The caller's calls have stopped: a recovery nobody is calling
        // would otherwise hold the body for good.
        private double lastPoll;
        private const double AbandonedSeconds = 20;
        /// <summary>
        /// Keeps the campfire-built line to once per episode and marks the resting log line as
        /// resting by a campfire the body built.
        /// </summary>
        private bool builtNoted;
        /// <summary>
        /// Floors kept as fractions of the maximum (logged times 100 as percent), so AskFire can
        /// arm the survival side again later.
        /// </summary>
        private float floorHealth;
        private float floorStamina;
        // The provisioning trip's planned seconds, added to the campfire road.
        private double provisionTotal;
        // When the body entered its current stage.
        private RecoveryFireStage trackedStage;
        /// <summary>
        /// Reset by Poll whenever the session's stage changes; PlanRoad subtracts it to know how
        /// long Building or Provisioning has run.
        /// </summary>
        private double stageSince;
        // The build guard's lease -- see SetBuildGuard.
        private Vector3 guardSite;
        private bool guardHasSite;
        /// <summary>
        /// When set and live, Estimate does not weigh the campfire against natural regeneration, so
        /// the fire is made even where the body would heal sooner.
        /// </summary>
        private bool guardBuildFirst;
        private double guardUntil;
        private const double GuardLeaseSeconds = 20;
        /// <summary>
        /// A shifted search anchor is used only when it lies within this many metres of the body.
        /// </summary>
        private const float AnchorMoveReach = 70;
        /// <summary>
        /// Roads are logged at most once per episode; ResetRoads clears the flag in Begin.
        /// </summary>
        private bool roadsNoted;
        /// <summary>
        /// The guard's site is used as the search anchor only when the body is within this distance
        /// of it.
        /// </summary>
        private const float SiteHintReach = 30;
        /// <summary>
        /// Boss altars farther than this, on the flat, are not turned into keep-out discs.
        /// </summary>
        private const float AltarScanRadius = 120;
        /// <summary>
        /// Passed to AnchorOutside along with the discs.
        /// </summary>
        private const float AnchorMargin = 4;

        /// <summary>
        /// Nothing but the body is set here; an episode starts only through Begin or RecoverTo.
        /// </summary>
        internal CompanionRecoveryFire(CompanionHumanoid body)
        {
            this.body = body;
        }

        // The keep-out disc a new fire must stay out of, the site granted for it,
        // and whether to build first, held for GuardLeaseSeconds.
        internal void SetBuildGuard(Vector3 keepOutCentre, float keepOutRadius, bool hasKeepOut,
            Vector3 site, bool hasSite, bool buildFirst)
        {
            // Cleared first, so a new guard replaces the old disc instead of adding to it.
            guardKeepOut.Clear();
            // A zero, negative or NaN radius leaves the guard without a disc, so BuildKeepOut
            // falls back to its altar scan.
            if (hasKeepOut && keepOutRadius > 0 && !float.IsNaN(keepOutRadius))
                guardKeepOut.Add(new CampDanger(keepOutCentre.x, keepOutCentre.z, keepOutRadius));
            guardSite = site;
            guardHasSite = hasSite;
            guardBuildFirst = buildFirst;
            // The lease runs from now; a guard set at 100 s is live until 120 s unless it is set
            // again or cleared.
            guardUntil = Time.timeAsDouble + GuardLeaseSeconds;
        }

        // Lifts the guard at once.
        internal void ClearBuildGuard()
        {
            guardKeepOut.Clear();
            guardHasSite = guardBuildFirst = false;
            // A zero expiry ends the lease at once, because GuardLive compares with a strict
            // greater-than.
            guardUntil = 0;
        }

        /// <summary>
        /// Strictly greater: the lease is over at the instant guardUntil is reached.
        /// </summary>
        private bool GuardLive => guardUntil > Time.timeAsDouble;

        // The site the live guard granted, if any.
        internal bool TryGuardSite(out Vector3 site)
        {
            // The out value is always written, but it is meaningful only when the method returns
            // true.
            site = guardSite;
            return GuardLive && guardHasSite;
        }

        // The discs a new fire must stay out of: a live guard's discs,
        // or -- with none -- any boss altar near.
        private List<CampDanger> BuildKeepOut(out Vector3 anchor)
        {
            // The site search starts from the body unless a nearby guard site replaces it.
            anchor = body.transform.position;
            var keepOut = new List<CampDanger>(2);
            if (GuardLive)
            {
                // The guard's discs are copied, so the returned list belongs to the caller.
                keepOut.AddRange(guardKeepOut);
                // Only a site near this body is used as its anchor.
                if (guardHasSite && Vector3.Distance(anchor, guardSite) <= SiteHintReach)
                    anchor = guardSite;
            }
            // The altar scan runs only when the live guard gave no disc, or when no guard is live;
            // a guard with a site but no disc still scans.
            if (keepOut.Count == 0)
            {
                try
                {
                    // FindObjectsByType searches the whole loaded scene on each call; this runs
                    // only when a build is planned.
                    foreach (var bowl in UnityEngine.Object.FindObjectsByType<OfferingBowl>(
                        FindObjectsSortMode.None))
                    {
                        // Bowls without a boss prefab are not counted as altars.
                        if (bowl == null || bowl.m_bossPrefab == null)
                            continue;
                        var p = bowl.transform.position;
                        float dx = p.x - anchor.x, dz = p.z - anchor.z;
                        // Squared distances avoid a square root: 120 squared is 14400, so an altar
                        // 100 m away (10000) is kept and one 130 m away (16900) is skipped.
                        if (dx * dx + dz * dz > AltarScanRadius * AltarScanRadius)
                            continue;
                        // Each altar in range adds a disc of radius 40 centred on it in the
                        // horizontal plane.
                        keepOut.Add(new CampDanger(p.x, p.z, 40f));
                    }
                }
                catch (Exception ex)
                {
                    // A failed scan is logged, and planning goes on with whatever discs were
                    // collected before the failure.
                    CompanionDiagnostics.Record(body, "recovery-fire", "altar scan " + ex.GetType().Name + ": "
                        + ex.Message);
                }
            }
            // When AnchorOutside yields a point, it replaces the anchor only if it is within
            // AnchorMoveReach of the body; the height stays that of the previous anchor.
            if (keepOut.Count > 0 && CampfireKeepOut.AnchorOutside(anchor.x, anchor.z, keepOut,
                AnchorMargin, out float ax, out float az))
            {
                var moved = new Vector3(ax, anchor.y, az);
                if (Vector3.Distance(moved, body.transform.position) <= AnchorMoveReach)
                    anchor = moved;
            }
            return keepOut;
        }

        internal bool Active => session.Active;
        internal bool Holds => session.Holds;
        internal RecoveryFireStage Stage => session.Stage;
        internal RecoveryFireWhy Why => session.Why;
        /// <summary>
        /// The last reason text kept by this class, not the session's own reason.
        /// </summary>
        internal string Reason => lastWhy;

        /// <summary>
        /// Checks the body, ends any running episode, stores the floors and resets every
        /// per-episode field. It returns false with a refusal text when the body is not ready or no
        /// floor is set.
        /// </summary>
        internal bool Begin(float healthFloor, float staminaFloor, bool fireFound, out string refusal)
        {
            refusal = "";
            if (body == null || body.IsDead() || body.Survival == null)
            {
                refusal = "the body is not ready";
                return false;
            }
            // A running episode is restarted: its build and provisioning are dropped first.
            if (session.Active)
            {
                // The session is cancelled before its build and provisioning jobs are released.
                session.Cancel();
                if (buildState == RecoveryBuildState.Running)
                    body.GetComponent<CompanionBuilding>()?.CancelRestFireIfOurs("the recovery was restarted");
                DropProvision("the recovery was restarted");
            }
            floorHealth = healthFloor;
            floorStamina = staminaFloor;
            var floor = new RecoveryFloor(healthFloor, staminaFloor);
            // A floor that is not set refuses the start, even though an episode that was running
            // has already been cancelled above.
            if (!floor.IsSet)
            {
                refusal = "no vitals floor was asked for";
                return false;
            }
            session.Begin(floor, Time.timeAsDouble, fireFound);
            lastPoll = Time.timeAsDouble;
            buildState = RecoveryBuildState.NotAsked;
            verdict = RecoveryBuildVerdict.None;
            buildText = "";
            lastWhy = "";
            builtNoted = false;
            // Clears any job object left over from an earlier episode; it does nothing when there
            // is none.
            DropProvision("a new recovery began");
            pendingProvision = null;
            provisionState = RecoveryProvisionState.NotAsked;
            provisionVerdict = RecoveryBuildVerdict.None;
            // The stamp is taken after the drops above, so a stamp moved by a cancelled job does
            // not look like a new command.
            commandStamp = body.CampaignCommandStamp;
            provisionTotal = 0;
            trackedStage = session.Stage;
            stageSince = Time.timeAsDouble;
            ResetRoads();
            // The survival floor is armed only when a fire is already known; otherwise AskFire
            // arms it when the session asks for a fire.
            if (fireFound)
                body.Survival.SetRecoveryFloor(floor.Health, floor.Stamina);
            // Floors and current vitals are logged as whole percents, for example 0.35 as 35%.
            CompanionDiagnostics.Record(body, "recovery-fire", "begin: floor health "
                + (floor.Health * 100).ToString("0", CultureInfo.InvariantCulture) + "% stamina "
                + (floor.Stamina * 100).ToString("0", CultureInfo.InvariantCulture) + "%; now "
                + (HealthRatio * 100).ToString("0", CultureInfo.InvariantCulture) + "% / "
                + (StaminaRatio * 100).ToString("0", CultureInfo.InvariantCulture)
                + "%; fire in view " + fireFound
                + RegenNote());
            return true;
        }

        // The resting and rested status effects' regeneration multipliers, for the log.
        private static string RegenNote()
        {
            try
            {
                var db = ObjectDB.instance;
                // The local function runs only after db has been checked for null below.
                string Of(int hash, string name)
                {
                    // An effect that is missing or not an SE_Stats adds nothing to the note.
                    if (!(db.GetStatusEffect(hash) is SE_Stats se))
                        return "";
                    return "; " + name + " health regen x"
                        + se.m_healthRegenMultiplier.ToString("0.##", CultureInfo.InvariantCulture)
                        + ", stamina regen x"
                        + se.m_staminaRegenMultiplier.ToString("0.##", CultureInfo.InvariantCulture);
                }
                if (db == null)
                    return "";
                return Of(SEMan.s_statusEffectResting, "Resting")
                    + Of(SEMan.s_statusEffectRested, "Rested");
            }
            catch (Exception)
            {
                return "";
            }
        }

        // The action call, once a tick while it lasts: begins if needed, and steps the episode.
        internal RecoveryFirePoll RecoverTo(float healthFloor, float staminaFloor, out string reason)
        {
            reason = "";
            if (!session.Active)
            {
                var survival = body.Survival;
                if (survival == null)
                {
                    reason = "the body is not ready";
                    return RecoveryFirePoll.Failed;
                }
                // The survival side is asked for a fire before Begin, so Begin knows whether to
                // arm the floor now.
                bool fire = survival.TryGetRecoveryDestination(out _, out string why);
                if (!Begin(healthFloor, staminaFloor, fire, out reason))
                {
                    // On a refused start the survival side's recovery is cancelled, so nothing
                    // stays armed without an episode.
                    survival.CancelRecovery();
                    return RecoveryFirePoll.Failed;
                }
                // With no fire found, the survival side's reason is kept for Result to report.
                if (!fire)
                    lastWhy = why;
            }
            return Poll(out reason);
        }

        /// <summary>
        /// NaN when the maximum is not positive; otherwise a fraction, for example 30 of 120 health
        /// gives 0.25.
        /// </summary>
        private float HealthRatio =>
            body.GetMaxHealth() > 0 ? body.GetHealth() / body.GetMaxHealth() : float.NaN;

        private float StaminaRatio =>
            body.GetMaxStamina() > 0 ? body.Stamina / body.GetMaxStamina() : float.NaN;

        // Arms the rest and asks for a fire; where none is found, the floor is
        // disarmed again and the reason kept.
        private bool AskFire()
        {
            // Arms the floor first so the lookup sees it, and disarms it with zeros when no fire
            // is found, leaving nothing armed.
            var survival = body.Survival;
            survival.SetRecoveryFloor(floorHealth, floorStamina);
            bool found = survival.TryGetRecoveryDestination(out _, out string why);
            if (!found)
            {
                survival.SetRecoveryFloor(0, 0);
                lastWhy = why;
            }
            return found;
        }

        private void ResetRoads()
        {
            roadsNoted = false;
        }

        // The campfire, planned outside every keep-out disc.
        private void PlanBuild()
        {
            // Asks the building system for a rest fire outside the keep-out discs, recording its
            // state, verdict, text and any provisioning plan.
            var building = body.GetComponent<CompanionBuilding>();
            // Cleared first, so a plan from an earlier call can never be started by mistake.
            pendingProvision = null;
            if (building == null)
            {
                buildState = RecoveryBuildState.Refused;
                verdict = RecoveryBuildVerdict.Unsupported;
                buildText = "no builder";
                return;
            }
            // The anchor BuildKeepOut returns is where the building system searches for a site.
            var keepOut = BuildKeepOut(out var site);
            if (keepOut.Count > 0)
            {
                CompanionDiagnostics.Record(body, "recovery-fire", "campfire keeps out of " + keepOut.Count
                    + " disc(s), the first " + keepOut[0].Radius.ToString("0", CultureInfo.InvariantCulture)
                    + " m round (" + keepOut[0].X.ToString("0", CultureInfo.InvariantCulture) + ", "
                    + keepOut[0].Z.ToString("0", CultureInfo.InvariantCulture) + "); site search from ("
                    + site.x.ToString("0", CultureInfo.InvariantCulture) + ", "
                    + site.z.ToString("0", CultureInfo.InvariantCulture) + ")"
                    + (guardBuildFirst && GuardLive ? "; made even where the body heals sooner" : ""));
            }
            buildState = building.BeginRestFire(site, out verdict, out buildText, true,
                out pendingProvision, keepOut);
            // A Provisioning answer without a plan becomes a refusal, so the session is never told
            // to provision with nothing to fetch.
            if (buildState == RecoveryBuildState.Provisioning && pendingProvision == null)
            {
                buildState = RecoveryBuildState.Refused;
                buildText = "no provisioning plan";
            }
            // The trip time counts only while provisioning; otherwise it is zero and the campfire
            // road adds no trip.
            provisionTotal = buildState == RecoveryBuildState.Provisioning && pendingProvision != null
                ? pendingProvision.TripSeconds : 0;
        }

        // The provisioning the build plan asked for: fetched first,
        // the building begun when it is done.
        private void StartProvision()
        {
            // The plan is taken and cleared together, so each plan starts at most one job.
            var plan = pendingProvision;
            pendingProvision = null;
            if (plan == null)
            {
                provisionState = RecoveryProvisionState.Refused;
                provisionVerdict = RecoveryBuildVerdict.None;
                buildText = "no provisioning plan";
                return;
            }
            // The job starts from the body's current position.
            provision = new RecoveryProvisionJob(body, plan, body.transform.position);
            provisionState = RecoveryProvisionState.Running;
            provisionVerdict = RecoveryBuildVerdict.None;
            // The survival recovery is cancelled for the length of the trip; AskFire arms the
            // floor again when a fire is sought.
            body.Survival?.CancelRecovery();
            CompanionDiagnostics.Record(body, "recovery-fire",
                "provisioning begins: " + plan);
        }

        // Cancels a live job the episode no longer waits for, adopting the
        // command stamp the job's own cancel may have moved.
        private void DropProvision(string why)
        {
            // Cancels a running job and adopts any stamp it owns; a job that is done or refused is
            // only forgotten.
            if (provision == null)
                return;
            if (provisionState == RecoveryProvisionState.Running)
            {
                provision.Cancel(why);
                long after = body.CampaignCommandStamp;
                // Without this adoption, the next Poll would see the stamp moved by the job's
                // cancel and end the episode as replaced.
                if (after != commandStamp && provision.OwnsCommand(after))
                    commandStamp = after;
            }
            provision = null;
            provisionState = RecoveryProvisionState.NotAsked;
        }

        // Each caller tick.
        internal RecoveryFirePoll Poll(out string reason)
        {
            reason = "";
            // With no active episode it reports how the last one ended.
            if (!session.Active)
                return Result(out reason);
            lastPoll = Time.timeAsDouble;
            var survival = body.Survival;
            if (body.IsDead() || survival == null)
                return Stop(RecoveryFireStage.Failed, "the body is not ready", out reason);
            // A stamp that differs from the one recorded means another command was issued since.
            long command = body.CampaignCommandStamp;
            if (command != commandStamp)
            {
                // The provisioning job issues commands of its own:
                // those are followed rather than ending the episode.
                if (
                    session.Stage == RecoveryFireStage.Provisioning &&
                    provision != null &&
                    provision.OwnsCommand(command))
                    commandStamp = command;
                else
                {
                    session.Cancel();
                    return Stop(RecoveryFireStage.Failed, "a new command replaced the recovery", out reason);
                }
            }
            // The input is built fresh each tick from the body's current vitals and from this
            // class's view of the build and provisioning jobs.
            var input = new RecoveryFireInput
            {
                Now = Time.timeAsDouble,
                Health = HealthRatio,
                Stamina = StaminaRatio,
                Threat = survival.Threatened,
                Hazard = survival.Environment.Hazard,
                BuildState = buildState,
                Verdict = verdict,
                Released = session.Stage == RecoveryFireStage.Resting && !survival.RecoveryInProgress,
                ProvisionState = provisionState,
            };
            // The provisioning's own shortage is the verdict a refused
            // provisioning is reported with.
            if (provisionState == RecoveryProvisionState.Refused)
                input.Verdict = provisionVerdict;
            // Up to four decisions per tick: asking for a fire or planning a build
            // is answered at once; anything else ends the tick.
            for (int i = 0; i < 4; i++)
            {
                var beforeStage = session.Stage;
                bool byChoiceBefore = session.ByChoice;
                // Re-estimated on each pass, because FireAsked, FireFound and the build state can
                // change between passes.
                Estimate(ref input);
                var d = session.Update(in input);
                // The fire answer is valid only for the pass right after AskFire, so it is cleared
                // once the session has seen it.
                input.FireAsked = false;
                input.FireFound = false;
                // Stage changes are timed here, so PlanRoad measures time spent in the new stage
                // from this tick.
                if (session.Stage != trackedStage)
                {
                    trackedStage = session.Stage;
                    stageSince = Time.timeAsDouble;
                }
                // A campfire job still running after the session left Building and Seeking is
                // cancelled and marked Refused, so the building system does not keep working for
                // nothing.
                if (session.Stage != RecoveryFireStage.Building && session.Stage != RecoveryFireStage.Seeking
                    && buildState == RecoveryBuildState.Running)
                {
                    body.GetComponent<CompanionBuilding>()?.CancelRestFireIfOurs(
                        "the recovery no longer waits for the campfire");
                    buildState = RecoveryBuildState.Refused;
                }
                // On entering a by-choice stand the roads are logged once, and while it lasts any
                // running survival recovery is cancelled, so the body stands still.
                if (session.ByChoice)
                {
                    if (!byChoiceBefore)
                        NoteNatural(input);
                    if (survival.RecoveryInProgress)
                        survival.CancelRecovery();
                }
                if (beforeStage != RecoveryFireStage.Resting && session.Stage == RecoveryFireStage.Resting)
                {
                    CompanionDiagnostics.Record(body, "recovery-fire", "resting by a fire"
                        + (builtNoted ? " (the campfire the NPC built itself)" : "") + ": health "
                        + (HealthRatio * 100).ToString("0", CultureInfo.InvariantCulture) + "% stamina "
                        + (StaminaRatio * 100).ToString("0", CultureInfo.InvariantCulture) + "%");
                }
                // When provisioning ends for any reason the job is dropped, and the input is reset
                // so later passes this tick do not see a stale job.
                if (beforeStage == RecoveryFireStage.Provisioning
                    && session.Stage != RecoveryFireStage.Provisioning)
                {
                    CompanionDiagnostics.Record(body, "recovery-fire", "provisioning ended: "
                        + session.Stage + (session.Why != RecoveryFireWhy.None ? " " + session.Why : "")
                        + (provisionState == RecoveryProvisionState.Done
                            ? " (the pack holds what was fetched)"
                            : provision != null && provision.Failure.Length > 0
                                ? " (" + provision.Failure + ")" : ""));
                    DropProvision("the recovery no longer waits for the provisioning");
                    input.ProvisionState = RecoveryProvisionState.NotAsked;
                }
                switch (d.Action)
                {
                    case RecoveryFireAction.AskFire:
                        input.FireAsked = true;
                        input.FireFound = AskFire();
                        // The fire answer is fed to the session on the next pass of the same tick.
                        continue;
                    case RecoveryFireAction.PlanBuild:
                        PlanBuild();
                        // The new build state and verdict go straight into the input for the next
                        // pass.
                        input.BuildState = buildState;
                        input.Verdict = verdict;
                        CompanionDiagnostics.Record(body, "recovery-fire", "no fire in reach: campfire "
                            + buildState + " " + verdict + (buildText.Length > 0 ? " (" + buildText + ")" : ""));
                        continue;
                    case RecoveryFireAction.DriveProvision:
                        // A job is started only once per episode; a done or refused job is not
                        // started again here.
                        if (provision == null && provisionState == RecoveryProvisionState.NotAsked)
                            StartProvision();
                        input.ProvisionState = provisionState;
                        break;
                    case RecoveryFireAction.Finish:
                        CompanionDiagnostics.Record(body, "recovery-fire", "the floor was reached: health "
                            + (HealthRatio * 100).ToString("0", CultureInfo.InvariantCulture) + "% stamina "
                            + (StaminaRatio * 100).ToString("0", CultureInfo.InvariantCulture) + "%");
                        // The survival recovery is cancelled, and Result then reports from the
                        // session's stage.
                        survival.CancelRecovery();
                        return Result(out reason);
                    case RecoveryFireAction.Fail:
                        // Stop releases everything the episode held and reports failure unless the
                        // stage is Done.
                        return Stop(session.Stage, WhyText(session.Why), out reason);
                }
                // Every action other than AskFire and PlanBuild ends the passes for this tick.
                break;
            }
            // A waiting session's reason is kept, so Reason and a later Result can report it.
            if (session.Stage == RecoveryFireStage.Waiting && session.Why != RecoveryFireWhy.None)
                lastWhy = WhyText(session.Why);
            return Result(out reason);
        }

        /// <summary>
        /// Done gives an empty reason, Failed and Idle give lastWhy or a fallback, and any other
        /// stage reports Running with an empty reason.
        /// </summary>
        private RecoveryFirePoll Result(out string reason)
        {
            reason = lastWhy;
            if (session.Stage == RecoveryFireStage.Done)
            {
                reason = "";
                return RecoveryFirePoll.Done;
            }
            if (session.Stage == RecoveryFireStage.Failed
                || session.Stage == RecoveryFireStage.Idle)
            {
                if (reason.Length == 0)
                    reason = session.Stage == RecoveryFireStage.Idle
                        ? "no recovery episode" : WhyText(session.Why);
                return RecoveryFirePoll.Failed;
            }
            reason = "";
            return RecoveryFirePoll.Running;
        }

        // A run-ending outcome: the session ends and everything it held is released.
        private RecoveryFirePoll Stop(RecoveryFireStage stage, string why, out string reason)
        {
            // The reason is kept before the release, so Reason still reports it after the session
            // is gone.
            lastWhy = why;
            reason = why;
            if (session.Active)
                session.Cancel();
            Release(why);
            // Callers pass Failed or the session's current stage; only Done maps to a Done poll.
            return stage == RecoveryFireStage.Done ? RecoveryFirePoll.Done : RecoveryFirePoll.Failed;
        }

        // The body and the building system handed back whatever still held them.
        private void Release(string why)
        {
            // A running campfire job is cancelled only through CancelRestFireIfOurs, so a fire job
            // the building system holds for someone else is left alone.
            if (buildState == RecoveryBuildState.Running)
                body.GetComponent<CompanionBuilding>()?.CancelRestFireIfOurs(why);
            buildState = RecoveryBuildState.NotAsked;
            DropProvision(why);
            pendingProvision = null;
            // Last, the survival side drops any recovery it is still running.
            body.Survival?.CancelRecovery();
        }

        // A cancelled action leaves the body where it stands.
        internal void Cancel(string why)
        {
            // Does nothing without an active episode, so a repeated cancel keeps the first reason.
            if (!session.Active)
                return;
            session.Cancel();
            lastWhy = why;
            Release(why);
        }

        // A second action cancelled the first: the episode ends with it.
        // Exception: while provisioning, the body's own attack with no threat,
        // hazard, swimming or freezing does not end it.
        internal void Interrupt(string why)
        {
            // Any failure while reading the body falls through to Cancel below.
            try
            {
                var survival = body.Survival;
                // All the conditions must hold to keep the episode: provisioning, a living body,
                // an attack underway, no threat, and no hazard, swimming or freezing.
                if (session.Stage == RecoveryFireStage.Provisioning
                    && survival != null && !body.IsDead()
                    && body.InAttack() && !survival.Threatened
                    && !(survival.Environment.Hazard || body.IsSwimming()
                        || body.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing)))
                    return;
            }
            catch (Exception)
            {
                // Ending the recovery is the safe side on any failure.
            }
            Cancel(why);
        }

        private static string WhyText(RecoveryFireWhy why)
        {
            switch (why)
            {
                case RecoveryFireWhy.FloorReached: return "the floor was reached";
                case RecoveryFireWhy.Cancelled: return "the recovery was cancelled";
                case RecoveryFireWhy.ThreatNear: return "a threat is near";
                case RecoveryFireWhy.Hazard: return "the place is unsafe";
                case RecoveryFireWhy.Timeout: return "the recovery took too long";
                case RecoveryFireWhy.Stalled: return "health and strength no longer rise (no fire to rest by and no healing food)";
                case RecoveryFireWhy.Released: return "the rest was interrupted again and again";
                case RecoveryFireWhy.NoRight: return "no fire near and the right to build is not granted";
                case RecoveryFireWhy.NoHammer: return "no fire near and no hammer";
                case RecoveryFireWhy.NoMaterials: return "no fire near and not enough materials for a campfire";
                case RecoveryFireWhy.NoSite: return "no fire near and no site for a campfire";
                case RecoveryFireWhy.Weather: return "no fire near and rain would put a campfire out";
                case RecoveryFireWhy.Dangerous: return "no fire near and a known danger is near";
                case RecoveryFireWhy.BuildFailed: return "the campfire could not be built";
                case RecoveryFireWhy.NewFireUnusable: return "the new campfire does not burn";
                case RecoveryFireWhy.ProvisionFailed:
                    return "no fire near and the wood, stone or hammer for a campfire could not be got";
                case RecoveryFireWhy.NaturalFaster:
                    return "the body regenerates to the floor sooner than any fire could help";
                // Reasons without a text of their own, None among them, get this generic text.
                default: return "no fire near and none can be made";
            }
        }

        // A status text, localized with the built-in texts as fallbacks.
        private static string Say(string key, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture,
                CompanionLocalization.Text(key, RecoveryFireTexts.Text(key, true),
                    RecoveryFireTexts.Text(key, false)), args);
        }

        // One tick of the provisioning job.
        private bool DriveProvision(float dt, out bool move, out Vector3 destination, out string status)
        {
            move = false;
            destination = body.transform.position;
            status = "";
            if (provision == null || provisionState != RecoveryProvisionState.Running)
                return false;
            var step = provision.Tick(dt);
            switch (step)
            {
                case ProvisionStep.Done:
                    provisionState = RecoveryProvisionState.Done;
                    CompanionDiagnostics.Record(body, "recovery-fire",
                        "provisioning job done: the pack holds " + PackLine());
                    return false;
                case ProvisionStep.Blocked:
                    provisionState = RecoveryProvisionState.Refused;
                    // The job's own verdict is kept, so Poll reports the actual shortage instead
                    // of the build verdict.
                    provisionVerdict = provision.FailureVerdict;
                    CompanionDiagnostics.Record(body, "recovery-fire", "provisioning job stopped: " + provision.Failure);
                    return false;
                case ProvisionStep.Walking:
                    move = true;
                    destination = provision.Destination;
                    status = Say("recfire.provision") + (provision.Detail.Length > 0 ? "; " + provision.Detail : "");
                    return true;
                default:
                    // Any other step keeps the body still, and only its working detail is logged,
                    // with a throttle.
                    NoteProvisionProgress(provision.Detail);
                    return false;
            }
        }

        // Each change of the working detail, at most one every ten seconds.
        private void NoteProvisionProgress(string detail)
        {
            // An empty or unchanged detail is never logged; a new detail three seconds after the
            // last line waits until ten seconds have passed.
            if (detail.Length == 0 || detail == lastProvisionDetail
                || Time.timeAsDouble - lastProvisionLogAt < 10)
                return;
            lastProvisionDetail = detail;
            lastProvisionLogAt = Time.timeAsDouble;
            CompanionDiagnostics.Record(body, "recovery-fire", "provisioning: " + detail);
        }

        private string PackLine()
        {
            // A missing key leaves its count at zero, since TryGetValue writes the default value.
            var counts = RecoveryProvisionJob.PackCounts(body);
            counts.TryGetValue("Wood", out int wood);
            counts.TryGetValue("Stone", out int stone);
            counts.TryGetValue("Hammer", out int hammer);
            return "Wood " + wood + ", Stone " + stone + ", Hammer " + hammer;
        }

        // Each action tick: the body waits, provisions, or builds the campfire.
        internal bool Drive(float dt, out bool move, out Vector3 destination, out string status)
        {
            move = false;
            destination = body.transform.position;
            status = "";
            // Only an active episode whose session still holds the body is driven.
            if (!session.Active || !session.Holds)
                return false;
            // The caller stopped polling: hand the episode back.
            if (Time.timeAsDouble - lastPoll > AbandonedSeconds)
            {
                Cancel("the caller stopped polling the recovery");
                return false;
            }
            if (session.Stage == RecoveryFireStage.Waiting)
            {
                // A by-choice wait has its own status text; any other wait is shown with its
                // reason.
                status = session.ByChoice
                    ? Say(RecoveryFireTexts.StatusKey(session.Stage, session.Why))
                    : Say("recfire.wait", Say(RecoveryFireTexts.WhyKey(session.Why)));
                return true;
            }
            if (session.Stage == RecoveryFireStage.Provisioning)
                return DriveProvision(dt, out move, out destination, out status);
            // Every other held stage drives the building system's rest-fire job.
            var building = body.GetComponent<CompanionBuilding>();
            if (building == null)
            {
                // A missing builder is marked Refused, so the next Poll can tell the session.
                buildState = RecoveryBuildState.Refused;
                return false;
            }
            var build = building.DriveRestFire(dt, out move, out destination, out var buildStatus);
            switch (build)
            {
                case FieldShelterStep.Working:
                    // Marked Running, so Poll and Release know there is a job to cancel.
                    buildState = RecoveryBuildState.Running;
                    status = Say("recfire.build") + (buildStatus.Length > 0 ? "; " + buildStatus : "");
                    return true;
                case FieldShelterStep.Done:
                    // Built is passed to the next Poll, where the session can look for the new
                    // fire as a rest anchor.
                    buildState = RecoveryBuildState.Built;
                    move = false;
                    if (!builtNoted)
                    {
                        builtNoted = true;
                        CompanionDiagnostics.Record(body, "recovery-fire",
                            "campfire built: the fire pit stands, the episode looks for it as a rest anchor");
                    }
                    return false;
                default:
                    // Any other step ends the campfire job as refused.
                    buildState = RecoveryBuildState.Refused;
                    move = false;
                    CompanionDiagnostics.Record(body, "recovery-fire", "campfire job ended: " + buildStatus);
                    return false;
            }
        }

        // The flat distance to the rest fire, or NaN without one.
        private double FireMetres()
        {
            var survival = body.Survival;
            if (survival == null || !survival.TryRestFirePosition(out var fire))
                return double.NaN;
            var b = body.transform.position;
            double dx = fire.x - b.x, dz = fire.z - b.z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        private bool TryVitals(out Altarex.Valheim.LivingCompanion.Core.RecoveryVitals v)
        {
            v = default;
            var survival = body.Survival;
            if (survival == null)
                return false;
            float maxHealth = body.GetMaxHealth(), maxStamina = body.GetMaxStamina();
            // Written with negation, so a NaN maximum is refused as well as zero.
            if (!(maxHealth > 0) || !(maxStamina > 0))
                return false;
            // Above the carry limit the estimate counts no stamina regeneration at all.
            bool noStamina = body.GetInventory().GetTotalWeight() > body.MaxCarryWeight();
            v = new Altarex.Valheim.LivingCompanion.Core.RecoveryVitals
            {
                Health = body.GetHealth(),
                MaxHealth = maxHealth,
                Stamina = body.Stamina,
                MaxStamina = maxStamina,
                HealthFloor = floorHealth,
                StaminaFloor = floorStamina,
                FoodRegenPerTick = survival.FoodRegenPerTick,
                StaminaRegenRate = noStamina ? 0f : Game.m_staminaRegenRate,
            };
            return true;
        }

        private bool TryRegen(out Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.Regen regen)
        {
            regen = default;
            var db = ObjectDB.instance;
            if (db == null)
                return false;
            var se = body.GetSEMan();
            // Already resting: no estimate is made.
            if (se.HaveStatusEffect(SEMan.s_statusEffectResting))
                return false;
            // The body's current regen multipliers, and those resting would give.
            if (!(db.GetStatusEffect(SEMan.s_statusEffectResting) is SE_Stats resting))
                return false;
            float healthMulti = 1f, staminaMulti = 1f;
            // Both multipliers start at 1 and take the body's current effects, so they are the
            // regeneration the body has now.
            se.ModifyHealthRegen(ref healthMulti);
            se.ModifyStaminaRegen(ref staminaMulti);
            regen = Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.Regen.With(healthMulti, staminaMulti,
                resting.m_healthRegenMultiplier, resting.m_staminaRegenMultiplier);
            return true;
        }

        // The current stage's road: Seeking the fire road or the campfire road,
        // Resting the fire road, Building the campfire road with what is left
        // of the 40 s build lead, Provisioning the remaining trip (at least 10 s)
        // and the build behind it.
        private double PlanRoad(in RecoveryFireInput input, in Altarex.Valheim.LivingCompanion.Core.RecoveryVitals v,
            in Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.Regen regen)
        {
            // Clamped at zero, so a stage clock that has not advanced cannot add time.
            double timeSpent = Math.Max(0, Time.timeAsDouble - stageSince);
            switch (session.Stage)
            {
                case RecoveryFireStage.Seeking:
                    // In Seeking, a fire found on this pass gives the fire road; otherwise the
                    // campfire road, with the trip counted only when provisioning was planned.
                    return input.FireAsked && input.FireFound
                        ? Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.FireRoad(in v, FireMetres(), in regen)
                        : Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.CampfireRoad(in v,
                            input.BuildState == RecoveryBuildState.Provisioning
                                ? provisionTotal : 0, 40.0, in regen);
                case RecoveryFireStage.Resting:
                    return Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.FireRoad(in v, FireMetres(), in regen);
                case RecoveryFireStage.Building:
                    return Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.CampfireRoad(
                        in v, 0, Math.Max(0.0, 40.0 - timeSpent), in regen);
                case RecoveryFireStage.Provisioning:
                    return Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.CampfireRoad(in v,
                        Math.Max(10.0, provisionTotal - timeSpent),
                        40.0, in regen);
            }
            // Any other stage is estimated only right after a fire was found; otherwise NaN leaves
            // the input unestimated.
            return input.FireAsked && input.FireFound
                ? Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.FireRoad(in v, FireMetres(), in regen)
                : double.NaN;
        }

        // The natural road and the plan's road, from the body's own vitals and
        // regen numbers; left unestimated where either cannot be read.
        private void Estimate(ref RecoveryFireInput input)
        {
            // Reset on every pass, so an estimate from an earlier pass is never reused.
            input.Estimated = false;
            try
            {
                // A live build-first guard is not weighed against the natural road
                // while the campfire is sought, provisioned or built.
                if (guardBuildFirst && GuardLive && (!input.FireAsked || !input.FireFound) &&
                    (
                        session.Stage == RecoveryFireStage.Seeking ||
                        session.Stage == RecoveryFireStage.Provisioning ||
                        session.Stage == RecoveryFireStage.Building
                    ))
                    return;
                if (!TryVitals(out var v) || !TryRegen(out var regen))
                    return;
                double natural = Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.NaturalRoad(in v, in regen);
                double chosen = PlanRoad(in input, in v, in regen);
                // An infinite road is still passed on; only NaN leaves the input unestimated.
                if (double.IsNaN(natural) || double.IsNaN(chosen))
                    return;
                input.Estimated = true;
                input.NaturalSeconds = natural;
                input.PlanSeconds = chosen;
                // Only the first successful estimate of an episode is logged.
                if (!roadsNoted)
                    NoteRoads(in v, in regen, natural, "first look");
            }
            catch (Exception)
            {
                // A failed estimate leaves the input unestimated.
            }
        }

        /// <summary>
        /// Formats seconds for the log: NaN as n/a, positive infinity as never, anything else
        /// rounded to whole seconds.
        /// </summary>
        private static string Sec(double seconds)
        {
            if (double.IsNaN(seconds))
                return "n/a";
            if (double.IsPositiveInfinity(seconds))
                return "never";
            return seconds.ToString("0", CultureInfo.InvariantCulture) + " s";
        }

        // Logs the natural, fire and campfire roads and which is quickest.
        private void NoteRoads(in Altarex.Valheim.LivingCompanion.Core.RecoveryVitals v,
            in Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.Regen regen, double natural, string when)
        {
            // Marked first, so the roads are logged at most once per episode even if a later step
            // throws.
            roadsNoted = true;
            double fireMetres = FireMetres();
            var roads = new Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.Roads
            {
                Natural = natural,
                Fire = double.IsNaN(fireMetres) ? double.NaN
                    : Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.FireRoad(in v, fireMetres, in regen),
                Campfire = Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.CampfireRoad(
                    in v, provisionTotal, 40.0, in regen),
            };
            CompanionDiagnostics.Record(body, "recovery-fire", "roads (" + when + "): natural "
                + Sec(roads.Natural) + ", fire " + Sec(roads.Fire)
                + (double.IsNaN(fireMetres) ? "" : " (" + fireMetres.ToString("0", CultureInfo.InvariantCulture) + " m)")
                + ", campfire " + Sec(roads.Campfire) + " -> "
                + Altarex.Valheim.LivingCompanion.Core.RecoveryTimeRules.Quickest(in roads)
                + "; regen x" + regen.NaturalHealth.ToString("0.##", CultureInfo.InvariantCulture) + " health, x"
                + regen.RestingHealth.ToString("0.##", CultureInfo.InvariantCulture) + " resting; food "
                + v.FoodRegenPerTick.ToString("0.#", CultureInfo.InvariantCulture) + " HP/tick");
        }

        // The body stands by its own recovery by choice: the roads are logged.
        private void NoteNatural(in RecoveryFireInput input)
        {
            // When vitals or regeneration cannot be read, only a plain line is logged.
            if (!TryVitals(out var v) || !TryRegen(out var regen))
            {
                CompanionDiagnostics.Record(body, "recovery-fire",
                    "standing by choice: the body heals itself sooner than the plan");
                return;
            }
            // The session chose by the estimate made earlier in the same pass, so these are the
            // numbers it weighed.
            double plan = input.PlanSeconds;
            CompanionDiagnostics.Record(body, "recovery-fire", "standing by choice: natural " + Sec(input.NaturalSeconds)
                + " vs plan " + Sec(plan) + " (stage " + trackedStage + ")");
            if (!roadsNoted)
                NoteRoads(in v, in regen, input.NaturalSeconds, "natural chosen");
        }
    }
}
