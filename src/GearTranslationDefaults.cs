/*
 * Registers the gear advisor's localization defaults. First comes one key per GearReason and per
 * GearGroup value, with texts from GearAdvisorText. Then come fixed order and status lines, and
 * last the entries of GearUpgradeTexts. Enum.GetValues walks every declared value, so a new enum
 * member gets its texts registered without a change here.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class GearTranslationDefaults
    {
        internal static void Register()
        {
            // The foreach cast unboxes each value that Enum.GetValues returns into GearReason, so
            // each reason maps to its own key and pair of texts.
            foreach (GearReason reason in Enum.GetValues(typeof(GearReason)))
            {
                CompanionLocalization.RegisterDefaults(GearAdvisorText.Key(reason),
                    GearAdvisorText.Russian(reason), GearAdvisorText.English(reason));
            }

            foreach (GearGroup group in Enum.GetValues(typeof(GearGroup)))
            {
                CompanionLocalization.RegisterDefaults(GearAdvisorText.GroupKey(group),
                    GearAdvisorText.GroupRussian(group), GearAdvisorText.GroupEnglish(group));
            }

            CompanionLocalization.RegisterDefaults("gear.order.unavailable",
                "Команда недоступна: нужны разрешённый живой командир, расстояние и исправное состояние.",
                "Unavailable: I need my commander nearby and a ready state.");
            CompanionLocalization.RegisterDefaults("gear.order.busy",
                "Сейчас снаряжение менять нельзя: я занят ударом, блоком, уклонением или журнал имущества не готов.",
                "I cannot change gear now: I am attacking, blocking, dodging or my inventory journal is not ready.");
            // The {0} and {1} slots are positional composite-format arguments, filled in whatever
            // order the caller passes them.
            CompanionLocalization.RegisterDefaults("gear.order.done",
                "Подобрал снаряжение: {0}.",
                "I chose my gear: {0}.");
            CompanionLocalization.RegisterDefaults("gear.order.none",
                "Менять нечего ({0}): {1}.",
                "Nothing to change ({0}): {1}.");
            // The empty, noarmor and held texts are lowercase fragments without final punctuation,
            // unlike the full sentences above.
            CompanionLocalization.RegisterDefaults("gear.status.empty",
                "руки пусты", "my hands are empty");
            CompanionLocalization.RegisterDefaults("gear.status.noarmor",
                "брони на мне нет", "I wear no armor");
            CompanionLocalization.RegisterDefaults("gear.status.held",
                "в руках: {0}; броня: {1}", "in hands: {0}; armor: {1}");
            CompanionLocalization.RegisterDefaults("gear.status.line",
                "У меня {0}.", "I have {0}.");
            CompanionLocalization.RegisterDefaults("gear.status.ordered",
                " (по твоей просьбе)", " (as you asked)");
            // The fourth slot follows the reason with no separator; gear.status.ordered begins
            // with its own space, which matches that joint.
            CompanionLocalization.RegisterDefaults("gear.status.last",
                "Последнее решение: взял «{0}» {1}, потому что {2}{3}.",
                "Last decision: took \"{0}\" {1} because {2}{3}.");
            CompanionLocalization.RegisterDefaults("gear.status.none",
                "С момента загрузки я своё снаряжение не менял.", "I have not changed my gear since I was loaded.");

            foreach (var entry in GearUpgradeTexts.All())
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
