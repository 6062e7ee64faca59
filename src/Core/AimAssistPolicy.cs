namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Switches for the aim assist and the homing shot.</summary>
    public static class AimAssistPolicy
    {
        /// <summary>True if any aim feature is on.</summary>
        public static bool Any { get { return SilentAim || MagicBullets; } }

        /// <summary>
        /// Static fields give one setting for every caller, and Any reads them on each call.
        /// </summary>
        public static bool SilentAim = true;
        public static bool MagicBullets = true;
    }
}
