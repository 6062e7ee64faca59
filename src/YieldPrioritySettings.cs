using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// //入口 (English): configuration reads of the yield-priority decision: one [Harvest] toggle (default on) and the
/// deposit-load share. The value is read at the request: no cached per-request state.
/// </summary>
internal static class YieldPrioritySettings
{
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> depositLoad;

    /// <summary>
    /// //Входы (Russian): тестовое принудительное включение приоритета (для автопроверок сценариев в игре), обходит настройку. / English: test-only per-run force of the yield priority (the in-game autorun seam), over the configuration.
    /// </summary>
    internal static bool? EnabledOverride { get; set; }

    /// <summary>
    /// //Входы (Russian): регистрирует настройки приоритетного выбора источника сбора и лимита загрузки. / English: registers the source-yield priority and deposit-load settings before any gather order can use them.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        // The check comes before any Bind, so a null config leaves both entries unbound.
        if (config == null)
        {
            throw new System.ArgumentNullException(nameof(config));
        }

        enabled = config.Bind("Harvest", "YieldPriority", true,
            "Gather orders work the sources that give the most per second first: felled logs and trees before loose branches and single stones, which are "
            + "only picked up when no tool source can be worked, when they lie right next to the way (a few metres, bounded detour budget) or when they "
            + "finish the last few units of the order. The same decision also prefers day and dry weather for loose food, avoids known danger spots "
            + "(map danger pins), takes the bushes that stand together in one trip without zig-zag and ends the order with a short work summary. "
            + "false restores the old rule (the nearest eligible source, loose pieces included).");
        // The range limits the menu value to 0 through 1.
        depositLoad = config.Bind("Harvest", "DepositLoad", 0.85f, new ConfigDescription(
            "Share of the carry weight at which a gather order counts the pack as loaded: the status says it is time to unload and a batch is never "
            + "planned beyond it. 0 switches the deposit line off. It only decides and reports (nothing is dropped or moved by it).",
            new AcceptableValueRange<float>(0f, 1f)));
    }

    /// <summary>
    /// The override wins. Before Initialize runs, both entries are null and the priority reads as
    /// on.
    /// </summary>
    internal static bool Enabled => EnabledOverride ?? (enabled?.Value ?? true);

    internal static double DepositFraction
    {
        get
        {
            // Before Initialize runs, this fallback gives the bound default of 0.85.
            float value = depositLoad?.Value ?? 0.85f; // same default as bound in Initialize()
            // Zero or below yields exactly 0.0, which turns the deposit line off. Any other value
            // goes through GatherLoadRules.Clamp.
            return value <= 0f ? 0.0 : GatherLoadRules.Clamp(value);
        }
    }
}
