using System;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // The standing-point approach: the NPC walks to a checked point next to the chest/fireplace/smelter
    // (free ground, in reach, in sight) instead of walking to its middle, and a target it
    // cannot get next to goes into a growing pause so the next free target is called instead. Read at the
    // moment of use; a null config (read before the config exists) reads as defaults.
    internal static class WorkApproachSettings
    {
        private static ConfigEntry<bool> standPoints;
        private static ConfigEntry<float> stallSeconds;
        /// <summary>
        /// Set only once a config file exists. Before that every read retries binding and falls
        /// back to defaults.
        /// </summary>
        private static bool bound;

        private static void EnsureBound()
        {
            if (bound) return;
            ConfigFile config = Plugin.Instance != null ? Plugin.Instance.Config : null;
            if (config == null) return;
            // Set before binding, so a Bind that throws is not retried; the null entries then read
            // as defaults.
            bound = true;
            try
            {
                standPoints = config.Bind("Movement", "WorkStandPoints", true,
                    "When the NPC walks to a chest (sorting), a fireplace (refuel) or a smelter, walk to a checked standing point next to it (free ground, in reach and in sight, with a navmesh route, outside the flames) instead of the middle of the target, and skip a target it cannot get next to for a growing pause (1, 2, 4, 8, then 10 minutes; a success resets it). false = the old walk to the middle of the target with no pause.");
                stallSeconds = config.Bind("Movement", "WorkStallSeconds", 7f,
                    new ConfigDescription("Seconds without getting half a metre closer to the standing point after which the NPC steps to the side once, and after the same time again gives the chest, fire or smelter up for a while.",
                        new AcceptableValueRange<float>(3f, 30f)));
            }
            catch (Exception)
            {
                standPoints = null;
                stallSeconds = null;
            }
        }

        /// <summary>
        /// A missing entry reads as on.
        /// </summary>
        internal static bool StandPoints { get { EnsureBound(); return standPoints == null || standPoints.Value; } }
        /// <summary>
        /// The value is clamped even when it comes from the default.
        /// </summary>
        internal static double StallSeconds { get { EnsureBound(); return WorkApproachBudget.ClampStall(stallSeconds != null ? stallSeconds.Value : 7f); } }
    }
}
