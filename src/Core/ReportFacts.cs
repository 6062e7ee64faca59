namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a proactive report says: the fact, the progress ("3/10"), what stands in the way and the
    /// question for the player, with the counts behind the progress. Missing texts read as empty.
    /// </summary>
    public sealed class ReportFacts
    {
        public string Fact { get; }
        public string Progress { get; }
        public string Obstacle { get; }
        public string Question { get; }
        /// <summary>Units done, or -1 when not counted.</summary>
        public int Done { get; }
        /// <summary>Units in all, or -1 when not counted.</summary>
        public int Total { get; }

        public bool HasNumbers => Done >= 0 && Total > 0;

        public ReportFacts(string fact, string progress = null, string obstacle = null, string question = null, int done = -1, int total = -1)
        {
            Fact = fact ?? "";
            Progress = progress ?? "";
            Obstacle = obstacle ?? "";
            Question = question ?? "";
            Done = done;
            Total = total;
        }
    }
}
