/*
 * Runs a companion's daily routine as a state machine that is stepped once per tick: the host
 * passes a fresh DailyRoutineInput to Evaluate and acts on the returned action, reason and hold
 * seconds. From Idle, Start picks either a night trip home to rest or a daytime trip home to work.
 * The Continue methods then carry each phase forward, checking its time window, distances and time
 * budget on every call. Arming work is a handshake: an ArmWork decision repeats until the host
 * calls NoteWorkArmed or NoteWorkArmRefused. One general suppression time and separate rest and
 * work times keep Start from beginning a new routine right after one ends.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class DailyRoutineTracker
    {
        /// <summary>
        /// Time the current phase began. Every phase budget is measured from it: the walk budget,
        /// 3600 s of rest, 150 s to return to the post, and 240 s of work.
        /// </summary>
        private double phaseSince;
        /// <summary>
        /// Seconds allowed for the current walk home. It is computed by
        /// DailyRoutineRules.WalkBudgetSeconds from the home distance when the walk begins.
        /// </summary>
        private double walkBudget;
        /// <summary>
        /// While now is below this time, Start returns None with the remaining seconds as hold.
        /// Idle only ever moves it later, never earlier.
        /// </summary>
        private double suppressUntil;
        /// <summary>
        /// Set to now + 600 when a rest walk gives up or the rest budget runs out. It blocks only
        /// new rest starts, so work can still begin.
        /// </summary>
        private double restSuppressUntil;
        /// <summary>
        /// Work cooldown. Every write goes through Math.Max, so a shorter cooldown never cuts an
        /// existing longer one.
        /// </summary>
        private double workSuppressUntil;
        /// <summary>
        /// NaN means there is no earlier sample, so the first Evaluate after construction or Reset
        /// is never treated as stale.
        /// </summary>
        private double lastNow = double.NaN;
        /// <summary>
        /// Reason that Start reports while suppressUntil is in the future. It comes from whichever
        /// Idle call last pushed suppressUntil later.
        /// </summary>
        private RoutineReason suppressReason = RoutineReason.Cooldown;
        public RoutinePhase Phase { get; private set; }
        public RoutineReason LastReason { get; private set; }

        /// <summary>
        /// Returns to Idle and clears every timer and the last sample time, so the next Evaluate
        /// can start a routine at once.
        /// </summary>
        public void Reset()
        {
            Phase = RoutinePhase.Idle; lastNow = double.NaN; phaseSince = walkBudget = suppressUntil = restSuppressUntil = workSuppressUntil = 0;
            suppressReason = RoutineReason.Cooldown; LastReason = RoutineReason.None;
        }
        /// <summary>
        /// The host calls this after acting on ArmWork. It does nothing outside ToHomeForWork, so a
        /// late or repeated call cannot restart the 240 s work budget.
        /// </summary>
        public void NoteWorkArmed(double now)
        {
            if (Phase != RoutinePhase.ToHomeForWork) return;
            Phase = RoutinePhase.Working; phaseSince = now;
        }
        /// <summary>
        /// Gives up the work trip without a general cooldown, but blocks new work starts for at
        /// least 300 s.
        /// </summary>
        public void NoteWorkArmRefused(double now)
        {
            if (Phase != RoutinePhase.ToHomeForWork) return;
            Idle(now, 0, RoutineReason.ArmRefused); workSuppressUntil = Math.Max(workSuppressUntil, now + 300);
        }
        /// <summary>
        /// A zero cooldown leaves suppressUntil and its reason untouched. A cooldown that ends
        /// earlier than the current one is also ignored. Example: suppressUntil 500, now 450,
        /// cooldown 45 gives 495, which is below 500, so the older reason stays.
        /// </summary>
        private void Idle(double now, double cooldown, RoutineReason why)
        {
            Phase = RoutinePhase.Idle;
            if (cooldown > 0 && now + cooldown > suppressUntil) { suppressUntil = now + cooldown; suppressReason = why; }
        }
        /// <summary>
        /// Phase is read here, after any transition made earlier in the same Evaluate, so each
        /// decision reports the phase it has just moved to.
        /// </summary>
        private DailyRoutineDecision D(RoutineAction action, RoutineReason reason, RoutineDayPhase day, RoutineEatState eat, double hold)
        {
            LastReason = reason; return new DailyRoutineDecision(action, reason, Phase, day, eat, hold);
        }

        /// <summary>
        /// The guards run in priority order: invalid clock, stale clock, mission ownership,
        /// readiness, hazards, missions, fresh commands, and only then the phase handlers.
        /// </summary>
        public DailyRoutineDecision Evaluate(in DailyRoutineInput i)
        {
            // Day and eat state are computed before the clock is checked, so even an InvalidInput
            // decision carries them.
            var day = DailyRoutineRules.ClassifyDay(i.DayFraction, i.TimeSkipping);
            var eat = DailyRoutineRules.Eat(i);
            // A NaN or infinite clock makes every stored time meaningless, so the tracker resets
            // fully instead of going idle.
            if (double.IsNaN(i.Now) || double.IsInfinity(i.Now)) { Reset(); return D(RoutineAction.None, RoutineReason.InvalidInput, day, eat, 0); }
            double now = i.Now;
            // A sample is stale when the clock moves backwards or more than 5 s have passed since
            // the last call. Example: lastNow 100, now 107 is stale.
            bool stale = !double.IsNaN(lastNow) && (now < lastNow || now - lastNow > 5);
            lastNow = now;
            if (stale && Phase != RoutinePhase.Idle)
            {
                // A routine interrupted by a stale clock is dropped with a 60 s cooldown, because
                // its phaseSince and walk budget no longer match the clock.
                Idle(now, 60, RoutineReason.Stale);
                // If the routine still owns a running mission, control falls through so the
                // ownership check below moves back into Working.
                if (!i.RoutineOwnsMission) return D(RoutineAction.None, RoutineReason.Stale, day, eat, 0);
            }
            // In Working without ownership, a returned mission counts as a finished cycle: 60 s
            // general cooldown and 90 s work cooldown. Otherwise the mission was taken over, which
            // gives a 90 s cooldown.
            if (Phase == RoutinePhase.Working && !i.RoutineOwnsMission)
            {
                if (i.MissionReturned)
                {
                    Idle(now, 60, RoutineReason.Completed); workSuppressUntil = Math.Max(workSuppressUntil, now + 90);
                    return D(RoutineAction.None, RoutineReason.Completed, day, eat, 0);
                }
                Idle(now, 90, RoutineReason.Superseded); return D(RoutineAction.None, RoutineReason.Superseded, day, eat, 0);
            }
            // Ownership of the mission implies Working, for example right after a Reset or a stale
            // drop that happened mid-work.
            if (Phase != RoutinePhase.Working && i.RoutineOwnsMission) { Phase = RoutinePhase.Working; phaseSince = now; }
            // Phase and phaseSince are left as they are, so phase budgets keep running while the
            // companion is not ready or is talking.
            if (!i.Ready || i.ConversationOpen) return D(RoutineAction.None, !i.Ready ? RoutineReason.NotReady : RoutineReason.Conversation, day, eat, 0);
            var hard = HardReason(i);
            if (hard != RoutineReason.None)
            {
                // Hazards end any routine with a 45 s cooldown. EndWork is sent only when work was
                // actually running.
                var was = Phase; Idle(now, 45, hard);
                return D(was == RoutinePhase.Working ? RoutineAction.EndWork : RoutineAction.None, hard, day, eat, 45);
            }
            bool mission = i.Role == RoutineRole.Mission;
            if (mission && !i.RoutineOwnsMission)
            {
                if (Phase != RoutinePhase.Idle) Idle(now, 0, RoutineReason.MissionActive);
                return D(RoutineAction.None, RoutineReason.MissionActive, day, eat, 0);
            }
            // Written as a negation so that a NaN value for SecondsSincePlayerCommand counts as a
            // fresh command and blocks the routine.
            if (!i.RoutineOwnsMission && !(i.SecondsSincePlayerCommand >= 90))
            {
                if (Phase != RoutinePhase.Idle) Idle(now, 0, RoutineReason.FreshCommand);
                return D(RoutineAction.None, RoutineReason.FreshCommand, day, eat, 0);
            }
            bool rest = (i.Permissions & RoutinePermissions.RestAtHome) != 0;
            bool work = (i.Permissions & RoutinePermissions.WorkNearHome) != 0;
            switch (Phase)
            {
                case RoutinePhase.ToHomeForRest:  return ContinueToHomeForRest(i, day, eat, rest);
                case RoutinePhase.Resting:        return ContinueResting(i, day, eat, rest);
                case RoutinePhase.ReturningToPost: return ContinueReturningToPost(i, day, eat);
                case RoutinePhase.ToHomeForWork:  return ContinueToHomeForWork(i, day, eat, work);
                case RoutinePhase.Working:        return ContinueWorking(i, day, eat, work);
                default:                          return Start(i, day, eat, rest, work);
            }
        }
        /// <summary>
        /// Hazard checks come in a fixed order, and the first flag that is set gives the reported
        /// reason.
        /// </summary>
        private static RoutineReason HardReason(in DailyRoutineInput i)
        {
            if (i.VisibleThreat) return RoutineReason.VisibleThreat;
            if (i.RecentDamage) return RoutineReason.RecentDamage;
            if (i.UnsafeEnvironment) return RoutineReason.UnsafeEnvironment;
            if (i.RequiresRecovery) return RoutineReason.NeedsRecovery;
            if (i.InWater) return RoutineReason.InWater;
            if (i.Overloaded) return RoutineReason.Overloaded;
            if (i.InventoryLocked) return RoutineReason.InventoryLocked;
            return RoutineReason.None;
        }
        /// <summary>
        /// Shared by the walk home and the rest itself. Its limits are looser than Start's: home
        /// within 100 m instead of 60 m, commander within 70 m instead of 40 m. A started rest
        /// therefore is not dropped at the margin. An unknown (NaN) commander distance does not
        /// block rest.
        /// </summary>
        private static RoutineReason RestInvalid(in DailyRoutineInput i, bool permitted)
        {
            if (!permitted) return RoutineReason.PermissionRevoked;
            if (i.Role == RoutineRole.Mission) return RoutineReason.MissionActive;
            if (!DailyRoutineRules.InRestContinue(i.DayFraction) || i.TimeSkipping) return RoutineReason.WindowClosed;
            if (!DailyRoutineRules.HomeUsable(i.HasHome, i.DistanceToHome, 100f)) return RoutineReason.HomeTooFar;
            if (!float.IsNaN(i.CommanderDistanceToHome) && !DailyRoutineRules.CommanderWithin(i.CommanderDistanceToHome, 70f)) return RoutineReason.CommanderAway;
            return RoutineReason.None;
        }
        /// <summary>
        /// Arriving within 6 m switches to Resting with the full 3600 s hold. Giving up sets only
        /// the rest cooldown. Example: walkBudget 40, started at 100, now 125 gives a hold of 15.
        /// </summary>
        private DailyRoutineDecision ContinueToHomeForRest(in DailyRoutineInput i, RoutineDayPhase day, RoutineEatState eat, bool permitted)
        {
            double now = i.Now;
            var invalid = RestInvalid(i, permitted);
            if (invalid != RoutineReason.None) { Idle(now, 60, invalid); return D(RoutineAction.None, invalid, day, eat, 0); }
            if (i.DistanceToHome <= 6f)
            { Phase = RoutinePhase.Resting; phaseSince = now; return D(RoutineAction.Rest, RoutineReason.RestingAtHome, day, eat, 3600); }
            if (i.PathBlocked || now - phaseSince > walkBudget)
            { restSuppressUntil = now + 600; Idle(now, 0, RoutineReason.GaveUp); return D(RoutineAction.None, i.PathBlocked ? RoutineReason.PathBlocked : RoutineReason.GaveUp, day, eat, 600); }
            return D(RoutineAction.GoHome, RoutineReason.WalkingHomeToRest, day, eat, walkBudget - (now - phaseSince));
        }
        private DailyRoutineDecision ContinueResting(in DailyRoutineInput i, RoutineDayPhase day, RoutineEatState eat, bool permitted)
        {
            double now = i.Now;
            var invalid = RestInvalid(i, permitted);
            if (invalid != RoutineReason.None)
            {
                // When the rest window closes, a Post-role companion whose post is in range walks
                // back to it with a 150 s budget. Otherwise it just goes idle.
                if (invalid == RoutineReason.WindowClosed && i.Role == RoutineRole.Post && PostWalkable(i))
                { Phase = RoutinePhase.ReturningToPost; phaseSince = now; return D(RoutineAction.ReturnToPost, RoutineReason.ReturningToPost, day, eat, 150); }
                Idle(now, 60, invalid); return D(RoutineAction.None, invalid, day, eat, 0);
            }
            if (now - phaseSince > 3600)
            { restSuppressUntil = now + 600; Idle(now, 0, RoutineReason.RestBudget); return D(RoutineAction.None, RoutineReason.RestBudget, day, eat, 600); }
            // Drifting more than 40 m from home restarts the walk with a new budget. The gap
            // between arriving at 6 m and leaving at 40 m keeps small movements from flipping the
            // phase.
            if (i.DistanceToHome > 40f)
            { Phase = RoutinePhase.ToHomeForRest; phaseSince = now; walkBudget = DailyRoutineRules.WalkBudgetSeconds(i.DistanceToHome); return D(RoutineAction.GoHome, RoutineReason.WalkingHomeToRest, day, eat, walkBudget); }
            return D(RoutineAction.Rest, RoutineReason.RestingAtHome, day, eat, 3600 - (now - phaseSince));
        }
        /// <summary>
        /// The post must be a finite distance above 3 m and at most 120 m away. At 3 m or less the
        /// companion counts as already there.
        /// </summary>
        private static bool PostWalkable(in DailyRoutineInput i)
            => !float.IsNaN(i.DistanceToPost) && !float.IsInfinity(i.DistanceToPost)
            && i.DistanceToPost > 3f && i.DistanceToPost <= 120f;
        private DailyRoutineDecision ContinueReturningToPost(in DailyRoutineInput i, RoutineDayPhase day, RoutineEatState eat)
        {
            double now = i.Now;
            // The post no longer being walkable, which includes having arrived within 3 m, ends
            // the return as Completed.
            if (!PostWalkable(i)) { Idle(now, 60, RoutineReason.Completed); return D(RoutineAction.None, RoutineReason.Completed, day, eat, 0); }
            if (i.PathBlocked || now - phaseSince > 150)
            { Idle(now, 60, RoutineReason.PostBudget); return D(RoutineAction.None, i.PathBlocked ? RoutineReason.PathBlocked : RoutineReason.PostBudget, day, eat, 0); }
            return D(RoutineAction.ReturnToPost, RoutineReason.ReturningToPost, day, eat, 150 - (now - phaseSince));
        }
        /// <summary>
        /// The starting flag chooses between the stricter start rules and the looser continue
        /// rules: a different window, commander within 40 m instead of 70 m, plus the checks that
        /// apply only to starting. Cooldown is checked last, so the more specific limit reasons are
        /// reported first.
        /// </summary>
        private RoutineReason WorkBlock(in DailyRoutineInput i, bool permitted, bool starting)
        {
            if (!permitted) return starting ? RoutineReason.NoPermission : RoutineReason.PermissionRevoked;
            if (i.Role == RoutineRole.Mission && !i.RoutineOwnsMission) return RoutineReason.MissionActive;
            bool window = starting ? DailyRoutineRules.InWorkStart(i.DayFraction) : DailyRoutineRules.InWorkContinue(i.DayFraction);
            if (!window || i.TimeSkipping) return starting ? RoutineReason.TransitionHours : RoutineReason.WindowClosed;
            if (!DailyRoutineRules.HomeUsable(i.HasHome, i.DistanceToHome, 60f))
                return i.HasHome ? RoutineReason.HomeTooFar : RoutineReason.NoHome;
            // Work needs a known commander distance. Rest does not.
            if (float.IsNaN(i.CommanderDistanceToHome)) return RoutineReason.CommanderRequired;
            if (!DailyRoutineRules.CommanderWithin(i.CommanderDistanceToHome, starting ? 40f : 70f))
                return RoutineReason.CommanderAway;
            if (!starting) return RoutineReason.None;
            if (!i.HasSavedWorkFilter) return RoutineReason.NoSavedFilter;
            if (i.FollowForageConfigured) return RoutineReason.FollowForageConfigured;
            if (i.SavedMissionPending) return RoutineReason.SavedMissionPending;
            if (i.WorkCyclesToday >= 2) return RoutineReason.DailyLimit;
            if (i.StockCap > 0 && i.TargetStock >= i.StockCap) return RoutineReason.StockEnough;
            if (i.PerceptionLimited) return RoutineReason.PerceptionLimited;
            if (i.Now < workSuppressUntil) return RoutineReason.Cooldown;
            return RoutineReason.None;
        }
        private DailyRoutineDecision ContinueToHomeForWork(in DailyRoutineInput i, RoutineDayPhase day, RoutineEatState eat, bool permitted)
        {
            double now = i.Now;
            var blocked = WorkBlock(i, permitted, starting: false);
            // The walk is checked with continue rules. On arrival the start rules run again, so a
            // trip that became unstartable during the walk, such as one where stock reached its
            // cap, is not armed.
            if (blocked == RoutineReason.None && i.DistanceToHome <= 6f) blocked = WorkBlock(i, permitted, starting: true);
            if (blocked != RoutineReason.None) { Idle(now, 60, blocked); return D(RoutineAction.None, blocked, day, eat, 0); }
            // ArmWork is returned on every tick in this phase until the host calls NoteWorkArmed
            // or NoteWorkArmRefused.
            if (i.DistanceToHome <= 6f)
                return D(RoutineAction.ArmWork, RoutineReason.WorkingNearHome, day, eat, 240);
            // A blocked path or a spent walk budget gives up the trip with a 300 s work cooldown
            // and no general cooldown.
            if (i.PathBlocked || now - phaseSince > walkBudget)
            { workSuppressUntil = Math.Max(workSuppressUntil, now + 300); Idle(now, 0, RoutineReason.GaveUp); return D(RoutineAction.None, i.PathBlocked ? RoutineReason.PathBlocked : RoutineReason.GaveUp, day, eat, 300); }
            return D(RoutineAction.GoHome, RoutineReason.WalkingHomeToWork, day, eat, walkBudget - (now - phaseSince));
        }
        private DailyRoutineDecision ContinueWorking(in DailyRoutineInput i, RoutineDayPhase day, RoutineEatState eat, bool permitted)
        {
            double now = i.Now; RoutineReason reason = RoutineReason.None;
            if (!permitted) reason = RoutineReason.PermissionRevoked;
            else if (!DailyRoutineRules.InWorkContinue(i.DayFraction) || i.TimeSkipping) reason = RoutineReason.WindowClosed;
            else if (!DailyRoutineRules.CommanderWithin(i.CommanderDistanceToHome, 70f)) reason = RoutineReason.CommanderAway;
            else if (now - phaseSince > 240) reason = RoutineReason.WorkBudget;
            // Every ending applies a 60 s general cooldown. Running out the 240 s work budget adds
            // a 90 s work cooldown; any other ending adds 300 s.
            if (reason != RoutineReason.None)
            { bool cycle = reason == RoutineReason.WorkBudget; Idle(now, 60, reason); workSuppressUntil = Math.Max(workSuppressUntil, now + (cycle ? 90 : 300)); return D(RoutineAction.EndWork, reason, day, eat, 0); }
            return D(RoutineAction.Work, RoutineReason.WorkingNearHome, day, eat, 240 - (now - phaseSince));
        }
        private DailyRoutineDecision Start(in DailyRoutineInput i, RoutineDayPhase day, RoutineEatState eat, bool restPermitted, bool workPermitted)
        {
            double now = i.Now;
            // The general cooldown outranks every other reason, and the hold is its remaining
            // time.
            if (now < suppressUntil) return D(RoutineAction.None, suppressReason, day, eat, suppressUntil - now);
            switch (day)
            {
                case RoutineDayPhase.Unknown:  return D(RoutineAction.None, RoutineReason.TimeUnknown, day, eat, 0);
                case RoutineDayPhase.Morning:
                case RoutineDayPhase.Evening:  return D(RoutineAction.None, RoutineReason.TransitionHours, day, eat, 0);
                // Starting a rest needs the stricter limits: home within 60 m and commander within
                // 40 m when that distance is known.
                case RoutineDayPhase.Night:
                {
                    if (!restPermitted) return D(RoutineAction.None, RoutineReason.NoPermission, day, eat, 0);
                    if (!DailyRoutineRules.InRestStart(i.DayFraction)) return D(RoutineAction.None, RoutineReason.TransitionHours, day, eat, 0);
                    if (i.Role == RoutineRole.Mission) return D(RoutineAction.None, RoutineReason.MissionActive, day, eat, 0);
                    if (!i.HasHome || float.IsNaN(i.DistanceToHome)) return D(RoutineAction.None, RoutineReason.NoHome, day, eat, 0);
                    if (!DailyRoutineRules.HomeUsable(i.HasHome, i.DistanceToHome, 60f)) return D(RoutineAction.None, RoutineReason.HomeTooFar, day, eat, 0);
                    if (!float.IsNaN(i.CommanderDistanceToHome) && !DailyRoutineRules.CommanderWithin(i.CommanderDistanceToHome, 40f))
                        return D(RoutineAction.None, RoutineReason.CommanderAway, day, eat, 0);
                    // The rest cooldown is checked after eligibility, so permission, window and
                    // distance reasons are reported first.
                    if (now < restSuppressUntil) return D(RoutineAction.None, RoutineReason.GaveUp, day, eat, restSuppressUntil - now);
                    phaseSince = now;
                    // Already within 6 m of home, the walk is skipped and rest begins at once.
                    if (i.DistanceToHome <= 6f)
                    { Phase = RoutinePhase.Resting; return D(RoutineAction.Rest, RoutineReason.RestingAtHome, day, eat, 3600); }
                    Phase = RoutinePhase.ToHomeForRest;
                    walkBudget = DailyRoutineRules.WalkBudgetSeconds(i.DistanceToHome);
                    return D(RoutineAction.GoHome, RoutineReason.WalkingHomeToRest, day, eat, walkBudget);
                }
                // Any other day phase tries to start work. The hold is the remaining work cooldown
                // only when Cooldown is the blocking reason.
                default:
                {
                    var block = WorkBlock(i, workPermitted, starting: true);
                    if (block != RoutineReason.None) return D(RoutineAction.None, block, day, eat, block == RoutineReason.Cooldown ? workSuppressUntil - now : 0);
                    // The phase becomes ToHomeForWork even when already home, because
                    // NoteWorkArmed only moves to Working from that phase.
                    phaseSince = now; Phase = RoutinePhase.ToHomeForWork;
                    walkBudget = DailyRoutineRules.WalkBudgetSeconds(i.DistanceToHome);
                    if (i.DistanceToHome <= 6f)
                        return D(RoutineAction.ArmWork, RoutineReason.WorkingNearHome, day, eat, 240);
                    return D(RoutineAction.GoHome, RoutineReason.WalkingHomeToWork, day, eat, walkBudget);
                }
            }
        }
    }
}
