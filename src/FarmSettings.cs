/*
 * Binds the Farm section of the config and exposes each entry as a static read-only property.
 * Until Initialize runs, every property returns its default, which is 4 for the group size and
 * false for every switch. The six management features report true only when ManagementEnabled and
 * their own entry are both true, so their individual switches do nothing while the master gate is
 * off. Initialize also registers the lc_farm_manage console command.
 */
using BepInEx.Configuration;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Companion farm settings. ManagementEnabled is the master gate for rotation, seed supply,
    /// prepared soil, plot markers/fences and the work window; each also has its own switch.
    /// </summary>
    internal static class FarmSettings
    {
        /// <summary>
        /// Null until Initialize binds them; each property falls back through a null check.
        /// </summary>
        private static ConfigEntry<int> groupSize;
        private static ConfigEntry<bool> replant;
        private static ConfigEntry<bool> aisles;
        private static ConfigEntry<bool> daylight;
        private static ConfigEntry<bool> management;
        private static ConfigEntry<bool> rotation;
        private static ConfigEntry<bool> supply;
        private static ConfigEntry<bool> soil;
        private static ConfigEntry<bool> markers;
        private static ConfigEntry<bool> fence;
        private static ConfigEntry<bool> window;

        internal static void Initialize(ConfigFile config)
        {
            // BepInEx's acceptable value range keeps the value within 1 to 12.
            groupSize = config.Bind("Farm", "PlantGroupSize", 4, new ConfigDescription(
                "Seeds of ONE crop the companion plants in a row before an open order (no crop named, " +
                "several crops in the pack) switches to the next crop, so a mixed garden ends in tidy " +
                "blocks. Rows themselves are always planted one after another with even spacing.",
                new AcceptableValueRange<int>(1, 12)));
            replant = config.Bind("Farm", "ReplantAtOnce", false,
                "Opt-in: after picking a crop it planted, the companion puts the same crop back into " +
                "the same slot at once while it holds the seed and the cultivator. Off by default: a " +
                "harvest then leaves the slot empty, as before.");
            aisles = config.Bind("Farm", "KeepToAisles", false,
                "Opt-in: while planting, the companion stands on the unplanted side of the row it works " +
                "on instead of walking over the rows already planted. If that spot cannot be reached it " +
                "plants from the plain approach.");
            daylight = config.Bind("Farm", "DaylightOnly", false,
                "Opt-in: the companion refuses a new planting or harvest order at night (it works the " +
                "garden by day and says so). Off by default; an order already under way is not " +
                "interrupted by dusk.");
            // The gate is applied when the properties are read; it never changes the other
            // entries' stored values.
            management = config.Bind("Farm", "ManagementEnabled", false,
                "Opt-in master gate for farm rotation, seed errands, prepared soil, site proposals and " +
                "the dry daylight work window. Each action also needs its individual switch and " +
                "existing permissions.");
            rotation = config.Bind("Farm", "CropRotation", false,
                "Opt-in: open planting orders use crop blocks ordered by the real growth window; the " +
                "next successful order rotates their order. Named crop orders retain the named crop.");
            supply = config.Bind("Farm", "SeedSupply", false,
                "Opt-in: replenish seeds through an existing permitted Take chest and the ordinary " +
                "Economy journal. Requires the existing haul permission or economy autonomy. Chest " +
                "reserves and carry limit are preserved.");
            soil = config.Bind("Farm", "PrepareSoil", false,
                "Opt-in: ask the registered IFarmSoilPreparer to prepare insufficient cultivated " +
                "ground. A missing or refused preparer spends no seed; the garden uses only ground it " +
                "can recheck.");
            markers = config.Bind("Farm", "PlotMarkers", false,
                "Opt-in: lc_farm_manage markers proposes stock wood poles outside the planting rows. " +
                "Separate E confirmation, real hammer/workbench/materials and the ordinary building " +
                "journal are required.");
            fence = config.Bind("Farm", "PlotFence", false,
                "Opt-in: lc_farm_manage fence proposes a complete plot fence with one gate at the " +
                "actual plot. Separate E confirmation and the ordinary building journal are required. " +
                "Oversized plots are refused.");
            window = config.Bind("Farm", "WorkWindow", false,
                "Opt-in: planting, picking and seed errands wait for dry daylight and no danger. The " +
                "finite order deadline continues while waiting; no work is credited during the wait.");
            // Ties the command to config loading; Register's own guard stops a second
            // registration.
            FarmManagementConsole.Register();
        }

        /// <summary>True when this side should refuse new planting/harvest orders at night.</summary>
        internal static bool DaylightOnly => daylight?.Value ?? false;

        /// <summary>Same-crop seeds planted in a row before rows of that crop move on.</summary>
        internal static int PlantGroupSize => groupSize?.Value ?? 4;

        /// <summary>Replant at once after each successful pick (needs the cultivator).</summary>
        internal static bool ReplantAtOnce => replant?.Value ?? false;

        /// <summary>Stand on the side of a row that is not planted yet, never inside a finished row.</summary>
        internal static bool KeepToAisles => aisles?.Value ?? false;
        /// <summary>
        /// The master gate alone, independent of any individual switch.
        /// </summary>
        internal static bool ManagementEnabled => management?.Value ?? false;
        /// <summary>
        /// Example: CropRotation set to true in the config while ManagementEnabled is false still
        /// reads as false.
        /// </summary>
        internal static bool CropRotation => ManagementEnabled && (rotation?.Value ?? false);
        internal static bool SeedSupply => ManagementEnabled && (supply?.Value ?? false);
        internal static bool PrepareSoil => ManagementEnabled && (soil?.Value ?? false);
        internal static bool PlotMarkers => ManagementEnabled && (markers?.Value ?? false);
        internal static bool PlotFence => ManagementEnabled && (fence?.Value ?? false);
        /// <summary>
        /// WorkWindow follows the same rule: both entries must be true.
        /// </summary>
        internal static bool WorkWindow => ManagementEnabled && (window?.Value ?? false);
    }
}
