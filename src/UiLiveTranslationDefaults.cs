/*
 * Copies each row of UiLiveText.Table into CompanionLocalization defaults, so the table and the
 * registered defaults come from one list.
 */
namespace Altarex.Valheim.LivingCompanion;

internal static class UiLiveTranslationDefaults
{
    internal static void Register()
    {
        foreach ((string key, string russian, string english) in UiLiveText.Table.Rows)
        {
            CompanionLocalization.RegisterDefaults(key, russian, english);
        }
    }
}
