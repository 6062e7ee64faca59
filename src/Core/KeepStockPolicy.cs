namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// How the target is restored.
    /// </summary>
    public enum KeepStockMethod : byte
    {
        /// <summary>
        /// None is 0, so a zeroed method restores nothing.
        /// </summary>
        None = 0,
        Craft,
        Cook,
    }

    /// <summary>Why a shortfall cannot be covered, so the report says what is missing.</summary>
    public enum KeepStockNeed : byte
    {
        /// <summary>
        /// None is 0; the rest name what the report says is missing.
        /// </summary>
        None = 0,
        Full,
        Unknown,
        NoRecipe,
        NoStation,
        NoInput,
        NoChest,
        NoCookRight,
    }

    /// <summary>
    /// What saving one entry did. Invalid is its own case so a typo never reaches
    /// a command that requires confirmation.
    /// </summary>
    public enum KeepStockSetResult : byte
    {
        /// <summary>
        /// Because Invalid is 0, a result that was never set also reads as Invalid rather than as a
        /// success.
        /// </summary>
        Invalid = 0,
        Added,
        Updated,
        Unchanged,
        Full,
        NotFound,
    }
}
