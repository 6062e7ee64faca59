/*
 * Gathers the fourteen per-topic default text tables in two parallel ways. Tables holds references
 * to each topic class's Rows array, and Register calls each topic's own Register in the same
 * order. Both lists are written out by hand, so a new topic class must be added to both lists to
 * appear in each.
 */
using static Altarex.Valheim.LivingCompanion.CompanionLocalization;

namespace Altarex.Valheim.LivingCompanion;

internal static class PluginTextTranslationDefaults
{
    /// <summary>
    /// A jagged array of the existing arrays rather than copies, so rows edited in a topic class
    /// are seen here. Reading it runs each topic's static initializer.
    /// </summary>
    internal static readonly (string Key, string Ru, string En)[][] Tables =
    {
        PluginTextAiTranslationDefaults.Rows,
        PluginTextBodyTranslationDefaults.Rows,
        PluginTextBossTranslationDefaults.Rows,
        PluginTextCombatTranslationDefaults.Rows,
        PluginTextDeathTranslationDefaults.Rows,
        PluginTextForageTranslationDefaults.Rows,
        PluginTextHarvestTranslationDefaults.Rows,
        PluginTextInventoryTranslationDefaults.Rows,
        PluginTextMapTranslationDefaults.Rows,
        PluginTextMiscTranslationDefaults.Rows,
        PluginTextMountainTranslationDefaults.Rows,
        PluginTextOrdersTranslationDefaults.Rows,
        PluginTextQueueTranslationDefaults.Rows,
        PluginTextSurvivalTranslationDefaults.Rows,
    };

    /// <summary>
    /// Runs the fourteen topic registrations one after another. An exception in one stops every
    /// registration after it.
    /// </summary>
    internal static void Register()
    {
        PluginTextAiTranslationDefaults.Register();
        PluginTextBodyTranslationDefaults.Register();
        PluginTextBossTranslationDefaults.Register();
        PluginTextCombatTranslationDefaults.Register();
        PluginTextDeathTranslationDefaults.Register();
        PluginTextForageTranslationDefaults.Register();
        PluginTextHarvestTranslationDefaults.Register();
        PluginTextInventoryTranslationDefaults.Register();
        PluginTextMapTranslationDefaults.Register();
        PluginTextMiscTranslationDefaults.Register();
        PluginTextMountainTranslationDefaults.Register();
        PluginTextOrdersTranslationDefaults.Register();
        PluginTextQueueTranslationDefaults.Register();
        PluginTextSurvivalTranslationDefaults.Register();
    }
}
