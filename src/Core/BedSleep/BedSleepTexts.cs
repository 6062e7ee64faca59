/*
 * Holds the companion's bilingual messages for bed sleep, bed claims, guard duty, morning reports,
 * fireside seats, bed building and sleep orders. Each message is stored as a key with Russian and
 * English text. OrderKey and StatusKey turn sleep-order reasons and session phases into keys. Text
 * resolves a key to the chosen language and never throws on an unknown key. Placeholders such as
 * {0} and {1} are left in the returned text for the caller to format.
 */
namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

public static class BedSleepTexts
{
    /// <summary>
    /// An immutable triple: the properties are get-only and set once in the constructor, so an
    /// entry in All cannot be changed after the array is built.
    /// </summary>
    public readonly struct Entry
    {
        public string Key { get; }
        public string Ru { get; }
        public string En { get; }
        public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
    }

    // {0}/{1} are filled in by the caller.
    public static readonly Entry[] All = new[]
    {
        new Entry("bed.sleep.going", "Иду к кровати, лягу рядом с тобой…", "Heading to my bed to lie down near you…"),
        new Entry("bed.sleep.lying", "Ложусь в кровать…", "Lying down in my bed…"),
        new Entry("bed.sleep.asleep", "Сплю рядом с тобой.", "Sleeping near you."),
        new Entry("bed.sleep.rising", "Встаю с кровати…", "Getting up from the bed…"),
        new Entry("bed.claim.done", "Занял свободную кровать: теперь она моя.", "I claimed a free bed: it is mine now."),
        new Entry("bed.claim.taken", "Эта кровать уже занята, я её не трогаю.", "This bed is already taken; I leave it alone."),
        new Entry("bed.claim.none", "Свободной кровати рядом нет.", "There is no free bed nearby."),
        new Entry("bed.lease.player", "Ты идёшь к этой кровати, так что уступаю её тебе.", "You are heading for this bed, so I leave it to you."),
        new Entry("bed.walk.stuck", "Не могу подойти к кровати, спать не лягу.", "I cannot get to the bed, so I will not lie down."),
        new Entry("bed.sleep.goodnight", "Спокойной ночи!", "Good night!"),
        new Entry("bed.routine.going", "Ночь: иду спать в свою кровать.", "Night: heading to my own bed to sleep."),
        new Entry("bed.guard.start", "Стою на страже, пока ты спишь.", "Standing guard while you sleep."),
        new Entry("bed.guard.warn", "Рядом враги ({0}), ближайший в {1} м. Проснись!", "Enemies nearby ({0}), the closest {1} m away. Wake up!"),
        new Entry("bed.guard.end", "Дежурство окончено.", "Guard duty is over."),
        new Entry("bed.morning.hello", "Доброе утро! Выспался.", "Good morning! I slept well."),
        new Entry("bed.morning.guarded", "Доброе утро! Всю ночь стоял на страже.", "Good morning! I stood guard all night."),
        new Entry("bed.morning.calm", "Ночь прошла спокойно.", "The night was quiet."),
        new Entry("bed.morning.threats", "Ночью рядом бывали враги: {0}.", "Enemies came near during the night: {0}."),
        new Entry("bed.morning.damage", "Ночью меня ранили.", "I was hurt in the night."),
        new Entry("bed.morning.hungry_food", "Проголодался, сейчас поем.", "I am hungry; I will eat now."),
        new Entry("bed.morning.hungry_chest", "Проголодался: возьму еду из разрешённого сундука.", "I am hungry: I will take food from the allowed chest."),
        new Entry("bed.morning.hungry_nofood", "Проголодался, а еды нет: дай мне еды или разреши сундук.", "I am hungry and have no food: give me some or allow a chest."),
        new Entry("bed.morning.news", "Скажи «что нового», расскажу, что делал.", "Say \"what's new\" and I will tell you what I did."),
        new Entry("bed.seat.going", "Вечер: иду сесть у огня.", "Evening: going to sit by the fire."),
        new Entry("bed.seat.sitting", "Сижу у огня на сиденье.", "Sitting on a seat by the fire."),
        new Entry("bed.seat.rising", "Встаю с сиденья…", "Getting up from the seat…"),
        new Entry("bed.build.start", "Построю себе кровать под крышей у дома.", "I will build myself a bed under a roof near home."),
        new Entry("bed.build.need_right", "Хочу построить себе кровать, но у меня нет права на стройку.", "I would like to build myself a bed, but I have no building right."),
        new Entry("bed.build.need_hammer", "Для кровати нужен молоток.", "A bed needs a hammer."),
        new Entry("bed.build.need_materials", "Для кровати не хватает материалов: {0}.", "Not enough materials for a bed: {0}."),
        new Entry("bed.build.need_workbench", "Для кровати нужен верстак рядом.", "A bed needs a workbench nearby."),
        new Entry("bed.build.no_site", "Не нашёл места для кровати под крышей.", "I found no roofed place for a bed."),
        new Entry("bed.build.done", "Кровать построена.", "The bed is built."),
        new Entry("bed.doze.stand", "Дремлю стоя у твоей кровати: её я не занимаю.", "Dozing on my feet beside your bed: I do not take it."),
        new Entry("bed.order.doze", "Свободной кровати нет, постою у твоей.", "No free bed: I will stand by yours."),
        new Entry("bed.order.not_bed", "Это не кровать.", "That is not a bed."),
        new Entry("bed.order.ok", "Хорошо, иду спать.", "All right, going to sleep."),
        new Entry("bed.order.wake", "Встаю.", "Getting up."),
        new Entry("bed.order.not_sleeping", "Я и не сплю.", "I am not asleep."),
        new Entry("bed.order.already", "Я уже сплю.", "I am already asleep."),
        new Entry("bed.order.disabled", "Сон выключен в настройках.", "Sleeping is switched off in the settings."),
        new Entry("bed.order.busy", "Сначала закончу поручение или отмени его.", "Let me finish the task first, or cancel it."),
        new Entry("bed.order.threat", "Рядом опасность: спать не буду.", "There is danger near: I will not sleep."),
        new Entry("bed.order.nobed", "У меня нет кровати рядом, а свободной не вижу.", "I have no bed nearby and see no free one."),
        new Entry("bed.order.far", "Кровать слишком далеко отсюда.", "The bed is too far from here."),
        new Entry("bed.order.unavailable", "Сейчас не могу лечь.", "I cannot lie down right now."),
        new Entry("bed.order.taken", "Эта кровать чужая, я её не трогаю.", "That bed belongs to someone else; I leave it alone."),
        new Entry("bed.order.where_has", "Моя кровать в {0} м от меня.", "My bed is {0} m from me."),
        new Entry("bed.order.where_none", "Своей кровати у меня пока нет.", "I do not have a bed of my own yet."),
    };

