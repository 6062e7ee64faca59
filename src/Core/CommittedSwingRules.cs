using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Pure arithmetic for the melee commit path: both inputs are
/// measurements - SwingDurationTracker's smoothed own-swing run, and
/// EnemyStrikeBook's enemy-specific windup.</summary>
public static class CommittedSwingRules {
    /// <summary>Margin past the companion's own swing before its next swing
    /// should be counted as ready.</summary>
    public const float RollReadyMargin = 0.35f;

    /// <summary>The enemy's remaining wind-up: the learned value when timing is
    /// known, otherwise an assumed 0.4s less the windup's age.</summary>
    public static float HitEta(bool timingKnown, float learnedEta, float windupAge) {
        // A known learned ETA is used as-is, floored at zero.
        if (timingKnown && CombatMath.Finite(learnedEta)) {
            return Math.Max(0f, learnedEta);
        }

        float age = CombatMath.Finite(windupAge) ? Math.Max(0f, windupAge) : 0f;
        // Worked example: a windup 0.15s old leaves 0.25. A missing age counts as zero.
        return Math.Max(0f, 0.4f - age);
    }

    /// <summary>How much longer the companion's own swing needs from now before
    /// its next swing can honestly begin - measured swing run minus how long it
    /// has already been swinging, plus the margin.</summary>
    public static float RollReadyIn(float ownSwingSeconds, float swingElapsed) {
        float measured = CombatMath.Finite(ownSwingSeconds) && ownSwingSeconds > 0f
            ? ownSwingSeconds : SwingDurationTracker.Default;
        float elapsed = CombatMath.Finite(swingElapsed) ? Math.Max(0f, swingElapsed) : 0f;
        // Worked example: a 1.1s swing that is 0.5s in needs 0.6 + 0.35 = 0.95. A missing
        // measurement uses SwingDurationTracker.Default.
        return Math.Max(0f, measured - elapsed) + RollReadyMargin;
    }

    /// <summary>Step back when the companion is mid-swing past its own damage
    /// frame and a hit that matters arrives before its next swing could be
    /// ready.</summary>
    public static bool ShouldStepBack(
            bool closeWindup, bool ownInAttack, bool damageFramePassed,
            bool hitMatters, bool hitPassed,
            float hitEta, float ownSwingSeconds, float swingElapsed) =>
        closeWindup && ownInAttack && damageFramePassed && hitMatters && !hitPassed
        && CombatMath.Finite(hitEta) && hitEta >= 0f
        && hitEta < RollReadyIn(ownSwingSeconds, swingElapsed);
}
