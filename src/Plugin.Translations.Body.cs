/*
 * Registers the built-in Russian and English texts for companion status lines, refusals, death
 * notices, gathering progress and combat decisions. Register walks the Rows table in array order
 * and hands each row's key, Russian text and English text to
 * CompanionLocalization.RegisterDefaults. The table is the only state here, and nothing in this
 * class reads or changes it after it is built. Every key starts with "body." and the rest is the
 * start of the English text in snake case, cut short, so a key can be traced back to its wording.
 */
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Holds no instance state, only the shared Rows table. The table is filled by the static field
    /// initializer, and that runs before Register first reads Rows.
    /// </summary>
    internal static class PluginTextBodyTranslationDefaults
    {
        /// <summary>
        /// Sends every row to CompanionLocalization.RegisterDefaults in table order, one call per
        /// row. It does not check keys or texts, so any duplicate or blank entry goes through
        /// unchanged. For example, the row with key "body.following_you" becomes
        /// RegisterDefaults("body.following_you", "Иду за тобой{0}{1}", "Following you{0}{1}").
        /// With an empty table the loop does nothing and no texts are registered.
        /// </summary>
        internal static void Register()
        {
            // Deconstruction takes the tuple fields by position, so the element order Key, Ru, En
            // in Rows must match key, ru, en here. Swapping the two text columns in a row would
            // register the Russian text as English without any error.
            foreach ((string key, string ru, string en) in Rows)
                CompanionLocalization.RegisterDefaults(key, ru, en);
        }
        
        /// <summary>
        /// Each row is key, Russian text, English text, and the rows are kept in alphabetical key
        /// order so that one is easy to find. In every row both languages carry the same numbered
        /// placeholders, {0} up to {1}, because one set of arguments fills whichever text is
        /// chosen. Some texts are fragments with a leading ", " (the gathering and pickup notes),
        /// and that separator is part of the text, so trimming it would run words together.
        /// readonly stops the field from being pointed at another array, but the array's entries
        /// can still be replaced.
        /// </summary>
        internal static readonly (string Key,string Ru,string En)[] Rows={
            ("body.a_strike_is_still_in_progress_the_next_one_is","Удар ещё идёт; следующий удар пока не открыт","A strike is still in progress; the next one is not open yet"),
            ("body.an_ally_stands_in_the_strike_zone_the_strike_is","Союзник стоит в зоне удара: удар задержан","An ally stands in the strike zone: the strike is delayed"),
            ("body.another_companion","другой напарник","another companion"),
            ("body.another_harvest_source","другой источник добычи","another harvest source"),
            ("body.attack_interrupted_the_target_died_or_there_is","Атака прервана: цель погибла или между нами препятствие","Attack interrupted: the target died or there is an obstacle between us"),
            ("body.building_or_plant","постройка или посадка","building or plant"),
            ("body.cancelling_is_unavailable_in_the_current_state","Отмена недоступна в текущем состоянии.","Cancelling is unavailable in the current state."),
            ("body.changing_the_tool_waits_for_the_stock_attack_to","Смена инструмента ждёт завершения штатной атаки","Changing the tool waits for the stock attack to finish"),
            ("body.changing_weapon_the_bow_draw_is_dropped","Меняю оружие: натяжение лука брошено","Changing weapon: the bow draw is dropped"),
            ("body.chopping_needs_a_working_axe_of_my_own_of_level","Для рубки нужен собственный исправный топор уровня {0}{1}","Chopping needs a working axe of my own of level {0}{1}"),
            ("body.closed_area_of_the_same_source","закрытая область этого же источника","closed area of the same source"),
            ("body.come_to_me_to_change_the_permission_for","Подойди ко мне, чтобы изменить разрешение на попутный сбор.","Come to me to change the permission for gathering on the way."),
            ("body.companion","напарник","companion"),
            ("body.continuing_the_physical_return_after_the","Продолжаю физический возврат после прерванной разведки; открытия сохранены.","Continuing the physical return after the interrupted scouting; discoveries are saved."),
            ("body.continuing_the_previous_gathering_with_the_saved","Продолжаю прежний сбор с сохранёнными местом и количеством; квота не начинается заново.","Continuing the previous gathering with the saved place and amount; the quota does not start over."),
            ("body.continuing_the_saved_building_plan_with_a","Продолжаю сохранённый строительный план с физической проверкой уже размещённых частей.","Continuing the saved building plan with a physical check of the parts already placed."),
            ("body.dead_an_unfinished_item_operation_is_not","Погиб. Незавершённая операция с вещами ещё не сверена, рюкзак не тронут; повторяю сам: {0}","Dead. An unfinished item operation is not reconciled yet, the backpack is untouched; retrying on my own: {0}"),
            ("body.dead_by_the_commander_s_decision_the_body_is","Погиб. По решению командира тело оставлено архивом вместе с нечитаемым рюкзаком; ничего не удалено","Dead. By the commander's decision the body is left to the archive together with an unreadable backpack; nothing was deleted"),
            ("body.dead_some_items_could_not_be_laid_out_the_items","Погиб. Часть предметов не удалось выложить; имущество сохранено в этом объекте","Dead. Some items could not be laid out; the items are saved in this object"),
            ("body.dead_the_body_archive_is_not_written_yet_the","Погиб. Архив тела ещё не записан: объект и рюкзак оставлены, повторяю","Dead. The body archive is not written yet: the object and the backpack are left, retrying"),
            ("body.dead_the_body_is_left_to_the_archive_together","Погиб. Тело оставлено архивом вместе с нечитаемым рюкзаком; ничего не удалено","Dead. The body is left to the archive together with an unreadable backpack; nothing was deleted"),
            ("body.dead_the_saved_state_is_not_confirmed_the_object","Погиб. Сохранённое состояние не подтверждено: объект и исходные данные оставлены, повторяю сам: {0}","Dead. The saved state is not confirmed: the object and the original data are left, retrying on my own: {0}"),
            ("body.defending_with_the_stock_game_attack","Защищаюсь штатной игровой атакой","Defending with the stock game attack"),
            ("body.dense_area_the_additional_stock_scan_of","Плотная область: дополнительный штатный обзор персонажей переполнен","Dense area: the additional stock scan of characters overflowed"),
            ("body.dense_area_the_path_of_the_stock_strike_cannot","Плотная область: траекторию штатного удара нельзя подтвердить полностью","Dense area: the path of the stock strike cannot be fully confirmed"),
            ("body.dense_area_the_second_additional_stock_scan_of","Плотная область: второй дополнительный штатный обзор персонажей переполнен","Dense area: the second additional stock scan of characters overflowed"),
            ("body.drawing_the_bow_spending_my_own_stamina","Натягиваю лук; расходую собственную выносливость","Drawing the bow; spending my own stamina"),
            ("body.following_and_the_previous_gathering_quota_are","Следование и прежняя квота сбора сохранены.","Following and the previous gathering quota are kept."),
            ("body.following_is_accepted_gathering_is_unchanged","Следование принято, сбор не изменён: {0}","Following is accepted, gathering is unchanged: {0}"),
            ("body.following_you","Иду за тобой{0}{1}","Following you{0}{1}"),
            ("body.foreign_object","чужой объект","foreign object"),
            ("body.gathering_wild_resources_within_the_agreed_quota",", собираю дикорастущие ресурсы в пределах согласованной квоты. {0}",", gathering wild resources within the agreed quota. {0}"),
            ("body.harvesting_interrupted_the_command_tool_or","Добыча прервана: команда, инструмент или источник изменились","Harvesting interrupted: the command, tool or source changed"),
            ("body.i_cannot_pay_for_a_strike_and_i_am_being_hit","Удар не оплатить, а меня бьют: отхожу","I cannot pay for a strike and I am being hit: stepping away"),
            ("body.i_have_a_tool_of_my_own_but_its_stock_attack_or","Собственный инструмент есть, но его штатная атака или нативное происхождение пока не подтверждены","I have a tool of my own, but its stock attack or native origin is not confirmed yet"),
            ("body.i_have_no_working_tool_of_my_own_of_the_needed","Нет собственного исправного инструмента нужного типа и уровня","I have no working tool of my own of the needed type and level"),
            ("body.item_loading_failed","Сбой загрузки имущества: {0}","Item loading failed: {0}"),
            ("body.keeping_stamina_for_defense_and_retreat_skills","Сохраняю выносливость для защиты и отхода; навыки должны быть подтверждены","Keeping stamina for defense and retreat; skills must be confirmed"),
            ("body.loading_the_crossbow_my_own_reload_function","Заряжаю арбалет: собственная функция перезарядки, трачу выносливость и время {0} с","Loading the crossbow: my own reload function, spending stamina and {0} s of time"),
            ("body.mining_needs_a_working_pickaxe_of_my_own_of","Для добычи нужна собственная исправная кирка уровня {0}","Mining needs a working pickaxe of my own of level {0}"),
            ("body.my_own_tool_could_not_be_equipped_the_stock_way","Собственный инструмент не удалось штатно экипировать","My own tool could not be equipped the stock way"),
            ("body.no_suitable_ammunition","Нет подходящих боеприпасов","No suitable ammunition"),
            ("body.not_enough_stamina_for_the_draw_and_a_safe_shot","Недостаточно сил для натяжения и безопасного выстрела","Not enough stamina for the draw and a safe shot"),
            ("body.nutrition_initialization_failed_the_original","Инициализация питания не выполнена; исходные данные сохранены","Nutrition initialization failed; the original data is kept"),
            ("body.out_of_reach_obstacle","вне досягаемости","out of reach"),
            ("body.picking_up_available_items_on_the_way",", подбираю доступные вещи на пути",", picking up available items on the way"),
            ("body.player","игрок","player"),
            ("body.player_character","персонаж-игрок","player character"),
            ("body.raw_final_sp_spending_not_confirmed","{0}; raw/final расход SP не подтверждён","{0}; raw/final SP spending not confirmed"),
            ("body.received_one_real_unit_of_the_item","Получена одна настоящая единица предмета: {0}","Received one real unit of the item: {0}"),
            ("body.resting_my_own_stamina_and_the_stock_strike_cost","Отдыхаю: собственная выносливость и штатная цена удара должны оставить резерв","Resting: my own stamina and the stock strike cost must leave a reserve"),
            ("body.resuming_is_unavailable_in_the_current_state","Возобновление недоступно в текущем состоянии.","Resuming is unavailable in the current state."),
            ("body.saving_strength_for_a_roll_the_enemy_s_blow_is","Берегу силы на кувырок: удар противника опасен, отхожу перевести дух","Saving strength for a roll: the enemy's blow is dangerous, stepping back to catch my breath"),
            ("body.scouting_cancelled_discoveries_saved_now","Исследование отменено, открытия сохранены; теперь физически возвращаюсь к началу маршрута.","Scouting cancelled, discoveries saved; now physically returning to the start of the route."),
            ("body.skills_are_not_ready_for_the_draw","Навыки не готовы для натяжения","Skills are not ready for the draw"),
            ("body.skills_are_not_ready_item_spending_and_active","Навыки не готовы; расход предметов и активные действия удержаны: {0}","Skills are not ready; item spending and active actions are held: {0}"),
            ("body.skills_were_not_loaded_actions_held","Навыки не загружены; действия удержаны: {0}","Skills were not loaded; actions held: {0}"),
            ("body.skills_were_not_restored_actions_held","Навыки не восстановлены; действия удержаны: {0}","Skills were not restored; actions held: {0}"),
            ("body.sp_price_not_confirmed_invalid_shared_rate_or","Цена SP не подтверждена: некорректный общий rate или физический SP; активные расходы удержаны","SP price not confirmed: invalid shared rate or physical SP; active spending held"),
            ("body.sp_spending_refused_invalid_raw_price_shared","Расход SP отказан: некорректная raw цена, общий world rate, ресурсы или владелец","SP spending refused: invalid raw price, shared world rate, resources or owner"),
            ("body.strike_held","Удар удержан: в штатной траектории есть препятствие, земля, персонаж или чужой объект; препятствие: {0} «{1}»","Strike held: the stock path contains an obstacle, the ground, a character or a foreign object; obstacle: {0} \"{1}\""),
            ("body.striking_an_ally_is_forbidden","Удар по своему запрещён","Striking an ally is forbidden"),
            ("body.striking_with_my_own_tool_using_the_stock_attack","Бью собственным инструментом штатной атакой; количество зачтётся только после физического подбора","Striking with my own tool using the stock attack; the amount counts only after the physical pickup"),
            ("body.striking_with_the_tool_s_overhead_blow_a","Бью верхним ударом инструмента (вторичная штатная атака): первичный удар до этого источника не достаёт; количество зачтётся только после физического подбора","Striking with the tool's overhead blow (a secondary stock attack): the primary strike does not reach this source; the amount counts only after the physical pickup"),
            ("body.task_interrupted_by_command","Поручение прервано другой командой","Task interrupted by another command"),
            ("body.task_interrupted_prefix","Поручение прервано","Task interrupted"),
            ("body.terrain_obstacle","земля до источника","ground before the source"),
            ("body.the_attack_is_forbidden_by_the_state_of_the","Атака запрещена состоянием исполнителя, уклонением или незавершённым журналом имущества","The attack is forbidden by the state of the executor, a dodge or an unfinished item journal"),
            ("body.the_bow_draw_is_unavailable","Натяжение лука недоступно","The bow draw is unavailable"),
            ("body.the_cancel_was_not_accepted","Отмена не принята.","The cancel was not accepted."),
            ("body.the_companion_s_owner_was_changed_by_a_handover","Владелец напарника изменён передачей: {0}","The companion's owner was changed by a handover: {0}"),
            ("body.the_crossbow_is_loaded_by_my_own_reload_function","Арбалет заряжен (моей собственной функцией перезарядки); стреляю штатной атакой","The crossbow is loaded (by my own reload function); firing with the stock attack"),
            ("body.the_crossbow_is_not_loaded_waiting_for_the","Арбалет не заряжен: жду начала перезарядки (собственная функция перезарядки)","The crossbow is not loaded: waiting for the reload to start (my own reload function)"),
            ("body.the_draw_needs_unsupported_eitr_or_has_an","Натяжение требует неподдержанного эйтра или имеет некорректную цену/шаг времени","The draw needs unsupported eitr or has an invalid price/time step"),
            ("body.the_equipment_is_not_confirmed_by_the_owner_s","Экипировка не подтверждена сохранением владельца","The equipment is not confirmed by the owner's save"),
            ("body.the_follow_command_was_not_accepted","Команда следования не принята.","The follow command was not accepted."),
            ("body.the_gathering_module_is_missing","Модуль сбора отсутствует","The gathering module is missing"),
            ("body.the_harvest_strike_is_not_allowed_yet","Удар добычи пока не разрешён","The harvest strike is not allowed yet"),
            ("body.the_inventory_is_too_large_to_save","Инвентарь слишком большой для сохранения","The inventory is too large to save"),
            ("body.the_item_handover_is_still_protected_by_the","Передача имущества ещё защищена журналом; отмена возможна после проверки текущей операции.","The item handover is still protected by the journal; cancelling is possible after the current operation is checked."),
            ("body.the_native_raw_final_attack_price_is_not","Нативная raw/final цена атаки не подтверждена","The native raw/final attack price is not confirmed"),
            ("body.the_owner_or_the_shared_rate_changed_before_the","Владелец или общий rate изменился до реального расхода натяжения","The owner or the shared rate changed before the actual draw spending"),
            ("body.the_saved_task_is_resumed_the_executor_will","Сохранённое поручение возобновлено. Фактический результат проверит исполнитель.","The saved task is resumed. The executor will check the actual result."),
            ("body.the_source_is_still_outside_the_stock_radius_or","Источник пока вне штатного радиуса или направления удара","The source is still outside the stock radius or direction of the strike"),
            ("body.the_stock_attack_has_not_started_yet_animation","Штатная атака пока не началась: анимация или условия оружия","The stock attack has not started yet: animation or weapon conditions"),
            ("body.the_stock_harvest_attack_is_missing","Штатная атака добычи отсутствует","The stock harvest attack is missing"),
            ("body.the_stock_strike_animation_is_not_allowed_yet","Штатная анимация удара ещё не разрешена","The stock strike animation is not allowed yet"),
            ("body.the_stock_strike_origin_bone_is_missing","Штатная кость начала удара отсутствует","The stock strike origin bone is missing"),
            ("body.the_stock_strike_path_touches_only_the_confirmed","Штатная траектория касается только подтверждённого источника","The stock strike path touches only the confirmed source"),
            ("body.the_supply_task_is_resumed_from_the_confirmed","Хозяйственное поручение возобновлено с подтверждённого этапа; выполнение ещё не завершено.","The supply task is resumed from the confirmed stage; it is not finished yet."),
            ("body.the_task_is_cancelled_confirmed_items_and","Поручение отменено; подтверждённые предметы и уже выполненные действия сохранены.","The task is cancelled; confirmed items and actions already done are saved."),
            ("body.the_weapon_is_broken","Оружие сломано","The weapon is broken"),
            ("body.there_is_no_saved_construction","Сохранённой стройки нет.","There is no saved construction."),
            ("body.there_is_no_saved_route","Сохранённого маршрута нет.","There is no saved route."),
            ("body.there_is_no_saved_task_that_can_be_continued_now","Нет сохранённого поручения, которое сейчас можно продолжить.","There is no saved task that can be continued now."),
            ("body.this_weapon_needs_an_unsupported_reload_eitr_or","Это оружие требует неподдержанной перезарядки, эйтра или расхода здоровья","This weapon needs an unsupported reload, eitr or health cost"),
            ("body.unidentified_object","неопознанный объект","unidentified object"),
            ("body.waiting","Ожидаю","Waiting"),
        };
    }
}
