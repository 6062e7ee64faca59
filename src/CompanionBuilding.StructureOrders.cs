/*
 * Turns a commander's structure order into a persisted build session and then drives that session
 * batch by batch. OrderStructure checks the request, fixes an anchor point, fills the material
 * budget and builds a site search. The search runs for up to 8 ms in that call and then in 4 ms
 * slices per StepSearch call. FinishSearch turns the result into a Proposed session, or into a
 * block kind with an explanation. ConfirmStructure, or consent given with the order, approves the
 * session. StructureTick then starts batches, leaves active ones to the building engine, and folds
 * finished batches back through ApplyOutcomes, which needs batchIndices to line up with the
 * outcome list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
  public sealed partial class CompanionBuilding : MonoBehaviour
  {
    /// <summary>
    /// Starts a site search for a structure ordered by the commander. A search that finishes within the first few
    /// milliseconds answers at once; otherwise it goes on in later ticks.
    /// </summary>
    internal DialogueExecutionResult OrderStructure(Player commander, BuildStructureRequest request)
    {
      // The checks run before any field is assigned, so a rejected order leaves the running
      // search, session and standing proposal untouched.
      if (!Gate(commander)) return DialogueExecutionResult.Rejected(Summary);
      if (!TryDeliverMemory()) return DialogueExecutionResult.Rejected(T("arch.err.memory_pending"));
      ArchKind kind;
      if (!BuildStructureKinds.TryParse(request.Kind, out kind))
        return DialogueExecutionResult.Rejected(T("arch.parse.bad"));
      if (kind == ArchKind.Dock) return DialogueExecutionResult.Rejected(T("arch.out.dock"));
      // A Proposed session is not busy because a new order withdraws it; a running search, a
      // session past Proposed, or a plan that cannot be replaced rejects the order.
      if (search != null) return DialogueExecutionResult.Rejected(T("arch.out.busy"));
      if (session != null && !session.IsTerminal && session.Phase != BuildSessionPhase.Proposed)
        return DialogueExecutionResult.Rejected(T("arch.out.busy"));
      if (plan != null && !plan.CanReplace && (session == null || session.Phase != BuildSessionPhase.Proposed))
        return DialogueExecutionResult.Rejected(T("arch.out.busy"));
      NativeArchCatalog pieceCatalog = NativeArchCatalog.Current();
      if (pieceCatalog == null || pieceCatalog.All.Count == 0)
        return DialogueExecutionResult.Rejected(F("arch.out.no_pieces", "piece table"));
      // Fixed anchor: ~6 m along the commander's horizontal look, or the station when it is at hand; never the builder's body.
      Vector3 look = commander.transform.forward;
      look.y = 0f;
      // With y zeroed, a squared length under 0.01 means a horizontal length under 0.1, so looking
      // nearly straight up or down is rejected. For example, (0.05, 0.99, 0.05) gives 0.005 and is
      // rejected.
      if (!BuildingPlan.Finite(look.x) || !BuildingPlan.Finite(look.z) || look.sqrMagnitude < 0.01f)
        return DialogueExecutionResult.Rejected(T("arch.err.no_direction"));
      look.Normalize();
      Vector3 place = commander.transform.position + look * 6f;
      // The frame origin stays at the commander even when the search centre moves to the station.
      Vector3 frameOrigin = commander.transform.position;
      bool nearStation = request.Site == "station";
      if (nearStation) {
        CraftingStation station = CraftingStation.FindClosestStationInRange(
          "piece_workbench", commander.transform.position, ExitLookMetres);
        if (station == null)
          return DialogueExecutionResult.Rejected(F("arch.out.need_station", ItemName("piece_workbench")));
        // If the commander is on the station itself, the direction falls back to -look. For
        // example, station (0,0) and commander (3,4) give (0.6,0.8), so a non-shelter starts at
        // (4.8,6.4).
        Vector3 awayFromStation = commander.transform.position - station.transform.position;
        awayFromStation.y = 0f;
        if (awayFromStation.sqrMagnitude > 0.01f) awayFromStation.Normalize();
        else awayFromStation = -look;
        // A shelter starts on the station itself; other buildings start 8 m from it, toward the commander.
        place = kind == ArchKind.Shelter ? station.transform.position : station.transform.position + awayFromStation * 8f;
      }
      // The third argument is true only for a shelter anchored on the station.
      NativeArchWorld world = new NativeArchWorld(
        body, pieceCatalog, nearStation && kind == ArchKind.Shelter, request.Materials);
      // A fresh request fills the pouch before it plans; a resumed campaign keeps its own reservation.
      if (String.IsNullOrEmpty(request.CampaignId)) StructureCarry.Fill(world.Budget, body);
      List<string> extras = new List<string>(request.Extras);
      // A workshop also gets a forge when the pouch holds the stone and copper for it.
      ArchPieceSpec forge;
      // The forge is added only if the catalog has it and the budget holds at least 20 Stone and 5
      // Copper; otherwise the workshop is planned without one.
      if (kind == ArchKind.Workshop && pieceCatalog.TryGet("forge", out forge)
          && world.Budget.Available("Stone") >= 20 && world.Budget.Available("Copper") >= 5) extras.Add("forge");
      // The seed is the low 16 bits of the UTC ticks, so 0 to 65535, and it varies from order to
      // order. place is the search centre, and frameOrigin is the frame the design is laid out in.
      ArchSiteSearch orderSearch = new ArchSiteSearch(new ArchRequest {
        Kind = kind, WidthMetres = request.WidthMetres, DepthMetres = request.DepthMetres, StylePreference = request.Style,
        Candidates = 10, MaxHeightQ = 26, Extras = extras.ToArray(),
        Seed = (int)(DateTime.UtcNow.Ticks & 0xFFFF) }, world, place.x, place.z, frameOrigin.x, frameOrigin.z);
      // The withdrawal comes only after every check has passed and the search exists.
      WithdrawProposal("replaced by a newer order");
      search = orderSearch;
      searchWorld = world;
      searchStartedAt = Time.time;
      searchConsent = request.ConsentGranted;
      searchCampaign = request.CampaignId ?? "";
      outcomeText = "";
      // Old shortfalls are cleared so a new search does not report them.
      lastMissing.Clear();
      Stopwatch budget = Stopwatch.StartNew();
      while (!orderSearch.Done && budget.ElapsedMilliseconds < 8L) orderSearch.Step();
      // A search finished inside the first 8 ms is answered directly and not also told to the
      // commander; otherwise StepSearch carries on and delivers the result later.
      if (orderSearch.Done) return FinishSearch(deliver: false);
      body.Status = T("arch.status.planning");
      return DialogueExecutionResult.Accepted(T("arch.status.planning"));
    }

    /// <summary>Advances the search for a few milliseconds per call; delivers its result when done.</summary>
    private void StepSearch()
    {
      ArchSiteSearch orderSearch = search;
      if (orderSearch == null) return;
      // The search is dropped silently, and nothing is told to the commander.
      if (!Owned || PersistenceError || Time.time - searchStartedAt > ExitLookMetres) {
        // Lost ownership, a persistence fault or an overlong search drops the search.
        search = null; searchWorld = null; return;
      }
      Stopwatch budget = Stopwatch.StartNew();
      while (!orderSearch.Done && budget.ElapsedMilliseconds < 4L) orderSearch.Step();
      // deliver is true here because the dialogue has already answered "planning", so the result
      // has to be told.
      if (orderSearch.Done) FinishSearch(deliver: true);
    }

    private DialogueExecutionResult FinishSearch(bool deliver)
    {
      // Callers reach this only while search is set and Done.
      ArchSiteSearch orderSearch = search;
      // The search fields are cleared first, so a failure while the session is created cannot
      // leave a search running.
      search = null;
      searchWorld = null;
      ArchSiteChoice choice = orderSearch.Result;
      ArchPlan produced = choice.Plan;
      ArchitectLog.Line("LC_ARCHITECT plan " + produced.Trace);
      string answer = "";
      // Acceptance needs both a Ready outcome and a best candidate with a blueprint.
      bool accepted = produced.Outcome == ArchOutcome.Ready && produced.Best?.Blueprint != null;
      if (accepted) {
        ArchBlueprint blueprint = produced.Best.Blueprint;
        try {
          WithdrawProposal("replaced by the new plan");
          // Create can throw ArgumentException; the catch turns its message into the rejection and
          // leaves session null.
          session = BuildSessionRules.Create(blueprint, choice.Frame, ZNet.instance.GetWorldUID(), body.Commander,
            view.GetZDO().GetString("lc_id", ""), DateTime.UtcNow.Ticks, searchConsent, searchCampaign);
          structureBlock = BuildStructureBlock.None;
          completionTold = false;
          ResetTrips();
          Dirty();
          // If the flush fails, the order is rejected with the current body status as its text.
          if (!FlushSession()) { answer = body.Status; accepted = false; }
        } catch (ArgumentException exception) {
          session = null; answer = exception.Message; accepted = false;
        }
        if (accepted) {
          answer = ArchExplain.Proposal(produced, T, ItemName);
          // The move offset is rounded to whole metres, so 12.6 becomes "13".
          if (choice.Moved) answer = F("arch.out.moved",
            choice.OffsetMetres.ToString("0", CultureInfo.InvariantCulture)) + " " + answer;
          // With consent given at order time the session is approved at once. If Approve fails,
          // the session stays Proposed and the answer stays the proposal, ready for
          // ConfirmStructure.
          if (searchConsent) {
            string reason;
            if (BuildSessionRules.Approve(session, DateTime.UtcNow.Ticks, out reason)) {
              Dirty();
              FlushSession();
              body.Command(CompanionMode.Build);
              answer = ArchExplain.Started(session, T);
            }
          }
        }
      } else {
        lastMissing.Clear();
        // The shortfall list is copied, so later changes to the plan do not alter what is
        // reported.
        foreach (ArchMissing m in produced.NeedMaterials) lastMissing.Add(m);
        answer = ArchExplain.Proposal(produced, T, ItemName);
        // Search findings are appended only for these two outcomes, and only when they are not
        // empty.
        if (produced.Outcome == ArchOutcome.NoSite || produced.Outcome == ArchOutcome.NoStableDesign) {
          string findings = orderSearch.Describe(T);
          if (findings.Length > 0) answer += " (" + findings + ")";
        }
        // Any outcome not listed, including Ready without a blueprint, is classed as
        // NoStableDesign.
        structureBlock = produced.Outcome == ArchOutcome.NeedMaterials ? BuildStructureBlock.NeedMaterials
          : produced.Outcome == ArchOutcome.NeedStation ? BuildStructureBlock.NeedStation
          : produced.Outcome == ArchOutcome.NoSite ? BuildStructureBlock.NoSite
          : produced.Outcome == ArchOutcome.NoPieces ? BuildStructureBlock.NoPieces : BuildStructureBlock.NoStableDesign;
      }
      // Only failures are kept as outcomeText, capped at 600 characters; the status is capped at
      // 400.
      outcomeText = accepted ? "" : Clip(answer, 600);
      if (deliver) body.TellCommander(answer);
      body.Status = Clip(answer, 400);
      return accepted ? DialogueExecutionResult.Accepted(answer) : DialogueExecutionResult.Rejected(answer);
    }

    /// <summary>
    /// The result is at most max characters long: 700 characters with max 600 give the first 599
    /// plus "…".
    /// </summary>
    private static string Clip(string text, int max) { return text.Length > max ? text.Substring(0, max - 1) + "…" : text; }

    /// <summary>An observable proposal may be accepted by its named commander without rebuilding the architecture.</summary>
    internal DialogueExecutionResult ConfirmStructure(Player commander)
    {
      if (!Gate(commander)) return DialogueExecutionResult.Rejected(Summary);
      // Only a Proposed session can be confirmed.
      if (session == null || session.Phase != BuildSessionPhase.Proposed)
        return DialogueExecutionResult.Rejected(T("arch.out.no_proposal"));
      // An expired proposal is cancelled and persisted, not left open.
      if (BuildSessionRules.ProposalExpired(session, DateTime.UtcNow.Ticks)) {
        BuildSessionRules.Cancel(session, "expired");
        Dirty();
        FlushSession();
        return DialogueExecutionResult.Rejected(T("arch.out.expired"));
      }
      string reason;
      if (!BuildSessionRules.Approve(session, DateTime.UtcNow.Ticks, out reason)) return DialogueExecutionResult.Rejected(reason);
      Dirty();
      // The approval is persisted before the mode switch, and the mode switch can still refuse.
      if (!FlushSession()) return DialogueExecutionResult.Rejected(body.Status);
      if (!body.Command(CompanionMode.Build))
        return DialogueExecutionResult.Rejected(T("arch.err.command_refused"));
      return DialogueExecutionResult.Accepted(ArchExplain.Started(session, T));
    }

    /// <summary>Drops a running search and cancels an open session with the given reason.</summary>
    private void CancelStructure(string reason)
    {
      // A running search is dropped even when no session is open.
      search = null;
      searchWorld = null;
      outcomeText = "";
      // A terminal session is left as it is.
      if (session == null || session.IsTerminal) return;
      BuildSessionRules.Cancel(session, reason);
      Dirty();
      FlushSession();
      // Emptying the batch indices makes a later ApplyOutcomes call with a non-empty list do
      // nothing.
      batchIndices = new int[0];
      ResetTrips();
      ResetSite();
      ResetExit();
    }

    private void WithdrawProposal(string reason)
    {
      // Persistence runs only when something was actually withdrawn.
      if (BuildSessionRules.WithdrawProposal(session, reason)) {
        structureBlock = BuildStructureBlock.None;
        Dirty();
        FlushSession();
      }
    }

    private void NoteStructureBlocked(string reason)
    {
      // Only an active session whose plan uses the Structure template is blocked here.
      if (session == null || !session.IsActive || plan == null || plan.Template != BuildingTemplate.Structure) return;
      structureBlock = ClassifyBlock(reason);
      // Standing pieces are counted before the block is recorded.
      CountStandingInSession();
      BuildSessionRules.Block(session, SayBlockHere(structureBlock, reason));
      Dirty();
      NoteBlockCommand();
      // A pending check of an older forecast must not overwrite the block the commander is being told about.
      siteWatch.Clear();
      siteWaitUntil = 0f;
      // If TripStartsHere accepts the block, no status message is sent from here.
      if (TripStartsHere(structureBlock)) return;
      // An automatic recheck that cannot help is not reported again.
      if (RecheckQuiet(structureBlock)) return;
      body.TellCommander(ArchExplain.Status(session, T, ItemName, 0, false, ""));
    }

    /// <summary>Pauses an active structure session and marks it as interrupted.</summary>
    private void NoteStructureSuspended(string reason)
    {
      // The same guard as NoteStructureBlocked; the Interrupted kind marks the pause for
      // resumption.
      if (session == null || !session.IsActive || plan == null || plan.Template != BuildingTemplate.Structure) return;
      BuildSessionRules.Pause(session, reason);
      structureBlock = BuildStructureBlock.Interrupted;
      Dirty();
    }

    private void NoteStructureResumed()
    {
      // Resumption works only from Paused, and it sets the phase directly instead of going through
      // BuildSessionRules.
      if (session == null || session.Phase != BuildSessionPhase.Paused || plan == null || plan.Template != BuildingTemplate.Structure) return;
      session.Phase = BuildSessionPhase.Building;
      session.Reason = "";
      structureBlock = BuildStructureBlock.None;
      Dirty();
    }

    private static string SayBlock(BuildStructureBlock block, string reason)
    {
      // The player-in-the-way reason takes priority over any block kind.
      if (reason == PlayerInWayReason) return T("arch.block.in_way");
      switch (block) {
        case BuildStructureBlock.SiteChanged:
          // A site reason keeps its own wording when it starts with SiteWhyPrefix; otherwise the
          // generic site text is used.
          return reason.StartsWith(SiteWhyPrefix(), StringComparison.Ordinal) ? reason : T("arch.block.site");
        case BuildStructureBlock.NeedTool:
          return T("arch.block.hammer");
        case BuildStructureBlock.NeedStation:
          return reason.StartsWith(StationOwnPrefix(), StringComparison.Ordinal)
            ? reason : T("arch.block.station");
        default:
          return reason;
      }
    }

    private static BuildStructureBlock ClassifyBlock(string reason)
    {
      // The order of tests matters: the in-the-way reasons first, then material texts (the fixed
      // text, the live-table prefix, or either material substring), then the station texts, then
      // the hammer text, and last the site classifier. Anything else is Other.
      if (reason == PlayerInWayReason || reason == CreatureInWayReason)
        return BuildStructureBlock.Interrupted;
      if (reason == "Материалы NPC закончились" || BuildingLiveText.Table.StartsWith("bld.reason.missing_prefix", reason) || reason.Contains("материал") || reason.Contains("material"))
        return BuildStructureBlock.NeedMaterials;
      if (reason == "Нет требуемой рабочей станции у части/строителя" || reason == "Требуемая станция сейчас вне радиуса работы")
        return BuildStructureBlock.NeedStation;
      if (reason == "Нет исправного собственного молотка для этой части")
        return BuildStructureBlock.NeedTool;
      BuildingSiteRejection rejection = BuildingSiteReasons.Classify(reason);
      // A structural rejection is tested before the general site test, so it becomes
      // NoStableDesign and not SiteChanged.
      if (rejection == BuildingSiteRejection.Structure) return BuildStructureBlock.NoStableDesign;
      if (BuildingSiteReasons.IsSiteProblem(rejection)) return BuildStructureBlock.SiteChanged;
      return BuildStructureBlock.Other;
    }

    /// <summary>Resumes the structure session for a local commander, or on its own under the campaign gate.</summary>
    private bool ResumeStructure(bool alone = false)
    {
      string reason;
      // With alone set, the campaign gate replaces the local-interaction check; the session must
      // also load without a persistence error.
      if (!Owned || !(alone ? body.CampaignGate(out reason) : body.CanInteractLocally()) || !EnsureLoaded() || PersistenceError || session == null) return false;
      // Rebuilds is raised in AbandonBatch when parts were lost. At 25 or more, a Blocked or
      // Paused session gets the rebuild reason and stays in its phase.
      if (session.Rebuilds > 24 && (session.Phase == BuildSessionPhase.Blocked || session.Phase == BuildSessionPhase.Paused)) {
        // An exhausted rebuild budget does not loop.
        session.Reason = T("arch.block.rebuilds");
        Dirty(); FlushSession(); return false;
      }
      if (!BuildSessionRules.Resume(session)) return false;
      structureBlock = BuildStructureBlock.None;
      completionTold = false;
      ResetSite();
      ResetExit();
      // Reconciling needs unresolved operations, an Elapsed value of at most 600 and no Lost part;
      // otherwise the batch is abandoned and planned again.
      if (plan != null && plan.Template == BuildingTemplate.Structure && !plan.IsTerminal) {
        // A recent unresolved operation with no lost part is reconciled in place; otherwise the batch is planned again.
        if (plan.HasUnresolvedOperations && plan.Elapsed <= 600f && !plan.Parts.Any(p => p.Status == BuildingPartStatus.Lost)) {
          plan.Status = BuildingStatus.Active;
          plan.Reason = "";
          plan.Record("structure resume: reconcile the unresolved operation");
          recovery = true;
          reverifyPending = true;
          ResetStandingWatch();
        } else {
          AbandonBatch("structure resume: the batch is planned again from the design");
        }
      }
      Dirty();
      // Because of &&, the plan is flushed only after the session flush succeeds.
      return FlushSession() && Flush();
    }

    /// <summary>
    /// Cancels the current structure batch. Confirmed and existing parts are recorded in the session, the rest as planned.
    /// </summary>
    private void AbandonBatch(string note)
    {
      if (plan == null || plan.Template != BuildingTemplate.Structure) return;
      // Outcomes are recorded only when batchIndices matches the part count. Lost parts are
      // recorded as Planned so they are placed again, and they add one rebuild.
      if (batchIndices.Length == plan.Parts.Count) {
        List<BuildPieceState> safe = new List<BuildPieceState>();
        foreach (BuildingPart part in plan.Parts)
          safe.Add(part.Status == BuildingPartStatus.Confirmed ? BuildPieceState.Confirmed :
            part.Status == BuildingPartStatus.Existing ? BuildPieceState.Existing : BuildPieceState.Planned);
        if (session != null) {
          if (plan.Parts.Any(p => p.Status == BuildingPartStatus.Lost)) session.Rebuilds++;
          ApplyOutcomes(safe);
        }
      }
      // The plan is cancelled whether or not any outcomes were recorded.
      plan.Status = BuildingStatus.Cancelled;
      plan.Reason = "";
      plan.Record(note);
      batchIndices = new int[0];
    }

    private bool StructureTick(float dt, out bool handled, out Vector3 destination, out string status)
    {
      handled = false;
      structureMoves = false;
      destination = transform.position;
      status = Summary;
      // dt must lie in (0, 1]; otherwise the tick returns false and leaves handled false.
      if (session == null || SessionPersistenceError || !BuildingPlan.Finite(dt) || dt <= 0f || dt > 1f) return false;
      switch (session.Phase) {
        case BuildSessionPhase.Proposed:
        case BuildSessionPhase.Paused:
        case BuildSessionPhase.Blocked:
        case BuildSessionPhase.Completed:
        case BuildSessionPhase.Cancelled:
          // A Paused session whose structure plan is active again resumes and falls through; every
          // other listed phase just idles.
          if (session.Phase == BuildSessionPhase.Paused && plan != null && plan.Template == BuildingTemplate.Structure
                && plan.Status == BuildingStatus.Active)
            NoteStructureResumed();
          else { handled = true; status = Summary; return true; }
          break;
      }
      if (!TryDeliverMemory()) { status = T("arch.status.settling_memory"); handled = true; return true; }
      // An active batch is left to the building engine this tick.
      if (plan != null && plan.Template == BuildingTemplate.Structure && !plan.IsTerminal) {
        // Returning true with handled false leaves this tick to the building engine for the active
        // batch.
        if (plan.Status == BuildingStatus.Active) return true;
        handled = true;
        status = Summary;
        return true;
      }
      // A completed batch is absorbed once, since AbsorbBatch empties batchIndices.
      if (plan != null && plan.Template == BuildingTemplate.Structure && plan.Status == BuildingStatus.Completed && batchIndices.Length != 0)
        AbsorbBatch();
      if (session.Phase == BuildSessionPhase.Completed) { OnCompleted(); handled = true; status = Summary; return true; }
      if (session.Phase != BuildSessionPhase.Building && session.Phase != BuildSessionPhase.Verifying) {
        handled = true; status = Summary; return true;
      }
      // An older task that cannot be replaced must finish first.
      if (plan != null && !plan.CanReplace) { handled = true; status = T("arch.status.finish_previous"); return true; }
      if (siteWaitUntil > Time.time) { handled = true; status = siteWaitText; return true; }
      // StartNextBatch may complete the session or set a site wait, so the status and the
      // completion check are read again afterwards.
      StartNextBatch(null);
      status = siteWaitUntil > Time.time ? siteWaitText : Summary;
      if (session.Phase == BuildSessionPhase.Completed) OnCompleted();
      // handled is false only when a structure plan is now active for the engine to run.
      handled = plan == null || plan.Template != BuildingTemplate.Structure || plan.Status != BuildingStatus.Active;
      return true;
    }

    private void AbsorbBatch()
    {
      if (session == null || plan == null) return;
      List<BuildPieceState> outcomes = new List<BuildPieceState>();
      // Unlike AbandonBatch, Lost parts are reported as Lost here.
      foreach (BuildingPart part in plan.Parts)
        outcomes.Add(part.Status == BuildingPartStatus.Confirmed ? BuildPieceState.Confirmed :
          part.Status == BuildingPartStatus.Existing ? BuildPieceState.Existing :
          part.Status == BuildingPartStatus.Lost ? BuildPieceState.Lost : BuildPieceState.Planned);
      ApplyOutcomes(outcomes);
      batchIndices = new int[0];
    }

    private void ApplyOutcomes(List<BuildPieceState> outcomes)
    {
      // If the count does not match, nothing is applied, so outcomes are never written onto the
      // wrong piece indices.
      if (session == null || outcomes.Count != batchIndices.Length) return;
      NoteJournalIds(outcomes);
      BuildSessionRules.ApplyBatch(session, batchIndices, outcomes);
      // A Blocked session with any lost piece, in this batch or earlier, gets the piece-lost
      // reason.
      if (session.Phase == BuildSessionPhase.Blocked && session.Pieces.Any(p => p.State == BuildPieceState.Lost)) {
        session.Reason = T("arch.block.piece_lost");
        structureBlock = BuildStructureBlock.PieceLost;
      }
      Dirty();
      FlushSession();
    }
  }
}
