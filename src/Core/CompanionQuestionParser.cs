/*
 * Turns one chat line, in Russian or a few fixed English phrasings, into a DialogueIntent wrapped
 * in a DialogueParseResult, or reports no match. TryParse first cleans the text with Words. It
 * then tries, in order, the exact phrase table, the English nearest-resource pattern, the idle
 * check and a chain of word-set recognizers, and the first match wins. Condition, time, mood,
 * next-step and nearest-resource questions become Status intents whose resource is an "ask:" code,
 * which IsAsk detects and Codes splits back into single codes. Other matches carry an empty
 * resource. All vocabulary is static read-only sets and maps built once, so a call keeps no state
 * between uses.
 */
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Understands free-form questions about the companion. A reply in one's own words gets the same answer
/// as the closed menu does, and it never becomes an order.
/// </summary>
public static class CompanionQuestionParser
{
    /// <summary>Prefix of free-form question wire resources (<c>ask:health</c>, <c>ask:nearest:Wood</c>).</summary>
    public const string Prefix = "ask:";
    /// <summary>Question codes carried by <see cref="Prefix"/>.</summary>
    public const string Health = "health";
    /// <inheritdoc cref="Health"/>
    public const string Food = "food";
    /// <inheritdoc cref="Health"/>
    public const string Ammo = "ammo";
    /// <inheritdoc cref="Health"/>
    public const string Pack = "pack";
    /// <inheritdoc cref="Health"/>
    public const string Mood = "mood";
    /// <inheritdoc cref="Health"/>
    public const string Time = "time";
    /// <inheritdoc cref="Health"/>
    public const string Next = "next";
    /// <summary>Prefix of the nearest-resource question codes (<c>ask:nearest:CopperOre</c>).</summary>
    public const string NearestPrefix = "nearest:";
    /// <summary>Longest accepted question.</summary>
    public const int MaximumCharacters = 90;
    /// <summary>Most words a question is composed of.</summary>
    public const int MaximumWords = 10;

    /// <summary>Whether an intent is one of the free-form questions above.</summary>
    public static bool IsAsk(DialogueIntent intent) =>
        intent.Kind == DialogueIntentKind.Status &&
        intent.Resource != null &&
        intent.Resource.StartsWith(Prefix, System.StringComparison.Ordinal);

    /// <summary>
    /// The individual codes a question carries: a multi-topic question is one <c>ask:health+food</c>
    /// wire resource.
    /// </summary>
    public static string[] Codes(string resource)
    {
        // Null, or a resource without the "ask:" prefix, gives an empty array rather than null, so
        // callers can loop over the result without checking it.
        if (resource == null || !resource.StartsWith(Prefix, System.StringComparison.Ordinal))
        {
            return System.Array.Empty<string>();
        }

        string rest = resource.Substring(Prefix.Length);
        // Nearest and next codes are returned whole; any other rest is split on '+' with empty
        // pieces dropped. Example: "ask:health+food" gives ["health", "food"],
        // "ask:nearest:CopperOre" gives ["nearest:CopperOre"], and a bare "ask:" gives an empty
        // array.
        return rest.StartsWith(NearestPrefix, System.StringComparison.Ordinal) || rest == Next
            ? new[] { rest }
            : rest.Split(new[] { '+' }, System.StringSplitOptions.RemoveEmptyEntries);
    }

    // ---------------------------------------------------------------- vocabulary --

    private static HashSet<string> Set(params string[] words) => new HashSet<string>(words, System.StringComparer.Ordinal);

    /// <summary>A question intent for one code.</summary>
    private static DialogueIntent Ask(string code) =>
        new DialogueIntent(DialogueIntentKind.Status, 0, Prefix + code, null, 0f, false);

    /// <summary>
    /// One topic of the self-condition questions: every word that IS the topic (<see cref="Subject"/>)
    /// and every word a question about it may also use (<see cref="Allowed"/>).
    /// </summary>
    private sealed class Topic
    {
        /// <summary>
        /// Code is the piece joined into the ask resource. A topic is chosen only when one of its
        /// Subject words appears; Allowed words merely keep TrySelf's vocabulary check from
        /// rejecting the question.
        /// </summary>
        internal readonly string Code;
        internal readonly HashSet<string> Subject;
        internal readonly HashSet<string> Allowed;
        internal Topic(string code, HashSet<string> subject, HashSet<string> allowed)
        {
            Code = code;
            Subject = subject;
            Allowed = allowed;
        }
    }

