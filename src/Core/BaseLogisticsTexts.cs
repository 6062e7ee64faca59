/*
 * Holds the Russian and English reply texts for chest logistics in one keyed table, and builds the
 * composite replies from them. Each builder takes a template callback that maps a key to its raw
 * pattern; the builder then fills the placeholders itself with invariant-culture formatting.
 * Deposit, restock and trip replies are assembled from a head sentence plus optional tail
 * fragments. Those fragments start with a space so they can be appended directly after a finished
 * sentence. Ru and En look up and format a single key, and return the key itself when it is
 * unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Русские и английские тексты хозяйственных ответов.</summary>
    public static class BaseLogisticsTexts
    {
        /// <summary>
        /// Keys must be unique, because Index is built from this array with ToDictionary. The
        /// numbered placeholders in each pattern must match the arguments the builders below pass
        /// for that key. Entries that begin with a space are tail fragments meant to be appended
        /// after another sentence.
        /// </summary>
        public static readonly GatherLimitTexts.Entry[] All =
        {
            // Строки запасов.
            new GatherLimitTexts.Entry("logistics.line.limit",
                "{0} {1}/{2} у нас",
                "{0} {1}/{2} in stock"),
            new GatherLimitTexts.Entry("logistics.line.nolimit",
                "{0} {1} у нас, лимита нет",
                "{0} {1} in stock, no limit"),
            new GatherLimitTexts.Entry("logistics.name.wood", "Дерево", "Wood"),
            new GatherLimitTexts.Entry("logistics.name.stone", "Камень", "Stone"),
            new GatherLimitTexts.Entry("logistics.name.ore", "Руда", "Ore"),

            // Книга сундуков.
            new GatherLimitTexts.Entry("logistics.status.head",
                "Запасы у дома: {0}.", "Stock near home: {0}."),
            new GatherLimitTexts.Entry("logistics.status.pack",
                "Рюкзак: {0} % нагрузки.", "Pack: {0} % of the carry limit."),
            new GatherLimitTexts.Entry("logistics.status.loan",
                "На время работы у меня {0} из сундука.",
                "I hold {0} from the chest for the job."),
            new GatherLimitTexts.Entry("logistics.status.unknown",
                " Сундуков, в которые давно не заглядывала: {0}; их не считаю.",
                " Chests I have not looked into lately: {0}; not counted."),
            new GatherLimitTexts.Entry("logistics.status.nobase",
                " Дома или базы нет, сундуки не считаю.",
                " No home or base, so no chests are counted."),
            new GatherLimitTexts.Entry("logistics.where.ask",
                "Назови предмет: «где лежит железо».",
                "Name an item: \"where is the iron stored\"."),
            new GatherLimitTexts.Entry("logistics.where.nobook",
                "Разрешённых сундуков я ещё не видела: дай право на сундук и подойди к нему.",
                "I have not seen any permitted chest yet: grant a chest and walk to it."),
            new GatherLimitTexts.Entry("logistics.where.unknown",
                "Не знаю такого предмета: «{0}».",
                "I do not know an item called \"{0}\"."),
            new GatherLimitTexts.Entry("logistics.where.carry",
                " У меня в рюкзаке: {0}.", " In my pack: {0}."),

            // Раскладывание по сундукам.
            new GatherLimitTexts.Entry("logistics.off",
                "Раскладывание по сундукам и ответы про сундуки выключены в настройках ([Logistics] Enabled).",
                "Sorting into chests and the chest answers are switched off in the settings ([Logistics] Enabled)."),
            new GatherLimitTexts.Entry("logistics.sort.done",
                "Разложила по сундукам: перенесено {0} из {1} единиц.",
                "Sorted into the chests: {0} of {1} units moved."),
            new GatherLimitTexts.Entry("logistics.sort.abandoned",
                "Раскладывание прервано ({0}): перенесено {1} из {2} единиц, остальное осталось у меня.",
                "Sorting stopped ({0}): {1} of {2} units moved, the rest stays with me."),
            new GatherLimitTexts.Entry("logistics.sort.why.command", "пришла другая команда", "another command arrived"),
            new GatherLimitTexts.Entry("logistics.sort.why.goal",
                "идёт большая цель со своими ходками", "a goal with its own trips is running"),
            new GatherLimitTexts.Entry("logistics.sort.why.refused",
                "ходка не началась: {0}", "the trip did not start: {0}"),
            new GatherLimitTexts.Entry("logistics.sort.why.time", "вышло время", "ran out of time"),
            new GatherLimitTexts.Entry("logistics.sort.busy",
                "Я уже раскладываю вещи; дай закончить или скажи «отмена».",
                "I am already sorting things; let me finish or say \"cancel\"."),
            new GatherLimitTexts.Entry("logistics.sort.start",
                "Раскладываю по сундукам: {0}.", "Sorting into the chests: {0}."),
            new GatherLimitTexts.Entry("logistics.sort.part",
                "{0} ×{1} → сундук {2}", "{0} x{1} -> chest {2}"),
            new GatherLimitTexts.Entry("logistics.sort.nothing",
                "Раскладывать нечего: {0}.", "Nothing to sort: {0}."),
            new GatherLimitTexts.Entry("logistics.sort.why.empty",
                "всё, что можно отдать, уже лежит где надо или остаётся у меня в запасе",
                "everything that can go is in place or stays with me as a reserve"),
            new GatherLimitTexts.Entry("logistics.sort.why.nochest",
                "рядом нет разрешённого сундука с правом «складывать»",
                "there is no permitted chest with the deposit right nearby"),
            new GatherLimitTexts.Entry("logistics.sort.why.disabled",
                "раскладывание по сундукам выключено", "sorting into chests is switched off"),
            new GatherLimitTexts.Entry("logistics.sort.unplaced",
                " Не смогла разложить: {0}.", " Could not place: {0}."),
            new GatherLimitTexts.Entry("logistics.sort.full",
                "{0} ×{1} (сундуки заполнены)", "{0} x{1} (the chests are full)"),
            new GatherLimitTexts.Entry("logistics.sort.notallowed",
                "{0} ×{1} (ни один сундук не разрешён для этого)", "{0} x{1} (no chest is permitted for it)"),
            new GatherLimitTexts.Entry("logistics.sort.kept",
                " Себе оставляю: {0}.", " Keeping for myself: {0}."),

            // Нужды похода и поход за припасами.
            new GatherLimitTexts.Entry("logistics.need.food", "еда", "food"),
            new GatherLimitTexts.Entry("logistics.need.arrows", "стрелы", "arrows"),
            new GatherLimitTexts.Entry("logistics.need.potions", "зелья лечения", "health potions"),
            new GatherLimitTexts.Entry("logistics.need.tool", "инструмент", "a tool"),
            new GatherLimitTexts.Entry("logistics.trip.head",
                "В поход ({0}) нужно: {1}.",
                "For the trip ({0}) I need: {1}."),
            new GatherLimitTexts.Entry("logistics.trip.nothing",
                "Для этого выхода мне ничего не нужно докладывать в рюкзак.",
                "Nothing more has to go in my pack for this outing."),
            new GatherLimitTexts.Entry("logistics.trip.kind.work", "работа рядом", "local work"),
            new GatherLimitTexts.Entry("logistics.trip.kind.hunt", "охота", "hunt"),
            new GatherLimitTexts.Entry("logistics.trip.kind.boss", "бой с боссом", "boss fight"),
            new GatherLimitTexts.Entry("logistics.trip.kind.dungeon", "подземелье", "dungeon"),
            new GatherLimitTexts.Entry("logistics.trip.kind.mining", "добыча руды", "mining"),
            new GatherLimitTexts.Entry("logistics.trip.kind.travel", "дальний путь", "long trip"),
            new GatherLimitTexts.Entry("logistics.restock.start",
                "Иду за припасами: {0}.", "Going for supplies: {0}."),
            new GatherLimitTexts.Entry("logistics.restock.done",
                "Припасы взяты из сундуков: {0} из {1} единиц.",
                "Supplies taken from the chests: {0} of {1} units."),
            new GatherLimitTexts.Entry("logistics.restock.abandoned",
                "Сбор припасов прерван ({0}): взято {1} из {2} единиц.",
                "Taking supplies stopped ({0}): {1} of {2} units taken."),
            new GatherLimitTexts.Entry("logistics.restock.why.mode",
                "рядом нужен ты: для смены занятия подойди на 3 м и повтори",
                "I need you close: step within 3 m and repeat the order"),
            new GatherLimitTexts.Entry("logistics.restock.why.task",
                "хозяйство занято другим поручением",
                "the storage module is busy with another task"),
            new GatherLimitTexts.Entry("logistics.restock.nothing",
                "Брать нечего: {0}", "Nothing to take: {0}"),
            new GatherLimitTexts.Entry("logistics.restock.have",
                "Могу взять из разрешённых сундуков: {0}.",
                "I can take from the permitted chests: {0}."),
            new GatherLimitTexts.Entry("logistics.restock.short",
                " Не хватает: {0}.", " Short of: {0}."),
            new GatherLimitTexts.Entry("logistics.restock.weight",
                "{0} ×{1} (не унесу)", "{0} x{1} (too heavy to carry)"),
            new GatherLimitTexts.Entry("logistics.restock.missing",
                "{0} ×{1} (в сундуках нет)", "{0} x{1} (not in the chests)"),

            // Авторазгрузка и нагрузка рюкзака.
            new GatherLimitTexts.Entry("logistics.auto.jobdone",
                "Работа закончена: раскладываю добытое по сундукам.",
                "The job is done: sorting what I gathered into the chests."),
            new GatherLimitTexts.Entry("logistics.auto.line",
                "Рюкзак набит на {0}%: иду разгружаться, потом вернусь к работе.",
                "My pack is {0}% full: going to unload, then back to work."),
            new GatherLimitTexts.Entry("logistics.auto.nochest",
                "Рюкзак полон, а разрешённого сундука рядом нет: дай право «складывать» сундуку в {0} м или скажи «складывай в этот сундук».",
                "My pack is full, and there is no permitted chest within {0} m: give a chest the deposit right within {0} m, or say \"deposit into this chest\"."),
            new GatherLimitTexts.Entry("logistics.auto.full",
                "Рюкзак полон, а разрешённый сундук рядом полон: освободи в нём место или дай право «складывать» другому сундуку в {0} м.",
                "My pack is full, and the permitted chest nearby is full: make room in it, or give another chest the deposit right within {0} m."),
            new GatherLimitTexts.Entry("logistics.load.trip",
                "Рюкзак тяжёлый ({0}%): иду разгрузиться.", "My pack is heavy ({0}%): going to unload."),
            new GatherLimitTexts.Entry("logistics.load.junk",
                "Рюкзак тяжёлый ({0}%), сундука нет: оставлю лишнее кучей.",
                "My pack is heavy ({0}%) and there is no chest: I will leave the surplus in a pile."),
            new GatherLimitTexts.Entry("logistics.load.stop",
                "Рюкзак полный ({0}%), разгрузиться некуда: стою.",
                "My pack is full ({0}%) and there is nowhere to unload: standing.")
        };

        /// <summary>
        /// ToDictionary throws on a duplicate key while the class is being initialised, so a
        /// duplicate entry breaks the first use of any member. Lookups are ordinal, so keys are
        /// case-sensitive.
        /// </summary>
        static readonly Dictionary<string, GatherLimitTexts.Entry> Index = All.ToDictionary(e => e.Key, StringComparer.Ordinal);

        /// <summary>Запись по ключу.</summary>
        public static bool TryGet(string key, out GatherLimitTexts.Entry entry) { return Index.TryGetValue(key, out entry); }

        /// <summary>Русский текст по ключу.</summary>
        public static string Ru(string key, params object[] args)
        {
            GatherLimitTexts.Entry entry;
            // An unknown key comes back as the key text itself, without formatting, rather than
            // throwing.
            if (!Index.TryGetValue(key, out entry)) return key;
            // string.Format throws FormatException if the pattern refers to an argument index that
            // was not passed.
            return string.Format(CultureInfo.InvariantCulture, entry.Ru, args);
        }

        /// <summary>Английский текст по ключу.</summary>
        public static string En(string key, params object[] args)
        {
            GatherLimitTexts.Entry entry;
            if (!Index.TryGetValue(key, out entry)) return key;
            // Same lookup as Ru, but it formats the English pattern.
            return string.Format(CultureInfo.InvariantCulture, entry.En, args);
        }

        /// <summary>Одна строка про стопку: «N имя x/y».</summary>
        public static string LimitLine(string name, long stock, int limit, Func<string, string> template)
        {
            // A positive limit selects the limit pattern. Zero or negative selects the no-limit
            // pattern, which never uses {2}. For example, "Wood", 40 and 100 with the English
            // pattern give "Wood 40/100 in stock". The template must return the unformatted
            // pattern, because the placeholders are filled here.
            return string.Format(CultureInfo.InvariantCulture,
                template(limit > 0 ? "logistics.line.limit" : "logistics.line.nolimit"),
                name, stock, limit);
        }

        /// <summary>Склейка списка стопок запятыми.</summary>
        public static string StockLine(IEnumerable<(string name, long stock, int limit)> rows, Func<string, string> template)
        {
            // Rows are enumerated once by Join. An empty sequence yields an empty line.
            return string.Join(", ", rows.Select(r => LimitLine(r.name, r.stock, r.limit, template)));
        }

        /// <summary>Ключ имени для русского списка.</summary>
        public static string NameKey(string limitKey)
        {
            // Only exact, case-sensitive "Wood", "Stone" and "Ore" map to a name key. Every other
            // value gets no name key.
            return limitKey == "Wood" ? "logistics.name.wood" : limitKey == "Stone" ? "logistics.name.stone" : limitKey == "Ore" ? "logistics.name.ore" : "";
        }

        /// <summary>Обратный ответ после раскладывания: куда что ушло, что не влезло и почему.</summary>
        public static string DepositSummary(LogisticsDepositPlan plan,
            Func<string, string> itemName, Func<string, string> chestName, Func<string, string> template)
        {
            // Part looks up the pattern through the template and formats it with the given
            // arguments in invariant culture. Every fragment of this reply goes through it.
            string Part(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, template(key), args);
            // An empty plan returns before Moves or Unplaced are read.
            if (!plan.Any) return string.Empty;
            // Each move becomes "item xN -> chest C", with item and chest names resolved by the
            // caller's callbacks. The moves are joined with semicolons.
            var parts = plan.Moves.Select(m => Part("logistics.sort.part", itemName(m.Prefab), m.Units, chestName(m.Chest)));
            var text = Part("logistics.sort.start", string.Join("; ", parts)) + ".";
            // The start pattern already ends with a period, so appending "." produces "..".
            // Replace collapses it back. For example, "Sorting into the chests: Wood x5 -> chest
            // 1.." becomes "... chest 1.".
            text = text.Replace("..", ".");
            // The NotAllowed reason uses the not-permitted pattern. Every other reason is worded
            // as full chests. The unplaced fragment starts with a space, so it sits after the
            // period.
            if (plan.Unplaced.Count > 0)
                text += Part("logistics.sort.unplaced", string.Join("; ", plan.Unplaced.Select(u =>
                    Part(u.Reason == LogisticsUnplacedReason.NotAllowed ? "logistics.sort.notallowed" : "logistics.sort.full", itemName(u.Prefab), u.Units))));
            // Kept items are rendered from the plan's Kept pairs as item name, the × sign and the
            // count, joined by commas.
            if (plan.Kept.Count > 0)
                text += Part("logistics.sort.kept",
                    string.Join(", ", plan.Kept.Select(k => itemName(k.Key) + " ×" + k.Value.ToString(CultureInfo.InvariantCulture))));
            return text;
        }

        /// <summary>Ответ, когда раскладывать нечего.</summary>
        public static string NothingToSort(LogisticsDepositPlan plan, bool anyChest, Func<string, string> template)
        {
            // anyChest only selects the reason wording. The plan is consulted just for unplaced
            // leftovers.
            var why = anyChest ? "logistics.sort.why.empty" : "logistics.sort.why.nochest";
            var text = string.Format(CultureInfo.InvariantCulture, template("logistics.sort.nothing"), template(why));
            if (plan.Unplaced.Count > 0)
                text += string.Format(CultureInfo.InvariantCulture, template("logistics.sort.unplaced"),
                    string.Join("; ", plan.Unplaced.Select(u => u.Prefab + " ×" + u.Units.ToString(CultureInfo.InvariantCulture))));
            return text;
        }

        /// <summary>Обратный ответ после похода за припасами.</summary>
        public static string RestockSummary(LogisticsRestockPlan plan, Func<string, string> itemName, Func<string, string> template)
        {
            string Part(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, template(key), args);
            string Take(LogisticsMove m) => itemName(m.Prefab) + " ×" + m.Units.ToString(CultureInfo.InvariantCulture);
            // When the plan has no moves, the text starts out empty and only the shortfall tail
            // can follow.
            var text = plan.Any ? Part("logistics.restock.have", string.Join(", ", plan.Moves.Select(Take))) : "";
            // ByWeight shortfalls use the too-heavy wording; all others use the not-in-chests
            // wording. Labels go through LabelText, so need keys are translated.
            if (plan.Short.Count > 0)
                text += Part("logistics.restock.short", string.Join(", ", plan.Short.Select(s =>
                    Part(s.ByWeight ? "logistics.restock.weight" : "logistics.restock.missing", LabelText(s.Label, template), s.Units))));
            // Trim drops the leading space of the shortfall fragment when no "have" part came
            // before it. A plan with neither moves nor shortfalls yields an empty string.
            return text.Trim();
        }

        static string LabelText(string label, Func<string, string> template)
        {
            // Labels starting with "logistics.need." are table keys and get translated through the
            // template. Any other label is shown as it is.
            return label.StartsWith("logistics.need.", StringComparison.Ordinal) ? template(label) : label;
        }

        /// <summary>Слово вида похода во фразе «в поход…».</summary>
        public static string TripKindKey(TripKind kind)
        {
            // Any kind without its own case, including Work, is worded as local work.
            switch (kind)
            {
                case TripKind.Mining: return "logistics.trip.kind.mining";
                case TripKind.Dungeon: return "logistics.trip.kind.dungeon";
                case TripKind.Boss: return "logistics.trip.kind.boss";
                case TripKind.Hunt: return "logistics.trip.kind.hunt";
                case TripKind.Travel: return "logistics.trip.kind.travel";
                default: return "logistics.trip.kind.work";
            }
        }

        /// <summary>Фраза-расчёт перед рискованным походом.</summary>
        public static string TripAdvice(TripKind kind, IReadOnlyList<LogisticsNeed> needs, LogisticsRestockPlan plan,
            Func<string, string> itemName, Func<string, string> template)
        {
            // With no needs, the fixed nothing-needed sentence is returned and the plan is never
            // read.
            if (needs.Count == 0) return template("logistics.trip.nothing");
            var ask = string.Join(", ", needs.Select(n => LabelText(n.Label, template) + " ×" + n.Units.ToString(CultureInfo.InvariantCulture)));
            var head = string.Format(CultureInfo.InvariantCulture, template("logistics.trip.head"), template(TripKindKey(kind)), ask);
            // The restock summary is attached after a space only when it has text. An empty plan
            // with no shortfalls leaves just the head sentence.
            var got = RestockSummary(plan, itemName, template);
            return got.Length > 0 ? head + " " + got : head;
        }

        /// <summary>Ключ ответа о попытке разгрузки во время работы.</summary>
        public static string LoadKey(LoadAction action)
        {
            // Actions other than DepositTrip, DropJunk and Stop get no text key.
            switch (action)
            {
                case LoadAction.DepositTrip: return "logistics.load.trip";
                case LoadAction.DropJunk: return "logistics.load.junk";
                case LoadAction.Stop: return "logistics.load.stop";
                default: return "";
            }
        }
    }
}
