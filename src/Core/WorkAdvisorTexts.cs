/*
 * Turns work-advisor problems into display text. It keeps one table of keys with Russian and
 * English wording, and a lookup that passes each entry through a translate delegate supplied by
 * the caller. Describe is the main path: Stem maps a WorkProblem to a key stem, LabelOf picks the
 * subject's display name, and per-problem rules swap in special what/fix keys before both
 * sentences are formatted through Format and T. Span and Meta render durations and a problem's
 * history from timestamps in seconds. Every public method takes the same delegate, called with the
 * key, the Russian text and the English text, and English is a ready-made delegate that returns
 * the English column. The only state is the static table and the dictionary built from it once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The wording of the work advisor: what is in the way, what to do about it, why the companion
    /// sits idle and how long a mended problem was sitting there. One table in Russian and English;
    /// an empty translation falls back to the Russian text.
    ///
    /// Every sentence is built from the companion's own state. A subject with a label is shown
    /// by that label; otherwise a known item key gets its table name and anything else is shown
    /// as it is.
    ///
    /// This type has no game references.
    /// </summary>
    public static class WorkAdvisorTexts
    {
        /// <summary>
        /// One row of the table: a lookup key with its Russian and English wording. It is an
        /// immutable value type, so copying a row out of the dictionary cannot change the table.
        /// </summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Dotted key, matched ordinally (case-sensitive) by the dictionary built in Build.
            /// </summary>
            public string Key { get; }
            /// <summary>
            /// Russian wording. It is the fallback text when the translate delegate returns null or
            /// empty, and the fallback pattern when a translated pattern fails to format.
            /// </summary>
            public string Ru { get; }
            /// <summary>
            /// English wording, reachable only through a translate delegate such as English that
            /// chooses to return it.
            /// </summary>
            public string En { get; }
            /// <summary>
            /// Stores the three strings as given, with no validation; an empty Key would still go
            /// into the dictionary.
            /// </summary>
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// The two lines of one advisor row, as produced by Describe.
        /// </summary>
        public readonly struct Sentence
        {
            /// <summary>What is in the way.</summary>
            public string What { get; }
            /// <summary>What to do about it.</summary>
            public string Fix { get; }
            /// <summary>
            /// Holds both lines as already formatted, finished text.
            /// </summary>
            public Sentence(string what, string fix) { What = what; Fix = fix; }
        }

        /// <summary>
        /// The master table. For problem rows, the placeholder numbers refer to the argument array
        /// built in Describe: {0} name, {1} a, {2} b, {3} c, {4} extra, {5} the fixed chest range.
        /// The duration and history rows are filled by Span and Meta. The status-line, console and
        /// page rows take whatever arguments their callers pass to Format or T. Row order does not
        /// affect lookup.
        /// </summary>
        public static readonly Entry[] All =
        {
            // ----- item and skill names: a subject that is printed by its own name -----
            new Entry("workadv.item.wood", "Древесина", "Wood"),
            new Entry("workadv.item.stone", "Камень", "Stone"),
            new Entry("workadv.item.fish", "Рыба", "Fish"),
            new Entry("workadv.item.food", "Еда", "Food"),

            // ----- "why is the companion standing there" (what is in the way) -----
            new Entry("workadv.norights.what", "Самостоятельная работа включена, но ни одно право не выдано, поэтому сам ничего не начну.", "Working on my own is switched on, but no right is granted, so I will start nothing by myself."),
            new Entry("workadv.norights.fix", "Выдай право: самостоятельное хозяйство, «Отдыхать дома ночью», «Есть самому, когда голоден» или «Чинить своё снаряжение» (вкладки «Правила» и «Права»).", "Grant a right: autonomous supply work, \"Rest at home at night\", \"Eat on its own when hungry\" or \"Repair its own gear\" (Rules and Rights tabs)."),

            // {0} subject, {1} stock, {2} target, {5} chest range in metres
            new Entry("workadv.nochest.what", "{0}: запас {1} из {2}, но нет сундука, куда это можно сложить.", "{0}: stock {1} of {2}, but there is no chest I may put it in."),
            new Entry("workadv.nochest.fix", "Поставь сундук не дальше {5} м от дома и дай ему право «складывать» для этого предмета (вкладка «Правила»).", "Put a chest within {5} m of home and give it the Deposit right for this item (Rules tab)."),
            new Entry("workadv.notool.what", "{0}: запас {1} из {2}, но у меня нет исправного инструмента.", "{0}: stock {1} of {2}, but I have no working tool."),
            new Entry("workadv.notool.fix", "Дай мне исправный инструмент (нажми E, глядя на меня).", "Give me a working tool (press E while looking at me)."),
            // per-subject overlay of notool.fix
            new Entry("workadv.notool.fix.wood", "Дай мне исправный топор (нажми E, глядя на меня).", "Give me a working axe (press E while looking at me)."),
            new Entry("workadv.notool.fix.stone", "Дай мне исправную кирку (нажми E, глядя на меня).", "Give me a working pickaxe (press E while looking at me)."),
            new Entry("workadv.unreadable.what", "{0}: не все разрешённые сундуки удалось прочитать, поэтому запас неизвестен.", "{0}: not every permitted chest could be read, so the stock is unknown."),
            new Entry("workadv.unreadable.fix", "Подойди со мной к дому: сундуки читаются только в загруженной зоне. Закрой открытый сундук.", "Come to the base with me: chests are read only in the loaded area. Close any open chest."),
            new Entry("workadv.nohome.what", "Дом не задан, а для самостоятельной работы он нужен.", "No home is set, and I need one to work on my own."),
            new Entry("workadv.nohome.fix", "Встань там, где должен быть дом, и скажи «это наш дом».", "Stand where home should be and say \"this is our home\"."),
            // {1} done, {2} limit
            new Entry("workadv.dailylimit.what", "Дневной предел самостоятельных дел исчерпан: {1} из {2}.", "The daily limit of self-started jobs has been used up: {1} of {2}."),
            new Entry("workadv.dailylimit.fix", "Подожди следующего дня или подними [Autonomy] MaxJobsPerDay в конфиге.", "Wait for the next day or raise [Autonomy] MaxJobsPerDay in the config."),
            // {0} kind, {1} attempts, {2} seconds left
            new Entry("workadv.failing.what", "Дело «{0}» не выходит: неудач подряд — {1}, следующая попытка через {2} с.", "The job \"{0}\" keeps failing (failures in a row: {1}); next try in {2} s."),
            new Entry("workadv.failing.fix", "Проверь, есть ли деревья или камень в рабочем радиусе вокруг дома, исправный инструмент, место в рюкзаке и доступный сундук. Подробнее: консольная команда lc_autowork status.", "Check for trees or stone within the work radius of home, a working tool, room in my pack and a reachable chest. Details: console command lc_autowork status."),
            // the same advice for the kinds that work with a station or a collector instead
            new Entry("workadv.failing.fix.refuel", "Проверь, что к кострам можно подойти пешком и что в сундуке, откуда мне разрешено брать, лежит топливо. Подробнее: консольная команда lc_autowork status.", "Check that the fires can be reached on foot and that a chest I may take from holds fuel. Details: console command lc_autowork status."),
            new Entry("workadv.failing.fix.tendsmelter", "Проверь, что к плавильням можно подойти, что над ними есть крыша и что руда и топливо лежат в сундуке, откуда мне разрешено брать. Подробнее: консольная команда lc_autowork status.", "Check that the smelters can be reached and have a roof, and that ore and fuel lie in a chest I may take from. Details: console command lc_autowork status."),
            new Entry("workadv.failing.fix.repairbase", "Проверь, что к повреждённым частям можно подойти, что они не под чужой защитой, что рядом стоит нужная станция (верстак) и что молот исправен. Подробнее: консольная команда lc_autowork status.", "Check that the damaged pieces can be reached and are not under somebody else's ward, that the crafting station they need (a workbench) stands nearby and that the hammer is intact. Details: console command lc_autowork status."),
            new Entry("workadv.failing.fix.collect", "Проверь, что к ульям, сборникам живицы и яйцам можно подойти, что в рюкзаке есть место и что есть сундук, куда мне разрешено складывать. Подробнее: консольная команда lc_autowork status.", "Check that the hives, sap collectors and eggs can be reached, that my pack has room and that a chest I may put the goods in is near. Details: console command lc_autowork status."),

            // {1} fires asking for fuel, {2} fires gone out, {4} fuel name
            new Entry("workadv.firenofuel.what", "Кострам у дома нужно топливо (костров: {1}), а в рюкзаке и в сундуках, откуда мне разрешено брать, его нет.", "Fires at home need fuel (fires: {1}), and neither my pack nor a chest I may take from has any."),
            new Entry("workadv.firenofuel.out.what", "Погасших костров у дома: {2}, топлива просят: {1}, а в рюкзаке и в сундуках, откуда мне разрешено брать, его нет.", "Fires at home that went out: {2}, fires asking for fuel: {1}, and neither my pack nor a chest I may take from has any."),
            new Entry("workadv.firenofuel.fix", "Положи топливо ({4}) в сундук, откуда мне разрешено брать (право «брать» во вкладке «Правила»), или мне в рюкзак (E).", "Put fuel ({4}) into a chest I may take from (the Take right in the Rules tab) or into my pack (E)."),
            new Entry("workadv.firenofuel.fix.anon", "Положи топливо в сундук, откуда мне разрешено брать (право «брать» во вкладке «Правила»), или мне в рюкзак (E).", "Put fuel into a chest I may take from (the Take right in the Rules tab) or into my pack (E)."),
            new Entry("workadv.smeltersupply.what", "Плавильне нужны руда или топливо, а в рюкзаке и в сундуках, откуда мне разрешено брать, их нет.", "A smelter needs ore or fuel, and neither my pack nor a chest I may take from has any."),
            new Entry("workadv.smeltersupply.fix", "Положи руду и топливо в сундук, откуда мне разрешено брать (право «брать» во вкладке «Правила»), или мне в рюкзак (E).", "Put ore and fuel into a chest I may take from (the Take right in the Rules tab) or into my pack (E)."),
            new Entry("workadv.collectnochest.what", "У дома можно собрать: {1} ед. (мёд, живица, яйца, перья), но нет сундука, куда это можно сложить.", "Goods ready to collect at home: {1} (honey, sap, eggs, feathers), but there is no chest I may put them in."),
            new Entry("workadv.collectnochest.fix", "Поставь сундук не дальше {5} м от дома и дай ему право «складывать» для этих предметов (вкладка «Правила»).", "Put a chest within {5} m of home and give it the Deposit right for these goods (Rules tab)."),
            new Entry("workadv.repairnohammer.what", "Повреждено частей построек у дома: {1}, а молота нет ни в рюкзаке, ни в сундуках, откуда мне разрешено брать.", "Damaged building pieces at home: {1}, and there is no hammer in my pack or in a chest I may take from."),
            new Entry("workadv.repairnohammer.fix", "Положи мне молот в рюкзак (E) или в сундук, откуда мне разрешено брать (право «брать» во вкладке «Правила»).", "Put a hammer into my pack (E) or into a chest I may take from (the Take right in the Rules tab)."),
            new Entry("workadv.repairnostation.what", "Частей построек, которые нельзя починить: {1} (нужной им станции в зоне действия нет).", "Damaged building pieces that cannot be repaired: {1} (the crafting station they need is not in range)."),
            new Entry("workadv.repairnostation.fix", "Поставь рядом с ними станцию, которая им нужна (для деревянных частей — верстак).", "Build the crafting station these pieces need (a workbench for wooden ones) near them."),
            // keep-stock problems: {0} is the product name, {1} target, {2} current stock,
            // {4} the missing ingredient or station, so the same sentence serves every product
            new Entry("workadv.failing.fix.keepstock", "Проверь, что сырьё лежит в сундуке, откуда мне можно брать, что к станции (верстак, кузня, котёл) или к стойке можно подойти, и что есть сундук, куда мне можно класть готовое. Подробности: команда lc_keepstock status.", "Check that the ingredients lie in a chest I may take from, that the station (workbench, forge, cauldron) or the rack can be reached, and that a chest I may put the product in is near. Details: console command lc_keepstock status."),
            new Entry("workadv.keepnoinput.what", "Держать {1} шт. «{0}» (сейчас {2}): нет «{4}» в сундуках, откуда мне можно брать.", "Keep {1} {0} (now {2}): no {4} in a chest I may take from."),
            new Entry("workadv.keepnoinput.fix", "Положи «{4}» в сундук, откуда мне разрешено брать (право «брать» во вкладке «Правила»), или отмени заказ: «перестань держать {0}».", "Put {4} into a chest I may take from (the Take right in the Rules tab), or cancel the order: \"stop keeping {0}\"."),
            new Entry("workadv.keepnostation.what", "Держать {1} шт. «{0}» (сейчас {2}): у дома нет станции нужного уровня, где это делается ({4}).", "Keep {1} {0} (now {2}): there is no station of the level it needs at home ({4})."),
            new Entry("workadv.keepnostation.fix", "Поставь у дома эту станцию ({4}) нужного уровня, под крышей и у костра, если она этого требует.", "Build that station ({4}) at home at the level it needs, with a roof and a fire if it asks for them."),
            new Entry("workadv.keepnochest.what", "Держать {1} шт. «{0}» (сейчас {2}): нет сундука, куда мне можно это класть.", "Keep {1} {0} (now {2}): there is no chest I may put it in."),
            new Entry("workadv.keepnochest.fix", "Поставь сундук не дальше {5} м от дома и дай ему право «складывать» для этого предмета (вкладка «Правила»).", "Put a chest within {5} m of home and give it the Deposit right for this item (Rules tab)."),
            new Entry("workadv.keepnocookright.what", "Держать {1} шт. «{0}» (сейчас {2}): это готовится, а права готовить у меня нет.", "Keep {1} {0} (now {2}): it is cooked, and I have no right to cook."),
            new Entry("workadv.keepnocookright.fix", "Разреши готовить: включи готовку в настройках мода и дай право автономии кампаний («разрешаю кампании»), или отмени заказ: «перестань держать {0}».", "Allow cooking: [Cooking] Enabled in the config and the campaign autonomy right (\"allow campaigns\"), or cancel the order: \"stop keeping {0}\"."),
            new Entry("workadv.nostation.what", "Запас еды мал (не хватает порций: {1}), а у дома нет стойки или печи для готовки.", "The food stock is low (portions short: {1}), and there is no cooking rack or oven at home."),
            new Entry("workadv.nostation.fix", "Построй рядом с домом стойку для готовки или печь.", "Build a cooking rack or an oven near home."),
            new Entry("workadv.foodshort.what", "Запас еды мал (не хватает порций: {1}), а в рюкзаке нет сырья: {4}.", "The food stock is low (portions short: {1}), and my pack lacks an ingredient: {4}."),
            new Entry("workadv.foodshort.anon.what", "Запас еды мал (не хватает порций: {1}), а в рюкзаке нет нужного сырья.", "The food stock is low (portions short: {1}), and my pack lacks the ingredients."),
            new Entry("workadv.foodshort.fix", "Положи сырьё мне в рюкзак (E) или в сундук, откуда мне разрешено брать.", "Put the ingredients in my pack (E) or in a chest I may take from."),
            new Entry("workadv.norod.what", "Рыбы в запасе {1} из {2}, но нет исправной удочки.", "The fish stock is {1} of {2}, but I have no working fishing rod."),
            new Entry("workadv.norod.fix", "Дай мне удочку (нажми E, глядя на меня).", "Give me a fishing rod (press E while looking at me)."),
            new Entry("workadv.nobait.what", "Рыбы в запасе {1} из {2}, но нет наживки.", "The fish stock is {1} of {2}, but I have no bait."),
            new Entry("workadv.nobait.fix", "Дай мне наживку (нажми E, глядя на меня).", "Give me bait (press E while looking at me)."),
            new Entry("workadv.hungry.what", "Я голоден, а самому мне съесть нечего (съедобного в рюкзаке: {1}).", "I am hungry and have nothing I may eat on my own (edible items in my pack: {1})."),
            new Entry("workadv.hungry.fix", "Положи мне в рюкзак 2 одинаковые порции еды (E) и разреши есть самому либо скажи «поешь».", "Put 2 identical portions of food in my pack (E) and allow eating on my own, or say \"eat\"."),
            new Entry("workadv.packfull.what", "Рюкзак заполнен на {1}%: скоро не смогу брать вещи.", "My pack is {1}% full: soon I will not be able to take more."),
            new Entry("workadv.packfull.fix", "Забери лишнее (E) или разреши мне складывать вещи в сундук.", "Take the excess out with E, or allow me to put things in a chest."),
            new Entry("workadv.smelterfuel.what", "{0}: в очереди {1} шт., а топлива нет.", "{0} has {1} queued and no fuel."),
            new Entry("workadv.smelterfuel.fix", "Положи туда топливо ({4}) сам или в сундук, откуда мне разрешено брать.", "Add fuel ({4}) to it yourself, or put it in a chest I may take from."),
            new Entry("workadv.smelterfuel.fix.anon", "Положи туда топливо сам или в сундук, откуда мне разрешено брать.", "Add fuel to it yourself, or put it in a chest I may take from."),
            new Entry("workadv.fireout.what", "Погасших костров у дома: {1} из {2} (кончилось топливо).", "Fires at home that went out: {1} of {2} (no fuel left)."),
            new Entry("workadv.fireout.fix", "Подбрось в них топливо ({4}).", "Add fuel ({4}) to them."),
            new Entry("workadv.fireout.fix.anon", "Подбрось в них топливо.", "Add fuel to them."),
            new Entry("workadv.farmstall.what", "Растения не растут: {1} из {2} ({0}).", "Plants not growing: {1} of {2} ({0})."),
            new Entry("workadv.farmstall.fix", "Осмотри посадки: причина неизвестна.", "Look at the plants yourself: the cause is unknown."),
            new Entry("workadv.farmstall.fix.nosun", "Убери то, что загораживает свет, или пересади растения на открытое место.", "Remove what blocks the sun or replant them in the open."),
            new Entry("workadv.farmstall.fix.nospace", "Разреди посадки: растениям нужно место вокруг.", "Thin them out: plants need space around them."),
            new Entry("workadv.farmstall.fix.wrongbiome", "Эта культура не растёт в этом биоме: пересади её.", "This crop does not grow in this biome: replant it elsewhere."),
            new Entry("workadv.farmstall.fix.notcultivated", "Возделай землю под растениями пропашником.", "Cultivate the ground under the plants with the cultivator."),
            new Entry("workadv.farmstall.fix.toohot", "Для этой культуры слишком жарко: пересади её туда, где прохладнее.", "It is too hot for this crop: replant it somewhere cooler."),
            new Entry("workadv.farmstall.fix.toocold", "Для этой культуры слишком холодно: пересади её туда, где теплее.", "It is too cold for this crop: replant it somewhere warmer."),
            new Entry("workadv.hungryanimals.what", "Голодных ручных животных у дома: {1} из {2}.", "Hungry tamed animals near home: {1} of {2}."),
            new Entry("workadv.hungryanimals.fix", "Покорми их или разреши мне кормить животных самому (вкладка «Права»).", "Feed them, or allow me to feed the animals on my own (Rights tab)."),
            // {0} is the localized reason headline
            new Entry("workadv.stuck.what", "Застрял: {0}", "Stuck: {0}"),
            new Entry("workadv.stuck.fix", "Дай новую команду или помоги устранить причину.", "Give a new command or help remove the cause."),
            new Entry("workadv.unknown.what", "Обнаружена неизвестная неполадка.", "An unknown problem was found."),
            new Entry("workadv.unknown.fix", "Подробности смотри в журнале (lc_dump).", "See the log for details (lc_dump)."),

            // ----- trouble history ("how long has it been there") -----
            // {0} duration, then a second duration or a count of episodes
            new Entry("workadv.meta.active.once", "уже {0} · впервые · продолжается", "for {0} · first time · still happening"),
            new Entry("workadv.meta.active.many", "уже {0} · случаев: {1} · продолжается", "for {0} · happened {1} times · still happening"),
            new Entry("workadv.meta.fixed.once", "исправлено {0} назад · продлилось {1}", "fixed {0} ago · lasted {1}"),
            new Entry("workadv.meta.fixed.many", "исправлено {0} назад · продлилось {1} · случаев: {2}", "fixed {0} ago · lasted {1} · happened {2} times"),
            new Entry("workadv.meta.stale", "не проверялось уже {0}", "not rechecked for {0}"),
            // {0} seconds or minutes
            new Entry("workadv.t.s", "{0} с", "{0} s"),
            new Entry("workadv.t.m", "{0} мин", "{0} min"),
            // {0} hours, {1} minutes
            new Entry("workadv.t.h", "{0} ч {1} мин", "{0} h {1} min"),

            // ----- the status line next to the health bar (placeholder pieces) -----
            new Entry("workadv.act.sleep", "Сплю", "Sleeping"),
            new Entry("workadv.act.own", "По своей воле: {0}", "On my own: {0}"),
            new Entry("workadv.act.own.stock", "По своей воле: {0} ({1} из {2})", "On my own: {0} ({1} of {2})"),
            new Entry("workadv.act.own.dist", "По своей воле: {0} (до дома {1} м)", "On my own: {0} ({1} m to home)"),
            new Entry("workadv.act.own.vitals", "По своей воле: {0} (здоровье {1}%, силы {2}%)", "On my own: {0} (health {1}%, stamina {2}%)"),
            new Entry("workadv.act.own.units", "По своей воле: {0} ({1} шт.)", "On my own: {0} ({1} pcs)"),
            new Entry("workadv.act.own.fires.out", "По своей воле: {0} (погасло: {1})", "On my own: {0} ({1} out)"),
            new Entry("workadv.act.own.fires.low", "По своей воле: {0} (на исходе: {1})", "On my own: {0} ({1} running low)"),
            new Entry("workadv.act.own.ore", "По своей воле: {0} (руды: {1})", "On my own: {0} ({1} ore)"),
            new Entry("workadv.act.own.coal", "По своей воле: {0} (угля {1} из {2})", "On my own: {0} (coal {1} of {2})"),
            new Entry("workadv.act.own.pieces", "По своей воле: {0} (частей: {1})", "On my own: {0} (pieces: {1})"),
            new Entry("workadv.act.homefor", "дойти до дома, чтобы {0}", "walk home to {0}"),
            new Entry("workadv.act.away", "Жду, пока ты вернёшься ({0} м от меня)", "Waiting for you to come back ({0} m away)"),
            new Entry("workadv.act.dead", "Погиб", "Dead"),
            new Entry("workadv.line.norights", "нет прав на самостоятельную работу", "no right to work on my own"),
            new Entry("workadv.line.notidle", "простоял {0} из {1} с, потом возьмусь за дело сам", "idle {0} of {1} s, then I will work on my own"),
            new Entry("workadv.line.fresh", "ты отдал команду {0} с назад, жду ещё {1} с", "you gave a command {0} s ago, waiting {1} s more"),
            new Entry("workadv.line.cooldown", "пауза после неудачи: ещё {0} с", "pause after a failed try: {0} s left"),
            new Entry("workadv.line.nochest", "{0} {1}/{2}: нет сундука, куда сложить", "{0} {1}/{2}: no chest to put it in"),
            new Entry("workadv.line.notool", "{0} {1}/{2}: нет инструмента", "{0} {1}/{2}: no tool"),
            new Entry("workadv.line.unreadable", "{0}: не удалось прочитать сундуки", "{0}: chests could not be read"),
            new Entry("workadv.line.enough", "запасов хватает: древесина {0}/{1}, камень {2}/{3}", "enough in stock: wood {0}/{1}, stone {2}/{3}"),
            new Entry("workadv.line.daily", "дел сегодня: {0} из {1}", "jobs done today: {0} of {1}"),
            new Entry("workadv.line.hometoofar", "дом в {0} м, мой предел {1} м", "home is {0} m away, my limit is {1} m"),
            new Entry("workadv.line.commanderaway", "ты в {0} м от дома, предел {1} м", "you are {0} m from home, the limit is {1} m"),
            new Entry("workadv.line.unwell", "здоровье {0}%, нужно хотя бы {1}%", "health {0}%, I need at least {1}%"),
            new Entry("workadv.line.notfed", "голоден, а есть нечего", "hungry with nothing to eat"),
            new Entry("workadv.line.daylight", "жду дня", "waiting for daylight"),
            new Entry("workadv.line.nohome", "дом не задан", "no home is set"),
            new Entry("workadv.line.nofuel", "костры ждут топлива ({0}), а взять его неоткуда", "fires need fuel ({0}), but I have none to use"),
            new Entry("workadv.line.nosupply", "плавильне нужны руда или топливо, а взять их неоткуда", "a smelter needs ore or fuel, but I have none to use"),
            new Entry("workadv.line.repairnohammer", "повреждено частей: {0}, молота нет", "damaged pieces: {0}, no hammer"),
            new Entry("workadv.line.repairnostation", "повреждено частей: {0}, станции для них рядом нет", "damaged pieces: {0}, no crafting station in range"),
            new Entry("workadv.line.collectnochest", "можно собрать {0} ед., но некуда сложить", "to collect: {0}, but no chest to put it in"),
            new Entry("workadv.line.next", "дальше: {0}", "next: {0}"),

            // ----- the console table -----
            new Entry("workadv.cmd.header", "Состояние: {0}", "State: {0}"),
            new Entry("workadv.cmd.none", "Неполадок не вижу.", "I see no problems."),
            new Entry("workadv.cmd.active", "Что не так ({0}):", "What is wrong ({0}):"),
            new Entry("workadv.cmd.fixed", "Исправлено недавно ({0}):", "Fixed recently ({0}):"),
            new Entry("workadv.cmd.what", "что", "what"),
            new Entry("workadv.cmd.fix", "что делать", "what to do"),

            // ----- the page and the panel -----
            new Entry("workadv.ui.title", "Что не так", "What is wrong"),
            new Entry("workadv.ui.none", "Неполадок не вижу: всё, что я проверяю, в порядке.", "I see no problems: everything I check is fine."),
            new Entry("workadv.ui.wait", "Ещё не проверял: первый осмотр через несколько секунд.", "Not checked yet: the first look comes in a few seconds."),
            new Entry("workadv.ui.fixed", "Исправлено недавно", "Fixed recently"),
            new Entry("workadv.ui.intro", "Я проверяю хозяйство раз в полминуты и записываю, что мешает работе и что с этим делать.", "I check the base every half minute and note what stands in the way and what to do about it."),
            new Entry("workadv.ui.off", "Проверка выключена в конфиге: [Diagnostics] WhyAdvisor.", "The check is switched off in the config: [Diagnostics] WhyAdvisor."),
            new Entry("workadv.ui.autooff", "Самостоятельная работа выключена в конфиге ([Autonomy] WorkChooser = false): в простое я сам ничего не начинаю.", "Working on my own is switched off in the config ([Autonomy] WorkChooser = false): I start nothing by myself while idle."),
        };

        /// <summary>
        /// Static fields initialize in textual order, so All is already filled when Build runs
        /// here. Moving this field above All would make Build enumerate a null array.
        /// </summary>
        private static readonly Dictionary<string, Entry> ByKey = Build();

        /// <summary>
        /// Indexes All by key for the lookups done by T, Format, LabelOf and Describe.
        /// </summary>
        private static Dictionary<string, Entry> Build()
        {
            // Ordinal comparison keeps key matching exact and culture-independent, so
            // "workadv.item.wood" and "workadv.item.Wood" are different keys.
            var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
            // Visits the rows in table order, which settles which row wins when a key repeats.
            foreach (Entry e in All)
            {
                // The indexer assignment lets a repeated key overwrite the earlier row instead of
                // throwing, as Add would; the later row wins.
                map[e.Key] = e;
            }
            // The dictionary is never changed after this, so every lookup sees the same table.
            return map;
        }

        /// <summary>
        /// Raw table access with no translation, for callers that need both languages or just want
        /// to know whether a key exists.
        /// </summary>
        public static bool TryGet(string key, out Entry entry)
        {
            // On a miss, entry is the default struct, whose three strings are null.
            return ByKey.TryGetValue(key, out entry);
        }

        /// <summary>The sentence table with the mod's own translation lookup in front and its own
        /// text behind, so no locale can ever leave the screen without words.</summary>
        public static string T(string key, Func<string, string, string, string> translate)
        {
            // An unknown key never reaches the delegate.
            if (!ByKey.TryGetValue(key, out Entry e))
            {
                // the key itself is the only honest fallback: it at least shows what was missing
                return key;
            }

            // The delegate gets the entry's own key and texts. A provider may return a
            // translation, one of the two built-in texts, or nothing.
            string provider = translate(e.Key, e.Ru, e.En);
            // A null or empty result falls back to Russian, not English. So English returns the
            // English text unless that cell is empty, in which case the Russian shows.
            return string.IsNullOrEmpty(provider) ? e.Ru : provider;
        }

        /// <summary>Formats a sentence by index. A translated sentence is only as good as its own
        /// filler, so a format that does not fit falls back per sentence, twice.</summary>
        public static string Format(string key, Func<string, string, string, string> translate, params object[] args)
        {
            // The pattern is the key itself when the key is not in the table. Formatting that
            // usually leaves it unchanged, because keys carry no braces.
            string pattern = T(key, translate);
            // string.Format throws FormatException when a pattern has a malformed placeholder or
            // an index past the end of args. Example: a translation that writes {6} against the
            // six-element array from Describe throws here.
            try
            {
                // Invariant culture prints numbers without locale-specific grouping or decimal
                // separators, whichever language the words are in.
                return string.Format(CultureInfo.InvariantCulture, pattern, args);
            }
            catch (FormatException)
            {
                // Second attempt: the Russian pattern with the same arguments, on the rule that
                // the table's own Russian matches the argument layout.
                try
                {
                    // Reached only for table keys. An unknown key skips straight to returning the
                    // raw pattern.
                    if (ByKey.TryGetValue(key, out Entry e))
                    {
                        // When the translation and the Russian text are the same string, this
                        // repeats the failing format and drops into the inner catch.
                        return string.Format(CultureInfo.InvariantCulture, e.Ru, args);
                    }
                }
                catch (FormatException)
                {
                    // last resort below
                }

                // Last resort: the unformatted pattern, braces and all, so the row still shows
                // some text instead of an exception.
                return pattern;
            }
        }

        // ----- words for what a row is about -----

        private static string Stem(WorkProblem problem)
        {
            // Maps each problem to the middle segment of its keys, "workadv.<stem>.what" and
            // "workadv.<stem>.fix". A new WorkProblem member needs a case here and both table
            // rows, or it shows the unknown wording.
            switch (problem)
            {
                // Each stem below must match the table spelling exactly, because keys are compared
                // ordinally.
                case WorkProblem.NoRight: return "norights";
                case WorkProblem.NoChest: return "nochest";
                case WorkProblem.NoTool: return "notool";
                case WorkProblem.ChestUnreadable: return "unreadable";
                case WorkProblem.NoHome: return "nohome";
                case WorkProblem.DailyLimit: return "dailylimit";
                case WorkProblem.RepeatedFailure: return "failing";
                case WorkProblem.NoFoodStation: return "nostation";
                case WorkProblem.FoodShort: return "foodshort";
                case WorkProblem.NoRod: return "norod";
                case WorkProblem.NoBait: return "nobait";
                case WorkProblem.HungryNoFood: return "hungry";
                case WorkProblem.PackHeavy: return "packfull";
                case WorkProblem.SmelterNoFuel: return "smelterfuel";
                case WorkProblem.FireOut: return "fireout";
                case WorkProblem.FarmStalled: return "farmstall";
                case WorkProblem.AnimalsHungry: return "hungryanimals";
                case WorkProblem.Stuck: return "stuck";
                case WorkProblem.FireNoFuel: return "firenofuel";
                case WorkProblem.SmelterNoSupply: return "smeltersupply";
                case WorkProblem.CollectNoChest: return "collectnochest";
                case WorkProblem.BaseRepairNoHammer: return "repairnohammer";
                case WorkProblem.BaseRepairNoStation: return "repairnostation";
                case WorkProblem.KeepStockNoInput: return "keepnoinput";
                case WorkProblem.KeepStockNoStation: return "keepnostation";
                case WorkProblem.KeepStockNoChest: return "keepnochest";
                case WorkProblem.KeepStockNoCookRight: return "keepnocookright";
                // Any unlisted value, including a number cast into the enum, uses the unknown
                // rows, which exist in the table.
                default: return "unknown";
            }
        }

        /// <summary>The name of the subject as a row carries it. A failing job shows the name of
        /// its kind, a stalled farm the name of its cause; otherwise a given label is shown as it
        /// is, and a known item key gets its table name.</summary>
        public static string LabelOf(WorkProblem problem, string subject, string label,
            Func<string, string, string, string> translate)
        {
            // For a failing job the subject is the name of an AutoWorkKind, so the kind's own
            // wording replaces any label.
            if (problem == WorkProblem.RepeatedFailure)
            {
                // A linear scan over the enum's values compares names case-insensitively, so
                // "refuel", "Refuel" and "REFUEL" all find the same kind.
                foreach (AutoWorkKind kind in Enum.GetValues(typeof(AutoWorkKind)))
                {
                    if (string.Equals(kind.ToString(), subject, StringComparison.OrdinalIgnoreCase))
                    {
                        // The name comes from the autonomous-work table through the same delegate,
                        // so it is in the caller's language.
                        return AutonomousWorkTexts.What(kind, translate);
                    }
                }

                // A subject that names no kind is shown raw, and the label is ignored even if one
                // was given.
                return subject;
            }

            // For a stalled farm the subject is a FarmStall name; the displayed name is the stall
            // reason's wording, not a crop or place.
            if (problem == WorkProblem.FarmStalled)
            {
                // Parsing ignores case. The stall is then mapped to a key of the farm-status
                // table, and both steps must succeed.
                if (Enum.TryParse(subject, true, out FarmStall stall)
                    && FarmStatusTexts.TryGet(FarmReadiness.StallKey(stall), out FarmTexts.Entry known))
                {
                    // The farm entry goes through the same translate delegate, so the language
                    // stays consistent with the rest of the row.
                    return translate(known.Key, known.Ru, known.En);
                }

                // An unparsed or unlisted stall falls back to the farm table's generic unknown
                // reason.
                if (!FarmStatusTexts.TryGet("farm.stall.unknown", out FarmTexts.Entry unknown))
                {
                    // If even the generic farm entry is absent, the raw subject is shown.
                    return subject;
                }

                // The unknown reason's wording stands in for a stall the farm table cannot name.
                return translate(unknown.Key, unknown.Ru, unknown.En);
            }

            // For all other problems a caller-supplied label wins over any item lookup; only an
            // empty label falls through.
            if (label.Length > 0)
            {
                // The label is returned as given, without translation; the caller supplies it
                // already readable.
                return label;
            }

            // Item names live under "workadv.item." plus the subject exactly as given. Example:
            // subject "wood" gives "workadv.item.wood", shown as "Wood" or «Древесина».
            string overlay = "workadv.item." + subject;
            // The length check keeps an empty subject from matching a bare "workadv.item." key.
            if (subject.Length > 0 && ByKey.ContainsKey(overlay))
            {
                // The item name goes through T, so it gets the same translate and Russian fallback
                // as any sentence.
                return T(overlay, translate);
            }

            // An unknown subject is printed unchanged, such as a prefab name or an empty string.
            return subject;
        }

        // ----- the two sentences of a row -----

        public static Sentence Describe(WorkProblem problem, string subject, string label, string extra,
            int a, int b, int c, Func<string, string, string, string> translate)
        {
            // Only the stem comes from the problem. The key choice below may still replace the
            // what key or the fix key for particular problems.
            string stem = Stem(problem);
            // The subject's display name, worked out before any key overrides, becomes {0} unless
            // Stuck or SmelterNoFuel replace it further down.
            string name = LabelOf(problem, subject, label, translate);

            // Default key pair; the conditions below override one side or the other. Example:
            // NoTool with subject "wood" keeps "workadv.notool.what" but uses
            // "workadv.notool.fix.wood".
            string whatKey = "workadv." + stem + ".what";
            string fixKey = "workadv." + stem + ".fix";
            // This array feeds both sentences, so the what and fix texts share the same numbering.
            // The {5} slot is always 40 and is read as metres by the chest-range wording of the
            // nochest rows. Boxing the ints here means later overrides only touch args[0].
            object[] args = { name, a, b, c, extra, 40 };

            // a food shortage names its ingredient when the brain knows a recipe; without one it
            // states the shortfall and lets the overlay say where the food comes from
            if (problem == WorkProblem.FoodShort && extra.Length == 0)
            {
                // The anonymous variant drops {4}, so the sentence does not print an empty
                // ingredient.
                whatKey = "workadv.foodshort.anon.what";
            }

            // a resource subject with its own "what is missing from the pack" wording
            // (wood → axe, stone → pickaxe); anything else falls through to the generic notool.fix
            if (problem == WorkProblem.NoTool && ByKey.ContainsKey("workadv.notool.fix." + subject))
            {
                // The subject is appended as given, with ordinal matching: "wood" finds the axe
                // wording and "stone" the pickaxe wording; any other subject keeps the generic
                // tool fix.
                fixKey = "workadv.notool.fix." + subject;
            }

            // there is no name for the fuel: state the shortage without one
            if (problem == WorkProblem.SmelterNoFuel && extra.Length == 0)
            {
                // Without a fuel name the "({4})" part would print as empty parentheses, so the
                // anonymous fix leaves it out.
                fixKey = "workadv.smelterfuel.fix.anon";
            }

            if (problem == WorkProblem.FireOut && extra.Length == 0)
            {
                // Same rule as the smelter: no fuel name, so use the fix text without the {4}
                // placeholder.
                fixKey = "workadv.fireout.fix.anon";
            }

            // some fires have already gone out: say so
            if (problem == WorkProblem.FireNoFuel && b > 0)
            {
                // For this problem b counts fires that have gone out, and the alternate sentence
                // shows it as {2}. With b = 0 the plain sentence shows only the count asking for
                // fuel.
                whatKey = "workadv.firenofuel.out.what";
            }

            if (problem == WorkProblem.FireNoFuel && extra.Length == 0)
            {
                // Independent of the what-key choice above, so an out-fires sentence can pair with
                // either fix variant.
                fixKey = "workadv.firenofuel.fix.anon";
            }

            if (problem == WorkProblem.RepeatedFailure
                && ByKey.ContainsKey("workadv.failing.fix." + subject.ToLowerInvariant()))
            {
                // The subject is lowercased before the lookup, so a kind such as "Refuel" gets
                // "workadv.failing.fix.refuel". Kinds without an entry keep the generic
                // wood-and-stone advice.
                fixKey = "workadv.failing.fix." + subject.ToLowerInvariant();
            }

            if (problem == WorkProblem.FarmStalled
                && ByKey.ContainsKey("workadv.farmstall.fix." + subject.ToLowerInvariant()))
            {
                // Lowercased the same way: subject "NoSun" gives "workadv.farmstall.fix.nosun". An
                // unlisted cause keeps the generic "cause unknown" fix.
                fixKey = "workadv.farmstall.fix." + subject.ToLowerInvariant();
            }

            // more than one smelter waiting, one shortage explains them all: say how many
            if (problem == WorkProblem.SmelterNoFuel && b > 1)
            {
                // Example: name "Smelter" and b = 3 give {0} = "Smelter ×3". Both sentences use
                // this name, but the label shown by LabelOf callers does not change.
                args[0] = name + " ×" + b.ToString(CultureInfo.InvariantCulture);
            }

            // the headline is the reading of the reason and cause (passed by number), the fix
            // line what is needed to get going again
            if (problem == WorkProblem.Stuck)
            {
                // The int is clamped to 0–255 before the byte cast, so out-of-range values do not
                // wrap. Example: b = 300 becomes 255 and b = -4 becomes 0, then each is read as an
                // ActivityReason.
                ActivityReason reason = (ActivityReason)(byte)Math.Max(0, Math.Min(255, b));
                // The cause is clamped the same way from c.
                ActivityCause cause = (ActivityCause)(byte)Math.Max(0, Math.Min(255, c));
                // The headline replaces the subject as {0}, so "Stuck: {0}" reads as the
                // activity's own reason.
                args[0] = Localized(ActivityStatusTexts.Headline(reason, cause), translate);

                // The activity table's "what is needed" text, or "" when its entry has no key.
                string need = Localized(ActivityStatusTexts.Need(reason, cause), translate);
                // The fix line is plain text: the need with a period added, or the generic stuck
                // fix through T, not Format. This branch returns before the unknown-key check
                // below.
                return new Sentence(
                    Format(whatKey, translate, args),
                    need.Length > 0 ? need + "." : T(fixKey, translate));
            }

            // Only the what key is checked. A stem whose what row is missing gets the unknown pair
            // instead, while a missing fix key alone would come out as the key text through T.
            if (!ByKey.ContainsKey(whatKey))
            {
                // Both keys are replaced together so that the two lines stay a matching pair.
                whatKey = "workadv.unknown.what";
                fixKey = "workadv.unknown.fix";
            }

            // The what and fix sentences are formatted separately, so one that fails to format
            // falls back on its own without affecting the other.
            return new Sentence(Format(whatKey, translate, args), Format(fixKey, translate, args));
        }

        /// <summary>Another table's wording resolved through the UI's own provider; an entry
        /// without a key gives an empty string.</summary>
        private static string Localized(ActivityText text, Func<string, string, string, string> translate)
        {
            // The ActivityText's key and both texts go to the caller's delegate; an empty key
            // short-circuits to "" without calling it.
            return text.Key.Length == 0 ? "" : translate(text.Key, text.Ru, text.En);
        }

        // ----- durations -----

        /// <summary>A duration in seconds, minutes, or hours and minutes: the page has a narrow column.</summary>
        public static string Span(double seconds, Func<string, string, string, string> translate)
        {
            // negative or not-a-number is zero here, so no caller has to guard
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            {
                // NaN, infinities and negatives all become zero. Example: a fix time later than
                // now gives a negative difference, which shows as "0 s".
                seconds = 0;
            }

            // capped at thirty days, so a bogus timestamp does not print a huge duration
            long rounded = (long)Math.Min(seconds, 2592000d);
            // The cast truncates, so 89.9 s becomes 89 and stays in seconds; the switch to minutes
            // starts at 90 s.
            if (rounded < 90)
            {
                // The long is boxed into the params array and fills {0} of the seconds row.
                return Format("workadv.t.s", translate, rounded);
            }

            // Adding 30 before the integer division rounds to the nearest minute. Example: 100 s
            // gives (130)/60 = 2, so "2 min".
            long minutes = (rounded + 30) / 60;
            // Minutes stay up to 89. Example: 5369 s gives (5399)/60 = 89 min, while 5370 s gives
            // (5400)/60 = 90 and moves to hours.
            if (minutes < 90)
            {
                // Shown as whole minutes with no seconds part.
                return Format("workadv.t.m", translate, minutes);
            }

            // Example: 90 min gives "1 h 30 min". The thirty-day cap gives at most 43200 min, so
            // "720 h 0 min".
            return Format("workadv.t.h", translate, minutes / 60, minutes % 60);
        }

        /// <summary>The trouble history line of one entry.</summary>
        public static string Meta(WorkAdvisor.Entry e, double now, Func<string, string, string, string> translate)
        {
            // While a problem is active, its age runs from its first sighting to now; a fixed
            // problem reports time since the fix and how long it lasted.
            if (e.Active)
            {
                // Example: FirstSeen 100 and now 400 give Span(300), rounded to "5 min".
                string age = Span(now - e.FirstSeen, translate);
                // Zero or one episode uses the "first time" wording; only two or more print the
                // count.
                string meta = e.Episodes <= 1
                    ? Format("workadv.meta.active.once", translate, age)
                    : Format("workadv.meta.active.many", translate, age, e.Episodes);

                // Time since the problem was last read. It is measured separately from its age, so
                // a row that has not been re-checked is marked as such.
                double stale = now - e.LastRead;
                // More than two minutes without a re-read adds a suffix. Example: LastRead 250 and
                // now 400 give 150 s, which appends "not rechecked for 3 min".
                if (stale > 120d)
                {
                    // The suffix joins with the same " · " separator the history rows use.
                    meta += " · " + Format("workadv.meta.stale", translate, Span(stale, translate));
                }

                // Only active entries get the stale suffix; fixed ones return below without it.
                return meta;
            }

            // If FixedAt is in the future relative to now, Span shows the difference as 0.
            string fixedAgo = Span(now - e.FixedAt, translate);
            // The length of the last active stretch is measured from FirstSeen, so with several
            // episodes it covers the time since the first sighting.
            string lasted = Span(e.FixedAt - e.FirstSeen, translate);
            // Same once/many split as the active branch, with the count as {2} after the two
            // durations.
            return e.Episodes <= 1
                ? Format("workadv.meta.fixed.once", translate, fixedAgo, lasted)
                : Format("workadv.meta.fixed.many", translate, fixedAgo, lasted, e.Episodes);
        }

        // ----- English path -----

        /// <summary>A translation provider that always gives the English line.</summary>
        public static string English(string key, string ru, string en)
        {
            // It ignores the key and the Russian text. Because T treats an empty result as
            // missing, an empty English cell still shows the Russian text.
            return en;
        }
    }
}
