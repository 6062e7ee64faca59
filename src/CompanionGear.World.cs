/*
 * Rebuilds the gear snapshot from an inventory. Collect clears `facts` and `live`, then appends an
 * item to both together, so each GearItem's Id equals its position in `live`. Apply and
 * SurplusItems depend on that alignment. Null, quest, Other-kind and unequipped tool items are
 * skipped. Each kept item gets durability figures plus the combat, shield, armour or ammo fields
 * of its kind.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Altarex.Valheim.LivingCompanion
{
    internal sealed partial class CompanionGear
    {
        /// <summary>
        /// Reads item.m_shared without a null check, so callers must filter first, as Collect does.
        /// Both two-handed item types collapse to TwoHanded.
        /// </summary>
        internal static GearKind KindOf(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: return GearKind.OneHanded;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return GearKind.TwoHanded;
            case ItemDrop.ItemData.ItemType.Bow: return GearKind.Bow;
            case ItemDrop.ItemData.ItemType.Shield: return GearKind.Shield;
            case ItemDrop.ItemData.ItemType.Chest: return GearKind.Chest;
            case ItemDrop.ItemData.ItemType.Legs: return GearKind.Legs;
            case ItemDrop.ItemData.ItemType.Helmet: return GearKind.Helmet;
            case ItemDrop.ItemData.ItemType.Shoulder: return GearKind.Shoulder;
            case ItemDrop.ItemData.ItemType.Tool: return GearKind.Tool;
            // Consumables count as ammo only when they name an ammo type.
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return GearKind.Ammo;
            case ItemDrop.ItemData.ItemType.Consumable:
                return string.IsNullOrEmpty(item.m_shared.m_ammoType) ? GearKind.Other : GearKind.Ammo;
            default: return GearKind.Other;
            }
        }
        internal int Collect(IEnumerable<ItemDrop.ItemData> inventory, Func<Skills.SkillType, float> skill,
                             Func<ItemDrop.ItemData, float> attackCost, float durabilityRate)
        {
            // Both lists are cleared even when the inventory is null, so a null inventory leaves
            // an empty snapshot and returns 0.
            facts.Clear();
            live.Clear();
            if (inventory == null) return 0;
            // The Blocking skill is queried once and reused for every weapon's and shield's block
            // power.
            float blockSkill = skill(Skills.SkillType.Blocking);
            // Multiplier of the wear a use removes; a rate that is not finite or is negative falls back to nominal.
            float drain = GearAdvisor.Finite(durabilityRate) && durabilityRate >= 0f ? durabilityRate : 1f;
            foreach (var item in inventory)
            {
                if (item == null || item.m_shared == null || item.m_shared.m_questItem) continue;
                GearKind kind = KindOf(item);
                if (kind == GearKind.Other) continue;
                // Tools are advised only while held.
                if (kind == GearKind.Tool && !item.m_equipped) continue;
                var shared = item.m_shared;
                // Id is taken before the item is added, making it the item's future index in
                // `live`. EquipSeconds is clamped to 0–2.5 and a non-finite value reads as 0; for
                // example, 4 becomes 2.5.
                var g = new GearItem
                {
                    Id = live.Count,
                    Kind = kind,
                    Name = shared.m_name ?? "",
                    Equipped = item.m_equipped,
                    EquipSeconds = Math.Max(0f, Math.Min(2.5f,
                        GearAdvisor.Finite(shared.m_equipDuration) ? shared.m_equipDuration : 0f)),
                };
                if (shared.m_useDurability)
                {
                    float durability = item.m_durability;
                    // NaN counts as broken as well as zero or negative durability.
                    g.Broken = !GearAdvisor.Finite(durability) || durability <= 0f;
                    float max = item.GetMaxDurability();
                    // An unknown maximum reads as full durability.
                    g.DurabilityFraction = g.Broken ? 0f
                        : (!GearAdvisor.Finite(max) || max <= 0f ? 1f
                           : Math.Max(0f, Math.Min(1f, durability / max)));
                    // The per-use drain is scaled by the wear rate. For example, durability 60
                    // with drain 2 at rate 1.5 gives 3 per use and 20 uses left. A zero or
                    // non-finite drain means unlimited uses.
                    float perUse = GearAdvisor.Finite(shared.m_useDurabilityDrain) ? shared.m_useDurabilityDrain * drain : 0f;
                    g.UsesLeft = g.Broken ? 0f : (perUse > 0f ? durability / perUse : float.PositiveInfinity);
                }
                switch (kind)
                {
                case GearKind.OneHanded:
                case GearKind.TwoHanded:
                case GearKind.Bow:
                    g.Usable = SupportedAttack(item);
                    g.Damage = CombatDamage(item.GetDamage());
                    g.DamageByType = DamageVector(item.GetDamage());
                    g.SkillFactor = skill(shared.m_skillType);
                    // The attack cost callback is called only for usable weapons; others cost 0.
                    g.AttackStamina = g.Usable ? attackCost(item) : 0f;
                    // A missing, non-finite or non-positive attack range falls back to a reach of
                    // 2.
                    g.Reach = shared.m_attack != null && GearAdvisor.Finite(shared.m_attack.m_attackRange)
                              && shared.m_attack.m_attackRange > 0f ? shared.m_attack.m_attackRange : 2f;
                    // Weapons also carry block power, so a weapon can be compared on blocking as
                    // well as damage.
                    g.BlockPower = item.GetBlockPower(blockSkill);
                    g.AmmoType = shared.m_ammoType ?? "";
                    // Bows are never tested as work tools.
                    if (kind != GearKind.Bow)
                    {
                        var dmg = item.GetDamage();
                        // Work-tool purpose from the prefab name, the Pickaxes/Axes skill and pickaxe/chop damage.
                        string toolName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                        g.WorkTool = WorkToolRules.IsWorkTool(toolName,
                            shared.m_skillType == Skills.SkillType.Pickaxes,
                            shared.m_skillType == Skills.SkillType.Axes, dmg.m_pickaxe, dmg.m_chop);
                    }
                    break;
                case GearKind.Shield:
                    g.SkillFactor = blockSkill;
                    g.BlockPower = item.GetBlockPower(blockSkill);
                    break;
                case GearKind.Chest:
                case GearKind.Legs:
                case GearKind.Helmet:
                case GearKind.Shoulder:
                    g.Armor = item.GetArmor();
                    g.MovementModifier = shared.m_movementModifier;
                    g.ArmorMods = ArmorModsOf(shared.m_damageModifiers);
                    // Set fields stay unset unless both a positive set size and a non-empty set
                    // name exist.
                    if (shared.m_setSize > 0 && !string.IsNullOrEmpty(shared.m_setName))
                    {
                        g.SetName = shared.m_setName;
                        g.SetSize = shared.m_setSize;
                        g.SetFit = SetFitOf(shared.m_setStatusEffect);
                    }
                    break;
                case GearKind.Ammo:
                    g.Damage = CombatDamage(item.GetDamage());
                    g.DamageByType = DamageVector(item.GetDamage());
                    g.AmmoType = shared.m_ammoType ?? "";
                    // A negative stack is clamped to 0.
                    g.Count = Math.Max(0, item.m_stack);
                    // Ammo that cannot be equipped counts as always in place.
                    if (shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) g.Equipped = true;
                    break;
                }
                // The item and its facts are appended together, after every skip, which keeps Id
                // aligned with `live`.
                live.Add(item);
                facts.Add(g);
            }
            // Returns how many items were kept, which is also the size of `live`.
            return facts.Count;
        }
    }
}
