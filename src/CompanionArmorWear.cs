/*
 * Turns a companion's four worn armor pieces into per-piece facts and hands them to the shared
 * armor-wear rules, either to plan the wear from one hit or to assess overall condition. Collect
 * refills one reused facts list and item array on each call, so Plan and Condition overwrite each
 * other's buffers and must not interleave. Plan maps the rules' chosen index back to the actual
 * item, records each outcome in the ledger and keeps the latest one. CanReequip screens inventory
 * items that could be put back on.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion
{
    internal sealed class CompanionArmorWear
    {
        internal readonly ArmorWearLedger Ledger = new ArmorWearLedger();
        internal ArmorWearOutcome Last => last;

        // Keeps facts and item references aligned positionally, reusing the same buffers
        // for every hit. Empty armor pieces are not listed at all.
        private readonly List<ArmorPieceFacts> facts = new List<ArmorPieceFacts>(4);
        /// <summary>
        /// Four entries, one per slot; only the first facts.Count entries hold items after Collect.
        /// </summary>
        private readonly ItemDrop.ItemData[] items = new ItemDrop.ItemData[4];
        private ArmorWearOutcome last;

        internal static ArmorPieceFacts FactsOf(ItemDrop.ItemData item, ArmorSlot slot) => new ArmorPieceFacts(
            slot, item.GetArmor(), item.m_durability, item.GetMaxDurability(), item.m_shared.m_useDurability);

        internal static float Armor(ItemDrop.ItemData item, ArmorSlot slot) =>
            item?.m_shared == null ? 0f : FactsOf(item, slot).EffectiveArmor;

        /// <summary>
        /// The chest slot is used for every item here, whatever slot the item actually occupies.
        /// </summary>
        internal static bool Protects(ItemDrop.ItemData item) =>
            item?.m_shared != null && FactsOf(item, ArmorSlot.Chest).Protects;

        /// <summary>
        /// Missing slots are skipped, so indices are compacted: with no chest but legs worn, legs
        /// sit at index 0.
        /// </summary>
        private int Collect(ItemDrop.ItemData chest, ItemDrop.ItemData legs,
            ItemDrop.ItemData helmet, ItemDrop.ItemData shoulder)
        {
            facts.Clear();
            Array.Clear(items, 0, items.Length);
            Add(chest, ArmorSlot.Chest);
            Add(legs, ArmorSlot.Legs);
            Add(helmet, ArmorSlot.Helmet);
            Add(shoulder, ArmorSlot.Shoulder);
            return facts.Count;
        }

        private void Add(ItemDrop.ItemData item, ArmorSlot slot)
        {
            if (item?.m_shared == null) return;
            // Written before facts.Add so the item lands at the same index its facts will take.
            items[facts.Count] = item;
            facts.Add(FactsOf(item, slot));
        }

        internal static void ReadHit(HitData hit, out float physical, out float elemental)
        {
            physical = hit.GetTotalPhysicalDamage();
            elemental = hit.GetTotalElementalDamage();
        }

        /// <summary>
        /// Splits the hit into its physical and elemental damage and plans the armor wear it causes.
        /// </summary>
        internal ArmorWearOutcome Plan(HitData hit,
            ItemDrop.ItemData chest, ItemDrop.ItemData legs, ItemDrop.ItemData helmet,
            ItemDrop.ItemData shoulder, Func<int, int> roll, out ItemDrop.ItemData piece)
        {
            ReadHit(hit, out float physical, out float elemental);
            return Plan(physical, elemental, chest, legs, helmet, shoulder, roll, out piece);
        }

        internal ArmorWearOutcome Plan(float physical, float elemental,
            ItemDrop.ItemData chest, ItemDrop.ItemData legs, ItemDrop.ItemData helmet,
            ItemDrop.ItemData shoulder, Func<int, int> roll, out ItemDrop.ItemData piece)
        {
            Collect(chest, legs, helmet, shoulder);
            var outcome = ArmorWearRules.Plan(facts, physical, elemental, roll);
            // The outcome index refers to the compacted facts order; slots past the filled count
            // were cleared, so they yield null rather than a stale item.
            piece = outcome.Applied && outcome.Index >= 0 && outcome.Index < items.Length
                ? items[outcome.Index] : null;
            // Every planned outcome is recorded, including ones where no wear was applied.
            Ledger.Record(outcome);
            last = outcome;
            return outcome;
        }

        internal ArmorCondition Condition(ItemDrop.ItemData chest, ItemDrop.ItemData legs,
            ItemDrop.ItemData helmet, ItemDrop.ItemData shoulder, float nextHitWear)
        {
            Collect(chest, legs, helmet, shoulder);
            return ArmorWearRules.Assess(facts, nextHitWear);
        }

        internal static bool CanReequip(ItemDrop.ItemData item)
        {
            // The negated comparison also rejects a NaN durability, not just zero or negative
            // values.
            if (item?.m_shared == null || item.m_equipped || !item.m_shared.m_useDurability
                || !(item.m_durability > 0f)) return false;
            // Only the four armor item types qualify; weapons, shields and other gear are refused.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return true;
                default:
                    return false;
            }
        }
    }
}
