namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The timing of one performance category: samples, average, 95th percentile and worst, and throttling.</summary>
    public struct PerfCategoryStats
    {
        public long Count;
        public double AvgMs;
        public double P95Ms;
        public double MaxMs;
        public long Throttled;
        public int Multiplier;
    }
}
