namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One tick's order of the boss fight director: the mode it is in, whether an attack is
    /// allowed and on what, where to move and whether to run, whether to eat, rest or see to
    /// upkeep, whether the bow's window is open, whether to walk until the boss is in sight, the
    /// abort cause once the fight is given up, and why.
    /// </summary>
    public struct BossFightOrder
    {
        public BossMode Mode;
        public bool AllowAttack;
        public BossTarget Target;
        public BossMove Move;
        public bool Run;
        public bool Eat;
        public bool Rest;
        public bool Upkeep;
        public bool BowWindow;
        public bool IntoSight;
        public BossAbortCause Abort;
        public string Why;
    }
}
