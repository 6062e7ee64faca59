/*
 * Runs the companion's camp job. An order or a resume passes CampRefusal's gates. BeginCampJob
 * then resets the per-job fields and the camp state and asks PlanCamp for one planning beat.
 * PlanCamp builds a request, lets Core.CampPlanner decide, and acts on the outcome: walk to a
 * standing camp, start gathering missing materials, open a build session for the next phase, or
 * hand a station off. The fields campActive, campState, campGather, campHandoff and session carry
 * the job between beats. EndCampJob, CancelCamp and CampPackUp tear it down by clearing campActive
 * and dropping sub-jobs before they set a stage.
 */
using System.Linq;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>The CampPlanner job: choose and build a camp.
/// Own section of the companion's class; shares its private state.</summary>
public sealed partial class CompanionBuilding
{
    /// <summary>
    /// Builds the status line from two parts: a head for the running job or a resumable paused
    /// camp, and the known camps within 600 units. Any exception yields the no-camp text, so a
    /// status query never throws.
    /// </summary>
    internal string CampStatusText()
    {
        try
        {
            EnsureCampLoaded();
            // Camp memory is searched on the horizontal plane, using only the companion's x and z.
            var near = Core.CampMemory.Near(CampBook(), transform.position.x,
                transform.position.z, 600f);
            // The anchor is rounded to whole numbers with the invariant culture. For example, x
            // 123.6 and z -40.2 give "124, -40" in every locale.
            var head = campActive
                ? CampText("camp.status.building",
                    campAnchor.x.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                        + ", " + campAnchor.z.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                    campText.Length > 0 ? campText : "...")
                : "";
            var camp = campState;
            // The resume prompt replaces the head only while no job runs, so a running job's line
            // is never hidden by it.
            if (!campActive && camp != null && camp.Resumable)
                head = CampText("camp.resume.prompt",
                    Site(camp.AnchorX, camp.AnchorZ), CampPartsText(camp.Wanted));
            // With no camps nearby, or only gone ones, the head alone is returned. When the head
            // is empty too, the none text is returned.
            if (near.Count == 0 || near.All(c => c.Condition
                == Core.Places.ObservedPlaceCondition.Gone))
                return head.Length > 0 ? head : CampText("camp.status.none");
            // When no options are held, a default CampOptions supplies the wanted parts for the
            // comparison with nearby camps.
            return CampText("camp.status.line",
                Core.CampTexts.StatusArgs(near, transform.position.x,
                    transform.position.z, (campOptions
                        ?? new Core.CampOptions()).Wanted, head, CampEnglish));
        }
        catch (System.Exception) { return CampText("camp.status.none"); }
    }

    /// <summary>Drops sub-jobs and any banking the companion still holds;
    /// the session plan is never touched here.</summary>
    private void DropCampWork()
    {
        // Each sub-job is cancelled before its field is nulled so it can stop its own work. The
        // shopping list has nothing to cancel and is simply dropped.
        if (campGather != null) { campGather.Cancel("camp job ended"); campGather = null; }
        campShopping = null;
        if (campHandoff != null)
        {
            campHandoff.Cancel("camp job ended");
            campHandoff = null;
        }
        // The finished flag is reset so the next handoff does not read an old result.
        campHandoffFinished = false;
    }

    /// <summary>Ends the camp job with a stage; `running` and the sub-jobs are
    /// always dropped first.</summary>
    private void EndCampJob(Core.CampStage stage,
        Core.CampPause pause = Core.CampPause.None)
    {
        // campActive is cleared and sub-jobs are dropped before SetCampStage, so the new stage
        // lands on a job that is no longer running.
        campActive = false;
        DropCampWork();
        campSettling = false;
        campNoGather = false;
        SetCampStage(stage, pause);
        // The pause is appended only when there is one, giving lines such as "state Paused
        // Blocked" or "state Done".
        LogCamp("state " + stage + (pause != Core.CampPause.None ? " " + pause : ""));
    }

