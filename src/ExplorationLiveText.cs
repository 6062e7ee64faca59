/*
 * Holds every scouting and survey status line as a table of key, Russian text and English text,
 * and exposes it through two lookups. Get returns a line by key and Format fills its numbered
 * placeholders. ExplorationLiveTranslationDefaults walks the same table's Rows and registers each
 * triple with CompanionLocalization. A line added to the table is therefore picked up by both the
 * lookups and the registration without further wiring.
 */
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Lines the scouting and survey executor reports about its own physical state (it came back, the
    /// return is blocked, the threat passed and so on). Every key has a Russian and an English string.
    /// </summary>
    internal static class ExplorationLiveText
    {
        /// <summary>
        /// Each row is a tuple of key, Russian and English, in that order, and Register below
        /// depends on that order. Keys are grouped by prefix: sct.route, sct.island, sct.survey and
        /// sct.dialogue. When editing, keep the same {n} placeholders in both languages, so one
        /// argument list fills either text. For example, sct.route.summary takes three values: {0}
        /// is the count of outer points reached out of four, and {2} is the radius in metres. A few
        /// rows, such as sct.route.back_at_start, sct.route.return_to_start and
        /// sct.route.resume_first, begin with "; " and read as continuations of another line rather
        /// than whole sentences. Likewise, sct.survey.to_you and sct.survey.to_start read as the
        /// destination that fills {1} in sct.survey.stopping.
        /// </summary>
        internal static readonly LiveTextTable Table = new LiveTextTable(
            ("sct.route.damaged", "Маршрут повреждён; исходные данные сохранены", "The route is damaged; the original data is kept"),
            ("sct.route.none", "Разведывательного маршрута нет", "There is no scouting route"),
            ("sct.route.summary", "Разведка: {0}/4 внешних точек, {1}, радиус {2} м.",
                "Scouting: {0}/4 outer points, {1}, radius {2} m."),
            ("sct.route.map_stays", "Карта остаётся у NPC до обмена через E.",
                "The map stays with the companion until it is exchanged through E."),
            ("sct.route.restore_failed", "Маршрут не восстановлен: {0}", "The route was not restored: {0}"),
            ("sct.route.save_failed", "Маршрут не сохранён: {0}", "The route was not saved: {0}"),
            ("sct.route.memory_pending",
                "Физический результат прошлой разведки ещё не сохранён в памяти; журнал удержан",
                "The physical result of the last scouting is not saved in memory yet; the journal is held"),
            ("sct.route.already", "Уже есть маршрут: продолжи или отмени его",
                "There is already a route: resume or cancel it"),
            ("sct.route.not_ready", "К разведке не готов: здоровье, силы, груз или сухая позиция",
                "Not ready to scout: health, stamina, load or dry ground"),
            ("sct.route.ground_unavailable", "Разведка недоступна: незагруженный/крутой участок",
                "Scouting is unavailable: unloaded or steep ground"),
            ("sct.route.not_started", "Разведка не начата: {0}", "Scouting was not started: {0}"),
            ("sct.route.interrupted",
                "Разведка прервана по времени/опасности/запасу сил; возвращаюсь",
                "Scouting was interrupted by time, danger or low stamina; returning"),
            ("sct.route.back_at_start", "; физически вернулся к исходной точке",
                "; I physically came back to the start point"),
            ("sct.route.return_timeout",
                "Не удалось физически вернуться за две минуты; телепорт не выполнялся",
                "I could not physically come back within two minutes; no teleport was done"),
            ("sct.route.unconfirmed_end", "Маршрут содержит неподтверждённое завершение",
                "The route contains an unconfirmed completion"),
            ("sct.route.completed",
                "Физически посетил четыре точки и вернулся. Открытия доступны через E; карта игрока не менялась.",
                "I physically visited four points and came back. The discoveries are available through E; the player's map was not changed."),
            ("sct.route.return_to_start", "; возвращаюсь к исходной точке",
                "; returning to the start point"),
            ("sct.route.return_blocked", "Возврат заблокирован: {0}", "The return is blocked: {0}"),
            ("sct.route.returning", "Возвращаюсь по физическому маршруту: {0}",
                "Returning along the physical route: {0}"),
            ("sct.route.scouting", "Разведываю ближайшую сухую область: точка {0}",
                "Scouting the nearest dry area: point {0}"),
            ("sct.route.reason.unloaded", "Участок физически не загружен", "The ground is not physically loaded"),
            ("sct.route.reason.water", "Вода или крутой перепад; плавание в разведке не разрешено",
                "Water or a steep drop; swimming is not allowed while scouting"),
            ("sct.route.reason.biome", "Выход из разрешённого Meadows/суши", "Leaving the allowed Meadows or dry land"),
            ("sct.route.reason.nopath", "Native путь к точке недоступен", "There is no native path to the point"),
            ("sct.route.resume_first", "; после продолжения сначала возвращаюсь",
                "; after resuming I come back first"),
            ("sct.route.continue_return", "Продолжаю физическое возвращение после прерывания",
                "Continuing the physical return after the interruption"),
            ("sct.route.threat_gone", "Угроза миновала; возвращаюсь с сохранёнными открытиями",
                "The threat has passed; returning with the saved discoveries"),
            ("sct.route.cancelled", "Команда отменена; открытия сохранены, возвращаюсь",
                "Command cancelled; the discoveries are saved, returning"),
            ("sct.island.restore_failed", "Журнал разведки острова не восстановлен: {0}",
                "The island scouting journal was not restored: {0}"),
            ("sct.island.save_failed", "Журнал разведки острова не сохранён: {0}",
                "The island scouting journal was not saved: {0}"),
            ("sct.survey.done", "Осмотр завершён: пройдено {0} из {1} точек, причина окончания — {2}",
                "The survey is finished: {0} of {1} points visited, it ended because: {2}"),
            ("sct.survey.restore_failed", "Журнал осмотра не восстановлен: {0}",
                "The survey journal was not restored: {0}"),
            ("sct.survey.save_failed", "Журнал осмотра не сохранён: {0}", "The survey journal was not saved: {0}"),
            ("sct.survey.return_stalled", "Исполнитель стоял и не довёл возврат за отведённое время: {0}",
                "The executor stood still and did not finish the return in time: {0}"),
            ("sct.survey.unavailable",
                "Осмотр недоступен: нужны разрешённый живой командир рядом и исправное состояние.",
                "The survey is unavailable: I need a permitted living commander nearby and a sound state."),
            ("sct.survey.memory_pending",
                "Результат прошлого осмотра или разведки ещё не сохранён в памяти; журнал удержан, новый осмотр не начат.",
                "The result of the last survey or scouting is not saved in memory yet; the journal is held, a new survey was not started."),
            ("sct.survey.already",
                "Уже есть маршрут: скажи «продолжай», «стоп» или «отмени задачу». Новый осмотр не начат.",
                "There is already a route: say \"continue\", \"stop\" or \"cancel the task\". A new survey was not started."),
            ("sct.survey.journal_not_ready",
                "Журнал наблюдений не готов: отмечать находки пока нельзя, осмотр не начат.",
                "The observation journal is not ready: finds cannot be marked yet, the survey was not started."),
            ("sct.survey.no_world_time",
                "Время мира недоступно: возраст наблюдений не определить, осмотр не начат.",
                "World time is unavailable: the age of observations cannot be determined, the survey was not started."),
            ("sct.survey.radius_range", "Радиус осмотра — от {0} до {1} м.",
                "The survey radius is from {0} to {1} m."),
            ("sct.survey.not_ready", "К осмотру не готов: {0}. Осмотр не начат.",
                "Not ready to survey: {0}. The survey was not started."),
            ("sct.survey.no_ground", "Осмотр не начат: нужна сухая загруженная поверхность под ногами.",
                "The survey was not started: I need dry loaded ground under my feet."),
            ("sct.survey.save_blocked", "Журнал осмотра не сохранён; осмотр не начат.",
                "The survey journal was not saved; the survey was not started."),
            ("sct.survey.mode_refused", "Осмотр не начался: команда режима не принята",
                "The survey did not begin: the mode command was not accepted"),
            ("sct.survey.none_active", "Активного осмотра нет.", "There is no active survey."),
            ("sct.survey.progress", "пройдено {0} из {1} точек, отмечено новых мест {2}",
                "{0} of {1} points visited, {2} new places marked"),
            ("sct.survey.already_returning", "Уже возвращаюсь; {0}.", "I am already returning; {0}."),
            ("sct.survey.return_failed",
                "Возврат уже не удалось завершить трижды; {0}. Нужна новая команда или ручная помощь.",
                "The return has already failed three times; {0}. A new command or manual help is needed."),
            ("sct.survey.stop_command", "Команда остановить осмотр и вернуться; прогресс сохранён",
                "Command to stop the survey and come back; progress saved"),
            ("sct.survey.stopping",
                "Останавливаю осмотр: {0}. Прогресс сохранён; возвращаюсь {1} и доложу.",
                "Stopping the survey: {0}. Progress is saved; I am returning {1} and will report."),
            ("sct.survey.to_you", "к тебе", "to you"),
            ("sct.survey.to_start", "к месту начала", "to the start point"),
            ("sct.survey.three_blocked", "Три точки подряд недостижимы: {0}", "Three points in a row are unreachable: {0}"),
            ("sct.survey.return_blocked", "Возврат заблокирован: {0}; телепорт не выполнялся",
                "The return is blocked: {0}; no teleport was done"),
            ("sct.survey.stopped", "Осмотр остановлен: {0}; возвращаюсь", "The survey stopped: {0}; returning"),
            ("sct.survey.damaged", "Журнал осмотра повреждён; исходные данные сохранены.",
                "The survey journal is damaged; the original data is kept."),
            ("sct.survey.loading", "Журнал осмотра ещё загружается или недоступен.",
                "The survey journal is still loading or unavailable."),
            ("sct.survey.bad_request", "Запрос осмотра вне допустимых границ; осмотр не начат.",
                "The survey request is outside the allowed bounds; the survey was not started."),
            ("sct.survey.already_source", "Уже есть маршрут: осмотр ради источника не начат.",
                "There is already a route: the source survey was not started."),
            ("sct.survey.site_unloaded", "Осмотр не начат: место осмотра не загружено.",
                "The survey was not started: the survey site is not loaded."),
            ("sct.dialogue.survey_unavailable", "Модуль осмотра недоступен.", "The survey module is unavailable."),
            ("sct.dialogue.scout_mode_refused",
                "Разведка сохранена, но игровой исполнитель не принял режим; задача закрыта без прохода.",
                "The scouting is saved, but the game executor did not accept the mode; the task was closed without a walk."),
            ("sct.dialogue.survey_mode_refused",
                "Осмотр сохранён, но игровой исполнитель не принял режим; задача закрыта без прохода.",
                "The survey is saved, but the game executor did not accept the mode; the task was closed without a walk."),
            ("sct.dialogue.scout_stop_refused",
                "Разведка остановлена в журнале, но режим возврата не принят: {0}",
                "Scouting is stopped in the journal, but the return mode was not accepted: {0}"),
            ("sct.dialogue.survey_stop_refused",
                "Осмотр остановлен в журнале, но режим возврата не принят: {0}",
                "The survey is stopped in the journal, but the return mode was not accepted: {0}"));

        /// <summary>
        /// Looks the key up in the shared table. Only keys present in the rows above can be
        /// expected to resolve.
        /// </summary>
        internal static string Get(string key) => Table.Get(key);
        /// <summary>
        /// Passes the arguments straight through to the table. Their count and order must match the
        /// {n} placeholders of that key's text, as with the three values sct.route.summary expects.
        /// </summary>
        internal static string Format(string key, params object[] args) => Table.Format(key, args);
    }

    /// <summary>
    /// Registers the live-text strings as localization defaults in both languages.
    /// </summary>
    internal static class ExplorationLiveTranslationDefaults
    {
        /// <summary>
        /// Registering by walking the table, instead of naming keys one by one, keeps this list
        /// from drifting out of step with the rows above.
        /// </summary>
        internal static void Register()
        {
            foreach (var row in ExplorationLiveText.Table.Rows)
            {
                // Item1 is the key, Item2 the Russian text and Item3 the English text, matching
                // the tuple order in which the table was built.
                CompanionLocalization.RegisterDefaults(row.Item1, row.Item2, row.Item3);
            }
        }
    }
}
