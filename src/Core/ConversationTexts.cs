/*
 * Holds the companion conversation strings as CoreLine values, each with a key, a Russian text and
 * an English text. CoreText.Text picks one of the texts at run time and falls back to the Russian
 * text when no translator is installed or the translator fails. Most entries come in Label/Prompt
 * pairs under keys of the form core.conv.qr.<name>.label and .prompt. The label is a short
 * capitalized question or order with punctuation, and the prompt is a lowercase phrase without it.
 * The All array gathers every CoreLine field by reflection, so CoreRootCatalog picks up a new
 * field without further edits.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class ConversationTexts
    {
        /// <summary>
        /// Begins with an ellipsis, so the marker reads as a tail after cut text; like every line
        /// in this class, it has no format placeholders.
        /// </summary>
        public static readonly CoreLine Shortened = new CoreLine("core.conv.shortened",
            "… [ответ сокращён]",
            "… [reply shortened]");
        /// <summary>
        /// The English text is one full question while the Russian text is two short sentences, so
        /// texts in this class are rendered freely rather than word for word.
        /// </summary>
        public static readonly CoreLine Greeting = new CoreLine("core.conv.greeting",
            "Я рядом. О чём поговорим?",
            "I'm here. What would you like to talk about?");
        /// <summary>
        /// NoState covers a state that has not arrived at all, while NoStateMessage covers only a
        /// separate message about that state not being recorded.
        /// </summary>
        public static readonly CoreLine NoState = new CoreLine("core.conv.nostate",
            "Текущее состояние ещё не получено.",
            "The current state has not been received yet.");
        public static readonly CoreLine NoStateMessage = new CoreLine("core.conv.nostatemsg",
            "Отдельное сообщение о текущем состоянии ещё не зарегистрировано.",
            "No separate message about the current state is recorded yet.");
        /// <summary>
        /// States that replies rest on current state and memory and that free AI conversation is
        /// not connected, so it must be edited together with any change to that behavior.
        /// </summary>
        public static readonly CoreLine TranscriptHint = new CoreLine("core.conv.hint",
            "Ответы основаны на текущем состоянии и личной памяти. Свободный ИИ-разговор пока не подключён.",
            "Answers are based on my current state and personal memory. Free AI conversation is not connected yet.");
        /// <summary>
        /// Fallback name; as with every line, the Russian text is the one shown when no translator
        /// is set.
        /// </summary>
        public static readonly CoreLine DefaultName = new CoreLine("core.conv.defaultname",
            "Напарник",
            "Companion");
        /// <summary>
        /// First quick-reply pair: the label is the capitalized question and the prompt is the
        /// lowercase phrase of the same request. The remaining pairs follow the same key and text
        /// pattern.
        /// </summary>
        public static readonly CoreLine QrDoingLabel = new CoreLine("core.conv.qr.doing.label",
            "Чем занят?",
            "What are you doing?");
        /// <summary>
        /// Prompts keep the lowercase, punctuation-free form in both languages.
        /// </summary>
        public static readonly CoreLine QrDoingPrompt = new CoreLine("core.conv.qr.doing.prompt",
            "что ты делаешь",
            "what are you doing");
        public static readonly CoreLine QrStoppedLabel = new CoreLine("core.conv.qr.stopped.label",
            "Почему остановился?",
            "Why did you stop?");
        public static readonly CoreLine QrStoppedPrompt = new CoreLine("core.conv.qr.stopped.prompt",
            "почему остановился",
            "why did you stop");
        public static readonly CoreLine QrAbleLabel = new CoreLine("core.conv.qr.able.label",
            "Что умеешь?",
            "What can you do?");
        public static readonly CoreLine QrAblePrompt = new CoreLine("core.conv.qr.able.prompt",
            "что ты умеешь",
            "what can you do");
        public static readonly CoreLine QrNeedLabel = new CoreLine("core.conv.qr.need.label",
            "Что тебе нужно?",
            "What do you need?");
        public static readonly CoreLine QrNeedPrompt = new CoreLine("core.conv.qr.need.prompt",
            "что тебе нужно",
            "what do you need");
        public static readonly CoreLine QrRememberLabel = new CoreLine("core.conv.qr.remember.label",
            "Что помнишь?",
            "What do you remember?");
        public static readonly CoreLine QrRememberPrompt = new CoreLine("core.conv.qr.remember.prompt",
            "что ты помнишь",
            "what do you remember");
        public static readonly CoreLine QrCharacterLabel = new CoreLine("core.conv.qr.character.label",
            "Какой у тебя характер?",
            "What is your personality?");
        public static readonly CoreLine QrCharacterPrompt = new CoreLine("core.conv.qr.character.prompt",
            "какой у тебя характер",
            "what is your personality");
        public static readonly CoreLine QrBeenLabel = new CoreLine("core.conv.qr.been.label",
            "Где ты был?",
            "Where have you been?");
        public static readonly CoreLine QrBeenPrompt = new CoreLine("core.conv.qr.been.prompt",
            "где ты был",
            "where have you been");
        public static readonly CoreLine QrDangersLabel = new CoreLine("core.conv.qr.dangers.label",
            "Какие опасности видел?",
            "What dangers have you seen?");
        /// <summary>
        /// Here the prompt is not the label reworded: the label asks which dangers were seen, while
        /// the prompt asks to show dangerous places. The resources pair does the same.
        /// </summary>
        public static readonly CoreLine QrDangersPrompt = new CoreLine("core.conv.qr.dangers.prompt",
            "покажи опасные места",
            "show dangerous places");
        public static readonly CoreLine QrResourcesLabel = new CoreLine("core.conv.qr.resources.label",
            "Какие ресурсы видел?",
            "What resources have you seen?");
        public static readonly CoreLine QrResourcesPrompt = new CoreLine("core.conv.qr.resources.prompt",
            "покажи найденные ресурсы",
            "show the resources you found");
        public static readonly CoreLine QrWaitLabel = new CoreLine("core.conv.qr.wait.label",
            "Подожди здесь",
            "Wait here");
        /// <summary>
        /// The Russian prompt is the single word for stop while the English prompt is wait here, so
        /// the two languages do not carry the same wording.
        /// </summary>
        public static readonly CoreLine QrWaitPrompt = new CoreLine("core.conv.qr.wait.prompt",
            "стой",
            "wait here");
        public static readonly CoreLine QrRetreatLabel = new CoreLine("core.conv.qr.retreat.label",
            "Отступаем",
            "Retreat");
        public static readonly CoreLine QrRetreatPrompt = new CoreLine("core.conv.qr.retreat.prompt",
            "отступаем",
            "retreat");
        public static readonly CoreLine QrFollowLabel = new CoreLine("core.conv.qr.follow.label",
            "Пойдём со мной",
            "Come with me");
        public static readonly CoreLine QrFollowPrompt = new CoreLine("core.conv.qr.follow.prompt",
            "за мной",
            "follow me");
        public static readonly CoreLine QrGuardLabel = new CoreLine("core.conv.qr.guard.label",
            "Охраняй это место",
            "Guard this place");
        public static readonly CoreLine QrGuardPrompt = new CoreLine("core.conv.qr.guard.prompt",
            "охраняй эту точку",
            "guard this spot");
        public static readonly CoreLine QrHomeLabel = new CoreLine("core.conv.qr.home.label",
            "Вернись домой",
            "Go back home");
        public static readonly CoreLine QrHomePrompt = new CoreLine("core.conv.qr.home.prompt",
            "домой",
            "home");
        public static readonly CoreLine QrNoFirstLabel = new CoreLine("core.conv.qr.nofirst.label",
            "Не нападай первым",
            "Do not attack first");
        public static readonly CoreLine QrNoFirstPrompt = new CoreLine("core.conv.qr.nofirst.prompt",
            "не атакуй первым",
            "do not attack first");
        public static readonly CoreLine QrNoChaseLabel = new CoreLine("core.conv.qr.nochase.label",
            "Не преследуй",
            "Do not chase");
        public static readonly CoreLine QrNoChasePrompt = new CoreLine("core.conv.qr.nochase.prompt",
            "не преследуй",
            "do not chase");
        public static readonly CoreLine QrContinueLabel = new CoreLine("core.conv.qr.continue.label",
            "Продолжай поручение",
            "Continue the task");
        public static readonly CoreLine QrContinuePrompt = new CoreLine("core.conv.qr.continue.prompt",
            "продолжай",
            "continue");
        public static readonly CoreLine QrCancelLabel = new CoreLine("core.conv.qr.cancel.label",
            "Отмени поручение",
            "Cancel the task");
        public static readonly CoreLine QrCancelPrompt = new CoreLine("core.conv.qr.cancel.prompt",
            "отмени задачу",
            "cancel the task");
        public static readonly CoreLine QrPlatformLabel = new CoreLine("core.conv.qr.platform.label",
            "Покажи план настила",
            "Show the platform plan");
        public static readonly CoreLine QrPlatformPrompt = new CoreLine("core.conv.qr.platform.prompt",
            "покажи план настила",
            "show the platform plan");
        public static readonly CoreLine QrFenceLabel = new CoreLine("core.conv.qr.fence.label",
            "Покажи план ограды",
            "Show the fence plan");
        public static readonly CoreLine QrFencePrompt = new CoreLine("core.conv.qr.fence.prompt",
            "покажи план ограды",
            "show the fence plan");
        public static readonly CoreLine QrScoutLabel = new CoreLine("core.conv.qr.scout.label",
            "Разведай окрестности",
            "Survey the surroundings");
        /// <summary>
        /// The Russian prompt also asks the companion to come back after scouting while the English
        /// prompt only asks it to scout; the label speaks of surveying.
        /// </summary>
        public static readonly CoreLine QrScoutPrompt = new CoreLine("core.conv.qr.scout.prompt",
            "разведай окрестности и вернись",
            "scout the surroundings");

        /// <summary>
        /// Static initializers run in text order, so this field must stay after every CoreLine
        /// field. If it were placed earlier, reflection would read the fields before they are set
        /// and collect default values with null texts. Only fields typed exactly CoreLine are
        /// taken, so the array itself is skipped, and the order is whatever GetFields returns.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(ConversationTexts));
    }
}
