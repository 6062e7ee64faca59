namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Where the companion has already looked, whether or not it found anything. Survey results carry a radius; a probe at exactly 0 means a single spot.</summary>
    public sealed class SourceProbe
    {
        public SourceResource Resource { get; internal set; }
        public SourceProbeOrigin Origin { get; internal set; }
        public float X { get; internal set; }
        public float Z { get; internal set; }
        public float Radius { get; internal set; }
        public byte Coverage { get; internal set; }
        public int Found { get; internal set; }
        public long Ticks { get; internal set; }

        /// <summary>
        /// Unlike a source, a probe may have Resource None. Probes are flat, so Y is checked as 0.
        /// Radius must be finite and between 0 and 256.
        /// </summary>
        public bool Valid =>
            (Resource == SourceResource.None || ResourceSourceRules.ValidResource(Resource)) &&
            Origin is SourceProbeOrigin.Survey or SourceProbeOrigin.Reverify or SourceProbeOrigin.HarvestScan or SourceProbeOrigin.Asked &&
            ResourceSourceRules.ValidPosition(X, 0, Z) && IsFinite(Radius) && Radius >= 0 && Radius <= 256f &&
            Coverage <= 100 && Found >= 0 && Found <= 65535 && Ticks >= 0;

        static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
