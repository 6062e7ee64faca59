namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One matching suggestion shown above the talk field.
    /// </summary>
    public sealed class UiSuggestion
    {
        public int Score;
        /// <summary>
        /// Name and Text start as empty strings, not null.
        /// </summary>
        public string Name = "";

        /// <summary>The text the suggestion inserts.</summary>
        public string Text = "";
    }
}
