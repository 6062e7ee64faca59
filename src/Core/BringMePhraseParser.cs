/*
 * Turns one normalized chat sentence into a bring-me item hand-over intent, a refusal the player
 * hears, or nothing. TryParse strips quotes and end punctuation, turns spoken numbers into digits,
 * splits the sentence into at most 16 tokens, and lets EnglishVerbAt choose between the English
 * and Russian walkers. Each walker reads tokens left to right, collecting up to four item words,
 * an amount, «all», fraction, vague and source flags, then passes them to Finish. Finish ranks the
 * refusals and packs the mode and phrase with Pack, and TryUnpack reads that payload back. A false
 * return leaves the sentence to other handling, while true with a Rejected result ends it with a
 * refusal.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Parses «принеси мне 20 дерева из сундука» / «bring me 20 wood from the chest» into an item hand-over intent. An item
/// the catalogue does not know stays with general chat. A sentence the parser does not fully understand goes to the
/// dialogue model instead of being guessed.
///</summary>
public static class BringMePhraseParser
{
    /// <summary>First field of the packed payload.</summary>
    public const string Direction = "bring";

    /// <summary>Upper bound on the amount in one order.</summary>
    public const int MaximumAmount = 999;

    /// <summary>Longest cleaned sentence the parser looks at.</summary>
    public const int MaximumTextCharacters = 160;

    /// <summary>Pack.</summary>
    public static string Pack(string mode, string phrase)
    {
        // The payload leads with Direction, so TryUnpack can tell it apart from a payload that has
        // another first field.
        return GivePhraseParser.Pack(Direction, mode, phrase);
    }

    /// <summary>Splits a packed payload into mode and item phrase. An unknown mode, or an empty or over-long phrase, is
    /// refused.</summary>
    public static bool TryUnpack(
        string resource,
        out string mode,
        out string phrase)
    {
        // Both outputs are empty before any early return, so a false result never carries a
        // partial mode or phrase.
        mode = phrase = "";
        if (string.IsNullOrEmpty(resource))
        {
            return false;
        }

        // A split limited to three fields leaves any later '|' inside the phrase, so "bring|n|a|b"
        // yields the phrase "a|b".
        var parts = resource.Split(
            new[] { '|' },
            3);
        if (parts.Length != 3
            || parts[0] != Direction)
        {
            return false;
        }

        // Only the three modes that Finish produces are accepted.
        if (parts[1] != "n"
            && parts[1] != "all"
            && parts[1] != "one")
        {
            return false;
        }

        // The phrase must be between 1 and 80 characters long.
        if (parts[2].Length == 0
            || parts[2].Length > 80)
        {
            return false;
        }

        mode = parts[1];
        phrase = parts[2];
        return true;
    }

    /// <summary>Reads a normalized sentence. With <paramref name="withSource"/> only the form that names a container is
    /// accepted.</summary>
    public static bool TryParse(
        string? normalized,
        bool withSource,
        out DialogueParseResult result)
    {
        result = default;
        // The 320-character cap on the raw input applies before any cleaning; the null-forgiving
        // mark is sound because IsNullOrWhiteSpace has already ruled out null.
        if (string.IsNullOrWhiteSpace(normalized)
            || normalized!.Length > 320)
        {
            return false;
        }

        // Guillemets, straight and curly double quotes, «!» and «?» are removed before Soften
        // runs, so «принеси "дерево"!» reaches the walkers without the quote marks and the
        // exclamation mark.
        var trimmed = GivePhraseParser.Soften(
                normalized
                    .Replace(
                        "«",
                        "")
                    .Replace(
                        "»",
                        "")
                    .Replace(
                        "\"",
                        "")
                    .Replace(
                        "“",
                        "")
                    .Replace(
                        "”",
                        "")
                    .Replace(
                        "!",
                        "")
                    .Replace(
                        "?",
                        ""))
            .Trim();
        // A sentence made only of removed marks, such as "!?", is empty here and returns false;
        // the 160-character cap applies to the cleaned text.
        if (trimmed.Length == 0
            || trimmed.Length > MaximumTextCharacters)
        {
            return false;
        }

        // Spoken numbers become digit tokens here, so the walkers only have to test tokens with
        // IsDigits and IsDecimal.
        trimmed = SpokenNumbers.ToDigits(
            trimmed,
            true);
        var tokens = trimmed.Split(
            new[]
            {
                ' '
            },
            StringSplitOptions.RemoveEmptyEntries);
        // A sentence of more than 16 tokens is left to other handling rather than parsed.
        if (tokens.Length == 0 || tokens.Length > 16)
        {
            return false;
        }

        // Any sentence without a recognised English verb goes to the Russian walker, which returns
        // false unless its first token is a Russian verb.
        var context = EnglishVerbAt(tokens);
        return context < 0
            ? ParseRussian(
                tokens,
                withSource,
                out result)
            : ParseEnglish(
                tokens,
                context,
                withSource,
                out result);
    }

    /// <summary>Русский: «принеси» / «дай» с «мне» / «нам» и частицами «ка» / «пожалуйста».</summary>
    private static bool ParseRussian(
        string[] tokens,
        bool withSource,
        out DialogueParseResult result)
    {
        result = default;
        // The Russian verb must be the first token; «принеси-ка» loses its last three characters,
        // "-ка", and becomes «принеси».
        var dropKa = tokens[0]
            .EndsWith(
                "-ка",
                StringComparison.Ordinal);
        var verb = dropKa
            ? tokens[0]
                .Substring(
                    0,
                    tokens[0].Length - 3)
            : tokens[0];
        // A bring verb sets fetch; a give verb is kept here but only passes the check after the
        // loop when a source is named.
        var fetch = RuBring.Contains(verb);
        if (!fetch && !RuGive.Contains(verb))
        {
            return false;
        }

        var item = new List<string>();
        var amount = 0;
        var hasAmount = false;
        var all = false;
        var fraction = false;
        var source = false;
        var overRange = false;
        for (var i = 1; i < tokens.Length; i++)
        {
            var token = tokens[i];
            // Only one source is allowed, so a second «из» refuses. TryRussianSource moves i onto
            // the container word, and the loop resumes after it.
            if (token == "из" || token == "изо" || token == "со")
            {
                if (source || !TryRussianSource(tokens, ref i))
                {
                    return false;
                }

                source = true;
                continue;
            }

            // After a source, a place preposition must be followed by a place word, as in «у
            // дома», or the sentence is refused. Before a source, «у» and «на» fall through to
            // RuOther and refuse.
            if (source && RuPlacePreps.Contains(token))
            {
                // «у дома», «возле базы»: one place word after the source is skipped.
                if (i + 1 < tokens.Length && RuPlaceWords.Contains(tokens[i + 1]))
                {
                    i++;
                    continue;
                }

                return false;
            }

            // RuAfterSource words are skipped only once the source has been read.
            if (source && RuAfterSource.Contains(token))
            {
                continue;
            }

            if (RuFillers.Contains(token))
            {
                continue;
            }

            // Prepositions, conjunctions, pronouns and the other RuOther words refuse the whole
            // sentence instead of being read as item words.
            if (RuOther.Contains(token))
            {
                return false;
            }

            // A decimal sets fraction; a decimal together with any other number refuses, so «5 2,5
            // дерева» returns false.
            if (GivePhraseParser.IsDecimal(token))
            {
                if (hasAmount || fraction)
                {
                    return false;
                }

                fraction = true;
                continue;
            }

            // A second whole number refuses.
            if (GivePhraseParser.IsDigits(token))
            {
                if (hasAmount || fraction)
                {
                    return false;
                }

                // The five-digit cap keeps int.TryParse from overflowing, and NumberStyles.None
                // rejects signs. An amount outside 1 to 999, such as "1000" or "0", only marks
                // overRange and parsing continues, so Finish can name the allowed range.
                if (token.Length > 5
                    || !int.TryParse(
                            token,
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out amount)
                    || amount < 1
                    || amount > MaximumAmount)
                {
                    overRange = true;
                }

                hasAmount = true;
                continue;
            }

            // «5 шт дерева»: a count word right after the number is not part of the item.
            if (item.Count == 0 && hasAmount && RuCountSuffix.Contains(token))
            {
                continue;
            }

            // «все» and its forms count only before the first item word, and a second one refuses.
            if (item.Count == 0 && RuAll.Contains(token))
            {
                if (all)
                {
                    return false;
                }

                all = true;
                continue;
            }

            if (item.Count == 0 && RuPossessive.Contains(token))
            {
                continue;
            }

            if (RuPointing.Contains(token))
            {
                return false;
            }

            // Tokens that fail IsWord refuse, and so does a fifth item word.
            if (!GivePhraseParser.IsWord(token) || item.Count >= 4)
            {
                return false;
            }

            item.Add(token);
        }

        // With withSource the sentence must name a source. Without it, it must name none and use a
        // bring verb, so «дай мне дерево» is refused in both modes.
        if (withSource ? !source : (source || !fetch))
        {
            return false;
        }

        // The Russian path has no vague flag and passes english as false, so Finish treats it as
        // Russian.
        return Finish(
            item,
            amount,
            hasAmount,
            all,
            fraction,
            overRange,
            false,
            source,
            false,
            out result);
    }

    /// <summary>«из сундука», «из всех сундуков», «со склада»: qualifiers may stand before the container word.</summary>
    private static bool TryRussianSource(
        string[] tokens,
        ref int i)
    {
        // Qualifiers are skipped before the container word, so «из всех наших сундуков» lands on
        // «сундуков».
        var k = i + 1;
        while (k < tokens.Length && RuQualifiers.Contains(tokens[k]))
        {
            k++;
        }

        // Qualifiers with no container after them, as in «из всех», fail the source.
        if (k >= tokens.Length)
        {
            return false;
        }

        // Container words match by stem, so «сундука» and «сундуков» both start with «сундук».
        // Only this one token is taken, and the main loop reads whatever follows it.
        foreach (var stem in RuContainerStems)
        {
            if (tokens[k]
                .StartsWith(
                    stem,
                    StringComparison.Ordinal))
            {
                i = k;
                return true;
            }
        }

        return false;
    }

    /// <summary>Index of the English verb after an optional «can you» and up to two lead words, or -1 when the sentence
    /// is not an English request.</summary>
    private static int EnglishVerbAt(
        string[] tokens)
    {
        var position = 0;
        // The «can you» prefix is recognised only when more than two tokens follow it.
        if (tokens.Length > 2
            && (tokens[0] == "can"
                || tokens[0] == "could"
                || tokens[0] == "would"
                || tokens[0] == "will")
            && tokens[1] == "you")
        {
            position = 2;
        }

        var skipped = 0;
        // At most two lead words are skipped: in "hey ok so bring", "so" is left at position 2, is
        // not a verb, and the result is -1.
        while (position < tokens.Length
               && EnLead.Contains(tokens[position])
               && skipped < 2)
        {
            position++;
            skipped++;
        }

        // The verb must stand right after the prefix and lead words; otherwise -1 sends the
        // sentence to the Russian path.
        return position < tokens.Length
               && (EnBring.Contains(tokens[position])
                   || EnGive.Contains(tokens[position]))
            ? position
            : -1;
    }

    /// <summary>English twin of the Russian path. «me», «us» or «to me» name the receiver.</summary>
    private static bool ParseEnglish(
        string[] tokens,
        int verbAt,
        bool withSource,
        out DialogueParseResult result)
    {
        result = default;
        var verb = tokens[verbAt];
        var fetch = EnBring.Contains(verb);
        var item = new List<string>();
        var amount = 0;
        var hasAmount = false;
        var all = false;
        var fraction = false;
        var source = false;
        var target = false;
        var overRange = false;
        var vague = false;
        var article = false;
        for (var i = verbAt + 1; i < tokens.Length; i++)
        {
            var token = tokens[i];
            // TryEnglishSource leaves i on the last container word, and a second source refuses.
            if (token == "from" || token == "out")
            {
                if (source || !TryEnglishSource(tokens, ref i))
                {
                    return false;
                }

                source = true;
                continue;
            }

            // A receiver may stand anywhere after the verb; "to me" consumes both tokens below.
            if (token == "me" || token == "us")
            {
                target = true;
                continue;
            }

            if (token == "to"
                && i + 1 < tokens.Length
                && (tokens[i + 1] == "me" || tokens[i + 1] == "us"))
            {
                target = true;
                i++;
                continue;
            }

            // After a source, a place preposition must be followed by a place word, with an
            // optional "the", as in "at the base". Before a source, "at", "near" and "by" reach
            // EnOther and refuse.
            if (source && EnPlacePreps.Contains(token))
            {
                var place = i + 1;
                // «at the base»: an article before the place word is skipped.
                if (place < tokens.Length && tokens[place] == "the")
                {
                    place++;
                }

                if (place < tokens.Length
                    && EnPlaceWords.Contains(tokens[place]))
                {
                    i = place;
                    continue;
                }

                return false;
            }

            // Only after the source are these words skipped; for example "home" before a source
            // falls into EnOther and refuses.
            if (source && EnAfterSource.Contains(token))
            {
                continue;
            }

            if (EnFillers.Contains(token))
            {
                continue;
            }

            // "of" passes only after a number, «all» or a vague word, as in "20 of wood"; anywhere
            // else it refuses through EnOther.
            if (token == "of" && (hasAmount || all || vague))
            {
                continue;
            }

            if (EnOther.Contains(token))
            {
                return false;
            }

            // Number handling matches the Russian path: one number at most, decimals mark
            // fraction, and an out-of-range amount marks overRange.
            if (GivePhraseParser.IsDecimal(token))
            {
                if (hasAmount || fraction)
                {
                    return false;
                }

                fraction = true;
                continue;
            }

            if (GivePhraseParser.IsDigits(token))
            {
                if (hasAmount || fraction)
                {
                    return false;
                }

                if (token.Length > 5
                    || !int.TryParse(
                            token,
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out amount)
                    || amount < 1
                    || amount > MaximumAmount)
                {
                    overRange = true;
                }

                hasAmount = true;
                continue;
            }

            if (item.Count == 0 && EnAll.Contains(token))
            {
                if (all)
                {
                    return false;
                }

                all = true;
                continue;
            }

            if (item.Count == 0
                && (token == "my" || token == "our" || token == "your"))
            {
                continue;
            }

            // «a rock from the chest»: one copy. Only before the item, and only once.
            if (item.Count == 0 && (token == "a" || token == "an"))
            {
                if (article)
                {
                    return false;
                }

                article = true;
                continue;
            }

            if (item.Count == 0
                && (token == "the"
                    || token == "some"
                    || token == "any"))
            {
                continue;
            }

            // A pointing word before the item refuses, and after the item the check below refuses
            // it as well.
            if (item.Count == 0 && EnPointing.Contains(token))
            {
                return false;
            }

            // A vague word is checked before the item-order tests, so it sets vague even after
            // item words.
            if (GivePhraseParser.EnVague.Contains(token))
            {
                vague = true;
                continue;
            }

            // Once item words have begun, an article, a quantifier or a pointing word refuses, so
            // "bring me wood all" returns false.
            if (item.Count > 0
                && (token == "the"
                    || token == "a"
                    || token == "an"
                    || token == "some"
                    || token == "any"
                    || EnAll.Contains(token)
                    || EnPointing.Contains(token)))
            {
                return false;
            }

            if (!GivePhraseParser.IsWord(token) || item.Count >= 4)
            {
                return false;
            }

            item.Add(token);
        }

        // A give verb such as "grab" needs "me", "us" or "to me".
        if (!fetch && !target)
        {
            return false;
        }

        // Without withSource the sentence must have no source, the exact verb "bring" and a
        // receiver, so "fetch me wood" passes only when a source is named.
        if (withSource ? !source : (source || verb != Direction || !target))
        {
            return false;
        }

        // An article with no number, «all» or vague word asks for one copy.
        if (article && !hasAmount && !all && !vague)
        {
            amount = 1;
            hasAmount = true;
        }

        return Finish(
            item,
            amount,
            hasAmount,
            all,
            fraction,
            overRange,
            vague,
            source,
            true,
            out result);
    }

    /// <summary>«from the chest», «out of all our chests»: qualifiers may stand before and between container words, and
    /// the last container word ends the source. A pointing word refuses it.</summary>
    private static bool TryEnglishSource(
        string[] tokens,
        ref int i)
    {
        var start = i + 1;
        // "out" counts only when followed by "of", as in "out of the chest".
        if (tokens[i] == "out")
        {
            if (start >= tokens.Length
                || tokens[start] != "of")
            {
                return false;
            }

            start++;
        }

        var word = -1;
        // Containers and qualifiers may mix, and the last container wins: in "from the storage
        // chest", "storage" is a container and is taken first, then "chest" replaces it. Any other
        // token ends the scan.
        for (var k = start; k < tokens.Length; k++)
        {
            var token = tokens[k];
            // «that chest», «this crate»: pointing names no chest the companion can find.
            if (EnPointing.Contains(token))
            {
                return false;
            }

            if (EnContainers.Contains(token))
            {
                word = k;
                continue;
            }

            if (!EnQualifiers.Contains(token))
            {
                break;
            }
        }

        // With no container word at all, as in "from my house", the source fails and the sentence
        // is refused.
        if (word < 0)
        {
            return false;
        }

        i = word;
        return true;
    }

    /// <summary>Turns the collected words into an intent or a refusal the player hears; an unknown item without a source
    /// goes back to chat.</summary>
    private static bool Finish(
        List<string> item,
        int amount,
        bool hasAmount,
        bool all,
        bool fraction,
        bool overRange,
        bool vague,
        bool source,
        bool english,
        out DialogueParseResult result)
    {
        result = default;
        var phrase = string.Join(
            " ",
            item);
        // Without item words a Russian sentence with no source returns false. Otherwise the player
        // hears Broad for «all», Fraction for a decimal, and WhatBring in every other case, so
        // "bring me 20 from the chest" gets WhatBring.
        if (item.Count == 0)
        {
            if (!source && !english)
            {
                return false;
            }

            if (all)
            {
                result = DialogueParseResult.Rejected(
                    CoreText.Text(BringMeParseTexts.Broad));
                return true;
            }

            if (fraction)
            {
                result = DialogueParseResult.Rejected(
                    CoreText.Format(BringMeParseTexts.Fraction, MaximumAmount));
                return true;
            }

            result = DialogueParseResult.Rejected(
                CoreText.Text(BringMeParseTexts.WhatBring));
            return true;
        }

        // A word that is no item sends the sentence to chat.
        if (english)
        {
            if (GivePhraseParser.EnNotItems.Contains(item[item.Count - 1]))
            {
                return false;
            }
        }
        else
        {
            foreach (var word in item)
            {
                if (GivePhraseParser.NotItems.Contains(word))
                {
                    return false;
                }

                if (word.Length >= 7)
                {
                    foreach (var ending in GivePhraseParser.NotItemEndings)
                    {
                        if (word.EndsWith(
                                ending,
                                StringComparison.Ordinal))
                        {
                            return false;
                        }
                    }
                }
            }
        }

        // A broad word is refused before any amount check.
        foreach (var word in item)
        {
            if (english
                    ? GivePhraseParser.EnBroad.Contains(word)
                    : GivePhraseParser.Broad.Contains(word))
            {
                result = DialogueParseResult.Rejected(
                    CoreText.Text(BringMeParseTexts.Broad));
                return true;
            }
        }

        // The refusals are tried in this order: number with «all», fraction, out-of-range amount,
        // then a vague word with neither number nor «all».
        if (all && hasAmount)
        {
            result = DialogueParseResult.Rejected(
                CoreText.Text(BringMeParseTexts.NumberOrAll));
            return true;
        }

        if (fraction)
        {
            result = DialogueParseResult.Rejected(
                CoreText.Format(BringMeParseTexts.Fraction, MaximumAmount));
            return true;
        }

        if (overRange)
        {
            // "bring me 1000 wood from the chest" reaches this branch and hears the range with 999
            // filled in.
            result = DialogueParseResult.Rejected(
                CoreText.Format(BringMeParseTexts.AmountRange, MaximumAmount));
            return true;
        }

        if (vague && !hasAmount && !all)
        {
            result = DialogueParseResult.Rejected(
                CoreText.Text(BringMeParseTexts.Vague));
            return true;
        }

        // The catalogue is consulted only when no source is named; with a source, an unknown
        // phrase is still packed.
        if (!source && !IsKnown(phrase))
        {
            return false;
        }

        // A number, including the article's 1, gives mode "n" and its amount; «all» gives "all";
        // otherwise "one". Only "n" carries a non-zero amount, which the checks above have kept
        // within 1 to 999.
        var mode = hasAmount
            ? "n"
            : all
                ? "all"
                : "one";
        result = DialogueParseResult.Parsed(
            new DialogueIntent(
                DialogueIntentKind.ItemHandover,
                hasAmount
                    ? amount
                    : 0,
                Pack(
                    mode,
                    phrase)));
        return true;
    }

    /// <summary>Каталог may be absent or still warming; absence keeps the sentence.</summary>
    private static bool IsKnown(
        string phrase)
    {
        // A missing check delegate, or one that throws, counts the phrase as known, so the
        // sentence stays a bring-me errand rather than going to chat.
        var check = GivePhraseParser.KnownItemPhrase;
        if (check == null)
        {
            return true;
        }

        try
        {
            return check(
                phrase);
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// These verbs alone let a Russian sentence pass without a source.
    /// </summary>
    private static readonly HashSet<string> RuBring = new(StringComparer.Ordinal)
    {
        "принеси",
        "принесите",
        "притащи",
        "притащите",
        "вынеси",
        "вынесите"
    };

    /// <summary>Give verbs: accepted only together with a source.</summary>
    private static readonly HashSet<string> RuGive = new(StringComparer.Ordinal)
    {
        "дай",
        "дайте",
        "отдай",
        "отдайте",
        "передай",
        "передайте",
        "подай",
        "подайте",
        "достань",
        "достаньте",
        "выдай",
        "выдайте"
    };

    /// <summary>
    /// Skipped anywhere after the verb; «ка» and «-ка» cover the particle when it stands apart from
    /// the verb.
    /// </summary>
    private static readonly HashSet<string> RuFillers = new(StringComparer.Ordinal)
    {
        "мне",
        "нам",
        "пожалуйста",
        "ка",
        "-ка",
        "сюда",
        "ко"
    };

    /// <summary>
    /// Read as «all» only before the first item word.
    /// </summary>
    private static readonly HashSet<string> RuAll = new(StringComparer.Ordinal)
    {
        "все",
        "всё",
        "всю",
        "весь",
        "всех",
        "всего",
        "всей",
        "всем"
    };

    /// <summary>
    /// Skipped only after a number and before any item word.
    /// </summary>
    private static readonly HashSet<string> RuCountSuffix = new(StringComparer.Ordinal)
    {
        "шт",
        "штук",
        "штуки",
        "штуку",
        "штука"
    };

    /// <summary>
    /// Skipped only before the first item word.
    /// </summary>
    private static readonly HashSet<string> RuPossessive = new(StringComparer.Ordinal)
    {
        "мой",
        "мою",
        "мои",
        "мое",
        "моё",
        "моего",
        "моих",
        "наш",
        "нашу",
        "наши",
        "наше",
        "нашего",
        "наших"
    };

    /// <summary>Pointing words name a thing only the speaker sees; such a sentence stays for the dialogue model.</summary>
    private static readonly HashSet<string> RuPointing = new(StringComparer.Ordinal)
    {
        "этого",
        "этих",
        "этой",
        "того",
        "тех",
        "той",
        "этот",
        "эту",
        "эти",
        "этом"
    };

    /// <summary>Words allowed between «из» and the container word.</summary>
    private static readonly HashSet<string> RuQualifiers = new(StringComparer.Ordinal)
    {
        "всех",
        "наших",
        "моих",
        "любых",
        "любого",
        "разрешенных",
        "разрешенного",
        "ближайших",
        "ближайшего",
        "домашних",
        "базовых",
        "общих",
        "общего",
        "наш",
        "нашего",
        "моего",
        "всего"
    };

    /// <summary>Stems of the container words after «из» / «со».</summary>
    private static readonly string[] RuContainerStems = new[]
    {
        "сундук",
        "ящик",
        "склад",
        "хранилищ",
        "кладов"
    };

    /// <summary>
    /// Some words here are also fillers; this list matters for the place words «дома», «базе» and
    /// «базы», which are skipped only after a source.
    /// </summary>
    private static readonly HashSet<string> RuAfterSource = new(StringComparer.Ordinal)
    {
        "дома",
        "базе",
        "базы",
        "рядом",
        "поблизости",
        "сюда",
        "мне",
        "ко",
        "пожалуйста",
        "ка",
        "-ка"
    };

    /// <summary>Prepositions of a place named after the source; the place itself is a closed list.</summary>
    private static readonly HashSet<string> RuPlacePreps = new(StringComparer.Ordinal)
    {
        "у",
        "на",
        "около",
        "возле"
    };

    /// <summary>
    /// «базе» is also in RuOther, so before a source it refuses the sentence.
    /// </summary>
    private static readonly HashSet<string> RuPlaceWords = new(StringComparer.Ordinal)
    {
        "дома",
        "базе",
        "базы"
    };

    /// <summary>
    /// Any of these words refuses the sentence unless an earlier branch claims it, as the place
    /// prepositions do for «у» and «на» after a source.
    /// </summary>
    private static readonly HashSet<string> RuOther = new(StringComparer.Ordinal)
    {
        "в",
        "во",
        "на",
        "у",
        "к",
        "от",
        "до",
        "для",
        "про",
        "по",
        "за",
        "под",
        "над",
        "об",
        "при",
        "без",
        "через",
        "между",
        "с",
        "и",
        "потом",
        "затем",
        "а",
        "но",
        "или",
        "когда",
        "пока",
        "после",
        "тогда",
        "меня",
        "нас",
        "тебя",
        "себя",
        "себе",
        "его",
        "ее",
        "их",
        "ему",
        "ей",
        "им",
        "домой",
        "дом",
        "базу",
        "базе",
        "npc",
        "нпс",
        "напарник",
        "напарника",
        "напарнику",
        "компаньон",
        "компаньона",
        "companion",
        "управление",
        "управления",
        "владение",
        "владения",
        "права",
        "право"
    };

    /// <summary>
    /// Without a source only "bring" passes; "fetch" needs a named source.
    /// </summary>
    private static readonly HashSet<string> EnBring = new(StringComparer.Ordinal)
    {
        "bring",
        "fetch"
    };

    /// <summary>Give verbs: accepted only with a receiver («me», «us», «to me»).</summary>
    private static readonly HashSet<string> EnGive = new(StringComparer.Ordinal)
    {
        "get",
        "grab",
        "give",
        "pass",
        "hand"
    };

    /// <summary>
    /// At most two of these may stand before the verb; "here" and "now" are also fillers after it.
    /// </summary>
    private static readonly HashSet<string> EnLead = new(StringComparer.Ordinal)
    {
        "here",
        "hey",
        "ok",
        "okay",
        "now",
        "so",
        "well",
        "alright"
    };

    /// <summary>
    /// Skipped anywhere after the verb.
    /// </summary>
    private static readonly HashSet<string> EnFillers = new(StringComparer.Ordinal)
    {
        "please",
        "pls",
        "plz",
        "just",
        "now",
        "kindly",
        "thanks",
        "over",
        "here"
    };

    /// <summary>
    /// Read as «all» only before the first item word, and refused after it.
    /// </summary>
    private static readonly HashSet<string> EnAll = new(StringComparer.Ordinal)
    {
        "all",
        "every"
    };

    /// <summary>
    /// "storage" is also a qualifier, but the container test runs first, so it counts as a
    /// container.
    /// </summary>
    private static readonly HashSet<string> EnContainers = new(StringComparer.Ordinal)
    {
        "chest",
        "chests",
        "box",
        "boxes",
        "crate",
        "crates",
        "container",
        "containers",
        "storage",
        "stash",
        "stockpile",
        "warehouse",
        "storeroom"
    };

    /// <summary>«that chest», «this crate»: a pointing word refuses the source and the item alike.</summary>
    private static readonly HashSet<string> EnPointing = new(StringComparer.Ordinal)
    {
        "this",
        "that",
        "these",
        "those"
    };

    /// <summary>
    /// "of" lets phrases such as "out of all of our chests" reach the container word.
    /// </summary>
    private static readonly HashSet<string> EnQualifiers = new(StringComparer.Ordinal)
    {
        "the",
        "my",
        "our",
        "all",
        "any",
        "every",
        "base",
        "home",
        "storage",
        "nearby",
        "permitted",
        "allowed",
        "granted",
        "wooden",
        "of"
    };

    /// <summary>Words skipped after the source has been named.</summary>
    private static readonly HashSet<string> EnAfterSource = new(StringComparer.Ordinal)
    {
        "home",
        "the",
        "base",
        "nearby",
        "here",
        "me",
        "us",
        "please",
        "pls",
        "plz",
        "now"
    };

    /// <summary>Prepositions of a place named after the source; the place itself is a closed list.</summary>
    private static readonly HashSet<string> EnPlacePreps = new(StringComparer.Ordinal)
    {
        "at",
        "near",
        "by"
    };

    /// <summary>
    /// A place word is accepted only after a place preposition that follows the source.
    /// </summary>
    private static readonly HashSet<string> EnPlaceWords = new(StringComparer.Ordinal)
    {
        "home",
        "base",
        "here",
        "nearby"
    };

    /// <summary>
    /// Several of these words, such as "from", "out", "at", "near", "by", "of" and "home", refuse
    /// only where no earlier branch claims them first.
    /// </summary>
    private static readonly HashSet<string> EnOther = new(StringComparer.Ordinal)
    {
        "in",
        "into",
        "inside",
        "on",
        "onto",
        "off",
        "of",
        "at",
        "for",
        "with",
        "without",
        "near",
        "next",
        "about",
        "around",
        "under",
        "above",
        "below",
        "behind",
        "through",
        "between",
        "until",
        "till",
        "than",
        "as",
        "up",
        "down",
        "across",
        "along",
        "within",
        "outside",
        "beside",
        "toward",
        "towards",
        "away",
        "per",
        "via",
        "unto",
        "upon",
        "among",
        "against",
        "beyond",
        "past",
        "from",
        "out",
        "by",
        "it",
        "them",
        "him",
        "her",
        "its",
        "itself",
        "you",
        "yourself",
        "myself",
        "himself",
        "herself",
        "themselves",
        "i",
        "we",
        "they",
        "he",
        "she",
        "who",
        "whom",
        "what",
        "which",
        "where",
        "when",
        "why",
        "how",
        "everyone",
        "everybody",
        "someone",
        "somebody",
        "anyone",
        "anybody",
        "nobody",
        "his",
        "their",
        "and",
        "then",
        "also",
        "or",
        "but",
        "while",
        "once",
        "if",
        "because",
        "too",
        "plus",
        "afterwards",
        "later",
        "before",
        "after",
        "else",
        "otherwise",
        "npc",
        "companion",
        "companions",
        "control",
        "ownership",
        "owner",
        "leadership",
        "transfer",
        "permission",
        "rights",
        "right",
        "authority",
        "home",
        "map",
        "maps",
        "portal",
        "portals"
    };
}
