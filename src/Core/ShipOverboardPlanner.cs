namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where on the deck a companion in the water climbs back on board.</summary>
    public static class ShipOverboardPlanner
    {
        /// <summary>
        /// The deck cell to board at, from the body's position in the ship's own frame: the
        /// boarding point of the deck plan (an unblocked cell within reach of the feet, rim cells
        /// favoured). -1 when there is no plan or no such cell.
        /// </summary>
        public static int ChooseBoardingCell(ShipDeckPlanner deck, float localX, float localY, float localZ)
            => deck == null || deck.Count == 0 ? -1 : deck.ChooseBoardingPoint(localX, localZ, localY);
    }
}
