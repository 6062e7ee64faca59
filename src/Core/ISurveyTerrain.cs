/*
 * Probes terrain at x and z, seen from a three-dimensional origin point.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ISurveyTerrain
    {
        SurveyProbe Probe(float fromX, float fromY, float fromZ, float x, float z);
    }
}
