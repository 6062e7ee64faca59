namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Smoke raycast purity and layer exclusion rules for structural cover.</summary>
    public static class StructureSmokeRules
    {
        public const string SmokeLayerName = "smoke";
        public static bool StructuresBlock(int testMask, int smokeLayer)
        {
            // With an out-of-range layer, any set mask bit blocks.
            if (smokeLayer < 0 || smokeLayer > 31) return testMask != 0;
            // Smoke alone never blocks. Mask 1 << 5 with smoke layer 5 gives false.
            return (testMask & ~(1 << smokeLayer)) != 0;
        }

        /// <summary>Effective smoke target-test radius.</summary>
        public static float TestRadius(float radius, int testMask, int smokeLayer)
        {
            // The radius drops to 0 when only smoke remains.
            return StructuresBlock(testMask, smokeLayer) ? radius : 0f;
        }
    }
}
