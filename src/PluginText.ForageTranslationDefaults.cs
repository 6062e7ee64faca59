/*
 * Supplies the built-in Russian and English texts for the companion's foraging messages, such as
 * status lines, refusals, suspension reasons and progress reports. The texts sit in one static
 * table of key, Russian and English triples. Register walks that table in order and hands each
 * triple to CompanionLocalization.RegisterDefaults. Nothing here formats or looks up a message:
 * the table only holds the defaults, and Register has to run for them to be handed over.
 * Placeholders such as {0} in a text are left for whatever formats it later.
 */
using System;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Holds no instance state, and the only shared data is the Rows table. The runtime fills Rows
    /// through its static field initializer before its first access, so Register always sees the
    /// filled array even though the field is declared below the method.
    /// </summary>
    internal static class PluginTextForageTranslationDefaults
    {
        /// <summary>
        /// Makes one RegisterDefaults call per row, in array order, and adds, skips or checks
        /// nothing itself. It takes no arguments and returns nothing, so any handling of a bad or
        /// repeated row is up to RegisterDefaults. Calling Register a second time passes the same
        /// triples again, and the effect of that also depends on RegisterDefaults.
        /// </summary>
        internal static void Register()
        {
            // Reads the tuple fields by name, passing Key, then Ru, then En in the same order as
            // the call's arguments. All three are strings, so swapping the Russian and English
            // columns in a row would still compile. It would register each language's text in the
            // other's position.
            foreach (var row in Rows)
                CompanionLocalization.RegisterDefaults(row.Key, row.Ru, row.En);
        }

        /// <summary>
        /// Each row is a named tuple of key, Russian text and English text, and the rows are listed
        /// in ordinal key order, so a new row has one sorted place and a repeated key would sit
        /// next to its twin. In every row both languages use the same placeholder indices. For
        /// example, forage.walking_around_the_m_area_point_picked_up fills {0} with the area size,
        /// {1}/{2} with the point position and {3}/{4} with picked and target counts. Values that
        /// open with "; " are trailing clauses, not whole sentences. Numbers written into the text,
        /// such as 20 units or 30 s, are fixed wording, not placeholders.
        /// </summary>
        internal static readonly (string Key, string Ru, string En)[] Rows = new[]
        {
            ("forage.a_new_gathering_round_of_up_to_20_units_near_you", "Явно разрешён новый круг сбора до 20 единиц рядом с тобой", "A new gathering round of up to 20 units near you is explicitly allowed"),
            ("forage.a_new_gathering_round_was_not_started_the", "Новый круг сбора не начат: прежняя квота должна быть полностью выполнена, а новая команда — явно подтверждена", "A new gathering round was not started: the previous quota must be fully done and the new command explicitly confirmed"),
            ("forage.actions_are_closed", "; действия закрыты: {0}", "; actions are closed: {0}"),
            ("forage.actually_picked_up", "Реально подобрано {0}/{1}{2}{3}", "Actually picked up {0}/{1}{2}{3}"),
            ("forage.actually_picked_up_left", "{0}{1}: фактически подобрано {2}/{3}; осталось {4}", "{0}{1}: actually picked up {2}/{3}; {4} left"),
            ("forage.before_gathering_the_source_left_the_allowed", "Перед сбором источник вышел из разрешённой области", "Before gathering, the source left the allowed area"),
            ("forage.before_the_pickup_the_resource_left_the_allowed", "Перед подбором ресурс вышел из разрешённой области", "Before the pickup, the resource left the allowed area"),
            ("forage.beyond_the_task_a_whole_stack_left_in_the_bag", "; сверх поручения {0} (целая стопка, осталась в сумке)", "; {0} beyond the task (a whole stack, left in the bag)"),
            ("forage.beyond_the_task_are_left_in_the_bag", "; сверх поручения {0} осталось в сумке", "; {0} beyond the task are left in the bag"),
            ("forage.checking_the_loaded_part_of_the_area_no", "Проверяю загруженную часть области; результат сбора ещё не получен", "Checking the loaded part of the area; no gathering result yet"),
            ("forage.checking_whether_the_next_point_of_the_area_is", "Проверяю проходимость следующей точки области", "Checking whether the next point of the area is passable"),
            ("forage.for_a_new_targeted_gathering_choose_a_resource", "Для нового целевого сбора выбери ресурс, количество и радиус и нажми «Начать сбор»; прежняя квота сохранена", "For a new targeted gathering, choose a resource, an amount and a radius and press \"Start gathering\"; the previous quota is kept"),
            ("forage.game_gathering_requested_i_will_confirm_the", "Запрошен игровой сбор; результат подтвержу только после подбора физических предметов", "Game gathering requested; I will confirm the result only after the physical items are picked up"),
            ("forage.gathering_closed", "Сбор закрыт: {0}", "Gathering closed: {0}"),
            ("forage.gathering_closed_until_the_unfinished_item", "Сбор закрыт до сверки незавершённого журнала имущества", "Gathering closed until the unfinished item journal is reconciled"),
            ("forage.gathering_finished_actually_picked_up", "Сбор завершён: реально подобрано {0}/{1}{2}{3}", "Gathering finished: actually picked up {0}/{1}{2}{3}"),
            ("forage.gathering_finished_actually_picked_up_i_no", "Сбор завершён: реально подобрано {0}/{1}; область больше не обхожу", "Gathering finished: actually picked up {0}/{1}; I no longer walk around the area"),
            ("forage.gathering_in_the_set_area", "Сбор заданной области", "Gathering in the set area"),
            ("forage.gathering_near_you_is_allowed", "Разрешён сбор рядом с тобой", "Gathering near you is allowed"),
            ("forage.gathering_suspended_ownership_saving_or", "Сбор приостановлен: владение, сохранение или сетевая игра", "Gathering suspended: ownership, saving or multiplayer"),
            ("forage.gathering_while_escorting", "Сбор при сопровождении", "Gathering while escorting"),
            ("forage.gathering_while_escorting_is_unavailable_right", "Сбор при сопровождении сейчас недоступен", "Gathering while escorting is unavailable right now"),
            ("forage.gathering_while_escorting_was_not_started_it", "Сбор при сопровождении не начат: нужны явное разрешение и текущая подтверждённая команда", "Gathering while escorting was not started: it needs an explicit permission and a current confirmed command"),
            ("forage.gathering_wild_resources", "Сбор дикорастущих ресурсов", "Gathering wild resources"),
            ("forage.harvesting_suspended_i_cannot_take_even_one_unit", "Добыча приостановлена: не могу принять даже одну единицу {0} по весу, месту или native данным предметов; нужна разгрузка", "Harvesting suspended: I cannot take even one unit of {0} by weight, space or the native item data; unloading needed"),
            ("forage.harvesting_suspended_the_ready_stack_of_does_not", "Добыча приостановлена: готовая стопка {0} целиком не помещается по весу, месту или native данным предметов; нужна разгрузка", "Harvesting suspended: the ready stack of {0} does not fit in full by weight, space or the native item data; unloading needed"),
            ("forage.harvesting_suspended_the_ready_stack_of_is", "Добыча приостановлена: готовая стопка {0} {1} больше предела записи подбора ({2}); нужен ручной подбор или новое поручение", "Harvesting suspended: the ready stack of {0} {1} is larger than the pickup record limit ({2}); a manual pickup or a new task is needed"),
            ("forage.i_came_close_but_the_resource_is_blocked_by_an", "Подошёл, но ресурс закрыт препятствием: для подбора нужна прямая видимость; взаимодействие не выполнено", "I came close, but the resource is blocked by an obstacle: picking up needs a clear line of sight; no interaction done"),
            ("forage.invalid_gathering_area_the_task_was_not_started", "Некорректная область сбора; поручение не начато", "Invalid gathering area; the task was not started"),
            ("forage.items_saved_waiting_for_the_memory_to_confirm", "; имущество сохранено, ожидаю подтверждения памяти", "; items saved, waiting for the memory to confirm"),
            ("forage.my_items_are_saved_the_gathering_result_record", "Имущество сохранено, запись результата сбора не подтверждена", "My items are saved, the gathering result record is not confirmed"),
            ("forage.my_own_dropped_pcs_lie_nearby_first_i_pick", "Рядом лежат свои выпавшие {0} ({1} шт.): сначала подбираю всё по очереди от ближнего, потом следующий источник; подобрано {2}/{3}", "My own dropped {0} ({1} pcs) lie nearby: first I pick everything up one by one from the nearest, then the next source; picked up {2}/{3}"),
            ("forage.no_active_gathering_mode_in_the_set_area", "Нет активного режима сбора в заданной области", "No active gathering mode in the set area"),
            ("forage.no_confirmed_gathering_task", "Нет подтверждённого поручения на сбор", "No confirmed gathering task"),
            ("forage.no_explicitly_started_saved_gathering_while", "Нет явно начатого сохранённого сбора при сопровождении", "No explicitly started saved gathering while escorting"),
            ("forage.not_gathering_the_source_the_whole_yield_does", "Не собираю источник: весь урожай не помещается в поручение или инвентарь", "Not gathering the source: the whole yield does not fit the task or the inventory"),
            ("forage.not_taking_the_stack_the_task_limit_weight_or", "Не беру стопку: предел поручения, вес или свободное место", "Not taking the stack: the task limit, weight or free space"),
            ("forage.only", "; только {0}", "; only {0}"),
            ("forage.picked_up", "{0}; подобрано {1}/{2}", "{0}; picked up {1}/{2}"),
            ("forage.pickup_cancelled_the_source_visibility_or", "Подбор отменён: источник, видимость или право изменились", "Pickup cancelled: the source, visibility or permission changed"),
            ("forage.pickup_delay_wait", "Жду штатную задержку подбора только что выпавшего предмета; подобрано {0}/{1}", "Waiting for the stock pickup delay of the item that just dropped; picked up {0}/{1}"),
            ("forage.pickup_not_started_the_result_record_was_not", "Подбор не начат: запись результата не проверена: {0}", "Pickup not started: the result record was not checked: {0}"),
            ("forage.progress_exceeds_the_saved_limit_reconciliation", "Прогресс превышает сохранённый предел; нужна сверка", "Progress exceeds the saved limit; reconciliation needed"),
            ("forage.progress_is_above_the_saved_limit_reconciliation", "Прогресс больше сохранённого предела; нужна сверка, новый сбор закрыт", "Progress is above the saved limit; reconciliation needed, new gathering is closed"),
            ("forage.resource_outside_area", "Ресурс вне разрешённой области или условий работы; взаимодействие не выполнено", "The resource is outside the allowed area or working conditions; no interaction done"),
            ("forage.saving_of_items_and_memory_confirmed", "; сохранение имущества и памяти подтверждено", "; saving of items and memory confirmed"),
            ("forage.starting_a_physical_walk_around_the_area_picked", "Начинаю физический обход области; подобрано {0}/{1}", "Starting a physical walk around the area; picked up {0}/{1}"),
            ("forage.the_ability_to_receive_the_harvest_result_is_not", "Возможность принять результат добычи не подтверждена", "The ability to receive the harvest result is not confirmed"),
            ("forage.the_earlier_task_will_continue_near_you", "Прежнее поручение продолжится рядом с тобой", "The earlier task will continue near you"),
            ("forage.the_gathering_record_is_damaged_the_original", "Запись сбора повреждена; исходные данные сохранены: {0}", "The gathering record is damaged; the original data is kept: {0}"),
            ("forage.the_gathering_state_is_unavailable_right_now", "Состояние сбора сейчас недоступно", "The gathering state is unavailable right now"),
            ("forage.the_gathering_switch_was_not_confirmed_by_a_save", "Переключение сбора не подтверждено сохранением; действия удержаны", "The gathering switch was not confirmed by a save; actions are held"),
            ("forage.the_item_is_actually_picked_up_but_saving_my", "Предмет фактически подобран, но сохранение имущества не подтверждено; нужна сверка", "The item is actually picked up, but saving my items was not confirmed; reconciliation needed"),
            ("forage.the_items_are_actually_picked_up_and_saved", "Предметы фактически подобраны и сохранены; ожидаю подтверждения памяти, новый сбор закрыт", "The items are actually picked up and saved; waiting for the memory to confirm, new gathering is closed"),
            ("forage.the_native_description_of_the_harvest_result", "Native описание результата добычи требует сверки", "The native description of the harvest result needs reconciling"),
            ("forage.the_native_description_of_the_harvest_result_is", "Описание native результата добычи недоступно", "The native description of the harvest result is unavailable"),
            ("forage.the_new_targeted_task_has_not_started_physical", "Новое целевое поручение ещё не начало физический сбор", "The new targeted task has not started physical gathering yet"),
            ("forage.the_path_goes_through_water_dangerous_or", "Путь проходит через воду, опасную или неподходящую местность; проверяю другую точку", "The path goes through water, dangerous or unsuitable terrain; checking another point"),
            ("forage.the_pickup_is_not_confirmed_in_full_the_observed", "Подбор не подтверждён целиком; наблюдаемое изменение количества: {0}. Завершённая работа в память не записана", "The pickup is not confirmed in full; the observed change of amount: {0}. The finished work was not written to memory"),
            ("forage.the_quota_was_not_renewed", "{0}{1}: {2}/{3}; квота не обновлялась", "{0}{1}: {2}/{3}; the quota was not renewed"),
            ("forage.the_resource_left_the_allowed_escort_area", "Ресурс вышел из разрешённой области сопровождения", "The resource left the allowed escort area"),
            ("forage.the_result_journal_needs_confirmation_new", "; журнал результата требует подтверждения, новый сбор закрыт", "; the result journal needs confirmation, new gathering is closed"),
            ("forage.the_saved_gathering_data_needs_reconciling", "Сохранённые данные сбора требуют сверки; прогресс не восстановлен предположением", "The saved gathering data needs reconciling; progress was not restored by guesswork"),
            ("forage.the_saved_gathering_exceeds_the_limit_the_area", "Сохранённый сбор превышает предел; область не изменена", "The saved gathering exceeds the limit; the area is unchanged"),
            ("forage.the_saved_task_has_a_different_area_a_new_quota", "Сохранённое поручение имеет другую область; новая квота автоматически не выдаётся", "The saved task has a different area; a new quota is not issued automatically"),
            ("forage.the_saved_task_is_damaged_the_original_data_is", "Сохранённое поручение повреждено; исходные данные оставлены без изменений", "The saved task is damaged; the original data is left unchanged"),
            ("forage.the_source_changed_was_planted_by_a_player_or_is", "Источник изменился, выращен игроком или сейчас недоступен; сбор отменён", "The source changed, was planted by a player or is unavailable now; gathering cancelled"),
            ("forage.the_target_is_found_but_its_path_is_blocked_no", "Цель найдена, но путь к ней заблокирован: нет физического продвижения; отложил её на 30 с и ищу другую; подобрано {0}/{1}", "The target is found, but its path is blocked: no physical progress; I set it aside for 30 s and look for another; picked up {0}/{1}"),
            ("forage.the_targeted_gathering_is_already_finished", "Целевой сбор уже завершён", "The targeted gathering is already finished"),
            ("forage.the_task_radius_is_invalid_gathering_held", "Радиус поручения некорректен; сбор удержан", "The task radius is invalid; gathering held"),
            ("forage.there_is_enough_ready_nearby_for_the_quota_of_no", "Готовых {0} рядом достаточно для квоты ({1} + {2} из {3}): новые удары не нужны, сначала подбор", "There is enough ready {0} nearby for the quota ({1} + {2} of {3}): no new strikes needed, picking up first"),
            ("forage.there_is_no_confirmed_remainder_of_the_task_for", "Для нового удара нет подтверждённого остатка поручения", "There is no confirmed remainder of the task for a new strike"),
            ("forage.there_is_no_saved_gathering_task_yet", "Сохранённого поручения на сбор пока нет", "There is no saved gathering task yet"),
            ("forage.there_is_no_saved_unfinished_gathering", "Нет сохранённого незавершённого сбора", "There is no saved unfinished gathering"),
            ("forage.turning_it_on_again_does_not_renew_the_quota", "{0}; повторное включение квоту не обновляет", "{0}; turning it on again does not renew the quota"),
            ("forage.waiting_for_source_yield", "Жду добычу от источника: на земле пока ничего нет; подобрано {0}/{1}", "Waiting for the source to yield: nothing on the ground yet; picked up {0}/{1}"),
            ("forage.waiting_for_the_memory_to_confirm_the_actual", "Ожидаю подтверждения памяти о фактическом подборе; повторный сбор не выполняю", "Waiting for the memory to confirm the actual pickup; I am not gathering again"),
            ("forage.waiting_for_the_stock_dry_path_check_skipping", "Жду штатную проверку сухого пути; недоступные точки пропускаю", "Waiting for the stock dry-path check; skipping unreachable points"),
            ("forage.walking_around_the_m_area_point_picked_up", "Обхожу область {0} м: точка {1}/{2}; подобрано {3}/{4}", "Walking around the {0} m area: point {1}/{2}; picked up {3}/{4}"),
            ("forage.walking_to_a_reachable_resource", "Иду к доступному ресурсу", "Walking to a reachable resource"),
            ("forage.walking_to_a_resource_behind_an_obstacle_the", "Иду к ресурсу за препятствием: путь подтверждён штатным поиском", "Walking to a resource behind an obstacle: the path is confirmed by the stock search"),
        };
    }
}
