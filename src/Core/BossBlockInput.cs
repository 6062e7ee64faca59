namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the block rules see of one boss attack: its hit window in seconds from now, the
    /// read's error bound, the hits still to land, whether the attack is live or already
    /// launched, how long the shield has been up, whether a timed block is possible, the
    /// companion's stamina and health against the cost of each blocked hit, the damage that
    /// still gets through a block, the stagger hits that would break it, and whether a dodge is
    /// still left.
    /// </summary>
    public struct BossBlockInput
    {
        public bool Valid;
        public float Start;
        public float End;
        public float Uncertainty;
        public int Hits;
        public bool AttackLive;
        public bool Launched;
        public float HeldFor;
        public bool TimedShield;
        public float Stamina;
        public float HitCost;
        public bool EscapeLeft;
        public float BlockedResidual;
        public float Health;
        public float StaggerHits;
    }
}
