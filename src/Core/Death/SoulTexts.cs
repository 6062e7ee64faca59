/*
 * Holds the Russian and English message templates for companion death, tombstone recovery,
 * respawn, kept bodies and the lc_respawn console, and turns a key into its text. The entries live
 * in the All array; a static Index built from it gives exact-key lookup, and any key missing there
 * is passed on to DeathTexts.Ru or DeathTexts.En. FormatRu and FormatEn fill the numbered
 * placeholders using the invariant culture and return the unfilled template when the arguments do
 * not fit it. No setup call is needed: the index is built once, when the type is first
 * initialized.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// C-Soul b1: тексты смерти и возвращения души в новом теле.
    /// Ключи, которых здесь нет, берутся из DeathTexts.
    /// </summary>
    public static class SoulTexts
    {
        /// <summary>Индекс собственных строк по ключу.</summary>
        private static Dictionary<string, DeathTexts.Entry> Build()
        {
            // Ordinal comparison means keys match only byte-for-byte: "Soul.console.on" does not
            // find "soul.console.on", and the result does not depend on the current culture.
            var index = new Dictionary<string, DeathTexts.Entry>(StringComparer.Ordinal);
            // Add, unlike the indexer, throws on a repeated key, so two entries with the same key
            // in All make the type initializer fail and every later use of SoulTexts throws
            // TypeInitializationException. This loop also reads All, which is only filled because
            // All is declared above Index: static field initializers run in text order, so moving
            // Index above All would make Build see a null array.
            foreach (var e in All) index.Add(e.Key, e);
            // The returned dictionary is held by the private Index field and never changed after
            // this point, so lookups need no locking.
            return index;
        }

        /// <summary>
        /// Only this class's own entries are checked; a key that exists only in DeathTexts gives
        /// false here even though Ru and En still return text for it.
        /// </summary>
        public static bool Has(string key) { return Index.ContainsKey(key); }

        /// <summary>
        /// An own entry wins over a DeathTexts entry with the same key, so a key can be given new
        /// wording here without touching DeathTexts. A null key makes TryGetValue throw
        /// ArgumentNullException before any fallback is tried.
        /// </summary>
        public static string Ru(string key) { return Index.TryGetValue(key, out var e) ? e.Ru : DeathTexts.Ru(key); }
        /// <summary>
        /// Same lookup as Ru, with the same precedence: own entry first, DeathTexts.En only when
        /// the key is absent from Index.
        /// </summary>
        public static string En(string key) { return Index.TryGetValue(key, out var e) ? e.En : DeathTexts.En(key); }
        /// <summary>
        /// The invariant culture keeps numbers such as 12.5 written with a dot whatever the
        /// player's locale. A null args array is swapped for an empty one. When a template asks for
        /// more arguments than given, string.Format throws FormatException and the raw template
        /// comes back: for example "soul.console.soul" uses {0} to {4}, so calling it with four
        /// arguments returns the text with its braces still in it instead of crashing the caller.
        /// </summary>
        public static string FormatRu(string key, params object[] args) { try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, Ru(key), args ?? Array.Empty<object>()); } catch (FormatException) { return Ru(key); } }
        /// <summary>
        /// English twin of FormatRu, with the same invariant culture, the same null handling and
        /// the same return of the raw template on a FormatException; extra arguments beyond the
        /// highest placeholder are simply ignored by string.Format.
        /// </summary>
        public static string FormatEn(string key, params object[] args) { try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, En(key), args ?? Array.Empty<object>()); } catch (FormatException) { return En(key); } }

        /// <summary>
        /// Each entry pairs a key with a Russian and an English template, and both sides of an
        /// entry use the same placeholder numbers, so one argument list serves both languages. The
        /// order of arguments follows the numbers, not the reading order: in "soul.hold.kept" the
        /// reason is {0} while the coordinates are {1} and {2}, so callers pass the reason first.
        /// In "death.where.grave" {0} is the unit count and {1} the stack count. Keys must stay
        /// unique across this array, or initialization fails.
        /// </summary>
        public static readonly DeathTexts.Entry[] All =
        {
            // --- гибель и могила ---
            new DeathTexts.Entry("death.notice.grave",
                "Напарник погиб в точке {0}/{1}. Его вещи ({2} шт.) лежат в могиле на месте гибели: "
              + "она не пропадёт сама, и забрать вещи можно и самому. Новое тело вернётся по плану.",
                "The companion died at {0}/{1}. Its things ({2} stacks) lie in a tombstone where it fell: "
              + "it will not vanish by itself and you can collect them too. A new body will come back as planned."),
            new DeathTexts.Entry("death.fact.items_grave",
                "Всё, что я нёс ({0} шт.), лежит в могиле на месте гибели; второй копии у меня нет.",
                "Everything I carried ({0} stacks) lies in a tombstone where I fell; there is no second copy."),
            new DeathTexts.Entry("death.where.grave",
                "Не возвращено {0} ед. (стопок: {1}); они лежат в могиле у этой точки. Схожу за ними сам, когда это безопасно, либо скажи «вернись за вещами».",
                "{0} units from {1} stacks are not back yet; they lie in a tombstone at that spot. I will fetch them myself when it is safe, or say \"go back for my things\"."),
            // --- возвращение вещей ---
            new DeathTexts.Entry("death.rec.escort_repeat",
                "Это место уже не раз убивало меня: один я туда не пойду. Пойдём вместе, скажи «иди за мной и собирай».",
                "This place has killed me more than once: I will not go there alone. Let us go together, say \"follow me and gather\"."),
            new DeathTexts.Entry("death.rec.status.take", "Открываю могилу и забираю свои вещи: {0}/{1} ед.", "Opening the tombstone and taking my things: {0}/{1} units"),
            new DeathTexts.Entry("death.rec.reason.grave", "могила занята или закрыта", "the tombstone is in use or closed"),
            // --- возрождение ---
            new DeathTexts.Entry("soul.respawn.scheduled",
                "Напарник вернётся через {0} сек: новое тело; память, навыки и права прежние, рюкзак пуст.",
                "The companion will be back in {0} s: a new body with the same memory, skills and rights and an empty pack."),
            new DeathTexts.Entry("soul.respawn.suspended",
                "Напарник погиб {0} раз подряд, автоматическое возрождение приостановлено. Когда будешь готов, введи в консоли lc_respawn now.",
                "The companion died {0} times in a row and the automatic respawn is suspended. Say lc_respawn now in the console when you are ready."),
            new DeathTexts.Entry("soul.respawn.done.bed",
                "{0} вернулся к жизни у своей кровати. Рюкзак пуст, память, навыки и права при нём.",
                "{0} came back to life at its bed. The pack is empty, memory, skills and rights are intact."),
            new DeathTexts.Entry("soul.respawn.done.home",
                "{0} вернулся к жизни у дома. Рюкзак пуст, память, навыки и права при нём.",
                "{0} came back to life at home. The pack is empty, memory, skills and rights are intact."),
            new DeathTexts.Entry("soul.respawn.done.spawn",
                "{0} вернулся к жизни у твоей кровати. Рюкзак пуст, память, навыки и права при нём.",
                "{0} came back to life at your bed. The pack is empty, memory, skills and rights are intact."),
            new DeathTexts.Entry("soul.respawn.done.near",
                "{0} вернулся к жизни рядом с тобой. Рюкзак пуст, память, навыки и права при нём.",
                "{0} came back to life next to you. The pack is empty, memory, skills and rights are intact."),
            new DeathTexts.Entry("soul.respawn.nosoul",
                "Запись о душе не найдена или повреждена ({0}): тело создано заново, без прежней памяти и навыков.",
                "The soul record was not found or is damaged ({0}): the body was created anew, without the old memory and skills."),
            new DeathTexts.Entry("soul.respawn.partial", "Из прежнего не восстановлено: {0}.", "Not restored from before: {0}."),
            new DeathTexts.Entry("soul.respawn.failed",
                "Новое тело создать не удалось (попыток: {0}). Можно вызвать его командой lc_spawn.",
                "A new body could not be created (attempts: {0}). You can summon one with lc_spawn."),
            new DeathTexts.Entry("soul.respawn.manual",
                "Новое тело уже создано вручную: автоматическое возрождение отменено.",
                "A new body was already summoned by hand: the automatic respawn is cancelled."),

            // --- автовозврат и возврат к цели ---
            new DeathTexts.Entry("soul.auto.start",
                "Иду за своими вещами к могиле в точке {0}/{1} ({2} м): риск низкий, пойду сам. Результат подтвержу по тому, что реально заберу.",
                "Going for my things at the tombstone at {0}/{1} ({2} m): the risk is low, so I go on my own. I will confirm the result by what I actually take."),
            new DeathTexts.Entry("soul.auto.ask",
                "Мои вещи лежат в точке {0}/{1} ({2} м), риск {3}: без твоего слова не пойду. Скажи «подтверждаю возврат» либо пойдём вместе.",
                "My things lie at {0}/{1} ({2} m), the risk is {3}: I will not go without your word. Say \"confirm recovery\" or let us go together."),
            new DeathTexts.Entry("soul.auto.decline",
                "Сам за вещами не пойду. {0}", "I will not go for my things alone. {0}"),
            new DeathTexts.Entry("soul.auto.done",
                "Вещи вернулись ко мне: {0}/{1} ед. Надеваю снаряжение.",
                "My things are back with me: {0}/{1} units. Putting the gear on."),
            new DeathTexts.Entry("death.gear.broken",
                "Из того, что было на мне, сломано и не надевается: {0}. Нужен ремонт у верстака.",
                "Part of what I wore is broken and cannot be worn: {0}. It needs a repair at a workbench."),
            new DeathTexts.Entry("soul.auto.retry",
                "Попытка не удалась ({0}). Попробую ещё раз чуть позже.", "The attempt failed ({0}). I will try once more a little later."),
            new DeathTexts.Entry("soul.auto.resume.role",
                "Возвращаюсь к прежней роли: {0}.", "Going back to my earlier role: {0}."),
            new DeathTexts.Entry("soul.auto.resume.campaign",
                "Прерванную цель продолжаю: {0}", "Resuming the interrupted goal: {0}"),
            new DeathTexts.Entry("soul.auto.resume.waits",
                "Задачу «{0}» после смерти сам не продолжаю: она ждёт твоего решения. {1}",
                "After dying I do not resume the task \"{0}\" by myself: it waits for your decision. {1}"),
            new DeathTexts.Entry("soul.auto.resume.report",
                "Прерванное поручение «{0}» продолжить не могу: после смерти я не помню, на чём остановился. Скажи, что делать дальше.",
                "I cannot resume the interrupted job \"{0}\": after dying I do not remember where I left off. Tell me what to do next."),

            // --- консоль lc_respawn ---
            new DeathTexts.Entry("soul.console.usage",
                "lc_respawn [status|now|cancel|on|off|auto|release]: возрождение напарника "
                + "(status показывает душу, могилу, ожидание и удержанное тело; now убирает ожидание; "
                + "cancel отменяет; on/off/auto задают выбор командира; release, затем release confirm "
                + "— крайняя мера для удержанного тела).",
                "lc_respawn [status|now|cancel|on|off|auto|release]: the companion's respawn "
                + "(status shows the soul, the tombstone, the wait and a kept body; now skips the wait; "
                + "cancel cancels; on/off/auto set the commander's choice; release, then release confirm, "
                + "is the last resort for a kept body)."),
            // --- удержанное тело и крайняя мера ---
            new DeathTexts.Entry("soul.hold.kept",
                "Напарник погиб, но тело пока удержано в точке {1}/{2}: {0}. "
                + "Вещи не тронуты, повторяю сам. Подробности: lc_respawn status; крайняя мера: lc_respawn release.",
                "The companion died, but its body is kept for now at {1}/{2}: {0}. "
                + "Its things are untouched and I keep retrying. Details: lc_respawn status; last resort: lc_respawn release."),
            new DeathTexts.Entry("soul.hold.state", "сохранённое состояние не подтверждено ({0})", "the saved state is not confirmed ({0})"),
            new DeathTexts.Entry("soul.hold.incident", "журнал гибели повреждён или не записан", "the death record is damaged or not written"),
            new DeathTexts.Entry("soul.hold.journal", "незавершённая операция с вещами ещё не сверена ({0})", "an unfinished item operation is not reconciled yet ({0})"),
            new DeathTexts.Entry("soul.hold.finishing", "завершаю гибель", "finishing the death"),
            new DeathTexts.Entry("soul.hold.archived",
                "Тело напарника оставлено архивом в точке {0}/{1} вместе с рюкзаком, который не удалось прочитать; ничего не удалено. Душа вернётся в новом теле с пустым рюкзаком.",
                "The companion's body stays as an archive at {0}/{1} together with the pack that could not be read; nothing was deleted. The soul comes back in a new body with an empty pack."),
            new DeathTexts.Entry("soul.hold.archived.noincident",
                "Тело напарника оставлено архивом в точке {0}/{1} вместе с рюкзаком; ничего не удалено. Записи о гибели нет, поэтому новое тело само не появится.",
                "The companion's body stays as an archive at {0}/{1} together with its pack; nothing was deleted. There is no death record, so no new body comes by itself."),
            new DeathTexts.Entry("soul.release.what.journal",
                "рюкзак уйдёт в могилу, как при обычной смерти; отпускаются журналы: {0}. То, что они ещё могли бы вернуть или списать при сверке, не восстановится",
                "the pack goes into the tombstone as in an ordinary death; the journals let go: {0}. Whatever their reconciliation could still have returned or charged is not restored"),
            new DeathTexts.Entry("soul.release.what.archive",
                "рюкзак нельзя надёжно прочитать или сохранить ({0}): тело останется на месте архивом вместе с ним, ничего не удаляется; душа вернётся в новом теле с пустым рюкзаком",
                "the pack cannot be read or saved reliably ({0}): the body stays where it is as an archive together with it, nothing is deleted; the soul comes back in a new body with an empty pack"),
            new DeathTexts.Entry("soul.console.release.offer",
                "Крайняя мера для тела {0}: {1}. Чтобы выполнить, в течение минуты введи lc_respawn release confirm.",
                "Last resort for the body of {0}: {1}. To do it, type lc_respawn release confirm within a minute."),
            new DeathTexts.Entry("soul.console.release.done",
                "Крайняя мера подтверждена для {0}: тело завершает гибель.",
                "Last resort confirmed for {0}: the body finishes its death."),
            new DeathTexts.Entry("soul.console.release.expired",
                "Нет свежего предложения: сначала введи lc_respawn release.",
                "There is no fresh offer: type lc_respawn release first."),
            new DeathTexts.Entry("soul.console.release.none", "Удержанного мёртвого тела нет.", "There is no kept dead body."),
            new DeathTexts.Entry("soul.console.release.archived", "Это тело уже оставлено архивом.", "This body is already an archive."),
            new DeathTexts.Entry("soul.console.release.unloaded",
                "Удержанное тело в точке {0}/{1} не загружено: подойди ближе и повтори.",
                "The kept body at {0}/{1} is not loaded: come closer and repeat."),
            new DeathTexts.Entry("soul.console.held",
                "Удержанное тело {0} в точке {1}/{2}: {3}.", "Kept body of {0} at {1}/{2}: {3}."),
            new DeathTexts.Entry("soul.console.archived",
                "Архив тела {0} в точке {1}/{2}: хранит рюкзак, который не удалось прочитать; ничего не удалено.",
                "Archived body of {0} at {1}/{2}: it keeps the pack that could not be read; nothing was deleted."),
            new DeathTexts.Entry("soul.console.unavailable",
                "Профиль командира сейчас недоступен.", "The commander's character data is unavailable now."),
            new DeathTexts.Entry("soul.console.none",
                "Ожидающего возрождения нет.", "There is no respawn waiting."),
            new DeathTexts.Entry("soul.console.pending",
                "Возрождение для смерти {0}: через {1} с (звено цепочки {2}, состояние {3}).",
                "Respawn for death {0}: in {1} s (chain link {2}, state {3})."),
            new DeathTexts.Entry("soul.console.suspended",
                "Возрождение для смерти {0} приостановлено ({1} смертей подряд): lc_respawn now снимает паузу.",
                "The respawn for death {0} is suspended ({1} deaths in a row): lc_respawn now lifts the pause."),
            new DeathTexts.Entry("soul.console.mode",
                "Выбор командира: {0}; настройка [Death] AutoRespawn: {1}.",
                "Commander's choice: {0}; [Death] AutoRespawn setting: {1}."),
            new DeathTexts.Entry("soul.console.soul",
                "Душа: {0}, ревизия {1}, {2} записей, снимок на мировой секунде {3}{4}.",
                "Soul: {0}, revision {1}, {2} entries, taken at world second {3}{4}."),
            new DeathTexts.Entry("soul.console.nosoul", "Душа: записи нет ({0}).", "Soul: no record ({0})."),
            new DeathTexts.Entry("soul.console.grave",
                "Могила смерти {0}: {1}/{2}, {3} ед. ({4} шт.), состояние {5}.",
                "Tombstone of death {0}: {1}/{2}, {3} units in {4} stacks, state {5}."),
            new DeathTexts.Entry("soul.console.now", "Понял: возрождение без ожидания.", "Understood: respawn without waiting."),
            new DeathTexts.Entry("soul.console.cancelled",
                "Возрождение отменено; новое тело можно вызвать командой lc_spawn.",
                "The respawn is cancelled; a new body can be summoned with lc_spawn."),
            new DeathTexts.Entry("soul.console.on", "Автовозрождение включено командиром.", "The automatic respawn is switched on by the commander."),
            new DeathTexts.Entry("soul.console.off",
                "Автовозрождение выключено командиром: после смерти новое тело создаёт только lc_spawn.",
                "The automatic respawn is switched off by the commander: after a death only lc_spawn creates a new body."),
            new DeathTexts.Entry("soul.console.auto",
                "Автовозрождение снова следует настройке [Death] AutoRespawn.",
                "The automatic respawn follows the [Death] AutoRespawn setting again."),
            new DeathTexts.Entry("soul.choice.config", "по настройке", "by the setting"),
            new DeathTexts.Entry("soul.choice.on", "включено", "on"),
            new DeathTexts.Entry("soul.choice.off", "выключено", "off"),
        };

        /// <summary>
        /// Index must stay below All in this class; its initializer calls Build, which reads All,
        /// and static initializers run in declaration order. Once built, Has, Ru, En, FormatRu and
        /// FormatEn all resolve keys through this one dictionary.
        /// </summary>
        private static readonly Dictionary<string, DeathTexts.Entry> Index = Build();
    }
}
