/*
 * Runs chest sorting for a companion, started either by an explicit order through Begin or on its
 * own from Drive while the companion idles at home. Begin scans the chests around the home or the
 * companion, asks ChestSortPlanner for a plan and wraps it in a ChestSortRun. Drive is then called
 * by the outside controller to walk to each step's chest and perform one take, put or tidy at a
 * time. Update watches for staleness, death and the return grace, and also replays a ledger of
 * carried items after a load. Finish composes the report, queues a dialogue note and clears the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Chest sorting around the companion's home, either as an explicit order or on its
    /// own while idle at home. Categories come from chest labels; grants decide which chests the
    /// companion may take from and deposit into when it sorts on its own.</summary>
    public sealed class CompanionChestSort : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding the serialized chest-label map (chest key to category) that Labels reads
        /// and SetLabel rewrites.
        /// </summary>
        private const string LabelsKey = "lc_chestsort_labels";
        /// <summary>
        /// ZDO key holding the ledger of carried and stranded items, rewritten after each take or
        /// put so RestoreLedger can resume after a reload.
        /// </summary>
        private const string LedgerKey = "lc_chestsort_carry";

        /// <summary>
        /// Longest a single walk step may last, measured from stepSince, before the step counts as
        /// failed.
        /// </summary>
        private const float WalkSeconds = 45f;
        /// <summary>
        /// Age of a run since startedAt after which Drive aborts it with why-index 3.
        /// </summary>
        private const float TotalSeconds = 720f;
        /// <summary>
        /// If Drive and Hold have not refreshed lastDriven for this long, Update aborts the run.
        /// </summary>
        private const float StaleSeconds = 20f;
        /// <summary>
        /// How long a non-returning step waits on a chest that someone else has open before
        /// skipping it.
        /// </summary>
        private const float UseWaitSeconds = 8f;
        /// <summary>
        /// Time an aborted run is allowed, counted from abortedAt, before Update gives up and
        /// finishes it.
        /// </summary>
        private const float ReturnGraceSeconds = 120f;

        private CompanionHumanoid body;
        private ZNetView view;
        private CompanionEconomy economy;
        private WorkApproachBook approach;
        /// <summary>
        /// The active run; null means idle. Active, Drive and Update all key off this.
        /// </summary>
        private ChestSortRun run;
        private bool explicitOrder;
        private bool navigationReset;
        private bool ledgerChecked;
        private bool carriedAtStop;
        private CompanionMode modeAtStart;
        /// <summary>
        /// Value of lc_last_command captured at start; a different value later means a new command
        /// arrived and the run is aborted.
        /// </summary>
        private long nonce;
        private float startedAt;
        private float lastDriven;
        private float nextOp;
        private float stepSince;
        /// <summary>
        /// Next time an automatic run may be attempted; -1 means not yet scheduled, so the first
        /// idle Drive sets it one minute ahead.
        /// </summary>
        private double nextAuto = -1;
        private float nextNote;
        private float abortedAt;
        private int plannedMoves;
        private int unplaced;
        private int skippedChests;
        /// <summary>
        /// Per chest key, slot counts the chest received during the run, filled on successful puts.
        /// </summary>
        private readonly Dictionary<string, int> received = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Per chest key, slot counts taken out of the chest during the run, filled on successful
        /// takes.
        /// </summary>
        private readonly Dictionary<string, int> given = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Chest key to the category the plan assigned it, used by QueueNotes to print a category
        /// name instead of the raw key.
        /// </summary>
        private Dictionary<string, ChestSortCategory> assigned = new Dictionary<string, ChestSortCategory>(StringComparer.Ordinal);
        /// <summary>
        /// Pending dialogue notes: event id, fallback text and how many once-per-second attempts
        /// have already failed.
        /// </summary>
        private readonly List<(string Line, string Fallback, int Waited)> notes = new List<(string, string, int)>();
        /// <summary>
        /// Keys already reported by an automatic run, kept for this component's lifetime so
        /// ChestSortMeNag.Fresh can filter repeats.
        /// </summary>
        private readonly HashSet<string> sortMeAnnounced = new HashSet<string>(StringComparer.Ordinal);

        public bool Active { get { return run != null; } }

        /// <summary>One-shot: the doer has to forget its old destinations after a sort run.</summary>
        internal bool TakeNavigationReset()
        {
            // Read-and-clear, so the flag set by Finish is acted on exactly once.
            bool answer = navigationReset;
            navigationReset = false;
            return answer;
        }

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
            economy = GetComponent<CompanionEconomy>();
        }

        /// <summary>
        /// True only when the current language code is exactly "en"; used for the English/other
        /// choice in count phrases.
        /// </summary>
        private static bool English { get { return CompanionLocalization.CurrentLanguage == "en"; } }

        /// <summary>
        /// Looks up key in ChestSortTexts and returns the localized text, formatted with invariant
        /// culture. An unknown key returns the key itself, and a format string that does not fit
        /// the arguments is returned unformatted rather than throwing.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            GatherLimitTexts.Entry text;
            if (!ChestSortTexts.TryGet(key, out text))
            {
                return key;
            }
            string format = CompanionLocalization.Text(key, text.Ru, text.En);
            try
            {
                return args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, format, args) : format;
            }
            catch (FormatException)
            {
                return format;
            }
        }

        internal CompanionHumanoid Body { get { return body; } }

        internal static string Text(string key, params object[] args) { return T(key, args); }

        /// <summary>
        /// Returns entry index of a pipe-separated localized list. An index outside the list,
        /// including a negative one, yields the last entry; an unknown key yields "" because
        /// splitting "" gives one empty part.
        /// </summary>
        internal static string Words(string key, int index)
        {
            var text = ChestSortTexts.TryGet(key, out GatherLimitTexts.Entry entry)
                ? CompanionLocalization.Text(key, entry.Ru, entry.En)
                : "";
            var parts = text.Split('|');
            return index >= 0 && index < parts.Length ? parts[index] : parts.Length > 0 ? parts[parts.Length - 1] : "";
        }

        /// <summary>
        /// Category names are a pipe-separated list where category value 1 is entry 0; value 0 or
        /// anything past the list gives "?".
        /// </summary>
        internal static string CategoryName(ChestSortCategory category)
        {
            var names = (ChestSortTexts.TryGet("chestsort.cats", out GatherLimitTexts.Entry entry)
                ? CompanionLocalization.Text("chestsort.cats", entry.Ru, entry.En)
                : "").Split('|');
            int index = (int)category - 1;
            return index >= 0 && index < names.Length ? names[index] : "?";
        }

        internal static string SkipName(ChestSortSkip skip)
        {
            return Words("chestsort.skips", ChestSortTexts.SkipWord(skip));
        }

        /// <summary>
        /// Parses the labels stored on this companion's ZDO; without a valid view it returns an
        /// empty map instead of failing.
        /// </summary>
        internal Dictionary<string, ChestSortCategory> Labels()
        {
            if (view == null || !view.IsValid())
            {
                return new Dictionary<string, ChestSortCategory>();
            }
            return ChestSortRules.ParseLabels(view.GetZDO().GetString(LabelsKey, ""));
        }

        /// <summary>
        /// Only the owner may write, and the key must pass ChestSortBudget.Key. Category value 0
        /// removes the label. A new key is refused once 64 labels exist, but relabelling an
        /// existing key is still allowed at that count. The whole map is re-serialized and stored
        /// on each call.
        /// </summary>
        internal bool SetLabel(string key, ChestSortCategory category)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || !ChestSortBudget.Key(key))
            {
                return false;
            }
            var labels = Labels();
            if (category == 0)
            {
                labels.Remove(key);
            }
            else
            {
                if (!labels.ContainsKey(key) && labels.Count >= 64)
                {
                    return false;
                }
                labels[key] = category;
            }
            view.GetZDO().Set(LabelsKey, ChestSortRules.FormatLabels(labels));
            return true;
        }

        /// <summary>
        /// SortMe chests are checked against take grants and every other label against deposit
        /// grants. Unlabeled chests, or a companion without an economy component, are always
        /// allowed.
        /// </summary>
        internal bool HasRightFor(string key, ChestSortCategory label)
        {
            if (economy == null || label == ChestSortCategory.Unlabeled)
            {
                return true;
            }
            var grants = label == ChestSortCategory.SortMe
                ? economy.ChestSortTakeGrants()
                : economy.ChestSortDepositGrants();
            return grants.ContainsKey(key);
        }

        /// <summary>
        /// Returns the missing-right text for a labelled chest the companion cannot use, and ""
        /// otherwise.
        /// </summary>
        internal string RightsHint(string key, ChestSortCategory label)
        {
            return label != ChestSortCategory.Unlabeled && !HasRightFor(key, label)
                ? T(label == ChestSortCategory.SortMe ? "chestsort.rights.take" : "chestsort.rights.put")
                : "";
        }

        /// <summary>
        /// Validates, scans and plans a run, then resets all per-run state. It returns false with a
        /// user message when nothing can be done; for automatic requests most messages stay empty
        /// so failures are silent.
        /// </summary>
        internal bool Begin(bool explicitRequest, out string message)
        {
            message = "";
            if (!ChestSortSettings.Enabled)
            {
                message = T("chestsort.off");
                return false;
            }
            // Refuses while this or another work component (haul, logistics, goal loop) is busy,
            // so two activities never drive the body at once.
            if (run != null || GetComponent<CompanionHaul>()?.Active == true
                || GetComponent<CompanionLogistics>()?.Active == true
                || GetComponent<CompanionGoalLoop>()?.Open == true)
            {
                message = T("chestsort.busy");
                return false;
            }
            // Only the owning client whose local player is the companion's commander may start a
            // run.
            if (view == null || !view.IsValid() || !view.IsOwner() || body.IsDead()
                || Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() != body.Commander)
            {
                message = explicitRequest ? T("chestsort.nochests") : "";
                return false;
            }

            var zdo = view.GetZDO();
            var center = transform.position;
            // Automatic runs always sort around the home. An explicit order uses the home only
            // when the companion is within twice the radius of it. For example, with radius 10,
            // standing 15 from home sorts around home, while standing 25 away sorts around the
            // companion.
            if (zdo.GetBool("lc_has_home", false))
            {
                var home = zdo.GetVec3("lc_home", center);
                var reach = ChestSortSettings.Radius;
                if (!explicitRequest || Vector3.Distance(home, center) <= reach * 2f)
                {
                    center = home;
                }
            }
            float radius = ChestSortSettings.Radius;
            Dictionary<string, HashSet<string>> deposits = null, takes = null;
            // An automatic run needs at least one deposit or take grant; without any it fails
            // quietly, and Drive then backs off for ten minutes.
            if (!explicitRequest)
            {
                deposits = economy?.ChestSortDepositGrants();
                takes = economy?.ChestSortTakeGrants();
                if ((deposits == null || deposits.Count == 0) && (takes == null || takes.Count == 0))
                {
                    return false;
                }
            }
            // Refreshes the category file before scanning so the scan sees current categories;
            // TakeProblem below reports any issue found.
            ChestCategoryFile.Tick(true);
            var sites = ChestSortWorld.Scan(body, center, radius, explicitRequest, deposits, Labels(), takes);
            if (!explicitRequest)
            {
                // Automatic runs leave out chests the approach book has marked as skipped, so they
                // are not retried each cycle.
                sites.RemoveAll(s => Approach.Skipped(s.View.GetZDO().m_uid));
            }
            var plan = ChestSortPlanner.Plan(sites.Select(s => s.Model).ToList(), 40);
            if (plan.ByStations)
            {
                CompanionDiagnostics.Record(body, "chest-near",
                    "destinations chosen by the stations near the chests: " + plan.Moves.Count
                    + " moves planned, " + plan.Assignments.Count + " chests assigned");
            }
            skippedChests = plan.Skipped.Count;
            string skipped = explicitRequest && skippedChests > 0
                ? T("chestsort.skipped", skippedChests) : "";
            var sortMe = SortMeLines(plan, sites, explicitRequest);
            string badFile = ChestCategoryFile.TakeProblem();
            if (badFile.Length > 0)
            {
                sortMe.Add(T("chestsort.categories.invalid", "chest-categories.txt", badFile));
            }
            // An automatic run has no reply channel, so up to four Sort-Me lines are told to the
            // commander directly; an explicit order appends them all to its message instead.
            if (!explicitRequest)
            {
                foreach (var sortMeLine in sortMe.Take(4))
                {
                    try { body.TellCommander(sortMeLine); }
                    catch (Exception) { }
                }
            }
            string sortMeSuffix = explicitRequest && sortMe.Count > 0 ? " " + string.Join(" ", sortMe) : "";
            if (sortMe.Count > 0)
            {
                UnityEngine.Debug.Log("[LivingCompanion] ChestSort: " + string.Join(" | ", sortMe));
            }
            // A refused plan, or a scan where every site carries a skip reason, means there is
            // nothing usable to sort.
            if (plan.Refused || !sites.Any(s => s.Model.Skip == ChestSortSkip.None))
            {
                message = explicitRequest ? T("chestsort.nochests") + skipped + sortMeSuffix : "";
                return false;
            }
            if (plan.Empty)
            {
                message = explicitRequest ? T("chestsort.nothing") + skipped + sortMeSuffix : "";
                return false;
            }

            // From here the run is live. Every per-run field is reset so counters, timers and
            // ledgers from an earlier run cannot leak into this one.
            run = new ChestSortRun(plan);
            explicitOrder = explicitRequest;
            modeAtStart = body.Mode;
            // Capture the current command stamp; Drive and Update compare against it to notice a
            // newer command.
            nonce = zdo.GetLong("lc_last_command", 0L);
            startedAt = lastDriven = stepSince = Time.time;
            nextOp = 0f;
            abortedAt = 0f;
            carriedAtStop = false;
            plannedMoves = plan.Moves.Count;
            unplaced = plan.Unplaced;
            received.Clear();
            given.Clear();
            // Keeps each chest's assigned category for the end-of-run note.
            assigned = plan.Assignments.ToDictionary(a => a.Key, a => a.Category, StringComparer.Ordinal);
            message = plan.Moves.Count > 0
                ? T("chestsort.start", plan.Moves.Count, plan.ChestsTouched)
                : T("chestsort.start.tidy", plan.Tidy.Count);
            if (!explicitRequest)
            {
                message = T("chestsort.auto");
            }
            else
            {
                message += sortMeSuffix;
            }
            body.Status = message;
            return true;
        }

        /// <summary>Sort-Me leftovers are never quiet: an explicit order reports all of them,
        /// a run of its own reports each one only the first time it shows up.</summary>
        private List<string> SortMeLines(ChestSortPlan plan, List<ChestSortSite> sites, bool explicitRequest)
        {
            // status holds the keys of items left in Sort-Me chests. The pseudo-key "take:SortMe"
            // is added when a Sort-Me chest was skipped for lack of a take right.
            var status = plan.SortMeLeft.Select(l => l.Key).ToList();
            if (sites.Any(s => s.Model.Skip == ChestSortSkip.NoRight && s.Model.Hint == ChestSortCategory.SortMe))
            {
                status.Add("take:SortMe");
            }
            // Fresh keeps only keys not yet in sortMeAnnounced. Explicit orders ignore this filter
            // and report the full status list.
            var fresh = ChestSortMeNag.Fresh(sortMeAnnounced, status);
            var say = explicitRequest ? status : fresh;
            var lines = new List<string>();
            if (say.Contains("take:SortMe"))
            {
                lines.Add(T("chestsort.sortme.take"));
            }
            // Items with no matching chest are merged into one line naming their categories; items
            // blocked by full chests or missing rights get one line each, capped at three apiece.
            var plain = plan.SortMeLeft.Where(l => l.Reason == ChestSortLeftReason.NoChest && say.Contains(l.Key))
                .Select(l => CategoryName(l.Category)).ToList();
            if (plain.Count > 0)
            {
                lines.Add(T("chestsort.sortme.none", string.Join(", ", plain), ChestSortSettings.LabelKeyName));
            }
            foreach (var l in plan.SortMeLeft.Where(l => l.Reason == ChestSortLeftReason.Full && say.Contains(l.Key)).Take(3))
            {
                lines.Add(T("chestsort.sortme.full", CategoryName(l.Category)));
            }
            foreach (var l in plan.SortMeLeft.Where(l => l.Reason == ChestSortLeftReason.NoRight && say.Contains(l.Key)).Take(3))
            {
                lines.Add(T("chestsort.sortme.right", CategoryName(l.Category)));
            }
            return lines;
        }

        /// <summary>
        /// Aborts on request using the why-index into the chestsort.why list. If nothing is carried
        /// the run ends at once; otherwise it stays active so the remaining steps can bring the
        /// items back.
        /// </summary>
        internal void Cancel(int why)
        {
            if (run == null)
            {
                return;
            }
            abortedAt = Time.time;
            carriedAtStop = run.Carrying;
            run.Abort(Words("chestsort.why", why));
            if (!run.Carrying)
            {
                Finish();
            }
        }

        /// <summary>
        /// Keeps a paused run alive: refreshing lastDriven holds off the stale abort, and for an
        /// aborted run it restarts the return grace.
        /// </summary>
        internal void Hold()
        {
            if (run == null)
            {
                return;
            }
            lastDriven = Time.time;
            if (run.Aborted)
            {
                abortedAt = Time.time;
            }
        }

        /// <summary>
        /// Called each tick by the controller. It returns true while the run wants control, and
        /// sets destination, stopDistance and moves when a walk is needed. It may also start an
        /// automatic run when the companion idles at home.
        /// </summary>
        internal bool Drive(float dt, SurvivalNeeds needs, bool idleAtHome,
            out Vector3 destination, out float stopDistance, out string status, out bool moves)
        {
            destination = transform.position;
            stopDistance = 1.5f;
            status = "";
            moves = false;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }

            // No run: consider an automatic start, but only when idle at home, auto-sort is on and
            // no survival need is pressing.
            if (run == null)
            {
                if (!idleAtHome || !ChestSortSettings.AutoSort || needs.UnsafeEnvironment
                    || needs.RequiresShelter || needs.RequiresUnloading || body.IsDead())
                {
                    return false;
                }
                double now = Time.timeAsDouble;
                // The first idle call only schedules the first attempt one minute ahead.
                if (nextAuto < 0f)
                {
                    nextAuto = now + 60.0;
                }
                if (now < nextAuto || economy == null || !economy.ReadyForControl)
                {
                    return false;
                }
                // A failed automatic start waits ten minutes before the next try.
                if (!Begin(false, out _))
                {
                    nextAuto = now + 600.0;
                    return false;
                }
                try
                {
                    body.TellCommander(body.Status);
                }
                catch (Exception)
                {
                }
            }

            lastDriven = Time.time;
            if (run == null)
            {
                return false;
            }
            // Abort checks in priority order, each giving its why-index: a new command or mode
            // change (0), an unsafe environment (1), a shelter need (2), overall age (3), and an
            // automatic run no longer idle at home (0). Aborting only marks the run; the loop
            // below keeps following run.Current.
            if (!run.Aborted)
            {
                long now = view.GetZDO().GetLong("lc_last_command", 0L);
                if (now != nonce || body.Mode != modeAtStart)
                {
                    Abort(0);
                }
                else if (needs.UnsafeEnvironment)
                {
                    Abort(1);
                }
                else if (needs.RequiresShelter)
                {
                    Abort(2);
                }
                else if (Time.time - startedAt > TotalSeconds)
                {
                    Abort(3);
                }
                else if (!explicitOrder && !idleAtHome)
                {
                    Abort(0);
                }
            }

            // Up to four steps are handled per call, so failed or instantly completed steps can be
            // passed without waiting a tick, while a chain of failures still cannot spin forever.
            for (int guard = 0; guard < 4 && run != null; guard++)
            {
                var current = run.Current;
                if (current.Kind == ChestSortStepKind.Finished)
                {
                    Finish();
                    return false;
                }
                var container = ChestSortWorld.Resolve(current.Chest);
                // A walk step fails if the chest is gone or the time limit or approach book gives
                // up. It succeeds once the chest is both reached and visible; otherwise it returns
                // a destination with moves set.
                if (current.Kind == ChestSortStepKind.Walk)
                {
                    if (container == null)
                    {
                        Next(run, false, 0);
                        continue;
                    }
                    if (ChestSortWorld.Reached(body, container) && ChestSortWorld.Visible(body, container))
                    {
                        Next(run, true, 0);
                        continue;
                    }
                    if (Time.time - stepSince > WalkSeconds)
                    {
                        Next(run, false, 0);
                        continue;
                    }
                    if (WalkToChest(container, current, out destination, out stopDistance, out string walkNote)
                        == WorkApproachVerdict.GiveUp)
                    {
                        Next(run, false, 0);
                        continue;
                    }
                    moves = true;
                    status = walkNote.Length > 0 ? walkNote : StatusLine(current);
                    return true;
                }

                status = StatusLine(current);
                // Operations are paced by nextOp, which Perform sets after every transfer or tidy.
                if (Time.time < nextOp)
                {
                    return true;
                }
                if (container == null)
                {
                    Next(run, false, 0);
                    continue;
                }
                // Re-validate the chest just before acting, since it may have changed since the
                // scan.
                var skip = ChestSortWorld.Recheck(body, container, true);
                if (skip == ChestSortSkip.InUse)
                {
                    // Someone else has the chest open: wait a little before passing it by.
                    if (current.Returning || Time.time - stepSince < UseWaitSeconds)
                    {
                        return true;
                    }
                }
                // After the wait, the in-use chest is recorded with the approach book and the step
                // fails through the general skip branch below.
                if (skip == ChestSortSkip.InUse)
                {
                    NoteChestInUse(container);
                }
                if (skip != ChestSortSkip.None)
                {
                    Next(run, false, 0);
                    continue;
                }
                // One transfer per call; the next happens no sooner than nextOp.
                Perform(current, container);
                return true;
            }

            // The four-step guard ran out: stay in control and report the current step.
            status = run != null ? StatusLine(run.Current) : status;
            return run != null;
        }

        /// <summary>
        /// Created on first use for this body and reused afterwards.
        /// </summary>
        private WorkApproachBook Approach { get { return approach ?? (approach = WorkApproachBook.For(body)); } }

        /// <summary>
        /// Falls back to walking straight to the chest with stop 1.5 when its network view is
        /// unusable. Otherwise the approach book chooses the destination and may answer GiveUp;
        /// returning steps pass false as the second argument.
        /// </summary>
        private WorkApproachVerdict WalkToChest(Container container, ChestSortStep step,
            out Vector3 destination, out float stop, out string note)
        {
            destination = container.transform.position;
            stop = 1.5f;
            note = "";
            var view = ChestSortWorld.ViewOf(container);
            if (view == null || !view.IsValid())
            {
                return WorkApproachVerdict.Walk;
            }
            var position = container.transform.position;
            return Approach.Walk(new WorkTarget(view.GetZDO().m_uid, view.transform, position,
                position.y, 2.5f, stop, 0.3f, WorkTargetKind.Chest),
                !step.Returning, out destination, out stop, out note);
        }

        private void NoteChestInUse(Container container)
        {
            var view = ChestSortWorld.ViewOf(container);
            if (view != null && view.IsValid())
            {
                Approach.NoteInUse(view.GetZDO().m_uid);
            }
        }

        /// <summary>
        /// Shows the item's display name, or its prefab when the name is empty, plus the running
        /// unit count, for example " (12)", once any units have moved.
        /// </summary>
        private string StatusLine(ChestSortStep step)
        {
            string what = step.Move != null
                ? (step.Move.Name.Length > 0 ? step.Move.Name : step.Move.Prefab)
                : (step.Kind == ChestSortStepKind.Tidy ? T("chestsort.status.tidy") : "");
            string units = run != null && run.UnitsMoved > 0 ? " (" + run.UnitsMoved.ToString(CultureInfo.InvariantCulture) + ")" : "";
            return T("chestsort.status", what, units);
        }

        /// <summary>
        /// Marks the run aborted once with a why-index reason. Unlike Cancel it never finishes the
        /// run, and a second call is ignored.
        /// </summary>
        private void Abort(int why)
        {
            if (run == null || run.Aborted)
            {
                return;
            }
            abortedAt = Time.time;
            carriedAtStop = run.Carrying;
            run.Abort(Words("chestsort.why", why));
        }

        /// <summary>
        /// Resetting stepSince makes the walk timeout and the in-use wait measure each step on its
        /// own. Finish runs only when the completed run is still the active one, so a run replaced
        /// in the meantime is not finished twice.
        /// </summary>
        private void Next(ChestSortRun current, bool ok, int units)
        {
            current.Complete(ok, units);
            stepSince = Time.time;
            if (current.Finished && ReferenceEquals(current, run))
            {
                Finish();
            }
        }

        /// <summary>
        /// Performs one take, put or tidy on the chest. nextOp is set first so even a failed
        /// operation paces the next one. Each take or put rewrites the ledger so items in the pack
        /// survive a reload; an exception fails the step.
        /// </summary>
        private void Perform(ChestSortStep step, Container container)
        {
            var current = run;
            nextOp = Time.time + ChestSortSettings.SecondsBetweenOperations;
            try
            {
                // Take moves into the companion's inventory, limited by its carry weight, with
                // SavePack as the persistence check; units taken are counted as given by the
                // chest.
                if (step.Kind == ChestSortStepKind.Take)
                {
                    int took = ChestSortTransfer.Move(container.GetInventory(), body.GetInventory(),
                        step.Move, step.Units, true, out string why,
                        null, SavePack, body.MaxCarryWeight());
                    if (took > 0)
                    {
                        Count(given, step.Chest, step.Move, took);
                    }
                    Next(current, took > 0, took);
                    WriteLedger();
                    return;
                }
                // Put moves out of the companion's inventory with ReleaseCarried so equipped items
                // can be freed and a fixed 300 as the last argument; placed units are counted as
                // received.
                if (step.Kind == ChestSortStepKind.Put)
                {
                    int placed = ChestSortTransfer.Move(body.GetInventory(), container.GetInventory(),
                        step.Move, step.Units, false, out string why,
                        ReleaseCarried, SavePack, 300f);
                    if (placed > 0)
                    {
                        Count(received, step.Chest, step.Move, placed);
                    }
                    Next(current, placed > 0, placed);
                    WriteLedger();
                    return;
                }
                bool tidied = ChestSortTransfer.Tidy(container.GetInventory(), out string tidyWhy);
                Next(current, tidied, 0);
            }
            catch (Exception)
            {
                Next(current, false, 0);
                WriteLedger();
            }
        }

        /// <summary>
        /// Tries to unequip an item about to be deposited; answers true only if the item ended up
        /// unequipped, and false on any exception.
        /// </summary>
        private bool ReleaseCarried(ItemDrop.ItemData item)
        {
            try
            {
                body.UnequipItem(item, false);
            }
            catch (Exception)
            {
                return false;
            }
            return !item.m_equipped;
        }

        /// <summary>
        /// Saves the companion, then confirms that the stored inventory bytes match the expected
        /// snapshot. A persistence error or a mismatch returns false.
        /// </summary>
        private bool SavePack(byte[] expected)
        {
            body.SaveState();
            return !body.PersistenceError
                && EconomyInventory.SavedMatchesSnapshot(body.GetInventory(),
                    view.GetZDO().GetByteArray("lc_inventory_v1", null), expected);
        }

        /// <summary>
        /// Tallies per chest key in slots, not units: ChestSortBudget.Slots converts the unit count
        /// using the item's max stack.
        /// </summary>
        private static void Count(Dictionary<string, int> map, string key, ChestSortMove move, int units)
        {
            map[key] = (map.TryGetValue(key, out int value) ? value : 0) + ChestSortBudget.Slots(units, move.MaxStack);
        }

        /// <summary>
        /// Stores the carried entries plus the stranded items, and writes the ZDO only when the
        /// text changed, so repeated calls cause no needless network updates.
        /// </summary>
        private void WriteLedger()
        {
            if (run == null)
            {
                return;
            }
            try
            {
                string text = ChestSortRules.FormatLedger(run.CarriedEntries.Concat(run.Stranded));
                if (view != null && view.IsValid() && view.IsOwner()
                    && view.GetZDO().GetString(LedgerKey, "") != text)
                {
                    view.GetZDO().Set(LedgerKey, text);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears run before anything else, so any call made from here finds no run. The report,
        /// chosen by outcome, is a restore, an abort with moved/planned counts, stacks moved, or
        /// chests tidied. Stranded items, shortfalls and skips are appended after it.
        /// </summary>
        private void Finish()
        {
            var finished = run;
            run = null;
            if (finished == null)
            {
                return;
            }
            // Tells the doer through TakeNavigationReset to drop destinations left over from the
            // run.
            navigationReset = true;
            int moved = finished.UnitsMoved;
            // Planned never shows below moved: planning 10 and moving 12 reports 12/12.
            int planned = Math.Max(finished.Planned, moved);
            var parts = new StringBuilder();
            if (finished.AbortReason == "restore")
            {
                if (finished.Stranded.Count == 0)
                {
                    parts.Append(T("chestsort.restored"));
                }
            }
            else if (finished.Aborted)
            {
                parts.Append(T("chestsort.abort", ReasonText(finished.AbortReason), moved, planned));
                if (carriedAtStop && finished.Stranded.Count == 0)
                {
                    parts.Append(' ').Append(T("chestsort.restored"));
                }
            }
            else if (finished.StacksMoved > 0)
            {
                parts.Append(T("chestsort.done", ChestSortTexts.Stacks(finished.StacksMoved, English),
                    ChestSortTexts.ChestsAcross(finished.ChestsTouched.Count, English)));
            }
            else
            {
                parts.Append(T("chestsort.done.tidy", finished.ChestsTidied));
            }
            if (finished.Stranded.Count > 0)
            {
                parts.Append(T("chestsort.stranded", string.Join(", ",
                    finished.Stranded.Select(s => (s.Item1.Name.Length > 0 ? s.Item1.Name : s.Item1.Prefab) + " x" + s.Item2.ToString(CultureInfo.InvariantCulture)))));
            }
            // The shortfall counts unplaced items from planning plus failed steps, and is only
            // shown for runs that were not aborted.
            int shortfall = finished.Aborted ? 0 : unplaced + finished.Skipped;
            if (shortfall > 0)
            {
                parts.Append(T("chestsort.unplaced", shortfall));
            }
            if (skippedChests > 0 && explicitOrder && !finished.Aborted)
            {
                parts.Append(T("chestsort.skipped", skippedChests));
            }
            string text = parts.ToString().Trim();
            body.Status = text;
            WriteLedgerAfterFinish(finished);
            // Whatever the outcome, the next automatic run waits ten minutes after this one.
            if (!explicitOrder)
            {
                nextAuto = Time.timeAsDouble + 600.0;
            }
            // Quiet automatic runs that moved nothing and were not aborted are not reported to the
            // commander.
            if (explicitOrder || finished.UnitsMoved > 0 || finished.Aborted)
            {
                try { body.TellCommander(text); }
                catch (Exception) { }
            }
            try
            {
                CompanionStatusReporter.Note(this, ActivityHintKind.Finished, text);
            }
            catch (Exception) { }
            QueueNotes(finished, text);
            UnityEngine.Debug.Log("[LivingCompanion] ChestSort: " + text + " | "
                + plannedMoves.ToString(CultureInfo.InvariantCulture) + " moves planned, moved "
                + moved.ToString(CultureInfo.InvariantCulture) + "/" + planned.ToString(CultureInfo.InvariantCulture)
                + " units, stacks " + finished.StacksMoved.ToString(CultureInfo.InvariantCulture)
                + ", tidied " + finished.ChestsTidied.ToString(CultureInfo.InvariantCulture)
                + ", stranded " + finished.Stranded.Count.ToString(CultureInfo.InvariantCulture)
                + ", skipped " + finished.Skipped.ToString(CultureInfo.InvariantCulture)
                + ", retried " + finished.Retried.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// After a finish only stranded items remain in the ledger, so a later load does not try to
        /// return items already placed.
        /// </summary>
        private void WriteLedgerAfterFinish(ChestSortRun finished)
        {
            try
            {
                string text = ChestSortRules.FormatLedger(finished.Stranded);
                if (view != null && view.IsValid() && view.IsOwner()
                    && view.GetZDO().GetString(LedgerKey, "") != text)
                {
                    view.GetZDO().Set(LedgerKey, text);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps internal abort reasons to why-list entries: "trips" and "steps" share index 7 and
        /// "grace" uses 3. Any other reason is shown as its raw text.
        /// </summary>
        private static string ReasonText(string reason)
        {
            return reason == "trips" ? Words("chestsort.why", 7)
                : reason == "steps" ? Words("chestsort.why", 7)
                : reason == "grace" ? Words("chestsort.why", 3)
                : reason;
        }

        /// <summary>
        /// Ends a run on the companion's death. The lost count adds units still carried to those
        /// already stranded, and the report uses why-index 8.
        /// </summary>
        private void EndByDeath()
        {
            var finished = run;
            run = null;
            if (finished == null)
            {
                return;
            }
            // The dead cannot finish a walk: whatever was being carried is gone with the
            // backpack, so the ledger is cleared before a restore could act on it.
            try
            {
                if (view.GetZDO().GetString(LedgerKey, "").Length > 0)
                {
                    view.GetZDO().Set(LedgerKey, "");
                }
            }
            catch (Exception) { }
            // Here planned is likewise at least moved, matching the report in Finish.
            int moved = finished.UnitsMoved;
            int planned = Math.Max(finished.Planned, moved);
            int lost = finished.CarriedUnits + finished.Stranded.Sum(s => s.Item2);
            string lostText = lost.ToString(CultureInfo.InvariantCulture) + (English ? " units" : " шт.");
            string text = (T("chestsort.abort", Words("chestsort.why", 8), moved, planned)
                + (lost > 0 ? T("chestsort.stranded", lostText) : "")).Trim();
            body.Status = text;
            if (!explicitOrder)
            {
                nextAuto = Time.timeAsDouble + 600.0;
            }
            try { body.TellCommander(text); }
            catch (Exception) { }
            UnityEngine.Debug.Log("[LivingCompanion] ChestSort: " + text
                + " | died mid-run, " + lost.ToString(CultureInfo.InvariantCulture) + " units left in the pack");
        }

        /// <summary>
        /// Builds one dialogue note for the run. At most eight chest keys are listed in ordinal
        /// order, each as "label: +received/-given" in slots, with the category name used when the
        /// plan assigned one.
        /// </summary>
        private void QueueNotes(ChestSortRun finished, string line)
        {
            string eventId = "chestsort:" + Guid.NewGuid().ToString("N");
            var lines = new List<string>();
            foreach (var key in received.Keys.Concat(given.Keys).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).Take(8))
            {
                assigned.TryGetValue(key, out var category);
                string label = category != ChestSortCategory.Unlabeled ? CategoryName(category) : key;
                received.TryGetValue(key, out var got);
                given.TryGetValue(key, out var put);
                lines.Add(label + ": +" + got.ToString(CultureInfo.InvariantCulture) + "/-" + put.ToString(CultureInfo.InvariantCulture));
            }
            // Without any per-chest counts the final report line is used as the note.
            string note = lines.Count > 0 ? T("chestsort.note", string.Join("; ", lines)) : line;
            // Only runs that moved or tidied something queue a note; longer text is cut to 179
            // characters plus an ellipsis, 180 in all.
            if (finished.UnitsMoved > 0 || finished.ChestsTidied > 0)
            {
                notes.Add((eventId, note.Length <= 180 ? note : note.Substring(0, 179) + "…", 0));
            }
        }

        /// <summary>
        /// Every frame it polls label keys and the category file, restores the ledger once after
        /// load, and ends or times out the run. It also sends at most one queued note per second.
        /// </summary>
        private void Update()
        {
            ChestLabelKeys.Poll();
            ChestCategoryFile.Tick(false);
            if (view == null || !view.IsValid())
            {
                return;
            }
            // When ownership moves away the run is dropped without finishing, so the stored ledger
            // stays in the ZDO.
            if (!view.IsOwner())
            {
                run = null;
                return;
            }
            if (!ledgerChecked && !body.IsDead() && ZNet.instance != null)
            {
                RestoreLedger();
            }

            if (run != null)
            {
                if (body.IsDead())
                {
                    EndByDeath();
                }
                else
                {
                    // A run not driven for 20 seconds is aborted: reason 1 if the command stamp is
                    // unchanged, 0 if a newer command arrived.
                    if (!run.Aborted && Time.time - lastDriven > StaleSeconds)
                    {
                        Abort(view.GetZDO().GetLong("lc_last_command", 0L) == nonce ? 1 : 0);
                    }
                    // An aborted run still not done after the grace period gives up, and its
                    // ledger is rewritten before Finish keeps only stranded items.
                    if (run.Aborted && Time.time - abortedAt > ReturnGraceSeconds)
                    {
                        run.GiveUp();
                        WriteLedger();
                        Finish();
                    }
                }
            }

            // Tries the head note through the dialogue component. It is dropped on success or
            // after 30 failed attempts; otherwise the attempt count goes up and it is retried a
            // second later.
            if (notes.Count > 0 && Time.time >= nextNote)
            {
                nextNote = Time.time + 1f;
                var companionDialogue = GetComponent<CompanionDialogue>();
                var entry = notes[0];
                if (companionDialogue != null && companionDialogue.EnsureVerifiedGameEvent(
                        entry.Line, MemoryGameEvent.WorkCompleted, body.Commander, entry.Fallback))
                {
                    notes.RemoveAt(0);
                }
                else if (entry.Waited >= 30)
                {
                    notes.RemoveAt(0);
                }
                else
                {
                    notes[0] = (entry.Line, entry.Fallback, entry.Waited + 1);
                }
            }
        }

        private void RestoreLedger()
        {
            // One attempt per load: a ledger left by an interrupted run is picked up again as a
            // run that brings the carried items back.
            ledgerChecked = true;
            try
            {
                var ledger = ChestSortRules.ParseLedger(view.GetZDO().GetString(LedgerKey, ""));
                // A ledger that parses to nothing but is not empty is cleared, so unreadable text
                // does not linger.
                if (ledger.Count == 0)
                {
                    if (view.GetZDO().GetString(LedgerKey, "").Length > 0)
                    {
                        view.GetZDO().Set(LedgerKey, "");
                    }
                    return;
                }
                // A run already in progress keeps its place and the ledger stays as it is.
                if (run != null)
                {
                    return;
                }
                // The restored run counts as explicit: it is not aborted for leaving home and its
                // result is told to the commander.
                run = ChestSortRun.Restore(ledger);
                explicitOrder = true;
                modeAtStart = body.Mode;
                nonce = view.GetZDO().GetLong("lc_last_command", 0L);
                startedAt = lastDriven = stepSince = Time.time;
                // abortedAt starts now, so if the restored run counts as aborted its return grace
                // runs from the load.
                abortedAt = Time.time;
                plannedMoves = 0;
                unplaced = 0;
                skippedChests = 0;
                received.Clear();
                given.Clear();
                assigned.Clear();
            }
            catch (Exception) { }
        }
    }
}
