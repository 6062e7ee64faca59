using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // РУССКИ ЯЗЫК / ENGLISH
    // RU: Сухие тексты подготовки к боссу: факты о снаряжении и припасах, без приукрашивания.
    // EN: Words that stay cold and plain: they carry the FACTS about the gear and supplies,
    //  nothing embroidered.
    // RU: ПРАВИЛА ПОСТРОЕНИЯ ТЕКСТА:
    //  1. Имена берутся из игры; здесь только резерв: если игра не дала имя, берется id.
    //  2. Списки короткие: не больше MaximumListed мест, остальное числом «и ещё N», поэтому текст не растет вслепую.
    //  3. Состав собирает СЛОЙ ЛОГИКИ (BossPrepVerdict / BossPrepOrderDecision) и эти тексты его только показывают:
    //     никакой свой подсчет.
    //  4. Без пафоса и обещаний удачи: факт либо совет.
    // EN:
    //  1. Names come from the game; here only a fallback: a missing name falls back to the id.
    //  2. Lists stay short (at most MaximumListed entries, the rest as "and N more") so the text cannot grow without bound.
    //  3. The composition is LOGIC's job (BossPrepVerdict / BossPrepOrderDecision): texts only show it.
    //  4. No fanfare and no promise of luck: a fact or a piece of advice.
    public static class CampaignBossChainPrepTexts
    {
        // RU: Ключ подписи страницы панели.
        // EN: Hub/panel page label key.
        public const string LabelKey = "bossprep.label.table";

        // RU: Сколько мест перечислять, остальное одним числом.
        // EN: How many entries get listed; the rest is folded into one number.
        public const int MaximumListed = 5;

        public static bool TryGet(string key, out CampaignTexts.Entry entry)
        {
            // A null key is looked up as "" instead of throwing.
            return Index.TryGetValue(key ?? "", out entry);
        }

        // RU: Русский текст по ключу, пусто для неизвестного ключа.
        // EN: Russian text for a key, empty for an unknown key.
        public static string Ru(string key)
        {
            return TryGet(key, out CampaignTexts.Entry entry) ? entry.Ru : "";
        }

        // RU: Английский текст по ключу, пусто для неизвестного ключа.
        // EN: English text for a key, empty for an unknown key.
        public static string En(string key)
        {
            return TryGet(key, out CampaignTexts.Entry entry) ? entry.En : "";
        }

        private static string T(Func<string, string> template, string key, params object[] args)
        {
            string text = template(key);
            // A template that asks for more placeholders than args, or has stray braces, throws
            // FormatException. The raw template is returned instead, so the player sees the
            // unfilled text rather than nothing. An unknown key gives an empty template and so an
            // empty result.
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        // RU: Число без хвоста: «120.0» в совете выглядит как сбой.
        // EN: Skill numbers without a tail: "120.0" reads as a bug in advice.
        private static string N(float value)
        {
            // Math.Round uses banker's rounding here: 2.5 gives "2", 3.5 gives "4", 119.6 gives
            // "120".
            return ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        }

        // RU: Имя из игры с резервом (отсутствующее имя = id, не пусто).
        // EN: Game-side name with a fallback (missing name = id, never blank).
        private static string Safe(Func<string, string> name, string id)
        {
            // An empty id returns "" without calling the name function.
            if (string.IsNullOrEmpty(id)) return "";
            try
            {
                // Any exception from the game-side lookup falls back to the id, so one bad name
                // cannot break the whole answer.
                string n = name(id);
                return string.IsNullOrEmpty(n) ? id : n;
            }
            catch (Exception) { return id; }
        }

        // RU: Список предметов короткий: первые MaximumListed «Имя ×N», остальное «и ещё N».
        // EN: Item lists stay short: first MaximumListed as "Name xN", the rest as "and N more".
        public static string ItemList(IEnumerable<KeyValuePair<string, int>> items,
            Func<string, string> template, Func<string, string> name)
        {
            var list = new List<string>();
            int more = 0;
            foreach (KeyValuePair<string, int> item in items)
            {
                if (string.IsNullOrEmpty(item.Key)) continue;
                // Entries past MaximumListed are only counted. With 8 named items the result is
                // five names, then "and 3 more". Keys skipped as empty are neither listed nor
                // counted.
                if (list.Count >= MaximumListed) { more++; continue; }
                // The count is shown only above one, so units of 1, 0 or below print as the bare
                // name.
                list.Add(Safe(name, item.Key) + (item.Value > 1
                    ? " ×" + item.Value.ToString(CultureInfo.InvariantCulture) : ""));
            }
            if (more > 0)
                list.Add(T(template, "bossprep.more", more.ToString(CultureInfo.InvariantCulture)));
            return string.Join(", ", list);
        }

        // RU: То же, из готовых строк списка подготовки (одна строка = предмет × единицы).
        // EN: Same from the prep list's own goal rows (one row = item x units).
        public static string GoalList(IEnumerable<BossPrepGoal> goals,
            Func<string, string> template, Func<string, string> name)
        {
            // A null goal sequence becomes an empty list, because ItemList enumerates its input
            // without a null check.
            return ItemList((goals ?? Enumerable.Empty<BossPrepGoal>()).Select(
                g => new KeyValuePair<string, int>(g.Item, g.Units)), template, name);
        }

        // RU: Советы: навык (имя по ключу), луки, броня.
        // EN: Advice lines: skill (named by key), bows, armor.
        public static string Advice(BossPrepVerdict verdict,
            Func<string, string> template, Func<string, string> name)
        {
            if (verdict == null) return "";
            string boss = CampaignBossChainTexts.Boss(verdict.Boss?.Id, name);
            StringBuilder text = new StringBuilder();
            foreach (BossPrepAdvice advice in verdict.AdviceFacts)
            {
                string key;
                // Advice kinds not listed here add nothing to the text.
                switch (advice.Kind)
                {
                    case BossPrepAdviceKind.Skill:
                        key = "bossprep.skill." + advice.Skill.ToLowerInvariant();
                        // Only skills that have a bossprep.skill.* entry (swords, clubs, axes,
                        // spears) are translated. Any other skill shows its raw name rather than
                        // whatever the template yields for a missing key.
                        string skill = TryGet(key, out _) ? template(key) : advice.Skill;
                        // Argument order follows the template: {0} skill, {1} current value, {2}
                        // boss, {3} target value.
                        text.Append(T(template, "bossprep.advice.skill",
                            skill, N(advice.Have), boss, N(advice.Want)));
                        break;
                    case BossPrepAdviceKind.Bow:
                        text.Append(T(template, "bossprep.advice.bow", N(advice.Have), N(advice.Want)));
                        break;
                    case BossPrepAdviceKind.Armor:
                        text.Append(T(template, "bossprep.advice.armor", N(advice.Have), N(advice.Want)));
                        break;
                }
            }
            // Every advice template starts with a space, so the result can be appended straight
            // after a sentence. With no advice facts it is "".
            return text.ToString();
        }

        // RU: Необязательные цели (лучше, но не обязательно). Или пусто.
        // EN: Useful but not mandatory goals (the better-but-optional rows), or empty.
        private static string Useful(BossPrepVerdict verdict,
            Func<string, string> template, Func<string, string> name)
        {
            // Expects a non-null verdict. Verdict only calls this after its own null check.
            var useful = verdict.Goals.Where(g => !g.Mandatory).ToList();
            return useful.Count > 0
                ? T(template, "bossprep.useful", GoalList(useful, template, name)) : "";
        }

        // RU: Ответ на вопрос о готовности к боссу.
        // EN: Answer to a readiness question about a boss.
        public static string Verdict(BossPrepVerdict verdict,
            Func<string, string> template, Func<string, string> name)
        {
            // A null verdict is treated like an unknown boss, so the player always gets an answer.
            if (verdict == null || verdict.Status == BossPrepStatus.UnknownBoss)
                return T(template, "bossprep.unknown");
            string boss = CampaignBossChainTexts.Boss(verdict.Boss?.Id, name);
            switch (verdict.Status)
            {
                case BossPrepStatus.Defeated:
                    return T(template, "bossprep.defeated", boss);
                case BossPrepStatus.BossFirst:
                    return Refusal(verdict, template, name);
                case BossPrepStatus.Ready:
                    return T(template, "bossprep.ready",
                        boss, Useful(verdict, template, name) + Advice(verdict, template, name));
                // Every other status lands here, and only the mandatory goals go into the main
                // list.
                default:
                    return T(template, "bossprep.list", boss,
                        GoalList(verdict.Goals.Where(g => g.Mandatory), template, name),
                        Useful(verdict, template, name) + Advice(verdict, template, name));
            }
        }

        // RU: Отказ: сначала нужно победить предыдущего босса.
        // EN: The refusal: an earlier boss has to fall first.
        public static string Refusal(BossPrepVerdict verdict,
            Func<string, string> template, Func<string, string> name)
        {
            // There is no null check on verdict here. Verdict reaches this only after ruling out
            // null.
            return T(template, "bossprep.bossfirst",
                CampaignBossChainTexts.Boss(verdict.Boss?.Id, name),
                CampaignBossChainTexts.Boss(verdict.First?.Id, name));
        }

        // RU: Хвосты плана: чем план не покрыт и дар для призыва.
        // EN: Plan tails: what the plan cannot cover and the summoning material.
        private static string Tails(BossPrepOrderDecision decision,
            Func<string, string> template, Func<string, string> name)
        {
            BossPrepVerdict verdict = decision.Verdict;
            // A mandatory goal with a slot that is not among the planned jobs is reported as not
            // coverable. Membership uses BossPrepGoal's own equality.
            var cannot = verdict.Goals.Where(g => g.Mandatory && g.Slot != BossPrepSlot.None
                && !decision.Jobs.Contains(g)).ToList();
            // Summon goals are listed by slot alone, whether or not they are among the jobs.
            var summon = verdict.Goals.Where(g => g.Mandatory
                && g.Slot == BossPrepSlot.Summon).ToList();
            return (cannot.Count > 0
                    ? T(template, "bossprep.cannot", GoalList(cannot, template, name)) : "")
                + (summon.Count > 0
                    ? T(template, "bossprep.summon", GoalList(summon, template, name)) : "");
        }

        // RU: Ответ к приказу приготовиться к боссу: план, недостачи, советы.
        // EN: The answer for a prepare-for-boss order: the plan, the shortfall, the advice.
        public static string Plan(BossPrepOrderDecision decision, string resolverNote,
            Func<string, string> template, Func<string, string> name)
        {
            if (decision?.Verdict == null) return "";
            string boss = CampaignBossChainTexts.Boss(decision.Verdict.Boss?.Id, name);
            // A blank or whitespace-only note adds nothing. Otherwise it is trimmed and gets one
            // leading space to sit after the previous sentence.
            string note = string.IsNullOrWhiteSpace(resolverNote)
                ? "" : " " + resolverNote.Trim();
            // {2} carries the tails, then the advice, then the note, in that order.
            return T(template, "bossprep.prepare", boss,
                GoalList(decision.Jobs, template, name),
                Tails(decision, template, name) + Advice(decision.Verdict, template, name) + note);
        }

        // RU: Короткая заметка к приказу подготовки; «» для остальных приказов.
        // EN: The short note of a prepare order; "" for other orders.
        public static string Note(BossPrepOrderDecision decision,
            Func<string, string> template, Func<string, string> name)
        {
            BossPrepVerdict verdict = decision?.Verdict;
            // Only Prepare orders produce a note, and any other kind gives "". The decision is
            // checked for null before its Kind is read.
            if (decision == null || verdict == null
                || decision.Kind != BossPrepOrderKind.Prepare) return "";
            string boss = CampaignBossChainTexts.Boss(verdict.Boss?.Id, name);
            switch (verdict.Status)
            {
                case BossPrepStatus.Ready:
                    return T(template, "bossprep.ready", boss, Advice(verdict, template, name));
                case BossPrepStatus.Prepare:
                    // Unlike Tails, this counts every mandatory goal with a slot and does not
                    // compare against planned jobs.
                    var cannot = verdict.Goals.Where(
                        g => g.Mandatory && g.Slot != BossPrepSlot.None).ToList();
                    return cannot.Count == 0
                        ? Advice(verdict, template, name).Trim()
                        : T(template, "bossprep.prepare.cannot", boss,
                            GoalList(cannot, template, name),
                            Advice(verdict, template, name));
                default:
                    return "";
            }
        }

        // RU: Цель фразой в сводке готовности; без советов.
        // EN: The goal in a phrase for the readiness summary; no advice.
        public static string Status(BossPrepVerdict verdict,
            Func<string, string> template, Func<string, string> name)
        {
            // Without a boss there is nothing to name, so the summary line is left out entirely.
            if (verdict == null || verdict.Boss == null) return "";
            string boss = CampaignBossChainTexts.Boss(verdict.Boss.Id, name);
            var still = verdict.Goals
                .Where(g => g.Mandatory && g.Slot != BossPrepSlot.None).ToList();
            return still.Count == 0
                ? T(template, "bossprep.status.done", boss)
                : T(template, "bossprep.status", boss, GoalList(still, template, name));
        }

        // RU: Разбор строки события 'id*count,...' (без '*' или с неверным числом - одна единица): пары (предмет, единицы).
        // EN: Parse an event detail 'id*count,...' (no '*' or a bad number means one unit): (item, units) pairs.
        private static List<KeyValuePair<string, int>> DetailItems(BossChainEvent e)
        {
            var items = new List<KeyValuePair<string, int>>();
            // A null event or detail becomes "". RemoveEmptyEntries drops the empty pieces of ",,"
            // or a trailing comma.
            foreach (string part in (e?.Detail ?? "").Split(new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                // LastIndexOf splits at the last '*', so an id that itself contains '*' keeps
                // everything before the final one. Requiring cut > 0 means a part that starts with
                // '*' is kept whole as the id, with one unit.
                int cut = part.LastIndexOf('*');
                string id = cut > 0 ? part.Substring(0, cut) : part;
                int units = 1;
                // NumberStyles.None rejects signs and spaces, so "Wood*-2" or "Wood* 3" fall back
                // to one unit. "Wood*0" parses to 0 and is later listed without a count. Example:
                // "Wood*20,Resin" gives (Wood, 20) and (Resin, 1).
                if (cut > 0 && int.TryParse(part.Substring(cut + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int parsed)) units = parsed;
                items.Add(new KeyValuePair<string, int>(id, units));
            }
            return items;
        }

        // RU: Строка пульса: недостача одним предложением, без советов.
        // EN: The pulse tickline: the shortfall in one sentence, no advice.
        public static string Short(BossChainEvent e,
            Func<string, string> template, Func<string, string> name)
        {
            var items = DetailItems(e);
            // DetailItems already yields an empty list for a null event, so the null check here
            // only guards the e.BossId read.
            return items.Count == 0 || e == null ? "" : T(template,
                "bossprep.short", CampaignBossChainTexts.Boss(e.BossId, name),
                ItemList(items, template, name));
        }

        // RU: План из события: «Перед боссом нужно: ...», без хвоста.
        // EN: Plan from an event ("Before the boss I need: ..."); no tail.
        public static string PlanEvent(BossChainEvent e,
            Func<string, string> template, Func<string, string> name)
        {
            var items = DetailItems(e);
            return items.Count == 0 || e == null ? "" : T(template,
                "bossprep.prepare", CampaignBossChainTexts.Boss(e.BossId, name),
                ItemList(items, template, name), "");
        }

        // RU: Следующий не побежденный босс, иначе честный «следующего нет».
        // EN: The next undefeated boss, else the honest "there is no next one" note.
        public static string NextBoss(BossChainStep step,
            Func<string, string> template, Func<string, string> name)
        {
            // A null step means the chain is finished, and the answer says so instead of naming a
            // boss.
            return step == null
                ? T(template, "bossprep.next.none")
                : T(template, "bossprep.next", CampaignBossChainTexts.Boss(step.Id, name));
        }

        /// <summary>
        /// Each key is looked up through Index with ordinal, case-sensitive comparison. The
        /// placeholder count in each template has to match the arguments its caller passes to T.
        /// </summary>
        public static readonly CampaignTexts.Entry[] All =
        {
            // RU: Ответ: готов. /// EN: The ready answer.
            new CampaignTexts.Entry("bossprep.ready",
                "К «{0}» я готов: всё нужное при мне.{1}",
                "I am ready for \"{0}\": everything needed is with me.{1}"),
            // RU: Ответ: всего нет, идет добыть список по порядку. /// EN: The answer when the list still has to be gathered in order.
            new CampaignTexts.Entry("bossprep.prepare",
                "Перед «{0}» нужно: {1} — иду добывать по порядку.{2}",
                "Before \"{0}\" I need: {1} - going to get it in order.{2}"),
            // RU: Приказ подготовки, когда нужного не приготовить. /// EN: The prepare order when what the list needs cannot be made.
            new CampaignTexts.Entry("bossprep.prepare.cannot",
                "Перед «{0}» не хватает: {1}. Сам это сейчас не приготовлю, поэтому иду так; перед самим боем ещё раз проверю готовность.{2}",
                "Before \"{0}\" I lack: {1}. I cannot make it myself right now, so I go as I am; right before the fight I check my readiness again.{2}"),
            // RU: Нейтральный ответ с цитированием списка. /// EN: The neutral answer, quoting the whole list.
            new CampaignTexts.Entry("bossprep.list",
                "Перед «{0}» нужно: {1}.{2}",
                "Before \"{0}\" I need: {1}.{2}"),
            // RU: Отказ: босс первый, другой жив. /// EN: The refusal: another boss is still alive and comes first.
            new CampaignTexts.Entry("bossprep.bossfirst",
                "Не берусь за «{0}»: сначала нужно победить «{1}» — снаряжение и припасы для «{0}» открываются только после него.",
                "I will not take \"{0}\": \"{1}\" has to fall first - the gear and supplies for \"{0}\" open only after him."),
            // RU: Босс уже побежден: готовиться не к чему. /// EN: The asked boss is already down: nothing to prepare for.
            new CampaignTexts.Entry("bossprep.defeated",
                "«{0}» уже побеждён: готовиться не к чему.",
                "\"{0}\" is already defeated: nothing to prepare for."),
            // RU: Запрошен не босс цепочки. /// EN: The asked id is not a boss of the chain.
            new CampaignTexts.Entry("bossprep.unknown",
                "Это не босс из цепочки: списка подготовки для него нет.",
                "That is not a boss of the chain: there is no prep list for it."),
            // RU: Фраза полезностей для ответов. /// EN: The "useful but not mandatory" phrase used inside the answers.
            new CampaignTexts.Entry("bossprep.useful",
                " Пригодится ещё: {0}.",
                " Also useful: {0}."),
            // RU: Фраза недостачи для ответов. /// EN: The shortfall phrase used inside the answers.
            new CampaignTexts.Entry("bossprep.cannot",
                " Это сам сейчас не приготовлю: {0}.",
                " This I cannot make myself right now: {0}."),
            // RU: Фраза хвоста плана про дар призыва. /// EN: The plan-tail phrase about the summoning material.
            new CampaignTexts.Entry("bossprep.summon",
                " Дар для призыва ({0}) добуду уже в походе на босса.",
                " The summoning offering ({0}) I get on the way to the boss."),
            // RU: Хвост сокращенного списка. /// EN: The folded tail of a long list.
            new CampaignTexts.Entry("bossprep.more", "и ещё {0}", "and {0} more"),
            // RU: Совет: мало навыка. /// EN: Advice line: skill short of what this boss needs.
            new CampaignTexts.Entry("bossprep.advice.skill",
                " Совет: навык «{0}» у меня {1}, а к «{2}» его обычно поднимают до {3}.",
                " Advice: my {0} skill is {1}, and by \"{2}\" it is usually {3}."),
            // RU: Совет: луки против воздушного босса. /// EN: Advice line: bow skill against a flying boss.
            new CampaignTexts.Entry("bossprep.advice.bow",
                " Совет: навык луков у меня {0}, а против летающего босса нужно около {1}.",
                " Advice: my bow skill is {0}, and a flying boss needs about {1}."),
            // RU: Совет: слабая броня. /// EN: Advice line: armor below a good tier.
            new CampaignTexts.Entry("bossprep.advice.armor",
                " Совет: броня на мне {0}, а нагрудник и поножи этого уровня дают {1}.",
                " Advice: I wear {0} armor, and the chest and legs of this tier give {1}."),
            // RU: Название навыка в совете. /// EN: Skill name used inside advice lines.
            new CampaignTexts.Entry("bossprep.skill.swords", "мечи", "swords"),
            // RU: Название навыка в совете. /// EN: Skill name used inside advice lines.
            new CampaignTexts.Entry("bossprep.skill.clubs", "дубины", "clubs"),
            // RU: Название навыка в совете. /// EN: Skill name used inside advice lines.
            new CampaignTexts.Entry("bossprep.skill.axes", "топоры", "axes"),
            // RU: Название навыка в совете. /// EN: Skill name used inside advice lines.
            new CampaignTexts.Entry("bossprep.skill.spears", "копья", "spears"),
            // RU: Подпись страницы панели. /// EN: Hub/panel page label for the prep list.
            new CampaignTexts.Entry("bossprep.label.table",
                "снаряжение и припасы по списку",
                "gear and supplies from the list"),
            // RU: Сводка готовности: цель фразой, недостача. /// EN: The readiness line: goal in a phrase plus what is missing.
            new CampaignTexts.Entry("bossprep.status",
                "Готовлюсь к «{0}»: ещё нужно {1}.",
                "Preparing for \"{0}\": still needed {1}."),
            // RU: Сводка готовности: список выполнен - дальше босс. /// EN: The readiness line when the whole prep list is done: only the boss itself remains.
            new CampaignTexts.Entry("bossprep.status.done",
                "Готовлюсь к «{0}»: по списку всё собрано, дальше — босс.",
                "Preparing for \"{0}\": the list is done, the boss is next."),
            // RU: Пульс: идет на босса, хотя чего-то не хватает. /// EN: The pulse tickline: going for the boss while something is still lacking.
            new CampaignTexts.Entry("bossprep.short",
                "Иду на «{0}», хотя не хватает: {1}. Перед самим боем ещё раз проверю готовность.",
                "Going for \"{0}\", though I still lack: {1}. Right before the fight I check my readiness again."),
            // RU: Следующий непобежденный босс цепочки. /// EN: The next undefeated boss by display name.
            new CampaignTexts.Entry("bossprep.next",
                "Следующий непобеждённый босс — «{0}».",
                "The next undefeated boss is \"{0}\"."),
            // RU: Цепочка пройдена целиком, следующего босса нет, ничего не начинаю. /// EN: Every boss is defeated: honest "there is no next" and nothing started.
            new CampaignTexts.Entry("bossprep.next.none",
                "Все боссы цепочки уже побеждены: следующего нет. Ничего не начинаю.",
                "Every boss of the chain is already down: there is no next one. Nothing started.")
        };

        /// <summary>
        /// Static fields are initialized in textual order, so All has to stay declared above this
        /// field, or ToDictionary would run on a null array. ToDictionary throws on a repeated key,
        /// so every key in All must be unique, or the type fails to initialize.
        /// </summary>
        private static readonly Dictionary<string, CampaignTexts.Entry> Index =
            All.ToDictionary(e => e.Key, e => e, StringComparer.Ordinal);
    }
}
