namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The guard's verdict on one read of an attack clip: the seconds until the hit lands
    /// (NaN when it cannot be trusted), the clip's measured playback rate, the error bound of a
    /// calibrated read, and whether the clip time jumped since the last read.
    /// </summary>
    public struct ClipReadJudgement
    {
        public ClipReadVerdict Verdict;
        public float TriggerIn;
        public float Rate;
        public float Uncertainty;
        public bool Jumped;
    }
}
