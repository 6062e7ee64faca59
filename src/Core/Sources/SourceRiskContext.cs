namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>What besides the source itself makes a trip risky: the hour, the weather and dangers seen.</summary>
    public struct SourceRiskContext
    {
        public bool Night;
        public bool BadWeather;
        public System.Collections.Generic.IReadOnlyList<SourceDanger> Dangers;
    }
}
