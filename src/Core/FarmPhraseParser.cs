/*
 * Turns garden commands into dialogue intents in steps that stop at the first hit. TryParse tidies
 * the line and looks it up in the Phrases table of fixed close, harvest, status and permission
 * phrases. It then tries the grant patterns with their optional radius. Last, it removes one
 * trailing location phrase and tries the plant pattern. Radius parsing and crop resolution are
 * also public as TryParseRadius and TryResolveCrop. A bad radius, count or crop comes back as a
 * rejection, so the phrase is still claimed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Огород по команде: передать участок (с необязательным радиусом), закрыть его, собрать урожай (с пересадкой или
    // без), узнать состояние, разрешить или запретить собирать чужие посадки и посадить семена. Фразы русские и
    // английские, всё строчными. Название культуры сводится здесь к ключу культуры. Парсер только читает строку.
    public static class FarmPhraseParser
    {
        /// <summary>
        /// Valid radii run from MinimumRadius to MaximumRadius inclusive; the rejection text shows
        /// both rounded to whole metres.
        /// </summary>
        public const float MinimumRadius = 3f;
        public const float MaximumRadius = 12f;
        public const int MaximumPlantAmount = 12;

        /// <summary>
        /// Optional radius clause such as " в радиусе 7,5 м" or " радиусом 10метров". It takes one
        /// or two digits, at most one decimal digit after a point or comma, and an optional space
        /// before the unit.
        /// </summary>
        private const string RadiusRu = @"(?: (?:в радиусе|радиусом) (?<radius>[0-9]{1,2}(?:[.,][0-9])?) ?(?:м|метров|метра))?";
        /// <summary>
        /// English twin of RadiusRu, e.g. " within 6 m" or " radius of 4.5 metres".
        /// </summary>
        private const string RadiusEn = @"(?: (?:within|radius of|radius) (?<radius>[0-9]{1,2}(?:[.,][0-9])?) ?(?:m|meters|metres))?";
        /// <summary>
        /// Three anchored forms: "веди огород здесь в радиусе 8 м", "пусть будет наш огород" and
        /// "огород здесь радиусом 5 м". A bare "огород" never reaches this pattern, because the
        /// fixed table maps it to status first.
        /// </summary>
        private static readonly Regex GrantRu = new Regex(@"\A(?:(?:можешь|разрешаю|давай) )?(?:вести|веди) (?:этот |мой |наш )?огород(?: здесь)?" + RadiusRu + @"\z|\A(?:здесь )?(?:будет|пусть будет) (?:твой |наш |мой )?огород(?: здесь)?" + RadiusRu + @"\z|\Aогород здесь" + RadiusRu + @"\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250.0));
        /// <summary>
        /// Matches e.g. "you may tend the farm here within 10 m" and "the garden is here".
        /// </summary>
        private static readonly Regex GrantEn = new Regex(@"\A(?:you (?:may|can) |allow you to )?(?:tend|keep|run|manage) (?:the |a |this |our )?(?:garden|farm)(?: here)?" + RadiusEn + @"\z|\A(?:the )?garden (?:is )?here" + RadiusEn + @"\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250.0));
        /// <summary>
        /// Verb, then an optional count, seed word, crop and trailing seed word. "посади 4 семена
        /// моркови" gives amount 4 and crop "моркови"; "plant carrot seeds" gives crop "carrot".
        /// "jotun puffs" comes before the one-word crop alternative, so the two-word name is kept
        /// whole.
        /// </summary>
        private static readonly Regex Plant = new Regex(@"\A(?:посади|посадить|засади|сажай|высади|plant|sow)(?: (?<amount>[0-9]{1,3}))?(?: (?<seeds>семена|семян|семечки|семечек|клубни|клубней|seeds|tubers))?(?: (?<crop>jotun puffs|[a-zа-я]+))?(?: (?<seeds2>seeds|tubers))?\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250.0));
        /// <summary>
        /// Location endings removed before the plant match. Only the first ending that fits is
        /// removed, so "посади репу на огороде" is matched as "посади репу".
        /// </summary>
        private static readonly string[] Tails = new[] { " на огороде", " в огороде", " на участке", " на грядках",
            " на грядки", " здесь", " in the garden", " on the plot", " here" };

        /// <summary>
        /// Every accepted spelling, Russian cases and English plurals included, maps to one of
        /// seven canonical keys. Lookup is ordinal, so keys are lower-case and spelled with е
        /// rather than ё.
        /// </summary>
        private static readonly Dictionary<string, string> Crops = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "морковь", "carrot" }, { "моркови", "carrot" }, { "морковку", "carrot" },
            { "морковки", "carrot" }, { "морковка", "carrot" }, { "carrot", "carrot" },
            { "carrots", "carrot" },
            { "репа", "turnip" }, { "репу", "turnip" }, { "репы", "turnip" },
            { "репой", "turnip" }, { "turnip", "turnip" }, { "turnips", "turnip" },
            { "лук", "onion" }, { "лука", "onion" }, { "onion", "onion" }, { "onions", "onion" },
            { "ячмень", "barley" }, { "ячменя", "barley" }, { "barley", "barley" },
            { "лен", "flax" }, { "льна", "flax" }, { "льняные", "flax" }, { "flax", "flax" },
            { "йотунпуфы", "jotunpuffs" }, { "пуфы", "jotunpuffs" }, { "jotunpuffs", "jotunpuffs" },
            { "jotun puffs", "jotunpuffs" },
            { "магкап", "magecap" }, { "магкапы", "magecap" }, { "magecap", "magecap" }
        };

        /// <summary>
        /// Stores a finished intent for each phrase, and the count slot serves as a flag. On
        /// FarmHarvest, 1 marks the harvest-and-replant phrases. On FarmForeign, 1 allows picking
        /// other plantings and 0 limits picking to its own.
        /// </summary>
        private static Dictionary<string, DialogueIntent> Build()
        {
            Dictionary<string, DialogueIntent> phrases = new Dictionary<string, DialogueIntent>(StringComparer.Ordinal);
            string[] close = { "закрой огород", "закрыть огород", "хватит вести огород", "не веди огород",
                "забудь про огород", "забудь огород", "отмени огород", "закрываем огород",
                "close the garden", "close the farm", "stop tending the garden", "stop tending the farm",
                "do not tend the garden", "dont tend the garden" };
            foreach (string phrase in close)
            {
                phrases[phrase] = new DialogueIntent(DialogueIntentKind.FarmClose, 0, "", null, 0f);
            }
            string[] harvest = { "собери урожай", "собери урожай с огорода", "собери урожай на огороде",
                "собирай урожай", "собери весь урожай", "убери урожай", "собери созревшее на огороде",
                "собери овощи", "собери овощи с огорода", "собери вырощенное",
                "harvest the crops", "harvest the garden", "harvest the crop", "gather the harvest",
                "collect the harvest", "pick the crops", "pick the ripe crops" };
            foreach (string phrase in harvest)
            {
                phrases[phrase] = new DialogueIntent(DialogueIntentKind.FarmHarvest, 0, "", null, 0f);
            }
            string[] replant = { "собери урожай и посади заново", "собери урожай и посади снова",
                "собери урожай и сразу посади заново", "собери урожай и пересади", "собери урожай и посади заново в те же места",
                "собери урожай с огорода и посади заново", "собери и посади заново",
                "harvest the crops and replant", "harvest the garden and replant", "pick the crops and replant",
                "harvest and replant" };
            foreach (string phrase in replant)
            {
                phrases[phrase] = new DialogueIntent(DialogueIntentKind.FarmHarvest, 1, "", null, 0f);
            }
            // The bare words "огород" and "garden" count as status requests.
            string[] status = { "что с огородом", "как огород", "как дела на огороде", "что на огороде",
                "статус огорода", "огород", "твой огород", "что с урожаем", "как там огород",
                "garden status", "how is the garden", "what about the garden", "farm status", "garden" };
            foreach (string phrase in status)
            {
                phrases[phrase] = new DialogueIntent(DialogueIntentKind.FarmStatus, 0, "", null, 0f);
            }
            string[] foreign = { "можешь собирать мои посадки на огороде", "можешь собирать чужие посадки на огороде",
                "можешь собирать все культуры на огороде", "собирай все культуры на огороде",
                "собирай и мои посадки на огороде", "разрешаю собирать мои посадки на огороде",
                "разрешаю собирать все на огороде", "разрешаю собирать все культуры на огороде",
                "you may pick my crops on the garden", "you may pick my crops in the garden",
                "you can pick my crops in the garden", "pick all crops in the garden",
                "allow picking my crops in the garden" };
            foreach (string phrase in foreign)
            {
                phrases[phrase] = new DialogueIntent(DialogueIntentKind.FarmForeign, 1, "", null, 0f);
            }
            string[] ownOnly = { "собирай только свои посадки", "собирай только свои посадки на огороде",
                "не трогай мои посадки", "не собирай мои посадки", "не собирай мои посадки на огороде",
                "запрещаю собирать мои посадки", "запрещаю собирать чужие посадки",
                "pick only your own plants", "pick only your own crops", "do not pick my crops",
                "dont pick my crops", "do not touch my plants", "dont touch my plants" };
            foreach (string phrase in ownOnly)
            {
                phrases[phrase] = new DialogueIntent(DialogueIntentKind.FarmForeign, 0, "", null, 0f);
            }
            return phrases;
        }

        private static readonly Dictionary<string, DialogueIntent> Phrases = Build();

        /// <summary>
        /// Trims, lower-cases and folds ё to е before the lookup, so "Лён" resolves to "flax".
        /// Empty or whitespace input returns false with key set to "".
        /// </summary>
        public static bool TryResolveCrop(string word, out string key)
        {
            key = "";
            if (string.IsNullOrWhiteSpace(word))
            {
                return false;
            }
            return Crops.TryGetValue(word.Trim().ToLowerInvariant().Replace('ё', 'е'), out key);
        }

        // Разделитель дробной части -- точка или запятая; радиус должен лежать в пределах MinimumRadius..MaximumRadius.
        public static bool TryParseRadius(string text, out float radius)
        {
            radius = 0f;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            // The comma becomes a point, so the invariant parse reads "7,5" as 7.5.
            if (!float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
            {
                return false;
            }
            // NaN and infinity fail here along with out-of-range values: "2" and "12.5" are
            // refused, while "7,5" passes.
            return !float.IsNaN(radius) && !float.IsInfinity(radius) && radius >= MinimumRadius && radius <= MaximumRadius;
        }

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            if (normalized == null)
            {
                return false;
            }
            // Drops each comma that lacks a digit on both sides and keeps decimal commas. In "веди
            // огород, радиусом 7,5 м" the first comma goes and "7,5" stays for TryParseRadius.
            string text = Regex.Replace(normalized, @"(?<![0-9]),|,(?![0-9])", "").Replace(";", "").Replace("\"", "").Replace("«", "").Replace("»", "").Replace("'", "");
            while (text.Contains("  "))
            {
                text = text.Replace("  ", " ");
            }
            text = text.Trim();
            // Only leading courtesy words are stripped here, each at most once, in this order.
            if (text.StartsWith("пожалуйста ", StringComparison.Ordinal))
            {
                text = text.Substring("пожалуйста ".Length);
            }
            if (text.StartsWith("please ", StringComparison.Ordinal))
            {
                text = text.Substring("please ".Length);
            }
            if (text.StartsWith("ты ", StringComparison.Ordinal))
            {
                text = text.Substring("ты ".Length);
            }
            DialogueIntent kindOnly;
            // Fixed phrases come first and return their stored intent.
            if (Phrases.TryGetValue(text, out kindOnly))
            {
                result = DialogueParseResult.Parsed(kindOnly);
                return true;
            }
            Match grant = GrantRu.Match(text);
            if (!grant.Success)
            {
                grant = GrantEn.Match(text);
            }
            if (grant.Success)
            {
                float radius = 0f;
                // With no radius clause the radius stays 0, which lies below MinimumRadius and so
                // can never equal a spoken one. A present but out-of-range radius, e.g. "радиусом
                // 20 м", is rejected.
                if (grant.Groups["radius"].Success && !TryParseRadius(grant.Groups["radius"].Value, out radius))
                {
                    result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.FarmRadius,
                        MinimumRadius.ToString("0"), MaximumRadius.ToString("0")));
                    return true;
                }
                result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.FarmGrant, 0, "", null, radius));
                return true;
            }
            string core = text;
            // Endings are removed only on the planting path; the grant patterns handle "здесь" and
            // "here" themselves.
            foreach (string tail in Tails)
            {
                if (core.EndsWith(tail, StringComparison.Ordinal))
                {
                    core = core.Substring(0, core.Length - tail.Length);
                    break;
                }
            }
            Match plantMatch = Plant.Match(core);
            // A verb alone or with only a count is not claimed: "посади 3" returns false.
            if (!plantMatch.Success || (!plantMatch.Groups["seeds"].Success && !plantMatch.Groups["seeds2"].Success && !plantMatch.Groups["crop"].Success))
            {
                return false;
            }
            Group amountGroup = plantMatch.Groups["amount"];
            int amount = 0;
            if (amountGroup.Success)
            {
                // The count must be 1..MaximumPlantAmount with no leading zero, so "посади 20
                // семян репы" is rejected.
                if (amountGroup.Value[0] == '0' || !int.TryParse(amountGroup.Value, out amount) || amount < 1 || amount > MaximumPlantAmount)
                {
                    result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.FarmPlantAmount, MaximumPlantAmount));
                    return true;
                }
            }
            string cropKey = "";
            // A named crop that is unknown is rejected. With no crop at all, as in "plant seeds",
            // the key stays "" and amount is 0 unless a count was said.
            if (plantMatch.Groups["crop"].Success && !TryResolveCrop(plantMatch.Groups["crop"].Value, out cropKey))
            {
                result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.FarmCropUnknown));
                return true;
            }
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.FarmPlant, amount, cropKey, null, 0f));
            return true;
        }
    }
}
