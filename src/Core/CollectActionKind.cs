/*
 * Byte-sized next collect action, from Walk at zero through End.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CollectActionKind : byte
    {
        Walk,
        Face,
        Extract,
        PickUp,
        Deposit,
        Hold,
        End
    }
}
