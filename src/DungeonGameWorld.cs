/*
 * Connects one companion NPC's Unity and Valheim components to the dungeon campaign interfaces.
 * Observe runs each tick and fills a DungeonObservation with vitals, inventory, threat flags and
 * door facts, and it runs throttled interior scans. Outside it finds the entrance Teleport and
 * caches floor height, reachability and stand points; inside it finds the exit door. Walk reads
 * those cached facts to choose, in a fixed order, between an own floor step, a pit-exit point, the
 * own stair walker, a drop step, a meshless step and the native walker. Flags such as stairActive,
 * ownStep, pitActive and meshlessActive are shared by Observe and Walk, and Cross, Take, Hold and
 * the record methods act on the same components.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal sealed class DungeonGameWorld : IDungeonWorld, IDungeonDiagnosticWorld
    {
        /// <summary>
        /// Static corner buffer shared by every instance. Route clears and refills it, so
        /// routeCorners.Count always describes the most recent Route call, which FactsText relies
        /// on right after calling Route.
        /// </summary>
        private static readonly List<Vector3> routeCorners = new List<Vector3>(64);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Serves as the overlap radius for the entrance search, the flat range inside which
        /// RefreshReach runs, and the downward ray length in GroundTop.
        /// </summary>
        private const float ReachLookMeters = 14f;
        /// <summary>
        /// The stand-point search runs only when the body is more than this height above the door
        /// floor, or above the door pivot if the floor is unknown.
        /// </summary>
        private const float StandAboveMeters = 1f;
        /// <summary>
        /// One stair session may last this long. When it runs out, stairUses is set to
        /// MaxStairUses, which blocks new sessions until a stage change or a new entrance resets
        /// the count.
        /// </summary>
        private const float StairSessionSeconds = 25f;
        /// <summary>
        /// Sets the interval between heading re-plans, and is also passed to
        /// DungeonStairRules.Wanted as the time value for far goals.
        /// </summary>
        private const float StairPlanSeconds = 0.4f;
        private const float StairRouteLookSeconds = 1f;
        /// <summary>
        /// Used twice: a target within this flat distance of the door takes the door goal height,
        /// and a native route whose end lies within this height of the goal counts as a usable
        /// route.
        /// </summary>
        private const float StairRouteSlack = 1.5f;
        private const int MaxStairUses = 8;
        /// <summary>
        /// Twelve evenly spaced headings, 30 degrees apart, are tried by PlanStairs.
        /// </summary>
        private const int StairHeadings = 12;
        /// <summary>
        /// A keyed gate counts toward the missing-key check only within this distance of the chosen
        /// entrance.
        /// </summary>
        private const float GateMeters = 10f;
        private const float HomeNoteSeconds = 4f;
        /// <summary>
        /// An inner door farther than this in flat distance from the body is dropped and searched
        /// for again.
        /// </summary>
        private const float InnerKeepMeters = 64f;
        private const float InnerSearchMeters = 16f;
        private const float InnerSearchMinMeters = 4f;
        private readonly CompanionHumanoid body;
        private readonly CompanionAI ai;
        private readonly ZNetView view;
        private readonly CompanionPortalFollow portal;
        private readonly CompanionMap map;
        private readonly DungeonSensor sensor;
        /// <summary>
        /// Built once in the constructor and handed to each observation, so consumers can ask for
        /// path lengths without touching Unity types.
        /// </summary>
        private readonly Func<DungeonPoint, float> pathCost;
        /// <summary>
        /// Outside door chosen by ResolveEntrance. It is set to null at the start of each lookup,
        /// so a failed lookup leaves it unresolved.
        /// </summary>
        private Teleport entrance;
        private Teleport inner;
        private float nextScan;
        private float nextDoorLookup;
        private int navNotReadyLooks;
        private DungeonStage lastStage;
        private Vector3 standAt;
        private Vector3 probeStand;
        private bool standFound;
        private bool probeFound;
        private bool reachableOnFoot;
        private bool landingOk;
        private bool doorFloorKnown;
        private float doorFloorY;
        private bool ownStep;
        /// <summary>
        /// Last entrance seen by FillEntrance. A change resets all cached door facts, and inside,
        /// PairedInner and PairNote use it as a fallback outer door once entrance is gone.
        /// </summary>
        private Teleport lastEntrance;
        private bool doorWet;
        private bool hostileNear;
        private float nextRouteLook;
        private int stairUses;
        private bool pitAxisTried;
        private bool pitAxisKnown;
        private bool pitActive;
        private bool pitDone;
        private float pitAx;
        private float pitAz;
        private float pitSince;
        private Vector3 pitPoint;
        /// <summary>
        /// Reason text for the latest stair-walker decision, shown only in HomeNote diagnostics.
        /// </summary>
        private string stairWhy = "";
        private float nextHomeNote = -1f;
        private string innerSource = "";
        private string innerSearchNote = "";
        private float nextInnerLookup = -1f;
        private float nextInnerMissNote = -1f;
        private float nextMeshlessNote = -1f;
        /// <summary>
        /// ZDO ids of containers that Take found exhausted or unproductive. The set is passed to
        /// every later sensor scan.
        /// </summary>
        private readonly HashSet<ZDOID> handledContainers = new HashSet<ZDOID>();
        /// <summary>
        /// Shared non-allocating buffer for the entrance overlap and the inner-door search.
        /// Colliders past its 1024 slots are not returned.
        /// </summary>
        private readonly Collider[] doorBuffer = new Collider[1024];
        /// <summary>
        /// A value of -1 means there is no earlier reading, so the first DamageSince is 0.
        /// </summary>
        private float lastHealth = -1f;
        private float nextNavLook = -1f;
        private bool navReady = true;
        private float nextStandSearch = -1f;
        private float nextProbe = -1f;
        private float nextFloorLook = -1f;
        private float nextReachLook = -1f;
        private float nextHostileLook = -1f;
        private readonly DungeonStairWatch stairWatch = new DungeonStairWatch();
        /// <summary>
        /// Prefab name of a key the body lacks for a closed gate near the entrance, or empty.
        /// </summary>
        private string entranceKeyMissing = "";
        /// <summary>
        /// Keyed doors met during one entrance lookup, capped at four and cleared again when the
        /// lookup ends.
        /// </summary>
        private readonly List<Door> gates = new List<Door>(4);

        /// <summary>
        /// The map component is optional and may be null. The other four components are checked by
        /// TryCreate.
        /// </summary>
        private DungeonGameWorld(CompanionHumanoid body, CompanionAI ai, ZNetView view, CompanionPortalFollow portal, CompanionMap map)
        {
            this.body = body;
            this.ai = ai;
            this.view = view;
            this.portal = portal;
            this.map = map;
            sensor = new DungeonSensor(body, ai);
            // Converts the core DungeonPoint into a Vector3 for the AI's path-length query.
            pathCost = delegate (DungeonPoint p) { return this.ai.DungeonPathLength(new Vector3(p.X, p.Y, p.Z)); };
        }

        /// <summary>
        /// Returns null when the object is missing or lacks any of the body, AI, network view or
        /// portal-follow components. A missing CompanionMap is allowed and only disables
        /// TryRememberedEntrance.
        /// </summary>
        internal static DungeonGameWorld TryCreate(GameObject companion)
        {
            if (companion == null)
            {
                return null;
            }
            CompanionHumanoid body = companion.GetComponent<CompanionHumanoid>();
            CompanionAI ai = companion.GetComponent<CompanionAI>();
            ZNetView view = companion.GetComponent<ZNetView>();
            CompanionPortalFollow portal = companion.GetComponent<CompanionPortalFollow>();
            if (body == null || ai == null || view == null || portal == null)
            {
                return null;
            }
            return new DungeonGameWorld(body, ai, view, portal, companion.GetComponent<CompanionMap>());
        }

        /// <summary>
        /// Falls back to 0 when no network instance exists.
        /// </summary>
        public long WorldId { get { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; } }

        public string NpcId
        {
            // Reads the companion id stored under "lc_id" in the ZDO, or returns empty while the
            // view is invalid.
            get { return view != null && view.IsValid() ? view.GetZDO().GetString("lc_id", "") : ""; }
        }

        public long Owner { get { return body != null ? body.Commander : 0L; } }

        /// <summary>
        /// Acting is allowed only for the ZDO owner, with zero peer connections, a living body,
        /// loaded state and no persistence or survival failure.
        /// </summary>
        public bool Ready
        {
            get
            {
                return body != null && view != null && view.IsValid() && view.IsOwner() &&
                       body.StateReady && !body.PersistenceError && !body.Survival.Failed &&
                       ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0 && !body.IsDead();
            }
        }

        /// <summary>
        /// Returns the clamped fraction, or 1 when max is zero or negative. For example, 30 of 60
        /// gives 0.5 and 90 of 60 gives 1.
        /// </summary>
        private static float Ratio(float value, float max)
        {
            return max > 0f ? Mathf.Clamp01(value / max) : 1f;
        }

        /// <summary>
        /// Call once per tick before Walk. The entrance, floor, reach and stand facts that Walk
        /// uses are refreshed only here, and a change of stage resets stair and pit state.
        /// </summary>
        public void Observe(DungeonObservation into, in DungeonObserveRequest request)
        {
            if (body == null || view == null || !view.IsValid())
            {
                // Only Executor is written on this path, so every other field keeps whatever value
                // it held before.
                into.Executor = false;
                return;
            }

            Vector3 pos = body.transform.position;
            DungeonSpec spec = request.Spec;
            // Kept so Take can pass the spec's extras to container looting.
            lastSpec = spec;
            // A NaN or non-positive dt is ignored, and larger values are capped at one second
            // before they feed the mining swing.
            if (!float.IsNaN(request.Dt) && request.Dt > 0f)
            {
                lastDt = Mathf.Min(request.Dt, 1f);
            }
            if (mining)
            {
                // Mining ends when no Mine command has renewed mineUntil within MineIdleSeconds,
                // or when combat begins.
                if (Time.time > mineUntil || ai.DungeonInCombat)
                {
                    StopMining();
                }
            }

            into.Position = new DungeonPoint(pos.x, pos.y, pos.z);
            into.InInterior = Character.InInterior(pos);
            into.Dead = body.IsDead();
            // Max health is floored at 1 so the ratios below never divide by zero.
            float maxHealth = Mathf.Max(1f, body.GetMaxHealth());
            float health = body.GetHealth();
            into.Health = Mathf.Clamp01(health / maxHealth);
            into.Stamina = Ratio(body.Stamina, body.GetMaxStamina());
            Inventory inventory = body.GetInventory();
            into.Weight = inventory.GetTotalWeight() / DungeonLootActions.WeightLimit(body);
            into.FreeSlots = inventory.GetEmptySlots();
            // Damage is reported as a fraction of max health and counts only losses. For example,
            // a drop from 80 to 65 with a max of 100 gives 0.15, while healing gives 0.
            into.DamageSince = lastHealth >= 0f && health < lastHealth ? (lastHealth - health) / maxHealth : 0f;
            lastHealth = health;
            into.InCombat = ai.DungeonInCombat;
            // Danger is reported only outside; inside, threats reach the planner through InCombat
            // and the sense scan.
            into.Danger = !into.InInterior && ai.DungeonThreatNear;
            into.TargetHeld = DungeonLootActions.Count(body, spec.Item);
            into.Executor = Ready;
            // Native path failures are hidden while the own stair walker or own floor step is
            // moving the body, because those bypass the native walker.
            into.PathBlocked = ai.DungeonPathBlocked && !stairActive && !ownStep;
            into.DoorRefusal = ai.DungeonDoorRefusal;
            into.SecondsSinceTransit = portal.SecondsSinceTransit;
            into.Transit = portal.TransitOf(request.CrossingToken);
            into.PathCost = pathCost;

            if (into.InInterior)
            {
                // The mesh-readiness query runs at most every 0.5 s. navNotReadyLooks counts the
                // failed looks for the meshless and interior diagnostics, and leaving the interior
                // clears both the count and the cached state.
                if (Time.time >= nextNavLook)
                {
                    nextNavLook = Time.time + 0.5f;
                    navReady = ai.DungeonNavReady();
                    if (!navReady)
                    {
                        navNotReadyLooks++;
                    }
                }
                into.NavReady = navReady;
            }
            else
            {
                navReady = true;
                nextNavLook = -1f;
                navNotReadyLooks = 0;
            }
            if (!into.InInterior)
            {
                ResolveEntrance(into, spec);
            }
            else
            {
                ResolveInner(into, in request);
            }
            // Readiness is checked for the door that matters on this side: the entrance outside
            // and the inner exit door inside.
            into.TargetAreaReady = into.InInterior
                ? portal.DungeonTargetReady(inner)
                : portal.DungeonTargetReady(entrance);
            into.BossLock = into.InInterior && portal.DungeonBossLock(pos);
            DungeonSafetyRuntime.Observe(body, entrance, into);

            if (request.Stage != lastStage)
            {
                // Entering Approach or ReturnHome grants a fresh budget of stair sessions and
                // clears pit state, so each trip may try the pit exit once.
                if (request.Stage == DungeonStage.Approach || request.Stage == DungeonStage.ReturnHome)
                {
                    stairUses = 0;
                    StairStop();
                    pitActive = pitDone = false;
                }
            }
            if (into.InInterior)
            {
                // Interior scans run every 0.7 s, or at once on a stage change so the new stage
                // starts with current sense data.
                if (request.Stage != lastStage || Time.time >= nextScan)
                {
                    nextScan = Time.time + 0.7f;
                    sensor.Scan(into.Sense, spec, handledContainers);
                }
            }
            lastStage = request.Stage;
        }

        /// <summary>
        /// Between lookups this only republishes the cached door. A lookup runs every 3 s while a
        /// door is held and every 0.5 s while none is, and an unloaded zone or a non-finite spec
        /// point leaves the entrance unresolved.
        /// </summary>
        private void ResolveEntrance(DungeonObservation into, DungeonSpec spec)
        {
            if (Time.time < nextDoorLookup)
            {
                FillEntrance(into);
                return;
            }
            // The second test uses Unity's overloaded bool, which is false for a destroyed object
            // whose C# reference is still set.
            nextDoorLookup = Time.time + (entrance != null && entrance ? 3f : 0.5f);
            Vector3 door = new Vector3(spec.Entrance.X, spec.Entrance.Y, spec.Entrance.Z);
            entrance = null;
            if (!spec.Entrance.Finite || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(door))
            {
                FillEntrance(into);
                return;
            }
            // Triggers are included, because door colliders may be triggers.
            int found = Physics.OverlapSphereNonAlloc(door, ReachLookMeters, doorBuffer, -1, QueryTriggerInteraction.Collide);
            float best = float.MaxValue;
            gates.Clear();
            entranceKeyMissing = "";
            for (int i = 0; i < found; i++)
            {
                Collider candidate = doorBuffer[i];
                // Each slot is cleared as it is read, so the shared buffer holds no scene
                // references afterwards.
                doorBuffer[i] = null;
                Door gate = candidate == null ? null : candidate.GetComponentInParent<Door>();
                // Keyed doors are gathered here so MissingGateKey can test them once the winning
                // teleport is known.
                if (gate != null && gate.m_keyItem != null && gates.Count < 4 && !gates.Contains(gate))
                {
                    gates.Add(gate);
                }
                Teleport teleport = candidate == null ? null : candidate.GetComponentInParent<Teleport>();
                // Only outside teleports that have a target can serve as the entrance.
                if (teleport == null || teleport.m_targetPoint == null || Character.InInterior(teleport.transform.position))
                {
                    continue;
                }
                float distance = Vector3.Distance(teleport.transform.position, door);
                Location location = Location.GetLocation(teleport.transform.position, false);
                string name = location != null ? Utils.GetPrefabName(location.gameObject) : "";
                // A teleport within 4 m of the spec point is accepted whatever its location name.
                // Beyond that, the location prefab must match the spec name or an alias; for
                // example, a teleport 6 m away inside an unrelated location is skipped.
                if (distance > 4f && !DungeonRules.NameMatchesAny(spec.Location, spec.Aliases, name))
                {
                    continue;
                }
                // The nearest accepted teleport to the spec point wins.
                if (distance < best)
                {
                    best = distance;
                    entrance = teleport;
                }
            }
            if (entrance != null && entrance)
            {
                entranceKeyMissing = MissingGateKey(entrance.transform.position);
            }
            gates.Clear();
            FillEntrance(into);
        }

        /// <summary>
        /// Returns the key prefab name of the first gathered gate within GateMeters of the door
        /// whose ZDO state reads 0 and whose key the body does not carry. Returns empty when no
        /// gate qualifies, including gates whose view is invalid.
        /// </summary>
        private string MissingGateKey(Vector3 door)
        {
            for (int i = 0; i < gates.Count; i++)
            {
                Door gate = gates[i];
                if (gate == null || !gate || gate.m_keyItem == null || Vector3.Distance(gate.transform.position, door) > GateMeters)
                {
                    continue;
                }
                ZNetView gateView = gate.GetComponent<ZNetView>();
                if (gateView == null || !gateView.IsValid()
                    || gateView.GetZDO().GetInt(ZDOVars.s_state, 0) != 0
                    || DungeonSafetyRuntime.DoorHasKey(gate, body))
                {
                    continue;
                }
                return Utils.GetPrefabName(gate.m_keyItem.gameObject);
            }
            return "";
        }

        /// <summary>
        /// Publishes the resolved door, then refreshes the cached facts on their own timers: floor
        /// every 1 s, reach every 2 s within ReachLookMeters, the stand probe every 0.5 s and the
        /// ring search every 2 s. The stand facts are computed only when the body is above the door
        /// floor.
        /// </summary>
        private void FillEntrance(DungeonObservation into)
        {
            if (entrance == null || !entrance)
            {
                into.EntranceResolved = false;
                return;
            }
            Vector3 door = entrance.transform.position;
            into.EntranceResolved = true;
            into.EntranceDoor = new DungeonPoint(door.x, door.y, door.z);
            into.EntranceTargetKnown = entrance.m_targetPoint != null;
            into.EntranceKeyMissing = entranceKeyMissing;

            Vector3 here = body.transform.position;
            // A new door invalidates every fact measured against the old one, including stair
            // sessions, stall history and the pit axis.
            if (entrance != lastEntrance)
            {
                lastEntrance = entrance;
                standFound = probeFound = reachableOnFoot = landingOk = doorFloorKnown = ownStep = false;
                nextStandSearch = nextProbe = nextFloorLook = nextReachLook = -1f;
                StairStop();
                stairUses = 0;
                stairWatch.Reset();
                pitAxisTried = pitAxisKnown = pitActive = pitDone = false;
            }
            if (Time.time >= nextFloorLook)
            {
                nextFloorLook = Time.time + 1f;
                doorFloorKnown = FloorUnder(door, out doorFloorY);
                // A floor counts as wet only when it is known and the liquid level over it passes
                // DungeonApproachRules.Wet.
                doorWet = doorFloorKnown
                    && DungeonApproachRules.Wet(Floating.GetLiquidLevel(new Vector3(door.x, doorFloorY, door.z), 0f, LiquidType.All), doorFloorY);
            }
            // Without the pathfinding system, reach and stand facts stay at their last values and
            // no stand point is published.
            if (Pathfinding.instance == null)
            {
                return;
            }
            if (Time.time >= nextReachLook && FlatDistance(here, door) <= ReachLookMeters)
            {
                nextReachLook = Time.time + 2f;
                RefreshReach(door, here);
            }
            // Stand points are only wanted from above. For example, a body at y 12.5 over a floor
            // at 11.8 is 0.7 m up, which is within 1 m, so the method returns here.
            if (here.y - (doorFloorKnown ? doorFloorY : door.y) <= StandAboveMeters)
            {
                return;
            }
            if (Time.time >= nextProbe)
            {
                nextProbe = Time.time + 0.5f;
                probeFound = ProbeStand(entrance.transform, door, here);
            }
            if (Time.time >= nextStandSearch)
            {
                nextStandSearch = Time.time + 2f;
                // The costlier ring search runs only while the four-direction probe has found
                // nothing, and a probe hit always takes priority below.
                standFound = !probeFound && SearchStand(door, here);
            }
            if (probeFound)
            {
                into.EntranceStandKnown = true;
                into.EntranceStand = new DungeonPoint(probeStand.x, probeStand.y, probeStand.z);
            }
            else if (standFound)
            {
                into.EntranceStandKnown = true;
                into.EntranceStand = new DungeonPoint(standAt.x, standAt.y, standAt.z);
            }
        }

        /// <summary>
        /// Built lazily on first use. Zero marks it as not yet built.
        /// </summary>
        private static int GroundMask
        {
            get
            {
                if (groundMask == 0)
                {
                    groundMask = LayerMask.GetMask("Default", "terrain", "static_solid", "piece");
                }
                return groundMask;
            }
        }
        private static int groundMask;

        /// <summary>
        /// First casts a 4 m ray from 0.5 m above the point, then falls back to the zone's ground
        /// height. Either height must pass StandAccepted against the point's own y. On failure y is
        /// 0 and the result is false.
        /// </summary>
        private static bool FloorUnder(Vector3 at, out float y)
        {
            y = 0f;
            RaycastHit hit;
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out hit, 4f, GroundMask, QueryTriggerInteraction.Ignore)
                && DungeonApproachRules.StandAccepted(hit.point.y, at.y))
            {
                y = hit.point.y;
                return true;
            }
            if (ZoneSystem.instance != null)
            {
                float ground;
                if (ZoneSystem.instance.GetGroundHeight(at, out ground)
                    && DungeonApproachRules.StandAccepted(ground, at.y))
                {
                    y = ground;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries spots 2 m from the door along the door's forward, back, right and left, flattened
        /// to the ground plane. The first whose ground passes StandAccepted and has a humanoid path
        /// from the body wins, so forward has priority.
        /// </summary>
        private bool ProbeStand(Transform frame, Vector3 at, Vector3 here)
        {
            Vector3[] directions = new[] { frame.forward, -frame.forward, frame.right, -frame.right };
            for (int i = 0; i < directions.Length; i++)
            {
                Vector3 direction = directions[i];
                Vector3 candidate = at + new Vector3(direction.x, 0f, direction.z).normalized * 2f;
                RaycastHit hit;
                if (!Physics.Raycast(candidate + Vector3.up * 3f, Vector3.down, out hit, 8f,
                        GroundMask, QueryTriggerInteraction.Ignore) ||
                    !DungeonApproachRules.StandAccepted(hit.point.y, at.y))
                {
                    continue;
                }
                // Lifted 0.05 m so the path query starts just above the hit surface.
                Vector3 ground = new Vector3(candidate.x, hit.point.y + 0.05f, candidate.z);
                if (Pathfinding.instance.HavePath(here, ground, Pathfinding.AgentType.Humanoid))
                {
                    probeStand = ground;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks rings at DungeonApproachRules.StandRadii with eight candidates 45 degrees apart.
        /// Each candidate is scored by where the native route actually ends, not by the candidate
        /// itself, and the lowest score across rings is kept.
        /// </summary>
        private bool SearchStand(Vector3 door, Vector3 here)
        {
            float best = float.MaxValue;
            bool any = false;
            float[] radii = DungeonApproachRules.StandRadii;
            for (int r = 0; r < radii.Length; r++)
            {
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI * 0.25f;
                    Vector3 candidate = new Vector3(door.x + Mathf.Cos(angle) * radii[r], door.y, door.z + Mathf.Sin(angle) * radii[r]);
                    // The route end point is used below, because the path may stop short of the
                    // candidate.
                    if (!Route(here, candidate, out float length, out Vector3 last))
                    {
                        continue;
                    }
                    if (!DungeonApproachRules.StandAccepted(last.y, door.y))
                    {
                        continue;
                    }
                    float score = DungeonApproachRules.StandScore(FlatDistance(last, door), length);
                    if (score < best)
                    {
                        best = score;
                        standAt = last;
                        any = true;
                    }
                }
                // Outer rings are skipped once the best end so far lies within 1.4 m flat of the
                // door.
                if (any && FlatDistance(standAt, door) <= 1.4f)
                {
                    break;
                }
            }
            return any;
        }

        /// <summary>
        /// reachableOnFoot needs a native route whose end passes StandAccepted against the door
        /// pivot height. landingOk needs a known, dry door floor that passes the same test.
        /// </summary>
        private void RefreshReach(Vector3 door, Vector3 here)
        {
            reachableOnFoot = Route(here, door, out _, out Vector3 landing)
                && DungeonApproachRules.StandAccepted(landing.y, door.y);
            landingOk = doorFloorKnown && !doorWet && DungeonApproachRules.StandAccepted(doorFloorY, door.y);
        }

        /// <summary>
        /// The result is cached for 0.5 s whatever door is passed. The scan stops at the first
        /// living, untamed, non-player enemy that HostileBlocks judges too close to the door or to
        /// the body.
        /// </summary>
        private bool HostileNear(Vector3 door)
        {
            if (Time.time < nextHostileLook)
            {
                return hostileNear;
            }
            nextHostileLook = Time.time + 0.5f;
            hostileNear = false;
            List<Character> characters = Character.GetAllCharacters();
            if (characters == null)
            {
                return false;
            }
            Vector3 here = body.transform.position;
            for (int i = 0; i < characters.Count && !hostileNear; i++)
            {
                Character other = characters[i];
                if (other == null || other == body || other.IsDead() || other.IsPlayer() || other.IsTamed() || !BaseAI.IsEnemy(body, other))
                {
                    continue;
                }
                Vector3 at = other.transform.position;
                hostileNear = DungeonApproachRules.HostileBlocks(Vector3.Distance(at, door), Vector3.Distance(at, here));
            }
            return hostileNear;
        }

        /// <summary>
        /// Uses the no-swim humanoid agent and needs at least two corners. The length is the sum of
        /// the corner segments; for example, corners (0,0,0), (3,0,4), (3,0,10) give 5 + 6 = 11. On
        /// failure the length is MaxValue and last equals the destination.
        /// </summary>
        private static bool Route(Vector3 from, Vector3 to, out float length, out Vector3 last)
        {
            length = float.MaxValue;
            last = to;
            routeCorners.Clear();
            if (Pathfinding.instance == null
                || !Pathfinding.instance.GetPath(from, to, routeCorners, Pathfinding.AgentType.HumanoidNoSwim, true, false, false)
                || routeCorners.Count < 2)
            {
                return false;
            }
            length = 0f;
            for (int i = 1; i < routeCorners.Count; i++)
            {
                length += Vector3.Distance(routeCorners[i - 1], routeCorners[i]);
            }
            last = routeCorners[routeCorners.Count - 1];
            return true;
        }

        /// <summary>
        /// A drop step applies only when the door cannot be reached on foot yet its floor is known
        /// and a usable landing. DropStep then judges the height over the floor and the flat
        /// distances, and the step needs no hostile nearby and a clear line to the door.
        /// </summary>
        private bool IsDropStep(Vector3 target)
        {
            if (reachableOnFoot || !landingOk || !doorFloorKnown || entrance == null || !entrance || body == null)
            {
                return false;
            }
            Vector3 door = entrance.transform.position;
            Vector3 here = body.transform.position;
            if (!DungeonApproachRules.DropStep(reachableOnFoot, landingOk, here.y - doorFloorY,
                    FlatDistance(here, door), FlatDistance(target, door)))
            {
                return false;
            }
            if (HostileNear(door))
            {
                return false;
            }
            return ClearToDoor(here, door);
        }

        /// <summary>
        /// Casts at 0.6 m height along the flat direction and stops 1 m short of the door. For
        /// example, a door 5 m away gives a 4 m cast, while a door within 1 m counts as clear
        /// without a cast.
        /// </summary>
        private static bool ClearToDoor(Vector3 here, Vector3 at)
        {
            Vector3 to = new Vector3(at.x - here.x, 0f, at.z - here.z);
            float distance = to.magnitude - 1f;
            return distance <= 0f || !Physics.Linecast(here + Vector3.up * 0.6f,
                here + Vector3.up * 0.6f + to.normalized * distance, GroundMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// With a known door floor the step also needs landingOk and uses FloorStep against the
        /// floor height. Without it, WindowStep compares the body's height with the door pivot.
        /// </summary>
        private bool IsFloorStep(Vector3 target)
        {
            if (reachableOnFoot || entrance == null || !entrance || body == null)
            {
                return false;
            }
            Vector3 door = entrance.transform.position;
            Vector3 here = body.transform.position;
            bool step = doorFloorKnown
                ? landingOk && DungeonApproachRules.FloorStep(reachableOnFoot, landingOk,
                    here.y - doorFloorY, FlatDistance(here, door), FlatDistance(target, door))
                : DungeonApproachRules.WindowStep(reachableOnFoot, here.y, door.y,
                    FlatDistance(here, door), FlatDistance(target, door));
            if (!step)
            {
                return false;
            }
            return !HostileNear(door) && ClearToDoor(here, door);
        }

        /// <summary>
        /// Runs only outside, while walking to the door or returning home, with no combat, threat
        /// or hostile near the door. It picks a goal, asks how much climb is wanted, and hands
        /// control to the native walker until that walker fails or has no route at the goal height.
        /// It then plans a heading every StairPlanSeconds and steps along it. Returns true only
        /// when this method moved the body this tick.
        /// </summary>
        private bool TryStairWalk(DungeonStatus status, Vector3 target)
        {
            Vector3 pos = body.transform.position;
            if (Character.InInterior(pos) || status != DungeonStatus.WalkingToDoor && status != DungeonStatus.ReturningHome
                || ai.DungeonInCombat || ai.DungeonThreatNear)
            {
                stairWhy = "combat/threat/inside";
                StairStop();
                return false;
            }
            bool at = entrance != null && entrance;
            // With no resolved door, the body's own position stands in for the door in the hostile
            // and distance checks.
            Vector3 door = at ? entrance.transform.position : pos;
            if (HostileNear(door))
            {
                stairWhy = "hostile near";
                StairStop();
                return false;
            }
            Vector3 goal = target;
            float goalHeight = target.y;
            bool far = false;
            // A target near the door uses a goal height from the door floor rather than the
            // target's own y.
            if (at && FlatDistance(target, door) <= StairRouteSlack)
            {
                goalHeight = DungeonStairRules.DoorGoalHeight(pos.y, door.y, doorFloorKnown, doorFloorY);
            }
            // During an active pit exit on the way home, the goal counts as far, so climb-out
            // rules apply.
            if (pitActive && status == DungeonStatus.ReturningHome)
            {
                far = true;
            }
            else if (FlatDistance(pos, target) > 8f)
            {
                Vector3 direction = target - pos;
                direction.y = 0f;
                if (!at || !DungeonStairRules.InPit(FlatDistance(pos, door), pos.y, doorFloorKnown, doorFloorY)
                    || direction.sqrMagnitude < 0.01f || ZoneSystem.instance == null)
                {
                    stairWhy = "outside the pit (door " + (at ? "yes" : "no") + ", floor "
                        + (doorFloorKnown ? (pos.y - doorFloorY).ToString("0.0") + " m over" : "unknown") + ")";
                    StairStop();
                    return false;
                }
                Vector3 ahead = pos + direction.normalized * 8f;
                float ground;
                if (!ZoneSystem.instance.GetGroundHeight(ahead, out ground))
                {
                    stairWhy = "ground ahead unreadable";
                    StairStop();
                    return false;
                }
                goal = new Vector3(ahead.x, ground, ahead.z);
                goalHeight = ground;
                far = true;
            }
            // A negative value means a downward climb, as the session log below shows, and zero
            // means no climb.
            int wanted = DungeonStairRules.Wanted(pos.y, goalHeight, far ? StairPlanSeconds : 0.8f);
            if (far)
            {
                wanted = DungeonStairRules.ClimbOutWanted(wanted, status == DungeonStatus.ReturningHome,
                    pos.y, doorFloorKnown, doorFloorY);
            }
            if (wanted == 0 || (far && !DungeonStairRules.FarGoalWanted(wanted)))
            {
                stairWhy = "no climb wanted (here y " + pos.y.ToString("0.00") + ", goal y " + goalHeight.ToString("0.00") + ")";
                StairStop();
                return false;
            }
            if (stairActive && Time.time > stairUntil)
            {
                stairWhy = "session over";
                // A timed-out session uses up the whole budget, so no further session starts until
                // a stage change or a new door resets stairUses.
                stairUses = MaxStairUses;
                StairStop();
                return false;
            }
            // The figures in the stall message are fixed text. The stall test itself belongs to
            // DungeonStairWatch.
            if (stairActive && stairWatch.Stalled(Time.time, pos.x, pos.y, pos.z, stairHeading.x, stairHeading.z))
            {
                bool back = stairWatch.LastWasRegress;
                stairWhy = back
                    ? "stalled (the session carried the body back " + 0.5f.ToString("0.0") + " m): the native walker's turn"
                    : "stalled (no " + 0.6f.ToString("0.0")
                        + " m of progress in " + 4f.ToString("0") + " s): the native walker's turn";
                CompanionDiagnostics.RecordPriority(body, "dungeon-stairs", "own stair walker stalled at (" + pos.x.ToString("0.0")
                    + ", " + pos.y.ToString("0.00") + ", " + pos.z.ToString("0.0") + ") along heading ("
                    + stairHeading.x.ToString("0.00") + ", " + stairHeading.z.ToString("0.00") + "): "
                    + (back ? "went back" : "no progress") + ", handed back to the native walker for "
                    + 6f.ToString("0") + " s, that heading is not planned again for "
                    + 30f.ToString("0") + " s (stall " + stairWatch.Stalls.ToString()
                    + ", session " + stairUses.ToString() + "/" + MaxStairUses.ToString() + ")");
                StairStop();
                return false;
            }
            if (!stairActive)
            {
                if (stairUses >= MaxStairUses)
                {
                    stairWhy = "sessions used";
                    return false;
                }
                if (stairWatch.Paused(Time.time))
                {
                    stairWhy = "paused after a stalled session: the native walker's turn";
                    return false;
                }
                if (Time.time >= nextRouteLook)
                {
                    nextRouteLook = Time.time + StairRouteLookSeconds;
                    // The native route check runs at most once a second. It counts as missing when
                    // there is no route, or when the route ends more than 1.5 m above or below the
                    // goal; for example, a goal at 20 with a route ending at 18.2 counts as
                    // missing.
                    stairNoRoute = !Route(pos, goal, out _, out Vector3 last)
                        || !(Mathf.Abs(last.y - goalHeight) <= StairRouteSlack);
                }
                // A session starts only after at least one native walk failure, or when the native
                // route cannot reach the goal height.
                if (ai.DungeonWalkFailures < 1 && !stairNoRoute)
                {
                    stairWhy = "native walker trusted (route present, no failure yet)";
                    return false;
                }
            }
            if (Time.time >= nextStairPlan)
            {
                nextStairPlan = Time.time + StairPlanSeconds;
                if (!PlanStairs(pos, goal, wanted, far, out Vector3 heading))
                {
                    stairWhy = "no staircase heading";
                    // A failed plan waits 2 s before the next try instead of the usual 0.4 s.
                    nextStairPlan = Time.time + 2f;
                    StairStop();
                    return false;
                }
                stairHeading = heading;
                if (!stairActive)
                {
                    stairActive = true;
                    // A session begins only with the first successful plan. Later plans only
                    // replace the heading.
                    stairUntil = Time.time + StairSessionSeconds;
                    stairUses++;
                    stairWatch.Begin(Time.time, pos.x, pos.y, pos.z, wanted);
                    CompanionDiagnostics.RecordPriority(body, "dungeon-stairs", "own stair walker " + (wanted < 0 ? "down" : "up")
                        + (far ? " (out of the pit)" : "") + " from y " + pos.y.ToString("0.0") + " toward y "
                        + goalHeight.ToString("0.0") + " heading (" + stairHeading.x.ToString("0.00") + ", "
                        + stairHeading.z.ToString("0.00") + ") (walker failures " + ai.DungeonWalkFailures.ToString()
                        + ", native route " + (stairNoRoute ? "none at that height" : "present")
                        + ", session " + stairUses.ToString() + "/" + MaxStairUses.ToString() + ")");
                }
            }
            if (!stairActive)
            {
                stairWhy = "waiting for the next plan";
                return false;
            }
            stairWhy = "walking";
            // The flat heading is handed to the AI's step routine, which bypasses native path
            // following.
            ai.DungeonStairStep(stairHeading);
            return true;
        }

        /// <summary>
        /// Does nothing unless a session is running. Otherwise it ends the stall watch and resets
        /// native navigation once.
        /// </summary>
        private void StairStop()
        {
            if (!stairActive)
            {
                return;
            }
            stairActive = false;
            stairWatch.End();
            ai.DungeonResetNavigation();
        }
        /// <summary>
        /// These fields are shared between TryStairWalk, PlanStairs and the diagnostics;
        /// stairNoRoute keeps its last value between route checks.
        /// </summary>
        private bool stairActive;
        private bool stairNoRoute;
        private Vector3 stairHeading;
        private float stairUntil;
        private float nextStairPlan;

        /// <summary>
        /// Writes at most one return-home diagnostic every 4 s. Computing pitOk may make PitAxis
        /// try the axis and cache it as a side effect.
        /// </summary>
        private void HomeNote(Vector3 target)
        {
            if (Time.time < nextHomeNote)
            {
                return;
            }
            nextHomeNote = Time.time + 4f;
            CultureInfo invariant = CultureInfo.InvariantCulture;
            Vector3 here = body.transform.position;
            bool pitOk = entrance != null && entrance && doorFloorKnown && PitAxis(entrance.transform.position);
            string door = entrance != null && entrance
                ? FlatDistance(here, entrance.transform.position).ToString("0.0", invariant) + " m flat from the door, "
                    + (doorFloorKnown ? (here.y - doorFloorY).ToString("0.00", invariant) + " m over its floor" : "door floor unknown")
                : "no resolved door";
            CompanionDiagnostics.RecordPriority(body, "dungeon-home", "NPC (" + here.x.ToString("0.0", invariant) + ", "
                + here.y.ToString("0.00", invariant) + ", " + here.z.ToString("0.0", invariant) + "); "
                + FlatDistance(here, target).ToString("0.0", invariant) + " m flat / "
                + (target.y - here.y).ToString("0.0", invariant) + " m up to home; " + door + "; stairs "
                + (stairActive ? "active" : "off") + " " + stairUses.ToString() + "/" + MaxStairUses.ToString() + " (" + stairWhy + "); walker failures "
                + ai.DungeonWalkFailures.ToString() + ", gave up " + ai.DungeonPathBlocked.ToString()
                + ", route present " + (!stairNoRoute).ToString() + "; side "
                + (pitOk ? DungeonPitExit.Lateral(entrance.transform.position.x, entrance.transform.position.z,
                    pitAx, pitAz, here.x, here.z).ToString("0.0", invariant) : "?") + " m, pit "
                + (pitActive ? "active" : pitDone ? "done" : "idle"));
        }

        /// <summary>
        /// Scores each of the twelve flat headings that HeadingAllowed accepts and the stall watch
        /// has not banned. Each one is sampled with SampleStairs, checked by Evaluate for the
        /// wanted climb, then scored. The highest score wins, and no heading is returned when none
        /// passes.
        /// </summary>
        private bool PlanStairs(Vector3 here, Vector3 target, int wanted, bool far, out Vector3 heading)
        {
            heading = Vector3.zero;
            float best = float.NegativeInfinity;
            bool found = false;
            Vector3 flat = target - here;
            flat.y = 0f;
            // A target straight above or below gives a zero direction, so every heading then has a
            // toward value of 0.
            flat = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.zero;
            for (int h = 0; h < StairHeadings; h++)
            {
                float angle = h * ((float)Math.PI * 2 / StairHeadings);
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float toward = Vector3.Dot(direction, flat);
                if (!DungeonStairRules.HeadingAllowed(toward, far) || stairWatch.Banned(Time.time, direction.x, direction.z))
                {
                    continue;
                }
                SampleStairs(here, direction);
                if (!DungeonStairRules.Evaluate(stairHeights, wanted, out int len, out float span))
                {
                    continue;
                }
                float score = DungeonStairRules.HeadingScore(span, toward);
                // The current heading earns a 0.5 bonus to keep the path steady. Neighbouring
                // headings are 30 degrees apart with a cosine of about 0.87, so only the same
                // direction passes the 0.95 test.
                if (stairActive && Vector3.Dot(direction, stairHeading) > 0.95f)
                {
                    score += 0.5f;
                }
                if (score > best)
                {
                    best = score;
                    heading = direction;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Static buffer of ground heights every 0.5 m for 5 m along a heading, shared by all
        /// instances. Entries after the first failed sample stay NaN.
        /// </summary>
        private static readonly float[] stairHeights = new float[11];

        /// <summary>
        /// Index 0 is the ground under the body. Each later sample must find ground near the
        /// previous height, be dry, have no solid between it and the last sample at 0.5 m height,
        /// and have 1.8 m of free headroom. Sampling stops at the first failure.
        /// </summary>
        private static void SampleStairs(Vector3 here, Vector3 direction)
        {
            for (int i = 0; i < stairHeights.Length; i++)
            {
                stairHeights[i] = float.NaN;
            }
            if (!GroundNear(here.x, here.z, here.y, out float ground))
            {
                return;
            }
            if (DungeonApproachRules.Wet(Floating.GetLiquidLevel(new Vector3(here.x, ground, here.z), 0f, LiquidType.All), ground))
            {
                return;
            }
            stairHeights[0] = ground;
            float last = ground;
            Vector3 lastP = new Vector3(here.x, ground, here.z);
            for (int i = 1; i < stairHeights.Length; i++)
            {
                Vector3 p = here + direction * (0.5f * i);
                if (!GroundNear(p.x, p.z, last, out float g))
                {
                    return;
                }
                Vector3 at = new Vector3(p.x, g, p.z);
                if (DungeonApproachRules.Wet(Floating.GetLiquidLevel(at, 0f, LiquidType.All), g))
                {
                    return;
                }
                if (Physics.Linecast(lastP + Vector3.up * 0.5f, at + Vector3.up * 0.5f, GroundMask, QueryTriggerInteraction.Ignore))
                {
                    return;
                }
                if (Physics.Raycast(at + Vector3.up * 0.1f, Vector3.up, 1.8f, GroundMask, QueryTriggerInteraction.Ignore))
                {
                    return;
                }
                stairHeights[i] = g;
                last = g;
                lastP = at;
            }
        }

        /// <summary>
        /// Casts down 2.4 m from 0.9 m above the reference, so ground is accepted from 0.9 m above
        /// to 1.5 m below it. For example, a reference of 10 accepts hits between 10.9 and 8.5.
        /// </summary>
        private static bool GroundNear(float x, float z, float reference, out float y)
        {
            y = 0f;
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(x, reference + 0.9f, z), Vector3.down, out hit,
                    2.4f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            y = hit.point.y;
            return true;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            float x = a.x - b.x;
            float z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }

        /// <summary>
        /// Keeps the current inner door while it stays valid, but a door paired with the crossed
        /// outside door always replaces it. Without a pair, it searches every 0.25 s around the
        /// body, then around the arrival point if that is 12 m or more away. A failed search during
        /// Retreat is logged at most every 10 s.
        /// </summary>
        private void ResolveInner(DungeonObservation into, in DungeonObserveRequest request)
        {
            Vector3 here = body.transform.position;
            if (inner != null && !InnerValid(inner, here))
            {
                inner = null;
                innerSource = "";
            }
            Teleport paired = PairedInner(here);
            if (paired != null)
            {
                if (inner != paired)
                {
                    InnerNote("pair", paired, here);
                }
                inner = paired;
                innerSource = "pair of the outside door crossed";
            }
            else if (inner == null && Time.time >= nextInnerLookup)
            {
                nextInnerLookup = Time.time + 0.25f;
                // A non-finite entry point falls back to the body position, which makes the second
                // search redundant.
                Vector3 arrival = request.Entry.Finite ? new Vector3(request.Entry.X, request.Entry.Y, request.Entry.Z) : here;
                Teleport door = SearchInner(here, arrival, out innerSearchNote);
                if (door == null && Vector3.Distance(here, arrival) >= 12f)
                {
                    string note;
                    door = SearchInner(arrival, arrival, out note);
                    innerSearchNote += "; around the arrival " + note;
                }
                if (door != null)
                {
                    inner = door;
                    innerSource = "search (" + innerSearchNote + ")";
                    InnerNote("search", door, here);
                }
                else if (Time.time >= nextInnerMissNote && request.Stage == DungeonStage.Retreat)
                {
                    nextInnerMissNote = Time.time + 10f;
                    CultureInfo invariant = Inv;
                    CompanionDiagnostics.RecordPriority(body, "dungeon-inner", "no inner door: NPC ("
                        + here.x.ToString("0.0", invariant) + ", " + here.y.ToString("0.00", invariant) + ", "
                        + here.z.ToString("0.0", invariant) + "); pair " + PairNote() + "; search " + innerSearchNote);
                }
            }
            if (inner == null || !inner)
            {
                into.ExitResolved = false;
                return;
            }
            Vector3 at = inner.transform.position;
            into.ExitResolved = true;
            into.ExitDoor = new DungeonPoint(at.x, at.y, at.z);
            into.ExitTargetKnown = inner.m_targetPoint != null;
        }

        /// <summary>
        /// A door is kept only while DungeonDoors.IsInner accepts it and it lies within
        /// InnerKeepMeters flat of the body.
        /// </summary>
        private static bool InnerValid(Teleport door, Vector3 here)
        {
            return DungeonDoors.IsInner(door) && FlatDistance(door.transform.position, here) <= InnerKeepMeters;
        }

        private Teleport PairedInner(Vector3 here)
        {
            // Prefers the live entrance and falls back to the last one seen, because after
            // crossing the entrance is no longer refreshed.
            Teleport outer = entrance != null && entrance ? entrance : lastEntrance != null && lastEntrance ? lastEntrance : null;
            Teleport door = DungeonDoors.InnerOf(outer);
            return InnerValid(door, here) ? door : null;
        }

        /// <summary>
        /// Explains why pairing gave nothing: no known outside door, an outside door without a
        /// target, or a target that InnerValid rejected, described by which side it and its own
        /// target are on and its distance.
        /// </summary>
        private string PairNote()
        {
            Teleport outer = entrance != null && entrance ? entrance : lastEntrance != null && lastEntrance ? lastEntrance : null;
            if (outer == null)
            {
                return "n/a (no outside door known)";
            }
            Teleport target = outer.m_targetPoint;
            if (target == null || !target)
            {
                return "n/a (the outside door has no target)";
            }
            return "refused (target " + (Character.InInterior(target.transform.position) ? "inside" : "outside")
                + ", its own target " + (target.m_targetPoint != null && target.m_targetPoint ? (Character.InInterior(target.m_targetPoint.transform.position) ? "inside" : "outside") : "none")
                + ", " + FlatDistance(target.transform.position, body.transform.position).ToString("0.0", Inv) + " m flat from the NPC)";
        }

        private Teleport SearchInner(Vector3 center, Vector3 near, out string note)
        {
            // Shares doorBuffer with the entrance search, which is safe because each search
            // finishes before the next one starts.
            return DungeonDoors.Nearest(center, near, InnerSearchMeters, InnerSearchMinMeters, doorBuffer, true, out note);
        }

        private void InnerNote(string how, Teleport door, Vector3 here)
        {
            Vector3 at = door.transform.position;
            CultureInfo invariant = Inv;
            CompanionDiagnostics.RecordPriority(body, "dungeon-inner", "inner door by " + how + " at ("
                + at.x.ToString("0.0", invariant) + ", " + at.y.ToString("0.00", invariant) + ", "
                + at.z.ToString("0.0", invariant) + "), " + FlatDistance(here, at).ToString("0.0", invariant)
                + " m flat / " + (at.y - here.y).ToString("0.0", invariant) + " m up from the NPC"
                + (how == "search" ? "; " + innerSearchNote : ""));
        }

        public int Held(string item) { return DungeonLootActions.Count(body, item); }

        /// <summary>
        /// Order matters. An own floor step toward the door comes first; otherwise the target may
        /// be swapped for a pit point, then the stair walker, a drop step and a meshless step are
        /// tried in turn before the native walker. Any command to walk stops mining.
        /// </summary>
        public void Walk(in DungeonCommand command, float dt)
        {
            if (mining)
            {
                StopMining();
            }
            Vector3 target = new Vector3(command.Target.X, command.Target.Y, command.Target.Z);
            bool retreat = command.Status == DungeonStatus.Retreating || command.Status == DungeonStatus.Leaving
                || command.Status == DungeonStatus.ReturningHome;
            if (!retreat && command.Status == DungeonStatus.WalkingToDoor && !Character.InInterior(body.transform.position)
                && IsFloorStep(target))
            {
                // Starting an own floor step ends any stair session and resets native navigation
                // once, not on every tick.
                if (!ownStep)
                {
                    ownStep = true;
                    StairStop();
                    ai.DungeonResetNavigation();
                    CompanionDiagnostics.Record(body, "dungeon-floor", "own floor step toward the door: " + FactsText());
                }
                ai.DungeonStepOff(target);
                return;
            }
            // Any other branch first ends an own floor step and resets native navigation.
            OwnStepEnd();
            // The real target is kept so the home diagnostic measures distance to home, not to a
            // substituted pit point.
            Vector3 nativeTarget = target;
            float stop = command.Stop;
            target = PitExitTarget(command.Status, target, ref stop);
            bool walked = TryStairWalk(command.Status, target);
            if (command.Status == DungeonStatus.ReturningHome && !Character.InInterior(body.transform.position))
            {
                HomeNote(nativeTarget);
            }
            if (walked)
            {
                return;
            }
            if (IsDropStep(target))
            {
                ai.DungeonStepOff(target);
                return;
            }
            if (TryMeshlessStep(target, stop))
            {
                return;
            }
            ai.DungeonWalk(dt, target, stop, command.Run, retreat);
        }

        /// <summary>
        /// Active only while returning home, and any other status clears pitActive. An exit starts
        /// at most once per trip: it needs the body in the pit, at least one walker failure or
        /// stair stall, a known rising axis, DungeonPitExit.Wanted, and a reachable top point.
        /// While active it returns that point with a 1 m stop distance.
        /// </summary>
        private Vector3 PitExitTarget(DungeonStatus status, Vector3 target, ref float stop)
        {
            if (status != DungeonStatus.ReturningHome)
            {
                pitActive = false;
                return target;
            }
            Vector3 here = body.transform.position;
            // Once pitDone is set, no new exit starts until a stage change or a new door clears
            // it.
            if (pitDone || Character.InInterior(here) || entrance == null || !entrance || !doorFloorKnown)
            {
                return target;
            }
            Vector3 door = entrance.transform.position;
            float flat = FlatDistance(here, door);
            float over = here.y - doorFloorY;
            bool inPit = DungeonStairRules.InPit(flat, here.y, doorFloorKnown, doorFloorY);
            CultureInfo invariant = CultureInfo.InvariantCulture;
            if (pitActive)
            {
                float elapsed = Time.time - pitSince;
                // The exit ends when the body has left the pit or Finished judges the point
                // reached. That sets pitDone and resets navigation so the real target takes over.
                if (inPit && !DungeonPitExit.Finished(FlatDistance(here, pitPoint),
                        over, pitPoint.y - doorFloorY, elapsed))
                {
                    stop = 1f;
                    return pitPoint;
                }
                pitActive = false;
                pitDone = true;
                StairStop();
                ai.DungeonResetNavigation();
                CompanionDiagnostics.RecordPriority(body, "dungeon-pit", "pit exit over after " + elapsed.ToString("0.0", invariant)
                    + " s (" + (!inPit ? "out of the pit" : over >= 2.65f ? "up at the top" : elapsed > 30f ? "time over" : "at the point") + "): NPC ("
                    + here.x.ToString("0.0", invariant) + ", " + here.y.ToString("0.00", invariant) + ", " + here.z.ToString("0.0", invariant) + "), "
                    + over.ToString("0.00", invariant) + " m over the floor, "
                    + FlatDistance(here, pitPoint).ToString("0.0", invariant) + " m flat / "
                    + (pitPoint.y - here.y).ToString("0.00", invariant) + " m under the point, "
                    + flat.ToString("0.0", invariant) + " m from the door; home next");
                return target;
            }
            // Without any walker failure or stall there is no sign the native route is stuck, so
            // the real target stays.
            if (!inPit || (ai.DungeonWalkFailures < 1 && stairWatch.Stalls < 1) || !PitAxis(door))
            {
                return target;
            }
            float side = DungeonPitExit.Lateral(door.x, door.z, pitAx, pitAz, here.x, here.z);
            bool clear = DungeonPitExit.Wanted(true, true, over, side, ai.DungeonWalkFailures, stairWatch.Stalls);
            if (!clear)
            {
                return target;
            }
            if (!PitTop(door, out pitPoint))
            {
                // Finding no acceptable top point also marks the exit done, so the search is not
                // repeated each tick.
                pitDone = true;
                return target;
            }
            pitActive = true;
            pitSince = Time.time;
            StairStop();
            ai.DungeonResetNavigation();
            CompanionDiagnostics.RecordPriority(body, "dungeon-pit", "pit exit: NPC ("
                + here.x.ToString("0.0", invariant) + ", " + here.y.ToString("0.00", invariant) + ", "
                + here.z.ToString("0.0", invariant) + ") " + side.ToString("0.0", invariant)
                + " m beside the ramp axis, " + DungeonPitExit.Along(door.x, door.z, pitAx, pitAz, here.x, here.z).ToString("0.0", invariant)
                + " m along it, " + over.ToString("0.00", invariant) + " m over the floor; walker failures "
                + ai.DungeonWalkFailures.ToString() + ", stalls " + stairWatch.Stalls.ToString()
                + "; first to (" + pitPoint.x.ToString("0.0", invariant) + ", " + pitPoint.y.ToString("0.00", invariant)
                + ", " + pitPoint.z.ToString("0.0", invariant) + ") on the axis");
            CompanionDiagnostics.RecordPriority(body, "dungeon-pit-profile", "ground over the floor, metres along the axis: axis / left / right - "
                + PitProfile(door));
            stop = 1f;
            return pitPoint;
        }

        /// <summary>
        /// Samples ground at each listed distance along the axis, on the axis and 2.8 m to either
        /// side along the perpendicular (pitAz, -pitAx). It reports heights over the door floor,
        /// with "-" where no ground was hit. For example, at 6 m along, the left sample sits at
        /// door.x + pitAx*6 - pitAz*2.8.
        /// </summary>
        private string PitProfile(Vector3 doorAt)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach (float along in PitProfileAlong)
            {
                text.Append(along.ToString("0", invariant)).Append(": ");
                for (int side = 0; side < 3; side++)
                {
                    float lateral = side == 0 ? 0f : side == 1 ? -2.8f : 2.8f;
                    float x = doorAt.x + pitAx * along + pitAz * lateral;
                    float z = doorAt.z + pitAz * along - pitAx * lateral;
                    float ground;
                    text.Append(GroundTop(x, z, out ground) ? (ground - doorFloorY).ToString("0.0", invariant) : "-")
                        .Append(side < 2 ? "/" : " ");
                }
            }
            return text.ToString();
        }

        private static readonly float[] PitProfileAlong = new[] { 4f, 6f, 8f, 9f, 10f, 11f, 12f };

        /// <summary>
        /// The answer is cached per door. The cache flag is set only after a location is found, so
        /// a missing location is retried on later calls. The axis must show rising ground 6 m out
        /// from the door.
        /// </summary>
        private bool PitAxis(Vector3 doorAt)
        {
            if (pitAxisTried)
            {
                return pitAxisKnown;
            }
            Location location = Location.GetLocation(doorAt, false);
            if (location == null)
            {
                return false;
            }
            pitAxisTried = true;
            pitAxisKnown = false;
            Vector3 centre = location.transform.position;
            if (!DungeonPitExit.Axis(doorAt.x, doorAt.z, centre.x, centre.z, out pitAx, out pitAz))
            {
                return false;
            }
            float ahead;
            if (!GroundTop(doorAt.x + pitAx * 6f,
                    doorAt.z + pitAz * 6f, out ahead)
                || !DungeonPitExit.AxisRises(ahead - doorFloorY))
            {
                return false;
            }
            pitAxisKnown = true;
            return true;
        }

        /// <summary>
        /// Returns the first distance, in TopDistances order, whose ground passes TopAccepted, so
        /// that order sets the preference.
        /// </summary>
        private bool PitTop(Vector3 doorAt, out Vector3 point)
        {
            point = default(Vector3);
            foreach (float distance in DungeonPitExit.TopDistances)
            {
                float x = doorAt.x + pitAx * distance;
                float z = doorAt.z + pitAz * distance;
                float ground;
                if (!GroundTop(x, z, out ground) || !DungeonPitExit.TopAccepted(ground - doorFloorY))
                {
                    continue;
                }
                point = new Vector3(x, ground, z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Casts from 8 m above the door floor for ReachLookMeters, so hits range from 8 m above to
        /// 6 m below the floor. It needs a known door floor to mean anything.
        /// </summary>
        private bool GroundTop(float x, float z, out float y)
        {
            y = 0f;
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(x, doorFloorY + 8f, z), Vector3.down, out hit,
                    ReachLookMeters, GroundMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            y = hit.point.y;
            return true;
        }

        /// <summary>
        /// Used only inside, while the navigation mesh is not ready and there is no combat or
        /// threat. It steers straight at targets within 16 m flat and 2.2 m vertical whose line
        /// MeshlessLineFree accepts. Any other case ends the mode and returns false so the native
        /// walker runs.
        /// </summary>
        private bool TryMeshlessStep(Vector3 target, float stop)
        {
            Vector3 here = body.transform.position;
            if (!Character.InInterior(here) || navReady || ai.DungeonInCombat || ai.DungeonThreatNear)
            {
                MeshlessEnd();
                return false;
            }
            float flat = FlatDistance(here, target);
            if (flat > MeshlessMaxMeters || Mathf.Abs(target.y - here.y) > MeshlessHeightTolerance || !MeshlessLineFree(here, target, flat))
            {
                MeshlessEnd();
                return false;
            }
            if (!meshlessActive)
            {
                meshlessActive = true;
                // Entering the mode resets native navigation once. The log line is limited to one
                // every 20 s.
                ai.DungeonResetNavigation();
                if (Time.time >= nextMeshlessNote)
                {
                    nextMeshlessNote = Time.time + 20f;
                    CompanionDiagnostics.Record(body, "dungeon-meshless", "own steered steps inside: no navigation mesh under the body ("
                        + navNotReadyLooks.ToString() + " looks); NPC (" + here.x.ToString("0.0") + ", "
                        + here.y.ToString("0.00") + ", " + here.z.ToString("0.0") + ") toward ("
                        + target.x.ToString("0.0") + ", " + target.y.ToString("0.00") + ", "
                        + target.z.ToString("0.0") + "), " + flat.ToString("0.0") + " m flat");
                }
            }
            // Within the stop distance, or 0.5 m if that is smaller, the body holds instead of
            // stepping.
            if (flat <= Mathf.Max(stop, 0.5f))
            {
                ai.DungeonHold();
                return true;
            }
            Vector3 direction = target - here;
            direction.y = 0f;
            ai.DungeonStairStep(direction);
            return true;
        }

        private void MeshlessEnd()
        {
            if (!meshlessActive)
            {
                return;
            }
            meshlessActive = false;
            ai.DungeonResetNavigation();
        }

        /// <summary>
        /// Set while meshless steering is in charge, so the mode's start and end each reset native
        /// navigation exactly once.
        /// </summary>
        private bool meshlessActive;
        private const float MeshlessMaxMeters = 16f;
        private const float MeshlessSampleMeters = 0.75f;
        private const float MeshlessStepMeters = 0.45f;
        private const float MeshlessHeightTolerance = 2.2f;

        /// <summary>
        /// Checks knee-height (0.5 m) and chest-height (1.3 m) lines that stop 0.3 m short of the
        /// target. It then samples ground every 0.75 m with rays cast from 1 m above the start
        /// height. Each sample may differ from the previous one by at most 0.45 m and needs a
        /// normal with y of at least 0.6, a slope of about 53 degrees or less. For example, a flat
        /// distance of 3 gives samples at 0.75, 1.5 and 2.25.
        /// </summary>
        private static bool MeshlessLineFree(Vector3 here, Vector3 target, float flat)
        {
            // A target almost straight below or above is accepted, which avoids dividing by a
            // near-zero distance.
            if (flat < 0.05f)
            {
                return true;
            }
            Vector3 direction = new Vector3(target.x - here.x, 0f, target.z - here.z) / flat;
            float length = Mathf.Max(0f, flat - 0.3f);
            if (Physics.Linecast(here + Vector3.up * 0.5f, here + Vector3.up * 0.5f + direction * length,
                    GroundMask, QueryTriggerInteraction.Ignore)
                || Physics.Linecast(here + Vector3.up * 1.3f, here + Vector3.up * 1.3f + direction * length,
                    GroundMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            float last = here.y;
            for (float along = MeshlessSampleMeters; along <= length + 0.01f; along += MeshlessSampleMeters)
            {
                Vector3 point = here + direction * along;
                RaycastHit hit;
                if (!Physics.Raycast(new Vector3(point.x, here.y + 1f, point.z), Vector3.down, out hit,
                        2.4f, GroundMask, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(hit.point.y - last) > MeshlessStepMeters || hit.normal.y < 0.6f)
                {
                    return false;
                }
                last = hit.point.y;
            }
            return true;
        }

        private void OwnStepEnd()
        {
            if (!ownStep)
            {
                return;
            }
            ownStep = false;
            ai.DungeonResetNavigation();
        }

        /// <summary>
        /// Calls Route first, so the corner count printed comes from this same query.
        /// </summary>
        private string FactsText()
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            Vector3 here = body.transform.position;
            if (entrance == null || !entrance)
            {
                return "NPC y " + here.y.ToString("0.00", invariant) + ", no resolved door";
            }
            Vector3 door = entrance.transform.position;
            string route = Route(here, door, out float length, out Vector3 last)
                ? routeCorners.Count + " corners, " + length.ToString("0.0", invariant) + " m, ends ("
                    + last.x.ToString("0.0", invariant) + ", " + last.y.ToString("0.00", invariant) + ", "
                    + last.z.ToString("0.0", invariant) + ") = " + (last.y - door.y).ToString("0.00", invariant)
                    + " m from the door pivot" + (DungeonApproachRules.RouteEndsAtDoor(last.y, door.y) ? " (at door height)" : " (NOT at door height)")
                : "none";
            return "NPC (" + here.x.ToString("0.00", invariant) + ", " + here.y.ToString("0.00", invariant) + ", "
                + here.z.ToString("0.00", invariant) + "); door pivot (" + door.x.ToString("0.00", invariant) + ", "
                + door.y.ToString("0.00", invariant) + ", " + door.z.ToString("0.00", invariant) + "); "
                + FlatDistance(here, door).ToString("0.0", invariant) + " m flat; floor "
                + (doorFloorKnown ? doorFloorY.ToString("0.00", invariant) + (doorWet ? " (wet)" : "") : "unknown") + "; native route to the door: "
                + route + "; reachableOnFoot " + reachableOnFoot.ToString() + ", landingOk " + landingOk.ToString()
                + ", stand " + (probeFound ? "probe" : standFound ? "ring" : "none") + "; stairs "
                + (stairActive ? "active" : "off") + " " + stairUses.ToString() + "/" + MaxStairUses.ToString() + ", own step "
                + ownStep.ToString() + ", walker failures " + ai.DungeonWalkFailures.ToString()
                + ", hostile near " + hostileNear.ToString();
        }

        /// <summary>
        /// Chooses interior or approach facts by where the body is now, and appends them to the
        /// machine's note.
        /// </summary>
        public void Diagnostic(string machineNote)
        {
            if (body == null)
            {
                return;
            }
            bool inside = Character.InInterior(body.transform.position);
            EndNote(inside ? "dungeon-interior-end" : "dungeon-approach-end", machineNote + " | host: "
                + (inside ? InteriorFactsText() : FactsText()));
        }

        private const int EndNotePiece = 226;
        private const int EndNotePieces = 6;

        /// <summary>
        /// Splits the text into at most six 226-character pieces. Later pieces get "-2" to "-6"
        /// added to the name and a "(n) " prefix, and any text past 1356 characters is dropped.
        /// Empty text writes nothing.
        /// </summary>
        private void EndNote(string name, string text)
        {
            for (int piece = 0, start = 0; piece < EndNotePieces && start < text.Length; piece++, start += EndNotePiece)
            {
                string chunk = text.Substring(start, Math.Min(EndNotePiece, text.Length - start));
                CompanionDiagnostics.RecordPriority(body, piece == 0 ? name : name + "-" + (piece + 1).ToString(),
                    piece == 0 ? chunk : "(" + (piece + 1).ToString() + ") " + chunk);
            }
        }

        private string InteriorFactsText()
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            Vector3 here = body.transform.position;
            bool onMesh = CompanionAI.DungeonOnMesh(here);
            string doorText;
            if (inner != null && inner)
            {
                Vector3 at = inner.transform.position;
                doorText = "inner door (" + at.x.ToString("0.0", invariant) + ", " + at.y.ToString("0.0", invariant) + ", "
                    + at.z.ToString("0.0", invariant) + ") " + FlatDistance(here, at).ToString("0.0", invariant)
                    + " m flat, native route " + (Route(here, at, out float length, out _) ? length.ToString("0.0", invariant) + " m" : "none")
                    + ", by " + innerSource;
            }
            else
            {
                doorText = "no inner door resolved (pair " + PairNote() + "; last search "
                    + (innerSearchNote.Length > 0 ? innerSearchNote : "none") + ")";
            }
            return "NPC (" + here.x.ToString("0.00", invariant) + ", " + here.y.ToString("0.00", invariant) + ", "
                + here.z.ToString("0.00", invariant) + "); on mesh " + onMesh.ToString() + ", mesh not ready on "
                + navNotReadyLooks.ToString() + " looks; " + doorText + "; walker failures "
                + ai.DungeonWalkFailures.ToString() + ", gave up " + ai.DungeonPathBlocked.ToString() + ", in combat "
                + ai.DungeonInCombat.ToString() + ", Pathfinding " + (Pathfinding.instance != null).ToString();
        }

        /// <summary>
        /// Ends every own movement mode, each of which resets navigation if it was active, before
        /// the AI holds.
        /// </summary>
        public void Hold()
        {
            StairStop();
            OwnStepEnd();
            MeshlessEnd();
            ai.DungeonHold();
        }

        /// <summary>
        /// Does nothing while an attack animation is running. mining then stays set, and Observe or
        /// the next command tries again.
        /// </summary>
        private void StopMining()
        {
            if (body.InAttack())
            {
                return;
            }
            mining = false;
            mineFaceSince = -1f;
            if (body.ObstacleSwingActive)
            {
                body.ClearHarvestAttack();
            }
        }
        private bool mining;
        private float mineUntil = -1f;
        private float mineFaceSince = -1f;
        private float lastDt = 0.1f;
        private DungeonSpec lastSpec;
        /// <summary>
        /// Each Mine command extends the mining window by this much. Observe stops mining once it
        /// lapses.
        /// </summary>
        private const float MineIdleSeconds = 0.75f;

        /// <summary>
        /// Drops the stair-session and own-step flags without going through StairStop or
        /// OwnStepEnd, then resets native navigation once.
        /// </summary>
        public void ResetNavigation()
        {
            stairActive = false;
            ownStep = false;
            ai.DungeonResetNavigation();
        }

        /// <summary>
        /// Stops mining first. When safety settings are on, entering is checked against the
        /// resolved entrance; a refusal sets the body's status text and returns InvalidFacts
        /// without crossing. Otherwise it crosses the entrance or the inner door, depending on the
        /// direction.
        /// </summary>
        public DungeonCrossAttempt Cross(in DungeonCommand command)
        {
            if (mining)
            {
                StopMining();
            }
            if (DungeonSafetySettings.Enabled && command.Direction == DungeonCrossDirection.Enter)
            {
                var report = DungeonSafetyRuntime.Entry(body, entrance);
                if (!report.Allowed)
                {
                    body.Status = DungeonSafetyRuntime.EntryText(report);
                    return new DungeonCrossAttempt { Reason = DungeonCrossReason.InvalidFacts };
                }
            }
            return portal.CrossDungeonDoor(command.Direction == DungeonCrossDirection.Enter ? entrance : inner);
        }

        public DungeonTakeResult Take(in DungeonCommand command, string item)
        {
            // The object id must come from the latest sensor scan and the object must still exist;
            // otherwise an empty result is returned.
            if (!sensor.Objects.TryGetValue(command.ObjectId, out UnityEngine.Object target) || target == null)
            {
                return default(DungeonTakeResult);
            }
            switch (command.Kind)
            {
                case DungeonCommandKind.Pickup:
                    return DungeonLootActions.PickupGround(body, target as ItemDrop, item);
                case DungeonCommandKind.Interact:
                    return DungeonLootActions.PickPickable(body, target as Pickable, item);
                case DungeonCommandKind.Mine:
                    // Each Mine command renews the idle window, so mining stays active only while
                    // commands keep coming.
                    mining = true;
                    mineUntil = Time.time + MineIdleSeconds;
                    var mined = DungeonLootActions.MineSwing(body, ai, target as UnityEngine.Component, item, lastDt, ref mineFaceSince);
                    // An attempt that was made but not verified is logged with the body's status
                    // text.
                    if (mined.Attempted && !mined.Verified && (object)(target as UnityEngine.Component) != null)
                    {
                        UnityEngine.Component c = target as UnityEngine.Component;
                        CompanionDiagnostics.Record(body, "dungeon-mine-refused", Utils.GetPrefabName(c.gameObject) + ": " + body.Status);
                    }
                    return mined;
                case DungeonCommandKind.OpenContainer:
                    Container container = target as Container;
                    var taken = DungeonLootActions.TakeFromContainer(body, container, item, lastSpec?.Extras, null);
                    // A container is marked handled when it is depleted, the take was unverified,
                    // or the held count did not grow. From then on it is passed to later scans
                    // through handledContainers.
                    if (taken.Attempted && container != null && (taken.Depleted || !taken.Verified || taken.After <= taken.Before))
                    {
                        // When a root override exists, its network view holds the id to record
                        // instead of the container's own.
                        ZNetView containerView = container.m_rootObjectOverride
                            ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                            : container.GetComponent<ZNetView>();
                        if (containerView != null && containerView.IsValid())
                        {
                            handledContainers.Add(containerView.GetZDO().m_uid);
                        }
                    }
                    return taken;
                default:
                    return default(DungeonTakeResult);
            }
        }

        public byte[] ReadRecord()
        {
            // Returns null while the view is invalid or when no record is stored.
            return view != null && view.IsValid() ? view.GetZDO().GetByteArray("lc_dungeon_v1", null) : null;
        }

        /// <summary>
        /// Writes only as the owner and only non-empty data. The result is whether reading the key
        /// back gives bytes equal to those written.
        /// </summary>
        public bool WriteRecord(byte[] bytes)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || bytes == null || bytes.Length == 0)
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            zdo.Set("lc_dungeon_v1", bytes);
            return DungeonCodec.Same(bytes, zdo.GetByteArray("lc_dungeon_v1", null));
        }

        /// <summary>
        /// Stores the backup only when none exists yet, so the first backup is never overwritten.
        /// </summary>
        public void BackupRecord(byte[] bytes)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || bytes == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetByteArray("lc_dungeon_backup_v1", null) == null)
            {
                zdo.Set("lc_dungeon_backup_v1", bytes);
            }
        }

        public void Status(string text)
        {
            // Null or empty text leaves the current status unchanged.
            if (body != null && !string.IsNullOrEmpty(text))
            {
                body.Status = text;
            }
        }

        public void Hint(CampaignHint hint, string detail)
        {
            if (body != null)
            {
                CompanionStatusReporter.Note(body, ToKind(hint), detail);
            }
        }

        /// <summary>
        /// Any hint without its own case, including ones added later, maps to Finished.
        /// </summary>
        internal static ActivityHintKind ToKind(CampaignHint hint)
        {
            switch (hint)
            {
                case CampaignHint.CapacityRefused:
                    return ActivityHintKind.CapacityRefused;
                case CampaignHint.NothingFound:
                    return ActivityHintKind.NothingFound;
                case CampaignHint.NoPath:
                    return ActivityHintKind.NoPath;
                default:
                    return ActivityHintKind.Finished;
            }
        }

        /// <summary>
        /// Picks the remembered dungeon entrance not marked Gone whose detail matches the location
        /// or an alias, keeping the highest confidence; on a tie the first one stays. Returns false
        /// with an unknown point when there is no map or no match.
        /// </summary>
        public bool TryRememberedEntrance(string location, IReadOnlyList<string> aliases, out DungeonPoint point)
        {
            point = DungeonPoint.Unknown;
            ObservedPlaceBook book = map != null ? map.Places : null;
            if (book == null)
            {
                return false;
            }
            ObservedPlace best = null;
            foreach (ObservedPlace place in book.Places)
            {
                if (place.Kind != ObservedPlaceKind.DungeonEntrance || place.Condition == ObservedPlaceCondition.Gone
                    || !DungeonRules.NameMatchesAny(location, aliases, place.Detail))
                {
                    continue;
                }
                if (best == null || place.Confidence > best.Confidence)
                {
                    best = place;
                }
            }
            if (best == null)
            {
                return false;
            }
            point = new DungeonPoint(best.X, best.Y, best.Z);
            return true;
        }
    }
}
