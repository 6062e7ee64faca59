/*
 * Holds the companion's fixed dialogue phrases as one table, where each row is a key with a
 * Russian text and an English text, and lets callers look a phrase up or fill it in by key. Get
 * and Format both forward straight to the shared static Table, so every caller reads the same
 * rows. A separate registration step walks the same rows and hands each key with both texts to
 * CompanionLocalization as its default translations. The table is therefore the single source for
 * both direct lookup and the localization defaults, and a row added here becomes available to both
 * without a second list.
 */
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Фразы спутника: уточнения, ответы отказами, отчёты и подсказки «стоп».
    /// Каждая строка таблицы — ключ, русский и английский текст.
    /// </summary>
    internal static class DialogueLiveText
    {
        /// <summary>
        /// Returns the text stored for the key by asking the shared table. It suits rows that take
        /// no arguments, such as "dlg.stop.stopped" or "dlg.handover.nothing". Rows with {n} slots,
        /// such as "dlg.memory.state", are meant to go through Format so their slots get filled.
        /// </summary>
        internal static string Get(string key)
        {
            // Pure delegation with no caching, trimming or null check. Whatever key the caller
            // passes, including null or one absent from the rows, reaches Table.Get unchanged, and
            // its answer is returned as is.
            return Table.Get(key);
        }

        internal static string Format(string key, params object[] args)
        {
            // Passes the params array through untouched. A call with only a key gives an empty
            // array, not null. Explicitly passing null as the array argument forwards null.
            return Table.Format(key, args);
        }

        /// <summary>
        /// Static readonly field, set up by the class's static initializer before any member of
        /// DialogueLiveText is first used. Get, Format and Register therefore find it built even
        /// though it is declared below the methods. Readonly only fixes which table the field
        /// points at. Each tuple is (key, Russian, English), and keys are grouped by an area prefix
        /// such as dlg.memory, dlg.accepted, dlg.stop or dlg.cap. Every key appears once. In every
        /// row both languages use the same placeholder indexes, so the arguments a caller passes
        /// never depend on the active language. Rows under dlg.accepted carry no placeholders, so
        /// their short labels can be passed in as the {0} argument of a row like
        /// "dlg.accepted.note". The stop and camp hints quote the words the player says to the
        /// companion. The Russian side quotes them with «», and the English side quotes them with
        /// escaped double quotes. Keep the same quoted command in both texts of a row, so the hint
        /// names the same command whichever language is shown.
        /// </summary>
        internal static readonly LiveTextTable Table = new LiveTextTable(
            // обмен личной памятью
            ("dlg.capabilities.default", "Могу сообщить своё состояние, питание, подтверждённую память и сведения личной карты. Игровые исполнители разговора ещё не объявили возможности.", "I can report my state, food, confirmed memory and personal map data. The game executors have not announced their abilities yet."),
            ("dlg.memory.state", "Состояние: {0}", "State: {0}"),
            ("dlg.memory.visited", "Лично находился в этом месте", "I was at this place myself"),
            ("dlg.memory.failed",
             "Не могу безопасно восстановить память. Действия остановлены; исходное сохранение оставлено. Причина: {0}",
             "I cannot restore my memory safely. Actions are stopped; the original save is kept. Reason: {0}"),

            // команды из разговора (статусы исполнителя)
            ("dlg.exec.not_ready", "Исполнитель или журнал поручения не готов; изменение состояния закрыто.", "The executor or the order journal is not ready; state changes are closed."),
            ("dlg.exec.not_connected", "Игровой исполнитель этого поручения не подключён; команда не принята.", "The game executor for this order is not connected; the command was not accepted."),
            ("dlg.accepted.note", "Принято поручение: {0}. Завершение не подтверждено.", "Order accepted: {0}. Completion is not confirmed."),
            ("dlg.accepted.note_remote", "Принято поручение по дальней связи: {0}. Завершение не подтверждено.", "Order accepted over the remote link: {0}. Completion is not confirmed."),

            // названия результатов для заметок
            ("dlg.accepted.follow", "идти за тобой", "follow you"),
            ("dlg.accepted.follow_gather", "идти за тобой и собирать", "follow you and gather"),
            ("dlg.accepted.stay", "ждать на месте", "wait here"),
            ("dlg.accepted.guard", "охранять место", "guard this place"),
            ("dlg.accepted.collect", "подбирать предметы рядом", "pick up items nearby"),
            ("dlg.accepted.forage", "собирать дикоросы", "gather wild plants"),
            ("dlg.accepted.gear", "сменить снаряжение", "change gear"),
            ("dlg.accepted.return_home", "вернуться домой", "return home"),
            ("dlg.accepted.set_home", "запомнить дом", "remember home"),
            ("dlg.accepted.retreat", "отступить", "retreat"),
            ("dlg.accepted.resume", "продолжить работу", "resume work"),
            ("dlg.accepted.cancel", "отменить задачу", "cancel the task"),
            ("dlg.accepted.eat", "поесть", "eat"),
            ("dlg.accepted.gather", "добыть ресурсы", "gather resources"),
            ("dlg.accepted.goal_loop", "добыть и доставить ресурсы", "gather and deliver resources"),
            ("dlg.accepted.craft", "изготовить предмет", "craft an item"),
            ("dlg.accepted.build", "строить", "build"),
            ("dlg.accepted.scout", "разведать окрестности", "scout the surroundings"),
            ("dlg.accepted.haul", "отнести добычу в сундук", "carry the loot to a chest"),
            ("dlg.accepted.smelt", "переплавить руду", "smelt ore"),
            ("dlg.accepted.repair", "починить снаряжение", "repair gear"),
            ("dlg.accepted.plant", "посадить семена", "plant seeds"),
            ("dlg.accepted.harvest", "собрать урожай", "harvest crops"),
            ("dlg.accepted.charcoal", "нажечь уголь", "burn charcoal"),
            ("dlg.accepted.fish", "наловить рыбы", "catch fish"),
            ("dlg.accepted.sort", "разложить вещи по сундукам", "sort items into chests"),
            ("dlg.accepted.camp", "разбить лагерь", "set up camp"),
            ("dlg.accepted.rest", "отдохнуть", "rest"),
            ("dlg.accepted.campaign", "большая задача", "big task"),
            ("dlg.accepted.order", "поручение", "order"),

            // ответы на вопросы о состоянии
            ("dlg.map.unavailable", "Модуль личной карты недоступен.", "The personal map module is unavailable."),
            ("dlg.needs.vitals", "Здоровье {0}/{1}, выносливость {2}/{3}. {4}.", "Health {0}/{1}, stamina {2}/{3}. {4}."),
            ("dlg.needs.heal", "Нужно безопасное восстановление здоровья.", "I need to recover my health safely."),
            ("dlg.needs.stamina", "Нужно восстановить запас сил до продолжения боя.", "I need to recover my stamina before fighting on."),
            ("dlg.needs.pack_full", "Рюкзак близок к пределу {0}; нужно освободить место.", "My pack is close to its {0} limit; I need to free some space."),
            ("dlg.needs.now", "Сейчас: {0}", "Now: {0}"),
            ("dlg.memory.none", "Подтверждённых событий пока нет.", "No confirmed events yet."),
            ("dlg.memory.recheck", "(нужно перепроверить)", "(needs rechecking)"),
            ("dlg.memory.relation", "С тобой было {0} подтверждённых совместных событий; доверие {1}.", "We have shared {0} confirmed events; trust {1}."),
            ("dlg.personality", "Порог отхода по здоровью: {0}%; резерв выносливости: {1}%. Характер сохраняется с моим ID; разрешения игрока имеют приоритет.", "Health retreat threshold: {0}%; stamina reserve: {1}%. My character is saved under my ID; the player's permissions take priority."),
            ("dlg.dangers.none", "Наблюдений опасных мест нет.", "No dangerous places observed."),
            ("dlg.resources.none", "Наблюдений ресурсных мест нет.", "No resource sites observed."),
            ("dlg.survey.unavailable", "Модуль осмотра недоступен.", "The survey module is unavailable."),
            ("dlg.repair.unavailable", "Модуль ремонта недоступен.", "The repair module is unavailable."),
            ("dlg.markers.unavailable", "Отметки на карте недоступны.", "Map markers are unavailable."),
            ("dlg.stop.said_last", "Что я сказал последним: {0}.", "What I said last: {0}."),
            ("dlg.stop.no_reason", "Если здесь нет причины остановки, отдельная причина ещё не зарегистрирована.", "If there is no stop reason here, no separate reason has been registered yet."),
            ("dlg.cap.memory_failed", "Память не восстановлена: {0}", "My memory was not restored: {0}"),
            ("dlg.cap.items_failed", "Имущество не восстановлено. Что я сказал последним: {0}", "My belongings were not restored. What I said last: {0}"),
            ("dlg.cap.food_failed", "Питание не восстановлено. Что я сказал последним: {0}", "My food state was not restored. What I said last: {0}"),
            ("dlg.cap.state_not_ready", "Состояние NPC ещё не восстановлено.", "My state has not been restored yet."),
            ("dlg.cap.summary_said_last", "{0}. Что я сказал последним: {1}", "{0}. What I said last: {1}"),
            ("dlg.cap.journal_held", "Изменения имущества заблокированы защитой журнала; исполнитель должен проверить сохранённую операцию. Что я сказал последним: {0}", "Item changes are blocked by the journal guard; the executor must check the saved operation. What I said last: {0}"),
            ("dlg.cap.checks_failed", "Текущая проверка полномочий, готовности или прямой видимости не пройдена. Что я сказал последним: {0}", "The current check of authority, readiness or line of sight failed. What I said last: {0}"),
            ("dlg.cap.map_closed", "Обмен личной картой сейчас закрыт: {0}", "Personal map exchange is closed right now: {0}"),
            ("dlg.visited.none", "Лично посещённых точек в памяти пока нет.", "I have no personally visited places in memory yet."),
            ("dlg.visited.list", "Последние личные точки X/Z: {0}. Это места прошлых посещений, а не актуальные ресурсы.", "My latest personal points X/Z: {0}. These are places of past visits, not current resources."),
            ("dlg.source.player_map", "получено с картой игрока", "received with the player's map"),
            ("dlg.source.player_report", "сообщено игроком", "reported by the player"),
            ("dlg.source.game_result", "подтверждено игровым действием", "confirmed by a game action"),
            ("dlg.source.own", "наблюдал лично", "observed myself"),

            // слова «стоп»
            ("dlg.stop.mode.forage", "добыча", "gathering"),
            ("dlg.stop.mode.collect", "подбор вещей", "item pickup"),
            ("dlg.stop.mode.economy", "хозяйственное поручение", "supply task"),
            ("dlg.stop.mode.build", "стройка", "building"),
            ("dlg.stop.mode.scout", "разведка", "scouting"),
            ("dlg.stop.goal", "цель", "goal"),
            ("dlg.stop.campaign", "кампания", "campaign"),
            ("dlg.stop.smelting", "плавка", "smelting"),
            ("dlg.stop.camp_apart", "лагерь («продолжи лагерь»)", "camp (\"continue camp\")"),
            ("dlg.stop.brewing_apart", "варка («продолжи варку»)", "brewing (\"resume brewing\")"),
            ("dlg.stop.cooking", "готовка", "cooking"),
            ("dlg.stop.haul", "ходка с грузом", "haul trip"),
            ("dlg.stop.logistics", "поход за вещами в сундуки", "trip to fetch items from chests"),
            ("dlg.stop.chest_sort", "сортировка сундуков (взятое верну в сундуки)", "chest sorting (I will put back what I took)"),
            ("dlg.stop.farm", "работа на грядках", "garden work"),
            ("dlg.stop.terraform", "земляные работы", "groundwork"),
            ("dlg.stop.fishing", "рыбалка", "fishing"),
            ("dlg.stop.repair", "ремонт", "repairs"),
            ("dlg.stop.fire", "уход за огнём", "fire tending"),
            ("dlg.stop.sleep", "сон (встаю)", "sleep (I am getting up)"),
            ("dlg.stop.coal_failed", "Угольный заказ не снялся: {0}", "The charcoal order was not cancelled: {0}"),
            ("dlg.stop.coal_open", "Угольный заказ пока идёт: запись в журнале ещё не сверена, скажи «стоп» ещё раз чуть позже.", "The charcoal order is still running: the journal entry is not reconciled yet, say \"stop\" again a little later."),
            ("dlg.stop.stay_refused_after", "Команда стоять не принята игровым исполнителем.", "The game executor did not accept the stand-still command."),
            ("dlg.stop.refused", "Команда не принята игровым исполнителем.", "The game executor did not accept the command."),
            ("dlg.stop.stopped", "Остановился и жду.", "I stopped and I am waiting."),
            ("dlg.stop.standing", "Стою и жду.", "I am standing and waiting."),
            ("dlg.stop.paused_hint", "Работа на паузе: «продолжай» — вернусь к ней, «отмени задачу» — брошу, «за мной» — пойду с тобой.", "Work is paused: \"continue\" and I go back to it, \"cancel the task\" and I drop it, \"follow me\" and I come with you."),
            ("dlg.stop.paused_many", "На паузе сразу: {0} — «продолжай» возвращает их по одному, первым — {1}.", "Paused together: {0} — \"continue\" brings them back one at a time, {1} first."),
            ("dlg.stop.paused_apart", "На паузе отдельно: {0}.", "Paused separately: {0}."),
            ("dlg.stop.ended", "Прервано без паузы: {0} — «продолжай» этого не вернёт, скажи заново.", "Interrupted without a pause: {0} — \"continue\" will not bring it back, say it again."),
            ("dlg.stop.follow_hint", "«за мной» — пойду с тобой.", "\"follow me\" and I come with you."),
            ("dlg.stop.camp_stopped", "Работу над лагерем остановил: «продолжи лагерь» — вернусь, «сверни лагерь» — закрою совсем.", "I stopped the camp work: \"continue camp\" and I come back, \"pack up camp\" and I close it for good."),

            // передача предметов
            ("dlg.handover.unclear", "Не разобрал, что и сколько передать. Ничего не передано.", "I did not catch what and how much to hand over. Nothing was handed over."),
            ("dlg.handover.nothing", "Ничего не передано.", "Nothing was handed over."),
            ("dlg.handover.refused_short", "передача отказала.", "the hand-over was refused."),
            ("dlg.handover.failed", "Передача не удалась: {0}. Проверь рюкзаки: что именно переехало, видно в «Вещах».", "The hand-over failed: {0}. Check both packs: what exactly moved is shown in \"Inventory\"."),

            // целевые поручения и отчёты исполнителя
            ("dlg.target.mismatch", "Целевое поручение не совпало с разобранной фразой; ничего не принято.", "The targeted order does not match the parsed phrase; nothing was accepted."),
            ("dlg.target.escort_missing", "Целевой сбор при сопровождении ещё не подключён; составная задача не принята.", "Targeted gathering while following is not connected yet; the compound task was not accepted."),
            ("dlg.target.phrase_unconfirmed", "Исходная фраза не подтверждает это целевое поручение; ничего не принято.", "The original phrase does not confirm this targeted order; nothing was accepted."),
            ("dlg.target.needs_commander", "Нужны живой разрешённый командир рядом и исправное состояние; сбор не принят.", "A living, permitted commander nearby and a sound state are needed; the gathering was not accepted."),
            ("dlg.target.item_unconfirmed", "Точный игровой предмет сейчас не подтверждён; сбор не принят.", "The exact game item is not confirmed right now; the gathering was not accepted."),
            ("dlg.target.no_executor", "Понимаю точный ресурс и количество, но исполнитель целевого сбора ещё не подключён; задача не принята.", "I understand the exact resource and amount, but the targeted-gathering executor is not connected yet; the task was not accepted."),
            ("dlg.report.accepted_unconfirmed", "Команда принята; результат ещё не подтверждён.", "Command accepted; the result is not confirmed yet."),
            ("dlg.report.not_accepted", "Команда не принята.", "The command was not accepted."),

            // комментарий спутника к повержению босса
            ("dlg.remark.boss_down", "Босс «{0}» повержен (ключ мира подтверждён).", "Boss \"{0}\" defeated (world key confirmed)."));
    }

    /// <summary>
    /// Регистрирует русский и английский текст каждой строки таблицы
    /// как перевод по умолчанию.
    /// </summary>
    internal static class DialogueLiveTranslationDefaults
    {
        /// <summary>
        /// Copies every row of the shared table into the localization defaults, one call per row,
        /// in the order the rows were written. The localization layer only has these keys as
        /// defaults after this has run, so it must happen before anything asks
        /// CompanionLocalization for a dlg. key. Get and Format read the table directly and do not
        /// depend on this step.
        /// </summary>
        internal static void Register()
        {
            // The tuple's positions set the meaning of each argument: Item1 is the key, Item2 the
            // Russian text and Item3 the English text. Reordering the tuple fields in the table,
            // or the arguments here, would register each text under the wrong language. Because
            // the rows come from the same Table field that Get and Format read, the lookup and the
            // registered defaults cannot drift apart.
            foreach (var row in DialogueLiveText.Table.Rows)
                CompanionLocalization.RegisterDefaults(row.Item1, row.Item2, row.Item3);
        }
    }
}
