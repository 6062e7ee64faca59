/*
 * Binds six Terraform settings from the config file and exposes them as static properties. Until
 * Initialize runs, each property gives the same default that Initialize binds. The area, step and
 * slope values also pass through TerraformRules clamps on every read.
 */
using BepInEx.Configuration;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class TerraformSettings
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> daylight;
        private static ConfigEntry<bool> farmAuto;
        private static ConfigEntry<float> maxArea;
        private static ConfigEntry<float> slope;
        private static ConfigEntry<int> maxSteps;

        /// <summary>
        /// Must run before the properties reflect the user's config.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            enabled = config.Bind("Terraform", "Enabled", true,
                "Allow the companion to level ground with the real Hoe and till it with the real Cultivator "
                + "on a spoken order (and for the garden when its plot is raw ground). Off: every terraform "
                + "order and the garden's soil preparation are refused.");
            // The range 16 to 400 square metres is declared on the entry; MaxArea clamps the value
            // again when it is read.
            maxArea = config.Bind("Terraform", "MaxArea", 144f, new ConfigDescription(
                "Largest ground area (square metres) one terraform order may work; 144 is a 12 x 12 m square. "
                + "A larger spoken or garden area is cut down around its centre and the companion says so.",
                new AcceptableValueRange<float>(16f, 400f)));
            // Stroke count per order, with a declared range of 8 to 400.
            maxSteps = config.Bind("Terraform", "MaxStepsPerOrder", 160, new ConfigDescription(
                "Most tool strokes (one stock terrain operation each, each costs the stock stamina and tool "
                + "durability) one terraform order may use before it stops with what is done so far.",
                new AcceptableValueRange<int>(8, 400)));
            // Rise per metre, with a declared range of 0.05 to 0.7.
            slope = config.Bind("Terraform", "SlopeLimit", 0.3f, new ConfigDescription(
                "Steepest gradient (rise per metre, 0.3 is about 17 degrees) of a garden plot that is still "
                + "tilled as it is; steeper ground is levelled with the Hoe first when the companion holds one.",
                new AcceptableValueRange<float>(0.05f, 0.7f)));
            daylight = config.Bind("Terraform", "DaylightOnly", true,
                "The companion refuses a new terraform order at night and stops one that is under way at "
                + "dusk (night work keeps its usual survival priority). Off: it may work through the night.");
            farmAuto = config.Bind("Terraform", "PrepareGardenSoil", true,
                "When a planting order finds the garden plot mostly raw ground, the companion prepares the "
                + "soil itself (levels it if steep, then tills it with the Cultivator) before it plants. "
                + "Off: the garden refuses uncultivated soil as before.");
        }

        /// <summary>
        /// Unbound switches read as on, matching their bound defaults.
        /// </summary>
        internal static bool Enabled { get { return enabled == null || enabled.Value; } }
        /// <summary>
        /// Each numeric read falls back to the default (144, 160 or 0.3) when unbound, then clamps,
        /// so an edited value outside the range is still limited.
        /// </summary>
        internal static float MaxArea { get { return TerraformRules.ClampMaxArea(maxArea == null ? 144f : maxArea.Value); } }
        internal static int MaxSteps { get { return TerraformRules.ClampMaxSteps(maxSteps == null ? 160 : maxSteps.Value); } }
        internal static float SlopeLimit { get { return TerraformRules.ClampSlope(slope == null ? 0.3f : slope.Value); } }
        internal static bool DaylightOnly { get { return daylight == null || daylight.Value; } }
        internal static bool PrepareGardenSoil { get { return farmAuto == null || farmAuto.Value; } }
    }
}
