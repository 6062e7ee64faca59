namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Supplied by the caller, so text sizing here needs no engine font; it takes the text and font
    /// size and returns a float measure.
    /// </summary>
    public delegate float UiTextMeasure(string text, int fontSize);

    public enum UiPhaseState : byte
    {
        Pending,
        Current,
        Done,
        Blocked,
        Failed,
        Skipped
    }

    /// <summary>A synthetic key the pure layer understands. The shell converts from
    /// <c>UnityEngine.KeyCode</c> — this type carries no engine dependency.
    /// </summary>
    public enum UiKey
    {
        /// <summary>
        /// Members take implicit values in declaration order, so Digit7 sits after Down; inserting
        /// a member renumbers every later key.
        /// </summary>
        None, Escape, Tab, Return,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6,
        Up, Down, Digit7, Left, Right, Space, Slash,
        PadPrevious, PadNext, PadAccept
    }

    /// <summary>What a key press means, before any shell action is taken.
    /// </summary>
    public enum UiKeyAction
    {
        None, Close, NextTab, PreviousTab, SelectTab, Submit,
        AcceptSuggestion, NextSuggestion, PreviousSuggestion,
        NavLeft, NavRight, NavUp, NavDown, NavNext, NavPrevious,
        Activate, FocusInput, ActivateRole
    }

    /// <summary>Where keyboard focus lives.
    /// </summary>
    public enum UiNavZone : byte { Roles, Tabs, Input }

    public enum UiQuickRoute { Dialogue, Brewing }

    /// <summary>The menu's tabs, in display order.
    /// </summary>
    public enum UiTab { Talk, Items, Work, Map, Rules, Rights, Notes }

    public enum UiRole { Follow, Stay, Guard, Work }

    /// <summary>Presentation-only row tone.
    /// </summary>
    public enum UiTone { Good, Warn, Danger, Neutral }
}
