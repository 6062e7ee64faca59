using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The Archwright's own texts. Every string the construction project
    /// shows, keyed, in Russian and English, with parameters filled in by
    /// <c>String.Format</c>.</summary>
    public static class ArchTexts
    {
        /// <summary>One text: the key, the Russian and the English version.</summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Must be unique across All; the index is built on it and rejects repeats. Keys are
            /// lowercase and are matched exactly.
            /// </summary>
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }

            /// <summary>
            /// Nothing is checked here. An entry with a null text makes string.Format throw when
            /// that text is filled in, and the template methods return null for it. default(Entry)
            /// has all three members null.
            /// </summary>
            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        /// <summary>Every text.</summary>
        public static readonly Entry[] All = new[]
        {
            // What is built, as the dialogue names it.
            new Entry("arch.kind.house.acc", "небольшой дом", "a small house"),
            new Entry("arch.kind.house.nom", "дом", "house"),
            new Entry("arch.kind.hall.acc", "длинный дом", "a longhouse"),
            new Entry("arch.kind.hall.nom", "длинный дом", "longhouse"),
            new Entry("arch.kind.workshop.acc", "мастерскую", "a workshop"),
            new Entry("arch.kind.workshop.nom", "мастерская", "workshop"),
            new Entry("arch.kind.storehouse.acc", "склад", "a storehouse"),
            new Entry("arch.kind.storehouse.nom", "склад", "storehouse"),
            new Entry("arch.kind.shelter.acc", "навес", "a shelter"),
            new Entry("arch.kind.shelter.nom", "навес", "shelter"),
            new Entry("arch.kind.tower.acc", "башню", "a tower"),
            new Entry("arch.kind.tower.nom", "башня", "tower"),
            new Entry("arch.kind.fence.acc", "ограду участка", "a fence around the plot"),
            new Entry("arch.kind.fence.nom", "ограда", "fence"),
            new Entry("arch.kind.path.acc", "дорожку", "a path"),
            new Entry("arch.kind.path.nom", "дорожка", "path"),
            new Entry("arch.kind.dock.acc", "причал", "a dock"),
            new Entry("arch.kind.dock.nom", "причал", "dock"),

            // Shapes, palettes.
            new Entry("arch.shape.l", "Г-образный в плане", "L-shaped in plan"),
            new Entry("arch.shape.t", "Т-образный в плане", "T-shaped in plan"),
            new Entry("arch.palette.wood", "деревянный", "all wood"),
            new Entry("arch.palette.stonebase", "каменное основание и деревянные стены", "a stone base with wooden walls"),
            new Entry("arch.palette.coreframe", "деревянный с каркасом из цельной древесины", "wooden with a core-wood frame"),
            new Entry("arch.palette.stonecore", "каменное основание, деревянные стены, каркас из цельной древесины", "a stone base, wooden walls and a core-wood frame"),
            new Entry("arch.palette.darkframe", "деревянный с тёмным каркасом", "wooden with a dark-wood frame"),

            // Roof.
            new Entry("arch.roof.gable", "двускатная крыша {0}° с коньком, фронтоны закрыты", "a gable roof at {0}° with a ridge and closed gable ends"),
            new Entry("arch.roof.hip", "вальмовая крыша {0}° без открытых торцов", "a hip roof at {0}° with no open ends"),
            new Entry("arch.roof.none", "без крыши", "no roof"),

            // Foundation.
            new Entry("arch.found.flat", "стоит прямо на ровной земле", "it stands directly on level ground"),
            new Entry("arch.found.piles", "ставлю на сваи ({0} опор): склон выравниваю опорами, землю не копаю", "on piles ({0} supports): the slope is levelled with supports, the ground is not dug"),
            new Entry("arch.found.stone", "на каменном основании высотой {0} м", "on a stone base {0} m high"),
            new Entry("arch.found.steps", "к двери ведут ступени ({0})", "steps lead up to the door ({0})"),

            // Style.
            new Entry("arch.style.nordic", "Северный дом: столб на каждом узле стен, бревенчатые пояса по верху стен и под полом, пол поднят над землёй.", "A Nordic house: a post on every wall node, log bands along the wall tops and under the floor, the floor raised above the ground."),
            new Entry("arch.style.vent", "Над очагом в коньке дымовое окно ({0}): дым уходит вверх, а дождь на огонь не попадает.", "Over the fire the ridge has a smoke vent ({0}): the smoke rises out and the rain does not reach the fire."),
            new Entry("arch.style.overhang", "Крыша выступает на {0} м за фронтоны: вход и торцы под навесом.", "The roof runs {0} m past the gable ends: the entrance and the ends are covered."),
            new Entry("arch.int.rug", "ковёр у очага", "a rug by the fire"),
            new Entry("arch.int.banner", "знамёна ({0})", "banners ({0})"),

            // The explain.
            new Entry("arch.explain.main", "Построю {0} {1}×{2} м: {3}; {4}; {5}.", "I will build {0} {1}×{2} m: {3}; {4}; {5}."),
            new Entry("arch.explain.shape", " Форма: {0}.", " Shape: {0}."),
            new Entry("arch.explain.openings", " Окон: {0}, дверей: {1}{2}.", " Windows: {0}, doors: {1}{2}."),
            new Entry("arch.explain.centred", " (дверь по центру фасада)", " (the door is centred on the facade)"),
            new Entry("arch.explain.interior", " Внутри: {0}.", " Inside: {0}."),
            new Entry("arch.explain.exterior", " Снаружи: {0}.", " Outside: {0}."),
            new Entry("arch.explain.station", " Сначала поставлю верстак рядом: без него молоток ничего не построит.", " First I will put a workbench next to it: without one the hammer builds nothing."),
            new Entry("arch.explain.station_inside", " Сначала поставлю верстак внутри будущей мастерской, на его месте: без него молоток ничего не построит. Стены и крышу возведу вокруг него, а потом проверю по правилам игры, что верстак под крышей.", " First I will put the workbench inside the future workshop, where it will stay: without one the hammer builds nothing. I build the walls and the roof around it and then check with the game's rules that the workbench is under the roof."),
            new Entry("arch.explain.station_open", " Честно: по правилам игры верстак останется без рабочей крыши ({0}), работать на нём нельзя.", " To be honest: by the game's rules the workbench will not have a working roof ({0}), so it cannot be used."),
            new Entry("arch.station.no_roof", "над ним нет крыши", "there is no roof above it"),
            new Entry("arch.station.exposed", "крыша есть, но укрытие {0}% меньше нужных 70%", "there is a roof, but the cover is {0}%, below the 70% the game asks for"),
            new Entry("arch.explain.station_ok", " Игра проверила укрытие: верстак под крышей, на нём можно работать.", " The game's check (Cover): the workbench is under the roof and can be used."),
            new Entry("arch.explain.station_roofless", " Но игра всё равно не считает верстак под рабочей крышей: {0}. Работать на нём нельзя, это надо исправить.", " But by the game's own check (Cover) the workbench still has no working roof: {0}. It cannot be used; this has to be fixed."),
            new Entry("arch.explain.size_adjusted", " Размер {0}×{1} м округлён до сетки игры в 2 м: делаю {2}×{3} м.", " The size {0}×{1} m was rounded to the game's 2 m grid: I make {2}×{3} m."),
            new Entry("arch.explain.work", " Всего {0} частей, примерно {1} мин работы.", " In all {0} pieces, about {1} min of work."),
            new Entry("arch.explain.cost", " Нужно: {0}.", " Needed: {0}."),
            new Entry("arch.explain.cost_ok", " Материалов хватает.", " The materials are enough."),
            new Entry("arch.explain.staged", " Все материалы весят {0} кг, а в рюкзак влезает не больше {1} кг, поэтому строю по частям: основание, стены, потом крыша. Сначала потрачу то, что уже в рюкзаке, за остальным схожу сам; число ходок примерно {2}.", " All the materials weigh {0} kg and my pack takes {1} kg at most, so I build in parts: foundation, walls, then the roof. I spend what the pack holds first and fetch the rest myself, about {2} trips."),
            new Entry("arch.explain.structure_ok", " Прочность посчитана по правилам игры: запас опоры у самой слабой части {0}× от минимума. Это предварительный расчёт; после установки сверю его с настоящей игрой.", " Strength was computed with the game's rules: the weakest piece has {0}× the minimum support. This is a prediction; after placing I compare it with the real game."),
            new Entry("arch.explain.structure_prelim", " Прочность проверена только грубо (без расчёта игры).", " Strength was only checked roughly (without the game's rules)."),
            new Entry("arch.explain.reinforced", " Для устойчивости усилил или добавил частей: {0}.", " For stability I strengthened or added pieces: {0}."),
            new Entry("arch.explain.score", " Оценка проекта {0} из 100: симметрия {1}%, пропорции {2}%, защита от погоды {3}%, удобство {4}%.", " Design score {0} of 100: symmetry {1}%, proportions {2}%, weather cover {3}%, comfort {4}%."),
            new Entry("arch.term.symmetry", "симметрия фасадов", "symmetry of the facades"),
            new Entry("arch.term.alignment", "посадка на сетку игры", "fit to the game's grid"),
            new Entry("arch.term.weather", "защита от погоды и свет", "weather cover and light"),
            new Entry("arch.term.proportion", "пропорции", "proportions"),
            new Entry("arch.term.material", "единство материалов", "unity of materials"),
            new Entry("arch.term.function", "удобство внутри", "comfort inside"),
            new Entry("arch.term.structure", "запас прочности", "structural reserve"),
            new Entry("arch.term.cost", "цена за площадь", "cost per area"),
            new Entry("arch.explain.strong", " Лучше всего удалось: {0} ({1}%).", " Strongest point: {0} ({1}%)."),
            new Entry("arch.explain.weak", " Слабее всего: {0} ({1}%).", " Weakest point: {0} ({1}%)."),
            new Entry("arch.explain.compared", " Сравнил вариантов: {0}, отбросил по геометрии или прочности: {1}.", " I compared {0} designs and dropped {1} for geometry or strength."),
            new Entry("arch.explain.confirm", " Пока ничего не потрачено и не поставлено. Подтверди: «подтверждаю стройку».", " Nothing has been spent or placed yet. Confirm with: \"confirm building\"."),

            // The interior pass.
            new Entry("arch.int.bed", "кровать под крышей", "a bed under the roof"),
            new Entry("arch.int.fire", "очаг с запасом высоты для дыма", "a fire with room for the smoke"),
            new Entry("arch.int.chest", "сундуки ({0})", "chests ({0})"),
            new Entry("arch.int.table", "стол со стульями", "a table with chairs"),
            new Entry("arch.int.bench", "скамьи у стола", "benches at the table"),
            new Entry("arch.int.workbench", "верстак под крышей", "a workbench under the roof"),
            new Entry("arch.int.forge", "кузница под высокой крышей", "a forge under a high roof"),
            new Entry("arch.int.ladder", "лестница между этажами", "a ladder between the floors"),
            new Entry("arch.ext.torch", "факелы у двери", "torches by the door"),
            new Entry("arch.ext.path", "дорожка к двери", "a path to the door"),
            new Entry("arch.ext.gate", "ворота по центру стороны", "a gate in the middle of the side"),

            // Why a request did not end in a building.
            new Entry("arch.out.need_materials", "Построить {0} можно, но не хватает материалов: {1}. Скажи, если мне сначала добыть недостающее.", "I can build {0}, but the materials are short: {1}. Tell me if I should gather what is missing first."),
            new Entry("arch.out.unreachable", "Часть этого мне здесь не достать сам: {0}. Принеси это или подскажи другое место.", "I cannot bring some of this here myself: {0}. Bring it, or show me another place."),
            new Entry("arch.out.need_station", "Для стройки нужна рабочая станция «{0}» рядом, а её нет. Поставь её или разреши мне сначала сделать верстак.", "Building needs the station \"{0}\" nearby and there is none. Put one down or let me make a workbench first."),
            new Entry("arch.out.no_stable", "Не нашёл устойчивый проект: {0}. Ничего не потрачено.", "I found no stable design: {0}. Nothing was spent."),
            new Entry("arch.out.no_site", "Здесь строить нельзя: {0}. Ничего не потрачено; покажи другое место.", "Building here is not possible: {0}. Nothing was spent; show me another place."),
            new Entry("arch.out.no_pieces", "В таблице игры нет нужной части ({0}); такой проект собрать не из чего.", "The game's piece table has no {0}; this design cannot be assembled."),
            new Entry("arch.out.unknown_pieces", "Мне неизвестны части: {0}. Их сначала нужно изучить.", "I do not know these pieces yet: {0}. They have to be learned first."),
            new Entry("arch.out.nothing", "Нечего строить.", "There is nothing to build."),
            new Entry("arch.out.dock", "Причал этой версией не строится: сваи в воде я ещё не проверял в игре.", "This version does not build docks: piles in water have not been checked in the game."),
            new Entry("arch.out.moved", "Запрошенное место не подошло; выбрал осмотренный участок в {0} м.", "The requested spot did not fit; I picked an inspected site {0} m away."),
            new Entry("arch.out.busy", "Сначала закончи или отмени текущую стройку.", "Finish or cancel the current building first."),
            new Entry("arch.out.expired", "Предложение устарело. Скажи, что строить, ещё раз.", "The proposal has expired. Tell me again what to build."),
            new Entry("arch.out.no_proposal", "Нет предложения, которое можно подтвердить.", "There is no proposal to confirm."),
            new Entry("arch.out.started", "Принято: строю {0} {1}×{2} м, {3} частей по порядку основание, опоры, стены, крыша, обстановка. Расходую настоящие материалы; завершение подтвержу обходом.", "Accepted: building {0} {1}×{2} m, {3} pieces in order: foundation, posts, walls, roof, furnishings. I spend real materials; I confirm completion by a walk-through."),

            // Failure reasons, as shown.
            new Entry("arch.fail.steep", "склон слишком крутой, а землю я не меняю", "the slope is too steep and I do not reshape the ground"),
            new Entry("arch.fail.water", "в области проекта вода", "there is water inside the footprint"),
            new Entry("arch.fail.blocked", "место занято препятствием", "the place is blocked by an obstacle"),
            new Entry("arch.fail.entrance", "вход упирается в склон, воду или препятствие", "the entrance runs into a slope, water or an obstacle"),
            new Entry("arch.fail.too_large", "проект слишком велик для одной стройки", "the design is too large for one building"),
            new Entry("arch.fail.no_terrain", "высота земли неизвестна: участок не загружен", "the ground height is unknown: the area is not loaded"),
            new Entry("arch.fail.invalid", "проект внутренне противоречив", "the design contradicts itself"),
            new Entry("arch.fail.piece", "в игре нет части «{0}»", "the game has no piece \"{0}\""),

            // Stage names, for the status line.
            new Entry("arch.stage.foundation", "основание", "foundation"),
            new Entry("arch.stage.floors", "пол", "floor"),
            new Entry("arch.stage.posts", "опоры", "posts"),
            new Entry("arch.stage.walls", "стены", "walls"),
            new Entry("arch.stage.roof", "крыша", "roof"),
            new Entry("arch.stage.interior", "обстановка", "furnishings"),
            new Entry("arch.stage.exterior", "двор", "surroundings"),

            // Status.
            new Entry("arch.status.none", "Сейчас ничего не строю.", "I am not building anything now."),
            new Entry("arch.status.planning", "Подбираю проект по участку и материалам…", "Designing for the site and the materials…"),
            new Entry("arch.status.proposed", "Жду твоего подтверждения: {0}.", "Waiting for your confirmation: {0}."),
            new Entry("arch.status.line", "Строю {0}: готово {1} из {2} частей ({3}%), сейчас {4}.", "Building the {0}: {1} of {2} pieces done ({3}%), now {4}."),
            new Entry("arch.status.verify", "Проверяю готовую постройку «{0}»: на месте физически {1} из {2} частей.", "Checking the finished {0}: {1} of {2} pieces physically in place."),
            new Entry("arch.status.paused", "Стройка «{0}» на паузе: {1}. Готово {2} из {3}.", "Building the {0} is paused: {1}. {2} of {3} done."),
            new Entry("arch.status.blocked", "Стройка «{0}» остановлена: {1}. Готово {2} из {3}; скажи «достроить», когда причина устранена.", "Building the {0} is stopped: {1}. {2} of {3} done; say \"finish building\" when the cause is gone."),
            new Entry("arch.status.done", "Постройка «{0}» готова: все {1} частей на месте и проверены повторным обходом.", "The {0} is finished: all {1} pieces are in place and re-checked by a walk-through."),
            new Entry("arch.status.cancelled", "Стройку «{0}» отменил: готовые {1} частей остаются на месте, разбор я не делаю.", "Building the {0} was cancelled: the {1} finished pieces stay, I do not tear anything down."),
            new Entry("arch.status.resume", "Продолжаю стройку «{0}»: готово {1} из {2}; уже стоящее проверю и второй раз не поставлю.", "Resuming the {0}: {1} of {2} done; what already stands is checked and not placed twice."),

            // Activity and trips.
            new Entry("arch.status.activity", "строю {0}: {1}/{2}", "building the {0}: {1}/{2}"),
            new Entry("arch.status.trip", "строю: {0}/{1} деталей, ходка {2}", "building: {0}/{1} pieces, trip {2}"),
            new Entry("arch.status.trip_gather", "строю: {0}/{1} деталей, ходка {2}: за материалами ({3})", "building: {0}/{1} pieces, trip {2}: fetching the materials ({3})"),
            new Entry("arch.trip.display", "материалы для стройки, ходка {0}", "materials for the building, trip {0}"),
            new Entry("arch.trip.go", "Ходка {0}: материалов для следующих деталей в рюкзаке нет, иду за ними: {1}.", "Trip {0}: the pack does not hold the materials of the next pieces, going for them: {1}."),
            new Entry("arch.trip.back", "Ходка {0} закончена: материалы в рюкзаке, продолжаю стройку ({1}/{2} деталей).", "Trip {0} is done: the materials are in my pack, building on ({1}/{2} pieces)."),
            new Entry("arch.trip.failed", "Ходка {0} не удалась: {1}. Готово {2} из {3} деталей; когда причина устранена, скажи «достроить».", "Trip {0} failed: {1}. {2} of {3} pieces are done; say \"finish building\" when the cause is gone."),
            new Entry("arch.trip.why_pack_full", "в рюкзаке нет места даже для следующих деталей ({0} кг из {1}): разгрузи его или забери вещи", "the pack has no room even for the next pieces ({0} kg of {1}): unload it or take some things"),
            new Entry("arch.trip.why_unobtainable", "сам не могу добыть: {0}", "I cannot bring this by myself: {0}"),
            new Entry("arch.trip.why_no_progress", "после прошлой ходки не прибавилось ни одной детали", "no piece was built after the previous trip"),
            new Entry("arch.trip.why_campaign", "добыча материалов не завершилась", "the gathering of the materials did not finish"),
            new Entry("arch.trip.why_refused", "добычу не приняли: {0}", "the gathering was not accepted: {0}"),

            // Blocks.
            new Entry("arch.block.piece_lost", "часть пропала или потеряла опору", "a piece is gone or lost its support"),
            new Entry("arch.block.materials", "материалы закончились: {0}", "the materials ran out: {0}"),
            new Entry("arch.block.station", "рядом нет верстака", "there is no workbench nearby"),
            new Entry("arch.block.site", "место изменилось или стало недоступным", "the place changed or became unavailable"),
            new Entry("arch.block.site_why", "место изменилось или стало недоступным: {0}", "the place changed or became unavailable: {0}"),
            new Entry("arch.block.creature", "на месте стройки стоит {0}", "{0} is standing on the build site"),
            new Entry("arch.block.unstable", "часть «{0}» не устоит: опоры не хватает", "the piece {0} would not stand: there is not enough support"),
            new Entry("arch.status.site_wait", "Смотрю на место ещё раз: {0}", "Looking at the place again: {0}"),
            new Entry("arch.status.step_out", "Отхожу от места стройки, чтобы не замуровать себя", "Stepping away from the build site so I do not wall myself in"),
            new Entry("arch.status.look_out", "Заперт своей постройкой: ищу выход", "Shut in by my own building: looking for a way out"),
            new Entry("arch.status.step_off", "Стою на настиле без ступенек: схожу вниз с его края", "I am on the floor and there are no steps up to it: stepping down off its edge"),
            new Entry("arch.status.take_down", "Замурован своей постройкой: снимаю одну свою часть, выйду и поставлю её обратно", "Walled in by my own building: taking one of my own pieces down, I will step out and put it back"),
            new Entry("arch.block.shut_in", "я замурован собственной постройкой и не нашёл, какую свою часть снять, чтобы выйти", "I am walled in by my own building and found no piece of my own to take down to get out"),
            new Entry("arch.block.cannot_step", "не могу отойти от места, где должна встать следующая часть", "I cannot get away from the place where the next piece goes"),
            new Entry("arch.site.obstacle", "мешает {0}", "{0} is in the way"),
            new Entry("arch.site.occupied", "место уже занято: {0}", "the place is already taken by {0}"),
            new Entry("arch.site.water", "вода или нет опоры под ногами", "water or no ground to stand on"),
            new Entry("arch.site.forbidden", "запретная зона: оберег, запрет строительства или подземелье", "a forbidden area: a ward, a no-build zone or a dungeon"),
            new Entry("arch.site.structure", "опоры не хватает", "there is not enough support"),
            new Entry("arch.site.dense", "вокруг слишком много предметов", "there are too many objects around"),
            new Entry("arch.site.biome", "игра не разрешает ставить эту часть в этом биоме", "the game does not allow this piece in this biome"),
            new Entry("arch.block.in_way", "Отойди, ты стоишь на месте стройки", "Step aside, you are standing on the build site"),
            new Entry("arch.block.budget", "лимит затрат, который ты подтвердил, исчерпан", "the spending limit you confirmed is used up"),
            new Entry("arch.block.interrupted", "работа была прервана", "the work was interrupted"),
            new Entry("arch.block.hammer", "нет исправного молотка", "there is no usable hammer"),
            new Entry("arch.block.rebuilds", "слишком много потерянных частей: так не достроить", "too many lost pieces: it cannot be finished like this"),

            // The station.
            new Entry("arch.station.own", "Рядом нет верстака, ставлю свой: {0}.", "There is no workbench nearby, placing my own: {0}."),
            new Entry("arch.block.station_own", "рядом нет верстака, а свой не поставить: {0}", "there is no workbench nearby and I cannot place my own: {0}"),
            new Entry("arch.station.why_right", "ты не разрешил кампании строить", "the campaign's Build right is not granted"),
            new Entry("arch.station.why_materials", "на верстак нужно: {0}", "a workbench needs: {0}"),
            new Entry("arch.station.why_spot", "рядом нет подходящего места", "there is no fitting place nearby"),
            new Entry("arch.station.why_tries", "свой верстак я уже ставил, а он не помог", "I already placed a workbench of my own and it did not help"),
            new Entry("arch.station.why_other", "станцию «{0}» я сам не ставлю", "I do not place the station \"{0}\" myself"),

            // Resuming a paused building.
            new Entry("arch.resume.station", "Верстак есть — продолжаю стройку.", "There is a workbench now — building on."),
            new Entry("arch.resume.materials", "Материалы есть — продолжаю стройку.", "The materials are here — building on."),
            new Entry("arch.resume.tool", "Молоток есть — продолжаю стройку.", "I have a hammer again — building on."),

            // The request did not match.
            new Entry("arch.parse.bad", "Не понял, что строить. Скажи, например: «построй дом 6 на 8», «построй мастерскую», «огороди участок».", "I did not get what to build. Say for example: \"build a house 6 by 8\", \"build a workshop\", \"fence the plot\"."),

            // Errors, as shown.
            new Entry("arch.err.journal_corrupt", "Журнал постройки повреждён: {0}", "The building journal is damaged: {0}"),
            new Entry("arch.err.journal_unsaved", "Журнал постройки не сохранён: {0}", "The building journal was not saved: {0}"),
            new Entry("arch.err.memory_pending", "Подтверждённый результат прошлой стройки ещё не сохранён в памяти; журнал оставлен для повторной доставки.", "The confirmed result of the previous building is not yet saved to memory; the journal is kept for another delivery."),
            new Entry("arch.err.no_direction", "Не могу спланировать: моя позиция или направление взгляда не определены.", "I cannot plan: my position or facing direction is not known."),
            new Entry("arch.err.command_refused", "Игровой исполнитель не принял команду на стройку.", "The game's executor did not accept the building command."),
            new Entry("arch.err.no_module", "Модуль стройки недоступен.", "The building module is not available."),
            new Entry("arch.err.no_costs", "Для этой части нет подтверждённого расхода обычных материалов.", "This piece has no confirmed cost in ordinary materials."),
            new Entry("arch.err.too_many_costs", "У части слишком много видов материалов.", "The piece needs too many kinds of materials."),
            new Entry("arch.err.rare_material", "Расходуются только обычные материалы; редкие, трофеи и модовые не тратятся на стройку.", "Only ordinary materials are spent; rare ones, trophies and modded items never go into a building."),
            new Entry("arch.status.settling_memory", "Сохраняю подтверждённый результат в память до следующей строительной операции.", "Saving the confirmed result to memory before the next building step."),
            new Entry("arch.status.finish_previous", "Сначала закончу прежнюю операцию.", "I finish the previous operation first."),
            new Entry("arch.memory.built", "Построил {0}: {1} частей на месте, подтверждено повторным обходом.", "Built {0}: {1} pieces in place, confirmed by a second walk-through."),
            new Entry("arch.ui.house", "Спланируй дом по участку и материалам", "Plan a house for the site and the materials"),
        };

        /// <summary>
        /// Built once, when the class is first used, from the contents of All at that moment; later
        /// writes into the All array never reach the lookups. ToDictionary throws on a repeated
        /// key, so two entries with the same key make every use of ArchTexts fail with a
        /// TypeInitializationException. Ordinal comparison makes keys case-sensitive and
        /// independent of the current culture, so "arch.Kind.house.nom" is not found.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index =
            All.ToDictionary(e => e.Key, StringComparer.Ordinal);

        /// <summary>True when the key is a known text.</summary>
        public static bool Has(string key)
        {
            // Throws ArgumentNullException for a null key, like any Dictionary lookup. It does not
            // return false.
            return Index.ContainsKey(key);
        }

        /// <summary>The Russian text for a key, with the parameters filled in.
        /// An unknown key is returned unchanged.</summary>
        public static string Ru(string key, params object[] args)
        {
            // A null key throws here, before the unknown-key fallback is reached.
            if (!Index.TryGetValue(key, out Entry e))
            {
                // An unknown key comes back as is, with the arguments unused and never run through
                // Format. A missing text then shows up as its key on screen instead of failing.
                return key;
            }

            // Invariant culture formats numbers the same way in both languages: a stone base of
            // 1.5 m reads "высотой 1.5 м", not "1,5". If the template has a placeholder with no
            // matching argument (for example "arch.explain.main", which needs six, called with
            // five), string.Format throws a FormatException. Extra arguments are ignored. Passing
            // an explicit null array throws instead of filling in.
            return string.Format(CultureInfo.InvariantCulture, e.Ru, args);
        }

        /// <summary>The English text for a key, with the parameters filled in.</summary>
        public static string En(string key, params object[] args)
        {
            // Same lookup and fallback as Ru. The English and Russian texts of one key use the
            // same placeholder numbers, so one argument list serves both.
            if (!Index.TryGetValue(key, out Entry e))
            {
                return key;
            }

            // Same Format rules as Ru: invariant numbers, a FormatException when arguments are
            // missing, extra ones ignored.
            return string.Format(CultureInfo.InvariantCulture, e.En, args);
        }

        /// <summary>Russian text before filling in.</summary>
        public static string RuTemplate(string key)
        {
            // Returns the text with its placeholders unfilled, for callers that format it
            // themselves. An unknown key comes back unchanged.
            return Index.TryGetValue(key, out Entry e) ? e.Ru : key;
        }

        /// <summary>English text before filling in.</summary>
        public static string EnTemplate(string key)
        {
            // English twin of RuTemplate: the raw template, or the key itself when unknown.
            return Index.TryGetValue(key, out Entry e) ? e.En : key;
        }

        /// <summary>A translate function for the chosen language.</summary>
        public static Func<string, string> Provider(bool russian)
        {
            // The returned function fills nothing in: texts with placeholders come back with "{0}"
            // and the rest intact. The language is fixed when the function is made; the key is
            // looked up on every call. A null key throws, as with the dictionary.
            return key => Index.TryGetValue(key, out Entry e) ? (russian ? e.Ru : e.En) : key;
        }

        /// <summary>The kind of the project as a key, in the given case.</summary>
        public static string KindKey(ArchKind kind, bool accusative = false)
        {
            // Only the kinds house, hall, workshop, storehouse, shelter, tower, fence, path and
            // dock have texts. A member whose lowered name is not among them, or an undefined
            // numeric value (which ToString writes as digits), gives a key that is not in the
            // table, so Ru and En return that key. ToLowerInvariant keeps the key the same
            // whatever the player's culture. Example: a member named Workshop with accusative true
            // gives "arch.kind.workshop.acc", which is "мастерскую" or "a workshop". The
            // accusative forms carry the English article and go after "build"; the nominative
            // forms go where the English text already has "the".
            return "arch.kind." + (kind == ArchKind.SmallHouse ? "house" : kind.ToString().ToLowerInvariant())
                + (accusative ? ".acc" : ".nom");
        }

        /// <summary>The key of a stage name.</summary>
        public static string StageKey(ArchStage stage)
        {
            // Texts exist for the stages foundation, floors, posts, walls, roof, interior and
            // exterior. A member named Floors gives "arch.stage.floors". Any other name gives a
            // key that the lookups return unchanged.
            return "arch.stage." + stage.ToString().ToLowerInvariant();
        }

        /// <summary>The key of a failure reason.</summary>
        public static string FailKey(ArchFailure failure)
        {
            // Every value not listed, including any added to ArchFailure later, is reported as
            // "the design contradicts itself". Only "arch.fail.piece" has a placeholder: callers
            // must pass the piece name for MissingPiece, or the Format in Ru and En throws. The
            // other failure texts take no arguments.
            switch (failure)
            {
                case ArchFailure.TerrainTooSteep:
                    return "arch.fail.steep";
                case ArchFailure.Water:
                    return "arch.fail.water";
                case ArchFailure.Blocked:
                    return "arch.fail.blocked";
                case ArchFailure.Entrance:
                    return "arch.fail.entrance";
                case ArchFailure.TooLarge:
                    return "arch.fail.too_large";
                case ArchFailure.NoTerrain:
                    return "arch.fail.no_terrain";
                case ArchFailure.MissingPiece:
                    return "arch.fail.piece";
                default:
                    return "arch.fail.invalid";
            }
        }
    }
}
