/*
 * Localized lines used by ForagingSearchReport to explain why no forage target is available. Each
 * CoreLine pairs a key with a Russian and an English text. Placeholders are filled by the report
 * with invariant-formatted numbers. Both languages of a line use the same slots, so one argument
 * list fits either language. All gathers the lines for lookup.
 */
namespace Altarex.Valheim.LivingCompanion.Core;


public static class ForagingSearchTexts
{
    /// <summary>
    /// The 8 seconds quoted matches ForagingTargetPerception.PathPendingSeconds, but it is plain
    /// text, so changing that constant leaves this wording out of date. Used first whenever any
    /// path check is still pending.
    /// </summary>
    public static readonly CoreLine PathPending=new CoreLine("core.forage.explain.pathpending",
        "найденные товары ещё не подтвердились обходимым путём: проверка пути не более 8 секунд; проверяю ближайшую местность, новую проверку начну не раньше чем через 2 с",
        "found items are not yet verified by a walkable path: the path check is limited to 8 seconds; I check nearby terrain, the next check starts no sooner than 2 s");
    /// <summary>
    /// {0} is the blocked target count. Shown while the search is inactive or unfinished.
    /// </summary>
    public static readonly CoreLine BlockedSearching=new CoreLine("core.forage.explain.blockedsearching",
        "{0} цель(-ей) есть, но путь недоказуем; осматриваю другие подходы (до 8 мин и 12 км), если найдётся верифицированное",
        "{0} target(s) are present, but the path is not proven; I search other approaches (up to 8 min and 12 km) and use a verified one if it appears");
    /// <summary>
    /// Chosen with no active search when the scan reports saturation; it takes priority over
    /// HiddenBeyond.
    /// </summary>
    public static readonly CoreLine Saturated=new CoreLine("core.forage.explain.saturated",
        "область ввода переполнена: обзор неполный, скрытые цели могли остаться без проверки",
        "the native input area is saturated: the view is incomplete and hidden targets may have stayed unchecked");
    public static readonly CoreLine HiddenBeyond=new CoreLine("core.forage.explain.hiddenbeyond",
        "обнаружены скрытые товары, но дальше доступного восприятия",
        "hidden targets were found, but beyond the available perception");
    public static readonly CoreLine NoneChecked=new CoreLine("core.forage.explain.nonechecked",
        "по выбранным товарам рядом ещё нечего осматривать: сканирования ходят только не чаще раза в 2 с, путь проверяется до 8 с",
        "there is nothing to inspect for the chosen items nearby: scans run no more than once every 2 s and the path check takes up to 8 s");
    /// <summary>
    /// {0} is the rounded radius in metres, {1} the points visited and {2} the points planned.
    /// </summary>
    public static readonly CoreLine Searching=new CoreLine("core.forage.explain.searching",
        "в радиусе {0} м осмотрено {1} из {2} точек; изменился ли план, решит новое сканирование",
        "within {0} m {1} of {2} points are inspected; whether the plan changed will be decided by a new scan");
    /// <summary>
    /// {0} is the blocked count, used only after the search has finished.
    /// </summary>
    public static readonly CoreLine BlockedChecked=new CoreLine("core.forage.explain.blockedchecked",
        "{0} цель(-ей) рядом есть, но путь до них недоказуем тем же навигационным сравнением",
        "{0} target(s) nearby exist, but the path to them is not proven with the same navigation comparison");
    /// <summary>
    /// {0} is the rounded radius; used when a finished search visited no points.
    /// </summary>
    public static readonly CoreLine NotSurveyed=new CoreLine("core.forage.explain.notsurveyed",
        "местность в радиусе {0} м ещё не осмотрена; обычно осмотр занимает до пары минут",
        "the terrain within {0} m is not surveyed yet; inspection usually takes up to a couple of minutes");
    public static readonly CoreLine Complete=new CoreLine("core.forage.explain.complete",
        "в радиусе {0} м осмотрена вся доступная местность, выбранных товаров нет",
        "within {0} m all accessible terrain has been inspected; no chosen items are present");
    /// <summary>
    /// {0} to {2} are visited, planned and skipped counts. {3} is empty or a leading ", " followed
    /// by ViewIncomplete.
    /// </summary>
    public static readonly CoreLine Partial=new CoreLine("core.forage.explain.partial",
        "в радиусе {0} м осмотрен доступный план ({1} из {2} точек), но местность сложная{3}, выбранных товаров не подтвердилось",
        "within {0} m the accessible plan ({1} of {2} points) has been inspected, but the terrain is complex{3}, no chosen items are confirmed");
    /// <summary>
    /// Appended to every report after "; ", with the collected count and the limit.
    /// </summary>
    public static readonly CoreLine Collected=new CoreLine("core.forage.explain.collected","уже собрано {0} из {1}",
        "{0} of {1} already collected");
    public static readonly CoreLine ViewIncomplete=new CoreLine("core.forage.explain.viewincomplete","обзор ввода переполнен",
        "the native input view is saturated");
    /// <summary>
    /// Must stay last for the same static-initializer order as the other text tables.
    /// </summary>
    public static readonly CoreLine[] All=CoreText.Collect(typeof(ForagingSearchTexts));
}
