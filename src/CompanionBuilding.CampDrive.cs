/*
 * Runs a companion's camp-building job one pass at a time. DriveCamp is the entry point. It checks
 * ownership and whether a newer command has taken over, asks JudgeCamp for a keeping verdict, then
 * hands the pass to the walk, gather, build or settle driver according to the stage. Side hooks
 * share the same fields: CampHandoffUpdate ticks a smelter handoff that DriveBuild later collects,
 * CampNoteThreat and CampIdleWatch update the threat and driven clocks, and CampNightTick offers
 * or requests a camp at dusk. BlockedCamp and AbandonCampJob wind a job down, and RememberCamp
 * records a camp whose bench stands in the place book.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionBuilding : MonoBehaviour
    {
        // ------------------------------------------------ the camp job

        /// <summary>
        /// Advances a running smelter handoff at the camp site; a finished or failed handoff is
        /// picked up by the next build pass.
        /// </summary>
        internal void CampHandoffUpdate(float dt)
        {
            // The handoff is read once into a local. The guard skips ticking when no job runs,
            // when the handoff is already flagged finished but DriveBuild has not collected it
            // yet, or when there is no site to work around.
            CampStationHandoff handoff = campHandoff;
            if (handoff == null || !campActive || campHandoffFinished || campLast == null || campLast.Site == null)
            {
                return;
            }
            try
            {
                // The last argument is true while the latest CampNoteThreat stamp is younger than
                // ExitWayFreshSeconds. The handoff gets the site position as a Vector3 built from
                // the plan's stored coordinates.
                handoff.Tick(dt, new Vector3(campLast.Site.X, campLast.Site.Y, campLast.Site.Z), campRight,
                    Time.time - campThreatAt < ExitWayFreshSeconds);
                if (handoff.Finished)
                {
                    // The flag stays set until DriveBuild reads the handoff's outcome and clears
                    // both the flag and the handoff.
                    campHandoffFinished = true;
                }
            }
            catch (Exception ex)
            {
                // A failing tick is recorded and also marked finished, so the handoff is not
                // ticked again and DriveBuild takes it up on its next pass.
                CompanionDiagnostics.Record(body, "camp-handoff-error", ex.GetType().Name + ": " + ex.Message);
                campHandoffFinished = true;
            }
        }

        /// <summary>
        /// Writes a camp whose bench stands into the place book, with the bench's native id and
        /// the wanted parts (-1 for a look-only camp), and keeps the place id it got.
        /// </summary>
        void RememberCamp(CampPlan camp, CampRequest request)
        {
            // Only a camp whose Standing includes the Bench flag is written. Without a place book
            // or a site, nothing is stored.
            ObservedPlaceBook book = CampBook();
            if (book == null || camp.Site == null || (camp.Standing & CampParts.Bench) == 0)
            {
                return;
            }
            // The bench is looked up at the camp site for the commander.
            CraftingStation bench = CampNative.FindBench(
                new Vector3(camp.Site.X, camp.Site.Y, camp.Site.Z), body.Commander);
            // Both native-id parts stay 0 when no bench is found or it has no ZDO, so the record
            // then carries no link to a native object.
            long benchUser = 0;
            uint benchId = 0;
            if (bench != null)
            {
                ZDO zdo = bench.GetComponent<ZNetView>()?.GetZDO();
                if (zdo != null)
                {
                    benchUser = zdo.m_uid.UserID;
                    benchId = zdo.m_uid.ID;
                }
            }
            // A look-only camp stores -1. Otherwise the wanted parts from the job's options are
            // stored as an int, using default options when none are set.
            int wanted = campLookOnly ? -1 : (int)(campOptions ?? new CampOptions()).Wanted;
            // A reused camp's place id takes precedence over the job's own campPlaceId as the id
            // to remember under.
            int placeId = CampMemory.Remember(book,
                camp.Reused != null ? camp.Reused.PlaceId : campPlaceId,
                camp.Site.X, camp.Site.Y, camp.Site.Z, camp.Standing, CampTicks(),
                benchUser, benchId, wanted);
            // Only a positive id is kept; any other result leaves campPlaceId as it was. A
            // look-only job never writes the id into the saved job state.
            if (placeId > 0)
            {
                campPlaceId = placeId;
                if (campState != null && !campLookOnly)
                {
                    campState.PlaceId = placeId;
                }
            }
        }

        /// <summary>
        /// Watches an open job that nothing drives any more: tells the stall in chat now and
        /// then, and puts the job aside when it has stood undriven too long.
        /// </summary>
        internal void CampIdleWatch()
        {
            // With no open job there is nothing to watch.
            if (!campActive || campState == null)
            {
                return;
            }
            try
            {
                float now = Time.time;
                // Negative infinity means the job has never been driven. The first watch starts
                // the clock now, so idle time begins at zero rather than at infinity.
                if (float.IsNegativeInfinity(campDrivenAt))
                {
                    campDrivenAt = now;
                }
                // NaN tells the keeping rules that no stall message has been said yet. Otherwise
                // they get the seconds since the last one.
                CampIdleAction action = CampKeeping.Idle(now - campDrivenAt,
                    float.IsNegativeInfinity(campIdleToldAt) ? double.NaN : now - campIdleToldAt);
                if (action == CampIdleAction.None)
                {
                    return;
                }
                // Suspension logs the whole seconds without a driver and the last reason told,
                // then puts the job aside as Blocked.
                if (action == CampIdleAction.Suspend)
                {
                    LogCamp("idle watch: not driven for "
                        + (now - campDrivenAt).ToString("0", CultureInfo.InvariantCulture)
                        + " s (" + campIdleWhy + "), put aside");
                    SuspendCampJob(CampPause.Blocked, out _);
                    return;
                }
                // The reason is the companion's current status. When that status is just the
                // camp's own text and an earlier reason exists, the earlier reason is repeated
                // instead.
                string why = body.Status ?? "";
                if (why == campText && campIdleWhy.Length > 0)
                {
                    why = campIdleWhy;
                }
                // Reasons longer than 160 characters are cut to their first 160.
                if (why.Length > 160)
                {
                    why = why.Substring(0, 160);
                }
                // The kept reason and the time told feed the next Idle call. An empty reason is
                // shown as a dash.
                campIdleWhy = why;
                campIdleToldAt = now;
                SayCamp(CampText("camp.stalled", CampSite(), why.Length > 0 ? why : "—"));
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(body, "camp-idle-error", ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the counter that JudgeCamp passes as SecondsSinceProgress, and stamps the saved
        /// job state with the current ticks so the progress time survives a reload.
        /// </summary>
        void MarkCampProgress()
        {
            campSinceProgress = 0;
            if (campState != null)
            {
                campState.ProgressTicks = CampTicks();
            }
        }

        /// <summary>
        /// A threat seen by the companion while a camp job is open: the threat clock runs on,
        /// and a long enough threat suspends the job.
        /// </summary>
        internal void CampNoteThreat(float dt)
        {
            // Threats are only tracked while a job is open.
            if (!campActive || campState == null)
            {
                return;
            }
            // A noted threat counts as the job being driven, so the idle watch does not also count
            // this time as undriven.
            campDrivenAt = Time.time;
            try
            {
                // A gap of more than 3 seconds between notes starts a fresh threat run. For
                // example, notes at 10.0 s and 10.5 s with dt 0.5 add up to 1.0 s, while a note at
                // 14 s restarts the run from its own dt.
                if (Time.time - campThreatAt > 3f)
                {
                    campThreatSeconds = 0;
                }
                campThreatAt = Time.time;
                campThreatSeconds += dt;
                CampNative.CommanderFacts(body, out bool present, out float distance, out float leash);
                // Progress, block and resite counts are zeroed here, so the verdict turns on the
                // stage, the commander facts and how long the threat has lasted.
                CampJobFacts facts = new CampJobFacts
                {
                    Stage = campState.Stage, CommanderPresent = present, CommanderDistance = distance,
                    Leash = leash, Threat = true, ThreatSeconds = campThreatSeconds,
                    SecondsSinceProgress = 0, Blocks = 0, Resites = 0,
                };
                CampJudgement verdict = CampKeeping.Judge(in facts);
                // Only a suspension for threat is acted on. Other verdicts are left to JudgeCamp
                // on the next DriveCamp pass.
                if (verdict.Verdict == CampVerdict.Suspend && verdict.Pause == CampPause.Threat)
                {
                    SuspendCampJob(CampPause.Threat, out _);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Gathers the facts of this pass (commander away, threat, danger near the anchor, time
        /// without progress) and asks the keeping rules for a verdict.
        /// </summary>
        CampJudgement JudgeCamp(float dt)
        {
            CampState ztate = campState;
            CampNative.CommanderFacts(body, out bool present, out float distance, out float leash);
            // This is hysteresis. Once the previous verdict paused for CommanderAway, the
            // commander must come within 80% of the leash to count as back. With a 40 m leash,
            // they are away beyond 40 m but only back inside 32 m.
            bool away = !present || distance > leash * (campWasAway ? 0.8f : 1f);
            // Away time grows with each away pass and drops to zero the moment the commander
            // counts as near.
            campAwaySeconds = away ? campAwaySeconds + dt : 0;
            // This uses the same 3-second break rule as CampNoteThreat, so a threat not seen for
            // over 3 seconds no longer counts.
            if (Time.time - campThreatAt > 3f)
            {
                campThreatSeconds = 0;
            }
            // Danger near the anchor is checked at most every 5 seconds. While danger persists,
            // the gap since the last check is added, capped at 30 seconds. An infinite
            // campDangerAt, as before any check, adds nothing. Checks at 100 s and 106 s that both
            // see danger add 6 s.
            if (Time.time - campDangerAt >= 5f)
            {
                bool danger = CampKeeping.DangerNear(campAnchor.x, campAnchor.z,
                    CampNative.Dangers(CampBook(), campAnchor));
                campDangerSeconds = danger
                    ? campDangerSeconds + (float.IsInfinity(campDangerAt) ? 0f : Math.Min(30f, Time.time - campDangerAt))
                    : 0;
                campDangerAt = Time.time;
            }
            // The forward-progress clock only runs while the commander is near, so waiting for
            // them is not counted as a stall.
            if (!away)
            {
                campSinceProgress += dt;
            }
            CampJobFacts facts = new CampJobFacts
            {
                Stage = ztate.Stage, CommanderPresent = present, CommanderDistance = distance,
                Leash = leash, WasAway = campWasAway, Threat = false, AwaySeconds = campAwaySeconds,
                ThreatSeconds = campThreatSeconds, SecondsSinceProgress = campSinceProgress,
                SiteDangerSeconds = campDangerSeconds, Blocks = ztate.Blocks, Resites = ztate.Resites,
                GatherSeconds = ztate.GatherSeconds,
            };
            CampJudgement verdict = CampKeeping.Judge(in facts);
            // Remembering an away pause switches on the 0.8 leash factor for the next pass.
            campWasAway = verdict.Pause == CampPause.CommanderAway;
            return verdict;
        }

        /// <summary>
        /// One camp-job pass. Returns Idle without a job, Done when every phase stands and the
        /// job has ended, Refused when it stopped, Waiting while it is paused, Working for every
        /// pass in between.
        /// </summary>
        internal CampStep DriveCamp(float dt, out bool move, out Vector3 destination,
            out float stopDistance, out string status)
        {
            // These defaults are what the mover gets on any early return: stand still at the
            // current position with the last camp text.
            move = false;
            destination = base.transform.position;
            stopDistance = 0.5f;
            status = campText;
            if (!campActive)
            {
                return CampStep.Idle;
            }
            // Stamps the time for CampIdleWatch. Only an active job gets here.
            campDrivenAt = Time.time;
            try
            {
                // If the companion is no longer owned, cannot load, has a persistence error or has
                // no job state, the job is paused as Blocked and the pass reports Refused.
                if (!Owned || !EnsureLoaded() || PersistenceError || SessionPersistenceError
                    || campState == null)
                {
                    // Claimed away or unreadable: pause the job.
                    status = Summary;
                    EndCampJob(CampStage.Paused, CampPause.Blocked);
                    return CampStep.Refused;
                }
                // The command stamp seen after the previous pass is compared with the one now on
                // the ZDO, together with the current mode. A yield cancels the camp and the pass
                // reports Idle.
                if (CampaignCommandWatch.CampYields(campSeenCommand,
                    view.GetZDO().GetLong("lc_last_command", 0), (int)body.Mode))
                {
                    // Another command took over.
                    CancelCamp("another command (movement mode)");
                    LogCamp("another command");
                    status = campText;
                    return CampStep.Idle;
                }
                // Timing: a missing or overlong step falls back to a fixed 0.02 seconds.
                float unit = dt > 0f && dt <= 1f ? dt : 0.02f;
                CampJudgement verdict = JudgeCamp(unit);
                if (verdict.Verdict == CampVerdict.Abandon)
                {
                    return AbandonCampJob(verdict.Reason, out status);
                }
                if (verdict.Verdict == CampVerdict.Suspend)
                {
                    return SuspendCampJob(verdict.Pause, out status);
                }
                // While waiting, the threat or away text becomes the status. It is said aloud
                // again only when more than 120 seconds have passed since campToldAt.
                if (verdict.Verdict == CampVerdict.Wait)
                {
                    status = CampText(verdict.Pause == CampPause.Threat
                        ? "camp.paused.threat" : "camp.paused.away", CampSite());
                    campText = status;
                    body.Status = status;
                    if (Time.time - campToldAt > 120f)
                    {
                        SayCamp(status);
                    }
                    return CampStep.Waiting;
                }
                // The job state is written on every pass that gets past judgement, before the
                // stage dispatch.
                WriteCampState(false);
                if (campSettling)
                {
                    // The bench is up: one more walk to the rest spot before the job ends.
                    return DriveSettle(unit, out move, out destination, out stopDistance, out status);
                }
                // Any stage other than Gathering and WalkToCamp goes to DriveBuild, which also
                // does the planning between batches.
                switch (campState.Stage)
                {
                    case CampStage.Gathering:
                        return DriveGather(unit, out move, out destination, out stopDistance,
                            out status);
                    case CampStage.WalkToCamp: return DriveWalk(unit, out move, out destination, out stopDistance, out status);
                    default: return DriveBuild(unit, out move, out destination, out stopDistance, out status);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the pass is recorded and logged, shown with an unknown site, and
                // pauses the job as Blocked. The pass returns Refused.
                CompanionDiagnostics.Record(body, "camp-error", ex.GetType().Name + ": " + ex.Message);
                try { Debug.LogWarning("LC_CAMP exception " + ex); }
                catch (Exception) { }
                status = CampText("camp.blocked", "?", ex.GetType().Name + ": " + ex.Message);
                EndCampJob(CampStage.Paused, CampPause.Blocked);
                return CampStep.Refused;
            }
            finally
            {
                // Runs after every pass that entered the try, including early returns and errors,
                // so the next CampYields check compares against this pass's command stamp. An
                // inactive job returns before the try and records nothing.
                try { campSeenCommand = view.GetZDO().GetLong("lc_last_command", 0); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Walks toward the bench position. The mover stops at 3 m, but arrival already counts at 8
        /// m of flat distance, so the stage ends before the mover settles.
        /// </summary>
        CampStep DriveWalk(float dt, out bool move, out Vector3 destination, out float stopDistance, out string status)
        {
            campWalkSeconds += dt;
            destination = campBench;
            stopDistance = 3.0f;
            move = false;
            status = CampText("camp.walk", Site(campBench.x, campBench.z));
            if (Flat(base.transform.position, campBench) <= 8f)
            {
                // Practical arrival: within eight metres of the bench, not an exact node.
                MarkCampProgress();
                campWalkSeconds = 0;
                // Arrival moves the job to Planning. Zeroing campPlanAt lets DriveBuild plan on
                // the very next pass.
                SetCampStage(CampStage.Planning, CampPause.None);
                campPlanAt = 0;
                return CampStep.Working;
            }
            // The walk clock only grows in this stage and is reset on arrival. After more than 120
            // seconds on the road, the job is suspended as Blocked.
            if (campWalkSeconds > 120)
            {
                return SuspendCampJob(CampPause.Blocked, out status);
            }
            move = true;
            campText = status;
            body.Status = status;
            return CampStep.Working;
        }

        /// <summary>
        /// Starts the last walk to the plan's rest spot once the bench stands. Returns whether a
        /// settle walk was started; false means there is nothing to settle (look-only, or no
        /// rest spot) and the normal finish stands.
        /// </summary>
        bool BeginSettle(CampPlan camp)
        {
            // There is no settle walk for a look-only job, a missing plan, a plan without a rest
            // spot, or a rest position that is not finite.
            if (campLookOnly || camp == null || !camp.HaveRest || !BuildingPlan.FinitePosition(camp.RestX, camp.RestY, camp.RestZ))
            {
                return false;
            }
            campRest = new Vector3(camp.RestX, camp.RestY, camp.RestZ);
            // While campSettling is set, DriveCamp sends every pass to DriveSettle instead of the
            // stage drivers. Marking progress keeps the stall clock from counting the walk.
            campSettling = true;
            campSettleSeconds = 0;
            MarkCampProgress();
            SayCamp(CampText("camp.settle", Site(campRest.x, campRest.z)));
            LogCamp("settle start " + Site(campRest.x, campRest.z));
            return true;
        }

        /// <summary>
        /// The last walk to the rest spot. It returns Working until the companion arrives or runs
        /// out of time, then ends the job as Done.
        /// </summary>
        CampStep DriveSettle(float dt, out bool move, out Vector3 destination,
            out float stopDistance, out string status)
        {
            campSettleSeconds += dt;
            destination = campRest;
            stopDistance = 0.4f;
            move = false;
            float away = Flat(base.transform.position, campRest);
            // The job ends either on arrival within SettleArriveMetres or once more than
            // SettleSeconds have passed.
            if (away <= SettleArriveMetres || campSettleSeconds > SettleSeconds)
            {
                // Arrived, or out of time: done either way. A companion told to stay keeps the
                // rest spot as its anchor.
                bool arrived = away <= SettleArriveMetres;
                campSettling = false;
                if (arrived && body.Mode == CompanionMode.Stay)
                {
                    // If writing the anchor fails, the error is ignored and the job still
                    // finishes.
                    try { view.GetZDO().Set("lc_anchor", campRest); }
                    catch (Exception) { }
                }
                // On a timeout, the status keeps the last camp text and nothing is said aloud.
                // Only an arrival is announced.
                status = arrived ? CampText("camp.settled", Site(campRest.x, campRest.z)) : campText;
                if (arrived){  SayCamp(status);}
                LogCamp("settle " + (arrived ? "arrived" : "timeout") + " "
                    + Site(campRest.x, campRest.z) + " away=" + away.ToString("0.0", CultureInfo.InvariantCulture));
                EndCampJob(CampStage.Done, CampPause.None);
                return CampStep.Done;
            }
            move = true;
            status = CampText("camp.settle", Site(campRest.x, campRest.z));
            campText = status;
            body.Status = status;
            return CampStep.Working;
        }

        /// <summary>
        /// Checks at dusk whether the companion should offer or start a night camp. The clock drops
        /// by 2 on each call and the body runs once it is no longer above zero, after which it is
        /// set back to 2. From then on each call runs the body and counts as two seconds in the
        /// still and home clocks.
        /// </summary>
        void CampNightTick(bool present, float distance, float leash)
        {
            campNightClock -= 2f;
            if (campNightClock > 0f)
            {
                return;
            }
            campNightClock = 2f;
            Player local = Player.m_localPlayer;
            EnvMan env = EnvMan.instance;
            // Without a present commander, a local player or an environment manager, the stillness
            // time restarts.
            if (!present || local == null || env == null)
            {
                campNightStill = 0f;
                return;
            }
            Vector3 commanderAt = local.transform.position;
            // If the commander moves more than 3 m from the last noted spot, their stillness time
            // restarts from that new spot. Otherwise 2 seconds are added.
            if (Flat(commanderAt, campNightCommanderAt) > 3f)
            {
                campNightCommanderAt = commanderAt;
                campNightStill = 0f;
            }
            else
            {
                campNightStill += 2f;
            }
            float day = env.GetDayFraction();
            // Outside dusk, the call stops after updating the stillness clock.
            if (!CampNightRules.Dusk(day))
            {
                return;  // daytime: the next dusk is asked about, not now
            }
            // The home distance, which scans nearby pieces, is refreshed every fifth dusk call,
            // that is every 10 counted seconds.
            campNightHomeClock -= 2f;
            if (campNightHomeClock <= 0f)
            {
                campNightHomeClock = 10f;
                campNightHome = HomeDistance();
            }
            // The nearest camp is the closest record within 65 m that has a bench and is not Gone.
            // It stays infinite when there is none.
            List<CampRecord> near = CampMemory.Near(
                CampBook(), base.transform.position.x, base.transform.position.z, 65f);
            float nearest = float.PositiveInfinity;
            foreach (CampRecord record in near)
            {
                if (record.Condition == ObservedPlaceCondition.Gone)
                {
                    continue;
                }
                bool bench = (record.Parts & CampParts.Bench) != 0;
                if (bench)
                {
                    nearest = Math.Min(nearest, Flat(base.transform.position,
                        new Vector3(record.X, record.Y, record.Z)));
                }
            }
            // The companion counts as idle only in Follow, Stay or Guard, with no search running,
            // no live build session, and no plan or one that may be replaced.
            bool idle = (body.Mode == CompanionMode.Follow || body.Mode == CompanionMode.Stay || body.Mode == CompanionMode.Guard)
                && search == null && (session == null || session.IsTerminal)
                && (plan == null || plan.CanReplace);
            CompanionAI mind = GetComponent<CompanionAI>();
            CampNightFacts facts = new CampNightFacts
            {
                Enabled = CampSettings.Enabled, AutoBuild = true, DayFraction = day,
                HomeDistance = campNightHome, NearestCampDistance = nearest,
                CommanderPresent = present, CommanderDistance = distance, Leash = leash,
                CommanderStillSeconds = campNightStill, Idle = idle,
                Threat = mind != null && mind.RealThreatsNow > 0,
                CampJobOpen = campActive || (campState != null
                    && (campState.Active || campState.Resumable)),
                NowTicks = CampTicks(), LastTicks = campNightLast,
            };
            CampNightDecision decision = CampNightRules.Decide(facts);
            if (decision.Action == CampNightAction.None)
            {
                return;
            }
            // The rules got an action, so its ticks become LastTicks for the next decision.
            campNightLast = facts.NowTicks;
            // An infinite home distance is shown as "?".
            string homeText = float.IsInfinity(campNightHome)
                ? "?" : campNightHome.ToString("0", CultureInfo.InvariantCulture);
            LogCamp("night " + decision.Action + " " + decision.Reason
                + " home=" + homeText + " camp="
                + (float.IsInfinity(nearest) ? "-" : nearest.ToString("0", CultureInfo.InvariantCulture)));
            // An offer only speaks. Any other action asks for a night camp at the companion's own
            // position.
            if (decision.Action == CampNightAction.Offer)
            {
                SayCamp(CampText("camp.night.offer", homeText));
                return;
            }
            CampStep answer = RequestNightCamp(base.transform.position, out string why);
            if (answer == CampStep.Refused)
            {
                // Refused: the offer is repeated with the reason.
                SayCamp(CampText("camp.night.offer", homeText) + (why.Length > 0 ? " " + why : ""));
                return;
            }
            SayCamp(CampText("camp.night.go", homeText) + (why.Length > 0 ? " " + why : ""));
        }

        /// <summary>
        /// Metres to the nearest home: the companion's kept home, or a bed the commander built
        /// within 150 metres. No home gives infinity.
        /// </summary>
        float HomeDistance()
        {
            float nearest = float.PositiveInfinity;
            try
            {
                ZDO ztate = view.GetZDO();
                // The kept home counts only when flagged and its stored position is finite.
                if (ztate.GetBool("lc_has_home", false))
                {
                    Vector3 home = ztate.GetVec3("lc_home",
                        base.transform.position);
                    if (BuildingPlan.FinitePosition(home.x, home.y, home.z))
                    {
                        nearest = Flat(base.transform.position, home);
                    }
                }
                List<Piece> found = new List<Piece>(64);
                // Beds within 150 m count only when their piece is still alive, has a Bed, was
                // created by the commander and is not an engine piece. Any failure leaves the
                // distance found so far.
                Piece.GetAllPiecesInRadius(base.transform.position, 150f, found);
                foreach (Piece piece in found)
                {
                    if (!piece || piece.GetComponent<Bed>() == null
                        || piece.GetCreator() != body.Commander || IsEnginePiece(piece))
                    {
                        continue;
                    }
                    nearest = Math.Min(nearest, Flat(base.transform.position,
                        piece.transform.position));
                }
            }
            catch (Exception) { }
            return nearest;
        }

        /// <summary>
        /// One gathering pass: the runner walks to and works the sources of the missing
        /// material; this reports its progress and ends the stage when the runner finishes or
        /// is blocked.
        /// </summary>
        CampStep DriveGather(float dt, out bool move, out Vector3 destination,
            out float stopDistance, out string status)
        {
            // The default stop distance is ExitWayFreshSeconds.
            move = false;
            destination = base.transform.position;
            stopDistance = ExitWayFreshSeconds;
            status = campText;
            CampState ztate = campState;
            if (campGather == null)
            {
                // No runner (a restarted job): back to planning.
                SetCampStage(CampStage.Planning, CampPause.None);
                campPlanAt = 0f;
                return CampStep.Working;
            }
            // Time spent gathering feeds the GatherSeconds fact in JudgeCamp.
            ztate.GatherSeconds += dt;
            CampGatherState gatherState = campGather.Tick(dt);
            // The tally is only overwritten when the runner names an item, so an empty item leaves
            // the last reported material in place.
            if (campGather.Item.Length > 0)
            {
                // What the runner reports about the current material, for the API tally.
                ztate.GatherItem = campGather.Item;
                ztate.GatherTarget = campGather.Target;
                ztate.GatherPortions = campGather.Portions;
            }
            // A new item only moves the held baseline. A rise in the held count of the same item
            // counts as progress. For example, wood going from 3 to 5 marks progress, while a
            // switch to stone at 0 just rebases.
            if (campGather.Item != campLastItem)
            {
                campLastItem = campGather.Item;
                campLastHeld = campGather.Held;
            }
            else if (campGather.Held > campLastHeld)
            {
                campLastHeld = campGather.Held;
                MarkCampProgress();          // material gathered is the forward proof this stage needed
            }
            string wantedName = ItemName(campGather.Item);
            switch (gatherState)
            {
                case CampGatherState.Finished:
                    // Gathered: back to planning, which reads the ground again.
                    campGather = null;
                    campShopping = null;
                    SetCampStage(CampStage.Planning, CampPause.None);
                    campPlanAt = 0f;
                    status = CampText("camp.gather.done");
                    SayCamp(status);
                    return CampStep.Working;
                case CampGatherState.Blocked:
                    {
                        // The runner's own pause is used, and None becomes Blocked. The job is
                        // paused with that pause and its matching text is said.
                        CampPause blocked = campGather.Pause == CampPause.None
                            ? CampPause.Blocked : campGather.Pause;
                        string detail = campGather.Detail;
                        switch (blocked)
                        {
                            case CampPause.NoTool:
                                status = CampText("camp.gather.no_tool", wantedName);
                                break;
                            case CampPause.NothingFound:
                                status = CampText("camp.gather.nothing", wantedName,
                                    campGather.Held, campGather.Target);
                                break;
                            case CampPause.NoRoom:
                                status = CampText("camp.gather.no_room", wantedName);
                                break;
                            case CampPause.Busy:
                                status = CampText("camp.gather.busy");
                                break;
                            default:
                                status = CampText("camp.blocked", CampSite(), detail);
                                break;
                        }
                        EndCampJob(CampStage.Paused, blocked);
                        SayCamp(status);
                        return CampStep.Refused;
                    }
                // While walking, the runner's destination and stop distance go to the mover.
                case CampGatherState.Walking:
                    move = true;
                    destination = campGather.Destination;
                    stopDistance = campGather.StopDistance;
                    status = CampText("camp.gather.item", wantedName,
                        campGather.Held, campGather.Target);
                    campText = status;
                    body.Status = status;
                    return CampStep.Working;
                // Any other runner state reports Waiting without movement.
                default:
                    // Working: the runner does the work until the next tick.
                    status = CampText("camp.gather.item", wantedName,
                        campGather.Held, campGather.Target);
                    campText = status;
                    return CampStep.Waiting;
            }
        }

        CampStep DriveBuild(float dt, out bool move, out Vector3 destination,
            out float stopDistance, out string status)
        {
            move = false;
            destination = base.transform.position;
            stopDistance = 0.5f;
            status = campText;
            CampState ztate = campState;
            // A handoff is only collected once it has finished, whether flagged by
            // CampHandoffUpdate or by the handoff itself. Success counts one phase; failure pauses
            // the job as Blocked.
            if (campHandoff != null)
            {
                if (campHandoffFinished || campHandoff.Finished)
                {
                    bool ok = campHandoff.Done;
                    string text = campHandoff.Text;
                    campHandoff = null;
                    campHandoffFinished = false;
                    if (!ok)
                    {
                        status = CampText("camp.smelter.blocked", text);
                        EndCampJob(CampStage.Paused, CampPause.Blocked);
                        SayCamp(status);
                        return CampStep.Refused;
                    }
                    campDone++;
                    ztate.PhasesDone = campDone;
                    MarkCampProgress();
                    campPlanAt = 0f;          // plan the next phase on the very next pass
                }
                else
                {
                    // A handoff still running keeps the job waiting in place.
                    status = CampText("camp.smelter.working", campHandoff.Text);
                    campText = status;
                    return CampStep.Waiting;
                }
            }
            BuildSession own = OwnCampSession();
            if (own != null && own.IsActive)
            {
                // A dt of 0 falls back to 0.02 before the session is evaluated.
                move = Evaluate(dt > 0f ? dt : 0.02f, out destination, out string progress);
                if (own.Done != campLastDone)
                {
                    // A placed or adopted piece counts as real, visible progress for the
                    // forward-progress cap; movement toward work does not.
                    campLastDone = own.Done;
                    MarkCampProgress();
                }
                if (own.Phase == BuildSessionPhase.Blocked)
                {
                    return BlockedCamp(own, progress, out status);
                }
                if (!own.IsTerminal)
                {
                    // The phase total is the number of needed phases in the last plan plus those
                    // done, and never less than the current phase. With 2 done and 3 needed, this
                    // shows phase 3 of 5.
                    string phase = CampText(CampTexts.PhaseKey(PhaseOf(own.CampaignId)));
                    status = CampText("camp.working", CampSite(), phase,
                        campDone + 1, Math.Max(campDone + 1,
                            campLast == null ? 1
                                : campLast.Phases.Count(p => p.Needed) + campDone))
                        + " (" + own.Done + "/" + own.Total + ")";
                    body.Status = status;
                    campText = status;
                    return CampStep.Working;
                }
            }
            // A session that stopped as Blocked or Paused without being active also goes through
            // BlockedCamp, using its reason or else Summary.
            if (own != null && (own.Phase == BuildSessionPhase.Blocked || own.Phase == BuildSessionPhase.Paused))
            {
                return BlockedCamp(own, own.Reason.Length > 0 ? own.Reason : Summary, out status);
            }
            // A finished batch hands over to the next phase below.
            if (own != null && own.Phase == BuildSessionPhase.Completed)
            {
                // A completed batch counts one phase and drops the session. Setting campLastDone
                // to -1 makes the next session's first Done count register as progress.
                campDone++;
                ztate.PhasesDone = campDone;
                MarkCampProgress();
                session = null;
                completionTold = true;
                campLastDone = -1;
            }
            else if (own != null && own.Phase == BuildSessionPhase.Cancelled)
            {
                // A live session that another command cancelled out from under the job: stop
                // here honestly instead of planning a new batch on top of it.
                status = CampText("camp.blocked", CampSite(), own.Reason);
                EndCampJob(CampStage.Paused, CampPause.Blocked);
                return CampStep.Refused;
            }
            // Between batches the companion plans the next phase itself, at most twice a second.
            if (Time.time < campPlanAt)
            {
                return CampStep.Working;
            }
            campPlanAt = Time.time + 0.5f;
            // The planning report becomes the status and is said aloud.
            CampStep step = PlanCamp(out string report, out CampPlan camp);
            status = report;
            SayCamp(report);
            if (step == CampStep.Done)
            {
                // A finished camp ends only after the settle walk, when there is one to make.
                if (BeginSettle(camp))
                {
                    return CampStep.Working;   // arranging the ground; ends after the walk
                }
                EndCampJob(CampStage.Done, CampPause.None);
                return CampStep.Done;
            }
            if (step == CampStep.Refused)
            {
                // A refusal for a missing right pauses the job as RightGone. Every other refusal
                // pauses it as Blocked.
                CampPause pause = camp != null && camp.Outcome == CampOutcome.NeedRight
                    ? CampPause.RightGone : CampPause.Blocked;
                EndCampJob(CampStage.Paused, pause);
                return CampStep.Refused;
            }
            // Any other step from planning is passed through unchanged.
            return step;
        }

        /// <summary>
        /// A blocked batch: say why, close the batch when the keeping rules ask for it, cancel
        /// the structure and count the block. Only a place block before anything stood (no
        /// phase done, no bench) moves the camp elsewhere; a shortage of materials or an
        /// interruption is not counted. Planning retries in five seconds.
        /// </summary>
        CampStep BlockedCamp(BuildSession own, string progress, out string status)
        {
            CampState ztate = campState;
            // The structure block is captured before the cancellations below, so the
            // classification sees the block as it stood when this batch stopped.
            BuildStructureBlock block = structureBlock;
            string reason = own.Reason.Length > 0 ? own.Reason : progress;
            status = CampText("camp.blocked", CampSite(), reason);
            SayCamp(status);
            // The keeping rules decide from three facts about the current plan: whether it is a
            // Structure template, whether it is terminal, and whether it has unresolved
            // operations.
            if (CampKeeping.ClosesBlockedBatch(
                plan != null && plan.Template == BuildingTemplate.Structure,
                plan != null && plan.IsTerminal,
                plan != null && plan.HasUnresolvedOperations))
            {
                AbandonBatch("camp: the blocked batch is closed with its session; the next phase adopts what stands and plans the rest");
                Flush();
            }
            CancelStructure("camp: " + reason);
            session = null;
            // Classify the block: the place, the materials, or an interruption.
            var kind = CampKeeping.Classify(
                block == BuildStructureBlock.SiteChanged || block == BuildStructureBlock.NoSite,
                block == BuildStructureBlock.NeedMaterials,
                block == BuildStructureBlock.Interrupted);
            // The camp is moved only for a site block while no phase is done and the last plan had
            // no standing bench. The resite count then rises and 12 m around the anchor are
            // avoided.
            bool resettled = kind == CampKeeping.BlockKind.Site && campDone == 0
                && !(campLast != null && (campLast.Standing & CampParts.Bench) != 0);
            if (resettled)
            {
                ztate.Resites++;
                ztate.AvoidHere(campAnchor.x, campAnchor.z, 12f);
            }
            else if (kind != CampKeeping.BlockKind.Materials && kind != CampKeeping.BlockKind.Interrupted)
            {
                ztate.Blocks++;
            }
            LogCamp("block " + kind + " blocks=" + ztate.Blocks + " resites=" + ztate.Resites
                + " " + reason);
            // Planning waits 5 seconds after a block before trying again.
            campPlanAt = Time.time + 5f;
            WriteCampState(true);
            return CampStep.Working;
        }

        /// <summary>
        /// Gentle withdrawal: cancel our own session only, avoid the anchor, pack the place up
        /// in the book, put the state slot to rest, and say why out loud once.
        /// </summary>
        CampStep AbandonCampJob(CampAbandonReason reason, out string status)
        {
            CampState ztate = campState;
            string site = CampSite();
            // Only a live session of this job is cancelled. A failure there is ignored so the
            // withdrawal still completes.
            try
            {
                BuildSession own = OwnCampSession();
                if (own != null && !own.IsTerminal)
                {
                    CancelStructure("camp abandoned: " + reason);
                }
            }
            catch (Exception) { }
            // The 12 m around the anchor are avoided so this spot is not chosen again.
            ztate.AvoidHere(campAnchor.x, campAnchor.z, 12f);
            ObservedPlaceBook book = CampBook();
            // The place record is packed up only when the job has a positive place id and a book
            // is available.
            if (book != null && ztate.PlaceId > 0)
            {
                CampMemory.PackUp(book, ztate.PlaceId, CampTicks());
            }
            EndCampJob(CampStage.Abandoned, CampPause.None);
            status = CampText("camp.abandon", site, CampText(CampTexts.ReasonKey(reason)));
            SayCamp(status);
            LogCamp("abandon " + reason);
            // The caller always receives Refused, after the job has ended as Abandoned.
            return CampStep.Refused;
        }
    }
}
