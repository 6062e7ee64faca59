namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Recognizes husbandry and status phrases in Russian and English.
/// Pure and bounded for untrusted chat text. Every pattern has an explicit
/// match timeout, and rejected phrases return without side effects.
/// Recognized verbs:
/// - Status: count of tame animals, taming progress. Read-only.
/// - Orders: tame a kind, feed it, cap the pen, slaughter surplus.
/// An unrecognized kind is never substituted by a different domestic species:
/// when someone asks to tame a unicorn the phrase is refused with a reason.
/// When a bounded phrase requests more animals than the utility
/// accepts, it is rejected instead of acknowledged and narrowed.
/// </summary>
public static class HusbandryPhraseParser
{
    /// <summary>Upper bound per tame order. Taming is sequential, so a larger batch only lingers.</summary>
    public const int MaximumTame = 5;
    /// <summary>Upper bound per slaughter order.</summary>
    public const int MaximumButcher = 10;
    /// <summary>
    /// Lower bound for the pen cap. It mirrors BreedingRules.MinimumCap and MaximumCap, and the Cap
    /// text states the same 1 to 30.
    /// </summary>
    public const int MinimumCap = 1;
    /// <summary>Upper bound for the pen cap.</summary>
    public const int MaximumCap = 30;

    /// <summary>The error given to "tame two unicorns": the species is named, the request is refused rather than narrowed.</summary>
    public static string NotTameableMessage => CoreText.Text(HusbandryParserTexts.NotTameable);

    /// <summary>
    /// Given when a tame count lies outside 1..MaximumTame.
    /// </summary>
    public static string TameCountMessage => CoreText.Text(HusbandryParserTexts.TameCount);

    /// <summary>
    /// Given when a slaughter count lies outside 1..MaximumButcher.
    /// </summary>
    public static string ButcherCountMessage => CoreText.Text(HusbandryParserTexts.ButcherCount);

    /// <summary>
    /// "Slaughter two animals" names no kind, so it is refused, as is a count
    /// given together with "surplus" or "all".
    /// </summary>
    public static string ButcherSpeciesMessage => CoreText.Text(HusbandryParserTexts.ButcherSpecies);

    /// <summary>
    /// Given when a pen cap lies outside MinimumCap..MaximumCap.
    /// </summary>
    public static string CapMessage => CoreText.Text(HusbandryParserTexts.Cap);

    /// <summary>
    /// A timeout anywhere in Match makes the phrase unrecognized, and in SpeciesOf it gives null.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

    /// <summary>Anchors the pattern to the whole phrase.</summary>
    private static Regex R(string pattern) => new Regex(@"\A" + pattern + @"\z", RegexOptions.CultureInvariant, Limit);

    /// <summary>
    /// Optional count of at most three digits. Rest must start with a letter, so "приручи 1000
    /// кабанов" fails the whole pattern and is unrecognized rather than refused.
    /// </summary>
    private const string Amount = @"(?:(?<amount>[0-9]{1,3}) )?";

    /// <summary>What follows a verb or ends a question: the species, possibly with "the nearest" and similar describers stripped afterwards.</summary>
    private const string Rest = @"(?<rest>[a-zа-я][a-zа-я \-]{0,60}?)";

    /// <summary>
    /// Tried in order and the first match wins. Each form is anchored to the whole remainder, so
    /// "кабана и волка" names no species. "*" comes last and stands for every kind.
    /// </summary>
    private static readonly (Regex Pattern, string Species)[] SpeciesForms =
    {
        (R(@"(?:кабан(?:а|ов|ы|ам|у|ами|ом|чик|чика|чиков|чики)?|boars?|pigs?)"), "Boar"),
        (R(@"(?:волк(?:а|ов|и|у|ам|ами|ом)?|волчиц(?:а|у|ы|ами)?|wolf|wolves)"), "Wolf"),
        (R(@"(?:локс(?:а|ов|ы|у|ам|ами|ом)?|быкоящер(?:а|ов|ы|у|ам|ами|ом)?|lox|loxes|loxen)"), "Lox"),
        (R(@"(?:асксвин(?:а|ов|ы|у|ам|ами|ом)?|пеплозавр(?:а|ов|ы|у|ам|ами|ом)?|asksvins?)"), "Asksvin"),
        (R(@"(?:кур(?:а|ы|у|ам|ами|ица|ицу|ицы|иц|ицам|ицами|ицей|очка|очку|очки|очек)?|hens?|chickens?)"), "Hen"),
        (R(@"(?:лос(?:ь|я|ей|и|ю|ям|ями|ем)|лосих(?:а|у|и|ами)?|moose|elks?)"), "Moose"),
        // "animals" is recognised, but the order still names a kind: "слежу за животными" orders nothing.
        (R(@"(?:животн(?:ых|ые|ым|ыми|ое|ого)|зверей|зверьми|зверюшек|скот|скота|скотину|скотом|питомц(?:ев|ы|ам|ами)|живность|живностью|animals?|livestock|pets?|creatures?)"), "*")
    };

