namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum ObservedPlaceCondition
    {
        None,
        Present,
        Gone,
        Depleted
    }
}
