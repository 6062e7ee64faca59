using BepInEx.Configuration;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The "why" overlay's master switch. It only decides whether the companion's
    /// explanations are computed and shown; it changes nothing in the game.
    /// </summary>
    internal static class WorkAdvisorSettings
    {
        private static ConfigEntry<bool> enabled;
        private static bool tried;

        /// <summary>
        /// When set, replaces the configured value. Null means the configuration decides.
        /// </summary>
        internal static bool? EnabledOverride { get; set; }

        /// <summary>
        /// Binds the setting in the given configuration file.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            enabled = config.Bind("Diagnostics", "WhyAdvisor", true,
                "The companion explains itself: a one-line status under its name (what it does now and, when it stands idle, why with the numbers), a list of base problems with what to do about them in the Notes tab, and the console command lc_why. Every 30 seconds it reads the stock, the smelters, the fires, the garden and the animals near home; it changes nothing in the game.");
        }

        private static void Ensure()
        {
            // Binding is attempted once. If Plugin.Instance is missing or binding throws, the
            // default true stands unless Initialize is called directly.
            if (enabled != null || tried) return;
            tried = true;
            try
            {
                if (Plugin.Instance != null) Initialize(Plugin.Instance.Config);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>Whether the advice is computed and shown; default true.</summary>
        internal static bool Enabled
        {
            get
            {
                // An override answers without binding the setting.
                if (EnabledOverride.HasValue) return EnabledOverride.Value;
                Ensure();
                // An unbound setting counts as enabled.
                return enabled == null || enabled.Value;
            }
        }
    }
}