    /// <summary>Called when the player dismisses or retires the companion:
    /// silently drop a camp job in progress. A job that was running is kept
    /// as paused, so the camp is resumable when the companion comes back.</summary>
    internal void CancelCamp(string reason)
    {
        // Running is judged before campActive is cleared. The camp state's Active flag also
        // counts, so a job the state marks active is kept even when campActive is false.
        var wasRunning = campActive || (campState != null && campState.Active);
        campActive = false;
        campText = "";
        campSettling = false;
        campNoGather = false;
        DropCampWork();
        // Cancelling the camp session is best effort: a failure here must not stop the dismissal,
        // so exceptions are swallowed.
        try
        {
            var cancelable = OwnCampSession();
            if (cancelable != null && !cancelable.IsTerminal)
                CancelStructure(reason);
        }
        catch (System.Exception)
        {
        }

        // Pausing with Busy is what makes the camp resumable later. A camp that was not running
        // keeps its current stage.
        if (wasRunning && campState != null)
            SetCampStage(Core.CampStage.Paused, Core.CampPause.Busy);
    }

    /// <summary>Refusal shared by every camp order, fresh or resumed: gates,
    /// support material, and the order's own record staying readable. An
    /// unreadable record must not be cleared and re-admitted as fresh work.</summary>
    private Core.DialogueExecutionResult CampRefusal(Core.CampOptions options)
    {
        // Checks run from settings to records: feature off, metal stations wanted while disabled,
        // then ownership and the build and session records, then the camp record. Null options
        // skip the metal check; ResumeCamp repeats it on the stored options.
        if (!CampSettings.Enabled)
            return Core.DialogueExecutionResult.Rejected(CampText("camp.disabled"));
        if (options != null && (options.Forge || options.Smelter)
            && !CampSettings.MetalStations)
            return Core.DialogueExecutionResult.Rejected(CampText("camp.metal_off"));
        // Companion-wide failures reuse Summary as the refusal text rather than a camp message.
        if (!Owned || !EnsureLoaded() || PersistenceError
            || SessionPersistenceError)
            return Core.DialogueExecutionResult.Rejected(Summary);
        if (!EnsureCampLoaded() || campPersistError)
            return Core.DialogueExecutionResult.Rejected(CampText("camp.persist"));
        // Accepted with empty text means "no refusal"; callers only test Success.
        return Core.DialogueExecutionResult.Accepted("");
    }

    /// <summary>Entry point for the commander's camp order. Accepts and starts
    /// the job, or refuses with a reason. An order while a camp job is running
    /// is refused; an unfinished camp session is replaced only when the camp
    /// is resumable, and refused otherwise.
    /// maintenance: an upkeep pass over a camp that already stands.
    /// noGather: a camp that must not fetch missing materials.</summary>
    internal Core.DialogueExecutionResult OrderCamp(Core.CampOptions options,
        UnityEngine.Vector3 anchor, bool maintenance = false, bool noGather = false)
    {
        // The shared gates come first, so a disabled feature or broken record is reported before
        // any busy state.
        var refusal = CampRefusal(options);
        if (!refusal.Success)
            return refusal;
        if (campActive)
            return Core.DialogueExecutionResult.Rejected(CampText("camp.busy"));
        // The companion's own camp session is checked apart from the general session below. This
        // lets an unfinished camp be replaced when it is resumable.
        var ownSession = OwnCampSession();
        if (ownSession != null && !ownSession.IsTerminal)
        {
            // An unfinished camp order pauses on purpose (dispatch, death) and
            // stays resumable; ordering a new camp supersedes it, not the other
            // way round.
            if (campState != null && campState.Resumable)
                CancelStructure("a new camp order replaces the unfinished one");
            else
                return Core.DialogueExecutionResult.Rejected(CampText("camp.busy"));
        }
        // Any running search, non-terminal session, or plan that cannot be replaced blocks the
        // order.
        if (search != null || (session != null && !session.IsTerminal)
            || (plan != null && !plan.CanReplace))
            return Core.DialogueExecutionResult.Rejected(CampText("camp.busy"));
        // noGather is set before BeginCampJob because PlanCamp reads it. If the job did not start,
        // it is cleared so it does not carry over to a later order.
        campNoGather = noGather;
        var accepted = BeginCampJob(options, anchor, maintenance, null, false);
        if (!campActive)
            campNoGather = false;
        return accepted;
    }

