namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One step of the leading.
    /// </summary>
    public enum LureActionKind : byte
    {
        /// <summary>
        /// None is 0, so a zeroed action does nothing.
        /// </summary>
        None = 0,
        Walk,
        Face,
        UseGate,
        Hold,
        End,
    }

    public enum LureEnd : byte
    {
        /// <summary>
        /// None is 0 while a lure is still running.
        /// </summary>
        None = 0,
        /// <summary>Aggravated, back on the side it came from, gate shut.</summary>
        Penned,
        Timeout,
        NoAggro,
        OtherHostile,
        LowHealth,
        LostAnimal,
        GateFailed,
        Escaped,
        /// <summary>The gate would not shut.</summary>
        NotClosed,
        Unsafe,
        Cancelled,
        /// <summary>The player walked out of range while a leg was mid-walk.</summary>
        TooFar,
    }
}
