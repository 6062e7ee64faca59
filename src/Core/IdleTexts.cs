/*
 * Holds a fixed table of companion lines, each stored under a key with a Russian and an English
 * column, and indexes the table by key once at type initialisation. Callers turn keys into text
 * through T, Format or Noun. Each of these takes a translate delegate that receives the key and
 * both columns and returns the text to show. If the delegate returns nothing, the Russian column
 * is used. The remaining helpers map game enums to keys or to warning and deed values. WhyKey with
 * a list of active problems replaces a bare "nothing to do" or "stock is enough" explanation with
 * the most important blocking problem. PartOf sorts a fraction of the game day into night,
 * morning, day or evening for time-of-day chat.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Библиотека реплик компаньона: статусы, пояснения простоя, фоновые реплики,
/// итоги дня и тревоги. Каждая строка хранится на русском и английском.
/// </summary>
public static class IdleTexts
{
    /// <summary>
    /// Immutable row of the table: Key is the lookup identity, and Ru and En are passed as
    /// candidates to the caller's translate delegate.
    /// </summary>
    public readonly struct Entry
    {
        public string Key { get; }
        public string Ru { get; }
        public string En { get; }

        public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
    }

    /// <summary>
    /// Rows are read in this order by Build and AllChatKeys. Keys ending in ".n" hold placeholders,
    /// where {0} is a count and {1} is a noun form from Noun. The "idle.noun." rows hold
    /// "|"-separated forms: three for Russian and two for English.
    /// </summary>
    public static readonly Entry[] All = new[]
    {
        // Статус: куда и зачем перешёл компаньон.
        new Entry("idle.status.fire.going",  "Иду к огню посидеть…", "Walking over to the fire to sit for a while…"),
        new Entry("idle.status.fire.sitting","Сижу у огня…",         "Sitting by the fire…"),
        new Entry("idle.status.look.station","Осматриваюсь у станции…", "Having a look at a workstation…"),
        new Entry("idle.status.look.chest",  "Осматриваюсь у сундука…", "Having a look at a chest…"),
        new Entry("idle.status.look.fire",   "Смотрю на огонь…",     "Looking at the fire…"),
        new Entry("idle.status.look.garden", "Смотрю, как дела на грядках…", "Checking on the garden…"),
        new Entry("idle.status.chat",        "Подхожу к тебе, хочу кое-что сказать…", "Walking over to have a word with you…"),

        // Почему компаньон не принялся за дело.
        new Entry("idle.why.nothingtodo",  "Пока дел нет, жду, когда понадоблюсь.", "Nothing to do for now, I will wait until I am needed."),
        new Entry("idle.why.stockenough",  "Пока дел нет: запасов достаточно.", "Nothing to do for now: the stock is enough."),
        new Entry("idle.why.notdaylight",  "Пока дел нет: работать лучше при свете дня.", "Nothing to do for now: I work best in daylight."),
        new Entry("idle.why.nochest",      "Работа есть, но нет разрешённого сундука, куда сложить.", "There is work, but no chest I may put the goods in."),
        new Entry("idle.why.notool",       "Работа есть, но нет исправного инструмента.", "There is work, but I have no working tool."),
        new Entry("idle.why.dailylimit",   "На сегодня самостоятельных заходов хватит.", "That is enough jobs of my own for today."),
        new Entry("idle.why.foodshort",    "Запас еды мал, а сырья для готовки в рюкзаке нет.", "The food stock is low and my pack has no raw food to cook."),
        new Entry("idle.why.nostation",    "Еду в запас готовить негде: у дома нет подходящей стойки или печи.", "I cannot cook for the stock: there is no suitable rack or oven at home."),
        new Entry("idle.why.nofuelstock",  "Огням нужно топливо, а в рюкзаке и сундуках его нет.", "The fires need fuel and neither my pack nor the chests hold any."),
        new Entry("idle.why.nosupply",     "Плавильне нужны руда или топливо, а их нет под рукой.", "A smelter needs ore or fuel and I have none to hand."),
        new Entry("idle.why.nowoodforcoal","На уголь жечь нечего: дров сверх запаса нет.", "There is nothing to burn for charcoal: no wood above the reserve."),
        new Entry("idle.why.nokiln",       "Угля бы запасти, но у дома нет печи для него.", "I would stock up on coal, but there is no charcoal kiln at home."),
        new Entry("idle.why.norod",        "Порыбачить бы, но нет исправной удочки.", "I would fish, but I have no working rod."),
        new Entry("idle.why.nobait",       "Порыбачить бы, но нет наживки.", "I would fish, but I have no bait."),
        new Entry("idle.why.nowater",      "Порыбачить бы, но рядом нет рыбы, которая возьмёт мою наживку.", "I would fish, but no fish nearby takes my bait."),
        new Entry("idle.why.overweight",   "Дело есть, но рюкзак перегружен.", "There is a job, but my pack is overloaded."),
        new Entry("idle.why.nohammer",     "Постройки повреждены, а молотка нет. Оставь его в сундуке, откуда мне можно брать.", "The buildings are damaged and I have no hammer. Leave one in a chest I may take from."),
        new Entry("idle.why.nobuildstation","Чинить постройки можно лишь у их станции, например верстака, а её рядом нет.", "I can repair buildings only near their station, such as a workbench, and none is in range."),
        new Entry("idle.why.collectnochest","У дома есть что собрать, но нет сундука, куда это сложить.", "There is something to collect at home, but no chest to put it in."),

        // Время суток: утро / день / вечер.
        new Entry("idle.chat.morning.a", "Доброе утро. Свежо, и весь день впереди.", "Good morning. The air is fresh and the whole day is ahead of us."),
        new Entry("idle.chat.morning.b", "Утро. Свет хороший, самое время для дел.", "Morning. The light is good, a fine time to get things done."),
        new Entry("idle.chat.morning.c", "Рассвет был славный. Надеюсь, день не подведёт.", "That was a fine dawn. I hope the day lives up to it."),
        new Entry("idle.chat.day.a", "Тихий день. Люблю, когда никто не пытается нас съесть.", "A quiet day. I like it when nothing is trying to eat us."),
        new Entry("idle.chat.day.b", "Вокруг спокойно. Если понадобится помощь, только скажи.", "All is calm out there. Just say the word if you need a hand."),
        new Entry("idle.chat.day.c", "Солнце высоко, во дворе тихо. Всё в порядке.", "The sun is high and the yard is quiet. All is well."),
        new Entry("idle.chat.evening.a", "Вечереет. Хорошее время посидеть у огня.", "Evening is coming. A good time to sit by the fire."),
        new Entry("idle.chat.evening.b", "Свет уходит. До темноты лучше быть под крышей.", "The light is going. We had better be under a roof before dark."),
        new Entry("idle.chat.evening.c", "Тени удлиняются. Скоро ночь, пора готовиться.", "The shadows are growing long. Night is near, time to get ready."),

        // Дождь.
        new Entry("idle.chat.rain.a", "Опять дождь. Хорошо, что крыша держит.", "Rain again. Good thing the roof holds."),
        new Entry("idle.chat.rain.b", "Дождь меня не пугает, но смотреть на него лучше из-под крыши.", "I do not mind the rain, but I would rather watch it from under a roof."),
        new Entry("idle.chat.rain.c", "Льёт как из ведра. Держись ближе к огню, не простудись.", "It is pouring. Stay close to the fire so you do not catch a chill."),
        new Entry("idle.chat.rain.d", "Слышишь, как стучит по крыше? Люблю этот звук.", "Hear it drumming on the roof? I like that sound."),

        // Похолодание.
        new Entry("idle.chat.cold.a", "Похолодало. Хорошо, что у нас есть огонь.", "It has turned cold. Good thing we have a fire."),
        new Entry("idle.chat.cold.b", "Ветер холодный. У огня куда приятнее.", "The wind is cold. It is much nicer by the fire."),

        // Биомы.
        new Entry("idle.chat.biome.meadows",   "Луга спокойные. Здесь можно жить без тревоги.", "The Meadows are peaceful. It is a place to live without worry."),
        new Entry("idle.chat.biome.blackforest","В Чёрном лесу темно даже днём. Хорошо, что у нас есть огонь.", "The Black Forest is dark even by day. Good thing we have a fire."),
        new Entry("idle.chat.biome.swamp",     "Болота сырые и мрачные, но железо тут найдётся.", "The swamp is damp and gloomy, but there is iron to be found."),
        new Entry("idle.chat.biome.mountain",  "В горах холодно, зато воздух чистый.", "It is cold in the mountains, but the air is clean."),
        new Entry("idle.chat.biome.plains",    "На равнинах далеко видно, но и нас видно издалека.", "You can see far on the plains, but we can be seen from afar, too."),
        new Entry("idle.chat.biome.mistlands", "В Туманных землях дальше вытянутой руки не видно.", "In the Mistlands you cannot see past your own hand."),
        new Entry("idle.chat.biome.ashlands",  "В Пепельных землях пахнет серой. Тут и без огня жарко.", "The Ashlands smell of sulphur. It is hot enough here without a fire."),
        new Entry("idle.chat.biome.deepnorth", "На Глубоком Севере мороз кусается. Огонь тут дороже золота.", "The Deep North bites hard. A fire is worth more than gold here."),

        // Спокойный фон.
        new Entry("idle.chat.quiet.a", "Дел пока нет, так что составлю тебе компанию.", "There is nothing to do for the moment, so I will keep you company."),
        new Entry("idle.chat.quiet.b", "Приятно просто постоять тут немного.", "It is nice to just stand here for a while."),
        new Entry("idle.chat.quiet.c", "Можно и помолчать. Я рядом, если что.", "We can be quiet for a while. I am right here if you need me."),
        new Entry("idle.chat.quiet.d", "Всё на своих местах. Приятно просто осмотреться.", "Everything is in its place. It is nice to just look around."),

        // Конец захода: о том, что уже сделано.
        new Entry("idle.chat.done.wood",   "Дров сегодня прибавилось. Поленница растёт.", "Quite a bit of wood came in today. The pile is growing."),
        new Entry("idle.chat.done.stone",  "Камня в запасе прибавилось. Пригодится для стройки.", "There is more stone in store now. It will come in handy for building."),
        new Entry("idle.chat.done.deposit","Всё принесённое уже лежит в сундуке.", "Everything I carried is in the chest now."),
        new Entry("idle.chat.done.cook",   "После готовки запас еды выглядит лучше.", "The food stock looks better after the cooking."),
        new Entry("idle.chat.done.fish",   "Рыбалка удалась. Свежая рыба в запасе.", "The fishing went well. There is fresh fish in store."),
        new Entry("idle.chat.done.refuel", "Огни снова с дровами. Холодный очаг никому не нравится.", "The fires are fed again. Nobody likes a cold hearth."),
        new Entry("idle.chat.done.tend",   "Плавильни снова работают. Металл сам себя не выплавит.", "The smelters are running again. Metal will not smelt itself."),
        new Entry("idle.chat.done.collect","Мёд, яйца и перья собраны. На дворе порядок.", "The honey, eggs and feathers are in. The yard is in good order."),
        new Entry("idle.chat.done.rest",   "Недолгий отдых пошёл на пользу. Снова в строю.", "A little rest did me good. Back on my feet."),
        new Entry("idle.chat.done.repair", "Постройки у дома починены. Теперь крепче.", "The buildings at home are mended. Sturdier now."),
        new Entry("idle.chat.done.plant",  "Саженцы посажены. Лес со временем отрастёт.", "The saplings are planted. The forest will grow back in time."),
        new Entry("idle.chat.done.fetch",  "Всё, что просили, принесено. Обращайся ещё.", "Everything you asked for has been fetched. Just ask again."),

        // Итоги дня с числами: {0} число, {1} склонённое существительное.
        new Entry("idle.chat.deed.wood.n",   "Сегодня заготовил {0} {1}. Поленница растёт.", "I brought in {0} {1} today, and the pile is growing."),
        new Entry("idle.chat.deed.stone.n",  "Сегодня добыл {0} {1} для стройки.", "I gathered {0} {1} today for building."),
        new Entry("idle.chat.deed.cook.n",   "Сегодня приготовил {0} ед. еды в запас.", "I cooked {0} units of food for the stock today."),
        new Entry("idle.chat.deed.fish.n",   "Улов за сегодня: {0} шт. Рыбалка удалась.", "Today's catch: {0} fish. The fishing went well."),
        new Entry("idle.chat.deed.refuel.n", "Сегодня обошёл {0} {1} и подкинул топлива.", "I made the rounds of {0} {1} today and added fuel."),
        new Entry("idle.chat.deed.collect.n","Сегодня собрал у дома {0} ед. мёда, яиц и прочего.", "I collected {0} units of honey, eggs and the like at home today."),
        new Entry("idle.chat.deed.repair.n", "Сегодня починил {0} {1} построек. Дом крепче.", "I repaired {0} {1} of the buildings today. The house is sturdier."),
        new Entry("idle.chat.deed.plant.n",  "Сегодня посадил {0} {1}. Лес отрастёт.", "I planted {0} {1} today. The forest will grow back."),
        new Entry("idle.chat.deed.fetch.n",  "Сегодня принёс тебе {0} {1}. Обращайся ещё.", "I fetched {0} {1} for you today. Just ask again."),

        // Тревоги.
        new Entry("idle.chat.warn.lowfood.a", "Запас еды тает. Положи сырой еды мне в рюкзак, я приготовлю.", "The food stock is running low. Put raw food in my pack and I will cook it."),
        new Entry("idle.chat.warn.lowfood.b", "С едой туго. Мяса или ягод бы в запас.", "Food is getting scarce. Some meat or berries would help the stock."),
        new Entry("idle.chat.warn.nostation", "Еды в запасе мало, а готовить негде: нужна стойка или печь у дома.", "The food stock is low and I have nowhere to cook: I need a rack or an oven at home."),
        new Entry("idle.chat.warn.nofuel.a",  "Огням нужно топливо, а у меня его нет. Положи дров в сундук, откуда мне можно брать.", "The fires need fuel and I have none. Leave some wood in a chest I may take from."),
        new Entry("idle.chat.warn.nofuel.b",  "Топливо кончилось. Без него огни и печи остынут.", "I am out of fuel. Without it the fires and smelters will go cold."),
        new Entry("idle.chat.warn.nohammer",  "Постройки побиты, а молотка нет. Положи его в сундук, откуда мне можно брать.", "The buildings are damaged and I have no hammer. Leave one in a chest I may take from."),
        new Entry("idle.chat.warn.nochest",   "Мне некуда сложить принесённое. Нужен сундук, куда мне можно класть.", "I have nowhere to put what I bring. I need a chest I may put things in."),
        new Entry("idle.chat.warn.animals",   "Животные у дома проголодались. Их бы покормить.", "The animals at home are hungry. They could do with a feed."),

        // Счётные существительные: формы через "|".
        new Entry("idle.noun.wood",   "полено|полена|поленьев", "log|logs"),
        new Entry("idle.noun.stone",  "камень|камня|камней", "stone|stones"),
        new Entry("idle.noun.fire",   "костёр|костра|костров", "fire|fires"),
        new Entry("idle.noun.piece",  "часть|части|частей", "piece|pieces"),
        new Entry("idle.noun.sapling","саженец|саженца|саженцев", "sapling|saplings"),
        new Entry("idle.noun.item",   "предмет|предмета|предметов", "item|items"),
    };

    /// <summary>
    /// This field must stay below All. Static field initialisers run in textual order, so if it
    /// came first Build would iterate a null array and type initialisation would fail.
    /// </summary>
    private static readonly Dictionary<string, Entry> ByKey = Build();

    private static Dictionary<string, Entry> Build()
    {
        // Ordinal comparison makes lookups exact and case-sensitive, so "idle.Why.nochest" would
        // not find "idle.why.nochest".
        var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var entry in All)
        {
            // The indexer overwrites rather than throws, so if a key appears twice the later row
            // in All wins silently.
            map[entry.Key] = entry;
        }
        return map;
    }

    /// <summary>Записан ли текст под таким ключом.</summary>
    public static bool TryGet(string key, out Entry entry)
    {
        // Looks up the raw row without calling any translate delegate, so both columns come back
        // untouched.
        return ByKey.TryGetValue(key, out entry);
    }

    /// <summary>
    /// Текст строки: перевод, а если он пуст, русский столбец.
    /// </summary>
    public static string T(string key, Func<string, string, string, string> translate)
    {
        // An unknown key gives an empty string, and the delegate is never called for it.
        if (!ByKey.TryGetValue(key, out var entry))
        {
            return "";
        }
        // The delegate decides the language. A null or empty result falls back to the Russian
        // column, so a known key never yields empty text unless the table row itself is empty.
        var chosen = translate(entry.Key, entry.Ru, entry.En);
        return string.IsNullOrEmpty(chosen) ? entry.Ru : chosen;
    }

    /// <summary>
    /// Подставить аргументы в реплику. Если шаблон перевода испорчен, берётся русский.
    /// </summary>
    public static string Format(string key, Func<string, string, string, string> translate, params object[] args)
    {
        // For an unknown key the template is "", and formatting "" with any arguments returns "".
        var template = T(key, translate);
        try
        {
            // The invariant culture keeps numeric arguments from picking up the current machine's
            // culture settings.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, template, args);
        }
        catch (FormatException)
        {
            // A translated template with a stray brace, or one referring to {1} when only one
            // argument is passed, throws FormatException. In that case the same arguments are
            // applied to the Russian column instead. If the key is unknown, the unformatted
            // template is returned.
            return ByKey.TryGetValue(key, out var entry)
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, entry.Ru, args)
                : template;
        }
    }

    /// <summary>
    /// Форма счётного существительного по числу n из столбцов через "|".
    /// </summary>
    public static string Noun(string nounKey, int n, Func<string, string, string, string> translate, bool english)
    {
        // A missing noun key means the caller wants no noun, so the result is an empty string and
        // no lookup is made.
        if (string.IsNullOrEmpty(nounKey))
        {
            return "";
        }
        // Goes through T, so the translate delegate picks which "|"-separated column is split
        // below. An unknown key gives "" and stops here.
        var written = T(nounKey, translate);
        if (written.Length == 0)
        {
            return "";
        }
        // For example, "log|logs" splits into two parts and "полено|полена|поленьев" into three.
        var part = written.Split('|');
        // The index is clamped to the last form, so asking for form 2 of a two-form column returns
        // the plural. A column without "|" returns its single word for every count.
        string Form(int i)
        {
            return part[Math.Min(i, part.Length - 1)];
        }
        // Negative counts are treated as 0, so -5 takes the same form as 0.
        var value = Math.Max(0, n);
        // The english flag chooses the rule, not the column the delegate returned. English takes
        // form 0 only for exactly 1, so n=1 gives "log" while n=0 or n=3 gives "logs". Russian
        // passes all three forms to ChestSortTexts.Plural.
        return english ? Form(value == 1 ? 0 : 1) : ChestSortTexts.Plural(value, Form(0), Form(1), Form(2));
    }

    /// <summary>Статус для своей реплики: что осматривает компаньон.</summary>
    public static string LookStatusKey(IdleLookKind kind)
    {
        // Any look kind other than Garden, Fire or Chest, including values added later, falls to
        // the workstation status.
        return kind switch
        {
            IdleLookKind.Garden => "idle.status.look.garden",
            IdleLookKind.Fire => "idle.status.look.fire",
            IdleLookKind.Chest => "idle.status.look.chest",
            _ => "idle.status.look.station",
        };
    }

    /// <summary>Ключ пояснения для причины простоя, если её можно произнести.</summary>
    public static string WhyKey(AutoWorkReason reason)
    {
        // Reasons that IdleActivityRules.SayableReason rejects get no explanation at all, even if
        // a matching row exists.
        if (!IdleActivityRules.SayableReason(reason))
        {
            return "";
        }
        // The key is built from the enum name in lower case. AutoWorkReason.NothingToDo becomes
        // "idle.why.nothingtodo". If no row carries the built key, the result is "" rather than a
        // dangling key.
        var key = "idle.why." + reason.ToString().ToLowerInvariant();
        return ByKey.ContainsKey(key) ? key : "";
    }

    /// <summary>Ключ пояснения для помехи.</summary>
    public static string ProblemWhyKey(WorkProblem problem)
    {
        // Problems without a case here map to "". SmelterNoFuel and AnimalsHungry are examples:
        // they still produce warnings through WarnOf.
        return problem switch
        {
            WorkProblem.NoChest => "idle.why.nochest",
            WorkProblem.NoTool => "idle.why.notool",
            WorkProblem.NoFoodStation => "idle.why.nostation",
            WorkProblem.FoodShort => "idle.why.foodshort",
            WorkProblem.NoRod => "idle.why.norod",
            WorkProblem.NoBait => "idle.why.nobait",
            WorkProblem.FireNoFuel => "idle.why.nofuelstock",
            WorkProblem.SmelterNoSupply => "idle.why.nosupply",
            WorkProblem.CollectNoChest => "idle.why.collectnochest",
            WorkProblem.BaseRepairNoHammer => "idle.why.nohammer",
            WorkProblem.BaseRepairNoStation => "idle.why.nobuildstation",
            _ => "",
        };
    }

    // Порядок, в котором помехи объясняют простой.
    private static readonly WorkProblem[] WhyPriority =
    {
        WorkProblem.BaseRepairNoHammer,
        WorkProblem.BaseRepairNoStation,
        WorkProblem.CollectNoChest,
        WorkProblem.FireNoFuel,
        WorkProblem.SmelterNoSupply,
        WorkProblem.NoChest,
        WorkProblem.NoTool,
        WorkProblem.FoodShort,
        WorkProblem.NoFoodStation,
        WorkProblem.NoRod,
        WorkProblem.NoBait,
    };

    /// <summary>Пояснение с учётом активных помех: простой без дел объясняет
    /// самая важная из них.</summary>
    public static string WhyKey(AutoWorkReason reason, IReadOnlyList<WorkProblem>? active)
    {
        // The reason's own key is computed first and serves as the fallback whenever no active
        // problem applies.
        var key = WhyKey(reason);
        // Problems only replace the explanation when the companion is idle for lack of work
        // (NothingToDo or StockEnough). Other reasons, such as a daily limit, already say why, and
        // a null or empty problem list changes nothing.
        if (active == null || active.Count == 0
            || (reason != AutoWorkReason.NothingToDo && reason != AutoWorkReason.StockEnough))
        {
            return key;
        }
        // The outer loop walks the priority list and the inner loop scans the active list, so
        // priority order wins over the order of the active list. With active [NoTool,
        // BaseRepairNoHammer], the result is "idle.why.nohammer". A problem missing from
        // WhyPriority is never chosen.
        foreach (var problem in WhyPriority)
        {
            for (var i = 0; i < active.Count; i++)
            {
                if (active[i] == problem)
                {
                    var k = ProblemWhyKey(problem);
                    // Skips a prioritised problem whose mapped key is empty or absent from the
                    // table, so the search moves on to the next problem in priority order.
                    if (k.Length > 0 && ByKey.ContainsKey(k))
                    {
                        return k;
                    }
                }
            }
        }
        // No listed problem was active, so the result is the reason's own key, which is "" for an
        // unsayable reason.
        return key;
    }

    /// <summary>
    /// Пояснение в одну строку: почему компаньон стоит без работы.
    /// </summary>
    public static string WhyLine(AutoWorkReason reason, Func<string, string, string, string> translate)
    {
        // Passing null for active skips the problem search, giving the plain reason-based
        // explanation.
        return WhyLine(reason, null, translate);
    }

    /// <summary>
    /// Same as the overload above, but the explanation may come from the most important active
    /// problem; see WhyKey.
    /// </summary>
    public static string WhyLine(AutoWorkReason reason, IReadOnlyList<WorkProblem>? active, Func<string, string, string, string> translate)
    {
        var key = WhyKey(reason, active);
        // An empty key means nothing should be said, so the result is "" without calling
        // translate.
        return key.Length == 0 ? "" : T(key, translate);
    }

    /// <summary>Тревога, соответствующая помехе.</summary>
    public static IdleWarn WarnOf(WorkProblem problem)
    {
        // Several problems share one warning: both fuel problems give NoFuel, and both chest
        // problems give NoChest. Unmapped problems give None.
        return problem switch
        {
            WorkProblem.FoodShort => IdleWarn.LowFood,
            WorkProblem.NoFoodStation => IdleWarn.NoStation,
            WorkProblem.SmelterNoFuel or WorkProblem.FireNoFuel => IdleWarn.NoFuel,
            WorkProblem.BaseRepairNoHammer => IdleWarn.NoHammer,
            WorkProblem.NoChest or WorkProblem.CollectNoChest => IdleWarn.NoChest,
            WorkProblem.AnimalsHungry => IdleWarn.AnimalsHungry,
            _ => IdleWarn.None,
        };
    }

    /// <summary>
    /// Часть суток для реплик по доле игрового дня.
    /// </summary>
    public enum DayPart : byte
    {
        Night,
        Morning,
        Day,
        Evening,
    }

    /// <summary>
    /// An invalid fraction, or one that DailyRoutineRules.InRestContinue places in the rest period,
    /// counts as night before any threshold is checked. Otherwise fractions below 0.4 are morning,
    /// those below 0.6 are day and the rest are evening, so 0.5 gives Day and 0.75 gives Evening.
    /// </summary>
    public static DayPart PartOf(float dayFraction)
    {
        if (!DailyRoutineRules.ValidFraction(dayFraction) || DailyRoutineRules.InRestContinue(dayFraction))
        {
            return DayPart.Night;
        }
        if (dayFraction < 0.4f)
        {
            return DayPart.Morning;
        }
        return dayFraction < 0.6f ? DayPart.Day : DayPart.Evening;
    }

    /// <summary>
    /// Предмет реплики о завершённом заходе.
    /// </summary>
    public static IdleDeed DeedOf(AutoWorkKind kind)
    {
        // Work kinds without a case here give IdleDeed.None.
        return kind switch
        {
            AutoWorkKind.GatherWood => IdleDeed.Wood,
            AutoWorkKind.GatherStone => IdleDeed.Stone,
            AutoWorkKind.Deposit => IdleDeed.Deposit,
            AutoWorkKind.CookStock => IdleDeed.Cook,
            AutoWorkKind.Fish => IdleDeed.Fish,
            AutoWorkKind.Refuel => IdleDeed.Refuel,
            AutoWorkKind.TendSmelter => IdleDeed.Tend,
            AutoWorkKind.Collect => IdleDeed.Collect,
            AutoWorkKind.RepairBase => IdleDeed.Repair,
            AutoWorkKind.Rest => IdleDeed.Rest,
            _ => IdleDeed.None,
        };
    }

    /// <summary>Все ключи реплик чата.</summary>
    public static IEnumerable<string> AllChatKeys()
    {
        // The prefix filter yields time, weather, biome, quiet, done, deed and warning lines, but
        // no status, explanation or noun rows. Keys are yielded lazily, in table order.
        foreach (var entry in All)
        {
            if (entry.Key.StartsWith("idle.chat.", StringComparison.Ordinal))
            {
                yield return entry.Key;
            }
        }
    }
}
