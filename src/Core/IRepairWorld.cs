/*
 * Repair reads combat, inventory and commander flags, walks items by index up to ItemCount, and
 * searches for a station within a radius, giving a reason.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IRepairWorld
    {
        bool CombatActive { get; }
        bool InventoryBusy { get; }
        bool CommanderAvailable { get; }
        int ItemCount { get; }
        RepairItemFacts GetItem(int index);
        bool TryFindStation(in RepairItemFacts item, float radius, out RepairStationFacts station, out RepairReason reason);
    }
}
