/*
 * Holds every text the companion uses to explain the work it picks for itself, and turns decisions
 * and job outcomes into finished sentences. Each entry in All carries a key plus Russian and
 * English text, and ByKey indexes them by key. Reason and What build a key from an enum name. Say,
 * Line and End pick a key from a decision or outcome and fill its placeholders through Format.
 * Format asks the caller's translate function for the template and falls back to the Russian text
 * when the answer is empty or does not fit the arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Тексты самостоятельного выбора работы Companion: у каждой
    /// строки есть ключ, русский и английский вариант. Перевод выбирается
    /// через переданную функцию, русский текст служит запасным.</summary>
    public static class AutonomousWorkTexts
    {
        /// <summary>
        /// One text row. Key, Ru and En are passed unchanged as the three arguments of the
        /// translate function, so a translator can pick a language or substitute its own text for
        /// the key.
        /// </summary>
        public readonly struct Entry
        {
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }

            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        /// <summary>
        /// Lookup goes only through ByKey, so the order of rows does not matter. The why and what
        /// keys must equal the lowercased enum names: AutoWorkReason.StationDryFuel is found only
        /// as autowork.why.stationdryfuel. Placeholders must match the argument order used in Say,
        /// although a language may reorder them, as the English cook line does with {1} of {2} {0}.
        /// If a key appears twice, Build keeps the later row.
        /// </summary>
        public static readonly Entry[] All = new Entry[]
        {
            // ---- консоль: что и почему сам выбрал Companion ------------------
            new Entry("autowork.say.wood",
                "Дров у нас {0} из {1}: схожу, нарублю ещё до {2} ед.",
                "We have {0} of {1} wood: I will go and chop up to {2} more."),
            new Entry("autowork.say.stone",
                "Камня у нас {0} из {1}: схожу, соберу ещё до {2} ед.",
                "We have {0} of {1} stone: I will go and gather up to {2} more."),
            new Entry("autowork.say.deposit",
                "В рюкзаке {0} ед. древесины и камня: отнесу в сундук.",
                "I carry wood and stone ({0} in all): I will take them to the chest."),
            new Entry("autowork.say.rest",
                "Силы на исходе: пойду отдохну дома.",
                "My strength is low: I will go and rest at home."),
            new Entry("autowork.say.cook",
                "Еды в запасе мало: «{0}» у нас {1} из {2}. Приготовлю ещё {3} шт. из того, что в рюкзаке.",
                "The food stock is low: we have {1} of {2} {0}. I will cook {3} more from what is in my pack."),
            new Entry("autowork.say.fish",
                "Тихо, дел нет, а рыбы в запасе {0} из {1}: порыбачу немного, до {2} шт.",
                "It is quiet, I have nothing to do, and we have {0} of {1} fish: I will fish a little, up to {2}."),
            new Entry("autowork.say.depositfish",
                "В рюкзаке рыбы: {0} шт. Отнесу улов в сундук.",
                "I carry {0} fish: I will take the catch to the chest."),
            new Entry("autowork.say.depositproducts",
                "В рюкзаке {0} ед. того, что сделали станции: отнесу в сундук.",
                "I carry what the stations made ({0} in all): I will take it to the chest."),
            new Entry("autowork.say.refuel",
                "Костры у дома гаснут: обойду их и подкину топлива, всего {0} ед. (погасших: {1}, на исходе: {2}).",
                "The fires at home are going out: I will make a round and add fuel, {0} in all (out: {1}, running low: {2})."),
            new Entry("autowork.say.tenddry",
                "В плавильне лежит руда, а топлива нет: принесу топливо и загружу ещё {0} ед.",
                "A smelter holds ore but has no fuel: I will bring fuel and load {0} more."),
            new Entry("autowork.say.tenddryfuel",
                "В плавильне лежит руда ({0} ед.), а топлива нет: принесу топливо.",
                "A smelter holds ore ({0}) and has no fuel: I will bring it fuel."),
            new Entry("autowork.say.tendidle",
                "Плавильня простаивает, а руда для неё есть: загружу {0} ед.",
                "A smelter stands idle and there is ore for it: I will load ore, {0} in all."),
            new Entry("autowork.say.coalurgent",
                "В плавильне есть руда, а угля нигде нет: пережгу на уголь {0} ед. дров.",
                "A smelter has ore and there is no coal anywhere: I will burn {0} wood into coal."),
            new Entry("autowork.say.coallow",
                "Угля у нас {0} из {1}: пережгу на уголь {2} ед. дров.",
                "We have {0} of {1} coal: I will burn {2} wood into coal."),
            new Entry("autowork.say.collect",
                "У дома есть что собрать: {0}, всего {1} ед. Схожу, соберу и отнесу в сундук.",
                "There is something to collect at home: {0}, {1} in all. I will go gather it and take it to the chest."),
            new Entry("autowork.say.repairbase",
                "У дома повреждено частей построек: {0}. Возьму молот, обойду их и починю всё, что смогу.",
                "Damaged building pieces at home: {0}. I will take the hammer, go round them and repair what I can."),
            new Entry("autowork.say.keepstock",
                "Запас «{0}»: {1} из {2}. Возьму нужное из сундуков, сделаю ещё {3} и положу в сундук.",
                "Stock of {0}: {1} of {2}. I will take what it needs from the chests, make {3} more and put them into a chest."),

            // ---- что именно Companion взялся делать (предмет или работа) -----
            new Entry("autowork.what.none", "ничего", "nothing"),
            new Entry("autowork.what.eat", "съесть свою еду", "eat my own food"),
            new Entry("autowork.what.rest", "отдохнуть дома", "rest at home"),
            new Entry("autowork.what.returnhome", "дойти до дома", "walk home"),
            new Entry("autowork.what.deposit", "отнести груз в сундук", "carry the load to the chest"),
            new Entry("autowork.what.repair", "починить изношенный инструмент", "repair a worn tool"),
            new Entry("autowork.what.gatherwood", "нарубить дров", "chop wood"),
            new Entry("autowork.what.gatherstone", "собрать камень", "gather stone"),
            new Entry("autowork.what.cookstock", "приготовить еду в запас", "cook food for the stock"),
            new Entry("autowork.what.fish", "порыбачить в затишье", "fish in a quiet moment"),
            new Entry("autowork.what.refuel", "подкинуть топлива в костры у дома", "refuel the fires at home"),
            new Entry("autowork.what.tendsmelter", "обслужить плавильни и печь для угля", "tend the smelters and the charcoal kiln"),
            new Entry("autowork.what.collect", "собрать мёд, живицу, яйца и перья у дома", "collect honey, sap, eggs and feathers at home"),
            new Entry("autowork.what.repairbase", "починить повреждённые постройки у дома", "repair the damaged buildings at home"),
            new Entry("autowork.what.keepstock", "пополнить заказанный запас", "top up an ordered stock"),

            // ---- строка журнала: выбор, передача и исход ---------------------
            new Entry("autowork.line.chosen",
                "Сам выбрал: {0} ({1}).",
                "I chose this myself: {0} ({1})."),
            new Entry("autowork.line.delegated",
                "Жду, пока сработает обычное правило: {0} ({1}).",
                "Waiting for the usual rule to act: {0} ({1})."),
            new Entry("autowork.line.paused",
                "Сам ничего не начинаю: {0}.",
                "I am not starting anything on my own: {0}."),
            new Entry("autowork.line.end.done",
                "Самостоятельное дело закончено: {0}.",
                "The self-chosen job is done: {0}."),
            new Entry("autowork.line.end.failed",
                "Самостоятельное дело не вышло: {0}; следующая попытка не раньше чем через {1} с.",
                "The self-chosen job did not work out: {0}; next attempt in {1} s at the earliest."),
            new Entry("autowork.line.end.interrupted",
                "Самостоятельное дело прервано: {0}.",
                "The self-chosen job was interrupted: {0}."),
            new Entry("autowork.line.end.timedout",
                "Самостоятельное дело заняло слишком много времени: {0}.",
                "The self-chosen job took too long: {0}."),
            new Entry("autowork.line.refused",
                "Не вышло начать: {0}; повторю не раньше чем через {1} с.",
                "Could not start: {0}; I will not try again for {1} s."),

            // ---- причины отказа и выбора (человеческие названия) -------------
            new Entry("autowork.why.none", "причины нет", "no reason"),
            new Entry("autowork.why.disabled", "переключатель [Autonomy] WorkChooser выключен", "the [Autonomy] WorkChooser switch is off"),
            new Entry("autowork.why.norights", "нет сохранённого права на самостоятельную работу", "there is no saved right to work on my own"),
            new Entry("autowork.why.invalidinput", "данные для решения неполны", "the data for the decision is incomplete"),
            new Entry("autowork.why.notready", "моё состояние ещё не готово", "my state is not ready yet"),
            new Entry("autowork.why.busy", "я уже занят поручением", "I am already busy with an order"),
            new Entry("autowork.why.danger", "рядом опасность или нужно восстановиться", "danger is near or I need to recover"),
            new Entry("autowork.why.unwell", "здоровье ниже безопасного", "my health is below the safe level"),
            new Entry("autowork.why.sleeping", "я сплю или сижу", "I am asleep or sitting"),
            new Entry("autowork.why.conversation", "идёт разговор", "a conversation is open"),
            new Entry("autowork.why.inventorylocked", "журнал вещей занят незавершённой передачей", "the item journal is busy with an unfinished transfer"),
            new Entry("autowork.why.rolebusy", "я иду с тобой или занят своим делом", "I am walking with you or busy with my own task"),
            new Entry("autowork.why.freshcommand", "ты недавно отдал команду", "you gave a command recently"),
            new Entry("autowork.why.notidleyet", "я ещё не простоял без дела достаточно долго", "I have not been idle long enough yet"),
            new Entry("autowork.why.timeunknown", "время суток неизвестно", "the time of day is unknown"),
            new Entry("autowork.why.notdaylight", "сейчас не день", "it is not daylight now"),
            new Entry("autowork.why.nohome", "дом не задан", "no home is set"),
            new Entry("autowork.why.hometoofar", "дом слишком далеко", "home is too far away"),
            new Entry("autowork.why.commanderaway", "ты слишком далеко от дома", "you are too far from home"),
            new Entry("autowork.why.notfed", "нет действующей еды", "no food effect is active"),
            new Entry("autowork.why.stockunknown", "не все разрешённые сундуки удалось прочитать", "not every permitted chest could be read"),
            new Entry("autowork.why.stockenough", "запасов достаточно", "the stock is enough"),
            new Entry("autowork.why.nochest", "нет разрешённого сундука, куда можно сложить", "there is no permitted chest to put it in"),
            new Entry("autowork.why.notool", "нет исправного инструмента", "there is no working tool"),
            new Entry("autowork.why.dailylimit", "дневной предел самостоятельных дел исчерпан", "the daily limit of self-started jobs has been used up"),
            new Entry("autowork.why.cooldown", "пауза после прошлой попытки", "a pause after the last attempt"),
            new Entry("autowork.why.nothingtodo", "полезной работы нет", "there is no useful work"),
            new Entry("autowork.why.hungry", "голод: съем свою еду", "hungry: I will eat my own food"),
            new Entry("autowork.why.lowvigor", "силы на исходе", "my strength is low"),
            new Entry("autowork.why.packloaded", "рюкзак нагружен материалами", "the pack is loaded with materials"),
            new Entry("autowork.why.toolworn", "инструмент изношен", "a tool is worn"),
            new Entry("autowork.why.woodlow", "дров мало", "wood is low"),
            new Entry("autowork.why.stonelow", "камня мало", "stone is low"),
            new Entry("autowork.why.goinghome", "иду домой", "heading home"),
            new Entry("autowork.why.foodshort", "для запаса еды в рюкзаке не хватает сырья", "my pack lacks the raw food for the stock"),
            new Entry("autowork.why.nostation", "у дома нет стойки или печи, где готовится нужная еда", "there is no rack or oven at home that makes the food"),
            new Entry("autowork.why.norod", "нет исправной удочки", "there is no working fishing rod"),
            new Entry("autowork.why.nobait", "нет наживки", "there is no bait"),
            new Entry("autowork.why.nowater", "рядом нет рыбы, которая возьмёт мою наживку", "no fish nearby will take my bait"),
            new Entry("autowork.why.lowstamina", "сил меньше половины", "my stamina is below half"),
            new Entry("autowork.why.overweight", "рюкзак перегружен", "my pack is overloaded"),
            new Entry("autowork.why.foodlow", "запас еды мал", "the food stock is low"),
            new Entry("autowork.why.fishcatch", "улов можно пожарить", "the catch can be cooked"),
            new Entry("autowork.why.fishloaded", "в рюкзаке полный улов", "my pack holds a full catch"),
            new Entry("autowork.why.fishlow", "рыбы в запасе мало", "the fish stock is low"),
            new Entry("autowork.why.fireempty", "у дома погас костёр", "a fire at home has gone out"),
            new Entry("autowork.why.firelow", "костёр у дома скоро погаснет", "a fire at home will soon go out"),
            new Entry("autowork.why.stationdry", "в плавильне есть руда, а топлива нет", "a smelter holds ore and has no fuel"),
            new Entry("autowork.why.stationdryfuel", "в плавильне есть руда, а топлива нет; нужно только топливо", "a smelter holds ore and has no fuel; only fuel is needed"),
            new Entry("autowork.why.stationidle", "плавильня простаивает, а руда для неё есть", "a smelter stands idle and there is ore for it"),
            new Entry("autowork.why.coalneeded", "в плавильне есть руда, а угля нигде нет", "a smelter has ore and there is no coal anywhere"),
            new Entry("autowork.why.coallow", "запас угля ниже цели", "the coal stock is below its target"),
            new Entry("autowork.why.productsloaded", "в рюкзаке то, что сделали станции", "my pack holds what the stations made"),
            new Entry("autowork.why.nofuelstock", "топлива для костров нет ни в рюкзаке, ни в разрешённых сундуках", "no fuel for the fires in my pack or the permitted chests"),
            new Entry("autowork.why.nosupply", "руды или топлива для плавильни нет ни в рюкзаке, ни в сундуках", "no ore or fuel for a smelter in my pack or the chests"),
            new Entry("autowork.why.nowoodforcoal", "дров сверх неприкосновенного запаса нет", "there is no wood above the reserve I must keep"),
            new Entry("autowork.why.nokiln", "у дома нет печи для угля", "there is no charcoal kiln at home"),
            new Entry("autowork.why.collectready", "у дома можно собрать мёд, живицу, яйца или перья", "honey, sap, eggs or feathers at home are ready to collect"),
            new Entry("autowork.why.basedamaged", "постройки у дома повреждены", "buildings at home are damaged"),
            new Entry("autowork.why.nohammer", "нет молота ни в рюкзаке, ни в разрешённых сундуках", "no hammer in my pack or the permitted chests"),
            new Entry("autowork.why.keepstocklow", "заказанный запас ниже нужного", "an ordered stock is below its level"),
            new Entry("autowork.why.keepstocknoinput", "для заказанного запаса нет сырья в сундуках, откуда мне можно брать", "an ordered stock lacks an ingredient in my Take chests"),
            new Entry("autowork.why.keepstocknostation", "для заказанного запаса у дома нет подходящей станции", "there is no station good enough at home for an ordered stock"),
            new Entry("autowork.why.keepstocknorecipe", "заказанный предмет больше не делается ни на одной станции", "an ordered item is not made at any station any more"),
            new Entry("autowork.why.keepstocknocookright", "для готовки заказанного запаса нужно право готовить", "cooking an ordered stock needs the cooking right"),
            new Entry("autowork.why.nobuildstation", "рядом нет станции для починки (например, верстака)", "no crafting station in range for repairs, such as a workbench"),
        };

        /// <summary>Ключ причины выбора.</summary>
        public static string ReasonKey(AutoWorkReason reason)
        {
            // ToLowerInvariant keeps the key independent of the current culture, so
            // AutoWorkReason.LowVigor always becomes autowork.why.lowvigor. A numeric value with
            // no enum name gives a key such as autowork.why.99, which has no row, and Reason then
            // falls back to the none text.
            return "autowork.why." + reason.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Works like ReasonKey for the what group, for example AutoWorkKind.GatherWood becomes
        /// autowork.what.gatherwood.
        /// </summary>
        public static string WhatKey(AutoWorkKind kind)
        {
            return "autowork.what." + kind.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// The lookup is ordinal and case-sensitive. On a miss it returns false and entry is the
        /// default struct, whose three strings are null.
        /// </summary>
        public static bool TryGet(string key, out Entry entry)
        {
            return ByKey.TryGetValue(key, out entry);
        }

        /// <summary>
        /// Resolves a key to display text. An unknown key comes back as the key itself, so a
        /// missing row shows up as a raw key instead of throwing. translate is called only for
        /// known keys, so a null delegate throws only when the key exists.
        /// </summary>
        private static string T(string key, Func<string, string, string, string> translate)
        {
            if (!ByKey.TryGetValue(key, out Entry entry))
            {
                return key;
            }

            string text = translate(entry.Key, entry.Ru, entry.En);
            // An empty or null answer from translate means no translation, and the Russian text is
            // used.
            return string.IsNullOrEmpty(text) ? entry.Ru : text;
        }

        /// <summary>Подставляет <paramref name="args"/> в переведённый текст.
        /// Если шаблон перевода не подходит к аргументам и String.Format
        /// бросает исключение, берёт русский текст ключа.</summary>
        public static string Format(string key, Func<string, string, string, string> translate, params object[] args)
        {
            // For an unknown key the template is the key, which has no placeholders, so
            // string.Format returns it unchanged.
            string template = T(key, translate);
            try
            {
                // The invariant culture keeps number formatting the same whatever the game's
                // current culture is.
                return string.Format(CultureInfo.InvariantCulture, template, args);
            }
            catch (FormatException)
            {
                // Covers a translation whose placeholders do not fit the arguments. For example,
                // "{0} of {3}" with two arguments throws, and the Russian template is formatted
                // instead. If the Russian template does not fit either, that second
                // FormatException leaves this method.
                return ByKey.TryGetValue(key, out Entry entry)
                    ? string.Format(CultureInfo.InvariantCulture, entry.Ru, args)
                    : template;
            }
        }

        public static string Reason(AutoWorkReason reason, Func<string, string, string, string> translate)
        {
            // The ContainsKey check replaces a reason with no row by the translated "no reason"
            // text, instead of letting T return the raw key.
            return ByKey.ContainsKey(ReasonKey(reason))
                ? T(ReasonKey(reason), translate)
                : T("autowork.why.none", translate);
        }

        public static string What(AutoWorkKind kind, Func<string, string, string, string> translate)
        {
            // Same fallback as Reason, with "nothing" used for a kind that has no row.
            return ByKey.ContainsKey(WhatKey(kind))
                ? T(WhatKey(kind), translate)
                : T("autowork.what.none", translate);
        }

        /// <summary>Строка Companion: что увидел, сколько запаса и
        /// какой план из этого вытекает.
        ///
        /// <paramref name="item"/> подставляется вместо названия работы там,
        /// где строка называет предмет: еда в запас, сбор у дома и заказанный
        /// запас. Для остальных работ он не влияет.</summary>
        public static string Say(in AutoWorkDecision d, int stock, int target,
            Func<string, string, string, string> translate, string item = "")
        {
            switch (d.Subject)
            {
                case AutoWorkKind.GatherWood:
                    return Format("autowork.say.wood", translate, stock, target, d.Units);
                case AutoWorkKind.GatherStone:
                    return Format("autowork.say.stone", translate, stock, target, d.Units);
                case AutoWorkKind.Deposit:
                    // The reason picks the variant: FishLoaded and ProductsLoaded have their own
                    // lines, and every other reason uses the generic material line. All three take
                    // only d.Units.
                    return Format(
                        d.Reason == AutoWorkReason.FishLoaded ? "autowork.say.depositfish"
                        : d.Reason == AutoWorkReason.ProductsLoaded ? "autowork.say.depositproducts"
                        : "autowork.say.deposit", translate, d.Units);
                case AutoWorkKind.Rest:
                    // The rest line has no placeholders, so it skips Format.
                    return T("autowork.say.rest", translate);
                case AutoWorkKind.CookStock:
                    // An empty item falls back to the translated name of the work. A null item
                    // throws at item.Length, so callers pass "" when they have no item.
                    return Format("autowork.say.cook", translate,
                        item.Length > 0 ? item : What(AutoWorkKind.CookStock, translate), stock, target, d.Units);
                case AutoWorkKind.Fish:
                    return Format("autowork.say.fish", translate, stock, target, d.Units);
                case AutoWorkKind.Refuel:
                    // The argument order differs from the other lines: Units fills {0} for the
                    // total fuel, stock fills the count of fires already out, and target fills the
                    // count running low.
                    return Format("autowork.say.refuel", translate, d.Units, stock, target);
                case AutoWorkKind.TendSmelter:
                    // Only these five reasons have a smelter line; any other reason returns an
                    // empty string.
                    switch (d.Reason)
                    {
                        case AutoWorkReason.StationDry:
                            return Format("autowork.say.tenddry", translate, d.Units);
                        case AutoWorkReason.StationDryFuel:
                            return Format("autowork.say.tenddryfuel", translate, d.Units);
                        case AutoWorkReason.StationIdle:
                            return Format("autowork.say.tendidle", translate, d.Units);
                        case AutoWorkReason.CoalNeeded:
                            return Format("autowork.say.coalurgent", translate, d.Units);
                        case AutoWorkReason.CoalLow:
                            // CoalLow is the only smelter line that shows stock and target, here
                            // the coal held and its goal.
                            return Format("autowork.say.coallow", translate, stock, target, d.Units);
                        default:
                            return "";
                    }
                case AutoWorkKind.Collect:
                    return Format("autowork.say.collect", translate,
                        item.Length > 0 ? item : What(AutoWorkKind.Collect, translate), d.Units);
                case AutoWorkKind.RepairBase:
                    return Format("autowork.say.repairbase", translate, d.Units);
                case AutoWorkKind.KeepStock:
                    return Format("autowork.say.keepstock", translate,
                        item.Length > 0 ? item : What(AutoWorkKind.KeepStock, translate), stock, target, d.Units);
                default:
                    // Subjects without a spoken line, such as Eat, Repair or ReturnHome, give an
                    // empty string.
                    return "";
            }
        }

        /// <summary>Строка журнала: что Companion сам выбрал и почему.
        /// Если выбора нет, строка называет причину паузы.</summary>
        public static string Line(in AutoWorkDecision d, Func<string, string, string, string> translate)
        {
            // A decision whose Kind is None is a pause. Only its reason is shown, and Subject is
            // ignored.
            if (d.Kind == AutoWorkKind.None)
            {
                return Format("autowork.line.paused", translate, Reason(d.Reason, translate));
            }

            // The chosen line names d.Subject, while the None test above reads d.Kind.
            string what = What(d.Subject, translate);
            string why = Reason(d.Reason, translate);
            // Delegated means another rule is expected to carry out the work, so the line says the
            // companion is waiting instead of claiming the choice.
            return Format(d.Delegated ? "autowork.line.delegated" : "autowork.line.chosen", translate, what, why);
        }

        /// <summary>Исход самостоятельного задания. Для неудачи строка
        /// называет паузу до следующей попытки в целых секундах.</summary>
        public static string End(AutoWorkEnd end, AutoWorkKind subject, double backoffSeconds,
            Func<string, string, string, string> translate)
        {
            // The work name is resolved once and used by all four outcome lines.
            string what = What(subject, translate);
            switch (end)
            {
                case AutoWorkEnd.Done:
                    return Format("autowork.line.end.done", translate, what);
                case AutoWorkEnd.Failed:
                    // The pause is rounded up to whole seconds and never shown as negative: 2.1
                    // becomes 3, 0 stays 0, and -5 becomes 0.
                    return Format("autowork.line.end.failed", translate, what,
                        Math.Max(0, (int)Math.Ceiling(backoffSeconds)));
                case AutoWorkEnd.Interrupted:
                    return Format("autowork.line.end.interrupted", translate, what);
                case AutoWorkEnd.TimedOut:
                    return Format("autowork.line.end.timedout", translate, what);
                default:
                    // An outcome value not listed above gives an empty string.
                    return "";
            }
        }

        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, matching the lowercase keys that
        /// ReasonKey and WhatKey build. The indexer assignment lets a repeated key overwrite the
        /// earlier row without throwing.
        /// </summary>
        private static Dictionary<string, Entry> Build()
        {
            Dictionary<string, Entry> map = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (Entry entry in All)
            {
                map[entry.Key] = entry;
            }
            return map;
        }

        /// <summary>
        /// Static initializers run in textual order, so this field must stay below All. Placed
        /// above it, Build would iterate an uninitialized All and type initialization would fail.
        /// </summary>
        private static readonly Dictionary<string, Entry> ByKey = Build();
    }
}
