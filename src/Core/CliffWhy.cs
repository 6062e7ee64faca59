/*
 * Int-backed cliff reason; None is zero and Unknown is a separate value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CliffWhy
    {
        None,
        Unknown,
        TooHigh,
        TooDeep
    }
}
