/*
 * Writes the Russian and English default texts into CompanionLocalization for combat stance,
 * sneaking, ladder and crossbow messages. The stance and sneak-order entries come from loops over
 * the enums and the rule classes, so every CombatStance and SneakOrder value gets its keys from
 * those classes. The remaining lines are fixed keys with literal texts. Numbered placeholders are
 * left for callers to fill.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Registers the default texts for the combat stance, sneaking, ladder and crossbow
    /// lines. Called after `CompanionLocalization`'s own table exists, because the
    /// defaults write into it.
    /// </summary>
    internal static class CrossbowTranslationDefaults
    {
        /// <summary>
        /// It must run after CompanionLocalization's table exists. Each pair is passed to
        /// RegisterDefaults as key, Russian, English in that order.
        /// </summary>
        internal static void Register()
        {
            // The stance controls and their status lines.
            foreach (CombatStance stance in System.Enum.GetValues(typeof(CombatStance)))
            {
                // Enum.GetValues yields every CombatStance value, so CombatStanceRules must give a
                // key and both texts for each of them.
                CompanionLocalization.RegisterDefaults(CombatStanceRules.Key(stance), CombatStanceRules.Russian(stance), CombatStanceRules.English(stance));
            }
            // Both languages carry the same {0} slot, so one set of arguments serves either text.
            // Any new placeholder has to be added to both sides.
            CompanionLocalization.RegisterDefaults("stance.set", "Боевая стойка: {0}.", "Combat stance: {0}.");
            CompanionLocalization.RegisterDefaults("stance.status", "Боевая стойка сейчас: {0}.", "My combat stance now: {0}.");
            CompanionLocalization.RegisterDefaults("stance.rejected", "Боевую стойку не изменил: нужны разрешённый живой командир, расстояние и исправное состояние.", "I did not change my combat stance: I need my commander nearby and a ready state.");
            // Only the stances listed in UiStanceModel.Order get UI label keys. These are kept
            // separate from the stance name keys registered above.
            foreach (CombatStance stance in UiStanceModel.Order)
            {
                CompanionLocalization.RegisterDefaults(UiStanceModel.LabelKey(stance), UiStanceModel.LabelRussian(stance), UiStanceModel.LabelEnglish(stance));
            }
            CompanionLocalization.RegisterDefaults("ui.stance.title", "Боевая стойка", "Combat stance");
            CompanionLocalization.RegisterDefaults("ui.stance.hint", "Как я веду себя в бою. Самооборона остаётся по обычному правилу.", "How I behave in a fight. Self-defence keeps its usual rule.");

            // The sneaking controls and its status lines.
            CompanionLocalization.RegisterDefaults("ui.sneak.toggle", "Идти тихо", "Move quietly");
            CompanionLocalization.RegisterDefaults("ui.sneak.tip", "Пригибаюсь рядом со спящими врагами и когда крадёшься ты. Приказ «крадись» заставляет идти пригнувшись всегда.", "I crouch near sleeping enemies and whenever you crouch. The order to sneak makes me walk crouched all the time.");
            // Each SneakOrder value registers two entries: its order text and its level text, each
            // from its own key method.
            foreach (SneakOrder order in System.Enum.GetValues(typeof(SneakOrder)))
            {
                CompanionLocalization.RegisterDefaults(SneakOrderRules.Key(order), SneakOrderRules.Russian(order), SneakOrderRules.English(order));
                CompanionLocalization.RegisterDefaults(SneakOrderRules.LevelKey(order), SneakOrderRules.LevelRussian(order), SneakOrderRules.LevelEnglish(order));
            }
            CompanionLocalization.RegisterDefaults("ladder.go", "Иду к лестнице, чтобы добраться до тебя.", "Walking to the ladder to reach you.");
            CompanionLocalization.RegisterDefaults("ladder.used", "Поднялся по лестнице к тебе.", "Used the ladder to reach you.");
            CompanionLocalization.RegisterDefaults("ladder.failed", "Лестница не сработала, остаюсь здесь.", "The ladder did not work, I stay here.");
            CompanionLocalization.RegisterDefaults("sneak.disabled", "Скрытный шаг выключен в настройках движения, поэтому приказ не принят.", "Sneaking is switched off in the movement settings, so the order is not accepted.");
            // Two slots in the same order in both languages: {0} and then {1}.
            CompanionLocalization.RegisterDefaults("sneak.status", "Шаг: {0}. {1}", "Gait: {0}. {1}");
            CompanionLocalization.RegisterDefaults("sneak.now.crouched", "Сейчас иду пригнувшись.", "I am crouched right now.");
            CompanionLocalization.RegisterDefaults("sneak.now.standing", "Сейчас иду в полный рост.", "I am standing upright right now.");
            CompanionLocalization.RegisterDefaults("sneak.off_config", "Скрытный шаг выключен в настройках движения.", "Sneaking is switched off in the movement settings.");
            CompanionLocalization.RegisterDefaults("sneak.rejected", "Скрытный шаг сейчас не меняю: исполнитель движения не готов.", "I cannot change my sneaking now: my movement executor is not ready.");

            // The three crossbow state words are lower-case fragments, not full sentences.
            CompanionLocalization.RegisterDefaults("crossbow.state.loaded", "заряжен", "loaded");
            CompanionLocalization.RegisterDefaults("crossbow.state.loading", "заряжаю", "loading");
            CompanionLocalization.RegisterDefaults("crossbow.state.idle", "не заряжен", "not loaded");
            // Three slots, {0} to {2}, appear in the same order in both languages; a caller's
            // arguments must follow that order.
            CompanionLocalization.RegisterDefaults("crossbow.status", "Арбалет: {0}; перезарядок {1}, выстрелов {2}. Перезарядку выполняет моя собственная функция перезарядки: в игре её нет для не-игрока, я трачу настоящую выносливость и время, а стреляю штатной атакой и только при наличии болтов.", "Crossbow: {0}; reloads {1}, shots {2}. The reload is done by my own reload function: the game has none for a non-player, I pay real stamina and time and fire through the stock attack, and only while I hold bolts.");
        }
    }
}
