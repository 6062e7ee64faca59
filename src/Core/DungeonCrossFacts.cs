/*
 * Plain data with no logic, so a new value reads as direction None, every flag false, and zero
 * attempts, distances and seconds until the caller fills each field in.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The sensed facts DungeonRules.EvaluateCross weighs before a crossing.</summary>
    public struct DungeonCrossFacts
    {
        public DungeonCrossDirection Direction;
        public bool Executor;
        public bool InInterior;
        public bool TransitInProgress;
        public bool DoorResolved;
        public bool TargetKnown;
        public bool BossLock;
        public bool Danger;
        public bool AreaReady;
        public int Attempts;
        public float FlatDistance;
        public float HeightDifference;
        public float SecondsSinceTransit;
        public float WaitedSeconds;
    }
}
