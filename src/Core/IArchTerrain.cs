/*
 * Terrain contract keyed by int coordinates: an int ground lookup that can fail through its bool
 * result, plus a water test and a blocked test for each position.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IArchTerrain
    {
        bool TryGroundQ(int xq, int zq, out int groundQ);
        bool IsWater(int xq, int zq);
        bool IsBlocked(int xq, int zq);
    }
}
