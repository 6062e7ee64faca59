namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The answer to the next boss impacts: what to do, when to roll, how long leaving takes, and what it covers.</summary>
    public struct BossDefensePlan
    {
        public BossDefenseAction Action;
        public float RollIn;
        public float LeaveSeconds;
        public float WindowOpen;
        public float WindowClose;
        public bool CoversImpact;
        public bool CoversNext;
        public bool CoversAll;
        public bool Sustained;
        public string Why;
    }
}
