namespace Altarex.Valheim.LivingCompanion.Core
{
    // In reach within the hold range; once in reach, it stays so up to a small slack beyond it.
    public static class ReachHysteresis
    {
        public const float SlackMeters = 0.3f;

        public static bool InReach(bool wasInReach, float distance, float holdRange)
        {
            if (float.IsNaN(distance) || float.IsInfinity(distance) || float.IsNaN(holdRange) || float.IsInfinity(holdRange) || holdRange <= 0f)
            {
                return false;
            }
            // For example, a hold range of 2 enters at 2 m or less and stays in reach up to 2.3 m.
            return distance <= holdRange || (wasInReach && distance <= holdRange + SlackMeters);
        }
    }
}
