/*
 * Cooking ports: a homestead executor that observes a request and tries to begin a plan, and
 * bool-returning load, refuel, release and pickup operations.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ICookingHomesteadExecutor
    {
        CookingHomesteadFacts ObserveExisting(CookingHomesteadRequest request);
        bool TryBegin(CookingHomesteadPlan plan, out string refusal);
    }

    public interface ICookingOperationPort
    {
        bool Load(int slot);
        bool Refuel();
        bool Release(int slot);
        bool Pickup();
    }
}