    /// <summary>Resumes the owner's unfinished camp after a dispatch pause. What
    /// the session finished is kept; the planner decides what is left now.</summary>
    internal Core.DialogueExecutionResult ResumeCamp()
    {
        // Null options skip the metal check in CampRefusal. The check is repeated below on the
        // options stored with the camp.
        var refusal = CampRefusal(null);
        if (!refusal.Success)
            return refusal;
        if (campActive)
            return Core.DialogueExecutionResult.Rejected(CampText("camp.busy"));
        var camp = campState;
        if (!camp.Resumable)
            return Core.DialogueExecutionResult.Rejected(CampText("camp.resume.none"));
        var options = camp.Options();
        if ((options.Forge || options.Smelter) && !CampSettings.MetalStations)
            return Core.DialogueExecutionResult.Rejected(CampText("camp.metal_off"));
        // The stored anchor keeps its height, which the walk and session frame need.
        var anchor = new UnityEngine.Vector3(camp.AnchorX, camp.AnchorY, camp.AnchorZ);
        var ownSession = OwnCampSession();
        // A paused or blocked session resumes where it stopped; when it cannot,
        // it is cancelled and the camp is planned again.
        bool continuing = false;
        // Only a Paused or Blocked session is offered a resume. Any other phase falls through to a
        // fresh plan.
        if (ownSession != null && (ownSession.Phase
            == Core.BuildSessionPhase.Paused
            || ownSession.Phase == Core.BuildSessionPhase.Blocked))
            {
                // ResumeStructure decides whether the old session continues. On false the session
                // is cancelled and the planner starts over, keeping the recorded PhasesDone.
                continuing = ResumeStructure(false);
                if (!continuing) CancelStructure("camp resumed: planned again");
            }

        // The resume prompt is cleared before speaking so it is not offered again.
        campPromptPending = false;
        SayCamp(CampText("camp.resume.go", Site(anchor.x, anchor.z)));
        // sessionRunning is true only when the resumed session is active right now, re-read after
        // ResumeStructure. In that case BeginCampJob skips planning and goes straight to Building.
        return BeginCampJob(options, anchor, camp.Maintenance, camp,
            continuing && OwnCampSession() != null
            && OwnCampSession().IsActive);
    }

    private Core.DialogueExecutionResult BeginCampJob(Core.CampOptions options,
        UnityEngine.Vector3 anchor, bool maintenance,
        Core.CampState resume, bool sessionRunning)
    {
        campOptions = options.Clone();
        campAnchor = anchor;
        campPlanAt = 0f;
        // Leftover sub-jobs from an earlier job are dropped before this job sets up its own.
        DropCampWork();
        // The last command id is read from the companion's ZDO at start, with 0 when unset.
        campSeenCommand = view.GetZDO().GetLong("lc_last_command", 0L);
        // A resume keeps the phases done and the place it worked at; a fresh order starts both at
        // zero.
        campDone = resume != null ? resume.PhasesDone : 0;
        campPlaceId = resume != null ? resume.PlaceId : 0;
        var camp = campState;
        long now = CampTicks();
        // Only a fresh order rewrites the camp state from the order. A resume keeps the record,
        // including its start time and its block and resite counts.
        if (resume == null)
        {
            camp.Maintenance = maintenance;
            camp.Wanted = options.Wanted;
            camp.AllowWalls = options.AllowWalls;
            camp.AnchorX = anchor.x;
            camp.AnchorY = anchor.y;
            camp.AnchorZ = anchor.z;
            camp.PlaceId = 0;
            camp.PhasesDone = 0;
            camp.PhaseKind = 0;
            camp.GatherItem = "";
            camp.GatherTarget = 0;
            camp.GatherPortions = 0;
            camp.GatherSeconds = 0;
            camp.StartedTicks = now;
            camp.Blocks = 0;
            camp.Resites = 0;
        }

        // Timers and counters are reset for fresh and resumed jobs alike. The -1 values mean
        // nothing has been observed yet.
        campDrivenAt = UnityEngine.Time.time;
        campIdleToldAt = float.NegativeInfinity;
        campIdleWhy = "";
        campSinceProgress = campAwaySeconds = campThreatSeconds =
            campDangerSeconds = campWalkSeconds = 0;
        campWasAway = false;
        campHandoffCount = 0;
        campLastDone = -1;
        campLastHeld = -1;
        campLastItem = "";
        // Every job starts as Planning with no pause and progress stamped now.
        camp.Stage = Core.CampStage.Planning;
        camp.Pause = Core.CampPause.None;
        camp.ProgressTicks = now;
        if (sessionRunning)
        {
            camp.Stage = Core.CampStage.Building;
            campActive = true;
            WriteCampState(true);
            // Both count slots hold campDone + 1, since nothing is planned on this path. For
            // example, two phases done gives "3" of "3".
            string begun = CampText("camp.working", CampSite(),
                CampText(Core.CampTexts.PhaseKey(PhaseOf(OwnCampSession().CampaignId))),
                campDone + 1, campDone + 1);
            SayCamp(begun);
            return Core.DialogueExecutionResult.Accepted(begun);
        }
        // One planning beat decides the outcome and supplies both the reply and the announcement
        // text.
        var step = PlanCamp(out string text, out var planned);
        if (step == CampStep.Refused)
        {
            // A refused resume ends as Paused with Blocked, so the camp stays resumable. A refused
            // fresh order goes back to Idle.
            EndCampJob(resume != null ? Core.CampStage.Paused : Core.CampStage.Idle,
                resume != null ? Core.CampPause.Blocked : Core.CampPause.None);
            return Core.DialogueExecutionResult.Rejected(text);
        }

        if (step == CampStep.Done)
        {
            // Nothing to build: settle in first when the camp asks for it,
            // otherwise the job is done.
            if (BeginSettle(campLast))
            {
                // Settling keeps the job active and saved. The text is returned but not spoken
                // here, unlike the working case below.
                campActive = true;
                WriteCampState(true);
                return Core.DialogueExecutionResult.Accepted(text);
            }

            // Nothing to build and no settling wanted: the job ends as Done.
            EndCampJob(Core.CampStage.Done);
            return Core.DialogueExecutionResult.Accepted(text);
        }

        // Working: the job stays active, announces the plan text, and saves the state.
        campActive = true;
        SayCamp(text);
        WriteCampState(true);
        return Core.DialogueExecutionResult.Accepted(text);
    }

