/*
 * Registers the default texts of the skill panel: fixed labels first, then one row per skill name
 * taken from SkillUiNames.All. skills.level, skills.next and skills.effective each take one {0}
 * value. skills.total_cap takes two values, shown as "{0} / {1}".
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

internal static class SkillUiTranslationDefaults
{
    internal static void Register()
    {
        CompanionLocalization.RegisterDefaults(
            "skills.title", "Навыки", "Skills");
        CompanionLocalization.RegisterDefaults(
            "skills.rate", "опыт ×2", "XP ×2");
        // The English and Russian texts say that no verified values exist. They make no claim
        // about zero levels.
        CompanionLocalization.RegisterDefaults(
            "skills.unavailable",
            "Навыки сейчас недоступны. Проверенных значений нет.",
            "Skills are unavailable now. No verified values are available.");
        // States a ×2 XP rate while keeping world and effect multipliers. It says explicitly that
        // this does not promise twice-as-fast levelling.
        CompanionLocalization.RegisterDefaults(
            "skills.explanation",
            "×2 к опыту поддерживаемых действий; множители мира и эффектов сохраняются. Это не обещание удвоенного роста уровней.",
            "Supported actions earn ×2 XP, with world and effect multipliers preserved. Levels do not necessarily rise twice as fast.");
        CompanionLocalization.RegisterDefaults(
            "skills.support",
            "Показаны доступные навыки игры. Опыт начисляется только после поддерживаемых действий.",
            "Available game skills are shown. XP follows supported actual actions only.");
        CompanionLocalization.RegisterDefaults(
            "skills.level", "Ур. {0}", "Lv. {0}");
        CompanionLocalization.RegisterDefaults(
            "skills.next", "К следующему: {0}%", "To next: {0}%");
        CompanionLocalization.RegisterDefaults(
            "skills.cap", "Предел 100", "Level 100 cap");
        CompanionLocalization.RegisterDefaults(
            "skills.untrained", "Не тренирован", "Untrained");
        CompanionLocalization.RegisterDefaults(
            "skills.effective", "С эффектами: {0}", "With effects: {0}");
        CompanionLocalization.RegisterDefaults(
            "skills.total_cap", "Общий предел игры: {0} / {1}",
            "Native total cap: {0} / {1}");
        // Each name is registered under its own key from SkillUiNames. It follows the fixed
        // labels, so it goes in after them.
        foreach (Core.SkillPresentation.SkillName name in Core.SkillPresentation.SkillUiNames.All)
        {
            CompanionLocalization.RegisterDefaults(
                name.Key, name.Russian, name.English);
        }
    }
}
