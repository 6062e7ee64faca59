/*
 * Tunable distances in metres, times in seconds, walking speed and the cargo kind limit for the
 * haul machine, each with a default; Valid bounds every one of them.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class HuntHaulPolicy
    {
        public float HomeArriveMeters = 18f;
        public float BackArriveMeters = 12f;
        public float RunDistanceMeters = 40f;
        public float WalkSpeed = 1.8f;
        public float ToHomeGraceSeconds = 120f;
        public float BackGraceSeconds = 60f;
        public float MinWalkSeconds = 90f;
        public float MaxWalkSeconds = 2400f;
        public float StuckSeconds = 30f;
        public float StuckProgressMeters = 4f;
        public float DepositSeconds = 300f;
        public int MaxKinds = 6;

        public bool Valid
        {
            get
            {
                // Every float must be finite and inside its range. MaxWalkSeconds is bounded below
                // by MinWalkSeconds, so a policy whose minimum exceeds its maximum is invalid. The
                // haul machine's constructor throws on any failure.
                return FiniteIn(HomeArriveMeters, 3f, 60f) && FiniteIn(BackArriveMeters, 3f, 60f) &&
                    FiniteIn(RunDistanceMeters, 0f, 500f) && FiniteIn(WalkSpeed, 0.5f, 10f) &&
                    FiniteIn(ToHomeGraceSeconds, 0f, 3600f) && FiniteIn(BackGraceSeconds, 0f, 3600f) &&
                    FiniteIn(MinWalkSeconds, 1f, 3600f) && FiniteIn(MaxWalkSeconds, MinWalkSeconds, 7200f) &&
                    FiniteIn(StuckSeconds, 2f, 600f) && FiniteIn(StuckProgressMeters, 0.5f, 50f) &&
                    FiniteIn(DepositSeconds, 30f, 1800f) && MaxKinds >= 1 && MaxKinds <= 16;
            }
        }

        private static bool FiniteIn(float v, float lo, float hi)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v) && v >= lo && v <= hi;
        }
    }
}
