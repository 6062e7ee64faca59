using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// The death-capture rules of a worn item: the worn test and the recorded durability.
    /// </summary>
    public static class DeathWornCapture
    {
        /// <summary>
        /// An item counts as worn at death when it is still equipped, or when it broke while worn
        /// and its durability is used and spent.
        /// </summary>
        public static bool WornAtDeath(bool equipped, bool brokeWhileWorn, bool usesDurability, float durability)
        {
            // A broken item counts only if it uses durability and its durability is at or below
            // zero. A NaN durability fails the comparison and does not count as spent.
            return equipped || (brokeWhileWorn && usesDurability && durability <= 0f);
        }

        /// <summary>
        /// The death item of a lost entry, with the facts recorded about its durability. An item
        /// that does not use durability records no percent at all (-1).
        /// </summary>
        public static DeathItem Item(string prefab, int stack, int quality, bool equipped,
            bool brokeWhileWorn, bool usesDurability, float durability, float maxDurability)
        {
            // -1 means "durability not used", which stays apart from a real 0% reading.
            int percent = -1;
            if (usesDurability)
            {
                // The floor of 0.01 keeps the division finite. A zero, negative, NaN or infinite
                // maximum becomes 0.01, so any positive durability then clamps to 100%.
                float max = float.IsNaN(maxDurability) || float.IsInfinity(maxDurability) ? 0.01f : Math.Max(0.01f, maxDurability);
                // NaN durability records 0%. Positive infinity divides to infinity and clamps to
                // 100%.
                float fraction = float.IsNaN(durability) ? 0f : durability / max;
                fraction = fraction < 0f ? 0f : (fraction > 1f ? 1f : fraction);
                // Math.Round rounds halves to even: 75 of 200 is 37.5 and gives 38, while 125 of
                // 200 is 62.5 and gives 62.
                percent = Math.Min(100, Math.Max(0, (int)Math.Round(fraction * 100f)));
            }
            return new DeathItem
            {
                Prefab = prefab,
                Stack = Math.Min(ushort.MaxValue, Math.Max(1, stack)),
                Quality = Math.Min(16, Math.Max(1, quality)),
                Equipped = WornAtDeath(equipped, brokeWhileWorn, usesDurability, durability),
                DurabilityPercent = percent
            };
        }
    }
}
