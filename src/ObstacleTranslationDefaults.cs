namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Words the obstacle ladder speaks [1.6s61]. They are registered once, as
    /// Russian and English defaults.
    /// </summary>
    internal static class ObstacleTranslationDefaults
    {
        private static bool registered;

        internal static void Register()
        {
            if (registered)
            {
                return;
            }

            // Set before the loop, so a second call never registers again, even if a registration
            // throws partway.
            registered = true;
            foreach (var row in global::Altarex.Valheim.LivingCompanion.Core.ObstacleText.Entries())
            {
                CompanionLocalization.RegisterDefaults(row.Key, row.Ru, row.En);
            }
        }

        /// <summary>Registers the words unless they are registered already.</summary>
        internal static void EnsureRegistered()
        {
            // This is the same call as `Register`, whose flag makes repeat calls do nothing.
            Register();
        }
    }
}
