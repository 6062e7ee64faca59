/*
 * Extends IArchTerrain with an int water surface lookup that can fail through its bool result.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IArchWaterTerrain : IArchTerrain
    {
        bool TryWaterSurfaceQ(int xq, int zq, out int levelQ);
    }
}
