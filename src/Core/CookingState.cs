namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingState : byte
    {
        Active,
        Running,
        Established,
        Interrupted,
        Failed,
        Done
    }
}
