/*
 * Holds the shared outcome of knowledge queries and describes one place where something can be
 * found. KnowledgeResult keeps a status, a reason and detail text that subclasses set through Set.
 * PlaceHint is read-only after construction and bundles biome, area, altitude, distance,
 * time-of-day, global-key, environment and abundance conditions.
 */
#nullable disable
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public abstract class KnowledgeResult
    {
        public KnowledgeStatus Status { get; protected set; }
        public KnowledgeUnknown Why { get; protected set; }
        public string Detail { get; protected set; } = "";
        public bool IsKnown => Status == KnowledgeStatus.Known;
        /// <summary>
        /// Partial counts as an answer, while IsKnown requires a fully Known status.
        /// </summary>
        public bool HasAnswer => Status == KnowledgeStatus.Known || Status == KnowledgeStatus.Partial;
        /// <summary>
        /// Subclasses record an outcome in one call; a null detail is stored as "".
        /// </summary>
        protected void Set(KnowledgeStatus status, KnowledgeUnknown why, string detail = "")
        { Status = status; Why = why; Detail = detail ?? ""; }
    }

    /// <summary>
    /// The constructor defaults only RequiredGlobalKey, turning null into "". The other strings are
    /// stored as given.
    /// </summary>
    public sealed class PlaceHint
    {
        public string Kind { get; }
        public string Source { get; }
        public KbBiome Biomes { get; }
        public KbBiomeArea Areas { get; }
        public float AltitudeMin { get; }
        public float AltitudeMax { get; }
        public float DistanceFromCenterMin { get; }
        public float DistanceFromCenterMax { get; }
        public bool AtNight { get; }
        public bool AtDay { get; }
        public string RequiredGlobalKey { get; }
        public IReadOnlyList<string> Environments { get; }
        public float Abundance { get; }
        public bool Dungeon { get; }

        public PlaceHint(string kind, string source, KbBiome biomes, KbBiomeArea areas,
            float altitudeMin, float altitudeMax, float distanceMin, float distanceMax,
            bool atNight, bool atDay, string requiredKey, IEnumerable<string> environments, float abundance, bool dungeon = false)
        {
            Kind = kind; Source = source; Biomes = biomes; Areas = areas;
            AltitudeMin = altitudeMin; AltitudeMax = altitudeMax;
            DistanceFromCenterMin = distanceMin; DistanceFromCenterMax = distanceMax;
            AtNight = atNight; AtDay = atDay;
            RequiredGlobalKey = requiredKey ?? "";
            Environments = Ro.List(environments); Abundance = abundance; Dungeon = dungeon;
        }
    }
}
