namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Places the long walk refuses to step into, each a circle on the ground. The list is cleared with every new trip.
    /// </summary>
    public sealed class TravelAvoidZones
    {
        /// <summary>How many places one trip remembers.</summary>
        public const int Capacity = 8;

        private readonly float[] xs = new float[Capacity];
        private readonly float[] zs = new float[Capacity];
        private readonly float[] rs = new float[Capacity];
        private int count;

        public int Count => count;

        public void Clear()
        {
            count = 0;
        }

        /// <summary>Remembers a place to keep away from: false when there is no room or the place is not a real point.</summary>
        public bool Add(float x, float z, float radius)
        {
            // `!(radius > 0f)` also rejects NaN. A full list refuses new places instead of
            // overwriting old ones.
            if (count >= Capacity || !ActiveWorldGeometry.FinitePoint(x, z) || !(radius > 0f) || float.IsInfinity(radius))
            {
                return false;
            }
            xs[count] = x;
            zs[count] = z;
            rs[count] = radius;
            count++;
            return true;
        }

        /// <summary>True when this step ends inside a place and more than half a metre closer to its centre.</summary>
        public bool Blocks(float fromX, float fromZ, float x, float z)
        {
            for (int i = 0; i < count; i++)
            {
                float after = ActiveWorldGeometry.DistanceXZ(x, z, xs[i], zs[i]);
                // Ending exactly on the edge counts as outside.
                if (after >= rs[i])
                {
                    continue;
                }
                // A companion that already stands inside a place must still be able to step further away from it.
                float before = ActiveWorldGeometry.DistanceXZ(fromX, fromZ, xs[i], zs[i]);
                // With a radius of 5, a step from 4 m out to 3.6 m is only 0.4 m closer and
                // passes, while a step to 3.4 m blocks. A step from 12 m outside that ends at 4.9
                // m blocks.
                if (after < before - 0.5f)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
