namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The tuning of the boss campaign's steps.</summary>
    public sealed class BossPolicy
    {
        /// <summary>How close, in metres, the companion must stand to use an altar.</summary>
        public float InteractRange = 3f;
    }
}
