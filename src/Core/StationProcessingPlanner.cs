namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What one cooking station needs from us right now.</summary>
    public enum StationProcessingAction : byte
    {
        /// <summary>
        /// None is value 0, the value of any unset action field.
        /// </summary>
        None,
        WalkStation,
        /// <summary>Walk to the container the station's output goes to.</summary>
        WalkDrop,
        /// <summary>Carry the recorded batch across; the action moves it once there.</summary>
        Transfer,
        /// <summary>
        /// Wait and Finished are kept apart from Blocked, which is the only member here that names
        /// a stop for a reason.
        /// </summary>
        Wait,
        Finished,
        Blocked,
    }

    /// <summary>What the drop container holds, observed instead of assumed.</summary>
    public enum StationProcessingDropState : byte
    {
        /// <summary>No usable target (none recorded, or it is gone).</summary>
        Missing,
        /// <summary>Outside the inspector's loaded area.</summary>
        Unloaded,
        /// <summary>
        /// Missing and Unloaded are separate so that a target that is gone is not confused with one
        /// that is merely outside the loaded area.
        /// </summary>
        Present,
    }

    /// <summary>Where in one cooking round the pass is.</summary>
    public enum StationProcessingPhase : byte
    {
        /// <summary>Moving raw food from storage into a non-fuel input slot.</summary>
        Supply,
        /// <summary>Walking to a station with both fire and raw food ready.</summary>
        Approach,
        /// <summary>
        /// Phases up to Done are declared in round order. The three after it are the paused and
        /// stopped exits.
        /// </summary>
        Load,
        /// <summary>Fire lit, fuel paid for, cooking running.</summary>
        Wait,
        /// <summary>A dropped stack to unload into storage.</summary>
        Collect,
        /// <summary>A carried batch taken out of storage waiting to be put into the station.</summary>
        Handover,
        /// <summary>
        /// Done is the normal end. Suspended, Failed and Cancelled all come after it, so an ordered
        /// comparison against Done treats every exit as past the round.
        /// </summary>
        Done,
        /// <summary>Paused by the owner, another pass, or an unverified state we did not author.</summary>
        Suspended,
        /// <summary>Stopped because storage is short, full, or the drop refused.</summary>
        Failed,
        /// <summary>Cancelled with the day's plan.</summary>
        Cancelled,
    }

    /// <summary>
    /// Each receipt kind fixes what a later disappearance of the item means, so a stack that is no
    /// longer there is accounted for rather than counted as lost.
    /// </summary>
    public enum StationProcessingReceiptKind : byte
    {
        /// <summary>Taken from storage, not yet seen near the station.</summary>
        Take,
        /// <summary>Seen cooking; missing now means it became the recorded cooked item.</summary>
        InputSpent,
        /// <summary>Seen burning; missing now means it was spent as the declared fuel.</summary>
        FuelSpent,
        /// <summary>Seen as a dropped stack; no longer there means a person took it.</summary>
        Pickup,
        /// <summary>Put into the station; missing now means it was cooked.</summary>
        Deposit,
    }
}
