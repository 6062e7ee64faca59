namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Global holder for the active timing book.
    ///
    /// InstallShipped() installs the baseline built by AttackTimingData.Build() once.
    /// Install() swaps the source and bumps Version so per-prefab caches downstream
    /// know to re-resolve.
    /// </summary>
    public static class AttackTimings
    {
        /// <summary>
        /// Lookups miss until Install or InstallShipped runs.
        /// </summary>
        private static IAttackTimingSource source = AttackTimingBook.Empty;
        private static bool shippedInstalled;

        public static IAttackTimingSource Source { get { return source; } }
        public static int Version { get; private set; }

        /// <summary>Replace the active source; bump the revision so downstream caches invalidate.</summary>
        public static void Install(IAttackTimingSource book)
        {
            source = book ?? AttackTimingBook.Empty;
            // Any explicit install clears the shipped flag, so a later InstallShipped puts the
            // baseline back.
            shippedInstalled = false;
            Version++;
        }

        public static void Reset()
        {
            source = AttackTimingBook.Empty;
            shippedInstalled = false;
            Version++;
        }

        public static bool ShippedInstalled { get { return shippedInstalled; } }

        /// <summary>Install the reviewed shipped baseline exactly once, bumping Version so per-prefab
        /// plan caches notice. Returns true on the install call; false when it was already present.</summary>
        public static bool InstallShipped()
        {
            if (shippedInstalled) return false;
            Install(AttackTimingData.Build());
            // Must come after Install, because Install resets the flag to false.
            shippedInstalled = true;
            return true;
        }
    }
}
