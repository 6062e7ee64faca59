/*
 * Holds the companion UI's Russian and English strings in one key-indexed table and serves them by
 * key. Get builds a dictionary from the table on its first call and passes each found pair through
 * CompanionLocalization.Text. Format runs that result through string.Format. Register sends the
 * same rows, plus live-text defaults and quick-command rows, to
 * CompanionLocalization.RegisterDefaults, so the registered defaults and the strings Get uses come
 * from the same table.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion {
    /// <summary>
    /// Static holder for the UI text table and its lookup. It has no instances, and its only state
    /// is the lazily built dictionary.
    /// </summary>
    internal static class UiShellText {
        /// <summary>
        /// Each row is a key, its Russian text and its English text, in that order. Rows such as
        /// ui.age.min, ui.camp.progress or ui.notes.where carry composite-format placeholders and
        /// are meant for Format. Rows ending in a number form runs: tab tips 0–6 and compass points
        /// 0–7. A key built outside those ranges is absent from the table, so Get returns the key
        /// itself.
        /// </summary>
        internal static readonly (string key, string ru, string en)[] Table = {
            ("ui.role.follow", "Следовать", "Follow"),
            ("ui.role.stay", "Стоять", "Stay"),
            ("ui.role.guard", "Охранять", "Guard"),
            ("ui.role.work", "Работа", "Work"),
            ("ui.role.follow.tip", "Идти за тобой и держаться рядом.", "Walk with you and stay close."),
            ("ui.role.stay.tip", "Ждать на этом месте.", "Wait at this spot."),
            ("ui.role.guard.tip", "Охранять это место и тебя.", "Guard this spot and you."),
            ("ui.role.work.tip", "Открыть поручения: сбор, добыча, стройка, походы.", "Open tasks: gathering, harvesting, building, trips."),
            ("ui.reason.too_far", "Подойди ближе: до 3 м и в прямой видимости.", "Move closer: within 3 m and in line of sight."),
            ("ui.reason.remote_limit", "Издали эта команда недоступна.", "This command is not available from afar."),
            ("ui.reason.remote_view", "Издали вкладка только для просмотра.", "From afar this tab is view-only."),
            ("ui.reason.dead", "Напарник сейчас недоступен.", "The companion is unavailable."),
            ("ui.food", "Сытость", "Fed"),
            ("ui.scale.up", "Крупнее", "Larger"),
            ("ui.scale.down", "Мельче", "Smaller"),
            ("ui.close.tip", "Закрыть (Esc)", "Close (Esc)"),
            ("ui.drag.tip", "Перетащи окно за заголовок", "Drag the window by its title"),
            ("ui.hint.keys", "Esc закрыть · Ctrl+1…7 вкладки · стрелки, Tab, Alt+1…4 · F7 на расстоянии", "Esc close · Ctrl+1..7 tabs · arrows, Tab, Alt+1..4 · F7 remote"),
            ("ui.input.placeholder", "Скажи или прикажи: «иди добудь …», «сделай …», «построй …»", "Say or order: \"go get …\", \"make …\", \"build …\""),
            ("ui.suggest.title", "Подсказки · Tab принимает", "Suggestions · Tab accepts"),
            ("ui.work.order.title", "Приказ словами", "Order in words"),
            ("ui.work.order.hint", "Напиши в строке внизу или начни с готового слова:", "Type in the line below or start with a ready word:"),
            ("ui.work.chip.get", "Добыть…", "Get…"),
            ("ui.work.chip.make", "Сделать…", "Make…"),
            ("ui.work.chip.build", "Построить…", "Build…"),
            ("ui.work.rights.title", "Права для самостоятельной работы", "Rights for independent work"),
            ("ui.work.autonomy", "Самостоятельные походы", "Independent trips"),
            ("ui.work.autonomy.off", "Выключено: без этого права задачи кампании (плана из нескольких шагов) не выполняются.", "Off: campaign orders do not run without this right."),
            ("ui.work.autonomy.on", "Включено: могу идти по цепочке этапов, пока рядом нет опасности.", "On: I can follow a chain of steps while there is no danger."),
            ("ui.work.far_off", "Нет права на дальние выходы", "No right for far trips"),
            ("ui.work.enable", "Включить", "Turn on"),
            ("ui.work.rights_loading", "Права загружаются…", "Loading rights…"),
            ("ui.work.rights_far", "Права меняются при встрече.", "Rights change when we meet."),
            ("ui.work.together.title", "Рядом со мной", "Along with me"),
            ("ui.work.gather.title", "Сбор и добыча", "Gather and harvest"),
            ("ui.work.build.title", "Стройка", "Building"),
            ("ui.work.more.title", "Прочее", "More"),
            ("ui.work.stepper.minus", "−", "−"),
            ("ui.work.stepper.plus", "+", "+"),
            ("ui.rights.campaign.hint", "Выключи главный переключатель, чтобы остановить все самостоятельные походы сразу.", "Turn the master switch off to stop all independent trips at once."),
            ("ui.rights.group.dim", "Действует только при включённом главном переключателе.", "Works only while the master switch is on."),
            ("ui.items.mine", "Рюкзак напарника", "Companion pack"),
            ("ui.items.yours", "Твой рюкзак", "Your pack"),
            ("ui.tab.short.talk", "Речь", "Talk"),
            ("ui.map.markers", "Метки на карте", "Map markers"),
            ("ui.status.nothing", "Пока без дела", "Idle for now"),
            ("ui.pack.short", "Рюкзак", "Pack"),
            ("ui.tab.tip.0", "Поговорить и задать вопрос. Ctrl+1", "Talk or ask a question. Ctrl+1"),
            ("ui.tab.tip.1", "Вещи напарника и твои: взять, отдать, еда, навыки. Ctrl+2", "Companion's and your items: take, give, food, skills. Ctrl+2"),
            ("ui.tab.tip.2", "Поручения: сбор, добыча, стройка, походы и ход кампании. Ctrl+3", "Tasks: gathering, harvesting, building, trips and campaign progress. Ctrl+3"),
            ("ui.tab.tip.3", "Что напарник знает о карте и обмен картами. Ctrl+4", "What the companion knows of the map and map exchange. Ctrl+4"),
            ("ui.tab.tip.4", "Правила боя, еды и дома. Ctrl+5", "Rules for combat, food and home. Ctrl+5"),
            ("ui.tab.tip.5", "Что напарник делает сам и что только по твоему слову. Ctrl+6", "What the companion does by itself and what only on your word. Ctrl+6"),
            ("ui.tab.tip.6", "Что напарник помнит: дела, места, опасности. Ctrl+7", "What the companion remembers: deeds, places, dangers. Ctrl+7"),
            ("ui.work.presets", "Быстро: штук", "Quick: units"),
            ("ui.work.radius_presets", "Радиус, м", "Radius, m"),
            ("ui.tab.notes", "Заметки", "Notes"),
            ("ui.notes.title", "Что я помню", "What I remember"),
            ("ui.notes.intro", "Только то, что записано в моём журнале: увиденное лично, подтверждённые дела и то, что ты мне сказал. Ничего из этого не угадано.", "Only what is in my journal: things I saw myself, confirmed deeds and what you told me. Nothing here is guessed."),
            ("ui.notes.empty", "Пока записей нет. Походи со мной: я записываю то, что вижу рядом.", "No entries yet. Walk with me: I note what I see nearby."),
            ("ui.notes.loading", "Журнал ещё загружается…", "The journal is still loading…"),
            ("ui.notes.group.did", "Что я делал", "What I did"),
            ("ui.notes.group.dangers", "Опасности", "Dangers"),
            ("ui.notes.group.resources", "Ресурсы", "Resources"),
            ("ui.notes.group.places", "Места", "Places"),
            ("ui.notes.group.rules", "Твои правила", "Your rules"),
            ("ui.notes.group.trouble", "Трудности", "Trouble"),
            ("ui.notes.src.saw", "видел лично", "saw myself"),
            ("ui.notes.src.verified", "подтверждено игрой", "confirmed by the game"),
            ("ui.notes.src.told", "сказал игрок", "told by you"),
            ("ui.notes.stale", "нужно перепроверить", "needs a re-check"),
            ("ui.notes.more", "…и ещё записей: {0}", "…and {0} more entries"),
            ("ui.notes.where", "{0} м, {1}", "{0} m, {1}"),
            ("ui.age.now", "только что", "just now"),
            ("ui.age.min", "{0} мин назад", "{0} min ago"),
            ("ui.age.hour", "{0} ч назад", "{0} h ago"),
            ("ui.age.day", "{0} сут назад", "{0} d ago"),
            ("ui.compass.0", "север", "north"),
            ("ui.compass.1", "северо-восток", "north-east"),
            ("ui.compass.2", "восток", "east"),
            ("ui.compass.3", "юго-восток", "south-east"),
            ("ui.compass.4", "юг", "south"),
            ("ui.compass.5", "юго-запад", "south-west"),
            ("ui.compass.6", "запад", "west"),
            ("ui.compass.7", "северо-запад", "north-west"),
            ("ui.guide.working", "Занят поручением: иду к цели или делаю работу.", "Busy with a task: heading to the target or doing the work."),
            ("ui.guide.following", "Иду за тобой и держусь рядом.", "Following you and staying close."),
            ("ui.guide.waiting_command", "Стою и жду команды. Скажи «за мной» или дай поручение.", "Standing by for a command. Say \"follow me\" or give a task."),
            ("ui.guide.guarding", "Охраняю это место и тебя; нападаю только по правилам боя.", "Guarding this spot and you; I attack only by the combat rules."),
            ("ui.guide.retreating", "Отхожу: рядом опасно или ты позвал к себе.", "Falling back: danger nearby or you called me over."),
            ("ui.guide.resting", "Отдыхаю: восстанавливаю силы у огня или под крышей.", "Resting by a fire or under a roof to recover."),
            ("ui.guide.recovering_cold", "Мёрзну: ищу тепло, пока не восстановлюсь.", "Cold: looking for warmth until I recover."),
            ("ui.guide.recovering_wet", "Промок: пережидаю, пока высохну.", "Wet: waiting until I dry."),
            ("ui.guide.recovering_vitals", "Восстанавливаю здоровье и силы, к работе пока не берусь.", "Recovering health and stamina; not starting work yet."),
            ("ui.guide.paused_danger", "Работа на паузе: рядом опасность. Продолжу, когда станет безопасно.", "Work paused: danger nearby. I will go on when it is safe."),
            ("ui.guide.no_shelter", "Нужно укрытие, но подходящего не нашёл.", "I need shelter but found none."),
            ("ui.guide.no_path", "Не вижу пути к цели обычным шагом. Подскажи другую цель или подойди.", "I see no walkable path to the target. Give another target or come closer."),
            ("ui.guide.no_tool", "Нет рабочего инструмента или он сломан. Передай новый или дай починить.", "No working tool, or it is broken. Hand me one or let me repair it."),
            ("ui.guide.inventory_full", "Рюкзак полон или я перегружен. Разгрузи меня или выложи вещи.", "My pack is full or I am overloaded. Take items or have me drop them."),
            ("ui.guide.nothing_found", "В проверенной области ничего не нашёл. Укажи другое место или радиус.", "Nothing found in the checked area. Name another place or radius."),
            ("ui.guide.finished", "Поручение выполнено.", "The task is finished."),
            ("ui.guide.waiting_answer", "Жду твоего ответа на мой вопрос.", "Waiting for your answer to my question."),
            ("ui.guide.conversation", "Остановился для разговора: пока окно открыто, работа ждёт.", "Stopped to talk: work waits while the window is open."),
            ("ui.guide.commander_away", "Ты далеко: без тебя дальние задачи не продолжаю.", "You are far away: I do not continue distant tasks without you."),
            ("ui.guide.ownership_lost", "Связь потеряна: мной управляет другой игрок или меня не видно рядом. Подойди ближе.", "Lost contact with my owner (other owner or not loaded). Come closer."),
            ("ui.guide.not_ready", "Ещё не готов: загружаюсь или проверяю состояние.", "Not ready yet: loading or checking my state."),
            ("ui.guide.stuck", "Застрял: пробую обойти преграду; если не выйдет, скажу, что мешает.", "Stuck: trying to get around an obstacle; I will say what blocks me."),
            ("ui.guide.strike_blocked", "Источник найден, но удар не проходит (рельеф или преграда). Обхожу к другой точке.", "Source found but the strike is blocked (terrain or obstacle). Walking to another spot."),
            ("ui.guide.unknown", "Состояние ещё не определено: нужна свежая оценка.", "State not classified yet: a fresh assessment is needed."),
            ("ui.camp.title", "Ход кампании", "Campaign progress"),
            ("ui.camp.progress", "выполнено {0} из {1}", "{0} of {1} done"),
            ("ui.camp.hidden_done", "…выполнено ещё: {0}", "…{0} more done"),
            ("ui.camp.hidden_later", "…впереди ещё: {0}", "…{0} more ahead"),
            ("ui.camp.cancel", "Отменить кампанию", "Cancel the campaign"),
            ("ui.camp.cancel.tip", "Останавливает кампанию так же, как фраза «отмени кампанию».", "Stops the campaign like the phrase \"cancel the campaign\"."),
            ("ui.camp.mark.done", "готово", "done"),
            ("ui.camp.mark.current", "сейчас", "now"),
            ("ui.camp.mark.blocked", "мешает", "blocked"),
            ("ui.camp.mark.failed", "не вышло", "failed"),
            ("ui.camp.mark.pending", "позже", "later"),
            ("ui.camp.mark.skipped", "пропущено", "skipped"),
            ("ui.choice.title", "Что можно добыть в этом мире", "What can be obtained in this world"),
            ("ui.choice.filter", "Найти ресурс", "Find a resource"),
            ("ui.choice.sources", "источников: {0}", "sources: {0}"),
            ("ui.choice.tool", "нужен инструмент ур. {0}", "needs a tool, tier {0}"),
            ("ui.choice.order", "Составить приказ", "Compose an order"),
            ("ui.choice.order.tip", "Подставляет приказ в строку внизу: ты проверишь его и отправишь сам.", "Puts the order into the line below: you review and send it yourself."),
            ("ui.choice.loading", "Каталог игры ещё готовится…", "The game catalog is still loading…"),
            ("ui.choice.empty", "Ничего не найдено.", "Nothing found."),
            ("ui.unit.m", "м", "m"),
            ("ui.unit.min", "мин", "min"),
            ("ui.food.none", "нет еды", "no food"),
            ("ui.food.minutes", "{0} мин", "{0} min"),
            ("ui.hud.hint", "Состояние над напарником", "Status above the companion"),
        };

        /// <summary>
        /// Key-to-pair map built from Table on the first Get call. It stays null until then and is
        /// never rebuilt, so the table is scanned only once.
        /// </summary>
        private static Dictionary<string, (string ru, string en)> lookup;

        /// <summary>
        /// Returns the localized text for a key, or the key string unchanged when the table has no
        /// such row. Callers therefore get a visible key in place of missing text, never null and
        /// never an exception.
        /// </summary>
        internal static string Get(string key) {
            // The null check makes the dictionary build once, on demand. Nothing before the first
            // lookup needs Register or any other call to have run.
            if (lookup == null) {
                var dict = new Dictionary<string, (string ru, string en)>(Table.Length);
                // The indexer assigns rather than using Add, so a repeated key would not throw.
                // The row appearing later in Table would replace the earlier one.
                foreach (var row in Table) dict[row.key] = (row.ru, row.en);
                // The dictionary is filled completely before it is assigned to the field. A later
                // null check sees either no map or a whole one.
                lookup = dict;
            }
            // For a found key, both stored texts go to CompanionLocalization.Text together with
            // the key, and that call decides what string is returned. For example, ui.role.stay
            // passes "Стоять" and "Stay".
            return lookup.TryGetValue(key, out var value)
                ? CompanionLocalization.Text(key, value.ru, value.en)
                : key;
        }

        /// <summary>
        /// Gets the text through Get and inserts the arguments into its placeholders. For
        /// ui.camp.progress, if the English "{0} of {1} done" is chosen, arguments 3 and 5 give "3
        /// of 5 done". For a missing key the pattern is the key itself, which has no braces, so the
        /// key comes back as is.
        /// </summary>
        internal static string Format(string key, params object[] args) {
            string pattern = Get(key);
            // InvariantCulture keeps number formatting independent of the player's system locale,
            // so 2.5 renders as "2.5" and not "2,5". When there are fewer arguments than
            // placeholders, for example one argument for "{0} of {1} done", string.Format throws
            // FormatException. The catch then returns the raw pattern with its braces in place of
            // crashing the UI.
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, pattern, args); }
            catch (System.FormatException) { return pattern; }
        }
    }

    /// <summary>
    /// Entry point that hands the UI's default strings to CompanionLocalization.
    /// </summary>
    internal static class UiShellTranslationDefaults {
        /// <summary>
        /// Registers three groups in a fixed order: this file's table, then
        /// LiveTextTranslationDefaults, then the quick-command rows.
        /// </summary>
        internal static void Register() {
            // Every table row is registered with its key and both texts, in the same
            // Russian-then-English argument order Get uses when it calls
            // CompanionLocalization.Text.
            foreach (var row in UiShellText.Table) CompanionLocalization.RegisterDefaults(row.key, row.ru, row.en);
            // Registers the live-text defaults after the shell table and before the quick
            // commands.
            LiveTextTranslationDefaults.Register();
            // Quick-command rows come as key/value pairs whose value is indexed. Element 0 goes in
            // the Russian slot and element 1 in the English slot, so each value needs at least two
            // elements or the indexing throws.
            foreach (var row in Altarex.Valheim.LivingCompanion.Core.UiQuickCommands.TranslationRows())
                CompanionLocalization.RegisterDefaults(row.Key, row.Value[0], row.Value[1]);
        }
    }
}
