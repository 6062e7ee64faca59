using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // What one evaluation of the daily routine chose: action, reason, phase, day phase, meal state
    // and how long to hold it (at most one day).
    public readonly struct DailyRoutineDecision
    {
        public RoutineAction Action { get; }
        public RoutineReason Reason { get; }
        public RoutinePhase Phase { get; }
        public RoutineDayPhase Day { get; }
        public RoutineEatState Eat { get; }
        public float HoldSeconds { get; }

        internal DailyRoutineDecision(RoutineAction action, RoutineReason reason, RoutinePhase phase,
            RoutineDayPhase day, RoutineEatState eat, double hold)
        {
            Action = action;
            Reason = reason;
            Phase = phase;
            Day = day;
            Eat = eat;
            // NaN, infinite or negative holds become 0. The cap of 86400 s is one day.
            HoldSeconds = double.IsNaN(hold) || double.IsInfinity(hold) || hold < 0d
                ? 0f : (float)Math.Min(hold, 86400d);
        }

        public bool Active { get { return Action != RoutineAction.None; } }
    }
}
