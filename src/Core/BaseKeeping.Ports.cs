/*
 * Gives base keeping two game-facing ports. The first observes an operation scope and checks that
 * it still holds, keeps a byte-array record through ReadWal and WriteWal, captures, debits and
 * saves inventory, and handles fuel. The second observes, starts and reads back production jobs
 * named by a string.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IBaseKeepingOperationPort
    {
        BaseKeepingOperationSnapshot Observe();
        bool StillCurrent(BaseKeepingOperationSnapshot scope);
        byte[] ReadWal();
        void WriteWal(byte[] bytes);
        byte[] CaptureInventory();
        bool DebitOne(string prefab);
        void SaveInventory();
        byte[] ReadSavedInventory();
        int Held(string prefab);
        float Fuel();
        void InvokeAddFuel();
    }

    public interface IBaseKeepingProductionPort
    {
        BaseKeepingProductionObservation Observe(BaseKeepingProductionOrder order);
        bool TryBegin(CookingHomesteadKind kind, string output, int units, out string job, out string refusal);
        BaseKeepingProductionResult ReadOwnResult(string job);
    }
}
