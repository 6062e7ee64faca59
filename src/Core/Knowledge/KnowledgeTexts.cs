/*
 * Keeps every bilingual line of the knowledge answers as an array of Entry records, and builds an
 * ordinal, case-sensitive dictionary over that array when the class is first used. Callers look a
 * line up by key through TryGet, Ru or En. Ru and En do not fail on an unknown key; they return
 * the key text itself, so a missing entry shows up in the output as its raw key. Most texts are
 * templates with numbered placeholders such as {0} and {1}, and both languages of an entry use the
 * same numbers, so one argument list fills either language. Some entries are fragments meant to be
 * placed into a placeholder of another line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>
/// Every line the game knowledge base lets the companion say, in both languages,
/// in one place. Each entry carries a key, its Russian text and its English text;
/// the answer code names the key and picks the language when it writes the line.
/// </summary>
public static class KnowledgeTexts
{
    /// <summary>
    /// One localisable line: its key with the Russian and the English text.
    /// </summary>
    public readonly struct Entry
    {
        /// <summary>
        /// The lookup key, stored exactly as given with no trimming. Index compares it ordinally,
        /// so "kb.Notfound" would not find "kb.notfound". Keys share dotted prefixes such as
        /// "kb.route." and "kb.danger.", but nothing here reads the prefix. Each key is matched
        /// only as a whole string, so "kb.danger.unknown" and "kb.danger.unknown.level" are two
        /// unrelated entries.
        /// </summary>
        public readonly string Key;
        /// <summary>
        /// Russian text, returned by Ru. Its placeholders must keep the same numbers as in En. For
        /// "kb.route.boss", {2} is the offering count and {3} the offered item in both texts, so
        /// one set of five arguments produces matching sentences. Names are wrapped in «» here and
        /// in straight double quotes in the English text; "kb.quote" gives that per-language
        /// wrapping on its own.
        /// </summary>
        public readonly string Ru;
        /// <summary>
        /// English text, returned by En. Fragments carry their own leading separator inside the
        /// text: "kb.route.harvest.tool" starts with a space and "kb.route.hunt.chance" with a
        /// comma and a space. This is why a host line such as "kb.route.harvest" ("harvest from
        /// \"{0}\"{1}{2}") puts its slots right after the quote with no space. A slot filled with
        /// an empty string then leaves no stray gap in the sentence.
        /// </summary>
        public readonly string En;

        /// <summary>
        /// Stores the three strings as given, with no checks. A null key would make building Index
        /// throw when the class is first used. Null texts would only surface later, as null results
        /// from Ru, En or TryGet.
        /// </summary>
        public Entry(string key, string ru, string en)
        {
            Key = key;
            Ru = ru;
            En = en;
        }
    }

    /// <summary>
    /// Returns false for a key that is not in All. In that case entry is default(Entry), so its
    /// Key, Ru and En are all null; this differs from Ru and En, which fall back to the key text.
    /// For example, Ru("kb.how.header") yields the Russian header template, while
    /// Ru("kb.how.heading") yields the string "kb.how.heading" itself. A null key throws
    /// ArgumentNullException from the dictionary, here and in Ru and En alike.
    /// </summary>
    public static bool TryGet(string key, out Entry entry) =>
        Index.TryGetValue(key, out entry);

    /// <summary>The Russian line of a key, or the key itself when there is none.</summary>
    public static string Ru(string key) => Index.TryGetValue(key, out Entry entry) ? entry.Ru : key;

    /// <summary>The English line of a key, or the key itself when there is none.</summary>
    public static string En(string key) => Index.TryGetValue(key, out Entry entry) ? entry.En : key;

    /// <summary>
    /// The lines, written Russian then English. The keys are read by the
    /// answer code, so they stay as they are.
    /// </summary>
    public static readonly Entry[] All =
    {
        new("kb.unavailable.none", "Базы знаний об игре в этой сборке нет, поэтому о добыче, боссах и местах я ничего не скажу. Рецепты и станции беру из самой игры.", "This build carries no game knowledge base, so I cannot say anything about acquisition, bosses or places. I read recipes and stations from the game itself."),
        new("kb.unavailable.build", "База знаний собрана для другой версии игры ({0}), а запущена {1}. Сведения о существах, местах и алтарях выключены, чтобы не ошибиться. Рецепты и станции беру из самой игры.", "The knowledge base was built for another game version ({0}) but {1} is running. Creature, place and altar knowledge is switched off so I do not mislead you. I read recipes and stations from the game itself."),
        new("kb.unavailable.failed", "База знаний не загрузилась ({0}). Сведения о существах и местах выключены; рецепты и станции беру из самой игры.", "The knowledge base did not load ({0}). Creature and place knowledge is switched off; I read recipes and stations from the game itself."),
        new("kb.unavailable.loading", "База знаний ещё загружается. Спроси ещё раз через несколько секунд.", "The knowledge base is still loading. Ask again in a few seconds."),
        new("kb.status.full", "База знаний игры: загружена, версия игры {0}, строк {1}. Отпечаток сборки: {2}.", "Game knowledge base: loaded, game version {0}, {1} rows. Build fingerprint: {2}."),
        new("kb.status.weak", "слабый (совпала только версия игры)", "weak (only the game version matched)"),
        new("kb.status.strong", "точный (совпала сборка игры)", "exact (the game build matched)"),
        new("kb.status.partial", "В дампе есть неполные таблицы: {0}. Ответы по ним помечаю как неполные.", "The dump has incomplete tables: {0}. I mark answers that depend on them as incomplete."),
        new("kb.status.verified", "Сверка рецептов базы с самой игрой: совпало {0} из {1}.", "Recipes of the base checked against the game itself: {0} of {1} agree."),
        new("kb.status.disagree", "Сверка рецептов базы с самой игрой: расходятся {0} из {1} (в игре нет {2}); рецепты беру из игры.", "Recipes of the base checked against the game itself: {0} of {1} disagree ({2} missing in the game); I take recipes from the game."),
        new("kb.status.unverified", "Сверка рецептов базы с игрой ещё не выполнялась: рецепты игры не загружены.", "The recipes of the base are not checked against the game yet: the game's recipes are not loaded."),
        new("kb.status.off", "База знаний игры: недоступна. Причина: {0}", "Game knowledge base: unavailable. Reason: {0}"),

        new("kb.notfound", "Не нашёл «{0}» ни среди предметов, ни среди существ, ни среди мест в базе знаний.", "I found no \"{0}\" among the items, creatures or places of the knowledge base."),
        new("kb.ambiguous", "«{0}» подходит к нескольким названиям: {1}. Назови точнее.", "\"{0}\" matches several names: {1}. Be more exact."),
        new("kb.empty", "Скажи, о чём спросить, например «как добыть бронзовый слиток» или «где найти ядро суртлинга».", "Say what to ask about, for example \"how to get bronze\" or \"where to find a Surtling core\"."),

        new("kb.how.header", "Как добыть «{0}» (по базе знаний игры):", "How to get \"{0}\" (from the game knowledge base):"),
        new("kb.how.noroute", "База знаний не знает способа добыть «{0}»: ни рецепта, ни источника для него в ней нет.", "The knowledge base knows no way to get \"{0}\": it holds no recipe or source for it."),
        new("kb.how.blocked", "Способы добыть «{0}» в базе есть, но ни один не доводится до конца: чего-то на пути база не знает ({1}).", "The base lists ways to get \"{0}\" but none can be completed: it does not know something on the way ({1})."),
        new("kb.how.more", "…и ещё способов: {0}.", "...and more ways: {0}."),
        new("kb.how.partial", "Ответ неполон: {0}.", "The answer is incomplete: {0}."),
        new("kb.how.truncated", "Поиск остановлен по пределу объёма, вероятно, не всё учтено.", "The search stopped at its size limit, so probably not everything was considered."),
        new("kb.explore", "Точных координат у меня нет: это описание района, само место нужно найти разведкой.", "I have no exact coordinates: this describes an area, the place itself has to be found by exploring."),

        new("kb.route.pickable", "собрать с земли «{0}»{1}", "pick up from the ground: \"{0}\"{1}"),
        new("kb.route.pickup", "подобрать в местах: {0}", "pick up in places: {0}"),
        new("kb.route.harvest", "добыть из «{0}»{1}{2}", "harvest from \"{0}\"{1}{2}"),
        new("kb.route.harvest.tool", " инструментом {0}", " with the tool {0}"),
        new("kb.route.hunt", "убить «{0}»: опасность — {1}{2}{3}", "kill \"{0}\": danger is {1}{2}{3}"),
        new("kb.route.hunt.chance", ", выпадает с шансом около {0}%", ", drops with a chance of about {0}%"),
        new("kb.route.hunt.inplace", ", встречается только в местах: {0}", ", found only in places: {0}"),
        new("kb.route.boss", "победить босса «{0}»: призвать его на алтаре{1}, положив {2}× «{3}»; опасность — {4}", "defeat the boss \"{0}\": summon it at the altar{1} by offering {2}x \"{3}\"; danger is {4}"),
        new("kb.route.boss.unknown", "победить босса «{0}»: как его призвать, база не знает", "defeat the boss \"{0}\": the base does not know how to summon it"),
        new("kb.route.craft", "сделать{0}: {1}", "craft{0}: {1}"),
        new("kb.route.craft.at", " на «{0}» уровня {1}", " at \"{0}\" level {1}"),
        new("kb.route.craft.free", " в инвентаре (станция не нужна)", " from the inventory (no station needed)"),
        new("kb.route.convert", "переработать «{0}» в «{1}»{2}", "process \"{0}\" in \"{1}\"{2}"),
        new("kb.route.convert.fuel", ", топливо «{0}»", ", fuel \"{0}\""),
        new("kb.route.convert.free", "получить из «{0}» ({1})", "get from \"{0}\" ({1})"),
        new("kb.route.plant", "вырастить: посадить «{0}» («{1}») и дождаться урожая{2}", "grow it: plant \"{0}\" (\"{1}\") and wait for the harvest{2}"),
        new("kb.route.loot", "найти в контейнерах: {0}", "find in containers: {0}"),
        new("kb.route.loot.world", "найти в контейнерах (где они стоят, база не знает)", "find in containers (the base does not know where they stand)"),
        new("kb.route.trade", "купить у «{0}» за {1} монет{2}", "buy from \"{0}\" for {1} coins{2}"),
        new("kb.route.trade.key", ", когда выполнено условие мира «{0}»", ", once the world condition \"{0}\" is met"),
        new("kb.route.build", "построить «{0}»", "build \"{0}\""),
        new("kb.route.blocked", "(путь неполон)", "(the path is incomplete)"),
        new("kb.route.dungeon", "подземелье «{0}»", "dungeon \"{0}\""),
        new("kb.route.rank", "{0}) {1}", "{0}) {1}"),

        new("kb.place.unknown", " (где именно, база не знает)", " (the base does not know where)"),
        new("kb.place.in", " ({0})", " ({0})"),
        new("kb.place.altitude", "высота {0}–{1} м", "altitude {0}-{1} m"),
        new("kb.place.distance.band", "{0}–{1} м от центра карты", "{0}-{1} m from the map centre"),
        new("kb.place.distance.min", "дальше {0} м от центра карты", "farther than {0} m from the map centre"),
        new("kb.place.distance.max", "ближе {0} м от центра карты", "within {0} m of the map centre"),
        new("kb.place.night", "только ночью", "at night only"),
        new("kb.place.day", "только днём", "by day only"),
        new("kb.place.key", "после условия мира «{0}»", "after the world condition \"{0}\""),
        new("kb.place.dungeon", "подземелье", "dungeon"),
        new("kb.place.edge", "у границы биома", "near the biome edge"),
        new("kb.place.median", "вдали от границы биома", "away from the biome edge"),

        new("kb.where.header", "Где искать «{0}»:", "Where to look for \"{0}\":"),
        new("kb.where.none", "База знаний не знает, где искать «{0}».", "The knowledge base does not know where to look for \"{0}\"."),
        new("kb.where.line", "{0}) {1}: {2}", "{0}) {1}: {2}"),

        new("kb.boss.header", "Как вызвать «{0}»:", "How to summon \"{0}\":"),
        new("kb.boss.altar", "алтарь{0}: положить {1}× «{2}»", "altar{0}: offer {1}x \"{2}\""),
        new("kb.boss.offering", "Как добыть «{0}» для подношения: {1}", "How to get \"{0}\" for the offering: {1}"),
        new("kb.boss.drops", "С босса падает: {0}.", "It drops: {0}."),
        new("kb.boss.danger", "Опасность босса — {0}.", "The boss danger is {0}."),
        new("kb.boss.key", "После победы мир запоминает условие «{0}».", "After the win the world records the condition \"{0}\"."),
        new("kb.boss.noaltar", "Для «{0}» база не знает ни алтаря, ни условий призыва.", "For \"{0}\" the base knows no altar and no summoning terms."),
        new("kb.boss.notboss", "«{0}» — не босс: призывать его на алтаре не нужно.", "\"{0}\" is not a boss: it is not summoned at an altar."),

        new("kb.danger.line", "«{0}»: опасность — {1}.", "\"{0}\": danger is {1}."),
        new("kb.danger.numbers", "«{0}»: опасность — {1} (здоровье {2}, сильнейшая атака {3}).", "\"{0}\": danger is {1} (health {2}, strongest attack {3})."),
        new("kb.danger.unknown", "Об опасности «{0}» в базе недостаточно данных.", "The base holds too little data on the danger of \"{0}\"."),
        new("kb.danger.unknown.level", "неизвестна", "unknown"),
        new("kb.danger.harmless", "никакой (атак нет)", "none (no attacks)"),
        new("kb.danger.low", "низкая", "low"),
        new("kb.danger.moderate", "умеренная", "moderate"),
        new("kb.danger.high", "высокая", "high"),
        new("kb.danger.deadly", "смертельная", "deadly"),

        new("kb.tool.line", "«{0}» добывается инструментом не ниже уровня {1}: {2}.", "\"{0}\" needs a tool of at least tier {1}: {2}."),
        new("kb.tool.any", "«{0}» можно добыть любым оружием, особого инструмента не нужно.", "\"{0}\" can be taken with any weapon: no special tool is needed."),
        new("kb.tool.none", "Подходящего инструмента для «{0}» в базе нет.", "The base holds no suitable tool for \"{0}\"."),
        new("kb.tool.unknown", "Не знаю, какой инструмент нужен для «{0}»: в базе нет сведений об источнике.", "I do not know which tool \"{0}\" needs: the base holds nothing about its source."),
        new("kb.tool.damage.chop", "топор", "an axe"),
        new("kb.tool.damage.pickaxe", "кирка", "a pickaxe"),

        new("kb.station.line", "«{0}» делается на «{1}» уровня {2}.", "\"{0}\" is made at \"{1}\" level {2}."),
        new("kb.station.free", "«{0}» делается без станции.", "\"{0}\" is made without a station."),
        new("kb.station.ext", "Чтобы довести станцию до уровня {0}, рядом нужно построить расширений: {1} (варианты: {2}).", "To raise the station to level {0}, build {1} extension(s) near it (options: {2})."),
        new("kb.station.unreachable", "Уровень {0} станции «{1}» в базе недостижим (максимум {2}).", "Level {0} of the station \"{1}\" is out of reach in the base (maximum {2})."),
        new("kb.station.build", "Саму станцию строят из: {0}.", "The station itself is built from: {0}."),
        new("kb.station.unknown", "Не знаю, где делается «{0}».", "I do not know where \"{0}\" is made."),

        new("kb.fuel.line", "«{0}» работает на топливе «{1}»: {2} ед. на единицу продукции.", "\"{0}\" runs on the fuel \"{1}\": {2} unit(s) per product."),
        new("kb.fuel.none", "«{0}» работает без топлива.", "\"{0}\" needs no fuel."),
        new("kb.fuel.unknown", "Не знаю, чем топить «{0}»: в базе такого устройства нет.", "I do not know what fuels \"{0}\": the base has no such device."),
        new("kb.fuel.get", "Топливо добывается так: {0}", "The fuel is obtained like this: {0}"),

        new("kb.set.line", "В набор «{0}» входят: {1}.", "The set \"{0}\" contains: {1}."),
        new("kb.set.incomplete", "Заявлено предметов в наборе: {0}, найдено в базе: {1}; список может быть неполным.", "The set declares {0} piece(s), the base holds {1}; the list may be incomplete."),
        new("kb.set.unknown", "Набор «{0}» в базе не найден.", "The set \"{0}\" is not in the base."),

        new("kb.need.header", "Чтобы получить {0}, по базе знаний нужно:", "To get {0}, the knowledge base says you need:"),
        new("kb.need.materials", "Материалы (примерно): {0}.", "Materials (approximately): {0}."),
        new("kb.need.tools", "Инструменты: {0}.", "Tools: {0}."),
        new("kb.need.tool.item", "{0} (не ниже уровня {1}; можно взять: {2})", "{0} (tier {1} or better; can use: {2})"),
        new("kb.need.tool.build", "строительный инструмент ({0})", "a building tool ({0})"),
        new("kb.need.stations", "Станции: {0}.", "Stations: {0}."),
        new("kb.need.station.item", "«{0}» уровня {1}{2}", "\"{0}\" level {1}{2}"),
        new("kb.need.station.ext", " (расширения: {0})", " (extensions: {0})"),
        new("kb.need.bosses", "Боссы: {0}.", "Bosses: {0}."),
        new("kb.need.boss.item", "«{0}» (алтарь{1}, подношение {2}× «{3}»)", "\"{0}\" (altar{1}, offering {2}x \"{3}\")"),
        new("kb.need.places", "Места: {0}.", "Places: {0}."),
        new("kb.need.biomes", "Биомы: {0}.", "Biomes: {0}."),
        new("kb.need.danger", "Самая высокая опасность по пути — {0}.", "The highest danger on the way is {0}."),
        new("kb.need.unknown", "Чего база не знает: {0}.", "What the base does not know: {0}."),
        new("kb.need.steps", "Порядок: {0}.", "Order: {0}."),
        new("kb.need.steps.more", "…и ещё шагов: {0}", "...and more steps: {0}"),
        new("kb.need.none", "База знаний не знает, как получить {0}: цепочку построить не из чего.", "The knowledge base does not know how to get {0}: there is nothing to build a chain from."),
        new("kb.need.estimated", "Количества охоты, сбора и выпадений — оценка по шансам из базы, не обещание.", "Hunting, gathering and drop counts are estimates from the base's chances, not a promise."),
        new("kb.step.gather", "добыть {0}× «{1}»", "get {0}x \"{1}\""),
        new("kb.step.hunt", "охота на «{0}» (около {1} убийств) ради «{2}»", "hunt \"{0}\" (about {1} kills) for \"{2}\""),
        new("kb.step.boss", "победить «{0}» ради «{1}»", "defeat \"{0}\" for \"{1}\""),
        new("kb.step.craft", "сделать {0}× «{1}»", "craft {0}x \"{1}\""),
        new("kb.step.convert", "переработать до {0}× «{1}»", "process into {0}x \"{1}\""),
        new("kb.step.build", "построить «{0}»", "build \"{0}\""),
        new("kb.step.enter", "дойти до «{0}»", "reach \"{0}\""),
        new("kb.step.trade", "купить {0}× «{1}»", "buy {0}x \"{1}\""),
        new("kb.order.note", "Это только описание цепочки: целиком и сам пройти её я пока не умею. Дай отдельные поручения («создай …», «добудь …») или иди со мной.", "This only describes the chain: I cannot walk all of it on my own yet. Give me separate orders (\"craft ...\", \"gather ...\") or come with me."),
        new("kb.order.wired", "Принял цель: {0}. Дальше действую по этому плану.", "Goal accepted: {0}. I will follow this plan."),

        new("kb.biome.meadows", "Луга", "Meadows"),
        new("kb.biome.swamp", "Болота", "Swamp"),
        new("kb.biome.mountain", "Горы", "Mountains"),
        new("kb.biome.blackforest", "Чёрный лес", "Black Forest"),
        new("kb.biome.plains", "Равнины", "Plains"),
        new("kb.biome.ashlands", "Пепельные земли", "Ashlands"),
        new("kb.biome.deepnorth", "Дальний север", "Deep North"),
        new("kb.biome.ocean", "Океан", "Ocean"),
        new("kb.biome.mistlands", "Туманные земли", "Mistlands"),
        new("kb.word.none", "нет", "none"),
        new("kb.word.or", " или ", " or "),
        new("kb.word.amount", "{0}× {1}", "{0}x {1}"),
        new("kb.quote", "«{0}»", "\"{0}\""),
    };

    /// <summary>
    /// Built from All by a static field initializer. Initializers run in textual order, so this
    /// line must stay below All; above it, ToDictionary would receive a null array and the type
    /// would fail to initialise. ToDictionary also throws on a repeated key, so adding an entry
    /// whose key already exists makes the first use of any KnowledgeTexts member throw
    /// TypeInitializationException. Entry is a struct, so the dictionary holds copies taken at
    /// build time. Replacing an element of the public All array afterwards does not change what
    /// lookups return.
    /// </summary>
    private static readonly Dictionary<string, Entry> Index = All.ToDictionary(e => e.Key, StringComparer.Ordinal);
}
