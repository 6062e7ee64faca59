/*
 * Byte-sized target of a chest right: none, or viewed or nearest.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestRightTarget : byte
    {
        None,
        ViewedOrNearest
    }
}
