/*
 * Turns a list of campaign phases into what the progress panel draws. Each phase becomes a row
 * with a display state, a shortened label, a reason that is shown only for blocked, failed or
 * current steps, and an optional "done/amount" count. Done and skipped steps are counted to give
 * the completed fraction. Build then anchors on one row: the phase flagged current, else the first
 * unfinished one, else the last. It cuts a window of at most maximumRows rows around that anchor
 * and records how many rows lie above and below the window. Why separately picks between a detail
 * text and a fallback, based on which script the detail is written in.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Модель панели хода кампании: строки шагов, счёт сделанного и окно
    // вокруг текущего шага.
    public sealed class UiCampaignRow
    {
        public UiPhaseState State;
        public bool Optional;
        // Текст уже локализован: ядро не знает о языке.
        public string Label = "";
        // Почему шаг стоит: короткий локализованный мотив, «» если причины нет.
        public string Why = "";
        /// <summary>
        /// Filled only when the phase amount is above 1; otherwise it stays empty.
        /// </summary>
        public string Progress = "";
    }

    public sealed class UiCampaignView
    {
        public int Done;
        public int Total;
        public int HiddenDone;   // Сколько шагов свернуто над окном.
        public int HiddenLater;  // Сколько впереди убрано под чертой.
        /// <summary>
        /// Done divided by Total, clamped to 0..1.
        /// </summary>
        public float Fraction;
        public bool Open;
        public bool CanCancel;
        public string Target = "";
        public string Headline = "";
        public bool Blocked;
        public readonly List<UiCampaignRow> Rows = new List<UiCampaignRow>();

        /// <summary>
        /// A view built from null or empty phases has Total 0, so it stays hidden even while the
        /// status is open.
        /// </summary>
        public bool Visible { get { return Open && Total > 0; } }
    }

    public static class UiCampaignModel
    {
        /// <summary>
        /// Default window height; Build clamps any requested value into 3..30.
        /// </summary>
        public const int MaximumRows = 9;

        /// <summary>
        /// Longer labels and reasons are cut by Bound and end with an ellipsis, so the result never
        /// exceeds these lengths.
        /// </summary>
        public const int MaximumLabel = 90;

        public const int MaximumWhy = 140;

        // Окно по текущему шагу: перед ним видно не больше двух шагов,
        // сделанное выше свёрнуто, того что ещё не началось влезет сколько
        // останется места до черты.
        public static UiCampaignView Build(
            string? target,
            bool statusOpen,
            bool blocked,
            IReadOnlyList<UiCampaignPhaseInput>? phases,
            int maximumRows = MaximumRows)
        {
            // With no phases the view keeps Target, Open and Blocked but has no rows, zero counts
            // and CanCancel false.
            var view = new UiCampaignView { Target = UiNotesModel.Clean(target), Open = statusOpen, Blocked = blocked };
            if (phases == null || phases.Count == 0)
            {
                return view;
            }

            // For example, a request of 1 becomes 3 and a request of 50 becomes 30.
            maximumRows = Math.Max(3, Math.Min(maximumRows, 30));
            var rows = new List<(UiCampaignRow Row, bool Current)>(phases.Count);
            foreach (UiCampaignPhaseInput phase in phases)
            {
                // A phase flagged current keeps Done (2) or Skipped (5) as they are. States 3 and
                // 4 become Blocked and Failed. Every other code, including pending, is shown as
                // Current. Phases not flagged current go through Map.
                UiPhaseState state = phase.IsCurrent && phase.State != 2 && phase.State != 5
                    ? phase.State == 3 ? UiPhaseState.Blocked
                        : phase.State == 4 ? UiPhaseState.Failed : UiPhaseState.Current
                    : Map(phase.State);
                var row = new UiCampaignRow
                {
                    Label = Bound(phase.Label, MaximumLabel),
                    State = state,
                    // Мотив показывают только там, где он объясняет состояние:
                    // на шагах впереди он ответил бы на вопрос, которого ещё не задали.
                    Why = state == UiPhaseState.Blocked || state == UiPhaseState.Failed || state == UiPhaseState.Current ? Bound(phase.Why, MaximumWhy) : "",
                };
                if (phase.Amount > 1)
                {
                    // The done count is clamped into 0..Amount: 7 of 5 shows "5/5", and -2 of 5
                    // shows "0/5".
                    row.Progress = Math.Max(0, Math.Min(phase.AmountDone, phase.Amount)).ToString() + "/" + phase.Amount.ToString();
                }
                if (state == UiPhaseState.Done || state == UiPhaseState.Skipped)
                {
                    view.Done++;
                }
                // The IsCurrent flag is kept next to the row because a current phase that is Done
                // or Skipped cannot be told apart by its row state alone.
                rows.Add((row, phase.IsCurrent));
            }

            view.Total = rows.Count;
            // For example, 3 done steps out of 8 give 0.375.
            view.Fraction = view.Total == 0 ? 0f : Math.Max(0f, Math.Min(1f, view.Done / (float)view.Total));
            view.CanCancel = statusOpen;

            // Текущий шаг; без него — первый ещё не сделанный, иначе последний.
            int current = rows.FindIndex(r => r.Current);
            if (current < 0)
            {
                current = rows.FindIndex(r => r.Row.State != UiPhaseState.Done && r.Row.State != UiPhaseState.Skipped);
            }
            if (current < 0)
            {
                // Every step is done or skipped, so the window anchors on the last row.
                current = rows.Count - 1;
            }

            // Up to two rows before the anchor, but pulled back so the window stays full near the
            // end. With 20 rows, 9 allowed and current 10: first is min(8, 11) = 8, end is 17,
            // HiddenDone is 8 and HiddenLater is 3. With current 19: first is 11, so eight earlier
            // rows show. With fewer rows than the maximum, the second term is negative and first
            // becomes 0.
            int firstShown = Math.Max(0, Math.Min(current - 2, rows.Count - maximumRows));
            int endShown = Math.Min(rows.Count, firstShown + maximumRows);
            view.HiddenDone = firstShown;
            view.HiddenLater = rows.Count - endShown;
            for (int index = firstShown; index < endShown; index++)
            {
                view.Rows.Add(rows[index].Row);
            }
            return view;
        }

        // Причина, которую рисовать как есть: пустое, в чужом языке или в
        // виде латинского кода — всё это падает в общий для правила текст.
        public static string Why(string? detail, string? fallback, bool english)
        {
            // An empty or null detail returns the trimmed fallback, which may itself be empty.
            string text = (detail ?? "").Trim();
            string fallbackText = (fallback ?? "").Trim();
            if (text.Length == 0)
            {
                return fallbackText;
            }
            bool cyrillic = false;
            bool latin = false;
            int run = 0;
            foreach (char item in text)
            {
                // The Cyrillic block U+0400..U+04FF. A Cyrillic letter also breaks a Latin run.
                if (item >= '\u0400' && item <= '\u04FF')
                {
                    cyrillic = true;
                    run = 0;
                }
                else if (item >= 'A' && item <= 'Z' || item >= 'a' && item <= 'z')
                {
                    // Only three consecutive ASCII letters count as Latin text. For "ok да" the
                    // run reaches 2 and is reset by the space. For "no_path" the '_' resets after
                    // "no", and "path" then reaches 4.
                    if (++run >= 3)
                    {
                        latin = true;
                    }
                }
                else
                {
                    run = 0;
                }
            }
            // In English mode any Cyrillic sends the fallback. Otherwise the fallback replaces
            // text that has no Cyrillic but does have a Latin run, such as "no_path".
            return (english ? cyrillic : !cyrillic && latin) ? fallbackText : text;
        }

        private static UiPhaseState Map(int state)
        {
            switch (state)
            {
                case 1: return UiPhaseState.Current;
                case 2: return UiPhaseState.Done;
                case 3: return UiPhaseState.Blocked;
                case 4: return UiPhaseState.Failed;
                case 5: return UiPhaseState.Skipped;
                // Zero and any unrecognised code fall to Pending.
                default: return UiPhaseState.Pending;
            }
        }

        private static string Bound(string text, int maximum)
        {
            // The length limit applies to the cleaned text, not the raw input.
            string value = UiNotesModel.Clean(text);
            if (value.Length <= maximum)
            {
                return value;
            }
            // One character is reserved for the ellipsis. If the last kept character is a high
            // surrogate, it is dropped too so a surrogate pair is not split. With maximum 90, at
            // most 89 characters are kept, trailing spaces are trimmed, then "…" is appended.
            int keep = maximum - 1;
            if (char.IsHighSurrogate(value[keep - 1]))
            {
                keep--;
            }
            return value.Substring(0, keep).TrimEnd() + "…";
        }
    }
}
