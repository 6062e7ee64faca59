using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// "Добудь древесину"-type orders. Only the specific wood items are named,
    /// never generic "дерево"/"wood", so a stray wood word cannot become a task.
    /// Without a spoken number DefaultAmount is used.
    /// </summary>
    public static class WoodQuotaPhraseParser
    {
        public const int MaximumAmount = 100;

        public const int DefaultAmount = 20;

        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

        private const string Wood = "древесин(?:а|ы|у)";

        // The named wood items. A specific name carries the whole meaning; the generic noun
        // alone is deliberately not matched.
        private const string Names = "(?:смолист|цельн|качественн|мелк|тонк|пепельн|ледян|северн)"
            + "(?:ая|ой|ую) древесин(?:а|ы|у)"
            + "|древесин(?:а|ы|у) (?:иггдрасиля|северной ели)"
            + "|(?:древн(?:яя|ей|юю) )?кор(?:а|ы|у)|черн(?:ое|ого) дерев(?:о|а)|смол(?:а|ы|у)";

        /// <summary>
        /// The amount must sit between the verb and the wood name, followed by one space.
        /// </summary>
        private static readonly Regex Order = new Regex(
            "\\A(?:(?:иди|сходи|пойди)(?: и)? )?"
            + "(?:добудь|добывай|раздобудь|наруби|нарубай|нарежь|напили|заготовь|натаскай|принеси|собери)"
            + "(?: (?:мне|нам))? (?:(?<amount>[0-9]{1,4}) )?(?<name>" + Names + ")\\z",
            RegexOptions.CultureInvariant, Limit);

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 80) return false;

            // The regex runs on the ToDigits output, not on the raw text, so the amount group sees
            // that form.
            var spoken = SpokenNumbers.ToDigits(normalized.Trim(), false);
            var match = Order.Match(spoken);
            if (!match.Success) return false;

            // Used when no number is spoken.
            var amount = DefaultAmount;
            var group = match.Groups["amount"];
            if (group.Success)
            {
                // The regex captured one to four digits, so indexing [0] is in range. Leading
                // zeros, 0 and anything above 100 get the explanation.
                if (group.Value[0] == '0' || !int.TryParse(group.Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out amount) || amount < 1 || amount > MaximumAmount)
                {
                    result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.TaskAmount, MaximumAmount));
                    return true;
                }
            }

            // The name is kept as matched, case ending included: "добудь 30 смолистую древесину"
            // gives amount 30 and "0|0|0|смолистую древесину".
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampaignOrder,
                amount, "0|0|0|" + match.Groups["name"].Value));
            return true;
        }
    }
}
