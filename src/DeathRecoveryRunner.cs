/*
 * Runs one recovery trip for a companion's dropped belongings after its death, ticking on the body
 * that owns the network object. The mission lives as an encoded byte array on the body's ZDO:
 * Refresh re-reads it whenever those bytes change, and SaveMission writes it and reads it back
 * before accepting any phase change. Tick checks ownership, the command nonce, the timeout and the
 * ledger incident, settles any pending ledger credit, then dispatches by phase. Prepare waits for
 * health and stamina, Travel walks (through a dungeon door when needed) and may hold for threats
 * or the killer, Pickup empties the tombstone or loose drops and then kept hunt loot, and Return
 * dresses the body and walks home. Conclude closes the ledger attempt, may mark the grave emptied,
 * clears the mission, reports to the commander, and resets the per-trip state keyed by incident
 * and attempt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion {
    /// <summary>
    /// The runner that performs one corpse run, on the executor's body only.
    /// Pure transitions are in Core; this class owns the Unity and Valheim effects and
    /// writes the ledger and the mission through one verified boundary each.
    /// </summary>
    internal sealed class DeathRecoveryRunner {
        /// <summary>
        /// Tick does work at most once per this interval; calls in between return at once, so every
        /// timer checked inside a tick (1.5 s looks, 3 s grave reads) has this granularity.
        /// </summary>
        private const float TickSeconds = 0.5f;
        /// <summary>
        /// Radius for the visible-threat scan and for the commander-near checks; scaled by 1.5 it
        /// also bounds the killer scan around the grave (30 m).
        /// </summary>
        private const float ThreatScanRange = 20f;
        /// <summary>
        /// Threat and killer holds are considered only when the body is within this flat distance
        /// of the drop site.
        /// </summary>
        private const float ThreatCheckDistance = 45f;
        /// <summary>
        /// After AcknowledgeThreat, threat holds are skipped until Time.time passes this many
        /// seconds.
        /// </summary>
        private const float AckSeconds = 120f;
        /// <summary>
        /// Return ticks spent trying to restore the worn set before the walk home goes on; once
        /// reached, the restore call is told to take its final look.
        /// </summary>
        private const int WornSetTries = 20;
        /// <summary>
        /// Radius and minimum passed to DungeonDoors.Nearest when searching for an inner dungeon
        /// door.
        /// </summary>
        private const float DoorSearchMeters = 48f;
        private const float DoorSearchMinMeters = 6f;
        /// <summary>
        /// Radius and minimum for the outside-door search around an entrance point.
        /// </summary>
        private const float OutsideDoorMeters = 14f;
        private const float OutsideDoorMinMeters = 3f;
        /// <summary>
        /// A candidate inner door is accepted only within this flat distance of the body.
        /// </summary>
        private const float InnerKeepMeters = 64f;

        /// <summary>
        /// Scratch hits for the item-layer overlap queries in FindKeptDrop and FindCandidate;
        /// static, so shared by every runner, and cleared in a finally after each query so no stale
        /// colliders remain. At most 128 hits are seen per query.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[128];
        /// <summary>
        /// Scratch collider buffer handed to DungeonDoors.Nearest by the static door searches.
        /// </summary>
        private static readonly Collider[] doorColliders = new Collider[1024];

        private readonly CompanionDeathWatch watch;
        private readonly CompanionHumanoid body;
        /// <summary>
        /// The last decoded or saved mission; loadedBytes holds the encoded form it came from so
        /// Refresh can skip decoding unchanged bytes.
        /// </summary>
        private DeathMission mission;
        private byte[] loadedBytes;
        private float nextTick;
        /// <summary>
        /// Next time an empty look may be counted; shared by the loose-item scan and the
        /// tombstone's empty looks.
        /// </summary>
        private float nextEmptyScan;
        private float acknowledgedUntil;
        /// <summary>
        /// Set by a threat or killer hold and cleared when the hold ends or is acknowledged;
        /// WaitingForDecision exposes it only while a mission is active.
        /// </summary>
        private bool waitingForDecision;
        /// <summary>
        /// Keeps the visible-threat hold from being told to the commander again on every tick.
        /// </summary>
        private bool announcedHold;
        /// <summary>
        /// Return-phase dressing: equipped is set after the first EquipAvailable, wornSetChecked
        /// once RestoreWornSet settles, wornTries counts the attempts.
        /// </summary>
        private bool equipped;
        private bool wornSetChecked;
        private int wornTries;
        /// <summary>
        /// A loose pickup's units waiting for ledger credit. creditFailures at 100 marks that the
        /// inventory save was not yet acknowledged; below that it counts "rejected" ledger answers.
        /// </summary>
        private int creditUnits;
        private int creditFailures;
        private string creditPrefab = "";
        /// <summary>
        /// The drop currently walked to; when it changes, the stall tracker is reset so one drop's
        /// approach is not judged by another's progress.
        /// </summary>
        private ZDOID lastTarget = ZDOID.None;
        private readonly DeathStallTracker stall = new DeathStallTracker();
        /// <summary>
        /// ZDO ids of drops set aside for the rest of the mission; cleared by ClearMission and by
        /// both start methods, not by ResetTripState.
        /// </summary>
        private readonly HashSet<ZDOID> blocked = new HashSet<ZDOID>();
        /// <summary>
        /// Filled by watch.ScanThreats; only the returned count is used here.
        /// </summary>
        private readonly List<DeathThreat> seen = new List<DeathThreat>(8);
        /// <summary>
        /// Selects the partial-trip message key in LeaveRestInGrave.
        /// </summary>
        private bool automaticTrip;

        /// <summary>
        /// How the last trip ended: empty on full success, "partial" when units stayed in the
        /// grave, otherwise the reason key passed to Conclude.
        /// </summary>
        internal string LastEnd = "";

        /// <summary>
        /// Killer-guard state for the current trip; killerSeenAt starts at negative infinity so the
        /// seconds since the killer was seen are infinite until it is first spotted.
        /// </summary>
        private DeathKiller guardKiller;
        private double killerSeenAt = double.NegativeInfinity;
        private bool killerHoldSaid;
        private bool togetherSaid;

        /// <summary>
        /// Walk to a grave inside a dungeon: the trip tracks the legs and the route supplies the
        /// entrance and door crossings.
        /// </summary>
        private InteriorGraveTrip interiorTrip;
        private IGraveInteriorRoute interiorRoute;

        /// <summary>
        /// Kept hunt loot visited after the grave: the planned stops, the current index, empty
        /// looks at that stop, the count only reported by word, and the units taken per prefab.
        /// </summary>
        private List<KeptLootPlace> keptStops;
        private int keptIndex;
        private int keptEmptyLooks;
        private int keptReported;
        private bool keptMaybeGone;
        private float nextKeptLook;
        private bool keptPhase;
        private readonly SortedDictionary<string, int> keptTaken = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Cached grave lookup (GraveOf) and tombstone credit waiting for an acknowledged inventory
        /// save; leftInGrave turns a successful end into "partial".
        /// </summary>
        private GraveEntry grave;
        private string graveFor = "";
        private float nextGraveRead;
        private float nextGraveWaitNote;
        private SortedDictionary<string, int> pendingGrave;
        private string pendingGraveIncident = "";
        private bool leftInGrave;

        /// <summary>
        /// Door leg of the walk home: the chosen door, how it was found, when to look again, the
        /// settle window after a crossing, refusals counted, and the no-door timer with its trail
        /// of what was tried.
        /// </summary>
        private Teleport legDoor;
        private string legDoorSource = "";
        private float legDoorLookAt;
        private float crossSettleUntil;
        private int crossRefusals;
        private float doorMissSince = -1f;
        private float nextDoorMissNote = -1f;
        private string doorTrail = "";

        // The seam for the interior-grave route. The factory is null when nothing registered
        // one — then an interior grave ends the trip instead of being walked to from here.
        internal static Func<CompanionHumanoid, IGraveInteriorRoute> InteriorRoutes { get; private set; }
        /// <summary>
        /// Replaces any earlier factory; being static, the registration applies to every runner.
        /// </summary>
        internal static void RegisterInteriorRoutes(Func<CompanionHumanoid, IGraveInteriorRoute> factory) {
            InteriorRoutes = factory;
        }

        // The trip the per-trip state belongs to: incident and attempt. Empty before any trip.
        private string tripStateFor = "";

        internal DeathRecoveryRunner(CompanionDeathWatch watch, CompanionHumanoid body) {
            this.watch = watch;
            this.body = body;
        }

        private ZNetView View => body.GetComponent<ZNetView>();

        /// <summary>
        /// Refreshes from the ZDO first, so the answer reflects a mission written or removed since
        /// the last tick.
        /// </summary>
        internal bool Active {
            get {
                Refresh();
                return mission != null && mission.Active;
            }
        }

        internal bool WaitingForDecision => waitingForDecision && Active;

        /// <summary>
        /// Resets per-trip state only when the incident or attempt changes, so repeated ticks keep
        /// killer, interior, door and kept-loot progress; the killer to guard against is taken from
        /// the incident once per trip.
        /// </summary>
        private void EnsureTripState(DeathMission m, DeathIncident incident) {
            string stamp = m.IncidentId + "#" + m.Attempt.ToString(CultureInfo.InvariantCulture);
            if (tripStateFor == stamp) {
                return;
            }
            ResetTripState();
            tripStateFor = stamp;
            guardKiller = CorpseRunRules.KillerOf(incident);
        }

        /// <summary>
        /// Clears only trip-scoped state; mission-scoped fields such as blocked, the credit fields
        /// and the worn-set flags are reset by ClearMission and the start methods.
        /// </summary>
        private void ResetTripState() {
            tripStateFor = "";
            guardKiller = null;
            killerSeenAt = double.NegativeInfinity;
            killerHoldSaid = false;
            togetherSaid = false;
            // Free the remembered route entry — the runner outlives individual trips, and this is
            // the one place every path out of a trip (concluded, handed over, cancelled) passes.
            try { interiorRoute?.Cancel(); } catch (Exception) { }
            interiorTrip = null;
            interiorRoute = null;
            ResetDoorLeg();
            keptStops = null;
            keptIndex = 0;
            keptEmptyLooks = 0;
            keptReported = 0;
            keptMaybeGone = false;
            keptTaken.Clear();
            nextKeptLook = 0f;
            keptPhase = false;
        }

        /// <summary>
        /// Returns true while the trip must hold for the incident's killer. Gathers sighting,
        /// distance to the grave, commander presence and acknowledgement into facts for
        /// CorpseRunRules.Approach, then acts on the decision: Together is said once and goes on,
        /// Wait or Warn anchors the body in place and announces once, anything else releases an
        /// earlier hold.
        /// </summary>
        private bool KillerGuardHolds(DeathIncident incident, Vector3 here, float now, double world) {
            DeathKiller killer = guardKiller;
            if (killer == null) {
                return false;
            }

            Vector3 grave = Site(incident);
            float toGrave;
            bool seen = ScanKiller(killer, grave, out toGrave);
            if (seen) {
                // Only a sighting moves the timestamp, so SecondsSinceKillerSeen grows while the
                // killer stays out of view.
                killerSeenAt = world;
            }
            Player player = Player.m_localPlayer;
            // Counts only the local player when it is this body's living commander within 20 m of
            // the body.
            bool commanderNear = player != null && player.GetPlayerID() == body.Commander && !player.IsDead()
                && Vector3.Distance(player.transform.position, here) <= ThreatScanRange;

            var facts = new KillerApproachFacts {
                Guard = true,
                Boss = killer.Boss,
                KillerSeen = seen,
                KillerToGrave = toGrave,
                SecondsSinceKillerSeen = world - killerSeenAt,
                CommanderNear = commanderNear,
                Acknowledged = now < acknowledgedUntil
            };
            KillerApproach approach = CorpseRunRules.Approach(facts);
            switch (approach) {
                case KillerApproach.Together:
                    // The commander is already there: said once, and the trip goes on.
                    if (!togetherSaid) {
                        togetherSaid = true;
                        body.TellCommander(Say("death.rec.together"));
                    }
                    waitingForDecision = false;
                    killerHoldSaid = false;
                    return false;
                case KillerApproach.Wait:
                case KillerApproach.Warn:
                    // Decided and announced once; never flickers.
                    waitingForDecision = true;
                    body.SetDeathTripAnchor(here);
                    // Falls back to the prefab when the killer had no name; the distance shown is
                    // 0 when it was not seen this tick.
                    string name = killer.Name.Length > 0 ? killer.Name : killer.Prefab;
                    body.Status = killer.Boss
                        ? Say("death.rec.hold.boss", name)
                        : Say("death.rec.hold.killer", name, N(seen ? toGrave : 0f));
                    // The status text is refreshed on every held tick, but the commander message
                    // and diagnostic go out only once per hold.
                    if (!killerHoldSaid) {
                        killerHoldSaid = true;
                        body.TellCommander(body.Status);
                        CompanionDiagnostics.Record(body, "death-recovery",
                            "hold for the killer " + killer.Prefab + "/" + name + "; boss=" + killer.Boss
                                + "; seen=" + seen + "; toGrave=" + N(toGrave));
                    }
                    return true;
                default:
                    // killerHoldSaid marks that a hold was announced, so the release is logged
                    // only after one.
                    if (killerHoldSaid) {
                        // It left the grave: noted once, and the trip goes on.
                        killerHoldSaid = false;
                        waitingForDecision = false;
                        CompanionDiagnostics.Record(body, "death-recovery", "the killer is gone from the grave; going on");
                    }
                    return false;
            }
        }

        // Not the body, not a player: the one that killed this body is a character that is neither.
        // Matching is delegated to the pure rule.
        private bool ScanKiller(DeathKiller killer, Vector3 grave, out float toGrave) {
            toGrave = float.MaxValue;
            bool found = false;
            List<Character> all = Character.GetAllCharacters();
            if (all == null) {
                return false;
            }
            foreach (Character c in all) {
                if (c == null || c == body || c.IsDead() || c.IsPlayer()) {
                    continue;
                }
                float dist = Flat(c.transform.position, grave);
                // Distance filter before the prefab lookup, so only nearby characters are checked
                // against the killer.
                if (dist > ThreatScanRange * 1.5f) {
                    continue;
                }
                string prefab = Utils.GetPrefabName(c.gameObject);
                if (!CorpseRunRules.SameKiller(killer, prefab, CompanionDeathWatch.LocalizedName(c))) {
                    continue;
                }
                found = true;
                if (dist < toGrave) {
                    toGrave = dist;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns true when it took charge of this tick. Handles only drops at interior level:
        /// while the body is not yet in the same interior, it builds an InteriorGraveTrip from the
        /// registered route's entrance and follows its steps.
        /// </summary>
        private bool InteriorTravel(DeathIncident incident, double world) {
            if (!ActiveWorldGeometry.IsInteriorLevel(incident.DropY)) {
                return false;
            }
            Vector3 here = body.transform.position;
            // Once in the grave's interior, the trip object is dropped and the stall tracker
            // reset, so ordinary walking and pickup take over from here.
            if (DeathRecoveryPlanner.SameInterior(here.y, incident.DropY)) {
                if (interiorTrip != null) {
                    interiorTrip = null;
                    stall.Reset();
                }
                return false;
            }
            GraveDoorState? xing = null;
            if (interiorTrip == null) {
                // The entrance the grave is reached by, from the registered route — or none,
                // and the trip then ends rather than walking to coordinates across open ground.
                float rx;
                float ry;
                float rz;
                // A throwing factory counts as no route, and the trip ends with "interior".
                try { interiorRoute = InteriorRoutes?.Invoke(body); } catch (Exception) { interiorRoute = null; }
                if (interiorRoute == null || !interiorRoute.TryEntrance(
                        incident.DropX, incident.DropY, incident.DropZ, out rx, out ry, out rz)) {
                    Conclude(false, "interior");
                    return true;
                }
                // The trip keeps both the entrance and the drop point; its Step decides which leg
                // is current.
                interiorTrip = new InteriorGraveTrip(rx, ry, rz, incident.DropX, incident.DropY, incident.DropZ);
                stall.Reset();
            }
            // The door state is asked before the step, which then sees it.
            if (interiorTrip.Leg == InteriorLeg.Cross) {
                // A throwing crossing is treated as NoDoor rather than stopping the tick.
                try { xing = interiorRoute.Cross(0.5f); } catch (Exception) { xing = GraveDoorState.NoDoor; }
            }
            InteriorStep st = interiorTrip.Step(here.x, here.y, here.z,
                ActiveWorldGeometry.IsInteriorLevel(here.y), world, xing);
            switch (st.Leg) {
                case InteriorLeg.Failed:
                    CompanionDiagnostics.Record(body, "death-recovery", "interior grave: " + st.Reason);
                    Conclude(false, "interior");
                    return true;
                case InteriorLeg.Cross:
                    // While crossing, the body is held where it stands unless the route reports it
                    // is still approaching the door.
                    if (xing != GraveDoorState.Approach) {
                        body.SetDeathTripAnchor(here);
                    }
                    stall.Reset();
                    body.Status = Say("death.rec.plan.interior", N(here.x), N(here.z));
                    return true;
                case InteriorLeg.AtGrave:
                    interiorTrip = null;
                    return false;
            }
            // Any other leg walks toward the step's target and ends the trip as "stalled" when the
            // tracker reports no progress.
            Vector3 target = new Vector3(st.TargetX, st.TargetY, st.TargetZ);
            body.SetDeathTripAnchor(target);
            float remaining = Flat(here, target);
            body.Status = Say("death.rec.status.travel", N(remaining));
            if (stall.Observe(world, remaining)) {
                Conclude(false, "stalled");
            }
            return true;
        }

        // From the open grave: the kept bags are walked to in the planned order, what is
        // still where it was left is taken, and the rest is reported by word.
        private bool KeptLootStep(DeathMission m, DeathIncident incident, float now, double world) {
            if (keptStops == null) {
                keptStops = new List<KeptLootPlace>();
                try {
                    var campaign = body.GetComponent<CompanionCampaign>();
                    List<KeptLootPlace> held;
                    Func<string, bool> resumes;
                    if (campaign != null && campaign.TryPeekKeptLoot(out held, out resumes) && held.Count > 0) {
                        var plan = KeptLootRules.Plan(held, resumes, incident.DropX, incident.DropZ,
                            world - incident.WorldSeconds);
                        keptStops.AddRange(plan.Collect);
                        // Places the plan only reports, for TellOutcome; they are never walked to.
                        keptReported = plan.Report.Count;
                        keptMaybeGone = plan.MaybeDespawned;
                        CompanionDiagnostics.Record(body, "death-recovery",
                            "kept hunt loot: collect " + plan.Collect.Count + ", left to the hunt "
                                + plan.LeftToHunt.Count + ", report " + plan.Report.Count);
                    }
                } catch (Exception e) {
                    CompanionDiagnostics.Record(body, "death-recovery", "kept loot: " + e.GetType().Name);
                }
            }
            if (keptIndex >= keptStops.Count) {
                return false; // every stop done: the trip goes home now
            }
            KeptLootPlace stop = keptStops[keptIndex];
            Vector3 ahead = new Vector3(stop.X, stop.Y, stop.Z);
            float flat = Flat(body.transform.position, ahead);
            // Beyond 3 m flat the body walks on; a stall skips the stop without forgetting it in
            // the campaign.
            if (flat > 3f) {
                body.SetDeathTripAnchor(ahead);
                body.Status = Say("death.rec.status.travel", N(flat));
                if (stall.Observe(world, flat)) {
                    // Never stuck on one bag: it is left for the next hunt.
                    CompanionDiagnostics.Record(body, "death-recovery", "a kept loot place could not be reached; left for the next hunt");
                    NextKeptStop(false);
                }
                return true;
            }
            stall.Reset();
            // Looks at a stop are 1.5 s apart; ticks in between only wait.
            if (now < nextKeptLook) {
                return true;
            }
            nextKeptLook = now + 1.5f;
            ItemDrop drop = FindKeptDrop(stop, incident);
            if (drop == null) {
                // Three empty looks, 1.5 s apart, before the place is forgotten.
                if (++keptEmptyLooks >= 3) {
                    NextKeptStop(true);
                }
                return true;
            }
            // A found drop resets the empty-look count, so three consecutive misses are needed to
            // forget a place.
            keptEmptyLooks = 0;
            string part;
            int took;
            if (TryPickupLoose(drop, out part, out took) && took > 0) {
                // Units add up per prefab: takes of 5 and then 3 of the same prefab give 8.
                keptTaken[part] = (keptTaken.TryGetValue(part, out int old) ? old : 0) + took;
            }
            return true;
        }

        /// <summary>
        /// Moves to the next stop; with forget true the place is also removed from the campaign so
        /// later hunts do not look for it again.
        /// </summary>
        private void NextKeptStop(bool forget) {
            if (keptStops == null || keptIndex >= keptStops.Count) {
                return;
            }
            if (forget) {
                try { body.GetComponent<CompanionCampaign>()?.ForgetKeptLoot(keptStops[keptIndex]); } catch (Exception) { }
            }
            keptIndex++;
            keptEmptyLooks = 0;
            stall.Reset();
        }

        /// <summary>
        /// Searches a 6 m item-layer sphere around the stop and returns the drop nearest to the
        /// body that KeptLootRules.Matches accepts, skipping blocked drops and those without a
        /// valid ZDO or drop prefab.
        /// </summary>
        private ItemDrop FindKeptDrop(KeptLootPlace stop, DeathIncident incident) {
            Vector3 at = new Vector3(stop.X, stop.Y, stop.Z);
            int n = Physics.OverlapSphereNonAlloc(at, 6f, buffer, LayerMask.GetMask("item"));
            ItemDrop best = null;
            float bestD = float.MaxValue;
            try {
                for (int i = 0; i < n; i++) {
                    ItemDrop d = buffer[i] == null ? null : buffer[i].GetComponentInParent<ItemDrop>();
                    if (d == null) {
                        continue;
                    }
                    ZNetView view = d.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || view.GetZDO() == null || blocked.Contains(view.GetZDO().m_uid)) {
                        continue;
                    }
                    ItemDrop.ItemData data = d.m_itemData;
                    if (data == null || data.m_dropPrefab == null) {
                        continue;
                    }
                    float flat = Flat(d.transform.position, at);
                    if (KeptLootRules.Matches(stop, data.m_dropPrefab.name, flat,
                            view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L), incident.DropWorldTicks)
                            && (d.transform.position - body.transform.position).sqrMagnitude < bestD) {
                        best = d;
                        bestD = (d.transform.position - body.transform.position).sqrMagnitude;
                    }
                }
            } finally {
                Array.Clear(buffer, 0, buffer.Length);
            }
            return best;
        }

        // Ownership, load, the capacity proof a pile carries too, whole-stack only, and a
        // save before anything is said.
        private bool TryPickupLoose(ItemDrop drop, out string prefab, out int received) {
            prefab = "";
            received = 0;
            ZNetView view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) {
                return false;
            }
            if (!view.IsOwner()) {
                // Ownership is only requested; the next look, 1.5 s later, tries again.
                drop.RequestOwn();
                return false;
            }
            drop.Load();
            ItemDrop.ItemData data = drop.m_itemData;
            if (!NativePickupCapacity.ValidItem(data) || data.m_shared.m_questItem || !drop.CanPickup(true)) {
                blocked.Add(view.GetZDO().m_uid);
                return false;
            }
            // Weight is the same proof the send-off uses, with the stack as the loose bag carries it.
            float projectedWeight = body.GetInventory().GetTotalWeight() + data.GetWeight(data.m_stack);
            if (!NativePickupCapacity.CanAccept(body.GetInventory(), data, data.m_stack)
                || projectedWeight > body.MaxCarryWeight()) {
                blocked.Add(view.GetZDO().m_uid);
                NextKeptStop(false);
                return false;
            }
            // A clone taken before the pickup, so the pack can be counted against this item's data
            // after the drop object is consumed.
            ItemDrop.ItemData before = data.Clone();
            int expected = before.m_stack;
            prefab = data.m_dropPrefab.name;
            // The stack count, checked before the take.
            int pre = CountStack(before);
            // An unmeasurable pack blocks the drop instead of risking an unproven take.
            if (pre < 0) {
                blocked.Add(view.GetZDO().m_uid);
                return false;
            }
            bool pickupReturned = body.Pickup(drop.gameObject, false, true);
            int post = CountStack(before);
            // CompletePickup judges the take from the pickup's return value, the expected stack
            // and the pack counts before and after, and reports the observed delta in received.
            bool complete = DeathMissionRules.CompletePickup(pickupReturned, expected, pre, post, out received);
            // Saved whether or not the pickup was proven, so the inventory agrees with the world.
            body.SaveState();
            if (!complete) {
                // Never marked done on an unmeasurable pickup, and blocked so the same drop is
                // not re-walked every look.
                if (view.IsValid()) {
                    blocked.Add(view.GetZDO().m_uid);
                }
                CompanionDiagnostics.Record(body, "death-recovery", "kept loot pickup not confirmed whole; observed delta=" + received);
            }
            return true;
        }

        /// <summary>
        /// Tells the commander, in order, the ledger summary for the incident, the kept loot taken,
        /// then how many kept places remain with up to four coordinates and a possible despawn
        /// note. Any exception is recorded and the rest is skipped.
        /// </summary>
        private void TellOutcome(string incidentId) {
            // What the trip brought back, in words, from the ledger entry.
            try {
                if (ZNet.instance == null || !DeathRecorder.TryLoad(Store(), ZNet.instance.GetWorldUID(),
                        body.Commander, out DeathLedger ledger, out _) || ledger == null) {
                    return;
                }
                string outcome = DeathOutcomeReport.Summary(ledger.Find(incidentId),
                    BaseLogisticsNames.DisplayName, CompanionHumanoid.DeathText);
                if (outcome.Length > 0) {
                    body.TellCommander(outcome);
                }
                if (keptTaken.Count > 0) {
                    body.TellCommander(Say("death.loot.took",
                        DeathOutcomeReport.Items(keptTaken, BaseLogisticsNames.DisplayName, CompanionHumanoid.DeathText)));
                }
                if (keptReported > 0 || (keptStops != null && keptIndex < keptStops.Count)) {
                    // Remaining places are the report-only ones plus unvisited stops: 2 reported
                    // and 5 stops with index 3 give 2 + 2 = 4.
                    int left = keptReported + (keptStops != null ? Math.Max(0, keptStops.Count - keptIndex) : 0);
                    body.TellCommander(Say("death.loot.report",
                        left.ToString(CultureInfo.InvariantCulture), KeptPlaces()));
                    if (keptMaybeGone) {
                        body.TellCommander(Say("death.loot.despawn"));
                    }
                }
            } catch (Exception e) {
                CompanionDiagnostics.Record(body, "death-recovery", "outcome report: " + e.GetType().Name);
            }
        }

        // Rounded coordinates of up to four kept places.
        private string KeptPlaces() {
            try {
                CompanionCampaign campaign = body.GetComponent<CompanionCampaign>();
                List<KeptLootPlace> held;
                Func<string, bool> resumes;
                if (campaign == null || !campaign.TryPeekKeptLoot(out held, out resumes)) {
                    return "";
                }
                // Places that resume on a later trip are not listed.
                return string.Join(", ", held.Where(p => !resumes(p.Subject)).Take(4)
                    .Select(p => N(p.X) + "/" + N(p.Z)));
            } catch (Exception) {
                return "";
            }
        }

        /// <summary>
        /// Loads the mission from the body's ZDO. Unchanged bytes are not decoded again; a missing
        /// key clears the mission. Decoding checks the packet against this world, commander and
        /// companion id.
        /// </summary>
        private void Refresh() {
            ZNetView view = View;
            if (view == null || !view.IsValid() || ZNet.instance == null) {
                return;
            }
            byte[] bytes = view.GetZDO().GetByteArray("lc_death_mission_v1", null);
            if (bytes == null) {
                mission = null;
                loadedBytes = null;
                return;
            }
            if (loadedBytes != null && new ReadOnlySpan<byte>(bytes).SequenceEqual(new ReadOnlySpan<byte>(loadedBytes))) {
                return;
            }
            // loadedBytes is set before decoding, so a packet that fails to decode is recorded
            // once and not decoded again until its bytes change.
            loadedBytes = (byte[])bytes.Clone();
            string npcId = view.GetZDO().GetString("lc_id", "");
            DeathMission decoded;
            string error;
            if (DeathMissionCodec.TryDecode(bytes, ZNet.instance.GetWorldUID(), body.Commander, npcId, out decoded, out error)) {
                mission = decoded;
                return;
            }
            mission = null;
            CompanionDiagnostics.Record(body, "death-recovery", "saved trip packet is not valid for this body; ignored");
        }

        /// <summary>
        /// Writes only as owner and accepts the save only if the read-back equals what was written;
        /// on success mission and loadedBytes match, so the next Refresh decodes nothing. Callers
        /// that change the phase return early on false and try again on a later tick.
        /// </summary>
        private bool SaveMission(DeathMission value) {
            ZNetView view = View;
            if (view == null || !view.IsValid() || !view.IsOwner()) {
                return false;
            }
            try {
                byte[] bytes = DeathMissionCodec.Encode(value);
                view.GetZDO().Set("lc_death_mission_v1", bytes);
                byte[] readBack = view.GetZDO().GetByteArray("lc_death_mission_v1", null);
                if (readBack == null || !new ReadOnlySpan<byte>(readBack).SequenceEqual(new ReadOnlySpan<byte>(bytes))) {
                    return false;
                }
                loadedBytes = bytes;
                mission = value;
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Removes the packet from the ZDO when owner and always resets the mission-scoped fields;
        /// trip-scoped state is left to ResetTripState, which Conclude calls afterwards.
        /// </summary>
        private void ClearMission() {
            ZNetView view = View;
            if (view != null && view.IsValid() && view.IsOwner()) {
                // RemoveByteArray takes the hashed key, hence GetStableHashCode of the same name
                // used for Set and GetByteArray.
                view.GetZDO().RemoveByteArray("lc_death_mission_v1".GetStableHashCode());
            }
            mission = null;
            loadedBytes = null;
            waitingForDecision = false;
            announcedHold = false;
            equipped = false;
            wornSetChecked = false;
            wornTries = 0;
            creditUnits = 0;
            creditPrefab = "";
            creditFailures = 0;
            blocked.Clear();
            stall.Reset();
            lastTarget = ZDOID.None;
            pendingGrave = null;
            grave = null;
            graveFor = "";
            leftInGrave = false;
        }

        /// <summary>
        /// A new store for the current world and commander on each call; ZNet.instance must exist.
        /// </summary>
        private ProfileDeathLedgerStore Store() {
            return new ProfileDeathLedgerStore(ZNet.instance.GetWorldUID(), body.Commander);
        }

        /// <summary>
        /// Starts a commanded trip. Order matters: ledger available, command accepted, mission
        /// built, Started attempt added to the still-open incident, packet saved; only after both
        /// writes succeed is local state reset. Plans needing more than half health start in
        /// Prepare (0.6 gives Prepare, 0.5 gives Travel).
        /// </summary>
        internal DialogueExecutionResult Start(Player player, DeathIncident incident, DeathRecoveryPlan plan, string planText) {
            ZDO zdo = View.GetZDO();
            long worldUid = ZNet.instance.GetWorldUID();
            ProfileDeathLedgerStore store = Store();
            if (!store.Available) {
                return DialogueExecutionResult.Rejected(CompanionHumanoid.DeathText("death.ledger_unavailable", Array.Empty<object>()));
            }
            if (!body.CommandForMission(CompanionMode.Guard, MissionKind.DeathRecovery)) {
                return DialogueExecutionResult.Rejected(PluginText.T("death.the_command_was_not_accepted_by_the_game"));
            }
            Vector3 start = body.transform.position;
            var m = new DeathMission {
                IncidentId = incident.Id,
                NpcId = zdo.GetString("lc_id", ""),
                WorldUid = worldUid,
                Commander = body.Commander,
                Phase = plan.MinHealthFraction > 0.5f ? DeathMissionPhase.Prepare : DeathMissionPhase.Travel,
                Strategy = plan.Strategy,
                Attempt = incident.NextAttemptNumber(),
                SideDegrees = plan.SideDegrees,
                CommandNonce = zdo.GetLong("lc_last_command", 0L),
                StartX = start.x,
                StartY = start.y,
                StartZ = start.z,
                HasWaypoint = plan.HasWaypoint,
                WaypointX = plan.WaypointX,
                WaypointZ = plan.WaypointZ,
                MinHealthFraction = plan.MinHealthFraction,
                MinStaminaFraction = plan.MinStaminaFraction,
                StartedWorldSeconds = Math.Max(0d, ZNet.instance.GetTimeSeconds())
            };
            bool recorded = DeathRecorder.Update(store, worldUid, body.Commander, ledger => {
                DeathIncident open = ledger.Find(incident.Id);
                return open != null && open.IsOpen && open.AddAttempt(new DeathRecoveryAttempt {
                    Number = m.Attempt,
                    Strategy = plan.Strategy,
                    SideDegrees = plan.SideDegrees,
                    Outcome = DeathAttemptOutcome.Started,
                    WorldSeconds = m.StartedWorldSeconds
                });
            }, out string error, out _);
            // The diagnostic names which write failed: the ledger error, or "trip packet" when the
            // ledger took the attempt but the ZDO save did not.
            if (!recorded || !SaveMission(m)) {
                CompanionDiagnostics.Record(body, "death-recovery", "start refused: " + (recorded ? "trip packet" : error));
                return DialogueExecutionResult.Rejected(CompanionHumanoid.DeathText("death.rec.status.cancelled",
                    new object[] { CompanionHumanoid.DeathText("death.rec.reason.state", Array.Empty<object>()) }));
            }
            stall.Reset();
            blocked.Clear();
            waitingForDecision = false;
            announcedHold = false;
            equipped = false;
            wornSetChecked = false;
            wornTries = 0;
            creditUnits = 0;
            creditFailures = 0;
            ResetTripState();
            automaticTrip = false;
            // The anchor stays at the start in Prepare or when start and goal lie on different
            // sides of a dungeon door; otherwise it points straight at the goal.
            bool crossesDoor = Character.InInterior(start) != Character.InInterior(Goal(m, incident));
            body.SetDeathTripAnchor(m.Phase == DeathMissionPhase.Prepare || crossesDoor ? start : Goal(m, incident));
            // Only the first 8 characters of the incident id are logged.
            CompanionDiagnostics.Record(body, "death-recovery", "started; incident=" + incident.Id.Substring(0, 8)
                + "; attempt=" + m.Attempt + "; strategy=" + m.Strategy + "; side=" + m.SideDegrees);
            return DialogueExecutionResult.Accepted((planText.Length == 0 ? "" : planText + " ")
                + CompanionHumanoid.DeathText("death.rec.started", new object[] { N(incident.DropX), N(incident.DropZ) }));
        }

        /// <summary>
        /// Opens a 120 s window in which visible threats do not hold the trip, and lets a new hold
        /// be announced afresh.
        /// </summary>
        internal void AcknowledgeThreat() {
            acknowledgedUntil = Time.time + AckSeconds;
            waitingForDecision = false;
            announcedHold = false;
        }

        /// <summary>
        /// Order of checks: rate limit, refresh, active mission, ownership and body readiness (a
        /// plain return keeps the mission), then command nonce, Guard mode and timeout (these end
        /// it). A missing ledger only skips the tick; a missing or closed incident ends the trip
        /// unless the rule lets it continue. Pending credit must settle before any phase runs.
        /// </summary>
        internal void Tick(float now) {
            if (now < nextTick) {
                return;
            }
            nextTick = now + TickSeconds;
            Refresh();
            DeathMission m = mission;
            if (m == null || !m.Active) {
                return;
            }
            ZNetView view = View;
            ZDO zdo = view.GetZDO();
            if (!view.IsOwner() || !body.StateReady || body.PersistenceError || body.Survival.Failed || ZNet.instance == null) {
                return;
            }
            if (zdo.GetLong("lc_last_command", 0L) != m.CommandNonce || body.Mode != CompanionMode.Guard) {
                Conclude(false, "command");
                return;
            }
            double world = ZNet.instance.GetTimeSeconds();
            if (DeathMissionRules.TimedOut(world, m.StartedWorldSeconds)) {
                Conclude(false, "timeout");
                return;
            }
            ProfileDeathLedgerStore store = Store();
            DeathLedger ledger;
            string error;
            if (!store.Available || !DeathRecorder.TryLoad(store, m.WorldUid, m.Commander, out ledger, out error) || ledger == null) {
                return;
            }
            DeathIncident incident = ledger.Find(m.IncidentId);
            // A recovered incident may still continue, as decided from the phase, status,
            // remaining units and units picked on this trip.
            if (incident == null || (!incident.IsOpen && !DeathMissionRules.ContinuesAfterRecovered(
                    m.Phase, incident.Status, incident.RemainingUnits, m.PickedUnits))) {
                Conclude(false, "state");
                return;
            }
            // Uncredited units hold the whole trip until the ledger takes them, so the pack and
            // the ledger never drift apart while walking.
            if (creditUnits > 0 && !TryCredit(m)) {
                return;
            }
            if (pendingGrave != null && !TryCreditGrave(m)) {
                return;
            }
            // Per-trip state is ensured only after every check passed, so an ended trip never
            // re-creates it.
            EnsureTripState(m, incident);
            switch (m.Phase) {
                case DeathMissionPhase.Prepare:
                    TickPrepare(m, incident);
                    return;
                case DeathMissionPhase.Travel:
                    TickTravel(m, incident, now, world);
                    return;
                case DeathMissionPhase.Pickup:
                    TickPickup(m, incident, now, world);
                    return;
                case DeathMissionPhase.Return:
                    TickReturn(m, incident, world);
                    return;
                default:
                    return;
            }
        }

        private static Vector3 Site(DeathIncident incident) {
            return new Vector3(incident.DropX, incident.DropY, incident.DropZ);
        }

        /// <summary>
        /// Returns the waypoint until it is reached, then the drop site. The waypoint takes the
        /// drop's height and, where its zone is loaded and solid ground is found, that ground
        /// height instead.
        /// </summary>
        private static Vector3 Goal(DeathMission m, DeathIncident incident) {
            if (m.HasWaypoint && !m.WaypointReached) {
                Vector3 waypoint = new Vector3(m.WaypointX, incident.DropY, m.WaypointZ);
                float height;
                if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(waypoint)
                    && ZoneSystem.instance.GetSolidHeight(waypoint, out height, 1000)) {
                    waypoint.y = height;
                }
                return waypoint;
            }
            return Site(incident);
        }

        /// <summary>
        /// Horizontal distance, ignoring height: (0,0,0) to (3,10,4) gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Whole-number text for messages; Mathf.Round sends halves to the even neighbour, so 2.5
        /// shows "2" and 3.5 shows "4".
        /// </summary>
        private static string N(float value) {
            return Mathf.Round(value).ToString("0");
        }

        /// <summary>
        /// Holds at the start point until health and stamina reach the plan's fractions, then saves
        /// the Travel phase and turns toward the goal. Status shows the targets as percents: 0.75
        /// shows "75".
        /// </summary>
        private void TickPrepare(DeathMission m, DeathIncident incident) {
            float health = body.GetHealthPercentage();
            float stamina = body.GetStaminaPercentage();
            if (DeathMissionRules.PrepareReady(health, stamina, m.MinHealthFraction, m.MinStaminaFraction)) {
                m.Phase = DeathMissionPhase.Travel;
                if (!SaveMission(m)) {
                    return;
                }
                body.SetDeathTripAnchor(Goal(m, incident));
                stall.Reset();
                return;
            }
            body.SetDeathTripAnchor(new Vector3(m.StartX, m.StartY, m.StartZ));
            body.Status = CompanionHumanoid.DeathText("death.rec.status.prepare",
                new object[] { N(m.MinHealthFraction * 100f), N(m.MinStaminaFraction * 100f) });
        }

        /// <summary>
        /// Order per tick: interior routing, waypoint arrival (within 5 m flat), arrival at the
        /// site, killer guard and visible-threat hold near the grave, then plain walking with stall
        /// detection.
        /// </summary>
        private void TickTravel(DeathMission m, DeathIncident incident, float now, double world) {
            if (InteriorTravel(incident, world)) {
                return;
            }
            Vector3 goal = Goal(m, incident);
            Vector3 here = body.transform.position;
            float remaining = Flat(here, goal);
            bool viaWaypoint = m.HasWaypoint && !m.WaypointReached;
            if (viaWaypoint && remaining <= 5f) {
                m.WaypointReached = true;
                if (!SaveMission(m)) {
                    return;
                }
                stall.Reset();
                body.SetDeathTripAnchor(Goal(m, incident));
                return;
            }
            // Arrival switches to Pickup with the empty-scan count reset, since it also decides
            // whether a successful end reads as "nothing left".
            if (!viaWaypoint && DeathMissionRules.Arrived(remaining)) {
                m.Phase = DeathMissionPhase.Pickup;
                m.EmptyScans = 0;
                if (!SaveMission(m)) {
                    return;
                }
                stall.Reset();
                return;
            }
            bool nearGrave = Flat(here, Site(incident)) <= ThreatCheckDistance;
            if (nearGrave && KillerGuardHolds(incident, here, now, world)) {
                return;
            }
            // Visible threats hold the trip only near the grave, outside an acknowledgement window
            // and while the commander is not within 20 m of the body.
            if (nearGrave && now >= acknowledgedUntil && !CommanderWithBody(here)) {
                int threats = watch.ScanThreats(ThreatScanRange, seen);
                if (threats > 0) {
                    waitingForDecision = true;
                    body.SetDeathTripAnchor(here);
                    body.Status = CompanionHumanoid.DeathText("death.rec.threat_ask", new object[] { threats.ToString() });
                    if (!announcedHold) {
                        announcedHold = true;
                        body.TellCommander(body.Status);
                        CompanionDiagnostics.Record(body, "death-recovery", "hold: visible threats=" + threats);
                    }
                    return;
                }
                waitingForDecision = false;
                announcedHold = false;
            }
            body.SetDeathTripAnchor(goal);
            body.Status = CompanionHumanoid.DeathText("death.rec.status.travel", new object[] { N(remaining) });
            if (stall.Observe(world, remaining)) {
                Conclude(false, "stalled");
            }
        }

        /// <summary>
        /// Status shows units recovered of the incident's total: stacks 10, 5 and 1 with 4
        /// remaining give "12/16".
        /// </summary>
        private void TickPickup(DeathMission m, DeathIncident incident, float now, double world) {
            int total = incident.Items.Sum(i => i.Stack);
            int remaining = incident.RemainingUnits;
            body.Status = CompanionHumanoid.DeathText("death.rec.status.pickup",
                new object[] { (total - remaining).ToString(), total.ToString() });
            // Once kept-loot collection started, or nothing remains in the ledger, every tick goes
            // to FinishPickup.
            if (keptPhase || remaining == 0) {
                FinishPickup(m, incident, now, world);
                return;
            }
            if (InteriorTravel(incident, world)) {
                return;
            }
            if (!body.DeathTripSafeToAct()) {
                return;
            }
            // The tombstone is handled first; loose drops are searched only when the incident has
            // no grave entry.
            if (TryGraveStep(m, incident, now, world)) {
                return;
            }
            ItemDrop candidate = FindCandidate(incident);
            // Three empty scans 1.5 s apart end the pickup; each count is saved so a reload keeps
            // it.
            if (candidate == null) {
                if (now < nextEmptyScan) {
                    return;
                }
                nextEmptyScan = now + 1.5f;
                m.EmptyScans++;
                SaveMission(m);
                if (m.EmptyScans >= 3) {
                    FinishPickup(m, incident, now, world);
                }
                return;
            }
            if (m.EmptyScans != 0) {
                m.EmptyScans = 0;
                SaveMission(m);
            }
            float distance = Vector3.Distance(body.transform.position, candidate.transform.position);
            // Beyond 2 m the body walks to the drop; a stall blocks that drop and moves the search
            // on to another.
            if (distance > 2f) {
                ZDOID target = candidate.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
                if (target != lastTarget) {
                    lastTarget = target;
                    stall.Reset();
                }
                body.SetDeathTripAnchor(candidate.transform.position);
                if (stall.Observe(world, distance)) {
                    if (target != ZDOID.None) {
                        blocked.Add(target);
                    }
                    stall.Reset();
                    lastTarget = ZDOID.None;
                    CompanionDiagnostics.Record(body, "death-recovery", "a lying item could not be reached; set aside");
                }
                return;
            }
            stall.Reset();
            lastTarget = ZDOID.None;
            TryPickup(m, incident, candidate);
        }

        /// <summary>
        /// Routes into kept-loot collection while the body is safe; when unsafe it waits as long as
        /// stops remain. With no stops left it leaves kept mode and moves to Return.
        /// </summary>
        private void FinishPickup(DeathMission m, DeathIncident incident, float now, double world) {
            keptPhase = true;
            bool safe = body.DeathTripSafeToAct();
            if (safe && KeptLootStep(m, incident, now, world)) {
                return;
            }
            if (!safe && keptStops != null && keptIndex < keptStops.Count) {
                return;
            }
            keptPhase = false;
            Advance(m);
        }

        private bool CommanderWithBody(Vector3 here) {
            Player player = Player.m_localPlayer;
            return player != null && player.GetPlayerID() == body.Commander && !player.IsDead()
                && Vector3.Distance(player.transform.position, here) <= ThreatScanRange;
        }

        /// <summary>
        /// Moves to Return; a failed save is tried again by later SaveMission calls.
        /// </summary>
        private void Advance(DeathMission m) {
            m.Phase = DeathMissionPhase.Return;
            stall.Reset();
            SaveMission(m);
        }

        /// <summary>
        /// Order per tick: door leg if home is on the other side of a dungeon door, equip once
        /// safe, try to restore the worn set for up to 20 ticks (at least about 10 s), then walk
        /// home. Arrival within 3 m flat, or a stall, ends the trip as a success.
        /// </summary>
        private void TickReturn(DeathMission m, DeathIncident incident, double world) {
            Vector3 home = new Vector3(m.StartX, m.StartY, m.StartZ);
            if (DoorLeg(incident, home, Time.time, world)) {
                return;
            }
            float distance = Flat(body.transform.position, home);
            body.SetDeathTripAnchor(home);
            int total = incident.Items.Sum(i => i.Stack);
            body.Status = CompanionHumanoid.DeathText("death.rec.status.return",
                new object[] { (total - incident.RemainingUnits).ToString(), total.ToString() });
            if (!equipped && body.DeathTripSafeToAct()) {
                equipped = true;
                body.EquipAvailable();
            }
            if (equipped && !wornSetChecked) {
                wornTries++;
                RestoreWornSet(incident, false);
            }
            bool stillDressing = equipped && !wornSetChecked && wornTries < WornSetTries;
            if (stillDressing) {
                return;
            }
            if (distance <= 3f || stall.Observe(world, distance)) {
                // A last forced restore runs before concluding when the worn set never settled.
                if (!wornSetChecked) {
                    RestoreWornSet(incident, true);
                }
                Conclude(true, "");
            }
        }

        /// <summary>
        /// The body's RestoreWornSet returns false while the set cannot yet be settled; with
        /// lastLook or the tries used up it is told to finish. Broken pieces are named to the
        /// commander once; an exception also counts as settled so Return is never held by it.
        /// </summary>
        private void RestoreWornSet(DeathIncident incident, bool lastLook = false) {
            try {
                string[] broken;
                if (!body.RestoreWornSet(incident, out broken, lastLook || wornTries >= WornSetTries)) {
                    return;
                }
                wornSetChecked = true;
                if (broken.Length == 0) {
                    return;
                }
                string names = string.Join(", ", broken);
                body.TellCommander(CompanionHumanoid.DeathText("death.gear.broken", new object[] { names }));
                CompanionDiagnostics.Record(body, "death-recovery", "worn at death and not wearable: " + names);
            } catch (Exception e) {
                wornSetChecked = true;
                CompanionDiagnostics.Record(body, "death-recovery", "worn set: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Searches a 14 m item-layer sphere around the drop site and returns the unblocked drop
        /// nearest to the body that DeathItemMatcher accepts by prefab, stack, spawn time and
        /// distance from the site.
        /// </summary>
        private ItemDrop FindCandidate(DeathIncident incident) {
            Vector3 site = Site(incident);
            int n = Physics.OverlapSphereNonAlloc(site, 14f, buffer, LayerMask.GetMask("item"));
            ItemDrop best = null;
            float bestD = float.MaxValue;
            var visited = new HashSet<int>();
            try {
                for (int i = 0; i < n; i++) {
                    ItemDrop d = buffer[i] == null ? null : buffer[i].GetComponentInParent<ItemDrop>();
                    // One drop can own several colliders; the instance-id set makes each drop
                    // count once.
                    if (d == null || !visited.Add(d.GetInstanceID())) {
                        continue;
                    }
                    ZNetView view = d.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || view.GetZDO() == null || blocked.Contains(view.GetZDO().m_uid)) {
                        continue;
                    }
                    ItemDrop.ItemData data = d.m_itemData;
                    if (data == null || data.m_dropPrefab == null) {
                        continue;
                    }
                    long spawnTime = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
                    DeathItem matched;
                    if (!DeathItemMatcher.Matches(incident, data.m_dropPrefab.name, data.m_stack, spawnTime,
                            Vector3.Distance(d.transform.position, site), out matched)) {
                        continue;
                    }
                    float sqr = (d.transform.position - body.transform.position).sqrMagnitude;
                    if (sqr < bestD) {
                        best = d;
                        bestD = sqr;
                    }
                }
            } finally {
                Array.Clear(buffer, 0, buffer.Length);
            }
            return best;
        }

        // The number of units in the pack that stack with the source, or -1 when that cannot be measured.
        private int CountStack(ItemDrop.ItemData source) {
            // Counted as long and checked against int.MaxValue so large stacks cannot overflow.
            // More than 32 pack items, or any invalid item, makes the count unmeasurable.
            long count = 0L;
            List<ItemDrop.ItemData> items = body.GetInventory().GetAllItems();
            if (items.Count > 32) {
                return -1;
            }
            foreach (ItemDrop.ItemData item in items) {
                if (!NativePickupCapacity.ValidItem(item)) {
                    return -1;
                }
                if (NativePickupCapacity.NativeStackMatches(item, source) && item.m_dropPrefab.name == source.m_dropPrefab.name) {
                    count += item.m_stack;
                }
            }
            if (count > int.MaxValue) {
                return -1;
            }
            return (int)count;
        }

        /// <summary>
        /// Takes one loose drop belonging to the incident: ownership, load, revalidation, capacity,
        /// a measured pickup, an acknowledged inventory save, then ledger credit. Refused drops are
        /// blocked; CanPickup false is only retried on a later tick.
        /// </summary>
        private void TryPickup(DeathMission m, DeathIncident incident, ItemDrop drop) {
            ZNetView view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) {
                return;
            }
            if (!view.IsOwner()) {
                drop.RequestOwn();
                body.Status = PluginText.T("ai.waiting_for_the_stock_permission_to_pick_up_this");
                return;
            }
            drop.Load();
            ItemDrop.ItemData data = drop.m_itemData;
            if (!NativePickupCapacity.ValidItem(data) || data.m_shared.m_questItem) {
                blocked.Add(view.GetZDO().m_uid);
                return;
            }
            if (!drop.CanPickup(true)) {
                return;
            }
            string prefab = data.m_dropPrefab.name;
            long spawnTime = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
            Vector3 site = Site(incident);
            DeathItem matched;
            // The match is checked again after Load, on the loaded stack.
            if (!DeathItemMatcher.Matches(incident, prefab, data.m_stack, spawnTime,
                    Vector3.Distance(drop.transform.position, site), out matched)) {
                blocked.Add(view.GetZDO().m_uid);
                return;
            }
            // Units still outstanding for this prefab across the incident's items, so a stack
            // larger than what is owed can be refused.
            int outstanding = incident.Items.Where(i => i.Prefab == prefab).Sum(i => i.Remaining);
            float projectedWeight = body.GetInventory().GetTotalWeight() + data.GetWeight(data.m_stack);
            // A refused stack is blocked and reported as a capacity problem, but the trip goes on
            // with other drops.
            if (!DeathMissionRules.CanTakeStack(data.m_stack, outstanding,
                    NativePickupCapacity.CanAccept(body.GetInventory(), data, data.m_stack), projectedWeight)) {
                blocked.Add(view.GetZDO().m_uid);
                body.Status = CompanionHumanoid.DeathText("death.rec.status.cancelled",
                    new object[] { CompanionHumanoid.DeathText("death.rec.reason.capacity", Array.Empty<object>()) });
                body.TellCommander(body.Status);
                return;
            }
            ItemDrop.ItemData before = data.Clone();
            int expected = before.m_stack;
            int pre = CountStack(before);
            if (pre < 0) {
                blocked.Add(view.GetZDO().m_uid);
                return;
            }
            bool pickupReturned = body.Pickup(drop.gameObject, false, true);
            int post = CountStack(before);
            int received;
            if (!DeathMissionRules.CompletePickup(pickupReturned, expected, pre, post, out received)) {
                // When the pickup returned false yet some units arrived and the drop still shows
                // exactly the rest, the drop is set to that rest: expected 20, received 12, drop
                // showing 8 gives SetStack(8).
                if (!pickupReturned && received > 0 && received < expected && drop != null && view.IsValid()
                    && view.IsOwner() && drop.m_itemData.m_stack == expected - received) {
                    drop.SetStack(expected - received);
                }
                body.SaveState();
                if (view.IsValid()) {
                    blocked.Add(view.GetZDO().m_uid);
                }
                CompanionDiagnostics.Record(body, "death-recovery", "pickup not confirmed whole; observed delta=" + received);
                return;
            }
            body.SaveState();
            // The stored inventory bytes must equal a fresh capture before any ledger credit.
            if (!EconomyRules.Same(View.GetZDO().GetByteArray("lc_inventory_v1", null), body.CaptureInventoryBytes())) {
                body.Status = PluginText.T("death.the_item_is_actually_picked_up_but_saving_my");
                CompanionDiagnostics.Record(body, "death-recovery", "inventory save not acknowledged after pickup; trip paused");
                creditPrefab = prefab;
                creditUnits = received;
                // 100 marks an unacknowledged save: TryCredit saves again and checks before it
                // touches the ledger.
                creditFailures = 100;
                return;
            }
            creditPrefab = prefab;
            creditUnits = received;
            creditFailures = 0;
            TryCredit(m);
        }

        /// <summary>
        /// Returns true when nothing is pending or the credit is settled; false holds Tick. Five
        /// "rejected" ledger answers drop the credit and leave the units in the pack; other
        /// failures retry without counting.
        /// </summary>
        private bool TryCredit(DeathMission m) {
            if (creditUnits <= 0) {
                return true;
            }
            if (creditFailures >= 100) {
                // The inventory save must be acknowledged before the ledger is credited.
                body.SaveState();
                if (!EconomyRules.Same(View.GetZDO().GetByteArray("lc_inventory_v1", null), body.CaptureInventoryBytes())) {
                    return false;
                }
                creditFailures = 0;
            }
            int applied = 0;
            string prefab = creditPrefab;
            string incidentId = m.IncidentId;
            int units = creditUnits;
            if (!DeathRecorder.Update(Store(), m.WorldUid, m.Commander, ledger => {
                    applied = ledger.NoteRecovered(incidentId, prefab, units);
                    return applied > 0;
                }, out string reason, out _)) {
                if (reason == "rejected" && ++creditFailures >= 5) {
                    CompanionDiagnostics.Record(body, "death-recovery", "ledger had nothing outstanding for " + prefab
                        + "; credit dropped, item stays in the pack");
                    creditUnits = 0;
                    creditPrefab = "";
                }
                // Returns true only when the credit was just dropped.
                return creditUnits == 0;
            }
            m.PickedUnits += applied;
            creditUnits = 0;
            creditPrefab = "";
            creditFailures = 0;
            SaveMission(m);
            CompanionDiagnostics.Record(body, "death-recovery", "credited " + applied + " x " + prefab + " to incident " + incidentId.Substring(0, 8));
            try {
                // The event id includes the running PickedUnits, so each credit on the same
                // attempt gets its own id.
                body.GetComponent<CompanionDialogue>()?.EnsureVerifiedGameEvent(
                    "deathrec-" + incidentId.Substring(0, 16) + "-" + m.Attempt + "-" + m.PickedUnits,
                    MemoryGameEvent.WorkCompleted, body.Commander,
                    PluginText.F("death.returned_my_own_items_from_the_place_of_death_x", new object[] { prefab, applied }));
            } catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Ends an active mission with the given reason; does nothing otherwise.
        /// </summary>
        internal void Abandon(string reasonKey) {
            if (mission != null && mission.Active) {
                Conclude(false, reasonKey);
            }
        }

        /// <summary>
        /// Closes the ledger attempt as Completed or Aborted, marks items gone after three empty
        /// scans on success, marks the grave emptied when nothing remains, clears the mission, then
        /// sets status, anchor and messages.
        /// </summary>
        private void Conclude(bool success, string reasonKey) {
            DeathMission m = mission;
            if (m == null) {
                return;
            }
            LastEnd = success ? (leftInGrave ? "partial" : "") : reasonKey;
            // "Gone" means the trip succeeded but its last looks found nothing three times.
            bool gone = success && m.EmptyScans >= 3;
            int remaining = -1;
            int total = 0;
            if (ZNet.instance != null) {
                string incidentId = m.IncidentId;
                int attemptNumber = m.Attempt;
                DeathRecorder.Update(Store(), m.WorldUid, m.Commander, ledger => {
                    DeathIncident found = ledger.Find(incidentId);
                    if (found == null) {
                        return false;
                    }
                    foreach (DeathRecoveryAttempt attempt in found.Attempts) {
                        if (attempt.Number == attemptNumber && attempt.Outcome == DeathAttemptOutcome.Started) {
                            attempt.Outcome = success ? DeathAttemptOutcome.Completed : DeathAttemptOutcome.Aborted;
                        }
                    }
                    if (gone && found.RemainingUnits > 0) {
                        found.Status = DeathIncidentStatus.ItemsGone;
                    }
                    // remaining stays -1 when ZNet is missing or the incident is not found; the
                    // success text then counts as if nothing remained.
                    remaining = found.RemainingUnits;
                    total = found.Items.Sum(i => i.Stack);
                    return true;
                }, out _, out _);
                // Every unit came back: the grave is emptied (its tombstone goes once it is empty).
                if (success && remaining == 0) {
                    AfterlifeKeeper.Update(ProfileBlobStore.Afterlife(m.WorldUid, m.Commander), m.WorldUid, m.Commander, book => {
                        GraveEntry entry = book.FindGrave(incidentId);
                        if (entry == null) {
                            return false;
                        }
                        entry.State = GraveState.Emptied;
                        return true;
                    }, out _);
                }
            }
            // Home is read before ClearMission drops the mission.
            Vector3 home = new Vector3(m.StartX, m.StartY, m.StartZ);
            ClearMission();
            string text;
            if (success) {
                int picked = total - Math.Max(0, remaining);
                text = gone
                    ? CompanionHumanoid.DeathText("death.rec.status.nothing", new object[] { picked.ToString(), total.ToString() })
                    : CompanionHumanoid.DeathText("death.rec.status.done", new object[] { picked.ToString(), total.ToString() });
            } else {
                string reason = reasonKey == "" ? "state" : reasonKey;
                text = CompanionHumanoid.DeathText("death.rec.status.cancelled",
                    new object[] { CompanionHumanoid.DeathText("death.rec.reason." + reason, Array.Empty<object>()) });
                // A trip ended by a new command keeps the new command's anchor and says nothing,
                // as the commander just gave an order.
                if (reason != "command") {
                    body.SetDeathTripAnchor(home);
                }
            }
            body.Status = text;
            if (reasonKey != "command") {
                body.TellCommander(text);
                TellOutcome(m.IncidentId);
            }
            CompanionDiagnostics.Record(body, "death-recovery", (success ? "finished" : "ended: " + reasonKey) + "; remaining=" + remaining);
            // ResetTripState runs after TellOutcome, which still reads keptTaken, keptStops and
            // keptIndex.
            ResetTripState();
            automaticTrip = false;
        }

        /// <summary>
        /// Reads the grave at most every 3 s per incident; a null result is cached too.
        /// </summary>
        private GraveEntry GraveOf(DeathIncident incident) {
            if (graveFor == incident.Id && Time.time < nextGraveRead) {
                return grave;
            }
            graveFor = incident.Id;
            nextGraveRead = Time.time + 3f;
            grave = CompanionHumanoid.FindGrave(incident.WorldUid, body.Commander, incident.Id);
            return grave;
        }

        private static string Say(string key, params object[] args) {
            return CompanionHumanoid.DeathText(key, args);
        }

        /// <summary>
        /// Returns false only when the incident has no grave entry, so loose-item search runs.
        /// Otherwise it waits for an unloaded tombstone, counts empty looks (three move to Return),
        /// walks to within 2.4 m, then takes.
        /// </summary>
        private bool TryGraveStep(DeathMission m, DeathIncident incident, float now, double world) {
            GraveEntry entry = GraveOf(incident);
            if (entry == null) {
                return false;
            }
            Container container;
            ZNetView tombView;
            GameObject tomb = FindTombstone(entry, out container, out tombView);
            Inventory graveInventory = container != null ? container.GetInventory() : null;
            bool loaded = tomb != null && container != null && tombView != null && graveInventory != null;
            // Look is decided from whether the tombstone is loaded, whether an unloaded one is
            // still registered, and how many items it holds.
            GraveRules.GraveLook look = GraveRules.Look(loaded, !loaded && CompanionHumanoid.TombstoneRegistered(entry),
                graveInventory != null ? graveInventory.NrOfItems() : 0);
            if (look == GraveRules.GraveLook.WaitForObject) {
                if (Time.time >= nextGraveWaitNote) {
                    // The wait note is recorded at most every 20 s; waiting never counts as an
                    // empty look.
                    nextGraveWaitNote = Time.time + 20f;
                    CompanionDiagnostics.Record(body, "death-recovery", "the tombstone exists but its object is not loaded yet; waiting, not counted as empty");
                }
                return true;
            }
            if (look == GraveRules.GraveLook.Empty) {
                if (now < nextEmptyScan) {
                    return true;
                }
                nextEmptyScan = now + 1.5f;
                m.EmptyScans++;
                if (m.EmptyScans >= 3) {
                    Advance(m);
                    return true;
                }
                SaveMission(m);
                return true;
            }
            if (m.EmptyScans != 0) {
                m.EmptyScans = 0;
                SaveMission(m);
            }
            Vector3 at = tomb.transform.position;
            float distance = Vector3.Distance(body.transform.position, at);
            if (distance > 2.4f) {
                body.SetDeathTripAnchor(at);
                if (stall.Observe(world, distance)) {
                    Conclude(false, "stalled");
                }
                return true;
            }
            stall.Reset();
            TryTake(m, incident, entry, container, tombView, graveInventory);
            return true;
        }

        /// <summary>
        /// Finds the tombstone by the ZDOID stored in the grave entry; it must carry a TombStone, a
        /// Container and a valid ZNetView, or null is returned with both outs possibly unset.
        /// </summary>
        private static GameObject FindTombstone(GraveEntry entry, out Container container, out ZNetView view) {
            container = null;
            view = null;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) {
                return null;
            }
            GameObject tomb = scene.FindInstance(new ZDOID(entry.ZdoUser, entry.ZdoId));
            if (tomb == null || tomb.GetComponent<TombStone>() == null) {
                return null;
            }
            container = tomb.GetComponent<Container>();
            view = tomb.GetComponent<ZNetView>();
            if (container == null || view == null || !view.IsValid()) {
                return null;
            }
            return tomb;
        }

        /// <summary>
        /// Takes from the tombstone once the gate allows: claims its ownership first, plans what
        /// fits, moves whole or per stack, compares tallies before and after, saves, and queues
        /// ledger credit. A gate refusal, nothing movable on a first take, or an unconserved move
        /// ends the trip.
        /// </summary>
        private void TryTake(DeathMission m, DeathIncident incident, GraveEntry entry, Container container, ZNetView tombView, Inventory graveInventory) {
            ZDO tombZdo = tombView.GetZDO();
            ZNetView view = View;
            // Gate inputs: no peer connections, this view owned, tombstone owned and whether it
            // has any owner, container in use, and the tombstone's owner id against the id derived
            // from the commander.
            GraveRules.GraveGate gate = GraveRules.TakeGate(
                ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0,
                view != null && view.IsValid() && view.IsOwner(),
                tombView.IsOwner(),
                tombZdo.HasOwner(),
                container.IsInUse(),
                tombZdo.GetLong(ZDOVars.s_owner, 0L),
                BedClaimRules.NpcOwnerId(body.Commander));
            if (gate == GraveRules.GraveGate.Refuse) {
                CompanionDiagnostics.Record(body, "death-recovery", "the tombstone is refused (single-player world, own body and the companion's own tombstone are required)");
                body.Status = Say("death.rec.status.cancelled", Say("death.rec.reason.grave"));
                body.TellCommander(body.Status);
                Conclude(false, "grave");
                return;
            }
            if (gate == GraveRules.GraveGate.Wait) {
                body.Status = Say("death.rec.status.cancelled", Say("death.rec.reason.grave"));
                return;
            }
            // Ownership is claimed here and the take happens on a later tick once it is held.
            if (!tombView.IsOwner()) {
                tombView.ClaimOwnership();
                int all = incident.Items.Sum(i => i.Stack);
                body.Status = Say("death.rec.status.take", (all - incident.RemainingUnits).ToString(), all.ToString());
                return;
            }
            Inventory pack = body.GetInventory();
            if (pack == null) {
                body.Status = Say("death.rec.status.cancelled", Say("death.rec.reason.capacity"));
                body.TellCommander(body.Status);
                Conclude(false, "capacity");
                return;
            }
            // A copy of the grave's items, so moving stacks does not disturb the list the plan's
            // indices refer to.
            var items = new List<ItemDrop.ItemData>(graveInventory.GetAllItems());
            var stacks = new List<GraveRules.GraveStack>(items.Count);
            foreach (ItemDrop.ItemData item in items) {
                ItemDrop.ItemData.SharedData shared = item != null ? item.m_shared : null;
                bool known = item != null && shared != null;
                stacks.Add(new GraveRules.GraveStack {
                    Class = known ? GraveRules.ClassOf((int)shared.m_itemType) : GraveRules.GraveItemClass.Other,
                    Weight = known ? item.GetWeight(-1) : float.NaN
                });
            }
            GraveRules.GraveTakePlan plan = GraveRules.PlanTake(stacks, pack.GetTotalWeight(), body.MaxCarryWeight());
            if (plan.Take.Count == 0) {
                // When nothing more fits after units were already credited on this trip, the rest
                // stays in the grave and the trip heads home as partial.
                if (m.PickedUnits > 0) {
                    LeaveRestInGrave(m, graveInventory);
                    return;
                }
                body.Status = Say("death.rec.status.cancelled", Say("death.rec.reason.capacity"));
                body.TellCommander(body.Status);
                Conclude(false, "capacity");
                return;
            }
            ItemTally graveBefore = CompanionHumanoid.TallyOf(graveInventory);
            ItemTally packBefore = CompanionHumanoid.TallyOf(pack);
            int total = incident.Items.Sum(i => i.Stack);
            body.Status = Say("death.rec.status.take", (total - incident.RemainingUnits).ToString(), total.ToString());
            if (plan.Whole) {
                pack.MoveAll(graveInventory);
            } else {
                foreach (int index in plan.Take) {
                    MoveStack(pack, graveInventory, items[index]);
                }
            }
            GraveTakeOutcome outcome = GraveRules.Take(graveBefore, CompanionHumanoid.TallyOf(graveInventory),
                packBefore, CompanionHumanoid.TallyOf(pack));
            body.SaveState();
            bool saved = EconomyRules.Same(View.GetZDO().GetByteArray("lc_inventory_v1", null), body.CaptureInventoryBytes());
            if (!outcome.Conserved) {
                CompanionDiagnostics.Record(body, "death-recovery", "tombstone take not conserved: " + outcome.Reason);
            }
            // Credit is queued before the save check, so an unacknowledged save keeps it pending
            // for Tick's TryCreditGrave.
            if (outcome.CreditedUnits > 0) {
                pendingGrave = new SortedDictionary<string, int>(outcome.Credit, StringComparer.Ordinal);
                pendingGraveIncident = incident.Id;
                if (!saved) {
                    body.Status = PluginText.T("death.the_items_were_actually_taken_from_the_grave_but");
                    CompanionDiagnostics.Record(body, "death-recovery", "inventory save not acknowledged after the take; credit waits");
                    return;
                }
                TryCreditGrave(m);
            } else if (graveBefore.Total > 0) {
                body.Status = Say("death.rec.status.cancelled", Say("death.rec.reason.capacity"));
                body.TellCommander(body.Status);
                Conclude(false, "capacity");
                return;
            }
            if (!outcome.Conserved) {
                Conclude(false, "state");
                return;
            }
            CompanionDiagnostics.Record(body, "death-recovery", "took " + outcome.CreditedUnits + " units from the tombstone of incident " + incident.Id.Substring(0, 8));
        }

        /// <summary>
        /// Removes the stack from the grave only after the pack accepted it, so a refused add
        /// leaves it in the tombstone.
        /// </summary>
        private static void MoveStack(Inventory pack, Inventory graveInventory, ItemDrop.ItemData item) {
            if (item == null || !graveInventory.ContainsItem(item)) {
                return;
            }
            if (pack.AddItem(item)) {
                graveInventory.RemoveItem(item);
            }
        }

        /// <summary>
        /// Tells the commander how many units stay behind and moves to Return; leftInGrave makes
        /// the success read "partial".
        /// </summary>
        private void LeaveRestInGrave(DeathMission m, Inventory graveInventory) {
            int left = CompanionHumanoid.TallyOf(graveInventory).Total;
            leftInGrave = true;
            body.TellCommander(Say(automaticTrip ? "death.rec.status.partial_auto" : "death.rec.status.partial", left.ToString()));
            CompanionDiagnostics.Record(body, "death-recovery", "the pack is full: " + left + " units stay in the tombstone for another trip");
            Advance(m);
        }

        /// <summary>
        /// Returns true when nothing is pending or the pending credit belongs to another incident
        /// (then it is dropped). With an unacknowledged inventory it saves again and returns false;
        /// a failed ledger update keeps the credit for the next tick.
        /// </summary>
        private bool TryCreditGrave(DeathMission m) {
            if (pendingGrave == null || pendingGrave.Count == 0) {
                pendingGrave = null;
                return true;
            }
            if (pendingGraveIncident != m.IncidentId) {
                pendingGrave = null;
                return true;
            }
            if (!EconomyRules.Same(View.GetZDO().GetByteArray("lc_inventory_v1", null), body.CaptureInventoryBytes())) {
                body.SaveState();
                return false;
            }
            SortedDictionary<string, int> credits = pendingGrave;
            string incidentId = m.IncidentId;
            int applied = 0;
            if (!DeathRecorder.Update(Store(), m.WorldUid, m.Commander, ledger => {
                    // Reset inside the lambda so the sum counts only this run of it.
                    applied = 0;
                    foreach (KeyValuePair<string, int> credit in credits) {
                        applied += ledger.NoteRecovered(incidentId, credit.Key, credit.Value);
                    }
                    return applied > 0;
                }, out _, out _)) {
                return false;
            }
            pendingGrave = null;
            m.PickedUnits += applied;
            SaveMission(m);
            CompanionDiagnostics.Record(body, "death-recovery", "credited " + applied + " units from the tombstone to incident " + incidentId.Substring(0, 8));
            try {
                body.GetComponent<CompanionDialogue>()?.EnsureVerifiedGameEvent(
                    "deathrec-" + incidentId.Substring(0, 16) + "-" + m.Attempt + "-" + m.PickedUnits,
                    MemoryGameEvent.WorkCompleted, body.Commander,
                    PluginText.F("death.took_my_own_items_from_the_grave_pcs", new object[] { applied }));
            } catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Same steps as Start, but the command goes through CommandAutonomous, pendingGrave and
        /// leftInGrave are also cleared, the trip is marked automatic, and only the plan text is
        /// returned.
        /// </summary>
        internal DialogueExecutionResult StartAutomatic(DeathIncident incident, DeathRecoveryPlan plan, string planText) {
            ZDO zdo = View.GetZDO();
            long worldUid = ZNet.instance.GetWorldUID();
            ProfileDeathLedgerStore store = Store();
            if (!store.Available) {
                return DialogueExecutionResult.Rejected(CompanionHumanoid.DeathText("death.ledger_unavailable", Array.Empty<object>()));
            }
            if (!body.CommandAutonomous(CompanionMode.Guard, MissionKind.DeathRecovery)) {
                return DialogueExecutionResult.Rejected(PluginText.T("death.the_command_was_not_accepted_by_the_game"));
            }
            Vector3 start = body.transform.position;
            var m = new DeathMission {
                IncidentId = incident.Id,
                NpcId = zdo.GetString("lc_id", ""),
                WorldUid = worldUid,
                Commander = body.Commander,
                Phase = plan.MinHealthFraction > 0.5f ? DeathMissionPhase.Prepare : DeathMissionPhase.Travel,
                Strategy = plan.Strategy,
                Attempt = incident.NextAttemptNumber(),
                SideDegrees = plan.SideDegrees,
                CommandNonce = zdo.GetLong("lc_last_command", 0L),
                StartX = start.x,
                StartY = start.y,
                StartZ = start.z,
                HasWaypoint = plan.HasWaypoint,
                WaypointX = plan.WaypointX,
                WaypointZ = plan.WaypointZ,
                MinHealthFraction = plan.MinHealthFraction,
                MinStaminaFraction = plan.MinStaminaFraction,
                StartedWorldSeconds = Math.Max(0d, ZNet.instance.GetTimeSeconds())
            };
            bool recorded = DeathRecorder.Update(store, worldUid, body.Commander, ledger => {
                DeathIncident open = ledger.Find(incident.Id);
                return open != null && open.IsOpen && open.AddAttempt(new DeathRecoveryAttempt {
                    Number = m.Attempt,
                    Strategy = plan.Strategy,
                    SideDegrees = plan.SideDegrees,
                    Outcome = DeathAttemptOutcome.Started,
                    WorldSeconds = m.StartedWorldSeconds
                });
            }, out string error, out _);
            if (!recorded || !SaveMission(m)) {
                CompanionDiagnostics.Record(body, "death-recovery", "automatic start refused: " + (recorded ? "trip packet" : error));
                return DialogueExecutionResult.Rejected(CompanionHumanoid.DeathText("death.rec.status.cancelled",
                    new object[] { CompanionHumanoid.DeathText("death.rec.reason.state", Array.Empty<object>()) }));
            }
            stall.Reset();
            blocked.Clear();
            waitingForDecision = false;
            announcedHold = false;
            equipped = false;
            wornSetChecked = false;
            wornTries = 0;
            creditUnits = 0;
            creditFailures = 0;
            pendingGrave = null;
            leftInGrave = false;
            ResetTripState();
            automaticTrip = true;
            bool crossesDoor = Character.InInterior(start) != Character.InInterior(Goal(m, incident));
            body.SetDeathTripAnchor(m.Phase == DeathMissionPhase.Prepare || crossesDoor ? start : Goal(m, incident));
            CompanionDiagnostics.Record(body, "death-recovery", "started by itself; incident=" + incident.Id.Substring(0, 8)
                + "; attempt=" + m.Attempt + "; strategy=" + m.Strategy + "; side=" + m.SideDegrees);
            return DialogueExecutionResult.Accepted(planText);
        }

        // The walk home when the grave and home are on different sides of a dungeon door.
        private bool DoorLeg(DeathIncident incident, Vector3 goal, float now, double world) {
            Vector3 here = body.transform.position;
            bool inside = Character.InInterior(here);
            bool goalInside = Character.InInterior(goal);
            if (inside == goalInside) {
                legDoor = null;
                legDoorSource = "";
                legDoorLookAt = 0f;
                doorMissSince = -1f;
                crossRefusals = 0;
                return false;
            }
            // A reference still held whose Unity object was destroyed forces a new look at once.
            bool destroyed = (object)legDoor != null && !legDoor;
            if (now >= legDoorLookAt || destroyed) {
                if (inside) {
                    ResolveInnerDoor(incident, here, now);
                } else {
                    legDoor = OutsideDoor(body, incident.DropX, incident.DropY, incident.DropZ);
                }
                // With a door the search repeats every 2 s, without one every 1 s.
                legDoorLookAt = now + (legDoor != null ? 2f : 1f);
            }
            // Unity's overloaded comparison turns a destroyed door into a true null here.
            Teleport door = legDoor != null ? legDoor : null;
            if (door != null) {
                doorMissSince = -1f;
            }
            float flat = door != null ? Flat(here, door.transform.position) : float.NaN;
            float rise = door != null ? here.y - door.transform.position.y : float.NaN;
            DeathInteriorLeg leg = DeathInteriorRules.Decide(inside, goalInside, now < crossSettleUntil, door != null, flat, rise);
            switch (leg) {
                case DeathInteriorLeg.WaitCrossing:
                    return true;
                case DeathInteriorLeg.NoDoor:
                    // The no-door timer starts at the first miss; the body stands still until the
                    // rule confirms the miss lasted long enough.
                    if (doorMissSince < 0f) {
                        doorMissSince = now;
                    }
                    if (!DeathInteriorRules.NoDoorConfirmed(now - doorMissSince)) {
                        body.SetDeathTripAnchor(here);
                        return true;
                    }
                    CompanionDiagnostics.Record(body, "death-recovery", "interior grave: no " + (inside ? "inner" : "outside")
                        + " door of the dungeon found" + (doorTrail.Length > 0 ? " (" + doorTrail + ")" : ""));
                    Conclude(false, "interior");
                    return true;
                case DeathInteriorLeg.WalkToDoor:
                    body.SetDeathTripAnchor(door.transform.position);
                    body.Status = CompanionHumanoid.DeathText("death.rec.status.door", new object[] { N(flat) });
                    if (stall.Observe(world, flat)) {
                        Conclude(false, "stalled");
                    }
                    return true;
                case DeathInteriorLeg.Cross:
                    CompanionPortalFollow follow = body.GetComponent<CompanionPortalFollow>();
                    DungeonCrossAttempt attempt = follow != null
                        ? follow.CrossDungeonDoor(door)
                        : new DungeonCrossAttempt { Reason = DungeonCrossReason.NotExecutor };
                    if (attempt.Committed) {
                        // A committed crossing opens a 3 s settle window and forgets the door,
                        // since it belongs to the side just left.
                        crossSettleUntil = now + 3f;
                        crossRefusals = 0;
                        legDoor = null;
                        legDoorSource = "";
                        legDoorLookAt = 0f;
                        stall.Reset();
                        CompanionDiagnostics.Record(body, "death-recovery", "interior grave: crossed the " + (inside ? "inner" : "outside")
                            + " door (stock crossing " + attempt.Token + ")");
                        return true;
                    }
                    // Refusals that are not waits count up; the fourth ends the trip.
                    if (!DungeonGraveRoute.IsWait(attempt.Reason) && ++crossRefusals >= 4) {
                        CompanionDiagnostics.Record(body, "death-recovery", "interior grave: the door refused the crossing (" + attempt.Reason + ")");
                        Conclude(false, "interior");
                        return true;
                    }
                    if (attempt.Reason == DungeonCrossReason.NotAtDoor) {
                        body.SetDeathTripAnchor(door.transform.position);
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Chooses the inner door, trying in order: the pair of the outside door crossed on the
        /// route, the door remembered from the last look, the pair of the place book's entrance,
        /// then a search around the body and the grave. Each candidate must be an inner door within
        /// 64 m flat; the trail records why each failed.
        /// </summary>
        private void ResolveInnerDoor(DeathIncident incident, Vector3 here, float now) {
            Vector3 dropAt = new Vector3(incident.DropX, incident.DropY, incident.DropZ);
            Teleport crossed = (interiorRoute as DungeonGraveRoute)?.Crossed;
            Teleport inner = DungeonDoors.InnerOf(crossed);
            string how = "pair of the outside door crossed";
            string trail = "";
            if (!InnerKept(inner, here)) {
                inner = null;
                if (InnerKept(legDoor, here)) {
                    inner = legDoor;
                    how = legDoorSource.Length > 0 ? legDoorSource : "remembered";
                }
            }
            if (inner == null) {
                trail = crossed != null ? "pair of the outside door crossed refused" : "no loaded outside door crossed in this trip";
                Vector3 entrance;
                if (TryRememberedEntrance(body, incident.DropX, incident.DropY, incident.DropZ, out entrance)) {
                    Teleport outside = OutsideDoorNear(entrance);
                    Teleport pair = DungeonDoors.InnerOf(outside);
                    if (InnerKept(pair, here)) {
                        inner = pair;
                        how = "pair of the remembered entrance";
                    } else {
                        trail += "; place book entrance " + (outside == null ? "has no loaded outside door" : "outside door has no inner pair near the NPC");
                    }
                } else {
                    trail += "; no entrance in the place book";
                }
            }
            if (inner == null) {
                string note;
                inner = InnerDoor(here, dropAt, out note);
                if (inner != null) {
                    how = "search (" + note + ")";
                } else {
                    trail += "; search " + note;
                }
            }
            if (inner != null) {
                // The choice is logged only when the door changes.
                if (inner != legDoor) {
                    NoteInnerDoor(how, inner, here);
                }
                legDoor = inner;
                legDoorSource = how;
                doorTrail = "";
                return;
            }
            legDoor = null;
            legDoorSource = "";
            doorTrail = trail;
            if (now >= nextDoorMissNote) {
                // A missing inner door is logged at most every 10 s.
                nextDoorMissNote = now + 10f;
                CompanionDiagnostics.RecordPriority(body, "dungeon-inner", "grave trip: no inner door: NPC (" + At(here) + "); " + trail);
            }
        }

        private static bool InnerKept(Teleport door, Vector3 here) {
            return DungeonDoors.IsInner(door) && Flat(door.transform.position, here) <= InnerKeepMeters;
        }

        private void NoteInnerDoor(string how, Teleport door, Vector3 here) {
            Vector3 at = door.transform.position;
            CompanionDiagnostics.RecordPriority(body, "dungeon-inner", "grave trip: inner door by " + how + " at (" + At(at) + "), "
                + N(Flat(here, at)) + " m flat / " + N(at.y - here.y) + " m up from the NPC");
        }

        /// <summary>
        /// Invariant-culture coordinates: (1.23, 4.567, 8) gives "1.2, 4.57, 8.0".
        /// </summary>
        private static string At(Vector3 p) {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return p.x.ToString("0.0", inv) + ", " + p.y.ToString("0.00", inv) + ", " + p.z.ToString("0.0", inv);
        }

        private void ResetDoorLeg() {
            legDoor = null;
            legDoorSource = "";
            doorTrail = "";
            legDoorLookAt = 0f;
            doorMissSince = -1f;
            nextDoorMissNote = -1f;
            crossRefusals = 0;
        }

        /// <summary>
        /// Searches near the body first; only if nothing is found and the grave is at least 1 m
        /// away does it search around the grave, and the note then holds both results.
        /// </summary>
        internal static Teleport InnerDoor(Vector3 here, Vector3 grave, out string note) {
            Teleport door = DungeonDoors.Nearest(here, here, DoorSearchMeters, DoorSearchMinMeters, doorColliders, true, out note);
            if (door != null || Vector3.Distance(here, grave) < 1f) {
                return door;
            }
            string aroundGrave;
            door = DungeonDoors.Nearest(grave, here, DoorSearchMeters, DoorSearchMinMeters, doorColliders, true, out aroundGrave);
            note = note + "; around the grave " + aroundGrave;
            return door;
        }

        internal static Teleport InnerDoor(Vector3 here, Vector3 grave) {
            return InnerDoor(here, grave, out _);
        }

        /// <summary>
        /// Tries the outside door near the entrance point first; otherwise it finds an inner door
        /// near the drop and takes its outside pair, or searches near that inner door's target
        /// point.
        /// </summary>
        internal static Teleport OutsideDoor(CompanionHumanoid body, float dropX, float dropY, float dropZ) {
            Vector3 entrance;
            if (TryEntrancePoint(body, dropX, dropY, dropZ, out entrance)) {
                Teleport near = OutsideDoorNear(entrance);
                if (near != null) {
                    return near;
                }
            }
            Vector3 drop = new Vector3(dropX, dropY, dropZ);
            Teleport inner = InnerDoor(drop, drop);
            Teleport outside = DungeonDoors.OutsideOf(inner);
            if (outside is null) {
                if (inner == null || inner.m_targetPoint == null) {
                    return null;
                }
                outside = OutsideDoorNear(inner.m_targetPoint.transform.position);
            }
            return outside;
        }

        /// <summary>
        /// Returns null while the point's zone is not loaded, so unloaded doors are never picked.
        /// </summary>
        internal static Teleport OutsideDoorNear(Vector3 point) {
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point)) {
                return null;
            }
            return DungeonDoors.Nearest(point, point, OutsideDoorMeters, OutsideDoorMinMeters, doorColliders, false, out _);
        }

        /// <summary>
        /// Prefers a remembered entrance; otherwise uses the position of the outside door found
        /// near the target point of the inner door nearest the drop.
        /// </summary>
        internal static bool TryEntrancePoint(CompanionHumanoid body, float dropX, float dropY, float dropZ, out Vector3 point) {
            if (TryRememberedEntrance(body, dropX, dropY, dropZ, out point)) {
                return true;
            }
            Vector3 drop = new Vector3(dropX, dropY, dropZ);
            Teleport inner = InnerDoor(drop, drop);
            Teleport outside = inner != null && inner.m_targetPoint != null
                ? OutsideDoorNear(inner.m_targetPoint.transform.position)
                : null;
            if (outside == null) {
                return false;
            }
            point = outside.transform.position;
            return true;
        }

        /// <summary>
        /// Only for drops at interior level: collects remembered dungeon entrances not marked Gone
        /// within 200 m of the drop and lets DeathInteriorRules pick the nearest. The point stays
        /// zero when it returns false.
        /// </summary>
        internal static bool TryRememberedEntrance(CompanionHumanoid body, float dropX, float dropY, float dropZ, out Vector3 point) {
            point = Vector3.zero;
            if (!ActiveWorldGeometry.IsInteriorLevel(dropY)) {
                return false;
            }
            ObservedPlaceBook book = body.GetComponent<CompanionMap>()?.Places;
            if (book == null) {
                return false;
            }
            var near = new List<ObservedPlace>(8);
            var entrances = new List<(float, float, float)>(8);
            book.CollectNear(dropX, dropZ, 200f, near);
            foreach (ObservedPlace place in near) {
                if (place.Kind == ObservedPlaceKind.DungeonEntrance && place.Condition != ObservedPlaceCondition.Gone) {
                    entrances.Add((place.X, place.Y, place.Z));
                }
            }
            float x;
            float y;
            float z;
            if (!DeathInteriorRules.NearestEntrance(entrances, dropX, dropZ, out x, out y, out z)) {
                return false;
            }
            point = new Vector3(x, y, z);
            return true;
        }
    }
}
