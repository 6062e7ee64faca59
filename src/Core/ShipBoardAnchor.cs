/*
 * Remembers the last valid ship-local position read from a ShipDeckPlanner cell, so a caller can
 * fall back on it when a later read fails. Update either replaces the stored position or keeps the
 * old one, and TryGet reports it along with whether any position has been stored since Clear.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The last deck cell an NPC was known to stand on.</summary>
    public sealed class ShipBoardAnchor
    {
        public bool Known { get; private set; }
        public float LocalX { get; private set; }
        public float LocalY { get; private set; }
        public float LocalZ { get; private set; }
        public int Kept { get; private set; }

        public void Clear()
        {
            Known = false;
            LocalX = LocalY = LocalZ = 0f;
            Kept = 0;
        }

        /// <summary>
        /// Returns true whenever a position is known, whether fresh or kept. Kept counts only
        /// failed reads after the first success, and only Clear resets it, not a later successful
        /// read.
        /// </summary>
        public bool Update(ShipDeckPlanner deck, int index)
        {
            float x;
            float y;
            float z;
            if (deck != null && deck.TryGet(index, out x, out y, out z) &&
                ShipPassengerRules.Finite(x) && ShipPassengerRules.Finite(y) &&
                ShipPassengerRules.Finite(z))
            {
                Known = true;
                LocalX = x;
                LocalY = y;
                LocalZ = z;
                return true;
            }
            if (Known)
            {
                Kept++;
            }
            return Known;
        }

        public bool TryGet(out float x, out float y, out float z)
        {
            x = LocalX;
            y = LocalY;
            z = LocalZ;
            return Known;
        }
    }
}
