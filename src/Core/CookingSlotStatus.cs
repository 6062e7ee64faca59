namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingSlotStatus : byte
    {
        Empty,
        Raw,
        Done,
        Burnt
    }
}
