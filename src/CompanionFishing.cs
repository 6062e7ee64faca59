/*
 * Runs a bounded fishing order for a companion, either spoken by the commander through Order or
 * started by a scheduler through BeginLull. TryStart checks settings, commander, ownership, mode,
 * danger, rod, bait and weight before it creates a FishingOrderRun that holds the goal and the
 * cast budget. Each Drive call builds a FishingOrderInput snapshot, asks the run for its next step
 * and carries that step out: it prepares the rod, searches for a shore spot near a fish, walks
 * there, or starts a cast through the FishingDriver. Drive, SearchSpot and TakeNavigationReset
 * share the site, the search timer and the navigation flag. FinishRun clears all of this, writes a
 * summary and queues a memory entry, which Update then delivers to dialogue with retries.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Catches a bounded number of fish with a normal rod, vanilla bait and the vanilla fish AI.
    public sealed class CompanionFishing : MonoBehaviour
    {
        /// <summary>
        /// Result line of the most recently finished run, produced by FinishRun; it stays empty
        /// until a run has ended, and StatusText appends it.
        /// </summary>
        private string lastSummary = "";
        /// <summary>
        /// Latest reason the current run stalled, taken from the driver status or from a failed
        /// search; TryStart resets it, and FinishRun appends it in parentheses only when the goal
        /// was not met.
        /// </summary>
        private string lastRefusal = "";
        /// <summary>
        /// Pending memory entries of the form "fishing:&lt;guid&gt;|content"; Update sends the
        /// first entry, one attempt per second.
        /// </summary>
        private readonly List<string> memory = new List<string>();
        private CompanionHumanoid body;
        private ZNetView view;
        /// <summary>
        /// A non-null run means an order is active; Active, OwnsHands and most of Drive key off it.
        /// </summary>
        private FishingOrderRun run;
        /// <summary>
        /// Set when the scheduler started the current run; lullCaught keeps that run's catch after
        /// run is cleared, so LullCaught can still report it.
        /// </summary>
        private bool lullRun;
        private int lullCaught;
        /// <summary>
        /// Value of the ZDO "lc_last_command" captured at start; Observe compares it to the live
        /// value, and a difference makes CommandCurrent false.
        /// </summary>
        private long runNonce;
        /// <summary>
        /// Taken from the static counter, so each started run in this process gets a distinct token
        /// to pass to the driver's Begin.
        /// </summary>
        private long runToken;
        private static long tokenSerial;
        /// <summary>
        /// Raised whenever the destination changes (start, new site, finish); TakeNavigationReset
        /// reads and clears it once.
        /// </summary>
        private bool navigationReset;
        /// <summary>
        /// Makes the reload reconciliation in Update happen only once per component.
        /// </summary>
        private bool reconciled;
        /// <summary>
        /// Driver StopSerial last seen; when the value changes, the driver has stopped since then
        /// and Drive reads its refusal.
        /// </summary>
        private int lastStopSerial;
        /// <summary>
        /// Time.time before which the Search step does nothing: 1 s after a search, 0.5 s after a
        /// failed cast.
        /// </summary>
        private float nextSearch;
        private float memoryRetry;
        /// <summary>
        /// ObjectDB that the fishPrefabs list was built from; a different database forces a
        /// rebuild.
        /// </summary>
        private static ObjectDB fishPrefabsOf;
        private static readonly List<string> fishPrefabs = new List<string>();
        private int memoryAttempts;
        /// <summary>
        /// Current standing spot and target fish; null means a search is needed.
        /// </summary>
        private Site site;

        private const int FishLimit = 6; // candidate fish examined per search
        /// <summary>
        /// Twelve steps of 30 degrees each cover the full circle around a fish.
        /// </summary>
        private const int AngleSteps = 12;
        /// <summary>
        /// Maximum number of pathfinding queries per search before giving up.
        /// </summary>
        private const int PathCheckLimit = 10;
        /// <summary>
        /// Seconds after FoundAt when a site is treated as stale.
        /// </summary>
        private const float SiteLifetime = 25f;
        private const float FishDrift = 8f; // site abandoned if the fish moves beyond this
        /// <summary>
        /// Ring distances from the fish at which standing points are probed: 3 rings times 12
        /// angles gives 36 probes per fish, and up to 216 for the six nearest fish.
        /// </summary>
        private static readonly float[] Radii = {5.5f, 8f, 10.5f};

        public bool Active { get { return run != null; } }
        public bool OwnsHands { get { return run != null; } }
        public string LastSummary { get { return lastSummary; } }
        /// <summary>
        /// Looked up on every access and may be null; Drive and TryStart use
        /// FishingSettings.EnsureFor instead.
        /// </summary>
        internal FishingDriver Driver { get { return GetComponent<FishingDriver>(); } }

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Returns localized text for a key known to FishingTexts; an unknown key comes back
        /// unchanged.
        /// </summary>
        private static string T(string key)
        {
            FishingTexts.Entry e;
            return FishingTexts.TryGet(key, out e) ? CompanionLocalization.Text(key, e.Ru, e.En) : key;
        }

        /// <summary>
        /// Formats with the invariant culture; if the pattern does not fit the arguments, the
        /// unformatted text is returned instead of throwing.
        /// </summary>
        private static string F(string key, params object[] args)
        {
            string s = T(key);
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, s, args); }
            catch (FormatException) { return s; }
        }

        /// <summary>
        /// Upper-cases the first character; an empty string is returned as is.
        /// </summary>
        private static string Cap(string text)
        {
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        // Every fishing refusal reply is capitalised and ends with a full stop; one is appended
        // when the line does not already end with it.
        private static DialogueExecutionResult Refuse(string key)
        {
            string s = Cap(T(key));
            return DialogueExecutionResult.Rejected(s.EndsWith(".", StringComparison.Ordinal) ? s : s + ".");
        }

        // Only a valid network view owned by this machine.
        private bool Owned { get { return view != null && view.IsValid() && view.IsOwner(); } }

        // Anything ambiguous refuses instead of half-starting.
        private static bool ModeAllowsOrder(CompanionMode mode)
        {
            return mode == CompanionMode.Follow || mode == CompanionMode.Stay
                || mode == CompanionMode.Guard;
        }

        /// <summary>
        /// Returns a refusal key, or "" when the basic preconditions hold: the feature is on, the
        /// local living player is the companion's commander, the companion is interactable, owned
        /// here, state-ready and free of persistence or survival failure, and ZNet reports no peer
        /// connections.
        /// </summary>
        private string Gate(Player player)
        {
            if (!FishingSettings.Enabled) return "fishing.refuse.disabled";
            if (player == null || player != Player.m_localPlayer || player.IsDead()
                || player.GetPlayerID() != body.Commander || !body.CanInteractLocally()
                || !Owned || !body.StateReady || body.PersistenceError || body.Survival.Failed
                || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0)
                return "fishing.refuse.notready";
            return "";
        }

        /// <summary>
        /// True when any sibling work component is present and active, or the goal loop is open; a
        /// missing component counts as idle.
        /// </summary>
        private bool OtherWorkActive()
        {
            return GetComponent<CompanionFarm>()?.Active == true
                || GetComponent<CompanionTerraform>()?.Active == true
                || GetComponent<CompanionChestSort>()?.Active == true
                || GetComponent<CompanionRepair>()?.Active == true
                || GetComponent<CompanionSmelter>()?.Active == true
                || GetComponent<CompanionHaul>()?.Active == true
                || GetComponent<ProgressionDriver>()?.Active == true
                || GetComponent<CompanionGoalLoop>()?.Open == true;
        }

        /// <summary>
        /// Applies Gate, then the busy, mode, night and danger checks in that order; the first
        /// failing key is returned.
        /// </summary>
        private string OrderGate(Player player)
        {
            string gate = Gate(player);
            if (gate.Length != 0) return gate;
            SurvivalNeeds n = body.Survival.Needs;
            if (run != null || OtherWorkActive()) return "fishing.refuse.busy";
            if (!ModeAllowsOrder(body.Mode)) return "fishing.refuse.mode";
            if (FishingSettings.DaylightOnly && EnvMan.IsNight()) return "fishing.refuse.night";
            if (n.UnsafeEnvironment || n.RequiresRecovery || n.RequiresShelter
                || body.InAttack() || body.IsSwimming()
                || (GetComponent<CompanionAI>()?.RealThreatsNow ?? 0) > 0)
                return "fishing.refuse.danger";
            return "";
        }

        /// <summary>
        /// Spoken order entry. An active lull run is cancelled first and LullReplaced is set; the
        /// lull stays cancelled even if TryStart then refuses. The reply carries the goal, the cast
        /// budget and, when the spoken count was cut down, the clamp note.
        /// </summary>
        internal DialogueExecutionResult Order(Player player, int spoken)
        {
            if (run != null && lullRun)
            {
                FinishRun(FishingOrderEnd.Cancelled);
                LullReplaced = true; // the fisher steps aside; the returning score falls back to guarding
            }
            int goal;
            bool clamped;
            string refusal = TryStart(player, spoken, false, out goal, out clamped);
            if (refusal.Length != 0) return Refuse(refusal);
            return DialogueExecutionResult.Accepted(F("fishing.order.accepted", goal,
                FishingSettings.MaxCasts, clamped ? F("fishing.order.clamped", goal) : ""));
        }

        // Scheduler entry point; applies the same gate and start a spoken catch order would.
        internal bool BeginLull(int goal, out string refusal)
        {
            int ignored;
            bool ignored2;
            string refusalKey = TryStart(Player.m_localPlayer, goal, true, out ignored, out ignored2);
            refusal = refusalKey.Length == 0 ? "" : T(refusalKey);
            return refusalKey.Length == 0;
        }

        internal bool LullActive { get { return run != null && lullRun; } }
        internal int LullCaught { get { return run != null && lullRun ? run.Caught : lullCaught; } }
        internal bool LullReplaced { get; private set; }

        /// <summary>
        /// Cancels only a scheduler run; a spoken order is left running.
        /// </summary>
        internal void EndLull()
        {
            if (run != null && lullRun) FinishRun(FishingOrderEnd.Cancelled);
        }

        /// <summary>
        /// Runs every check before anything is allocated, so a refusal leaves no run behind. On
        /// success it records the nonce, a fresh token and the driver's current StopSerial, and
        /// clears the site and search timer so the first Drive searches at once.
        /// </summary>
        private string TryStart(Player player, int spoken, bool lull, out int goal, out bool clamped)
        {
            goal = 0;
            clamped = false;
            string refusal = OrderGate(player);
            if (refusal.Length != 0) return refusal;
            FishingDriver driver = FishingSettings.EnsureFor(body);
            if (driver == null) return "fishing.refuse.notready";
            if (driver.CatchHeld) return "fishing.refuse.held";
            // Core classification decides; native only needs the bindings present.
            if (!FishingSettings.InstallPatches()) return "fishing.refuse.nobinding";
            // PrepareRod(false) only reports rod state here; Drive later calls it with true for
            // the PrepareRod step.
            FishingRodState rod = driver.PrepareRod(false);
            if (rod == FishingRodState.Missing) return "fishing.refuse.norod";
            if (rod == FishingRodState.Broken) return "fishing.refuse.rodbroken";
            if (rod == FishingRodState.Unsupported) return "fishing.refuse.norodparts";
            if (driver.CountBait() < 1) return "fishing.refuse.nobait";
            if (Overweight()) return "fishing.refuse.full";
            // FishingBudget caps the spoken count at MaxCatch and reports through clamped whether
            // it did.
            goal = FishingBudget.Goal(spoken, FishingSettings.MaxCatch, out clamped);
            run = new FishingOrderRun(goal, FishingSettings.MaxCasts, Time.timeAsDouble);
            runNonce = view.GetZDO().GetLong("lc_last_command", 0L);
            runToken = ++tokenSerial;
            lullRun = lull;
            if (lull)
            {
                lullCaught = 0;
                LullReplaced = false;
            }
            // Stops that happened before this start must not be read as refusals of the new run.
            lastStopSerial = driver.StopSerial;
            lastRefusal = "";
            site = null;
            nextSearch = 0f;
            navigationReset = true;
            CompanionDiagnostics.Record(body, "fishing",
                (lull ? "lull run accepted goal=" : "order accepted goal=") + goal
                + " casts=" + FishingSettings.MaxCasts + " " + driver.DescribeRod());
            return "";
        }

        // Compact fisher facts for the checker. False when the driver is unavailable or a catch
        // is held, which a caller must satisfy by refusing the task.
        internal bool LullFacts(out bool rodReady, out int bait, out bool overweight, out bool waterNear)
        {
            rodReady = false;
            bait = 0;
            overweight = Overweight();
            waterNear = false;
            FishingDriver driver = FishingSettings.EnsureFor(body);
            if (driver == null || driver.CatchHeld) return false;
            FishingRodState state = driver.PrepareRod(false);
            rodReady = state != FishingRodState.Missing
                && state != FishingRodState.Broken && state != FishingRodState.Unsupported;
            bait = driver.CountBait();
            waterNear = rodReady && bait > 0 && FishTakesBaitNear(driver);
            return true;
        }

        // A loaded, free fish in its swim depth that some packed bait can attract, inside the
        // walk-plus-cast reach.
        private bool FishTakesBaitNear(FishingDriver d)
        {
            double cast;
            if (!d.TryCastLimit(out cast)) return false;
            double reach = FishingSettings.MaxWalk + cast + 4d;
            int examined = 0;
            foreach (IMonoUpdater instance in Fish.Instances)
            {
                if (++examined > 64) break;
                Fish fish = instance as Fish;
                float waterLevel, fishY;
                if (fish == null || fish.IsHooked() || fish.IsOutOfWater()) continue;
                if (Vector3.Distance(transform.position, fish.transform.position) > reach) continue;
                if (!FishingNative.TryWater(fish, fish.transform.position, out waterLevel, out fishY))
                    continue;
                if (BestChance(fish) <= 0) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds an ordinally sorted list of item prefab names that carry both Fish and ItemDrop,
        /// cached per ObjectDB instance. With no database the cache is cleared. When the database
        /// has more than 4096 items the list stays empty, so the next call scans again.
        /// </summary>
        internal static IReadOnlyList<string> FishPrefabs()
        {
            // Cached for the currently loaded database.
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                fishPrefabs.Clear();
                fishPrefabsOf = null;
                return fishPrefabs;
            }
            if (fishPrefabsOf == db && fishPrefabs.Count > 0) return fishPrefabs;
            fishPrefabs.Clear();
            fishPrefabsOf = db;
            if (db.m_items != null && db.m_items.Count <= 4096)
                foreach (GameObject o in db.m_items)
                    if (o != null && o.GetComponent<Fish>() != null && o.GetComponent<ItemDrop>() != null)
                        fishPrefabs.Add(o.name);
            fishPrefabs.Sort(StringComparer.Ordinal);
            return fishPrefabs;
        }

        /// <summary>
        /// Reads the catch before FinishRun clears run; with no run it returns a rejection with
        /// empty text.
        /// </summary>
        internal DialogueExecutionResult CancelByPlayer()
        {
            if (run == null) return DialogueExecutionResult.Rejected("");
            int caught = run.Caught;
            FinishRun(FishingOrderEnd.Cancelled);
            return DialogueExecutionResult.Accepted(F("fishing.cancel.done", caught));
        }

        /// <summary>
        /// Active runs report phase, catch against goal and casts against the budget; idle runs
        /// report "none" plus the last summary when one exists.
        /// </summary>
        internal string StatusText()
        {
            if (run != null)
            {
                FishingDriver driver = Driver;
                return F("fishing.status.active", T(PhaseKey(driver != null && driver.Flying)),
                    run.Caught, run.Goal, run.Casts, FishingSettings.MaxCasts);
            }
            return lastSummary.Length == 0
                ? T("fishing.status.none") : T("fishing.status.none") + F("fishing.status.last", lastSummary);
        }

        /// <summary>
        /// While the driver is flying, the fish phase is shown regardless of the run's own phase;
        /// any phase not listed also maps to fish.
        /// </summary>
        private string PhaseKey(bool flying)
        {
            if (run == null) return "fishing.phase.fish";
            if (flying) return "fishing.phase.fish";
            switch (run.Phase)
            {
                case FishingOrderPhase.Prepare: return "fishing.phase.prepare";
                case FishingOrderPhase.Search: return "fishing.phase.search";
                case FishingOrderPhase.Walk: return "fishing.phase.walk";
                case FishingOrderPhase.Cast: return "fishing.phase.cast";
            }
            return "fishing.phase.fish";
        }

        private bool Overweight()
        {
            // Carrying strictly more than 297 weight units counts as full, both for starting and
            // during a run.
            return body.GetInventory().GetTotalWeight() > 297.0;
        }

        /// <summary>
        /// Captures the run and clears shared state before doing anything else, and returns early
        /// when no run existed, so a second call does nothing. The end reason in the summary is the
        /// run's own End unless that is Unknown, in which case the passed reason is used.
        /// </summary>
        private void FinishRun(FishingOrderEnd reason)
        {
            FishingOrderRun completion = run;
            bool finishedLull = lullRun;
            run = null;
            site = null;
            navigationReset = true;
            lullRun = false;
            if (completion == null) return;
            if (finishedLull) lullCaught = completion.Caught;
            // A run that already finished keeps its own end reason; only an unfinished one is
            // stamped with this reason.
            if (!completion.Finished) completion.Cancel(reason);
            Driver?.Cancel("Fishing order ended");
            // Gives the companion its normal equipment back after the rod.
            if (!body.IsDead() && body.CanControlLocally()) body.EquipAvailable();
            lastSummary = F("fishing.result", completion.Caught, completion.Goal, completion.Casts,
                T(FishingTexts.EndKey(completion.End == FishingOrderEnd.Unknown ? reason : completion.End)))
                + (lastRefusal.Length != 0 && completion.Caught < completion.Goal ? " (" + lastRefusal + ")" : "");
            CompanionDiagnostics.Record(body, "fishing", "order ended: " + completion.End
                + " caught=" + completion.Caught + "/" + completion.Goal + " casts=" + completion.Casts
                + " searches=" + completion.Searches + " " + lastRefusal);
            // Status hint: finished when anything was caught, no tool for a missing or broken rod,
            // otherwise nothing found.
            ActivityHintKind hint = completion.Caught > 0 ? ActivityHintKind.Finished
                : (completion.End == FishingOrderEnd.NoRod || completion.End == FishingOrderEnd.RodBroken)
                    ? ActivityHintKind.NoTool : ActivityHintKind.NothingFound;
            CompanionStatusReporter.Note(this, hint, lastSummary);
            // Only runs that caught something are remembered; the text is cut at 180 characters
            // and gets a unique id.
            if (completion.Caught > 0)
            {
                string content = F("fishing.memory", lastSummary);
                memory.Add("fishing:" + Guid.NewGuid().ToString("N") + "|"
                    + (content.Length <= 180 ? content : content.Substring(0, 180)));
            }
        }

        /// <summary>
        /// Forwards to the driver whether or not an order is running.
        /// </summary>
        internal void Tick(float dt, int realThreats)
        {
            FishingDriver driver = Driver;
            if (driver != null) driver.Tick(dt, realThreats);
        }

        /// <summary>
        /// Builds the per-frame snapshot the run decides on. The commander counts as near only when
        /// the local player is alive, matches the commander id and stands within CommanderDistance.
        /// LowStamina means below max(50, half of max stamina): max 200 gives a threshold of 100,
        /// and max 80 gives 50.
        /// </summary>
        private FishingOrderInput Observe(FishingDriver d, SurvivalNeeds needs)
        {
            Player commander = Player.m_localPlayer;
            bool near = commander != null && !commander.IsDead()
                && commander.GetPlayerID() == body.Commander
                && Vector3.Distance(transform.position, commander.transform.position)
                   <= FishingSettings.CommanderDistance;
            FishingRodState rod = d.PrepareRod(false);
            // Clamped to at least 1 so the half-stamina threshold stays positive.
            float maxStamina = Math.Max(1f, body.GetMaxStamina());
            long zdoNonce = view.GetZDO().GetLong("lc_last_command", 0L);
            return new FishingOrderInput
            {
                Now = Time.timeAsDouble,
                Enabled = FishingSettings.Enabled,
                CommandCurrent = zdoNonce == runNonce,
                CommanderOk = near,
                ModeOk = ModeAllowsOrder(body.Mode),
                Danger = needs.RequiresShelter || needs.RequiresRecovery || needs.UnsafeEnvironment,
                Night = FishingSettings.DaylightOnly && EnvMan.IsNight(),
                HasRod = rod != FishingRodState.Missing && rod != FishingRodState.Broken
                    && rod != FishingRodState.Unsupported,
                RodBroken = rod == FishingRodState.Broken,
                RodReady = rod == FishingRodState.Ready,
                BaitCount = d.CountBait(),
                Overweight = Overweight(),
                LowStamina = body.Stamina < Math.Max(50.0, maxStamina * 0.5),
                TotalCaught = d.TotalCaught,
                DriverBusy = d.Flying,
                DriverHeld = d.CatchHeld,
                SiteValid = SiteStillValid(),
                AtSite = AtSite(),
                SearchDue = Time.time >= nextSearch,
            };
        }

        /// <summary>
        /// Called every frame by whoever moves the body. It returns false when there is no run or
        /// the run just ended. destination and moves are only set on the Move step, while the
        /// defaults keep the body in place.
        /// </summary>
        internal bool Drive(float dt, SurvivalNeeds needs, out Vector3 destination, out float stopDistance,
            out string status, out bool moves, out bool look, out Vector3 lookAt)
        {
            destination = transform.position;
            stopDistance = 0.6f;
            status = "";
            moves = false;
            look = false;
            lookAt = transform.position;
            if (run == null) return false;
            if (!Owned || body.IsDead())
            {
                FinishRun(FishingOrderEnd.CommanderGone);
                return false;
            }
            FishingDriver d = FishingSettings.EnsureFor(body);
            if (d == null)
            {
                FinishRun(FishingOrderEnd.Disabled);
                return false;
            }
            // A new stop from the driver records a threat interruption and keeps the driver's
            // status as the stall reason, unless the driver reported Ready.
            if (d.StopSerial != lastStopSerial)
            {
                lastStopSerial = d.StopSerial;
                if (d.LastRefusal == FishingRuntimeAdmission.Threat) run.NoteThreatInterrupt();
                if (d.Status.Length != 0 && d.LastRefusal != FishingRuntimeAdmission.Ready)
                    lastRefusal = d.Status;
            }
            FishingOrderInput input = Observe(d, needs);
            FishingOrderCommand command = run.Next(input);
            // Rest is shown instead of the phase when the driver is idle and stamina is low.
            string phase = T(!input.DriverBusy && input.LowStamina ? "fishing.phase.rest" : PhaseKey(input.DriverBusy));
            status = phase + (d.Flying ? ": " + d.Status : "");
            // Face the fish while walking, casting and fishing.
            if (site != null && (run.Phase == FishingOrderPhase.Fish || run.Phase == FishingOrderPhase.Cast
                                 || run.Phase == FishingOrderPhase.Walk))
            {
                look = true;
                lookAt = site.FishPoint;
            }
            switch (command.Step)
            {
                case FishingOrderStep.Finish:
                    FinishRun(command.End);
                    return false;
                case FishingOrderStep.PrepareRod:
                    d.PrepareRod(true);
                    return true;
                case FishingOrderStep.Search:
                    // Throttled to one search per second while the run stays in Search.
                    if (Time.time >= nextSearch)
                    {
                        nextSearch = Time.time + 1f;
                        bool found = SearchSpot(d);
                        run.NoteSearch(found);
                        // A new site changes the destination, so the navigator must drop its old
                        // path; a miss records the no-fish reason.
                        if (found) navigationReset = true;
                        else lastRefusal = T("fishing.refuse.nofish");
                    }
                    return true;
                case FishingOrderStep.Move:
                    // Before a site exists the body holds position.
                    if (site == null) return true;
                    destination = site.Point;
                    stopDistance = 0.6f;
                    moves = true;
                    return true;
                case FishingOrderStep.Cast:
                    // A failed start keeps the driver's status as the reason, drops the site and
                    // allows a new search after 0.5 s.
                    bool started = d.Begin("", runToken);
                    run.NoteCast(started);
                    if (!started)
                    {
                        lastRefusal = d.Status;
                        nextSearch = Time.time + 0.5f;
                        site = null;
                    }
                    return true;
            }
            return true;
        }

        /// <summary>
        /// Read-and-clear: returns true once per raised reset.
        /// </summary>
        internal bool TakeNavigationReset()
        {
            bool was = navigationReset;
            navigationReset = false;
            return was;
        }

        // --------------------------------------------------------------------- lifecycle

        private void Update()
        {
            // A machine that is not the owner drops the run without FinishRun, so no summary,
            // driver cancel or memory is produced there.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                if (view != null && view.IsValid() && run != null) run = null;
                return;
            }
            if (body == null || body.IsDead() || !body.StateReady) return;
            // Reconcile a cast left over from a reload, once.
            if (!reconciled)
            {
                reconciled = true;
                FishingSettings.EnsureFor(body)?.ReconcileAfterReload();
            }
            // Delivers one memory entry per second. An entry is removed on success, or after more
            // than 30 failed attempts.
            if (memory.Count > 0 && Time.time >= memoryRetry)
            {
                memoryRetry = Time.time + 1f;
                CompanionDialogue dialogue = GetComponent<CompanionDialogue>();
                string entry = memory[0];
                // FinishRun always places '|' after the "fishing:<guid>" id, so split is never
                // negative for entries built there.
                int split = entry.IndexOf('|');
                string id = entry.Substring(0, split);
                string content = entry.Substring(split + 1);
                if (dialogue != null && dialogue.EnsureVerifiedGameEvent(id,
                        MemoryGameEvent.WorkCompleted, body.Commander, content))
                {
                    memory.RemoveAt(0);
                }
                else if (++memoryAttempts > 30)
                {
                    memory.RemoveAt(0);
                    memoryAttempts = 0;
                }
            }
        }

        /// <summary>
        /// Destroy clears the run and cancels the driver without writing a summary.
        /// </summary>
        private void OnDestroy()
        {
            if (run != null)
            {
                run = null;
                Driver?.Cancel("Fishing actor destroyed");
            }
        }

        /// <summary>
        /// Layers treated as standable or sight-blocking for the ground raycast and the
        /// line-of-sight check.
        /// </summary>
        private static int Solids()
        {
            return LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
        }

        /// <summary>
        /// A site is invalid after 25 s, when its fish is gone, hooked or out of water, or when the
        /// fish has drifted more than 8 m horizontally from FishPoint; vertical movement is
        /// ignored.
        /// </summary>
        private bool SiteStillValid()
        {
            if (site == null || Time.time - site.FoundAt > SiteLifetime) return false;
            Fish fish = site.Fish;
            if (fish == null || fish.IsHooked() || fish.IsOutOfWater()) return false;
            Vector3 delta = fish.transform.position - site.FishPoint;
            delta.y = 0f;
            return delta.magnitude <= FishDrift;
        }

        /// <summary>
        /// Arrival means within 1.2 m horizontally and less than 2.5 m vertically of the standing
        /// point.
        /// </summary>
        private bool AtSite()
        {
            if (site == null) return false;
            Vector3 delta = transform.position - site.Point;
            delta.y = 0f;
            return delta.magnitude <= 1.2 && Mathf.Abs(transform.position.y - site.Point.y) < 2.5f;
        }

        /// <summary>
        /// Highest attraction chance over unequipped, non-quest stacks whose ammo type is fishing
        /// bait; 0 when none qualify.
        /// </summary>
        private double BestChance(Fish fish)
        {
            double found = 0.0;
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
                if (item.m_stack >= 1 && !item.m_equipped && item.m_shared != null
                    && !item.m_shared.m_questItem && item.m_shared.m_ammoType == "$item_fishingbait")
                    found = Math.Max(found, FishingNative.Chance(fish, item));
            return found;
        }

        // Explicit self-service diagnostics only, never on a timer.
        internal List<string> Probe()
        {
            var lines = new List<string>();
            FishingDriver d = FishingSettings.EnsureFor(body);
            if (d == null)
            {
                lines.Add("fishing driver unavailable (feature off, or this body is not the owner here)");
                return lines;
            }
            lines.Add(d.DescribeRod());
            lines.Add("bait in pack=" + d.CountBait() + ", weight=" + body.GetInventory().GetTotalWeight().ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "/" + 300
                + ", stamina=" + body.Stamina.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ", bindings=" + FishingNative.Bound
                + ", catch held=" + d.CatchHeld + ", marker=" + d.InventoryHoldRequired);
            bool have = d.TryCastLimit(out double cast);
            lines.Add("castLimit=" + (have ? cast.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m" : "unavailable")
                + ", walkLimit=" + FishingSettings.MaxWalk.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                + " m, loaded fish=" + Fish.Instances.Count);
            int examined = 0;
            foreach (IMonoUpdater instance in Fish.Instances)
            {
                Fish fish = instance as Fish;
                if (fish == null) continue;
                if (examined >= 5) break;
                ItemDrop drop = fish.GetComponent<ItemDrop>();
                lines.Add("fish " + (drop != null ? FishingNative.Prefab(drop.m_itemData) : "?")
                    + " at " + Vector3.Distance(transform.position, fish.transform.position).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    + " m, hooked=" + fish.IsHooked() + ", outOfWater=" + fish.IsOutOfWater()
                    + ", bestBaitChance=" + BestChance(fish).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ", swim depth ok="
                    + FishingNative.TryWater(fish, fish.transform.position, out float unused, out _)
                    + ", minDepth=" + fish.m_minDepth.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    + ", maxDepth=" + fish.m_maxDepth.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                examined++;
            }
            // Re-reads the cast limit so the search line reflects the current rod.
            bool searched = (have = d.TryCastLimit(out cast)) && SearchSpot(d);
            lines.Add(!searched || site == null ? "a search finds no shore spot now"
                : "a search would walk to " + site.Point.ToString("F1") + " ("
                  + Vector3.Distance(transform.position, site.Point).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m) for the fish at " + site.FishPoint.ToString("F1"));
            site = null; // a diagnostic must not leave a stale site behind
            return lines;
        }

        /// <summary>
        /// Clears the site first, so a failed search always leaves none. Fish within walk plus cast
        /// plus 4 m are kept if they are free, in water, locally owned, a single stack and
        /// attracted by some bait. The six nearest are probed on 36 points each, and each accepted
        /// point becomes a candidate. Up to 10 picks are then path-checked, and the first reachable
        /// one becomes the site.
        /// </summary>
        private bool SearchSpot(FishingDriver d)
        {
            site = null;
            if (!d.TryCastLimit(out double cast) || ZoneSystem.instance == null) return false;
            double walkLimit = FishingSettings.MaxWalk;
            Vector3 player = transform.position;
            var fish = new List<KeyValuePair<float, Fish>>();
            int examined = 0;
            foreach (IMonoUpdater instance in Fish.Instances)
            {
                if (++examined > 64) break;
                Fish f = instance as Fish;
                if (f == null || f.IsHooked() || f.IsOutOfWater()) continue;
                ItemDrop drop = f.GetComponent<ItemDrop>();
                // This local is the fish's network view; only fish owned by this machine are
                // considered.
                ZNetView view = f.GetComponent<ZNetView>();
                if (drop == null || view == null || !view.IsValid() || !view.IsOwner()
                    || drop.m_itemData.m_stack != 1) continue;
                float distance = Vector3.Distance(player, f.transform.position);
                float waterLevel, fishY;
                if (distance > walkLimit + cast + 4.0) continue;
                if (!FishingNative.TryWater(f, f.transform.position, out waterLevel, out fishY)) continue;
                if (BestChance(f) <= 0) continue;
                fish.Add(new KeyValuePair<float, Fish>(distance, f));
            }
            // Nearest fish first, so FishLimit keeps the six closest.
            fish.Sort((a, b) => a.Key.CompareTo(b.Key));
            var candidates = new List<FishingSpotCandidate>();
            var points = new List<Vector3>();
            var owners = new List<Fish>();
            for (int k = 0; k < fish.Count && k < FishLimit; k++)
            {
                Fish f = fish[k].Value;
                Vector3 fp = f.transform.position;
                for (int ring = 0; ring < Radii.Length; ring++)
                    for (int step = 0; step < AngleSteps; step++)
                    {
                        // For example, step 3 gives 90 degrees, so the probe lies at the fish
                        // position plus the ring radius along z.
                        float angle = step * 30f * Mathf.Deg2Rad;
                        Vector3 probe = new Vector3(fp.x + Mathf.Cos(angle) * Radii[ring], fp.y,
                            fp.z + Mathf.Sin(angle) * Radii[ring]);
                        float ground;
                        if (!ZoneSystem.instance.IsZoneLoaded(probe)
                            || !ZoneSystem.instance.GetSolidHeight(probe, out ground, 1000)) continue;
                        Vector3 feet = new Vector3(probe.x, ground, probe.z);
                        WaterVolume ignored = null;
                        // Ground less than 0.25 m above this water level is rejected: ground 30.1
                        // over water 30.0 leaves 0.1 and fails.
                        float water = Floating.GetWaterLevel(feet, ref ignored);
                        if (!FishingNative.Finite(water) || ground - water < 0.25f) continue; // no land here
                        RaycastHit hit;
                        // A solid hit within 2 m below a point 0.5 m above the feet confirms a
                        // surface to stand on; its normal supplies the slope.
                        if (!Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out hit, 2f, Solids()))
                            continue; // no solid ground to stand on
                        var c = new FishingSpotCandidate
                        {
                            Id = f.GetZDOID().ToString() + "@" + step + "/" + ring,
                            X = feet.x, Y = feet.y, Z = feet.z,
                            WalkMeters = Vector3.Distance(player, feet) * 1.3, // straight until a path says otherwise
                            CastDistance = Vector3.Distance(feet, fp),
                            GroundAboveWater = ground - water,
                            SlopeDegrees = Vector3.Angle(hit.normal, Vector3.up),
                            LineOfSight = !Physics.Linecast(feet + Vector3.up, fp, Solids()),
                            HasPath = true,
                        };
                        // FishingSpotRules rejects a point against the cast and walk limits before
                        // it is kept; points, owners and candidates stay index-aligned.
                        if (FishingSpotRules.Judge(c, cast, walkLimit) != FishingSpotVerdict.Accepted) continue;
                        candidates.Add(c);
                        points.Add(feet);
                        owners.Add(f);
                    }
            }
            for (int tries = 0; tries < PathCheckLimit; tries++)
            {
                // A negative pick means no candidate remains to try.
                int pick = FishingSpotRules.Choose(candidates, cast, walkLimit);
                if (pick < 0) return false;
                if (Pathfinding.instance != null && Pathfinding.instance.HavePath(player, points[pick], Pathfinding.AgentType.HumanoidNoSwim))
                {
                    site = new Site { Point = points[pick], FishPoint = owners[pick].transform.position,
                                      Fish = owners[pick], FoundAt = Time.time };
                    return true;
                }
                // The unreachable candidate is stored back with HasPath false before asking Choose
                // again; the struct copy must be written back to the list.
                FishingSpotCandidate failed = candidates[pick];
                failed.HasPath = false;
                candidates[pick] = failed;
            }
            return false;
        }

        /// <summary>
        /// Point is the standing place; FishPoint is the fish position at discovery, used for drift
        /// checks and facing; FoundAt is Time.time at discovery.
        /// </summary>
        private sealed class Site
        {
            internal Vector3 Point, FishPoint;
            internal Fish Fish;
            internal float FoundAt;
        }
    }
}
