namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A boss fight as the status line shows it: stage and mode, the boss, why, the death
    /// evidence, both healths, trophies confirmed and needed, and the counts of disengages, meals,
    /// meads, rests, bow windows and rest fires built, with the seconds engaged.
    /// </summary>
    public struct BossFightStatus
    {
        public BossFightStage Stage;
        public BossMode Mode;
        public string BossId;
        public string Why;
        public string Evidence;
        public float NpcHealth;
        public float BossHealth;
        public int Confirmed;
        public int Needed;
        public int Disengages;
        public int Eats;
        public int Meads;
        public int Rests;
        public int BowWindows;
        public int MaintenanceMeals;
        public int RestBuilds;
        public double FightSeconds;
    }
}
