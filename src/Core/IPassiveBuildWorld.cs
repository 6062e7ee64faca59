/*
 * Checks an inventory hash and, per index, observability, marked-piece counts with an object id,
 * and piece verification.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IPassiveBuildWorld
    {
        string InventoryHash();
        bool Observable(int index);
        int CountMarkedPieces(int index, out string objectId);
        bool VerifyPiece(int index, string objectId);
    }
}
