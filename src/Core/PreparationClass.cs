/*
 * Enumerates preparation classes; Executable is zero and therefore the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PreparationClass
    {
        Executable,
        OverBudget,
        Blocked,
        NeedsHunt,
        NeedsStation,
        NeedsScout
    }
}
