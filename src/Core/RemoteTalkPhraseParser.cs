/*
 * Maps a fixed set of short chat phrases, in Russian and English, to dialogue intents such as
 * location and status queries, rest, cancel, movement, guarding and alert settings. Build fills
 * the table once into a dictionary keyed by the exact phrase. TryParse strips a few punctuation
 * marks, trims, and does a single lookup. There are no patterns, numbers or partial matches, so
 * any extra word makes it return false.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Compact status replies, rest/stop commands and the alert-level vocabulary.
    /// Only exact phrases are matched; anything else is left to other parsers.
    /// </summary>
    public static class RemoteTalkPhraseParser
    {
        /// <summary>
        /// Built once when the class is first used and only read afterwards. Lookups use ordinal
        /// comparison, so a key matches only exactly, case included.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntent> Phrases = Build();

        private static Dictionary<string, DialogueIntent> Build()
        {
            var map = new Dictionary<string, DialogueIntent>(StringComparer.Ordinal);
            // Registers every phrase in the call under the same intent value. Assignment through
            // the indexer means a phrase given twice keeps the intent of the later call instead of
            // throwing, as Dictionary.Add would.
            void Add(DialogueIntent intent, params string[] phrases)
            {
                foreach (var phrase in phrases) map[phrase] = intent;
            }

            // Location query, kept separate from the general status report below.
            Add(new DialogueIntent(DialogueIntentKind.RemoteWhere), "где ты", "где ты сейчас",
                "ты где", "где ты находишься", "где находишься", "где ты там",
                "доложи где ты", "доложи где ты находишься", "твои координаты",
                "ты где сейчас", "где тебя искать", "where are you", "where are you now",
                "where r u");
            Add(new DialogueIntent(DialogueIntentKind.Status), "доложи", "доложи обстановку", "доклад",
                "отчет", "дай отчет", "как дела", "как ты там", "что делаешь", "че делаешь",
                "чо делаешь", "ты что делаешь", "чем занимаешься", "что там у тебя",
                "чем занят", "чем ты занят", "что сейчас делаешь", "ты чем занят", "report",
                "status report", "report in", "what are you doing", "what are you doing now",
                "ты че делаешь", "ты чо делаешь", "че ты делаешь", "чо ты делаешь",
                "что ты там делаешь", "че там", "чо там", "как там", "что там", "как успехи",
                "какие успехи", "че как", "как оно");
            // Rest and sleep share the kind RemoteRest and differ only in the text argument,
            // "rest" or "sleep". The middle argument is 0 for both.
            Add(new DialogueIntent(DialogueIntentKind.RemoteRest, 0, "rest"), "отдохни",
                "иди отдохни", "иди отдыхай", "иди отдыхать", "отдыхай", "отдохни немного",
                "go rest", "go and rest", "take a rest", "rest now");
            // Bare words such as "sleep", "спать" and "ложись" are listed here because only the
            // whole line is compared. "ложись" inside a longer sentence does not match.
            Add(new DialogueIntent(DialogueIntentKind.RemoteRest, 0, "sleep"), "поспи",
                "иди поспи", "иди спать", "ложись спать", "иди ложись спать", "go to sleep",
                "go to bed", "sleep", "спать", "спи", "ложись", "ложись в кровать",
                "пора спать", "иди в кровать", "ложись в постель");
            // General cancel words, not tied to any particular task. "хватит" alone cancels, while
            // longer phrases must appear exactly as listed.
            Add(new DialogueIntent(DialogueIntentKind.Cancel), "прекрати", "хватит", "stop it",
                "отмени поручение", "отмени приказ", "отмени задание", "отмени все задачи",
                "отмени все поручения", "отставить", "отбой", "cancel", "cancel that",
                "прекрати работу", "брось работу", "хватит работать", "бросай работу",
                "закончи работу", "стоп работа", "стоп работу", "харэ", "харе",
                "харэ рубить", "отмени", "перестань", "все стоп");
            // Home phrases, including slang forms. "пойдем домой" is its own key, apart from the
            // bare "пойдем" under Follow.
            Add(new DialogueIntent(DialogueIntentKind.ReturnHome), "вернись на базу",
                "возвращайся на базу", "иди на базу", "иди домой", "вернись домой",
                "погнали домой", "пошли домой", "пойдём домой", "пойдем домой",
                "идём домой", "идем домой", "го домой", "на базу", "вернись к дому",
                "иди к дому", "возвращайся к дому", "иди к базе", "вернись к базе",
                "go home", "return to base", "return home", "go back to base",
                "go back home", "come home", "head home", "go to base", "go to the base",
                "return to the base", "иди в дом", "вали домой", "дуй домой",
                "иди домой давай", "домой иди", "домой давай", "иди на хату", "иди в хату");
            // Very short words such as "stay", "wait" and "постой" only trigger when they make up
            // the whole stripped line.
            Add(new DialogueIntent(DialogueIntentKind.Stay), "жди здесь", "жди тут",
                "стой на месте", "стой здесь", "оставайся здесь", "wait here", "stay here",
                "stay put", "wait for me", "оставайся тут", "оставайся на месте",
                "останься тут", "останься на месте", "стой тут", "подожди", "подожди здесь",
                "подожди тут", "подожди меня", "жди меня", "постой", "не двигайся",
                "никуда не уходи", "stay", "wait", "hold on", "жди меня здесь",
                "жди меня тут", "постой тут", "постой здесь", "жди на месте", "стоять",
                "стоим здесь", "останься", "не уходи", "далеко не уходи", "стой там",
                "жди там", "стой где стоишь", "стой там где стоишь", "стой где стоял",
                "стой на месте и жди", "замри тут", "замри здесь");
            // Follow includes the single words "пойдем", "пошли" and "го". Longer forms like
            // "пойдем домой" are separate keys and map to ReturnHome instead.
            Add(new DialogueIntent(DialogueIntentKind.Follow), "иди ко мне", "иди сюда", "ко мне",
                "подойди ко мне", "come to me", "come here", "follow me", "иди со мной",
                "пошли со мной", "пошли за мной", "пойдем вместе со мной", "пойдем вместе",
                "пойдем", "пошли", "идем со мной", "идем за мной", "пойдем за мной",
                "иди следом", "иди рядом", "держись рядом", "держись возле меня",
                "не отставай", "go with me", "come with me", "го", "го за мной", "погнали",
                "айда за мной", "ходи за мной", "топай за мной", "пошли давай", "подойди",
                "за мной иди", "за мной давай", "иди за мной давай", "двигай за мной",
                "давай за мной", "го со мной", "иди ко мне сюда");
            // Every guard phrase maps to the one Guard intent. The object named (base, camp,
            // house, chest or spot) is not recorded.
            Add(new DialogueIntent(DialogueIntentKind.Guard), "охраняй", "охраняй здесь",
                "guard here", "guard this spot", "guard the base", "guard the camp",
                "guard the house", "guard the chest", "defend the base", "defend the camp",
                "defend the house", "эту точку охраняй", "это место охраняй",
                "охраняй позицию", "охраняй пост", "охраняй этот пост",
                "держи эту позицию", "стереги", "стереги здесь", "стереги это место",
                "карауль", "карауль здесь", "стой на страже", "guard", "охраняй базу",
                "охраняй лагерь", "охраняй дом", "охраняй тут", "защищай базу", "защищай дом",
                "защищай лагерь", "защищай эту базу", "защищай этот дом",
                "охраняй этот дом", "охраняй этот лагерь", "охраняй эту базу",
                "охраняй сундук", "охраняй сундуки", "охраняй этот сундук", "стереги тут",
                "стереги дом", "стереги базу", "стереги лагерь", "стереги сундук",
                "карауль тут", "карауль дом", "карауль базу", "карауль лагерь",
                "держи эту точку", "держи точку", "держи оборону",
                "охраняй эту позицию");
            // Eating orders. Like every key here, each must be the entire line.
            Add(new DialogueIntent(DialogueIntentKind.Eat), "поешь", "ешь", "покушай",
                "перекуси", "поесть", "подкрепись", "съешь что-нибудь", "поешь давай");
            Add(new DialogueIntent(DialogueIntentKind.SetHome), "здесь наш дом",
                "сделай здесь базу", "тут наш дом", "тут наша база", "здесь наша база");
            // A question about why the companion is idle, separate from the general status report.
            Add(new DialogueIntent(DialogueIntentKind.WhyStopped), "почему не работаешь",
                "почему ты не работаешь", "почему стоишь", "почему ты стоишь");
            Add(new DialogueIntent(DialogueIntentKind.Capabilities), "что умеешь", "что ты можешь",
                "что ты умеешь делать");
            Add(new DialogueIntent(DialogueIntentKind.Needs), "чего ты хочешь", "что тебе надо");
            // AlertsSet carries the level as its second argument. Phrases that turn alerts off
            // give 0.
            Add(new DialogueIntent(DialogueIntentKind.AlertsSet, 0), "не предупреждай",
                "не предупреждай меня", "молчи по радио", "alerts off", "no alerts",
                "do not alert me");
            // Level 1 covers important alerts only, and the plain "предупреждай" and "alerts on"
            // also land here.
            Add(new DialogueIntent(DialogueIntentKind.AlertsSet, 1), "предупреждай",
                "предупреждай о важном", "предупреждай только о важном", "alerts on",
                "alerts important", "alert me on important things");
            // Level 2 asks for alerts about everything.
            Add(new DialogueIntent(DialogueIntentKind.AlertsSet, 2), "предупреждай обо всем",
                "сообщай обо всем", "alerts all", "alert me about everything");
            // Asks about alerts rather than setting them: bare "alerts" is a status query, while
            // "alerts on" sets level 1.
            Add(new DialogueIntent(DialogueIntentKind.AlertsStatus), "о чем предупреждаешь",
                "предупреждения", "статус предупреждений", "какие предупреждения", "alerts",
                "alerts status");
            return map;
        }

        /// <summary>
        /// Returns true with a Parsed result for a listed phrase and false otherwise. This parser
        /// never produces a rejection.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            // Empty lines and lines over 60 characters are not looked up.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 60)
            {
                return false;
            }

            // Removes angle and straight quotes and "?", "!", "," and "." anywhere in the line,
            // then trims. Inner spaces are left as they are, so a double space between words makes
            // the lookup miss. For example, "где ты?" becomes "где ты" and maps to RemoteWhere.
            var stripped = normalized
                .Replace("«", "")
                .Replace("»", "")
                .Replace("\"", "")
                .Replace("?", "")
                .Replace("!", "")
                .Replace(",", "")
                .Replace(".", "")
                .Trim();
            // Unknown text returns false with the result left default.
            if (!Phrases.TryGetValue(stripped, out var intent))
            {
                return false;
            }

            result = DialogueParseResult.Parsed(intent);
            return true;
        }
    }
}
