namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>How far beyond a boss's reach the companion withdraws from him, and why.</summary>
    public struct BossTactic
    {
        /// <summary>Metres beyond the boss's reach a withdrawal ends.</summary>
        public float RetreatMargin;
        public string Why;
    }
}
