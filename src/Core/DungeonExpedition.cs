/*
 * Runs one companion errand into an instanced place and back as a stage machine. Each Step call
 * takes a DungeonObservation, updates time, distance and damage accounting, and hands off to the
 * method for the stored stage. That method returns a DungeonCommand and may change the stage.
 * Crossings take two calls: a stage method returns a Cross command and sets crossPending, and only
 * OnCrossResult moves the stage into Crossing or ExitCrossing. OnLootResult and OnMineResult
 * report the outcome of take and mine commands in the same way. Lasting progress is kept in the
 * snapshot field, the ledger, the map and the handled set, which Snapshot exports and Restore
 * reads back; targets, known loot and timers are caches that ApplyReload rebuilds on the first
 * Step after a restore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // IDLE -> APPROACH (pre-entry checks, walk to the entry) -> CROSSING -> EXPLORE/LOOT
    //   <-> RETREAT -> exit crossing -> RECOVER (and back to APPROACH) or RETURN HOME
    //   -> DONE/ABORTED.
    /// <summary>The resumable inside of one errand.</summary>
    public sealed class DungeonExpedition
    {
        /// <summary>
        /// Ceiling on gaining takes from one container during a sweep. Each take that adds items
        /// raises the entry's Swings, and the container stays tracked only while the raised count
        /// is below this value, so the twelfth gaining take retires it.
        /// </summary>
        public const int SweepTakesPerContainer = 12;
        /// <summary>
        /// A sighting of two or more awake or engaged enemies by SenseGroup counts as a group in
        /// ChokeStep for this many seconds. Scans that see none leave groupSeenAt unchanged, so the
        /// group stops counting three seconds after its last sighting.
        /// </summary>
        private const double GroupMemorySeconds = 3d;
        /// <summary>
        /// No new choke hold may start for this long after a hold times out with the group still
        /// present, or after the walk to a choke point is judged failed.
        /// </summary>
        private const double ChokeCooldownSeconds = 30d;
        /// <summary>
        /// Outside, the stuck count resets only when the walker gets at least this much nearer than
        /// its best distance so far. With a best of 30 m, it must reach under 28 m.
        /// </summary>
        private const float StuckProgressMeters = 2f;
        /// <summary>
        /// Used twice: as the seconds waited at the arrival point before looking elsewhere for the
        /// inner door, and as the spacing handed to Map.TrySearchPoint for the next search place.
        /// </summary>
        private const float ExitSearchSpacing = 12f;

        /// <summary>
        /// The persisted errand state. Snapshot exports a copy of it and Restore builds the errand
        /// around a copy; every stage change is written here. The plain fields below are caches
        /// that a reload rebuilds.
        /// </summary>
        private readonly DungeonSnapshot s;
        /// <summary>
        /// Set only by the restoring constructor. The first Step after a restore runs ApplyReload
        /// once and clears it.
        /// </summary>
        private bool pendingReload;
        /// <summary>
        /// Counts ingested scans. Each known find records the serial of the last scan that showed
        /// it, which is how IngestSense notices finds that vanished.
        /// </summary>
        private int scanSerial;
        private TargetKind targetKind;
        /// <summary>
        /// Its meaning depends on targetKind: a map key for frontiers, vantages and chokes, a loot
        /// key for loot, and a fixed small number for the entrance, entry, door, exit search and
        /// home walks. SetTarget compares it to tell a new target from the same one.
        /// </summary>
        private long targetKey;
        private double targetSince;
        private double lastDiscoveryAt;
        private double crossRequestedAt;
        private double stageSince;
        private int lastDiscovered;
        private int lastKnownLootCount;
        private double stuckSince;
        /// <summary>
        /// Unit direction of the last lateral move of at least 0.8 m, set in Account. It steers the
        /// frontier query and is the fallback direction in BeyondDoor.
        /// </summary>
        private float headingX;
        private float headingZ;
        /// <summary>
        /// Seconds spent waiting for a door to resolve. The approach uses it for the outside
        /// entrance and the retreat for the inner exit, and each resets it once its door resolves.
        /// </summary>
        private float doorWait;
        /// <summary>
        /// Seconds of danger so far, shared by two stages. The approach aborts after more than 25 s
        /// of danger, while the walk home walks on after 25 s.
        /// </summary>
        private float dangerHold;
        private float interiorLostSeconds;
        private float lookSeconds;
        /// <summary>
        /// Damage summed over the current burst. IngestDamage starts a new burst when more than one
        /// second has passed since the last hit.
        /// </summary>
        private float burstLoss;
        private float blockedSeconds;
        private float restSeconds;
        private bool resting;
        private bool burstRegistered;
        private int outsideStuck;
        /// <summary>
        /// Set when a Cross command is returned; cleared by OnCrossResult, Suspend, End and
        /// ApplyReload. While it is set, SafeToLeave does not let the approach be dropped.
        /// </summary>
        private bool crossPending;
        private DungeonCrossDirection crossDirection;
        /// <summary>
        /// Exit crossings refused or failed in this attempt. OnCrossResult ends the errand on the
        /// third, and StepRecover zeroes the count for a re-entry.
        /// </summary>
        private int exitCrossFailures;
        /// <summary>
        /// Serial handed to the ledger with each loot result, so Reject and Credit receive distinct
        /// numbers.
        /// </summary>
        private long eventSerial;
        /// <summary>
        /// Counts decisions in a row that found frontiers but none choosable. The third one makes
        /// ExploreStep leave.
        /// </summary>
        private int safeFrontierGap;
        /// <summary>
        /// Set when a loot result changed the ledger or the extras. StepInside then counts it as
        /// discovery even though the map did not grow.
        /// </summary>
        private bool lootLedgerChanged;
        /// <summary>
        /// One-shot request to reset the walker. The next Walk delivers it as ResetNav and clears
        /// it; FailTarget and a blocked or stuck retreat set it.
        /// </summary>
        private bool navResetPending;
        /// <summary>
        /// Stage seen by the previous Step, used to detect the first step of a retreat.
        /// </summary>
        private DungeonStage lastStepStage;
        private float navWaitSeconds;
        /// <summary>
        /// Figures from the latest scan, kept only for InteriorNote.
        /// </summary>
        private int senseWalk;
        private int senseBlocked;
        private int senseDoors;
        private int senseScans;
        /// <summary>
        /// vantageWalks counts new vantage targets. quietScans feeds SurveyReady; the other
        /// counters here only feed the diagnostics.
        /// </summary>
        private int vantageWalks;
        private int scansIngested;
        private int incompleteScans;
        private int quietScans;
        private bool lastExitIsDoor;
        /// <summary>
        /// spotWalk marks a short hop to get level with the exit spot. If that hop then blocks or
        /// sticks, spotRefused stops further hops until a new search point is chosen.
        /// </summary>
        private bool spotWalk;
        private bool spotRefused;
        /// <summary>
        /// Re-entries made after recovering outside; Outside caps them at Spec.MaxReentries.
        /// </summary>
        private int reentries;
        /// <summary>
        /// CrossAttempts and DoorFailures as they stood at the last re-entry. The approach's limits
        /// count only attempts and failures made since then.
        /// </summary>
        private int crossBase;
        private int doorBase;
        private float recoverSeconds;
        private int routeLegs;
        /// <summary>
        /// Choke holds started in this attempt. ChokeStep starts no more once six have been used.
        /// </summary>
        private int chokeHolds;
        private bool chokeActive;
        private int groupAwake;
        private int exitSearches;

        /// <summary>
        /// Finds seen in scans and not yet retired, keyed by LootKey. ChooseLoot picks from here.
        /// </summary>
        private readonly Dictionary<long, DungeonExpedition.KnownLoot> known = new Dictionary<long, DungeonExpedition.KnownLoot>();
        /// <summary>
        /// Retired loot keys. IngestSense ignores these so a finished find is not added again;
        /// Snapshot keeps at most 160 of them.
        /// </summary>
        private readonly HashSet<long> handled = new HashSet<long>();
        /// <summary>
        /// Registered damage bursts as (time, loss) pairs. Entries older than 30 s are pruned, so
        /// RepeatedDamage sees a sliding window.
        /// </summary>
        private readonly List<KeyValuePair<double, float>> damage = new List<KeyValuePair<double, float>>();
        /// <summary>
        /// Scratch list that IngestSense reuses to remove keys after enumerating the dictionary,
        /// because removing entries while enumerating would throw.
        /// </summary>
        private readonly List<long> expired = new List<long>();
        private DungeonPoint target = DungeonPoint.Unknown;
        /// <summary>
        /// Negative infinity makes ExploreStep decide afresh on its next call. FailTarget and
        /// ApplyReload reset it to this value.
        /// </summary>
        private double lastDecisionAt = double.NegativeInfinity;
        private DungeonPoint lastPosition = DungeonPoint.Unknown;
        private DungeonPoint stuckReference = DungeonPoint.Unknown;
        private double lastDamageAt = double.NegativeInfinity;
        /// <summary>
        /// Time at which a crossing verdict first said to wait, or -1 while not waiting. The
        /// elapsed wait becomes WaitedSeconds for the next verdict.
        /// </summary>
        private double readyWaitSince = -1d;
        private bool lastScanComplete = true;
        private DungeonPoint scanAt = DungeonPoint.Unknown;
        private double arrivedAt = double.NegativeInfinity;
        /// <summary>
        /// Distinct places stood on since arrival, collected by NoteStand. ExploreStep wants at
        /// least two before giving up on vantage walks.
        /// </summary>
        private readonly List<DungeonPoint> stands = new List<DungeonPoint>(8);
        /// <summary>
        /// First reasons recorded for turning back and for a blocked exit. Later calls keep the
        /// first reason, and StopNote joins them.
        /// </summary>
        private string leaveNote = "";
        private string exitNote = "";
        /// <summary>
        /// NaN until the retreat measures the way to the exit. ExitNote prints placeholders while
        /// they are NaN.
        /// </summary>
        private float lastExitDistance = float.NaN;
        private float lastExitRise = float.NaN;
        /// <summary>
        /// Route memory for Leg: the goal, the current waypoint and when it was chosen. The route
        /// is recomputed at most every three seconds unless the goal changes or the waypoint is
        /// reached.
        /// </summary>
        private DungeonPoint routeTarget = DungeonPoint.Unknown;
        private DungeonPoint routeWaypoint = DungeonPoint.Unknown;
        private double routeAt = double.NegativeInfinity;
        private double chokeUntil = double.NegativeInfinity;
        private double groupSeenAt = double.NegativeInfinity;
        private double chokeCooldownUntil = double.NegativeInfinity;
        private DungeonPoint chokePoint = DungeonPoint.Unknown;
        private float groupX = float.NaN;
        private float groupZ = float.NaN;
        /// <summary>
        /// Places already used for the exit search, passed to Map.TrySearchPoint together with the
        /// spacing above.
        /// </summary>
        private readonly List<DungeonPoint> exitTried = new List<DungeonPoint>(4);
        private DungeonPoint exitSearch = DungeonPoint.Unknown;
        /// <summary>
        /// Units taken of items other than Spec.Item, keyed by item name and compared ordinally.
        /// </summary>
        private readonly Dictionary<string, int> extras = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Containers already counted during a sweep. Repeated takes from one container count once
        /// in ContainersOpened, and a touched container is ranked as if none had been opened.
        /// </summary>
        private readonly HashSet<long> containerTouched = new HashSet<long>();
        /// <summary>
        /// Nearest flat distance reached toward bestOutsideTarget. A target more than 1 m from it
        /// restarts the measure.
        /// </summary>
        private float bestOutsideDistance = float.MaxValue;
        private DungeonPoint bestOutsideTarget = DungeonPoint.Unknown;
        private string hopelessNote = "";

        public DungeonSpec Spec { get; }
        public DungeonLootLedger Ledger { get; private set; }
        public DungeonStatus Status { get; private set; }
        public DungeonCommand LastCommand { get; private set; }
        public DungeonMap Map { get; } = new DungeonMap();
        public DungeonStage Stage { get { return s.Stage; } }
        public DungeonStop Stop { get { return s.Stop; } }
        /// <summary>
        /// Done and Aborted are the two final stages. Once either is reached, Step only returns
        /// idle commands, and Cancel, Suspend, Leave and End do nothing.
        /// </summary>
        public bool Terminal { get { return s.Stage == DungeonStage.Done || s.Stage == DungeonStage.Aborted; } }

        /// <summary>True while the companion is (or arrives) inside the place.</summary>
        public bool Inside { get { return s.Stage == DungeonStage.Explore || s.Stage == DungeonStage.Loot || s.Stage == DungeonStage.Retreat || s.Stage == DungeonStage.ExitCrossing; } }
        public int AmountConfirmed { get { return Ledger.Confirmed; } }
        public double Elapsed { get { return s.Elapsed; } }
        public double InteriorElapsed { get { return s.InteriorElapsed; } }
        public float InteriorMeters { get { return s.InteriorMeters; } }
        public int DamageEvents { get { return s.DamageEvents; } }
        public int ContainersOpened { get { return s.ContainersOpened; } }
        public int StuckEvents { get { return s.StuckEvents; } }
        public int TargetSwitches { get { return s.TargetSwitches; } }
        public int CrossAttempts { get { return s.CrossAttempts; } }
        public bool RetreatLatched { get { return s.RetreatLatched; } }
        public long CrossingToken { get { return s.CrossingToken; } }
        public DungeonPoint Entry { get { return s.Entry; } }
        /// <summary>
        /// Counts finds still being tracked, not finds taken.
        /// </summary>
        public int KnownLootCount { get { return known.Count; } }
        public int Unverified { get { return s.Unverified; } }
        public int Reentries { get { return reentries; } }
        public int RouteLegs { get { return routeLegs; } }
        public int ChokeHolds { get { return chokeHolds; } }
        public int ExitSearches { get { return exitSearches; } }
        public int ScansIngested { get { return scansIngested; } }
        public int IncompleteScans { get { return incompleteScans; } }
        public int QuietScans { get { return quietScans; } }
        public int StandCount { get { return stands.Count; } }
        public IReadOnlyDictionary<string, int> Extras { get { return extras; } }
        /// <summary>
        /// Sum over every item name in the extras tally.
        /// </summary>
        public int ExtrasTaken
        {
            get
            {
                int total = 0;
                foreach (KeyValuePair<string, int> kv in extras) total += kv.Value;
                return total;
            }
        }
        /// <summary>
        /// Items listed in the spec come first, in spec order. Any other taken item that
        /// DungeonProfiles.ExtraRank does not rank (a negative result) follows in dictionary order.
        /// Zero counts are skipped, and with nothing to list the result is an empty string.
        /// </summary>
        public string ExtrasLine()
        {
            List<string> parts = new List<string>();
            foreach (string item in Spec.Extras)
            {
                int count;
                if (extras.TryGetValue(item, out count) && count > 0)
                    parts.Add(item + " x" + count.ToString(CultureInfo.InvariantCulture));
            }
            foreach (KeyValuePair<string, int> kv in extras)
                if (kv.Value > 0 && DungeonProfiles.ExtraRank(Spec, kv.Key) < 0)
                    parts.Add(kv.Key + " x" + kv.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(", ", parts);
        }
        /// <summary>
        /// With Needed 20 and 5 confirmed this gives 0.25. It caps at 1, and a spec that needs
        /// nothing counts as complete.
        /// </summary>
        public float Fraction
        {
            get { return Spec.Needed > 0 ? Math.Min(1f, (float)Ledger.Confirmed / Spec.Needed) : 1f; }
        }

        /// <summary>
        /// Tells the caller whether the errand may be dropped. Yes at the two ends and in Idle, yes
        /// in Approach unless a crossing answer is awaited, and yes at home or in recovery only
        /// outside a fight. Inside or in transit the answer is no.
        /// </summary>
        public bool SafeToLeave(bool inCombat)
        {
            if (Terminal || s.Stage == DungeonStage.Idle) return true;
            // APPROACH may still hold the returner unless a crossing is in flight.
            if (s.Stage == DungeonStage.Approach && !crossPending) return true;
            return (s.Stage == DungeonStage.ReturnHome || s.Stage == DungeonStage.Recover) && !inCombat;
        }
        /// <summary>
        /// Ends the errand with the given reason unless it has already ended. End keeps an earlier
        /// stop reason, so a cancel after a turn-back still reports the turn-back.
        /// </summary>
        public void Cancel(DungeonStop stop = DungeonStop.Cancelled)
        {
            if (Terminal) return;
            End(stop);
        }
        /// <summary>Latches the retreat and stops pressing. Indoors it turns the errand around;
        /// during a crossing or on the way home it only latches.</summary>
        public void Suspend()
        {
            if (Terminal) return;
            // Clearing the pending crossing makes a later OnCrossResult return at once. In Idle,
            // Approach and Recover, this and dropping the target are all that happens.
            crossPending = false;
            ClearTarget();
            if (s.Stage == DungeonStage.Explore || s.Stage == DungeonStage.Loot || s.Stage == DungeonStage.Retreat)
            {
                s.RetreatLatched = true;
                // An earlier stop reason is kept; Interrupted only fills an empty one.
                if (s.Stop == DungeonStop.None) s.Stop = DungeonStop.Interrupted;
                s.Stage = DungeonStage.Retreat;
                stageSince = s.Elapsed;
            }
            else if (s.Stage == DungeonStage.Crossing || s.Stage == DungeonStage.ExitCrossing || s.Stage == DungeonStage.ReturnHome)
            {
                s.RetreatLatched = true;
                if (s.Stop == DungeonStop.None) s.Stop = DungeonStop.Interrupted;
            }
        }
        /// <summary>True while the companion is inside with a latched retreat.</summary>
        public bool Stranded
        {
            get
            {
                // Only Retreat and ExitCrossing with a latched retreat count as stranded. Once the
                // errand has ended the answer is false.
                if (Terminal) return false;
                return (s.Stage == DungeonStage.Retreat || s.Stage == DungeonStage.ExitCrossing)
                    && s.RetreatLatched;
            }
        }
        /// <summary>Portal/door authority answered: true means the crossing was committed and the
        /// companion is in transit; false counts a door failure and ends the errand after
        /// repeated refusals.</summary>
        public void OnCrossResult(bool committed, DungeonCrossReason reason = DungeonCrossReason.None, long token = 0L)
        {
            // One answer is accepted per Cross command. With no pending request (none issued,
            // already answered, or cleared by Suspend, End or a reload) the call is ignored.
            if (!crossPending) return;
            crossPending = false;
            // Both outcomes count as an attempt; the approach measures attempts from crossBase.
            s.CrossAttempts++;
            if (committed)
            {
                // The token goes into the persisted state. The new stage follows the direction
                // recorded when the Cross command was issued.
                s.CrossingToken = token;
                s.Stage = crossDirection == DungeonCrossDirection.Enter ? DungeonStage.Crossing : DungeonStage.ExitCrossing;
                crossRequestedAt = s.Elapsed;
                stageSince = s.Elapsed;
                ClearTarget();
                Status = crossDirection == DungeonCrossDirection.Enter ? DungeonStatus.Entering : DungeonStatus.Leaving;
                return;
            }
            // A refusal counts as a door failure in either direction.
            s.DoorFailures++;
            if (crossDirection == DungeonCrossDirection.Exit)
            {
                exitCrossFailures++;
                // A boss lock blocks the way out at once. Other refusals are borne twice, and the
                // third one ends the errand through ExitFailed with an exit note. Below that limit
                // the stage stays Retreat and StepRetreat asks again.
                if (reason == DungeonCrossReason.BossLock || exitCrossFailures >= 3)
                    ExitFailed("the stock crossing of the way out was refused " + exitCrossFailures + " times"
                        + " (last reason " + reason + "; door failures in all " + s.DoorFailures + ")");
                return;
            }
            // Entry refusals are counted from doorBase, so each re-entry gets three. With doorBase
            // 2, the errand ends once DoorFailures reaches 5. Below that limit the approach stays
            // and asks again.
            if (reason == DungeonCrossReason.BossLock || s.DoorFailures - doorBase >= 3)
                End(DungeonStop.DoorRefused);
        }
        public void OnLootResult(long objectKey, int before, int after, bool verified, bool depleted, string taken = null)
        {
            // Units and kind come from the tracked entry. For a key that is no longer tracked, the
            // result is treated as ground loot with no unit cap.
            int units = 0;
            DungeonLootKind kind = DungeonLootKind.Ground;
            // A take of a named item other than Spec.Item goes to the extras tally instead of the
            // ledger.
            bool extra = !string.IsNullOrEmpty(taken) && !string.Equals(taken, Spec.Item, StringComparison.Ordinal);
            DungeonExpedition.KnownLoot entry;
            if (known.TryGetValue(objectKey, out entry))
            {
                entry.Attempts++;
                units = entry.Loot.Units;
                kind = entry.Loot.Kind;
                // Retiring rules, in order. A sweeping container that still yields stays and gets
                // its attempt back. A ground find that yielded is only forgotten, so a later scan
                // that still shows it adds it again as a fresh entry. Otherwise depleted finds,
                // containers, verified takes and third attempts are moved to handled.
                bool gained = verified && after > before;
                bool groundAgain = kind == DungeonLootKind.Ground && gained && entry.Attempts < 3;
                // ++entry.Swings runs only when the earlier conditions hold, so Swings counts
                // gaining sweep takes; the twelfth makes keepSweeping false.
                bool keepSweeping = kind == DungeonLootKind.Container && Spec.Sweep && gained && !depleted
                    && ++entry.Swings < SweepTakesPerContainer;
                if (keepSweeping) entry.Attempts--;
                else if (groundAgain) known.Remove(objectKey);
                else if (depleted || kind == DungeonLootKind.Container || verified || entry.Attempts >= 3)
                {
                    handled.Add(objectKey);
                    known.Remove(objectKey);
                }
                // Outside a sweep, every container result counts as an opening; in a sweep, only
                // the first result for each container does.
                if (kind == DungeonLootKind.Container && (!Spec.Sweep || containerTouched.Add(objectKey)))
                    s.ContainersOpened++;
            }
            // Whatever the outcome, the loot target is dropped and a pending walker reset is
            // discarded, so the next step chooses again.
            ClearTarget();
            navResetPending = false;
            long serial = ++eventSerial;
            // The ledger rejects an unverified take and it is counted; StepInside turns back after
            // two.
            if (!verified)
            {
                Ledger.Reject(serial);
                s.Unverified++;
                lootLedgerChanged = true;
                return;
            }
            // Verified but with nothing gained: no credit and no discovery.
            if (after <= before) return;
            if (extra)
            {
                // For non-container finds with known units, the gain is capped at those units. A
                // 5-unit find with the count going from 10 to 18 adds 5. Container takes are not
                // capped.
                int gainedUnits = after - before;
                if (units > 0 && kind != DungeonLootKind.Container) gainedUnits = Math.Min(gainedUnits, units);
                int had;
                extras.TryGetValue(taken, out had);
                extras[taken] = had + gainedUnits;
                lastDiscoveryAt = s.Elapsed;
                lootLedgerChanged = true;
                return;
            }
            // The ledger receives the same cap, with 0 meaning none. Only a positive credit counts
            // as discovery, which keeps the 120 s no-progress limit from running out.
            if (Ledger.Credit(serial, before, after, units > 0 && kind != DungeonLootKind.Container ? units : 0) > 0)
            {
                lastDiscoveryAt = s.Elapsed;
                lootLedgerChanged = true;
            }
        }
        /// <summary>
        /// Mining is judged by swings: a find is retired after 40 swings or three failed tries. A
        /// swing also counts as discovery and resets the stuck clock, since the companion stands
        /// still while mining.
        /// </summary>
        public void OnMineResult(long objectKey, bool swung)
        {
            DungeonExpedition.KnownLoot entry;
            if (known.TryGetValue(objectKey, out entry))
            {
                if (swung) entry.Swings++;
                else entry.Attempts++;
                if (entry.Swings >= 40 || entry.Attempts >= 3)
                {
                    handled.Add(objectKey);
                    known.Remove(objectKey);
                    ClearTarget();
                }
            }
            if (swung)
            {
                lastDiscoveryAt = s.Elapsed;
                stuckSince = s.Elapsed;
                stuckReference = lastPosition;
            }
            navResetPending = false;
        }
        /// <summary>
        /// Packs the map cell key of the position with the loot kind in the low two bits, so the
        /// kind becomes part of the key; Mine is stored as 0.
        /// </summary>
        public static long LootKey(DungeonLootKind kind, float x, float y, float z)
        {
            return DungeonMap.KeyOf(x, y, z) << 2 | (kind == DungeonLootKind.Mine ? 0L : (long)kind & 3L);
        }
        /// <summary>
        /// Returns a copy of the persisted state topped up with the ledger totals, the discovered
        /// count, the visited cells (exported with 1024 as the argument) and the handled keys.
        /// Handled is cut to its last 160 entries in the set's enumeration order, so the first ones
        /// drop.
        /// </summary>
        public DungeonSnapshot Snapshot()
        {
            DungeonSnapshot state = Copy(s);
            state.Credited = Ledger.Credited;
            state.Lost = Ledger.Lost;
            state.Unexplained = Ledger.Unexplained;
            state.Discovered = Map.Discovered;
            state.Visited = Map.ExportVisited(1024);
            state.Handled = new List<long>(handled);
            if (state.Handled.Count > 160) state.Handled.RemoveRange(0, state.Handled.Count - 160);
            return state;
        }

        /// <summary>
        /// Copies field by field. The two lists are duplicated, so the copy and the source never
        /// share a list.
        /// </summary>
        private static DungeonSnapshot Copy(DungeonSnapshot from)
        {
            return new DungeonSnapshot
            {
                Stage = from.Stage, Stop = from.Stop, Elapsed = from.Elapsed, InteriorElapsed = from.InteriorElapsed,
                HoldElapsed = from.HoldElapsed, InteriorMeters = from.InteriorMeters, OutsideMeters = from.OutsideMeters,
                StuckEvents = from.StuckEvents, DamageEvents = from.DamageEvents, ContainersOpened = from.ContainersOpened,
                TargetSwitches = from.TargetSwitches, DoorFailures = from.DoorFailures, ExitAttempts = from.ExitAttempts,
                CrossAttempts = from.CrossAttempts, Discovered = from.Discovered, Unverified = from.Unverified, DamageTotal = from.DamageTotal,
                RetreatLatched = from.RetreatLatched, Entry = from.Entry, ExitOutside = from.ExitOutside, Baseline = from.Baseline,
                Credited = from.Credited, Lost = from.Lost, Unexplained = from.Unexplained, BaseDone = from.BaseDone,
                Amount = from.Amount, CrossingToken = from.CrossingToken,
                Visited = new List<long>(from.Visited), Handled = new List<long>(from.Handled)
            };
        }

        // Resume a place already held in memory (the ledger survives, caches do not).
        private DungeonExpedition(DungeonSpec spec, DungeonSnapshot snapshot)
        {
            // The snapshot here is already a copy made by Restore. The ledger, map memory and
            // handled keys are rebuilt from it; known loot, targets and timers start empty, and
            // pendingReload makes the first Step decide how to resume.
            Spec = spec;
            s = snapshot;
            Ledger = DungeonLootLedger.Restore(snapshot.Baseline, spec.Needed, snapshot.Credited);
            Map.ImportVisited(snapshot.Visited);
            Map.RestoreCounters(snapshot.Discovered);
            for (int i = 0; i < snapshot.Handled.Count; i++) handled.Add(snapshot.Handled[i]);
            pendingReload = true;
        }


        /// <summary>
        /// Checks the arguments and the spec before building. It copies the snapshot, so later
        /// steps never write into the caller's object.
        /// </summary>
        public static DungeonExpedition Restore(DungeonSpec spec, DungeonSnapshot snapshot)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            string why;
            if (!spec.Valid(out why)) throw new ArgumentException("Invalid dungeon spec: " + why, "spec");
            return new DungeonExpedition(spec, Copy(snapshot));
        }

        /// <summary>
        /// Stores two persisted counters, clamping negatives to 0. Here they are only carried along
        /// into snapshots.
        /// </summary>
        public void SetPhaseCounters(int baseDone, int amount) { s.BaseDone = Math.Max(0, baseDone); s.Amount = Math.Max(0, amount); }

        /// <summary>Opens an errand for an existing inventory snapshot.</summary>
        public DungeonExpedition(DungeonSpec spec, int baselineHeld)
        {
            // A null spec throws before validation; an invalid spec throws with the reason that
            // Valid reports.
            Spec = spec ?? throw new ArgumentNullException("spec");
            string why;
            if (!spec.Valid(out why)) throw new ArgumentException("Invalid dungeon spec: " + why, "spec");
            // A fresh errand starts in Idle with the held count as its baseline (negatives become
            // 0); the first Step moves it to Approach.
            s = new DungeonSnapshot { Stage = DungeonStage.Idle, Baseline = Math.Max(0, baselineHeld) };
            Ledger = new DungeonLootLedger(s.Baseline, spec.Needed, 0);
        }

        /// <summary>Advances the errand one step. Target-like commands are request fields
        /// only; the runtime checks them before acting.</summary>
        public DungeonCommand Step(DungeonObservation obs)
        {
            // Order matters here. Time and distance are accounted first, then the ledger sees the
            // held count and damage is ingested, and death and the absolute time guard are checked
            // before any stage logic.
            if (obs == null) throw new ArgumentNullException("obs");
            if (Terminal) return Remember(DungeonCommand.Idle(Status));
            // A non-finite position, or a NaN step length or health, makes this step a hold that
            // advances no time and changes no state.
            if (!obs.Position.Finite || float.IsNaN(obs.Dt) || float.IsNaN(obs.Health)) return Remember(DungeonCommand.Idle(DungeonStatus.Holding));
            // dt is clamped to 0..1 s, so a 2.5 s gap advances the clocks by only 1 s and a
            // negative gap by nothing.
            float dt = obs.Dt < 0f ? 0f : (obs.Dt > 1f ? 1f : obs.Dt);
            Account(obs, dt);
            Ledger.Observe(obs.TargetHeld);
            IngestDamage(obs);
            if (obs.Dead)
            {
                End(DungeonStop.Dead);
                return Remember(DungeonCommand.Idle(DungeonStatus.Aborted));
            }
            // Absolute guard at 1200 s past MaxSeconds, later than the 600 s reserves elsewhere.
            // Inside it reports a blocked exit; outside it reports a spent time budget.
            if (s.Elapsed > Spec.MaxSeconds + 1200d)
            {
                if (obs.InInterior) ExitFailed("the absolute time guard ran out inside");
                else End(DungeonStop.TimeBudget);
                return Remember(DungeonCommand.Idle(DungeonStatus.Aborted));
            }
            // A restored errand decides here, after the guards, how to resume. That decision can
            // end the errand, hence the second terminal check.
            if (pendingReload) ApplyReload(obs);
            if (Terminal) return Remember(DungeonCommand.Idle(Status));

            // On the first retreat step, a walker that already reports a blocked path gets a reset
            // request.
            if (s.Stage == DungeonStage.Retreat && lastStepStage != DungeonStage.Retreat && obs.PathBlocked) navResetPending = true;
            lastStepStage = s.Stage;
            switch (s.Stage)
            {
                // Idle switches to Approach and runs its first approach step in the same call.
                case DungeonStage.Idle:
                    s.Stage = DungeonStage.Approach;
                    stageSince = s.Elapsed;
                    return Remember(StepApproach(obs, dt));
                case DungeonStage.Approach:
                    return Remember(StepApproach(obs, dt));
                case DungeonStage.Crossing:
                    return Remember(StepCrossing(obs, dt));
                case DungeonStage.Explore:
                case DungeonStage.Loot:
                    return Remember(StepInside(obs, dt));
                case DungeonStage.Retreat:
                    return Remember(StepRetreat(obs, dt));
                case DungeonStage.ExitCrossing:
                    return Remember(StepExitCrossing(obs, dt));
                case DungeonStage.ReturnHome:
                    return Remember(StepHome(obs, dt));
                case DungeonStage.Recover:
                    return Remember(StepRecover(obs, dt));
                default:
                    return Remember(DungeonCommand.Idle(Status));
            }
        }
        /// <summary>
        /// Records the command. A Holding status leaves Status unchanged unless the errand has
        /// ended, so a pause keeps showing the last meaningful status.
        /// </summary>
        DungeonCommand Remember(DungeonCommand command)
        {
            LastCommand = command;
            if (command.Status != DungeonStatus.Holding || Terminal) Status = command.Status;
            return command;
        }

        void Account(DungeonObservation obs, float dt)
        {
            s.Elapsed += dt;
            if (obs.InInterior) s.InteriorElapsed += dt;
            if (lastPosition.Finite)
            {
                float flat = DungeonPoint.Flat(lastPosition, obs.Position);
                float full = DungeonPoint.Distance(lastPosition, obs.Position);
                // Moves shorter than max(8 m, 10 m/s × dt) count toward interior or outside
                // meters; longer jumps, such as a crossing, are ignored. With dt 0.5 the limit is
                // 8 m; with dt 1 it is 10 m.
                float jump = Math.Max(8f, 10f * dt);
                bool lateral = full <= jump && !float.IsInfinity(full);
                if (lateral)
                {
                    if (obs.InInterior) s.InteriorMeters += flat; else s.OutsideMeters += flat;
                }
                // The heading updates only on moves of 0.8 m or more, so jitter in place keeps the
                // last direction.
                if (lateral && flat >= 0.8f)
                {
                    headingX = (obs.Position.X - lastPosition.X) / flat;
                    headingZ = (obs.Position.Z - lastPosition.Z) / flat;
                }
            }
            lastPosition = obs.Position;
        }

        void IngestDamage(DungeonObservation obs)
        {
            // Hits less than a second apart form one burst. A burst registers as one damage event
            // once it reaches 0.03, and later hits in the same burst are added to the registered
            // entry. Two hits of 0.02 half a second apart make one event of 0.04.
            if (!float.IsNaN(obs.DamageSince) && obs.DamageSince > 0f)
            {
                s.DamageTotal += obs.DamageSince;
                if (s.Elapsed - lastDamageAt > 1d) { burstLoss = 0f; burstRegistered = false; }
                lastDamageAt = s.Elapsed;
                burstLoss += obs.DamageSince;
                if (!burstRegistered && burstLoss >= 0.03f)
                {
                    burstRegistered = true;
                    s.DamageEvents++;
                    damage.Add(new KeyValuePair<double, float>(s.Elapsed, burstLoss));
                }
                else if (burstRegistered && damage.Count > 0) damage[damage.Count - 1] = new KeyValuePair<double, float>(damage[damage.Count - 1].Key, damage[damage.Count - 1].Value + obs.DamageSince);
            }
            // Bursts older than 30 s leave the window.
            for (int i = damage.Count - 1; i >= 0; i--)
                if (s.Elapsed - damage[i].Key > 30d) damage.RemoveAt(i);
        }
        /// <summary>
        /// Turns back after 14 registered bursts in this attempt, or when the last 30 s hold at
        /// least four bursts summing to 0.35 or more. Four bursts of 0.1 qualify; three of 0.2 do
        /// not.
        /// </summary>
        bool RepeatedDamage()
        {
            if (s.DamageEvents >= 14) return true;
            for (int i = damage.Count - 1; i >= 0; i--) if (s.Elapsed - damage[i].Key > 30d) damage.RemoveAt(i);
            if (damage.Count < 4) return false;
            float sum = 0f; foreach (var hit in damage) sum += hit.Value;
            return sum >= 0.35f;
        }

        /// <summary>
        /// Aborts the errand. The first stop reason sticks, except that Dead and ExitBlocked
        /// overwrite any earlier reason.
        /// </summary>
        void End(DungeonStop stop)
        {
            if (Terminal) return;
            if (s.Stop == DungeonStop.None || stop == DungeonStop.Dead || stop == DungeonStop.ExitBlocked) s.Stop = stop;
            s.Stage = DungeonStage.Aborted;
            Status = DungeonStatus.Aborted;
            crossPending = false;
            ClearTarget();
        }

        /// <summary>
        /// Called on reaching home. A satisfied ledger gives Done with Completed. An unsatisfied
        /// sweep that only explored, or had no reason, gives Done with Swept. Anything else aborts,
        /// with a Completed reason turned into Unverified and an empty reason into Explored.
        /// </summary>
        void Finish()
        {
            if (Ledger.Satisfied) { s.Stop = DungeonStop.Completed; s.Stage = DungeonStage.Done; Status = DungeonStatus.Done; }
            else if (Spec.Sweep && (s.Stop == DungeonStop.Explored || s.Stop == DungeonStop.None)) { s.Stop = DungeonStop.Swept; s.Stage = DungeonStage.Done; Status = DungeonStatus.Done; }
            else
            {
                if (s.Stop == DungeonStop.Completed) s.Stop = DungeonStop.Unverified;
                else if (s.Stop == DungeonStop.None) s.Stop = DungeonStop.Explored;
                s.Stage = DungeonStage.Aborted; Status = DungeonStatus.Aborted;
            }
            ClearTarget();
        }
        /// <summary>
        /// Turning back. Outside, the errand ends at once. Already retreating, the call only fills
        /// an empty reason. Otherwise it switches to Retreat, keeps the first note and uses the
        /// current position as the entry when none is known; only a Completed turn-back leaves the
        /// retreat unlatched.
        /// </summary>
        void Leave(DungeonStop why, DungeonObservation obs)
        {
            if (Terminal) return;
            if (s.Stop == DungeonStop.None) s.Stop = why;
            if (!obs.InInterior) { End(why); return; }
            if (s.Stage == DungeonStage.Retreat) return;
            if (leaveNote.Length == 0) leaveNote = InteriorNote("turned back for " + why, obs);
            if (!s.Entry.Finite) s.Entry = obs.Position;
            if (why != DungeonStop.Completed) s.RetreatLatched = true;
            s.Stage = DungeonStage.Retreat;
            stageSince = s.Elapsed;
            ClearTarget();
            doorWait = 0f;
        }

        void ClearTarget() { targetKind = TargetKind.None; targetKey = 0; target = DungeonPoint.Unknown; }
        /// <summary>
        /// A switch is counted and the stuck clock restarted only when the kind or key changes. For
        /// the same target, only the point is updated.
        /// </summary>
        void SetTarget(TargetKind kind, long key, DungeonPoint point)
        {
            if (kind != targetKind || key != targetKey) { s.TargetSwitches++; targetSince = s.Elapsed; stuckReference = lastPosition; stuckSince = s.Elapsed; }
            targetKind = kind; targetKey = key; target = point;
        }
        /// <summary>
        /// Builds a walk command. Far is set for outside goals more than 80 m away on the flat, and
        /// a pending walker reset is handed over once and then cleared.
        /// </summary>
        DungeonCommand Walk(DungeonObservation obs, DungeonPoint point, DungeonStatus status, float stop = 1.1f)
        {
            float ground = DungeonPoint.Flat(obs.Position, point);
            // Run only with no enemy in sight and enough stamina and health left.
            bool enemySeen = obs.Sense.Enemies.Count > 0;
            bool resetNav = navResetPending;
            navResetPending = false;
            return new DungeonCommand
            {
                Kind = DungeonCommandKind.Walk, Target = point, Stop = stop,
                Run = (!obs.SafetyEnabled || !obs.InInterior) && !enemySeen
                    && obs.Stamina > 0.35f && obs.Health > 0.5f,
                Far = ground > 80f && !obs.InInterior,
                Status = status, ResetNav = resetNav
            };
        }
        static DungeonCommand Hold(DungeonStatus status) { return new DungeonCommand { Kind = DungeonCommandKind.Hold, Status = status }; }

        /// <summary>
        /// Outside, only the 600 s reserve past MaxSeconds stops the errand. Inside, interior time,
        /// total time, interior meters or a truncated map, and more than 600 target switches each
        /// give a reason, checked in that order.
        /// </summary>
        DungeonStop BudgetStop(DungeonObservation obs)
        {
            if (!obs.InInterior)
            {
                return s.Elapsed > Spec.MaxSeconds + 600d
                    ? DungeonStop.TimeBudget : DungeonStop.None;
            }
            if (s.InteriorElapsed > Spec.MaxInteriorSeconds) return DungeonStop.TimeBudget;
            if (s.Elapsed > Spec.MaxSeconds) return DungeonStop.TimeBudget;
            if (s.InteriorMeters > Spec.MaxInteriorMeters || Map.Truncated) return DungeonStop.DistanceBudget;
            if (s.TargetSwitches > 600) return DungeonStop.NoProgress;
            return DungeonStop.None;
        }

        /// <summary>
        /// Rebuilds the caches after a restore and restarts the survey, then follows
        /// DungeonRules.DecideReload. Resume keeps the stage. Retreat retreats when inside and ends
        /// when outside. Home heads home. Any other answer ends the errand with Reload.
        /// </summary>
        void ApplyReload(DungeonObservation obs)
        {
            pendingReload = false;
            DungeonReloadAction act = DungeonRules.DecideReload(s.Stage, obs.InInterior, obs.Health, Spec.EnterHealth, s.RetreatLatched);
            ClearTarget();
            known.Clear();
            crossPending = false;
            lastDecisionAt = double.NegativeInfinity;
            // The discovery clock restarts so the no-progress limit cannot fire on the first step
            // after the reload.
            lastDiscoveryAt = s.Elapsed;
            lastDiscovered = Map.Discovered;
            BeginSurvey();
            if (act == DungeonReloadAction.Resume)
            {
                stageSince = s.Elapsed;
                return;
            }
            if (act == DungeonReloadAction.Retreat)
            {
                if (s.Stop == DungeonStop.None) s.Stop = DungeonStop.Reload;
                if (obs.InInterior) { s.RetreatLatched = true; s.Stage = DungeonStage.Retreat; stageSince = s.Elapsed; }
                else End(DungeonStop.Reload);
                return;
            }
            if (act == DungeonReloadAction.Home)
            {
                if (s.Stop == DungeonStop.None) s.Stop = DungeonStop.Reload;
                s.Stage = DungeonStage.ReturnHome;
                stageSince = s.Elapsed;
                return;
            }
            End(DungeonStop.Reload);
        }

        DungeonCommand StepApproach(DungeonObservation obs, float dt)
        {
            // Finding itself already inside during the approach turns the errand into a retreat.
            if (obs.InInterior) { Leave(DungeonStop.Interrupted, obs); return Hold(DungeonStatus.Holding); }
            // While obs.Executor is false, the approach only holds.
            if (!obs.Executor) return Hold(DungeonStatus.Holding);
            // Danger that is already doing damage ends the approach; danger without damage only
            // defers it further down.
            if (obs.Danger && obs.DamageSince > 0f) { End(DungeonStop.Danger); return Hold(DungeonStatus.Aborted); }
            // Once the runtime reports the resolved door, it replaces the spec's entrance as the
            // goal.
            DungeonPoint door = obs.EntranceResolved ? obs.EntranceDoor : Spec.Entrance;
            float walkFlat = DungeonPoint.Flat(obs.Position, door);
            bool closeEnough = true;
            DungeonStop entryStop;
            // When the entry checks fail only for tiredness, the companion rests within 12 m of
            // the door, or keeps resting once it has started, for up to 90 s before giving up.
            // Farther away it keeps walking. Any other failure ends the errand.
            if (!DungeonRules.CanEnter(Spec, obs, out entryStop))
            {
                if (DungeonRules.TiredOnly(Spec, obs) && (walkFlat <= 12f || resting))
                {
                    resting = true;
                    restSeconds += dt;
                    if (restSeconds <= 90f) return Hold(DungeonStatus.Holding);
                    End(entryStop);
                    return Hold(DungeonStatus.Aborted);
                }
                if (!DungeonRules.TiredOnly(Spec, obs)) { End(entryStop); return Hold(DungeonStatus.Aborted); }
                // only tiredness stands in the way: keep walking toward the door
                closeEnough = false;
            }
            // A rest begun while tired goes on after the checks pass, until stamina reaches the
            // rest target or the same 90 s run out.
            if (closeEnough && resting)
            {
                if (obs.Stamina < DungeonRules.RestTarget(Spec))
                {
                    restSeconds += dt;
                    if (restSeconds <= 90f) return Hold(DungeonStatus.Holding);
                }
                resting = false;
            }
            if (closeEnough) restSeconds = 0f;
            // Time, night and weather limits end the approach. Night and weather apply only while
            // the companion is still more than 40 m from the door.
            if (s.Elapsed > Spec.MaxSeconds) { End(DungeonStop.TimeBudget); return Hold(DungeonStatus.Aborted); }
            if (obs.Night && !Spec.AllowNightApproach && walkFlat > 40f) { End(DungeonStop.Night); return Hold(DungeonStatus.Aborted); }
            if (obs.BadWeather && walkFlat > 40f) { End(DungeonStop.Weather); return Hold(DungeonStatus.Aborted); }
            if (obs.Danger)
            {
                // danger defers the crossing, but not for longer than the hold allows
                dangerHold += dt;
                if (dangerHold > 25f) { End(DungeonStop.Danger); return Hold(DungeonStatus.Aborted); }
                return Hold(DungeonStatus.Holding);
            }
            dangerHold = 0f;
            // Combat pauses the approach without using up the danger allowance.
            if (obs.InCombat) return Hold(DungeonStatus.Holding);
            // Until the door resolves, the companion walks to the spec's entrance. Within 6 m it
            // waits up to 12 s for the door to resolve, then ends with NoEntrance.
            if (!obs.EntranceResolved)
            {
                if (walkFlat > 6f)
                {
                    doorWait = 0f;
                    SetTarget(TargetKind.Entrance, 5L, Spec.Entrance);
                    if (OutsideHopeless(obs, dt)) { End(HopelessStop(obs)); return Hold(DungeonStatus.Aborted); }
                    return Walk(obs, Spec.Entrance, DungeonStatus.WalkingToDoor, 3f);
                }
                doorWait += dt;
                if (doorWait > 12f) { End(DungeonStop.NoEntrance); return Hold(DungeonStatus.Aborted); }
                return Hold(DungeonStatus.Searching);
            }
            doorWait = 0f;
            // A gate that needs a key the companion lacks ends the errand as a locked door, with a
            // note.
            if (!string.IsNullOrEmpty(obs.EntranceKeyMissing))
            {
                hopelessNote = "outside door locked: a gate of the place needs " + obs.EntranceKeyMissing
                    + " and the NPC holds none; "
                    + DungeonPoint.Flat(obs.Position, door).ToString("0.0", CultureInfo.InvariantCulture) + " m flat from the door";
                End(DungeonStop.LockedDoor);
                return Hold(DungeonStatus.Aborted);
            }
            // With safety on, the crossing waits until the entry safety check reports ready.
            if (obs.SafetyEnabled && !obs.EntrySafetyReady) return Hold(DungeonStatus.Holding);
            DungeonCrossVerdict verdict;
            // The crossing verdict is built from the entry facts. Attempts count from crossBase,
            // so a re-entry starts again at zero.
            DungeonCrossFacts entranceFacts = new DungeonCrossFacts();
            entranceFacts.Direction = DungeonCrossDirection.Enter; entranceFacts.Executor = obs.Executor;
            entranceFacts.InInterior = obs.InInterior; entranceFacts.DoorResolved = true;
            entranceFacts.TargetKnown = obs.EntranceTargetKnown; entranceFacts.BossLock = obs.BossLock;
            entranceFacts.Danger = obs.Danger; entranceFacts.AreaReady = obs.TargetAreaReady;
            entranceFacts.TransitInProgress = obs.Transit == DungeonTransit.Committed;
            entranceFacts.FlatDistance = walkFlat; entranceFacts.HeightDifference = obs.Position.Y - door.Y;
            entranceFacts.SecondsSinceTransit = obs.SecondsSinceTransit;
            // WaitedSeconds grows from the first Wait or Deferred verdict and resets whenever the
            // verdict says to walk or cross.
            entranceFacts.WaitedSeconds = readyWaitSince < 0d ? 0f : (float)(s.Elapsed - readyWaitSince);
            entranceFacts.Attempts = s.CrossAttempts - crossBase;
            verdict = DungeonRules.EvaluateCross(entranceFacts);
            switch (verdict.Outcome)
            {
                case DungeonCrossOutcome.Walk:
                {
                    // an offered stand for this mouth wins over the mouth itself
                    DungeonPoint goal = obs.EntranceStandKnown && obs.EntranceStand.Finite
                        && DungeonPoint.Flat(obs.Position, obs.EntranceStand) > 1.6f
                        ? obs.EntranceStand : door;
                    readyWaitSince = -1d;
                    SetTarget(TargetKind.Entrance, 4L, goal);
                    if (OutsideHopeless(obs, dt)) { End(HopelessStop(obs)); return Hold(DungeonStatus.Aborted); }
                    return Walk(obs, goal, DungeonStatus.WalkingToDoor, 1f);
                }
                // Cross only requests the crossing; the stage stays Approach until OnCrossResult
                // commits it.
                case DungeonCrossOutcome.Cross:
                    readyWaitSince = -1d;
                    crossPending = true;
                    crossDirection = DungeonCrossDirection.Enter;
                    return new DungeonCommand { Kind = DungeonCommandKind.Cross, Target = door, Direction = DungeonCrossDirection.Enter, Status = DungeonStatus.Entering };
                case DungeonCrossOutcome.Wait:
                case DungeonCrossOutcome.Deferred:
                    if (readyWaitSince < 0d) readyWaitSince = s.Elapsed;
                    return Hold(DungeonStatus.WaitingToCross);
                // Any other outcome ends the approach: NoDoor as NoEntrance, everything else as a
                // refused door.
                default:
                    End(verdict.Reason == DungeonCrossReason.NoDoor ? DungeonStop.NoEntrance : DungeonStop.DoorRefused);
                    return Hold(DungeonStatus.Aborted);
            }
        }

        DungeonCommand StepCrossing(DungeonObservation obs, float dt)
        {
            // Arrival inside records the entry point and starts the interior. The stage becomes
            // Explore, or Retreat if a retreat was latched before or during the crossing. Survey,
            // stuck and outside-walk state are reset.
            if (obs.Transit == DungeonTransit.Arrived && obs.InInterior)
            {
                s.Entry = obs.Position;
                s.Stage = s.RetreatLatched ? DungeonStage.Retreat : DungeonStage.Explore;
                stageSince = s.Elapsed;
                lastDiscoveryAt = s.Elapsed;
                lastDiscovered = Map.Discovered;
                Map.Visit(obs.Position.X, obs.Position.Y, obs.Position.Z, 2.1f);
                BeginSurvey();
                lookSeconds = 0f;
                navWaitSeconds = 0f;
                // Stuck events restart for the interior, so stuck runs from outside do not count
                // toward the four that force a turn-back.
                s.StuckEvents = 0;
                outsideStuck = 0; blockedSeconds = 0f; bestOutsideDistance = float.MaxValue; bestOutsideTarget = DungeonPoint.Unknown;
                stuckReference = obs.Position;
                stuckSince = s.Elapsed;
                return Hold(DungeonStatus.Arriving);
            }
            // A crossing that was refused or abandoned but left the companion inside turns into a
            // retreat; outside, it ends the errand.
            if (obs.Transit == DungeonTransit.Refused || obs.Transit == DungeonTransit.Abandoned)
            {
                if (obs.InInterior) { Leave(DungeonStop.DoorRefused, obs); return Hold(DungeonStatus.Holding); }
                End(DungeonStop.DoorRefused);
                return Hold(DungeonStatus.Aborted);
            }
            // No arrival 95 s after the commit is treated like a refusal. Inside, the current spot
            // becomes the entry for the retreat.
            if (s.Elapsed - crossRequestedAt > 95d)
            {
                if (obs.InInterior) { s.Entry = obs.Position; Leave(DungeonStop.DoorRefused, obs); return Hold(DungeonStatus.Holding); }
                End(DungeonStop.DoorRefused);
                return Hold(DungeonStatus.Aborted);
            }
            return Hold(DungeonStatus.Arriving);
        }

        DungeonCommand StepInside(DungeonObservation obs, float dt)
        {
            // Being outside for more than 3 s hands over to the walk home; shorter gaps only hold.
            if (!obs.InInterior)
            {
                interiorLostSeconds += dt;
                if (interiorLostSeconds > 3f)
                {
                    // We ended up outside: the outside return takes over.
                    s.Stage = DungeonStage.ReturnHome; stageSince = s.Elapsed; ClearTarget();
                    if (s.Stop == DungeonStop.None) s.Stop = DungeonStop.Interrupted;
                }
                return Hold(DungeonStatus.Holding);
            }
            interiorLostSeconds = 0f;
            if (!obs.Executor) return Hold(DungeonStatus.Holding);
            // Scan results, the visited cell and the current stand are recorded before any
            // decision is made.
            IngestSense(obs);
            Map.Visit(obs.Position.X, obs.Position.Y, obs.Position.Z, 2.1f);
            NoteStand(obs.Position);
            // With safety off, a satisfied ledger leaves before any fight check, unless the errand
            // is a sweep.
            if (!obs.SafetyEnabled && Ledger.Satisfied && !Spec.Sweep) { Leave(DungeonStop.Completed, obs); return Hold(DungeonStatus.Leaving); }
            if (obs.SafetyEnabled && obs.NoRight) { Leave(DungeonStop.NoRight, obs); return Hold(DungeonStatus.Retreating); }
            SenseGroup(obs);
            // Engaged hostiles within 7 m count as a fight even without the combat flag.
            bool fight = obs.InCombat;
            if (!fight) foreach (SensedEnemy engaged in obs.Sense.Enemies)
                if (engaged.Engaged && DungeonPoint.Flat(obs.Position, new DungeonPoint(engaged.X, engaged.Y, engaged.Z)) < 7f) { fight = true; break; }
            // During a fight, the choke hold is stretched to at least 10 s from now and the stuck
            // clock is held. A fight may last 180 s before the companion turns back; low health
            // turns it back sooner.
            if (fight)
            {
                if (chokeActive) chokeUntil = Math.Max(chokeUntil, s.Elapsed + 10d);
                s.HoldElapsed += dt;
                stuckSince = s.Elapsed; stuckReference = obs.Position;
                if (s.HoldElapsed > 180d) { Leave(DungeonStop.RiskBudget, obs); return Hold(DungeonStatus.Retreating); }
                if (obs.Health < Spec.RetreatHealth) { Leave(DungeonStop.LowHealth, obs); return Hold(DungeonStatus.Retreating); }
                return Hold(DungeonStatus.Holding);
            }
            // Out of a fight, these checks run in order, and the first one that fires sets the
            // stop reason.
            s.HoldElapsed = 0d;
            if (obs.NoRight) { Leave(DungeonStop.NoRight, obs); return Hold(DungeonStatus.Retreating); }
            if (obs.Health < Spec.RetreatHealth) { Leave(DungeonStop.LowHealth, obs); return Hold(DungeonStatus.Retreating); }
            if (RepeatedDamage()) { Leave(DungeonStop.RepeatedDamage, obs); return Hold(DungeonStatus.Retreating); }
            if (obs.Weight > Spec.MaximumWeight) { Leave(DungeonStop.Overweight, obs); return Hold(DungeonStatus.Retreating); }
            // A shortage of free slots is tolerated while some of the target item is already held.
            if (obs.FreeSlots < Spec.MinimumFreeSlots && !HoldsStackRoom(obs)) { Leave(DungeonStop.NoCapacity, obs); return Hold(DungeonStatus.Retreating); }
            if (s.Unverified >= 2) { Leave(DungeonStop.Unverified, obs); return Hold(DungeonStatus.Retreating); }
            DungeonStop budget = BudgetStop(obs);
            if (budget != DungeonStop.None) { Leave(budget, obs); return Hold(DungeonStatus.Retreating); }
            // Four stuck events in this attempt end exploring.
            if (s.StuckEvents >= 4) { Leave(DungeonStop.Stuck, obs); return Hold(DungeonStatus.Retreating); }
            // The escort rule can send the companion back, make it follow the commander, or make
            // it wait; a follow that is blocked or stuck turns back. Any other answer goes on to
            // exploring.
            global::LivingCompanion.Core.DungeonRiskEscortAction riskEscort = global::LivingCompanion.Core.DungeonRiskEscortRules.Decide(obs.SafetyEnabled,
                obs.CommanderKnown, obs.CommanderAlive, obs.CommanderInInterior,
                DungeonPoint.Distance(obs.Position, obs.CommanderPoint), Ledger.Satisfied);
            if (riskEscort == global::LivingCompanion.Core.DungeonRiskEscortAction.Retreat) { Leave(Ledger.Satisfied ? DungeonStop.Completed : DungeonStop.Interrupted, obs); return Hold(DungeonStatus.Retreating); }
            if (riskEscort == global::LivingCompanion.Core.DungeonRiskEscortAction.Follow)
            {
                // The status key is written into the observation object the caller passed in.
                obs.SafetyStatusKey = "dungeon_safety_escort";
                SetTarget(DungeonExpedition.TargetKind.Frontier, 0L, obs.CommanderPoint);
                if (obs.PathBlocked || CheckStuck(obs)) { Leave(DungeonStop.PathBlocked, obs); return Hold(DungeonStatus.Retreating); }
                return Walk(obs, obs.CommanderPoint, DungeonStatus.Exploring, 2.5f);
            }
            if (riskEscort == global::LivingCompanion.Core.DungeonRiskEscortAction.Wait)
            {
                obs.SafetyStatusKey = "dungeon_safety_wait_exit";
                ClearTarget();
                return Hold(DungeonStatus.Holding);
            }
            // Covers a satisfied ledger with safety on; with safety off the earlier check already
            // left.
            if (Ledger.Satisfied && !Spec.Sweep) { Leave(DungeonStop.Completed, obs); return Hold(DungeonStatus.Leaving); }

            float nearest;
            int heaviest;
            DungeonThreat threat = DungeonRules.Assess(obs.Sense.Enemies, Spec.RiskCeiling, out nearest, out heaviest);
            if (threat == DungeonThreat.Flee) { Leave(DungeonStop.RiskBudget, obs); return Hold(DungeonStatus.Retreating); }
            // enemies that die in few hits are marked dangerous; the lower the risk ceiling the more
            float lethalHits = 3f - 0.5f * Math.Max(0, Math.Min(3, Spec.RiskCeiling));
            // Flee turns back. Avoid marks awake or engaged enemies as 10 m danger zones for 90 s.
            // Any enemy that dies in fewer than lethalHits hits gets a zone too, 6 m if asleep.
            // With RiskCeiling 0, lethalHits is 3; with 3, it is 1.5.
            foreach (SensedEnemy sensed in obs.Sense.Enemies)
            {
                bool seen = sensed.Awake || sensed.Engaged;
                bool high = !float.IsNaN(sensed.HitsToKill) && sensed.HitsToKill > 0f
                    && sensed.HitsToKill < lethalHits;
                if ((seen && threat == DungeonThreat.Avoid) || high)
                    Map.AddDanger(sensed.X, sensed.Z, seen ? 10f : 6f, s.Elapsed + 90d);
            }

            // Nothing has been measured yet: one short look before any commitment.
            if (!obs.Sense.Scanned && Map.Count <= 1 && lookSeconds < 3f)
            {
                lookSeconds += dt;
                return Hold(DungeonStatus.Arriving);
            }
            // Up to 10 s are allowed for navigation to become ready; after that, exploring goes on
            // regardless.
            if (!obs.NavReady && navWaitSeconds < 10f) { navWaitSeconds += dt; return Hold(DungeonStatus.Arriving); }
            // Discovery is any new memory and any changed find, not the frontier count alone.
            if (Map.Discovered != lastDiscovered || known.Count != lastKnownLootCount || lootLedgerChanged)
            { lastDiscovered = Map.Discovered; lastKnownLootCount = known.Count; lastDiscoveryAt = s.Elapsed; lootLedgerChanged = false; }
            else if (s.Elapsed - lastDiscoveryAt > 120d) { Leave(DungeonStop.NoProgress, obs); return Hold(DungeonStatus.Retreating); }

            // A blocked walker or a six-second stuck run fails the current target, so the choice
            // below picks something else.
            if (obs.PathBlocked) FailTarget(obs);
            else if (CheckStuck(obs)) FailTarget(obs);
            if (Terminal) return Hold(DungeonStatus.Aborted);
            if (s.Stage == DungeonStage.Retreat) return Hold(DungeonStatus.Retreating);

            // A choke hold takes precedence over loot and exploring.
            if (ChokeStep(obs, out DungeonCommand chokeCommand)) return chokeCommand;

            // Loot wins over exploring, and the stage label follows what is being done.
            DungeonExpedition.KnownLoot loot = ChooseLoot(obs);
            if (loot != null) return ActOnLoot(obs, loot);
            s.Stage = DungeonStage.Explore;
            return ExploreStep(obs);
        }
        bool HoldsStackRoom(DungeonObservation obs)
        {
            // Any held unit of the target item counts as room, so a full inventory does not turn
            // back while it still holds some.
            return obs.TargetHeld > 0;
        }

        void SenseGroup(DungeonObservation obs)
        {
            // Only a scan updates the group: the count and centroid of awake or engaged enemies.
            // With none awake, the count drops to 0 but the last centroid and time stay.
            if (!obs.Sense.Scanned) return;
            int awake = 0; float sumX = 0f, sumZ = 0f;
            foreach (SensedEnemy e in obs.Sense.Enemies)
            {
                if (!(e.Awake || e.Engaged)) continue;
                awake++; sumX += e.X; sumZ += e.Z;
            }
            groupAwake = awake;
            if (awake > 0)
            {
                groupX = sumX / awake; groupZ = sumZ / awake;
                groupSeenAt = s.Elapsed;
            }
        }

        // Choke the approach: when a group of awake enemies was seen recently and a choke point
        // exists, walk to it and hold there for a while.
        bool ChokeStep(DungeonObservation obs, out DungeonCommand command)
        {
            // Works only when the doorway or one-by-one tactic is enabled. An active hold ends
            // when the group is gone or its time is up, with a cooldown if the group is still
            // there. A new hold starts at the current spot if it is a choke, otherwise at one
            // found by Map.TryChoke from the group centroid within 18 m. It lasts 20 s, with at
            // most six holds per attempt.
            command = default(DungeonCommand);
            if ((Spec.Tactics & (DungeonTactic.FightInDoorway | DungeonTactic.PullOneByOne)) == 0) return false;
            bool grouped = groupAwake >= 2
                && s.Elapsed - groupSeenAt <= GroupMemorySeconds;
            if (chokeActive)
            {
                if (!grouped || s.Elapsed >= chokeUntil)
                {
                    chokeActive = false;
                    if (grouped) chokeCooldownUntil = s.Elapsed + ChokeCooldownSeconds;
                    if (targetKind == DungeonExpedition.TargetKind.Choke) ClearTarget();
                }
            }
            if (!grouped) return false;
            if (!chokeActive)
            {
                if (s.Elapsed < chokeCooldownUntil || chokeHolds >= 6) return false;
                DungeonPoint point;
                if (Map.IsChoke(obs.Position)) point = obs.Position;
                else if (!Map.TryChoke(obs.Position, groupX, groupZ, 18f, out point)) return false;
                chokeActive = true;
                chokeHolds++;
                chokeUntil = s.Elapsed + 20d;
                chokePoint = point;
            }
            // Farther than 1.2 m from the choke point, the companion walks there. On the spot it
            // holds, resetting the stuck and discovery clocks.
            if (DungeonPoint.Flat(obs.Position, chokePoint) > 1.2f)
            {
                SetTarget(TargetKind.Choke, DungeonMap.KeyOf(chokePoint.X, chokePoint.Y, chokePoint.Z), chokePoint);
                command = Walk(obs, chokePoint, DungeonStatus.Doorway, 0.6f);
                return true;
            }
            ClearTarget();
            stuckSince = s.Elapsed;
            stuckReference = obs.Position;
            // holding at the choke counts as progress
            lastDiscoveryAt = s.Elapsed;
            command = Hold(DungeonStatus.Doorway);
            return true;
        }

        // Census bookkeeping: scans become cells, doors and known loot.
        void IngestSense(DungeonObservation obs)
        {
            // A step without a scan adds nothing. A scan reveals cells and doors, refreshes or
            // adds finds not yet handled, and drops ground and mine finds that this scan missed
            // while they were within 6 m; containers and pickables are kept.
            DungeonSense sense = obs.Sense;
            if (!sense.Scanned) return;
            int beforeDisc = Map.Discovered, beforeFront = Map.FrontierCount, beforeKnown = known.Count, beforeLocked = Map.LockedDoors;
            scanSerial++;
            ++senseScans;
            senseWalk = senseBlocked = 0;
            senseDoors = sense.Doors.Count;
            for (int i = 0; i < sense.Cells.Count; i++)
            {
                SensedCell cell = sense.Cells[i];
                Map.Reveal(cell.X, cell.Y, cell.Z, cell.Kind);
                if (cell.Kind == DungeonCellKind.Walkable) senseWalk++; else senseBlocked++;
            }
            for (int i = 0; i < sense.Doors.Count; i++)
            {
                SensedDoor door = sense.Doors[i];
                DungeonDoorState state = door.State;
                Map.RevealDoor(door.X, door.Y, door.Z, state, door.NormalX, door.NormalZ);
            }
            for (int i = 0; i < sense.Loot.Count; i++)
            {
                SensedLoot loot = sense.Loot[i];
                long key = LootKey(loot.Kind, loot.X, loot.Y, loot.Z);
                if (handled.Contains(key)) continue;
                DungeonExpedition.KnownLoot entry;
                if (!known.TryGetValue(key, out entry))
                {
                    known[key] = entry = new DungeonExpedition.KnownLoot { Key = key };
                }
                entry.Loot = loot;
                entry.LastScan = scanSerial;
            }
            expired.Clear();
            // A ground or mine find is forgotten only when it stopped appearing while close by.
            foreach (var kv in known)
                if (kv.Value.LastScan < scanSerial && (kv.Value.Loot.Kind == DungeonLootKind.Ground || kv.Value.Loot.Kind == DungeonLootKind.Mine)
                    && DungeonPoint.Flat(obs.Position, new DungeonPoint(kv.Value.Loot.X, kv.Value.Loot.Y, kv.Value.Loot.Z)) < 6f) expired.Add(kv.Key);
            for (int i = 0; i < expired.Count; i++) known.Remove(expired[i]);

            scansIngested++;
            scanAt = obs.Position;
            // An incomplete scan still adds what it saw, but it breaks the run of quiet scans.
            if (sense.Incomplete)
            {
                incompleteScans++;
                lastScanComplete = false;
                quietScans = 0;
                return;
            }
            lastScanComplete = true;
            // A complete scan is quiet when the discovered count, frontier count, tracked finds
            // and locked doors are all unchanged; two in a row feed SurveyReady.
            bool frontierChanged = Map.Discovered != beforeDisc || Map.FrontierCount != beforeFront
                || known.Count != beforeKnown || Map.LockedDoors != beforeLocked;
            quietScans = frontierChanged ? 0 : quietScans + 1;
        }

        void BeginSurvey()
        {
            // Restarts the survey on arrival or reload: the settle clock, the quiet-scan run and
            // the stands.
            arrivedAt = s.Elapsed; quietScans = 0; lastScanComplete = true; scanAt = DungeonPoint.Unknown;
            stands.Clear();
        }

        void NoteStand(DungeonPoint at)
        {
            // A point within 2.5 m on the flat and 3.5 m in height of a recorded stand counts as
            // the same stand; at most 16 stands are kept.
            if (!at.Finite) return;
            for (int i = 0; i < stands.Count; i++)
                if (DungeonPoint.Flat(stands[i], at) < 2.5f && Math.Abs(stands[i].Y - at.Y) < 3.5f)
                    return;
            if (stands.Count < 16) stands.Add(at);
        }

        // The survey is settled when nothing was discovered for a while, or two complete scans
        // from here changed nothing after the look-around beat.
        bool SurveyReady(DungeonObservation obs)
        {
            // Example: arriving at 100 s, with two quiet complete scans by 102 s and the companion
            // within 1.5 m of the last scan spot, the survey settles at 104 s. Otherwise six
            // seconds without discovery settle it.
            if (s.Elapsed - lastDiscoveryAt >= 6d) return true;
            return quietScans >= 2 && lastScanComplete
                && s.Elapsed - arrivedAt >= 4d
                && scanAt.Finite && DungeonPoint.Flat(obs.Position, scanAt) <= 1.5f;
        }

        public string StopNote
        {
            get
            {
                // Joins the hopeless, leave and exit notes that were recorded, separated by
                // vertical bars; the result is empty when there are none.
                List<string> notes = new List<string>(3);
                if (hopelessNote.Length > 0) notes.Add(hopelessNote);
                if (leaveNote.Length > 0) notes.Add(leaveNote);
                if (exitNote.Length > 0) notes.Add(exitNote);
                return string.Join(" | ", notes.ToArray());
            }
        }

        // One line on what the inside was measured as, whenever the place is left.
        string InteriorNote(string head, DungeonObservation obs)
        {
            // Builds a one-line diagnostic from the time, distance, scan, map and walker figures;
            // Leave records it only the first time the errand turns back.
            CultureInfo inv = CultureInfo.InvariantCulture;
            int wl, bl, dl;
            Map.Census(out wl, out bl, out dl);
            return "interior: " + head
                + " after " + s.InteriorElapsed.ToString("0.0", inv) + " s / " + s.InteriorMeters.ToString("0.0", inv) + " m; "
                + "scans " + scansIngested + " (" + incompleteScans + " cut short, quiet " + quietScans + "), stands " + stands.Count
                    + ", settled " + (s.Elapsed - arrivedAt).ToString("0.0", inv) + " s; "
                + "map " + Map.Count + " cells, " + Map.VisitedCount + " visited, frontier " + Map.FrontierCount
                    + ", excluded " + Map.ExcludedFrontiers + ", unreachable probes " + Map.FailedProbes + ", dangers " + Map.DangerCount + "; "
                + "stuck " + s.StuckEvents + ", target switches " + s.TargetSwitches
                    + ", walker gave up " + obs.PathBlocked + ", nav ready " + obs.NavReady
                    + " (waited " + navWaitSeconds.ToString("0.0", inv) + " s), enemies seen " + obs.Sense.Enemies.Count
                    + ", health " + obs.Health.ToString("0.00", inv) + "; "
                + "map holds " + wl + " walkable / " + bl + " blocked / " + dl + " door cells, "
                    + "last scan " + senseWalk + " walkable / " + senseBlocked + " blocked / " + senseDoors + " doors, "
                    + senseScans + " scans ingested, vantage walks " + vantageWalks + ", locked doors " + Map.LockedDoors;
        }

        string ExitNote(string why)
        {
            // One-line diagnostic for a blocked exit. The inner-door figures come from the last
            // retreat step and print as unmeasured before one has run.
            CultureInfo inv = CultureInfo.InvariantCulture;
            return "exit blocked: " + why
                + "; exit attempts " + s.ExitAttempts + ", door failures " + s.DoorFailures + ", cross attempts " + s.CrossAttempts + ", stuck " + s.StuckEvents
                + ", " + (float.IsNaN(lastExitDistance) ? "inner door not measured" : lastExitDistance.ToString("0.0", inv) + " m flat / " + (float.IsNaN(lastExitRise) ? "?" : lastExitRise.ToString("0.0", inv)) + " m up to " + (lastExitIsDoor ? "the inner door" : "the arrival point (no inner door resolved)"))
                + ", retreating " + (s.Elapsed - stageSince).ToString("0.0", inv) + " s, stage " + s.Stage;
        }

        // Hopeless = a walker that has given up for a while, or a repeated stuck run without
        // getting nearer than the best distance so far.
        bool OutsideHopeless(DungeonObservation obs, float dt)
        {
            // Tracks the best distance to the current target: a target moved by more than 1 m
            // restarts the measure, and getting 2 m nearer than the best resets the stuck count.
            // The walk is hopeless after more than 5 s of a blocked walker or after three stuck
            // runs; either one writes the hopeless note.
            if (target.Finite)
            {
                if (!bestOutsideTarget.Finite || DungeonPoint.Flat(bestOutsideTarget, target) > 1f) { bestOutsideTarget = target; bestOutsideDistance = float.MaxValue; }
                float ground = DungeonPoint.Flat(obs.Position, target);
                if (ground < bestOutsideDistance - StuckProgressMeters) { bestOutsideDistance = ground; outsideStuck = 0; }
                else if (bestOutsideDistance == float.MaxValue) bestOutsideDistance = ground;
            }
            blockedSeconds = obs.PathBlocked
                ? blockedSeconds + dt
                : 0f;
            if (blockedSeconds > 5f)
            {
                hopelessNote = HopelessNote(obs, "the walker gave up on the target for " + blockedSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s");
                return true;
            }
            if (CheckStuck(obs)) outsideStuck++;
            if (outsideStuck >= 3)
            {
                hopelessNote = HopelessNote(obs, "stuck " + outsideStuck + " times (no 0.6 m of progress in 6 s each, never 2 m nearer than the best distance)");
                return true;
            }
            return false;
        }

        // A door refused on the way makes the errand end as a locked door.
        DungeonStop HopelessStop(DungeonObservation obs)
        {
            // Without a refusal message, the target is simply unreachable. With one, the refusal
            // is appended to the note and the stop becomes LockedDoor.
            if (string.IsNullOrEmpty(obs.DoorRefusal)) return DungeonStop.EntranceUnreachable;
            hopelessNote = (hopelessNote.Length > 0 ? hopelessNote + "; " : "") + "a door on the way was refused: " + obs.DoorRefusal;
            return DungeonStop.LockedDoor;
        }

        /// <summary>
        /// Outside-walk diagnostic listing the positions, the flat and vertical gap to the target,
        /// and the best distance reached.
        /// </summary>
        string HopelessNote(DungeonObservation obs, string why)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string dist = target.Finite ? DungeonPoint.Flat(obs.Position, target).ToString("0.0", inv) : "?";
            string vert = target.Finite ? (obs.Position.Y - target.Y).ToString("0.0", inv) : "?";
            return "outside walk hopeless: " + why + "; NPC (" + obs.Position.X.ToString("0.0", inv) + ", " + obs.Position.Y.ToString("0.0", inv) + ", " + obs.Position.Z.ToString("0.0", inv) + ")"
                + (target.Finite ? "; target (" + target.X.ToString("0.0", inv) + ", " + target.Y.ToString("0.0", inv) + ", " + target.Z.ToString("0.0", inv) + ") " + dist + " m flat / NPC " + vert + " m above it" : "; no target")
                + "; best distance " + (bestOutsideDistance == float.MaxValue ? "?" : bestOutsideDistance.ToString("0.0", inv)) + " m; stand " + (obs.EntranceStandKnown ? "offered" : "none") + "; stuck events " + s.StuckEvents + "; stage " + s.Stage + "; " + s.Elapsed.ToString("0", inv) + " s";
        }

        // ---------------- stuck handling -------------------

        bool CheckStuck(DungeonObservation obs)
        {
            // A stuck event needs a target, less than 0.6 m of movement from the reference point
            // for 6 s, and more than 1.5 m between the companion and the target. Moving resets the
            // reference point; being near the target resets only the clock. After an event both
            // restart, so another event needs six more seconds.
            if (targetKind == TargetKind.None || !stuckReference.Finite) { stuckReference = obs.Position; stuckSince = s.Elapsed; return false; }
            if (DungeonPoint.Flat(obs.Position, stuckReference) >= 0.6f) { stuckReference = obs.Position; stuckSince = s.Elapsed; return false; }
            if (DungeonPoint.Flat(obs.Position, target) <= 1.5f) { stuckSince = s.Elapsed; return false; }
            if (s.Elapsed - stuckSince < 6d) return false;
            s.StuckEvents++;
            stuckReference = obs.Position;
            stuckSince = s.Elapsed;
            return true;
        }

        void FailTarget(DungeonObservation obs)
        {
            // Penalises the failed target by kind. Frontiers are marked failed, and excluded with
            // a door failure counted when a door refused them. Vantages are dropped. Loot is
            // charged an attempt and retired on the third. Choke holds end with a cooldown. Entry,
            // door, home and entrance targets are only cleared.
            switch (targetKind)
            {
                case TargetKind.Frontier:
                    Map.MarkFailure(targetKey);
                    if (obs.DoorRefusal.Length > 0)
                    { Map.Exclude(targetKey); s.DoorFailures++; }
                    break;
                case TargetKind.Vantage:
                    Map.DropVantage(targetKey);
                    break;
                case TargetKind.Loot:
                { DungeonExpedition.KnownLoot entry; if (known.TryGetValue(targetKey, out entry)) { entry.Attempts++; if (entry.Attempts >= 3) { handled.Add(targetKey); known.Remove(targetKey); } } }
                    break;
                case TargetKind.Choke:
                    chokeActive = false;
                    chokeCooldownUntil = s.Elapsed + ChokeCooldownSeconds;
                    break;
            }
            // Clearing the decision time and requesting a walker reset makes the next step choose
            // and walk afresh.
            ClearTarget();
            lastDecisionAt = double.NegativeInfinity;
            navResetPending = true;
        }

        // ---------------- loot ----------------

        DungeonExpedition.KnownLoot ChooseLoot(DungeonObservation obs)
        {
            // A lower rank wins, then a lower cost, then a lower key. Cost is the flat distance
            // plus 1.5 per metre of height: a find 10 m away and 2 m up costs 13, or 9.1 when it
            // is the current loot target.
            DungeonExpedition.KnownLoot chosen = null;
            int chosenRank = int.MaxValue;
            float chosenCost = float.MaxValue;
            // Extras are wanted only when the spec lists some and the carried weight is more than
            // 0.08 under the maximum.
            bool wantsExtras = Spec.Extras.Count > 0 && obs.Weight < Spec.MaximumWeight - 0.08f;
            foreach (DungeonExpedition.KnownLoot entry in known.Values)
            {
                // With safety on and no container right, containers are skipped and the status key
                // records why.
                if (obs.SafetyEnabled && entry.Loot.Kind == DungeonLootKind.Container && !obs.ContainerRight)
                { obs.SafetyStatusKey = "dungeon_safety_container"; continue; }
                if (entry.Attempts >= 3) continue;
                int rank = DungeonRules.LootPriority(Spec, entry.Loot, containerTouched.Contains(entry.Key) ? 0 : s.ContainersOpened, wantsExtras);
                if (rank == 0) continue;
                // Finds inside a current danger zone are passed over for now.
                if (Map.IsDangerous(entry.Loot.X, entry.Loot.Z, s.Elapsed)) continue;
                float cost = DungeonPoint.Flat(obs.Position, new DungeonPoint(entry.Loot.X, entry.Loot.Y, entry.Loot.Z)) + Math.Abs(entry.Loot.Y - obs.Position.Y) * 1.5f;
                if (entry.Key == targetKey && targetKind == TargetKind.Loot) cost *= 0.7f; // keep the target
                if (rank < chosenRank || (rank == chosenRank && (cost < chosenCost || (cost == chosenCost && chosen != null && entry.Key < chosen.Key))))
                { chosen = entry; chosenRank = rank; chosenCost = cost; }
            }
            return chosen;
        }

        DungeonCommand ActOnLoot(DungeonObservation obs, DungeonExpedition.KnownLoot entry)
        {
            s.Stage = DungeonStage.Loot;
            DungeonPoint point = new DungeonPoint(entry.Loot.X, entry.Loot.Y, entry.Loot.Z);
            bool mine = entry.Loot.Kind == DungeonLootKind.Mine;
            // Reach is 2.2 m for containers, 2.8 m for mines and 1.9 m otherwise, with at most 2.2
            // m of height. Out of reach, the walk stops at 1.7, 2.3 or 1.4 m respectively.
            float ready = entry.Loot.Kind == DungeonLootKind.Container ? 2.2f
                : (mine ? 2.8f : 1.9f);
            if (DungeonPoint.Flat(obs.Position, point) <= ready && Math.Abs(obs.Position.Y - point.Y) <= 2.2f)
            {
                SetTarget(TargetKind.Loot, entry.Key, point);
                if (mine)
                {
                    // Mining means standing still, so each mine command resets the stuck clock.
                    stuckSince = s.Elapsed;
                    stuckReference = obs.Position;
                    return new DungeonCommand { Kind = DungeonCommandKind.Mine, Target = point, ObjectId = entry.Loot.Id, ObjectKey = entry.Key, Status = DungeonStatus.Taking, Item = DungeonRules.TakeItem(Spec, entry.Loot) };
                }
                return new DungeonCommand { Kind = entry.Loot.Kind == DungeonLootKind.Ground ? DungeonCommandKind.Pickup : (entry.Loot.Kind == DungeonLootKind.Pickable ? DungeonCommandKind.Interact : DungeonCommandKind.OpenContainer), Target = point, ObjectId = entry.Loot.Id, ObjectKey = entry.Key, Status = DungeonStatus.Taking, Item = DungeonRules.TakeItem(Spec, entry.Loot) };
            }
            SetTarget(TargetKind.Loot, entry.Key, point);
            return Walk(obs, point, DungeonStatus.GoingToLoot, Math.Max(0.6f, ready - 0.5f));
        }

        // ---------------- exploring ----------------

        DungeonCommand ExploreStep(DungeonObservation obs)
        {
            // A frontier or vantage target that is still valid is kept and rechecked only once a
            // second; otherwise a new decision runs now.
            bool targetStillWanted = targetKind == TargetKind.Frontier && Map.IsFrontier(targetKey) && !Map.IsExcluded(target.X, target.Y, target.Z);
            bool vantageStillWanted = targetKind == TargetKind.Vantage && Map.IsVantage(targetKey);
            bool decide = !(targetStillWanted || vantageStillWanted) || s.Elapsed - lastDecisionAt >= 1d;
            if (decide)
            {
                DungeonFrontierQuery query = new DungeonFrontierQuery { FromX = obs.Position.X, FromY = obs.Position.Y, FromZ = obs.Position.Z,
                    HeadingX = headingX, HeadingZ = headingZ, StickyKey = (targetStillWanted || vantageStillWanted) ? targetKey : 0,
                    Now = s.Elapsed, PathCost = obs.PathCost
                    };
                lastDecisionAt = s.Elapsed;
                DungeonFrontier frontier;
                if (Map.TryChooseFrontier(query, out frontier))
                {
                    safeFrontierGap = 0;
                    // A door frontier is aimed 2.2 m past the door on its far side, so the walk
                    // goes through the door.
                    SetTarget(TargetKind.Frontier, frontier.Key, frontier.Door ? BeyondDoor(obs.Position, frontier) : new DungeonPoint(frontier.X, frontier.Y, frontier.Z));
                }
                else
                {
                    // Frontiers remain but none is safe now: hold, and leave after repeated gaps.
                    if (Map.FrontierCount > 0)
                    {
                        ClearTarget();
                        // The third such gap in a row leaves, blaming danger if any danger zone is
                        // marked and a blocked path otherwise.
                        if (++safeFrontierGap >= 3)
                        { Leave(Map.DangerCount > 0 ? DungeonStop.RiskBudget : DungeonStop.PathBlocked, obs); return Hold(DungeonStatus.Retreating); }
                        return Hold(DungeonStatus.Exploring);
                    }
                    // With little seen so far, look around from a vantage before concluding.
                    if (Map.VisitedCount < 3 || stands.Count < 2)
                    {
                        DungeonFrontier vantage;
                        if (Map.TryChooseVantage(query, out vantage))
                        {
                            // vantageWalks counts only new vantage targets.
                            if (targetKind != TargetKind.Vantage || targetKey != vantage.Key) vantageWalks++;
                            SetTarget(TargetKind.Vantage, vantage.Key, new DungeonPoint(vantage.X, vantage.Y, vantage.Z));
                            return Walk(obs, target, DungeonStatus.Exploring);
                        }
                        // With no vantage available and a discovery in the last 8 s, the companion
                        // waits for more to be seen.
                        if (s.Elapsed - lastDiscoveryAt < 8d)
                        {
                            ClearTarget();
                            return Hold(DungeonStatus.Exploring);
                        }
                    }
                    // No frontier is left: the companion waits for the survey to settle, then
                    // leaves, reporting locked doors first, then excluded frontiers, and otherwise
                    // a fully explored place.
                    if (!SurveyReady(obs))
                    {
                        ClearTarget();
                        return Hold(DungeonStatus.Exploring);
                    }
                    ClearTarget();
                    Leave(Map.LockedDoors > 0 ? DungeonStop.LockedDoor
                        : Map.ExcludedFrontiers > 0 ? DungeonStop.PathBlocked
                        : DungeonStop.Explored, obs);
                    return Hold(DungeonStatus.Retreating);
                }
            }
            return Walk(obs, target, DungeonStatus.Exploring);
        }

        DungeonPoint BeyondDoor(DungeonPoint from, DungeonFrontier door)
        {
            // Example: companion at x=0 and door at x=5 with normal (1,0). The dot product is -5,
            // so side is +1 and the aim is x=7.2. Without a usable normal, the companion-to-door
            // line is extended by 2.2 m, falling back to the heading and then to +x.
            float toDoorX = door.X - from.X, toDoorZ = door.Z - from.Z;
            float toDoorFlat = (float)Math.Sqrt(toDoorX * toDoorX + toDoorZ * toDoorZ);
            float normalFlat = (float)Math.Sqrt(door.NormalX * door.NormalX + door.NormalZ * door.NormalZ);
            if (normalFlat > 0.5f)
            {
                // step through to the side away from the companion
                float side = ((from.X - door.X) * door.NormalX + (from.Z - door.Z) * door.NormalZ) > 0f ? -1f : 1f;
                return new DungeonPoint(door.X + door.NormalX / normalFlat * side * 2.2f,
                    door.Y, door.Z + door.NormalZ / normalFlat * side * 2.2f);
            }
            if (toDoorFlat < 0.3f)
            {
                toDoorX = headingX; toDoorZ = headingZ;
                toDoorFlat = (float)Math.Sqrt(toDoorX * toDoorX + toDoorZ * toDoorZ);
            }
            if (toDoorFlat < 0.01f) { toDoorX = 1f; toDoorZ = 0f; toDoorFlat = 1f; }
            return new DungeonPoint(door.X + toDoorX / toDoorFlat * 2.2f, door.Y, door.Z + toDoorZ / toDoorFlat * 2.2f);
        }
        // ---------------- retreat ----------------

        DungeonCommand StepRetreat(DungeonObservation obs, float dt)
        {
            // Reaching the outside during a retreat goes straight to the walk home.
            if (!obs.InInterior)
            {
                s.Stage = DungeonStage.ReturnHome; stageSince = s.Elapsed; ClearTarget();
                return Hold(DungeonStatus.ReturningHome);
            }
            if (!obs.Executor) return Hold(DungeonStatus.Holding);
            IngestSense(obs);
            Map.Visit(obs.Position.X, obs.Position.Y, obs.Position.Z, 2.1f);
            // A fight holds the retreat for up to 360 s before the exit counts as blocked.
            if (obs.InCombat)
            {
                s.HoldElapsed += dt;
                if (s.HoldElapsed > 360d) { ExitFailed("a fight that never ended held the way out"); return Hold(DungeonStatus.Aborted); }
                return Hold(DungeonStatus.Retreating);
            }
            s.HoldElapsed = 0d;
            // The way out has its own reserve of 600 s past MaxSeconds.
            if (s.Elapsed > Spec.MaxSeconds + 600d)
            { ExitFailed("the time reserve of the way out ran out"); return Hold(DungeonStatus.Aborted); }
            if (!s.Entry.Finite && obs.Position.Finite) s.Entry = obs.Position;
            // The exit goal is the inner door once it is resolved, otherwise the entry point,
            // otherwise the spec's entrance.
            DungeonPoint from = s.Entry.Finite ? s.Entry : Spec.Entrance;
            DungeonPoint toDoor = obs.ExitResolved ? obs.ExitDoor : from;
            float flat = DungeonPoint.Flat(obs.Position, toDoor);
            // These measurements feed ExitNote.
            lastExitDistance = flat;
            lastExitRise = toDoor.Y - obs.Position.Y;
            lastExitIsDoor = obs.ExitResolved;
            // A blocked report does not count while a walker reset is still pending. Each blocked
            // or stuck run counts an exit attempt, and the fourth ends the errand.
            bool retreatBlocked = obs.PathBlocked && !navResetPending;
            if (retreatBlocked || CheckStuck(obs))
            {
                // A failed hop to get level with the exit spot is not tried again until a new
                // search point is chosen.
                if (spotWalk) spotRefused = true;
                s.ExitAttempts++;
                ClearTarget(); stuckSince = s.Elapsed;
                navResetPending = true;
                if (s.ExitAttempts >= 4)
                { ExitFailed(retreatBlocked ? "the walker gave up on the way to the inner door" : "no progress toward the inner door"); return Hold(DungeonStatus.Aborted); }
            }
            spotWalk = false;
            if (!obs.ExitResolved)
            {
                // No inner door measured yet: walk to where it should be and wait for it to
                // resolve; after a while try other places the body stood on.
                DungeonPoint searchAt = exitSearch.Finite ? exitSearch : from;
                float searchFlat = DungeonPoint.Flat(obs.Position, searchAt);
                // The companion walks when more than 4 m away, or when close but ExitSpotOffLevel
                // says the height is off and no hop was refused; far goals go through Leg.
                bool offSpot = !spotRefused && DungeonRules.ExitSpotOffLevel(searchFlat, obs.Position.Y - searchAt.Y);
                if (searchFlat > 4f || offSpot)
                {
                    DungeonPoint walkTo = Leg(obs, searchAt);
                    SetTarget(exitSearch.Finite ? TargetKind.ExitSearch : TargetKind.Entry, 1, walkTo);
                    spotWalk = offSpot && searchFlat <= 4f;
                    return Walk(obs, walkTo, exitSearch.Finite ? DungeonStatus.SearchingExit : DungeonStatus.Retreating, 1.5f);
                }
                // The companion waits 12 s at the arrival point or 6 s at a search point, then
                // marks the spot as tried and asks for a new search point, three at most. With
                // none left, the exit counts as blocked.
                doorWait += dt;
                float waitLimit = exitSearch.Finite ? 6f : ExitSearchSpacing;
                if (doorWait > waitLimit)
                {
                    if (exitTried.Count == 0 && from.Finite) exitTried.Add(from);
                    exitTried.Add(obs.Position);
                    DungeonPoint searchPoint;
                    if (exitSearches < 3 && Map.TrySearchPoint(obs.Position, exitTried, ExitSearchSpacing, out searchPoint))
                    {
                        exitSearches++;
                        exitSearch = searchPoint;
                        doorWait = 0f;
                        spotRefused = false;
                        ClearTarget();
                        return Hold(DungeonStatus.SearchingExit);
                    }
                    ExitFailed("the inner door was not found at the arrival point" + (exitSearches > 0 ? " nor from " + exitSearches + " other places the body stood on" : ""));
                    return Hold(DungeonStatus.Aborted);
                }
                return Hold(exitSearch.Finite ? DungeonStatus.SearchingExit : DungeonStatus.Searching);
            }
            if (exitSearch.Finite)
            {
                // the door resolved: it replaces the arrival guess
                exitSearch = DungeonPoint.Unknown;
                // The entry moves to the resolved door only when the entry is unknown or more than
                // 8 m from the door.
                if (!s.Entry.Finite || DungeonPoint.Flat(s.Entry, obs.ExitDoor) > 8f)
                    s.Entry = obs.ExitDoor;
            }
            doorWait = 0f;
            DungeonCrossVerdict verdict;
            DungeonCrossFacts exitFacts = new DungeonCrossFacts();
            exitFacts.Direction = DungeonCrossDirection.Exit; exitFacts.Executor = obs.Executor;
            exitFacts.InInterior = obs.InInterior; exitFacts.DoorResolved = true;
            exitFacts.TargetKnown = obs.ExitTargetKnown; exitFacts.BossLock = obs.BossLock;
            // Danger is set false for the exit, so danger cannot defer leaving.
            exitFacts.Danger = false;
            exitFacts.AreaReady = obs.TargetAreaReady;
            exitFacts.TransitInProgress = obs.Transit == DungeonTransit.Committed;
            exitFacts.FlatDistance = flat; exitFacts.HeightDifference = obs.Position.Y - toDoor.Y;
            exitFacts.SecondsSinceTransit = obs.SecondsSinceTransit;
            exitFacts.WaitedSeconds = readyWaitSince < 0d ? 0f : (float)(s.Elapsed - readyWaitSince);
            // Attempts counts the exit crossing failures of this attempt.
            exitFacts.Attempts = exitCrossFailures;
            verdict = DungeonRules.EvaluateCross(exitFacts);
            switch (verdict.Outcome)
            {
                case DungeonCrossOutcome.Walk:
                    readyWaitSince = -1d;
                    // The walk goes via Leg. The stop distance is 1 m when the goal is the door
                    // itself and 1.1 m for a waypoint.
                    DungeonPoint beyond = Leg(obs, toDoor);
                    SetTarget(TargetKind.Door, 2, beyond);
                    return Walk(obs, beyond, s.Stop == DungeonStop.Completed ? DungeonStatus.Leaving : DungeonStatus.Retreating, DungeonPoint.Flat(beyond, toDoor) < 0.5f ? 1f : 1.1f);
                // As on entry, Cross only requests the crossing; OnCrossResult moves the stage to
                // ExitCrossing.
                case DungeonCrossOutcome.Cross:
                    readyWaitSince = -1d;
                    crossPending = true;
                    crossDirection = DungeonCrossDirection.Exit;
                    return new DungeonCommand { Kind = DungeonCommandKind.Cross, Target = toDoor, Direction = DungeonCrossDirection.Exit, Status = DungeonStatus.Leaving };
                case DungeonCrossOutcome.Wait:
                case DungeonCrossOutcome.Deferred:
                    if (readyWaitSince < 0d) readyWaitSince = s.Elapsed;
                    return Hold(DungeonStatus.WaitingToCross);
                default:
                    ExitFailed("the stock crossing refused: " + verdict.Reason);
                    return Hold(DungeonStatus.Aborted);
            }
        }

        void ExitFailed(string why)
        {
            // Records the first exit note, then ends with ExitBlocked, which overwrites any
            // earlier stop reason.
            if (Terminal) return;
            if (exitNote.Length == 0) exitNote = ExitNote(why);
            End(DungeonStop.ExitBlocked);
        }

        // A far goal is walked to via the next waypoint of a route through the known map.
        DungeonPoint Leg(DungeonObservation obs, DungeonPoint goal)
        {
            // Unknown goals and goals within 4 m are walked to directly. Otherwise Map.TryRoute is
            // asked again when the goal moved by 1 m, the waypoint is within 2 m or absent, or 3 s
            // have passed. A new waypoint more than 3 m from the old one counts as a route leg.
            // Without a usable step, the companion walks to the goal itself.
            if (!goal.Finite || DungeonPoint.Flat(obs.Position, goal) <= 4f)
            {
                routeWaypoint = DungeonPoint.Unknown;
                return goal;
            }
            bool sameGoal = routeTarget.Finite && DungeonPoint.Distance(routeTarget, goal) < 1f;
            bool arrived = routeWaypoint.Finite && DungeonPoint.Flat(obs.Position, routeWaypoint) <= 2f;
            if (!sameGoal || arrived || !routeWaypoint.Finite || s.Elapsed - routeAt >= 3d)
            {
                routeAt = s.Elapsed; routeTarget = goal;
                DungeonPoint step; float stepCost;
                if (Map.TryRoute(obs.Position, goal, 15f, out step, out stepCost)
                    && DungeonPoint.Flat(step, goal) > 0.5f)
                {
                    if (!routeWaypoint.Finite || DungeonPoint.Flat(routeWaypoint, step) > 3f) routeLegs++;
                    routeWaypoint = step;
                }
                else routeWaypoint = DungeonPoint.Unknown;
            }
            return routeWaypoint.Finite ? routeWaypoint : goal;
        }

        /// <summary>
        /// Once outside after a retreat for low health or repeated damage, the companion recovers
        /// for another try if work is left (or it is sweeping), re-entries remain, it has the right
        /// and is alive, and under 80% of MaxSeconds is used. Otherwise it heads home.
        /// </summary>
        void Outside(DungeonObservation obs)
        {
            s.ExitOutside = obs.Position;
            stageSince = s.Elapsed;
            ClearTarget();
            bool hurt = s.Stop == DungeonStop.LowHealth || s.Stop == DungeonStop.RepeatedDamage;
            bool serviceable = Spec.Sweep || !Ledger.Satisfied;
            if (hurt && serviceable && reentries < Spec.MaxReentries && !obs.Dead && !obs.NoRight && s.Elapsed < Spec.MaxSeconds * 0.8)
            {
                s.Stage = DungeonStage.Recover;
                recoverSeconds = 0f;
                return;
            }
            s.Stage = DungeonStage.ReturnHome;
        }

        DungeonCommand StepRecover(DungeonObservation obs, float dt)
        {
            // Being inside again returns to the retreat. Lacking the right, 240 s of recovery, the
            // time budget, or danger with damage all send the companion home.
            if (obs.InInterior) { s.Stage = DungeonStage.Retreat; stageSince = s.Elapsed; return Hold(DungeonStatus.Retreating); }
            if (!obs.Executor) return Hold(DungeonStatus.Holding);
            recoverSeconds += dt;
            if (obs.NoRight || recoverSeconds > 240f || s.Elapsed > Spec.MaxSeconds) { s.Stage = DungeonStage.ReturnHome; stageSince = s.Elapsed; return Hold(DungeonStatus.ReturningHome); }
            if (obs.InCombat) return Hold(DungeonStatus.Recovering);
            if (obs.Danger && obs.DamageSince > 0f) { s.Stage = DungeonStage.ReturnHome; stageSince = s.Elapsed; return Hold(DungeonStatus.ReturningHome); }
            // Waits until health, stamina, weight and free slots meet the entry levels.
            if (obs.Health < Spec.EnterHealth || obs.Stamina < Spec.EnterStamina || obs.Weight > Spec.MaximumWeight || obs.FreeSlots < Spec.MinimumFreeSlots)
                return Hold(DungeonStatus.Recovering);
            // Re-entry is a new attempt: new error budgets, but the same time budget and ledger.
            reentries++;
            // The current counts become the new bases, so entry refusals and cross attempts are
            // counted afresh.
            crossBase = s.CrossAttempts;
            doorBase = s.DoorFailures;
            // The stop reason and the latch are cleared, along with damage, stuck, exit, choke,
            // rest and outside-walk state; the ledger, map, handled set and clocks stay.
            s.Stop = DungeonStop.None; s.RetreatLatched = false;
            s.DamageEvents = 0; damage.Clear(); s.StuckEvents = 0; s.ExitAttempts = 0; s.HoldElapsed = 0;
            exitCrossFailures = 0; exitSearches = 0; exitTried.Clear(); exitSearch = DungeonPoint.Unknown;
            spotWalk = spotRefused = false;
            chokeHolds = 0; chokeActive = false;
            leaveNote = "";
            resting = false; restSeconds = 0f; dangerHold = 0f; readyWaitSince = -1d;
            outsideStuck = 0; blockedSeconds = 0f; bestOutsideDistance = float.MaxValue; bestOutsideTarget = DungeonPoint.Unknown;
            s.Stage = DungeonStage.Approach; stageSince = s.Elapsed;
            ClearTarget();
            return Hold(DungeonStatus.WalkingToDoor);
        }

        DungeonCommand StepExitCrossing(DungeonObservation obs, float dt)
        {
            // Arrival outside hands over to Outside. A refusal, an abandonment or 95 s without
            // arrival while still inside counts an exit attempt and a failure and returns to the
            // retreat, up to four attempts. If the companion is outside anyway, it proceeds as if
            // it had arrived.
            if (obs.Transit == DungeonTransit.Arrived && !obs.InInterior)
            {
                Outside(obs);
                return Hold(s.Stage == DungeonStage.Recover ? DungeonStatus.Recovering : DungeonStatus.ReturningHome);
            }
            if (obs.Transit == DungeonTransit.Refused || obs.Transit == DungeonTransit.Abandoned || s.Elapsed - crossRequestedAt > 95d)
            {
                if (!obs.InInterior) { Outside(obs); return Hold(s.Stage == DungeonStage.Recover ? DungeonStatus.Recovering : DungeonStatus.ReturningHome); }
                s.ExitAttempts++;
                exitCrossFailures++;
                if (s.ExitAttempts >= 4)
                { ExitFailed(obs.Transit == DungeonTransit.None ? "the exit crossing never arrived outside" : "the exit crossing was " + obs.Transit); return Hold(DungeonStatus.Aborted); }
                s.Stage = DungeonStage.Retreat; stageSince = s.Elapsed;
                return Hold(DungeonStatus.Retreating);
            }
            return Hold(DungeonStatus.Leaving);
        }

        DungeonCommand StepHome(DungeonObservation obs, float dt)
        {
            // Being inside again hands control back to the retreat.
            if (obs.InInterior)
            {
                // Still inside: the retreat has to take the companion out first.
                s.Stage = DungeonStage.Retreat; stageSince = s.Elapsed;
                return Hold(DungeonStatus.Retreating);
            }
            if (!obs.Executor) return Hold(DungeonStatus.Holding);
            // Within 7 m of the base, or with no base set, the errand finishes and reports the
            // status Finish chose.
            if (!Spec.Base.Finite || DungeonPoint.Flat(obs.Position, Spec.Base) <= 7f) { Finish(); return Hold(Status); }
            if (s.Elapsed > Spec.MaxSeconds + 600d)
            { End(DungeonStop.TimeBudget); return Hold(DungeonStatus.Aborted); }
            if (obs.InCombat) return Hold(DungeonStatus.ReturningHome);
            // Danger holds the walk home for a while, then it goes on anyway.
            if (obs.Danger)
            {
                dangerHold += dt;
                if (dangerHold < 25f) return Hold(DungeonStatus.ReturningHome);
            }
            else dangerHold = 0f;
            SetTarget(TargetKind.Home, 3L, Spec.Base);
            // A hopeless walk home ends the errand as PathBlocked.
            if (OutsideHopeless(obs, dt)) { End(DungeonStop.PathBlocked); return Hold(DungeonStatus.Aborted); }
            return Walk(obs, Spec.Base, DungeonStatus.ReturningHome, 2.5f);
        }

        /// <summary>
        /// Tracking record for one find: the latest sensed data, its key, the serial of the scan
        /// that last showed it, the attempts used, and the mining or sweep swings.
        /// </summary>
        private sealed class KnownLoot
        {
            public SensedLoot Loot;
            public long Key;
            public int LastScan;
            public int Attempts;
            public int Swings;
        }

        /// <summary>
        /// What the current target is. SetTarget, FailTarget and CheckStuck act on it, and None
        /// means no target.
        /// </summary>
        private enum TargetKind : byte
        {
            None,
            Frontier,
            Loot,
            Entry,
            Door,
            Home,
            Entrance,
            Vantage,
            Choke,
            ExitSearch
        }
    }
}
