/*
 * Reads the units the NPC holds or a chest holds, a chest's free units, and a view of a haul task
 * by id.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IHaulObserver
    {
        int NpcUnits(string prefab);
        int ChestUnits(string chest, string prefab);
        int ChestFreeUnits(string chest, string prefab);
        HaulTaskView Task(string taskId);
    }
}
