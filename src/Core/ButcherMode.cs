namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>How many animals a butcher order takes: a given count, only the surplus over a breeding pair, or all.</summary>
    public enum ButcherMode
    {
        Count,
        Surplus,
        All,
    }
}
