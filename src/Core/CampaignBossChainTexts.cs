/*
 * Turns boss-chain states into spoken sentences and status rows, in Russian or English. Each
 * template lives in the `All` catalogue under a dotted key, and `Index` is built from it when the
 * type is first used. `Ru` and `En` format a catalogue entry directly. The sentence methods
 * instead take the caller's template lookup and name lookup and pass them down through `T`, `Boss`
 * and `Reason`. `Event` picks one sentence per event kind. `Status` builds the chain's own row,
 * and `WrapStatus` decides how that row combines with the running campaign's status line.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Russian and English phrasing for the boss chain: orders, reports,
    /// stop reasons, status rows and preparation labels.
    /// </summary>
    public static class CampaignBossChainTexts
    {
        // ------------------------------------------------------------------
        // Catalogue.
        // ------------------------------------------------------------------

        public static readonly CampaignTexts.Entry[] All =
        {
            // Orders.
            new CampaignTexts.Entry(
                "bosschain.start",
                "Иду по цепочке боссов до «{0}»: впереди боссов — {1}, по порядку. Начинаю с «{2}».{3}",
                "Going down the boss chain up to \"{0}\": {1} bosses ahead, in order. Starting with \"{2}\".{3}"),

            new CampaignTexts.Entry(
                "bosschain.ask",
                "Чтобы убить «{0}»: {1}. Готовлюсь к каждому.{2}{3}",
                "To kill \"{0}\": {1}. I prepare for each one.{2}{3}"),

            new CampaignTexts.Entry(
                "bosschain.ask.yesno",
                " Идём? Скажи «да» или «нет».",
                " Shall we go? Say \"yes\" or \"no\"."),

            new CampaignTexts.Entry(
                "bosschain.ask.repeat",
                " Идём? Повтори приказ в течение минуты, и начну.",
                " Shall we go? Repeat the order within a minute and I will start."),

            new CampaignTexts.Entry(
                "bosschain.start.gap",
                " Заранее скажу: на «{0}» я упрусь — {1}",
                " I will say it now: I will get stuck at \"{0}\" - {1}"),

            new CampaignTexts.Entry(
                "bosschain.start.nofood",
                " Еду заранее не готовлю: готовка выключена.",
                " I do not prepare food beforehand: cooking is switched off."),

            new CampaignTexts.Entry(
                "bosschain.start.nomead",
                " Медовуху заранее не варю: варка выключена.",
                " I do not brew mead beforehand: brewing is switched off."),

            new CampaignTexts.Entry(
                "bosschain.refuse.first",
                "Не берусь за цепочку: ближайший босс — «{0}», {1}",
                "I will not take the chain: the next boss is \"{0}\", {1}"),

            new CampaignTexts.Entry(
                "bosschain.refuse.noplan",
                "Не берусь за цепочку: для «{0}» не вышло составить план. {1}",
                "I will not take the chain: no plan could be made for \"{0}\". {1}"),

            // ---- The bare refusal: the same sentence without a reason.
            new CampaignTexts.Entry(
                "bosschain.refuse.noplan.bare",
                "Не берусь за цепочку: для «{0}» не вышло составить план.",
                "I will not take the chain: no plan could be made for \"{0}\"."),

            new CampaignTexts.Entry(
                "bosschain.defer.nokb",
                "база знаний ещё не готова",
                "the knowledge base is not ready yet"),

            new CampaignTexts.Entry(
                "bosschain.defer.save",
                "не смог записать кампанию",
                "I could not save the campaign"),

            new CampaignTexts.Entry(
                "bosschain.defer.open",
                "прошлая кампания всё ещё не закрылась",
                "the previous campaign has not closed yet"),

            // Reports.
            new CampaignTexts.Entry(
                "bosschain.event.bossdown",
                "«{0}» побеждён: пройдено {1} из {2}.{3}",
                "\"{0}\" is down: {1} of {2} done.{3}"),

            new CampaignTexts.Entry(
                "bosschain.next",
                " Следующий — «{0}».",
                " Next is \"{0}\"."),

            new CampaignTexts.Entry(
                "bosschain.event.finished",
                "Цепочка боссов пройдена: «{0}» побеждён.",
                "The boss chain is done: \"{0}\" is down."),

            // Prep problems.
            new CampaignTexts.Entry(
                "bosschain.event.exploreskip",
                "Не вышло разведать местность ({0}); иду дальше без этого.",
                "I could not scout the area ({0}); I go on without it."),

            new CampaignTexts.Entry(
                "bosschain.event.prepskip",
                "Не вышло подготовить {0} ({1}); иду дальше без этого.",
                "I could not prepare {0} ({1}); I go on without it."),

            new CampaignTexts.Entry(
                "bosschain.event.gearskip",
                "Не вышло сделать {0} ({1}).{2}{3}",
                "I could not make {0} ({1}).{2}{3}"),

            new CampaignTexts.Entry(
                "bosschain.gear.station",
                " Нужна станция «{0}» уровня {1}, у базы — {2}.",
                " It needs the station \"{0}\" at level {1}; the base has {2}."),

            new CampaignTexts.Entry(
                "bosschain.gear.next",
                " Сделаю вместо этого: {0}.",
                " I will make this instead: {0}."),

            // Not the same sentence: the chain goes on while this piece is
            // made, so " Сделаю вместо этого" would announce a switch of goal
            // that is not happening.
            new CampaignTexts.Entry(
                "bosschain.gear.meanwhile",
                " Пока делаю: {0}.",
                " Meanwhile I make: {0}."),

            new CampaignTexts.Entry(
                "bosschain.gear.none",
                " Иду дальше с тем, что есть.",
                " I go on with what I have."),

            new CampaignTexts.Entry(
                "bosschain.gear.notheld",
                "кампания закончилась, но вещи нет ни в сумке, ни на мне",
                "the campaign ended, but the piece is neither in my pack nor on me"),

            new CampaignTexts.Entry(
                "bosschain.gear.noroute",
                "не нашёл, где взять материалы для неё",
                "I found no way to get the materials for it"),

            new CampaignTexts.Entry(
                "bosschain.gear.killsboss",
                "ради неё пришлось бы снова убивать босса",
                "it would mean killing a boss again"),

            // The piece whose materials only this boss's own drop opens.
            new CampaignTexts.Entry(
                "bosschain.event.gearlimit.self",
                "Для «{0}» снаряжение получше ({1}) пока не сделать: материалы для него откроет только победа над ним самим.{2}",
                "For \"{0}\" better gear ({1}) cannot be made yet: only his own defeat opens the way to its materials.{2}"),

            new CampaignTexts.Entry(
                "bosschain.event.gearunreachable",
                "Для «{0}» нужно снаряжение получше ({1}), но материалов для него мне не добыть.{2}",
                "For \"{0}\" better gear ({1}) is needed, but I cannot get the materials for it.{2}"),

            new CampaignTexts.Entry(
                "bosschain.event.gearlimit",
                "Для «{0}» снаряжение получше ({1}) пока не сделать: сначала нужен побеждённый «{2}».{3}",
                "For \"{0}\" better gear ({1}) cannot be made yet: \"{2}\" has to fall first.{3}"),

            new CampaignTexts.Entry(
                "bosschain.event.stopped",
                "Цепочка боссов стоит на «{0}» ({1} из {2}): {3} Скажи «продолжай» или «отмени цепочку».",
                "The boss chain stands at \"{0}\" ({1} of {2}): {3} Say \"continue\" or \"cancel the chain\"."),

            // ---- A stop the companion cannot get past on its own.
            new CampaignTexts.Entry(
                "bosschain.event.stopped.cap",
                "Цепочка боссов стоит на «{0}» ({1} из {2}): {3} Сама дальше не пойду. Если убьёшь его сам, скажи «продолжай»; если цепочка не нужна, скажи «отмени цепочку».",
                "The boss chain stands at \"{0}\" ({1} of {2}): {3} I will not go on by myself. If you kill it yourself, say \"continue\"; if you do not need the chain, say \"cancel the chain\"."),

            new CampaignTexts.Entry(
                "bosschain.event.resumed",
                "Продолжаю цепочку боссов.",
                "Going on with the boss chain."),

            new CampaignTexts.Entry(
                "bosschain.cancel.done",
                "Цепочку боссов отменяю: пройдено {0} из {1}.",
                "Cancelling the boss chain: {0} of {1} done."),

            // Reasons.
            new CampaignTexts.Entry(
                "bosschain.reason.itemstands",
                "алтарь с подставками: класть предметы на подставки я пока не умею.",
                "its altar uses item stands, and I cannot place items on stands yet."),

            new CampaignTexts.Entry(
                "bosschain.reason.dungeonaltar",
                "алтарь внутри подземелья: с призывом туда я пока не хожу.",
                "its altar is inside a dungeon, and I do not go there to summon yet."),

            new CampaignTexts.Entry(
                "bosschain.reason.deaths",
                "я уже погиб на этом боссе, дальше сам не пойду.",
                "I already died on this boss, I will not go on by myself."),

            new CampaignTexts.Entry(
                "bosschain.reason.campaignended",
                "кампания по этому боссу остановилась (отменена или не удалась).",
                "the campaign for this boss stopped (cancelled or failed)."),

            new CampaignTexts.Entry(
                "bosschain.reason.notdefeated",
                "кампания закончилась, но мир не подтвердил победу над боссом, и я не считаю его убитым.",
                "the campaign ended, but the world did not confirm the boss is dead, so I do not count it."),

            new CampaignTexts.Entry(
                "bosschain.reason.noplan",
                "не смог составить план на этого босса: {0}.",
                "I could not make a plan for this boss: {0}."),

            new CampaignTexts.Entry(
                "bosschain.reason.noplan.bare",
                "не смог составить план на этого босса.",
                "I could not make a plan for this boss."),

            new CampaignTexts.Entry(
                "bosschain.reason.attempts",
                "две кампании подряд не добили босса, больше сам не пробую.",
                "two campaigns in a row did not bring the boss down; I will not try again by myself."),

            new CampaignTexts.Entry(
                "bosschain.reason.foreign",
                "идёт другая кампания, цепочка ждёт.",
                "another campaign is running, the chain waits."),

            new CampaignTexts.Entry(
                "bosschain.reason.reload",
                "после перезагрузки я на паузе.",
                "I am paused after a reload."),

            new CampaignTexts.Entry(
                "bosschain.reason.none",
                "причина не названа.",
                "no reason named."),

            // Status row.
            new CampaignTexts.Entry(
                "bosschain.status.prep",
                "Цепочка боссов: {0}/{1} — {2}: готовлюсь ({3})…",
                "Boss chain: {0}/{1} - {2}: preparing ({3})..."),

            new CampaignTexts.Entry(
                "bosschain.status.boss",
                "Цепочка боссов: {0}/{1} — {2}: иду на босса.",
                "Boss chain: {0}/{1} - {2}: going for the boss."),

            new CampaignTexts.Entry(
                "bosschain.status.between",
                "Цепочка боссов: {0}/{1} — {2}: перехожу к следующему шагу.",
                "Boss chain: {0}/{1} - {2}: moving to the next step."),

            new CampaignTexts.Entry(
                "bosschain.status.stopped",
                "Цепочка боссов: {0}/{1} — {2}: стою. {3}",
                "Boss chain: {0}/{1} - {2}: standing still. {3}"),

            new CampaignTexts.Entry(
                "bosschain.status.done",
                "Цепочка боссов пройдена.",
                "The boss chain is done."),

            // ---- Preparation labels, one per kind the chain reports.
            new CampaignTexts.Entry("bosschain.prep.food", "еда",
                "food"),

            new CampaignTexts.Entry("bosschain.prep.mead", "медовуха",
                "mead"),

            new CampaignTexts.Entry("bosschain.prep.resistmead", "защитная медовуха",
                "resist mead"),

            new CampaignTexts.Entry("bosschain.prep.gear", "снаряжение",
                "gear"),

            new CampaignTexts.Entry("bosschain.prep.explore", "разведка местности",
                "scouting the area"),

            new CampaignTexts.Entry("bosschain.prep.campkit", "молоток и материалы на лагерь",
                "a hammer and the camp materials"),

            new CampaignTexts.Entry("bosschain.prep.portalkit", "материалы на портал",
                "the portal materials"),

            // ---- The home step: report and status row. The report carries
            // its own reason as data, so there is no bosschain.reason.* entry.
            new CampaignTexts.Entry(
                "bosschain.event.homeskip",
                "Домой после «{0}» не иду: {1} Продолжаю отсюда.",
                "I am not going home after \"{0}\": {1} Going on from here."),

            new CampaignTexts.Entry(
                "bosschain.status.home",
                "Цепочка боссов: {0}/{1} — {2}: иду домой после победы.",
                "Boss chain: {0}/{1} - {2}: going home after the win."),
        };

        /// <summary>
        /// Keys are compared ordinally, so they are case-sensitive. `ToDictionary` throws on a
        /// duplicate key, so a key repeated in `All` makes the type's static initialization fail on
        /// first use.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, CampaignTexts.Entry> Index
            = All.ToDictionary(e => e.Key, StringComparer.Ordinal);

        /// <summary>
        /// Checks only this catalogue, not `CampaignTexts`. `Reason` relies on this to tell whether
        /// a stop kind has its own `bosschain.reason.*` entry.
        /// </summary>
        public static bool TryGet(string key, out CampaignTexts.Entry entry)
        {
            return Index.TryGetValue(key, out entry);
        }

        /// <summary>
        /// An unknown key comes back as the key itself, unformatted. Formatting is not wrapped in a
        /// catch here, so a `FormatException` reaches the caller, unlike with `T`.
        /// </summary>
        public static string Ru(string key, params object[] args)
        {
            if (!Index.TryGetValue(key, out var e)) return key;
            return string.Format(CultureInfo.InvariantCulture, e.Ru, args);
        }

        /// <summary>
        /// Same lookup and fallback as `Ru`, but it reads the entry's English text.
        /// </summary>
        public static string En(string key, params object[] args)
        {
            if (!Index.TryGetValue(key, out var e)) return key;
            return string.Format(CultureInfo.InvariantCulture, e.En, args);
        }

        /// <summary>
        /// Every sentence method formats through this helper. The body comes from the caller's
        /// lookup, not from `Index`, so keys outside this catalogue work too. If formatting throws
        /// `FormatException`, the raw body is returned with its placeholders left in: `"{0} of
        /// {1}."` with one argument comes back as `"{0} of {1}."`. Extra arguments are ignored by
        /// `string.Format`.
        /// </summary>
        private static string T(Func<string, string> template, string key, params object[] args)
        {
            var body = template(key);
            try { return string.Format(CultureInfo.InvariantCulture, body, args); }
            catch (FormatException) { return body; }
        }

        /// <summary>
        /// Counts are printed with the invariant culture, so they read the same whichever language
        /// the template is in.
        /// </summary>
        private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

        // ------------------------------------------------------------------
        // The sentences. Every method takes the caller's template lookup and
        // its name lookup.
        // ------------------------------------------------------------------

        public static string Boss(string bossId, Func<string, string> name)
        {
            // `BossChainDriver.ById` resolves the step. For an unknown id the id itself is shown,
            // and a null id gives `""`, which is what a missing `Target` turns into.
            var step = BossChainDriver.ById(bossId);
            if (step == null) return bossId ?? "";
            string named = "";
            // Any exception from the caller's name lookup is swallowed, so a broken lookup still
            // yields a name rather than breaking the sentence.
            try { named = name(step.Prefab); } catch (Exception) { named = ""; }
            // An empty or null looked-up name falls back to the step's `NameRu`.
            return string.IsNullOrEmpty(named) ? step.NameRu : named;
        }

        /// <summary>The reason-template key for a stop: the enum names its own entry.</summary>
        public static string ReasonKey(BossChainStop stop) =>
            "bosschain.reason." + stop.ToString().ToLowerInvariant();

        /// <summary>
        /// Builds the key from the enum name in lower case, e.g. `BossChainStop.Deaths` gives
        /// `bosschain.reason.deaths`. A stop with no entry in this catalogue falls back to
        /// `bosschain.reason.none`. The check uses this catalogue, while the text itself comes from
        /// the caller's lookup.
        /// </summary>
        public static string Reason(BossChainStop stop, string detail, Func<string, string> template)
        {
            string key = ReasonKey(stop);
            if (!TryGet(key, out _)) key = "bosschain.reason.none";
            // Trailing periods are stripped because the `noplan` template ends in `"{0}."`. A
            // detail of `" no fuel. "` becomes `"no fuel"`, and the sentence reads "...this boss:
            // no fuel." with a single period.
            string d = (detail ?? "").Trim().TrimEnd('.');
            // Without a detail, the `noplan` template would read "this boss: ." The bare variant
            // is used instead. The other stop kinds ignore `d`.
            if (stop == BossChainStop.NoPlan && d.Length == 0) key = "bosschain.reason.noplan.bare";
            return T(template, key, d);
        }

        /// <summary>
        /// All labels but one come from this catalogue. `Table` reads `bossprep.label.table`, which
        /// only the caller's lookup can supply. Labels are fetched raw, without formatting. A kind
        /// not listed gives `""`, which `Status` drops from its list.
        /// </summary>
        public static string PrepLabel(BossChainPrepKind kind, Func<string, string> template)
        {
            switch (kind)
            {
                case BossChainPrepKind.Food: return template("bosschain.prep.food");
                case BossChainPrepKind.Mead: return template("bosschain.prep.mead");
                case BossChainPrepKind.ResistMead: return template("bosschain.prep.resistmead");
                case BossChainPrepKind.Gear: return template("bosschain.prep.gear");
                case BossChainPrepKind.Explore: return template("bosschain.prep.explore");
                case BossChainPrepKind.CampKit: return template("bosschain.prep.campkit");
                case BossChainPrepKind.PortalKit: return template("bosschain.prep.portalkit");
                case BossChainPrepKind.Table: return template("bossprep.label.table");
                default: return "";
            }
        }

        /// <summary>
        /// The gap clause is built only when the decision has a blocked boss. Its reason gets no
        /// detail, so a `NoPlan` block uses the bare wording. The gap clause and then `gapNotes`
        /// fill slot `{3}` as-is. The catalogue fragments meant for that slot, such as
        /// `start.nofood` and `start.nomead`, begin with their own space.
        /// </summary>
        public static string Start(BossChainOrderDecision decision, string firstBossId, string gapNotes,
            Func<string, string> template, Func<string, string> name)
        {
            string gap = "";
            if (decision.Blocked != null)
                gap = T(template, "bosschain.start.gap", Boss(decision.Blocked.Id, name), Reason(decision.BlockedReason, "", template));
            // `{1}` is the count of pending bosses. `{2}` is the boss the caller says comes first,
            // which is not read from `Pending`.
            return T(template, "bosschain.start", Boss(decision.Target?.Id, name), N(decision.Pending.Count),
                Boss(firstBossId, name), gap + gapNotes);
        }

        public static string Ask(BossChainOrderDecision decision, bool questionOpen,
            Func<string, string> template, Func<string, string> name)
        {
            // Lists the pending bosses numbered from 1 in chain order. Two pending bosses give
            // `"1) A, 2) B"`.
            var order = new System.Text.StringBuilder();
            for (int i = 0; i < decision.Pending.Count; i++)
            {
                if (i > 0) order.Append(", ");
                order.Append(N(i + 1)).Append(") ").Append(Boss(decision.Pending[i].Id, name));
            }
            string gap = "";
            // Same gap clause as in `Start`, placed in slot `{2}` of the ask sentence.
            if (decision.Blocked != null)
                gap = T(template, "bosschain.start.gap", Boss(decision.Blocked.Id, name), Reason(decision.BlockedReason, "", template));
            // An open question asks for yes or no. Otherwise the companion asks for the order to
            // be repeated within a minute.
            string ask = template(questionOpen ? "bosschain.ask.yesno" : "bosschain.ask.repeat");
            return T(template, "bosschain.ask", Boss(decision.Target?.Id, name), order.ToString(), gap, ask);
        }

        /// <summary>
        /// A null, empty or whitespace-only detail gives the bare refusal. A detail that has text
        /// is inserted untrimmed, unlike in `Reason`.
        /// </summary>
        public static string NoPlan(string bossId, string detail,
            Func<string, string> template, Func<string, string> name)
        {
            if (!string.IsNullOrWhiteSpace(detail))
                return T(template, "bosschain.refuse.noplan", Boss(bossId, name), detail);
            return T(template, "bosschain.refuse.noplan.bare", Boss(bossId, name));
        }

        public static string Refused(BossChainOrderDecision decision,
            Func<string, string> template, Func<string, string> name)
        {
            // Only a blocked first boss yields a refusal sentence. Any other decision yields `""`,
            // and the caller sees an empty string.
            if (decision.Blocked != null)
                return T(template, "bosschain.refuse.first", Boss(decision.Blocked.Id, name),
                    Reason(decision.BlockedReason, "", template));
            return "";
        }

        /// <summary>Turns a chain event into one spoken line; "" for the quiet ones.</summary>
        public static string Event(BossChainEvent e, BossChainView view,
            Func<string, string> template, Func<string, string> name)
        {
            switch (e.Kind)
            {
                case BossChainEventKind.BossDown:
                    {
                        // "Next is" is added only when the chain is not done, the view names a
                        // boss other than the one just killed, and `Done < Total`. For example,
                        // `e.Done=2`, `e.Total=5` and a different `view.Boss` give "\"A\" is down:
                        // 2 of 5 done. Next is \"B\"."
                        string next = view.Phase != BossChainPhase.Done && view.Boss.Length > 0
                            && !string.Equals(view.Boss, e.BossId, StringComparison.Ordinal)
                            && view.Done < view.Total
                            ? T(template, "bosschain.next", Boss(view.Boss, name)) : "";
                        // The counts come from the event itself, while the next boss comes from
                        // the view.
                        return T(template, "bosschain.event.bossdown", Boss(e.BossId, name), N(e.Done), N(e.Total), next);
                    }
                case BossChainEventKind.Finished:
                    // Names the boss carried by the finishing event.
                    return T(template, "bosschain.event.finished", Boss(e.BossId, name));
                case BossChainEventKind.PrepSkipped:
                    // A skipped gear piece gets its own sentence with the station and fallback
                    // clauses. Exploration and the other kinds share `prepskip`, and its `{0}` is
                    // the subject run through the name lookup.
                    if (e.Prep == BossChainPrepKind.Gear)
                        return GearSkip(e, template, name);
                    // Exploration has its own sentence.
                    return T(template, e.Prep == BossChainPrepKind.Explore
                            ? "bosschain.event.exploreskip"
                            : "bosschain.event.prepskip",
                        name.Invoke(e.Subject), SkipReason(e, template, name));
                case BossChainEventKind.GearLimited:
                    {
                        // The chain carries on while the substitute is made, so the "meanwhile"
                        // clause is used here rather than `gear.next`. With no substitute, the
                        // companion reports going on with what it has.
                        string next = e.Next.Length > 0
                            ? T(template, "bosschain.gear.meanwhile", name.Invoke(e.Next))
                            : template("bosschain.gear.none");
                        // The `"unreachable"` detail is checked first, so it wins even when
                        // `Other` names this same boss.
                        if (e.Detail == "unreachable")
                            return T(template, "bosschain.event.gearunreachable",
                                Boss(e.BossId, name), name.Invoke(e.Subject), next);
                        // When the boss whose defeat opens the materials is this boss itself, the
                        // sentence says only its own defeat helps. Otherwise `gearlimit` names
                        // that other boss.
                        if (string.Equals(e.Other, e.BossId, StringComparison.Ordinal))
                            return T(template, "bosschain.event.gearlimit.self",
                                Boss(e.BossId, name), name.Invoke(e.Subject), next);
                        return T(template, "bosschain.event.gearlimit",
                            Boss(e.BossId, name), name.Invoke(e.Subject), Boss(e.Other, name), next);
                    }
                case BossChainEventKind.Stopped:
                    {
                        // An event that names no boss falls back to the boss
                        // the chain is on.
                        string who = e.BossId.Length > 0 ? e.BossId : view.Boss;
                        // Stops the companion cannot get past on its own get
                        // the longer sentence; the position is clamped to the
                        // chain's length.
                        if (e.Stop == BossChainStop.ItemStands || e.Stop == BossChainStop.DungeonAltar)
                            return T(template, "bosschain.event.stopped.cap",
                                Boss(who, name), N(Math.Min(Math.Max(1, e.Total), e.Done + 1)),
                                N(e.Total), Reason(e.Stop, e.Detail, template));
                        // Position is `Done+1`, kept within 1 and `Total`. `Done=3` and `Total=3`
                        // show "3 of 3". `Done=0` and `Total=0` show "1 of 0", because only the
                        // position is clamped. The reason here gets the event's detail, unlike the
                        // status row.
                        return T(template, "bosschain.event.stopped",
                            Boss(who, name), N(Math.Min(Math.Max(1, e.Total), e.Done + 1)),
                            N(e.Total), Reason(e.Stop, e.Detail, template));
                    }

                case BossChainEventKind.HomeSkipped:
                    // The detail is used as a whole sentence and is only trimmed. The home-skip
                    // report has no `bosschain.reason.*` key, so `Reason` is not involved.
                    return T(template, "bosschain.event.homeskip", Boss(e.BossId, name), (e.Detail ?? "").Trim());

                case BossChainEventKind.PrepShort:
                    // Short-preparation and preparation-plan events are worded by
                    // `CampaignBossChainPrepTexts` with the same two lookups.
                    return CampaignBossChainPrepTexts.Short(e, template, name);

                case BossChainEventKind.PrepPlan:
                    return CampaignBossChainPrepTexts.PlanEvent(e, template, name);

                case BossChainEventKind.Resumed:
                    // Formatted with no arguments, since the resumed sentence has no placeholders.
                    return T(template, "bosschain.event.resumed");

                case BossChainEventKind.Cancelled:
                    // The cancel report takes its counts from the event, not from the view.
                    return T(template, "bosschain.cancel.done", N(e.Done), N(e.Total));
            }
            // Any kind without a case, such as a kind with nothing to announce, produces `""`, and
            // callers treat that as silence.
            return "";
        }

        private static string GearSkip(BossChainEvent e, Func<string, string> template, Func<string, string> name)
        {
            // The station clause appears only when a station level is required. `StationLevel=3`
            // and `StationHave=2` give "It needs the station \"X\" at level 3; the base has 2."
            string station = e.StationLevel > 0
                ? T(template, "bosschain.gear.station", name.Invoke(e.Station), N(e.StationLevel), N(e.StationHave)) : "";
            // With a substitute named in `e.Next`, the companion announces making it instead.
            // Otherwise it reports going on with what it has.
            string fallback = e.Next.Length > 0
                ? T(template, "bosschain.gear.next", name.Invoke(e.Next)) : template("bosschain.gear.none");
            // The slots are filled in order: subject name, reason, station clause, fallback
            // clause. The two trailing clauses each begin with a space.
            return T(template, "bosschain.event.gearskip", name.Invoke(e.Subject),
                SkipReason(e, template, name), station, fallback);
        }

        /// <summary>
        /// The fixed detail codes are checked first. `not_held` and `kills_boss` apply to any
        /// preparation kind, but `no_route` has its gear wording only for gear. For other kinds,
        /// `no_route` falls through to the plan-code lookup below.
        /// </summary>
        private static string SkipReason(BossChainEvent e, Func<string, string> template, Func<string, string> name)
        {
            if (e.Detail == "not_held") return template("bosschain.gear.notheld");
            if (e.Detail == "kills_boss") return template("bosschain.gear.killsboss");
            if (e.Detail == "no_route" && e.Prep == BossChainPrepKind.Gear)
                return template("bosschain.gear.noroute");
            // Any other detail is treated as a plan code if the campaign catalogue, not this one,
            // has an entry for it. That entry is formatted with the subject's name.
            if (e.Detail.Length > 0 && CampaignTexts.TryGet(CampaignTexts.PlanCodeKey(e.Detail), out _))
                return T(template, CampaignTexts.PlanCodeKey(e.Detail), name.Invoke(e.Subject));
            // With no matching code, the wording comes from the event's block kind through the
            // campaign catalogue's block key.
            return T(template, CampaignTexts.BlockKey(e.Block));
        }

        // ------------------------------------------------------------------
        // The status row: the chain's line leads while it runs, followed by
        // the campaign's; once the chain is done, an open campaign's line
        // stands alone.
        // ------------------------------------------------------------------

        public static string WrapStatus(BossChainRunState state, bool campaignOpen,
            string chainLine, string campaignStatus)
        {
            // With no chain line, or with the chain idle or cancelled, only the campaign's status
            // shows, and null becomes `""`. This is the path `Status`'s empty result takes.
            if (string.IsNullOrEmpty(chainLine) || state == BossChainRunState.Idle
                || state == BossChainRunState.Cancelled)
                return campaignStatus ?? "";
            // Once the chain is done, an open campaign's line replaces the chain's done row.
            // Otherwise the done row stays.
            if (state == BossChainRunState.Done)
                return campaignOpen ? campaignStatus ?? "" : chainLine;
            // In any other state, the chain line leads. The campaign line follows after a space
            // only when the campaign is open and the line is non-empty.
            if (!campaignOpen || string.IsNullOrEmpty(campaignStatus))
                return chainLine;
            return chainLine + " " + campaignStatus;
        }

        public static string Status(BossChainView view,
            Func<string, string> template, Func<string, string> name)
        {
            // Idle and cancelled chains give no row of their own, so `WrapStatus` falls back to
            // the campaign line.
            if (view.State == BossChainRunState.Idle || view.State == BossChainRunState.Cancelled) return "";
            // Either a done run state or a done phase is enough to show the finished row.
            if (view.State == BossChainRunState.Done || view.Phase == BossChainPhase.Done)
                return T(template, "bosschain.status.done");
            // When the view names no current boss, the row shows the chain's target instead.
            string boss = Boss(view.Boss.Length > 0 ? view.Boss : view.Target, name);
            // The row uses the view's `Position` as given, while stop events compute and clamp
            // `Done+1` themselves.
            string pos = N(view.Position);
            string tot = N(view.Total);
            switch (view.Phase)
            {
                case BossChainPhase.Preparing:
                    {
                        // Labels are joined with commas, and kinds with no label are dropped. With
                        // the English templates, `[Food, Mead]` gives "food, mead".
                        string prep = string.Join(", ",
                            view.Prep.Select(p => PrepLabel(p, template)).Where(s => s.Length > 0));
                        return T(template, "bosschain.status.prep", pos, tot, boss, prep);
                    }
                case BossChainPhase.Boss:
                    return T(template, "bosschain.status.boss", pos, tot, boss);
                case BossChainPhase.Returning:
                    // The returning phase uses the home row, which sits at the end of the
                    // catalogue next to the home-skip report.
                    return T(template, "bosschain.status.home", pos, tot, boss);
                case BossChainPhase.Stopped:
                    // No detail is available in the view, so a `NoPlan` stop shows the bare
                    // wording here.
                    return T(template, "bosschain.status.stopped", pos, tot, boss, Reason(view.Stop, "", template));
                default:
                    // Any phase without a case of its own, including the one between steps, shows
                    // the "moving to the next step" row.
                    return T(template, "bosschain.status.between", pos, tot, boss);
            }
        }
    }
}
