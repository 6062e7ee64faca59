using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Crafting stations a camp can hold next to its fire.
    public static class CampStations
    {
        // How near a station must be to count as part of the camp.
        public const float Radius = 14f;

        // The forge's distance off the fire, near and far.
        public const float ForgeOffsetNear = 7f;
        /// <summary>
        /// The far offset is 1 m beyond the near one.
        /// </summary>
        public const float ForgeOffsetFar = 8f;
        // The size of the square the forge needs.
        public const float ForgeFootprint = 9f;

        /// <summary>
        /// Prefab names are compared exactly, including case.
        /// </summary>
        public const string Forge = "forge";
        public const string Smelter = "smelter";
        public const string BlastFurnace = "blastfurnace";

        /// <summary>
        /// A blast furnace counts as a smelter.
        /// </summary>
        public static bool IsSmelter(string prefab) => prefab == Smelter || prefab == BlastFurnace;

        /// <summary>
        /// Only an exact "forge" entry counts.
        /// </summary>
        public static bool HasForge(IEnumerable<string> stations) => stations.Any(s => s == Forge);
        public static bool HasSmelter(IEnumerable<string> stations) => stations.Any(IsSmelter);
    }
}
