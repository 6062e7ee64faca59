/*
 * Carries the outcome of loading a wrapper's generated goal as three read-only values fixed at
 * construction: status, goal and a one-line reason.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Result of asking a wrapper to load the goal it generates.</summary>
    public sealed class GoalLoopLoad
    {
        public GoalLoadStatus Status { get; }

        public GoalLoopGoal Goal { get; }

        /// <summary>One line saying why not.</summary>
        public string Reason { get; }

        public GoalLoopLoad(GoalLoadStatus status, GoalLoopGoal goal, string reason)
        {
            Status = status;
            Goal = goal;
            Reason = reason;
        }

        /// <summary>True when the goal can be installed.</summary>
        public bool Usable
        {
            // Only the status is consulted, so a result holding a goal but any status other than
            // Ok is still unusable.
            get { return Status == GoalLoadStatus.Ok; }
        }
    }
}
