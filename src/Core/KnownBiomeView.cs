/*
 * Answers biome queries only for map points already known, and counts answered and refused
 * queries.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class KnownBiomeView
    {
        private readonly IFindKnownMap map;
        private readonly IKnownBiomeSource source;

        public int Asked { get; private set; }
        public int Refused { get; private set; }

        public KnownBiomeView(IFindKnownMap map, IKnownBiomeSource source)
        {
            if (map == null) throw new ArgumentNullException("map");
            this.map = map;
            this.source = source;
        }

        public uint BiomeAt(float x, float z)
        {
            // A missing source or an unknown point returns 0 and counts as refused.
            if (source == null || !map.IsKnown(x, z)) { Refused++; return 0u; }
            Asked++;
            return source.BiomeAt(x, z);
        }
    }
}
