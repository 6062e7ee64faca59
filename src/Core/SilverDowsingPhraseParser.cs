/*
 * Recognises an order to find or dig silver, in Russian or English, and turns it into a Harvest
 * intent whose resource is SilverOre. TryParse only trims the line and tests two anchored
 * patterns. It never rejects, so it either claims the text as this order or returns false.
 */
using System;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// "Find the silver vein". This only recognises an explicit silver request, so no
    /// generic find or ore phrase can open a task by accident.
    /// </summary>
    public static class SilverDowsingPhraseParser
    {
        /// <summary>
        /// Resource name placed in the Harvest intent.
        /// </summary>
        public const string Resource = "SilverOre";
        private const string SilverRu = "(?:серебро|серебра|серебряную руду|серебряной руды"
            + "|серебряную жилу|серебряной жилы|жилу серебра|жилы серебра|руду серебра)";

        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Matches an optional lead verb with an optional "и", the search verb, an optional "мне"
        /// or "нам", a silver noun form and an optional "дужкой". For example, "сходи и найди
        /// серебро" matches.
        /// </summary>
        private static readonly Regex OrderRu = new Regex(
            "\\A(?:(?:иди|сходи|пойди|давай)(?: и)? )?"
            + "(?:найди|поищи|ищи|отыщи|разыщи|добудь|добывай|раздобудь|накопай|выкопай|откопай)"
            + "(?: (?:мне|нам))? " + SilverRu + "(?: дужкой)?\\z",
            RegexOptions.CultureInvariant, Limit);

        private static readonly Regex OrderEn = new Regex(
            "\\A(?:go (?:and )?)?(?:find|look for|search for|dig up|dig for|dig out|mine|dowse for)"
            + "(?: me| us)? (?:some )?(?:silver|silver ore|a silver vein|the silver vein)(?: with the wishbone)?\\z",
            RegexOptions.CultureInvariant, Limit);

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            // Empty text, text over 80 characters or text that does not match returns false. No
            // punctuation is removed, so a trailing "!" or "?" prevents a match.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 80) return false;
            var text = normalized.Trim();
            if (!OrderRu.IsMatch(text) && !OrderEn.IsMatch(text)) return false;
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Harvest,
                resource: Resource));
            return true;
        }
    }
}
