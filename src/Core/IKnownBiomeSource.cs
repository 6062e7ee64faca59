/*
 * Returns the biome at an x and z point as an unsigned integer.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IKnownBiomeSource
    {
        uint BiomeAt(float x, float z);
    }
}
