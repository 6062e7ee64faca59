/*
 * Turns a normalized player phrase about a camp into a dialogue intent. Quotes and some
 * punctuation are stripped, then exact phrase sets for status, pack-up and resume are checked
 * before the build regex. A build match has its adjective, suffix and tail groups scanned word by
 * word to set a small flag and collect generator tokens, which are joined with commas into the
 * intent's text argument. Any unrecognised tail word makes the whole parse fail.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CampPhraseParser
    {
        /// <summary>
        /// Match timeout for the build regex; a timeout throws RegexMatchTimeoutException, which
        /// TryParse does not catch.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Spliced into the regex's adjective group and also checked word by word after matching,
        /// so an entry added here is both accepted and treated as small.
        /// </summary>
        private static readonly string[] SmallAdjectives = { "маленький", "небольшой", "простой", "быстрый", "скромный", "компактный", "минимальный", "крошечный", "small", "little", "tiny", "simple", "quick", "fast", "basic", "minimal", "compact" };
        /// <summary>
        /// Spliced into the regex's optional suffix group; any non-empty suffix sets small, which
        /// is how the two-word entry is still handled.
        /// </summary>
        private static readonly string[] SmallAfter = { "попроще", "поменьше", "побыстрее", "по-быстрому", "по быстрому", "simpler", "smaller", "quickly", "quick", "fast" };
        /// <summary>
        /// Tail words that set small; a tail word matched by neither this set nor a keyword branch
        /// rejects the phrase.
        /// </summary>
        private static readonly HashSet<string> SmallWords = new HashSet<string>(StringComparer.Ordinal) { "попроще", "поменьше", "побыстрее", "simpler", "smaller", "quickly", "quick", "fast" };
        /// <summary>
        /// Anchored pattern: optional hurry prefix, a verb, zero or more space-terminated
        /// adjectives, the camp noun, one optional suffix, then clauses each opened by a connector
        /// and holding 2 to 60 lowercase letters or spaces. E.g. "построй маленький лагерь с
        /// кроватью без костра" gives adj "маленький " and tail " с кроватью без костра", parsed
        /// below into "small,bed,nofire".
        /// </summary>
        private static readonly Regex Make = new Regex(
            "\\A(?<fast>(?:быстро|быстренько|quickly) )?(?:(?:разбей|поставь|построй|сделай|устрой|разверни|организуй)(?: мне| нам)?|(?:make|build|set up|pitch)) (?<adj>(?:(?:походный|временный|a|the|portable|" + string.Join("|", SmallAdjectives) + ") )*)(?:лагерь|camp)(?<after>(?: (?:" + string.Join("|", SmallAfter) + "))?)(?<tail>(?: (?:с|со|и|а также|with|and|without|без|plus) [a-zа-я ]{2,60})*)\\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Matched exactly and case-sensitively after stripping; yields a status intent with no
        /// arguments.
        /// </summary>
        private static readonly HashSet<string> Status = new HashSet<string>(StringComparer.Ordinal)
        {
            "что с лагерем", "как лагерь", "как наш лагерь", "где лагерь", "где наш лагерь", "статус лагеря",
            "что с нашим лагерем", "расскажи про лагерь", "что там с лагерем", "как там лагерь", "что у нас с лагерем",
            "camp status", "how is the camp", "where is the camp", "what about the camp"
        };
        /// <summary>
        /// Exact phrases mapped to a build intent whose text argument is "packup".
        /// </summary>
        private static readonly HashSet<string> PackUp = new HashSet<string>(StringComparer.Ordinal)
        {
            "сверни лагерь", "сними лагерь", "собери лагерь", "свернуть лагерь", "сверни наш лагерь", "сними наш лагерь",
            "собери наш лагерь", "сверни походный лагерь", "сверни временный лагерь", "сворачивай лагерь",
            "сворачивай наш лагерь", "сворачиваем лагерь", "снимай лагерь", "снимай наш лагерь", "собирай лагерь",
            "сворачивай походный лагерь", "pack up the camp", "pack up camp", "pack up our camp", "break camp",
            "break the camp", "break our camp", "strike camp"
        };
        /// <summary>
        /// Exact phrases mapped to a build intent whose text argument is "resume".
        /// </summary>
        private static readonly HashSet<string> Resume = new HashSet<string>(StringComparer.Ordinal)
        {
            "продолжи лагерь", "продолжай лагерь", "дострой лагерь", "достроить лагерь", "доделай лагерь",
            "продолжи наш лагерь", "дострой наш лагерь", "продолжи строить лагерь", "продолжай строить лагерь",
            "continue the camp", "continue camp", "continue our camp", "resume the camp", "resume camp", "finish the camp", "finish our camp"
        };

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default!;
            // Empty input or input over 120 characters is rejected before any regex work, bounding
            // the match cost.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 120)
            {
                return false;
            }
            // Only these marks are removed and Trim affects the ends alone, so a doubled inner
            // space still fails both the phrase sets and the regex.
            string plain = normalized.Replace("«", "").Replace("»", "").Replace("\"", "").Replace("?", "").Replace("!", "").Replace(",", "").Replace(".", "").Trim();
            if (Status.Contains(plain))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampStatus, 0, "", null, 0.0f, false));
                return true;
            }
            if (PackUp.Contains(plain))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampBuild, 0, "packup", null, 0.0f, false));
                return true;
            }
            if (Resume.Contains(plain))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampBuild, 0, "resume", null, 0.0f, false));
                return true;
            }
            Match match = Make.Match(plain);
            if (!match.Success)
            {
                return false;
            }
            List<string> generators = new List<string>();
            string tail = match.Groups["tail"].Value;
            bool negate = false;
            // The hurry prefix or any suffix word alone is enough to mark the camp small.
            bool small = match.Groups["fast"].Success || match.Groups["after"].Length > 0;
            // Non-small adjectives such as the articles or "походный" are accepted by the regex
            // but change nothing here.
            foreach (string word in match.Groups["adj"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (Array.IndexOf(SmallAdjectives, word) >= 0)
                {
                    small = true;
                }
            }
            // negate persists until с, со, with or plus resets it; "и" and "and" leave it set.
            // E.g. "без кузницы и кровати" drops the forge and adds "nobed".
            foreach (string word in tail.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (word == "без" || word == "without")
                {
                    negate = true;
                    continue;
                }
                if (word == "с" || word == "со" || word == "with" || word == "plus")
                {
                    negate = false;
                    continue;
                }
                if (word == "a" || word == "an" || word == "the")
                {
                    continue;
                }
                // Forge, smelter and torch only add a token when not negated; a negated mention is
                // silently dropped.
                if (word.StartsWith("кузн", StringComparison.Ordinal) || word == "forge")
                {
                    if (!negate) { AddOnce(generators, "forge"); }
                    continue;
                }
                if (word.StartsWith("плавильн", StringComparison.Ordinal) || word == "smelter")
                {
                    if (!negate) { AddOnce(generators, "smelter"); }
                    continue;
                }
                // Beds and chests yield either a positive or a "no" token, so both "bed" and
                // "nobed" can end up in the list.
                if (word.StartsWith("кроват", StringComparison.Ordinal) || word.StartsWith("постел", StringComparison.Ordinal) || word.StartsWith("койк", StringComparison.Ordinal) || word == "bed" || word == "beds")
                {
                    AddOnce(generators, negate ? "nobed" : "bed");
                    continue;
                }
                if (word.StartsWith("сундук", StringComparison.Ordinal) || word.StartsWith("ящик", StringComparison.Ordinal) || word == "chest" || word == "chests" || word == "box")
                {
                    AddOnce(generators, negate ? "nochest" : "chest");
                    continue;
                }
                if (word.StartsWith("факел", StringComparison.Ordinal) || word == "torch" || word == "torches")
                {
                    if (!negate) { AddOnce(generators, "torch"); }
                    continue;
                }
                // Fire and walls only produce a token when negated; asking for them positively
                // adds nothing.
                if (word.StartsWith("костр", StringComparison.Ordinal) || word.StartsWith("костер", StringComparison.Ordinal) || word.StartsWith("огн", StringComparison.Ordinal) || word.StartsWith("огон", StringComparison.Ordinal) || word == "fire" || word == "campfire")
                {
                    if (negate) { AddOnce(generators, "nofire"); }
                    continue;
                }
                if (word.StartsWith("стен", StringComparison.Ordinal) || word.StartsWith("домик", StringComparison.Ordinal) || word.StartsWith("хижин", StringComparison.Ordinal) || word.StartsWith("шалаш", StringComparison.Ordinal) || word == "walls" || word == "hut")
                {
                    if (negate) { AddOnce(generators, "nowalls"); }
                    continue;
                }
                if (SmallWords.Contains(word))
                {
                    small = true;
                    continue;
                }
                // Connectors that set nothing here, such as "и", "а", "также" and "and", are
                // skipped.
                if (word == "с" || word == "со" || word == "и" || word == "а" || word == "также" || word == "with" || word == "and" || word == "without" || word == "без" || word == "plus")
                {
                    continue;
                }
                // Any other word fails the whole parse, leaving result at its default.
                return false;
            }
            if (small)
            {
                // "small" always goes first, ahead of the generators in order of first mention.
                generators.Insert(0, "small");
            }
            // With no generators and no small flag the text argument is an empty string.
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampBuild, 0, string.Join(",", generators), null, 0.0f, false));
            return true;
        }

        /// <summary>
        /// Keeps first-mention order and drops repeats, so "с кроватью и кроватью" yields one
        /// "bed".
        /// </summary>
        private static void AddOnce(List<string> list, string item)
        {
            if (!list.Contains(item)) { list.Add(item); }
        }
    }
}
