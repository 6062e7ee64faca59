/*
 * Adapts the companion body to the readiness planner: Observe and Snapshot read the inventory,
 * nearby sources, stations and container chain, while Start, Poll and Abort run one preparation
 * action at a time as a Step. Start picks a Step subclass from the goal kind, calls its Begin
 * once, and only on success files it under a fresh "ready-N" reference. Poll hands the current
 * time to that step and forgets the reference as soon as the step stops running, and Abort cancels
 * and forgets it. Context is shared state that the campaign sets beforehand; Observe, Snapshot and
 * ChainStep all read it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // The readiness campaign's reality, bound where the engines already are.
    //
    // Every action reuses an executor that exists: eating goes through the same MayEat rule as the
    // autofeed, resting through the same fire and bed episode, repairing through the repair module,
    // the gear set through the same equip pass the autocarry uses, a chained item through the
    // registered chain executor, a deposit through the haul module's TryStartGoalTrip. The adapter
    // does not add capability to the body: each start refuses when the module method refuses, with
    // its own reason (the inventory journal busy, no bench in reach, a trip already running...).
    internal sealed class ReadinessWorldAdapter : IReadinessWorld
    {
        private readonly CompanionHumanoid body;
        private readonly CampaignExecutorRegistry registry;
        private readonly IReadinessKnowledge knowledge;
        private readonly ReadinessFactsReader reader;
        /// <summary>
        /// Live steps by reference. An entry exists from a successful Start until Poll sees a
        /// non-running status or Abort removes it.
        /// </summary>
        private readonly Dictionary<string, Step> steps = new Dictionary<string, Step>(StringComparer.Ordinal);
        /// <summary>
        /// Only ever incremented, so each reference handed out by one adapter instance is distinct.
        /// </summary>
        private int serial;

        internal ReadinessWorldAdapter(CompanionHumanoid body, CampaignExecutorRegistry registry,
            IReadinessKnowledge knowledge)
        {
            // Only the body is mandatory. The registry and knowledge may be null; ChainStep checks
            // the registry with a null-conditional.
            this.body = body ?? throw new ArgumentNullException(nameof(body));
            this.registry = registry;
            this.knowledge = knowledge;
            // The facts reader is built once over the same body and is fed Context on each
            // Observe.
            this.reader = new ReadinessFactsReader(body);
        }

        // The free workspace to use for ensuring (set by the campaign before executing).
        internal CampaignContext Context { get; set; }
        // The container the deposit keeps alongside the equipped set (the base container by default).
        internal string DepositKeep { get; set; } = "";

        /// <summary>
        /// Unity's game clock as a double. Every step measures its throttles and timeouts against
        /// this value through Poll.
        /// </summary>
        public double Now => UnityEngine.Time.timeAsDouble;
        public IRecipeCatalog Recipes => ObjectDbRecipeCatalog.Current();
        public IReadinessItemCatalog Items => ReadinessItemCatalogLive.Current();
        public IReadinessKnowledge Knowledge => knowledge;

        public ReadinessFacts Observe() => reader.Read(Context);

        /// <summary>
        /// Builds a progression picture from the pack, the container chain and known sources. A
        /// broken tool is still listed as held, marked unusable, but its units are left out of the
        /// inventory counts.
        /// </summary>
        public ProgressionSnapshot Snapshot()
        {
            var shot = new ProgressionSnapshot();
            var recipes = ObjectDbRecipeCatalog.Current();
            foreach (var item in body.GetInventory().GetAllItems())
            {
                // Null shared data, a missing drop prefab, empty stacks and quest items are all
                // ignored.
                if (item?.m_shared == null || !item.m_dropPrefab || item.m_stack <= 0 || item.m_shared.m_questItem) continue;
                string prefab = item.m_dropPrefab.name;
                // An item without durability always counts as usable; one with durability needs
                // more than zero left.
                bool usable = !item.m_shared.m_useDurability || item.m_durability > 0f;
                var tool = recipes?.GetTool(prefab);
                if (tool != null)
                    shot.HeldTools.Add(new ProgressionTool(prefab, tool.Skill, tool.Tier, usable));
                // Stacks of the same prefab are summed. For example, Wood stacks of 20 and 30 give
                // Inventory["Wood"] = 50.
                if (usable || !item.m_shared.m_useDurability)
                    shot.Inventory[prefab] = (shot.Inventory.TryGetValue(prefab, out var n) ? n : 0) + item.m_stack;
            }

            // The reachable chain: the companion's stock, the base's, what carries.
            var economy = body.GetComponent<CompanionEconomy>();
            // Containers count as observed only when the economy component exists and reports its
            // chain as complete; without it the list is empty and unobserved.
            bool complete = false;
            shot.Containers = economy != null ? economy.ChainContainers(out complete) : new List<ProgressionContainer>();
            shot.ContainersObserved = economy != null && complete;

            var pos = body.transform.position;
            // The probe closes over the position at snapshot time, so later station lookups are
            // made from there even if the body moves.
            shot.StationProbe = id => HarvestChainAdvice.ProbeStation(pos, id);
            var ensuring = Context;
            // Only stations the context has recorded with a positive value are copied.
            if (ensuring != null)
                foreach (var probe in ensuring.Stations)
                    if (probe.Value > 0) shot.Stations[probe.Key] = probe.Value;
            // Each of the three basic sources is marked known if the context already lists it or a
            // native target is found within 32 of the body.
            foreach (string source in new[] { "Wood", "CopperOre", "IronScrap" })
                if ((ensuring != null && ensuring.KnownPlaces.Contains(source))
                    || NativeHarvestTargets.Find(body, source, pos, 32f, out _, out _))
                    shot.SourceStatus[source] = ProgressionSourceStatus.Known;
            // The harvest ensurers verified these arrangements at the start of the prepare; the
            // snapshot is taken after, so a missing ore or ingredient is not believed gone.
            if (ensuring != null)
                foreach (string verified in ensuring.KnownPlaces)
                    if (verified.Length > 0 && !shot.SourceStatus.ContainsKey(verified))
                        shot.SourceStatus[verified] = ProgressionSourceStatus.Known;
            return shot;
        }

        /// <summary>
        /// Turns one preparation goal into a running step, or returns a refusal without registering
        /// anything.
        /// </summary>
        public ReadinessStepStart Start(PreparationGoal goal)
        {
            if (goal == null) return ReadinessStepStart.Refused("no goal");
            // A dead or not-yet-ready body refuses every kind of goal before any step is built.
            if (body.IsDead() || !body.StateReady)
                return ReadinessStepStart.Refused("the body is not ready");
            Step step;
            switch (goal.Kind)
            {
                case PreparationKind.Eat: step = new EatStep(body, goal); break;
                case PreparationKind.Rest: step = new RestStep(body, goal); break;
                case PreparationKind.Repair: step = new RepairStep(body, goal); break;
                case PreparationKind.Equip: step = new EquipStep(body); break;
                case PreparationKind.Chain: step = new ChainStep(this, registry, goal); break;
                // A deposit keeps the goal's own item list when it is non-empty and otherwise
                // falls back to DepositKeep. Either way the value is a semicolon-separated list.
                case PreparationKind.Deposit: step = new DepositStep(body, Items, goal.Item.Length > 0 ? goal.Item : DepositKeep); break;
                // Kinds without a case here are refused by name rather than treated as failures.
                default: return ReadinessStepStart.Refused($"{goal.Kind} is not an action: it is a wait or a question for the player");
            }
            // Presence tells the caller that the refusal depends on the player being around, not
            // on the world itself.
            if (!step.Begin(out string refusal, out bool presence))
                return presence ? ReadinessStepStart.Presence(refusal) : ReadinessStepStart.Refused(refusal);
            // References run "ready-1", "ready-2" and so on. A refused Begin consumes no number.
            string reference = "ready-" + (++serial).ToString(CultureInfo.InvariantCulture);
            steps[reference] = step;
            return ReadinessStepStart.Started(reference);
        }

        public ReadinessStepPoll Poll(string reference)
        {
            // A null reference is looked up as the empty string. Any unknown or already finished
            // reference reports Failed with "unknown step".
            if (!steps.TryGetValue(reference ?? "", out var step))
                return ReadinessStepPoll.Of(ReadinessStepStatus.Failed, "unknown step");
            var poll = step.Poll(Now);
            // Done, Failed and Interrupted all drop the entry, so polling the same reference again
            // yields "unknown step".
            if (poll.Status != ReadinessStepStatus.Running) steps.Remove(reference);
            return poll;
        }

        public void Abort(string reference, string reason)
        {
            // Unknown references are ignored. An exception from the step's own Abort is swallowed
            // so that removal still happens.
            if (!steps.TryGetValue(reference ?? "", out var step)) return;
            try { step.Abort(reason ?? ""); } catch (Exception) { }
            steps.Remove(reference);
        }

        // ---- the steps --------------------------------------------------------------------------

        private abstract class Step
        {
            /// <summary>
            /// Contract: Begin is called once and fills refusal and presence when it returns false.
            /// Poll is then called repeatedly until it stops returning Running. Abort may come at
            /// any point after that.
            /// </summary>
            internal abstract bool Begin(out string refusal, out bool presence);
            internal abstract ReadinessStepPoll Poll(double now);
            internal virtual void Abort(string reason) { }

            protected static ReadinessStepPoll Running => ReadinessStepPoll.Of(ReadinessStepStatus.Running, "");
            protected static ReadinessStepPoll Done => ReadinessStepPoll.Of(ReadinessStepStatus.Done, "");
            protected static ReadinessStepPoll Failed(string reason) => ReadinessStepPoll.Of(ReadinessStepStatus.Failed, reason);
        }

        // Eats one unit of readiness food at a time, through the autofeed's own gate, until the
        // target is met or nothing acceptable is left. Protected food is never spent; foods the
        // diet forbids are the diet's call.
        private sealed class EatStep : Step
        {
            private readonly CompanionHumanoid body;
            /// <summary>
            /// Clamped to 1..3 units: an Amount of 0 gives 1, and an Amount of 5 gives 3.
            /// </summary>
            private readonly int wanted;
            private int eaten;
            private int tries;
            /// <summary>
            /// Starting at negative infinity lets the very first poll attempt a unit immediately.
            /// </summary>
            private double lastTry = double.NegativeInfinity;

            internal EatStep(CompanionHumanoid body, PreparationGoal goal)
            {
                this.body = body;
                this.wanted = Math.Max(1, Math.Min(3, goal.Amount));
            }

            internal override bool Begin(out string refusal, out bool presence)
            {
                refusal = "";
                presence = false;
                if (!body.Survival.AutoEatAllowed)
                {
                    refusal = "eating on my own is not allowed (the player's permission is off)";
                    return false;
                }
                if (body.InventoryMutationLocked)
                {
                    refusal = "the inventory journal is busy";
                    return false;
                }
                return true;
            }

            internal override ReadinessStepPoll Poll(double now)
            {
                if (eaten >= wanted) return Done;
                // At most one eating attempt per second of game time.
                if (now - lastTry < 1d) return Running;
                lastTry = now;
                // The attempt budget is wanted*4+2. With wanted 3 that is 14 attempts, and the
                // 15th throttled poll ends the step. Done is returned if anything was eaten.
                if (++tries > wanted * 4 + 2)
                    return eaten > 0 ? Done : Failed("the food rules did not accept any unit: " + body.Survival.AutoFoodSummary);
                // The best acceptable unit: readiness food, not protected, not the last of a stack.
                ItemDrop.ItemData best = null;
                double bestScore = double.MinValue;
                foreach (var item in body.GetInventory().GetAllItems())
                {
                    if (item?.m_shared == null || !item.m_dropPrefab || item.m_stack <= 0) continue;
                    if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                    if (item.m_shared.m_food <= 0f) continue;
                    if (body.Survival.ReadinessIsProtectedFood(item.m_dropPrefab.name)) continue;
                    if (!body.Survival.CanEat(item)) continue;
                    // RealUnits counts across every stack of the prefab, so a food is skipped when
                    // only one unit is left in total.
                    if (RealUnits(item) <= 1) continue;
                    // Regen is weighted tenfold. For example, food 30, stamina 20 and regen 2
                    // score 30+20+20 = 70.
                    double score = item.m_shared.m_food + item.m_shared.m_foodStamina
                                   + item.m_shared.m_foodRegen * 10d;
                    // Equal scores fall to the ordinally smaller prefab name, so the choice does
                    // not depend on inventory order.
                    if (score > bestScore || (score == bestScore && best != null &&
                        string.CompareOrdinal(item.m_dropPrefab.name, best.m_dropPrefab.name) < 0))
                    { best = item; bestScore = score; }
                }
                if (best == null)
                    return eaten > 0 ? Done : Failed("no food the diet rules accept right now");
                // A rejected TryEat still uses up an attempt, which is what makes the budget above
                // end the step.
                if (body.Survival.TryEat(best, explicitlyAuthorized: true)) eaten++;
                return eaten >= wanted ? Done : Running;
            }

            private long RealUnits(ItemDrop.ItemData item)
            {
                long n = 0;
                foreach (var other in body.GetInventory().GetAllItems())
                    if (other != null && other.m_dropPrefab == item.m_dropPrefab && other.m_stack > 0)
                        n += other.m_stack;
                return n;
            }
        }

        private sealed class RestStep : Step
        {
            private readonly CompanionHumanoid body;
            private readonly float health;
            private readonly float stamina;
            private bool episode;
            private double started = double.NaN;

            internal RestStep(CompanionHumanoid body, PreparationGoal goal)
            {
                this.body = body;
                // The stored amount is a percentage; without one the rest aims at 90%.
                float wantedRate = goal.Amount > 0 ? Math.Min(1f, goal.Amount / 100f) : 0.9f;
                health = wantedRate;
                stamina = Math.Min(wantedRate, 0.9f);
            }

            internal override bool Begin(out string refusal, out bool presence)
            {
                refusal = "";
                presence = false;
                // The destination problem is reported only when no destination exists; otherwise
                // the fire's own problem is the refusal.
                bool hasDestination = body.Survival.TryGetRecoveryDestination(out _, out var destinationProblem);
                if (!body.RecoveryFire.Begin(health, stamina, hasDestination, out var fireProblem))
                {
                    // Recovery is cancelled on refusal so that no half-started recovery lingers
                    // from this attempt.
                    body.Survival.CancelRecovery();
                    refusal = hasDestination ? fireProblem : destinationProblem;
                    return false;
                }
                episode = true;
                return true;
            }

            internal override ReadinessStepPoll Poll(double now)
            {
                // The 900-second limit counts from the first poll, not from Begin.
                if (double.IsNaN(started)) started = now;
                if (episode)
                {
                    var fire = body.RecoveryFire.Poll(out var reason);
                    if (fire == RecoveryFirePoll.Done) { episode = false; return Done; }
                    if (fire == RecoveryFirePoll.Failed) { episode = false; return Failed(reason.Length > 0 ? reason : "the recovery failed"); }
                }
                return now - started > 900d ? Failed("the rest took too long") : Running;
            }

            internal override void Abort(string reason)
            {
                // The fire episode is cancelled only if it is still live, but survival recovery is
                // cancelled in every case.
                if (episode) body.RecoveryFire.Cancel(reason);
                episode = false;
                body.Survival.CancelRecovery();
            }
        }

        private sealed class RepairStep : Step
        {
            private readonly CompanionHumanoid body;
            private readonly PreparationGoal goal;
            private CompanionRepair repair;
            private double started = double.NaN;

            internal RepairStep(CompanionHumanoid body, PreparationGoal goal)
            {
                this.body = body;
                this.goal = goal;
            }

            internal override bool Begin(out string refusal, out bool presence)
            {
                refusal = "";
                presence = false;
                repair = body.GetComponent<CompanionRepair>();
                if (repair == null) { refusal = "the repair module is not available"; return false; }
                var player = Player.m_localPlayer;
                if (player == null)
                {
                    refusal = "no commander in the world";
                    // With no local player the refusal is flagged as presence, not as a world
                    // failure.
                    presence = true; // repair is the commander's skill: under the rule it is not manual
                    return false;
                }
                // The module itself knows what is wanted and what is there: the scope is what the
                // need is about.
                var scope = goal.Need == ReadinessNeed.ToolDurability ? RepairScope.Tools : RepairScope.All;
                // The repair module decides the actual work. Its failure message becomes the
                // refusal verbatim.
                var result = repair.Order(player, scope);
                if (!result.Success) { refusal = result.Message; return false; }
                return true;
            }

            internal override ReadinessStepPoll Poll(double now)
            {
                if (double.IsNaN(started)) started = now;
                // The step runs while the module is active, up to 420 seconds from the first poll.
                // Once the module is inactive the step reports Done, whatever the repair achieved.
                if (repair != null && repair.Active)
                    return now - started > 420d ? Failed("the repair took too long") : Running;
                return Done;
            }

            /// <summary>
            /// Abort simply resets the module's execution; there is nothing of the step's own to
            /// undo.
            /// </summary>
            internal override void Abort(string reason) => repair?.ResetExecution();
        }

        private sealed class EquipStep : Step
        {
            private readonly CompanionHumanoid body;
            private bool applied;
            private double at = double.NaN;

            internal EquipStep(CompanionHumanoid body) { this.body = body; }

            internal override bool Begin(out string refusal, out bool presence)
            {
                refusal = "";
                presence = false;
                if (body.InventoryMutationLocked) { refusal = "the inventory journal is busy"; return false; }
                return true;
            }

            internal override ReadinessStepPoll Poll(double now)
            {
                // The first poll applies the equip pass and a safe-situation gear adjustment, and
                // it does this only once.
                if (!applied)
                {
                    applied = true;
                    at = now;
                    body.EquipAvailable();
                    body.AdjustGear(GearSituation.Safe, null, 1, canApproach: true, threatRanged: false, expectedHit: 0f,
                        out _, hunting: false);
                    return Running; // gear changes take effect next physics tick
                }
                // After that the step waits at least one second of game time before reporting
                // Done.
                return now - at >= 1d ? Done : Running;
            }
        }

        // A work item made through the registered chain executor (tools, and anything else the
        // campaign recognises). The chain interrupts with diagnostics when it cannot go on; that is
        // the step's own failure, with its own reason.
        private sealed class ChainStep : Step
        {
            private readonly ReadinessWorldAdapter owner;
            private readonly CampaignExecutorRegistry registry;
            private readonly PreparationGoal goal;
            private ICampaignPhaseExecutor executor;
            private bool finished;
            private CampaignPhaseProgress first;
            private double lastPoll = double.NaN;

            internal ChainStep(ReadinessWorldAdapter owner, CampaignExecutorRegistry registry, PreparationGoal goal)
            { this.owner = owner; this.registry = registry; this.goal = goal; }

            internal override bool Begin(out string refusal, out bool presence)
            {
                refusal = "";
                presence = false;
                executor = registry?.For(CampaignPhaseKind.ChainItem);
                // A guarded wrapper is unwrapped, so the inner executor is driven directly.
                if (executor is GuardedPhaseExecutor guarded) executor = guarded.Inner;
                if (executor == null)
                {
                    refusal = "no chain executor is registered: the item cannot be made automatically";
                    return false;
                }
                var context = owner.Context;
                if (context == null) { refusal = "no campaign context"; return false; }
                // Tool goals are resolved to a concrete recipe item; every other goal uses the
                // goal's item name.
                string item = goal.Goal != null && goal.Goal.Kind == ProgressionGoalKind.Tool
                    ? ResolveTool(goal.Goal) : goal.Item;
                if (item.Length == 0) { refusal = "no item to make for " + goal.Reason; return false; }
                var phase = new CampaignPhase
                {
                    Kind = CampaignPhaseKind.ChainItem,
                    Item = item,
                    Amount = Math.Max(1, goal.Amount),
                    Why = "readiness: " + goal.Reason
                };
                phase.Subjects.Add(item);
                first = executor.Begin(phase, context);
                // A phase that is blocked or failed on its first call is cancelled right away. It
                // counts as a presence refusal only when the commander is away, and the detail
                // text is preferred over the block name.
                if (first.State == CampaignPhaseState.Blocked || first.State == CampaignPhaseState.Failed)
                {
                    presence = first.Block == CampaignBlock.CommanderAway;
                    refusal = first.Detail.Length > 0 ? first.Detail : first.Block.ToString();
                    try { executor.Cancel("refused at the start"); } catch (Exception) { }
                    return false;
                }
                // A phase that is already done or skipped at Begin makes every Poll return Done
                // without ticking the executor.
                finished = first.State == CampaignPhaseState.Done || first.State == CampaignPhaseState.Skipped;
                return true;
            }

            private static string ResolveTool(ProgressionGoal goal)
            {
                var list = ObjectDbRecipeCatalog.Current()?.ToolsFor(goal.ToolSkill, goal.ToolTier);
                if (list == null || list.Count == 0) return "";
                // The lowest acceptable tier, stable by name: a craft the companion can do.
                return list.OrderBy(t => t.Tier).ThenBy(t => t.Item, StringComparer.Ordinal).First().Item;
            }

            internal override ReadinessStepPoll Poll(double now)
            {
                if (finished) return Done;
                // The first tick gets 0.5 seconds. Later ticks get the real gap clamped to 0..5,
                // so a 12-second gap is passed on as 5.
                double dt = double.IsNaN(lastPoll) ? 0.5 : Math.Max(0, Math.Min(5, now - lastPoll));
                lastPoll = now;
                CampaignPhaseProgress progress;
                // An exception thrown by the executor ends the step as a failure naming only the
                // exception type.
                try { progress = executor.Tick((float)dt); }
                catch (Exception ex) { return Failed("the chain executor failed: " + ex.GetType().Name); }
                switch (progress.State)
                {
                    case CampaignPhaseState.Running: return Running;
                    case CampaignPhaseState.Done:
                    case CampaignPhaseState.Skipped: finished = true; return Done;
                    default:
                        // Unsafe means shelter first, not failure: keep it for a later attempt.
                        if (progress.Block == CampaignBlock.Unsafe)
                            return ReadinessStepPoll.Of(ReadinessStepStatus.Interrupted, progress.Detail);
                        return Failed(progress.Detail.Length > 0 ? progress.Detail : progress.Block.ToString());
                }
            }

            internal override void Abort(string reason)
            {
                // Cancelling is skipped once the phase has finished, so a completed phase is never
                // cancelled afterwards.
                if (executor != null && !finished) executor.Cancel(reason);
            }
        }

        private sealed class DepositStep : Step
        {
            private readonly CompanionHumanoid body;
            private readonly IReadinessItemCatalog items;
            private CompanionHaul haul;
            private readonly Queue<GuardianTriage.Deposit> queue = new Queue<GuardianTriage.Deposit>();
            private readonly HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
            private bool running;
            private int moved;

            internal DepositStep(CompanionHumanoid body, IReadinessItemCatalog items, string keepItems)
            {
                this.body = body;
                this.items = items;
                // Empty pieces are dropped, so "A;;B" keeps just A and B, and an empty list keeps
                // nothing extra.
                foreach (var keptName in (keepItems ?? "").Split(';'))
                    if (keptName.Length > 0) keep.Add(keptName);
            }

            internal override bool Begin(out string refusal, out bool presence)
            {
                refusal = "";
                presence = false;
                haul = body.GetComponent<CompanionHaul>();
                if (haul == null) { refusal = "the haul module is not available"; return false; }
                var held = new Dictionary<string, int>(StringComparer.Ordinal);
                // Equipped items and quest items never enter the held counts, so they are never
                // offered for deposit.
                foreach (var item in body.GetInventory().GetAllItems())
                    if (item?.m_shared != null && item.m_dropPrefab && item.m_stack > 0
                        && !item.m_equipped && !item.m_shared.m_questItem)
                        held[item.m_dropPrefab.name] = (held.TryGetValue(item.m_dropPrefab.name, out var n) ? n : 0) + item.m_stack;
                // Keep the equipped set and what is listed to keep; deposit the rest in batches.
                var batches = GuardianTriage.DepositList(held, items, keep, 3);
                // Batches are queued in the order DepositList returns them and are delivered one
                // trip at a time.
                foreach (var batch in batches) queue.Enqueue(batch);
                // With nothing to deposit the step refuses rather than finishing as an empty
                // success.
                if (queue.Count == 0) { refusal = "nothing in the pack is loot"; return false; }
                return StartNext(out refusal);
            }

            private bool StartNext(out string refusal)
            {
                refusal = "";
                var next = queue.Peek();
                // Delivery goes to the base position when one can be read from the body's ZDO, and
                // otherwise to where the body stands.
                var destination = CampaignBaseAccess.TryGet(body.GetComponent<ZNetView>().GetZDO(),
                    out var basePos, out _) ? basePos : body.transform.position;
                // The batch is only peeked here. It leaves the queue when its result is taken in
                // Poll, so a refused start leaves it at the head.
                if (!haul.TryStartGoalTrip(next.Item, next.Amount, "", destination,
                    out var refusalReason, out _, out _, out _))
                { refusal = "deposit refused: " + refusalReason; return false; }
                running = true;
                return true;
            }

            internal override ReadinessStepPoll Poll(double now)
            {
                if (haul == null) return Failed("the haul module is gone");
                // A running trip is always reported as Running before any result is looked at.
                if (haul.GoalTripRunning) return Running;
                if (!running) return Done;
                // Moved units accumulate across batches, and success or failure is judged on this
                // running total.
                if (haul.TryTakeGoalResult(out var result) && result != null)
                {
                    running = false;
                    queue.Dequeue();
                    moved += result.Moved;
                    // The trip delivers what it can; what remains is reported, not fought.
                    if (result.Outcome == HaulOutcome.Aborted || result.Outcome == HaulOutcome.TimedOut
                        || result.Outcome == HaulOutcome.Inconsistent)
                        return moved > 0 ? Done
                            : Failed("the deposit trip ended: " + result.Outcome.ToString());
                    // When the next batch cannot start, its refusal text is dropped and the
                    // outcome rests on what has already moved.
                    if (queue.Count > 0 && StartNext(out var refusal)) return Running;
                    return moved > 0 ? Done : Failed("nothing was delivered: " + result.Outcome.ToString());
                }
                // The trip has ended but its result is not available yet, so the step keeps
                // running until it can be taken.
                return Running;
            }

            /// <summary>
            /// Abort stops only the haul trip that is running; queued batches are abandoned along
            /// with the step.
            /// </summary>
            internal override void Abort(string reason) => haul?.AbortGoalTrip();
        }
    }
}
