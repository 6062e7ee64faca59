/*
 * Holds every player-facing line of the readiness, starter-kit and guard messages as keyed pairs
 * of Russian and English templates, and renders them with arguments. Get renders through the
 * replaceable Resolver, while Text picks a language directly; both return the identifier itself
 * when the key is unknown. Most other helpers turn domain values such as activities, gaps,
 * verdicts and decisions into an identifier plus arguments and pass them to Get, or to Text for
 * the language overload of Gap. Numbers are formatted with the invariant culture, and a template
 * whose placeholders do not match its arguments comes back unformatted instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The player-facing text of the readiness module.
    /// One table holds every line this module may say, Russian and English side by side,
    /// so a language switch is a lookup and not an edited screen of prose.
    ///
    /// `ReadinessTextResolver` says which language to use and `ReadinessTexts.Text`
    /// renders one entry with its arguments in a given language.
    /// </summary>
    public static class ReadinessTexts
    {
        /// <summary>
        /// No localised table registered yet means English literally. Return null for
        /// an unknown key to fall back to the English string the entry carries anyway.
        /// </summary>
        public static ReadinessTextResolver Resolver = (key, russian, english) => english;

        /// <summary>
        /// One localisable line: a key taken from Id, and a Russian and an English template whose
        /// {n} placeholders are filled by string.Format with the same arguments, so both languages
        /// of an entry must use matching placeholder numbers.
        /// </summary>
        public readonly struct Entry
        {
            public string Key { get; }
            public string Russian { get; }
            public string English { get; }
            public Entry(string key, string russian, string english)
            {
                Key = key;
                Russian = russian;
                English = english;
            }
        }

        /// <summary>
        /// Static field initializers run in textual order, so this table is filled before index
        /// below is built from it; moving index above the table would hand ToDictionary a null
        /// source the first time the class is touched.
        /// </summary>
        static readonly Entry[] table =
        {
            new Entry(Id.ActivityLocal, "работа рядом с домом", "work near home"),
            new Entry(Id.ActivityHunt, "охота", "a hunt"),
            new Entry(Id.ActivityBoss, "бой с боссом", "the boss fight"),
            new Entry(Id.ActivityDungeon, "поход в подземелье", "the dungeon trip"),
            new Entry(Id.ActivityMining, "добыча руды", "the mining trip"),
            new Entry(Id.ActivityTravel, "дальний путь", "the long trip"),

            new Entry(Id.StatusPreparing, "Готовлюсь ({0}): {1}", "Preparing ({0}): {1}"),
            new Entry(Id.StatusReady, "Готов ({0}): {1}", "Ready ({0}): {1}"),
            new Entry(Id.StatusWaiting, "Жду ({0}): {1}", "Waiting ({0}): {1}"),
            new Entry(Id.StatusBlocked, "Подготовка ({0}) стоит: {1}", "Preparation ({0}) is stuck: {1}"),

            new Entry(Id.AskHome,
                "Не знаю, где мой дом, и вернуться мне некуда. Назначь мне домашнюю точку (подойди ко мне и скажи «это твой дом»), и я пойду.",
                "I do not know where my home is, so I have nowhere to come back to. Set my home point (come close and say \"this is your home\") and I will go."),
            new Entry(Id.AskPath,
                "Не могу дойти до дома: путь закрыт или слишком далёк (около {0} м). Помоги мне вернуться или дай другое задание.",
                "I cannot get home: the way is blocked or too far (about {0} m). Help me back or give me another job."),
            new Entry(Id.AskChest,
                "Дома нет известного мне сундука для добычи. Разреши мне сундук на вкладке «Права», иначе добычу придётся носить с собой.",
                "I know no chest at home for the loot. Allow me a chest on the Permissions tab, or I will have to carry everything."),
            new Entry(Id.AskEat,
                "Мне нельзя самому есть свою еду. Разреши автоматическую еду, иначе в долгий путь я не пойду.",
                "I may not eat my own food by myself. Allow automatic eating, or I will not go on a long trip."),
            new Entry(Id.AskDeaths,
                "Я уже погиб {0} раз в этом деле. Так же идти опасно: подскажи другой способ или помоги подготовиться.",
                "I have already died {0} times in this job. Going the same way is dangerous: tell me another way or help me prepare."),
            new Entry(Id.AskGeneric,
                "Мне нужна твоя помощь с подготовкой: {0}",
                "I need your help to prepare: {0}"),

            new Entry(Id.BlockNight, "Жду утра: к такому делу ночью я не готов.", "Waiting for morning: I will not start this at night."),
            new Entry(Id.BlockWeather, "Жду, пока пройдёт непогода.", "Waiting for the bad weather to pass."),
            new Entry(Id.BlockHunt, "Для подготовки нужно добыть: {0}. Это дают только животные, поэтому нужна охота.", "To prepare I need: {0}. Only animals drop it, so a hunt is needed first."),
            new Entry(Id.BlockStation, "Для подготовки нужна станция: {0}.", "To prepare I need a station: {0}."),
            new Entry(Id.BlockScout, "Не знаю, где взять: {0}.", "I do not know where to get: {0}."),
            new Entry(Id.BlockBudget, "Подготовка заняла слишком много времени. Не хватает: {0}.", "Preparation took too long. Still missing: {0}."),
            new Entry(Id.BlockNoProgress, "Подготовка не продвигается: {0}.", "Preparation is not progressing: {0}."),
            new Entry(Id.BlockUnfixable, "Не вижу, чем это закрыть: {0}.", "I see no way to cover this: {0}."),
            new Entry(Id.BlockDanger, "Рядом опасность, подготовку продолжу, когда она минует.", "There is danger near; I will go on preparing when it passes."),

            new Entry(Id.GapHealth, "здоровье {0}% из {1}%", "health {0}% of {1}%"),
            new Entry(Id.GapStamina, "выносливость {0}% из {1}%", "stamina {0}% of {1}%"),
            new Entry(Id.GapFoodActive, "действующей еды {0} из {1}", "active food {0} of {1}"),
            new Entry(Id.GapFoodStock, "еды в запасе {0} из {1}", "food in stock {0} of {1}"),
            new Entry(Id.GapMaxHealth, "максимум здоровья {0} из {1}", "max health {0} of {1}"),
            new Entry(Id.GapMaxStamina, "максимум выносливости {0} из {1}", "max stamina {0} of {1}"),
            new Entry(Id.GapArmor, "броня {0} из {1}", "armor {0} of {1}"),
            new Entry(Id.GapArmorPieces, "надето частей брони {0} из {1}", "armor pieces worn {0} of {1}"),
            new Entry(Id.GapWeapon, "оружие уровня {0}, нужно {1}", "weapon tier {0}, need {1}"),
            new Entry(Id.GapBow, "нет лука", "no bow"),
            new Entry(Id.GapAmmo, "стрел {0} из {1}", "arrows {0} of {1}"),
            new Entry(Id.GapRepair, "снаряжение сломано или изношено", "gear is broken or worn"),
            new Entry(Id.GapTool, "нет инструмента: {0}", "no tool: {0}"),
            new Entry(Id.GapToolWorn, "инструмент изношен: {0}", "tool is worn: {0}"),
            new Entry(Id.GapSlots, "свободных мест {0} из {1}", "free slots {0} of {1}"),
            new Entry(Id.GapWeight, "вес {0}% при допустимых {1}%", "weight {0}% of an allowed {1}%"),
            new Entry(Id.GapHome, "нет домашней точки", "no home point"),
            new Entry(Id.GapChest, "нет известного сундука дома", "no known chest at home"),
            new Entry(Id.GapDaylight, "мало дневного света", "not enough daylight"),
            new Entry(Id.GapWeather, "непогода", "bad weather"),
            new Entry(Id.GapCold, "холод", "cold"),
            new Entry(Id.GapPotion, "нет целебного зелья", "no healing potion"),
            new Entry(Id.GapDanger, "рядом опасность", "danger near"),
            new Entry(Id.GapDeaths, "уже {0} смерти в этом деле", "{0} deaths already in this job"),
            new Entry(Id.GapPermission, "нет разрешения: {0}", "no permission: {0}"),
            new Entry(Id.GapKnowledge, "нет подтверждённых сведений: {0}", "no confirmed facts: {0}"),
            new Entry(Id.GapAlive, "я погиб", "I am dead"),
            new Entry(Id.GapOther, "не хватает: {0}", "missing: {0}"),

            new Entry(Id.StarterMaking, "Собираю стартовый набор: делаю {0}", "Making the starter kit: crafting {0}"),
            new Entry(Id.StarterHeld, "Стартовый набор есть: {0}", "The starter kit is held: {0}"),
            new Entry(Id.StarterBlocked, "Стартовый набор: {0}", "Starter kit: {0}"),
            new Entry(Id.StarterSkipped, "пропущено: {0}", "skipped: {0}"),
            new Entry(Id.StarterHunt, "для {0} нужна охота: {1}", "{0} needs a hunt: {1}"),
            new Entry(Id.StarterStation, "для {0} нужна станция: {1}", "{0} needs a station: {1}"),
            new Entry(Id.StarterScout, "для {0} нужно найти место: {1}", "{0} needs a place I do not know: {1}"),
            new Entry(Id.StarterNoData, "{0} недоступно в этой игре или вне стартового бюджета", "{0} is not available in this game or is beyond the starter budget"),

            new Entry(Id.GuardEat, "Ем: действие еды кончается.", "Eating: my food is running out."),
            new Entry(Id.GuardRetreat, "Отхожу: здоровье {0}%, бой невыгоден.", "Backing off: health {0}%, this fight is not worth it."),
            new Entry(Id.GuardHome, "Возвращаюсь домой: {0}", "Heading home: {0}"),
            new Entry(Id.GuardDeposit, "Иду разгрузиться дома: {0}", "Going home to unload: {0}"),
            new Entry(Id.GuardSleep, "Наступает ночь: пережду её у дома.", "Night is coming: I will wait it out at home."),
            new Entry(Id.GuardShelter, "Укрываюсь от непогоды.", "Taking shelter from the weather."),
            new Entry(Id.GuardDead, "Я погиб. За вещами пойдёт отдельная миссия, дело продолжу после неё.", "I died. A separate mission goes for my things; I continue the job after it."),
            new Entry(Id.GuardContinue, "Всё в порядке, продолжаю.", "All is well, going on."),
            new Entry(Id.GuardAskStop, "Я уже {0} раз разворачивался на этом деле, и ничего не меняется. Остановлюсь и жду твоего слова: {1}", "I have turned back {0} times on this job and nothing changes. I stop and wait for your word: {1}"),

            new Entry(Id.WhyLowHealth, "здоровье упало до {0}%", "health fell to {0}%"),
            new Entry(Id.WhyNoFood, "еда кончилась", "the food ran out"),
            new Entry(Id.WhyNoAmmo, "стрелы кончились", "the arrows ran out"),
            new Entry(Id.WhyTool, "инструмент сломался", "the tool broke"),
            new Entry(Id.WhyOverload, "рюкзак переполнен", "the pack is full"),
            new Entry(Id.WhyDusk, "скоро стемнеет", "dusk is near"),
            new Entry(Id.WhyStorm, "надвигается непогода", "bad weather is coming"),
            new Entry(Id.WhyTime, "вышло время выхода", "the trip time ran out"),
            new Entry(Id.WhyArmor, "броня сломалась", "the armor broke"),
            new Entry(Id.WhyFull, "вес слишком велик", "too heavy to go on"),
            new Entry(Id.WhyCold, "замерзаю", "I am freezing"),
            new Entry(Id.WhyLoop, "одно и то же не получается", "the same thing keeps failing"),

            new Entry(Id.StockTaking, "Беру из сундука: {0}", "Taking from the chest: {0}"),
            new Entry(Id.StockTook, "Взял из сундука: {0}", "Took from the chest: {0}"),
            new Entry(Id.StockShort, "Взял из сундука: {0}. Не нашлось в разрешённых сундуках: {1}", "Took from the chest: {0}. The permitted chests held no: {1}"),
            new Entry(Id.StockNone, "Из сундука ничего не взял: он недоступен или пуст. Готовлюсь иначе.", "Took nothing from the chest: it was out of reach or empty. I will prepare another way."),
            new Entry(Id.StockNothing, "В разрешённых сундуках нет нужного в бой ({0}). Готовлюсь иначе.", "The permitted chests hold nothing I need for the fight ({0}). I will prepare another way."),
            new Entry(Id.StockNoChest, "Нет разрешённых сундуков, откуда можно брать припасы. Готовлюсь иначе.", "No permitted chest to take supplies from. I will prepare another way."),
            new Entry(Id.StockRefused, "Из сундука не беру: {0}", "Not taking from the chest: {0}"),

            new Entry(Id.Report,
                "Отчёт ({0}): {1}. В пути {2} мин, здоровье {3}%, еды в запасе {4}.",
                "Report ({0}): {1}. {2} min out, health {3}%, {4} food units left."),
            new Entry(Id.ReportNoFood,
                "Отчёт ({0}): {1}. В пути {2} мин, здоровье {3}%, еды в запасе нет.",
                "Report ({0}): {1}. {2} min out, health {3}%, no food left."),
            new Entry(Id.ReportAway, "Ты далеко, поэтому коротко ({0}): {1}.", "You are far away, so briefly ({0}): {1}."),
        };

        /// <summary>
        /// Ordinal, case-sensitive lookup by key. ToDictionary throws on a duplicate key, so two
        /// entries sharing one Id constant make the type initializer fail and leave every member of
        /// this class unusable.
        /// </summary>
        static readonly Dictionary<string, Entry> index = table.ToDictionary(e => e.Key, StringComparer.Ordinal);

        /// <summary>
        /// Every entry in declaration order, the same array the lookup was built from, so it can be
        /// walked to list all keys with both templates.
        /// </summary>
        public static IReadOnlyList<Entry> Entries => table;

        /// <summary>
        /// A null id is looked up as an empty string; no entry has that key, so the call yields
        /// false and a default Entry instead of throwing.
        /// </summary>
        public static bool TryGet(string id, out Entry entry) => index.TryGetValue(id ?? "", out entry);

        /// <summary>The line for a player who speaks this language; no-match means the identifier back.</summary>
        public static string Text(string id, ReadinessLanguage language, params object[] args)
        {
            // An unknown id comes back as itself and null as an empty string, unformatted even
            // when arguments were passed.
            if (!index.TryGetValue(id ?? "", out Entry e)) return id ?? "";
            // Picks the template straight from the language argument and never consults Resolver:
            // Russian gets the Russian template, every other language value the English one.
            return Fill(language == ReadinessLanguage.Russian ? e.Russian : e.English, args);
        }

        /// <summary>
        /// The line through the registered resolver, English otherwise, and
        /// the raw identifier when no such line exists: a sentence that should have said
        /// something is worth far more to a tester than an empty one.
        /// </summary>
        public static string Get(string id, params object[] args)
        {
            // Same unknown-key rule as Text: the raw identifier is the result, so a missing entry
            // shows up in game as its key.
            if (!index.TryGetValue(id ?? "", out Entry e)) return id ?? "";
            string format;
            try
            {
                // The resolver receives the key and both templates; a null result or any exception
                // from it falls back to the entry's English template, so a faulty resolver cannot
                // blank out a line.
                format = Resolver(e.Key, e.Russian, e.English) ?? e.English;
            }
            catch (Exception) { format = e.English; }
            return Fill(format, args);
        }

        /// <summary>
        /// Shared by Text and Get, so both follow the same rules for missing or mismatched
        /// arguments.
        /// </summary>
        static string Fill(string format, object[] args)
        {
            // With no arguments the template is returned untouched, placeholders included:
            // Get(Id.StatusReady) yields the literal "Ready ({0}): {1}" under the default
            // resolver.
            if (args == null || args.Length == 0) return format;
            try
            {
                // Invariant culture keeps number formatting independent of the game's locale. A
                // FormatException, as in Fill("Ready ({0}): {1}", new object[] { "a hunt" }) where
                // {1} has no argument, returns the raw template; surplus arguments are simply
                // ignored by string.Format.
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException) { return format; }
        }

        /// <summary>
        /// Maps an activity to the identifier of its name; Hunt, BossFight, Dungeon, MiningTrip and
        /// LongTravel have their own entries and every other value falls to the local-work name.
        /// </summary>
        public static string ActivityId(ReadinessActivity activity) => activity switch
        {
            ReadinessActivity.Hunt => Id.ActivityHunt,
            ReadinessActivity.BossFight => Id.ActivityBoss,
            ReadinessActivity.Dungeon => Id.ActivityDungeon,
            ReadinessActivity.MiningTrip => Id.ActivityMining,
            ReadinessActivity.LongTravel => Id.ActivityTravel,
            _ => Id.ActivityLocal,
        };

        /// <summary>A gap as the player hears it, in the active language.</summary>
        public static string Gap(ReadinessGap gap) => GapCore(gap, Get);

        /// <summary>
        /// Unlike the one-argument Gap, renders in the given language through Text and never
        /// consults Resolver.
        /// </summary>
        public static string Gap(ReadinessGap gap, ReadinessLanguage language) =>
            GapCore(gap, (id, a) => Text(id, language, a));

        /// <summary>
        /// Shared by both Gap overloads; t is either Get or a language-bound Text, so the switch
        /// only chooses an identifier and its arguments. Percentage needs (health, stamina, weight)
        /// go through P, counts through N; FoodBurn reuses the food-stock line, RepeatedDeath shows
        /// only Have, item needs show Item, and a need with no case of its own is named by its
        /// lowercased enum name inside the generic missing line.
        /// </summary>
        static string GapCore(ReadinessGap g, Func<string, object[], string> t) => g.Need switch
        {
            ReadinessNeed.Health => t(Id.GapHealth, new object[] { P(g.Have), P(g.Want) }),
            ReadinessNeed.Stamina => t(Id.GapStamina, new object[] { P(g.Have), P(g.Want) }),
            ReadinessNeed.FoodActive => t(Id.GapFoodActive, new object[] { N(g.Have), N(g.Want) }),
            ReadinessNeed.FoodStock or ReadinessNeed.FoodBurn => t(Id.GapFoodStock, new object[] { N(g.Have), N(g.Want) }),
            ReadinessNeed.MaxHealth => t(Id.GapMaxHealth, new object[] { N(g.Have), N(g.Want) }),
            ReadinessNeed.MaxStamina => t(Id.GapMaxStamina, new object[] { N(g.Have), N(g.Want) }),
            ReadinessNeed.Armor => t(Id.GapArmor, new object[] { N(g.Have), N(g.Want) }),
            ReadinessNeed.ArmorPieces => t(Id.GapArmorPieces, new object[] { N(g.Have), N(g.Want) }),
            ReadinessNeed.Weapon => t(Id.GapWeapon, new object[] { N(g.Have), N(g.Want) }),
            ReadinessNeed.Bow => t(Id.GapBow, Array.Empty<object>()),
            ReadinessNeed.Ammo => t(Id.GapAmmo, new object[] { N(g.Have), N(g.Want) }),
            ReadinessNeed.Repair => t(Id.GapRepair, Array.Empty<object>()),
            ReadinessNeed.Tool => t(Id.GapTool, new object[] { g.Item }),
            ReadinessNeed.ToolDurability => t(Id.GapToolWorn, new object[] { g.Item }),
            ReadinessNeed.FreeSlots => t(Id.GapSlots, new object[] { N(g.Have), N(g.Want) }),
            ReadinessNeed.Weight => t(Id.GapWeight, new object[] { P(g.Have), P(g.Want) }),
            ReadinessNeed.Home => t(Id.GapHome, Array.Empty<object>()),
            ReadinessNeed.HomeChest => t(Id.GapChest, Array.Empty<object>()),
            ReadinessNeed.Daylight => t(Id.GapDaylight, Array.Empty<object>()),
            ReadinessNeed.Weather => t(Id.GapWeather, Array.Empty<object>()),
            ReadinessNeed.Cold => t(Id.GapCold, Array.Empty<object>()),
            ReadinessNeed.HealingPotion => t(Id.GapPotion, Array.Empty<object>()),
            ReadinessNeed.Danger => t(Id.GapDanger, Array.Empty<object>()),
            ReadinessNeed.RepeatedDeath => t(Id.GapDeaths, new object[] { N(g.Have) }),
            ReadinessNeed.Permission => t(Id.GapPermission, new object[] { g.Item }),
            ReadinessNeed.Knowledge => t(Id.GapKnowledge, new object[] { g.Item }),
            ReadinessNeed.Alive => t(Id.GapAlive, Array.Empty<object>()),
            _ => t(Id.GapOther, new object[] { g.Need.ToString().ToLowerInvariant() }),
        };

        /// <summary>
        /// Rounds to a whole number for display. The float widens to double and Math.Round rounds
        /// halves to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        static string N(float v) => ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Turns a fraction into a whole percent, so Have and Want of percentage gaps are read as
        /// fractions of 1: 0.42 gives 42 and 1 gives 100, with the same half-to-even rounding as N.
        /// </summary>
        static string P(float v) => ((int)Math.Round(v * 100f)).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// To read back: up to max mandatory gaps, or the first two gaps when none is
        /// mandatory.
        /// </summary>
        public static string Summary(ReadinessVerdict verdict, int max = 4)
        {
            // Mandatory gaps win and keep the order of verdict.Gaps: with five gaps of which one
            // is mandatory, only that one is read back.
            List<ReadinessGap> gaps = verdict.Gaps.Where(g => g.Mandatory).Take(max).ToList();
            // When nothing is mandatory, at most two gaps of any kind are taken, fewer if max is
            // smaller; a max of zero or below, or a verdict without gaps, yields an empty string.
            if (gaps.Count == 0) gaps = verdict.Gaps.Take(Math.Min(2, max)).ToList();
            // The method group binds to the one-argument Gap, so each piece goes through Get and
            // the Resolver before being joined with "; ".
            return string.Join("; ", gaps.Select(Gap));
        }

        /// <summary>
        /// Builds the question put to the player for one need. Home and HomeChest have fixed lines;
        /// the deaths line takes its count from the verdict's RepeatedDeath gap, with "3" used when
        /// verdict is null or the lookup yields no Have; any other need gets the generic help line
        /// naming the verdict summary or, without a verdict, the need's lowercased enum name.
        /// </summary>
        public static string Question(ReadinessNeed need, ReadinessVerdict? verdict) => need switch
        {
            ReadinessNeed.Home => Get(Id.AskHome),
            ReadinessNeed.HomeChest => Get(Id.AskChest),
            ReadinessNeed.Permission => Get(Id.AskEat),
            ReadinessNeed.RepeatedDeath => Get(Id.AskDeaths, verdict?.First(ReadinessNeed.RepeatedDeath)?.Have is float v ? N(v) : "3"),
            _ => Get(Id.AskGeneric, verdict == null ? need.ToString().ToLowerInvariant() : Summary(verdict)),
        };

        public static string Status(ReadinessActivity activity, ReadinessVerdict? verdict, ReadinessDecisionKind kind)
        {
            // Both the activity name and the gap summary go through Get, so they follow Resolver
            // instead of a fixed language.
            string what = Get(ActivityId(activity));
            string gaps = verdict == null ? "" : Summary(verdict);
            // Go shows "ok" when there is no gap text, so a ready line never ends in an empty
            // slot. Blocked and NeedPlayer share the stuck line, and any kind not named here reads
            // as still preparing.
            return kind switch
            {
                ReadinessDecisionKind.Go => Get(Id.StatusReady, what, gaps.Length > 0 ? gaps : "ok"),
                ReadinessDecisionKind.Wait => Get(Id.StatusWaiting, what, gaps),
                ReadinessDecisionKind.Blocked or ReadinessDecisionKind.NeedPlayer => Get(Id.StatusBlocked, what, gaps),
                _ => Get(Id.StatusPreparing, what, gaps),
            };
        }

        /// <summary>The line for a stopped decision, naming what is missing.</summary>
        public static string Block(ReadinessDecision decision, ReadinessVerdict? verdict)
        {
            // Lists each missing item as its id, with " xN" appended only when Amount exceeds 1
            // (Amount 3 gives the id plus " x3", Amount 1 just the id); an item with an empty id
            // is named by its lowercased Kind instead. Items are joined with ", ".
            string what = string.Join(", ", decision.Missing.Select(m =>
                m.Id.Length > 0 ? m.Id + (m.Amount > 1 ? " x" + m.Amount.ToString(CultureInfo.InvariantCulture) : "")
                                : m.Kind.ToString().ToLowerInvariant()));
            // When the decision names nothing, the verdict's summary fills the slot; without a
            // verdict it stays empty.
            if (what.Length == 0 && verdict != null) what = Summary(verdict);
            // Night, Weather and Unsafe use fixed lines and ignore the list; a missing material is
            // phrased as needing a hunt, and any block value not named here becomes the line
            // saying nothing covers the gap.
            return decision.Block switch
            {
                CampaignBlock.Night => Get(Id.BlockNight),
                CampaignBlock.Weather => Get(Id.BlockWeather),
                CampaignBlock.MissingMaterial => Get(Id.BlockHunt, what),
                CampaignBlock.MissingStation => Get(Id.BlockStation, what),
                CampaignBlock.NoKnownLocation => Get(Id.BlockScout, what),
                CampaignBlock.BudgetTime => Get(Id.BlockBudget, what),
                CampaignBlock.NoProgress => Get(Id.BlockNoProgress, what),
                CampaignBlock.Unsafe => Get(Id.BlockDanger),
                _ => Get(Id.BlockUnfixable, what),
            };
        }

        /// Identifiers for the settings to import without a string literal per branch.
        public static class Id
        {
            /// <summary>
            /// Keys of the table entries, grouped by prefix. A constant with no Entry renders as
            /// itself through Get and Text, and one used by two entries breaks the lookup as a
            /// whole.
            /// </summary>
            public const string ActivityLocal = "ready.activity.local";
            public const string ActivityHunt = "ready.activity.hunt";
            public const string ActivityBoss = "ready.activity.boss";
            public const string ActivityDungeon = "ready.activity.dungeon";
            public const string ActivityMining = "ready.activity.mining";
            public const string ActivityTravel = "ready.activity.travel";

            /// <summary>
            /// Status lines take the activity name as {0} and the gap summary as {1}, in the order
            /// Status passes them.
            /// </summary>
            public const string StatusPreparing = "ready.status.preparing";
            public const string StatusReady = "ready.status.ready";
            public const string StatusWaiting = "ready.status.waiting";
            public const string StatusBlocked = "ready.status.blocked";

            /// <summary>
            /// Lines asking the player for help; AskDeaths takes a count and AskGeneric a summary
            /// or a need name.
            /// </summary>
            public const string AskHome = "ready.ask.home";
            public const string AskChest = "ready.ask.chest";
            public const string AskEat = "ready.ask.eat";
            public const string AskDeaths = "ready.ask.deaths";
            public const string AskGeneric = "ready.ask.generic";
            public const string AskPath = "ready.ask.path";

            /// <summary>
            /// Block lines; those with {0} receive the missing-item text built in Block.
            /// </summary>
            public const string BlockNight = "ready.block.night";
            public const string BlockWeather = "ready.block.weather";
            public const string BlockHunt = "ready.block.hunt";
            public const string BlockStation = "ready.block.station";
            public const string BlockScout = "ready.block.scout";
            public const string BlockBudget = "ready.block.budget";
            public const string BlockNoProgress = "ready.block.noprogress";
            public const string BlockUnfixable = "ready.block.unfixable";
            public const string BlockDanger = "ready.block.danger";

            /// <summary>
            /// Gap phrases filled by GapCore: two-number lines get Have then Want, item lines get
            /// the item, and GapOther gets the need's name.
            /// </summary>
            public const string GapHealth = "ready.gap.health";
            public const string GapStamina = "ready.gap.stamina";
            public const string GapFoodActive = "ready.gap.foodactive";
            public const string GapFoodStock = "ready.gap.foodstock";
            public const string GapMaxHealth = "ready.gap.maxhealth";
            public const string GapMaxStamina = "ready.gap.maxstamina";
            public const string GapArmor = "ready.gap.armor";
            public const string GapArmorPieces = "ready.gap.armorpieces";
            public const string GapWeapon = "ready.gap.weapon";
            public const string GapBow = "ready.gap.bow";
            public const string GapAmmo = "ready.gap.ammo";
            public const string GapRepair = "ready.gap.repair";
            public const string GapTool = "ready.gap.tool";
            public const string GapToolWorn = "ready.gap.toolworn";
            public const string GapSlots = "ready.gap.slots";
            public const string GapWeight = "ready.gap.weight";
            public const string GapHome = "ready.gap.home";
            public const string GapChest = "ready.gap.chest";
            public const string GapDaylight = "ready.gap.daylight";
            public const string GapWeather = "ready.gap.weather";
            public const string GapCold = "ready.gap.cold";
            public const string GapPotion = "ready.gap.potion";
            public const string GapDanger = "ready.gap.danger";
            public const string GapDeaths = "ready.gap.deaths";
            public const string GapPermission = "ready.gap.permission";
            public const string GapKnowledge = "ready.gap.knowledge";
            public const string GapAlive = "ready.gap.alive";
            public const string GapOther = "ready.gap.other";

            /// <summary>
            /// Starter-kit lines; StarterHunt, StarterStation and StarterScout take two arguments,
            /// the others one.
            /// </summary>
            public const string StarterMaking = "starter.status.making";
            public const string StarterHeld = "starter.status.held";
            public const string StarterBlocked = "starter.status.blocked";
            public const string StarterSkipped = "starter.status.skipped";
            public const string StarterHunt = "starter.block.hunt";
            public const string StarterStation = "starter.block.station";
            public const string StarterScout = "starter.block.scout";
            public const string StarterNoData = "starter.block.nodata";

            /// <summary>
            /// Guard lines; GuardRetreat takes a health percent, GuardHome and GuardDeposit one
            /// text, GuardAskStop a count and a text, and the rest none.
            /// </summary>
            public const string GuardEat = "guard.eat";
            public const string GuardRetreat = "guard.retreat";
            public const string GuardHome = "guard.home";
            public const string GuardDeposit = "guard.deposit";
            public const string GuardSleep = "guard.sleep";
            public const string GuardShelter = "guard.shelter";
            public const string GuardDead = "guard.dead";
            public const string GuardContinue = "guard.continue";
            public const string GuardAskStop = "guard.askstop";
            /// <summary>
            /// Short reason phrases without placeholders, except WhyLowHealth, which takes a
            /// percent.
            /// </summary>
            public const string WhyLowHealth = "guard.why.lowhp";
            public const string WhyNoFood = "guard.why.nofood";
            public const string WhyNoAmmo = "guard.why.noammo";
            public const string WhyTool = "guard.why.tool";
            public const string WhyOverload = "guard.why.overload";
            public const string WhyDusk = "guard.why.dusk";
            public const string WhyStorm = "guard.why.storm";
            public const string WhyTime = "guard.why.time";
            public const string WhyArmor = "guard.why.armor";
            public const string WhyFull = "guard.why.full";
            public const string WhyCold = "guard.why.cold";
            public const string WhyLoop = "guard.why.loop";

            /// <summary>
            /// Chest lines; StockShort takes what was taken and what was not found, StockTaking,
            /// StockTook, StockNothing and StockRefused one argument, and StockNone and
            /// StockNoChest none.
            /// </summary>
            public const string StockTaking = "ready.stock.taking";
            public const string StockTook = "ready.stock.took";
            public const string StockShort = "ready.stock.short";
            public const string StockNone = "ready.stock.none";
            public const string StockNothing = "ready.stock.nothing";
            public const string StockNoChest = "ready.stock.nochest";
            public const string StockRefused = "ready.stock.refused";

            /// <summary>
            /// Report fills {0} to {4} and ReportNoFood only {0} to {3}, so one five-argument list
            /// renders either line without a FormatException; ReportAway takes two.
            /// </summary>
            public const string Report = "guard.report.line";
            public const string ReportNoFood = "guard.report.nofood";
            public const string ReportAway = "guard.report.away";
        }
    }
}
