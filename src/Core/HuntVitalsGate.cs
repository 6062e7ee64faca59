namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Rests the hunter when health or stamina drops below the minimum, and lets it
    /// resume only once both are back at the resume thresholds.
    /// </summary>
    public sealed class HuntVitalsGate
    {
        public bool Resting { get; private set; }

        public void Reset() { Resting = false; }

        public bool Update(in HuntSelf self, HuntPolicy policy) {
            // An invalid reading always rests.
            if (!self.Valid) { Resting = true; return Resting; }
            // The thresholds give hysteresis. With a minimum of 0.3 and a resume of 0.6, a health
            // of 0.45 keeps whichever state is current.
            if (!Resting && (self.HealthRatio < policy.MinHealthRatio ||
                self.StaminaRatio < policy.MinStaminaRatio)) Resting = true;
            else if (Resting && self.HealthRatio >= policy.ResumeHealthRatio &&
                self.StaminaRatio >= policy.ResumeStaminaRatio) Resting = false;
            return Resting;
        }

        /// <summary>
        /// This check has no state. It uses the resume thresholds, so a new hunt starts only at a
        /// level that Update would also let out of rest.
        /// </summary>
        public static bool MayStart(in HuntSelf self, HuntPolicy policy) {
            return self.Valid && self.HealthRatio >= policy.ResumeHealthRatio &&
                self.StaminaRatio >= policy.ResumeStaminaRatio;
        }
    }
}
