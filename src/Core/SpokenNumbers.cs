using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A number WORD is the same number as the number, just written out, so "пять" and "5"
    /// mean one thing and must parse as one thing. Speech recognition delivers the spelled-out
    /// forms, so runs of number words are folded into digits before parsing:
    /// "сруби три сосны" parses precisely as "сруби 3 сосны".
    /// <para>
    /// A word these tables do not know passes through unchanged.
    /// </para>
    /// </summary>
    public static class SpokenNumbers
    {
        /// <summary>
        /// Folds runs of English number words into digits ("fifty four" ⇒ "54"). A line without
        /// a Latin letter is returned unchanged, and a lone "one" is kept as a word unless
        /// <paramref name="includeOne"/> is set.
        /// </summary>
        public static string ToDigitsEnglish(string text, bool includeOne = false)
        {
            // A null input becomes an empty string, and an empty one is returned as is.
            if (string.IsNullOrEmpty(text))
                return text ?? "";

            // One pass over the characters first, so a line without Latin letters never pays
            // for the English lexicon.
            var latin = false;
            foreach (var c in text)
            {
                // Only ASCII letters count, so a line with nothing but accented or Cyrillic
                // letters skips the English fold.
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z')
                {
                    latin = true;
                    break;
                }
            }

            if (!latin)
                return text;

            // Words are split on single spaces. Doubled spaces give empty words, which match no
            // number and are rejoined as they were.
            var words = text.Split(' ');
            var output = new List<string>(words.Length);
            var any = false;
            var i = 0;
            while (i < words.Length)
            {
                // A comma on the last word of a run stays on the digits, so "twenty three, go"
                // becomes "23, go" and the comma still closes the number.
                if (TryReadEnglish(words, i, includeOne, out var value, out var consumed, out var comma))
                {
                    output.Add(value.ToString(CultureInfo.InvariantCulture) + (comma ? "," : ""));
                    i += consumed;
                    any = true;
                }
                else
                {
                    output.Add(words[i]);
                    i++;
                }
            }

            // When nothing folds, the original string is returned rather than the rejoined one.
            return any ? string.Join(" ", output) : text;
        }

        /// <summary>
        /// Reads one run of English number words at <paramref name="index"/> and reports its
        /// value and the number of words it used.
        /// </summary>
        public static bool TryReadEnglish(string[] words, int index, bool includeOne, out int value, out int consumed)
            => TryReadEnglish(words, index, includeOne, out value, out consumed, out _);

        /// <summary>
        /// One run of English number words at <paramref name="index"/> — the run, not the
        /// single word, because the recognizer writes "fifty four" as often as "54".
        /// <para>
        /// Reports the word count consumed so the caller can fold the whole run, and returns
        /// <c>false</c> for an empty run or, unless <paramref name="includeOne"/> is set, for a
        /// single "one".
        /// </para>
        /// </summary>
        private static bool TryReadEnglish(string[] words, int index, bool includeOne,
            out int value, out int consumed, out bool comma)
        {
            value = 0;
            consumed = 0;
            comma = false;

            if (words == null || index < 0 || index >= words.Length)
                return false;

            var at = index;
            // Fuzzy counts are tried first and are exempt from the lone "one" rule, so "a couple"
            // is 2 even without includeOne.
            if (ReadEnglishFuzzy(words, ref at, out value, out comma))
            {
                consumed = at - index;
                return true;
            }

            at = index;
            if (!ReadEnglishRun(words, ref at, out value, out comma))
            {
                value = 0;
                comma = false;
                return false;
            }

            consumed = at - index;
            // Only a run of exactly one word equal to "one" is refused. "one hundred" consumes two
            // words and still folds to 100.
            if (!includeOne && consumed == 1 && EnglishWord(words, index, out _) == "one")
            {
                value = 0;
                consumed = 0;
                comma = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The word at <paramref name="index"/>, lower-cased, without a trailing comma, which is
        /// reported in <paramref name="comma"/>.
        /// </summary>
        private static string EnglishWord(string[] words, int index, out bool comma)
        {
            var word = words[index];
            // The length check keeps a lone "," from being read as an empty word followed by a
            // comma.
            comma = word.Length > 1 && word[word.Length - 1] == ',';
            return (comma ? word.Substring(0, word.Length - 1) : word).ToLowerInvariant();
        }

        /// <summary>
        /// Counts that are not cardinal runs: "half a hundred"/"half a thousand", and
        /// "a couple"/"a pair" (two) and "a dozen" (twelve), which also take a following "of".
        /// </summary>
        private static bool ReadEnglishFuzzy(string[] w, ref int i, out int value, out bool comma)
        {
            value = 0;
            comma = false;
            var at = i;

            var first = EnglishWord(w, at, out var firstComma);
            // A comma right after "half" or "a" ends the phrase, so no count can start there.
            if (firstComma)
                return false;

            if (first == "half")
            {
                // This needs "half a" plus one more word, with no comma after "a". For example,
                // "half a thousand" is 500.
                if (at + 2 >= w.Length || EnglishWord(w, at + 1, out var half) != "a" || half)
                    return false;
                var has = EnglishWord(w, at + 2, out var span);
                if (has != "hundred" && has != "thousand")
                    return false;
                value = has == "hundred" ? 50 : 500;
                i = at + 3;
                comma = span;
                return true;
            }

            if (first == "a" && at + 1 < w.Length)
            {
                var second = EnglishWord(w, at + 1, out var two);
                var count = second == "couple" || second == "pair" ? 2
                    : second == "dozen" ? 12
                    : 0;
                if (count == 0)
                    return false;
                at += 2;
                comma = two;
                // A following "of" is absorbed only when no comma closed the count. "a dozen of
                // logs" becomes "12 logs", while "a dozen, of" keeps its "of".
                if (!two && at < w.Length && EnglishWord(w, at, out var of) == "of")
                {
                    at++;
                    comma = of;
                }
                value = count;
                i = at;
                return true;
            }

            return false;
        }

        private static bool ReadEnglishRun(string[] w, ref int i, out int value, out bool comma)
        {
            value = 0;
            comma = false;

            var at = i;
            var thousands = 0;
            var hasThousands = false;

            var first = EnglishWord(w, at, out var firstComma);
            // "a thousand" counts as one thousand and consumes both words.
            if (first == "a" && !firstComma && at + 1 < w.Length && EnglishWord(w, at + 1, out _) == "thousand")
            {
                thousands = 1;
                at++;
                hasThousands = true;
            }
            else if (first == "thousand")
            {
                thousands = 1;
                hasThousands = true;
            }
            else
            {
                var probe = at;
                // This is a trial read: a number below a thousand followed by "thousand" becomes
                // the multiplier, so "three hundred twenty thousand five" is 320005. On failure at
                // is untouched.
                if (ReadEnglishBelow1000(w, ref probe, out var head, out var headComma)
                    && !headComma
                    && probe < w.Length
                    && EnglishWord(w, probe, out _) == "thousand")
                {
                    thousands = head;
                    at = probe;
                    hasThousands = true;
                }
            }

            // Without a thousands part the plain read starts over from i itself.
            if (!hasThousands)
                return ReadEnglishBelow1000(w, ref i, out value, out comma);

            // The "thousand" word is re-read only for its trailing comma, which closes the number
            // there.
            EnglishWord(w, at, out var thousandsComma);
            at++;
            // thousands is at most 999, so value stays below 1,000,000 and fits an int.
            value = thousands * 1000;
            comma = thousandsComma;

            if (!thousandsComma)
            {
                var joined = at;
                // "and" is skipped only when another word follows it, and it is kept if that word
                // is not a number. "two thousand and five" is 2005, while "a thousand and logs"
                // leaves "and logs".
                if (joined < w.Length && EnglishWord(w, joined, out _) == "and" && joined + 1 < w.Length)
                    joined++;
                if (ReadEnglishBelow1000(w, ref joined, out var rest, out var restComma))
                {
                    value += rest;
                    at = joined;
                    comma = restComma;
                }
            }

            i = at;
            return true;
        }

        private static bool ReadEnglishBelow1000(string[] w, ref int i, out int value, out bool comma)
        {
            value = 0;
            comma = false;
            if (i >= w.Length)
                return false;

            var head = EnglishWord(w, i, out var headComma);
            var at = i;
            var hundreds = 0;

            // "a hundred" and "five hundred" take the multiplier form, and a bare "hundred" is 100
            // through the last branch. For "a", EnglishDigit is never evaluated, so hundreds is
            // set below.
            if (!headComma && at + 1 < w.Length
                && (head == "a" || EnglishDigit(head, out hundreds))
                && EnglishWord(w, at + 1, out _) == "hundred")
            {
                if (head == "a")
                    hundreds = 1;
                at++;
            }
            else if (head != "hundred")
            {
                return ReadEnglishBelow100(w, ref i, out value, out comma);
            }
            else
            {
                hundreds = 1;
            }

            EnglishWord(w, at, out var hundredComma);
            at++;
            value = hundreds * 100;
            comma = hundredComma;

            if (!hundredComma)
            {
                var joined = at;
                if (joined < w.Length && EnglishWord(w, joined, out _) == "and" && joined + 1 < w.Length)
                    joined++;
                if (ReadEnglishBelow100(w, ref joined, out var rest, out var restComma))
                {
                    value += rest;
                    at = joined;
                    comma = restComma;
                }
            }

            i = at;
            return true;
        }

        private static bool EnglishDigit(string token, out int value)
            => EnDigits.TryGetValue(token, out value);

        private static bool ReadEnglishBelow100(string[] w, ref int i, out int value, out bool comma)
        {
            value = 0;
            comma = false;
            if (i >= w.Length)
                return false;

            var token = EnglishWord(w, i, out var tokenComma);

            // Hyphenated forms such as "twenty-eight" must be a tens word and a digit word.
            var hyphen = token.IndexOf('-');
            // A hyphen at either end falls through to the plain lookups, where the word fails.
            if (hyphen > 0 && hyphen < token.Length - 1)
            {
                // Both halves must fit, so "twenty-eleven" fails and stays text. A hyphenated word
                // never joins the word after it.
                if (!EnTens.TryGetValue(token.Substring(0, hyphen), out var hyphenTens)
                    || !EnglishDigit(token.Substring(hyphen + 1), out var hyphenUnit))
                    return false;

                value = hyphenTens + hyphenUnit;
                comma = tokenComma;
                i++;
                return true;
            }

            if (!EnTens.TryGetValue(token, out var tens))
            {
                if (EnTeens.TryGetValue(token, out value) || EnglishDigit(token, out value))
                {
                    comma = tokenComma;
                    i++;
                    return true;
                }

                value = 0;
                return false;
            }

            value = tens;
            comma = tokenComma;
            i++;

            // Only a digit word may follow a tens word, and only with no comma between them.
            // "forty two" is 42, "twenty, two" stays 20 and 2, and "twenty twelve" gives 20 and
            // 12.
            if (!tokenComma && i < w.Length && EnglishDigit(EnglishWord(w, i, out var unitComma), out var unit))
            {
                value += unit;
                comma = unitComma;
                i++;
            }

            return true;
        }

        /// <summary>
        /// Folds runs of spelled-out numbers into digits in ONE left-to-right pass, English first
        /// and Russian after. Each Russian word carries a rank (units, teens, tens, hundreds,
        /// thousands): a lower rank continues the number being built — except a unit after a
        /// teen and a teen after a tens word — and an equal or higher rank starts a new one.
        /// "сто тридцать семь" is 137, and a trailing comma closes the number and survives.
        /// </summary>
        public static string ToDigits(string text, bool includeOne = false)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? "";

            // English first: its lexicon is Latin-only and the Russian one is Cyrillic-only, so
            // the two folds cannot interfere.
            text = ToDigitsEnglish(text, includeOne);

            var words = text.Split(' ');
            var output = new StringBuilder(text.Length);
            var value = 0;
            var rank = 0;
            var any = false;
            var first = true;

            void Put(string piece)
            {
                if (!first)
                    output.Append(' ');
                output.Append(piece);
                first = false;
            }

            void Flush()
            {
                if (rank > 0)
                {
                    Put(value.ToString(CultureInfo.InvariantCulture));
                    value = 0;
                    rank = 0;
                }
            }

            foreach (var word in words)
            {
                // Only one trailing comma is peeled. Other punctuation leaves the word unknown, so
                // "пять!" stays text.
                var comma = word.Length > 1 && word[word.Length - 1] == ',';
                var token = comma ? word.Substring(0, word.Length - 1) : word;

                int unit, part;
                // Lookups are ordinal and case-sensitive, and unlike the English side the token is
                // not lower-cased, so "Пять" stays a word.
                if (Thousands.TryGetValue(token, out unit))
                    part = 5;
                else if (Hundreds.TryGetValue(token, out unit))
                    part = 4;
                else if (Tens.TryGetValue(token, out unit))
                    part = 3;
                else if (Teens.TryGetValue(token, out unit))
                    part = 2;
                else if (Units.TryGetValue(token, out unit) || ((includeOne || rank > 2) && OneWords.TryGetValue(token, out unit)))
                    part = 1;
                else if (Alone.TryGetValue(token, out unit))
                    part = 6;
                else
                    part = 0;

                if (part == 0)
                {
                    // A non-number word closes any pending run before it is written verbatim,
                    // comma included.
                    Flush();
                    Put(word);
                    continue;
                }

                any = true;

                if (part == 6)
                {
                    // A word that IS its number cannot continue a run.
                    Flush();
                    Put(unit.ToString(CultureInfo.InvariantCulture) + (comma ? "," : ""));
                    continue;
                }

                // Values add and never multiply. "тысяча двести" is 1200, but "пять тысяча" gives
                // "5 1000" because the thousands word outranks the unit and starts anew. Equal
                // ranks split too, so "сто сто" is "100 100" and "пятнадцать три" is "15 3".
                var continues = rank > 0
                    && part < rank
                    && !(part == 1 && rank == 2)
                    && !(part == 2 && rank == 3);
                if (!continues)
                    Flush();

                // The largest possible run is тысяча + девятьсот + девяносто + девять = 1999.
                value += unit;
                rank = part;

                // A comma ends the number on this word and is written after the digits.
                if (comma)
                {
                    Put(value.ToString(CultureInfo.InvariantCulture) + ",");
                    value = 0;
                    rank = 0;
                }
            }

            Flush();

            // With no Russian number word, the text comes back exactly as the English fold left
            // it.
            return any ? output.ToString() : text;
        }

        /// <summary>
        /// There is no word for one here. Those words live in OneWords and count only with
        /// includeOne or after a tens, hundreds or thousands word.
        /// </summary>
        private static readonly Dictionary<string, int> Units = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["два"] = 2, ["две"] = 2, ["двух"] = 2, ["двое"] = 2, ["двоих"] = 2,
            ["три"] = 3, ["трех"] = 3, ["трое"] = 3, ["троих"] = 3,
            ["четыре"] = 4, ["четырех"] = 4, ["четверо"] = 4, ["четверых"] = 4,
            ["пять"] = 5, ["пятеро"] = 5, ["пятерых"] = 5,
            ["шесть"] = 6, ["шестеро"] = 6, ["шестерых"] = 6,
            ["семь"] = 7, ["семеро"] = 7, ["семерых"] = 7,
            ["восемь"] = 8, ["восьмерых"] = 8,
            ["девять"] = 9, ["девятерых"] = 9,
        };

        private static readonly Dictionary<string, int> OneWords = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["один"] = 1, ["одна"] = 1, ["одну"] = 1, ["одного"] = 1, ["одной"] = 1,
        };

        private static readonly Dictionary<string, int> Teens = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["десять"] = 10, ["десятерых"] = 10, ["одиннадцать"] = 11, ["двенадцать"] = 12,
            ["тринадцать"] = 13, ["четырнадцать"] = 14, ["пятнадцать"] = 15, ["шестнадцать"] = 16,
            ["семнадцать"] = 17, ["восемнадцать"] = 18, ["девятнадцать"] = 19,
        };

        private static readonly Dictionary<string, int> Tens = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["двадцать"] = 20, ["тридцать"] = 30, ["сорок"] = 40, ["пятьдесят"] = 50,
            ["шестьдесят"] = 60, ["семьдесят"] = 70, ["восемьдесят"] = 80, ["девяносто"] = 90,
        };

        private static readonly Dictionary<string, int> Hundreds = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["сто"] = 100, ["двести"] = 200, ["триста"] = 300, ["четыреста"] = 400, ["пятьсот"] = 500,
            ["шестьсот"] = 600, ["семьсот"] = 700, ["восемьсот"] = 800, ["девятьсот"] = 900,
        };

        /// <summary>
        /// Only singular forms are listed, each worth 1000. Plural forms such as "тысячи" pass
        /// through as text.
        /// </summary>
        private static readonly Dictionary<string, int> Thousands = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["тысяча"] = 1000, ["тысячу"] = 1000, ["тыща"] = 1000, ["тыщу"] = 1000,
        };

        /// <summary>
        /// Standalone forms — they name their own number and never join a run.
        /// </summary>
        private static readonly Dictionary<string, int> Alone = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["пару"] = 2, ["пара"] = 2, ["парочку"] = 2, ["парочка"] = 2,
            ["десяток"] = 10, ["дюжину"] = 12, ["дюжина"] = 12,
            ["полсотни"] = 50, ["полтинник"] = 50, ["сотню"] = 100, ["сотня"] = 100, ["сотку"] = 100,
            ["полтыщи"] = 500, ["полтысячи"] = 500,
        };

        // ──────────────────────────────────────────────────────────────── English

        private static readonly Dictionary<string, int> EnDigits = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
            ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9,
        };

        private static readonly Dictionary<string, int> EnTeens = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14,
            ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19,
        };

        private static readonly Dictionary<string, int> EnTens = new Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fourty"] = 40, ["fifty"] = 50,
            ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90,
        };
    }
}
