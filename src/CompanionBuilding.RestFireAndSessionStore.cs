/*
 * Handles the companion builder's campfire job and keeps the structure build session stored on the
 * ZDO. RestFireAllowed answers whether a fire may start without changing anything. BeginRestFire
 * plans a fire at an anchor; when only the hammer or materials are missing, it returns a provision
 * plan from PlanRestFireProvision instead of building. Otherwise it creates, flushes and approves
 * a session, which DriveRestFire then advances each frame, mapping its phase to a step result. The
 * session field is shared state: LoadSession decodes it, Dirty marks it changed and FlushSession
 * writes it back, and any failure raises SessionPersistenceError, which every entry point checks
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionBuilding : MonoBehaviour
    {
        /// <summary>Rehearses the fire with everything in hand, then plans the
        /// provision: the axe and hammer recipes and their stations, gathering,
        /// and danger within reach. Nothing is charged here.</summary>
        private CampfireProvisionPlan PlanRestFireProvision(CampfirePlan made, CampfireRequest request,
                                                            Vector3 anchor)
        {
            // The rehearsal copies every field of the real request except Materials and forces
            // HammerReady to true, so the planner answers whether the fire would work once the
            // hammer and the full cost are in hand.
            CampfireRequest rehearsal = new CampfireRequest {
                AnchorX = request.AnchorX, AnchorZ = request.AnchorZ,
                SearchRadius = request.SearchRadius, Catalog = request.Catalog,
                Ground = request.Ground, Dangers = request.Dangers,
                KeepOut = request.KeepOut, KnownPieces = request.KnownPieces,
                BuildRight = request.BuildRight, HammerReady = true,
                RainOnOpenSky = request.RainOnOpenSky
            };
            foreach (KeyValuePair<string, int> id in made.Cost)
            {
                // Materials are filled with exactly the cost the first plan reported, so the
                // rehearsal holds just enough; a repeated key overwrites rather than adds.
                rehearsal.Materials[id.Key] = id.Value;
            }
            CampfirePlan next = CampfirePlanner.Plan(rehearsal);
            // If the plan still fails with everything in hand, provisioning cannot help, so the
            // returned plan carries only the rehearsal's verdict and its detail text.
            if (!next.Executable)
            {
                return new CampfireProvisionPlan {
                    Verdict = CampfirePlanner.VerdictOf(next),
                    Detail = "the rehearsal with everything in hand: " + next.Detail
                };
            }
            // This world answers the recipe and station questions for the hammer and the stone
            // axe, which are asked by their item ids.
            CampaignWorkWorld rehearsalWorld = new CampaignWorkWorld(body);
            // The status text from both recipe checks goes into this discarded variable; only the
            // boolean results are used.
            string _recipeStatus;
            bool hammerUsable = rehearsalWorld.CanCraft("Hammer", out _recipeStatus);
            bool axeUsable = rehearsalWorld.CanCraft("AxeStone", out _recipeStatus);
            // The station point is discarded; only whether a station is near matters, and that is
            // asked only when the recipe is usable.
            CampaignPoint _station;
            // Input lists are empty when a recipe is unusable. HammerMissing comes from the real
            // request, not the rehearsal, which forced the hammer to ready. Danger is measured
            // from the anchor out to ExitLookMetres.
            return CampfireProvision.Plan(new CampfireProvisionRequest {
                ToolItem = "AxeStone",
                ToolRecipeUsable = axeUsable,
                ToolInPack = RecoveryProvisionJob.HaveUsableAxe(body),
                ToolNeedsStation = axeUsable &&
                    !rehearsalWorld.StationNear("AxeStone", out _station),
                ToolInputs = axeUsable
                    ? rehearsalWorld.CraftInputs("AxeStone")
                    : new List<KeyValuePair<string, int>>(),
                Fire = made,
                Held = RecoveryProvisionJob.PackCounts(body),
                HammerMissing = !request.HammerReady,
                HammerItem = "Hammer",
                HammerRecipeUsable = hammerUsable,
                HammerInputs = hammerUsable
                    ? rehearsalWorld.CraftInputs("Hammer")
                    : new List<KeyValuePair<string, int>>(),
                HammerNeedsStation = hammerUsable &&
                    !rehearsalWorld.StationNear("Hammer", out _station),
                CanGather = id => CampGatherRunner.CanGather(body, id),
                GatherAllowed = CampSettings.GatherMaterials,
                DangerInReach = CampfireProvision.DangerInReach(
                    anchor.x, anchor.z, request.Dangers, ExitLookMetres)
            });
        }

        /// <summary>Whether a campfire build may start now. Refusal is
        /// side-effect free.</summary>
        internal bool RestFireAllowed(out string why)
        {
            // why stays empty whenever the answer is true.
            why = "";
            try
            {
                // This is the same readiness check BeginRestFire and DriveRestFire make, so an
                // allowed answer here is not refused there for this reason.
                if (!Owned || !EnsureLoaded() || PersistenceError || SessionPersistenceError)
                {
                    why = "the builder is not ready";
                    return false;
                }
                // A campfire job already running is allowed, so a caller can keep driving it
                // rather than be refused as busy.
                if (RestFireActive)
                {
                    return true;
                }
                // Busy means a structure search is running, a session is not yet terminal, or the
                // current plan cannot be replaced.
                if (search != null || (session != null && !session.IsTerminal) ||
                    (plan != null && !plan.CanReplace))
                {
                    why = "the builder is busy with another structure";
                    return false;
                }
                NativeArchCatalog catalog = NativeArchCatalog.Current();
                if (catalog == null || catalog.All.Count == 0)
                {
                    why = "the piece tables are not loaded";
                    return false;
                }
                if (!CampaignRightsAccess.Read(body).HasFlag(CampaignRights.Build))
                {
                    why = "the Build right is off";
                    return false;
                }
                // The rain check runs last, after rights, and refuses because a fire pit under
                // open sky would go out.
                if (RestFireRainOnOpenSky())
                {
                    why = "rain on an open sky puts a fire pit out";
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                // Only the exception type name is reported, and the answer is false.
                why = exception.GetType().Name;
                return false;
            }
        }

        /// <summary>Plans a campfire at the anchor and starts its build session,
        /// or returns a provision plan when the hammer or materials are missing.</summary>
        internal RecoveryBuildState BeginRestFire(Vector3 anchor,
                                                out RecoveryBuildVerdict verdict,
                                                out string text,
                                                bool mayProvision,
                                                out CampfireProvisionPlan provision,
                                                IReadOnlyList<CampDanger> keepOut = null)
        {
            // Unsupported is the verdict left on refusal paths that do not set their own.
            verdict = RecoveryBuildVerdict.Unsupported;
            text = "";
            provision = null;
            try
            {
                if (!Owned || !EnsureLoaded() || PersistenceError || SessionPersistenceError)
                {
                    text = Summary;
                    return RecoveryBuildState.Refused;
                }
                // A repeat call while the job runs reports Ready and Running without replanning.
                if (RestFireActive)
                {
                    verdict = RecoveryBuildVerdict.Ready;
                    return RecoveryBuildState.Running;
                }
                if (search != null || (session != null && !session.IsTerminal) ||
                    (plan != null && !plan.CanReplace))
                {
                    text = "the builder is busy with another structure";
                    return RecoveryBuildState.Refused;
                }
                NativeArchCatalog catalog = NativeArchCatalog.Current();
                if (catalog == null || catalog.All.Count == 0)
                {
                    verdict = RecoveryBuildVerdict.NoPieces;
                    text = "the piece tables are not loaded";
                    return RecoveryBuildState.Refused;
                }

                // The Build right is passed to the planner and logged; it is not checked here, so
                // the planner produces the refusal.
                bool right = CampaignRightsAccess.Read(body).HasFlag(CampaignRights.Build);
                // This world supplies the budget: the pieces already known and the materials held.
                NativeArchWorld world = new NativeArchWorld(body, catalog, true, null);
                CampfireRequest request = new CampfireRequest {
                    AnchorX = anchor.x, AnchorZ = anchor.z,
                    Catalog = catalog, Ground = new NativeCampGround(body.Commander),
                    Dangers = CampNative.Dangers(CampBook(), anchor),
                    KnownPieces = world.Budget.KnownPieces,
                    BuildRight = right, RainOnOpenSky = RestFireRainOnOpenSky()
                };
                // Extra keep-out zones are optional; null entries are skipped.
                if (keepOut != null)
                {
                    foreach (CampDanger danger in keepOut)
                    {
                        if (danger != null)
                        {
                            request.KeepOut.Add(danger);
                        }
                    }
                }
                // The request's materials are set from what the budget holds, one entry per id.
                foreach (KeyValuePair<string, int> item in world.Budget.Have)
                {
                    request.Materials[item.Key] = item.Value;
                }
                // The fire pit prefab comes from the catalog's FirePit furniture entry, falling
                // back to "fire_pit", so hammer readiness is checked for the piece actually
                // planned.
                ArchPieceSpec firePit;
                string firePrefab = catalog.TryFind(ArchRole.FirePit,
                    ArchFamily.Furniture, 0, out firePit) ? firePit.Prefab : "fire_pit";
                request.HammerReady = FieldShelterNative.HammerReady(body, firePrefab);
                CampfirePlan made = CampfirePlanner.Plan(request);
                verdict = CampfirePlanner.VerdictOf(made);
                text = made.Detail;
                // The plan outcome, right, hammer state and number of candidates tried are logged
                // for every attempt, whatever the outcome.
                CompanionDiagnostics.Record(body, "recovery-fire",
                    "plan " + made.Outcome + ": " + made.Detail +
                    "; right=" + right +
                    "; hammer=" + request.HammerReady +
                    "; tried=" + made.CandidatesTried);
                // Provisioning is tried only when the caller allows it and the plan failed for a
                // missing hammer or missing materials; every other failure falls through to the
                // plain refusal below.
                if (!made.Executable && mayProvision && (
                    made.Outcome == CampOutcome.NeedHammer ||
                    made.Outcome == CampOutcome.NeedMaterials))
                {
                    CampfireProvisionPlan rehearsal = PlanRestFireProvision(made, request, anchor);
                    CompanionDiagnostics.Record(body, "recovery-fire",
                        "provision plan: " + rehearsal);
                    if (rehearsal.Provisionable)
                    {
                        provision = rehearsal;
                        text = rehearsal.Detail;
                        return RecoveryBuildState.Provisioning;
                    }
                    // The rehearsal's verdict replaces the planner's only when it is meaningful.
                    // For example, a rehearsal verdict of NoSite becomes the result, but Ready or
                    // the default value keeps the first plan's verdict.
                    verdict = rehearsal.Verdict == RecoveryBuildVerdict.Ready ||
                        rehearsal.Verdict == default(RecoveryBuildVerdict)
                        ? verdict : rehearsal.Verdict;
                    text = rehearsal.Detail;
                    return RecoveryBuildState.Refused;
                }
                // Here verdict and text are already those of the failed plan.
                if (!made.Executable)
                {
                    return RecoveryBuildState.Refused;
                }

                // The site refusal on the frame is checked first, and the stricter check at the
                // frame origin runs only if that passes; a non-empty string means refused.
                ArchSiteFrame site = made.Phase.Frame;
                string terrain = FieldShelterNative.SiteRefusal(site);
                if (terrain.Length == 0)
                {
                    terrain = CampNative.StrictRefusal(
                        new Vector3(site.OriginX, site.OriginY, site.OriginZ), body.Commander);
                }
                if (terrain.Length > 0)
                {
                    verdict = RecoveryBuildVerdict.NoSite;
                    text = terrain;
                    return RecoveryBuildState.Refused;
                }

                // The session is bound to this world, commander, companion id and the current
                // time, and tagged with RestFireCampaignId.
                session = BuildSessionRules.Create(
                    made.Phase.Blueprint, site, ZNet.instance.GetWorldUID(),
                    body.Commander, view.GetZDO().GetString("lc_id", ""),
                    DateTime.UtcNow.Ticks, true, RestFireCampaignId);
                // The block state and completion flag are reset so the new session starts without
                // carrying over the last structure's state.
                structureBlock = BuildStructureBlock.None;
                completionTold = false;
                // The new session is written before approval; if writing fails, text takes the
                // status FlushSession set.
                Dirty();
                if (!FlushSession())
                {
                    text = body.Status;
                    return RecoveryBuildState.Refused;
                }
                string refusal;
                // On refusal the in-memory session is dropped and the refusal text is returned.
                if (!BuildSessionRules.Approve(session, DateTime.UtcNow.Ticks, out refusal))
                {
                    session = null;
                    text = refusal;
                    return RecoveryBuildState.Refused;
                }
                Dirty();
                FlushSession();
                verdict = RecoveryBuildVerdict.Ready;
                return RecoveryBuildState.Running;
            }
            catch (ArgumentException exception)
            {
                session = null;
                text = exception.Message;
                return RecoveryBuildState.Refused;
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "recovery-fire-error",
                    exception.GetType().Name + ": " + exception.Message);
                text = exception.GetType().Name + ": " + exception.Message;
                return RecoveryBuildState.Refused;
            }
        }

        /// <summary>One local builder frame for the campfire job: evaluate it
        /// and report its state.</summary>
        internal FieldShelterStep DriveRestFire(float dt, out bool move,
                                               out Vector3 destination,
                                               out string status)
        {
            // Defaults mean no movement, with the destination at the current position.
            move = false;
            destination = transform.position;
            status = "";
            try
            {
                if (!Owned || !EnsureLoaded() || PersistenceError || SessionPersistenceError)
                {
                    status = Summary;
                    return FieldShelterStep.Refused;
                }
                // Only a session that belongs to the campfire job is driven; any other session is
                // treated as no job.
                BuildSession current = RestFireSessionOurs ? session : null;
                if (current == null)
                {
                    status = "no campfire job";
                    return FieldShelterStep.Refused;
                }
                if (current.IsActive)
                {
                    string line;
                    // A non-positive dt is replaced with 0.02 so evaluation always advances.
                    // Evaluate can change the phase, so the phase is read after it.
                    move = Evaluate(dt > 0f ? dt : 0.02f, out destination, out line);
                    status = line;
                    // Order matters: Completed is checked before IsTerminal, so a completed
                    // session reports Done rather than Refused.
                    if (current.Phase == BuildSessionPhase.Completed)
                    {
                        return FieldShelterStep.Done;
                    }
                    if (current.IsTerminal)
                    {
                        status = current.Reason;
                        return FieldShelterStep.Refused;
                    }
                    // Blocked reports its reason, falling back to the evaluation line when the
                    // reason is empty.
                    if (current.Phase == BuildSessionPhase.Blocked)
                    {
                        status = current.Reason.Length > 0 ? current.Reason : line;
                        return FieldShelterStep.Refused;
                    }
                    return FieldShelterStep.Working;
                }
                // Once inactive, only a Completed session counts as done; every other phase is
                // refused with its reason, or Summary when the reason is empty.
                if (current.Phase == BuildSessionPhase.Completed)
                {
                    return FieldShelterStep.Done;
                }
                status = current.Reason.Length > 0 ? current.Reason : Summary;
                return FieldShelterStep.Refused;
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "recovery-fire-error",
                    exception.GetType().Name + ": " + exception.Message);
                status = exception.GetType().Name + ": " + exception.Message;
                return FieldShelterStep.Refused;
            }
        }

        /// <summary>Reduces the build job to the shared outcome.</summary>
        internal MissionOutcome ReadRoleOutcome(out string detail)
        {
            // While not owned, not loaded or not in Build mode, the outcome stays Running rather
            // than reporting a result that cannot be read yet.
            detail = "";
            if (view == null || !view.IsValid() || !view.IsOwner() || PersistenceError ||
                !loaded || body == null || body.Mode != CompanionMode.Build)
            {
                return MissionOutcome.Running;
            }
            if (HasPendingOperation || AwaitingConfirmation)
            {
                return MissionOutcome.Running;
            }
            // The session's phase decides first; phases not listed here fall through to the plan
            // below.
            if (session != null && !SessionPersistenceError)
            {
                switch (session.Phase)
                {
                    case BuildSessionPhase.Building:
                    case BuildSessionPhase.Paused:
                    case BuildSessionPhase.Verifying:
                        return MissionOutcome.Running;
                    case BuildSessionPhase.Blocked:
                        // A blocked session counts as still running while a trip is open.
                        if (tripOpen)
                        {
                            return MissionOutcome.Running;
                        }
                        detail = session.Reason;
                        return MissionOutcome.Blocked;
                    case BuildSessionPhase.Completed:
                        detail = StructureLine;
                        return MissionOutcome.Completed;
                    case BuildSessionPhase.Cancelled:
                        detail = session.Reason;
                        return MissionOutcome.Cancelled;
                }
            }
            // With no plan and no deciding session phase, the job counts as completed with the
            // no-plan text.
            if (plan == null)
            {
                detail = BuildingLiveText.Get("bld.plan.none");
                return MissionOutcome.Completed;
            }
            // Plan statuses other than Blocked, Completed and Cancelled read as Running.
            switch (plan.Status)
            {
                case BuildingStatus.Blocked:
                    detail = plan.Reason;
                    return MissionOutcome.Blocked;
                case BuildingStatus.Completed:
                    detail = Summary;
                    return MissionOutcome.Completed;
                case BuildingStatus.Cancelled:
                    detail = plan.Reason;
                    return MissionOutcome.Cancelled;
                default:
                    return MissionOutcome.Running;
            }
        }

        /// <summary>
        /// A point counts as failed when it is not Distinct from any recorded failure on x and z;
        /// height is ignored.
        /// </summary>
        private bool FailedSightPlace(Vector3 point)
        {
            foreach (Vector3 failed in sightFailed)
            {
                if (!BuildingSightRules.Distinct(point.x, point.z, failed.x, failed.z))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the session and every related piece of state, including SessionPersistenceError.
        /// The approach array keeps its length and is only cleared, while batchIndices becomes
        /// empty.
        /// </summary>
        private void ResetStructure()
        {
            session = null;
            sessionDirty = false;
            SessionPersistenceError = false;
            search = null;
            searchWorld = null;
            batchIndices = new int[0];
            Array.Clear(approachSet, 0, approachSet.Length);
            approachSalt = 0;
            structureBlock = BuildStructureBlock.None;
            completionTold = false;
            ResetSight();
            ResetTrips();
            ResetSiteSession();
            ResetExitSession();
        }

        /// <summary>
        /// A sightIndex of -1 means no part is being sight-walked.
        /// </summary>
        private void ResetSight()
        {
            sightIndex = -1;
            sightPlaces = 0;
            sightSince = 0f;
            sightFailed.Clear();
        }

        private static string SightWalkStatus(int index)
        {
            // The index is shown one-based, so index 0 reads as 1.
            return BuildingLiveText.Format("bld.status.sight_walk", index + 1);
        }

        /// <summary>
        /// Returns true while the caller should keep walking to get a view of the part, with status
        /// set. Moving to a new index resets the sight history and counts its first place.
        /// </summary>
        private bool SightWalk(int index, BuildingPart part, out string status)
        {
            status = "";
            if (index < 0 || index >= approachSet.Length)
            {
                return false;
            }
            if (sightIndex != index)
            {
                ResetSight();
                sightIndex = index;
                sightSince = Time.time;
                sightPlaces = 1;
            }
            Vector3 anchor = ApproachFor(part);
            Vector3 here = transform.position;
            float dx = anchor.x - here.x;
            float dz = anchor.z - here.z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            bool wall = plan != null && plan.Template == BuildingTemplate.Structure;
            // Decide gets the horizontal distance, the time at the current place, the number of
            // places tried, and whether the plan is a structure.
            BuildingSightVerdict verdict = BuildingSightRules.Decide(false, dist,
                Time.time - sightSince, sightPlaces, wall);
            if (verdict == BuildingSightVerdict.Walk)
            {
                status = SightWalkStatus(index);
                return true;
            }
            if (verdict != BuildingSightVerdict.ChooseAnother)
            {
                return false;
            }

            // On ChooseAnother the anchor is recorded as failed, the count and timer restart for a
            // new place, and the approach for this index is unset with a changed salt so it is
            // chosen again.
            sightFailed.Add(anchor);
            sightPlaces++;
            sightSince = Time.time;
            approachSalt++;
            approachSet[index] = false;
            status = SightWalkStatus(index);
            return true;
        }

        /// <summary>Applies the plan's existing and confirmed pieces of a
        /// structure to the session when they differ.</summary>
        private void CountStandingInSession()
        {
            // Runs only for a structure plan whose batchIndices align one to one with its parts.
            if (session == null || plan == null ||
                plan.Template != BuildingTemplate.Structure ||
                batchIndices.Length != plan.Parts.Count)
            {
                return;
            }
            List<BuildPieceState> snapshot = new List<BuildPieceState>();
            bool changed = false;
            for (int slot = 0; slot < plan.Parts.Count; slot++)
            {
                BuildingPartStatus status = plan.Parts[slot].Status;
                // Each part maps to Existing or Confirmed, and any other status maps to Planned.
                BuildPieceState standing = status == BuildingPartStatus.Existing
                    ? BuildPieceState.Existing
                    : status == BuildingPartStatus.Confirmed
                        ? BuildPieceState.Confirmed
                        : BuildPieceState.Planned;
                // Only a non-planned part with a valid session index whose state differs counts as
                // a change. The snapshot still includes every slot in order, so ApplyOutcomes
                // receives the full list.
                if (standing != BuildPieceState.Planned && batchIndices[slot] >= 0 &&
                    batchIndices[slot] < session.Pieces.Count &&
                    session.Pieces[batchIndices[slot]].State != standing)
                {
                    changed = true;
                }
                snapshot.Add(standing);
            }
            if (changed)
            {
                ApplyOutcomes(snapshot);
            }
        }

        /// <summary>
        /// Set by a corrupt load or a failed flush, and checked by every entry point; only
        /// LoadSession and ResetStructure clear it.
        /// </summary>
        public bool SessionPersistenceError { get; private set; }

        /// <summary>
        /// Localized text for the key, with the Russian and English templates as its fallbacks.
        /// </summary>
        private static string T(string key)
        {
            return CompanionLocalization.Text(key,
                ArchTexts.RuTemplate(key), ArchTexts.EnTemplate(key));
        }

        private static string F(string key, params object[] args)
        {
            // Arguments are formatted with the invariant culture, so numbers read the same in any
            // locale.
            return string.Format(CultureInfo.InvariantCulture, T(key), args);
        }

        /// <summary>Human name for an item or piece prefab, falling back to
        /// the id.</summary>
        private static string ItemName(string id)
        {
            // The item's shared name is tried first, then the piece name; an empty item name falls
            // through to the piece. Any exception is swallowed and the id is returned.
            try
            {
                ItemDrop drop = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>();
                if (drop != null && Localization.instance != null &&
                    drop.m_itemData.m_shared.m_name.Length > 0)
                {
                    return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                }
                Piece piece = ZNetScene.instance?.GetPrefab(id)?.GetComponent<Piece>();
                if (piece != null && Localization.instance != null)
                {
                    return Localization.instance.Localize(piece.m_name);
                }
            }
            catch (Exception)
            {
            }
            return id;
        }

        internal BuildSession Session
        {
            get { return session; }
        }

        public bool StructureActive
        {
            get { return session != null && session.IsActive; }
        }

        public bool StructureProposed
        {
            get { return session != null && session.Phase == BuildSessionPhase.Proposed; }
        }

        /// <summary>
        /// Only a paused or blocked session with a healthy journal can resume.
        /// </summary>
        public bool StructureResumable
        {
            get
            {
                return session != null && !SessionPersistenceError &&
                    (session.Phase == BuildSessionPhase.Paused ||
                     session.Phase == BuildSessionPhase.Blocked);
            }
        }

        /// <summary>Whether the structure status is shown.</summary>
        internal bool StructureVisible
        {
            get
            {
                // Shown during a search, or for a non-idle session that is still live, has no
                // plan, or belongs to a structure plan; a terminal session of any other template
                // is hidden.
                return search != null || (session != null && session.Phase != BuildSessionPhase.Idle &&
                    (!session.IsTerminal || plan == null ||
                        plan.Template == BuildingTemplate.Structure));
            }
        }

        public string StructureLine
        {
            get { return StructureSummary(); }
        }

        internal IReadOnlyList<ArchMissing> LastMissing
        {
            get { return lastMissing; }
        }

        /// <summary>
        /// Priority: planning text during a search, then the outcome text or "none" for a missing,
        /// idle or terminal session, then the explained session status, and the trip status once
        /// staged.
        /// </summary>
        private string StructureSummary()
        {
            if (search != null)
            {
                return T("arch.status.planning");
            }
            if (session == null || session.Phase == BuildSessionPhase.Idle ||
                (session.IsTerminal && outcomeText.Length > 0))
            {
                if (outcomeText.Length > 0)
                {
                    return outcomeText;
                }
                return T("arch.status.none");
            }
            if (!StructureStaged)
            {
                return ArchExplain.Status(session, T, ItemName);
            }
            return TripStatus();
        }

        /// <summary>Loads the structure journal from the ZDO.</summary>
        private void LoadSession()
        {
            // The session is cleared first. A missing blob means no session and no error.
            session = null;
            SessionPersistenceError = false;
            byte[] blob = view.GetZDO().GetByteArray(SessionKey, null);
            if (blob == null)
            {
                return;
            }
            BuildSession decoded;
            string refusal;
            // Decoding checks the blob against the world, the companion id and the commander; a
            // mismatch or damage sets the error and the status.
            if (!BuildSessionCodec.TryDecode(blob, ZNet.instance.GetWorldUID(),
                    view.GetZDO().GetString("lc_id", ""), body.Commander, out decoded,
                    out refusal))
            {
                SessionPersistenceError = true;
                body.Status = F("arch.err.journal_corrupt", refusal);
                return;
            }
            session = decoded;
            // completionTold starts true for a session that is already terminal.
            completionTold = decoded.IsTerminal;
        }

        /// <summary>
        /// With no session it returns true; after an earlier error it returns false without trying;
        /// when nothing changed it returns true.
        /// </summary>
        private bool FlushSession()
        {
            if (session == null)
            {
                return true;
            }
            if (SessionPersistenceError)
            {
                return false;
            }
            if (!sessionDirty)
            {
                return true;
            }
            try
            {
                byte[] blob = BuildSessionCodec.Encode(session);
                ZDO zdo = view.GetZDO();
                zdo.Set(SessionKey, blob);
                // After writing, the view must still be valid and owned, and the read-back bytes
                // must equal what was written; either failure goes to the catch.
                if (!view.IsValid() || !view.IsOwner())
                {
                    throw new InvalidOperationException(
                        "Structure ZDO readback does not match the saved journal");
                }
                byte[] readBack = zdo.GetByteArray(SessionKey, null);
                if (readBack == null || !readBack.SequenceEqual(blob))
                {
                    throw new InvalidOperationException(
                        "Structure ZDO readback does not match the saved journal");
                }
                // The dirty flag clears only after a verified write.
                sessionDirty = false;
                return true;
            }
            catch (Exception exception)
            {
                // Any failure latches the persistence error and puts the message into the body's
                // status.
                SessionPersistenceError = true;
                body.Status = F("arch.err.journal_unsaved", exception.Message);
                return false;
            }
        }

        private void Dirty()
        {
            sessionDirty = true;
        }

        /// <summary>
        /// Only the local player who commands the companion passes, and only while the builder is
        /// owned, loaded and free of both persistence errors.
        /// </summary>
        private bool Gate(Player commander)
        {
            return Owned && body.CanInteractLocally() && commander == Player.m_localPlayer &&
                EnsureLoaded() && !PersistenceError && !SessionPersistenceError;
        }
    }
}
