/*
 * Turns Russian or English build commands into a build intent and decodes the resulting payloads
 * again. The intent's resource is a colon-separated payload of kind:width:depth:style:near, with
 * an optional sixth field, zero. TryParse runs a cheap prefix gate, strips commas and a "from
 * scratch" tail, and rejects chest requests. It then tries the base-wall patterns, followed by a
 * fixed cascade of anchored regexes in which the first match wins. Base walls get their own
 * payload, fence:0:0:style:base or baseditch, which IsBaseWall recognises; TryUnpack reads the
 * ordinary fields of either form.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class StructurePhraseParser
    {
        /// <summary>
        /// These are inclusive bounds for each side of a requested size. TryParse rejects any
        /// spoken side outside 2–24, while 0 in a payload means no size was given.
        /// </summary>
        public const int MinimumMetres = 2;
        public const int MaximumMetres = 24;
        /// <summary>
        /// Static fields initialise in textual order, so this field must stay above the regex
        /// fields that pass it. If they read it earlier it would still be TimeSpan.Zero, which the
        /// Regex constructor refuses. Any match running longer than 250 ms throws
        /// RegexMatchTimeoutException.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);
        private const string VerbRu =
            "(?:построй|построить|построим|сделай|возведи|поставь|соорудить|сооруди|соорудим|соорудите)";
        private const string VerbEn = "(?:build|construct|make|put up|set up|erect)";
        private const string StyleRu = "(?:(?<style>каменн(?:ый|ую|ое|ого)|деревянн(?:ый|ую|ое|ого)|бревенчат(?:ый|ую|ое)) )?";
        private const string StyleEn = "(?:(?<style>stone|wooden|wood|log) )?";
        /// <summary>
        /// Some alternatives are prefixes of others, such as дом and домик. Because every full
        /// pattern ends in \z, the engine backtracks to the longer alternative when the shorter one
        /// leaves text unmatched.
        /// </summary>
        private const string KindRu = "(?<kind>небольшой дом|маленький дом|малый дом|жилой дом|длинный дом|большой дом|дом|домик|хижину|избу|холл|зал|мастерскую|верстак|рабочий верстак|рабочее место|склад|сарай|амбар|кладовую|хранилище|навес|башню|вышку|сторожевую башню|ограду|забор|изгородь|частокол|дорожку|тропинку|тропу|причал|пристань|пирс|мостки)";
        private const string KindEn = "(?:(?:a|an|the) )?(?:(?<style>stone|wooden|wood|log) )?(?<kind>(?:(?:small|little|tiny|large|big|long) )?(?:house|home|cabin|hut|longhouse|hall|workshop|storehouse|warehouse|storage|barn|shelter|canopy|tower|watchtower|fence|wall|path|road|dock|pier))";
        /// <summary>
        /// Width and depth are 1–2 digits joined by на, a Latin x, a Cyrillic х or ×, with optional
        /// unit words. The whole block is optional, and w and d are captured together. Example: " 6
        /// на 8 м" gives w=6 and d=8.
        /// </summary>
        private const string SizeRu = "(?: (?:размером |размера |размер )?(?<w>[0-9]{1,2}) ?(?:м |метров |метра )?(?:на|x|х|×) ?(?<d>[0-9]{1,2})(?: ?(?:м|метров|метра))?)?";
        private const string SizeEn = "(?: (?:sized |of |size )?(?<w>[0-9]{1,2}) ?(?:m |meters |metres )?(?:by|x|×) ?(?<d>[0-9]{1,2})(?: ?(?:m|meters|metres))?)?";
        private const string TailRu = "(?: (?<near>рядом с верстаком|у верстака|возле верстака|около верстака|над верстаком|над рабочим местом|над моим верстаком))?(?: (?:под крышей|с крышей))?(?: (?:здесь|тут|рядом|тут же|на этом месте|вот здесь|вот тут|возле меня|рядом со мной|около меня))?";
        private const string TailEn = "(?: (?<near>next to the workbench|by the workbench|near the workbench|over the workbench|above the workbench))?(?: (?:here|nearby|right here))?";
        /// <summary>
        /// This is the fifth payload field marking a wall around the base; BaseDitchFlag marks the
        /// same wall with a ditch. IsBaseWord also compares a kind word against BaseFlag, so the
        /// English kind "base" doubles as this marker.
        /// </summary>
        public const string BaseFlag = "base";
        public const string BaseDitchFlag = "baseditch";

        /// <summary>
        /// Maps a matched noun phrase to a canonical payload kind. It strips one leading article,
        /// then at most one English size word, then switches on what remains. Russian size
        /// adjectives are not stripped, so большой дом lands on hall, while "big house" loses "big"
        /// and falls to house. Any unlisted noun, such as домик, hut or cabin, defaults to house.
        /// </summary>
        private static string CanonicalKind(string word)
        {
            string s = word.Trim();
            foreach (string prefix in new[] { "a ", "an ", "the " })
            {
                if (s.StartsWith(prefix, StringComparison.Ordinal))
                {
                    s = s.Substring(prefix.Length);
                    break;
                }
            }

            // "long" is handled before any stripping. "long house" becomes "hall", and any other
            // "long ..." noun loses its size word like the rest.
            foreach (string size in new[] { "small ", "little ", "tiny ", "large ", "big ", "long " })
            {
                if (!s.StartsWith(size, StringComparison.Ordinal))
                {
                    continue;
                }

                if (size == "long " && s == "long house")
                {
                    return "hall";
                }

                s = s.Substring(size.Length);
                break;
            }
            switch (s)
            {
                case "длинный дом":
                case "большой дом":
                case "холл":
                case "hall":
                case "зал":
                case "longhouse":
                    return "hall";
                case "мастерскую":
                case "верстак":
                case "рабочий верстак":
                case "рабочее место":
                case "workshop":
                    return "workshop";
                case "склад":
                case "сарай":
                case "амбар":
                case "кладовую":
                case "хранилище":
                case "warehouse":
                case "storehouse":
                case "storage":
                case "barn":
                    return "storehouse";
                case "навес":
                case "canopy":
                case "shelter":
                    return "shelter";
                case "башню":
                case "вышку":
                case "сторожевую башню":
                case "watchtower":
                case "tower":
                    return "tower";
                case "ограду":
                case "забор":
                case "fence":
                case "wall":
                case "изгородь":
                case "частокол":
                case "стену":
                    return "fence";
                case "дорожку":
                case "тропинку":
                case "тропу":
                case "path":
                case "road":
                    return "path";
                case "причал":
                case "пристань":
                case "пирс":
                case "мостки":
                case "dock":
                case "pier":
                    return "dock";
                default:
                    return "house";
            }
        }

        /// <summary>
        /// Derives the wall material from the "with" group. Words starting with камен, or exactly
        /// "stone wall", give stone; anything containing колья or кольями, plus the English stakes
        /// forms, gives stakes. Частокол forms, palisade and stake wall give wood. Plain walls,
        /// fences and an empty group (as from укрепи базу) give an empty style.
        /// </summary>
        private static string BaseStyle(string with)
        {
            if (with.StartsWith("камен", StringComparison.Ordinal) || with == "stone wall")
            {
                return "stone";
            }

            if (with.Contains("кольями") || with.Contains("колья") || with == "stakes" || with == "sharp stakes")
            {
                return "stakes";
            }

            return with.StartsWith("частокол", StringComparison.Ordinal) || with == "palisade" || with == "stake wall"
                ? "wood"
                : "";
        }

        private static bool IsBaseWord(string kind) => kind == "базу" || kind == "дом" || kind == BaseFlag;

        /// <summary>
        /// Builds the base-wall payload with zero sizes. Example: with=частоколом and a matched
        /// ditch give "fence:0:0:wood:baseditch".
        /// </summary>
        private static DialogueParseResult BaseWall(string with, bool ditch) => DialogueParseResult.Parsed(
            new DialogueIntent(DialogueIntentKind.BuildHouse, 0, "fence:0:0:" + BaseStyle(with) + ":" +
                (ditch ? BaseDitchFlag : BaseFlag)));

        /// <summary>
        /// Requires at least five fields, with fence first and a fifth field of base or baseditch.
        /// Ordinary fence payloads carry an empty or station fifth field, so they return false, as
        /// do null and empty input.
        /// </summary>
        public static bool IsBaseWall(string resource, out string style, out bool ditch)
        {
            style = "";
            ditch = false;
            if (string.IsNullOrEmpty(resource))
            {
                return false;
            }

            string[] parts = resource.Split(':');
            if (parts.Length < 5 || parts[0] != "fence" ||
                (parts[4] != BaseFlag && parts[4] != BaseDitchFlag))
            {
                return false;
            }

            style = parts[3];
            ditch = parts[4] == BaseDitchFlag;
            return true;
        }

        /// <summary>
        /// Normalises a captured style word to stone, wood or empty. Forms starting with камен,
        /// plus stone and камня, give stone; any other non-empty word, such as log, wooden or
        /// дерева, gives wood.
        /// </summary>
        private static string Style(string word)
        {
            return word.Length == 0
                ? ""
                : word.StartsWith("камен", StringComparison.Ordinal) || word == "stone" || word == "камня"
                    ? "stone"
                    : "wood";
        }

        /// <summary>
        /// False means the text matched none of the build forms. True means the phrase is claimed,
        /// with either a parsed intent or a rejection carrying a user-facing message (chest
        /// request, only one side given, or side out of range).
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            if (normalized == null || normalized.Length < 6)
            {
                return false;
            }

            // This is a cheap filter before any regex runs; passing it does not guarantee a match.
            // Noun-first phrases get through only via the trailing or inner " построй " checks, so
            // among BuildRuAfter phrases only those using построй can succeed.
            bool starts = normalized.StartsWith("постро", StringComparison.Ordinal) ||
                          normalized.StartsWith("сдела", StringComparison.Ordinal) ||
                          normalized.StartsWith("возведи", StringComparison.Ordinal) ||
                          normalized.StartsWith("постав", StringComparison.Ordinal) ||
                          normalized.StartsWith("сооруд", StringComparison.Ordinal) ||
                          normalized.StartsWith("огород", StringComparison.Ordinal) ||
                          normalized.StartsWith("огради", StringComparison.Ordinal) ||
                          normalized.StartsWith("обнеси", StringComparison.Ordinal) ||
                          normalized.StartsWith("загород", StringComparison.Ordinal) ||
                          normalized.StartsWith("build", StringComparison.Ordinal) ||
                          normalized.StartsWith("construct", StringComparison.Ordinal) ||
                          normalized.StartsWith("make", StringComparison.Ordinal) ||
                          normalized.StartsWith("put up", StringComparison.Ordinal) ||
                          normalized.StartsWith("set up", StringComparison.Ordinal) ||
                          normalized.StartsWith("erect", StringComparison.Ordinal) ||
                          normalized.StartsWith("fence", StringComparison.Ordinal) ||
                          normalized.StartsWith("enclose", StringComparison.Ordinal) ||
                          normalized.StartsWith("wall off", StringComparison.Ordinal) ||
                          normalized.StartsWith("укрепи", StringComparison.Ordinal) ||
                          normalized.StartsWith("fortify", StringComparison.Ordinal) ||
                          normalized.EndsWith(" построй", StringComparison.Ordinal) ||
                          normalized.Contains(" построй ");
            if (!starts)
            {
                return false;
            }

            // Drop every comma except one standing between two digits.
            string value = Regex.Replace(normalized, "(?<![0-9]),|,(?![0-9])", "").Trim();
            // No pattern allows a trailing "from scratch" phrase, so it is cut off first and
            // recorded as a sixth payload field, zero. Only the first matching tail is removed.
            // Example: "построй дом с нуля" becomes "построй дом" and gives "house:0:0:::zero".
            bool fromScratch = false;
            foreach (string tail in new[] { " с нуля", " с самого нуля", " с самого начала", " from scratch" })
            {
                if (value.EndsWith(tail, StringComparison.Ordinal))
                {
                    value = value.Substring(0, value.Length - tail.Length).Trim();
                    fromScratch = true;
                    break;
                }
            }

            // Chest requests are claimed with a rejection message rather than left unmatched,
            // because none of the kind lists contains сундук or ящик.
            if (ChestNotBuilding.IsMatch(value))
            {
                result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.ChestNotBuilding));
                return true;
            }

            // Walls around the base are checked before any other building form.
            Match baseWall = BaseWallRu.Match(value);
            if (!baseWall.Success)
            {
                baseWall = BaseWallEn.Match(value);
            }

            // The "with" group is empty for the укрепи and fortify alternatives, which therefore
            // give an empty style. The ditch flag is set only when " и ров" or " and a ditch"
            // matched.
            if (baseWall.Success)
            {
                result = BaseWall(baseWall.Groups["with"].Value, baseWall.Groups["ditch"].Success);
                return true;
            }

            string kind = "";
            string style = "";
            string seenW = "";
            string seenD = "";
            string seenNear = "";

            // RU phrases put the word order in several natural ways; each form
            // is tried in turn.
            Match found = BuildRu.Match(value);
            // The cascade stops at the first success: each later block runs only while found still
            // reports failure. A phrase that fits two patterns therefore takes the earlier
            // pattern's reading.
            if (found.Success)
            {
                kind = CanonicalKind(found.Groups["kind"].Value);
                style = found.Groups["style"].Value;
                seenW = found.Groups["w"].Value;
                seenD = found.Groups["d"].Value;
                seenNear = found.Groups["near"].Value;
            }

            if (!found.Success)
            {
                found = BuildRuSizeFirst.Match(value);
                if (found.Success)
                {
                    kind = CanonicalKind(found.Groups["kind"].Value);
                    style = found.Groups["style"].Value;
                    seenW = found.Groups["w"].Value;
                    seenD = found.Groups["d"].Value;
                    seenNear = found.Groups["near"].Value;
                }
            }

            if (!found.Success)
            {
                found = BuildRuAfter.Match(value);
                if (found.Success)
                {
                    kind = CanonicalKind(found.Groups["kind"].Value);
                    style = found.Groups["style"].Value;
                    seenW = found.Groups["w"].Value;
                    seenD = found.Groups["d"].Value;
                    seenNear = found.Groups["near"].Value;
                }
            }

            if (!found.Success)
            {
                // MaterialRu captures the material as "mat", not "style"; Style later maps камня
                // to stone and дерева to wood.
                found = MaterialRu.Match(value);
                if (found.Success)
                {
                    kind = CanonicalKind(found.Groups["kind"].Value);
                    style = found.Groups["mat"].Value;
                    seenW = found.Groups["w"].Value;
                    seenD = found.Groups["d"].Value;
                    seenNear = found.Groups["near"].Value;
                }
            }

            if (!found.Success)
            {
                found = FenceRu.Match(value);
                if (found.Success)
                {
                    // FenceRu's kind group names the area being fenced, not the structure, so the
                    // payload kind is fixed to fence. The "with" group is ignored unless the
                    // phrase turns out to be a base wall.
                    kind = "fence";
                    seenW = found.Groups["w"].Value;
                    seenD = found.Groups["d"].Value;
                    // Only базу or дом without a size makes a base wall; "огороди базу 6 на 8"
                    // stays an ordinary sized fence.
                    if (seenW.Length == 0 && seenD.Length == 0 && IsBaseWord(found.Groups["kind"].Value))
                    {
                        result = BaseWall(found.Groups["with"].Value, found.Groups["ditch"].Success);
                        return true;
                    }
                }
            }

            if (!found.Success)
            {
                found = BuildEn.Match(value);
                if (found.Success)
                {
                    kind = CanonicalKind(found.Groups["kind"].Value);
                    style = found.Groups["style"].Value;
                    seenW = found.Groups["w"].Value;
                    seenD = found.Groups["d"].Value;
                    seenNear = found.Groups["near"].Value;
                }
            }

            if (!found.Success)
            {
                found = FenceEn.Match(value);
                if (found.Success)
                {
                    kind = "fence";
                    seenW = found.Groups["w"].Value;
                    seenD = found.Groups["d"].Value;
                    // FenceEn has no material or ditch groups, so an unsized "base" gives the
                    // plain payload fence:0:0::base.
                    if (seenW.Length == 0 && seenD.Length == 0 && IsBaseWord(found.Groups["kind"].Value))
                    {
                        result = BaseWall("", false);
                        return true;
                    }
                }
            }

            if (!found.Success)
            {
                return false;
            }

            // Any matched workbench phrase sets the near field to station, and a plain house by
            // the workbench becomes a workshop. Example: "построй дом у верстака" gives
            // "workshop:0:0::station".
            string near = seenNear.Length > 0 ? "station" : "";
            if (near.Length > 0 && kind == "house")
            {
                kind = "workshop";
            }

            int w = 0;
            int d = 0;
            if (seenW.Length > 0 != seenD.Length > 0)
            {
                result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.BothSides));
                return true;
            }

            if (seenW.Length > 0)
            {
                // Leading zeros are refused, so "05 на 6" is rejected as out of range rather than
                // read as 5. The length test repeats the regex's two-digit limit, which also keeps
                // int.Parse below within range.
                if (seenW.Length > 2 || seenD.Length > 2 || seenW[0] == '0' || seenD[0] == '0')
                {
                    result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.SideRange));
                    return true;
                }

                w = int.Parse(seenW, CultureInfo.InvariantCulture);
                d = int.Parse(seenD, CultureInfo.InvariantCulture);
                // Example: "построй дом 30 на 4" parses 30, which exceeds MaximumMetres, so the
                // whole request is rejected with the range message. A side of 1 is refused the
                // same way.
                if (w < MinimumMetres || w > MaximumMetres || d < MinimumMetres || d > MaximumMetres)
                {
                    result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.SideRange));
                    return true;
                }
            }

            // Example: "построй каменный дом 6 на 8 здесь" gives "house:6:8:stone:", with the
            // location word dropped and no sixth field.
            string resource = kind + ":" + w.ToString(CultureInfo.InvariantCulture) + ":" +
                              d.ToString(CultureInfo.InvariantCulture) + ":" + Style(style) + ":" + near + (fromScratch ? ":zero" : "");
            // Only shelter and storehouse get their own intent kinds. Halls, workshops, towers,
            // fences, paths and docks all travel as BuildHouse and are told apart by the payload's
            // kind field.
            var kindEnum = kind == "shelter" ? DialogueIntentKind.BuildShelter
                           : kind == "storehouse" ? DialogueIntentKind.BuildStorehouse
                           : DialogueIntentKind.BuildHouse;
            result = DialogueParseResult.Parsed(new DialogueIntent(kindEnum, 0, resource));
            return true;
        }

        /// Decodes the structure payload. Empty input gives a plain house
        /// with no size set.
        public static bool TryUnpack(
            string resource,
            out string kind,
            out int widthMetres,
            out int depthMetres,
            out string style,
            out bool nearStation)
        {
            kind = "house";
            widthMetres = depthMetres = 0;
            style = "";
            nearStation = false;
            if (string.IsNullOrEmpty(resource))
            {
                return true;
            }

            string[] parts = resource.Split(':');
            // More than six fields is treated as malformed. The sixth field, zero, is accepted
            // here but not read.
            if (parts.Length < 1 || parts.Length > 6)
            {
                return false;
            }

            kind = parts[0].Length == 0 ? "house" : parts[0];
            // Sizes are read only when at least three fields exist, using NumberStyles.None, so
            // signs, spaces or other text fail. With just kind:w, the width stays 0.
            if (parts.Length > 2 &&
                (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out widthMetres) ||
                 !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out depthMetres)))
            {
                return false;
            }

            if (parts.Length > 3)
            {
                style = parts[3];
            }

            if (parts.Length > 4)
            {
                nearStation = parts[4] == "station";
            }

            // Only the upper bound is checked, since 0 means no size. Payloads built by TryParse
            // carry either 0 or 2–24, so they pass this check.
            return widthMetres >= 0 && widthMetres <= MaximumMetres && depthMetres >= 0 &&
                   depthMetres <= MaximumMetres;
        }

        /// <summary>
        /// Example: "построй мне деревянный сарай 4 на 5 рядом с верстаком" gives kind storehouse,
        /// style wood, w=4, d=5 and near station.
        /// </summary>
        private static readonly Regex BuildRu =
            new Regex(
                "\\A" + VerbRu + "(?: мне| нам)?(?: здесь| тут)? " + StyleRu + KindRu + SizeRu + TailRu + "\\z",
                RegexOptions.CultureInvariant,
                Limit);

        /// <summary>
        /// Accepts the size directly after the verb, with no unit or размером words. Example:
        /// "построй 4 на 6 деревянный навес".
        /// </summary>
        private static readonly Regex BuildRuSizeFirst =
            new Regex(
                "\\A" + VerbRu + " (?<w>[0-9]{1,2}) ?(?:на|x|х|×) ?(?<d>[0-9]{1,2}) " + StyleRu + KindRu + TailRu + "\\z",
                RegexOptions.CultureInvariant,
                Limit);

        private static readonly Regex ChestNotBuilding = new Regex(
            "\\A(?:построй|поставь|сооруди) (?:мне |нам )?(?:сундук|ящик)(?: здесь| тут)?\\z",
            RegexOptions.CultureInvariant, Limit);

        // Noun-first phrasing: «мастерскую построй».
        private static readonly Regex BuildRuAfter =
            new Regex(
                "\\A" + StyleRu + KindRu + SizeRu + " " + VerbRu + TailRu + "\\z",
                RegexOptions.CultureInvariant,
                Limit);

        /// <summary>
        /// The article and style live inside KindEn, so the kind group holds only an optional
        /// English size word and the noun. Example: "build a stone tower 3 by 3 here" gives tower,
        /// stone, 3 and 3.
        /// </summary>
        private static readonly Regex BuildEn =
            new Regex(
                "\\A" + VerbEn + " " + KindEn + SizeEn + TailEn + "\\z",
                RegexOptions.CultureInvariant,
                Limit);

        // Wooden / stone house with the material after the noun ("из камня").
        private static readonly Regex MaterialRu =
            new Regex(
                "\\A" + VerbRu + " (?<kind>небольшой дом|маленький дом|дом|домик|длинный дом|мастерскую|верстак|рабочий верстак|рабочее место|склад|навес|башню|ограду)(?: из (?<mat>камня|дерева))" + SizeRu + TailRu + "\\z",
                RegexOptions.CultureInvariant,
                Limit);

        // "Огороди участок 2 на 3" / "обнеси базу частоколом".
        private static readonly Regex FenceRu =
            new Regex(
                "\\A(?:огороди|огради|обнеси|загороди|огородим) (?:мне |нам )?(?<kind>участок|территорию|площадку|огород|поляну|двор|базу|дом|это место)(?: (?<with>забором|оградой|изгородью|частоколом|стеной|каменной стеной|острыми кольями|кольями))?(?<ditch> и рвом)?" + SizeRu + "(?: (?:забором|оградой|изгородью))?(?: (?:здесь|тут|вокруг себя))?" + "\\z",
                RegexOptions.CultureInvariant,
                Limit);

        // "Построй стену вокруг базы" / "укрепи базу".
        private static readonly Regex BaseWallRu =
            new Regex(
                "\\A" + VerbRu + "(?: мне| нам)? (?<with>стену|каменную стену|частокол|ограду|забор|укрепления|острые колья|колья)(?<ditch> и ров)? вокруг (?:моей |нашей |своей )?(?:базы|дома|лагеря|двора|поселения)\\z|" +
                "\\Aукрепи (?:мне |нам )?(?:мою |нашу )?(?:базу|дом|лагерь|двор)\\z",
                RegexOptions.CultureInvariant,
                Limit);

        /// <summary>
        /// Example: "build a stone wall and a ditch around my base" gives style stone with the
        /// ditch flag, while "fortify the base" gives an empty style.
        /// </summary>
        private static readonly Regex BaseWallEn =
            new Regex(
                "\\A(?:build|put up|erect|make) (?:a |the )?(?<with>stone wall|wall|palisade|stake wall|fence|sharp stakes|stakes)(?<ditch> and a ditch)? around (?:the |my |our )?(?:base|house|camp|home)" +
                "\\z|\\Afortify (?:the |my |our )?(?:base|house|camp|home)\\z",
                RegexOptions.CultureInvariant,
                Limit);

        /// <summary>
        /// The fenced-area noun is optional, so "fence in 6 by 8" gives a sized fence. Only the
        /// noun "base", without a size, becomes a base wall.
        /// </summary>
        private static readonly Regex FenceEn =
            new Regex(
                "\\A(?:fence|fence in|enclose|wall off|fence off)(?: (?:the|this|my|a))? ?(?<kind>plot|area|yard|land|garden|farm|clearing|base|place)?" + SizeEn + "(?: here)?" + "\\z",
                RegexOptions.CultureInvariant,
                Limit);
    }
}
