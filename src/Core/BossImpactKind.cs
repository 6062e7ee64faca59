/*
 * Byte-backed boss impact kinds; Melee is zero, the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum BossImpactKind : byte
    {
        Melee,
        Area,
        Summon,
        Projectile
    }
}
