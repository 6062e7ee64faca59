namespace Altarex.Valheim.LivingCompanion.Core
{
    // One line summarising what the companion is doing, and why. `tone` lets
    // the surface mark a mishap without knowing why; `code` names the case, so
    // a surface can recognise it without comparing words that translation may
    // change.
    public readonly struct StatusLine
    {
        public string Text { get; }
        public StatusTone Tone { get; }
        public string Code { get; }

        public StatusLine(string text, StatusTone tone, string code)
        {
            Text = text;
            Tone = tone;
            Code = code;
        }

        /// <summary>
        /// Empty judges by Text alone, whatever Tone and Code hold.
        /// </summary>
        public bool Empty => Text.Length == 0;
        /// <summary>
        /// A new value is built on each read. It is empty, has Normal tone and carries the code
        /// "none".
        /// </summary>
        public static StatusLine None => new StatusLine("", StatusTone.Normal, "none");
    }
}