    /// <summary>
    /// Maps the outcome of a sleep order to the key of the reply. Keys such as bed.order.wake,
    /// bed.order.not_sleeping or bed.order.where_has are not reachable from here and must be passed
    /// to Text directly.
    /// </summary>
    public static string OrderKey(SleepOrderReason reason)
    {
        switch (reason)
        {
            case SleepOrderReason.Accepted: return "bed.order.ok";
            case SleepOrderReason.Disabled: return "bed.order.disabled";
            case SleepOrderReason.NotAvailable: return "bed.order.unavailable";
            case SleepOrderReason.Busy: return "bed.order.busy";
            case SleepOrderReason.Threat: return "bed.order.threat";
            case SleepOrderReason.NoBed: return "bed.order.nobed";
            case SleepOrderReason.BedFar: return "bed.order.far";
            case SleepOrderReason.AlreadySleeping: return "bed.order.already";
            // Any reason without its own case shares the NotAvailable reply. A new enum value
            // therefore still produces a readable "cannot lie down" message instead of an empty
            // one.
            default: return "bed.order.unavailable";
        }
    }

    /// <summary>
    /// Looks up a key by a linear, ordinal scan of All on every call, so the cost grows with the
    /// table. If two entries share a key, the first one wins and the later one is never shown.
    /// </summary>
    public static string Text(string key, bool russian)
    {
        // String equality here is ordinal and case-sensitive. For example, "Bed.Order.Ok" does not
        // match "bed.order.ok" and falls through to the fallback below.
        foreach (var e in All)
            if (e.Key == key) return russian ? e.Ru : e.En;
        // An unknown key is returned unchanged, so a missing entry shows up on screen as its raw
        // key rather than failing. A null key matches no entry and comes back as null. The empty
        // string from StatusKey also comes back as "", because no entry has an empty key.
        return key;
    }

    /// <summary>
    /// Gives the progress-message key for the current session phase. Awake, and any phase not
    /// listed, has no status message.
    /// </summary>
    public static string StatusKey(BedSleepPhase phase)
    {
        switch (phase)
        {
            case BedSleepPhase.Walking: return "bed.sleep.going";
            case BedSleepPhase.LyingDown: return "bed.sleep.lying";
            case BedSleepPhase.Asleep: return "bed.sleep.asleep";
            case BedSleepPhase.GettingUp: return "bed.sleep.rising";
            // Returning "" rather than null lets the caller pass the result straight to Text and
            // get "" back. The caller can then test for an empty string to decide whether to show
            // anything.
            default: return "";
        }
    }
}
