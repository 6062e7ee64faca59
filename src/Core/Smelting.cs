/*
 * Separates smelting into a port that changes inventory and drives a smelter, and a world view
 * used to find a smelter and read items, drops and status flags.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ISmeltPort
    {
        double NowSeconds { get; }

        byte[] Snapshot();
        bool Matches(byte[] bytes);
        object Live();
        void Restore(object live);

        /// <summary>
        /// Inventory changes can be staged as bytes, debited and credited, then persisted against
        /// expected bytes or from the live state that Live returns and Restore takes back.
        /// </summary>
        byte[] StageDebit(string ore, int oreUnits, string fuel, int fuelUnits);
        bool Debit(string ore, int oreUnits, string fuel, int fuelUnits);
        bool Credit(string item, int units);
        bool Persist(byte[] expected);
        bool PersistLive();

        SmelterObservation Observe();
        bool SendOre(string ore);
        bool SendFuel();
        bool SendEmpty();
        bool SaveRecord(SmeltRecord record);
        int CountOutput(string item);
        bool PickUp(int dropIndex);
    }

    public interface ISmeltWorld
    {
        bool CombatActive { get; }
        bool InventoryBusy { get; }
        bool CommanderAvailable { get; }
        double NowSeconds { get; }
        int Held(string item);

        int Protected(string item);
        bool TryGetSmelter(string key, out SmelterFacts facts);
        int DropCount(string item);
        SmeltDropFact Drop(int index);

        void KeepRouteWarm();
    }
}
