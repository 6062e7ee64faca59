namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum ObservedPlaceFreshness
    {
        Fresh,
        Current,
        NeedsRecheck,
        Old
    }
}
