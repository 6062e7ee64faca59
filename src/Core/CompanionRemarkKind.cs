/*
 * Byte-sized kind of companion remark; None is zero and the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CompanionRemarkKind : byte
    {
        None,
        LowHealth,
        AmmoLow,
        AmmoOut,
        NightFalling,
        BossDefeated,
        DungeonFound
    }
}
