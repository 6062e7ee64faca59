/*
 * Decides whether an item can act as an axe for a required tier by snapshotting it into a
 * ResourceWoodTool and passing that to ResourceWoodToolRules.Fits.
 */
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal static class ResourceWoodRuntime
{
    internal static bool FitsAxe(ItemDrop.ItemData item, int requiredTier)
    {
        return ResourceWoodToolRules.Fits(Snapshot(item), requiredTier);
    }

    private static ResourceWoodTool Snapshot(ItemDrop.ItemData item)
    {
        // An item without shared data or a drop prefab becomes a placeholder snapshot with an
        // empty name and tier -1, and Fits judges that.
        if (item?.m_shared == null || !item.m_dropPrefab)
            return new ResourceWoodTool(0, "", -1, 0f, 0f, true, false, false, false);
        GameObject prefab = item.m_dropPrefab;
        bool stockAxe = CompanionHumanoid.IsStockItem(item)
            && item.m_shared.m_skillType == Skills.SkillType.Axes
            && item.IsWeapon();
        // directPrimary needs a melee primary attack with no ammo type, plus a finite,
        // non-negative global durability rate and per-use drain.
        bool directPrimary = item.m_shared.m_attack != null
            && item.HavePrimaryAttack()
            && string.IsNullOrEmpty(item.m_shared.m_ammoType)
            && CompanionHumanoid.NativeMeleeShape(item.m_shared.m_attack)
            && SurvivalRules.Finite(Game.m_durabilityRate)
            && Game.m_durabilityRate >= 0f
            && SurvivalRules.Finite(item.m_shared.m_useDurabilityDrain)
            && item.m_shared.m_useDurabilityDrain >= 0f;
        return new ResourceWoodTool(
            0,
            prefab.name,
            item.m_shared.m_toolTier,
            item.GetDamage().m_chop,
            item.m_durability,
            item.m_shared.m_useDurability,
            stockAxe,
            directPrimary,
            item.m_shared.m_questItem);
    }
}
