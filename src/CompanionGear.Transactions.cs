/*
 * Derives weapon and ammo combat figures for Collect. It computes total damage minus tool damage
 * and the split by damage type, and judges whether a weapon's primary attack is one the companion
 * can use.
 */
using Altarex.Valheim.LivingCompanion.Core;
namespace Altarex.Valheim.LivingCompanion
{
    // Damage samples and the attack support check: unsupported reloads and special costs
    // (eitr, health, self-kill, eitr bow draw) are refused, then the primary attack's
    // stamina cost must be finite and non-negative.
    internal sealed partial class CompanionGear
    {
        internal static float CombatDamage(HitData.DamageTypes damage)
        {
            // Chop and pickaxe damage are removed, so a tool with a total of 30 made up only of
            // chop damage scores 0. A non-finite or non-positive result also gives 0.
            float raw = damage.GetTotalDamage() - damage.m_chop - damage.m_pickaxe;
            return GearAdvisor.Finite(raw) && raw > 0f ? raw : 0f;
        }
        internal static bool SupportedAttack(ItemDrop.ItemData item)
        {
            var attack = item.m_shared.m_attack;
            if (attack == null || !item.HavePrimaryAttack() || item.m_shared.m_questItem) return false;
            // A weapon that needs reloading passes only if CrossbowRules.Supports accepts its
            // reload drain and time.
            if (attack.m_requiresReload && !CrossbowRules.Supports(attack.m_requiresReload, attack.m_reloadEitrDrain, attack.m_reloadTime))
                return false;
            if (attack.m_attackEitr > 0f || attack.m_attackHealth > 0f || attack.m_attackHealthPercentage > 0f || attack.m_attackKillsSelf)
                return false;
            if (attack.m_bowDraw && attack.m_drawEitrDrain > 0f) return false;
            // A stamina cost that is NaN, infinite or negative makes the attack unsupported.
            return GearAdvisor.Finite(attack.m_attackStamina) && attack.m_attackStamina >= 0f;
        }
        /// <summary>
        /// The first eight entries follow DamageTypeIndex. A ninth holds generic plus non-player
        /// damage, which has no index there.
        /// </summary>
        internal static float[] DamageVector(HitData.DamageTypes damage)
            => new[]
               {
                   damage.m_blunt, damage.m_slash, damage.m_pierce, damage.m_fire,
                   damage.m_frost, damage.m_lightning, damage.m_poison, damage.m_spirit,
                   damage.m_damage + damage.m_nonPlayer
               };
    }
}
