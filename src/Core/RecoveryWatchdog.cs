using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Pure liveness judge for CR-3's current rest-until-recovered episode. Time/health checks are deliberately above shelter failures and cannot retreat a companion; noise rejection plus elapsed windows provide hysteresis. The episode-start latch is inside this type so bounded recovery is restart-safe.</summary>
    public sealed class RecoveryWatchdog
    {
        public const double ProgressSampleSeconds = 5.0, NoShelterGraceSeconds = 15.0, StallSeconds = 60.0, EpisodeCapSeconds = 300.0;
        public const float MinimumGain = 0.01f, CriticalHealth = 0.35f, CriticalStamina = 0.20f;
        public RecoveryWaitDecision Decision { get; private set; } = RecoveryWaitDecision.NotWaiting;
        public double WaitedSeconds { get; private set; }
        public double SecondsWithoutGain { get; private set; }
        public bool NoShelter => !double.IsNaN(noShelterSince);

        bool active;
        double start, lastGain, noShelterSince = double.NaN;
        float bestHealth, bestStamina;

        public void Reset() { active = false; noShelterSince = double.NaN; Decision = RecoveryWaitDecision.NotWaiting; WaitedSeconds = SecondsWithoutGain = 0; }

        public RecoveryWaitDecision Update(double now, bool recoveryRequired, float health, float stamina,
            bool unsafeEnvironment, bool shelterAvailable, double episodeCap = EpisodeCapSeconds)
        {
            // Bad clock or vitals leave the episode untouched and keep waiting; only a cleared
            // requirement resets it.
            if (!recoveryRequired || double.IsNaN(now) || double.IsInfinity(now) || !SurvivalRules.Finite(health) || !SurvivalRules.Finite(stamina))
            { if (!recoveryRequired) Reset(); return Decision = recoveryRequired ? RecoveryWaitDecision.Waiting : RecoveryWaitDecision.NotWaiting; }
            // A clock earlier than the episode start begins a new episode instead of producing
            // negative waits.
            if (!active || now < start)
            {
                active = true; start = lastGain = now; bestHealth = health; bestStamina = stamina; noShelterSince = double.NaN;
            }
            // Gain is measured against the best seen, which ratchets up and follows a drop of more
            // than MinimumGain down. With a best of 0.50, a reading of 0.505 is no gain but raises
            // the best to 0.505.
            if (health < bestHealth - MinimumGain) bestHealth = health;
            if (stamina < bestStamina - MinimumGain) bestStamina = stamina;
            if (health >= bestHealth + MinimumGain || stamina >= bestStamina + MinimumGain)
            { bestHealth = Math.Max(bestHealth, health); bestStamina = Math.Max(bestStamina, stamina); lastGain = now; }
            else { bestHealth = Math.Max(bestHealth, health); bestStamina = Math.Max(bestStamina, stamina); }
            if (shelterAvailable) noShelterSince = double.NaN; else if (double.IsNaN(noShelterSince)) noShelterSince = now;
            WaitedSeconds = now - start; SecondsWithoutGain = now - lastGain;
            // Danger pins lastGain to now, so stall and no-shelter timers start fresh once it
            // clears.
            if (unsafeEnvironment) { lastGain = now; return Decision = RecoveryWaitDecision.Waiting; }
            bool critical = health < CriticalHealth || stamina < CriticalStamina;
            // Needs both 15 s without shelter and 15 s without gain.
            bool noShelter = !double.IsNaN(noShelterSince) && now - noShelterSince >= NoShelterGraceSeconds && SecondsWithoutGain >= NoShelterGraceSeconds;
            bool stalled = SecondsWithoutGain >= StallSeconds;
            // A critical companion never declines and the episode cap does not apply; it only
            // degrades.
            if (critical) return Decision = noShelter || stalled ? RecoveryWaitDecision.CriticalStuck : RecoveryWaitDecision.Waiting;
            if (noShelter || stalled || WaitedSeconds >= episodeCap) return Decision = RecoveryWaitDecision.ReleaseToWork;
            return Decision = RecoveryWaitDecision.Waiting;
        }
    }

    /// <summary>Attempt-based constructor/task identity survives only an executor handoff for the exact pending nonce.</summary>
    public static class RecoveryResetRules
    {
        public static bool Keeps(bool requestPending, long requestCommand, long currentCommand, ExecutionResetCause cause)
            => requestPending && requestCommand != 0 && requestCommand == currentCommand &&
               (cause == ExecutionResetCause.CommandChanged || cause == ExecutionResetCause.ExecutorAcquired);
    }
}
