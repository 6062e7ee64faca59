/*
 * Binds the four "Charcoal" config entries that switch voice-driven kiln feeding on or off, choose
 * which wood may be fed, set the default batch size and allow coal to be taken from chests.
 * Initialize must run once with the mod's ConfigFile. Before that, the static properties return
 * fixed fallbacks instead of failing.
 */
using System.Linq;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Charcoal logistics settings: "сделай уголь 50" / "нажги угля" / "make coal 50"
    // walks wood into the charcoal kiln and collects the coal later.
    internal static class CharcoalSettings
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> refined;
        private static ConfigEntry<bool> fromChests;
        private static ConfigEntry<int> batch;

        /// <summary>
        /// The descriptions here are what users see in the config file, so they spell out what
        /// false means for each switch.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            enabled = config.Bind("Charcoal", "Enabled", true,
                "Charcoal logistics by voice: 'сделай уголь 50' / 'нажги угля' / 'make coal' (" +
                "wood into the charcoal kiln, collect the coal later, put it into a chest it may put " +
                "things into). false = the coal orders are refused; the kiln can still be used " +
                "through a smelting order.");
            refined = config.Bind("Charcoal", "AllowRefinedWood", false,
                "The stock kiln also burns refined wood and round logs. false = the NPC feeds plain " +
                "wood only (refined wood and logs build things); true = it may feed them when it " +
                "holds no plain wood.");
            // AcceptableValueRange keeps the stored batch within 1 to 200. The default of 24 is
            // one kiln feed, since a feed holds at most 24 pieces.
            batch = config.Bind("Charcoal", "DefaultBatch", 24,
                new ConfigDescription("Coal units made when the order names no number ('сделай уголь'); " +
                    "24 = one full batch (the kiln has 25 slots, one feed holds at most 24 pieces).",
                    new AcceptableValueRange<int>(1, 200)));
            fromChests = config.Bind("Charcoal", "FuelFromChests", true,
                "When a smelting order or a smelting chain finds no coal in the pack, the NPC " +
                "takes coal (in portions, never below a chest's reserve) from chests it has the " +
                "Take right for and then starts the smelting. false = it uses the pack only.");
        }

        /// <summary>
        /// The null-conditional reads return the same values as the Bind defaults while the entries
        /// are still unbound. For example, Enabled is true and DefaultBatch is 24 before
        /// Initialize.
        /// </summary>
        internal static bool Enabled { get { return enabled?.Value ?? true; } }
        internal static bool AllowRefinedWood { get { return refined?.Value ?? false; } }
        internal static int DefaultBatch { get { return batch?.Value ?? 24; } }
        internal static bool FuelFromChests { get { return fromChests?.Value ?? true; } }
    }
}
