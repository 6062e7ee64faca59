/*
 * Samples terrain for far routes at an x and z point.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IFarRouteTerrain
    {
        FarRouteSample Sample(float x, float z);
    }
}
