/*
 * Supplies the default Russian and English wording for the messages about handing items between
 * the companion and the player. Register passes each row to
 * CompanionLocalization.RegisterDefaults. It has the same shape as the harvest and map default
 * classes: one static tuple array read in order by one loop.
 */
namespace Altarex.Valheim.LivingCompanion
{
    internal static class PluginTextInventoryTranslationDefaults
    {
        /// <summary>
        /// These keys reach CompanionLocalization only when Register runs; reading Rows alone
        /// registers nothing. Register has no guard against being called more than once.
        /// </summary>
        internal static void Register()
        {
            foreach (var row in Rows)
            {
                // The arguments are passed in the order key, Russian, English. The "inventory."
                // prefix keeps these keys distinct from the "harvest." and "map." sets, so equal
                // suffixes in two sets cannot collide.
                CompanionLocalization.RegisterDefaults(
                    row.Key,
                    row.Russian,
                    row.English);
            }
        }

        /// <summary>
        /// Some rows take values. inventory.received_real_units_of_the_item has {0} × {1} in both
        /// languages, so filling it with "Wood" and 5 gives "Received real units of the item: Wood
        /// × 5". The 3-meter distance in inventory.come_within_3_meters_of_the_npc_with_a_clear is
        /// only text; nothing in this file ties it to a value, so it has to be edited by hand if
        /// the distance changes.
        /// </summary>
        internal static readonly (
            string Key,
            string Russian,
            string English)[] Rows =
        [
            ("inventory.a_handover_is_already_in_progress", "Передача уже выполняется", "A handover is already in progress"),
            ("inventory.a_real_item_and_its_current_amount_are_selected", "Выбран настоящий предмет и текущее количество; для передачи подойди к NPC", "A real item and its current amount are selected; come to the NPC for the handover"),
            ("inventory.come_within_3_meters_of_the_npc_with_a_clear", "Подойди к NPC на 3 метра с прямой видимостью, чтобы забрать предмет", "Come within 3 meters of the NPC with a clear line of sight to take the item"),
            ("inventory.handed_to_the_player", "Передано игроку: {0}", "Handed to the player: {0}"),
            ("inventory.received_real_units_of_the_item", "Получено настоящих единиц предмета: {0} × {1}", "Received real units of the item: {0} × {1}"),
            ("inventory.the_actual_trial_handover_failed_the_items_are", "Фактическая пробная передача отказала; предметы сохранены", "The actual trial handover failed; the items are kept"),
            ("inventory.the_check_of_the_player_s_room_failed", "Проверка места игрока отказала: {0}", "The check of the player's room failed: {0}"),
            ("inventory.the_handover_check_failed", "Проверка передачи отказала: {0}", "The handover check failed: {0}"),
            ("inventory.the_handover_failed_both_inventories_and_the_npc", "Передача отказала; оба инвентаря и сохранение NPC возвращены без потери предметов", "The handover failed; both inventories and the NPC save were restored without losing items"),
            ("inventory.the_handover_failed_checking_the_return_of_both", "Передача отказала; проверяю возврат обоих инвентарей", "The handover failed; checking the return of both inventories"),
            ("inventory.the_handover_is_held_for_checking_the_original", "Передача удержана для проверки: {0}; исходные снимки сохранены в памяти", "The handover is held for checking: {0}; the original snapshots are kept in memory"),
            ("inventory.the_handover_is_unavailable", "Передача недоступна: {0}", "The handover is unavailable: {0}"),
            ("inventory.the_handover_is_unavailable_during_an_attack_a", "Передача недоступна во время атаки, уклонения или плавания", "The handover is unavailable during an attack, a dodge or swimming"),
            ("inventory.the_item_is_unavailable_for_handover", "Предмет недоступен для передачи", "The item is unavailable for handover"),
            ("inventory.the_item_or_the_amount_changed_select_the_item", "Предмет или количество изменились; выбери предмет заново", "The item or the amount changed; select the item again"),
            ("inventory.the_item_snapshot_failed", "Снимок предмета отказал: {0}", "The item snapshot failed: {0}"),
            ("inventory.the_original_items_could_not_be_saved_for_a", "Исходное имущество не удалось сохранить для отката: {0}", "The original items could not be saved for a rollback: {0}"),
            ("inventory.the_player_s_inventory_has_no_room_for_the_whole", "В инвентаре игрока нет места для всего количества", "The player's inventory has no room for the whole amount"),
            ("inventory.the_saved_npc_inventory_needs_reconciling", "Сохранённый инвентарь NPC требует сверки", "The saved NPC inventory needs reconciling"),
        ];
    }
}
