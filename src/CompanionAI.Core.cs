/*
 * Extends the companion's walking with four helpers that each gate on their own conditions. The
 * first is a far-follow catch-up that moves the body beside a distant commander. The second steers
 * around the commander when they stand in the way. The third is a door-route probe that opens,
 * waits at or refuses closed doors on the line to the goal. The fourth is a far-route planner that
 * swaps a distant target for waypoints of a planned overland route. They share the walking state:
 * pathFailures, moving, retryDelay, recoveryActive, progress and body.Status. A step that takes
 * over resets or raises these so the regular stall recovery reads the new situation correctly.
 */
using System;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Returns true only when the body was actually moved next to the commander, and only on
        /// the network owner. The gates run in order: the far-follow rules (distance against the
        /// configured limit, follow mode, commander dead, teleporting or on a ship, body on a ship
        /// or swimming, commander height), then any running task component, a one-second throttle,
        /// the portal helper, and finally the landing search.
        /// </summary>
        private bool FarFollowCatchUp(Player commander)
        {
            if (commander == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return false;
            }
            float commanderDistance = Vector3.Distance(transform.position, commander.transform.position);
            float limit = FollowReclaimRules.FarFollowLimit(RemoteKeeperSettings.Meters);
            bool animalFollowing = body.Mode == CompanionMode.Follow;
            if (!FarFollowRules.Go(RemoteKeeperSettings.CatchUp, commanderDistance, limit,
                    animalFollowing, commander.IsDead(), commander.IsTeleporting(),
                    commander.GetStandingOnShip() != null || commander.GetControlledShip() != null,
                    body.GetStandingOnShip() != null, body.IsSwimming(),
                    commander.transform.position.y))
            {
                return false;
            }
            // A component that is absent reads as idle, because `?.` yields null and null never
            // equals true.
            if (GetComponent<CompanionGoalLoop>()?.Open == true || GetComponent<CompanionHaul>()?.Active == true
                || GetComponent<CompanionFarm>()?.Active == true || GetComponent<CompanionChestSort>()?.Active == true
                || GetComponent<CompanionCampaign>()?.Open == true
                || GetComponent<CompanionScout>()?.HasActiveTask == true)
            {
                return false;
            }

            // Probe at most once a second, and never while the portal follow holds the body.
            if (Time.time - farFollowTryAt < 1f)
            {
                return false;
            }
            // The stamp is set before the portal and landing checks, so a failed landing search
            // also waits a full second before the next try.
            farFollowTryAt = Time.time;

            var portal = Portal;
            if (portal == null)
            {
                return false;
            }
            if (portal.CatchUpHeldByPortal(transform.position, commander.transform.position))
            {
                // Logged through MvCatchUpLog, so a portal that keeps holding the body writes at
                // most one entry every 20 seconds.
                MvCatchUpLog(Time.time, CatchUpReason.PortalRule);
                return false;
            }
            Vector3 landing;
            if (!MvCatchUpPoint(commander, out landing))
            {
                return false;
            }

            float distance = Vector3.Distance(transform.position, commander.transform.position);
            // The facing is flattened to the ground plane. A landing within 0.1 m of the commander
            // horizontally (squared length at most 0.01) keeps the current rotation, since
            // LookRotation needs a non-zero direction.
            Vector3 facing = commander.transform.position - landing;
            facing.y = 0f;
            // Walking and combat are stopped before the move, so neither pulls the body back
            // toward its old goal after MvCatchUpMove places it.
            StopMoving();
            moving = false;
            body.StopCombat();
            portal.MvCatchUpMove(landing, facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing.normalized) : transform.rotation);

            // The path-failure, retry and recovery state is cleared, so stall handling starts
            // fresh at the new point instead of carrying counts from the stuck position.
            mvCatchAt = Time.time;
            mvCatchTracker.Reset();
            pathFailures = 0;
            retryDelay = 0f;
            recoveryActive = false;
            // Progress starts counting from the new point, or the next walking goal
            // would read the whole catch-up as lost ground and reset again.
            progress.Reset(Vector3.Distance(landing, commander.transform.position));
            body.Status = MovementTranslationDefaults.Text("move.catchup",
                "Застрял и 15 секунд не видел тебя: перехожу к тебе (включена настройка FollowStuckTeleport)",
                "Stuck and out of sight for 15 seconds: moving next to you (the FollowStuckTeleport setting is on)");
            // The distance is written in whole metres, so 63.4 m appears as "63".
            CompanionDiagnostics.Record(body, "movement-catchup",
                "far follow: moved beside the commander from " + distance.ToString("0", CultureInfo.InvariantCulture) + " m");
            return true;
        }
        /// <summary>
        /// Rate limit for catch-up refusals. With calls at 100 s, 110 s and 121 s, only the first
        /// and the third write an entry, because each needs 20 s since the last logged one.
        /// </summary>
        private void MvCatchUpLog(float now, CatchUpReason reason)
        {
            if (now - mvCatchLogAt < 20f)
            {
                return;
            }
            mvCatchLogAt = now;
            CompanionDiagnostics.Record(body, "movement-catchup", "not moved: " + reason);
        }

        /// <summary>
        /// Tries up to 16 offsets around the commander, turned by the commander's forward
        /// direction, and returns the first that passes. A ground hit must pass the drop, water,
        /// slope, heat, headroom, crowding and height rules and have a no-swim path to the
        /// commander. The landing is lifted 0.15 m above the hit. The headroom capsule runs from
        /// 0.55 m to 1.45 m with radius 0.4, so it spans 0.15 m to 1.85 m above ground; terrain is
        /// left out of its mask so the ground itself does not block it.
        /// </summary>
        private bool MvCatchUpPoint(Player commander, out Vector3 landing)
        {
            landing = default(Vector3);
            var zones = ZoneSystem.instance;
            // Without the zone system or pathfinding no point can be checked, so no catch-up
            // happens.
            if (zones == null || Pathfinding.instance == null)
            {
                return false;
            }
            Vector3 commanderPoint = commander.transform.position;
            Vector3 commanderForward = commander.transform.forward;

            // Try the offsets around the commander in turn; the landing has to be
            // walkable, dry, safe, roomy and reachable.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            for (int step = 0; step < 16; step++)
            {
                float offsetX;
                float offsetZ;
                CatchUpRules.LandingOffset(step, commanderForward.x, commanderForward.z,
                    out offsetX, out offsetZ);
                // The probe sits at the commander's height. The ray starts 2.5 m above it and
                // reaches 6 m down, so it finds ground from 2.5 m above to 3.5 m below the
                // commander.
                Vector3 probe = new Vector3(commanderPoint.x + offsetX, commanderPoint.y,
                    commanderPoint.z + offsetZ);
                // Points in unloaded zones are skipped, since their ground and colliders are not
                // there to test.
                if (!zones.IsZoneLoaded(probe))
                {
                    continue;
                }
                RaycastHit hit;
                if (!Physics.Raycast(probe + Vector3.up * 2.5f, Vector3.down, out hit, 6f,
                        mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                Vector3 ground = hit.point;

                // Probe a ring around the point for the deepest drop next to it.
                float drop = 0f;
                // Four samples lie 1.2 m away at 90-degree steps, each cast from 2 m above the
                // ground down 6 m. A miss counts as a 99 m drop. Because drop starts at 0, higher
                // neighbours never make it negative. Example: ground at 10 with neighbours at 9.8,
                // 10.3, 7.0 and one miss gives a drop of 99.
                for (int quarter = 0; quarter < 4; quarter++)
                {
                    Vector3 check = ground + Quaternion.Euler(0f, quarter * 90f, 0f) * Vector3.forward
                        * 1.2f + Vector3.up * 2f;
                    RaycastHit floor;
                    float top = Physics.Raycast(check, Vector3.down, out floor, 6f,
                            mask, QueryTriggerInteraction.Ignore)
                        ? floor.point.y
                        : float.NegativeInfinity;
                    drop = Mathf.Max(drop, float.IsNegativeInfinity(top) ? 99f : ground.y - top);
                }
                // Wade is the liquid depth plus 0.05. Liquid at 30 over ground at 29.5 gives 0.55.
                // When the liquid level lies more than 0.05 m below the ground, wade is 0.
                float wade = Mathf.Max(0f, Floating.GetLiquidLevel(ground, 0f, LiquidType.All) - ground.y + 0.05f);
                bool hot = zones.IsLava(ground, false)
                    || EffectArea.IsPointInsideArea(ground, EffectArea.Type.Fire, 0f) != null;

                // Something walkable is not enough: the point is given up on while the
                // companion's collider would not fit in it, and the next offset is tried.
                bool room = !Physics.CheckCapsule(
                    ground + Vector3.up * 0.55f,
                    ground + Vector3.up * 1.45f,
                    0.4f,
                    mask & ~LayerMask.GetMask("terrain"),
                    QueryTriggerInteraction.Ignore);
                if (room)
                {
                    // Someone already standing within a metre keeps the spot.
                    var nobody = Character.GetAllCharacters();
                    // Only living characters other than this body count, measured on the flat
                    // plane, so someone on a floor above or below still keeps the spot.
                    for (int i = 0; i < nobody.Count; i++)
                    {
                        Character other = nobody[i];
                        if (other == null || other == body || other.IsDead())
                        {
                            continue;
                        }
                        if (Flat(other.transform.position - ground).magnitude < 1f)
                        {
                            room = false;
                            break;
                        }
                    }
                }

                // The height is measured relative to the commander, and the slope is the angle
                // between the hit normal and straight up. The path check runs only when LandingOk
                // passes, and it uses the no-swim agent so the landing connects to the commander
                // over land.
                if (CatchUpRules.LandingOk(true, ground.y - commanderPoint.y, drop, wade,
                        Vector3.Angle(hit.normal, Vector3.up), hot, room)
                    && Pathfinding.instance.HavePath(ground, commanderPoint,
                        Pathfinding.AgentType.HumanoidNoSwim))
                {
                    landing = ground + Vector3.up * 0.15f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Side 0 means no side is chosen. The -1000 stamps make both the side memory and the
        /// safety check stale, so the next encounter starts fresh.
        /// </summary>
        private void MvPassReset()
        {
            mvPassSide = 0;
            mvPassSeenAt = mvPassCheckAt = -1000f;
            mvPassSafe = false;
        }
        /// <summary>
        /// Returns the steering direction. It turns toward a side point from CommanderPassRules
        /// only when the local player is this body's living, non-teleporting commander, stands in
        /// the way within 1.8 m of height, the path is not narrow, and that side point passes
        /// YieldPointSafe. In every other case dir is returned unchanged.
        /// </summary>
        private Vector3 MvPassCommander(Vector3 pos, Vector3 dir, Vector3 goal)
        {
            Player commander = Player.m_localPlayer;
            if (commander == null || commander.IsDead() || commander.IsTeleporting()
                || commander.GetPlayerID() != body.Commander)
            {
                mvPassSide = 0;
                return dir;
            }
            // On a path the terrain tracker measured as narrow there is no room to step round, so
            // the body keeps its heading.
            if (MovementExtraSettings.Terrain
                && !float.IsInfinity(mvTerrain.PathWidth) && PathWidthRules.IsNarrow(mvTerrain.PathWidth))
            {
                return dir;
            }
            Vector3 cp = commander.transform.position;
            if (Mathf.Abs(cp.y - pos.y) > 1.8f)
            {
                return dir;
            }
            float now = Time.time;
            // A side is forgotten after more than a second without a deflection. Passing the
            // remembered side into Decide keeps it stable from frame to frame instead of flipping.
            if (now - mvPassSeenAt > 1f)
            {
                mvPassSide = 0;
            }
            CommanderPass c = CommanderPassRules.Decide(pos.x, pos.z, dir.x, dir.z, cp.x, cp.z, goal.x, goal.z, mvPassSide);
            if (!c.Deflect)
            {
                return dir;
            }
            // Safety is rechecked whenever the side changes, and otherwise at most every 0.3 s.
            if (c.Side != mvPassSide || now >= mvPassCheckAt)
            {
                // Onwards is true only at the start of an encounter. Only then is the opposite
                // side tried as a fallback and the pass logged, so a side already held is not
                // swapped.
                bool onwards = mvPassSide == 0;
                mvPassCheckAt = now + 0.3f;
                Vector3 ignore;
                mvPassSafe = YieldPointSafe(pos, c.X, c.Z, out ignore);
                if (!mvPassSafe && onwards)
                {
                    CommanderPass other = CommanderPassRules.Other(in c, pos.x, pos.z, dir.x, dir.z, cp.x, cp.z, goal.x, goal.z);
                    if (other.Deflect && YieldPointSafe(pos, other.X, other.Z, out ignore))
                    {
                        c = other;
                        mvPassSafe = true;
                    }
                }
                if (onwards && mvPassSafe)
                {
                    CompanionDiagnostics.Record(body, "movement-pass", "walking round the commander standing in the way: side=" +
                        (c.Side > 0 ? "left" : "right") + "; commander " + Vector3.Distance(pos, cp).ToString("0.0", CultureInfo.InvariantCulture)
                        + " m ahead; goal " + Vector3.Distance(pos, goal).ToString("0.0", CultureInfo.InvariantCulture) + " m");
                }
            }
            // The side and time are stored even when the point is unsafe. The body then walks
            // straight on while the same side is rechecked after 0.3 s.
            mvPassSide = c.Side;
            mvPassSeenAt = now;
            if (!mvPassSafe)
            {
                return dir;
            }
            // The aim is flattened. If the side point is within 0.01 m of the body, the original
            // direction is kept rather than normalizing a near-zero vector.
            Vector3 aim = new Vector3(c.X - pos.x, 0f, c.Z - pos.z);
            return aim.sqrMagnitude > 0.0001f ? aim.normalized : dir;
        }

        private void MvDoorRouteReset()
        {
            mvDoorSweep.Reset();
            mvDoorProbeAt = mvDoorReachAt = mvDoorRetryAt = -1000f;
            mvDoorSweepPending = false;
        }
        /// <summary>
        /// Returns true when the door logic took over this step, and result tells the caller
        /// whether walking goes on (true) or has stopped (false). The mvDoorBusy flag makes any
        /// nested call return false at once. An exception is reported through
        /// MovementSettings.Fault and the diagnostics and counts as not handled. The finally block
        /// always clears the flag.
        /// </summary>
        private bool MvDoorRoute(float dt, Vector3 target, out bool result)
        {
            result = true;
            // From three path failures on, door handling stands aside. Refusals below raise the
            // count to that level, which also keeps the far route idle.
            if (!MovementExtraSettings.Doors || doorPass.Active || body == null || pathFailures >= 3
                || mvDoorBusy)
            {
                return false;
            }
            mvDoorBusy = true;
            try
            {
                return MvDoorRouteProbe(target, out result);
            }
            catch (Exception error)
            {
                MovementSettings.Fault();
                CompanionDiagnostics.Record(body, "movement-fault", "door-route: " + error.GetType().Name + ": " + error.Message);
                return false;
            }
            finally
            {
                mvDoorBusy = false;
            }
        }

        /// <summary>
        /// Runs in this order: feed the route sweep, service an ongoing door wait, throttle probes
        /// to every 0.75 s, refresh reachability, ask DoorRouteRules whether to probe, then try
        /// door assist, a repeated refusal or the straight line to the goal.
        /// </summary>
        private bool MvDoorRouteProbe(Vector3 target, out bool result)
        {
            result = true;
            float now = Time.time;
            Vector3 pos = transform.position;
            float d0 = Flat(target - pos).magnitude;

            // Sweep the route as the body walks on, so a door in the way is looked
            // at before it blocks the approach.
            if (now - mvDoorTickAt > 1f)
            {
                // A gap of more than a second between calls drops the sweep, so observations from
                // an earlier walk are not mixed into this one.
                mvDoorSweep.Reset();
            }
            mvDoorTickAt = now;
            mvDoorSweep.Retarget(target.x, target.z);
            // A sweep hit stays pending until a probe consumes it below, even if that probe comes
            // several calls later.
            if (mvDoorSweep.Observe(now, pos.x, pos.z, d0, true))
            {
                mvDoorSweepPending = true;
            }

            // A door being waited at is checked now and again, so a route that opens
            // up lets the body walk on.
            if (mvDoorWaitSince >= 0f)
            {
                // While waiting at a door, reachability is rechecked every 1.5 s. A path that now
                // exists, or missing pathfinding, ends the wait and hands control back to normal
                // walking.
                if (now - mvDoorReachAt >= 1.5f)
                {
                    mvDoorReachAt = now;
                    if (Pathfinding.instance == null
                        || Pathfinding.instance.HavePath(pos, target, m_pathAgentType))
                    {
                        mvDoorWaitSince = -1f;
                        return false;
                    }
                }
                if (TryDoorOnLine(target, pos, out result))
                {
                    return true;
                }
                // The door no longer holds the body, so the wait ends and the regular probe below
                // runs.
                mvDoorWaitSince = -1f;
            }

            // The probe throttle; how overdue the probe is also feeds ShouldProbe.
            float probeDue = now - mvDoorProbeAt;
            if (probeDue < 0.75f)
            {
                return false;
            }

            bool reachable = true;
            bool checkedReach = false;
            // A pending sweep forces a reachability check. Otherwise the check runs at most every
            // 1.5 s, and between checks the goal is assumed reachable.
            if (mvDoorSweepPending || now - mvDoorReachAt >= 1.5f)
            {
                mvDoorReachAt = now;
                checkedReach = true;
                reachable = Pathfinding.instance == null
                    || Pathfinding.instance.HavePath(pos, target, m_pathAgentType);
            }
            // Only a fresh positive check ends a door wait; an assumed true does not.
            if (checkedReach && reachable)
            {
                mvDoorWaitSince = -1f;
            }

            if (!DoorRouteRules.ShouldProbe(false, d0, reachable, mvDoorSweepPending, probeDue))
            {
                return false;
            }

            mvDoorProbeAt = now;
            // The pending flag is copied for the log and then cleared, so one sweep hit triggers
            // one probe.
            bool sweeping = mvDoorSweepPending;
            mvDoorSweepPending = false;

            // Ask for door assistance early, as soon as the probe calls for it.
            if (TryDoorAssistOnStall(target))
            {
                // Progress restarts from the current distance, so the time spent asking for help
                // is not read as a stall.
                progress.Reset(Vector3.Distance(pos, target));
                moving = true;
                CompanionDiagnostics.Record(body, "door-route",
                    "door assist asked early; reachable=" + reachable + "; sweeping=" + sweeping
                    + "; dist=" + d0.ToString("0.0", CultureInfo.InvariantCulture));
                return true;
            }

            // A door already refused is tried once more on the line; otherwise the walk stops.
            if (doorRefusedNow)
            {
                if (TryDoorOnLine(target, pos, out result))
                {
                    return true;
                }
                // Failures are raised to at least three, which makes later door and far-route
                // steps stand aside until something lowers the count again.
                pathFailures = Math.Max(pathFailures, 3);
                moving = false;
                StopMoving();
                result = false;
                return true;
            }

            // The straight line to the goal is asked directly as well.
            if (TryDoorOnLine(target, pos, out result))
            {
                progress.Reset(Vector3.Distance(pos, target));
                moving = true;
                CompanionDiagnostics.Record(body, "door-route", "door on the line to the goal; reachable="
                    + reachable + "; sweeping=" + sweeping);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the nearest shut door within 8 m whose plane the flat line from origin to target
        /// crosses. It gets that door's verdict, cached per door in doorBook, then waits, refuses,
        /// holds back or starts a door pass. It returns true when it took control and sets result
        /// to false only when walking stops. It does nothing during an active pass or after three
        /// doors in this episode.
        /// </summary>
        private bool TryDoorOnLine(Vector3 target, Vector3 origin, out bool result)
        {
            result = true;
            float now = Time.time;
            if (doorPass.Active || doorsThisEpisode >= 3)
            {
                return false;
            }
            // The sphere is centred 1 m above the origin. Hits beyond the buffer's length are not
            // read, as the loop bound shows.
            int count = Physics.OverlapSphereNonAlloc(origin + Vector3.up, 8f, doorBuffer, DoorMask,
                QueryTriggerInteraction.Ignore);
            // A door with several colliders is looked at only once.
            doorSeen.Clear();
            Door door = null;
            ZNetView view = null;
            float best = float.PositiveInfinity;
            float side = 1f;
            for (int i = 0; i < Math.Min(count, doorBuffer.Length); i++)
            {
                Collider c = doorBuffer[i];
                if (!c) { continue; }
                Door candidate = c.GetComponentInParent<Door>();
                if (!candidate || !doorSeen.Add(candidate))
                {
                    continue;
                }
                ZNetView v = candidate.GetComponent<ZNetView>() ?? candidate.GetComponentInParent<ZNetView>();
                if (v == null || !v.IsValid() || v.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
                {
                    // Only shut doors head the route off: one already ajar is crossed anyway.
                    continue;
                }
                Vector3 at = DoorCenterOf(candidate, out var reach);
                // Doors whose centre and reach do not suit the body's height are skipped.
                if (!DoorRouteRules.RiseOk(at.y, reach, origin.y))
                {
                    continue;
                }
                // The door's forward vector, flattened, is the normal of its plane. A forward
                // pointing almost straight up gives no usable plane.
                Vector3 normal = Flat(candidate.transform.forward);
                if (normal.sqrMagnitude < 0.01f)
                {
                    continue;
                }
                normal.Normalize();
                Vector3 tangent = Vector3.Cross(Vector3.up, normal);
                Vector3 fromOrigin = Flat(origin - at);
                Vector3 toTarget = Flat(target - at);
                // The sign s flips both axes so the origin always lies on the positive side of the
                // normal. The crossing test and the wait point below can then treat "beyond" as
                // negative.
                float s = Vector3.Dot(fromOrigin, normal) >= 0f ? 1f : -1f;
                // Only a door the line from here to the goal crosses counts.
                if (!DoorRouteRules.LineCrossesDoor(
                        Vector3.Dot(fromOrigin, normal) * s, Vector3.Dot(fromOrigin, tangent) * s,
                        Vector3.Dot(toTarget, normal) * s, Vector3.Dot(toTarget, tangent) * s,
                        out float lateral))
                {
                    continue;
                }
                // Among crossing doors the one whose centre is nearest the origin wins, and its
                // side sign is kept for waiting.
                float distance = fromOrigin.magnitude;
                if (distance < best)
                {
                    best = distance;
                    door = candidate;
                    view = v;
                    side = s;
                }
            }
            if (door == null || view == null)
            {
                return false;
            }

            int key = door.GetInstanceID();
            DoorVerdict verdict;
            // A verdict is computed only when none is cached. An Open verdict becomes TooOften
            // once this door's opening budget is spent, and the result is cached either way.
            if (!doorBook.TryGet(key, now, out verdict))
            {
                verdict = DoorPassRules.Evaluate(DoorFactsOf(door, view));
                if (verdict == DoorVerdict.Open && doorBook.OpenBudgetSpent(key, now))
                {
                    verdict = DoorVerdict.TooOften;
                }
                doorBook.Remember(key, verdict, now);
            }
            if (verdict == DoorVerdict.AlreadyOpen || verdict == DoorVerdict.NotADoor)
            {
                return false;
            }
            if (verdict == DoorVerdict.Wait)
            {
                // Each Wait verdict counts toward doorWaits. The fourth Wait is no longer
                // honoured, and the caller walks on.
                if (++doorWaits > 3)
                {
                    return false;
                }
                StopMoving();
                body.Status = DoorTranslationDefaults.Verdict(verdict, "");
                return true;
            }

            Vector3 centre = DoorCenterOf(door, out var reachAt);
            Vector3 normalAt = Flat(door.transform.forward).normalized;
            // Waiting instead of refusing applies only to a door that may not be opened, with the
            // terrain setting on, the local player as commander, and both on the same side of the
            // interior boundary.
            if (verdict != DoorVerdict.Open && MovementExtraSettings.Terrain && Player.m_localPlayer != null
                && Player.m_localPlayer.GetPlayerID() == body.Commander
                && Character.InInterior(Player.m_localPlayer.transform.position) == Character.InInterior(origin))
            {
                // With the commander on the far side of a door that may not be opened,
                // wait near it for a while, now and then asking about it again.
                bool commanderBeyond = Vector3.Dot(Flat(Player.m_localPlayer.transform.position - centre), normalAt) * side < -0.3f;
                if (commanderBeyond)
                {
                    // The wait start is stamped once and kept while the commander stays beyond, so
                    // SecondsWaited grows.
                    if (mvDoorWaitSince < 0f)
                    {
                        mvDoorWaitSince = now;
                    }
                }
                else
                {
                    mvDoorWaitSince = -1f;
                }
                var act = DoorWaitRules.Decide(new DoorWaitFacts
                {
                    Verdict = verdict,
                    CommanderBeyond = commanderBeyond,
                    DistanceToDoor = best,
                    SecondsWaited = now - mvDoorWaitSince,
                    SecondsSinceRetry = now - Mathf.Max(mvDoorRetryAt, mvDoorWaitSince),
                });
                if (act == DoorWaitAction.Wait || act == DoorWaitAction.Retry)
                {
                    if (act == DoorWaitAction.Retry)
                    {
                        // A retry clears every cached verdict, so the next pass through here
                        // evaluates the door afresh.
                        doorBook.Clear();
                        mvDoorRetryAt = now;
                    }
                    // Farther than 3.5 m from the door, the body walks to a point 2.5 m in front
                    // of it on its own side, at its own height. Closer than that, it just stands.
                    if (best > 3.5f)
                    {
                        Vector3 waitPoint = centre + normalAt * side * 2.5f;
                        waitPoint.y = origin.y;
                        Go(Time.deltaTime, waitPoint, 0.8f, false, null, false, GaitGoal.Follow, false);
                    }
                    else
                    {
                        StopMoving();
                    }
                    body.Status = MovementTranslationDefaults.Text("move.door.wait",
                        "Жду у двери: она закрыта, а открыть её я не могу",
                        "Waiting at the door: it is closed and I may not open it");
                    result = true;
                    return true;
                }
            }
            if (verdict != DoorVerdict.Open)
            {
                // A refusal names the door's key, marks doorRefusedNow for the next probe and
                // raises failures to three, so this walk stops here.
                DoorRefuse(DoorTranslationDefaults.Verdict(verdict, DoorKeyName(door)), now);
                doorRefusedNow = true;
                pathFailures = Math.Max(pathFailures, 3);
                moving = false;
                StopMoving();
                result = false;
                return true;
            }
            // Hold back while the doorway itself is occupied.
            if (MovementExtraSettings.Terrain && MvDoorwayHold(centre, normalAt, now))
            {
                StopMoving();
                body.Status = DoorTranslationDefaults.Text("yield.hold");
                result = true;
                return true;
            }
            // If the pass cannot start, false lets normal walking go on. Only a pass that did
            // start counts toward the three-doors-per-episode cap.
            if (!BeginDoorPass(door, view, now, true, side))
            {
                return false;
            }
            doorsThisEpisode++;
            return true;
        }

        // After three faults the far route stays switched off.
        internal static bool FarRouteAlive => farRouteFaults < 3;

        /// <summary>
        /// The -1 leg and metre values never match a real step, so the next MvFarSuffix rebuilds
        /// its text.
        /// </summary>
        private void MvFarRouteReset()
        {
            mvFarRoute?.Reset();
            mvFarSuffix = "";
            mvFarSuffixLeg = mvFarSuffixMeters = -1;
            mvFarPlanTicks = mvFarPlanMaxTick = 0L;
            mvFarPlanCalls = 0;
        }

        /// <summary>
        /// May replace target and stopDistance with the next waypoint of a planned route. It stands
        /// aside during combat walks, after three path failures and while the feature is off. The
        /// fault count is static, so faults from every companion add up toward the shared limit of
        /// three, and each fault also drops this companion's route.
        /// </summary>
        private void MvFarRoute(ref Vector3 target, ref float stopDistance, bool taskMovement, bool combatWalk)
        {
            if (!MovementExtraSettings.FarRoute || !FarRouteAlive || body == null || combatWalk || pathFailures >= 3)
            {
                return;
            }
            try
            {
                MvFarRouteStep(ref target, ref stopDistance, taskMovement);
            }
            catch (Exception error)
            {
                farRouteFaults++;
                CompanionDiagnostics.Record(body, "movement-fault", "far-route: " + error.GetType().Name + ": " + error.Message);
                mvFarRoute?.Reset();
            }
        }

        private void MvFarRouteStep(ref Vector3 target, ref float stopDistance, bool taskMovement)
        {
            Vector3 pos = transform.position;
            float now = Time.time;
            // The trail is marked at most once a second.
            if (now - mvFarTrailAt >= 1f)
            {
                MvFarTrail(now, pos);
            }

            bool walking = mvFarRoute != null && mvFarRoute.Active;
            float dx = target.x - pos.x;
            float dz = target.z - pos.z;

            // Close targets are walked as ever, and so is anything indoors, afloat or
            // in the air.
            if (!walking && dx * dx + dz * dz <= 2025f)
            {
                if (mvFarRoute == null || mvFarRoute.Phase != FarRoutePhase.GaveUp)
                {
                    return;
                }
            }
            if (PortalFollowRules.InInterior(pos.y) || PortalFollowRules.InInterior(target.y)
                || body.IsSwimming() || body.IsFlying() || body.GetStandingOnShip() != null)
            {
                return;
            }
            // A task walk whose keep-alive lease keeps the world loaded is left alone.
            if (taskMovement && ActiveWorldKeepAlive.AllLeases.Count != 0)
            {
                var lease = ActiveWorldKeepAlive.Find(body);
                if (lease?.KeepLoaded == true)
                {
                    return;
                }
            }

            // Without a zone system the water level defaults to 30.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            mvFarTerrain.Prepare(waterLevel, BiomeSafetyAvoidMask(taskMovement));
            // A new plan is not started for a goal whose terrain sample counts as swimming; the
            // body walks there as before.
            if (!walking)
            {
                FarRouteSample goalSample = mvFarTerrain.Sample(target.x, target.z);
                if (FarRouteRules.Swims(in goalSample, waterLevel))
                {
                    return;
                }
            }

            if (mvFarRoute == null)
            {
                mvFarRoute = new FarRouteWalk();
            }
            // After a path failure while walking a leg, the route is asked to prefer a bypass.
            bool preferBypass = pathFailures >= 1 && mvFarRoute.Phase == FarRoutePhase.Walking;
            // The planner is timed only while it is planning or its search is running. The ticks
            // add up per plan and the slowest tick is kept for the journal.
            bool plans = mvFarRoute.Phase == FarRoutePhase.Planning
                || mvFarRoute.Search.Status == FarRouteSearchStatus.Running;
            long startedAt = plans ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            FarRouteStep step = mvFarRoute.Tick(now, pos.x, pos.z, target.x, target.y, target.z,
                stopDistance, preferBypass, mvFarTerrain, waterLevel, FarRouteRules.SamplesPerTick,
                FarRouteRules.ExpansionsPerTick);
            if (plans)
            {
                long ticks = System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
                mvFarPlanTicks += ticks;
                mvFarPlanCalls++;
                if (ticks > mvFarPlanMaxTick) { mvFarPlanMaxTick = ticks; }
            }
            // A new plan or a failed leg clears the ordinary failure and recovery state, so counts
            // from the old heading do not trigger recovery on the new one.
            if (step.LegFailed || step.Planned)
            {
                pathFailures = 0;
                retryDelay = 0f;
                moving = recoveryActive = navigationFailureReported = false;
            }
            MvFarJournal(in step, pos, target);

            if (step.Redirect)
            {
                // The waypoint's height is used only when it is finite; otherwise the old target
                // height stays.
                target = new Vector3(step.X, FarRouteRules.Finite(step.Y) ? step.Y : target.y, step.Z);
                stopDistance = step.Stop;
            }

            string suffix = MvFarSuffix(in step);
            if (suffix.Length != 0)
            {
                // The suffix is appended to the status on every step, after whatever status text
                // was set earlier this step.
                body.Status += suffix;
            }
        }

        /// <summary>
        /// Marks the body's own position as trail only on dry, open ground. It also marks the
        /// commander's position when the commander stands on dry ground outside an interior within
        /// 80 m (6400 is 80 squared).
        /// </summary>
        private void MvFarTrail(float now, Vector3 pos)
        {
            mvFarTrailAt = now;
            // Only solid, dry, open ground is marked as trail; the commander's
            // footing close by counts as well.
            if (body.IsOnGround() && !body.InWater() && !PortalFollowRules.InInterior(pos.y))
            {
                GameFarRouteTerrain.MarkTrail(pos);
            }
            Player commander = Player.m_localPlayer;
            if (commander != null && commander.GetPlayerID() == body.Commander && !commander.IsDead()
                && commander.IsOnGround() && !commander.InWater())
            {
                Vector3 cp = commander.transform.position;
                if (!PortalFollowRules.InInterior(cp.y) && (cp - pos).sqrMagnitude < 6400f)
                {
                    GameFarRouteTerrain.MarkTrail(cp);
                }
            }
        }

        private void MvFarJournal(in FarRouteStep step, Vector3 pos, Vector3 goal)
        {
            if (mvFarRoute == null)
            {
                return;
            }
            if (step.Planned)
            {
                var search = mvFarRoute.Search;
                // Stopwatch ticks become milliseconds as ticks times 1000 over Frequency, so
                // 2,500,000 ticks at 10,000,000 per second is 250 ms. The counters then reset, so
                // each plan entry covers only the ticks since the previous plan.
                double planMs = mvFarPlanTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                double maxMs = mvFarPlanMaxTick * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                CompanionDiagnostics.Record(body, "far-route", "plan legs=" + mvFarRoute.Legs
                    + "; route=" + F1(mvFarRoute.RouteLength) + " m; straight=" + F1(Flat(goal - pos).magnitude)
                    + " m; cell=" + F1(search.CellMeters) + "; grid=" + search.Width + "x" + search.Height
                    + "; expansions=" + search.Expansions + "; samples=" + search.Samples
                    + "; swim=" + F1(search.SwimMeters) + " m; roadCells=" + search.RoadCells
                    + "; replans=" + mvFarRoute.Replans
                    + "; planMs=" + planMs.ToString("0.0", CultureInfo.InvariantCulture)
                    + "; maxTickMs=" + maxMs.ToString("0.00", CultureInfo.InvariantCulture)
                    + "; ticks=" + mvFarPlanCalls);
                mvFarPlanTicks = mvFarPlanMaxTick = 0L;
                mvFarPlanCalls = 0;
            }
            if (step.LegFailed)
            {
                CompanionDiagnostics.Record(body, "far-route", "leg failed; replan " + mvFarRoute.Replans
                    + "/" + 5 + " at " + pos.ToString("F1"));
            }
            if (step.JustGaveUp)
            {
                CompanionDiagnostics.Record(body, "far-route", "no route: " + step.Failure
                    + "; walking on as before; goal " + goal.ToString("F1"));
            }
            if (step.JustReleased)
            {
                CompanionDiagnostics.Record(body, "far-route", "released: " + F1(step.Remaining)
                    + " m left, the real target is walked");
            }
        }

        /// <summary>
        /// Caches the status suffix. The remaining distance is rounded down to tens, so 137.8 m
        /// shows as 130, and it is -1 without a redirect. The cached text is reused while phase,
        /// leg and metres are unchanged, except in Walking without a redirect, where it is rebuilt
        /// to an empty string.
        /// </summary>
        private string MvFarSuffix(in FarRouteStep step)
        {
            int meters = step.Redirect ? (int)(step.Remaining / 10f) * 10 : -1;
            if (step.Phase == mvFarSuffixPhase && step.Leg == mvFarSuffixLeg && meters == mvFarSuffixMeters
                && (step.Phase != FarRoutePhase.Walking || step.Redirect))
            {
                return mvFarSuffix;
            }
            mvFarSuffixPhase = step.Phase;
            mvFarSuffixLeg = step.Leg;
            mvFarSuffixMeters = meters;
            switch (step.Phase)
            {
                case FarRoutePhase.Planning:
                    mvFarSuffix = "; " + MovementTranslationDefaults.Text("move.far.plan",
                        "прокладываю путь к дальней цели", "planning the way to a far target");
                    break;
                case FarRoutePhase.Walking:
                    // Legs are shown counting from one, so the first leg of three reads 1/3.
                    mvFarSuffix = step.Redirect
                        ? "; " + CompanionLocalization.Format("move.far.walk",
                            "иду проложенным путём: участок {0}/{1}, ещё ~{2} м",
                            "on the planned way: leg {0}/{1}, ~{2} m to go",
                            new object[]
                            {
                                (step.Leg + 1).ToString(CultureInfo.InvariantCulture),
                                step.Legs.ToString(CultureInfo.InvariantCulture),
                                meters.ToString(CultureInfo.InvariantCulture)
                            })
                        : "";
                    break;
                case FarRoutePhase.GaveUp:
                    mvFarSuffix = "; " + MovementTranslationDefaults.Text("move.far.none",
                        "обхода по суше не нашёл: иду напрямую", "found no way round over land: walking straight on");
                    break;
                default:
                    mvFarSuffix = "";
                    break;
            }
            return mvFarSuffix;
        }

        // Whether the planned route is being walked and ends within 8 m of the given goal.
        internal bool FarRouteWalkingToward(Vector3 goal)
        {
            // Only a route being walked with at least one leg is compared, using the flat distance
            // between its last waypoint and the goal.
            if (mvFarRoute == null || mvFarRoute.Legs == 0 || mvFarRoute.Phase != FarRoutePhase.Walking)
            {
                return false;
            }
            int last = mvFarRoute.Legs - 1;
            return FarRouteRules.DistanceXZ(mvFarRoute.WaypointX(last), mvFarRoute.WaypointZ(last), goal.x, goal.z) <= 8f;
        }
    }
}
