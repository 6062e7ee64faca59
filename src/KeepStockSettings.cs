using BepInEx.Configuration;

namespace Altarex.Valheim.LivingCompanion;

// Keep-stock orders: "keep 50 arrows stocked" and, while the companion is near its home and
// free, it holds that many in its pack plus the permitted chests near home - fetching from
// opened chests, crafting or cooking, depositing. Default on: an order is inert until spoken.
internal static class KeepStockSettings
{
    private static ConfigEntry<bool>? enabled;

    /// <summary>
    /// When set, this wins over the config entry; null falls back to the config.
    /// </summary>
    internal static bool? EnabledOverride { get; set; }

    internal static void Initialize(ConfigFile config)
    {
        enabled = config.Bind("Autonomy", "KeepStock", true,
            "Keep-stock orders: say \"keep 50 arrows stocked\" or \"always keep 5 cooked meat\" (Russian: " +
            "\"держи в запасе 50 стрел\") and, while it is at home and idle, the companion keeps that many in its pack " +
            "plus the permitted chests near home. It takes the ingredients only from chests you opened for TAKING (never " +
            "below a grant's reserve, never from its own pack), crafts at a crafting station of the level the recipe " +
            "needs (or cooks on a rack or in an oven, which also needs the cooking right) and puts the product into a " +
            "chest you opened for PUTTING it. Up to 5 orders, saved with the world; \"stop keeping arrows\" cancels one. " +
            "Needs [Autonomy] WorkChooser and the economy autonomy right. false = no keep-stock jobs (the saved orders " +
            "stay).");
    }

    /// <summary>
    /// Precedence is the override, then the bound entry, then true when Initialize has not run.
    /// </summary>
    internal static bool Enabled =>
        EnabledOverride ?? enabled?.Value ?? true;
}
