/*
 * Drives the companion's movement in its polished mode and falls back to BaseAI's own MoveTo
 * whenever that mode is off, not allowed here, or throws. Gait is chosen by feeding a snapshot of
 * body, stamina, load, slope and commander motion to a gait policy, capped for terrain and applied
 * as the walk flag plus a run bit. Steering keeps a path course in the polish fields, replans it
 * when the replan rules ask, walks it corner to corner and lets a stuck ladder trigger side steps,
 * repaths, alternate approaches and jumps. Follow planning picks a formation slot and a
 * short-lived throttle that the move step then applies. PolishedFault and PolishReset clear the
 * shared state so the next frame starts clean. The swim helpers at the end measure serpents, open
 * sea, shore distance and depth for crossings.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Mask for the straight-tail obstacle ray. It is looked up on first read and cached in the
        /// static field, with zero meaning "not looked up yet".
        /// </summary>
        private static int MvStraightBlockMask
        {
            get
            {
                if (mvStraightBlockMask == 0)
                {
                    mvStraightBlockMask = LayerMask.GetMask(
                        "Default", "static_solid", "piece", "terrain");
                }
                return mvStraightBlockMask;
            }
        }

        /// <summary>
        /// Every polished entry point checks this first; without a body, or with the setting off,
        /// the legacy path runs.
        /// </summary>
        private bool PolishedEnabled
        {
            get
            {
                return MovementSettings.Enabled && body != null;
            }
        }

        /// <summary>
        /// Reports the failure, drops the course and any side-step or alternate-approach goal so
        /// nothing half-updated is reused, and clears the walk flag; the inner try keeps a second
        /// failure from escaping the handler.
        /// </summary>
        private void PolishedFault(string where, Exception ex)
        {
            MovementSettings.Fault();
            CompanionDiagnostics.Record(
                body, "movement-fault", where + ": " + ex.GetType().Name + ": " + ex.Message);
            polishHaveCourse = false;
            polishCourse.Clear();
            polishSideActive = polishAltActive = false;
            try
            {
                body.SetWalk(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts every movement sub-state back to its start. The replan time goes far into the past
        /// so the next steer sees a long time since planning.
        /// </summary>
        internal void PolishReset()
        {
            gaitState.Reset();
            polishCourse.Clear();
            polishHaveCourse = false;
            formation.Reset();
            followMotion.Reset();
            stuckLadder.Reset();
            stuckActed = StuckStep.None;
            polishSideActive = polishAltActive = false;
            polishReplanAt = -1000f;
            polishIdleSince = -1f;
            polishIdleTurning = false;
            MvWaterReset();
            MvDoorRouteReset();
            MvCatchUpReset();
            MvTerrainReset();
            MvFarRouteReset();
            MvPassReset();
            polishPivoting = mvFollowHoldPrev = mvWalkCapped = false;
            polishThrottle = 1f;
            polishThrottleUntil = -1f;
            mvJumpActedIndex = -1;
            mvJumpTriesRun = 0;
            // Only the walk flag touches the body, and it is guarded because a reset can run
            // without one.
            if (body != null)
            {
                try
                {
                    body.SetWalk(false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Ground slope under the feet, cached for 0.2 s. The ray starts 0.6 m up and reaches 1.9 m
        /// below the feet; with no hit the slope counts as flat, 0 degrees.
        /// </summary>
        private float PolishedSlope()
        {
            float now = Time.time;
            if (now - polishSlopeAt < 0.2f)
            {
                return polishSlope;
            }
            polishSlopeAt = now;
            RaycastHit hit;
            polishSlope = Physics.Raycast(
                transform.position + Vector3.up * 0.6f, Vector3.down,
                out hit, 2.5f,
                LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain"),
                QueryTriggerInteraction.Ignore)
                ? Vector3.Angle(hit.normal, Vector3.up)
                : 0f;
            return polishSlope;
        }

        /// <summary>
        /// Base speed scaled by equipment: m_speed 4 with a modifier of -0.1 gives 3.6.
        /// </summary>
        private float OwnJogSpeed()
        {
            return body.m_speed * (1f + body.GetEquipmentMovementModifier());
        }

        /// <summary>
        /// Run skill adds up to 25% and equipment counts one and a half times: m_runSpeed 7, skill
        /// 0.4 and equipment -0.1 give 7 × 1.1 × 0.85 ≈ 6.55.
        /// </summary>
        private float OwnRunSpeed()
        {
            return body.m_runSpeed
                   * (1f + body.GetSkillFactor(Skills.SkillType.Run) * 0.25f)
                   * (1f + body.GetEquipmentMovementModifier() * 1.5f);
        }

        /// <summary>
        /// Native drain per second, down to half at full Run skill, times the game's move stamina
        /// rate.
        /// </summary>
        private float OwnRunDrain()
        {
            return CompanionEvasion.NativeRunStaminaDrain
                   * Mathf.Lerp(1f, 0.5f, body.GetSkillFactor(Skills.SkillType.Run))
                   * Game.m_moveStaminaRate;
        }

        /// <summary>
        /// Gathers one frame's facts for the gait policy; commander fields only carry meaning while
        /// a commander is passed.
        /// </summary>
        private GaitInput BuildGaitInput(
            GaitGoal goal, GaitUrgency urgency, float goalDistance,
            global::Player commander, float commanderDistance, bool task)
        {
            var input = new GaitInput();
            input.Now = Time.time;
            input.Goal = goal;
            input.Urgency = urgency;
            input.GoalDistance = goalDistance;
            input.CommanderDistance = commander != null ? commanderDistance : 0f;
            // The commander counts as known only while the follow tracker sees it moving.
            input.CommanderKnown = commander != null && followMotion.Moving;
            input.CommanderSpeed = followMotion.Speed;
            // While following, jog speed is the commander's, so the companion matches its pace
            // rather than its own.
            input.JogSpeed = commander != null && goal == GaitGoal.Follow
                ? commander.m_speed * (1f + commander.GetEquipmentMovementModifier())
                : OwnJogSpeed();
            input.RunSpeed = OwnRunSpeed();
            input.Stamina = body.Stamina;
            input.MaxStamina = body.GetMaxStamina();
            input.RunDrainPerSecond = OwnRunDrain();
            // The divisor is at least 1, so a zero carry capacity cannot divide by zero.
            input.LoadFraction = body.GetInventory().GetTotalWeight()
                                 / Math.Max(1f, body.MaxCarryWeight());
            input.SlopeDegrees = PolishedSlope();
            input.InWater = body.IsSwimming() || body.InWater();
            input.Encumbered = body.IsEncumbered();
            input.NativeRunBlocked = body.IsCrouching() || body.InDodge()
                                     || (body.Evasion != null && body.Evasion.Busy);
            input.Indoors = body.InInterior();
            input.Dark = false;
            input.CombatAlert = observedEnemies > 0 || realThreats > 0;
            // a task in progress only counts as work at its own goal
            input.WorkAtGoal = task && (body.Mode == CompanionMode.Forage
                                        || body.Mode == CompanionMode.Economy
                                        || body.Mode == CompanionMode.Build);
            return input;
        }

        private bool PolishedGaitRun(
            GaitGoal goal, GaitUrgency urgency, float goalDistance,
            global::Player commander, float commanderDistance, bool task)
        {
            GaitInput input = BuildGaitInput(
                goal, urgency, goalDistance, commander, commanderDistance, task);
            // The policy decides first, then MvTerrainCap may override it. Urgent, shelter or flee
            // moves are flagged to it, and the commander is passed only while following.
            GaitDecision gait = MovementGaitPolicy.Decide(input, gaitState);
            gait = MvTerrainCap(
                gait,
                urgency == GaitUrgency.Urgent || urgency == GaitUrgency.Shelter
                || goal == GaitGoal.Flee,
                goal == GaitGoal.Follow ? commander : null);
            // Kept so PolishedSteer can take the frame's decision by ref.
            lastGait = gait;
            // Crouching wins over walk, and SetWalk is only called when the flag really changes.
            bool walk = gait.Walk && !body.IsCrouching();
            if (body.GetWalk() != walk)
            {
                body.SetWalk(walk);
            }
            // Walk is applied here as a side effect; only the run bit goes back to the caller.
            return gait.Run;
        }

        private bool LegacySprint(float distance, bool retreat)
        {
            return RuntimePolicyRules.CanSprint(
                body.Stamina, body.GetMaxStamina(), distance, retreat);
        }

        /// <summary>
        /// A flee at urgent level with no commander; if the polished path throws, the legacy sprint
        /// rule answers instead.
        /// </summary>
        private bool RetreatRun(float distance)
        {
            if (!PolishedEnabled)
            {
                return LegacySprint(distance, true);
            }
            try
            {
                return PolishedGaitRun(
                    GaitGoal.Flee, GaitUrgency.Urgent, distance, null, 0f, false);
            }
            catch (Exception ex)
            {
                PolishedFault("retreat-run", ex);
                return LegacySprint(distance, true);
            }
        }

        /// <summary>
        /// Three outcomes: legacy MoveTo when polished is off, base MoveTo with the polished run
        /// bit for task moves or places where steering is not allowed, and polished steering
        /// otherwise.
        /// </summary>
        private void GoMove(
            float dt, Vector3 target, float stopDistance, bool run,
            bool taskMovement, GaitGoal goal)
        {
            float distance = Vector3.Distance(transform.position, target);
            if (!PolishedEnabled)
            {
                base.MoveTo(dt, target, stopDistance, run && LegacySprint(distance, true));
                return;
            }

            bool final;
            // Only the local player can be the commander, and only for a follow goal.
            global::Player commander = goal == GaitGoal.Follow
                ? global::Player.m_localPlayer : null;
            try
            {
                // When run is false the gait policy below is skipped, so a walk flag left from
                // earlier would stay set; it is cleared here, except while following.
                if (!run && goal != GaitGoal.Follow && body.GetWalk())
                {
                    body.SetWalk(false);
                }
                // With run false this is false and the gait policy is not consulted.
                final = run && PolishedGaitRun(
                    goal, goal == GaitGoal.Flee ? GaitUrgency.Urgent : GaitUrgency.Normal,
                    distance, commander,
                    commander != null ? Vector3.Distance(transform.position,
                        commander.transform.position) : 0f,
                    taskMovement);
            }
            catch (Exception ex)
            {
                PolishedFault("gait", ex);
                base.MoveTo(dt, target, stopDistance, run && LegacySprint(distance, true));
                return;
            }
            if (taskMovement || !PolishedSteerAllowed())
            {
                base.MoveTo(dt, target, stopDistance, final);
                return;
            }
            try
            {
                // Steering returns false when it has no course to follow; that case and a steering
                // exception both end in base MoveTo below.
                if (PolishedSteer(dt, target, stopDistance, final, ref lastGait))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                PolishedFault("steer", ex);
            }
            base.MoveTo(dt, target, stopDistance, final);
        }

        /// <summary>
        /// Steering is only tried on the ground, out of water, not flying, and with a pathfinder
        /// present.
        /// </summary>
        private bool PolishedSteerAllowed()
        {
            return !body.IsSwimming() && !body.InWater() && !body.IsFlying()
                   && Pathfinding.instance != null && body.IsOnGround();
        }

        /// <summary>
        /// Order per frame: an active jump, a side step in progress, a replan check, steering along
        /// the course, the stuck ladder, arrival or a straight tail, slowing before turns, then the
        /// move itself. It returns false when base MoveTo should take over.
        /// </summary>
        private bool PolishedSteer(
            float dt, Vector3 target, float stopDistance, bool run, ref GaitDecision gait)
        {
            float now = Time.time;
            Vector3 pos = transform.position;
            // While a jump is running it owns the frame.
            if (mvJumpActive && MvJumpTick(dt, now))
            {
                return true;
            }
            // Read every frame, so a change to the Ledge setting applies at once.
            stuckLadder.JumpRungs = MovementExtraSettings.Ledge;
            MovementGait observedGait = run ? MovementGait.Run
                : gait.Walk ? MovementGait.Walk : MovementGait.Jog;
            // The alternate approach and the side step share the polishSideUntil deadline.
            bool alternate = polishAltActive && now < polishSideUntil;
            Vector3 routeGoal = alternate ? polishAltGoal : target;
            if (polishAltActive && now >= polishSideUntil)
            {
                polishAltActive = false;
            }
            if (polishSideActive)
            {
                // A side step ends at its deadline or within 0.35 m of its point; 0.0004 is 0.02 m
                // squared.
                if (now >= polishSideUntil
                    || Vector3.Distance(pos, polishSidePoint) < 0.35f)
                {
                    polishSideActive = false;
                }
                else
                {
                    Vector3 sideWanted = polishSidePoint - pos;
                    sideWanted.y = 0f;
                    if (sideWanted.sqrMagnitude > 0.0004f)
                    {
                        // Side steps always move without running.
                        base.MoveTowards(sideWanted.normalized, false);
                        return true;
                    }
                    polishSideActive = false;
                }
            }

            // Arrival radius is never below 0.35 m, whatever stopDistance is.
            float arrival = Math.Max(0.35f, stopDistance);
            float remaining = polishHaveCourse
                ? MovementPathRules.RemainingLength(polishCourse, pos.x, pos.z) : 0f;
            ReplanFacts facts = new ReplanFacts();
            facts.Now = now;
            facts.PlannedAt = polishReplanAt;
            facts.HaveCourse = polishHaveCourse && polishCourse.Valid;
            // A course that exists but is no longer valid counts as ended, not as missing.
            facts.PathEnded = polishHaveCourse && !polishCourse.Valid;
            facts.Stalled = stuckLadder.Level == StuckStep.Repath;
            facts.GoalMoved = polishHaveCourse
                ? MovementPathRules.Distance2(polishGoal.x, polishGoal.z,
                    routeGoal.x, routeGoal.z)
                : 0f;
            // Distance to the segment from the last corner passed to the next one; corner 0 has no
            // segment before it, so it gives 0.
            facts.OffPath = polishHaveCourse && polishCourse.Valid
                && polishCourse.Next > 0
                ? MovementPathRules.DistanceToSegment(
                    pos.x, pos.z,
                    polishCourse.X(polishCourse.Next - 1),
                    polishCourse.Z(polishCourse.Next - 1),
                    polishCourse.X(polishCourse.Next),
                    polishCourse.Z(polishCourse.Next))
                : 0f;
            facts.Remaining = remaining;
            facts.ToGoal = MovementPathRules.Distance2(pos.x, pos.z,
                routeGoal.x, routeGoal.z);
            facts.Arrival = arrival;
            if (MovementReplanRules.ShouldReplan(facts))
            {
                polishReplanAt = now;
                polishCorners.Clear();
                // If the pathfinder finds nothing, an old course is kept; without one, steering
                // gives up for this frame.
                if (!Pathfinding.instance.GetPath(
                        pos, routeGoal, polishCorners, m_pathAgentType, false, true,
                        false)
                    || polishCorners.Count == 0)
                {
                    if (!polishHaveCourse)
                    {
                        return false;
                    }
                }
                else
                {
                    PathCourse old = polishCourse;
                    // How far the old course's end lies from the new goal; 0 when there was no old
                    // course.
                    float sameGoal = polishHaveCourse && old.Count > 0
                        ? MovementPathRules.Distance2(
                            old.EndX, old.EndZ, routeGoal.x, routeGoal.z)
                        : 0f;
                    // Length of the new path in x and z only, summed corner to corner.
                    float newLength = 0f;
                    for (int i = 1; i < polishCorners.Count; i++)
                    {
                        newLength += MovementPathRules.Distance2(
                            polishCorners[i - 1].x, polishCorners[i - 1].z,
                            polishCorners[i].x, polishCorners[i].z);
                    }
                    // True only when the old course is still valid, the companion is within 1.6 of
                    // its segment, and the ladder is not demanding a repath.
                    bool talk = polishHaveCourse && old.Valid
                                && facts.OffPath <= 1.6f
                                && stuckLadder.Level != StuckStep.Repath;
                    if (MovementReplanRules.AcceptNew(
                            remaining, sameGoal, talk, newLength, true, 0f))
                    {
                        // The new course restarts at corner 0 with its plan time and goal
                        // recorded; polishGoal tracks the goal that GoalMoved is measured against.
                        polishCourse.Clear();
                        for (int i = 0; i < polishCorners.Count; i++)
                        {
                            polishCourse.Add(polishCorners[i].x,
                                polishCorners[i].y, polishCorners[i].z);
                        }
                        polishCourse.Next = 0;
                        polishCourse.PlannedAt = now;
                        polishCourse.SetGoal(routeGoal.x, routeGoal.z);
                        polishGoal = routeGoal;
                        polishHaveCourse = true;
                    }
                }
            }
            // Reached when no course was ever accepted, so base MoveTo handles the frame.
            if (!polishHaveCourse)
            {
                return false;
            }

            SteerResult steer = MovementPathRules.Steer(
                polishCourse, pos.x, pos.z, observedGait,
                Math.Max(0.35f, stopDistance), 0f);
            // The ladder watches progress, MvSupervise may raise or change the level, and Acts
            // fires a rung once per level through the stuckActed ref.
            StuckStep actedLevel = stuckLadder.Observe(now, pos.x, pos.z,
                !steer.Done, steer.Remaining);
            actedLevel = MvSupervise(actedLevel, now, pos, routeGoal, steer);
            if (stuckLadder.Acts(actedLevel, ref stuckActed))
            {
                PolishedStuckRung(actedLevel, pos, routeGoal, steer);
            }
            // A jump rung that starts a jump ends the frame so the jump tick takes over.
            if (stuckLadder.ActsJump(ref mvJumpActedIndex))
            {
                MvStuckJump(pos);
                if (mvJumpActive)
                {
                    return true;
                }
            }
            if (steer.Done)
            {
                // Within arrival plus 0.8 m of the goal counts as arrived.
                if (MovementPathRules.Distance2(pos.x, pos.z, routeGoal.x, routeGoal.z)
                    <= arrival + 0.8f)
                {
                    base.StopMoving();
                    return true;
                }
                // The smoothed course died short of the target. Walking the
                // rest straight is only right where nothing blocks it.
                Vector3 tail = routeGoal - pos;
                tail.y = 0f;
                ZoneSystem zs = ZoneSystem.instance;
                float tailY;
                // The straight tail needs solid ground at the goal more than 0.1 above sea level,
                // a tail longer than 0.02 m, no blocker within min(tail, 2) m from the body
                // centre, and safe ground over the next stretch.
                if (zs != null && zs.GetSolidHeight(routeGoal, out tailY, 1000)
                    && tailY > zs.m_waterLevel + 0.1f && tail.sqrMagnitude > 0.0004f
                    && !Physics.Raycast(body.GetCenterPoint(), tail.normalized,
                        Math.Min(tail.magnitude, 2f), MvStraightBlockMask,
                        QueryTriggerInteraction.Ignore)
                    && MvStraightOnSafe(pos, tail.normalized))
                {
                    PolishedMoveToward(MvPassCommander(pos, tail.normalized, routeGoal),
                        dt, run);
                    return true;
                }
                // If the tail is refused, a replan is forced and base MoveTo takes over.
                polishReplanAt = -1000f;
                return false;
            }
            if (observedGait == MovementGait.Run && MovementPathRules.GaitForTurn(
                    observedGait, steer.DistanceToCorner, steer.TurnAhead)
                != MovementGait.Run)
            {
                // never run into a turn: slow down first, then turn
                run = false;
            }
            // The course direction passes through the bridge and commander-pass adjustments before
            // the trail is recorded and the move is made.
            Vector3 wanted = new Vector3(steer.DirX, 0f, steer.DirZ);
            wanted = MvBridgeSteer(wanted);
            wanted = MvPassCommander(pos, wanted, routeGoal);
            MvTrailRecord();
            PolishedMoveToward(wanted, dt, run);
            return true;
        }

        // The straight cut over the next stretch must be ground that is safe
        // to stand on; water the companion would have to swim does not count.
        private bool MvStraightOnSafe(Vector3 pos, Vector3 dir)
        {
            // Samples the ground 0.75 m and 1.5 m ahead into the shared two-slot arrays; NaN means
            // "unknown" for the rule that judges them.
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return false;
            }
            // While swimming off the ground there is no ground to sample, so the stretch is
            // accepted as it is.
            if (body.IsSwimming() && !body.IsOnGround())
            {
                return true; // open water: there is no heightfield to read
            }
            // boto is true only for humanoid agents with the Water extra setting on; only then are
            // swim-depth points checked.
            bool boto = m_pathAgentType == Pathfinding.AgentType.Humanoid
                        && MovementExtraSettings.Water;
            for (int i = 0; i < 2; i++)
            {
                Vector3 at = pos + dir * (0.75f * (i + 1));
                mvStraightGround[i] = float.NaN;
                mvStraightDepth[i] = float.NaN;
                float liquid;
                if (boto && MvDepthAt(at.x, at.z, out _, out _, out liquid, true)
                    && MovementWaterRules.Classify(liquid, body.m_swimDepth)
                       == WaterClass.Swim)
                {
                    // A point classified as swim water counts as level with the companion and dry,
                    // so open water does not block the cut.
                    mvStraightGround[i] = pos.y;
                    mvStraightDepth[i] = 0f;
                    continue;
                }
                // Points in unloaded zones stay NaN.
                if (!zones.IsZoneLoaded(at))
                {
                    continue;
                }
                RaycastHit h;
                // The ray starts 1.5 m above the sample point and reaches 2 m below it; depth is
                // the liquid level above the hit point, never negative.
                if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down,
                        out h, 3.5f, TerrainGaitMask, QueryTriggerInteraction.Ignore))
                {
                    mvStraightGround[i] = h.point.y;
                    mvStraightDepth[i] = Mathf.Max(0f,
                        Floating.GetLiquidLevel(h.point, 0f, LiquidType.All) - h.point.y);
                }
            }
            return MovementPathRules.StraightOnSafe(
                pos.y, mvStraightGround, mvStraightDepth, 2);
        }

        /// <summary>
        /// A near-zero heading stops the companion. A heading far off the current facing makes it
        /// turn in place (PivotWanted, which also sees its previous answer and the speed),
        /// otherwise it moves with a rate-limited turn.
        /// </summary>
        private void PolishedMoveToward(Vector3 wanted, float dt, bool run)
        {
            wanted.y = 0f;
            if (wanted.sqrMagnitude < 0.0001f)
            {
                polishPivoting = false;
                base.StopMoving();
                return;
            }
            // when the wanted heading is too far off, turn in place first
            float vel = physicalBody != null
                ? new Vector2(physicalBody.linearVelocity.x,
                    physicalBody.linearVelocity.z).magnitude : 0f;
            float delta = MovementHeadingRules.Delta(
                MovementHeadingRules.Angle(transform.forward.x, transform.forward.z),
                MovementHeadingRules.Angle(wanted.x, wanted.z));
            polishPivoting = MovementHeadingRules.PivotWanted(polishPivoting, delta, vel);
            if (polishPivoting)
            {
                base.LookTowards(wanted.normalized);
                base.StopMoving();
                return;
            }
            base.MoveTowards(LimitedHeading(wanted, dt, 260f), run);
            // The follow throttle applies only while walking or jogging and before its deadline: a
            // throttle of 0.6 shortens the move vector to 0.6 of full.
            if (polishThrottle < 0.99f && polishThrottleUntil > Time.time && !run)
            {
                Vector3 mv = body.GetMoveDir();
                if (mv.sqrMagnitude > 0.01f)
                {
                    body.SetMoveDir(mv.normalized * polishThrottle);
                }
            }
        }

        /// <summary>
        /// Turns at most rate degrees per second toward the wanted heading. The sine and cosine
        /// build shows that angle 0 faces +z and 90 faces +x.
        /// </summary>
        private Vector3 LimitedHeading(Vector3 wanted, float dt, float rate)
        {
            wanted.y = 0f;
            if (wanted.sqrMagnitude < 0.0001f)
            {
                return transform.forward;
            }
            float current = MovementHeadingRules.Angle(
                transform.forward.x, transform.forward.z);
            float target = MovementHeadingRules.Angle(wanted.x, wanted.z);
            float step = MovementHeadingRules.GateStep(
                current, target, dt, rate, m_moveMinAngle) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(step), 0f, Mathf.Cos(step));
        }

        /// <summary>
        /// Acts on one ladder rung. The side step and the alternate approach only start when
        /// YieldPointSafe accepts their point, but every rung is recorded.
        /// </summary>
        private void PolishedStuckRung(
            StuckStep level, Vector3 pos, Vector3 goal, SteerResult steer)
        {
            switch (level)
            {
                case StuckStep.SideStep:
                    float sideX, sideZ;
                    // A point 0.9 m to the side of the steering direction, on the side SideSign
                    // picks, held for at most 0.9 s.
                    StuckLadder.SideStepPoint(
                        pos.x, pos.z, steer.DirX, steer.DirZ, stuckLadder.SideSign,
                        0.9f, out sideX, out sideZ);
                    Vector3 sidePoint;
                    if (YieldPointSafe(pos, sideX, sideZ, out sidePoint))
                    {
                        polishSidePoint = sidePoint;
                        polishSideActive = true;
                        polishSideUntil = Time.time + 0.9f;
                    }
                    break;
                case StuckStep.Repath:
                    // Drops the course and backdates the plan time so the next frame plans from
                    // scratch.
                    polishReplanAt = -1000f;
                    polishCourse.Clear();
                    polishHaveCourse = false;
                    break;
                case StuckStep.Blocked:
                    MvCaptureBlocked(
                        pos, polishGoal.sqrMagnitude > 0f ? polishGoal : goal);
                    break;
                case StuckStep.AlternateApproach:
                    float altX, altZ;
                    // A point 1.8 m from the goal, chosen by AlternateIndex, becomes the route
                    // goal for 1.6 s. The course is dropped so a path is planned to it.
                    StuckLadder.AlternatePoint(
                        goal.x, goal.z, pos.x, pos.z, 1.8f,
                        stuckLadder.AlternateIndex, out altX, out altZ);
                    Vector3 altPoint;
                    if (YieldPointSafe(pos, altX, altZ, out altPoint))
                    {
                        polishAltGoal = altPoint;
                        polishAltActive = true;
                        polishSideUntil = Time.time + 1.6f;
                        polishCourse.Clear();
                        polishHaveCourse = false;
                        polishReplanAt = -1000f;
                    }
                    break;
            }
            CompanionDiagnostics.Record(
                body, "movement-stuck", level.ToString());
        }

        // ------------------------------------------------------------- follow

        private bool PolishedFollowPlan(
            global::Player commander, out bool hold, out Vector3 followPoint,
            out bool sprint)
        {
            // The out values are set first so a false return still hands back the plain hold flag
            // and the commander's position.
            hold = holdingFollowPosition;
            followPoint = commander.transform.position;
            sprint = false;
            if (!PolishedEnabled)
            {
                return false;
            }
            try
            {
                float now = Time.time;
                Vector3 commanderPos = commander.transform.position;
                Vector3 pos = transform.position;
                // Commander velocity and the formation heading are updated every plan, even before
                // hold is decided.
                followMotion.Observe(now, commanderPos.x, commanderPos.z);
                Vector3 commanderFwd = commander.transform.forward;
                formation.Update(
                    now, commanderFwd.x, commanderFwd.z,
                    followMotion.VelocityX, followMotion.VelocityZ);
                float distance = Vector3.Distance(pos, commanderPos);
                float commanderAlong = 0f;
                float vx = physicalBody != null ? physicalBody.linearVelocity.x : 0f;
                float vz = physicalBody != null ? physicalBody.linearVelocity.z : 0f;
                float ownAlong = 0f;
                // Under 0.01 m apart there is no direction to project onto, so both along-speeds
                // stay 0.
                if (distance > 0.01f)
                {
                    float ux = (commanderPos.x - pos.x) / distance;
                    float uz = (commanderPos.z - pos.z) / distance;
                    ownAlong = vx * ux + vz * uz;
                    // Positive when the commander moves away along the line: 5 m due east and
                    // walking east at 3 m/s gives 3.
                    commanderAlong = followMotion.VelocityX * ux
                                     + followMotion.VelocityZ * uz;
                }
                // Passing the previous answer lets the hold rule keep its decision steady near its
                // thresholds.
                hold = MovementFollowRules.Hold(
                    holdingFollowPosition, distance, ownAlong, followMotion.Speed,
                    commanderAlong, mvFollowHoldPrev);
                mvFollowHoldPrev = hold;
                // Reset every plan and set only when the commander walks away within 4.5 m; the
                // 0.3 s deadline lets it lapse once planning stops.
                polishThrottle = 1f;
                polishThrottleUntil = -1f;
                if (!hold && MovementFollowRules.CommanderWalksAway(
                        followMotion.Speed, commanderAlong) && distance < 4.5f)
                {
                    // While walking, the throttle limit is the lower of walk and jog speed.
                    float walkMax = body.GetWalk()
                        ? Mathf.Min(body.m_walkSpeed, OwnJogSpeed()) : OwnJogSpeed();
                    polishThrottle = MovementFollowRules.Throttle(
                        followMotion.Speed, distance, walkMax);
                    polishThrottleUntil = now + 0.3f;
                }
                float slotX, slotZ;
                // The formation slot is tried first, with the plain left-or-right slot as
                // fallback.
                if (!MvFormationSlot(
                        commanderPos, formation.HeadingX, formation.HeadingZ,
                        followMotion.Speed, out slotX, out slotZ))
                {
                    MovementFollowRules.Slot(
                        commanderPos.x, commanderPos.z, formation.HeadingX,
                        formation.HeadingZ, followMotion.Speed, formation.Left,
                        out slotX, out slotZ);
                }
                followPoint = new Vector3(slotX, commanderPos.y, slotZ);
                // Single file replaces whatever slot was chosen.
                if (MvSingleFile())
                {
                    // one line on the trail: the companions keep behind the commander
                    MovementFollowRules.SingleFileSlot(
                        commanderPos.x, commanderPos.z, formation.HeadingX,
                        formation.HeadingZ, followMotion.Speed,
                        out slotX, out slotZ);
                    followPoint = new Vector3(slotX, commanderPos.y, slotZ);
                }
                followPoint.y = commanderPos.y;
                // Gait is only worked out while moving; holding just clears the walk flag.
                if (!hold)
                {
                    sprint = PolishedGaitRun(
                        GaitGoal.Follow, GaitUrgency.Normal,
                        Vector3.Distance(pos, followPoint), commander, distance, false);
                }
                else if (body.GetWalk())
                {
                    body.SetWalk(false);
                }
                return true;
            }
            catch (Exception ex)
            {
                PolishedFault("follow-plan", ex);
                // The failure handler may have changed state, so the plain hold flag is restored
                // before the legacy follow takes over.
                hold = holdingFollowPosition;
                return false;
            }
        }

        private void PolishedIdleLook(float dt, global::Player commander)
        {
            if (!PolishedEnabled)
            {
                return;
            }
            try
            {
                float now = Time.time;
                float vel = physicalBody != null
                    ? new Vector2(physicalBody.linearVelocity.x,
                        physicalBody.linearVelocity.z).magnitude : 0f;
                // Any movement faster than 0.3 m/s cancels idle turning and restarts the idle
                // clock.
                if (vel > 0.3f)
                {
                    polishIdleSince = -1f;
                    polishIdleTurning = false;
                    return;
                }
                if (polishIdleSince < 0f)
                {
                    polishIdleSince = now;
                }
                Vector3 dir = commander.transform.position - transform.position;
                dir.y = 0f;
                // Within 0.5 m of the commander (0.25 squared) there is no useful direction to
                // face.
                if (dir.sqrMagnitude < 0.25f)
                {
                    return;
                }
                float current = MovementHeadingRules.Angle(
                    transform.forward.x, transform.forward.z);
                float target = MovementHeadingRules.Angle(dir.x, dir.z);
                // A turn starts when the idle rule allows it from the angle gap, time idle and
                // time since the last turn; once started, it runs until within 6 degrees.
                if (!polishIdleTurning && MovementIdleRules.ShouldTurn(
                        current, target, now - polishIdleSince,
                        now - polishLastIdleTurn))
                {
                    polishIdleTurning = true;
                    polishLastIdleTurn = now;
                }
                if (!polishIdleTurning)
                {
                    return;
                }
                if (Math.Abs(MovementHeadingRules.Delta(current, target)) < 6f)
                {
                    polishIdleTurning = false;
                    return;
                }
                // Heading gives this frame's angle, which is turned into a facing vector as in
                // LimitedHeading.
                float step = MovementIdleRules.Heading(
                                 current, target, dt, false) * Mathf.Deg2Rad;
                base.LookTowards(new Vector3(Mathf.Sin(step), 0f, Mathf.Cos(step)));
            }
            catch (Exception ex)
            {
                PolishedFault("idle-look", ex);
            }
        }

        // ---------------------------------------------------------------- swim

        /// <summary>Drops every swim state.</summary>
        internal void MvSwimReset()
        {
            // Clears every swim and task-swim flag. Probe and skip times go to -1000 and the
            // since/until times to -1, so a later check finds them long past or unset.
            swActive = swWaiting = swTreading = swTurnBack = false;
            swVerdict = SwimVerdict.None;
            swBackReason = SwimRules.TurnBackReason.None;
            swProbeAt = swSeaAt = -1000f;
            swSwimSince = swStallAt = swNavUntil = -1f;
            swSkipKind = 0;
            swSkipAt = -1000f;
            swClimbUntil = -1000f;
            swClimbSaid = false;
            swNearestValid = swSerpent = swOpenSea = false;
            taskSwimActive = false;
            taskSwimVerdict = SwimVerdict.None;
            taskSwimProbeAt = -1000f;
        }

        // ------------------------------------------------------- swim wording

        /// <summary>The localized swim wording for a key.</summary>
        private static string MvSwimText(string key, string ru, string en)
        {
            return CompanionLocalization.Text(key, ru, en);
        }

        /// <summary>The stamina a swim is planned to cost, heavier with a load.</summary>
        private float MvPlanDrain()
        {
            // The planned swim cost, using the encumbered drain when carrying too much.
            return SwimRules.PlanDrain(MvSwimDrain(), body.IsEncumbered(),
                                       MvEncumberedDrain());
        }

        /// <summary>The native drain of moving while encumbered, with a
        /// fallback when it has not been read.</summary>
        private static float MvEncumberedDrain()
        {
            // A non-positive stamina rate counts as 1, and an encumbered drain that was never read
            // counts as 10 before scaling.
            float g = Game.m_moveStaminaRate > 0f ? Game.m_moveStaminaRate : 1f;
            return (float.IsNaN(NativeStaminaPricing.EncumberedDrain)
                        ? 10f : NativeStaminaPricing.EncumberedDrain) * g;
        }

        /// <summary>The reason suffix for swim wording when carrying too much.</summary>
        private string MvSwimHeavy()
        {
            // Empty when not encumbered; otherwise a suffix starting with "; " to append to a swim
            // reason.
            if (!body.IsEncumbered())
            {
                return "";
            }
            return "; " + MvSwimText("move.swim.heavy",
                "перегружен: плыву только коротко, вещи не бросаю",
                "overloaded: short swims only, I keep the load");
        }

        /// <summary>A living serpent near either end of the crossing.</summary>
        private static bool MvSwimSerpentNear(Vector3 a, Vector3 b)
        {
            // Matches serpents by m_name within 70 m of either end, compared squared (4900) to
            // avoid square roots.
            List<Character> cs = Character.GetAllCharacters();
            const float r2 = 70f * 70f;
            for (int i = 0; i < cs.Count; i++)
            {
                Character c = cs[i];
                if (c == null || c.IsDead())
                {
                    continue;
                }
                if (c.m_name != "$enemy_serpent" && c.m_name != "$enemy_bonemawserpent")
                {
                    continue;
                }
                Vector3 p = c.transform.position;
                if ((p - a).sqrMagnitude <= r2 || (p - b).sqrMagnitude <= r2)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Open sea under a point, by the world generator's biome.</summary>
        private static bool MvSwimOcean(Vector3 p)
        {
            // Without a world generator the point never counts as ocean.
            return WorldGenerator.instance != null
                   && WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false)
                      == global::Heightmap.Biome.Ocean;
        }

        /// <summary>The distance to the nearest shore around a point, or
        /// NaN when none was found within the takeoff distance. Sixteen
        /// bearings are sampled; shore is the first point with almost no water.</summary>
        private float MvSwimShore(Vector3 p)
        {
            // Bearings 22.5 degrees apart, stepped 2 m out to 40 m. Once a shore is found, later
            // bearings stop searching at that distance: after one at 12 m, the others only check
            // up to 10 m.
            float nearest = float.NaN;
            for (int i = 0; i < 16; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 360f / 16f, 0f)
                            * Vector3.forward;
                for (float t = 0f; t <= 40f && (float.IsNaN(nearest) || t < nearest); t += 2f)
                {
                    float liquid;
                    if (!MvDepthAt(p.x + d.x * t, p.z + d.z * t, out _, out _, out liquid, false))
                    {
                        break; // off the map: no verdict
                    }
                    if (liquid <= 0.05f)
                    {
                        nearest = t;
                        break;
                    }
                }
            }
            return nearest;
        }

        /// <summary>The water's measured depth under a point, or NaN when it
        /// could not be read.</summary>
        private float MvSwimDepth(Vector3 p)
        {
            // The liquid reading alone is returned; the other depth outputs are ignored.
            float liquid;
            if (!MvDepthAt(p.x, p.z, out _, out _, out liquid, false))
            {
                return float.NaN;
            }
            return liquid;
        }
    }
}