    /// <summary>Words that turn "ухаживай за этой курицей" into "tend this, the nearest" from the parser's point of view.</summary>
    private static readonly Regex Describers = new Regex(@"(?:\A| )(?:наших|наши|нашего|нашу|нашими|моих|мои|моего|мою|моими|ручных|ручного|ручную|ручными|прирученных|прирученного|домашних|домашнего|домашними|диких|дикого|дикую|этого|эту|этих|этот|того|ту|тех|вон|ближайшего|ближайшую|ближайших|голодных|голодного|the|a|an|our|my|tame|tamed|wild|that|this|those|these|nearest|hungry|some)(?= |\z)", RegexOptions.CultureInvariant, Limit);
    /// <summary>
    /// Collapses the gaps that describer removal leaves, e.g. "the nearest boar" leaves two spaces
    /// before "boar".
    /// </summary>
    private static readonly Regex Spaces = new Regex(@" {2,}", RegexOptions.CultureInvariant, Limit);

    private static readonly Regex TameRu = R("(?:приручи|приручай|приручить|прикорми|прикармливай|одомашни)(?: (?:мне|нам))? " + Amount + Rest);
    private static readonly Regex TameEn = R("(?:go )?(?:and )?tame " + Amount + Rest);
    private static readonly Regex FeedOnRu = R("(?:корми|подкармливай|кормить) " + Rest + @" (?:сам|сама|сами|регулярно|постоянно|всегда|когда голодны|когда проголодаются|каждый день)");
    private static readonly Regex LookAfterRu = R("(?:следи|приглядывай|присматривай|ухаживай) за " + Rest);
    private static readonly Regex FeedOnEn = R("(?:(?:feed|keep feeding) " + Rest + @" (?:regularly|yourself|on your own|every day|when hungry)|keep " + Rest + @" fed|look after " + Rest + ")");
    private static readonly Regex FeedOffRu = R("(?:не корми|не надо кормить|не кормить|перестань кормить|хватит кормить|прекрати кормить|больше не корми) " + Rest);
    private static readonly Regex FeedOffEn = R("(?:stop feeding|do not feed|dont feed|don't feed) " + Rest);
    private static readonly Regex FeedRu = R("(?:покорми|накорми|корми|подкорми|покормить|накормить|дай (?:поесть|еды|корм|корма)) " + Rest);
    private static readonly Regex FeedEn = R("(?:go )?(?:and )?feed " + Rest);
    private static readonly Regex ButcherRu = R(@"(?:забей|заколи|зарежь|забивай|забить|пусти на мясо|пусти под нож)(?: (?:мне|нам))? " + Amount + @"(?:(?<mode>лишних|лишнего|лишние|всех) ?)?(?<rest>[a-zа-я][a-zа-я \-]{0,60})?");
    private static readonly Regex ButcherOnMeatRu = R("(?:пусти|отправь) " + Amount + Rest + " (?:на мясо|под нож)");
    private static readonly Regex ButcherEn = R("(?:butcher|slaughter|cull)(?: (?:the|a|an))? " + Amount + @"(?:(?<mode>surplus|extra|all(?: the)?) ?)?(?<rest>[a-z][a-z \-]{0,60})?");

