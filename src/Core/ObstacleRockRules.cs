using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Rules of the rock break on the obstacle ladder: which blockers the companion breaks itself
    /// with the pickaxe, in which modes, and the ring of stands it swings from.
    /// </summary>
    public static class ObstacleRockRules
    {
        // CompanionMode values, read as numbers since the mode lives in the plug-in.
        private const int Follow = 0, Collect = 3, Forage = 6, Economy = 7, Build = 8, Scout = 9;

        /// <summary>
        /// Only the modes that travel break a rock in the way: follow, collect, forage, economy,
        /// build and scout. Stay, guard and retreat hold or flee; equip and drop do not walk.
        /// </summary>
        public static bool ModeMayBreak(int mode)
            => mode == Follow || mode == Collect || mode == Forage || mode == Economy || mode == Build || mode == Scout;

        /// <summary>A rock or an ore outcrop: the kinds the rock break takes apart with the pickaxe.</summary>
        public static bool OwnKind(ObstacleKind kind) => kind == ObstacleKind.Rock || kind == ObstacleKind.MineRock;

        /// <summary>
        /// Metres from the rock's nearest point to stand at: 55% of the tool's attack range, between
        /// 0.7 and 1.25 m (the harvest stand-off). A range that is not a number gives 0.7.
        /// </summary>
        public static float StandOff(float attackRange)
        {
            if (float.IsNaN(attackRange) || float.IsInfinity(attackRange)) return 0.7f;
            return Math.Max(0.7f, Math.Min(1.25f, attackRange * 0.55f));
        }

        /// <summary>The bearings round the rock a stand is probed at: 12, every 30 degrees from north.</summary>
        public static float[] Bearings()
        {
            var bearings = new float[HarvestStandRules.ObstacleBearings];
            for (int i = 0; i < bearings.Length; i++) bearings[i] = i * HarvestStandRules.ObstacleBearingStep;
            return bearings;
        }

        /// <summary>
        /// The bearing in degrees, 0 to 360, from the anchor to a point, with 0 along +Z and 90
        /// along +X (the convention of the probes, sin for x and cos for z). A point on the anchor
        /// gives 0.
        /// </summary>
        public static float BearingOf(float anchorX, float anchorZ, float x, float z)
        {
            double degrees = Math.Atan2(x - anchorX, z - anchorZ) * 180.0 / Math.PI;
            if (double.IsNaN(degrees)) return 0f;
            float b = (float)(degrees % 360.0);
            return b < 0f ? b + 360f : b;
        }
    }
}
