using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where the companion stands and faces when a frontier is chosen.</summary>
    public struct DungeonFrontierQuery
    {
        public float FromX;
        public float FromY;
        public float FromZ;
        /// <summary>The walking heading; both zero when there is none.</summary>
        public float HeadingX;
        public float HeadingZ;
        /// <summary>The key of the current target, favoured to avoid dithering; 0 for none.</summary>
        public long StickyKey;
        /// <summary>Seconds since the errand began.</summary>
        public double Now;
        /// <summary>Walking cost to a point, negative when unreachable; null to price by distance.</summary>
        public Func<DungeonPoint, float> PathCost;
    }
}
