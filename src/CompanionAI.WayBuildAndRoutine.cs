/*
 * Runs two companion behaviours: getting past an obstacle, and a daily routine. For a rock, stand
 * points are sampled around the rock and a retry budget is kept for each rock. For a way over an
 * obstacle, a stair plan is made and cached, then driven tick by tick through CompanionBuilding
 * until ObstacleFinishWay closes it. The routine re-evaluates a DailyRoutine decision every
 * quarter second from a freshly built input and then walks home, rests, returns to post, or arms
 * or ends routine work. The rock and way finish methods act only while obsPhase is in their phase,
 * and the ZDO "lc_last_command" stamp is used to notice a newer player command.
 */
using System;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        private bool ObstaclePickRockStand(NativeHarvestTarget target, ItemDrop.ItemData tool, out Vector3 stand)
        {
            // The out value is set before any early return, so a false result still leaves the
            // companion's own position in stand.
            stand = transform.position;
            if (target == null || !target.HitCollider || ZoneSystem.instance == null || Pathfinding.instance == null)
                return false;
            // The anchor is the point on the rock's hit collider closest to where the tool swings
            // from, which is the body position raised by the attack height.
            var anchor = NativeHarvestAlternativeSources.ClosestPoint(
                target.HitCollider, transform.position
                    + Vector3.up * tool.m_shared.m_attack.m_attackHeight);
            // A NaN x component is read as "no closest point", and no stand is searched.
            if (float.IsNaN(anchor.x))
                return false;
            // need is the horizontal stand-off from the anchor, derived from the tool's attack
            // range.
            float need = ObstacleRockRules.StandOff(
                tool.m_shared.m_attack.m_attackRange);
            var bearings = ObstacleRockRules.Bearings();
            // These four arrays run parallel to bearings. Index i describes the probe at
            // bearings[i], and heights[i] is NaN when no ground could be read there.
            float[] heights = new float[bearings.Length];
            var open = new bool[bearings.Length];
            var sideX = new float[bearings.Length];
            var sideZ = new float[bearings.Length];
            // hitHeight is the ground height under the anchor, or the anchor's own y when no
            // ground height is returned. It is passed to Choose with the per-bearing heights.
            float hitHeight = ZoneSystem.instance.GetGroundHeight(anchor, out float anchorH)
                ? anchorH : anchor.y;
            for (int i = 0; i < bearings.Length; i++)
            {
                // Sin gives x and Cos gives z, so 0° points along +z and 90° along +x. With need 2
                // and bearing 90, the probe is the anchor plus (2, 0, 0).
                float a = bearings[i] * Mathf.Deg2Rad;
                var probe = anchor + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * need;
                sideX[i] = probe.x;
                sideZ[i] = probe.z;
                // An unloaded zone or missing ground leaves open[i] false and the height NaN, so
                // Choose can skip that bearing.
                if (!ZoneSystem.instance.IsZoneLoaded(probe)
                    || !ZoneSystem.instance.GetGroundHeight(
                        probe, out float standY))
                {
                    heights[i] = float.NaN;
                    continue;
                }
                heights[i] = standY;
                probe.y = standY;
                // A side counts as open only if four things hold. The ground height must suit the
                // anchor height. A 0.4-radius capsule from 0.55 to 1.45 above the ground must
                // touch no RockSolidMask collider. Liquid must sit more than 0.05 below the
                // ground. A path must exist. HavePath runs last, so it is called only after the
                // cheaper checks pass.
                open[i] = HarvestStandRules.StandHeightOk(standY, anchor.y)
                    && !Physics.CheckCapsule(
                        probe + Vector3.up * 0.55f, probe + Vector3.up * 1.45f,
                        0.4f, RockSolidMask, QueryTriggerInteraction.Ignore)
                    && Floating.GetLiquidLevel(probe, 0f, LiquidType.All)
                        < standY - 0.05f
                    && HavePath(probe);
            }
            // Choose receives the companion's current bearing from the anchor and the coordinates
            // of stands already refused. A negative index means no side qualifies.
            int index = ObstacleRockStands.Choose(
                ObstacleRockRules.BearingOf(anchor.x, anchor.z,
                    transform.position.x, transform.position.z),
                hitHeight, bearings, heights, open, sideX, sideZ,
                rockRefusedX, rockRefusedZ);
            if (index < 0)
                return false;
            // The stand takes the ground height of the chosen bearing, not the anchor's height.
            stand = new Vector3(sideX[index], heights[index], sideZ[index]);
            return true;
        }

        /// <summary>The same rock may retry up to two new stand-offs; another rock protects its own bounded session.</summary>
        private bool ObstacleRockRetryScheduled(long id)
        {
            // A different rock id resets the budget to two, so each rock counts its own retries.
            // For id 7 the first call leaves 1, the second 0, and the third returns false and
            // clears rockRetryReady.
            if (rockRetryId != id)
            {
                rockRetryId = id;
                rockRetriesLeft = 2;
            }
            if (rockRetriesLeft <= 0)
            {
                rockRetryReady = false;
                return false;
            }

            rockRetriesLeft--;
            rockRetryReady = true;
            // The retry may start no sooner than eight seconds from now; ObstacleBreakSpent
            // enforces this wait.
            rockRetryAfter = Time.time + 8f;
            return true;
        }

        /// <summary>
        /// A break is spent once the book reports a failure or enough runs (three for a multi-part
        /// obstacle, one otherwise). The exception is a pending retry for this same id and kind
        /// whose wait has passed. A single-part rock broken once, with a retry ready and now ≥
        /// rockRetryAfter, is not spent; before that time it is.
        /// </summary>
        private bool ObstacleBreakSpent(in ObstacleFacts facts, float now)
            => (obsBook.BreakFailed(facts.Id)
                    || obsBook.BreakRuns(facts.Id) >= (facts.MultiPart ? 3 : 1))
                && (!rockRetryReady || rockRetryId != facts.Id
                    || !ObstacleRockRules.OwnKind(facts.Kind)
                    || now < rockRetryAfter);
        private void ObstacleFinishRock(bool success, RockFail fail, string why)
        {
            // The phase guard makes a second finish call a no-op. The phase is cleared before
            // anything is said or recorded.
            if (obsPhase != ObsPhase.RockBreak) return;
            obsPhase = ObsPhase.None;
            body.ClearHarvestAttack();
            // The id is copied once so that the book, the diagnostics and every spoken line refer
            // to the same obstacle.
            long obstacleId = obsId;
            obsBook.NoteBreakFinished(obstacleId, success, Time.time);
            CompanionDiagnostics.Record(body, "obstacle-rock-end",
                (success ? "ok" : "not finished " + fail) + "; swings="
                + rockSession.Landed + "/" + rockSession.MaxSwings
                + "; parts=" + rockSession.SubRound
                + "; refusedStands=" + rockSession.RefusedStands
                + (why.Length > 0 ? "; " + why : ""));
            // Targets are dropped on every outcome, including the early return for threats and new
            // orders below.
            rockTarget = null;
            rockRoot = null;
            if (success)
            {
                ObstacleSay(ObstacleText.Format(
                    ObsText("obstacle.done", "Путь свободен: {0} убран",
                        "The way is clear: {0} is gone"),
                    ObstacleClassifier.What(obsProbe.Facts.Kind, ObsEnglish)),
                    "done", obstacleId, false);
            }
            else if (fail == RockFail.Threat || fail == RockFail.NewOrder)
            {
                // A separate owner finishes the exchange; an old order
                // keeps its own speech and cleanup. Do not relabel
                // either as a geometry refusal.
                return;
            }
            else if ((fail == RockFail.Stands || fail == RockFail.Time
                    || fail == RockFail.Character)
                && rockSession.Landed == 0 && ObstacleRockRetryScheduled(obstacleId))
            {
                // This branch needs all three: a stand, time or character failure; no landed
                // swing; and retry budget left. Because of short-circuiting,
                // ObstacleRockRetryScheduled, which uses up a retry, runs only when the first two
                // already hold.
                ObstacleSay(ObsEnglish
                        ? "Could not get a clean swing at the rock; "
                        + "trying again from another side"
                        : "Не удаётся ударить по камню с этого места; "
                        + "попробую ещё раз с другой стороны",
                    "rock-failed", obstacleId, false);
            }
            else
            {
                // Any other failure is spoken as blocked. A tool failure is reported as a worn
                // tool, and everything else as an earlier failed break.
                var tool = ObstacleToolWord(NativeToolSkill.Pickaxes);
                var blocked = new ObstacleDecision
                {
                    Rung = ObstacleRung.Blocked,
                    Reason = fail == RockFail.Tool
                        ? ObstacleReason.ToolWorn
                        : ObstacleReason.BreakFailedBefore
                };
                ObstacleSay(ObstacleText.BlockedText(obsProbe.Facts.Kind,
                    blocked, ObsEnglish, tool, ObsText)
                    + (why.Length > 0 ? " (" + why + ")" : ""),
                    "rock-failed", obstacleId, true);
            }
        }

        private WayPlan ObstaclePlanWay(in ObstacleProbeResult probe)
        {
            // This value is returned for every refusal that does not come from the planner. None
            // of these refusals is cached, so the next call tries again.
            var refused = new WayPlan { Outcome = WayOutcome.Unsupported };
            // A plan for the same obstacle id younger than 20 seconds is reused, whether or not it
            // was executable.
            if (obsWayCache != null && obsWayCacheId == probe.Facts.Id
                && Time.time - obsWayCacheAt < 20f) return obsWayCache;
            try
            {
                var cat = NativeArchCatalog.Current();
                // A missing or empty catalog means the piece tables are not loaded, and no plan is
                // attempted.
                if (cat == null || cat.All.Count == 0)
                {
                    refused.Outcome = WayOutcome.NoPieces;
                    refused.Detail = "the piece tables are not loaded";
                    return refused;
                }
                var world = new NativeArchWorld(body, cat, true);
                var lip = probe.WayLip;
                var dir = probe.WayDir;
                // The wood stair prefab name serves only to ask whether the hammer is ready. A
                // fixed name is used when the catalog has no such entry.
                string walkFloor = cat.TryFind(ArchRole.Stair, ArchFamily.Wood,
                    0, out var floorSpec) ? floorSpec.Prefab : "wood_stair";
                var request = new WayRequest
                {
                    LipX = lip.x, LipY = lip.y, LipZ = lip.z,
                    DirX = dir.x, DirZ = dir.z,
                    Ground = new NativeWayGround(), Catalog = cat,
                    Validator = world.Validator,
                    KnownPieces = world.Budget.KnownPieces,
                    BuildRight = ObstacleBuildRight(),
                    HammerReady = FieldShelterNative.HammerReady(
                        body, walkFloor),
                    SiteForbidden = FieldShelterNative.SiteRefusal(
                        new ArchSiteFrame(lip.x, lip.y, lip.z, 0f)).Length > 0
                };
                // The materials the budget reports as held are copied into the request's own
                // table.
                foreach (var have in world.Budget.Have)
                    request.Materials[have.Key] = have.Value;
                // Each distinct non-empty station name from the catalog is tested once. Only
                // stations with a build station in range of the lip are listed.
                foreach (var station in cat.All.Select(x => x.Station)
                    .Where(x => x.Length > 0).Distinct())
                {
                    if (CraftingStation.HaveBuildStationInRange(
                            station, lip) != null)
                        request.StationsNearby.Add(station);
                }
                var plan = ObstacleWayPlanner.Plan(request);
                obsWayCache = plan;
                obsWayCacheId = probe.Facts.Id;
                obsWayCacheAt = Time.time;
                return plan;
            }
            catch (System.Exception ex)
            {
                refused.Detail = ex.GetType().Name + ": " + ex.Message;
                return refused;
            }
        }

        private bool ObstacleBuildRight()
        {
            try
            {
                // Any exception while reading rights counts as no build right.
                return CampaignRightsAccess.Read(body)
                    .HasFlag(CampaignRights.Build);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private void ObstacleBeginWay(in ObstacleSituation s,
            in ObstacleProbeResult probe, float now)
        {
            var builder = GetComponent<CompanionBuilding>();
            // The plan stored earlier in obsWayPlan is used here, not a plan made now.
            var plan = (WayPlan?)obsWayPlan;
            long id = s.Blocker.Id;
            string refusal = "";
            if (builder == null || plan == null || !plan.Executable)
                refusal = ObsEnglish ? "no executable plan" : "нет исполнимого плана";
            else
            {
                bool started; Vector3 where; string status;
                // The first DriveWay call hands the plan to the builder with zero elapsed time. A
                // Refused step supplies its status as the refusal text.
                var first = builder.DriveWay(
                    plan, 0f, out started, out where, out status);
                if (first == FieldShelterStep.Refused) refusal = status;
                else
                {
                    // The phase, deadline, goal counter and command stamp are set before speaking.
                    // ObstacleWayStep later compares the stamp with "lc_last_command" to tell
                    // whether this build is still owned.
                    obsPhase = ObsPhase.WayBuild;
                    obsWayDeadline = now + ObsWaySeconds;
                    obsPhaseStart = now;
                    obsWaysGoal++;
                    obsWayCommand = m_nview.GetZDO().GetLong("lc_last_command", 0L);
                    // The way build is recorded in the same book as a rock break, under the
                    // blocker's id.
                    obsBook.NoteBreakStarted(id, now);
                    ObstacleSay(ObstacleText.Format(
                        ObsText("obstacle.status.way",
                            "Строю лестницу через {0}: {1} ступ. ({2})",
                            "Building stairs over {0}: {1} steps ({2})"),
                        ObstacleClassifier.What(s.Blocker.Kind, ObsEnglish),
                        plan.Steps.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ObstacleCostText(plan)), "way", id, true);
                    return;
                }
            }
            // Every path that reaches here is a refusal. It is booked as a failed attempt and
            // spoken as blocked, with the jump verdict's reason attached.
            obsBook.NoteBreakFinished(id, false, now);
            var blocked = new ObstacleDecision
            {
                Rung = ObstacleRung.Blocked,
                Reason = ObstacleReason.WayFailedBefore,
                JumpWhy = ObstacleJumpRules.ReasonOf(s.Jump.Verdict)
            };
            ObstacleSay(ObstacleText.BlockedText(s.Blocker.Kind, blocked,
                ObsEnglish, "", ObsText)
                + (refusal.Length > 0
                    ? " (" + refusal + ")" : ""), "way-refused", id, true);
        }

        /// <summary>
        /// Produces text such as "key x3, other x2", with numbers in invariant culture so the
        /// output does not depend on the locale.
        /// </summary>
        private static string ObstacleCostText(WayPlan plan)
            => string.Join(", ", plan.Cost.Select(c =>
                c.Key + " x" + c.Value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)));
        /// <summary>
        /// Returns true while the build is still working. Any abort or end returns false after
        /// ObstacleFinishWay has closed the phase.
        /// </summary>
        private bool ObstacleWayStep(float dt, float now)
        {
            var builder = GetComponent<CompanionBuilding>();
            // Without a valid network view the build counts as owned. Otherwise a changed command
            // stamp means a player command has replaced it.
            bool owned = m_nview == null || !m_nview.IsValid()
                || m_nview.GetZDO().GetLong("lc_last_command", 0L)
                    == obsWayCommand;
            if (builder == null || !owned || now > obsWayDeadline
                || body.IsDead() || observedEnemies > 0
                || realThreats > 0 || needs.UnsafeEnvironment)
            {
                // Reasons are checked in the order of the condition above. Enemies, real threats
                // and an unsafe environment are all reported as "threat".
                string why = builder == null ? "no builder"
                    : !owned ? "a new command replaced the build"
                    : now > obsWayDeadline ? "deadline"
                    : body.IsDead() ? "dead"
                    : "threat";
                // An abort asks the builder to cancel; a builder-reported end below does not.
                ObstacleFinishWay(false, why, true);
                return false;
            }
            bool needMove; Vector3 point; string status;
            // A null plan continues the way already given to the builder.
            var step = builder.DriveWay(
                null, dt, out needMove, out point, out status);
            if (step == FieldShelterStep.Working)
            {
                // The companion walks toward the point the builder asks for while it works, and
                // otherwise stands still.
                if (needMove)
                    Go(dt, point, 1.6f, true,
                        CompanionMode.Build, false, GaitGoal.Task, false);
                else
                    StopMoving();
                if (status.Length > 0) body.Status = status;
                return true;
            }
            // Any step that is neither Working nor Done counts as a failure, and the builder's
            // status becomes the reason.
            bool success = step == FieldShelterStep.Done;
            ObstacleFinishWay(success,
                success ? "built" : status, false);
            return false;
        }

        private void ObstacleFinishWay(bool success, string why,
            bool cancelBuild)
        {
            // The phase guard keeps a finish from running twice, for example from an abort and
            // then a builder end.
            if (obsPhase != ObsPhase.WayBuild) return;
            obsPhase = ObsPhase.None;
            var builder = GetComponent<CompanionBuilding>();
            // The builder cancels only when the caller asks. CancelWayIfOurs is given the reason
            // text.
            if (cancelBuild) builder?.CancelWayIfOurs(why);
            obsBook.NoteBreakFinished(obsId, success, Time.time);
            CompanionDiagnostics.Record(body, "obstacle-way-end",
                (success ? "ok" : "not finished") + "; " + why);
            if (success)
                ObstacleSay(ObsText("obstacle.way.done",
                    "Лестница готова: путь открыт",
                    "The stairs are ready: the way is open"),
                    "way-done", obsId, false);
            else
                ObstacleSay(ObstacleText.Format(
                    ObsText("obstacle.blocked", "Не могу пройти: {0}: {1}",
                        "I cannot get through: {0}: {1}"),
                    ObstacleClassifier.What(obsProbe.Facts.Kind, ObsEnglish),
                    why), "way-failed", obsId, true);
        }


        private static string RoutineText(string key, string ru, string en)
            => CompanionLocalization.Text(key, ru, en);

        /// <summary>
        /// Returns true when the routine took charge of this tick. A false result leaves the tick
        /// to other behaviour.
        /// </summary>
        private bool TryDailyRoutine(float dt, Player? commander)
        {
            // Only the owner of the network object runs the routine.
            if (!m_nview.IsValid() || !m_nview.IsOwner()) return false;
            var rights = body.RoutineRights;
            long marker = body.RoutineMissionToken;
            // When there are no rest or work rights, no marker, and nothing active or ending, the
            // decision is forgotten. The next activation then evaluates at once instead of waiting
            // for the throttle.
            if ((rights & (RoutinePermissions.RestAtHome
                    | RoutinePermissions.WorkNearHome)) == 0 && marker == 0L
                && routine.Phase == RoutinePhase.Idle
                && !routineWasActive && routineEndingToken == 0L)
            {
                routineHaveDecision = false;
                return false;
            }

            var zdo = m_nview.GetZDO();
            long command = zdo.GetLong("lc_last_command", 0L);
            // The time of each new command stamp is kept so that the input can report how long ago
            // the player last gave an order.
            if (command != routineSeenCommand)
            {
                routineSeenCommand = command;
                routineCommandAt = Time.time;
            }
            bool owned = marker != 0L && body.RoutineMissionOwned;
            // A pending end is retried each tick until EndRoutineMission succeeds. The token is
            // dropped if the marker changed or the routine no longer owns the mission.
            if (routineEndingToken != 0L)
            {
                if (!owned || marker != routineEndingToken)
                    routineEndingToken = 0L;
                else
                {
                    if (body.EndRoutineMission(
                        RoutineDanger, needs.RequiresRecovery,
                        commander != null && !commander.IsDead(), body.Status))
                    {
                        routineEndingToken = 0L;
                        return true;
                    }
                    // A failed end makes this tick evaluate as if the mission were not owned.
                    owned = false;
                }
            }
            routineThink -= dt;
            bool changed = false;
            // Evaluation is throttled to every 0.25 seconds unless no decision is held.
            if (routineThink <= 0f || !routineHaveDecision)
            {
                routineThink = 0.25f;
                changed = true;
                var input = RoutineInput(commander, rights, marker, owned);
                routineDecision = routine.Evaluate(in input);
                routineHaveDecision = true;
                routineEvaluatedAt = Time.time;
                // A marker the routine does not own, with no end pending, is cleared from the
                // body.
                if (marker != 0L && !owned && routineEndingToken == 0L)
                    body.ClearRoutineMarker();
            }

            var decision = routineDecision;
            bool walking = decision.Action == RoutineAction.GoHome
                || decision.Action == RoutineAction.Rest
                || decision.Action == RoutineAction.ReturnToPost;
            // Moving from an active routine action to anything other than walking or work resets
            // the navigation and recovery state.
            if (routineWasActive && !walking
                && decision.Action != RoutineAction.Work)
                RoutineLeft();
            routineWasActive = walking
                || decision.Action == RoutineAction.Work;

            int cycles = routineCycles;
            switch (decision.Action)
            {
                case RoutineAction.GoHome:
                    m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
                    body.Survival.SetResting(false);
                    body.Status = DailyRoutineTexts.Line(decision,
                        routineRestSpot, cycles, RoutineText);
                    Go(dt, RoutineHome(), 1.5f, false,
                        null, false, GaitGoal.Task, false);
                    return true;
                case RoutineAction.Rest:
                    m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
                    body.Status = DailyRoutineTexts.Line(decision, true,
                        cycles, RoutineText);
                    // While GoToRecoveryAnchor returns true, the companion is still heading to the
                    // anchor and the rest-spot flag is true. After that it stops and rests only if
                    // its needs allow resting.
                    if (GoToRecoveryAnchor(dt))
                    {
                        routineRestSpot = true;
                        return true;
                    }
                    routineRestSpot = false;
                    StopMoving();
                    moving = false;
                    body.Survival.SetResting(needs.CanRest);
                    body.Status = DailyRoutineTexts.Line(decision, false,
                        cycles, RoutineText);
                    return true;
                case RoutineAction.ReturnToPost:
                    m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
                    body.Survival.SetResting(false);
                    body.Status = DailyRoutineTexts.Line(decision,
                        routineRestSpot, cycles, RoutineText);
                    // The post is the ZDO anchor, or the current position if none is saved.
                    Go(dt, zdo.GetVec3("lc_anchor", transform.position),
                        1.5f, false, null, false,
                        GaitGoal.Task, false);
                    return true;
                case RoutineAction.ArmWork:
                    // Arming is one-shot. The decision is cleared so the next tick evaluates
                    // again, and work is armed only on the tick that produced the decision.
                    routineHaveDecision = false;
                    if (!changed) return false;
                    if (body.TryArmRoutineForage(RoutineDayIndex(), out long armed,
                        out string refusal))
                    {
                        // routineSeenCommand takes the armed stamp. If that stamp is also written
                        // to "lc_last_command", the command timer is not reset as if the player
                        // had spoken.
                        routineSeenCommand = armed;
                        routine.NoteWorkArmed(Time.time);
                        routineCycles = body.RoutineWorkCyclesToday(RoutineDayIndex());
                        body.Status = DailyRoutineTexts.Line(decision,
                            routineRestSpot, routineCycles, RoutineText);
                    }
                    else
                    {
                        routine.NoteWorkArmRefused(Time.time);
                        // When arming is refused while the routine owns a mission, that mission is
                        // queued to end through the pending-end path above.
                        if (body.RoutineMissionOwned)
                            routineEndingToken = body.RoutineMissionToken;
                        body.Status = DailyRoutineTexts.Format(
                            "routine.line.paused", RoutineText, refusal);
                    }
                    return true;
                case RoutineAction.EndWork:
                    // Like arming, ending acts only on the tick that evaluated it.
                    routineHaveDecision = false;
                    if (!changed) return false;
                    long token = body.RoutineMissionToken;
                    string safeReason = DailyRoutineTexts.Reason(
                        decision.Reason, RoutineText);
                    body.Status = DailyRoutineTexts.Line(decision,
                        routineRestSpot, cycles, RoutineText);
                    if (token == 0L) return false; // Already not foraging.
                    // Forage is dropped only for the danger and water reasons. Other reasons end
                    // the mission without dropping it.
                    bool dropForage = decision.Reason
                            == RoutineReason.VisibleThreat
                        || decision.Reason == RoutineReason.RecentDamage
                        || decision.Reason == RoutineReason.UnsafeEnvironment
                        || decision.Reason == RoutineReason.InWater;
                    if (body.EndRoutineMission(dropForage,
                        decision.Reason == RoutineReason.NeedsRecovery,
                        commander != null && !commander.IsDead(), safeReason))
                        return true;
                    // A failed end stores the token so that the pending-end block retries it on
                    // later ticks.
                    routineEndingToken = token;
                    return false;
                default:
                    return false;
            }
        }

        private bool RoutineDeliberate(out bool walking)
        {
            walking = false;
            // Only a decision evaluated within the last second is reported. walking is true for
            // GoHome and ReturnToPost, while Rest returns true with walking false.
            if (!routineHaveDecision
                || Time.time - routineEvaluatedAt > 1f) return false;
            var a = routineDecision.Action;
            walking = a == RoutineAction.GoHome
                || a == RoutineAction.ReturnToPost;
            return walking || a == RoutineAction.Rest;
        }

        /// <summary>
        /// Danger includes any hit taken in the last ten seconds, the same window RoutineInput uses
        /// for RecentDamage.
        /// </summary>
        private bool RoutineDanger
            => observedEnemies > 0 || enemy != null || defenseThreat != null
                || needs.UnsafeEnvironment
                || Time.time - recentAttackTime < 10f;

        /// <summary>
        /// Called when the routine hands control back. It clears path-failure counters, the retry
        /// delay and the movement and recovery flags so that other behaviour starts fresh.
        /// </summary>
        private void RoutineLeft()
        {
            routineWasActive = false;
            body.Survival.CancelRecovery();
            pathFailures = 0;
            retryDelay = 0f;
            moving = recoveryActive = navigationFailureReported = false;
            StopMoving();
        }

        private int RoutineDayIndex()
        {
            // Returns -1 when the environment or network is missing, and otherwise clamps negative
            // days to 0.
            if (EnvMan.instance == null || ZNet.instance == null) return -1;
            return Math.Max(0, EnvMan.instance.GetDay());
        }

        private Vector3 RoutineHome()
            => m_nview.GetZDO().GetVec3("lc_home", transform.position);

        private DailyRoutineInput RoutineInput(Player? commander,
            RoutinePermissions rights, long marker, bool owned)
        {
            var zdo = m_nview.GetZDO();
            var env = EnvMan.instance;
            var mode = body.Mode;
            // Stay and Guard map to Post, Follow to Follow, and every other mode to Mission. The
            // distances start as NaN to mean unknown and are filled in below only when their
            // positions are valid.
            var input = new DailyRoutineInput
            {
                Now = Time.time,
                DayFraction = env != null ? env.GetDayFraction() : float.NaN,
                TimeSkipping = env != null && env.IsTimeSkipping(),
                Permissions = rights,
                Role = mode == CompanionMode.Stay || mode == CompanionMode.Guard
                    ? RoutineRole.Post
                    : mode == CompanionMode.Follow
                        ? RoutineRole.Follow
                        : RoutineRole.Mission,
                RoutineOwnsMission = owned,
                SecondsSincePlayerCommand = Time.time - routineCommandAt,
                Ready = body.StateReady && !body.PersistenceError
                    && !body.Survival.Failed,
                VisibleThreat = observedEnemies > 0 || enemy != null
                    || defenseThreat != null,
                RecentDamage = Time.time - recentAttackTime < 10f,
                UnsafeEnvironment = needs.UnsafeEnvironment,
                RequiresRecovery = needs.RequiresRecovery,
                InWater = body.IsSwimming() || body.InWater(),
                Overloaded = needs.RequiresUnloading,
                InventoryLocked = body.InventoryMutationLocked,
                ConversationOpen = Plugin.IsConversationOpenFor(body),
                PerceptionLimited = perceptionLimited,
                PathBlocked = pathFailures >= 3,
                Hungry = needs.ActiveFoods == 0,
                HasEdibleFood = needs.EdibleUnits > 0,
                FollowForageConfigured = body.FollowForage,
                SavedMissionPending = zdo.GetInt("lc_resume_mode", -1) >= 0,
                MissionReturned = marker != 0L && !owned
                    && body.RoutineMissionReturned,
                DistanceToHome = float.NaN,
                CommanderDistanceToHome = float.NaN,
                DistanceToPost = float.NaN
            };
            // The home default is NaN, so a missing value fails the finite check even if the flag
            // is set.
            var home = zdo.GetVec3("lc_home", new Vector3(float.NaN,
                float.NaN, float.NaN));
            input.HasHome = zdo.GetBool("lc_has_home", false)
                && BuildingPlan.FinitePosition(home.x, home.y, home.z);
            if (input.HasHome)
            {
                input.DistanceToHome = Vector3.Distance(transform.position, home);
                if (commander != null && !commander.IsDead())
                    input.CommanderDistanceToHome = Vector3.Distance(
                        commander.transform.position, home);
            }
            // The post distance is filled only in Stay mode; Guard leaves it NaN although it maps
            // to the Post role.
            if (mode == CompanionMode.Stay)
            {
                var post = zdo.GetVec3("lc_anchor",
                    new Vector3(float.NaN, float.NaN, float.NaN));
                if (BuildingPlan.FinitePosition(post.x, post.y, post.z))
                    input.DistanceToPost = Vector3.Distance(
                        transform.position, post);
            }
            int day = RoutineDayIndex();
            // The day's cycle count is refreshed here, so status lines use the value read at the
            // last evaluation.
            routineCycles = body.RoutineWorkCyclesToday(day);
            input.WorkCyclesToday = routineCycles;
            // A saved work filter is read only when working near home is permitted and the
            // companion is not on a mission. It sets the stock cap and the target stock.
            if ((rights & RoutinePermissions.WorkNearHome) != 0
                && input.Role != RoutineRole.Mission
                && body.TryReadRoutineWorkFilter(out var filter)
                && filter != null)
            {
                input.HasSavedWorkFilter = true;
                input.StockCap = DailyRoutineRules.StockCapFor(filter.Limit);
                input.TargetStock = body.RoutineTargetStock(filter);
            }
            return input;
        }

    }
}
