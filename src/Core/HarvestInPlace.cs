/*
 * Declares the harvest-in-place vocabulary: block reasons, a prediction, the next step, why a
 * swing was chosen, and what triggered the mode. HarvestBlockReason is int-backed; the other four
 * enums are byte-backed.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HarvestBlockReason
    {
        None = 0,
        ApproachStalled = 1,
        SwingDenied = 2,
        NoPath = 3,
        Unusable = 4,
        Futile = 5,
    }

    public enum HarvestInPlacePrediction : byte
    {
        Clear = 0,
        Unknown = 1,
        Blocked = 2,
    }

    public enum HarvestInPlaceStep : byte
    {
        Strike = 0,
        WalkAgain = 1,
        Futile = 2,
        LimitReached = 3,
    }

    /// <summary>
    /// Shares names with HarvestSwingWhy at other values: PrimaryCannotReach is 2 here and 1 there,
    /// and SecondaryUnavailable is 1 here and 4 there.
    /// </summary>
    public enum HarvestInPlaceSwingWhy : byte
    {
        Default = 0,
        SecondaryUnavailable = 1,
        PrimaryCannotReach = 2,
        BelowChest = 3,
    }

    public enum HarvestInPlaceTrigger : byte
    {
        None = 0,
        StandSearchExhausted = 1,
        BlockedByLogs = 2,
        PathFailed = 3,
        ApproachStalled = 4,
        SwingRefused = 5,
    }
}
