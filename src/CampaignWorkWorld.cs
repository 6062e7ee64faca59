/*
 * Answers the campaign core's work, delivery and chest questions for one companion by turning each
 * port call into calls on existing parts. Those parts are goal-portion gathering on the body, the
 * ObjectDB recipe catalogue, the economy module for chained crafts, the logistics runner for chest
 * takes and the haul component for deliveries. Gathering goes ArmGather, then repeated ReadGather
 * calls that latch a stop reason, which GatherStop reads back. Crafting goes QueueCraft, then
 * PollCraft until a terminal state, and every terminal state revokes any permission this instance
 * added; SweepPermits cleans up notes left on the Permits blackboard. The state shared across
 * calls is the latched stop, OwnNonce, the added-permission map and a short stock cache.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// The handed-over world. Every method below answers one of the core's
    /// questions by calling capabilities that already exist: the bounded
    /// gather activity, the career body, the recipe catalogue, the standing
    /// chest permission and the deposit.
    internal sealed class CampaignWorkWorld : ICampaignWorkPort, ICampaignDeliverPort, ICampaignChestPort
    {
        /// <summary>
        /// The second, wider search in StationNear, used only after the 60 m search finds nothing,
        /// to offer a move target.
        /// </summary>
        private const float FarStationSearchMeters = 400f;
        /// <summary>
        /// ChestStock returns its cached answer for the same item within this many seconds of
        /// Time.time.
        /// </summary>
        private const float StockProbeSeconds = 2f;

        /// The rule radius with the career switch applied. Everything else in
        /// the task (rule, stock, journal) is identical for every kind.
        internal float RadiusOverride { get; set; }
        /// The handed tool, as decided by `CampaignToolPolicy`: the gather then
        /// uses only the companion's own hands (no tool, no tool loan).
        internal bool HandOnly { get; set; }
        /// Our Gather arming, provable by nonce.
        internal long OwnNonce { get; private set; }

        /// <summary>
        /// Required; the constructor throws when it is null.
        /// </summary>
        private readonly CompanionHumanoid body;
        /// <summary>
        /// May be null; Site then falls back to the companion's own position.
        /// </summary>
        private readonly ZNetView view;
        /// <summary>
        /// Looked up lazily through the Economy property; Haul does the same for the haul field.
        /// </summary>
        private CompanionEconomy economy;
        private CompanionHaul haul;
        /// <summary>
        /// Optional; when null, permission notes are skipped and SweepPermits returns 0.
        /// </summary>
        internal CampaignBlackboard Permits { get; set; }
        /// The gather's stop reason, latched from the shared diagnostics code
        /// the instant the activity ends.
        private CampaignGatherStop latched = CampaignGatherStop.None;

        // Added standing permissions by task, with the recipe's note on the
        // blackboard. A timed-out campaign must not leave a permanent craft
        // permission behind: cancel and the campaign timeout revoke what this
        // world added.
        private readonly Dictionary<string, string> addedPermissions =
            new Dictionary<string, string>(StringComparer.Ordinal);
        // Chest stock is probed at most every couple of seconds per item, so
        // the planner's repetition does not scan the same base over and over.
        private float stockAt = -100f;
        /// <summary>
        /// -1 means unknown or a failed probe and is returned as is; stockAt starting far in the
        /// past with an empty stockItem makes the first call always probe.
        /// </summary>
        private int lastStock = -1;
        private string stockItem = "";

        internal CampaignWorkWorld(CompanionHumanoid body)
        {
            // A null body is rejected at once because every port method reads it.
            this.body = body ?? throw new ArgumentNullException("body");
            this.view = body.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Unity's object truth test means a destroyed or missing component is looked up again on
        /// the next access instead of being cached as null.
        /// </summary>
        private CompanionEconomy Economy =>
            economy ? economy : economy = body.GetComponent<CompanionEconomy>();
        private CompanionHaul Haul =>
            haul ? haul : haul = body.GetComponent<CompanionHaul>();

        // ---- the common gates ----

        public bool Ready(out string reason)
        {
            return body.CampaignGate(out reason);
        }

        public bool CanGather(string item)
        {
            // Fails fast before any registration when the id is empty or the item database is not
            // loaded.
            if (string.IsNullOrEmpty(item) || ObjectDB.instance == null) return false;
            // Registration is ensured before CanObtain is asked.
            NativeResourceLive.EnsureRegistered();
            // The same content test the segment's per-tool batch core uses
            // (handed-over take, non-quest, obtainable by this build).
            if (!TargetGatherFilter.Supported(item)) return false;
            if (!NativeResourceLive.CanObtain(item)) return false;
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            // Also rejects ids whose prefab has no ItemDrop, and quest items.
            return drop != null && !drop.m_itemData.m_shared.m_questItem;
        }

        /// How many of this run's one-item portions fit the companion's current
        /// head-room. Read live so a previous portion's pickups count.
        public int GatherPortion(string item, int wanted)
        {
            try
            {
                ItemDrop drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
                if (drop == null) return 0;
                Inventory inventory = body.GetInventory();
                // Sums the free room left in existing eligible stacks of this prefab; stacks of 30
                // and 45 with a maximum of 50 give 20 + 5 = 25.
                int partial = 0;
                foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
                {
                    if (EconomyInventory.Eligible(stack) && EconomyInventory.Prefab(stack) == item)
                        partial += Math.Max(0, stack.m_shared.m_maxStackSize - stack.m_stack);
                }
                GoalCarryFacts carry = new GoalCarryFacts
                {
                    WeightNow = inventory.GetTotalWeight(),
                    WeightLimit = body.MaxCarryWeight(),
                    UnitWeight = drop.m_itemData.GetWeight(1),
                    FreeSlots = inventory.GetEmptySlots(),
                    StackSize = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize),
                    PartialRoom = partial
                };
                // A negative request is clamped to 0 before the capacity rule sizes the portion.
                return GoalLoopRules.PortionSize(Math.Max(0, wanted), GoalLoopRules.Capacity(carry));
            }
            catch (Exception)
            {
                // Any failure reads as no room, so the planner gets a portion of 0.
                return 0;
            }
        }

        public CampaignPortResult ArmGather(string item, int limit, float radius,
            CampaignPoint anchor, out long token, out string reason)
        {
            token = 0;
            // Clearing the latch here keeps a stop from an earlier run from being read as this
            // run's outcome.
            latched = CampaignGatherStop.None;
            // The override applies only between 12 and 64 m; a default of 0 or a value of 80
            // leaves the caller's radius, while 30 replaces it.
            if (RadiusOverride >= 12f && RadiusOverride <= 64f) radius = RadiusOverride;
            // An unknown anchor centres the search on where the companion stands now.
            Vector3 center = anchor.Known
                ? new Vector3(anchor.X, anchor.Y, anchor.Z)
                : body.transform.position;
            GoalArmResult result = body.TryArmGoalPortion(
                item, limit, radius, center, out long nonce, out reason, HandOnly);
            switch (result)
            {
                case GoalArmResult.Armed:
                    // OwnNonce keeps the latest arming so later reads can tell this world's run
                    // from another.
                    OwnNonce = nonce;
                    token = nonce;
                    return CampaignPortResult.Ok;
                case GoalArmResult.NotReady:
                    return CampaignPortResult.NotReady;
                case GoalArmResult.Busy:
                    return CampaignPortResult.Busy;
                case GoalArmResult.NeedTool:
                    // Not an outcome of its own: the stop observer reports the
                    // missing tool.
                    latched = CampaignGatherStop.NoTool;
                    // The zero token marks that nothing was armed, while the latched NoTool
                    // carries the outcome.
                    token = 0;
                    return CampaignPortResult.Ok;
                default:
                    return CampaignPortResult.Refused;
            }
        }

        public void ReadGather(long token, out bool superseded, out bool active, out int collected)
        {
            // A zero second argument is passed, then the stop code is sampled right after the
            // read.
            body.ReadGoalPortion(token, 0L, out superseded, out active, out collected);
            LatchStop();
        }

        private float latchAt = -100f;
        private void LatchStop()
        {
            // Throttled to one check per 0.25 s of Time.time; latchAt starting far in the past
            // makes the first call run.
            if (Time.time - latchAt < 0.25f) return;
            latchAt = Time.time;
            string code = CompanionStatusReporter.CodeFor(body);
            // Removing the six-character stuck prefix lets stuck codes map to the same stops as
            // plain ones.
            if (code.StartsWith("stuck:", StringComparison.Ordinal))
                code = code.Substring(6);
            CampaignGatherStop stop = CampaignGatherStop.None;
            if (code == ActivityStatusTexts.CodeOf(ActivityReason.NoToolOrToolBroken))
                stop = CampaignGatherStop.NoTool;
            else if (code == ActivityStatusTexts.CodeOf(ActivityReason.NothingFoundInCheckedArea))
                stop = CampaignGatherStop.NothingFound;
            else if (code == ActivityStatusTexts.CodeOf(ActivityReason.NoPathToTarget))
                stop = CampaignGatherStop.NoPath;
            else if (code == ActivityStatusTexts.CodeOf(ActivityReason.InventoryFullOrOverweight))
                stop = CampaignGatherStop.NoCapacity;
            else if (code == ActivityStatusTexts.CodeOf(ActivityReason.StrikeObstructed))
                stop = CampaignGatherStop.None;      // an interruption, not a retry the planner reads
            // Only a recognised stop overwrites the latch, so once set it persists until the next
            // ArmGather clears it; an obstructed strike and unknown codes never replace it.
            if (stop != CampaignGatherStop.None) latched = stop;
        }

        public CampaignGatherStop GatherStop()
        {
            return latched;
        }

        public void ReleaseGather(long token)
        {
            // Nothing to release: a run is bounded by its own item here, no
            // foreign wait. The next planning re-reads fresh facts.
        }

        // ---- the recipe catalogue ----

        private static Recipe RecipeOf(string item)
        {
            // Returns null for a missing database, an empty id or a prefab without ItemDrop.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(item)) return null;
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            if (!drop) return null;
            return ObjectDB.instance.GetRecipe(drop.m_itemData);
        }

        public bool CanCraft(string item, out string reason)
        {
            reason = "";
            // The gates run in order and the first failure names the reason.
            if (!EconomyRules.ChainCraft(item))
            {
                reason = "not a craftable id";
                return false;
            }
            Recipe recipe = RecipeOf(item);
            if (!recipe || !recipe.m_enabled)
            {
                reason = "the recipe is not available";
                return false;
            }
            if (recipe.m_requireOnlyOneIngredient)
            {
                reason = "the recipe takes one of several ingredients";
                return false;
            }
            if (recipe.m_noCraftOnlyUpgrade)
            {
                reason = "this is only an upgrade";
                return false;
            }
            // The recipe must produce exactly this prefab name and list between 1 and 32
            // resources.
            if (!recipe.m_item || recipe.m_item.gameObject.name != item ||
                recipe.m_resources == null || recipe.m_resources.Length == 0 ||
                recipe.m_resources.Length > 32)
            {
                reason = "the recipe does not describe this item";
                return false;
            }
            if (recipe.m_item.m_itemData.m_shared.m_questItem ||
                recipe.m_item.m_itemData.m_shared.m_dlc.Length > 0)
            {
                reason = "the item needs a separate permission";
                return false;
            }
            return true;
        }

        public int CraftBatches(string item, int units)
        {
            Recipe recipe = RecipeOf(item);
            if (!recipe || units < 1) return 0;
            int per = Math.Max(1, recipe.m_amount);
            // Ceiling division: 7 units from a recipe yielding 3 need (7 + 2) / 3 = 3 batches; a
            // recipe amount of 0 or less counts as 1.
            return (units + per - 1) / per;
        }

        public IReadOnlyList<KeyValuePair<string, int>> CraftInputs(string item)
        {
            List<KeyValuePair<string, int>> inputs = new List<KeyValuePair<string, int>>();
            Recipe recipe = RecipeOf(item);
            if (!recipe || recipe.m_resources == null) return inputs;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                // Skips null entries, entries without an item and upgrade-only resources; amounts
                // are read at quality 1 and zero amounts are dropped.
                if (req == null || !req.m_resItem || req.m_upgraderResource) continue;
                int n = req.GetAmount(1);
                if (n > 0) inputs.Add(new KeyValuePair<string, int>(req.m_resItem.gameObject.name, n));
            }
            return inputs;
        }

        public bool StationNear(string item, out CampaignPoint approach)
        {
            // When station crafting is enabled, the economy's own station knowledge decides
            // entirely.
            if (CompanionEconomy.StationCraftRuntimeEnabled && Economy != null)
                return Economy.StationCraftKnownStation(item, out approach);
            approach = default;
            Recipe recipe = RecipeOf(item);
            CraftingStation station = recipe ? recipe.GetRequiredStation(1) : null;
            // A recipe with no required station counts as near, with a default approach point.
            if (!station) return true;                      // hand recipe
            Vector3 position = body.transform.position;
            int need = recipe.GetRequiredStationLevel(1);
            CraftingStation near = CraftingStation.FindClosestStationInRange(station.m_name, position, 60f);
            // A station within 60 m answers alone; one of too low a level returns false without
            // the wider search.
            if (near) return near.GetLevel(true) >= need;
            // A station farther away than planning reach but real: hand the
            // relocation target over so the plan can `move_to` it.
            CraftingStation far = CraftingStation.FindClosestStationInRange(station.m_name, position, FarStationSearchMeters);
            // A suitable far station only fills the approach point; the answer is still false, and
            // approach stays default when none is found.
            if (far && far.GetLevel(true) >= need)
                approach = new CampaignPoint(far.transform.position.x, far.transform.position.y, far.transform.position.z);
            return false;
        }

        private bool EnsureEconomyMode(out string reason)
        {
            reason = "";
            if (body.Mode == CompanionMode.Economy) return true;
            // A successful mode command also records its token as OwnNonce.
            if (!body.CampaignCommand(CompanionMode.Economy, out long token, out reason)) return false;
            OwnNonce = token;
            // Reports whether the mode actually changed, not only that the command was accepted.
            return body.Mode == CompanionMode.Economy;
        }

        public CampaignPortResult QueueCraft(string item, int batches, out string taskId, out string reason)
        {
            taskId = "";
            reason = "";
            CompanionEconomy eco = Economy;
            if (eco == null) { reason = "the economy module is missing"; return CampaignPortResult.Refused; }
            // Order matters: a missing module is Refused, an unready chain NotReady, a busy chain
            // Busy, and a failed mode switch NotReady.
            if (!eco.ChainReady(out reason)) return CampaignPortResult.NotReady;
            if (eco.ChainBusy) { reason = "the economy is busy with another task"; return CampaignPortResult.Busy; }
            if (!EnsureEconomyMode(out reason)) return CampaignPortResult.NotReady;
            if (!eco.ChainQueueCraft(item, batches, out taskId, out bool adding, out reason))
                return CampaignPortResult.Refused;
            // Adding true means the economy created a new standing permission for this task, which
            // is keyed here by task id so Revoke can find it.
            if (adding && taskId.Length > 0)
            {
                addedPermissions[taskId] = item;
                // The note makes the standing permission findable and sweepable
                // across a restart. A full blackboard is named and kept in
                // memory only; the sweep tries again later.
                if (Permits != null &&
                    !CampaignCraftPermits.Note(Permits, item))
                    CompanionDiagnostics.Record(body, "campaign-craft-permit",
                        "the note of the added permission " + item + " did not fit the blackboard (" +
                        Permits.Count + " entries): it is kept in memory only");
            }
            else if (!adding && Permits != null && !addedPermissions.ContainsValue(item))
            {
                // Re-listed standing recipe we did not add ourselves: a Standing
                // progress must not imply a revoke that will never come.
                CampaignCraftPermits.Forget(Permits, item);
            }
            return CampaignPortResult.Ok;
        }

        public CampaignCraftState PollCraft(string taskId, out string reason)
        {
            reason = "";
            CompanionEconomy eco = Economy;
            // Lost covers a missing module, an empty task id and an unknown task.
            if (eco == null || taskId.Length == 0 || !eco.ChainTryGetTask(taskId, out EconomyTask task) || task == null)
                return CampaignCraftState.Lost;
            // The task's reason is passed on for every state, including Running.
            reason = task.Reason;
            switch (task.Status)
            {
                case EconomyTaskStatus.Completed:
                    Revoke(taskId);
                    return CampaignCraftState.Completed;
                case EconomyTaskStatus.Failed:
                    Revoke(taskId);
                    return CampaignCraftState.Failed;
                case EconomyTaskStatus.Blocked:
                    // A shortage the task stopped for: close it so its scan
                    // penalty lapses instead of lingering, and let the plan
                    // read the reason rather than retry.
                    eco.ChainAbort(task.Id, reason);
                    Revoke(taskId);
                    return CampaignCraftState.Failed;
                case EconomyTaskStatus.Cancelled:
                    Revoke(taskId);
                    return CampaignCraftState.Interrupted;
                case EconomyTaskStatus.Interrupted:
                    eco.ChainAbort(task.Id, reason);
                    Revoke(taskId);
                    return CampaignCraftState.Interrupted;
                default:
                    // Every other status reads as still running and keeps the permission.
                    return CampaignCraftState.Running;
            }
        }

        public void AbortCraft(string taskId, string reason)
        {
            CompanionEconomy eco = Economy;
            if (eco == null || taskId.Length == 0) return;
            // The economy receives the reason formatted as a stopped message.
            eco.ChainAbort(taskId, CampaignLiveText.Format("cmp.work.stopped", reason));
            Revoke(taskId);
        }

        private void Revoke(string taskId)
        {
            // Only permissions this instance added are revoked; if the economy refuses, the entry
            // stays, so a later Revoke of the same task retries it.
            if (!addedPermissions.TryGetValue(taskId, out string key)) return;
            CompanionEconomy eco = Economy;
            if (eco != null && eco.ChainRevokeCraft(key))
            {
                addedPermissions.Remove(taskId);
                if (Permits != null) CampaignCraftPermits.Forget(Permits, key);
            }
        }

        /// Revoke every new craft permission whose campaign is no longer
        /// alive. Driven by the campaign periodically and on taking the
        /// companion back. Returns how many the sweep removed.
        internal int SweepPermits()
        {
            CompanionEconomy eco = Economy;
            if (eco == null || Permits == null) return 0;
            // The sweep works only from the blackboard notes and leaves the in-memory map
            // untouched.
            return CampaignCraftPermits.Sweep(Permits, eco.ChainRevokeCraft);
        }

        // ---- journal and chest take ----

        public bool JournalHeld
        {
            get
            {
                // Any operation holds the unique journal or the item flow.
                return body.InventoryMutationLocked || (Economy?.HasPendingOperation ?? false);
            }
        }

        public int ChestAvailable(string item, int units)
        {
            try
            {
                // -1 means the preconditions failed or an exception occurred; otherwise only moves
                // of this exact prefab are summed, so a plan without them gives 0.
                LogisticsRestockPlan plan = PlanChestTake(item, units);
                if (plan == null) return -1;
                int n = 0;
                foreach (LogisticsMove move in plan.Moves)
                    if (move.Prefab == item) n += move.Units;
                return n;
            }
            catch (Exception) { return -1; }
        }

        public bool BeginChestTake(string item, int units, out string reason)
        {
            reason = "";
            try
            {
                CompanionLogistics runner = body.GetComponent<CompanionLogistics>();
                // A missing runner and a busy runner are both reported as another errand running.
                if (runner == null || runner.Active)
                { reason = "another errand is running"; return false; }
                LogisticsRestockPlan plan = PlanChestTake(item, units);
                // A null plan and an empty plan both read as no chest giving the item.
                if (plan == null || !plan.Any)
                {
                    reason = "no permitted chest gives it";
                    return false;
                }
                return runner.BeginRestock(plan, out reason);
            }
            catch (Exception exc) { reason = exc.GetType().Name; return false; }
        }

        public bool ChestTakeRunning =>
            body.GetComponent<CompanionLogistics>()?.Restocking ?? false;

        public void CancelChestTake(string reason)
        {
            // The bounded run's owning Cancel stops the restock errand.
            try
            {
                CompanionLogistics runner = body.GetComponent<CompanionLogistics>();
                // Only a restock in progress is cancelled; other errands are left alone.
                if (runner != null && runner.Restocking) runner.Cancel(reason);
            }
            catch (Exception) { }
        }

        /// The bounded take's own preconditions and plan: the gate, the home
        /// leash, the permission book and the gross need.
        private LogisticsRestockPlan PlanChestTake(string item, int units)
        {
            // Each of these conditions yields no plan, which callers read as unavailable.
            if (units < 1 || !GatherLimitSettings.LogisticsEnabled || body.IsDead() ||
                body.InventoryMutationLocked || ObjectDB.instance == null) return null;
            if (!GatherLimitRuntime.TryBase(body, out Vector3 home)) return null;
            Vector3 position = body.transform.position;
            float dx = position.x - home.x, dz = position.z - home.z;
            // The home leash measures horizontal distance only; 30 m east and 40 m north give 50
            // m, whatever the height.
            if (Mathf.Sqrt(dx * dx + dz * dz) > GatherLimitSettings.HomeTripRange) return null;
            StorageBook book = BaseLogisticsAdapter.Observe(body, out double now);
            if (book.Count == 0) return null;
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            // Falls back to 0.5 per unit when the prefab has no item data, and clamps a negative
            // weight to 0.
            float weight = drop != null && drop.m_itemData?.m_shared != null
                ? Mathf.Max(0f, drop.m_itemData.m_shared.m_weight) : 0.5f;
            int current = EconomyInventory.Count(body.GetInventory(), item);
            LogisticsNeed need = new LogisticsNeed(
                "material", new[] { item }, current + units, weight);
            return BaseLogisticsRules.PlanRestock(
                book, new[] { need }, BaseLogisticsAdapter.PackItems(body),
                body.GetInventory().GetTotalWeight(), body.MaxCarryWeight(),
                GatherLimitSettings.LogisticsPolicy, now, position.x, position.z);
        }

        public bool ClearSightToCommander()
        {
            Player commander = Player.m_localPlayer;
            // Only the live local player who is this companion's commander counts.
            if (commander == null || commander.IsDead() || commander.GetPlayerID() != body.Commander) return false;
            // Any hit on these layers between the two centre points blocks the sight.
            return !Physics.Linecast(commander.GetCenterPoint(), body.GetCenterPoint(),
                LayerMask.GetMask("Default", "terrain", "piece", "static_solid"));
        }

        // ---- the haul, with facts read at execution ----

        private Vector3 Site()
        {
            if (view != null && view.IsValid() &&
                CampaignBaseAccess.TryGet(view.GetZDO(), out Vector3 site, out bool _))
                return site;
            return body.transform.position;
        }

        public bool StartChestTrip(string item, int units, out CampaignDeliverRefusal refusal)
        {
            refusal = CampaignDeliverRefusal.NotReady;
            CompanionHaul runner = Haul;
            if (runner == null || Economy == null) return false;
            // The haul's detail outputs are discarded; only the refusal kind is mapped.
            if (runner.TryStartGoalTrip(item, units, "", Site(), out HaulRefusal gate, out string _, out int _, out int _))
            {
                refusal = CampaignDeliverRefusal.None;
                return true;
            }
            switch (gate)
            {
                case HaulRefusal.NoChest:
                // Too far is folded into no chest, so the plan treats both alike.
                case HaulRefusal.TooFar:
                    refusal = CampaignDeliverRefusal.NoChest;
                    break;
                case HaulRefusal.ChestFull:
                    refusal = CampaignDeliverRefusal.ChestFull;
                    break;
                case HaulRefusal.NoCargo:
                    refusal = CampaignDeliverRefusal.NoCargo;
                    break;
                case HaulRefusal.WrongMode:
                case HaulRefusal.Busy:
                case HaulRefusal.ChainActive:
                case HaulRefusal.Cooldown:
                case HaulRefusal.Active:
                    refusal = CampaignDeliverRefusal.Busy;
                    break;
                default:
                    // Any refusal not listed reads as not ready.
                    refusal = CampaignDeliverRefusal.NotReady;
                    break;
            }
            return false;
        }

        public bool TripRunning => Haul != null && Haul.GoalTripRunning;

        public bool TryTakeTripResult(out int moved, out bool aborted, out string reason)
        {
            moved = 0;
            aborted = false;
            reason = "";
            CompanionHaul runner = Haul;
            // False when no result is waiting, leaving the outputs at their defaults.
            if (runner == null || !runner.TryTakeGoalResult(out CompanionHaul.GoalTripResult result) || result == null)
                return false;
            moved = result.Moved;
            reason = result.Reason ?? "";
            // A result counts as aborted when flagged inconsistent or when its outcome is Aborted,
            // TimedOut or Inconsistent.
            aborted = result.Inconsistent || result.Outcome == HaulOutcome.Aborted
                || result.Outcome == HaulOutcome.TimedOut
                || result.Outcome == HaulOutcome.Inconsistent;
            return true;
        }

        public void AbortTrip()
        {
            Haul?.AbortGoalTrip();
        }

        public int ChestStock(string item)
        {
            CompanionHaul runner = Haul;
            CompanionEconomy eco = Economy;
            if (runner == null || eco == null || string.IsNullOrEmpty(item)) return -1;
            // Cached per item: asking for the same item at 10 s and again at 11.5 s returns the
            // cache, while 12.1 s or a different item probes again.
            if (item == stockItem && Time.time - stockAt < StockProbeSeconds) return lastStock;
            stockAt = Time.time;
            stockItem = item;
            // Resetting first means a failed or keyless probe is cached as -1 for the whole
            // window.
            lastStock = -1;
            try
            {
                runner.ProbeGoalContainer(item, 1, "", Site(),
                    out HaulRefusal _, out string key);
                // An empty container key leaves the answer at -1.
                if (key.Length > 0) lastStock = eco.HaulChestUnits(key, item);
            }
            catch (Exception) { lastStock = -1; }
            return lastStock;
        }

        public void Tell(string text)
        {
            body.TellCommander(text);
        }
    }
}
