/*
 * Runs the provisioning for one campfire as a small stage machine. It gathers the plan's shopping
 * list, may stop to craft a tool when gathering stalls, and then crafts the plan's craft item if
 * one is named. The caller ticks it and follows the returned step: on Walking it moves toward
 * Destination within StopDistance, and it reads Detail, Failure and FailureVerdict for status.
 * Gathering goes through a CampGatherRunner, and crafting through a CampaignWorkExecutor over a
 * CampaignWorkWorld. Both are rebuilt after a retry or a change of rung. Both stamp commands on
 * the body, which OwnsCommand recognises, and any block cancels them and ends the gather order.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Gathers one campfire's shopping and crafts what the plan asks for.
    /// </summary>
    internal sealed class RecoveryProvisionJob
    {
        internal RecoveryProvisionJob(CompanionHumanoid body, CampfireProvisionPlan plan,
            Vector3 anchor)
        {
            this.body = body ?? throw new ArgumentNullException(nameof(body));
            this.plan = plan ?? throw new ArgumentNullException(nameof(plan));
            this.anchor = anchor;
            // An empty shopping list starts the job at the final craft, and with no craft item as
            // well it is finished from the start. MakeTool is never a starting stage.
            this.stage = plan.Shopping.Items.Count > 0 ? Stage.Gather
                : plan.CraftItem.Length > 0 ? Stage.MakeHammer : Stage.Done;
        }

        internal string Detail { get; private set; } = "";
        internal string Failure { get; private set; } = "";
        internal RecoveryBuildVerdict FailureVerdict { get; private set; } = RecoveryBuildVerdict.None;
        internal Vector3 Destination { get; private set; }
        /// <summary>
        /// Holds the waypoint arrival distance until a gather or craft step supplies its own.
        /// </summary>
        internal float StopDistance { get; private set; } = WaypointArrivalMeters;
        internal bool Finished => this.stage == Stage.Done;

        /// <summary>True when the nonce on the body is one this pass wrote.</summary>
        internal bool OwnsCommand(long stamp)
        {
            // A zero stamp is never claimed, because zero also marks an unset nonce in this class.
            if (stamp == 0L)
            {
                return false;
            }
            // Besides the live helpers' nonces, the last gather nonce and the stamp seen after
            // ending an order are kept. Stamps from an already dropped runner are still recognised
            // this way.
            return stamp == this.lastGatherNonce || stamp == this.endedStamp
                || (this.gather != null && this.gather.OwnNonce == stamp)
                || (this.craftWorld != null && this.craftWorld.OwnNonce == stamp);
        }

        /// <summary>
        /// The player's call wins: the pass gives back anything it still holds.
        /// </summary>
        internal void Cancel(string reason)
        {
            // Each release is wrapped on its own, so one throwing helper does not stop the others
            // or the end of the gather order.
            try { gather?.Drop(reason); }
            catch (Exception) { }
            try
            {
                if (this.craft != null && this.craft.Active)
                {
                    this.craft.Cancel(reason);
                }
            }
            catch (Exception) { }
            EndGatherOrder(reason);
        }

        private void EndGatherOrder(string reason)
        {
            // Prefers the live runner's nonce and falls back to the last one seen, so an order can
            // still be ended after the runner is gone. With neither, there is nothing to end.
            long stamp = this.gather != null && this.gather.OwnNonce != 0L
                ? this.gather.OwnNonce : this.lastGatherNonce;
            if (stamp == 0L)
            {
                return;
            }
            // Ending an order may write a new command stamp on the body. Capturing it lets
            // OwnsCommand claim that stamp too.
            long before = this.body.CampaignCommandStamp;
            bool ended = CampGatherRunner.EndOrder(this.body, stamp, reason);
            long after = this.body.CampaignCommandStamp;
            if (after != before)
            {
                this.endedStamp = after;
            }
            // A refusal to end is only recorded to diagnostics and changes no state here.
            if (!ended)
            {
                CompanionDiagnostics.Record(this.body, "recovery-fire",
                    "provisioning: the gather order could not be ended now (" + reason + ")");
            }
        }

        internal ProvisionStep Tick(float dt)
        {
            Detail = "";
            // A missing or oversized frame step counts as one short fallback step.
            float dtSeconds = dt > 0f && dt <= 1f ? dt : FallbackStepSeconds;
            // elapsed is the job's own clock. Retry gaps and the bare-ground watch are measured on
            // it.
            this.elapsed += dtSeconds;
            try
            {
                switch (this.stage)
                {
                    case Stage.Gather: return TickGather(dtSeconds);
                    case Stage.MakeTool: return TickCraft(dtSeconds, this.plan.ToolItem, Stage.Gather);
                    case Stage.MakeHammer: return TickCraft(dtSeconds, this.plan.CraftItem, Stage.Done);
                }
                // The Done stage reports Done again on every later tick.
                return ProvisionStep.Done;
            }
            catch (Exception failure)
            {
                // Any exception from a stage is recorded and turned into a block, which also
                // cancels the helpers.
                CompanionDiagnostics.Record(this.body, "recovery-fire-error",
                    "provision: " + failure.GetType().Name + ": " + failure.Message);
                return Block(failure.GetType().Name + ": " + failure.Message);
            }
        }

        private ProvisionStep Block(string why, RecoveryBuildVerdict verdict = RecoveryBuildVerdict.None)
        {
            // Failure and the verdict are set before cancelling, so they can be read as soon as
            // Blocked is returned.
            Failure = why;
            FailureVerdict = verdict;
            Cancel("provision ended: " + why);
            return ProvisionStep.Blocked;
        }

        // ----- gathering ---------------------------------------------------------------------

        private ProvisionStep TickGather(float dt)
        {
            if (this.elapsed < this.retryAt)
            {
                return ProvisionStep.Working;
            }
            if (this.gather == null)
            {
                // A fresh runner searches 40 m around the anchor, on the hand rung or the tool
                // rung as handRung says.
                this.gather = new CampGatherRunner(this.body, this.plan.Shopping, this.anchor,
                    ItemName, GatherSearchMeters, this.handRung);
            }
            CampGatherState state = this.gather.Tick(dt);
            // Keeps the newest nonzero nonce, so the value outlives the runner being dropped.
            this.lastGatherNonce = this.gather.OwnNonce != 0L ? this.gather.OwnNonce : this.lastGatherNonce;
            string item = this.gather.Item.Length > 0 ? ItemName(this.gather.Item) : "";
            if (this.gather.Item.Length > 0)
            {
                Detail = item + " " + this.gather.Held + "/" + this.gather.Target;
            }
            switch (state)
            {
                case CampGatherState.Finished:
                    // Finishing the shopping ends the order before moving on. The hammer stage
                    // follows only when the plan names a craft item.
                    EndGatherOrder("the shopping is done");
                    this.stage = this.plan.CraftItem.Length > 0 ? Stage.MakeHammer : Stage.Done;
                    Detail = "";
                    return this.stage == Stage.Done ? ProvisionStep.Done : ProvisionStep.Working;
                case CampGatherState.Blocked:
                    // A busy body is retried up to four times, three seconds apart on the job
                    // clock, each time with a new runner. A fifth busy block falls through to
                    // Block.
                    if (this.gather.Pause == CampPause.Busy && this.retries < MaximumRetries)
                    {
                        this.retries++;
                        this.retryAt = this.elapsed + RetryGapSeconds;
                        this.gather.Drop("the body was busy, trying again");
                        this.gather = null;
                        return ProvisionStep.Working;
                    }
                    if (this.gather.Pause == CampPause.NothingFound
                        || this.gather.Pause == CampPause.NoTool)
                    {
                        // Bare ground ends the rung, not the purchase: the ladder picks the next one.
                        return ClimbLadder();
                    }
                    return Block(BlockText(this.gather.Pause, item, this.gather.Detail));
                case CampGatherState.Walking:
                    // Walking resets the bare-ground watch. The stop distance gets a floor of half
                    // a metre.
                    this.bareSince = -1f;
                    Destination = this.gather.Destination;
                    StopDistance = Mathf.Max(0.5f, this.gather.StopDistance);
                    return ProvisionStep.Walking;
            }
            // Any other state: climb the ladder once the ground has stayed bare long enough.
            if (WatchBare())
            {
                return ClimbLadder();
            }
            return ProvisionStep.Working;
        }

        /// <summary>
        /// True once the bare ground has held still on this item for the cooldown. Any
        /// progress on the item restarts the watch.
        /// </summary>
        private bool WatchBare()
        {
            CampaignGatherStop worker = this.gather.WorkerStop;
            // The watch runs only while an item is in work, its target is not reached, and the
            // worker reports nothing found or no tool. Otherwise it resets and remembers the
            // current count.
            if (this.gather.Item.Length == 0 || this.gather.Held >= this.gather.Target
                || (worker != CampaignGatherStop.NothingFound
                    && worker != CampaignGatherStop.NoTool))
            {
                this.bareSince = -1f;
                this.bareHeld = this.gather.Held;
                return false;
            }
            if (this.bareSince < 0f || this.gather.Held > this.bareHeld)
            {
                this.bareSince = this.elapsed;
                this.bareHeld = this.gather.Held;
                return false;
            }
            // Example: the watch starts at 10 s holding 3. If the count stays 3 it fires at 18 s,
            // but reaching 4 at 15 s restarts it, so it fires no earlier than 23 s.
            return this.elapsed - this.bareSince >= BareCooldownSeconds;
        }

        private static string BlockText(CampPause pause, string item, string detail)
        {
            switch (pause)
            {
                case CampPause.NoTool: return "no usable tool to get " + item;
                case CampPause.NothingFound: return "no more " + item + " in the area";
                case CampPause.NoRoom: return "no room in the pack for " + item;
                case CampPause.Busy: return "the body is busy with another order";
                default: return "the gatherer stopped" + (detail.Length > 0 ? ": " + detail : "");
            }
        }

        /// <summary>
        /// Asks the gather ladder for the next rung, records it to the diagnostics and
        /// moves to it, or blocks when none is left.
        /// </summary>
        private ProvisionStep ClimbLadder()
        {
            string item = this.gather.Item;
            int held = this.gather.Held;
            int target = this.gather.Target;
            string label = ItemName(item);
            // HandExhausted is always true here. ToolSourcesExhausted becomes true once the job
            // has already left the hand rung.
            var facts = new GatherLadderFacts
            {
                Item = item,
                HandExhausted = true,
                ToolSourcesExhausted = !this.handRung,
                ToolInPack = HaveUsableAxe(this.body),
                ToolCraftable = this.plan.ToolItem.Length > 0,
                ToolInputsHeld = this.plan.ToolItem.Length > 0 && InputsHeld(this.plan.ToolInputs),
                ToolCrafted = this.toolCrafted
            };
            GatherRung rung = GatherLadder.Next(facts, out string why);
            CompanionDiagnostics.Record(this.body, "recovery-fire",
                "provisioning: " + (this.handRung ? "the ground is bare" : "the tool sources are bare")
                + " for " + label + " " + held + "/" + target + " -> " + rung
                + (why.Length > 0 ? " (" + why + ")" : ""));
            // The watch is reset for the next rung. bareHeld is set to -1, so the first count seen
            // restarts it.
            this.bareSince = -1f;
            this.bareHeld = -1;
            switch (rung)
            {
                case GatherRung.ToolSources:
                    // Moving to tool sources drops the runner, so the next gather tick rebuilds it
                    // on the tool rung.
                    this.handRung = false;
                    gather.Drop("the ground is bare, trees next");
                    this.gather = null;
                    return ProvisionStep.Working;
                case GatherRung.CraftTool:
                    // Switching to crafting clears any earlier craft executor and world, so
                    // TickCraft begins a fresh phase. The MakeTool stage returns to Gather once
                    // the tool is made.
                    this.gather.Cancel("the ground is bare, making the tool");
                    this.gather = null;
                    this.stage = Stage.MakeTool;
                    this.craft = null;
                    this.craftWorld = null;
                    return ProvisionStep.Working;
            }
            // Any other rung blocks with the ladder's reason and the count reached so far.
            return Block(why + " (" + label + " " + held + "/" + target + ")");
        }

        /// <summary>
        /// Every input of a planned mix is already in the body's bag, whole.
        /// </summary>
        private bool InputsHeld(List<KeyValuePair<string, int>> inputs)
        {
            // An empty or missing input list counts as not held, so a plan without tool inputs
            // never reports them ready.
            if (inputs == null || inputs.Count == 0)
            {
                return false;
            }
            var held = PackCounts(this.body);
            foreach (var input in inputs)
            {
                // An input missing from the bag reads as zero held.
                held.TryGetValue(input.Key, out int have);
                if (have < input.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One ready axe to chop with, by the native skill itself.
        /// </summary>
        internal static bool HaveUsableAxe(CompanionHumanoid body)
        {
            // Only a tool with the axe skill that the native facts mark usable counts.
            foreach (NativeToolFact tool in NativeResourceLive.HeldTools(body.GetInventory()))
            {
                if (tool.Skill == NativeToolSkill.Axes && tool.Usable)
                {
                    return true;
                }
            }
            return false;
        }

        // ----- crafting ----------------------------------------------------------------------

        /// <summary>
        /// The body's current bag and this tick's clock, for the crafting rules.
        /// </summary>
        private void Refresh(float dt)
        {
            // The context clock advances only by time passed into crafting ticks after a retry
            // gap, separately from elapsed.
            this.context.NowSeconds += dt;
            this.context.Position = new CampaignPoint(
                this.body.transform.position.x, this.body.transform.position.y, this.body.transform.position.z);
            this.context.ExecutorLeaseHeld = true;
            // The inventory is rebuilt from the bag on every tick, so items used or picked up
            // since the last tick are reflected.
            this.context.Inventory.Clear();
            foreach (var kv in PackCounts(this.body))
            {
                this.context.Inventory[kv.Key] = kv.Value;
            }
        }

        private ProvisionStep TickCraft(float dt, string item, Stage next)
        {
            if (this.elapsed < this.retryAt)
            {
                return ProvisionStep.Working;
            }
            Refresh(dt);
            CampaignPhaseProgress step;
            // The first tick after a start or retry builds a new world and executor and begins a
            // one-item craft phase. Later ticks only tick the executor.
            if (this.craft == null)
            {
                this.craftWorld = new CampaignWorkWorld(this.body);
                this.craft = new CampaignWorkExecutor(CampaignPhaseKind.Craft, this.craftWorld,
                    null, ItemName);
                var craftPhase = new CampaignPhase { Kind = CampaignPhaseKind.Craft, Item = item, Amount = 1 };
                craftPhase.Subjects.Add(item);
                step = this.craft.Begin(craftPhase, this.context);
            }
            else
            {
                step = this.craft.Tick(dt);
            }
            Detail = ItemName(item);
            switch (step.State)
            {
                case CampaignPhaseState.Done:
                // Skipped is handled exactly like Done.
                case CampaignPhaseState.Skipped:
                    Detail = "";
                    this.craft = null;
                    if (this.stage == Stage.MakeTool)
                    {
                        // The made tool is what the next gather chops with, from the trees.
                        this.toolCrafted = true;
                        // Leaving the hand rung makes the rebuilt runner gather from tool sources
                        // once the stage returns to Gather.
                        this.handRung = false;
                        this.gather = null;
                        this.bareSince = -1f;
                        CompanionDiagnostics.Record(this.body, "recovery-fire",
                            "provisioning: " + item + " is made by hand, the trees are next");
                    }
                    this.stage = next;
                    return this.stage == Stage.Done ? ProvisionStep.Done : ProvisionStep.Working;
                case CampaignPhaseState.Blocked:
                case CampaignPhaseState.Failed:
                    // Only a retryable executor-busy result is retried. The retries counter is
                    // shared with gathering, so retries spent there leave fewer here.
                    if (step.Block == CampaignBlock.ExecutorBusy
                        && step.Retryable && this.retries < MaximumRetries)
                    {
                        this.retries++;
                        this.retryAt = this.elapsed + RetryGapSeconds;
                        this.craft = null;
                        this.craftWorld = null;
                        return ProvisionStep.Working;
                    }
                    // A hammer blocked by a missing station is reported as no hammer.
                    return Block("the craft of " + item + " stopped: " + step.Detail,
                        item == HammerItem
                        && step.Block == CampaignBlock.MissingStation
                            ? RecoveryBuildVerdict.NoHammer : RecoveryBuildVerdict.None);
            }
            CampaignPoint walk;
            float walkStop;
            bool blocked;
            // When the executor asks to walk to a known point, that point and its stop distance,
            // floored at half a metre, go to the caller.
            if (this.craft != null && this.craft.WantsWalk(out walk, out walkStop, out blocked)
                && walk.Known)
            {
                Destination = new Vector3(walk.X, walk.Y, walk.Z);
                StopDistance = Mathf.Max(0.5f, walkStop);
                return ProvisionStep.Walking;
            }
            return ProvisionStep.Working;
        }

        // ----- the bag, in ids ---------------------------------------------------------------

        /// <summary>
        /// What is in the bag, counted by prefab. An item without a prefab never counts.
        /// </summary>
        internal static Dictionary<string, int> PackCounts(CompanionHumanoid body)
        {
            // Ordinal keys keep prefab ids case-sensitive.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item?.m_shared == null || !EconomyInventory.Eligible(item))
                {
                    continue;
                }
                string prefab = EconomyInventory.Prefab(item);
                if (prefab.Length == 0)
                {
                    continue;
                }
                counts.TryGetValue(prefab, out int count);
                // Stacks of one prefab are summed, and a negative stack size adds nothing.
                counts[prefab] = count + Math.Max(0, item.m_stack);
            }
            return counts;
        }

        internal static string ItemName(string id)
        {
            try
            {
                // Falls back to the raw id when the database, localization or a display name is
                // missing, or when the lookup throws.
                var drop = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>();
                if (drop != null && Localization.instance != null
                    && drop.m_itemData.m_shared.m_name.Length > 0)
                {
                    return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                }
            }
            catch (Exception) { }
            return id;
        }

        // ----- state -------------------------------------------------------------------------

        private enum Stage : byte
        {
            Gather = 0,
            MakeTool = 1,
            MakeHammer = 2,
            Done = 3
        }

        /// <summary>
        /// Compared with the crafted item so that a missing station maps to the no-hammer verdict.
        /// </summary>
        internal const string HammerItem = "Hammer";
        /// <summary>
        /// One limit covers busy retries in both gathering and crafting together.
        /// </summary>
        private const int MaximumRetries = 4;
        private const float RetryGapSeconds = 3f;
        private const float FallbackStepSeconds = 0.02f;
        private const float GatherSearchMeters = 40f;
        private const float BareCooldownSeconds = 8f;
        private const float WaypointArrivalMeters = 1.5f;

        private readonly CompanionHumanoid body;
        private readonly CampfireProvisionPlan plan;
        private readonly Vector3 anchor;
        private readonly CampaignContext context = new CampaignContext();
        private Stage stage;
        private CampGatherRunner gather;
        private CampaignWorkWorld craftWorld;
        private CampaignWorkExecutor craft;
        private long lastGatherNonce;
        private long endedStamp;
        private bool toolCrafted;
        // True while gathering by hand; false once the tool sources are the next rung.
        private bool handRung = true;
        // The bare-ground watch: when it started and how much was held then.
        private float bareSince = -1f;
        private int bareHeld = -1;
        private int retries;
        private float elapsed;
        private float retryAt;
    }
}
