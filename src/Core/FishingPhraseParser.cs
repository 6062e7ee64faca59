/*
 * Decides whether a chat line is a fishing command and turns it into a dialogue intent. TryParse
 * runs Clean first, then checks the exact stop and status phrase sets, then the three plain-order
 * patterns, and last the two catch patterns, which are the only ones that can carry a count. A
 * false return means the text is not a fishing phrase at all. A true return carries either a
 * parsed intent or a rejection message for a count outside 1 to 99.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Fishing orders. Only these exact patterns are accepted: a generic order to fish,
    /// an optional whole number below 100, status and stop.
    /// </summary>
    public static class FishingPhraseParser
    {
        /// <summary>
        /// Upper bound for a spoken catch count. TryParse rejects larger counts and also puts this
        /// value into the rejection text.
        /// </summary>
        public const int MaximumSpokenGoal = 99;

        /// <summary>
        /// Match timeout for every pattern in this class. A match that runs past it throws
        /// RegexMatchTimeoutException instead of continuing.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Optional trailing place phrase used by the three Russian patterns. The whole group,
        /// leading space included, may be absent, and a matched place is neither captured nor
        /// passed on.
        /// </summary>
        private const string PlaceRu = "(?: (?:у воды|у реки|у озера|у моря|на берегу|на реке|на озере|на море"
            + "|на берегу реки|возле воды|около воды|рядом с водой|у ближайшей воды|тут|здесь|рядом))?";

        /// <summary>
        /// English place phrase: a preposition, an optional article and a water noun, or a bare
        /// "here" or "nearby". For example, "fish near the river" and "fish here" both match
        /// FishEn.
        /// </summary>
        private const string PlaceEn = "(?: (?:by|near|at|on|beside|next to) (?:the |some |this |a )?"
            + "(?:water|river|lake|shore|sea|bank|pond|coast)| here| nearby)?";

        private static readonly Regex FishRu = new Regex(
            "\\A(?:(?:иди|пойди|сходи|давай|можешь) )?(?:порыбачь|порыбачим|порыбачить|порыбачьте"
            + "|рыбачь|порыбачь-ка|порыбачи|порыбачь немного|поудь)" + PlaceRu + "\\z",
            RegexOptions.CultureInvariant, Limit);

        private static readonly Regex GoRu = new Regex(
            "\\A(?:иди|пойди|сходи|давай сходим|давай пойдем|пойдем) (?:на рыбалку|рыбачить|порыбачить"
            + "|ловить рыбу|поудить)" + PlaceRu + "\\z",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// The count may stand before the fish noun (group a, "налови 5 рыбы") or after it (group
        /// b, "поймай рыбу 12 штук"). Up to four digits are allowed here, so a number like 1000
        /// still matches and is then rejected in TryParse with a message.
        /// </summary>
        private static readonly Regex CatchRu = new Regex(
            "\\A(?:(?:иди|пойди|сходи) )?(?:лови|ловить|налови|наловить|поймай|поймать|налови-ка|наловишь"
            + "|налови нам|наловить нам)(?: (?<a>[0-9]{1,4}))?"
            + " (?:рыбы|рыбу|рыб|рыбки|рыбок|рыбешки)(?: (?<b>[0-9]{1,4}))?(?: штук)?" + PlaceRu + "\\z",
            RegexOptions.CultureInvariant, Limit);

        private static readonly Regex FishEn = new Regex(
            "\\A(?:(?:go|go and|go out and|you can|can you) )?(?:fish|go fishing|fishing)" + PlaceEn + "\\z",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Uses the same a/b layout as CatchRu: "catch 5 fish" fills a, and "catch some fish 5"
        /// fills b.
        /// </summary>
        private static readonly Regex CatchEn = new Regex(
            "\\A(?:(?:go|go and|go out and) )?(?:catch|reel in|angle for)(?: (?<a>[0-9]{1,4}))?"
            + " (?:some |a few |us some )?(?:fish|fishes)(?: (?<b>[0-9]{1,4}))?" + PlaceEn + "\\z",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Matched against the whole cleaned string with ordinal comparison, so any extra word or
        /// upper-case letter makes the lookup miss.
        /// </summary>
        private static readonly HashSet<string> StatusPhrases = new HashSet<string>(StringComparer.Ordinal)
        {
            "как рыбалка", "что с рыбалкой", "статус рыбалки", "как дела с рыбалкой", "как улов",
            "что с уловом", "сколько рыбы поймал", "сколько рыбы наловил", "сколько наловил",
            "сколько поймал", "сколько рыбы поймала", "сколько рыбы наловила", "сколько ты поймал",
            "сколько ты наловил", "что ты ловишь", "ловишь рыбу", "fishing status",
            "how is the fishing", "how many fish did you catch", "how many fish have you caught",
            "how many fish did you get", "what are you fishing", "catch status",
        };

        private static readonly HashSet<string> StopPhrases = new HashSet<string>(StringComparer.Ordinal)
        {
            "хватит рыбачить", "перестань рыбачить", "прекрати рыбачить", "хватит ловить рыбу",
            "перестань ловить рыбу", "прекрати ловить рыбу", "закончи рыбалку", "прекрати рыбалку",
            "хватит рыбалки", "заканчивай рыбалку", "отмени рыбалку", "отмена рыбалки",
            "бросай рыбалку", "сворачивай рыбалку", "stop fishing", "quit fishing",
            "enough fishing", "end the fishing", "cancel fishing", "no more fishing",
            "finish fishing",
        };

        /// <summary>
        /// Strips punctuation the patterns do not expect, plus one polite or pronoun lead-in. A
        /// comma is removed unless it sits between two digits, so "5,0" keeps its comma.
        /// Semicolons, straight and angle quotes and apostrophes are removed everywhere, and runs
        /// of spaces shrink to one.
        /// </summary>
        private static string Clean(string normalized)
        {
            var clean = System.Text.RegularExpressions.Regex
                .Replace(normalized, "(?<![0-9]),|,(?![0-9])", "")
                .Replace(";", "").Replace("\"", "").Replace("«", "").Replace("»", "").Replace("'", "");
            while (clean.Contains("  ")) clean = clean.Replace("  ", " ");
            clean = clean.Trim();
            // The prefixes are checked in this fixed order, each at most once. "пожалуйста ты
            // поймай рыбу" loses both lead-ins, but "ты пожалуйста ..." keeps "пожалуйста" and
            // then fails to match. Each Substring length equals the prefix plus its trailing
            // space.
            if (clean.StartsWith("пожалуйста ", StringComparison.Ordinal)) clean = clean.Substring(11);
            if (clean.StartsWith("please ", StringComparison.Ordinal)) clean = clean.Substring(7);
            if (clean.StartsWith("ты ", StringComparison.Ordinal)) clean = clean.Substring(3);
            if (clean.StartsWith("you ", StringComparison.Ordinal)) clean = clean.Substring(4);
            return clean.Trim();
        }

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            // Empty input and lines over 120 characters are not treated as fishing phrases, and
            // the result stays default.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 120)
            {
                return false;
            }

            var text = Clean(normalized);
            if (text.Length == 0) return false;

            if (StopPhrases.Contains(text))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Cancel));
                return true;
            }

            if (StatusPhrases.Contains(text))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.FishingStatus));
                return true;
            }

            // Plain orders carry no number, so they yield a FishingOrder with the intent's default
            // amount.
            if (FishRu.IsMatch(text) || GoRu.IsMatch(text) || FishEn.IsMatch(text))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.FishingOrder));
                return true;
            }

            // Russian is tried first; English is tried only when the Russian pattern fails.
            var caught = CatchRu.Match(text);
            if (!caught.Success) caught = CatchEn.Match(text);
            if (!caught.Success) return false;

            // A count on both sides of the noun, as in "налови 5 рыбы 6", is not claimed: the
            // method returns false rather than a rejection.
            if (caught.Groups["a"].Success && caught.Groups["b"].Success) return false;
            var goal = caught.Groups["a"].Success ? caught.Groups["a"] : caught.Groups["b"];
            var amount = 0;
            if (goal.Success)
            {
                // The checks run in order: more than three digits, parse failure, zero, above 99,
                // then a leading zero. For example, "1000" fails on length, "0" on the lower bound
                // and "07" on the leading zero, while "42" passes with amount 42.
                if (goal.Value.Length > 3 || !int.TryParse(goal.Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out amount) || amount < 1 || amount > MaximumSpokenGoal
                    || (goal.Value.Length > 1 && goal.Value[0] == '0'))
                {
                    // A bad count still returns true. The text is recognised as a fishing order,
                    // but the result carries a rejection message that names 99 as the limit.
                    result = DialogueParseResult.Rejected(
                        CoreText.Format(DialogueParserTexts.FishCount, MaximumSpokenGoal.ToString(CultureInfo.InvariantCulture)));
                    return true;
                }
            }

            // Without a spoken number, amount stays 0 and explicitAmount is false, so the intent
            // separates a plain "fish" from a stated count.
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.FishingOrder,
                amount: amount, explicitAmount: goal.Success));
            return true;
        }
    }
}
