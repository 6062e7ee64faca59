/*
 * Collects unprompted companion reports on the client that owns the companion's network object and
 * passes them to a ProactiveReportEngine, which merges them and decides when one is spoken. Events
 * come in through the static hints from executors and the status channel, through the Note
 * methods, and through the chain and foraging observers that Step polls. Update runs Step every
 * half second: it syncs the policy, passes the current command nonce to the engine, observes, then
 * ticks the engine and tells the commander any delivery. OfferQuestion, TryAnswer and
 * CloseOfferedQuestion share the offered question's version and decline hook. Initialize binds the
 * config; before it runs, reports count as enabled with defaults of 45 seconds and 64 meters.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Dialogue
{
    /// <summary>
    /// Unprompted narrated reports, collected on the owning client. Combat and open
    /// conversations never interrupt; the engine's merge keeps the channel short.
    /// "Do not report" is a synced ZDO value.
    /// </summary>
    public sealed class CompanionReports : MonoBehaviour
    {
        /// <summary>Single synced ZDO slot for the report preference. Default = report.</summary>
        internal const string ZdoKey = "lc_reports_v1";
        /// <summary>
        /// ZDO values for the player's preference. Only PlayerOff blocks reports, so an unset slot
        /// (0) and PlayerOn (1) both allow them.
        /// </summary>
        private const int PlayerDefault = 0;
        private const int PlayerOn = 1;
        private const int PlayerOff = 2;

        /// <summary>
        /// Static config entries shared by every companion. They stay null until Initialize runs,
        /// and each reader falls back to the same defaults as the Bind calls.
        /// </summary>
        private static ConfigEntry<bool> enabledEntry;
        private static ConfigEntry<float> intervalEntry;
        private static ConfigEntry<float> distanceEntry;

        /// <summary>
        /// A null entry counts as enabled, so reports are on until Initialize binds the setting.
        /// </summary>
        internal static bool ConfigEnabled => enabledEntry == null || enabledEntry.Value;

        /// <summary>
        /// Must run before the entries are read if the config values are to take effect. A second
        /// call rebinds the same keys.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            enabledEntry = config.Bind("Reports", "Enabled", true,
                "The companion reports on its own initiative: a finished task, a confirmed " +
                "block with an offered variant, a needed decision. Short, merged, never per " +
                "item and never during a fight or a conversation. The player can also say " +
                "'не докладывай' / 'докладывай' to the companion (saved per companion).");
            // The range attributes limit values that come through the config system. The engine's
            // Policy.Normalized is also run on whatever SyncPolicy copies in.
            intervalEntry = config.Bind("Reports", "MinIntervalSeconds", 45f,
                new ConfigDescription("Minimum seconds between two unprompted reports (10..600).",
                    new AcceptableValueRange<float>(10f, 600f)));
            distanceEntry = config.Bind("Reports", "MaxDistanceMeters", 64f,
                new ConfigDescription("Reports are held (folded into one entry) while the player " +
                    "is farther than this from the companion; 0 means any distance over the " +
                    "existing remote link (0..400).",
                    new AcceptableValueRange<float>(0f, 400f)));
        }

        private CompanionHumanoid body;
        private ZNetView view;
        /// <summary>
        /// One engine per companion. It lives only in this component's memory; the player's
        /// preference is the only report state kept in the ZDO.
        /// </summary>
        private readonly ProactiveReportEngine engine = new ProactiveReportEngine(null);
        /// <summary>
        /// Counts scaled frame time toward the next half-second Step.
        /// </summary>
        private float stepTimer;
        /// <summary>
        /// Starts at negative infinity, so the first unforced SyncPolicy always runs.
        /// </summary>
        private float syncAt = float.NegativeInfinity;
        /// <summary>
        /// Tracks whether this client owned the view on the last frame, so regaining ownership can
        /// reset the engine.
        /// </summary>
        private bool wasOwner;
        private float lastNoteAt = float.NegativeInfinity;
        /// <summary>
        /// The last seen crafting-chain phase, pause and task key. ObserveChain compares against
        /// them and reports only when one of them changes.
        /// </summary>
        private bool chainKnown;
        private ChainPhase lastPhase;
        private ChainPause lastPause;
        private long lastChainKey;
        /// <summary>
        /// The command nonce for which a foraging milestone was already submitted. This limits
        /// milestones to one per nonce value.
        /// </summary>
        private long milestoneNonce;
        /// <summary>
        /// Hash and time of the last executor note, used to drop a repeat that arrives within half
        /// a second.
        /// </summary>
        private int lastNoteKey;
        /// <summary>
        /// Version of the question opened by OfferQuestion, with 0 meaning none, and the hook to
        /// run if the player refuses it.
        /// </summary>
        private int offeredVersion;
        private Action offeredDecline;

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Unscaled time, so report intervals keep running when the game's time scale changes.
        /// </summary>
        private static double Now => Time.unscaledTime;

        /// <summary>Opens a question whose yes-option dispatches the given intent.</summary>
        internal bool OfferQuestion(DialogueIntent yes, Action onDecline = null)
        {
            // Only the owner opens questions, so the version stored below matches the engine that
            // will receive the answer.
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            // Forced so the question is opened under the current preference and config, not one up
            // to 0.25 s old.
            SyncPolicy(true);
            var question = engine.OpenQuestion(ReportSource.Other, ReportReason.NeedHelp,
                Nonce(), new ReportOption(ReportOptionRole.Yes, yes, "report.opt.chain_yes", true), Now);
            // Recording the version lets RunDeclineHook and CloseOfferedQuestion act only on this
            // question and not on one the engine opened itself.
            offeredVersion = question.Version;
            offeredDecline = onDecline;
            return true;
        }

        /// <summary>
        /// Closes the question most recently raised through <see cref="OfferQuestion"/>,
        /// dropping its decline hook; returns whether the engine closed it.
        /// </summary>
        internal bool CloseOfferedQuestion(bool consumed = false)
        {
            // The stored version and hook are cleared before the engine is called, so a throw
            // still leaves nothing offered.
            int version = offeredVersion;
            if (version == 0) return false;
            offeredVersion = 0;
            offeredDecline = null;
            try
            {
                return engine.CloseQuestion(Now, version, consumed);
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "report-error", "close " + e.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Adapter with the signature the engine and ProactiveReportTexts take for localization: a
        /// key plus Russian and English fallbacks.
        /// </summary>
        private static string Translate(string key, string ru, string en) =>
            CompanionLocalization.Text(key, ru, en);

        private static string T(string key) => ProactiveReportTexts.Text(Translate, key);

        /// <summary>
        /// Reads the long stored under "lc_last_command" in the ZDO and returns 0 when there is no
        /// valid view. Every event is stamped with this value, and Step passes it to engine.Retire.
        /// </summary>
        private long Nonce()
        {
            return view != null && view.IsValid() ? view.GetZDO().GetLong("lc_last_command", 0L) : 0L;
        }

        private bool PlayerAllows()
        {
            // Without a valid view the preference is treated as allowing reports; only an explicit
            // PlayerOff value blocks them.
            return view == null || !view.IsValid() || view.GetZDO().GetInt(ZdoKey, PlayerDefault) != PlayerOff;
        }

        internal bool PlayerAllowsReports => PlayerAllows();

        /// <summary>
        /// Copies the config and player preference into the engine's policy at most every 0.25 s
        /// unless forced. For example, calls at 10.0 s and 10.1 s do one sync, and a call at 10.3 s
        /// does another.
        /// </summary>
        private void SyncPolicy(bool force = false)
        {
            if (!force && Time.unscaledTime - syncAt < 0.25f) return;
            syncAt = Time.unscaledTime;
            var policy = engine.Policy;
            // Both switches must allow reports: the global config and this companion's synced
            // preference.
            policy.Enabled = ConfigEnabled && PlayerAllows();
            policy.MinIntervalSeconds = intervalEntry != null ? intervalEntry.Value : 45f;
            policy.MaxDistanceMeters = distanceEntry != null ? distanceEntry.Value : 64f;
            policy.Normalized();
        }

        private bool CanCollect()
        {
            // Events are collected only by the live owner. Other clients drop them, so a report is
            // not produced on more than one client.
            if (body == null || view == null || !view.IsValid() || !view.IsOwner() || body.IsDead()) return false;
            // Collection also needs ZNet to exist and to report zero peer connections.
            if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) return false;
            SyncPolicy();
            return engine.Policy.Enabled;
        }

        private void Submit(ReportEvent e)
        {
            // Engine failures are recorded in diagnostics and swallowed, so a bad event never
            // breaks the executor or status code that raised the note.
            try { engine.Submit(e, Now); }
            catch (Exception ex) { CompanionDiagnostics.Record(body, "report-error", "submit " + ex.GetType().Name); }
        }

        private void Update()
        {
            if (view == null || body == null || !view.IsValid()) return;
            // Losing ownership only resets the flag. The engine keeps its contents until ownership
            // comes back and Clear runs.
            if (!view.IsOwner()) { wasOwner = false; return; }
            if (!wasOwner)
            {
                wasOwner = true;
                // On gaining ownership, pending entries are dropped and the chain observer
                // re-baselines, so a change that happened under another owner is not reported as
                // new.
                engine.Clear();
                chainKnown = false;
            }
            // Uses the same dead, ZNet and peer-count gate as CanCollect, but keeps the owner
            // check separate so the ownership transition above is still tracked.
            if (body.IsDead() || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) return;
            stepTimer += Time.deltaTime;
            // Throttles Step to about twice a second of scaled frame time. The timer resets to
            // zero rather than carrying the overshoot.
            if (stepTimer < 0.5f) return;
            stepTimer = 0f;
            try { Step(); }
            catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "step " + e.GetType().Name); }
        }

        /// <summary>
        /// Step order matters: the policy syncs first, then Retire gets the current nonce, then
        /// observers submit stamped with that same nonce, and only then does Tick decide whether to
        /// deliver.
        /// </summary>
        private void Step()
        {
            SyncPolicy();
            long nonce = Nonce();
            engine.Retire(nonce, Now);
            // The observers run only while reports are enabled, but Retire and Tick still run, so
            // the engine keeps managing entries already held.
            if (engine.Policy.Enabled)
            {
                ObserveChain(nonce);
                ObserveMilestone(nonce);
            }
            // Passing true makes an open conversation count in the context given to Tick.
            // TakeGreeting passes false.
            var delivery = engine.Tick(Now, Context(true), Translate);
            if (delivery == null) return;
            // Only the merged text is spoken. The counts and version go to diagnostics for
            // tracing.
            body.TellCommander(delivery.Text);
            CompanionDiagnostics.Record(body, "report", "kind=" + delivery.TopKind +
                "; source=" + delivery.TopSource + "; entries=" + delivery.Entries +
                "; question=" + (delivery.Question != null) + "; v=" + delivery.Version);
        }

        /// <summary>
        /// Builds the context the engine uses to hold or deliver. The conversationCounts flag lets
        /// the panel's own greeting ignore the conversation it is opening.
        /// </summary>
        private ReportContext Context(bool conversationCounts)
        {
            var player = Player.m_localPlayer;
            // This is true only when the local player is alive and is this companion's commander;
            // a commander id of 0 never matches.
            bool remote = player != null && !player.IsDead() &&
                          body.Commander != 0L && player.GetPlayerID() == body.Commander;
            // When the player is not the live commander, the distance is infinite. That is always
            // beyond any MaxDistanceMeters the policy can hold.
            double distance = remote ? Vector3.Distance(transform.position, player.transform.position) : double.PositiveInfinity;
            return new ReportContext(
                !body.IsDead(),
                remote,
                InCombat(),
                conversationCounts && Plugin.IsConversationOpenFor(body),
                distance);
        }

        /// <summary>
        /// The companion counts as in combat while attacking, while its AI has a target creature,
        /// or while a fresh status says it is pausing for danger or retreating.
        /// </summary>
        private bool InCombat()
        {
            if (body.InAttack()) return true;
            var ai = GetComponent<CompanionAI>();
            if (ai == null) return false;
            if (ai.GetTargetCreature() != null) return true;
            var status = ai.StatusReporter.Current;
            // A status that is no longer Fresh is ignored, so an old danger pause does not hold
            // reports.
            return status != null && ai.StatusReporter.Fresh &&
                   (status.Effective == ActivityReason.PausedForDanger || status.Effective == ActivityReason.Retreating);
        }

        // --- Hints from the executors and the status channel ---

        internal static void NoteExecutor(Component owner, ActivityHintKind kind, string detail)
        {
            // Static entry point for executors. It finds the report component on the same object
            // and does nothing if there is none.
            if (owner == null) return;
            var reports = owner.GetComponent<CompanionReports>();
            if (reports != null) reports.OnExecutorNote(owner, kind, detail);
        }

        internal static void NoteStatus(CompanionHumanoid owner, ActivityStatus status)
        {
            if (owner == null || status == null) return;
            var reports = owner.GetComponent<CompanionReports>();
            if (reports != null) reports.OnStatus(status);
        }

        /// <summary>
        /// Executor notes turn into reports only in these task modes; in any other mode
        /// OnExecutorNote returns without submitting.
        /// </summary>
        private static bool TaskMode(CompanionMode mode)
        {
            switch (mode)
            {
                case CompanionMode.Collect:
                case CompanionMode.Forage:
                case CompanionMode.Economy:
                case CompanionMode.Build:
                case CompanionMode.Scout:
                    return true;
                default:
                    return false;
            }
        }

        private void OnExecutorNote(Component owner, ActivityHintKind kind, string detail)
        {
            try
            {
                // The remote alert runs before the CanCollect and mode gate, so finished tasks
                // still reach RemoteAlertHub when reports are off or this client is not the owner.
                if (kind == ActivityHintKind.Finished) RemoteAlertHub.OnTaskFinished(owner, detail);
                if (!CanCollect() || !TaskMode(body.Mode)) return;
                // Multiplication binds before XOR, so this is (kind*397) XOR detail hash XOR
                // executor type hash. The same kind, detail and executor type within 0.5 s gives
                // the same key and is dropped as a duplicate.
                int dup = (int)kind * 397 ^ (detail?.GetHashCode() ?? 0) ^ owner.GetType().GetHashCode();
                if (dup == lastNoteKey && Time.unscaledTime - lastNoteAt < 0.5f) return;
                lastNoteKey = dup;
                lastNoteAt = Time.unscaledTime;

                ReportKind report;
                ReportReason reason;
                switch (kind)
                {
                    case ActivityHintKind.Finished: report = ReportKind.Finished; reason = ReportReason.Finished; break;
                    case ActivityHintKind.NothingFound: report = ReportKind.Blocked; reason = ReportReason.NothingFound; break;
                    case ActivityHintKind.NoPath: report = ReportKind.Blocked; reason = ReportReason.NoPath; break;
                    case ActivityHintKind.NoTool: report = ReportKind.Blocked; reason = ReportReason.NoTool; break;
                    case ActivityHintKind.CapacityRefused: report = ReportKind.Blocked; reason = ReportReason.CapacityRefused; break;
                    // Only these five hint kinds produce reports; every other kind is ignored
                    // after it updates the duplicate key.
                    default: return;
                }

                // The executor's type picks the source. A note raised by the humanoid itself is
                // counted as Harvest, and any type not listed falls to Other.
                ReportSource source = owner is CompanionForaging ? ReportSource.Forage
                    : owner is CompanionHarvesting || owner is CompanionHumanoid ? ReportSource.Harvest
                    : owner is CompanionHaul ? ReportSource.Haul
                    : owner is CompanionRepair ? ReportSource.Repair
                    : ReportSource.Other;
                Submit(new ReportEvent(report, source, reason,
                    new ReportFacts(detail), Nonce()));
            }
            catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "note " + e.GetType().Name); }
        }

        private void OnStatus(ActivityStatus status)
        {
            try
            {
                if (!CanCollect()) return;
                var effective = status.Effective;
                // When the companion is working, following or waiting again, any pending survival
                // report is out of date and is superseded instead of delivered.
                if (effective == ActivityReason.Working || effective == ActivityReason.FollowingPlayer ||
                    effective == ActivityReason.WaitingForCommand)
                {
                    engine.SupersedeSource(ReportSource.Survival);
                    return;
                }
                // The headline is built before the reason checks, so it is ready for either the
                // Stuck or the NoShelter branch. Every other reason submits nothing.
                string text = CompanionStatusReporter.Headline(status);
                if (status.Reason == ActivityReason.Stuck)
                {
                    var cause = status.Underlying;
                    // Only a stuck spell with one of these underlying causes is reported.
                    if (cause != ActivityReason.PausedForDanger && cause != ActivityReason.RecoveringVitals &&
                        cause != ActivityReason.RecoveringFromCold && cause != ActivityReason.RecoveringFromWet &&
                        cause != ActivityReason.ExecutorNotReady)
                        return;
                    // A stuck spell with one of the causes above is reported as blocked and
                    // attributed to Survival, whatever task was underway.
                    Submit(new ReportEvent(ReportKind.Blocked, ReportSource.Survival, ReportReason.Stuck,
                        new ReportFacts(text), Nonce()));
                }
                else if (status.Reason == ActivityReason.NoShelterAvailable)
                {
                    Submit(new ReportEvent(ReportKind.Blocked, ReportSource.Survival, ReportReason.NoShelter,
                        new ReportFacts(text), Nonce()));
                }
            }
            catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "status " + e.GetType().Name); }
        }

        /// <summary>
        /// Called when a survey ends. It submits a finished entry and, if there were findings, a
        /// separate Found entry, both with the same nonce so they belong to one command.
        /// </summary>
        internal void NoteSurveyFinished(SurveyPlan plan)
        {
            try
            {
                if (plan == null || !CanCollect()) return;
                long nonce = Nonce();
                // The progress line takes four numbers: waypoints visited, total waypoints, new
                // finds and dangers found.
                string progress = ProactiveReportTexts.Text(Translate, "report.rt.survey_progress",
                    plan.Visited, plan.Waypoints.Count, plan.FoundNew, plan.FoundDangers);
                string stop = ProactiveReportTexts.Text(Translate, "report.rt.survey",
                    SurveyText.StopLabel(plan.Stop));
                Submit(new ReportEvent(ReportKind.Finished, ReportSource.Survey, ReportReason.Finished,
                    new ReportFacts(stop, progress), nonce));
                // The findings entry needs both a non-empty line and at least one new find or
                // danger. A line with zero counts of both is not reported.
                if (plan.FindingsLine.Length > 0 && (plan.FoundNew > 0 || plan.FoundDangers > 0))
                    Submit(new ReportEvent(ReportKind.Found, ReportSource.Survey, ReportReason.Found,
                        new ReportFacts(plan.FindingsLine), nonce));
            }
            catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "survey " + e.GetType().Name); }
        }

        /// <summary>
        /// The found flag picks the pairing: Found with reason Found, or Blocked with reason
        /// NothingFound. Null or empty text submits nothing.
        /// </summary>
        internal void NoteSourceMemory(string text, bool found)
        {
            try
            {
                if (string.IsNullOrEmpty(text) || !CanCollect()) return;
                var kind = found ? ReportKind.Found : ReportKind.Blocked;
                var reason = found ? ReportReason.Found : ReportReason.NothingFound;
                Submit(new ReportEvent(kind, ReportSource.Scout, reason,
                    new ReportFacts(text), Nonce()));
            }
            catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "source " + e.GetType().Name); }
        }

        internal void NoteMapMarkerFound(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text) || !CanCollect()) return;
                Submit(new ReportEvent(ReportKind.Found, ReportSource.Scout, ReportReason.Found,
                    new ReportFacts(text), Nonce()));
            }
            catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "mapmark " + e.GetType().Name); }
        }

        /// <summary>
        /// A role return is marked to supersede blocked entries and to fold into recent ones. The
        /// caller's announced flag is passed on to the engine.
        /// </summary>
        internal void NoteRoleReturn(string text, bool announced)
        {
            try
            {
                if (!CanCollect()) return;
                Submit(new ReportEvent(ReportKind.Finished, ReportSource.RoleReturn, ReportReason.RoleBack,
                    new ReportFacts(text), Nonce()) { Announced = announced, SupersedesBlocked = true, FoldsWithRecent = true });
            }
            catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "role " + e.GetType().Name); }
        }

        /// <summary>
        /// Only interruptions caused by danger are reported. Other priorities return before any
        /// work is done.
        /// </summary>
        internal void NoteMissionInterrupted(MissionKind mission, RolePriority cause, int done, int quota)
        {
            try
            {
                if (cause != RolePriority.Danger || !CanCollect()) return;
                // Maps the mission to a report source. Mission kinds not listed fall back to
                // Other.
                var source = mission == MissionKind.Build ? ReportSource.Build
                    : mission == MissionKind.CraftChain ? ReportSource.CraftChain
                    : mission == MissionKind.Scout ? ReportSource.Scout
                    : mission == MissionKind.Survey ? ReportSource.Survey
                    : mission == MissionKind.Harvest ? ReportSource.Harvest
                    : mission == MissionKind.Forage ? ReportSource.Forage
                    : ReportSource.Other;
                // The done and quota counts go into the facts next to the interruption text, for
                // example 3 of 10.
                Submit(new ReportEvent(ReportKind.Danger, source, ReportReason.Danger,
                    new ReportFacts(ProactiveReportTexts.Text(Translate, "report.rt.interrupted",
                        CompanionHumanoid.MissionLabel(mission)), null, null, null, done, quota), Nonce()));
            }
            catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "interrupt " + e.GetType().Name); }
        }

        internal void NoteMissionResumed()
        {
            // When a mission resumes, pending danger reports are superseded. Failures here are
            // swallowed without a diagnostics entry.
            try { engine.SupersedeKind(ReportKind.Danger); }
            catch (Exception) { }
        }

        /// <summary>
        /// Registers a line that was already said elsewhere. It skips CanCollect, so it has no
        /// owner, peer or enabled gate, and it submits with Announced set so the engine knows this
        /// text was already spoken.
        /// </summary>
        internal void NoteAnnounced(ReportKind kind, ReportSource source, ReportReason reason, string text)
        {
            try
            {
                if (body == null || view == null || !view.IsValid()) return;
                // Forced sync so the engine judges the announced entry under the current policy.
                SyncPolicy(true);
                engine.Submit(new ReportEvent(kind, source, reason, new ReportFacts(text), Nonce()) { Announced = true }, Now);
            }
            catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "announced " + e.GetType().Name); }
        }

        // --- Observers ---

        private void ObserveChain(long nonce)
        {
            // Any missing driver or run clears the baseline, so the next run seen is recorded
            // first and not reported.
            var progression = GetComponent<ProgressionDriver>();
            var run = progression != null ? progression.CurrentRun : null;
            if (progression == null || run == null)
            {
                chainKnown = false;
                return;
            }
            // The first time a run is seen, it only records the baseline. That stops a chain that
            // was already underway from being reported as a change.
            if (!chainKnown)
            {
                chainKnown = true;
                lastPhase = run.Phase;
                lastPause = run.Pause;
                lastChainKey = run.TaskKey;
                return;
            }
            // Nothing is reported unless the phase, the pause or the task key has changed since
            // the last step.
            if (run.Phase == lastPhase && run.Pause == lastPause && run.TaskKey == lastChainKey) return;
            lastPhase = run.Phase;
            lastPause = run.Pause;
            lastChainKey = run.TaskKey;
            if (run.Phase == ChainPhase.Done)
            {
                Submit(new ReportEvent(ReportKind.Finished, ReportSource.CraftChain, ReportReason.Finished,
                    new ReportFacts(ProactiveReportTexts.Text(Translate, "report.rt.chain_done", run.Reason)), nonce));
            }
            else if (run.Phase == ChainPhase.Paused)
            {
                // These pause causes need the player's action and become NeedsHelp. Interrupted
                // and any other pause become Blocked reports with the reason Interrupted or
                // Paused.
                var reason = run.Pause == ChainPause.NeedHelp || run.Pause == ChainPause.NeedStation ||
                             run.Pause == ChainPause.NeedScout || run.Pause == ChainPause.Unsupported ||
                             run.Pause == ChainPause.NeedPresence;
                var r = reason ? ReportReason.NeedHelp :
                    run.Pause == ChainPause.Interrupted ? ReportReason.Interrupted : ReportReason.Paused;
                Submit(new ReportEvent(reason ? ReportKind.NeedsHelp : ReportKind.Blocked, ReportSource.CraftChain, r,
                    new ReportFacts(ProactiveReportTexts.Text(Translate, "report.rt.chain_paused", run.Reason)), nonce));
            }
            else
            {
                // Any other phase: a pending chain note is stale.
                engine.SupersedeSource(ReportSource.CraftChain);
            }
        }

        private void ObserveMilestone(long nonce)
        {
            // Milestones apply only in Forage mode, and only once per command nonce.
            if (body.Mode != CompanionMode.Forage || milestoneNonce == nonce) return;
            var foraging = GetComponent<CompanionForaging>();
            if (foraging == null || !foraging.TryGetProgress(out int completed, out int skipped, out bool done, out string line)) return;
            int total = completed + skipped;
            // Reports when at least 10 stops are counted, some were skipped, and at least half
            // were completed. For example, 6 done and 4 skipped reports (12 ≥ 10); 4 and 6 does
            // not (8 < 10); 10 and 0 does not, because nothing was skipped.
            if (total < 10 || completed >= total || completed * 2 < total) return;
            milestoneNonce = nonce;
            // The line is built from the numbers, not from the route text.
            Submit(new ReportEvent(ReportKind.Milestone, ReportSource.Forage, ReportReason.Milestone,
                new ReportFacts(T("report.rt.milestone"), null, null, null, completed, total), nonce));
        }

        // --- Answers, preference and greeting ---

        /// <summary>The reply when the text was a report answer (yes/no/snooze); otherwise null.</summary>
        internal string TryAnswer(string text, Func<DialogueIntent, DialogueExecutionResult> execute)
        {
            // Returning null passes the text to the rest of the dialogue pipeline. Non-owners and
            // a missing executor never consume the text.
            if (view == null || !view.IsValid() || !view.IsOwner() || execute == null) return null;
            ReportAnswer answer;
            // The engine parses the text against its open question. The nonce and translator let
            // it check the question against the current command and word the reply.
            try { answer = engine.Answer(text, Now, Nonce(), Translate); }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "report-error", "answer " + e.GetType().Name);
                return null;
            }
            // With no report question open, the text goes on (to the language module's pending confirmation, or the parser).
            if (!answer.Handled || answer.Kind == ReportAnswerKind.NoQuestion) return null;
            // The decline hook runs before dispatch, so the offered state is cleared even if
            // execute throws below.
            RunDeclineHook(answer);
            CompanionDiagnostics.Record(body, "report-answer", "kind=" + answer.Kind + "; v=" +
                answer.Version + (answer.Dispatches ? "; intent=" + answer.Intent.Kind : ""));
            // Answers that do not dispatch, such as a decline or snooze, return the engine's own
            // reply.
            if (!answer.Dispatches) return answer.Message;
            DialogueExecutionResult result;
            try
            {
                result = execute(answer.Intent);
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "report-error", "dispatch " + e.GetType().Name);
                return CompanionLocalization.Text("ui.unavailable",
                    "Сейчас действие недоступно: расстояние, разрешение или состояние изменились.",
                    "This action is unavailable: distance, permission or state changed.");
            }
            // When the executed intent gives no message, the success flag picks between "accepted,
            // not yet confirmed" and "not accepted".
            return string.IsNullOrWhiteSpace(result.Message)
                ? (result.Success ? CompanionLocalization.Text("dlg.report.accepted_unconfirmed",
                    "Команда принята; результат ещё не подтверждён.",
                    "Command accepted; the result is not confirmed yet.")
                  : CompanionLocalization.Text("dlg.report.not_accepted", "Команда не принята.", "The command was not accepted."))
                : result.Message;
        }

        /// <summary>
        /// Acts only on the question raised by OfferQuestion. The hook and version are cleared on
        /// any refusal or on dispatch.
        /// </summary>
        private void RunDeclineHook(ReportAnswer answer)
        {
            if (offeredVersion == 0 || answer.Version != offeredVersion) return;
            var kind = answer.Kind;
            bool refused = kind == ReportAnswerKind.Declined || kind == ReportAnswerKind.Snoozed ||
                           kind == ReportAnswerKind.Withdrawn || kind == ReportAnswerKind.Dispatch;
            if (!refused) return;
            var hook = offeredDecline;
            offeredVersion = 0;
            offeredDecline = null;
            // A dispatch clears the offer without calling the hook.
            if (kind == ReportAnswerKind.Dispatch) return; // the action itself answered the offer
            // Failures from the hook are recorded in diagnostics and swallowed, so the answer
            // reply still goes back.
            try { if (hook != null) hook(); } catch (Exception e) { CompanionDiagnostics.Record(body, "report-error", "decline " + e.GetType().Name); }
        }

        /// <summary>The short catch-up line on first panel open after a period away.</summary>
        internal string TakeGreeting()
        {
            // Delivers through the same engine Tick as Step, but returns the text for the panel to
            // show and does not call TellCommander.
            try
            {
                if (!CanCollect()) return null;
                // False here makes the open conversation not count, because the panel opening is
                // that conversation and would otherwise hold the greeting.
                var delivery = engine.Tick(Now, Context(false), Translate);
                if (delivery == null) return null;
                CompanionDiagnostics.Record(body, "report", "kind=" + delivery.TopKind +
                    "; source=" + delivery.TopSource + "; entries=" + delivery.Entries +
                    "; question=" + (delivery.Question != null) + "; v=" + delivery.Version + "; panel=1");
                return delivery.Text;
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "report-error", "greeting " + e.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Saves the player's preference in the synced ZDO. Turning it on is refused while the
        /// config switch is off, but turning it off is always allowed for the owner.
        /// </summary>
        internal DialogueExecutionResult SetPlayerEnabled(bool on)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return DialogueExecutionResult.Rejected(T("report.cmd.failed"));
            if (on && !ConfigEnabled) return DialogueExecutionResult.Rejected(T("report.cmd.config_off"));
            var zdo = view.GetZDO();
            int value = on ? PlayerOn : PlayerOff;
            zdo.Set(ZdoKey, value);
            // Reads the value back and treats a mismatch as failure, so the reply never claims a
            // change that did not land in the ZDO.
            if (zdo.GetInt(ZdoKey, PlayerDefault) != value)
                return DialogueExecutionResult.Rejected(T("report.cmd.failed"));
            // Pending entries are dropped so nothing queued under the old preference is delivered.
            // The forced sync then applies the new Enabled value at once.
            engine.Clear();
            SyncPolicy(true);
            return DialogueExecutionResult.Accepted(T(on ? "report.cmd.on" : "report.cmd.off"));
        }
    }
}
