/*
 * Supplies the built-in Russian and English texts for combat and dodge messages and feeds them
 * into CompanionLocalization. The texts live in one static table of key, Russian and English
 * triples. Register walks that table and passes each triple to
 * CompanionLocalization.RegisterDefaults, so the table is the only state and Register the only
 * entry point. Many entries are fragments or composite-format templates whose {n} placeholders
 * callers fill. Several fragments start with a space or a comma so they can be appended to another
 * message.
 */
namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Being a static class, it can't be instantiated and holds nothing but Rows. Calling Register more
/// than once sends the same triples again, and CompanionLocalization.RegisterDefaults decides how
/// repeated keys are handled.
/// </summary>
internal static class PluginTextCombatTranslationDefaults
{
    /// <summary>
    /// Makes one RegisterDefaults call per row, in array order. Rows is a static field with an
    /// initializer, and the runtime runs that initializer before Register first reads the field. So
    /// the loop sees the full table even though the field is declared below this method.
    /// </summary>
    internal static void Register()
    {
        // A foreach over an array goes from index 0 to the last element. Each element is a value
        // tuple, so row is a copy, and reading its named parts Key, Russian and English allocates
        // nothing.
        foreach (var row in Rows)
        {
            // The argument order is key, then Russian, then English, matching the tuple layout.
            // All three are strings, so swapping the last two would still compile and would
            // register each text under the other language.
            CompanionLocalization.RegisterDefaults(row.Key, row.Russian, row.English);
        }
    }

