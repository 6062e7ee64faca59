namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>One stack the companion carried when she died, and how much of it came back.</summary>
    public sealed class DeathItem
    {
        public string Prefab = "";
        public int Stack;
        public int Quality;
        /// <summary>Worn on the body at death rather than carried in the pack.</summary>
        public bool Equipped;
        /// <summary>0..100, or -1 for an item that does not use durability.</summary>
        public int DurabilityPercent = -1;
        /// <summary>Units of the stack picked up again since the death.</summary>
        public int Recovered;

        /// <summary>Units still lying at the drop site; never below zero.</summary>
        public int Remaining => System.Math.Max(0, Stack - Recovered);
    }
}
