/*
 * Turns one chat line into a goal-loop intent: gather a resource and deliver or stock it in a
 * chest, or carry wood home. TryParse first tidies the text, then checks a fixed table of status,
 * cancel and resume phrases, and only after that converts spoken numbers to digits. Next it tries
 * the home-delivery patterns, then strips an optional far-distance phrase and tries the stock,
 * gather-and-deliver and bring patterns in that order. A recognised but invalid order still
 * returns true, carrying a Rejected result with a localized message. A false result means the text
 * is not a goal-loop phrase at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Phrasebook for goal loops; no Unity and no Valheim API.</summary>
    public static class GoalLoopPhraseParser
    {
        /// <summary>
        /// Upper bound for chest orders. TryParse also rejects any amount written with four digits,
        /// so the real accepted range is 1..200.
        /// </summary>
        public const int MaximumQuantity = 200;
        /// <summary>
        /// Every inflection listed here, like every English word in ResEn, is reduced by
        /// CanonicalResource to one internal resource name by its prefix.
        /// </summary>
        private const string ResRu = "(?<res>дерева|дерево|деревьев|древесины|древесину|древесина|дров|дрова|бревен|бревна|бревно|камня|камень|камней|камни|кремня|кремень|кремней|кремни|меди|медь|медной руды|медную руду|железного лома|железный лом|железа|железо|металлолома|металлолом|малины|малина|малину|слизи|слизь|одуванчиков|одуванчики|одуванчик)";
        private const string ResEn = "(?<res>wood|logs?|trees?|stones?|flint|copper(?: ore)?|iron(?: scrap)?|scrap(?: iron| metal)?|raspberr(?:y|ies)|ooze|dandelions?)";
        /// <summary>
        /// Optional work radius of one or two digits with at most one decimal, using a dot or a
        /// comma, such as "в радиусе 7,5 м". The chest patterns include this fragment twice, so the
        /// same "radius" group can capture twice.
        /// </summary>
        private const string RadRu = "(?: (?:в радиусе|радиусом) (?<radius>[0-9]{1,2}(?:[.,][0-9])?) ?(?:м|метров|метра))?";
        private const string RadEn = "(?: (?:within|radius of|radius) (?<radius>[0-9]{1,2}(?:[.,][0-9])?) ?(?:m|meters|metres))?";
        private const string ChestRu = "(?:сундук|сундука|сундуке|склад|склада|складе|ящик|ящика)";
        private const string ChestEn = "(?:the |a )?(?:chest|container|storage)";
        private const string PlaceRu = "(?:поставь|построй|сделай|установи)(?: (?:один|временный|деревянный))* сундук";
        private const string PlaceEn = "(?:place|build|put down|set up|make)(?: (?:a|one|temporary|wooden|staging))* chest";
        /// <summary>
        /// The optional "stage" group matches a request to place a chest when one is needed. It
        /// accepts the condition before or after the place verb, or an "if there is no chest"
        /// lead-in. When none of these appear, the group does not succeed.
        /// </summary>
        private const string StageRu = "(?<stage>(?: и)? (?:если (?:нужно|надо|необходимо)|при необходимости) " + PlaceRu + "|(?: и)? " + PlaceRu + " (?:если (?:нужно|надо|необходимо)|при необходимости)| (?:если (?:рядом )?нет (?:подходящего |разрешенного )?сундука) " + PlaceRu + ")?";
        private const string StageEn = "(?<stage>(?: and)? (?:if needed|when needed|if necessary) " + PlaceEn + "|(?: and)? " + PlaceEn + " (?:if needed|when needed|if necessary)| (?:if there is no chest|if there is none) " + PlaceEn + ")?";
        private const string AmountOpt = "(?: (?<amount>[0-9]{1,4}))?";
        private const string AmountReq = " (?<amount>[0-9]{1,4})";
        /// <summary>
        /// Far distance is either 70..9999 metres or 1..9.9 km. The lookahead means the unit must
        /// end the word. A comma decimal survives here because TryParse keeps only commas that sit
        /// between digits.
        /// </summary>
        private const string FarNumRu = "(?:(?<far>(?:[7-9][0-9]|[1-9][0-9]{2,3})) ?(?:метров|метра|метрах|м)(?![а-яa-z0-9])|(?<km>[1-9](?:[.,][0-9])?) ?(?:километров|километра|километре|километр|км)(?![а-яa-z0-9]))";
        /// <summary>
        /// The English kilometre form accepts only a dot as the decimal mark.
        /// </summary>
        private const string FarNumEn = "(?:(?<far>(?:[7-9][0-9]|[1-9][0-9]{2,3})) ?(?:meters|metres|m)(?![a-z0-9])|(?<km>[1-9](?:\\.[0-9])?) ?(?:kilometers|kilometres|kilometer|kilometre|km)(?![a-z0-9]))";
        /// <summary>
        /// Separate and larger limit for home deliveries. The "home" tag fills the fourth field of
        /// the intent's spec string.
        /// </summary>
        public const int HomeMaximumQuantity = 1000;
        public const string HomeTag = "home";
        private const string HomeRu = "(?:домой|на базу|в дом|к дому|до дома)(?: (?:в|на) (?:сундук|сундука|сундуке|склад|склада|складе|ящик|ящика))?";
        private const string HomeEn = "(?:home|back home|to (?:the |my )?base)(?: (?:to|into|in) (?:the |a )?(?:chest|container|storage))?";
        /// <summary>
        /// Every regex here uses this timeout. A match that runs longer throws
        /// RegexMatchTimeoutException instead of returning.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// All patterns are anchored with \A and \z and are case-sensitive lowercase, so the whole
        /// cleaned line must match exactly. Here the amount is optional so that TryParseHome can
        /// reject a missing amount with its own message.
        /// </summary>
        private static readonly Regex HomeOrderRu = new Regex("\\A(?:собери|собирай|насобирай|добудь|добывай|набери|наруби|нарубай|сруби|руби|заготовь)(?: (?:мне|нам))?(?: (?<amount>[0-9]{1,4}))? " + ResRu + RadRu + " и (?:доставь|доставляй|отнеси|относи|принеси|сложи|положи|сдай|отправь|неси|носи|тащи|таскай|перетаскай|перенеси)(?: (?:это|их|его|все|всё|добытое|собранное|добычу))? (?:домой|на базу|в дом|к дому|до дома)(?: (?:в|на) " + ChestRu + ")?\\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex HomeOrderEn = new Regex("\\A(?:collect|gather|harvest|chop(?: down)?|cut(?: down)?|fell|get)(?: (?<amount>[0-9]{1,4}))? " + ResEn + RadEn + " and (?:deliver|bring|carry|take|haul|put|store)(?: (?:it|them|that|all|everything))? (?:home|back home|to (?:the |my )?base)(?: (?:to|into|in) " + ChestEn + ")?\\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Gather-and-deliver order with an optional amount. The radius may follow either the
        /// resource or the chest, and a staging clause may close the line. TryParse reports these
        /// as mode 1.
        /// </summary>
        private static readonly Regex NewRu = new Regex("\\A(?:собери|собирай|насобирай|нарви|добудь|добывай|набери|наруби|нарубай|сруби|руби|заготовь|накопай)" + AmountOpt + " " + ResRu + RadRu + " и (?:доставь|доставляй|отнеси|принеси|сложи|положи|сдай|отправь|относи)(?: (?:это|их|его|все|всё|добытое|собранное|добычу))? (?:в|на|до) " + ChestRu + RadRu + StageRu + "\\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex NewEn = new Regex("\\A(?:collect|gather|harvest|chop(?: down)?|cut(?: down)?|mine|fell|get)" + AmountOpt + " " + ResEn + RadEn + " and (?:deliver|bring|carry|take|haul|put|store)(?: (?:it|them|that|all|everything))?(?: (?:to|into|in)) " + ChestEn + RadEn + StageEn + "\\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Bring form with a required amount and no gather verb, reported as mode 2.
        /// </summary>
        private static readonly Regex BringRu = new Regex("\\A(?:принеси|доставь|отнеси|сложи|положи|сдай) (?<amount>[0-9]{1,4}) " + ResRu + RadRu + " (?:в|на) " + ChestRu + RadRu + StageRu + "\\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex BringEn = new Regex("\\A(?:bring|deliver|carry|take|haul|put|store) (?<amount>[0-9]{1,4}) " + ResEn + RadEn + " (?:to|into|in) " + ChestEn + RadEn + StageEn + "\\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Stock-level forms, reported as mode 3. The alternatives reuse the names "amount" and
        /// "res", so only the alternative that matched fills them.
        /// </summary>
        private static readonly Regex StockRu = new Regex("\\A(?:(?:доведи|подними|увеличь|пополни) запас " + ResRu + " (?:в|на) " + ChestRu + " до (?<amount>[0-9]{1,4})|(?:накопи|накопай|держи) (?<amount>[0-9]{1,4}) " + ResRu + " (?:в|на) " + ChestRu + "|(?:пусть|хочу чтобы|хочу) в (?:сундуке|складе) (?:будет|лежит|было|лежало) (?<amount>[0-9]{1,4}) " + ResRu + ")" + RadRu + StageRu + "\\z", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex StockEn = new Regex("\\A(?:(?:raise|increase|top up|bring up) the (?:chest )?stock of " + ResEn + " in the chest to (?<amount>[0-9]{1,4})|(?:keep|stock|store|have) (?<amount>[0-9]{1,4}) " + ResEn + " in the chest)" + RadEn + StageEn + "\\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// The leading space is part of the match, so removing it leaves no gap before the next
        /// word.
        /// </summary>
        private static readonly Regex FarRu = new Regex(" (?:за|в|на расстоянии|примерно в|примерно за|около) " + FarNumRu + "(?: от (?:базы|сундука|дома|меня))?", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex FarEn = new Regex(" (?:(?:at|about|around|roughly|approximately) " + FarNumEn + "(?: away| from (?:the )?(?:base|chest|home|me))?|" + FarNumEn + "(?: away| from (?:the )?(?:base|chest|home|me)))", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Ordinal, whole-string lookup. Keys must equal the cleaned text exactly, before spoken
        /// numbers are converted.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntentKind> Exact = new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal) { ["что с целью"]=DialogueIntentKind.GoalLoopStatus, ["как цель"]=DialogueIntentKind.GoalLoopStatus, ["как продвигается цель"]=DialogueIntentKind.GoalLoopStatus, ["статус цели"]=DialogueIntentKind.GoalLoopStatus, ["что осталось"]=DialogueIntentKind.GoalLoopStatus, ["сколько осталось"]=DialogueIntentKind.GoalLoopStatus, ["сколько уже сдал"]=DialogueIntentKind.GoalLoopStatus, ["что с доставкой"]=DialogueIntentKind.GoalLoopStatus, ["как доставка"]=DialogueIntentKind.GoalLoopStatus, ["goal status"]=DialogueIntentKind.GoalLoopStatus, ["how is the goal"]=DialogueIntentKind.GoalLoopStatus, ["how is the goal going"]=DialogueIntentKind.GoalLoopStatus, ["what is left"]=DialogueIntentKind.GoalLoopStatus, ["what is the remainder"]=DialogueIntentKind.GoalLoopStatus, ["how much is left"]=DialogueIntentKind.GoalLoopStatus, ["отмени цель"]=DialogueIntentKind.Cancel, ["отмени доставку"]=DialogueIntentKind.Cancel, ["прекрати цель"]=DialogueIntentKind.Cancel, ["cancel the goal"]=DialogueIntentKind.Cancel, ["cancel goal"]=DialogueIntentKind.Cancel, ["продолжай цель"]=DialogueIntentKind.Resume, ["продолжи цель"]=DialogueIntentKind.Resume, ["продолжай доставку"]=DialogueIntentKind.Resume, ["continue the goal"]=DialogueIntentKind.Resume, ["resume the goal"]=DialogueIntentKind.Resume, ["continue goal"]=DialogueIntentKind.Resume };
        /// <summary>
        /// Handles "gather N wood and carry it home". It returns false when the text is not such a
        /// phrase, and true with either a Parsed or a Rejected result.
        /// </summary>
        private static bool TryParseHome(string text, out DialogueParseResult result)
        {
            result = default;
            // Cheap keyword filter before running the regexes. "дом" also covers "домой", "дому"
            // and "дома".
            if (text.IndexOf("домой", StringComparison.Ordinal) < 0 && text.IndexOf("базу", StringComparison.Ordinal) < 0 && text.IndexOf("дом", StringComparison.Ordinal) < 0 && text.IndexOf(HomeTag, StringComparison.Ordinal) < 0 && text.IndexOf("base", StringComparison.Ordinal) < 0) return false;
            Match match = HomeOrderRu.Match(text); if (!match.Success) match = HomeOrderEn.Match(text); if (!match.Success) return false;
            // An empty name means the word is unknown, so the phrase is treated as not ours.
            string resource = CanonicalResource(match.Groups["res"].Value); if (resource.Length == 0) return false;
            // Only wood is accepted for home delivery. Any other resource is recognised but
            // rejected.
            if (resource != "Wood") { result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.HomeWoodOnly)); return true; }
            Group amountGroup = match.Groups["amount"];
            if (!amountGroup.Success) { result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.HomeNeedAmount)); return true; }
            string amountText = amountGroup.Value;
            // The pattern allows up to four digits, so int.Parse cannot overflow here. A leading
            // zero or a value over 1000 is rejected; for example, "0050" and "1500" both fail.
            if (amountText[0] == '0' || int.Parse(amountText, CultureInfo.InvariantCulture) > HomeMaximumQuantity) { result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.HomeQuantity, HomeMaximumQuantity)); return true; }
            float radius = 0f; Group radiusGroup = match.Groups["radius"];
            if (radiusGroup.Success)
            {
                // Two radius captures count as a conflicting order, and the whole order is
                // rejected rather than one value being chosen.
                if (radiusGroup.Captures.Count > 1) { result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.WorkRadiusTwiceNothing)); return true; }
                if (!TargetGatherRequest.TryParseRadius(radiusGroup.Value, out radius)) { result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.WorkRadiusNothing)); return true; }
            }
            int amount = int.Parse(amountText, CultureInfo.InvariantCulture);
            // The spec string is fixed at mode 1, no staging and the home tag. For example,
            // "наруби 300 дерева и отнеси домой" gives amount 300 and "Wood:1:0:home", with radius
            // 0 meaning none was given.
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.GoalLoopOrder, amount, resource + ":1:0:" + HomeTag, null, radius, false));
            return true;
        }
        /// <summary>
        /// Maps a matched resource word to its internal name by checking prefixes in order. Unknown
        /// words give "". The checks run top to bottom, so the first matching prefix wins.
        /// </summary>
        public static string CanonicalResource(string word) { if (word.StartsWith("дерев", StringComparison.Ordinal) || word.StartsWith("древес", StringComparison.Ordinal) || word.StartsWith("дров", StringComparison.Ordinal) || word.StartsWith("брев", StringComparison.Ordinal) || word.StartsWith("wood", StringComparison.Ordinal) || word.StartsWith("log", StringComparison.Ordinal) || word.StartsWith("tree", StringComparison.Ordinal)) return "Wood"; if (word.StartsWith("камн", StringComparison.Ordinal) || word.StartsWith("камен", StringComparison.Ordinal) || word.StartsWith("stone", StringComparison.Ordinal)) return "Stone"; if (word.StartsWith("кремн", StringComparison.Ordinal) || word.StartsWith("кремен", StringComparison.Ordinal) || word.StartsWith("flint", StringComparison.Ordinal)) return "Flint"; if (word.StartsWith("мед", StringComparison.Ordinal) || word.StartsWith("copper", StringComparison.Ordinal)) return "CopperOre"; if (word.StartsWith("желез", StringComparison.Ordinal) || word.StartsWith("металлолом", StringComparison.Ordinal) || word.StartsWith("iron", StringComparison.Ordinal) || word.StartsWith("scrap", StringComparison.Ordinal)) return "IronScrap"; if (word.StartsWith("малин", StringComparison.Ordinal) || word.StartsWith("raspberr", StringComparison.Ordinal)) return "Raspberry"; if (word.StartsWith("слиз", StringComparison.Ordinal) || word.StartsWith("ooze", StringComparison.Ordinal)) return "Ooze"; if (word.StartsWith("одуван", StringComparison.Ordinal) || word.StartsWith("dandelion", StringComparison.Ordinal)) return "Dandelion"; return ""; }
        /// <summary>
        /// Cleanup removes commas except those between digits, so "2,5" survives as a decimal. It
        /// also drops semicolons and quotes and collapses runs of spaces. Then, in this order, it
        /// strips one each of the leading "пожалуйста ", "please " and "ты " (11, 7 and 3
        /// characters).
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result) { result = default; if (normalized == null) return false; string trimmed = Regex.Replace(normalized, "(?<![0-9]),|,(?![0-9])", "").Replace(";", "").Replace("\"", "").Replace("«", "").Replace("»", "").Replace("'", ""); while (trimmed.Contains("  ")) trimmed = trimmed.Replace("  ", " "); trimmed = trimmed.Trim(); if (trimmed.StartsWith("пожалуйста ", StringComparison.Ordinal)) trimmed = trimmed.Substring(11); if (trimmed.StartsWith("please ", StringComparison.Ordinal)) trimmed = trimmed.Substring(7); if (trimmed.StartsWith("ты ", StringComparison.Ordinal)) trimmed = trimmed.Substring(3);
            // Fixed phrases produce an intent with zero amount and an empty spec.
            if (Exact.TryGetValue(trimmed, out DialogueIntentKind exactKind)) { result = DialogueParseResult.Parsed(new DialogueIntent(exactKind, 0, "", null, 0f, false)); return true; }
            // Number conversion happens only after the exact lookup, so the regexes below see
            // digits where the text spoke numbers.
            trimmed = SpokenNumbers.ToDigits(trimmed, false);
            // Home orders run before the chest filter because they need no chest word.
            if (TryParseHome(trimmed, out result)) return true;
            // Every chest-order pattern names a chest, so text without any chest word cannot match
            // and is dropped early.
            if (trimmed.IndexOf("сундук", StringComparison.Ordinal) < 0 && trimmed.IndexOf("склад", StringComparison.Ordinal) < 0 && trimmed.IndexOf("ящик", StringComparison.Ordinal) < 0 && trimmed.IndexOf("chest", StringComparison.Ordinal) < 0 && trimmed.IndexOf("container", StringComparison.Ordinal) < 0 && trimmed.IndexOf("storage", StringComparison.Ordinal) < 0) return false;
            int farMeters = 0;
            // The Russian form is tried first, and only the first far phrase found is used.
            Match far = FarRu.Match(trimmed); if (!far.Success) far = FarEn.Match(trimmed);
            // A kilometre value is scaled and rounded: "2,5 км" becomes 2.5 × 1000 = 2500 m. The
            // phrase is then cut out and the spacing repaired, so the anchored patterns below can
            // match the rest of the sentence.
            if (far.Success)
            { if (far.Groups["far"].Success) farMeters = int.Parse(far.Groups["far"].Value, CultureInfo.InvariantCulture); else farMeters = (int)Math.Round(double.Parse(far.Groups["km"].Value.Replace(',', '.'), CultureInfo.InvariantCulture) * 1000.0); trimmed = trimmed.Remove(far.Index, far.Length); while (trimmed.Contains("  ")) trimmed = trimmed.Replace("  ", " "); trimmed = trimmed.Trim(); }
            // The order sets precedence: stock forms (mode 3), then gather-and-deliver (mode 1),
            // then bring (mode 2). Each Russian pattern is tried before its English pair, and
            // stockMode ends up holding the family of whichever pattern matched.
            int stockMode = 1; Match match = StockRu.Match(trimmed); if (match.Success) stockMode = 3; if (!match.Success) { match = StockEn.Match(trimmed); if (match.Success) stockMode = 3; } if (!match.Success) { match = NewRu.Match(trimmed); stockMode = 1; } if (!match.Success) match = NewEn.Match(trimmed); if (!match.Success) { match = BringRu.Match(trimmed); stockMode = 2; } if (!match.Success) match = BringEn.Match(trimmed); if (!match.Success) return false;
            string resource = CanonicalResource(match.Groups["res"].Value); if (resource.Length == 0) return false;
            Group amountGroup = match.Groups["amount"];
            if (!amountGroup.Success) { result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.GoalNeedAmount)); return true; }
            // Four digits, a leading zero or a value over 200 are all rejected with the same
            // message. For example, "0150" fails on the leading zero and "201" fails on the limit.
            string amountText = amountGroup.Value; if (amountText.Length > 3 || amountText[0] == '0' || int.Parse(amountText, CultureInfo.InvariantCulture) > MaximumQuantity) { result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.GoalQuantity, MaximumQuantity)); return true; }
            int amount = int.Parse(amountText, CultureInfo.InvariantCulture);
            float radius = 0f; Group radiusGroup = match.Groups["radius"];
            if (radiusGroup.Success)
            {
                // The radius may appear after the resource and again after the chest. Giving both
                // is rejected instead of picking one.
                if (radiusGroup.Captures.Count > 1) { result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.WorkRadiusTwiceGoal)); return true; }
                if (!TargetGatherRequest.TryParseRadius(radiusGroup.Value, out radius)) { result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.WorkRadiusGoal)); return true; }
            }
            // An optional group that took part in no match has Success false. The length test also
            // treats an empty capture as no staging request.
            bool stage = match.Groups["stage"].Success && match.Groups["stage"].Length > 0;
            // The spec string is resource:mode:stage, with :metres added only when a far phrase
            // was found. For example, "принеси 50 камней в сундук за 150 метров" loses " за 150
            // метров", matches the bring form and yields "Stone:2:0:150".
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.GoalLoopOrder, amount, resource + ":" + stockMode.ToString(CultureInfo.InvariantCulture) + ":" + (stage ? "1" : "0") + (farMeters > 0 ? ":" + farMeters.ToString(CultureInfo.InvariantCulture) : ""), null, radius, false));
            return true; }
    }
}
