namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The facts of waiting at a door the commander went through.</summary>
    public struct DoorWaitFacts
    {
        public DoorVerdict Verdict;
        public bool CommanderBeyond;
        public float DistanceToDoor;
        public float SecondsWaited;
        public float SecondsSinceRetry;
    }
}
