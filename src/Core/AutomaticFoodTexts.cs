/*
 * Holds the reason lines that AutomaticFoodRules.Evaluate passes to CoreText.Text, one per
 * outcome, each pairing a key with Russian and English text.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Чистые причины решения автоеды.</summary>
public static class AutomaticFoodTexts
{
    /// <summary>
    /// Returned for any rejected input, before any other rule runs.
    /// </summary>
    public static readonly CoreLine InvalidState = new("core.autofood.invalidstate", "Автоеда ждёт корректного текущего состояния; запас не расходуется", "Auto-eating waits for a valid current state; no supply is spent");
    /// <summary>
    /// Returned when one unit or none remains and health is not critical or the candidate does not
    /// regenerate.
    /// </summary>
    public static readonly CoreLine KeepLast = new("core.autofood.keeplast", "Сохраняю последнюю реальную единицу этого вида еды", "I keep the last real unit of this kind of food");
    /// <summary>
    /// Returned when health is below 35% of maximum and the candidate has no regeneration.
    /// </summary>
    public static readonly CoreLine CriticalNeedsRegen = new("core.autofood.criticalneedsregen", "Критическому здоровью нужна еда с реальной регенерацией; один максимум не лечит", "Critical health needs food with real regeneration; a higher maximum alone does not heal");
    /// <summary>
    /// Returned only on the non-replacing path, when all three slots are already filled.
    /// </summary>
    public static readonly CoreLine SlotsFull = new("core.autofood.slotsfull", "Все пищевые слоты заняты; запасы ради улучшения максимума не расходуются", "All food slots are taken; supplies are not spent just to improve the maximum");
    public static readonly CoreLine HealingNeeded = new("core.autofood.healingneeded", "Нужна настоящая пищевая регенерация повреждённого тела; списываю одну доступную порцию", "A wounded body needs real food regeneration; I spend one available portion");
    /// <summary>
    /// The allowed outcome when no food is active and the context is anything but Idle.
    /// </summary>
    public static readonly CoreLine OnePortionForWork = new("core.autofood.oneportionforwork", "Для разрешённого текущего дела нужна одна действующая порция; полный набор из трёх не обязателен", "The current permitted work needs one active portion; a full set of three is not required");
    public static readonly CoreLine EnoughNutrition = new("core.autofood.enoughnutrition", "Текущего питания достаточно; не заполняю слоты только ради большего максимума HP/SP", "The current nutrition is enough; I do not fill slots just for a higher HP/SP maximum");
    /// <summary>
    /// Returned when the remaining time is invalid or still at least half the food's duration.
    /// </summary>
    public static readonly CoreLine NoNativeReplace = new("core.autofood.nonativereplace", "Действующая еда ещё не допускает родную замену", "The active food does not allow a native replacement yet");
    /// <summary>
    /// Returned when more than 180 s remain.
    /// </summary>
    public static readonly CoreLine LastsLong = new("core.autofood.lastslong", "Действующая еда ещё надолго: сохраняю порцию, её регенерация продолжает работать", "The active food lasts a long time yet: I keep the portion, its regeneration keeps working");
    /// <summary>
    /// Returned when the active food has lost less than 35% of its bonus.
    /// </summary>
    public static readonly CoreLine SmallLoss = new("core.autofood.smallloss", "Пищевой бонус уменьшился незначительно; небольшой возврат максимума не стоит новой порции", "The food bonus dropped only slightly; a small gain of the maximum is not worth a new portion");
    /// <summary>
    /// The allowed outcome in the last 60 s for critical regeneration or unfinished work without
    /// other sustained food.
    /// </summary>
    public static readonly CoreLine ContinuityRefresh = new("core.autofood.continuityrefresh", "Еда почти истекла и требуется действующее питание; обновляю одну порцию, оставляя резерв", "The food is almost spent and active nutrition is required; I refresh one portion and keep a reserve");
    /// <summary>
    /// The two remaining portions follow from the reserve of at least three that Evaluate requires
    /// before returning this line.
    /// </summary>
    public static readonly CoreLine SevereDecay = new("core.autofood.severedecay", "Сильная деградация почти истёкшей еды при критическом состоянии; после обновления останутся минимум две порции", "Severe decay of nearly spent food in a critical state; at least two portions will remain after the refresh");
    /// <summary>
    /// The fallback when no replacement rule applies.
    /// </summary>
    public static readonly CoreLine WaitForEnd = new("core.autofood.waitforend", "Жду окончания действующей еды: готовности хватает либо восстановление не требует нового расхода", "I wait for the active food to run out: readiness is enough or recovery needs no new spending");
    /// <summary>
    /// Static initializers run in textual order, so this field is set after every line above it has
    /// been created.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(typeof(AutomaticFoodTexts));
}
