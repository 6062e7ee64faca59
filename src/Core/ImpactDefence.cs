/*
 * Ranks four defence levels, None through Boss, as byte values 0 to 3.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ImpactDefence : byte
    {
        None = 0,
        StepOnly = 1,
        Full = 2,
        Boss = 3,
    }
}
