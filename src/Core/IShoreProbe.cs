/*
 * Shore checks at x and z: solid shore height, rigid bodies, a hull in line between two points at
 * a surface height, and ground and depth.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IShoreProbe
    {
        bool SolidShoreHeight(float x, float z, out float height);
        bool OnRigidBody(float x, float z, float height);
        bool HullInLine(float fromX, float fromZ, float toX, float toZ, float surface);
        bool DepthAt(float x, float z, out float ground, out float depth);
    }
}
