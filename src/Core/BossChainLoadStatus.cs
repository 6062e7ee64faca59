/*
 * Byte-backed boss chain load outcomes; Ok is zero, the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum BossChainLoadStatus : byte
    {
        Ok,
        Missing,
        Corrupt,
        Unsupported,
        Foreign
    }
}