    /// <summary>Folded mishearing / shorthand spelling -> the one word the vocabulary actually holds.</summary>
    private static readonly Dictionary<string, string> Folds = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["чо"] = "что",
        ["че"] = "что",
        ["шо"] = "что",
        ["што"] = "что",
        ["чта"] = "что",
        ["чтo"] = "что",
        ["скока"] = "сколько",
        ["скоко"] = "сколько",
        ["сколка"] = "сколько",
        ["сколко"] = "сколько",
        ["скок"] = "сколько",
        ["скольк"] = "сколько",
        ["сколь"] = "сколько",
        ["скольо"] = "сколько",
        ["щас"] = "сейчас",
        ["ща"] = "сейчас",
        ["щя"] = "сейчас",
        ["счас"] = "сейчас",
        ["сча"] = "сейчас",
        ["тя"] = "тебя",
        ["тибя"] = "тебя",
        ["те"] = "тебе",
        ["тибе"] = "тебе",
        ["ешо"] = "еще",
        ["ещо"] = "еще",
        ["исчо"] = "еще",
        ["ищо"] = "еще",
        ["ище"] = "еще",
        ["есче"] = "еще",
        ["ишо"] = "еще",
        ["делаеш"] = "делаешь",
        ["делаиш"] = "делаешь",
        ["делаишь"] = "делаешь",
        ["делоешь"] = "делаешь",
        ["делоеш"] = "делаешь",
        ["длаешь"] = "делаешь",
        ["деалешь"] = "делаешь",
        ["стоиш"] = "стоишь",
        ["стаишь"] = "стоишь",
        ["стаиш"] = "стоишь",
        ["пачему"] = "почему",
        ["почиму"] = "почему",
        ["пачиму"] = "почему",
        ["пчм"] = "почему",
        ["почм"] = "почему",
        ["поч"] = "почему",
        ["нахуя"] = "почему",
        ["нахера"] = "почему",
        ["нафига"] = "почему",
        ["нахрена"] = "почему",
        ["накой"] = "почему",
        ["нафуя"] = "почему",
        ["хуле"] = "почему",
        ["хули"] = "почему",
        ["здоровя"] = "здоровья",
        ["здаровья"] = "здоровья",
        ["здоровия"] = "здоровья",
        ["здаровье"] = "здоровье",
        ["здоровие"] = "здоровье",
        ["хпшки"] = "хп",
        ["хпшка"] = "хп",
        ["хапэ"] = "хп",
        ["хпэ"] = "хп",
        ["hp"] = "хп",
        ["хэпэ"] = "хп",
        ["стрелл"] = "стрел",
        ["стрелов"] = "стрел",
        ["стрелли"] = "стрелы",
        ["ближайщая"] = "ближайшая",
        ["ближайшея"] = "ближайшая",
        ["блежайшая"] = "ближайшая",
        ["ближайша"] = "ближайшая",
        ["ближайщий"] = "ближайший",
        ["ближайщие"] = "ближайшие",
        ["нада"] = "надо",
        ["нуна"] = "нужно",
        ["нуно"] = "нужно",
        ["нужн"] = "нужно",
        ["рюкзке"] = "рюкзаке",
        ["рукзаке"] = "рюкзаке",
        ["рюкзаки"] = "рюкзаке",
        ["рукзак"] = "рюкзак",
        ["рюгзак"] = "рюкзак",
        ["сундках"] = "сундуках",
        ["сундуках"] = "сундуках",
        ["сундуке"] = "сундуке",
        ["сундуко"] = "сундуков",
        ["жрачка"] = "жратва",
        ["жрачки"] = "жратвы",
        ["хавчика"] = "хавчик",
    };

    /// <summary>Words that carry no meaning for a question and are dropped before matching.</summary>
    private static readonly HashSet<string> Filler = Set("ну", "а", "слышь", "слушай", "эй", "братан", "бро", "брат", "братишка", "дружище", "друг", "дружок", "напарник", "короче", "типа", "вообще", "вот", "же", "ж", "ка", "то", "нибудь", "либо", "пожалуйста", "плиз", "плз", "блин", "бля", "блять", "блядь", "сука", "епт", "епта", "ебать", "нахуй", "нахер", "пиздец", "хоть", "мол", "значит", "окей", "ок", "ладно", "скажи", "подскажи", "расскажи", "мне", "интересно", "кстати", "уже", "please", "hey", "so", "well");

    /// <summary>
    /// Words any self-condition question may contain without picking a topic. Like every set here,
    /// it compares ordinally, so entries must be lower-case and spelled with "е" for "ё", as Words
    /// emits them.
    /// </summary>
    private static readonly HashSet<string> Common = Set("у", "тебя", "тебе", "ты", "твой", "твое", "твоя", "твои", "твоих", "есть", "ли", "там", "сейчас", "еще", "сам", "много", "мало", "осталось", "всего", "штук", "в", "с", "со", "по", "нас", "наш", "наши", "нашего", "хватает", "хватит", "достаточно", "нужно", "надо", "нужна", "нужен", "нужны", "не", "нет");
    /// <summary>
    /// Question words. TrySelf, TryChests and TryTime use them to accept longer utterances that
    /// would otherwise read as statements.
    /// </summary>
    private static readonly HashSet<string> Interrogative = Set("что", "сколько", "где", "как", "какой", "какая", "какое", "какие", "почему", "зачем", "чего", "куда", "когда", "ли", "чем", "есть", "каков");

    /// <summary>
    /// The order of the topics here fixes the order of codes in a multi-topic resource: health,
    /// food, ammo, pack.
    /// </summary>
    private static readonly Topic[] Self =
    {
        new Topic("health",
            Set("здоровье", "здоровья", "здоровьем", "здоровью", "хп", "жизни", "жизней", "хил", "ранен", "ранена", "ранены", "ранения", "рана", "раны", "живой", "жив", "жива", "живая", "цел", "цела", "целый", "целая", "выносливость", "выносливости", "выносливостью", "стамина", "стамины", "стамину", "сил", "силы", "силенок", "устал", "устала", "побит", "побита", "потрепан", "потрепали", "побили", "ранили"),
            Set("как", "норм", "нормально", "порядке", "себя", "чувствуешь", "самочувствие", "сильно", "процентов", "процент", "полное", "полностью", "твое", "у")),
        new Topic("food",
            Set("еда", "еды", "еду", "едой", "еде", "жратва", "жратвы", "жратву", "жратве", "хавчик", "хавка", "хавки", "хавку", "пожрать", "жрать", "покушать", "кушать", "поесть", "сыт", "сыта", "сытый", "сытая", "голоден", "голодна", "голодный", "голодная", "поел", "поела", "ел", "ела", "перекусить", "провизия", "провизии", "провизию", "пища", "пищи", "бафф", "баффы", "баффов"),
            Set("хочешь", "хочется", "рюкзаке", "действует", "давно", "запас", "когда", "какая", "какой", "что")),
        new Topic("ammo",
            Set("стрел", "стрелы", "стрела", "стрелами", "стрелам", "стрелу", "стрелок", "стреляешь", "болтов", "болты", "болт", "болтам", "боеприпасов", "боеприпасы", "боезапас", "боезапаса", "патронов", "патроны", "колчан", "колчане", "лук", "лука", "луком", "арбалет", "арбалета", "арбалетом"),
            Set("рюкзаке", "какие", "какой", "чем", "стреляешь", "что")),
        new Topic("pack",
            Set("рюкзак", "рюкзаке", "рюкзака", "рюкзаку", "инвентарь", "инвентаре", "инвентаря", "сумка", "сумке", "сумку", "мешок", "мешке", "карманах", "несешь", "тащишь", "таскаешь", "вес", "весит", "весишь", "груз", "перегруз", "перегружен", "перегружена", "барахло", "барахла", "вещи", "вещей", "шмотки", "шмоток"),
            Set("что", "лежит", "лежат", "полный", "полон", "полная", "места", "место", "свободно", "свободного", "тяжелый", "тяжело", "кг", "килограмм", "какие", "какой")),
    };

    // Built once from the topics above, so a synonym is one entry there.
    private static readonly HashSet<string>[] SelfVocabulary = BuildSelfVocabulary();

    /// <summary>
    /// Collects every set whose words TrySelf accepts. "и" is added so that two topics can be
    /// joined, as in "хп и стрелы".
    /// </summary>
    private static HashSet<string>[] BuildSelfVocabulary()
    {
        // Static fields initialize in declaration order, so this needs Common, Interrogative and
        // Self to be assigned already. Moving SelfVocabulary above them would make type
        // initialization fail.
        List<HashSet<string>> sets = new List<HashSet<string>> { Common, Interrogative, Set("и") };
        foreach (Topic topic in Self)
        {
            sets.Add(topic.Subject);
            sets.Add(topic.Allowed);
        }
        return sets.ToArray();
    }

    /// <summary>
    /// Words that name the pack itself. When pack is one of several topics, it is kept only if one
    /// of these appears, so "рюкзаке" used as a place ("еда в рюкзаке") does not add a pack answer.
    /// </summary>
    private static readonly HashSet<string> PackOwn = Set("рюкзак", "инвентарь", "вес", "весит", "весишь", "груз", "перегруз", "перегружен", "перегружена", "несешь", "тащишь", "таскаешь");
    /// <summary>
    /// "что" counts as a why word too, so "что стоишь" reads as an idle question.
    /// </summary>
    private static readonly HashSet<string> Why = Set("почему", "зачем", "чего", "что");
    /// <summary>
    /// Any of these, together with a why word, makes an idle question. Stuck words make one even
    /// without a why word.
    /// </summary>
    private static readonly HashSet<string> Idle = Set("стоишь", "стоим", "стоите", "торчишь", "тупишь", "тормозишь", "застрял", "застряла", "встал", "встала", "остановился", "остановилась", "замер", "замерла", "бездельничаешь", "простаиваешь", "прохлаждаешься", "ждешь", "отдыхаешь", "сидишь", "залип", "залипла", "завис", "зависла");
    /// <summary>
    /// Verbs that ask about idling only as <c>не + verb</c> ("почему ты не работаешь?"); without the
    /// preceding "не" they do not make an idle question.
    /// </summary>
    private static readonly HashSet<string> IdleNegated = Set("работаешь", "идешь", "двигаешься", "делаешь", "рубишь", "копаешь", "собираешь", "охотишься", "пошел", "пошла", "слушаешься", "шевелишься", "стреляешь", "атакуешь", "дерешься", "работает", "идет");
    /// <summary>
    /// Words tolerated around an idle question, such as "как столб вкопанный", "опять" or "за
    /// мной".
    /// </summary>
    private static readonly HashSet<string> IdleAllowed = Set("ты", "там", "тут", "здесь", "на", "месте", "как", "столб", "вкопанный", "опять", "снова", "просто", "так", "и", "не", "сейчас", "без", "дела", "ничего", "все", "время", "у", "за", "мной", "со");
    /// <summary>"застрял/залип" answers ALONE, without "почему/чего".</summary>
    private static readonly HashSet<string> Stuck = Set("застрял", "застряла", "залип", "залипла", "завис", "зависла");
    /// <summary>
    /// One of these must appear for TryDoing to answer with the plain status.
    /// </summary>
    private static readonly HashSet<string> Doing = Set("делаешь", "занят", "занята", "занимаешься", "задача", "задание", "поручение");
    /// <summary>
    /// The only other words TryDoing tolerates; anything else, or a "не", rejects the utterance.
    /// </summary>
    private static readonly HashSet<string> DoingAllowed = Set("что", "чем", "ты", "сейчас", "там", "тут", "какое", "какая", "какие", "у", "тебя", "твое", "твоя", "твои", "это", "сам", "щас");
    /// <summary>
    /// "хватает" is one of the need subjects, but only together with "не" ("чего тебе не хватает?").
    /// </summary>
    private static readonly HashSet<string> NeedsSubject = Set("нужно", "надо", "нужна", "нужен", "нужны", "нехватает", "нуждаешься", "хочешь", "хочется", "требуется", "принести", "дать", "хватает");
    /// <summary>
    /// Words tolerated in a needs question. TryNeeds still demands "что", "чего" or "чем".
    /// </summary>
    private static readonly HashSet<string> NeedsAllowed = Set("что", "чего", "тебе", "тебя", "ты", "еще", "может", "в", "чем", "для", "не", "сейчас", "срочно", "у");
    /// <summary>
    /// Storage nouns; TryChests needs at least one of them.
    /// </summary>
    private static readonly HashSet<string> Chests = Set("сундук", "сундуке", "сундуках", "сундуки", "сундуков", "склад", "складе", "складах", "хранилище", "хранилищах", "запасы", "запасах", "запасов", "ящиках", "ящике", "ящики");
    /// <summary>
    /// Words tolerated around a storage question, such as "что лежит в наших сундуках дома".
    /// </summary>
    private static readonly HashSet<string> ChestAllowed = Set("что", "в", "у", "нас", "есть", "лежит", "лежат", "какие", "сколько", "всего", "наши", "наших", "мои", "моих", "моем", "нашем", "дома", "доме", "базе", "на", "хранится", "хранятся", "храним", "там", "много", "ли");
    /// <summary>
    /// One of these must appear for TryNext; "что делать" alone has none and is covered by the
    /// exact table.
    /// </summary>
    private static readonly HashSet<string> NextSubject = Set("дальше", "далее", "теперь", "посоветуешь", "советуешь", "посоветуй", "совет", "заняться", "займемся", "планы", "следующий", "следующее", "следующая", "прогресс", "прогрессу");
    /// <summary>
    /// Every other word of a next-step question must come from here.
    /// </summary>
    private static readonly HashSet<string> NextAllowed = Set("что", "делать", "делаем", "будем", "куда", "идти", "пойдем", "шаг", "по", "игре", "какие", "какой", "какая", "чем", "нужно", "надо", "готовиться", "к", "чему", "мы", "ты", "нам", "кого", "бить", "и", "у", "нас", "сейчас");
    /// <summary>
    /// Time nouns; TryTime needs one of them.
    /// </summary>
    private static readonly HashSet<string> TimeSubject = Set("час", "часов", "времени", "время", "ночь", "ночи", "ночью", "темнеет", "стемнеет", "стемнело", "рассвет", "рассвета", "светает", "рассветет", "утро", "вечер", "день", "дня", "сутки", "темно");
    /// <summary>
    /// Every other word of a time question must come from here.
    /// </summary>
    private static readonly HashSet<string> TimeAllowed = Set("который", "сколько", "скоро", "когда", "до", "уже", "или", "сегодня", "какой", "какое", "какая", "игровой", "по", "игре", "на", "дворе", "это", "сейчас", "там", "еще", "ли");
    /// <summary>Words that make a time question out of more than one word even without an interrogative.</summary>
    private static readonly HashSet<string> TimeMarkers = Set("скоро", "уже", "сейчас", "или", "который");
    /// <summary>
    /// Words that mark a nearness question. Besides the "ближайш" forms, "тут", "здесь" and
    /// "вокруг" also count.
    /// </summary>
    private static readonly HashSet<string> Near = Set("ближайшая", "ближайший", "ближайшее", "ближайшие", "ближайшую", "ближайшего", "ближайшей", "рядом", "поблизости", "недалеко", "близко", "неподалеку", "тут", "здесь", "вокруг");
    /// <summary>
    /// TryNearest needs one of these besides a Near word, so "медь рядом" alone is rejected while
    /// "где медь рядом" passes.
    /// </summary>
    private static readonly HashSet<string> NearAsk = Set("где", "куда", "знаешь", "видел", "видела", "есть", "далеко", "сколько");
    /// <summary>
    /// Words tolerated in a nearness question. Any word outside this set, Near, NearAsk and
    /// NearWhat makes TryNearest fail.
    /// </summary>
    private static readonly HashSet<string> NearAllowed = Set("ли", "до", "метров", "от", "меня", "нас", "тебя", "ты", "место", "места", "жила", "жилы", "залежи", "залежь", "месторождение", "откуда", "брать", "взять", "лежит", "растет", "растут", "найти", "найдем", "искать", "копать", "идти", "за", "какая", "какой", "какие", "самая", "самое", "самый", "самые", "близкая", "близкий", "близкое", "у", "там", "вход", "входы", "в", "и");
    /// <summary>
    /// Folded noun form -> wire code. A miss is fail-closed on purpose: unknown resource speech is never
    /// an order and never an invented fact.
    /// </summary>
    private static readonly Dictionary<string, string> NearWhat = BuildNearWhat();

    /// <summary>
    /// Maps each accepted noun form to one wire code. Lookups are whole-word and ordinal, so every
    /// inflected form must be listed separately.
    /// </summary>
    private static Dictionary<string, string> BuildNearWhat()
    {
        Dictionary<string, string> map = new Dictionary<string, string>(System.StringComparer.Ordinal);

        // Whole words only, folded form.
        void Add(string code, params string[] words)
        {
            foreach (string word in words)
            {
                // The indexer overwrites, so a word listed under two codes keeps the later one.
                map[word] = code;
            }
        }
        // These codes follow "ask:nearest:" as written and must stay in step with NearCodeEn,
        // which the English path uses.
        Add("CopperOre", "медь", "меди", "медью", "медная", "медную", "медной");
        Add("TinOre", "олово", "олова", "оловянная", "оловянную", "оловянной");
        Add("IronScrap", "железо", "железа", "железный", "железного", "лом", "лома", "металлолом", "металлолома");
        Add("SilverOre", "серебро", "серебра", "серебряная", "серебряную", "серебряной");
        Add("Flint", "кремень", "кремня", "кремни", "кремней");
        Add("Stone", "камень", "камня", "камни", "камней");
        Add("Wood", "дерево", "деревья", "деревьев", "древесина", "древесину", "дрова", "дров");
        Add("Raspberry", "малина", "малину", "малины");
        Add("Blueberry", "черника", "чернику", "черники");
        Add("Cloudberry", "морошка", "морошку", "морошки");
        Add("Berries", "ягоды", "ягод", "ягодки", "ягодник");
        Add("Mushroom", "гриб", "грибы", "грибов", "грибочки");
        Add("Crypt", "крипта", "крипту", "крипты", "склеп", "склепа", "склепы");
        Add("Cave", "пещера", "пещеру", "пещеры");
        // Generic dungeon code. TryNearest drops it when a specific code is also named: "где рядом
        // подземелье крипта" yields Crypt.
        Add("Entrance", "подземелье", "подземелья", "данж", "данжен", "данжа", "данжи");
        Add("BossAltar", "алтарь", "алтаря", "алтари");
        // Generic ore code, dropped the same way: "где ближайшая медная руда" gives CopperOre and
        // Ore, and only CopperOre is kept.
        Add("Ore", "руда", "руду", "руды", "руд");
        return map;
    }

    /// <summary>
    /// Match timeout for both regexes. In .NET, a match that exceeds it throws
    /// RegexMatchTimeoutException, which would propagate out of TryParse.
    /// </summary>
    private static readonly System.TimeSpan Limit = System.TimeSpan.FromMilliseconds(250d);
    /// <summary>
    /// Matched against the space-joined word list, so input is already lower-case and free of
    /// apostrophes ("where's" arrives as "wheres"). The resource is captured in "what", and an
    /// optional trailing " ore" is accepted: "where is the nearest copper ore" captures "copper".
    /// </summary>
    private static readonly Regex NearEn = new Regex(
        "\\A(?:where is|where are|where's|wheres) (?:the )?(?:nearest|closest) (?<what>copper|tin|iron|silver|flint|stone|wood|trees|raspberries|blueberries|cloudberries|berries|mushrooms?|crypt|cave|dungeon|ore|boss altar)(?: ore)?\\z",
        RegexOptions.CultureInvariant, Limit);
    /// <summary>
    /// Words TryRemaining skips. Any other word after "сколько" is taken as the single target.
    /// </summary>
    private static readonly HashSet<string> HuntAllowed = Set("еще", "осталось", "убить", "добыть", "набить", "завалить", "настрелять", "нужно", "надо", "тебе", "ты", "у", "тебя", "штук", "всего");
    /// <summary>
    /// Genitive resource names that turn a remaining-count question into a goal-loop status.
    /// </summary>
    private static readonly HashSet<string> GoalWords = Set("дерева", "дров", "древесины", "камня", "камней", "меди", "руды", "железа", "олова", "кремня", "угля", "ягод", "грибов", "рыбы");
    /// <summary>
    /// A kill verb forces CampaignStatus even when no target word is given.
    /// </summary>
    private static readonly HashSet<string> KillVerbs = Set("убить", "набить", "завалить", "настрелять");
    /// <summary>
    /// One lower-case Cyrillic word of 3 to 20 letters. "ё" never reaches it because Words maps it
    /// to "е".
    /// </summary>
    private static readonly Regex Target = new Regex("\\A[а-я]{3,20}\\z", RegexOptions.CultureInvariant, Limit);

    /// <summary>Whole phrases answered as they stand, after folding and filler removal.</summary>
    private static readonly Dictionary<string, DialogueIntent> Exact = BuildExact();

    /// <summary>
    /// Keys must be written as Words would emit them: lower-case, no punctuation or apostrophes,
    /// folded spellings, no filler words. A key in any other form can never match.
    /// </summary>
    private static Dictionary<string, DialogueIntent> BuildExact()
    {
        Dictionary<string, DialogueIntent> map = new Dictionary<string, DialogueIntent>(System.StringComparer.Ordinal);

        void Add(DialogueIntent intent, params string[] phrases)
        {
            foreach (string phrase in phrases)
            {
                // A phrase listed twice keeps the intent added last.
                map[phrase] = intent;
            }
        }
        // Mood has no word-set recognizer; these phrases are the only way to reach it.
        Add(Ask(Mood), "как дела", "как ты", "ты как", "как сам", "как жизнь", "как поживаешь", "как настроение", "как настрой", "как оно", "что как", "как ты там", "как делишки", "как дела у тебя", "у тебя как дела", "как у тебя дела", "как твои дела", "как ты сам", "как сам ты", "все нормально", "все норм", "ты норм", "ты нормально", "все хорошо", "все ок", "ты ок", "как там", "как житуха", "как жизнь молодая", "как там дела", "как там у тебя", "how are you", "how are you doing", "how is it going", "hows it going", "you ok", "are you ok", "how are things");
        Add(Ask(Next), "что делать", "что делаем", "что будем делать", "что нам делать", "к чему готовиться", "что посоветуешь", "чем заняться", "что дальше", "что теперь", "и что дальше", "what next", "whats next", "what is next", "what now", "what should we do", "what should we do next", "what do we do now", "what do we do next");
        Add(Ask(Pack), "что у тебя есть", "что есть у тебя", "что с собой", "что у тебя с собой", "что ты несешь", "what do you carry", "what do you have", "whats in your bag", "what is in your bag", "what is in your pack", "whats in your pack");
        Add(Ask(Health), "how is your health", "how much health", "how much health do you have", "are you hurt", "your health");
        Add(Ask(Food), "are you hungry", "do you have food", "how much food", "how much food do you have");
        Add(Ask(Ammo), "how many arrows", "how many arrows do you have", "do you have arrows", "arrows", "how many bolts");
        Add(Ask(Time), "what time is it", "is it night", "how long until night", "how long until dark", "what day is it");
        // ReportsOff and ReportsOn carry an empty resource, so IsAsk is false for them.
        Add(new DialogueIntent(DialogueIntentKind.ReportsOff, 0, "", null, 0f, false), "помолчи", "помолчи немного", "не болтай", "хватит болтать", "заткнись", "молчи", "не трещи", "меньше болтай", "не комментируй", "без комментариев", "be quiet", "shut up", "stop talking", "stop chatting");
        Add(new DialogueIntent(DialogueIntentKind.ReportsOn, 0, "", null, 0f, false), "можешь болтать", "болтай", "можешь говорить", "комментируй", "можешь комментировать", "you can talk", "talk to me");
        // Gives the same plain Status intent that TryDoing returns for the Russian forms.
        Add(new DialogueIntent(DialogueIntentKind.Status, 0, "", null, 0f, false), "what are you up to", "whatcha doing");
        // Same intent that TryIdle yields in TryParse.
        Add(new DialogueIntent(DialogueIntentKind.WhyStopped, 0, "", null, 0f, false), "why are you idle", "why did you stop", "why are you waiting");
        // Same intent that TryNeeds yields.
        Add(new DialogueIntent(DialogueIntentKind.Needs, 0, "", null, 0f, false), "what do you need", "do you need anything", "what are you missing");
        return map;
    }

    // --------------------------------------------------------------- recognition --

    /// <summary>
    /// Splits an utterance into lower-case words: punctuation is dropped, "ё" is read as "е", folded
    /// spellings are replaced by whole word and filler words are removed.
    /// </summary>
    public static List<string> Words(string text)
    {
        // Null or empty text gives an empty list, which TryParse treats as no match.
        List<string> words = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return words;
        }

        StringBuilder cleaned = new StringBuilder(text.Length);
        // Lower-casing comes before the "ё" check, so an upper-case "Ё" is mapped to "е" as well.
        string lower = text.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            char c = lower[i];
            char letter = c == 'ё' ? 'е' : c;
            // Any character that is not a letter, digit or apostrophe becomes a space, so
            // punctuation splits words. Apostrophes survive this step so a contraction stays one
            // token.
            cleaned.Append(char.IsLetterOrDigit(letter) || letter == '\'' ? letter : ' ');
        }

        foreach (string token in cleaned.ToString().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Removing apostrophes after splitting joins the contraction: "where's" becomes
            // "wheres" and "how's" becomes "hows". A token made only of apostrophes becomes empty
            // and is skipped.
            string word = token.Replace("'", "");
            if (word.Length == 0)
            {
                continue;
            }

            // Folding comes before the filler test, so Filler sees the folded form. Example: "Чо,
            // братан, скока стрел?" becomes "что", "сколько", "стрел": "чо" and "скока" are folded
            // and "братан" is dropped.
            if (Folds.TryGetValue(word, out string folded) && folded != null)
            {
                word = folded;
            }

            if (!Filler.Contains(word))
            {
                words.Add(word);
            }
        }

        return words;
    }

    /// <summary>Recognizes a free-form question in an already normalized utterance.</summary>
    public static bool TryParse(string normalized, out DialogueParseResult result)
    {
        result = default(DialogueParseResult);
        // The 90-character cap is checked on the raw text, so punctuation and filler count toward
        // it.
        if (string.IsNullOrEmpty(normalized) || normalized.Length > MaximumCharacters)
        {
            return false;
        }

        List<string> words = Words(normalized);
        // The word limit is counted after filler removal, so filler does not use up the ten words.
        // An utterance made only of filler gives zero words and no match.
        if (words.Count == 0 || words.Count > MaximumWords)
        {
            return false;
        }

        // Joining with single spaces makes the exact lookup and the English pattern independent of
        // the user's spacing and punctuation.
        string joined = string.Join(" ", words);
        if (Exact.TryGetValue(joined, out DialogueIntent exact))
        {
            result = DialogueParseResult.Parsed(exact);
            return true;
        }

        Match near = NearEn.Match(joined);
        if (near.Success)
        {
            result = DialogueParseResult.Parsed(Ask(NearestPrefix + NearCodeEn(near.Groups["what"].Value)));
            return true;
        }

        // The idle check must run before TrySelf. "почему ты не стреляешь" fits the self
        // vocabulary ("стреляешь" is an ammo subject) and would otherwise be answered as an ammo
        // question.
        if (TryIdle(words))
        {
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.WhyStopped, 0, "", null, 0f, false));
            return true;
        }

        // The chain stops at the first recognizer that succeeds, so order settles overlaps.
        // "сколько еще стрел" is taken by TrySelf as an ammo question before TryRemaining could
        // read "стрел" as a campaign target.
        if (TrySelf(words, out DialogueIntent intent) ||
            TryNearest(words, out intent) ||
            TryChests(words, out intent) ||
            TryRemaining(words, out intent) ||
            TryNext(words, out intent) ||
            TryTime(words, out intent) ||
            TryDoing(words, out intent) ||
            TryNeeds(words, out intent))
        {
            result = DialogueParseResult.Parsed(intent);
            return true;
        }

        return false;
    }

    /// <summary>Whether every word belongs to at least one of the sets.</summary>
    private static bool AllIn(List<string> words, params HashSet<string>[] sets)
    {
        // An empty list passes vacuously. For each word, the sets are checked only until one
        // contains it.
        foreach (string word in words)
        {
            bool found = false;
            foreach (HashSet<string> set in sets)
            {
                if (set.Contains(word))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Whether any word belongs to the set.</summary>
    private static bool Any(List<string> words, HashSet<string> set)
    {
        foreach (string word in words)
        {
            if (set.Contains(word))
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryIdle(List<string> words)
    {
        // Every word must fit the idle vocabulary, so any word from another topic disqualifies the
        // utterance.
        if (!AllIn(words, Why, Idle, IdleNegated, IdleAllowed))
        {
            return false;
        }

        // A stuck word is enough by itself: "застрял" or "ты завис" needs no why word.
        if (Any(words, Stuck))
        {
            return true;
        }

        // Otherwise a why word is required: "стоишь" alone is rejected, while "почему стоишь" is
        // accepted.
        if (!Any(words, Why))
        {
            return false;
        }

        if (Any(words, Idle))
        {
            return true;
        }

        // A negated verb counts only when "не" is immediately before it. "почему ты не работаешь"
        // matches; "почему ты работаешь" and "почему не ты работаешь" do not.
        for (int i = 0; i + 1 < words.Count; i++)
        {
            if (words[i] == "не" && IdleNegated.Contains(words[i + 1]))
            {
                return true;
            }
        }
        return false;
    }

    private static bool TrySelf(List<string> words, out DialogueIntent intent)
    {
        intent = default(DialogueIntent);
        // Every word must come from the combined self vocabulary. A single outside word, such as a
        // resource name, rejects the whole utterance.
        if (!AllIn(words, SelfVocabulary))
        {
            return false;
        }

        List<string> codes = new List<string>();
        foreach (Topic topic in Self)
        {
            // Several topics may match, and they are collected in Self order.
            if (Any(words, topic.Subject))
            {
                codes.Add(topic.Code);
            }
        }

        if (codes.Count == 0)
        {
            return false;
        }

        // Example: "какая еда в рюкзаке" finds food and pack, but no pack-owning word, so only
        // food remains. "рюкзак и еда" keeps both, because "рюкзак" is in PackOwn.
        if (codes.Count > 1 && codes.Contains(Pack) && !Any(words, PackOwn))
        {
            codes.Remove(Pack);
        }

        // Without a question word, up to four words still pass ("ты ранен" asks about health).
        // Longer utterances without one are taken as statements and refused.
        if (!Any(words, Interrogative) && words.Count > 4)
        {
            return false;
        }

        // Example: "сколько у тебя хп и стрел" gives "ask:health+ammo", which Codes splits back
        // into "health" and "ammo".
        intent = Ask(string.Join("+", codes));
        return true;
    }

    private static bool TryNearest(List<string> words, out DialogueIntent intent)
    {
        intent = default(DialogueIntent);
        // Both a Near word and a NearAsk word are required before any resource word is considered.
        if (!Any(words, Near) || !Any(words, NearAsk))
        {
            return false;
        }

        List<string> codes = new List<string>();
        foreach (string word in words)
        {
            // Repeated forms of one resource collapse: "медь медная" still yields a single
            // CopperOre.
            if (NearWhat.TryGetValue(word, out string code) && code != null)
            {
                if (!codes.Contains(code))
                {
                    codes.Add(code);
                }
            }
            else if (!Near.Contains(word) && !NearAsk.Contains(word) && !NearAllowed.Contains(word))
            {
                // One word that is neither a resource nor nearness vocabulary ends the attempt.
                return false;
            }
        }

        // Generic codes give way to specific ones: Ore first, then Entrance, each only while more
        // than one code remains.
        if (codes.Count > 1)
        {
            codes.Remove("Ore");
        }

        if (codes.Count > 1)
        {
            codes.Remove("Entrance");
        }

        // Two specific resources, or none, give no answer rather than a guess. "где рядом медь и
        // олово" yields CopperOre and TinOre and fails here.
        if (codes.Count != 1)
        {
            return false;
        }

        intent = Ask(NearestPrefix + codes[0]);
        return true;
    }

    /// <summary>
    /// Maps the English capture to the same codes that NearWhat uses. "ore" has no case of its own;
    /// the pattern can capture nothing outside the listed words, so the default branch is reached
    /// only for "ore".
    /// </summary>
    private static string NearCodeEn(string what)
    {
        switch (what)
        {
            case "copper":
                return "CopperOre";
            case "tin":
                return "TinOre";
            case "iron":
                return "IronScrap";
            case "silver":
                return "SilverOre";
            case "flint":
                return "Flint";
            case "stone":
                return "Stone";
            case "wood":
            case "trees":
                return "Wood";
            case "raspberries":
                return "Raspberry";
            case "blueberries":
                return "Blueberry";
            case "cloudberries":
                return "Cloudberry";
            case "berries":
                return "Berries";
            case "mushroom":
            case "mushrooms":
                return "Mushroom";
            case "crypt":
                return "Crypt";
            case "cave":
                return "Cave";
            case "dungeon":
                return "Entrance";
            case "boss altar":
                return "BossAltar";
            default:
                return "Ore";
        }
    }

    private static bool TryChests(List<string> words, out DialogueIntent intent)
    {
        intent = default(DialogueIntent);
        // At least one storage noun must appear, and every word must be a storage noun or
        // tolerated storage vocabulary.
        if (!Any(words, Chests) || !AllIn(words, Chests, ChestAllowed))
        {
            return false;
        }

        // Up to two words need no question word ("наши сундуки"). "что в сундуках" passes through
        // "что", while "в наших сундуках много" is refused.
        if (!Any(words, Interrogative) && words.Count > 2)
        {
            return false;
        }

        intent = new DialogueIntent(DialogueIntentKind.StorageStatus, 0, "", null, 0f, false);
        return true;
    }

    private static bool TryRemaining(List<string> words, out DialogueIntent intent)
    {
        intent = default(DialogueIntent);
        // Requires "сколько" as the first word and "еще" or "осталось" anywhere in the utterance.
        if (words.Count < 2 || words[0] != "сколько" || (!words.Contains("еще") && !words.Contains("осталось")))
        {
            return false;
        }

        string target = "";
        // The scan starts after the leading "сколько", which is not in HuntAllowed.
        for (int i = 1; i < words.Count; i++)
        {
            string word = words[i];
            if (HuntAllowed.Contains(word))
            {
                continue;
            }

            // A second content word, or one that fails Target, rejects the question: "сколько еще
            // медной руды" has two content words and fails.
            if (target.Length > 0 || !Target.IsMatch(word))
            {
                return false;
            }

            target = word;
        }

        // Examples: "сколько еще дерева" gives GoalLoopStatus. "сколько осталось убить" gives
        // CampaignStatus through the kill verb. "сколько осталось троллей" gives CampaignStatus
        // because the target does not end in "ть". "сколько еще ждать" and "сколько еще" give
        // plain Status.
        bool kill = Any(words, KillVerbs);
        if (GoalWords.Contains(target))
        {
            intent = new DialogueIntent(DialogueIntentKind.GoalLoopStatus, 0, "", null, 0f, false);
        }
        else if (kill || (target.Length > 0 && !target.EndsWith("ть", System.StringComparison.Ordinal)))
        {
            intent = new DialogueIntent(DialogueIntentKind.CampaignStatus, 0, "", null, 0f, false);
        }
        else
        {
            intent = new DialogueIntent(DialogueIntentKind.Status, 0, "", null, 0f, false);
        }
        return true;
    }

    private static bool TryNext(List<string> words, out DialogueIntent intent)
    {
        intent = default(DialogueIntent);
        // Example: "что будем делать дальше" gives "ask:next". Any word outside the two sets
        // rejects the question.
        if (!Any(words, NextSubject) || !AllIn(words, NextSubject, NextAllowed))
        {
            return false;
        }

        intent = Ask(Next);
        return true;
    }

    private static bool TryTime(List<string> words, out DialogueIntent intent)
    {
        intent = default(DialogueIntent);
        if (!Any(words, TimeSubject) || !AllIn(words, TimeSubject, TimeAllowed))
        {
            return false;
        }

        // A single time word is enough ("темно"). Longer utterances need a question word or a
        // marker, so "скоро ночь" passes and "ночь день" does not.
        if (words.Count > 1 && !Any(words, Interrogative) && !Any(words, TimeMarkers))
        {
            return false;
        }

        intent = Ask(Time);
        return true;
    }

    private static bool TryDoing(List<string> words, out DialogueIntent intent)
    {
        intent = default(DialogueIntent);
        // A "не" anywhere rejects the question, leaving negated forms to the idle check. Example:
        // "чем занимаешься" gives a plain Status with an empty resource.
        if (!Any(words, Doing) || words.Contains("не") || !AllIn(words, Doing, DoingAllowed))
        {
            return false;
        }

        intent = new DialogueIntent(DialogueIntentKind.Status, 0, "", null, 0f, false);
        return true;
    }

    private static bool TryNeeds(List<string> words, out DialogueIntent intent)
    {
        intent = default(DialogueIntent);
        if (!Any(words, NeedsSubject) || !AllIn(words, NeedsSubject, NeedsAllowed))
        {
            return false;
        }

        // A needs word alone ("тебе нужно") is not a question; it takes "что", "чего" or "чем".
        if (!words.Contains("что") && !words.Contains("чего") && !words.Contains("чем"))
        {
            return false;
        }

        // "хватает" asks about needs only when negated: "чего тебе не хватает" passes, "чего тебе
        // хватает" is refused.
        if (words.Contains("хватает") && !words.Contains("не"))
        {
            return false;
        }

        intent = new DialogueIntent(DialogueIntentKind.Needs, 0, "", null, 0f, false);
        return true;
    }
}
