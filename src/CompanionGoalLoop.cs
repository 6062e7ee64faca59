/*
 * Runs a companion's persistent resource-collection goal on the client that owns its network
 * object. EnsureLoaded decodes the goal and staging records from ZDO byte arrays, and SaveGoal
 * writes them back and compares a readback. Drive advances GoalLoopMachine every half second with
 * an observation built by Observe from inventory, haul, chest stock and status codes, then turns
 * the returned command into portion arming, haul trips, a return leg, a staging chest, a finish or
 * a block. Update watches for interrupts and ticks staging between steps. Accept, TryAcceptPart,
 * Resume and Cancel create or change the record, and the Far members hand control to a
 * CompanionLongTrip component.
 */
using System;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Expects CompanionHumanoid, ZNetView, CompanionEconomy and CompanionHaul on the same
    /// GameObject, and reaches other companion components through GetComponent when needed.
    /// </summary>
    public sealed class CompanionGoalLoop : MonoBehaviour
    {
        private CompanionHumanoid body;
        private ZNetView view;
        private CompanionEconomy economy;
        private CompanionHaul haul;
        private GoalLoopGoal goal;
        /// <summary>
        /// Last goal state that was written and read back; Meaningful compares against it, and null
        /// makes the next save go through.
        /// </summary>
        private GoalLoopGoal savedCopy;
        private StagingRegistry staging;
        /// <summary>
        /// Set by EnsureLoaded once a decode has been tried for the current ownership, so decoding
        /// happens once per ownership until Unload clears it.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Latched by an unsupported schema or a failed save; it stops every later SaveGoal and
        /// makes Open and Active false until Unload.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Set when the staging record cannot be decoded or saved; PlaceStaging and ReleaseStaging
        /// then refuse to touch the registry.
        /// </summary>
        private bool stagingFailed;
        /// <summary>
        /// Lets EnsureLoaded notice that ownership was just gained, so stale state from an earlier
        /// ownership is cleared once.
        /// </summary>
        private bool wasOwner;
        private string failure = "";
        /// <summary>
        /// One-shot request for a navigation reset; TakeNavigationReset reads it and clears it.
        /// </summary>
        private bool navigationReset;
        /// <summary>
        /// True after the latest step issued GoReturn; Drive steers to returnPoint only while this
        /// holds and the phase is still Return.
        /// </summary>
        private bool returning;
        /// <summary>
        /// Executor lease token captured at load; a later lease that is no longer current makes
        /// Update and Drive unload.
        /// </summary>
        private ExecutorToken token;
        /// <summary>
        /// Sticky portion-stop reason read from status codes and passed to the machine; cleared
        /// when no portion is armed or one is re-armed.
        /// </summary>
        private GoalPortionStop latchedStop;
        private float stepTimer;
        /// <summary>
        /// Timestamps start at -1000 so the first probe and stock read are always treated as stale;
        /// setting them back to -1000 forces a fresh read.
        /// </summary>
        private float probedAt = -1000f;
        private float stockAt = -1000f;
        private int cachedStock = -1;
        private float watchTimer;
        private float lastSave;
        private float stagingTimer;
        private float stepElapsed;
        private float grantSince;
        private string pendingMemoryId = "";
        private string pendingMemoryText = "";
        private float memoryAt;
        private GoalContainerState probed;
        private Vector3 returnPoint;
        private int memoryAttempts;
        /// <summary>
        /// Realtime at which a danger pause first looked calm; -1 means calm is not being timed.
        /// </summary>
        private double calmSince = -1;
        private int calmResumes;
        private bool grantTold;
        /// <summary>
        /// Current wind-down kind with its block reason and start time; StepOnce ends it after
        /// WindSeconds even if the delivery never completes.
        /// </summary>
        private GoalWindDown winding;
        private GoalBlock windBlock;
        private float windSince;
        /// <summary>
        /// Realtime deadline, three seconds after a Cancel wind-down begins, during which a new
        /// Stay command id is adopted as the goal's own.
        /// </summary>
        private float adoptStayUntil;
        /// <summary>
        /// Goal phase captured just before the latest machine step; TryWindOnBlock uses it because
        /// the step may already have moved the phase to Blocked.
        /// </summary>
        private GoalPhase stepPhase;
        /// <summary>
        /// Ensures a death is reported once per accepted goal; reset only when a new goal or part
        /// is accepted.
        /// </summary>
        private bool deathTold;

        /// <summary>
        /// Intervals in seconds: machine step cadence in Drive, wind-down deadline, probe and stock
        /// cache lifetime, longest gap between clock-only saves, interrupt watch cadence in Update,
        /// and staging tick period.
        /// </summary>
        private const float StepSeconds = 0.5f;
        private const float WindSeconds = 240f;
        private const float ProbeSeconds = 2f;
        private const float SaveSeconds = 30f;
        private const float WatchSeconds = 0.25f;
        private const float StagingSeconds = 1f;

        /// <summary>
        /// Open covers paused and blocked goals that are not terminal; Active is narrower and
        /// follows the goal's own Active flag.
        /// </summary>
        public bool Open { get { return loaded && !failed && goal != null && !goal.Terminal; } }
        public bool Active { get { return loaded && !failed && goal != null && goal.Active; } }
        public bool Failed { get { return failed; } }
        /// <summary>
        /// Read-and-clear, so each requested navigation reset is seen once.
        /// </summary>
        internal bool TakeNavigationReset()
        {
            bool was = navigationReset;
            navigationReset = false;
            return was;
        }
        internal GoalLoopGoal Current { get { return goal; } }

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
            economy = GetComponent<CompanionEconomy>();
            haul = GetComponent<CompanionHaul>();
        }

        /// <summary>
        /// Returns the localized text for a known key, and the key itself when GoalLoopTexts has no
        /// entry for it.
        /// </summary>
        private static string T(string key)
        {
            GoalLoopTexts.Entry entry;
            return GoalLoopTexts.TryGet(key, out entry)
                ? CompanionLocalization.Text(key, entry.Ru, entry.En)
                : key;
        }

        /// <summary>
        /// Formats with the invariant culture so numbers look the same in every locale; a pattern
        /// that references more arguments than given, or is malformed, comes back unformatted
        /// rather than throwing.
        /// </summary>
        private static string F(string key, params object[] args)
        {
            string pattern = T(key);
            try
            {
                return string.Format(CultureInfo.InvariantCulture, pattern, args);
            }
            catch (FormatException)
            {
                return pattern;
            }
        }

        /// <summary>
        /// Resolves the item's localized display name through ObjectDB; any missing database,
        /// prefab, ItemDrop or an exception falls back to the raw prefab name.
        /// </summary>
        private static string Name(string prefab)
        {
            try
            {
                ItemDrop item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                if (item != null && Localization.instance != null)
                {
                    return Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                }
            }
            catch (Exception)
            {
            }
            return prefab;
        }

        /// <summary>
        /// Resets ownership-bound state in memory only; the ZDO is not touched. Timers, the pending
        /// memory and deathTold keep their values.
        /// </summary>
        private void Unload()
        {
            loaded = false;
            failed = false;
            stagingFailed = false;
            goal = null;
            savedCopy = null;
            staging = null;
            wasOwner = false;
            failure = "";
            returning = false;
            latchedStop = GoalPortionStop.None;
            probed = GoalContainerState.Unknown;
            probedAt = -1000;
            cachedStock = -1;
            stockAt = -1000;
            calmResumes = 0;
            calmSince = -1;
            grantTold = false;
            winding = GoalWindDown.None;
            windBlock = GoalBlock.None;
        }

        /// <summary>
        /// Returns true only when this client owns the object and the record is loaded without
        /// failure. Missing identity, an unready body or an unheld lease returns false with loaded
        /// still false, so the next call retries.
        /// </summary>
        private bool EnsureLoaded()
        {
            if (view == null || body == null || !view.IsValid() || ZNet.instance == null) { return false; }
            // Losing ownership discards everything so a later owner starts from the ZDO rather
            // than this client's memory.
            if (!view.IsOwner())
            {
                Unload();
                return false;
            }
            if (!wasOwner)
            {
                Unload();
                wasOwner = true;
            }
            // After a load attempt no re-decode happens; the result is just whether a failure was
            // latched.
            if (loaded) { return !failed; }
            if (!body.StateReady) { return false; }
            ZDO zdo = view.GetZDO();
            long world = ZNet.instance.GetWorldUID();
            string id = zdo.GetString("lc_id", "");
            long commander = body.Commander;
            // World id, companion id and commander all feed the decoder's checks, and the executor
            // lease must be held before anything runs.
            if (world == 0 || id.Length == 0 || commander == 0 || !body.ExecLease.Held) { return false; }
            // Marked loaded before decoding, so a corrupt or unsupported record is not decoded
            // again every frame.
            loaded = true;

            byte[] bytes = zdo.GetByteArray("lc_goal_v1", null);
            // The decoder is given world, companion id and commander, so a record written for a
            // different identity does not load as Ok.
            GoalLoopLoad load = GoalLoopCodec.Decode(bytes, world, id, commander);
            switch (load.Status)
            {
                case GoalLoadStatus.Ok:
                    goal = load.Goal;
                    savedCopy = goal.Copy();
                    break;
                case GoalLoadStatus.Missing:
                    goal = null;
                    break;
                // A newer schema is never overwritten: failed blocks all saves and EnsureLoaded
                // keeps returning false.
                case GoalLoadStatus.Unsupported:
                    failed = true;
                    failure = "newer schema";
                    return false;
                default:
                    // Any other bad record is kept under the backup key, but only the first one,
                    // since an existing backup is never replaced; goal becomes null so a new goal
                    // can be accepted.
                    if (zdo.GetByteArray("lc_goal_backup_v1", null) == null && bytes != null)
                    {
                        zdo.Set("lc_goal_backup_v1", bytes);
                    }
                    goal = null;
                    failure = load.Reason;
                    CompanionDiagnostics.RecordDecision(body, "goal-record", load.Status + ": " + load.Reason);
                    break;
            }
            byte[] stageBytes = zdo.GetByteArray("lc_goalstage_v1", null);
            string stageWhy;
            // A staging decode failure disables staging only; the goal itself still runs.
            if (!StagingRegistryCodec.TryDecode(stageBytes, world, id, out staging, out stageWhy))
            {
                stagingFailed = true;
                staging = null;
                CompanionDiagnostics.Record(body, "goal-staging", stageWhy);
            }
            token = body.ExecLease.Token();
            // A goal that was active when saved is stepped with a Reload interrupt and its
            // collected count, then saved at once; a failed save makes this load report false.
            if (goal != null && goal.Active)
            {
                GoalLoopMachine.Step(goal, new GoalObservation
                {
                    Interrupt = GoalInterrupt.Reload,
                    PortionCollected = ReadCollected()
                });
                if (!SaveGoal(true)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Writes the encoded goal to the ZDO and reads it back; a mismatch or any exception
        /// latches failed. Without force, the write is skipped and true returned when Meaningful
        /// finds nothing worth saving.
        /// </summary>
        private bool SaveGoal(bool force = false)
        {
            if (goal == null || view == null || !view.IsValid() || !view.IsOwner() || failed) { return false; }
            if (!force && !Meaningful()) { return true; }
            try
            {
                byte[] bytes = GoalLoopCodec.Encode(goal);
                ZDO zdo = view.GetZDO();
                zdo.Set("lc_goal_v1", bytes);
                if (!GoalLoopCodec.Same(bytes, zdo.GetByteArray("lc_goal_v1", null)))
                {
                    throw new InvalidOperationException("goal readback failed");
                }
                savedCopy = goal.Copy();
                lastSave = Time.time;
                return true;
            }
            catch (Exception ex)
            {
                failed = true;
                failure = ex.Message;
                CompanionDiagnostics.RecordDecision(body, "goal-save-failed", ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Ignores the three running clocks when comparing with the saved copy. Example: if only
        /// ActiveSeconds grew since the last write, nothing is written until 30 seconds have
        /// passed, then a write happens.
        /// </summary>
        private bool Meaningful()
        {
            if (savedCopy == null || goal == null) { return true; }
            if (Time.time - lastSave >= SaveSeconds) { return true; }
            GoalLoopGoal copy = goal.Copy();
            copy.ActiveSeconds = savedCopy.ActiveSeconds;
            copy.ReturnClock = savedCopy.ReturnClock;
            copy.ReconcileClock = savedCopy.ReconcileClock;
            return !copy.SameAs(savedCopy);
        }

        /// <summary>
        /// Same write-and-readback as SaveGoal for the staging registry; a failure sets
        /// stagingFailed, which stops later placement and release.
        /// </summary>
        private bool SaveStaging(bool force = false)
        {
            if (staging == null || view == null || !view.IsValid() || !view.IsOwner()) { return false; }
            try
            {
                byte[] bytes = StagingRegistryCodec.Encode(staging);
                ZDO zdo = view.GetZDO();
                zdo.Set("lc_goalstage_v1", bytes);
                if (!GoalLoopCodec.Same(bytes, zdo.GetByteArray("lc_goalstage_v1", null)))
                {
                    throw new InvalidOperationException("staging readback failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                stagingFailed = true;
                CompanionDiagnostics.Record(body, "goal-staging-save-failed", ex.GetType().Name);
                return false;
            }
        }

        private Vector3 Anchor()
        {
            return new Vector3(goal.AnchorX, goal.AnchorY, goal.AnchorZ);
        }

        /// <summary>
        /// Returns the units the armed portion reports as collected, or 0 when no portion is armed.
        /// </summary>
        private int ReadCollected()
        {
            if (goal == null || goal.PortionToken == 0 || body == null) { return 0; }
            int done;
            bool superseded;
            bool active;
            body.ReadGoalPortion(goal.PortionToken, goal.OwnCommand, out superseded, out active, out done);
            return done;
        }

        /// <summary>
        /// Gathers weight, slot and stack facts for one resource. PartialRoom adds the free space
        /// in existing eligible stacks of that prefab: stacks of 30 and 45 with a maximum of 50
        /// give 20 + 5 = 25. Unknown when the prefab has no ItemDrop.
        /// </summary>
        private GoalCarryFacts ReadCarry(string prefab)
        {
            ItemDrop item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            if (item == null) { return GoalCarryFacts.Unknown; }
            Inventory inv = body.GetInventory();
            int room = 0;
            foreach (ItemDrop.ItemData data in inv.GetAllItems())
            {
                if (!EconomyInventory.Eligible(data)) { continue; }
                if (EconomyInventory.Prefab(data) != prefab) { continue; }
                room += Math.Max(0, data.m_shared.m_maxStackSize - data.m_stack);
            }
            return new GoalCarryFacts
            {
                WeightNow = inv.GetTotalWeight(),
                WeightLimit = body.MaxCarryWeight(),
                UnitWeight = item.m_itemData.GetWeight(1),
                FreeSlots = inv.GetEmptySlots(),
                StackSize = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize),
                PartialRoom = room
            };
        }

        /// <summary>
        /// True when the goal must not drive the executors: economy or haul missing or not ready, a
        /// mode outside Follow, Stay, Guard and Forage, a haul running that is not this goal's
        /// trip, or an active ProgressionDriver.
        /// </summary>
        private bool ExecutorBusy()
        {
            string why;
            if (economy == null || haul == null || !economy.HaulReady(out why)) { return true; }
            CompanionMode mode = body.Mode;
            if (mode != CompanionMode.Follow
                && mode != CompanionMode.Stay
                && mode != CompanionMode.Guard
                && mode != CompanionMode.Forage)
            {
                return true;
            }
            // A busy economy or haul is tolerated only while it is running this goal's own trip.
            if (economy.HaulBusy && !goal.TripActive) { return true; }
            if (haul.Active && !haul.GoalTripRunning) { return true; }
            ProgressionDriver driver = GetComponent<ProgressionDriver>();
            if (driver != null && driver.Active) { return true; }
            return false;
        }

        /// <summary>
        /// Returns chest units of the goal resource, cached for ProbeSeconds; -1 means unknown. A
        /// -1 result is never reused from cache, so an unknown stock is asked again on the next
        /// call.
        /// </summary>
        private int ChestStock(string key)
        {
            if (economy == null || key.Length == 0) { return -1; }
            if (Time.time - stockAt < ProbeSeconds && cachedStock >= 0) { return cachedStock; }
            stockAt = Time.time;
            // Read-only accounting against the recorded key.
            cachedStock = economy.HaulChestUnits(key, goal.Resource);
            return cachedStock;
        }

        /// <summary>
        /// Probes the destination container for the goal's resource, cached for ProbeSeconds unless
        /// the last answer was Unknown. The amount is clamped to 1..1000, so carrying 0 probes for
        /// 1 and 1500 probes for 1000.
        /// </summary>
        private GoalContainerState ProbeContainer(int carried)
        {
            if (haul == null) { return GoalContainerState.Unknown; }
            if (Time.time - probedAt < ProbeSeconds && probed != GoalContainerState.Unknown) { return probed; }
            probedAt = Time.time;
            string why;
            HaulRefusal refusal;
            probed = haul.ProbeGoalContainer(goal.Resource, Math.Max(1, Math.Min(carried, 1000)), goal.DestinationKey, ProbePoint(), out refusal, out why);
            return probed;
        }

        /// <summary>
        /// Translates a haul result into the machine's outcome; the Inconsistent flag wins over any
        /// outcome, and TimedOut counts as Aborted.
        /// </summary>
        private static GoalTripOutcome MapOutcome(CompanionHaul.GoalTripResult r)
        {
            if (r.Inconsistent) { return GoalTripOutcome.Inconsistent; }
            switch (r.Outcome)
            {
                case HaulOutcome.Delivered: return GoalTripOutcome.Delivered;
                case HaulOutcome.Partial: return GoalTripOutcome.Partial;
                case HaulOutcome.Aborted:
                case HaulOutcome.TimedOut: return GoalTripOutcome.Aborted;
                case HaulOutcome.Inconsistent: return GoalTripOutcome.Inconsistent;
                default: return GoalTripOutcome.Nothing;
            }
        }

        /// <summary>
        /// Builds the observation the machine steps on. Stock, container and distance start as
        /// unknown (-1, Unknown, NaN) and are filled only when there is something to read.
        /// </summary>
        private GoalObservation Observe(double dt)
        {
            GoalObservation o = new GoalObservation
            {
                Dt = dt,
                ChestStock = -1,
                Container = GoalContainerState.Unknown,
                DistanceToAnchor = float.NaN
            };
            string prefab = goal.Resource;
            o.Held = economy != null ? economy.HaulNpcUnits(prefab) : 0;
            o.Carry = ReadCarry(prefab);
            o.DistanceToAnchor = Vector3.Distance(transform.position, Anchor());
            o.ExecutorBusy = ExecutorBusy();

            // Targets above 20 units with no trip running ask the machine to defer delivery; a
            // wind-down clears this again below.
            if (goal.Target > 20 && !goal.TripActive)
            {
                o.DeferDelivery = true;
            }

            if (goal.PortionToken != 0)
            {
                bool superseded;
                bool active;
                int done;
                body.ReadGoalPortion(goal.PortionToken, goal.OwnCommand, out superseded, out active, out done);
                o.PortionSuperseded = superseded;
                o.PortionActive = active;
                o.PortionCollected = done;
                // The latched stop reason goes with the portion readings, so a stop seen between
                // steps is not lost.
                o.PortionStop = latchedStop;
            }

            if (goal.TripActive && haul != null)
            {
                o.TripRunning = haul.GoalTripRunning;
                CompanionHaul.GoalTripResult result;
                // A finished trip's result is taken once here; a later observation will not see it
                // again.
                if (haul.TryTakeGoalResult(out result) && result != null)
                {
                    o.TripFinished = true;
                    o.TripMoved = result.Moved;
                    o.TripOutcome = MapOutcome(result);
                }
                // A trip that ended with nothing moved invalidates the probe cache, so the machine
                // gets a fresh container state for the carried amount.
                if (o.TripFinished && o.TripMoved <= 0)
                {
                    probedAt = -1000;
                    o.Container = ProbeContainer(Math.Max(1, GoalLoopRules.Carried(goal, o.Held)));
                }
            }

            // During a trip, stock is counted in the chest the trip is bound to; otherwise in the
            // recorded destination.
            string key = goal.TripActive && goal.TripChestKey.Length > 0 ? goal.TripChestKey : goal.DestinationKey;
            // Stock matters only for TargetStock goals or while a trip runs; other goals keep -1.
            if (key.Length > 0 && (goal.Mode == GoalQuantityMode.TargetStock || goal.TripActive))
            {
                if (o.TripFinished)
                {
                    // A trip just finished. Refresh the accounting at once.
                    stockAt = -1000;
                    cachedStock = -1;
                }
                o.ChestStock = ChestStock(key);
            }

            o.WindDown = winding;
            o.WindBlock = windBlock;
            if (winding != GoalWindDown.None) { o.DeferDelivery = false; }

            // An Unload wind-down probes for everything held; otherwise only the units the goal
            // rules count as carried for this goal.
            int carryForProbe = winding == GoalWindDown.Unload ? o.Held : GoalLoopRules.Carried(goal, o.Held);
            // The container is probed only when about to deliver without a trip and something is
            // carried.
            if (goal.Phase == GoalPhase.Deliver && goal.TripActive == false && carryForProbe > 0)
            {
                o.Container = ProbeContainer(carryForProbe);
            }

            // Staging counts as pending while its entry is Planned or Placed, not yet Ready.
            o.StagingPending = staging != null && staging.Entry != null
                && (staging.Entry.State == StagingState.Planned || staging.Entry.State == StagingState.Placed);
            // The long trip may reshape the observation last, after every local field is set.
            FarShape(ref o);
            return o;
        }

        /// <summary>
        /// Never steps the machine; StepOnce in Drive does that. Update only loads, checks the
        /// lease, delivers the pending memory, ticks staging and watches for interrupts every
        /// WatchSeconds.
        /// </summary>
        private void Update()
        {
            if (view == null || body == null || !view.IsValid()) { return; }
            if (!view.IsOwner())
            {
                if (loaded) { Unload(); }
                return;
            }
            // Nothing runs while ZNet reports any peer connection.
            if (ZNet.instance == null || ZNet.instance.GetPeerConnections() > 0) { return; }
            if (!EnsureLoaded()) { return; }
            if (!body.ExecLease.IsCurrent(token))
            {
                Unload();
                return;
            }
            // Runs before the terminal check so a finished goal's memory is still delivered.
            DeliverMemory();
            if (goal == null || goal.Terminal)
            {
                IdleStaging();
                return;
            }

            // Staging ticks once per StagingSeconds for open goals; with no open goal IdleStaging
            // runs instead.
            stagingTimer -= Time.deltaTime;
            if (stagingTimer <= 0f)
            {
                stagingTimer = StagingSeconds;
                TickStaging();
            }

            // A goal that is not active is only checked for calm after a danger pause; other
            // pauses wait for Resume.
            if (!goal.Active)
            {
                watchTimer -= Time.deltaTime;
                if (watchTimer <= 0f)
                {
                    watchTimer = WatchSeconds;
                    if (goal.Paused && goal.PauseReason == GoalInterrupt.Danger) { TryCalmResume(); }
                }
                return;
            }

            watchTimer -= Time.deltaTime;
            if (watchTimer > 0f) { return; }
            watchTimer = WatchSeconds;

            // An interrupt is applied at once, between machine steps; with none, the current
            // status may latch a portion stop.
            GoalInterrupt interrupt = DetectInterrupt();
            if (interrupt != GoalInterrupt.None)
            {
                ApplyInterrupt(interrupt);
                return;
            }
            LatchPortionStop();
        }

        /// <summary>
        /// Checks in priority order: death, a foreign command, danger, retreat. The first match
        /// wins, so a dead companion is never reported as in combat.
        /// </summary>
        private GoalInterrupt DetectInterrupt()
        {
            if (body.IsDead()) { return GoalInterrupt.Death; }

            // If the command id changed and it is not our own, the worker stopped for the owner.
            if (goal.OwnCommand != 0 && view.GetZDO().GetLong("lc_last_command", 0) != goal.OwnCommand)
            {
                // Inside the window after a Cancel wind-down began, a Stay landing under a new id
                // is adopted rather than ending the goal as a new command.
                if (winding == GoalWindDown.Cancel && Time.realtimeSinceStartup < adoptStayUntil
                    && body.Mode == CompanionMode.Stay)
                {
                    // Our own Stay just landed under the new id. Take it as ours rather than stranding the pause.
                    goal.OwnCommand = view.GetZDO().GetLong("lc_last_command", 0);
                }
                else if (!body.IsOwnCommand(view.GetZDO().GetLong("lc_last_command", 0)))
                {
                    return GoalInterrupt.NewCommand;
                }
            }

            string status = CompanionStatusReporter.CodeFor(body);
            string danger = ActivityStatusTexts.CodeOf(ActivityReason.PausedForDanger);
            if (status == danger)
            {
                bool visible = CompanionStatusReporter.CauseFor(body) == ActivityCause.VisibleThreat;
                CompanionAI ai = GetComponent<CompanionAI>();
                // A danger status interrupts only when the rules agree, given whether the threat
                // is visible and whether one was engaged within 4 seconds; a missing AI counts as
                // engaged.
                if (!GoalLoopRules.DangerInterrupts(visible, ai == null || ai.ThreatEngagedWithin(4f)))
                { return GoalInterrupt.None; }
                return GoalInterrupt.Danger;
            }
            string retreat = ActivityStatusTexts.CodeOf(ActivityReason.Retreating);
            if (status == retreat) { return GoalInterrupt.Combat; }
            return GoalInterrupt.None;
        }

        /// <summary>
        /// Maps the current status code, with any "stuck:" prefix stripped, to a portion stop. Only
        /// a non-None result is stored, so a stop stays latched after the status changes.
        /// </summary>
        private void LatchPortionStop()
        {
            if (goal == null || goal.PortionToken == 0) { latchedStop = GoalPortionStop.None; return; }
            string status = CompanionStatusReporter.CodeFor(body);
            if (status.StartsWith("stuck:", StringComparison.Ordinal)) { status = status.Substring(6); }
            GoalPortionStop stop = GoalPortionStop.None;
            if (status == ActivityStatusTexts.CodeOf(ActivityReason.NoToolOrToolBroken)) { stop = GoalPortionStop.NoTool; }
            else if (status == ActivityStatusTexts.CodeOf(ActivityReason.NothingFoundInCheckedArea)) { stop = GoalPortionStop.NothingFound; }
            else if (status == ActivityStatusTexts.CodeOf(ActivityReason.NoPathToTarget)) { stop = GoalPortionStop.NoPath; }
            else if (status == ActivityStatusTexts.CodeOf(ActivityReason.InventoryFullOrOverweight)) { stop = GoalPortionStop.NoCapacity; }
            else if (status == ActivityStatusTexts.CodeOf(ActivityReason.StrikeObstructed))
            {
                // An obstructed strike is not a reason to stop the portion.
                stop = GoalPortionStop.None;
            }
            if (stop != GoalPortionStop.None) { latchedStop = stop; }
        }

        /// <summary>
        /// Steps the machine with the interrupt, aborts any trip, drops the return leg and saves at
        /// once.
        /// </summary>
        private void ApplyInterrupt(GoalInterrupt why)
        {
            if (goal == null) { return; }
            // During a Cancel wind-down only danger and death reach the machine; any other
            // interrupt completes the cancel instead.
            if (winding == GoalWindDown.Cancel && why != GoalInterrupt.Danger && why != GoalInterrupt.Death)
            {
                // Cancel owns the wind-down. Any other pause finishes the cancel rather than reopening the record.
                if (haul != null) { haul.AbortGoalTrip(); }
                EndCancelWind();
                return;
            }
            // Death and a new command end any wind-down before stepping, so nothing is left
            // delivering for a goal the owner took over.
            if (why == GoalInterrupt.Death || why == GoalInterrupt.NewCommand) { winding = GoalWindDown.None; }
            GoalCommand cmd = GoalLoopMachine.Step(goal, new GoalObservation
            {
                Interrupt = why,
                PortionCollected = ReadCollected()
            });
            if (haul != null) { haul.AbortGoalTrip(); }
            returning = false;
            SaveGoal(true);
            CompanionDiagnostics.RecordDecision(body, "goal-pause", "reason=" + why + "; " + GoalLoopRules.Describe(goal));
            // The commander hears of ordinary pauses only; death and a new command are reported
            // elsewhere or not at all, and danger adds a hint on how to continue.
            if (cmd.Kind == GoalCommandKind.Pause && why != GoalInterrupt.Death && why != GoalInterrupt.NewCommand)
            {
                body.TellCommander(Brief() + " " + F(GoalLoopTexts.PauseKey(why)) + (why == GoalInterrupt.Danger ? " " + T("goal.continue.hint") : ""));
            }
        }

        /// <summary>
        /// Times how long a danger pause has stayed calm. Any interrupt, portal danger or a far
        /// position restarts the timer; once LongTripRules allows it for the elapsed time, health
        /// and past resume count, FarResume is tried.
        /// </summary>
        private void TryCalmResume()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            CompanionAI ai = GetComponent<CompanionAI>();
            if (DetectInterrupt() != GoalInterrupt.None || (ai != null && ai.PortalDangerNow)) { calmSince = -1; return; }
            if (goal != null && (GetComponent<CompanionLongTrip>()?.IsFar(goal) ?? false)) { calmSince = -1; return; }
            if (calmSince < 0) { calmSince = now; }
            float health = body.GetHealthPercentage();
            if (LongTripRules.CanAutoResume(now - calmSince, 0, health, calmResumes, false) && FarResume())
            {
                // Counting resumes lets the rules limit how often a danger pause resumes by
                // itself.
                calmResumes++;
                calmSince = -1;
                body.TellCommander(Brief() + " " + T("goal.resume.calm"));
            }
        }

        /// <summary>
        /// Returns true when it supplies a destination for this frame, false to leave movement to
        /// others. The out values default to standing still with a 3 m stop distance.
        /// </summary>
        internal bool Drive(float dt, SurvivalNeeds needs, out Vector3 destination, out float stopDistance, out string status, out bool moves, out CompanionMode? owner)
        {
            destination = transform.position;
            stopDistance = 3f;
            status = "";
            moves = false;
            owner = null;
            if (!EnsureLoaded() || goal == null)
            {
                return false;
            }
            // A paused or blocked goal can still run a long-trip errand, but only with a current
            // lease, a safe environment and an unlocked inventory.
            if (!goal.Active)
            {
                return body.ExecLease.IsCurrent(token)
                    && !needs.UnsafeEnvironment && !needs.RequiresRecovery && !body.InventoryMutationLocked
                    && FarErrandDrive(out destination, out stopDistance, out status, out moves);
            }
            if (!body.ExecLease.IsCurrent(token))
            {
                Unload();
                return false;
            }
            // Unsafe surroundings, pending recovery, a locked inventory or a by-product trip yield
            // this frame without stepping.
            if (needs.UnsafeEnvironment || needs.RequiresRecovery || body.InventoryMutationLocked) { return false; }
            if (haul != null && haul.ByProductTripRunning) { return false; }

            // Elapsed time accumulates between steps, so the machine sees real elapsed time.
            // Example: 25 frames of 0.02 s run the timer to zero and StepOnce gets about 0.5. The
            // timer starts at 0, so the first call steps at once.
            stepElapsed += dt;
            stepTimer -= dt;
            if (stepTimer <= 0f)
            {
                stepTimer = StepSeconds;
                double used = stepElapsed;
                stepElapsed = 0f;
                StepOnce(used);
                // A step that ends or pauses the goal gives up control this same frame.
                if (goal == null || !goal.Active)
                {
                    returning = false;
                    return false;
                }
            }

            // The long trip steers first; the local return leg is only used when it does not.
            if (FarDrive(dt, out destination, out stopDistance, out status, out moves)) { return true; }

            if (returning && goal.Phase == GoalPhase.Return)
            {
                destination = returnPoint;
                stopDistance = 3f;
                moves = true;
                status = F(GoalLoopTexts.PhaseKey(GoalPhase.Return));
                return true;
            }
            returning = false;
            return false;
        }

        /// <summary>
        /// One machine step. It checks interrupts and the wind-down deadline first, observes,
        /// steps, then carries out the returned command and saves if anything meaningful changed.
        /// </summary>
        private void StepOnce(double dt)
        {
            if (goal == null) { return; }
            GoalInterrupt interrupt = DetectInterrupt();
            if (interrupt != GoalInterrupt.None)
            {
                ApplyInterrupt(interrupt);
                return;
            }
            // Measured in realtime from BeginWind; after 240 seconds the trip is aborted and the
            // wind-down forced to end, whatever phase it is in.
            if (winding != GoalWindDown.None && Time.realtimeSinceStartup - windSince > WindSeconds)
            {
                // Never strand a run in an endless wind-down. The deadline always ends it.
                if (haul != null) { haul.AbortGoalTrip(); }
                ForceEndWind();
                return;
            }
            GoalObservation o = Observe(dt);
            stepPhase = goal.Phase;

            // Note whether an armed portion was still collecting before this step.
            bool portionWasLive = goal.PortionToken != 0 && o.PortionActive && !o.PortionSuperseded
                && Math.Min(Math.Max(0, o.PortionCollected), goal.PortionLimit) < goal.PortionLimit;
            GoalCommand cmd = GoalLoopMachine.Step(goal, o);
            // If this step dropped a live portion after a stall and did not re-arm, the long trip
            // is told to stop the stalled worker.
            if (portionWasLive && goal.PortionToken == 0 && o.PortionStallSeconds > 0
                && cmd.Kind != GoalCommandKind.StartPortion)
            {
                FarStalledWorker();
            }
            // Remembers whether a return leg was already running, so only the first GoReturn of a
            // run requests a navigation reset.
            bool edge = returning;
            returning = false;

            switch (cmd.Kind)
            {
                case GoalCommandKind.StartPortion:
                    if (FarMayArm()) { ArmPortion(cmd.Units, dt); }
                    break;
                case GoalCommandKind.StartTrip:
                    if (FarMayStartTrip()) { StartTrip(cmd.Units, dt); }
                    break;
                case GoalCommandKind.GoReturn:
                    returning = true;
                    returnPoint = new Vector3(cmd.X, cmd.Y, cmd.Z);
                    if (!edge) { navigationReset = true; }
                    break;
                case GoalCommandKind.NeedStaging:
                    ResolveStaging(cmd.Units);
                    break;
                case GoalCommandKind.Pause:
                    if (haul != null) { haul.AbortGoalTrip(); }
                    break;
                case GoalCommandKind.Finish:
                    winding = GoalWindDown.None;
                    OnFinished(o);
                    break;
                case GoalCommandKind.Block:
                    OnBlocked();
                    break;
                case GoalCommandKind.Cancelled:
                    if (winding == GoalWindDown.Cancel) { EndCancelWind(); }
                    break;
            }

            // A wind-down holds while a delivery is under way. Anything else ends it.
            if (winding != GoalWindDown.None && goal.Phase != GoalPhase.Deliver) { winding = GoalWindDown.None; }
            if (goal.PortionToken == 0) { latchedStop = GoalPortionStop.None; }
            // Not forced, so clock-only changes are written at most every SaveSeconds.
            SaveGoal(false);
        }

        /// <summary>
        /// Asks the body to arm a collection portion around the anchor. Refusals go back to the
        /// machine with a block reason: "save" or "gate" gives Unverified, other refusals
        /// NoProgress, a missing tool NoTool, anything else ExecutorBusy. If that leaves the goal
        /// Blocked, the block is handled.
        /// </summary>
        private void ArmPortion(int units, double dt)
        {
            long token;
            string why;
            GoalArmResult result = body.TryArmGoalPortion(goal.Resource, units, goal.Radius, Anchor(), out token, out why, false);
            switch (result)
            {
                case GoalArmResult.Armed:
                    // If the machine does not accept the armed token, the goal stops as
                    // Inconsistent.
                    if (!GoalLoopMachine.PortionArmed(goal, token, units, token))
                    {
                        GoalLoopMachine.Stop(goal, GoalBlock.Inconsistent);
                        OnBlocked();
                        return;
                    }
                    latchedStop = GoalPortionStop.None;
                    SaveGoal(true);
                    navigationReset = true;
                    break;
                case GoalArmResult.Refused:
                    GoalLoopMachine.PortionRefused(goal, true,
                        why == "save" || why == "gate" ? GoalBlock.Unverified : GoalBlock.NoProgress, dt);
                    if (goal.Phase == GoalPhase.Blocked) { OnBlocked(); }
                    break;
                case GoalArmResult.NeedTool:
                    GoalLoopMachine.PortionRefused(goal, true, GoalBlock.NoTool, dt);
                    if (goal.Phase == GoalPhase.Blocked) { OnBlocked(); }
                    break;
                default:
                    GoalLoopMachine.PortionRefused(goal, false, GoalBlock.ExecutorBusy, dt);
                    if (goal.Phase == GoalPhase.Blocked) { OnBlocked(); }
                    break;
            }
        }

        /// <summary>
        /// Starts a haul trip of the given units toward the destination from ProbePoint. On success
        /// the machine records the bound chest and amount, and the record is saved before the trip
        /// is trusted; refusals are mapped to blocks.
        /// </summary>
        private void StartTrip(int units, double dt)
        {
            if (haul == null)
            {
                GoalLoopMachine.TripRefused(goal, true, GoalBlock.Inconsistent, dt);
                OnBlocked();
                return;
            }
            HaulRefusal refusal;
            string why;
            int bound;
            int take;
            if (haul.TryStartGoalTrip(goal.Resource, units, goal.DestinationKey, ProbePoint(), out refusal, out why, out bound, out take))
            {
                // A trip the machine will not record is aborted so the haul is not left running
                // without a record.
                if (!GoalLoopMachine.TripStarted(goal, bound, take, why))
                {
                    haul.AbortGoalTrip();
                    GoalLoopMachine.Stop(goal, GoalBlock.Inconsistent);
                    OnBlocked();
                    return;
                }
                if (!SaveGoal(true))
                {
                    // An unsaved handoff would not survive a reload, so the trip is aborted.
                    haul.AbortGoalTrip();
                }
                // Both success paths clear the probe cache, so the next observation checks the
                // container again.
                probedAt = -1000;
                navigationReset = true;
                return;
            }
            switch (refusal)
            {
                // A full chest passes true to the refusal and blocks as ContainerFull; a missing
                // or too-far chest passes false and blocks as NeedContainer.
                case HaulRefusal.ChestFull:
                    GoalLoopMachine.TripRefused(goal, true, GoalBlock.ContainerFull, dt);
                    break;
                case HaulRefusal.NoChest:
                case HaulRefusal.TooFar:
                    GoalLoopMachine.TripRefused(goal, false, GoalBlock.NeedContainer, dt);
                    probedAt = -1000;
                    break;
                default:
                    GoalLoopMachine.TripRefused(goal, false, GoalBlock.ExecutorBusy, dt);
                    break;
            }
            if (goal.Phase == GoalPhase.Blocked) { OnBlocked(); }
        }

        /// <summary>
        /// Reports completion to the commander, notes a Finished hint and queues a work memory. The
        /// memory text is capped at 180 characters, and its id is derived from the goal id, so
        /// retries refer to the same event.
        /// </summary>
        private void OnFinished(GoalObservation o)
        {
            string text = GoalLoopTexts.Report(goal, o.Held, T, Name);
            string far;
            bool farMore;
            if (FarHomeFinish(out far, out farMore))
            {
                // The long trip supplies its own finish text; when more remains, the record stays open.
                body.TellCommander(far);
                if (farMore)
                {
                    returning = false;
                    SaveGoal(true);
                    return;
                }
                text = far;
            }
            else
            {
                body.TellCommander(text);
            }
            CompanionStatusReporter.Note(this, ActivityHintKind.Finished, text);
            pendingMemoryId = "goal:" + goal.Id;
            pendingMemoryText = text.Length <= 180 ? text : text.Substring(0, 180);
            memoryAttempts = 0;
            returning = false;
            SaveGoal(true);
        }

        /// <summary>
        /// Starts a wind-down only if the machine accepts it with the current collected count. It
        /// resets caches and latches, and zeroes the step timer so the next Drive call steps at
        /// once.
        /// </summary>
        private bool BeginWind(GoalWindDown kind, GoalBlock why)
        {
            if (goal == null || !GoalLoopMachine.BeginWind(goal, ReadCollected())) { return false; }
            winding = kind;
            windBlock = why;
            windSince = Time.realtimeSinceStartup;
            stepTimer = 0;
            returning = false;
            probed = GoalContainerState.Unknown;
            probedAt = -1000;
            latchedStop = GoalPortionStop.None;
            calmSince = -1;
            adoptStayUntil = kind == GoalWindDown.Cancel ? Time.realtimeSinceStartup + 3f : 0;
            return true;
        }

        /// <summary>
        /// On a fresh block, tries to deliver or unload what is carried before giving up. The wind
        /// kind comes from the block, the phase before the step and the deliverable amount, and it
        /// starts only when the destination probe reports Available.
        /// </summary>
        private bool TryWindOnBlock()
        {
            if (goal == null || goal.Phase != GoalPhase.Blocked || economy == null || haul == null) { return false; }

            int carried = economy.HaulNpcUnits(goal.Resource);
            // Stock is trusted only from the cache and only for TargetStock; otherwise -1 is
            // passed as unknown.
            int stock = goal.Mode == GoalQuantityMode.TargetStock && cachedStock >= 0 ? cachedStock : -1;
            int deliverable = GoalLoopRules.Deliverable(goal, carried, stock);
            GoalWindDown kind = GoalLoopMachine.WindFor(goal.Block, stepPhase, deliverable, carried);
            if (kind == GoalWindDown.None) { return false; }

            int amount = kind == GoalWindDown.Unload ? carried : deliverable;
            HaulRefusal refusal;
            string why;
            // Probes directly rather than through ProbeContainer, so the cached probe state is not
            // changed.
            GoalContainerState state = haul.ProbeGoalContainer(goal.Resource, Math.Max(1, Math.Min(amount, 1000)),
                goal.DestinationKey, ProbePoint(), out refusal, out why);
            if (state != GoalContainerState.Available) { return false; }

            GoalBlock wind = goal.Block;
            if (!BeginWind(kind, wind)) { return false; }
            SaveGoal(true);
            CompanionDiagnostics.Record(body, "goal-wind", "kind=" + kind + "; block=" + wind + "; units=" + amount + "; " + GoalLoopRules.Describe(goal));
            body.TellCommander(kind == GoalWindDown.Unload
                ? F("goal.unload.start", Name(goal.Resource), amount)
                : F("goal.wind.block", Brief(), T(GoalLoopTexts.BlockKey(wind)), Name(goal.Resource), amount));
            return true;
        }

        /// <summary>
        /// Finishes a cancel. If the machine has not reached Cancelled yet it is stepped with
        /// Cancel, then the record is saved and the commander told how many units were delivered
        /// and how many are still held.
        /// </summary>
        private void EndCancelWind()
        {
            if (goal == null) { return; }
            winding = GoalWindDown.None;
            returning = false;
            if (goal.Phase != GoalPhase.Cancelled)
            {
                // The wind-down finished without reaching Cancelled. Record it as cancelled now.
                GoalLoopMachine.Step(goal, new GoalObservation { Interrupt = GoalInterrupt.Cancel, PortionCollected = ReadCollected() });
            }
            SaveGoal(true);
            int held = economy != null ? economy.HaulNpcUnits(goal.Resource) : 0;
            body.TellCommander(held > 0
                ? F("goal.cancel.keep", goal.Delivered, Name(goal.Resource), held)
                : F("goal.cancel.delivered", goal.Delivered));
            CompanionDiagnostics.Record(body, "goal-cancelled", "held=" + held + "; " + GoalLoopRules.Describe(goal));
        }

        /// <summary>
        /// Ends a wind-down that ran out of time: a Block wind stops with its recorded reason, or
        /// NoProgress; an Unload wind stops as NoCapacity. A Cancel wind is left for OnBlocked,
        /// which ends the cancel.
        /// </summary>
        private void ForceEndWind()
        {
            if (goal == null) { winding = GoalWindDown.None; return; }
            if (winding == GoalWindDown.Block)
            {
                GoalLoopMachine.Stop(goal, windBlock == GoalBlock.None ? GoalBlock.NoProgress : windBlock);
            }
            else if (winding == GoalWindDown.Unload)
            {
                GoalLoopMachine.Stop(goal, GoalBlock.NoCapacity);
            }
            OnBlocked();
        }

        /// <summary>
        /// Handles a stopped goal: reports it, notes a matching hint, aborts any trip and saves.
        /// </summary>
        private void OnBlocked()
        {
            if (goal == null) { return; }

            // Wind the carried units toward their stage first, but only when the stop allows it and a container is in reach.
            GoalWindDown wn = winding;
            // Only a goal not already winding may start a wind-down here, so a block during a
            // wind-down ends it rather than starting another.
            if (wn == GoalWindDown.None && TryWindOnBlock()) { return; }
            winding = GoalWindDown.None;
            if (wn == GoalWindDown.Cancel)
            {
                if (haul != null) { haul.AbortGoalTrip(); }
                EndCancelWind();
                return;
            }

            string text = GoalLoopTexts.Report(goal, economy != null ? economy.HaulNpcUnits(goal.Resource) : 0, T, Name);
            body.TellCommander(text);
            ActivityHintKind? kind = null;
            // Blocks without a matching hint kind, such as Inconsistent or StagingFailed, are
            // reported to the commander but add no hint.
            switch (goal.Block)
            {
                case GoalBlock.NoTool: kind = ActivityHintKind.NoTool; break;
                case GoalBlock.NoPath: kind = ActivityHintKind.NoPath; break;
                case GoalBlock.NothingFound: kind = ActivityHintKind.NothingFound; break;
                case GoalBlock.NeedContainer:
                case GoalBlock.ContainerFull:
                case GoalBlock.NoCapacity: kind = ActivityHintKind.CapacityRefused; break;
            }
            if (kind != null) { CompanionStatusReporter.Note(this, kind.Value, text); }
            if (haul != null) { haul.AbortGoalTrip(); }
            returning = false;
            SaveGoal(true);
            CompanionDiagnostics.RecordDecision(body, "goal-blocked", GoalLoopRules.Describe(goal));
        }

        /// <summary>
        /// Tries once per second to record the finished goal as a verified work event. After 30
        /// failed tries, about 30 seconds, the memory is dropped.
        /// </summary>
        private void DeliverMemory()
        {
            if (pendingMemoryId.Length == 0 || Time.time < memoryAt) { return; }
            memoryAt = Time.time + 1f;
            CompanionDialogue mind = GetComponent<CompanionDialogue>();
            if (mind != null && mind.EnsureVerifiedGameEvent(pendingMemoryId, MemoryGameEvent.WorkCompleted, body.Commander, pendingMemoryText))
            {
                pendingMemoryId = "";
                pendingMemoryText = "";
            }
            else if (++memoryAttempts > 30)
            {
                // Give up quietly. The owner reply already carried the same fact.
                pendingMemoryId = "";
                pendingMemoryText = "";
            }
        }

        /// <summary>
        /// True only for the Placed or Ready staging chest of an open goal that has staging
        /// consent, matching the key and a supported resource.
        /// </summary>
        internal bool OwnsStagingChest(string key, string prefab)
        {
            StagingChest e = staging != null ? staging.Entry : null;
            if (e == null || goal == null || goal.Terminal || !goal.StagingConsent) { return false; }
            if (e.ChestKey != key) { return false; }
            if (e.State != StagingState.Placed && e.State != StagingState.Ready) { return false; }
            return GoalLoopRules.SupportedResource(prefab);
        }

        /// <summary>
        /// Collects the facts StagingRules decides on. Distance is taken from where the chest was
        /// observed, or from its recorded position if it is not present, to the goal anchor.
        /// </summary>
        private StagingFacts StagingFactsNow(bool permitted)
        {
            StagingFacts f = new StagingFacts
            {
                PermittedInRange = permitted,
                Consent = goal.StagingConsent,
                PlacedForThisGoal = goal.StagingPlaced
            };
            StagingChest e = staging != null ? staging.Entry : null;
            if (e != null)
            {
                f.HasEntry = true;
                f.EntryState = e.State;
                if (e.ChestKey.Length > 0 && economy != null)
                {
                    Vector3 at;
                    bool loaded;
                    f.EntryPresent = economy.GoalLoopObserveContainer(e.ChestKey, e.X, e.Y, e.Z, out at, out loaded);
                    f.EntryAreaLoaded = loaded;
                    f.EntryDistance = Vector3.Distance(f.EntryPresent ? at : new Vector3(e.X, e.Y, e.Z), Anchor());
                    f.EntryGrantOk = economy.GoalLoopHasDepositGrant(e.ChestKey, goal.Resource);
                }
            }
            CompanionBuilding b = GetComponent<CompanionBuilding>();
            // Building must have no persistence error and be terminal or waiting for confirmation,
            // with the companion's inventory unlocked.
            f.BuildingReady = b != null && !b.PersistenceError && (b.IsTerminal || b.AwaitingConfirmation) && !body.InventoryMutationLocked;
            f.CommanderNear = body.CanInteractLocally();
            int need;
            int have;
            bool toolOk;
            string noMaterialsKey;
            if (b != null && b.GoalLoopChestPrerequisites(out need, out have, out toolOk, out noMaterialsKey))
            {
                f.MaterialsKnown = true;
                f.MaterialNeed = need;
                f.MaterialHave = have;
                f.ToolOk = toolOk;
            }
            return f;
        }

        /// <summary>
        /// Acts on the staging decision for the current facts. Placing a chest, registering a
        /// grant, waiting for the commander, using a chest or waiting on the building are handled;
        /// any other decision stops the goal with its block or NeedContainer.
        /// </summary>
        private void ResolveStaging(int carried)
        {
            StagingDecision d = StagingRules.Decide(StagingFactsNow(false));
            switch (d.Kind)
            {
                case StagingDecisionKind.PlaceNew:
                    string why;
                    if (!PlaceStaging(Player.m_localPlayer, out why))
                    {
                        GoalLoopMachine.Stop(goal, GoalBlock.StagingFailed);
                        OnBlocked();
                        body.TellCommander(why.Length > 0 ? why : T("goal.block.stagingfailed"));
                    }
                    break;
                case StagingDecisionKind.RegisterGrant:
                    TryRegisterStagingGrant();
                    break;
                // With the commander away, the goal is stepped with CommanderAway, any trip
                // aborted and the commander asked to come near.
                case StagingDecisionKind.NeedCommander:
                    GoalLoopMachine.Step(goal, new GoalObservation { Interrupt = GoalInterrupt.CommanderAway });
                    if (haul != null) { haul.AbortGoalTrip(); }
                    SaveGoal(true);
                    body.TellCommander(T("goal.staging.near"));
                    break;
                case StagingDecisionKind.UsePermitted:
                case StagingDecisionKind.UseRegistered:
                    // A usable chest only needs a fresh probe on the next observation.
                    probedAt = -1000;
                    break;
                case StagingDecisionKind.WaitBuilding:
                    break;
                default:
                    GoalLoopMachine.Stop(goal, d.Block == GoalBlock.None ? GoalBlock.NeedContainer : d.Block);
                    OnBlocked();
                    // A missing-materials block tells which material is missing when the building
                    // can name it, and returns before the generic container message.
                    if (d.Block == GoalBlock.StagingMaterials)
                    {
                        CompanionBuilding house = GetComponent<CompanionBuilding>();
                        int need;
                        int have;
                        bool toolOk;
                        string noMaterialsKey;
                        if (house != null && house.GoalLoopChestPrerequisites(out need, out have, out toolOk, out noMaterialsKey) && noMaterialsKey.Length > 0)
                        {
                            body.TellCommander(F("goal.staging.materials", noMaterialsKey));
                            return;
                        }
                    }
                    if (goal.Block == GoalBlock.NeedContainer)
                    {
                        body.TellCommander(goal.StagingConsent ? T("goal.staging.far") : T("goal.staging.need"));
                    }
                    break;
            }
        }

        /// <summary>
        /// Plans one staging chest at the companion's position and asks the building component to
        /// place it. The plan and the goal's StagingPlaced flag are saved before any building
        /// starts, and each later failure abandons the plan.
        /// </summary>
        private bool PlaceStaging(Player player, out string reason)
        {
            reason = T("goal.block.stagingfailed");
            CompanionBuilding b = GetComponent<CompanionBuilding>();
            if (player == null || b == null || staging == null || stagingFailed || goal == null) { return false; }

            // Never overwrite a record it does not own.
            if (staging.ReleaseUnfinished()) { SaveStaging(true); }
            // Released and refreshed first, so the registry reflects the world before a new plan
            // is made.
            RefreshStaging();
            Vector3 siteAt = transform.position;

            string chestKey;
            string planWhy;
            if (!staging.TryPlan(goal.Id, goal.Resource, siteAt.x, siteAt.y, siteAt.z, DateTime.UtcNow.Ticks, out planWhy))
            { return false; }

            goal.StagingPlaced = true;
            if (!SaveStaging(true) || !SaveGoal(true))
            {
                staging.Abandon();
                return false;
            }

            // Place one chest for this goal at the companion's position.
            if (!b.GoalLoopPrepareChest(player, out chestKey))
            {
                staging.Abandon();
                SaveStaging(true);
                // On this failure the out string from the building call is passed back as the
                // reason.
                reason = chestKey;
                return false;
            }
            // Placing needs the Build mode; if that command is refused, the prepared chest is
            // cancelled.
            if (!body.Command(CompanionMode.Build))
            {
                b.GoalLoopCancelChest();
                staging.Abandon();
                SaveStaging(true);
                return false;
            }
            // The Build command's id becomes the goal's own, so DetectInterrupt does not treat it
            // as a new owner command.
            goal.OwnCommand = view.GetZDO().GetLong("lc_last_command", 0);
            if (!SaveGoal(true)) { return false; }
            body.TellCommander(T("goal.staging.placing"));
            return true;
        }

        /// <summary>
        /// Registers the deposit grant for the staging chest. A failure is told to the commander
        /// once per goal; success marks a Placed entry Ready, tells the machine, saves both records
        /// and clears the probe cache.
        /// </summary>
        private void TryRegisterStagingGrant()
        {
            StagingChest e = staging != null ? staging.Entry : null;
            if (e == null || economy == null || e.ChestKey.Length == 0) { return; }
            string why;
            if (!economy.GoalLoopRegisterStagingGrant(e.ChestKey, goal.Resource, out why))
            {
                if (!grantTold)
                {
                    grantTold = true;
                    body.TellCommander(T("goal.staging.grant"));
                }
                return;
            }
            if (e.State == StagingState.Placed) { staging.MarkReady(DateTime.UtcNow.Ticks); }
            GoalLoopMachine.StagingReady(goal, e.ChestKey);
            SaveStaging(true);
            SaveGoal(true);
            probedAt = -1000;
            body.TellCommander(T("goal.staging.ready"));
        }

        /// <summary>
        /// Gives up unfinished staging entries; skipped when the registry is missing, empty or
        /// failed.
        /// </summary>
        private void ReleaseStaging()
        {
            if (staging == null || staging.Entry == null || stagingFailed) { return; }
            if (staging.ReleaseUnfinished()) { SaveStaging(true); }
        }

        /// <summary>
        /// With no open goal, unfinished staging is released every 5 seconds.
        /// </summary>
        private void IdleStaging()
        {
            stagingTimer -= Time.deltaTime;
            if (stagingTimer > 0f) { return; }
            stagingTimer = 5f;
            ReleaseStaging();
        }

        /// <summary>
        /// Re-observes a Ready chest before planning; saves only when the observation moved it out
        /// of Ready.
        /// </summary>
        private void RefreshStaging()
        {
            StagingChest e = staging != null ? staging.Entry : null;
            if (e == null || economy == null || e.State != StagingState.Ready || e.ChestKey.Length == 0) { return; }
            Vector3 at;
            bool loaded;
            bool present = economy.GoalLoopObserveContainer(e.ChestKey, e.X, e.Y, e.Z, out at, out loaded);
            staging.Observe(present, loaded, DateTime.UtcNow.Ticks);
            if (e.State != StagingState.Ready) { SaveStaging(true); }
        }

        /// <summary>
        /// Advances the staging entry once per StagingSeconds, using building and economy
        /// observations.
        /// </summary>
        private void TickStaging()
        {
            if (staging == null || staging.Entry == null || goal == null || economy == null) { return; }
            StagingChest e = staging.Entry;
            long now = DateTime.UtcNow.Ticks;

            if (e.State == StagingState.Planned || e.State == StagingState.Placed)
            {
                CompanionBuilding b = GetComponent<CompanionBuilding>();
                string key = "";
                Vector3 at;
                GoalChestBuild st = b != null ? b.GoalLoopChestState(out key, out at) : GoalChestBuild.None;
                // A failed build, or no build for over 120 seconds since PlacedTicks, abandons a
                // Planned entry or retires a Placed one, and stops an open goal as StagingFailed.
                if (st == GoalChestBuild.Failed || (st == GoalChestBuild.None && now - e.PlacedTicks > TimeSpan.FromSeconds(120).Ticks))
                {
                    if (e.State == StagingState.Planned) { staging.Abandon(); } else { staging.Retire(); }
                    SaveStaging(true);
                    if (goal.Open && !goal.Terminal)
                    {
                        GoalLoopMachine.Stop(goal, GoalBlock.StagingFailed);
                        OnBlocked();
                    }
                    return;
                }
                // A Planned entry becomes Placed once the building reports a valid key that the
                // economy recognizes as a staging chest.
                if (e.State == StagingState.Planned && key.Length > 0 && GoalLoopRules.ValidKey(key, false) && economy.GoalLoopIsStagingChest(key))
                {
                    staging.MarkPlaced(key, now);
                    SaveStaging(true);
                }
                if (st == GoalChestBuild.Completed && e.State == StagingState.Placed)
                {
                    // Keep trying to register the grant for a while, then give up on this chest.
                    if (grantSince <= 0) { grantSince = Time.time; }
                    if (Time.time - grantSince > 60f)
                    {
                        staging.Retire();
                        SaveStaging(true);
                        GoalLoopMachine.Stop(goal, GoalBlock.NeedContainer);
                        OnBlocked();
                        grantSince = 0;
                        return;
                    }
                    TryRegisterStagingGrant();
                    if (e.State == StagingState.Ready) { grantSince = 0; }
                }
                return;
            }
            if (e.State == StagingState.Ready && e.ChestKey.Length > 0)
            {
                StagingState before = e.State;
                Vector3 at;
                bool loaded;
                bool present = economy.GoalLoopObserveContainer(e.ChestKey, e.X, e.Y, e.Z, out at, out loaded);
                staging.Observe(present, loaded, now);
                // A Ready chest is re-observed every tick; the registry is saved, unforced, when
                // its state changed or the chest is present.
                if (e.State != before || present) { SaveStaging(false); }
            }
        }

        /// <summary>
        /// Commands count only from the local player who is this companion's commander and can
        /// interact with it locally.
        /// </summary>
        private bool Gate(Player player)
        {
            return player != null && player == Player.m_localPlayer
                && player.GetPlayerID() == body.Commander
                && body.CanInteractLocally();
        }

        /// <summary>
        /// Validates and creates a new goal from dialogue. Checks run in order: gate and readiness,
        /// load, no open goal, mode, idle executors, the container around probeAt or the companion,
        /// then creation and quantity. The first failure rejects with a capped message.
        /// </summary>
        internal DialogueExecutionResult Accept(Player player, GoalLoopRequest request,
            Vector3? farSite = null, Vector3? probeAt = null)
        {
            if (!Gate(player) || economy == null || haul == null || !economy.HaulReady(out _))
            { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.notready"))); }
            if (!EnsureLoaded())
            { return DialogueExecutionResult.Rejected(Cap(failed ? T("goal.refuse.state") : T("goal.refuse.notready"))); }
            if (goal != null && !goal.Terminal)
            { return DialogueExecutionResult.Rejected(Cap(F("goal.refuse.exists", GoalLoopTexts.Brief(goal, T, Name)))); }

            {
                CompanionMode mode = body.Mode;
                if (mode != CompanionMode.Follow && mode != CompanionMode.Stay && mode != CompanionMode.Guard)
                { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.mode"))); }
            }
            if (haul.Active || economy.HaulBusy || GetComponent<ProgressionDriver>()?.Active == true
                || (GetComponent<CompanionBuilding>()?.HasActiveTask ?? false))
            { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.busy"))); }
            // A foraging inventory hold is still in progress, so no goal is accepted now.
            if (GetComponent<CompanionForaging>()?.InventoryHoldRequired == true)
            { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.notready"))); }

            string prefab = request.Resource;
            int held = economy.HaulNpcUnits(prefab);
            HaulRefusal refusal;
            string chestKey;
            // A probe with an empty key finds any usable container for up to 1000 units; chestKey
            // receives the found key when there is one.
            GoalContainerState state = haul.ProbeGoalContainer(prefab, 1000, "", probeAt ?? transform.position, out refusal, out chestKey);
            bool stagingNeeded = false;
            // With no container in range, the goal can still go ahead by placing a staging chest,
            // but only with staging consent.
            if (state == GoalContainerState.NoneInRange || state == GoalContainerState.Missing)
            {
                if (!request.StagingConsent)
                {
                    return DialogueExecutionResult.Rejected(Cap(F("goal.block.needcontainer") + ". " + T("goal.staging.need")));
                }
                stagingNeeded = true;
            }
            else if (state == GoalContainerState.Unknown)
            { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.notready"))); }
            // Staging is not combined with a far site; such a request is rejected.
            if (stagingNeeded && farSite != null)
            { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.notready"))); }

            long world = ZNet.instance.GetWorldUID();
            string id = view.GetZDO().GetString("lc_id", "");
            Vector3 placedAt = farSite ?? transform.position;
            // The previous record is superseded and its number stored in the new one.
            int supersedes = GoalLoopMachine.Supersede(goal);
            GoalLoopGoal created;
            try
            {
                // The id is a fresh GUID in "N" format, 32 hex digits without hyphens.
                created = GoalLoopGoal.Create(Guid.NewGuid().ToString("N"), supersedes, world, id, body.Commander,
                    request, placedAt.x, placedAt.y, placedAt.z, DateTime.UtcNow.Ticks);
            }
            catch (ArgumentException)
            { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.resource"))); }

            // TargetStock binds the found chest as destination and records its current count as
            // both baseline and last seen; an unreadable stock rejects.
            if (request.Mode == GoalQuantityMode.TargetStock && !stagingNeeded)
            {
                int stock = chestKey.Length > 0 ? economy.HaulChestUnits(chestKey, prefab) : -1;
                if (stock < 0) { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.notready"))); }
                created.DestinationKey = chestKey;
                created.StockBaseline = stock;
                created.StockSeen = stock;
            }
            // Rejected as already satisfied only when nothing remains to collect and nothing
            // carried can be delivered; the message shows stock plus carried against the requested
            // quantity.
            if (GoalLoopRules.Remaining(created, held, created.StockSeen) < 1
                && GoalLoopRules.Deliverable(created, held, created.StockSeen) < 1)
            { return DialogueExecutionResult.Rejected(Cap(F("goal.refuse.satisfied", Math.Max(created.StockSeen, 0) + GoalLoopRules.Carried(created, held), request.Quantity))); }

            // Clears any stale haul result and resets every per-goal field before the first save;
            // if that save fails, the previous record is restored in memory.
            haul.DropGoalResult();
            GoalLoopGoal previous = goal;
            goal = created;
            savedCopy = null;
            latchedStop = GoalPortionStop.None;
            returning = false;
            probed = GoalContainerState.Unknown;
            probedAt = -1000;
            cachedStock = -1;
            calmResumes = 0;
            calmSince = -1;
            grantTold = false;
            winding = GoalWindDown.None;
            windBlock = GoalBlock.None;
            deathTold = false;
            if (!SaveGoal(true))
            { goal = previous; return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.save"))); }

            string text = F("goal.accepted", Name(prefab), request.Quantity,
                T(GoalLoopTexts.ModeKey(request.Mode)), 20);
            // A far-site goal starts by delivering what is carried, or otherwise by heading out
            // with a zeroed return clock.
            if (farSite != null)
            {
                // Placed at a far site: deliver what is carried, otherwise head out.
                bool pickup = GoalLoopRules.Carried(goal, held) > 0;
                goal.Phase = pickup ? GoalPhase.Deliver : GoalPhase.Return;
                if (!pickup) { goal.ReturnClock = 0; }
                if (!SaveGoal(true))
                {
                    // When the phase cannot be saved, the new record is superseded and saved so it
                    // does not resume on reload.
                    GoalLoopMachine.Supersede(goal);
                    SaveGoal(true);
                    return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.save")));
                }
                navigationReset = true;
                return DialogueExecutionResult.Accepted(Cap(text));
            }
            if (stagingNeeded)
            {
                string why;
                if (!PlaceStaging(player, out why))
                {
                    // Release the just-accepted record so automation cannot remember an unplaced request.
                    GoalLoopMachine.Supersede(goal);
                    SaveGoal(true);
                    return DialogueExecutionResult.Rejected(Cap(why.Length > 0 ? why : T("goal.block.stagingfailed")));
                }
                return DialogueExecutionResult.Accepted(Cap(text + " " + T("goal.staging.placing")));
            }

            // The first portion is sized from what remains, counted against current chest stock,
            // and from free carry capacity.
            GoalObservation first = Observe(0);
            int firstTake = GoalLoopRules.PortionSize(GoalLoopRules.Remaining(goal, held, first.ChestStock),
                GoalLoopRules.Capacity(first.Carry));
            if (GoalLoopRules.Carried(goal, held) > 0)
            {
                // Deliver what is already carried before arming goal work.
                goal.Phase = GoalPhase.Deliver;
                SaveGoal(true);
                return DialogueExecutionResult.Accepted(Cap(text));
            }
            // With no room to collect, held units are unloaded first if a container is available;
            // otherwise the record is superseded and the request refused as NoCapacity.
            if (firstTake < 1)
            {
                if (held > 0)
                {
                    // No room to collect: unload the held units first when a container is available.
                    HaulRefusal noRoom;
                    string noRoomWhy;
                    if (haul.ProbeGoalContainer(prefab, Math.Max(1, Math.Min(held, 1000)), goal.DestinationKey, ProbePoint(),
                            out noRoom, out noRoomWhy) == GoalContainerState.Available
                        && BeginWind(GoalWindDown.Unload, GoalBlock.None) && SaveGoal(true))
                    {
                        return DialogueExecutionResult.Accepted(Cap(text + " " + F("goal.unload.start", Name(prefab), held)));
                    }
                }
                winding = GoalWindDown.None;
                GoalLoopMachine.Supersede(goal);
                SaveGoal(true);
                return DialogueExecutionResult.Rejected(Cap(F(GoalLoopTexts.BlockKey(GoalBlock.NoCapacity))));
            }
            long token;
            string why2;
            // Arming the first portion must succeed and be accepted by the machine; any failure
            // supersedes the new record and rejects with the arm reason.
            if (body.TryArmGoalPortion(prefab, firstTake, goal.Radius, Anchor(), out token, out why2, false) != GoalArmResult.Armed
                || !GoalLoopMachine.PortionArmed(goal, token, firstTake, token))
            {
                GoalLoopMachine.Supersede(goal);
                SaveGoal(true);
                return DialogueExecutionResult.Rejected(Cap(F("goal.refuse.arm", why2)));
            }
            SaveGoal(true);
            navigationReset = true;
            return DialogueExecutionResult.Accepted(Cap(text));
        }

        /// <summary>
        /// Limits replies to 480 characters: longer text keeps 479 and adds an ellipsis.
        /// </summary>
        private static string Cap(string text)
        {
            return text.Length <= 480 ? text : text.Substring(0, 479) + "…";
        }

        /// <summary>
        /// Creates the next part of a multi-part haul for the long trip, anchored at site. Unlike
        /// Accept there is no player gate, Forage mode is allowed and a locked inventory counts as
        /// busy; a container reporting Available around home is required.
        /// </summary>
        internal bool TryAcceptPart(GoalLoopRequest request, Vector3 site, Vector3 home,
            out GoalLoopGoal created, out string why)
        {
            created = null;
            why = "";
            if (economy == null || haul == null || !economy.HaulReady(out _) || !EnsureLoaded())
            { why = "not ready"; return false; }
            if (goal != null && !goal.Terminal) { why = "a goal is open"; return false; }

            CompanionMode mode = body.Mode;
            if (mode != CompanionMode.Follow && mode != CompanionMode.Stay && mode != CompanionMode.Guard && mode != CompanionMode.Forage)
            { why = "mode " + mode; return false; }
            if (haul.Active || economy.HaulBusy || GetComponent<ProgressionDriver>()?.Active == true
                || (GetComponent<CompanionBuilding>()?.HasActiveTask ?? false) || body.InventoryMutationLocked)
            { why = "busy"; return false; }

            // Only with a permitted chest at home.
            HaulRefusal refusal;
            if (haul.ProbeGoalContainer(request.Resource, 1000, "", home, out refusal, out why) != GoalContainerState.Available)
            { why = "no permitted chest at home"; return false; }

            long world = ZNet.instance.GetWorldUID();
            string id = view.GetZDO().GetString("lc_id", "");
            int supersedes = GoalLoopMachine.Supersede(goal);
            GoalLoopGoal part;
            try
            {
                part = GoalLoopGoal.Create(Guid.NewGuid().ToString("N"), supersedes, world, id, body.Commander,
                    request, site.x, site.y, site.z, DateTime.UtcNow.Ticks);
            }
            catch (ArgumentException) { why = "invalid part"; return false; }

            // Units already in hand are delivered first; otherwise the part heads out to its site.
            int carried = economy.HaulNpcUnits(request.Resource);
            // A part with units already in hand starts by delivering them; otherwise it heads for
            // its site with a zeroed return clock.
            if (GoalLoopRules.Carried(part, carried) > 0) { part.Phase = GoalPhase.Deliver; }
            else { part.Phase = GoalPhase.Return; part.ReturnClock = 0; }
            // The current command id is adopted at once so the part is not interrupted by the
            // command that is already running.
            part.OwnCommand = view.GetZDO().GetLong("lc_last_command", 0);
            haul.DropGoalResult();

            GoalLoopGoal previous = goal;
            goal = part;
            savedCopy = null;
            latchedStop = GoalPortionStop.None;
            returning = false;
            probed = GoalContainerState.Unknown;
            probedAt = -1000;
            cachedStock = -1;
            calmResumes = 0;
            calmSince = -1;
            grantTold = false;
            winding = GoalWindDown.None;
            windBlock = GoalBlock.None;
            deathTold = false;
            // A failed save restores the previous record in memory and reports "save".
            if (!SaveGoal(true)) { goal = previous; why = "save"; return false; }
            navigationReset = true;
            created = part;
            CompanionDiagnostics.Record(body, "goal-part", "next part of a home haul: " + GoalLoopRules.Describe(part));
            return true;
        }

        /// <summary>
        /// Returns null when there is no open goal so the caller can handle the request some other
        /// way. An active goal or a running cancel just reports status.
        /// </summary>
        internal DialogueExecutionResult? Resume(Player player)
        {
            if (!EnsureLoaded() || goal == null || goal.Terminal) { return null; }
            if (!Gate(player)) { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.notready"))); }
            if (goal.Active) { return DialogueExecutionResult.Accepted(Cap(StatusText())); }
            if (winding == GoalWindDown.Cancel) { return DialogueExecutionResult.Accepted(Cap(StatusText())); }

            // Credit an old portion before the resume check.
            if (goal.PortionToken != 0)
            {
                bool superseded;
                bool active;
                int done;
                // A goal without its own command reads the portion under the current command id.
                body.ReadGoalPortion(goal.PortionToken, goal.OwnCommand == 0 ? view.GetZDO().GetLong("lc_last_command", 0) : goal.OwnCommand,
                    out superseded, out active, out done);
                // Units from the old portion are credited first, and a superseded portion is
                // dropped before the resume check.
                GoalLoopRules.CreditPortion(goal, done);
                if (superseded) { GoalLoopMachine.DropPortion(goal); }
            }

            bool extended;
            // The machine may refuse a resume; the record is still saved and the commander told it
            // is spent.
            if (!GoalLoopMachine.Resume(goal, out extended))
            {
                SaveGoal(true);
                return DialogueExecutionResult.Rejected(Cap(T("goal.resume.spent")));
            }
            // Adopting the current command id and zeroing the step timer lets the next Drive step
            // at once without treating the current command as foreign.
            goal.OwnCommand = view.GetZDO().GetLong("lc_last_command", 0);
            winding = GoalWindDown.None;
            windBlock = GoalBlock.None;
            latchedStop = GoalPortionStop.None;
            returning = false;
            probed = GoalContainerState.Unknown;
            probedAt = -1000;
            stepTimer = 0;
            navigationReset = true;
            if (!SaveGoal(true)) { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.save"))); }
            int held = economy != null ? economy.HaulNpcUnits(goal.Resource) : 0;
            int carried = GoalLoopRules.Carried(goal, held);
            // An extended resume reports extensions used out of 3 with delivered against target; a
            // plain one reports delivered, target and carried.
            return DialogueExecutionResult.Accepted(Cap(extended
                ? F("goal.resume.extended", goal.Extensions, 3, goal.Delivered, goal.Target)
                : F("goal.resume.done", goal.Delivered, goal.Target, carried)));
        }

        /// <summary>
        /// Cancels the open goal. If carried units can still be delivered and a container is
        /// available, a Cancel wind-down delivers them first and EndCancelWind finishes later;
        /// otherwise the goal is cancelled at once.
        /// </summary>
        internal DialogueExecutionResult? Cancel(Player player)
        {
            if (!EnsureLoaded() || goal == null || goal.Terminal) { return null; }
            if (!Gate(player)) { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.notready"))); }

            int held = economy != null ? economy.HaulNpcUnits(goal.Resource) : 0;
            int stock = goal.Mode == GoalQuantityMode.TargetStock && cachedStock >= 0 ? cachedStock : -1;
            // Nothing is delivered for a paused goal or during a cancel that is already winding.
            int deliverable = goal.Paused || winding == GoalWindDown.Cancel ? 0 : GoalLoopRules.Deliverable(goal, held, stock);
            if (deliverable > 0 && haul != null)
            {
                // Move the accepted carried units before the record ends.
                HaulRefusal refusal;
                string why;
                if (haul.ProbeGoalContainer(goal.Resource, Math.Min(deliverable, 1000), goal.DestinationKey, ProbePoint(),
                        out refusal, out why) == GoalContainerState.Available)
                {
                    // Before the wind-down, any trip, pending staging chest and unfinished staging
                    // entry are dropped, so only the delivery remains.
                    haul.AbortGoalTrip();
                    GetComponent<CompanionBuilding>()?.GoalLoopCancelChest();
                    ReleaseStaging();
                    if (BeginWind(GoalWindDown.Cancel, GoalBlock.None))
                    {
                        if (!SaveGoal(true))
                        { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.save"))); }
                        return DialogueExecutionResult.Accepted(Cap(F("goal.cancel.deliver", Name(goal.Resource), deliverable)));
                    }
                }
            }
            winding = GoalWindDown.None;
            GoalLoopMachine.Step(goal, new GoalObservation { Interrupt = GoalInterrupt.Cancel, PortionCollected = ReadCollected() });
            if (haul != null) { haul.AbortGoalTrip(); }
            GetComponent<CompanionBuilding>()?.GoalLoopCancelChest();
            ReleaseStaging();
            returning = false;
            if (!SaveGoal(true)) { return DialogueExecutionResult.Rejected(Cap(T("goal.refuse.save"))); }
            // Held units are read again after the cancel so the reply reflects the inventory after
            // the trip abort.
            held = economy != null ? economy.HaulNpcUnits(goal.Resource) : 0;
            if (held > 0)
            {
                return DialogueExecutionResult.Accepted(Cap(F("goal.cancel.keep", goal.Delivered, Name(goal.Resource), held)));
            }
            return DialogueExecutionResult.Accepted(Cap(F("goal.cancel.done", goal.Delivered, GoalLoopRules.Carried(goal, held))));
        }

        /// <summary>
        /// Reports a death at most once per goal: steps the machine with Death, aborts the trip,
        /// saves and tells the commander what was held. Any exception is recorded rather than
        /// thrown.
        /// </summary>
        internal void OnBodyDeath()
        {
            try
            {
                if (deathTold || view == null || !view.IsValid() || !view.IsOwner()) { return; }
                // Loading is attempted here because death can happen before Update has loaded the
                // record.
                if (!loaded && !EnsureLoaded()) { return; }
                if (goal == null || goal.Terminal || failed) { return; }
                deathTold = true;
                int held = economy != null ? economy.HaulNpcUnits(goal.Resource) : 0;
                string brief = Brief();
                winding = GoalWindDown.None;
                GoalLoopMachine.Step(goal, new GoalObservation { Interrupt = GoalInterrupt.Death, PortionCollected = ReadCollected() });
                if (haul != null) { haul.AbortGoalTrip(); }
                SaveGoal(true);
                body.TellCommander(held > 0
                    ? F("goal.death", brief, Name(goal.Resource), held)
                    : F("goal.death.empty", brief));
                CompanionDiagnostics.Record(body, "goal-death", "held=" + held + "; " + GoalLoopRules.Describe(goal));
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(body, "goal-death-failed", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Covers a body that is already dead when the component is destroyed without a death
        /// report.
        /// </summary>
        private void OnDestroy()
        {
            // Record a death that was not reported before the body went away.
            try
            {
                if (!deathTold && body != null && body.IsDead()) { OnBodyDeath(); }
            }
            catch (Exception)
            {
                // Unloading or other despawn. Nothing to report.
            }
        }

        /// <summary>
        /// Failure is checked before and after EnsureLoaded, since loading itself can latch it.
        /// </summary>
        internal string StatusText()
        {
            if (failed) { return T("goal.refuse.state"); }
            if (!EnsureLoaded() || goal == null) { return failed ? T("goal.refuse.state") : T("goal.status.none"); }
            int held = economy != null ? economy.HaulNpcUnits(goal.Resource) : 0;
            // Stock appears in the status only for TargetStock goals with a cached count.
            string text = GoalLoopTexts.Status(goal, held, T, Name, goal.Mode == GoalQuantityMode.TargetStock && cachedStock >= 0 ? cachedStock : -1);
            string far = FarStatus();
            return far.Length == 0 ? text : text + " " + far;
        }

        /// <summary>
        /// Empty unless the goal is open, so closed goals add nothing to summaries.
        /// </summary>
        public string Summary { get { return Open ? StatusText() : ""; } }
        internal string Brief() { return goal != null ? GoalLoopTexts.Brief(goal, T, Name) : ""; }

        #region Staying with distance

        /// <summary>
        /// Cached long-trip component; the Unity null check re-fetches it once the cached component
        /// is destroyed.
        /// </summary>
        private CompanionLongTrip farLoop;

        private CompanionLongTrip Far
        {
            get { return farLoop != null ? farLoop : (farLoop = GetComponent<CompanionLongTrip>()); }
        }

        internal bool FarLoaded { get { return loaded && !failed; } }

        // Where probes point: the long trip's base point when it has one, otherwise the goal anchor.
        private Vector3 ProbePoint()
        {
            Vector3 point;
            return goal != null && Far != null && Far.TryBasePoint(goal, out point) ? point : Anchor();
        }

        private void FarShape(ref GoalObservation o)
        {
            if (goal != null) { Far?.Shape(goal, ref o); }
        }

        /// <summary>
        /// With no long trip, arming and trips are always allowed.
        /// </summary>
        private bool FarMayArm()
        {
            return goal == null || Far == null || Far.MayArm(goal);
        }

        private bool FarMayStartTrip()
        {
            return goal == null || Far == null || Far.MayStartTrip(goal);
        }

        /// <summary>
        /// Out values default to standing still; true only when the long trip supplies a
        /// destination.
        /// </summary>
        private bool FarDrive(float dt, out Vector3 destination, out float stopDistance, out string status, out bool moves)
        {
            destination = transform.position;
            stopDistance = 3f;
            status = "";
            moves = false;
            return goal != null && Far != null && Far.Drive(dt, goal, returning, returnPoint, out destination, out stopDistance, out status, out moves);
        }

        private bool FarErrandDrive(out Vector3 destination, out float stopDistance, out string status, out bool moves)
        {
            destination = transform.position;
            stopDistance = 3f;
            status = "";
            moves = false;
            return goal != null && Far != null && Far.DriveErrand(goal, out destination, out stopDistance, out status, out moves);
        }

        private string FarStatus()
        {
            return goal == null || Far == null ? "" : Far.StatusSuffix(goal);
        }

        private void FarStalledWorker()
        {
            if (goal != null) { Far?.StopStalledWorker(this, goal); }
        }

        /// <summary>
        /// False with empty text when there is no goal or long trip, so OnFinished uses its own
        /// report.
        /// </summary>
        private bool FarHomeFinish(out string text, out bool more)
        {
            text = "";
            more = false;
            return goal != null && Far != null && Far.HomeFinishText(goal, out text, out more);
        }

        /// <summary>
        /// Pauses an active goal for a long-trip reason, the same way ApplyInterrupt does but
        /// without telling the commander; returns whether the goal is now paused.
        /// </summary>
        internal bool FarPause(GoalInterrupt why)
        {
            if (goal == null || !goal.Active) { return false; }
            GoalLoopMachine.Step(goal, new GoalObservation { Interrupt = why, PortionCollected = ReadCollected() });
            if (haul != null) { haul.AbortGoalTrip(); }
            returning = false;
            SaveGoal(true);
            CompanionDiagnostics.RecordDecision(body, "goal-pause", "reason=" + why + " (far loop); " + GoalLoopRules.Describe(goal));
            return goal.Paused;
        }

        /// <summary>
        /// Resume without gate, reply or wind-down reset: credits and drops the old portion, asks
        /// the machine, adopts the current command, clears caches and returns whether the save
        /// succeeded.
        /// </summary>
        internal bool FarResume()
        {
            if (goal == null || goal.Terminal || !EnsureLoaded()) { return false; }
            if (goal.PortionToken != 0)
            {
                bool superseded;
                bool active;
                int done;
                body.ReadGoalPortion(goal.PortionToken, goal.OwnCommand == 0 ? view.GetZDO().GetLong("lc_last_command", 0) : goal.OwnCommand,
                    out superseded, out active, out done);
                GoalLoopRules.CreditPortion(goal, done);
                if (superseded) { GoalLoopMachine.DropPortion(goal); }
            }
            bool extended;
            if (!GoalLoopMachine.Resume(goal, out extended))
            {
                SaveGoal(true);
                return false;
            }
            goal.OwnCommand = view.GetZDO().GetLong("lc_last_command", 0);
            latchedStop = GoalPortionStop.None;
            returning = false;
            probed = GoalContainerState.Unknown;
            probedAt = -1000;
            stepTimer = 0;
            navigationReset = true;
            return SaveGoal(true);
        }

        /// <summary>
        /// Credits what the portion collected before dropping it, so no units are lost from the
        /// count.
        /// </summary>
        internal void FarDropPortion()
        {
            if (goal == null || goal.PortionToken == 0) { return; }
            GoalLoopRules.CreditPortion(goal, ReadCollected());
            GoalLoopMachine.DropPortion(goal);
            latchedStop = GoalPortionStop.None;
            SaveGoal(true);
        }

        /// <summary>
        /// Takes the current command id as the goal's own, so the next DetectInterrupt does not
        /// treat it as a new command.
        /// </summary>
        internal void FarAdoptCommand()
        {
            if (goal == null || view == null || !view.IsValid()) { return; }
            goal.OwnCommand = view.GetZDO().GetLong("lc_last_command", 0);
            SaveGoal(true);
        }

        internal void FarNavigationReset()
        {
            navigationReset = true;
        }

        /// <summary>
        /// Moves the anchor to a finite point; a blocked or paused goal is resumed there, and any
        /// other goal is just saved.
        /// </summary>
        internal bool FarRelocate(Vector3 site)
        {
            if (goal == null || goal.Terminal || !GoalLoopRules.FinitePoint(site.x, site.y, site.z)) { return false; }
            goal.AnchorX = site.x;
            goal.AnchorY = site.y;
            goal.AnchorZ = site.z;
            if (goal.Phase == GoalPhase.Blocked || goal.Paused) { return FarResume(); }
            return SaveGoal(true);
        }

        #endregion
    }
}
