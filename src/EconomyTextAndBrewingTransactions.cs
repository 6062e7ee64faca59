/*
 * Holds the bilingual text for companion supply work and registers it as default translations,
 * then runs the two brewing moves against a fermenter: loading one unit of input, and picking up a
 * finished output drop. Each move records counts before and after into a receipt. It also predicts
 * the expected pack image on a throwaway inventory copy. The receipt is marked saved only when the
 * body's persisted inventory bytes match the live pack and the live pack matches the predicted
 * image. If the move was not accepted, the live pack must instead match its untouched starting
 * image. Refused or impossible moves come back as receipts rather than exceptions.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Пользовательские строки хозяйства: ключ, русский текст, английский текст.
    internal static class EconomyLiveText
    {
        /// <summary>
        /// Looks up the text for a key by delegating to the shared table below; how the language is
        /// chosen and what a missing key returns are decided by the table type, not here.
        /// </summary>
        internal static string Get(string key) { return Table.Get(key); }

        /// <summary>
        /// Same lookup as Get, but passes the arguments on for the {0}, {1}, {2} placeholders some
        /// rows carry. For example, eco.tx.craft_confirmed takes three values.
        /// </summary>
        internal static string Format(string key, params object[] args) { return Table.Format(key, args); }

        /// <summary>
        /// Each row is a tuple of key, Russian text and English text, in that order. The
        /// registration class below reads them back through Table.Rows in the same
        /// Item1/Item2/Item3 order, so changing the tuple order would register the wrong strings
        /// under a key.
        /// </summary>
        internal static readonly LiveTextTable Table = new LiveTextTable(
            // --- eco.tx.* ---
            ("eco.tx.queue_waiting", "Очередь подтверждённой работы ждёт записи в память", "The queue of confirmed work is waiting to be written to memory"),
            ("eco.tx.quantity_unconfirmed", "Количество результата не подтверждается подготовленным инвентарём", "The result quantity is not confirmed by the prepared inventory"),
            ("eco.tx.operation_failed", "Операция отказала: {0}", "The operation failed: {0}"),
            ("eco.tx.stopped_unfinished", "Хозяйство остановлено с незавершённым журналом: {0}", "Supply work is stopped with an unfinished journal: {0}"),
            ("eco.tx.checking_unfinished", "Проверяю незавершённую операцию", "Checking the unfinished operation"),
            ("eco.tx.previous_commander", "Незавершённая операция принадлежит прежнему командиру; журнал удержан", "The unfinished operation belongs to the previous commander; the journal is held"),
            ("eco.tx.craft_revoked", "Крафт отозван; незавершённый журнал удержан для явного восстановления", "Crafting was revoked; the unfinished journal is held for explicit recovery"),
            ("eco.tx.container_gone", "Незавершённый перенос: контейнер выгружен или уничтожен; журнал удержан", "Unfinished transfer: the container was unloaded or destroyed; the journal is held"),
            ("eco.tx.going_back", "Возвращаюсь проверить незавершённый перенос", "Going back to check the unfinished transfer"),
            ("eco.tx.recovery_waits", "Восстановление ждёт доступ, владение и свободный контейнер", "Recovery is waiting for access, ownership and a free container"),
            ("eco.tx.container_check_failed", "Не удалось проверить контейнер для восстановления: {0}", "Could not check the container for recovery: {0}"),
            ("eco.tx.conflict", "Незавершённая операция конфликтует с имуществом или не имеет подтверждения сохранения; автоматический повтор запрещён", "The unfinished operation conflicts with the belongings or has no save confirmation; automatic retry is forbidden"),
            ("eco.tx.recovered", "Операция восстановлена по журналу без повторного начисления", "The operation was recovered from the journal without being counted again"),
            ("eco.tx.recovery_stopped", "Восстановление хозяйства остановлено: {0}", "Supply recovery was stopped: {0}"),
            ("eco.tx.checking_recipe", "Проверяю рецепт {0}", "Checking the recipe {0}"),
            ("eco.tx.recipe_not_allowed", "Рецепт не разрешён", "The recipe is not allowed"),
            ("eco.tx.recipe_unavailable", "Рецепт сейчас недоступен или не подходит для поручения.", "The recipe is unavailable right now or does not fit the task."),
            ("eco.tx.recipe_wood_stone", "Этот рецепт нельзя сделать: для поручения годятся только дерево и камень.", "This recipe cannot be made: only wood and stone are allowed for a task."),
            ("eco.tx.needs_dlc", "Предмет требует отдельного разрешения/DLC", "The item needs a separate permission or DLC"),
            ("eco.tx.station_not_seen", "Нужная станция не наблюдается рядом", "The needed station is not in view nearby"),
            ("eco.tx.station_distance", "У станции некорректная дистанция использования", "The station has an invalid use distance"),
            ("eco.tx.station_ward", "Ward запрещает использование станции", "A ward forbids using the station"),
            ("eco.tx.station_walk", "Подхожу к наблюдаемой станции", "Walking up to the station in view"),
            ("eco.tx.station_mismatch", "Станция не соответствует рецепту или уровню", "The station does not match the recipe or the level"),
            ("eco.tx.station_no_roof_point", "Нет точки проверки крыши станции", "The station has no roof check point"),
            ("eco.tx.station_roof", "Станции нужна крыша и укрытие", "The station needs a roof and cover"),
            ("eco.tx.station_fire", "Станции нужен действующий огонь", "The station needs a burning fire"),
            ("eco.tx.no_materials_room", "Не хватает разрешённых материалов или места для результата", "Not enough permitted materials or room for the result"),
            ("eco.tx.too_heavy", "Результат превысит переносимый вес", "The result would exceed the carry weight"),
            ("eco.tx.making", "Создаю {0} из реальных материалов", "Making {0} from real materials"),
            ("eco.tx.craft_failed", "Крафт отказал; материалы сохранены либо журнал удержан", "Crafting failed; the materials are kept or the journal is held"),
            ("eco.tx.craft_confirmed", "Крафт подтверждён: {0} / {1} {2}", "Crafting confirmed: {0} / {1} {2}"),
            ("eco.tx.not_ready", "Хозяйство не готово: нужен живой командир и единственный локальный исполнитель", "Supply work is not ready: it needs a living commander and a single local executor"),
            ("eco.tx.pending_first", "Хозяйство удерживает незавершённую операцию; сначала её сверка", "Supply work holds an unfinished operation; it must be reconciled first"),
            ("eco.tx.mutation_locked", "Изменение имущества сейчас закрыто журналом или состоянием NPC", "Changing belongings is closed right now by the journal or the NPC state"),
            ("eco.tx.bad_take_amount", "Недопустимое количество для взятия", "Invalid quantity to take"),
            ("eco.tx.no_take_right", "Нет разрешения брать {0} из этого сундука", "No permission to take {0} from this chest"),
            ("eco.tx.busy", "Хозяйство занято другим поручением; сначала его нужно завершить или отменить", "Supply work is busy with another task; finish or cancel it first"),
            ("eco.tx.queue_refused", "Очередь хозяйства не приняла поручение", "The supply queue did not accept the task"),
            ("eco.tx.bad_craft_order", "Недопустимый заказ изготовления", "Invalid crafting order"),
            ("eco.tx.too_many_permissions", "Слишком много разрешений на изготовление", "Too many crafting permissions"),
            ("eco.tx.not_confirmed", "Изготовление не подтверждено игроком", "Crafting is not confirmed by the player"),
            ("eco.tx.actual_recipe", "Фактический рецепт недоступен либо выбирает один из ингредиентов", "The actual recipe is unavailable or picks one of the ingredients"),
            ("eco.tx.no_ordinary_materials", "У рецепта нет обычных материалов", "The recipe has no ordinary materials"),
            ("eco.tx.no_station_radius", "Нужная станция не найдена в радиусе {0} м", "The needed station was not found within {0} m"),
            ("eco.tx.going_to_station", "Иду к станции для изготовления: {0}", "Going to the station to craft: {0}"),
            ("eco.tx.station_blocked_view", "Станция не видна: преграда между ней и мной", "The station is not visible: something is between us"),
            ("eco.tx.no_materials_pack", "Не хватает материалов в рюкзаке или места для результата", "Not enough materials in my pack or room for the result"),
            ("eco.tx.crafting", "Изготавливаю {0} из реальных материалов", "Crafting {0} from real materials"),
            ("eco.tx.chain_craft_failed", "Изготовление отказало; материалы сохранены либо журнал удержан", "Crafting failed; the materials are kept or the journal is held"),
            ("eco.tx.chain_craft_confirmed", "Изготовление подтверждено: {0} / {1} {2}", "Crafting confirmed: {0} / {1} {2}"),
            ("eco.tx.temp_chest_invalid", "Недопустимый временный сундук", "Invalid temporary chest"),
            ("eco.tx.temp_chest_not_goal", "Этот сундук не записан как временный сундук цели", "This chest is not recorded as the goal's temporary chest"),
            ("eco.tx.temp_chest_missing", "Временный сундук не найден в загруженной области", "The temporary chest was not found in the loaded area"),
            ("eco.tx.temp_chest_unavailable", "Временный сундук сейчас недоступен: владение, занятость или защита территории", "The temporary chest is unavailable right now: ownership, being in use or territory protection"),
            ("eco.tx.container_limit", "Достигнут предел разрешённых контейнеров", "The limit of permitted containers is reached"),
            ("eco.tx.temp_chest_full", "Список предметов временного сундука заполнен", "The temporary chest's item list is full"),
            ("eco.tx.bad_haul", "Недопустимая ходка", "Invalid haul trip"),
            ("eco.tx.no_deposit_right", "Нет разрешения складывать {0} в этот сундук", "No permission to put {0} into this chest"),
            ("eco.tx.all_done", "Все принятые хозяйственные поручения выполнены", "All accepted supply tasks are done"),
            ("eco.tx.shelter_roof_check", "Проверяю крышу станции после навеса", "Checking the station's roof after the shelter"),
            ("eco.tx.station_missing", "Нужная станция не найдена", "The needed station was not found"),
            // Запись подтверждённой работы в модуль памяти.
            ("eco.mem.module_missing", "Подтверждённая работа сохранена; модуль памяти пока недоступен", "Confirmed work is saved; the memory module is unavailable for now"),
            ("eco.mem.not_confirmed", "Подтверждённая работа сохранена; память пока не подтвердила событие", "Confirmed work is saved; memory has not confirmed the event yet"),
            ("eco.mem.awaiting_save", "Подтверждённая работа ожидает сохранения перед записью в память", "Confirmed work is waiting to be saved before it is written to memory"),
            // --- eco.chain.* ---
            ("eco.chain.npc_died", "NPC погиб", "the NPC died"),
            ("eco.chain.npc_unloaded", "NPC выгружен или уничтожен", "the NPC was unloaded or destroyed"),
            ("eco.chain.saved_damaged", "Сохранённая цепочка повреждена или чужая: исходные данные оставлены в резервной копии; новая цепочка возможна", "The saved chain is damaged or foreign: the original data is kept in the backup; a new chain is possible"),
            ("eco.chain.world_reloaded", "Мир был перезагружен во время цепочки; незавершённый этап проверяется по журналу. Продолжу по команде «продолжай изготовление».", "The world was reloaded during the chain; the unfinished step is being checked against the journal. I will continue on the command \"resume crafting\"."),
            ("eco.chain.danger", "бой или видимая угроза", "combat or a visible threat"),
            ("eco.chain.economy_not_ready", "Хозяйство не готово: {0}", "Supply work is not ready: {0}"),
            ("eco.chain.module_unavailable", "модуль недоступен", "the module is unavailable"),
            ("eco.chain.game_data_partial", "Данные игры прочитаны не полностью.", "The game data was read incompletely."),
            ("eco.chain.cancelled_by_commander", "отменено командиром", "cancelled by the commander"),
            ("eco.chain.chests_not_ready", "хозяйство сейчас не готово брать из сундуков", "supply work is not ready to take from chests right now"),
            ("eco.chain.chest_unknown", "сундук неизвестен", "the chest is unknown"),
            ("eco.chain.tool_not_automated", "добыча инструментом «{0}» пока не автоматизирована: {1}", "harvesting \"{0}\" with a tool is not automated yet: {1}"),
            ("eco.chain.no_tool_harvest", "для этого предмета нет добычи инструментом", "there is no tool harvesting for this item"),
            ("eco.chain.other_tool", "добыча «{0}» требует другого инструмента, чем в плане", "harvesting \"{0}\" needs a different tool than the plan says"),
            ("eco.chain.no_tool_tier", "в моём рюкзаке нет исправного инструмента нужного уровня", "my pack has no working tool of the needed tier"),
            ("eco.chain.pickup_not_automated", "подбор «{0}» пока не автоматизирован: {1}", "picking up \"{0}\" is not automated yet: {1}"),
            ("eco.chain.no_source", "нет известного источника", "no known source"),
            ("eco.chain.smelting_unavailable", "модуль плавки недоступен", "the smelting module is unavailable"),
            ("eco.chain.recipe_unavailable", "рецепт «{0}» недоступен", "the recipe \"{0}\" is unavailable"),
            ("eco.chain.one_of_ingredients", "рецепт выбирает один из ингредиентов; такие рецепты я пока не исполняю", "the recipe picks one of the ingredients; I cannot carry out such recipes yet"),
            ("eco.chain.upgrade_only", "это только улучшение, а улучшать мне нечего: такого предмета ниже высшего уровня у меня нет", "this is only an upgrade and I have nothing to upgrade: I hold no such item below the top tier"),
            ("eco.chain.economy_module_missing", "Модуль хозяйства недоступен", "The supply module is unavailable"),
            ("eco.chain.bad_chest_address", "Неверный адрес сундука", "Invalid chest address"),
            ("eco.chain.smelting_module_missing", "Модуль плавки недоступен", "The smelting module is unavailable"),
            ("eco.chain.unknown_step", "Неизвестный этап", "Unknown step"),
            ("eco.chain.harvest_presence", "Для запуска добычи нужно, чтобы ты стоял рядом (до 3 м, с прямой видимостью). Подойди и скажи «продолжай изготовление».", "To start harvesting you must stand next to me (within 3 m, in line of sight). Come closer and say \"resume crafting\"."),
            ("eco.chain.tool_only", "«{0}» добывается инструментом, а не подбирается руками.", "\"{0}\" is harvested with a tool, not picked up by hand."),
            ("eco.chain.executor_busy", "Не удалось освободить исполнителя для добычи: {0}", "Could not free the executor for harvesting: {0}"),
            ("eco.chain.no_harvest_tool", "Нет подходящего инструмента для добычи «{0}»: {1}", "No suitable tool for harvesting \"{0}\": {1}"),
            ("eco.chain.harvest_not_started", "Добыча «{0}» не запущена ({1}).", "Harvesting \"{0}\" was not started ({1})."),
            ("eco.chain.step_presence", "Для смены этапа (добыча ↔ изготовление) нужно, чтобы ты стоял рядом (до 3 м, с прямой видимостью). Подойди и скажи «продолжай изготовление».", "To switch the step (harvesting ↔ crafting) you must stand next to me (within 3 m, in line of sight). Come closer and say \"resume crafting\"."),
            ("eco.chain.task_missing", "поручение хозяйства не найдено", "the supply task was not found"),
            ("eco.chain.task_cancelled", "поручение отменено", "the task was cancelled"),
            ("eco.chain.task_interrupted", "поручение прервано", "the task was interrupted"),
            ("eco.chain.gather_replaced", "поручение сбора заменено другим", "the gathering task was replaced by another one"),
            ("eco.chain.stopped", "Цепочка остановлена: {0}", "The chain was stopped: {0}"),
            // --- eco.eco.* ---
            ("eco.eco.loading_step", "Загрузка: проверяю сохранённый этап", "Loading: checking the saved step"),
            ("eco.eco.stopped", "Хозяйство остановлено: {0}. Исходное сохранение оставлено", "Supply work was stopped: {0}. The original save is kept"),
            ("eco.eco.permission_changed", "Разрешение задачи изменилось во время прерывания", "The task's permission changed during the interruption"),
            ("eco.eco.cancelled", "Отменено командиром", "Cancelled by the commander"),
            ("eco.eco.save_failure", "Сбой сохранения хозяйства: {0}", "Supply save failure: {0}"),
            ("eco.eco.waiting", "Хозяйство ожидает", "Supply work is waiting"),
            ("eco.eco.not_ready", "Хозяйство: нужен живой командир и единственный локальный исполнитель", "Supply work: it needs a living commander and a single local executor"),
            ("eco.eco.bad_step", "Некорректный шаг хозяйства", "Invalid supply step"),
            ("eco.eco.no_work", "Разрешённой полезной работы нет", "There is no permitted useful work"),
            ("eco.eco.author_gone", "Автор поручения больше не командир", "The task's author is no longer the commander"),
            ("eco.eco.grant_revoked", "Разрешение на контейнер отозвано", "The container permission was revoked"),
            ("eco.eco.container_gone", "Известный контейнер уничтожен или область выгружена", "The known container was destroyed or its area was unloaded"),
            ("eco.eco.going_to_container", "Иду к разрешённому контейнеру: {0}", "Going to the permitted container: {0}"),
            ("eco.eco.container_unavailable", "Контейнер недоступен: разрешение, ward, занятость, владение или преграда", "The container is unavailable: permission, ward, being in use, ownership or an obstacle"),
            ("eco.eco.container_read_failed", "Не удалось прочитать фактический инвентарь контейнера: {0}", "Could not read the container's actual inventory: {0}"),
            ("eco.eco.moving_items", "Переношу реальные предметы", "Moving the real items"),
            ("eco.eco.no_remainder", "Нет разрешённого остатка предмета: {0}", "No permitted remainder of the item: {0}"),
            ("eco.eco.bad_weight", "Некорректный переносимый вес", "Invalid carried weight"),
            ("eco.eco.no_capacity_next", "Нет вместимости или допустимого веса для следующего предмета", "No capacity or allowed weight for the next item"),
            ("eco.eco.merge_loss", "Нет вместимости или слияние потеряло бы данные предмета", "No capacity, or merging would lose the item's data"),
            ("eco.eco.transfer_failed", "Передача отказала; обе стороны восстановлены либо удержаны журналом", "The transfer failed; both sides were restored or are held by the journal"),
            ("eco.eco.confirmed", "Подтверждено: {0} / {1} {2}", "Confirmed: {0} / {1} {2}"),
            ("eco.eco.access_check_failed", "Проверка доступа контейнера отказала: {0}", "The container access check failed: {0}"),
            // --- eco.smelt.* ---
            ("eco.smelt.state_damaged", "Состояние плавки повреждено, исходные данные оставлены: {0}", "The smelting state is damaged, the original data is kept: {0}"),
            ("eco.smelt.state_damaged_short", "состояние плавки повреждено", "the smelting state is damaged"),
            ("eco.smelt.not_a_furnace", "это не плавка в печи", "this is not smelting in a furnace"),
            ("eco.smelt.furnace_check_failed", "проверка печи не удалась: {0}", "the furnace check failed: {0}"),
            ("eco.smelt.task_missing", "поручение плавки не найдено", "the smelting task was not found"),
            ("eco.smelt.module_missing", "Модуль плавки недоступен.", "The smelting module is unavailable."),
            // --- eco.haul.* / eco.coal.* ---
            ("eco.haul.state_damaged", "Состояние ходок повреждено, исходные данные оставлены: {0}", "The haul state is damaged, the original data is kept: {0}"),
            ("eco.haul.permission_not_saved", "Разрешение не сохранено; ходки остаются прежними.", "The permission was not saved; the hauls stay as before."),
            ("eco.haul.state_not_saved", "Состояние ходки не сохранено; ходка не начата.", "The haul state was not saved; the haul was not started."),
            ("eco.haul.waiting_journal", "Жду сверки журнала хозяйства; груз остаётся у меня", "Waiting for the supply journal to be reconciled; the load stays with me"),
            ("eco.haul.module_missing", "Модуль ходок недоступен.", "The haul module is unavailable."),
            ("eco.coal.state_damaged", "Состояние угольного поручения повреждено, исходные данные оставлены: {0}", "The charcoal order state is damaged, the original data is kept: {0}"),
            ("eco.coal.module_missing", "Модуль угля недоступен.", "The charcoal module is unavailable."),
            // --- eco.advice.* / eco.keeper.* ---
            ("eco.advice.station_range", "Станции искал в радиусе {0} м от меня.", "I looked for stations within {0} m of me."),
            ("eco.keeper.refuel_walk", "Иду дозаправить разрешённый очаг.", "Going to refuel the permitted hearth.")
        );
    }

    /// <summary>
    /// Registers every row of the live supply-economy text table as default
    /// translations by key.
    /// </summary>
    internal static class EconomyLiveTranslationDefaults
    {
        /// <summary>
        /// Pushes every table row into the companion localization defaults, so keys used by Get and
        /// Format also exist in the shared localization store.
        /// </summary>
        internal static void Register()
        {
            // Item1 is the key, Item2 the Russian text and Item3 the English text, matching the
            // row layout of the table.
            foreach (System.ValueTuple<string, string, string> row in EconomyLiveText.Table.Rows)
                CompanionLocalization.RegisterDefaults(row.Item1, row.Item2, row.Item3);
        }
    }

    /// <summary>
    /// Stateless helpers that perform and then verify brewing inventory moves for a companion body,
    /// returning receipts instead of throwing on refusal.
    /// </summary>
    internal static class BrewingNativeTransactions
    {
        /// <summary>
        /// Parses an identity written as two numbers joined by a colon into a ZDOID. For example,
        /// "123:45" gives user 123 and item 45, while "0:45", "123:0", ":45" and "123:-4" all
        /// return false.
        /// </summary>
        internal static bool TryIdentity(string text, out ZDOID id)
        {
            // The out value is reset first, so any false return leaves it at the default ZDOID.
            id = default(ZDOID);
            // Only the first colon splits the text; anything after it, including further colons,
            // goes to the uint parse and makes it fail.
            int separator = text.IndexOf(':');
            long user;
            uint item;
            // A separator at position 0 means an empty user part, and either number being zero is
            // rejected, so only nonzero pairs produce an identity.
            if (separator <= 0 || !long.TryParse(text.Substring(0, separator), out user) ||
                !uint.TryParse(text.Substring(separator + 1), out item) || user == 0L || item == 0U) return false;
            id = new ZDOID(user, item);
            return true;
        }
        /// <summary>
        /// Counts units rather than slots. Two eligible stacks of 10 and 5 of the same prefab give
        /// 15, and items failing the Eligible check are ignored even when the prefab matches.
        /// </summary>
        internal static int Count(Inventory inventory, string prefab)
        {
            return inventory.GetAllItems().Where(i => EconomyInventory.Eligible(i) &&
                EconomyInventory.Prefab(i) == prefab).Sum(i => i.m_stack);
        }
        /// <summary>
        /// Saves the body and then confirms that the stored inventory bytes agree with a fresh
        /// capture of the live pack. True means the network view is valid and locally owned and no
        /// persistence error was flagged.
        /// </summary>
        private static bool Persist(CompanionHumanoid body)
        {
            // SaveState runs before the capture and the read of the stored bytes, so the
            // comparison sees the record just written rather than an older one.
            body.SaveState();
            ZNetView view = body.GetComponent<ZNetView>();
            byte[] expected = EconomyInventory.Capture(body.GetInventory());
            // All checks must pass; a view that is missing, invalid or owned by another peer makes
            // the save count as unconfirmed even if SaveState returned normally.
            return view && view.IsValid() && view.IsOwner() && !body.PersistenceError &&
                EconomyInventory.SavedMatchesSnapshot(body.GetInventory(),
                    view.GetZDO().GetByteArray("lc_inventory_v1", null), expected);
        }
        /// <summary>
        /// Offers one unit of the spec input to the fermenter and reports what changed. It records
        /// pack count and station content before and after, plus the station start time, and
        /// whether the resulting pack state was confirmed as saved.
        /// </summary>
        internal static BrewingLoadReceipt Load(CompanionHumanoid body, Fermenter station, BrewingSpec spec)
        {
            ZNetView view = station.GetComponent<ZNetView>();
            Inventory inventory = body.GetInventory();
            // Image of the pack before anything happens; it is the reference when the station
            // refuses the item.
            byte[] before = EconomyInventory.Capture(inventory);
            // Station content is read from the fermenter's ZDO integer, defaulting to 0 when
            // unset, so the before/after pair can show whether one unit arrived.
            BrewingLoadReceipt receipt = new BrewingLoadReceipt
            {
                BeforeInput = Count(inventory, spec.Input),
                BeforeContent = view.GetZDO().GetInt(ZDOVars.s_content, 0)
            };
            // Takes the first eligible stack of the input prefab. If none exists, UseItem is never
            // called and Accepted is not set by this method.
            ItemDrop.ItemData item = inventory.GetAllItems()
                .FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == spec.Input);
            // Predict the pack after removing one unit of the same candidate on a
            // disposable copy; the real pack is compared against that image.
            Inventory trial = EconomyInventory.Copy(inventory);
            ItemDrop.ItemData trialItem = trial.GetAllItems()
                .FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == spec.Input);
            // Expected is null when the copy has no matching item or the removal fails. With 10
            // units in the pack, the expected image holds 9, and an accepted load with a null
            // expectation can never be marked saved.
            byte[] expected = trialItem != null && trial.RemoveItem(trialItem, 1) ?
                EconomyInventory.Capture(trial) : null;
            // UseItem decides acceptance; the counts read after it are reported as observed, not
            // inferred from Accepted.
            if (item != null) receipt.Accepted = station.UseItem(body, item);
            receipt.AfterInput = Count(inventory, spec.Input);
            receipt.AfterContent = view.GetZDO().GetInt(ZDOVars.s_content, 0);
            // The start time stays 0 when the station's ZDO has no value set.
            receipt.StartTicks = view.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
            // An accepted load must match the one-unit-removed prediction, while a refused load
            // must match the untouched before image. Either way Persist must also succeed, and it
            // is called first so the save happens whatever the comparison outcome.
            receipt.Saved = Persist(body) && (receipt.Accepted ?
                expected != null && EconomyInventory.MatchesSnapshot(inventory, expected) :
                EconomyInventory.MatchesSnapshot(inventory, before));
            return receipt;
        }
        /// <summary>
        /// Picks up a finished output drop into the body's pack when the pickup was witnessed and
        /// the drop is exactly the named output. It reports units, before and after counts, and
        /// whether the source was consumed and the result saved.
        /// </summary>
        internal static BrewingPickupReceipt Pickup(CompanionHumanoid body, ItemDrop drop, string output, bool witnessed)
        {
            Inventory inventory = body.GetInventory();
            byte[] before = EconomyInventory.Capture(inventory);
            // Units are read from the drop before pickup, because a successful pickup can change
            // or destroy the drop object.
            int units = drop.m_itemData.m_stack;
            ZNetView source = drop.GetComponent<ZNetView>();
            // The source ZDO id is captured while the view is still valid; after pickup the view
            // may be gone. The stored id is then the only way to ask the scene whether the
            // instance still exists.
            bool exactSource = false; ZDOID expectedSource = default(ZDOID);
            if (source != null && source.IsValid()) { exactSource = true; expectedSource = source.GetZDO().m_uid; }
            BrewingPickupReceipt receipt = new BrewingPickupReceipt
            {
                Units = units, BeforeOutput = Count(inventory, output), Witnessed = witnessed
            };
            // Any failed precondition returns a refused receipt. Conditions include unwitnessed,
            // no owned valid source, no drop prefab, a prefab name other than output, or a stack
            // below 1. No pickup is attempted, and the receipt only reports whether the current
            // pack is already saved.
            if (!witnessed || !source || !source.IsValid() || !source.IsOwner() || !drop.m_itemData.m_dropPrefab ||
                drop.m_itemData.m_dropPrefab.name != output || units < 1)
                return RefusedPickup(body, output);
            // A full pack is refused on an exact disposable copy before the real pickup.
            byte[] expected = BrewingInventoryTrial.PickupImage(inventory, drop.m_itemData);
            // A null image means the trial copy could not take the item, so the real pickup is
            // skipped. The receipt shows no change in output count and stays unsaved apart from
            // its defaults.
            if (expected == null) { receipt.AfterOutput = receipt.BeforeOutput; return receipt; }
            // The two flag arguments are passed through to the body's pickup as given; Accepted
            // reflects only its return value.
            receipt.Accepted = body.Pickup(drop.gameObject, false, true);
            receipt.AfterOutput = Count(inventory, output);
            // The source counts as debited in three cases: the drop object is destroyed, its stack
            // is 0, or the exactly identified source view has gone invalid and the scene no longer
            // finds an instance with that id.
            receipt.SourceDebited = !drop || drop.m_itemData.m_stack == 0 || exactSource && source != null &&
                !source.IsValid() && ZNetScene.instance != null && !ZNetScene.instance.FindInstance(expectedSource);
            // Accepted pickups must match the trial image with the item added; refused ones must
            // match the pre-pickup image.
            receipt.Saved = Persist(body) && EconomyInventory.MatchesSnapshot(inventory,
                receipt.Accepted ? expected : before);
            return receipt;
        }
        /// <summary>
        /// Builds a receipt for a pickup that never ran. Before and after output are the same
        /// current count, and Saved tells whether the persisted inventory record already matches
        /// the live pack.
        /// </summary>
        internal static BrewingPickupReceipt RefusedPickup(CompanionHumanoid body, string output)
        {
            int before = Count(body.GetInventory(), output);
            ZNetView view = body.GetComponent<ZNetView>();
            // This repeats the check in Persist without calling SaveState, so it only reports the
            // existing saved record and writes nothing.
            bool unchanged = view && view.IsValid() && view.IsOwner() && !body.PersistenceError &&
                EconomyInventory.SavedMatchesSnapshot(body.GetInventory(),
                    view.GetZDO().GetByteArray("lc_inventory_v1", null), EconomyInventory.Capture(body.GetInventory()));
            // Accepted, Units and SourceDebited are left at their defaults, which marks this
            // receipt as a refusal.
            return new BrewingPickupReceipt { Saved = unchanged, BeforeOutput = before, AfterOutput = before };
        }
    }

    /// <summary>
    /// Predicts inventory images by applying a change to a disposable copy, so the real pack is
    /// never touched when the change would fail.
    /// </summary>
    internal static class BrewingInventoryTrial
    {
        /// <summary>
        /// Returns the captured image of the pack after adding a copy of the observed item, or null
        /// when the copy has no room. Pickup uses null as its full-pack refusal.
        /// </summary>
        internal static byte[] PickupImage(Inventory original, ItemDrop.ItemData observed)
        {
            Inventory trial = EconomyInventory.Copy(original);
            // The clone is unequipped before the add, so the predicted image always records the
            // picked-up item as unequipped, whatever flag the observed drop carries.
            ItemDrop.ItemData item = observed.Clone(); item.m_equipped = false;
            // A failed AddItem on the copy is the only reason this returns null; the original
            // inventory is left unchanged in both outcomes.
            if (!trial.AddItem(item)) return null;
            return EconomyInventory.Capture(trial);
        }
    }
}
