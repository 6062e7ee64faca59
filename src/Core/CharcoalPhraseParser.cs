/*
 * Recognises charcoal commands in a lower-case Russian or English line and turns them into a
 * dialogue intent. TryParse first tidies the text by removing punctuation, collapsing spaces and
 * trimming courtesy words. It then looks the whole line up in the Exact table of resume, cancel
 * and status phrases, and tries the four order patterns in turn only when that lookup misses. An
 * order yields CharcoalMake with an optional count. A count outside 1..MaximumUnits is returned as
 * a rejection, not as a miss.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Древесный уголь по команде: приказ с необязательным количеством, продолжение, отмена и запрос состояния.
    // Фразы русские и английские, всё строчными. Парсер только читает строку.
    public static class CharcoalPhraseParser
    {
        public const int MaximumUnits = 200;
        /// <summary>
        /// Match timeout shared by all four patterns; a match that runs past it throws
        /// RegexMatchTimeoutException instead of returning.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250.0);
        /// <summary>
        /// The count may follow the verb (group a) or end the line (group b): "нажги 5 угля" sets
        /// a=5 and "сделай уголь 12" sets b=12. Giving both makes TryParse return false.
        /// </summary>
        private static readonly Regex MakeRu = new Regex(@"\A(?:сделай|наделай|нажги|выжги)(?: (?<a>[0-9]{1,3}))?(?: (?:древесного|древесный))? (?:уголь|угля|углей)(?: (?<b>[0-9]{1,3}))?\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Wood-into-charcoal form, e.g. "пережги 30 дров в уголь"; here the count may only follow
        /// the verb.
        /// </summary>
        private static readonly Regex BurnRu = new Regex(@"\A(?:пережги|пережечь|сожги|обожги|выжги)(?: (?<a>[0-9]{1,3}))? (?:дерево|дерева|древесину|древесины|дрова|дров|бревна|бревен) в (?:уголь|угли|угол)\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// The required space before the optional "wood " lets both "make 10 charcoal" and "burn
        /// wood coal" match.
        /// </summary>
        private static readonly Regex MakeEn = new Regex(@"\A(?:make|burn|produce|create|get)(?: (?<a>[0-9]{1,3}))?(?: (?:wood )?)(?:charcoal|coal)\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// "(?:in)?to" accepts "into" and "to". "burn 5 logs into coal" fails MakeEn, which is
        /// tried first, and lands here.
        /// </summary>
        private static readonly Regex BurnEn = new Regex(@"\A(?:burn|turn|convert|char)(?: (?<a>[0-9]{1,3}))? (?:wood|logs?) (?:in)?to (?:charcoal|coal)\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Keys are ordinal and case-sensitive, so they only match text tidied exactly as TryParse
        /// does it. The indexer lets a phrase repeated in a later list take the later kind.
        /// </summary>
        private static Dictionary<string, DialogueIntentKind> Build()
        {
            Dictionary<string, DialogueIntentKind> exact = new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal);
            string[] resume = { "продолжай уголь", "продолжи уголь", "продолжай жечь уголь", "продолжи жечь уголь", "возобнови уголь", "continue coal", "resume coal", "continue the charcoal", "keep burning charcoal", "continue charcoal" };
            foreach (string phrase in resume)
            {
                exact[phrase] = DialogueIntentKind.CharcoalResume;
            }
            string[] cancel = { "отмени уголь", "прекрати жечь уголь", "хватит жечь уголь", "останови уголь", "не жги уголь", "отмени углевыжигание", "cancel coal", "stop the coal", "stop making coal", "stop burning charcoal", "cancel charcoal" };
            foreach (string phrase in cancel)
            {
                exact[phrase] = DialogueIntentKind.CharcoalCancel;
            }
            string[] status = { "что с углем", "как уголь", "статус угля", "как дела с углем", "что с углевыжигательной печью", "как углевыжигательная печь", "что с угольной печью", "coal status", "charcoal status", "how is the coal", "how is the charcoal", "how is the kiln", "kiln status" };
            foreach (string phrase in status)
            {
                exact[phrase] = DialogueIntentKind.CharcoalStatus;
            }

            return exact;
        }

        private static readonly Dictionary<string, DialogueIntentKind> Exact = Build();

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            if (normalized == null)
            {
                return false;
            }
            // Punctuation goes first, so "make «10» charcoal" becomes "make 10 charcoal".
            string text = normalized.Replace(",", "").Replace(";", "").Replace("\"", "").Replace("«", "").Replace("»", "").Replace("'", "");
            // Loops because one Replace pass turns three spaces into two.
            while (text.Contains("  "))
            {
                text = text.Replace("  ", " ");
            }
            text = text.Trim();
            // Each prefix is removed at most once, in this order. "пожалуйста ты нажги уголь"
            // loses both words, but "ты пожалуйста нажги уголь" keeps "пожалуйста" and then
            // matches nothing.
            if (text.StartsWith("пожалуйста ", StringComparison.Ordinal))
            {
                text = text.Substring("пожалуйста ".Length);
            }
            if (text.StartsWith("please ", StringComparison.Ordinal))
            {
                text = text.Substring("please ".Length);
            }
            if (text.StartsWith("ты ", StringComparison.Ordinal))
            {
                text = text.Substring("ты ".Length);
            }
            if (text.EndsWith(" пожалуйста", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - " пожалуйста".Length);
            }
            if (text.EndsWith(" please", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - " please".Length);
            }
            DialogueIntentKind stateKind;
            // Fixed phrases are checked before any pattern and carry no count.
            if (Exact.TryGetValue(text, out stateKind))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(stateKind, 0, "", null, 0f));
                return true;
            }
            Match match = MakeRu.Match(text);
            if (!match.Success)
            {
                match = BurnRu.Match(text);
            }
            if (!match.Success)
            {
                match = MakeEn.Match(text);
            }
            if (!match.Success)
            {
                match = BurnEn.Match(text);
            }
            if (!match.Success)
            {
                return false;
            }
            // A group name missing from the matched pattern (b exists only in MakeRu) yields an
            // unsuccessful group, so these reads work for all four patterns.
            Group a = match.Groups["a"];
            Group b = match.Groups["b"];
            if (a.Success && b.Success)
            {
                return false;
            }
            // When neither group matched, amountGroup is unsuccessful and amount stays 0.
            Group amountGroup = a.Success ? a : b;
            int amount = 0;
            if (amountGroup.Success)
            {
                // Rejects a leading zero ("0", "05") and anything above MaximumUnits; three digits
                // cap the value at 999, so parsing cannot overflow. Returning true claims the
                // phrase as a charcoal order with a bad count.
                if (amountGroup.Value[0] == '0' || !int.TryParse(amountGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount < 1 || amount > MaximumUnits)
                {
                    result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.CharcoalUnits, MaximumUnits));
                    return true;
                }
            }
            // The last argument tells whether a count was spoken, alongside amount, which is 0
            // when none was given.
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CharcoalMake, amount, "", null, 0f, amountGroup.Success));
            return true;
        }
    }
}
