/*
 * Binds the map-marker options in a BepInEx config section and turns them into the MapMarkerPolicy
 * read by the pin sync. Initialize must run before the config values count; until then each getter
 * returns a built-in default.
 */
using BepInEx.Configuration;
using System;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion
{
    public static class MapMarkerSettings
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> food;
        private static ConfigEntry<bool> resources;
        private static ConfigEntry<bool> ore;
        private static ConfigEntry<bool> dangers;
        private static ConfigEntry<bool> announce;
        /// <summary>
        /// Backs Enabled before Initialize, and keeps the last value set even if the config is
        /// never bound.
        /// </summary>
        private static bool fallbackEnabled = true;

        public static void Initialize(ConfigFile config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            // Each Bind call registers a key under the "MapMarkers" section with its default value
            // and description text.
            enabled = config.Bind("MapMarkers", "Enabled", true,
                "The companion marks what it actually saw on YOUR map with its own pins whose names start with [LC]: "
                + "food (berries, mushrooms), resources (flint, stone, trees, ores) and dangers (nests/spawners, crypts "
                + "and cave entrances, enemy camps, boss altars, strong creatures). It never reads or changes your own "
                + "pins. Say \"не отмечай на карте\" / \"отмечай на карте\" to switch.");
            food = config.Bind("MapMarkers", "MarkFood", true, "Mark berry bushes and mushrooms.");
            resources = config.Bind("MapMarkers", "MarkResources", false, "Mark flint, stones and tree groves (off by default: it spammed the map).");
            ore = config.Bind("MapMarkers", "MarkOre", true, "Mark ore deposits (copper, tin, iron scrap, silver, other ore), even while MarkResources is off.");
            dangers = config.Bind("MapMarkers", "MarkDangers", true, "Mark spawners, crypts, caves, camps, boss altars and strong creatures.");
            announce = config.Bind("MapMarkers", "AnnounceDangers", true, "Say one short line when a NEW dangerous place was found and marked (still limited by the report rules).");
        }

        public static bool Enabled
        {
            get { return enabled != null ? enabled.Value : fallbackEnabled; }
            // Writes both the fallback and the bound entry, so reads agree whether or not
            // Initialize has run.
            set
            {
                fallbackEnabled = value;
                if (enabled != null)
                {
                    enabled.Value = value;
                }
            }
        }

        public static bool AnnounceDangers
        {
            // True until Initialize has bound the entry.
            get { return announce == null || announce.Value; }
        }

        /// <summary>
        /// Builds a new policy on each read, so callers hold a snapshot; before Initialize every
        /// flag is on and OreOff is false, while afterwards Resources follows its config default of
        /// false.
        /// </summary>
        public static MapMarkerPolicy Policy
        {
            get
            {
                return new MapMarkerPolicy
                {
                    Enabled = Enabled,
                    Food = food == null || food.Value,
                    Resources = resources == null || resources.Value,
                    OreOff = ore != null && !ore.Value,
                    Dangers = dangers == null || dangers.Value,
                };
            }
        }
    }
}
