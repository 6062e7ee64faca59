/*
 * Handles a companion that has stopped making progress, in two layers. MvStuckJump picks a rotated
 * heading, probes the ledge ahead with raycasts (MvLedgeProbe, MvHeightAt) and, if LedgeJumpGate
 * allows it, fills the shared mvJump* fields. MvJumpTick then drives the jump each frame through
 * the run-up, takeoff and airborne phases until it ends. MvCaptureBlocked turns a stall into a
 * serial-numbered MovementBlockedState, which callers read once through TakeMovementBlocked, and
 * hands it to the obstacle path. ObstacleStuckExhausted does the bookkeeping, probes the blocker
 * and builds an ObstacleSituation from settings, stamina, tools, detour and drop facts, then asks
 * ObstacleLadderRules for a decision; obsPhase keeps a second obstacle action from starting while
 * one runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Returns false when no jump is active or the jump ends on this tick, and true while it is
        /// still steering the body. A running jump first walks to a run-up point behind the
        /// takeoff; a standing jump (set by MvStuckJump) goes straight to takeoff.
        /// </summary>
        private bool MvJumpTick(float dt, float now)
        {
            if (!this.mvJumpActive) return false;
            // Ledge jumps get 4 s from start and other jumps 9 s before they are ended as
            // failures; danger or death ends them at once.
            if (now - this.mvJumpStart > (this.mvJumpLedge ? 4f : 9f) || this.body.IsDead() || this.MvDanger) { this.MvJumpEnd(false, "timeout or danger"); return false; }
            Vector3 position = base.transform.position;
            // along is the signed flat distance past the takeoff point, measured along the jump
            // direction; it is negative while the body is still behind the takeoff.
            Vector3 fromTakeoff = CompanionAI.Flat(position - this.mvJumpTakeoff);
            float along = Vector3.Dot(fromTakeoff, this.mvJumpDir);
            if (!this.mvJumpJumped)
            {
                if (this.body.IsSwimming() || !this.body.IsOnGround()) { this.MvJumpEnd(false, "not on dry ground before the jump"); return false; }
                if (!this.mvJumpStanding && !this.mvJumpRunning)
                {
                    // The run-up point is 2.4 m behind the takeoff. The companion walks there
                    // first and only switches to running once within 0.8 m, so a running jump
                    // reaches the edge with speed.
                    Vector3 runUpPoint = this.mvJumpTakeoff - this.mvJumpDir * 2.4f;
                    if (CompanionAI.Flat(runUpPoint - position).magnitude > 0.8f)
                    {
                        this.Go(dt, runUpPoint, 0.5f, false, null, false, GaitGoal.Follow, false);
                        return true;
                    }
                    this.mvJumpRunning = true;
                }
                // Aiming 1 m beyond the takeoff keeps the body moving through the takeoff point
                // instead of stopping on it. When that aim is under 0.1 m long, the jump direction
                // is used instead.
                var aim = CompanionAI.Flat(this.mvJumpTakeoff + this.mvJumpDir * 1f - position);
                if (aim.sqrMagnitude < 0.01f) aim = this.mvJumpDir;
                this.MvJumpGait();
                base.LookTowards(aim);
                // The second argument is true only for running jumps.
                base.MoveTowards(aim.normalized, !this.mvJumpStanding);
                // A running jump keeps moving until it is within 0.2 m of the takeoff point.
                if (!this.mvJumpStanding && along < -0.2f) return true;
                // Below 2.25 m/s of ground speed a running jump would fall short, so it is
                // abandoned. Standing jumps skip this check.
                if (!this.mvJumpStanding && this.MvGroundSpeed() < 2.25f) { this.MvJumpEnd(false, "too slow at the edge"); return false; }
                // Any result other than Jumped ends the attempt, and the result is included in the
                // end reason.
                var jumpResult = this.MvPaidJump();
                if (jumpResult != CompanionAI.MvJumpResult.Jumped) { this.MvJumpEnd(false, "jump refused: " + jumpResult); return false; }
                this.mvJumpJumped = true;
                // mvJumpAirAt is the reference time for every landing test below.
                this.mvJumpAirAt = now;
                return true;
            }
            // In the air the body keeps pushing along the jump direction so the horizontal carry
            // is not lost.
            base.MoveTowards(this.mvJumpDir, !this.mvJumpStanding);
            // Landing is judged once the body is grounded after a 0.25 s grace period (so ground
            // contact at takeoff does not count), or after 2.2 s in any case, or, for a water
            // entry, once it is swimming after 0.3 s.
            if ((this.body.IsOnGround() && now - this.mvJumpAirAt > 0.25f) || now - this.mvJumpAirAt > 2.2f || (this.mvJumpEntry && this.body.IsSwimming() && now - this.mvJumpAirAt > 0.3f))
            {
                // Success is measured along the jump direction from the takeoff point. A ledge hop
                // needs 0.8 m, a water entry needs 1.5 m, and a gap needs its width
                // plus 0.2 m. For example, a 2 m gap counts only if the companion lands at least
                // 2.2 m along.
                bool ok = this.mvJumpLedge ? along >= 0.8f : this.mvJumpEntry ? along >= 1.5f : along >= this.mvJumpGap + 0.2f;
                // Besides the distance, a water entry must end swimming and every other jump must
                // end out of the water.
                this.MvJumpEnd((this.mvJumpEntry ? this.body.IsSwimming() : !this.body.IsSwimming()) && ok, "along=" + CompanionAI.F1(along));
            }
            return true;
        }

        /// <summary>
        /// Exposes the latest snapshot whether or not it has been taken.
        /// </summary>
        internal MovementBlockedState MovementBlocked { get { return mvBlocked; } }

        /// <summary>
        /// Hands out each valid snapshot once: the serial is remembered in mvBlockedTaken, so a
        /// second call returns false until MvCaptureBlocked writes a new one. The out value is
        /// filled even when the call returns false.
        /// </summary>
        internal bool TakeMovementBlocked(out MovementBlockedState state)
        {
            state = mvBlocked;
            if (!mvBlocked.Valid || mvBlocked.Serial == mvBlockedTaken) return false;
            mvBlockedTaken = mvBlocked.Serial;
            return true;
        }

        /// <summary>
        /// The heading is the body's flat forward vector. If that is shorter than 0.1 m, the flat
        /// vector toward the goal is used instead. Failures are recorded rather than thrown, so a
        /// fault in the obstacle path cannot break the capture that called it.
        /// </summary>
        private void OnMovementBlocked(MovementBlockedState state)
        {
            try
            {
                Vector3 npc = new Vector3(state.NpcX, state.NpcY, state.NpcZ);
                Vector3 goal = new Vector3(state.GoalX, state.GoalY, state.GoalZ);
                Vector3 heading = base.transform.forward;
                heading.y = 0f;
                if (heading.sqrMagnitude < 0.01f) heading = goal - npc;
                heading.y = 0f;
                ObstacleStuckExhausted(npc, goal, heading.x, heading.z);
            }
            catch (Exception ex) { CompanionDiagnostics.Record(this.body, "obstacle-fault", "hook: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// The snapshot is stored in mvBlocked before it is logged and forwarded. Afterwards the
        /// per-run jump counters are cleared, so the next snapshot reports only the attempts made
        /// since this one.
        /// </summary>
        private void MvCaptureBlocked(Vector3 pos, Vector3 goal)
        {
            MovementBlockedState state = default(MovementBlockedState);
            state.Valid = true;
            // The serial rises with every capture. TakeMovementBlocked uses it to tell a new
            // snapshot from one it has already handed out.
            state.Serial = ++this.mvBlockedSerial;
            state.Time = Time.time;
            state.NpcX = pos.x; state.NpcY = pos.y; state.NpcZ = pos.z;
            state.GoalX = goal.x; state.GoalY = goal.y; state.GoalZ = goal.z;
            state.HeadX = this.mvLastHeading.x; state.HeadZ = this.mvLastHeading.z;
            state.JumpTries = this.mvJumpTriesRun;
            state.LastJump = this.mvLastJump;
            state.LastJumpReason = this.mvLastJumpReason;
            state.LastProbeHeight = this.mvLastProbeHeight;
            state.Episodes = this.stuckLadder.Episodes;
            state.Blocks = this.stuckLadder.Blocks;
            state.DistanceToGoal = CompanionAI.Flat(goal - pos).magnitude;
            mvBlocked = state;
            CompanionDiagnostics.Record(body, "movement-blocked", MovementBlockedRules.Describe(in state));
            OnMovementBlocked(mvBlocked);
            this.mvJumpTriesRun = 0;
            this.mvLastJump = JumpOutcome.NotTried;
            this.mvLastJumpReason = 0;
            // NaN marks that no ledge probe has been taken since the last snapshot.
            this.mvLastProbeHeight = float.NaN;
        }

        /// <summary>
        /// Runs only when the Ledge setting is on. The try counter is raised first, so refused
        /// tries are counted too. The base heading comes from the current course and is rotated by
        /// an angle chosen from the stuck ladder's jump index, so repeated tries look in different
        /// directions.
        /// </summary>
        private void MvStuckJump(Vector3 pos)
        {
            if (!MovementExtraSettings.Ledge) return;
            try
            {
                this.mvJumpTriesRun++;
                float headX;
                float headZ;
                if (!StuckJumpRules.TurnHeading(this.polishCourse, pos.x, pos.z, out headX, out headZ))
                {
                    this.mvLastJump = JumpOutcome.Refused;
                    return;
                }
                float newX;
                float newZ;
                StuckJumpRules.Rotate(headX, headZ, StuckJumpRules.AngleDegrees(this.stuckLadder.JumpIndex), out newX, out newZ);
                var heading = new Vector3(newX, 0f, newZ);
                // The heading is kept even if the jump is refused below, so the next snapshot
                // shows where the try looked.
                this.mvLastHeading = heading;

                // These refusals and the course refusal above leave mvLastJumpReason as it was;
                // only the stair refusal and the gate below write it.
                if (this.MvDanger || this.mvJumpActive || this.body.IsSwimming() || !this.body.IsOnGround())
                {
                    this.mvLastJump = JumpOutcome.Refused;
                    return;
                }
                if (!StairRules.JumpAllowed(this.mvSurface, this.mvSurfaceDescending))
                {
                    this.mvLastJump = JumpOutcome.Refused;
                    this.mvLastJumpReason = 3;
                    return;
                }
                var probe = this.MvLedgeProbe(pos, heading);
                // The jump apex is derived from jump force, the magnitude of gravity and the jump
                // skill factor, and the gate compares it with the probed ledge height.
                float apex = MovementTerrainRules.JumpApex(this.body.m_jumpForce, Mathf.Abs(Physics.gravity.y), this.body.GetSkillFactor(Skills.SkillType.Jump));
                bool haveCourse = Pathfinding.instance != null && this.polishHaveCourse && this.polishCourse.Valid;
                float natureMeters = 0f;
                if (haveCourse)
                {
                    // natureMeters is how much longer the remaining course is than the straight
                    // line to the goal, clamped at zero. For example, 14 m of course against 10 m
                    // straight gives 4 m, which the gate weighs against jumping.
                    float straight = CompanionAI.Flat(this.polishGoal - pos).magnitude;
                    float remaining = MovementPathRules.RemainingLength(this.polishCourse, pos.x, pos.z);
                    natureMeters = Mathf.Max(0f, remaining - straight);
                }
                var ledgeGateReason = LedgeJumpGate.Evaluate(in probe, apex, natureMeters, haveCourse, this.body.Stamina, this.body.GetMaxStamina(), this.body.IsEncumbered(), this.body.InWater());
                this.mvLastProbeHeight = probe.Height;
                // The gate's reason is stored as an int for the blocked snapshot and is also
                // logged with the probe.
                this.mvLastJumpReason = (int)ledgeGateReason;
                CompanionDiagnostics.Record(this.body, "ledge-probe", string.Concat(new string[]
                {
                    "reason=",
                    ledgeGateReason.ToString(),
                    "; height=",
                    F1(probe.Height),
                    "; top=",
                    F1(probe.TopDepth),
                    "; try=",
                    this.stuckLadder.JumpIndex.ToString()
                }));

                if (ledgeGateReason != LedgeGateReason.Jump)
                {
                    this.mvLastJump = JumpOutcome.Refused;
                    return;
                }

                // The jump is set up as a standing ledge jump with mvJumpJumped false, so the next
                // MvJumpTick goes straight to the takeoff branch without a run-up.
                this.mvJumpTakeoff = pos;
                this.mvJumpDir = heading.normalized;
                this.mvJumpLedge = true;
                this.mvJumpStanding = true;
                this.mvJumpActive = true;
                this.mvJumpJumped = false;
                this.mvJumpStart = Time.time;
                this.mvLastJump = JumpOutcome.Jumped;
                this.body.Status = MvText("move.jump.ledge", "Перепрыгиваю уступ на пути", "Jumping up a ledge on the way");
            }
            catch (Exception ex)
            {
                // After a fault the jump state is aborted, so MvJumpTick does not act on fields
                // that were only half set.
                this.PolishedFault("stuck-jump", ex);
                this.MvJumpAbort();
            }
        }

        /// <summary>
        /// Probes for a climbable ledge along the flattened direction. With no wall within 1.4 m at
        /// 0.3 m height it returns Height 0 at once, and RunUpClear keeps its default. Otherwise it
        /// looks for a flat top 0.25 m beyond the wall and, if one is found, measures its depth,
        /// the landing heights, the space ahead, hazards and headroom.
        /// </summary>
        private LedgeProbe MvLedgeProbe(Vector3 feet, Vector3 dir)
        {
            dir.y = 0f;
            dir.Normalize();
            int mask = LayerMask.GetMask(new string[]
            {
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "terrain"
            });
            // The landing and height fields start as NaN, so a value that was never measured reads
            // as unknown rather than as zero.
            var probe = new LedgeProbe
            {
                Land1 = float.NaN,
                Land2 = float.NaN,
                Land3 = float.NaN,
                FarAhead = float.NaN,
                Height = float.NaN
            };
            RaycastHit wallHit;
            bool wallFound = Physics.Raycast(feet + Vector3.up * 0.3f, dir, out wallHit, 1.4f, mask, QueryTriggerInteraction.Ignore);
            if (!wallFound)
            {
                probe.Height = 0f;
                return probe;
            }
            Vector3 past = feet + dir * (wallHit.distance + 0.25f);
            RaycastHit topHit;
            // The downward ray starts 1.6 m above feet level and reaches 0.6 m below it. The top
            // only counts when its normal has y ≥ 0.75 (about 41° of slope or less).
            bool topFound = Physics.Raycast(past + Vector3.up * 1.6f, Vector3.down, out topHit, 2.2f, mask, QueryTriggerInteraction.Ignore);
            if (topFound && topHit.normal.y >= 0.75f)
            {
                probe.TopFound = true;
                probe.Height = topHit.point.y - feet.y;
                float topY = topHit.point.y;
                float topDepth = 0f;
                // Top depth grows in 0.5 m steps up to 3 m and stops at the first step that misses
                // or lands more than 0.3 m from the top's height. For example, hits at 0.5 m and
                // 1.0 m followed by a miss at 1.5 m give a depth of 1.0 m.
                for (float step = 0.5f; step <= 3f; step += 0.5f)
                {
                    RaycastHit stepHit;
                    bool stepFound = Physics.Raycast(past + dir * step + Vector3.up * (probe.Height + 1.2f), Vector3.down, out stepHit, 3f, mask, QueryTriggerInteraction.Ignore);
                    if (!stepFound || Mathf.Abs(stepHit.point.y - topY) > 0.3f)
                    {
                        break;
                    }
                    topDepth = step;
                }
                probe.TopDepth = topDepth;
                float feetY = feet.y;
                // Landing heights are taken 0.8, 1.5 and 2.2 m past the wall, relative to the
                // feet; each is NaN when nothing flat enough is hit.
                probe.Land1 = MvHeightAt(past + dir * 0.8f, probe.Height, feetY, mask);
                probe.Land2 = MvHeightAt(past + dir * 1.5f, probe.Height, feetY, mask);
                probe.Land3 = MvHeightAt(past + dir * 2.2f, probe.Height, feetY, mask);
                // FarAhead is +Infinity when a ray 0.6 m above the top meets something within 3.2
                // m; otherwise it is the ground height 3 m past the wall.
                probe.FarAhead = (Physics.Raycast(topHit.point + Vector3.up * 0.6f, dir, 3.2f, mask, QueryTriggerInteraction.Ignore) ? float.PositiveInfinity : MvHeightAt(past + dir * 3f, probe.Height, feetY, mask));
                // The top counts as a hazard when a liquid surface lies above 0.1 m under it, when
                // it is lava, or when it is inside a fire area.
                probe.Hazard = (Floating.GetLiquidLevel(topHit.point, 0f, LiquidType.All) > topHit.point.y - 0.1f || (ZoneSystem.instance != null && ZoneSystem.instance.IsLava(topHit.point, false)) || EffectArea.IsPointInsideArea(topHit.point, EffectArea.Type.Fire, 0f) != null);
                // Headroom is clear when a 0.4 m-radius capsule from 0.55 m to 1.45 m above the
                // top touches nothing.
                probe.HeadroomClear = !Physics.CheckCapsule(topHit.point + Vector3.up * 0.55f, topHit.point + Vector3.up * 1.45f, 0.4f, mask, QueryTriggerInteraction.Ignore);
            }
            else
            {
                // A missing or too-steep top reports no ledge, and the landing fields stay NaN.
                probe.Height = 0f;
                probe.TopFound = false;
            }
            // RunUpClear is true when nothing lies within 1 m behind the body at 0.5 m height.
            probe.RunUpClear = !Physics.Raycast(feet + Vector3.up * 0.5f, -dir, 1f, mask, QueryTriggerInteraction.Ignore);
            return probe;
        }

        /// <summary>
        /// Casts down from topHeight + 1.2 m above the point, over 4.5 m. Returns the hit height
        /// relative to feetY, or NaN for a miss or for a surface with normal y below 0.75.
        /// </summary>
        private static float MvHeightAt(Vector3 point, float topHeight, float feetY, int mask)
        {
            RaycastHit hit;
            if (!Physics.Raycast(point + Vector3.up * (topHeight + 1.2f), Vector3.down, out hit, 4.5f, mask, QueryTriggerInteraction.Ignore))
                return float.NaN;
            if (hit.normal.y < 0.75f) return float.NaN;
            return hit.point.y - feetY;
        }

        private static bool ObsEnglish
        {
            // True only when the current language is exactly "en".
            get { return CompanionLocalization.CurrentLanguage == "en"; }
        }

        private static string ObsText(string key, string ru, string en)
        {
            return CompanionLocalization.Text(key, ru, en);
        }

        /// <summary>
        /// Any active phase is first finished as a failure with reason "reset", and then every
        /// phase field is cleared. obsBlockedSince set to -1 makes the next exhaustion start a
        /// fresh blocked episode.
        /// </summary>
        internal void ObstacleReset()
        {
            if (obsPhase == CompanionAI.ObsPhase.BreakWait) ObstacleFinishBreak(false, "reset");
            if (obsPhase == CompanionAI.ObsPhase.WayBuild) ObstacleFinishWay(false, "reset", true);
            if (obsPhase == CompanionAI.ObsPhase.RockBreak) ObstacleFinishRock(false, RockFail.NewOrder, "reset");
            if (obsPhase == CompanionAI.ObsPhase.Fill) ObstacleFinishFill("reset");
            obsPhase = CompanionAI.ObsPhase.None;
            obsBlockedSince = -1;
            obsBreakRoot = null;
            obsFired = false;
            rockRetryReady = false;
        }

        /// <summary>
        /// Runs at most once every 10 s and only while no obstacle phase is active. The next
        /// allowed time is set before the door check, so a door that owns the route also holds off
        /// retries. The probe direction is the flat vector toward the target.
        /// </summary>
        internal void ObstacleGoExhausted(Vector3 target)
        {
            float now = Time.time;
            if (now < obsGoNextAt || obsPhase != ObsPhase.None) return;
            obsGoNextAt = now + 10f;
            if (ObstacleDoorOwnsRoute(now)) return;
            Vector3 delta = target - base.transform.position;
            delta.y = 0f;
            ObstacleStuckExhausted(base.transform.position, target, delta.x, delta.z);
        }

        /// <summary>
        /// LadderNoteBlocked runs first and outside the try, so it still runs when obstacle
        /// handling is disabled or busy.
        /// </summary>
        internal void ObstacleStuckExhausted(Vector3 pos, Vector3 goal, float dirX, float dirZ)
        {
            LadderNoteBlocked(pos, goal);
            try
            {
                if (!ObstacleSettings.Enabled || body == null || obsPhase != ObsPhase.None) return;
                if (body.IsDead() || Time.time < 1f) return;
                if (JumpLinkOwnsRoute()) return;

                float now = Time.time;
                string oldGoal = obsBook.Goal;
                // The goal key uses the navigation command in Follow mode; otherwise it uses the
                // mode plus the goal snapped to a 4 m grid. For example, x 9 and z -7 give 2.25
                // and -1.75, which round to "2,-2".
                obsBook.SetGoal(body.Mode == CompanionMode.Follow ? "Follow:" + navigationCommand : body.Mode + ":" + Mathf.RoundToInt(goal.x / 4f) + "," + Mathf.RoundToInt(goal.z / 4f));
                // A new goal key resets the count of ways built for the goal and the route memory.
                if (oldGoal != obsBook.Goal)
                {
                    obsWaysGoal = 0;
                    obsRoutes.SetGoal(obsBook.Goal);
                }
                // The blocked episode restarts when unset or when more than 30 s have passed since
                // the last exhaustion, so short stalls separated by long gaps do not add up.
                if (obsBlockedSince < 0f || now - obsLastExhaust > 30f) obsBlockedSince = now;
                obsLastExhaust = now;

                // The cooldown, a pending rock retry and the come-closer window all return only
                // after the timing bookkeeping above has been updated.
                if (obsBook.CooldownActive(now))
                {
                    return;
                }
                if (rockRetryReady && now < rockRetryAfter)
                {
                    return;
                }
                if (now < obsComeCloseUntil)
                {
                    return;
                }
                ObstacleTranslationDefaults.EnsureRegistered();
                Vector3 heading = new Vector3(dirX, 0f, dirZ);
                // A probe that hits nothing ends the call without a decision.
                ObstacleProbeResult probe = ObstacleProbe.Measure(body, heading, ObstacleSettings.ProtectRadius);
                if (!probe.Hit)
                {
                    return;
                }
                this.obsProbe = probe;
                // The obstacle id is the root object's instance id when there is one, else the
                // probe's own id. It is written back into facts so every book lookup uses the same
                // key.
                obsId = probe.Root != null ? probe.Root.GetInstanceID() : probe.Facts.Id;
                var facts = probe.Facts; facts.Id = obsId;
                ObstacleSituation situation = BuildObstacleSituation(facts, in probe, pos, goal, now);
                var decision = ObstacleLadderRules.Decide(in situation);
                CompanionDiagnostics.Record(body, "obstacle", decision + "; kind=" + facts.Kind + "; prefab=" + facts.Prefab + "; h=" + facts.Height.ToString("0.00") + "; t=" + facts.Thickness.ToString("0.00") + "; jump=" + situation.Jump.Verdict + "; tool=" + situation.ToolBestTier + "; blocked=" + situation.BlockedSeconds.ToString("0"));
                ExecuteObstacleDecision(decision, in situation, in probe, heading, now);
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(body, "obstacle-fault", ex.GetType().Name + ": " + ex.Message);
                // Any fault puts the phase back to None, so a failed run cannot leave the
                // companion stuck in a phase.
                obsPhase = ObsPhase.None;
            }
        }

        /// <summary>
        /// Trees, logs and stumps are passed to Pick with no candidates. For other kinds, an empty
        /// string means no source. Candidates are the two fixed items plus admitted harvest items
        /// the source may yield, with no duplicates, and Pick gets a predicate that checks harvest
        /// plans again against the live index.
        /// </summary>
        private static string ObstacleBreakItem(ObstacleKind kind, Component source)
        {
            if (kind == ObstacleKind.Tree || kind == ObstacleKind.Log || kind == ObstacleKind.Stump)
            {
                return ObstacleBreakItemRules.Pick(kind, null, null);
            }

            if (source == null) return "";
            NativeResourceLive.EnsureRegistered();
            string[] legacyItems = new string[]
            {
                "CopperOre",
                "IronScrap"
            };
            var all = new List<string>();
            foreach (string legacyItem in legacyItems)
            {
                if (NativeHarvestTargets.MayYield(source, legacyItem)) all.Add(legacyItem);
            }
            NativeResourceIndex nativeResourceIndex;
            if (NativeResourceLive.TryGet(out nativeResourceIndex))
            {
                foreach (string item in nativeResourceIndex.AdmittedItems())
                {
                    if (!ObstacleBreakItemRules.IsLegacyGather(item) && !all.Contains(item))
                    {
                        if (nativeResourceIndex.Plan(item).IsHarvest && NativeHarvestTargets.MayYield(source, item)) all.Add(item);
                    }
                }
            }

            return ObstacleBreakItemRules.Pick(kind, all, (string item) =>
            {
                NativeResourceIndex idx;
                return NativeResourceLive.TryGet(out idx) && idx.Plan(item).IsHarvest;
            });
        }

        /// <summary>
        /// BlockedSeconds adds 4.5 s to the measured time, so an episode that began 2 s ago counts
        /// as 6.5 s. The tries, breaks and way limits are fixed here at 2, 3 and 1.
        /// </summary>
        private Altarex.Valheim.LivingCompanion.Core.ObstacleSituation BuildObstacleSituation(Altarex.Valheim.LivingCompanion.Core.ObstacleFacts facts, in ObstacleProbeResult probe, Vector3 pos, Vector3 goal, float now)
        {
            bool threat = observedEnemies > 0 || realThreats > 0;
            ObstacleSituation situation = new ObstacleSituation
            {
                Blocker = facts,
                EnabledJump = ObstacleSettings.Enabled,
                EnabledBreak = ObstacleSettings.BreakNatural,
                ProtectRadius = ObstacleSettings.ProtectRadius,
                DetourBudgetMeters = ObstacleSettings.DetourBudget,
                FollowMode = body.Mode == CompanionMode.Follow,
                FollowBreakDelaySeconds = ObstacleSettings.FollowBreakDelay,
                BlockedSeconds = now - obsBlockedSince + 4.5f,
                InCombat = threat,
                JumpTries = obsBook.JumpTries(facts.Id),
                JumpTriesMax = 2,
                BreaksThisGoal = obsBook.BreaksThisGoal,
                BreaksMax = 3,
                BreakFailedBefore = ObstacleBreakSpent(in facts, now) || ObstacleBreakFailedRecently(facts.Id, now),
                RefusedBefore = obsBook.Refused(facts.Id),
                OnShipOrInterior = body.GetStandingOnShip() != null || Character.InInterior(pos),
                RightToBreak = ObstacleRightToBreak()
            };

            situation.DetourExists = ObstacleDetour(pos, goal, probe.Collider, out situation.DetourExtraMeters);

            // A non-positive move stamina rate is replaced by 1 before the cost is computed.
            float cost = ObstacleJumpRules.StaminaCost(this.body.m_jumpStaminaUsage, this.body.GetEquipmentMovementModifier(), this.body.GetEquipmentJumpStaminaModifier(), Game.m_moveStaminaRate > 0f ? Game.m_moveStaminaRate : 1f);
            var jinput = new ObstacleJumpInput
            {
                ObstacleHeight = facts.Height,
                Thickness = facts.Thickness,
                JumpForce = body.m_jumpForce,
                JumpForceForward = body.m_jumpForceForward,
                Gravity = Mathf.Abs(Physics.gravity.y),
                JumpSkill01 = body.GetSkillFactor(Skills.SkillType.Jump),
                HorizontalSpeed = body.m_speed * (1f + body.GetEquipmentMovementModifier()),
                BodyRadius = 0.4f,
                Stamina = body.Stamina,
                MaxStamina = body.GetMaxStamina(),
                StaminaCost = float.IsNaN(cost) ? float.NaN : cost,
                Encumbered = body.IsEncumbered(),
                InWater = body.IsSwimming() || body.InWater(),
                InCombat = threat,
                Wet = CompanionWeather.Wet(body.GetSEMan() != null && body.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)),
                SlopeUnderFeetDegrees = ObstacleSlopeUnderFeet(),
                HeadroomClear = probe.HeadroomClear,
                RunUpClear = probe.RunUpClear,
                LandingKnown = probe.LandingKnown,
                LandingSupported = probe.LandingSupported,
                LandingHeightDelta = probe.LandingHeightDelta,
                LandingEdgeDrop = probe.LandingEdgeDrop,
                LandingLiquidDepth = probe.LandingLiquidDepth,
                LandingSlopeDegrees = probe.LandingSlopeDegrees,
                LandingHazard = probe.LandingHazard
            };
            situation.Jump = ObstacleJumpRules.Evaluate(in jinput);

            // Drop handling applies only to a ground drop with no collider. The drop is the larger
            // of the shape's depth and the landing's descent; for example, a shape of 3 m with a
            // landing delta of -4.5 m gives 4.5 m.
            if (probe.Shape == GroundShape.Drop && probe.Collider == null)
            {
                float dropMetres = probe.ShapeMetres;
                if (probe.LandingKnown && probe.LandingHeightDelta < 0f)
                    dropMetres = Mathf.Max(dropMetres, -probe.LandingHeightDelta);
                // A good landing is known, supported and free of hazards, with liquid no deeper
                // than 0.45 m, a slope of at most 42° and a further edge drop of at most 4 m.
                bool landingGood = probe.LandingKnown && probe.LandingSupported
                    && !probe.LandingHazard && probe.LandingLiquidDepth <= 0.45f
                    && probe.LandingSlopeDegrees <= 42f
                    && probe.LandingEdgeDrop <= 4f;
                // Going down counts as on the way when there is no detour or the goal is more than
                // 1 m below.
                bool pathDown = !situation.DetourExists || goal.y < pos.y - 1f;
                var cd = MistlandsNavigationRules.Descend(dropMetres, situation.DetourExists, situation.DetourExtraMeters, situation.DetourBudgetMeters, pathDown, landingGood);
                // The drop is taken only for a Route or Drop move with no threat, while not
                // swimming and not encumbered.
                situation.DropTaken = (cd.Move == CliffMove.Route || cd.Move == CliffMove.Drop) && !threat && !body.IsSwimming() && !body.IsEncumbered();
                situation.DropMetres = dropMetres;
            }

            bool breakable = ObstacleProtectionRules.IsNaturalBreakable(facts.Kind);
            if (breakable)
            {
                int bestTier;
                float durability;
                float damage;
                ObstacleToolFacts(facts.ToolSkill, out bestTier, out durability, out damage);
                situation.ToolBestTier = bestTier;
                situation.ToolDurabilityLeft = durability;
                // Swings are estimated from the blocker's health and the damage of the best
                // matching tool found above.
                situation.EstimatedSwings = ObstacleLadderRules.EstimateSwings(facts.Health, damage);
                // Rock kinds use their own executor, so no break item is chosen.
                if (ObstacleRockRules.OwnKind(facts.Kind))
                {
                    obsBreakItem = "";
                    situation.ExecutorAccepts = ObstacleRockAccepts(in probe);
                }
                else
                {
                    obsBreakItem = ObstacleBreakItem(facts.Kind, probe.Source);
                    // Other natural kinds are accepted only with a break item and in Follow mode;
                    // obsBreakWhy gives the localized reason for a refusal.
                    situation.ExecutorAccepts = obsBreakItem.Length > 0 && body.Mode == CompanionMode.Follow;
                    obsBreakWhy = situation.ExecutorAccepts ? "" : (ObsEnglish ? "a tree is felled only while I follow you (fall-zone safety)"
                        : "дерево рублю только когда иду за тобой (безопасность падения)");
                }
                // Work needs at least 40% of max stamina, for example 40 out of 100.
                situation.StaminaForWork = body.Stamina >= body.GetMaxStamina() * 0.4f;
                float zone = 18.5f;
                // A tree needs the nearest built piece to be more than 18.5 m away; other kinds
                // always pass.
                situation.FallZoneClear = facts.Kind != ObstacleKind.Tree || ObstacleProbe.NearestBuiltMeters(probe.NearPoint, zone) > zone;
            }
            else
            {
                // Non-breakable kinds get tier -1 and pass the stamina and fall-zone gates, so
                // those gates cannot block other options.
                situation.ToolBestTier = -1;
                situation.StaminaForWork = true;
                situation.FallZoneClear = true;
                obsBreakItem = "";
            }

            situation.EnabledWay = ObstacleSettings.BuildWay;
            situation.WaysMax = 1;
            situation.WaysThisGoal = obsWaysGoal;
            // A way counts as failed before if a break failed on this id or any break run happened
            // on it.
            situation.WayFailedBefore = obsBook.BreakFailed(facts.Id) || obsBook.BreakRuns(facts.Id) >= 1;
            // These defaults, and the cleared obsWayPlan, keep a plan from an earlier obstacle
            // from carrying over.
            situation.Way = WayOutcome.Unsupported;
            situation.Terrain = TerrainOutcome.NotAvailable;
            obsWayPlan = null;
            // A way is planned only for ledge or terrain blockers when the probe offers one,
            // building is enabled and there is no threat.
            if (facts.Kind == ObstacleKind.Ledge || facts.Kind == ObstacleKind.Terrain)
            {
                if (probe.HaveWay && situation.EnabledWay && !threat)
                {
                    obsWayPlan = ObstaclePlanWay(in probe);
                    situation.Way = obsWayPlan.Outcome;
                }
            }
            if (facts.Kind == ObstacleKind.Ditch && probe.HaveWay)
            {
                situation.Terrain = ObstacleTerrainFacts(facts, in probe, threat);
            }
            return situation;
        }

        private bool ObstacleRightToBreak()
        {
            try
            {
                // Any exception while reading rights counts as no right to break.
                return CampaignRightsAccess.Read(body).HasFlag(CampaignRights.Autonomy);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private float ObstacleSlopeUnderFeet()
        {
            int layerMask = LayerMask.GetMask(new string[]
            {
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "terrain"
            });
            RaycastHit hit;
            // The ray starts 0.6 m above the feet and reaches 2.5 m down; a miss gives 0°.
            if (!Physics.Raycast(base.transform.position + Vector3.up * 0.6f, Vector3.down, out hit, 2.5f, layerMask, QueryTriggerInteraction.Ignore))
            {
                return 0f;
            }
            return Vector3.Angle(hit.normal, Vector3.up);
        }

        /// <summary>
        /// Picks the highest-tier usable tool of the requested skill, preferring more durability on
        /// equal tiers; tools without durability count as 9999. Quest items, unknown tools and
        /// broken tools are skipped. The outputs stay -1, 0, 0 when nothing matches or the skill is
        /// None.
        /// </summary>
        private void ObstacleToolFacts(NativeToolSkill skill, out int bestTier, out float durability, out float damagePerSwing)
        {
            bestTier = -1;
            durability = 0f;
            damagePerSwing = 0f;
            if (skill == NativeToolSkill.None) return;
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item?.m_shared == null || item.m_dropPrefab == null || item.m_shared.m_questItem) continue;
                bool axe = item.m_shared.m_skillType == Skills.SkillType.Axes, pick = item.m_shared.m_skillType == Skills.SkillType.Pickaxes;
                NativeToolSkill itemSkill = axe ? NativeToolSkill.Axes : (pick ? NativeToolSkill.Pickaxes : NativeToolSkill.None);
                if (itemSkill != skill || !NativeToolGate.IsKnownHarvestTool(skill, item.m_dropPrefab.name)) continue;
                if (item.m_shared.m_useDurability && item.m_durability <= 0f) continue;
                int tier = item.m_shared.m_toolTier;
                float dur = item.m_shared.m_useDurability ? item.m_durability : 9999f;
                if (tier > bestTier || (tier == bestTier && dur > durability))
                {
                    bestTier = tier;
                    durability = dur;
                    HitData.DamageTypes dmg = item.GetDamage();
                    // Damage comes from the chosen tool: the pickaxe value for pickaxes, the chop
                    // value otherwise.
                    damagePerSwing = skill == NativeToolSkill.Pickaxes ? dmg.m_pickaxe : dmg.m_chop;
                }
            }
        }
    }
}
