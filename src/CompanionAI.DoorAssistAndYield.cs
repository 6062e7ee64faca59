/*
 * Helps a companion get through hinged doors, step aside for its commander, and serve a portal
 * follower. On the door side, DoorAssistObserve turns repeated stalls into probes.
 * TryFindBlockingDoor and TryFindApproachDoor pick a door. BeginDoorPass latches that door's
 * geometry into shared fields (doorCenter, doorEntry, doorTangent, doorFront), which PlaneOf,
 * LateralOf and DoorFrame read on every frame of the pass. On the yield side, AllyYieldStep
 * decides at most every 0.2 s whether to yield, ranks candidate spots checked by YieldPointSafe,
 * starts allyYield, and hands each later frame to AllyYieldContinue. DoorAssistReset returns all
 * of this state to idle.
 */
using System;
using System.Globalization;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Object = UnityEngine.Object;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        // Name token of the door's key item, or empty when the door needs none
        private static string DoorKeyToken(Door door)
        {
            // Each link in the chain may be missing: no key item, no item data, no shared data, or
            // a null name. Any gap yields "", so callers test Length instead of null.
            ItemDrop key = door.m_keyItem;
            ItemDrop.ItemData data = key != null ? key.m_itemData : null;
            ItemDrop.ItemData.SharedData shared = data != null ? data.m_shared : null;
            return shared != null && shared.m_name != null ? shared.m_name : "";
        }

        // Shown as the grounds of a refusal
        private static string DoorKeyName(Door door)
        {
            string token = DoorKeyToken(door);
            // A keyless door yields "" without calling the localizer, so refusal texts built from
            // it carry no key name.
            return token.Length != 0 ? LocalizedName(token) : "";
        }

        // Without a localizer the token is returned unchanged
        private static string LocalizedName(string token)
        {
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        // Records a refusal in the status and the diagnostics alike
        private void DoorRefuse(string text, float now)
        {
            doorRefusal = text;
            // This timestamp starts the 35 s display window that DoorAssistRefusalSuffix checks.
            doorRefusalAt = now;
            // The refusal replaces whatever status the body showed, so it is visible at once.
            body.Status = text;
            CompanionDiagnostics.Record(body, "door-refused", text);
        }

        // A refusal is appended only while it is recent
        private string DoorAssistRefusalSuffix()
        {
            // For example, a refusal recorded at t = 100 is appended until t reaches 135, then
            // drops out. BeginDoorPass and DoorAssistReset also clear it by emptying doorRefusal.
            return doorRefusal.Length != 0 && Time.time - doorRefusalAt < 35f
                ? "; " + doorRefusal
                : "";
        }

        // Latches the door frame and starts the pass. approachSign, when
        // nonzero, picks the entry side of an approach
        private bool BeginDoorPass(Door door, ZNetView view, float now, bool approach, float approachSign)
        {
            float floorY;
            Vector3 center;
            // The center is the middle of the leaf's solid colliders, and floorY is their lowest
            // point. Both feed the front point set below.
            center = DoorCenterOf(door, out floorY);
            Vector3 forward;
            forward = Flat(door.transform.forward);
            // A flattened forward shorter than 0.1 m means the door is tipped almost vertical and
            // has no usable plane, so no pass starts and nothing is latched.
            if (forward.sqrMagnitude < 0.01f)
            {
                return false;
            }

            forward.Normalize();
            Vector3 toBody;
            toBody = Flat(transform.position - center);
            float side;
            // With an approach and a nonzero sign, the caller's side wins. Otherwise the side is
            // where the body stands now. Example: a body 2 m behind the door gives a dot of -2, so
            // side = -1 and doorEntry = -forward. doorEntry therefore always points toward the
            // side the pass starts from.
            side = (approach && approachSign != 0f) ? approachSign : ((Vector3.Dot(toBody, forward) >= 0f) ? 1 : (-1));
            doorActive = door;
            doorView = view;
            doorActiveId = door.GetInstanceID();
            doorCenter = center;
            doorEntry = forward * side;
            // The tangent is the horizontal perpendicular to the entry normal. LateralOf measures
            // along it.
            doorTangent = Vector3.Cross(Vector3.up, doorEntry).normalized;
            // The front point stands 1 m out on the entry side, lifted 0.05 m above the floor so
            // it sits just over the ground.
            doorFront = center + doorEntry * 1f;
            doorFront.y = floorY + 0.05f;
            // Only a keyless door that can be closed counts as closable. DoorFrame passes this
            // flag to the pass on every frame.
            doorClosable = (door.m_keyItem == null && !door.m_canNotBeClosed);
            // The fields above are written before Begin is asked. If it declines, DoorAssistClear
            // drops the door references so no half-started door stays latched.
            if (!doorPass.Begin(now, approach))
            {
                DoorAssistClear();
                return false;
            }

            // A pass that starts clears any older refusal, so the status suffix stops reporting
            // it.
            doorRefusal = "";
            // Current movement is halted so the pass starts from rest.
            StopMoving();
            body.Status = DoorTranslationDefaults.Text(approach ? "door.status.approaching" : "door.status.opening");
            return true;
        }

        private void DoorAssistClear()
        {
            // Drops only the latched door and its wait count. doorPass, doorBook and the timers
            // are kept, unlike in DoorAssistReset.
            doorActive = null;
            doorView = null;
            doorWaits = 0;
        }

        // Full return to idle
        internal void DoorAssistReset()
        {
            // Clears the pass, the verdict cache, the yield machine and the commander motion
            // tracker. Setting doorProbeAt and doorEpisodeAt to -1000 makes the elapsed time since
            // them huge, so no cooldown from before the reset carries over.
            doorPass.Reset();
            doorBook.Clear();
            DoorAssistClear();
            doorsThisEpisode = 0;
            doorStuck = 0f;
            doorProbeAt = -1000f;
            doorEpisodeAt = -1000f;
            doorRefusal = "";
            doorRefusedNow = false;
            allyYield.Reset();
            commanderMotion.Reset();
            // An evaluation time of 0 lets the next AllyYieldStep evaluate at once. Clearing
            // yieldHomeSet forces a fresh home to be captured on the next yield.
            yieldEvalAt = 0f;
            yieldStatus = "";
            yieldHomeSet = false;
        }

        // Measures actual progress and invokes the door probe once the stall
        // has lasted long enough
        private void DoorAssistObserve(float dt, float displacement, Vector3 target)
        {
            if (doorPass.Active)
            {
                doorStuck = 0f; // the pass itself drives; the watchdog stays out of it
                return;
            }

            // Stall time builds up only over consecutive stuck frames. Example: three stuck frames
            // of 0.1 s give 0.3 s, and any frame with real progress zeroes it and leaves.
            if (DoorPassRules.IsStuck(displacement, dt))
            {
                doorStuck += dt;
            }
            else
            {
                doorStuck = 0f;
                return;
            }

            float now;
            now = Time.time;
            // The rules receive both the stall length and the time since the last probe, so a long
            // stall still waits out the probe spacing.
            if (!DoorPassRules.QuickProbeDue(doorStuck, now - doorProbeAt))
            {
                return;
            }

            // The probe time is stamped before the attempt, so failed attempts also count toward
            // the spacing.
            doorProbeAt = now;
            // A started door assist restarts the progress watch
            if (TryDoorAssistOnStall(target))
            {
                // The progress watcher restarts from the current distance to the target, so the
                // door detour is not counted as a stall.
                progress.Reset(Vector3.Distance(transform.position, target));
                doorStuck = 0f;
                return;
            }

            // A visible refusal fails the walk now rather than after further
            // silent reroute attempts
            if (doorRefusedNow)
            {
                // Math.Max keeps any higher count already present. Three is the threshold at which
                // PortalPathBlocked reports the route as blocked.
                pathFailures = Math.Max(pathFailures, 3);
                moving = false;
                StopMoving();
                doorStuck = 0f;
            }
        }

        // Nearest hinged door that lies across the route to the target
        private bool TryFindBlockingDoor(Vector3 target, out Door best)
        {
            best = null;
            float bestDistance;
            bestDistance = float.PositiveInfinity;
            Vector3 position;
            position = transform.position;
            int hits;
            // Searches a 3 m sphere centered 1 m above the feet. DoorMask leaves out character and
            // terrain layers. The Min guard keeps the loop inside the buffer even if hits exceeds
            // its length.
            hits = Physics.OverlapSphereNonAlloc(position + Vector3.up, 3.0f, doorBuffer, DoorMask, QueryTriggerInteraction.Ignore);
            // doorSeen holds each door once, so a door with several colliders is judged only once
            // per search.
            doorSeen.Clear();
            for (int i = 0; i < Math.Min(hits, doorBuffer.Length); i++)
            {
                Collider collider;
                collider = doorBuffer[i];
                if (!collider)
                {
                    continue;
                }

                Door door;
                door = collider.GetComponentInParent<Door>();
                if (!door || !doorSeen.Add(door))
                {
                    continue;
                }

                float floorY;
                Vector3 center;
                center = DoorCenterOf(door, out floorY);
                // Skips doors whose center and floor heights do not fit the body's height, as
                // DoorRouteRules decides.
                if (!DoorRouteRules.RiseOk(center.y, floorY, position.y))
                {
                    continue;
                }

                Vector3 forward;
                forward = Flat(door.transform.forward);
                if (forward.sqrMagnitude < 0.01f)
                {
                    continue;
                }

                forward.Normalize();
                Vector3 toBody;
                toBody = Flat(position - center);
                Vector3 toTarget;
                toTarget = Flat(target - center);
                float plane;
                plane = Vector3.Dot(toBody, forward);
                float lateral;
                lateral = Vector3.Dot(toBody, Vector3.Cross(Vector3.up, forward));
                float side;
                side = ((plane >= 0f) ? 1 : (-1));
                // Multiplying by side puts the body's own side at positive values. A target across
                // the door then has a negative plane value. Example: body at plane -2 and target
                // at +3 give side -1, so the rules receive 2 and -3.
                if (!DoorPassRules.BlocksRoute(plane * side, lateral * side, Vector3.Dot(toTarget, forward) * side))
                {
                    continue;
                }

                float distance;
                distance = toBody.magnitude;
                // Among doors that block the route, the one closest to the body in flat distance
                // wins.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = door;
                }
            }

            return best != null;
        }

        // Finds the nearest closed door the rules allow to open whose other
        // side leads on to the target, remembering the nearest refusal.
        // frontSign is -1 when only the back side is reachable
        private bool TryFindApproachDoor(Vector3 target, out Door best, out float frontSign)
        {
            best = null;
            frontSign = 1f;
            float bestDistance;
            bestDistance = float.PositiveInfinity;
            float refusalDistance;
            refusalDistance = float.PositiveInfinity;
            string refusal;
            refusal = "";
            Vector3 position;
            position = transform.position;
            float now;
            now = Time.time;
            // No path worth fixing, or no pathfinder to reason with
            if (Pathfinding.instance == null || Pathfinding.instance.HavePath(position, target, m_pathAgentType))
            {
                return false;
            }

            int hits;
            // The search sphere is 12 m here, matching the bodyDistance limit below.
            hits = Physics.OverlapSphereNonAlloc(position + Vector3.up, 12f, doorBuffer, DoorMask, QueryTriggerInteraction.Ignore);
            doorSeen.Clear();
            int checkedDoors;
            checkedDoors = 0;
            // The cap counts only doors that pass the distance filter, since checkedDoors rises after it;
            // each counted door costs up to three HavePath queries.
            for (int i = 0; i < Math.Min(hits, doorBuffer.Length) && checkedDoors < 6; i++)
            {
                Collider collider;
                collider = doorBuffer[i];
                if (!collider)
                {
                    continue;
                }

                Door door;
                door = collider.GetComponentInParent<Door>();
                if (!door || !doorSeen.Add(door))
                {
                    continue;
                }

                ZNetView view;
                // The network view may sit on the door itself or on one of its parents.
                view = door.GetComponent<ZNetView>() ?? door.GetComponentInParent<ZNetView>();
                // Only a valid view whose synced state is 0 passes. DoorFactsOf treats a nonzero
                // state as open, so only closed doors are considered.
                if (view == null || !view.IsValid() || view.GetZDO().GetInt(ZDOVars.s_state) != 0)
                {
                    continue;
                }

                float floorY;
                Vector3 center;
                center = DoorCenterOf(door, out floorY);
                if (!DoorRouteRules.RiseOk(center.y, floorY, position.y))
                {
                    continue;
                }

                Vector3 forward;
                forward = Flat(door.transform.forward);
                if (forward.sqrMagnitude < 0.01f)
                {
                    continue;
                }

                forward.Normalize();
                Vector3 front;
                front = center + forward * 1f;
                Vector3 back;
                back = center - forward * 1f;
                // Both probe points sit 1 m to either side of the leaf, 0.05 m above its floor.
                front.y = (back.y = floorY + 0.05f);
                float bodyDistance;
                bodyDistance = Flat(position - center).magnitude;
                float targetDistance;
                targetDistance = Flat(target - center).magnitude;
                // Both distances are flat: the body within 12 m and the target within 15 m of the
                // door center.
                if (bodyDistance > 12f || targetDistance > 15f)
                {
                    continue;
                }

                checkedDoors++;
                bool frontReachable;
                frontReachable = Pathfinding.instance.HavePath(position, front, m_pathAgentType);
                bool backReachable;
                backReachable = Pathfinding.instance.HavePath(position, back, m_pathAgentType);
                // If both sides are reachable, or neither is, reachability says nothing about
                // which side the body is on, so the door cannot be used for an approach.
                if (frontReachable == backReachable)
                {
                    continue;
                }

                Vector3 far;
                // far is the side the body cannot reach. Example: front reachable and back not
                // gives far = back and a sign of +1. The third HavePath query then asks whether
                // far leads on to the target.
                far = (frontReachable ? back : front);
                float reachableSide;
                reachableSide = (frontReachable ? 1 : (-1));
                if (!DoorPassRules.IsApproachCandidate(bodyDistance, targetDistance, false, true, false, Pathfinding.instance.HavePath(far, target, m_pathAgentType)))
                {
                    continue;
                }

                int doorId;
                doorId = door.GetInstanceID();
                // Verdicts are cached per door instance. On a miss the door is evaluated from live
                // facts. An Open verdict is downgraded to TooOften once the door's open budget is
                // spent, and the result is stored for later lookups.
                if (!doorBook.TryGet(doorId, now, out var verdict))
                {
                    verdict = DoorPassRules.Evaluate(DoorFactsOf(door, view));
                    if (verdict == DoorVerdict.Open && doorBook.OpenBudgetSpent(doorId, now))
                    {
                        verdict = DoorVerdict.TooOften;
                    }

                    doorBook.Remember(doorId, verdict, now);
                }

                // The nearest usable door becomes the answer. frontSign records which side the
                // body can reach.
                if (verdict == DoorVerdict.Open)
                {
                    if (bodyDistance < bestDistance)
                    {
                        bestDistance = bodyDistance;
                        best = door;
                        frontSign = reachableSide;
                    }
                }
                else if (DoorPassRules.IsRefusal(verdict) && bodyDistance < refusalDistance)
                {
                    refusalDistance = bodyDistance;
                    refusal = DoorTranslationDefaults.Verdict(verdict, DoorKeyName(door));
                }
            }

            // A refusal is shown only when no door could be used. doorRefusedNow is what
            // DoorAssistObserve checks to end the walk early.
            if (best == null && refusal.Length != 0)
            {
                DoorRefuse(refusal, now);
                doorRefusedNow = true;
            }

            return best != null;
        }

        /// <summary>
        /// Every layer except the five character and terrain layers. The mask is rebuilt on every
        /// access.
        /// </summary>
        private static int DoorMask => ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "terrain");

        /// <summary>
        /// Clears the height, so distances and dot products built from it are horizontal only.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        // Bounds of the door's non-trigger collider children, floorY being the
        // minimum of those bounds, i.e. the floor plane under the leaf
        private static Vector3 DoorCenterOf(Door door, out float floorY)
        {
            // Example: a leaf whose solid collider spans y 10 to 12 gives floorY 10 and a center
            // at y 11. With no solid collider, both fall back to the door transform.
            Bounds bounds = default;
            bool haveBounds = false;
            floorY = door.transform.position.y;
            foreach (Collider col in door.GetComponentsInChildren<Collider>())
            {
                if (!col || col.isTrigger)
                {
                    continue;
                }

                if (!haveBounds)
                {
                    bounds = col.bounds;
                    haveBounds = true;
                }
                else
                {
                    bounds.Encapsulate(col.bounds);
                }
            }

            if (haveBounds)
            {
                floorY = bounds.min.y;
            }

            return haveBounds ? bounds.center : door.transform.position;
        }

        private DoorFacts DoorFactsOf(Door door, ZNetView view)
        {
            DoorFacts facts;
            facts = new DoorFacts
            {
                Present = view.IsValid()
            };
            // A door without a valid view reports Present = false, and every other fact keeps its
            // default.
            if (!facts.Present)
            {
                return facts;
            }

            int state;
            state = view.GetZDO().GetInt(ZDOVars.s_state);
            facts.Open = state != 0;
            string keyToken;
            keyToken = DoorKeyToken(door);
            facts.HasKeyItem = keyToken.Length != 0;
            facts.ConsumeKey = door.m_consumeKey;
            if (facts.HasKeyItem)
            {
                // Only a door with a key token asks whether the body's own inventory holds that
                // key.
                facts.NpcHasKey = body.GetInventory().HaveItem(keyToken, true);
            }

            facts.CheckWard = door.m_checkGuardStone;
            if (facts.CheckWard)
            {
                // Ward facts count as known only while a local player exists. WardAllows stays
                // false without one, and the access check runs with flash disabled.
                facts.WardKnown = (Player.m_localPlayer != null);
                facts.WardAllows = facts.WardKnown && PrivateArea.CheckAccess(door.transform.position, 0f, flash: false);
            }

            facts.Interactable = DoorInteractable(door, state);
            return facts;
        }

        private static bool DoorInteractable(Door door, int state)
        {
            // A key door, or one that cannot be closed, is rejected whenever its state is nonzero.
            if (door.m_keyItem != null || door.m_canNotBeClosed)
            {
                // A key door, or one that cannot be closed, is usable only
                // while it is closed
                if (state != 0)
                {
                    return false;
                }
            }

            Animator animator;
            animator = door.GetComponentInChildren<Animator>();
            if (animator == null)
            {
                return false;
            }

            AnimatorStateInfo stateInfo;
            stateInfo = animator.GetCurrentAnimatorStateInfo(0);
            // A door counts as usable only if its first animator layer is in a state tagged "open"
            // or "closed". Having no animator, or any other tag, makes it unusable.
            return stateInfo.IsTag("open") || stateInfo.IsTag("closed");
        }

        // Toggles the door through its RPC, passing which side the body
        // stands on
        private void DoorUse()
        {
            if (doorActive == null || doorView == null || !doorView.IsValid())
            {
                return;
            }

            Vector3 toBody;
            // The side is measured from the door transform, not from the collider center used
            // elsewhere. A negative dot with the door's forward means the body stands behind it.
            toBody = (transform.position - doorActive.transform.position).normalized;
            bool behind;
            behind = Vector3.Dot(doorActive.transform.forward, toBody) < 0f;
            doorView.InvokeRPC("UseDoor", behind);
        }

        // Plane coordinate is signed distance along entry normal
        private float PlaneOf(Vector3 point)
        {
            // Because doorEntry points to the starting side, a positive plane value means still on
            // the entry side. Example: a point 1.5 m out along doorEntry gives 1.5.
            return Vector3.Dot(Flat(point - doorCenter), doorEntry);
        }

        // Lateral coordinate is signed distance along the door tangent
        private float LateralOf(Vector3 point)
        {
            return Vector3.Dot(Flat(point - doorCenter), doorTangent);
        }

        /// <summary>
        /// Builds the per-frame snapshot the door pass steps on. doorView is read without a null
        /// check, so this needs a latched door from BeginDoorPass.
        /// </summary>
        private DoorPassFrame DoorFrame(float now)
        {
            DoorPassFrame frame;
            frame = new DoorPassFrame
            {
                Now = now,
                Closable = doorClosable,
                StateOpen = (doorView.GetZDO().GetInt(ZDOVars.s_state) != 0)
            };
            Vector3 position;
            position = transform.position;
            frame.NpcPlane = PlaneOf(position);
            frame.NpcLateral = LateralOf(position);
            frame.NpcDistance = Flat(position - doorCenter).magnitude;
            frame.FrontDistance = Flat(position - doorFront).magnitude;
            Player commander;
            commander = null;
            // The commander is the first living player whose ID matches body.Commander. When none
            // matches, the commander fields stay at their defaults.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == body.Commander && !player.IsDead())
                {
                    commander = player;
                    break;
                }
            }

            if (commander != null)
            {
                frame.CommanderPresent = true;
                Vector3 commanderPosition;
                commanderPosition = commander.transform.position;
                frame.CommanderPlane = PlaneOf(commanderPosition);
                frame.CommanderDistance = Flat(commanderPosition - doorCenter).magnitude;
            }

            Character[] allCharacters;
            // The scan runs over an array copy of the character list.
            allCharacters = Character.GetAllCharacters().ToArray();
            foreach (Character character in allCharacters)
            {
                if (character == null || character == body || character.IsDead())
                {
                    continue;
                }

                // Any other living character within 1.6 m of the door center marks the doorway
                // occupied and ends the scan.
                if (Flat(character.transform.position - doorCenter).magnitude < 1.6f)
                {
                    frame.OccupantNearDoor = true;
                    break;
                }

                // With the Terrain setting on, a same-commander companion also counts as occupying
                // the door if it is within 6 m and more than 0.3 m out on the entry side.
                if (!MovementExtraSettings.Terrain)
                {
                    continue;
                }

                CompanionHumanoid companion = character as CompanionHumanoid;
                if (!(companion == null) && companion.Commander == body.Commander && Flat(character.transform.position - doorCenter).magnitude < 6f && PlaneOf(character.transform.position) > 0.3f)
                {
                    frame.OccupantNearDoor = true;
                    break;
                }
            }

            // Uses the same three combat signals that AllyYieldStep and AllyYieldContinue test.
            frame.Threat = (observedEnemies > 0 || enemy != null || defenseThreat != null);
            return frame;
        }

        // ---- Doorway courtesy (Yield) ------------------------------------
        private bool AllyYieldActive => allyYield.Active;

        // Idle driver: detect, commit and step. Returns true while it owns
        // the body
        private bool AllyYieldStep(float dt, Player commander, bool post)
        {
            float now;
            now = Time.time;
            Vector3 position;
            position = transform.position;
            Vector3 commanderPosition;
            commanderPosition = commander.transform.position;
            // Commander motion is sampled on every call, even when evaluation is skipped, so speed
            // and velocity stay current.
            commanderMotion.Observe(now, commanderPosition.x, commanderPosition.z);
            if (DungeonWalkRecent)
            {
                // No yielding while walking a dungeon
                if (allyYield.Active)
                {
                    allyYield.Abort(now);
                }

                return false;
            }

            if (allyYield.Active)
            {
                // A stale yield is abandoned and movement halted, handing the body back to the
                // caller.
                if (allyYield.IsStale(now))
                {
                    allyYield.Abort(now);
                    StopMoving();
                    return false;
                }

                return AllyYieldContinue(commander, post, now);
            }

            // Evaluation runs at most every 0.2 s. After a no-room result the next try is pushed
            // out by 10 s.
            if (now < yieldEvalAt)
            {
                return false;
            }

            // The next evaluation is booked before this one runs, so an early return below still
            // respects the 0.2 s spacing.
            yieldEvalAt = now + 0.2f;
            float commanderDistance;
            commanderDistance = Flat(commanderPosition - position).magnitude;
            // The doorway probe runs only with the commander within 6 m. Otherwise the
            // short-circuit skips it and its cache is not refreshed.
            bool inDoorway = commanderDistance <= 6f && DoorwayProbe(now, position);
            bool combat;
            combat = observedEnemies > 0 || enemy != null || defenseThreat != null;
            float planarSpeed;
            // Speed comes from the physics body. Without one it reads as 0.
            planarSpeed = ((physicalBody != null) ? Flat(physicalBody.linearVelocity).magnitude : 0f);
            Altarex.Valheim.LivingCompanion.Core.AllyYieldFacts allyYieldFacts;
            allyYieldFacts = default(Altarex.Valheim.LivingCompanion.Core.AllyYieldFacts);
            allyYieldFacts.CommanderDistance = commanderDistance;
            allyYieldFacts.CommanderSpeed = commanderMotion.Speed;
            allyYieldFacts.ClosingSpeed = commanderMotion.ClosingSpeed(commanderPosition.x, commanderPosition.z, position.x, position.z);
            allyYieldFacts.LateralOffset = commanderMotion.Lateral(commanderPosition.x, commanderPosition.z, position.x, position.z);
            allyYieldFacts.InDoorway = inDoorway;
            allyYieldFacts.CompanionApproaching = (inDoorway && MvCompanionApproaching(position));
            // Counts as idle below 0.35 m/s and only while on the ground.
            allyYieldFacts.Idle = (planarSpeed < 0.35f && body.IsOnGround());
            allyYieldFacts.Combat = combat;
            allyYieldFacts.Threat = needs.UnsafeEnvironment;
            allyYieldFacts.WorkAtSource = (body.HasHarvestAttack || body.InAttack());
            allyYieldFacts.ConversationOpen = Plugin.IsConversationOpenFor(body);
            allyYieldFacts.Busy = (body.IsBlocking() || body.InDodge() || body.IsStaggering() || body.IsSwimming() || body.IsFlying() || (body.Evasion?.Busy ?? false) || body.InventoryMutationLocked);
            allyYieldFacts.SecondsSinceLastYield = allyYield.SecondsSinceLast(now);
            allyYieldFacts.YieldsInWindow = allyYield.CountInWindow(now);
            Altarex.Valheim.LivingCompanion.Core.AllyYieldDecision decision;
            decision = AllyYieldRules.Evaluate(allyYieldFacts);
            if (!decision.Yield)
            {
                return false;
            }

            Vector3 linePoint;
            Vector3 lineDir;
            // An Approach trigger with a moving commander yields off the commander's path line.
            // Otherwise the cached doorway result yields off the door axis and forces the trigger
            // to Doorway. With neither there is no line to step off, so no yield starts.
            if (decision.Trigger == Altarex.Valheim.LivingCompanion.Core.YieldTrigger.Approach && commanderMotion.Moving)
            {
                linePoint = commanderPosition;
                lineDir = new Vector3(commanderMotion.VelocityX, 0f, commanderMotion.VelocityZ);
            }
            else if (yieldInDoorway)
            {
                linePoint = yieldDoorCenter;
                lineDir = yieldDoorAxis;
                decision.Trigger = Altarex.Valheim.LivingCompanion.Core.YieldTrigger.Doorway;
            }
            else
            {
                return false;
            }

            // Home is recaptured only when unset or untouched for over 20 s. yieldHomeAt moves on
            // every attempt, so yields that keep coming within 20 s all return to the first home.
            if (!yieldHomeSet || now - yieldHomeAt > 20f)
            {
                yieldHome = position;
                yieldHomeSet = true;
            }

            yieldHomeAt = now;
            // Geometry comes from the rules, legality from live ground
            int candidateCount;
            // Candidates fills yieldCandidates with spots around the body and returns how many it
            // wrote. Only that many entries are read below.
            candidateCount = AllyYieldRules.Candidates(
                position.x, position.z,
                lineDir.x, lineDir.z,
                decision.Trigger == Altarex.Valheim.LivingCompanion.Core.YieldTrigger.Doorway,
                yieldCandidates);
            for (int i = 0; i < candidateCount; i++)
            {
                Altarex.Valheim.LivingCompanion.Core.YieldCandidate yieldCandidate;
                yieldCandidate = yieldCandidates[i];
                // Each candidate is marked safe or unsafe against live ground. The snapped point
                // is discarded here.
                yieldCandidate.Safe = YieldPointSafe(position, yieldCandidate.X, yieldCandidate.Z, out Vector3 _);
                yieldCandidates[i] = yieldCandidate;
            }

            int chosenIndex;
            chosenIndex = AllyYieldRules.Choose(
                yieldCandidates,
                candidateCount, decision.Trigger,
                linePoint.x, linePoint.z,
                lineDir.x, lineDir.z,
                post,
                yieldHome.x, yieldHome.z);
            // A negative index means no safe candidate. The 10 s push replaces the 0.2 s spacing
            // booked above.
            if (chosenIndex < 0)
            {
                yieldStatus = DoorTranslationDefaults.Yield(Altarex.Valheim.LivingCompanion.Core.YieldBlock.NoRoom);
                yieldEvalAt = now + 10f;
                allyYield.NoteNoRoom(now);
                body.Status = yieldStatus;
                CompanionDiagnostics.Record(body, "yield-noroom", "no safe footing among " + candidateCount.ToString() + " candidates");
                return false;
            }

            Altarex.Valheim.LivingCompanion.Core.YieldCandidate chosen;
            chosen = yieldCandidates[chosenIndex];
            // Rerunning the safety check on the winner recovers its snapped ground point as
            // yieldTarget.
            YieldPointSafe(position, chosen.X, chosen.Z, out yieldTarget);
            if (!allyYield.Begin(now, decision.Trigger, yieldTarget.x, yieldTarget.z, post, yieldHome.x, yieldHome.z, position.x, position.z))
            {
                return false;
            }

            CompanionDiagnostics.Record(body, "yield-begin", decision.Trigger.ToString() + "; step=" + chosen.Distance.ToString("0.0", CultureInfo.InvariantCulture) + "m");
            // The first driver frame runs immediately, so the body starts moving on the same call
            // that began the yield.
            return AllyYieldContinue(commander, post, now);
        }

        // One driver frame, owning the body so swimming, combat, work,
        // conversation and the evasive arc all win through the Abort fence
        private bool AllyYieldContinue(Player commander, bool post, float now)
        {
            Vector3 position;
            position = transform.position;
            Vector3 commanderPosition;
            commanderPosition = commander.transform.position;
            bool abort;
            // Combat, danger, conversation, swimming, attacking, blocking, dodging, staggering or
            // a busy evasion all set Abort. Step then ends the yield.
            abort = (observedEnemies > 0 || enemy != null || defenseThreat != null || needs.UnsafeEnvironment || Plugin.IsConversationOpenFor(body) || body.IsSwimming() || body.InAttack() || body.IsBlocking() || body.InDodge() || body.IsStaggering() || (body.Evasion?.Busy ?? false));
            Altarex.Valheim.LivingCompanion.Core.YieldFrame yieldFrame;
            yieldFrame = new Altarex.Valheim.LivingCompanion.Core.YieldFrame
            {
                Now = now,
                NpcX = position.x,
                NpcZ = position.z,
                Abort = abort,
                CommanderDistance = Flat(commanderPosition - position).magnitude,
                ClosingSpeed = commanderMotion.ClosingSpeed(commanderPosition.x, commanderPosition.z, position.x, position.z)
            };
            Altarex.Valheim.LivingCompanion.Core.YieldStep yieldStep;
            yieldStep = allyYield.Step(yieldFrame);
            switch (yieldStep.Action)
            {
                case Altarex.Valheim.LivingCompanion.Core.YieldAction.MoveToTarget:
                    {
                        Vector3 toTarget;
                        toTarget = Flat(yieldTarget - position);
                        // 0.0004 is 0.02 m squared. Within 2 cm of the target the body stops
                        // instead of jittering.
                        if (toTarget.sqrMagnitude > 0.0004f)
                        {
                            MoveTowards(toTarget, false);
                        }
                        else
                        {
                            StopMoving();
                        }

                        body.Status = DoorTranslationDefaults.Yield(Altarex.Valheim.LivingCompanion.Core.YieldBlock.None);
                        return true;
                    }
                case Altarex.Valheim.LivingCompanion.Core.YieldAction.MoveHome:
                    {
                        Vector3 toHome;
                        toHome = Flat(yieldHome - position);
                        if (toHome.sqrMagnitude > 0.0004f)
                        {
                            MoveTowards(toHome, false);
                        }
                        else
                        {
                            StopMoving();
                        }

                        body.Status = DoorTranslationDefaults.Text("yield.hold");
                        return true;
                    }
                case Altarex.Valheim.LivingCompanion.Core.YieldAction.Hold:
                    StopMoving();
                    body.Status = DoorTranslationDefaults.Text("yield.hold");
                    return true;
                default:
                    // End.Completed returns to the leader on the normal follow path
                    if (yieldStep.End != Altarex.Valheim.LivingCompanion.Core.YieldEnd.Passed)
                    {
                        StopMoving();
                        CompanionDiagnostics.Record(body, "yield-end", yieldStep.End.ToString());
                    }

                    return false;
            }
        }

        // Whether the body stands within a hinged doorway, caching the door
        // axis for the candidate generator. Rechecked every 0.5 s; in between
        // the cached answer stands
        private bool DoorwayProbe(float now, Vector3 me)
        {
            if (now - doorwayCheckAt < 0.5f)
            {
                return yieldInDoorway;
            }

            doorwayCheckAt = now;
            // The flag is cleared before the scan, so a fresh check that finds no door leaves it
            // false.
            yieldInDoorway = false;
            int hits;
            // A 1.5 m sphere 1 m above the feet. The first door that qualifies wins, not the
            // nearest.
            hits = Physics.OverlapSphereNonAlloc(me + Vector3.up, 1.5f, doorBuffer, DoorMask, QueryTriggerInteraction.Ignore);
            doorSeen.Clear();
            for (int i = 0; i < Math.Min(hits, doorBuffer.Length); i++)
            {
                Collider collider;
                collider = doorBuffer[i];
                if (!collider)
                {
                    continue;
                }

                Door door;
                door = collider.GetComponentInParent<Door>();
                if (!door || !doorSeen.Add(door))
                {
                    continue;
                }

                Vector3 forward;
                forward = Flat(door.transform.forward);
                if (forward.sqrMagnitude < 0.01f)
                {
                    continue;
                }

                forward.Normalize();
                Vector3 pivot;
                // The pivot is the door transform's position, not the collider center that
                // DoorCenterOf uses.
                pivot = Flat(door.transform.position);
                pivot.y = door.transform.position.y;
                Vector3 offset;
                offset = Flat(me - pivot);
                // Inside when within 0.8 m sideways of the pivot and within 1.2 m
                // along the door's axis.
                if (Mathf.Abs(Vector3.Dot(offset, Vector3.Cross(Vector3.up, forward))) <= 0.8f && Mathf.Abs(Vector3.Dot(offset, forward)) <= 1.2f)
                {
                    yieldInDoorway = true;
                    yieldDoorCenter = pivot;
                    yieldDoorAxis = forward;
                    return true;
                }
            }

            return false;
        }

        // A candidate must have loaded, level, dry ground along the way, no
        // lava or fire, room for the body, a clear line of sight, no other
        // character on it and a path to it
        private bool YieldPointSafe(Vector3 from, float x, float z, out Vector3 point)
        {
            // The point starts at the body's height. It is replaced below by the last ground hit.
            point = new Vector3(x, from.y, z);
            // Points in zones that are not loaded are rejected before any physics query.
            if (!ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(point))
            {
                return false;
            }

            int groundMask;
            // This ground mask includes terrain. The obstruction mask below leaves it out.
            groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            float previousY;
            previousY = from.y;
            // Four ground samples at 25, 50, 75 and 100 percent of the way. Each casts 2.2 m down
            // from 0.8 m above the line.
            for (int i = 1; i <= 4; i++)
            {
                if (!Physics.Raycast(Vector3.Lerp(from, point, (float)i / 4f) + Vector3.up * 0.8f, Vector3.down, out var hitInfo, 2.2f, groundMask, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }

                // Rejects a normal with y below 0.75 (about 41 degrees), a step over
                // 0.4 m between neighbouring samples, or more than 0.5 m of total rise or
                // drop.
                if (hitInfo.normal.y < 0.75f || Mathf.Abs(hitInfo.point.y - previousY) > 0.4f || Mathf.Abs(hitInfo.point.y - from.y) > 0.5f)
                {
                    return false;
                }

                // A liquid surface above 0.1 m below the hit point counts as wet and rejects the
                // point.
                if (Floating.GetLiquidLevel(hitInfo.point, 0f, LiquidType.All) > hitInfo.point.y - 0.1f)
                {
                    return false;
                }

                previousY = hitInfo.point.y;
                if (i == 4)
                {
                    // The final sample snaps the point to the ground at the candidate spot.
                    point = hitInfo.point;
                }
            }

            if (ZoneSystem.instance.IsLava(point, false) || EffectArea.IsPointInsideArea(point, EffectArea.Type.Fire, 0f) != null)
            {
                return false;
            }

            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            // Body room from 0.55 m to 1.45 m above the ground, with a radius of 0.4 m.
            if (Physics.CheckCapsule(point + Vector3.up * 0.55f,
                                     point + Vector3.up * 1.45f, 0.4f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // No sight through a built wall to the new point
            if (Physics.Linecast(body.GetCenterPoint(), point + Vector3.up, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // Any other living character within 1 m flat of the point rejects it.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character != null && character != body && !character.IsDead()
                    && Flat(character.transform.position - point).magnitude < 1f)
                {
                    return false;
                }
            }

            // The last test is a pathfinding check from the body to the point.
            return base.HavePath(point);
        }

        // ---- Portal accompaniment ----------------------------------------
        private CompanionPortalFollow Portal
        {
            get
            {
                // The component is fetched once and cached. It is fetched again only while the
                // cached reference compares as null, for example after the component is destroyed.
                return portalFollow != null ? portalFollow : (portalFollow = GetComponent<CompanionPortalFollow>());
            }
        }

        // Danger law of the accompanier, one predicate for refusal and combat
        internal bool PortalDangerNow =>
       observedEnemies > 0 || enemy != null || defenseThreat != null ||
            Time.time - recentAttackTime < 6f || needs.UnsafeEnvironment;

        // Failures accrued by the follow walk
        internal int PortalWalkFailures => pathFailures;

        // Whether optional following work (pickup, forage) must stand down,
        // judged from the body's height
        private bool PortalInteriorBlocksOptionalWork =>
            !PortalFollowRules.FollowOptionalWorkAllowed(transform.position.y);

        // Localized status for optional work that is off inside a dungeon
        private string PortalInteriorWorkStatus()
        {
            // A localization key with two fallback texts.
            return CompanionLocalization.Text(
                "portal.interior.work",
                "В подземелье попутный сбор выключен: добыча в крипте только по явной команде после предпроверки",
                "Following pickup and forage are off inside a dungeon: looting a crypt only by an explicit command after a pre-check");
        }

        // Whether a standing route disproof is in force
        internal bool PortalPathBlocked => pathFailures >= 3;

        internal bool PortalHavePath(Vector3 target)
        {
            return base.HavePath(target);
        }

        internal bool PortalWalk(float dt, Vector3 entry)
        {
            // Walks as a humanoid that does not swim
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            // The agent type set above stays in force after this call returns.
            return Go(dt, entry, 1f, false, default(CompanionMode?), true, GaitGoal.Task, false);
        }

        internal void PortalHold()
        {
            StopMoving();
            // Also clears the moving flag, not just current motion.
            moving = false;
        }

        // Lets the portal follower drive the body this frame
        private bool PortalDriveTick(float dt)
        {
            // Without a portal follower this returns false, leaving the body to its other drivers.
            return Portal?.Drive(dt) ?? false;
        }

        // A reached portal pose serves as the fighting position
        private bool PortalCombatAnchor(out Vector3 anchor)
        {
            anchor = default;
            CompanionPortalFollow portal;
            portal = Portal;
            // A portal anchor is offered only in Follow mode.
            return body.Mode == CompanionMode.Follow && portal != null && portal.TryCombatAnchor(out anchor);
        }

        // Appends the portal follower's status, if any
        private void AppendPortalStatus()
        {
            string suffix;
            suffix = Portal?.StatusSuffix();
            if (!string.IsNullOrEmpty(suffix))
            {
                // The suffix is appended to the existing status rather than replacing it.
                body.Status += suffix;
            }
        }
    }
}