    private static readonly Regex CapRu = R(@"(?:(?:держи|оставляй|оставь|пусть будет|содержи|разводи) )?(?:не больше|не более|максимум|до) (?<amount>[0-9]{1,3}) " + Rest + @"(?: в загоне| в загонах| на загон)?");
    private static readonly Regex CapNounRu = R(@"(?:предел|лимит|максимум) " + Rest + " (?<amount>[0-9]{1,3})");
    private static readonly Regex CapEn = R("(?:keep )?(?:at most|no more than|max|maximum|up to) (?<amount>[0-9]{1,3}) " + Rest + @"(?: in (?:the|a) pen)?");
    private static readonly Regex StatusCountRu = R(@"сколько (?:у (?:нас|меня|тебя) )?(?:всего )?" + Rest + @"(?: (?:у нас|у меня|есть|приручено|приручили|в загоне|в загонах|всего))?");
    private static readonly Regex StatusHowRu = R("(?:как|что)(?: там)? (?:с )?" + Rest + @"(?: (?:поживают|дела|там))?");
    private static readonly Regex StatusTamingRu = R(@"(?:(?:как|что)(?: там)? (?:с приручением|приручение|идет приручение|продвигается приручение|дела с приручением)|сколько приручено|(?:прогресс|статус) приручения)(?: " + Rest + ")?");
    private static readonly Regex StatusEn = R(@"(?:how many " + Rest + @"(?: do we have| are there| are tamed)?|how are (?:the |our |my )?" + Rest + @"|taming (?:status|progress)|how is the taming(?: going)?)");

    /// <summary>
    /// Parses a normalized phrase into an intent or an explicit rejection. Rejections
    /// match the phrase's verb but cannot be carried out reliably, and name the reason
    /// to the player instead of doing a different thing or nothing at all.
    /// </summary>
    public static bool TryParse(string normalized, out DialogueParseResult result)
    {
        // False means the phrase is not a husbandry phrase, so other parsers may try it. True with
        // a rejection means the verb was recognized and refused.
        result = default;
        if (!Match(normalized, out DialogueIntent intent, out string refusal)) return false;
        result = refusal.Length > 0 ? DialogueParseResult.Rejected(refusal) : DialogueParseResult.Parsed(intent);
        return true;
    }

    /// <summary>Compatibility wrapper for callers and tests that only need the accepted intent.</summary>
    public static DialogueIntent? Parse(string normalized)
        => Match(normalized, out DialogueIntent intent, out string refusal) && refusal.Length == 0 ? intent : (DialogueIntent?)null;

    /// <summary>Names the catalogue species a phrase refers to, accusative or genitive, in any form.</summary>
    public static string? SpeciesOf(string words)
    {
        if (string.IsNullOrWhiteSpace(words)) return null;
        try
        {
            // Describers are stripped first, so "the nearest boar" becomes "boar". A phrase made
            // only of describers ends empty and gives null.
            string text = Describers.Replace(words.Trim(), " ");
            text = Spaces.Replace(text, " ").Trim();
            if (text.Length == 0) return null;
            foreach ((Regex pattern, string species) in SpeciesForms)
                if (pattern.IsMatch(text)) return species;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }

        return null;
    }

    /// <summary>Packs verb, species and mode into the intent's string argument.</summary>
    private static string Pack(string verb, string species, string mode = "") => verb + "|" + species + "|" + mode;

    /// <summary>Reads a bounded animal count, rejecting out-of-range or malformed values instead of clamping silently.</summary>
    private static bool Count(Match m, int min, int max, out int amount)
    {
        amount = 0;
        Group group = m.Groups["amount"];
        if (!group.Success) return true;
        // A leading zero is refused, so "0" and "05" fail instead of reading as 0 or 5. With no
        // amount group, the result is true with amount 0, and 0 goes into the intent as "no count
        // given".
        if (group.Value[0] == '0' || !int.TryParse(group.Value, NumberStyles.None, CultureInfo.InvariantCulture, out amount)) return false;
        return amount >= min && amount <= max;
    }

