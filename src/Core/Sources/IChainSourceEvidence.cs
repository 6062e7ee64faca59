namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>What the world can say about a source of one item, asked by ChainSourceDecision.Decide in order.</summary>
    public interface IChainSourceEvidence
    {
        /// <summary>A tool route (a tree, a rock, a deposit) to the item stands nearby.</summary>
        bool ToolSourceNearby();

        /// <summary>Loose pickups of the item between the two distances.</summary>
        LooseSourceResult Loose(float fromMeters, float toMeters);
    }
}
