/*
 * Runs a companion's foraging task on the owning client. Each evaluation checks saved state, then
 * scans for eligible loose drops and wild pickables. It ranks them by line of sight, path, swim
 * cost and yield priority, walks over, and then either picks up the drop natively or invokes the
 * pickable's pick RPC. The task token, scope, anchor and confirmed count live in the companion ZDO
 * and are read back after writes. After each confirmed pickup a verified receipt is staged, and
 * its delivery must succeed before further work. Idle fixed-area tasks revisit known sources, wait
 * for respawns or walk a search grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Saved foraging ledger. Every item delivered to the native inventory
    // increments and stores progress; reaching the quota closes the task.
    public sealed class CompanionForaging : MonoBehaviour
    {
        /// <summary>
        /// ZDO key for the serialized work receipt. Its mere presence makes HasSavedReceipt, and so
        /// InventoryHoldRequired, true, whatever the packet contains.
        /// </summary>
        public const string ReceiptZdoKey = "lc_forage_receipt_v1";

        /// <summary>
        /// Default task limit when no gather target filter gives one. Saved collected counts are
        /// also checked against this bound, whatever the filter limit is.
        /// </summary>
        private const int Quota = 20;
        /// <summary>
        /// Overwritten on every EvaluateCore from the filter radius, or reset to 32 when there is
        /// no filter. The scan passes, InArea, the search grid and SearchSurface all read it.
        /// </summary>
        private float scopeRadius = 32f;
        private CompanionHumanoid body;
        private ZNetView view;
        /// <summary>
        /// Shared buffer for OverlapSphereNonAlloc. Each slot is nulled after reading. A pass that
        /// returns exactly 512 hits sets scanSaturated, because more colliders may have been cut
        /// off.
        /// </summary>
        private readonly Collider[] nearby = new Collider[512];
        /// <summary>
        /// Together with scannedColliders, this keeps the overlapping scan rings from handling the
        /// same target twice within one Scan. Both sets are cleared when a scan starts.
        /// </summary>
        private readonly HashSet<int> scanned = new HashSet<int>();
        private readonly HashSet<int> scannedColliders = new HashSet<int>();
        /// <summary>
        /// Instance ID mapped to the unscaledTime until which that target is skipped. Entries are
        /// written only by BlockTarget.
        /// </summary>
        private readonly Dictionary<int, float> blocked = new Dictionary<int, float>();
        /// <summary>
        /// Holds up to 24 targets that failed line of sight but lie close enough to path-check.
        /// ResolveHiddenCandidates resolves them after all scan passes.
        /// </summary>
        private readonly List<HiddenCandidate> hiddenCandidates = new List<HiddenCandidate>(24);
        private struct HiddenCandidate { internal float Score; internal ItemDrop Item; internal Pickable Source; }
        private readonly List<Vector3> reachPath = new List<Vector3>(64);
        private readonly ForagingReachabilityTracker reachability = new ForagingReachabilityTracker();
        /// <summary>
        /// Current target. The selection code in ScanPass, ResolveHiddenCandidates and
        /// TakeSwimOption sets at most one of plant and drop.
        /// </summary>
        private Pickable plant;
        private ItemDrop drop;
        /// <summary>
        /// In-memory copy of the adopted task token. When it differs from
        /// lc_forage_requested_command, EvaluateCore adopts the requested task.
        /// </summary>
        private long command;
        private Vector3 anchor;
        /// <summary>
        /// Confirmed units toward the limit; it mirrors lc_forage_collected.
        /// </summary>
        private int collected;
        /// <summary>
        /// Units received beyond the limit in this session. It is reset when a new token is adopted
        /// and is never written to the ZDO.
        /// </summary>
        private int surplus;
        private int targetLimit = Quota;
        /// <summary>
        /// Time before which no new scan runs. Actions push it forward so native results can
        /// settle.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Stall detection: stalled accumulates time without approaching bestDistance, and Scan
        /// resets both values.
        /// </summary>
        private float stalled;
        private float bestDistance;
        private bool scanSaturated;
        private ForageScanFacts scanFacts;
        private ForagingReceiptDelivery receiptDelivery = new ForagingReceiptDelivery();
        /// <summary>
        /// receiptLoaded, wasReceiptOwner and savedReceipt track the receipt bytes seen under the
        /// current ownership. savedReceipt is compared before every write so that a foreign change
        /// is detected.
        /// </summary>
        private bool receiptLoaded;
        private bool wasReceiptOwner;
        private byte[] savedReceipt;
        /// <summary>
        /// Countdown in Update, so receipt delivery is retried at most once per second.
        /// </summary>
        private float receiptRetry;
        /// <summary>
        /// following, followingCommander and followingDeviation are set fresh by Evaluate or
        /// EvaluateFollowing at the start of every evaluation.
        /// </summary>
        private bool following;
        private Player followingCommander;
        private float followingDeviation;
        /// <summary>
        /// Task token for which the full-pack message was already sent, so the commander hears it
        /// once per task.
        /// </summary>
        private long packFullToldTask = -1L;
        private readonly MinedSpotBook minedSpots = new MinedSpotBook();
        /// <summary>
        /// Set for 0.8 s after a pick RPC, which keeps FollowingWorkActive true while the native
        /// pick resolves.
        /// </summary>
        private float harvestWaitUntil;
        private const int SwimOptionCount = 8;
        /// <summary>
        /// Sorted by ascending score and capped at SwimOptionCount. It has one spare slot because
        /// NoteSwimOption inserts first and trims afterwards.
        /// </summary>
        private readonly List<SwimOption> swimOptions = new List<SwimOption>(SwimOptionCount + 1);
        private struct SwimOption { internal float Score; internal ItemDrop Item; internal Pickable Source; }
        /// <summary>
        /// Shared board for yield-priority state, the gather summary and respawn notes. It is
        /// exposed internally so other components can read it.
        /// </summary>
        internal readonly YieldPriorityBoard YieldBoard = new YieldPriorityBoard();
        /// <summary>
        /// Visible loose pickables and drops from the latest scan, up to 16 each. They are the
        /// bidders for the yield-priority decision.
        /// </summary>
        private readonly List<Pickable> yieldLoose = new List<Pickable>(16);
        private readonly List<ItemDrop> yieldDrops = new List<ItemDrop>(16);
        /// <summary>
        /// Revisit state is tied to revisitTask and resets when the task token changes. revisitedAt
        /// holds the time each source id was last reached or timed out.
        /// </summary>
        private int revisitCount;
        private long revisitTask;
        private int revisitId = -1;
        private Vector3 revisitPosition;
        private float revisitUntil;
        private readonly Dictionary<int, float> revisitedAt = new Dictionary<int, float>();
        private const float RevisitCooldownSeconds = 180f;
        private const float RevisitTimeoutSeconds = 75f;
        private const int RevisitMaximum = 8;
        /// <summary>
        /// Search-grid state for searchCommand. It is rebuilt when the command changes, and
        /// searchFinished feeds ReadRoleOutcome.
        /// </summary>
        private long searchCommand;
        private int searchCursor;
        private readonly List<Vector3> searchPoints = new List<Vector3>(24);
        private readonly List<Vector3> searchPath = new List<Vector3>(64);
        private int searchPlanned;
        private int searchVisited;
        private int searchSkipped;
        private bool searchMoving;
        private bool searchFinished;
        private float searchProbeAfter;
        private float searchProbeBegan;
        private float searchMoveBegan;
        private Vector3 searchGoal;
        /// <summary>
        /// harvestReceiveBlockReason and harvestReceiveBlockTask hold the first reason a ready
        /// harvest drop could not be received. harvestReadyDrops holds receivable drops, with
        /// harvestReadySeen as the time the last one was recorded.
        /// </summary>
        private string harvestReceiveBlockReason = "";
        private readonly List<ItemDrop> harvestReadyDrops = new List<ItemDrop>(32);
        private float harvestReadySeen = -100f;
        private long harvestReceiveBlockTask;
        /// <summary>
        /// Start of the current pickup hold, keyed by task and confirmed count. -1 means no hold is
        /// running.
        /// </summary>
        private float harvestHoldSince = -1f;
        private int harvestHoldCollected = -1;
        private long harvestHoldTask;
        internal const float HarvestHoldMaximumSeconds = 45f;
        internal const float HarvestReadyFreshSeconds = 4f;
        /// <summary>
        /// True when this evaluation claimed ownership, picked something up or sent a pick RPC.
        /// </summary>
        internal bool PerformedActionThisEvaluation { get; private set; }

        // True while escort gathering holds a target, a pick wait or an inventory hold.
        internal bool FollowingWorkActive
        {
            // All four conditions apply only while the last evaluation was an escort one. A
            // pending or failed receipt keeps this true even with no target.
            get
            {
                return following && (plant != null || drop != null ||
                    Time.unscaledTime < harvestWaitUntil ||
                    InventoryHoldRequired);
            }
        }
        internal int Collected => collected;
        internal int Surplus => surplus;
        internal long TaskToken
        {
            // Reads the saved token rather than the in-memory command. It returns 0 when the view
            // is missing or invalid.
            get { return view != null && view.IsValid() ? view.GetZDO().GetLong("lc_forage_command", 0L) : 0L; }
        }

        public bool PersistenceError => receiptDelivery.Failed;
        public string LastError => receiptDelivery.LastError;
        /// <summary>
        /// Reading this property runs EnsureReceiptLoaded. On a fresh ownership gain that can reset
        /// the command and target state.
        /// </summary>
        public bool ReadyForControl => EnsureReceiptLoaded();
        /// <summary>
        /// Holds the inventory while delivery has failed, a receipt is staged, or receipt bytes are
        /// saved in the ZDO. RequiresRetainedDeath uses the same rule.
        /// </summary>
        public bool InventoryHoldRequired => PersistenceError || receiptDelivery.Pending != null || HasSavedReceipt();
        public bool RequiresRetainedDeath => InventoryHoldRequired;

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Falls back to GetComponent, so the check works even when called before Awake has cached
        /// view.
        /// </summary>
        private bool HasSavedReceipt()
        {
            ZNetView current = view != null ? view : GetComponent<ZNetView>();
            return current != null && current.IsValid() && current.GetZDO().GetByteArray(ReceiptZdoKey, null) != null;
        }

        /// <summary>
        /// Loads the receipt once per ownership and then checks on each call that the saved bytes
        /// have not changed. It returns false until the world UID and companion id exist, because
        /// both are passed to Load.
        /// </summary>
        private bool EnsureReceiptLoaded()
        {
            // PersistenceError is checked first, so a latched failure survives an ownership change
            // and is not cleared by the reset below.
            if (PersistenceError || view == null || body == null || !view.IsValid() || ZNet.instance == null) { return false; }
            if (!view.IsOwner()) { wasReceiptOwner = false; return false; }
            // On gaining ownership, any delivery loaded under an earlier ownership is discarded.
            // The command and targets are also cleared, so EvaluateCore re-adopts the task from
            // the ZDO.
            if (!wasReceiptOwner)
            {
                if (receiptLoaded) { receiptDelivery = new ForagingReceiptDelivery(); receiptLoaded = false; }
                wasReceiptOwner = true;
                command = 0; plant = null; drop = null; blocked.Clear();
                ResetHarvestReceiveObservation();
            }
            ZDO zdo = view.GetZDO();
            long worldUid = ZNet.instance.GetWorldUID();
            string companionId = zdo.GetString("lc_id", "");
            if (worldUid == 0 || string.IsNullOrEmpty(companionId)) { return false; }
            byte[] first = zdo.GetByteArray(ReceiptZdoKey, null);
            if (receiptLoaded)
            {
                // After the first load, the ZDO bytes must still equal the private copy. Any
                // difference latches a failure and leaves the foreign bytes in place.
                if (!ForagingWorkReceipt.Same(first, savedReceipt))
                {
                    receiptDelivery.Fail("Saved foraging receipt changed unexpectedly; original packet retained");
                    return false;
                }
                return receiptDelivery.Load(first, worldUid, companionId);
            }
            if (!receiptDelivery.Load(first, worldUid, companionId)) { return false; }
            savedReceipt = first == null ? null : (byte[])first.Clone();
            receiptLoaded = true;
            // If a task token is saved, its schema must be 1, collected must lie within 0..Quota,
            // the scope must be valid and the anchor must be present and finite. Otherwise a
            // failure is latched without touching the saved data.
            if (zdo.GetLong("lc_forage_command", 0L) > 0L &&
                (zdo.GetInt("lc_forage_schema", 0) != 1 ||
                 zdo.GetInt("lc_forage_collected", -1) < 0 ||
                 zdo.GetInt("lc_forage_collected", -1) > Quota ||
                 !ForagingFollowScope.ValidScope(zdo.GetInt("lc_forage_scope", 0)) ||
                 !zdo.GetVec3("lc_forage_anchor", out Vector3 loadedAnchor) || !Finite(loadedAnchor)))
            {
                receiptDelivery.Fail("Saved foraging task is invalid; original progress retained");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compare, write, read back. The ZDO must still hold the bytes last seen, the write is
        /// skipped when the packet is already stored, and the stored bytes must then equal the
        /// packet. Only then is savedReceipt updated to a clone.
        /// </summary>
        private bool PersistReceipt(byte[] packet)
        {
            if (!view.IsValid() || !view.IsOwner() || !ForagingWorkReceipt.Same(
                    view.GetZDO().GetByteArray(ReceiptZdoKey, null), savedReceipt))
            {
                receiptDelivery.Fail("Foraging receipt ownership or saved bytes changed; original packet retained");
                return false;
            }
            if (!ForagingWorkReceipt.Same(savedReceipt, packet)) { view.GetZDO().Set(ReceiptZdoKey, packet); }
            if (!view.IsOwner() || !ForagingWorkReceipt.Same(view.GetZDO().GetByteArray(ReceiptZdoKey, null), packet))
            {
                receiptDelivery.Fail("Foraging receipt readback failed; original packet retained");
                return false;
            }
            savedReceipt = (byte[])packet.Clone();
            return true;
        }

        /// <summary>
        /// Removes the receipt only if the ZDO still holds the bytes last seen. A mismatch
        /// beforehand latches a failure. If the key is still present after removal, the method
        /// returns false without latching, so a later attempt can retry.
        /// </summary>
        private bool ClearReceipt()
        {
            if (!view.IsValid() || !view.IsOwner() || !ForagingWorkReceipt.Same(
                    view.GetZDO().GetByteArray(ReceiptZdoKey, null), savedReceipt))
            {
                receiptDelivery.Fail("Foraging receipt changed before acknowledgment; original packet retained");
                return false;
            }
            // The byte array is removed by the stable hash of the key, which is the form
            // RemoveByteArray takes.
            view.GetZDO().RemoveByteArray(ReceiptZdoKey.GetStableHashCode());
            if (!view.IsOwner() || view.GetZDO().GetByteArray(ReceiptZdoKey, null) != null) { return false; }
            savedReceipt = null;
            return true;
        }

        /// <summary>
        /// Hands the delivery object three steps: persist the packet, record it as a verified
        /// WorkCompleted memory event through CompanionDialogue keyed by its OperationId, and clear
        /// the saved bytes. The journal step fails when CompanionDialogue is absent.
        /// </summary>
        private bool DeliverReceipt()
        {
            if (!EnsureReceiptLoaded()) { return false; }
            return receiptDelivery.TryDeliver(PersistReceipt, receipt =>
            {
                CompanionDialogue dialogue = GetComponent<CompanionDialogue>();
                return dialogue != null && dialogue.EnsureVerifiedGameEvent(receipt.OperationId,
                    MemoryGameEvent.WorkCompleted, receipt.Author, receipt.Description);
            }, ClearReceipt);
        }

        // Work already taken into the inventory is delivered at death, since
        // no further Update tick will retry it.
        internal bool DeliverReceiptAtDeath()
        {
            // Runs only on the owner of a dead companion that still has a hold and no latched
            // error. Any exception becomes false, because the caller cannot retry later.
            if (view == null || body == null || !view.IsValid() || !view.IsOwner() ||
                !body.IsDead() || !InventoryHoldRequired || PersistenceError) { return false; }
            try { return DeliverReceipt(); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Retries receipt delivery while the companion is idle or between evaluations.
        /// </summary>
        private void Update()
        {
            if (view == null || body == null || !view.IsValid()) { return; }
            if (!view.IsOwner()) { wasReceiptOwner = false; return; }
            // Work proceeds only with zero peer connections and a companion whose state is loaded,
            // saved and alive.
            if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 ||
                !body.StateReady || body.PersistenceError || body.Survival.Failed || body.IsDead()) { return; }
            receiptRetry -= Time.deltaTime;
            if (receiptRetry > 0f) { return; }
            receiptRetry = 1f;
            // The status is replaced only when delivery fails while a hold is still required. It
            // shows the latched error text when there is one.
            if (!DeliverReceipt() && InventoryHoldRequired)
            {
                body.Status = PersistenceError
                    ? PluginText.F("forage.the_gathering_record_is_damaged_the_original", LastError)
                    : PluginText.T("forage.the_items_are_actually_picked_up_and_saved");
            }
        }

        /// <summary>
        /// Entry point for area foraging. Clearing following makes the scope checks use the saved
        /// anchor. A true result means the caller should move toward destination; false means stay,
        /// with status as the reason.
        /// </summary>
        internal bool Evaluate(float dt, out Vector3 destination, out string status)
        {
            PerformedActionThisEvaluation = false;
            following = false;
            followingCommander = null;
            if (body.Mode != CompanionMode.Forage)
            {
                destination = transform.position;
                status = PluginText.T("forage.no_active_gathering_mode_in_the_set_area");
                return false;
            }
            return EvaluateCore(dt, out destination, out status);
        }

        /// <summary>
        /// Entry point for foraging while escorting. Before any work, the companion's own distance
        /// to the commander is checked against the deviation with a target distance of 0.
        /// </summary>
        internal bool EvaluateFollowing(float dt, Player commander, float maximumDeviation,
            out Vector3 destination, out string status)
        {
            PerformedActionThisEvaluation = false;
            following = true;
            followingCommander = commander;
            followingDeviation = maximumDeviation;
            destination = transform.position;
            status = PluginText.T("forage.gathering_while_escorting_is_unavailable_right");
            if (!FollowingAuthority() || !ForagingFollowScope.Allows(
                    Vector3.Distance(transform.position, commander.transform.position), 0f, maximumDeviation))
            { return false; }
            return EvaluateCore(dt, out destination, out status);
        }

        /// <summary>
        /// Switches a follow-mode companion to escort foraging. Only the local player who commands
        /// it may do this, with a nonce equal to the last saved command and the follow-forage flag
        /// set. It refuses while any receipt hold is active.
        /// </summary>
        internal bool BeginFollowTask(Player player, long acceptedNonce, bool resumeExisting,
            out string reason, bool convertFixedArea = false)
        {
            reason = PluginText.T("forage.gathering_while_escorting_was_not_started_it");
            if (player == null || !body.CanInteractLocally() || player != Player.m_localPlayer ||
                player.IsDead() || player.GetPlayerID() != body.Commander ||
                body.Mode != CompanionMode.Follow || !EnsureReceiptLoaded() || InventoryHoldRequired) { return false; }
            ZDO zdo = view.GetZDO();
            if (acceptedNonce <= 0L || acceptedNonce != zdo.GetLong("lc_last_command", 0L) ||
                zdo.GetInt("lc_follow_activity_schema", 0) != 1 ||
                !zdo.GetBool("lc_follow_forage", false)) { return false; }
            // Picks the token. A requested token that differs from the accepted one replaces the
            // task, and accepted is passed as 0 so nothing is resumed. Otherwise the accepted
            // token is used, or the nonce when nothing is accepted. For example, accepted 5 and
            // requested 7 gives 7, while 5 and 5 gives 5.
            long accepted = zdo.GetLong("lc_forage_command", 0L);
            long requested = zdo.GetLong("lc_forage_requested_command", 0L);
            bool replacesRequestedKind = requested > 0L && requested != accepted;
            long requestedToken = replacesRequestedKind ? requested
                : (accepted > 0L ? accepted : acceptedNonce);
            if (!body.TryReadGatherTarget(requestedToken, out TargetGatherFilter readRequested, out reason)) { return false; }
            byte[] acceptedTarget = zdo.GetByteArray("lc_gather_target_v1", null);
            long owner = zdo.GetOwner();
            bool hadAnchor = zdo.GetVec3("lc_forage_anchor", out Vector3 existingAnchor);
            if (!ForagingFollowTaskAdmission.TryResolve(zdo.GetInt("lc_forage_schema", 0),
                    replacesRequestedKind ? 0L : accepted, zdo.GetInt("lc_forage_scope", 0),
                    zdo.GetInt("lc_forage_collected", -1), hadAnchor,
                    existingAnchor.x, existingAnchor.y, existingAnchor.z, requestedToken, resumeExisting,
                    out long token, out int earned, out bool convert, out reason, convertFixedArea)) { return false; }
            // Saved progress above the target's limit is refused rather than clipped, so no earned
            // units are lost by the switch.
            int existingTargetLimit = readRequested != null ? readRequested.Limit : Quota;
            if (earned > existingTargetLimit)
            {
                reason = PluginText.T("forage.the_saved_gathering_exceeds_the_limit_the_area");
                return false;
            }
            // Conversion re-anchors the task at the companion's current position. A resumed task
            // keeps its saved anchor.
            if (convert) { existingAnchor = transform.position; }
            if (!Finite(existingAnchor)) { return false; }
            // Writes scope 1 and the same token under both command keys. EvaluateCore's escort
            // check requires exactly this pairing.
            zdo.Set("lc_forage_schema", 1);
            zdo.Set("lc_forage_scope", 1);
            zdo.Set("lc_forage_anchor", existingAnchor);
            zdo.Set("lc_forage_collected", earned);
            zdo.Set("lc_forage_command", token);
            zdo.Set("lc_forage_requested_command", token);
            command = token;
            anchor = existingAnchor;
            collected = earned;
            plant = null;
            drop = null;
            blocked.Clear();
            nextScan = 0f;
            // After the save, everything written is read back. Ownership, the nonce and the saved
            // gather target bytes must be unchanged. A mismatch latches a receipt failure, which
            // raises the inventory hold, even though the fields above have already been set in
            // memory.
            body.SaveState();
            if (!view.IsValid() || !view.IsOwner() || !ReferenceEquals(view.GetZDO(), zdo) ||
                zdo.GetOwner() != owner || zdo.GetLong("lc_last_command", 0L) != acceptedNonce ||
                body.PersistenceError || body.Survival.Failed ||
                zdo.GetInt("lc_forage_schema", 0) != 1 ||
                zdo.GetInt("lc_forage_scope", 0) != 1 ||
                zdo.GetLong("lc_forage_command", 0L) != token ||
                zdo.GetLong("lc_forage_requested_command", 0L) != token ||
                zdo.GetInt("lc_forage_collected", -1) != earned ||
                !zdo.GetVec3("lc_forage_anchor", out Vector3 savedScopeAnchor) || savedScopeAnchor != existingAnchor ||
                !ForagingWorkReceipt.Same(acceptedTarget, zdo.GetByteArray("lc_gather_target_v1", null)))
            {
                receiptDelivery.Fail("Foraging scope conversion save/readback was not acknowledged; original quota retained");
                reason = PluginText.T("forage.the_gathering_switch_was_not_confirmed_by_a_save");
                return false;
            }
            reason = PluginText.F("forage.the_quota_was_not_renewed", convert
                    ? PluginText.T("forage.gathering_near_you_is_allowed")
                    : PluginText.T("forage.the_earlier_task_will_continue_near_you"),
                readRequested == null ? "" : PluginText.F("forage.only", readRequested.Prefab),
                earned, existingTargetLimit);
            return true;
        }

        /// <summary>
        /// Starts a fresh escort round from zero at the companion's position under the accepted
        /// nonce. It refuses when the current task has a targeted filter, so targeted tasks are
        /// never silently turned into open ones.
        /// </summary>
        internal bool RenewFollowTask(Player player, long acceptedNonce, out string reason)
        {
            reason = PluginText.T("forage.a_new_gathering_round_was_not_started_the");
            if (player == null || !body.CanInteractLocally() || player != Player.m_localPlayer ||
                player.IsDead() || player.GetPlayerID() != body.Commander ||
                body.Mode != CompanionMode.Follow || !EnsureReceiptLoaded() || InventoryHoldRequired) { return false; }
            ZDO zdo = view.GetZDO();
            bool hadAnchor = zdo.GetVec3("lc_forage_anchor", out Vector3 existingAnchor);
            if (!body.TryReadGatherTarget(zdo.GetLong("lc_forage_command", 0L),
                    out TargetGatherFilter renewTarget, out reason))
            {
                return false;
            }
            if (renewTarget != null)
            {
                reason = PluginText.T("forage.for_a_new_targeted_gathering_choose_a_resource");
                return false;
            }
            if (acceptedNonce != zdo.GetLong("lc_last_command", 0L) ||
                zdo.GetInt("lc_follow_activity_schema", 0) != 1 ||
                !zdo.GetBool("lc_follow_forage", false) ||
                !ForagingFollowTaskAdmission.CanRenew(zdo.GetInt("lc_forage_schema", 0),
                    zdo.GetLong("lc_forage_command", 0L), zdo.GetInt("lc_forage_scope", 0),
                    zdo.GetInt("lc_forage_collected", -1), hadAnchor,
                    existingAnchor.x, existingAnchor.y, existingAnchor.z, acceptedNonce) ||
                !Finite(transform.position)) { return false; }
            zdo.Set("lc_forage_schema", 1);
            zdo.Set("lc_forage_scope", 1);
            zdo.Set("lc_forage_anchor", transform.position);
            zdo.Set("lc_forage_collected", 0);
            zdo.Set("lc_forage_command", acceptedNonce);
            zdo.Set("lc_forage_requested_command", acceptedNonce);
            command = acceptedNonce;
            anchor = transform.position;
            collected = 0;
            plant = null;
            drop = null;
            blocked.Clear();
            nextScan = 0f;
            reason = PluginText.T("forage.a_new_gathering_round_of_up_to_20_units_near_you");
            return true;
        }

        /// <summary>
        /// Read-only report taken from the ZDO. It returns false with no task, with invalid saved
        /// data, or when a targeted request has not been adopted yet. Otherwise remaining is the
        /// limit minus saved progress: a limit of 20 with 14 saved leaves 6.
        /// </summary>
        public bool TryGetProgress(out int confirmed, out int remaining, out bool followsCommander, out string detail)
        {
            confirmed = 0; remaining = Quota; followsCommander = false;
            detail = PluginText.T("forage.there_is_no_saved_gathering_task_yet");
            if (view == null || !view.IsValid()) { detail = PluginText.T("forage.the_gathering_state_is_unavailable_right_now"); return false; }
            ZDO zdo = view.GetZDO();
            long token = zdo.GetLong("lc_forage_command", 0L);
            int saved = zdo.GetInt("lc_forage_collected", -1);
            int scope = zdo.GetInt("lc_forage_scope", 0);
            if (token == 0L) { return false; }
            if (token < 0L || zdo.GetInt("lc_forage_schema", 0) != 1 ||
                !ForagingFollowScope.ValidScope(scope) || saved < 0 || saved > Quota ||
                !zdo.GetVec3("lc_forage_anchor", out Vector3 savedAnchor) || !Finite(savedAnchor))
            {
                detail = PluginText.T("forage.the_saved_gathering_data_needs_reconciling");
                return false;
            }
            // When a target filter is saved but the requested token differs from the adopted one,
            // progress belongs to a task that has not started physically.
            if (zdo.GetByteArray("lc_gather_target_v1", null) != null &&
                token != zdo.GetLong("lc_forage_requested_command", 0L))
            {
                detail = PluginText.T("forage.the_new_targeted_task_has_not_started_physical");
                return false;
            }
            if (!body.TryReadGatherTarget(token, out TargetGatherFilter target, out detail))
            {
                return false;
            }
            int fixedTargetLimit = target != null ? target.Limit : Quota;
            if (saved > fixedTargetLimit)
            {
                detail = PluginText.T("forage.progress_exceeds_the_saved_limit_reconciliation");
                return false;
            }
            confirmed = saved; remaining = fixedTargetLimit - saved; followsCommander = scope == 1;
            detail = PluginText.F("forage.actually_picked_up_left",
                followsCommander ? PluginText.T("forage.gathering_while_escorting") : PluginText.T("forage.gathering_in_the_set_area"),
                target == null ? "" : PluginText.F("forage.only", target.Prefab), saved, fixedTargetLimit, remaining);
            // Surplus comes from memory, so after a reload a finished task reports no bag surplus.
            if (saved == fixedTargetLimit)
            {
                string beyondTask = surplus > 0
                    ? PluginText.F("forage.beyond_the_task_are_left_in_the_bag", surplus)
                    : "";
                detail += PluginText.F("forage.turning_it_on_again_does_not_renew_the_quota", beyondTask);
            }
            if (InventoryHoldRequired)
            {
                detail += PersistenceError ? PluginText.F("forage.actions_are_closed", LastError) : PluginText.T(
                    "forage.the_result_journal_needs_confirmation_new");
            }
            return true;
        }

        /// <summary>
        /// Every escort action needs this to hold at the moment of the check. Losing it, for
        /// example because the commander died or the mode changed, ends escort work immediately.
        /// </summary>
        private bool FollowingAuthority()
        {
            return followingCommander != null && followingCommander == Player.m_localPlayer &&
                !followingCommander.IsDead() && body.Commander == followingCommander.GetPlayerID() &&
                body.Mode == CompanionMode.Follow && view != null && view.IsValid() &&
                view.GetZDO().GetInt("lc_follow_activity_schema", 0) == 1 &&
                view.GetZDO().GetBool("lc_follow_forage", false);
        }

        /// <summary>
        /// In escort mode, the companion's and the target's distances to the commander must satisfy
        /// the deviation. In area mode, the target must be within the anchor radius or near a mined
        /// spot. Both modes also require the AI weather check, which fails when CompanionAI is
        /// missing.
        /// </summary>
        private bool ScopeAllows(Component target)
        {
            bool allowedArea = following
                ? FollowingAuthority() && ForagingFollowScope.Allows(
                    Vector3.Distance(transform.position, followingCommander.transform.position),
                    Vector3.Distance(target.transform.position, followingCommander.transform.position),
                    followingDeviation)
                : InArea(target) || RolledFromMinedStone(target);
            return allowedArea && GetComponent<CompanionAI>()?.AllowsNearbyForageWeather(target.transform.position) == true;
        }

        /// <summary>
        /// Distance that ForagingRules.CanReceive measures against the scope. It is taken from the
        /// commander while escorting and from the anchor otherwise.
        /// </summary>
        private float ScopeDistance(Component target)
        {
            return following
                ? Vector3.Distance(target.transform.position, followingCommander.transform.position)
                : Vector3.Distance(anchor, target.transform.position);
        }

        /// <summary>
        /// One step of the task. It gates on ownership, receipt delivery and saved task state, then
        /// selects a target or an idle activity, walks to it, and performs at most one native
        /// action. Every action path returns false, so the companion stops while the result
        /// settles.
        /// </summary>
        private bool EvaluateCore(float dt, out Vector3 destination, out string status)
        {
            destination = transform.position;
            status = PluginText.T("forage.gathering_wild_resources");
            if (!view.IsValid() || !view.IsOwner() || !body.StateReady || body.PersistenceError ||
                body.Survival.Failed || body.IsDead() || Player.m_localPlayer == null ||
                ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0)
            {
                status = PluginText.T("forage.gathering_suspended_ownership_saving_or");
                return false;
            }
            // A staged or saved receipt must be delivered before any new work, so each pickup is
            // journaled before the next one.
            if (!DeliverReceipt())
            {
                status = PersistenceError ? PluginText.F("forage.gathering_closed", LastError)
                                          : PluginText.T("forage.waiting_for_the_memory_to_confirm_the_actual");
                return false;
            }
            if (body.InventoryMutationLocked)
            {
                status = PluginText.T("forage.gathering_closed_until_the_unfinished_item");
                return false;
            }
            ZDO zdo = view.GetZDO();
            // Scope values are 1 for escort and 0 for a fixed area, matching what BeginFollowTask,
            // RenewFollowTask and the adoption branch below write.
            int followScope = following ? 1 : 0;
            long requested = zdo.GetLong("lc_forage_requested_command", 0L);
            if (requested <= 0L)
            {
                status = PluginText.T("forage.no_confirmed_gathering_task");
                return false;
            }
            if (!body.TryReadGatherTarget(requested, out TargetGatherFilter filter, out string invalidTarget))
            {
                status = invalidTarget;
                return false;
            }
            if (!body.TryReadHarvestPlan(requested, out ForageHarvestPlan harvestPlan, out status)) { return false; }
            // Limit and radius come from the target filter when one exists. A radius rejected by
            // ValidSearchRadius holds the task.
            targetLimit = filter != null ? filter.Limit : Quota;
            scopeRadius = filter != null ? filter.Radius : 32f;
            if (!ForagingRules.ValidSearchRadius(scopeRadius))
            {
                status = PluginText.T("forage.the_task_radius_is_invalid_gathering_held");
                return false;
            }
            // An escort task must already be adopted with scope 1. An area task is refused only
            // when its token is adopted but saved with escort scope. A new area token passes on to
            // the adoption branch below.
            if ((following && (zdo.GetLong("lc_forage_command", 0L) != requested ||
                               zdo.GetInt("lc_forage_scope", 0) != followScope)) ||
                (!following && zdo.GetLong("lc_forage_command", 0L) == requested &&
                               zdo.GetInt("lc_forage_scope", 0) != followScope))
            {
                status = PluginText.T("forage.the_saved_task_has_a_different_area_a_new_quota");
                return false;
            }
            // A new requested token is adopted. Saved progress is resumed if that token is already
            // stored, and otherwise an area task starts at lc_anchor, or at the current position,
            // with collected 0.
            if (command != requested)
            {
                ResetHarvestReceiveObservation();
                command = requested;
                surplus = 0;
                if (zdo.GetLong("lc_forage_command", 0L) == command)
                {
                    collected = zdo.GetInt("lc_forage_collected", -1);
                    // A resumed task with a bad schema, scope, count or anchor is refused. Command
                    // goes back to 0, so the next call tries again without overwriting anything.
                    if (zdo.GetInt("lc_forage_schema", 0) != 1 || zdo.GetInt("lc_forage_scope", 0) != followScope ||
                        collected < 0 || collected > Quota ||
                        !zdo.GetVec3("lc_forage_anchor", out anchor) || !Finite(anchor))
                    {
                        status = PluginText.T("forage.the_saved_task_is_damaged_the_original_data_is");
                        command = 0; return false;
                    }
                }
                else
                {
                    if (following)
                    {
                        status = PluginText.T("forage.no_explicitly_started_saved_gathering_while");
                        command = 0; return false;
                    }
                    anchor = zdo.GetVec3("lc_anchor", transform.position);
                    collected = 0;
                    if (!Finite(anchor))
                    {
                        status = PluginText.T("forage.invalid_gathering_area_the_task_was_not_started");
                        command = 0; return false;
                    }
                    zdo.Set("lc_forage_schema", 1);
                    zdo.Set("lc_forage_scope", followScope);
                    zdo.Set("lc_forage_anchor", anchor);
                }
                plant = null;
                drop = null;
                blocked.Clear();
                nextScan = 0f;
                zdo.Set("lc_forage_command", command);
                zdo.Set("lc_forage_collected", collected);
            }
            // Feeds any rise in collected since the last call into the gather summary as a pickup.
            ObserveGatherSummary(filter?.Prefab ?? "");
            // A count above the limit can only come from inconsistent saved data, so the task
            // holds instead of finishing.
            if (collected > targetLimit)
            {
                status = PluginText.T("forage.progress_is_above_the_saved_limit_reconciliation");
                return false;
            }
            // A finished task reports its result and the summary on every call, and does no more
            // work.
            if (collected >= targetLimit)
            {
                string beyondTask = surplus > 0
                    ? PluginText.F("forage.beyond_the_task_a_whole_stack_left_in_the_bag", surplus)
                    : "";
                status = PluginText.F("forage.gathering_finished_actually_picked_up",
                    collected, targetLimit, beyondTask, GatherSummaryTail());
                CompanionStatusReporter.Note(this, ActivityHintKind.Finished, status);
                return false;
            }
            // A targeted area task can be held by GatherLimitRuntime even though its own quota is
            // unfinished.
            if (!following && filter != null &&
                GatherLimitRuntime.HoldsAtLimit(body, requested, filter.Prefab, out string limitStatus))
            {
                status = limitStatus; return false;
            }
            // Weather is checked before choosing a new target.
            CompanionAI weatherAi = GetComponent<CompanionAI>();
            if (weatherAi != null)
            {
                ForageWeatherDecision weatherDecision = weatherAi.EvaluateForageWeather(transform.position, false);
                if (!weatherDecision.Allowed)
                {
                    plant = null;
                    drop = null;
                    status = ForagingWeatherPolicy.PauseStatus(weatherDecision, collected, targetLimit);
                    return false;
                }
            }
            // A settling felled tree holds area foraging.
            if (!following &&
                (GetComponent<CompanionHarvesting>()?.TreeSettleHolds(out string treeSettleStatus) ?? false))
            {
                status = treeSettleStatus; return false;
            }
            // Targets are re-checked for eligibility every call, because scope, weather, stack and
            // pickable state can change between scans.
            if (plant != null && !Eligible(plant)) { plant = null; }
            if (drop != null && !Eligible(drop)) { drop = null; }
            // A scan runs only when there is no target, and not before nextScan.
            if (plant == null && drop == null && Time.unscaledTime >= nextScan) { Scan(); }
            Component target = drop != null ? (Component)drop : plant;
            if (target == null)
            {
                // A saved harvest plan waits for its source to yield again.
                ForageHarvestPlan heldPlan = null;
                // A readable plan means no harvest plan is active. A null plan is what enables the
                // revisit, wait and search fallbacks below.
                bool planRead = !following && body.TryReadHarvestPlan(requested, out heldPlan, out _);
                bool hasTargetCounterpart = planRead && heldPlan == null;
                if (planRead && heldPlan != null)
                {
                    status = PluginText.F("forage.waiting_for_source_yield", collected, targetLimit);
                    return false;
                }
                // With nothing pending, revisit a known source, wait for a
                // respawn that is close, or walk the loaded area.
                if (hasTargetCounterpart && scanFacts.PathPending == 0 &&
                    TryRevisit(filter?.Prefab ?? "", out destination, out status)) { return true; }
                // When no close respawn is worth waiting for, the companion walks the loaded area.
                // When GatherWaitStatus returns true, status already holds the wait text and the
                // return on the next line keeps it.
                if (hasTargetCounterpart && scanFacts.PathPending == 0 &&
                    !GatherWaitStatus(filter?.Prefab ?? "", out status))
                {
                    return SearchLoadedArea(out destination, out status);
                }
                if (hasTargetCounterpart && scanFacts.PathPending == 0) { return false; }
                // Reached while escorting, when the plan could not be read, or while hidden-path
                // checks are still pending.
                status = ForagingSearchReport.NoTarget(scanFacts, SearchCoverage(hasTargetCounterpart),
                    scopeRadius, collected, targetLimit);
                CompanionStatusReporter.Note(this, ActivityHintKind.NothingFound, status);
                return false;
            }
            destination = target.transform.position;
            float distance = Vector3.Distance(transform.position, destination);
            // Progress means ending at least 0.25 m closer than the best distance so far. Time
            // otherwise accumulates at up to 0.2 s per call, so stalled passes 10 after at least
            // 50 calls without progress.
            if (distance + 0.25f < bestDistance) { bestDistance = distance; stalled = 0f; }
            else if (!SwimHoldsApproach())
            {
                // Time spent in a held swim approach does not count as stalling.
                stalled += Mathf.Clamp(dt, 0f, 0.2f);
            }
            // A stalled target is blocked for 30 s and dropped. A rescan follows after 1 s with
            // the AI navigation reset.
            if (stalled > 10f)
            {
                BlockTarget(target);
                plant = null;
                drop = null;
                nextScan = Time.unscaledTime + 1f;
                GetComponent<CompanionAI>()?.ResetForageNavigationForSearch();
                status = PluginText.F("forage.the_target_is_found_but_its_path_is_blocked_no", collected, targetLimit);
                CompanionStatusReporter.Note(this, ActivityHintKind.NoPath, status);
                return false;
            }
            // Beyond 2 m the caller keeps walking. Interaction starts only within that distance.
            if (distance > 2f)
            {
                status = PluginText.F("forage.picked_up", Visible(target) ? PluginText.T("forage.walking_to_a_reachable_resource")
                                                       : PluginText.T("forage.walking_to_a_resource_behind_an_obstacle_the"), collected, targetLimit);
                return true;
            }
            if (!ScopeAllows(target)) { status = PluginText.T("forage.resource_outside_area"); return false; }
            if (!Visible(target))
            {
                status = PluginText.T("forage.i_came_close_but_the_resource_is_blocked_by_an");
                return false;
            }
            if (drop != null)
            {
                // A drop whose view is invalid or has no ZDO id is dropped, because the receipt
                // needs the ZDO uid.
                ZNetView zdrop = drop.GetComponent<ZNetView>();
                if (zdrop == null || !zdrop.IsValid() || zdrop.GetZDO().m_uid == ZDOID.None) { drop = null; return false; }
                // The drop may have moved since it was chosen.
                if (!ScopeAllows(drop))
                {
                    drop = null;
                    status = PluginText.T("forage.the_resource_left_the_allowed_escort_area");
                    return false;
                }
                // A foreign-owned drop is claimed, and the pickup waits for a later evaluation
                // once ownership has arrived.
                if (!zdrop.IsOwner()) { PerformedActionThisEvaluation = true; zdrop.ClaimOwnership(); return false; }
                // Reloads the drop's item data before the checks, so the stack and prefab used
                // below are current.
                drop.Load();
                ItemDrop.ItemData item = drop.m_itemData;
                if (!Eligible(drop) || !Visible(drop) || !NativePickupCapacity.ValidItem(item))
                {
                    status = PluginText.T("forage.pickup_cancelled_the_source_visibility_or");
                    drop = null;
                    return false;
                }
                if (!drop.CanPickup(true))
                {
                    status = PluginText.F("forage.pickup_delay_wait", collected, targetLimit);
                    return false;
                }
                // Weight or slot capacity refusals are combined here. Only these block the drop
                // for 30 s and tell the commander once. A stack that merely exceeds the remaining
                // quota is skipped without blocking.
                bool receiveWeightBlocked = !ForagingRules.CanReceive(collected, item.m_stack,
                        body.GetInventory().GetTotalWeight(), item.GetWeight(1), ScopeDistance(drop),
                        Vector3.Distance(transform.position, drop.transform.position), scopeRadius,
                        body.MaxCarryWeight()) ||
                    !NativePickupCapacity.CanAccept(body.GetInventory(), item, item.m_stack);
                if (!ForagingRules.StackFitsTask(collected, targetLimit, item.m_stack) ||
                    receiveWeightBlocked)
                {
                    status = PluginText.T("forage.not_taking_the_stack_the_task_limit_weight_or");
                    CompanionStatusReporter.Note(this, ActivityHintKind.CapacityRefused, status);
                    if (receiveWeightBlocked)
                    {
                        PackFullOnce();
                        BlockTarget(drop);
                    }
                    drop = null;
                    nextScan = Time.unscaledTime + 1f;
                    return false;
                }
                // Ledger progress is the exact received-stack quantity.
                ItemDrop.ItemData observed = item.Clone();
                int before = observed.m_stack;
                int countBefore = CountObserved(observed);
                ForagingWorkReceipt forageReceipt;
                try
                {
                    // The receipt is built before the pickup from the counts before and after. The
                    // checked sum turns an overflow into an exception, which is caught as a failed
                    // receipt and starts no pickup.
                    forageReceipt = ForagingWorkReceipt.CreateVerified(
                        ZNet.instance.GetWorldUID(), zdo.GetString("lc_id", ""), body.Commander, command,
                        zdrop.GetZDO().m_uid.ToString(), observed.m_dropPrefab.name, true,
                        before, countBefore, checked(countBefore + before), collected, targetLimit);
                }
                catch (Exception error)
                {
                    status = PluginText.F("forage.pickup_not_started_the_result_record_was_not", error.Message);
                    drop = null;
                    return false;
                }
                ItemDrop picked = drop;
                // Revalidate right before the native pickup.
                if (!ScopeAllows(picked) || !Visible(picked))
                {
                    status = PluginText.T("forage.before_the_pickup_the_resource_left_the_allowed");
                    drop = null;
                    return false;
                }
                PerformedActionThisEvaluation = true;
                // Inventory counts of the same prefab before and after the pickup, not the
                // pickup's return value alone, decide what was received.
                bool changed = body.Pickup(picked.gameObject, false, true);
                int countAfter = CountObserved(observed);
                drop = null;
                nextScan = Time.unscaledTime + 1f;
                // If the whole stack did not arrive, partial is the count difference, or -1 when
                // either count was unprovable. For example: stack 5, 10 before and 13 after gives
                // partial 3. With 15 already collected, 15 is at most Quota - 3, so 3 units are
                // credited.
                if (!ForagingWorkReceipt.WholePickup(changed, before, countBefore, countAfter, collected))
                {
                    // Partial progress is credited up to the missing quota and
                    // saved before the session fails closed.
                    int partial = countAfter >= countBefore && countBefore >= 0
                        ? countAfter - countBefore : -1;
                    if (partial > 0 && partial <= before && collected <= Quota - partial)
                    {
                        // Shrink the picked drop only when its stack still
                        // matches the untaken remainder.
                        if (!changed && partial < before && picked != null &&
                            zdrop.IsValid() && zdrop.IsOwner() &&
                            picked.m_itemData.m_stack == before - partial)
                        {
                            picked.SetStack(before - partial);
                        }
                        surplus += ForagingRules.Surplus(collected, partial, targetLimit);
                        collected = ForagingRules.Confirmed(collected, partial, targetLimit);
                        zdo.Set("lc_forage_collected", collected);
                    }
                    body.SaveState();
                    // Any nonzero difference latches a failure that requires manual inventory
                    // checking, and that includes the unprovable -1. A zero difference only saves
                    // and reports.
                    if (partial != 0)
                    {
                        receiptDelivery.Fail("Native foraging pickup was not confirmed wholly; manual inventory verification required");
                    }
                    status = PluginText.F("forage.the_pickup_is_not_confirmed_in_full_the_observed",
                        partial);
                    return false;
                }
                // Progress is recorded only after the inventory itself was saved.
                body.SaveState();
                if (!view.IsOwner() || body.PersistenceError ||
                    !ForagingWorkReceipt.Same(zdo.GetByteArray("lc_inventory_v1", null), body.CaptureInventoryBytes()))
                {
                    receiptDelivery.Fail("Foraging inventory persistence was not acknowledged; no work memory admitted");
                    status = PluginText.T("forage.the_item_is_actually_picked_up_but_saving_my");
                    return false;
                }
                // Progress and surplus come from the receipt's received amount. Collected is then
                // saved, read back, and the receipt is staged. A failure at either step latches.
                int extra = ForagingRules.Surplus(collected, forageReceipt.Received, targetLimit);
                surplus += extra;
                collected = ForagingRules.Confirmed(collected, forageReceipt.Received, targetLimit);
                zdo.Set("lc_forage_collected", collected);
                // Rescans sooner while fresh ready harvest drops remain to be swept.
                nextScan = Time.unscaledTime + SweepRescanDelay(picked);
                if (zdo.GetInt("lc_forage_collected", -1) != collected ||
                    !receiptDelivery.Stage(forageReceipt))
                {
                    receiptDelivery.Fail("Foraging progress or receipt staging was not acknowledged");
                    status = PluginText.T("forage.my_items_are_saved_the_gathering_result_record");
                    return false;
                }
                // Prefer the immediate journal write; a refusal is retried later.
                bool journaled = DeliverReceipt();
                string tail = journaled
                    ? PluginText.T("forage.saving_of_items_and_memory_confirmed")
                    : PluginText.T("forage.items_saved_waiting_for_the_memory_to_confirm");
                status = PluginText.F("forage.actually_picked_up", collected, targetLimit,
                    extra > 0 ? PluginText.F("forage.beyond_the_task_a_whole_stack_left_in_the_bag", extra) : "",
                    tail);
                return false;
            }
            ZNetView zplant = plant.GetComponent<ZNetView>();
            if (zplant == null || !zplant.IsValid()) { plant = null; return false; }
            // Item data for the pickable's yield is used only for the weight and capacity checks.
            // Its drop prefab is set so that the capacity check sees the right prefab.
            ItemDrop.ItemData progress = plant.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            progress.m_dropPrefab = plant.m_itemPrefab;
            // Expected yield. It is the raw amount for unscaled sources, otherwise the larger of
            // the scaled minimum and the world-scaled amount. For example, amount 1 scaled to 2
            // with minimum 1 gives 2.
            int normalAmount = plant.m_dontScale
                ? plant.m_amount
                : Mathf.Max(plant.m_minAmountScaled,
                            Game.instance.ScaleDrops(plant.m_itemPrefab, plant.m_amount));
            bool sourceWeightBlocked = !ForagingRules.CanReceive(collected, normalAmount,
                    body.GetInventory().GetTotalWeight(), progress.GetWeight(1), ScopeDistance(plant),
                    Vector3.Distance(transform.position, plant.transform.position), scopeRadius,
                    body.MaxCarryWeight()) ||
                !NativePickupCapacity.CanAccept(body.GetInventory(), progress, normalAmount);
            // The whole yield must fit the remaining quota. With limit 20, 19 collected and a
            // yield of 2, the source is refused and blocked for 30 s.
            if (normalAmount > targetLimit - collected || sourceWeightBlocked)
            {
                status = PluginText.T("forage.not_gathering_the_source_the_whole_yield_does");
                CompanionStatusReporter.Note(this, ActivityHintKind.CapacityRefused, status);
                if (sourceWeightBlocked) { PackFullOnce(); }
                BlockTarget(plant);
                plant = null;
                nextScan = Time.unscaledTime + 1f;
                return false;
            }
            if (!ScopeAllows(plant) || !Visible(plant))
            {
                status = PluginText.T("forage.before_gathering_the_source_left_the_allowed");
                plant = null;
                return false;
            }
            if (!zplant.IsOwner()) { PerformedActionThisEvaluation = true; zplant.ClaimOwnership(); return false; }
            // Recheck everything once ownership is held, right before the native pick.
            if (!Eligible(plant) || !Visible(plant) || !ScopeAllows(plant) ||
                !NativeWildForageSource.Allows(plant, true))
            {
                status = PluginText.T("forage.the_source_changed_was_planted_by_a_player_or_is");
                plant = null;
                nextScan = Time.unscaledTime + 1f;
                return false;
            }
            PerformedActionThisEvaluation = true;
            // The respawn note is recorded with the expected amount before the RPC.
            NoteRespawnPick(plant, normalAmount);
            // No progress is credited here. The collected count changes only in the drop branch.
            zplant.InvokeRPC("RPC_Pick", 0);
            // Give the native pick a moment before the next scan.
            harvestWaitUntil = Time.unscaledTime + 0.8f;
            plant = null;
            nextScan = Time.unscaledTime + 0.8f;
            status = PluginText.T("forage.game_gathering_requested_i_will_confirm_the");
            return false;
        }

        // Whether an unfinished fixed-area task can be continued without a new quota.
        internal bool CanResumeExisting(out string reason)
        {
            reason = PluginText.T("forage.there_is_no_saved_unfinished_gathering");
            if (!body.CanInteractLocally() || !view.IsValid() || !view.IsOwner() ||
                view.GetZDO().GetInt("lc_forage_scope", 0) != 0) { return false; }
            ZDO z = view.GetZDO();
            if (!ForagingRules.CanResume(z.GetInt("lc_forage_schema", 0), z.GetLong("lc_forage_command", 0L),
                    z.GetInt("lc_forage_collected", -1), z.GetVec3("lc_forage_anchor", out Vector3 resumeAnchor),
                    resumeAnchor.x, resumeAnchor.y, resumeAnchor.z)) { return false; }
            if (!body.TryReadGatherTarget(z.GetLong("lc_forage_command", 0L),
                    out TargetGatherFilter gatherTarget, out reason)) { return false; }
            if (!body.CanResumeHarvestPlan(z.GetLong("lc_forage_command", 0L), out reason)) { return false; }
            if (gatherTarget != null && z.GetInt("lc_forage_collected", -1) >= gatherTarget.Limit)
            {
                reason = PluginText.T("forage.the_targeted_gathering_is_already_finished");
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Resumes a fixed-area task under the newly requested token, which must equal the last
        /// command. The saved anchor and count are kept. Because command is set to the requested
        /// token, EvaluateCore skips its adoption branch.
        /// </summary>
        internal bool ResumeExisting()
        {
            if (!CanResumeExisting(out string reason) || body.Mode != CompanionMode.Forage) { return false; }
            ZDO z = view.GetZDO();
            long resumeCommand = z.GetLong("lc_forage_requested_command", 0L);
            if (resumeCommand <= 0L || resumeCommand != z.GetLong("lc_last_command", 0L)) { return false; }
            bool hasAnchor = z.GetVec3("lc_forage_anchor", out Vector3 resumeAnchor);
            if (z.GetInt("lc_forage_scope", 0) != 0 ||
                !ForagingRules.CanResume(z.GetInt("lc_forage_schema", 0), z.GetLong("lc_forage_command", 0L),
                    z.GetInt("lc_forage_collected", -1), hasAnchor, resumeAnchor.x, resumeAnchor.y, resumeAnchor.z))
            {
                return false;
            }
            if (!body.TryReadGatherTarget(z.GetLong("lc_forage_command", 0L),
                    out TargetGatherFilter resumeTarget, out reason))
            {
                return false;
            }
            if (resumeTarget != null && !body.RestoreGatherTarget(resumeTarget, resumeCommand))
            {
                return false;
            }
            anchor = z.GetVec3("lc_forage_anchor", transform.position);
            collected = z.GetInt("lc_forage_collected", 0);
            command = resumeCommand;
            plant = null;
            drop = null;
            blocked.Clear();
            nextScan = 0f;
            // Writing lc_anchor as well keeps the adoption fallback in EvaluateCore consistent
            // with the resumed anchor.
            z.Set("lc_forage_command", command);
            z.Set("lc_anchor", anchor);
            body.SaveState();
            // Fails when the save reported an error or a restored targeted filter could not finish
            // its own resume.
            return !body.PersistenceError &&
                   (resumeTarget == null || body.FinishGatherTargetResume(resumeCommand));
        }

        private static bool Finite(Vector3 value) { return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z); }

        /// <summary>
        /// Rebuilds the target choice. Overlap passes run at 12 m, 24 m, 48 m and the full radius,
        /// each only when the radius exceeds the ring before it. A radius of 32 gives passes at 12,
        /// 24 and 32, and a radius of 10 a single pass at 10. The dedup sets keep wider passes to
        /// new colliders only. Hidden path checks, swim preference and yield priority then refine
        /// the pick.
        /// </summary>
        private void Scan()
        {
            // Clears ready-drop and block-reason observations so this scan's ScanPass calls
            // rebuild them.
            ResetHarvestReceiveObservation();
            long perfBegan = PerfProbe.Begin(PerfCategory.ForageScan);
            nextScan = Time.unscaledTime + PerfProbe.ScaleInterval(PerfCategory.ForageScan, 1f);
            scanned.Clear(); scannedColliders.Clear();
            yieldLoose.Clear(); yieldDrops.Clear(); swimOptions.Clear();
            float best = float.MaxValue; scanSaturated = false; hiddenCandidates.Clear();
            scanFacts = default(ForageScanFacts);
            // Nearby first, then wider rings up to the task radius.
            ScanPass(Math.Min(scopeRadius, 12f), ref best);
            if (scopeRadius > 24f)
            {
                ScanPass(24f, ref best);
            }
            if (scopeRadius > 48f)
            {
                ScanPass(48f, ref best);
            }
            if (scopeRadius > 12f)
            {
                ScanPass(scopeRadius, ref best);
            }
            scanFacts.Saturated = scanSaturated;
            ResolveHiddenCandidates(ref best);
            ApplySwimPreference(ref best);
            ApplyYieldPriority();
            PerfProbe.End(PerfCategory.ForageScan, perfBegan, 0);
            // Starts stall tracking over for the new target.
            bestDistance = float.MaxValue; stalled = 0f;
        }

        // Checks a small number of hidden candidates for a real path, best
        // score first; unreachable ones are blocked for a while.
        private void ResolveHiddenCandidates(ref float best)
        {
            if (hiddenCandidates.Count == 0) { return; }
            hiddenCandidates.Sort((HiddenCandidate a, HiddenCandidate b) => a.Score.CompareTo(b.Score));
            int budget = 2;
            foreach (HiddenCandidate candidate in hiddenCandidates)
            {
                if (candidate.Score >= best) { break; }
                Component target = candidate.Item != null ? (Component)candidate.Item : candidate.Source;
                if (target == null) { continue; }
                if (budget <= 0) { scanFacts.PathPending++; continue; }
                budget--;
                // The tracker turns repeated walking or swimming path results into Reachable,
                // Pending or blocked. A blocked result sets a 30 s block.
                ForageReach state = reachability.Observe(target.GetInstanceID(),
                    FullPathTo(target.transform.position) || SwimPathTo(target, candidate.Score, best),
                    Time.unscaledTime);
                if (state == ForageReach.Reachable)
                {
                    best = candidate.Score; drop = candidate.Item; plant = candidate.Source;
                    return;
                }
                if (state == ForageReach.Pending) { scanFacts.PathPending++; }
                else { scanFacts.PathBlocked++; BlockTarget(target); }
            }
        }

        // The whole walking route reaches the target.
        private bool FullPathTo(Vector3 point)
        {
            // Uses the no-swim humanoid agent. A found path counts only when it ends within 2.5 m
            // of the point, judged by PathEndsAtTarget.
            reachPath.Clear();
            if (Pathfinding.instance == null) { return false; }
            if (Pathfinding.instance.GetPath(transform.position, point, reachPath, Pathfinding.AgentType.HumanoidNoSwim, true, false, false))
            { return ForagingTargetPerception.PathEndsAtTarget(reachPath.Count,
                reachPath.Count == 0 ? float.NaN : Vector3.Distance(reachPath[reachPath.Count - 1], point),
                2.5f); }
            return false;
        }

        /// <summary>
        /// Tells the commander at most once per task token, and any exception from TellCommander is
        /// ignored.
        /// </summary>
        private void PackFullOnce()
        {
            if (packFullToldTask == command) { return; }
            packFullToldTask = command;
            ActivityText headline = ActivityStatusTexts.Headline(
                ActivityReason.InventoryFullOrOverweight, ActivityCause.None);
            ActivityText need = ActivityStatusTexts.Need(
                ActivityReason.InventoryFullOrOverweight, ActivityCause.None);
            string reason = CompanionLocalization.Text(headline.Key, headline.Ru, headline.En) + ". " +
                CompanionLocalization.Text(need.Key, need.Ru, need.En) + ".";
            try { body.TellCommander(reason); }
            catch (Exception) { }
        }

        /// <summary>
        /// Once 32 entries exist, the whole map is cleared rather than evicting one entry, so older
        /// blocks can lapse early.
        /// </summary>
        private void BlockTarget(Component target)
        {
            if (blocked.Count >= 32) { blocked.Clear(); }
            blocked[target.GetInstanceID()] = Time.unscaledTime + 30f;
        }

        private void ScanPass(float radius, ref float best)
        {
            // All layers and trigger colliders are queried. Drops and pickables are found through
            // parent components of each hit collider.
            int hits = Physics.OverlapSphereNonAlloc(transform.position, radius, nearby, -1,
                QueryTriggerInteraction.Collide);
            // A full overlap buffer may hide unseen candidates.
            scanSaturated |= hits == nearby.Length;
            for (int i = 0; i < hits; i++)
            {
                Collider collider = nearby[i];
                nearby[i] = null;
                if (collider == null || !scannedColliders.Add(collider.GetInstanceID())) { continue; }
                ItemDrop item = collider.GetComponentInParent<ItemDrop>();
                Pickable source = item == null ? collider.GetComponentInParent<Pickable>() : null;
                Component loose = item != null ? (Component)item : source;
                // Targets in unloaded zones are skipped.
                if (loose == null || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(loose.transform.position))
                { continue; }
                if (!scanned.Add(loose.GetInstanceID())) { continue; }
                // Ready harvest drops are observed before the blocked and eligibility skips.
                if (item != null) { ObserveHarvestReceiveBlock(item); }
                if (blocked.TryGetValue(loose.GetInstanceID(), out float skipUntil) && Time.unscaledTime < skipUntil)
                {
                    scanFacts.PathBlocked++;
                    continue;
                }
                if (item != null ? !Eligible(item) : !Eligible(source)) { continue; }
                float distance = Vector3.Distance(transform.position, loose.transform.position);
                bool visible = Visible(loose);
                // Classify with the perception range gives Rejected (counted as hidden beyond
                // perception), HiddenNearby, or a visible selection that competes for best
                // directly.
                ForageSelection selection = ForagingTargetPerception.Classify(true, visible, distance);
                if (selection == ForageSelection.Rejected)
                {
                    scanFacts.HiddenBeyondPerception++; continue;
                }
                float score = ForagingTargetPerception.Score(distance, item != null, selection);
                if (selection == ForageSelection.HiddenNearby)
                {
                    // Hidden targets are queued for path checks only in area mode. While escorting
                    // they are counted nowhere.
                    if (!following)
                    {
                        scanFacts.HiddenNearby++;
                        if (hiddenCandidates.Count < 24)
                        {
                            hiddenCandidates.Add(new HiddenCandidate { Score = score, Item = item, Source = source });
                        }
                    }
                    continue;
                }
                scanFacts.Visible++;
                NoteSwimOption(score, item, source);
                if (item == null && source != null && yieldLoose.Count < 16) { yieldLoose.Add(source); }
                if (item != null && yieldDrops.Count < 16) { yieldDrops.Add(item); }
                // Passes share best, so a nearer winner from an earlier pass stays unless a later
                // collider scores lower.
                if (score >= best) { continue; }
                best = score; drop = item; plant = source;
            }
        }
        /// <summary>
        /// A full 3D distance, so height differences count against the radius.
        /// </summary>
        private bool InArea(Component target) { return Vector3.Distance(anchor, target.transform.position) <= scopeRadius; }

        /// <summary>
        /// Re-reads the target filter, and as a side effect refreshes targetLimit. With a filter,
        /// the prefab must match exactly and pickable sources must also be targetable. Without one,
        /// ForagingRules.IsAllowed decides. A failed read allows nothing.
        /// </summary>
        private bool TargetAllows(string prefab, bool loose)
        {
            if (!body.TryReadGatherTarget(view.GetZDO().GetLong("lc_forage_requested_command", 0L),
                    out TargetGatherFilter filter, out _))
            {
                return false;
            }
            targetLimit = filter != null ? filter.Limit : Quota;
            return filter != null
                ? filter.Prefab == prefab && (loose || ForagingRules.IsTargetable(prefab))
                : ForagingRules.IsAllowed(prefab, false);
        }
        private bool AllowedItem(ItemDrop.ItemData item) { return NativePickupCapacity.ValidItem(item) && !item.m_shared.m_questItem && TargetAllows(item.m_dropPrefab.name, true); }
        /// <summary>
        /// A drop also needs its whole stack to fit the remaining quota; a larger stack is never
        /// split.
        /// </summary>
        private bool Eligible(ItemDrop item) { return ScopeAllows(item) && AllowedItem(item.m_itemData) && ForagingRules.StackFitsTask(collected, targetLimit, item.m_itemData.m_stack); }
        private bool Eligible(Pickable source)
        {
            // Only wild, currently pickable sources without extra drops qualify.
            if (!ScopeAllows(source) || !NativeWildForageSource.Allows(source, false) || source.m_aggravateRange > 0f ||
                source.m_extraDrops == null || !source.m_extraDrops.IsEmpty() ||
                !source.CanBePicked() || source.GetPicked() || source.m_itemPrefab == null) { return false; }
            ItemDrop itemData = source.m_itemPrefab.GetComponent<ItemDrop>();
            return itemData != null && !itemData.m_itemData.m_shared.m_questItem && TargetAllows(source.m_itemPrefab.name, false);
        }

        /// <summary>
        /// Linecasts from the body centre to 0.4 m above the target. A hit on the target's own
        /// hierarchy counts as visible. Only for loose drops, tree logs are stepped through: each
        /// hop restarts 6 cm past the hit, up to 4 casts. Three logs in a row can still be seen
        /// past; a fourth cannot.
        /// </summary>
        private bool Visible(Component target)
        {
            Vector3 end = target.transform.position + Vector3.up * 0.4f;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            Vector3 origin = body.GetCenterPoint();
            for (int hop = 0; hop < 4; hop++)
            {
                if (!Physics.Linecast(origin, end, out RaycastHit noHit, mask, QueryTriggerInteraction.Ignore))
                { return true; }
                if (noHit.collider.transform.IsChildOf(target.transform) ||
                    target.transform.IsChildOf(noHit.collider.transform)) { return true; }
                // A loose item is seen through a felled log lying in front of it.
                if (!(target is ItemDrop) || noHit.collider.GetComponentInParent<TreeLog>() == null) { return false; }
                Vector3 rest = end - noHit.point;
                // A squared remainder under 0.0004 means the hit lies within 2 cm of the end
                // point.
                if (rest.sqrMagnitude < 0.0004f) { return true; }
                origin = noHit.point + rest.normalized * 0.06f;
            }
            return false;
        }

        /// <summary>
        /// Sums the stacks of items matching the source's native stack rules and prefab. The sum
        /// runs in a long, so an overflow is detected and not wrapped.
        /// </summary>
        private int CountObserved(ItemDrop.ItemData source)
        {
            // -1 means the count cannot be proven.
            long total = 0;
            List<ItemDrop.ItemData> items = body.GetInventory().GetAllItems();
            // More than 32 inventory items, an invalid item or a total above int.MaxValue returns
            // -1. The pickup code then treats the count as unprovable.
            if (items.Count > 32) { return -1; }
            foreach (ItemDrop.ItemData item in items)
            {
                if (!NativePickupCapacity.ValidItem(item)) { return -1; }
                if (NativePickupCapacity.NativeStackMatches(item, source) &&
                    item.m_dropPrefab.name == source.m_dropPrefab.name) { total += item.m_stack; }
            }
            return total <= int.MaxValue ? (int)total : -1;
        }

        /// <summary>
        /// Mined spots are recorded only while a task token exists and are bound to that token.
        /// </summary>
        internal void NoteMinedSpot(Vector3 point)
        {
            if (command <= 0L) { return; }
            minedSpots.Bind(command);
            minedSpots.Note(point.x, point.y, point.z, Time.unscaledTime);
        }

        // A loose item near a recorded mined spot is allowed even outside
        // the area, since rocks can roll past its edge.
        private bool RolledFromMinedStone(Component target)
        {
            if (following || command <= 0L || !(target is ItemDrop)) { return false; }
            minedSpots.Bind(command);
            if (minedSpots.Count == 0) { return false; }
            Vector3 p = target.transform.position;
            return minedSpots.Allows(p.x, p.y, p.z, Time.unscaledTime);
        }

        // Read-only outcome of the fixed-area foraging role.
        internal MissionOutcome ReadRoleOutcome(out string detail)
        {
            detail = "";
            if (view == null || body == null || !view.IsValid() || !view.IsOwner() ||
                body.Mode != CompanionMode.Forage || PersistenceError)
            { return MissionOutcome.Running; }
            if (TryGetProgress(out int confirmed, out int remaining, out bool followsCommander, out string completeFact) &&
                !followsCommander && remaining <= 0)
            {
                if (InventoryHoldRequired) { return MissionOutcome.Running; }
                detail = completeFact;
                return MissionOutcome.Completed;
            }
            long requested = view.GetZDO().GetLong("lc_forage_requested_command", 0L);
            if (following || command <= 0L || command != requested ||
                searchCommand != command || !searchFinished ||
                plant != null || drop != null)
            { return MissionOutcome.Running; }
            ForageHarvestPlan plan;
            if (!body.TryReadHarvestPlan(requested, out plan, out _) || plan != null) { return MissionOutcome.Running; }
            if (InventoryHoldRequired) { return MissionOutcome.Running; }
            detail = ForagingSearchReport.NoTarget(scanFacts, SearchCoverage(true), scopeRadius, collected, targetLimit);
            return MissionOutcome.NothingFound;
        }

        // Keeps the best-scored visible candidates for the swim preference.
        private void NoteSwimOption(float score, ItemDrop item, Pickable source)
        {
            // Following never detours around water.
            if (following) { return; }
            if (swimOptions.Count >= SwimOptionCount && score >= swimOptions[swimOptions.Count - 1].Score) { return; }
            int at = swimOptions.Count;
            while (at > 0 && swimOptions[at - 1].Score > score) { at--; }
            swimOptions.Insert(at, new SwimOption { Score = score, Item = item, Source = source });
            if (swimOptions.Count > SwimOptionCount) { swimOptions.RemoveAt(swimOptions.Count - 1); }
        }

        // One native unit weight of the target, or NaN when unknown.
        private static float UnitWeightOf(Component target)
        {
            if (target is ItemDrop drop && drop.m_itemData?.m_shared != null) { return drop.m_itemData.m_shared.m_weight; }
            if (target is Pickable source && source.m_itemPrefab != null)
            {
                ItemDrop item = source.m_itemPrefab.GetComponent<ItemDrop>();
                if (item != null && item.m_itemData?.m_shared != null) { return item.m_itemData.m_shared.m_weight; }
            }
            return float.NaN;
        }

        /// <summary>
        /// Returns a default reach when there is no AI or target. The remaining quota, never below
        /// 0, is passed with the unit weight.
        /// </summary>
        private SwimReach ForageReachOf(Component target)
        {
            CompanionAI ai = GetComponent<CompanionAI>();
            return ai == null || target == null ? default : ai.SwimReachTo(target.transform.position,
                target.transform.position, UnitWeightOf(target), Math.Max(0, targetLimit - collected));
        }

        // Whether a swim route still beats the current best score.
        private bool SwimPathTo(Component target, float score, float best)
        {
            if (following) { return false; }
            SwimReach reach = ForageReachOf(target);
            if (reach.Kind != SwimReachKind.Swim) { return false; }
            float extra = SwimReachRules.ExtraCost(reach.SwimMeters, reach.WaitsOnBank);
            return !float.IsNaN(extra) && score + extra < best;
        }

        // When the chosen target needs a swim, prefer a reachable dry
        // candidate whose score still beats the swim cost; a refused swim
        // target is put aside and the next candidate is tried.
        private void ApplySwimPreference(ref float best)
        {
            if (following) { return; }
            CompanionAI ai = GetComponent<CompanionAI>();
            Component target = drop != null ? (Component)drop : plant;
            if (ai == null || target == null) { return; }
            for (int swap = 0; swap < 3 && target != null; swap++)
            {
                SwimReach reach = ForageReachOf(target);
                if (reach.Kind == SwimReachKind.Refused)
                {
                    CompanionDiagnostics.Record(body, "forage-swim",
                        "put aside " + target.name + " for 30 s: " + reach.Refusal.ToString()
                        + " there=" + reach.There.ToString()
                        + " back=" + reach.Back.ToString());
                    BlockTarget(target);
                    scanFacts.PathBlocked++;
                    target = TakeSwimOption(target, ref best);
                    continue;
                }
                if (reach.Kind != SwimReachKind.Swim || reach.SwimMeters <= 0f) { return; }
                // The swim target's effective score is best plus the swim cost. Dry options are
                // accepted while PreferDry holds against that score, and the loop stops at the
                // first one that does not.
                float wetScore = best + SwimReachRules.ExtraCost(reach.SwimMeters, reach.WaitsOnBank);
                int considered = 4;
                Vector3 standing = transform.position;
                foreach (SwimOption option in swimOptions)
                {
                    Component candidate = option.Item != null ? (Component)option.Item : option.Source;
                    if (candidate == null || candidate == target || TargetBlocked(candidate)) { continue; }
                    if (!SwimReachRules.PreferDry(option.Score, wetScore)) { break; }
                    // The post-decrement lets 4 candidates through (4, 3, 2, 1); the fifth breaks
                    // the loop.
                    if (considered-- <= 0) { break; }
                    if (Pathfinding.instance == null) { break; }
                    if (Pathfinding.instance.HavePath(standing, candidate.transform.position, Pathfinding.AgentType.HumanoidNoSwim))
                    {
                        CompanionDiagnostics.Record(body, "forage-swim",
                            "dry " + candidate.name + " preferred over " + target.name + " across "
                            + reach.SwimMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m of water");
                        drop = option.Item;
                        plant = option.Item != null ? null : option.Source;
                        best = option.Score;
                        return;
                    }
                }
                CompanionDiagnostics.Record(body, "forage-swim",
                    "chose " + target.name + " across " + reach.SwimMeters.ToString("0.0", CultureInfo.InvariantCulture)
                    + " m of water" + (reach.WaitsOnBank ? "; waits on the bank for the stamina first" : ""));
                return;
            }
        }

        // Next still-valid candidate in scored order after the refused one.
        private Component TakeSwimOption(Component refused, ref float best)
        {
            drop = null;
            plant = null;
            best = float.MaxValue;
            foreach (SwimOption option in swimOptions)
            {
                Component candidate = option.Item != null ? (Component)option.Item : option.Source;
                if (candidate == null || candidate == refused || TargetBlocked(candidate)) { continue; }
                drop = option.Item;
                plant = option.Item != null ? null : option.Source;
                best = option.Score;
                return candidate;
            }
            return null;
        }

        private bool TargetBlocked(Component target)
        {
            return blocked.TryGetValue(target.GetInstanceID(), out float until) && Time.unscaledTime < until;
        }

        /// <summary>
        /// Time in a swim hold is not counted as stalling, and only in area mode.
        /// </summary>
        private bool SwimHoldsApproach()
        {
            if (following) { return false; }
            return GetComponent<CompanionAI>()?.TaskSwimHolds ?? false;
        }

        /// <summary>
        /// Marks progress when the collected count or the accepted harvest swings change, or the
        /// companion moves at least 2 m (squared distance 4). YieldPriorityGateRules.Stalled
        /// measures from ProgressAt.
        /// </summary>
        private void NoteYieldProgress(YieldPriorityBoard board, float now)
        {
            int swings = body.HarvestTriggersAccepted;
            if (board.ProgressCollected < 0 || board.ProgressCollected != collected ||
                board.ProgressSwings != swings ||
                (transform.position - board.ProgressPosition).sqrMagnitude >= 4f)
            { board.ProgressAt = now; board.ProgressCollected = collected; board.ProgressSwings = swings; board.ProgressPosition = transform.position; }
        }

        /// <summary>
        /// A new task token resets the summary with the current count as its baseline. Any rise
        /// after that is noted as a pickup of the difference at the companion's x and z.
        /// </summary>
        private void ObserveGatherSummary(string item)
        {
            YieldPriorityBoard board = YieldBoard;
            double now = Time.unscaledTimeAsDouble;
            if (board.SummaryTask != command)
            {
                board.Summary.Reset();
                board.SummaryTask = command;
                board.SummaryCollected = collected;
                board.Summary.Begin(now);
            }
            if (collected > board.SummaryCollected)
            {
                board.Summary.NotePickup(now, item, collected - board.SummaryCollected,
                    transform.position.x, transform.position.z);
            }
            board.SummaryCollected = collected;
        }

        /// <summary>
        /// Finishes the summary at the current time and prefixes a space only when a line exists.
        /// </summary>
        private string GatherSummaryTail()
        {
            YieldPriorityBoard board = YieldBoard;
            board.Summary.Finish(Time.unscaledTimeAsDouble);
            string line = GatherBestRuntime.SummaryLine(board.Summary);
            return line.Length == 0 ? "" : " " + line;
        }

        /// <summary>
        /// The respawn book is keyed by the normalized source name and its x and z position, so
        /// repeated picks of the same source update one entry.
        /// </summary>
        private void NoteRespawnPick(Pickable source, int units)
        {
            if (source == null || source.m_itemPrefab == null) { return; }
            string key = SourceYieldTable.Normalize(source.gameObject.name);
            Vector3 p = source.transform.position;
            YieldBoard.Respawn.NotePicked(GatherRespawnBook.KeyOf(key, p.x, p.z), key,
                source.m_itemPrefab.name, p.x, p.z, GatherBestRuntime.NowTicks(),
                source.m_respawnTimeMinutes, units);
        }

        // Walks to the nearest known source of the item inside the area,
        // with a per-source cooldown, a timeout and a per-task maximum.
        private bool TryRevisit(string item, out Vector3 destination, out string status)
        {
            destination = transform.position;
            status = "";
            if (!YieldPriorityRuntime.Active || following || item.Length == 0) { return false; }
            float now = Time.unscaledTime;
            if (revisitTask != command) { revisitTask = command; revisitId = -1; revisitCount = 0; revisitedAt.Clear(); }
            if (revisitId >= 0)
            {
                if (Vector3.Distance(transform.position, revisitPosition) <= 3f || now > revisitUntil)
                { revisitedAt[revisitId] = now; revisitId = -1; }
                else { destination = revisitPosition; status = RevisitLine(item); return true; }
            }
            if (revisitCount >= RevisitMaximum) { return false; }
            IReadOnlyList<SourceYieldCandidate> picks = GatherBestRuntime.PlannerRevisits(body, item,
                transform.position, GatherBestRuntime.NowTicks());
            SourceYieldCandidate? pick = null;
            foreach (SourceYieldCandidate c in picks)
            {
                if (c.Distance <= 3.0) { continue; }
                if (revisitedAt.TryGetValue(c.Id, out float lastAt) && now - lastAt < RevisitCooldownSeconds) { continue; }
                // Inside the scope circle around the anchor.
                if (Vector3.Distance(anchor, new Vector3((float) c.X, anchor.y, (float) c.Z)) > scopeRadius) { continue; }
                if (pick == null || c.Distance < pick.Value.Distance || (c.Distance == pick.Value.Distance && c.Id < pick.Value.Id)) { pick = c; }
            }
            if (pick == null) { return false; }
            revisitId = pick.Value.Id;
            revisitCount++;
            revisitUntil = now + RevisitTimeoutSeconds;
            // Only x and z come from the candidate; the height is the companion's current y.
            revisitPosition = new Vector3((float) pick.Value.X, transform.position.y, (float) pick.Value.Z);
            destination = revisitPosition;
            status = RevisitLine(item);
            return true;
        }

        private string RevisitLine(string item)
        {
            string dialect = string.Format(CultureInfo.InvariantCulture,
                YieldPriorityRuntime.Template(GatherBestTexts.Get("gatherbest.revisit")), GatherBestRuntime.ItemName(item));
            return PluginText.F("forage.picked_up", dialect, collected, targetLimit);
        }

        // When a known source of the item respawns within 15 minutes, the
        // companion waits for it instead of searching the area.
        private bool GatherWaitStatus(string item, out string status)
        {
            status = "";
            if (!YieldPriorityRuntime.Active || following || item.Length == 0) { return false; }
            double wait = YieldBoard.Respawn.WaitSeconds(GatherBestRuntime.NowTicks(), item);
            if (double.IsInfinity(wait) || wait <= 0d || wait > 900d) { return false; }
            string waitText = string.Format(CultureInfo.InvariantCulture,
                YieldPriorityRuntime.Template(GatherBestTexts.Get("gatherbest.wait")),
                GatherBestRuntime.ItemName(item), GatherBestTexts.Duration(wait, YieldPriorityRuntime.Template));
            status = PluginText.F("forage.picked_up", waitText, collected, targetLimit);
            return true;
        }

        // Picks the best loose drop among the scanned ones.
        private void ApplyDropRoute()
        {
            if (following || !YieldPriorityRuntime.Active || drop == null || yieldDrops.Count == 0) { return; }
            // A saved harvest plan keeps its own target choice.
            if (body.TryReadHarvestPlan(command, out ForageHarvestPlan nativePlan, out _) &&
                nativePlan != null)
            { return; }
            float now = Time.unscaledTime;
            Vector3 p = transform.position;
            List<ItemDrop> loose = new List<ItemDrop>(yieldDrops.Count + 1);
            foreach (ItemDrop d in yieldDrops) { if (d != null && !loose.Contains(d)) { loose.Add(d); } }
            // The chosen drop is priced too.
            if (!loose.Contains(drop)) { loose.Add(drop); }
            // Nothing to choose between.
            if (loose.Count < 2 && GatherBestRuntime.Zones(body).Count == 0) { return; }
            List<GatherCandidate> bidders = new List<GatherCandidate>(loose.Count);
            foreach (ItemDrop d in loose)
            {
                string pn = d.m_itemData?.m_dropPrefab != null ? d.m_itemData.m_dropPrefab.name : "";
                Vector3 dp = d.transform.position;
                SourceYieldCandidate c = new SourceYieldCandidate(d.GetInstanceID(), pn, SourceYieldClass.Pickable,
                    Math.Max(1, d.m_itemData?.m_stack ?? 1), 0d, 0, NativeToolSkill.None,
                    Vector3.Distance(p, dp), dp.x, dp.z);
                bidders.Add(new GatherCandidate(c, pn, true, 0d));
            }
            GatherLoad load = GatherBestRuntime.Load(body);
            SourceYieldRequest request = new SourceYieldRequest(true, false, Math.Max(0, targetLimit - collected), p.x, p.z,
                Array.Empty<SourceYieldTool>());
            GatherBestInput input = new GatherBestInput(request, bidders, GatherBestRuntime.Conditions(body),
                GatherBestRuntime.Zones(body), load, YieldPrioritySettings.DepositFraction,
                GatherLoadRules.AtDepositLine(in load, YieldPrioritySettings.DepositFraction) && CompanionLogistics.AutoUnloadReady(body),
                "", 0d, 0);
            GatherPrepared prep = GatherBestRules.Prepare(in input);
            if (prep.Effective.Count == 0) { drop = null; nextScan = now + 1f; return; }
            SourceYieldRequest decided = prep.Request;
            GatherAction act = GatherBestRules.Finish(prep, SourceYieldRules.Decide(in decided, prep.Effective));
            if (act.Kind == GatherActionKind.Work && act.Index >= 0 && act.Index < loose.Count) { drop = loose[act.Index]; }
        }

        // Remaining quota, folded onto an open goal-loop order for the same item.
        private int OrderRemainder(long requested, string item)
        {
            int open = Math.Max(0, targetLimit - collected);
            CompanionGoalLoop loop = GetComponent<CompanionGoalLoop>();
            GoalLoopGoal goal = loop != null && loop.Open ? loop.Current : null;
            bool mine = goal != null && goal.Phase == GoalPhase.Harvest &&
                goal.PortionToken == requested && string.Equals(goal.Resource, item, StringComparison.OrdinalIgnoreCase);
            return YieldPriorityGateRules.OrderRemainder(open, mine, goal != null ? goal.Target : 0, goal != null ? goal.Harvested : 0);
        }

        /// <summary>
        /// Drop-only targets go to ApplyDropRoute. For a pickable, loose sources and, under a
        /// harvest plan, a native tool target bid together. Work on a loose index replaces the
        /// plant. A tool index clears the plant, counts a skip and rescans after 1 s.
        /// </summary>
        private void ApplyYieldPriority()
        {
            if (drop != null && plant == null) { ApplyDropRoute(); return; }
            if (plant == null || drop != null || following || !YieldPriorityRuntime.Active) { return; }
            long task = command;
            bool nativeHarvestPresentation = body.TryReadHarvestPlan(task, out ForageHarvestPlan presentationPlan,
                out _) && presentationPlan != null;
            string item = nativeHarvestPresentation ? presentationPlan.Prefab
                : body.TryReadGatherTarget(task, out TargetGatherFilter foragePresentation, out _) &&
                  foragePresentation != null ? foragePresentation.Prefab : "";
            YieldPriorityBoard board = YieldBoard;
            if (board.Task != task) { board.Reset(); board.Task = task; }
            float now = Time.unscaledTime;
            Vector3 p = transform.position;
            NativeHarvestTarget nativeTool = null;
            // Under a harvest plan, a stall without a terminal status turns the gate off for 20 s
            // and counts a fail-safe. Any bypass keeps the scanned plant and is only noted.
            if (nativeHarvestPresentation)
            {
                // A stalled or terminal harvest bypasses the priority gate for a while.
                {
                    NoteYieldProgress(board, now);
                    CompanionHarvesting native = GetComponent<CompanionHarvesting>();
                    bool nativeTerminal = native != null && native.LastTerminalStatus.Length > 0;
                    if (!nativeTerminal && now >= board.GateOffUntil &&
                        YieldPriorityGateRules.Stalled(now, board.ProgressAt)) { board.FailSafes++; board.ProgressAt = now; board.GateOffUntil = now + 20f; }
                    YieldBypassReason bypass = YieldPriorityGateRules.Bypass(nativeTerminal, now,
                        board.GateOffUntil, Vector3.Distance(p, plant.transform.position));
                    if (bypass != YieldBypassReason.None)
                    {
                        board.Loose.Note(plant.GetInstanceID(), SourceYieldReason.Legacy, bypass);
                        if (bypass == YieldBypassReason.Terminal && !board.TerminalNoted) { board.TerminalNoted = true; board.FailSafes++; }
                        return;
                    }
                    if (NativeHarvestTargets.Find(body, presentationPlan.Prefab, anchor,
                            presentationPlan.Radius, out NativeHarvestTarget selectedTool, out _))
                    { nativeTool = selectedTool; }
                }
            }
            List<Pickable> loose = new List<Pickable>(yieldLoose.Count + 1);
            foreach (Pickable s in yieldLoose) { if (s != null && !loose.Contains(s)) { loose.Add(s); } }
            if (!loose.Contains(plant)) { loose.Add(plant); }
            // Loose sources and the tool target bid in one pool.
            List<GatherCandidate> bidders = new List<GatherCandidate>(loose.Count + 1);
            foreach (Pickable s in loose) { bidders.Add(new GatherCandidate(YieldPriorityRuntime.LooseCandidate(s, item, p), item, true, 0d)); }
            if (nativeTool != null) { bidders.Add(new GatherCandidate(
                YieldPriorityRuntime.ToolCandidate(nativeTool, item, p, nativeTool.HitPoint), item, true, 0d)); }
            IReadOnlyList<GatherDangerZone> zones = GatherBestRuntime.Zones(body);
            GatherConditions conditions = GatherBestRuntime.Conditions(body);
            GatherLoad load = GatherBestRuntime.Load(body);
            // A lone loose bidder with no tool target, danger zone, night, wet or cold conditions,
            // and no deposit line needs no decision; it is noted and kept.
            if (nativeTool == null && loose.Count < 2 && zones.Count == 0
                && !conditions.IsNight && !conditions.IsWet && !conditions.IsCold
                && !GatherLoadRules.AtDepositLine(in load, YieldPrioritySettings.DepositFraction))
            { board.Loose.Note(plant.GetInstanceID(), nativeHarvestPresentation ? SourceYieldReason.ToolSource : SourceYieldReason.OnTheWay, YieldBypassReason.None); return; }
            int remainder = OrderRemainder(task, item);
            SourceYieldRequest request = new SourceYieldRequest(true, false, remainder, p.x, p.z,
                YieldPriorityRuntime.ToolsOf(body));
            GatherBestInput input = new GatherBestInput(request, bidders, conditions, zones, load,
                YieldPrioritySettings.DepositFraction,
                GatherLoadRules.AtDepositLine(in load, YieldPrioritySettings.DepositFraction) && CompanionLogistics.AutoUnloadReady(body),
                item, board.Session.DetourUsed, board.Session.DetoursTaken);
            GatherPrepared prep = GatherBestRules.Prepare(in input);
            if (prep.Effective.Count == 0)
            {
                plant = null; nextScan = now + 1f;
                // Status lines are rebuilt at most once every 8 s, so they stay readable instead
                // of changing on every scan.
                if (prep.DangerExcluded > 0 && now - board.LineAt > 8f)
                {
                    board.Line = GatherBestTexts.Line(GatherBestRules.Finish(prep, SourceYieldDecision.None), item,
                        YieldPrioritySettings.DepositFraction, load, YieldPriorityRuntime.Template, 0);
                    board.LineAt = now;
                }
                return;
            }
            SourceYieldDecision decision = board.Session.Choose(now, prep.Request, prep.Effective);
            GatherAction act = GatherBestRules.Finish(prep, decision);
            if (act.Kind == GatherActionKind.Deposit && now - board.LineAt > 8f)
            {
                board.Line = GatherBestTexts.Line(act, item, YieldPrioritySettings.DepositFraction, load,
                    YieldPriorityRuntime.Template, 0);
                board.LineAt = now;
            }
            if (act.Kind != GatherActionKind.Work) { return; }
            bool looseAction = act.Index < loose.Count;
            string line = SourceYieldTexts.Status(act.Decision, prep.Effective, request.Remainder,
                YieldPriorityRuntime.Template);
            string wellLine = GatherBestTexts.Line(act, item, YieldPrioritySettings.DepositFraction, load,
                YieldPriorityRuntime.Template, 0);
            if (wellLine.Length > 0) { line = line.Length > 0 ? line + " " + wellLine : wellLine; }
            if (looseAction)
            {
                plant = loose[act.Index];
                if (board.Loose.Note(plant.GetInstanceID(), act.Decision.Reason, YieldBypassReason.None) &&
                    act.Decision.Reason == SourceYieldReason.OnTheWay) { board.OnTheWayPicks++; }
                if ((act.Decision.Reason != SourceYieldReason.Legacy && act.Decision.Reason != SourceYieldReason.Hold &&
                     act.Decision.Reason != SourceYieldReason.NoToolSource || wellLine.Length > 0) && line.Length > 0)
                { board.Line = line; board.LineAt = now; }
                return;
            }
            plant = null;
            board.Skipped++;
            if (act.Decision.Reason != SourceYieldReason.Hold && line.Length > 0) { board.Line = line; board.LineAt = now; }
            nextScan = now + 1f;
        }

        /// <summary>
        /// Walks a fixed grid of 24 points: 3 rings at 0.28, 0.55 and 0.85 of the radius, 8
        /// bearings 45 degrees apart, starting along +z. With radius 32 the rings lie at about 9,
        /// 17.6 and 27.2 m. Each point needs a dry, loaded, walkable surface and a fully checked
        /// dry path.
        /// </summary>
        private bool SearchLoadedArea(out Vector3 destination, out string status)
        {
            destination = transform.position;
            status = PluginText.T("forage.checking_the_loaded_part_of_the_area_no");
            if (collected >= targetLimit)
            {
                searchMoving = false;
                status = PluginText.F("forage.gathering_finished_actually_picked_up_i_no",
                    Math.Min(collected, targetLimit), targetLimit);
                return false;
            }
            if (following || command <= 0L || !body.TryReadGatherTarget(command,
                    out TargetGatherFilter searchTarget, out status))
            { return false; }
            if (searchCommand != command)
            {
                searchCommand = command;
                searchCursor = 0;
                searchMoving = false;
                searchProbeAfter = 0f;
                searchPlanned = 24;
                searchVisited = searchSkipped = 0;
                searchFinished = false;
                searchPoints.Clear();
                for (int ring = 0; ring < 3; ring++)
                {
                    for (int bearing = 0; bearing < 8; bearing++)
                    {
                        float distance = scopeRadius * (ring == 0 ? 0.28f : ring == 1 ? 0.55f : 0.85f);
                        float angle = bearing * Mathf.PI / 4f;
                        Vector3 raw = anchor + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                        // Points that fail SearchSurface are dropped here and counted as skipped
                        // on the next line after the loop.
                        if (SearchSurface(raw, searchTarget?.Prefab == "Flint", out raw)) { searchPoints.Add(raw); }
                    }
                }
                // Flint searches visit the lowest points first.
                if (searchTarget?.Prefab == "Flint")
                {
                    searchPoints.Sort((Vector3 a, Vector3 b) => a.y.CompareTo(b.y));
                }
                searchSkipped = searchPlanned - searchPoints.Count;
            }
            if (searchMoving)
            {
                bool arrived = Vector3.Distance(transform.position, searchGoal) <= 2.5f;
                // A walk ends on arrival within 2.5 m, after 25 s, or when the goal's surface
                // stops qualifying. The cursor advances and the next probe waits 0.5 s.
                if (arrived || Time.unscaledTime - searchMoveBegan > 25f ||
                    !SearchSurface(searchGoal, searchTarget?.Prefab == "Flint", out _))
                {
                    searchMoving = false;
                    searchCursor++;
                    searchProbeBegan = 0f;
                    searchProbeAfter = Time.unscaledTime + 0.5f;
                    if (arrived) { searchVisited++; } else { searchSkipped++; }
                }
                else
                {
                    destination = searchGoal;
                    status = PluginText.F("forage.walking_around_the_m_area_point_picked_up",
                        scopeRadius.ToString("0"), searchCursor + 1,
                        searchPoints.Count, collected, targetLimit);
                    return true;
                }
            }
            if (searchCursor >= searchPoints.Count)
            {
                searchFinished = true;
                status = ForagingSearchReport.NoTarget(scanFacts, SearchCoverage(true),
                    scopeRadius, collected, targetLimit);
                CompanionStatusReporter.Note(this, ActivityHintKind.NothingFound, status);
                return false;
            }
            if (Time.unscaledTime < searchProbeAfter)
            {
                status = PluginText.T("forage.checking_whether_the_next_point_of_the_area_is");
                return false;
            }
            // Path probes run at most once per second. A point without a usable no-swim path of 1
            // to 64 corners ending within 1 m is retried for 10 s, then skipped.
            searchProbeAfter = Time.unscaledTime + 1f;
            Vector3 point = searchPoints[searchCursor];
            if (!SearchSurface(point, searchTarget?.Prefab == "Flint", out point)) { searchCursor++; searchSkipped++; searchProbeBegan = 0f; return false; }
            if (searchProbeBegan <= 0f) { searchProbeBegan = Time.unscaledTime; }
            if (Pathfinding.instance == null ||
                !Pathfinding.instance.GetPath(transform.position, point, searchPath, Pathfinding.AgentType.HumanoidNoSwim, true, false, false) ||
                searchPath.Count == 0 || searchPath.Count > 64 ||
                Vector3.Distance(searchPath[searchPath.Count - 1], point) > 1f)
            {
                if (Time.unscaledTime - searchProbeBegan >= 10f)
                { searchCursor++; searchSkipped++; searchProbeBegan = 0f; }
                status = PluginText.T("forage.waiting_for_the_stock_dry_path_check_skipping");
                return false;
            }
            // Checks the surface every 2 m or less along each path leg, with at most 128 samples
            // in total. A 5 m leg takes ceil(2.5) = 3 samples. Any failing sample skips the point.
            int checks = 0;
            Vector3 itinerary = transform.position;
            foreach (Vector3 leg in searchPath)
            {
                int steps = Math.Max(1,
                    (int)Math.Ceiling(Vector3.Distance(itinerary,leg)/2f));
                if (checks+steps>128){searchCursor++;searchSkipped++;searchProbeBegan=0f;return false;}
                for(int step=1;step<=steps;step++)
                {
                    if(!SearchSurface(Vector3.Lerp(itinerary,leg,(float)step/steps),searchTarget?.Prefab=="Flint",out _))
                    {searchCursor++;searchSkipped++;searchProbeBegan=0f;status=PluginText.T("forage.the_path_goes_through_water_dangerous_or");return false;}
                }
                checks+=steps; itinerary=leg;
            }
            searchGoal = point;
            searchMoving = true;
            searchMoveBegan = Time.unscaledTime;
            GetComponent<CompanionAI>()?.ResetForageNavigationForSearch();
            destination = point;
            status = PluginText.F("forage.starting_a_physical_walk_around_the_area_picked",
                collected, targetLimit);
            return true;
        }

        /// <summary>
        /// Planned and finished are reported only when the search is active. Finished also needs
        /// the search to belong to the current command.
        /// </summary>
        private ForageSearchCoverage SearchCoverage(bool active)
        {
            return new ForageSearchCoverage
            {
                Active = active, Planned = active ? searchPlanned : 0,
                Visited = searchVisited, Skipped = searchSkipped,
                Finished = active && searchFinished && searchCommand == command
            };
        }

        /// <summary>
        /// A point qualifies only in a loaded zone, within the search area of the anchor, and with
        /// a finite terrain height within 0.25 m of the solid height there. It must also be outside
        /// lava and fire areas, in the Meadows biome for flint searches, and above any liquid by
        /// more than 0.15 m.
        /// </summary>
        private bool SearchSurface(Vector3 point, bool flint, out Vector3 grounded)
        {
            grounded = point;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !Finite(point) || !zones.IsZoneLoaded(point) || !zones.GetGroundHeight(point, out float ground) ||
                !SurvivalRules.Finite(ground) ||
                !ForagingRules.WithinSearchArea(Vector3.Distance(anchor,new Vector3(point.x,ground,point.z)),scopeRadius)) { return false; }
            grounded.y = ground;
            if (!zones.GetSolidHeight(grounded, out float solid, 1000) || !SurvivalRules.Finite(solid) ||
                Mathf.Abs(ground - solid) > 0.25f ||
                (flint && Heightmap.FindBiome(grounded) != Heightmap.Biome.Meadows) ||
                zones.IsLava(grounded, false) || EffectArea.IsPointInsideArea(grounded, EffectArea.Type.Fire) != null) { return false; }
            float liquid = Floating.GetLiquidLevel(grounded, 0f, LiquidType.All);
            return SurvivalRules.Finite(liquid) && liquid < ground - 0.15f;
        }

        /// <summary>
        /// Clears the ready-drop list and the first refusal reason. Scan calls it at its start, and
        /// so do ownership changes and task adoption.
        /// </summary>
        private void ResetHarvestReceiveObservation()
        {
            harvestReceiveBlockTask = 0L;
            harvestReceiveBlockReason = "";
            harvestReadyDrops.Clear();
            harvestReadySeen = -100f;
        }

        /// <summary>
        /// Clears the scan delay; the scan itself still runs only once no target is held.
        /// </summary>
        internal void RequestHarvestRescan() { nextScan = 0f; }

        // Total stack of the fresh ready harvest drops seen by the scan.
        private long ReadyHarvestUnits()
        {
            if (Time.unscaledTime - harvestReadySeen > HarvestReadyFreshSeconds) { return 0; }
            long total = 0;
            for (int index = harvestReadyDrops.Count - 1; index >= 0; index--)
            {
                ItemDrop d = harvestReadyDrops[index];
                if (d == null || !d.gameObject.activeInHierarchy || d.m_itemData == null) { harvestReadyDrops.RemoveAt(index); }
                else { total += Math.Max(0, d.m_itemData.m_stack); }
            }
            return total;
        }

        // Number of fresh ready drops a sweep would still take.
        private int PendingSweepDrops(int stackCeiling, ItemDrop exclude = null)
        {
            if (Time.unscaledTime - harvestReadySeen > HarvestReadyFreshSeconds) { return 0; }
            int count = 0;
            for (int index = harvestReadyDrops.Count - 1; index >= 0; index--)
            {
                ItemDrop d = harvestReadyDrops[index];
                if (d == null || !d.gameObject.activeInHierarchy || d.m_itemData == null) { harvestReadyDrops.RemoveAt(index); }
                else if (!ReferenceEquals(d, exclude))
                {
                    SweepDrop d2 = new SweepDrop(d.GetInstanceID(), d.m_itemData.m_stack, Vector3.Distance(transform.position, d.transform.position), true);
                    if (HarvestSweepRules.Takes(in d2, stackCeiling)) { count++; }
                }
            }
            return count;
        }

        // Rescan delay after a pickup, shorter while ready drops remain.
        private float SweepRescanDelay(ItemDrop picked)
        {
            return HarvestSweepRules.RescanDelay(command > 0L ? PendingSweepDrops(
                collected < targetLimit ? Quota - collected : 0, picked) : 0);
        }

        // Records ready harvest drops, or the reason the first one cannot be received.
        private void ObserveHarvestReceiveBlock(ItemDrop item)
        {
            if (following || command <= 0L ||
                !body.TryReadHarvestPlan(command, out ForageHarvestPlan plan, out _) || plan == null ||
                !NativePickupCapacity.ValidItem(item.m_itemData) || item.m_itemData.m_shared.m_questItem ||
                item.m_itemData.m_dropPrefab.name != plan.Prefab || !ScopeAllows(item) || !Visible(item)) { return; }
            ZNetView netView = item.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid() || netView.GetZDO().m_uid == ZDOID.None) { return; }
            string reason = !ForagingRules.StackFitsTask(collected, plan.Limit, item.m_itemData.m_stack)
                ? PluginText.F("forage.harvesting_suspended_the_ready_stack_of_is",
                    item.m_itemData.m_stack, plan.Prefab, Quota - collected)
                : !ForagingRules.CanReceive(collected, item.m_itemData.m_stack, body.GetInventory().GetTotalWeight(),
                    item.m_itemData.GetWeight(1), 0f, 0f, plan.Radius, body.MaxCarryWeight()) ||
                  !NativePickupCapacity.CanAccept(body.GetInventory(), item.m_itemData, item.m_itemData.m_stack)
                ? PluginText.F("forage.harvesting_suspended_the_ready_stack_of_does_not", plan.Prefab) : "";
            if (reason.Length == 0)
            {
                // A drop still inside its block cooldown is not counted as ready.
                if (blocked.TryGetValue(item.GetInstanceID(), out float refusedUntil) &&
                    Time.unscaledTime < refusedUntil) { return; }
                if (harvestReadyDrops.Count < 32 && !harvestReadyDrops.Contains(item))
                { harvestReadyDrops.Add(item); harvestReadySeen = Time.unscaledTime; }
                return;
            }
            if (!string.IsNullOrEmpty(harvestReceiveBlockReason)) { return; }
            harvestReceiveBlockTask = command;
            harvestReceiveBlockReason = reason;
        }

        /// <summary>
        /// Gate checked before each native harvest strike. It needs the active plan's task, no
        /// recorded receive refusal, remaining quota, no limit hold, a valid native result item and
        /// room for at least one unit. Strikes also pause while ready drops should be swept first.
        /// </summary>
        internal bool CanContinueNativeHarvest(out string reason)
        {
            reason = PluginText.T("forage.the_ability_to_receive_the_harvest_result_is_not");
            if (view == null || !view.IsValid() || !view.IsOwner() || body == null) { return false; }
            ZDO zdo = view.GetZDO();
            long requested = zdo.GetLong("lc_forage_requested_command", 0L);
            if (!body.TryReadHarvestPlan(requested, out ForageHarvestPlan plan, out reason) || plan == null) { return false; }
            if (harvestReceiveBlockTask == requested && harvestReceiveBlockReason.Length > 0)
            { reason = harvestReceiveBlockReason; return false; }
            // An observation from another task is discarded, so its reasons and ready drops do not
            // leak into this task.
            if (harvestReceiveBlockTask != requested) { ResetHarvestReceiveObservation(); }
            int earned = zdo.GetInt("lc_forage_collected", -1);
            if (earned < 0 || earned >= plan.Limit)
            { reason = PluginText.T("forage.there_is_no_confirmed_remainder_of_the_task_for"); return false; }
            if (GatherLimitRuntime.HoldsAtLimit(body, requested, plan.Prefab, out string limitReason))
            { reason = limitReason; return false; }
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(plan.Prefab);
            ItemDrop prefabItem = prefab?.GetComponent<ItemDrop>();
            if (prefabItem == null)
            { reason = PluginText.T("forage.the_native_description_of_the_harvest_result_is"); return false; }
            ItemDrop.ItemData proof = prefabItem.m_itemData.Clone();
            proof.m_dropPrefab = prefab;
            if (!NativePickupCapacity.ValidItem(proof) || proof.m_shared.m_questItem)
            { reason = PluginText.T("forage.the_native_description_of_the_harvest_result"); return false; }
            // At least one unit of the result must fit before another strike.
            if (!ForagingRules.CanReceive(earned, 1, body.GetInventory().GetTotalWeight(), proof.GetWeight(1),
                    0f, 0f, plan.Radius, body.MaxCarryWeight()) ||
                !NativePickupCapacity.CanAccept(body.GetInventory(), proof, 1))
            {
                // When even one unit does not fit, a junk cleanup is attempted first, and its
                // reason is reported in place of the refusal.
                if (GatherJunkRuntime.TryCleanup(body, plan.Prefab, out string cleanupReason))
                { reason = cleanupReason; return false; }
                reason = PluginText.F("forage.harvesting_suspended_i_cannot_take_even_one_unit", plan.Prefab);
                return false;
            }
            // Ready drops nearby are picked up before the next strike.
            long ready = ReadyHarvestUnits();
            bool holdForSweep =
                HarvestQuotaRules.Decide(plan.Limit, earned, ready) == HarvestStrikeDecision.HoldPickupPending;
            int dropsRemaining = PendingSweepDrops(earned < plan.Limit ? Quota - earned : 0, null);
            if (holdForSweep || dropsRemaining > 0)
            {
                // The hold timer restarts whenever the task or the confirmed count changes, so
                // each successful pickup grants a fresh window of up to 45 s.
                if (harvestHoldTask != requested || harvestHoldCollected != earned || harvestHoldSince < 0f)
                {
                    harvestHoldTask = requested; harvestHoldCollected = earned;
                    harvestHoldSince = Time.unscaledTime;
                }
                // The hold is bounded, so a drop that never gets picked up
                // does not stall the harvest forever.
                if (HarvestSweepRules.HoldStrikes(holdForSweep ? Math.Max(1, dropsRemaining) : dropsRemaining,
                    Time.unscaledTime - harvestHoldSince, HarvestHoldMaximumSeconds)) { reason = holdForSweep
                        ? PluginText.F("forage.there_is_enough_ready_nearby_for_the_quota_of_no", plan.Prefab,
                            earned, ready, plan.Limit)
                        : PluginText.F("forage.my_own_dropped_pcs_lie_nearby_first_i_pick", plan.Prefab,
                            dropsRemaining, earned, plan.Limit); return false; }
            }
            else { harvestHoldSince = -1f; harvestHoldCollected = -1; }
            reason = "";
            return true;
        }
    }
}
