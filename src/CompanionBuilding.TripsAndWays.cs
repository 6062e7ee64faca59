/*
 * Plans and reports supply trips for a staged structure build, drives an obstacle-clearing build
 * session, settles the building journal when the body dies, proposes farm fence or marker
 * sessions, and runs a single-chest build trial. Per-piece costs are cached per session, and
 * StageNow turns them into a stage plan from held stock, pack weight and carry limit.
 * StageShortage and TripFacts read that plan to decide whether the block is a material shortage
 * the next trip can pay. DriveWay and ProposeFarmSite both refuse while another search, session or
 * unreplaceable plan is live, then persist the new session with FlushSession. The trailing fields
 * hold per-instance state for the other parts of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionBuilding : MonoBehaviour
    {
        /// <summary>
        /// Static, so one list is shared by every CompanionBuilding instance.
        /// </summary>
        private static readonly List<Piece> fortPieces = new List<Piece>();

        /// <summary>
        /// Reflection lookup of a non-public, parameterless instance method on WearNTear; GetMethod
        /// yields null when no such method exists, so any invoker has to check the result.
        /// </summary>
        private static readonly MethodInfo UpdateSupport = typeof(WearNTear).GetMethod(
            "UpdateSupport", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
        /// <summary>
        /// Looked up the same way as UpdateSupport, and null when WearNTear has no matching private
        /// method.
        /// </summary>
        private static readonly MethodInfo HaveSupport = typeof(WearNTear).GetMethod(
            "HaveSupport", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
        // Text for a nearby player standing where the engine will not build.
        internal static readonly string PlayerInWayReason = "Отойди, ты стоишь на месте стройки";
        /// <summary>
        /// Static fixed buffer shared by all instances; a query that fills it can report at most 16
        /// colliders.
        /// </summary>
        private static readonly Collider[] approachHits = new Collider[16];
        /// <summary>
        /// Bit mask of the "item" physics layer alone.
        /// </summary>
        private static readonly int ExitItemMask = LayerMask.GetMask("item");

        /// <summary>
        /// Swaps the batch shortage for what the next trip still has to fetch, but only when the
        /// stage plan is known and that trip has built nothing yet. Otherwise the input list is
        /// returned untouched and lastMissing keeps its old contents. On the swap, lastMissing is
        /// rebuilt from the trip: Need is the trip cost, Have is cost minus still-to-fetch, floored
        /// at zero. Example: cost Wood 10, fetch 4 gives the line "&lt;name&gt; 4" with Need 10 and
        /// Have 6. An item with no cost entry gets Need 0 and Have 0.
        /// </summary>
        private List<string> StageShortage(List<string> batchShortage)
        {
            ArchStagePlan staging = StageNow();
            ArchTrip trip = staging.Next;
            if (!staging.Known || trip == null || trip.Built > 0) return batchShortage;
            List<string> lines = new List<string>();
            lastMissing.Clear();
            // Ordinal key order keeps the line order stable between calls, whatever order the
            // dictionary enumerates in.
            foreach (KeyValuePair<string, int> f in trip.Fetch.OrderBy(static f => f.Key, StringComparer.Ordinal))
            {
                int cost;
                trip.Cost.TryGetValue(f.Key, out cost);
                lines.Add(ItemName(f.Key) + " " + f.Value.ToString(CultureInfo.InvariantCulture));
                lastMissing.Add(new ArchMissing
                {
                    Item = f.Key,
                    Need = cost,
                    Have = Math.Max(0, cost - f.Value)
                });
            }
            return lines;
        }

        /// <summary>
        /// Returns one cost dictionary per session piece, at the same index as session.Pieces. The
        /// result is cached and reused while the session id and the piece count both match, and
        /// callers receive the cached list itself. A piece whose prefab is missing, or any piece
        /// when ZNetScene is absent, gets an empty dictionary. An InvalidOperationException from
        /// the cost lookup is swallowed and leaves that piece empty or partly filled.
        /// </summary>
        private List<IReadOnlyDictionary<string, int>> PieceCostList()
        {
            if (session == null) return new List<IReadOnlyDictionary<string, int>>();
            // A changed piece count forces a rebuild even under the same session id.
            if (pieceCosts != null && pieceCostsFor == session.Id && pieceCosts.Count == session.Pieces.Count)
                return pieceCosts;
            // Without a session an empty list is returned and nothing is cached.
            List<IReadOnlyDictionary<string, int>> costs = new List<IReadOnlyDictionary<string, int>>(session.Pieces.Count);
            foreach (BuildSessionPiece p in session.Pieces)
            {
                Dictionary<string, int> cost = new Dictionary<string, int>(StringComparer.Ordinal);
                try
                {
                    Piece piece = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(p.Prefab)
                        ?.GetComponent<Piece>() : null;
                    if (piece != null)
                        foreach (KeyValuePair<string, int> r in PieceCostsMulti(piece, true))
                            cost[r.Key] = r.Value;
                }
                catch (InvalidOperationException)
                {
                }
                costs.Add(cost);
            }
            pieceCosts = costs;
            pieceCostsFor = session.Id;
            return costs;
        }

        internal ArchStagePlan StageNow()
        {
            // Without a session the plan is left at its defaults.
            if (session == null) return new ArchStagePlan();
            List<IReadOnlyDictionary<string, int>> costs = PieceCostList();
            // Left empty on purpose: done pieces map to this one shared empty dictionary, so the
            // planner sees nothing left to pay for them.
            Dictionary<string, int> paid = new Dictionary<string, int>(StringComparer.Ordinal);
            List<IReadOnlyDictionary<string, int>> built = new List<IReadOnlyDictionary<string, int>>(costs.Count);
            for (int i = 0; i < costs.Count; i++)
                built.Add(session.Pieces[i].Done ? (IReadOnlyDictionary<string, int>)paid : costs[i]);
            // Planning starts at the first unfinished piece; with every piece done, start equals
            // the count, past the last index.
            int start = session.Pieces.FindIndex(static p => !p.Done);
            if (start < 0) start = costs.Count;
            // Memoises each item's held count for this call only, so HeldOf runs at most once per
            // item however often the planner asks.
            Dictionary<string, int> held = new Dictionary<string, int>(StringComparer.Ordinal);
            // Created on the first call from the session origin and kept for later calls.
            obtainer = obtainer ?? StructureCarry.Obtainer(body,
                new Vector3(session.OriginX, session.OriginY, session.OriginZ));
            return ArchStaging.Plan(built, start, item =>
            {
                int stock;
                if (!held.TryGetValue(item, out stock))
                {
                    stock = StructureCarry.HeldOf(body, item);
                    held[item] = stock;
                }
                return stock;
            }, body.GetInventory().GetTotalWeight(), body.MaxCarryWeight(), StructureCarry.UnitWeightOf,
            obtainer);
        }

        /// <summary>
        /// Decides whether a session reason text means missing materials. Empty text never does.
        /// The localised "arch.block.materials" template is cut at its "{0}" placeholder and the
        /// part before it is used as a prefix. Example: "Need: {0}" gives the prefix "Need: ". When
        /// the placeholder is absent or sits at index 0, the whole template is the prefix. The
        /// live-text missing-materials prefix is also accepted.
        /// </summary>
        private static bool IsMaterialsReason(string reason)
        {
            if (reason.Length == 0) return false;
            string materials = T("arch.block.materials");
            int cut = materials.IndexOf("{0}", StringComparison.Ordinal);
            string prefix = cut > 0 ? materials.Substring(0, cut) : materials;
            return reason.StartsWith(prefix, StringComparison.Ordinal)
                || BuildingLiveText.Table.StartsWith("bld.reason.missing_prefix", reason);
        }

        internal bool TripFacts(out StructureTripFacts facts, out ArchStagePlan stages)
        {
            facts = default(StructureTripFacts);
            stages = new ArchStagePlan();
            // No facts without ownership, a loaded journal, a clean persistence state and a
            // session.
            if (!Owned || !loaded || PersistenceError || SessionPersistenceError || session == null)
                return false;
            // Open means a live session that is past the proposal stage and belongs to no
            // campaign.
            bool open = !session.IsTerminal && session.Phase != BuildSessionPhase.Proposed
                && session.CampaignId.Length == 0;
            bool staged = open && StructureStaged;
            // A shortage needs both the staged proof and the matching phase and reason.
            bool shortage = staged && session.Phase == BuildSessionPhase.Blocked && (structureBlock == BuildStructureBlock.NeedMaterials
                || (structureBlock == BuildStructureBlock.None && IsMaterialsReason(session.Reason)));
            // The costly stage plan is computed only for a shortage. Otherwise stages keeps its
            // defaults, and PackFull and Unobtainable come from those defaults.
            if (shortage) stages = StageNow();
            // A shortage whose plan cannot be worked out gives no facts at all, rather than facts
            // with an unknown plan.
            if (shortage && !stages.Known) return false;
            bool usable = shortage && stages.PaysNext;
            facts = new StructureTripFacts(open, staged, shortage, usable, stages.PackFull, stages.Unobtainable);
            return true;
        }

        internal string TripBillText(IEnumerable<KeyValuePair<string, int>> bill)
        {
            return ArchExplain.Materials(bill, ItemName);
        }

        internal string TripFailedText(int trip, StructureTripFail why, string detail, ArchStagePlan stages)
        {
            // With no session the progress figures are reported as 0 of 0.
            return ArchExplain.TripFailed(trip, why, detail, stages.PackKg, stages.LimitKg, session != null ? session.Done : 0,
                session != null ? session.Total : 0, T);
        }

        internal string TripGoText(int trip, string bill)
        {
            return ArchExplain.TripGo(trip, bill, T);
        }

        internal string TripDisplay(int trip)
        {
            // Formats the localised trip label with the trip number as argument {0}.
            return F("arch.trip.display", new object[] { trip });
        }

        internal string TripBackText(int trip)
        {
            return ArchExplain.TripBack(trip, session != null ? session.Done : 0, session != null ? session.Total : 0, T);
        }

        /// <summary>
        /// Zero while there is no session; SessionTotal works the same way.
        /// </summary>
        internal int SessionDone { get { return session != null ? session.Done : 0; } }
        internal int SessionTotal { get { return session != null ? session.Total : 0; } }
        internal bool SessionOpenForTrips
        {
            // Repeats the "open" test from TripFacts and also requires no session persistence
            // error.
            get
            {
                return session != null && !session.IsTerminal && session.Phase != BuildSessionPhase.Proposed
                    && session.CampaignId.Length == 0 && !SessionPersistenceError;
            }
        }

        /// <summary>
        /// Only ever turns the follow-up component on. It reuses a component already on the
        /// GameObject before adding one, and caches it in tripWatcher.
        /// </summary>
        private void TripWatchTick()
        {
            if (session == null || !loaded || !SessionOpenForTrips || !StructureStaged || !Owned) return;
            if (tripWatcher == null)
                tripWatcher = GetComponent<StructureTripFollowUp>() ?? gameObject.AddComponent<StructureTripFollowUp>();
            if (!tripWatcher.enabled) tripWatcher.enabled = true;
        }
        private bool WaySessionOurs
        {
            // The "obstacleway" campaign id marks sessions created by DriveWay; the other members
            // here use it to recognise them.
            get { return session != null && session.CampaignId == "obstacleway"; }
        }

        internal bool WayActive { get { return WaySessionOurs && session != null && session.IsActive; } }

        /// <summary>
        /// Cancels only a live obstacleway session. Any exception from the cancel is swallowed, so
        /// callers never see it fail.
        /// </summary>
        internal void CancelWayIfOurs(string reason)
        {
            try
            {
                if (session != null && session.CampaignId == "obstacleway" && !session.IsTerminal)
                    CancelStructure(reason);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Advances one step of an obstacle-way build and returns its state. When an obstacleway
        /// session already exists, it is driven or reported on. Otherwise a new session is created,
        /// persisted, approved and persisted again. Refusals always leave move false and
        /// destination at the current position unless Evaluate has already set them. An
        /// ArgumentException clears the session field. Any other exception is recorded in
        /// diagnostics and its type and message become the status.
        /// </summary>
        internal FieldShelterStep DriveWay(WayPlan wayPlan, float dt, out bool move, out Vector3 destination, out string status)
        {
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
                // Sessions of any other campaign are not treated as ours here; they fall through
                // to the busy check below.
                BuildSession occupying = WaySessionOurs ? session : null;
                if (occupying != null)
                {
                    if (occupying.IsActive)
                    {
                        string drivingStatus;
                        // A non-positive dt is replaced by 0.02 seconds so Evaluate always
                        // advances.
                        move = Evaluate(dt > 0f ? dt : 0.02f, out destination, out drivingStatus);
                        status = drivingStatus;
                        // Checked after Evaluate, because that step may itself finish the session.
                        if (occupying.IsTerminal) return FieldShelterStep.Done;
                        if (occupying.Phase == BuildSessionPhase.Blocked)
                        {
                            status = occupying.Reason.Length > 0 ? occupying.Reason : drivingStatus;
                            return FieldShelterStep.Refused;
                        }
                        return FieldShelterStep.Working;
                    }
                    // An inactive session of ours counts as done only when completed; any other
                    // end state is a refusal carrying its reason.
                    if (occupying.Phase == BuildSessionPhase.Completed) return FieldShelterStep.Done;
                    status = occupying.Reason.Length > 0 ? occupying.Reason : Summary;
                    return FieldShelterStep.Refused;
                }
                if (wayPlan == null || !wayPlan.Executable) { status = "no executable plan"; return FieldShelterStep.Refused; }
                // Any live non-way session, a running search or a plan that may not be replaced
                // blocks starting a way.
                if (search != null || (session != null && !session.IsTerminal)
                    || (plan != null && !plan.CanReplace)) { status = "the builder is busy with another structure"; return FieldShelterStep.Refused; }
                string refusal = FieldShelterNative.SiteRefusal(wayPlan.Frame);
                if (refusal.Length > 0) { status = refusal; return FieldShelterStep.Refused; }
                // The trailing true and "obstacleway" mark the session as an auto session of this
                // campaign, which WaySessionOurs recognises afterwards.
                session = BuildSessionRules.Create(wayPlan.Blueprint, wayPlan.Frame, ZNet.instance.GetWorldUID(), body.Commander,
                    view.GetZDO().GetString("lc_id", ""), DateTime.UtcNow.Ticks, true, "obstacleway");
                // Resets per-session flags before the first flush, so the new session does not
                // inherit the previous one's block or completion notice.
                structureBlock = BuildStructureBlock.None; completionTold = false; Dirty();
                // The proposed session must be written before approval; if that write fails the
                // body's status is reported.
                if (!FlushSession()) { status = body.Status; return FieldShelterStep.Refused; }
                string approveReason;
                if (!BuildSessionRules.Approve(session, DateTime.UtcNow.Ticks, out approveReason))
                {
                    // On a failed approval only the in-memory session field is cleared.
                    session = null;
                    status = approveReason;
                    return FieldShelterStep.Refused;
                }
                // The flush result after approval is ignored; the step reports Working either way.
                Dirty(); FlushSession(); return FieldShelterStep.Working;
            }
            catch (ArgumentException ex)
            {
                session = null;
                status = ex.Message; return FieldShelterStep.Refused;
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(body, "way-error", ex.GetType().Name + ": " + ex.Message);
                status = ex.GetType().Name + ": " + ex.Message;
                return FieldShelterStep.Refused;
            }
        }

        // The death settlement's authorization: the owner, with no peers connected, and the commander
        // being the local player.
        private bool OwnedForDeath
        {
            get
            {
                return body != null && view != null && view.IsValid() && view.IsOwner() && !body.PersistenceError
                    && !body.Survival.Failed && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0
                    && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == body.Commander;
            }
        }

        // Settles the live plan on death. Unloaded, the journal is decoded once from the view, settled in
        // memory and written back once; the previous plan is always restored afterwards.
        internal bool SettleForDeath(out string why)
        {
            why = "";
            // A living body skips this settlement; true is returned unless RequiresRetainedDeath
            // holds.
            if (body == null || !body.IsDead()) { why = "the body is alive: the ordinary recovery runs"; return !RequiresRetainedDeath; }
            if (PersistenceError) { why = "building journal unreadable"; return false; }
            if (!OwnedForDeath)
            {
                why = "building journal: not the owner, a multiplayer world or the commander is away";
                return false;
            }
            // Remembered so the finally block can put the live plan back whatever path is taken.
            BuildingPlan saved = plan;
            try
            {
                BuildingPlan working = plan;
                if (!loaded)
                {
                    byte[] data = view.GetZDO().GetByteArray(ZdoKey, null);
                    // No stored journal means nothing to settle, which counts as success.
                    if (data == null) return true;
                    string decodeReason;
                    // The decode is checked against this world, this NPC id and this commander,
                    // and a null result counts as unreadable.
                    if (!BuildingPlanCodec.TryDecode(data, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""),
                        body.Commander, out working, out decodeReason) || working == null)
                    {
                        why = "building journal unreadable: " + decodeReason;
                        return false;
                    }
                }
                // A loaded companion with no plan has nothing to settle.
                if (working == null) return true;
                // Swapped in because SaveForDeath encodes the field plan, not a parameter.
                plan = working;
                PassiveBuildOutcome outcome = BuildingDeathSettlement.Settle(working, new DeathWorld(this),
                    SaveForDeath);
                if (outcome == PassiveBuildOutcome.NotSaved) why = "building journal settlement not saved";
                else if (outcome == PassiveBuildOutcome.Open) why = "a build part may have been paid without a confirmed piece: kept for the commander";
                // Only a settled outcome is success; NotSaved and Open fail with the reasons set
                // above.
                return outcome == PassiveBuildOutcome.Settled;
            }
            catch (Exception ex)
            {
                why = "building settlement failed: " + ex.GetType().Name;
                return false;
            }
            finally
            {
                plan = saved;
            }
        }

        /// <summary>
        /// Writes the encoded plan and reads it back while still the valid owner; success needs a
        /// byte-for-byte match. On a mismatch or lost ownership, the previous bytes are written
        /// back. When no previous bytes existed, the new bytes stay in place and false is still
        /// returned.
        /// </summary>
        private bool SaveForDeath()
        {
            byte[] encoded = BuildingPlanCodec.Encode(plan);
            ZDO zdo = view.GetZDO();
            byte[] before = zdo.GetByteArray(ZdoKey, null);
            zdo.Set(ZdoKey, encoded);
            if (view.IsValid() && view.IsOwner())
            {
                byte[] check = zdo.GetByteArray(ZdoKey, null);
                if (check != null && check.AsSpan().SequenceEqual(encoded))
                    return true;
            }
            if (before != null) zdo.Set(ZdoKey, before);
            return false;
        }
        // Site-setting commands for a granted farm: only a new session is proposed here.
        internal DialogueExecutionResult ProposeFarmSite(Player commander, FarmState farm, bool fence, float spacing)
        {
            // The fence and the marker variants each have their own enable switch.
            if (!(fence ? FarmSettings.PlotFence : FarmSettings.PlotMarkers))
                return DialogueExecutionResult.Rejected(FarmManagementText("farm.management.disabled"));
            // The farm must be granted and must belong to this world, this NPC and this commander,
            // with nothing pending.
            if (!Gate(commander) || farm == null || !farm.Granted || farm.World != ZNet.instance.GetWorldUID()
                || farm.Npc != view.GetZDO().GetString("lc_id", "") || farm.Commander != body.Commander || farm.Pending != null)
                return DialogueExecutionResult.Rejected(FarmManagementText("farm.management.not_ready"));
            // A failing TryDeliverMemory also counts as busy.
            if (search != null || (session != null && !session.IsTerminal) || (plan != null && !plan.CanReplace) || !TryDeliverMemory())
                return DialogueExecutionResult.Rejected(FarmManagementText("farm.management.busy"));
            NativeArchCatalog catalog = NativeArchCatalog.Current();
            if (catalog == null) return DialogueExecutionResult.Rejected(FarmManagementText("farm.management.no_builder"));
            ArchSiteFrame frame = new ArchSiteFrame(farm.CX, farm.CY, farm.CZ, 0f);
            NativeArchWorld world = new NativeArchWorld(body, catalog, false, null);
            string refusal = world.SiteRefusal(frame);
            if (refusal.Length > 0) return DialogueExecutionResult.Rejected(refusal);
            // Computed even for markers, but only the fence branch reads it, for the terrain
            // reach.
            FarmFencePlan existing = FarmSite.Fence(farm.Center, farm.Radius, new FarmPoint(body.transform.position.x,
                body.transform.position.y, body.transform.position.z));
            // Terrain reach: a fence uses Axis * 8 / 2 in integer maths, so an Axis of 5 gives 20;
            // markers always use 4.
            int reach = fence ? existing.Spec.Axis * 8 / 2 : 4;
            IArchTerrain terrain = world.TerrainFor(frame, reach, reach);
            ArchGenResult generated = fence
                ? FarmSiteBlueprint.Fence(farm.Center, farm.Radius, new FarmPoint(body.transform.position.x, body.transform.position.y, body.transform.position.z), catalog, terrain)
                : FarmSiteBlueprint.Markers(farm.Center, farm.Radius, spacing, catalog, terrain);
            if (!generated.Ok) return DialogueExecutionResult.Rejected(FarmManagementText("farm.management.site_refused") + " " + generated.Detail);
            ArchBlueprint blueprint = generated.Blueprint;
            // Refuses a blueprint holding any piece without a spec or with a prefab outside the
            // catalog budget's known pieces.
            if (blueprint.Pieces.Any(p => p.Spec == null || !world.Budget.KnownPieces.Contains(p.Prefab)))
                return DialogueExecutionResult.Rejected(FarmManagementText("farm.management.unknown_piece"));
            // The false argument and the "farm:" campaign ids leave this session as a proposal
            // only; nothing is approved here.
            BuildSession proposed = BuildSessionRules.Create(blueprint, frame, farm.World, farm.Commander, farm.Npc, DateTime.UtcNow.Ticks, false,
                fence ? "farm:fence" : "farm:markers");
            // Ownership and farm identity are checked again after the blueprint work, just before
            // the live session is overwritten.
            if (!Owned || farm.Commander != body.Commander || farm.World != ZNet.instance.GetWorldUID()) return DialogueExecutionResult.Rejected(FarmManagementText("farm.management.not_ready"));
            // Clears the block, the completion notice and the outcome text left by any previous
            // session.
            session = proposed; structureBlock = BuildStructureBlock.None; completionTold = false; outcomeText = ""; Dirty();
            if (!FlushSession()) return DialogueExecutionResult.Rejected(Summary);
            string shown = FarmManagementText(fence ? "farm.management.fence_proposed" : "farm.management.markers_proposed");
            body.Status = shown;
            return DialogueExecutionResult.Accepted(shown + " " + StructureLine);
        }
        // A framed trial: a single wood chest. A proposal whose commit is refused is marked cancelled
        // so it never lingers.
        internal bool GoalLoopPrepareChest(Player commander, out string reason)
        {
            reason = "";
            // The trial previews exactly one chest with the arguments 1, 1.
            if (!PreparePreview(commander, BuildingTemplate.Chest, 1, 1)) { reason = Summary; return false; }
            if (!CommitPreview(commander))
            {
                reason = Summary;
                // Only a plan still in the proposed state is marked cancelled and flushed; any
                // other state is left as it is.
                if (plan != null && plan.Status == BuildingStatus.Proposed)
                {
                    plan.Status = BuildingStatus.Cancelled;
                    Flush();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cancels only a live chest plan; other templates and finished plans are untouched.
        /// </summary>
        internal void GoalLoopCancelChest()
        {
            if (plan != null && plan.Template == BuildingTemplate.Chest && !plan.IsTerminal)
                Cancel();
        }

        internal bool GoalLoopChestActive { get { return plan != null && plan.Template == BuildingTemplate.Chest && !plan.IsTerminal; } }

        // The trial's observations: the plan's state and the part's object key, read from the plan only.
        internal GoalChestBuild GoalLoopChestState(out string objectKey, out Vector3 position)
        {
            objectKey = "";
            position = Vector3.zero;
            // Tries to load the journal when it is not loaded yet; a failed load reports None.
            if (!loaded && !EnsureLoaded()) return GoalChestBuild.None;
            // The trial expects a chest plan with exactly one part; any other shape reports None.
            if (plan == null || plan.Template != BuildingTemplate.Chest || plan.Parts.Count != 1) return GoalChestBuild.None;
            BuildingPart part = plan.Parts[0];
            position = new Vector3(part.X, part.Y, part.Z);
            // Completion needs the plan completed, the part confirmed and a recorded object id.
            if (plan.Status == BuildingStatus.Completed && part.Status == BuildingPartStatus.Confirmed && part.ObjectId.Length > 0)
            {
                objectKey = part.ObjectId;
                return GoalChestBuild.Completed;
            }
            // A persistence error also counts as failure, even while the plan itself still looks
            // live.
            if (plan.Status == BuildingStatus.Cancelled || plan.Status == BuildingStatus.Blocked
                || part.Status == BuildingPartStatus.Lost || PersistenceError)
                return GoalChestBuild.Failed;
            // During building the object key is reported only once the part is placed or confirmed
            // and has an id.
            if (part.ObjectId.Length > 0
                && (part.Status == BuildingPartStatus.Placed || part.Status == BuildingPartStatus.Confirmed))
                objectKey = part.ObjectId;
            return GoalChestBuild.Building;
        }

        // The chest's costs against the body's current stock, and the body-side prerequisite probe.
        internal bool GoalLoopChestPrerequisites(out int need, out int have, out bool toolOk, out string missing)
        {
            need = 0;
            have = 0;
            toolOk = false;
            missing = "";
            try
            {
                Piece chest = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab("piece_chest_wood")?.GetComponent<Piece>() : null;
                if (chest == null) { missing = "piece_chest_wood"; return false; }
                Dictionary<string, int> cost = PieceCosts(chest);
                // The trial assumes a single-resource recipe; any other shape fails and reports
                // "Wood" as missing.
                if (cost.Count != 1) { missing = "Wood"; return false; }
                KeyValuePair<string, int> first = cost.First();
                need = first.Value;
                have = body.GetInventory().CountItems(first.Key, -1, true);
                Vector3 p = body.transform.position;
                // The probe runs on a synthetic one-part list placed at the body's current
                // position.
                BuildingPrerequisiteReport gate = BuildingPrerequisiteProbe.Check(body, new List<BuildingPart>
                {
                    new BuildingPart { Prefab = "piece_chest_wood", ResourceName = first.Key, WoodAmount = first.Value, X = p.x, Y = p.y, Z = p.z }
                });
                // toolOk ignores every missing flag except tool, station and cheated, so a
                // material shortage alone does not clear it.
                toolOk = (gate.Missing & (BuildingMissing.Tool | BuildingMissing.Station | BuildingMissing.Cheated))
                    == BuildingMissing.None;
                missing = gate.Short;
                return true;
            }
            catch (InvalidOperationException ex)
            {
                // The exception message becomes the missing text; need and have keep whatever
                // values were already set.
                missing = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Negative infinity is earlier than any game time, so the first comparison against it
        /// already passes.
        /// </summary>
        private float bedBuildNextAt = float.NegativeInfinity;
        private string bedBuildTold = "";
        private long campSeenCommand = -1;
        private string campText = "";
        private string campTold = "";
        private float campToldAt = float.NegativeInfinity;
        private float campThreatAt = float.NegativeInfinity;
        private float campDangerAt = float.NegativeInfinity;
        private int campLastDone = -1;
        private int campLastHeld = -1;
        private string campLastItem = "";
        private string campKeepTold = "";
        private float campDrivenAt = float.NegativeInfinity;
        private float campIdleToldAt = float.NegativeInfinity;
        private string campIdleWhy = "";
        /// <summary>
        /// Positive infinity is later than any game time until a real value is stored.
        /// </summary>
        private float campNightHome = float.PositiveInfinity;
        private float campSavedAt = float.NegativeInfinity;
        private float campCheckedAt = float.NegativeInfinity;
        private string advice = "";
        private string adviceFor = "";
        private string structureAdvice = "";
        /// <summary>
        /// Sized 24, like approach and approachSet, so the three arrays line up slot for slot.
        /// </summary>
        private readonly float[] standingMissSince = new float[24];
        private readonly List<Piece> nearby = new List<Piece>(32);
        /// <summary>
        /// Fixed-size buffers per instance, reused instead of being allocated per query.
        /// </summary>
        private readonly Collider[] obstacles = new Collider[257];
        private readonly RaycastHit[] sightHits = new RaycastHit[33];
        private readonly Dictionary<int, int> fieldShelterAttempts = new Dictionary<int, int>();
        private string fieldShelterTold = "";
        private float fieldShelterToldAt = float.NegativeInfinity;
        private string fieldShelterLogged = "";
        private float fieldShelterLoggedAt = float.NegativeInfinity;
        private int sightIndex = -1;
        private readonly List<Vector3> sightFailed = new List<Vector3>();
        private string searchCampaign = "";
        private string outcomeText = "";
        /// <summary>
        /// Rebuilt by StageShortage from the next trip's fetch list; otherwise left as it is.
        /// </summary>
        private readonly List<ArchMissing> lastMissing = new List<ArchMissing>();
        private int[] batchIndices = new int[0];
        private readonly Vector3[] approach = new Vector3[24];
        private readonly bool[] approachSet = new bool[24];
        private readonly RaycastHit[] approachRays = new RaycastHit[33];
        private readonly StructureExitWatch exitHoldWatch = new StructureExitWatch();
        private readonly StructureExitWatch exitTrapWatch = new StructureExitWatch();
        private readonly List<Vector3> exitWay = new List<Vector3>();
        private string exitLoggedKind = "";
        private string exitFrameLogged = "";
        private float exitLoggedAt = -100f;
        private float exitStraightFailedAt = -100f;
        private readonly Dictionary<string, int> exitPickupLeft = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly StructureSiteWatch siteWatch = new StructureSiteWatch();
        private string siteWaitText = "";
        private string refusalRaw = "";
        private string refusalWhy = "";
        private string refusalWho = "";
        private float refusalAt = -100f;
        private readonly HashSet<string> journalIds = new HashSet<string>(StringComparer.Ordinal);
        private string footprintFor = "";
        /// <summary>
        /// Footprint tiles cached for the key held in footprintFor.
        /// </summary>
        private List<StructureTile> footprintTiles = new List<StructureTile>();
        private string ownStationFor = "";
        private readonly StructureRecheck recheck = new StructureRecheck();
        private string recheckSession = "";
        private string stagedFor = "";
        private string tripBill = "";
        /// <summary>
        /// Session id that the cached pieceCosts list belongs to; empty before the first build.
        /// </summary>
        private string pieceCostsFor = "";

        /// <summary>
        /// The creature counterpart of PlayerInWayReason, for a living creature standing on the
        /// build site.
        /// </summary>
        internal static readonly string CreatureInWayReason = "На месте стройки стоит живое существо";
    }
}
