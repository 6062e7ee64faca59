namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The state an orz_* boundary is in before anything is carried out.
    /// </summary>
    public enum OreAreaState
    {
        /// <summary>
        /// Healthy is 0, so a zeroed state reads as healthy.
        /// </summary>
        Healthy = 0,
        Depleted = 1,
        NotAnArea = 2,
        Uninitialized = 3,
    }

    /// <summary>
    /// Whether the pack can take everything the deposit would leave in it.
    /// </summary>
    public enum OreCarryFit
    {
        /// <summary>
        /// Unknown is kept apart from Nothing, so an unread pack is not reported as full.
        /// </summary>
        Whole = 0,
        Partial = 1,
        Nothing = 2,
        Unknown = 3,
    }

    public enum OreInitDecision
    {
        /// <summary>
        /// Ready is 0, so a zeroed decision reads as ready.
        /// </summary>
        Ready = 0,
        /// <summary>Not enough time has passed for this probe; ask again next cycle.</summary>
        RetryNextCycle = 1,
        Expired = 2,
    }

    /// <summary>
    /// Why an orz_* source cannot be read, when it cannot be.
    /// </summary>
    public enum OreReadDenial
    {
        /// <summary>
        /// None is 0, so a zeroed denial means the source can be read.
        /// </summary>
        None = 0,
        NotNativeSource,
        Inactive,
        WorldNotReady,
        NoNetworkView,
        NotRegisteredInstance,
        UnregisteredPrefab,
        NameMismatch,
        ZoneNotLoaded,
        UnsupportedKind,
        NotThisOutput,
        InvalidTier,
        PlayerBuilt,
        ProtectedLocation,
        NotOrdinaryGround,
        NoOwnerPermission,
        /// <summary>The source no longer exists at all.</summary>
        SourceDestroyed,
    }
}
