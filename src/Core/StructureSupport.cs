/*
 * Declares a support verdict, how a model result compared with the game's, and an
 * assembly-internal contact record linking a piece to a neighbour index.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum StructureVerdict
    {
        Stable,
        Unsafe,
        Collapses,
        Unknown,
    }

    public enum StructureComparisonOutcome
    {
        Match,
        GameStricter,
        ModelStricter,
        GameDestroyed,
        Missing,
    }

    internal struct StructureContact
    {
        public int Neighbor;
        public V3 SupportPoint;
        public double Distance;
        public bool Below;
        public double LerpT;
        public V3 Flat;
    }
}
