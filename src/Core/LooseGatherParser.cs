/*
 * Reads free-form Russian or English orders to gather wood, stone, flint, copper, iron scrap, tin
 * ore or berries and turns them into a dialogue intent. TryParse cleans punctuation, converts
 * spoken numbers and picks a Lexicon by whether any Cyrillic letter remains. It drops phrases with
 * blocker words, no gather verb, other commands or an unclear target. Foraging is accepted only
 * when every leftover word is known vocabulary. One resource family becomes Harvest, a
 * TargetGather request from ExactGatherParser, or, for more than 20 units or chest delivery, a
 * rebuilt Russian phrase for GoalLoopPhraseParser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Свободный парсер приказов на сбор: русский и английский словари, совпадение по границам слов, лимит 250 мс.
    /// </summary>
    public static class LooseGatherParser
    {
        /// <summary>
        /// Must stay declared above every regex field. Static fields initialize in textual order,
        /// and a Regex built while this is still zero makes the constructor throw.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Russian gather verbs: at least one is required, and more than three matches refuse the
        /// phrase.
        /// </summary>
        private static readonly Regex Verbs = W("собери|собрать|собирай|набери|набрать|добудь|добыть|добывай|сруби|срубить|руби|рубить|наруби|нарубить|нарубай|накопай|накопать|копай|заготовь|заготовить|натаскай|принеси|притащи|достань|нарви|нарвать|насобирай|собирай|вали|валить|рубай|фарми|нафарми|пили|напили");
        private static readonly Regex ChopVerbs = W("руби|рубить|сруби|срубить|наруби|нарубить|нарубай|вали|валить|рубай|пили|напили");
        /// <summary>
        /// Negations, question words and sequencing words. Any one of them means the phrase is not
        /// a plain gather order, so TryParse returns false.
        /// </summary>
        private static readonly Regex Blockers = W("не|ни|нельзя|стоп|хватит|прекрати|перестань|отмени|отмена|запрещаю|сколько|что|где|почему|зачем|как|кто|какой|какие|когда|ли|потом|затем|после|then");
        /// <summary>
        /// Commands other than gathering, tested on the text after the chest-placing phrase is cut.
        /// Otherwise "поставь" would refuse "собери дрова и поставь сундук".
        /// </summary>
        private static readonly Regex OtherActions = W("иди|идем|стой|жди|охраняй|атакуй|убей|убивай|следуй|сожги|переплавь|приготовь|почини|построй|сделай|создай|поставь|посади|вернись|домой|спи|ложись|слезь|продай|купи");
        private static readonly Regex Wood = W("дерева|дерево|деревья|деревьев|древесины|древесину|древесина|дров|дрова|бревен|бревна|бревно");
        private static readonly Regex Stone = W("камня|камень|камней|камни");
        private static readonly Regex Flint = W("кремня|кремень|кремней|кремни");
        private static readonly Regex Copper = W("меди|медь|медной руды|медную руду|медная руда|медные руды|медных руд|медной рудой");
        private static readonly Regex Iron = W("железного лома|железный лом|железной руды|железную руду|железная руда|железа|железо|металлолома|металлолом");
        private static readonly Regex TinOre = W("оловянной руды|оловянную руду|оловянная руда|оловянные руды|оловянных руд|оловянной рудой");
        /// <summary>
        /// A bare tin word counts as tin ore only together with a dig verb.
        /// </summary>
        private static readonly Regex TinWord = W("олова|олово");
        private static readonly Regex DigVerbs = W("накопай|накопать|копай|копать");
        /// <summary>
        /// Forage words; that path is taken only when no resource family and no chest word appear.
        /// </summary>
        private static readonly Regex Berries = W("черника|чернику|черники|ягоды|ягод|ягоду|грибы|грибов|гриб|грибочки|грибочков|одуванчики|одуванчиков|одуванчик");
        private static readonly Regex Chest = W("сундук|сундука|сундуке|сундуки|склад|склада|складе|ящик|ящика");
        /// <summary>
        /// Filler and delivery words allowed beside a resource. They are erased before the leftover
        /// check, and more than 8 of them refuse a Russian phrase.
        /// </summary>
        private static readonly Regex Connectors = W("штук|штуки|побольше|мне|нам|пожалуйста|давай|ка|ну|быстро|побыстрее|сейчас|тут|здесь|рядом|поблизости|вокруг|около|сам|сама|меня|плиз|и|в|доставь|отнеси|сложи|положи|неси|отнести|доставить|сложить|положить|туда|все|это|его|ее|их|если|нужно|надо|при|необходимости|можешь|можете|хочу|еще|же|там");
        /// <summary>
        /// Placing a chest: a placement verb stem, up to two words, then "сундук". A match sets the
        /// place flag and is cut out before the other checks.
        /// </summary>
        private static readonly Regex Place = new Regex("(?:\\A| )(?:постав\\w*|постро\\w*|сдела\\w*|установ\\w*|разместит\\w*) (?:[а-я]+ ){0,2}сундук", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Radius with a unit: a one- or two-digit value with an optional single decimal, then a
        /// metre word, with the number in group r.
        /// </summary>
        private static readonly Regex Radius = new Regex("(?:\\A| )(?:в )?радиус\\w* (?<r>[0-9]{1,2}(?:[.,][0-9])?)(?: ?(?:м|метров|метра))(?= |\\z)", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Standalone one-to-three-digit number; the boundaries keep it from matching digits joined
        /// to letters.
        /// </summary>
        private static readonly Regex DigitPattern = new Regex("(?:\\A| )(?<n>[0-9]{1,3})(?= |\\z)", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// "двадцать пять" is listed whole so the overlap filter in TryParse prefers it over its
        /// parts "двадцать" and "пять".
        /// </summary>
        private static readonly Dictionary<string, int> NumberWords = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["двадцать пять"] = 25, ["пару"] = 2, ["парочку"] = 2, ["два"] = 2, ["две"] = 2, ["три"] = 3, ["четыре"] = 4, ["пять"] = 5,
            ["шесть"] = 6, ["семь"] = 7, ["восемь"] = 8, ["девять"] = 9, ["десяток"] = 10, ["десять"] = 10, ["пятнадцать"] = 15,
            ["двадцать"] = 20, ["тридцать"] = 30, ["сорок"] = 40, ["пятьдесят"] = 50, ["полсотни"] = 50, ["стопку"] = 50,
            ["сто"] = 100, ["сотню"] = 100, ["сотни"] = 100, ["двести"] = 200
        };
        /// <summary>
        /// Built from the fields above, which must stay declared before it for the same
        /// initialization-order reason.
        /// </summary>
        private static readonly Lexicon Russian = new Lexicon
        {
            Verbs = Verbs, ChopVerbs = ChopVerbs, Blockers = Blockers, OtherActions = OtherActions, Wood = Wood, Stone = Stone, Flint = Flint,
            Copper = Copper, Iron = Iron, TinOre = TinOre, TinWord = TinWord, DigVerbs = DigVerbs, Berries = Berries, Chest = Chest,
            Connectors = Connectors, Place = Place, Radius = Radius
        };
        /// <summary>
        /// English counterpart with the same roles; plural endings are written into the patterns,
        /// e.g. "logs?".
        /// </summary>
        private static readonly Lexicon English = new Lexicon
        {
            Verbs = W("collect|gather|get|grab|chop|cut|fell|harvest|mine|dig|farm"),
            ChopVerbs = W("chop|cut|fell"),
            Blockers = W("not|no|never|dont|don't|cant|can't|cannot|stop|cancel|enough|quit|how|what|where|why|who|which|when|whether|then|after|afterwards|before|while|until|unless|without|except"),
            OtherActions = W("go|come|follow|stay|wait|guard|attack|kill|burn|smelt|cook|repair|build|make|craft|create|place|plant|return|home|sleep|sell|buy"),
            Wood = W("wood|woods|logs?|trees?|lumber|timber|firewood"),
            Stone = W("stones?|rocks?"),
            Flint = W("flints?"),
            Copper = W("copper ores?|copper"),
            Iron = W("iron scrap|scrap iron|scrap metal|iron ore|scrap|iron"),
            TinOre = W("tin ores?"),
            TinWord = W("tin"),
            DigVerbs = W("mine|dig"),
            Berries = W("blueberry|blueberries|berry|berries|mushrooms?|dandelions?"),
            Chest = W("(?:storage )?(?:chests?|containers?|crates?|boxes|box|storage)"),
            Connectors = W("me|us|my|our|the|a|an|of|for|please|pls|plz|just|now|quickly|fast|asap|here|there|nearby|around|close|by|again|more|also|some|it|them|all|everything|and|in|into|to|deliver|bring|carry|put|store|haul|take|drop|stash|move|down|if|needed|necessary|need|can|could|would|will|you|i|want|units?|pieces?|items?|thanks"),
            Place = new Regex("(?:\\A| )(?:place|put down|set up|setup|build|make) (?:[a-z]+ ){0,2}chest", RegexOptions.CultureInvariant, Limit),
            Radius = new Regex("(?:\\A| )(?:within(?: a)?(?: radius(?: of)?)?|(?:in )?(?:a )?radius(?: of)?) (?<r>[0-9]{1,2}(?:[.,][0-9])?)(?: ?(?:m|meters|metres))(?= |\\z)", RegexOptions.CultureInvariant, Limit)
        };
        /// <summary>
        /// Any Cyrillic letter after number conversion selects the Russian lexicon; otherwise
        /// English is used.
        /// </summary>
        private static readonly Regex Cyrillic = new Regex("[а-яё]", RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Whole-word matcher: each alternative must start at the string start or after a space and
        /// be followed by a space or the end. Because of the lookahead, "руби" never matches inside
        /// "рубить", whatever the order of the alternatives.
        /// </summary>
        private static Regex W(string words)
        {
            return new Regex("(?:\\A| )(?:" + words + ")(?= |\\z)", RegexOptions.CultureInvariant, Limit);
        }

        /// <summary>
        /// When overTwentyOnly is true, the forage path is skipped and any amount of 20 or fewer
        /// fails.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result, bool overTwentyOnly = false)
        {
            result = default;
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 120) return false;
            // Punctuation becomes spaces and runs of spaces collapse, so "дрова, 10!" becomes
            // "дрова 10".
            string cleaned = Regex.Replace(normalized.Replace(",", " ").Replace(".", " ").Replace("!", " ").Replace("?", " ")
                .Replace("«", " ").Replace("»", " ").Replace("\"", " "), " +", " ").Trim();
            // A semicolon or line break survives cleanup and refuses the phrase.
            if (cleaned.IndexOf(';') >= 0 || cleaned.IndexOf('\n') >= 0) return false;
            // 11 and 3 are the lengths of "пожалуйста " and "ты "; only one of each is removed,
            // and only at the start.
            if (cleaned.StartsWith("пожалуйста ", StringComparison.Ordinal)) cleaned = cleaned.Substring(11);
            if (cleaned.StartsWith("ты ", StringComparison.Ordinal)) cleaned = cleaned.Substring(3);
            // The Russian conversion runs first to decide the language. English text is then
            // converted again in English mode from the cleaned string.
            string russian = SpokenNumbers.ToDigits(cleaned, false);
            bool english = !Cyrillic.IsMatch(russian);
            Lexicon lexicon = english ? English : Russian;
            cleaned = english ? SpokenNumbers.ToDigits(cleaned, true) : russian;
            if (lexicon.Blockers.IsMatch(cleaned) || !lexicon.Verbs.IsMatch(cleaned) || lexicon.Verbs.Matches(cleaned).Count > 3) return false;
            float radius = 0;
            string radiusText = "";
            Match run = lexicon.Radius.Match(cleaned);
            // An invalid radius returns true with a Rejected result. A valid one is cut from the
            // text so its number is not read later as the amount, while radiusText keeps the
            // digits for the rebuilt phrases.
            if (run.Success)
            {
                radiusText = run.Groups["r"].Value;
                if (!TargetGatherRequest.TryParseRadius(radiusText, out radius))
                {
                    result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.WorkRadiusCommand));
                    return true;
                }
                cleaned = cleaned.Remove(run.Index, run.Length).Trim();
            }
            // place is decided on the full text, while work drops the placement phrase so its verb
            // is not counted as another action.
            bool place = lexicon.Place.IsMatch(cleaned);
            string work = lexicon.Place.Replace(cleaned, " ");
            if (lexicon.OtherActions.IsMatch(work)) return false;
            // Each matching family is added, so "wood and stone" gives two entries and is refused
            // further down.
            List<string> families = new List<string>();
            if (lexicon.Wood.IsMatch(work)) families.Add("Wood");
            if (lexicon.Stone.IsMatch(work)) families.Add("Stone");
            if (lexicon.Flint.IsMatch(work)) families.Add("Flint");
            if (lexicon.Copper.IsMatch(work)) families.Add("CopperOre");
            if (lexicon.Iron.IsMatch(work)) families.Add("IronScrap");
            // "collect tin" adds no family, while "mine tin" adds TinOre.
            if (lexicon.TinOre.IsMatch(work) || (lexicon.DigVerbs.IsMatch(work) && lexicon.TinWord.IsMatch(work))) families.Add("TinOre");
            // Forage path: no resource family, berries named, no chest, and for English no dig or
            // chop verb. Everything except verbs, berry words, numbers, connectors and Russian
            // number words must vanish. For example, "собери ягоды пожалуйста" leaves nothing and
            // becomes Forage.
            if (families.Count == 0 && !overTwentyOnly && lexicon.Berries.IsMatch(work) && !lexicon.Chest.IsMatch(work) && (!english || (!lexicon.DigVerbs.IsMatch(work) && !lexicon.ChopVerbs.IsMatch(work))))
            {
                string butt = work;
                foreach (Regex pattern in new[] { lexicon.Verbs, lexicon.Berries, DigitPattern, lexicon.Connectors })
                {
                    butt = pattern.Replace(butt, " ");
                }
                if (!english)
                {
                    foreach (string word in NumberWords.Keys)
                    {
                        butt = W(word).Replace(butt, " ");
                    }
                }
                if (butt.Trim().Length != 0) return false;
                // English forage numbers must be 1 to 20 without a leading zero. The number is not
                // carried into the Forage intent, which always has amount 0.
                if (english)
                {
                    foreach (Match n in DigitPattern.Matches(work))
                    {
                        if (n.Groups["n"].Value[0] == '0' || int.Parse(n.Groups["n"].Value, CultureInfo.InvariantCulture) > 20) return false;
                    }
                }
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Forage, 0, "", null));
                return true;
            }
            if (families.Count != 1) return false;
            // Только наименование одного запаса: «бревна» или «wood», без побочного глагола.
            string rest = work;
            // Same leftover test for a resource order: any word outside the vocabularies, such as
            // an unknown noun, means the phrase is not an order.
            foreach (Regex pattern in new[] { lexicon.Verbs, lexicon.Wood, lexicon.Stone, lexicon.Flint, lexicon.Copper, lexicon.Iron, lexicon.TinOre, lexicon.Chest, DigitPattern, lexicon.Connectors })
            {
                rest = pattern.Replace(rest, " ");
            }
            // A bare tin word counts as vocabulary only when tin ore is the chosen family.
            if (families[0] == "TinOre") rest = lexicon.TinWord.Replace(rest, " ");
            if (!english)
            {
                foreach (string word in NumberWords.Keys)
                {
                    rest = W(word).Replace(rest, " ");
                }
            }
            if (rest.Trim().Length != 0) return false;
            // More than one chest word or placement phrase, or more than 8 Russian or 12 English
            // connectors, refuses the phrase.
            if (lexicon.Chest.Matches(work).Count > 1 || lexicon.Place.Matches(cleaned).Count > 1 || lexicon.Connectors.Matches(work).Count > (english ? 12 : 8)) return false;
            string family = families[0];
            // Chop verbs fit only wood, so "сруби камень" fails.
            if (family != "Wood" && lexicon.ChopVerbs.IsMatch(work)) return false;
            bool toChest = lexicon.Chest.IsMatch(work) || place;
            // Twenty is the default amount; spoken records whether a number was actually named.
            int amount = 20;
            bool spoken = false;
            MatchCollection digits = DigitPattern.Matches(work);
            // Two numbers, as in "10 wood 20", are ambiguous and refused.
            if (digits.Count > 1) return false;
            List<string> words = new List<string>();
            if (!english)
            {
                foreach (string word in NumberWords.Keys)
                {
                    if (W(word).IsMatch(work)) words.Add(word);
                }
            }
            // Drops number words contained in a longer matched one. "двадцать пять" also matches
            // "двадцать" and "пять", which are removed, leaving 25.
            words.RemoveAll(k => words.Exists(other => other.Length > k.Length && other.Contains(k)));
            // Two distinct number words, or a number word plus digits, are ambiguous.
            if (words.Count > 1 || (words.Count == 1 && digits.Count > 0)) return false;
            if (digits.Count == 1)
            {
                string raw = digits[0].Groups["n"].Value;
                // A leading zero such as "05" is refused.
                if (raw[0] == '0') return false;
                amount = int.Parse(raw, CultureInfo.InvariantCulture);
                spoken = true;
            }
            else if (words.Count == 1)
            {
                amount = NumberWords[words[0]];
                spoken = true;
            }
            if (overTwentyOnly && amount <= 20) return false;
            // Больше 20 единиц или доставка в сундук принимаются только с явно названным количеством.
            if (amount > 20 || toChest)
            {
                if (!spoken) return false;
            }
            // Tin is harvested only for 20 units or fewer without a chest; otherwise a
            // tin-specific rejection comes back with true.
            if (family == "TinOre")
            {
                if (amount > 20 || toChest)
                {
                    result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.TinDelivery));
                    return true;
                }
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Harvest, amount, family, null, radius, spoken));
                return true;
            }
            // Large or chest orders are rephrased in canonical Russian and handed to
            // GoalLoopPhraseParser, whose result is returned as is. firstStorage adds the "place a
            // chest if needed" clause when placement was asked for or no chest was named. Example:
            // "chop 50 wood" gives amount 50 with no chest and the phrase "собери 50 дерева и
            // доставь в сундук и поставь сундук если нужно".
            if (amount > 20 || toChest)
            {
                // Genitive form for the rebuilt phrase. The final fallback can only be IronScrap
                // here, since tin has already returned.
                string source = family == "Wood" ? "дерева" : family == "Stone" ? "камня" : family == "Flint" ? "кремня" : family == "CopperOre" ? "меди" : "железного лома";
                bool firstStorage = place || !toChest;
                return GoalLoopPhraseParser.TryParse("собери " + amount.ToString(CultureInfo.InvariantCulture) + " " + source + " и доставь в сундук" + (radiusText.Length > 0 ? " в радиусе " + radiusText + " м" : "") + (firstStorage ? " и поставь сундук если нужно" : ""), out result);
            }
            // These families become Harvest directly, with the parsed radius and the spoken flag.
            if (family == "Wood" || family == "CopperOre" || family == "IronScrap")
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Harvest, amount, family, null, radius, spoken));
                return true;
            }
            // Stone and flint go through ExactGatherParser, and only a Local-scope result is
            // accepted. The radius is appended when one was given.
            string item = family == "Stone" ? "камня" : "кремня";
            // Example: "набери 10 камня в радиусе 15 м" is rebuilt as "собери 10 камня в радиусе
            // 15 м".
            string canonicalTargeted = "собери " + amount.ToString(CultureInfo.InvariantCulture) + " " + item + (radiusText.Length > 0 ? " в радиусе " + radiusText + " м" : "");
            TargetGatherParseResult targeted = ExactGatherParser.Parse(canonicalTargeted);
            // The intent takes units and prefab from the parsed request and carries the request
            // itself, with radius and spoken left at 0 and false.
            if (targeted.Matched && targeted.Success && targeted.Request.Scope == TargetGatherScope.Nearby)
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.TargetGather, targeted.Request.MaximumUnits, targeted.Request.CanonicalPrefab, targeted.Request, 0, false));
                return true;
            }
            // Any other ExactGatherParser outcome leaves the phrase unaccepted here.
            return false;
        }

        /// <summary>
        /// Per-language bundle of word matchers, so TryParse runs the same steps for Russian and
        /// English.
        /// </summary>
        private sealed class Lexicon
        {
            internal Regex Verbs;
            internal Regex ChopVerbs;
            internal Regex Blockers;
            internal Regex OtherActions;
            internal Regex Wood;
            internal Regex Stone;
            internal Regex Flint;
            internal Regex Copper;
            internal Regex Iron;
            internal Regex TinOre;
            internal Regex TinWord;
            internal Regex DigVerbs;
            internal Regex Berries;
            internal Regex Chest;
            internal Regex Connectors;
            internal Regex Place;
            internal Regex Radius;
        }
    }
}
