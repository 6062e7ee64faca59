/*
 * Supplies the default bilingual wording for replies to player orders: capability summaries,
 * combat and pursuit rules, building, crafting, food, home point and spawn notices, and refusals
 * when a module or executor is missing. The data sits in Rows as tuples of key, Russian and
 * English text. Register walks Rows in order and passes the three parts of each tuple to
 * CompanionLocalization.RegisterDefaults. The same array object is also listed by
 * PluginTextTranslationDefaults.Tables, and PluginTextTranslationDefaults.Register calls this
 * Register, so changes to Rows are seen through both.
 */
using static Altarex.Valheim.LivingCompanion.CompanionLocalization;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Static and internal, so nothing here is created or disposed. Its only state is the Rows array,
/// built once by the static initializer. Its keys use the "plugin." prefix rather than a name taken
/// from the class.
/// </summary>
internal static class PluginTextOrdersTranslationDefaults
{
    /// <summary>
    /// The two long rows, capabilities_a and capabilities_b, quote example phrases inside their
    /// texts. In the English column the inner quotes are escaped as \" to stay inside the C#
    /// literal, while the Russian column uses «» and needs no escaping. The Ru and En strings of a
    /// row are separate literals and nothing here compares them, so editing one language leaves the
    /// other as it was. The plan_is_prepared row begins with {0} in both languages, so whatever
    /// fills slot 0 comes first: "Shed." gives "Shed. The plan is prepared; ...".
    /// </summary>
    internal static readonly (string Key, string Ru, string En)[] Rows =
    {
        ("plugin.a_dry_route_in_the_nearest_area_with_a_return_is", "Принят сухой маршрут в ближайшей области с возвратом. Новые открытия появятся только после физического прохождения.", "A dry route in the nearest area with a return is accepted. New discoveries will appear only after the physical walk."),
        ("plugin.a_first_strike_is_allowed_only_in_the_visible", "Инициативная атака разрешена только в видимой ближней области и пределах преследования.", "A first strike is allowed only in the visible near area and within the pursuit limits."),
        ("plugin.a_singleplayer_world_and_a_loaded_area_nearby", "Нужен одиночный мир и загруженная местность рядом. В сетевой игре это пока не проверено.", "A singleplayer world and a loaded area nearby are needed. This has not been tested in multiplayer yet."),
        ("plugin.capabilities_a", "Хожу с тобой: «за мной», «жди тут», «охраняй этот дом», «иди домой», «ты где». Добываю: «собери 10 кремня», «сруби 10 дерева», «сруби 100 дерева и доставь в сундук» — набираю полный рюкзак и ношу в разрешённый сундук; «что с целью», «отмени цель». Хозяйство: «можешь вести огород здесь», «посади семена», «собери урожай», «складывай в этот сундук», «отсортируй сундуки», «почини инструменты». Стройка после твоего подтверждения: «построй навес», «построй небольшой дом». Бой: защищаю тебя и себя; «разрешаю атаковать первым», «не атакуй первым», «отступаем». Разведка: «осмотри окрестности в радиусе 64 м», «что нашёл», «дай мне свою карту».", "I walk with you: \"follow me\", \"wait here\", \"guard the house\", \"go home\", \"where are you\". I harvest: \"gather 10 flint\", \"chop 10 wood\", \"collect 100 wood and deliver it to the chest\" - I fill my whole pack and carry it to a permitted chest; \"goal status\", \"cancel the goal\". Household: \"you may tend a garden here\", \"plant seeds\", \"harvest the crops\", \"store things in this chest\", \"sort my chests\", \"repair the tools\". Building after your confirmation: \"build a house 6 by 8\", \"build a workshop\". Combat: I protect you and myself; \"you may attack first\", \"do not attack first\", \"retreat\". Scouting: \"survey the surroundings within 64 m\", \"what did you find\", \"give me your map\"."),
        ("plugin.capabilities_b", "Вещи из рук в руки: «дай мне топор», «возьми мою руду». Порталы: «иди в портал», «иди через портал домой». Большие цели, когда скажешь «разрешаю кампании»: «сделай бронзовый топор», «победи Эйктюра» — сам составлю план по шагам. Распорядок: «можешь отдыхать дома ночью», «ешь сам когда голоден», «пора спать». Можно несколько дел подряд: «сруби 20 дерева, потом иди домой». Если я стою без дела, спроси «почему стоишь». Не всё из этого уже проверено в настоящей игре — что проверено, написано в инструкции мода.", "Items hand to hand: open me with E and use the Inventory tab. Portals: \"go through the portal\", \"go home through the portal\". Big goals once you say \"allow campaigns\": \"craft a bronze axe\", \"kill Eikthyr\" - I make a step-by-step plan myself. Routine: \"you may rest at home at night\", \"eat on your own when hungry\", \"go to sleep\". Several tasks in a row are possible: \"chop 20 wood, then go home\". If I stand idle, ask \"why are you standing still\". Not all of this has been tested in the real game yet - what has been is written in the mod manual."),
        ("plugin.crafting_is_not_allowed_or_the_queue_is", "Изготовление не разрешено или очередь недоступна. Сначала выбери конкретное разрешение в меню хозяйства.", "Crafting is not allowed or the queue is unavailable. First choose a specific permission in the supplies menu."),
        ("plugin.i_do_not_attack_first_self_defense_and_defense", "Не нападаю первым. Самооборона и защита от видимой атаки на тебя разрешены.", "I do not attack first. Self-defense and defense against a visible attack on you are allowed."),
        ("plugin.i_do_not_pursue_threats_beyond_the_allowed_zone", "Не преследую угрозы дальше разрешённой зоны около тебя или точки охраны.", "I do not pursue threats beyond the allowed zone around you or the guard point."),
        ("plugin.one_unit_of_my_own_food_was_actually_eaten", "Действительно съедена одна единица собственной еды.", "One unit of my own food was actually eaten."),
        ("plugin.the_agreed_building_plan_is_accepted_the_parts", "Согласованный строительный план принят. Части будут размещаться физически с расходом настоящих материалов; завершение ещё не подтверждено.", "The agreed building plan is accepted. The parts will be placed physically, spending real materials; the completion is not confirmed yet."),
        ("plugin.the_building_module_is_unavailable", "Модуль стройки недоступен.", "The building module is unavailable."),
        ("plugin.the_combat_executor_is_unavailable", "Боевой исполнитель недоступен.", "The combat executor is unavailable."),
        ("plugin.the_combat_rule_is_unchanged", "Правило боя не изменено.", "The combat rule is unchanged."),
        ("plugin.the_command_is_accepted_completion_is_confirmed", "Команда принята; завершение подтверждается только действиями в мире.", "The command is accepted; completion is confirmed only by actions in the world."),
        ("plugin.the_companion_appeared_with_an_empty_inventory", "Напарник появился с пустым инвентарём. Подойди и нажми E.", "The companion appeared with an empty inventory. Come close and press E."),
        ("plugin.the_crafting_chain_module_is_unavailable", "Модуль цепочки изготовления недоступен.", "The crafting chain module is unavailable."),
        ("plugin.the_crafting_task_is_accepted_i_will_check_the", "Поручение изготовления принято. Проверю настоящие материалы и условия; результат ещё не создан.", "The crafting task is accepted. I will check the real materials and conditions; the result is not created yet."),
        ("plugin.the_home_point_is_saved_at_my_actual_place", "Домашняя точка сохранена на моём фактическом месте.", "The home point is saved at my actual place."),
        ("plugin.the_plan_is_prepared_no_materials_or_structures", "{0} План подготовлен; материалы и конструкции ещё не изменены. Нужно отдельное подтверждение стройки.", "{0} The plan is prepared; no materials or structures have been changed yet. A separate confirmation of the construction is needed."),
        ("plugin.the_pursuit_rule_is_unchanged", "Правило преследования не изменено.", "The pursuit rule is unchanged."),
        ("plugin.the_repair_module_is_unavailable", "Модуль ремонта недоступен.", "The repair module is unavailable."),
        ("plugin.the_reports_module_is_unavailable", "Модуль докладов недоступен.", "The reports module is unavailable."),
        ("plugin.the_scouting_module_is_unavailable", "Модуль разведки недоступен.", "The scouting module is unavailable."),
        ("plugin.there_is_no_agreed_plan", "Согласованного плана нет.", "There is no agreed plan."),
        ("plugin.there_is_no_suitable_allowed_food_or_the_food", "Подходящей разрешённой еды нет или пищевой слот ещё нельзя обновить.", "There is no suitable allowed food, or the food slot cannot be refreshed yet."),
        ("plugin.this_character_already_has_a_companion_in_the", "У этого персонажа уже есть напарник в мире. Повторная копия не создана.", "This character already has a companion in the world. A second copy was not created."),
        ("plugin.this_intent_has_no_physical_executor_connected", "Это намерение пока не имеет подключённого физического исполнителя; задача не принята.", "This intent has no physical executor connected yet; the task was not accepted."),
    };

    /// <summary>
    /// Nothing here records that the method already ran, so each call passes every row again. How a
    /// key that is already known gets treated is decided inside RegisterDefaults.
    /// </summary>
    internal static void Register()
    {
        // A foreach over an array visits elements by index from 0, so registration order matches
        // the source order of the rows.
        foreach (var row in Rows)
        {
            // The tuple elements are read by the names Key, Ru and En declared on the array type.
            // Swapping the Ru and En columns in a row would still compile but would register each
            // text under the wrong language.
            RegisterDefaults(row.Key, row.Ru, row.En);
        }
    }
}
