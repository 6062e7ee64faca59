/*
 * Keeps one companion's economy state and carries out container transfers, crafting, gear upgrades
 * and fireplace refuels as bounded steps on the companion's inventory. The state holds container
 * grants, craft permissions, a task queue, one pending journal and work receipts; it is loaded
 * lazily from the companion's network object by Ready() and written back by Flush(). Owner
 * commands pass Authorized, change the state and flush it, while a supervisor calls Evaluate each
 * tick for a destination, a status and one step of the active task. Each inventory change goes
 * Prepare (save a journal as Pending), then Commit (mutate with rollback, compare with the
 * journal, save inventories, write receipts, confirm), and RecoverPending completes a journal left
 * behind by an interruption. Refuels keep their own write-ahead record under a separate key and
 * are gated on that record being settled.
 */
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Owner-gated authority and execution for container logistics.</summary>
    public sealed class CompanionEconomy : MonoBehaviour
    {
        /// <summary>
        /// Key on the companion's ZDO holding the encoded economy state; Ready decodes it once per
        /// ownership period and Flush overwrites it on every save.
        /// </summary>
        internal const string StateKey = "lc_economy_v1";
        /// <summary>
        /// Flush copies the previous state bytes here only when a save actually changes them, so
        /// repeated identical flushes keep the last differing copy.
        /// </summary>
        private const string BackupKey = "lc_economy_backup_v1";
        /// <summary>
        /// Receipt key on the companion's ZDO set to a journal's Operation id by
        /// AcknowledgeInventories; RecoverPending reads it to tell a finished write from one that
        /// never reached this side.
        /// </summary>
        private const string ActorOperationReceipt = "lc_economy_inventory_operation";
        /// <summary>
        /// Same receipt as ActorOperationReceipt, but written on the container's ZDO, so recovery
        /// can check both sides of a transfer on their own.
        /// </summary>
        private const string ContainerOperationReceipt = "lc_economy_container_operation";
        /// <summary>
        /// Reflection handle for Container.CheckAccess(long); GameAccess invokes it with the
        /// commander's player id and treats any exception as no access.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ContainerAccess = AccessTools.Method(
            typeof(Container), "CheckAccess", new[] { typeof(long) });
        /// <summary>
        /// Reflection handle for Container.Load; it is invoked before a container's items are
        /// counted or moved, and any exception it raises makes the caller block, refuse or report
        /// an unknown count.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ContainerLoad = AccessTools.Method(typeof(Container), "Load");
        /// <summary>
        /// Companion body: its inventory, commander, death, mode and persistence flags feed almost
        /// every check here.
        /// </summary>
        private CompanionHumanoid body;
        private ZNetView view;
        /// <summary>
        /// Null until Ready loads it; cleared whenever ownership is lost so the next owner period
        /// rereads the saved bytes.
        /// </summary>
        private EconomyState state;
        /// <summary>
        /// Set before the load attempt, so a load that throws is not retried every tick; only an
        /// ownership change clears it and allows a fresh load.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Re-entrancy guard for Flush, cleared in its finally block.
        /// </summary>
        private bool saving;
        /// <summary>
        /// Whether the previous Ready call saw this client as owner; a false-to-true transition
        /// discards the in-memory state, clears Failed and forces a reload.
        /// </summary>
        private bool previousOwner;
        /// <summary>
        /// Pause between transfer steps: set to 0.5 seconds after each committed transfer and
        /// counted down by dt in Evaluate.
        /// </summary>
        private float actionDelay;
        /// <summary>
        /// Accumulates dt while a craft or upgrade waits for its craft duration; zeroed whenever a
        /// task is blocked, interrupted, cancelled, resumed or finished a unit.
        /// </summary>
        private float craftTimer;
        /// <summary>
        /// Countdown in seconds that throttles Update so it tries to publish work receipts at most
        /// once per second.
        /// </summary>
        private float memoryRetry;
        /// <summary>
        /// Copy of the last refuel-record bytes decoded by BaseKeepingWalHeld; together with the
        /// world and companion id below it lets later calls reuse refuelWalHeld without decoding
        /// again.
        /// </summary>
        private byte[] refuelWalCache;
        private string refuelWalNpc = "";
        private long refuelWalWorld;
        private bool refuelWalHeld;
        /// <summary>
        /// Search radius in metres for chain crafting, station-craft candidates and upgrade
        /// stations; the legacy craft path uses 4 metres instead.
        /// </summary>
        internal const float ChainStationRange = 60f;
        /// <summary>
        /// Cap on craft permissions the chain and upgrade queues may add; with 8 already present a
        /// new prefab is refused rather than added.
        /// </summary>
        internal const int MaximumChainPermissions = 8;
        /// <summary>
        /// Prefab name prefix that GoalLoopIsStagingChest requires of a staging chest's Piece
        /// object.
        /// </summary>
        internal const string StagingPrefab = "piece_chest_wood";
        /// <summary>
        /// Ids of craft tasks that must run through EvaluateChainCraft even when the item also
        /// passes LegacyCraft; held in memory only, so the set is empty again for tasks loaded
        /// after a restart.
        /// </summary>
        private readonly HashSet<string> chainTasks = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Holds ChainAbort requests that arrived while the state was not ready or a journal was
        /// pending; ChainSettleDeferred applies them later.
        /// </summary>
        private readonly DeferredTaskAborts deferredAborts = new DeferredTaskAborts();
        /// <summary>
        /// True while EvaluateChainUpgrade has unequipped the item it is upgrading; Reequip and the
        /// post-commit equip use it to decide whether to equip again.
        /// </summary>
        private bool upgradeUnequipped;
        /// <summary>
        /// Lets Ready pass while the body is dead, but only for the span of SettleForDeath.
        /// </summary>
        private bool deathSettlement;

        /// <summary>
        /// Once set, Ready returns false and all work stops until an ownership transition clears
        /// it.
        /// </summary>
        public bool Failed { get; private set; }
        public bool ReadyForControl => Ready();
        public string LastReason { get; private set; } = "";
        public float InteractionStopDistance { get; private set; } = 1.5f;
        /// <summary>
        /// Null-safe views of the state: no task and no events while the state is not loaded.
        /// </summary>
        public EconomyTask ActiveTask => state?.Active;
        public string[] RecentEvents => state?.Events.ToArray() ?? System.Array.Empty<string>();
        /// <summary>Whether owner-enabled autonomous routines are on.</summary>
        public bool Autonomous => state?.Autonomous ?? false;
        /// <summary>True when loaded or saved state holds a prepared journal.</summary>
        public bool HasPendingOperation =>
            state != null ? state.Pending != null :
            view != null && view.IsValid() &&
                EconomyCodec.RequiresRetainedDeath(view.GetZDO().GetByteArray(StateKey),
                    ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L, view.GetZDO().GetString("lc_id", ""));
        /// <summary>
        /// Reports true when the economy has failed or a journal is pending; when the state is not
        /// loaded, HasPendingOperation decodes the saved bytes through
        /// EconomyCodec.RequiresRetainedDeath, so the answer exists even before Ready succeeds.
        /// </summary>
        public bool RequiresRetainedDeath => Failed || HasPendingOperation;

        /// <summary>
        /// Caches sibling components once; later code uses body without a null check, so the
        /// component is expected on the same object.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// On a client that does not own the companion, drops all in-memory state so nothing stale
        /// is saved and the next owner period reloads; on the owner it retries publishing confirmed
        /// work.
        /// </summary>
        private void Update()
        {
            // A view that is null or invalid skips this reset and falls through to the throttled
            // publish, where Ready returns false.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                previousOwner = false;
                loaded = false;
                state = null;
                craftTimer = 0;
                memoryRetry = 0;
                return;
            }
            // Counts down toward zero, e.g. 1.0 minus dt 0.016 per frame reaches 0 after about 63
            // frames, then the next ready frame publishes and restarts the one-second wait.
            memoryRetry = System.Math.Max(0f, memoryRetry - Time.deltaTime);
            if (memoryRetry == 0f && Ready())
            {
                memoryRetry = 1f;
                if (state.WorkReceipts.Count > 0)
                    PublishConfirmedWork();
            }
        }

        /// <summary>
        /// Central gate for every operation: requires ownership, resets on a new ownership period,
        /// checks that the local player is the living commander in a session without peer
        /// connections, and lazily decodes the state once.
        /// </summary>
        private bool Ready()
        {
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                previousOwner = false;
                loaded = false;
                return false;
            }
            // First ready call after gaining ownership: forget everything from a previous period
            // so the saved bytes are the only source of truth.
            if (!previousOwner)
            {
                loaded = false;
                state = null;
                Failed = false;
                craftTimer = 0f;
            }
            previousOwner = true;
            // Refuses while the body is not state-ready, the local player is missing, dead or not
            // the commander, any peer is connected, the body is dead outside SettleForDeath, or
            // the body or survival layer has failed; these refusals leave loaded and Failed
            // unchanged.
            if (!body.StateReady || ZNet.instance == null || Player.m_localPlayer == null ||
                Player.m_localPlayer.IsDead() || Player.m_localPlayer.GetPlayerID() != body.Commander ||
                ZNet.instance.GetPeerConnections() != 0 || body.IsDead() && !deathSettlement ||
                body.PersistenceError || body.Survival.Failed) return false;
            if (!loaded)
            {
                // Marked before decoding so a load that throws is reported once through Failed
                // instead of being retried every tick.
                loaded = true;
                try
                {
                    long world = ZNet.instance.GetWorldUID();
                    string npc = view.GetZDO().GetString("lc_id", "");
                    // A zero world id or empty companion id cannot match a saved state, so loading
                    // stops here; the catch below turns it into Failed with a reason.
                    if (world == 0 || npc.Length == 0) throw new System.InvalidOperationException("Economy identity unavailable");
                    byte[] bytes = view.GetZDO().GetByteArray(StateKey);
                    state = EconomyCodec.Load(bytes, world, npc);
                    // A task that was Running when saved is marked as a system interruption, so it
                    // is not resumed blindly after a reload; ResumeAfterInterruption must recheck
                    // its rights first.
                    if (state.Active != null && state.Active.Status == EconomyTaskStatus.Running)
                    {
                        state.Active.Status = EconomyTaskStatus.Interrupted;
                        state.Active.SystemInterruption = true;
                        state.Active.Reason = EconomyLiveText.Get("eco.eco.loading_step");
                    }
                }
                catch (System.Exception ex) { Failed = true; LastReason = EconomyLiveText.Format("eco.eco.stopped", ex.Message); }
            }
            // True only after a successful load and while nothing has failed since.
            return !Failed && state != null;
        }

        /// <summary>
        /// Owner commands require a ready state, no pending journal, the given player being the
        /// local player and commander, and the body allowing local interaction.
        /// </summary>
        private bool Authorized(Player player) =>
            Ready() && !HasPendingOperation && player != null && player == Player.m_localPlayer &&
            player.GetPlayerID() == body.Commander && body.CanInteractLocally();

        /// <summary>Stores a sanitized local Chest grant and who may use this container, but never transfers items.</summary>
        public bool GrantContainer(Player player, Container container, EconomyContainerRights rights, string[] allowedPrefabs, int reserve = 0,
            bool takeAny = false, bool depositAny = false)
        {
            // Rejects bad input before touching state: rights must be non-zero and use only the
            // three low bits (a value of 8 fails the ~7 mask), reserve must be 0 to 1000, and up
            // to 32 prefab names are allowed, each non-blank, at most 128 characters and known to
            // ObjectDB, in a combination EconomyGrantItems.Storable accepts.
            if (!Authorized(player) || container == null || ObjectDB.instance == null || rights == EconomyContainerRights.None ||
                ((int)rights & ~7) != 0 || reserve < 0 ||
                reserve > 1000 || allowedPrefabs == null || allowedPrefabs.Length > 32 ||
                !EconomyGrantItems.Storable(allowedPrefabs, rights, takeAny, depositAny) ||
                allowedPrefabs.Any(p => string.IsNullOrWhiteSpace(p) || p.Length > 128 || ObjectDB.instance.GetItemPrefab(p) == null)) return false;
            // This local shadows the companion's view field and refers to the container's own
            // network view.
            var view = ContainerView(container);
            // The container must be owned by this client, not in use, within 3 metres of the
            // granting player, visible from the companion's eye and open to the commander under
            // the game's access rules.
            if (view == null || !view.IsValid() || !view.IsOwner() || Busy(container, view) ||
                Vector3.Distance(player.transform.position, container.transform.position) > 3f ||
                !Visible(container) || !GameAccess(container)) return false;
            // Grants are keyed by the container's ZDOID, so granting the same chest again edits
            // the existing grant instead of adding a second.
            var id = view.GetZDO().m_uid;
            var grant = state.Grants.FirstOrDefault(x => x.User == id.UserID && x.Id == id.ID);
            if (grant == null)
            {
                // At most 32 grants; a 33rd new container is refused while edits to existing
                // grants still go through.
                if (state.Grants.Count >= 32) return false;
                grant = new EconomyGrant { User = id.UserID, Id = id.ID };
                state.Grants.Add(grant);
            }
            // Rights, reserve and position are replaced, and the item list is rebuilt from
            // scratch, so a new grant never inherits items from the old one.
            grant.Rights = rights; grant.Reserve = reserve;
            var pos = container.transform.position; grant.X = pos.x; grant.Y = pos.y; grant.Z = pos.z;
            grant.Items.Clear();
            grant.Items.AddRange(EconomyGrantItems.Stored(allowedPrefabs, rights, takeAny, depositAny));
            state.Record("grant " + grant.Key + " " + rights + (grant.TakesAny ? " take-any" : "") +
                (grant.DepositsAny ? " deposit-any" : ""));
            // Diagnostics are recorded only when the save succeeded; the return value reports
            // whether Flush failed.
            Flush();
            if (!Failed)
                CompanionDiagnostics.Record(body, "chest-grant", "chest " + grant.Key + " rights=" + rights +
                    " take-any=" + grant.TakesAny + " deposit-any=" + grant.DepositsAny +
                    " named=" + EconomyGrantItems.Listed(grant.Items).Count + " reserve=" + grant.Reserve);
            return !Failed;
        }

        /// <summary>Removes one container's playable rights and any work using it.</summary>
        public bool RevokeContainer(Player player, ZDOID id)
        {
            // Removing a grant does not touch tasks here; a task still naming the container blocks
            // in Evaluate when its grant lookup returns nothing.
            if (!Authorized(player)) return false;
            int removed = state.Grants.RemoveAll(g => g.User == id.UserID && g.Id == id.ID);
            // Nothing is recorded or saved when no grant matched, and the method then returns
            // false.
            if (removed > 0) { state.Record("revoke " + id); Flush(); }
            return removed > 0;
        }

        /// <summary>Changes whether this companion may craft an item.</summary>
        public bool SetCraftPermission(Player player, string prefab, bool permitted)
        {
            // The item must pass EconomyRules.SupportedCraft, and PermitCraft may itself refuse
            // the change, in which case nothing is recorded or saved.
            if (!Authorized(player) || !EconomyRules.SupportedCraft(prefab) || !state.PermitCraft(prefab, permitted)) return false;
            state.Record("craft-permission " + prefab + " " + permitted); Flush();
            return !Failed;
        }

        /// <summary>Owner-only autonomous routines; disabled by default.</summary>
        public bool SetAutonomy(Player player, bool allowed)
        {
            if (!Authorized(player)) return false;
            // Only flips the flag; Evaluate picks autonomous deposit tasks while it is on and
            // nothing is active.
            state.Autonomous = allowed; state.Record("autonomy " + allowed); Flush();
            return !Failed;
        }

        /// <summary>
        /// Take and Deposit share one validation path and differ only in the right the grant must
        /// hold.
        /// </summary>
        public bool QueueTake(Player player, ZDOID id, string prefab, int amount) =>
            QueueTransfer(player, id, prefab, amount, EconomyTaskKind.Take);

        public bool QueueDeposit(Player player, ZDOID id, string prefab, int amount) =>
            QueueTransfer(player, id, prefab, amount, EconomyTaskKind.Deposit);

        /// <summary>
        /// Queues a transfer of 1 to 1000 units after checking that the grant exists and allows the
        /// needed right for that prefab; the state is saved only when Enqueue accepts the task.
        /// </summary>
        private bool QueueTransfer(Player player, ZDOID id, string prefab, int amount, EconomyTaskKind kind)
        {
            // Authorized also refuses while a journal is pending, so no new work is queued until
            // recovery finishes.
            if (!Authorized(player) || amount < 1 || amount > 1000) return false;
            var grant = state.Grants.FirstOrDefault(x => x.User == id.UserID && x.Id == id.ID);
            var rights = kind == EconomyTaskKind.Take ? EconomyContainerRights.Take : EconomyContainerRights.Deposit;
            if (grant == null || !grant.Allows(rights, prefab)) return false;
            var accepted = state.Enqueue(new EconomyTask {
                Author = player.GetPlayerID(), Created = System.DateTime.UtcNow.Ticks, Kind = kind,
                ContainerUser = id.UserID, ContainerId = id.ID, Item = prefab, Requested = amount,
                Status = EconomyTaskStatus.Accepted });
            if (accepted) Flush();
            return accepted && !Failed;
        }

        /// <summary>
        /// Crafts are queued as 1 to 10 batches, and only for items that already have a stored
        /// craft permission; this path never adds a permission.
        /// </summary>
        public bool QueueCraft(Player player, string prefab, int batches = 1)
        {
            if (!Authorized(player) || batches < 1 || batches > 10 || !EconomyRules.SupportedCraft(prefab) ||
                !state.CraftPermissions.Contains(prefab)) return false;
            var accepted = state.Enqueue(new EconomyTask {
                Author = player.GetPlayerID(), Created = System.DateTime.UtcNow.Ticks, Kind = EconomyTaskKind.Craft,
                Item = prefab, Requested = batches, Status = EconomyTaskStatus.Accepted });
            if (accepted) Flush();
            return accepted && !Failed;
        }

        /// <summary>Stops using the workstation but preserves progress and any journaled result.</summary>
        public void Interrupt(string reason) { InterruptTask(reason, false); }

        /// <summary>Pauses the task as a system interruption that may be resumed automatically.</summary>
        public void Suspend(string reason) { InterruptTask(reason, true); }

        /// <summary>
        /// Marks the active task interrupted and records whether it was a system pause; a task
        /// already blocked or interrupted keeps its first reason and flag.
        /// </summary>
        private void InterruptTask(string reason, bool automatic)
        {
            if (!Ready() || state.Active == null || state.Active.Status == EconomyTaskStatus.Blocked ||
                state.Active.Status == EconomyTaskStatus.Interrupted) return;
            state.Active.Status = EconomyTaskStatus.Interrupted;
            state.Active.SystemInterruption = automatic;
            state.Active.Reason = reason;
            // The craft timer restarts, so a resumed craft waits its full duration again.
            craftTimer = 0f;
            state.Record("interrupted " + state.Active.Id + " " + reason);
            Flush();
        }

        /// <summary>Restarts only an authorized task whose pause was a system interruption.</summary>
        public bool ResumeAfterInterruption()
        {
            // Only a system interruption is resumed automatically; a user interruption, a missing
            // task or a pending journal makes this return false.
            if (!Ready() || state.Pending != null || state.Active == null ||
                state.Active.Status != EconomyTaskStatus.Interrupted || !state.Active.SystemInterruption) return false;
            var task = state.Active;
            // Rechecks the task before resuming: its author must still be the commander, and a
            // craft needs its permission while a transfer needs a grant that still allows the
            // right for its item; if not, the task is blocked instead.
            if (task.Author != body.Commander ||
                (task.Kind == EconomyTaskKind.Craft ? !state.CraftPermissions.Contains(task.Item) : !state.Grants.Any(
                    g => g.User == task.ContainerUser && g.Id == task.ContainerId && g.Allows(task.Kind == EconomyTaskKind.Take
                        ? EconomyContainerRights.Take : EconomyContainerRights.Deposit, task.Item))))
            {
                Block(task, EconomyLiveText.Get("eco.eco.permission_changed"), out _); return false;
            }
            // Accepted rather than Running: Evaluate sets Running itself on its next tick.
            task.Status = EconomyTaskStatus.Accepted; task.SystemInterruption = false; task.Reason = "";
            state.Record("resumed " + task.Id); Flush();
            return !Failed;
        }

        /// <summary>
        /// Cancels whatever task is active; refused while a journal is pending, because that
        /// journal's result must be recovered first.
        /// </summary>
        public bool CancelActive(Player player)
        {
            if (!Authorized(player) || state.Active == null || state.Pending != null) return false;
            var task = state.Active;
            task.Status = EconomyTaskStatus.Cancelled;
            task.Reason = EconomyLiveText.Get("eco.eco.cancelled");
            craftTimer = 0f;
            state.Record("cancelled " + task.Id);
            Flush(); return !Failed;
        }

        /// <summary>
        /// Sets the active task back to Accepted whatever its status was, clearing the reason, the
        /// system-interruption flag and the attempt count; refused while a journal is pending.
        /// </summary>
        public bool ResumeActive(Player player)
        {
            if (!Authorized(player) || state.Active == null || state.Pending != null) return false;
            state.Active.Status = EconomyTaskStatus.Accepted;
            state.Active.SystemInterruption = false;
            state.Active.Reason = "";
            state.Active.Attempts = 0;
            craftTimer = 0f;
            Flush(); return !Failed;
        }

        /// <summary>Persists state to the owned companion without dropping the previous copy.</summary>
        public void Flush()
        {
            // The guard stops nested saves, and a state that is not ready is never written, so a
            // failed or non-owner companion leaves the saved bytes untouched.
            if (saving || !Ready()) return;
            saving = true;
            try
            {
                byte[] saved = EconomyCodec.Encode(state);
                byte[] previous = view.GetZDO().GetByteArray(StateKey);
                // The old bytes go to the backup key only when they differ from the new encoding,
                // so the backup always holds the last differing save.
                if (previous != null && !EconomyRules.Same(previous, saved)) view.GetZDO().Set(BackupKey, previous);
                view.GetZDO().Set(StateKey, saved);
            }
            catch (System.Exception ex) { Failed = true; LastReason = EconomyLiveText.Format("eco.eco.save_failure", ex.Message); }
            finally { saving = false; }
        }

        /// <summary>Advances one bounded logistics task. The host supervisor performs movement.</summary>
        public bool Evaluate(float dt, out Vector3 destination, out string status)
        {
            // Defaults for every early return: stay in place and report waiting.
            destination = transform.position; status = EconomyLiveText.Get("eco.eco.waiting");
            // Reset each tick; the craft, upgrade and shelter paths may lower or raise it for the
            // supervisor's approach.
            InteractionStopDistance = 1.5f;
            if (!Ready()) { status = Failed ? LastReason : EconomyLiveText.Get("eco.eco.not_ready"); return false; }
            // dt must be finite and between 0 and 1 second; a larger or negative step is refused
            // without changing state.
            if (!EconomyRules.Finite(dt) || dt < 0 || dt > 1) { status = EconomyLiveText.Get("eco.eco.bad_step"); return false; }
            // Unpublished receipts stop new work; a receipt that cannot be saved or confirmed
            // holds everything until it is.
            if (!PublishConfirmedWork()) { status = LastReason; return false; }
            // A pending journal is recovered before any other task runs.
            if (state.Pending != null) return RecoverPending(out destination, out status);
            // Autonomy only adds a task while nothing is active, so an owner task is never
            // displaced.
            if (state.Active == null && state.Autonomous) SelectAutonomousTask();
            var task = state.Active;
            if (task == null) { status = EconomyLiveText.Get("eco.eco.no_work"); return false; }
            // Blocked and interrupted tasks are not run; their stored reason becomes the status.
            if (task.Status == EconomyTaskStatus.Blocked || task.Status == EconomyTaskStatus.Interrupted)
            { status = task.Reason; return false; }
            // A task written by an earlier commander is blocked rather than run for the new one.
            if (task.Author != body.Commander) return Block(task, EconomyLiveText.Get("eco.eco.author_gone"), out status);
            actionDelay = System.Math.Max(0f, actionDelay - dt);
            task.Status = EconomyTaskStatus.Running;
            // Dispatch order: upgrades first, then station crafting when its runtime is on, then
            // legacy crafting for items that pass LegacyCraft and are not chain tasks, and chain
            // crafting for every other craft; anything else is a transfer.
            if (EconomyRules.UpgradeTask(task)) return EvaluateChainUpgrade(task, dt, out destination, out status);
            if (StationCraftRuntimeEnabled && task.Kind == EconomyTaskKind.Craft)
                return EvaluateStationCraft(task, dt, out destination, out status);
            if (task.Kind == EconomyTaskKind.Craft)
                return EconomyRules.LegacyCraft(task.Item) && !chainTasks.Contains(task.Id)
                    ? EvaluateCraft(task, dt, out destination, out status)
                    : EvaluateChainCraft(task, dt, out destination, out status);
            // Transfer path: the grant and the live container are both looked up again each tick,
            // so a revoke or a destroyed chest blocks the task.
            var grant = state.Grants.FirstOrDefault(g => g.User == task.ContainerUser && g.Id == task.ContainerId);
            var container = Resolve(task.ContainerUser, task.ContainerId);
            if (grant == null) return Block(task, EconomyLiveText.Get("eco.eco.grant_revoked"), out status);
            if (!container) return Block(task, EconomyLiveText.Get("eco.eco.container_gone"), out status);
            destination = container.transform.position;
            // While farther than 2.5 metres the method returns true, which tells the supervisor to
            // move toward the container.
            if (Vector3.Distance(transform.position, destination) > 2.5f)
            { status = EconomyLiveText.Format("eco.eco.going_to_container", task.Item); return true; }
            var view = ContainerView(container);
            var needed = task.Kind == EconomyTaskKind.Take ? EconomyContainerRights.Take : EconomyContainerRights.Deposit;
            // Rechecks the grant's right for the item, ownership, busy state, game access,
            // visibility and distance through EconomyRules.CanAccess before any read.
            if (!EconomyRules.CanAccess(grant, needed, task.Item,
                view != null && view.IsValid() && view.IsOwner(), view != null && Busy(container, view),
                GameAccess(container), Visible(container), Vector3.Distance(transform.position, destination)))
                return Block(task, EconomyLiveText.Get("eco.eco.container_unavailable"), out status);
            // The container is loaded before its items are read; a failure blocks the task with
            // the exception's innermost message.
            try { ContainerLoad.Invoke(container, System.Array.Empty<object>()); }
            catch (System.Exception ex) { return Block(task, EconomyLiveText.Format("eco.eco.container_read_failed", ex.GetBaseException().Message), out status); }
            // Waits out the delay after the access checks, so a container that becomes unavailable
            // blocks even during the pause.
            if (actionDelay > 0f) { status = EconomyLiveText.Get("eco.eco.moving_items"); return false; }
            var actor = body.GetInventory(); var box = container.GetInventory();
            // Take moves chest to companion, Deposit moves companion to chest.
            var source = task.Kind == EconomyTaskKind.Take ? box : actor; var dest = task.Kind == EconomyTaskKind.Take ? actor : box;
            // Only the first eligible stack of the item is used, so one tick moves at most one
            // stack's worth.
            var item = source.GetAllItems().FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == task.Item);
            int reserve = task.Kind == EconomyTaskKind.Take ? grant.Reserve : 0;
            // The amount is the smallest of units still owed, the first stack's size and what
            // EconomyRules.Available leaves above the reserve; e.g. 30 owed with a first stack of
            // 20 gives at most 20 this step. Reserve applies only to takes.
            int amount = System.Math.Min(task.Requested - task.Completed,
                System.Math.Min(item?.m_stack ?? 0, EconomyRules.Available(EconomyInventory.Count(source, task.Item), reserve)));
            // Nothing movable, e.g. only the reserve is left or no eligible stack exists, blocks
            // the task.
            if (amount == 0) return Block(task, EconomyLiveText.Format("eco.eco.no_remainder", task.Item), out status);
            // Limits the amount to what the destination inventory can hold of this item.
            amount = System.Math.Min(amount, EconomyInventory.Capacity(dest, item));
            if (task.Kind == EconomyTaskKind.Take)
            {
                // Takes keep the companion at or below 300 weight: at 280 carried and 3 per unit,
                // floor(20 / 3) = 6 units fit; non-finite, negative or already-over weights block.
                float actorWeight = actor.GetTotalWeight(), unitWeight = item.GetWeight(1);
                if (!EconomyRules.Finite(actorWeight) || !EconomyRules.Finite(unitWeight) || actorWeight < 0 ||
                    actorWeight > 300 || unitWeight < 0) return Block(task, EconomyLiveText.Get("eco.eco.bad_weight"), out status);
                if (unitWeight > 0) amount = System.Math.Min(amount, (int)System.Math.Floor((300 - actorWeight) / unitWeight));
            }
            if (amount == 0) return Block(task, EconomyLiveText.Get("eco.eco.no_capacity_next"), out status);
            // Performs the transfer on copies first; if the copies do not end as expected the task
            // blocks before either real inventory changes.
            var actorAfter = EconomyInventory.Copy(actor); var containerAfter = EconomyInventory.Copy(box);
            if (!EconomyInventory.Transfer(task.Kind == EconomyTaskKind.Take ? containerAfter : actorAfter,
                task.Kind == EconomyTaskKind.Take ? actorAfter : containerAfter, task.Item, amount, reserve))
                return Block(task, EconomyLiveText.Get("eco.eco.merge_loss"), out status);
            // Prepare saves the journal with the copies' images as the expected result; a null
            // journal means it was not saved, and the task stays running to retry next tick.
            var journal = Prepare(task, amount, actor, actorAfter, box, containerAfter);
            if (journal == null) { status = LastReason; return false; }
            // Commit repeats the same transfer on the live inventories and compares them with the
            // journal; a false result blocks the task, while progress is only counted inside
            // Commit.
            if (!Commit(journal, container, () => EconomyInventory.Transfer(source, dest, task.Item, amount, reserve)))
                return Block(task, EconomyLiveText.Get("eco.eco.transfer_failed"), out status);
            // A half-second pause before the next stack.
            actionDelay = 0.5f;
            status = EconomyLiveText.Format("eco.eco.confirmed", task.Completed, task.Requested, task.Item);
            // Returns false because no movement is needed once the items are moved.
            return false;
        }

        /// <summary>
        /// Blocks a task and saves that fact; it always returns false so callers can return its
        /// result directly.
        /// </summary>
        private bool Block(EconomyTask task, string reason, out string status)
        {
            task.Status = EconomyTaskStatus.Blocked; task.Reason = reason;
            craftTimer = 0f;
            LastReason = reason; state.Record("blocked " + task.Id + " " + reason); Flush();
            status = reason; return false;
        }

        /// <summary>
        /// Picks one deposit chore: for each deposit grant within 20 metres and visible, the first
        /// autonomously unloadable prefab the companion carries becomes a task for up to 100 units.
        /// </summary>
        private void SelectAutonomousTask()
        {
            foreach (var grant in state.Grants)
            {
                if ((grant.Rights & EconomyContainerRights.Deposit) == 0) continue;
                var container = Resolve(grant.User, grant.Id);
                if (!container || Vector3.Distance(transform.position, container.transform.position) > 20f || !Visible(container)) continue;
                // ChestRightGoods.Basic is passed to AutonomousUnload as the goods scope for this
                // selection.
                foreach (var prefab in EconomyGrantItems.AutonomousUnload(grant.Items, grant.Rights,
                    ChestRightGoods.Basic))
                {
                    // Marker entries are not real prefabs and are skipped.
                    if (EconomyGrantItems.IsMarker(prefab)) continue;
                    int held = EconomyInventory.Count(body.GetInventory(), prefab);
                    if (held > 0)
                    {
                        state.Enqueue(new EconomyTask {
                            Author = body.Commander, Created = System.DateTime.UtcNow.Ticks,
                            Kind = EconomyTaskKind.Deposit, ContainerUser = grant.User, ContainerId = grant.Id,
                            Item = prefab, Requested = System.Math.Min(held, 100), Status = EconomyTaskStatus.Accepted,
                            Autonomous = true });
                        // One task per call: the method returns as soon as a task is enqueued,
                        // even if Enqueue refused it.
                        Flush(); return;
                    }
                }
            }
        }

        /// <summary>
        /// A container with a root override stores its network data on that root object, so its
        /// view is taken from there.
        /// </summary>
        private static ZNetView ContainerView(Container container) =>
            container.m_rootObjectOverride == null
                ? container.GetComponent<ZNetView>()
                : container.m_rootObjectOverride.GetComponent<ZNetView>();

        /// <summary>
        /// A container counts as busy when the game reports it in use, its ZDO in-use value is
        /// non-zero, or its wagon is in use.
        /// </summary>
        private static bool Busy(Container container, ZNetView view) =>
            container.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0 ||
            (container.m_wagon != null && container.m_wagon.InUse());

        /// <summary>
        /// True only when the commander is the local player, a guard-stone check (when the
        /// container asks for one) passes, and the container's own CheckAccess accepts the
        /// commander's id; any exception gives false and sets LastReason.
        /// </summary>
        private bool GameAccess(Container container)
        {
            try
            {
                return Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == body.Commander &&
                    (!container.m_checkGuardStone ||
                        PrivateArea.CheckAccess(container.transform.position, 0, false, false)) && (bool)
                    ContainerAccess.Invoke(container, new object[] { body.Commander });
            }
            catch (System.Exception ex) { LastReason = EconomyLiveText.Format("eco.eco.access_check_failed", ex.GetBaseException().Message); return false; }
        }

        /// <summary>
        /// Casts a line from the companion's eye to 0.3 metres above the container: no hit means
        /// clear, otherwise the first hit must belong to this same container.
        /// </summary>
        private bool Visible(Container container)
        {
            if (!Physics.Linecast(body.m_eye.position, container.transform.position + Vector3.up * .3f, out var hit,
                LayerMask.GetMask("Default", "terrain", "piece", "static_solid"))) return true;
            return hit.collider && hit.collider.GetComponentInParent<Container>() == container;
        }

        /// <summary>
        /// Returns null when the scene is absent or the object is not loaded, which callers treat
        /// as gone or not observed.
        /// </summary>
        private static Container Resolve(long user, uint id)
        {
            if (ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(new ZDOID(user, id));
            return go ? go.GetComponent<Container>() : null;
        }

        /// <summary>
        /// Saves on destroy only when Ready still holds, so a non-owner never writes.
        /// </summary>
        private void OnDestroy() => Flush();

        /// <summary>Publishes exact confirmed work once and never changes game state.</summary>
        private bool PublishConfirmedWork()
        {
            // No state or no receipts means there is nothing to publish.
            if (state == null || state.WorkReceipts.Count == 0) return true;
            // The state must already be saved exactly as held in memory before any memory entry is
            // written from it.
            if (!PersistConfirmedWorkState()) return false;
            var dialogue = GetComponent<Dialogue.CompanionDialogue>();
            if (dialogue == null) { LastReason = EconomyLiveText.Get("eco.mem.module_missing"); return false; }
            // Publishes receipts oldest first, one at a time: a receipt is removed only after the
            // dialogue accepts it, and if that removal cannot be saved it is put back at the front
            // so the next call retries with the same memory id.
            while (state.WorkReceipts.Count > 0)
            {
                var receipt = state.WorkReceipts[0];
                if (!dialogue.EnsureVerifiedGameEvent(receipt.MemoryId, MemoryGameEvent.WorkCompleted,
                    receipt.Author, receipt.Description))
                { LastReason = EconomyLiveText.Get("eco.mem.not_confirmed"); return false; }
                state.WorkReceipts.RemoveAt(0);
                if (!PersistConfirmedWorkState()) { state.WorkReceipts.Insert(0, receipt); return false; }
            }
            return true;
        }

        /// <summary>
        /// Saves and then reads the bytes back, succeeding only when they equal a fresh encoding of
        /// the state, so a save that silently did not stick is caught.
        /// </summary>
        private bool PersistConfirmedWorkState()
        {
            Flush();
            if (Failed || state == null) return false;
            byte[] saved = view.GetZDO().GetByteArray(StateKey);
            if (saved != null && EconomyRules.Same(saved, EconomyCodec.Encode(state))) return true;
            LastReason = EconomyLiveText.Get("eco.mem.awaiting_save"); return false;
        }

        /// <summary>
        /// Builds and saves the journal for one operation; a null return means no journal exists
        /// and nothing may be mutated.
        /// </summary>
        private EconomyJournal Prepare(EconomyTask task, int amount, Inventory actor, Inventory actorAfter,
            Inventory container, Inventory containerAfter)
        {
            // At most 32 unpublished receipts; new work waits until PublishConfirmedWork drains
            // them.
            if (state.WorkReceipts.Count >= 32)
            { LastReason = EconomyLiveText.Get("eco.tx.queue_waiting"); return null; }
            // For crafts the journal amount is the item's count in the after copy minus the count
            // in the given actor, e.g. 5 after and 3 before gives 2; for transfers it is the moved
            // amount.
            int itemAmount = task.Kind == EconomyTaskKind.Craft
                ? actorAfter.GetAllItems().Where(i => EconomyInventory.Prefab(i) == task.Item).Sum(i => i.m_stack) -
                  actor.GetAllItems().Where(i => EconomyInventory.Prefab(i) == task.Item).Sum(i => i.m_stack)
                : amount;
            // Amounts outside 1 to 65535 are not journaled, so a craft that produces nothing of
            // the named item cannot be confirmed.
            if (itemAmount < 1 || itemAmount > 65535) { LastReason = EconomyLiveText.Get("eco.tx.quantity_unconfirmed"); return null; }
            // The Operation id is a fresh GUID in 32-character form. ActorBefore comes from the
            // body's own capture, not the actor argument, which only feeds the craft count above.
            var journal = new EconomyJournal {
                Operation = System.Guid.NewGuid().ToString("N"), Task = task.Id,
                ContainerUser = task.ContainerUser, ContainerId = task.ContainerId,
                ConfirmedAmount = amount, ItemAmount = itemAmount,
                ActorBefore = body.CaptureInventoryBytes(), ActorAfter = EconomyInventory.Capture(actorAfter),
                ContainerBefore = container == null ? System.Array.Empty<byte>() : EconomyInventory.Capture(container),
                ContainerAfter = containerAfter == null ? System.Array.Empty<byte>() : EconomyInventory.Capture(containerAfter) };
            // Recorded as Pending and saved before any mutation, so a crash from here on leaves a
            // journal that RecoverPending can finish.
            state.Pending = journal; state.Record("prepared " + journal.Operation); Flush();
            return Failed ? null : journal;
        }

        /// <summary>Performs one bounded mutation, verifies mirror, saves, and replaces journal.</summary>
        private bool Commit(EconomyJournal journal, Container container, System.Func<bool> mutate)
        {
            var actor = body.GetInventory(); var other = container != null ? container.GetInventory() : null;
            // Snapshots in memory so a failed verification can restore both inventories exactly.
            var actorSnapshot = new EconomyInventory.MemorySnapshot(actor);
            var otherSnapshot = other == null ? null : new EconomyInventory.MemorySnapshot(other);
            // Change callbacks are detached during the mutation so no listener sees intermediate
            // contents; they are restored in finally and fired once afterwards.
            var previousActorChanged = actor.m_onChanged; var previousOtherChanged = other?.m_onChanged;
            bool committed = false; bool inventoryRecovered = true;
            actor.m_onChanged = null; if (other != null) other.m_onChanged = null;
            try
            {
                bool accepted = false;
                // Runs the mutation, then checks it succeeded and that both live inventories now
                // equal the journal's after images; otherwise the rollback restores the snapshots
                // and committed stays false.
                committed = EconomyTransaction.Execute(() => accepted = mutate(),
                    () => accepted && EconomyRules.Same(EconomyInventory.Capture(actor), journal.ActorAfter) &&
                        (other == null || EconomyRules.Same(EconomyInventory.Capture(other), journal.ContainerAfter)),
                    () => { actorSnapshot.Restore(); otherSnapshot?.Restore(); });
            }
            catch (System.Exception ex)
            {
                LastReason = EconomyLiveText.Format("eco.tx.operation_failed", ex.Message);
                // After an exception the inventories are compared with the journal's before
                // images; a mismatch leaves inventoryRecovered false, which the next block turns
                // into Failed with the journal kept.
                inventoryRecovered = EconomyInventory.MatchesSnapshot(actor, journal.ActorBefore) &&
                    (other == null || EconomyInventory.MatchesSnapshot(other, journal.ContainerBefore));
            }
            finally { actor.m_onChanged = previousActorChanged; if (other != null) other.m_onChanged = previousOtherChanged; }
            try
            {
                // Callbacks fire once, then the companion saves its state, including its
                // inventory.
                previousActorChanged?.Invoke(); previousOtherChanged?.Invoke();
                body.SaveState();
                // The saved bytes must match the after images when committed and the before images
                // when rolled back; otherwise the journal is kept and the economy fails.
                if (!inventoryRecovered || !SavedInventoriesMatch(journal, container, committed))
                    throw new System.InvalidOperationException("Inventory persistence was not acknowledged; journal retained");
                // On commit, receipts are written first and the task is confirmed only after; on
                // rollback, the journal is simply dropped.
                if (committed)
                {
                    AcknowledgeInventories(journal, container);
                    if (!state.Confirm(journal)) throw new System.InvalidOperationException("Task progress did not accept operation");
                }
                else { state.Pending = null; state.Record("rolled-back " + journal.Operation); }
                Flush();
                // Publishing runs only after a successful commit and save.
                if (committed && !Failed) PublishConfirmedWork();
                return committed && !Failed;
            }
            catch (System.Exception ex)
            {
                // Any failure here stops the economy and leaves the journal pending; Failed is
                // cleared only by a new ownership period, after which RecoverPending takes over.
                Failed = true; LastReason = EconomyLiveText.Format("eco.tx.stopped_unfinished", ex.Message); return false;
            }
        }

        /// <summary>
        /// Compares the live inventory and its saved bytes with the journal image: the after image
        /// when after is true, otherwise the before image; the container side is skipped for
        /// crafts.
        /// </summary>
        private bool SavedInventoriesMatch(EconomyJournal journal, Container container, bool after)
        {
            byte[] actor = view.GetZDO().GetByteArray("lc_inventory_v1");
            if (!EconomyInventory.SavedMatchesSnapshot(body.GetInventory(), actor, after ? journal.ActorAfter : journal.ActorBefore))
                return false;
            if (container == null) return true;
            // The container's saved items come from the standard items field on its ZDO.
            byte[] box = ContainerView(container).GetZDO().GetByteArray(ZDOVars.s_items);
            return EconomyInventory.SavedMatchesSnapshot(container.GetInventory(), box,
                after ? journal.ContainerAfter : journal.ContainerBefore);
        }

        /// <summary>
        /// Writes the operation id as a receipt on the companion and, for transfers, on the
        /// container, then reads both back; a missing save or mismatched read throws.
        /// </summary>
        private void AcknowledgeInventories(EconomyJournal journal, Container container)
        {
            if (!SavedInventoriesMatch(journal, container, true))
                throw new System.InvalidOperationException("Cannot acknowledge unsaved inventories");
            view.GetZDO().Set(ActorOperationReceipt, journal.Operation);
            if (container) ContainerView(container).GetZDO().Set(ContainerOperationReceipt, journal.Operation);
            if (view.GetZDO().GetString(ActorOperationReceipt, "") != journal.Operation ||
                (container && ContainerView(container).GetZDO().GetString(ContainerOperationReceipt, "") != journal.Operation))
                throw new System.InvalidOperationException("Operation receipt was not acknowledged");
        }

        private bool RecoverPending(out Vector3 destination, out string status)
        {
            // Recovery status is the default for every early return.
            destination = transform.position; status = EconomyLiveText.Get("eco.tx.checking_unfinished");
            var journal = state.Pending;
            // The pending journal names its task, which is looked up in the queue.
            var task = state.Tasks.First(t => t.Id == journal.Task);
            // Recovery waits rather than fails when the commander changed, leaving the journal for
            // its original commander.
            if (task.Author != body.Commander) { status = EconomyLiveText.Get("eco.tx.previous_commander"); return false; }
            Container container = null;
            // A craft journal is not finished once its craft permission has been revoked.
            if (task.Kind == EconomyTaskKind.Craft && !state.CraftPermissions.Contains(task.Item))
            { status = EconomyLiveText.Get("eco.tx.craft_revoked"); return false; }
            // Transfer journals need their container: it must be loaded, reached within 2.5 metres
            // (the only case that returns true), pass the same access checks as a normal transfer
            // and load without error.
            if (task.Kind != EconomyTaskKind.Craft)
            {
                container = Resolve(journal.ContainerUser, journal.ContainerId);
                if (!container) { status = EconomyLiveText.Get("eco.tx.container_gone"); return false; }
                destination = container.transform.position;
                if (Vector3.Distance(transform.position, destination) > 2.5f)
                { status = EconomyLiveText.Get("eco.tx.going_back"); return true; }
                var grant = state.Grants.FirstOrDefault(x => x.User == journal.ContainerUser && x.Id == journal.ContainerId);
                var view = ContainerView(container);
                var needed = task.Kind == EconomyTaskKind.Take ? EconomyContainerRights.Take : EconomyContainerRights.Deposit;
                if (!EconomyRules.CanAccess(grant, needed, task.Item,
                    view != null && view.IsValid() && view.IsOwner(), view != null && Busy(container, view),
                    GameAccess(container), Visible(container), Vector3.Distance(transform.position, destination)))
                { status = EconomyLiveText.Get("eco.tx.recovery_waits"); return false; }
                try { ContainerLoad.Invoke(container, System.Array.Empty<object>()); }
                catch (System.Exception ex) { status = EconomyLiveText.Format("eco.tx.container_check_failed", ex.GetBaseException().Message); return false; }
            }
            // Each side is classified as matching its before image, its after image, or neither.
            bool actorBefore = EconomyInventory.MatchesSnapshot(body.GetInventory(), journal.ActorBefore); 
            bool actorAfter = EconomyInventory.MatchesSnapshot(body.GetInventory(), journal.ActorAfter);
            bool containerBefore = container && EconomyInventory.MatchesSnapshot(container.GetInventory(), journal.ContainerBefore);
            bool containerAfter = container && EconomyInventory.MatchesSnapshot(container.GetInventory(), journal.ContainerAfter);
            string actorReceipt = view.GetZDO().GetString(ActorOperationReceipt, "");
            string containerReceipt = container ? ContainerView(container).GetZDO().GetString(ContainerOperationReceipt, "") : "";
            // EconomyRules.RecoverableWithReceipt judges each side from these matches, the journal
            // id and that side's receipt; any side it rejects is a conflict and nothing is
            // changed.
            if (!EconomyRules.RecoverableWithReceipt(actorBefore, actorAfter, journal.Operation, actorReceipt) ||
                (container && !EconomyRules.RecoverableWithReceipt(containerBefore, containerAfter, journal.Operation, containerReceipt)))
            { status = EconomyLiveText.Get("eco.tx.conflict"); LastReason = status; return false; }
            try
            {
                // Recovery only moves forward: a side not yet at its after image is rewritten to
                // it, and the companion unequips everything before its inventory is replaced.
                if (!actorAfter) { body.UnequipAllItems(); EconomyInventory.Recover(body.GetInventory(), journal.ActorAfter); }
                if (container && !containerAfter) EconomyInventory.Recover(container.GetInventory(), journal.ContainerAfter);
                // Then the same tail as Commit: save, write receipts, confirm the task and
                // publish; every outcome except walking returns false.
                body.SaveState(); AcknowledgeInventories(journal, container);
                if (!state.Confirm(journal)) throw new System.InvalidOperationException("Recovery progress refused");
                Flush();
                if (!Failed) PublishConfirmedWork();
                status = EconomyLiveText.Get("eco.tx.recovered"); return false;
            }
            catch (System.Exception ex) { Failed = true; LastReason = EconomyLiveText.Format("eco.tx.recovery_stopped", ex.Message); status = LastReason; return false; }
        }

        /// <summary>
        /// Legacy craft of one unit: checks permission and recipe, finds a station within 4 metres,
        /// dry-runs the craft on a copy, waits the craft duration, then journals and commits.
        /// </summary>
        private bool EvaluateCraft(EconomyTask task, float dt, out Vector3 destination, out string status)
        {
            destination = transform.position; status = EconomyLiveText.Format("eco.tx.checking_recipe", task.Item);
            if (!EconomyRules.SupportedCraft(task.Item) || !state.CraftPermissions.Contains(task.Item))
                return Block(task, EconomyLiveText.Get("eco.tx.recipe_not_allowed"), out status);
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(task.Item) : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            var recipe = item ? ObjectDB.instance.GetRecipe(item.m_itemData) : null;
            // The recipe must be enabled, craftable and not upgrade-only, need all its
            // ingredients, produce exactly this prefab, and list 1 to 32 non-null resources.
            if (!recipe || !recipe.m_enabled || recipe.m_noCraftOnlyUpgrade || recipe.m_requireOnlyOneIngredient ||
                !recipe.m_item || recipe.m_item.gameObject.name != task.Item || recipe.m_resources == null ||
                recipe.m_resources.Length == 0 || recipe.m_resources.Length > 32 || recipe.m_resources.Any(r => r == null))
                return Block(task, EconomyLiveText.Get("eco.tx.recipe_unavailable"), out status);
            // Ingredients with a real item, not upgrade-only and a positive amount at quality 1;
            // all of them must be Wood or Stone for this path.
            var altered = recipe.m_resources.Where(r => r.m_resItem && !r.m_upgraderResource && r.GetAmount(1) > 0).ToArray();
            if (altered.Length == 0 || altered.Any(r => r.m_resItem.gameObject.name != "Wood" && r.m_resItem.gameObject.name != "Stone"))
                return Block(task, EconomyLiveText.Get("eco.tx.recipe_wood_stone"), out status);
            // Quest items and items with any DLC tag are refused.
            if (recipe.m_item.m_itemData.m_shared.m_questItem || recipe.m_item.m_itemData.m_shared.m_dlc.Length > 0)
                return Block(task, EconomyLiveText.Get("eco.tx.needs_dlc"), out status);
            CraftingStation station = null; var required = recipe.GetRequiredStation(1);
            if (required)
            {
                // Takes the nearest station of the required kind within 4 metres, then swaps in a
                // visible roofed one when the nearest fails its roof check.
                station = CraftingStation.FindClosestStationInRange(required.m_name, transform.position, 4f);
                station = PreferRoofedStation(station, required.m_name, transform.position, 4f);
                if (!station || !StationVisible(station)) return Block(task, EconomyLiveText.Get("eco.tx.station_not_seen"), out status);
                destination = station.transform.position;
                if (!EconomyRules.Finite(station.m_useDistance) || station.m_useDistance <= 0) return Block(task, EconomyLiveText.Get("eco.tx.station_distance"), out status);
                // Stop distance is 80% of the station's use distance, capped at 1.5: use distance
                // 2 gives 1.5 and 1.5 gives 1.2.
                InteractionStopDistance = System.Math.Min(1.5f, station.m_useDistance * .8f);
                if (!PrivateArea.CheckAccess(destination, 0, false, false)) return Block(task, EconomyLiveText.Get("eco.tx.station_ward"), out status);
                // Not yet within use distance: keep walking; checks below this point run only at
                // the station.
                if (!station.InUseDistance(body)) { status = EconomyLiveText.Get("eco.tx.station_walk"); return true; }
                if (station.m_upgrader || !station.m_hasCraftTab || station.GetLevel(true) < recipe.GetRequiredStationLevel(1)) return Block(task, EconomyLiveText.Get("eco.tx.station_mismatch"), out status);
                // Roof needs cover of at least 0.7 on a built piece; otherwise a field shelter may
                // be built, and only when that step cannot act does the task block.
                if (CompanionStationRules.RoofRequired(station.m_craftRequireRoof))
                {
                    if (station.m_roofCheckPoint == null) return Block(task, EconomyLiveText.Get("eco.tx.station_no_roof_point"), out status);
                    Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float cover, out bool onPiece);
                    if (!onPiece || cover < .7f)
                    {
                        if (FieldShelterTask(task, station, recipe, dt, ref destination, out status, out bool move)) return move;
                        return Block(task, EconomyLiveText.Get("eco.tx.station_roof"), out status);
                    }
                }
                if (station.m_craftRequireFire && !EffectArea.IsPointPlus025InsideBurningArea(station.transform.position)) return Block(task, EconomyLiveText.Get("eco.tx.station_fire"), out status);
            }
            // The station's cheat mark is read from its ZDO and passed to every craft call below.
            bool stationCheated = StationCheatMark.IsCheated(station?.GetComponent<ZNetView>()?.GetZDO());
            var actor = body.GetInventory(); var actorAfter = EconomyInventory.Copy(actor);
            // Dry run on a copy: missing materials or no room blocks the task before the real
            // inventory is touched.
            if (!EconomyInventory.Craft(actorAfter, recipe, body.Commander, body.GetHoverName(), stationCheated))
                return Block(task, EconomyLiveText.Get("eco.tx.no_materials_room"), out status);
            float after = actorAfter.GetAllItems().Sum(i => i.GetWeight(-1));
            // The crafted result must not push the companion over its maximum carry weight.
            if (!EconomyRules.Finite(after) || after > body.MaxCarryWeight()) return Block(task, EconomyLiveText.Get("eco.tx.too_heavy"), out status);
            // The duration is the UI craft time, or 2 seconds when the UI is absent or the time is
            // under 0.1, then adjusted by FastCraftPolicy; the station is kept marked in use while
            // the timer runs.
            craftTimer += dt;
            float time = InventoryGui.instance ? InventoryGui.instance.m_craftDuration : 2f;
            if (!EconomyRules.Finite(time) || time < .1f) time = 2f;
            time = FastCraftPolicy.CraftSeconds(time);
            if (craftTimer < time) { station?.PokeInUse(); status = EconomyLiveText.Format("eco.tx.making", task.Item); return false; }
            // One unit per journal; Prepare counts the produced items from the dry run.
            var journal = Prepare(task, 1, actor, actorAfter, null, null);
            if (journal == null) { status = LastReason; return false; }
            if (!Commit(journal, null, () => EconomyInventory.Craft(actor, recipe, body.Commander, body.GetHoverName(), stationCheated)))
                return Block(task, EconomyLiveText.Get("eco.tx.craft_failed"), out status);
            // Timer reset so the next batch waits its own duration.
            craftTimer = 0f; station?.PokeInUse(); status = EconomyLiveText.Format("eco.tx.craft_confirmed", task.Completed, task.Requested, task.Item); return false;
        }

        /// <summary>Replaces a roof-blocked nearest station with the closest visible roofed
        /// station of the same kind in range.</summary>
        private CraftingStation PreferRoofedStation(CraftingStation nearest, string name,
            Vector3 at, float range)
        {
            // The nearest station is kept when none is found, no roof is required, or its roof
            // check passes.
            if (nearest == null || !CompanionStationRules.RoofRequired(nearest.m_craftRequireRoof) ||
                nearest.m_roofCheckPoint != null && RoofPasses(nearest)) return nearest;
            // Otherwise the closest other station of the same kind in range with a passing roof
            // and a clear line of sight wins; with none, the nearest is returned and its roof
            // check blocks later.
            var found = new List<CraftingStation>();
            CraftingStation.FindStationsInRange(name, at, range, found);
            CraftingStation best = null; float bestD = float.MaxValue;
            foreach (var s in found)
            {
                if (s == null || s == nearest || s.m_roofCheckPoint == null || !RoofPasses(s) ||
                    !StationVisible(s)) continue;
                float d = Vector3.Distance(at, s.transform.position);
                if (d < bestD) { best = s; bestD = d; }
            }
            return best ?? nearest;
        }

        /// <summary>
        /// Cover of at least 0.7 with the check point on a built piece; the caller must ensure the
        /// check point exists.
        /// </summary>
        private static bool RoofPasses(CraftingStation station)
        {
            Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float cover, out bool onPiece);
            return onPiece && cover >= .7f;
        }

        /// <summary>
        /// Like Visible, but aimed 0.5 metres above the station and matched against its
        /// CraftingStation component.
        /// </summary>
        private bool StationVisible(CraftingStation station)
        {
            if (!Physics.Linecast(body.m_eye.position, station.transform.position + Vector3.up * .5f, out var hit,
                LayerMask.GetMask("Default", "terrain", "piece", "static_solid"))) return true;
            return hit.collider && hit.collider.GetComponentInParent<CraftingStation>() == station;
        }

        /// <summary>Opt-in for the Companion's own choice of workbench.</summary>
        public static bool StationCraftRuntimeEnabled { get; set; }
        /// <summary>
        /// Executor cache for station crafting; a completed count of -1 can never match a task, so
        /// the first call always builds a new executor.
        /// </summary>
        private Core.StationCraftRequest stationCraftRequest;
        private Core.StationCraftExecutor stationCraftExecutor;
        private int stationCraftCompleted = -1;

        /// <summary>One bounded station-craft step over vanilla crafting; false leaves
        /// the settled explanation in place.</summary>
        internal bool EvaluateStationCraft(EconomyTask task, float dt, out Vector3 destination, out string status)
        {
            // Disabled runtime or an unready state leaves this waiting status and returns false.
            destination = transform.position; status = CraftText("wait", "Проверяю изготовление", "Checking crafting");
            if (!CompanionEconomy.StationCraftRuntimeEnabled || !Ready()) return false;
            var request = CraftScope(task);
            // A new executor is built when the request scope changes, the completed count moved,
            // or the previous one was dropped, so each confirmed unit starts a fresh executor.
            if (stationCraftRequest == null || !stationCraftRequest.Matches(request) ||
                stationCraftCompleted != task.Completed || stationCraftExecutor == null)
            {
                stationCraftRequest = request; stationCraftCompleted = task.Completed;
                stationCraftExecutor = new StationCraftExecutor(request);
            }
            // A new native port is built for each step around the current task; the executor
            // drives it through probe, prepare and commit.
            var result = stationCraftExecutor.Step(new StationCraftNativePort(this, task), dt,
                CompanionEconomy.StationCraftRuntimeEnabled);
            switch (result.Step)
            {
                // Approaching is the only step that asks the supervisor to move, toward the
                // executor's destination.
                case StationCraftStep.Approaching:
                    destination = new Vector3(result.Destination.X, result.Destination.Y, result.Destination.Z);
                    status = CraftText("walk", "Иду к подходящей станции", "Walking to a suitable station");
                    return true;
                case StationCraftStep.Crafting:
                    status = CraftText("working", "Изготавливаю из материалов в рюкзаке", "Crafting from materials in my backpack");
                    return false;
                case StationCraftStep.Confirmed:
                    status = CraftText("done", "Изготовление подтверждено", "Crafting confirmed") + ": " +
                        task.Completed + " / " + task.Requested; return false;
                case StationCraftStep.Disabled:
                    return false;
                default:
                    // Save/custody uncertainty is neither confirmation nor a failure to retry.
                    string reason = result.Step == StationCraftStep.Held
                        ? CraftText("held", "Проверяю сохранение предметов; новая работа приостановлена", "Checking saved items; new work is paused")
                        : CraftRefusal(result.Reason);
                    if (result.Step == StationCraftStep.Held) { LastReason = reason; status = reason;
                        // A settled hold drops the executor and blocks with a retry message; the
                        // owner resuming the task starts it again.
                        if (StationCraftRules.HoldSettled(state == null || state.Pending != null, Failed))
                        { stationCraftExecutor = null; return Block(task, CraftText("retry", "Изготовление не подтверждено, предметы на месте. Возобнови поручение, чтобы повторить", "Crafting was not confirmed and the items are untouched. Resume the task to try again"), out status); }
                        return false; }
                    // Every other outcome drops the executor and blocks with a reason mapped from
                    // the executor's refusal prefix.
                    stationCraftExecutor = null;
                    return Block(task, reason, out status);
            }
        }

        /// <summary>Non-live walk contribution: only an exported vanilla
        /// recipe in a known strong snapshot may name an approach point.</summary>
        public bool StationCraftKnownStation(string output, out CampaignPoint approach)
        {
            // Answers whether a known station can be named for an output without running anything;
            // false whenever the runtime is off, the state is not ready, or game knowledge is not
            // strong.
            approach = CampaignPoint.Unknown;
            if (!CompanionEconomy.StationCraftRuntimeEnabled || !Ready() ||
                !Knowledge.GameKnowledgeProvider.Strong) return false;
            var recipe = CraftRecipe(output);
            if (!RecipeCraftInventory.RecipeUsable(recipe, output)) return false;
            var required = recipe.GetRequiredStation(1);
            string station = required ? Utils.GetPrefabName(required.gameObject) : "";
            int level = required ? recipe.GetRequiredStationLevel(1) : 0;
            // The live recipe must match the exported knowledge base in name, output, station,
            // amount, level and ingredient rule.
            if (!StationCraftRules.ExportedRecipe(Knowledge.GameKnowledgeProvider.Current.Base,
                    recipe.name, output, station, recipe.m_amount, level, recipe.m_requireOnlyOneIngredient))
                return false;
            // A recipe without a station is craftable anywhere, so true is returned with no
            // approach point.
            if (!required) return true;
            var source = CraftStation(required, level);
            // The chosen station must be usable now (level, roof, fire); the return value then
            // tells whether the companion is already within its use distance.
            if (source == null || !CraftStationUsable(source, level)) return false;
            var p = source.transform.position;
            approach = new CampaignPoint(p.x, p.y, p.z);
            return source.InUseDistance(body);
        }

        /// <summary>
        /// Scope of a station craft: world id, companion id, commander, last command stamp, task id
        /// and item; missing values become 0 or empty, so a later change in any of them makes
        /// Matches fail.
        /// </summary>
        private StationCraftRequest CraftScope(EconomyTask task) =>
            new StationCraftRequest(ZNet.instance ? ZNet.instance.GetWorldUID() : 0,
                view != null && view.IsValid() ? view.GetZDO().GetString("lc_id", "") : "",
                body.Commander, view != null && view.IsValid() ? view.GetZDO().GetLong("lc_last_command", 0) : 0,
                task.Id, task.Item);

        /// <summary>
        /// Null when ObjectDB, the item prefab or its ItemDrop is missing.
        /// </summary>
        private static Recipe CraftRecipe(string output)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(output) : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return item ? ObjectDB.instance.GetRecipe(item.m_itemData) : null;
        }

        /// <summary>
        /// Chooses among up to 64 stations in range with the same prefab and a valid view, usable
        /// distance, a craft tab, no upgrader flag and ward access; more than 64 returns null.
        /// </summary>
        private CraftingStation CraftStation(CraftingStation required, int level)
        {
            string identity = Utils.GetPrefabName(required.gameObject);
            var preferred = GetComponent<CompanionStationBuilder>()?.CraftSpot(identity, level) ??
                CampaignPoint.Unknown;
            var found = new List<CraftingStation>();
            CraftingStation.FindStationsInRange(required.m_name, transform.position, ChainStationRange, found);
            if (found.Count > 64) return null;
            // Ordering: usable stations first (true sorts before false when descending), then
            // closest to the station builder's craft spot when known or else to the companion,
            // then by ZDO id string for a stable tie-break.
            return found.Where(s => s &&
                    Utils.GetPrefabName(s.gameObject) == identity && s.GetComponent<ZNetView>() &&
                    s.GetComponent<ZNetView>().IsValid() && EconomyRules.Finite(s.m_useDistance) && s.m_useDistance > 0 &&
                    !s.m_upgrader && s.m_hasCraftTab && PrivateArea.CheckAccess(s.transform.position, 0, false, false))
                .ToArray()
                .OrderByDescending(s => CraftStationUsable(s, level))
                .ThenBy(s => preferred.Known
                    ? Vector3.Distance(s.transform.position, new Vector3(preferred.X, preferred.Y, preferred.Z))
                    : Vector3.Distance(s.transform.position, transform.position))
                .ThenBy(s => s.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), System.StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// Passes when no roof is required; otherwise the check point must exist and show finite
        /// cover of at least 0.7 on a built piece.
        /// </summary>
        private static bool CraftRoof(CraftingStation station)
        {
            if (!CompanionStationRules.RoofRequired(station.m_craftRequireRoof)) return true;
            if (station.m_roofCheckPoint == null) return false;
            Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float cover, out bool onPiece);
            return onPiece && EconomyRules.Finite(cover) && cover >= .7f;
        }

        /// <summary>
        /// Passes when no fire is required or the station stands in a burning area.
        /// </summary>
        private static bool CraftFire(CraftingStation station) =>
            !station.m_craftRequireFire || EffectArea.IsPointPlus025InsideBurningArea(station.transform.position);

        private static bool CraftStationUsable(CraftingStation station, int level)
        {
            return !station.m_upgrader && station.m_hasCraftTab && station.GetLevel(true) >= level &&
                CraftRoof(station) && CraftFire(station);
        }

        /// <summary>
        /// Authority for one station-craft step: the same scope, state identity, active task,
        /// author, permission, economy mode and no danger, combat, dodge or water.
        /// </summary>
        private bool CraftAuthority(StationCraftRequest request, EconomyTask task, EconomyJournal ownPrepared)
        {
            if (!CompanionEconomy.StationCraftRuntimeEnabled || !Ready() || !request.Matches(CraftScope(task)) ||
                state == null || state.World != request.World || state.Companion != request.Actor ||
                !ReferenceEquals(state.Active, task) || task.Terminal || task.Author != body.Commander ||
                !state.CraftPermissions.Contains(task.Item) || body.Mode != CompanionMode.Economy ||
                body.Survival.Threatened || body.Survival.Needs.RequiresRecovery ||
                body.Survival.Needs.UnsafeEnvironment || body.InAttack() || body.InDodge() || body.InWater())
                return false;
            // Before a journal exists, nothing may be pending and the inventory must be unlocked.
            if (ownPrepared == null) return state.Pending == null && !body.InventoryMutationLocked;
            // With its own journal, the pending entry must be that exact object with a
            // 32-character id, and no other module may hold the inventory or require retained
            // death.
            return ReferenceEquals(state.Pending, ownPrepared) && ownPrepared.Task == task.Id &&
                ownPrepared.Operation.Length == 32 && !Failed && body.SkillStateReady &&
                body.StaminaPricingReady && (body.SwimPhysiology?.ReadyForAutonomousResources ?? false) &&
                GetComponent<CompanionBuilding>()?.RequiresRetainedDeath != true &&
                GetComponent<CompanionForaging>()?.InventoryHoldRequired != true &&
                GetComponent<CompanionSmelter>()?.RequiresRetainedDeath != true &&
                GetComponent<CompanionStationBuilder>()?.RequiresRetainedDeath != true &&
                GetComponent<CompanionBaseKeeper>()?.RequiresRetainedDeath != true &&
                GetComponent<CompanionCooking>()?.RequiresRetainedDeath != true &&
                GetComponent<CompanionBrewing>()?.InventoryHoldRequired != true &&
                GetComponent<CompanionTrade>()?.RequiresRetainedDeath != true;
        }

        /// <summary>
        /// Localized text under a station.craft key, with the Russian and English texts as
        /// fallbacks.
        /// </summary>
        private static string CraftText(string key, string ru, string en) =>
            CompanionLocalization.Text("station.craft." + key, ru, en);

        /// <summary>
        /// Maps an executor refusal to player text by its prefix; an unknown prefix falls through
        /// to the generic unavailable message.
        /// </summary>
        private static string CraftRefusal(string reason)
        {
            if (reason.StartsWith("authority", System.StringComparison.Ordinal) ||
                reason.StartsWith("scope", System.StringComparison.Ordinal))
                return CraftText("authority", "Изготовление больше не разрешено командиром", "Crafting is no longer authorized by the commander");
            if (reason.StartsWith("custody", System.StringComparison.Ordinal))
                return CraftText("held", "Проверяю сохранение предметов; новая работа приостановлена", "Checking saved items; new work is paused");
            if (reason.StartsWith("inventory", System.StringComparison.Ordinal))
                return CraftText("materials", "Не хватает материалов, места или допустимого переносимого веса", "Materials, space or carrying capacity are insufficient");
            if (reason.StartsWith("survival", System.StringComparison.Ordinal))
                return CraftText("unsafe", "Изготовление прервано из-за опасности или необходимости восстановиться", "Crafting stopped because of danger or a need to recover");
            if (reason.StartsWith("budget", System.StringComparison.Ordinal))
                return CraftText("budget", "Подход или изготовление заняли слишком много времени", "Approaching or crafting took too long");
            return CraftText("unavailable", "Рецепт или подходящая станция недоступны; проверь уровень, крышу, огонь и доступ", "The recipe or a suitable station is unavailable; check its level, roof, fire and access");
        }

        /// <summary>Commander-assigned logistics settlement for one station processing
        /// residue. Idempotent by the deterministic transfer identifier; reuses the
        /// existing task kinds and per-task journal.</summary>
        internal bool StationProcessingQueue(StationProcessingRecord processing)
        {
            // The transfer id must parse as a 32-character GUID and the chest key as user:id
            // before anything is queued.
            if (!ChainReady(out _) || !System.Guid.TryParseExact(processing.Transfer, "N", out _) ||
                !TryKey(processing.Chest, out long user, out uint id)) return false;
            var kind = processing.TransferTake ? EconomyTaskKind.Take : EconomyTaskKind.Deposit;
            var rights = processing.TransferTake ? EconomyContainerRights.Take : EconomyContainerRights.Deposit;
            var grant = state.Grants.FirstOrDefault(g => g.User == user && g.Id == id);
            if (grant == null || !grant.Allows(rights, processing.TransferItem) ||
                processing.Smelt.Author != body.Commander) return false;
            // Idempotent: a task with this id already present succeeds only when it is the same
            // transfer, and nothing new is queued.
            var existing = state.Tasks.FirstOrDefault(t => t.Id == processing.Transfer);
            if (existing != null)
                return existing.Author == body.Commander && existing.Kind == kind &&
                    existing.Item == processing.TransferItem && existing.ContainerUser == user &&
                    existing.ContainerId == id && existing.Requested == processing.TransferUnits;
            // A new transfer is only queued when no task is active.
            if (state.Active != null) return false;
            // The processing record's transfer id becomes the task id, so later reads find it by
            // that id.
            var task = new EconomyTask {
                Id = processing.Transfer, Author = body.Commander, Created = System.DateTime.UtcNow.Ticks,
                Kind = kind, Item = processing.TransferItem, ContainerUser = user, ContainerId = id,
                Requested = processing.TransferUnits, Status = EconomyTaskStatus.Accepted };
            if (!state.Enqueue(task)) return false;
            Flush();
            return !Failed;
        }

        /// <summary>Transfer progress and settlement for one queued processing residue.</summary>
        internal StationProcessingTransfer StationProcessingRead(StationProcessingRecord processing)
        {
            // Default when not ready; a missing task is reported by the last flag being true.
            if (!Ready()) return default;
            if (!ChainTryGetTask(processing.Transfer, out var task) || task == null)
                return new StationProcessingTransfer(false, false, false, false, 0, true);
            // Assigned only when the stored task still matches the processing record's commander,
            // direction, item, chest and units.
            bool assigned = TryKey(processing.Chest, out long user, out uint id) &&
                task.Author == processing.Smelt.Author && task.Author == body.Commander &&
                task.Kind == (processing.TransferTake ? EconomyTaskKind.Take : EconomyTaskKind.Deposit) &&
                task.Item == processing.TransferItem && task.ContainerUser == user &&
                task.ContainerId == id && task.Requested == processing.TransferUnits;
            bool journal = state.Pending != null && state.Pending.Task == task.Id;
            // Settled covers terminal, interrupted and blocked tasks; the journal flag marks a
            // pending journal for this task.
            return new StationProcessingTransfer(
                true,
                journal,
                task.Terminal || task.Status == EconomyTaskStatus.Interrupted || task.Status == EconomyTaskStatus.Blocked,
                assigned,
                task.Completed,
                false);
        }

        /// <summary>Puts one unit of fuel from the backpack into a fireplace under a
        /// write-ahead record that is saved before and after each step.</summary>
        internal bool RefuelOne(Fireplace fireplace, bool moduleEnabled, bool granted, int reserve, bool danger,
            out BaseKeepingReceipt receipt, out BaseKeepingReason reason)
        {
            // Refuel of one unit under a write-ahead record: Prepared is saved before the pack
            // changes, Debited after the debit is saved, then the fire's reply is measured, ending
            // Held or Verified; any early exit leaves the record in its last saved phase.
            receipt = null;
            reason = BaseKeepingReason.Busy;
            // Refused while any economy task or journal exists, or the inventory is locked, so
            // refuels never overlap other inventory work.
            if (!Ready() || state == null || state.Pending != null || state.Active != null ||
                body.InventoryMutationLocked || fireplace == null) return false;
            // A saved record that is not terminal, or cannot be read, blocks new refuels.
            if (BaseKeepingWalHeld()) { reason = BaseKeepingReason.Pending; return false; }
            var fireView = fireplace.GetComponent<ZNetView>();
            var player = Player.m_localPlayer;
            if (fireView == null || !fireView.IsValid() || player == null || ZNet.instance == null) return false;
            var spec = CompanionBaseKeeper.SpecOf(fireplace);
            if (spec == null) { reason = BaseKeepingReason.Unsupported; return false; }
            double now = ZNet.instance.GetTimeSeconds();
            var id = fireView.GetZDO().m_uid;
            // Fireplace key is user:id in invariant digits; ReconcilePreparedBaseKeeping parses
            // the same form back.
            string key = id.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                id.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var facts = new BaseKeepingFacts {
                Key = key, Fuel = fireView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f),
                Distance = Vector3.Distance(body.transform.position, fireplace.transform.position),
                Now = now, ObservedAt = now, Enabled = moduleEnabled, RefuelRight = granted, Owned = fireView.IsOwner(),
                Visible = CompanionBaseKeeper.Visible(body, fireplace, null),
                GameAccess = PrivateArea.CheckAccess(fireplace.transform.position, 0, false, false),
                InventoryReady = true, Danger = danger,
                Attended = CompanionBaseKeeper.Attended(body, player, fireplace.transform.position),
                SafeFireArea = CompanionBaseKeeper.SafeFireArea(fireplace), Burning = fireplace.IsBurning(),
                Held = EconomyInventory.Count(body.GetInventory(), spec.FuelItem), Reserve = reserve };
            // BaseKeepingRules.Quote decides from these facts for one unit whether a refuel may
            // start and gives the reason.
            var quote = BaseKeepingRules.Quote(spec, in facts, 1, 86400d);
            reason = quote.Reason;
            if (!quote.Ready) return false;
            var actor = body.GetInventory();
            var fuel = actor.GetAllItems().FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == spec.FuelItem);
            if (fuel == null) { reason = BaseKeepingReason.NoStock; return false; }
            // The expected after image comes from a copy with one unit removed.
            var staged = EconomyInventory.Copy(actor);
            var stagedFuel = staged.GetAllItems().FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == spec.FuelItem);
            if (stagedFuel == null || !staged.RemoveItem(stagedFuel, 1)) return false;
            byte[] before = EconomyInventory.Capture(actor);
            byte[] after = EconomyInventory.Capture(staged);
            var wal = new BaseKeepingReceipt {
                World = ZNet.instance.GetWorldUID(), Npc = view.GetZDO().GetString("lc_id", ""), Author = body.Commander,
                Command = view.GetZDO().GetLong("lc_last_command", 0L), Operation = System.Guid.NewGuid().ToString("N"),
                FireplaceKey = key, FuelItem = spec.FuelItem, FuelBefore = facts.Fuel, FuelAfter = facts.Fuel,
                HeldBefore = facts.Held, HeldAfter = facts.Held - 1, ActorBefore = before, ActorAfter = after,
                Phase = BaseKeepingPhase.Prepared };
            try
            {
                // The record must be saved before the pack is touched.
                if (!SaveRefuel(wal)) { reason = BaseKeepingReason.NotSaved; return false; }
                // The real debit must leave exactly the staged image; otherwise the record stays
                // Prepared.
                if (!actor.RemoveItem(fuel, 1) || !EconomyInventory.MatchesSnapshot(actor, after))
                {
                    RetainedWal(wal, "the debit does not match the staged pack");
                    reason = BaseKeepingReason.NotSaved; return false;
                }
                // The saved pack must match too; a persistence error or mismatch keeps the record
                // Prepared.
                body.SaveState();
                if (body.PersistenceError || !EconomyInventory.SavedMatchesSnapshot(actor, view.GetZDO().GetByteArray("lc_inventory_v1"), after))
                {
                    RetainedWal(wal, "the saved pack does not match the debit");
                    reason = BaseKeepingReason.NotSaved; return false;
                }
                wal.Phase = BaseKeepingPhase.Debited;
                if (!SaveRefuel(wal))
                {
                    RetainedWal(wal, "the debited record was not saved");
                    reason = BaseKeepingReason.NotSaved; return false;
                }
                string raised = "";
                // Exceptions from the fire's RPC are captured, not rethrown; the result is judged
                // by the measured fuel and held count.
                try { fireView.InvokeRPC("RPC_AddFuel"); }
                catch (System.Exception ex)
                {
                    raised = ex.GetType().Name + " in " + (ex.TargetSite?.DeclaringType?.Name ?? "?") + "." + (ex.TargetSite?.Name ?? "?");
                }
                wal.FuelAfter = fireView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                wal.HeldAfter = EconomyInventory.Count(actor, spec.FuelItem);
                // Without exactly the expected change the record becomes Held, so
                // ResolveHeldBaseKeeping can later prove whether the unit landed.
                if (!wal.NativeDelta)
                {
                    wal.Phase = BaseKeepingPhase.Held;
                    SaveRefuel(wal);
                    RetainedWal(wal, "the stock RPC did not add exactly one unit" + (raised.Length > 0 ? " (it raised " + raised + ")" : ""));
                    reason = BaseKeepingReason.NoNativeDelta; return false;
                }
                // An RPC that threw yet changed fuel by one unit still counts, with a diagnostic.
                if (raised.Length > 0)
                    CompanionDiagnostics.RecordPriority(body, "basekeeping-error", "the stock RPC raised " + raised +
                        " after the fuel was added: fuel " + FuelText(wal.FuelBefore) + " -> " + FuelText(wal.FuelAfter) +
                        ", held " + wal.HeldBefore + " -> " + wal.HeldAfter + " measured, the unit counts");
                wal.Phase = BaseKeepingPhase.Verified;
                if (!SaveRefuel(wal))
                {
                    RetainedWal(wal, "the verified record was not saved");
                    reason = BaseKeepingReason.NotSaved; return false;
                }
                // The receipt is handed out only once the Verified phase is saved.
                receipt = wal;
                reason = BaseKeepingReason.None;
                return true;
            }
            catch (System.Exception ex)
            {
                CompanionDiagnostics.RecordPriority(body, "basekeeping-error", ex.GetType().Name + "; WAL retained in " +
                    wal.Phase + "; fuel " + FuelText(wal.FuelBefore) + " -> " + FuelText(wal.FuelAfter) +
                    ", held " + wal.HeldBefore + " -> " + wal.HeldAfter);
                reason = BaseKeepingReason.NotSaved;
                return false;
            }
        }

        /// <summary>
        /// Writes a priority diagnostic with the phase and the fuel and held values; it does not
        /// change the record.
        /// </summary>
        private void RetainedWal(BaseKeepingReceipt receipt, string why)
        {
            CompanionDiagnostics.RecordPriority(body, "basekeeping-error", "refuel held: " + why + " (WAL phase " +
                receipt.Phase + "); fuel " + FuelText(receipt.FuelBefore) + " -> " + FuelText(receipt.FuelAfter) +
                ", held " + receipt.HeldBefore + " -> " + receipt.HeldAfter);
        }

        /// <summary>
        /// Round-trip formatting so the logged fuel values can be compared exactly.
        /// </summary>
        private static string FuelText(float fuel) =>
            fuel.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// True when some take grant lists items that BaseUpkeepRules.GrantServesRounds accepts.
        /// </summary>
        internal bool BaseUpkeepHasSupplyGrant =>
            Ready() && state != null && state.Grants.Any(g =>
                (g.Rights & EconomyContainerRights.Take) != 0 && BaseUpkeepRules.GrantServesRounds(g.Items));

        /// <summary>True while a saved refuel record is not terminal or cannot be read.</summary>
        internal bool BaseKeepingWalHeld()
        {
            // No record means not held; a record over 526336 bytes counts as held without being
            // decoded.
            if (view == null || !view.IsValid() || ZNet.instance == null) return false;
            byte[] bytes = view.GetZDO().GetByteArray("lc_basekeeping_wal_v1");
            if (bytes == null) { refuelWalCache = null; return false; }
            if (bytes.Length > 526336) { refuelWalCache = null; return true; }
            long world = ZNet.instance.GetWorldUID();
            string npc = view.GetZDO().GetString("lc_id", "");
            // Reuses the cached answer while the bytes, world and companion id are unchanged.
            if (refuelWalCache != null && refuelWalWorld == world && refuelWalNpc == npc && EconomyRules.Same(bytes, refuelWalCache))
                return refuelWalHeld;
            refuelWalWorld = world;
            refuelWalNpc = npc;
            refuelWalCache = (byte[])bytes.Clone();
            // Undecodable records and non-terminal phases both count as held.
            refuelWalHeld = !BaseKeepingReceiptCodec.TryDecode(bytes, world, npc, out var receipt) || receipt == null ||
                !BaseKeepingRecovery.Terminal(receipt.Phase);
            return refuelWalHeld;
        }

        /// <summary>Rolls back a prepared refuel record when the pack and fireplace are untouched.</summary>
        internal bool ReconcilePreparedBaseKeeping()
        {
            // Rolls back only a Prepared record for the current commander, when the fireplace is
            // loaded and owned and CanAbortPrepared agrees from the live pack, the saved pack and
            // the fire's fuel.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null ||
                ZNet.instance.GetPeerConnections() != 0 || !body.StateReady || body.PersistenceError ||
                body.IsDead() || ZNetScene.instance == null) return false;
            var zdo = view.GetZDO();
            if (!BaseKeepingReceiptCodec.TryDecode(zdo.GetByteArray("lc_basekeeping_wal_v1"), ZNet.instance.GetWorldUID(),
                    zdo.GetString("lc_id", ""), out var receipt) || receipt == null ||
                receipt.Phase != BaseKeepingPhase.Prepared || receipt.Author != body.Commander) return false;
            // The key must be user:id with a non-empty user part; any parse failure leaves the
            // record untouched.
            int split = receipt.FireplaceKey.IndexOf(':');
            if (split < 1 ||
                !long.TryParse(receipt.FireplaceKey.Substring(0, split), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out long user) ||
                !uint.TryParse(receipt.FireplaceKey.Substring(split + 1), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out uint id)) return false;
            var go = ZNetScene.instance.FindInstance(new ZDOID(user, id));
            var fireplace = go ? go.GetComponent<Fireplace>() : null;
            var fireView = fireplace ? fireplace.GetComponent<ZNetView>() : null;
            if (fireView == null || !fireView.IsValid() || !fireView.IsOwner()) return false;
            var inventory = body.GetInventory();
            if (!BaseKeepingRecovery.CanAbortPrepared(receipt, EconomyInventory.MatchesSnapshot(inventory, receipt.ActorBefore),
                    EconomyInventory.SavedMatchesSnapshot(inventory, zdo.GetByteArray("lc_inventory_v1"), receipt.ActorBefore),
                    true, fireView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f))) return false;
            // Held and fuel values are reset to their before values; success is the read-back of
            // the encoded record.
            receipt.Phase = BaseKeepingPhase.RolledBack;
            receipt.HeldAfter = receipt.HeldBefore;
            receipt.FuelAfter = receipt.FuelBefore;
            byte[] encoded = BaseKeepingReceiptCodec.Encode(receipt);
            zdo.Set("lc_basekeeping_wal_v1", encoded);
            return EconomyRules.Same(encoded, zdo.GetByteArray("lc_basekeeping_wal_v1") ?? System.Array.Empty<byte>());
        }

        /// <summary>Marks a held refuel record verified when its unit is proven applied.</summary>
        internal bool ResolveHeldBaseKeeping()
        {
            // Moves a Held record to Verified only when BaseKeepingRecovery.HeldIsProvenApplied
            // accepts it.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null ||
                ZNet.instance.GetPeerConnections() != 0 || !body.StateReady || body.PersistenceError || body.IsDead())
                return false;
            var zdo = view.GetZDO();
            if (!BaseKeepingReceiptCodec.TryDecode(zdo.GetByteArray("lc_basekeeping_wal_v1"), ZNet.instance.GetWorldUID(),
                    zdo.GetString("lc_id", ""), out var receipt) || !BaseKeepingRecovery.HeldIsProvenApplied(receipt))
                return false;
            receipt.Phase = BaseKeepingPhase.Verified;
            byte[] encoded = BaseKeepingReceiptCodec.Encode(receipt);
            zdo.Set("lc_basekeeping_wal_v1", encoded);
            bool saved = EconomyRules.Same(encoded, zdo.GetByteArray("lc_basekeeping_wal_v1") ?? System.Array.Empty<byte>());
            if (saved)
                CompanionDiagnostics.RecordPriority(body, "basekeeping", "refuel record resolved: the held unit is proven applied (fuel " +
                    FuelText(receipt.FuelBefore) + " -> " + FuelText(receipt.FuelAfter) + ", held " + receipt.HeldBefore +
                    " -> " + receipt.HeldAfter + "); the pack is released");
            return saved;
        }

        /// <summary>
        /// Refuses to write when the commander or the last command stamp changed since the record
        /// was made, then reads the bytes back to confirm the write.
        /// </summary>
        private bool SaveRefuel(BaseKeepingReceipt receipt)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || receipt.Author != body.Commander ||
                view.GetZDO().GetLong("lc_last_command", 0L) != receipt.Command) return false;
            byte[] encoded = BaseKeepingReceiptCodec.Encode(receipt);
            view.GetZDO().Set("lc_basekeeping_wal_v1", encoded);
            return EconomyRules.Same(encoded, view.GetZDO().GetByteArray("lc_basekeeping_wal_v1") ?? System.Array.Empty<byte>());
        }

        /// <summary>
        /// Idle when no task is active and no journal is pending.
        /// </summary>
        internal bool BreakfastIdle => state != null && state.Active == null && state.Pending == null;

        /// <summary>Nearest take-granted chest that holds or lists an edible item.</summary>
        internal bool TryFindBreakfast(Vector3 from, out ZDOID container, out string prefab, out float distance)
        {
            // Searches take grants for food: the first listed edible prefab, else the
            // alphabetically first edible item in a take-any chest; the closest grant by saved
            // position wins and NaN marks no result.
            container = default;
            prefab = "";
            distance = float.NaN;
            if (state == null || ObjectDB.instance == null) return false;
            foreach (var grant in state.Grants)
            {
                if ((grant.Rights & EconomyContainerRights.Take) == 0) continue;
                string food = "";
                foreach (var listed in grant.Items)
                {
                    if (!EconomyGrantItems.IsMarker(listed) && IsEdible(listed)) { food = listed; break; }
                }
                if (food.Length == 0 && grant.TakesAny) food = EdibleInChest(grant);
                if (food.Length == 0) continue;
                float d = Vector3.Distance(from, new Vector3(grant.X, grant.Y, grant.Z));
                if (float.IsNaN(distance) || d < distance)
                {
                    container = new ZDOID(grant.User, grant.Id);
                    prefab = food;
                    distance = d;
                }
            }
            return !float.IsNaN(distance);
        }

        /// <summary>
        /// Edible means a consumable with positive food value.
        /// </summary>
        private static bool IsEdible(string prefab)
        {
            var shared = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0f;
        }

        /// <summary>
        /// Reads the chest only when it is loaded, owned, not busy and loads without error;
        /// otherwise returns empty.
        /// </summary>
        private string EdibleInChest(EconomyGrant grant)
        {
            var container = Resolve(grant.User, grant.Id);
            if (!container) return "";
            var containerView = ContainerView(container);
            if (containerView == null || !containerView.IsValid() || !containerView.IsOwner() || Busy(container, containerView)) return "";
            try { ContainerLoad.Invoke(container, System.Array.Empty<object>()); }
            catch (System.Exception) { return ""; }
            string best = "";
            foreach (var item in container.GetInventory().GetAllItems())
            {
                if (!EconomyInventory.Eligible(item)) continue;
                string prefab = EconomyInventory.Prefab(item);
                if (prefab.Length == 0) continue;
                // Keeps the ordinally smallest edible prefab, so the choice is stable: between
                // CookedMeat and Bread, Bread is kept.
                if ((best.Length == 0 || string.CompareOrdinal(prefab, best) < 0) && IsEdible(prefab)) best = prefab;
            }
            return best;
        }

        /// <summary>
        /// Chain readiness plus no active task.
        /// </summary>
        internal bool BrewingReady(out string reason)
        {
            if (!ChainReady(out reason)) return false;
            if (ChainBusy) { reason = "another economy task owns the inventory"; return false; }
            return true;
        }

        internal bool BrewingSupplyActive(string taskId) => state?.Active?.Id == taskId;

        /// <summary>
        /// True only for a fully completed take by the current commander with the exact item and
        /// units, no pending journal, and the saved pack equal to the live one.
        /// </summary>
        internal bool BrewingSupplyConfirmed(string taskId, string input, int units)
        {
            if (!ChainReady(out _) || !ChainTryGetTask(taskId, out var task) || task == null ||
                task.Author != body.Commander || task.Kind != EconomyTaskKind.Take || task.Item != input ||
                task.Requested != units || task.Completed != units || task.Status != EconomyTaskStatus.Completed ||
                HasPendingOperation) return false;
            return EconomyInventory.SavedMatchesSnapshot(body.GetInventory(), view.GetZDO().GetByteArray("lc_inventory_v1"),
                EconomyInventory.Capture(body.GetInventory()));
        }

        /// <summary>Local readiness for a chain step: ready state, no pending journal
        /// and an unlocked inventory.</summary>
        internal bool ChainReady(out string reason)
        {
            // Settling deferred aborts happens here, after the pending check, so a queued abort is
            // applied before new work is considered.
            reason = "";
            if (!Ready()) { reason = Failed ? LastReason : EconomyLiveText.Get("eco.tx.not_ready"); return false; }
            if (HasPendingOperation) { reason = EconomyLiveText.Get("eco.tx.pending_first"); return false; }
            ChainSettleDeferred();
            if (body.InventoryMutationLocked) { reason = EconomyLiveText.Get("eco.tx.mutation_locked"); return false; }
            return true;
        }

        /// <summary>True while any owner task owns the single mutation slot.</summary>
        internal bool ChainBusy => state != null && state.Active != null;

        /// <summary>Queues one bounded fetch from a take-granted container as an
        /// owner-visible logistics task sharing the single task journal.</summary>
        internal bool ChainQueueTake(ZDOID container, string prefab, int amount, out string taskId,
            out string reason, bool errand = false)
        {
            // Queues a take of 1 to 1000 units; the errand flag is stored as Autonomous so
            // ErrandTake can find it later.
            taskId = "";
            if (!ChainReady(out reason)) return false;
            if (amount < 1 || amount > 1000) { reason = EconomyLiveText.Get("eco.tx.bad_take_amount"); return false; }
            var grant = state.Grants.FirstOrDefault(g => g.User == container.UserID && g.Id == container.ID);
            if (grant == null || !grant.Allows(EconomyContainerRights.Take, prefab))
            { reason = EconomyLiveText.Format("eco.tx.no_take_right", prefab); return false; }
            if (state.Active != null) { reason = EconomyLiveText.Get("eco.tx.busy"); return false; }
            var task = new EconomyTask {
                Author = body.Commander, Created = System.DateTime.UtcNow.Ticks, Kind = EconomyTaskKind.Take,
                ContainerUser = container.UserID, ContainerId = container.ID, Item = prefab,
                Requested = amount, Status = EconomyTaskStatus.Accepted, Autonomous = errand };
            if (!state.Enqueue(task)) { reason = EconomyLiveText.Get("eco.tx.queue_refused"); return false; }
            Flush();
            if (Failed) { reason = LastReason; return false; }
            taskId = task.Id; reason = ""; return true;
        }

        /// <summary>Queues one bounded locally authorized craft chain using the same
        /// crafting-activation and task rules as the ordinary host supervisor.</summary>
        internal bool ChainQueueCraft(string prefab, int batches, out string taskId,
            out bool addedPermission, out string reason)
        {
            // Chain crafts may add their own permission, capped by MaximumChainPermissions; if
            // Enqueue refuses, the added permission is removed again.
            taskId = ""; addedPermission = false;
            if (!ChainReady(out reason)) return false;
            if (!EconomyRules.ChainCraft(prefab) || batches < 1 || batches > 10)
            { reason = EconomyLiveText.Get("eco.tx.bad_craft_order"); return false; }
            if (state.Active != null) { reason = EconomyLiveText.Get("eco.tx.busy"); return false; }
            if (!state.CraftPermissions.Contains(prefab))
            {
                if (state.CraftPermissions.Count >= MaximumChainPermissions)
                { reason = EconomyLiveText.Get("eco.tx.too_many_permissions"); return false; }
                state.CraftPermissions.Add(prefab); addedPermission = true;
            }
            var task = new EconomyTask {
                Author = body.Commander, Created = System.DateTime.UtcNow.Ticks,
                Kind = EconomyTaskKind.Craft, Item = prefab, Requested = batches,
                Status = EconomyTaskStatus.Accepted };
            if (!state.Enqueue(task))
            {
                if (addedPermission) { state.CraftPermissions.Remove(prefab); addedPermission = false; }
                reason = EconomyLiveText.Get("eco.tx.queue_refused"); return false;
            }
            // Registering the id routes this task to EvaluateChainCraft even for items the legacy
            // path supports.
            chainTasks.Add(task.Id);
            state.Record("chain-craft " + prefab + " x" + batches);
            Flush();
            if (Failed) { reason = LastReason; return false; }
            taskId = task.Id; reason = "";
            return true;
        }

        /// <summary>Marks a library-created task as belonging to one explicit Chain.</summary>
        internal void ChainRegister(string taskId) { if (taskId.Length > 0) chainTasks.Add(taskId); }

        /// <summary>
        /// Searches the whole queue, not only the active task.
        /// </summary>
        internal bool ChainTryGetTask(string taskId, out EconomyTask task)
        {
            task = state == null ? null : state.Tasks.FirstOrDefault(t => t.Id == taskId);
            return task != null;
        }

        /// <summary>Cancels an unresolved owned task without choosing an autonomous
        /// replacement. A prepared journal is retained and recovered before it.</summary>
        internal void ChainAbort(string taskId, string reason)
        {
            // Empty ids are ignored; aborts that cannot settle now are remembered and applied
            // later.
            if (string.IsNullOrEmpty(taskId)) return;
            if (!Ready() || state == null || state.Pending != null)
            {
                // Aborts that cannot settle now are retained and applied at the next
                // settled boundary (see ChainSettleDeferred).
                deferredAborts.Remember(taskId, reason);
                return;
            }
            if (EconomyRules.CancelChainTask(state, taskId, reason)) { craftTimer = 0f; Flush(); }
        }

        /// <summary>Cancels the active task when it is this commander's errand Take.
        /// Returns true when such an errand was cancelled.</summary>
        internal bool ChainCancelStaleErrandTake(string reason)
        {
            // Only this commander's errand take is cancelled, through the same abort path.
            var task = state?.Active;
            if (!EconomyRules.ErrandTake(task, body.Commander)) return false;
            ChainAbort(task.Id, reason);
            return true;
        }

        /// <summary>Applies deferred aborts once state is ready and no journal blocks settlement.</summary>
        internal void ChainSettleDeferred()
        {
            // Applies remembered aborts when the state is ready and no journal is pending, saving
            // only when at least one applied.
            if (deferredAborts.Count == 0 || !Ready() || state == null || state.Pending != null) return;
            if (deferredAborts.Apply(state) > 0) { craftTimer = 0f; Flush(); }
        }

        /// <summary>Removes a global craft right only when no unresolved task or
        /// journal uses that item.</summary>
        internal bool ChainRevokeCraft(string prefab)
        {
            // A permission stays while any unresolved craft task uses it or a journal is pending.
            if (!Ready() || state == null || state.Pending != null) return false;
            if (state.Tasks.Any(t => !t.Terminal && t.Kind == EconomyTaskKind.Craft && t.Item == prefab))
                return false;
            if (state.CraftPermissions.Remove(prefab))
            {
                state.Record("chain-craft-revoked " + prefab); Flush();
            }
            return !Failed;
        }

        /// <summary>Local verified containers with Take rights. allObserved is false when any
        /// grant could not be identified or loaded, letting prepared plans remain waiting.</summary>
        internal List<ProgressionContainer> ChainContainers(out bool allObserved, Vector3? from = null)
        {
            // Reports take-granted containers with per-prefab counts limited to what the grant
            // allows.
            var result = new List<ProgressionContainer>();
            allObserved = true;
            if (!Ready() || state == null) { allObserved = false; return result; }
            foreach (var grant in state.Grants)
            {
                if ((grant.Rights & EconomyContainerRights.Take) == 0) continue;
                var container = Resolve(grant.User, grant.Id);
                // A grant whose container is not loaded or not owned makes allObserved false.
                if (!container) { allObserved = false; continue; }   // out of range/unloaded
                var view = ContainerView(container);
                if (!view || !view.IsValid() || !view.IsOwner()) { allObserved = false; continue; }
                // A busy container is still listed from its current contents, but marked
                // unverified.
                bool verified = !Busy(container, view);
                if (verified)
                {
                    try { ContainerLoad.Invoke(container, System.Array.Empty<object>()); }
                    catch (System.Exception) { allObserved = false; continue; }
                }
                var counts = new Dictionary<string, int>(System.StringComparer.Ordinal);
                foreach (var item in container.GetInventory().GetAllItems())
                {
                    if (!EconomyInventory.Eligible(item)) continue;
                    string p = EconomyInventory.Prefab(item);
                    if (p.Length == 0 || !grant.Allows(EconomyContainerRights.Take, p)) continue;
                    counts[p] = counts.TryGetValue(p, out var c) ? c + item.m_stack : item.m_stack;
                }
                result.Add(new ProgressionContainer {
                    Id = grant.User + ":" + grant.Id, Items = counts, Reserve = grant.Reserve,
                    Verified = verified, Distance = Vector3.Distance(from ?? transform.position, container.transform.position) });
                if (!verified) allObserved = false;
            }
            return result;
        }

        private bool EvaluateChainCraft(EconomyTask task, float dt, out Vector3 destination, out string status)
        {
            // Chain craft of one unit: like the legacy path, but any ordinary ingredients are
            // allowed, stations are searched within 60 metres, and a missing workbench may lead to
            // a camp request.
            destination = transform.position;
            status = EconomyLiveText.Format("eco.tx.checking_recipe", task.Item);
            if (!EconomyRules.ChainCraft(task.Item) || !state.CraftPermissions.Contains(task.Item))
                return Block(task, EconomyLiveText.Get("eco.tx.not_confirmed"), out status);
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(task.Item) : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            var recipe = item ? ObjectDB.instance.GetRecipe(item.m_itemData) : null;
            if (!recipe || !recipe.m_enabled || recipe.m_noCraftOnlyUpgrade || recipe.m_requireOnlyOneIngredient ||
                !recipe.m_item || recipe.m_item.gameObject.name != task.Item || recipe.m_resources == null ||
                recipe.m_resources.Length == 0 || recipe.m_resources.Length > 32 || recipe.m_resources.Any(r => r == null))
                return Block(task, EconomyLiveText.Get("eco.tx.actual_recipe"), out status);
            // At least one ordinary ingredient with a positive amount is required.
            if (recipe.m_resources.Where(r => r.m_resItem && !r.m_upgraderResource && r.GetAmount(1) > 0).ToArray().Length == 0)
                return Block(task, EconomyLiveText.Get("eco.tx.no_ordinary_materials"), out status);
            if (recipe.m_item.m_itemData.m_shared.m_questItem || recipe.m_item.m_itemData.m_shared.m_dlc.Length > 0)
                return Block(task, EconomyLiveText.Get("eco.tx.needs_dlc"), out status);
            CraftingStation station = null; var required = recipe.GetRequiredStation(1);
            if (required)
            {
                // The nearest station within ChainStationRange; none found may start a camp for
                // workbench recipes.
                station = CraftingStation.FindClosestStationInRange(required.m_name, transform.position, ChainStationRange);
                if (!station)
                {
                    // No station within reach: a workbench recipe may request a camp instead.
                    if (CampTask(task, required, recipe, ref destination, out status, out bool move))
                        return move;
                    return Block(task, EconomyLiveText.Format("eco.tx.no_station_radius", ChainStationRange.ToString("0")), out status);
                }
                destination = station.transform.position;
                if (!EconomyRules.Finite(station.m_useDistance) || station.m_useDistance <= 0)
                    return Block(task, EconomyLiveText.Get("eco.tx.station_distance"), out status);
                InteractionStopDistance = System.Math.Min(1.5f, station.m_useDistance * .8f);
                if (!PrivateArea.CheckAccess(destination, 0, false, false)) return Block(task, EconomyLiveText.Get("eco.tx.station_ward"), out status);
                if (!station.InUseDistance(body)) { status = EconomyLiveText.Format("eco.tx.going_to_station", task.Item); return true; }
                // Visibility is checked only after arrival, unlike the legacy path, which checks
                // it before walking.
                if (!StationVisible(station)) return Block(task, EconomyLiveText.Get("eco.tx.station_blocked_view"), out status);
                if (station.m_upgrader || !station.m_hasCraftTab || station.GetLevel(true) < recipe.GetRequiredStationLevel(1)) return Block(task, EconomyLiveText.Get("eco.tx.station_mismatch"), out status);
                if (CompanionStationRules.RoofRequired(station.m_craftRequireRoof))
                {
                    if (station.m_roofCheckPoint == null) return Block(task, EconomyLiveText.Get("eco.tx.station_no_roof_point"), out status);
                    Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float cover, out bool onPiece);
                    if (!onPiece || cover < .7f)
                    {
                        // A bench that requires a roof may be covered by a field shelter
                        // task instead of blocking the whole chain.
                        if (FieldShelterTask(task, station, recipe, dt,
                            ref destination, out status, out bool move)) return move;
                        return Block(task, EconomyLiveText.Get("eco.tx.station_roof"), out status);
                    }
                }
                if (station.m_craftRequireFire && !EffectArea.IsPointPlus025InsideBurningArea(station.transform.position)) return Block(task, EconomyLiveText.Get("eco.tx.station_fire"), out status);
            }
            bool stationCheated = StationCheatMark.IsCheated(station?.GetComponent<ZNetView>()?.GetZDO());
            var actor = body.GetInventory(); var actorAfter = EconomyInventory.Copy(actor);
            // The dry run must succeed with the backpack's own materials.
            if (!EconomyInventory.Craft(actorAfter, recipe, body.Commander, body.GetHoverName(), stationCheated))
                return Block(task, EconomyLiveText.Get("eco.tx.no_materials_pack"), out status);
            float after = actorAfter.GetAllItems().Sum(i => i.GetWeight(-1));
            if (!EconomyRules.Finite(after) || after > body.MaxCarryWeight())
                return Block(task, EconomyLiveText.Get("eco.tx.too_heavy"), out status);
            craftTimer += dt;
            float time = InventoryGui.instance ? InventoryGui.instance.m_craftDuration : 2f;
            if (!EconomyRules.Finite(time) || time < .1f) time = 2f;
            time = FastCraftPolicy.CraftSeconds(time);
            if (craftTimer < time) { station?.PokeInUse(); status = EconomyLiveText.Format("eco.tx.crafting", task.Item); return false; }
            // One unit per journal, as in the legacy path.
            var journal = Prepare(task, 1, actor, actorAfter, null, null);
            if (journal == null) { status = LastReason; return false; }
            if (!Commit(journal, null, () => EconomyInventory.Craft(actor, recipe, body.Commander, body.GetHoverName(), stationCheated)))
                return Block(task, EconomyLiveText.Get("eco.tx.chain_craft_failed"), out status);
            craftTimer = 0f; station?.PokeInUse(); status = EconomyLiveText.Format("eco.tx.chain_craft_confirmed", task.Completed, task.Requested, task.Item);
            return false;
        }

        /// <summary>Deposit grant rights and their item scope, which may be the truthful empty scope.</summary>
        internal Dictionary<string, HashSet<string>> ChestSortDepositGrants()
        {
            // Deposit grants keyed by grant key, each with its item scope from
            // EconomyGrantItems.SortScope.
            var result = new Dictionary<string, HashSet<string>>(System.StringComparer.Ordinal);
            if (!Ready() || state == null) return result;
            foreach (var grant in state.Grants)
            {
                if ((grant.Rights & EconomyContainerRights.Deposit) == 0) continue;
                result[grant.Key] = ChestSortScope(grant, EconomyContainerRights.Deposit);
            }
            return result;
        }

        /// <summary>Take grant rights and their item scope, used only for trusted container contents.</summary>
        internal Dictionary<string, HashSet<string>> ChestSortTakeGrants()
        {
            // Same as the deposit version but for take grants.
            var result = new Dictionary<string, HashSet<string>>(System.StringComparer.Ordinal);
            if (!Ready() || state == null) return result;
            foreach (var grant in state.Grants)
            {
                if ((grant.Rights & EconomyContainerRights.Take) == 0) continue;
                result[grant.Key] = ChestSortScope(grant, EconomyContainerRights.Take);
            }
            return result;
        }

        internal static HashSet<string> ChestSortScope(EconomyGrant grant, EconomyContainerRights right) =>
            EconomyGrantItems.SortScope(grant.Items, grant.Rights, right);

        /// <summary>True only when the normal-play contract holds: shared state ready and
        /// no task/journal, plus an idle body with no attack, evasion or equip latch.</summary>
        internal bool CanUseCookingInventory(out string reason)
        {
            // Cooking may use the inventory only when no task, journal, lock, attack or evasion
            // holds it.
            reason = "";
            if (!Ready() || Failed || HasPendingOperation) { reason = "Economy inventory is not ready or has a pending operation"; return false; }
            if (state.Active != null) { reason = "Another economy task owns the inventory"; return false; }
            if (body.InventoryMutationLocked || body.InAttack() || body.Evasion.Busy)
            { reason = "Inventory, attack or evasion is busy"; return false; }
            return true;
        }

        /// <summary>Logistics category of one live item.</summary>
        internal static Core.StorageCategory LogisticsCategoryOf(ItemDrop.ItemData item) =>
            StorageCategoryOf(item);

        /// <summary>
        /// Readable means the key resolves to a loaded container that passes game access.
        /// </summary>
        private bool LogisticsReadable(string key)
        {
            var container = HaulContainer(key);
            return container != null && GameAccess(container);
        }

        /// <summary>Prefabs a take grant may hand out: its named items, plus the chest's
        /// eligible contents when it takes any item.</summary>
        private System.Collections.Generic.List<string> TakeablePrefabsOf(EconomyGrant grant)
        {
            // Listed items, plus eligible contents for take-any grants; a chest count of -1 for
            // the empty prefab means the chest cannot be read, and only the listed items are
            // returned.
            var named = grant.ListedItems;
            if (!grant.TakesAny) return named;
            if (HaulChestUnits(grant.Key, "") < 0) return named;   // read refused
            var container = HaulContainer(grant.Key);
            if (container == null) return named;
            foreach (var item in container.GetInventory().GetAllItems())
            {
                string prefab = EconomyInventory.Prefab(item);
                if (prefab.Length > 0 && EconomyInventory.Eligible(item) && !named.Contains(prefab))
                    named.Add(prefab);
            }
            return named;
        }

        internal List<Core.ToolCandidate> ToolFetchCandidates(Vector3 basePoint, Vector3 npcPoint,
            Core.ToolKind kind)
        {
            // One candidate per matching item row in each readable take-granted chest.
            var result = new List<Core.ToolCandidate>();
            if (kind == Core.ToolKind.None || !Ready() || state == null) return result;
            foreach (var grant in state.Grants)
            {
                if ((grant.Rights & EconomyContainerRights.Take) == 0) continue;
                if (!LogisticsReadable(grant.Key)) continue;
                foreach (var prefab in TakeablePrefabsOf(grant))
                {
                    if (Core.ToolFetchRules.KindOfTool(prefab) != kind) continue;
                    if (HaulChestUnits(grant.Key, prefab) < 1) continue;   // no tool in it
                    var container = HaulContainer(grant.Key);
                    if (container == null) continue;
                    // Each stored item row supplies its own durability and tier.
                    float containerDist = Mathf.Sqrt((grant.X - basePoint.x) * (grant.X - basePoint.x) +
                        (grant.Z - basePoint.z) * (grant.Z - basePoint.z));
                    float npcDist = Vector3.Distance(npcPoint, container.transform.position);
                    foreach (var item in container.GetInventory().GetAllItems())
                    {
                        if (item?.m_shared == null || EconomyInventory.Prefab(item) != prefab) continue;
                        float maximum = item.GetMaxDurability();
                        // Durability ratio, e.g. 50 of 200 gives 0.25; items without durability
                        // count as 1 and a non-positive maximum gives NaN.
                        float ratio = item.m_shared.m_useDurability
                            ? (maximum > 0 ? Mathf.Clamp01(item.m_durability / maximum) : float.NaN)
                            : 1f;
                        result.Add(new Core.ToolCandidate(prefab, grant.Key, kind,
                            item.m_shared.m_toolTier, ratio, true, true, containerDist, npcDist));
                    }
                }
            }
            return result;
        }

        /// <summary>True when the container at this key carries a deposit grant for the prefab.</summary>
        internal bool GoalLoopHasDepositGrant(string key, string prefab)
        {
            // Looks up the grant by the parsed key and checks its deposit right for the prefab.
            if (state == null || !TryKey(key, out long user, out uint id)) return false;
            var grant = state.Grants.FirstOrDefault(g => g.User == user && g.Id == id);
            return grant != null && grant.Allows(EconomyContainerRights.Deposit, prefab);
        }

        /// <summary>True when this key holds a staging chest of the fixed wooden kind.</summary>
        internal bool GoalLoopIsStagingChest(string key)
        {
            // The chest's Piece object name must start with the staging prefab name, so a cloned
            // instance still matches.
            var container = HaulContainer(key);
            if (container == null) return false;
            var piece = container.GetComponentInParent<Piece>();
            return piece != null && piece.gameObject.name.StartsWith(StagingPrefab, System.StringComparison.Ordinal);
        }

        /// <summary>Adds a deposit right for one prefab to a goal loop's own staging chest.
        /// Rights are raised additively; other grants never change.</summary>
        internal bool GoalLoopRegisterStagingGrant(string key, string prefab, out string reason)
        {
            // Adds a deposit right for one prefab on a staging chest owned by the goal loop;
            // existing rights are kept and only the deposit bit is raised.
            reason = "";
            if (!ChainReady(out reason)) return false;
            if (!TryKey(key, out long user, out uint id) || string.IsNullOrEmpty(prefab)
                || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(prefab) == null)
            { reason = EconomyLiveText.Get("eco.tx.temp_chest_invalid"); return false; }
            var loop = GetComponent<CompanionGoalLoop>();
            if (loop == null || !loop.OwnsStagingChest(key, prefab))
            { reason = EconomyLiveText.Get("eco.tx.temp_chest_not_goal"); return false; }
            var container = HaulContainer(key);
            if (container == null || !GoalLoopIsStagingChest(key))
            { reason = EconomyLiveText.Get("eco.tx.temp_chest_missing"); return false; }
            var view = ContainerView(container);
            if (view == null || !view.IsValid() || !view.IsOwner() || Busy(container, view)
                || !GameAccess(container))
            { reason = EconomyLiveText.Get("eco.tx.temp_chest_unavailable"); return false; }
            var grant = state.Grants.FirstOrDefault(g => g.User == user && g.Id == id);
            if (grant == null)
            {
                if (state.Grants.Count >= 32)
                { reason = EconomyLiveText.Get("eco.tx.container_limit"); return false; }
                grant = new EconomyGrant { User = user, Id = id };
                state.Grants.Add(grant);
            }
            // Reserve resets to 0 only when the grant had no items, and the saved position is
            // refreshed from the live chest.
            grant.Rights |= EconomyContainerRights.Deposit;
            if (grant.Items.Count == 0) grant.Reserve = 0;
            var pos = container.transform.position; grant.X = pos.x; grant.Y = pos.y; grant.Z = pos.z;
            // The prefab is added only if not already allowed; at 32 listed items no more are
            // added.
            if (!grant.Allows(EconomyContainerRights.Deposit, prefab))
            {
                if (grant.Items.Count >= 32)
                { reason = EconomyLiveText.Get("eco.tx.temp_chest_full"); return false; }
                grant.Items.Add(prefab);   // provenance: this prefab, never "anything"
            }
            state.Record("goal-staging-grant " + grant.Key + " " + prefab);
            Flush();
            if (Failed) { reason = LastReason; return false; }
            return true;
        }

        /// <summary>Reports whether the zone at the saved point is loaded and, when the
        /// container resolves, its live position.</summary>
        internal bool GoalLoopObserveContainer(string key, float savedX, float savedY, float savedZ,
            out Vector3 position, out bool areaLoaded)
        {
            // Position starts as the saved point; zone loading is checked there, and a resolved
            // container replaces it.
            position = new Vector3(savedX, savedY, savedZ);
            areaLoaded = false;
            try { areaLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(position); }
            catch (System.Exception) { areaLoaded = false; }
            var container = HaulContainer(key);
            if (container == null) return false;
            position = container.transform.position;
            return true;
        }

        /// <summary>Counts the claimed prefabs in each readable granted chest; a chest
        /// that cannot be read reports an unknown sample.</summary>
        internal List<Core.GatherChestSample> GatherLimitChestSamples(IReadOnlyList<string> prefabs, Vector3 basePoint)
        {
            // For each grant claiming some of the prefabs, sums their units when every count is
            // readable; otherwise the sample is unknown with zero units.
            var result = new List<Core.GatherChestSample>();
            if (prefabs == null || prefabs.Count == 0 || !Ready() || state == null) return result;
            foreach (var grant in state.Grants)
            {
                if (grant.Rights == EconomyContainerRights.None) continue;
                var claimed = new System.Collections.Generic.List<string>();
                foreach (var prefab in prefabs)
                    if (grant.AllowsAnyRight(prefab)) claimed.Add(prefab);
                if (claimed.Count == 0) continue;
                float dx = grant.X - basePoint.x, dz = grant.Z - basePoint.z;
                // Distance from the base is horizontal, using the saved grant position.
                float separation = (float)System.Math.Sqrt(dx * dx + dz * dz);
                long joint = 0;
                bool complete = LogisticsReadable(grant.Key);
                if (complete)
                {
                    foreach (var prefab in claimed)
                    {
                        int units = HaulChestUnits(grant.Key, prefab);
                        if (units < 0) { complete = false; break; }
                        joint += units;
                    }
                }
                // The long sum is clamped to int.MaxValue.
                result.Add(new Core.GatherChestSample(grant.Key,
                    complete ? (int)System.Math.Min((long)int.MaxValue, joint) : 0,
                    complete ? Core.GatherChestConfidence.Fresh : Core.GatherChestConfidence.Unknown,
                    separation));
            }
            return result;
        }

        internal bool HaulReady(out string reason) => ChainReady(out reason);

        internal bool HaulBusy => state != null && state.Active != null;

        internal bool HaulAutonomousOn => state != null && state.Autonomous;

        /// <summary>
        /// Parses a user:id key; both parts must be non-zero, so 123:45 gives user 123 and id 45
        /// while :45 and 0:5 fail.
        /// </summary>
        private static bool TryKey(string key, out long user, out uint id)
        {
            user = 0;
            id = 0;
            int split = key.IndexOf(':');
            return split > 0 && long.TryParse(key.Substring(0, split), out user) &&
                uint.TryParse(key.Substring(split + 1), out id) && user != 0 && id != 0;
        }

        private Container HaulContainer(string key) =>
            TryKey(key, out long user, out uint id) ? Resolve(user, id) : null;

        /// <summary>
        /// First eligible stack of the prefab the companion carries.
        /// </summary>
        private ItemDrop.ItemData FirstHeld(string prefab) =>
            body.GetInventory().GetAllItems().FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == prefab);

        internal int HaulNpcUnits(string prefab) => EconomyInventory.Count(body.GetInventory(), prefab);

        /// <summary>
        /// Units in the chest, or -1 when it is not loaded, not owned, busy or fails to load.
        /// </summary>
        internal int HaulChestUnits(string key, string prefab)
        {
            var container = HaulContainer(key);
            if (container == null) return -1;
            var view = ContainerView(container);
            if (view == null || !view.IsValid() || !view.IsOwner() || Busy(container, view)) return -1;
            try { ContainerLoad.Invoke(container, System.Array.Empty<object>()); }
            catch (System.Exception) { return -1; }
            return EconomyInventory.Count(container.GetInventory(), prefab);
        }

        /// <summary>Count that tolerates a container in use: its current contents are
        /// counted without reloading.</summary>
        internal int HaulChestUnitsLive(string key, string prefab)
        {
            var container = HaulContainer(key);
            if (container == null) return -1;
            var view = ContainerView(container);
            if (view == null || !view.IsValid() || !view.IsOwner()) return -1;
            if (!Busy(container, view))
            {
                try { ContainerLoad.Invoke(container, System.Array.Empty<object>()); }
                catch (System.Exception) { return -1; }
            }
            return EconomyInventory.Count(container.GetInventory(), prefab);
        }

        /// <summary>Free capacity for one item kind (slot-exact), or -1 unknown.</summary>
        internal int HaulChestFree(string key, string prefab)
        {
            // Free room for a prefab, measured for a stack the companion carries; with none
            // carried it reports 0, and -1 means unknown.
            var container = HaulContainer(key);
            if (container == null || state == null) return -1;
            var view = ContainerView(container);
            if (view == null || !view.IsValid() || !view.IsOwner() || Busy(container, view)) return -1;
            if (!GameAccess(container)) return -1;
            try { ContainerLoad.Invoke(container, System.Array.Empty<object>()); }
            catch (System.Exception) { return -1; }
            var held = FirstHeld(prefab);
            return held != null ? EconomyInventory.Capacity(container.GetInventory(), held) : 0;
        }

        internal System.Collections.Generic.List<Core.HaulChest> HaulObserveChests(System.Collections.Generic.IEnumerable<string> prefabs = null)
        {
            // Lists deposit grants; capacity is measured only for the given prefabs, each counted
            // once.
            var result = new System.Collections.Generic.List<Core.HaulChest>();
            if (!Ready() || state == null) return result;
            // Without prefabs only the rights are read; no capacity is measured.
            var prefix = (prefabs ?? Enumerable.Empty<string>()).Distinct().ToArray();
            foreach (var grant in state.Grants)
            {
                if ((grant.Rights & EconomyContainerRights.Deposit) == 0) continue;
                // Distance stays float.MaxValue when the chest is not loaded.
                var summary = new Core.HaulChest { Key = grant.Key, DepositRight = true,
                    Reserve = grant.Reserve, Distance = float.MaxValue, AllowAll = grant.DepositsAny };
                foreach (var allowed in grant.Items)
                    if (!Core.EconomyGrantItems.IsMarker(allowed)) summary.Allowed.Add(allowed);
                var container = Resolve(grant.User, grant.Id);
                if (container != null)
                {
                    summary.Distance = Vector3.Distance(transform.position, container.transform.position);
                    var view = ContainerView(container);
                    summary.Busy = view != null && view.IsValid() && view.IsOwner() && Busy(container, view);
                    // Usable becomes true once any prefab's free room is known.
                    foreach (var prefab in prefix)
                    {
                        int free = HaulChestFree(grant.Key, prefab);
                        if (free < 0) continue;
                        summary.Usable = true;
                        summary.Free[prefab] = free;
                    }
                }
                result.Add(summary);
            }
            return result;
        }

        internal Core.HaulPoint HaulChestPoint(string key)
        {
            // NaN coordinates mark a chest that is not loaded.
            var container = HaulContainer(key);
            if (container == null) return new Core.HaulPoint(float.NaN, float.NaN, float.NaN);
            var at = container.transform.position;
            return new Core.HaulPoint(at.x, at.y, at.z);
        }

        internal Core.HaulTaskView HaulView(string taskId)
        {
            // Null for an unknown task id; the status is cast to the haul status enum.
            var task = state?.Tasks.FirstOrDefault(t => t.Id == taskId);
            if (task == null) return null;
            return new Core.HaulTaskView {
                Status = (HaulTaskStatus)task.Status, Requested = task.Requested, Completed = task.Completed,
                Reason = task.Reason ?? "", PendingJournal = state.Pending != null && state.Pending.Task == taskId };
        }

        internal bool HaulQueueDeposit(string taskId, string chestKey, string prefab, int amount, out string reason)
        {
            // Task ids must be 32 characters and amounts 1 to 1000.
            if (!ChainReady(out reason)) return false;
            if (taskId.Length != 32 || amount < 1 || amount > 1000 || !TryKey(chestKey, out long user, out uint id))
            { reason = EconomyLiveText.Get("eco.tx.bad_haul"); return false; }
            var grant = state.Grants.FirstOrDefault(g => g.User == user && g.Id == id);
            if (grant == null || !grant.Allows(EconomyContainerRights.Deposit, prefab))
            { reason = EconomyLiveText.Format("eco.tx.no_deposit_right", prefab); return false; }
            if (state.Active != null) { reason = EconomyLiveText.Get("eco.tx.busy"); return false; }
            var task = new EconomyTask {
                Id = taskId, Author = body.Commander, Created = System.DateTime.UtcNow.Ticks,
                Kind = EconomyTaskKind.Deposit, ContainerUser = user, ContainerId = id, Item = prefab,
                Requested = amount, Status = EconomyTaskStatus.Accepted };
            if (!state.Enqueue(task)) { reason = EconomyLiveText.Get("eco.tx.queue_refused"); return false; }
            state.Record("haul-deposit " + prefab + " x" + amount);
            Flush();
            if (Failed) { reason = LastReason; return false; }
            reason = "";
            return true;
        }

        internal bool HaulAbort(string taskId, string reason)
        {
            // A missing or finished task needs no abort and reports success; a pending journal
            // postpones it.
            if (state == null) return false;
            var task = state.Tasks.FirstOrDefault(t => t.Id == taskId);
            if (task == null || task.Terminal) return true;
            if (!Ready() || state.Pending != null) return false;
            task.Status = EconomyTaskStatus.Cancelled;
            task.SystemInterruption = false;
            task.Reason = reason;
            craftTimer = 0f;
            state.Record("haul-cancelled " + task.Id + " " + reason);
            Flush();
            return !Failed;
        }

        /// <summary>Mission outcome of the economy role for the owner's supervisor.</summary>
        internal MissionOutcome ReadRoleOutcome(out string detail, out bool craftChain)
        {
            // Maps economy state to a mission outcome; anything not clearly finished reads as
            // Running.
            detail = "";
            craftChain = false;
            if (view == null || !view.IsValid() || !view.IsOwner() || state == null || Failed || !loaded ||
                body.Mode != CompanionMode.Economy) return MissionOutcome.Running;
            var driver = GetComponent<ProgressionDriver>();
            // A craft chain is reported when the progression driver has a run with a non-default
            // phase.
            craftChain = driver != null && driver.CurrentRun != null && driver.CurrentRun.Phase != default;
            if (state.Pending != null || driver != null && driver.Active) return MissionOutcome.Running;
            var task = state.Active;
            if (task == null)
            {
                // With autonomy on, an empty queue is still Running, since autonomous work may
                // begin.
                if (state.Autonomous) return MissionOutcome.Running;
                detail = EconomyLiveText.Get("eco.tx.all_done");
                return MissionOutcome.Completed;
            }
            if (task.Status == EconomyTaskStatus.Blocked) { detail = task.Reason; return MissionOutcome.Blocked; }
            // Only user interruptions are refusals; system pauses stay Running.
            if (task.Status == EconomyTaskStatus.Interrupted && !task.SystemInterruption)
            { detail = task.Reason; return MissionOutcome.Refused; }
            return MissionOutcome.Running;
        }

        /// <summary>Drives a field shelter over a roof-blocked station when the recipe is
        /// otherwise craftable. True when the shelter step decided the outcome.</summary>
        private bool FieldShelterTask(EconomyTask task, CraftingStation station, Recipe recipe, float dt,
            ref Vector3 destination, out string status, out bool move)
        {
            // Tries a field shelter only when the recipe is craftable from a copy of the pack.
            status = "";
            move = false;
            var building = GetComponent<CompanionBuilding>();
            if (building == null || station == null || !CompanionStationRules.RoofRequired(station.m_craftRequireRoof)) return false;
            bool cheated = StationCheatMark.IsCheated(station.GetComponent<ZNetView>()?.GetZDO());
            if (!EconomyInventory.Craft(EconomyInventory.Copy(body.GetInventory()), recipe, body.Commander, body.GetHoverName(), cheated))
                return false;
            // Working sets the shelter spot as the destination with a stop distance of at least
            // 0.5; NotNeeded and Done wait; any other step blocks the task.
            switch (building.DriveFieldShelter(station, dt, out bool walk, out Vector3 spot, out float stopDistance, out string text))
            {
                case FieldShelterStep.Working:
                    destination = spot;
                    InteractionStopDistance = System.Math.Max(0.5f, stopDistance);
                    craftTimer = 0f;
                    status = text;
                    move = walk;
                    return true;
                case FieldShelterStep.NotNeeded:
                case FieldShelterStep.Done:
                    craftTimer = 0f;
                    status = text.Length > 0 ? text : EconomyLiveText.Get("eco.tx.shelter_roof_check");
                    return true;
                default:
                    Block(task, text.Length > 0 ? text : EconomyLiveText.Get("eco.tx.station_roof"), out status);
                    return true;
            }
        }

        /// <summary>Requests a camp when a workbench recipe has no station in reach.</summary>
        private bool CampTask(EconomyTask task, CraftingStation required, Recipe recipe, ref Vector3 destination,
            out string status, out bool move)
        {
            // Camps are requested only for recipes needing the workbench prefab, and only when the
            // pack holds the materials.
            status = "";
            move = false;
            var building = GetComponent<CompanionBuilding>();
            if (building == null || required == null || required.gameObject.name != "piece_workbench") return false;
            if (!EconomyInventory.Craft(EconomyInventory.Copy(body.GetInventory()), recipe, body.Commander, body.GetHoverName(), false))
                return false;
            var step = building.RequestCamp(new CampOptions(), transform.position, out string text);
            // Working or Done waits without moving; any other step blocks.
            if (step == CampStep.Working || step == CampStep.Done)
            {
                craftTimer = 0f;
                status = text;
                return true;
            }
            Block(task, text.Length > 0 ? text : EconomyLiveText.Get("eco.tx.station_missing"), out status);
            return true;
        }

        /// <summary>Refreshes the storage book from granted, reachable, readable containers.
        /// Returns the number of containers observed.</summary>
        public int ObserveStorage(StorageBook book, double now)
        {
            // Syncs the storage book: drops snapshots without a grant, refreshes known ones, then
            // records contents of chests that are loaded, owned, idle, visible, accessible and
            // within 40 metres.
            if (book == null || !StorageBudget.Finite(now) || now < 0 || !Ready() || state == null) return 0;
            var granted = new HashSet<string>(state.Grants.Select(g => g.Key), System.StringComparer.Ordinal);
            foreach (var snapshot in book.Snapshots)
                if (!granted.Contains(snapshot.Grant.Key)) book.Revoke(snapshot.Grant.Key);
            int observed = 0;
            foreach (var grant in state.Grants)
            {
                var known = book.Find(grant.Key);
                if (known != null)
                {
                    // Known snapshots are refreshed with current rights and position but keep
                    // their old items and time; an invalid refresh revokes them.
                    var refreshed = new StorageGrant(grant.Key, known.Grant.Label, grant.Rights, grant.Reserve,
                        new HaulPoint(grant.X, grant.Y, grant.Z), grant.Items);
                    if (!refreshed.Valid) book.Revoke(grant.Key);
                    else book.Observe(refreshed, known.Items, known.ObservedAt, known.Sequence);
                }
                var container = Resolve(grant.User, grant.Id);
                if (grant.Rights == EconomyContainerRights.None) { book.Revoke(grant.Key); continue; }
                if (container == null) continue;
                var containerView = ContainerView(container);
                if (containerView == null || !containerView.IsValid() || !containerView.IsOwner() ||
                    Busy(container, containerView) || !Visible(container) || !GameAccess(container) ||
                    Vector3.Distance(transform.position, container.transform.position) > 40f) continue;
                var items = container.GetInventory().GetAllItems();
                // Chests with more than 128 item rows are not observed.
                if (items.Count > 128) continue;
                var at = container.transform.position;
                var storageGrant = new StorageGrant(grant.Key, Localization.instance.Localize(container.m_name), grant.Rights, grant.Reserve,
                    new HaulPoint(at.x, at.y, at.z), grant.Items);
                var contents = new List<StorageItem>(items.Count);
                foreach (var item in items)
                {
                    string prefab = EconomyInventory.Prefab(item);
                    // Contents keep only grant-allowed, non-quest stacks with positive size.
                    if (grant.AllowsAnyRight(prefab) && item.m_stack > 0 && !item.m_shared.m_questItem)
                        contents.Add(new StorageItem(prefab, item.m_stack, StorageCategoryOf(item), false, false));
                }
                if (book.Observe(storageGrant, contents, now, book.Find(storageGrant.Key)?.Sequence ?? 0L)) observed++;
            }
            return observed;
        }

        /// <summary>
        /// Names are checked before item types, so metals and ores map by prefab; everything else
        /// maps by the type's name.
        /// </summary>
        private static Core.StorageCategory StorageCategoryOf(ItemDrop.ItemData item)
        {
            string prefab = EconomyInventory.Prefab(item);
            if (prefab == "Wood" || prefab == "FineWood" || prefab == "RoundLog" || prefab == "ElderBark")
                return Core.StorageCategory.Wood;
            if (prefab == "Stone") return Core.StorageCategory.Stone;
            if (prefab.EndsWith("Ore", System.StringComparison.Ordinal) || prefab == "BlackMetalScrap" || prefab == "IronScrap")
                return Core.StorageCategory.Ore;
            if (prefab == "Copper" || prefab == "Tin" || prefab == "Bronze" || prefab == "Iron" || prefab == "Silver" ||
                prefab == "BlackMetal" || prefab == "FlametalNew")
                return Core.StorageCategory.Metal;
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Consumable":
                    return Core.StorageCategory.Food;
                case "Tool":
                case "Torch":
                    return Core.StorageCategory.Tool;
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Bow":
                case "Attach_Atgeir":
                    return Core.StorageCategory.Weapon;
                case "Legs":
                case "Chest":
                case "Hands":
                case "Shield":
                case "Helmet":
                case "Shoulder":
                case "Utility":
                    return Core.StorageCategory.Armor;
                case "Ammo":
                case "AmmoNonEquipable":
                    return Core.StorageCategory.Ammo;
                case "Trophy":
                    return Core.StorageCategory.Trophy;
                default:
                    return Core.StorageCategory.Other;
            }
        }

        /// <summary>Queues one quality upgrade of a carried item, using a worn-gear lease
        /// or an optional temporary craft permission.</summary>
        internal bool ChainQueueUpgrade(string prefab, bool allowTemporaryPermission, out string taskId,
            out bool addedPermission, out string reason)
        {
            // Queues one quality upgrade: without a permission, an equipped item may take the
            // worn-gear lease, else a temporary permission is added if allowed.
            taskId = "";
            addedPermission = false;
            if (!ChainReady(out reason)) return false;
            if (!EconomyRules.ChainCraft(prefab)) { reason = UpgradeWhy(GearUpgradeWhy.Recipe); return false; }
            if (state.Active != null) { reason = EconomyLiveText.Get("eco.tx.busy"); return false; }
            var target = UpgradeTarget(prefab, out _, out _);
            if (target == null) { reason = UpgradeWhy(GearUpgradeWhy.Item); return false; }
            bool leased = false;
            if (!state.CraftPermissions.Contains(prefab))
            {
                // The lease is taken only for an equipped target.
                if (target.m_equipped && state.TakeUpgradeLease(prefab)) leased = true;
                else
                {
                    if (!allowTemporaryPermission) { reason = UpgradeWhy(GearUpgradeWhy.Right); return false; }
                    if (state.CraftPermissions.Count >= MaximumChainPermissions)
                    { reason = EconomyLiveText.Get("eco.tx.too_many_permissions"); return false; }
                    state.CraftPermissions.Add(prefab);
                    addedPermission = true;
                }
            }
            var task = new EconomyTask {
                Author = body.Commander, Created = System.DateTime.UtcNow.Ticks, Kind = EconomyTaskKind.Craft,
                Item = prefab, Requested = 1, Status = EconomyTaskStatus.Accepted, Autonomous = true };
            // On refusal, the lease and any added permission are both undone.
            if (!state.Enqueue(task))
            {
                if (leased) state.ReleaseUpgradeLease();
                if (addedPermission) { state.CraftPermissions.Remove(prefab); addedPermission = false; }
                reason = EconomyLiveText.Get("eco.tx.queue_refused");
                return false;
            }
            upgradeUnequipped = false;
            state.Record("gear-upgrade " + prefab + (leased ? " (worn-gear right)" : ""));
            Flush();
            if (Failed) { reason = LastReason; return false; }
            taskId = task.Id;
            reason = "";
            return true;
        }

        /// <summary>
        /// Permitted only while the state is ready.
        /// </summary>
        internal bool CraftPermitted(string prefab) =>
            Ready() && state != null && state.CraftPermissions.Contains(prefab);

        internal int ExplicitCraftPermissions => !Ready() || state == null ? 0 : state.ExplicitCraftCount;

        /// <summary>
        /// Own permission excludes an item held only through the upgrade lease.
        /// </summary>
        internal bool OwnCraftPermission(string prefab) =>
            CraftPermitted(prefab) && (!state.LeaseHeld || state.UpgradeLease != prefab);

        internal bool WornGearUpgradesPermitted => Ready() && state != null && state.UpgradeWornGear;

        public bool SetWornGearUpgrades(Player player, bool permitted)
        {
            // PermitWornGearUpgrades stores the flag; the change is recorded and saved.
            if (!Authorized(player)) return false;
            state.PermitWornGearUpgrades(permitted);
            state.Record("worn-gear-upgrades " + permitted);
            Flush();
            return !Failed;
        }

        internal bool ReleaseUpgradeLease()
        {
            // Records and saves only when a lease was actually released.
            if (!Ready() || state == null || !state.ReleaseUpgradeLease()) return false;
            state.Record("worn-gear-upgrade lease released");
            Flush();
            return !Failed;
        }

        /// <summary>Quality of the equipped copy of the item, else the best carried quality.</summary>
        internal int UpgradeResult(string prefab)
        {
            // The first equipped copy's quality wins even if lower, e.g. an equipped quality 2
            // beats a carried quality 3.
            int quality = 0;
            bool equipped = false;
            foreach (var item in body.GetInventory().GetAllItems())
            {
                if (item?.m_shared == null || GearUpgradeInventory.Prefab(item) != prefab) continue;
                if (item.m_equipped && !equipped) { equipped = true; quality = item.m_quality; }
                else if (!equipped && item.m_quality > quality) quality = item.m_quality;
            }
            return quality;
        }

        /// <summary>The carried single item of this prefab to upgrade next: equipped
        /// first, then highest quality, with a usable recipe.</summary>
        internal ItemDrop.ItemData UpgradeTarget(string prefab, out int index, out Recipe recipe)
        {
            // Candidates are single, non-quest items with quality of at least 1 and below their
            // maximum; equipped beats carried, then higher quality.
            index = -1;
            recipe = null;
            var items = body.GetInventory().GetAllItems();
            ItemDrop.ItemData best = null;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item?.m_shared == null || GearUpgradeInventory.Prefab(item) != prefab || item.m_shared.m_questItem ||
                    item.m_stack != 1 || item.m_quality < 1 || item.m_quality >= item.m_shared.m_maxQuality) continue;
                bool better = best == null || (item.m_equipped && !best.m_equipped) ||
                    (item.m_equipped == best.m_equipped && item.m_quality > best.m_quality);
                if (better) { best = item; index = i; }
            }
            if (best == null || ObjectDB.instance == null) { index = -1; return null; }
            recipe = ObjectDB.instance.GetRecipe(best);
            // Without a usable upgrade recipe there is no target.
            if (!GearUpgradeInventory.Usable(recipe, best)) { index = -1; recipe = null; return null; }
            return best;
        }

        /// <summary>Nearest usable station of the required kind at or above the level;
        /// bestLevel reports the highest level seen.</summary>
        internal CraftingStation UpgradeStation(CraftingStation required, int level, out int bestLevel)
        {
            // The nearest suitable station at or above the level; bestLevel tracks the highest
            // level among the suitable ones, even those below the level.
            bestLevel = 0;
            var found = new List<CraftingStation>();
            CraftingStation.FindStationsInRange(required.m_name, transform.position, ChainStationRange, found);
            CraftingStation best = null;
            float bestD = float.MaxValue;
            foreach (var s in found)
            {
                if (s == null || s.m_upgrader || !s.m_hasCraftTab || !EconomyRules.Finite(s.m_useDistance) ||
                    s.m_useDistance <= 0 || !PrivateArea.CheckAccess(s.transform.position, 0, false, false) ||
                    !CraftRoof(s) || !CraftFire(s)) continue;
                int stationLevel = s.GetLevel(true);
                if (stationLevel > bestLevel) bestLevel = stationLevel;
                if (stationLevel < level) continue;
                float d = Vector3.Distance(transform.position, s.transform.position);
                if (d < bestD) { bestD = d; best = s; }
            }
            return best;
        }

        private bool EvaluateChainUpgrade(EconomyTask task, float dt, out Vector3 destination, out string status)
        {
            // Upgrades one item by one quality: station, dry run, weight, timer, unequip, journal,
            // commit, then re-equip.
            destination = transform.position;
            status = UpgradeText("gear.upgrade.working", task.Item, "?");
            if (!EconomyRules.ChainCraft(task.Item) || !state.CraftPermissions.Contains(task.Item))
                return UpgradeBlock(task, GearUpgradeWhy.Right, out status);
            var target = UpgradeTarget(task.Item, out int index, out Recipe recipe);
            if (target == null || recipe == null) return UpgradeBlock(task, GearUpgradeWhy.Item, out status);
            // Station and recipe requirements are read for the next quality.
            int quality = target.m_quality + 1;
            string title = UpgradeTitle(target);
            CraftingStation station = null; var required = recipe.GetRequiredStation(quality);
            if (required)
            {
                station = UpgradeStation(required, recipe.GetRequiredStationLevel(quality), out _);
                if (!station) return UpgradeBlock(task, GearUpgradeWhy.Station, out status);
                destination = station.transform.position;
                InteractionStopDistance = System.Math.Min(1.5f, station.m_useDistance * .8f);
                if (!station.InUseDistance(body)) { status = UpgradeText("gear.upgrade.walk", title, ""); return true; }
                if (!StationVisible(station) || station.GetLevel(true) < recipe.GetRequiredStationLevel(quality))
                    return UpgradeBlock(task, GearUpgradeWhy.Station, out status);
            }
            bool stationCheated = StationCheatMark.IsCheated(station?.GetComponent<ZNetView>()?.GetZDO());
            var actor = body.GetInventory();
            var preview = EconomyInventory.Copy(actor);
            // The preview clears the equipped flag so the dry run sees the item as it will be when
            // upgraded.
            preview.GetAllItems()[index].m_equipped = false;
            if (!GearUpgradeInventory.Upgrade(preview, index, recipe, body.Commander, body.GetHoverName(), stationCheated, out _))
                return UpgradeBlock(task, GearUpgradeWhy.Materials, out status);
            float weight = preview.GetAllItems().Sum(i => i.GetWeight(-1));
            if (!EconomyRules.Finite(weight) || weight > body.MaxCarryWeight())
                return UpgradeBlock(task, GearUpgradeWhy.Weight, out status);
            craftTimer += dt;
            float time = InventoryGui.instance ? InventoryGui.instance.m_craftDuration : 2f;
            if (!EconomyRules.Finite(time) || time < .1f) time = 2f;
            time = FastCraftPolicy.CraftSeconds(time);
            if (craftTimer < time)
            {
                station?.PokeInUse();
                status = UpgradeText("gear.upgrade.working", title, quality.ToString());
                return false;
            }
            // The item is unequipped before the real upgrade; if it stays equipped the task
            // blocks.
            if (target.m_equipped)
            {
                body.UnequipItem(target, false);
                if (target.m_equipped) return UpgradeBlock(task, GearUpgradeWhy.Journal, out status);
                upgradeUnequipped = true;
            }
            var actorAfter = EconomyInventory.Copy(actor);
            if (!GearUpgradeInventory.Upgrade(actorAfter, index, recipe, body.Commander, body.GetHoverName(), stationCheated, out int upgraded))
            {
                Reequip(target);
                return UpgradeBlock(task, GearUpgradeWhy.Materials, out status);
            }
            // The before copy drops the target row so Prepare counts the upgraded item as
            // produced: 1 after minus 0 before gives 1.
            var actorBefore = EconomyInventory.Copy(actor);
            actorBefore.GetAllItems().RemoveAt(index);
            var journal = Prepare(task, 1, actorBefore, actorAfter, null, null);
            if (journal == null) { Reequip(target); status = LastReason; return false; }
            // The grid slot is kept to find the upgraded item after the commit.
            var slot = target.m_gridPos;
            if (!Commit(journal, null, () => GearUpgradeInventory.Upgrade(actor, index, recipe, body.Commander,
                body.GetHoverName(), stationCheated, out _)))
            {
                Reequip(target);
                return UpgradeBlock(task, GearUpgradeWhy.Journal, out status);
            }
            craftTimer = 0f;
            station?.PokeInUse();
            var result = actor.GetItemAt(slot.x, slot.y);
            // Re-equips only when this method unequipped it and the slot now holds the same prefab
            // at the new quality.
            if (upgradeUnequipped && result != null && GearUpgradeInventory.Prefab(result) == task.Item && result.m_quality == upgraded)
            {
                body.EquipItem(result, false);
                body.SaveState();
            }
            upgradeUnequipped = false;
            status = UpgradeText("gear.upgrade.done", title, upgraded.ToString());
            return false;
        }

        /// <summary>
        /// Re-equips after a failure only when nothing is pending, nothing has failed and the item
        /// is still carried.
        /// </summary>
        private void Reequip(ItemDrop.ItemData item)
        {
            if (upgradeUnequipped && item != null && !item.m_equipped && !Failed &&
                state?.Pending == null && body.GetInventory().ContainsItem(item))
            {
                body.EquipItem(item, false);
                body.SaveState();
            }
            upgradeUnequipped = false;
        }

        private bool UpgradeBlock(EconomyTask task, GearUpgradeWhy why, out string status) =>
            Block(task, UpgradeWhy(why), out status);

        /// <summary>
        /// Picks the reason text for the given case from the localized entry.
        /// </summary>
        internal static string UpgradeWhy(GearUpgradeWhy why)
        {
            var entry = GearUpgradeTexts.WhyEntry;
            return GearUpgradeTexts.Pick(CompanionLocalization.Text(entry.Key, entry.Ru, entry.En), why);
        }

        private static string UpgradeTitle(ItemDrop.ItemData item) =>
            Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name);

        /// <summary>
        /// Unknown keys return themselves; a formatting error returns the raw text.
        /// </summary>
        internal static string UpgradeText(string key, params object[] args)
        {
            if (!GearUpgradeTexts.TryGet(key, out var entry)) return key;
            string text = CompanionLocalization.Text(key, entry.Ru, entry.En);
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args); }
            catch (System.FormatException) { return text; }
        }

        /// <summary>One refuel through the shared base-keeping operation.</summary>
        internal bool BaseKeepingExecuteOne(Fireplace fireplace, int reserve, bool danger, out BaseKeepingReceipt receipt,
            out BaseKeepingReason reason, CookingStation seeThrough = null)
        {
            // One refuel through the shared operation, only when idle, unlocked, enabled and
            // granted.
            receipt = null;
            reason = BaseKeepingReason.Busy;
            var keeper = GetComponent<CompanionBaseKeeper>();
            if (!Ready() || state == null || state.Pending != null || state.Active != null || body.InventoryMutationLocked ||
                fireplace == null || keeper == null || !keeper.ModuleEnabled || !keeper.Granted) return false;
            var result = BaseKeepingOperation.Execute(new RefuelPort(this, fireplace, reserve, danger, seeThrough));
            receipt = result.Receipt;
            reason = result.Reason;
            return result.Confirmed;
        }

        /// <summary>
        /// Stock hauling needs economy autonomy or the haul module's permission.
        /// </summary>
        internal bool BaseKeepingStockHaulAllowed =>
            Ready() && (HaulAutonomousOn || (GetComponent<CompanionHaul>()?.AutoAllowed ?? false));

        internal List<Core.Homestead.HomesteadFuelSource> BaseKeepingObserveFuelSources(StorageBook book, double now) =>
            BaseKeepingObserveFuelSources(book, now, out _);

        /// <summary>
        /// Observes storage, then reports the first 32 grants' take sources with presence,
        /// ownership, visibility, access, busy flags and whether they lie within 40 metres.
        /// </summary>
        internal List<Core.Homestead.HomesteadFuelSource> BaseKeepingObserveFuelSources(StorageBook book, double now, out bool observed)
        {
            var result = new List<Core.Homestead.HomesteadFuelSource>();
            observed = false;
            if (!Ready() || state == null) return result;
            ObserveStorage(book, now);
            observed = true;
            foreach (var grant in state.Grants.Take(32))
            {
                if ((grant.Rights & EconomyContainerRights.Take) == 0) continue;
                var container = Resolve(grant.User, grant.Id);
                var containerView = container ? ContainerView(container) : null;
                bool present = container && containerView && containerView.IsValid();
                bool owned = present && containerView.IsOwner();
                bool busy = !owned || Busy(container, containerView);
                bool visible = owned && Visible(container);
                bool access = owned && GameAccess(container);
                result.Add(new Core.Homestead.HomesteadFuelSource(grant.Key, ZNet.instance.GetWorldUID(),
                    view.GetZDO().GetString("lc_id", ""), now, present, owned, visible, access, busy,
                    visible && Vector3.Distance(body.transform.position, container.transform.position) <= 40f));
            }
            return result;
        }

        internal bool BaseKeepingQueueTake(Core.Homestead.HomesteadFuelTake take, out string task, out string reason)
        {
            task = "";
            reason = "";
            // Queues a fuel take only when hauling is allowed and the grant still matches the
            // observed item and reserve.
            if (!BaseKeepingStockHaulAllowed)
            {
                reason = "BaseKeeping.StockHaul requires the existing haul permission or economy autonomy.";
                return false;
            }
            if (!StorageBudget.Key(take.ChestKey) || !TryKey(take.ChestKey, out long user, out uint id) ||
                take.Units < 1 || take.Units > 1000)
            { reason = "Invalid observed fuel take."; return false; }
            var grant = state.Grants.FirstOrDefault(g => g.User == user && g.Id == id);
            if (grant == null || !grant.Allows(EconomyContainerRights.Take, take.FuelItem) || grant.Reserve != take.Reserve)
            { reason = "The fuel grant/item/reserve changed; reobserve."; return false; }
            return ChainQueueTake(new ZDOID(user, id), take.FuelItem, take.Units, out task, out reason, false);
        }

        /// <summary>True when the fuel take completed in full and its state is saved exactly.</summary>
        internal bool BaseKeepingTakeSaved(string taskId, string prefab, int requested, out int received)
        {
            // Compares the saved state with memory, decodes it, and requires the stored task to
            // match the live one field by field.
            received = 0;
            if (!Ready() || state == null || state.Pending != null || !ChainTryGetTask(taskId, out var task) || task == null ||
                task.Author != body.Commander || task.Kind != EconomyTaskKind.Take || task.Item != prefab ||
                task.Requested != requested) return false;
            try
            {
                // A save differing from memory means not saved.
                byte[] saved = view.GetZDO().GetByteArray(StateKey);
                if (saved == null || !EconomyRules.Same(saved, EconomyCodec.Encode(state))) return false;
                var stored = EconomyCodec.Decode(saved, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""))
                    .Tasks.SingleOrDefault(t => t.Id == taskId);
                if (stored == null || stored.Author != task.Author || stored.Kind != task.Kind || stored.Item != task.Item ||
                    stored.Requested != task.Requested || stored.Completed != task.Completed || stored.Status != task.Status)
                    return false;
                received = task.Completed;
                // True only when completed in full.
                return task.Status == EconomyTaskStatus.Completed && received == requested;
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.ArgumentException ||
                ex is System.InvalidOperationException)
            {
                CompanionDiagnostics.Record(body, "basekeeping-take-readback", ex.GetType().Name);
                return false;
            }
        }

        /// <summary>Settles a pending journal for a dead body; true when nothing remains pending.</summary>
        internal bool SettleForDeath(out string status)
        {
            // A living body uses the ordinary path; the result reports whether no journal is
            // pending.
            status = "";
            if (body == null || !body.IsDead())
            {
                status = "the body is alive: the ordinary recovery runs";
                return !HasPendingOperation;
            }
            // Lets Ready pass while dead, only inside this try block.
            deathSettlement = true;
            try
            {
                if (!Ready())
                {
                    status = Failed ? LastReason : "economy not ready (commander, world or state)";
                    return false;
                }
                if (state.Pending == null) return true;
                if (!PublishConfirmedWork()) { status = LastReason; return false; }
                // Settled only when recovery did not ask to move, nothing failed and no journal
                // remains.
                return !RecoverPending(out _, out status) && !Failed && state.Pending == null;
            }
            finally { deathSettlement = false; }
        }

        /// <summary>
        /// Port the shared refuel operation uses to observe, write the record, debit, save and call
        /// the fire.
        /// </summary>
        private sealed class RefuelPort : IBaseKeepingOperationPort
        {
            private readonly CompanionEconomy owner;
            private readonly Fireplace fire;
            private readonly int reserve;
            private readonly bool danger;
            private readonly CookingStation seeThrough;
            private readonly ZNetView fireView;

            internal RefuelPort(CompanionEconomy owner, Fireplace fire, int reserve, bool danger, CookingStation seeThrough = null)
            {
                this.owner = owner;
                this.fire = fire;
                this.reserve = reserve;
                this.danger = danger;
                this.seeThrough = seeThrough;
                fireView = fire.GetComponent<ZNetView>();
            }

            /// <summary>
            /// An empty snapshot means the fire, player or fuel is missing.
            /// </summary>
            public BaseKeepingOperationSnapshot Observe()
            {
                var snapshot = new BaseKeepingOperationSnapshot();
                var spec = CompanionBaseKeeper.SpecOf(fire);
                if (spec == null || fireView == null || !fireView.IsValid() || ZNet.instance == null || Player.m_localPlayer == null)
                    return snapshot;
                var id = fireView.GetZDO().m_uid;
                var player = Player.m_localPlayer;
                var actor = owner.body.GetInventory();
                var after = EconomyInventory.Copy(actor);
                var fuel = after.GetAllItems().FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == spec.FuelItem);
                if (fuel == null || !after.RemoveItem(fuel, 1)) return snapshot;
                snapshot.World = ZNet.instance.GetWorldUID();
                snapshot.Npc = owner.view.GetZDO().GetString("lc_id", "");
                snapshot.Author = owner.body.Commander;
                snapshot.Command = owner.view.GetZDO().GetLong("lc_last_command", 0L);
                snapshot.Current = Current();
                // Any economy task or journal marks the pack as held elsewhere.
                snapshot.ForeignCustody = owner.state?.Pending != null || owner.state?.Active != null;
                snapshot.Spec = spec;
                snapshot.Before = EconomyInventory.Capture(actor);
                snapshot.After = EconomyInventory.Capture(after);
                double now = ZNet.instance.GetTimeSeconds();
                snapshot.Facts = new BaseKeepingFacts {
                    Key = id.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                        id.ID.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Fuel = Fuel(),
                    Distance = Vector3.Distance(owner.body.transform.position, fire.transform.position),
                    Now = now, ObservedAt = now,
                    Enabled = owner.GetComponent<CompanionBaseKeeper>()?.ModuleEnabled ?? false,
                    RefuelRight = owner.GetComponent<CompanionBaseKeeper>()?.Granted ?? false,
                    Owned = fireView.IsOwner(),
                    Visible = CompanionBaseKeeper.Visible(owner.body, fire, seeThrough),
                    GameAccess = PrivateArea.CheckAccess(fire.transform.position, 0, false, false),
                    InventoryReady = !owner.body.InventoryMutationLocked,
                    Danger = danger,
                    Attended = CompanionBaseKeeper.Attended(owner.body, player, fire.transform.position),
                    SafeFireArea = CompanionBaseKeeper.SafeFireArea(fire),
                    Burning = fire.IsBurning(),
                    Held = Held(spec.FuelItem),
                    Reserve = reserve };
                return snapshot;
            }

            /// <summary>
            /// Current requires ready, owned fire, no danger, no attack or swimming, enabled and
            /// granted module, and ward access.
            /// </summary>
            private bool Current() =>
                owner.Ready() && fire != null && fireView != null && fireView.IsValid() && fireView.IsOwner() && !danger &&
                !owner.body.InAttack() && !owner.body.IsSwimming() &&
                (owner.GetComponent<CompanionBaseKeeper>()?.ModuleEnabled ?? false) &&
                (owner.GetComponent<CompanionBaseKeeper>()?.Granted ?? false) &&
                PrivateArea.CheckAccess(fire.transform.position, 0, false, false);

            /// <summary>
            /// Still current when the world, commander, companion id and last command stamp are
            /// unchanged.
            /// </summary>
            public bool StillCurrent(BaseKeepingOperationSnapshot snapshot) =>
                Current() && ZNet.instance.GetWorldUID() == snapshot.World && owner.body.Commander == snapshot.Author &&
                owner.view.GetZDO().GetString("lc_id", "") == snapshot.Npc &&
                owner.view.GetZDO().GetLong("lc_last_command", 0L) == snapshot.Command;

            public byte[] ReadWal() => owner.view.GetZDO().GetByteArray("lc_basekeeping_wal_v1");

            /// <summary>
            /// Writes are refused once the scope is no longer current.
            /// </summary>
            public void WriteWal(byte[] bytes)
            {
                if (!Current()) throw new System.InvalidOperationException("Refuel scope no longer current");
                owner.view.GetZDO().Set("lc_basekeeping_wal_v1", bytes);
            }

            public byte[] CaptureInventory() => EconomyInventory.Capture(owner.body.GetInventory());

            /// <summary>
            /// Debits one unit from the first eligible stack.
            /// </summary>
            public bool DebitOne(string prefab)
            {
                var item = owner.body.GetInventory().GetAllItems()
                    .FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == prefab);
                return item != null && owner.body.GetInventory().RemoveItem(item, 1);
            }

            /// <summary>
            /// Throws on a persistence error so the operation stops.
            /// </summary>
            public void SaveInventory()
            {
                owner.body.SaveState();
                if (owner.body.PersistenceError) throw new System.InvalidOperationException("Inventory persistence refused");
            }

            public byte[] ReadSavedInventory() => owner.view.GetZDO().GetByteArray("lc_inventory_v1");

            public int Held(string prefab) => EconomyInventory.Count(owner.body.GetInventory(), prefab);

            public float Fuel() => fireView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

            /// <summary>
            /// The RPC is refused when ownership or scope changed.
            /// </summary>
            public void InvokeAddFuel()
            {
                if (!Current()) throw new System.InvalidOperationException("Refuel owner changed before RPC");
                fireView.InvokeRPC("RPC_AddFuel");
            }
        }

        /// <summary>
        /// Port the station-craft executor uses; prepared links its Prepare and Commit calls.
        /// </summary>
        private sealed class StationCraftNativePort : IStationCraftPort
        {
            private readonly CompanionEconomy owner;
            private readonly EconomyTask task;
            private EconomyJournal prepared;

            internal StationCraftNativePort(CompanionEconomy owner, EconomyTask task)
            {
                this.owner = owner;
                this.task = task;
            }

            public StationCraftProbe Probe(StationCraftRequest request) =>
                Measure(request, false, out _, out _, out _);

            /// <summary>
            /// Builds a probe: early returns leave later fields at their defaults.
            /// </summary>
            private StationCraftProbe Measure(StationCraftRequest request, bool allowOwnPrepared, out Recipe recipe,
                out CraftingStation station, out Inventory staged)
            {
                recipe = null;
                station = null;
                staged = null;
                var probe = new StationCraftProbe {
                    Scope = owner.CraftScope(task),
                    Owner = owner.view != null && owner.view.IsValid() && owner.view.IsOwner(),
                    Authorized = task.Author == owner.body.Commander && (owner.state?.CraftPermissions.Contains(task.Item) ?? false),
                    Alive = !owner.body.IsDead(),
                    InventoryUnlocked = owner.CraftAuthority(request, task, allowOwnPrepared ? prepared : null),
                    Safe = !owner.body.Survival.Threatened && !owner.body.Survival.Needs.RequiresRecovery &&
                        !owner.body.Survival.Needs.UnsafeEnvironment };
                // Without an unlocked inventory or strong knowledge, only the first fields are
                // filled.
                if (!probe.InventoryUnlocked || !Knowledge.GameKnowledgeProvider.Strong) return probe;
                recipe = CraftRecipe(task.Item);
                if (!RecipeCraftInventory.RecipeUsable(recipe, task.Item)) return probe;
                var required = recipe.GetRequiredStation(1);
                string stationName = required ? Utils.GetPrefabName(required.gameObject) : "";
                int level = required ? recipe.GetRequiredStationLevel(1) : 0;
                var knowledge = Knowledge.GameKnowledgeProvider.Current.Base;
                probe.RecipeKnown = StationCraftRules.ExportedRecipe(knowledge, recipe.name, task.Item, stationName,
                    recipe.m_amount, level, recipe.m_requireOnlyOneIngredient);
                if (!probe.RecipeKnown) return probe;
                station = required ? owner.CraftStation(required, level) : null;
                if (required && !station) return probe;
                Vector3 at = station ? station.transform.position : owner.transform.position;
                probe.StationKnown = true;
                // A stationless recipe counts as loaded, reached, visible, roofed and fired.
                probe.Loaded = !station || station.GetComponent<ZNetView>().IsValid();
                probe.Access = PrivateArea.CheckAccess(at, 0, false, false);
                probe.Destination = new StationCraftPoint(at.x, at.y, at.z);
                probe.Distance = Vector3.Distance(owner.transform.position, at);
                probe.Speed = owner.body.m_walkSpeed;
                probe.Reached = !station || station.InUseDistance(owner.body);
                probe.Visible = !station || owner.StationVisible(station);
                probe.StationLevel = station ? station.GetLevel(true) : 0;
                probe.Roof = !station || CraftRoof(station);
                probe.Fire = !station || CraftFire(station);
                // Sets the supervisor's stop distance as a side effect.
                owner.InteractionStopDistance = station ? System.Math.Min(1.5f, station.m_useDistance * .8f) : 1.5f;
                // Without the UI, the recipe is marked unknown.
                if (!InventoryGui.instance) { probe.RecipeKnown = false; return probe; }
                float seconds = FastCraftPolicy.CraftSeconds(InventoryGui.instance.m_craftDuration);
                staged = RecipeCraftInventory.Stage(owner.body.GetInventory());
                if (staged == null) return probe;
                bool cheated = StationCheatMark.IsCheated(station?.GetComponent<ZNetView>()?.GetZDO());
                if (!RecipeCraftInventory.Craft(staged, recipe, owner.body.Commander, owner.body.GetHoverName(), cheated,
                    out var costs, out int output)) return probe;
                probe.Quote = new StationCraftQuote(recipe.name, task.Item, stationName,
                    station ? station.GetComponent<ZNetView>().GetZDO().m_uid.ToString() : "", output, level, seconds, costs);
                probe.RecipeKnown &= StationCraftRules.ExportedCosts(knowledge, probe.Quote, recipe.m_requireOnlyOneIngredient);
                // Materials and capacity share one exactness check of staged against the quote.
                probe.Materials = probe.Capacity = StationCraftConservation.IsExact(probe.Quote,
                    RecipeCraftInventory.Ledger(owner.body.GetInventory()), RecipeCraftInventory.Ledger(staged));
                probe.Weight = staged.GetAllItems().Sum(i => i.GetWeight(-1));
                probe.WeightLimit = owner.body.MaxCarryWeight();
                // Marks the station in use only when it is reached and usable.
                if (probe.Reached && probe.Visible && probe.Roof && probe.Fire) station?.PokeInUse();
                return probe;
            }

            public StationCraftIntent Prepare(StationCraftRequest request, StationCraftQuote quote)
            {
                // Rechecks the probe; the staged output must equal the quote's amount.
                var probe = Measure(request, false, out _, out _, out Inventory staged);
                if (StationCraftRules.Refusal(request, probe).Length != 0 || !probe.Reached || !quote.SameWork(probe.Quote) ||
                    staged == null) return null;
                long produced = staged.GetAllItems().Where(i => EconomyInventory.Prefab(i) == task.Item).Sum(i => (long)i.m_stack) -
                    owner.body.GetInventory().GetAllItems().Where(i => EconomyInventory.Prefab(i) == task.Item).Sum(i => (long)i.m_stack);
                if (produced != quote.OutputAmount) return null;
                prepared = owner.Prepare(task, 1, owner.body.GetInventory(), staged, null, null);
                if (prepared == null || owner.state == null) return null;
                // Reports whether the journal is already saved.
                byte[] saved = owner.view.GetZDO().GetByteArray(StateKey);
                bool persisted = saved != null && EconomyRules.Same(saved, EconomyCodec.Encode(owner.state));
                return new StationCraftIntent(request, quote, prepared.Operation, persisted);
            }

            public StationCraftReceipt Commit(StationCraftIntent intent)
            {
                // Commit needs the exact prepared journal, matching id and amounts, and authority.
                if (prepared == null || !ReferenceEquals(owner.state?.Pending, prepared) ||
                    prepared.Operation != intent.Operation || prepared.ItemAmount != intent.Quote.OutputAmount ||
                    prepared.ConfirmedAmount != 1 || !owner.CraftAuthority(intent.Scope, task, prepared)) return null;
                var probe = Measure(intent.Scope, true, out Recipe recipe, out CraftingStation station, out _);
                if (StationCraftRules.Refusal(intent.Scope, probe).Length != 0 || !probe.Reached ||
                    !intent.Quote.SameWork(probe.Quote) || !recipe ||
                    !EconomyInventory.MatchesSnapshot(owner.body.GetInventory(), prepared.ActorBefore)) return null;
                int completedBefore = task.Completed;
                var ledgerBefore = RecipeCraftInventory.Ledger(owner.body.GetInventory());
                bool cheated = StationCheatMark.IsCheated(station?.GetComponent<ZNetView>()?.GetZDO());
                // The mutation rechecks authority, then expects the completed count to rise by
                // one, nothing pending, saved packs matching and the receipt written.
                if (!owner.Commit(prepared, null, () => owner.CraftAuthority(intent.Scope, task, prepared) &&
                        RecipeCraftInventory.Craft(owner.body.GetInventory(), recipe, owner.body.Commander,
                            owner.body.GetHoverName(), cheated, out _, out _)) ||
                    task.Completed != completedBefore + 1 || owner.state?.Pending != null ||
                    !owner.SavedInventoriesMatch(prepared, null, true) ||
                    owner.view.GetZDO().GetString(ActorOperationReceipt, "") != prepared.Operation) return null;
                bool exact = StationCraftConservation.IsExact(intent.Quote, ledgerBefore,
                    RecipeCraftInventory.Ledger(owner.body.GetInventory()));
                // Rereads the saved state to confirm the task's progress persisted.
                var saved = EconomyCodec.Load(owner.view.GetZDO().GetByteArray(StateKey), intent.Scope.World, intent.Scope.Actor);
                var savedTask = saved.Tasks.FirstOrDefault(t => t.Id == task.Id);
                bool persisted = savedTask != null && savedTask.Author == intent.Scope.Author &&
                    savedTask.Kind == EconomyTaskKind.Craft && savedTask.Item == intent.Scope.Output &&
                    savedTask.Requested == task.Requested && savedTask.Completed == task.Completed && saved.Pending == null;
                // A result not saved or not exact stops the economy with a held message.
                if (!persisted || !exact)
                {
                    owner.Failed = true;
                    owner.LastReason = CraftText("held", "Проверяю сохранение предметов; новая работа приостановлена", "Checking saved items; new work is paused");
                }
                return new StationCraftReceipt(intent.Scope, prepared.Operation, task.Item, prepared.ItemAmount,
                    task.Completed, exact, persisted);
            }
        }
    }
}
