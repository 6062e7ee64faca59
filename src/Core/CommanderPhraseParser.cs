/*
 * Recognises the commander-level phrases in Russian and English that manage trust, companion
 * transfer, order confirmation and guest speech, and turns them into dialogue intents. The input
 * is first stripped of quote marks and looked up in a fixed table of exact phrases. If that fails,
 * it is tried against three anchored patterns that carry a player name. The first pattern that
 * matches decides the intent. Matching is ordinal and case-sensitive, so the text must already be
 * in the lower-case form the table and patterns use.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CommanderPhraseParser
    {
        /// <summary>
        /// Match timeout for every pattern below; a match running past 250 ms throws
        /// RegexMatchTimeoutException, which TryParse does not catch.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Captures a name of 1 to 32 characters that neither starts nor ends with a space, e.g.
        /// "ragnar the red" (14 chars); inner spaces are allowed.
        /// </summary>
        private const string Name = "(?<name>[^ ].{0,30}[^ ]|[^ ])";

        /// <summary>
        /// The whole phrase must be one trigger, a single space and the name; "i trust ragnar"
        /// yields name "ragnar", while "i trust  ragnar" with two spaces does not match.
        /// </summary>
        private static readonly Regex TrustAdd = new Regex(
            @"\A(?:доверяю|я доверяю|доверяй|можешь доверять|разрешаю доверять|i trust|trust) " + Name + @"\z",
            RegexOptions.CultureInvariant, Limit);

        private static readonly Regex TrustRemove = new Regex(
            @"\A(?:не доверяю|я не доверяю|больше не доверяю|перестань доверять|не доверяй|убери из доверенных|i do not trust|i dont trust|do not trust|dont trust|untrust|stop trusting) " + Name + @"\z",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Accepts forms such as "give the npc to ragnar" or "передай напарника игроку ragnar"; the
        /// optional words sit before the single space that precedes the name.
        /// </summary>
        private static readonly Regex Transfer = new Regex(
            @"\A(?:(?:передай|отдай|передаю) (?:npc|нпс|напарника|напарник)(?: игроку)?|(?:transfer|give|hand over) (?:the )?(?:npc|companion)(?: to)?) " + Name + @"\z",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Phrases that carry no argument; lookup is exact and ordinal, so any extra word or
        /// capital letter misses and falls through to the patterns.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntentKind> Exact = new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal)
        {
            ["подтверждаю передачу"] = DialogueIntentKind.TransferConfirm,
            ["да передаю"] = DialogueIntentKind.TransferConfirm,
            ["confirm transfer"] = DialogueIntentKind.TransferConfirm,
            ["принимаю напарника"] = DialogueIntentKind.TransferAccept,
            ["принимаю npc"] = DialogueIntentKind.TransferAccept,
            ["принимаю передачу"] = DialogueIntentKind.TransferAccept,
            ["принимаю"] = DialogueIntentKind.TransferAccept,
            ["accept transfer"] = DialogueIntentKind.TransferAccept,
            ["accept npc"] = DialogueIntentKind.TransferAccept,
            ["отмени передачу"] = DialogueIntentKind.TransferCancel,
            ["отменяю передачу"] = DialogueIntentKind.TransferCancel,
            ["не передавай напарника"] = DialogueIntentKind.TransferCancel,
            ["cancel transfer"] = DialogueIntentKind.TransferCancel,
            ["подтверждаю приказ"] = DialogueIntentKind.OrderConfirm,
            ["подтверждаю его приказ"] = DialogueIntentKind.OrderConfirm,
            ["confirm order"] = DialogueIntentKind.OrderConfirm,
            ["кому ты доверяешь"] = DialogueIntentKind.TrustStatus,
            ["кто может тобой командовать"] = DialogueIntentKind.TrustStatus,
            ["кто тобой командует"] = DialogueIntentKind.TrustStatus,
            ["who do you trust"] = DialogueIntentKind.TrustStatus,
            ["who can command you"] = DialogueIntentKind.TrustStatus,
            ["гости могут говорить"] = DialogueIntentKind.GuestsAllow,
            ["разрешаю гостям говорить"] = DialogueIntentKind.GuestsAllow,
            ["allow guests to talk"] = DialogueIntentKind.GuestsAllow,
            ["гости не могут говорить"] = DialogueIntentKind.GuestsForbid,
            ["запрещаю гостям говорить"] = DialogueIntentKind.GuestsForbid,
            ["forbid guests to talk"] = DialogueIntentKind.GuestsForbid
        };

        /// <summary>
        /// Returns true both for a parsed intent and for a rejection, and false only when the
        /// phrase is not a commander phrase at all, so a caller can try other parsers.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            if (normalized == null) return false;
            // Removes straight quotes and guillemets so that "доверяю «ragnar»" reaches the
            // patterns as "доверяю ragnar".
            string phrase = normalized.Replace("\"", "").Replace("«", "").Replace("»", "").Trim();
            // Exact phrases are checked first, so a table entry never reaches the name patterns.
            if (Exact.TryGetValue(phrase, out DialogueIntentKind kind))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(kind, 0, "", null, 0f, false));
                return true;
            }
            // Patterns are tried in this order and the first match wins.
            foreach ((Regex regex, DialogueIntentKind value) in new[]
            {
                (TrustRemove, DialogueIntentKind.TrustRemove),
                (TrustAdd, DialogueIntentKind.TrustAdd),
                (Transfer, DialogueIntentKind.TransferOffer)
            })
            {
                Match match = regex.Match(phrase);
                if (!match.Success) continue;
                string target = match.Groups["name"].Value.Trim();
                // The name is trimmed again, and if it ends up empty or longer than 32 characters
                // the phrase is rejected with a length message rather than returning false.
                if (target.Length == 0 || target.Length > 32)
                {
                    result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.PlayerNameLength));
                    return true;
                }
                result = DialogueParseResult.Parsed(new DialogueIntent(value, 0, target, null, 0f, false));
                return true;
            }
            return false;
        }
    }
}
