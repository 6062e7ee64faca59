/*
 * Holds the smeltchain message catalog as paired Russian and English templates keyed by strings
 * such as the ones SmeltChainRules returns. A lookup table is built once from the array. Format
 * picks the template for the requested language and fills its numbered placeholders. Keys that are
 * not in this catalog go to the shared StationTexts formatter, so callers can use one entry point
 * for both catalogs. Everything joins both catalogs so every known text can be listed together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The smeltchain catalog, same fallback rule as StationTexts.Get.
    public static class SmeltChainTexts
    {
        /// <summary>
        /// Each entry is a key, then the Russian template, then the English one, with matching
        /// placeholders. For example, smeltchain.st.resume uses {1} for the count and {0} for the
        /// item in both languages. Keys must be unique here, because the lookup below rejects
        /// duplicates.
        /// </summary>
        public static readonly StationTexts.Entry[] All = new[]
        {
            new StationTexts.Entry("smeltchain.st.plan",
                "Считаю плавку «{0}»: осталось получить {1}.",
                "Planning the smelting of \"{0}\": {1} still to get."),
            new StationTexts.Entry("smeltchain.st.schedule",
                "План плавки «{0}»: {1} ед. за {2} парт., топлива понадобится {3}, примерно {4} с (оценка по скорости печи).",
                "Smelting plan for \"{0}\": {1} units in {2} batches, {3} fuel needed, about {4} s (estimated from the machine's speed)."),
            new StationTexts.Entry("smeltchain.st.smelt",
                "Плавлю «{0}»: готово {1} из {2}. {3}",
                "Smelting \"{0}\": {1} of {2} done. {3}"),
            new StationTexts.Entry("smeltchain.st.fuel",
                "Делаю топливо «{0}» в «{1}»: {2} ед. в работе. {3}",
                "Making the fuel \"{0}\" in the \"{1}\": {2} in work. {3}"),
            new StationTexts.Entry("smeltchain.st.resume",
                "Продолжаю прерванную плавку: в печи ещё ждёт забора {1} ед. «{0}».",
                "Resuming the interrupted smelting: {1} \"{0}\" still wait in the machine to be collected."),
            new StationTexts.Entry("smeltchain.st.full",
                "Жду, пока освободится «{0}»: в ней сейчас {1} ед. (чужая руда или недожатая партия).",
                "Waiting for the \"{0}\" to free up: it holds {1} right now (foreign ore or an unfinished batch)."),
            new StationTexts.Entry("smeltchain.st.fetching",
                "Беру топливо из сундука для плавильни; потом продолжу плавку.",
                "Taking fuel from a chest for the smelter; then I go on with the smelting."),
            new StationTexts.Entry("smeltchain.st.kilnfull",
                "Жду, пока освободится «{0}» для топлива: в ней {1} ед.",
                "Waiting for the \"{0}\" to free up for the fuel: it holds {1}."),
            new StationTexts.Entry("smeltchain.st.retry",
                "Печь не приняла задание ({0}): пробую ещё раз.",
                "The machine did not take the job ({0}): trying once more."),
            new StationTexts.Entry("smeltchain.st.danger",
                "Новая партия не начинается: рядом опасность. Уже идущая плавка продолжается сама.",
                "No new batch starts: danger is near. A smelting already running goes on by itself."),
            new StationTexts.Entry("smeltchain.done",
                "Выплавил «{0}»: {1} из {2} (подтверждено подобранным); сейчас в рюкзаке {3}.",
                "Smelted \"{0}\": {1} of {2} (confirmed by what was picked up); {3} in my pack right now."),
            new StationTexts.Entry("smeltchain.block.owner",
                "Плавка недоступна: тело сейчас не моё (владение, готовое состояние, командир).",
                "Smelting is unavailable: the body is not mine right now (ownership, ready state, commander)."),
            new StationTexts.Entry("smeltchain.block.journal",
                "Плавка ждёт: рюкзак удерживает незавершённая запись прежней плавки, сначала её нужно свести.",
                "Smelting waits: an unfinished entry of an earlier smelting holds my pack, it has to be settled first."),
            new StationTexts.Entry("smeltchain.block.budget",
                "Время на плавку вышло: уже подобранное сохранено, продолжу, когда время вернут.",
                "The smelting time is spent: what was already picked up is kept, I continue when time is granted again."),
            new StationTexts.Entry("smeltchain.block.notsaved",
                "Запись плавки не подтвердилась сохранением: новую партию не начинаю.",
                "The smelting record was not confirmed by a save: I do not start a new batch."),
            new StationTexts.Entry("smeltchain.block.nomachine",
                "Рядом нет загруженной печи, которая выплавляет «{0}». Нужна «{1}»: построю её, если мне разрешат строить, или покажи готовую.",
                "There is no loaded machine nearby that smelts \"{0}\". I need a \"{1}\": I will build it if I may build, or show me a ready one."),
            new StationTexts.Entry("smeltchain.block.ore",
                "Для «{0}» больше нет сырья «{1}»: нужно ещё {2}. Принесу его через цепочку или положи мне в рюкзак.",
                "No more \"{1}\" to make \"{0}\": {2} more are needed. I will fetch them through the chain or put them in my pack."),
            new StationTexts.Entry("smeltchain.block.fuel",
                "Печи для «{0}» нужно топливо «{1}»: не хватает {2}, а делать его здесь негде. Принеси топливо или построй угольную печь.",
                "The machine making \"{0}\" needs the fuel \"{1}\": {2} are missing and nothing here makes it. Bring fuel or build a kiln."),
            new StationTexts.Entry("smeltchain.block.kilninput",
                "Топливо «{0}» делают из «{1}»: не хватает {2} ед. сырья для угольной печи.",
                "The fuel \"{0}\" is made from \"{1}\": {2} units of that material are missing for the kiln."),
            new StationTexts.Entry("smeltchain.block.occupied",
                "Печь «{0}» долго занята чужим: не могу начать партию, остановился.",
                "The machine \"{0}\" stays occupied by something else for long: I cannot start a batch, stopped."),
            new StationTexts.Entry("smeltchain.block.progress",
                "Плавки подряд ничего не дали ({0}): остановился, чтобы не гонять одно и то же.",
                "Smelting batches in a row gave nothing ({0}): stopped so as not to repeat the same thing."),
            new StationTexts.Entry("smeltchain.block.jobs",
                "Для этой плавки уже сделано слишком много заходов: остановился, продолжу по новому поручению.",
                "Too many trips were already made for this smelting: stopped, I continue on a new order."),
            new StationTexts.Entry("smeltchain.block.unsupported",
                "Эту печь я не обслуживаю (ветряк, нестандартная или не плавит такое).",
                "I do not operate this machine (windmill, nonstandard or it does not smelt that)."),
            new StationTexts.Entry("smeltchain.block.lost",
                "Печь пропала, выгружена или недоступна: не могу забрать результат. Подойди к ней и скажи «продолжай».",
                "The machine is gone, unloaded or unreachable: I cannot collect the result. Come to it and say \"continue\"."),
            new StationTexts.Entry("smeltchain.block.ward",
                "Печь стоит в чужой защищённой зоне: я не вправе ей пользоваться.",
                "The machine stands in somebody else's protected area: I may not use it."),
            new StationTexts.Entry("smeltchain.block.roof",
                "Печи нужна крыша: под открытым небом она не работает. Построй крышу над ней.",
                "The machine needs a roof: it does not work in the open. Build a roof over it."),
            new StationTexts.Entry("smeltchain.block.smoke",
                "Дымоход печи заблокирован: расчисти место над ней.",
                "The machine's smoke outlet is blocked: clear the space above it."),
            new StationTexts.Entry("smeltchain.block.noroom",
                "В рюкзаке нет места или веса для готового: разгрузи меня или скажи, куда сложить.",
                "My pack has no room or weight for the products: unload me or tell me where to put them."),
            new StationTexts.Entry("smeltchain.block.away",
                "Командир недоступен: плавку не продолжаю.",
                "The commander is unavailable: I do not continue the smelting."),
            new StationTexts.Entry("smeltchain.block.command",
                "Пришла другая команда: плавка остановлена, готовое сохранено.",
                "Another command arrived: smelting stopped, what is ready is kept."),
            new StationTexts.Entry("smeltchain.block.unverified",
                "Плавка остановлена: результат не подтвердился по рюкзаку, ничего не засчитываю.",
                "Smelting stopped: the result was not confirmed by my pack, I count nothing."),
        };

        /// <summary>
        /// Must stay declared after All. Static fields initialize in text order, so moving this
        /// line above All would run ToDictionary on null. A duplicate key throws while the class
        /// initializes, which makes every member of SmeltChainTexts unusable. The ordinal comparer
        /// makes keys exact and case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, StationTexts.Entry> ByKey =
            All.ToDictionary(e => e.Key, e => e, StringComparer.Ordinal);

        public static bool TryGet(string key, out StationTexts.Entry entry)
        {
            // A null key is looked up as the empty string, which no entry uses. The call therefore
            // returns false instead of throwing from the dictionary.
            return ByKey.TryGetValue(key ?? "", out entry);
        }

        /// <summary>
        /// With russian true the Ru template is used, otherwise En. Surplus args are ignored by
        /// string.Format. Example: key smeltchain.st.smelt with args ("Iron", 3, 10, "") in English
        /// gives Smelting "Iron": 3 of 10 done. followed by a trailing space.
        /// </summary>
        public static string Format(string key, bool russian, params object[] args)
        {
            StationTexts.Entry entry;
            if (!TryGet(key, out entry))
            {
                // Unknown keys, including null, are not answered here. What comes back is whatever
                // the shared catalog's formatter produces for that key.
                return StationTexts.Format(key, russian, args);
            }
            string template = russian ? entry.Ru : entry.En;
            try
            {
                // The invariant culture makes numbers format the same on any machine, so the
                // estimate 12.5 in smeltchain.st.schedule is written with a dot. A null args array
                // is replaced by an empty one, so a template without placeholders still formats.
                return string.Format(CultureInfo.InvariantCulture, template, args ?? Array.Empty<object>());
            }
            catch (FormatException)
            {
                // A placeholder beyond the supplied args, or a malformed brace, lands here. The
                // raw template is then shown with its placeholders unfilled instead of the
                // exception reaching the caller.
                return template;
            }
        }

        // Every entry of this catalog and the shared one, for the translation audit.
        public static IEnumerable<StationTexts.Entry> Everything()
        {
            // Shared entries come first, then this catalog's. Nothing is merged, so a key present
            // in both catalogs appears twice in the sequence.
            return StationTexts.All.Concat(All);
        }
    }
}
