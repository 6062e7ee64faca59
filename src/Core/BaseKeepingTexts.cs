/*
 * Turns base-keeping refuel outcomes into short player-facing messages, in Russian by default and
 * in English when the flag is set. Reason maps each refuel reason to a sentence, and Confirmed
 * reports how many fuel units were verifiably added.
 */
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class BaseKeepingTexts
{
    /// <summary>
    /// Pending, NotSaved and NoNativeDelta share one message because each leaves the refuel outcome
    /// uncertain. Any reason not listed falls to the last arm, which appends the enum value's
    /// ToString text.
    /// </summary>
    public static string Reason(BaseKeepingReason reason, bool english = false) => reason switch
    {
        BaseKeepingReason.None => english ? "Refuel checks passed; await a verified receipt." : "Проверки дозаправки пройдены; нужен подтверждённый результат.",
        BaseKeepingReason.Disabled => english ? "Base keeping is disabled." : "Обслуживание базы выключено.",
        BaseKeepingReason.Forbidden => english ? "No permission to refuel this fireplace." : "Нет разрешения заправлять этот очаг.",
        BaseKeepingReason.Unattended => english ? "A live commander must attend the fireplace." : "У очага должен оставаться живой командир.",
        BaseKeepingReason.UnsafeFireArea => english ? "Fire safety has not been verified." : "Безопасность огня не проверена.",
        BaseKeepingReason.Full => english ? "The fireplace cannot accept another unit." : "Очаг не принимает ещё одну единицу топлива.",
        BaseKeepingReason.EnoughFuel => english ? "No refuel is due yet." : "Дозаправка пока не нужна.",
        BaseKeepingReason.Reserve => english ? "The supply reserve must remain." : "Неприкосновенный запас топлива нужно сохранить.",
        BaseKeepingReason.NoStock => english ? "No eligible fuel is held." : "В рюкзаке нет подходящего топлива.",
        BaseKeepingReason.Pending or BaseKeepingReason.NotSaved or BaseKeepingReason.NoNativeDelta =>
            english ? "An uncertain refuel receipt is held for reconciliation; no repeat or refund was issued." : "Неопределённая запись дозаправки удерживается для сверки; повтор и возврат не выполнены.",
        BaseKeepingReason.Cancelled => english ? "Refuel cancelled." : "Дозаправка отменена.",
        _ => english ? "Refuel refused: " + reason + "." : "Дозаправка отклонена: " + reason + "."
    };

    public static string Confirmed(int units, bool english = false)
    {
        // Counts outside 1 to 32 give the "no verified result" text instead of a number: 0 and 33
        // both do, while 5 gives "5 units".
        if (units is < 1 or > 32) return english ? "No verified refuel result." : "Подтверждённого результата дозаправки нет.";
        // Invariant culture keeps the digits the same whatever the thread culture is.
        string t = units.ToString(CultureInfo.InvariantCulture);
        return english ? "Verified fuel added: " + t + " units; inventory expense saved." : "Подтверждено добавление топлива: " + t + " шт.; расход инвентаря сохранён.";
    }
}
