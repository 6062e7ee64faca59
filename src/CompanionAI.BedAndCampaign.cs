/*
 * Movement steps that the companion's think loop tries in turn, each returning true when it has
 * taken the body for this tick so that the caller issues no other movement. These steps are the
 * active-world drive, the bed-sleep and bed-build routine, the campaign drive, the boss-retreat
 * steering and the area leash. Alongside them sit the helpers that the dungeon errand and the hunt
 * read and call, plus a bow-flight estimate. The steps share the walk state (moving, pathFailures,
 * retryDelay, recoveryActive) and reset it when a driver lets go of the body. Some flags must
 * bracket a call to Go, such as awReturnLeg and areaPlaceWalk, and each is cleared in a finally
 * block. The lease from AreaLeashLease must be renewed before a walk for AreaLeashHolds to shorten
 * or hold it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Returns false and leaves the body alone when no keep-alive lease exists or the
        /// companion's needs rule out a trip. Otherwise it asks ActiveWorldGate for a drive, and
        /// either stands still or walks to the drive's destination. A held drive still returns true
        /// so that the caller moves the body no further this tick.
        /// </summary>
        private bool TryActiveWorldDrive(float dt, Player commander)
        {
            if (ActiveWorldKeepAlive.AllLeases.Count == 0 || needs.UnsafeEnvironment
                || needs.RequiresRecovery)
            {
                return false;
            }

            ActiveWorldGate.Drive drive;
            // A false answer from the gate means no drive applies, so the routine continues with
            // its other steps.
            if (!ActiveWorldGate.TryDrive(body, transform.position,
                commander.transform.position, out drive))
            {
                return false;
            }

            // While holding, the body stops and clears moving, and it takes the status line from
            // the drive just as a walking drive would.
            if (drive.Hold)
            {
                StopMoving();
                moving = false;
                body.Status = drive.Status;
                return true;
            }

            body.Status = drive.Status;
            // The return-leg flag is visible only during this Go call; the finally block clears it
            // even if Go throws, so a later walk never inherits it.
            awReturnLeg = drive.IsReturn;
            try
            {
                Go(dt, drive.Destination, drive.Stop, true);
            }
            finally
            {
                awReturnLeg = false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing for kinds that BaseRoundsNotice.Spends rejects. For the rest, it reads the
        /// per-companion int flag under BaseRoundsNoticeKey (0 when unset) and lets
        /// BaseRoundsNotice.Due decide. It then sets the flag to 1 before saying anything, so the
        /// line is spoken at most once per companion.
        /// </summary>
        private void BaseRoundsNoticeOnce(AutoWorkKind kind)
        {
            /* the commander is told once, before the first job of a kind that
             * spends from the chests */
            if (!BaseRoundsNotice.Spends(kind))
            {
                return;
            }

            try
            {
                // Only the owner of the network view may write the ZDO, so a non-owner returns
                // without speaking and without setting the flag.
                if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
                {
                    return; /* not the owner: the flag cannot be written here */
                }

                ZDO zdo = m_nview.GetZDO();
                if (!BaseRoundsNotice.Due(kind, zdo.GetInt(BaseRoundsNoticeKey, 0)))
                {
                    return;
                }

                /* its own flag: the notice is said once per companion */
                zdo.Set(BaseRoundsNoticeKey, 1);
                // The flag is read back right after the write; if it does not read as 1, nothing
                // is said and the next job of a spending kind tries again.
                if (zdo.GetInt(BaseRoundsNoticeKey, 0) != 1)
                {
                    return; /* the write and its read-back contradict: try again next time */
                }

                string line = CompanionLocalization.Text("autowork.notice.baserounds",
                    "Теперь я сам поддерживаю огонь и печи дома из сундуков, из которых мне " +
                    "можно брать. Не хочешь — скажи «не трогай этот сундук» или выключи " +
                    "[Autonomy] BaseRounds.",
                    "From now on I keep the fires and furnaces at home going myself, with what " +
                    "the chests I may take from hold. If you do not want that, say \"do not " +
                    "touch this chest\" or switch off [Autonomy] BaseRounds.");
                // The status is set before TellCommander, so the line still appears on the body
                // when telling the commander throws.
                body.Status = line;
                try
                {
                    body.TellCommander(line);
                }
                catch (Exception)
                {
                    /* a companion with no commander has no one to tell - the flag stops
                     * the repeat regardless */
                }

                // The diagnostic record and the log line both name the job kind that triggered the
                // notice. The log source is created on first use and then reused through the ??
                // assignment.
                CompanionDiagnostics.Record(body, "autowork",
                    "base rounds notice said once, before the first " + kind.ToString() +
                    " job (lc_baserounds_notice = 1): " + line);
                (baseRoundsNoticeLog ?? (baseRoundsNoticeLog =
                    BepInEx.Logging.Logger.CreateLogSource("LivingCompanion.AutoWork")))
                    .LogInfo("LC_DIAG autowork: the base rounds notice was said once to " +
                             "the commander, before the first " + kind.ToString() +
                             " job of this companion (it now keeps the fires and stations " +
                             "of its home from the chests it may take from; [Autonomy] " +
                             "BaseRounds = false or \"do not touch this chest\" stops it)");
            }
            catch (Exception horror)
            {
                /* the notice is a nicety: failing to say it must never fail a fire */
                CompanionDiagnostics.Record(body, "autowork-error",
                    "base rounds notice: " + horror.GetType().Name + ": " +
                    horror.Message);
            }
        }

        /* True while an order-driver holds the body, so the routine stands aside. */
        internal bool OrderOwnsBody
        {
            // The five cached components are looked up again only while at least one is null, and
            // then no more than once every five seconds. For example, with no CompanionFishing
            // present, a read at time 10 s looks them all up and the next lookup waits until 15 s.
            // The dowsing component has no such timer: it is fetched on each read until one is
            // found.
            get
            {
                /* missing components are looked up again at most every five seconds */
                if ((ownsCampaign == null || ownsGoal == null || ownsHaul == null
                    || ownsFarm == null || ownsFishing == null)
                    && Time.time >= ownsResolveAt)
                {
                    // The timer is moved before the lookups, so even a lookup that finds nothing
                    // waits the full five seconds before the next try.
                    ownsResolveAt = Time.time + 5f;
                    ownsCampaign = GetComponent<CompanionCampaign>();
                    ownsGoal = GetComponent<CompanionGoalLoop>();
                    ownsHaul = GetComponent<CompanionHaul>();
                    ownsFarm = GetComponent<CompanionFarm>();
                    ownsFishing = GetComponent<CompanionFishing>();
                }

                // An active hunt or boss status owns the body ahead of every component check.
                if (HuntBossStatus.AnyActive(body))
                {
                    return true;
                }

                // The campaign counts only when it is both open and owns the body. Each of the
                // other four components counts as soon as it is active, and dowsing counts when
                // found and active.
                return (ownsGoal != null && ownsGoal.Active)
                    || (ownsCampaign != null && ownsCampaign.Open && ownsCampaign.OwnsBody)
                    || (ownsHaul != null && ownsHaul.Active)
                    || (ownsFarm != null && ownsFarm.Active)
                    || (ownsFishing != null && ownsFishing.Active)
                    || ((cDowsing != null ? cDowsing
                            : (cDowsing = GetComponent<CompanionSilverDowsing>()))
                        is CompanionSilverDowsing dowsing && dowsing.Active);
            }
        }

        /* seconds since the commander last gave this body a routine command */
        internal float BedSecondsSinceCommand
        {
            // Measured in the same Time.time seconds as routineCommandAt, so the value keeps
            // growing until that field is set again.
            get { return Time.time - routineCommandAt; }
        }

        /* Builds the companion's own bed by day near its home. Returns true while
         * the build holds the body. */
        private bool BedBuildStep(float dt)
        {
            // Both the bed-sleep feature and its build-own-bed option must be on, or the step
            // stands aside.
            if (!BedSleepSettings.BuildOwnBed || !BedSleepSettings.Enabled)
            {
                return false;
            }

            // The builder is cached on the first successful lookup; while none is found,
            // GetComponent is tried again on each call.
            if (bedBuilder == null)
            {
                bedBuilder = GetComponent<CompanionBuilding>();
            }

            CompanionBuilding campfires = bedBuilder;
            if (campfires == null)
            {
                return false;
            }

            CompanionMode m0 = body.Mode;
            /* only Follow, Stay and Guard leave the body free for the build */
            bool windowOk =
                (m0 == CompanionMode.Follow
                || m0 == CompanionMode.Stay || m0 == CompanionMode.Guard)
                && !OrderOwnsBody;
            bool active = campfires.BedBuildActive;

            // Only a running build is cancelled when the mode or an order takes the window, and
            // the cancel applies only to a build this companion started. The step then returns
            // false so the order can drive.
            if (active && !windowOk)
            {
                /* an order outranks the build */
                campfires.CancelBedBuildIfOurs("another command");
                return false;
            }

            // Routine danger makes the step stand aside without cancelling, so an active build
            // resumes once the danger passes.
            if (!windowOk || RoutineDanger)
            {
                return false;
            }

            bool lie = false;
            Vector3 goal = Vector3.zero;
            float stop = 0f;
            string status;

            /* a new build is considered at most once every two seconds */
            if (!active)
            {
                // The poll counts down by dt only while no build is active; at a fixed dt of 0.02
                // s, a fresh check comes once every 100 calls.
                bedBuildPoll -= dt;
                if (bedBuildPoll > 0f)
                {
                    return false;
                }

                bedBuildPoll = 2f;
                EnvMan env = EnvMan.instance;
                if (env == null)
                {
                    return false;
                }

                // A new build starts only in the day-fraction window 0.3 to 0.68, with no recovery
                // pending and no open conversation with this companion.
                float fraction = env.GetDayFraction();
                if (fraction < 0.3f
                    || fraction > 0.68f
                    || needs.RequiresRecovery
                    || Plugin.IsConversationOpenFor(body))
                {
                    return false;
                }

                // The local player must be alive and be this companion's commander, so a new build
                // is started only where that commander is the local player.
                Player commander = Player.m_localPlayer;
                if (commander == null || commander.IsDead()
                    || commander.GetPlayerID() != body.Commander)
                {
                    return false;
                }

                ZDO ownership = m_nview.GetZDO();
                // The home defaults to NaN coordinates, so a missing value fails FinitePosition as
                // well as the lc_has_home check.
                Vector3 home = ownership.GetVec3("lc_home", new Vector3(
                    float.NaN, float.NaN, float.NaN));
                if (!ownership.GetBool("lc_has_home", false) || !BuildingPlan
                    .FinitePosition(home.x, home.y, home.z))
                {
                    return false;
                }

                float fromMe = Vector3.Distance(
                    commander.transform.position, home);
                float wayHome = Vector3.Distance(transform.position, home);
                // Both the commander and the companion must be within 40 m of home.
                if (fromMe > 40f
                    || wayHome > 40f)
                {
                    return false;
                }
            }

            // Reached both for a running build and once all the start checks pass; the builder
            // fills in whether to walk, where, how close to stop and the status line.
            FieldShelterStep plan = campfires.DriveBedBuild(dt,
                out lie, out goal, out stop, out status);
            switch (plan)
            {
                case FieldShelterStep.Working:
                    // When the builder asks for a walk, the body goes to its goal in Build mode;
                    // otherwise it stands and works in place.
                    if (lie)
                    {
                        Go(dt, goal, stop, true, CompanionMode.Build);
                    }
                    else
                    {
                        StopMoving();
                    }

                    /* sets body.Status so the commander and the diagnostics both
                     * name what it is doing */
                    body.Status = status;
                    return true;
                // A finished build lets the bed-sleep component claim the new bed, and it returns
                // false so the routine goes on in the same tick.
                case FieldShelterStep.Done:
                    if (body.BedSleep != null)
                    {
                        body.BedSleep.ClaimAfterBuild();
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs the bed step inside a catch, so an exception costs only this step and the caller
        /// sees false.
        /// </summary>
        private bool BedSleepStep(float dt)
        {
            try
            {
                return BedSleepStepCore(dt);
            }
            catch (Exception horror)
            {
                /* a step that throws would unwind Think and take every
                 * routine step with it; say it at most every thirty seconds
                 * and let the routine carry on */
                if (Time.time >= bedStepFaultLogAt)
                {
                    // The next log time is pushed 30 s ahead, so a step that throws every tick
                    // leaves one record per 30 s.
                    bedStepFaultLogAt = Time.time + 30f;
                    CompanionDiagnostics.Record(body, "bed-step-error",
                        horror.GetType().Name + ": " + horror.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Priorities in order: a seat that holds the body, then the bed's guard and sleep, then
        /// the daytime bed build. The bedHeld flag records that one of the first two took the body,
        /// so the walk state is reset once when the bed lets go.
        /// </summary>
        private bool BedSleepStepCore(float dt)
        {
            /* a seat that holds the body is answered first, unless the bed
             * already holds or guards it */
            CompanionSeat seat = body.Seat;
            if (seat != null && seat.HoldsBody)
            {
                // The bed outranks the seat whenever it already holds or guards the body.
                if (body.BedSleep == null
                    || (!body.BedSleep.HoldsBody && !body.BedSleep.GuardActive))
                {
                    bedHeld = true;
                    Vector3 walkTo;
                    if (seat.TryGetWalkTarget(out walkTo))
                    {
                        Go(dt, walkTo, 1f, false);
                    }
                    else
                    {
                        StopMoving();
                    }

                    string heading = seat.StatusLine;
                    // An empty seat status keeps the previous status instead of blanking it.
                    if (heading.Length > 0)
                    {
                        body.Status = heading;
                    }
                    return true;
                }
            }

            CompanionBedSleep c = body.BedSleep;
            bool evening = c != null && c.GuardActive;
            bool lies = c != null && c.HoldsBody;

            if (c == null || (!lies && !evening))
            {
                /* the bed handed the companion back: reset the walk state */
                if (bedHeld)
                {
                    bedHeld = false;
                    pathFailures = 0;
                    retryDelay = 0f;
                    moving = recoveryActive = navigationFailureReported = false;
                    pathBlockedSince = -1f;
                    followDetourActive = false;
                }

                return BedBuildStep(dt);
            }

            // The evening guard: the body keeps to the post the bed gives, but routine danger lets
            // combat take over.
            if (!lies && evening)
            {
                if (RoutineDanger)
                {
                    return false;
                }

                Vector3 post;
                bool hold;
                if (!c.TryGetGuardPost(out post, out hold))
                {
                    return false;
                }

                bedHeld = true;
                // A true hold walks to the post, stopping 1.2 m short; otherwise the body stands
                // where it is.
                if (hold)
                {
                    Go(dt, post, 1.2f, false);
                }
                else
                {
                    StopMoving();
                }

                body.Status = c.StatusLine;
                return true;
            }

            // From here on, the bed holds the body for sleep.
            bedHeld = true;

            Vector3 bedRun;
            // While the bed gives a walk target, the body walks there, stopping 1.2 m short; with
            // no target it stands, presumably at or in the bed.
            if (c.TryGetWalkTarget(out bedRun))
            {
                Go(dt, bedRun, 1.2f, false);
                body.Status = c.StatusLine;
                return true;
            }

            StopMoving();
            string idle = c.StatusLine;
            if (idle.Length > 0)
            {
                body.Status = idle;
            }

            /* held either way */
            return true;
        }

        /* steps the body out along the builder's exit heading */
        private bool BuilderStepOut(CompanionBuilding worker)
        {
            // Returns false when the builder gives no exit heading. Otherwise it faces and moves
            // along that heading directly, with no path, and clears moving and recoveryActive so
            // the path-following state does not treat this as a path walk.
            Vector3 out_;
            if (!worker.ExitHeading(out out_))
            {
                return false;
            }

            LookTowards(out_);
            MoveTowards(out_.normalized, false);
            moving = recoveryActive = false;
            return true;
        }

        /// <summary>
        /// Clears both boss-retreat flags on every call, so a clamp set earlier lapses once the
        /// threat is no longer a boss or the commander is not the local player. For a boss,
        /// BossRetreatRules.Plan chooses the retreat. The result uses the plan's horizontal
        /// direction scaled by the larger of 0.5 and the length of the incoming vector: an incoming
        /// length of 0.2 gives 0.5, and a length of 3 gives 3.
        /// </summary>
        private Vector3 BossAwareAway(Vector3 away, Character threat)
        {
            bossRetreatClamp = bossRetreatAtEdge = false;
            Character boss = threat;
            if (boss == null || !boss.IsBoss())
            {
                return away;
            }

            Player commander = Player.m_localPlayer;
            if (commander == null || commander.IsDead()
                || commander.GetPlayerID() != body.Commander)
            {
                return away;
            }

            Vector3 me = transform.position;
            Vector3 bossAt = boss.transform.position;
            Vector3 comAt = commander.transform.position;
            BossRetreatPlan plan = BossRetreatRules.Plan(
                new CampaignPoint(me.x, me.y, me.z),
                new CampaignPoint(bossAt.x, bossAt.y, bossAt.z),
                new CampaignPoint(comAt.x, comAt.y, comAt.z),
                30f, true);
            // A plan of kind None keeps the ordinary away vector and leaves the clamp off.
            if (plan.Kind == BossRetreatKind.None)
            {
                return away;
            }

            bossRetreatClamp = true;
            // The commander's position is kept for BossRetreatTargetAllowed, which checks later
            // targets against it while the clamp lasts.
            bossRetreatCommander = new CampaignPoint(comAt.x, comAt.y, comAt.z);
            bossRetreatAtEdge = plan.Kind == BossRetreatKind.Edge;
            /* the companion's own diary, per change of retreat kind only */
            if (plan.Kind != lastBossRetreatKind)
            {
                lastBossRetreatKind = plan.Kind;
                Journal("retreat", "boss retreat " + plan.Kind + " (" + plan.Why
                    + "); commander " + F1(Vector3.Distance(me, comAt))
                    + " m, boss " + F1(Vector3.Distance(me, bossAt)) + " m; "
                    + OwnState());
            }

            return new Vector3(plan.DirX, 0f, plan.DirZ)
                * Mathf.Max(0.5f, away.magnitude);
        }

        /* while a boss retreat is clamped, a target must keep the commander's
         * area loaded */
        private bool BossRetreatTargetAllowed(Vector3 target)
        {
            // With no clamp set by BossAwareAway, every target is allowed.
            if (!bossRetreatClamp)
            {
                return true;
            }

            Vector3 me = transform.position;
            return BossRetreatRules.TargetKeepsLoaded(
                bossRetreatCommander,
                new CampaignPoint(me.x, me.y, me.z), target.x, target.z);
        }

        /* renewed by each walk call that the area leash covers; lasts one and a
         * half seconds */
        internal void AreaLeashLease()
        {
            // The lease lasts 1.5 s from each call, so the leash stays in force only while walk
            // calls keep renewing it.
            areaWalkUntil = Time.time + 1.5f;
        }

        /* a hunt or boss walk to a chosen place, flagged as such for the leash */
        internal bool HuntBossGoPlace(float dt, Vector3 target,
            float stopDistance, bool run)
        {
            // The flag reaches ActiveAreaLeash.Decide only through AreaLeashHolds during this
            // walk; the finally block clears it even if the walk throws.
            areaPlaceWalk = true;
            try
            {
                return HuntBossGo(dt, target, stopDistance, run);
            }
            finally
            {
                areaPlaceWalk = false;
            }
        }

        /* the held/shortened note for the director's status text, only
         * while it is fresh */
        internal string AreaLeashNote()
        {
            // Once AreaHeldNoteSeconds have passed since the last hold or shortening, the note
            // reads as empty.
            return Time.time - areaHeldAt < AreaHeldNoteSeconds ? areaHeldNote : "";
        }

        private bool AreaLeashApplies()
        {
            // The leash applies while a walk lease is fresh or any hunt permit or hunt-boss status
            // is active for this body, and then only when no campaign keep-alive holds.
            if (!(Time.time < areaWalkUntil) && !HuntPermits.AnyActive(body)
                && !HuntBossStatus.AnyActive(body))
            {
                return false;
            }

            /* a far-trip keep-alive makes the leash unnecessary */
            return !CampaignAreaLeash.KeepAliveHolds(body);
        }

        /* Holds or shortens a walk call so it stays inside the area the game
         * simulates. True means the call is held: issue no new command. A leash
         * that throws answers nothing and the call stands as it was. */
        private bool AreaLeashHolds(ref Vector3 target, ref float stopDistance)
        {
            // Returns false to let the walk proceed as is, or after rewriting target and
            // stopDistance. It returns true only for a hold, after stopping the body. Any
            // exception is recorded and the call stands unchanged.
            try
            {
                // A target already inside the stop distance needs no leash: with stop 2 m and a
                // target 1.5 m away, 2.25 <= 4 and the call passes unchanged.
                if (!AreaLeashApplies()
                    || (target - transform.position).sqrMagnitude
                        <= stopDistance * stopDistance)
                {
                    return false;
                }

                // With no frame for the simulated area, there is nothing to measure against, so
                // the walk is free.
                if (!CampaignAreaLeash.TryFrame(out float x, out float z,
                    out int area, out bool mixed))
                {
                    return false;
                }

                Vector3 me = transform.position;
                // If either the body or the target is at an interior level, the leash stands
                // aside.
                if (ActiveWorldGeometry.IsInteriorLevel(me.y)
                    || ActiveWorldGeometry.IsInteriorLevel(target.y))
                {
                    return false;
                }

                AreaLeashAnswer answer = ActiveAreaLeash.Decide(x, z, area,
                    mixed, me.x, me.z, target.x, target.z, areaPlaceWalk);
                if (answer.Kind == AreaLeashKind.Free)
                {
                    return false;
                }

                // The diagnostic record is throttled separately; the held note and its time are
                // refreshed on every hold or shortening.
                NoteAreaLeash(in answer, target);
                areaHeldAt = Time.time;
                areaHeldNote = (answer.Kind == AreaLeashKind.Hold
                        ? "held at the simulated area's edge"
                        : "walk shortened by the simulated area's edge")
                    + ": target " + F1(answer.TargetClearance)
                    + " m, body " + F1(answer.SelfClearance) + " m, margin "
                    + F1(answer.Required) + " m";

                if (answer.Kind == AreaLeashKind.Hold)
                {
                    StopMoving();
                    moving = false;
                    body.Status = CampaignLiveText.Format("cmp.leash.edge",
                        F1(answer.SelfClearance));
                    return true;
                }

                // A shortened walk keeps the original height unless the zone system gives the
                // ground height at the new point.
                float floor = target.y;
                if (ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGroundHeight(
                        new Vector3(answer.X, 0f, answer.Z), out float g))
                {
                    floor = g;
                }

                target = new Vector3(answer.X, floor, answer.Z);
                // The stop distance is never raised, only capped at 0.6 m.
                stopDistance = Math.Min(stopDistance,
                    0.6f);
                return false;
            }
            catch (Exception horror)
            {
                // The failure is recorded on every call that throws; this record has no throttle.
                CompanionDiagnostics.Record(body, "area-leash",
                    "the leash failed and stood aside: " + horror.GetType().Name
                    + ": " + horror.Message);
                return false;
            }
        }

        /* one note every five seconds at most */
        private void NoteAreaLeash(in AreaLeashAnswer answer, Vector3 asked)
        {
            // Only the diagnostic record is throttled; the hold or shortening itself happens every
            // time.
            if (Time.time - areaNoteAt < 5f)
            {
                return;
            }

            areaNoteAt = Time.time;
            CompanionDiagnostics.Record(body, "area-leash",
                (answer.Kind == AreaLeashKind.Hold
                    ? "holding at the edge of the area the game simulates round the commander"
                    : "walk clamped to the inside of the area the game simulates round "
                        + "the commander")
                    + ": asked (" + F1(asked.x) + ", " + F1(asked.z) + ") with "
                    + F1(answer.TargetClearance)
                    + " m to the edge, "
                    + (answer.Kind == AreaLeashKind.Hold ? ""
                        : "walking to (" + F1(answer.X) + ", " + F1(answer.Z) + "), ")
                    + "the body has " + F1(answer.SelfClearance) + " m, the margin is "
                    + F1(answer.Required) + " m; no far-trip keep-alive holds the area");
        }

        /* lets the campaign drive the body; resets the walk state once it stops */
        private bool TryCampaign(float dt, Player commander)
        {
            // The campaign component is looked up on every call, not cached.
            CompanionCampaign campaign = GetComponent<CompanionCampaign>();
            if (campaign == null)
            {
                return false;
            }

            Vector3 aimAt;
            float stopAt;
            string statusText;
            bool heldWalk;
            bool heldRun;
            if (!campaign.Drive(dt, commander != null, needs.UnsafeEnvironment,
                out aimAt, out stopAt, out statusText, out heldWalk, out heldRun))
            {
                // The walk state is reset once, on the first tick after the campaign stops
                // driving, so leftover path failures or recovery do not carry into the routine.
                if (campaignWasDriving)
                {
                    campaignWasDriving = false;
                    pathFailures = 0;
                    retryDelay = 0f;
                    moving = recoveryActive = navigationFailureReported = false;
                }

                return false;
            }

            campaignWasDriving = true;
            if (statusText.Length > 0)
            {
                body.Status = statusText;
            }

            // The campaign may own the body without walking it; the step still returns true, so
            // nothing else moves the body.
            if (heldWalk)
            {
                Go(dt, aimAt, stopAt, true, null, heldRun);
            }

            return true;
        }

        /* state the dungeon errand reads from the body */
        internal bool DungeonInCombat
        {
            get
            {
                // Combat counts as an enemy, a defence threat, a reaction target, or an attack
                // within the last 3 s.
                return enemy != null || defenseThreat != null
                    || reactingTo != null || Time.time - recentAttackTime < 3f;
            }
        }

        internal bool DungeonThreatNear
        {
            get { return realThreats > 0 || needs.UnsafeEnvironment; }
        }

        internal bool DungeonPathBlocked
        {
            // Three or more path failures count as a blocked path.
            get { return pathFailures >= 3; }
        }

        internal int DungeonWalkFailures
        {
            get { return pathFailures; }
        }

        internal int DungeonActiveFoods
        {
            get { return needs.ActiveFoods; }
        }

        /* what the walk said about the last door it could not pass, or
         * nothing, only while fresh */
        internal string DungeonDoorRefusal
        {
            get
            {
                // A refusal older than 8 s reads as empty, as does an empty refusal.
                return doorRefusal.Length > 0
                    && Time.time - doorRefusalAt < 8f
                    ? doorRefusal : "";
            }
        }

        /* the walk target must be three finite coordinates */
        internal static bool MovementTargetFinite(Vector3 target)
        {
            return DungeonRules.WalkTargetFinite(target.x, target.y, target.z);
        }

        internal bool DungeonWalkRecent
        {
            // Recent means within 0.8 s of the last dungeon walk or step call.
            get { return Time.time - dungeonWalkAt < 0.8f; }
        }

        /// <summary>
        /// Indoors, with dungeon safety on, the walk is forced to a walk pace and the stop distance
        /// is capped at 1.5 m: a requested stop of 3 m becomes 1.5 m, and 1 m stays 1 m.
        /// </summary>
        internal bool DungeonWalk(float dt, Vector3 target, float stop,
            bool run, bool returnLeg)
        {
            dungeonWalkAt = Time.time;
            if (DungeonSafetySettings.Enabled
                && Character.InInterior(transform.position))
            {
                /* a careful pace indoors, and short of the stop */
                run = false;
                stop = Mathf.Min(stop, 1.5f);
            }

            // The agent type is set before the walk and not restored afterwards, so it stays
            // HumanoidNoSwim for later path requests.
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            awReturnLeg = returnLeg;
            try
            {
                return Go(dt, target, stop, true, null, run);
            }
            finally
            {
                awReturnLeg = false;
            }
        }

        internal void DungeonHold()
        {
            StopMoving();
            moving = false;
        }

        /* direct step toward a target, horizontal only */
        internal void DungeonStepOff(Vector3 target)
        {
            // The call time is stored so DungeonWalkRecent sees this step. A horizontal offset
            // under 0.02 m (0.0004 squared) stops the body instead of turning it toward a point it
            // is already on.
            dungeonWalkAt = Time.time;
            Vector3 h = target - transform.position;
            h.y = 0f;
            if (h.sqrMagnitude < 0.0004f)
            {
                StopMoving();
                return;
            }

            LookTowards(h);
            MoveTowards(h.normalized, false);
        }

        /* direct step along a heading, horizontal only */
        internal void DungeonStairStep(Vector3 heading)
        {
            // The same 0.02 m threshold applies to the flattened heading, and the height part of
            // the heading is dropped before the check.
            dungeonWalkAt = Time.time;
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.0004f)
            {
                StopMoving();
                return;
            }

            LookTowards(heading);
            MoveTowards(heading.normalized, false);
        }

        internal void DungeonResetNavigation()
        {
            // This clears only the path counters and walk flags; bedHeld, campaignWasDriving and
            // pathBlockedSince keep their values.
            pathFailures = 0;
            retryDelay = 0f;
            moving = recoveryActive = navigationFailureReported = false;
        }

        internal float DungeonHitsToKill(Character threat)
        {
            try
            {
                ThreatEstimate estimate = EstimateThreat(threat);
                // Each hit counts as at least 1; an invalid estimate gives 99. The result is
                // clamped between 0.1 and 99: with 120 health and a high of 30 it
                // is 4.
                float perHit = estimate.Valid
                    ? Math.Max(1f, estimate.High) : 0f;
                return perHit <= 0f
                    ? 99f
                    : Math.Max(0.1f,
                        Math.Min(99f, body.GetHealth() / perHit));
            }
            catch (Exception)
            {
                // An exception inside the estimate is treated the same as an invalid estimate and
                // answers 99.
                return 99f;
            }
        }

        internal Vector3 DungeonDoorCenter(Door door)
        {
            // Only the door centre is returned; the second output of DoorCenterOf is discarded.
            return DoorCenterOf(door, out _);
        }

        /* whether the point lies on the navmesh; with no pathfinding the
         * answer is yes */
        internal static bool DungeonOnMesh(Vector3 point)
        {
            // Any point counts as on the mesh when no pathfinding instance exists; otherwise a
            // path from the point to itself must exist for the no-swim humanoid agent.
            Pathfinding pathfinding = Pathfinding.instance;
            return pathfinding == null
                || pathfinding.HavePath(point, point, Pathfinding.AgentType.HumanoidNoSwim);
        }

        internal bool DungeonNavReady()
        {
            return DungeonOnMesh(transform.position);
        }

        /* the path cost to a target; spots with no route are remembered per
         * cell so repeated failures are counted */
        internal float DungeonPathLength(Vector3 target)
        {
            // Every outcome goes through DungeonRules.PathCost. Without pathfinding, or with the
            // body off the mesh, only the straight distance and the same-cave flag are passed. A
            // found path passes its summed length, and a failed path passes how long and how often
            // this cell has failed.
            Vector3 self = transform.position;
            float straight = Vector3.Distance(self, target);
            bool sameCave = Character.InInterior(self)
                && Character.InInterior(target);
            if (Pathfinding.instance == null)
            {
                return DungeonRules.PathCost(false, false, 0f, straight, sameCave,
                    0f, 0);
            }

            if (!DungeonOnMesh(self))
            {
                return DungeonRules.PathCost(false, false, 0f, straight, sameCave,
                    0f, 0);
            }

            // The path list is reused across calls and cleared first, so it holds only this
            // request's points.
            dungeonPath.Clear();
            bool ok = Pathfinding.instance.GetPath(self,
                target, dungeonPath, Pathfinding.AgentType.HumanoidNoSwim,
                true, false, false);
            // The target is bucketed into 3 m cells in x and z and 3.5 m cells in y, and the
            // indices are combined into one key. For example, (7, 2, -4) gives x cell 2, z cell -2
            // and y cell 0, so the key is 2*1000003 - 2*7919 + 0 = 1984168.
            long key = (long)Mathf.Floor(target.x / 3f)
                * 1000003L
                + (long)Mathf.Floor(target.z / 3f)
                * 7919L
                + (long)Mathf.Floor(target.y / 3.5f);
            // A path with at least two points removes the cell's failure record, and its length is
            // the sum of the distances between consecutive points.
            if (ok && dungeonPath.Count >= 2)
            {
                dungeonNoRoute.Remove(key);
                float length = 0f;
                for (int i = 1; i < dungeonPath.Count; i++)
                {
                    length += Vector3.Distance(dungeonPath[i - 1], dungeonPath[i]);
                }

                return DungeonRules.PathCost(true, true, length, straight,
                    sameCave, 0f, 0);
            }

            if (!dungeonNoRoute.TryGetValue(key, out NoRouteLook look))
            {
                // The no-route record is emptied wholesale once it grows past 256
                // entries, which also forgets every cell's failure history.
                if (dungeonNoRoute.Count > 256)
                {
                    dungeonNoRoute.Clear();
                }

                // The first failure in a cell starts a record with count 1 at the current time.
                dungeonNoRoute[key] = look = new NoRouteLook
                {
                    First = Time.time,
                    Last = Time.time,
                    Count = 1
                };
            }
            else if (Time.time - look.Last > 30f)
            {
                /* an old look is a new look */
                look.First = look.Last = Time.time;
                look.Count = 1;
            }
            else if (Time.time - look.Last >= 1f)
            {
                // Later failures in the 30 s window advance the record only if at least 1 s has
                // passed since the last one, so calls each tick do not inflate the count.
                look.Last = Time.time;
                look.Count++;
            }

            // The cost receives the seconds since the first failure in this run and the number of
            // counted failures.
            return DungeonRules.PathCost(true, false, 0f, straight, sameCave,
                Time.time - look.First, look.Count);
        }
        internal bool HuntBossGo(float dt, Vector3 target,
            float stopDistance, bool run)
        {
            // The lease is renewed before the walk so that AreaLeashHolds, reached through Go,
            // sees the leash as applying during this call.
            AreaLeashLease();
            /* every hunt and boss movement order passes here, so the move is
             * noted for the commander here */
            NoteDirectorMove(true, target, stopDistance, run);
            return Go(dt, target, stopDistance, true, null, run);
        }

        internal void HuntBossStop()
        {
            // The stop is noted as a non-move at the body's own position before the body halts.
            NoteDirectorMove(false, transform.position, 0f, false);
            StopMoving();
            moving = false;
        }

        /* the hunt's own line of sight, with the watch's reach */
        private bool CanSeeHunted(Character prey)
        {
            if (prey == null)
            {
                return false;
            }

            // A change of prey resets the watch, so sight history never carries over from one
            // animal to another.
            if (!ReferenceEquals(prey, huntWatchPrey))
            {
                huntWatch.Reset();
                huntWatchPrey = prey;
            }

            float distance = Vector3.Distance(transform.position,
                prey.transform.position);
            float reach = huntWatch.Reach;
            // A sighting needs a live prey within the watch's reach and a line of sight, taken
            // from the eye if present and otherwise from the body's centre point.
            bool sighted = !prey.IsDead() && distance <= reach
                && CanSeeTarget(transform,
                    body.m_eye != null ? body.m_eye.position : body.GetCenterPoint(),
                    reach, m_viewAngle, true, m_mistVision, prey);
            // The watch combines time, distance and this sighting; its answer, not the raw
            // sighting, says whether the prey is seen.
            return huntWatch.Update(Time.time, distance, sighted,
                !prey.IsDead());
        }

        /* a permitted hunted animal is seen through the hunt's own view; every
         * other target through the ordinary one */
        private bool CanSeeCombatTarget(Character candidate)
        {
            // Only a target that the hunt permits goes through the hunt's watch; all other
            // candidates use the ordinary sight check.
            return !HuntPermits.Allows(body, candidate)
                ? CanSeeTarget(candidate) : CanSeeHunted(candidate);
        }

        /* a new hunt gets a look at once */
        private void HuntLookAtNewPermit()
        {
            // The permitted target is remembered, so think is zeroed only when that target
            // changes; with no permit the memory clears, and the same target is looked at again
            // when it is permitted anew.
            Character bag = HuntPermits.PermittedTarget(body);
            if (bag == null)
            {
                huntLookedAt = null;
                return;
            }

            if (ReferenceEquals(bag, huntLookedAt))
            {
                return;
            }

            huntLookedAt = bag;
            think = 0f;
        }

        /* one sentence on why a permitted hunted animal is not selected */
        private string HuntedNotSelectedNote()
        {
            // Reasons are checked in order: no permit, not yet watched, beyond 26 m, and then the
            // watch state.
            Character bag = HuntPermits.PermittedTarget(body);
            if (bag == null)
            {
                return "the hunted animal is not selected (no valid permit)";
            }

            if (!ReferenceEquals(bag, huntWatchPrey))
            {
                return "the hunted animal has not been observed yet";
            }

            float distance = Vector3.Distance(transform.position,
                bag.transform.position);
            if (distance > 26f)
            {
                return "the hunted animal is beyond the keep range";
            }

            // At this point the prey is watched and within 26 m. If the watch reports it selected,
            // the note says it is not listed yet. Otherwise, a distance over 20 m (say 23 m) gives
            // the select-range note, and anything closer gives out of sight.
            return huntWatch.Selected ? "the hunted animal is not in the observed "
                    + "list yet"
                : (distance > 20f
                    ? "the hunted animal is not yet within the select range"
                    : "the hunted animal is out of sight");
        }

        /* a permitted prey within the keep range that is not selected */
        internal bool HuntedUnselected
        {
            get
            {
                // A dead, missing or farther-than-26 m prey never counts as unselected; otherwise
                // it counts when the watch tracks another animal or has not selected it.
                Character bag = HuntPermits.PermittedTarget(body);
                if (bag == null || bag.IsDead()
                    || Vector3.Distance(transform.position,
                        bag.transform.position) > 26f)
                {
                    return false;
                }

                return !ReferenceEquals(bag, huntWatchPrey) || !huntWatch.Selected;
            }
        }

        /* a permitted hunted animal that is not selected, on the diagnostics
         * log, at most once per four seconds */
        private void HuntUnseenJournal()
        {
            Character bag = HuntPermits.PermittedTarget(body);
            // Bosses are left out of this journal, and entries are spaced at least 4 s apart.
            if (bag == null || bag.IsDead() || bag.IsBoss()
                || Time.time - huntUnseenJournalAt < 4f || !HuntedUnselected)
            {
                return;
            }

            huntUnseenJournalAt = Time.time;
            Vector3 diff = bag.transform.position - transform.position;
            float flat = new Vector2(diff.x, diff.z).magnitude;
            string ray;
            string hit;
            bool own;
            // A false answer from RayBlocker means no ray was cast; otherwise the blocker's name
            // is shown, or whether only the companion's own parts were hit, or clear.
            ray = !RayBlocker(bag, out hit, out own)
                ? "not cast" : (hit.Length > 0 ? hit : (own ? "own parts only" : "clear"));
            Journal("hunt-unseen", "the hunted "
                + Utils.GetPrefabName(bag.gameObject) + " is not selected: "
                + F1(diff.magnitude) + " m (flat " + F1(flat)
                + ", height " + F1(diff.y) + "); the select range is "
                + F1(20f) + " m; ray=" + ray
                + "; " + HuntedNotSelectedNote());
        }

        /// <summary>
        /// Returns false for anything but a bow-draw attack. Loaded ammo with its own projectile
        /// adds its speeds to the weapon's, and its draw curve and projectile replace the weapon's.
        /// For example, a bow at 20 (minimum 2) with ammo at 40 (minimum 0), no curve and a draw of
        /// 0.5 gives Lerp(2, 60, 0.5) = 31.
        /// </summary>
        private bool TryArrowFlight(ItemDrop.ItemData weapon, float draw,
            out float speed, out float gravity, out float drag)
        {
            // All outputs start at zero, so each early return leaves them zero.
            speed = gravity = drag = 0f;
            Attack attack = weapon?.m_shared?.m_attack;
            if (attack == null || !attack.m_bowDraw)
            {
                return false;
            }

            float velocity = attack.m_projectileVel;
            float minVelocity = attack.m_projectileVelMin;
            AnimationCurve curve = attack.m_drawVelocityCurve;
            GameObject projectile = attack.m_attackProjectile;
            string ammoName = weapon.m_shared.m_ammoType;
            // The ammo is looked up in the companion's inventory by the weapon's ammo type; an
            // empty type means no ammo.
            ItemDrop.ItemData ammo = string.IsNullOrEmpty(ammoName)
                ? null : body.GetInventory().GetAmmoItem(ammoName);
            Attack ammoAttack = ammo?.m_shared?.m_attack;
            if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
            {
                velocity += ammoAttack.m_projectileVel;
                minVelocity += ammoAttack.m_projectileVelMin;
                curve = ammoAttack.m_drawVelocityCurve;
                projectile = ammoAttack.m_attackProjectile;
            }

            // With no curve, the draw value itself is the fraction, clamped to 0..1 before the
            // interpolation.
            float fraction = curve != null ? curve.Evaluate(draw) : draw;
            speed = Mathf.Lerp(minVelocity, velocity,
                Mathf.Clamp01(fraction));
            Projectile flight = projectile != null
                ? projectile.GetComponent<Projectile>() : null;
            // Without a Projectile component there are no flight values, so it returns false,
            // though speed is already set.
            if (flight == null)
            {
                return false;
            }

            // Gravity and drag are floored at zero. The answer is true only for a finite speed
            // above 5, so a weak or broken draw gives false with its values still filled in.
            gravity = Mathf.Max(0f, flight.m_gravity);
            drag = Mathf.Max(0f, flight.m_drag);
            return speed > 5f && !float.IsNaN(speed) && !float.IsInfinity(speed);
        }
    }
}
