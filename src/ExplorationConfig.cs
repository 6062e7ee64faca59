/*
 * Reads and holds the two scouting settings, the on/off switch and the farthest radius, from the
 * BepInEx config file. Initialize binds both entries and must run before the values reflect the
 * file. Until then, the two properties return the built-in defaults.
 */
using BepInEx.Configuration;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Permission and radius for the architect scouting order ("look around the island / biome"). Even when
    /// turned on, the companion walks only loaded, dry, safe cells under [ActiveWorld]. On by default.
    /// </summary>
    internal static class ExplorationConfig
    {
        internal const string Section = "Exploration";
        internal const bool DefaultEnabled = true;
        internal const float DefaultMaxRadius = 300f;
        /// <summary>
        /// The radius is accepted only within MinRadius to MaxRadiusLimit, so 32 to 300 metres. The
        /// upper limit equals the default, so a fresh config already allows the farthest scouting.
        /// </summary>
        internal const float MinRadius = 32f;
        internal const float MaxRadiusLimit = 300f;
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> maxRadius;

        internal static void Initialize(ConfigFile config)
        {
            // A null file is rejected outright, so both entries are left unbound rather than
            // half-initialized.
            if (config == null) throw new System.ArgumentNullException(nameof(config));
            enabled = config.Bind(Section, "Enabled", DefaultEnabled,
                "Allow the order 'scout the island / biome': the companion walks a bounded ring of loaded, dry, "
                + "safe cells far from you, marks resources and dangers on your map and comes back with a report. "
                + "It still needs [ActiveWorld] Enabled and the per-companion right to go far. ON by default.");
            maxRadius = config.Bind(Section, "MaxRadius", DefaultMaxRadius,
                new ConfigDescription(
                    "Farthest the scouting may go from where it began (metres). Also limited by "
                    + "[ActiveWorld] MaxDistanceMeters.",
                    new AcceptableValueRange<float>(MinRadius, MaxRadiusLimit)));
        }

        /// <summary>
        /// Before Initialize has bound the entry, the field is null and the property falls back to
        /// DefaultEnabled, which is true.
        /// </summary>
        internal static bool Enabled => enabled?.Value ?? DefaultEnabled;
        internal static float MaxRadius => maxRadius?.Value ?? DefaultMaxRadius;
    }
}
