/*
 * Int-backed choice of how to handle a cliff; Walk is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CliffMove
    {
        Walk,
        JumpLink,
        Drop,
        Detour,
        Refuse,
        Route
    }
}
