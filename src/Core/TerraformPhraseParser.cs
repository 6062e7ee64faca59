/*
 * Parses earthworks orders into TerraformStatus, TerraformPath, TerraformLevel or TerraformTill
 * intents. TryParse cleans the text, checks the status and path phrase sets, then the level
 * patterns, then the till patterns, Russian before English each time. Side turns either size form
 * into one square side between 3 and 24, or 0 when no size is spoken. An out-of-range size makes
 * TryParse return true with a rejection. A till order may end in a planting clause, which
 * FarmPhraseParser reads for the seed and count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Earthworks orders: levelling, tilling with optional sowing, a path and status.
    /// The "radius N" form is doubled into the side of a square area.
    /// </summary>
    public static class TerraformPhraseParser
    {
        /// <summary>
        /// Lower bound on the square side, in the same units as the spoken metres. Side rejects
        /// anything outside 3 to 24 inclusive.
        /// </summary>
        public const float MinimumSide = 3f;

        public const float MaximumSide = 24f;

        /// <summary>
        /// Prefix written before a seed resource in a till intent. On its own, it means planting
        /// was asked for without naming a seed.
        /// </summary>
        public const string PlantPrefix = "plant:";

        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);

        private const string AtRu = "(?: (?:здесь|тут))?";

        /// <summary>
        /// Two size forms are accepted. The first is a radius with a required unit and at most one
        /// decimal after a point or comma; Clean keeps a comma between digits. The second is width
        /// by depth with an optional unit, separated by "на", a Latin or Cyrillic x, or ×.
        /// Examples: "в радиусе 2,5 м" and "10 на 6".
        /// </summary>
        private const string SizeRu =
            "(?: (?:в радиусе|радиусом) (?<radius>[0-9]{1,2}(?:[.,][0-9])?) ?(?:м|метров|метра)"
            + "| (?<w>[0-9]{1,2}) ?(?:на|x|х|×) ?(?<d>[0-9]{1,2})(?: ?(?:м|метров|метра))?)?";

        private const string AtEn = "(?: (?:here|around me|nearby))?";

        private const string SizeEn =
            "(?: (?:within|radius of|radius) (?<radius>[0-9]{1,2}(?:[.,][0-9])?) ?(?:m|meters|metres)"
            + "| (?<w>[0-9]{1,2}) ?(?:by|x|×) ?(?<d>[0-9]{1,2})(?: ?(?:m|meters|metres))?)?";

        /// <summary>
        /// Captures the planting clause after " и ": a planting verb plus up to 40 lower-case
        /// letters, digits or spaces. TryParse hands on the captured text with the verb included.
        /// </summary>
        private const string PlantRu =
            "(?: и (?<plant>(?:посади|посадить|засади|сажай|высади)(?: [a-zа-я0-9 ]{1,40})?))?";

        private const string PlantEn = "(?: and (?<plant>(?:plant|sow)(?: [a-z0-9 ]{1,40})?))?";

        private static readonly Regex LevelRu = new Regex(
            "\\A(?:выровняй|ровняй|разровняй|подровняй|сровняй)"
            + "(?: мне| нам)?"
            + " (?:эту |мою |нашу |всю )?(?:землю|участок|площадку|место|поверхность|грунт|почву)"
            + AtRu + SizeRu + AtRu + "\\z",
            RegexOptions.CultureInvariant, Limit);

        private static readonly Regex LevelEn = new Regex(
            "\\A(?:level|flatten|even out|smooth out)(?: out)?"
            + " (?:the |this |my |our )?(?:ground|land|plot|spot|area|site|soil)" + AtEn + SizeEn + AtEn + "\\z",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Has two branches: a tilling verb with an optional object ("вскопай грядки"), or a
        /// make/prepare verb that requires a bed or garden noun ("сделай грядки"). Place and size
        /// may follow, and the optional planting clause must come last.
        /// </summary>
        private static readonly Regex TillRu = new Regex(
            "\\A(?:(?:вспаши|вспахай|вскопай|возделай|распаши|взрыхли)"
            + "(?: (?:эту |мою |нашу |всю )?(?:землю|участок|площадку|место|поле|грядки|огород|почву))?"
            + "|(?:сделай|сделать|подготовь|приготовь|разбей|организуй)"
            + "(?: мне| нам)?"
            + " (?:эти |мои |наши )?(?:грядки|грядку|огород|поле|участок под огород|участок под грядки"
            + "|участок под посадку|землю под огород|землю под грядки|землю под посадку))"
            + AtRu + SizeRu + AtRu + PlantRu + "\\z",
            RegexOptions.CultureInvariant, Limit);

        private static readonly Regex TillEn = new Regex(
            "\\A(?:(?:till|plow|plough|dig|cultivate)(?: (?:the |this |my |our )?(?:ground|land|plot|soil|spot|area"
            + "|garden|beds))?"
            + "|(?:make|prepare|build|set up)(?: me| us)? (?:the |some |my |our )?(?:garden beds|beds|garden bed"
            + "|flower beds|plot for planting|plot|soil))"
            + AtEn + SizeEn + AtEn + PlantEn + "\\z",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Exact phrases for laying a path to the speaker. They carry no size.
        /// </summary>
        private static readonly HashSet<string> PathPhrases = new HashSet<string>(StringComparer.Ordinal)
        {
            "проложи тропу ко мне", "проложи тропинку ко мне", "проложи тропу до меня",
            "проложи тропинку до меня", "проложи дорожку ко мне", "проложи дорожку до меня",
            "протопчи тропу ко мне", "lay a path to me", "make a path to me",
            "lay a dirt path to me", "make a dirt path to me",
        };

        private static readonly HashSet<string> StatusPhrases = new HashSet<string>(StringComparer.Ordinal)
        {
            "что с земляными работами", "статус земляных работ", "земляные работы",
            "как земляные работы", "как грядки", "что с грядками", "что с землей",
            "как работа с землей", "ground work status", "terraform status",
            "how is the ground work", "how are the beds",
        };

        /// <summary>
        /// Same cleanup as the fishing parser, except that only the "пожалуйста", "please" and "ты"
        /// lead-ins are dropped, so a leading "you" stays and the patterns will not match it.
        /// </summary>
        private static string Clean(string normalized)
        {
            var clean = System.Text.RegularExpressions.Regex
                .Replace(normalized, "(?<![0-9]),|,(?![0-9])", "")
                .Replace(";", "").Replace("\"", "").Replace("«", "").Replace("»", "").Replace("'", "");
            while (clean.Contains("  ")) clean = clean.Replace("  ", " ");
            clean = clean.Trim();
            if (clean.StartsWith("пожалуйста ", StringComparison.Ordinal)) clean = clean.Substring(11);
            if (clean.StartsWith("please ", StringComparison.Ordinal)) clean = clean.Substring(7);
            if (clean.StartsWith("ты ", StringComparison.Ordinal)) clean = clean.Substring(3);
            return clean;
        }

        /// <summary>
        /// Turns the size groups of a level or till match into one square side. It returns true
        /// with side 0 when no size was spoken, true with the side when it is in range, and false
        /// with a formatted error otherwise.
        /// </summary>
        private static bool Side(Match m, out float side, out string error)
        {
            side = 0f;
            error = "";
            float value;
            if (m.Groups["radius"].Success)
            {
                // The radius is doubled into a side: "радиусом 5 м" gives 10, and radius 13 gives
                // 26, which is above 24 and rejected. The comma becomes a point, so "2,5" parses
                // as 2.5 and gives 5. A parse failure sets -1, which doubles to -2 and falls below
                // the minimum.
                if (!float.TryParse(m.Groups["radius"].Value.Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out value)) value = -1f;
                value *= 2f;
            }
            else if (m.Groups["w"].Success && m.Groups["d"].Success)
            {
                // These groups hold only one or two digits, so Parse cannot fail. The larger of
                // width and depth becomes the side, so "10 на 6" gives 10.
                var w = float.Parse(m.Groups["w"].Value, CultureInfo.InvariantCulture);
                var d = float.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture);
                value = Math.Max(w, d);
            }
            else
            {
                return true; // Size is optional.
            }

            // The range check applies to both forms. "2 на 2" gives 2 and is rejected below the
            // minimum of 3.
            if (float.IsNaN(value) || value < MinimumSide || value > MaximumSide)
            {
                error = CoreText.Format(DialogueParserTexts.TerraformSide, MinimumSide.ToString("0"),
                    MaximumSide.ToString("0"));
                return false;
            }

            side = value;
            return true;
        }

        /// <summary>
        /// False means the text is not an earthworks phrase. True carries either an intent or a
        /// rejection, which comes from an out-of-range size or is passed through from
        /// FarmPhraseParser.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            // Empty input or input over 160 characters is not examined.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 160)
            {
                return false;
            }

            var text = Clean(normalized);

            if (StatusPhrases.Contains(text))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.TerraformStatus));
                return true;
            }

            if (PathPhrases.Contains(text))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.TerraformPath));
                return true;
            }

            // Levelling is tried before tilling. A level match decides the result even when its
            // size is bad, so such text never reaches the till patterns.
            var level = LevelRu.Match(text);
            if (!level.Success) level = LevelEn.Match(text);
            if (level.Success)
            {
                if (!Side(level, out var side, out var error))
                {
                    result = DialogueParseResult.Rejected(error);
                    return true;
                }

                // The computed side, not a radius, goes into the radius argument. It is 0 when no
                // size was given.
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.TerraformLevel,
                    radius: side));
                return true;
            }

            var till = TillRu.Match(text);
            if (!till.Success) till = TillEn.Match(text);
            if (!till.Success) return false;
            if (!Side(till, out var tillSide, out var tillError))
            {
                result = DialogueParseResult.Rejected(tillError);
                return true;
            }

            // Defaults for a till order without a planting clause: an empty resource and amount 0.
            var plant = "";
            var count = 0;
            if (till.Groups["plant"].Success)
            {
                // The captured clause is trimmed and compared with the bare verbs. Anything longer
                // still holds more words and goes on to FarmPhraseParser.
                var verb = till.Groups["plant"].Value.Trim();
                if (verb == "посади" || verb == "посадить" || verb == "засади" || verb == "сажай"
                    || verb == "высади" || verb == "plant" || verb == "sow")
                {
                    // A bare planting verb names no seed, so the resource is the prefix alone and
                    // the amount stays 0.
                    result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.TerraformTill,
                        radius: tillSide, resource: TerraformPhraseParser.PlantPrefix));
                    return true;
                }

                // The whole clause, verb included, is parsed as a farm order. If FarmPhraseParser
                // does not claim it, the till order is not claimed either.
                if (!FarmPhraseParser.TryParse(verb, out var seed)) return false;
                // A farm rejection becomes this method's result unchanged.
                if (!seed.Success)
                {
                    result = seed;
                    return true;
                }

                // Only a FarmPlant intent is accepted. A plant intent with resource R and amount 4
                // yields resource "plant:R" and amount 4 here.
                if (seed.Intent.Kind != DialogueIntentKind.FarmPlant) return false;
                plant = TerraformPhraseParser.PlantPrefix + seed.Intent.Resource;
                count = seed.Intent.Amount;
            }

            // The radius argument again holds the computed side, or 0 when none was spoken.
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.TerraformTill,
                amount: count, resource: plant, radius: tillSide));
            return true;
        }
    }
}
