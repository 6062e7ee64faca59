/*
 * Recognises Russian and English campaign commands for the companion and turns them into
 * DialogueParseResult values. TryParseNextBoss and TryParseRaidVillage each handle one fixed
 * order. TryParse strips punctuation and polite prefixes and rewrites colloquial kill and
 * crypt-iron phrasing into canonical orders. It then tries dungeon sweeps, fixed status, plan,
 * cancel and resume phrases, permission toggles and finally structured order patterns. Orders
 * carry a pipe-separated payload "kind|self|level|name", with the count passed as the second
 * DialogueIntent argument; a true return holding a Rejected result means an order was recognised
 * but its amount or level was unusable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Holds no per-call state: every pattern and table is a static readonly field built once, and
    /// each method works only on its arguments.
    /// </summary>
    public static class CampaignPhraseParser
    {
        /// <summary>
        /// Limits checked after a match, for both order names and sweep items. More words or
        /// characters make the parse return false rather than a rejection message.
        /// </summary>
        public const int MaximumNameWords = 7;
        public const int MaximumNameCharacters = 64;
        /// <summary>
        /// Largest count accepted. A count of 0, a leading zero such as "05", or anything above 100
        /// yields a Rejected result whose text is formatted with this value.
        /// </summary>
        public const int MaximumAmount = 100;
        /// <summary>
        /// Names written into the payloads of the fixed next-boss and village-raid orders. Which
        /// village constant is used depends on which raid pattern matched.
        /// </summary>
        public const string NextBossText = "следующий босс";
        public const string RaidVillageText = "деревня фулингов";
        public const string RaidVillageTextEn = "fuling village";

        /// <summary>
        /// Order target: a lowercase Latin or Cyrillic letter followed by 1 to 62 letters,
        /// apostrophes, spaces or hyphens. The quantifier is lazy, so inside an anchored pattern
        /// trailing optional parts are split off instead of being swallowed into the name. For "иди
        /// добудь железо себе" the name grows only until " себе" can match, and stops at "железо".
        /// </summary>
        private const string Name = @"(?<name>[a-zа-яё][a-zа-яё' \-]{1,62}?)";
        /// <summary>
        /// Optional count of one to three digits followed by a space, placed before the name. Only
        /// digits are read here.
        /// </summary>
        private const string Amount = @"(?:(?<amount>[0-9]{1,3}) )?";
        /// <summary>
        /// Optional level 1–9 after the name. Russian forms include " до 3-го уровня" and " на 2
        /// уровне"; English forms are " level 3", " to level 3", " at level 3" and " lvl 3". Every
        /// branch writes the same "level" group.
        /// </summary>
        private const string Level = @"(?:(?: (?:до|на))? (?<level>[1-9])(?:-?го)?(?: уровня| уровень| уровне)| (?:to |at )?level (?<level>[1-9])| lvl (?<level>[1-9]))?";
        /// <summary>
        /// The Russian order patterns allow this marker both before the count and after the name.
        /// Either position sets the payload's self flag to 1.
        /// </summary>
        private const string SelfRu = @"(?<self> (?:себе|для себя))?";
        private const string SelfEn = @"(?<self> for (?:yourself|you))?";
        /// <summary>
        /// Russian go lead-in that GoOrderRu requires before the verb, optionally joined with "и",
        /// as in "сходи и скрафти".
        /// </summary>
        private const string GoRu = @"(?:(?:иди|сходи|пойди|отправляйся|ступай)(?: и)?|можешь сходить и|сходи и) ";
        private const string VerbsRu = @"(?<verb>добудь|достань|раздобудь|получи|добывай|заполучи|найди|принеси|собери|сделай|создай|скрафти|изготовь|смастери|построй|возведи|поставь|победи|убей|одолей|уничтожь|исследуй|разведай)";
        /// <summary>
        /// Narrower verb lists used when TryParse runs with bare set. They have no craft verbs and
        /// none of the find, bring or gather verbs, so a bare order maps only to kind codes 0, 2, 3
        /// or 4.
        /// </summary>
        private const string BareRu = @"(?<verb>добудь|раздобудь|получи|достань|заполучи|построй|возведи|победи|убей|одолей|уничтожь|исследуй|разведай)";
        private const string VerbsEn = @"(?<verb>get|fetch|find|obtain|acquire|gather|craft|make|build|construct|defeat|kill|beat|slay|explore)";
        private const string BareEn = @"(?<verb>get|obtain|fetch|acquire|build|construct|defeat|beat|kill|slay|explore)";
        /// <summary>
        /// Consumed so that an article or "my" does not become the first word of the name.
        /// </summary>
        private const string Article = @"(?:the |a |an |some |my )?";
        /// <summary>
        /// Russian level tail for UpgradeAnyRu. It accepts " до 3 уровня", " до 3" without the
        /// noun, or " 3-го уровня".
        /// </summary>
        private const string UpTo = @"(?: до (?<level>[1-9])(?:-?го)?(?: уровня| уровень| уровне)?| (?<level>[1-9])(?:-?го)? уровня)?";
        /// <summary>
        /// "From/in the (sunken) crypt" tail. CryptFetchRu uses it to find where the fetched item
        /// name ends.
        /// </summary>
        private const string CryptRu = @" (?:из|в|во) (?:затонувш[а-я]* )?(?:склеп[а-я]*|крипт[а-я]*)";
        /// <summary>
        /// Russian dungeon kinds, each alternative writing a named group that SweepWordsRu maps to
        /// a canonical place. Adjectives are matched as a stem plus any Cyrillic ending, so
        /// "затонувший склеп" and "затонувшего склепа" both land in the sunken group.
        /// </summary>
        private const string SweepPlaceRu = @"(?:(?<sunken>(?:затонувш|затопленн|болотн)[а-я]* (?:склеп|крипт)[а-я]*)|(?<crypt>(?:склеп|крипт|гробниц|могильник)[а-я]*|погребальн[а-я]* (?:камер|зал)[а-я]*)|(?<troll>пещер[а-я]* (?:тролл|трол)[а-я]*|тролл[а-я]* пещер[а-я]*|логов[а-я]* тролл[а-я]*)|(?<bear>медвеж[а-я]* (?:пещер|берлог)[а-я]*|берлог[а-я]*)|(?<frost>(?:ледян|горн|морозн)[а-я]* пещер[а-я]*)|(?<mine>(?:зараженн|заражен)[а-я]* шахт[а-я]*|шахт[а-я]* (?:двергов|искателей)|шахт[а-я]*)|(?<putrid>(?:гнил|смердящ)[а-я]* нор[а-я]*)|(?<ruin>обугленн[а-я]* руин[а-я]*)|(?<any>подземель[а-я]*|данж[а-я]*|катакомб[а-я]*))";

        /// <summary>
        /// Match timeout shared by every pattern here. When it is exceeded, Regex throws
        /// RegexMatchTimeoutException, which these methods do not catch.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250d);

        /// <summary>
        /// Accepts an imperative or "let's" form of killing "босса", optionally with a go lead-in
        /// and "следующего", "очередного" or "нового", or the form "иди на босса". No named target
        /// is allowed.
        /// </summary>
        private static readonly Regex NextBossRu = new Regex(@"\A(?:(?:иди|сходи|пойди|давай|го|пошли|пойдем|идем)(?: и)? )?(?:убей|победи|одолей|завали|бей|убьем|завалим|мочи|замочи|убить|бить|убивать|грохни)(?: (?:следующего|очередного|нового))? босса\z|\A(?:иди|сходи|пойдем|пошли|идем|го) на (?:следующего |очередного )?босса\z",
            RegexOptions.CultureInvariant, Limit);
        private static readonly Regex NextBossEn = new Regex(@"\A(?:go (?:and )?)?(?:kill|defeat|beat|slay) (?:the )?(?:next )?boss\z",
            RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Accepts a raid verb, or just "набег на" or "на", then an optional demonstrative, a
        /// settlement noun and a goblin or fuling noun. A leading "пожалуйста " is part of the
        /// pattern because TryParseRaidVillage does not strip it.
        /// </summary>
        private static readonly Regex RaidVillageRu = new Regex(@"\A(?:пожалуйста )?(?:(?:иди|сходи|пойди|отправляйся|ступай|давай|пошли|пойдем|идем|го)(?: и)? )?(?:(?:ограбь|разграбь|грабь|ограбим|зачисти|обчисти|обнеси|выгреби|разори|захвати|возьми|штурмуй|атакуй|напади на|сделай набег на|устрой набег на)(?: (?:мне|нам))?|набег на|на) (?:(?:эту|ту|ближайшую|ближайший|ближайшее|соседнюю|соседний) )?(?:деревн[а-я]*|лагер[а-я]*|поселени[а-я]*|стоянк[а-я]*|становищ[а-я]*|селени[а-я]*) (?:гоблин[а-я]*|фулинг[а-я]*)\z",
            RegexOptions.CultureInvariant, Limit);
        private static readonly Regex RaidVillageEn = new Regex(@"\A(?:please )?(?:go (?:and )?)?(?:raid|loot|clear|sack|plunder|attack|rob)(?: out)? (?:the |a |that |this )?(?:nearest )?(?:goblin|fuling) (?:village|camp|settlement)\z",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Full go order: lead-in, verb, optional "мне/нам", self marker, optional count, name,
        /// self marker and level. Example: "иди добудь себе 20 дерева" captures verb добудь, self,
        /// amount 20 and name "дерева".
        /// </summary>
        private static readonly Regex GoOrderRu = R(GoRu + VerbsRu + @"(?: (?:мне|нам))?" + SelfRu + " " + Amount + Name + SelfRu + Level);
        private static readonly Regex GoOrderEn = R(@"go (?:and )?" + VerbsEn + @"(?: me| us)? " + Article + Amount + Name + SelfEn + Level);
        /// <summary>
        /// Same shape without the go lead-in. Used only when TryParse is called with bare set.
        /// </summary>
        private static readonly Regex BareOrderRu = R(BareRu + @"(?: (?:мне|нам))?" + SelfRu + " " + Amount + Name + SelfRu + Level);
        private static readonly Regex BareOrderEn = R(BareEn + @"(?: me| us)? " + Article + Amount + Name + SelfEn + Level);
        /// <summary>
        /// Strict upgrade form that always needs a level.
        /// </summary>
        private static readonly Regex UpgradeRu = R(@"(?:улучши|прокачай|подними|апгрейдни|модернизируй) " + Name + @" до (?<level>[1-9])(?:-?го)? уровня");
        private static readonly Regex UpgradeEn = R(@"(?:upgrade|level up|raise) " + Article + Name + @" to level (?<level>[1-9])");
        /// <summary>
        /// Broader upgrade form with an optional level. It accepts either a direct upgrade verb
        /// plus the name, or "craft/build an upgrade for" the name.
        /// </summary>
        private static readonly Regex UpgradeAnyRu = R(@"(?:(?:иди|сходи|пойди)(?: и)? )?(?:(?:улучши|прокачай|подними|апгрейдни|модернизируй|усиль) " + Name + UpTo
            + @"|(?:скрафти|сделай|создай|построй|поставь|возведи|изготовь|смастери|добудь)(?: мне| нам)? (?:улучшени[яе]|расширени[яе]|апгрейд) (?:для |к |у )?" + Name + UpTo + ")");
        private static readonly Regex UpgradeAnyEn = R(@"(?:go (?:and )?)?(?:(?:upgrade|level up|raise|improve) " + Article + Name + @"(?: to (?:level )?(?<level>[1-9]))?"
            + @"|(?:craft|make|build|get) (?:me |us )?(?:an? |the )?(?:upgrade|extension) (?:for|of|to) " + Article + Name + @"(?: to (?:level )?(?<level>[1-9]))?)");
        /// <summary>
        /// Questions like "что ты делаешь для X", answered as campaign status. The target text is
        /// not kept.
        /// </summary>
        private static readonly Regex DoingFor = R(@"что (?:ты )?делаешь для [a-zа-я' \-]{2,40}");
        private static readonly Regex DoingForEn = R(@"what are you doing for [a-z' \-]{2,40}");
        /// <summary>
        /// "How many have you killed" questions. It allows one word for the creature and "ты" or
        /// "уже" in several positions.
        /// </summary>
        private static readonly Regex KillCount = R(@"сколько (?:ты )?(?:уже )?(?:[а-я]{2,20} )?(?:ты )?(?:уже )?(?:убил|настрелял|завалил|набил|убила|настреляла)(?: уже)?");

        /// <summary>
        /// Whole-phrase table, looked up with ordinal comparison after punctuation and polite
        /// prefixes are gone. Each spelling variant, such as "идём" and "идем", therefore needs its
        /// own key. The index-initializer syntax replaces an earlier entry on a repeated key rather
        /// than throwing.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntentKind> Exact = new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal)
        {
            ["что с кампанией"] = DialogueIntentKind.CampaignStatus,
            ["как кампания"] = DialogueIntentKind.CampaignStatus,
            ["как дела с кампанией"] = DialogueIntentKind.CampaignStatus,
            ["статус кампании"] = DialogueIntentKind.CampaignStatus,
            ["как продвигается кампания"] = DialogueIntentKind.CampaignStatus,
            ["что с задачей"] = DialogueIntentKind.CampaignStatus,
            ["как продвигается задача"] = DialogueIntentKind.CampaignStatus,
            ["как дела с сетом"] = DialogueIntentKind.CampaignStatus,
            ["что с сетом"] = DialogueIntentKind.CampaignStatus,
            ["campaign status"] = DialogueIntentKind.CampaignStatus,
            ["how is the campaign"] = DialogueIntentKind.CampaignStatus,
            ["how is the campaign going"] = DialogueIntentKind.CampaignStatus,
            ["how is the task going"] = DialogueIntentKind.CampaignStatus,
            ["что с цепочкой"] = DialogueIntentKind.CampaignStatus,
            ["как цепочка"] = DialogueIntentKind.CampaignStatus,
            ["статус цепочки"] = DialogueIntentKind.CampaignStatus,
            ["что с цепочкой боссов"] = DialogueIntentKind.CampaignStatus,
            ["как там цепочка"] = DialogueIntentKind.CampaignStatus,
            ["что с боссами"] = DialogueIntentKind.CampaignStatus,
            ["как идут дела с боссами"] = DialogueIntentKind.CampaignStatus,
            ["сколько боссов осталось"] = DialogueIntentKind.CampaignStatus,
            ["какой следующий босс"] = DialogueIntentKind.CampaignStatus,
            ["на кого идём дальше"] = DialogueIntentKind.CampaignStatus,
            ["на кого идем дальше"] = DialogueIntentKind.CampaignStatus,
            ["следующий босс кто"] = DialogueIntentKind.CampaignStatus,
            ["что дальше по боссам"] = DialogueIntentKind.CampaignStatus,
            ["покажи цепочку боссов"] = DialogueIntentKind.CampaignStatus,
            ["покажи цепочку"] = DialogueIntentKind.CampaignStatus,
            ["как продвигается цепочка"] = DialogueIntentKind.CampaignStatus,
            ["boss chain status"] = DialogueIntentKind.CampaignStatus,
            ["отмени цепочку"] = DialogueIntentKind.CampaignCancel,
            ["отмени цепочку боссов"] = DialogueIntentKind.CampaignCancel,
            ["прекрати цепочку"] = DialogueIntentKind.CampaignCancel,
            ["останови цепочку"] = DialogueIntentKind.CampaignCancel,
            ["cancel the chain"] = DialogueIntentKind.CampaignCancel,
            ["cancel the boss chain"] = DialogueIntentKind.CampaignCancel,
            ["отмена цепочки"] = DialogueIntentKind.CampaignCancel,
            ["отмена цепочки боссов"] = DialogueIntentKind.CampaignCancel,
            ["стоп цепочка"] = DialogueIntentKind.CampaignCancel,
            ["стоп цепочку"] = DialogueIntentKind.CampaignCancel,
            ["останови цепочку боссов"] = DialogueIntentKind.CampaignCancel,
            ["продолжай цепочку"] = DialogueIntentKind.Resume,
            ["продолжай цепочку боссов"] = DialogueIntentKind.Resume,
            ["продолжи цепочку боссов"] = DialogueIntentKind.Resume,
            ["какой у тебя план"] = DialogueIntentKind.CampaignPlan,
            ["какой план"] = DialogueIntentKind.CampaignPlan,
            ["какой у тебя план на кампанию"] = DialogueIntentKind.CampaignPlan,
            ["покажи план"] = DialogueIntentKind.CampaignPlan,
            ["покажи план кампании"] = DialogueIntentKind.CampaignPlan,
            ["расскажи план"] = DialogueIntentKind.CampaignPlan,
            ["расскажи свой план"] = DialogueIntentKind.CampaignPlan,
            ["план кампании"] = DialogueIntentKind.CampaignPlan,
            ["что в плане"] = DialogueIntentKind.CampaignPlan,
            ["что дальше по плану"] = DialogueIntentKind.CampaignPlan,
            ["что у тебя в плане"] = DialogueIntentKind.CampaignPlan,
            ["what is your plan"] = DialogueIntentKind.CampaignPlan,
            ["what is the plan"] = DialogueIntentKind.CampaignPlan,
            ["show the plan"] = DialogueIntentKind.CampaignPlan,
            ["campaign plan"] = DialogueIntentKind.CampaignPlan,
            ["what is the campaign plan"] = DialogueIntentKind.CampaignPlan,
            ["what is next in the plan"] = DialogueIntentKind.CampaignPlan,
            ["отмени кампанию"] = DialogueIntentKind.CampaignCancel,
            ["отмена кампании"] = DialogueIntentKind.CampaignCancel,
            ["прекрати кампанию"] = DialogueIntentKind.CampaignCancel,
            ["останови кампанию"] = DialogueIntentKind.CampaignCancel,
            ["cancel the campaign"] = DialogueIntentKind.CampaignCancel,
            ["cancel campaign"] = DialogueIntentKind.CampaignCancel,
            ["stop the campaign"] = DialogueIntentKind.CampaignCancel,
            ["abort the campaign"] = DialogueIntentKind.CampaignCancel,
            ["продолжай кампанию"] = DialogueIntentKind.Resume,
            ["продолжи кампанию"] = DialogueIntentKind.Resume,
            ["продолжай задачу"] = DialogueIntentKind.Resume,
            ["continue the campaign"] = DialogueIntentKind.Resume,
            ["resume the campaign"] = DialogueIntentKind.Resume,
            ["continue campaign"] = DialogueIntentKind.Resume,
            ["почему стоишь"] = DialogueIntentKind.WhyStopped,
            ["почему ты стоишь"] = DialogueIntentKind.WhyStopped,
            ["почему не идешь"] = DialogueIntentKind.WhyStopped,
            ["почему ты не идешь"] = DialogueIntentKind.WhyStopped,
            ["why are you standing"] = DialogueIntentKind.WhyStopped,
            ["why are you standing still"] = DialogueIntentKind.WhyStopped,
            ["why are you not moving"] = DialogueIntentKind.WhyStopped,
            ["как охота"] = DialogueIntentKind.CampaignStatus,
            ["как там охота"] = DialogueIntentKind.CampaignStatus,
            ["что с охотой"] = DialogueIntentKind.CampaignStatus,
            ["как успехи на охоте"] = DialogueIntentKind.CampaignStatus,
            ["сколько убил"] = DialogueIntentKind.CampaignStatus,
            ["сколько ты убил"] = DialogueIntentKind.CampaignStatus,
            ["сколько настрелял"] = DialogueIntentKind.CampaignStatus,
            ["how is the hunt"] = DialogueIntentKind.CampaignStatus,
            ["how is the hunt going"] = DialogueIntentKind.CampaignStatus
        };

        /// <summary>
        /// Whole-phrase toggles. The value, 1 for allow and 0 for forbid, becomes the intent's
        /// second argument.
        /// </summary>
        private static readonly Dictionary<string, int> Permission = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["разрешаю кампании"] = 1,
            ["разрешаю кампанию"] = 1,
            ["разрешаю автономные кампании"] = 1,
            ["можешь вести кампании"] = 1,
            ["можешь вести кампанию"] = 1,
            ["включи кампании"] = 1,
            ["разреши кампании"] = 1,
            ["allow campaigns"] = 1,
            ["campaigns on"] = 1,
            ["enable campaigns"] = 1,
            ["you may run campaigns"] = 1,
            ["allow campaign"] = 1,
            ["i allow campaigns"] = 1,
            ["i allow the campaign"] = 1,
            ["запрещаю кампании"] = 0,
            ["запрещаю кампанию"] = 0,
            ["выключи кампании"] = 0,
            ["не веди кампании"] = 0,
            ["campaigns off"] = 0,
            ["forbid campaigns"] = 0,
            ["disable campaigns"] = 0,
            ["no campaigns"] = 0,
            ["forbid campaign"] = 0
        };

        /// <summary>
        /// Words that may not start a name or sweep item. Only the first word is checked, so "get
        /// it" fails here even though "it" matches the Name pattern.
        /// </summary>
        private static readonly HashSet<string> NotNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "ты", "я", "мы", "вы", "он", "она", "мой", "моя", "мое", "мои", "твой", "твоя", "наш", "наша", "тебя", "меня", "нас",
            "you", "i", "we", "he", "she", "it", "your", "our", "home", "this", "that", "это", "то", "все", "всё", "меня"
        };

        /// <summary>
        /// Prepositions that may not appear anywhere in an order name. "go get wood near the base"
        /// fails because "near" is one of the name's words.
        /// </summary>
        private static readonly HashSet<string> Qualifiers = new HashSet<string>(StringComparer.Ordinal)
        {
            "из", "на", "в", "во", "у", "около", "возле", "рядом", "при", "над", "под", "за", "с", "со", "от", "по", "через",
            "between", "from", "on", "in", "at", "near", "with", "by", "into", "onto", "inside", "around"
        };

        /// <summary>
        /// Finds a conjunction standing as its own word anywhere in a name. "иди добудь дерево и
        /// камень" therefore fails instead of naming one target "дерево и камень".
        /// </summary>
        private static readonly Regex Compound = new Regex(@"(?:\A| )(?:и|потом|затем|а потом|после этого|then|and|after that|или|or)(?: |\z)",
            RegexOptions.CultureInvariant, Limit);

        /// <summary>
        /// Colloquial kill lead-ins, tried in array order. KillPhrasing replaces the first one
        /// found with "убей ", a verb BareRu accepts.
        /// </summary>
        private static readonly string[] KillPrefixes =
        {
            "пойдём бить ", "пойдем бить ", "пошли бить ", "идём бить ", "идем бить ", "иди бить ", "сходи бить ", "давай бить ",
            "надо убить ", "надо завалить ", "давай убьём ", "давай убьем ", "давай завалим ", "убьём ", "убьем ", "завалим ",
            "завали ", "прибей ", "грохни ", "замочи ", "бей ", "пошли убьем ", "пойдем убьем ", "идем убьем ", "го убьем ",
            "го бить ", "пошли завалим ", "пойдем завалим ", "го завалим ", "иди завали ", "сходи завали ", "пойди завали ",
            "иди мочи ", "сходи мочи ", "го мочи ", "мочи ", "иди замочи ", "иди грохни ", "иди прибей ", "иди убить ",
            "сходи убить ", "пойди убить ", "пошли убивать ", "го убивать "
        };

        /// <summary>
        /// Trailing kill verbs, accepted only after a single-word target.
        /// </summary>
        private static readonly string[] KillSuffixes = { " убей", " бей", " убьём", " убьем", " завали", " завалим" };

        /// <summary>
        /// Lead-ins that let a non-bare phrase reach order matching. "сходи" and "можешь сходить"
        /// have no trailing space, so longer words that begin with them also pass.
        /// </summary>
        private static readonly string[] OrderPrefixes =
        {
            "иди ", "сходи", "пойди ", "отправляйся ", "ступай ", "можешь сходить", "go ",
            "улучши ", "прокачай ", "подними ", "апгрейдни ", "модернизируй ", "upgrade ", "level up ", "raise "
        };

        /// <summary>
        /// Russian "bring N X from the crypt" form. Its name excludes "ё" and Latin letters, and
        /// only names found in CryptIron are rewritten.
        /// </summary>
        private static readonly Regex CryptFetchRu = R("(?:" + GoRu + @")?(?<verb>принеси|добудь|достань|раздобудь|собери|добывай|набери|притащи)(?: (?:мне|нам))? " + Amount + @"(?<name>[а-я][а-я \-]{1,40}?)" + CryptRu);
        /// <summary>
        /// Russian "go to the (sunken) crypt", optionally followed by "за X".
        /// </summary>
        private static readonly Regex CryptGoRu = R(@"(?:иди|сходи|пойди|отправляйся|ступай|сгоняй|сбегай) (?:в|во) (?:затонувш[а-я]* )?(?:склеп|крипту)(?: за (?<name>[а-я][а-я \-]{1,40}?))?");

        /// <summary>
        /// Forms of iron and scrap that, when asked for from a crypt, turn into a scrap-metal
        /// order.
        /// </summary>
        private static readonly HashSet<string> CryptIron = new HashSet<string>(StringComparer.Ordinal)
        {
            "железо", "железа", "железом", "железный лом", "железного лома", "железным ломом",
            "металлолом", "металлолома", "металлоломом", "лом", "лома", "ломом"
        };

        /// <summary>
        /// Russian sweep: optional go lead-in, then a clearing or looting verb, optional "мне/нам"
        /// and demonstrative, a place from SweepPlaceRu, an optional "полностью"-style adverb and
        /// an optional "за item".
        /// </summary>
        private static readonly Regex SweepRu = R(@"(?:(?:иди|сходи|пойди|отправляйся|ступай|давай)(?: и)? )?(?:зачисти|вычисти|очисти|прочисти|обчисти|выгреби|обнеси|разграбь|ограбь|обыщи)(?: (?:мне|нам))? (?:(?:этот|эту|это|тот|ту|весь|всю|все|ближайш[а-я]*) )?"
            + SweepPlaceRu + @"(?: (?:полностью|целиком|до конца|дочиста|подчистую))?(?: за (?<item>[а-я][а-я \-]{1,40}?))?");
        /// <summary>
        /// English sweep with a fixed place list. The place text itself is captured and normalised
        /// later in TrySweep.
        /// </summary>
        private static readonly Regex SweepEn = R(@"(?:go (?:and )?)?(?:clear|sweep|loot|raid|clean)(?: out)? (?:the nearest |the |a |this |that )?(?<place>sunken crypt|crypt|burial chamber|troll cave|bear cave|frost cave|mountain cave|infested mine|mine|putrid hole|charred ruin|dungeon)(?: out| completely| fully)?(?: for (?:the |some )?(?<item>[a-z][a-z \-]{1,40}?))?");

        /// <summary>
        /// Maps each SweepPlaceRu group name to the Russian place name written into the payload.
        /// </summary>
        private static readonly string[][] SweepWordsRu =
        {
            new[] { "sunken", "затопленный склеп" },
            new[] { "crypt", "склеп" },
            new[] { "troll", "пещера тролля" },
            new[] { "bear", "медвежья пещера" },
            new[] { "frost", "ледяная пещера" },
            new[] { "mine", "зараженная шахта" },
            new[] { "putrid", "гнилая нора" },
            new[] { "ruin", "обугленные руины" },
            new[] { "any", "подземелье" }
        };

        /// <summary>
        /// Returns a payload with kill code 3 and NextBossText as the name, with self flag and
        /// level both 0.
        /// </summary>
        public static bool TryParseNextBoss(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            // The length check runs on the untrimmed text, so padding counts toward the
            // 60-character limit.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 60) return false;
            string text = normalized.Trim();
            // Strips one Russian polite prefix. The English pattern has no please form, so "please
            // kill the next boss" is not accepted here.
            if (text.StartsWith("пожалуйста ", StringComparison.Ordinal)) text = text.Substring(11);
            if (!NextBossRu.IsMatch(text) && !NextBossEn.IsMatch(text)) return false;
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampaignOrder, 0, "3|0|0|" + NextBossText, null, 0f, false));
            return true;
        }

        /// <summary>
        /// Returns a kind-0 payload naming the village, with self flag and level both 0.
        /// </summary>
        public static bool TryParseRaidVillage(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 80) return false;
            string text = normalized.Trim();
            // Russian is tried first, and its result also picks which village constant goes into
            // the payload.
            bool russian = RaidVillageRu.IsMatch(text);
            if (!russian && !RaidVillageEn.IsMatch(text)) return false;
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampaignOrder, 0, "0|0|0|" + (russian ? RaidVillageText : RaidVillageTextEn), null, 0f, false));
            return true;
        }

        /// <summary>
        /// Wraps a pattern in \A and \z so it must cover the whole text, and applies the shared
        /// culture-invariant option and timeout.
        /// </summary>
        private static Regex R(string pattern)
        {
            return new Regex(@"\A" + pattern + @"\z", RegexOptions.CultureInvariant, Limit);
        }

        /// <summary>
        /// Turns the captured verb into the payload's kind code. Craft verbs give 1, build verbs 2,
        /// defeat or kill verbs 3 and explore verbs 4. Every other verb gives 0, including the get,
        /// find, bring and gather verbs and an empty string.
        /// </summary>
        private static int VerbOf(string verb)
        {
            switch (verb)
            {
                case "сделай":
                case "создай":
                case "скрафти":
                case "изготовь":
                case "смастери":
                case "craft":
                case "make":
                    return 1;
                case "построй":
                case "возведи":
                case "поставь":
                case "build":
                case "construct":
                    return 2;
                case "победи":
                case "одолей":
                case "defeat":
                case "уничтожь":
                case "убей":
                case "kill":
                case "beat":
                case "slay":
                    return 3;
                case "explore":
                case "исследуй":
                case "разведай":
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Rewrites Russian requests for iron from a crypt into the canonical "иди добудь [N
        /// ]металлолом". GoOrderRu then parses that as a kind-0 order named "металлолом". Anything
        /// else is returned unchanged.
        /// </summary>
        private static string CryptPhrasing(string text)
        {
            // Substring check that skips both regexes for text naming no crypt.
            if (text.IndexOf("склеп", StringComparison.Ordinal) < 0 && text.IndexOf("крипт", StringComparison.Ordinal) < 0) return text;
            Match go = CryptGoRu.Match(text);
            // Going to the crypt with no item, or for iron, counts as a scrap run. "иди в склеп за
            // костями" is left as it is.
            if (go.Success && (!go.Groups["name"].Success || CryptIron.Contains(go.Groups["name"].Value.Trim())))
                return "иди добудь металлолом";
            Match fetch = CryptFetchRu.Match(text);
            // Example: "принеси 20 железа из затонувшего склепа" becomes "иди добудь 20
            // металлолом", keeping the count.
            if (fetch.Success && CryptIron.Contains(fetch.Groups["name"].Value.Trim()))
                return "иди добудь " + (fetch.Groups["amount"].Success ? fetch.Groups["amount"].Value + " " : "") + "металлолом";
            return text;
        }

        /// <summary>
        /// Builds a kind-7 payload whose name is the canonical place plus the optional item, with
        /// self flag, level and amount all 0.
        /// </summary>
        private static bool TrySweep(string text, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            string place = "";
            string item = "";
            bool english = false;
            Match ru = SweepRu.Match(text);
            if (ru.Success)
            {
                // Finds which named group of SweepPlaceRu matched and takes its canonical Russian
                // place name.
                foreach (string[] pair in SweepWordsRu)
                {
                    if (ru.Groups[pair[0]].Success)
                    {
                        place = pair[1];
                        break;
                    }
                }
                if (ru.Groups["item"].Success) item = ru.Groups["item"].Value.Trim();
            }
            else
            {
                Match en = SweepEn.Match(text);
                if (!en.Success) return false;
                english = true;
                place = en.Groups["place"].Value;
                // English synonyms collapse onto canonical English places; for example, "mine"
                // becomes "infested mine".
                if (place == "burial chamber") place = "crypt";
                else if (place == "mountain cave") place = "frost cave";
                else if (place == "mine") place = "infested mine";
                if (en.Groups["item"].Success) item = en.Groups["item"].Value.Trim();
            }
            if (place.Length == 0) return false;
            if (item.Length > 0)
            {
                string[] words = item.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // The item follows the same word-count, length and first-word rules as an order
                // name. The conjunction and preposition checks are not applied to it.
                if (words.Length == 0 || words.Length > MaximumNameWords || item.Length > MaximumNameCharacters || NotNames.Contains(words[0])) return false;
                item = string.Join(" ", words);
                // Example: "зачисти склеп за железом" gives place "склеп" and item "железом". Both
                // are replaced, so the payload becomes "7|0|0|затопленный склеп за металлолом".
                if (!english && CryptIron.Contains(item) && (place == "склеп" || place == "затопленный склеп"))
                {
                    item = "металлолом";
                    place = "затопленный склеп";
                }
            }
            // Russian items are joined with " за " and English items with " for ", following the
            // input's language.
            string target = place + (item.Length > 0 ? (english ? " for " : " за ") + item : "");
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampaignOrder, 0, "7|0|0|" + target, null, 0f, false));
            return true;
        }

        /// <summary>
        /// Normalises Russian colloquial kill phrasing to "убей X", checking leading phrases first
        /// and then a trailing verb. Example: "пойдем бить троллей" becomes "убей троллей".
        /// </summary>
        private static string KillPhrasing(string text)
        {
            foreach (string prefix in KillPrefixes)
            {
                // The length check leaves a phrase that is only the prefix unchanged.
                if (text.StartsWith(prefix, StringComparison.Ordinal) && text.Length > prefix.Length)
                    return "убей " + text.Substring(prefix.Length);
            }
            foreach (string suffix in KillSuffixes)
            {
                // The first space must be the suffix's own space, so only a one-word target
                // qualifies. "тролля завали" becomes "убей тролля", while "болотного тролля
                // завали" is left as it is.
                if (text.EndsWith(suffix, StringComparison.Ordinal) && text.Length > suffix.Length && text.IndexOf(' ') == text.Length - suffix.Length)
                    return "убей " + text.Substring(0, text.Length - suffix.Length);
            }
            return text;
        }

        /// <summary>
        /// True when the text begins with any go or upgrade lead-in from OrderPrefixes.
        /// </summary>
        private static bool StartsWithOrderPrefix(string text)
        {
            foreach (string prefix in OrderPrefixes)
            {
                if (text.StartsWith(prefix, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// With bare false it accepts the full set of campaign phrases but needs a go or upgrade
        /// lead-in for orders. With bare true it skips the crypt, sweep, fixed-phrase and question
        /// steps and matches only the bare verb patterns. False means not recognised; true carries
        /// either a parsed intent or a rejection.
        /// </summary>
        public static bool TryParse(string normalized, bool bare, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            // The 120-character cap applies before any cleanup and, together with the match
            // timeout, bounds the regex work.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 120) return false;
            // A semicolon anywhere makes the phrase unrecognised before cleanup could remove it.
            if (normalized.IndexOf(';') >= 0) return false;
            int comma = normalized.IndexOf(',');
            // Commas are allowed only right after a leading "пожалуйста" (index 10) or "please"
            // (index 6). Because commas are stripped below, this check stops a list such as
            // "добудь дерево, камень" from merging into one name.
            if (comma >= 0)
            {
                bool politeRu = comma == 10 && normalized.StartsWith("пожалуйста,", StringComparison.Ordinal);
                bool politeEn = comma == 6 && normalized.StartsWith("please,", StringComparison.Ordinal);
                if (!politeRu && !politeEn) return false;
                if (normalized.IndexOf(',', comma + 1) >= 0) return false;
            }

            // Quotes and sentence punctuation are removed outright, not replaced with spaces, and
            // double spaces are then collapsed.
            string text = normalized.Replace("«", "").Replace("»", "").Replace("\"", "").Replace(",", "").Replace(";", "")
                .Replace("?", "").Replace("!", "").Replace(":", "");
            while (text.Contains("  ")) text = text.Replace("  ", " ");
            text = text.Trim();
            if (text.Length < 4) return false;
            // Only one polite prefix is removed, with Russian checked before English.
            if (text.StartsWith("пожалуйста ", StringComparison.Ordinal)) text = text.Substring(11);
            if (text.StartsWith("please ", StringComparison.Ordinal)) text = text.Substring(7);

            // Runs before every pattern match, since Amount and Level read only digits.
            text = SpokenNumbers.ToDigits(text, false);
            // The kill rewrite runs in both modes, before the crypt and sweep steps.
            text = KillPhrasing(text);
            if (!bare)
            {
                // TrySweep sees the crypt rewrite's output.
                text = CryptPhrasing(text);
                if (TrySweep(text, out result)) return true;
            }

            Match upgradeAny = Match.Empty;
            if (!bare)
            {
                // The upgrade match is computed before the fixed-phrase lookups because its
                // success also opens the lead-in gate below and is reused as the order match.
                upgradeAny = UpgradeAnyRu.Match(text);
                if (!upgradeAny.Success) upgradeAny = UpgradeAnyEn.Match(text);

                DialogueIntentKind kind;
                // Fixed phrases produce intents with an empty payload and a zero argument.
                if (Exact.TryGetValue(text, out kind))
                {
                    result = DialogueParseResult.Parsed(new DialogueIntent(kind, 0, "", null, 0f, false));
                    return true;
                }
                int permission;
                if (Permission.TryGetValue(text, out permission))
                {
                    result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampaignPermission, permission, "", null, 0f, false));
                    return true;
                }
                // The StartsWith checks keep the question regexes off unrelated text.
                if ((text.StartsWith("что ", StringComparison.Ordinal) && DoingFor.IsMatch(text))
                    || (text.StartsWith("what ", StringComparison.Ordinal) && DoingForEn.IsMatch(text)))
                {
                    result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampaignStatus, 0, "", null, 0f, false));
                    return true;
                }
                if (text.StartsWith("сколько ", StringComparison.Ordinal) && KillCount.IsMatch(text))
                {
                    result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampaignStatus, 0, "", null, 0f, false));
                    return true;
                }
                // Any remaining non-bare phrase must be an upgrade or begin with an order lead-in
                // to be matched further.
                if (!upgradeAny.Success && !StartsWithOrderPrefix(text)) return false;
            }

            Match order;
            string kindOverride = "";
            if (bare)
            {
                order = BareOrderRu.Match(text);
                if (!order.Success) order = BareOrderEn.Match(text);
            }
            else if (upgradeAny.Success)
            {
                order = upgradeAny;
                // An upgrade with a level uses kind code 2 and one without a level uses 6. Any
                // verb is ignored.
                kindOverride = upgradeAny.Groups["level"].Success ? "2" : "6";
            }
            else
            {
                order = GoOrderRu.Match(text);
                if (!order.Success) order = GoOrderEn.Match(text);
                if (!order.Success)
                {
                    // The strict upgrade patterns are tried only when neither go pattern matched,
                    // and a match there forces kind code 2.
                    order = UpgradeRu.Match(text);
                    if (!order.Success) order = UpgradeEn.Match(text);
                    if (order.Success) kindOverride = "2";
                }
            }
            if (!order.Success) return false;

            string name = order.Groups["name"].Value.Trim();
            string[] words = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Name rule failures return false rather than a rejection, so the phrase is simply
            // unrecognised.
            if (words.Length == 0 || words.Length > MaximumNameWords || name.Length > MaximumNameCharacters || NotNames.Contains(words[0]) || Compound.IsMatch(name))
                return false;
            foreach (string word in words)
            {
                if (Qualifiers.Contains(word)) return false;
            }
            // In bare mode any count makes the phrase unrecognised.
            if (bare && order.Groups["amount"].Success) return false;

            int amount = 0;
            Group amountGroup = order.Groups["amount"];
            // A leading zero such as "05" is refused before parsing, and NumberStyles.None accepts
            // digits only. Example: "иди добудь 150 дерева" is rejected with the TaskAmount text
            // formatted with 100.
            if (amountGroup.Success
                && (amountGroup.Value[0] == '0'
                    || !int.TryParse(amountGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture, out amount)
                    || amount < 1 || amount > MaximumAmount))
            {
                // Returning true with a rejection reports a recognised order whose count is out of
                // range.
                result = DialogueParseResult.Rejected(CoreText.Format(DialogueParserTexts.TaskAmount, MaximumAmount));
                return true;
            }

            int level = 0;
            Group levelGroup = order.Groups["level"];
            // The level is a single digit 1–9 by pattern; with no level the payload carries 0.
            if (levelGroup.Success && !int.TryParse(levelGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture, out level)) return false;
            // A level group with more than one capture yields the LevelTwice rejection instead of
            // picking one.
            if (levelGroup.Success && levelGroup.Captures.Count > 1)
            {
                result = DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.LevelTwice));
                return true;
            }

            bool self = order.Groups["self"].Success;
            string verb = order.Groups["verb"].Success ? order.Groups["verb"].Value : "";
            // The kind comes from the upgrade override when one is set, otherwise from the
            // captured verb through VerbOf.
            string kindCode = kindOverride.Length > 0 ? kindOverride : VerbOf(verb).ToString(CultureInfo.InvariantCulture);
            // Example: "сходи и скрафти 3 кирки 2 уровня" yields payload "1|0|2|кирки" with amount
            // 3. The name is re-joined with single spaces.
            string payload = kindCode + "|" + (self ? "1" : "0") + "|" + level.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(" ", words);
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CampaignOrder, amount, payload, null, 0f, false));
            return true;
        }
    }
}
