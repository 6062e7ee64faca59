namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// When a boss attack lands on the companion, as BossImpactRules.Derive dates it: the window
    /// from the first to the last hit, in seconds from now, and what kind of hit it is.
    /// </summary>
    public struct BossImpact
    {
        public BossImpactKind Kind;
        public BossImpactSource Source;
        public bool Valid;
        public bool Pending;
        public bool Triggered;
        public bool Passed;
        public bool Damaging;
        public bool Dodgeable;
        public bool Stream;
        public bool Instant;
        public int Hits;
        public float Start;
        public float End;
        public float Uncertainty;
    }
}
