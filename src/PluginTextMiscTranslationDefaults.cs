/*
 * Holds eleven fixed key, Russian and English rows for general status messages. When Register
 * runs, it hands each row in array order to CompanionLocalization.RegisterDefaults, which is
 * imported here through the static using. PluginTextTranslationDefaults.Tables lists the same Rows
 * array, so an edit here shows up through both paths.
 */
using static Altarex.Valheim.LivingCompanion.CompanionLocalization;

namespace Altarex.Valheim.LivingCompanion;

internal static class PluginTextMiscTranslationDefaults
{
    /// <summary>
    /// Each key is the category prefix plus the opening words of the English text in lower-case
    /// snake case, cut short. Rewording a text can leave its key alone, but any lookup by an old
    /// key would no longer find a renamed row. In the pacing row, {0} is a composite-format slot
    /// present in both languages, so a value of 2 gives "attempt 2/3"; the 3 is literal text.
    /// </summary>
    internal static readonly (string Key, string Ru, string En)[] Rows =
    {
        ("misc.i_could_not_parse_the_goal_nothing_was_started", "Не удалось разобрать цель; ничего не начато.", "I could not parse the goal; nothing was started."),
        ("misc.pacing_back_and_forth_without_getting_closer_to", "Хожу туда-сюда, не приближаясь к цели: попытка {0}/3", "Pacing back and forth without getting closer to the target: attempt {0}/3"),
        ("misc.the_earthworks_module_is_unavailable", "Модуль земляных работ недоступен.", "The earthworks module is unavailable."),
        ("misc.the_far_trips_module_is_unavailable", "Модуль дальних выходов недоступен.", "The far trips module is unavailable."),
        ("misc.the_fishing_module_is_unavailable", "Модуль рыбалки недоступен.", "The fishing module is unavailable."),
        ("misc.the_game_executor_of_this_task_is_not_connected", "Игровой исполнитель этого поручения не подключён; команда не принята.", "The game executor of this task is not connected; the command was not accepted."),
        ("misc.the_garden_module_is_unavailable", "Модуль огорода недоступен.", "The garden module is unavailable."),
        ("misc.the_goal_module_is_unavailable", "Модуль цели недоступен.", "The goal module is unavailable."),
        ("misc.the_sp_spending_for_planting_is_not_confirmed", "Расход SP на посадку не подтверждён", "The SP spending for planting is not confirmed"),
        ("misc.the_sp_spending_for_the_earthwork_is_not", "Расход SP на земляную работу не подтверждён", "The SP spending for the earthwork is not confirmed"),
        ("misc.the_survey_mode_was_not_accepted_by_the_executor", "Режим осмотра не принят исполнителем; задача закрыта без прохода.", "The survey mode was not accepted by the executor; the task is closed without a walk."),
    };

    internal static void Register()
    {
        // The loop has no guard, so a key repeated inside the array would reach RegisterDefaults
        // twice.
        foreach (var row in Rows)
        {
            RegisterDefaults(row.Key, row.Ru, row.En);
        }
    }
}
