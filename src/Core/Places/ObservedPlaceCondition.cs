namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum ObservedPlaceCondition
    {
        None,
        Present,
        /// <summary>A danger still there when last seen: the same stored value as Present.</summary>
        Active = Present,
        Gone,
        Depleted
    }
}
