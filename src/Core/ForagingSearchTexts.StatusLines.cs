/*
 * Holds the status lines that a forage search reports, each a CoreLine pairing a key with a
 * Russian and an English text. The slots {0}, {1} and so on are filled in order, the way
 * CoreText.Format is called elsewhere. The lines separate a search that found nothing from one
 * that could not check everything. Collected is a progress count, and the remaining lines describe
 * blocked paths, saturated views, unvisited areas and complete or partial surveys.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

public static class ForagingSearchTexts
{
    /// <summary>
    /// Takes two slots, the items picked up so far and the limit, as in 3/10.
    /// </summary>
    public static readonly CoreLine Collected = new CoreLine("core.foragesearch.collected", "подобрано {0}/{1}", "collected {0}/{1}");
    public static readonly CoreLine PathPending = new CoreLine("core.foragesearch.pathpending", "Ресурс найден за препятствием; жду штатную проверку пути к нему, затем иду", "The resource is behind an obstacle; I am waiting for the standard path check, then I go");
    public static readonly CoreLine BlockedSearching = new CoreLine("core.foragesearch.blockedsearching", "Цель найдена, но путь к ней заблокирован ({0}); ищу другую доступную в области", "A target is found but the path to it is blocked ({0}); I look for another reachable one in the area");
    public static readonly CoreLine Saturated = new CoreLine("core.foragesearch.saturated", "Плотная область: проверена только часть объектов; доступный ресурс пока не подтверждён", "A dense area: only part of the objects were checked; no reachable resource is confirmed yet");
    public static readonly CoreLine HiddenBeyond = new CoreLine("core.foragesearch.hiddenbeyond", "Видимых готовых ресурсов рядом нет; за препятствиями вне зоны восприятия ещё не проверено", "No ready resources in sight nearby; the area behind obstacles beyond my perception is not checked yet");
    public static readonly CoreLine NoneChecked = new CoreLine("core.foragesearch.nonechecked", "Рядом в проверенной области готового ресурса нет", "There is no ready resource in the checked area nearby");
    /// <summary>
    /// Takes three slots: the search radius in metres, then waypoints visited out of the total, for
    /// example a radius of 40 with 2/8 waypoints.
    /// </summary>
    public static readonly CoreLine Searching = new CoreLine("core.foragesearch.searching", "Цель в радиусе {0} м пока не найдена; обхожу область: {1}/{2}", "No target within {0} m yet; I am walking around the area: {1}/{2}");
    public static readonly CoreLine BlockedChecked = new CoreLine("core.foragesearch.blockedchecked", "Цель найдена, но путь к ней заблокирован ({0}); других доступных в обследованной области нет", "A target is found but the path to it is blocked ({0}); there are no other reachable ones in the surveyed area");
    /// <summary>
    /// Takes only the radius; reports that no waypoint was visited, so it claims nothing about
    /// whether the resource exists.
    /// </summary>
    public static readonly CoreLine NotSurveyed = new CoreLine("core.foragesearch.notsurveyed", "Область не обследована: ни одна загруженная доступная точка обхода в радиусе {0} м не посещена; это не доказывает отсутствие ресурса", "The area is not surveyed: no loaded reachable waypoint within {0} m was visited; this does not prove the resource is absent");
    /// <summary>
    /// Takes the radius and the number of waypoints inspected, and stresses that only the loaded
    /// part of the world was covered.
    /// </summary>
    public static readonly CoreLine Complete = new CoreLine("core.foragesearch.complete", "Область проверена: ничего не найдено (радиус {0} м, осмотрено {1} точек обхода); это только загруженная часть, не весь мир", "The area is checked: nothing found (radius {0} m, {1} waypoints inspected); this is only the loaded part, not the whole world");
    /// <summary>
    /// Takes four slots; {3} follows {2} with no separator, so its value must bring its own leading
    /// punctuation or be empty.
    /// </summary>
    public static readonly CoreLine Partial = new CoreLine("core.foragesearch.partial", "Область проверена не полностью: осмотрено {0} из {1} точек, {2} недоступны или не подходят{3}; ничего не найдено, но это не доказывает отсутствие ресурса", "The area is only partly checked: {0} of {1} points inspected, {2} unreachable or unsuitable{3}; nothing found, but this does not prove the resource is absent");
    public static readonly CoreLine ViewIncomplete = new CoreLine("core.foragesearch.viewincomplete", "обзор объектов неполон", "the object view is incomplete");

    /// <summary>
    /// Static initializers run in textual order, so every line above is assigned before Collect
    /// runs; moving this field higher would hand Collect lines that are still null.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(typeof(ForagingSearchTexts));
}
