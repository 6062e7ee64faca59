/*
 * Byte-backed ownership transfer stages; Absent is zero, so a default value reads as Absent.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum OwnershipTransferStage : byte
    {
        Absent,
        Proposed,
        OwnerConfirmed,
        Expired,
        Cancelled,
        Completed
    }
}
