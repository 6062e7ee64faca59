namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Heuristic danger classification using conservative native weapon estimates.</summary>
    public static class HuntRisk
    {
        /// <summary>
        /// Metres between the prey and another menace, measured from the prey rather than the
        /// hunter.
        /// </summary>
        public const float TargetNearMenace = 12;

        /// <summary>
        /// Reuses CombatThreatEstimator over the creature's strongest hit and lets
        /// CombatSurvivalRules judge it. Unreadable hit data falls back to the unknown estimate.
        /// </summary>
        public static HuntRiskClass Classify(in HuntSighting creature, in HuntSelf self, float retreatHealthFraction = .30f)
        {
            // Unarmed, non-aggressive creatures are Harmless even when the self data is invalid.
            if (!creature.HasAttack && !creature.Aggressive)
                return HuntRiskClass.Harmless;

            // Without usable self data, an armed or aggressive creature gets the worst class.
            if (!self.Valid)
                return HuntRiskClass.Forbidden;

            ThreatEstimate threat;
            // A MaxHit of 0 or less, or a failed estimate, falls back to the unknown estimate. The
            // level is floored at 1.
            if (creature.MaxHit > 0
                && CombatThreatEstimator.TryFromWeapon(creature.MaxHit, 1f,
                    System.Math.Max(1, creature.Level), self.Armor, out ThreatEstimate known))
                threat = known;
            else
                threat = CombatThreatEstimator.Unknown(self.MaxHealth);

            // Current health is rebuilt as ratio times maximum.
            switch (CombatSurvivalRules.Assess(self.HealthRatio * self.MaxHealth, self.MaxHealth,
                threat, retreatHealthFraction, 1))
            {
                case SurvivalRisk.Costly:
                    return HuntRiskClass.Dangerous;
                case SurvivalRisk.Acceptable:
                    return HuntRiskClass.Cautious;
                // Any other assessment, including one not listed here, maps to Forbidden.
                default:
                    return HuntRiskClass.Forbidden;
            }
        }

        /// <summary>Maps local risk into the explicit campaign rights vocabulary.</summary>
        public static CampaignRisk ToCampaignRisk(HuntRiskClass risk) => risk switch
        {
            HuntRiskClass.Dangerous => CampaignRisk.High,
            HuntRiskClass.Cautious => CampaignRisk.Medium,
            HuntRiskClass.Harmless => CampaignRisk.Low,
            _ => CampaignRisk.Extreme,
        };
        /// <summary>
        /// Only Dangerous and Forbidden count. Cautious prey can still be hunted, subject to the
        /// risk ceiling.
        /// </summary>
        public static bool IsMenace(HuntRiskClass risk)
            => risk == HuntRiskClass.Dangerous || risk == HuntRiskClass.Forbidden;

        /// <summary>
        /// A live, untamed menace that is aggressive or targets the NPC or commander and stands
        /// within the abort distance.
        /// </summary>
        public static bool Imminent(in HuntSighting creature, HuntRiskClass risk, HuntPolicy policy)
            => IsMenace(risk) && !creature.Dead && !creature.Tamed
               && (creature.Aggressive || creature.TargetsNpc || creature.TargetsCommander)
               && creature.Distance <= policy.DangerAbort;
    }
}
