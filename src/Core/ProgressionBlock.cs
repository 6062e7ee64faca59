/*
 * Codes for what blocks a progression goal; None comes first, so it is the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ProgressionBlock
    {
        None,
        InvalidGoal,
        Unsupported,
        UnknownItem,
        BudgetExceeded,
        MissingStation,
        DependencyCycle,
        NoAcquisitionPath,
        NoToolCandidate,
        SourceNotAutomatable,
        SourceExhausted
    }
}
