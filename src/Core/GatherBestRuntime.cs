/*
 * Holds a carry-weight ceiling of 300, typed as a double, and a one-byte chest confidence scale
 * whose zero value is Unknown.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class GatherBestRuntimeConstants
    {
        public const double MaximumCarryWeight = 300d;
    }

    public enum GatherChestConfidence : byte
    {
        Unknown = 0,
        Stale = 1,
        Fresh = 2,
    }
}