    /// <summary>Pack up: the camp the running job works at, else the first
    /// standing camp nearby, is packed up in the camp memory; the job and any
    /// unfinished camp session are stopped. No tells: the commander wrote
    /// "pack up".</summary>
    internal Core.DialogueExecutionResult CampPackUp()
    {
        // Pack up does not check the camp feature setting, so a camp can be packed even while
        // camps are disabled.
        if (!Owned || !EnsureLoaded() || PersistenceError
            || SessionPersistenceError || !EnsureCampLoaded())
            return Core.DialogueExecutionResult.Rejected(Summary);
        var camp = campState;
        var book = CampBook();
        // Pack up looks within 150 units, closer than the 600-unit status query, and skips gone
        // camps.
        var near = Core.CampMemory.Near(book, transform.position.x,
            transform.position.z, 150f)
            .Where(c => c.Condition != Core.Places.ObservedPlaceCondition.Gone)
            .ToList();
        // A job counts as running when it is active in memory, active in the camp state, or still
        // resumable.
        bool running = campActive || camp.Active || camp.Resumable;
        // With no camp nearby and no job, the reply says so and nothing else changes.
        if (near.Count == 0 && !running)
        {
            campText = "";
            return Core.DialogueExecutionResult.Accepted(CampText("camp.packup.none"));
        }

        // The camp a running job works at, else the first standing one nearby.
        Core.CampRecord camL = null;
        // The job's own place is preferred, but only when it is among the nearby camps. Otherwise
        // the first nearby standing camp is taken.
        if (running && camp.PlaceId > 0)
            camL = near.FirstOrDefault(c => c.PlaceId == camp.PlaceId);
        if (camL == null && near.Count > 0)
            camL = near[0];
        // Without a camp record, the reply names the stored anchor instead.
        string camSite = camL != null ? Site(camL.X, camL.Z)
            : Site(camp.AnchorX, camp.AnchorZ);
        // Same teardown order as CancelCamp: deactivate, drop sub-jobs, then cancel any unfinished
        // camp session, swallowing failures.
        campActive = false;
        DropCampWork();
        try
        {
            var packing = OwnCampSession();
            if (packing != null && !packing.IsTerminal)
                CancelStructure("camp packed up");
        }
        catch (System.Exception)
        {
        }

        // The camp memory marks the chosen place packed up at the current camp ticks.
        if (camL != null && book != null)
            Core.CampMemory.PackUp(book, camL.PlaceId, CampTicks());
        // PlaceId is cleared before EndCampJob sets Idle, so the camp state no longer points at
        // the packed camp.
        camp.PlaceId = 0;
        EndCampJob(Core.CampStage.Idle);
        campText = "";
        LogCamp("pack " + camSite);
        // The reply lists the packed camp's parts. With no camp found, the empty variant names
        // only the site.
        return camL != null
            ? Core.DialogueExecutionResult.Accepted(CampText("camp.packup", camSite,
                CampPartsText(camL.Parts)))
            : Core.DialogueExecutionResult.Accepted(CampText("camp.packup.empty",
                camSite));
    }

