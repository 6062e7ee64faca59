using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Русские и английские фразы кампании по ключам «campaign.*». Летопись, статус и ответы
    /// на вопросы о задаче читают этот же словарь.
    /// </summary>
    public static class CampaignTexts
    {
        /// <summary>
        /// Character limit for plan lines, plan answers and status answers. PlanLine is capped once
        /// and then embedded in PlanAnswer, which is capped again, so the final answer never
        /// exceeds this length either.
        /// </summary>
        private const int Maximum = 900;

        /// <summary>
        /// One phrase in both languages. The two templates for a key are expected to use the same
        /// placeholder indexes, because callers pass one argument list regardless of the language
        /// picked.
        /// </summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Lookup key, matched ordinally and case-sensitively through Index, so key builders
            /// must produce exactly this spelling.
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

        /// <summary>
        /// The whole phrase table; Index is built from it during static initialization. Every key
        /// must appear once: a duplicate makes ToDictionary throw while the type initializes, and
        /// after that every member of the class fails. Keys under campaign.block, campaign.pause,
        /// campaign.kind and campaign.ask must be the lowercase names of the matching enum members.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            new Entry("campaign.accepted",
                "Принял задачу «{0}» (этапов: {1}). Дальше иду сам и спрашиваю тебя, только если упрусь в то, чего сам не решу. План: {2}",
                "Task accepted: \"{0}\" (stages: {1}). I go on by myself and ask you only when I hit something I cannot solve. Plan: {2}"),
            new Entry("campaign.proposed",
                "Могу взяться за «{0}» (этапов: {1}). Но автономная кампания выключена. Скажи «разрешаю кампании» (или включи её во вкладке «Права»), и я начну. План: {2}",
                "I can take on \"{0}\" (stages: {1}). But the autonomous campaign is off. Say \"allow campaigns\" (or switch it on in the Rights tab) and I will start. Plan: {2}"),
            new Entry("campaign.satisfied",
                "«{0}» уже есть у меня или не требует работы, добывать нечего.",
                "\"{0}\" is already in my hands or needs no work; there is nothing to get."),
            new Entry("campaign.refuse.exists",
                "Уже иду по задаче «{0}». Скажи «отмени кампанию», если хочешь другую, или «продолжай».",
                "I am already on the task \"{0}\". Say \"cancel the campaign\" for another one, or \"continue\"."),
            new Entry("campaign.refuse.unknown",
                "Не нашёл в игре «{0}». Назови точнее (как предмет называется в игре).",
                "I found no \"{0}\" in the game. Name it more exactly (as the game calls it)."),
            new Entry("campaign.refuse.which",
                "Что именно: {0}? Назови точнее.",
                "Which one exactly: {0}? Say it more precisely."),
            new Entry("campaign.refuse.invalid",
                "Эту задачу я не могу записать: запрос неполный или слишком большой.",
                "I cannot record this task: the request is incomplete or too big."),

            new Entry("campaign.refuse.notready",
                "Модуль кампании сейчас не готов (нет знаний об игре, журнала или исполнителя). Ничего не начато.",
                "The campaign module is not ready (no game knowledge, journal or executor). Nothing was started."),
            new Entry("campaign.refuse.state",
                "Сохранённая кампания повреждена или чужая; исходные данные оставлены, новая не начата.",
                "The saved campaign is damaged or foreign; the original data is kept and no new one was started."),
            new Entry("campaign.refuse.goalpaused",
                "Сначала решим с поручением, которое стоит на паузе: «продолжай» — вернусь к нему, «отмена» — сниму его. Потом дай эту задачу снова.",
                "First the task that is paused: \"continue\" brings it back, \"cancel\" drops it. Then give this task again."),
            new Entry("campaign.refuse.busy",
                "Сейчас идёт другое поручение; сначала его нужно завершить или отменить.",
                "Another task is under way; finish or cancel it first."),

            new Entry("campaign.base.set",
                "База — здесь (сменить: скажи «база здесь» в другом месте).",
                "The base is here (to change it, say \"set base here\" somewhere else)."),
            new Entry("campaign.base.refused",
                "Базу здесь не назначаю: {0}. Скажи «база здесь» в безопасном месте.",
                "I do not make this place the base: {0}. Say \"set base here\" in a safe place."),
            new Entry("campaign.base.why.interior", "это подземелье", "this is a dungeon"),
            new Entry("campaign.base.why.nobuild", "здесь нельзя строить", "building is not allowed here"),
            new Entry("campaign.base.why.threat", "рядом враг", "an enemy is near"),
            new Entry("campaign.base.why.water", "я в воде", "I am in the water"),
            new Entry("campaign.base.why.other", "место не подходит", "this place does not fit"),
            new Entry("campaign.refuse.save",
                "Кампания не сохранена; ничего не начато.",
                "The campaign was not saved; nothing was started."),
            new Entry("campaign.refuse.noplan",
                "Не могу составить план для «{0}»: {1}",
                "I cannot make a plan for \"{0}\": {1}"),
            new Entry("campaign.refuse.local",
                "Командовать кампанией можно только рядом со мной (живой командир, сольная игра).",
                "The campaign can only be ordered near me (a live commander, a solo game)."),

            new Entry("campaign.plan.unknown_item", "в игре нет такого предмета: {0}", "the game has no such item: {0}"),
            new Entry("campaign.plan.unknown_station", "в игре нет такой станции: {0}", "the game has no such station: {0}"),
            new Entry("campaign.plan.unknown_structure", "я не знаю такой постройки: {0}", "I do not know such a structure: {0}"),
            new Entry("campaign.plan.unknown_boss", "я не знаю такого существа или босса: {0}", "I do not know such a creature or boss: {0}"),
            new Entry("campaign.plan.unknown_biome", "я не знаю такого биома: {0}", "I do not know such a biome: {0}"),
            new Entry("campaign.plan.no_route",
                "в игре нет способа получить «{0}»: нет рецепта и источника. Дай готовый предмет или назови другую цель.",
                "the game offers no way to get \"{0}\": no recipe and no source. Give me the finished item or name another goal."),
            new Entry("campaign.plan.cycle",
                "замкнутый круг на «{0}»: чтобы его получить, нужен предмет или инструмент, который делается только из него самого. Дай мне «{0}» или нужный инструмент.",
                "a closed circle at \"{0}\": getting it needs an item or tool that can only be made from it. Give me \"{0}\" or the tool."),
            new Entry("campaign.plan.too_big",
                "план получился слишком большим для одной задачи; раздели её на части.",
                "the plan is too big for one task; split it into parts."),
            new Entry("campaign.plan.invalid", "запрос задачи некорректен", "the task request is not valid"),

            new Entry("campaign.kind.prepare", "подготовка к «{0}»", "getting ready for \"{0}\""),
            new Entry("campaign.kind.starterkit", "стартовое снаряжение", "starter gear"),
            new Entry("campaign.kind.huntcreature", "охота: {0}", "hunting: {0}"),
            new Entry("campaign.kind.summonboss", "призвать босса: {0}", "summon the boss: {0}"),
            new Entry("campaign.kind.fightboss", "бой с боссом: {0}", "fight the boss: {0}"),
            new Entry("campaign.kind.chainitem", "добыть {0} ×{1}", "get {0} x{1}"),
            new Entry("campaign.kind.findlocation", "найти место: {0}", "find the place: {0}"),
            new Entry("campaign.kind.dungeonexpedition", "вылазка в {0}", "expedition into {0}"),
            new Entry("campaign.kind.buildstation", "построить {0}", "build {0}"),
            new Entry("campaign.kind.smelt", "переработать {0} ×{1}", "process {0} x{1}"),
            new Entry("campaign.kind.craft", "изготовить {0} ×{1}", "craft {0} x{1}"),
            new Entry("campaign.kind.brew", "приготовить {0} ×{1}", "prepare {0} x{1}"),
            new Entry("campaign.kind.deliver", "передать {0}", "hand over {0}"),
            new Entry("campaign.kind.recover", "вернуть вещи", "recover my belongings"),
            new Entry("campaign.kind.wait", "ожидание", "waiting"),
            new Entry("campaign.kind.buildstructure", "построить {0}", "build {0}"),
            new Entry("campaign.kind.explore", "разведка: {0}", "explore: {0}"),
            new Entry("campaign.kind.defeatcreature", "победить: {0}", "defeat: {0}"),
            new Entry("campaign.kind.returntorole", "вернуться к своим делам", "go back to my own affairs"),
            new Entry("campaign.kind.none", "этап", "stage"),

            new Entry("campaign.status.running",
                "Задача «{0}»: {1} из {2} этапов; сейчас — {3}.",
                "Task \"{0}\": {1} of {2} stages; now: {3}."),
            new Entry("campaign.status.waiting",
                "Задача «{0}»: {1} из {2} этапов; жду: {3} (этап — {4}).",
                "Task \"{0}\": {1} of {2} stages; waiting: {3} (stage: {4})."),
            new Entry("campaign.status.paused",
                "Задача «{0}»: {1} из {2} этапов. Пауза: {3}. Прогресс сохранён: скажи «продолжай».",
                "Task \"{0}\": {1} of {2} stages. Paused: {3}. Progress is kept: say \"continue\"."),
            new Entry("campaign.status.pausedauto",
                "Задача «{0}»: {1} из {2} этапов. Пауза: {3}; продолжу сам, когда это пройдёт.",
                "Task \"{0}\": {1} of {2} stages. Paused: {3}; I will go on by myself when it passes."),
            new Entry("campaign.status.blocked",
                "Задача «{0}»: {1} из {2} этапов. Остановилась: {3} (этап — {4}). Когда причина устранена, скажи «продолжай».",
                "Task \"{0}\": {1} of {2} stages. Stopped: {3} (stage: {4}). When the cause is fixed, say \"continue\"."),
            new Entry("campaign.status.proposed",
                "Задача «{0}» подготовлена (этапов: {1}), но автономная кампания выключена: скажи «разрешаю кампании».",
                "Task \"{0}\" is prepared (stages: {1}), but the autonomous campaign is off: say \"allow campaigns\"."),
            new Entry("campaign.status.done",
                "Задача «{0}» выполнена: {1} из {2} этапов.",
                "Task \"{0}\" is done: {1} of {2} stages."),
            new Entry("campaign.status.cancelled",
                "Задача «{0}» отменена на {1} этапе из {2}.",
                "Task \"{0}\" was cancelled at stage {1} of {2}."),
            new Entry("campaign.status.none",
                "Кампании нет: ничего большого я сейчас не выполняю.",
                "There is no campaign: I am not working on anything big now."),
            new Entry("campaign.brief", "кампания {0}/{1}", "campaign {0}/{1}"),
            new Entry("campaign.plan.head",
                "План «{0}» ({1} из {2} этапов готово): {3}",
                "Plan \"{0}\" ({1} of {2} stages done): {3}"),
            new Entry("campaign.plan.more", "…и ещё {0}", "...and {0} more"),
            new Entry("campaign.plan.done", "готово", "done"),
            new Entry("campaign.plan.skipped", "не понадобилось", "not needed"),
            new Entry("campaign.plan.now", "сейчас", "now"),
            new Entry("campaign.plan.next", "дальше", "next"),
            new Entry("campaign.plan.blockedstage", "стоит", "stuck"),

            new Entry("campaign.why.waiting",
                "Стою не зря: жду — {0}. Потом продолжу «{1}».",
                "I stand for a reason: waiting for {0}. Then I continue \"{1}\"."),
            new Entry("campaign.why.paused",
                "Стою из-за паузы кампании «{0}»: {1}.",
                "I am standing because the campaign \"{0}\" is paused: {1}."),
            new Entry("campaign.why.blocked",
                "Стою, потому что кампания «{0}» остановилась: {1}.",
                "I am standing because the campaign \"{0}\" stopped: {1}."),

            new Entry("campaign.block.none", "причина не названа", "no reason named"),
            new Entry("campaign.block.noexecutor", "этот вид работы мне пока недоступен", "I cannot do this kind of work yet"),
            new Entry("campaign.block.noknowledge", "в базе знаний об игре нет сведений для этого этапа", "the game knowledge base has nothing for this stage"),
            new Entry("campaign.block.noknownlocation", "не знаю, где это находится", "I do not know where it is"),
            new Entry("campaign.block.notready", "я не готов (здоровье, еда, снаряжение или боеприпасы)", "I am not ready (health, food, gear or ammo)"),
            new Entry("campaign.block.needhelp", "нужна твоя помощь", "I need your help"),
            new Entry("campaign.block.night", "ночь", "night"),
            new Entry("campaign.block.weather", "непогода", "bad weather"),
            new Entry("campaign.block.toofar", "это слишком далеко от дома", "it is too far from home"),
            new Entry("campaign.block.budgettime", "вышло время на этот этап или на всю задачу", "the time for this stage or the whole task ran out"),
            new Entry("campaign.block.budgetrisk", "риск выше разрешённого", "the risk is higher than allowed"),
            new Entry("campaign.block.executorbusy", "я занят другим делом", "I am busy with something else"),
            new Entry("campaign.block.permissionoff", "не разрешено", "not allowed"),
            new Entry("campaign.block.repeateddeath", "я уже несколько раз погиб на этой задаче", "I have already died several times on this task"),
            new Entry("campaign.block.commanderaway", "ты далеко от меня", "the commander is away"),
            new Entry("campaign.block.unsafe", "рядом опасно", "danger nearby"),
            new Entry("campaign.block.missingmaterial", "не хватает материалов", "materials are missing"),
            new Entry("campaign.block.missingstation", "нет нужной станции", "the needed station is missing"),
            new Entry("campaign.block.missingtool", "нет нужного инструмента", "the needed tool is missing"),
            new Entry("campaign.block.unknownitem", "я не знаю такого предмета", "I do not know such an item"),
            new Entry("campaign.block.dependencycycle", "замкнутый круг: для получения нужно то же самое", "a closed circle: getting it needs the same thing"),
            new Entry("campaign.block.unverified", "результат не подтвердился по рюкзаку или миру", "the result is not confirmed by my pack or the world"),
            new Entry("campaign.block.inconsistent", "состояние не сходится (что-то постоянно пропадает или не сходится)", "the state does not add up (something keeps disappearing or does not match)"),
            new Entry("campaign.block.executorrefused", "исполнитель отказался начинать", "the executor refused to start"),
            new Entry("campaign.block.noprogress", "нет подтверждённого прогресса", "no confirmed progress"),
            new Entry("campaign.block.dead", "я погиб", "I died"),
            new Entry("campaign.block.reload", "мир был перезагружен", "the world was reloaded"),
            new Entry("campaign.block.unsupported", "это пока не поддерживается", "this is not supported yet"),
            new Entry("campaign.block.other", "что-то пошло не так", "something went wrong"),

            new Entry("campaign.pause.none", "нет", "none"),
            new Entry("campaign.pause.reload", "мир был перезагружен", "the world was reloaded"),
            new Entry("campaign.pause.death", "я погиб, возвращаю вещи", "I died and am recovering my belongings"),
            new Entry("campaign.pause.ownerlost", "мой владелец сменился", "the executor changed"),
            new Entry("campaign.pause.newcommand", "пришла другая команда", "another command arrived"),
            new Entry("campaign.pause.commanderaway", "ты далеко от меня", "the commander is away"),
            new Entry("campaign.pause.conversation", "идёт разговор", "a conversation is open"),
            new Entry("campaign.pause.danger", "рядом опасность", "danger nearby"),
            new Entry("campaign.pause.permission", "автономная кампания выключена", "the autonomous campaign is switched off"),
            new Entry("campaign.pause.manual", "по твоей просьбе", "at your request"),

            new Entry("campaign.ask.noknownlocation",
                "Нет известного места для «{0}». Пойдёшь со мной туда или отметишь его на карте? Потом скажи «продолжай».",
                "I know no place for \"{0}\". Will you come with me, or mark it on the map? Then say \"continue\"."),
            new Entry("campaign.ask.noexecutor",
                "Этап «{0}» я пока делать не умею. Сделай его сам или скажи «отмени кампанию».",
                "I cannot do the stage \"{0}\" yet. Do it yourself or say \"cancel the campaign\"."),
            new Entry("campaign.ask.notready",
                "К этапу «{0}» я не готов: {1}. Подготовь меня (еда, снаряжение, лечение) и скажи «продолжай».",
                "I am not ready for the stage \"{0}\": {1}. Prepare me (food, gear, healing) and say \"continue\"."),
            new Entry("campaign.ask.missingmaterial",
                "Для «{0}» не хватает материалов. Подбросишь, или мне поискать другой путь? Скажи «продолжай».",
                "\"{0}\" lacks materials. Will you add some, or shall I look for another way? Say \"continue\"."),
            new Entry("campaign.ask.missingstation",
                "Для «{0}» нет нужной станции рядом. Построю её сам, если это разрешено, или поставь её; потом «продолжай».",
                "\"{0}\" has no needed station near. I will build it if allowed, or place it yourself; then \"continue\"."),
            new Entry("campaign.ask.missingtool",
                "Для «{0}» нужен инструмент, которого у меня нет. Дай его или скажи «продолжай», когда он будет.",
                "\"{0}\" needs a tool I do not have. Give it to me or say \"continue\" when I have it."),
            new Entry("campaign.ask.repeateddeath",
                "Я уже погибал на этой задаче: смертей — {0}. Пойдём вместе, дай снаряжение получше или скажи «отмени кампанию»; по «продолжай» попробую ещё раз, осторожнее.",
                "I have already died {0} time(s) on this task. Come with me, give me better gear or say \"cancel the campaign\"; on \"continue\" I will try once more, more carefully."),
            new Entry("campaign.ask.budgettime",
                "Задача идёт уже долго, лимит времени вышел. Скажи «продолжай», чтобы дать ещё время, или «отмени кампанию».",
                "The task has run a long time and the time limit is up. Say \"continue\" to give more time, or \"cancel the campaign\"."),
            new Entry("campaign.ask.permissionoff",
                "Для этапа «{0}» нужно отдельное право: {1}. Разреши его во вкладке «Права» или скажи «продолжай», когда разрешишь.",
                "The stage \"{0}\" needs a separate right: {1}. Allow it in the Rights tab or say \"continue\" when you have."),
            new Entry("campaign.ask.noprogress",
                "На этапе «{0}» нет подтверждённого результата уже несколько попыток. Помоги (покажи место, дай материалы) и скажи «продолжай».",
                "The stage \"{0}\" shows no confirmed result after several tries. Help (show the place, give materials) and say \"continue\"."),
            new Entry("campaign.ask.inconsistent",
                "На этапе «{0}» что-то постоянно не сходится. Проверь, не забирает ли это кто-то, и скажи «продолжай».",
                "On the stage \"{0}\" something never adds up. Check whether someone takes it away, and say \"continue\"."),
            new Entry("campaign.ask.other",
                "Этап «{0}» не получается: {1}. Помоги и скажи «продолжай», или «отмени кампанию».",
                "The stage \"{0}\" does not work: {1}. Help and say \"continue\", or \"cancel the campaign\"."),

            new Entry("campaign.ask.right.boss", "бои с боссами и опасными существами", "fights with bosses and dangerous creatures"),
            new Entry("campaign.ask.right.dungeon", "вылазки в подземелья и склепы", "expeditions into dungeons and crypts"),
            new Entry("campaign.ask.right.build", "строительство станций и построек", "building stations and structures"),
            new Entry("campaign.ask.right.fartravel", "дальние выходы от дома", "going far from home"),
            new Entry("campaign.ask.right.containers", "использование разрешённых сундуков", "using permitted chests"),
            new Entry("campaign.ask.right.autonomy", "автономная кампания", "the autonomous campaign"),

            new Entry("campaign.report.milestone",
                "Задача «{0}»: готово {1} из {2}. Только что — {3}.",
                "Task \"{0}\": {1} of {2} done. Just now: {3}."),
            new Entry("campaign.report.progress",
                "Задача «{0}»: {1} из {2}; сейчас — {3}.",
                "Task \"{0}\": {1} of {2}; now: {3}."),
            new Entry("campaign.report.finished",
                "Задача «{0}» выполнена ({1} из {2} этапов). Возвращаюсь к своим делам.",
                "Task \"{0}\" is done ({1} of {2} stages). Going back to my own affairs."),
            new Entry("campaign.report.blocked",
                "Задача «{0}» остановилась на этапе «{1}»: {2}. Прогресс сохранён ({3} из {4}).",
                "Task \"{0}\" stopped at the stage \"{1}\": {2}. Progress is kept ({3} of {4})."),
            new Entry("campaign.report.death",
                "Я погиб на задаче «{0}» (этап «{1}»). После возврата вещей пересоберу план осторожнее: уровень осторожности {2}.",
                "I died on the task \"{0}\" (stage \"{1}\"). After recovering my things I will re-plan more carefully: caution level {2}."),
            new Entry("campaign.report.deathloot",
                "Добыча убитых зверей ({0} шт.) осталась лежать на земле: места я запомнил и заберу её на следующей охоте.",
                "The loot of {0} kill(s) is still lying on the ground: I remember the places and will pick it up on the next hunt."),
            new Entry("campaign.report.paused",
                "Задача «{0}» на паузе: {1}. Прогресс сохранён ({2} из {3}); скажи «продолжай».",
                "Task \"{0}\" is paused: {1}. Progress is kept ({2} of {3}); say \"continue\"."),
            new Entry("campaign.report.waiting",
                "Задача «{0}»: жду — {1}.",
                "Task \"{0}\": waiting — {1}."),
            new Entry("campaign.report.replanned",
                "Задача «{0}»: обстоятельства изменились, обновил план. Осталось этапов: {1}.",
                "Task \"{0}\": things changed, I updated the plan. Stages left: {1}."),
            new Entry("campaign.report.routeclosed",
                "Задача «{0}»: этот способ не получился ({1}); ищу другой.",
                "Task \"{0}\": that way failed ({1}); looking for another."),

            new Entry("campaign.cancel.done",
                "Кампания «{0}» отменена на {1} этапе из {2}. Что уже добыто и сделано, остаётся у меня.",
                "Campaign \"{0}\" cancelled at stage {1} of {2}. What was gathered and made stays with me."),
            new Entry("campaign.cancel.none", "Открытой кампании нет.", "There is no open campaign."),
            new Entry("campaign.resume.done",
                "Продолжаю задачу «{0}»: {1} из {2} этапов; перед тем проверю запасы и план заново.",
                "Continuing the task \"{0}\": {1} of {2} stages; first I check my stock and the plan again."),
            new Entry("campaign.resume.none",
                "Нет кампании, которую можно продолжить.",
                "There is no campaign to continue."),
            new Entry("campaign.resume.permissionoff",
                "Автономная кампания выключена. Скажи «разрешаю кампании» или включи её во вкладке «Права».",
                "The autonomous campaign is off. Say \"allow campaigns\" or switch it on in the Rights tab."),
            new Entry("campaign.resume.running",
                "Кампания и так идёт: {0}.",
                "The campaign is already running: {0}."),
            new Entry("campaign.resume.spent",
                "Лимиты этой кампании исчерпаны окончательно; скажи новую задачу.",
                "The limits of this campaign are spent for good; give a new task."),

            new Entry("campaign.permission.on",
                "Автономная кампания разрешена, вместе с боями с боссами, вылазками в подземелья, стройкой и дальними выходами для задачи, которую ты назовёшь. Задачу беру после твоей команды.",
                "The autonomous campaign is allowed, together with boss fights, dungeon expeditions, building and going far for the task you name. I take a task on your command."),
            new Entry("campaign.permission.started",
                "Автономная кампания разрешена; начинаю задачу «{0}».",
                "The autonomous campaign is allowed; starting the task \"{0}\"."),
            new Entry("campaign.permission.off",
                "Автономная кампания запрещена; текущую задачу ставлю на паузу.",
                "The autonomous campaign is forbidden; I pause the current task."),
            new Entry("campaign.permission.row", "Автономная кампания", "Autonomous campaign"),

            new Entry("campaign.work.unsupported",
                "«{0}» я пока не умею добывать сам: мои сборщики берут не всё, а рецепта у меня нет. Принеси это мне и скажи «продолжай».",
                "I cannot get \"{0}\" by myself yet: my gatherers do not take everything and I have no recipe for it. Bring it to me and say \"continue\"."),
            new Entry("campaign.work.nochest",
                "Для «{0}» у меня нет разрешённого сундука рядом. Разреши сундук во вкладке «Хозяйство» и скажи «продолжай».",
                "I have no permitted chest near for \"{0}\". Allow a chest in the Economy tab and say \"continue\"."),
            new Entry("campaign.work.chestfull",
                "Разрешённый сундук для «{0}» полон. Освободи его или разреши другой и скажи «продолжай».",
                "The permitted chest for \"{0}\" is full. Empty it or allow another and say \"continue\"."),
            new Entry("campaign.work.chest.take",
                "Беру «{0}» из разрешённых сундуков: {1} шт. Остальное добуду сам.",
                "Taking \"{0}\" from the permitted chests: {1} pcs. I will gather the rest myself."),
            new Entry("campaign.work.chest.none",
                "В разрешённых сундуках нет «{0}»: иду добывать.",
                "The permitted chests hold no \"{0}\": going to gather it."),
            new Entry("campaign.trip.waiting",
                "Жду, пока прогрузится местность вокруг: без этого далеко не уйду.",
                "Waiting for the area around me to load: I will not go far without it."),
            new Entry("campaign.trip.deferred",
                "Далеко пока не ухожу: {0}. Подожду немного и пойду.",
                "Not going far yet: {0}. I wait a little and then go."),
            new Entry("campaign.trip.refused",
                "Остановился: далеко от тебя я не уйду. {0}",
                "I stopped: I will not go far from you. {0}"),
            new Entry("campaign.trip.timeout",
                "Остановился: местность вокруг так и не прогрузилась для дальнего выхода. Пойдём вместе или попробуй позже и скажи «продолжай».",
                "I stopped: the area around me never loaded for a far trip. Come with me, or try later and say \"continue\"."),
            new Entry("campaign.walk.back",
                "Возвращаюсь к тебе: следующему этапу нужно, чтобы ты был рядом.",
                "Coming back to you: the next stage needs you near."),
            new Entry("campaign.work.deliver.ready",
                "Готово, всё у меня в рюкзаке: {0}. Я стою рядом: забери через вкладку инвентаря.",
                "Done, it is all in my pack: {0}. I stand next to you: take it through the inventory tab.")
        };

        /// <summary>
        /// Declared after All on purpose: static field initializers run in textual order, so moving
        /// this above All would build the dictionary from a null array. The comparer is ordinal,
        /// which is why the key builders lowercase with ToLowerInvariant instead of relying on a
        /// case-insensitive match.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index =
            All.ToDictionary(e => e.Key, e => e, StringComparer.Ordinal);

        /// <summary>
        /// Chronicle category of an event, as decided by Classify. Silent makes EventText return an
        /// empty string; every other value picks one report template.
        /// </summary>
        public enum ReportClass : byte
        {
            Silent = 0,
            Milestone = 1,
            Blocked = 2,
            Death = 3,
            Finished = 4,
            Paused = 5,
            Waiting = 6,
            Progress = 7
        }

        /// <summary>
        /// Direct check against the table, independent of any template function. AskText uses it to
        /// decide whether a key exists before choosing a phrase.
        /// </summary>
        public static bool TryGet(string key, out Entry entry) =>
            Index.TryGetValue(key, out entry);

        /// <summary>
        /// Enum name lowercased, for example CampaignBlock.NoKnownLocation becomes
        /// "campaign.block.noknownlocation". A block member without a table entry produces a key
        /// that Ru and En return verbatim.
        /// </summary>
        public static string BlockKey(CampaignBlock block) =>
            "campaign.block." + block.ToString().ToLowerInvariant();

        /// <summary>
        /// Same scheme for pause reasons, for example CampaignPause.OwnerLost becomes
        /// "campaign.pause.ownerlost".
        /// </summary>
        public static string PauseKey(CampaignPause pause) =>
            "campaign.pause." + pause.ToString().ToLowerInvariant();

        /// <summary>
        /// Same scheme for phase kinds, for example CampaignPhaseKind.ChainItem becomes
        /// "campaign.kind.chainitem", whose template takes a name and a count.
        /// </summary>
        public static string KindKey(CampaignPhaseKind kind) =>
            "campaign.kind." + kind.ToString().ToLowerInvariant();

        /// <summary>Ключ фразы отказа планировщика.</summary>
        public static string PlanCodeKey(string code) => "campaign.plan." + code;

        /// <summary>
        /// Uses the same suffix as BlockKey under "campaign.ask.". Not every block has an ask
        /// phrase (night and weather have none), so AskText checks the result with TryGet and falls
        /// back to "campaign.ask.other".
        /// </summary>
        public static string AskKey(CampaignBlock block) =>
            "campaign.ask." + block.ToString().ToLowerInvariant();

        /// <summary>
        /// Formats the Russian template with invariant culture. An unknown key comes back
        /// unchanged. Unlike T, a FormatException from too few arguments is not caught here and
        /// reaches the caller.
        /// </summary>
        public static string Ru(string key, params object[] args)
        {
            // A missing key is returned as is, so an absent phrase shows up in the output as its
            // raw key instead of failing.
            if (!Index.TryGetValue(key, out var entry))
                return key;
            return string.Format(CultureInfo.InvariantCulture, entry.Ru, args);
        }

        /// <summary>
        /// English counterpart of Ru, with the same behaviour for unknown keys and for too few
        /// arguments.
        /// </summary>
        public static string En(string key, params object[] args)
        {
            if (!Index.TryGetValue(key, out var entry))
                return key;
            return string.Format(CultureInfo.InvariantCulture, entry.En, args);
        }

        /// <summary>
        /// Keeps limit - 1 characters and adds a single ellipsis character, so the result is
        /// exactly limit long. For example, a 905-character text with limit 900 becomes 899
        /// characters plus "…".
        /// </summary>
        private static string Cap(string text, int limit) =>
            text.Length <= limit ? text : text.Substring(0, limit - 1) + "…";

        /// <summary>
        /// Подставляет аргументы в шаблон выбранного языка. Если шаблон не собирается с этими
        /// аргументами, возвращает сам ключ.
        /// </summary>
        private static string T(Func<string, string> template, string key, params object[] args)
        {
            // Only FormatException is caught. Anything the template function itself throws, or a
            // null template string, still propagates.
            try
            {
                // The caller's template function decides the language; this method only formats.
                // Surplus arguments are ignored by string.Format, so callers may pass more values
                // than a phrase uses. Too few arguments for a placeholder index raise
                // FormatException.
                return string.Format(CultureInfo.InvariantCulture, template(key), args);
            }
            catch (FormatException)
            {
                // Returns the key, not the half-built template, so a mismatch between a phrase and
                // its arguments shows up as a readable key in chat.
                return key;
            }
        }

        /// <summary>Человеческое название этапа.</summary>
        public static string PhaseLabel(CampaignPhase phase, Func<string, string> template, Func<string, string> name)
        {
            // Display name of the phase's main subject, or an empty string when it has none. The
            // resolver is called only for non-empty identifiers.
            var primary = phase.Primary.Length > 0 ? name(phase.Primary) : "";
            // Falls back to the primary name, so kinds that read the item still get a subject when
            // only Primary is set.
            var item = phase.Item.Length > 0 ? name(phase.Item) : primary;
            switch (phase.Kind)
            {
                // Prepare names the second subject when there is more than one, otherwise the
                // primary. For example, Subjects ["a", "b"] gives name("b").
                case CampaignPhaseKind.Prepare:
                    return T(template, KindKey(phase.Kind),
                        phase.Subjects.Count > 1 ? name(phase.Subjects[1]) : primary);
                // Appends an item suffix only when the phase names an item. For example, Amount 5
                // gives "hunting: <primary> (<item> ×5)". The suffix is built here, not taken from
                // the table, so it uses "×" in both languages.
                case CampaignPhaseKind.HuntCreature:
                    return T(template, KindKey(phase.Kind), primary) +
                           (phase.Item.Length > 0
                               ? " (" + item + " ×" + phase.Amount.ToString(CultureInfo.InvariantCulture) + ")"
                               : "");
                // These kinds format their template with the primary name as the only argument.
                case CampaignPhaseKind.SummonBoss:
                case CampaignPhaseKind.FightBoss:
                case CampaignPhaseKind.FindLocation:
                case CampaignPhaseKind.DungeonExpedition:
                case CampaignPhaseKind.BuildStructure:
                case CampaignPhaseKind.Explore:
                case CampaignPhaseKind.DefeatCreature:
                    return T(template, KindKey(phase.Kind), primary);
                // Adds a count in parentheses when a place is set or more than one is wanted.
                // Amount 3 gives " (3)"; Amount 1 with Where set gives " (1)"; Amount 1 without
                // Where adds nothing. PhaseNow skips its done/total suffix for this kind because
                // the count already appears here.
                case CampaignPhaseKind.BuildStation:
                    return T(template, KindKey(phase.Kind), primary) +
                           (phase.Where.Length > 0 || phase.Amount > 1
                               ? " (" + (phase.Amount > 1
                                   ? phase.Amount.ToString(CultureInfo.InvariantCulture)
                                   : "1") + ")"
                               : "");
                // With more than one subject, only the first three names are joined with ", " and
                // nothing marks the rest. With five subjects, two are left out of the label; with
                // one subject or none, the item name is used.
                case CampaignPhaseKind.Deliver:
                    return T(template, KindKey(phase.Kind),
                        phase.Subjects.Count > 1
                            ? string.Join(", ", phase.Subjects.Take(3).Select(name))
                            : item);
                // Kinds whose templates take no placeholders, so no argument is passed.
                case CampaignPhaseKind.None:
                case CampaignPhaseKind.StarterKit:
                case CampaignPhaseKind.Recover:
                case CampaignPhaseKind.Wait:
                case CampaignPhaseKind.ReturnToRole:
                    return T(template, KindKey(phase.Kind));
                // Every kind not listed above, such as ChainItem, Smelt, Craft and Brew, gets the
                // item name and the amount, matching their "{0} ×{1}" templates.
                default:
                    return T(template, KindKey(phase.Kind), item,
                        phase.Amount.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Строка плана для сообщения в чат, без терминальных этапов.</summary>
        public static string PlanLine(CampaignPlan plan, Func<string, string> template, Func<string, string> name, int maxItems = 7)
        {
            // Terminal phases and the closing ReturnToRole step are dropped, so the numbering
            // covers only the work still to show.
            var shown = plan.Phases.Where(p => !p.IsTerminal && p.Kind != CampaignPhaseKind.ReturnToRole).ToList();
            // One entry per listed phase, each of the form "n) label".
            var items = new List<string>();
            // Numbers follow the filtered list, so they start at 1 even when earlier phases in the
            // plan were dropped.
            var i = 0;
            foreach (var phase in shown.Take(maxItems))
                items.Add((++i).ToString(CultureInfo.InvariantCulture) + ") " + PhaseLabel(phase, template, name));
            // Joined with "; "; an empty list gives an empty string here.
            var text = string.Join("; ", items);
            // Counts the phases left out. For example, 10 shown phases with maxItems 7 list seven
            // and then add the "…and 3 more" phrase.
            if (shown.Count > maxItems)
                text += "; " + T(template, "campaign.plan.more", (shown.Count - maxItems).ToString(CultureInfo.InvariantCulture));
            // A plan with nothing left to show is reported with the "done" phrase instead of an
            // empty string.
            return Cap(text.Length == 0 ? T(template, "campaign.plan.done") : text, Maximum);
        }

        /// <summary>Ответ на «какой план».</summary>
        public static string PlanAnswer(CampaignState state, Func<string, string> template, Func<string, string> name)
        {
            // The plan's name and the plan line come from the state object, while the counters
            // come from DonePhases and TotalPhases.
            var plan = state.Plan;
            // Without a plan, or with a state that is neither Open nor Terminal, the answer is the
            // "no campaign" phrase. A terminal campaign still shows its plan.
            if (plan == null || (!state.Open && !state.Terminal))
                return T(template, "campaign.status.none");
            // Arguments: target name, done count, total count and the already capped plan line.
            // The whole text is capped again because the head adds to its length.
            return Cap(T(template, "campaign.plan.head",
                    plan.TargetName,
                    state.DonePhases.ToString(CultureInfo.InvariantCulture),
                    state.TotalPhases.ToString(CultureInfo.InvariantCulture),
                    PlanLine(plan, template, name)),
                Maximum);
        }

        /// <summary>Короткая приставка к ответу «что делаешь», если конкретное дело — кампания.</summary>
        public static string Brief(CampaignState state, Func<string, string> template) =>
            T(template, "campaign.brief",
                state.DonePhases.ToString(CultureInfo.InvariantCulture),
                state.TotalPhases.ToString(CultureInfo.InvariantCulture));

        /// <summary>Ответ на «какой статус кампании».</summary>
        public static string Status(CampaignOrchestrator orchestrator, Func<string, string> template, Func<string, string> name)
        {
            // All branches read status, pause and block from this state; the counts come from
            // Describe below.
            var state = orchestrator.State;
            // A missing plan and status None give the same "no campaign" answer.
            if (state.Plan == null || state.Status == CampaignStatus.None)
                return T(template, "campaign.status.none");

            // Done, Total and HasPhase come from the orchestrator's own description rather than
            // from the state counters that PlanAnswer and Brief use.
            var info = orchestrator.Describe();
            var target = state.Plan.TargetName;
            var done = info.Done.ToString(CultureInfo.InvariantCulture);
            var total = info.Total.ToString(CultureInfo.InvariantCulture);
            // Label of the current phase, with a done/total suffix for counted work. When Describe
            // reports no phase, the "done" phrase is used instead.
            var now = info.HasPhase ? PhaseNow(state, orchestrator, template, name)
                                    : T(template, "campaign.plan.done");

            string text;
            switch (state.Status)
            {
                // A proposed campaign has not started, so only the target and the stage count are
                // shown.
                case CampaignStatus.Proposed:
                    text = T(template, "campaign.status.proposed", target, total);
                    break;

                // A running campaign that is waiting (Waiting not None) names the waiting reason
                // and the phase; otherwise it just names the current phase.
                case CampaignStatus.Running:
                    text = orchestrator.Waiting != CampaignBlock.None
                        ? T(template, "campaign.status.waiting", target, done, total, T(template, BlockKey(orchestrator.Waiting)), now)
                        : T(template, "campaign.status.running", target, done, total, now);
                    break;

                // Reload, OwnerLost, NewCommand and Manual pauses use the phrase that asks the
                // player to say "continue". Any other pause reason uses the phrase promising to
                // resume by itself.
                case CampaignStatus.Paused:
                    text = T(template,
                        state.Pause == CampaignPause.Reload || state.Pause == CampaignPause.OwnerLost ||
                        state.Pause == CampaignPause.NewCommand || state.Pause == CampaignPause.Manual
                            ? "campaign.status.paused" : "campaign.status.pausedauto",
                        target, done, total, T(template, PauseKey(state.Pause)));
                    break;

                // Both statuses go through AskText, which uses the stored help request when there
                // is one and falls back to the generic "stopped" phrase otherwise.
                case CampaignStatus.Blocked:
                case CampaignStatus.NeedHelp:
                    text = AskText(state.Ask, template, name, state.Block, target, done, total, now);
                    break;

                case CampaignStatus.Done:
                    text = T(template, "campaign.status.done", target, done, total);
                    break;

                case CampaignStatus.Cancelled:
                    text = T(template, "campaign.status.cancelled", target, done, total);
                    break;

                // Any status not handled above gets the generic "stopped" phrase, with the block
                // reason and the current phase.
                default:
                    text = T(template, "campaign.status.blocked", target, done, total,
                        T(template, BlockKey(state.Block)), now);
                    break;
            }
            // Capped because the now label and the help texts can be long.
            return Cap(text, Maximum);
        }

        /// <summary>Текущий этап; для счётных этапов с приставкой «сделано/всего».</summary>
        private static string PhaseNow(CampaignState state, CampaignOrchestrator orchestrator, Func<string, string> template, Func<string, string> name)
        {
            // Prefers the phase the orchestrator is executing. If none is active, the first
            // non-terminal phase of the plan is used.
            var active = orchestrator.ActivePhase;
            if (active == null)
                active = state.Plan.Phases.FirstOrDefault(p => !p.IsTerminal);
            // All phases terminal gives an empty label.
            if (active == null)
                return "";
            var label = PhaseLabel(active, template, name);
            // Adds "done/total" only for counted item work that has started. For example, a Craft
            // phase with Amount 10 and AmountDone 4 reads "craft <item> x10 4/10". A phase with
            // nothing done yet shows no suffix.
            if (active.Amount > 1 && active.Item.Length > 0 && active.AmountDone > 0 &&
                active.Kind != CampaignPhaseKind.BuildStation)
                label = label + " " + active.AmountDone.ToString(CultureInfo.InvariantCulture) + "/" +
                        active.Amount.ToString(CultureInfo.InvariantCulture);
            return label;
        }

        // --- Запрос помощи (Ask) ------------------------------------------------------------

        /// <summary>Фраза из запроса помощи; если запроса нет — общая фраза об остановке.</summary>
        public static string AskText(CampaignAsk ask, Func<string, string> template, Func<string, string> name,
            CampaignBlock block, string target, string done, string total, string now)
        {
            // Without a request, the generic "stopped" phrase is built from the block passed in,
            // with the current phase in the now slot.
            if (ask == null)
                return T(template, "campaign.status.blocked", target, done, total, T(template, BlockKey(block)), now);
            // Отказ планировщика: «для «А» нужно «Б», которого нет и не получается добыть»,
            // без запроса помощи — помочь здесь не в чем.
            if (ask.Code.Length > 0 && TryGet(PlanCodeKey(ask.Code), out _))
            {
                // The subject falls back to the campaign target, so phrases such as "unknown item:
                // {0}" always get a value.
                var subject = ask.Subject.Length > 0 ? name(ask.Subject) : target;
                // Two-level phrase: the planner reason for the code (for example
                // "campaign.plan.no_route") is formatted with the subject first, then placed
                // inside "campaign.refuse.noplan" after the target. Codes without a table entry
                // skip this branch.
                return T(template, "campaign.refuse.noplan", target, T(template, PlanCodeKey(ask.Code), subject));
            }
            // Chooses what the request is about: the named subject, then the kind label, then the
            // campaign target. The kind label is formatted with two empty strings, so kinds whose
            // templates take a name and a count still format, and kinds with fewer placeholders
            // ignore the extras.
            var what = ask.Subject.Length > 0 ? name(ask.Subject)
                     : ask.PhaseKind != CampaignPhaseKind.None ? T(template, KindKey(ask.PhaseKind), "", "")
                     : target;
            // Free text is returned verbatim only when the block passed in, not ask.Block, is
            // NeedHelp.
            if (ask.Text.Length > 0 && block == CampaignBlock.NeedHelp)
                return ask.Text;
            // The phrase is chosen by the request's own block, which can differ from the block
            // argument used just above.
            var key = AskKey(ask.Block);
            // Falls back to the general ask phrase when no specific one exists. Its template takes
            // the stage and the request text, which the default branch below supplies.
            if (!TryGet(key, out _))
                key = "campaign.ask.other";
            // The switch also runs for the fallback key. Cases pass the arguments each block's
            // phrase expects, and surplus ones are ignored by the format call.
            switch (ask.Block)
            {
                // The request text fills the reason slot, as in "not ready for the stage: <text>".
                case CampaignBlock.NotReady:
                    return T(template, key, what, ask.Text);
                case CampaignBlock.RepeatedDeath:
                    // The death count is shown as at least 1, so Amount 0 still reads "1".
                    return T(template, key, Math.Max(1, ask.Amount).ToString(CultureInfo.InvariantCulture));
                case CampaignBlock.PermissionOff:
                    // The missing right is named from the phase kind of the request, not from its
                    // subject.
                    return T(template, key, what, RightText(ask.PhaseKind, template));
                case CampaignBlock.Other:
                    // Other takes the stage and the request text, matching "campaign.ask.other".
                    return T(template, key, what, ask.Text);
                case CampaignBlock.NoKnownLocation:
                    // The "unknown place" phrase has a single placeholder, so only the subject is
                    // passed.
                    return T(template, key, what);
                default:
                    // Every other block passes the subject and the request text. Phrases with one
                    // placeholder or none simply ignore the extras.
                    return T(template, key, what, ask.Text);
            }
        }

        /// <summary>Название отдельного права по типу этапа.</summary>
        public static string RightText(CampaignPhaseKind kind, Func<string, string> template)
        {
            // CampaignPolicy.RightFor maps the phase kind to a right. Boss, Dungeon and Build have
            // their own phrases; any other right is described as the autonomous campaign.
            switch (CampaignPolicy.RightFor(kind))
            {
                case CampaignRights.Boss: return T(template, "campaign.ask.right.boss");
                case CampaignRights.Dungeon: return T(template, "campaign.ask.right.dungeon");
                case CampaignRights.Build: return T(template, "campaign.ask.right.build");
                default: return T(template, "campaign.ask.right.autonomy");
            }
        }

        // --- Почему стою --------------------------------------------------------------------

        /// <summary>
        /// Почему стою, если причина — кампания. Пустая строка — кампании нет или она идёт
        /// без ожидания.
        /// </summary>
        public static string WhyStanding(CampaignOrchestrator orchestrator, Func<string, string> template, Func<string, string> name)
        {
            // The reply is built only from the campaign state and the orchestrator's waiting
            // reason.
            var state = orchestrator.State;
            // An empty string means the campaign is not the reason for standing: there is no plan,
            // or the campaign is closed, including finished or cancelled ones.
            if (state.Plan == null || !state.Open)
                return "";
            var target = state.Plan.TargetName;
            switch (state.Status)
            {
                // Names the pause reason in the "why paused" phrase.
                case CampaignStatus.Paused:
                    return T(template, "campaign.why.paused", target, T(template, PauseKey(state.Pause)));
                // Both statuses report state.Block through the block phrase. The stored help
                // request is not consulted here, unlike in Status.
                case CampaignStatus.Blocked:
                case CampaignStatus.NeedHelp:
                    return T(template, "campaign.why.blocked", target, T(template, BlockKey(state.Block)));
                // A running campaign explains itself only while it waits. The phrase takes the
                // waiting reason first and the target second.
                case CampaignStatus.Running:
                    return orchestrator.Waiting != CampaignBlock.None
                        ? T(template, "campaign.why.waiting", T(template, BlockKey(orchestrator.Waiting)), target)
                        : "";
                // Other statuses, such as Proposed, are not treated as a reason to stand.
                default:
                    return "";
            }
        }

        // --- Летопись -----------------------------------------------------------------------

        /// <summary>К какому классу летописи относится событие.</summary>
        public static ReportClass Classify(CampaignEvent e)
        {
            // Decides which events reach the chronicle and with which template. EventText switches
            // on this result.
            switch (e.Kind)
            {
                // A finished phase is announced only for the kinds listed below. All other kinds,
                // such as hunting, crafting or waiting, finish silently.
                case CampaignEventKind.PhaseDone:
                    switch (e.PhaseKind)
                    {
                        case CampaignPhaseKind.StarterKit:
                        case CampaignPhaseKind.SummonBoss:
                        case CampaignPhaseKind.FightBoss:
                        case CampaignPhaseKind.DungeonExpedition:
                        case CampaignPhaseKind.BuildStation:
                        case CampaignPhaseKind.Smelt:
                        case CampaignPhaseKind.Deliver:
                        case CampaignPhaseKind.BuildStructure:
                        case CampaignPhaseKind.Explore:
                        case CampaignPhaseKind.DefeatCreature:
                            return ReportClass.Milestone;
                    }
                    return ReportClass.Silent;
                // Both event kinds are reported through the help-request path of EventText.
                case CampaignEventKind.Blocked:
                case CampaignEventKind.NeedHelp:
                    return ReportClass.Blocked;
                case CampaignEventKind.Death:
                    return ReportClass.Death;
                case CampaignEventKind.Finished:
                    return ReportClass.Finished;
                // Only pauses the player did not ask for directly are announced: a new command, a
                // world reload or a change of owner. Manual and every other pause reason stay
                // silent.
                case CampaignEventKind.Paused:
                    return e.Pause == CampaignPause.NewCommand || e.Pause == CampaignPause.Reload || e.Pause == CampaignPause.OwnerLost
                        ? ReportClass.Paused : ReportClass.Silent;
                // Only night, weather and a missing permission are announced as waiting; other
                // waiting reasons stay silent.
                case CampaignEventKind.Waiting:
                    return e.Block == CampaignBlock.Night || e.Block == CampaignBlock.Weather ||
                           e.Block == CampaignBlock.PermissionOff
                        ? ReportClass.Waiting : ReportClass.Silent;
                // Progress events are always reported, using the event's phase label or its detail
                // text.
                case CampaignEventKind.Progress:
                    return ReportClass.Progress;
                // A replan that carries a block is reported as a closed route, through the Waiting
                // class, with the event's detail. A replan without a block stays silent.
                case CampaignEventKind.Replanned:
                    return e.Block != CampaignBlock.None ? ReportClass.Waiting : ReportClass.Silent;
                default:
                    return ReportClass.Silent;
            }
        }

        /// <summary>Текст сообщения летописи.</summary>
        public static string EventText(CampaignEvent e, CampaignOrchestrator orchestrator, Func<string, string> template, Func<string, string> name)
        {
            // Only the plan, safety level, board and help request are read from the state; counts
            // and reasons come from the event.
            var state = orchestrator.State;
            // Without a plan, the target is empty instead of failing.
            var target = state.Plan != null ? state.Plan.TargetName : "";
            // Counts are the ones recorded in the event, so a report shows the progress at the
            // moment the event happened.
            var done = e.Done.ToString(CultureInfo.InvariantCulture);
            var total = e.Total.ToString(CultureInfo.InvariantCulture);
            // The phase index is checked against the plan, so a -1 index or one past the end gives
            // no phase and an empty label.
            var phase = state.Plan != null && e.PhaseIndex >= 0 && e.PhaseIndex < state.Plan.Phases.Count
                ? state.Plan.Phases[e.PhaseIndex] : null;
            var label = phase != null ? PhaseLabel(phase, template, name) : "";

            switch (Classify(e))
            {
                case ReportClass.Milestone:
                    return T(template, "campaign.report.milestone", target, done, total, label);
                // The event's detail text is used only when no phase could be resolved and the
                // detail is non-empty; otherwise the phase label fills the slot.
                case ReportClass.Progress:
                    return T(template, "campaign.report.progress", target, done, total,
                        e.Detail.Length > 0 && phase == null ? e.Detail : label);
                case ReportClass.Finished:
                    return T(template, "campaign.report.finished", target, done, total);
                // The death report names the phase and the current SafetyLevel of the state,
                // formatted with invariant culture.
                case ReportClass.Death:
                    var deathText = T(template, "campaign.report.death", target, label,
                        state.SafetyLevel.ToString(CultureInfo.InvariantCulture));
                    // Whatever count HuntOwedLoot.Count returns for state.Board decides the extra
                    // sentence. Zero or less leaves the death report alone.
                    var owed = HuntOwedLoot.Count(state.Board);
                    return owed > 0
                        ? deathText + " " + T(template, "campaign.report.deathloot",
                            owed.ToString(CultureInfo.InvariantCulture))
                        : deathText;
                // Uses the pause reason of the event rather than the current one in the state.
                case ReportClass.Paused:
                    return T(template, "campaign.report.paused", target, T(template, PauseKey(e.Pause)), done, total);
                // Classify also maps blocked replans to Waiting, so the event kind separates the
                // closed-route phrase from a real wait.
                case ReportClass.Waiting:
                    return e.Kind == CampaignEventKind.Replanned
                        ? T(template, "campaign.report.routeclosed", target, e.Detail)
                        : T(template, "campaign.report.waiting", target, T(template, BlockKey(e.Block)));
                // A question recorded with the event is shown verbatim. Without one, the text is
                // built from the state's current help request, with the event's block and the
                // phase label in the now slot.
                case ReportClass.Blocked:
                    return e.Question.Length > 0
                        ? e.Question
                        : AskText(state.Ask, template, name, e.Block, target, done, total, label);
                // Silent events give an empty string, which callers can treat as "nothing to
                // post".
                default:
                    return "";
            }
        }
    }
}
