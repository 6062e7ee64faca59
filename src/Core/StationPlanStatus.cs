namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>How an existing station was classified before adopting or building it.</summary>
    public enum StationPlanStatus : byte
    {
        /// <summary>Compatible known definition; not currently built by us.</summary>
        Ready,
        /// <summary>Already standing; adoption or upgrade may still be possible.</summary>
        AlreadyStanding,
        /// <summary>
        /// Values are implicit from declaration order, so inserting a member here shifts the stored
        /// number of every later status.
        /// </summary>
        UnknownStation,
        NotAStation,
        /// <summary>Prerequisite station or materials unavailable right now.</summary>
        Unavailable,
        /// <summary>More levels of the prefab than the enforced ceiling.</summary>
        LevelUnreachable,
        /// <summary>The source definition used for level-up work is unknown.</summary>
        PrerequisiteUnknown,
        /// <summary>A static cyclic prerequisite chain was discovered.</summary>
        PrerequisiteCycle,
        /// <summary>
        /// Unlike Unavailable, these outcomes carry no note that the condition is temporary.
        /// </summary>
        TooManyParts,
        InvalidLevel,
        PieceNotKnown,
        /// <summary>The remembered tile piece and its source piece/level disagree.</summary>
        ExtensionMismatch,
        /// <summary>An extension of a station that does not exist (and cannot be anchored).</summary>
        ExtensionNeedsStation,
    }
}
