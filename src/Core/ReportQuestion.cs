namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A yes/no question a report opened: its options, and the window it may be answered in.</summary>
    public sealed class ReportQuestion
    {
        public int Version { get; }
        public ReportEvent Host { get; }
        public double OpenedAt { get; }
        public double ExpiresAt { get; }

        public long ContextVersion => Host.ContextVersion;
        public ReportSource Source => Host.Source;
        public ReportReason Reason => Host.Reason;
        public ReportOption Yes => Host.Yes;
        public ReportOption Different => Host.Different;
        public ReportOption Cancel => Host.Cancel;

        public ReportQuestion(int version, ReportEvent host, double now, double windowSeconds)
        {
            Version = version;
            Host = host;
            OpenedAt = now;
            ExpiresAt = now + windowSeconds;
        }

        /// <summary>Open from the moment it was asked until the window runs out.</summary>
        public bool IsOpen(double now) => now >= OpenedAt && now < ExpiresAt;
    }
}
