namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Deterministic splitmix64. The same seed on every machine proposes the same blueprint.</summary>
    public sealed class ArchRng
    {
        private ulong state;

        /// <summary>
        /// The seed is taken as unsigned, so negative seeds map to their own states; the first
        /// output is discarded.
        /// </summary>
        public ArchRng(int seed) { state = unchecked((uint)seed * 0x9E3779B97F4A7C15UL + 0x1234567UL); Next(); }

        /// <summary>Uniform in [0, bound).</summary>
        public int Next(int bound)
        {
            // Returns without advancing the state, so a bound of 0 or 1 does not shift later
            // draws.
            if (bound <= 1) return 0;
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return (int)((z ^ (z >> 31)) % (ulong)bound);
        }

        /// <summary>
        /// Range is [0, int.MaxValue).
        /// </summary>
        public int Next() => Next(int.MaxValue);
    }
}
