/*
 * Holds every fixed smelting message as a key with a Russian and an English template, and fills
 * them with invariant-culture formatting so numbers print the same in both languages. All feeds an
 * ordinal dictionary built once when the type loads. Ru, En and TryGet read that dictionary, and
 * an unknown key comes back as the key itself. ReasonKey and PhaseKey build keys by lowercasing
 * enum member names, which ties the entry keys to those names. Summary picks one result or status
 * template from a record's phase and reason and formats it through a template lookup supplied by
 * the caller.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Russian-primary, invariant-formatted structured smelting facts, no free-form model text.</summary>
    public static class SmeltTexts
    {
        /// <summary>
        /// Immutable triple of a key and its two language templates. Its fields are readonly, so a
        /// copy handed out by TryGet cannot alter the table.
        /// </summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Ru and En are composite format strings whose numbered slots are filled from the same
            /// argument list in both languages.
            /// </summary>
            public readonly string Key, Ru, En;
            /// <summary>
            /// Stores the three strings exactly as given; null or empty values are not checked
            /// here.
            /// </summary>
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }
        /// <summary>
        /// Placeholders follow string.Format numbering, so callers must pass at least as many
        /// arguments as the highest slot plus one: smelt.order.accepted takes four and
        /// smelt.status.line takes seven. smelt.wind uses {1} before {0}, so argument order is not
        /// text order. Keys under smelt.reason. and smelt.phase. must equal the lowercased enum
        /// member names that ReasonKey and PhaseKey produce, or the lookup falls back to the bare
        /// key. No template contains literal braces, so none needs escaping.
        /// </summary>
        public static readonly Entry[] All =
        {
            new Entry("smelt.order.accepted", "Принято: расплавлю до {0}× {1} в «{2}» ({3} м от меня). Загрузку, плавку и подбор подтверждаю только по фактическим предметам.", "Understood: I will smelt up to {0}x {1} in the \"{2}\" ({3} m from me). I confirm loading, smelting and pickup only by the items actually moved."),
            new Entry("smelt.resumed", "Продолжаю плавку: уже загружено в печь {0}, подобрано {1}.", "Resuming the smelting: {0} are already in the machine, {1} picked up."),
            new Entry("smelt.cancelled", "Плавка отменена. В печи может остаться {0}× {1}: это остаётся в печи, я их не трогаю; подобранное уже у меня.", "Smelting cancelled. {0}x {1} may remain in the machine: it stays there, I do not touch it; what I picked up is already with me."),
            new Entry("smelt.cancelled.none", "Плавка отменена. В печи ничего моего не осталось.", "Smelting cancelled. Nothing of mine is left in the machine."),
            new Entry("smelt.none_to_cancel", "Нет плавки, которую можно отменить.", "There is no smelting to cancel."),
            new Entry("smelt.none_to_resume", "Нет приостановленной плавки. Скажи «расплавь 10 медной руды», чтобы начать новую.", "There is no suspended smelting. Say \"smelt 10 copper ore\" to start a new one."),
            new Entry("smelt.not_ready", "Плавка сейчас недоступна: нужен живой командир рядом и готовое состояние.", "Smelting is unavailable right now: I need my commander nearby and a ready state."),
            new Entry("smelt.busy", "Плавка уже идёт: скажи «что с плавкой» или «отмени плавку».", "A smelting job is already running: say \"smelting status\" or \"cancel smelting\"."),
            new Entry("smelt.status.none", "Плавки нет.", "No smelting job."),
            new Entry("smelt.status.line", "Плавка: {0}; в печь загружено {1} из {2} запрошенных, подобрано {3}, ожидается ещё {4}; заходов {5} из {6}.", "Smelting: {0}; loaded into the machine {1} of {2} requested, picked up {3}, {4} still expected; trips {5} of {6}."),
            new Entry("smelt.status.last", "Последняя плавка: {0}", "Last smelting: {0}"),
            new Entry("smelt.phase.going", "иду к печи загружать", "walking to the machine to load it"),
            new Entry("smelt.phase.waiting", "жду плавку возле печи", "waiting for the smelting beside the machine"),
            new Entry("smelt.phase.collecting", "забираю готовое", "collecting the products"),
            new Entry("smelt.phase.suspended", "приостановлена", "suspended"),
            new Entry("smelt.phase.done", "завершена", "finished"),
            new Entry("smelt.phase.failed", "остановлена", "stopped"),
            new Entry("smelt.phase.cancelled", "отменена", "cancelled"),
            new Entry("smelt.go", "Иду к печи «{0}»: {1}", "Going to the \"{0}\": {1}"),
            new Entry("smelt.feed.go", "Несу топливо к печи «{0}»: руда в ней есть, а топлива нет.", "Taking fuel to the \"{0}\": it holds ore and has no fuel."),
            new Entry("smelt.feed.loaded", "Подбросил в «{0}» топливо: {1}× {2} (проверено по состоянию печи).", "Added fuel to the \"{0}\": {1}x {2} (verified by the machine's state)."),
            new Entry("smelt.loaded", "Загрузил в «{0}»: {1}× {2} и {3}× {4} топлива (проверено по состоянию печи).", "Loaded into the \"{0}\": {1}x {2} and {3}x {4} fuel (verified by the machine's state)."),
            new Entry("smelt.loaded.nofuel", "Загрузил в «{0}»: {1}× {2} (этой печи топливо не нужно или уже хватало; проверено по состоянию печи).", "Loaded into the \"{0}\": {1}x {2} (this machine needs no fuel or already had enough; verified by the machine's state)."),
            new Entry("smelt.wait.line", "Жду плавку в «{0}»: в очереди {1}, осталось примерно {2} с; топлива {3}.", "Waiting for the smelting in the \"{0}\": {1} queued, about {2} s left; fuel {3}."),
            new Entry("smelt.collect.line", "Забираю готовое у «{0}»: получено {1} из {2} ожидаемых.", "Collecting at the \"{0}\": received {1} of {2} expected."),
            new Entry("smelt.result.done", "Плавка завершена: в печь загружено {0}× {1} (топлива {2}), подобрано {3}× {4}. Количество подтверждено по моему рюкзаку.", "Smelting finished: {0}x {1} loaded (fuel {2}), {3}x {4} picked up. The count is confirmed by my own pack."),
            new Entry("smelt.result.partial", "Плавка завершена частично: загружено {0}× {1}, подобрано {2}× {3} из {4} запрошенных. Причина: {5}", "Smelting finished in part: {0}x {1} loaded, {2}x {3} picked up of {4} requested. Reason: {5}"),
            new Entry("smelt.result.stopped", "Плавка остановлена: загружено {0}× {1}, подобрано {2}× {3}. Причина: {4}", "Smelting stopped: {0}x {1} loaded, {2}x {3} picked up. Reason: {4}"),
            new Entry("smelt.result.suspended", "Плавка приостановлена: загружено {0}× {1}, подобрано {2}× {3}, в печи ещё ожидается {4}. Причина: {5}. Скажи «продолжай плавку».", "Smelting suspended: {0}x {1} loaded, {2}x {3} picked up, {4} still expected in the machine. Reason: {5}. Say \"resume smelting\"."),
            new Entry("smelt.memory", "Расплавил в печи «{0}»: подобрано {1}× {2}; подтверждено сверкой рюкзака.", "Smelted in the \"{0}\": picked up {1}x {2}; confirmed by checking my pack."),
            new Entry("smelt.unknown_ore", "Не нашёл среди того, что плавят печи рядом, предмет «{0}». Назови сырьё так, как оно называется в игре; ничего не запущено.", "I found no item \"{0}\" among what the machines nearby smelt. Say the material the way the game names it; nothing was started."),
            new Entry("smelt.ambiguous", "«{0}» подходит к нескольким материалам: {1}. Скажи точнее; ничего не запущено.", "\"{0}\" matches several materials: {1}. Be more exact; nothing was started."),
            new Entry("smelt.no_smelter", "Рядом (до {0} м) нет загруженной печи, которая плавит это. Построй её рядом или подойди к ней; ничего не запущено.", "There is no loaded machine within {0} m that smelts this. Build one nearby or come to it; nothing was started."),
            new Entry("smelt.no_ore", "У меня в рюкзаке нет «{0}». Положи руду в мой рюкзак или скажи «создай <слиток>»: цепочка возьмёт её из разрешённого сундука.", "I hold no \"{0}\". Put the ore in my pack or say \"craft <bar>\": the chain will take it from a permitted chest."),
            new Entry("smelt.amount", "Для плавки укажи от 1 до {0} единиц; ничего не запущено.", "For smelting give 1 to {0} units; nothing was started."),
            new Entry("smelt.reason.ok", "всё в порядке", "all fine"),
            new Entry("smelt.reason.nothingrequested", "нечего плавить по этому поручению", "nothing left to smelt for this order"),
            new Entry("smelt.reason.notconvertible", "эта печь не плавит такое сырьё", "this machine does not smelt that material"),
            new Entry("smelt.reason.noore", "у меня нет сырья для плавки", "I hold no material to smelt"),
            new Entry("smelt.reason.protectedore", "сырьё защищено резервом базы, его я не трачу", "the material is protected by the base reserve, I do not spend it"),
            new Entry("smelt.reason.nofuel", "нет топлива: печь не работает без него", "no fuel: the machine does not work without it"),
            new Entry("smelt.reason.protectedfuel", "топливо защищено резервом базы, его я не трачу", "the fuel is protected by the base reserve, I do not spend it"),
            new Entry("smelt.reason.smelterfull", "печь заполнена", "the machine is full"),
            new Entry("smelt.reason.fuelfull", "в печи уже максимум топлива", "the machine already holds the maximum fuel"),
            new Entry("smelt.reason.nosmelter", "подходящей загруженной печи рядом нет", "there is no suitable loaded machine nearby"),
            new Entry("smelt.reason.smelterlost", "печь пропала или выгружена из мира, я не могу забрать результат: подойди к ней и скажи «продолжай плавку»", "the machine is gone or unloaded and I cannot collect: come near it and say \"resume smelting\""),
            new Entry("smelt.reason.smelterunsupported", "эту печь я не обслуживаю (ветряк или нестандартная)", "I do not operate this machine (windmill or nonstandard)"),
            new Entry("smelt.reason.smelterforbidden", "печь в чужой защищённой зоне", "the machine is inside somebody else's protected area"),
            new Entry("smelt.reason.smelternotowned", "жду штатного владения печью", "waiting for the stock ownership of the machine"),
            new Entry("smelt.reason.smelterroof", "печи нужна крыша", "the machine needs a roof"),
            new Entry("smelt.reason.smelterblocked", "дымоход печи заблокирован", "the machine's smoke outlet is blocked"),
            new Entry("smelt.reason.tripbudget", "исчерпан предел заходов к печи", "the trip limit to the machine is spent"),
            new Entry("smelt.reason.timebudget", "время поручения вышло", "the order's time budget is spent"),
            new Entry("smelt.reason.waitbudget", "время ожидания плавки вышло", "the smelting wait time ran out"),
            new Entry("smelt.reason.approachstalled", "не удалось подойти к печи или к готовому: путь не продвигается", "I could not get to the machine or to the products: the path makes no progress"),
            new Entry("smelt.reason.combatpriority", "сначала бой", "combat first"),
            new Entry("smelt.reason.inventorybusy", "рюкзак занят незавершённой операцией", "my pack is held by an unfinished operation"),
            new Entry("smelt.reason.commanderaway", "командир недоступен", "the commander is unavailable"),
            new Entry("smelt.reason.command", "пришла другая команда", "another command arrived"),
            new Entry("smelt.reason.cancelled", "отменено командиром", "cancelled by the commander"),
            new Entry("smelt.reason.noroom", "в рюкзаке нет места или веса для готового", "no room or weight for the products in my pack"),
            new Entry("smelt.reason.overweight", "перегруз", "overweight"),
            new Entry("smelt.reason.notsaved", "сохранение имущества не подтвердилось, прежнее состояние восстановлено", "the inventory save was not acknowledged, the previous state was restored"),
            new Entry("smelt.reason.journalheld", "журнал загрузки удержан до сверки", "the loading journal is held until reconciled"),
            new Entry("smelt.reason.loadfailed", "печь не приняла загрузку", "the machine did not take the load"),
            new Entry("smelt.reason.pickupfailed", "подобрать готовое штатно не удалось", "the stock pickup of the products failed"),
            new Entry("smelt.reason.outputmissing", "готового у печи не нашёл", "I found no products at the machine"),
            new Entry("smelt.reason.finished", "всё запрошенное готово", "everything requested is ready"),
            new Entry("smelt.reason.partial", "сделано не всё запрошенное", "not everything requested was made"),
            new Entry("smelt.reason.nojob", "плавки нет", "no smelting job"),
            new Entry("smelt.reason.unreachable", "до печи или до готового нет подтверждённого пути (карта проходимости не построена или путь закрыт)", "there is no confirmed route to the machine or to the products (the walking map is missing or the way is blocked)"),
            new Entry("smelt.reason.reloaded", "мир или мой владелец были перезагружены", "the world or my owner was reloaded"),
            new Entry("smelt.pending_first", "Сначала закончи прошлую плавку: в печи ещё {0}× {1}. Скажи «продолжай плавку» или «отмени плавку».", "Finish the previous smelting first: {0}x {1} are still in the machine. Say \"resume smelting\" or \"cancel smelting\"."),
            new Entry("smelt.no_ore.any", "У меня в рюкзаке нет руды для плавки. Положи руду в мой рюкзак или скажи «создай <слиток>»: цепочка возьмёт её из разрешённого сундука.", "I hold no ore to smelt. Put the ore in my pack or say \"craft <bar>\": the chain will take it from a permitted chest."),
            new Entry("smelt.sweep.done", "Вся руда, которую плавят печи рядом, переплавлена: заданий по материалам — {0}. Всё подобранное у меня в рюкзаке.", "All the ore the machines nearby smelt is done: {0} job(s), one per material. Everything picked up is in my pack."),
            new Entry("smelt.sweep.stopped", "Переплавку всей руды остановил после {0} заданий: {1}", "I stopped smelting all the ore after {0} job(s): {1}"),
            new Entry("smelt.wind", "«{1}» перерабатывает «{0}», а она крутится от ветра: сколько она будет молоть, честно сказать не могу, поэтому сам её не загружаю. Положи сырьё в неё сам или включи [StationProcessing] Enabled — тогда я жду её реальный ход.", "\"{1}\" is processed by the \"{0}\", which turns with the wind: I cannot honestly say how long it will take, so I do not load it myself. Put the material in yourself or enable [StationProcessing] Enabled, then I wait for its real progress."),
            new Entry("smelt.resume.nofuel", "В печи нет топлива, а в ней ещё {0}× {1}: без топлива она не доделает их. Положи в печь {2} вручную, потом скажи «продолжай плавку».", "The machine has no fuel and still holds {0}x {1}: it cannot finish them without fuel. Put {2} into the machine by hand, then say \"resume smelting\".")
        };
        /// <summary>
        /// Index is declared after All, so static initializers run with All already filled; moving
        /// it above All would make it read a null array. Keys compare ordinally, and if a key
        /// appeared twice the later entry would replace the earlier one. Capacity is preset to the
        /// entry count.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index = SmeltTextsIndex(); private static Dictionary<string, Entry> SmeltTextsIndex() { var map = new Dictionary<string, Entry>(All.Length, System.StringComparer.Ordinal); foreach (var e in All) map[e.Key] = e; return map; }
        /// <summary>The entry behind a key.</summary>
        public static bool TryGet(string key, out Entry entry) { return Index.TryGetValue(key, out entry); }
        /// <summary>
        /// Lowercases the member name with the invariant culture: a member named SmelterLost gives
        /// smelt.reason.smelterlost. Renaming a member without renaming its entry makes the text
        /// show the raw key.
        /// </summary>
        public static string ReasonKey(SmeltReason reason) { return "smelt.reason." + reason.ToString().ToLowerInvariant(); }
        /// <summary>
        /// Same scheme for phases: a member named Suspended gives smelt.phase.suspended.
        /// </summary>
        public static string PhaseKey(SmeltPhase phase) { return "smelt.phase." + phase.ToString().ToLowerInvariant(); }
        /// <summary>
        /// Formats the Russian template. A missing key returns the key, but passing too few
        /// arguments for the template throws FormatException here.
        /// </summary>
        public static string Ru(string key, params object[] args) { return Index.TryGetValue(key, out var e) ? string.Format(CultureInfo.InvariantCulture, e.Ru, args) : key; }
        /// <summary>
        /// English counterpart of Ru, with the same missing-key fallback and the same exception
        /// when arguments are too few.
        /// </summary>
        public static string En(string key, params object[] args) { return Index.TryGetValue(key, out var e) ? string.Format(CultureInfo.InvariantCulture, e.En, args) : key; }
        /// <summary>
        /// template maps a key to text in the player's language. A FormatException while filling it
        /// returns that text unformatted, with its placeholders visible, so formatting errors do
        /// not escape Summary. Whatever a missing key yields is decided by template itself.
        /// </summary>
        private static string Safe(string key, object[] args, System.Func<string, string> template) { try { return string.Format(CultureInfo.InvariantCulture, template(key), args); } catch (System.FormatException) { return template(key); } }
        /// <summary>One honest sentence for a finished, stopped or continuing record, in the player's language.</summary>
        public static string Summary(SmeltRecord r, System.Func<string, string> template, System.Func<string, string> name)
        {
            // The reason text is looked up but not formatted, since none of the reason entries has
            // placeholders.
            string reason = template(ReasonKey(r.Reason));
            // name turns the stored item identifiers into the text shown; ore and output are
            // resolved once and reused by every branch.
            string ore = name(r.Ore);
            string output = name(r.Output);
            // The phase alone chooses the template; only Done also looks at Reason.
            switch (r.Phase)
            {
                // A Done record reads as full success only when Reason is Finished. Any other
                // reason, such as Partial, shows the partial line measured against Requested.
                case SmeltPhase.Done:
                    // With Loaded 10, FuelLoaded 5, Received 10 and Reason Finished, the done
                    // template receives 10, ore, 5, 10, output. The partial template receives
                    // Loaded, ore, Received, output, Requested and reason instead, and leaves fuel
                    // out.
                    return r.Reason == SmeltReason.Finished
                        ? Safe("smelt.result.done", new object[] { r.Loaded, ore, r.FuelLoaded, r.Received, output }, template)
                        : Safe("smelt.result.partial", new object[] { r.Loaded, ore, r.Received, output, r.Requested, reason }, template);
                // A suspended record passes Expected into the slot the template labels as still
                // expected in the machine, placed before the reason.
                case SmeltPhase.Suspended:
                    return Safe("smelt.result.suspended", new object[] { r.Loaded, ore, r.Received, output, r.Expected, reason }, template);
                // Failed and Cancelled share one stopped line, which carries neither Requested nor
                // Expected.
                case SmeltPhase.Failed:
                case SmeltPhase.Cancelled:
                    return Safe("smelt.result.stopped", new object[] { r.Loaded, ore, r.Received, output, reason }, template);
                // Any other phase is reported through the live status line, whose first slot is
                // the phase text looked up through PhaseKey.
                default:
                    // Arguments map to slots 0 to 6 in order: phase text, Loaded, Requested,
                    // Received, Expected, Trips, and a trip total passed here as the literal 4.
                    // With Loaded 6, Requested 10, Received 4 and Trips 2, the English line reads
                    // "loaded into the machine 6 of 10 requested, picked up 4", and later "trips 2
                    // of 4".
                    return Safe("smelt.status.line", new object[] { template(PhaseKey(r.Phase)), r.Loaded, r.Requested, r.Received, r.Expected, r.Trips, 4 }, template);
            }
        }
    }
}
