namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The tuning of the boss campaign's steps.</summary>
    public sealed class BossPolicy
    {
        /// <summary>How close, in metres, the companion must stand to use an altar.</summary>
        public float InteractRange = 3f;

        /// <summary>
        /// The share of health and stamina a fight may start with; a rest before the boss never
        /// stops below them.
        /// </summary>
        public float StartHealthRatio = 0.8f;
        public float StartStaminaRatio = 0.7f;
    }
}
