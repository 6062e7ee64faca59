/*
 * Enumerations for fuel planning: why a whole plan was evaluated or stopped, why a single station
 * entry is blocked or short, and which step each station entry calls for next.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Homestead
{
    public enum HomesteadFuelPlanReason
    {
        Evaluated,
        Disabled,
        UnknownBase,
        UnknownInventory,
        Danger,
        PendingRecovery,
        Limit,
        Invalid,
        DuplicateStation,
        DuplicateSource,
        ConflictingInventory
    }

    public enum HomesteadFuelEntryReason
    {
        None,
        Invalid,
        Unloaded,
        OutsideBase,
        IdentityMismatch,
        NativeGate,
        FetchBudget,
        StockShortage,
        UnknownStock
    }

    public enum HomesteadFuelStepKind { RefuelNow, FetchThenRecheck, ApproachThenRecheck, WaitDue, Satisfied, Blocked }
}
