/*
 * Recognises a short spoken hunting order in Russian or English and turns it into a campaign-order
 * intent, or into a refusal message. Spoken numbers are converted to digits first. Text with
 * commas, or ending in a piece count, is split into fragments and handled by MatchFragments, which
 * recurses into Match for the head. Single phrases pass through filler and scope removal, then
 * through a fixed sequence of anchored patterns. The captured name is then validated, and every
 * regex runs with a 250 ms timeout whose expiry counts as no match.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class HuntPhraseParser
    {
        public const int MaximumNameWords = 5;
        public const int MaximumNameCharacters = 64;
        public const int MaximumAmount = 100;
        public const string DefaultPreyRu = "олень";
        public const string DefaultPreyEn = "deer";
        /// <summary>
        /// Shared by every pattern below, so a pathological input fails by timeout instead of
        /// hanging the dialogue.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Optional leading "go and ..." verb, always followed by a space; the empty alternative
        /// lets the bare command match too.
        /// </summary>
        private const string Go = "(?:(?:иди|сходи|пойди|отправляйся|ступай|идти|пойти)(?: и)? |можешь (?:сходить|пойти)(?: и)? )?";
        private const string GoEn = "(?:go (?:and )?)?";
        /// <summary>
        /// Name starts with a letter and has 2 to 63 characters of lowercase Latin or Cyrillic
        /// letters, apostrophes, spaces or hyphens; uppercase letters never match.
        /// </summary>
        private const string Name = "(?<name>[a-zа-я][a-zа-я' \\-]{1,62}?)";
        /// <summary>
        /// Up to four digits followed by a space; the 1 to 100 range is checked after matching, not
        /// in the pattern.
        /// </summary>
        private const string Amount = "(?:(?<amount>[0-9]{1,4}) )?";
        private const string Article = "(?:the |a |an |some )?";

        /// <summary>
        /// Generic "go hunting" phrases with no named prey; they are tried before the named
        /// patterns and yield the default prey.
        /// </summary>
        private static readonly Regex AnyHuntRu = R(Go + "(?:на охоту|охотиться|поохотиться|охоться|поохоться|поохотись|охотись)(?: (?:немного|чуть-чуть|чуть|за добычей))?");
        private static readonly Regex AnyHuntEn = R("(?:go (?:out )?(?:hunting|on a hunt|for a hunt)|(?:go )?(?:and )?hunt something|go (?:and )?hunt|hunt)");
        private static readonly Regex OnHuntRu = R(Go + "на охоту (?:на|за) " + Amount + Name);
        private static readonly Regex HuntOnRu = R(Go + "(?:охоться|поохоться|охотись|поохотись|охотиться|поохотиться) (?:на|за) " + Amount + Name);
        private static readonly Regex KillRu = R(Go + "(?:убей|застрели|подстрели|набей|настреляй|постреляй|пристрели|убивай|поубивай|убивать|перебей)(?: (?:мне|нам))? " + Amount + Name);
        private static readonly Regex HuntNounRu = R("(?:охота|на охоту) (?:на|за) " + Amount + Name);
        private static readonly Regex DropRu = R(Go + "(?:добудь|раздобудь|достань|получи|принеси|добывай)(?: (?:мне|нам))? " + Amount + Name);
        private static readonly Regex HuntEn = R(GoEn + "hunt(?: down| for)? " + Article + Amount + Name);
        private static readonly Regex KillEn = R(GoEn + "(?:kill|shoot) " + Article + Amount + Name);
        private static readonly Regex DropEn = R(GoEn + "(?:get|fetch|bring)(?: me| us)? " + Article + Amount + Name);
        /// <summary>
        /// Words here make a phrase fail silently, while NotPrey words yield a refusal; each of
        /// these patterns matches only whole words bounded by spaces or the ends of the text.
        /// </summary>
        private static readonly Regex NotTargets = new Regex("(?:\\A| )(?:ты|я|мы|вы|он|она|тебя|меня|нас|себя|мой|моя|мое|мои|твой|твоя|все|всё|всех|всего|это|то|you|i|we|me|it|yourself|myself|everything|everyone|all)(?: |\\z)", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex Qualifier = new Regex("(?:\\A| )(?:из|на|в|во|у|около|возле|рядом|при|над|под|за|с|со|от|по|через|between|from|on|in|at|near|with|by|into|onto|inside|around)(?: |\\z)", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex Compound = new Regex("(?:\\A| )(?:и|потом|затем|а потом|после этого|then|and|after that|или|or)(?: |\\z)", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex NotPrey = new Regex("(?:\\A| )(?:свой|свою|своего|свое|своя|свои|своих|своему|моя|мой|мою|моего|мое|мои|моих|моему|ручн[а-я]*|приручен[а-я]*|питомц[а-я]*|игрок[а-я]*|игроков|спутник[а-я]*|напарник[а-я]*|компаньон[а-я]*|нпс|npc|tame[a-z]*|pet|pets|own|player[a-z]*|companion[a-z]*|my)(?: |\\z)", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex Prepared = new Regex("(?:\\A| )(?:жарен[а-я]*|жаренн[а-я]*|вареный|вареного|варен[а-я]*|приготовленн?[а-я]*|копчен[а-я]*|сушен[а-я]*|тушен[а-я]*|cooked|roasted|grilled|smoked|dried|fried|boiled)(?: |\\z)", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Anchored at the end, so a scope phrase is stripped only when it closes the sentence.
        /// </summary>
        private static readonly Regex Scope = new Regex(" (?:по всему острову|по всей округе|по всему лугу|по острову|на всем острове|по всей карте|везде|повсюду|all over the island|across the island|around the island|over the whole island|everywhere)\\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Captures the number from either word order, so the replacement keeps only the digits.
        /// </summary>
        private static readonly Regex Pieces = new Regex("(?:\\A| )(?:штук ([0-9]{1,4})|([0-9]{1,4}) штук)(?= |\\z)", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex Filler = new Regex("(?:\\A| )(?:типа|короче|ну|где-то|примерно|вроде)(?= |\\z)", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex Spaces = new Regex(" {2,}", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Matches a fragment that is nothing but a count, with the piece word on either side or
        /// absent.
        /// </summary>
        private static readonly Regex CountFragment = new Regex("\\A(?:штук )?(?<n>[0-9]{1,4})(?: штук)?\\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex ScopeFragment = new Regex("\\A(?:по всему острову|по всей округе|по всему лугу|по острову|на всем острове|по всей карте|везде|повсюду|all over the island|across the island|around the island|over the whole island|everywhere)\\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex AnimalProduct = new Regex("(?:\\A| )(?:оленин[а-я]*|кабанин[а-я]*|волчатин[а-я]*|мяс[а-я]*|шкур[а-я]*|venison|meat|hide|hides|pelt|pelts)(?: |\\z)", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Detects a piece count closing the sentence, which Match turns into a comma fragment.
        /// </summary>
        private static readonly Regex TrailingCount = new Regex(" (?:штук [0-9]{1,4}|[0-9]{1,4} штук)\\z", RegexOptions.CultureInvariant, Limit);

        public static string CountMessage
        {
            get => CoreText.Text(HuntTexts.Count);
        }

        public static string WildOnlyMessage
        {
            get => CoreText.Text(HuntTexts.WildOnly);
        }

        /// <summary>
        /// Wraps a pattern in start and end anchors, so these patterns must match the whole cleaned
        /// phrase, never a part of it.
        /// </summary>
        private static Regex R(string pattern) => new Regex("\\A" + pattern + "\\z", RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Null stays null so Match can reject it in its own empty check.
        /// </summary>
        private static string SpokenNumbers(string text) => text is null ? null : Altarex.Valheim.LivingCompanion.Core.SpokenNumbers.ToDigits(text, true);

        /// <summary>
        /// Returns false when no hunting phrase is recognised. Otherwise it returns true with
        /// either a rejection carrying the message or a parsed intent.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            if (!Match(SpokenNumbers(normalized), out DialogueIntent intent, out string refusal))
            {
                return false;
            }

            result = refusal.Length > 0 ? DialogueParseResult.Rejected(refusal) : DialogueParseResult.Parsed(intent);
            return true;
        }

        /// <summary>
        /// Same recognition as TryParse, but refusals and non-matches both come back as null.
        /// </summary>
        public static DialogueIntent? Parse(string normalized) =>
            Match(SpokenNumbers(normalized), out DialogueIntent intent, out string refusal) && refusal.Length == 0
                ? intent
                : null;

        private static bool Match(string normalized, out DialogueIntent intent, out string refusal)
        {
            intent = default;
            refusal = "";
            // Empty input and input over 120 characters are not treated as hunting orders.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 120)
            {
                return false;
            }

            // A semicolon is taken as more than one command, so the whole text is declined.
            if (normalized.IndexOf(';') >= 0)
            {
                return false;
            }

            // Commas split the order into a head and count or scope fragments handled separately.
            if (normalized.IndexOf(',') >= 0)
            {
                return MatchFragments(normalized, out intent, out refusal);
            }

            // For example "убей волка 5 штук" has its count at index 11, so it becomes "убей
            // волка, 5 штук" and takes the fragment path; a count at index 0 has no head and falls
            // through.
            Match trailing = TrailingCount.Match(normalized.Trim());
            if (trailing.Success && trailing.Index > 0)
            {
                string trimmed = normalized.Trim();
                return MatchFragments(trimmed[..trailing.Index] + "," + trimmed[trailing.Index..], out intent, out refusal);
            }

            string text = normalized.Trim();
            try
            {
                // Filler is replaced by a space and runs of spaces are collapsed before the scope
                // is stripped, so the end anchor in Scope sees a clean tail.
                text = Spaces.Replace(Filler.Replace(text, " "), " ").Trim();
                text = Scope.Replace(text, "");
                text = Pieces.Replace(text, m => " " + (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)).Trim();
                // Generic hunts use verb 3, amount 0 and the default prey of the matching
                // language.
                if (AnyHuntRu.IsMatch(text))
                {
                    intent = Order(3, 0, DefaultPreyRu);
                    return true;
                }
                if (AnyHuntEn.IsMatch(text))
                {
                    intent = Order(3, 0, DefaultPreyEn);
                    return true;
                }
                // Patterns are tried in a fixed order: Russian hunt and kill, English hunt and
                // kill, then the fetch forms. Only the fetch forms set drop, which later selects
                // verb 0 instead of 3.
                var match = OnHuntRu.Match(text);
                bool drop = false;
                bool english = false;
                if (!match.Success)
                {
                    match = HuntOnRu.Match(text);
                }
                if (!match.Success)
                {
                    match = KillRu.Match(text);
                }
                if (!match.Success)
                {
                    match = HuntNounRu.Match(text);
                }
                if (!match.Success)
                {
                    match = HuntEn.Match(text);
                    english = match.Success;
                }
                if (!match.Success)
                {
                    match = KillEn.Match(text);
                    english = match.Success;
                }
                if (!match.Success)
                {
                    match = DropRu.Match(text);
                    drop = match.Success;
                }
                if (!match.Success)
                {
                    match = DropEn.Match(text);
                    drop = match.Success;
                    english = match.Success;
                }
                if (!match.Success)
                {
                    return false;
                }
                string name = match.Groups["name"].Value.Trim();
                if (english)
                {
                    // Only English names are singularised, for example "kill 5 wolves" captures
                    // "wolves" and stores "wolf".
                    name = Singular(name);
                }
                string[] words = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Word and character limits are checked after singularising, on the trimmed name.
                if (words.Length == 0 || words.Length > MaximumNameWords || name.Length > MaximumNameCharacters)
                {
                    return false;
                }
                // Pronouns, prepositions and conjunctions inside the name mean the phrase is not a
                // simple hunt order, so it is not claimed at all.
                if (NotTargets.IsMatch(name) || Qualifier.IsMatch(name) || Compound.IsMatch(name))
                {
                    return false;
                }
                // Fetch orders must name an animal product and nothing cooked, otherwise they are
                // left for other parsers.
                if (drop && (!AnimalProduct.IsMatch(name) || Prepared.IsMatch(name)))
                {
                    return false;
                }
                // Tamed animals, players, companions and possessives are claimed but refused, so
                // no other parser acts on them.
                if (NotPrey.IsMatch(name))
                {
                    refusal = WildOnlyMessage;
                    return true;
                }
                int count = 0;
                var amount = match.Groups["amount"];
                if (amount.Success)
                {
                    // A leading zero or a value outside 1..100 gives the count refusal instead of
                    // a silent clamp.
                    if (amount.Value[0] == '0' || !int.TryParse(amount.Value, NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 1 || count > MaximumAmount)
                    {
                        refusal = CountMessage;
                        return true;
                    }
                }
                // An amount of 0 here means none was given; the name is re-joined from its words
                // so inner spacing is single.
                intent = Order(drop ? 0 : 3, count, string.Join(" ", words));
                return true;
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Handles "head, fragment, ..." with at most three extra fragments. Each extra fragment
        /// must be empty, a single count or a scope phrase. The count is then merged into the
        /// head's intent.
        /// </summary>
        private static bool MatchFragments(string normalized, out DialogueIntent intent, out string refusal)
        {
            intent = default;
            refusal = "";
            string[] fragments = normalized.Split(',');
            if (fragments.Length > 4)
            {
                return false;
            }

            int count = 0;
            try
            {
                for (int i = 1; i < fragments.Length; i++)
                {
                    // Each fragment gets the same spoken-number, filler and spacing cleanup as a
                    // single phrase before it is classified.
                    string piece = Spaces.Replace(Filler.Replace(SpokenNumbers(fragments[i].Trim()) ?? "", " "), " ").Trim();
                    if (piece.Length == 0)
                    {
                        continue;
                    }

                    Match match = CountFragment.Match(piece);
                    if (match.Success)
                    {
                        // A second count fragment makes the order ambiguous, so nothing is
                        // claimed.
                        if (count != 0)
                        {
                            return false;
                        }
                        // Four digits always fit in an int, so in practice this refusal comes from
                        // a leading zero; the range check follows after the head is parsed.
                        if (match.Groups["n"].Value[0] == '0' || !int.TryParse(match.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out count))
                        {
                            refusal = CountMessage;
                            return true;
                        }
                        continue;
                    }

                    if (!ScopeFragment.IsMatch(piece))
                    {
                        return false;
                    }
                }
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }

            // The head goes back through Match, so a head with a trailing count of its own can
            // split again.
            string head = fragments[0].Trim();
            if (head.Length == 0 || !Match(head, out intent, out refusal))
            {
                return false;
            }
            // A refused head passes its refusal through, and with no count fragment the head's own
            // result stands.
            if (refusal.Length > 0 || count == 0)
            {
                return true;
            }
            if (count < 1 || count > MaximumAmount)
            {
                intent = default;
                refusal = CountMessage;
                return true;
            }

            // Rebuilds the order from the "verb|0|0|name" resource. For example "kill wolves, 5"
            // has amount 0 and resource "3|0|0|wolf", and becomes verb 3, amount 5, name "wolf".
            // "kill 3 wolves, 5" already has amount 3 and is declined as conflicting.
            string[] parts = (intent.Resource ?? "").Split('|');
            if (intent.Amount != 0 || parts.Length < 4 || parts[0].Length != 1)
            {
                intent = default;
                return false;
            }
            intent = Order(parts[0][0] - '0', count, parts[3]);
            return true;
        }

        /// <summary>
        /// Naive per-word singular, for example "wolves" becomes "wolf", "berries" becomes "berry"
        /// and "boars" becomes "boar". Words ending in "ss" or "us", and short words, are left
        /// unchanged.
        /// </summary>
        private static string Singular(string name)
        {
            string[] words = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                if (word.Length > 4 && word.EndsWith("ves", StringComparison.Ordinal))
                {
                    words[i] = word[..^3] + "f";
                }
                else if (word.Length > 4 && word.EndsWith("ies", StringComparison.Ordinal))
                {
                    words[i] = word[..^3] + "y";
                }
                else if (word.Length > 3 && word.EndsWith("s", StringComparison.Ordinal) && !word.EndsWith("ss", StringComparison.Ordinal) && !word.EndsWith("us", StringComparison.Ordinal))
                {
                    words[i] = word[..^1];
                }
            }
            return string.Join(" ", words);
        }

        /// <summary>
        /// Encodes the verb digit and name into the intent resource; MatchFragments depends on this
        /// four-part layout and the single-digit verb.
        /// </summary>
        private static DialogueIntent Order(int verb, int amount, string name) =>
            new DialogueIntent(DialogueIntentKind.CampaignOrder, amount, verb.ToString(CultureInfo.InvariantCulture) + "|0|0|" + name);
    }
}
