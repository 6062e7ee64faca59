using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// C-Soul b1: автовозврат вещей из могилы — чистое решение по фактам момента.
    /// Класс не трогает ни мир, ни движок, поэтому проверяется без игры.
    /// </summary>
    public static class AutoRecoveryRules
    {
        /// <summary>Сколько секунд новое тело выжидает после появления.</summary>
        public const double SettleSeconds = 6.0;

        /// <summary>Своим ходом — авто-попытки; дальше — только по слову командира.</summary>
        public const int MaximumAutoAttempts = 2;

        /// <summary>Пауза перед новой попыткой после неудачного рейса, с.</summary>
        public const double RetryCooldownSeconds = 45.0;

        public const double TripLookSeconds = 3.0;

        public const double QuestionLookSeconds = 4.0;

        public const double RefusedMarkPauseSeconds = 3600.0;

        /// <summary>Сколько предков инцидента просматривает поиск обслуженного.</summary>
        public const int MaximumParentHops = 4;

        /// <summary>Конец рейса, оставивший часть вещей в могиле.</summary>
        public const string PartialEnd = "partial";

        /// <summary>Журнал конца рейса нужен не во время рейса, когда рейс запущен либо пауза не действует.</summary>
        public static bool LedgerNeeded(bool tripActive, RecoveryAuto recovery, bool pauseActive)
        {
            // Example: during a trip, never; with no trip, always once recovery has started, and
            // otherwise only while no pause is in force.
            return !tripActive && (recovery == RecoveryAuto.Started || !pauseActive);
        }

        /// <summary>Обслуженный инцидент: свой, а если в нём нет вещей — ближайший найденный предок.</summary>
        public static DeathIncident Served(DeathLedger ledger, DeathIncident own)
        {
            var incident = own;
            // A null ledger returns own unchanged, and a null own gives null. After
            // MaximumParentHops hops the last ancestor reached is returned even if it holds no
            // items.
            for (int i = 0; ledger != null && i < MaximumParentHops; i++)
            {
                // An empty parent id or an unknown parent ends the walk at the current incident.
                if (incident == null || incident.Items.Count > 0 || incident.ParentIncidentId.Length == 0)
                    break;
                var parent = ledger.Find(incident.ParentIncidentId);
                if (parent == null)
                    break;
                incident = parent;
            }
            return incident;
        }

        /// <summary>Вердикт после рейса, не вернувшего вещи целиком.</summary>
        public static TripEndVerdict AfterTrip(bool recoverable, string lastEnd, int attempts)
        {
            // Order matters: a commander's order wins over a partial end, which wins over the
            // attempt limit.
            if (!recoverable) return TripEndVerdict.Finished;
            if (lastEnd == "command") return TripEndVerdict.DeclinedByCommander;
            if (lastEnd == AutoRecoveryRules.PartialEnd) return TripEndVerdict.LeftInGrave;
            if (attempts >= MaximumAutoAttempts) return TripEndVerdict.DeclinedAttempts;
            return TripEndVerdict.Retry;
        }

        /// <summary>Вердикт с учётом завершённых рейсов: при частичном конце — разгрузиться и вернуться, если можно.</summary>
        public static TripEndVerdict AfterTrip(bool recoverable, string lastEnd, int attempts, int completedTrips, bool canUnload)
        {
            if (recoverable && lastEnd == AutoRecoveryRules.PartialEnd)
            {
                // A partial end with no way to unload, or after four completed trips, leaves the
                // rest in the grave.
                if (!canUnload || completedTrips >= 4) return TripEndVerdict.LeftInGrave;
                return TripEndVerdict.UnloadAndReturn;
            }
            // Completed trips do not count against the automatic budget. Example: 3 attempts with
            // 2 completed counts as 1, below 2, so the verdict is Retry. A negative count is read
            // as 0 and the result never drops below 0.
            return AfterTrip(recoverable, lastEnd, Math.Max(0, attempts - Math.Max(0, completedTrips)));
        }

        /// <summary>Основное решение автовозврата по фактам момента.</summary>
        public static AutoRecoveryVerdict Decide(in AutoRecoveryFacts facts)
        {
            // Skip reasons come before Wait, and Wait comes before Finished, so Recoverable is not
            // read until the body has settled. Example: 5.9 s after the body appears the verdict
            // is Wait.
            if (!facts.Enabled || !facts.Mine) return AutoRecoveryVerdict.Skip;
            if (facts.Recovery == RecoveryAuto.Finished || facts.Recovery == RecoveryAuto.Declined) return AutoRecoveryVerdict.Skip;
            if (facts.MissionActive) return AutoRecoveryVerdict.Skip;
            if (!facts.StateReady || facts.SecondsSinceBorn < AutoRecoveryRules.SettleSeconds
                || facts.ConversationOpen || !facts.SafeToAct) return AutoRecoveryVerdict.Wait;
            if (!facts.Recoverable) return AutoRecoveryVerdict.Finished;
            // Same budget as AfterTrip. Example: 4 attempts with 2 completed counts as 2, so the
            // verdict is Decline.
            if (facts.RecoveryAttempts - Math.Max(0, facts.CompletedTrips) >= AutoRecoveryRules.MaximumAutoAttempts) return AutoRecoveryVerdict.Decline;
            if (facts.CompletedTrips >= 4) return AutoRecoveryVerdict.Decline;
            // A plan that is refused outright declines before any question is put to the
            // commander.
            if (facts.PlanSuspended || facts.PlanNeedsEscort || !facts.PlanAllowed) return AutoRecoveryVerdict.Decline;
            if (facts.PlanNeedsConfirmation) return AutoRecoveryVerdict.AskCommander;
            return AutoRecoveryVerdict.Start;
        }
    }
}
