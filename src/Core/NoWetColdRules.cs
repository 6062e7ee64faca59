namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The wet, cold and freezing states with the no-wet-cold switch applied.</summary>
    public static class NoWetColdRules
    {
        /// <summary>Wet only while actually wet and the switch is off.</summary>
        public static bool Wet(bool enabled, bool actual)
        {
            // With the switch on, wet is never reported, whatever the actual state.
            return actual && !enabled;
        }

        public static bool Cold(bool enabled, bool actual)
        {
            return actual && !enabled;
        }

        /// <summary>Freezing while actually freezing and either the switch is off or the biome is
        /// a frost biome, where the switch does not apply.</summary>
        public static bool Freezing(bool enabled, bool frostBiome, bool actual)
        {
            // With the switch on and actually freezing, a frost biome still gives true, and any
            // other biome gives false.
            return actual && (!enabled || frostBiome);
        }

        /// <summary>The mountains and the Deep North count as frost biomes.</summary>
        public static bool IsFrostBiome(bool mountain, bool deepNorth)
        {
            return mountain || deepNorth;
        }
    }

    /// <summary>The live switch and the states read through it.</summary>
    public static class NoWetColdPolicy
    {
        /// <summary>
        /// Defaults to on. Every call reads the current value, so a change takes effect on the next
        /// check.
        /// </summary>
        public static bool Enabled = true;

        public static bool Wet(bool actual)
        {
            return NoWetColdRules.Wet(Enabled, actual);
        }

        public static bool Cold(bool actual)
        {
            return NoWetColdRules.Cold(Enabled, actual);
        }

        public static bool Freezing(bool frostBiome, bool actual)
        {
            return NoWetColdRules.Freezing(Enabled, frostBiome, actual);
        }
    }
}
