/*
 * Holds the reason fragments and the pause line that the gathering weather gate uses, each a
 * CoreLine with a key, a Russian text and an English text. Evaluate picks one reason for each
 * blocked verdict, and PauseStatus inserts that reason into the {0} slot of the pause line.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

public static class ForagingWeatherTexts
{
    /// <summary>
    /// Reasons are lowercase fragments without final punctuation because they are inserted into the
    /// middle of the pause sentence.
    /// </summary>
    public static readonly CoreLine Authority = new CoreLine("core.forageweather.authority", "владение, сохранение или командир не подтверждены", "ownership, saving or the commander is not confirmed");
    public static readonly CoreLine Freezing = new CoreLine("core.forageweather.freezing", "замерзание: нужны тепло и укрытие", "freezing: I need warmth and shelter");
    public static readonly CoreLine Hazard = new CoreLine("core.forageweather.hazard", "огонь, дым или яд рядом", "fire, smoke or poison nearby");
    public static readonly CoreLine Water = new CoreLine("core.forageweather.water", "я в воде или плыву", "I am in the water or swimming");
    public static readonly CoreLine OutsideArea = new CoreLine("core.forageweather.outsidearea", "точка вне сохранённой области сбора", "the point is outside the saved gathering area");
    public static readonly CoreLine Unloading = new CoreLine("core.forageweather.unloading", "перегруз: нужно разгрузить инвентарь", "overloaded: I need to unload my inventory");
    public static readonly CoreLine WorkMode = new CoreLine("core.forageweather.workmode", "попутная работа не включена", "side work is not enabled");
    public static readonly CoreLine UnknownEnvironment = new CoreLine("core.forageweather.unknownenv", "местная погода не подтверждена", "the local weather is not confirmed");
    /// <summary>
    /// Used when the input reports that recovery is required and the stuck bypass is not released.
    /// </summary>
    public static readonly CoreLine Recovery = new CoreLine("core.forageweather.recovery", "здоровье или выносливость требуют восстановления", "health or stamina need to recover");
    public static readonly CoreLine Unsafe = new CoreLine("core.forageweather.unsafe", "среда опасна", "the environment is dangerous");
    /// <summary>
    /// Used only for follow work with a rest already in progress; it shares the BlockedRecovery
    /// verdict with the line above.
    /// </summary>
    public static readonly CoreLine RecoveryRest = new CoreLine("core.forageweather.recoveryrest", "иду отдыхать после настоящей потери сил", "I am going to rest after a real loss of strength");
    public static readonly CoreLine Encumbered = new CoreLine("core.forageweather.encumbered", "груз замедляет движение", "the load slows me down");
    public static readonly CoreLine Busy = new CoreLine("core.forageweather.busy", "идёт бой, блок или уклонение", "a fight, a block or a dodge is going on");
    public static readonly CoreLine Threat = new CoreLine("core.forageweather.threat", "рядом видимая угроза", "a visible threat nearby");
    public static readonly CoreLine Perception = new CoreLine("core.forageweather.perception", "обзор перегружен, опасность не оценена полностью", "my view is overloaded, the danger is not fully assessed");
    /// <summary>
    /// Used when the last think pass is not fresh, under the BlockedPerception verdict.
    /// </summary>
    public static readonly CoreLine ThinkStale = new CoreLine("core.forageweather.thinkstale", "обзор окружения ещё не обновлён", "the view of the surroundings is not refreshed yet");
    public static readonly CoreLine RecentDamage = new CoreLine("core.forageweather.recentdamage", "недавно получен настоящий урон", "I took real damage recently");
    /// <summary>
    /// Used when a health or stamina reading is not finite or falls outside its range, under the
    /// BlockedUnsafe verdict.
    /// </summary>
    public static readonly CoreLine BodyUnconfirmed = new CoreLine("core.forageweather.bodyunconfirmed", "состояние тела не подтверждено", "my body state is not confirmed");
    /// <summary>
    /// {0} is a whole percent with no sign, such as 75, so the text supplies the percent sign
    /// itself.
    /// </summary>
    public static readonly CoreLine LowHealth = new CoreLine("core.forageweather.lowhealth", "здоровье ниже {0}%", "health below {0}%");
    public static readonly CoreLine LowStamina = new CoreLine("core.forageweather.lowstamina", "выносливость ниже {0}%", "stamina below {0}%");
    /// <summary>
    /// Checked only for follow work, never for a fixed area.
    /// </summary>
    public static readonly CoreLine Leash = new CoreLine("core.forageweather.leash", "цель вне короткого коридора сопровождения", "the target is outside the short escort corridor");
    /// <summary>
    /// Takes the reason, then the collected count, then the limit, in the order PauseStatus passes
    /// them.
    /// </summary>
    public static readonly CoreLine PauseStatus = new CoreLine("core.forageweather.pausestatus", "Сбор приостановлен: {0}; поручение, область и счёт {1}/{2} сохранены, продолжу сам, когда это пройдёт", "Gathering is paused: {0}; the order, the area and the count {1}/{2} are saved, I will continue on my own once this passes");

    /// <summary>
    /// Placed after every line because static initializers run in textual order.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(typeof(ForagingWeatherTexts));
}
