/*
 * Plans and runs ditch filling when an obstacle blocks the way, watches whether the commander can
 * still be reached, and steers the companion to a takeoff point for jumping over a wall.
 * ObstacleTerrainFacts gathers terrain facts into a job and stores the resulting plan in
 * obsFillPlan and obsFillPlanned. ObstacleBeginFill uses that plan to start a fill on
 * CompanionTerraform and sets obsPhase to Fill; ObstacleFillStep then polls, and
 * ObstacleFinishFill closes the phase, re-profiles the ground and records the outcome in obsBook.
 * FollowNearBlocked and FollowNearSample drive nearGate for walls close to the commander, while
 * ObstacleFollowStep handles longer gaps and hands a probed direction to ObstacleStuckExhausted.
 * JumpLinkRoute rewrites the walk target by ref, planning through JumpLinkPlan and starting the
 * jump on arrival.
 */
using System;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Returns the outcome of the fill plan for one obstacle and, when planning completes,
        /// keeps the plan for ObstacleBeginFill. The gates run in a fixed order: setting off, an
        /// earlier break attempt on the same id, no terraform module or terraforming disabled, then
        /// wrong mode. Each gate returns before any world query is made.
        /// </summary>
        Core.TerrainOutcome ObstacleTerrainFacts(Core.ObstacleFacts facts, in ObstacleProbeResult probe, bool combat)
        {
            // Cleared first, so any early return or exception leaves no stale plan for
            // ObstacleBeginFill to act on.
            obsFillPlanned = false;
            try
            {
                if (!ObstacleSettings.FillDitch)
                {
                    return Core.TerrainOutcome.Disabled;
                }
                // Only one break attempt is allowed per obstacle id: a single recorded run or a
                // recorded failure is enough to refuse.
                if (obsBook.BreakRuns(facts.Id) >= 1 || obsBook.BreakFailed(facts.Id))
                {
                    return Core.TerrainOutcome.AlreadyTried;
                }
                CompanionTerraform terraform = GetComponent<CompanionTerraform>();
                if (terraform == null || !TerraformSettings.Enabled)
                {
                    return Core.TerrainOutcome.NotAvailable;
                }
                if (!CompanionTerraform.FillModeOk(body.Mode))
                {
                    return Core.TerrainOutcome.WrongMode;
                }
                CompanionTerraform.RaiseFacts raise = terraform.ReadRaiseFacts();
                Vector3 lip = probe.WayLip;
                Vector3 dir = probe.WayDir;
                // The direction is flattened. If less than 0.1 m of horizontal length remains
                // (squared under 0.01), as with a nearly vertical probe, there is no direction to
                // fill along.
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                {
                    return Core.TerrainOutcome.Unsupported;
                }
                dir.Normalize();
                float length = probe.ShapeLength;
                // Middle of the gap, used only as the centre of the search for built pieces.
                Vector3 middle = lip + dir * (length * 0.5f);
                bool warded = facts.Warded;
                bool inLocation = facts.InLocation;
                bool inDungeon = facts.InDungeon;
                bool waterBelow = false;
                // Samples three points along the gap at n = 0, 1, 2: the lip, the middle and the
                // far end. For a length of 4 m they lie 0, 2 and 4 m from the lip.
                for (int n = 0; n <= 2; n++)
                {
                    Vector3 point = lip + dir * (length * 0.5f * n);
                    // The flags only accumulate through |=, so a flag already true in facts stays
                    // true, and any one sample can set it.
                    warded |= !PrivateArea.CheckAccess(point, raise.Radius, false, false);
                    inLocation |= Location.IsInsideNoBuildLocation(point);
                    inDungeon |= Character.InInterior(point);
                    float ground;
                    // Water counts as below when the liquid level at ground height reaches above a
                    // point 5 cm under the ground, so a thin film on the surface also counts.
                    if (ZoneSystem.instance != null
                        && ZoneSystem.instance.GetGroundHeight(point, out ground)
                        && Floating.GetLiquidLevel(new Vector3(point.x, ground, point.z), 0f, LiquidType.All) > ground - 0.05f)
                    {
                        waterBelow = true;
                    }
                }
                float protectRadius = ObstacleSettings.ProtectRadius;
                // The job fixes the width at 2 m. When ProtectRadius is positive, built pieces are
                // searched within that radius plus the op radius plus 3 m; otherwise 1e+06 stands
                // for nothing built nearby. Terrain work counts as available when no tool is held
                // or when the raise facts are valid.
                Core.TerrainJob job = new Core.TerrainJob
                {
                    Action = Core.TerrainAction.Raise,
                    DepthMetres = probe.ShapeMetres,
                    LengthMetres = length,
                    WidthMetres = 2f,
                    WaterBelow = waterBelow,
                    ChangePerOpMetres = raise.ChangePerOp,
                    OpRadiusMetres = raise.Radius,
                    StoneCostPerOp = raise.StoneCost,
                    NeedsWorkbench = raise.NeedsStation,
                    NearBuiltMeters = protectRadius > 0f
                        ? ObstacleProbe.NearestBuiltMeters(middle, protectRadius + raise.Radius + 2f + 1f)
                        : 1e+06f,
                    Warded = warded,
                    InLocation = inLocation,
                    InDungeon = inDungeon,
                    RightToReshape = ObstacleBuildRight(),
                    ToolHeld = raise.ToolHeld,
                    WorkbenchNear = raise.StationNear,
                    Combat = combat,
                    ToolDurability = raise.ToolDurability,
                    Stone = raise.Stone,
                    Stamina = body.Stamina,
                    MaxStamina = body.GetMaxStamina(),
                    StaminaPerOp = raise.StaminaPerOp,
                    TerrainWorkAvailable = !raise.ToolHeld || raise.Valid
                };
                // The plan is stored before the outcome is returned; ObstacleBeginFill later reads
                // Ops and StoneNeeded from it.
                obsFillPlan = Core.ObstacleTerrainRules.Plan(in job, protectRadius);
                obsFillPlanned = true;
                return obsFillPlan.Outcome;
            }
            catch (Exception ex)
            {
                // Any fault is recorded and reported as Unsupported. obsFillPlanned is still false
                // at that point, so no fill can start from a half-built plan.
                CompanionDiagnostics.Record(body, "obstacle-fault", "fill facts: " + ex.GetType().Name + ": " + ex.Message);
                return Core.TerrainOutcome.Unsupported;
            }
        }

        /// <summary>
        /// Formats the probed depth and length with one decimal in the invariant culture, in
        /// Russian unless ObsEnglish. For example, depth 1.04 and length 3.96 give "1.0 m deep, 4.0
        /// m long".
        /// </summary>
        string ObstacleFillDetail(in ObstacleProbeResult probe)
        {
            string depth = probe.ShapeMetres.ToString("0.0", CultureInfo.InvariantCulture);
            string length = probe.ShapeLength.ToString("0.0", CultureInfo.InvariantCulture);
            if (!ObsEnglish)
            {
                return "глубина " + depth + " м, длина " + length + " м";
            }
            return depth + " m deep, " + length + " m long";
        }

        /// <summary>
        /// Starts the planned fill, or tells the player why it cannot. A fill starts only when the
        /// terraform module exists and the stored plan is Ready; every other path ends in the
        /// "fill-refused" message.
        /// </summary>
        void ObstacleBeginFill(in Core.ObstacleSituation s, in ObstacleProbeResult probe, float now)
        {
            long blockerId = s.Blocker.Id;
            string refusal = "";
            CompanionTerraform terraform = GetComponent<CompanionTerraform>();
            if (terraform == null || !obsFillPlanned || obsFillPlan.Outcome != Core.TerrainOutcome.Ready)
            {
                refusal = ObsEnglish ? "no executable plan" : "нет исполнимого плана";
            }
            else
            {
                Vector3 lip = probe.WayLip;
                Vector3 dir = probe.WayDir;
                dir.y = 0f;
                dir.Normalize();
                // The far side lies 0.25 m past the far end of the probed shape, so the far ground
                // is sampled just beyond the gap.
                Vector3 farSide = lip + dir * (probe.ShapeLength + 0.25f);
                float farGround;
                float farHeight = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(farSide, out farGround)
                    ? farGround
                    : float.NaN;
                // Fills to the lower of the lip and the far ground, never above the lip. For
                // example, a lip at 30.0 and far ground at 29.4 give a fill height of 29.4; if the
                // far ground cannot be read, the lip height is used.
                float fillHeight = float.IsNaN(farHeight) ? lip.y : Mathf.Min(lip.y, farHeight);
                int serial;
                Core.TerraformRefusal result = terraform.BeginFill(lip, farSide, fillHeight, obsFillPlan.Ops, out serial);
                if (result == Core.TerraformRefusal.None)
                {
                    // On success the serial and the current command are kept so ObstacleFillStep
                    // can tell completion apart from replacement. The start position and the
                    // direction are kept so ObstacleFinishFill can re-profile the same line.
                    obsFillSerial = serial;
                    obsFillCommand = m_nview.GetZDO().GetLong("lc_last_command", 0L);
                    obsFillDeadline = now + ObsFillSeconds;
                    obsFillStart = transform.position;
                    obsFillDir = dir;
                    obsPhase = ObsPhase.Fill;
                    obsPhaseStart = now;
                    // The break is noted as started, which makes ObstacleTerrainFacts refuse this
                    // blocker afterwards.
                    obsBook.NoteBreakStarted(blockerId, now);
                    ObstacleSay(
                        Core.ObstacleText.Format(
                            ObsText("obstacle.status.fill",
                                "Засыпаю {0}: до {1} ударов мотыгой, камня до {2}",
                                "Filling {0}: up to {1} hoe strokes, up to {2} stone"),
                            new string[]
                            {
                                ObsEnglish ? "the ditch" : "канаву",
                                (obsFillPlan.Ops + 6).ToString(CultureInfo.InvariantCulture),
                                obsFillPlan.StoneNeeded.ToString(CultureInfo.InvariantCulture)
                            }),
                        "fill", blockerId, true);
                    return;
                }
                // Uses the localized refusal text when the key is known; otherwise the enum name
                // is shown.
                Core.TerraformTexts.Entry entry;
                refusal = Core.TerraformTexts.TryGet(Core.TerraformRefusals.Key(result), out entry)
                    ? (ObsEnglish ? entry.En : entry.Ru)
                    : result.ToString();
            }
            ObstacleSay(
                Core.ObstacleText.Format(
                    ObsText("obstacle.blocked", "Не могу пройти: {0}: {1}", "I cannot get through: {0}: {1}"),
                    new string[] { Core.ObstacleClassifier.What(s.Blocker.Kind, ObsEnglish), refusal }),
                "fill-refused", blockerId, true);
        }

        /// <summary>
        /// Polls a running fill and ends it when it completes, when the module is gone, when a new
        /// command or death replaces it, or when the deadline passes. It returns false in every
        /// case. Completion is checked before replacement, so a fill that finished on the same tick
        /// is still judged as finished.
        /// </summary>
        bool ObstacleFillStep(float now)
        {
            CompanionTerraform terraform = GetComponent<CompanionTerraform>();
            // Counts as replaced when the network view is missing or invalid, or when the stored
            // last command differs from the one captured at the start of the fill.
            bool replaced = m_nview == null
                || !m_nview.IsValid()
                || m_nview.GetZDO().GetLong("lc_last_command", 0L) != obsFillCommand;
            if (terraform == null)
            {
                ObstacleFinishFill("no terraform module");
                return false;
            }
            if (terraform.FinishedSerial == obsFillSerial && !terraform.FillRunning)
            {
                ObstacleFinishFill("");
                return false;
            }
            if (replaced || body.IsDead())
            {
                ObstacleFinishFill(replaced ? "a new command replaced the fill" : "dead");
                return false;
            }
            if (now > obsFillDeadline)
            {
                ObstacleFinishFill("deadline");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Ends the Fill phase once. The phase guard makes any later call return without effect.
        /// </summary>
        void ObstacleFinishFill(string why)
        {
            if (obsPhase != ObsPhase.Fill)
            {
                return;
            }
            obsPhase = ObsPhase.None;
            CompanionTerraform terraform = GetComponent<CompanionTerraform>();
            // Finished means the module reports the same serial as the fill started here. Only
            // then is the module's own summary used and the ground re-profiled.
            bool finished = terraform != null && terraform.FinishedSerial == obsFillSerial;
            string summary = finished ? terraform.LastFillSummary : why;
            bool open = false;
            if (finished)
            {
                Core.GroundProfile profile = ObstacleReprofile(obsFillStart, obsFillDir);
                // The way counts as open only if the ground ahead now reads as Flat or Rise.
                open = profile.Shape == Core.GroundShape.Flat || profile.Shape == Core.GroundShape.Rise;
            }
            // The result is booked under obsId, not under the blocker id passed to
            // ObstacleBeginFill.
            obsBook.NoteBreakFinished(obsId, open, Time.time);
            CompanionDiagnostics.Record(body, "obstacle-fill-end",
                (open ? "ok" : "not finished") + "; " + summary
                + (finished
                    ? "; stone=" + terraform.LastFillStone.ToString() + "; strokes=" + terraform.LastFillStrokes.ToString()
                    : ""));
            if (open)
            {
                ObstacleSay(
                    Core.ObstacleText.Format(
                        ObsText("obstacle.fill.done", "Ров засыпан: путь открыт ({0})", "The ditch is filled: the way is open ({0})"),
                        new string[] { summary }),
                    "fill-done", obsId, false);
                return;
            }
            ObstacleSay(
                Core.ObstacleText.Format(
                    ObsText("obstacle.fill.failed", "Ров засыпать не вышло: {0}", "I could not fill the ditch: {0}"),
                    new string[] { summary }),
                "fill-failed", obsId, true);
        }

        /// <summary>
        /// Reads 24 ground heights along the flattened direction, at 0.25 m steps from 0.25 m to
        /// 6.0 m ahead of the feet, and classifies them against the feet height. Without a zone
        /// system, a usable direction or a feet height, it reports Flat. An unloaded zone or a
        /// missing height at any sample reports Ditch, so ground that cannot be read never counts
        /// as an open way.
        /// </summary>
        static Core.GroundProfile ObstacleReprofile(Vector3 feet, Vector3 dir)
        {
            Core.GroundProfile flat = default(Core.GroundProfile);
            flat.Shape = Core.GroundShape.Flat;
            float feetHeight;
            if (ZoneSystem.instance == null || dir.sqrMagnitude < 0.0001f
                || !ZoneSystem.instance.GetGroundHeight(feet, out feetHeight))
            {
                return flat;
            }
            float[] heights = new float[24];
            for (int i = 0; i < heights.Length; i++)
            {
                Vector3 point = feet + dir.normalized * ((i + 1) * 0.25f);
                float height;
                if (!ZoneSystem.instance.IsZoneLoaded(point) || !ZoneSystem.instance.GetGroundHeight(point, out height))
                {
                    Core.GroundProfile ditch = default(Core.GroundProfile);
                    ditch.Shape = Core.GroundShape.Ditch;
                    return ditch;
                }
                heights[i] = height;
            }
            return Core.ObstacleProfileRules.Classify(feetHeight, heights, heights.Length, 0.25f);
        }

        /// <summary>
        /// A door owns the route while a door pass is active, while the companion waits at a door
        /// (mvDoorWaitSince is at least 0), or for 35 s after a non-empty door refusal.
        /// </summary>
        bool ObstacleDoorOwnsRoute(float now)
        {
            return doorPass.Active
                || mvDoorWaitSince >= 0f
                || (doorRefusal.Length != 0 && now - doorRefusalAt < 35f);
        }

        /// <summary>
        /// Builds the layer mask once; -1 marks it as not yet built.
        /// </summary>
        static int NearLineMask
        {
            get
            {
                if (nearLineMask == -1)
                {
                    nearLineMask = LayerMask.GetMask(new string[] { "Default", "terrain", "piece", "static_solid" });
                }
                return nearLineMask;
            }
        }

        /// <summary>
        /// Returns whether nearGate judges the commander blocked at close range. If more than 3 s
        /// pass between calls, the gate is reset so old state is not carried into a new approach.
        /// Commanders outside the near band reset the gate and are never blocked here.
        /// </summary>
        bool FollowNearBlocked(Player commander)
        {
            try
            {
                float now = Time.time;
                if (now - nearTickAt > 3f)
                {
                    nearGate.Reset();
                }
                nearTickAt = now;
                if (!ObstacleSettings.Enabled || commander == null || Pathfinding.instance == null
                    || m_nview == null || !m_nview.IsValid())
                {
                    nearGate.Reset();
                    return false;
                }
                Vector3 pos = transform.position;
                Vector3 cmd = commander.transform.position;
                float distance = Vector3.Distance(pos, cmd);
                if (Core.NearReachGate.Beyond(distance))
                {
                    nearGate.Reset();
                    return false;
                }
                if (nearGate.SampleDue(now, distance))
                {
                    FollowNearSample(now, pos, cmd, distance, commander);
                }
                // Horizontal speed from the rigid body, 0 when there is none. The gate uses it to
                // see whether the body is actually moving.
                float speed = physicalBody != null
                    ? new Vector2(physicalBody.linearVelocity.x, physicalBody.linearVelocity.z).magnitude
                    : 0f;
                nearGate.Step(now, distance, speed, ObstacleDoorOwnsRoute(now));
                Core.NearReach from, to;
                // When the gate changes state, the path failure counters and movement flags are
                // cleared so normal following restarts cleanly under the new state.
                if (nearGate.TakeChange(out from, out to))
                {
                    pathFailures = 0;
                    retryDelay = 0f;
                    moving = recoveryActive = navigationFailureReported = false;
                    CompanionDiagnostics.Record(body, "follow-near",
                        from.ToString() + " -> " + to.ToString()
                        + "; commander " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m away"
                        + "; line clear=" + nearLineClear.ToString()
                        + "; full path=" + nearPathFull.ToString()
                        + (nearPathFull ? " " + nearLength.ToString("0.0", CultureInfo.InvariantCulture) + " m" : ""));
                }
                return nearGate.Blocked;
            }
            catch (Exception ex)
            {
                nearGate.Reset();
                CompanionDiagnostics.Record(body, "obstacle-fault", "follow-near: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes one reach sample for nearGate. Conditions that make the sample meaningless (death,
        /// water, ships, attachment, teleporting, interiors) reset the gate and defer it. Being
        /// airborne or having enemies around only defers it.
        /// </summary>
        void FollowNearSample(float now, Vector3 pos, Vector3 cmd, float distance, Player commander)
        {
            if (body.IsDead() || commander.IsDead()
                || body.IsSwimming() || body.InWater() || commander.IsSwimming()
                || body.IsAttached() || commander.IsAttached() || commander.IsTeleporting()
                || body.GetStandingOnShip() != null || commander.GetStandingOnShip() != null
                || commander.GetControlledShip() != null
                || Character.InInterior(pos) || Character.InInterior(cmd))
            {
                nearGate.Reset();
                nearGate.Defer(now);
                return;
            }
            if (!body.IsOnGround() || !commander.IsOnGround() || observedEnemies > 0 || realThreats > 0)
            {
                nearGate.Defer(now);
                return;
            }
            // The line counts as clear only when both the chest-height and the knee-height casts
            // miss, so a low wall or a hanging beam alone still blocks it.
            int mask = NearLineMask;
            nearLineClear =
                !Physics.Linecast(pos + Vector3.up * NearChestHeight, cmd + Vector3.up * NearChestHeight, mask, QueryTriggerInteraction.Ignore)
                && !Physics.Linecast(pos + Vector3.up * NearKneeHeight, cmd + Vector3.up * NearKneeHeight, mask, QueryTriggerInteraction.Ignore);
            nearPathFull = false;
            nearLength = 0f;
            // A full path is asked for only when the line is blocked. Its length is the sum of the
            // segments; for example, points (0,0,0), (3,0,4) and (3,0,10) give 5 + 6 = 11 m.
            if (!nearLineClear)
            {
                nearPath.Clear();
                nearPathFull = Pathfinding.instance.GetPath(pos, cmd, nearPath, m_pathAgentType, true, false, false);
                if (nearPathFull)
                {
                    for (int i = 1; i < nearPath.Count; i++)
                    {
                        nearLength += Vector3.Distance(nearPath[i - 1], nearPath[i]);
                    }
                }
            }
            nearGate.Observe(now, Core.NearReachRules.Classify(nearLineClear, nearPathFull, nearLength, distance));
        }

        /// <summary>
        /// Picks the follow status text: Detour when going round, Settled when no way was found and
        /// the companion waits, otherwise still searching.
        /// </summary>
        string FollowNearStatus()
        {
            if (nearGate.State == Core.NearReach.Detour)
            {
                return CompanionLocalization.Text("follow.near.detour",
                    "Между нами преграда — иду в обход",
                    "There is something between us - going round it");
            }
            if (nearGate.Settled)
            {
                return CompanionLocalization.Text("follow.near.sealed",
                    "Между нами стена, прохода не вижу — жду тебя здесь",
                    "A wall is between us and I see no way through - waiting here for you");
            }
            return CompanionLocalization.Text("follow.near.search",
                "Между нами стена — ищу проход",
                "A wall is between us - looking for a way through");
        }

        /// <summary>
        /// Runs at most once every 1.5 s and watches for a commander who stays unreachable while
        /// the body stalls. When followWatch says to act, it looks for a blocking obstacle and
        /// hands it to the obstacle ladder through ObstacleStuckExhausted.
        /// </summary>
        void ObstacleFollowStep(Player commander)
        {
            try
            {
                float now = Time.time;
                if (now < followWatchNextAt)
                {
                    return;
                }
                followWatchNextAt = now + 1.5f;
                if (!ObstacleSettings.Enabled || body == null || commander == null || Pathfinding.instance == null
                    || m_nview == null || !m_nview.IsValid())
                {
                    followWatch.Reset();
                    return;
                }
                Vector3 pos = transform.position;
                Vector3 cmd = commander.transform.position;
                // Watching requires Follow mode, no obstacle phase, no threats, both on dry ground
                // and not on a ship, no teleport and no door owning the route. It also waits for
                // the first second of game time.
                bool watching = body.Mode == CompanionMode.Follow
                    && obsPhase == ObsPhase.None
                    && now >= 1f
                    && !body.IsDead()
                    && !commander.IsDead()
                    && observedEnemies == 0
                    && realThreats == 0
                    && body.IsOnGround()
                    && !body.IsSwimming()
                    && !body.InWater()
                    && body.GetStandingOnShip() == null
                    && !Character.InInterior(pos)
                    && !commander.IsTeleporting()
                    && commander.IsOnGround()
                    && !commander.IsSwimming()
                    && !commander.IsAttached()
                    && commander.GetStandingOnShip() == null
                    && !ObstacleDoorOwnsRoute(now);
                Vector3 flat = cmd - pos;
                flat.y = 0f;
                float distance = flat.magnitude;
                bool fullPath = true;
                // Within 6 m no navmesh path is queried. A sealed near gate stands in for a
                // missing full path, and otherwise fullPath stays true.
                bool sealedNear = distance < 6f && nearGate.State == Core.NearReach.Sealed;
                if (watching && distance >= 6f)
                {
                    fullPath = Pathfinding.instance.GetPath(pos, cmd, followWatchPath, m_pathAgentType, true, false, false);
                }
                else if (watching && sealedNear)
                {
                    fullPath = false;
                }
                if (!followWatch.Observe(now, watching, distance, cmd.y - pos.y, fullPath, sealedNear))
                {
                    return;
                }
                // Aims at the end of a partial path when that end lies more than 0.5 m away
                // horizontally (squared over 0.25), so the probe faces where navigation stops
                // instead of straight at the commander.
                Vector3 aim = cmd;
                followWatchPath.Clear();
                if (Pathfinding.instance.GetPath(pos, cmd, followWatchPath, m_pathAgentType, false, false, false) && followWatchPath.Count > 0)
                {
                    Vector3 end = followWatchPath[followWatchPath.Count - 1];
                    Vector3 toEnd = end - pos;
                    toEnd.y = 0f;
                    if (toEnd.sqrMagnitude > 0.25f)
                    {
                        aim = end;
                    }
                }
                Vector3 heading = aim - pos;
                heading.y = 0f;
                // Falls back to the straight flat direction to the commander, and gives up if that
                // is also zero.
                if (heading.sqrMagnitude < 0.0001f)
                {
                    heading = flat;
                    if (heading.sqrMagnitude < 0.0001f)
                    {
                        return;
                    }
                }
                Vector3 probeDir = Vector3.zero;
                bool found = false;
                // Probes each fan angle around the heading. The first direction with a hit is
                // kept, unless a later one hits a natural breakable obstacle, which replaces it
                // and ends the search.
                for (int i = 0; i < FollowWatchFan.Length; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, FollowWatchFan[i], 0f) * heading.normalized;
                    ObstacleProbeResult hit = ObstacleProbe.Measure(body, dir, ObstacleSettings.ProtectRadius);
                    if (!hit.Hit || hit.Collider == null)
                    {
                        continue;
                    }
                    if (!found)
                    {
                        probeDir = dir;
                        found = true;
                    }
                    if (Core.ObstacleProtectionRules.IsNaturalBreakable(hit.Facts.Kind))
                    {
                        probeDir = dir;
                        break;
                    }
                }
                if (!found)
                {
                    return;
                }
                CompanionDiagnostics.Record(body, "obstacle-follow-watch",
                    "commander " + distance.ToString("0.0") + " m away"
                    + (sealedNear ? " (inside the hold band, wall between us)" : "")
                    + ", no full navmesh path for " + followWatch.UnreachableFor(now).ToString("0")
                    + " s, body stalled: asking the obstacle ladder");
                // Only the horizontal components of the chosen direction are passed on.
                ObstacleStuckExhausted(pos, cmd, probeDir.x, probeDir.z);
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(body, "obstacle-fault", "follow-watch: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Horizontal length with height ignored; for example, (3, 10, 4) gives 5.
        /// </summary>
        static float FlatLength(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        /// <summary>
        /// Formats a point as "(x,y,z)" with one decimal in the invariant culture, for diagnostics.
        /// </summary>
        static string JumpLinkPointText(Vector3 v)
        {
            return "(" + v.x.ToString("0.0", CultureInfo.InvariantCulture)
                + "," + v.y.ToString("0.0", CultureInfo.InvariantCulture)
                + "," + v.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }

        static string JumpLinkNumberText(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The jump link owns the route while a planned link is still within its deadline, or while
        /// a jump session runs with an obstacle phase active.
        /// </summary>
        bool JumpLinkOwnsRoute()
        {
            return (jumpLinkActive && Time.time <= jumpLinkUntil) || (jumpLinkSession && obsPhase != ObsPhase.None);
        }

        /// <summary>
        /// Returns the jump-link note only when it is non-empty, less than 30 s past its expiry,
        /// and made for a goal within 3 m horizontally of the given one; otherwise it returns an
        /// empty string.
        /// </summary>
        internal string JumpLinkNoteFor(Vector3 goal)
        {
            if (jumpLinkNote.Length <= 0 || !(Time.time < jumpLinkNoteUntil + 30f) || !(FlatLength(goal - jumpLinkNoteGoal) <= 3f))
            {
                return "";
            }
            return jumpLinkNote;
        }

        /// <summary>
        /// Planning is allowed only outside combat walks and obstacle phases, with no threats or
        /// unsafe environment, with the body standing on open ground outside water, ships,
        /// attachments and interiors, and with no door owning the route.
        /// </summary>
        bool JumpLinkEligible(bool combatWalk, float now)
        {
            return ObstacleSettings.Enabled
                && Pathfinding.instance != null
                && body != null
                && !body.IsDead()
                && !combatWalk
                && obsPhase == ObsPhase.None
                && observedEnemies == 0
                && realThreats == 0
                && !needs.UnsafeEnvironment
                && body.IsOnGround()
                && !body.IsSwimming()
                && !body.InWater()
                && !body.IsAttached()
                && body.GetStandingOnShip() == null
                && !Character.InInterior(transform.position)
                && !ObstacleDoorOwnsRoute(now);
        }

        /// <summary>
        /// Called with the walk target. It returns true only when the jump itself starts at the
        /// takeoff; while walking there it rewrites target and stopDistance and returns false. Any
        /// fault clears both the link and the session flags.
        /// </summary>
        bool JumpLinkRoute(ref Vector3 target, ref float stopDistance, bool combatWalk)
        {
            try
            {
                // A session with a running phase is left alone. A session whose phase has already
                // ended is closed as a flight without a verdict before anything else happens.
                if (jumpLinkSession)
                {
                    if (obsPhase != ObsPhase.None)
                    {
                        return false;
                    }
                    JumpLinkFlightEnded(false, "the session ended without a verdict");
                }
                float now = Time.time;
                if (!JumpLinkEligible(combatWalk, now))
                {
                    if (jumpLinkActive)
                    {
                        JumpLinkDrop("not eligible now (threat, water, ship, door, combat walk or [Obstacles] Enabled = false)");
                    }
                    return false;
                }
                // A target more than 3 m from the planned goal drops the link, so the code below
                // plans again for the new target.
                if (jumpLinkActive && FlatLength(target - jumpLinkGoal) > 3f)
                {
                    JumpLinkDrop("another walk target");
                }
                if (!jumpLinkActive)
                {
                    // Planning runs at most every 2 s, and not while a refusal for a goal within 3
                    // m is still in force.
                    if (now < jumpLinkNextPlanAt)
                    {
                        return false;
                    }
                    if (now < jumpLinkNoteUntil && FlatLength(target - jumpLinkNoteGoal) <= 3f)
                    {
                        return false;
                    }
                    jumpLinkNextPlanAt = now + 2f;
                    if (!JumpLinkPlan(target, now))
                    {
                        return false;
                    }
                }
                if (now > jumpLinkUntil)
                {
                    JumpLinkFail(ObsEnglish ? "I did not reach the takeoff in time" : "не дошёл до места прыжка вовремя", now);
                    return false;
                }
                Vector3 toTakeoff = jumpLinkTakeoff - transform.position;
                // Arrival needs the takeoff within JumpLinkArriveMeters horizontally and within 1.2 m of
                // height.
                if (FlatLength(toTakeoff) <= JumpLinkArriveMeters && Mathf.Abs(toTakeoff.y) < 1.2f)
                {
                    return JumpLinkStart(now);
                }
                // Walks to the takeoff and stops within 0.3 m of it.
                target = jumpLinkTakeoff;
                stopDistance = 0.3f;
                body.Status = (ObsEnglish ? "Going to the wall to jump over it: " : "Иду к стене, чтобы перепрыгнуть: ") + jumpLinkWhat;
                return false;
            }
            catch (Exception ex)
            {
                jumpLinkActive = false;
                jumpLinkSession = false;
                CompanionDiagnostics.Record(body, "obstacle-fault", "jump-link: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks for a jump link toward the goal and returns true when a candidate is accepted. A
        /// full navmesh path means no link is needed. In that case the way-back memory is also
        /// cleared once it has expired or the takeoff it points to is reachable on foot.
        /// </summary>
        bool JumpLinkPlan(Vector3 goal, float now)
        {
            Vector3 pos = transform.position;
            Core.JumpLinkInput input = new Core.JumpLinkInput { Enabled = true };
            jumpLinkPath.Clear();
            input.FullPath = Pathfinding.instance.GetPath(pos, goal, jumpLinkPath, m_pathAgentType, true, false, false);
            if (input.FullPath)
            {
                if (jumpLinkHome)
                {
                    if (now > jumpLinkHomeUntil || JumpLinkFullPath(pos, jumpLinkHomeTakeoff))
                    {
                        jumpLinkHome = false;
                        CompanionDiagnostics.Record(body, "jump-link-home",
                            "back on the side I came from (a full path to it): the way-back memory is cleared");
                    }
                }
                return false;
            }
            // The end of a partial path, the point where walking stops, is the candidate takeoff.
            jumpLinkPath.Clear();
            Vector3 end = pos;
            input.PartialPathEnd = Pathfinding.instance.GetPath(pos, goal, jumpLinkPath, m_pathAgentType, false, false, false)
                && jumpLinkPath.Count > 0;
            if (input.PartialPathEnd)
            {
                end = jumpLinkPath[jumpLinkPath.Count - 1];
            }
            if (input.PartialPathEnd)
            {
                // The partial end is no takeoff when it already lies within JumpLinkEndAtGoalMeters of
                // the goal or more than JumpLinkMaxTakeoffMeters from the companion.
                if (FlatLength(end - goal) < JumpLinkEndAtGoalMeters || FlatLength(end - pos) > JumpLinkMaxTakeoffMeters)
                {
                    input.PartialPathEnd = false;
                }
            }
            if (!input.PartialPathEnd)
            {
                return false;
            }
            // The goal is keyed on a 4 m grid; for example, x = 9 and z = -7 give "Link:2,-2".
            linkBook.SetGoal("Link:" + Mathf.RoundToInt(goal.x / 4f).ToString() + "," + Mathf.RoundToInt(goal.z / 4f).ToString());
            Core.JumpLinkDecision decision = default(Core.JumpLinkDecision);
            string why = "";
            // The way back over the link last used is tried first, facing the opposite direction
            // from the home back point.
            if (jumpLinkHome && now <= jumpLinkHomeUntil
                && JumpLinkCandidate(jumpLinkHomeBack, -jumpLinkHomeDir, goal, input, now, out decision, out why))
            {
                return true;
            }
            // When the way back was tried, its verdict is kept for the diagnostic line in case the
            // forward candidate also fails.
            string homeNote = jumpLinkHome && now <= jumpLinkHomeUntil
                ? "way back of the link I came by: " + decision.ToString() + " (" + why + "); "
                : "";
            Vector3 toGoal = goal - end;
            toGoal.y = 0f;
            if (toGoal.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            // The forward candidate jumps from the partial end straight toward the goal on the
            // flat.
            if (JumpLinkCandidate(end, toGoal.normalized, goal, input, now, out decision, out why))
            {
                return true;
            }
            CompanionDiagnostics.Record(body, "jump-link", "no link: " + decision.ToString() + "; " + homeNote + why);
            // A NothingSolid verdict still blocks replanning for this goal until JumpLinkRefusedSeconds
            // pass, but with empty text, so JumpLinkNoteFor gives nothing to report.
            if (decision.Verdict != Core.JumpLinkVerdict.NothingSolid)
            {
                JumpLinkNote(goal,
                    (ObsEnglish ? "no jump over the wall: " : "через стену не прыгаю: ")
                    + Core.ObstacleJumpLinkRules.Why(in decision, ObsEnglish),
                    now + JumpLinkRefusedSeconds);
            }
            else
            {
                jumpLinkNoteGoal = goal;
                jumpLinkNoteUntil = now + JumpLinkRefusedSeconds;
                jumpLinkNote = "";
            }
            return false;
        }
    }
}
