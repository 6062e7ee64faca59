/*
 * Keeps one live reply row in a LiveTextTable and passes key lookups and formatting on to that
 * table. GatherLiveTranslationDefaults reads the same rows to register localization defaults.
 */
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Строки живых реплик: ключ, русский и английский текст.
    /// </summary>
    internal static class GatherLiveText
    {
        internal static readonly LiveTextTable Table = new LiveTextTable(new[]
        {
            (Key: "glim.gear.offer_withdrawn",
             Ru: "Предложение улучшить снаряжение снято: условия изменились.",
             En: "The offer to upgrade the gear was withdrawn: the conditions changed."),
        });

        internal static string Get(string key) => Table.Get(key);

        internal static string Format(string key, params object[] args) => Table.Format(key, args);
    }
}
