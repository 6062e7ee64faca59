/*
 * Drives a companion's building plan from preview to finished structure. A preview search tries
 * offsets from a requested point and writes each candidate into the plan, checking that zones are
 * loaded, the ground is level, which pieces already stand and whether each part can be placed. A
 * commit checks prerequisites, materials and the hammer, then marks the plan Active. Evaluate is
 * then called each tick with a time step and moves one part at a time through Planned, Prepared,
 * Paid, Placed and Confirmed, flushing the journal between steps. Reconcile settles an interrupted
 * debit or placement, either inside Evaluate or through EvaluateRecovery. Fields such as plan,
 * checkTimer, placedAt and recovery carry state between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Splatform;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Native, claimed, and explicitly non-finishable living-build behavior.</summary>
    public sealed partial class CompanionBuilding : MonoBehaviour
    {
        /// <summary>
        /// Resets the plan to the given origin plus per-part offsets, so relative must have at
        /// least one entry per plan part, in the same order. Every part goes back to Planned with
        /// an empty ObjectId, which discards any standing pieces adopted while inspecting a
        /// candidate.
        /// </summary>
        private void RestoreGeometry(Vector3 origin, Vector3[] relative)
        {
            plan.OriginX=origin.x; plan.OriginY=origin.y; plan.OriginZ=origin.z;
            for(int i=0;i<plan.Parts.Count;i++)
            {
                BuildingPart part=plan.Parts[i]; Vector3 point=origin+relative[i];
                part.X=point.x; part.Y=point.y; part.Z=point.z; part.Status=BuildingPartStatus.Planned; part.ObjectId="";
            }
        }

        /// <summary>
        /// Returns an empty string when there is no plan or nothing was found standing, and
        /// otherwise text that starts with a space. Example: 10 parts with 3 existing gives planned
        /// = 7 and the partly-standing text with 3, 10, 7; 10 existing out of 10 gives the
        /// all-standing text.
        /// </summary>
        private string StandingNote()
        {
            if(plan==null||plan.ExistingCount==0)return "";
            int planned=plan.Parts.Count-plan.ExistingCount;
            return planned==0?" "+BuildingLiveText.Format("bld.preview.all_standing",plan.Parts.Count)
                :" "+BuildingLiveText.Format("bld.preview.partly_standing",plan.ExistingCount,plan.Parts.Count,planned);
        }

        /// <summary>
        /// Returns the index of the winning attempt and sets admitted to that candidate. It returns
        /// -2 when held reports false, and -1 when the attempts run out or the time budget stops
        /// the search. Reasons for rejected candidates go into tally. Each inspection rewrites the
        /// plan's origin and parts, so after -1 or -2 the plan still holds the last candidate that
        /// was tried.
        /// </summary>
        private int FindSite(Vector3 requested,Vector3[] relative,int attempts,Func<bool> held,BuildingSiteTally tally,out Vector3 admitted)
        {
            admitted=requested;
            Stopwatch stanceTimer=Stopwatch.StartNew();
            // The attempt count is capped by BuildingSiteSearch.AttemptLimit whatever the attempts
            // argument is.
            for(int attempt=0;attempt<Math.Min(attempts,BuildingSiteSearch.AttemptLimit);attempt++)
            {
                if(!held())return -2;
                // The first attempt always runs; later attempts stop once 80 ms have passed and
                // set TimeStopped on the tally, which bounds how long one call can spend.
                if(attempt>0&&stanceTimer.ElapsedMilliseconds>80){tally.TimeStopped=true;break;}
                BuildingSiteSearch.Offset(attempt,plan.Yaw,out float dx,out float dz);
                Vector3 candidate=requested+new Vector3(dx,0f,dz);
                if(!TryInspectPreviewSite(candidate,relative,out string reason)){tally.Add(reason);continue;}
                // held is checked again after the inspection, so a release during the check still
                // returns -2 instead of a site.
                if(!held())return -2;admitted=candidate;return attempt;
            }
            return -1;
        }

        /// <summary>
        /// Writes the candidate into the plan as a side effect. The origin takes the ground height
        /// at the candidate, and each part takes its offset position at its own ground height. A
        /// part with a matching standing piece becomes Existing; every other part must pass
        /// CheckPlacement. The method stops at the first failing part and leaves the parts before
        /// it already updated.
        /// </summary>
        private bool TryInspectPreviewSite(Vector3 candidate,Vector3[] relative,out string reason)
        {
            reason="Preview недоступен: текущий участок не загружен";
            // The default reason covers all of these early refusals: no plan, no zone system, an
            // unloaded zone, no ground hit, or a ground height that is not finite.
            if(plan==null||ZoneSystem.instance==null||!ZoneSystem.instance.IsZoneLoaded(candidate)||!Ground(candidate,out float ground)||!BuildingPlan.Finite(ground))return false;
            plan.OriginX=candidate.x;plan.OriginY=ground;plan.OriginZ=candidate.z;
            for(int partIndex=0;partIndex<plan.Parts.Count;partIndex++)
            {
                BuildingPart part=plan.Parts[partIndex];Vector3 point=candidate+relative[partIndex];
                part.Status=BuildingPartStatus.Planned;part.ObjectId="";
                if(!ZoneSystem.instance.IsZoneLoaded(point)||!Ground(point,out float height)||!BuildingPlan.Finite(height)){reason="Preview недоступен: текущий участок не загружен";return false;}
                // Each part's ground must be within 0.25 of the origin's ground. Example: origin
                // 10.0 and a part at 10.3 differ by 0.3, so the site is refused as uneven.
                if(Math.Abs(height-ground)>0.25f){reason="Участок неровный: перепад высоты больше допустимого";return false;}
                part.X=point.x;part.Y=height;part.Z=point.z;
                Piece standing=FindStanding(partIndex,part);
                // A standing piece makes the part Existing, so it is neither built nor paid for,
                // and the piece's ZDO uid is recorded as its ObjectId.
                if(standing!=null){part.Status=BuildingPartStatus.Existing;part.ObjectId=standing.GetComponent<ZNetView>().GetZDO().m_uid.ToString();}
                else if(!CheckPlacement(part,false,out reason))return false;
            }
            reason="";return true;
        }

        /// <summary>
        /// The first guard line returns false without recording anything. Every later refusal
        /// stores a reason on the plan, flushes, and refreshes the body status.
        /// </summary>
        public bool CommitPreview(Player commander)
        {
            if(!Owned||!body.CanInteractLocally()||commander!=Player.m_localPlayer||!EnsureLoaded()||PersistenceError||plan==null||plan.Status!=BuildingStatus.Previewed)return false;
            BuildingPlan previewed=plan;
            DateTime now=DateTime.UtcNow;
            if(previewed.ExpirePreview(now.Ticks)){Flush();body.Status=Summary;return false;}
            // Every part adopted as Existing during the preview must still verify; if one no
            // longer does, the commit is refused.
            foreach(BuildingPart standing in previewed.Parts.Where(p=>p.Status==BuildingPartStatus.Existing))
                if(!VerifyPart(standing,out string whyGone)){plan.Reason=Limit(BuildingLiveText.Format("bld.reason.standing_lost",whyGone));Flush();body.Status=Summary;return false;}
            // Only Planned parts will be built, so only they go through the prerequisite probe,
            // the placement re-check and the hammer lookup.
            var native=previewed.Parts.Where(p=>p.Status==BuildingPartStatus.Planned).ToList();
            if(native.Count>0)
            {
                BuildingPrerequisiteReport prerequisite=BuildingPrerequisiteProbe.Check(body,native);
                // The short text becomes the plan reason, and the detail is kept as advice tied to
                // that reason.
                if(!prerequisite.Ready){plan.Reason=Limit(prerequisite.Short);advice=prerequisite.Detail;adviceFor=plan.Reason;Flush();body.Status=Summary;return false;}
            }
            foreach(BuildingPart part in native)
                if(!CheckPlacement(part,false,out string why)){plan.Reason=why;Flush();body.Status=Summary;return false;}
            Inventory inventory=body.GetInventory();
            // Costs are checked for every entry Costs() returns; a cheated item or any shortfall
            // refuses the commit, and nothing is spent here.
            foreach(KeyValuePair<string,int> cost in Costs())
            {
                if(inventory.ItemCheated(cost.Key,-1,true)){plan.Reason=BuildingLiveText.Get("bld.reason.cheated");Flush();body.Status=Summary;return false;}
                if(inventory.CountItems(cost.Key,-1,true)<cost.Value){plan.Reason=BuildingLiveText.Format("bld.reason.no_materials",MaterialName(cost.Key),cost.Value);Flush();body.Status=Summary;return false;}
            }
            // The hammer is looked up against the first native part only.
            if(native.Count>0&&FindHammer(native[0])==null){plan.Reason=BuildingLiveText.Get("bld.reason.no_hammer");Flush();body.Status=Summary;return false;}
            // Clearing recovery keeps the first Evaluate tick from reconciling a freshly committed
            // plan. If Flush fails, false is returned and the body status is not refreshed.
            plan.Status=BuildingStatus.Active;plan.Reason="";plan.Record("explicit E commit");recovery=false;
            if(!Flush())return false;
            body.Status=Summary;return true;
        }

        /// <summary>
        /// Runs one tick of an active plan. It returns true when the companion should move toward
        /// destination and false when it should stay, and status carries the text to show. At most
        /// one part advances per call, and the main checks run at most every 0.5 seconds through
        /// checkTimer.
        /// </summary>
        public bool Evaluate(float dt,out Vector3 destination,out string status)
        {
            destination=transform.position;status=Summary;
            // Structure handling runs first; if it handled the tick, its destination and status
            // are used and structureMoves is returned.
            if(Owned&&EnsureLoaded()&&!PersistenceError&&StructureTick(dt,out bool handled,out destination,out status)&&handled)return structureMoves;
            destination=transform.position;status=Summary;
            if(!Owned||!EnsureLoaded()||PersistenceError||plan==null||plan.Status!=BuildingStatus.Active)return false;
            // Steps that are not finite or fall outside (0, 1] are ignored, so one bad value
            // cannot add a large amount of build time.
            if(!BuildingPlan.Finite(dt)||dt<=0f||dt>1f)return false;
            if(!TryDeliverMemory()){status=BuildingLiveText.Get("bld.status.saving_result");return false;}
            // Elapsed is clamped at 601, just past the 600-second limit, and the plan is blocked
            // once it goes over 600.
            plan.Elapsed=Math.Min(601f,plan.Elapsed+dt);
            if(plan.Elapsed>600f){MarkBlocked(BuildingLiveText.Get("bld.reason.time_limit"));status=Summary;return false;}
            // While standing pieces are being re-verified, the check runs every 0.5 seconds.
            // Result 1 means wait near standingWatch, and result 2 ends the tick.
            if(reverifyPending)
            {
                standingTimer-=dt;
                if(standingTimer<=0f)
                {
                    standingTimer=0.5f;
                    int result=ReverifyStanding(out standingWatch);
                    standingWaiting=result==1;
                    if(result==2){status=Summary;return false;}
                }
                if(reverifyPending&&standingWaiting){destination=standingWatch;status=BuildingLiveText.Get("bld.status.reverify");return true;}
            }
            // The next part is the first one that is neither Confirmed nor Existing, so parts are
            // worked strictly in list order.
            int index=plan.Parts.FindIndex(p=>p.Status!=BuildingPartStatus.Confirmed&&p.Status!=BuildingPartStatus.Existing);
            // Completion requires every part to verify again; the first failure marks that part
            // Lost and blocks the plan. The completion time and memory description are set only
            // when BuiltCount > 0; otherwise they are 0 and empty.
            if(index<0)
            {
                foreach(BuildingPart part in plan.Parts)
                    if(!VerifyPart(part,out string why)){part.Status=BuildingPartStatus.Lost;MarkBlocked(why);status=Summary;return false;}
                for(int i=0;i<plan.Parts.Count;i++)CapturePartReceipt(i);
                plan.Status=BuildingStatus.Completed;
                plan.Record("postconditions: every native piece exists and has support");
                plan.CompletedUtcTicks=plan.BuiltCount>0?DateTime.UtcNow.Ticks:0;
                plan.CompletionMemoryDescription=plan.BuiltCount>0?BuildingMemoryReceipt.CompletionDescription(plan):"";
                if(Flush())TryDeliverMemory();
                status=Summary;return false;
            }
            BuildingPart current=plan.Parts[index];destination=ApproachFor(current);
            // Between checks the companion keeps walking only if the part is still Planned.
            // Example: checkTimer 0.3 with dt 0.1 becomes 0.2, and the method returns early.
            checkTimer-=dt;if(checkTimer>0f){status=BuildingLiveText.Format("bld.status.checking_part",index+1);return current.Status==BuildingPartStatus.Planned;}
            checkTimer=0.5f;
            try
            {
                // In recovery mode an in-flight part is reconciled only from within reach, so the
                // companion walks there first.
                if(recovery)
                {
                    if(current.Status==BuildingPartStatus.Prepared||current.Status==BuildingPartStatus.Paid||current.Status==BuildingPartStatus.Placed)
                        if(Vector3.Distance(transform.position,Position(current))>ReachFor(current)){status=BuildingLiveText.Get("bld.status.reconcile_walk");return true;}
                }
                if(recovery&&!Reconcile(index,current)){status=Summary;return false;}
                recovery=false;
                if(current.Status==BuildingPartStatus.Lost){MarkBlocked(BuildingLiveText.Get("bld.reason.part_lost"));status=Summary;return false;}
                if(current.Status==BuildingPartStatus.Placed)
                {
                    // A placed piece gets 2.5 seconds to settle before it is confirmed.
                    if(Time.time-placedAt<2.5f){status=BuildingLiveText.Get("bld.status.support_wait");return false;}
                    ConfirmVerifiedPart(index,"confirmed ");
                    status=Summary;return false;
                }
                // A Planned part whose slot now holds a matching piece is adopted instead of
                // built.
                if(current.Status==BuildingPartStatus.Planned&&AdoptStanding(index,current)){status=Summary;return false;}
                if(current.Status==BuildingPartStatus.Planned&&StructureExitHolds(index,false,out string exitStatus,out bool exitMoves))
                {
                    status=exitStatus;return exitMoves;
                }
                if(Vector3.Distance(transform.position,Position(current))>ReachFor(current)){status=BuildingLiveText.Format("bld.status.walking_part",index+1);return true;}
                // Within reach, any status other than Planned at this point means an operation was
                // left unresolved, and the plan is blocked.
                if(current.Status!=BuildingPartStatus.Planned){MarkBlocked(BuildingLiveText.Get("bld.reason.unfinished_operation"));status=Summary;return false;}
                // On a placement refusal, an obstruction reason first tries walking to get sight
                // of the part, then structure-site waiting, then a replan. The plan is blocked
                // only when the replan fails.
                if(!CheckPlacement(current,true,out string fit))
                {
                    if(fit=="Часть закрыта стеной, грунтом или препятствием" && SightWalk(index, current, out string walk)){status=walk;return true;}
                    if(StructureSiteWaits(index,current,fit,out string wait)){status=wait;return false;}
                    if(!TryReplanSite(fit,out string repaired)){MarkBlocked(ExplainBlocked(fit,repaired));}
                    status=Summary;return false;
                }
                transientRefusals=0;ResetSight();siteWatch.Clear();
                if(StructureExitHolds(index,true,out string immediateExitStatus,out bool immediateExitMoves))
                {
                    status=immediateExitStatus;return immediateExitMoves;
                }
                ItemDrop.ItemData hammer=FindHammer(current);
                if(!body.HoldsOwnRightHandItem(hammer)&&(!body.EquipItem(hammer,false)||!body.HoldsOwnRightHandItem(hammer))){MarkBlocked(BuildingLiveText.Get("bld.reason.hammer_hand"));status=Summary;return false;}
                // From here the steps form a journal. Prepared is flushed with the inventory hash
                // from before the debit, Charge debits, and Paid is flushed with the hash from
                // after it. Only then is the piece placed. After an interruption, Reconcile
                // compares these hashes with the current inventory.
                body.SaveState();
                // The body state must save cleanly before the operation is recorded as Prepared.
                if(body.PersistenceError||body.Survival.Failed){status=BuildingLiveText.Get("bld.status.state_not_saved");return false;}
                current.BeforeInventoryHash=InventoryHash();current.Status=BuildingPartStatus.Prepared;plan.Record("prepared "+plan.OperationId(index));
                if(!Flush())return false;
                Charge(current,hammer);current.AfterInventoryHash=InventoryHash();current.Status=BuildingPartStatus.Paid;
                body.SaveState();
                // The inventory hash read back from the saved ZDO must equal the hash taken after
                // the charge; otherwise the debit is treated as unconfirmed and the plan is
                // blocked.
                if(Hash(view.GetZDO().GetByteArray(InventoryKey,null))!=current.AfterInventoryHash||!Flush()){MarkBlocked(BuildingLiveText.Get("bld.reason.debit_unconfirmed"));status=Summary;return false;}
                plan.Record("paid "+plan.OperationId(index));if(!Flush())return false;
                PlaceNative(index,current,hammer);status=Summary;return false;
            }
            catch(Exception error){MarkBlocked(BuildingLiveText.Format("bld.reason.operation_stopped",error.Message));status=Summary;return false;}
        }

        /// <summary>
        /// Settles the first part left in Prepared, Paid or Placed, and does not check the plan
        /// status. It returns true only while walking to that part. A Placed part is confirmed once
        /// 2.5 seconds have passed since placedAt.
        /// </summary>
        public bool EvaluateRecovery(float dt,out Vector3 destination,out string status)
        {
            destination=transform.position;status=Summary;
            if(!Owned||!EnsureLoaded()||PersistenceError||plan==null||!BuildingPlan.Finite(dt)||dt<=0f||dt>1f)return false;
            if(!TryDeliverMemory()){status=BuildingLiveText.Get("bld.status.incomplete_saved");return false;}
            int index=plan.Parts.FindIndex(p=>p.Status==BuildingPartStatus.Prepared||p.Status==BuildingPartStatus.Paid||p.Status==BuildingPartStatus.Placed);
            if(index<0)return false;
            BuildingPart owed=plan.Parts[index];destination=ApproachFor(owed);
            if(Vector3.Distance(transform.position,Position(owed))>ReachFor(owed)){status=BuildingLiveText.Get("bld.status.reconcile_only");return true;}
            checkTimer-=dt;if(checkTimer>0f){status=BuildingLiveText.Get("bld.status.reconcile_journal");return false;}checkTimer=0.5f;
            try
            {
                // A Placed part is reconciled only when recovery is set; parts in Prepared or Paid
                // are always reconciled.
                if(owed.Status!=BuildingPartStatus.Placed||recovery)
                    if(!Reconcile(index,plan.Parts[index])){status=Summary;return false;}
                recovery=false;
                if(plan.Parts[index].Status==BuildingPartStatus.Placed&&Time.time-placedAt>=2.5f)ConfirmVerifiedPart(index,"recovery settled existing ");
                status=Summary;
                return false;
            }
            catch(Exception error){MarkBlocked(BuildingLiveText.Format("bld.reason.reconcile_failed",error.Message));status=Summary;return false;}
        }

        /// <summary>
        /// Settles one in-flight part. BuildingRecovery.Decide is given the journaled hashes, the
        /// current inventory hash and whether the piece exists. Returns true when the part is
        /// unchanged, or when it is settled and the flush succeeds; returns false when the plan is
        /// stopped or blocked.
        /// </summary>
        private bool Reconcile(int index,BuildingPart part)
        {
            Piece piece=FindPiece(index);string now=InventoryHash();
            BuildingRecoveryDecision decision=BuildingRecovery.Decide(part.Status,part.BeforeInventoryHash,part.AfterInventoryHash,now,piece!=null?1:0);
            // A Placed part with a recorded piece that is now missing, while the inventory matches
            // the post-debit hash, is marked Lost: the materials were spent and the piece is gone.
            if(part.Status==BuildingPartStatus.Placed&&piece==null&&part.ObjectId.Length>0&&now==part.AfterInventoryHash)
            {
                part.Status=BuildingPartStatus.Lost;MarkBlocked(BuildingLiveText.Get("bld.reason.paid_missing"));return Flush();
            }
            if(decision==BuildingRecoveryDecision.NoChange)return true;
            if(decision==BuildingRecoveryDecision.RetryUnpaid)
            {
                // The debit never happened, so the hashes are cleared and the part returns to
                // Planned for another attempt.
                part.Status=BuildingPartStatus.Planned;part.BeforeInventoryHash="";part.AfterInventoryHash="";plan.Record("unpaid prepared intent recovered");return Flush();
            }
            if(piece!=null&&(decision==BuildingRecoveryDecision.ChargeExisting||decision==BuildingRecoveryDecision.VerifyExisting))
            {
                // wasPlaced decides whether placedAt restarts: a part that was not already placed,
                // or any part during recovery, gets a fresh 2.5-second settle window.
                bool wasPlaced=part.Status==BuildingPartStatus.Placed||part.Status==BuildingPartStatus.Confirmed;
                if(decision==BuildingRecoveryDecision.ChargeExisting)
                {
                    ItemDrop.ItemData hammer=FindHammer(part);Piece prefab=Prefab(part);
                    if(prefab==null||hammer==null||!VerifyExisting(part,piece,out string existingReason)){MarkBlocked(BuildingLiveText.Get("bld.reason.existing_unconfirmed"));return false;}
                    Altarex.Valheim.LivingCompanion.Core.SurvivalNeeds needs=body.Survival.Needs;
                    // Survival needs postpone the debit: the plan is suspended with their reason
                    // and nothing is charged.
                    if(needs.RequiresRecovery||needs.RequiresShelter||needs.UnsafeEnvironment){Suspend(needs.Reason);plan.Reason=Limit(needs.Reason+BuildingLiveText.Get("bld.reason.debit_postponed"));Flush();return false;}
                    if(!CheckWorkingConditions(part,prefab,piece,out string condition)){MarkBlocked(condition);return false;}
                    if(!body.HoldsOwnRightHandItem(hammer)&&(!body.EquipItem(hammer,false)||!body.HoldsOwnRightHandItem(hammer))){MarkBlocked(BuildingLiveText.Get("bld.reason.hammer_hand_debit"));return false;}
                    Charge(part,hammer);part.AfterInventoryHash=InventoryHash();body.SaveState();
                    if(Hash(view.GetZDO().GetByteArray(InventoryKey,null))!=part.AfterInventoryHash){MarkBlocked(BuildingLiveText.Get("bld.reason.debit_not_saved"));return false;}
                }
                part.Status=BuildingPartStatus.Placed;part.ObjectId=piece.GetComponent<ZNetView>().GetZDO().m_uid.ToString();if(!wasPlaced||recovery)placedAt=Time.time;
                plan.Record("recovered physical "+plan.OperationId(index));return Flush();
            }
            // Any other outcome blocks the plan, including a charge or verify decision when no
            // piece is found.
            MarkBlocked(BuildingLiveText.Get("bld.reason.debit_maybe"));return false;
        }

        /// <summary>
        /// Stamina is quoted and checked against a reserve of 5 first, then each material is
        /// removed and recounted, then the stamina is spent, and last the hammer loses durability.
        /// Every failure throws, and both callers turn the exception into a blocked plan while the
        /// part keeps its journaled status.
        /// </summary>
        private void Charge(BuildingPart part,ItemDrop.ItemData hammer)
        {
            if(!Owned||!body.HoldsOwnRightHandItem(hammer))throw new InvalidOperationException(BuildingLiveText.Get("bld.error.hammer_missing"));
            if(!NativeStaminaPricing.TryBuildRaw(body,hammer,out RawStaminaCost quotedCost)
                || !body.TryStaminaQuote(quotedCost,out StaminaQuote quote)
                || !body.HaveQuotedStamina(quote,5f))
                throw new InvalidOperationException("Current build final SP quote/reserve unavailable before resource debit");
            Piece prefab=Prefab(part);
            foreach(KeyValuePair<string,int> cost in CostsOf(prefab))
            {
                int before=body.GetInventory().CountItems(cost.Key,-1,true);
                body.GetInventory().RemoveItem(cost.Key,cost.Value,-1,true);
                // Each material count must fall by exactly the cost; for example, 10 wood with a
                // cost of 4 must leave 6, or the debit throws.
                if(body.GetInventory().CountItems(cost.Key,-1,true)!=before-cost.Value)throw new InvalidOperationException("Resource debit postcondition failed");
            }
            if(!body.TrySpendStaminaQuote(quote))
                throw new InvalidOperationException("Owner/generic rate changed before build payment; retained journal requires reconciliation");
            if(hammer.m_shared.m_useDurability)
            {
                float drain=hammer.m_shared.m_useDurabilityDrain;
                // Skill scales the drain by 1 − max × skill factor. Example: drain 1, max 0.5 and
                // factor 0.4 give 0.8, which is then multiplied by Game.m_durabilityRate, and
                // durability does not go below zero.
                if(hammer.m_shared.m_placementDurabilitySkill!=Skills.SkillType.None)
                    drain*=1f-hammer.m_shared.m_placementDurabilityMax*body.GetSkillFactor(hammer.m_shared.m_placementDurabilitySkill);
                hammer.m_durability=Math.Max(0f,hammer.m_durability-Math.Max(0f,drain)*Game.m_durabilityRate);
            }
        }

        /// <summary>
        /// Re-checks ownership, the hammer in hand, an Active plan, Paid status, placement and
        /// sight, and throws if any of them has changed. It then spawns the prefab and stamps the
        /// operation id on the new ZDO.
        /// </summary>
        private void PlaceNative(int index,BuildingPart part,ItemDrop.ItemData hammer)
        {
            if(!Owned||!body.HoldsOwnRightHandItem(hammer)||plan?.Status!=BuildingStatus.Active||part.Status!=BuildingPartStatus.Paid||!CheckPlacement(part,false,out _)||!CanSeePart(part,null))
                throw new InvalidOperationException(BuildingLiveText.Get("bld.error.state_changed"));
            Piece prefab=Prefab(part);
            GameObject instance=UnityEngine.Object.Instantiate(prefab.gameObject,Position(part),Quaternion.Euler(0f,part.Yaw,0f));
            Piece piece=instance.GetComponent<Piece>();ZNetView objectView=instance.GetComponent<ZNetView>();
            // The spawned object needs a valid, locally owned ZNetView before its ZDO can be
            // written.
            if(piece==null||objectView==null||!objectView.IsValid()||!objectView.IsOwner())throw new InvalidOperationException("Native piece has no valid owned ZDO");
            objectView.GetZDO().Set(OperationKey,plan.OperationId(index));
            piece.SetCreator(body.Commander,PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            instance.GetComponent<WearNTear>()?.OnPlaced();
            foreach(IPlaced placed in instance.GetComponents<MonoBehaviour>().OfType<IPlaced>())placed.OnPlaced();
            body.GetComponent<ZSyncAnimation>()?.SetTrigger(hammer.m_shared.m_attack.m_attackAnimation);
            prefab.m_placeEffect.Create(Position(part),Quaternion.Euler(0f,part.Yaw,0f),instance.transform,1f,-1,body.GetZDOID());
            body.AddNoise(50f);
            // placedAt starts the 2.5-second settle window that Evaluate waits out before
            // confirming the part.
            part.ObjectId=objectView.GetZDO().m_uid.ToString();part.Status=BuildingPartStatus.Placed;placedAt=Time.time;
            plan.Record("placed "+plan.OperationId(index)+" "+part.ObjectId);Flush();
        }
    }
}
