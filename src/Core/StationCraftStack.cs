/*
 * Describes an item stack produced at a station; Valid accepts it only when
 * EconomyRules.ChainCraft accepts Item, Quality is 1 to 64 and Amount is 1 to 65535.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct StationCraftStack
    {
        public readonly string Item;
        public readonly int Quality;
        public readonly int Amount;

        public StationCraftStack(string item, int quality, int amount)
        {
            Item = item ?? "";
            Quality = quality;
            Amount = amount;
        }

        internal bool Valid => EconomyRules.ChainCraft(Item)
            && Quality >= 1 && Quality <= 64 && Amount >= 1 && Amount <= 65535;
    }
}
