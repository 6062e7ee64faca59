/*
 * Holds the chat reply lines as static CoreLine fields, each built from a lookup key, a Russian
 * text and an English text, and the grouped small-talk answers. DialogueReplies reads StatusNow,
 * NoDeathRecord, MutationUnavailable, NoExecutor, CommandAccepted and CommandRejected through
 * CoreText.Text and CoreText.Format. FaceSmallTalk picks from SmallTalk by group index, so the
 * group order must stay greeting, thanks, praise, acknowledgement, farewell, apology, confusion,
 * presence check, the same order Classify returns. All is declared after SmallTalk on purpose:
 * static readonly fields initialize in textual order, and moving All above SmallTalk would pass
 * null to CoreText.Collect.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    // Тексты «ответов по фактам» вместо английских литералов. Не дубли существующих: покрыты
    // самостоятельные ответы чата — закрытый доступ, отказы и пробелы опроса фактов, умения из отчёта,
    // итоги исполнения, маски реплик и разговорные словообороты. Имена переключателей и разметка не
    // локализуются. Сами факты (отчёты CheckCompanionReport) остаются как есть — их состав меняет вся
    // связка в один заход (этап 9 переноса).
    public static class DialogueReplyTexts
    {
        /// <summary>
        /// Keys follow the form core.chat.&lt;group&gt;.&lt;name&gt;, with the groups access, none,
        /// cap, reply and talk; the English text is the last constructor argument.
        /// </summary>
        public static readonly CoreLine AccessState = new(
            "core.chat.access.state",
            "Действия закрыты: состояние или память не удалось безопасно загрузить.",
            "Actions are closed: my state or memory could not be loaded safely.");

        /// <summary>
        /// The access lines have no {0} slot, so each reads as a complete sentence without
        /// formatting arguments.
        /// </summary>
        public static readonly CoreLine AccessDead = new(
            "core.chat.access.dead", "Сейчас разговор недоступен: персонаж погиб.",
            "I cannot talk right now: the character has died.");

        public static readonly CoreLine AccessNotRunHere = new(
            "core.chat.access.notrunhere", "Этот экземпляр не исполняет NPC в текущем мире.",
            "This game instance does not run the NPC in the current world.");

        public static readonly CoreLine AccessNotCommander = new(
            "core.chat.access.notcommander", "У тебя нет права командовать этим напарником.",
            "You have no right to command this companion.");

        public static readonly CoreLine AccessSight = new(
            "core.chat.access.sight", "Между нами препятствие; подойди для разговора.",
            "There is an obstacle between us; come closer to talk.");

        /// <summary>
        /// The three-metre range is written literally into both language texts rather than passed
        /// in, so changing the allowed distance means editing both strings.
        /// </summary>
        public static readonly CoreLine AccessDistance = new(
            "core.chat.access.distance", "Подойди на расстояние до трёх метров.",
            "Come within 3 m of me.");

        /// <summary>
        /// Each none-group line's name ends in the same word as a DialogueSnapshot field that
        /// Respond returns for a query, for example NoSurvey and facts.Survey. Respond returns that
        /// field unchanged and never reads these lines itself.
        /// </summary>
        public static readonly CoreLine NoStatus = new(
            "core.chat.none.status", "Состояние ещё не получено.", "My state has not been received yet.");

        public static readonly CoreLine NoStopReason = new(
            "core.chat.none.stopreason", "Отдельная причина остановки не зарегистрирована.",
            "No separate stop reason is recorded.");

        public static readonly CoreLine NoNeeds = new(
            "core.chat.none.needs", "Потребности ещё не проверены.", "My needs have not been checked yet.");

        public static readonly CoreLine NoCapabilities = new(
            "core.chat.none.capabilities", "Исполнители команд ещё не подключены.",
            "The command executors are not connected yet.");

        public static readonly CoreLine NoMemory = new(
            "core.chat.none.memory", "Подтверждённых событий пока нет.", "There are no confirmed events yet.");

        public static readonly CoreLine NoPersonality = new(
            "core.chat.none.personality", "Характер ещё не загружен.", "My personality is not loaded yet.");

        /// <summary>
        /// The field name differs from its key: the key's last segment is languagenote, which
        /// matters when searching by key.
        /// </summary>
        public static readonly CoreLine LocalRulesNote = new(
            "core.chat.none.languagenote", "Отвечаю локальными правилами; языковая модель не подключена.",
            "I answer with local rules; the language model is not connected.");

        public static readonly CoreLine NoVisited = new(
            "core.chat.none.visited", "Личная карта ещё не загружена.", "My personal map is not loaded yet.");

        public static readonly CoreLine NoDangers = new(
            "core.chat.none.dangers", "Наблюдения опасностей ещё не получены.",
            "No danger observations have been received yet.");

        public static readonly CoreLine NoResources = new(
            "core.chat.none.resources", "Наблюдения ресурсов ещё не получены.",
            "No resource observations have been received yet.");

        public static readonly CoreLine NoSurvey = new(
            "core.chat.none.survey", "Отчёт об осмотре ещё не получен.",
            "The survey report has not been received yet.");

        /// <summary>
        /// Unlike its neighbours, this line does not say that data is still missing; it states a
        /// fixed rule that the companion acts on its own only with permission.
        /// </summary>
        public static readonly CoreLine NoRoutine = new(
            "core.chat.none.routine",
            "Самостоятельного распорядка нет: без твоего разрешения я ничего не делаю сам.",
            "I have no routine of my own: without your permission I do nothing on my own.");

        public static readonly CoreLine NoRepair = new(
            "core.chat.none.repair", "Состояние моего износа и ремонта ещё не получено.",
            "The state of my wear and repairs has not been received yet.");

        /// <summary>
        /// Haul, smelt, farm, gear, stance, sneak and goal lines all use the "has not been received
        /// yet" wording, which sets them apart from the later "has not been asked yet" lines.
        /// </summary>
        public static readonly CoreLine NoHaul = new(
            "core.chat.none.haul", "Состояние ходок к сундуку ещё не получено.",
            "The state of my chest runs has not been received yet.");

        public static readonly CoreLine NoSmelt = new(
            "core.chat.none.smelt", "Состояние плавки ещё не получено.",
            "The smelting state has not been received yet.");

        public static readonly CoreLine NoFarm = new(
            "core.chat.none.farm", "Состояние огорода ещё не получено.",
            "The garden state has not been received yet.");

        public static readonly CoreLine NoGear = new(
            "core.chat.none.gear", "Состояние моего снаряжения ещё не получено.",
            "The state of my gear has not been received yet.");

        public static readonly CoreLine NoStance = new(
            "core.chat.none.stance", "Боевая стойка ещё не получена.",
            "My combat stance has not been received yet.");

        public static readonly CoreLine NoSneak = new(
            "core.chat.none.sneak", "Состояние скрытного шага ещё не получено.",
            "The sneaking state has not been received yet.");

        public static readonly CoreLine NoGoalLoop = new(
            "core.chat.none.goalloop", "Состояние цели ещё не получено.",
            "The goal state has not been received yet.");

        /// <summary>
        /// From here to NoCharcoal the wording changes to "not asked yet", which describes a query
        /// that has not run, not data that has not arrived.
        /// </summary>
        public static readonly CoreLine NoKnowledge = new(
            "core.chat.none.knowledge", "База знаний ещё не опрошена.",
            "The knowledge base has not been asked yet.");

        public static readonly CoreLine NoCampaign = new(
            "core.chat.none.campaign", "Состояние кампании ещё не получено.",
            "The campaign state has not been received yet.");

        public static readonly CoreLine NoCampaignPlan = new(
            "core.chat.none.campaignplan", "План кампании ещё не получен.",
            "The campaign plan has not been received yet.");

        public static readonly CoreLine NoMapMarkers = new(
            "core.chat.none.mapmarkers", "Отметки на карте ещё не опрошены.",
            "The map marks have not been asked yet.");

        public static readonly CoreLine NoGatherLimits = new(
            "core.chat.none.gatherlimits", "Запасы и лимиты ещё не опрошены.",
            "Stocks and limits have not been asked yet.");

        /// <summary>
        /// Respond maps three storage intents (where, status, trip advice) to the single
        /// facts.Storage field; this one line matches that shared field.
        /// </summary>
        public static readonly CoreLine NoStorage = new(
            "core.chat.none.storage", "Сундуки ещё не опрошены.", "The chests have not been asked yet.");

        public static readonly CoreLine NoCamp = new(
            "core.chat.none.camp", "Лагерь ещё не опрошен.", "The camp has not been asked yet.");

        public static readonly CoreLine NoCharcoal = new(
            "core.chat.none.charcoal", "Угольное поручение ещё не опрошено.",
            "The charcoal order has not been asked yet.");

        /// <summary>
        /// The three cap-group availability lines go from widest to narrowest: accept orders, then
        /// only stop or retreat, then only report.
        /// </summary>
        public static readonly CoreLine CanAcceptOrder = new(
            "core.chat.cap.acceptorder", "Сейчас могу принять поручение. Его условия проверю перед действием.",
            "I can take an order now. I will check its conditions before acting.");

        public static readonly CoreLine CanStopOnly = new(
            "core.chat.cap.stoponly", "Сейчас могу остановиться или отступить. Новые поручения пока закрыты.",
            "Right now I can only stop or retreat. New orders are closed for now.");

        public static readonly CoreLine CanReportOnly = new(
            "core.chat.cap.reportonly", "Сейчас могу сообщить состояние; действия закрыты.",
            "Right now I can only report my state; actions are closed.");

        /// <summary>
        /// Carries one {0} slot; the text is only a prefix, and the reason itself must be supplied
        /// when the line is formatted.
        /// </summary>
        public static readonly CoreLine CapabilityReason = new(
            "core.chat.cap.reason", "Причина: {0}", "Reason: {0}");

        /// <summary>
        /// A complete sentence with no slot, the placeholder-free counterpart of CapabilityReason.
        /// </summary>
        public static readonly CoreLine CapabilityReasonUnknown = new(
            "core.chat.cap.reasonunknown", "Причина ещё не уточнена; пока действовать не могу.",
            "The reason is not clear yet; I cannot act for now.");

        /// <summary>
        /// The placeholder-free counterpart of CapabilityAbilities, which takes the list of
        /// abilities in its {0} slot.
        /// </summary>
        public static readonly CoreLine NoAbilities = new(
            "core.chat.cap.noabilities", "Исполнители ещё не объявили возможностей.",
            "The executors have not announced any abilities yet.");

        public static readonly CoreLine CapabilityAbilities = new(
            "core.chat.cap.abilities", "Мои возможности: {0}", "My abilities: {0}");

        /// <summary>
        /// Respond formats this with facts.Status; a status text of "chopping" gives "Right now:
        /// chopping" in English.
        /// </summary>
        public static readonly CoreLine StatusNow = new(
            "core.chat.reply.now", "Сейчас: {0}", "Right now: {0}");

        /// <summary>
        /// Returned for all three death intents when facts.Death is null, empty or whitespace.
        /// </summary>
        public static readonly CoreLine NoDeathRecord = new(
            "core.chat.reply.nodeath", "Записей о моей гибели в журнале нет.",
            "My journal has no record of my death.");

        /// <summary>
        /// Returned when the canMutateNow delegate returns false; this check runs before the
        /// dispatch null check, so the command never runs.
        /// </summary>
        public static readonly CoreLine MutationUnavailable = new(
            "core.chat.reply.mutation",
            "Изменение состояния недоступно: исполнитель или журнал поручения не готов. Команда не выполнена.",
            "Changes are unavailable: the executor or the order journal is not ready. The command was not carried out.");

        /// <summary>
        /// Returned when dispatch is null, which is reached only after the mutation gate has passed
        /// or was not supplied.
        /// </summary>
        public static readonly CoreLine NoExecutor = new(
            "core.chat.reply.noexecutor",
            "Понимаю это намерение, но его игровой исполнитель не подключён. Команда не принята.",
            "I understand this intent, but its in-game executor is not connected. The command was not accepted.");

        /// <summary>
        /// Used only when dispatch reports Success with a blank message; the wording leaves the
        /// outcome open, because the flag covers acceptance only.
        /// </summary>
        public static readonly CoreLine CommandAccepted = new(
            "core.chat.reply.accepted", "Команда принята; результат ещё не подтверждён.",
            "Command accepted; the result is not confirmed yet.");

        /// <summary>
        /// The counterpart chosen when Success is false and the execution message is blank.
        /// </summary>
        public static readonly CoreLine CommandRejected = new(
            "core.chat.reply.rejected", "Команда не принята.", "Command not accepted.");

        /// <summary>
        /// A short bracketed tag rather than a sentence, with no {0} slot.
        /// </summary>
        public static readonly CoreLine ModelTag = new(
            "core.chat.reply.modeltag", "[ИИ]", "[AI]");

        // Разговорные реплики по видам случая, по нескольку вариантов на каждый.
        public static readonly CoreLine[][] SmallTalk =
        {
            new[]
            {
                new CoreLine("core.chat.talk.hello1", "Привет! Я тут. Чем займёмся?", "Hi! I'm here. What shall we do?"),
                new CoreLine("core.chat.talk.hello2", "Привет! Готов работать — скажи, что нужно.", "Hi! Ready to work: tell me what you need."),
                new CoreLine("core.chat.talk.hello3", "Здравствуй! Что делаем?", "Hello! What are we doing?"),
            },
            new[]
            {
                new CoreLine("core.chat.talk.thanks1", "Всегда пожалуйста!", "Anytime!"),
                new CoreLine("core.chat.talk.thanks2", "Рад помочь.", "Glad to help."),
                new CoreLine("core.chat.talk.thanks3", "Не за что, обращайся.", "No problem, just ask."),
            },
            new[]
            {
                new CoreLine("core.chat.talk.praise1", "Спасибо, стараюсь!", "Thanks, I try!"),
                new CoreLine("core.chat.talk.praise2", "Приятно слышать!", "Nice to hear!"),
                new CoreLine("core.chat.talk.praise3", "Вместе справимся.", "We'll manage together."),
            },
            new[]
            {
                new CoreLine("core.chat.talk.ack1", "Понял.", "Got it."),
                new CoreLine("core.chat.talk.ack2", "Хорошо.", "All right."),
                new CoreLine("core.chat.talk.ack3", "Договорились.", "Agreed."),
            },
            new[]
            {
                new CoreLine("core.chat.talk.bye1", "Пока! Буду рядом.", "Bye! I'll be near."),
                new CoreLine("core.chat.talk.bye2", "До встречи!", "See you!"),
                new CoreLine("core.chat.talk.bye3", "Увидимся.", "See you around."),
            },
            new[]
            {
                new CoreLine("core.chat.talk.sorry1", "Всё в порядке.", "It's all right."),
                new CoreLine("core.chat.talk.sorry2", "Ничего страшного.", "No harm done."),
                new CoreLine("core.chat.talk.sorry3", "Забыли.", "Forget it."),
            },
            new[]
            {
                new CoreLine("core.chat.talk.help1",
                    "Спроси «что умеешь» — коротко расскажу, что я могу.",
                    "Ask \"what can you do\" and I will briefly tell you what I can do."),
                new CoreLine("core.chat.talk.help2",
                    "Скажи, например, «за мной», «жди тут» или «сруби 10 дерева».",
                    "Say, for example, \"follow me\", \"wait here\" or \"chop 10 wood\"."),
            },
            new[]
            {
                new CoreLine("core.chat.talk.here1", "Да, я здесь.", "Yes, I'm here."),
                new CoreLine("core.chat.talk.here2", "Тут я, слушаю.", "I'm here, listening."),
            },
        };

        // Все строки класса вместе с разговорными репликами.
        public static readonly CoreLine[] All = CoreText.Collect(
            typeof(DialogueReplyTexts), SmallTalk);
    }
}
