/*
 * Chooses what a builder does when it lacks a clear line of sight to its work: go on, walk nearer,
 * try another standing place, or refuse. Walking time and the number of places tried are both
 * capped.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BuildingSightRules
    {
        public const float ArriveMetres = 1.3f;
        public const float WalkSeconds = 12.0f;
        public const int MaximumPlaces = 3;
        public const float DistinctPlaceMetres = 1.5f;

        public static BuildingSightVerdict Decide(bool lineClear, float metresFromPlace, float secondsOnPlace,
                                                  int placesTried, bool canChooseAnother)
        {
            // Checks run in order: a clear line proceeds, bad numbers refuse, then the builder
            // walks while more than 1.3 m away and under 12 s, then tries another place while
            // fewer than 3 have been tried.
            if (lineClear) return BuildingSightVerdict.Proceed;
            if (float.IsNaN(metresFromPlace) || float.IsInfinity(metresFromPlace) ||
                float.IsNaN(secondsOnPlace) || float.IsInfinity(secondsOnPlace) || metresFromPlace < 0f)
                return BuildingSightVerdict.Refuse;
            if (metresFromPlace > ArriveMetres && secondsOnPlace < WalkSeconds)
                return BuildingSightVerdict.Walk;
            if (canChooseAnother && placesTried < MaximumPlaces) return BuildingSightVerdict.ChooseAnother;
            return BuildingSightVerdict.Refuse;
        }

        public static bool Distinct(float candidateX, float candidateZ, float failedX, float failedZ)
        {
            float dx = candidateX - failedX;
            float dz = candidateZ - failedZ;
            // Compares squared distances to avoid a root: places must be at least 2.25 m² apart.
            return dx * dx + dz * dz >= DistinctPlaceMetres * DistinctPlaceMetres;
        }

        public static float WorstCaseSeconds(bool canChooseAnother)
        {
            // 12 s when only one place may be used, 36 s when three may be tried.
            return WalkSeconds * (canChooseAnother ? MaximumPlaces : 1);
        }
    }
}
