/*
 * Holds bilingual status texts for building stations, each one a key with a Russian and an English
 * template that use numbered placeholders. Format looks a key up, picks the language, and fills
 * the placeholders using the invariant culture. When the key is unknown it falls back to the key
 * itself, and when the arguments do not fit it returns the bare template. Two small value types
 * sit alongside: StationUsability carries the measured facts about whether a finished station can
 * be used, with its default meaning unmeasured, and StationOrder tells the body whether and where
 * to move.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The station keys the visit logs its progress and blockers under, in both languages.
/// </summary>
public static class StationTexts
{
    /// <summary>
    /// One message: its lookup key and the two language templates that Format chooses between.
    /// </summary>
    public readonly struct Entry
    {
        /// <summary>
        /// Matched ordinally, so case and exact spelling matter.
        /// </summary>
        public readonly string Key;
        /// <summary>
        /// Russian template, used when Format is called with russian set to true.
        /// </summary>
        public readonly string Ru;
        /// <summary>
        /// English template; both templates of an entry take the same numbered arguments.
        /// </summary>
        public readonly string En;
        /// <summary>
        /// Stores the three strings as given, with no checks.
        /// </summary>
        public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
    }

    /// <summary>
    /// Progress keys come first, then holds, then blockers. Arguments are matched by number, not by
    /// position in the sentence: "station.block.level_unreachable" places {1} before {0} in both
    /// languages, yet callers still pass the name first. "station.st.site" takes a name, an
    /// inspected count and a total, while "station.block.site" takes a name, a count and a reasons
    /// text. Every key must be unique, because ByKey is built from this array during static
    /// initialization.
    /// </summary>
    public static readonly Entry[] All =
    {
        // Progress.
        new("station.st.scan", "Осматриваю, что уже стоит у базы.", "Looking at what already stands around the base."),
        new("station.st.need", "Смотрю, что нужно для «{0}»: {1} (есть/нужно).", "Checking what the \"{0}\" needs: {1} (have/need)."),
        new("station.st.site", "Ищу место для «{0}» у базы: осмотрено {1} из {2}.", "Looking for a place for the \"{0}\" near the base: {1} of {2} inspected."),
        new("station.st.sited", "Выбрал место для «{0}»: в {1} м от центра базы.", "Picked a place for the \"{0}\": {1} m from the base centre."),
        new("station.st.go", "Иду к месту «{0}»: до него {1} м.", "Walking to the place of the \"{0}\": {1} m away."),
        new("station.st.settle", "Поставил «{0}»: жду проверку опоры.", "Placed the \"{0}\": waiting for the support check."),
        new("station.st.built", "«{0}» стоит и проверена: готово {1} из {2} частей.", "The \"{0}\" stands and is verified: {1} of {2} parts done."),
        new("station.st.adopted", "«{0}» уже стояла на этом месте: считаю её, ничего не трачу.", "The \"{0}\" already stood on this spot: I count it and spend nothing."),
        new("station.st.resite", "Место для «{0}» не подошло в работе: ищу другое, материалы не тронуты.", "The place for the \"{0}\" failed in practice: looking for another, materials untouched."),
        new("station.st.verify", "Жду, пока игра засчитает станцию «{0}»: уровень {1} из {2}.", "Waiting for the game to count the \"{0}\": level {1} of {2}."),
        new("station.st.recover", "Сверяю журнал незавершённой постройки «{0}» с тем, что стоит на земле.", "Reconciling the journal of the unfinished \"{0}\" with what stands on the ground."),
        // Holds.
        new("station.st.danger", "Стройка на паузе: рядом опасность, ничего не трачу и не ставлю.", "Building is paused: danger is near, I spend and place nothing."),
        new("station.st.stance", "Жду устойчивой позиции, чтобы строить.", "Waiting for a stable stance to build."),
        new("station.st.stamina", "Отдыхаю: на постройку не хватает выносливости.", "Resting: not enough stamina to build."),
        new("station.done", "Готово: «{0}» стоит, уровень {1} (проверено по игре).", "Done: the \"{0}\" stands at level {1} (checked against the game)."),
        // Blockers.
        new("station.block.owner", "Стройка недоступна: тело сейчас не моё (владение, готовое состояние, командир).", "Building is unavailable: the body is not mine right now (ownership, ready state, commander)."),
        new("station.block.unknown", "В таблицах игры нет станции «{0}»: ничего не выдумываю и не строю.", "The game's tables have no station \"{0}\": I invent nothing and build nothing."),
        new("station.block.notstation", "«{0}» не станция, а обычная постройка: этим этапом её не строю.", "\"{0}\" is not a station but an ordinary piece: this phase does not build it."),
        new("station.block.level_invalid", "Уровень станции «{0}» ({1}) вне допустимых границ.", "The level {1} of the station \"{0}\" is out of bounds."),
        new("station.block.level_unreachable", "Уровень {1} станции «{0}» недостижим: в таблицах игры не хватает расширений.", "Level {1} of the station \"{0}\" is unreachable: the game's tables lack enough extensions."),
        new("station.block.unavailable", "«{0}» сейчас нельзя построить мне: выключена в игре, нужен DLC или особое правило установки.", "The \"{0}\" cannot be built by me now: disabled in this game, needs a DLC or a special placement rule."),
        new("station.block.prerequisite", "Не могу собрать цепочку станций: для «{0}» нет подходящей постройки или цепочка зациклена.", "Cannot build the chain of stations: nothing buildable provides \"{0}\" or the chain loops."),
        new("station.block.mismatch", "«{0}» не расширение станции «{1}»: этим этапом её не ставлю.", "The \"{0}\" is not an extension of the station \"{1}\": this phase does not place it."),
        new("station.block.extstation", "Улучшение для «{0}» ставится рядом со станцией «{1}», а её рядом нет. Построй её или скажи, и я построю.", "The upgrade for the \"{0}\" is built next to the station \"{1}\", and none stands nearby. Build it or tell me and I will."),
        new("station.block.toomany", "Для «{0}» нужно больше {1} частей: так много сразу не строю.", "The \"{0}\" needs more than {1} parts: I do not build that much at once."),
        new("station.block.pieceunknown", "Командир ещё не знает постройку «{0}» (не открыты нужные материалы). Покажи мне такие материалы или научи постройке, тогда я смогу её поставить.", "The commander does not know the piece \"{0}\" yet (its materials were never discovered). Show me those materials or learn the piece first, then I can place it."),
        new("station.block.permission", "Мне нужна станция «{0}» (уровень {1}), но строить сам я не вправе. Разрешить мне строить станции у базы? Скажи «разрешаю кампании» или включи право строить станции во вкладке «Права».", "I need the station \"{0}\" (level {1}) but I may not build on my own. May I build stations near the base? Say \"allow campaigns\" or switch on the right to build stations in the Rights tab."),
        new("station.block.nobase", "У меня нет базы, поэтому я не знаю, где строить «{0}». Покажи место или задай базу.", "I have no base, so I do not know where to build the \"{0}\". Show me the place or set the base."),
        new("station.block.toofar", "Я слишком далеко от базы, чтобы строить: вернусь, когда это позволит бюджет похода.", "I am too far from the base to build: I will come back when the trip budget allows."),
        new("station.block.notsaved", "Состояние не подтвердилось сохранением: материалы не потрачены и ничего не поставлено, пока запись не пройдёт.", "The state was not confirmed by a save: nothing is spent or placed until the record goes through."),
        new("station.block.budget", "Время на этот этап вышло: прогресс сохранён, продолжу, когда его вернут.", "The time for this phase is spent: progress is saved, I continue when it is granted again."),
        new("station.block.operation", "Операция остановлена ({0}): журнал оставлен как есть, повтора и возврата материалов нет до сверки.", "The operation stopped ({0}): the journal is left as it is, no repeat and no refund until reconciled."),
        new("station.block.lost", "Оплаченная «{0}» пропала или не прошла проверку: повторно не строю и материалы не возвращаю, нужен новый план.", "The paid \"{0}\" is gone or failed verification: I do not rebuild it or refund the materials, a new plan is needed."),
        new("station.block.ambiguous", "Материалы для «{0}» могли быть списаны, но подтверждённой постройки нет. Не создаю повторно и не возвращаю: нужна ручная сверка.", "The materials for the \"{0}\" may be spent but no confirmed piece exists. I will not recreate or refund: a manual check is needed."),
        new("station.block.tool", "Нет исправного инструмента для постройки: нужен «{0}». Добуду его через цепочку или принеси.", "No usable build tool: I need a \"{0}\". I will get it through the chain or bring one."),
        new("station.block.materials", "Для «{0}» не хватает материалов: {1}. Принесу их через цепочку или положи мне в рюкзак.", "The \"{0}\" lacks materials: {1}. I will fetch them through the chain or put them in my pack."),
        new("station.block.stance", "Не нахожу устойчивой позиции для стройки: остановился, продолжу по новой попытке.", "I find no stable stance to build: stopped, I continue on a new attempt."),
        new("station.block.stamina", "Выносливости так и не хватило для постройки: остановился, продолжу после отдыха.", "Stamina never recovered enough to build: stopped, I continue after resting."),
        new("station.block.quote", "Рецепт «{0}» в игре изменился с момента плана: нужен новый расчёт, списания не было.", "The game's recipe of the \"{0}\" changed since the plan: a new calculation is needed, nothing was charged."),
        new("station.block.parent", "Не могу выбрать место для «{0}»: станция, к которой она относится, ещё не стоит.", "Cannot pick a place for the \"{0}\": the station it belongs to does not stand yet."),
        new("station.block.site", "Не нашёл места для «{0}»: осмотрено {1}, причины: {2}. Расчисти площадку, поставь нужную станцию ближе или покажи место.", "Found no place for the \"{0}\": {1} inspected, reasons: {2}. Clear a spot, put the required station closer or show me a place."),
        new("station.block.resite", "Места для «{0}» подряд не прошли рабочую проверку: остановился, покажи место или расчисти площадку.", "The places for the \"{0}\" keep failing the working check: stopped, show me a place or clear a spot."),
        new("station.block.level_counted", "Игра считает станцию «{0}» уровня {1}, а строил я под уровень {2}: расширения не засчитаны (дальность, пересечение). Нужен новый осмотр.", "The game counts the \"{0}\" at level {1} but I built for level {2}: extensions are not counted (range, overlap). A new look is needed."),
        new("station.block.roof", "Станция «{0}» стоит (уровень {1}), но ей нужна крыша: под открытым небом на ней нельзя работать. Построй крышу над ней или покажи закрытое место.", "The station \"{0}\" stands (level {1}) but needs a roof: nobody can work on it in the open. Build a roof over it or show me a covered place."),
        new("station.block.fire", "Станция «{0}» стоит (уровень {1}), но рядом нет горящего огня, который ей нужен для работы.", "The station \"{0}\" stands (level {1}) but there is no burning fire next to it, which it needs to work."),
        new("station.block.smoke", "У станции «{0}» (уровень {1}) заблокирован дымоход: расчисти место над ней.", "The station \"{0}\" (level {1}) has a blocked smoke outlet: clear the space above it."),
        new("station.block.unmeasured", "Не смог проверить, годна ли «{0}» к работе (крыша, огонь, дым): не считаю станцию готовой.", "I could not check whether the \"{0}\" is usable (roof, fire, smoke): I do not count the station as ready."),
        new("station.block.stalled", "Не продвигаюсь к месту «{0}»: путь не идёт.", "I make no progress towards the place of the \"{0}\": the path does not advance."),
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, and because this runs in the static initializer, the
    /// whole class would fail to load.
    /// </summary>
    static readonly Dictionary<string, Entry> ByKey = All.ToDictionary(e => e.Key, System.StringComparer.Ordinal);

    /// <summary>
    /// A null key is looked up as an empty string, so the lookup itself never throws on null.
    /// </summary>
    public static bool TryGet(string key, out Entry entry) => ByKey.TryGetValue(key ?? "", out entry);

    /// <summary>
    /// Unknown keys come back as the key itself, or as an empty string for null, so a missing text
    /// still shows something readable in logs.
    /// </summary>
    public static string Format(string key, bool russian, params object[] args)
    {
        if (!ByKey.TryGetValue(key ?? "", out var entry)) return key ?? "";
        string text = russian ? entry.Ru : entry.En;
        // Too few arguments raise FormatException, and the bare template is returned instead. For
        // example, "station.st.go" with only a name keeps its "{1}" visible. Extra arguments are
        // ignored, and a null argument array counts as empty.
        try { return string.Format(CultureInfo.InvariantCulture, text, args ?? System.Array.Empty<object>()); }
        catch (System.FormatException) { return text; }
    }
}

/// <summary>
/// The usability facts of a finished station. A status that could not be measured
/// counts as missing, never as usable.
/// </summary>
public readonly struct StationUsability
{
    /// <summary>
    /// Takes all four facts as given; a caller that could not measure should pass measured as false
    /// or use Unmeasured.
    /// </summary>
    public StationUsability(bool measured, bool roofOk, bool fireOk, bool smokeBlocked)
    {
        Measured = measured;
        RoofOk = roofOk;
        FireOk = fireOk;
        SmokeBlocked = smokeBlocked;
    }

    /// <summary>What could not be measured: the check treats it as missing, never as met.</summary>
    public static StationUsability Unmeasured => default;

    /// <summary>Fully measured and nothing missing.</summary>
    public static StationUsability Fine => new(true, true, true, false);

    /// <summary>
    /// False in the default value, so a station that was never measured cannot pass as usable.
    /// </summary>
    public bool Measured { get; }
    /// <summary>
    /// Whether the roof condition is met; false by default, which reads as a missing roof.
    /// </summary>
    public bool RoofOk { get; }
    /// <summary>
    /// Whether the fire condition is met; false by default, which reads as a missing fire.
    /// </summary>
    public bool FireOk { get; }
    /// <summary>
    /// True when the smoke outlet is blocked; the default of false says nothing on its own, so it
    /// only counts alongside Measured.
    /// </summary>
    public bool SmokeBlocked { get; }
}

/// <summary>
/// What the companion should do with its body right now: whether to move, where to, and
/// how close to stop.
/// </summary>
public readonly struct StationOrder
{
    /// <summary>
    /// Holds a single movement decision: whether to move, the target point, how near to stop, and a
    /// status line.
    /// </summary>
    public StationOrder(bool move, CampaignPoint destination, float stopDistance, string status)
    {
        Move = move;
        Destination = destination;
        StopDistance = stopDistance;
        // A null status becomes an empty string, so Status is never null.
        Status = status ?? "";
    }

    /// <summary>
    /// An order to stay put: no movement, an unknown destination, a zero stop distance, and only
    /// the status text carried.
    /// </summary>
    public static StationOrder Idle(string status) => new(false, CampaignPoint.Unknown, 0f, status);

    /// <summary>
    /// When false, Destination and StopDistance are not meant to be acted on, as Idle shows.
    /// </summary>
    public bool Move { get; }
    public CampaignPoint Destination { get; }
    /// <summary>
    /// Distance from the destination at which the body should stop moving.
    /// </summary>
    public float StopDistance { get; }
    /// <summary>
    /// Text shown alongside the order; it is never null because the constructor replaces null with
    /// an empty string.
    /// </summary>
    public string Status { get; }
}
