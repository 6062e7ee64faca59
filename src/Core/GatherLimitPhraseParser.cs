/*
 * Recognises spoken carry caps on gathered resources: setting a cap, clearing one, or asking how
 * much of a resource is held. TryParse strips quotes and some punctuation, then tries the set
 * patterns, then the clear patterns, then the ask patterns, and the first match builds the intent.
 * KeyOf turns the captured item word into a resource key. A set phrase whose number is out of
 * range still returns true, but with a Rejected result carrying a range message.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Gatherer carry-cap phrases. Set forms return GatherLimitSet with the cap as the quantity;
    // 0 means "remove this cap". The command key carries the resource key.
    //
    // "какие ограничения на сбор" must NOT land here: it names neither a number nor an item.
    //
    // Pure logic.
    public static class GatherLimitPhraseParser
    {
        /// <summary>
        /// Inclusive upper bound on a spoken cap; it is also inserted into the rejection message.
        /// </summary>
        public const int MaximumSpokenLimit = 100000;
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Inflected item forms, some of them two words; each pattern ends in \z, so if a shorter
        /// alternative would leave text over, the regex backtracks to a longer one such as "медной
        /// руды".
        /// </summary>
        private const string ItemRu = "(?<item>деревьев|дерева|дерево|древесины|древесину|дров|камня|камень|камней|руды|руду|руда|руд|меди|медь|медной руды|медную руду|железа|железо|железного лома|железный лом|олова|олово|оловянной руды|оловянную руду)";
        /// <summary>
        /// English items, with the optional second words for copper, iron and tin.
        /// </summary>
        private const string ItemEn = "(?<item>wood|stone|ore|copper(?: ore)?|iron(?: scrap)?|tin(?: ore)?)";

        /// <summary>
        /// "не ?больше" accepts both "не больше" and "небольше"; the number is one to six digits.
        /// Example: "не больше 50 дерева" gives n = 50 and item "дерева".
        /// </summary>
        private static readonly Regex SetRu = new Regex(
            @"\A(?:не ?больше|не ?более|максимум|не набирай больше|не собирай больше|держи не больше|держи максимум) (?<n>[0-9]{1,6}) " + ItemRu + @"\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex SetRu3 = new Regex(
            @"\A" + ItemRu + @" (?:не ?больше|не ?более|максимум|не больше чем) (?<n>[0-9]{1,6})\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex SetRu4 = new Regex(
            @"\A(?:лимит|ограничение|предел) (?<n>[0-9]{1,6}) " + ItemRu + @"\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex SetRu2 = new Regex(
            @"\A(?:лимит|ограничение|предел) (?:на|для) " + ItemRu + @" (?<n>[0-9]{1,6})\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Three alternatives, each with its own number group (n, n2, n3) and its own item group;
        /// only the branch that matched captures anything.
        /// </summary>
        private static readonly Regex SetEn = new Regex(
            @"\A(?:(?:no more than|not more than|at most|keep at most|maximum) (?<n>[0-9]{1,6}) " + ItemEn + @"|limit (?:the )?" + ItemEn + @" to (?<n2>[0-9]{1,6})|(?:set )?(?:the )?" + ItemEn + @" limit (?:to )?(?<n3>[0-9]{1,6}))\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex ClearRu = new Regex(
            @"\A(?:сними|убери|отмени|сними-ка) (?:лимит|ограничение|предел) (?:на|для) " + ItemRu + @"\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex ClearEn = new Regex(
            @"\A(?:(?:remove|lift|clear) the limit (?:on|for) " + ItemEn + @"|no limit (?:on|for) " + ItemEn + @")\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// The ask patterns accept no number; they map to GatherLimitAsk.
        /// </summary>
        private static readonly Regex AskRu = new Regex(
            @"\Aсколько " + ItemRu + @" (?:у нас|у тебя|у нас есть|есть у нас|есть)\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex AskRu2 = new Regex(
            @"\Aсколько (?:у нас|у тебя) " + ItemRu + @"\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex AskEn = new Regex(
            @"\Ahow (?:much|many) " + ItemEn + @" (?:do we have|have we got|do you have|is there)\z", RegexOptions.CultureInvariant, Limit);

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            // Length limit on the raw text before any regex runs.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 80) return false;
            string t = normalized.Replace("«", "").Replace("»", "").Replace("\"", "").Replace("?", "").Replace("!", "").Replace(",", "").Trim();

            // Set patterns tried in order: SetRu, SetRu2, SetRu3, SetRu4, SetEn.
            Match m = SetRu.Match(t);
            if (!m.Success) m = SetRu2.Match(t);
            if (!m.Success) m = SetRu3.Match(t);
            if (!m.Success) m = SetRu4.Match(t);
            if (!m.Success) m = SetEn.Match(t);
            if (m.Success)
            {
                // Takes whichever number group the matching branch filled.
                string num = m.Groups["n"].Success ? m.Groups["n"].Value : (m.Groups["n2"].Success ? m.Groups["n2"].Value : m.Groups["n3"].Value);
                // NumberStyles.None accepts plain digits only, and six digits at most cannot
                // overflow int; "максимум 200000 руды" parses to 200000, which exceeds 100000 and
                // is rejected.
                if (!int.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out int v) || v < 0 || v > MaximumSpokenLimit)
                {
                    result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.LimitRange, MaximumSpokenLimit));
                    // Returns true with a Rejected result, so the phrase is handled here with the
                    // range message instead of falling through as unparsed.
                    return true;
                }
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.GatherLimitSet, v, KeyOf(m.Groups["item"].Value)));
                return true;
            }

            m = ClearRu.Match(t);
            if (!m.Success) m = ClearEn.Match(t);
            // A clear reuses GatherLimitSet with quantity 0.
            if (m.Success) { result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.GatherLimitSet, 0, KeyOf(m.Groups["item"].Value))); return true; }

            m = AskRu.Match(t);
            if (!m.Success) m = AskRu2.Match(t);
            if (!m.Success) m = AskEn.Match(t);
            if (m.Success) { result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.GatherLimitAsk, 0, KeyOf(m.Groups["item"].Value))); return true; }
            return false;
        }

        // Maps the spoken item word to its resource key; anything not matched otherwise is plain ore.
        public static string KeyOf(string word)
        {
            // Tests run in this order, so a multi-word item is keyed by its first stem: "медной
            // руды" starts with "мед" and gives CopperOre, "оловянной руды" gives TinOre, "iron
            // scrap" gives IronScrap, while "руды" and "ore" fall through to Ore.
            if (word.StartsWith("дерев", StringComparison.Ordinal) || word.StartsWith("древес", StringComparison.Ordinal) || word == "дров" || word == "wood") return "Wood";
            if (word.StartsWith("кам", StringComparison.Ordinal) || word == "stone") return "Stone";
            if (word.StartsWith("мед", StringComparison.Ordinal) || word.StartsWith("copper", StringComparison.Ordinal)) return "CopperOre";
            if (word.StartsWith("желез", StringComparison.Ordinal) || word.StartsWith("iron", StringComparison.Ordinal)) return "IronScrap";
            if (word.StartsWith("олов", StringComparison.Ordinal) || word.StartsWith("tin", StringComparison.Ordinal)) return "TinOre";
            return "Ore";
        }
    }
}
