/*
 * Keeps the companion's camp-building job and its building-preview journal in step with the
 * companion's ZDO. Camp state is loaded once per component, decoded against the world id, the
 * companion's lc_id and the commander, and saved through WriteCampState, which checks each write
 * by reading it back. A keep tick that runs every two seconds offers to resume a paused camp. When
 * auto-repair is on, the same tick inspects a remembered camp in look-only mode and then repairs
 * it, reports a shortage or gives up. The building journal follows the same pattern: Load resets
 * and decodes, Flush saves with readback, and PreparePreview records a no-cost proposal, either on
 * the previous footprint or at a site searched near a point ahead of the commander.
 */
using System;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>Commander-directed building jobs. The owner keeps one journal on the companion's ZDO.</summary>
public sealed partial class CompanionBuilding : MonoBehaviour
{
    void Awake()
    {
        body = GetComponent<CompanionHumanoid>();
        view = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Pauses the camp's own build session if it is active and saves that pause before ending the
    /// camp job as Paused. An exception from the session step is caught, so the job still ends and
    /// the commander is still told. The method returns Refused, and status carries the spoken text
    /// with the site name and the localized pause reason.
    /// </summary>
    private CampStep SuspendCampJob(CampPause pause, out string status)
    {
        var name = CampSite();
        try
        {
            var owned = OwnCampSession();
            if (owned is not null && owned.IsActive)
            {
                // Dirty followed by FlushSession stores the paused session before EndCampJob
                // changes the camp stage.
                BuildSessionRules.Pause(owned, pause.ToString());
                Dirty();
                FlushSession();
            }
        }
        catch (Exception) { }
        EndCampJob(CampStage.Paused, pause);
        status = CampText("camp.suspended", name, CampText(CampTexts.PauseKey(pause)));
        SayCamp(status);
        return CampStep.Refused;
    }

    /// <summary>
    /// Acts at most once per two seconds of accumulated dt: the clock counts down and is reset to 2
    /// once it reaches zero, so with dt 0.5 it acts on every fourth call. It does nothing while the
    /// feature is disabled or a camp job is running. Any exception is recorded as a diagnostic
    /// instead of leaving the tick.
    /// </summary>
    internal void CampKeepTick(float dt)
    {
        campKeepClock -= dt;
        if (campKeepClock > 0f) return;
        campKeepClock = 2f;
        if (!CampSettings.Enabled || campActive) return;
        try
        {
            if (!Owned || !EnsureCampLoaded() || campState is null) return;
            CampNative.CommanderFacts(body!, out var haveCommander, out var leash, out var home);
            // The commander counts as within the leash only when there is one and the leash
            // distance is no greater than the home value reported with it.
            var inLeash = haveCommander && leash <= home;
            // RestoreCampJob sets the pending flag, and it is cleared only once the camp is
            // resumable and the commander is within the leash, so the prompt is spoken once per
            // load.
            if (campPromptPending && campState.Resumable && inLeash)
            {
                campPromptPending = false;
                SayCamp(CampText("camp.resume.prompt", Site(campState.AnchorX, campState.AnchorZ),
                    CampPartsText(campState.Wanted)));
            }
            if (CampSettings.AutoRepair) KeepKnownCamp(inLeash);
            // campActive is read again because the keep step can order a camp job through
            // OrderCamp.
            if (!campActive) CampNightTick(haveCommander, leash, home);
        }
        catch (Exception error)
        {
            CompanionDiagnostics.Record(body, "camp-keep-error", error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Picks the first remembered camp near the companion that is not Gone and proceeds only when
    /// CampKeeping answers Assess. It then replans in look-only mode to learn the outcome and
    /// stores the new attempt count and next-check time under that camp's place id. Last, it
    /// reports a stale camp, gives up, orders a maintenance job, or names the missing parts.
    /// </summary>
    private void KeepKnownCamp(bool commanderInLeash)
    {
        var state = campState!;
        var memory = CampBook();
        if (memory is null) return;
        var nearby = CampMemory.Near(memory, transform.position.x, transform.position.z, SettleSeconds)
            .FirstOrDefault(c => c.Condition != ObservedPlaceCondition.Gone);
        // The companion is free only in Follow, Stay or Guard mode, with no site search, no live
        // session, and either no plan or one that may be replaced.
        var freeSupport = body!.Mode == CompanionMode.Follow || body.Mode == CompanionMode.Stay
            || body.Mode == CompanionMode.Guard;
        var freeTask = search is null && (session is null || session.IsTerminal) && (plan is null || plan.CanReplace);
        // Attempt counts and next-check times carry over only when the stored repair place is this
        // camp; for any other camp both start from zero.
        var sameCamp = nearby is not null && state.RepairPlaceId == nearby.PlaceId;
        var facts = new CampKeepFacts
        {
            AutoRepair = CampSettings.AutoRepair, Idle = freeSupport && freeTask,
            Threat = false, CommanderInLeash = commanderInLeash, JobActive = campActive,
            HaveCamp = nearby is not null, Closed = nearby is not null && nearby.Closed,
            Gone = nearby is not null && nearby.Condition == ObservedPlaceCondition.Gone,
            DistanceToCamp = nearby is null ? float.NaN : Flat(transform.position, new Vector3(nearby.X, nearby.Y, nearby.Z)),
            NowTicks = CampTicks(), NextKeepTicks = sameCamp ? state.NextKeepTicks : 0L,
            RepairAttempts = sameCamp ? state.RepairAttempts : 0
        };
        if (nearby is null || CampKeeping.MaintenanceDue(in facts) != CampKeepAction.Assess) return;
        var options = CampOptions.FromParts(nearby.Wanted);
        // With metal stations switched off, the forge and smelter are dropped from both the look
        // and any repair that follows.
        if (!CampSettings.MetalStations) { options.Forge = false; options.Smelter = false; }
        var anchor = new Vector3(nearby.X, nearby.Y, nearby.Z);
        // PlanCamp reads these fields. The finally block resets campLookOnly, so an exception
        // during the look cannot leave later planning in look-only mode.
        campOptions = options; campAnchor = anchor; campLookOnly = true;
        CampPlan? planned = null;
        try { PlanCamp(out _, out planned); } finally { campLookOnly = false; }
        if (planned is null) return;
        var now = CampTicks();
        var next = CampKeeping.AfterLook(planned.Outcome, sameCamp ? state.RepairAttempts : 0, now);
        state.RepairPlaceId = nearby.PlaceId;
        state.RepairAttempts = next.Attempts;
        state.NextKeepTicks = next.NextTicks;
        // The write is forced so the new attempt count and next-check time are stored even within
        // the one-second write throttle.
        WriteCampState(true);
        var place = Site(nearby.X, nearby.Z);
        // The parts to name are those planned but not standing. For example, Planned 0b111 and
        // Standing 0b101 give 0b010. When nothing is missing, the whole planned set is named
        // instead.
        var missingParts = planned.Planned & ~planned.Standing;
        var repairParts = missingParts == 0 ? planned.Planned : missingParts;
        var short_ = CampPartsText(repairParts);
        LogCamp("keep " + planned.Outcome + " at " + place + " attempts=" + next.Attempts);
        // campKeepTold remembers the last notice as a kind plus place id (and, for shortages, the
        // part text), so the same message is not spoken again on every tick.
        if (CampNative.StaleCamp > 0 && campKeepTold != "gone:" + nearby.PlaceId)
        { campKeepTold = "gone:" + nearby.PlaceId; SayCamp(CampText("camp.keep.gone", place)); return; }
        if (next.GiveUp)
        { SayCamp(CampText("camp.keep.giveup", place)); return; }
        if (next.Repair)
        {
            // A repair goes through the same OrderCamp path as a commander request, marked as
            // maintenance; only a failure is spoken here.
            var outcome = OrderCamp(options, anchor, maintenance: true, noGather: false);
            if (!outcome.Success) SayCamp(outcome.Message);
            return;
        }
        if (next.Say && planned.Outcome == CampOutcome.NeedMaterials
            && campKeepTold != "short:" + nearby.PlaceId + ":" + short_)
        { campKeepTold = "short:" + nearby.PlaceId + ":" + short_; SayCamp(CampText("camp.keep.short", place, short_, ListOf(planned.Missing))); }
    }

    /// <summary>
    /// Parses the text after the camp prefix as a phase name; Enum.TryParse also accepts a numeric
    /// suffix. An id no longer than the prefix, or an unrecognized suffix, falls back to Shelter.
    /// </summary>
    private static CampPhaseKind PhaseOf(string campaignId) =>
        campaignId.Length > CampSessionPrefix.Length
        && Enum.TryParse(campaignId[CampSessionPrefix.Length..], out CampPhaseKind kind)
            ? kind : CampPhaseKind.Shelter;

    /// <summary>
    /// A running job is not restarted; its current text comes back with Working. Otherwise the
    /// result is Working if OrderCamp left a job running, Done if it succeeded without one, and
    /// Refused on failure.
    /// </summary>
    internal CampStep RequestCamp(CampOptions options, Vector3 anchor, out string? text)
    {
        text = "";
        if (campActive) { text = campText; return CampStep.Working; }
        var outcome = OrderCamp(options, anchor, maintenance: false, noGather: false);
        text = outcome.Message;
        return outcome.Success ? (campActive ? CampStep.Working : CampStep.Done) : CampStep.Refused;
    }

    /// <summary>
    /// A piece counts when its ZDO holds a non-empty value under the building operation key or the
    /// station operation key. A destroyed piece, an invalid view, or any exception gives false.
    /// </summary>
    internal static bool IsEnginePiece(Piece piece)
    {
        try
        {
            var view = piece ? piece.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;
            var zdo = view.GetZDO();
            return zdo.GetString(OperationKey, "").Length > 0
                || zdo.GetString("lc_station_operation", "").Length > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Reports Idle until camp state has been loaded.
    /// </summary>
    internal CampStage CampStageNow => campState?.Stage ?? CampStage.Idle;
    internal CampState? CampStateNow => campState;

    /// <summary>
    /// Only a session whose campaign id starts with the camp prefix, compared ordinally, belongs to
    /// the camp job.
    /// </summary>
    private BuildSession? OwnCampSession() =>
        session is not null && session.CampaignId.StartsWith(CampSessionPrefix, StringComparison.Ordinal)
            ? session : null;

    /// <summary>
    /// campStateLoaded is set only after the ownership, journal, world id, companion id and
    /// commander checks pass, so an early false is retried on a later call. After that the method
    /// loads no more. A missing record starts fresh. A newer schema also starts fresh but sets
    /// campPersistError, so the stored record is never overwritten. Any other failure copies the
    /// raw bytes to a backup key before starting fresh.
    /// </summary>
    private bool EnsureCampLoaded()
    {
        if (campStateLoaded) return campState is not null;
        if (!Owned || !EnsureLoaded() || PersistenceError || SessionPersistenceError
            || ZNet.instance == null || view == null || !view.IsValid()) return false;
        var zdo = view.GetZDO();
        var world = ZNet.instance.GetWorldUID();
        var npc = zdo.GetString("lc_id", "");
        var commander = body!.Commander;
        if (world == 0L || npc.Length == 0 || commander == 0L) return false;
        campStateLoaded = true;
        var raw = zdo.GetByteArray("lc_camp_v1", null);
        var load = CampStateCodec.Decode(raw, world, npc, commander);
        switch (load.Status)
        {
            case CampLoadStatus.Ok:
                // The copy is the baseline WriteCampState compares against when deciding whether
                // an unforced write can be skipped.
                campState = load.State; campSavedCopy = campState!.Copy(); break;
            case CampLoadStatus.Missing:
                campState = FreshCampState(world, npc, commander); break;
            case CampLoadStatus.Unsupported:
                campState = FreshCampState(world, npc, commander); campPersistError = true;
                CompanionDiagnostics.Record(body, "camp-state", "newer schema kept: " + load.Reason); break;
            default:
                // The backup is written only when none exists, so a later damaged record cannot
                // replace the first one kept.
                try { if (raw is not null && zdo.GetByteArray("lc_camp_backup_v1", null) is null) zdo.Set("lc_camp_backup_v1", raw); }
                catch (Exception) { }
                campState = FreshCampState(world, npc, commander);
                CompanionDiagnostics.Record(body, "camp-state", load.Status + ": " + load.Reason); break;
        }
        RestoreCampJob();
        return campState is not null;
    }

    private CampState FreshCampState(long world, string npc, long commander) => new()
    { World = world, Npc = npc, Commander = commander, StartedTicks = CampTicks(), ProgressTicks = CampTicks() };

    /// <summary>
    /// A job that was active when saved cannot still be running after a load, so it is marked
    /// Paused with reason Reload and written at once. A resumable camp queues the resume prompt. An
    /// open camp session is paused if it is active and the camp can resume; if the camp cannot
    /// resume, the session is cancelled as orphaned.
    /// </summary>
    private void RestoreCampJob()
    {
        var owned = OwnCampSession();
        var camp = campState!;
        if (camp.Active)
        {
            camp.Stage = CampStage.Paused; camp.Pause = CampPause.Reload;
            campPromptPending = true;
            LogCamp("state paused reload at " + camp.AnchorX.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + "," + camp.AnchorZ.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            WriteCampState(true);
        }
        else if (camp.Resumable) campPromptPending = true;
        if (owned is null || owned.IsTerminal) return;
        if (camp.Resumable)
        {
            if (owned.IsActive) { BuildSessionRules.Pause(owned, "reload"); Dirty(); FlushSession(); }
        }
        else { CancelStructure("camp job unknown after a reload"); LogCamp("orphan session cancelled"); }
    }

    /// <summary>
    /// Unforced writes are throttled. Within one second of the last check they report success
    /// without writing. They also skip when the state, ignoring gather seconds and progress ticks,
    /// matches the last saved copy and that save is under 20 seconds old. For example, if only
    /// ProgressTicks changed 5 seconds after a save, nothing is written. Any failed write or
    /// readback sets campPersistError, and every later call then returns false without writing.
    /// </summary>
    private bool WriteCampState(bool force = false)
    {
        var state = campState;
        if (state is null || campPersistError || view == null || !view.IsValid() || !view.IsOwner()) return false;
        if (!force && campSavedCopy is not null)
        {
            if (Time.time - campCheckedAt < 1f) return true;
            campCheckedAt = Time.time;
            var same = state.Copy();
            same.GatherSeconds = campSavedCopy.GatherSeconds; same.ProgressTicks = campSavedCopy.ProgressTicks;
            if (same.SameAs(campSavedCopy) && Time.time - campSavedAt < 20d) return true;
        }
        try
        {
            var payload = CampStateCodec.Encode(state);
            var z = view.GetZDO(); z.Set("lc_camp_v1", payload);
            if (!CampStateCodec.Same(payload, z.GetByteArray("lc_camp_v1", null))) throw new InvalidOperationException("camp state readback failed");
            campSavedCopy = state.Copy(); campSavedAt = Time.time; return true;
        }
        catch (Exception e)
        { campPersistError = true; CompanionDiagnostics.Record(body, "camp-state-failed", e.GetType().Name + ": " + e.Message); return false; }
    }

    /// <summary>
    /// Paused always carries a reason, defaulting to Blocked when none is given; any other stage
    /// clears the reason. The progress time is refreshed and the state is force-written.
    /// </summary>
    private void SetCampStage(CampStage stage, CampPause pause = CampPause.None)
    {
        if (campState is null) return;
        campState.Stage = stage;
        campState.Pause = stage == CampStage.Paused ? (pause == CampPause.None ? CampPause.Blocked : pause) : CampPause.None;
        campState.ProgressTicks = CampTicks();
        WriteCampState(true);
    }

    /// <summary>
    /// Builds a one-line diagnostic; the anchor uses invariant culture with one decimal so the text
    /// does not vary by locale.
    /// </summary>
    internal string CampSnapshot()
    {
        var state = campState;
        if (state is null) return "camp: no state loaded";
        return "camp: stage=" + state.Stage + " pause=" + state.Pause + " wanted=" + CampMemory.Detail(state.Wanted)
            + " anchor=" + state.AnchorX.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            + "," + state.AnchorZ.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            + " place=" + state.PlaceId + " done=" + state.PhasesDone
            + " phase=" + (CampPhaseKind)state.PhaseKind + " gather=" + state.GatherItem + "/" + state.GatherTarget
            + " blocks=" + state.Blocks + " resites=" + state.Resites + " avoid=" + state.Avoid.Count
            + " repairs=" + state.RepairAttempts + " session=" + (OwnCampSession()?.CampaignId ?? "-");
    }

    /// <summary>True after the journal could not be read or saved; execution stays stopped.</summary>
    public bool PersistenceError { get; private set; }

    /// <summary>True when death must keep the machine-visible job marker so recovery is owner-gated.</summary>
    public bool RequiresRetainedDeath
    {
        // A journal error, or an in-memory plan with unresolved operations or pending memory,
        // requires retention. Before the journal is loaded, the stored bytes are decoded directly:
        // no record gives false, while an undecodable record, a missing body or network, or an
        // exception gives true.
        get
        {
            if (PersistenceError || plan?.HasUnresolvedOperations == true || plan?.HasPendingMemory == true) return true;
            if (loaded) return false;
            try
            {
                if (view == null || !view.IsValid()) return false;
                var raw = view.GetZDO().GetByteArray(ZdoKey, null);
                if (raw is null) return false;
                if (body == null || ZNet.instance == null
                    || !BuildingPlanCodec.TryDecode(raw, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""), body.Commander,
                        out var candidate, out _)) return true;
                return candidate!.HasUnresolvedOperations || candidate.HasPendingMemory;
            }
            catch { return true; }
        }
    }
    /// <summary>
    /// Same answer as RequiresRetainedDeath.
    /// </summary>
    public bool HasPendingOperation => RequiresRetainedDeath;
    public bool HasActiveTask => (plan is { IsTerminal: false, Status: not BuildingStatus.Planned }) || StructureActive;
    public bool IsTerminal => plan is null || plan.IsTerminal;
    public bool AwaitingConfirmation => (plan is { IsTerminal: false, Status: BuildingStatus.Planned }) || StructureProposed;
    /// <summary>
    /// The final || binds more loosely than the &amp;&amp; terms. A resumable structure therefore
    /// counts even when the plan checks fail (status Suspended or Blocked, elapsed at most 600, no
    /// lost part, no journal error).
    /// </summary>
    public bool CanResume => plan is { Status: BuildingStatus.Suspended or BuildingStatus.Blocked, Elapsed: <= 600f }
        && !plan.Parts.Any(p => p.Status == BuildingPartStatus.Lost) && !PersistenceError || StructureResumable;
    public string Summary
    {
        // Checks in order: journal error, visible structure, no plan, then the formatted line.
        // Advice is appended only while it was recorded for the plan's current reason.
        get
        {
            if (PersistenceError) return BuildingLiveText.Get("bld.journal.stopped");
            if (StructureVisible) return StructureSummary();
            if (plan is null) return BuildingLiveText.Get("bld.plan.none");
            var complete = plan.StandingCount;
            var templateName = plan.Template == BuildingTemplate.Platform ? BuildingLiveText.Get("bld.title.platform")
                : plan.Template == BuildingTemplate.Chest ? BuildingLiveText.Get("bld.title.chest") : BuildingLiveText.Get("bld.title.fence");
            var materials = MaterialSummary();
            return string.Format("{0} {1}×{2}; {3}/{4}{5}; {6}. {7}", templateName, plan.Width, plan.Length,
                complete, plan.Parts.Count, plan.ExistingCount > 0 ? " " + BuildingLiveText.Format("bld.summary.existing", plan.ExistingCount) : "",
                plan.Status, materials) + (plan.Status == BuildingStatus.Planned ? " " + BuildingLiveText.Get("bld.summary.preview") : "")
                    + (plan.Reason.Length == 0 ? "" : " " + BuildingLiveText.Format("bld.summary.reason", plan.Reason))
                    + (advice.Length > 0 && adviceFor == plan.Reason ? " " + advice : "");
        }
    }
    /// <summary>
    /// Owned requires a valid owned view, a living companion without persistence or survival
    /// failure, no peer connections, and the local player being the commander.
    /// </summary>
    private bool Owned => body != null && view != null && view.IsValid() && view.IsOwner() && !body.IsDead()
        && !body.PersistenceError && !body.Survival.Failed && ZNet.instance != null
        && ZNet.instance.GetPeerConnections() == 0 && Player.m_localPlayer != null
        && Player.m_localPlayer.GetPlayerID() == body.Commander;

    /// <summary>Mark as not yet read; an owner load/reload then performs native reconciliation.</summary>
    public bool Load()
    {
        // Plan, structure and standing-watch state are reset before the ownership check, so even a
        // refused load keeps nothing from the previous plan. A missing journal counts as loaded
        // and succeeds unless the session failed. An undecodable journal sets PersistenceError and
        // puts the reason in the status. An Active plan is annotated as needing physical
        // reconciliation before the batch indices are rebuilt from the session.
        loaded = false; plan = null; recovery = true; reverifyPending = true;
        PersistenceError = false; ResetStandingWatch(); ResetStructure();
        if (!Owned) return false;
        LoadSession();
        var bytes = view!.GetZDO().GetByteArray(ZdoKey, null);
        if (bytes is null) { loaded = true; return !SessionPersistenceError; }
        if (!BuildingPlanCodec.TryDecode(bytes, ZNet.instance!.GetWorldUID(), view.GetZDO().GetString("lc_id", ""), body!.Commander, out plan, out var reason))
        {
            PersistenceError = true;
            body.Status = BuildingLiveText.Format("bld.journal.damaged", reason);
            return false;
        }
        if (plan!.Status == BuildingStatus.Active) plan.Record("owner/reload: physical reconciliation required");
        batchIndices = BuildSessionRules.RestoreBatch(session, plan, 0.05f);
        loaded = true; return true;
    }
    /// <summary>
    /// A failed Load leaves loaded false, so the next call tries again.
    /// </summary>
    private bool EnsureLoaded() => loaded || Load();

    /// <summary>Persist the current journal; on save failure it stays memory-only and execution stops.</summary>
    public bool Flush()
    {
        // The session is saved first, and the plan only if that succeeds. The plan bytes are read
        // back and compared. Loss of ownership in between, or differing bytes, sets
        // PersistenceError and the status, and that blocks later flushes.
        if (!Owned || PersistenceError || !loaded) return false;
        if (!FlushSession()) return false;
        if (plan is null) return true;
        try
        {
            var payload = BuildingPlanCodec.Encode(plan);
            view!.GetZDO().Set(ZdoKey, payload);
            var readback = view.IsValid() && view.IsOwner() ? view.GetZDO().GetByteArray(ZdoKey, null) : null;
            if (readback is null || !EconomyRules.Same(readback, payload))
                throw new InvalidOperationException("Building ZDO readback does not match the saved journal");
            return true;
        }
        catch (Exception error) { PersistenceError = true; body!.Status = BuildingLiveText.Format("bld.journal.save_failed", error.Message); return false; }
    }

    /// <summary>Preview has no material/world-object effect: it records a not-yet-started proposal.
    /// Continue only repeats the same footprint.</summary>
    public bool PreparePreview(Player commander, BuildingTemplate template, int width = 2, int length = 2)
    {
        if (!Owned || !body!.CanInteractLocally() || commander != Player.m_localPlayer
            || !EnsureLoaded() || PersistenceError) return false;
        // Pending memory must be delivered before a new preview is allowed.
        if (!TryDeliverMemory()) { body.Status = BuildingLiveText.Get("bld.memory.pending"); return false; }
        // A terminal preview discarded after save failure can leave an unattempted footprint in the rolled-back
        // journal. It is terminal now, so startup is its single resolver before any later operation decision.
        if (plan?.Status == BuildingStatus.Cancelled && plan.HasUnresolvedOperations) ResolveCancelledWithoutMutation();
        // A plan that cannot be replaced blocks the preview; the message differs when that plan is
        // finished but still has unresolved operations.
        if (plan is not null && !plan.CanReplace)
        { body.Status = plan.IsTerminal && plan.HasUnresolvedOperations
                ? BuildingLiveText.Get("bld.preview.unresolved") : BuildingLiveText.Get("bld.preview.plan_exists"); return false; }
        // Fences are always one row long, whatever length is requested.
        if (template == BuildingTemplate.Fence) length = 1;
        var direction = commander.transform.forward; direction.y = 0f;
        // A non-finite position or a near-vertical view (horizontal length under 0.1, so squared
        // under .01) has no usable ground direction.
        if (!BuildingPlan.FinitePosition(commander.transform.position.x, commander.transform.position.y, commander.transform.position.z)
            || !BuildingPlan.Finite(direction.x) || !BuildingPlan.Finite(direction.z) || direction.sqrMagnitude < .01f)
        { body.Status = BuildingLiveText.Get("bld.preview.no_position"); return false; }
        direction.Normalize();
        // The requested centre lies 6 units ahead of the commander along the flattened facing.
        var center = commander.transform.position + direction * 6f;
        var nativeZdo = view!.GetZDO();
        var owner = nativeZdo.GetOwner();
        long command = nativeZdo.GetLong("lc_last_command", 0L);
        var world = ZNet.instance!.GetWorldUID();
        // The search can call Held at any point. It fails once ownership, the local commander, the
        // ZDO instance, its owner, the last command value or the world id differ from their values
        // at the start.
        bool Held() => Owned && commander == Player.m_localPlayer && view != null && view.IsValid()
            && view.GetZDO() == nativeZdo && nativeZdo.GetOwner() == owner
            && nativeZdo.GetLong("lc_last_command", 0L) == command
            && ZNet.instance != null && ZNet.instance.GetWorldUID() == world;
        var current = plan;
        var lead = "";
        if (BuildingSiteSearch.ShouldContinue(current, template, width, length, center.x, center.z))
        {
            // Pin the SAME ground — without this, moving on after "continue" re-anchors on wherever
            // the commander now stands, and the footprint across the site is a different one.
            var origin = new Vector3(current!.OriginX, current.OriginY, current.OriginZ);
            var continued = BuildPreview(template, width, length, origin, current.Yaw, 1, Held, current, BuildingLiveText.Get("bld.preview.continue_same") + " ");
            // The continue attempt tries one site at the old origin and yaw. Admitted ends here, a
            // rejection or lost authority stops, and only Refused falls through to a fresh search
            // with a note.
            if (continued == PreviewOutcome.Admitted) return !PersistenceError;
            if (continued != PreviewOutcome.Refused) return false;
            // plan is restored because the refused attempt left its own new plan in place.
            plan = current; lead = BuildingLiveText.Get("bld.preview.continue_moved") + " ";
        }
        var outcome = BuildPreview(template, width, length, center, commander.transform.eulerAngles.y,
            BuildingSiteSearch.AttemptLimit, Held, current, lead);
        if (outcome == PreviewOutcome.Admitted) return !PersistenceError;
        // After a refused search, the new plan keeps the requested geometry and its reason; it is
        // recorded, flushed and shown, yet the call still returns false.
        if (outcome == PreviewOutcome.Refused)
        {
            plan!.Record("preview site search refused; original requested location retained");
            Flush(); body.Status = Summary;
        }
        return false;
    }

    /// <summary>
    /// Creates a fresh plan at the requested point, then requires each part's prefab to cost
    /// exactly one resource and stores that resource's name and amount. Part offsets from the
    /// requested point are kept so FindSite can shift the whole footprint and RestoreGeometry can
    /// put it back. FindSite returns -2 when authority is lost and a non-negative index for the
    /// chosen site, with 0 meaning the requested spot; any other value means no site fits.
    /// </summary>
    private PreviewOutcome BuildPreview(BuildingTemplate template, int width, int length, Vector3 requested, float yaw,
        int attempts, Func<bool> held, BuildingPlan? previous, string lead)
    {
        // An invalid size or position brings back the previous plan and shows the argument
        // message.
        try { plan = BuildingPlan.Create(template, width, length, requested.x, requested.y, requested.z, yaw, ZNet.instance!.GetWorldUID(), body!.Commander, view!.GetZDO().GetString("lc_id", "")); }
        catch (ArgumentException error) { plan = previous; body!.Status = error.Message; return PreviewOutcome.Rejected; }
        var relative = plan.Parts.Select(p => Position(p) - requested).ToArray();
        foreach (var part in plan.Parts)
        {
            try
            {
                // A missing prefab or a cost with other than one entry rejects the preview. Unlike
                // a bad size, the new plan is kept and flushed with the reason.
                var cost = PieceCosts(Prefab(part) ?? throw new InvalidOperationException(BuildingLiveText.Get("bld.error.no_prefab")));
                if (cost.Count != 1) throw new InvalidOperationException(BuildingLiveText.Get("bld.error.wood_cost"));
                var item = cost.First(); part.ResourceName = item.Key; part.WoodAmount = item.Value;
            }
            catch (InvalidOperationException error) { plan.Reason = Limit(error.Message); Flush(); body!.Status = Summary; return PreviewOutcome.Rejected; }
        }
        var history = new BuildingSiteTally();
        var match = FindSite(requested, relative, attempts, held, history, out var moved);
        if (match == -2)
        { plan = previous; body!.Status = BuildingLiveText.Get("bld.preview.authority_lost"); return PreviewOutcome.AuthorityLost; }
        if (match >= 0)
        {
            // Index 0 means nothing moved, so there is no description; a later index is described
            // by its distance and offset.
            var description = match == 0 ? "" : BuildingSiteSearch.DescribeMoved(BuildingSiteSearch.Distance(match), moved.x, moved.z, history, afterCommit: false);
            plan.Reason = Limit(lead + description + StandingNote());
            // Only parts still Planned are checked. The advice is tied to the final reason text,
            // so Summary shows it only while that reason stands.
            var prerequisites = BuildingPrerequisiteProbe.Check(body!, plan.Parts.Where(p => p.Status == BuildingPartStatus.Planned).ToList());
            if (!prerequisites.Ready)
            { plan.Reason = Limit(prerequisites.Short + " " + plan.Reason); advice = prerequisites.Detail; adviceFor = plan.Reason; }
            // The site number is one-based; the third site tried reads as 3 out of the attempt
            // limit.
            plan.Record("preview inspected; site " + (match + 1) + "/" + BuildingSiteSearch.AttemptLimit + "; no materials spent");
            Flush(); body!.Status = Summary; return PreviewOutcome.Admitted;
        }
        // The refused plan is put back on the requested point so the recorded geometry matches
        // what was asked for.
        RestoreGeometry(requested, relative);
        plan.Reason = Limit(lead + BuildingSiteSearch.DescribeFailure(history));
        return PreviewOutcome.Refused;
    }
}
