/*
 * Reads one short player sentence, in Russian or English, about trading and turns it into a
 * TradePhrase. The sentence may be a wallet question, a question about where a trader is, a
 * question about Hildir's chest quests, a request for buying advice, an allowance or denial to
 * sell valuables, or a single purchase. TryParse normalizes the text and tries one anchored
 * pattern after another; the first that matches decides the kind. Goods fills the item lists for
 * the sell kinds. Apply then folds an allowance or denial into a new copy of an existing
 * SellPermission.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // What the player asked about trading.
    public sealed class TradePhrase
    {
        /// <summary>
        /// Set only by TryParse or Goods; Goods resets it to None when it finds no goods at all.
        /// </summary>
        public TradePhraseKind Kind;
        /// <summary>
        /// Prefab name from the Wares table or the caller's resolver; it stays "" when neither
        /// knows the words, even though the phrase is still a Buy.
        /// </summary>
        public string Item = "";
        // the name as the player said it, for the error lines
        public string Words = "";
        /// <summary>
        /// Trader name from TraderCatalog.FromWords, or "Hildir" for the quest question; "" when no
        /// trader is named.
        /// </summary>
        public string Trader = "";
        /// <summary>
        /// Only a purchase changes this, and TryParse accepts only 1 to 1000.
        /// </summary>
        public int Amount = 1;
        /// <summary>
        /// Set when a goods piece is one of AllWords, or when a denial names no goods.
        /// </summary>
        public bool AllValuables;
        /// <summary>
        /// Valuable prefab names with no duplicates, because Goods checks Contains before adding.
        /// </summary>
        public List<string> Items = new List<string>();
        /// <summary>
        /// Prefab names from the part after "кроме", "except" or "but not" in an allowance.
        /// </summary>
        public List<string> Except = new List<string>();
        /// <summary>
        /// Pieces that are not valuables; a single entry makes Apply leave the permission
        /// unchanged.
        /// </summary>
        public List<string> Refused = new List<string>();
    }

    public static class TradePhraseParser
    {
        /// <summary>
        /// Longer text is rejected before it is normalized, together with any text holding a
        /// newline or ';'.
        /// </summary>
        public const int MaximumLength = 200;

        // lower case, "ё" as "е", punctuation as spaces, single spaces
        public static string Normalize(string text)
        {
            if (text == null) return "";
            var sb = new StringBuilder(text.Length);
            // Example: "Где Хильдир?!" becomes "где хильдир". An apostrophe turns into a space, so
            // "don't" reads as "don t", which is why the patterns spell it that way.
            string lower = text.ToLowerInvariant().Replace('ё', 'е');
            foreach (char ch in lower)
                sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : ' ');
            // Runs of spaces left by removed punctuation collapse to one space, so Split(' ') in
            // TryParse yields no empty words except for an empty string.
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Checks run in a fixed order, and the first pattern that matches decides the kind. Every
        /// pattern is anchored with \A and \z, so the whole normalized sentence has to fit.
        /// </summary>
        public static bool TryParse(string text, Func<string, string> resolveItem, out TradePhrase phrase)
        {
            phrase = new TradePhrase();
            if (text == null || text.Length > MaximumLength || text.IndexOf('\n') >= 0 || text.IndexOf(';') >= 0)
                return false;
            string norm = Normalize(text);
            if (norm.Length == 0) return false;
            // Word list used only by the Hildir check, which looks for words anywhere in the
            // sentence.
            string[] word = norm.Split(' ');

            if (Regex.IsMatch(norm, @"\A(?:сколько (?:у (?:тебя|нас) )?(?:монет|денег|золота)(?: у (?:тебя|нас))?|how many coins(?: do (?:you|we) have)?|кошелек|покажи кошелек)\z"))
            {
                phrase.Kind = TradePhraseKind.Coins;
                return true;
            }

            // Matches only when the words after the question name a trader and number at most
            // four; otherwise the sentence falls through to the later patterns.
            Match m = Regex.Match(norm, @"\A(?:где|где найти|где искать|где живет|где стоит|где сейчас|where is|where s|where can i find|where to find) (?<rest>.+)\z");
            if (m.Success)
            {
                string[] rest = m.Groups["rest"].Value.Split(' ');
                string asked = TraderCatalog.FromWords(rest);
                if (asked != null && rest.Length <= 4)
                {
                    phrase.Kind = TradePhraseKind.WhereTrader;
                    phrase.Trader = asked;
                    return true;
                }
            }

            // Hildir's chests: a sentence naming her together with a quest or a chest
            if ((word.Contains("хильдир") || word.Contains("хилдир") || word.Contains("hildir")) &&
                word.Any(w => w == "квест" || w == "квесты" || w == "задание" || w == "задания" ||
                              w == "поручение" || w == "сундук" || w == "сундуки" || w == "сундука" ||
                              w == "сундуков" || w == "сундуками" || w == "сундуке" ||
                              w == "quest" || w == "quests" || w == "chest" || w == "chests"))
            {
                // Matches before the advice, sell and buy patterns, so any sentence naming Hildir
                // together with a quest or chest word becomes this kind, even one that also asks
                // to buy.
                phrase.Kind = TradePhraseKind.HildirQuest;
                phrase.Trader = "Hildir";
                return true;
            }

            // The trader after "у" or "from" is optional; without it the advice is general and
            // Trader stays "".
            m = Regex.Match(norm, @"\A(?:что (?:стоит |можно |нужно |надо |полезного )?(?:купить|брать|взять)|what (?:should (?:we|i) |to )?buy)(?: (?:у|from) (?<trader>.+))?\z");
            if (m.Success)
            {
                phrase.Kind = TradePhraseKind.Advice;
                phrase.Trader = m.Groups["trader"].Success
                    ? TraderCatalog.FromWords(m.Groups["trader"].Value.Split(' ')) ?? ""
                    : "";
                // A named trader that the catalog does not know rejects the sentence instead of
                // giving general advice.
                if (m.Groups["trader"].Success && phrase.Trader.Length == 0)
                {
                    phrase = new TradePhrase();
                    return false;
                }
                return true;
            }

            // a sentence about selling that holds a number is not read here
            if (Regex.IsMatch(norm, @"\A(?:не )?(?:продай|продавай|продать|продавать|можешь|можно|разрешаю|запрещаю|sell|don t|dont|do not|stop|you|allow)\b.*\d"))
                return false;
            // a denial, with or without the goods it names
            m = Regex.Match(norm, @"\A(?:не продавай|не продавать|запрещаю продавать|не смей продавать|don t sell|dont sell|do not sell|stop selling)(?: (?<rest>.+))?\z");
            // Reached only when the earlier digit check has not matched. A digit after a sell or
            // allow opener, as in "продай 5 рубинов", returns false before this point.
            if (m.Success)
            {
                phrase.Kind = TradePhraseKind.ForbidSell;
                if (!m.Groups["rest"].Success)
                {
                    phrase.AllValuables = true; // forbidding everything has no names to read
                    return true;
                }
                // Goods returns false when the rest holds no piece at all, for example when it is
                // only "и".
                return Goods(m.Groups["rest"].Value, phrase);
            }
            m = Regex.Match(norm, @"\A(?:можешь продавать|можно продавать|разрешаю продавать|разрешаю продать|продавай|продай|продать|you may sell|you can sell|allow selling|sell) (?<rest>.+)\z");
            if (m.Success)
            {
                phrase.Kind = TradePhraseKind.AllowSell;
                string rest = m.Groups["rest"].Value;
                // The lazy goods group splits at the first "кроме", "except" or "but not".
                // Example: "продавай ценности кроме рубинов" gives goods "ценности" (AllValuables)
                // and the exception "рубинов" (Ruby, in Except).
                Match exception = Regex.Match(rest, @"\A(?<goods>.+?) (?:кроме|except|but not) (?<except>.+)\z");
                if (exception.Success)
                {
                    if (!Goods(exception.Groups["goods"].Value, phrase)) return false;
                    var names = new TradePhrase();
                    // An exception part that names the whole list, or that yields nothing, rejects
                    // the whole sentence.
                    if (!Goods(exception.Groups["except"].Value, names) || names.AllValuables)
                    {
                        phrase = new TradePhrase();
                        return false;
                    }
                    phrase.Except.AddRange(names.Items);
                    // Unknown exception words are carried into Refused, so Apply ignores the whole
                    // phrase.
                    phrase.Refused.AddRange(names.Refused);
                    return true;
                }
                return Goods(rest, phrase);
            }

            m = Regex.Match(norm, @"\A(?:купи|купить|покупай|прикупи|buy)(?: (?:мне|нам|me|us|the|a))? (?<rest>.+)\z");
            if (m.Success)
            {
                // Any word starting with "пачк", "pack" or "монет", or any of "budget", "до" or
                // "coins", makes TryParse return false.
                List<string> tokens = m.Groups["rest"].Value.Split(' ').ToList();
                // pack orders and budgets are not a single purchase
                if (tokens.Any(w => w.StartsWith("пачк", StringComparison.Ordinal) || w.StartsWith("pack", StringComparison.Ordinal) || w == "budget" || w == "до" || w.StartsWith("монет", StringComparison.Ordinal) || w == "coins"))
                    return false;
                // the ware may be followed by "у купца"/"у Сигрун": strip the trader first
                for (int i = tokens.Count - 2; i >= 0; i--)
                {
                    // The scan runs from the second-to-last word backwards, so the preposition
                    // always has at least one word after it. Every word after the preposition must
                    // be a trader word or one of TraderAdjectives, and together they must name a
                    // trader. The preposition and those words are then cut off.
                    if (tokens[i] != "у" && tokens[i] != "from" && tokens[i] != "at") continue;
                    if (!tokens.Skip(i + 1).All(w => TraderCatalog.IsTraderWord(w) || TraderAdjectives.Contains(w))) continue;
                    if (TraderCatalog.FromWords(tokens.Skip(i + 1)) == null) continue;
                    phrase.Trader = TraderCatalog.FromWords(tokens.Skip(i + 1));
                    tokens.RemoveRange(i, tokens.Count - i);
                    break;
                }
                // amount in front ("5 яиц") or behind

                int amount = 1;
                // "штук" is dropped only when another word would still remain, and before the
                // number is read, so "яйцо 10 штук" leaves the trailing "10".
                if (tokens.Count > 1 && (tokens[tokens.Count - 1] == "штук" || tokens[tokens.Count - 1] == "шт" || tokens[tokens.Count - 1] == "штуки"))
                    tokens.RemoveAt(tokens.Count - 1);
                // A number in front wins over one at the end, and a number is read only when
                // another word remains. Example: "купи 3 наживки" gives amount 3 and words
                // "наживки", which map to FishingBait. A lone "купи 5" keeps "5" as the ware
                // words.
                if (tokens.Count > 1 && Number(tokens[0], out int front)) { amount = front; tokens.RemoveAt(0); }
                else if (tokens.Count > 1 && Number(tokens[tokens.Count - 1], out int back)) { amount = back; tokens.RemoveAt(tokens.Count - 1); }
                // Amount 0 or any amount above 1000 rejects the purchase.
                if (tokens.Count == 0 || amount < 1 || amount > 1000) return false;
                string words = string.Join(" ", tokens);
                phrase.Kind = TradePhraseKind.Buy;
                phrase.Amount = amount;
                phrase.Words = words;
                // The fixed table is tried first, then the resolver; the result is "" when neither
                // matches.
                phrase.Item = Lookup(Wares, words) ?? Resolve(resolveItem, words) ?? "";
                return true;
            }
            return false;
        }

        static bool Number(string word, out int n)
        {
            // NumberStyles.None accepts digits only, so "-5" or "1,000" stays a word, and a value
            // beyond int range fails.
            return int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out n);
        }

        static KeyValuePair<string, string> W(string spoken, string prefab) { return new KeyValuePair<string, string>(spoken, prefab); }

        /// <summary>
        /// Keys must equal the whole normalized ware words. There is no stemming, so each accepted
        /// inflection is listed separately, and a form that is not listed goes to the resolver.
        /// </summary>
        static readonly KeyValuePair<string, string>[] Wares = new[]
        {
            W("пояс силы", "BeltStrength"), W("пояс", "BeltStrength"), W("мегингьорд", "BeltStrength"),
            W("мегингьерд", "BeltStrength"), W("megingjord", "BeltStrength"), W("belt of strength", "BeltStrength"), W("strength belt", "BeltStrength"), W("belt", "BeltStrength"),
            W("удочку", "FishingRod"), W("удочка", "FishingRod"), W("удочки", "FishingRod"), W("fishing rod", "FishingRod"), W("rod", "FishingRod"),
            W("наживку", "FishingBait"), W("наживка", "FishingBait"), W("наживки", "FishingBait"), W("приманку", "FishingBait"), W("fishing bait", "FishingBait"), W("bait", "FishingBait"),
            W("венец двергов", "HelmetDverger"), W("венец", "HelmetDverger"), W("обруч двергов", "HelmetDverger"), W("дверговский венец", "HelmetDverger"),
            W("dverger circlet", "HelmetDverger"), W("circlet", "HelmetDverger"),
            W("праздничный колпак", "HelmetYule"), W("колпак", "HelmetYule"), W("новогоднюю шапку", "HelmetYule"), W("новогодний колпак", "HelmetYule"), W("yule hat", "HelmetYule"),
            W("обручи для бочек", "BarrelRings"), W("обручи", "BarrelRings"), W("barrel rings", "BarrelRings"),
            W("яйцо", "ChickenEgg"), W("яйца", "ChickenEgg"), W("куриное яйцо", "ChickenEgg"), W("chicken egg", "ChickenEgg"), W("egg", "ChickenEgg"),
            W("громовой камень", "Thunderstone"), W("thunderstone", "Thunderstone"),
            W("плоть имира", "YmirRemains"), W("ymir flesh", "YmirRemains"), W("ymir remains", "YmirRemains"),
            W("косовище", "ScytheHandle"), W("рукоять косы", "ScytheHandle"), W("scythe handle", "ScytheHandle"),
            W("фитиль", "CandleWick"), W("фитили", "CandleWick"), W("свечной фитиль", "CandleWick"), W("candle wick", "CandleWick")
        };

        /// <summary>
        /// Matched the same exact way by Goods; the values are the prefab names stored in Items and
        /// Except.
        /// </summary>
        static readonly KeyValuePair<string, string>[] ValuableWords = new[]
        {
            W("янтарь", "Amber"), W("янтаря", "Amber"), W("amber", "Amber"),
            W("янтарный жемчуг", "AmberPearl"), W("янтарные жемчужины", "AmberPearl"), W("жемчуг", "AmberPearl"), W("жемчужины", "AmberPearl"), W("жемчужину", "AmberPearl"), W("amber pearls", "AmberPearl"), W("amber pearl", "AmberPearl"), W("pearls", "AmberPearl"), W("pearl", "AmberPearl"),
            W("рубины", "Ruby"), W("рубин", "Ruby"), W("рубинов", "Ruby"), W("rubies", "Ruby"), W("ruby", "Ruby"),
            W("серебряное колье", "SilverNecklace"), W("серебряные колье", "SilverNecklace"), W("колье", "SilverNecklace"), W("ожерелья", "SilverNecklace"), W("ожерелье", "SilverNecklace"), W("silver necklaces", "SilverNecklace"), W("silver necklace", "SilverNecklace"), W("necklaces", "SilverNecklace"), W("necklace", "SilverNecklace"),
            W("древние монеты", "AncientCoin"), W("древнюю монету", "AncientCoin"), W("ancient coins", "AncientCoin"),
            W("драумикс", "AncientGemstoneBlack"), W("гримварн", "AncientGemstoneGreen"), W("солрит", "AncientGemstoneOrange"), W("вейдрис", "AncientGemstonePurple")
        };

        // the words that stand for the whole list
        static readonly string[] AllWords = { "ценности", "драгоценности", "сокровища", "все ценности", "всё ценное", "все ценное", "ценное", "valuables", "all valuables", "treasure", "treasures" };
        /// <summary>
        /// Lets a trailing trader phrase include words the catalog does not count as trader words,
        /// such as "bog" or "the".
        /// </summary>
        static readonly string[] TraderAdjectives = { "болотной", "болотная", "болотную", "bog", "the" };

        static string Lookup(KeyValuePair<string, string>[] table, string spoken)
        {
            // Linear scan by ordinal equality; the first key that matches wins.
            foreach (KeyValuePair<string, string> pair in table)
                if (pair.Key == spoken) return pair.Value;
            return null;
        }

        static string Resolve(Func<string, string> resolveItem, string spoken)
        {
            if (resolveItem == null) return null;
            // A missing resolver, an empty answer or an exception thrown by the resolver all give
            // null.
            try { string name = resolveItem(spoken); return string.IsNullOrEmpty(name) ? null : name; }
            catch (Exception) { return null; }
        }

        // items, valuable words and the rest, which the companion will not sell
        static bool Goods(string text, TradePhrase phrase)
        {
            // Padding with spaces lets a conjunction at the very start or end also match " и ".
            // Example: "янтарь и рубины" becomes " янтарь , рубины ", which gives Amber and Ruby.
            string split = " " + text + " ";
            // a list joined by "и", "and", "или" or "or"
            split = Regex.Replace(split, @" (?:и|а также|and|или|or) ", " , ");
            // Only one leading "все", "all", "my" or similar word is stripped, and only at the
            // start of the whole list. For example, "все рубины" is read as "рубины".
            foreach (string raw in Regex.Replace(split.Trim(), @"\A(?:все|всё|all|the|my|свои|мои) ", "").Split(','))
            {
                string piece = Regex.Replace(raw, @"\s+", " ").Trim();
                if (piece.Length == 0) continue;
                // A whole-list word does not stop the loop, so later pieces are still read.
                if (AllWords.Contains(piece)) { phrase.AllValuables = true; continue; }
                string item = Lookup(ValuableWords, piece);
                if (item != null)
                {
                    if (!phrase.Items.Contains(item)) phrase.Items.Add(item);
                }
                else phrase.Refused.Add(piece); // not a valuable
            }
            // Nothing was understood, so the kind is reset and false is returned.
            if (!phrase.AllValuables && phrase.Items.Count == 0 && phrase.Refused.Count == 0)
            {
                phrase.Kind = TradePhraseKind.None;
                return false;
            }
            return true;
        }

        // What the player may sell afterwards; unknown words never permit anything
        public static SellPermission Apply(SellPermission current, TradePhrase phrase)
        {
            // Builds a new permission and only reads current; a null current starts from an empty
            // one.
            SellPermission result = new SellPermission { AllValuables = current != null && current.AllValuables };
            if (current != null)
            {
                foreach (string item in current.Items) result.Items.Add(item);
                foreach (KeyValuePair<string, int> keep in current.Keep) result.Keep[keep.Key] = keep.Value;
            }
            // One unknown piece makes the whole phrase change nothing, so the result is a plain
            // copy.
            if (phrase.Refused.Count > 0) return result; // we understood only part: change nothing
            if (phrase.Kind == TradePhraseKind.AllowSell)
            {
                if (phrase.AllValuables) result.AllValuables = true;
                foreach (string item in phrase.Items)
                {
                    result.Items.Add(item);
                    // An allowance adds each listed item and lifts any earlier keep on it.
                    result.Keep.Remove(item); // an allowance lifts an earlier keep
                }
                // the exceptions are kept, whatever "all" added above
                foreach (string item in phrase.Except)
                {
                    // Exceptions apply after the additions, so "all except rubies" removes Ruby
                    // and keeps it with int.MaxValue.
                    result.Items.Remove(item);
                    result.Keep[item] = int.MaxValue;
                }
            }
            else if (phrase.Kind == TradePhraseKind.ForbidSell)
            {
                // a denial forbids and keeps for good
                if (phrase.AllValuables) result.Clear();
                // A denial that named everything has already cleared the result; each named item
                // is then removed and kept with int.MaxValue.
                foreach (string item in phrase.Items)
                {
                    result.Items.Remove(item);
                    result.Keep[item] = int.MaxValue;
                }
            }
            return result;
        }
    }
}
