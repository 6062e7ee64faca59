namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One tick's order from the boss-fight director: the mode it is in, whether to attack and
    /// what, where to move, whether to run or eat, the abort cause when the fight is given up,
    /// and a short reason for the journal.
    /// </summary>
    public struct BossFightOrder
    {
        public BossMode Mode;
        public bool AllowAttack;
        public BossTarget Target;
        public BossMove Move;
        public bool Run;
        public bool Eat;
        public BossAbortCause Abort;
        public string Why;
    }
}
