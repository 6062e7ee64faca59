/*
 * Binds five entries of the Camp section in the BepInEx config file and reads them back through
 * static properties. Initialize has to run before the entries exist; until then each property
 * returns the same default its binding declares, so reads made before setup behave like an
 * untouched config.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
  internal static class CampSettings
  {
    private static BepInEx.Configuration.ConfigEntry<bool> enabled;
    private static BepInEx.Configuration.ConfigEntry<bool> gather;
    private static BepInEx.Configuration.ConfigEntry<bool> autoRepair;
    private static BepInEx.Configuration.ConfigEntry<bool> metal;
    private static BepInEx.Configuration.ConfigEntry<float> radius;

    /// <summary>
    /// A value already saved in the config file takes precedence over the default given in each
    /// Bind call, so the properties read the user's setting, not necessarily these defaults.
    /// </summary>
    internal static void Initialize(BepInEx.Configuration.ConfigFile config)
    {
      enabled = config.Bind("Camp", "Enabled", true,
        "Portable camp by voice ('разбей лагерь', 'make camp') and for a craft that has no workbench in reach. " +
        "false = every camp order is refused; the Build right is still needed for anything to be built.");
      gather = config.Bind("Camp", "GatherMaterials", true,
        "A camp that lacks wood, stone or resin sends the NPC to gather it around the camp first (the same gatherers " +
        "as 'собери дерево'); items no gatherer brings (hide, coal, metal) are asked for, never gathered. " +
        "false = the shortage is only told.");
      // Only the radius carries an AcceptableValueRange, so BepInEx keeps its value between 12 and
      // 64 metres; the default of 32 lies inside that range.
      radius = config.Bind("Camp", "GatherRadius", 32f,
        new BepInEx.Configuration.ConfigDescription(
          "Metres around the camp within which the NPC gathers for it; it never goes farther for a camp.",
          new BepInEx.Configuration.AcceptableValueRange<float>(12f, 64f)));
      autoRepair = config.Bind("Camp", "AutoRepair", false,
        "The NPC looks at a known camp within 45 m when it is idle and the commander is near, and repairs what is " +
        "broken (roof, fire ...) with the Build right and the materials it carries. " +
        "false = a camp is repaired only on a spoken camp order.");
      metal = config.Bind("Camp", "MetalStations", false,
        "A camp may include a forge (the architect builds it under its own roof) and a smelter (the station builder " +
        "places it): they spend coal, copper or core material. false = those wishes are refused.");
    }

    /// <summary>
    /// The ?? fallbacks copy the bound defaults exactly; changing a default in Initialize without
    /// changing it here would make early reads disagree with a fresh config.
    /// </summary>
    internal static bool Enabled { get { return enabled?.Value ?? true; } }
    internal static bool GatherMaterials { get { return gather?.Value ?? true; } }
    internal static float GatherRadius { get { return radius?.Value ?? 32f; } }
    internal static bool AutoRepair { get { return autoRepair?.Value ?? false; } }
    internal static bool MetalStations { get { return metal?.Value ?? false; } }
  }
}
