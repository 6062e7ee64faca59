/*
 * Holds the built-in Russian and English texts for the harvesting messages and hands them to
 * CompanionLocalization when Register is called. The data sits in one static tuple array, Rows,
 * which the type's static initialization builds before Register can read it. Register walks Rows
 * in array order and passes each row's key and its two texts to
 * CompanionLocalization.RegisterDefaults. Nothing is registered until Register is called. Adding a
 * message means adding one row with a new "harvest." key; no other member has to change.
 */
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The class is static and internal, so it has no instances and is reachable only inside this
    /// assembly. Its two members, Register and Rows, are its whole surface. Rows is an internal
    /// field, so other code in the assembly can read the same rows directly without going through
    /// Register, and it then gets the raw Russian and English texts rather than anything
    /// CompanionLocalization chose.
    /// </summary>
    internal static class PluginTextHarvestTranslationDefaults
    {
        /// <summary>
        /// Register makes one RegisterDefaults call per row, in the order the rows are written, and
        /// returns nothing, so a caller cannot tell from here whether a key was accepted. Nothing
        /// stops a second call: calling Register twice passes every row again, and RegisterDefaults
        /// alone decides what happens to a repeated key. If Rows were empty, the loop would run
        /// zero times and register nothing.
        /// </summary>
        internal static void Register()
        {
            // A foreach over an array reads Rows once and visits index 0 through Length - 1. Each
            // row is a copy of a value-type tuple, so nothing done with row inside the loop can
            // change the array.
            foreach (var row in Rows)
            {
                // The arguments go by position: key first, then Russian, then English. The tuple
                // element names only make the intent readable. The column order inside each row
                // literal must stay Key, Russian, English. All three are strings, so a row written
                // with the English text second would compile without error and register the
                // English text as the Russian one.
                CompanionLocalization.RegisterDefaults(
                    row.Key,
                    row.Russian,
                    row.English);
            }
        }

        /// <summary>
        /// Each row holds a "harvest."-prefixed key, the Russian text and the English text.
        /// readonly only stops the field from pointing at another array; code in the assembly can
        /// still replace single elements. The two texts of a row carry the same placeholders. In
        /// harvest.picked_up both hold {0}{1} and {2}/{3}, so composite formatting with "Chopping",
        /// "", 3 and 10 gives "Chopping; picked up 3/10". Texts starting with "; ", ", " or a
        /// space, such as harvest.picked_up_2 and harvest.blocks_futile, are fragments to be
        /// appended. Figures such as 2048 colliders, 1–20 units and 12–64 m are plain text and tied
        /// to no value here.
        /// </summary>
        internal static readonly (
            string Key,
            string Russian,
            string English)[] Rows =
        [
            ("harvest.a_new_command_or_another_spot_will_bring_back", "{0}. Новая команда или другой участок вернут рубку", "{0}. A new command or another spot will bring back the chopping"),
            ("harvest.a_new_gathering_of_available_wild_resources", "Начат новый сбор доступных дикорастущих ресурсов рядом.", "A new gathering of available wild resources nearby has started."),
            ("harvest.a_stock_tool_strike_is_in_progress_the_result", "Идёт штатный удар инструментом; результат учитывается после подбора", "A stock tool strike is in progress; the result counts after the pickup"),
            ("harvest.action_chop", "рубить дерево", "chop trees"),
            ("harvest.all_suitable", "Все подходящие", "All suitable"),
            ("harvest.all_suitable_sources_in_the_area_are_temporarily", "Все подходящие источники в области временно недоступны ({0}){1}; подобрано {2}/{3}. Не телепортируюсь и не бью недоступное", "All suitable sources in the area are temporarily unavailable ({0}){1}; picked up {2}/{3}. I do not teleport and do not strike what is unavailable"),
            ("harvest.all_suitable_sources_in_the_set_area_are", "Все подходящие источники в заданной области временно недоступны (пропущено {0})", "All suitable sources in the set area are temporarily unavailable (skipped {0})"),
            ("harvest.another_native_target_found_unavailable_sources", "Найдена другая нативная цель: {0}; пропущено недоступных источников: {1}", "Another native target found: {0}; unavailable sources skipped: {1}"),
            ("harvest.attempt_limit", "лимит попыток", "attempt limit"),
            ("harvest.blocks_futile", ", удары не снижают HP {0}", ", strikes do not lower HP {0}"),
            ("harvest.blocks_head", "нет пути {0}, нет продвижения {1}, удар не разрешён {2}", "no path {0}, no progress {1}, strike not allowed {2}"),
            ("harvest.blocks_unusable", ", цель не подтверждается {0}", ", target not confirmed {0}"),
            ("harvest.checking_debris", "Проверяю фактические обломки и добычу перед следующим ударом", "Checking the actual debris and yield before the next strike"),
            ("harvest.checking_the_physical_drops_after_the_strike", "Проверяю физические выпадения после удара", "Checking the physical drops after the strike"),
            ("harvest.checking_the_position", "{0}; проверяю позицию", "{0}; checking the position"),
            ("harvest.chopping_and_mining_need_an_explicit_harvesting", "Для рубки и шахты требуется явное поручение на добычу", "Chopping and mining need an explicit harvesting task"),
            ("harvest.chopping_the_logs_around_me", "Бью брёвна вокруг себя{0}; подобрано {1}/{2}", "Chopping the logs around me{0}; picked up {1}/{2}"),
            ("harvest.come_to_me_with_the_selected_task_gathering_is", "Подойди ко мне с выбранным поручением; сейчас сбор не принят.", "Come to me with the selected task; gathering is not accepted now."),
            ("harvest.could_not_start_new_gathering", "Не удалось начать новый сбор.", "Could not start new gathering."),
            ("harvest.escort_gathering_was_not_fully_accepted_the_mode", "Сбор с сопровождением не принят полностью. {0} Режим мог измениться; сохранённая цель удержана для проверки.", "Escort gathering was not fully accepted. {0} The mode may have changed; the saved target is held for checking."),
            ("harvest.for_chopping_or_harvesting_choose_a_resource", "Для рубки или добычи выбери ресурс, источник которого известен в игре (дерево, руда, лом и другие), либо проверь название.", "For chopping or harvesting, choose a resource whose source is known in the game (a tree, ore, scrap and others), or check the name."),
            ("harvest.gathering_is_held", "Сбор удержан: {0}", "Gathering is held: {0}"),
            ("harvest.gathering_only_up_to_new_units_within_m", "Собираю только {0}, до {1} новых единиц в радиусе {2} м.", "Gathering only {0}, up to {1} new units within {2} m."),
            ("harvest.harvest", "добывать {0}", "harvest {0}"),
            ("harvest.harvesting_finished_physically_picked_up", "Добыча завершена: физически подобрано {0}/{1}", "Harvesting finished: physically picked up {0}/{1}"),
            ("harvest.harvesting_stopped_all_suitable_sources_in_the", "Добыча остановлена: все подходящие источники в области недоступны ({0}), лимит попыток {1} исчерпан; подобрано {2}/{3}. Не телепортируюсь и не бью недоступное; нужна новая команда или другой участок", "Harvesting stopped: all suitable sources in the area are unavailable ({0}), the attempt limit of {1} is used up; picked up {2}/{3}. I do not teleport and do not strike what is unavailable; a new command or another spot is needed"),
            ("harvest.harvesting_suspended_no_confirmed_task", "Добыча приостановлена: нет подтверждённого поручения", "Harvesting suspended: no confirmed task"),
            ("harvest.holding_the_actions_could_not_be_confirmed", " Удержание действий не удалось подтвердить: {0}.", " Holding the actions could not be confirmed: {0}."),
            ("harvest.i_cannot_reach_the_log_going_to_the_next_one", "не достаю до бревна — иду к следующему; {0}", "I cannot reach the log — going to the next one; {0}"),
            ("harvest.i_do_not_know_how_to_obtain_this_item_on_my_own", "Не знаю, как добыть этот предмет самостоятельно: {0}. Сбор не начат.", "I do not know how to obtain this item on my own: {0}. Gathering was not started."),
            ("harvest.i_need_the_commander_s_right_a_ready_inventory", "Нужны право командира, готовый инвентарь и конкретный ресурс в количестве 1–20.", "I need the commander's right, a ready inventory and a specific resource in an amount of 1–20."),
            ("harvest.mine_copper", "добывать медную руду", "mine copper"),
            ("harvest.mine_iron_scraps", "добывать железный лом", "mine iron scraps"),
            ("harvest.name_an_allowed_resource_1_to_20_units_and_a", "Укажи разрешённый ресурс, от 1 до 20 единиц и радиус 12–64 м; ничего не принято.", "Name an allowed resource, 1 to 20 units and a radius of 12–64 m; nothing was accepted."),
            ("harvest.native_target_found", "Найдена нативная цель: {0}{1}", "Native target found: {0}{1}"),
            ("harvest.no_progress_toward_the_source_or_the_path", "нет продвижения к источнику или пути{0}", "no progress toward the source or the path{0}"),
            ("harvest.no_suitable_positions", "нет подходящих позиций", "no suitable positions"),
            ("harvest.nothing_in_loaded_area", "В загруженной части заданного радиуса нет подходящей нативной цели добычи", "There is no suitable native harvest target in the loaded part of the set radius"),
            ("harvest.obstacle_all_refused", "Источник найден, но удар перекрыт со всех проверенных позиций вокруг него ({0}; {1}); не бью сквозь землю и твёрдые предметы", "The source is found, but the swing is blocked from every checked position around it ({0}; {1}); I do not strike through the ground or solid objects"),
            ("harvest.obstacle_blocked", "Источник найден, но удар перекрыт препятствием — ищу другую позицию", "The source is found, but an obstacle blocks the swing — looking for another position"),
            ("harvest.obstacle_ground", "Источник найден, но удар перекрыт землёй — захожу с другой стороны", "The source is found, but the ground blocks the swing — approaching from another side"),
            ("harvest.obstacle_reach", "Источник найден, но удар пока не достаёт — ищу другую позицию", "The source is found, but the swing does not reach yet — looking for another position"),
            ("harvest.pack_terminal", "Добыча остановлена: {0}; других источников, которые можно бить моим инструментом, в области нет ({1}); подобрано {2}/{3}. Новая команда с подходящим инструментом вернёт добычу", "Harvesting stopped: {0}; there are no other sources in the area that my tool can strike ({1}); picked up {2}/{3}. A new command with a suitable tool will bring harvesting back"),
            ("harvest.part_of_the_obstacle_is_already_destroyed_or", "Часть препятствия уже разрушена или изменилась", "Part of the obstacle is already destroyed or changed"),
            ("harvest.part_of_the_task_is_saved_but_the_harvest", "Часть поручения сохранена, но подтверждение добычи не получено; действия удержаны, данные оставлены для сверки.", "Part of the task is saved, but the harvest confirmation was not received; actions are held, the data is left for reconciliation."),
            ("harvest.picked_up", "{0}{1}; подобрано {2}/{3}", "{0}{1}; picked up {2}/{3}"),
            ("harvest.picked_up_2", "; подобрано {0}/{1}", "; picked up {0}/{1}"),
            ("harvest.position_rejected", "{0} (позиция {1}, отклонено {2})", "{0} (position {1}, rejected {2})"),
            ("harvest.positions_are_unreachable", "позиции недостижимы", "positions are unreachable"),
            ("harvest.source", "источник", "source"),
            ("harvest.source_is_across_water", "Источник {0} за водой: {1}", "Source {0} is across water: {1}"),
            ("harvest.source_is_temporarily_unavailable_for_s_choosing", "Источник {0} временно недоступен на {1} с ({2}); выбираю другой достижимый", "Source {0} is temporarily unavailable for {1} s ({2}); choosing another reachable one"),
            ("harvest.stepping_aside_stands_in_the_swing_path_i_am_not", "Отхожу в сторону: {0} стоит в траектории удара; источник не блокирую", "Stepping aside: {0} stands in the swing path; I am not blocking the source"),
            ("harvest.stock_strikes_in_a_row_did_not_lower_the_source", "{0} подряд штатных ударов не снизили HP источника", "{0} stock strikes in a row did not lower the source's HP"),
            ("harvest.striking_the_obstacle_with_my_own_tool_using_the", "Бью препятствие собственным инструментом штатной атакой", "Striking the obstacle with my own tool using the stock attack"),
            ("harvest.swim_cannot", "я не умею плавать", "I cannot swim"),
            ("harvest.swim_danger", "рядом опасность", "danger is near"),
            ("harvest.swim_deep_sea", "там открытое море", "it is open sea there"),
            ("harvest.swim_not_allowed", "заплыв не разрешён", "the swim is not allowed"),
            ("harvest.swim_return_loaded", "обратно с грузом не доплыву даже с полной выносливостью", "I could not swim back with the load even with full stamina"),
            ("harvest.swim_serpent", "рядом морской змей", "a sea serpent is near"),
            ("harvest.swim_site_in_water", "источник стоит в глубокой воде: оттуда не работают", "the source stands in deep water: I cannot work from there"),
            ("harvest.swim_too_far", "заплыв слишком длинный для моей выносливости", "the swim is too long for my stamina"),
            ("harvest.task_saved_up_to_actually_picked_up_units_within", "Поручение сохранено: {0}, до {1} фактически подобранных единиц в радиусе {2} м. Нужен подходящий исправный инструмент в моём инвентаре.{3}", "Task saved: {0}, up to {1} actually picked-up units within {2} m. I need a suitable, undamaged tool in my inventory.{3}"),
            ("harvest.the_ai_helper_is_unavailable", "помощник ИИ недоступен", "the AI helper is unavailable"),
            ("harvest.the_current_harvest_command_is_not_confirmed", "Текущая команда добычи не подтверждена", "The current harvest command is not confirmed"),
            ("harvest.the_current_native_target_is_confirmed", "Текущая нативная цель подтверждена", "The current native target is confirmed"),
            ("harvest.the_escort_and_the_exact_task_conditions_were", "Сопровождение и точные условия задачи не подтвердились вместе.", "The escort and the exact task conditions were not confirmed together."),
            ("harvest.the_filter_is_saved_the_permission_to_start_is", "Фильтр сохранён, разрешение запуска пока не подтверждено.", "The filter is saved, the permission to start is not confirmed yet."),
            ("harvest.the_filter_was_not_confirmed_by_a_save_gathering", "Фильтр не подтверждён сохранением; собирать другие вещи запрещено.", "The filter was not confirmed by a save; gathering other items is forbidden."),
            ("harvest.the_game_catalog_is_not_ready_yet", "каталог игры ещё не готов", "the game catalog is not ready yet"),
            ("harvest.the_game_catalog_is_not_ready_yet_harvesting_was", "Каталог игры ещё не готов; добыча не начата.", "The game catalog is not ready yet; harvesting was not started."),
            ("harvest.the_game_item_or_the_gathering_journal_is", "Игровой предмет или журнал сбора недоступен; новый сбор не начат.", "The game item or the gathering journal is unavailable; new gathering was not started."),
            ("harvest.the_gathering_command_is_accepted_but_the", "Команда сбора принята, но исходный фильтр добычи не подтверждён; действия удержаны.", "The gathering command is accepted, but the original harvest filter is not confirmed; actions are held."),
            ("harvest.the_gathering_filter_waits_for_confirmation", "Фильтр сбора ожидает подтверждения", "The gathering filter waits for confirmation"),
            ("harvest.the_gathering_limit_was_not_saved_actions_are", "Ограничение сбора не сохранено; действия удержаны.", "The gathering limit was not saved; actions are held."),
            ("harvest.the_gathering_owner_is_unavailable", "Владелец сбора недоступен", "The gathering owner is unavailable"),
            ("harvest.the_harvest_target_changed_or_left_the_set", "Цель добычи изменилась или вышла из заданного радиуса", "The harvest target changed or left the set radius"),
            ("harvest.the_harvest_task_is_not_fully_confirmed_actions", "Поручение добычи подтверждено не полностью; действия удержаны, данные сохранены: {0}", "The harvest task is not fully confirmed; actions are held, the data is saved: {0}"),
            ("harvest.the_harvest_task_is_written_but_the_permission", "Поручение добычи записано, разрешение работы пока не подтверждено.", "The harvest task is written, but the permission to work is not confirmed yet."),
            ("harvest.the_harvest_task_waits_for_the_save_to_be", "Поручение добычи ожидает подтверждения сохранения", "The harvest task waits for the save to be confirmed"),
            ("harvest.the_harvesting_area_is_not_yet_confirmed_by_the", "Область добычи ещё не подтверждена существующим журналом сбора", "The harvesting area is not yet confirmed by the existing gathering journal"),
            ("harvest.the_harvesting_progress_needs_reconciling", "Прогресс добычи требует сверки", "The harvesting progress needs reconciling"),
            ("harvest.the_local_harvest_scene_is_not_ready_yet", "Локальная сцена добычи ещё не готова", "The local harvest scene is not ready yet"),
            ("harvest.the_local_harvest_search_was_stopped", "Локальный поиск добычи остановлен: {0}", "The local harvest search was stopped: {0}"),
            ("harvest.the_local_search_is_incomplete_the_buffer_of", "; локальный поиск неполный: заполнен буфер 2048 коллайдеров", "; the local search is incomplete: the buffer of 2048 colliders is full"),
            ("harvest.the_local_search_is_incomplete_the_buffer_of_2", "Локальный поиск неполный: заполнен буфер 2048 коллайдеров; отсутствие ресурса не подтверждено", "The local search is incomplete: the buffer of 2048 colliders is full; the absence of the resource is not confirmed"),
            ("harvest.the_local_search_is_incomplete_the_collider", "Локальный поиск неполный: заполнен буфер коллайдеров; отсутствие ресурса не подтверждено", "The local search is incomplete: the collider buffer is full; the absence of the resource is not confirmed"),
            ("harvest.the_native_target_check_was_stopped", "Проверка нативной цели остановлена: {0}", "The native target check was stopped: {0}"),
            ("harvest.the_native_target_or_its_parameters_changed", "Нативная цель или её параметры изменились", "The native target or its parameters changed"),
            ("harvest.the_new_command_was_not_saved_gathering_is_held", "Новая команда не сохранена; сбор удержан.", "The new command was not saved; gathering is held."),
            ("harvest.the_next_recheck_in_s", "; ближайшая повторная проверка через {0} с", "; the next recheck in {0} s"),
            ("harvest.the_old_filter_was_not_replaced_actions_are_held", "Старый фильтр не заменён; действия удержаны.", "The old filter was not replaced; actions are held."),
            ("harvest.the_original_harvest_task_is_not_confirmed", "Исходное поручение добычи не подтверждено", "The original harvest task is not confirmed"),
            ("harvest.the_owner_of_the_harvest_task_is_unavailable", "Владелец поручения добычи недоступен", "The owner of the harvest task is unavailable"),
            ("harvest.the_physical_strike_point_is_not_confirmed", "Физическая точка удара не подтверждена", "The physical strike point is not confirmed"),
            ("harvest.the_position_is_unreachable_trying_another", "Позиция недостижима; пробую другую позицию вокруг источника ({0})", "The position is unreachable; trying another position around the source ({0})"),
            ("harvest.the_saved_gathering_filter_needs_reconciling", "Сохранённый фильтр сбора требует сверки; подбор всего подряд запрещён", "The saved gathering filter needs reconciling; picking up everything is forbidden"),
            ("harvest.the_search_for_another_harvest_target_was", "Поиск другой цели добычи остановлен: {0}", "The search for another harvest target was stopped: {0}"),
            ("harvest.the_selected_resource_amount_or_radius_was_not", "Выбранный ресурс, количество или радиус не подтвердились сохранением.", "The selected resource, amount or radius was not confirmed by a save."),
            ("harvest.the_start_is_not_confirmed", "Запуск не подтверждён: {0}.", "The start is not confirmed: {0}."),
            ("harvest.the_start_of_gathering_is_not_confirmed_yet", "Запуск сбора пока не подтверждён.", "The start of gathering is not confirmed yet."),
            ("harvest.the_stock_strike_is_not_allowed", "штатный удар не разрешён: {0}", "the stock strike is not allowed: {0}"),
            ("harvest.the_stock_swing_path_keeps_being_rejected", "штатная траектория удара раз за разом отклоняется", "the stock swing path keeps being rejected"),
            ("harvest.the_strike_at_the_obstacle_is_not_allowed_yet", "Удар по препятствию пока не разрешён", "The strike at the obstacle is not allowed yet"),
            ("harvest.the_strike_at_the_obstacle_was_interrupted_the", "Удар по препятствию прерван: команда, инструмент или источник изменились", "The strike at the obstacle was interrupted: the command, tool or source changed"),
            ("harvest.the_swing_path_has_been_occupied_for_s_already", "Траектория удара занята ({0}) уже {1} с", "The swing path has been occupied ({0}) for {1} s already"),
            ("harvest.the_target_is_not_confirmed_by_the_check_right", "цель не подтверждается проверкой сразу после выбора: {0}", "the target is not confirmed by the check right after the choice: {0}"),
            ("harvest.the_task_was_not_accepted_gathering_is_held", "Поручение не принято; сбор удержан до новой команды.", "The task was not accepted; gathering is held until a new command."),
            ("harvest.the_weather_or_the_safety_of_the_spot_does_not", "Погода или безопасность участка пока не разрешают добычу: {0}", "The weather or the safety of the spot does not allow harvesting yet: {0}"),
            ("harvest.there_is_no_known_source_to_harvest_with_a_tool", "Нет известного источника для добычи инструментом.", "There is no known source to harvest with a tool."),
            ("harvest.this_item_is_harvested_with_a_tool_choose", "Этот предмет добывается инструментом: выбери «Добыть инструментом».", "This item is harvested with a tool: choose \"Harvest with a tool\"."),
            ("harvest.this_item_is_picked_by_hand_not_with_a_tool", "Этот предмет собирается руками, а не инструментом: выбери «Собрать готовое».", "This item is picked by hand, not with a tool: choose \"Gather ready resources\"."),
            ("harvest.trial_strike_the_stock_check_found_no_clear_path", "Пробный удар {0}/{1}: штатная проверка не нашла чистой траектории, но источник в досягаемости инструмента — бью, как игрок", "Trial strike {0}/{1}: the stock check found no clear path, but the source is within reach of the tool — striking like a player"),
            ("harvest.waiting_stands_in_the_swing_path_s_i_am_not", "Жду: {0} стоит в траектории удара ({1} с); источник не блокирую", "Waiting: {0} stands in the swing path ({1} s); I am not blocking the source"),
            ("harvest.walking_to_another_position_around_the_source", "{0}: иду на другую позицию вокруг источника", "{0}: walking to another position around the source"),
            ("harvest.walking_to_source_physically_picked_up", "Иду к источнику {0}; физически подобрано {1}/{2}", "Walking to source {0}; physically picked up {1}/{2}"),
        ];
    }
}