    /// <summary>One planning beat: render a plan, gather what it needs or
    /// build the next phase towards it.</summary>
    private CampStep PlanCamp(out string text, out Core.CampPlan planned)
    {
        planned = null;
        text = "";
        var archCatalog = NativeArchCatalog.Current();
        // An absent or empty piece catalog refuses the job before anything else is read.
        if (archCatalog == null || archCatalog.All.Count == 0)
        {
            text = CampText("camp.no_pieces", "?");
            return CampStep.Refused;
        }

        // The build right is read once per beat and kept in campRight for a later station handoff.
        bool canBuild = CampaignRightsAccess.Read(body)
            .HasFlag(Core.CampaignRights.Build);
        campRight = canBuild;
        // StaleCamp is zeroed before Request, so a value left by an earlier call is not taken for
        // this one's.
        CampNative.StaleCamp = 0;
        var campRequest = CampNative.Request(body, archCatalog, campOptions
            ?? new Core.CampOptions(), campAnchor, CampBook(), canBuild, true,
            campState?.Avoid, out string refusal);
        // A null request refuses the job, and refusal carries the reason for the reply.
        if (campRequest == null)
        {
            text = CampText("camp.unsupported", refusal);
            return CampStep.Refused;
        }

        // A stale camp reported by the request is forgotten in camp memory before planning.
        if (CampNative.StaleCamp > 0)
            { var campBook = CampBook(); if (campBook != null)
                Core.CampMemory.Forget(campBook, CampNative.StaleCamp, CampTicks()); }
        // The pure brain decides everything below; this executes its verdict.
        var camp = Core.CampPlanner.Plan(campRequest);
        // The plan is returned through planned and kept in campLast, where BeginCampJob's settling
        // reads it.
        planned = camp;
        campLast = camp;
        try
        {
            // Phases that are not Needed are marked with "*". Costs print as key followed directly
            // by amount.
            UnityEngine.Debug.Log("LC_CAMP plan " + camp.Outcome
                + " " + camp.Detail + " phases="
                + string.Join(",", camp.Phases.Select(p => p.Kind
                    + (p.Needed ? "" : "*")))
                + " cost=" + string.Join(",", camp.Cost.Select(
                    c => c.Key + c.Value))
                + " tried=" + camp.CandidatesTried + " forge="
                + camp.ForgeRoofing);
        }
        catch
        {
            // Diagnostics only.
        }

        // Local adapter passed to CampTexts.ArgsOf for naming items.
        string itemName(string id) => ItemName(id);
        // The plan is remembered on every beat, including dry runs, before any action.
        RememberCamp(camp, campRequest);
        // A look-only beat returns Working only for a Ready plan and starts nothing.
        if (campLookOnly)
        {
            // Dry run: the verdict is known already.
            return camp.Outcome != Core.CampOutcome.Ready
                    ? CampStep.Done : CampStep.Working;
        }

        if (camp.Outcome == Core.CampOutcome.Reuse
            || camp.Outcome == Core.CampOutcome.Complete)
        {
            // A standing camp further off is walked to first, once per job.
            var returnOf = camp.Reused != null
                ? new UnityEngine.Vector3(camp.Reused.X, camp.Reused.Y,
                    camp.Reused.Z)
                : camp.Site != null
                    ? new UnityEngine.Vector3(camp.Site.X, camp.Site.Y,
                        camp.Site.Z)
                    : transform.position;
            var book = CampBook();
            int placeId = camp.Reused != null
                ? camp.Reused.PlaceId : campPlaceId;
            // Except during maintenance, the wanted parts are written to the place's record. That
            // place is the reused one, or the place this job already works on.
            if (book != null && placeId > 0 && campState != null
                && !campState.Maintenance)
                Core.CampMemory.SetWanted(book, placeId,
                    (campOptions ?? new Core.CampOptions()).Wanted, CampTicks());
            // If the companion is more than 8.5 units away, not already walking, and has spent
            // under 120 walk seconds, it walks to the camp first. At 20 units in Planning it
            // switches to WalkToCamp; at 5 units it reports at once.
            if (Flat(transform.position, returnOf) > 8.5f
                && campState != null
                && campState.Stage != Core.CampStage.WalkToCamp
                && campWalkSeconds < 120)
            {
                campBench = returnOf;
                campWalkSeconds = 0;
                SetCampStage(Core.CampStage.WalkToCamp, Core.CampPause.None);
                text = CampText("camp.walk", Site(returnOf.x, returnOf.z));
                return CampStep.Working;
            }

            // Reuse reports reuse. Otherwise a job that built phases reports done, and one that
            // built none reports the camp as already complete.
            text = CampText(camp.Outcome == Core.CampOutcome.Reuse ? "camp.reuse"
                : campDone > 0 ? "camp.done" : "camp.complete",
                Core.CampTexts.ArgsOf(camp, itemName, 35f, CampEnglish));
            return CampStep.Done;
        }

        // Only plans that need carrying are checked against the pack weight.
        bool watchPack = camp.Outcome == Core.CampOutcome.Ready
            || camp.Outcome == Core.CampOutcome.NeedMaterials;
        if (watchPack && SafeEncumbered(out var packKg, out var limitKg))
        {
            text = CampText("camp.overloaded", Kg(packKg), Kg(limitKg));
            return CampStep.Refused;
        }

        // PackFull comes from the planner: the pack cannot take even the first stage, so gathering
        // cannot help.
        if (camp.Outcome == Core.CampOutcome.NeedMaterials && camp.PackFull)
        {
            text = CampText("camp.pack_full",
                camp.Site != null ? camp.Site.Describe() : "?",
                Kg(camp.PackKg), Kg(camp.LimitKg), Kg(camp.FirstStageKg));
            return CampStep.Refused;
        }

        if (camp.Outcome == Core.CampOutcome.NeedMaterials)
        {
            // Split sorts the goals by whether the runner can gather each item. Decide then picks
            // asking, gathering or neither.
            var shopping = Core.CampGather.Split(camp.GatherGoals,
                id => CampGatherRunner.CanGather(body, id));
            var decision = Core.CampGather.Decide(shopping);
            if (decision == Core.CampGatherDecision.Ask)
            {
                text = CampText("camp.gather.ask", ListOf(shopping.Unobtainable));
                return CampStep.Refused;
            }

            // Gathering starts only in these four modes.
            bool tamed = body.Mode == CompanionMode.Follow
                || body.Mode == CompanionMode.Stay
                || body.Mode == CompanionMode.Guard
                || body.Mode == CompanionMode.Forage;
            // Refusals are checked in order: gathering disabled, then the order forbidding it,
            // then not Gather or not in a gather mode. The last two report the planner's own
            // outcome text.
            if (decision == Core.CampGatherDecision.Gather
                && !CampSettings.GatherMaterials)
            {
                text = CampText("camp.gather.off", ListOf(camp.Missing));
                return CampStep.Refused;
            }

            if (decision == Core.CampGatherDecision.Gather && campNoGather)
            {
                text = CampText(Core.CampTexts.KeyOf(camp.Outcome),
                    Core.CampTexts.ArgsOf(camp, itemName, 35f, CampEnglish));
                return CampStep.Refused;
            }

            if (decision != Core.CampGatherDecision.Gather || !tamed)
            {
                text = CampText(Core.CampTexts.KeyOf(camp.Outcome),
                    Core.CampTexts.ArgsOf(camp, itemName, 35f, CampEnglish));
                return CampStep.Refused;
            }

            // Gathering heads for the plan's site. The staged note is added only before the first
            // phase.
            BeginCampGather(shopping, camp);
            text = CampText("camp.gather.start", camp.Site.Describe(),
                ListOf(camp.Missing));
            if (campDone == 0 && camp.Staged)
                text += " " + CampText("camp.staged", Kg(camp.BillKg), Kg(camp.LimitKg));
            return CampStep.Working;
        }

        if (camp.Outcome != Core.CampOutcome.Ready)
        {
            text = CampText(Core.CampTexts.KeyOf(camp.Outcome),
                Core.CampTexts.ArgsOf(camp, itemName, 35f, CampEnglish));
            return CampStep.Refused;
        }

        var phase = camp.NextPhase;
        if (phase.Handoff)
        {
            // A second handoff in one job ends it as done instead of repeating the handoff.
            if (campHandoffCount > 0)
            {
                // A handoff already ran in this job. Hand the camp back instead
                // of looping the same handoff.
                text = CampText("camp.done", camp.Site.Describe(), CampPartsText(camp.Planned));
                return CampStep.Done;
            }
            // The count is raised before starting, so even a failed start counts as this job's
            // handoff.
            campHandoffCount++;
            return StartCampHandoff(phase, camp, out text);
        }
        // StartCampSession runs the site gates, then creates, saves and approves the session. Its
        // error becomes the blocked text.
        if (!StartCampSession(phase, camp, out string error))
        {
            text = CampText("camp.blocked", camp.Site.Describe(), error);
            return CampStep.Refused;
        }

        // The anchor moves to the site the planner chose, in memory and in the camp state.
        if (camp.Site != null)
        {
            campAnchor = new UnityEngine.Vector3(camp.Site.X, camp.Site.Y,
                camp.Site.Z);
            if (campState != null)
            {
                campState.AnchorX = campAnchor.x;
                campState.AnchorY = campAnchor.y;
                campState.AnchorZ = campAnchor.z;
            }
        }

        // The phase kind is stored and the gather fields are cleared as the job switches to
        // Building.
        if (campState != null)
        {
            campState.PhaseKind = (byte)phase.Kind;
            campState.GatherItem = "";
            campState.GatherTarget = 0;
            SetCampStage(Core.CampStage.Building, Core.CampPause.None);
        }

        // On the first phase, maintenance lists the planned parts not yet standing, or all planned
        // parts when every one stands. For example, planned 0111 with standing 0011 gives 0100.
        // Later phases read "step done+1 of needed+done": two done with three needed gives 3 of 5.
        if (campDone == 0)
            text = campState != null && campState.Maintenance
                ? CampText("camp.keep.repair", camp.Site.Describe(),
                    CampPartsText((camp.Planned & ~camp.Standing) == 0
                        ? camp.Planned : camp.Planned & ~camp.Standing))
                : CampText("camp.start", Core.CampTexts.ArgsOf(camp, itemName,
                    35f, CampEnglish));
        else
            text = CampText("camp.working", camp.Site.Describe(),
                CampText(Core.CampTexts.PhaseKey(phase.Kind)), campDone + 1,
                camp.Phases.Count(p => p.Needed) + campDone);
        // The fire-roof and staged notes are added only on the first phase.
        if (campDone == 0 && camp.FireRoofWhy.Length > 0)
            text += " " + CampText("camp.fire_open", camp.FireRoofWhy);
        if (campDone == 0 && camp.Staged)
            text += " " + CampText("camp.staged", Kg(camp.BillKg), Kg(camp.LimitKg));
        return CampStep.Working;
    }

