/*
 * Queues one storage move, or gives a reason when it cannot.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IStorageTransferAdapter
    {
        bool TryQueue(StorageMove move, out string reason);
    }
}
