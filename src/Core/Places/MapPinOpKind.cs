/*
 * Enumerates map pin operations: Add, Recreate, Move and Remove; Add is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum MapPinOpKind
    {
        Add,
        Recreate,
        Move,
        Remove
    }
}
