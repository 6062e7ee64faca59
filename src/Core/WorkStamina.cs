namespace Altarex.Valheim.LivingCompanion.Core
{
    // The rule: the option waives the stamina spent on work, but never while
    // fighting or swimming.
    public static class WorkStaminaRules
    {
        // How long after the last fight evidence the NPC still counts as fighting.
        public const float CombatGraceSeconds = 5f;

        /// <summary>
        /// Fighting or swimming overrides the option, so enabled together with swimming gives
        /// false.
        /// </summary>
        public static bool Waived(bool enabled, bool inCombat, bool swimming)
            => enabled && !inCombat && !swimming;

        // Kept pure so a test can verify the whole rule instead of restating its parts.
        public static bool InCombat(bool blocking, bool evading, bool drawingOrReloading,
                                    bool attackingCreature, bool threatEngaged)
            => blocking || evading || drawingOrReloading || attackingCreature || threatEngaged;

        // Evidence now, or evidence a finite, non-negative time ago within the
        // grace; a NaN or infinite reading never counts as a fight.
        public static bool InFight(bool evidenceNow, float secondsSinceEvidence)
            => evidenceNow
               || (!float.IsNaN(secondsSinceEvidence) && !float.IsInfinity(secondsSinceEvidence)
                   && secondsSinceEvidence >= 0f && secondsSinceEvidence < CombatGraceSeconds);
    }

    /// <summary>
    /// Free is a mutable static that starts true, so the waiver is on until something sets it off.
    /// </summary>
    public static class WorkStaminaPolicy
    {
        // The option's current value.
        public static bool Free = true;
    }
}
