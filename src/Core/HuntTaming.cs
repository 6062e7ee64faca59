namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class HuntTaming
    {
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        // A taming is underway once the animal has been fed, or once its stored
        // amount has dropped below full. `fullSeconds > 0` guards the degenerate
        // full amount.
        public static bool InProgress(float remainingSeconds, float fullSeconds, long lastFeedingTicks)
        {
            if (lastFeedingTicks > 0) return true;
            // The 0.01 tolerance keeps a float reading at full from counting as started.
            return Finite(remainingSeconds) && Finite(fullSeconds) && fullSeconds > 0f && remainingSeconds < fullSeconds - 0.01f;
        }
    }

}
