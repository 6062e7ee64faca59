/*
 * Byte-sized answer on whether something can be crafted now; Ready is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CraftableNowStatus : byte
    {
        Ready,
        AfterSmallGather,
        MissingMaterials,
        MissingStation,
        StationLevel,
        StationUnavailable
    }
}
