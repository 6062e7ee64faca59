/*
 * Supplies the built-in Russian and English texts for death, grave-recovery and command-status
 * messages. Register passes each key, Russian and English triple from the static table to
 * CompanionLocalization.RegisterDefaults.
 */
namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// A static class, so its only state is the Rows table.
/// </summary>
internal static class PluginTextDeathTranslationDefaults
{
    /// <summary>
    /// This has the same loop shape as the combat table: one RegisterDefaults call per row, in
    /// array order. The static initializer of Rows has already run by the time the loop reads the
    /// field.
    /// </summary>
    internal static void Register()
    {
        foreach (var row in Rows)
        {
            // Arguments go key, Russian, English. All three are strings, so only matching the
            // tuple's named parts keeps the languages apart.
            CompanionLocalization.RegisterDefaults(row.Key, row.Russian, row.English);
        }
    }

    /// <summary>
    /// Every key starts with death., and in every row the Russian and English texts use the same
    /// placeholders. For example, death.returned_my_own_items_from_the_place_of_death_x takes {0}
    /// and then x{1} in both languages. Full sentences carry their own final period. Fragments such
    /// as death.nearest_at_m start with a comma so they can be appended to another message.
    /// </summary>
    internal static readonly (string Key, string Russian, string English)[] Rows = new (string, string, string)[]
    {
        ("death.command_unavailable", "Команда недоступна: нужны разрешённый живой командир, расстояние и исправное состояние.", "The command is unavailable: it needs an allowed living commander, the right distance and a healthy state."),
        ("death.dead_the_items_are_laid_out_but_the_record_of", "Погиб. Вещи выложены, но запись о месте гибели ещё не сохранена в журнале командира ({0}): объект оставлен до подтверждения", "Dead. The items are laid out, but the record of the death place is not yet saved in the commander's journal ({0}): the object is left until confirmed"),
        ("death.dead_the_respawn_record_is_not_yet_saved_in_the", "Погиб. Запись о возрождении ещё не сохранена в профиле командира: объект оставлен до подтверждения", "Dead. The respawn record is not yet saved in the commander's profile: the object is left until confirmed"),
        ("death.health", "здоровье {0}/{1}", "health {0}/{1}"),
        ("death.mode", "режим {0}: {1}", "mode {0}: {1}"),
        ("death.nearest_at_m", ", ближайший {0} в {1} м", ", nearest {0} at {1} m"),
        ("death.no_visible_enemies", "видимых противников нет", "no visible enemies"),
        ("death.returned_my_own_items_from_the_place_of_death_x", "Возвращено своё имущество с места гибели: {0} x{1}.", "Returned my own items from the place of death: {0} x{1}."),
        ("death.stamina_below_25", "выносливость ниже 25%", "stamina below 25%"),
        ("death.stamina_restored_above_25", "выносливость восстановлена выше 25%", "stamina restored above 25%"),
        ("death.the_command_was_not_accepted_by_the_game", "Команда не принята игровым исполнителем.", "The command was not accepted by the game executor."),
        ("death.the_item_is_actually_picked_up_but_saving_my", "Предмет фактически подобран, но сохранение имущества не подтверждено; возврат остановлен для сверки", "The item is actually picked up, but saving my items is not confirmed; the recovery is stopped for reconciliation"),
        ("death.the_items_were_actually_taken_from_the_grave_but", "Вещи фактически взяты из могилы, но сохранение имущества не подтверждено; возврат остановлен для сверки", "The items were actually taken from the grave, but saving my items is not confirmed; the recovery is stopped for reconciliation"),
        ("death.the_recovery_module_is_unavailable", "Модуль возврата недоступен.", "The recovery module is unavailable."),
        ("death.took_my_own_items_from_the_grave_pcs", "Забрано своё имущество из могилы: {0} ед.", "Took my own items from the grave: {0} pcs."),
        ("death.understood_i_continue_the_recovery_although", "Понял, продолжаю возврат, хотя на месте видны противники. Защищаюсь при нападении; завершение подтвержу по фактическому подбору.", "Understood, I continue the recovery although enemies are visible at the place. I defend myself if attacked; I will confirm the completion by the actual pickup."),
        ("death.visible_enemies", "видимых противников: {0}{1}", "visible enemies: {0}{1}"),
    };
}
