/*
 * Keeps a fixed table of sentence templates, each in Russian and English, in an array, and builds
 * an ordinal dictionary from it once for lookup by dotted key. Each key builder puts a fixed
 * prefix in front of the lowercased enum name, so its result only resolves when the table has an
 * entry spelled the same way. Ru and En read the table directly. Status, Brief and Report instead
 * take a template function from key to pattern, so the caller picks the language and every nested
 * reason or stage phrase comes out in that same language. Report handles finished, blocked and
 * paused goals itself and hands every other case to Status, which is the only formatter that caps
 * its length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Every sentence the companion may speak in the gathering and goal loops lives here, as a Russian
    /// and English translation pair found by a key. A key absent from the index returns the key itself.
    /// </summary>
    public static class GoalLoopTexts
    {
        /// <summary>One bilingual translation pair.</summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Lookup compares keys ordinally, so case matters: every key here is lowercase to
            /// match what the key builders produce from enum names.
            /// </summary>
            public readonly string Key;
            /// <summary>
            /// A composite format pattern, formatted with the invariant culture, so numbers never
            /// pick up the machine's separators.
            /// </summary>
            public readonly string Ru;
            /// <summary>
            /// Must use the same placeholder indexes as Ru. Callers pass one argument list for
            /// either language, and an index past the end of that list makes string.Format throw a
            /// FormatException.
            /// </summary>
            public readonly string En;

            /// <summary>
            /// Stores the three strings without checks. A null key would make the dictionary build
            /// at the bottom of the class throw during type initialisation, and any later use of
            /// the class would then fail.
            /// </summary>
            public Entry(string key, string ru, string en)
            {
                // Key is the identity used by the lookup index; two entries with the same key make
                // the index build throw.
                Key = key;
                // Ru is returned by Ru() after formatting.
                Ru = ru;
                // En is returned by En() after formatting.
                En = en;
            }
        }

        /// <summary>Looks a key up; false means the text does not exist yet.</summary>
        public static bool TryGet(string key, out Entry entry) => Index.TryGetValue(key, out entry);

        /// <summary>
        /// For example, an enum value named ContainerFull becomes goal.block.containerfull, which
        /// has an entry. An undefined numeric value turns into its digits, such as goal.block.42,
        /// which matches nothing, so a lookup returns that key unchanged.
        /// </summary>
        public static string BlockKey(GoalBlock block) => "goal.block." + block.ToString().ToLowerInvariant();

        /// <summary>
        /// Same scheme as BlockKey. The text after the prefix must equal the lowercased name of the
        /// interrupt reason for the goal.pause sentences to resolve.
        /// </summary>
        public static string PauseKey(GoalInterrupt reason) => "goal.pause." + reason.ToString().ToLowerInvariant();

        /// <summary>
        /// Same scheme again. A phase name with no goal.phase entry makes Status print the raw key
        /// as the stage.
        /// </summary>
        public static string PhaseKey(GoalPhase phase) => "goal.phase." + phase.ToString().ToLowerInvariant();

        /// <summary>
        /// Built with an explicit switch because the new-units entry is named goal.mode.new, which
        /// does not follow the enum name. Every other value, including undefined ones, falls
        /// through to the stock sentence.
        /// </summary>
        public static string ModeKey(GoalQuantityMode mode) => mode switch
        {
            GoalQuantityMode.Deliver => "goal.mode.deliver",
            GoalQuantityMode.NewUnits => "goal.mode.new",
            _ => "goal.mode.stock",
        };

        /// <summary>The Russian sentence for a key, or the key itself when it is missing.</summary>
        public static string Ru(string key, params object[] args) =>
            Index.TryGetValue(key, out Entry entry) ? string.Format(CultureInfo.InvariantCulture, entry.Ru, args) : key;

        /// <summary>
        /// Mirrors Ru on the English side. A missing key comes back as is, without formatting, so
        /// placeholders are not applied and no exception is raised for missing arguments.
        /// </summary>
        public static string En(string key, params object[] args) =>
            Index.TryGetValue(key, out Entry entry) ? string.Format(CultureInfo.InvariantCulture, entry.En, args) : key;

        /// <summary>
        /// The status sentence for the companion and the follower, capped at 1000 characters.
        /// </summary>
        public static string Status(GoalLoopGoal g, int held, Func<string, string> template,
                                    Func<string, string>? name = null, int chestStock = -1)
        {
            // Looks patterns up through the caller's template, not through the index here. If
            // template hands back a bare key with no braces, the key passes through Format
            // unchanged.
            string Text(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, template(key), args);

            // Without a name mapper, the raw resource identifier goes into the sentence.
            string resource = name == null ? g.Resource : name(g.Resource);
            // Both counts come from the rules class and receive the held amount passed in. Status
            // only formats them and does not check or clamp them.
            int carriedCount = GoalLoopRules.Carried(g, held);
            // chestStock is forwarded unchanged, and its default of -1 is also what Report passes,
            // because Report never supplies a stock.
            int remainingCount = GoalLoopRules.Remaining(g, held, chestStock);
            // Done, Cancelled and Blocked are tested by phase first; the Paused flag is only
            // consulted for other phases. For the line form, the arguments map as {0} resource,
            // {1} target, {2} mode phrase, {3} delivered, {4} carried, {5} remaining and {6} stage
            // phrase. The mode and stage phrases are themselves resolved through the same
            // template.
            string result = g.Phase switch
            {
                GoalPhase.Done => Text("goal.status.done", resource, g.Target, g.Portions, g.Trips, g.Lost),
                GoalPhase.Cancelled => Text("goal.phase.cancelled"),
                GoalPhase.Blocked => Text("goal.status.blocked", resource, g.Target, g.Delivered, carriedCount, remainingCount, Text(BlockKey(g.Block))),
                _ => g.Paused
                    ? Text("goal.status.paused", resource, g.Target, g.Delivered, carriedCount, remainingCount, Text(PauseKey(g.PauseReason)))
                    : Text("goal.status.line", resource, g.Target, Text(ModeKey(g.Mode)), g.Delivered, carriedCount, remainingCount, Text(PhaseKey(g.Phase))),
            };
            // The cap runs after every branch, so a long mapped resource name or a long reason
            // still keeps the whole sentence within 1000 characters.
            return Cap(result, 1000);
        }

        /// <summary>Compact one-line state, short enough for a frequent summary block.</summary>
        public static string Brief(GoalLoopGoal g, Func<string, string> template, Func<string, string>? name = null)
        {
            // Uses the same optional name mapping as Status.
            string resource = name == null ? g.Resource : name(g.Resource);
            // Has no length cap and no phase handling. For example, wood with 12 delivered of 50
            // becomes "goal wood 12/50" with the English pattern.
            return string.Format(CultureInfo.InvariantCulture, template("goal.brief"), resource, g.Delivered, g.Target);
        }

        /// <summary>The spoken report: quantities only, and the reason whenever it is not done.</summary>
        public static string Report(GoalLoopGoal g, int held, Func<string, string> template, Func<string, string>? name = null)
        {
            // Same local formatter as in Status: patterns come from the caller's template and use
            // invariant formatting.
            string Text(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, template(key), args);

            // Resolves the display name once, for the done branch below and for the fallback to
            // Status.
            string resource = name == null ? g.Resource : name(g.Resource);
            // Only the blocked and paused branches use the carried count; the done sentence
            // reports portions, trips and losses instead.
            int carriedCount = GoalLoopRules.Carried(g, held);
            // Checked before Blocked and Paused, so a finished goal always gets the done report,
            // whatever the paused flag says.
            if (g.Phase == GoalPhase.Done)
            {
                // Same argument order as goal.status.done: resource, target, portions, trips and
                // lost. The report pattern only adds the sentence about checking the pack and the
                // chest.
                return Text("goal.report.done", resource, g.Target, g.Portions, g.Trips, g.Lost);
            }
            // Blocked comes before Paused, so a goal that is blocked while also flagged paused is
            // reported by its block reason.
            if (g.Phase == GoalPhase.Blocked)
            {
                // The report puts the reason first, at {0}, unlike the status form, which puts it
                // last. The numbers follow as delivered, target and carried.
                return Text("goal.report.blocked", Text(BlockKey(g.Block)), g.Delivered, g.Target, carriedCount);
            }
            // Reached for any phase other than Done and Blocked, including Cancelled, when the
            // paused flag is set.
            if (g.Paused)
            {
                // The pause reason goes through PauseKey and the same template, so it is in the
                // report's language.
                return Text("goal.report.paused", Text(PauseKey(g.PauseReason)), g.Delivered, g.Target, carriedCount);
            }
            // Covers Cancelled and every active phase that is not paused. Status then gives the
            // bare cancelled word, or the full progress line with remaining counted from the
            // default chest stock.
            return Status(g, held, template, name);
        }

        /// <summary>
        /// Keeps limit minus one characters and adds a single ellipsis character, so the result is
        /// exactly limit long. For example, 1005 characters become 999 plus the ellipsis, 1000 in
        /// all.
        /// </summary>
        private static string Cap(string text, int limit) => text.Length <= limit ? text : string.Concat(text.AsSpan(0, limit - 1), "…");

        /// <summary>
        /// The complete ledger. Placeholders are positional and order-stable: both the Russian and the
        /// English sentence of a key take the same arguments in the same order.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            new Entry("goal.accepted", "Принял цель: {0} ×{1} ({2}). Работаю порциями не больше {3}: набираю полный рюкзак и ношу в сундук; считаю только то, что реально лежит в сундуке.",
                      "Goal accepted: {0} x{1} ({2}). I work in portions of up to {3}: I fill my pack and carry it to the chest; I count only what is really in the chest."),
            new Entry("goal.mode.new", "новые единицы", "new units"),
            new Entry("goal.mode.deliver", "принести, считая и то, что уже у меня", "bring, counting what I already hold"),
            new Entry("goal.mode.stock", "довести запас в сундуке", "raise the stock in the chest"),
            new Entry("goal.phase.harvest", "добываю порцию", "gathering a portion"),
            new Entry("goal.phase.deliver", "несу в сундук", "carrying it to the chest"),
            new Entry("goal.phase.return", "возвращаюсь к месту работы", "going back to the work place"),
            new Entry("goal.phase.done", "выполнена", "done"),
            new Entry("goal.phase.blocked", "остановлена", "stopped"),
            new Entry("goal.phase.cancelled", "отменена", "cancelled"),
            new Entry("goal.phase.paused", "на паузе", "paused"),
            new Entry("goal.status.line", "Цель: {0} ×{1} ({2}); сдано {3}, несу {4}, осталось {5}; этап: {6}.",
                      "Goal: {0} x{1} ({2}); delivered {3}, carrying {4}, remaining {5}; stage: {6}."),
            new Entry("goal.status.paused", "Цель: {0} ×{1}; сдано {2}, несу {3}, осталось {4}. Пауза: {5}. Прогресс сохранён: скажи «продолжай».",
                      "Goal: {0} x{1}; delivered {2}, carrying {3}, remaining {4}. Paused: {5}. Progress is kept: say \"continue\"."),
            new Entry("goal.status.blocked", "Цель: {0} ×{1}; сдано {2}, несу {3}, осталось {4}. Остановлена: {5}. Прогресс сохранён: когда причина устранена, скажи «продолжай».",
                      "Goal: {0} x{1}; delivered {2}, carrying {3}, remaining {4}. Stopped: {5}. Progress is kept: when the cause is fixed, say \"continue\"."),
            new Entry("goal.status.done", "Цель выполнена: {0} ×{1} сдано; порций {2}, ходок {3}, потеряно {4}.",
                      "Goal done: {0} x{1} delivered; portions {2}, trips {3}, lost {4}."),
            new Entry("goal.status.none", "Цели нет.", "No goal."),
            new Entry("goal.brief", "цель {0} {1}/{2}", "goal {0} {1}/{2}"),
            new Entry("goal.report.done", "Цель выполнена: {0} ×{1} сдано в сундук. Порций {2}, ходок {3}, потеряно {4}. Результат считаю только по тому, что реально в рюкзаке и сундуке.",
                      "Goal done: {0} x{1} delivered to the chest. Portions {2}, trips {3}, lost {4}. I count the result only by checking my pack and the chest."),
            new Entry("goal.report.blocked", "Цель остановлена: {0}. Сдано {1} из {2}, несу {3}. Прогресс сохранён.",
                      "Goal stopped: {0}. Delivered {1} of {2}, carrying {3}. Progress is kept."),
            new Entry("goal.report.paused", "Цель на паузе ({0}). Сдано {1} из {2}, несу {3}. Прогресс сохранён.",
                      "Goal paused ({0}). Delivered {1} of {2}, carrying {3}. Progress is kept."),
            new Entry("goal.block.needcontainer", "рядом с местом работы нет разрешённого сундука: нужен сундук с правом «складывать» и этим предметом в списке",
                      "there is no permitted chest near the work place: I need a chest with the deposit right and this item on its list"),
            new Entry("goal.block.containerfull", "разрешённый сундук заполнен", "the permitted chest is full"),
            new Entry("goal.block.containermissing", "выбранный сундук недоступен: он уничтожен или его область не загружена", "the chosen chest is unavailable: it is destroyed or its area is not loaded"),
            new Entry("goal.block.notool", "нет исправного инструмента для этой добычи: дай мне топор для дерева или кирку для камня и руды",
                      "I have no working tool for this gathering: give me an axe for wood or a pickaxe for stone and ore"),
            new Entry("goal.block.nothingfound", "в проверенной загруженной области больше нечего брать", "there is nothing more to take in the checked loaded area"),
            new Entry("goal.block.nopath", "нет пути к цели добычи", "there is no path to the gathering target"),
            new Entry("goal.block.nocapacity", "в рюкзаке нет места или грузоподъёмности для следующей порции", "my pack has no room or carrying capacity for the next portion"),
            new Entry("goal.block.noprogress", "несколько кругов подряд без подтверждённого результата", "several rounds in a row without a confirmed result"),
            new Entry("goal.block.portionbudget", "исчерпан предел порций для этой цели", "the portion limit of this goal is spent"),
            new Entry("goal.block.tripbudget", "исчерпан предел ходок к сундуку для этой цели", "the trip limit of this goal is spent"),
            new Entry("goal.block.timebudget", "исчерпано время работы над этой целью", "the working time of this goal is spent"),
            new Entry("goal.block.unverified", "не могу проверить рюкзак и сундук: передача не подтверждена", "I cannot check my pack against the chest: the transfer result is not confirmed"),
            new Entry("goal.block.inconsistent", "рюкзак и сундук не сошлись; засчитано только подтверждённое", "the check of my pack against the chest does not add up; nothing beyond the confirmed part was counted"),
            new Entry("goal.block.oversized", "подобранная стопка больше остатка цели; остаток не расширяю", "the picked-up stack is larger than what the goal needs; I do not widen the goal"),
            new Entry("goal.block.returnfailed", "не смог вернуться к месту работы за отведённое время", "I could not get back to the work place in the allowed time"),
            new Entry("goal.block.executorbusy", "я занят другим делом или хозяйство ещё не готово: подожди и скажи «продолжай»", "I am busy with something else or the storage is not ready yet: wait and say \"continue\""),
            new Entry("goal.block.stagingnotallowed", "постановка временного сундука не разрешена", "placing a staging chest is not allowed"),
            new Entry("goal.block.stagingmaterials", "для временного сундука не хватает материалов, инструмента или станции", "a staging chest lacks materials, a tool or a station"),
            new Entry("goal.block.stagingfailed", "не удалось поставить или подготовить временный сундук", "the staging chest could not be placed or prepared"),
            new Entry("goal.pause.combat", "бой или отступление", "combat or retreat"),
            new Entry("goal.pause.danger", "рядом опасность", "danger nearby"),
            new Entry("goal.pause.death", "я погиб", "I died"),
            new Entry("goal.pause.ownerlost", "мой владелец сменился", "the executor changed"),
            new Entry("goal.pause.newcommand", "пришла другая команда", "another command arrived"),
            new Entry("goal.pause.commanderaway", "ты далеко от меня", "the commander is away"),
            new Entry("goal.pause.reload", "мир был перезагружен", "the world was reloaded"),
            new Entry("goal.refuse.state", "состояние цели повреждено или чужое; исходные данные оставлены, новая цель не начата",
                      "the goal record is damaged or foreign; the original data is kept and no new goal was started"),
            new Entry("goal.refuse.notready", "цель или учёт вещей сейчас не готовы: подожди немного и повтори", "the goal module or the inventory journal is not ready"),
            new Entry("goal.refuse.busy", "сейчас идёт другое поручение; сначала его нужно завершить или отменить", "another task is under way; finish or cancel it first"),
            new Entry("goal.refuse.exists", "уже есть открытая цель: {0}. Отмени её или скажи «продолжай»", "there is an open goal already: {0}. Cancel it or say \"continue\""),
            new Entry("goal.refuse.resource", "этот предмет цель не поддерживает", "this item is not supported by a goal"),
            new Entry("goal.refuse.satisfied", "В сундуке уже достаточно: {0} из {1}; цель не нужна.", "The chest already holds enough: {0} of {1}; no goal is needed."),
            new Entry("goal.refuse.save", "цель не сохранена; ничего не начато", "the goal was not saved; nothing was started"),
            new Entry("goal.refuse.arm", "не удалось запустить первую порцию: {0}; цель не создана", "the first portion could not be started: {0}; no goal was created"),
            new Entry("goal.refuse.mode", "в этом режиме цель не начинаю (стройка, разведка, отступление или хозяйственное поручение)",
                      "I do not start a goal in this mode (building, scouting, retreat or a storage task)"),
            new Entry("goal.cancel.done", "Цель отменена: сдано {0}, несу {1}. Подтверждённое остаётся в сундуке и у меня.",
                      "Goal cancelled: delivered {0}, carrying {1}. What was confirmed stays in the chest and with me."),
            new Entry("goal.cancel.deliver", "Отменяю цель: несу {0} ×{1} в сундук одним рейсом, и на этом всё.",
                      "Cancelling the goal: I carry {0} x{1} to the chest in one trip, and that is all."),
            new Entry("goal.cancel.delivered", "Цель отменена: сдано {0}, в рюкзаке ничего не осталось.",
                      "Goal cancelled: delivered {0}, nothing is left in my pack."),
            new Entry("goal.cancel.keep", "Цель отменена: сдано {0}. {1} ({2}) у меня в рюкзаке — скажи «сложи в сундук».",
                      "Goal cancelled: delivered {0}. {1} ({2}) is in my pack: say \"put it in the chest\"."),
            new Entry("goal.wind.block", "{0}: {1}. Сначала сдам в сундук то, что несу ({2} ×{3}), потом остановлюсь.",
                      "{0}: {1}. First I put what I carry ({2} x{3}) into the chest, then I stop."),
            new Entry("goal.unload.start", "Рюкзак занят этим же предметом: сначала сдам в сундук {0} ×{1}, потом продолжу.",
                      "My pack is full of this very item: first I put {0} x{1} into the chest, then I go on."),
            new Entry("goal.death", "Я погиб, цель прервана ({0}): нёс {1} ×{2}; вещи остались там, где я упал.",
                      "I died, the goal is over ({0}): I was carrying {1} x{2}; my things stayed where I fell."),
            new Entry("goal.death.empty", "Я погиб, цель прервана ({0}): в рюкзаке ничего не было.",
                      "I died, the goal is over ({0}): my pack was empty."),
            new Entry("goal.cancel.none", "Открытой цели нет.", "There is no open goal."),
            new Entry("goal.resume.done", "Продолжаю цель: сдано {0} из {1}, несу {2}, остаток считаю заново по рюкзаку и сундуку.",
                      "Continuing the goal: delivered {0} of {1}, carrying {2}; I recount the remainder from my pack and the chest."),
            new Entry("goal.resume.extended", "Лимит цели увеличен на одно окно ({0} из {1}). Продолжаю: сдано {2} из {3}.",
                      "The goal limit grows by one window ({0} of {1}). Continuing: delivered {2} of {3}."),
            new Entry("goal.resume.spent", "Лимиты этой цели исчерпаны окончательно; скажи новую цель", "The limits of this goal are spent for good; give a new goal"),
            new Entry("goal.resume.none", "Нет цели, которую можно продолжить.", "There is no goal to continue."),
            new Entry("goal.staging.need", "Рядом нет разрешённого сундука. Временный деревянный сундук поставлю, только если ты разрешил это в самой цели: «… и поставь сундук, если нужно».",
                      "There is no permitted chest near. I can place one staging wooden chest only if you allowed it in the goal itself (\"... and place a chest if needed\")."),
            new Entry("goal.staging.near", "Чтобы поставить временный сундук, подойди ко мне (до 3 м): я поставлю его при тебе. Потом скажи «продолжай».",
                      "To place the staging chest, come within 3 m of me: building is confirmed in your presence. Then say \"continue\"."),
            new Entry("goal.staging.materials", "Для временного сундука не хватает: {0}. Из ничего материалы я не делаю.", "The staging chest lacks: {0}. I never create materials."),
            new Entry("goal.staging.placing", "Ставлю один временный деревянный сундук у места работы; больше одного на цель не ставлю.",
                      "Placing one staging wooden chest at the work place; never more than one per goal."),
            new Entry("goal.staging.ready", "Временный сундук готов и записан как разрешённый для этого предмета.", "The staging chest is ready and registered as permitted for this item."),
            new Entry("goal.staging.reuse", "Использую прежний временный сундук: он на месте.", "Reusing the earlier staging chest: it is still there."),
            new Entry("goal.continue.hint", "Продолжу сам, когда станет тихо, или скажи «продолжай».", "I continue by myself when it is calm, or say \"continue\"."),
            new Entry("goal.resume.calm", "Опасность миновала: продолжаю цель сам.", "The danger has passed: I continue the goal myself."),
            new Entry("goal.staging.far", "Временный сундук стоит дальше 25 м от места работы, я его не использую; нужен разрешённый сундук рядом.",
                      "The staging chest stands more than 25 m from the work place and I do not use it; I need a permitted chest nearby."),
            new Entry("goal.staging.grant", "Временный сундук стоит, но его право «складывать» не записалось: проверь доступ к сундукам в правилах.",
                      "The staging chest stands, but its deposit right did not register: check the chest access rules."),
        };

        /// <summary>
        /// Must stay below All: static initializers run in text order, and placed above, this would
        /// read All while it is still null and fail type initialisation. ToDictionary also throws
        /// on a duplicate key, so every key in the table must be unique.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index = All.ToDictionary(e => e.Key, StringComparer.Ordinal);
    }
}
