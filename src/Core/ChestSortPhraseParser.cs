/*
 * Recognises chest-sorting and chest-labelling commands in a normalized utterance and turns them
 * into a DialogueParseResult. TryParse strips quotes and some punctuation, then tests order forms
 * first (the exact set, the bare set, then the Russian pattern), then the clear forms, and finally
 * three labelling patterns in turn. The words captured by a labelling pattern go through
 * CodeOfWord, which scans the stem table in declaration order and yields the category code. All
 * state is static readonly data that is only read after type initialisation, so the parser keeps
 * nothing between calls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // ChestSortOrder / ChestSortLabel. Sorting orders come from an exact phrase set plus a
    // Russian pattern (imperative verb + chest noun); labelling maps the spoken category word to
    // a category code, and the clear forms label a chest with no category.
    public static class ChestSortPhraseParser
    {
        /// <summary>
        /// Match timeout shared by every regex in this class; a match running past 250 ms throws
        /// RegexMatchTimeoutException out of Match or IsMatch, and TryParse does not catch it.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Ordinal comparison makes this an exact, case-sensitive lookup on the stripped text, so
        /// an entry only hits when the utterance equals it character for character; stripping in
        /// TryParse is what lets "отсортируй сундуки!" reach "отсортируй сундуки".
        /// </summary>
        private static readonly HashSet<string> Order = new HashSet<string>(StringComparer.Ordinal)
        {
            "отсортируй сундуки", "отсортируй все сундуки", "отсортируй мои сундуки",
            "отсортируй вещи в сундуках", "отсортируй вещи по сундукам",
            "отсортируй сундуки красиво", "отсортируй сундуки по категориям",
            "сортируй сундуки", "упорядочи сундуки",
            "разбери сундуки", "разбери вещи в сундуках", "разложи сундуки",
            "разложи вещи в сундуках", "разложи вещи в сундуках по порядку",
            "разложи вещи в сундуках по категориям", "рассортируй вещи в сундуках",
            "рассортируй мои сундуки", "расставь вещи в сундуках",
            "приведи сундуки в порядок", "наведи порядок в моих сундуках",
            "наведи красивый порядок в сундуках", "наведи порядок в сундуках красиво",
            "сам отсортируй сундуки", "наведи порядок в сундуках по категориям",
            "наведи порядок в сундуках", "рассортируй сундуки", "рассортируй вещи по сундукам",
            "наведи порядок в сундуках пожалуйста",
            "sort the chests", "tidy the chests", "sort and tidy the chests",
            "sort my chests", "sort all the chests", "sort all chests",
            "sort the chest contents", "sort what is in the chests",
            "sort the chests neatly", "sort my chests neatly",
            "organize the chests", "organise the chests", "organize my chests",
            "tidy up the chests", "tidy up my chests", "put the chests in order",
            "clean up the chests", "arrange the chests",
            "sort the chests by category", "sort my chests by category"
        };

        /// <summary>
        /// Anchored with \A and \z, so the whole text must fit: optional politeness and subject
        /// words, one verb phrase, any run of determiners, one chest noun, then any run of trailing
        /// modifiers, all separated by single spaces. Example: "пожалуйста отсортируй все мои
        /// сундуки красиво" matches as "пожалуйста ", the verb, "все ", "мои ", "сундуки", "
        /// красиво".
        /// </summary>
        private static readonly Regex SortRu = new Regex(
            @"\A(?:пожалуйста )?(?:ты )?(?:сам )?(?:отсортируй|рассортируй|сортируй|упорядочи|разбери|разложи|расставь|наведи порядок в|приведи в порядок) (?:(?:все|всё|мои|наши|эти|этот|ближайший|ближайшие|тут|здесь) )*(?:сундук|сундуки|сундуке|сундуках|ящик|ящики|ящиках|вещи в сундуках|вещи в сундуке)(?: (?:красиво|по категориям|пожалуйста|рядом|вокруг))*\z", RegexOptions.CultureInvariant, Limit);

        // Bare sorting imperatives that name no chest.
        private static readonly HashSet<string> SortBare = new HashSet<string>(StringComparer.Ordinal)
        {
            "сортировка", "отсортируй все", "отсортируй всё", "отсортируй вещи",
            "отсортируй хлам", "рассортируй вещи",
            "sort everything", "sort the stuff"
        };

        // Labelling forms: "label this chest for weapons" / "mark this chest as weapons chest" /
        // "пометь этот сундук под оружие".
        private static readonly Regex LabelRu = new Regex(
            @"\A(?:(?:пусть|сделай|пометь) )?(?:этот|ближайший|вот этот) сундук (?:(?:будет|пусть будет|теперь) )?(?:для|под) (?<w>[a-zа-я]+(?: [a-zа-я]+){0,3})\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Every prefix part is optional, so "this chest for weapons", "mark the nearest chest as
        /// weapons" and even "this chest weapons" match; the group w captures one to four
        /// letter-only words that TryParse then checks word by word.
        /// </summary>
        private static readonly Regex LabelEn = new Regex(
            @"\A(?:(?:make|label|mark) )?(?:this|the nearest) chest (?:(?:is|will be|as) )?(?:for )?(?<w>[a-z]+(?: [a-z]+){0,3})\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Catches the "this is the X chest" order, with one to three words before "chest"; "this
        /// is the ore chest" captures "ore", which CodeOfWord maps to OreMetal.
        /// </summary>
        private static readonly Regex LabelEn2 = new Regex(
            @"\Athis is the (?<w>[a-z]+(?: [a-z]+){0,2}) chest\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// These phrases yield a ChestSortLabel built from the kind alone, unlike the labelling
        /// forms below, which pass a category code as the key.
        /// </summary>
        private static readonly HashSet<string> Clear = new HashSet<string>(StringComparer.Ordinal)
        {
            "сними метку с этого сундука", "этот сундук без категории", "этот сундук свободный",
            "clear this chest label", "this chest has no category", "unlabel this chest"
        };

        /// <summary>
        /// Returns false with result left at default when the text fits none of the forms; a
        /// successful parse always returns an intent of kind ChestSortOrder or ChestSortLabel.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            // The length cap is tested on the text before stripping, so inputs over 90 characters
            // are refused without running any regex.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 90) return false;
            // Removes guillemets, double quotes, question and exclamation marks, commas and
            // periods, collapses a spaced dash to one space and trims the ends; "«отсортируй
            // сундуки»!" becomes "отсортируй сундуки".
            string t = normalized.Replace("«", "").Replace("»", "").Replace("\"", "").Replace("?", "").Replace("!", "").Replace(",", "").Replace(".", "").Replace(" - ", " ").Trim();
            // Order forms are tested before the clear and labelling forms, so a text fitting both
            // is treated as a sort order.
            if (Order.Contains(t) || SortBare.Contains(t) || SortRu.IsMatch(t))
            { result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.ChestSortOrder)); return true; }
            // Must come before the labelling regexes: "this chest has no category" also fits
            // LabelEn with w = "has no category", and because "has" maps to no code and is not a
            // filler word, that path would return false instead of a clear.
            if (Clear.Contains(t)) { result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.ChestSortLabel)); return true; }

            // The three labelling patterns are tried in this order, and the first successful match
            // supplies the captured words.
            Match m = LabelRu.Match(t);
            if (!m.Success) m = LabelEn.Match(t);
            if (!m.Success) m = LabelEn2.Match(t);
            if (!m.Success) return false;
            // Holds the first non-empty code found; every captured word is still checked even
            // after a code is set.
            string code = "";
            foreach (string w in m.Groups["w"].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string c = CodeOfWord(w);
                // A word that maps to no code and is not one of the listed filler words rejects
                // the whole phrase. Example: "этот сундук для оружия и брони" gives "оружия" →
                // Weapon, "и" as filler, "брони" → Armor, so the phrase is accepted.
                if (c.Length == 0 && w != "и" && w != "and" && w != "the" && w != "all" && w != "для" && w != "chest" && w != "me") return false;
                // The earliest recognised word decides the code, so in the example above the chest
                // gets Weapon and the later Armor is ignored.
                if (code.Length == 0) code = c;
            }
            // Reached when every captured word is a filler: "this chest for the chest" captures
            // "the chest", both words are fillers, and the phrase is refused.
            if (code.Length == 0) return false;
            // A label carries quantity 0 and the category code as its key.
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.ChestSortLabel, 0, code));
            return true;
        }

        // Prefix match of a spoken word against the category stems; the first hit wins.
        public static string CodeOfWord(string word)
        {
            // Null or empty input maps to no code.
            if (string.IsNullOrEmpty(word)) return "";
            // StartsWith against each stem in array order, so the first stem that prefixes the
            // word wins and inflected forms work: "оружия" starts with "оруж" and gives Weapon,
            // "wooden" starts with "wood" and gives WoodStone.
            foreach (var cat in CategoryWords) if (word.StartsWith(cat.Stem, StringComparison.Ordinal)) return cat.Code;
            // Only the exact word "sort" falls back to SortMe here; any other word with no
            // matching stem yields the empty string, which TryParse treats as unrecognised.
            return word == "sort" ? "SortMe" : "";
        }

        /// <summary>
        /// Pairs a lower-case prefix stem with the category code it stands for.
        /// </summary>
        private struct CodeWords { public string Stem; public string Code; }
        /// <summary>
        /// Scanned linearly by CodeOfWord with ordinal comparison, so the stems only match
        /// lower-case input, and where two stems could both prefix a word, the entry listed first
        /// decides.
        /// </summary>
        private static readonly CodeWords[] CategoryWords = new[]
        {
            new CodeWords { Stem = "оруж", Code = "Weapon" }, new CodeWords { Stem = "weapon", Code = "Weapon" },
            new CodeWords { Stem = "мечи", Code = "Weapon" }, new CodeWords { Stem = "боеприпас", Code = "Weapon" },
            new CodeWords { Stem = "ammo", Code = "Weapon" }, new CodeWords { Stem = "стрел", Code = "Weapon" },
            new CodeWords { Stem = "брон", Code = "Armor" }, new CodeWords { Stem = "armor", Code = "Armor" },
            new CodeWords { Stem = "armour", Code = "Armor" }, new CodeWords { Stem = "доспех", Code = "Armor" },
            new CodeWords { Stem = "одежд", Code = "Armor" },
            new CodeWords { Stem = "инструмент", Code = "Tool" }, new CodeWords { Stem = "tool", Code = "Tool" },
            new CodeWords { Stem = "ингредиент", Code = "Cooking" }, new CodeWords { Stem = "готовк", Code = "Cooking" },
            new CodeWords { Stem = "готовит", Code = "Cooking" }, new CodeWords { Stem = "кулинар", Code = "Cooking" },
            new CodeWords { Stem = "ingredient", Code = "Cooking" }, new CodeWords { Stem = "cooking", Code = "Cooking" },
            new CodeWords { Stem = "kitchen", Code = "Cooking" }, new CodeWords { Stem = "кухн", Code = "Cooking" },
            new CodeWords { Stem = "еда", Code = "Food" }, new CodeWords { Stem = "еды", Code = "Food" },
            new CodeWords { Stem = "еду", Code = "Food" }, new CodeWords { Stem = "food", Code = "Food" },
            new CodeWords { Stem = "провиант", Code = "Food" }, new CodeWords { Stem = "провиз", Code = "Food" },
            new CodeWords { Stem = "мясо", Code = "Food" }, new CodeWords { Stem = "мяса", Code = "Food" },
            new CodeWords { Stem = "руд", Code = "OreMetal" }, new CodeWords { Stem = "металл", Code = "OreMetal" },
            new CodeWords { Stem = "слитк", Code = "OreMetal" },
            new CodeWords { Stem = "ore", Code = "OreMetal" }, new CodeWords { Stem = "metal", Code = "OreMetal" },
            new CodeWords { Stem = "дерев", Code = "WoodStone" }, new CodeWords { Stem = "древес", Code = "WoodStone" },
            new CodeWords { Stem = "камн", Code = "WoodStone" }, new CodeWords { Stem = "камен", Code = "WoodStone" },
            new CodeWords { Stem = "wood", Code = "WoodStone" }, new CodeWords { Stem = "stone", Code = "WoodStone" },
            new CodeWords { Stem = "брев", Code = "WoodStone" }, new CodeWords { Stem = "строй", Code = "WoodStone" },
            new CodeWords { Stem = "кож", Code = "Hide" }, new CodeWords { Stem = "ткан", Code = "Hide" },
            new CodeWords { Stem = "шкур", Code = "Hide" }, new CodeWords { Stem = "трофе", Code = "Hide" },
            new CodeWords { Stem = "hide", Code = "Hide" }, new CodeWords { Stem = "leather", Code = "Hide" },
            new CodeWords { Stem = "cloth", Code = "Hide" }, new CodeWords { Stem = "trophy", Code = "Hide" },
            new CodeWords { Stem = "trophies", Code = "Hide" },
            new CodeWords { Stem = "семя", Code = "Seed" }, new CodeWords { Stem = "семен", Code = "Seed" },
            new CodeWords { Stem = "семян", Code = "Seed" }, new CodeWords { Stem = "посад", Code = "Seed" },
            new CodeWords { Stem = "seed", Code = "Seed" }, new CodeWords { Stem = "sapling", Code = "Seed" },
            new CodeWords { Stem = "plant", Code = "Seed" }, new CodeWords { Stem = "саженц", Code = "Seed" },
            new CodeWords { Stem = "огород", Code = "Seed" },
            new CodeWords { Stem = "зель", Code = "Potion" }, new CodeWords { Stem = "зели", Code = "Potion" },
            new CodeWords { Stem = "напит", Code = "Potion" }, new CodeWords { Stem = "медовух", Code = "Potion" },
            new CodeWords { Stem = "potion", Code = "Potion" }, new CodeWords { Stem = "mead", Code = "Potion" },
            new CodeWords { Stem = "elixir", Code = "Potion" },
            new CodeWords { Stem = "проч", Code = "Other" }, new CodeWords { Stem = "разн", Code = "Other" },
            new CodeWords { Stem = "остальн", Code = "Other" }, new CodeWords { Stem = "misc", Code = "Other" },
            new CodeWords { Stem = "other", Code = "Other" }, new CodeWords { Stem = "junk", Code = "Other" },
            new CodeWords { Stem = "хлам", Code = "Other" },
            new CodeWords { Stem = "разбор", Code = "SortMe" }, new CodeWords { Stem = "сортир", Code = "SortMe" },
            new CodeWords { Stem = "sortme", Code = "SortMe" }, new CodeWords { Stem = "sorting", Code = "SortMe" },
            new CodeWords { Stem = "inbox", Code = "SortMe" }, new CodeWords { Stem = "dropbox", Code = "SortMe" }
        };
    }
}
