/*
 * Recognizes explicit knowledge-base questions in Russian or English and turns them into a
 * KnowledgeAsk intent whose text is a category key plus the asked-about name, such as
 * "station:bronze". TryParse strips punctuation and extra spaces and answers a fixed set of status
 * phrases first. It then drops anything that does not open with a known question or lead word.
 * Finally it tries the anchored patterns in declared order and takes the first whose name passes
 * the word-count, length and stop-word checks. A count in a requirements question outside 1 to 100
 * yields a Rejected result instead of a parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Локальный парсер явных вопросов к базе знаний: станции, инструменты, топливо, опасность, наборы,
    /// боссы, требования, способы получения и места.
    /// </summary>
    public static class KnowledgePhraseParser
    {
        /// <summary>
        /// These bounds are checked after a name is captured. A name over six words or 64
        /// characters makes that one pattern be skipped, not the whole phrase refused. A count over
        /// MaximumAmount is refused and quoted in the rejection text.
        /// </summary>
        public const int MaximumNameCharacters = 64;
        public const int MaximumNameWords = 6;
        public const int MaximumAmount = 100;
        /// <summary>
        /// Match timeout given to every pattern through R. A match running longer throws
        /// RegexMatchTimeoutException out of TryParse.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// The captured name is a lowercase Latin or Cyrillic letter followed by 1 to 62 letters,
        /// digits, apostrophes, spaces or hyphens. It is therefore 2 to 63 characters long and
        /// never starts with a digit. No pattern uses IgnoreCase, so uppercase letters never match.
        /// </summary>
        private const string Name = "(?<name>[a-zа-я][a-zа-я0-9' \\-]{1,62})";
        /// <summary>
        /// Lazy Latin-only variant for patterns where fixed words follow the name, such as "is the
        /// troll dangerous". The name stops before the trailing words instead of swallowing them.
        /// </summary>
        private const string EnglishName = "(?<name>[a-z][a-z0-9' \\-]{1,62}?)";
        /// <summary>
        /// Optional one-to-three-digit count with its trailing space, used only by the requirements
        /// patterns. A name must begin with a letter, so "20 bronze" splits into amount 20 and name
        /// "bronze".
        /// </summary>
        private const string Amount = "(?:(?<amount>[0-9]{1,3}) )?";
        /// <summary>
        /// Optional opener that R puts before every pattern, so "скажи где найти медь" reads the
        /// same as "где найти медь".
        /// </summary>
        private const string Lead = "(?:(?:скажи|подскажи|расскажи|объясни|покажи|а|ну|и|tell me|please tell me|can you tell me|do you know|ты знаешь|знаешь ли ты|знаешь) )?";

        /// <summary>
        /// Table searched top to bottom, pairing each regex with the category written before the
        /// colon in the result. Order matters: "где крафтить X" must reach the station entry before
        /// the bare "где X" alternative of the Russian where entry. Likewise "как убить X" must hit
        /// boss before how.
        /// </summary>
        private static readonly KeyValuePair<Regex, string>[] Patterns = new KeyValuePair<Regex, string>[]
        {
            new KeyValuePair<Regex, string>(R("(?:на чем (?:делать|делают|делается|крафтить|изготовить|сделать|изготавливают)|на какой станции (?:делать|делается|крафтить|сделать)|на каком верстаке (?:делать|делается|крафтить|сделать)|где (?:крафтить|делать|делается|сделать|изготовить|скрафтить)|какая станция нужна (?:для|чтобы сделать)|какой верстак нужен (?:для|чтобы сделать)) " + Name), "station"),
            new KeyValuePair<Regex, string>(R("(?:where (?:do i |can i |to |should i )?(?:craft|make)|which station (?:do i need )?(?:for|to (?:craft|make))|at which station (?:do i |to )?(?:craft|make)|what station (?:for|to (?:craft|make))) (?:the |a |an )?" + Name), "station"),
            new KeyValuePair<Regex, string>(R("(?:чем (?:добывать|добыть|копать|рубить|добывают|добывается|рубят|выкопать)|какой инструмент нужен (?:для|чтобы добыть)|каким инструментом (?:добывать|добыть|копать|рубить)|какая кирка нужна для|какой топор нужен для) " + Name), "tool"),
            new KeyValuePair<Regex, string>(R("(?:what tool (?:do i need|is needed|should i use|to use)(?: for| to (?:get|mine|harvest|chop|gather))?|which tool (?:for|to (?:mine|harvest|chop|get|gather|use for))|what do i need to (?:mine|chop|harvest|dig)) (?:the |a |an |some )?" + Name), "tool"),
            new KeyValuePair<Regex, string>(R("(?:чем топить|чем заправлять|какое топливо (?:нужно для|надо для|нужно|надо|использует|расходует|для)) " + Name), "fuel"),
            new KeyValuePair<Regex, string>(R("what fuel (?:does |do |is needed for |for )?(?:the |a |an )?" + EnglishName + "(?: (?:use|need|take|burn|run on))?"), "fuel"),
            new KeyValuePair<Regex, string>(R("(?:насколько (?:опасен|опасна|опасно|опасны|силен|сильна|сильный|страшен|страшна)|опасен ли|опасна ли|опасно ли|сильный ли|сильна ли|как опасен|как опасна) " + Name), "danger"),
            new KeyValuePair<Regex, string>(R("(?:how (?:dangerous|strong|tough) (?:is|are)|how dangerous) (?:the |a |an )?" + Name), "danger"),
            new KeyValuePair<Regex, string>(R("is (?:the |a |an )?" + EnglishName + " (?:dangerous|strong|tough)"), "danger"),
            new KeyValuePair<Regex, string>(R("(?:что входит в(?: состав| набор| комплект)?|из чего состоит|что в составе|какой состав у|состав) " + Name), "set"),
            new KeyValuePair<Regex, string>(R("what(?: is| are)? (?:in|included in|part of) (?:the |a |an )?" + Name), "set"),
            new KeyValuePair<Regex, string>(R("what (?:does|do) (?:the |a |an )?" + EnglishName + " (?:contain|include|consist of|have)"), "set"),
            new KeyValuePair<Regex, string>(R("(?:как (?:мне )?(?:призвать|вызвать|победить|убить|одолеть|убивать)|чем вызвать) " + Name), "boss"),
            new KeyValuePair<Regex, string>(R("how (?:do i |can i |to |should i |would i )?(?:summon|beat|defeat|kill|fight|call) (?:the |a |an )?" + Name), "boss"),
            new KeyValuePair<Regex, string>(R("(?:что (?:мне )?(?:нужно|надо|понадобится|требуется|необходимо)(?: (?:мне|нам))? (?:для|чтобы получить|чтобы добыть|чтобы сделать|чтобы создать|чтобы собрать|на)|какие требования для|что нужно иметь для) " + Amount + Name), "need"),
            new KeyValuePair<Regex, string>(R("(?:what (?:do i |do we |would i )?(?:need|require)(?: to (?:get|make|craft|build|obtain|farm))? for|what(?: is|'s) needed (?:for|to (?:get|make|craft|obtain))|what do i need to (?:get|make|craft|obtain)|requirements for) (?:the |a |an )?" + Amount + Name), "need"),
            new KeyValuePair<Regex, string>(R("(?:как (?:мне |можно |нам )?(?:добыть|получить|достать|найти|раздобыть|добывать|получать|сделать|изготовить|скрафтить|создать|собрать|построить)|откуда (?:взять|берется|берутся|добыть)|как (?:мне )?заполучить) " + Name), "how"),
            new KeyValuePair<Regex, string>(R("how (?:do i |can i |do we |can we |to |would i |should i )?(?:get|obtain|acquire|make|craft|farm|gather|mine|find|build|collect) (?:the |a |an |some )?" + Name), "how"),
            new KeyValuePair<Regex, string>(R("(?:где (?:мне |можно )?(?:найти|искать|добыть|взять|достать|находится|находятся|водится|водятся|живет|живут|встречается|встречаются|копать|рубить|охотиться на|спавнится|спавнятся)|где) " + Name), "where"),
            new KeyValuePair<Regex, string>(R("where (?:to (?:find|get|farm|mine|hunt|look for)|(?:can|do|should) (?:i|we) (?:find|get|farm|mine|hunt|look for)|is|are|do) (?:the |a |an |some )?" + Name), "where")
        };

        /// <summary>
        /// Words that, as the first word of a name, point at the speaker, the listener or home
        /// rather than a game thing. "where are you" fits the where pattern with name "you", is
        /// skipped here, and ends with false.
        /// </summary>
        private static readonly HashSet<string> NotNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "ты", "я", "мы", "вы", "он", "она", "мой", "моя", "мое", "мои", "твой", "твоя", "наш", "наша", "тебя", "меня", "нас", "дом", "you", "i", "we", "he", "she", "it", "my", "your", "our", "home", "the", "this", "that"
        };
        /// <summary>
        /// At most one of these, checked in this order, is cut from the front of a captured name.
        /// </summary>
        private static readonly string[] Articles = new[] { "the ", "a ", "an ", "some " };

        /// <summary>
        /// Принимает только явные вопросы об игре, чтобы обычная речь не перехватывалась.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            // This default is left in place on every false return, so result is meaningful only
            // when true comes back.
            result = default(DialogueParseResult);
            // The 120-character cap applies to the raw input, while the 5-character minimum
            // applies after cleanup.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 120) return false;
            // These marks are deleted, not replaced by spaces, so "меч, бронзовый" becomes "меч
            // бронзовый". The loop below collapses any doubled spaces.
            string cleaned = normalized.Replace("«", "").Replace("»", "").Replace("\"", "").Replace(",", "").Replace(";", "").Replace(":", "");
            while (cleaned.Contains("  ")) cleaned = cleaned.Replace("  ", " ");
            cleaned = cleaned.Trim();
            if (cleaned.Length < 5) return false;
            // Status phrases are checked before the opener gate because some, like "база знаний",
            // start with none of the accepted words.
            if (StatusPhrases.Contains(cleaned))
            {
                // A status ask carries amount 0 and the whole cleaned phrase after "status:".
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.KnowledgeAsk, 0, "status:" + cleaned, null));
                return true;
            }
            // Cheap gate: the phrase must open with a question word, a danger or composition word,
            // or a Lead opener, otherwise no pattern runs. Bare "what" has no trailing space, so
            // forms like "what's" also pass.
            if (!cleaned.StartsWith("как ", StringComparison.Ordinal) && !cleaned.StartsWith("что ", StringComparison.Ordinal) && !cleaned.StartsWith("где ", StringComparison.Ordinal) && !cleaned.StartsWith("чем ", StringComparison.Ordinal) && !cleaned.StartsWith("на ", StringComparison.Ordinal) && !cleaned.StartsWith("какой ", StringComparison.Ordinal) && !cleaned.StartsWith("какая ", StringComparison.Ordinal) && !cleaned.StartsWith("какое ", StringComparison.Ordinal) && !cleaned.StartsWith("насколько ", StringComparison.Ordinal) && !cleaned.StartsWith("опасен", StringComparison.Ordinal) && !cleaned.StartsWith("опасна", StringComparison.Ordinal) && !cleaned.StartsWith("опасно", StringComparison.Ordinal) && !cleaned.StartsWith("сильн", StringComparison.Ordinal) && !cleaned.StartsWith("из чего ", StringComparison.Ordinal) && !cleaned.StartsWith("откуда ", StringComparison.Ordinal) && !cleaned.StartsWith("состав ", StringComparison.Ordinal) && !cleaned.StartsWith("how ", StringComparison.Ordinal) && !cleaned.StartsWith("what", StringComparison.Ordinal) && !cleaned.StartsWith("where ", StringComparison.Ordinal) && !cleaned.StartsWith("which ", StringComparison.Ordinal) && !cleaned.StartsWith("is ", StringComparison.Ordinal) && !cleaned.StartsWith("requirements ", StringComparison.Ordinal) && !cleaned.StartsWith("скажи ", StringComparison.Ordinal) && !cleaned.StartsWith("подскажи ", StringComparison.Ordinal) && !cleaned.StartsWith("расскажи ", StringComparison.Ordinal) && !cleaned.StartsWith("объясни ", StringComparison.Ordinal) && !cleaned.StartsWith("покажи ", StringComparison.Ordinal) && !cleaned.StartsWith("ты знаешь ", StringComparison.Ordinal) && !cleaned.StartsWith("знаешь ", StringComparison.Ordinal) && !cleaned.StartsWith("tell me ", StringComparison.Ordinal) && !cleaned.StartsWith("please tell me ", StringComparison.Ordinal) && !cleaned.StartsWith("can you tell me ", StringComparison.Ordinal) && !cleaned.StartsWith("do you know ", StringComparison.Ordinal) && !cleaned.StartsWith("а ", StringComparison.Ordinal) && !cleaned.StartsWith("ну ", StringComparison.Ordinal) && !cleaned.StartsWith("и ", StringComparison.Ordinal)) return false;
            foreach (KeyValuePair<Regex, string> pattern in Patterns)
            {
                // R anchors every pattern at both ends, so a match always covers the whole cleaned
                // phrase.
                Match match = pattern.Key.Match(cleaned);
                if (!match.Success) continue;
                string target = match.Groups["name"].Value.Trim();
                foreach (string article in Articles)
                {
                    if (target.StartsWith(article, StringComparison.Ordinal)) { target = target.Substring(article.Length); break; }
                }
                string[] words = target.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A failed check moves on to the next pattern instead of returning, so a later
                // pattern can still claim the phrase.
                if (words.Length == 0 || words.Length > MaximumNameWords || target.Length > MaximumNameCharacters || NotNames.Contains(words[0])) continue;
                int amount = 0;
                Group grouped = match.Groups["amount"];
                // Only a captured count is checked. A leading zero ("05"), a failed parse or a
                // value outside 1 to 100 returns true with a Rejected result, marking the question
                // as recognized but unusable. Example: "что нужно для 150 бронзы" captures 150,
                // which exceeds MaximumAmount.
                if (grouped.Success && (grouped.Value[0] == '0' || !int.TryParse(grouped.Value, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount < 1 || amount > MaximumAmount))
                {
                    result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.GatherQuestionAmount, MaximumAmount));
                    return true;
                }
                // The key is the category plus the name words joined by single spaces. For
                // example, "how do i get the copper ore" gives "how:copper ore" with amount 0, and
                // a requirements ask with "20" carries amount 20.
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.KnowledgeAsk, amount, pattern.Value + ":" + string.Join(" ", words), null));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wraps every table entry: it anchors with \A and \z, prepends the optional Lead and
        /// applies the shared timeout. Culture-invariant matching keeps results independent of the
        /// host locale.
        /// </summary>
        private static Regex R(string pattern) { return new Regex("\\A" + Lead + pattern + "\\z", RegexOptions.CultureInvariant, Limit); }
        /// <summary>
        /// Compared by exact ordinal equality with the cleaned phrase, so any extra word or changed
        /// word order misses.
        /// </summary>
        private static readonly HashSet<string> StatusPhrases = new HashSet<string>(StringComparer.Ordinal)
        {
            "статус базы знаний", "база знаний", "что ты знаешь об игре", "что ты знаешь про игру", "есть ли у тебя база знаний", "какая у тебя база знаний", "знаешь ли ты игру",
            "knowledge base", "knowledge status", "knowledge base status", "what do you know about the game", "do you have a knowledge base"
        };
    }
}
