namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum ObservedPlaceCondition
    {
        None,
        Present,
        /// <summary>A danger still there when last seen: the same stored value as Present.</summary>
        Active = Present,
        /// <summary>Seen there on the last look: the same stored value as Present.</summary>
        Verified = Present,
        Gone,
        Depleted
    }
}
