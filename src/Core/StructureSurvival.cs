namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Ignored is value 0, so an unset fate leaves the piece alone.
    /// </summary>
    public enum StructureCareFate : byte
    {
        /// <summary>The piece is fit, refused, or gone: nothing to fix right now.</summary>
        Ignored,
        /// <summary>Worn below the line inside the base: a hammer round may fix it.</summary>
        Workable,
        Resting,
        /// <summary>Workable but the game cannot name a station that reaches it.</summary>
        NoStation,
        /// <summary>Workable but the piece cannot be reached.</summary>
        NoAccess,
    }

    public enum StructureCareSource : byte
    {
        Own,
        Commander,
    }

    /// <summary>Why a repair round ended.</summary>
    public enum StructureCareRoundEnd : byte
    {
        /// <summary>
        /// None is value 0: no end reason has been recorded for the round.
        /// </summary>
        None,
        Running = None,   // the round goes on: no end yet
        Done,
        Lease,
        Time,
        Command,
        /// <summary>Build rights in this base were lost mid-round.</summary>
        Right,
        /// <summary>A finished piece changed hands under the round.</summary>
        Owner,
        Danger,
        Budget,
    }

    /// <summary>
    /// The values are written out, so reordering members keeps each refusal's number. None stays 0.
    /// </summary>
    public enum StructureCareRefusal
    {
        None = 0,
        NoPermission = 1,
        NoHammer = 2,
        Danger = 3,
        NothingToRepair = 4,
        NoStamina = 5,
    }

    /// <summary>What one care tick does, and where its move goes.</summary>
    public enum StructureCareMove : byte
    {
        /// <summary>Strike the held target from where the companion stands.</summary>
        Repair,
        /// <summary>Walk to a target it cannot legally hit.</summary>
        Walk,
        /// <summary>Stand still: a stick to the owner, a route retry, a settle, a stop.</summary>
        Hold,
    }
}
