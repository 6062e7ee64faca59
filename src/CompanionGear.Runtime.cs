using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Altarex.Valheim.LivingCompanion
{
    // The companion's queryable gear: a fact snapshot of its own inventory, a planner
    // (never mutating), and a step applier that re-reads the live items at apply time
    // instead of trusting any earlier frame and stops at the first refused step.
    internal sealed partial class CompanionGear
    {
        internal IReadOnlyList<GearItem> Facts => facts;
        internal GearPlan LastPlan { get; private set; }
        internal int Applied { get; private set; }
        internal readonly GearMemory Memory = new GearMemory();

        private readonly List<GearItem> facts = new List<GearItem>(32);
        private readonly List<ItemDrop.ItemData> live = new List<ItemDrop.ItemData>(32);

        internal string LastDetail { get; private set; } = "";
        internal string Persisted { get; private set; } = "";  // "reason|group|name|ordered", ordered is "1" or "0"
        internal void Restore(string persisted)
        {
            // This only acts on a fresh state: empty memory and nothing persisted yet. Input is
            // cut to 200 characters.
            if (Memory.Count != 0 || string.IsNullOrEmpty(persisted) || Persisted.Length != 0) return;
            Persisted = persisted.Length > 200 ? persisted.Substring(0, 200) : persisted;
        }
        // When the latest ordered step was applied; -1000 until one has.
        internal float OrderedAt { get; private set; } = -1000f;

        internal GearPlan Plan(GearContext context)
        {
            GearPlan plan = GearAdvisor.Plan(facts, context, Memory);
            LastPlan = plan;
            LastDetail = plan.Detail;
            return plan;
        }

        // Applies the plan's steps in order without replanning; the body re-reads live slot
        // state, calls the game's equip methods only when needed, and the outcome is recorded
        // in memory. `ordered` stamps OrderedAt. Returns the steps applied.
        internal int Apply(IGearBody body, GearPlan plan, float now, bool ordered = false)
        {
            int applied = 0;
            if (body == null || plan == null) return 0;
            for (int i = 0; i < plan.Steps.Count; i++)
            {
                GearStep step = plan.Steps[i];
                // Step ids index live from the last Collect. An out-of-range id, a missing item or
                // an item the body no longer owns refuses the step and ends the whole plan.
                if (step.ItemId < 0 || step.ItemId >= live.Count) { Memory.NoteRefused(); break; }
                ItemDrop.ItemData item = live[step.ItemId];
                if (item == null || item.m_shared == null || item.m_shared.m_questItem || !body.Owns(item))
                { Memory.NoteRefused(); break; }
                if (step.Kind == GearStepKind.Equip)
                {
                    // A step already in the wanted state is skipped, and it is neither recorded
                    // nor counted.
                    if (item.m_equipped) continue;
                    // The negated comparison also refuses NaN durability.
                    if (item.m_shared.m_useDurability && !(item.m_durability > 0f))
                    { Memory.NoteRefused(); break; }
                    bool equipped = body.Equip(item);
                    // Both the call's result and the item's own flag must confirm the equip.
                    if (!equipped || !item.m_equipped) { Memory.NoteRefused(); break; }
                }
                else
                {
                    if (!item.m_equipped) continue;
                    body.Unequip(item);
                    // A removal that did not take is refused, not recorded as applied.
                    if (item.m_equipped) { Memory.NoteRefused(); break; }
                }
                // The detail kept in memory is capped at 160 characters.
                string detail = plan.Detail.Length > 160 ? plan.Detail.Substring(0, 160) : plan.Detail;
                Memory.NoteApplied(step, now, detail);
                // Persisted holds only the most recently applied step.
                Persisted = step.Reason + "|" + step.Group + "|" + step.Name + "|" + (ordered ? "1" : "0");
                if (ordered) OrderedAt = now;
                applied++;
                Applied++;
            }
            return applied;
        }
    }
}
