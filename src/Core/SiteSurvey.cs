namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One place a far-work walk could end.</summary>
    public readonly struct SitePoint
    {
        /// <summary>
        /// Only X and Z are kept, matching the horizontal distances used throughout.
        /// </summary>
        public readonly float X, Z;
        public SitePoint(float x, float z) { X = x; Z = z; }
    }

    /// <summary>The chosen site.</summary>
    public readonly struct SiteChoice
    {
        public readonly float X, Z;
        /// <summary>Horizontal walk from the base.</summary>
        public readonly float Distance;
        public readonly float Score;
        /// <summary>Trees counted at the site.</summary>
        public readonly int Trees;
        /// <summary>
        /// Arguments are in field order, with distance before score.
        /// </summary>
        public SiteChoice(float x, float z, float distance, float score, int trees)
        { X = x; Z = z; Distance = distance; Score = score; Trees = trees; }
    }
}
