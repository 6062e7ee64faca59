namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the coal plan reads at home: whether a kiln stands and how much wood it still takes,
    /// the coal held (when it could be counted) against the target, the wood held and the part of
    /// it kept back for other work, and whether ore waits at a smelter for coal.
    /// </summary>
    public struct CoalFacts
    {
        public bool KilnStands;
        public int KilnFree;
        public int CoalStock;
        public bool StockKnown;
        public int CoalTarget;
        public int WoodStock;
        public int WoodReserve;
        public bool OreWaiting;
    }
}
