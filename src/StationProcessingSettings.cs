/*
 * Binds three BepInEx switches in the StationProcessing section, all defaulting to false. Until
 * Initialize runs, each property reads false because its entry is null.
 */
using BepInEx.Configuration;

namespace Altarex.Valheim.LivingCompanion
{
    public static class StationProcessingSettings
    {
        private const string Section = "StationProcessing";
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> supplies;
        private static ConfigEntry<bool> handover;

        /// <summary>
        /// Gates the whole station-processing executor.
        /// </summary>
        public static bool Enabled => enabled?.Value ?? false;
        /// <summary>
        /// Allows fetching inputs and fuel from chests.
        /// </summary>
        public static bool SuppliesFromChests => supplies?.Value ?? false;
        /// <summary>
        /// Allows handing products over to chests.
        /// </summary>
        public static bool HandoverToChests => handover?.Value ?? false;

        public static void Initialize(ConfigFile config)
        {
            enabled = config.Bind(Section, "Enabled", false,
                "Generic stock Smelter jobs, including wind-powered processing; unverified in game, explicit orders only.");
            supplies = config.Bind(Section, "SuppliesFromChests", false,
                "Fetch processing inputs/fuel only through existing explicit Take grants and reserves.");
            handover = config.Bind(Section, "HandoverToChests", false,
                "Allow an explicitly requested product handover through existing Deposit grants.");
        }
    }
}
