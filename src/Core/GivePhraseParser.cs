/*
 * Turns a normalized chat line in Russian or English into an item-handover intent, or into a
 * refusal. TryParse strips quotes and sentence marks and splits the line into words. English
 * phrases, found by EnglishVerbAt, go to TryParseEnglish; every other phrase must begin with a
 * Russian giving or taking verb. Both paths walk the words once, collecting a number, "all",
 * possessive and pointing flags and up to four item words, then apply a fixed order of refusals
 * and finally the KnownItemPhrase lookup. A success packs direction, mode and item words into one
 * "direction|mode|phrase" string, which TryUnpack later checks and splits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Item handovers ("дай мне топор", "give me wood", "take my ore") read
    /// from what the player asked rather than from a menu or a command.
    /// 
    /// DIRECTIONAL: a giving verb moves items to the player, a taking verb
    /// moves them to the companion.
    /// 
    /// SAFE BY DEFAULT. A phrase either parses into one unambiguous intent or it
    /// is REJECTED:
    /// - Phrases that name no item, broad words ("вещи", "stuff"), vague
    ///   quantities ("few", "bunch") and fractions are refused.
    /// - A number or "all", never both; numbers are whole units of 1..9999.
    /// - Compounds with another order, prepositions and pronouns are refused
    ///   rather than half-executed.
    /// - Item words are checked against the inventory (KnownItemPhrase).
    /// </summary>
    public static class GivePhraseParser
    {
        /// <summary>Items go to the player (RU дай/отдай, EN give/hand).</summary>
        public const string ToPlayer = "give";
        /// <summary>Items go to the companion (RU возьми, EN take/accept).</summary>
        public const string ToCompanion = "take";

        /// <summary>Quantity is a number the player dictated.</summary>
        public const string ModeCount = "n";
        /// <summary>Quantity is everything of that item.</summary>
        public const string ModeAll = "all";
        /// <summary>No quantity named.</summary>
        public const string ModeDefault = "one";

        /// <summary>The largest whole amount accepted.</summary>
        public const int MaximumAmount = 9999;
        /// <summary>The longest phrase accepted after cleaning.</summary>
        public const int MaximumTextCharacters = 80;
        /// <summary>The most words an item name may have.</summary>
        public const int MaximumItemWords = 4;
        /// <summary>The longest single item word accepted.</summary>
        public const int MaximumWordCharacters = 24;
        /// <summary>
        /// Asks the inventory whether a phrase names an item. When unset,
        /// every phrase passes.
        /// </summary>
        public static Func<string, bool> KnownItemPhrase;

        /// <summary>The wire format of one handover: direction, mode and phrase.</summary>
        public static string Pack(string direction, string mode, string phrase)
        {
            // Pack does no checking of its own. The parsers only pass item words that IsWord
            // accepted, joined by spaces, so a packed phrase never holds a '|' and splits back
            // into exactly three fields.
            return direction + "|" + mode + "|" + phrase;
        }

        /// <summary>
        /// Reverses Pack and checks every field against the constants above. The outs are set to
        /// empty first, so a false return never leaves partial values. Example: "give|n|камня"
        /// yields give, n and камня, while "give|few|wood" fails on the mode.
        /// </summary>
        public static bool TryUnpack(string resource, out string direction, out string mode, out string phrase)
        {
            direction = mode = phrase = "";
            if (string.IsNullOrEmpty(resource)) return false;
            // The limit of 3 puts everything after the second '|' into the phrase, so a phrase
            // holding a '|' still gives three parts and is then judged only by its length.
            string[] bits = resource.Split(new char[] { '|' }, 3);
            if (bits.Length != 3) return false;
            if (bits[0] != ToPlayer && bits[0] != ToCompanion) return false;
            if (bits[1] != ModeCount && bits[1] != ModeAll && bits[1] != ModeDefault) return false;
            // Item words are a subset of the cleaned phrase joined by single spaces, so anything
            // the parser packs is at most 80 characters and never empty, and it passes this test.
            if (bits[2].Length == 0 || bits[2].Length > MaximumTextCharacters) return false;
            direction = bits[0];
            mode = bits[1];
            phrase = bits[2];
            return true;
        }

        /// <summary>
        /// Returns false when the phrase is not read as an item handover at all. Returns true with
        /// either a parsed ItemHandover intent or a rejection carrying a line that tells the player
        /// nothing was handed over.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = new DialogueParseResult();
            // The raw limit of 160 is checked before cleaning. The tighter 80-character limit
            // applies afterwards, because removing quotes and marks shortens the text.
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 160) return false;

            // Quotes and sentence marks carry no meaning here; words are untouched.
            string cleaned = normalized.Replace("«", "").Replace("»", "").Replace("\"", "")
                .Replace("“", "").Replace("”", "").Replace("!", "").Replace("?", "");
            // Soften splits words glued by dots or commas, so "камень,дерево" becomes two words,
            // while "1.5" stays whole for the fraction test.
            string phrase = Soften(cleaned).Trim();
            if (phrase.Length == 0 || phrase.Length > MaximumTextCharacters) return false;
            // Removing empty entries absorbs the double spaces left where Soften turned marks into
            // blanks.
            string[] words = phrase.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Eleven words is the ceiling for both languages; the Russian path narrows it to nine
            // below.
            if (words.Length == 0 || words.Length > 11) return false;

            bool here;
            // English is tried first. When an English giving or taking verb is found, the phrase
            // never reaches the Russian lists, and here records whether a lead "here" stood before
            // the verb.
            int verb = EnglishVerbAt(words, out here);
            if (verb >= 0) return TryParseEnglish(words, verb, here, out result);

            // A Russian order is at most nine words.
            if (words.Length > 9) return false;
            // A "-ка" glued to the verb is cut off, so "дай-ка" is read as "дай". A detached "ка"
            // or "-ка" is dropped later as a filler.
            string leading = words[0].EndsWith("-ка", StringComparison.Ordinal)
                ? words[0].Substring(0, words[0].Length - 3) : words[0];
            string verbDirection;
            if (GiveVerbs.Contains(leading)) verbDirection = ToPlayer;
            else if (TakeVerbs.Contains(leading)) verbDirection = ToCompanion;
            else return false;
            // asGift picks the giving or taking wording of refusals and, when false, enables the
            // bare restock-word rule below.
            bool asGift = verbDirection == ToPlayer;

            // item gathers up to MaximumItemWords name words. number and explicitNumber hold a
            // digit or spelled count. all, possessiveSeen and fractionSeen are one-shot flags
            // whose repeats refuse the phrase.
            List<string> item = new List<string>();
            int number = 0;
            bool explicitNumber = false;
            bool spelled = false;
            bool all = false;
            bool possessiveSeen = false;
            bool fractionSeen = false;

            // Word 0 is the verb, so the scan starts at 1. Each branch records a flag, adds an
            // item word or returns false, and quantity words are only accepted before the first
            // item word.
            for (int i = 1; i < words.Length; i++)
            {
                string token = words[i];
                // Fillers are tested before everything else, so "мне" or "пожалуйста" may stand
                // anywhere, even between item words.
                if (Fillers.Contains(token)) continue;
                // One such word anywhere refuses the whole phrase, so "дай мне камень из сундука"
                // or "дай камень и дерево" are never half-executed.
                if (Prepositions.Contains(token) || Pronouns.Contains(token) ||
                    Compound.Contains(token) || OwnershipWords.Contains(token))
                    return false;

                // Chests, storage and maps belong to other orders. Stems, because
                // the words differ by case and number ("сундуке", "chests").
                foreach (string stem in OtherOrderStems)
                    if (token.StartsWith(stem, StringComparison.Ordinal)) return false;

                // IsDecimal comes before IsDigits so that "1.5" gets the fraction line later
                // instead of failing the word test. A fraction after a number, or a second
                // fraction, refuses outright.
                if (IsDecimal(token))
                {
                    if (explicitNumber || fractionSeen) return false;
                    fractionSeen = true;
                }
                else if (IsDigits(token))
                {
                    if (explicitNumber || fractionSeen) return false;
                    // A token longer than five digits is refused without parsing, and zero or
                    // values above MaximumAmount get the same line. Example: "0" and "10000" are
                    // refused, while "9999" passes.
                    if (token.Length > 5 || !int.TryParse(token, NumberStyles.None,
                        CultureInfo.InvariantCulture, out number) || number < 1 || number > MaximumAmount)
                    {
                        // A bad amount is a rejection, not a non-match: true is returned at once,
                        // even before any item word has been read.
                        result = DialogueParseResult.Rejected(CoreText.Format(GiveTexts.AmountRange, MaximumAmount));
                        return true;
                    }
                    explicitNumber = true;
                }
                else if (item.Count == 0 && NumberWords.TryGetValue(token, out int spelledNumber))
                {
                    // Mixing a spelled number with a digit refuses the phrase in either order; the
                    // digit branch above catches the reverse case.
                    if (explicitNumber) return false;
                    number = spelledNumber;
                    explicitNumber = true;
                    // spelled marks a word number, so that with no item a phrase such as "дай два"
                    // is not read as a handover at all, rather than being asked what to give.
                    spelled = true;
                }
                else if (item.Count == 0 && explicitNumber && CountSuffix.Contains(token))
                {
                    // "10 шт камня": the number is complete without it. A suffix
                    // before the number, after the item, or repeated, falls
                    // through to the item test, which rejects it.
                }
                else if (item.Count == 0 && AllWords.Contains(token))
                {
                    // A second all-word refuses the phrase. An all-word after the first item word
                    // is not taken as "all" and goes on to the item test.
                    if (all) return false;
                    all = true;
                }
                else if (item.Count == 0 && PossessiveWords.Contains(token))
                {
                    // The possessive flag feeds only the taking rule below: "возьми мой топор" is
                    // a handover, while a bare "возьми топор" is not.
                    if (possessiveSeen) return false;
                    possessiveSeen = true;
                }
                else if (item.Count == 0 && Demonstratives.Contains(token))
                {
                    // A demonstrative before the item only points at it and is
                    // left out of the item name.
                }
                else if (IsWord(token) && item.Count < MaximumItemWords)
                    item.Add(token);
                else
                    return false;
            }
            // Only the collected item words form the packed phrase; fillers, numbers, suffixes,
            // possessives and demonstratives are dropped. Example: "дай мне эти 10 шт камня" packs
            // just "камня".
            string phrasePart = string.Join(" ", item);

            // With no item word, the outcome depends on the quantity given. A spelled number alone
            // is a non-match, and "all" or a fraction gets its own hint. A bare digit asks what to
            // hand over, and nothing at all is a non-match.
            if (item.Count == 0)
            {
                if (spelled && !all) return false;
                // Example: "отдай всё" gets the broad hint, and "дай 1.5" gets the fraction hint.
                if (all)
                {
                    result = DialogueParseResult.Rejected(BroadHint(asGift));
                    return true;
                }
                if (fractionSeen)
                {
                    result = DialogueParseResult.Rejected(FractionHint);
                    return true;
                }
                // A phrase with no quantity, such as "дай пожалуйста", is not a handover. "дай 10"
                // is one, and the reply asks which item.
                if (!explicitNumber) return false;
                result = DialogueParseResult.Rejected(CoreText.Text(asGift ? GiveTexts.WhatGive : GiveTexts.WhatTake));
                return true;
            }
            // A single NotItems word, as in "дай знать", is a non-match. LooksLikeItem later
            // repeats this test for every word of longer names.
            if (item.Count == 1 && NotItems.Contains(item[0])) return false;
            // One broad word anywhere in the name refuses the phrase with a hint. Example: "дай
            // мне все вещи" sets all, then hits "вещи" and gets the broad line.
            foreach (string word in item)
                if (Broad.Contains(word))
                {
                    result = DialogueParseResult.Rejected(BroadHint(asGift));
                    return true;
                }
            // "припасы" is never an item handover.
            if (item[0].StartsWith("припас", StringComparison.Ordinal)) return false;
            // In the taking direction a bare restock word, with no possessive,
            // "all" or number attached, is not an item handover.
            if (!asGift && !possessiveSeen && !all && !explicitNumber && item.Count == 1
                && RestockWords.Contains(item[0])) return false;

            // This conflict is reported only after the name passed the not-item and broad tests,
            // so "дай все 5 вещей" gets the broad line first.
            if (all && explicitNumber)
            {
                result = DialogueParseResult.Rejected(CoreText.Text(GiveTexts.NumberOrAll));
                return true;
            }
            // LooksLikeItem is the last gate before success. A fraction is reported only for a
            // phrase that passed it, so a fraction beside a word the lookup refuses stays a
            // non-match.
            if (!LooksLikeItem(phrasePart, item)) return false;
            if (fractionSeen)
            {
                result = DialogueParseResult.Rejected(FractionHint);
                return true;
            }

            // Example: "дай мне 10 шт камня" packs "give|n|камня" with amount 10. "отдай всё
            // дерево" packs "give|all|дерево" with 0, and "дай топор" packs "give|one|топор" with
            // 0.
            string mode = explicitNumber ? ModeCount : all ? ModeAll : ModeDefault;
            result = DialogueParseResult.Parsed(new DialogueIntent(
                DialogueIntentKind.ItemHandover, explicitNumber ? number : 0,
                Pack(verbDirection, mode, phrasePart)));
            return true;
        }

        // --- English -------------------------------------------------------
        // The same two directions and the same refusals, fitted to English.

        /// <summary>Finds the English verb, after an optional "can/could/would/will
        /// you" and up to two lead words; -1 when the phrase is not English.</summary>
        static int EnglishVerbAt(string[] tokens, out bool here)
        {
            // here is reset before scanning and again on failure, so it is true only when a lead
            // "here" came before a verb that was found.
            here = false;
            int at = 0;
            // The opener needs at least one more word after it, and only "you" is accepted as its
            // second word. Example: "can you give me wood" finds the verb at index 2.
            if (tokens.Length > 2 &&
                (tokens[0] == "can" || tokens[0] == "could" || tokens[0] == "would" || tokens[0] == "will") &&
                tokens[1] == "you")
                at = 2;
            // At most two lead words are skipped. With "hey ok now give", the scan stops at "now",
            // finds no verb and returns -1, and the phrase goes on to the Russian path.
            for (int leads = 0; leads < 2 && at < tokens.Length && EnLead.Contains(tokens[at]); at++, leads++)
                if (tokens[at] == "here") here = true;
            // The verb must follow the opener and lead words directly. Anything else in that
            // place, such as "please", gives -1.
            if (at < tokens.Length && (EnGiveVerbs.Contains(tokens[at]) || EnTakeVerbs.Contains(tokens[at])))
                return at;
            here = false;
            return -1;
        }

        /// <summary>Giving verbs: items go to the player.</summary>
        static readonly HashSet<string> EnGiveVerbs = new HashSet<string>(StringComparer.Ordinal)
        {
            "give", "hand", "pass", "toss", "throw", "gimme"
        };

        /// <summary>Taking verbs: items go to the companion.</summary>
        static readonly HashSet<string> EnTakeVerbs = new HashSet<string>(StringComparer.Ordinal)
        {
            "take", "accept", "hold"
        };

        /// <summary>Lead words that may stand before the verb.</summary>
        static readonly HashSet<string> EnLead = new HashSet<string>(StringComparer.Ordinal)
        {
            "here", "hey", "ok", "okay", "now", "so", "well", "alright"
        };

        /// <summary>Politeness that is skipped.</summary>
        static readonly HashSet<string> EnFillers = new HashSet<string>(StringComparer.Ordinal)
        {
            "please", "pls", "plz", "just", "now", "thanks", "kindly", "back"
        };

        /// <summary>A preposition refuses the phrase, except "of" right after a
        /// measure word ("all of the wood", "few of them").</summary>
        static readonly HashSet<string> EnPrepositions = new HashSet<string>(StringComparer.Ordinal)
        {
            "from", "out", "of", "in", "into", "inside", "on", "onto", "off", "at", "to",
            "for", "with", "without", "by", "near", "next", "about", "around", "over",
            "under", "above", "below", "behind", "through", "between", "until", "till", "than", "as",
            "up", "down", "across", "along", "within", "outside", "beside", "toward", "towards", "away",
            "per", "via", "unto", "upon", "among", "against", "beyond", "past"
        };

        /// <summary>
        /// Any of these after the verb refuses the phrase, so "give it to me" or "give him wood" is
        /// not read as a handover.
        /// </summary>
        static readonly HashSet<string> EnPronouns = new HashSet<string>(StringComparer.Ordinal)
        {
            "it", "them", "him", "her", "its", "itself", "you", "yourself", "myself", "himself", "herself",
            "themselves", "i", "we", "they", "he", "she", "who", "whom", "what", "which", "where",
            "when", "why", "how", "everyone", "everybody", "someone", "somebody", "anyone",
            "anybody", "nobody", "his", "their"
        };

        /// <summary>
        /// A joining word after the verb refuses the phrase. "so" is also a lead word: before the
        /// verb it is skipped, and after it the phrase is refused.
        /// </summary>
        static readonly HashSet<string> EnCompound = new HashSet<string>(StringComparer.Ordinal)
        {
            "and", "then", "also", "or", "but", "while", "once", "if", "because", "so", "too",
            "plus", "afterwards", "later", "before", "after", "else", "otherwise"
        };

        /// <summary>Containers, maps and portals belong to other orders.</summary>
        static readonly HashSet<string> EnOtherOrders = new HashSet<string>(StringComparer.Ordinal)
        {
            "chest", "chests", "box", "boxes", "crate", "crates", "container", "containers",
            "storage", "barrel", "barrels", "cabinet", "shelf", "locker", "stash", "map", "maps", "portal", "portals"
        };

        /// <summary>
        /// Refuses requests for the companion itself or for control over it, such as "give me
        /// ownership".
        /// </summary>
        static readonly HashSet<string> EnOwnershipWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "npc", "companion", "companions", "control", "ownership", "owner",
            "leadership", "transfer", "permission", "rights", "right", "authority"
        };

        /// <summary>Words that after a giving verb ask for something other than
        /// an item ("дай знать", "дай подумать", "дай поесть").</summary>
        internal static readonly HashSet<string> NotItems = new HashSet<string>(StringComparer.Ordinal)
        {
            "знать", "совет", "руку", "лапу", "слово", "шанс", "время", "минуту", "минут", "минуты", "секунду",
            "секунд", "секунды", "час", "часа", "часов", "привет", "ответ", "команду", "приказ",
            "отдохнуть", "подумать", "посмотреть", "сказать", "жить", "сдачи",
            "поспать", "дорогу", "пройти", "проход", "покой", "волю", "отпор", "бой", "ход",
            "поесть", "попить", "выпить", "съесть",
            "голос", "голоса", "сигнал", "знак", "отчет", "отчёт", "доклад",
            "командование", "управление", "руководство", "власть", "бразды"
        };

        /// <summary>Endings of verbs and abstract nouns; a long word with one of
        /// them is not an item.</summary>
        internal static readonly string[] NotItemEndings = new string[]
        {
            "ать", "ять", "ить", "уть", "ыть", "оть", "ться", "ание", "ение", "ство", "ация"
        };

        /// <summary>
        /// Words that name the whole inventory or nothing in particular rather
        /// than one kind of item.
        /// </summary>
        internal static readonly HashSet<string> Broad = new HashSet<string>(StringComparer.Ordinal)
        {
            "вещи", "вещей", "вещь", "предмет", "предметы", "предметов", "добро", "имущество",
            "инвентарь", "рюкзак", "барахло", "хлам", "ресурсы", "ресурсов", "материалы",
            "материалов", "это", "то", "что", "есть", "всё", "все", "лишнее", "остальное", "прочее", "что-нибудь", "чтото", "добычу", "добыча",
            "запасы", "запас", "свое", "своё", "груз"
        };

        /// <summary>
        /// Every case form of "весь" counts as "all", but only before the first item word.
        /// </summary>
        static readonly HashSet<string> AllWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "все", "всё", "всю", "весь", "всех", "всего", "всей", "всем"
        };

        /// <summary>
        /// First-, second-person and reflexive forms are treated alike; the parser only records
        /// that one was seen.
        /// </summary>
        static readonly HashSet<string> PossessiveWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "мой", "мою", "мои", "мое", "моё", "моего", "моих", "моей",
            "свой", "свою", "свои", "свое", "своё", "своего", "своих", "своей",
            "твой", "твою", "твои", "твое", "твоё", "твоего", "твоих", "твоей"
        };

        /// <summary>Pointing before an item, "дай мне эти шкуры": clarity for the
        /// reader, no claim to the item's identity. Never names one itself.</summary>
        static readonly HashSet<string> Demonstratives = new HashSet<string>(StringComparer.Ordinal)
        {
            "эти", "этот", "эту", "эта", "этих", "этого", "этой", "этим", "такие", "такой", "такую",
            "вот", "тот", "ту", "те", "тех", "того"
        };

        /// <summary>Counting suffixes may stand after an explicit number: "10
        /// шт камня" is ten units. They are not possible without one ("шт
        /// камня" quantifies nothing), so a suffix before the number, after the
        /// item, or repeated falls through to the item test, which rejects it.</summary>
        static readonly HashSet<string> CountSuffix = new HashSet<string>(StringComparer.Ordinal)
        {
            "шт", "штук", "штуки", "штуку", "штука"
        };

        /// <summary>
        /// A joining word marks a second order, and the whole phrase is refused.
        /// </summary>
        static readonly HashSet<string> Compound = new HashSet<string>(StringComparer.Ordinal)
        {
            "и", "потом", "затем", "а", "но", "или", "когда", "пока", "после", "тогда"
        };

        /// <summary>
        /// Only these exact forms are read. A two-word count such as "двадцать пять" refuses the
        /// phrase, since a second number is not allowed.
        /// </summary>
        static readonly Dictionary<string, int> NumberWords = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["один"] = 1, ["одну"] = 1, ["одно"] = 1,
            ["два"] = 2, ["две"] = 2, ["пару"] = 2,
            ["три"] = 3, ["четыре"] = 4, ["пять"] = 5, ["шесть"] = 6, ["семь"] = 7,
            ["восемь"] = 8, ["девять"] = 9, ["десять"] = 10,
            ["двадцать"] = 20, ["тридцать"] = 30, ["сорок"] = 40, ["пятьдесят"] = 50,
            ["сто"] = 100
        };

        /// <summary>Equipping words: это не передача, а снаряжение.</summary>
        static readonly HashSet<string> RestockWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "топор", "кирку", "кирка", "припасы", "припасов", "инструмент", "инструменты"
        };

        /// <summary>
        /// The giving verb must be the very first word; it is looked up here after any "-ка" is
        /// trimmed.
        /// </summary>
        static readonly HashSet<string> GiveVerbs = new HashSet<string>(StringComparer.Ordinal)
        {
            "дай", "дайте", "отдай", "отдайте", "передай", "передайте", "выдай", "выдайте",
            "подай", "подайте", "кинь", "кини", "скинь", "верни"
        };

        /// <summary>
        /// A taking verb sets ToCompanion and turns on the bare restock-word rule.
        /// </summary>
        static readonly HashSet<string> TakeVerbs = new HashSet<string>(StringComparer.Ordinal)
        {
            "возьми", "возьмите", "прими", "примите", "забери", "заберите"
        };

        /// <summary>
        /// "ка" and "-ка" are listed so that a detached particle after the verb is skipped.
        /// </summary>
        static readonly HashSet<string> Fillers = new HashSet<string>(StringComparer.Ordinal)
        {
            "мне", "нам", "пожалуйста", "ка", "-ка"
        };

        /// <summary>
        /// Any preposition refuses the phrase, so a source or target such as "из сундука" or "на
        /// склад" is never dropped silently.
        /// </summary>
        static readonly HashSet<string> Prepositions = new HashSet<string>(StringComparer.Ordinal)
        {
            "из", "изо", "со", "с", "в", "во", "на", "у", "к", "ко", "от", "до", "для", "про",
            "по", "за", "под", "над", "об", "при", "без", "через", "между"
        };

        /// <summary>
        /// "дай ему камень" refuses on "ему", while "мне" and "нам" are fillers rather than
        /// pronouns here.
        /// </summary>
        static readonly HashSet<string> Pronouns = new HashSet<string>(StringComparer.Ordinal)
        {
            "меня", "нас", "тебя", "себя", "себе", "его", "ее", "их", "ему", "ей", "им"
        };

        /// <summary>
        /// Matched as word beginnings, so every case and number form of these stems refuses the
        /// phrase on the Russian path.
        /// </summary>
        static readonly string[] OtherOrderStems = new string[]
        {
            "сундук", "ящик", "склад", "бочк", "шкаф", "контейнер", "карт", "chest"
        };

        /// <summary>
        /// Any listed form of the companion, control or ownership refuses the phrase.
        /// </summary>
        static readonly HashSet<string> OwnershipWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "npc", "нпс", "напарник", "напарника", "напарнику", "напарнице", "напарница",
            "компаньон", "компаньона", "companion", "управление", "управления", "владение",
            "владения", "права", "право", "команду", "передачу", "передача"
        };

        /// <summary>
        /// Words that after a giving verb ask for something other than an item
        /// ("give me a minute", "give me a hand", "give me a break").
        /// </summary>
        internal static readonly HashSet<string> EnNotItems = new HashSet<string>(StringComparer.Ordinal)
        {
            "hand", "hands", "minute", "minutes", "moment", "moments", "second",
            "seconds", "sec", "secs", "break", "breaks", "chance", "chances", "hint",
            "hints", "clue", "clues", "sign", "signal", "word", "words", "time", "space",
            "room", "advice", "tip", "tips", "ride", "lift", "look", "hug", "kiss", "call", "answer",
            "reply", "report", "update", "status", "summary", "briefing", "order", "orders",
            "command", "commands", "instructions", "directions", "way", "reason", "thought", "hope",
            "idea", "try", "shot", "go", "care", "cover", "position", "rest", "nap",
            "seat", "breath", "walk", "step", "steps", "responsibility", "home",
            "there", "here", "along", "outside", "inside",
            "peace", "quiet", "silence", "mercy", "pity", "courage",
            "pause", "bite", "drink"
        };

        /// <summary>Words that name the whole inventory rather than one kind of item.</summary>
        internal static readonly HashSet<string> EnBroad = new HashSet<string>(StringComparer.Ordinal)
        {
            "stuff", "things", "thing", "items", "item", "everything", "anything", "something",
            "whatever", "inventory", "backpack", "pack", "bag", "belongings", "possessions",
            "loot", "goods", "gear", "equipment", "resources", "materials", "junk", "remaining",
            "remainder", "leftovers", "everything"
        };

        /// <summary>
        /// "every" counts as "all", so "give me every arrow" packs mode all.
        /// </summary>
        static readonly HashSet<string> EnAll = new HashSet<string>(StringComparer.Ordinal)
        {
            "all", "every"
        };

        /// <summary>
        /// "your" and "our" anchor a taking verb just as "my" does, but only "my" satisfies "hold".
        /// </summary>
        static readonly HashSet<string> EnPossessive = new HashSet<string>(StringComparer.Ordinal)
        {
            "my", "your", "our"
        };

        /// <summary>
        /// Pointing words are never part of the item name.
        /// </summary>
        static readonly HashSet<string> EnPointing = new HashSet<string>(StringComparer.Ordinal)
        {
            "this", "that", "these", "those"
        };

        /// <summary>Quantities that name no number; with an item they are
        /// refused as vague, even beside a number or "all" ("every bit" and
        /// "all the lot" still mean all).</summary>
        internal static readonly HashSet<string> EnVague = new HashSet<string>(StringComparer.Ordinal)
        {
            "few", "several", "many", "lots", "lot", "plenty", "bunch", "handful", "little",
            "bit", "bits", "numerous", "couple", "pair", "dozen", "half"
        };

        /// <summary>The English restock words.</summary>
        static readonly HashSet<string> EnRestockWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "axe", "pickaxe", "tool", "tools"
        };

        /// <summary>Animals and companions, which are never items.</summary>
        static readonly HashSet<string> EnAddressees = new HashSet<string>(StringComparer.Ordinal)
        {
            "boars", "wolves", "pigs", "hens", "chickens", "loxes", "animals", "pets",
            "creatures", "livestock", "cows", "npcs", "deers"
        };

        /// <summary>The English parse, from the verb found by EnglishVerbAt.</summary>
        static bool TryParseEnglish(string[] tokens, int verbAt, bool here, out DialogueParseResult result)
        {
            result = new DialogueParseResult();
            string verb = tokens[verbAt];
            // The verb alone fixes the direction. "hold" is a taking verb that also needs "my",
            // which is checked after the scan.
            bool gift = EnGiveVerbs.Contains(verb);
            string direction = gift ? ToPlayer : ToCompanion;

            // head is the first word after the verb. It moves one further for "hand over" or for a
            // giving "back" ("give back my axe").
            int head = verbAt + 1;
            // "hand over" and a giving "back" are part of the verb.
            if (head < tokens.Length && (
                (verb == "hand" && tokens[head] == "over") ||
                (gift && tokens[head] == "back"))) head++;

            // Besides the counters shared with the Russian path, article, pointing and vagueSeen
            // track English determiners, and possessiveMine separates "my" from "your"/"our".
            List<string> item = new List<string>();
            int number = 0;
            bool explicitNumber = false;
            bool spelled = false;
            bool all = false;
            bool possessiveSeen = false;
            bool possessiveMine = false;
            bool fractionSeen = false;
            bool article = false;
            bool pointing = false;
            bool vagueSeen = false;
            // "every bit of" and "all the lot": a vague word that with "all" still means all.
            bool wholeSeen = false;
            // Set right after a measure word, where "of" is part of the idiom.
            bool measureBefore = false;
            // "gimme" already names the recipient, which matters for toss and throw below.
            bool toMe = verb == "gimme";

            for (int i = head; i < tokens.Length; i++)
            {
                string token = tokens[i];
                // measureBefore lasts only one word: it is copied to afterMeasure and cleared, so
                // "of" is skipped right after a measure word and refuses the phrase anywhere else.
                bool afterMeasure = measureBefore;
                measureBefore = false;
                // A recipient "me"/"us" fits only a giving verb, so "take me" or "accept us"
                // refuse the phrase.
                if (token == "me" || token == "us")
                {
                    if (!gift) return false;
                    toMe = true;
                    continue;
                }
                // "to me" is consumed as a pair before the preposition test, which would otherwise
                // refuse the "to". Example: "give the axe to me" reads the item "axe".
                if (token == "to" && i + 1 < tokens.Length &&
                    (tokens[i + 1] == "me" || tokens[i + 1] == "us"))
                {
                    if (!gift) return false;
                    toMe = true;
                    i++;
                    continue;
                }
                // Fillers and an extra "over" after "hand" carry the measure flag forward, so "all
                // please of the wood" still skips the "of".
                if (EnFillers.Contains(token) || (token == "over" && verb == "hand"))
                {
                    measureBefore = afterMeasure;
                    continue;
                }
                if (token == "of" && afterMeasure)
                    continue;
                // English container words are matched whole, unlike the Russian stems, so each
                // plural must appear in the list itself.
                if (EnPrepositions.Contains(token) || EnPronouns.Contains(token) ||
                    EnCompound.Contains(token) || EnOwnershipWords.Contains(token) ||
                    EnOtherOrders.Contains(token))
                    return false;

                if (IsDecimal(token))
                {
                    if (explicitNumber || fractionSeen) return false;
                    fractionSeen = true;
                    measureBefore = true;
                }
                else if (IsDigits(token))
                {
                    if (explicitNumber || fractionSeen) return false;
                    if (token.Length > 5 || !int.TryParse(token, NumberStyles.None,
                        CultureInfo.InvariantCulture, out number) || number < 1 || number > MaximumAmount)
                    {
                        result = DialogueParseResult.Rejected(CoreText.Format(GiveTexts.AmountRange, MaximumAmount));
                        return true;
                    }
                    explicitNumber = true;
                    // Every quantity sets measureBefore, so "10 of the wood" is read as ten of
                    // "wood".
                    measureBefore = true;
                }
                else if (item.Count == 0 && SpokenNumbers.TryReadEnglish(tokens, i, true, out int spokenNumber, out int consumed))
                {
                    // A spoken number after a digit refuses the phrase; the digit branch catches
                    // the reverse order.
                    if (explicitNumber) return false;
                    number = spokenNumber;
                    explicitNumber = true;
                    spelled = true;
                    measureBefore = true;
                    // A spoken number may span several words. consumed says how many, and the
                    // index moves past all but the last so that the loop step lands after it.
                    i += consumed - 1;
                }
                else if (item.Count == 0 && EnAll.Contains(token))
                {
                    // "all" may appear once, so "all every wood" refuses the phrase.
                    if (all) return false;
                    all = true;
                    measureBefore = true;
                }
                else if (item.Count == 0 && EnPossessive.Contains(token))
                {
                    if (possessiveSeen) return false;
                    possessiveSeen = true;
                    // Only "my" counts for "hold", while any possessive anchors a taking verb for
                    // the restock rule.
                    if (token == "my") possessiveMine = true;
                }
                else if (item.Count == 0 && token == "own" && possessiveSeen)
                {
                    // "my own axe" is the same as "my axe".
                }
                else if (item.Count == 0 && (token == "a" || token == "an"))
                {
                    // The counted form: "give me an axe" asks for one.
                    if (article) return false;
                    // The article becomes a count of one only at the end, and only when no number
                    // or "all" was given.
                    article = true;
                }
                else if (item.Count == 0 && (token == "the" || token == "some" || token == "any"))
                {
                    // Articles only decorate; "some of" and "any of" are idioms.
                    measureBefore = token != "the";
                }
                else if (item.Count == 0 && EnPointing.Contains(token))
                {
                    // "give me these hides": pointing at an item, like the
                    // Russian demonstratives.
                    pointing = true;
                }
                else if (EnVague.Contains(token))
                {
                    // Vague words are accepted anywhere, even after item words, and are judged
                    // only after the inventory check. Example: "give me a few arrows" ends with
                    // the Vague line.
                    vagueSeen = true;
                    // "bit" and "lot" are the only vague words that still mean all when "all" or
                    // "every" is present.
                    wholeSeen |= token == "bit" || token == "lot";
                    measureBefore = true;
                }
                else
                {
                    // A determiner inside an item name means two phrases were glued.
                    if (item.Count > 0 && (token == "the" || token == "a" || token == "an" ||
                        token == "some" || token == "any" || EnPointing.Contains(token) ||
                        EnAll.Contains(token) || EnPossessive.Contains(token)))
                        return false;
                    // A fifth item word, or a token with digits or other marks, refuses the whole
                    // phrase rather than being dropped.
                    if (!IsWord(token) || item.Count >= MaximumItemWords) return false;
                    item.Add(token);
                }
            }
            // "hold the axe" is not a handover; "hold my axe" is.
            if (verb == "hold" && !possessiveMine) return false;
            // Example: "toss the axe" returns false, while "toss me the axe" continues.
            if ((verb == "toss" || verb == "throw") && !toMe) return false;

            // A lead "here" anchors like a possessive, so "here take the axe" is a handover while
            // a bare "take the axe" is not.
            bool anchored = here || possessiveSeen;
            string phrasePart = string.Join(" ", item);
            // Same order as the Russian path, plus pointing. "give me these" gets the broad hint,
            // while "give me 5" and "give me these 5" ask what to give.
            if (item.Count == 0)
            {
                if (spelled && !all) return false;
                if (all)
                {
                    result = DialogueParseResult.Rejected(BroadHint(gift));
                    return true;
                }
                if (fractionSeen)
                {
                    result = DialogueParseResult.Rejected(FractionHint);
                    return true;
                }
                if (pointing && !explicitNumber)
                {
                    result = DialogueParseResult.Rejected(BroadHint(gift));
                    return true;
                }
                if (!explicitNumber) return false;
                result = DialogueParseResult.Rejected(CoreText.Text(gift ? GiveTexts.WhatGive : GiveTexts.WhatTake));
                return true;
            }
            // Only the last item word is checked here, so "give me a minute" and "give me a
            // helping hand" are not handovers.
            if (EnNotItems.Contains(item[item.Count - 1])) return false;
            foreach (string word in item)
                if (EnBroad.Contains(word))
                {
                    result = DialogueParseResult.Rejected(BroadHint(gift));
                    return true;
                }
            // "supplies"/"provisions" are never an item handover.
            if (item[0].StartsWith("suppl", StringComparison.Ordinal) ||
                item[0].StartsWith("provision", StringComparison.Ordinal)) return false;
            // Example: "take the axe" returns false, while "take my axe", "here take the axe" and
            // "take 2 tools" continue.
            if (!gift && !anchored && !all && !explicitNumber && item.Count == 1 && EnRestockWords.Contains(item[0]))
                return false;
            // Any animal or companion word anywhere in the name makes the phrase a non-match.
            foreach (string word in item)
                if (EnAddressees.Contains(word)) return false;

            if (all && explicitNumber)
            {
                result = DialogueParseResult.Rejected(CoreText.Text(GiveTexts.NumberOrAll));
                return true;
            }
            // English names go straight to the inventory lookup; the word-ending tests of
            // LooksLikeItem are not applied to them.
            if (!IsKnownEnglishItem(phrasePart)) return false;
            if (fractionSeen)
            {
                result = DialogueParseResult.Rejected(FractionHint);
                return true;
            }
            // Example: "give me every bit of wood" passes as all, while "give me a bit of wood"
            // gets the Vague line.
            if (vagueSeen && !(all && wholeSeen))
            {
                result = DialogueParseResult.Rejected(CoreText.Text(GiveTexts.Vague));
                return true;
            }
            // The article turns into a count only here, after every refusal, so "give me an axe"
            // packs "give|n|axe" with amount 1.
            if (article && !explicitNumber && !all)
            {
                number = 1;
                explicitNumber = true;
            }

            // Example: "here take my ore" packs "take|one|ore" with amount 0.
            string mode = explicitNumber ? ModeCount : all ? ModeAll : ModeDefault;
            result = DialogueParseResult.Parsed(new DialogueIntent(
                DialogueIntentKind.ItemHandover, explicitNumber ? number : 0,
                Pack(direction, mode, phrasePart)));
            return true;
        }

        /// <summary>
        /// Asks the inventory whether the phrase names an item; without one,
        /// or when the lookup fails, the phrase passes.
        /// </summary>
        static bool IsKnownEnglishItem(string phrase)
        {
            // The static field is read once into a local, so the null test and the call use the
            // same delegate even if the field is reassigned meanwhile.
            Func<string, bool> known = KnownItemPhrase;
            if (known == null) return true;
            // A lookup that throws counts as a match, so a failing inventory check never blocks
            // the phrase.
            try { return known(phrase); }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Refuses abstract words and long words with a verb or abstract-noun
        /// ending, then asks the inventory whether the phrase names an item.
        /// </summary>
        static bool LooksLikeItem(string phrase, List<string> words)
        {
            // Every word is tested. Endings count only from seven letters, so "подождать" is
            // refused by its ending, while shorter words such as "знать" rely on the NotItems
            // list.
            foreach (string word in words)
            {
                if (NotItems.Contains(word)) return false;
                if (word.Length >= 7)
                    foreach (string ending in NotItemEndings)
                        if (word.EndsWith(ending, StringComparison.Ordinal)) return false;
            }
            // Same lookup as IsKnownEnglishItem, reached only after every word test has passed.
            Func<string, bool> known = KnownItemPhrase;
            if (known == null) return true;
            try { return known(phrase); }
            catch (Exception) { return true; }
        }

        static string BroadHint(bool give)
        {
            // give selects the giving or taking wording of the broad refusal.
            return CoreText.Text(give ? GiveTexts.BroadGive : GiveTexts.BroadTake);
        }

        static string FractionHint
        {
            // The line is formatted on each read, with MaximumAmount filling its placeholder.
            get { return CoreText.Format(GiveTexts.Fraction, MaximumAmount); }
        }

        /// <summary>Turns dots and commas into spaces, except between two digits,
        /// so that a fraction ("1.5") stays one token and the token test can
        /// reject it.</summary>
        internal static string Soften(string text)
        {
        	// Works on a copy of the characters and only ever replaces '.' or ',', so the length
        	// is unchanged and no other character moves.
        	char[] chars = text.ToCharArray();
        	for (int index = 0; index < chars.Length; index++)
        	{
        		if (chars[index] == '.' || chars[index] == ',')
        		{
        			// Both neighbours must be ASCII digits. "1.5" and "2,75" keep their mark,
        			// while "5." at the end, ".5" at the start and "wood.stone" turn it into a
        			// space.
        			bool betweenDigits = index > 0 && index < chars.Length - 1
        				&& chars[index - 1] >= '0' && chars[index - 1] <= '9'
        				&& chars[index + 1] >= '0' && chars[index + 1] <= '9';
        			if (!betweenDigits) chars[index] = ' ';
        		}
        	}
        	return new string(chars);
        }
        internal static bool IsDecimal(string t)
        {
            // A dot wins over a comma when both are present, and a separator at either end means
            // no fraction. Example: "1,5" is a decimal, while "15," and ",5" are not.
            int separator = t.IndexOf('.') >= 0 ? t.IndexOf('.') : t.IndexOf(',');
            if (separator <= 0 || separator >= t.Length - 1) return false;
            // "1.2.3" fails, because the part after the first dot, "2.3", is not all digits.
            return IsDigits(t.Substring(0, separator)) && IsDigits(t.Substring(separator + 1));
        }

        internal static bool IsDigits(string t)
        {
            // An empty string is not digits, which also keeps IsDecimal from accepting an empty
            // side.
            if (t.Length == 0) return false;
            foreach (char c in t) if (c < '0' || c > '9') return false;
            return true;
        }

        internal static bool IsWord(string t)
        {
            // Single letters fail, so a stray one-letter token reaching the item test refuses the
            // phrase.
            if (t.Length < 2 || t.Length > MaximumWordCharacters) return false;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Only lowercase Russian and Latin letters pass, and uppercase fails. 'ё' is
                // listed apart because it lies outside the 'а'..'я' range.
                bool letter = (c >= 'а' && c <= 'я') || (c >= 'a' && c <= 'z') || c == 'ё';
                // A hyphen or apostrophe is allowed only inside a word: "что-нибудь" passes, while
                // "-ка" on its own fails.
                bool inside = (c == '-' || c == '\'') && i > 0 && i < t.Length - 1;
                if (!letter && !inside) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Player-facing lines of the item handover parser, in Russian and English.
    /// </summary>
    public static class GiveTexts
    {
        /// <summary>
        /// Each line pairs a key with Russian and English text; the {0} in amount lines is filled
        /// with MaximumAmount by the parser.
        /// </summary>
        public static readonly CoreLine AmountRange = new CoreLine("core.give.amount", "Количество — целое число от 1 до {0}. Ничего не передано.", "The amount is a whole number from 1 to {0}. Nothing was handed over.");
        public static readonly CoreLine WhatGive = new CoreLine("core.give.what_give", "Что именно отдать? Назови предмет, например «дай мне топор», «дай 10 древесины» или «отдай всё дерево»; ничего не передано.", "What exactly should I give? Name an item, for example \"give me an axe\", \"give me 10 wood\" or \"give me all the wood\"; nothing was handed over.");
        public static readonly CoreLine WhatTake = new CoreLine("core.give.what_take", "Что именно взять? Назови предмет, например «возьми мою руду» или «возьми 10 камня»; ничего не передано.", "What exactly should I take? Name an item, for example \"take my ore\" or \"take 10 stone\"; nothing was handed over.");
        public static readonly CoreLine NumberOrAll = new CoreLine("core.give.number_or_all", "Скажи либо число, либо «всё», но не вместе. Ничего не передано.", "Say either a number or \"all\", not both. Nothing was handed over.");
        public static readonly CoreLine BroadGive = new CoreLine("core.give.broad_give", "Это слишком широко: всё подряд не отдам. Назови один вид, например «отдай всё дерево», «дай мне 10 камня» или «дай мне топор»; ничего не передано.", "That is too broad: I will not hand over everything. Name one kind, for example \"give me all the wood\", \"give me 10 stone\" or \"give me an axe\"; nothing was handed over.");
        public static readonly CoreLine BroadTake = new CoreLine("core.give.broad_take", "Это слишком широко: всё подряд не возьму. Назови один вид, например «возьми мою руду», «возьми 10 камня» или «возьми всё дерево»; ничего не передано.", "That is too broad: I will not take everything. Name one kind, for example \"take my ore\", \"take 10 stone\" or \"take all my wood\"; nothing was handed over.");
        public static readonly CoreLine Fraction = new CoreLine("core.give.fraction", "Количество — целое число от 1 до {0}, без дроби. Ничего не передано.", "The amount is a whole number from 1 to {0}, no fractions. Nothing was handed over.");
        public static readonly CoreLine Vague = new CoreLine("core.give.vague", "Не знаю, сколько это: назови число или «всё», например «дай мне 5 стрел» или «отдай все стрелы». Ничего не передано.", "I cannot guess how much that is: say a number or \"all\", for example \"give me 5 arrows\" or \"give me all the arrows\". Nothing was handed over.");
        /// <summary>
        /// Static fields initialize in textual order, so declaring All last means every line above
        /// is already set when CoreText.Collect runs.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(GiveTexts));
    }
}
