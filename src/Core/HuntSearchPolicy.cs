namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Policy values for the search's behaviour (<see cref="HuntPolicy"/> stays the pursuit's).
    /// Defaults in metres / seconds.
    /// </summary>
    public sealed class HuntSearchPolicy
    {
        /// <summary>How many tiers above the habitat's highest tier a sweep may still cross.</summary>
        public int CrossTierAllowance;

        /// <summary>Every value finite and inside its range.</summary>
        public bool Valid =>
            FiniteIn(CellMeters, 16f, 128f) && FiniteIn(SpotRadius, 10f, 120f) && FiniteIn(SpotIntervalSeconds, 0.2f, 30f) &&
            FiniteIn(SpottedMemorySeconds, 5f, 600f) && FiniteIn(MaxRadius, MinRadius, 5000f) && FiniteIn(EdgeMargin, 0f, 300f) &&
            FiniteIn(MinRadius, 10f, 500f) && FiniteIn(LegMeters, 10f, 300f) && FiniteIn(ArriveMeters, 1f, 30f) &&
            FiniteIn(DwellSeconds, 0f, 60f) && FiniteIn(CoverMeters, 0f, 120f) && FiniteIn(DwellCoverMeters, CoverMeters, 160f) &&
            FiniteIn(ProbeStepMeters, 2f, 32f) && FiniteIn(MaxWadeDepth, 0f, 5f) && FiniteIn(MaxForeignLegFraction, 0f, 1f) &&
            CrossTierAllowance >= 0 && CrossTierAllowance <= 10 &&
            FiniteIn(StuckSeconds, 2f, 300f) && FiniteIn(StuckProgressMeters, 0.5f, 50f) && FiniteIn(UnreachableRestSeconds, 0f, 7200f) &&
            MaxUnreachable >= 1 && MaxUnreachable <= 20 &&
            FiniteIn(RevisitFactor, 1f, 50f) && FiniteIn(MinRespawnSeconds, 0f, 86400f) &&
            FiniteIn(DefaultRespawnSeconds, MinRespawnSeconds, 86400f) && FiniteIn(PatrolGapSeconds, 0f, 7200f) &&
            MaxCells >= 64 && MaxCells <= 65536 &&
            MaxProbesPerPlan >= 16 && MaxProbesPerPlan <= 20000 &&
            MaxLegChecks >= 1 && MaxLegChecks <= 256 &&
            MaxRelocationsWithoutKill >= 0 && MaxRelocationsWithoutKill <= 100 &&
            FiniteIn(LeaveRestSeconds, 0f, 1800f) && FiniteIn(EdgeWaitSeconds, 5f, 3600f) && FiniteIn(EdgeArriveMeters, 1f, 30f) &&
            FiniteIn(EdgeReplanSeconds, 0.5f, 120f) && FiniteIn(EmptySenseSeconds, 10f, 7200f) &&
            FiniteIn(RestWaitSeconds, 10f, 3600f) && FiniteIn(RestHoldMeters, 10f, 300f);

        /// <summary>
        /// Bounds are inclusive, and NaN or infinity always fails. Some bounds are other fields:
        /// MaxRadius is at least MinRadius, DwellCoverMeters at least CoverMeters, and
        /// DefaultRespawnSeconds at least MinRespawnSeconds. Changing one default can therefore
        /// invalidate another.
        /// </summary>
        static bool FiniteIn(float v, float lo, float hi) {
            return !float.IsNaN(v) && !float.IsInfinity(v) && v >= lo && v <= hi;
        }

        /// <summary>Terrain grid cell.</summary>
        public float CellMeters = 48f;
        /// <summary>
        /// Valid accepts 10 to 120.
        /// </summary>
        public float SpotRadius = 55f;
        /// <summary>
        /// Valid accepts 0.2 to 30 seconds.
        /// </summary>
        public float SpotIntervalSeconds = 2f;
        /// <summary>How long a creature's last known position is still worth heading for.</summary>
        public float SpottedMemorySeconds = 60f;

        /// <summary>The largest search circle.</summary>
        public float MaxRadius = 1500f;
        /// <summary>Kept inside the home's reach by this much.</summary>
        public float EdgeMargin = 60f;
        /// <summary>Floor: the circle still spans a real sweep.</summary>
        public float MinRadius = 60f;

        /// <summary>Longest single step.</summary>
        public float LegMeters = 90f;
        /// <summary>Stepping within this of a leg's end is arriving.</summary>
        public float ArriveMeters = 6f;
        /// <summary>A sweep holds a seat after each leg, looking.</summary>
        public float DwellSeconds = 4f;

        /// <summary>
        /// Valid accepts 0 to 120. This value is also the floor for DwellCoverMeters.
        /// </summary>
        public float CoverMeters = 26f;

        /// <summary>
        /// This must be at least CoverMeters and at most 160.
        /// </summary>
        public float DwellCoverMeters = 50f;

        /// <summary>Terrain probes along a new leg.</summary>
        public float ProbeStepMeters = 8f;
        /// <summary>Ground under deeper water than this counts as water.</summary>
        public float MaxWadeDepth = 0.6f;

        /// <summary>
        /// This is a fraction from 0 to 1. The default, 0.4, is 40 per cent.
        /// </summary>
        public float MaxForeignLegFraction = 0.4f;

        /// <summary>Not closer to the leg's end than this for this long is a standstill.</summary>
        public float StuckSeconds = 14f;

        /// <summary>How far it must have come in that time.</summary>
        public float StuckProgressMeters = 3f;

        /// <summary>How long stuck ground stays unreachable.</summary>
        public float UnreachableRestSeconds = 600f;

        /// <summary>
        /// Valid accepts 1 to 20.
        /// </summary>
        public int MaxUnreachable = 2;

        /// <summary>Multiplier on the spawn interval before a place is swept again.</summary>
        public float RevisitFactor = 4f;
        /// <summary>
        /// This is the floor on spawn interval times RevisitFactor. A 50-second interval times 4 is
        /// 200, which is raised to 300.
        /// </summary>
        public float MinRespawnSeconds = 300f;
        /// <summary>
        /// This is used when the spawn interval is unknown, zero or negative. It must not be below
        /// MinRespawnSeconds.
        /// </summary>
        public float DefaultRespawnSeconds = 1200f;
        /// <summary>
        /// Valid accepts 0 to 7200 seconds.
        /// </summary>
        public float PatrolGapSeconds = 180f;

        /// <summary>Cell cap: a plan never books more ground than this.</summary>
        public int MaxCells = 4096;
        /// <summary>Probe cap: a plan never spends more terrain queries than this.</summary>
        public int MaxProbesPerPlan = 600;
        /// <summary>Leg checks per replan.</summary>
        public int MaxLegChecks = 16;

        /// <summary>Relocations without a kill before the search gives up.</summary>
        public int MaxRelocationsWithoutKill = 6;

        /// <summary>
        /// Valid accepts 0 to 1800 seconds.
        /// </summary>
        public float LeaveRestSeconds = 90f;

        /// <summary>
        /// Valid accepts 5 to 3600 seconds.
        /// </summary>
        public float EdgeWaitSeconds = 90f;

        /// <summary>
        /// Valid accepts 1 to 30 metres, and EdgeReplanSeconds accepts 0.5 to 120.
        /// </summary>
        public float EdgeArriveMeters = 5f;
        public float EdgeReplanSeconds = 5f;

        /// <summary>
        /// Valid accepts 10 to 3600 seconds, and RestHoldMeters accepts 10 to 300.
        /// </summary>
        public float RestWaitSeconds = 180f;
        public float RestHoldMeters = 60f;

        /// <summary>
        /// Valid accepts 10 to 7200 seconds.
        /// </summary>
        public float EmptySenseSeconds = 180f;
    }
}
