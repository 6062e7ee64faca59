/*
 * Decides whether the companion can make a boss offering at an altar, and returns either success
 * or the first reason it cannot, along with a readable detail line. Check runs its tests in a
 * fixed order: an unreadable altar is reported first, then an item-stand altar, then a wrong boss
 * or wrong item, and only after those are the counts compared. InReach is a separate test of
 * visibility and interaction distance.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Outcome of BossOffering.Check. MissingUnits is non-zero only for the Missing block.
    /// AmountDiffersFromKnowledge only flags a mismatch and never blocks.
    /// </summary>
    public readonly struct BossOfferVerdict
    {
        public BossOfferVerdict(bool ok, BossOfferBlock block, int missing, bool amountDiffers, string detail)
        {
            Ok = ok;
            Block = block;
            MissingUnits = missing;
            AmountDiffersFromKnowledge = amountDiffers;
            Detail = detail;
        }

        public bool Ok { get; }
        public BossOfferBlock Block { get; }
        public int MissingUnits { get; }
        public bool AmountDiffersFromKnowledge { get; }
        public string Detail { get; }
    }

    public static class BossOffering
    {
        public static BossOfferVerdict Check(BossAltarFacts altar, string expectedBoss, string expectedItem, int expectedAmount, bool standsSupported = false)
        {
            if (altar == null || !altar.Valid)
            {
                return new BossOfferVerdict(false, BossOfferBlock.Invalid, 0, false, "the altar could not be read");
            }
            if (altar.UsesItemStands && !standsSupported)
            {
                return new BossOfferVerdict(false, BossOfferBlock.ItemStands, 0, false, "this altar takes its offering on item stands (not supported)");
            }
            // A null or empty expected boss or item skips its comparison, and names match
            // regardless of case.
            if (!string.IsNullOrEmpty(expectedBoss) && !string.Equals(altar.BossPrefab, expectedBoss, StringComparison.OrdinalIgnoreCase))
            {
                return new BossOfferVerdict(false, BossOfferBlock.WrongBoss, 0, false, "the altar summons " + altar.BossPrefab + ", not " + expectedBoss);
            }
            if (!string.IsNullOrEmpty(expectedItem) && !string.Equals(altar.ItemPrefab, expectedItem, StringComparison.OrdinalIgnoreCase))
            {
                return new BossOfferVerdict(false, BossOfferBlock.WrongItem, 0, false, "the altar wants " + altar.ItemPrefab + ", not " + expectedItem);
            }
            // A stand altar that passes the name checks succeeds without comparing Have against
            // Needed.
            if (altar.UsesItemStands)
            {
                return new BossOfferVerdict(true, BossOfferBlock.None, 0, false, "offering possible on " + altar.Needed + " item stands with " + altar.ItemPrefab + " for " + altar.BossPrefab);
            }
            // The altar's own Needed count governs, and an expectedAmount of zero or below means
            // no expectation. Example: Needed 5 and Have 3 gives Missing with MissingUnits 2.
            bool differs = expectedAmount > 0 && expectedAmount != altar.Needed;
            if (altar.Have < altar.Needed)
            {
                return new BossOfferVerdict(false, BossOfferBlock.Missing, altar.Needed - altar.Have, differs, "the altar needs " + altar.Needed + " " + altar.ItemPrefab + ", the companion holds " + altar.Have);
            }
            return new BossOfferVerdict(true, BossOfferBlock.None, 0, differs, "offering possible: " + altar.Needed + " " + altar.ItemPrefab + " for " + altar.BossPrefab);
        }

        public static bool InReach(BossAltarFacts altar, BossPolicy policy) => altar.Visible && altar.Distance <= policy.InteractRange;
    }
}
