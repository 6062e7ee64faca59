/*
 * Byte-backed boss chain cancel reasons; None is zero, the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum BossChainCancelWhy : byte
    {
        None,
        Deaths,
        SkipPrep
    }
}
