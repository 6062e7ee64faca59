/*
 * Turns smelting and processing commands into SmeltOrder intents or fixed state requests. TryParse
 * tidies the line and checks the Exact table of resume, cancel and status phrases. It then tries
 * the smelt pattern and, only if that fails, the processing one, noting which matched. The matched
 * name is screened for linking words, the count is taken from before or after the name, and a name
 * made only of filler words is cleared. A bad or doubled count, or a processing order with no real
 * name, is claimed as a rejection rather than returned as a miss.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Плавка и переработка по команде: приказ с необязательным количеством и названием сырья, продолжение, отмена и
    // запрос состояния. Общие слова вроде "все" или "руду" означают любое сырьё; для переработки название обязательно.
    // Фразы русские и английские, всё строчными. Парсер только читает строку.
    public static class SmeltPhraseParser
    {
        /// <summary>
        /// One order may ask for 1 to 40 units.
        /// </summary>
        public const int MaximumUnits = 40;
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250.0);
        /// <summary>
        /// Verb, optional count, a name of one to five words, then an optional trailing count.
        /// "переплавь 10 медной руды" gives amount 10, and "smelt copper 5" gives tail 5. Name
        /// words hold only letters, apostrophes and hyphens, so digits never fall into the name.
        /// </summary>
        private static readonly Regex Order = new Regex(@"\A(?:расплавь|расплавить|выплавь|выплавить|переплавь|переплавить|плавь|расплавляй|переплавляй|смелти|smelt)(?: (?<amount>[0-9]{1,3}))?(?: (?<name>[a-zа-я'\-]+(?: [a-zа-я'\-]+){0,4}))?(?: (?<tail>[0-9]{1,3}))?\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Same shape as Order, with grinding, spinning and refining verbs.
        /// </summary>
        private static readonly Regex Process = new Regex(@"\A(?:спряди|спрясть|напряди|смели|смолоть|намели|перемели|помели|переработай|переработать|spin|grind|mill|refine)(?: (?<amount>[0-9]{1,3}))?(?: (?<name>[a-zа-я'\-]+(?: [a-zа-я'\-]+){0,4}))?(?: (?<tail>[0-9]{1,3}))?\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Finds a linking word standing alone in the name, e.g. " и " in "медь и олово".
        /// </summary>
        private static readonly Regex Noise = new Regex(@"(?:\A| )(?:и|потом|затем|then|and|после|after)(?: |\z)", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// A name made only of these words stands for any material.
        /// </summary>
        private static readonly HashSet<string> Generic = new HashSet<string>(StringComparer.Ordinal) { "все", "всю", "всё", "весь", "руду", "руда", "руды", "сырье", "сырьё", "что", "есть", "всего", "всех", "ore", "all", "everything", "it", "the", "materials", "material", "what", "i", "have" };
        /// <summary>
        /// Keys are ordinal; each fixed phrase maps to a kind only and carries no count or name.
        /// </summary>
        private static Dictionary<string, DialogueIntentKind> Build()
        {
            Dictionary<string, DialogueIntentKind> exact = new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal);
            string[] resume = { "продолжай плавку", "продолжи плавку", "продолжить плавку", "продолжай плавить", "продолжи плавить", "возобнови плавку", "resume smelting", "continue smelting", "keep smelting" };
            foreach (string phrase in resume)
            {
                exact[phrase] = DialogueIntentKind.SmeltResume;
            }
            string[] cancel = { "отмени плавку", "отменить плавку", "прекрати плавку", "останови плавку", "хватит плавить", "не плавь", "cancel smelting", "stop smelting" };
            foreach (string phrase in cancel)
            {
                exact[phrase] = DialogueIntentKind.SmeltCancel;
            }
            string[] status = { "что с плавкой", "как плавка", "как идет плавка", "статус плавки", "плавка", "что с печью", "как печь", "что с плавильней", "smelting status", "how is the smelting", "smelter status" };
            foreach (string phrase in status)
            {
                exact[phrase] = DialogueIntentKind.SmeltStatus;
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
            // Punctuation goes first, so "smelt 'copper'" becomes "smelt copper".
            string text = normalized.Replace(",", "").Replace(";", "").Replace("\"", "").Replace("«", "").Replace("»", "").Replace("'", "");
            // Loops because one Replace pass turns three spaces into two.
            while (text.Contains("  "))
            {
                text = text.Replace("  ", " ");
            }
            text = text.Trim();
            // Each leading prefix is removed at most once, in this order; then one trailing
            // "пожалуйста" or "please" is removed.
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
            // Fixed phrases take priority, so a bare "плавка" is a status request.
            if (Exact.TryGetValue(text, out stateKind))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(stateKind, 0, "", null, 0f));
                return true;
            }
            Match orderMatch = Order.Match(text);
            bool process = false;
            // process records which pattern matched, because only processing requires a material
            // name.
            if (!orderMatch.Success)
            {
                orderMatch = Process.Match(text);
                process = orderMatch.Success;
            }
            if (!orderMatch.Success)
            {
                return false;
            }
            string cropKey = orderMatch.Groups["name"].Success ? orderMatch.Groups["name"].Value : "";
            // "расплавь медь и олово" gives the name "медь и олово", which contains " и ", so the
            // whole line is left unclaimed.
            if (cropKey.Length > 0 && Noise.IsMatch(cropKey))
            {
                return false;
            }
            Group amountGroup = orderMatch.Groups["amount"];
            // A trailing count is used only when there is a name and no leading count. Both "smelt
            // 5 copper 7" and "smelt 5 7" are rejected with SmeltAmountOnce.
            if (orderMatch.Groups["tail"].Success)
            {
                if (amountGroup.Success || cropKey.Length == 0)
                {
                    result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.SmeltAmountOnce));
                    return true;
                }
                amountGroup = orderMatch.Groups["tail"];
            }
            int amount = 0;
            if (amountGroup.Success)
            {
                // At most three digits, so int.Parse cannot overflow. The leading-zero test runs
                // after parsing, so "05" is rejected even though it parses as 5.
                amount = int.Parse(amountGroup.Value, CultureInfo.InvariantCulture);
                if (amount < 1 || amount > MaximumUnits || amountGroup.Value[0] == '0')
                {
                    result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.SmeltUnits, MaximumUnits));
                    return true;
                }
            }
            if (cropKey.Length > 0)
            {
                // The name is cleared only when every word is filler: "all ore" becomes "", while
                // "all copper" is kept whole, filler included.
                bool generic = true;
                string[] words = cropKey.Split(' ');
                foreach (string word in words)
                {
                    if (!Generic.Contains(word))
                    {
                        generic = false;
                        break;
                    }
                }
                if (generic)
                {
                    cropKey = "";
                }
            }
            // "grind all" or a bare "mill" is rejected with ProcessWhat, while a bare "smelt" is a
            // valid order for any material.
            if (process && cropKey.Length == 0)
            {
                result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.ProcessWhat));
                return true;
            }
            // Amount is 0 when no count was given. The name is passed as typed and not resolved to
            // any key here.
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.SmeltOrder, amount, cropKey, null, 0f));
            return true;
        }
    }
}
