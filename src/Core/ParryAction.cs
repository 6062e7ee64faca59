/*
 * Byte-backed parry decision: None, Wait or RaiseNow; None is the zero default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ParryAction : byte
    {
        None,
        Wait,
        RaiseNow
    }
}
