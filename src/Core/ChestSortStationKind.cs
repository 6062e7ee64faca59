namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestSortStationKind : byte
    {
        None,
        Garden
    }
}
