namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why brewing waits or stops; None when nothing stands in the way.</summary>
public enum BrewingReason
{
    None,
    Approach,
    Busy,
    StationBusy,
    Capacity,
    Fermenting,
    Finished,
    MissingBase,
    MissingRoof,
    Exposed,
    NoPath,
    Ownership,
    PermissionOff,
    ReceiptConflict,
    Retries,
    SpawnPending,
    TimeBudget,
    Unsafe,
    Unverified,
    Invalid,
}
