namespace Altarex.Valheim.LivingCompanion.Core
{
    // Outcome of one jump evaluation with the numbers it was decided on.
    public struct ObstacleJumpPlan
    {
        /// <summary>
        /// Filled as the checks go: NotFinite leaves everything at zero, TooHigh has no Reach or
        /// Needed, TooThick has no TakeoffDistance.
        /// </summary>
        public ObstacleJumpVerdict Verdict;
        public float Apex;
        public float UsableHeight;
        public float Reach;
        public float Needed;
        public float TakeoffDistance;
        public float RemainingStamina;

        public bool Ok => Verdict == ObstacleJumpVerdict.Ok;
    }
}
