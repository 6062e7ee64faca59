/*
 * Holds the localized lines of an area survey: stop and skip reasons, short status, progress, the
 * final report, findings, a memory entry, and acceptance and step messages. Each CoreLine pairs a
 * key with Russian and English text. Numbered placeholders are filled in the order the English
 * text shows.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Речь осмотра области; результат строится из фактов, а не обещаний.</summary>
public static class SurveyTexts
{
    /// <summary>
    /// Stop reasons are lowercase fragments, phrased to fit the {0} slot of ReportStopReason,
    /// StatusStopped, StepReturning and the ending slot of MemoryLine.
    /// </summary>
    public static readonly CoreLine StopNone = new("core.survey.stop.none", "осмотр ещё идёт", "the survey is still going");
    public static readonly CoreLine StopCompleted = new("core.survey.stop.completed", "все точки маршрута разобраны", "all route points are done");
    public static readonly CoreLine StopThreat = new("core.survey.stop.threat", "рядом замечена угроза", "a threat was noticed nearby");
    public static readonly CoreLine StopLowHealth = new("core.survey.stop.lowhealth", "низкое здоровье", "low health");
    public static readonly CoreLine StopLowStamina = new("core.survey.stop.lowstamina", "мало выносливости", "low stamina");
    public static readonly CoreLine StopOverweight = new("core.survey.stop.overweight", "перегруз рюкзака", "the pack is overloaded");
    public static readonly CoreLine StopFreezing = new("core.survey.stop.freezing", "замерзание", "freezing");
    /// <summary>
    /// Covers both cases, a commander too far away and one that is absent, with one wording.
    /// </summary>
    public static readonly CoreLine StopOwnerLost = new("core.survey.stop.ownerlost", "командир слишком далеко или отсутствует", "the commander is too far away or absent");
    public static readonly CoreLine StopTimeBudget = new("core.survey.stop.timebudget", "истёк бюджет времени", "the time budget ran out");
    public static readonly CoreLine StopDistanceBudget = new("core.survey.stop.distancebudget", "исчерпан бюджет пути", "the path budget is used up");
    public static readonly CoreLine StopRiskBudget = new("core.survey.stop.riskbudget", "исчерпан бюджет риска", "the risk budget is used up");
    public static readonly CoreLine StopCancelled = new("core.survey.stop.cancelled", "команда остановить и вернуться", "an order to stop and return");
    /// <summary>
    /// The catch-all stop reason for causes not listed above.
    /// </summary>
    public static readonly CoreLine StopInterrupted = new("core.survey.stop.interrupted", "осмотр прерван другой причиной", "the survey was interrupted for another reason");
    public static readonly CoreLine StopSwimming = new("core.survey.stop.swimming", "вода на пути", "water in the way");
    public static readonly CoreLine StopPathBlocked = new("core.survey.stop.pathblocked", "путь заблокирован", "the path is blocked");
    public static readonly CoreLine StopNoReachablePoint = new("core.survey.stop.noreachable", "ни одна оставшаяся точка не достижима", "no remaining point is reachable");
    /// <summary>
    /// Used when the body state could not be read, as distinct from the low-health and low-stamina
    /// reasons.
    /// </summary>
    public static readonly CoreLine StopBodyUnchecked = new("core.survey.stop.bodyunchecked", "состояние тела не удалось проверить", "my body state could not be checked");

    /// <summary>
    /// Skip reasons are short fragments, phrased to fit the parenthesised {1} of ReportSkipped.
    /// </summary>
    public static readonly CoreLine SkipUnloaded = new("core.survey.skip.unloaded", "местность не загружена", "terrain not loaded");
    public static readonly CoreLine SkipWater = new("core.survey.skip.water", "вода", "water");
    public static readonly CoreLine SkipSteep = new("core.survey.skip.steep", "крутой склон", "steep slope");
    public static readonly CoreLine SkipInterior = new("core.survey.skip.interior", "подземелье/интерьер", "dungeon/interior");
    /// <summary>
    /// The wording names Meadows as the only allowed biome, so it must change with the rule it
    /// describes.
    /// </summary>
    public static readonly CoreLine SkipBiome = new("core.survey.skip.biome", "биом вне разрешённого (только Луга)", "biome not allowed (Meadows only)");
    public static readonly CoreLine SkipNoPath = new("core.survey.skip.nopath", "нет родного пути", "no native path");
    public static readonly CoreLine SkipPathBlocked = new("core.survey.skip.pathblocked", "навигация не смогла дойти", "navigation could not get there");
    public static readonly CoreLine SkipOwnerRange = new("core.survey.skip.ownerrange", "вне зоны командира", "outside the commander's range");
    public static readonly CoreLine SkipBudget = new("core.survey.skip.budget", "не хватало бюджета пути", "not enough path budget");
    /// <summary>
    /// Differs from the path skips: the point was reached, but the look-around did not happen
    /// there.
    /// </summary>
    public static readonly CoreLine SkipNotObserved = new("core.survey.skip.notobserved", "осмотр на точке не состоялся", "the survey at the point did not take place");

    /// <summary>Короткий статус.</summary>
    public static readonly CoreLine StatusOutbound = new("core.survey.status.outbound", "иду по маршруту осмотра", "walking the survey route");
    /// <summary>
    /// {0} takes a reason, wrapped in parentheses by the text itself.
    /// </summary>
    public static readonly CoreLine StatusReturning = new("core.survey.status.returning", "возвращаюсь ({0})", "returning ({0})");
    public static readonly CoreLine StatusSuspended = new("core.survey.status.suspended", "приостановлен", "suspended");
    /// <summary>
    /// The status counterpart of ReasonReturnFailed.
    /// </summary>
    public static readonly CoreLine StatusBlocked = new("core.survey.status.blocked", "возврат не удался", "the return failed");
    public static readonly CoreLine StatusFinished = new("core.survey.status.finished", "завершён, вернулся физически", "finished, I physically came back");

    /// <summary>Ход осмотра.</summary>
    public static readonly CoreLine ProgressRunning = new("core.survey.progress.running",
        "Осмотр: точка {0}/{1}, пройдено {2}, пропущено {3}, путь {4}/{5} м, радиус {6} м",
        "Survey: point {0}/{1}, walked {2}, skipped {3}, path {4}/{5} m, radius {6} m");
    /// <summary>
    /// {0} names the survey state, then {1} walked of {2} points.
    /// </summary>
    public static readonly CoreLine ProgressOther = new("core.survey.progress.other",
        "Осмотр {0}: пройдено {1} из {2}",
        "Survey {0}: {1} of {2} walked");

    /// <summary>Финальный доклад.</summary>
    public static readonly CoreLine ReportHead = new("core.survey.report.head",
        "Осмотр области: радиус {0} м вокруг X/Z {1}/{2} — {3}.",
        "Area survey: radius {0} m around X/Z {1}/{2} — {3}.");
    /// <summary>
    /// {0} walked points of {1} total.
    /// </summary>
    public static readonly CoreLine ReportVisited = new("core.survey.report.visited",
        "Пройдено лично: {0} из {1} точек",
        "Walked in person: {0} of {1} points");
    /// <summary>
    /// {0} is a count and {1} the reasons in parentheses; the text begins lowercase, so it is
    /// phrased to follow other text.
    /// </summary>
    public static readonly CoreLine ReportSkipped = new("core.survey.report.skipped",
        "пропущено без проверки {0} ({1})",
        "skipped without checking: {0} ({1})");
    public static readonly CoreLine ReportPending = new("core.survey.report.pending",
        "ещё не проверялось {0}",
        "not checked yet: {0}");
    /// <summary>
    /// {0} is the coverage percent and {1} the visibility in meters; the text itself states that
    /// obstacles shorten it.
    /// </summary>
    public static readonly CoreLine ReportCoverage = new("core.survey.report.coverage",
        "Зона обзора пройденных точек — около {0}% области (видимость до {1} м, препятствия её сокращают).",
        "The viewed zone of the walked points is about {0}% of the area (visibility up to {1} m, obstacles shorten it).");
    /// <summary>
    /// {0} meters walked, {1} seconds taken.
    /// </summary>
    public static readonly CoreLine ReportWalked = new("core.survey.report.walked",
        "Пройдено {0} м за {1} с",
        "Walked {0} m in {1} s");
    /// <summary>
    /// {0} is the return path length in meters.
    /// </summary>
    public static readonly CoreLine ReportReturnPath = new("core.survey.report.returnpath",
        "обратный путь {0} м",
        "return path {0} m");
    public static readonly CoreLine ReportStopReason = new("core.survey.report.stopreason",
        "Причина окончания: {0}",
        "Reason it ended: {0}");

    /// <summary>Находки.</summary>
    public static readonly CoreLine FindingsNoneWalked = new("core.survey.findings.nonewalked",
        "Находок нет: ни одна точка маршрута ещё не пройдена, поэтому о местности я ничего нового не узнал.",
        "No finds: not a single route point has been walked yet, so I learned nothing new about the terrain.");
    /// <summary>
    /// {0} is the coverage percent, and {1} is appended right after the word zone with no space, so
    /// whatever fills it must carry its own leading separator.
    /// </summary>
    public static readonly CoreLine FindingsNoneNew = new("core.survey.findings.nonenew",
        "В пройденной части новых находок не записано. Это не значит, что в области пусто: она осмотрена лишь примерно на {0}% зоны обзора{1}.",
        "No new finds are recorded in the walked part. That does not mean the area is empty: it was surveyed only to about {0}% of the viewed zone{1}.");
    /// <summary>
    /// {0} unchecked points of {1} total.
    /// </summary>
    public static readonly CoreLine FindingsUnchecked = new("core.survey.findings.unchecked", "{0} из {1} точек не проверены", "{0} of {1} points were not checked");
    /// <summary>
    /// {0} new marks, {1} confirmed known marks.
    /// </summary>
    public static readonly CoreLine FindingsFound = new("core.survey.findings.found",
        "Находки: новых отметок {0}, подтверждено ранее известных {1}",
        "Finds: {0} new marks, {1} previously known ones confirmed");
    /// <summary>
    /// {0} is the count of dangers among the marks.
    /// </summary>
    public static readonly CoreLine FindingsDangers = new("core.survey.findings.dangers", "из них опасностей {0}", "{0} of them dangers");
    public static readonly CoreLine FindingsNote = new("core.survey.findings.note",
        "Отметки в моём журнале (видел лично); на твою карту пины не добавлялись.",
        "The marks are in my journal (seen in person); no pins were added to your map.");

    /// <summary>Одна запись памяти об осмотре.</summary>
    public static readonly CoreLine MemoryLine = new("core.survey.memoryline",
        "Обследовал область радиусом {0} м: пройдено {1} из {2} точек (около {3}% зоны обзора), новых отметок {4}, опасностей {5}; окончание: {6}; физически вернулся.",
        "Surveyed an area of radius {0} m: walked {1} of {2} points (about {3}% of the viewed zone), {4} new marks, {5} dangers; ended: {6}; physically came back.");

    /// <summary>Принятие и шаги.</summary>
    public static readonly CoreLine StartAccepted = new("core.survey.startaccepted",
        "Принят осмотр области: радиус {0} м, до {1} точек, бюджет {2} м пути и {3} с. Следующую точку выбираю только по реально загруженной местности и проверенному пути; отметки появятся лишь после того, как я это увижу сам, а в конце вернусь и доложу.",
        "Area survey accepted: radius {0} m, up to {1} points, a budget of {2} m of path and {3} s. I pick the next point only from really loaded terrain and a checked path; marks appear only after I have seen it myself, and at the end I will come back and report.");
    public static readonly CoreLine ReasonReturnFailed = new("core.survey.reason.returnfailed",
        "Не удалось физически вернуться за отведённое время; телепорт не выполнялся",
        "I could not physically return in the allotted time; no teleport was done");
    /// <summary>
    /// {0} takes a stop reason; the key uses the step prefix, not the status one.
    /// </summary>
    public static readonly CoreLine StatusStopped = new("core.survey.step.stopped", "Осмотр остановлен: {0}; возвращаюсь", "The survey was stopped: {0}; returning");
    public static readonly CoreLine StepRouteDone = new("core.survey.step.routedone", "Маршрут разобран; возвращаюсь", "The route is done; returning");
    public static readonly CoreLine StepChecking = new("core.survey.step.checking", "Проверяю следующую точку по загруженной местности и родному пути", "Checking the next point against the loaded terrain and the native path");
    /// <summary>
    /// {0} current point, {1} total points.
    /// </summary>
    public static readonly CoreLine StepLooking = new("core.survey.step.looking", "Осматриваюсь на точке {0} из {1}", "Looking around at point {0} of {1}");
    /// <summary>
    /// {0} the reason, then {1} walked of {2} points.
    /// </summary>
    public static readonly CoreLine StepReturning = new("core.survey.step.returning", "Возвращаюсь после осмотра: {0}; пройдено {1} из {2}", "Returning after the survey: {0}; walked {1} of {2}");

    /// <summary>Речь активной проверки.</summary>
    public static readonly CoreLine UtcCheck = new("core.survey.utccheck", "Проверка UTC {0}.", "Checked at UTC {0}.");
    /// <summary>
    /// The English text escapes its quotes, so the sample command stays inside one string literal.
    /// </summary>
    public static readonly CoreLine NoSurveyYet = new("core.survey.nosurvey",
        "Осмотр области я ещё не проводил. Скажи «осмотри окрестности» (можно «в радиусе 64 м»).",
        "I have not surveyed an area yet. Say \"survey the area\" (you can add \"within 64 m\").");

    /// <summary>
    /// Static initializers run in textual order, so every line above is already created when this
    /// array is built.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(typeof(SurveyTexts));
}
