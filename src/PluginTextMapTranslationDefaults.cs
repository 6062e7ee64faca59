/*
 * Supplies the default Russian and English texts for the map-exchange messages between the player
 * and the companion. Register hands these rows one by one to
 * CompanionLocalization.RegisterDefaults, in the order they are written in the static Rows array.
 */
namespace Altarex.Valheim.LivingCompanion
{
    internal static class PluginTextMapTranslationDefaults
    {
        /// <summary>
        /// Like the other Register methods, this one does nothing until it is called and has no
        /// guard against repeated calls. An empty Rows array would make it a no-op.
        /// </summary>
        internal static void Register()
        {
            foreach (var row in Rows)
            {
                // The positional order key, Russian, English must match the order of the columns
                // in each row literal. Swapping the texts in a row would not be caught by the
                // compiler.
                CompanionLocalization.RegisterDefaults(
                    row.Key,
                    row.Russian,
                    row.English);
            }
        }

        /// <summary>
        /// map.distances_are_from_you and map.distances_are_from_you_2 differ only by a trailing
        /// {2}, so a caller that supplies three values needs the _2 key.
        /// map.personally_explored_areas_received_from_the takes three counts: with 12, 5 and 17
        /// the English text reads "Personally explored: 12 areas. Received from the player: 5.
        /// Known in total: 17. Personal markers are not shared." The Russian text of
        /// map.added_new_areas_the_real_exploration_data_was keeps the English word "exploration"
        /// as written.
        /// </summary>
        internal static readonly (
            string Key,
            string Russian,
            string English)[] Rows =
        [
            ("map.added_new_areas_the_real_exploration_data_was", "Добавлено {0} новых участков. Обновлены реальные данные exploration; сохранение профиля запрошено.", "Added {0} new areas. The real exploration data was updated; saving the profile was requested."),
            ("map.come_to_your_companion_within_talking_distance", "Подойди к своему напарнику на дистанцию разговора", "Come to your companion within talking distance"),
            ("map.companion", "Напарник", "Companion"),
            ("map.distances_are_from_you", "{0}Расстояния — от тебя. {1}", "{0}Distances are from you. {1}"),
            ("map.distances_are_from_you_2", "{0}Расстояния — от тебя. {1}{2}", "{0}Distances are from you. {1}{2}"),
            ("map.map_exchange_at_this_stage_is_available_only_in", "Обмен карты этого этапа доступен только в одиночной игре", "Map exchange at this stage is available only in singleplayer"),
            ("map.no_new_discoveries_the_map_and_markers_are_kept", "Новых открытий нет; карта и метки сохранены", "No new discoveries; the map and markers are kept"),
            ("map.personally_explored_areas_received_from_the", "Лично разведано: {0} участков. Получено от игрока: {1}. Всего известно: {2}. Личные метки не передаются.", "Personally explored: {0} areas. Received from the player: {1}. Known in total: {2}. Personal markers are not shared."),
            ("map.still_loading", "ещё загружается", "still loading"),
            ("map.the_data_was_received_in_memory_but_the_npc_save", "Сведения получены в памяти, но сохранение NPC не выполнено: {0}", "The data was received in memory, but the NPC save was not done: {0}"),
            ("map.the_exchange_was_not_completed", "Обмен не завершён: {0}", "The exchange was not completed: {0}"),
            ("map.the_handover_mark_was_not_saved", "{0} (отметка о передаче не сохранена: {1})", "{0} (the handover mark was not saved: {1})"),
            ("map.the_map_is_unavailable", "Карта недоступна: {0}", "The map is unavailable: {0}"),
            ("map.the_map_of_another_world", "Карта другого мира", "The map of another world"),
            ("map.the_npc_map_is_not_loaded", "Карта NPC не загружена: {0}", "The NPC map is not loaded: {0}"),
            ("map.the_npc_received_new_areas_with_the_source_from", "NPC получил {0} новых участков с источником «от игрока». Личные метки не импортированы.", "The NPC received {0} new areas with the source \"from the player\". Personal markers were not imported."),
            ("map.the_observation_journal_is_unavailable", "Журнал наблюдений недоступен: {0}", "The observation journal is unavailable: {0}"),
            ("map.the_player_s_map_was_not_handed_over", "Карта игрока не передана: {0}", "The player's map was not handed over: {0}"),
            ("map.the_world_or_the_map_is_still_loading", "мир или карта ещё загружаются", "the world or the map is still loading"),
            ("map.world_time_is_unavailable_the_age_of_the", "Время мира недоступно: возраст наблюдений не определён.", "World time is unavailable: the age of the observations is not determined."),
        ];
    }
}
