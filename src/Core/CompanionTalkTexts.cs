using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Words the companion speaks, in both languages, keyed by a stable code.
    /// Each entry carries both languages, so a phrase resolves without a
    /// lookup elsewhere; the language is chosen by the caller.
    /// </summary>
    public static class CompanionTalkTexts
    {
        /// <summary>One phrase, in both languages.</summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Must be unique across All, or building Index throws when the class first loads.
            /// </summary>
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;

            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        public static bool TryGet(string key, out Entry entry) => Index.TryGetValue(key, out entry);

        /// <summary>The phrase in one language. Falls back to the key when it is unknown.</summary>
        public static string Ru(string key, params object[] args) =>
            Index.TryGetValue(key, out var e) ? Format(e.Ru, args) : key;

        public static string En(string key, params object[] args) =>
            Index.TryGetValue(key, out var e) ? Format(e.En, args) : key;

        /// <summary>
        /// The phrase in the language the handed-in selector picks; Russian
        /// when there is no selector or it gives nothing back.
        /// </summary>
        public static string Text(TalkTranslate? translate, string key, params object[] args)
        {
            // An unknown key is spoken as the key itself, with no arguments substituted.
            if (!Index.TryGetValue(key, out var e))
            {
                return key;
            }
            // A selector returning null falls back to Russian, as if there were no selector. It
            // receives the key and both phrases.
            string phrase = translate is null ? e.Ru : translate(key, e.Ru, e.En) ?? e.Ru;
            // Without arguments the phrase is returned as stored, unformatted.
            return args is null || args.Length == 0 ? phrase : Format(phrase, args);
        }

        private static string Format(string template, object[]? args)
        {
            try
            {
                // The invariant culture keeps numbers the same in both languages whatever the
                // machine locale, so 1.5 never becomes 1,5.
                return string.Format(CultureInfo.InvariantCulture, template, args);
            }
            catch (FormatException)
            {
                // A miscounted argument list shows the template rather than
                // throwing out of a report the player asked for.
                return template;
            }
        }

        /// <summary>Key of a biome name, or an empty string when it is unknown.</summary>
        public static string BiomeKey(string? biome)
        {
            // The index is ordinal, so the name is lowercased first: "BlackForest" gives
            // "talk.biome.blackforest". A null or unknown biome yields an empty string.
            string key = "talk.biome." + (biome ?? "").ToLowerInvariant();
            return Index.ContainsKey(key) ? key : "";
        }

        /// <summary>Key of a resource or structure code.</summary>
        public static string PlaceKey(string? code)
        {
            string c = (code ?? "").ToLowerInvariant();
            // A recorded dungeon structure is spoken as its entrance.
            if (c == "entrance" || c == "dungeon")
            {
                return "talk.place.entrance";
            }
            // Other codes are lowercased the same way: "CopperOre" gives "talk.place.copperore".
            string key = "talk.place." + c;
            return Index.ContainsKey(key) ? key : "";
        }

        /// <summary>The declension key for a boss spoken in an order.</summary>
        public static string BossOrderKey(string? bossId)
        {
            // Example: "Eikthyr" gives "talk.boss.order.eikthyr". An unknown boss yields an empty
            // string.
            string key = "talk.boss.order." + (bossId ?? "").ToLowerInvariant();
            return Index.ContainsKey(key) ? key : "";
        }

        // ------------------------------------------------------------ entries

        public static readonly Entry[] All = new[]
        {
            // ------------------------------------------------------ Render.cs

            new Entry("talk.health",
                "Здоровье {0} из {1} ({2}%), выносливость {3} из {4}.",
                "Health {0} of {1} ({2}%), stamina {3} of {4}."),
            new Entry("talk.health.only",
                "Здоровье {0} из {1} ({2}%).",
                "Health {0} of {1} ({2}%)."),
            new Entry("talk.health.low",
                " Раны серьёзные: нужна передышка и еда.",
                " Badly hurt: I need a rest and food."),
            new Entry("talk.health.tired",
                " Сил мало: дай отдышаться.",
                " Low on stamina: let me catch my breath."),
            new Entry("talk.health.unknown",
                "Своё здоровье сейчас прочитать не могу.",
                "I cannot read my health right now."),

            new Entry("talk.food.active", "Сейчас действует: {0}.", "Active food: {0}."),
            new Entry("talk.food.item", "{0} ({1} мин)", "{0} ({1} min)"),
            new Entry("talk.food.none", "Сейчас никакая еда не действует.", "No food is active right now."),
            new Entry("talk.food.pack", " В рюкзаке еды: {0} шт. ({1}).", " Food in my pack: {0} ({1})."),
            new Entry("talk.food.pack.count", " В рюкзаке еды: {0} шт.", " Food in my pack: {0}."),
            new Entry("talk.food.pack.none", " В рюкзаке еды нет.", " No food in my pack."),
            new Entry("talk.food.autoeat.off",
                " Сам есть не могу: автоеда запрещена.",
                " I may not eat on my own: auto-eating is off."),

            new Entry("talk.ammo.bow", "Лук: {0}. Стрел к нему: {1} шт.", "Bow: {0}. Arrows for it: {1}."),
            new Entry("talk.ammo.crossbow", "Арбалет: {0}. Болтов к нему: {1} шт.", "Crossbow: {0}. Bolts for it: {1}."),
            new Entry("talk.ammo.stacks", " Всего в рюкзаке: {0}.", " In my pack: {0}."),
            new Entry("talk.ammo.low", " Маловато, пополнить бы.", " That is low; worth restocking."),
            new Entry("talk.ammo.out", " Стрелять нечем.", " Nothing to shoot."),
            new Entry("talk.ammo.noweapon", "Лука или арбалета у меня нет.", "I have no bow or crossbow."),
            new Entry("talk.ammo.noweapon.stacks",
                "Лука или арбалета у меня нет, а боеприпасы есть: {0}.",
                "I have no bow or crossbow, but I carry ammo: {0}."),

            new Entry("talk.pack", "Несу {0} из {1} кг.", "Carrying {0} of {1} kg."),
            new Entry("talk.pack.top", " Больше всего: {0}.", " Most of it: {0}."),
            new Entry("talk.pack.more", ", и ещё {0} видов", ", and {0} more kinds"),
            new Entry("talk.pack.empty", " Рюкзак пуст.", " My pack is empty."),
            new Entry("talk.pack.full", " Рюкзак почти полон.", " My pack is nearly full."),
            new Entry("talk.stack", "{0} ×{1}", "{0} ×{1}"),

            new Entry("talk.mood.good",
                "Всё хорошо: здоровье {0}%, еда действует.",
                "All good: health {0}%, food is active."),
            new Entry("talk.mood.hungry",
                "Нормально, только голодно: еда не действует, здоровье {0}%.",
                "Fine, just hungry: no food is active, health {0}%."),
            new Entry("talk.mood.hurt",
                "Так себе: здоровье {0}%, надо подлечиться.",
                "Not great: health {0}%, I need to heal."),
            new Entry("talk.mood.tired",
                "Нормально, но сил мало: выносливость {0}%.",
                "Fine, but low on stamina: {0}%."),
            new Entry("talk.mood.doing", " Сейчас: {0}", " Now: {0}"),

            new Entry("talk.time.day", "День {0}, {1}.", "Day {0}, {1}."),
            new Entry("talk.time.phase.night", "ночь", "night"),
            new Entry("talk.time.phase.morning", "утро", "morning"),
            new Entry("talk.time.phase.noon", "середина дня", "midday"),
            new Entry("talk.time.phase.evening", "вечер", "evening"),
            new Entry("talk.time.tonight", " До темноты примерно {0} мин.", " About {0} min until dark."),
            new Entry("talk.time.todawn", " До рассвета примерно {0} мин.", " About {0} min until dawn."),
            new Entry("talk.time.unknown",
                "Время суток сейчас не определить.",
                "I cannot tell the time of day right now."),

            new Entry("talk.nearest",
                "{0}: ближайшее известное место — {1} м {2} от тебя (отмечено {3}).",
                "{0}: the nearest known spot is {1} m {2} of you (noted {3})."),
            new Entry("talk.nearest.here",
                "{0}: ближайшее известное место — прямо здесь (отмечено {1}).",
                "{0}: the nearest known spot is right here (noted {1})."),
            new Entry("talk.nearest.count", " Всего таких мест в памяти: {0}.", " Such spots in my memory: {0}."),
            new Entry("talk.nearest.none",
                "{0}: таких мест в моей памяти пока нет. Запоминаю всё, что вижу по пути.",
                "{0}: no such spot in my memory yet. I note everything I see on the way."),
            new Entry("talk.nearest.unavailable",
                "Память о местах сейчас недоступна.",
                "My memory of places is unavailable right now."),

            new Entry("talk.age.now", "только что", "just now"),
            new Entry("talk.age.min", "{0} мин назад", "{0} min ago"),
            new Entry("talk.age.hour", "{0} ч назад", "{0} h ago"),
            new Entry("talk.age.day", "{0} дн. назад", "{0} d ago"),

            new Entry("talk.place.copperore", "Медь", "Copper"),
            new Entry("talk.place.tinore", "Олово", "Tin"),
            new Entry("talk.place.ironscrap", "Металлолом", "Scrap iron"),
            new Entry("talk.place.silverore", "Серебро", "Silver"),
            new Entry("talk.place.ore", "Руда", "Ore"),
            new Entry("talk.place.flint", "Кремень", "Flint"),
            new Entry("talk.place.stone", "Камень", "Stone"),
            new Entry("talk.place.wood", "Деревья", "Trees"),
            new Entry("talk.place.raspberry", "Малина", "Raspberries"),
            new Entry("talk.place.blueberry", "Черника", "Blueberries"),
            new Entry("talk.place.cloudberry", "Морошка", "Cloudberries"),
            new Entry("talk.place.berries", "Ягоды", "Berries"),
            new Entry("talk.place.mushroom", "Грибы", "Mushrooms"),
            new Entry("talk.place.crypt", "Крипта", "Crypt"),
            new Entry("talk.place.cave", "Пещера", "Cave"),
            // PlaceKey maps the codes "entrance" and "dungeon" onto this entry.
            new Entry("talk.place.entrance", "Вход в подземелье", "Dungeon entrance"),
            new Entry("talk.place.bossaltar", "Алтарь босса", "Boss altar"),

            new Entry("talk.next.boss", "Следующий босс — {0} ({1}).", "Next boss: {0} ({1})."),
            new Entry("talk.next.prepare", " Сначала стоит подготовить: {0}.", " Prepare first: {0}."),
            new Entry("talk.next.useful", " Пригодится ещё: {0}.", " Also useful: {0}."),
            new Entry("talk.next.ready",
                " Всё обязательное для этого боя у меня уже есть.",
                " I already carry everything this fight requires."),
            new Entry("talk.next.order", " Если решишь — скажи «убей {0}».", " When you decide, say \"kill {0}\"."),
            new Entry("talk.next.more", " и ещё {0}", " and {0} more"),
            new Entry("talk.next.alldone",
                "Все боссы, которых я знаю, побеждены. Можно обустраивать базу и копить запасы.",
                "Every boss I know of is defeated. Time to build up the base and stock up."),
            new Entry("talk.next.campaign",
                "Сейчас веду большую задачу: {0}",
                "I am on a long task: {0}"),

            new Entry("talk.biome.meadows", "Луга", "Meadows"),
            new Entry("talk.biome.blackforest", "Чёрный лес", "Black Forest"),
            new Entry("talk.biome.swamp", "Болото", "Swamp"),
            new Entry("talk.biome.mountain", "Горы", "Mountains"),
            new Entry("talk.biome.plains", "Равнины", "Plains"),
            new Entry("talk.biome.mistlands", "Туманные земли", "Mistlands"),
            new Entry("talk.biome.ashlands", "Пепельные земли", "Ashlands"),

            new Entry("talk.needs.list", "Нужно: {0}.", "I need: {0}."),
            new Entry("talk.needs.nothing", "Сейчас ничего не нужно, всё в порядке.", "I need nothing right now, all is well."),
            new Entry("talk.needs.heal", "подлечиться", "to heal"),
            new Entry("talk.needs.eat", "поесть", "to eat"),
            new Entry("talk.needs.food", "еды в запас", "spare food"),
            new Entry("talk.needs.arrows", "стрел", "arrows"),
            new Entry("talk.needs.bolts", "болтов", "bolts"),
            new Entry("talk.needs.repair", "починить: {0}", "a repair: {0}"),
            new Entry("talk.needs.unload", "разгрузить рюкзак", "to unload my pack"),

            // ------------------------------------------------- TalkMaintain.cs

            new Entry("talk.remark.lowhealth",
                "Меня сильно ранило: здоровье {0}%. Нужна передышка.",
                "I am badly hurt: health {0}%. I need a breather."),
            new Entry("talk.remark.ammolow.arrows", "Стрелы на исходе: осталось {0} шт.", "Running low on arrows: {0} left."),
            new Entry("talk.remark.ammolow.bolts", "Болты на исходе: осталось {0} шт.", "Running low on bolts: {0} left."),
            new Entry("talk.remark.ammoout.arrows", "Стрелы кончились — стрелять больше нечем.", "Out of arrows - nothing left to shoot."),
            new Entry("talk.remark.ammoout.bolts", "Болты кончились — стрелять больше нечем.", "Out of bolts - nothing left to shoot."),
            new Entry("talk.remark.boss", "Победа! Босс «{0}» повержен.", "Victory! The boss {0} is down."),
            new Entry("talk.remark.boss.next", " Следующий — {0}.", " Next: {0}."),
            new Entry("talk.remark.boss.last", " Это был последний босс, которого я знаю.", " That was the last boss I know of."),
            new Entry("talk.remark.night",
                "Темнеет. Ночью опаснее — держимся вместе.",
                "It is getting dark. Nights are more dangerous - let us stay together."),
            new Entry("talk.remark.crypt", "Вижу вход в крипту: {0} м {1} от тебя.", "I see a crypt entrance: {0} m {1} of you."),
            new Entry("talk.remark.cave", "Вижу вход в пещеру: {0} м {1} от тебя.", "I see a cave entrance: {0} m {1} of you."),
            new Entry("talk.remark.dungeon", "Вижу вход в подземелье: {0} м {1} от тебя.", "I see a dungeon entrance: {0} m {1} of you."),

            // ---------------------------------------------- BossTables.cs

            new Entry("talk.boss.order.eikthyr", "эйктюра", "eikthyr"),
            new Entry("talk.boss.order.elder", "древнего", "the elder"),
            new Entry("talk.boss.order.bonemass", "костемассу", "bonemass"),
            new Entry("talk.boss.order.moder", "модера", "moder"),
            new Entry("talk.boss.order.yagluth", "яглута", "yagluth"),
            new Entry("talk.boss.order.queen", "королеву", "the queen"),
            new Entry("talk.boss.order.fader", "прародителя", "fader"),
        };

        /// <summary>
        /// All must stay declared above this field. Static initializers run in text order, so
        /// moving Index first would hand ToDictionary a null array. A key listed twice throws while
        /// the class first loads. Lookups are ordinal, so keys stay lowercase and the key builders
        /// below lowercase what they build.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index = All.ToDictionary(
            e => e.Key, e => e, StringComparer.Ordinal);
    }

    // ---------------------------------------------------------------------
    // Compound orders -- spoken commands joined by one connecting word
    // ("сруби дерево и потом пойди на базу", "chop a tree then go to base").
    // ---------------------------------------------------------------------

    /// <summary>The lines the companion says about a refused compound order.</summary>
    public static class CompoundOrderTexts
    {
        /// <summary>
        /// {0} takes one of the reason lines below, already formatted.
        /// </summary>
        public static readonly CoreLine Refusal = new CoreLine(
            "core.compound.refusal",
            "Составное поручение не принято: {0}. Ничего не выполнено; дай части отдельными поручениями.",
            "Compound order not accepted: {0}. Nothing was done; give the parts as separate orders.");

        public static readonly CoreLine TooManyParts = new CoreLine(
            "core.compound.toomany", "больше трёх частей", "more than three parts");

        public static readonly CoreLine EmptyPart = new CoreLine(
            "core.compound.empty", "пустая часть рядом со словом «потом»", "an empty part next to the word \"then\"");

        /// <summary>
        /// {0} in the part lines is the part as Shorten returns it, at most 40 characters plus
        /// "...".
        /// </summary>
        public static readonly CoreLine PartPunctuation = new CoreLine(
            "core.compound.punctuation", "часть «{0}» содержит запятую или «;»", "part \"{0}\" contains a comma or \";\"");

        public static readonly CoreLine PartForbiddenWord = new CoreLine(
            "core.compound.forbidden", "в части «{0}» есть вопрос, отрицание или условие",
            "part \"{0}\" contains a question, a negation or a condition");

        public static readonly CoreLine PartNotParsed = new CoreLine(
            "core.compound.notparsed", "часть «{0}» не разобрана", "part \"{0}\" was not understood");

        public static readonly CoreLine PartNotQueueable = new CoreLine(
            "core.compound.notqueueable", "«{0}» нельзя ставить в очередь", "\"{0}\" cannot be queued");

        public static readonly CoreLine PartLastOnly = new CoreLine(
            "core.compound.lastonly",
            "«{0}» можно поставить только последней: она открытая или ждёт подтверждения",
            "\"{0}\" can only come last: it is open-ended or waits for a confirmation");

        public static readonly CoreLine[] All = CoreText.Collect(typeof(CompoundOrderTexts));
    }

    /// <summary>
    /// The result of looking at one spoken order: an accepted sequence, a
    /// refused one, or no sequence at all, which hands control back to the
    /// single-order parser.
    /// </summary>
    public readonly struct CompoundOrderResult
    {
        /// <summary>
        /// Only Sequence sets Success. Refused sets IsSequence with Success false and a Message.
        /// NotSequence leaves both false and Message empty.
        /// </summary>
        public bool Success { get; }

        /// <summary>True when the order was a compound one, accepted or refused.</summary>
        public bool IsSequence { get; }

        /// <summary>The parsed parts, in order.</summary>
        public IReadOnlyList<DialogueIntent> Steps { get; }

        /// <summary>The spoken text of each part.</summary>
        public IReadOnlyList<string> Texts { get; }

        /// <summary>The refused order in full, ready for the companion to say.</summary>
        public string Message { get; }

        private CompoundOrderResult(bool success, bool isSequence, IReadOnlyList<DialogueIntent> steps, IReadOnlyList<string> texts, string message)
        {
            Success = success;
            IsSequence = isSequence;
            Steps = steps;
            Texts = texts;
            // Message is never null.
            Message = message ?? "";
        }

        public static CompoundOrderResult Sequence(IReadOnlyList<DialogueIntent> steps, IReadOnlyList<string> texts) =>
            new CompoundOrderResult(true, true, steps, texts, "");
        public static CompoundOrderResult Refused(string message) =>
            new CompoundOrderResult(false, true, Array.Empty<DialogueIntent>(), Array.Empty<string>(), message);
        public static CompoundOrderResult NotSequence() =>
            new CompoundOrderResult(false, false, Array.Empty<DialogueIntent>(), Array.Empty<string>(), "");
    }

    /// <summary>
    /// Splits a spoken order on a connecting word ("потом", "и потом",
    /// "затем", "then", ...), recognised with a boundary on both sides, or on
    /// a bare "и" / "and" between two order verbs.
    /// </summary>
    public static class CompoundOrderParser
    {
        /// <summary>A longer order is refused, never truncated.</summary>
        public const int MaximumParts = 3;

        /// <summary>Finite intents; they may stand at any place in a sequence.</summary>
        private static readonly HashSet<DialogueIntentKind> FiniteKinds = new HashSet<DialogueIntentKind>
        {
            DialogueIntentKind.Harvest,
            DialogueIntentKind.TargetGather,
            DialogueIntentKind.GoalLoopOrder,
            DialogueIntentKind.ReturnHome,
            DialogueIntentKind.Scout,
            DialogueIntentKind.Survey,
        };

        /// <summary>
        /// Intents that are open-ended, so they are only accepted as the FINAL
        /// part.
        /// </summary>
        private static readonly HashSet<DialogueIntentKind> LastOnlyKinds = new HashSet<DialogueIntentKind>
        {
            DialogueIntentKind.Follow,
            DialogueIntentKind.Guard,
            DialogueIntentKind.Collect,
            DialogueIntentKind.Forage,
            DialogueIntentKind.Craft,
            DialogueIntentKind.BuildHouse,
            DialogueIntentKind.BuildShelter,
            DialogueIntentKind.BuildStorage,
            DialogueIntentKind.BuildPlatform,
            DialogueIntentKind.BuildFence,
        };

        private static readonly char[] Punctuation = { ',', ';' };

        /// <summary>True for any intent a queue can hold at all.</summary>
        public static bool IsSequenceKind(DialogueIntentKind kind) =>
            !DialogueCommandPolicy.IsSafeControl(kind) &&
            (FiniteKinds.Contains(kind) || LastOnlyKinds.Contains(kind));

        /// <summary>
        /// A queueable intent; a survey counts only when it names no resource.
        /// </summary>
        private static bool IsStep(DialogueIntent intent) =>
            IsSequenceKind(intent.Kind) &&
            (intent.Kind != DialogueIntentKind.Survey || string.IsNullOrEmpty(intent.Resource));

        /// <summary>
        /// Looks at one spoken order and either accepts a sequence of two or
        /// three queueable parts, refuses it completely, or declines so the
        /// single-order parser handles it unchanged.
        /// </summary>
        public static CompoundOrderResult Parse(string? input)
        {
            // Null, blank, or longer than 240 characters is declined, not refused, and goes to the
            // single-order parser. The cap also bounds the regex work below.
            if (input is null || string.IsNullOrWhiteSpace(input) || input.Length > 240)
            {
                return CompoundOrderResult.NotSequence();
            }
            foreach (char c in input)
            {
                // A control character is not part of a spoken order.
                if (char.IsControl(c))
                {
                    return CompoundOrderResult.NotSequence();
                }
            }

            // A question that merely uses the word "then" ("что потом делать?")
            // is not a compound order; it is left to the existing dispatch.
            if (input.IndexOf('?') >= 0)
            {
                return CompoundOrderResult.NotSequence();
            }

            string normalized = Normalize(input);
            MatchCollection connectors = Connector.Matches(normalized);
            string[] parts;

            if (connectors.Count > 0)
            {
                // Too many parts is refused outright rather than cut short.
                if (connectors.Count >= MaximumParts)
                {
                    // Three or more connectors means four or more parts. Such an order is refused
                    // outright; it is not handed on as a single order.
                    return Refuse(CoreText.Text(CompoundOrderTexts.TooManyParts));
                }
                // Connector has only non-capturing groups, so Split returns just the parts. A
                // capturing group would slip the matched connector text in as extra parts. One
                // connector gives two parts, two connectors give three.
                parts = Connector.Split(normalized);
            }
            else
            {
                // A bare "и"/"and" is only tried when no connecting word matched.
                MatchCollection andLeads = BareAnd.Matches(normalized);
                if (andLeads.Count != 1)
                {
                    // Zero, or two or more: there is no certain pair to queue.
                    return CompoundOrderResult.NotSequence();
                }
                string left = normalized.Substring(0, andLeads[0].Index).Trim();
                string right = normalized.Substring(andLeads[0].Index + andLeads[0].Length).Trim();
                // Both halves must open with an order verb. For "руби дерево и камень", "камень"
                // is not a verb, so the line is declined and the single-order parser handles it.
                if (!StartsWithVerb(left) || !StartsWithVerb(right))
                {
                    return CompoundOrderResult.NotSequence();
                }
                parts = new[] { left, right };
            }

            List<DialogueIntent> steps = new List<DialogueIntent>(parts.Length);
            List<string> texts = new List<string>(parts.Length);
            // Any failing part refuses the whole order and drops the steps parsed so far, so a
            // sequence is never queued in part. The first failing part, from the left, names the
            // reason.
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                // An empty part refuses the whole order; it is not skipped.
                if (part.Length == 0)
                {
                    CoreLine line = CompoundOrderTexts.EmptyPart;
                    return Refuse(CoreText.Text(line));
                }
                // Connector swallows a comma next to a connecting word, so a comma or ';' left
                // here sits inside one part.
                if (part.IndexOfAny(Punctuation) >= 0)
                {
                    return Refuse(CoreText.Format(CompoundOrderTexts.PartPunctuation, Shorten(part)));
                }
                if (HasForbiddenWord(part))
                {
                    return Refuse(CoreText.Format(CompoundOrderTexts.PartForbiddenWord, Shorten(part)));
                }

                // Each part is parsed on its own, as if it were spoken alone.
                DialogueParseResult result = RussianDialogueParser.Parse(part);
                if (!result.Success)
                {
                    return Refuse(CoreText.Format(CompoundOrderTexts.PartNotParsed, Shorten(part)));
                }
                // A survey that names a resource parses but is not a step.
                if (!IsStep(result.Intent))
                {
                    return Refuse(CoreText.Format(CompoundOrderTexts.PartNotQueueable, Shorten(part)));
                }
                // An open-ended part is only legal where nothing follows it.
                if (i < parts.Length - 1 && !FiniteKinds.Contains(result.Intent.Kind))
                {
                    return Refuse(CoreText.Format(CompoundOrderTexts.PartLastOnly, Shorten(part)));
                }

                steps.Add(result.Intent);
                texts.Add(part);
            }

            return CompoundOrderResult.Sequence(steps, texts);
        }

        private static CompoundOrderResult Refuse(string reason) =>
            CompoundOrderResult.Refused(CoreText.Format(CompoundOrderTexts.Refusal, reason));

        private static string Normalize(string input)
        {
            // Lowercasing and ё→е come first because every word list here is ordinal and spelled
            // that way. Runs of whitespace collapse to one space so HasForbiddenWord and
            // StartsWithVerb can split on ' '. Trailing '.', '!' and spaces are dropped.
            string folded = SpokenFolds.Apply(Spaces.Replace(
                input.Trim().ToLowerInvariant().Replace('ё', 'е'), " ").TrimEnd('.', '!', ' '));
            return SpokenNumbers.ToDigitsEnglish(folded, false);
        }

        /// <summary>
        /// A question, a negation or a condition marks the whole order as one
        /// the player is not issuing. Whole words only, so "ничего" and
        /// "безделушка" are untouched.
        /// </summary>
        private static bool HasForbiddenWord(string part)
        {
            foreach (string word in part.Split(' '))
            {
                if (ForbiddenWords.Contains(word))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>First word of a part must be an order verb.</summary>
        private static bool StartsWithVerb(string part)
        {
            // An empty part has no space, and its first word is empty, which is no verb.
            int space = part.IndexOf(' ');
            string first = space < 0 ? part : part.Substring(0, space);
            return OrderVerbs.Contains(first);
        }

        private static string Shorten(string text)
        {
            // Example: a 55-character part is shown as its first 40 characters followed by "...".
            return text.Length > 40 ? text.Substring(0, 40) + "..." : text;
        }

        private static readonly HashSet<string> OrderVerbs = new HashSet<string>(StringComparer.Ordinal)
        {
            // Russian
            "сруби", "руби", "наруби", "нарубай", "добудь", "добывай", "накопай",
            "собери", "собирай", "набери", "насобирай", "нарви",
            "создай", "сделай", "изготовь",
            "построй", "поставь", "возведи", "сооруди", "огороди",
            "иди", "следуй", "возвращайся", "вернись", "охраняй", "разведай", "осмотри", "обследуй",
            "подбирай",
            // English
            "chop", "cut", "fell", "harvest", "mine", "dig", "gather", "collect", "get", "grab", "pick",
            "craft", "make", "create", "build", "place", "fence", "go", "follow", "return", "come",
            "head", "guard", "scout", "survey", "explore",
        };

        /// <summary>
        /// Words are matched ordinally against the normalized part, so entries stay lowercase and
        /// spelled with е. The connecting words are listed here as well, so one that ends up inside
        /// a part refuses that part as a condition.
        /// </summary>
        private static readonly HashSet<string> ForbiddenWords = new HashSet<string>(StringComparer.Ordinal)
        {
            // Negation
            "не", "ни", "нет", "нельзя", "без", "кроме", "запрещаю", "никогда",
            "not", "no", "never", "dont", "don't", "without", "except",
            // Questions
            "ли", "что", "где", "почему", "зачем", "как", "сколько", "какой", "какая", "какое", "какие", "кто", "чем",
            "what", "where", "why", "how", "who", "which",
            // Conditions
            "если", "когда", "пока", "иначе", "тогда", "потом", "затем", "после",
            "if", "when", "until", "unless", "then", "after", "afterwards", "before", "while",
        };

        /// <summary>
        /// The connecting words, each with a boundary on both sides.
        /// "и потом" is tried before "потом" so one connector is never split
        /// into two parts.
        /// </summary>
        private static readonly Regex Connector = new Regex(
            @"(?:,\s*а\s+потом|(?:,\s*|\s+)(?:и\s+потом|потом|затем|после\s+этого|(?:and\s+)?(?:then|after\s+(?:that|this)|afterwards)))(?:,\s*|\s+)",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// Needs whitespace on both sides, so an "и" inside a word does not match. A match running
        /// over 250 ms throws RegexMatchTimeoutException out of Parse.
        /// </summary>
        private static readonly Regex BareAnd = new Regex(@"\s+(?:и|and)\s+",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
    }

    /// <summary>
    /// The rules a queue of compound-order steps applies, kept free of game
    /// references so they can be checked without a running game.
    /// </summary>
    public static class CompoundOrderQueueRules
    {
        /// <summary>How long a queued order may wait to begin at all, in seconds.</summary>
        public const float StartGraceSeconds = 25f;

        /// <summary>How long a queued order may wait for its own progress, in seconds.</summary>
        public const float NoProgressSeconds = 240f;

        public const int ModeStay = 1;
        public const int ModeGuard = 2;
        public const int ModeCollect = 3;
        public const int ModeRetreat = 10;

        /// <summary>
        /// Commands that must never start a queue, and that end one which is
        /// running: cancel, stay, retreat, stopping a survey and following.
        /// </summary>
        public static bool IsStopOrder(DialogueIntentKind kind)
        {
            return kind == DialogueIntentKind.Cancel
                || kind == DialogueIntentKind.Stay
                || kind == DialogueIntentKind.Retreat
                || kind == DialogueIntentKind.SurveyStop
                || kind == DialogueIntentKind.Follow
                || kind == DialogueIntentKind.FollowAndGather;
        }

        /// <summary>
        /// Status reads that never change a mode or a route, so they may
        /// arrive while an order is queued.
        /// </summary>
        public static bool IsReadOnlyWhileQueued(DialogueIntentKind kind)
        {
            // A kind not listed here counts as not read-only.
            switch (kind)
            {
                case DialogueIntentKind.Status:
                case DialogueIntentKind.WhyStopped:
                case DialogueIntentKind.Needs:
                case DialogueIntentKind.Capabilities:
                case DialogueIntentKind.Memory:
                case DialogueIntentKind.Personality:
                case DialogueIntentKind.MapVisited:
                case DialogueIntentKind.MapDanger:
                case DialogueIntentKind.MapResources:
                case DialogueIntentKind.SurveyReport:
                case DialogueIntentKind.DeathWhere:
                case DialogueIntentKind.DeathWhat:
                case DialogueIntentKind.DeathWhy:
                case DialogueIntentKind.RoutineStatus:
                case DialogueIntentKind.RepairStatus:
                case DialogueIntentKind.HaulStatus:
                case DialogueIntentKind.FarmStatus:
                case DialogueIntentKind.SmeltStatus:
                case DialogueIntentKind.GearStatus:
                case DialogueIntentKind.GoalLoopStatus:
                case DialogueIntentKind.MapMarkerStatus:
                case DialogueIntentKind.StanceStatus:
                case DialogueIntentKind.GatherLimitAsk:
                case DialogueIntentKind.StorageWhere:
                case DialogueIntentKind.StorageStatus:
                case DialogueIntentKind.StorageTripAdvice:
                case DialogueIntentKind.CampStatus:
                case DialogueIntentKind.RemoteWhere:
                case DialogueIntentKind.AlertsStatus:
                case DialogueIntentKind.CharcoalStatus:
                case DialogueIntentKind.TerraformStatus:
                case DialogueIntentKind.SneakStatus:
                case DialogueIntentKind.FishingStatus:
                case DialogueIntentKind.CookingStatus:
                case DialogueIntentKind.KnowledgeAsk:
                case DialogueIntentKind.CampaignStatus:
                case DialogueIntentKind.CampaignPlan:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A spoken command that changes what the companion does and did not
        /// come from the queue itself.
        /// </summary>
        public static bool IsForeignCommand(DialogueIntentKind stepKind, int newMode, int stepMode, bool queueOwn)
        {
            // Commands the queue issues itself never interrupt it, whatever the mode.
            if (queueOwn)
            {
                return false;
            }
            switch (stepKind)
            {
                case DialogueIntentKind.GoalLoopOrder:
                    // A goal-loop order is never interrupted by a spoken command.
                    return false;
                case DialogueIntentKind.ReturnHome:
                    // A return home is interrupted by any command not issued by the queue, even
                    // one that keeps the mode.
                    return true;
                // For a scout or a survey any change of mode counts.
                case DialogueIntentKind.Scout:
                case DialogueIntentKind.Survey:
                    return newMode != stepMode;
                default:
                    // Only a switch into stay, guard, collect or retreat interrupts the other
                    // steps. Example: step mode 3 and new mode 2 is foreign. New mode 3, or a mode
                    // outside those four, is not.
                    return newMode != stepMode && (newMode == ModeStay
                        || newMode == ModeGuard
                        || newMode == ModeCollect
                        || newMode == ModeRetreat);
            }
        }

        /// <summary>How a queued goal-gated order stands on one observation.</summary>
        public enum GoalStepState
        {
            /// <summary>Another command owns the mind, or a task has not started yet.</summary>
            Waiting,

            /// <summary>Its own goal is reached.</summary>
            Finished,

            /// <summary>The order has stopped with its goal unmet.</summary>
            NotDone,
        }

        public static GoalStepState GoalStep(bool observed, bool goalOpen, bool wholeOrderRunning, bool inventoryLocked, bool goalDone)
        {
            // Any one of these holds the step in Waiting. Finished and NotDone are only reported
            // on an observation with no open goal, no whole order running and an unlocked
            // inventory.
            if (!observed || goalOpen || wholeOrderRunning || inventoryLocked)
            {
                return GoalStepState.Waiting;
            }
            return goalDone ? GoalStepState.Finished : GoalStepState.NotDone;
        }

        /// <summary>
        /// The checks run in this order, so a finished step advances even after its timers have run
        /// out. Example: not started after 25 s gives StallNotStarted. Started, tracked and 240 s
        /// without progress gives StallNoProgress. Untracked progress never stalls. A NaN time
        /// fails every comparison and yields Wait.
        /// </summary>
        public static CompoundQueueDecision Decide(bool finished, bool started, float secondsSinceStart, bool progressTracked, float secondsSinceProgress)
        {
            if (finished)
            {
                return CompoundQueueDecision.Advance;
            }
            if (!started && secondsSinceStart >= StartGraceSeconds)
            {
                return CompoundQueueDecision.StallNotStarted;
            }
            // Progress is only a reason to give up once the work has begun:
            // before that the start grace owns the clock.
            if (progressTracked && started && secondsSinceProgress >= NoProgressSeconds)
            {
                return CompoundQueueDecision.StallNoProgress;
            }
            return CompoundQueueDecision.Wait;
        }
    }
}
