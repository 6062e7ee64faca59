/*
 * Renders a respawn forecast as a one-line English or Russian answer, and recognises questions
 * asking when an item will respawn or ripen. Answer picks its text by forecast state, rounding
 * Waiting's remaining time up to whole minutes, and gives every state without its own text a
 * shared generic reply. The parser strips the end punctuation, matches one of four fixed prefixes
 * without regard to case, demands a respawn or ripen ending for the English ones, and returns the
 * bounded rest as the subject.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Respawn;

public static class RespawnPlannerTexts
{
    public static string Answer(RespawnForecast forecast,
        string? itemLabel, bool russian)
    {
        if (forecast is null) throw new ArgumentNullException(nameof(forecast));
        // The label is used only if Display accepts it; otherwise the resolved item id is used, or
        // "?" when there is no source.
        var name = Display(itemLabel) ? itemLabel! : forecast.Source?.Item ?? "?";
        if (forecast.State == RespawnForecastState.Waiting)
        {
            // Integer ceiling division: 1 tick gives 1 minute, 600,000,000 ticks give 1, and
            // 600,000,001 give 2.
            long minutes = (forecast.RemainingTicks +
                ObservedPlaceRulesTicksPerMinute - 1) / ObservedPlaceRulesTicksPerMinute;
            return russian
                ? name + ": по последнему наблюдению пустой точки — вернуться примерно через " + I(minutes) + " мин. Это оценка; на месте нужно проверить урожай."
                : name + ": from my last sight of the empty source, return in about " + I(minutes) + " min. This is an estimate; inspect the yield on arrival.";
        }
        if (forecast.State == RespawnForecastState.EstimatedReady)
            return russian
                ? name + ": срок по таймеру истёк. Можно предложить возвращение, но урожай ещё не проверен; загрузка точки и условия спавна могут задержать появление."
                : name + ": the estimated timer has elapsed. A return can be suggested; yield is unverified and loading or spawn conditions may delay it.";
        if (forecast.State == RespawnForecastState.ObservedReady)
            return russian ? name + ": при последнем недавнем осмотре точка была доступна. Перед сбором нужно проверить её снова." :
                name + ": available at my last recent inspection. Inspect it again before collecting.";
        if (forecast.State == RespawnForecastState.NonRenewable)
            return russian ? name + ": у этого пикабла в данных игры нет таймера респавна. Возвращение по таймеру предложить не могу." :
                name + ": this pickable has no respawn timer in the game data. I cannot schedule a timer-based return.";
        if (forecast.State == RespawnForecastState.AmbiguousSource)
            return russian ? name + ": памяти недостаточно, чтобы однозначно выбрать источник и его таймер. Нужно осмотреть конкретный объект." :
                name + ": memory cannot uniquely identify the source and its timer. Inspect the actual object.";
        if (forecast.State == RespawnForecastState.Gone)
            return russian ? name + ": при повторном осмотре объект не найден. Таймер не подтверждает его восстановление." :
                name + ": the object was absent on reinspection. A timer does not establish its return.";
        if (forecast.State == RespawnForecastState.PlayerReport)
            return russian ? name + ": это сообщение игрока, а не мой осмотр. Момент сбора неизвестен; срок созревания не вычислен." :
                name + ": this is a player report, not my inspection. Pick time is unknown; no ripening time is calculated.";
        // Shared reply for Unsupported, NeedsRecheck, NoKnowledge, LowConfidence,
        // FutureObservation and TimingOverflow.
        return russian ? name + ": проверенных данных для срока возвращения пока недостаточно. Нужно осмотреть источник." :
            name + ": verified information is insufficient to schedule a return. Inspect the source.";
    }

    /// <summary>
    /// Sixty seconds of 100 ns ticks, the same per-minute factor Forecast uses for its delay.
    /// </summary>
    private const long ObservedPlaceRulesTicksPerMinute = 600000000L;
    private static string I(long value) => value.ToString(CultureInfo.InvariantCulture);
    private static bool Display(string? text)
    {
        // Rejects blank or overlong text, control characters, surrogate halves (so any character
        // outside the Basic Multilingual Plane) and line or paragraph separators.
        if (string.IsNullOrWhiteSpace(text) || text!.Length > 96) return false;
        foreach (char c in text)
            if (char.IsControl(c) || char.IsSurrogate(c) ||
                c == '\u2028' || c == '\u2029') return false;
        return true;
    }
}

public static class RespawnPlannerParser
{
    public static bool TryQuestion(string? text, out string subject)
    {
        subject = "";
        if (text == null || text.Length > 256) return false;
        // Natural punctuation at the end is not part of the explicit subject.
        string value = text.Trim().TrimEnd('?', '.', '!').Trim();
        foreach (string prefix in new[] {
            "когда созреет ", "когда появится ", "when will ", "when does "})
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                string rest = value.Substring(prefix.Length).Trim();
                // English questions need an explicit appearance word.
                if (prefix.StartsWith("when", StringComparison.Ordinal))
                {
                    bool timing = false;
                    // The leading space makes the suffix a separate word, so "when will berries
                    // ripen" yields "berries", while "when will respawn" has no subject and fails.
                    foreach (string suffix in new[] { " respawn", " ripen" })
                        if (rest.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        { rest = rest.Substring(0, rest.Length - suffix.Length).Trim(); timing = true; break; }
                    if (!timing) return false;
                }
                // Russian questions need no such suffix, but every subject must be 1 to 96
                // characters with no control, surrogate or separator characters.
                if (rest.Length < 1 || rest.Length > 96) return false;
                foreach (char c in rest)
                    if (char.IsControl(c) || char.IsSurrogate(c) ||
                        c == '\u2028' || c == '\u2029') return false;
                subject = rest; return true;
            }
        return false;
    }
}
