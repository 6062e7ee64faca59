/*
 * Binds the forestry replanting settings to the plugin config lazily, on the first read of any
 * property, and logs one diagnostic line with the bound values. Until binding succeeds, and after
 * it fails, each property returns its default, with numeric values passed through the
 * ForestryBudget clamps.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Player settings of the forestry function (0.3): the companion replants young trees after felling
    /// for wood near its saved home, from the seeds in its pack.
    /// </summary>
    internal static class ForestrySettings
    {
        /// <summary>
        /// When set, Replant returns this value without binding the config.
        /// </summary>
        internal static bool? ReplantOverride { get; set; }
        private static ConfigEntry<bool> replant;
        private static ConfigEntry<int> perTree, reserve;
        private static ConfigEntry<float> radius;
        private static bool bound;
        // Bound lazily on the first read and only once, so the log line and the config entries are not repeated.
        private static void EnsureBound()
        {
            if (bound) return;
            ConfigFile file = Plugin.Instance != null ? Plugin.Instance.Config : null;
            // With no plugin instance or config yet, bound stays false, so a later read tries
            // again; defaults are returned meanwhile.
            if (file == null) return;
            // Set before binding, so a Bind that throws is not retried on every read.
            bound = true;
            try
            {
                replant = file.Bind("Forestry", "Replant", true,
                    "OWN FUNCTION (0.3, disclosed in the LC_DIAG journal as 'forestry' lines): when the companion fells trees near its saved home (the work chooser's wood job, or a wood order whose trees stand within PlantRadius of the home), it plants young trees back once the gather is over. It first picks up the seeds and cones the felled trees dropped, then puts SaplingsPerTree saplings of the felled tree's own kind (beech, birch, oak, fir, pine, northern fir) near each stump, from the seeds in its pack, keeping SeedReserve seeds of each kind unplanted. It plants like the garden does: with the stock Cultivator, which must be in its pack, spending one real seed per sapling, at free places at least 2 m from other trees and 10 m from anything you built, never on cultivated soil, on the garden plot or in water, and only where the game's own planting rules allow. It does nothing in danger, at night, in a conversation, under a command, order or chooser job, or while you are farther than 30 m away. false = it never plants trees.");
                perTree = file.Bind("Forestry", "SaplingsPerTree", 2,
                    new ConfigDescription("Saplings the companion plants for each tree it felled near its home, as far as its seeds above SeedReserve last.", new AcceptableValueRange<int>(1, 5)));
                reserve = file.Bind("Forestry", "SeedReserve", 5,
                    new ConfigDescription("Seeds, cones or acorns of each tree kind the companion keeps in its pack and never plants: it plants only what it holds above this number (so it needs more than this many to plant anything of that kind).", new AcceptableValueRange<int>(0, 100)));
                radius = file.Bind("Forestry", "PlantRadius", 40f,
                    new ConfigDescription("Radius around the saved home, in metres, within which a felled tree is replanted (and in which the saplings are put). A tree that stood farther from the home is not replanted; without a saved home nothing is.", new AcceptableValueRange<float>(10f, 80f)));
                Logger.CreateLogSource("LivingCompanion.Forestry").LogInfo(
                    "LC_DIAG forestry: replant after a wood gather near the home (own function, 0.3) Replant=" + replant.Value
                    + ", " + perTree.Value + " saplings per felled tree, seed reserve " + reserve.Value
                    + ", radius " + radius.Value
                    + " m; needs the Cultivator in the companion's pack; every felled tree, seed pick-up, planting and end is a 'forestry' event of the LC_DIAG journal, 'lc_autowork status' prints the forestry line");
            }
            catch (Exception)
            {
                // Binding failed; the properties below fall back to their defaults.
                replant = null; perTree = null; reserve = null; radius = null;
            }
        }

        /// <summary>
        /// The override is checked first, so with it set the config is never bound by this
        /// property.
        /// </summary>
        internal static bool Replant { get { if (ReplantOverride.HasValue) return ReplantOverride.Value; EnsureBound(); return replant?.Value ?? true; } }
        /// <summary>
        /// Example: if binding failed, perTree is null and 2 is passed to ClampPerTree.
        /// </summary>
        internal static int SaplingsPerTree { get { EnsureBound(); return ForestryBudget.ClampPerTree(perTree?.Value ?? 2); } }
        internal static int SeedReserve { get { EnsureBound(); return ForestryBudget.ClampReserve(reserve?.Value ?? 5); } }
        internal static float PlantRadius { get { EnsureBound(); return ForestryBudget.ClampRadius(radius?.Value ?? 40f); } }
    }
}
