namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>How far a place's last sighting can still be trusted (ObservedPlaceRules.Assess).</summary>
    public enum ObservedPlaceFreshness
    {
        Current,
        NeedsRecheck,
        Old
    }
}
