/*
 * Byte-sized stage of a cooking operation; MachineSent is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingOperationStage : byte
    {
        MachineSent,
        InventorySaved,
        Inventory
    }
}
