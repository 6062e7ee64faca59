namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a flying boss's (Moder's) damage feels like to the companion: her damage factors by
    /// type (blunt, slash, pierce, fire, frost, lightning, poison, spirit), with a frost mead
    /// counted as drunk.
    /// </summary>
    public static class ModerResist
    {
        public const int Types = 8;
        public const int Frost = 4;

        /// <summary>The factor a frost resistance mead gives frost (resistant).</summary>
        public const float FrostMeadFactor = 0.5f;

        /// <summary>A copy of the factors (all 1 when unknown) with frost at most the mead's factor when one is ready.</summary>
        public static float[] WithFrostMead(float[] factors, bool frostMead)
        {
            var result = new float[Types];
            for (int i = 0; i < Types; i++)
                result[i] = factors != null && i < factors.Length && BossAirRead.Finite(factors[i]) ? System.Math.Max(0f, factors[i]) : 1f;
            if (frostMead) result[Frost] = System.Math.Min(result[Frost], FrostMeadFactor);
            return result;
        }

        /// <summary>The damage package after the factors; a missing factor counts as 1, negative damage as 0.</summary>
        public static float Felt(float[] package, float[] factors)
        {
            if (package == null) return 0f;
            float felt = 0f;
            for (int i = 0; i < package.Length && i < Types; i++)
            {
                float part = BossAirRead.Finite(package[i]) ? System.Math.Max(0f, package[i]) : 0f;
                float factor = factors != null && i < factors.Length && BossAirRead.Finite(factors[i]) ? factors[i] : 1f;
                felt += part * factor;
            }
            return felt;
        }
    }
}
