namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Result of reading the campaign file.
    /// </summary>
    public sealed class CampaignLoad
    {
        public CampaignLoad(CampaignLoadStatus status, CampaignState state, string reason)
        {
            Status = status;
            State = state;
            Reason = reason;
        }

        /// <summary>
        /// Usable depends only on Status. A State passed with any other status does not count as
        /// usable.
        /// </summary>
        public CampaignLoadStatus Status { get; }
        public CampaignState State { get; }
        public string Reason { get; }

        /// <summary>The file held something usable.</summary>
        public bool Usable => Status == CampaignLoadStatus.Ok;
    }
}
