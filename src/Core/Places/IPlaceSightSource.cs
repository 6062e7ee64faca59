using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>What the companion can see around it, as ObservedPlaces.Scan reads it.</summary>
    public interface IPlaceSightSource
    {
        /// <summary>
        /// Adds up to maxCandidates sightings within radius of the point to output. Returns true
        /// only when the whole radius was looked at, so places missing from it may be marked gone.
        /// </summary>
        bool Gather(float x, float y, float z, float radius, int maxCandidates, List<PlaceSighting> output);

        /// <summary>The spot is loaded and in view, so what is (or is not) there can be trusted.</summary>
        bool CanInspectSpot(float x, float y, float z);
    }
}