    /// <summary>
    /// In the shown rows, each key is combat. followed by the opening words of the English text,
    /// lowercased, with punctuation dropped and words joined by underscores. Clashing slugs get a
    /// suffix: " [edge +x]" and " [edge -x]" both reduce to edge_x, so the second key is
    /// combat.edge_x_2. In every row both languages use the same placeholder indices;
    /// combat.path_footing_is_not_observed_height_normal_y takes {0} to {4} in each, so one
    /// argument list formats either language. Decimal marks are literal text: 5,5 in Russian and
    /// 5.5 in English.
    /// </summary>
    internal static readonly (string Key, string Russian, string English)[] Rows = new (string, string, string)[]
    {
        ("combat.a_native_animation_without_an_accepted_physical", "Нативная анимация без принятого физического маршрута не разрешает перемещение", "A native animation without an accepted physical route does not allow movement"),
        ("combat.a_physical_obstacle_occupies_the_passage", "проход занимает физическое препятствие: {0}", "a physical obstacle occupies the passage: {0}"),
        ("combat.above", "выше", "above"),
        ("combat.an_unknown_collider_in_the_physical_passage", "неизвестный collider в физическом проходе", "an unknown collider in the physical passage"),
        ("combat.another_character_occupies_the_passage", "проход занимает другой персонаж: {0}{1}", "another character occupies the passage: {0}{1}"),
        ("combat.below", "ниже", "below"),
        ("combat.dodge_a_finite_distance_of_1_5_5_m_and_a_finite", "Уклонение: допустима конечная дистанция 1..5,5 м и конечное направление", "Dodge: a finite distance of 1..5.5 m and a finite direction are allowed"),
        ("combat.dodge_a_living_character_on_dry_footing_is", "Уклонение: нужен живой персонаж на сухой опоре", "Dodge: a living character on dry footing is needed"),
        ("combat.dodge_directions_rejected", "Уклонение: {0} направлений отклонены: {1}", "Dodge: {0} directions rejected: {1}"),
        ("combat.dodge_the_current_capsule_scale_is_invalid", "Уклонение: текущий масштаб капсулы некорректен", "Dodge: the current capsule scale is invalid"),
        ("combat.dodge_the_current_capsule_scale_is_not_allowed", "Уклонение: текущий масштаб капсулы недопустим", "Dodge: the current capsule scale is not allowed"),
        ("combat.dodge_the_current_capsule_sizes_are_not", "Уклонение: текущие размеры капсулы не поддержаны", "Dodge: the current capsule sizes are not supported"),
        ("combat.dodge_the_current_dry_footing_or_the_finite", "Уклонение: текущая сухая опора или конечная физическая позиция потеряна", "Dodge: the current dry footing or the finite physical position is lost"),
        ("combat.dodge_the_current_physical_step_is_outside_the", "Уклонение: текущий физический шаг выходит за ограниченный проход", "Dodge: the current physical step is outside the bounded passage"),
        ("combat.dodge_the_current_vertical_capsule_is_lost", "Уклонение: текущая вертикальная капсула потеряна", "Dodge: the current vertical capsule is lost"),
        ("combat.dodge_the_current_vertical_capsule_of_the", "Уклонение: текущая вертикальная капсула персонажа не подтверждена", "Dodge: the current vertical capsule of the character is not confirmed"),
        ("combat.dodge_the_direction_or_the_loaded_world_is", "Уклонение: направление или загруженный мир недоступны", "Dodge: the direction or the loaded world is unavailable"),
        ("combat.dodge_the_real_capsule_size_position_is_outside", "Уклонение: реальные размеры/позиция капсулы выходят за ограниченный этап", "Dodge: the real capsule size/position is outside the bounded stage"),
        ("combat.dodging_is_unavailable_finite_stamina_or_the", "Уклонение недоступно: конечная выносливость или текущее состояние тела", "Dodging is unavailable: finite stamina or the current state of the body"),
        ("combat.edge_x", " [край +x]", " [edge +x]"),
        ("combat.edge_x_2", " [край -x]", " [edge -x]"),
        ("combat.edge_z", " [край +z]", " [edge +z]"),
        ("combat.edge_z_2", " [край -z]", " [edge -z]"),
        ("combat.fire_fear_area", "поле страха огня", "fire fear area"),
        ("combat.flame", "пламя", "flame"),
        ("combat.footing_edge_drop_slope_up_to_deviation_from_the", "край опоры/обрыв: уклон {0} (до {1}), перепад от плоскости {2} м (до {3})", "footing edge/drop: slope {0} (up to {1}), deviation from the plane {2} m (up to {3})"),
        ("combat.footing_edge_drop_under_part_of_the_capsule_the", "край опоры/обрыв под частью капсулы: нормаль круче допустимой", "footing edge/drop under part of the capsule: the normal is steeper than allowed"),
        ("combat.hearth", ", очаг {0}", ", hearth {0}"),
        ("combat.ledge_drop_on_the_path_height_difference_m_the", "уступ/обрыв на пути: перепад {0} м, склон объясняет {1} м{2}", "ledge/drop on the path: height difference {0} m, the slope explains {1} m{2}"),
        ("combat.local_footing_a_character_is_under_the_point", "локальная опора: под точкой персонаж {0}", "local footing: a character is under the point {0}"),
        ("combat.local_footing_in_fire", "локальная опора в огне ({0})", "local footing in fire ({0})"),
        ("combat.local_footing_in_lava", "локальная опора в лаве", "local footing in lava"),
        ("combat.local_footing_in_water_liquid_level_m_footing_m", "локальная опора в воде (уровень жидкости {0} м, опора {1} м)", "local footing in water (liquid level {0} m, footing {1} m)"),
        ("combat.local_footing_normal_y", "локальная опора: нормаль Y {0} < {1} ({2})", "local footing: normal Y {0} < {1} ({2})"),
        ("combat.local_footing_the_height_map_of_this_area_is_not", "локальная опора: карта высот этой области ещё не построена", "local footing: the height map of this area is not built yet"),
        ("combat.local_footing_the_liquid_level_is_undefined", "локальная опора: уровень жидкости не определён", "local footing: the liquid level is undefined"),
        ("combat.local_footing_the_ray_is_empty_own_passing", "локальная опора: луч пуст (свои {0}, сквозные {1})", "local footing: the ray is empty (own {0}, passing {1})"),
        ("combat.local_footing_the_surface_height_is_not_a_number", "локальная опора: высота поверхности не число", "local footing: the surface height is not a number"),
        ("combat.local_footing_the_surface_normal_is_undefined", "локальная опора: нормаль поверхности не определена ({0}, {1}, {2})", "local footing: the surface normal is undefined ({0}, {1}, {2})"),
        ("combat.no_allowed_point", "нет разрешённой точки", "no allowed point"),
        ("combat.not_a_hearth", ", не очаг", ", not a hearth"),
        ("combat.observed_point_within_m_the_loaded_dry_footing", "Наблюдаемая точка {0}/{1} в пределах {2} м: загруженная сухая опора и весь проход капсулы проверены; движение ещё не выполнялось", "Observed point {0}/{1} within {2} m: the loaded dry footing and the whole capsule passage are checked; no movement has been made yet"),
        ("combat.path_footing_is_not_observed_height_normal_y", "опора пути не наблюдается{0}: высота {1}, нормаль Y {2}, шаг {3} м, жидкость {4}", "path footing is not observed{0}: height {1}, normal Y {2}, step {3} m, liquid {4}"),
        ("combat.point", " (точка {0}/{1})", " (point {0}/{1})"),
        ("combat.rise_descent_of_the_path_m_the_slope_explains_m", "подъём/спуск пути {0} м, склон объясняет {1} м{2}", "rise/descent of the path {0} m, the slope explains {1} m{2}"),
        ("combat.slope_steeper_than_passable", "склон круче проходимого{0}", "slope steeper than passable{0}"),
        ("combat.steps_shorter_than_3_m_and_2_m_were_rejected_too", "{0}; короче 3 м и 2 м тоже отклонены: {1}", "{0}; steps shorter than 3 m and 2 m were rejected too: {1}"),
        ("combat.terrain_higher_than_the_m_step_in_the_capsule", "рельеф выше шага {0} м в проходе капсулы", "terrain higher than the {0} m step in the capsule passage"),
        ("combat.the_actual_animator_has_no_native_dodge_trigger", "Actual animator не содержит native dodge trigger", "The actual animator has no native dodge trigger"),
        ("combat.the_actual_controller_has_no_finite_root_motion", "В actual controller нет конечного root-motion clip с DodgeMortal", "The actual controller has no finite root-motion clip with DodgeMortal"),
        ("combat.the_actual_player_price_controller_root_motion", "Проверены actual Player цена, controller, root motion и DodgeMortal", "The actual Player price, controller, root motion and DodgeMortal are checked"),
        ("combat.the_capsule_buffer_is_saturated", "буфер капсулы насыщен", "the capsule buffer is saturated"),
        ("combat.the_capsule_passage_buffer_is_saturated", "буфер прохода капсулы насыщен", "the capsule passage buffer is saturated"),
        ("combat.the_capsule_passage_crosses_a_liquid_volume", "проход капсулы пересекает объём жидкости", "the capsule passage crosses a liquid volume"),
        ("combat.the_capsule_passage_crosses_fire", "проход капсулы пересекает огонь ({0})", "the capsule passage crosses fire ({0})"),
        ("combat.the_current_area_is_not_physically_loaded", "текущая область физически не загружена", "the current area is not physically loaded"),
        ("combat.the_current_capsule_is_not_at_a_physically", "текущая капсула не находится у физически подтверждённой опоры: низ {0} опоры на {1} м, допуск {2}, нормаль {3}", "the current capsule is not at a physically confirmed footing: the bottom is {0} the footing by {1} m, tolerance {2}, normal {3}"),
        ("combat.the_dodge_direction_is_invalid", "Направление уклонения некорректно", "The dodge direction is invalid"),
        ("combat.the_dodge_direction_is_not_confirmed", "Направление уклонения не подтверждено", "The dodge direction is not confirmed"),
        ("combat.the_dodge_movement_was_stopped_by_a_command_the", "Движение уклонения остановлено командой; анимация не отменена", "The dodge movement was stopped by a command; the animation was not cancelled"),
        ("combat.the_dodge_movement_was_stopped_the_footing_the", "Движение уклонения остановлено: опора, конечный шаг или обследованный бюджет потеряны", "The dodge movement was stopped: the footing, the finite step or the inspected budget is lost"),
        ("combat.the_dodge_movement_was_stopped_the_native", "Движение уклонения остановлено: нативная горизонтальная скорость некорректна", "The dodge movement was stopped: the native horizontal speed is invalid"),
        ("combat.the_dodgemortal_clip_root_motion_exceeds_the", "DodgeMortal clip/root motion выходит за поддержанный предел", "The DodgeMortal clip/root motion exceeds the supported limit"),
        ("combat.the_dry_footing_is_lost_the_horizontal_run_out", "Сухая опора потеряна; горизонтальный выбег остановлен", "The dry footing is lost; the horizontal run-out was stopped"),
        ("combat.the_end_is_inside_the_boss_s_strike_zone", "конец в зоне удара босса", "the end is inside the boss's strike zone"),
        ("combat.the_local_ground_ray_buffer_is_saturated", "буфер локального ground ray насыщен", "the local ground ray buffer is saturated"),
        ("combat.the_native_dodge_price_is_not_finite", "Нативная цена уклонения не является конечной", "The native dodge price is not finite"),
        ("combat.the_native_dodge_price_or_animation_is_not", "Нативная цена или анимация уклонения не подтверждена", "The native dodge price or animation is not confirmed"),
        ("combat.the_native_dodge_trigger_is_fired_stamina_is", "Запущен native dodge trigger; выносливость списана один раз, фактическая анимация ожидается", "The native dodge trigger is fired; stamina is spent once, the actual animation is awaited"),
        ("combat.the_owner_or_the_shared_rate_changed_before_the", "Владелец или общий rate изменился до оплаты запроса уклонения", "The owner or the shared rate changed before the dodge request was paid for"),
        ("combat.the_physical_direction_or_the_dodge_window_is", "Физическое направление или окно уклонения недоступны", "The physical direction or the dodge window is unavailable"),
        ("combat.the_physical_position_or_speed_of_the_dodge_is", "Физическая позиция или скорость уклонения некорректна", "The physical position or speed of the dodge is invalid"),
        ("combat.the_physical_step_of_the_actual_root_motion_is", "Физический шаг actual root motion некорректен", "The physical step of the actual root motion is invalid"),
        ("combat.the_player_dodge_metadata_has_not_been_checked", "Метаданные уклонения Player ещё не проверены", "The Player dodge metadata has not been checked yet"),
        ("combat.the_readiness_of_the_saved_state_is_lost_the", "Готовность сохранённого состояния потеряна; оплаченный native impulse больше не разрешает движение", "The readiness of the saved state is lost; the paid native impulse no longer allows movement"),
        ("combat.the_roll_ends_inside_the_boss_s_breath_volley", "кувырок кончается в конусе дыхания/залпа босса или пересекает его", "the roll ends inside the boss's breath/volley cone or crosses it"),
        ("combat.the_terrain_buffer_is_saturated", "буфер рельефа насыщен", "the terrain buffer is saturated"),
        ("combat.the_three_dimensional_passage_exceeds_the_5_5_m", "трёхмерный проход выходит за предел 5,5 м", "the three-dimensional passage exceeds the 5.5 m limit"),
        ("combat.type", "{0}{1}, тип {2}{3}", "{0}{1}, type {2}{3}"),
        ("combat.water_on_the_path", "вода на пути{0}", "water on the path{0}"),
    };
}
