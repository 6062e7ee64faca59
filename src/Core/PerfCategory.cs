/*
 * Byte-backed performance categories, from Executor at zero through Persistence at eight.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PerfCategory : byte
    {
        Executor,
        Combat,
        Navigation,
        Perception,
        ForageScan,
        PlaceObserver,
        Status,
        Ui,
        Persistence
    }
}