    private static bool Match(string normalized, out DialogueIntent intent, out string refusal)
    {
        intent = default;
        refusal = "";
        // A phrase over 120 characters or with a comma or semicolon is not recognized here, so a
        // list of orders is never read as one husbandry order.
        if (string.IsNullOrEmpty(normalized) || normalized.Length > 120 || normalized.IndexOf(',') >= 0 || normalized.IndexOf(';') >= 0) return false;
        string text;
        try
        {
            // "пару " and "парочку " become "2 " so they fit Amount: "забей пару кабанов" reads as
            // "забей 2 кабанов".
            text = SpokenNumbers.ToDigits(normalized.Trim(), true).Replace("пару ", "2 ").Replace("парочку ", "2 ");
            text = Spaces.Replace(text, " ").Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }

        try
        {
            Match? m = StatusTamingRu.Match(text);
            if (m.Success)
            {
                intent = new DialogueIntent(DialogueIntentKind.AnimalStatus, 0, SpeciesOf(m.Groups["rest"].Value) ?? "*");
                return true;
            }

            m = StatusCountRu.Match(text);
            if (!m.Success) m = StatusHowRu.Match(text);
            // A status question with no known kind falls through to the order patterns instead of
            // being refused.
            if (m.Success)
            {
                string? kind = SpeciesOf(m.Groups["rest"].Value);
                if (kind is not null)
                {
                    intent = new DialogueIntent(DialogueIntentKind.AnimalStatus, 0, kind);
                    return true;
                }
            }

            m = StatusEn.Match(text);
            if (m.Success)
            {
                string? kind = null;
                // rest appears in more than one alternative, and the loop takes the one that
                // captured.
                foreach (Group group in m.Groups)
                    if (group.Name == "rest" && group.Success) kind = SpeciesOf(group.Value);
                // "taming status" and "how is the taming going" capture no rest, so they ask about
                // all kinds.
                if (kind is null && text.IndexOf("taming", StringComparison.Ordinal) >= 0) kind = "*";
                if (kind is not null)
                {
                    intent = new DialogueIntent(DialogueIntentKind.AnimalStatus, 0, kind);
                    return true;
                }
            }

            m = FeedOffRu.Match(text); if (!m.Success) m = FeedOffEn.Match(text);
            // Only an enumerated species stops feeding: "не корми меня" is a thank you, not an order to a kind.
            if (m.Success && SpeciesOf(m.Groups["rest"].Value) is not null)
            {
                // Stopping and resuming feeding always apply to all kinds. The species only
                // confirms that the order is about animals. Count 0 marks feedoff here and 1 marks
                // feedon below.
                intent = new DialogueIntent(DialogueIntentKind.AnimalOrder, 0, Pack("feedoff", "*"));
                return true;
            }

            m = FeedOnRu.Match(text); if (!m.Success) m = LookAfterRu.Match(text);
            if (m.Success && SpeciesOf(m.Groups["rest"].Value) is not null)
            {
                intent = new DialogueIntent(DialogueIntentKind.AnimalOrder, 1, Pack("feedon", "*"));
                return true;
            }

            m = FeedOnEn.Match(text);
            if (m.Success)
                foreach (Group group in m.Groups)
                    if (group.Name == "rest" && group.Success && SpeciesOf(group.Value) is not null)
                    {
                        intent = new DialogueIntent(DialogueIntentKind.AnimalOrder, 1, Pack("feedon", "*"));
                        return true;
                    }

            m = FeedRu.Match(text); if (!m.Success) m = FeedEn.Match(text);
            if (m.Success)
            {
                string? kind = SpeciesOf(m.Groups["rest"].Value);
                if (kind is not null)
                {
                    intent = new DialogueIntent(DialogueIntentKind.AnimalOrder, 0, Pack("feed", kind));
                    return true;
                }
            }

            m = TameRu.Match(text); if (!m.Success) m = TameEn.Match(text);
            if (m.Success)
            {
                string? kind = SpeciesOf(m.Groups["rest"].Value);
                if (kind is null)
                {
                    // "tame me" and leftover pronouns are conversation, not a request to a kind.
                    if (!NotAnAnimal(m.Groups["rest"].Value)) return false;
                    refusal = NotTameableMessage;
                    return true;
                }

                // Without a count the amount is 0, which is passed on as "unspecified".
                if (!Count(m, 1, MaximumTame, out int amount))
                {
                    refusal = TameCountMessage;
                    return true;
                }

                intent = new DialogueIntent(DialogueIntentKind.AnimalOrder, amount, Pack("tame", kind));
                return true;
            }

            m = CapRu.Match(text); if (!m.Success) m = CapNounRu.Match(text); if (!m.Success) m = CapEn.Match(text);
            if (m.Success)
            {
                string? kind = SpeciesOf(m.Groups["rest"].Value);
                if (kind is not null)
                {
                    // "держи не больше 6" names no kind: whose cap it is stays the companion's to answer.
                    if (kind == "*") return false;
                    // Every cap pattern requires an amount, so Count always reads one here. "до 31
                    // кабанов" and "до 0 волков" both get CapMessage.
                    if (!Count(m, MinimumCap, MaximumCap, out int cap) || cap == 0)
                    {
                        refusal = CapMessage;
                        return true;
                    }

                    intent = new DialogueIntent(DialogueIntentKind.AnimalOrder, cap, Pack("cap", kind));
                    return true;
                }
            }

            m = ButcherRu.Match(text); if (!m.Success) m = ButcherOnMeatRu.Match(text); if (!m.Success) m = ButcherEn.Match(text);
            if (m.Success)
            {
                Group modeGroup = m.Groups["mode"];
                string mode = modeGroup.Success ? modeGroup.Value : "";
                bool surplus = mode.StartsWith("лишн", StringComparison.Ordinal) || mode == "surplus" || mode == "extra";
                bool all = mode == "всех" || mode.StartsWith("all", StringComparison.Ordinal);
                Group restGroup = m.Groups["rest"];
                // With no remainder, only a surplus mode implies every kind. "забей всех" and
                // "забей 2" name nothing and are not recognized.
                string? kind = restGroup.Success ? SpeciesOf(restGroup.Value) : (surplus ? "*" : null);
                if (kind is null) return false;
                // The count is checked before the generic-kind rule, so "забей 20 животных" gets
                // the count message, not the species one.
                if (!Count(m, 1, MaximumButcher, out int amount))
                {
                    refusal = ButcherCountMessage;
                    return true;
                }

                // "забей 2 животных" and "забей всех животных" are refused, because only surplus
                // may apply to all kinds.
                if (kind == "*" && !surplus)
                {
                    refusal = ButcherSpeciesMessage;
                    return true;
                }

                // A count together with surplus or all is refused: "забей 3 лишних" is ambiguous.
                if ((surplus || all) && m.Groups["amount"].Success)
                {
                    refusal = ButcherSpeciesMessage;
                    return true;
                }

                // Example: "забей кабана" gives butcher|Boar|n with count 0, and "slaughter the
                // surplus" gives butcher|*|surplus.
                intent = new DialogueIntent(DialogueIntentKind.AnimalOrder, amount, Pack("butcher", kind, surplus ? "surplus" : all ? "all" : "n"));
                return true;
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }

        return false;
    }

    /// <summary>"меня", "себя", "it" and their kin are conversation: they end a verb's subject without naming a kind.</summary>
    private static bool NotAnAnimal(string rest)
    {
        // An empty remainder or one of more than two words is never refused as "not an animal".
        string[] words = (rest ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is 0 or > 2) return false;
        foreach (string word in words)
            if (word == "меня" || word == "себя" || word == "me" || word == "yourself" || word == "it" || word == "его" || word == "ее" || word == "их") return false;
        return true;
    }
}

/// <summary>Russian and English texts of the husbandry parser's refusals.</summary>
public static class HusbandryParserTexts
{
    /// <summary>
    /// These texts state the limits literally (1 to 5, 1 to 10, 1 to 30). Keep them in step with
    /// the constants of the parser.
    /// </summary>
    public static readonly CoreLine NotTameable = new CoreLine(
        "core.husbandry.nottameable",
        "Этого зверя в Valheim не приручить. Приручаются кабан, волк, локс, пеплозавр, курица и лось. Ничего не принято.",
        "That animal cannot be tamed in Valheim. You can tame boars, wolves, lox, asksvin, chickens and moose. Nothing was accepted.");
    public static readonly CoreLine TameCount = new CoreLine(
        "core.husbandry.tamecount",
        "Приручаю от 1 до 5 зверей за поручение, по одному. Ничего не принято.",
        "I tame 1 to 5 animals per order, one at a time. Nothing was accepted.");
    public static readonly CoreLine ButcherCount = new CoreLine(
        "core.husbandry.butchercount",
        "Забиваю от 1 до 10 животных за поручение. Ничего не принято.",
        "I slaughter 1 to 10 animals per order. Nothing was accepted.");
    public static readonly CoreLine ButcherSpecies = new CoreLine(
        "core.husbandry.butcherspecies",
        "Скажи, кого забить: «забей кабана», «забей 2 волков» или «забей лишних». Ничего не принято.",
        "Say which animals to slaughter: \"slaughter a boar\", \"slaughter 2 wolves\" or \"slaughter the surplus\". Nothing was accepted.");
    public static readonly CoreLine Cap = new CoreLine(
        "core.husbandry.cap",
        "Предел в загоне — от 1 до 30 животных одного вида. Ничего не принято.",
        "The pen limit is 1 to 30 animals of one kind. Nothing was accepted.");
    public static readonly CoreLine[] All = CoreText.Collect(typeof(HusbandryParserTexts), Array.Empty<CoreLine[]>());
}
