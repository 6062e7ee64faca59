namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// One chest taking part in sorting: its container, its network view, its model for the sorting rules, whether a
/// container grant lets the companion put things into it, and its key.
/// </summary>
internal sealed class ChestSortSite
{
    internal Container Container = null!;
    internal ZNetView View = null!;
    internal Core.ChestSortChest Model = null!;
    /// <summary>
    /// Set when a saved container grant carries the deposit right. Sorting on its own while idle
    /// uses only such chests.
    /// </summary>
    internal bool DepositGrant;
    internal string Key = "";
}
