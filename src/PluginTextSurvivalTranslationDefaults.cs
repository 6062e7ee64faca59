/*
 * Registers default Russian and English texts for the companion's survival state: warmth, wetness,
 * shelter, food, resting places and errors in stored state. Register passes each Rows entry, in
 * order, to CompanionLocalization.RegisterDefaults. The same array is also listed in
 * PluginTextTranslationDefaults.Tables. Many rows here are short fragments, such as "can rest" or
 * "Cold;", rather than whole sentences.
 */
using System;
using static Altarex.Valheim.LivingCompanion.CompanionLocalization;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Static holder whose only state is Rows. The static initializer builds the array before the class
/// is first used.
/// </summary>
internal static class PluginTextSurvivalTranslationDefaults
{
    /// <summary>
    /// Several fragments carry their own punctuation. survival.cold, warm, freezing, dry, wet,
    /// sheltered, unsheltered and the two auto_eating rows end with ";", and survival.min starts
    /// with a space, so 12 followed by it reads "12 min". Keep that leading space and those
    /// trailing semicolons in both columns when editing, since nothing in this table adds them.
    /// Three error rows each take one {0} slot placed before a fixed sentence, for example
    /// "Nutrition error: {0} The original save is unchanged.".
    /// </summary>
    internal static readonly (string Key, string Ru, string En)[] Rows =
    {
        ("survival.a_burning_campfire_under_the_open_sky_is", "Подтверждён горящий костёр под открытым небом: сяду рядом (сухо, без угрозы); требуется физическое прибытие", "A burning campfire under the open sky is confirmed: I will sit nearby (dry, no threat); a physical arrival is required"),
        ("survival.a_functional_resting_place_has_not_been_observed", "Функциональное место отдыха ещё не наблюдалось", "A functional resting place has not been observed yet"),
        ("survival.a_local_warm_shelter_is_confirmed_a_physical", "Подтверждено локальное тёплое укрытие; требуется физическое прибытие", "A local warm shelter is confirmed; a physical arrival is required"),
        ("survival.auto_eating_is_allowed", "Автоеда разрешена;", "Auto-eating is allowed;"),
        ("survival.auto_eating_is_forbidden", "Автоеда запрещена;", "Auto-eating is forbidden;"),
        ("survival.can_rest", "может отдыхать", "can rest"),
        ("survival.cold", "Холодно;", "Cold;"),
        ("survival.dry", "сухой;", "dry;"),
        ("survival.environment_state_error_the_original_data_is", "Ошибка состояния среды: {0} Исходные данные сохранены.", "Environment state error: {0} The original data is kept."),
        ("survival.environment_state_error_the_original_save_is", "Ошибка состояния среды; исходное сохранение не изменено", "Environment state error; the original save is unchanged"),
        ("survival.freezing", "Замерзает;", "Freezing;"),
        ("survival.health_and_stamina_no_longer_grow_without_food", "здоровье и силы больше не растут без еды с восстановлением", "health and stamina no longer grow without food that restores them"),
        ("survival.invalid_health_the_original_value_is_kept_for", "Некорректное здоровье; исходное значение оставлено для диагностики", "Invalid health; the original value is kept for diagnostics"),
        ("survival.invalid_stamina_the_original_value_is_kept_for", "Некорректная выносливость; исходное значение оставлено для диагностики", "Invalid stamina; the original value is kept for diagnostics"),
        ("survival.min", " мин", " min"),
        ("survival.no_active_food", "действующей еды нет", "no active food"),
        ("survival.no_conditions_for_a_safe_rest", "условий безопасного отдыха нет", "no conditions for a safe rest"),
        ("survival.nutrition_error_the_original_save_is_unchanged", "Ошибка питания: {0} Исходное сохранение не изменено.", "Nutrition error: {0} The original save is unchanged."),
        ("survival.one_unit_of_real_food_was_eaten", "Съедена одна единица настоящей еды", "One unit of real food was eaten"),
        ("survival.resting_memory_error_the_original_save_is", "Ошибка памяти отдыха; исходное сохранение не изменено", "Resting memory error; the original save is unchanged"),
        ("survival.sheltered", "в укрытии;", "sheltered;"),
        ("survival.the_economical_auto_food_has_not_been_assessed", "Экономная автоеда ещё не оценивалась", "The economical auto-food has not been assessed yet"),
        ("survival.the_item_is_not_suitable_for_automatic_feeding", "Предмет не подходит для автоматического питания", "The item is not suitable for automatic feeding"),
        ("survival.the_known_resting_place_is_unreachable_the_path", "Известное место отдыха недостижимо: путь не пройден; другого подтверждённого нет", "The known resting place is unreachable: the path was not completed; there is no other confirmed one"),
        ("survival.the_local_rest_survey_is_limited_a_safe_place_is", "Локальный обзор отдыха ограничен; безопасное место не подтверждено", "The local rest survey is limited; a safe place is not confirmed"),
        ("survival.the_local_survey_has_no_confirmed_reachable_fire", "В локальном обзоре нет подтверждённого доступного огня под укрытием", "The local survey has no confirmed reachable fire under a shelter"),
        ("survival.the_local_weather_is_not_confirmed", "Местная погода не подтверждена", "The local weather is not confirmed"),
        ("survival.the_nutrition_state_exceeds_the_limit_the", "Состояние питания превышает лимит; исходные данные сохранены", "The nutrition state exceeds the limit; the original data is kept"),
        ("survival.the_physical_fire_the_shelter_and_the_dry_native", "Физический огонь, укрытие и сухой native путь подтверждены", "The physical fire, the shelter and the dry native path are confirmed"),
        ("survival.the_recovery_check_is_unavailable", "Проверка восстановления недоступна", "The recovery check is unavailable"),
        ("survival.the_recovery_dragged_on", "восстановление затянулось", "the recovery dragged on"),
        ("survival.the_saved_places_need_a_current_physical_check", "Сохранённые места требуют текущей физической проверки", "The saved places need a current physical check"),
        ("survival.there_are_no_resting_places_in_memory", "Мест отдыха в памяти нет", "There are no resting places in memory"),
        ("survival.there_is_no_reachable_resting_place_and_health", "нет достижимого места отдыха, а здоровье и силы не растут", "there is no reachable resting place, and health and stamina are not growing"),
        ("survival.unsheltered", "без укрытия;", "unsheltered;"),
        ("survival.warm", "Тепло;", "Warm;"),
        ("survival.wet", "мокрый;", "wet;"),
    };

    /// <summary>
    /// Keeps no record of having run, so each call hands every row to RegisterDefaults again. What
    /// happens to a key that is already known is up to that method.
    /// </summary>
    internal static void Register()
    {
        // Array order is preserved, so rows are registered from a_burning_campfire through to wet.
        foreach (var row in Rows)
        {
            // Ru and En are tuple element names, so a text placed in the wrong column still
            // compiles but is filed under the other language.
            RegisterDefaults(row.Key, row.Ru, row.En);
        }
    }
}
