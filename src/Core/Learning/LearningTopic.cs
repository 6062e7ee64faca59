/*
 * Enumerates learning topics: resource choice, place choice, rest minute and follow distance.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Learning
{
    public enum LearningTopic
    {
        ResourceChoice,
        PlaceChoice,
        RestMinute,
        FollowDistance
    }
}
