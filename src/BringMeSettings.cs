/*
 * Binds the two "bring me" configuration entries and exposes whether the errand is enabled and how
 * far the commander may be. Both values have fallbacks that hold before Initialize has run.
 */
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class BringMeSettings
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> range;

        // A non-null override wins over the configuration entry.
        internal static bool? EnabledOverride { get; set; }

        internal static void Initialize(ConfigFile config)
        {
            enabled = config.Bind(
                section: "BringMe",
                key: "Enabled",
                defaultValue: true,
                description: "The \"bring me\" errand by voice: \"bring me 20 wood from the chest\", \"bring me 5 coal\" (Russian: \"принеси мне 20 дерева из сундука\"). The companion walks to the chests near home that you opened for TAKING (Rules tab or \"take from this chest\"; the right may name items or be \"any item\"), takes exactly that amount from them (never below a chest's reserve), or what is there and says how much is missing, walks back to you and hands it over like \"give me\". It takes nothing from a chest without that saved right, refuses when no such chest holds the item, when its pack cannot carry it, when you are in danger or farther away than CommanderRange, and any new order cancels it. It never starts by itself and never works from remote talk. false = the phrases are still understood and answered with a refusal.");
            // The 10 to 200 range limits values accepted through the configuration. CommanderRange
            // still passes the value through BringMeLimits.ClampRange.
            range = config.Bind(
                section: "BringMe",
                key: "CommanderRange",
                defaultValue: 60f,
                new ConfigDescription(
                    "Metres. The \"bring me\" errand ends if you walk farther than this from the companion while it is on the way (what it already took out of the chests stays in its pack and it says so).",
                    new AcceptableValueRange<float>(10f, 200f)));
        }

        /// <summary>
        /// Precedence is the override first, then the bound entry, then true when Initialize has
        /// not been called.
        /// </summary>
        internal static bool Enabled => EnabledOverride ?? enabled?.Value ?? true;

        /// <summary>
        /// Falls back to 60 metres, the same as the bound default, when the entry is not bound yet.
        /// </summary>
        internal static float CommanderRange => BringMeLimits.ClampRange(range?.Value ?? 60f);
    }
}
