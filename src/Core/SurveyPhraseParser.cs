using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Self-contained recognition table for the guided survey mission: surveying the
    /// surroundings ("осмотри окрестности") with an optional radius, scouting the island or
    /// biome ("разведай остров"), refusing whole-island or whole-map orders, and the exact
    /// report and stop phrases of a running survey, in Russian and English.
    /// </summary>
    public static class SurveyPhraseParser
    {
        /// <summary>
        /// Both bounds are inclusive in TryParseRadius. A surroundings radius of 16 or 128 is
        /// accepted, but 15.9 or 128.5 is not.
        /// </summary>
        public const float MinimumRadius = 16f;
        public const float MaximumRadius = 128f;

        /// <summary>
        /// The order's own radius: "в радиусе N метров" or "радиусом N метров". Optional — an
        /// order with no number surveys the default. The clause is keyword-introduced, so it
        /// cannot ride on a bare number or unit.
        /// </summary>
        private const string RadiusRu = @"(?: (?:в радиусе|радиусом) (?<{0}>[0-9]{{1,3}}(?:[.,][0-9])?) ?(?:м|метров|метра))?";

        // The same clause in English; the digit is required inside it.
        private const string RadiusEn = @"(?: (?:within|radius of|radius) (?<{0}>[0-9]{{1,3}}(?:[.,][0-9])?) ?(?:m|meters|metres))?";

        // Island and biome scouting has its own radius band.
        public const float IslandMinimumRadius = 32f;
        /// <summary>
        /// This band is inclusive too. Only whole numbers reach it, since the island patterns take
        /// no decimal part.
        /// </summary>
        public const float IslandMaximumRadius = 300f;

        /// <summary>
        /// Unlike Courtesy, none of these patterns use IgnoreCase, so only lower-case input
        /// matches. The radius clause has two slots, before and after "и отметь находки", and
        /// filling both is rejected in TryParse.
        /// </summary>
        private static readonly Regex Ru = new Regex(
            @"\A(?:осмотри|обследуй|обойди|исследуй)(?: все| всю)? (?:окрестности|окрестность|область|местность|округу)" +
                string.Format(RadiusRu, "radius") +
                @"(?: и (?:отметь|отмечай|помечай) (?:находки|найденное|все найденное))?" +
                string.Format(RadiusRu, "tail") +
            @"\z",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        // The English survey order: verb + object + optional radius and "and mark finds".
        private static readonly Regex En = new Regex(
            @"\A(?:survey|scout|inspect) (?:the )?(?:area|surroundings|surrounding area)" +
                string.Format(RadiusEn, "radius") +
                @"(?: and mark (?:the )?finds)?" +
                string.Format(RadiusEn, "tail") +
            @"\z",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// A survey of the whole island, map or world, which is refused by name.
        /// </summary>
        private static readonly Regex WholeIsland = new Regex(
            @"\A(?:осмотри|обследуй|обойди|исследуй)(?: весь| всю| все)? (?:остров|карту|мир)\z" +
            @"|\A(?:survey|explore|scout) (?:the )?(?:whole |entire )?(?:island|map|world)\z",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// The island survey is its own mission, scouting the island or the biome, optionally with
        /// a radius from the island band.
        /// </summary>
        private static readonly Regex IslandRu = new Regex(
            @"\A(?:разведай|исследуй|разведывай)(?: весь| всю| все)? (?<what>остров|биом|этот биом|местный биом)" +
                @"(?: (?:в радиусе|радиусом) (?<radius>[0-9]{1,3}) ?(?:м|метров|метра))?" +
                @"(?: и (?:отметь|отмечай|помечай) (?:находки|найденное|все найденное))?" +
                @"(?: и (?:вернись|доложи|вернись и доложи))?" +
            @"\z",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        private static readonly Regex IslandEn = new Regex(
            @"\A(?:scout|explore|survey) (?:the |this )?(?<what>island|biome)" +
                @"(?: (?:within|radius of|radius) (?<radius>[0-9]{1,3}) ?(?:m|meters|metres))?" +
                @"(?: and mark (?:the )?finds)?" +
                @"(?: and (?:come back|report|return))?" +
            @"\z",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// A comma decimal is accepted, so "12,5" is 12.5. After a false return, radius may still
        /// hold the parsed out-of-band value, so callers must not use it.
        /// </summary>
        public static bool TryParseRadius(string text, out float radius)
        {
            radius = 0f;
            if (string.IsNullOrEmpty(text))
                return false;

            if (!float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
                return false;

            return !float.IsNaN(radius) && !float.IsInfinity(radius)
                && radius >= MinimumRadius && radius <= MaximumRadius;
        }

        /// <summary>
        /// Returns true for a refusal as well as for a parse. False only means the text is no
        /// survey phrase, with result left at default. The checks run in a fixed order: exact
        /// phrases, island scouting, the whole-island refusal, then surroundings.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            if (normalized == null)
                return false;
            // Exact phrases must match the whole normalized string ordinally, so "стоп." or any
            // extra word misses here.
            if (ExactSurvey.TryGetValue(normalized, out var exactKind))
            {
                result = DialogueParseResult.Parsed(new DialogueIntent(exactKind, 0, "", null, 0f, false));
                return true;
            }

            // Island and biome scouting is tried before the surroundings phrase.
            var island = IslandRu.Match(normalized);
            // Because this runs before WholeIsland, "исследуй весь остров" becomes an island
            // survey. The refusal only catches the other verbs, "карту", "мир", and English
            // "whole" or "entire".
            if (!island.Success)
                island = IslandEn.Match(normalized);
            if (island.Success)
            {
                float islandRadius = 0f;
                var islandRadiusGroup = island.Groups["radius"];
                if (islandRadiusGroup.Success)
                {
                    // An island radius is whole metres within 32–300 inclusive. "радиусом 20 м" is
                    // refused with the island band, not the surroundings one.
                    if (!float.TryParse(islandRadiusGroup.Value, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out islandRadius)
                        || islandRadius < SurveyPhraseParser.IslandMinimumRadius
                        || islandRadius > SurveyPhraseParser.IslandMaximumRadius)
                    {
                        // The refusal names the island band.
                        result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.IslandRadius,
                            SurveyPhraseParser.IslandMinimumRadius.ToString("0"),
                            SurveyPhraseParser.IslandMaximumRadius.ToString("0")));
                        return true;
                    }
                }

                var what = island.Groups["what"].Value;
                // Every Russian biome form and English "biome" give the target "biome", and
                // everything else gives "island". A missing radius stays 0.
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Survey,
                    0, what.Contains("биом") || what == "biome" ? "biome" : "island", null, islandRadius, false));
                return true;
            }

            if (WholeIsland.IsMatch(normalized))
            {
                // A whole-island order is refused with the survey's own radius band.
                result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.WholeIsland,
                    SurveyPhraseParser.MinimumRadius.ToString("0"),
                    SurveyPhraseParser.MaximumRadius.ToString("0")));
                return true;
            }

            // Russian is tried first. The two patterns use different words, so they cannot both
            // match the same text.
            var match = Ru.Match(normalized);
            if (!match.Success)
                match = En.Match(normalized);
            if (!match.Success)
                return false;

            var before = match.Groups["radius"];
            var after = match.Groups["tail"];
            if (before.Success && after.Success)
            {
                // A second reading is never silently chosen, because the two numbers could disagree.
                result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.SurveyRadiusTwice));
                return true;
            }

            // An absent clause means the default radius (0), a present one must lie within the band.
            var radius = 0f;
            var found = before.Success ? before : after;
            // "радиусом 200 м" is refused with the 16–128 band. A radius that is given is never 0,
            // so 0 always means none was given.
            if (found.Success && !TryParseRadius(found.Value, out radius))
            {
                result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.SurveyRadius,
                    MinimumRadius.ToString("0"), MaximumRadius.ToString("0")));
                return true;
            }

            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Survey,
                0, "", null, radius, false));
            return true;
        }

        /// <summary>
        /// Exact survey control phrases: report and stop.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntentKind> ExactSurvey =
            new Dictionary<string, DialogueIntentKind>(System.StringComparer.Ordinal)
            {
                ["что нашел"] = DialogueIntentKind.SurveyReport,
                ["что ты нашел"] = DialogueIntentKind.SurveyReport,
                ["что нашли"] = DialogueIntentKind.SurveyReport,
                ["что отметил"] = DialogueIntentKind.SurveyReport,
                ["что ты отметил"] = DialogueIntentKind.SurveyReport,
                ["что нашел и отметил"] = DialogueIntentKind.SurveyReport,
                ["что ты нашел и отметил"] = DialogueIntentKind.SurveyReport,
                ["что осмотрел"] = DialogueIntentKind.SurveyReport,
                ["что ты осмотрел"] = DialogueIntentKind.SurveyReport,
                ["отчет об осмотре"] = DialogueIntentKind.SurveyReport,
                ["доложи об осмотре"] = DialogueIntentKind.SurveyReport,
                ["результат осмотра"] = DialogueIntentKind.SurveyReport,
                ["what did you find"] = DialogueIntentKind.SurveyReport,
                ["what did you mark"] = DialogueIntentKind.SurveyReport,
                ["survey report"] = DialogueIntentKind.SurveyReport,

                ["стоп"] = DialogueIntentKind.SurveyStop,
                ["вернись"] = DialogueIntentKind.SurveyStop,
                ["вернись назад"] = DialogueIntentKind.SurveyStop,
                ["вернись ко мне"] = DialogueIntentKind.SurveyStop,
                ["вернись и доложи"] = DialogueIntentKind.SurveyStop,
                ["прекрати осмотр"] = DialogueIntentKind.SurveyStop,
                ["прервать осмотр"] = DialogueIntentKind.SurveyStop,
                ["останови осмотр"] = DialogueIntentKind.SurveyStop,
                ["остановись и вернись"] = DialogueIntentKind.SurveyStop,
                ["stop"] = DialogueIntentKind.SurveyStop,
                ["come back"] = DialogueIntentKind.SurveyStop,
                ["остановись"] = DialogueIntentKind.SurveyStop,
            };
    }
}
