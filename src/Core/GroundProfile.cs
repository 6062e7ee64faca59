/*
 * Pairs a ground shape (Flat, Rise, Drop or Ditch) with metres, a distance to an edge, a length
 * and an edge index. A zeroed profile is Flat with every number at 0.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct GroundProfile
    {
        public GroundShape Shape;
        public float Metres;
        public float DistanceToEdge;
        public float Length;
        public int EdgeIndex;
    }

    public enum GroundShape : byte
    {
        Flat = 0,
        Rise = 1,
        Drop = 2,
        Ditch = 3,
    }
}
