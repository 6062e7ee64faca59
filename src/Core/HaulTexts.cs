/*
 * Keeps a fixed table of keyed Russian and English phrases for chest trips, builds an ordinal key
 * lookup from it once, and formats the chosen language's template with invariant-culture
 * placeholders. Helpers map refusal and trigger values to keys and render item lists as "name
 * ×count" joined by commas. They also check whether a reply is exactly the one-item
 * order-acceptance phrase, and compose a one-line trip result from a HaulRun record. Summary gets
 * its templates through a caller-supplied delegate, so the caller picks the language, and
 * ReasonKey turns fixed English reason strings into the catalog keys Summary uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Каталог русских и английских фраз ходки к сундуку. Шаблоны
    /// нумерованы {0}..{n}; по ключу выдаётся русский или английский текст.
    /// </summary>
    public static class HaulTexts
    {
        /// <summary>
        /// Immutable triple of a lookup key and its two language templates; the key must be unique
        /// across All because Index is built with ToDictionary.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// Placeholder counts here must match the arguments callers pass: for example,
        /// haul.result.partial receives five values from Summary for {0}..{4}. The haul.refuse.*
        /// keys are reached through RefusalKey, so each must equal "haul.refuse." plus a lowercased
        /// HaulRefusal member name.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            // ─────────── ходка к сундуку ───────────
            new Entry("haul.order.accepted", "Иду в сундук: понесу {0}. Груз остаётся у меня, пока перенос не подтверждён.", "Heading to the chest with {0}. The load stays with me until the transfer is confirmed."),
            new Entry("haul.auto.accepted", "Ходка к сундуку ({0}): {1}. Потом вернусь к работе.", "Hauling to the chest ({0}): {1}. Then I go back to work."),
            new Entry("haul.trigger.overload", "рюкзак переполнен", "pack is full"),
            new Entry("haul.trigger.quota", "норма набрана", "quota reached"),
            new Entry("haul.trigger.ordered", "по твоему приказу", "as ordered"),
            new Entry("haul.permission.on", "Хорошо: при перегрузе или выполненной норме сам отнесу добытое в разрешённый сундук и вернусь. Не больше {0} ходок за одно поручение.", "Fine: when overloaded or when the quota is done I will carry the gathered load to a permitted chest and come back. At most {0} trips per task."),
            new Entry("haul.permission.off", "Хорошо: сам не хожу к сундуку. Скажи «отнеси собранное в сундук», когда нужно.", "Fine: I will not go to a chest on my own. Say \"carry the gathered load to the chest\" when you want it."),
            new Entry("haul.status.idle", "Ходки нет. Автоматические ходки: {0}. По этому поручению ходок {1} из {2}.", "No trip now. Automatic trips: {0}. Trips for this task: {1} of {2}."),
            new Entry("haul.status.active", "Ходка: {0}; перенесено подтверждённо {1} из {2}. Груз остаётся у меня, пока я не проверю, что вещи действительно в сундуке.", "Trip: {0}; confirmed moved {1} of {2}. The load stays with me until the Economy confirms the transfer."),
            new Entry("haul.status.last", "Последняя ходка: {0}", "Last trip: {0}"),
            new Entry("haul.on", "разрешены", "allowed"),
            new Entry("haul.off", "запрещены", "not allowed"),
            new Entry("haul.phase.unloading", "иду к сундуку и складываю", "walking to the chest and unloading"),
            new Entry("haul.phase.returning", "возвращаюсь к месту работы", "returning to the work place"),
            new Entry("haul.offer", "Перегруз: могу отнести добытое ({0}) в разрешённый сундук. Скажи «отнеси собранное в сундук» или разреши ходки: «разрешаю относить собранное сам».", "Overloaded: I can carry the gathered load ({0}) to a permitted chest. Say \"carry the gathered load to the chest\" or allow trips: \"you may carry the gathered load yourself\"."),
            new Entry("haul.result.delivered", "отнёс {0} в сундук: из рюкзака ушло {1}, в сундуке прибавилось столько же, всё сошлось", "carried {0} to the chest: {1} left my pack and the same arrived in the chest, it all adds up"),
            new Entry("haul.result.partial", "отнёс {0} из {1} ({2}); остальное ({3}) осталось у меня: {4}", "carried {0} of {1} ({2}); the rest ({3}) stays with me: {4}"),
            new Entry("haul.result.nothing", "ничего не отнёс: {0}. Весь груз остался у меня", "carried nothing: {0}. The whole load stays with me"),
            new Entry("haul.result.aborted", "ходка прервана ({0}); отнесено {1} из {2}, остальное у меня", "trip interrupted ({0}); carried {1} of {2}, the rest stays with me"),
            new Entry("haul.result.timed_out", "ходка не уложилась во время ({0}); отнесено {1} из {2}, остальное у меня", "trip ran out of time ({0}); carried {1} of {2}, the rest stays with me"),
            new Entry("haul.result.inconsistent", "счёт не сошёлся ({0}): из рюкзака ушло {1}, а в сундуке прибавилось {2}. Ходки остановил, пока ты не проверишь", "the count does not add up ({0}): {1} left my pack but {2} arrived in the chest. I stopped the trips until you check"),
            new Entry("haul.result.returned", "вернулся к месту работы", "back at the work place"),
            new Entry("haul.result.not_returned", "к месту работы вернуться не успел", "did not get back to the work place in time"),
            new Entry("haul.memory", "Отнёс в разрешённый сундук {0} (ходка: {1}); подтверждено проверкой моего рюкзака и сундука.", "Carried {0} to a permitted chest (trip: {1}); confirmed by checking my pack and the chest."),
            // отказы
            new Entry("haul.refuse.notready", "хозяйство или учёт вещей пока не готовы", "the storage module or the inventory journal is not ready"),
            new Entry("haul.refuse.danger", "рядом опасность или мне нужно восстановиться", "there is danger nearby or I need to recover"),
            new Entry("haul.refuse.wrongmode", "в этом режиме ходку не начинаю (стройка, разведка, отступление или хозяйственное поручение)", "I do not start a trip in this mode (building, scouting, retreat or a storage task)"),
            new Entry("haul.refuse.busy", "хозяйство занято другим поручением; сначала его нужно завершить или отменить", "the storage module is busy with another task; finish or cancel it first"),
            new Entry("haul.refuse.chainactive", "идёт цепочка изготовления: материалы в рюкзаке защищены", "a crafting chain is running: the materials in my pack are protected"),
            new Entry("haul.refuse.forbidden", "автоматические ходки не разрешены", "automatic trips are not allowed"),
            new Entry("haul.refuse.notneeded", "пока нет ни перегруза, ни выполненной нормы", "there is neither an overload nor a finished quota yet"),
            new Entry("haul.refuse.tripbudget", "исчерпан предел ходок за это поручение ({0})", "the trip limit for this task is spent ({0})"),
            new Entry("haul.refuse.noprogress", "после прошлой ходки я ничего нового не добыл: цикл «добыть—отнести» не повторяю", "I gathered nothing new since the last trip: no gather-carry loop"),
            new Entry("haul.refuse.cooldown", "после прошлой попытки ходка отложена на короткое время", "the last attempt put the trip on a short hold"),
            new Entry("haul.refuse.faulted", "прошлая сверка не сошлась: автоматические ходки остановлены до приказа", "the last check did not add up: automatic trips are stopped until you order one"),
            new Entry("haul.refuse.nocargo", "нечего относить: добытого в этом поручении у меня нет (еда, оружие, инструмент и экипировка остаются)", "nothing to carry: I hold nothing gathered by this task (food, weapons, tools and worn gear stay)"),
            new Entry("haul.refuse.nochest", "нет разрешённого сундука: нужен сундук с правом «складывать» и подходящим предметом в списке, наблюдаемый и свободный", "no permitted chest: I need a chest with the deposit right and the item on its list, observed and free"),
            new Entry("haul.refuse.chestfull", "разрешённые сундуки заполнены", "the permitted chests are full"),
            new Entry("haul.refuse.toofar", "разрешённый сундук дальше {0} м", "the permitted chest is farther than {0} m"),
            new Entry("haul.refuse.active", "ходка уже идёт", "a trip is already under way"),
            // причины возврата
            new Entry("haul.reason.time", "время ходки вышло", "trip time ran out"),
            new Entry("haul.reason.command", "пришла другая команда", "another command arrived"),
            new Entry("haul.reason.danger", "рядом опасность", "danger nearby"),
            new Entry("haul.reason.no_space", "в сундуке нет места", "no space in the chest"),
            new Entry("haul.reason.chest_full", "сундук заполнился", "the chest filled up"),
            new Entry("haul.reason.mismatch", "расхождение при проверке", "check mismatch"),
        };

        /// <summary>
        /// Built during type initialization, after All because static field initializers run in
        /// textual order; declaring it above All would make it read a null array. A duplicate key
        /// throws here and makes the whole class unusable, and the ordinal comparer makes keys
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index = All.ToDictionary(e => e.Key, StringComparer.Ordinal);

        /// <summary>Ищет запись каталога по ключу.</summary>
        public static bool TryGet(string key, out Entry entry) => Index.TryGetValue(key, out entry);

        /// <summary>
        /// Derives the key from the enum name with invariant lowercasing, so a member named
        /// TripBudget would yield "haul.refuse.tripbudget"; an unnamed numeric value yields digits
        /// and a key that Ru and En return unchanged.
        /// </summary>
        public static string RefusalKey(HaulRefusal refusal)
        {
            return "haul.refuse." + refusal.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Only QuotaComplete and Overload have their own phrases; every other value, including any
        /// unnamed one, reads as an ordered trip.
        /// </summary>
        public static string TriggerKey(HaulTrigger trigger)
        {
            switch (trigger)
            {
                case HaulTrigger.QuotaComplete: return "haul.trigger.quota";
                case HaulTrigger.Overload: return "haul.trigger.overload";
                default: return "haul.trigger.ordered";
            }
        }

        /// <summary>
        /// An unknown key comes back as the key itself, unformatted, instead of throwing; a known
        /// template is formatted with invariant culture, and string.Format throws if the template
        /// names an index beyond the supplied args.
        /// </summary>
        public static string Ru(string key, params object[] args)
        {
            if (!Index.TryGetValue(key, out var e)) return key;
            return string.Format(CultureInfo.InvariantCulture, e.Ru, args);
        }

        /// <summary>
        /// Same lookup and fallback as Ru, using the English template: En("haul.refuse.toofar", 60)
        /// gives "the permitted chest is farther than 60 m".
        /// </summary>
        public static string En(string key, params object[] args)
        {
            if (!Index.TryGetValue(key, out var e)) return key;
            return string.Format(CultureInfo.InvariantCulture, e.En, args);
        }

        /// <summary>Подпись состава груза для реплики: «имя ×число, имя ×число».</summary>
        public static string CargoLine(IEnumerable<HaulCargo> cargo, Func<string, string> name = null)
        {
            // Without a name delegate the raw prefab is shown; cargo Wood 12 and Stone 5 gives
            // "Wood ×12, Stone ×5", and an empty sequence gives an empty string.
            return string.Join(", ", cargo.Select(c =>
                (name == null ? c.Prefab : name(c.Prefab)) + " ×" + c.Units.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Подпись фактически перенесенного по префабам.</summary>
        public static string MovedLine(IEnumerable<KeyValuePair<string, int>> moved, Func<string, string> name = null)
        {
            // Same format as CargoLine over prefab/count pairs; the output order follows the
            // enumeration order of moved.
            return string.Join(", ", moved.Select(m =>
                (name == null ? m.Key : name(m.Key)) + " ×" + m.Value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Проверяет, что ответ — ровно фраза принятия поручения
        /// («haul.order.accepted») на русском или английском, с подставленным
        /// грузом из одного предмета и его количества.
        /// </summary>
        public static bool IsOrderAcceptance(string reply, string spokenName, int units)
        {
            // An empty reply or name, or a non-positive count, can never equal a filled acceptance
            // phrase.
            if (string.IsNullOrEmpty(reply) || string.IsNullOrEmpty(spokenName) || units <= 0) return false;
            // The indexer throws if this key is ever removed from All.
            var entry = Index["haul.order.accepted"];
            // Built without a name delegate, so spokenName must already be the exact text that was
            // put in the reply; one item gives for example "Wood ×12".
            var target = CargoLine(new[] { new HaulCargo { Prefab = spokenName, Units = units } });
            // Russian first, then English; a match in either language is enough.
            foreach (var template in new[] { entry.Ru, entry.En })
            {
                // Only the first {0} splits the template; a template without it is skipped.
                var marker = template.IndexOf("{0}", StringComparison.Ordinal);
                if (marker < 0) continue;
                // Head and tail are compared as raw template text, so this works only while the
                // template has no other placeholders or doubled braces.
                var head = template.Substring(0, marker);
                // The 3 skips the literal "{0}" itself.
                var tail = template.Substring(marker + 3);
                // Checking the total length first guarantees that head and tail cannot overlap in
                // the reply and that the middle span is exactly as long as the target.
                if (reply.Length != head.Length + target.Length + tail.Length) continue;
                if (!reply.StartsWith(head, StringComparison.Ordinal)) continue;
                if (!reply.EndsWith(tail, StringComparison.Ordinal)) continue;
                // Compares the middle span, starting right after head, with the cargo text; for
                // English that is "Heading to the chest with " + "Wood ×12" + the fixed tail.
                if (string.CompareOrdinal(reply, head.Length, target, 0, target.Length) != 0) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Итог ходки одной фразой; все цифры берутся из записи ходки,
        /// ни одна не дописывается.
        /// </summary>
        public static string Summary(HaulRun run, Func<string, string> template, Func<string, string> name = null)
        {
            // Fills a template fetched through the caller's delegate, so Summary works in
            // whichever language that delegate returns.
            string Fill(string key, params object[] args)
                => string.Format(CultureInfo.InvariantCulture, template(key), args);

            // Planned and Moved are totals from the run record; Partial also reports their
            // difference as the remainder.
            var planned = run.Planned;
            var moved = run.Moved;
            // A recognised English reason is replaced by catalog text; otherwise the raw reason is
            // shown, or "-" when it is null or empty.
            var reasonKey = ReasonKey(run.Reason);
            var reason = reasonKey.Length > 0 ? template(reasonKey)
                : string.IsNullOrEmpty(run.Reason) ? "-" : run.Reason;
            // Возврат к работе — отдельный шаг итога: нехватка его времени
            // не превращает уже подтвержденную доставку в «прервали».
            // Ходка по исчерпанному времени не возвращалась вовсе: фраза
            // о возврате к ней не добавляется.
            var afterwork = run.Plan.ReturnNeeded && run.Outcome != HaulOutcome.TimedOut
                ? "; " + Fill(run.Returned ? "haul.result.returned" : "haul.result.not_returned")
                : "";
            // Per-prefab list of what actually moved, named through the optional delegate.
            var mv = MovedLine(run.MovedByPrefab(), name);
            switch (run.Outcome)
            {
                // {0} is the item list and {1} the total moved, so both figures come from the same
                // run.
                case HaulOutcome.Delivered: return Fill("haul.result.delivered", mv, moved) + afterwork + ".";
                // With 20 planned and 12 moved this reads "carried 12 of 20 (Wood ×12); the rest
                // (8) stays with me: <reason>", followed by the return phrase and a period.
                case HaulOutcome.Partial: return Fill("haul.result.partial", moved, planned, mv, planned - moved, reason) + afterwork + ".";
                // Only the reason is reported, because no count is meaningful when nothing moved.
                case HaulOutcome.Nothing: return Fill("haul.result.nothing", reason) + afterwork + ".";
                case HaulOutcome.TimedOut: return Fill("haul.result.timed_out", reason, moved, planned) + ".";
                case HaulOutcome.Inconsistent:
                    // Sums only positive per-leg deltas, so legs with NpcDelta 5 and -2 give 5;
                    // unlike Delivered, Partial and Nothing, this phrase gets no return clause.
                    var npcDrop = run.Legs.Sum(l => Math.Max(0, l.NpcDelta));
                    var chestGain = run.Legs.Sum(l => Math.Max(0, l.ChestDelta));
                    return Fill("haul.result.inconsistent", reason, npcDrop, chestGain) + ".";
                // Covers Aborted and any outcome not listed above, reporting the reason with moved
                // and planned counts.
                default: return Fill("haul.result.aborted", reason, moved, planned) + ".";
            }
        }

        /// <summary>Переносит причину с английского на ключ каталога.</summary>
        public static string ReasonKey(string reason)
        {
            // Matches exact English strings. Two different reasons share the mismatch key, and
            // anything else, null included, returns an empty string, which Summary treats as
            // having no catalog key.
            switch (reason)
            {
                case "trip time budget spent": return "haul.reason.time";
                case "no space": return "haul.reason.no_space";
                case "chest full": return "haul.reason.chest_full";
                case "journal pending beyond grace":
                case "task lost": return "haul.reason.mismatch";
                default: return "";
            }
        }
    }
}
