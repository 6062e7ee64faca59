/*
 * Chooses the escort action from the commander's state and distance. The checks run in order: a
 * disabled escort first, then an unknown, dead or absent commander or a bad distance, then
 * distance, then loot.
 */
namespace LivingCompanion.Core
{
    public static class DungeonRiskEscortRules
    {
        public const float FollowMeters = 6, MaximumInteriorSeparation = 80;
        public static DungeonRiskEscortAction Decide(bool enabled, bool commanderKnown, bool commanderAlive,
            bool commanderInInterior, float separation, bool lootSatisfied)
        {
            if (!enabled) return DungeonRiskEscortAction.Continue;
            if (!commanderKnown || !commanderAlive || !commanderInInterior || separation < 0 ||
                float.IsNaN(separation) || float.IsInfinity(separation) || separation > MaximumInteriorSeparation)
                return DungeonRiskEscortAction.Retreat;
            // For example, 10 m gives Follow, 4 m with loot satisfied gives Wait, and 90 m gives
            // Retreat.
            if (separation > FollowMeters) return DungeonRiskEscortAction.Follow;
            return lootSatisfied ? DungeonRiskEscortAction.Wait : DungeonRiskEscortAction.Continue;
        }
    }
}
