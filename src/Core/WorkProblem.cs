/*
 * Declares the work problem codes, each pinned to an explicit byte value from 0 to 27, so a code
 * keeps its number even if the members are reordered. None is 0, so a defaulted problem reads as
 * None.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum WorkProblem : byte {
        None = 0, NoRight = 1, NoChest = 2, NoTool = 3, ChestUnreadable = 4,
        NoHome = 5, DailyLimit = 6, RepeatedFailure = 7, NoFoodStation = 8,
        FoodShort = 9, NoRod = 10, NoBait = 11, HungryNoFood = 12,
        PackHeavy = 13, SmelterNoFuel = 14, FireOut = 15, FarmStalled = 16,
        AnimalsHungry = 17, Stuck = 18, FireNoFuel = 19, SmelterNoSupply = 20,
        CollectNoChest = 21, BaseRepairNoHammer = 22, BaseRepairNoStation = 23,
        KeepStockNoInput = 24, KeepStockNoStation = 25, KeepStockNoChest = 26,
        KeepStockNoCookRight = 27
    }
}