    private static string Kg(float kg)
    {
        // NaN or infinite weights print as 0. Other values round to whole numbers with the
        // invariant culture, so 47.8 gives "48".
        if (float.IsNaN(kg) || float.IsInfinity(kg)) kg = 0;
        return kg.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private bool SafeEncumbered(out float packKg, out float limitKg)
    {
        packKg = 0f;
        limitKg = 0f;
        try
        {
            // Both weights are read before the encumbered test so the refusal can quote them. If
            // reading throws, both stay 0.
            packKg = body.GetInventory().GetTotalWeight();
            limitKg = body.MaxCarryWeight();
            return body.IsEncumbered();
        }
        catch (System.Exception)
        {
            // The inventory could not be read: no early refusal.
            return false;
        }
    }

    /// <summary>Starts walking to the shopping list's source and collecting.</summary>
    private void BeginCampGather(Core.CampShopping shopping, Core.CampPlan camp)
    {
        // The runner targets the plan's site. The first shopping item is the one recorded in the
        // camp state, so at least one item is expected.
        campShopping = shopping;
        campGather = new CampGatherRunner(body, shopping,
            new UnityEngine.Vector3(camp.Site.X, camp.Site.Y, camp.Site.Z), nm => ItemName(nm),
            0f, false);
        // -1 marks the held count as unseen for the new gather run.
        campLastHeld = -1;
        campLastItem = "";
        if (campState != null)
        {
            campState.GatherItem = shopping.Items[0].Item;
            campState.GatherTarget = shopping.Items[0].Target;
            campState.GatherPortions = 0;
            campState.AnchorX = camp.Site.X;
            campState.AnchorY = camp.Site.Y;
            campState.AnchorZ = camp.Site.Z;
            SetCampStage(Core.CampStage.Gathering, Core.CampPause.None);
        }

        campAnchor = new UnityEngine.Vector3(camp.Site.X, camp.Site.Y, camp.Site.Z);
        // Each item is logged as item:held/target, for example "Wood:3/10".
        LogCamp("gather " + string.Join(",", shopping.Items.Select(
            i => i.Item + ":" + i.Held + "/" + i.Target)));
    }

    /// <summary>Session for one pre-planned phase, with the camp prefix in its
    /// id: the frame is the camp's, kept across retries.</summary>
    private bool StartCampSession(Core.CampPhase phase,
        Core.CampPlan camp, out string error)
    {
        // Returns false with a reason in error, or true with session created, saved and approved.
        error = "";
        try
        {
            // Site gates first: the shelter rule, then the strict camp rule.
            string gate = FieldShelterNative.SiteRefusal(phase.Frame);
            // The strict camp rule is checked only when the shelter rule passes. It uses the
            // frame's origin and the commander.
            if (gate.Length == 0) gate = CampNative.StrictRefusal(new UnityEngine.Vector3(
                phase.Frame.OriginX, phase.Frame.OriginY,
                phase.Frame.OriginZ), body.Commander);
            if (gate.Length > 0)
                { error = gate; return false; }
            // The new session is tagged with CampSessionPrefix plus the phase kind, and is created
            // in the camp's own frame.
            session = Core.BuildSessionRules.Create(phase.Blueprint,
                phase.Frame, ZNet.instance.GetWorldUID(), body.Commander,
                view.GetZDO().GetString("lc_id", ""),
                System.DateTime.UtcNow.Ticks, true,
                CampSessionPrefix + phase.Kind);
            // The block state and completion notice are reset for the new session.
            structureBlock = Core.BuildStructureBlock.None;
            completionTold = false;
            Dirty();
            // The session is saved before approval. A failed save reports the body's status as the
            // error.
            if (!FlushSession())
            {
                error = body.Status;
                return false;
            }

            // A rejected approval clears the session. An approved one is saved again without
            // checking the result.
            if (!Core.BuildSessionRules.Approve(session,
                System.DateTime.UtcNow.Ticks, out error))
            {
                session = null;
                return false;
            }
            Dirty();
            FlushSession();
            return true;
        }
        catch (System.ArgumentException exc)
        {
            // An ArgumentException clears the session and its message becomes the error. Other
            // exceptions are not caught here.
            session = null;
            error = exc.Message;
            return false;
        }
    }

    /// <summary>A station the companion cannot assemble itself: hand it off to
    /// a station handoff. An open campaign on the companion refuses it.</summary>
    private CampStep StartCampHandoff(Core.CampPhase phase, Core.CampPlan camp,
        out string text)
    {
        text = "";
        var companion = GetComponent<CompanionCampaign>();
        // An open campaign on the same object refuses the handoff.
        if (companion != null && companion.Open)
            { text = CampText("camp.smelter.busy"); return CampStep.Refused; }
        var handoff = CampStationHandoff.Create(body);
        if (handoff == null)
        {
                text = CampText("camp.smelter.blocked", "?");
                return CampStep.Refused;
            }

        var returned = new UnityEngine.Vector3(camp.Site.X, camp.Site.Y,
            camp.Site.Z);
        // Begin may finish at once. Finished and done counts a phase and returns Working. Finished
        // but not done is blocked, quoting the handoff's text or else the start detail.
        var started = handoff.Begin(returned, campRight, phase.Prefab);
        if (handoff.Finished && handoff.Done)
        {
            campDone++;
            if (campState != null) campState.PhasesDone = campDone;
            MarkCampProgress();
            text = CampText("camp.smelter.working", handoff.Text);
            return CampStep.Working;
        }

        if (handoff.Finished)
            { text = CampText("camp.smelter.blocked", handoff.Text.Length > 0
                ? handoff.Text : started.Detail); return CampStep.Refused; }

        // Otherwise the handoff is kept with its finished flag cleared, to be followed on later
        // beats.
        campHandoff = handoff;
        campHandoffFinished = false;
        if (campState != null)
        {
            campState.PhaseKind = (byte)phase.Kind;
            SetCampStage(Core.CampStage.Building, Core.CampPause.None);
        }

        text = CampText("camp.smelter.start", camp.Site.Describe());
        return CampStep.Working;
    }
}
