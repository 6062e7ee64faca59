/*
 * Holds the table of seven window tabs and the keyboard rules. A tab's position in UiTabModel.All
 * is its tab number: Clamp, Step and FromShortcut all return indexes into that array. ReasonKey
 * reports why a tab is locked, depending on remote mode and interaction readiness.
 * UiKeyRules.Decide turns a key, its modifiers and the focus state into one action; for tab
 * selection and role activation it also returns the target index through its out parameter.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class UiTabInfo
    {
        public UiTab Id;
        public string LabelKey = "";
        /// <summary>
        /// Matched by FromShortcut against the pressed digit.
        /// </summary>
        public int ShortcutDigit;
        public bool RemoteReadOnly;
        public bool RemoteHidden;
    }

    public static class UiTabModel
    {
        // Экран прав — цифра 6; экран заметок стоит седьмым.
        public static readonly UiTabInfo[] All =
        {
            new UiTabInfo { Id = UiTab.Talk, LabelKey = "ui.talk", ShortcutDigit = 1, RemoteReadOnly = true },
            new UiTabInfo { Id = UiTab.Items, LabelKey = "ui.items", ShortcutDigit = 2, RemoteReadOnly = true },
            new UiTabInfo { Id = UiTab.Work, LabelKey = "ui.tasks", ShortcutDigit = 3 },
            new UiTabInfo { Id = UiTab.Map, LabelKey = "ui.map", ShortcutDigit = 4, RemoteReadOnly = true },
            new UiTabInfo { Id = UiTab.Rules, LabelKey = "ui.rules", ShortcutDigit = 5, RemoteReadOnly = true },
            new UiTabInfo { Id = UiTab.Rights, LabelKey = "perm.tab", ShortcutDigit = 6, RemoteReadOnly = true },
            new UiTabInfo { Id = UiTab.Notes, LabelKey = "ui.tab.notes", ShortcutDigit = 7, RemoteReadOnly = true },
        };

        public static int Count { get { return All.Length; } }

        public static bool IsValid(int tab) { return tab >= 0 && tab < All.Length; }

        /// <summary>
        /// Anything out of range falls back to 0, the first tab.
        /// </summary>
        public static int Clamp(int tab) { return IsValid(tab) ? tab : 0; }

        // Кольцо: за последней вкладкой снова первая, и наоборот. direction<0 пятится.
        public static int Step(int current, int direction)
        {
            int count = All.Length;
            // The second modulo keeps the result non-negative. Current 0 with direction -1 gives
            // (-1 % 7 + 7) % 7 = 6, and current 6 with +1 gives 0. Any direction moves exactly one
            // step, and an invalid current is treated as 0.
            return ((Clamp(current) + (direction >= 0 ? 1 : -1)) % count + count) % count;
        }

        // 1..7 — как цифры быстрого доступа в окне; -1 — такой вкладки нет.
        public static int FromShortcut(int digit)
        {
            // Returns the index of the first tab with that digit, not the digit itself.
            for (int index = 0; index < All.Length; index++)
            {
                if (All[index].ShortcutDigit == digit)
                {
                    return index;
                }
            }
            return -1;
        }

        // Почему вкладка заблокирована; "" — не заблокирована.
        public static string ReasonKey(int tab, bool remote, bool interactReady)
        {
            if (!IsValid(tab))
            {
                return "";
            }
            // Remote without readiness locks only read-only tabs. The Work tab falls through and
            // returns "" in remote mode.
            if (remote && !interactReady && All[tab].RemoteReadOnly)
            {
                return "ui.reason.remote_view";
            }
            // Only local access without readiness reports distance; once interaction is ready,
            // every valid tab is unlocked.
            return !remote && !interactReady ? "ui.reason.too_far" : "";
        }
    }

    public static class UiKeyRules
    {
        public static UiKeyAction Decide(
            UiKey key,
            bool control,
            bool shift,
            bool textFocused,
            bool suggestionsOpen,
            out int tab)
        {
            // Passes alt as false, so this overload never produces ActivateRole.
            return Decide(key, control, shift, false, textFocused, suggestionsOpen, out tab);
        }

        public static UiKeyAction Decide(
            UiKey key,
            bool control,
            bool shift,
            bool alt,
            bool textFocused,
            bool suggestionsOpen,
            out int tab)
        {
            // The output stays -1 unless the result is SelectTab or ActivateRole.
            tab = -1;
            switch (key)
            {
                case UiKey.Escape:
                    // Escape closes the window regardless of modifiers or focus.
                    return UiKeyAction.Close;
                case UiKey.Tab:
                    if (control)
                    {
                        // Ctrl+Tab switches tabs even while a text field has focus.
                        return shift ? UiKeyAction.PreviousTab : UiKeyAction.NextTab;
                    }
                    if (suggestionsOpen && textFocused)
                    {
                        return UiKeyAction.AcceptSuggestion;
                    }
                    // Без текстового фокуса Tab — навигация по интерактивным
                    // частям активной вкладки, а не переход между вкладками.
                    // Ctrl+Tab остаётся явным переходом.
                    if (!textFocused)
                    {
                        return shift ? UiKeyAction.NavPrevious : UiKeyAction.NavNext;
                    }
                    // Plain Tab inside a text field with no suggestions open does nothing.
                    return UiKeyAction.None;
                case UiKey.Return:
                    if (!textFocused)
                    {
                        return UiKeyAction.None;
                    }
                    // Ctrl+Return accepts a suggestion. Plain Return submits even while
                    // suggestions are open.
                    return suggestionsOpen && control ? UiKeyAction.AcceptSuggestion : UiKeyAction.Submit;
                case UiKey.Up:
                    if (!textFocused)
                    {
                        return UiKeyAction.NavUp;
                    }
                    // With focus in a text field, the arrows only move through open suggestions.
                    return suggestionsOpen ? UiKeyAction.PreviousSuggestion : UiKeyAction.None;
                case UiKey.Down:
                    if (!textFocused)
                    {
                        return UiKeyAction.NavDown;
                    }
                    return suggestionsOpen ? UiKeyAction.NextSuggestion : UiKeyAction.None;
                case UiKey.Left:
                    if (!textFocused)
                    {
                        // Ctrl+Left and Ctrl+Right switch tabs, but only outside a text field.
                        return control ? UiKeyAction.PreviousTab : UiKeyAction.NavLeft;
                    }
                    return UiKeyAction.None;
                case UiKey.Right:
                    if (!textFocused)
                    {
                        return control ? UiKeyAction.NextTab : UiKeyAction.NavRight;
                    }
                    return UiKeyAction.None;
                case UiKey.Space:
                    // При вводе пробел — обычный символ; иначе это «действовать»,
                    // как на плашках вкладок, кнопках и галках.
                    return textFocused ? UiKeyAction.None : UiKeyAction.Activate;
                case UiKey.Slash:
                    return textFocused ? UiKeyAction.None : UiKeyAction.FocusInput;
                case UiKey.PadPrevious:
                    // The pad shoulder buttons switch tabs even while a text field has focus.
                    return UiKeyAction.PreviousTab;
                case UiKey.PadNext:
                    return UiKeyAction.NextTab;
                case UiKey.PadAccept:
                    // A — «действовать»; в текстовом поле A остаётся обычной клавишей.
                    return textFocused ? UiKeyAction.None : UiKeyAction.Activate;
                case UiKey.Digit1:
                case UiKey.Digit2:
                case UiKey.Digit3:
                case UiKey.Digit4:
                case UiKey.Digit5:
                case UiKey.Digit6:
                case UiKey.Digit7:
                    // Digit1..Digit6 are converted by their offset from Digit1, so those enum
                    // values must stay consecutive. Digit7 is mapped directly.
                    int digit = key == UiKey.Digit7 ? 7 : (int)key - (int)UiKey.Digit1 + 1;
                    // Alt without Ctrl on 1..4 picks role digit - 1 through the out parameter.
                    // Alt+5..7 ends up as None unless Ctrl is also held. Digit keys do not check
                    // text focus, so Ctrl+3 selects a tab even while typing.
                    if (alt && !control && digit <= 4)
                    {
                        tab = digit - 1;
                        return UiKeyAction.ActivateRole;
                    }
                    if (!control)
                    {
                        return UiKeyAction.None;
                    }
                    tab = UiTabModel.FromShortcut(digit);
                    return tab < 0 ? UiKeyAction.None : UiKeyAction.SelectTab;
                default:
                    return UiKeyAction.None;
            }
        }
    }
}
