/*
 * Turns an owner's lower-cased order about keeping a crafted stock into a GatherLimitSet dialogue
 * intent, with the action and the item words packed into one resource string and the amount
 * carried separately. TryParse strips punctuation and converts spoken numbers to digits, then
 * splits the order into 2 to 14 tokens. It tries the fixed listing questions first, then the
 * Russian grammar, then the English one. Each grammar looks for a stop or cancel opening and hands
 * it to its stop routine, and otherwise reads a keep order through the set path. Every path that
 * names an item goes through Item, and the word sets at the end are read-only and shared by all
 * calls.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The owner orders a craft stock in ordinary words: "держи в запасе 50 стрел", "перестань держать запас
    // шипов", "что держишь в запасе".
    //
    // The intent rides the existing dialogue packages: kind GatherLimitSet, and one resource
    // "keep|<action>|<text>", the text capped at 160 characters. TryUnpack is the entry point: a resource
    // without the prefix is never keep wording, an unknown action never parses, and a text over the cap
    // never parses.
    public static class KeepStockPhraseParser
    {
        /// <summary>
        /// Doubles as the prefix of the packed resource and as the English verb "keep", which
        /// English compares against it; ActionStop is likewise compared as the word "stop".
        /// </summary>
        public const string Direction = "keep";
        public const string ActionSet = "set";
        public const string ActionStop = "stop";
        public const string ActionList = "list";
        public const string ActionAsk = "ask";
        public const string All = "*";

        /// <summary>
        /// One cap used three times: on the cleaned order in TryParse, on the packed phrase in
        /// TryUnpack, and on the joined item words in Item.
        /// </summary>
        public const int MaximumTextCharacters = 160;
        /// <summary>
        /// Counted after Item drops English filler words, so "the some arrows" counts one word.
        /// </summary>
        public const int MaximumItemTokens = 5;

        /// <summary>
        /// The phrase is not escaped; TryUnpack splits into at most three parts, so a '|' inside
        /// the phrase stays part of the phrase.
        /// </summary>
        public static string Pack(string action, string phrase)
        {
            return $"{Direction}|{action}|{phrase}";
        }

        public static bool TryUnpack(string resource, out string action, out string phrase)
        {
            // On every failure both outputs are empty strings, never null.
            action = phrase = "";
            if (string.IsNullOrEmpty(resource))
            {
                return false;
            }
            // With a count of 3 the third part keeps any further '|'; for example "keep|set|a|b"
            // gives action "set" and phrase "a|b".
            var parts = resource.Split(new[] { '|' }, 3);
            if (parts.Length != 3 || parts[0] != Direction)
            {
                return false;
            }
            if (parts[1] != ActionSet && parts[1] != ActionStop && parts[1] != ActionList && parts[1] != ActionAsk)
            {
                return false;
            }
            // An empty phrase never unpacks; listing orders pack All ("*"), so they still pass
            // this check.
            if (parts[2].Length == 0 || parts[2].Length > MaximumTextCharacters)
            {
                return false;
            }
            action = parts[1];
            phrase = parts[2];
            return true;
        }

        // normalized is the owner's order in lower case. Numbers may be digits or spoken numerals, which are
        // turned into digits before tokenizing. A stopping order names a stock to forget; a set order names
        // an amount.
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            // The raw order may be up to 320 characters, because the replacements below can only
            // shorten it or keep its length; only the cleaned text must fit the 160-character cap.
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 320)
            {
                return false;
            }
            // Quotes, commas, '!' and '?' become spaces so "что держишь в запасе?" still matches
            // exactly, and 'ё' is folded to 'е' before any word-set lookup.
            var text = normalized
                .Replace("«", " ").Replace("»", " ").Replace("\"", " ").Replace("“", " ").Replace("”", " ")
                .Replace(",", " ").Replace("!", " ").Replace("?", " ").Replace("ё", "е").Trim();
            if (text.Length == 0 || text.Length > MaximumTextCharacters)
            {
                return false;
            }
            // English numerals are converted before Russian ones, so both grammars see digits, for
            // example "50" in place of a spoken fifty.
            text = SpokenNumbers.ToDigits(SpokenNumbers.ToDigitsEnglish(text, true), true);
            // Splitting only on spaces with empty entries removed collapses the runs of spaces
            // left by the punctuation replacements.
            var t = text.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            // A one-word order such as "держи" never parses, and neither does a very long
            // sentence.
            if (t.Length < 2 || t.Length > 14)
            {
                return false;
            }
            // The listing check runs before the grammars and yields the list action with amount 0
            // and phrase "*".
            if (List(t))
            {
                result = Parsed(ActionList, 0, All);
                return true;
            }
            return Russian(t, out result) || English(t, out result);
        }

        /// <summary>
        /// The amount travels in the intent, and the action and phrase travel in the packed
        /// resource; the remaining intent arguments are always null, 0 and false.
        /// </summary>
        private static DialogueParseResult Parsed(string action, int amount, string phrase)
        {
            return DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.GatherLimitSet, amount,
                Pack(action, phrase), null, 0, false));
        }

        /// <summary>
        /// Matches only a whole order equal to one of these sentences, after cleaning; an extra
        /// word such as "пожалуйста" makes it miss.
        /// </summary>
        private static bool List(string[] t)
        {
            switch (string.Join(" ", t))
            {
                case "что держишь в запасе":
                case "какие запасы держишь":
                case "что держать в запасе":
                case "что ты держишь в запасе":
                case "какие запасы ты держишь":
                case "что держишь про запас":
                case "что ты держишь про запас":
                case "what do you keep stocked":
                case "что у тебя в запасе по заказу":
                case "what are you keeping in stock":
                case "what stock orders do you have":
                case "какие у тебя заказы на запас":
                case "what are you keeping stocked":
                case "what do you keep in stock":
                case "list stock orders":
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Checks stop forms in a fixed order before any set form. "перестань держать ..." stops
        /// from the third token, "не держи [больше] ..." stops only if a place is named, and a
        /// cancel verb with "запас" or "заказ на запас" stops in cancel form. Otherwise it reads an
        /// optional "всегда", either "пусть [всегда] будет [всегда]" or a keep verb with an
        /// optional "всегда", and then the set path.
        /// </summary>
        private static bool Russian(string[] t, out DialogueParseResult result)
        {
            result = default;
            int i = 0;
            // Example "перестань держать запас шипов": RussianStop starts at "запас", takes it as
            // the place, and stops the item "шипов".
            if (RuStopVerb.Contains(t[0]) && t.Length >= 2 && RuKeepInfinitive.Contains(t[1]))
            {
                return RussianStop(t, 2, out result);
            }
            if (t[0] == "не" && t.Length >= 3 && RuKeep.Contains(t[1]))
            {
                // "больше" is skipped here because Item would otherwise reject it as a word from
                // RuOther.
                return RussianStop(t, t[2] == "больше" ? 3 : 2, out result, needsPlace: true);
            }
            if (RuCancel.Contains(t[0]) && t.Length >= 3)
            {
                // && binds tighter than ||, so this reads as "запас", or the words "заказ на
                // запас" with at least one word after them; the stop starts after "запас" in both
                // cases.
                if (t[1] == "запас" || t[1] == "заказ" && t[2] == "на" && t.Length >= 5 && t[3] == "запас")
                {
                    return RussianStop(t, t[1] == "запас" ? 2 : 4, out result, cancelForm: true);
                }
            }
            // Any "всегда" marks the order as a stock order just as a named place does, so
            // RussianSet accepts it without "в запасе".
            bool always = false;
            if (RuAlways.Contains(t[i]))
            {
                always = true;
                i++;
            }
            if (i < t.Length && t[i] == "пусть")
            {
                i++;
                if (i < t.Length && RuAlways.Contains(t[i]))
                {
                    always = true;
                    i++;
                }
                if (i >= t.Length || t[i] != "будет")
                {
                    return false;
                }
                i++;
                if (i < t.Length && RuAlways.Contains(t[i]))
                {
                    always = true;
                    i++;
                }
                // The "пусть будет" form is accepted only with an amount, which RussianSet checks
                // after reading the item.
                return RussianSet(t, i, always, pustBudet: true, out result);
            }
            // Without a keep verb at this point the order is not Russian stock wording, and
            // English gets its turn.
            if (i >= t.Length || !RuKeep.Contains(t[i]))
            {
                return false;
            }
            i++;
            if (i < t.Length && RuAlways.Contains(t[i]))
            {
                always = true;
                i++;
            }
            return RussianSet(t, i, always, pustBudet: false, out result);
        }

        /// <summary>
        /// marker starts as the "всегда" flag and is also set by a place phrase at the end or
        /// start, or by a leading "запас"; without it "держи стрелы" is no stock order. Example
        /// "держи в запасе 50 стрел": i starts at 1, "в запасе" moves i to 3, 50 is the amount, and
        /// the item is "стрел".
        /// </summary>
        private static bool RussianSet(string[] t, int i, bool marker, bool pustBudet, out DialogueParseResult result)
        {
            result = default;
            int end = t.Length;
            // The trailing place is stripped before the leading one, so "держи 50 стрел в запасе"
            // also gives amount 50 and item "стрел".
            if (end - i >= 2 && RuPlacePreps.Contains(t[end - 2]) && RuPlaceWords.Contains(t[end - 1]))
            {
                marker = true;
                end -= 2;
            }
            else if (end - i >= 1 && t[end - 1] == "дома")
            {
                marker = true;
                end--;
            }
            if (end - i >= 2 && RuPlacePreps.Contains(t[i]) && RuPlaceWords.Contains(t[i + 1]))
            {
                marker = true;
                i += 2;
            }
            else if (end - i >= 1 && t[i] == "запас")
            {
                marker = true;
                i++;
            }
            if (!marker)
            {
                return false;
            }
            int amount = -1;
            if (i < end && Number(t[i], out int number))
            {
                amount = number;
                i++;
            }
            // A count word is skipped only right after the place or amount, for example "держи про
            // запас 30 штук стрел".
            if (i < end && RuCount.Contains(t[i]))
            {
                i++;
            }
            // A trailing number is taken only if at least one item word stays, so "держи в запасе
            // стрелы 30" gives 30 and "стрелы", while "держи в запасе 30" uses the leading number
            // instead.
            if (amount < 0 && end - i >= 2 && Number(t[end - 1], out int trailing))
            {
                amount = trailing;
                end--;
            }
            else if (amount < 0 && end - i >= 3 && RuCount.Contains(t[end - 1])
                     && Number(t[end - 2], out int countTrailing))
            {
                amount = countTrailing;
                end -= 2;
            }
            // Item rejects the whole order if any connector or word of another order is left, so
            // "держи в запасе 50 стрел и 20 шипов" fails on "и".
            if (!Item(t, i, end, RuOther, out string phrase))
            {
                return false;
            }
            if (pustBudet && amount < 0)
            {
                return false;
            }
            // With no number the owner named only the item, so the ask action carries it with
            // amount 0.
            result = amount < 0 ? Parsed(ActionAsk, 0, phrase) : Parsed(ActionSet, amount, phrase);
            return true;
        }

        /// <summary>
        /// needsPlace is set by the "не держи" form and cancelForm by the cancel verbs; cancel form
        /// has already consumed "запас", so it skips the leading place checks and never treats an
        /// empty rest as "stop all".
        /// </summary>
        private static bool RussianStop(string[] t, int i, out DialogueParseResult result, bool needsPlace = false,
            bool cancelForm = false)
        {
            result = default;
            int end = t.Length;
            bool place = false;
            // Tail place is either a preposition with a place word or "из/изо запаса/запасов", as
            // in "перестань держать стрелы из запаса".
            if (end - i >= 2 && RuPlacePreps.Contains(t[end - 2]) && RuPlaceWords.Contains(t[end - 1]))
            {
                place = true;
                end -= 2;
            }
            else if (end - i >= 2 && (t[end - 2] == "из" || t[end - 2] == "изо") &&
                     (t[end - 1] == "запаса" || t[end - 1] == "запасов"))
            {
                place = true;
                end -= 2;
            }
            if (!cancelForm && end - i >= 2 && RuPlacePreps.Contains(t[i]) && RuPlaceWords.Contains(t[i + 1]))
            {
                place = true;
                i += 2;
            }
            else if (!cancelForm && end - i >= 1 && t[i] == "запас")
            {
                place = true;
                i++;
            }
            if (needsPlace && !place)
            {
                return false;
            }
            // Stops everything on "все", "ничего" or "запасы" alone, or on an all-word followed by
            // "запасы", such as "хватит держать все запасы".
            if (end - i == 1 && RuAllWords.Contains(t[i]) || end - i == 2 && RuAllWords.Contains(t[i]) && t[i + 1] == "запасы")
            {
                result = Parsed(ActionStop, 0, All);
                return true;
            }
            // Example "не держи в запасе": the tail place leaves nothing between start and end, so
            // every stock order stops.
            if (end == i && place && !cancelForm)
            {
                result = Parsed(ActionStop, 0, All);
                return true;
            }
            if (!Item(t, i, end, RuOther, out string phrase))
            {
                return false;
            }
            result = Parsed(ActionStop, 0, phrase);
            return true;
        }

        /// <summary>
        /// Stop forms are read first: "stop keeping/stocking", "no longer keep" (which needs a
        /// stock word at the end), and cancel, drop or remove with "stock" or "the stock order".
        /// Otherwise the set form is an optional "always", then "keep" or "have", and it still
        /// needs a stock marker before an amount and item are read.
        /// </summary>
        private static bool English(string[] t, out DialogueParseResult result)
        {
            result = default;
            int i = 0;
            if (t[0] == ActionStop && t.Length >= 2 && t[1] == "keeping" || t[0] == ActionStop && t.Length >= 2 && t[1] == "stocking")
            {
                return EnglishStop(t, 2, out result);
            }
            if (t[0] == "no" && t.Length >= 3 && t[1] == "longer" && t[2] == Direction)
            {
                return EnglishStop(t, 3, out result, needsPlace: true);
            }
            if (t[0] == "cancel" || t[0] == "drop" || t[0] == "remove")
            {
                if (t.Length >= 3 && (t[1] == "the" ? t.Length >= 4 && t[2] == "stock" && t[3] == "order"
                    : t[1] == "stock"))
                {
                    // The start index skips "the stock order", "stock order" or "stock", then one
                    // "for"; "for" must be skipped because Item rejects it. Example "cancel stock
                    // order for arrows" starts at 4 and stops "arrows".
                    int from = t[1] == "the" ? 4 : t.Length >= 3 && t[2] == "order" ? 3 : 2;
                    if (from < t.Length && t[from] == "for")
                    {
                        from++;
                    }
                    return EnglishStop(t, from, out result, cancelForm: true);
                }
            }
            bool always = false;
            if (t[i] == "always")
            {
                always = true;
                i++;
            }
            if (i >= t.Length || t[i] != Direction && t[i] != "have")
            {
                return false;
            }
            // "have" alone is no order: it needs "always" before it.
            if (t[i] == "have" && !always)
            {
                return false;
            }
            i++;
            int end = t.Length;
            // "a stock of", "a supply of" or "a reserve of" after the verb counts as the marker,
            // as in "keep a stock of 30 arrows".
            if (end - i >= 3 && t[i] == "a" && (t[i + 1] == "stock" || t[i + 1] == "supply" || t[i + 1] == "reserve")
                && t[i + 2] == "of")
            {
                always = true;
                i += 3;
            }
            // Only one of these trailing place phrases is stripped, and a final "always" is
            // checked after it.
            if (end - i >= 1 && EnStocked.Contains(t[end - 1]))
            {
                always = true;
                end--;
            }
            else if (end - i >= 2 && (t[end - 2] == "in" && (t[end - 1] == "stock" || t[end - 1] == "reserve"
                     || t[end - 1] == "storage")
                     || t[end - 2] == "at" && t[end - 1] == "home" || t[end - 2] == "on" && t[end - 1] == "hand"))
            {
                always = true;
                end -= 2;
            }
            else if (end - i >= 3 && t[end - 3] == "in" && t[end - 2] == "the" && (t[end - 1] == "chest"
                     || t[end - 1] == "chests" || t[end - 1] == "storage"))
            {
                always = true;
                end -= 3;
            }
            if (end - i >= 1 && t[end - 1] == "always")
            {
                always = true;
                end--;
            }
            // Without any marker "keep 50 arrows" is not an order here and the parse fails.
            if (!always)
            {
                return false;
            }
            int amount = -1;
            if (i < end && Number(t[i], out int number))
            {
                amount = number;
                i++;
            }
            // Example "keep 20 of the arrows in stock": "in stock" is stripped, 20 is the amount,
            // "of" is skipped, and Item drops "the", leaving "arrows".
            if (i < end && t[i] == "of")
            {
                i++;
            }
            if (!Item(t, i, end, EnOther, out string phrase))
            {
                return false;
            }
            result = amount < 0 ? Parsed(ActionAsk, 0, phrase) : Parsed(ActionSet, amount, phrase);
            return true;
        }

        /// <summary>
        /// "whole" records a trailing "stocked", "stockpiled", "handy", "in stock" or "in reserve".
        /// A final "anymore" or "now" is dropped after that check, so "stop keeping arrows anymore"
        /// stops "arrows".
        /// </summary>
        private static bool EnglishStop(string[] t, int i, out DialogueParseResult result, bool needsPlace = false,
            bool cancelForm = false)
        {
            result = default;
            int end = t.Length;
            bool whole = false;
            if (end - i >= 1 && EnStocked.Contains(t[end - 1]))
            {
                whole = true;
                end--;
            }
            else if (end - i >= 2 && t[end - 2] == "in" && (t[end - 1] == "stock" || t[end - 1] == "reserve"))
            {
                whole = true;
                end -= 2;
            }
            if (end - i >= 1 && (t[end - 1] == "anymore" || t[end - 1] == "now"))
            {
                end--;
            }
            if (needsPlace && !whole)
            {
                return false;
            }
            // A single word such as "everything" or "stock" stops all orders, except in cancel
            // form, where it is read as an item name.
            if (end - i == 1 && EnAllWords.Contains(t[i]) && !cancelForm)
            {
                result = Parsed(ActionStop, 0, All);
                return true;
            }
            if (!Item(t, i, end, EnOther, out string phrase))
            {
                return false;
            }
            result = Parsed(ActionStop, 0, phrase);
            return true;
        }

        /// <summary>
        /// Accepts only plain ASCII digits, one to six of them, so the value is 0 to 999999 and
        /// cannot overflow int; a sign, a decimal point or a seventh digit fails. Zero passes this
        /// check, so a range check must happen elsewhere.
        /// </summary>
        private static bool Number(string token, out int value)
        {
            value = 0;
            if (token.Length == 0 || token.Length > 6)
            {
                return false;
            }
            foreach (var c in token)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            value = int.Parse(token, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }

        // The item words are the owner's own: anything not on the reviewed words is kept, bounded by the
        // token cap and the text cap. Numbers are never item words; English filler words are skipped.
        private static bool Item(string[] t, int i, int end, HashSet<string> other, out string item)
        {
            item = "";
            var words = new List<string>();
            for (int n = i; n < end; n++)
            {
                var token = t[n];
                // The reference check lets English drop filler words while Russian keeps every
                // token.
                if (other == EnOther && EnFiller.Contains(token))
                {
                    continue;
                }
                // A number inside the item span, a word from the given reject set, or a token over
                // 40 characters rejects the whole order rather than being skipped.
                if (other.Contains(token) || Number(token, out _) || token.Length > 40)
                {
                    return false;
                }
                words.Add(token);
            }
            // The item needs one to five words; an order that is all filler words, such as "keep
            // the stocked", fails here.
            if (words.Count == 0 || words.Count > MaximumItemTokens)
            {
                return false;
            }
            item = string.Join(" ", words);
            return item.Length <= MaximumTextCharacters;
        }

        private static readonly HashSet<string> RuKeep = new HashSet<string>(StringComparer.Ordinal)
        {
            "держи", "держите", "храни", "храните", "поддерживай", "поддерживайте", "сохраняй", "сохраняйте"
        };
        private static readonly HashSet<string> RuStopVerb = new HashSet<string>(StringComparer.Ordinal)
        {
            "перестань", "перестаньте", "прекрати", "прекратите", "хватит",
            "брось", "бросьте",
        };
        private static readonly HashSet<string> RuKeepInfinitive = new HashSet<string>(StringComparer.Ordinal)
        {
            "держать", "хранить", "поддерживать", "пополнять"
        };
        private static readonly HashSet<string> RuCancel = new HashSet<string>(StringComparer.Ordinal)
        {
            "отмени", "отмените", "убери", "уберите", "сними", "снимите"
        };
        private static readonly HashSet<string> RuAlways = new HashSet<string>(StringComparer.Ordinal)
        {
            "всегда", "постоянно"
        };
        /// <summary>
        /// Checked only in RussianStop, where a lone word or a word followed by "запасы" means
        /// every stock order.
        /// </summary>
        private static readonly HashSet<string> RuAllWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "все", "всё", "всех", "запасы", "ничего"
        };
        private static readonly HashSet<string> RuCount = new HashSet<string>(StringComparer.Ordinal)
        {
            "шт", "штук", "штуки", "штука"
        };
        /// <summary>
        /// Used together with RuPlacePreps as a two-word place such as "в запасе" or "про запас";
        /// "дома" is also accepted alone at the end by RussianSet.
        /// </summary>
        private static readonly HashSet<string> RuPlaceWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "запасе", "сундуках", "сундуке", "сундуки", "складе", "хранилище", "дома", "базе", "запас"
        };
        private static readonly HashSet<string> RuPlacePreps = new HashSet<string>(StringComparer.Ordinal)
        {
            "в", "во", "на", "у", "про"
        };
        /// <summary>
        /// Connectors and words from other orders: any of these inside the item span makes Item
        /// reject the whole order, which keeps compound or unrelated orders from being read as
        /// stock orders.
        /// </summary>
        private static readonly HashSet<string> RuOther = new HashSet<string>(StringComparer.Ordinal)
        {
            "и", "потом", "затем", "а", "но", "или", "когда", "пока", "после", "тогда", "если", "не", "больше",
            "меньше", "максимум", "более", "до", "для", "из", "с", "со", "к", "от", "за", "по", "мне", "меня",
            "те" + "бя", "себя", "себе", "дистанцию", "позицию", "оборону", "точку", "рядом", "сзади", "позади"
        };
        private static readonly HashSet<string> EnStocked = new HashSet<string>(StringComparer.Ordinal)
        {
            "stocked", "stockpiled", "handy"
        };
        /// <summary>
        /// Read only by EnglishStop; "stock" here lets "stop keeping stock" mean every order.
        /// </summary>
        private static readonly HashSet<string> EnAllWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "anything", "everything", "all", "stock", "stocks"
        };
        private static readonly HashSet<string> EnFiller = new HashSet<string>(StringComparer.Ordinal)
        {
            "the", "of", "some", "please", "pls"
        };
        /// <summary>
        /// Plays the role of RuOther for English, and its identity also tells Item to skip EnFiller
        /// words.
        /// </summary>
        private static readonly HashSet<string> EnOther = new HashSet<string>(StringComparer.Ordinal)
        {
            "and", "then", "also", "or", "but", "while", "if", "when", "until", "at", "most", "least",
            "max", "maximum", "no", "more", "than", "not", "dont", "don't", "away", "behind",
            "distance", "quiet", "going", "working", "smelting", "burning", "me", "you", "it", "them",
            "from", "to", "into", "out", "for", "with"
        };
    }
}
