/*
 * Plain data for fence and marker plans: a marker holds a kind, a horizontal X/Z position and an
 * index, and a fence plan holds its corner, size, a completion flag and an arch spec.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct FarmMarker
    {
        public readonly FarmMarkerKind Kind;
        public readonly float X;
        public readonly float Z;
        public readonly int Index;
        public FarmMarker(FarmMarkerKind kind, float x, float z, int index)
        {
            Kind = kind;
            X = x;
            Z = z;
            Index = index;
        }
    }

    /// <summary>Pure enclosure arithmetic; no Unity object, prefab or zone query.</summary>
    public sealed class FarmFencePlan
    {
        public float SouthWestX, SouthWestZ, WidthMeters, DepthMeters;
        public bool Complete;
        public ArchSpec Spec = new ArchSpec();
    }
}
