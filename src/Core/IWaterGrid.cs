/*
 * Classifies a water cell from integer cell coordinates.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IWaterGrid
    {
        WaterCell Classify(int cellX, int cellZ);
    }
}
