/*
 * Describes the wheel as nested rings measured from the cursor centre. Radii run from the centre
 * dead zone through stances and orders to work, and the ring lookups map each ring to its inner
 * and outer radius.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The wheel's concentric bands around the cursor centre: stances, then orders, then work.
    /// </summary>
    public readonly struct WheelGeometry
    {
        public float Centre { get; }
        public float StancesEnd { get; }
        public float OrdersEnd { get; }
        public float WorkEnd { get; }

        public WheelGeometry(float centre, float stancesEnd, float ordersEnd, float workEnd)
        {
            Centre = centre; StancesEnd = stancesEnd; OrdersEnd = ordersEnd; WorkEnd = workEnd;
        }

        /// <summary>
        /// Centre zone 0–46, stances 46–112, orders 112–272, work 272–336.
        /// </summary>
        public static WheelGeometry Default => new WheelGeometry(46f, 112f, 272f, 336f);

        /// <summary>
        /// Requires strictly increasing radii. NaN fails every comparison and so counts as invalid.
        /// </summary>
        public bool Valid =>
            Centre > 0f && StancesEnd > Centre && OrdersEnd > StancesEnd && WorkEnd > OrdersEnd &&
            !float.IsInfinity(WorkEnd);

        /// <summary>
        /// Any ring other than Orders and Stances falls to the outermost band.
        /// </summary>
        public float InnerOf(WheelRing ring)
        {
            switch (ring)
            {
                case WheelRing.Orders: return StancesEnd;
                case WheelRing.Stances: return Centre;
                default: return OrdersEnd;
            }
        }

        public float OuterOf(WheelRing ring)
        {
            switch (ring)
            {
                case WheelRing.Orders: return OrdersEnd;
                case WheelRing.Stances: return StancesEnd;
                default: return WorkEnd;
            }
        }

        /// <summary>
        /// Example: Orders gives (112 + 272) × 0.5 = 192 with Default.
        /// </summary>
        public float MiddleOf(WheelRing ring) { return (InnerOf(ring) + OuterOf(ring)) * 0.5f; }
    }
}
