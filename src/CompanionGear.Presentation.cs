/*
 * Turns game item data into the advisor's inputs and turns its answers back into items.
 * DamageTypeIndex maps damage types to vector positions, ArmorModsOf packs armour damage modifiers
 * into bytes, and SetFitOf classifies a set bonus. SurplusItems and SurplusDepositUnits read the
 * `facts` and `live` lists that Collect fills side by side. Advisor ids are positions in `live`,
 * so they are only meaningful until the next Collect.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Altarex.Valheim.LivingCompanion
{
    // The per-axis damage order of the precomputed vectors (blunt, slash, pierce, fire,
    // frost, lightning, poison, spirit); other damage types have no index.
    internal sealed partial class CompanionGear
    {
        /// <summary>
        /// Positions 0–7 match the first eight entries of DamageVector and the array built by
        /// ArmorModsOf. The -1 result tells callers to skip the type.
        /// </summary>
        internal static int DamageTypeIndex(HitData.DamageType type)
        {
            switch (type)
            {
            case HitData.DamageType.Blunt: return 0;
            case HitData.DamageType.Slash: return 1;
            case HitData.DamageType.Pierce: return 2;
            case HitData.DamageType.Fire: return 3;
            case HitData.DamageType.Frost: return 4;
            case HitData.DamageType.Lightning: return 5;
            case HitData.DamageType.Poison: return 6;
            case HitData.DamageType.Spirit: return 7;
            default: return -1;
            }
        }

        // Per-type damage modifiers of an armour piece, indexed by DamageTypeIndex; null when none apply.
        internal static byte[] ArmorModsOf(List<HitData.DamageModPair> pairs)
        {
            // The array is allocated only when a pair is kept, so a list whose pairs are all
            // skipped also returns null.
            if (pairs == null || pairs.Count == 0) return null;
            byte[] mods = null;
            for (int i = 0; i < pairs.Count; i++)
            {
                int type = DamageTypeIndex(pairs[i].m_type);
                // Only modifiers 1–8 are stored. A stored 0 means "unset" because that is the
                // array's default value.
                byte modifier = (byte)pairs[i].m_modifier;
                if (type < 0 || modifier == 0 || modifier > 8) continue;
                if (mods == null) mods = new byte[8];
                // When a damage type appears twice, GearAdvisor.ShouldOverride decides whether the
                // new modifier replaces the stored one, which starts at 0.
                if (GearAdvisor.ShouldOverride(mods[type], modifier)) mods[type] = modifier;
            }
            return mods;
        }

        // Advisory intent of an armour set, read from shared m_setStatusEffect: a sneak
        // bonus is Sneak, a bow or crossbow bonus is Ranged, any other effect is Generic.
        internal static GearSetFit SetFitOf(StatusEffect effect)
        {
            // A null effect is None. An effect that is not SE_Stats, or that gives no positive
            // sneak, bow or crossbow bonus, is Generic.
            if (effect == null) return GearSetFit.None;
            var stats = effect as SE_Stats;
            if (stats != null)
            {
                // Sneak is tested before Ranged, so a set that raises both sneak and bows reads as
                // Sneak. Only a modifier above 0 counts, so a sneak penalty falls through.
                if ((stats.m_skillLevel == Skills.SkillType.Sneak && stats.m_skillLevelModifier > 0f)
                    || (stats.m_skillLevel2 == Skills.SkillType.Sneak && stats.m_skillLevelModifier2 > 0f))
                    return GearSetFit.Sneak;
                if (((stats.m_skillLevel == Skills.SkillType.Bows || stats.m_skillLevel == Skills.SkillType.Crossbows) && stats.m_skillLevelModifier > 0f)
                    || ((stats.m_skillLevel2 == Skills.SkillType.Bows || stats.m_skillLevel2 == Skills.SkillType.Crossbows) && stats.m_skillLevelModifier2 > 0f))
                    return GearSetFit.Ranged;
            }
            return GearSetFit.Generic;
        }

        // Unequipped live items the advisor counts as surplus.
        internal List<ItemDrop.ItemData> SurplusItems()
        {
            var items = new List<ItemDrop.ItemData>();
            // The advisor's ids are indexes into `live`.
            List<int> ids = GearAdvisor.Surplus(facts);
            for (int i = 0; i < ids.Count; i++)
            {
                int id = ids[i];
                // Out-of-range ids, null entries and equipped items are dropped, so the result can
                // be shorter than the advisor's list.
                if (id < 0 || id >= live.Count || live[id] == null || live[id].m_equipped) continue;
                items.Add(live[id]);
            }
            return items;
        }

        /// <summary>
        /// Describes every live item as a deposit slot and returns the per-name unit counts that
        /// GearSurplusRules.DepositUnits computes.
        /// </summary>
        internal Dictionary<string, int> SurplusDepositUnits()
        {
            var surplus = SurplusItems();
            var slots = new List<GearSurplusRules.Slot>(live.Count);
            for (int i = 0; i < live.Count; i++)
            {
                ItemDrop.ItemData it = live[i];
                if (it == null || it.m_shared == null) continue;
                bool spare = false;
                // Surplus is matched by reference, so two equal stacks of the same item stay
                // distinct.
                for (int j = 0; j < surplus.Count; j++)
                {
                    if (ReferenceEquals(surplus[j], it)) { spare = true; break; }
                }
                // A slot counts as depositable when it is unequipped, is not a quest item and has
                // a positive stack. It is spare only if it appeared in SurplusItems.
                slots.Add(new GearSurplusRules.Slot(
                    it.m_dropPrefab != null ? it.m_dropPrefab.name : "",
                    !it.m_equipped && !it.m_shared.m_questItem && it.m_stack > 0,
                    spare, it.m_stack));
            }
            return GearSurplusRules.DepositUnits(slots);
        }
    }
}
