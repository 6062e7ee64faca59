/*
 * Runs one fishing attempt for an NPC companion using the game's own rod, cast projectile, float
 * and loaded fish, then records the single catch durably in the companion's ZDO. Begin picks a
 * fish and bait, checks them with TryProbe and the site planner, opens a FishingSession and
 * FishingReceiptGuard, writes a pending marker, debits one bait and launches the rod's projectile.
 * Tick supervises that flight until AcceptNativeFloat takes ownership of the spawned float. From
 * then on, NativeStep drives bite, hook and reel each physics step, and Land moves the
 * receipt-tagged fish into inventory. Every failure goes through Cancel, which stops the session
 * and guard, removes the float or cast, may return the bait and resolves the marker. The marker
 * under PendingKey and the guard snapshot under LedgerKey are both read back after saving, so a
 * reload can still see an unfinished run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// Fish one safe loaded fish from the current shore; the native rod is the only reel.
    public sealed class FishingDriver : MonoBehaviour
    {
        /// <summary>
        /// Refuse, Cancel and each progress step overwrite this, so it shows the most recent reason
        /// rather than the first one.
        /// </summary>
        public string Status { get; private set; } = "Fishing disabled";
        /// <summary>
        /// Admission writes this only when its result is not Ready and never resets it, so it keeps
        /// the last refusal even after later checks pass.
        /// </summary>
        internal FishingRuntimeAdmission LastRefusal { get; private set; }
        /// <summary>
        /// With a session in memory, this reads the session's count. Otherwise it sums Units over
        /// the committed receipts in the saved ledger, counting only a ledger whose world and actor
        /// match the current ones. For example, two committed receipts of one unit each give 2. It
        /// returns 0 when no such ledger decodes.
        /// </summary>
        public int CatchUnits { get {
            if (session != null) return session.CatchUnits;
            FishingReceiptGuardSnapshot captured = SavedLedger(); if (captured == null) return 0;
            int units = 0; foreach (FishingCatchCommitted receipt in captured.Committed) units += receipt.Units; return units; } }
        internal int StopSerial { get; private set; }
        internal int TotalCaught => totalCaught;
        /// <summary>
        /// True while a pending marker string is stored on the actor's ZDO or a catch is still
        /// held. It is always false without a valid view.
        /// </summary>
        public bool InventoryHoldRequired { get { if (actor == null || actor.View == null || !actor.View.IsValid()) return false;
            if (!string.IsNullOrEmpty(actor.View.GetZDO().GetString(PendingKey, ""))) return true; return CatchHeld; } }
        /// <summary>
        /// With no ledger bytes or an empty array, nothing is held. When bytes exist but
        /// SavedLedger returns null, because they fail to decode or belong to another world or
        /// actor, the catch still counts as held. A matching snapshot counts as held only while it
        /// has a Pending entry.
        /// </summary>
        internal bool CatchHeld { get { if (actor == null || actor.View == null || !actor.View.IsValid()) return false;
                byte[] bytes = actor.View.GetZDO().GetByteArray(LedgerKey, null); if (bytes == null || bytes.Length == 0) return false;
                FishingReceiptGuardSnapshot s = SavedLedger();
                return s == null || s.Pending != null; } }
        /// True while the guard still owns a returned fish's receipt.
        public bool RequiresRetainedDeath => CatchHeld;
        internal bool HasNativeFloat => ownFloat != null;
        /// <summary>
        /// Busy covers the pending-inventory hold as well as the native objects. Flying below
        /// counts only the cast and the float.
        /// </summary>
        public bool Busy => ownFloat != null || ownCast != null || InventoryHoldRequired;
        internal bool Flying => ownFloat != null || ownCast != null;
        /// <summary>
        /// The policy allows one goal unit and one attempt. Begin rewrites StageSeconds and
        /// TotalSeconds for each run. StaminaReserve is the floor passed to SpendRaw and to the
        /// pulling decision.
        /// </summary>
        private readonly Altarex.Valheim.LivingCompanion.Core.FishingPolicy policy = new FishingPolicy {
            Enabled = true, GoalUnits = 1, MaximumAttempts = 1, TotalSeconds=210, StageSeconds=120,
            MaximumTravelDistance=8, StaminaReserve=10 };
        private FishingActor actor; private FishingSession session; private FishingReceiptGuard guard;
        private FishingCatalog catalog; private FishingRequest request; private Fish target; private ItemDrop source;
        private ItemDrop.ItemData rod; private ItemDrop.ItemData bait; private FishingFloat ownFloat; private Projectile ownCast;
        private FishingFloat floatFacts; private FishingObservation lastObservation;
        /// <summary>
        /// command and commander hold the ZDO values captured in Begin. Later steps compare them
        /// against the live ZDO to detect a new order or a change of commander. orderToken must be
        /// non-zero for Permitted to pass. lastPosition supplies the distance moved to
        /// session.Advance.
        /// </summary>
        private long command; private long commander; private long orderToken; private Vector3 lastPosition;
        /// <summary>
        /// live is true from a started attempt until Land or Cancel, and Cancel does its cleanup
        /// only while it is set. baitTaken and everHooked feed the decision to return the bait.
        /// wasPulling is the previous pulling state passed back into FishingReelRules.Pulling.
        /// </summary>
        private bool live, baitTaken, everHooked; private bool wasPulling;
        /// <summary>
        /// The initial values make ThreatFresh false in Admission until Tick has supplied a real
        /// threat count.
        /// </summary>
        private float threatTime=float.NegativeInfinity; private int threats=-1;
        private double skillTimer, probeAccumulator, persistAccumulator;
        /// <summary>
        /// waitSince is set when the float is accepted, and the bite timeout is measured from it.
        /// </summary>
        private float waitSince; private int totalCaught; private string marker="";
        /// <summary>
        /// ZDO keys for the pending cast marker and the encoded guard ledger. ReceiptTag is the
        /// custom-data key written onto the caught fish item.
        /// </summary>
        internal const string PendingKey="lc_fishing_pending_v1"; internal const string LedgerKey="lc_fishing_ledger_v1";
        internal const string ReceiptTag="lc_fishing_receipt_v1";

        /// <summary>
        /// Only a body that passes FishingActor.Exact gets an actor. Otherwise the component
        /// disables itself and actor stays null, so most members return early. A marker or ledger
        /// left from an earlier load is reported through Status instead of being replayed.
        /// </summary>
        private void Awake() {
            Humanoid body = GetComponent<Humanoid>();
            if (!FishingActor.Exact(body)) { enabled=false; Status="Wrong fishing actor"; return; }
            actor=new FishingActor(body);
            if (InventoryHoldRequired) Status="Fishing interrupted by reload; pending inventory stays held, no replay";
        }

        /// <summary>
        /// Refreshes the threat evidence on every call. While only the cast projectile exists, it
        /// checks that the run's scope is still intact and throttles model updates to at most one
        /// probe every 0.25 s.
        /// </summary>
        internal void Tick(float dt, int actualVisibleThreats) {
            if(!FishingSettings.Enabled || actor==null) { Cancel("Fishing disabled"); return; }
            // dt must be finite and in (0, 0.25]. A negative threat count is treated as missing
            // evidence.
            if(!FishingNative.Finite(dt) || dt<=0 || dt>0.25f || actualVisibleThreats<0) { Cancel("Fresh threat evidence missing"); return; }
            // Admission passes ThreatFresh as true only while this stamp is at most 0.25 s old,
            // and Provenance applies the same age limit.
            threats=actualVisibleThreats; threatTime=Time.time;
            // Admission is evaluated a second time only to build the message text.
            if(ownFloat!=null && Admission(false)!=FishingRuntimeAdmission.Ready) { Cancel("Fishing stopped: "+Admission(false)); }
            // ReferenceEquals tests the field itself, so a projectile that Unity has already
            // destroyed still enters this branch rather than being treated as absent.
            if(!ReferenceEquals(ownCast,null) && ownFloat==null) {
                // World, actor, last command and commander must all equal the values captured in
                // Begin, and the bridge must still match the projectile to this driver.
                if(session==null || target==null || source==null || bait==null || floatFacts==null || Admission(false)!=FishingRuntimeAdmission.Ready
                   || World()!=session.World || ActorId()!=session.Actor || actor.View.GetZDO().GetLong("lc_last_command", 0L)!=command
                   || actor.View.GetZDO().GetLong("lc_commander", 0L)!=commander || !FishingCastBridge.Matches(ownCast,this))
                { Cancel("Native cast flight budget/authority exhausted"); return; }
                probeAccumulator += dt;
                FishingObservation fresh = lastObservation;
                // A probe runs when there is no cached observation or when at least 0.25 s has
                // accumulated.
                if(fresh==null || probeAccumulator>=0.25) {
                    if(!TryProbe(target, source, bait, floatFacts, out FishingCatalog _, out FishingRequest _, out fresh))
                    { Cancel("Native cast flight budget/authority exhausted"); return; }
                    // Elapsed time is capped at 0.25 s. With dt = 0.1, the third tick accumulates
                    // about 0.3; the session advances by 0.25 and the extra 0.05 is dropped when
                    // the accumulator resets.
                    double elapsed = Math.Min(probeAccumulator, 0.25);
                    probeAccumulator = 0;
                    lastObservation = fresh;
                    // The second argument is the distance the actor walked since lastPosition was
                    // last stored.
                    if(!session.Advance(elapsed, Vector3.Distance(lastPosition, actor.Body.transform.position), fresh))
                    { Cancel("Native cast flight budget/authority exhausted"); return; }
                }
                // This is updated on every flight tick, so the next Advance sees only the movement
                // since the latest tick.
                lastPosition=actor.Body.transform.position;
                return;
            }
        }

        /// <summary>
        /// Returns the first FishingRod item with a stack of 1 and the FishingRod animation state
        /// whose durability remains. Broken rods are skipped but set broken, which callers read
        /// only when null comes back, to tell a broken rod from a missing one.
        /// </summary>
        private ItemDrop.ItemData FindRod(out bool broken) {
            broken=false;
            foreach(ItemDrop.ItemData item in actor.Body.GetInventory().GetAllItems()) {
                if(FishingNative.Prefab(item)!="FishingRod" || item.m_stack!=1
                   || item.m_shared==null || item.m_shared.m_animationState.ToString()!="FishingRod") continue;
                if(item.m_shared.m_useDurability && item.m_durability<=0) broken=true;
                else return item;
            }
            return null;
        }
        /// <summary>
        /// Sums stacks of unequipped, non-quest items whose ammo type is fishing bait. The sum is
        /// taken in a long and clamped to int.MaxValue. Unlike Begin, this does not check
        /// compatibility with the rod or the fish.
        /// </summary>
        internal int CountBait() {
            if(actor==null) return 0; long total=0;
            foreach(ItemDrop.ItemData item in actor.Body.GetInventory().GetAllItems())
                if(item.m_stack>=1 && !item.m_equipped && item.m_shared!=null && !item.m_shared.m_questItem && item.m_shared.m_ammoType=="$item_fishingbait") total+=item.m_stack;
            return total>int.MaxValue ? int.MaxValue : (int)total;
        }

        /// Validates the exact rod/projectile/finite cast quote. When asked,
        /// the rod is equipped; no other item is substituted.
        internal FishingRodState PrepareRod(bool equip=true) {
            // Callers poll this until it returns Ready. The rod field is assigned only on that
            // result, and an equip or model wait returns Equipping.
            if(actor==null) return FishingRodState.Missing;
            if(!actor.Ready) return FishingRodState.Equipping;
            ItemDrop.ItemData found=FindRod(out bool broken); if(found==null) return broken ? FishingRodState.Broken : FishingRodState.Missing;
            GameObject projectile=found.m_shared?.m_attack?.m_attackProjectile;
            FishingFloat facts=projectile!=null?FishingCastBridge.FloatFacts(projectile):null;
            // Only rods whose attack and draw cost no stamina, and whose float has a finite
            // positive reach, are supported. Anything else returns Unsupported with a diagnostic
            // in Status.
            if(facts==null || found.m_shared.m_attack.m_attackStamina!=0
               || found.m_shared.m_attack.m_drawStaminaDrain!=0 || !FishingNative.Finite(facts.m_maxDistance) || facts.m_maxDistance<=0)
            { Status="Actual rod/float/cast quote unavailable: "+(projectile!=null?FishingCastBridge.Diagnose(projectile):"rod has no projectile"); return FishingRodState.Unsupported; }
            Humanoid body=actor.Body;
            // After a successful EquipItem this still returns Equipping, so Ready comes only on a
            // later call once the rod is the current weapon.
            if(body.GetCurrentWeapon() != found) {
                if(!equip) return FishingRodState.Equipping;
                if(body.InAttack() || !body.EquipItem(found, false)) { Status="Rod equip pending"; return FishingRodState.Equipping; }
                Status="Rod equipped; waiting for its model";
                return FishingRodState.Equipping;
            }
            // RodTop stays null until the equipped model provides the line attach point. Begin
            // needs it as the launch origin.
            if(FishingNative.RodTop(body)==null) { Status="Rod in hand; waiting for its line attach point"; return FishingRodState.Equipping; }
            rod=found;
            return FishingRodState.Ready;
        }

        /// <summary>
        /// Writes the cast limit produced by FishingSpotRules.MaximumCast from the float's reach
        /// and the ballistic range of the rod's projectile speed and gravity. The out value is
        /// written even when the result is false. It succeeds only when that limit is at least 3.5
        /// m.
        /// </summary>
        internal bool TryCastLimit(out double maximumCast) {
            maximumCast=0;
            if(actor==null) return false;
            ItemDrop.ItemData item=FindRod(out _);
            GameObject projectileObject=item?.m_shared?.m_attack?.m_attackProjectile;
            FishingFloat facts=projectileObject!=null?FishingCastBridge.FloatFacts(projectileObject):null;
            Projectile projectile=projectileObject!=null?projectileObject.GetComponent<Projectile>():null;
            if(item==null || facts==null || projectile==null) return false;
            maximumCast=FishingSpotRules.MaximumCast(facts.m_maxDistance,
                FishingSpotRules.BallisticRange(item.m_shared.m_attack.m_projectileVel, projectile.m_gravity));
            return maximumCast>=3.5;
        }

        /// <summary>
        /// Builds a one-line diagnostic. InvariantCulture keeps the decimal separator as '.', so
        /// the text reads the same on any locale.
        /// </summary>
        internal string DescribeRod() {
            if(actor==null) return "no actor";
            ItemDrop.ItemData item=FindRod(out bool broken);
            if(item==null) return broken ? "rod broken" : "no FishingRod in the pack";
            Attack attack=item.m_shared.m_attack; GameObject projectile=attack?.m_attackProjectile;
            var c=CultureInfo.InvariantCulture;
            return "rod="+FishingNative.Prefab(item)+" ammo="+item.m_shared.m_ammoType
                +" attackStamina="+attack.m_attackStamina.ToString("0.##",c)+" drawDrain="+attack.m_drawStaminaDrain.ToString("0.##",c)
                +" projectileVel="+attack.m_projectileVel.ToString("0.##",c)+" useDurability="+item.m_shared.m_useDurability
                +" projectile="+(projectile!=null?FishingCastBridge.Diagnose(projectile):"none")
                +" floatMaxDistance="+(projectile!=null && FishingCastBridge.FloatFacts(projectile)!=null ? FishingCastBridge.FloatFacts(projectile).m_maxDistance.ToString("0.##",c):"n/a");
        }

        /// <summary>
        /// Before the session starts, refusals only set Status. Once live is set, failures go
        /// through Fail, and therefore Cancel, so the marker, guard and bait are reconciled. A true
        /// result means the projectile is in flight; the float arrives later through
        /// AcceptNativeFloat.
        /// </summary>
        internal bool Begin(string fishPrefab="", long token=0) {
            // Stored before any check because Permitted, called inside Admission, reads it.
            orderToken=token;
            // Admission(true) also sets the gate's Pending flag from InventoryHoldRequired, so a
            // leftover marker or held ledger blocks a new run.
            if(actor==null || ownFloat!=null || ownCast!=null || Admission(true)!=FishingRuntimeAdmission.Ready || !FishingNative.Bound) return Refuse("Fishing admission/facts unavailable: "+(actor!=null?Admission(true).ToString():"no actor"));
            Humanoid body=actor.Body; Inventory inv=body.GetInventory();
            if(PrepareRod(true)!=FishingRodState.Ready || rod==null) return Refuse(Status);
            GameObject projectileObject=rod.m_shared.m_attack.m_attackProjectile; FishingFloat floatFacts=FishingCastBridge.FloatFacts(projectileObject);
            if(floatFacts==null) return Refuse("Actual rod/float/cast quote unavailable");
            session=null; guard=null; lastObservation=null; target=null; source=null;
            // These snapshots are the command authority that every later step compares against.
            command=actor.View.GetZDO().GetLong("lc_last_command", 0L); commander=actor.View.GetZDO().GetLong("lc_commander", 0L);
            if(orderToken==0) return Refuse("Fishing needs the commander's spoken order");
            float wait=FishingSettings.BiteWait;
            // The total budget is the bite wait plus 150 s. For example, a BiteWait of 60 gives
            // 210, the same as the field's starting value.
            policy.StageSeconds=120; policy.TotalSeconds=wait+150;
            FishingObservation observation=null; Fish selectedFish=null; ItemDrop.ItemData selectedBait=null;
            FishingCatalog selectedFacts=null; FishingRequest selectedRequest=null;
            float key=float.PositiveInfinity;
            int scanned=0;
            // At most 64 entries of Fish.Instances are examined, and entries that are not Fish
            // also count toward that limit.
            foreach(IMonoUpdater updater in Fish.Instances) {
                if(++scanned>64) break;
                if(!(updater is Fish fish) || fish==null || fish.IsHooked() || fish.IsOutOfWater()) continue;
                ItemDrop drop=fish.GetComponent<ItemDrop>(); ZNetView fishView=fish.GetComponent<ZNetView>();
                // Only fish this client owns, with a valid view and a single-item stack, are
                // candidates.
                if(drop==null || fishView==null || !fishView.IsValid() || !fishView.IsOwner() || drop.m_itemData.m_stack!=1) continue;
                string found=FishingNative.Prefab(drop.m_itemData); if(string.IsNullOrEmpty(found)) continue;
                // An empty fishPrefab accepts any species.
                if(!string.IsNullOrEmpty(fishPrefab) && found!=fishPrefab) continue;
                var compatible=new List<ItemDrop.ItemData>(); var baitOptions=new List<FishingBaitOption>();
                foreach(ItemDrop.ItemData item in inv.GetAllItems()) {
                    // Bait must be unequipped, not a quest item, share the rod's ammo type and be
                    // accepted by the fish. Each option's Index points into compatible.
                    if(item.m_stack<1 || item.m_equipped || item.m_shared==null || item.m_shared.m_questItem || item.m_shared.m_ammoType!=rod.m_shared.m_ammoType || !FishingNative.Compatible(fish,item)) continue;
                    baitOptions.Add(new FishingBaitOption(compatible.Count, FishingNative.Chance(fish,item), item.m_stack));
                    compatible.Add(item);
                }
                // Baits are tried in PickBait order, and each picked index is removed, so the loop
                // ends. The first bait that passes both the probe and the site planner wins for
                // this fish.
                while(baitOptions.Count>0) {
                    int pick=FishingReelRules.PickBait(baitOptions); if(pick<0) break;
                    ItemDrop.ItemData candidateBait=compatible[pick];
                    baitOptions.RemoveAll(o=>o.Index==pick);
                    if(!TryProbe(fish, drop, candidateBait, floatFacts, out FishingCatalog probedFacts, out FishingRequest probedRequest, out FishingObservation candidateObservation)) continue;
                    Vector3 shore=body.transform.position, fishPosition=fish.transform.position;
                    var scope=new FishingSiteScope(World(), ActorId(), commander.ToString(CultureInfo.InvariantCulture), command.ToString(CultureInfo.InvariantCulture));
                    var survey=new FishingSiteSurvey { Enabled=FishingSettings.Enabled, Authorized=Permitted(), OwnerVerified=actor.View.IsOwner(),
                        Threat=threats!=0, Night=NightNow(), Scope=scope, InventoryToken=InventoryToken(), NowSeconds=Time.time,
                        ActorX=shore.x, ActorY=shore.y, ActorZ=shore.z, MaximumWalkMeters=8 };
                    // The shore check depends only on the actor's position, so a failure here
                    // repeats for every remaining fish.
                    if(!TryShore(out float slope, out bool wet)) break;
                    // VisibleFish means no solid layer blocks the line from 1 m above the shore to
                    // the fish. WalkMeters is 0 because the actor casts from where it stands.
                    var site=new FishingSiteReceipt { Scope=scope, Id=fish.GetZDOID().ToString(), InventoryToken=survey.InventoryToken,
                        ObservationSource="live:Fish/ZNetView/ground-ray/linecast",ObservedSeconds=Time.time,
                        ShoreX=shore.x, ShoreY=shore.y, ShoreZ=shore.z, FishX=fishPosition.x, FishY=fishPosition.y, FishZ=fishPosition.z,
                        WalkMeters=0, ShoreSlopeDegrees=slope, Loaded=true, VisibleFish=!UnityEngine.Physics.Linecast(shore+Vector3.up, fishPosition, Solids()),
                        GroundKnown=true, WaterAtShore=wet,
                        SafeShore=body.IsOnGround() && !body.IsSwimming(), CorridorVerified=true, Conditions=candidateObservation };
                    survey.Sites=new[]{ site };
                    // A candidate is kept only when the planner returns Ready and its cast
                    // distance is strictly shorter than the best so far. For example, a fish at 6
                    // m is replaced by a later one at 4 m. Because key starts at +infinity, the
                    // first ready candidate is always taken.
                    if(FishingSitePlanner.Choose(probedFacts,probedRequest,policy,survey).Reason!=FishingSiteReason.Ready || candidateObservation.CastDistance>=key) continue;
                    key=(float)candidateObservation.CastDistance; selectedFish=fish; selectedBait=candidateBait; selectedFacts=probedFacts; selectedRequest=probedRequest; observation=candidateObservation;
                    break;
                }
            }
            if(selectedFish==null || selectedBait==null || selectedFacts==null || selectedRequest==null || observation==null)
                return Refuse("No loaded compatible fish at this safe shore; unknown facts refuse");
            target=selectedFish; source=target.GetComponent<ItemDrop>(); bait=selectedBait;
            catalog=selectedFacts; request=selectedRequest;
            // The chosen fish is probed again, and admission is checked again, immediately before
            // anything is committed.
            if(!TryProbe(target,source,bait,floatFacts,out _,out _,out FishingObservation freshObservation)
               || Admission(true)!=FishingRuntimeAdmission.Ready)
                return Refuse("Fishing site changed before cast");
            // One nonce ties the session, the guard and the marker to this run.
            string nonce=Guid.NewGuid().ToString("N");
            session=new FishingSession(catalog,request,policy,nonce,World(),ActorId());
            guard=new FishingReceiptGuard(session.World,session.Actor,nonce,request.Fish,request.Fish,1,1);
            baitTaken=everHooked=false;
            wasPulling=false;
            skillTimer=0;
            probeAccumulator=0;
            persistAccumulator=0;
            lastObservation=freshObservation;
            // This refusal happens before live is set, so no marker has been written and Cancel
            // would have nothing to undo.
            if(!session.BeginAttempt(freshObservation)) return Refuse("Fishing model refused actual site");
            // The marker has the form nonce|world|actor|attemptToken. It is written and read back
            // before any item changes, so a reload finds the intent.
            live=true; marker=nonce+"|"+session.World+"|"+session.Actor+"|"+session.AttemptToken;
            if(!SaveMarker(marker)) return Fail("Cast intent readback failed");
            if(body.GetCurrentWeapon()!=rod) return Fail("Rod equip unconfirmed");
            Transform top=FishingNative.RodTop(body);
            // TryWater supplies the water level at the fish, which becomes the aim height. Both
            // native binding installs must succeed.
            if(top==null || !FishingNative.TryWater(target,target.transform.position,out float waterLevel,out float _) || !FishingNativeOwnership.Install() || !FishingCastBridge.Install()) return Fail("Native rod/float bindings unavailable");
            Vector3 aim=new Vector3(target.transform.position.x,waterLevel,target.transform.position.z);
            Projectile prefabProjectile=projectileObject.GetComponent<Projectile>();
            // The aim point must lie within the float's reach from the rod tip. TryVelocity solves
            // the launch velocity using the prefab's gravity.
            if(prefabProjectile==null || Vector3.Distance(top.position,aim)>floatFacts.m_maxDistance
               || !FishingNative.TryVelocity(rod,prefabProjectile.m_gravity,top.position,aim,out Vector3 velocity))
                return Fail("Actual cast trajectory out of range");
            int beforeCount=FishingNative.Count(inv,request.Bait);
            // The debit counts only if the bait count drops by exactly one and the inventory
            // persists. baitTaken is set only afterwards, so a failed debit never returns bait.
            if(beforeCount<1 || !inv.ContainsItem(bait) || !inv.RemoveItem(bait,1) || FishingNative.Count(inv,request.Bait)!=beforeCount-1 || !actor.PersistInventory())
                return Fail("Bait debit/save unconfirmed; no cast replay");
            baitTaken=true;
            // Durability drops by the drain times the global rate, floored at 0. For example, 100
            // with a drain of 1 at rate 1 becomes 99.
            if(rod.m_shared.m_useDurability) rod.m_durability=Math.Max(0,rod.m_durability-rod.m_shared.m_useDurabilityDrain*Game.m_durabilityRate);
            GameObject outgoing=null;
            try {
                outgoing=UnityEngine.Object.Instantiate(projectileObject, top.position, Quaternion.LookRotation(velocity));
                if(outgoing==null) return Fail("Native float instantiate unconfirmed");
                ownCast=outgoing.GetComponent<Projectile>(); if(ownCast==null) return Fail("Native rod projectile missing");
                // The body is the projectile's owner, and the rod and bait are passed as its item
                // and ammo.
                ownCast.Setup(body,velocity,0f,new HitData(),rod,bait);
                // Registration ties the projectile to this driver, body, rod and bait. Tick keeps
                // the run alive only while FishingCastBridge.Matches still agrees.
                if(!FishingCastBridge.Register(ownCast,this,body,rod,bait,floatFacts.gameObject)) return Fail("Own native projectile registration failed");
                this.floatFacts=floatFacts;
                if(!session.Apply(FishingSignal.CastConfirmed,freshObservation)) return Fail("Cast model receipt refused");
                lastPosition=body.transform.position;
                Status="Native rod projectile flying; awaiting its exact spawned float";
                return true;
            } catch { if(outgoing!=null && ownFloat==null) UnityEngine.Object.Destroy(outgoing); return Fail("Native cast exception; intent held"); }
        }

        /// <summary>
        /// A float is accepted only while the session is in the Waiting stage, no float is owned
        /// yet, admission is Ready, and world, actor, command and commander are unchanged.
        /// </summary>
        internal bool CanAcceptNativeFloatSpawn() =>
            session!=null && session.Stage==FishingStage.Waiting && ownFloat==null && Admission(false)==FishingRuntimeAdmission.Ready
            && World()==session.World && ActorId()==session.Actor
            && actor.View.GetZDO().GetLong("lc_last_command", 0L)==command && actor.View.GetZDO().GetLong("lc_commander", 0L)==commander;

        /// <summary>
        /// Ownership is registered first, then the cast reference is dropped without being
        /// destroyed, so Flying now depends on the float. Owner identity and a readable line length
        /// are then confirmed. The bite timer starts here.
        /// </summary>
        internal bool AcceptNativeFloat(FishingFloat value) {
            if(!CanAcceptNativeFloatSpawn() || !FishingNativeOwnership.Register(this,actor.Body,value))
            { Cancel("Native impact float registration refused"); return false; }
            ownFloat=value; ownCast=null;
            if(!FishingNativeOwnership.Matches(this,value,actor.Body) || !ReferenceEquals(FishingNative.Owner(value),actor.Body) || !FishingNative.TryLine(value,out _)) { Cancel("Native impact float ownership unconfirmed"); return false; }
            waitSince=Time.time;
            Status="Waiting for a real native bite";
            return true;
        }

        /// <summary>
        /// Switches the target to a different nibbling fish of the requested prefab with a single
        /// stack, in water and passing a probe with the current bait. target, source and
        /// lastObservation are all updated together.
        /// </summary>
        private bool TryRebind(Fish nibbler, FishingFloat value) {
            if(nibbler==null || request==null || bait==null || nibbler.IsOutOfWater()) return false;
            ItemDrop drop=nibbler.GetComponent<ItemDrop>();
            if(drop==null || drop.m_itemData==null || drop.m_itemData.m_stack!=1 || FishingNative.Prefab(drop.m_itemData)!=request.Fish) return false;
            if(!TryProbe(nibbler,drop,bait,value,out _,out _,out FishingObservation observation)) return false;
            target=nibbler; source=drop; lastObservation=observation;
            return true;
        }

        /// <summary>
        /// Runs once per physics step for the owned float and uses Time.fixedDeltaTime. The session
        /// stage selects the phase: Waiting handles bite and hook, and Landing handles the reel.
        /// </summary>
        internal void NativeStep(FishingFloat value) {
            if(actor==null || session==null || guard==null || target==null || source==null || rod==null || bait==null
               || catalog==null || request==null || !ReferenceEquals(ownFloat,value) || !FishingNativeOwnership.Matches(this,value,actor.Body))
            { Cancel("Own float scope lost"); return; }
            // An attack, a bow draw or any weapon other than the rod also interrupts the run.
            if(Admission(false)!=FishingRuntimeAdmission.Ready || World()!=session.World || ActorId()!=session.Actor
               || actor.View.GetZDO().GetLong("lc_last_command", 0L)!=command || actor.View.GetZDO().GetLong("lc_commander", 0L)!=commander
               || actor.Body.InAttack() || actor.Body.IsDrawingBow() || !ReferenceEquals(actor.Body.GetCurrentWeapon(),rod))
            { Cancel("Fishing interrupted by authority, threat, night or action"); return; }
            float dt=Time.fixedDeltaTime;
            if(!FishingNative.Finite(dt) || dt<=0 || dt>0.25f) { Cancel("Live fish facts unavailable"); return; }
            probeAccumulator+=dt;
            FishingObservation o;
            // This uses the same 0.25 s probe throttle as Tick. Here lastPosition is updated only
            // when a probe runs.
            if(lastObservation==null || probeAccumulator>=0.25) {
                if(!TryProbe(target,source,bait,value,out _,out _,out o)) { Cancel("Live fish facts unavailable"); return; }
                Vector3 position=actor.Body.transform.position;
                float moved=Vector3.Distance(lastPosition,position);
                lastPosition=position;
                double elapsed=Math.Min(probeAccumulator,0.25);
                probeAccumulator=0;
                lastObservation=o;
                if(!session.Advance(elapsed, moved, o)) { Cancel("Fishing model budget/conditions exhausted"); return; }
            } else o=lastObservation;
            Transform top=FishingNative.RodTop(actor.Body);
            // The run cancels when the float is beyond its reach from the rod tip, or when the
            // tip-to-float distance exceeds the line length by more than the break distance. For
            // example, a distance of 20, a line of 15 and a break distance of 4 give 5 > 4, so it
            // cancels.
            if(top==null || !FishingNative.TryLine(value,out float line) || !FishingNative.Finite(value.m_breakDistance) || value.m_breakDistance<0 || Vector3.Distance(top.position,value.transform.position)>value.m_maxDistance || Vector3.Distance(top.position,value.transform.position)-line>value.m_breakDistance)
            { Cancel("Native line boundary reached"); return; }
            Fish attached=value.GetCatch(); if(attached!=null && !ReferenceEquals(attached,target))
            { Cancel("Foreign or different fish attached"); return; }
            if(session.Stage==FishingStage.Waiting) {
                // The bite timeout is measured from waitSince, which AcceptNativeFloat sets.
                if(Time.time-waitSince>FishingSettings.BiteWait)
                { Cancel("No bite within the wait budget"); return; }
                Fish nibbler=FishingNative.Nibbler(value);
                // The empty body is intended: TryRebind's side effects retarget the run to a
                // different hookable nibbler.
                if(nibbler!=null && !ReferenceEquals(nibbler,target) && FishingNative.CanHook(value,nibbler)
                   && TryRebind(nibbler,value)) { }
                // Hooking costs stamina priced in non-hooked mode. If pricing fails or spending
                // would break the reserve, the method returns without cancelling and tries again
                // on the next step.
                if(FishingNative.CanHook(value,target)) {
                    if(!FishingRuntimeRules.TryReelPrice(dt, actor.Body.GetSkillFactor(Skills.SkillType.Fishing),
                        value.m_pullStaminaUse, value.m_pullStaminaUseMaxSkillMultiplier, false, 0, 1, 0, 0,
                        value.m_pullLineSpeed, value.m_pullLineSpeedMaxSkill, false, out double hookCost, out double _)
                       || !actor.SpendRaw((float)hookCost, (float)policy.StaminaReserve))
                        return;
                    if(FishingNative.TryHook(value, target)) {
                        // BiteObserved and HookConfirmed are applied in that order. From the next
                        // step on, the Landing check below must pass or the run cancels.
                        if(!session.Apply(FishingSignal.BiteObserved, o) || !session.Apply(FishingSignal.HookConfirmed, o)) { Cancel("Hook model refused"); return; }
                        everHooked=true; Status="Reeling actual hooked fish";
                    }
                }
                else FishingNative.Leash(value, top.position);
                return;
            }
            if(session.Stage!=FishingStage.Landing || !ReferenceEquals(value.GetCatch(),target))
            { Cancel("Native hook vanished"); return; }
            float skill=actor.Body.GetSkillFactor(Skills.SkillType.Fishing);
            // Pulling depends on current and maximum stamina, the reserve and the previous pulling
            // state.
            bool pulling=FishingReelRules.Pulling(actor.Stamina, actor.Body.GetMaxStamina(), policy.StaminaReserve, wasPulling);
            wasPulling=pulling;
            // While pulling, the cost includes the rod's pull use and the fish's own stamina use.
            // Escape state, fish quality and skill also go into the price. A refused price or an
            // unaffordable cost loses the fish.
            if(!FishingRuntimeRules.TryReelPrice(dt, skill, pulling?value.m_pullStaminaUse:0,
                value.m_pullStaminaUseMaxSkillMultiplier, true, pulling ? target.GetStaminaUse() : 0,
                source.m_itemData.m_quality, value.m_hookedStaminaPerSec,
                value.m_hookedStaminaPerSecMaxSkill, value.m_pullLineSpeed,
                value.m_pullLineSpeedMaxSkill, target.IsEscaping(),
                out double cost, out double line2) || !actor.SpendRaw((float)cost, (float)policy.StaminaReserve))
            { Cancel("Actual reel cost refused: the fish is lost"); return; }
            // The inventory is persisted about once per accumulated second of reeling.
            persistAccumulator+=dt;
            if(persistAccumulator>=1)
            { persistAccumulator=0; if(!actor.PersistInventory()) { Cancel("Reel save refused"); return; } }
            if(pulling) {
                // Reel shortens the line to the priced length line2, and the skill timer can raise
                // Fishing by one.
                if(!FishingNative.Reel(value, top.position, (float)line2))
                { Cancel("Actual reel line refused"); return; }
                if(FishingReelRules.SkillTick(ref skillTimer, dt, true)) actor.Body.RaiseSkill(Skills.SkillType.Fishing,1);
            }
            else FishingNative.Leash(value, top.position);
            FishingNative.PullToFish(value,target);
            // Landing happens once at most 0.5 m of line remains and the fish is within 1 m of the
            // rod tip.
            if(FishingNative.TryLine(value,out float remaining) && remaining<=0.5f && Vector3.Distance(top.position,target.transform.position)<=1.0f)
                Land(value,o);
        }

        /// <summary>
        /// Durable order: prepare the intent, save it and confirm; take the one-shot permit and
        /// save; tag the fish item; pick it up; prove the inventory change; persist; save and
        /// confirm the commit; save the statement; the session accepts it; clear the marker.
        /// Failures after the session's LandConfirmed go through Fail and are not retried.
        /// </summary>
        private void Land(FishingFloat value, FishingObservation observation) {
            if(session==null || guard==null || target==null || source==null || request==null || !source.CanPickup(true) || !session.Apply(FishingSignal.LandConfirmed, observation))
            { Cancel("Landing evidence unavailable"); return; }
            ZNetView sourceView = source.GetComponent<ZNetView>();
            if (sourceView == null || !sourceView.IsValid() || !sourceView.IsOwner())
            { Cancel("Catch source owner lost"); return; }
            var scope=new FishingCatchScope(session.World, session.Actor, session.RunId, session.AttemptToken, request.Fish, request.Fish, value.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), target.GetZDOID().ToString());
            string receipt=Guid.NewGuid().ToString("N");
            int before=FishingNative.Count(actor.Body.GetInventory(),request.Fish);
            ZDOID nativeFishId=target.GetZDOID();
            if(!guard.TryPrepare(Provenance(scope),receipt,1,before) || !SaveGuard(out FishingCatchDurableAck intentAck)
               || !guard.ConfirmIntentDurable(intentAck) || !guard.TryTakeCatchPermit(Provenance(scope)) || !SaveGuard(out FishingCatchDurableAck permitAck))
            { Fail("Catch intent/one-shot permit unconfirmed"); return; }
            ItemDrop.ItemData caught=source.m_itemData;
            // A null custom-data map, or one that already holds a receipt tag, is refused.
            if(caught.m_customData==null || caught.m_customData.ContainsKey(ReceiptTag))
            { Fail("Catch has a foreign receipt"); return; }
            caught.m_customData.Add(ReceiptTag,receipt);
            // 300 is the same weight ceiling the observation reports as MaximumWeight.
            if(!actor.CanAccept(caught,1) || actor.Body.GetInventory().GetTotalWeight()+caught.GetWeight(1)>300 || !FishingNative.PersistDrop(source))
            { Fail("Tagged catch capacity/source save refused"); return; }
            try { source.Pickup(actor.Body); }
            catch { Fail("Native NPC pickup failed; no retry"); return; }
            int after=FishingNative.Count(actor.Body.GetInventory(),request.Fish);
            int actualTagged=0;
            // Stacks carrying this run's receipt value are summed, and the proof below requires
            // exactly 1.
            foreach(ItemDrop.ItemData item in actor.Body.GetInventory().GetAllItems())
                if(FishingNative.Prefab(item)==request.Fish && item.m_customData.TryGetValue(ReceiptTag,out string found) && found==receipt)
                    actualTagged+=item.m_stack;
            // The fish counts as destroyed when the scene can no longer find the id captured
            // before pickup.
            bool nativeFishDestroyed=ZNetScene.instance!=null && ZNetScene.instance.FindInstance(nativeFishId)==null;
            if(!guard.RecordInventory(new FishingCatchInventoryProof {Scope=scope,ReceiptId=receipt,Units=1,
                    Before=before,After=after,NativeFishDestroyed=nativeFishDestroyed,
                    ActualTaggedReceiptMatches=actualTagged==1})
               || !actor.PersistInventory() || !SaveGuard(out FishingCatchDurableAck commitAck)
               || !guard.ConfirmCommitDurable(commitAck, out FishingInventoryReceipt statement) || statement==null
               || !SaveGuard(out FishingCatchDurableAck statementAck) || !session.AcceptReceipt(statement) || !SaveMarker(""))
            { Fail("Catch/inventory durable receipt unconfirmed; no retry"); return; }
            // live is cleared before cleanup, so a later Cancel only updates Status.
            totalCaught++; live=false; Status="One real tagged fish saved in NPC inventory";
            CleanupFloat();
        }

        /// <summary>
        /// Builds a fresh evidence snapshot on each call, so the prepare and permit calls in Land
        /// each see current conditions. Threat evidence must be zero threats and at most 0.25 s
        /// old.
        /// </summary>
        private FishingCatchProvenance Provenance(FishingCatchScope scope) => new FishingCatchProvenance {
            Scope=scope,DriverEnabled=FishingSettings.Enabled,OwnerConfirmed=actor.Ready,
            RegisteredOwnFloat=ownFloat!=null && FishingNativeOwnership.Matches(this,ownFloat,actor.Body),
            NativeOwnerIsActor=ownFloat!=null && ReferenceEquals(FishingNative.Owner(ownFloat),actor.Body),
            NativeGetCatchMatches=ownFloat!=null && ReferenceEquals(ownFloat.GetCatch(),target),
            ThreatFree=threats==0 && Time.time-threatTime<=0.25f,DaylightConfirmed=!FishingSettings.DaylightOnly || (EnvMan.instance!=null && !EnvMan.IsNight()),
            InventoryUnlocked=!actor.Held
        };
        /// <summary>
        /// With DaylightOnly set, a missing EnvMan counts as night.
        /// </summary>
        private bool NightNow()=>FishingSettings.DaylightOnly && (EnvMan.instance==null || EnvMan.IsNight());
        /// <summary>
        /// newRun adds the pending-inventory hold to the gate. SinglePlayer means this ZNet has no
        /// peer connections.
        /// </summary>
        private FishingRuntimeAdmission Admission(bool newRun) {
            FishingRuntimeAdmission value=FishingRuntimeRules.Admit(new FishingRuntimeGate {
                Enabled=FishingSettings.Enabled,ExactActor=actor!=null && FishingActor.Exact(actor.Body),LocalOwner=actor!=null && actor.View!=null && actor.View.IsValid() && actor.View.IsOwner(),
                SinglePlayer=ZNet.instance!=null && ZNet.instance.GetPeerConnections()==0,Permission=actor!=null && Permitted(),StateReady=actor!=null && actor.Ready,
                Alive=actor!=null && !actor.Body.IsDead(),ThreatFresh=threats>=0 && Time.time>=threatTime && Time.time-threatTime<=0.25f,Threat=threats!=0,
                Night=NightNow(),Pending=newRun && InventoryHoldRequired,InventoryHeld=actor==null || actor.Held,Grounded=actor!=null && actor.Body.IsOnGround(),Swimming=actor==null || actor.Body.IsSwimming()});
            if(value!=FishingRuntimeAdmission.Ready) LastRefusal=value;
            return value;
        }
        /// <summary>
        /// The commander stored on the actor's ZDO must equal the living local player's id.
        /// </summary>
        private bool Permitted()=>orderToken!=0 && Player.m_localPlayer!=null && !Player.m_localPlayer.IsDead() && actor.View.GetZDO().GetLong("lc_commander", 0L)==Player.m_localPlayer.GetPlayerID();
        private string World()=>ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture);
        private string ActorId()=>actor.Body.GetZDOID().ToString();
        /// <summary>
        /// Combines the last command with the item count, for example "42/17". It changes when the
        /// number of item entries changes, not when stack sizes do.
        /// </summary>
        private string InventoryToken()=>actor.View.GetZDO().GetLong("lc_last_command",0L).ToString(System.Globalization.CultureInfo.InvariantCulture)+"/"+actor.Body.GetInventory().GetAllItems().Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        private static int Solids()=>UnityEngine.LayerMask.GetMask("Default","terrain","piece","static_solid");
        /// <summary>
        /// Casts a ray 1.5 m down from 0.25 m above the feet. wet defaults to true, and it is also
        /// true when swimming, when the water level is not finite, or when water lies above the
        /// ground hit. The result depends only on slope being at most 35 degrees; the caller
        /// records wet.
        /// </summary>
        private bool TryShore(out float slope,out bool wet){
            slope=float.NaN;
            wet=true;
            if(!UnityEngine.Physics.Raycast(actor.Body.transform.position + Vector3.up*0.25f,Vector3.down,out RaycastHit hit,1.5f,Solids())) return false;
            WaterVolume volume=null;
            float surface=Floating.GetWaterLevel(hit.point,ref volume);
            slope=UnityEngine.Vector3.Angle(hit.normal,UnityEngine.Vector3.up);
            wet=actor.Body.IsSwimming() || !FishingNative.Finite(surface) || surface>hit.point.y;
            return FishingNative.Finite(slope) && slope<=35f;
        }

        private bool TryProbe(Fish fish, ItemDrop drop, ItemDrop.ItemData baitItem, FishingFloat floatFacts,
            out FishingCatalog facts, out FishingRequest req, out FishingObservation observation)
        {
            facts=null; req=null; observation=null;
            // Hooked fish skip the water check. Every other fish must have water at its position.
            if(rod==null || fish==null || drop==null || drop.m_itemData==null || (!fish.IsHooked() && !FishingNative.TryWater(fish,fish.transform.position,out float _,out float _)) || !FishingNative.Compatible(fish,baitItem) || !FishingNative.Finite(floatFacts.m_maxDistance) || floatFacts.m_maxDistance<=0)
                return false;
            var fishView=fish.GetComponent<ZNetView>();
            if(fishView==null || !fishView.IsValid() || !fishView.IsOwner()) return false;
            string fishPrefab=FishingNative.Prefab(drop.m_itemData), rodPrefab=FishingNative.Prefab(rod), baitPrefab=FishingNative.Prefab(baitItem);
            string biome=Heightmap.FindBiome(fish.transform.position).ToString();
            FishingItemFact Item(ItemDrop.ItemData i,string term)=>new FishingItemFact{Prefab=FishingNative.Prefab(i),Kind=term,
                Animation=i.m_shared.m_animationState.ToString(),AmmoFamily=i.m_shared.m_ammoType,Name=i.m_shared.m_name,Weight=i.m_shared.m_weight,
                MaximumStack=i.m_shared.m_maxStackSize,Source="live:"+ActorId()+"/ItemData/"+FishingNative.Prefab(i)};
            try {
            // The catalog holds three item facts and one habitat fact pinned to this fish's exact
            // biome and altitude. Any exception while building it makes the probe fail.
            facts=FishingCatalog.Create(new[] {
                Item(drop.m_itemData,"Fish"), Item(rod,"TwoHandedWeapon"), Item(baitItem,"Ammo") },
                new[] { new FishingHabitatFact {
                Fish=fishPrefab,SpawnId="loaded/"+fish.GetZDOID().ToString(),Source="live:loaded Fish/ZDO/Heightmap.FindBiome",
                Enabled=true,Biomes=new[]{biome},AltitudeMinimum=fish.transform.position.y,AltitudeMaximum=fish.transform.position.y
                }
                });
            } catch { return false; }
            req=new FishingRequest {Fish=fishPrefab,Rod=rodPrefab,Bait=baitPrefab};
            Inventory inventory=actor.Body.GetInventory();
            observation=new FishingObservation {Fish=fishPrefab,Rod=rodPrefab,Bait=baitPrefab,Biome=biome,
                RodCount=FishingNative.Count(inventory,rodPrefab),BaitCount=FishingNative.Count(inventory,baitPrefab),
                Threat=threats!=0,Stamina=actor.Stamina,CurrentWeight=inventory.GetTotalWeight(),MaximumWeight=300,
                CastDistance=Vector3.Distance(actor.Body.transform.position,fish.transform.position),BaitCompatible=true,DepthEligible=true,
                MaximumCastReach=floatFacts.m_maxDistance,
                CompatibilitySource="live:Fish.m_baits/m_bait/m_chance",DepthSource="live:Fish.GetPointDepth/GetWaterLevel/minDepth/maxDepth/height",
                ReachSource="live:FishingFloat.m_maxDistance"};
            // Casting rules apply when there is no session yet or the session is still in the
            // Casting stage.
            return FishingRules.Evaluate(facts,req,policy,observation,session==null || session.Stage==FishingStage.Casting)==FishingReadiness.Ready;
        }
        /// <summary>
        /// Writes the value, persists, and succeeds only if reading the key back returns the same
        /// string.
        /// </summary>
        private bool SaveMarker(string value) {
            if(!actor.Ready) return false;
            actor.View.GetZDO().Set(PendingKey, value);
            return actor.PersistInventory() && actor.View.GetZDO().GetString(PendingKey, "")==value;
        }
        /// <summary>
        /// Returns the decoded ledger only when it belongs to the current world and actor.
        /// </summary>
        private FishingReceiptGuardSnapshot SavedLedger() {
            if(actor==null || actor.View==null || !actor.View.IsValid() || ZNet.instance==null) return null;
            var snapshot=FishingRuntimeJournal.Decode(actor.View.GetZDO().GetByteArray(LedgerKey,null));
            return snapshot!=null && snapshot.World==World() && snapshot.Actor==ActorId() ? snapshot : null;
        }
        /// <summary>
        /// Captures, encodes, writes, persists and reads back. The ack reports success only if the
        /// bytes match and the decoded digest and revision equal the captured ones. The ack is
        /// produced even on failure, with acknowledged set to false.
        /// </summary>
        private bool SaveGuard(out FishingCatchDurableAck ack) {
            ack=default; if(guard==null || !actor.Ready) return false;
            FishingReceiptGuardSnapshot snapshot=guard.Capture(); byte[] first=FishingRuntimeJournal.Encode(snapshot); if(first==null) return false;
            actor.View.GetZDO().Set(LedgerKey,first);
            bool saved=actor.PersistInventory();
            byte[] second=actor.View.GetZDO().GetByteArray(LedgerKey,null);
            var read=FishingRuntimeJournal.Decode(second);
            bool acknowledged=saved && FishingRuntimeJournal.Same(first,second) && read!=null && read.Digest==snapshot.Digest && read.Revision==snapshot.Revision;
            ack=new FishingCatchDurableAck(snapshot.World,snapshot.Actor,snapshot.Run,snapshot.Revision,snapshot.Digest,acknowledged);
            return acknowledged;
        }
        /// <summary>
        /// Acts only when a pending marker exists. FishingReelRules decides from flight and ledger
        /// state, and a Clear result writes an empty marker.
        /// </summary>
        private void ResolveMarker() {
            if(actor==null || actor.View==null || !actor.View.IsValid() || !actor.Ready || ZNet.instance==null) return;
            bool pending=!string.IsNullOrEmpty(actor.View.GetZDO().GetString(PendingKey, ""));
            if(!pending) return;
            byte[] bytes=actor.View.GetZDO().GetByteArray(LedgerKey,null);
            bool hasLedger=bytes!=null && bytes.Length!=0;
            FishingReceiptGuardSnapshot captured=hasLedger ? SavedLedger() : null;
            if(FishingReelRules.ResolveMarker(pending,Flying,hasLedger,
               captured!=null,captured!=null && captured.Pending!=null)==FishingMarkerAction.Clear) SaveMarker(""); }
        /// <summary>
        /// Runs reconciliation only when no cast or float exists and no run is live.
        /// </summary>
        internal void ReconcileAfterReload() { if(actor!=null && !Flying && !live) ResolveMarker(); }
        /// <summary>
        /// Refused while a cast or float exists. It clears the marker and writes an empty ledger,
        /// which CatchHeld reads as nothing held, and then drops the guard.
        /// </summary>
        internal bool ManualRelease() {
            if(actor==null || Flying || !actor.Ready) return false;
            live=false; actor.View.GetZDO().Set(PendingKey,"");
            actor.View.GetZDO().Set(LedgerKey, Array.Empty<byte>());
            guard=null;
            Status="Fishing record released by the owner";
            return actor.PersistInventory();
        }
        /// <summary>
        /// Adds one new bait from its prefab rather than restoring the debited item. It persists
        /// only if the count rose by exactly one.
        /// </summary>
        private void ReturnBait() {
            if(!FishingSettings.ReturnUnusedBait || request==null || actor==null || !actor.Ready || ZNetScene.instance==null) return;
            var prefab=ZNetScene.instance.GetPrefab(request.Bait); var inventory=actor.Body.GetInventory();
            if(prefab==null) return;
            int before=FishingNative.Count(inventory,request.Bait);
            if(before<0 || !inventory.CanAddItem(prefab,1)) return;
            try { inventory.AddItem(prefab,1); }
            catch { return; }
            if(FishingNative.Count(inventory,request.Bait)==before+1) actor.PersistInventory();
        }
        /// <summary>
        /// Status is always updated, but the teardown runs only while live. StopSerial counts real
        /// stops. The bait decision reads the stage before session.Cancel runs. The guard is
        /// stopped and saved before the float and cast are removed, and the marker is resolved
        /// last.
        /// </summary>
        public void Cancel(string reason) {
            if(actor==null) return;
            Status=reason; if(!live) return;
            live=false;
            StopSerial++;
            FishingStage stage=session!=null ? session.Stage : default(FishingStage);
            bool returnBait=baitTaken && FishingReelRules.ShouldReturnBait(stage,everHooked,guard!=null && guard.PendingCount>0,baitTaken);
            session?.Cancel();
            guard?.Stop(FishingCatchGuardStop.Cancelled);
            if(guard!=null && actor.Ready) SaveGuard(out FishingCatchDurableAck ack);
            CleanupFloat();
            CleanupCast();
            if(returnBait) ReturnBait();
            ResolveMarker(); }
        private bool Refuse(string reason){Status=reason;return false;}
        /// <summary>
        /// Used once live may be set, so the stop also goes through Cancel's teardown.
        /// </summary>
        private bool Fail(string reason){Cancel(reason+"; pending intent held for reconciliation");return false;}
        /// <summary>
        /// ReferenceEquals sees the field even when Unity's overloaded null check already reports
        /// the float as destroyed.
        /// </summary>
        private void CleanupFloat() {
            if(ReferenceEquals(ownFloat,null)) return;
            FishingFloat value=ownFloat; ownFloat=null;
            if(value==null) {
                // The native object may already have been destroyed by Unity.
                // Still remove the static identity record and return.
                FishingNativeOwnership.Unregister(this,value);
                return;
            }
            ZNetView view=value.GetComponent<ZNetView>();
            // Only the owner of a valid view releases the fish, destroys the float and unregisters
            // it.
            if(view!=null && view.IsValid() && view.IsOwner()) { FishingNative.Release(value,target); view.Destroy(); FishingNativeOwnership.Unregister(this,value); }
        }
        /// <summary>
        /// Clears the field before handing the projectile to the bridge for destruction.
        /// </summary>
        private void CleanupCast() { if(ReferenceEquals(ownCast,null)) return; Projectile value=ownCast; ownCast=null; FishingCastBridge.DestroyOwn(value,this); }
        /// <summary>
        /// Ends any live run through Cancel. A marker stays stored unless ResolveMarker's rules
        /// clear it.
        /// </summary>
        private void OnDestroy() { Cancel("Fishing actor destroyed; unresolved intent retained"); }
    }
}
