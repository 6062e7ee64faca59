namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>One trip back to the drop site, numbered from 1, and how it ended.</summary>
    public sealed class DeathRecoveryAttempt
    {
        public int Number;
        public DeathRecoveryStrategy Strategy;
        /// <summary>The side the approach swings to, -360..360 degrees.</summary>
        public int SideDegrees;
        public DeathAttemptOutcome Outcome;
        public double WorldSeconds;
    }
}
