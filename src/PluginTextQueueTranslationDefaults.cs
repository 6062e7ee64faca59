/*
 * Registers default Russian and English texts for the multi-step task queue: start, done, waiting,
 * stopped and cleared notices. Register feeds each row of Rows, in order, to
 * CompanionLocalization.RegisterDefaults. The same array is also reachable through
 * PluginTextTranslationDefaults.Tables.
 */
using static Altarex.Valheim.LivingCompanion.CompanionLocalization;

namespace Altarex.Valheim.LivingCompanion;

internal static class PluginTextQueueTranslationDefaults
{
    /// <summary>
    /// Most texts take composite-format slots that must stay the same across both languages. In
    /// queue.starting, the values 2 and "chop wood" give "Starting 2) chop wood.". In
    /// queue.understood_i_will_do_it_in_order, {1} sits right after the period, so any spacing must
    /// come from the value itself; an empty {1} simply ends the sentence.
    /// </summary>
    internal static readonly (string Key, string Ru, string En)[] Rows =
    {
        ("queue.done", "Готово: {0}) {1}.", "Done: {0}) {1}."),
        ("queue.first_i_will_finish_the_task_step_of_say_cancel", "Сначала закончу поручение: шаг {0} из {1} — «{2}». «отмени» снимет очередь.", "First I will finish the task: step {0} of {1} — \"{2}\". Say \"cancel\" to clear the queue."),
        ("queue.starting", "Начинаю {0}) {1}.", "Starting {0}) {1}."),
        ("queue.step_did_not_start_the_queue_is_stopped", "Шаг {0} «{1}» не начался: очередь остановлена.", "Step {0} \"{1}\" did not start: the queue is stopped."),
        ("queue.step_i_did_not_get_home_so_the_queue_is_stopped", "Шаг {0} «{1}»: не дошёл до дома — очередь остановлена.", "Step {0} \"{1}\": I did not get home, so the queue is stopped."),
        ("queue.step_is_not_progressing_the_queue_is_stopped", "Шаг {0} «{1}» не продвигается: очередь остановлена. Посмотри состояние и отдай поручение снова.", "Step {0} \"{1}\" is not progressing: the queue is stopped. Check my state and give the task again."),
        ("queue.step_was_not_accepted_the_remaining_parts_were", "Шаг {0} не принят: {1} Остальные части не начаты.", "Step {0} was not accepted: {1} The remaining parts were not started."),
        ("queue.step_was_not_finished_the_target_was_cancelled", "Шаг {0} «{1}» не завершён (цель отменена или прервана): остальные части не начаты.", "Step {0} \"{1}\" was not finished (the target was cancelled or interrupted): the remaining parts were not started."),
        ("queue.the_character_died_the_queue_was_cleared", "Персонаж погиб: очередь снята.", "The character died: the queue was cleared."),
        ("queue.the_remaining_parts_were_not_started", "{0} Остальные части не начаты.", "{0} The remaining parts were not started."),
        ("queue.understood_i_will_do_it_in_order", "Понял, сделаю по порядку: {0}.{1}", "Understood, I will do it in order: {0}.{1}"),
        ("queue.waiting_for_you_nearby_to_start", "Жду тебя рядом, чтобы начать {0}) {1}.", "Waiting for you nearby to start {0}) {1}."),
        ("queue.you_gave_another_command_the_task_queue_was", "Ты отдал другую команду: очередь поручений снята.", "You gave another command: the task queue was cleared."),
    };

    /// <summary>
    /// Keeps no flag, so each call sends all thirteen rows to RegisterDefaults again.
    /// </summary>
    internal static void Register()
    {
        foreach (var row in Rows)
        {
            RegisterDefaults(row.Key, row.Ru, row.En);
        }
    }
}
