/*
 * Turns a cooking command into a dialogue intent: fixed status and cancel phrases first, then a
 * verb followed by a dish name and at most one count. The text is compared exactly as passed in,
 * with no punctuation or courtesy-word cleanup. Any line starting with a known verb is claimed,
 * either as CookingMake or as a rejection.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Готовка по команде: глагол, затем блюдо. Количество стоит либо сразу после глагола, либо последним словом
    // фразы; без числа готовится одна порция. Есть также запрос состояния и отмена. Парсер только читает строку.
    public static class CookingPhraseParser
    {
        public const int MaximumUnits = 64;

        /// <summary>
        /// Counts a word as a number if it is all digits or merely starts with a sign. Signed words
        /// then fail the unsigned parse below, so "cook -2 bread" is rejected rather than read as a
        /// dish named "-2 bread".
        /// </summary>
        private static bool Numeric(string word)
        {
            if (word.Length == 0)
            {
                return false;
            }
            if (word[0] == '-' || word[0] == '+')
            {
                return true;
            }
            foreach (char ch in word)
            {
                if (ch < '0' || ch > '9')
                {
                    return false;
                }
            }
            return true;
        }

        public static bool TryParse(string text, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            if (text == "статус готовки" || text == "как готовка" || text == "cooking status")
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CookingStatus, 0, "", null, 0f));
                return true;
            }
            if (text == "отмени готовку" || text == "останови готовку" || text == "cancel cooking" || text == "stop cooking")
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CookingCancel, 0, "", null, 0f));
                return true;
            }
            string rest = null;
            foreach (string verb in new[] { "приготовь", "испеки", "запеки", "cook", "bake" })
            {
                // A verb must stand alone or be followed by a space, so "cooking" does not match
                // "cook". The first verb that fits is used.
                if (text == verb || text.StartsWith(verb + " ", StringComparison.Ordinal))
                {
                    // A bare verb leaves rest empty, which fails the length check below and gives
                    // the CookingAmount rejection.
                    rest = text.Length == verb.Length ? "" : text.Substring(verb.Length + 1);
                    break;
                }
            }
            if (rest == null)
            {
                return false;
            }
            string[] parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int amount = 1;
            // Only one count is taken, and a leading one wins: "cook 2 bread 3" gives amount 2 and
            // dish "bread 3". A trailing count needs two or more words, so in "cook 5" the 5 is
            // read as the leading count and no dish is left.
            if (parts.Length > 0 && Numeric(parts[0]))
            {
                if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out amount))
                {
                    // Digits too long for int also end as 0 and so as a rejection.
                    amount = 0;
                }
                rest = string.Join(" ", parts, 1, parts.Length - 1);
            }
            else if (parts.Length > 1 && Numeric(parts[parts.Length - 1]))
            {
                if (!int.TryParse(parts[parts.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out amount))
                {
                    amount = 0;
                }
                rest = string.Join(" ", parts, 0, parts.Length - 1);
            }
            // The 1..MaximumUnits rule applies whether or not a number was spoken; the dish name
            // must be 1 to 128 characters.
            if (amount < 1 || amount > MaximumUnits || rest.Length == 0 || rest.Length > 128)
            {
                result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.CookingAmount));
                return true;
            }
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CookingMake, amount, rest, null, 0f));
            return true;
        }
    }
}
