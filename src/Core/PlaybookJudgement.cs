namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The defence one incoming attack gets after the guarded-damage simulation had its say, and
    /// the facts that decided it.
    /// </summary>
    public struct PlaybookJudgement
    {
        public PlaybookDefence Defence;
        public PlaybookRoll Roll;
        public string Why;
        public bool GuardAvailable;
        public bool BlockSafe;
        public bool ParryWorks;
        public bool ParryWorth;
        public bool ParryStaggers;
        public bool RollNeeded;
        public bool Lethal;
        public float Unblocked;
        public float Blocked;
        public float Parried;
    }
}
