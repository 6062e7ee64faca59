namespace Altarex.Valheim.LivingCompanion.Core
{
    // ---------------------------------------------------------------- names
    //
    // A display name for an id, with an alternate title that is accepted back
    // but not spoken.

    public sealed class CampaignNameEntry
    {
        public readonly string Id;
        public readonly string Display;
        public readonly string Alternate;
        public readonly CampaignNameCategory Category;

        /// <summary>
        /// Null strings become empty. An empty Alternate means there is no alternate title to
        /// accept.
        /// </summary>
        public CampaignNameEntry(string id, string display, CampaignNameCategory category, string alternate = "")
        {
            Id = id ?? "";
            Display = display ?? "";
            Category = category;
            Alternate = alternate ?? "";
        }
    }
}
