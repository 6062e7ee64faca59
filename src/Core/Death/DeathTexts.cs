/*
 * Holds a fixed table of paired Russian and English texts for the companion's death reports,
 * recovery plans, status lines and skill-loss notices, and looks them up by dotted key. The first
 * time the class is used, the static initializer turns the All array into the Index dictionary. Ru
 * and En then read one language of an entry. FormatRu and FormatEn fill that text's
 * composite-format placeholders with caller arguments under the invariant culture. An unknown key
 * comes back as the key itself, and a placeholder that cannot be filled leaves the text
 * unformatted, so in those cases callers get a string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// The companion's death texts, bilingual by key. The caller names a key and its arguments;
    /// the text is looked up here in the player's language. An unknown key is returned as is.
    /// </summary>
    public static class DeathTexts
    {
        /// <summary>
        /// One table row: a key with its Russian and English text. As a readonly struct with
        /// get-only properties it cannot change after construction, so an entry read from Index or
        /// All keeps the strings the table gave it.
        /// </summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Lookup key, matched ordinally by Index. Every key in All must be distinct and
            /// non-null, because Build adds each one with Dictionary.Add, which throws on a repeat
            /// or a null.
            /// </summary>
            public string Key { get; }
            /// <summary>
            /// Russian text. Ru returns it as stored, and FormatRu uses it as the composite format
            /// string, so its placeholders are filled only on the Format path.
            /// </summary>
            public string Ru { get; }
            /// <summary>
            /// English text, read by En and FormatEn in the same way. Placeholders may appear out
            /// of numeric order: in death.obs.hits, {2} comes first in the sentence and still takes
            /// the third argument.
            /// </summary>
            public string En { get; }

            /// <summary>
            /// Stores the three strings without checks. A bad key is only detected when Build adds
            /// the entry to the index.
            /// </summary>
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// Copies every entry of All into a dictionary keyed by Key, so Ru and En answer with one
        /// hash lookup instead of scanning roughly a hundred and fifty entries. It runs once, from
        /// the initializer of Index, and depends on All already being filled.
        /// </summary>
        private static Dictionary<string, Entry> Build()
        {
            // Ordinal comparison makes a lookup an exact character match: "death.none" is found,
            // but "Death.None" or the same key with a trailing space is not, and the current
            // culture never changes the result.
            var index = new Dictionary<string, Entry>(StringComparer.Ordinal);
            // All must already be assigned here. C# runs static field initializers in textual
            // order, and All is declared above Index, so this loop sees the full table rather than
            // null.
            foreach (var e in All)
            {
                // Add, unlike the indexer, throws on a repeated key. That exception surfaces as a
                // type initialization failure, after which every later use of DeathTexts throws as
                // well. A duplicated key therefore shows up at first use instead of one text
                // silently replacing another.
                index.Add(e.Key, e);
            }
            // Once it is stored in Index, this dictionary is only read; nothing in the class adds
            // or removes keys afterwards.
            return index;
        }

        /// <summary>
        /// Returns the Russian text of a known key, or the key string itself when the key is not in
        /// the table. For example, Ru("death.kind.fall") gives "падения", while
        /// Ru("death.kind.lava") gives "death.kind.lava". Texts come back exactly as stored,
        /// trailing spaces included: the label entries such as death.label.confirmed end in a
        /// space, so a following text can be appended directly. A null key is not covered, because
        /// Dictionary.TryGetValue throws ArgumentNullException for it.
        /// </summary>
        public static string Ru(string key) => Index.TryGetValue(key, out var e) ? e.Ru : key;
        /// <summary>
        /// English twin of Ru with the same fallback: En("death.rec.risk.high") returns "high", and
        /// an unknown key returns the key unchanged.
        /// </summary>
        public static string En(string key) => Index.TryGetValue(key, out var e) ? e.En : key;

        /// <summary>Format a language string with ledger facts; a format error returns the string.</summary>
        public static string FormatRu(string key, params object[] args)
        {
            // Looks the text up through Ru, then formats it with the invariant culture, so a
            // double 12.5 is always written "12.5", never "12,5". A null args array, as from
            // FormatRu(key, null), becomes an empty one; otherwise string.Format would throw
            // ArgumentNullException, which the catch does not handle. Extra arguments are ignored.
            // A placeholder numbered past the last argument, or a stray single brace, throws
            // FormatException, and the catch returns the unfilled text: death.rec.plan needs seven
            // arguments, {0} through {6}, so passing six returns its template with every
            // placeholder still visible.
            try { return string.Format(CultureInfo.InvariantCulture, Ru(key), args ?? Array.Empty<object>()); }
            catch (FormatException) { return Ru(key); }
        }

        public static string FormatEn(string key, params object[] args)
        {
            // An unknown key formats as itself, because the key has no braces and string.Format
            // returns it unchanged. Only FormatException is caught, so a null key still throws
            // from the lookup. Each argument is rendered with its own formatting under the
            // invariant culture and nothing is rounded here, so any rounding or unit conversion
            // must happen before the call.
            try { return string.Format(CultureInfo.InvariantCulture, En(key), args ?? Array.Empty<object>()); }
            catch (FormatException) { return En(key); }
        }

        // {0}, {1}, ... in the order of the placeholders; a placeholder with {k} refers to arg k.
        // Doubled braces are literal braces in the string format.
        public static readonly Entry[] All =
        {
            new Entry("death.none",
                "Записей о моей гибели в журнале нет.",
                "There is no death of mine on record."),
            new Entry("death.fact.place",
                "Я погиб в точке {0}/{1}, биом {2}.",
                "I died at {0}/{1}, biome {2}."),
            new Entry("death.fact.place_nobiome",
                "Я погиб в точке {0}/{1}; биом не определён.",
                "I died at {0}/{1}; the biome was not determined."),
            new Entry("death.fact.distance",
                "От тебя это в {0} м.",
                "That is {0} m from you."),
            new Entry("death.fact.task",
                "Перед гибелью моей задачей было «{0}»; что я сказал последним: {1}",
                "Before I died my task was \"{0}\"; last executor message: {1}"),
            new Entry("death.fact.task_only",
                "Перед гибелью моей задачей было «{0}».",
                "Before I died my task was \"{0}\"."),
            new Entry("death.fact.stage",
                "Последний подтверждённый этап: {0} ({1} мин назад).",
                "Last confirmed stage: {0} ({1} min earlier)."),
            new Entry("death.fact.lethal_creature",
                "Последний удар нанёс {0}: урон {1}.",
                "The last blow came from {0}: damage {1}."),
            new Entry("death.fact.lethal_creature_anon",
                "Последний удар нанёс противник (какой именно, не определено): урон {0}.",
                "The last blow came from an enemy (which one was not determined): damage {0}."),
            new Entry("death.fact.lethal_player",
                "Последний удар нанёс игрок {0}: урон {1}.",
                "The last blow came from player {0}: damage {1}."),
            new Entry("death.fact.lethal_env",
                "Смерть наступила от {0}.",
                "Death came from {0}."),
            new Entry("death.kind.fall", "падения", "a fall"),
            new Entry("death.kind.drowning", "утопления", "drowning"),
            new Entry("death.kind.burning", "огня", "fire"),
            new Entry("death.kind.freezing", "холода", "cold"),
            new Entry("death.kind.poison", "яда", "poison"),
            new Entry("death.kind.water", "воды", "water"),
            new Entry("death.kind.smoke", "дыма", "smoke"),
            new Entry("death.kind.structure", "обрушения конструкции", "a collapsing structure"),
            new Entry("death.kind.other", "внешнего воздействия", "an outside effect"),
            new Entry("death.fact.items_dropped",
                "Всё, что я нёс ({0} шт.), выложено на землю в радиусе {1} м от этой точки; второй копии у меня нет.",
                "Everything I carried ({0} stacks) was put on the ground within {1} m of that spot; there is no second copy."),
            new Entry("death.fact.items_none", "Предметов при мне не было.", "I carried no items."),
            new Entry("death.obs.threats",
                "Перед гибелью я видел противников: {0}, ближайший в {1} м.",
                "Before I died I saw {0} enemies, the nearest {1} m away."),
            new Entry("death.obs.threats_nodist",
                "Перед гибелью я видел противников: {0}.",
                "Before I died I saw {0} enemies."),
            new Entry("death.obs.low_stamina",
                "Выносливость была почти исчерпана: {0}%.",
                "Stamina was almost gone: {0}%."),
            new Entry("death.obs.hits",
                "За последние {2} с по мне попали {0} раз, суммарный урон около {1}.",
                "In the last {2} s I was hit {0} times for about {1} damage."),
            new Entry("death.obs.effects",
                "Действовали эффекты: {0}.",
                "Active effects: {0}."),
            new Entry("death.obs.heavy_load",
                "Груз был близок к пределу: {0} из {1}.",
                "My load was near the limit: {0} of {1}."),
            new Entry("death.inf.crowd",
                "Вероятно, я слишком долго оставался в окружении ({0} противников) и не сохранил силы для отхода (выносливость {1}%).",
                "I probably stayed surrounded ({0} enemies) too long and did not keep strength to retreat (stamina {1}%)."),
            new Entry("death.inf.burst",
                "Это похоже на один тяжёлый удар ({0} при моём запасе здоровья {1}); предыдущих попаданий не было.",
                "This looks like a single heavy blow ({0} against my {1} health); there were no earlier hits."),
            new Entry("death.inf.heavy_water",
                "Вероятно, перегруз ({0} из {1}) мешал мне выплыть.",
                "My overload ({0} of {1}) probably kept me from swimming out."),
            new Entry("death.unk.lethal",
                "Источник смертельного удара не подтверждён; точную причину назвать не могу.",
                "The source of the killing blow is not confirmed; I cannot name an exact cause."),
            new Entry("death.unk.threats",
                "Сколько противников было вокруг, я не определил.",
                "I did not determine how many enemies were around."),
            new Entry("death.unk.stage",
                "Подтверждённого этапа задачи в моей памяти нет.",
                "My memory holds no confirmed stage of the task."),
            new Entry("death.unk.retreat",
                "Путь отхода перед гибелью я не оценивал.",
                "I did not assess a retreat path before I died."),
            new Entry("death.unk.after",
                "Что стало с противниками после моей гибели, не знаю: они могли уйти или погибнуть, а ты мог очистить место. Перед возвратом проверю обстановку заново.",
                "I do not know what the enemies did after I died: they may have left or died, and you may have cleared the place. I will check the situation again before going back."),
            new Entry("death.label.confirmed", "Подтверждено: ", "Confirmed: "),
            new Entry("death.label.observed", "Наблюдалось: ", "Observed: "),
            new Entry("death.label.inference", "Предположение: ", "Assumption: "),
            new Entry("death.label.unknown", "Не знаю: ", "Unknown: "),
            new Entry("death.where.items",
                "Не возвращено {0} ед. (стопок: {1}); они лежат в радиусе {2} м от этой точки. Скажи «вернись за вещами»: сначала оценю риск и спрошу подтверждение.",
                "{0} units from {1} stacks are not back yet; they lie within {2} m of that spot. Say \"go back for my things\": I will assess the risk and ask for confirmation first."),
            new Entry("death.where.recovered", "Все вещи с этого места уже возвращены.", "Everything from that spot has already been brought back."),
            new Entry("death.where.none", "Возвращать нечего.", "There is nothing to bring back."),
            new Entry("death.where.predecessor",
                "Эта запись хранится в журнале персонажа: моё нынешнее тело создано заново и вещей прежнего тела при мне нет.",
                "This record is kept in the character journal: my present body was created anew and carries nothing from the old body."),
            new Entry("death.where.others",
                "Есть ещё места гибели с невозвращёнными вещами: {0}. Рассказываю о самом недавнем.",
                "There are other death sites with unreturned items: {0}. I am telling you about the most recent one."),
            new Entry("death.where.escort",
                "Если хочешь, пойдём вместе: скажи «иди за мной и собирай».",
                "If you like we can go together: say \"follow me and gather\"."),
            new Entry("death.notice",
                "Напарник погиб в точке {0}/{1}. Его вещи ({2} шт.) остались на земле рядом. Новому напарнику можно сказать «где ты умер» или «вернись за вещами».",
                "The companion died at {0}/{1}. Its things ({2} stacks) were left on the ground nearby. You can ask a new companion \"where did you die\" or tell it \"go back for your things\"."),
            new Entry("death.ledger_unavailable",
                "Журнал гибели недоступен: профиль командира сейчас не загружен.",
                "The death journal is unavailable: the commander's character is not loaded now."),
            new Entry("death.ledger_damaged",
                "Журнал гибели в профиле повреждён или чужой; он не использован, копия сохранена для диагностики.",
                "The death journal in the profile is damaged or foreign; it was not used and a copy was kept for diagnosis."),
            new Entry("death.rec.none",
                "Возвращать нечего: в журнале нет места гибели с невозвращёнными вещами.",
                "Nothing to bring back: the journal has no death site with unreturned items."),
            new Entry("death.rec.plan",
                "План возврата: попытка {0}, способ «{1}». Место {2}/{3}, расстояние {4} м. Риск: {5}. {6}",
                "Recovery plan: attempt {0}, approach \"{1}\". Site {2}/{3}, distance {4} m. Risk: {5}. {6}"),
            new Entry("death.rec.confirm",
                "Скажи «подтверждаю возврат», тогда пойду. Подбираю только вещи, выложенные при моей гибели.",
                "Say \"confirm recovery\" and I will go. I pick up only the items put down when I died."),
            new Entry("death.rec.risk.low", "низкий", "low"),
            new Entry("death.rec.risk.medium", "средний", "medium"),
            new Entry("death.rec.risk.high", "высокий", "high"),
            new Entry("death.rec.strategy.quick", "быстрый возврат", "quick return"),
            new Entry("death.rec.strategy.prepared", "подготовленный возврат", "prepared return"),
            new Entry("death.rec.strategy.evasive", "обход с другой стороны", "approach from another side"),
            new Entry("death.rec.strategy.with_player", "возврат с игроком", "return with the player"),
            new Entry("death.rec.prepare",
                "Перед выходом нужны здоровье не ниже {0}% и выносливость не ниже {1}%.",
                "Before leaving I need health of at least {0}% and stamina of at least {1}%."),
            new Entry("death.rec.far",
                "Место слишком далеко для самостоятельного похода ({0} м): вне загруженной области я не вижу, что там. Пойдём вместе: скажи «иди за мной и собирай».",
                "The site is too far for a solo trip ({0} m): outside the loaded area I cannot see what is there. Let us go together: say \"follow me and gather\"."),
            new Entry("death.rec.unloaded",
                "Область места гибели сейчас не загружена, обстановку проверить не смогу. Подойдём ближе вместе: скажи «иди за мной и собирай».",
                "The area of the death site is not loaded now, so I cannot check the situation. Let us go closer together: say \"follow me and gather\"."),
            new Entry("death.rec.interior",
                "Мои вещи остались внутри подземелья, а его вход я не знаю: один туда не пойду. Покажи вход или заведи меня внутрь и скажи «иди за мной и собирай».",
                "My things are inside a dungeon and I do not know its entrance: I will not go alone. Show me the entrance, or lead me inside and say \"follow me and gather\"."),
            new Entry("death.rec.water",
                "До моих вещей слишком долго плыть: туда и обратно не хватит даже полной выносливости. Пойдём вместе на лодке или забери их сам.",
                "My things are too far to swim to: not even full stamina lasts there and back. Let us go together by boat, or collect them yourself."),
            new Entry("death.rec.escort",
                "После прошлой неудачи самостоятельный возврат уже не безопасен: пойдём вместе, скажи «иди за мной и собирай».",
                "After the earlier failure a solo return is no longer safe: let us go together, say \"follow me and gather\"."),
            new Entry("death.rec.suspended",
                "Возврат приостановлен: после {0} неудачных попыток я не пойду туда один. Вещи остаются в точке {1}/{2}. Нужна помощь: сопровождение, либо забери их сам.",
                "Recovery is suspended: after {0} failed attempts I will not go there alone. The items stay at {1}/{2}. I need help: an escort, or collect them yourself."),
            new Entry("death.rec.confirm_none", "Подтверждать нечего: плана возврата нет или он устарел.", "Nothing to confirm: there is no recovery plan or it has expired."),
            new Entry("death.rec.started",
                "Иду за вещами к точке {0}/{1}. Подбираю только выложенное при моей гибели; результат подтвержу фактическим подбором.",
                "Going for my things at {0}/{1}. I pick up only what was put down when I died; I will confirm the result by what I actually pick up."),
            new Entry("death.rec.busy", "Возврат уже идёт; новая команда его отменит.", "A recovery is already under way; a new command cancels it."),
            new Entry("death.rec.threat_ask",
                "На месте сейчас видны противники ({0}). Идти туда без прикрытия опасно. Скажи «подтверждаю возврат», если всё равно нужно, либо пойдём вместе.",
                "Enemies are visible at the site now ({0}). Going there without cover is dangerous. Say \"confirm recovery\" if you still want it, or let us go together."),
            new Entry("death.rec.status.travel", "Иду за вещами к точке гибели, осталось {0} м", "Heading for my things at the death site, {0} m left"),
            new Entry("death.rec.status.prepare", "Готовлюсь к возврату: жду здоровье {0}% и выносливость {1}%", "Preparing for the recovery: waiting for health {0}% and stamina {1}%"),
            new Entry("death.rec.status.pickup", "Подбираю свои вещи: {0}/{1} ед.", "Picking up my things: {0}/{1} units"),
            new Entry("death.rec.status.return", "Возвращаюсь с вещами; подобрано {0}/{1} ед.", "Returning with my things; picked up {0}/{1} units"),
            new Entry("death.rec.status.done", "Возврат завершён: подобрано {0}/{1} ед.", "Recovery finished: picked up {0}/{1} units"),
            new Entry("death.rec.status.nothing", "На месте нет моих вещей: их забрали или они исчезли. Подобрано {0}/{1} ед.", "My items are not at the site: somebody took them or they vanished. Picked up {0}/{1} units."),
            new Entry("death.rec.status.cancelled", "Возврат отменён: {0}", "Recovery cancelled: {0}"),
            new Entry("death.rec.reason.command", "получена другая команда", "another command was given"),
            new Entry("death.rec.reason.stalled", "путь к месту не продвигается", "the way to the site makes no progress"),
            new Entry("death.rec.reason.threat", "на месте опасность, жду решения игрока", "there is danger at the site, waiting for the player"),
            new Entry("death.rec.reason.state", "состояние журнала не подтверждено", "journal state is not confirmed"),
            new Entry("death.rec.reason.timeout", "вышло время попытки", "the attempt timed out"),
            new Entry("death.rec.reason.capacity", "нет места или допустимого веса для вещей", "no room or allowed weight for the items"),
            new Entry("death.rec.reason.interior", "дверь подземелья не нашлась или не пропустила", "the dungeon door was not found or did not let me through"),
            new Entry("death.rec.status.door", "Мои вещи в подземелье: иду к его двери, осталось {0} м", "My things are in the dungeon: walking to its door, {0} m left"),
            new Entry("death.rec.reason.partial", "часть вещей осталась в могиле: за один раз всё не унести", "part of the items is still in the grave: I cannot carry everything at once"),
            new Entry("death.rec.status.partial",
                "Забрал из могилы столько, сколько могу унести: сначала оружие, броню и инструменты. В могиле осталось {0} ед.: разгрузи меня и скажи «вернись за вещами», схожу ещё раз.",
                "I took from the grave as much as I can carry: weapons, armour and tools first. {0} units are still in the grave: unload me and say \"go back for your things\", and I will go again."),
            new Entry("death.rec.status.partial_auto",
                "Забрал из могилы столько, сколько могу унести: сначала оружие, броню и инструменты. В могиле осталось {0} ед.",
                "I took from the grave as much as I can carry: weapons, armour and tools first. {0} units are still in the grave."),
            new Entry("death.rec.boss",
                "Меня убил {0}: к нему я один за вещами не пойду. Подойди ко мне и скажи «вернись за вещами», пойдём вместе.",
                "{0} killed me: I will not go back to it for my things alone. Come to me and say \"go back for your things\", and we go together."),
            new Entry("death.rec.killer_near",
                "У моей могилы сейчас {0}, который меня убил. Подожду, пока он уйдёт, или пойдём вместе: скажи «вернись за вещами», стоя рядом со мной.",
                "{0}, which killed me, is at my grave right now. I will wait until it leaves, or we go together: say \"go back for your things\" while standing next to me."),
            new Entry("death.rec.plan.killer",
                "Меня убил {0}: если он у могилы, подожду, пока уйдёт, или тебя.",
                "{0} killed me: if it is at the grave I will wait until it leaves, or for you."),
            new Entry("death.rec.plan.boss",
                "Меня убил {0}: к нему иду только вместе с тобой.",
                "{0} killed me: I go there only together with you."),
            new Entry("death.rec.plan.hotspot",
                "Обхожу место, где я уже погибал ({0} раз).",
                "I go around the place where I already died ({0} times)."),
            new Entry("death.rec.plan.hotspot_through",
                "Прямой путь идёт через место, где я уже погибал ({0} раз), а обхода я не нашёл.",
                "The straight way runs through the place where I already died ({0} times) and I found no way around it."),
            new Entry("death.rec.plan.interior",
                "Могила внутри подземелья: войду через вход в точке {0}/{1}.",
                "The grave is inside a dungeon: I enter through the entrance at {0}/{1}."),
            new Entry("death.rec.hold.killer",
                "У могилы {0}, который меня убил ({1} м от неё). Жду, пока он уйдёт, или подойди ко мне. Скажи «подтверждаю возврат», если идти всё равно.",
                "{0}, which killed me, is at the grave ({1} m from it). I wait until it leaves, or come to me. Say \"confirm recovery\" if I should go anyway."),
            new Entry("death.rec.hold.boss",
                "Меня убил {0}: к могиле без тебя не пойду. Подойди ко мне, пойдём вместе. Скажи «подтверждаю возврат», если идти всё равно.",
                "{0} killed me: I will not go to the grave without you. Come to me and we go together. Say \"confirm recovery\" if I should go anyway."),
            new Entry("death.rec.together", "Ты рядом: идём к могиле вместе.", "You are with me: we go to the grave together."),
            new Entry("death.rec.trip.unload",
                "Отношу добытое из могилы в сундуки и схожу за остальным (поход {0} из {1}, в могиле ещё {2} ед.).",
                "I carry what I took from the grave to the chests and go back for the rest (trip {0} of {1}, {2} units still in the grave)."),
            new Entry("death.rec.trip.again", "Разгрузился: иду к могиле ещё раз за оставшимися {0} ед.", "Unloaded: going to the grave once more for the remaining {0} units."),
            new Entry("death.rec.trip.nochest",
                "Разгрузиться некуда (нет разрешённого сундука или он полон): в могиле осталось {0} ед. Разгрузи меня и скажи «вернись за вещами».",
                "There is nowhere to unload (no permitted chest, or it is full): {0} units stay in the grave. Unload me and say \"go back for your things\"."),
            new Entry("death.rec.trip.limit",
                "За {0} походов всё не унёс: в могиле осталось {1} ед. Дальше только по твоему слову «вернись за вещами».",
                "In {0} trips I could not carry everything: {1} units stay in the grave. From here on only on your word \"go back for your things\"."),
            new Entry("death.kit.taking",
                "Перед походом к могиле беру из разрешённых сундуков: {0}.",
                "Before going to the grave I take from the permitted chests: {0}."),
            new Entry("death.kit.took", "Снарядился из сундуков: {0}.", "Equipped from the chests: {0}."),
            new Entry("death.kit.none",
                "В разрешённых сундуках нет запасного оружия и еды для похода к могиле: иду как есть.",
                "The permitted chests hold no spare weapon or food for the trip to the grave: I go as I am."),
            new Entry("death.loot.took", "Подобрал добычу охоты, оставленную при гибели: {0}.", "Picked up the hunt loot left when I died: {0}."),
            new Entry("death.loot.report",
                "Добыча охоты осталась лежать ({0} мест): {1}. Её подберёт следующая охота или ты.",
                "Hunt loot was left lying ({0} places): {1}. The next hunt or you will pick it up."),
            new Entry("death.loot.despawn",
                "Со смерти прошло больше часа: брошенные вещи могли исчезнуть (они не исчезают только рядом с игроком или в базе).",
                "More than an hour has passed since the death: things left lying may be gone (they stay only near a player or inside a base)."),
            new Entry("death.outcome.recovered", "Вернул: {0}.", "Brought back: {0}."),
            new Entry("death.outcome.left", "Ещё в могиле: {0} (точка {1}/{2}, отмечена на карте).", "Still in the grave: {0} (at {1}/{2}, marked on the map)."),
            new Entry("death.outcome.lost", "Потеряно: {0}, их забрали или они исчезли.", "Lost: {0}, somebody took them or they vanished."),
            new Entry("death.outcome.pin_gone", "Отметка могилы снята с карты.", "The grave pin is removed from the map."),
            new Entry("death.outcome.carried", "В могиле: {0}.", "In the grave: {0}."),
            new Entry("death.outcome.more", "ещё {0}", "{0} more"),
            new Entry("death.skill.lower",
                "Смерть стоила навыков, как у игрока: каждый навык снижен на {0}%.",
                "The death cost skills, as for a player: every skill is lowered by {0}%."),
            new Entry("death.skill.soft",
                "Навыки не снизились: прошлая смерть была {0} с назад, как «Без потери навыков» у игрока.",
                "No skills were lost: the previous death was {0} s ago, like the player's \"No skill drain\"."),
            new Entry("death.skill.reset",
                "В этом мире смерть обнуляет навыки, как у игрока: навыки сброшены.",
                "In this world a death resets the skills, as for a player: the skills are cleared."),
            new Entry("death.skill.kept",
                "Смерть не стоила мне навыков: все навыки сохранены.",
                "The death cost me no skills: every skill is kept."),
            new Entry("death.skill.unknown",
                "Цену смерти для навыков рассчитать не удалось: навыки оставлены без изменений.",
                "The skill cost of the death could not be computed: the skills are left unchanged.")
        };

        /// <summary>
        /// Built once, when the type initializes, and read by Ru and En. It must stay declared
        /// below All: if Index came first, Build would iterate a still-null All and the type would
        /// fail to initialize. The dictionary is a snapshot, so replacing an element of the All
        /// array later changes what All shows but not what lookups return.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index = Build();
    }
}
