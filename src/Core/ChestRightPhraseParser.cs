/*
 * Turns one line of player speech, in Russian or English, into a chest right: an action (deposit,
 * take or forbid) with a resource, or a rejection carrying a localized reply. Parse first rejects
 * empty, over-long, multi-line and question input, then Normalize lowercases the text, strips
 * punctuation and polite fillers. The result is tried against a fixed order of Russian patterns,
 * then English ones, and the first match wins. ActionOf turns a match's optional "item" group into
 * a resource through Words or EnglishWords. IsChestRefusal lets a caller tell whether a failed
 * result was still a question or partial ban aimed at a chest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Holds no mutable state; every pattern and table is built once during type initialization,
    /// and every regex shares the same timeout.
    /// </summary>
    public static class ChestRightPhraseParser
    {
        // Длина строки редактора с запасом для очевидных фраз; длиннее - отказ без выполнения.
        public const int MaximumTextCharacters = 240;

        // Часть фразы «этот сундук/ящик».
        private const string ChestPhrase =
            @"(?:(?:вот )?(?:этот|этого|этом|этому|этим|тот|того|том|тому|ближайший|ближайшего|ближайшем|ближайшему|ближайшим) )?" +
            @"(?:сундук|сундука|сундуке|сундуку|сундуком|ящик|ящика|ящике|ящику|ящиком)";

        private const string Determiner =
            @"(?:(?:вот )?(?:этот|этого|этом|этому|этим|тот|того|том|тому|ближайший|ближайшего|ближайшем|ближайшему|ближайшим) )?";

        private const string ChestNoun =
            @"(?:сундук|сундука|сундуке|сундуку|сундуком|ящик|ящика|ящике|ящику|ящиком)";

        private const string EnglishChestPhrase = @"(?:(?:this|that|the) )?(?:(?:nearest|closest|nearby) )?(?:chest|box|crate)";
        private const string EnglishItemQuantifier = @"(?:(?:all|any|some)(?: of)? )?(?:the )?";
        private const string EnglishPutVerbs = @"(?:deposit|store|put|place|stash|stow|keep)";
        private const string EnglishTakeVerbs = @"(?:take|grab|get|withdraw|pull)";

        /// <summary>
        /// These are properties, not fields, so each access asks CoreText for the current text.
        /// IsChestRefusal compares a result's message against them, which only works while CoreText
        /// returns the same text for Parse and for the later check.
        /// </summary>
        private static string EmptyMessage => CoreText.Text(ChestRightTexts.Empty);
        private static string LongMessage => CoreText.Text(ChestRightTexts.Long);
        private static string OneLineMessage => CoreText.Text(ChestRightTexts.OneLine);
        private static string QuestionMessage => CoreText.Text(ChestRightTexts.Question);
        private static string PartialMessage => CoreText.Text(ChestRightTexts.Partial);
        private static string UnknownMessage => CoreText.Text(ChestRightTexts.Unknown);

        /// <summary>
        /// Every Regex here gets this match timeout; a match that runs longer throws
        /// RegexMatchTimeoutException, which Parse does not catch.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

        // Узкий закрытый список ресурсов и его точные формы (ё приводится к е). Длинные формы идут раньше.
        private static readonly Dictionary<string, ChestRightResource> Words = new(StringComparer.Ordinal)
        {
            ["все"] = ChestRightResource.Everything,
            ["все вещи"] = ChestRightResource.Everything,
            ["всех вещей"] = ChestRightResource.Everything,
            ["всего"] = ChestRightResource.Everything,
            ["вещи"] = ChestRightResource.Everything,
            ["вещей"] = ChestRightResource.Everything,
            ["любое"] = ChestRightResource.Everything,
            ["любые"] = ChestRightResource.Everything,
            ["любой"] = ChestRightResource.Everything,
            ["любые вещи"] = ChestRightResource.Everything,
            ["всякое"] = ChestRightResource.Everything,
            ["что угодно"] = ChestRightResource.Everything,
            ["смола"] = ChestRightResource.Resin,
            ["смолы"] = ChestRightResource.Resin,
            ["смолу"] = ChestRightResource.Resin,
            ["смолой"] = ChestRightResource.Resin,
            ["смоле"] = ChestRightResource.Resin,
            ["кремень"] = ChestRightResource.Flint,
            ["кремня"] = ChestRightResource.Flint,
            ["кремню"] = ChestRightResource.Flint,
            ["кремнем"] = ChestRightResource.Flint,
            ["кремне"] = ChestRightResource.Flint,
            ["уголь"] = ChestRightResource.Coal,
            ["угля"] = ChestRightResource.Coal,
            ["углю"] = ChestRightResource.Coal,
            ["углем"] = ChestRightResource.Coal,
            ["угле"] = ChestRightResource.Coal,
            ["древесный уголь"] = ChestRightResource.Coal,
            ["древесного угля"] = ChestRightResource.Coal,
            ["древесному углю"] = ChestRightResource.Coal,
            ["древесным углем"] = ChestRightResource.Coal,
            ["древесном угле"] = ChestRightResource.Coal,
            ["мед"] = ChestRightResource.Honey,
            ["меда"] = ChestRightResource.Honey,
            ["меду"] = ChestRightResource.Honey,
            ["медом"] = ChestRightResource.Honey,
            ["меде"] = ChestRightResource.Honey,
            ["живица"] = ChestRightResource.Sap,
            ["живицы"] = ChestRightResource.Sap,
            ["живицу"] = ChestRightResource.Sap,
            ["живицей"] = ChestRightResource.Sap,
            ["живице"] = ChestRightResource.Sap,
            ["сок"] = ChestRightResource.Sap,
            ["сока"] = ChestRightResource.Sap,
            ["соку"] = ChestRightResource.Sap,
            ["соком"] = ChestRightResource.Sap,
            ["соке"] = ChestRightResource.Sap,
            ["перья"] = ChestRightResource.Feathers,
            ["перьев"] = ChestRightResource.Feathers,
            ["перьям"] = ChestRightResource.Feathers,
            ["перьями"] = ChestRightResource.Feathers,
            ["перьях"] = ChestRightResource.Feathers,
            ["перо"] = ChestRightResource.Feathers,
            ["пера"] = ChestRightResource.Feathers,
            ["перу"] = ChestRightResource.Feathers,
            ["пером"] = ChestRightResource.Feathers,
            ["пере"] = ChestRightResource.Feathers,
            ["яйцо"] = ChestRightResource.Eggs,
            ["яйца"] = ChestRightResource.Eggs,
            ["яйцу"] = ChestRightResource.Eggs,
            ["яйцом"] = ChestRightResource.Eggs,
            ["яйце"] = ChestRightResource.Eggs,
            ["яиц"] = ChestRightResource.Eggs,
            ["яйцам"] = ChestRightResource.Eggs,
            ["яйцами"] = ChestRightResource.Eggs,
            ["яйцах"] = ChestRightResource.Eggs,
            ["слиток"] = ChestRightResource.MetalBars,
            ["слитка"] = ChestRightResource.MetalBars,
            ["слитку"] = ChestRightResource.MetalBars,
            ["слитком"] = ChestRightResource.MetalBars,
            ["слитке"] = ChestRightResource.MetalBars,
            ["слитки"] = ChestRightResource.MetalBars,
            ["слитков"] = ChestRightResource.MetalBars,
            ["слиткам"] = ChestRightResource.MetalBars,
            ["слитками"] = ChestRightResource.MetalBars,
            ["слитках"] = ChestRightResource.MetalBars,
            ["корм"] = ChestRightResource.AnimalFeed,
            ["корма"] = ChestRightResource.AnimalFeed,
            ["корму"] = ChestRightResource.AnimalFeed,
            ["кормом"] = ChestRightResource.AnimalFeed,
            ["корме"] = ChestRightResource.AnimalFeed,
            ["корм для животных"] = ChestRightResource.AnimalFeed,
            ["корма для животных"] = ChestRightResource.AnimalFeed,
            ["корму для животных"] = ChestRightResource.AnimalFeed,
            ["кормом для животных"] = ChestRightResource.AnimalFeed,
            ["дерево"] = ChestRightResource.Wood,
            ["дерева"] = ChestRightResource.Wood,
            ["дереву"] = ChestRightResource.Wood,
            ["деревом"] = ChestRightResource.Wood,
            ["древесина"] = ChestRightResource.Wood,
            ["древесины"] = ChestRightResource.Wood,
            ["древесину"] = ChestRightResource.Wood,
            ["древесиной"] = ChestRightResource.Wood,
            ["дрова"] = ChestRightResource.Wood,
            ["дров"] = ChestRightResource.Wood,
            ["дровами"] = ChestRightResource.Wood,
            ["камень"] = ChestRightResource.Stone,
            ["камня"] = ChestRightResource.Stone,
            ["камню"] = ChestRightResource.Stone,
            ["камнем"] = ChestRightResource.Stone,
            ["камне"] = ChestRightResource.Stone,
            ["камни"] = ChestRightResource.Stone,
            ["камней"] = ChestRightResource.Stone,
            ["руда"] = ChestRightResource.Ore,
            ["руды"] = ChestRightResource.Ore,
            ["руду"] = ChestRightResource.Ore,
            ["рудой"] = ChestRightResource.Ore,
            ["руде"] = ChestRightResource.Ore,
            ["медь"] = ChestRightResource.Copper,
            ["меди"] = ChestRightResource.Copper,
            ["медью"] = ChestRightResource.Copper,
            ["медная руда"] = ChestRightResource.Copper,
            ["медной руды"] = ChestRightResource.Copper,
            ["медную руду"] = ChestRightResource.Copper,
            ["медной руде"] = ChestRightResource.Copper,
            ["железо"] = ChestRightResource.Iron,
            ["железа"] = ChestRightResource.Iron,
            ["железу"] = ChestRightResource.Iron,
            ["железом"] = ChestRightResource.Iron,
            ["железе"] = ChestRightResource.Iron,
            ["железный лом"] = ChestRightResource.Iron,
            ["железного лома"] = ChestRightResource.Iron,
            ["лом"] = ChestRightResource.Iron,
            ["лома"] = ChestRightResource.Iron,
            ["ломом"] = ChestRightResource.Iron,
            ["железная руда"] = ChestRightResource.Iron,
            ["железной руды"] = ChestRightResource.Iron,
            ["железную руду"] = ChestRightResource.Iron,
            ["железной руде"] = ChestRightResource.Iron,
        };

        /// <summary>
        /// Static initializers run in textual order, so this must stay below Words and above the
        /// regexes that embed it. Keys are sorted longest first, so the alternation tries "все
        /// вещи" (8 chars) before "все" (3). The captured item is then a whole key. Regex.Escape
        /// keeps every key literal.
        /// </summary>
        private static readonly string ItemAlternatives = string.Join("|",
            Words.Keys.OrderByDescending(word => word.Length).Select(Regex.Escape));

        /// <summary>
        /// The patterns below use single literal spaces, so any run of whitespace has to become one
        /// space before matching.
        /// </summary>
        private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Needs a trailing space, so a filler word is removed only when more text follows; a lone
        /// "пожалуйста" is left as it is.
        /// </summary>
        private static readonly Regex PoliteHead = new(
            @"\A(?:пожалуйста|плиз|плз|эй|слушай|ну|давай) ", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Mirror of PoliteHead for the end of the phrase; the leading space means a bare filler
        /// word is never removed.
        /// </summary>
        private static readonly Regex PoliteTail = new(
            @" (?:пожалуйста|плиз|плз)\z", RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Whole-string match of a put verb or a permission plus infinitive, an optional item, "в"
        /// and a chest phrase. For example, "клади дерево в этот сундук" captures "дерево", which
        /// maps to Wood; with no item the right covers Any.
        /// </summary>
        private static readonly Regex DepositRu = new(
            @"\A(?:складывай|клади|положи|храни|(?:можешь|разрешаю) (?:складывать|сложить|класть|положить|хранить))(?: (?<item>" + ItemAlternatives + @"))? в " + ChestPhrase + @"\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Unlike DepositRu, the verb "сложи" needs an item, so "сложи в сундук" alone does not
        /// match here.
        /// </summary>
        private static readonly Regex PutItemRu = new(
            @"\Aсложи (?<item>" + ItemAlternatives + @") в " + ChestPhrase + @"\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Same shape as DepositRu, but with take verbs and "из", so "бери уголь из этого ящика"
        /// gives Take with Coal.
        /// </summary>
        private static readonly Regex TakeRu = new(
            @"\A(?:бери|(?:можешь|разрешаю) (?:брать|взять))(?: (?<item>" + ItemAlternatives + @"))? из " + ChestPhrase + @"\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Has no item group, so every match becomes a Forbid on the whole chest with
        /// ChestRightResource.Any.
        /// </summary>
        private static readonly Regex ForbidRu = new(
            @"\A(?:больше )?не (?:трогай|используй) " + ChestPhrase + @"\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// The chest phrase comes first, then "для" and an item. "этот сундук для руды" gives Ore,
        /// and Parse records it as a Deposit right.
        /// </summary>
        private static readonly Regex ForRu = new(
            @"\A" + ChestPhrase + @" для (?<item>" + ItemAlternatives + @")\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Only a prefix is checked: a negated or "stop" form of a put or take verb. The lookahead
        /// makes the verb end at a space or the end of the text. Parse adds a separate chest-noun
        /// check before it answers with the partial-ban refusal.
        /// </summary>
        private static readonly Regex PartialRu = new(
            @"\A(?:(?:больше )?не (?:клади|складывай|сложи|положи|храни|бери|возьми|брать|взять|класть|складывать|сложить|положить|хранить)|перестань (?:складывать|сложить|класть|положить|хранить|брать|взять))(?=\s|\z)",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Permission openers that may come before a verb, such as "feel free to" or "you're
        /// allowed to". Both "you're" and "youre" are listed because Normalize keeps apostrophes.
        /// </summary>
        private const string EnglishPermission =
            @"(?:you (?:may|can)|i (?:allow|permit) you to|you(?:'re|re| are) (?:allowed|free|permitted) to|feel free to|go ahead and)";
        /// <summary>
        /// All keys are lowercase and use a plain apostrophe-free form, because Normalize
        /// lowercases the input before lookup. Singular and plural forms map to the same resource.
        /// </summary>
        private static readonly Dictionary<string, ChestRightResource> EnglishWords = new(StringComparer.Ordinal)
        {
            ["everything"] = ChestRightResource.Everything, ["all"] = ChestRightResource.Everything,
            ["things"] = ChestRightResource.Everything, ["items"] = ChestRightResource.Everything,
            ["stuff"] = ChestRightResource.Everything, ["anything"] = ChestRightResource.Everything,
            ["whatever"] = ChestRightResource.Everything, ["resin"] = ChestRightResource.Resin,
            ["flint"] = ChestRightResource.Flint, ["coal"] = ChestRightResource.Coal,
            ["charcoal"] = ChestRightResource.Coal, ["honey"] = ChestRightResource.Honey,
            ["sap"] = ChestRightResource.Sap, ["feather"] = ChestRightResource.Feathers,
            ["feathers"] = ChestRightResource.Feathers, ["egg"] = ChestRightResource.Eggs,
            ["eggs"] = ChestRightResource.Eggs, ["chicken egg"] = ChestRightResource.Eggs,
            ["chicken eggs"] = ChestRightResource.Eggs, ["bar"] = ChestRightResource.MetalBars,
            ["bars"] = ChestRightResource.MetalBars, ["ingot"] = ChestRightResource.MetalBars,
            ["ingots"] = ChestRightResource.MetalBars, ["metal bars"] = ChestRightResource.MetalBars,
            ["feed"] = ChestRightResource.AnimalFeed,
            ["animal feed"] = ChestRightResource.AnimalFeed, ["fodder"] = ChestRightResource.AnimalFeed,
            ["wood"] = ChestRightResource.Wood, ["firewood"] = ChestRightResource.Wood,
            ["log"] = ChestRightResource.Wood, ["logs"] = ChestRightResource.Wood,
            ["lumber"] = ChestRightResource.Wood, ["timber"] = ChestRightResource.Wood,
            ["stone"] = ChestRightResource.Stone, ["stones"] = ChestRightResource.Stone,
            ["rock"] = ChestRightResource.Stone, ["rocks"] = ChestRightResource.Stone,
            ["ore"] = ChestRightResource.Ore, ["ores"] = ChestRightResource.Ore,
            ["copper"] = ChestRightResource.Copper, ["copper ore"] = ChestRightResource.Copper,
            ["iron"] = ChestRightResource.Iron, ["iron ore"] = ChestRightResource.Iron,
            ["iron scrap"] = ChestRightResource.Iron, ["scrap iron"] = ChestRightResource.Iron,
            ["scrap"] = ChestRightResource.Iron,
        };
        /// <summary>
        /// Built longest first for the same reason as ItemAlternatives, so "iron ore" is tried
        /// before "iron" and "ore".
        /// </summary>
        private static readonly string EnglishItemAlternatives = string.Join("|",
            EnglishWords.Keys.OrderByDescending(word => word.Length).Select(Regex.Escape));
        /// <summary>
        /// The quantifier and "the" sit outside the item group, so "all of the wood" captures only
        /// "wood". For " all in the chest", the quantifier first takes "all ", finds no key in
        /// "in", and backtracks. The item group then captures "all", which maps to Everything.
        /// </summary>
        private static readonly string EnglishOptionalItem = @"(?: (?:(?:all|any|some)(?: of)? )?(?:the )?(?<item>" + EnglishItemAlternatives + @"))?";
        /// <summary>
        /// English filler words at the start, including "from now on" and "always", which carry no
        /// meaning for a standing right.
        /// </summary>
        private static readonly Regex EnglishPoliteHead = new(
            @"\A(?:please|pls|plz|hey|listen|ok|okay|alright|well|now|so|from now on|always) ",
            RegexOptions.CultureInvariant, Limit);
        private static readonly Regex EnglishPoliteTail = new(
            @" (?:please|pls|plz|thanks|thank you|from now on|always)\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Example: "put the wood into this chest" matches the verb "put", then " the wood" with
        /// item "wood", then " into ", "this " and "chest", giving Deposit with Wood.
        /// </summary>
        private static readonly Regex DepositEn = new(
            @"\A(?:(?:deposit|store|put|place|stash|stow|keep)|" + EnglishPermission + @" (?:deposit|store|put|place|stash|stow|keep))" + EnglishOptionalItem + @" (?:in|into|inside) (?:(?:this|that|the) )?(?:(?:nearest|closest|nearby) )?(?:chest|box|crate)\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Catches "stash the ore here" or "store right here" with no chest noun. Its verb set is
        /// narrower than DepositEn's and leaves out put, place and keep.
        /// </summary>
        private static readonly Regex DepositHereEn = new(
            @"\A(?:(?:deposit|store|stash|stow)|" + EnglishPermission + @" (?:deposit|store|stash|stow))" + EnglishOptionalItem + @" (?:in |right )?here\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Bare verbs are limited to take and withdraw; grab, get and pull match only after a
        /// permission phrase, so "get wood from the chest" falls through.
        /// </summary>
        private static readonly Regex TakeEn = new(
            @"\A(?:take|withdraw|" + EnglishPermission + @" (?:take|grab|get|withdraw|pull))" + EnglishOptionalItem + @" (?:from|out of) (?:(?:this|that|the) )?(?:(?:nearest|closest|nearby) )?(?:chest|box|crate)\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Accepts two shapes: a negated or "stop" use/touch phrase with an optional "anymore"
        /// tail, or "leave … chest alone".
        /// </summary>
        private static readonly Regex ForbidEn = new(
            @"\A(?:(?:(?:do not|don't|dont|never) (?:touch|use)|stop (?:touching|using)) (?:(?:this|that|the) )?(?:(?:nearest|closest|nearby) )?(?:chest|box|crate)(?: anymore| any more| any longer)?|leave (?:(?:this|that|the) )?(?:(?:nearest|closest|nearby) )?(?:chest|box|crate) alone)\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// "this chest is for iron ore" captures "iron ore", which maps to Iron. "the box's for
        /// stuff" also matches through the "'s" option.
        /// </summary>
        private static readonly Regex ForEn = new(
            @"\A(?:(?:this|that|the) )?(?:(?:nearest|closest|nearby) )?(?:chest|box|crate)(?: is|'s)? for (?:(?:all|any)(?: of)? )?(?:the )?(?<item>" + EnglishItemAlternatives + @")\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// English counterpart of PartialRu: a prefix of a negated or "stop" put or take verb that
        /// must end at a space or the end of the text.
        /// </summary>
        private static readonly Regex PartialEn = new(
            @"\A(?:(?:do not|don't|dont|never|you (?:may not|can't|cant|cannot|can not|must not|mustn't|should not|shouldn't)) (?:put|store|deposit|stash|stow|keep|place|take|withdraw|grab|get|pull)|stop (?:putting|storing|depositing|stashing|stowing|keeping|placing|taking|withdrawing|grabbing|getting|pulling))(?=\s|\z)",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Matches chest, box or crate and their plurals as whole space-separated words, so "boxes"
        /// counts but "toolbox" does not.
        /// </summary>
        private static readonly Regex EnglishChestWord = new(
            @"(?:\A|\s)(?:chests?|box(?:es)?|crates?)(?=\s|\z)", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Unanchored and case-insensitive, because IsChestRefusal runs it on raw input: a put or
        /// take verb, then later a preposition and a chest noun. "can you put wood in this chest?"
        /// matches.
        /// </summary>
        private static readonly Regex EnglishChestRightSentence = new(
            @"\b(?:take|taking|withdraw|withdrawing|put|putting|store|storing|deposit|depositing|stash|stashing|stow|stowing|keep|keeping)\b.*\b(?:in|into|inside|from|out of)\b (?:(?:this|that|the|nearest|closest|nearby) )*(?:chests?|box(?:es)?|crates?)\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, Limit);

        /// <summary>
        /// Returns true only for a failed result whose message equals the current Question or
        /// Partial text. The raw input must also contain "сундук" (any case, so "сундука" counts)
        /// or match EnglishChestRightSentence. Example: "can you put wood in this chest?" is
        /// refused as a question and its English sentence matches, so the result is true; "is it
        /// raining?" gives false.
        /// </summary>
        public static bool IsChestRefusal(ChestRightResult result, string input)
        {
            if (result.Success || input is null) return false;
            bool chest = input.IndexOf(@"сундук", StringComparison.OrdinalIgnoreCase) >= 0 ||
                EnglishChestRightSentence.IsMatch(input);
            return chest && (string.Equals(result.Message, QuestionMessage, StringComparison.Ordinal) ||
                string.Equals(result.Message, PartialMessage, StringComparison.Ordinal));
        }

        /// <summary>
        /// Cheap checks run on the raw input before any regex work. Russian patterns are then tried
        /// before English ones, and the first success decides the result.
        /// </summary>
        public static ChestRightResult Parse(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return ChestRightResult.Rejected(EmptyMessage);
            // Counts UTF-16 chars of the raw input, before fillers and punctuation are stripped.
            if (input.Length > MaximumTextCharacters) return ChestRightResult.Rejected(LongMessage);
            foreach (var character in input)
            {
                // Covers newline and tab as well, so a tab-separated phrase is refused here even
                // though Normalize would have collapsed it.
                if (char.IsControl(character)) return ChestRightResult.Rejected(OneLineMessage);
            }
            // Любой ASCII- или полноширинный вопросительный знак - именно вопрос, даже без слова фразы.
            if (input.IndexOf('?') >= 0 || input.IndexOf('？') >= 0) return ChestRightResult.Rejected(QuestionMessage);

            var text = Normalize(input);
            // Input made only of stripped punctuation, such as "!!!", becomes empty here and gets
            // the generic unknown reply.
            if (text.Length == 0) return ChestRightResult.Rejected(UnknownMessage);

            // Russian put forms are tried before take, so each phrase is decided by the first
            // pattern whose whole-string shape fits.
            var match = DepositRu.Match(text);
            if (match.Success) return ActionOf(ChestRightAction.Deposit, match);
            match = PutItemRu.Match(text);
            if (match.Success) return ActionOf(ChestRightAction.Deposit, match);
            match = TakeRu.Match(text);
            if (match.Success) return ActionOf(ChestRightAction.Take, match);
            // Запрет - полное исключение; изменение на запись/вдвоём остаётся части «Правила».
            if (ForbidRu.IsMatch(text)) return ChestRightResult.Accepted(ChestRightAction.Forbid, ChestRightResource.Any);
            match = ForRu.Match(text);
            if (match.Success) return ActionOf(ChestRightAction.Deposit, match);

            // A negated Russian verb counts as a partial ban only when the normalized text also
            // contains "сундук" or "ящик". "не клади дерево в этот сундук" gets the Partial reply;
            // without a chest noun it falls through to the English patterns and finally Unknown.
            if (PartialRu.IsMatch(text) && (text.IndexOf(@"сундук", StringComparison.Ordinal) >= 0 ||
                text.IndexOf(@"ящик", StringComparison.Ordinal) >= 0)) return ChestRightResult.Rejected(PartialMessage);

            match = DepositEn.Match(text);
            // DepositHereEn is only a fallback for phrases without a chest noun, and both lead to
            // the same Deposit result.
            if (!match.Success) match = DepositHereEn.Match(text);
            if (match.Success) return ActionOf(ChestRightAction.Deposit, match, EnglishWords);
            match = TakeEn.Match(text);
            if (match.Success) return ActionOf(ChestRightAction.Take, match, EnglishWords);
            if (ForbidEn.IsMatch(text)) return ChestRightResult.Accepted(ChestRightAction.Forbid, ChestRightResource.Any);
            match = ForEn.Match(text);
            if (match.Success) return ActionOf(ChestRightAction.Deposit, match, EnglishWords);
            // As in the Russian branch, a negated English verb becomes a Partial refusal only when
            // a chest word is present as well.
            if (PartialEn.IsMatch(text) && EnglishChestWord.IsMatch(text))
            {
                return ChestRightResult.Rejected(PartialMessage);
            }

            // Anything no pattern accepted, including Russian phrases with a filler word left
            // over, ends here.
            return ChestRightResult.Rejected(UnknownMessage);
        }

        /// <summary>
        /// Russian patterns capture keys from Words, so this overload selects that table.
        /// </summary>
        private static ChestRightResult ActionOf(ChestRightAction action, Match match)
        {
            return ActionOf(action, match, Words);
        }

        /// <summary>
        /// If the pattern matched without an "item" group, the phrase named no resource and the
        /// right covers Any. A captured value is looked up exactly (ordinal) in the given table,
        /// and one missing from it gives the Unknown rejection rather than a guess.
        /// </summary>
        private static ChestRightResult ActionOf(
            ChestRightAction action,
            Match match,
            Dictionary<string, ChestRightResource> words)
        {
            var group = match.Groups["item"];
            if (!group.Success) return ChestRightResult.Accepted(action, ChestRightResource.Any);
            return words.TryGetValue(group.Value, out var resource)
                ? ChestRightResult.Accepted(action, resource)
                : ChestRightResult.Rejected(UnknownMessage);
        }

        /// <summary>
        /// Produces the lowercase, single-spaced, punctuation-free form the anchored patterns
        /// expect. Quote marks and «», commas, periods and "!" become spaces; "?" never reaches
        /// here because Parse rejects it first.
        /// </summary>
        private static string Normalize(string input)
        {
            // Replacing ё with е lets Words list only е spellings, and turning curly apostrophes
            // into ' lets "don’t" match "don't".
            var text = input.ToLowerInvariant()
                .Replace('ё', 'е')
                .Replace('’', '\'')
                .Replace('‘', '\'');
            // Кавычки и пунктуация.
            text = text.Replace('«', ' ').Replace('»', ' ').Replace('"', ' ')
                .Replace(',', ' ').Replace('.', ' ').Replace('!', ' ');
            // Punctuation turned into spaces can leave doubled or edge spaces, which this
            // collapses and trims.
            text = Spaces.Replace(text, " ").Trim();
            // At most three filler words are removed. Each pass strips one, trying Russian head,
            // Russian tail, English head, then English tail, and stops early when none fits.
            // "пожалуйста ну клади смолу в сундук" loses "пожалуйста " and then "ну ", leaving
            // "клади смолу в сундук".
            for (var i = 0; i < 3; i++)
            {
                var head = PoliteHead.Match(text);
                if (head.Success) text = text.Substring(head.Length);
                else
                {
                    var tail = PoliteTail.Match(text);
                    if (tail.Success) text = text.Substring(0, tail.Index);
                    else
                    {
                        var englishHead = EnglishPoliteHead.Match(text);
                        if (englishHead.Success) text = text.Substring(englishHead.Length);
                        else
                        {
                            var englishTail = EnglishPoliteTail.Match(text);
                            if (!englishTail.Success) break;
                            text = text.Substring(0, englishTail.Index);
                        }
                    }
                }
            }
            return text.Trim();
        }
    }
}
