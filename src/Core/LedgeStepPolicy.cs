namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the probe reads about one height.</summary>
    public struct LedgeProbe
    {
        /// <summary>
        /// A zeroed probe has TopFound, HeadroomClear and RunUpClear all false.
        /// </summary>
        public float Height;
        public bool TopFound;
        public bool HeadroomClear;
        public bool RunUpClear;
        /// <summary>Fire or sea in or right after the step.</summary>
        public bool Hazard;
        /// <summary>How much footing is free on top.</summary>
        public float TopDepth;
        /// <summary>Landing after 1.0 / 1.5 / 2.0 m forward. In this order.</summary>
        public float Land1;
        /// <summary>
        /// Land2 is at 1.5 m and Land3 at 2.0 m, the same distance that FarAhead reads.
        /// </summary>
        public float Land2;
        public float Land3;
        /// <summary>Height at landing 2.0 m forward (reachability).</summary>
        public float FarAhead;
    }

    /// <summary>
    /// Step is 0, so a zeroed verdict reads as a plain step.
    /// </summary>
    public enum LedgeVerdict
    {
        Step = 0,
        Jump = 1,
        Detour = 2,
        Blocked = 3,
    }

    /// <summary>
    /// Jump and Step take 0 and 1, ahead of the reasons from NotFinite onward.
    /// </summary>
    public enum LedgeGateReason
    {
        Jump = 0,
        Step = 1,
        NotFinite = 2,
        Drop = 3,
        NoTop = 4,
        Hazard = 5,
        Verdict = 6,
        EdgeUnsafe = 7,
        FarUnsafe = 8,
    }
}
