/*
 * Makes a companion follow its commander through portals and dungeon doors, and carries out spoken
 * portal orders: walk to a named portal, cross one, or go home by way of one. Update runs only on
 * the machine that owns the body's network object, and each frame it steps the follow director,
 * checks a committed landing, steps the travel order and steps the home walk, in that order. Every
 * crossing goes through PortalHost.Commit, which stores a transit record on the body's ZDO before
 * it moves the body. Arrival checks, travel phases, catch-up holds and spoken answers all read
 * that record back through Record. Travel orders keep their own record and token on the ZDO, and a
 * portal network cached from nearby scans feeds route planning and portal picking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Follow the commander through his portal; far away, walk home through one; or
    // go to a named portal. ZDO work runs only on the machine that owns the body.
    public sealed class CompanionPortalFollow : MonoBehaviour
    {
        // Transit state marker, encoded record and event id on the body's ZDO.
        internal const string StateKey = "lc_portal_state";
        /// <summary>
        /// RecordKey holds the encoded PortalTransitRecord and IdKey holds its event id. Record
        /// decodes the blob again only when the state marker or this id changes, so a new crossing
        /// is still picked up when it has the same state as the previous one.
        /// </summary>
        internal const string RecordKey = "lc_portal_v1";
        internal const string IdKey = "lc_portal_id";

        /// <summary>
        /// TravelTokenKey holds the order token of a journey in progress, or 0 when there is none.
        /// TravelRecordKey holds that journey's encoded PortalTravelRecord. NetworkKey holds the
        /// encoded portal network, which EnsureNetworkLoaded reads and ScanNetwork writes back only
        /// when its bytes change.
        /// </summary>
        internal const string TravelTokenKey = "lc_ptravel";
        internal const string TravelRecordKey = "lc_ptravel_v1";
        internal const string NetworkKey = "lc_portalnet_v1";

        /// <summary>
        /// A scan remembers portals within 40 m of the body on the ground plane and within 20 m up
        /// or down. It forgets remembered portals inside that box that it did not see. Example: a
        /// portal 30 m east and 30 m north is 42.4 m away flat (1800 is more than 1600 squared), so
        /// it is neither added nor removed.
        /// </summary>
        private const float SeenMeters = 40f;
        private const float SeenHeightMeters = 20f;
        /// <summary>
        /// PickMeters bounds each nearest-portal lookup in PickPortal. GateSeconds sets how often
        /// TravelStep re-checks the world, cargo, exit and biome gates, and PathSeconds sets how
        /// often it asks again for a path to the entry.
        /// </summary>
        private const float PickMeters = 6f;
        private const float ScanSeconds = 5f;
        private const float GateSeconds = 0.5f;
        private const float PathSeconds = 2.5f;

        /// <summary>
        /// All of these come from this object in Awake. host adapts this component to the
        /// director's interface, and the director runs the follow-through-portal sessions.
        /// </summary>
        private CompanionHumanoid body;
        private CompanionAI ai;
        private ZNetView view;
        private PortalFollowDirector director;
        private PortalHost host;

        /// <summary>
        /// cachedState and cachedId are the marker and id that the cached copy was decoded for. A
        /// failed decode leaves cached null, so the next read decodes again instead of returning a
        /// stale copy.
        /// </summary>
        private PortalTransitRecord cached;   // owner's decoded copy, keyed below
        private int cachedState;
        private long cachedId;

        // Next landing check; a committed landing is judged every quarter second.
        private float arrivalAt;

        /// <summary>
        /// The last event id handed out by NewEventId. It is kept so that ids keep rising even when
        /// the clock does not.
        /// </summary>
        private long lastEventId;
        /// <summary>
        /// Home-walk tracking. homeWalkToken is the home-walk token the tracker was started for,
        /// and homeWalkNext is the time of the next half-second tick. homeWalkPending holds an
        /// outcome the body has not yet accepted; Walking means there is none.
        /// </summary>
        private readonly HomeWalkTracker homeWalk = new HomeWalkTracker();
        private long homeWalkToken;
        private float homeWalkNext;
        private HomeWalkOutcome homeWalkPending;

        /// <summary>
        /// The portal network remembered from scans. It is loaded from the ZDO once
        /// (networkLoaded), and networkSaved holds the bytes last read or written. networkScanAt is
        /// the earliest time an unforced scan may run.
        /// </summary>
        private readonly PortalNetwork network = new PortalNetwork();
        private bool networkLoaded;
        private float networkScanAt;
        private byte[] networkSaved;
        /// <summary>
        /// Reused scratch lists: the tag matches for a spoken name, the names of items that block a
        /// crossing, and the carried items those names are chosen from.
        /// </summary>
        private readonly List<PortalNode> tagMatches = new List<PortalNode>(8);
        private readonly List<string> blockNames = new List<string>(4);
        private readonly List<PortalCargoItem> travelCargo = new List<PortalCargoItem>(32);
        /// <summary>
        /// Created on the first PlanRoute and reused after that. It answers the planner's path and
        /// exit questions from this body's point of view.
        /// </summary>
        private RouteProbe routeProbe;

        /// <summary>
        /// The travel order held in memory, or null. travelWalk tracks progress toward the entry
        /// for the token in travelWalkToken, and travelNext paces the 4 Hz tick. travelExitWait
        /// counts seconds spent waiting for an unloaded exit, and travelAttempts counts crossing
        /// attempts.
        /// </summary>
        private PortalTravelRecord travel;
        private readonly HomeWalkTracker travelWalk = new HomeWalkTracker();
        private long travelWalkToken;
        private float travelNext;
        private float travelExitWait;
        private int travelAttempts;
        /// <summary>
        /// These times start at -100 so the first check runs at once. lastDriveAt is the last frame
        /// TravelDrive ran, and gateAt and pathAt are the times of the last gate and path checks.
        /// crossingWatchAt stays at -1 until a crossing is being watched.
        /// </summary>
        private float lastDriveAt = -100f;
        private float gateAt = -100f;
        private float pathAt = -100f;
        private float crossingWatchAt = -1f;
        /// <summary>
        /// Watches for a body that stays beside the entry without crossing. TravelStep ends the
        /// walk after 8 s of that.
        /// </summary>
        private readonly PortalStallClock nearStall = new PortalStallClock();
        /// <summary>
        /// Gate results held between checks. Cargo and path start as passing. gateBiome is empty
        /// when the exit biome raises no refusal, and gateNames lists the cargo that blocks.
        /// </summary>
        private bool gateWorld;
        private bool gateBoss;
        private bool gateCargo = true;
        private bool gateExit;
        private bool gatePath = true;
        private string gateBiome = "";
        private string gateNames = "";

        // A dungeon door the body stands at: the crossing is committed at once, its
        // event id is the token the caller follows with TransitOf.
        internal DungeonCrossAttempt CrossDungeonDoor(Teleport door)
        {
            // Each check returns its own reason before anything is stored. The order is: a door
            // with a target, this machine as executor, no crossing already under way, the body at
            // the door, 6 s since the last transit, no boss lock, a finite landing, and a loaded
            // landing area. The crossing is committed only after all of them pass.
            DungeonCrossAttempt attempt = default(DungeonCrossAttempt);
            if (door == null || door.m_targetPoint == null)
            {
                attempt.Reason = DungeonCrossReason.NoTarget;
                return attempt;
            }
            if (host == null || view == null || !view.IsValid() || !host.Executor)
            {
                attempt.Reason = DungeonCrossReason.NotExecutor;
                return attempt;
            }
            if (host.TransitInProgress)
            {
                attempt.Reason = DungeonCrossReason.InProgress;
                return attempt;
            }

            // The body must be within 2 m of the door on the ground plane and within 3.5 m in
            // height. Example: with the door at (10, 0, 10) and the body at (11, 1, 11), the flat
            // distance is 1.41 m and the height is 1 m, so it passes; at (12, 0, 12) the flat
            // distance is 2.83 m and the result is NotAtDoor.
            Vector3 doorAt = door.transform.position;
            Vector3 at = transform.position;
            float dx = doorAt.x - at.x, dz = doorAt.z - at.z;
            if (Mathf.Sqrt(dx * dx + dz * dz) > 2f || Mathf.Abs(doorAt.y - at.y) > 3.5f)
            {
                attempt.Reason = DungeonCrossReason.NotAtDoor;
                return attempt;
            }
            if (host.SecondsSinceLastTransit < 6f)
            {
                attempt.Reason = DungeonCrossReason.Interval;
                return attempt;
            }

            // For a dungeon door WorldBlocks reports only the boss lock, so portalsBlocked is not
            // consulted here.
            PortalPoint departure = Pt(doorAt);
            bool portalsBlocked, bossBlocked;
            host.WorldBlocks(PortalKind.DungeonDoor, departure, out portalsBlocked, out bossBlocked);
            if (bossBlocked)
            {
                attempt.Reason = DungeonCrossReason.BossLock;
                return attempt;
            }

            Teleport target = door.m_targetPoint;
            // The landing is one metre in front of the target point and one metre below it, along
            // the target's own forward and up axes. DungeonTargetReady and ResolvePortal compute
            // the same point.
            Vector3 landing = target.transform.position + target.transform.forward - target.transform.up;
            PortalPoint exit = Pt(landing);
            if (!exit.Finite)
            {
                attempt.Reason = DungeonCrossReason.NoTarget;
                return attempt;
            }
            if (!host.ExitLoaded(exit))
            {
                attempt.Reason = DungeonCrossReason.AreaNotReady;
                return attempt;
            }

            var resolved = new PortalResolved
            {
                PortalKnown = true,
                ExitKnown = true,
                Kind = PortalKind.DungeonDoor,
                Exit = exit,
                ExitYaw = target.transform.rotation.eulerAngles.y
            };
            // When Commit fails, the host keeps the detailed reason in CommitFailure, but this
            // method reports only CommitFailed. A successful commit has already moved the body and
            // stored the transit as Committed.
            long eventId = host.NewEventId();
            if (!host.Commit(new PortalCrossing(eventId, departure, resolved)))
            {
                attempt.Reason = DungeonCrossReason.CommitFailed;
                return attempt;
            }
            attempt.Committed = true;
            attempt.Token = eventId;
            return attempt;
        }

        /// <summary>
        /// Reports the stored transit state only when its id equals the given token. A token of 0,
        /// no record, or a record for another crossing all give None. Example: after
        /// CrossDungeonDoor returned token 7, a later commit with id 9 makes TransitOf(7) return
        /// None.
        /// </summary>
        internal DungeonTransit TransitOf(long token)
        {
            PortalTransitRecord current = Record;
            if (current == null || token == 0 || current.Id != token) return DungeonTransit.None;
            switch (current.State)
            {
                case PortalTransitState.Committed: return DungeonTransit.Committed;
                case PortalTransitState.Arrived: return DungeonTransit.Arrived;
                case PortalTransitState.Refused: return DungeonTransit.Refused;
                case PortalTransitState.Abandoned: return DungeonTransit.Abandoned;
                default: return DungeonTransit.None;
            }
        }

        /// <summary>
        /// Seconds since the last stored transit, on the world clock. PortalTransitRecord decides
        /// what an absent record gives.
        /// </summary>
        internal float SecondsSinceTransit
        {
            get { return PortalTransitRecord.SecondsSinceLastTransit(Record, WorldNow()); }
        }

        /// <summary>
        /// True when the no-boss-portals global key is set and the point is in an interior inside
        /// an active boss dungeon. False without a host.
        /// </summary>
        internal bool DungeonBossLock(Vector3 at)
        {
            if (host == null) return false;
            bool portalsBlocked, bossBlocked;
            host.WorldBlocks(PortalKind.DungeonDoor, Pt(at), out portalsBlocked, out bossBlocked);
            return bossBlocked;
        }

        /// <summary>
        /// True when the area at the door's landing point is loaded and ready. False for a missing
        /// door, target or host.
        /// </summary>
        internal bool DungeonTargetReady(Teleport door)
        {
            if (door == null || door.m_targetPoint == null || host == null) return false;
            Teleport target = door.m_targetPoint;
            Vector3 landing = target.transform.position + target.transform.forward - target.transform.up;
            return host.ExitLoaded(Pt(landing));
        }

        /// <summary>
        /// Places the body at a catch-up landing and saves its state. Only the owner may do this,
        /// because MoveBody also writes the ZDO position and rotation.
        /// </summary>
        internal void MvCatchUpMove(Vector3 landing, Quaternion rotation)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            MoveBody(landing, rotation);
            body.SaveState();
        }

        // Catch-up waits behind a portal that refused this body for a reason that
        // still holds, instead of pulling it across.
        internal bool CatchUpHeldByPortal(Vector3 npc, Vector3 commanderAt)
        {
            // For the live body, the cargo flag is whether the body itself cannot be teleported
            // right now, and the record is the cached one.
            return view != null && view.IsValid() &&
                   HeldBehindPortal(Record, body.Commander, npc, commanderAt, !body.IsTeleportable(false));
        }

        /// <summary>
        /// Static form that works from a ZDO alone. It reads the marker first and decodes only a
        /// Refused record. With no body to ask, it assumes the cargo still blocks.
        /// </summary>
        internal static bool CatchUpHeldByPortal(ZDO zdo, Vector3 npc, long commander, Vector3 commanderAt)
        {
            if (zdo == null || !zdo.IsValid() || zdo.GetInt(StateKey, 0) != (int)PortalTransitState.Refused) return false;
            PortalTransitRecord decoded;
            string detail;
            if (!PortalTransitRecord.TryDecode(zdo.GetByteArray(RecordKey, null), out decoded, out detail)) return false;
            return HeldBehindPortal(decoded, commander, npc, commanderAt, true);
        }

        /// <summary>
        /// Holds only for a Refused record from the same commander (a 0 on either side skips that
        /// test) whose reason is cargo, world block, boss block or a blocked door. The flat
        /// distances from the body and the commander to the departure, and from the commander to
        /// the exit, go to CatchUpPortalHold, which makes the call.
        /// </summary>
        private static bool HeldBehindPortal(PortalTransitRecord record, long commander, Vector3 npc, Vector3 commanderAt, bool cargoStillBlocks)
        {
            if (record == null || record.State != PortalTransitState.Refused) return false;
            if (record.Commander != 0 && commander != 0 && record.Commander != commander) return false;
            if (record.Reason != PortalFollowReason.Cargo && record.Reason != PortalFollowReason.WorldBlocked &&
                record.Reason != PortalFollowReason.BossBlocked && record.Reason != PortalFollowReason.DoorBlocked)
                return false;
            return CatchUpPortalHold.Holds(true, record.Reason == PortalFollowReason.Cargo, cargoStillBlocks,
                FlatDistance(npc, record.DepartureX, record.DepartureZ),
                FlatDistance(commanderAt, record.DepartureX, record.DepartureZ),
                FlatDistance(commanderAt, record.ExitX, record.ExitZ));
        }

        /// <summary>
        /// Distance on the ground plane, ignoring height. Example: the point (3, 9, 4) against x =
        /// 0, z = 0 gives 5.
        /// </summary>
        private static float FlatDistance(Vector3 a, float x, float z)
        {
            float dx = a.x - x, dz = a.z - z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// True while the director is running a follow session.
        /// </summary>
        internal bool SessionActive { get { return director != null && director.Active; } }
        internal PortalFollowDirector Director { get { return director; } }

        /// <summary>
        /// The host and director are built here, so both exist before the first Update. The body,
        /// AI and network view are taken from this same object.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            ai = GetComponent<CompanionAI>();
            view = GetComponent<ZNetView>();
            host = new PortalHost(this);
            director = new PortalFollowDirector(host);
        }

        /// <summary>
        /// Localization callback passed to every text helper, with the ru and en texts passed
        /// through.
        /// </summary>
        private static string Translate(string key, string ru, string en)
        {
            return CompanionLocalization.Text(key, ru, en);
        }

        /// <summary>
        /// Does nothing unless the body's network object is valid. On any machine other than the
        /// owner, a running session is cancelled and nothing else happens. On the owner, the
        /// arrival check sees any transit state the director changed earlier in the same frame, and
        /// the home walk runs after the travel step that may be holding it.
        /// </summary>
        private void Update()
        {
            if (body == null || view == null || !view.IsValid()) return;
            if (!view.IsOwner())
            {
                if (director.Active) director.Cancel();
                return;
            }

            director.Observe();
            UpdateArrival();
            TravelTick();
            HomeWalkTick();
        }

        /// <summary>
        /// Stops a running follow session; does nothing when no session is running.
        /// </summary>
        internal void CancelSession()
        {
            if (director != null && director.Active) director.Cancel();
        }

        /// <summary>
        /// Gives the director's combat anchor as a world position, and only on the owner. The
        /// anchor is zero whenever the result is false.
        /// </summary>
        internal bool TryCombatAnchor(out Vector3 anchor)
        {
            anchor = Vector3.zero;
            PortalPoint point;
            if (director == null || view == null || !view.IsValid() || !view.IsOwner() ||
                !director.TryCombatAnchor(out point))
                return false;

            anchor = new Vector3(point.X, point.Y, point.Z);
            return true;
        }

        /// <summary>
        /// Steps the director and, when it handled the step, turns its outcome into status text for
        /// the body. Returns false when the director did not handle the step, and true otherwise.
        /// </summary>
        internal bool Drive(float dt)
        {
            if (director == null) return false;

            PortalDrive step = director.Drive(dt);
            if (!step.Handled) return false;

            PortalKind kind = director.Kind;
            PortalDirection direction = director.Direction;
            switch (step.Outcome)
            {
                case PortalFollowOutcome.WaitExit:
                    body.Status = PortalFollowText.StatusText(PortalFollowText.Status.Wait, kind, direction, Translate);
                    break;
                case PortalFollowOutcome.Transit:
                    body.Status = PortalFollowText.StatusText(PortalFollowText.Status.Crossed, kind, direction, Translate);
                    break;
                case PortalFollowOutcome.None:
                    body.Status = PortalFollowText.StatusText(PortalFollowText.Status.Arrived, kind, direction, Translate);
                    break;
                // The walk status is written only while the AI has counted no portal-walk
                // failures. Once failures are counted, the status is left as it was.
                case PortalFollowOutcome.Walk:
                    if (ai.PortalWalkFailures == 0)
                        body.Status = PortalFollowText.StatusText(PortalFollowText.Status.Walk, kind, direction, Translate);
                    break;
            }
            return true;
        }

        // Decoded once per stored state and id.
        internal PortalTransitRecord Record
        {
            // Returns null for an invalid view, or for a marker of 0, in which case it also clears
            // the cache. Otherwise it decodes only when the marker or the id differs from the
            // cached pair. A record that fails to decode reads as null.
            get
            {
                if (view == null || !view.IsValid()) return null;
                ZDO zdo = view.GetZDO();
                int state = zdo.GetInt(StateKey, 0);
                long id = zdo.GetLong(IdKey, 0);
                if (state == 0)
                {
                    cached = null;
                    cachedState = 0;
                    cachedId = 0;
                    return null;
                }
                if (cached != null && cachedState == state && cachedId == id) return cached;

                cachedState = state;
                cachedId = id;
                PortalTransitRecord decoded;
                string detail;
                cached = PortalTransitRecord.TryDecode(zdo.GetByteArray(RecordKey, null), out decoded, out detail)
                    ? decoded : null;
                return cached;
            }
        }

        /// <summary>
        /// Only the owner writes. An encoding error stores nothing and returns false. On success
        /// the cache is set to the new record, so Record does not decode what was just written.
        /// </summary>
        private bool Store(PortalTransitRecord record)
        {
            if (!view.IsValid() || !view.IsOwner()) return false;
            ZDO zdo = view.GetZDO();

            byte[] blob;
            try { blob = record.Encode(); }
            catch (System.IO.InvalidDataException) { return false; }

            // The blob and the id are written before the state marker. Anything that checks the
            // marker first then finds the record it describes already in place.
            zdo.Set(RecordKey, blob);
            zdo.Set(IdKey, record.Id);
            zdo.Set(StateKey, (int)record.State);   // marker last
            cached = record;
            cachedState = (int)record.State;
            cachedId = record.Id;
            return true;
        }

        /// <summary>
        /// World time in seconds, or 0 when there is no network instance. Transit records are
        /// stamped with this clock.
        /// </summary>
        private static double WorldNow()
        {
            if (ZNet.instance == null) return 0;
            return ZNet.instance.GetTimeSeconds();
        }

        /// <summary>
        /// Text that describes the stored transit for a reply, whatever the record's age.
        /// </summary>
        internal string Answer()
        {
            return PortalFollowText.Answer(Record, WorldNow(), Translate);
        }

        /// <summary>
        /// Empty unless the stored transit is fresh by PortalTransitRecord's rule.
        /// </summary>
        internal string FreshAnswer()
        {
            if (!PortalTransitRecord.IsFreshAnswer(Record, WorldNow())) return "";
            return Answer();
        }

        /// <summary>
        /// A suffix for a status line, given only for a fresh Refused record: "; " followed by the
        /// reason text for its item and portal kind. Empty otherwise.
        /// </summary>
        internal string StatusSuffix()
        {
            PortalTransitRecord current = Record;
            if (current == null || current.State != PortalTransitState.Refused ||
                !PortalTransitRecord.IsFreshAnswer(current, WorldNow())) return "";
            return "; " + PortalFollowText.Describe(current.Reason, current.Item, Translate, current.Kind);
        }

        // The far leg: once committed, the landing is settled onto the floor, then
        // finalized or abandoned against the world clock.
        private void UpdateArrival()
        {
            // The cheap check comes first. The marker is read straight from the ZDO, so nothing is
            // decoded while no crossing is committed. The quarter-second pacing starts only once a
            // committed state is seen.
            if (Time.time < arrivalAt) return;
            if (view.GetZDO().GetInt(StateKey, 0) != (int)PortalTransitState.Committed) return;
            arrivalAt = Time.time + 0.25f;

            PortalTransitRecord current = Record;
            if (current == null || current.State != PortalTransitState.Committed) return;

            Vector3 at = transform.position;
            double worldNow = WorldNow();
            // The body counts as ready only when its state is loaded, there is no persistence
            // error and survival has not failed. The area must be ready at the body's current
            // position.
            bool bodyReady = body.StateReady && !body.PersistenceError && !body.Survival.Failed;
            bool areaReady = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(at);
            ZoneSystem zones = ZoneSystem.instance;
            bool haveFloor = false;
            float floorHeight = 0f;
            float adjust = at.y;
            if (current.Kind == PortalKind.DungeonDoor)
            {
                // Interiors have no terrain floor: standing on ground is the check.
                haveFloor = body.IsOnGround();
            }
            else
            {
                // Outside, the floor is the terrain found under the body, or else the solid height
                // at that spot; either one counts only above 30.1. floorHeight is how far the body
                // stands above that floor. Example: a body at y 35.4 over terrain at 34.0 gives
                // floorHeight 1.4, and a Settle then moves it to 34.15.
                float terrain;
                if (zones != null && zones.FindFloor(at, out terrain) && terrain > 30.1f)
                {
                    haveFloor = true;
                    adjust = terrain;
                    floorHeight = at.y - terrain;
                }
                else
                {
                    float solid;
                    if (zones != null && zones.GetSolidHeight(at, out solid, 1000) &&
                        solid > 30.1f)
                    {
                        haveFloor = true;
                        adjust = solid;
                        floorHeight = at.y - solid;
                    }
                }
            }
            // PortalArrivalRules makes the choice from the transit state, the record's age on the
            // world clock, and the readiness and floor facts. This method only carries the choice
            // out.
            PortalArrivalAction action = PortalArrivalRules.Decide(
                current.State, worldNow, current.WorldSeconds,
                bodyReady, areaReady, haveFloor, floorHeight);

            // Settle lifts or lowers the body to 0.15 above the floor it found, then returns. The
            // record stays Committed, so a later check can finalize it.
            if (action == PortalArrivalAction.Settle)
            {
                MoveBody(new Vector3(at.x, adjust + 0.15f, at.z), transform.rotation);
                CompanionDiagnostics.Record(body, "portal-settle",
                    "arrival height corrected by " + floorHeight.ToString("0.00", CultureInfo.InvariantCulture) + " m");
                return;
            }
            if (action == PortalArrivalAction.Finalize)
            {
                // Finalize writes Arrived with the current world time. The save, status and log
                // follow only if that store succeeded; otherwise the record stays Committed and
                // the next quarter-second check tries again.
                if (Store(current.With(PortalTransitState.Arrived, worldNow)))
                {
                    body.SaveState();
                    body.Status = PortalFollowText.StatusText(
                        PortalFollowText.Status.Arrived, current.Kind,
                        PortalFollowRules.DirectionOf(current.DepartureY, current.ExitY), Translate);
                    CompanionDiagnostics.Record(body, "portal-arrived",
                        "event=" + current.Id.ToString() + "; kind=" + current.Kind.ToString() +
                        "; stored state verified at the exit");
                }
            }
            else if (action == PortalArrivalAction.Abandon)
            {
                // The result of this store is not checked, and the status is set either way.
                Store(current.With(PortalTransitState.Abandoned, worldNow));
                body.Status = PortalFollowText.Describe(PortalFollowReason.ArrivalNotSettled, "", Translate, current.Kind);
                CompanionDiagnostics.Record(body, "portal-abandoned",
                    "event=" + current.Id.ToString() + "; arrival could not be verified in time; nothing is repeated");
            }
        }

        /// <summary>
        /// Moves the rigidbody and the transform together and zeroes both velocities, so the body
        /// carries no momentum across. SyncTransforms lets physics queries see the new pose before
        /// the next simulation step. The view must be valid, because the ZDO position and rotation
        /// are written too.
        /// </summary>
        private void MoveBody(Vector3 target, Quaternion rotation)
        {
            Rigidbody body_rb = GetComponent<Rigidbody>();
            if (body_rb != null)
            {
                body_rb.position = target;
                body_rb.rotation = rotation;
                body_rb.linearVelocity = Vector3.zero;
                body_rb.angularVelocity = Vector3.zero;
            }
            transform.position = target;
            transform.rotation = rotation;
            UnityEngine.Physics.SyncTransforms();

            // Keep the stored position in step with the moved body.
            ZDO zdo = view.GetZDO();
            zdo.SetPosition(target);
            zdo.SetRotation(rotation);
        }

        private void HomeWalkTick()
        {
            // Runs every half second. The home walk is keyed by the token in lc_homewalk; a token
            // of 0 means there is no home walk, and any tracker or pending outcome is dropped.
            if (Time.time < homeWalkNext) return;
            homeWalkNext = Time.time + 0.5f;

            ZDO zdo = view.GetZDO();
            long token = zdo.GetLong("lc_homewalk", 0);
            if (token == 0)
            {
                if (homeWalk.Started) homeWalk.Clear();
                homeWalkToken = 0;
                homeWalkPending = HomeWalkOutcome.Walking;
                return;
            }
            // A dead body keeps its token and is looked at again on the next tick.
            if (body.IsDead()) return;
            // The home walk lives only while its token is still the last command and the body is
            // still in Retreat.
            if (zdo.GetLong("lc_last_command", 0) != token || body.Mode != CompanionMode.Retreat)
            {
                // Withdrawn or superseded: the home-walk token is dropped.
                zdo.Set("lc_homewalk", 0L);
                homeWalk.Clear();
                homeWalkToken = 0;
                homeWalkPending = HomeWalkOutcome.Walking;
                return;
            }
            // A far portal leg owns its own token and may be driving this body right
            // now. The judgement stays pending and is delivered once the leg parks.
            if (TravelHoldsHomeWalk)
            {
                homeWalk.Clear();
                homeWalkToken = 0;
                return;
            }
            // An outcome the body refused earlier is offered again here, before anything else is
            // judged.
            if (homeWalkPending != HomeWalkOutcome.Walking)
            {
                FinishHomeWalk(homeWalkPending);
                return;
            }

            // Without a stored, finite home the walk ends at once as NoPath.
            Vector3 home = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
            if (!zdo.GetBool("lc_has_home", false) || !BuildingPlan.FinitePosition(home.x, home.y, home.z))
            {
                homeWalk.Clear();
                homeWalkToken = 0;
                FinishHomeWalk(HomeWalkOutcome.NoPath);
                return;
            }

            // Progress is measured with Time.time and the flat distance to home, with height kept
            // separate. The tracker restarts whenever its token differs from the current one.
            Vector3 now = transform.position;
            float flat = Mathf.Sqrt((now.x - home.x) * (now.x - home.x) + (now.z - home.z) * (now.z - home.z));
            float vertical = now.y - home.y;
            double clock = Time.time;
            if (!homeWalk.Started || homeWalkToken != token)
            {
                homeWalk.Start(clock, flat);
                homeWalkToken = token;
            }

            // Blocked covers a locked inventory, an open conversation with this body, or the AI
            // already walking a far route toward home. These go to the tracker separately from
            // danger and from the AI's path block.
            bool danger = ai.HomeWalkDangerNow;
            bool blocked = body.InventoryMutationLocked ||
                           Plugin.IsConversationOpenFor(body) ||
                           ai.FarRouteWalkingToward(home);
            // Any outcome other than Walking clears the tracker and is handed to the body.
            HomeWalkOutcome outcome = homeWalk.Step(clock, flat, vertical, ai.PortalPathBlocked, blocked, danger);
            if (outcome == HomeWalkOutcome.Walking) return;

            homeWalk.Clear();
            homeWalkToken = 0;
            FinishHomeWalk(outcome);
        }

        private void FinishHomeWalk(HomeWalkOutcome outcome)
        {
            // If the body accepts the outcome, the pending slot goes back to Walking. If not, the
            // outcome stays pending and HomeWalkTick offers it again on the next tick.
            homeWalkPending = body.HomeWalkEnd(outcome) ? HomeWalkOutcome.Walking : outcome;
        }

        // A far portal leg reuses the home-walk token; while it lives, its in-place
        // failures must not count against a command that has not failed.
        internal bool TravelHoldsHomeWalk
        {
            // True while an undelivered order end is waiting, a travel record is held in memory,
            // or a travel token is stored on the ZDO.
            get
            {
                if (endToken != 0 || travel != null) return true;
                if (view == null || !view.IsValid()) return false;
                return view.GetZDO().GetLong(TravelTokenKey, 0) != 0;
            }
        }

        #region Go to a portal, walk home through one, or walk through one named

        /// <summary>
        /// Component-by-component conversions between Unity vectors and PortalPoint.
        /// </summary>
        private static PortalPoint Pt(Vector3 v) { return new PortalPoint(v.x, v.y, v.z); }
        private static Vector3 Vec(PortalPoint p) { return new Vector3(p.X, p.Y, p.Z); }

        /// <summary>
        /// Runs once per component. The loaded flag is set before reading, so a missing or
        /// undecodable blob is not retried. Decoded nodes are merged into the network, and the
        /// saved bytes are kept so an unchanged network is not written back.
        /// </summary>
        private void EnsureNetworkLoaded()
        {
            if (networkLoaded || view == null || !view.IsValid()) return;
            networkLoaded = true;

            byte[] saved = view.GetZDO().GetByteArray(NetworkKey, null);
            if (saved == null || saved.Length == 0) return;

            PortalNetwork decoded;
            string detail;
            if (!PortalNetworkCodec.TryDecode(saved, out decoded, out detail)) return;
            for (int n = 0; n < decoded.Count; n++)
            {
                PortalNode node = decoded[n];
                network.Upsert(in node);
            }
            networkSaved = saved;
        }

        /// <summary>
        /// Builds a node from the portal's ZDO: its id, position, yaw, tag, partner id (empty when
        /// unpaired) and the time it was seen. A stored node is kept as it is unless
        /// PortalNetwork.NeedsStore calls for the fresh one. The node returned is the one the
        /// network now holds.
        /// </summary>
        private PortalNode Remember(ZDO zdo, double now)
        {
            Vector3 p = zdo.GetPosition();
            ZDOID partner = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            var fresh = new PortalNode(zdo.m_uid.ToString(), Pt(p), zdo.GetRotation().eulerAngles.y,
                                       zdo.GetString(ZDOVars.s_tag, ""),
                                       partner == ZDOID.None ? "" : partner.ToString(), now);
            PortalNode existing;
            if (network.TryFind(fresh.Id, out existing) && !PortalNetwork.NeedsStore(in existing, in fresh))
                return existing;
            network.Upsert(in fresh);
            return fresh;
        }

        private void ScanNetwork(bool force)
        {
            // The next scan time moves forward before the owner check, so a non-owner is not
            // re-checked on every call. force skips only the timer.
            if (!force && Time.time < networkScanAt) return;
            networkScanAt = Time.time + 5f;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDOMan zdos = ZDOMan.instance;
            if (zdos == null) return;

            EnsureNetworkLoaded();

            List<ZDO> all = zdos.GetPortalList();
            if (all == null) return;
            Vector3 at = transform.position;
            double now = WorldNow();
            // Each portal in the box is remembered together with its partner, wherever that
            // partner stands. Only portals inside the box are marked as seen.
            var seen = new HashSet<string>();
            for (int n = 0; n < all.Count; n++)
            {
                ZDO zdo = all[n];
                if (zdo == null) continue;
                Vector3 p = zdo.GetPosition();
                if (Mathf.Abs(p.y - at.y) > SeenHeightMeters) continue;
                float dx = p.x - at.x, dz = p.z - at.z;
                if (dx * dx + dz * dz > SeenMeters * SeenMeters) continue;

                PortalNode node = Remember(zdo, now);
                seen.Add(node.Id);
                if (node.PartnerId.Length > 0)
                {
                    ZDOID partner = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    ZDO other = partner == ZDOID.None ? null : zdos.GetZDO(partner);
                    if (other != null) Remember(other, now);
                }
            }

            // Portals in range that this pass did not see are removed.
            for (int n = network.Count - 1; n >= 0; n--)
            {
                // The loop runs backward because Remove shortens the list. Nodes beyond the box
                // are kept, including partners remembered far away.
                PortalNode node = network[n];
                Vector3 p = Vec(node.Position);
                if (seen.Contains(node.Id) || Mathf.Abs(p.y - at.y) > SeenHeightMeters) continue;
                float dx = p.x - at.x, dz = p.z - at.z;
                if (dx * dx + dz * dz > SeenMeters * SeenMeters) continue;
                network.Remove(node.Id);
            }

            // The network is written back only when its encoding differs from the bytes last read
            // or written. An encoding error leaves the ZDO as it was.
            byte[] blob;
            try { blob = PortalNetworkCodec.Encode(network); }
            catch (System.IO.InvalidDataException) { return; }
            if (networkSaved != null && System.Linq.Enumerable.SequenceEqual(networkSaved, blob)) return;
            view.GetZDO().Set(NetworkKey, blob);
            networkSaved = blob;
        }

        // One item-name list for the commander, for both routes and every refusal that singles a cargo out.
        private bool CargoBlocked(bool allowAll, out string names)
        {
            // Returns true when the body as a whole is not teleportable under allowAll, or when
            // the cargo rules name at least one item. FindBlockingItems is passed a limit of 3.
            // Names are localized when a localization instance exists and are joined with commas;
            // for example, blocking items A and B give "A, B".
            names = "";
            bool teleportAll = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
            bool notCarried = !body.IsTeleportable(allowAll);
            travelCargo.Clear();
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                travelCargo.Add(new PortalCargoItem(item.m_shared.m_name ?? "", item.m_shared.m_toolTier,
                    item.m_shared.m_teleportable));
            }
            PortalTravelRules.FindBlockingItems(travelCargo, allowAll, teleportAll, blockNames, 3);
            if (blockNames.Count > 0)
            {
                StringBuilder shown = new StringBuilder();
                foreach (string name in blockNames)
                {
                    if (shown.Length > 0) shown.Append(", ");
                    shown.Append(Localization.instance != null ? Localization.instance.Localize(name) : name);
                }
                names = shown.ToString();
            }
            return notCarried || blockNames.Count > 0;
        }

        /// <summary>
        /// Finds the first portal ZDO within 1 m flat and 2 m in height of the point, and answers
        /// from its prefab's allow-all setting. When none is found, or the scene or point cannot be
        /// used, the answer is false.
        /// </summary>
        private static bool AllowsAllItems(PortalPoint at)
        {
            ZDOMan zdos = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            if (zdos == null || scene == null || !at.Finite) return false;
            List<ZDO> all = zdos.GetPortalList();
            if (all == null) return false;
            Vector3 p = Vec(at);
            for (int n = 0; n < all.Count; n++)
            {
                ZDO zdo = all[n];
                if (zdo == null) continue;
                Vector3 d = zdo.GetPosition() - p;
                if (d.x * d.x + d.z * d.z > 1f || Mathf.Abs(d.y) > 2f) continue;
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                TeleportWorld portal = prefab != null ? prefab.GetComponent<TeleportWorld>() : null;
                return portal != null && portal.m_allowAllItems;
            }
            return false;
        }

        internal PortalRoute PlanRoute(Vector3 destination, bool force, out string cargoNames)
        {
            // The forced scan makes the planner work from the current network.
            ScanNetwork(true);
            PortalPoint here = Pt(transform.position);

            // Cargo that passes only an allow-all portal is planned as passable; a
            // route whose entry is not such a portal is planned again as blocked.
            bool worldBlocks, bossBlocks;
            host.WorldBlocks(PortalKind.World, here, out worldBlocks, out bossBlocks);
            // Cargo is checked twice: once for an ordinary portal and once as if the portal
            // allowed all items. allowAllOnly is true when only the second check passes. Example:
            // an item that only ordinary portals refuse is planned as passable, but if the chosen
            // entry is not an allow-all portal, the plan is made again with CargoOk false.
            bool cargoBlocked = CargoBlocked(false, out cargoNames);
            string allowAllNames;
            bool allowAllOnly = cargoBlocked && !CargoBlocked(true, out allowAllNames);

            if (routeProbe == null) routeProbe = new RouteProbe(this);
            var request = new PortalRouteRequest
            {
                Npc = here,
                Destination = Pt(destination),
                ForcePortal = force,
                CargoOk = !cargoBlocked || allowAllOnly,
                BlockingItems = cargoNames,
                WorldBlocks = worldBlocks,
                BossBlocks = bossBlocks,
                SecondsSinceLastTransit = host.SecondsSinceLastTransit
            };
            PortalRoute route = PortalRoutePlanner.Plan(network, in request, routeProbe);
            // The second plan keeps cargoNames from the ordinary check, so the names returned are
            // what an ordinary portal would refuse.
            if (allowAllOnly && route.Kind == PortalRouteKind.ViaPortal)
            {
                if (!AllowsAllItems(route.Entry.Position))
                {
                    request.CargoOk = false;
                    route = PortalRoutePlanner.Plan(network, in request, routeProbe);
                }
            }
            return route;
        }

        // True with a route through a portal; otherwise false, with a note naming the
        // cargo when cargo is what keeps the body walking.
        internal bool PlanHome(Vector3 home, out PortalRoute route, out string note, bool walkFollows = true)
        {
            // Only the owner acting as executor plans a route. Otherwise the route is the default
            // one and there is no note.
            note = "";
            if (view == null || !view.IsValid() || !view.IsOwner() || !host.Executor)
            {
                route = default(PortalRoute);
                return false;
            }
            string cargo;
            route = PlanRoute(home, false, out cargo);
            // A route through a portal needs no note. Only a cargo reason gives one, and
            // walkFollows chooses between the CargoWalk and CargoFar texts.
            if (route.Kind == PortalRouteKind.ViaPortal) return true;
            if (route.Reason == PortalRouteReason.Cargo)
                note = walkFollows ? PortalTravelText.CargoWalk(cargo, Translate) : PortalTravelText.CargoFar(cargo, Translate);
            return false;
        }

        internal bool BeginTravel(PortalTravelMode mode, in PortalNode entry, in PortalNode exit, Vector3 destination)
        {
            // Needs the owner and a nonzero last-command token, which becomes the journey's token.
            // TravelStep and HomeWalkTick compare it with lc_last_command to notice a newer order.
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            ZDO zdo = view.GetZDO();
            long orderToken = zdo.GetLong("lc_last_command", 0);
            if (orderToken == 0) return false;

            // An invalid exit node falls back to the entry position. Only Home keeps the given
            // destination; the other modes use the entry as their destination. The journey starts
            // in WalkToEntry, with the world time as the order start.
            var rec = new PortalTravelRecord(mode, PortalTravelPhase.WalkToEntry, orderToken,
                entry.Tag, entry.Id, entry.Position,
                exit.Valid ? exit.Position : entry.Position,
                mode == PortalTravelMode.Home ? Pt(destination) : entry.Position,
                0, WorldNow());
            if (!StoreTravel(rec)) return false;

            // Walk, attempt, gate and stall state is reset so nothing from an earlier journey
            // carries over. Any pending order end is dropped as well.
            travelWalk.Clear();
            travelAttempts = 0;
            travelExitWait = 0;
            gateAt = -100;
            pathAt = -100;
            crossingWatchAt = -1f;
            nearStall.Reset();
            endToken = 0;
            endText = "";

            // Retreat's anchor is the entry, so the walk heads there.
            zdo.Set("lc_anchor", Vec(entry.Position));
            body.SaveState();
            SetTravelStatus(StatusWalk(rec));
            CompanionDiagnostics.Record(body, "portal-travel", "started; mode=" + mode.ToString() + "; portal=" + (entry.Tag.Length > 0 ? entry.Tag : entry.Id) + "; to portal " + PortalPoint.Distance(Pt(transform.position), entry.Position).ToString("0") + " m");
            return true;
        }

        // True when the travel record and its token are stored on the owner's ZDO.
        private bool StoreTravel(PortalTravelRecord rec)
        {
            // The record blob is written before its token. When encoding fails, neither is written
            // and the in-memory record is left unchanged.
            if (!view.IsValid() || !view.IsOwner()) return false;
            byte[] blob;
            try { blob = rec.Encode(); }
            catch (System.IO.InvalidDataException) { return false; }
            ZDO zdo = view.GetZDO();
            zdo.Set(TravelRecordKey, blob);
            zdo.Set(TravelTokenKey, rec.Token);
            travel = rec;
            return true;
        }

        /// <summary>
        /// Walking status that names the entry's tag.
        /// </summary>
        private string StatusWalk(PortalTravelRecord rec)
        {
            return PortalTravelText.SayTagged("portal.travel.status.walk", rec.Tag, Translate);
        }

        private void SetTravelStatus(string text)
        {
            body.Status = text;
        }

        /// <summary>
        /// A pending order end is retried every frame. The journey itself is stepped at 4 Hz with a
        /// fixed step of 0.25 s, after an unforced network scan.
        /// </summary>
        private void TravelTick()
        {
            if (endToken != 0 && body.PortalTravelEnd(endToken, endText))
            {
                ClearTravelToken(endToken);
                endToken = 0;
                endText = "";
            }
            if (Time.time < travelNext) return;
            travelNext = Time.time + 0.25f;
            ScanNetwork(false);
            TravelStep(0.25f, false);
        }

        /// <summary>
        /// Returns false at once when no journey exists, either in memory or as a stored token.
        /// </summary>
        internal bool TravelDrive(float dt)
        {
            // Driven every frame by the AI; lastDriveAt tells the 4 Hz tick that
            // frames are moving the body.
            if (travel == null && (view == null || !view.IsValid() || view.GetZDO().GetLong(TravelTokenKey, 0) == 0))
                return false;
            lastDriveAt = Time.time;
            return TravelStep(dt, true);
        }

        // The record is loaded once per order token, then stepped from the marker.
        private bool LoadTravel()
        {
            // Returns true only when a usable journey is in memory. A token of 0 drops any
            // in-memory record, a token whose end is still waiting to be delivered is not stepped,
            // and a record already loaded for this token is reused.
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            long token = zdo.GetLong(TravelTokenKey, 0);
            if (token == 0)
            {
                if (travel != null) { travel = null; travelWalk.Clear(); }
                return false;
            }
            if (endToken == token) return false;
            if (travel != null && travel.Token == token) return true;

            PortalTravelRecord decoded;
            string detail;
            // A blob that fails to decode, or that carries a different token, ends the order as
            // corrupt. Only the owner reports that.
            if (!PortalTravelRecord.TryDecode(zdo.GetByteArray(TravelRecordKey, null), out decoded, out detail) ||
                decoded == null || decoded.Token != token)
            {
                travel = null;
                if (view.IsOwner()) FinishOrder(token, Say(PortalTravelReason.Corrupt));
                return false;
            }
            // PortalTravelRules judges staleness from the phase and the order's start time on the
            // world clock.
            if (PortalTravelRules.OrderIsStale(decoded.Phase, decoded.OrderStartedAt, WorldNow()))
            {
                // An order left too long is dropped and said once.
                travel = null;
                if (view.IsOwner())
                {
                    CompanionDiagnostics.Record(body, "portal-travel", "stale order dropped; mode=" + decoded.Mode.ToString() + "; started=" + decoded.OrderStartedAt.ToString("0") + "; now=" + WorldNow().ToString("0"));
                    EndTravel(PortalTravelReason.Expired, null);
                }
                return false;
            }
            // A freshly loaded record starts with clean attempt, walk, gate and stall state.
            travel = decoded;
            travelAttempts = 0;
            travelExitWait = 0;
            travelWalk.Clear();
            gateAt = -100;
            pathAt = -100;
            crossingWatchAt = -1f;
            nearStall.Reset();

            // A marker stored at Crossing is judged from the transit state, not
            // crossed again.
            if (decoded.Phase == PortalTravelPhase.Crossing)
            {
                // RestoredPhase maps the transit state and the crossing start time to the phase to
                // resume. None ends the journey as a failed crossing. The restored phase keeps the
                // crossing start time as its stamp.
                PortalTransitRecord transit = Record;
                PortalTravelPhase resumed = PortalTravelRules.RestoredPhase(
                    decoded.Phase, transit != null ? transit.State : PortalTransitState.None,
                    transit != null ? transit.WorldSeconds : 0, decoded.CrossingStartedAt);
                if (resumed == PortalTravelPhase.None)
                {
                    EndTravel(PortalTravelReason.CrossingFailed);
                    return false;
                }
                StoreTravel(decoded.With(resumed, decoded.CrossingStartedAt));
            }
            return true;
        }

        private bool TravelStep(float dt, bool drive)
        {
            // Returns true only on a driving frame that moved or held the body. Every branch
            // returns false when called from the 4 Hz tick.
            if (!LoadTravel() || travel == null) return false;
            PortalTravelRecord rec = travel;

            // A newer order or a mode change ends this journey.
            if (view.GetZDO().GetLong("lc_last_command", 0) != rec.Token ||
                body.Mode != CompanionMode.Retreat)
            {
                EndTravel(PortalTravelReason.NewCommand);
                return false;
            }
            // Ownership is checked after the order check, so a journey whose order has changed is
            // ended even on a machine that does not own the body.
            if (!view.IsOwner()) return false;
            if (!host.Executor)
            {
                // Not the executor: the walk's clocks wait instead of running out.
                PauseWalkClocks(rec);
                return false;
            }

            // While frames drive the body, the 4 Hz tick leaves moving it to them.
            bool owner = drive || Time.time - lastDriveAt < 1f;
            // Example: a tick at 10.0 s after a drive at 9.7 s has owner true and moveNpc false,
            // so it judges but does not move the body. If the last drive was at 8.5 s, the tick
            // moves the body itself.
            bool moveNpc = drive || !owner;
            if (rec.Phase == PortalTravelPhase.Crossing) return CrossingStep(rec, drive, moveNpc);
            if (rec.Phase == PortalTravelPhase.AfterExit) return AfterExit(rec, drive);
            if (rec.Phase != PortalTravelPhase.WalkToEntry) return false;

            // --- WalkToEntry ---
            Vector3 npc = transform.position, entry = Vec(rec.Entry);
            float flatDistance = Mathf.Sqrt((npc.x - entry.x) * (npc.x - entry.x) + (npc.z - entry.z) * (npc.z - entry.z));
            float vertical = npc.y - entry.y;
            float clock = Time.time;
            bool talking = Plugin.IsConversationOpenFor(body);
            // A driving frame gives way while a conversation with this body is open.
            if (drive && talking) return false;
            bool danger = ai.HomeWalkDangerNow;
            if (!travelWalk.Started || travelWalkToken != rec.Token)
            {
                travelWalk.Start(clock, flatDistance);
                travelWalkToken = rec.Token;
            }
            if (!drive)
            {
                // The walk's progress is judged on the 4 Hz tick only.
                HomeWalkOutcome failure = travelWalk.Step(clock, flatDistance, vertical,
                    ai.PortalPathBlocked, body.InventoryMutationLocked || talking, danger);
                // A walk outcome that maps to a travel reason ends the journey. For Goto, an
                // Arrived outcome with no such reason completes the order instead.
                PortalTravelReason reason = PortalTravelText.ReasonOf(failure);
                if (reason != PortalTravelReason.None)
                {
                    EndTravel(reason);
                    return false;
                }
                if (rec.Mode == PortalTravelMode.Goto && failure == HomeWalkOutcome.Arrived)
                {
                    FinishGoto(rec);
                    return false;
                }
            }

            // Going to a portal needs none of the crossing gates.
            if (rec.Mode == PortalTravelMode.Goto)
            {
                if (!drive) return false;
                // When GotoOutcome defers, the frame goes back to the caller without a walk step.
                if (PortalTravelRules.GotoOutcome(danger) == PortalTravelOutcome.Deferred) return false;
                SetTravelStatus(StatusWalk(rec));
                ai.PortalWalk(dt, entry);
                return true;
            }

            // Gates before stepping in, evaluated on their own intervals and held
            // between them.
            if (clock - gateAt >= GateSeconds)
            {
                gateAt = clock;
                // The cargo gate honours the entry's allow-all setting. The exit biome is checked
                // only for a Cross order; for Home the biome string stays empty.
                host.WorldBlocks(PortalKind.World, rec.Entry, out gateWorld, out gateBoss);
                string gateNamesScratch;
                gateCargo = !CargoBlocked(AllowsAllItems(rec.Entry), out gateNamesScratch);
                gateNames = gateNamesScratch;
                gateExit = host.ExitLoaded(rec.Exit);
                // A crossing also checks the biome at the exit.
                gateBiome = rec.Mode == PortalTravelMode.Cross ? ai.BiomeRefusalAt(Vec(rec.Exit)) : "";
            }
            // Within 4 m of the entry a path is assumed. Farther out, the host is asked at most
            // once every 2.5 s, and the answer is held in between.
            if (flatDistance <= 4f) gatePath = true;
            else if (clock - pathAt >= PathSeconds)
            {
                pathAt = clock;
                gatePath = host.HavePath(rec.Entry);
            }

            // CommandChanged and Retreating are fixed because the order check above has already
            // passed. The distance is 3D; for example, flat 3 and height 4 give 5. The enter
            // radius is 1.6 when frames drive the body and 2.6 when only the tick moves it.
            var facts = new PortalTravelFacts
            {
                Executor = true,
                CommandChanged = false,
                Retreating = true,
                PortalKnown = true,
                ExitKnown = true,
                WorldBlocksPortals = gateWorld,
                BossBlocksPortals = gateBoss,
                CargoTeleportable = gateCargo,
                Danger = danger,
                TransitInProgress = host.TransitInProgress,
                SecondsSinceLastTransit = host.SecondsSinceLastTransit,
                DistanceToEntry = Mathf.Sqrt(flatDistance * flatDistance + vertical * vertical),
                EnterRadius = owner ? 1.6f : 2.6f,
                PathExists = gatePath && !ai.PortalPathBlocked,
                ExitLoaded = gateExit,
                ExitWaitSeconds = travelExitWait,
                Attempts = travelAttempts,
                ExitBiomeUnready = gateBiome.Length != 0
            };
            // Evaluate decides from these facts alone. The switch below acts on its outcome, and
            // the stall check just before it can end the walk first.
            PortalTravelVerdict verdict = PortalTravelRules.Evaluate(in facts);

            // Beside the stones but neither entering nor turning away for a while:
            // the walk ends instead of waiting out its whole timeout.
            bool holding = flatDistance <= 3.5f && Mathf.Abs(vertical) <= 4f && !talking &&
                           !body.InventoryMutationLocked &&
                           (verdict.Outcome == PortalTravelOutcome.Walk ||
                            verdict.Outcome == PortalTravelOutcome.Deferred);
            // Holding means being within 3.5 m flat and 4 m in height, with no conversation or
            // inventory lock, and a verdict of Walk or Deferred. After 8 s of holding, a Walk
            // verdict ends as Stuck, and a Deferred one ends as Danger when that was its reason
            // and as Busy otherwise.
            if (nearStall.Step(clock, holding, 8f))
            {
                EndTravel(verdict.Outcome == PortalTravelOutcome.Walk
                    ? PortalTravelReason.Stuck
                    : (verdict.Reason == PortalTravelReason.Danger
                        ? PortalTravelReason.Danger : PortalTravelReason.Busy));
                return false;
            }

            // Refused and Cancelled end the journey, naming the blocking cargo or the exit biome
            // when that is the reason.
            switch (verdict.Outcome)
            {
                case PortalTravelOutcome.Refused:
                case PortalTravelOutcome.Cancelled:
                    EndTravel(verdict.Reason,
                              verdict.Reason == PortalTravelReason.Cargo ? gateNames
                              : verdict.Reason == PortalTravelReason.BiomeUnready ? gateBiome : null);
                    return false;
                case PortalTravelOutcome.Deferred:
                    if (verdict.Reason == PortalTravelReason.Busy && drive) { ai.PortalHold(); return true; }
                    return false;
                case PortalTravelOutcome.Walk:
                    SetTravelStatus(StatusWalk(rec));
                    if (!drive) return false;
                    ai.PortalWalk(dt, entry);
                    return true;
                // Waiting for the exit adds dt per frame or 0.25 s per tick, but only on the side
                // that moves the body, so the wait is not counted twice.
                case PortalTravelOutcome.WaitExit:
                    SetTravelStatus(PortalTravelText.Say("portal.travel.status.wait", Translate));
                    if (!moveNpc) return false;
                    travelExitWait += drive ? dt : 0.25f;
                    if (drive) ai.PortalHold();
                    return drive;
                // Transit hands over to CrossNow with the time step of whichever side moves the
                // body.
                case PortalTravelOutcome.Transit:
                    if (!moveNpc) return false;
                    CrossNow(rec, drive ? dt : 0.25f, drive);
                    return drive;
            }
            return false;
        }

        // While this machine cannot drive the body, the walk's clocks wait with it,
        // so a held walk does not time out.
        private void PauseWalkClocks(PortalTravelRecord rec)
        {
            // Steps only a walk toward the entry that is already tracked for this token. It passes
            // no path block, blocked set to true and no danger, and it restarts the stall clock.
            if (rec.Phase != PortalTravelPhase.WalkToEntry) return;
            if (!travelWalk.Started || travelWalkToken != rec.Token) return;

            Vector3 npc = transform.position, entry = Vec(rec.Entry);
            float flat = Mathf.Sqrt((npc.x - entry.x) * (npc.x - entry.x) + (npc.z - entry.z) * (npc.z - entry.z));
            travelWalk.Step(Time.time, flat, npc.y - entry.y, false, true, false);
            nearStall.Reset();
        }

        private void FinishGoto(PortalTravelRecord rec)
        {
            // Arrived at the named portal: the order ends if it is still there.
            PortalResolved model = host.ResolvePortal(rec.Entry);
            // A door, or nothing at all within 6 m of the stored entry, counts as no portal near.
            if (!model.PortalKnown || model.Kind != PortalKind.World)
            {
                EndTravel(PortalTravelReason.NoPortalNear);
                return;
            }
            EndTravel(PortalTravelReason.None, null, PortalTravelText.SayTagged("portal.travel.done.goto", rec.Tag, Translate));
        }

        private void CrossNow(PortalTravelRecord rec, float dt, bool drive)
        {
            // Re-resolves the entry from the live world just before crossing, then checks in order
            // for a stone portal, a known partner, cargo under its allow-all setting, and a loaded
            // exit. An unloaded exit is waited on until more than 10 s of wait has built up, and
            // then the order ends.
            PortalResolved model = host.ResolvePortal(rec.Entry);
            if (!model.PortalKnown || model.Kind != PortalKind.World)
            {
                EndTravel(PortalTravelReason.NoPortalNear);
                return;
            }
            if (!model.ExitKnown)
            {
                EndTravel(PortalTravelReason.Unpaired);
                return;
            }
            string cargo;
            if (CargoBlocked(model.AllowAllItems, out cargo))
            {
                EndTravel(PortalTravelReason.Cargo, cargo);
                return;
            }
            if (!host.ExitLoaded(model.Exit))
            {
                travelExitWait += dt;
                if (travelExitWait > 10f)
                {
                    EndTravel(PortalTravelReason.ExitNotLoaded);
                    return;
                }
                SetTravelStatus(PortalTravelText.Say("portal.travel.status.wait", Translate));
                if (drive) ai.PortalHold();
                return;
            }

            // The Crossing phase is stored before the commit, so a reload that finds it judges the
            // outcome from the transit state instead of crossing again. If that store fails,
            // nothing is committed.
            travelAttempts++;
            double worldNow = WorldNow();
            if (!StoreTravel(rec.With(PortalTravelPhase.Crossing, worldNow)))
            {
                EndTravel(PortalTravelReason.Persistence);
                return;
            }
            SetTravelStatus(PortalTravelText.Say("portal.travel.status.cross", Translate));

            long eventId = host.NewEventId();
            // A commit failure caused by persistence keeps that reason; any other failure counts
            // as a failed crossing.
            if (!host.Commit(new PortalCrossing(eventId, rec.Entry, model)))
            {
                EndTravel(host.CommitFailure == PortalFollowReason.Persistence
                    ? PortalTravelReason.Persistence : PortalTravelReason.CrossingFailed);
                return;
            }
            // If the phase cannot be stored, the in-memory record still moves on.
            PortalTravelRecord after = rec.With(PortalTravelPhase.AfterExit, worldNow);
            // When this store fails, the stored phase stays Crossing. This session carries on in
            // AfterExit, and a reload would restore the phase from the transit state.
            if (!StoreTravel(after))
            {
                travel = after;
                CompanionDiagnostics.Record(body, "portal-travel", "after-exit phase not stored; continuing in memory");
            }
            CompanionDiagnostics.Record(body, "portal-travel-crossed", "event=" + eventId.ToString() + "; mode=" + rec.Mode.ToString() + "; exit=" + model.Exit.X.ToString("0") + "/" + model.Exit.Y.ToString("0") + "/" + model.Exit.Z.ToString("0"));
        }

        // The crossing waits until the transit leaves Committed; the transit state
        // is the single witness of how it went.
        private bool CrossingStep(PortalTravelRecord rec, bool drive, bool mine)
        {
            // Only the side that moves the body watches the crossing. The local watch clock starts
            // on the first call.
            if (!mine) return false;
            if (crossingWatchAt < 0f) crossingWatchAt = Time.time;

            // Elapsed time is the larger of the world clock since the crossing began
            // and the local watch clock.
            PortalTransitRecord transit = Record;
            // Example: for a crossing stamped at world second 100, with the world clock now at 101
            // and the watch started 4 s ago, elapsed is 4. A world clock that advances slowly
            // cannot hold elapsed back.
            double elapsed = Math.Max(WorldNow() - rec.CrossingStartedAt, Time.time - crossingWatchAt);
            switch (PortalTravelRules.ResolveCrossing(transit != null ? transit.State : PortalTransitState.None,
                transit != null ? transit.WorldSeconds : 0, rec.CrossingStartedAt, elapsed))
            {
                case PortalCrossingResolution.AfterExit:
                    // The commit already moved the body to the landing spot.
                    crossingWatchAt = -1f;
                    // The AfterExit phase is stamped with the crossing start, not the current
                    // time, so AfterExit compares the transit against the moment the crossing
                    // began.
                    PortalTravelRecord next = rec.With(PortalTravelPhase.AfterExit, rec.CrossingStartedAt);
                    StoreTravel(next);
                    return AfterExit(next, drive);
                case PortalCrossingResolution.Failed:
                    CompanionDiagnostics.Record(body, "portal-travel", "crossing phase unresolved after " + elapsed.ToString("0") + " s");
                    EndTravel(PortalTravelReason.CrossingFailed);
                    return false;
                default:
                    SetTravelStatus(PortalTravelText.Say("portal.travel.status.cross", Translate));
                    if (drive) ai.PortalHold();
                    return drive;
            }
        }

        private bool AfterExit(PortalTravelRecord rec, bool drive)
        {
            // One second of slack is allowed. Example: for a crossing started at 200.0, a transit
            // stamped 199.5 is accepted and one stamped 198.5 is not.
            PortalTransitRecord transit = Record;
            // A transit older than this crossing is not its answer.
            if (transit == null || transit.WorldSeconds < rec.CrossingStartedAt - 1)
            {
                EndTravel(PortalTravelReason.CrossingFailed);
                return false;
            }
            switch (transit.State)
            {
                case PortalTransitState.Committed:
                    SetTravelStatus(PortalTravelText.Say(rec.Mode == PortalTravelMode.Home
                        ? "portal.travel.status.after.home" : "portal.travel.status.after", Translate));
                    if (drive) ai.PortalHold();
                    return drive;
                case PortalTransitState.Arrived:
                    // For Home, the anchor moves to home, the travel token is cleared and the
                    // in-memory journey is dropped, all without EndTravel. No end is reported,
                    // lc_homewalk stays set, and HomeWalkTick, no longer held back, walks the rest
                    // of the way.
                    if (rec.Mode == PortalTravelMode.Home)
                    {
                        // The rest of the way home is an ordinary walk from the exit.
                        ZDO zdo = view.GetZDO();
                        zdo.Set("lc_anchor", Vec(rec.Destination));
                        zdo.Set(TravelTokenKey, 0L);
                        travel = null;
                        travelWalk.Clear();
                        body.SaveState();
                        SetTravelStatus(PortalTravelText.Say("portal.travel.status.after.home", Translate));
                        CompanionDiagnostics.Record(body, "portal-travel",
                            "home leg from the exit started");
                        return false;
                    }
                    EndTravel(PortalTravelReason.None, null, PortalTravelText.Say("portal.travel.done.cross", Translate));
                    return false;
                default:
                    // Refused, Abandoned or any other state after the commit counts as a failed
                    // crossing.
                    EndTravel(PortalTravelReason.CrossingFailed);
                    return false;
            }
        }

        private void EndTravel(PortalTravelReason reason, string item = null, string doneText = null)
        {
            // The token comes from the in-memory record, or else from the ZDO, so an end is still
            // reported when the record failed to load.
            long token = travel != null ? travel.Token : (view != null && view.IsValid()
                ? view.GetZDO().GetLong(TravelTokenKey, 0) : 0);
            travel = null;
            travelWalk.Clear();
            travelExitWait = 0;
            travelAttempts = 0;
            crossingWatchAt = -1f;
            nearStall.Reset();
            CompanionDiagnostics.Record(body, "portal-travel", "ended; reason=" + reason.ToString() + (doneText != null ? "; done" : ""));

            // Silent reasons and empty texts only clear the token; nothing is told.
            if (token == 0 || PortalTravelRules.ReasonIsSilent(reason))
            {
                ClearTravelToken(token);
                return;
            }
            string text = doneText ?? Say(reason, item);
            if (text.Length == 0)
            {
                ClearTravelToken(token);
                return;
            }
            // A blocked route is an observed outcome the companion remembers.
            if (doneText == null && reason != PortalTravelReason.Expired)
                GetComponent<CompanionDialogue>()
                    ?.RecordVerifiedGameEvent("portal-travel:" + token, MemoryGameEvent.RouteBlocked, body.Commander, text);
            // The body may refuse the delivery; FinishOrder then keeps the end for a retry.
            FinishOrder(token, text);
        }

        // An order end that could not be delivered is retried on every tick until it
        // is, for the token it belongs to.
        private long endToken;
        /// <summary>
        /// The text of the pending end whose token is in endToken. LoadTravel will not step a
        /// journey whose token matches that pending end.
        /// </summary>
        private string endText = "";

        /// <summary>
        /// If the body accepts the end, the marker is cleared and a matching pending end is
        /// forgotten. Otherwise this token and text replace any pending end, and TravelTick retries
        /// them every frame.
        /// </summary>
        private void FinishOrder(long token, string text)
        {
            if (body.PortalTravelEnd(token, text))
            {
                ClearTravelToken(token);
                if (endToken == token) { endToken = 0; endText = ""; }
            }
            else
            {
                endToken = token;
                endText = text;
            }
        }

        // Clears the marker only while it still belongs to the journey that ended.
        private void ClearTravelToken(long token)
        {
            // Compares before clearing, so a newer journey's token written in the meantime is left
            // alone.
            if (token == 0 || view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo.GetLong(TravelTokenKey, 0) == token) zdo.Set(TravelTokenKey, 0L);
        }

        /// <summary>
        /// Reason text, with extra values passed on for texts that take them, such as a spoken tag
        /// or a distance.
        /// </summary>
        private string Say(PortalTravelReason reason, string item = null, params object[] extra)
        {
            return PortalTravelText.ForReason(reason, item, Translate, extra);
        }

        // The portal the commander is looking at or standing on, else the stored
        // network portal nearest him. Ray first: a portal stone is small.
        private bool PickPortal(out PortalNode node)
        {
            // Reads the local player's hover target and the main camera. The ray reaches 30 m,
            // hits every layer and ignores triggers. Its hit point becomes the reference even when
            // what it hit is not a portal.
            node = default(PortalNode);
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            TeleportWorld hovered = null;
            Vector3 reference = player.transform.position;
            GameObject hover = player.GetHoverObject();
            if (hover != null) hovered = hover.GetComponentInParent<TeleportWorld>();
            if (hovered == null)
            {
                Camera cam = Camera.main;
                RaycastHit hit;
                if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward,
                                                   out hit, 30f, ~0, QueryTriggerInteraction.Ignore))
                {
                    reference = hit.point;
                    hovered = hit.collider != null ? hit.collider.GetComponentInParent<TeleportWorld>() : null;
                }
            }
            if (hovered != null)
            {
                ZNetView hoveredView = hovered.GetComponent<ZNetView>();
                ZDO zdo = hoveredView != null && hoveredView.IsValid() ? hoveredView.GetZDO() : null;
                // A portal under the player's view is taken directly and remembered together with
                // its partner, even if no scan has seen it yet.
                if (zdo != null)
                {
                    node = Remember(zdo, WorldNow());
                    ZDOID partner = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    ZDO partnerZdo = partner == ZDOID.None || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(partner);
                    if (partnerZdo != null) Remember(partnerZdo, WorldNow());
                    return true;
                }
            }
            // Otherwise the nearest remembered portal within 6 m is taken: first around the ray
            // hit or the player, then around the player, then around the body.
            PortalPoint near = Pt(reference);
            if (network.Nearest(near, PickMeters, out node)) return true;
            Vector3 playerAt = player.transform.position;
            if (network.Nearest(Pt(playerAt), PickMeters, out node)) return true;
            return network.Nearest(Pt(transform.position), PickMeters, out node);
        }

        /// <summary>
        /// Logs the refusal and wraps the reason text as a rejected dialogue result.
        /// </summary>
        private DialogueExecutionResult Refuse(PortalTravelReason reason, string item = null, params object[] extra)
        {
            CompanionDiagnostics.Record(body, "portal-travel-refused", "reason=" + reason.ToString());
            return DialogueExecutionResult.Rejected(Say(reason, item, extra));
        }

        // Validates the order fully before anything changes, then sets Retreat and
        // begins the journey; the accept line is given only for a begun journey.
        internal DialogueExecutionResult BeginOrder(string modeText, string spokenTag)
        {
            // Any text other than home or cross is a Goto order.
            PortalTravelMode mode = modeText == "home" ? PortalTravelMode.Home
                                  : (modeText == "cross" ? PortalTravelMode.Cross
                                                         : PortalTravelMode.Goto);
            // Nothing changes until every check below has passed; the first check that fails gives
            // the answer.
            if (view == null || !view.IsValid() || !view.IsOwner() || !host.Executor)
                return Refuse(PortalTravelReason.NotReady);
            ZDO zdo = view.GetZDO();

            PortalNode entry = default(PortalNode);
            PortalNode exit = default(PortalNode);
            Vector3 destination = Vector3.zero;

            if (mode == PortalTravelMode.Home)
            {
                destination = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
                if (!zdo.GetBool("lc_has_home", false))
                    return DialogueExecutionResult.Rejected(HomeText.Say("home.return.nohome", CompanionLocalization.Text));
                if (!BuildingPlan.FinitePosition(destination.x, destination.y, destination.z))
                    return DialogueExecutionResult.Rejected(HomeText.Say("home.return.invalid", CompanionLocalization.Text));
                // Home is refused when exactly one of the body and the home is in an interior,
                // judged by height.
                if (HomeRules.InInterior(transform.position.y) != HomeRules.InInterior(destination.y))
                    return DialogueExecutionResult.Rejected(HomeText.Say("home.return.interior", CompanionLocalization.Text));

                string planCargo;
                // Home plans with force set. Anything other than a route through a portal is
                // refused, naming the route's item or, failing that, the planned cargo names.
                PortalRoute route = PlanRoute(destination, true, out planCargo);
                if (route.Kind != PortalRouteKind.ViaPortal)
                    return Refuse(PortalTravelText.ReasonOf(route.Reason), route.Item.Length > 0 ? route.Item : planCargo);
                entry = route.Entry;
                exit = route.Exit;
            }
            else
            {
                // The forced scan means both a picked portal and a named portal come from the
                // current network.
                ScanNetwork(true);
                if (spokenTag.Length == 0)
                {
                    if (!PickPortal(out entry)) return Refuse(PortalTravelReason.NoPortalNear);
                }
                else
                {
                    // The commander's word picks the portal: among every portal with
                    // this name, the one nearest to the body.
                    if (network.FindByTag(spokenTag, tagMatches) == 0)
                        return Refuse(PortalTravelReason.TagUnknown, null, spokenTag);
                    // The boolean for Cross changes how PickNearest chooses; that rule belongs to
                    // PortalNetwork.
                    if (!network.PickNearest(tagMatches, Pt(transform.position),
                                             mode == PortalTravelMode.Cross, out entry))
                        return Refuse(PortalTravelReason.TagUnknown, null, spokenTag);
                }
                // The distance is 3D. Example: a portal 61 m away is refused as TooFar, with its
                // tag (or the spoken one) and 60. Portals in interiors count as none near.
                float reach = PortalPoint.Distance(Pt(transform.position), entry.Position);
                if (!entry.Valid || PortalFollowRules.InInterior(entry.Position.Y))
                    return Refuse(PortalTravelReason.NoPortalNear);
                if (reach > 60f)
                    return Refuse(PortalTravelReason.TooFar, null, entry.Tag.Length > 0 ? entry.Tag : (spokenTag ?? ""),
                        Mathf.RoundToInt(60f).ToString(CultureInfo.InvariantCulture));

                if (mode == PortalTravelMode.Cross)
                {
                    // Cross checks the same things the crossing itself would: a confirmed pair,
                    // world and boss blocks, cargo under the entry's allow-all setting, 30 s since
                    // the last transit, and a loaded exit.
                    if (network.TryPartner(in entry, out exit) != PortalPairing.Confirmed)
                        return Refuse(PortalTravelReason.Unpaired);

                    bool worldBlocks, bossBlocks;
                    host.WorldBlocks(PortalKind.World, entry.Position, out worldBlocks, out bossBlocks);
                    if (worldBlocks) return Refuse(PortalTravelReason.WorldBlocked);
                    if (bossBlocks) return Refuse(PortalTravelReason.BossBlocked);

                    string cargo;
                    if (CargoBlocked(AllowsAllItems(entry.Position), out cargo))
                        return Refuse(PortalTravelReason.Cargo, cargo);
                    if (host.SecondsSinceLastTransit < 30f)
                        return Refuse(PortalTravelReason.Interval);
                    if (!host.ExitLoaded(exit.Position))
                        return Refuse(PortalTravelReason.ExitNotLoaded);
                }
            }

            // Accepted: replaces the current order and its queue.
            CompanionOrderQueue.Clear(body);
            // The order token is read after Command, so it is the token of the Retreat order just
            // given.
            if (!body.Command(CompanionMode.Retreat)) return Refuse(PortalTravelReason.NotReady);
            long order = zdo.GetLong("lc_last_command", 0);

            bool begun = BeginTravel(mode, entry, exit, destination);
            // When Home could not begin a journey but home is within 60 m in 3D, the body walks
            // there directly: the anchor is set to home and the home-walk token to this order.
            if (!begun && mode == PortalTravelMode.Home && Vector3.Distance(transform.position, destination) <= 60f)
            {
                // Already in reach: walk home without a portal.
                zdo.Set("lc_anchor", destination);
                zdo.Set("lc_homewalk", order);
                body.SaveState();
                return DialogueExecutionResult.Accepted(HomeText.Say("home.return.ok", CompanionLocalization.Text));
            }
            if (!begun)
            {
                // Nothing may be left half-owned.
                FinishOrder(order, "");
                return Refuse(PortalTravelReason.NotReady);
            }
            // For Home, lc_homewalk carries the same token as the journey, so the walk that takes
            // over after the exit belongs to this order.
            if (mode == PortalTravelMode.Home) zdo.Set("lc_homewalk", order);
            return DialogueExecutionResult.Accepted(PortalTravelText.SayTagged(mode == PortalTravelMode.Home
                ? "portal.travel.accept.home" : (mode == PortalTravelMode.Cross
                    ? "portal.travel.accept.cross" : "portal.travel.accept.goto"), entry.Tag, Translate));
        }

        // True only when both portals name each other as partner.
        internal static bool PairConfirmed(string entryId, string exitId)
        {
            // Scans every portal ZDO by its id. Empty or identical ids never form a pair.
            ZDOMan zdos = ZDOMan.instance;
            if (zdos == null || string.IsNullOrEmpty(entryId) || string.IsNullOrEmpty(exitId) || entryId == exitId) return false;
            List<ZDO> all = zdos.GetPortalList();
            if (all == null) return false;
            ZDO a = null, b = null;
            for (int n = 0; n < all.Count; n++)
            {
                ZDO z = all[n];
                if (z == null) continue;
                string id = z.m_uid.ToString();
                if (id == entryId) a = z; else if (id == exitId) b = z;
            }
            if (a == null || b == null) return false;
            // Both connections must point at each other; a one-way link gives false.
            return a.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == b.m_uid &&
                   b.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == a.m_uid;
        }

        // The gates of one far round trip through the given entry; `cargoNames`
        // names what would have to stay behind.
        internal void TripGates(PortalPoint entry, out bool worldBlocks, out bool bossBlocks,
            out bool cargoOk, out string cargoNames, out float sinceTransit, out bool allowsAll)
        {
            // Gives the raw gates for a round trip. cargoOk is judged as for an ordinary portal,
            // and allowsAll is returned beside it for the caller to weigh.
            host.WorldBlocks(PortalKind.World, entry, out worldBlocks, out bossBlocks);
            allowsAll = AllowsAllItems(entry);
            cargoOk = !CargoBlocked(false, out cargoNames);
            sinceTransit = host.SecondsSinceLastTransit;
        }

        /// <summary>
        /// Crosses at once from the given entry, without a travel record. It needs the owner acting
        /// as executor, no transit under way and at least 30 s since the last one. A result of None
        /// means the commit succeeded, the body stands at the exit and the transit is stored as
        /// Committed.
        /// </summary>
        internal PortalTravelReason TripCross(PortalPoint entry, out string cargoNames)
        {
            cargoNames = "";
            if (view == null || !view.IsValid() || !view.IsOwner() || !host.Executor)
                return PortalTravelReason.NotReady;
            if (host.TransitInProgress) return PortalTravelReason.Busy;
            if (host.SecondsSinceLastTransit < 30f)
                return PortalTravelReason.Interval;

            // The entry being known and its stored partner is enough; walking
            // distance is not judged here.
            PortalResolved resolved = host.ResolvePortal(entry);
            if (!resolved.PortalKnown || resolved.Kind != PortalKind.World)
                return PortalTravelReason.NoPortalNear;
            if (!resolved.ExitKnown)
                return PortalTravelReason.Unpaired;
            bool worldBlocks, bossBlocks;
            host.WorldBlocks(PortalKind.World, entry, out worldBlocks, out bossBlocks);
            if (worldBlocks) return PortalTravelReason.WorldBlocked;
            if (bossBlocks) return PortalTravelReason.BossBlocked;
            if (CargoBlocked(resolved.AllowAllItems, out cargoNames)) return PortalTravelReason.Cargo;
            if (!host.ExitLoaded(resolved.Exit)) return PortalTravelReason.ExitNotLoaded;

            long eventId = host.NewEventId();
            if (!host.Commit(new PortalCrossing(eventId, entry, resolved)))
                return host.CommitFailure == PortalFollowReason.Persistence
                    ? PortalTravelReason.Persistence : PortalTravelReason.CrossingFailed;
            CompanionDiagnostics.Record(body, "portal-trip-crossed", "event=" + eventId.ToString() + "; far loop's way home; exit=" + resolved.Exit.X.ToString("0") + "/" + resolved.Exit.Y.ToString("0") + "/" + resolved.Exit.Z.ToString("0"));
            return PortalTravelReason.None;
        }
        #endregion

        // The game side of the follow director: the body, the commander, the world
        // rules and the crossing itself.
        private sealed class PortalHost : IPortalFollowHost
        {
            /// <summary>
            /// commitFailure holds why the last Commit failed, for Ended and for callers to read.
            /// dungeonRefusal holds the safety text for a refused dungeon crossing until Ended
            /// shows it.
            /// </summary>
            private readonly CompanionPortalFollow owner;
            private PortalFollowReason commitFailure;
            private readonly List<PortalCargoItem> cargo = new List<PortalCargoItem>(32);
            private string dungeonRefusal = "";

            internal PortalHost(CompanionPortalFollow owner)
            {
                this.owner = owner;
            }

            internal PortalFollowReason CommitFailure { get { return commitFailure; } }

            private CompanionHumanoid Body { get { return owner.body; } }

            /// <summary>
            /// The commander is the local player only when that player's id equals the body's
            /// commander. Otherwise, or with no local player, the commander reads as absent.
            /// </summary>
            private Player Commander
            {
                get
                {
                    Player player = Player.m_localPlayer;
                    if (player == null || !owner.view.IsValid() || player.GetPlayerID() != Body.Commander) return null;
                    return player;
                }
            }

            private static PortalPoint P(Vector3 v) { return new PortalPoint(v.x, v.y, v.z); }
            private static Vector3 V(PortalPoint p) { return new Vector3(p.X, p.Y, p.Z); }

            public float Time { get { return UnityEngine.Time.time; } }

            /// <summary>
            /// Requires the owner, a live body with its state loaded, no persistence or survival
            /// failure, no inventory lock, and no peer connections on the network instance.
            /// </summary>
            public bool Executor
            {
                get
                {
                    return owner.view.IsValid() && owner.view.IsOwner() && !Body.IsDead() &&
                           Body.StateReady && !Body.PersistenceError && !Body.Survival.Failed &&
                           !Body.InventoryMutationLocked &&
                           ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0;
                }
            }

            public bool FollowMode
            {
                get { return owner.view.IsValid() && Body.Mode == CompanionMode.Follow; }
            }

            /// <summary>
            /// The token of the current order, or 0 without a valid view.
            /// </summary>
            public long CommandToken
            {
                get
                {
                    if (!owner.view.IsValid()) return 0;
                    return owner.view.GetZDO().GetLong("lc_last_command", 0);
                }
            }

            public bool Danger { get { return owner.ai.PortalDangerNow; } }

            public bool CommanderPresent { get { return Commander != null; } }

            public bool CommanderAlive { get { return Commander != null && !Commander.IsDead(); } }

            /// <summary>
            /// Without a commander the position is NaN on every axis.
            /// </summary>
            public PortalPoint CommanderPosition
            {
                get
                {
                    if (Commander == null) return new PortalPoint(float.NaN, float.NaN, float.NaN);
                    return P(Commander.transform.position);
                }
            }

            public bool CommanderTeleporting { get { return Commander != null && Commander.IsTeleporting(); } }

            public PortalPoint NpcPosition { get { return P(owner.transform.position); } }

            /// <summary>
            /// Walk speed clamped to 1–4 when the stamina rule forbids sprinting, otherwise run
            /// speed clamped to 2–8. Example: a run speed of 10 gives 8.
            /// </summary>
            public float ApproachSpeed
            {
                get
                {
                    if (!RuntimePolicyRules.CanSprint(Body.Stamina, Body.GetMaxStamina(), 5f, true))
                        return Mathf.Clamp(Body.m_speed, 1f, 4f);
                    return Mathf.Clamp(Body.m_runSpeed, 2f, 8f);
                }
            }

            public bool PathBlocked { get { return owner.ai.PortalPathBlocked; } }

            /// <summary>
            /// Both this and SecondsSinceLastTransit read the cached transit record against the
            /// world clock.
            /// </summary>
            public bool TransitInProgress
            {
                get { return PortalTransitRecord.InProgress(owner.Record, WorldNow()); }
            }

            public float SecondsSinceLastTransit
            {
                get { return PortalTransitRecord.SecondsSinceLastTransit(owner.Record, WorldNow()); }
            }

            /// <summary>
            /// Ids come from UTC ticks but never repeat or go backward within this component.
            /// Example: with a last id of 500 and a clock reading of 400 ticks, the next id is 501.
            /// </summary>
            public long NewEventId()
            {
                owner.lastEventId = Math.Max(DateTime.UtcNow.Ticks, owner.lastEventId + 1);
                return owner.lastEventId;
            }

            // The nearest portal stone or dungeon door within 6 m of the departure.
            public PortalResolved ResolvePortal(PortalPoint departure)
            {
                // Searches every loaded portal stone and dungeon door for the nearest one within 6
                // m in 3D. A candidate replaces the current best only when it is strictly nearer,
                // so a door at exactly a stone's distance loses. Stones need a valid network view;
                // doors do not.
                PortalResolved resolved = default(PortalResolved);
                if (!departure.Finite) return resolved;

                TeleportWorld portal = null;
                Teleport door = null;
                float best = 6f;
                Vector3 at = V(departure);
                foreach (TeleportWorld candidate in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                {
                    if (candidate == null) continue;
                    ZNetView candidateView = candidate.GetComponent<ZNetView>();
                    if (candidateView == null || !candidateView.IsValid()) continue;
                    float distance = Vector3.Distance(candidate.transform.position, at);
                    if (distance < best)
                    {
                        portal = candidate;
                        door = null;
                        best = distance;
                    }
                }
                foreach (Teleport candidate in UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
                {
                    if (candidate == null) continue;
                    float distance = Vector3.Distance(candidate.transform.position, at);
                    if (distance < best)
                    {
                        door = candidate;
                        portal = null;
                        best = distance;
                    }
                }

                // A door without a target is known but has no exit. A door's exit is its landing
                // point.
                if (door != null)
                {
                    resolved.PortalKnown = true;
                    resolved.Kind = PortalKind.DungeonDoor;
                    Teleport target = door.m_targetPoint;
                    if (target == null) return resolved;
                    Vector3 landing = target.transform.position + target.transform.forward - target.transform.up;
                    resolved.Exit = P(landing);
                    resolved.ExitYaw = target.transform.rotation.eulerAngles.y;
                    resolved.ExitKnown = resolved.Exit.Finite;
                    return resolved;
                }
                if (portal == null) return resolved;

                // A stone's exit is the position and yaw of its connected partner's ZDO. Without a
                // partner, or without that partner's ZDO, ExitKnown stays false.
                resolved.PortalKnown = true;
                resolved.Kind = PortalKind.World;
                resolved.AllowAllItems = portal.m_allowAllItems;
                resolved.ExitDistance = portal.m_exitDistance;
                ZDOID partner = portal.GetComponent<ZNetView>().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (partner == ZDOID.None || ZDOMan.instance == null) return resolved;
                ZDO exitZdo = ZDOMan.instance.GetZDO(partner);
                if (exitZdo == null) return resolved;
                resolved.Exit = P(exitZdo.GetPosition());
                resolved.ExitYaw = exitZdo.GetRotation().eulerAngles.y;
                resolved.ExitKnown = resolved.Exit.Finite;
                return resolved;
            }

            public void WorldBlocks(PortalKind kind, PortalPoint departure, out bool portalsBlocked, out bool bossBlocked)
            {
                // Both flags stay false without a zone system. A dungeon door is blocked only by
                // the boss rule. World portals are blocked by the no-portals key, and by bosses
                // when the no-boss-portals key is set and either a boss event is running or the
                // active-boss count is above 0.
                portalsBlocked = bossBlocked = false;
                ZoneSystem zones = ZoneSystem.instance;
                if (zones == null) return;
                if (kind == PortalKind.DungeonDoor)
                {
                    Vector3 at = V(departure);
                    bossBlocked = zones.GetGlobalKey(GlobalKeys.NoBossPortals) && Character.InInterior(at) &&
                                  Location.IsInsideActiveBossDungeon(at);
                    return;
                }
                portalsBlocked = zones.GetGlobalKey(GlobalKeys.NoPortals);
                if (zones.GetGlobalKey(GlobalKeys.NoBossPortals))
                {
                    float bosses;
                    bossBlocked = (RandEventSystem.instance != null && RandEventSystem.instance.GetBossEvent() != null) ||
                                  (zones.GetGlobalKey(GlobalKeys.activeBosses, out bosses) && bosses > 0f);
                }
            }

            /// <summary>
            /// Asks the AI whether it has a path to the point.
            /// </summary>
            public bool HavePath(PortalPoint target)
            {
                return owner.ai.PortalHavePath(V(target));
            }

            /// <summary>
            /// True when the exit lies in the active area around the body's current position.
            /// </summary>
            public bool NpcSurvivesJump(PortalPoint exit)
            {
                return ZNetScene.instance != null && ZNetScene.InActiveArea(owner.transform.position, V(exit));
            }

            /// <summary>
            /// Both the zone and its area must be ready at the exit.
            /// </summary>
            public bool ExitLoaded(PortalPoint exit)
            {
                return ZoneSystem.instance != null && ZNetScene.instance != null &&
                       ZoneSystem.instance.IsZoneLoaded(V(exit)) && ZNetScene.instance.IsAreaReady(V(exit));
            }

            /// <summary>
            /// Single-item form of the cargo check. When the body itself is not teleportable, that
            /// also counts as blocked, with no item named.
            /// </summary>
            public bool FindBlockingItem(bool allowAllItems, out string item)
            {
                item = "";
                bool teleportAll = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
                bool notCarried = !Body.IsTeleportable(allowAllItems);
                cargo.Clear();
                foreach (ItemDrop.ItemData carried in Body.GetInventory().GetAllItems())
                {
                    if (carried == null || carried.m_shared == null) continue;
                    cargo.Add(new PortalCargoItem(carried.m_shared.m_name ?? "", carried.m_shared.m_toolTier,
                        carried.m_shared.m_teleportable));
                }
                string name;
                bool found = PortalFollowRules.FindBlockingItem(cargo, allowAllItems, teleportAll, out name);
                if (found) item = Localization.instance != null ? Localization.instance.Localize(name) : name;
                return notCarried || found;
            }

            public bool Walk(float dt, PortalPoint entry)
            {
                return owner.ai.PortalWalk(dt, V(entry));
            }

            public void Hold()
            {
                owner.ai.PortalHold();
            }

            // Saved state is verified before the move; the transit is stored as
            // committed, then the body is placed at the landing.
            public bool Commit(in PortalCrossing crossing)
            {
                // The failure fields are reset first, so Ended sees only this attempt's reasons.
                // The order is: owner and a finite exit, then the dungeon safety rule, then a save
                // whose stored inventory and stamina must match the live body, then the Committed
                // record, and only then the move. A failed step leaves the body where it was.
                commitFailure = PortalFollowReason.None;
                dungeonRefusal = "";
                ZNetView view = owner.view;
                CompanionHumanoid body = Body;
                PortalResolved portal = crossing.Portal;
                if (!view.IsValid() || !view.IsOwner() || !portal.ExitKnown || !portal.Exit.Finite) return false;

                string refusal;
                if (!DungeonSafetyRuntime.AllowCrossing(body, in crossing, out refusal))
                {
                    dungeonRefusal = refusal;
                    commitFailure = PortalFollowReason.CrossingFailed;
                    return false;
                }

                ZDO zdo = view.GetZDO();
                body.SaveState();
                if (!SavedStateMatches(zdo))
                {
                    commitFailure = PortalFollowReason.Persistence;
                    return false;
                }

                // The landing comes from PortalGeometry for this portal, and the body faces the
                // exit's yaw.
                Vector3 landing = V(PortalGeometry.NpcLanding(in portal));
                Quaternion rotation = Quaternion.Euler(0f, portal.ExitYaw, 0f);
                double now = WorldNow();
                var record = new PortalTransitRecord(PortalTransitState.Committed, crossing.Id, body.Commander,
                    PortalFollowReason.None, "",
                    crossing.Departure.X, crossing.Departure.Y, crossing.Departure.Z,
                    portal.Exit.X, portal.Exit.Y, portal.Exit.Z, now, portal.Kind);
                // If the record cannot be stored the body is not moved, so no move happens without
                // a stored Committed record for UpdateArrival to judge.
                if (!owner.Store(record))
                {
                    commitFailure = PortalFollowReason.Persistence;
                    return false;
                }

                // Combat is stopped and the AI held before the jump. The anchor is set to the
                // landing so the body stays there, and the state is saved again at the new place.
                body.StopCombat();
                owner.ai.PortalHold();
                zdo.Set("lc_anchor", landing);
                owner.MoveBody(landing, rotation);
                body.SaveState();
                CompanionDiagnostics.Record(body, "portal-crossing", "event=" + crossing.Id.ToString() +
                    "; from=" + FormatPoint(crossing.Departure) + "; to=" + FormatPoint(P(landing)) +
                    "; kind=" + portal.Kind.ToString() + "; " +
                    (portal.Kind == PortalKind.World ? "cargo teleportable; " : "") +
                    "stored state verified before and after");
                return true;
            }

            /// <summary>
            /// The saved inventory bytes must equal a fresh capture, and the saved stamina (read as
            /// -1 when missing) must be approximately the live value.
            /// </summary>
            private bool SavedStateMatches(ZDO zdo)
            {
                byte[] saved = zdo.GetByteArray("lc_inventory_v1", null);
                return saved != null && Body.StateReady && !Body.PersistenceError &&
                       System.Linq.Enumerable.SequenceEqual(saved, Body.CaptureInventoryBytes()) &&
                       Mathf.Approximately(zdo.GetFloat("lc_stamina", -1f), Body.Stamina);
            }

            private static string FormatPoint(PortalPoint p)
            {
                return p.X.ToString("0", CultureInfo.InvariantCulture) + "/" +
                       p.Y.ToString("0", CultureInfo.InvariantCulture) + "/" +
                       p.Z.ToString("0", CultureInfo.InvariantCulture);
            }

            // A crossing that did not happen is stored as refused (unless another
            // transit is under way), shown, told and remembered.
            public void Ended(in PortalCrossing crossing, PortalFollowVerdict verdict, bool crossed)
            {
                // Nothing happens for a crossing that did take place, or for an invalid view. A
                // generic CrossingFailed verdict is replaced by the commit's own failure reason,
                // which is then cleared.
                CompanionHumanoid body = Body;
                ZNetView view = owner.view;
                if (crossed) return;
                if (!view.IsValid()) return;

                PortalFollowReason reason = verdict.Reason == PortalFollowReason.CrossingFailed && commitFailure != PortalFollowReason.None
                    ? commitFailure : verdict.Reason;
                commitFailure = PortalFollowReason.None;
                string text = PortalFollowText.Describe(reason, verdict.Item, Translate, crossing.Portal.Kind);
                // A dungeon safety text replaces the description only for a crossing failure, and
                // it is cleared either way.
                if (dungeonRefusal.Length > 0)
                {
                    if (reason == PortalFollowReason.CrossingFailed) text = dungeonRefusal;
                    dungeonRefusal = "";
                }
                // A cancelled crossing is only logged: no record, status, message or memory.
                if (verdict.Outcome == PortalFollowOutcome.Cancelled)
                {
                    CompanionDiagnostics.Record(body, "portal-cancelled", "event=" + crossing.Id.ToString() + "; reason=" + reason.ToString());
                    return;
                }

                PortalPoint departure = crossing.Departure;
                // Without a finite exit, the departure is stored as the exit too.
                PortalPoint exit = crossing.Portal.Exit.Finite ? crossing.Portal.Exit : departure;
                // A refusal is not stored over a transit that is still in progress.
                if (view.IsOwner() && !PortalTransitRecord.InProgress(owner.Record, WorldNow()))
                {
                    owner.Store(new PortalTransitRecord(PortalTransitState.Refused, crossing.Id, body.Commander,
                        reason, verdict.Item, departure.X, departure.Y, departure.Z,
                        exit.X, exit.Y, exit.Z, WorldNow(), crossing.Portal.Kind));
                }
                body.Status = text;
                // The commander is told only for reasons PortalFollowRules picks. The event is
                // remembered unless the reason is a new command or not being the executor.
                if (PortalFollowRules.TellsCommander(reason)) body.TellCommander(text);
                CompanionDiagnostics.Record(body, "portal-refused", "event=" + crossing.Id.ToString() + "; reason=" + reason.ToString() +
                    (verdict.Item.Length > 0 ? "; item=" + verdict.Item : ""));
                if (reason != PortalFollowReason.NewCommand && reason != PortalFollowReason.NotExecutor)
                    body.GetComponent<CompanionDialogue>()
                        ?.RecordVerifiedGameEvent("portal:" + crossing.Id.ToString(), MemoryGameEvent.RouteBlocked, body.Commander, text);
            }
        }

        private sealed class RouteProbe : IPortalRouteProbe
        {
            private readonly CompanionPortalFollow owner;

            internal RouteProbe(CompanionPortalFollow owner)
            {
                this.owner = owner;
            }

            public bool PathExists(PortalPoint target)
            {
                // A target within 4 m in 3D counts as reachable without asking the AI for a path.
                return PortalPoint.Distance(Pt(owner.transform.position), target) <= 4f || owner.host.HavePath(target);
            }

            public bool ExitLoaded(PortalPoint exit)
            {
                return owner.host.ExitLoaded(exit);
            }
        }
    }
}
