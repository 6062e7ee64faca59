/*
 * Ground queries at x and z: height, water and blocking, a buildable check with a reason for
 * camps, and a tree test within a radius.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IFieldShelterGround
    {
        bool TryHeight(float x, float z, out float height);
        bool IsWater(float x, float z);
        bool IsBlocked(float x, float z);
    }

    public interface ICampGround : IFieldShelterGround
    {
        bool Buildable(float x, float z, out string reason);
    }

    public interface ICampTreeGround
    {
        bool TreeNear(float x, float z, float radius);
    }
}
