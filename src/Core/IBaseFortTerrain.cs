/*
 * Ground, water, buildable and blocked queries by float x and z, with ground in the same Try form
 * as IArchSiteWorld.TryGround.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IBaseFortTerrain
    {
        bool TryGround(float x, float z, out float y);
        bool IsWater(float x, float z);
        bool CanBuild(float x, float z);
        bool IsBlocked(float x, float z);
    }
}
