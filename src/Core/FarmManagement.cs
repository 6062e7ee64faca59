/*
 * Seed management on top of IFarmWorld. An errand port checks readiness and trip rights, counts
 * seeds in the pack and in chests, saves a record, and queues, drives and aborts chest takes by
 * task id. The world adds a work window and a seed supply step.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IFarmSeedErrandPort
    {
        bool Ready { get; }
        bool HasTripRight { get; }
        bool Authority(long command);

        int PackUnits(string seed);
        int ChestUnits(string chest, string seed);

        bool Save(FarmManagementRecord record);
        bool QueueTake(string chest, string seed, int units, out string task);
        FarmSupplyTaskView Task(string task);
        FarmSupplyProgress Drive(string task);
        bool Abort(string task);
    }

    public interface IFarmManagementWorld : IFarmWorld
    {
        FarmWindow WorkWindow();

        FarmSupplyProgress SupplySeeds(string family, int remaining);
        void AbandonSupply();
    }
}
