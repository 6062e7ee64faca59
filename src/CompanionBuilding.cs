/*
 * Plans and starts the companion's own bed build. It proposes a base fortification for approval
 * and holds the camp state with its small text, time and distance helpers. DriveBedBuild is called
 * one pass at a time. It either steps an existing "bedbuild" session through Evaluate, or, at
 * throttled intervals, reads the saved home and counts beds near it. It then asks BedBuildPlanner
 * for an outcome and creates, saves and approves a new BuildSession. ProposeBaseFortification
 * gathers pieces, wards, stations, known pieces and held materials around the commander, then lays
 * out and generates a blueprint. It saves the result as a proposed session before it replies. Both
 * paths share the single session, plan and search fields, so each one refuses while another
 * structure is in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// Builds structures from finished blueprints.
    public sealed partial class CompanionBuilding : MonoBehaviour
    {
        /// <summary>
        /// Campaign id stamped on sessions created by DriveBedBuild; BedBuildActive,
        /// CancelBedBuildIfOurs and DriveBedBuild compare against it so they only act on the bed
        /// build, never on another structure.
        /// </summary>
        internal const string BedBuildCampaignId = "bedbuild";
        /// <summary>
        /// Set when the completed-bed line has been said, so a finished session announces itself
        /// once; cleared whenever a new bed session is created.
        /// </summary>
        private bool bedBuildBuiltTold;

        /// <summary>Piece radius gathered around the execution anchor for an ordered fortification proposal.</summary>
        internal const float FortScanRadius = 48f;
        /// Hard cap before layout work; normal bases are far smaller than this.
        internal const int FortMaximumPieces = 900;

        internal const string CampSessionPrefix = "camp:";
        /// <summary>
        /// campActive, campLast, campAnchor and campText are read below by CampActive, CampRest,
        /// RequestNightCamp, CampSite and SayCamp.
        /// </summary>
        private CampOptions campOptions;
        private Vector3 campAnchor;
        private bool campActive;
        private int campPlaceId;
        private float campPlanAt;
        private CampPlan campLast;
        private int campDone;
        private CampGatherRunner campGather;
        private CampShopping campShopping;
        private CampStationHandoff campHandoff;
        private double campSinceProgress;
        private double campAwaySeconds;
        private double campThreatSeconds;
        private double campDangerSeconds;
        private double campWalkSeconds;
        private bool campWasAway;
        private bool campRight;
        private bool campLookOnly;
        private bool campHandoffFinished;
        private int campHandoffCount;
        private float campKeepClock;
        private Vector3 campBench;
        private bool campSettling;
        private bool campNoGather;
        private Vector3 campRest;
        private float campSettleSeconds;
        private float campNightClock;
        private float campNightStill;
        private float campNightHomeClock;
        private Vector3 campNightCommanderAt;
        private long campNightLast;
        internal const float SettleArriveMetres = 0.9f;
        internal const float SettleSeconds = 45f;
        internal const float NightTickSeconds = 2f;
        internal const float NightHomeSeconds = 10f;
        internal const float CampKeepInterval = 2f;
        private CampState campState;
        private CampState campSavedCopy;
        private bool campStateLoaded;
        private bool campPersistError;
        private bool campPromptPending;

        /// The saved blueprint.
        public const string ZdoKey = "lc_build_v1";
        private const string OperationKey = "lc_build_operation";
        private const string InventoryKey = "lc_inventory_v1";
        private CompanionHumanoid body;
        private ZNetView view;
        private BuildingPlan plan;
        private bool loaded;
        private bool recovery;
        private bool reverifyPending;
        private bool standingWaiting;
        private float checkTimer;
        private float placedAt;
        private float memoryRetryTimer;
        private float standingTimer;
        private Vector3 standingWatch;
        private int transientRefusals;
        internal const string FieldShelterCampaignId = "fieldshelter";
        internal const string RestFireCampaignId = "recoveryfire";
        private int sightPlaces;
        private float sightSince;
        public const string SessionKey = "lc_struct_v1";
        internal const float StructureReach = 7f;
        private BuildSession session;
        private bool sessionDirty;
        private bool structureMoves;
        private bool completionTold;
        private ArchSiteSearch search;
        private float searchStartedAt;
        private bool searchConsent;
        private NativeArchWorld searchWorld;
        private BuildStructureBlock structureBlock;
        private int approachSalt;
        private StructureDriver driver;
        private int exitWayAt;
        private int exitRemovals;
        private int exitWayOwner;
        private bool exitStraight;
        private float exitWayUntil;
        private float exitProgressAt;
        private float exitPickupUntil;
        private Vector3 exitProgressFrom;
        private Vector3 exitPickupAt;
        private const float ExitLookMetres = 40f;
        private const float ExitWayFreshSeconds = 1.5f;
        private const float ExitProgressSeconds = 3f;
        private const float ExitProgressMetres = 0.35f;
        private const float ExitPickupSeconds = 8f;
        private const float ExitPickupMetres = 4f;
        private const float ExitArriveMetres = 0.5f;
        private float siteWaitUntil;
        private Collider refusedBy;
        private float refusedPenetration;
        private const float RefusalFreshSeconds = 10f;
        private const int MaximumJournalIds = 2048;
        private int ownStationTries;
        private long blockCommand;
        private StructureBlockCause recheckCause;
        private bool stagedValue;
        private int tripNumber;
        private bool tripGathering;
        private bool tripOpen;
        private bool tripResuming;
        private List<IReadOnlyDictionary<string, int>> pieceCosts;
        private Func<string, bool> obtainer;
        private StructureTripFollowUp tripWatcher;

        /// One bed-build line.
        private static string BedBuildText(string key)
        {
            // Same two-variant form that FortT and CampText pass to CompanionLocalization, here
            // taken from BedSleepTexts with the flag true and false.
            return CompanionLocalization.Text(key,
                Altarex.Valheim.LivingCompanion.Core.BedSleep.BedSleepTexts.Text(key, true),
                Altarex.Valheim.LivingCompanion.Core.BedSleep.BedSleepTexts.Text(key, false));
        }

        /// Says a bed-build message; the commander hears the same message only once in a row.
        private void SayBedBuild(string text)
        {
            // Status is refreshed on every call, capped at 400 characters, even when the message
            // repeats; the repeat check below compares the full untruncated text.
            body.Status = text.Length > 400 ? text.Substring(0, 400) : text;
            if (text == bedBuildTold)
            {
                return;
            }
            bedBuildTold = text;
            // A failure to reach the commander is swallowed so chat cannot break a build pass.
            try { body.TellCommander(text); }
            catch (Exception) { }
        }

        internal bool BedBuildActive
        {
            get
            {
                // False for sessions of any other campaign, and for a bed session that is not
                // active.
                return session != null && session.CampaignId == BedBuildCampaignId && session.IsActive;
            }
        }

        /// Cancels the current structure only when it is the companion's own bed build.
        internal void CancelBedBuildIfOurs(string reason)
        {
            try
            {
                // Terminal bed sessions are left alone, and sessions of any other campaign are
                // never cancelled here; errors are swallowed so callers need no guard.
                if (session != null && session.CampaignId == BedBuildCampaignId && !session.IsTerminal)
                {
                    CancelStructure(reason);
                }
            }
            catch (Exception) { }
        }

        /// One bed-build pass.
        internal FieldShelterStep DriveBedBuild(float dt, out bool move, out Vector3 destination, out float stopDistance, out string status)
        {
            // Defaults mean stand still with a 0.5 m stop distance and an empty status; every
            // return that does not reach Evaluate keeps them.
            move = false;
            destination = transform.position;
            stopDistance = 0.5f;
            status = "";
            try
            {
                // Without ownership, loaded state or working persistence nothing is attempted, and
                // the caller sees NotNeeded rather than a refusal.
                if (!Owned || !EnsureLoaded() || PersistenceError || SessionPersistenceError)
                {
                    return FieldShelterStep.NotNeeded;
                }
                // Only a session of the bed campaign is driven here; a session of another campaign
                // leaves build null and is caught by the busy check further down.
                BuildSession build = session != null && session.CampaignId == BedBuildCampaignId ? session : null;
                if (build != null && build.IsActive)
                {
                    // Evaluate steps the session and supplies the destination; a non-positive dt
                    // is replaced by 0.02 s so the step always advances.
                    move = Evaluate(dt > 0f ? dt : 0.02f, out destination, out string mine);
                    status = mine;
                    // Terminal is checked before Blocked, after Evaluate has run, so a session
                    // that finishes during this pass reports Done.
                    if (build.IsTerminal)
                    {
                        return FieldShelterStep.Done;
                    }
                    if (build.Phase == BuildSessionPhase.Blocked)
                    {
                        status = mine;
                        body.Status = status;
                        return FieldShelterStep.Refused;
                    }
                    body.Status = mine;
                    return FieldShelterStep.Working;
                }
                // A completed bed session yields Done once with the finished line, then NotNeeded
                // on every later pass.
                if (build != null && build.Phase == BuildSessionPhase.Completed)
                {
                    if (bedBuildBuiltTold)
                    {
                        return FieldShelterStep.NotNeeded;
                    }
                    bedBuildBuiltTold = true;
                    status = BedBuildText("bed.build.done");
                    SayBedBuild(status);
                    return FieldShelterStep.Done;
                }
                // Throttle for starting a new build: later branches push bedBuildNextAt 300 s
                // ahead on each attempt, 120 s when no bed is needed or allowed, and 30 minutes
                // when the bed piece or prefab is missing.
                if (Time.time < bedBuildNextAt)
                {
                    return FieldShelterStep.NotNeeded;
                }
                // Any running site search, any unfinished session of any campaign, or a plan that
                // cannot be replaced blocks a new bed build.
                if (search != null || session != null && !session.IsTerminal || plan != null && !plan.CanReplace)
                {
                    return FieldShelterStep.NotNeeded;
                }
                // Set before the remaining checks, so a failed attempt waits five minutes unless a
                // branch below sets a different delay.
                bedBuildNextAt = Time.time + 300f;
                ZDO zdo = view.GetZDO();
                // The NaN default makes an absent home fail the FinitePosition test below even if
                // the flag were set.
                Vector3 home = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
                if (!zdo.GetBool("lc_has_home", false)
                    || !BuildingPlan.FinitePosition(home.x, home.y, home.z))
                {
                    return FieldShelterStep.NotNeeded;
                }
                NativeArchCatalog live;
                ArchPieceSpec spec;
                live = NativeArchCatalog.Current();
                if (live == null || !live.TryGet("bed", out spec))
                {
                    // The pieces have to exist in this world before we count them or plan them.
                    bedBuildNextAt = Time.time + 30f * 60f;
                    return FieldShelterStep.NotNeeded;
                }
                // Beds are counted around the saved home within BedSleepSettings.SearchRadius, not
                // around the companion.
                BedBuildNative.CountBeds(body, home, BedSleepSettings.SearchRadius,
                    out int own, out int free);
                // WorkbenchNear is true when the bed needs no station, and FreeBedNearby only
                // counts when claiming free beds is allowed.
                BedBuildRequest request = new BedBuildRequest
                {
                    Enabled = BedBuildPlanner.Wanted(BedSleepSettings.BuildOwnBed, BedSleepSettings.ClaimFreeBed),
                    HasOwnBed = own > 0,
                    FreeBedNearby = free > 0 && BedSleepSettings.ClaimFreeBed,
                    Right = CampaignRightsAccess.Read(body).HasFlag(CampaignRights.Build),
                    HammerReady = FieldShelterNative.HammerReady(body, "bed"),
                    WorkbenchNear = string.IsNullOrEmpty(spec.Station)
                        || CraftingStation.HaveBuildStationInRange(spec.Station, home) != null,
                    Costs = spec.Costs,
                    Held = BedBuildNative.Held(body, spec.Costs)
                };
                BedBuildResult result = BedBuildPlanner.Plan(request);
                if (result.Outcome == BedBuildOutcome.NotNeeded || result.Outcome == BedBuildOutcome.Disabled)
                {
                    // A bed is there or it is not allowed; look again in two minutes.
                    bedBuildNextAt = Time.time + 120f;
                    return FieldShelterStep.NotNeeded;
                }
                // The first plan runs without sites; only when it asks for a roofed site are sites
                // gathered around home and the plan run again, so the costly site search happens
                // only when needed.
                if (result.Outcome == BedBuildOutcome.NoRoofedSite)
                {
                    GameObject bed = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("bed") : null;
                    if (bed == null)
                    {
                        bedBuildNextAt = Time.time + 30f * 60f;
                        return FieldShelterStep.NotNeeded;
                    }
                    request.Sites = BedBuildNative.Sites(home, spec, bed);
                    result = BedBuildPlanner.Plan(request);
                }
                CompanionDiagnostics.Record(body, "bed-build", result.Outcome + " own=" + own + " free=" + free
                    + " sites=" + request.Sites.Count
                    + (result.HasSite ? " at " + result.Site.X.ToString("0.0", CultureInfo.InvariantCulture) + ","
                        + result.Site.Z.ToString("0.0", CultureInfo.InvariantCulture) : ""));
                // Maps each refusal to its line; any other non-Ready outcome, including a second
                // NoRoofedSite, falls through to the no-site line.
                if (result.Outcome != BedBuildOutcome.Ready)
                {
                    string said = BedBuildText(result.Outcome == BedBuildOutcome.NeedRight ? "bed.build.need_right"
                            : result.Outcome == BedBuildOutcome.NeedHammer ? "bed.build.need_hammer"
                            : result.Outcome == BedBuildOutcome.NeedMaterials ? "bed.build.need_materials"
                            : result.Outcome == BedBuildOutcome.NeedWorkbench ? "bed.build.need_workbench"
                            : "bed.build.no_site");
                    if (result.Outcome == BedBuildOutcome.NeedMaterials)
                    {
                        // The materials line is a format string; with Missing of 8 of one item and
                        // 2 of another it reads "8 <name>, 2 <name>" in place of its first
                        // argument.
                        said = string.Format(CultureInfo.InvariantCulture, said,
                            string.Join(", ", result.Missing.Select(c => c.Amount.ToString(CultureInfo.InvariantCulture) + " " + ItemName(c.Item))));
                    }
                    status = said;
                    SayBedBuild(said);
                    return FieldShelterStep.Refused;
                }
                // The blueprint is placed at the chosen site and tied to the live catalog
                // fingerprint; a non-empty SiteRefusal for its frame refuses before any session
                // exists.
                ArchBlueprint blueprint = BedBuildPlanner.Blueprint(spec, result.Site, live.Fingerprint,
                    out ArchSiteFrame frame);
                string frameReason = FieldShelterNative.SiteRefusal(frame);
                if (frameReason.Length > 0)
                {
                    status = BedBuildText("bed.build.no_site") + " (" + frameReason + ")";
                    SayBedBuild(status);
                    return FieldShelterStep.Refused;
                }
                try
                {
                    // Campaign id, commander, the companion's saved lc_id and creation ticks go
                    // into the session; ArgumentException from Create or Approve lands in the
                    // catch below.
                    session = BuildSessionRules.Create(blueprint, frame, ZNet.instance.GetWorldUID(), body.Commander,
                        view.GetZDO().GetString("lc_id", ""), DateTime.UtcNow.Ticks,
                        true, BedBuildCampaignId);
                    // Clears block and completion flags so reporting starts fresh for the new
                    // session.
                    structureBlock = BuildStructureBlock.None;
                    completionTold = false;
                    bedBuildBuiltTold = false;
                    Dirty();
                    // The session is saved before approval; when saving fails the status returned
                    // is whatever body.Status holds after the flush.
                    if (!FlushSession())
                    {
                        status = body.Status;
                        return FieldShelterStep.Refused;
                    }
                    // When approval fails the session field is cleared and the approval's own
                    // reason becomes the status.
                    if (!BuildSessionRules.Approve(session, DateTime.UtcNow.Ticks, out string arrange))
                    {
                        session = null;
                        status = arrange;
                        return FieldShelterStep.Refused;
                    }
                    Dirty();
                    // Saves the approved state; the result of this second flush is not checked.
                    FlushSession();
                }
                catch (ArgumentException bad)
                {
                    session = null;
                    status = BedBuildText("bed.build.no_site") + " (" + bad.Message + ")";
                    SayBedBuild(status);
                    return FieldShelterStep.Refused;
                }
                status = BedBuildText("bed.build.start");
                SayBedBuild(status);
                return FieldShelterStep.Working;
            }
            catch (Exception bad)
            {
                // A session that was never opened must read as a refusal, not as something still to do.
                CompanionDiagnostics.Record(body, "bed-build-error", bad.GetType().Name + ": " + bad.Message);
                // Any other exception becomes a no-site refusal naming the exception type, so the
                // caller never treats a session that failed to open as work in progress.
                status = BedBuildText("bed.build.no_site") + " (" + bad.GetType().Name + ")";
                return FieldShelterStep.Refused;
            }
        }

        /// One fortification line.
        private static string FortT(string key)
        {
            // An unknown key is returned as it stands, so a missing text shows its key instead of
            // failing.
            if (!BaseFortTexts.TryGet(key, out BaseFortTexts.Entry entry))
            {
                return key;
            }
            return CompanionLocalization.Text(key, entry.Ru, entry.En);
        }

        /// <summary>
        /// Maps the ordered style word; any other value, null included, means Auto.
        /// </summary>
        internal static BaseFortStyle FortStyleOf(string style)
        {
            if (style == "stone") return BaseFortStyle.Stone;
            if (style == "stakes") return BaseFortStyle.SharpStakes;
            if (style == "wood") return BaseFortStyle.StakeWall;
            return BaseFortStyle.Auto;
        }

        /// Lays a fortification out and hands the bundle to the body's ordinary approval.
        internal DialogueExecutionResult ProposeBaseFortification(Player commander, string style, bool ditch)
        {
            // Checks run in order: gate, pending memory delivery, running search, busy session,
            // locked plan, then the game scene and zone systems being present.
            if (!Gate(commander))
            {
                return DialogueExecutionResult.Rejected(Summary);
            }
            if (!TryDeliverMemory())
            {
                return DialogueExecutionResult.Rejected(T("arch.err.memory_pending"));
            }
            if (search != null)
            {
                return DialogueExecutionResult.Rejected(FortT("fort.refuse.busy"));
            }
            // A session still in the Proposed phase does not count as busy, so a new fortification
            // proposal can replace an unapproved one.
            if (session != null && !session.IsTerminal && session.Phase != BuildSessionPhase.Proposed)
            {
                return DialogueExecutionResult.Rejected(FortT("fort.refuse.busy"));
            }
            if (plan != null && !plan.CanReplace && (session == null || session.Phase != BuildSessionPhase.Proposed))
            {
                return DialogueExecutionResult.Rejected(FortT("fort.refuse.busy"));
            }
            if (ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return DialogueExecutionResult.Rejected(FortT("fort.refuse.disabled"));
            }
            BaseFortRequest request = ObserveBase(commander, FortStyleOf(style), ditch);
            // Layout works only on the observed request plus FortTerrain; a failed layout refuses
            // with its own explanation.
            BaseFortPlan layout = BaseFortPlanner.Plan(request, new FortTerrain());
            if (!layout.Ok)
            {
                body.Status = BaseFortTexts.Refusal(layout, FortT);
                return DialogueExecutionResult.Rejected(body.Status);
            }
            // Generation yields the blueprint and its site frame; a failed generation refuses with
            // the no-wall line and the generator's detail.
            ArchGenResult generated = BaseFortBlueprint.Build(layout, out ArchSiteFrame layoutRoot);
            if (!generated.Ok)
            {
                return DialogueExecutionResult.Rejected(FortT("fort.refuse.nowall") + " " + generated.Detail);
            }
            ArchBlueprint blueprint = generated.Blueprint;
            BuildSession made;
            try
            {
                // The session is built before anything is replaced, with campaign "base:wall", so
                // a bad blueprint rejects without disturbing the current proposal.
                made = BuildSessionRules.Create(blueprint, layoutRoot, ZNet.instance.GetWorldUID(),
                    body.Commander, view.GetZDO().GetString("lc_id", ""),
                    DateTime.UtcNow.Ticks, false, "base:wall");
            }
            catch (ArgumentException bad)
            {
                return DialogueExecutionResult.Rejected(bad.Message);
            }
            // Ownership is checked again after the layout work, right before the current proposal
            // is withdrawn and replaced.
            if (!Owned)
            {
                return DialogueExecutionResult.Rejected(Summary);
            }
            // The old proposal is withdrawn first, then the new session is installed with block,
            // completion, outcome and missing-item state reset.
            WithdrawProposal("replaced by the base fortification");
            session = made;
            structureBlock = BuildStructureBlock.None;
            completionTold = false;
            outcomeText = "";
            lastMissing.Clear();
            Dirty();
            // A proposal is saved before the dialogue is allowed to speak: a restart keeps it for approval.
            if (!FlushSession())
            {
                return DialogueExecutionResult.Rejected(Summary);
            }
            string proposal = BaseFortTexts.Proposal(layout, blueprint.Pieces.Count, FortT,
                prefab => ItemName(prefab));
            // Longer proposals are cut to 399 characters plus an ellipsis, 400 in all; the full
            // text still goes back to the dialogue.
            body.Status = proposal.Length <= 400 ? proposal : proposal.Substring(0, 399) + "…";
            return DialogueExecutionResult.Accepted(proposal);
        }

        /// Observes the pieces, wards, stations, known pieces and materials around the commander.
        private BaseFortRequest ObserveBase(Player commander, BaseFortStyle style, bool ditch)
        {
            // The commander's position serves both as the scan anchor and as the commander
            // coordinates in the request.
            Vector3 anchor = commander.transform.position;
            BaseFortRequest request = new BaseFortRequest
            {
                AnchorX = anchor.x, AnchorZ = anchor.z,
                CommanderX = anchor.x, CommanderZ = anchor.z,
                Style = style, WantDitch = ditch
            };
            // The shared fortPieces list is cleared before and after the scan so no pieces carry
            // over between proposals.
            fortPieces.Clear();
            Piece.GetAllPiecesInRadius(anchor, FortScanRadius, fortPieces);
            // Only valid networked pieces count toward the cap; with 1000 such pieces the first
            // 900 in scan order are kept and the rest skipped.
            int taken = 0;
            foreach (Piece piece in fortPieces)
            {
                if (piece == null || taken >= FortMaximumPieces)
                {
                    continue;
                }
                ZNetView view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                taken++;
                Vector3 at = piece.transform.position;
                string prefab = StructureLiveWorld.PrefabName(piece.gameObject);
                // Mine means the piece's creator is the commander.
                bool ours = piece.GetCreator() == body.Commander;
                BaseFortKind kind = FortKindOf(piece, prefab);
                request.Pieces.Add(new BaseFortPiece
                {
                    Prefab = prefab, Kind = kind, X = at.x, Y = at.y, Z = at.z,
                    Yaw = piece.transform.rotation.eulerAngles.y, Mine = ours
                });
                // One piece can add a piece entry, a ward entry and a station entry when it
                // carries those components.
                PrivateArea area = piece.GetComponent<PrivateArea>();
                if (area != null)
                {
                    // The ward's real radius, so stakes are never laid inside someone else's ward.
                    request.Wards.Add(new BaseFortWard
                    {
                        X = at.x, Z = at.z, Radius = area.m_radius,
                        Mine = ours || PrivateArea.CheckAccess(at, 0f, false, false)
                    });
                }
                CraftingStation station = piece.GetComponent<CraftingStation>();
                if (station != null)
                {
                    request.Stations.Add(new BaseFortStation
                    {
                        Prefab = prefab, X = at.x, Z = at.z, Range = station.GetStationBuildRange()
                    });
                }
            }
            fortPieces.Clear();

            // A catalog piece counts as known only when its prefab exists in the scene, is enabled
            // and is known to the commander.
            request.KnownPieces = new HashSet<string>(StringComparer.Ordinal);
            foreach (BaseFortPieceDef def in BaseFortCatalog.All)
            {
                Piece proto = ZNetScene.instance.GetPrefab(def.Prefab)?.GetComponent<Piece>();
                if (proto != null && proto.m_enabled && CompanionKnowledge.PieceKnown(proto, commander))
                {
                    request.KnownPieces.Add(def.Prefab);
                }
            }
            // Materials are counted in the companion's own inventory, each catalog item once; an
            // item missing from ObjectDB counts as 0.
            request.Materials = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string item in BaseFortCatalog.All.SelectMany(d => d.Costs).Select(c => c.Item).Distinct())
            {
                ItemDrop drop = ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                request.Materials[item] = drop == null ? 0
                    : body.GetInventory().CountItems(drop.m_itemData.m_shared.m_name, -1, true);
            }
            return request;
        }

        /// What an observed piece means to the fortification layout.
        private static BaseFortKind FortKindOf(Piece piece, string prefab)
        {
            // First match wins: a fortification prefab is always Fortification, and a piece with
            // both Door and Container counts as Door.
            if (BaseFortCatalog.IsFortification(prefab)) return BaseFortKind.Fortification;
            if (piece.GetComponent<TeleportWorld>() != null) return BaseFortKind.Portal;
            if (piece.GetComponent<Door>() != null) return BaseFortKind.Door;
            if (piece.GetComponent<PrivateArea>() != null) return BaseFortKind.Ward;
            if (piece.GetComponent<CraftingStation>() != null) return BaseFortKind.Station;
            if (piece.GetComponent<Bed>() != null) return BaseFortKind.Bed;
            if (piece.GetComponent<Fireplace>() != null) return BaseFortKind.Fire;
            if (piece.GetComponent<Container>() != null) return BaseFortKind.Container;
            return BaseFortKind.Structure;
        }

        public bool CampActive
        {
            get { return campActive; }
        }

        public string CampLine
        {
            get { return campText; }
        }

        /// The resting spot of the last camp plan, when it has one.
        internal bool CampRest(out Vector3 rest)
        {
            // A local copy keeps the checks and the read consistent.
            CampPlan last = campLast;
            rest = Vector3.zero;
            // No plan, no rest spot or a non-finite rest position gives false with rest at zero.
            if (last == null || !last.HaveRest || !BuildingPlan.FinitePosition(last.RestX, last.RestY, last.RestZ))
            {
                return false;
            }
            rest = new Vector3(last.RestX, last.RestY, last.RestZ);
            return true;
        }

        /// Asks for a full night camp at the anchor, or reports the one already running.
        internal CampStep RequestNightCamp(Vector3 anchor, out string text)
        {
            text = "";
            // An active camp is only reported with its current line; no second order is made.
            if (campActive)
            {
                text = campText;
                return CampStep.Working;
            }
            // Orders a full camp at the given anchor; a successful order that leaves no camp
            // running reports Done.
            DialogueExecutionResult ordered = OrderCamp(CampOptions.Full(), anchor, false, true);
            text = ordered.Message;
            if (!ordered.Success)
            {
                return CampStep.Refused;
            }
            return campActive ? CampStep.Working : CampStep.Done;
        }

        private static bool CampEnglish
        {
            // Only a current language of "en", case-insensitive, selects the English parts text.
            get { return string.Equals(CompanionLocalization.CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase); }
        }

        private static string CampPartsText(CampParts parts)
        {
            return CampMemory.PartsText(parts, CampEnglish);
        }

        /// One camp line, formatted.
        private static string CampText(string key, params object[] args)
        {
            // Arguments are formatted with the invariant culture, so numbers read the same in
            // every locale.
            return string.Format(CultureInfo.InvariantCulture,
                CompanionLocalization.Text(key, CampTexts.Ru(key), CampTexts.En(key)), args);
        }

        private ObservedPlaceBook CampBook()
        {
            // Null when the companion has no CompanionMap.
            return GetComponent<CompanionMap>()?.Places;
        }

        /// World time in ticks; zero when the world clock is missing or out of range.
        private static long CampTicks()
        {
            // Zero covers a missing network, NaN, negative and absurdly large clock values.
            if (ZNet.instance == null)
            {
                return 0L;
            }
            double seconds = ZNet.instance.GetTimeSeconds();
            if (double.IsNaN(seconds) || seconds < 0d || seconds > 9e10)
            {
                return 0L;
            }
            // Seconds times 1e7 gives 100-nanosecond ticks, so 120.5 s becomes 1,205,000,000; the
            // 9e10 s bound keeps the product near 9e17, below the long limit.
            return (long)(seconds * 1e7);
        }

        private static string Site(float x, float z)
        {
            // Rounds to whole metres and drops height: (12.6, -3.4) prints as "(13, -3)".
            return "(" + x.ToString("0", CultureInfo.InvariantCulture) + ", " + z.ToString("0", CultureInfo.InvariantCulture) + ")";
        }

        private string CampSite()
        {
            return Site(campAnchor.x, campAnchor.z);
        }

        /// Horizontal distance.
        private static float Flat(Vector3 a, Vector3 b)
        {
            // Height is ignored, so a companion directly above a point is at distance zero.
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private string ListOf(IEnumerable<ArchMissing> items)
        {
            // Uses each entry's Lack, the amount still short, not the full cost.
            return string.Join(", ", items.Select(m => m.Lack.ToString(CultureInfo.InvariantCulture) + " " + ItemName(m.Item)));
        }

        private void LogCamp(string text)
        {
            // Log failures are swallowed so logging cannot break camp logic.
            try { Debug.Log("LC_CAMP " + text); }
            catch (Exception) { }
        }

        /// Says a camp message; the same message reaches the commander at most once a minute.
        private void SayCamp(string text)
        {
            // campText and status are capped at 400 characters; the log line keeps the full text.
            campText = text.Length > 400 ? text.Substring(0, 400) : text;
            body.Status = campText;
            LogCamp(text);
            // Repeats are dropped only within 60 seconds of the last telling; a different message
            // is told at once and restarts the window.
            if (text == campTold && Time.time - campToldAt < 60f)
            {
                return;
            }
            campTold = text;
            campToldAt = Time.time;
            try { body.TellCommander(text); }
            catch (Exception) { }
        }
    }
}
