/*
 * Decides whether an idle companion should go to his own bed, checking conditions in a fixed order
 * and reporting the first that fails as the reason. A companion already sleeping gets looser
 * limits, so he does not flip in and out of sleep at the edges.
 */
namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

// Pure decision: whether an idle companion goes to his own bed for the night.
public static class RoutineSleepRules {
    public const float BedNearHomeMetres = 25f;

    public static bool Decide(in RoutineSleepInput i, out RoutineSleepReason reason) {
        reason = RoutineSleepReason.None;
        if (!i.Enabled) { reason = RoutineSleepReason.Disabled; return false; }
        if (!i.Permitted) { reason = RoutineSleepReason.NoPermission; return false; }
        if (!i.IdleRole) { reason = RoutineSleepReason.Role; return false; }
        if (i.TimeSkipping || !DailyRoutineRules.ValidFraction(i.DayFraction)) { reason = RoutineSleepReason.TimeUnknown; return false; }
        var inWindow = i.Sleeping ? DailyRoutineRules.InRestContinue(i.DayFraction) : DailyRoutineRules.InRestStart(i.DayFraction);
        if (!inWindow) { reason = RoutineSleepReason.NotNight; return false; }
        // Without a home there is no night routine.
        if (!i.HasHome) { reason = RoutineSleepReason.NoHome; return false; }
        // The commander may be 40 m from home to start sleeping and 70 m to keep sleeping.
        var commanderLimit = i.Sleeping ? 70f : 40f;
        if (!DailyRoutineRules.CommanderWithin(i.CommanderDistanceToHome, commanderLimit)) { reason = RoutineSleepReason.CommanderAway; return false; }
        if (!i.HasOwnBed) { reason = RoutineSleepReason.NoBed; return false; }
        // Home distance, bed-to-home distance and the recent-command check apply only when
        // starting to sleep.
        if (!i.Sleeping) {
            if (!DailyRoutineRules.HomeUsable(i.HasHome, i.DistanceToHome, 60f)) { reason = RoutineSleepReason.HomeTooFar; return false; }
            if (float.IsNaN(i.BedToHome) || float.IsInfinity(i.BedToHome) || i.BedToHome < 0f || i.BedToHome > BedNearHomeMetres) {
                reason = RoutineSleepReason.BedFarFromHome; return false;
            }
            // Written as a negated comparison so a NaN time since the last command also counts as
            // recent.
            if (!(i.SecondsSincePlayerCommand >= 90d)) { reason = RoutineSleepReason.RecentCommand; return false; }
        }
        reason = RoutineSleepReason.Wanted;
        return true;
    }
}
