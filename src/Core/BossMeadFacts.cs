namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the mead rules judge in a boss fight: the clock and the last attempt, health against
    /// the retreat mark with the poison still to come, whether the fight is on and the boss seen,
    /// the resistances this boss calls for, whether the companion is under fire or cornered, until
    /// when a health mead still works, whether a rest is planned, and the meads ready by kind.
    /// </summary>
    public struct BossMeadFacts
    {
        public double Now;
        public double LastAttemptAt;
        public float Hp;
        public float RetreatAt;
        public bool InFight;
        public bool BossSeen;
        public bool WantsPoisonResist;
        public bool WantsFrostResist;
        public bool WantsFireResist;
        public bool UnderFire;
        public bool Cornered;
        public double HealthHotUntil;
        public bool RestPlanned;
        public float DotLeft;
        public int HealthReady;
        public bool OnlyStrongHealth;
        public int PoisonReady;
        public int FrostReady;
        public int FireReady;
    }
}
