/*
 * Samples a travel probe result at an x and z point.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ITravelProbe
    {
        TravelProbeSample Sample(float x, float z);
    }
}
